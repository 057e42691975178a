/*
 * Tests the stamp type hierarchy and the stamp register against the shared database, logging in a
 * new user first. AddType creates types through StampTypeSet and finds their IDs by name, so every
 * type name is unique. StampTypeSet.Query takes raw " And ..." SQL fragments. Tests build a new
 * StampTypeTree after changing rows before checking it. The writer returned by Db.Login receives
 * the messages that delete writes to the page.
 */
using System.Collections;
using System.Data;
using System.Linq;
using AdministrationLib.Stamp;
using Xunit;

namespace AdministrationLib.Tests
{
    [Collection("db")]
    public class StampTests
    {
        /// <summary>
        /// Creates a type under fatherId (empty for a root) and returns its StampTypeID as a
        /// string. The ID is taken from the first row with that name.
        /// </summary>
        private static string AddType(string name, string fatherId)
        {
            StampTypeSet set = new StampTypeSet();
            Assert.Equal(1, set.add(name, "", fatherId, "1", ""));
            return set.Query(" And A.StampTypeName='" + name + "'").Rows[0]["StampTypeID"].ToString();
        }

        [Fact]
        public void StampTypeTree_FindsChildrenAndParents_AndDeleteRemovesTheSubtree()
        {
            Db.Login(Db.NewUser("tree"));
            string root = AddType("树-根", ""), child = AddType("树-子", root), leaf = AddType("树-叶", child);

            StampTypeTree tree = new StampTypeTree();
            // Childs holds the direct children. The leaf is two levels below the root and has
            // LayerID 3, so roots count as layer 1.
            Assert.Equal("树-叶", tree.findById(child).Childs.Single().StampTypeName);
            Assert.Equal(3, tree.findById(leaf).LayerID);
            Assert.Equal(child, tree.findParentById(leaf).StampTypeID);
            StampTypeSet set = new StampTypeSet();
            // findA returns the root and every descendant. Both sides are sorted numerically
            // because row order is not checked.
            Assert.Equal(new[] { root, child, leaf }.OrderBy(long.Parse), set.findA(root).Rows.Cast<System.Data.DataRow>().Select(r => r["StampTypeID"].ToString()).OrderBy(long.Parse));

            // Deleting the middle type also removes the leaf: a rebuilt tree cannot find the leaf,
            // and the root has no children left.
            Assert.True(set.delete(long.Parse(child)) > 0);
            tree = new StampTypeTree();
            Assert.Null(tree.findById(leaf));
            Assert.Empty(tree.findById(root).Childs);
        }

        [Fact]
        public void StampManage_AddsPagesAndMarksDeleted()
        {
            long user = Db.NewUser("stamp");
            Db.Login(user);
            string type = AddType("登记-类别", "");
            StampManage manage = new StampManage();
            foreach (string name in new[] { "登记-甲", "登记-乙", "登记-丙" })
                Assert.Equal(1, manage.Add(new Hashtable { { "StampTypeID", type }, { "StampName", name }, { "Remark", "" }, { "CreateUserId", user }, { "CreateTime", "2026-12-01 09:30:00" } }).Code);

            // A non-numeric StampTypeID makes Add return a negative code rather than throw.
            Assert.True(manage.Add(new Hashtable { { "StampTypeID", "财务" }, { "StampName", "登记-丁" }, { "Remark", "" }, { "CreateUserId", user }, { "CreateTime", "2026-12-01 09:30:00" } }).Code < 0);

            long total;
            // Rows come in reverse order of adding, and Page is zero-based. With three stamps and
            // PageSize 2, Page 0 holds 丙 and 乙 and Page 1 only 甲. total counts all three, whatever
            // the page.
            DataTable page = manage.Query(new Hashtable { { "@StampTypeID", type }, { "@PageSize", "2" }, { "@Page", "1" } }, out total);
            Assert.Equal(3, total);
            Assert.Equal("登记-甲", page.Rows.Cast<DataRow>().Single()["StampName"]);
            // Each row also carries its type's name.
            Assert.Equal("登记-类别", page.Rows[0]["StampTypeName"]);

            // @StampName matches part of the name, so the shared prefix finds all three.
            DataTable named = manage.Query(new Hashtable { { "@StampName", "登记-" } }, out total);
            Assert.Equal(3, named.Rows.Count);
            string ids = string.Join(",", named.Rows.Cast<DataRow>().Where(r => !"登记-乙".Equals(r["StampName"])).Select(r => r["ID"]));
            // Del takes a comma-separated ID list and reports in Code how many stamps it marked.
            // Afterwards only 乙 is returned.
            Assert.Equal(2, manage.Del(ids).Code);
            page = manage.Query(new Hashtable { { "@StampName", "登记-" } }, out total);
            Assert.Equal(1, total);
            Assert.Equal("登记-乙", page.Rows[0]["StampName"]);
        }

        [Fact]
        public void StampTypeSet_UpdatesQueriesAndFindsTheReportLevel()
        {
            Db.Login(Db.NewUser("stamptype"));
            string root = AddType("类别-根", ""), child = AddType("类别-子", root);
            StampTypeSet set = new StampTypeSet();
            Assert.Equal(1, set.update("类别-子改", "备注", "5", long.Parse(child)));
            // findClass returns 1 and leaves the type's row in set.Datatable, so it must run
            // before the next line.
            Assert.Equal(1, set.findClass(child));
            Assert.Equal("类别-子改", set.Datatable.Rows[0]["StampTypeName"]);
            // A direct child of a root is layer 2. isLeaf is false for the root, which has a
            // child, and true for the childless child.
            Assert.Equal(2, set.getLayer(child));
            Assert.False(set.isLeaf(root));
            Assert.True(set.isLeaf(child));
            Assert.Contains(set.queryAll().Rows.Cast<DataRow>(), r => r["StampTypeID"].ToString() == child);
            Assert.Equal(child, set.Query(" And A.FatherID='" + root + "'").Rows[0]["StampTypeID"].ToString());

            // 无报表级别时上溯到根；子类设了 ReportID 后即为报表级别
            Assert.Equal(root, set.GetReportSet(long.Parse(child)).Rows[0]["StampTypeID"].ToString());
            Db.Query("Update Administration_StampType Set ReportID='1' Where StampTypeID=" + child);
            Assert.Equal(child, set.GetReportSet(long.Parse(child)).Rows[0]["StampTypeID"].ToString());

            // 按样式分类只取该分类的类别
            Db.Query("Update Administration_StampType Set StyleID='印章样式' Where StampTypeID IN(" + root + "," + child + ")");
            // Both types now share the style, so queryAll for it returns just those two, and a
            // tree built for that style still links child to root.
            Assert.Equal(2, set.queryAll("印章样式").Rows.Count);
            Assert.Equal(root, new StampTypeTree("印章样式").findParentById(child).StampTypeID);
            // The apostrophe is doubled only in this raw SQL; queryAll takes the plain text and
            // still finds the child.
            Db.Query("Update Administration_StampType Set StyleID='Men''s' Where StampTypeID=" + child);
            Assert.Equal(child, set.queryAll("Men's").Rows[0]["StampTypeID"].ToString());
        }

        [Fact]
        public void StampTypeSet_Delete_ShowsSuccessOrFailureToThePage()
        {
            var page = Db.Login(Db.NewUser("stampdelete"));
            string root = AddType("删除-根", "");
            Assert.True(new StampTypeSet().delete(long.Parse(root)) > 0);
            // A successful delete returns a positive value and writes "处理成功!" to the page.
            Assert.Contains("处理成功!", page.ToString());
            // @inID 为 int：超出范围的 ID 使脚本出错
            Assert.True(new StampTypeSet().delete(3000000000L) < 0);
            // The failure text goes to the same writer after the success message and includes the
            // database's error message.
            Assert.Contains("处理失败!Arithmetic overflow", page.ToString());
        }
    }
}
