/*
 * Exercises the news resource, resource kind, contact and group classes against the shared
 * database, logging in fresh users through Db.Login before each call. Data is created with raw SQL
 * or through the classes, under "nw-" names that later lookups and filters rely on to skip rows
 * left by other tests. Visibility is checked by logging in a second user and repeating the same
 * calls; the results change with the login even on a reused instance, so the user is read from the
 * session at call time. Parameter rows added to System_ParamValue are deleted in finally blocks so
 * later tests see the default behaviour.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using AdministrationLib.News;
using AdministrationLib.Public;
using Xunit;

namespace AdministrationLib.Tests
{
    [Collection("db")]
    public class NewsContactTests
    {
        /// <summary>
        /// Returns one column of every row as strings, in the table's row order, so assertions
        /// compare whole lists including their order.
        /// </summary>
        private static string[] Col(DataTable dt, string column)
        {
            return dt.Rows.Cast<DataRow>().Select(r => r[column].ToString()).ToArray();
        }

        /// <summary>A resource of kind `kind`, visible by its Office_RelateUser rows ("TypeID,CID" each); returns its ID.</summary>
        private static long AddResource(string kind, string title, params string[] relate)
        {
            // The next ResourceID is the current maximum plus one (1 on an empty table). The
            // Office_RelateUser rows are written first under that ResourceID, and the method
            // returns the SCOPE_IDENTITY of the WEB_Resource insert, the value getResource and the
            // Hits lookup take. Kind, title and the "TypeID,CID" strings are spliced into the SQL
            // as they stand, so an apostrophe in a title must be doubled, as in "It''s user". With
            // no relate strings, the resource has no RelateUser rows.
            long rid = Convert.ToInt64(Db.Scalar("Select IsNull(Max(ResourceID),0)+1 From WEB_Resource"));
            foreach (string r in relate)
                Db.Query("Insert Into Office_RelateUser(TableName,RelateID,TypeID,CID) Values('WEB_Resource'," + rid + "," + r + ")");
            return Convert.ToInt64(Db.Scalar("Insert Into WEB_Resource(ResourceID,KindID,Title,State,StartDate,CreateDate) Values(" + rid + ",'" + kind + "','" + title + "',1,GetDate(),GetDate()) \nSelect SCOPE_IDENTITY()"));
        }

        /// <summary>
        /// Page is zero-based: the PageSize 3, Page 1 query below returns the fourth visible
        /// resource.
        /// </summary>
        private static DataTable Resources(string kind, object isRead)
        {
            return new Resource().Query(new Hashtable { { "@KindID", kind }, { "@IsRead", isRead }, { "@PageSize", 10 }, { "@Page", 0 } });
        }

        [Fact]
        public void Resource_ShowsWhatRelateUsersAllow_CountsHitsAndReads()
        {
            // u belongs to dep and x only to the role, so each relate rule below admits exactly
            // one of them.
            long dep = Db.NewDepartment("nw-dep"), role = Convert.ToInt64(Db.Scalar("Insert Into System_Roles(RoleName) Values('nw-role') \nSelect SCOPE_IDENTITY()"));
            long u = Db.NewUser("nw-u", dep), x = Db.NewUser("nw-x");
            Db.Query("Insert Into System_RoleUser(RoleID,UserID) Values(" + role + "," + x + ")");
            // One resource per rule: no relate rows, TypeID 2 with a department, 1 with a user, 3
            // with a role, and "0,0". Listings return them in reverse order of creation.
            long all = AddResource("nw-k", "all"), byDep = AddResource("nw-k", "dep", "2," + dep), byUser = AddResource("nw-k", "It''s user", "1," + x),
                byRole = AddResource("nw-k", "role", "3," + role), toAll = AddResource("nw-k", "toAll", "0,0");

            Db.Login(u);
            Resource r = new Resource();
            // u sees toAll, the department one and the unrestricted one; the user and role
            // resources stay hidden from u.
            Assert.Equal(new[] { "toAll", "dep", "all" }, Col(Resources("nw-k", -1), "Title"));
            Assert.Empty(r.getResource(byUser).Rows);
            // The row getResource returns still shows ReadCount 0, while Hits in the table is
            // already 1.
            Assert.Equal("0", r.getResource(byDep).Rows[0]["ReadCount"].ToString());
            Assert.Equal(1L, Convert.ToInt64(Db.Scalar("Select Hits From WEB_Resource Where ID=" + byDep)));

            // After ReadAll returns 100, u's unread listing (IsRead 0) is empty and byDep shows
            // ReadCount 1.
            Assert.Equal(100, r.ReadAll().Code);
            Assert.Empty(Resources("nw-k", 0).Rows);
            Assert.Equal("1", r.getResource(byDep).Rows[0]["ReadCount"].ToString());
            // A second ReadAll still returns 100 but leaves ReadCount at 1, so one user's read is
            // not counted twice.
            Assert.Equal(100, r.ReadAll().Code);
            Assert.Equal("1", r.getResource(all).Rows[0]["ReadCount"].ToString());

            // Reads are kept per user, so all four resources x may see are still unread.
            Db.Login(x);
            Assert.Equal(new[] { "toAll", "role", "It's user", "all" }, Col(Resources("nw-k", 0), "Title"));
            // The title filter takes a raw apostrophe and still matches "It's user".
            Assert.Equal(new[] { "It's user" }, Col(r.Query(new Hashtable { { "@Title", "It's" } }), "Title"));
            Assert.Single(r.getResource(byRole).Rows);
            Assert.Empty(r.getResource(byDep).Rows);
            // x has four visible resources; with PageSize 3, the second page holds only "all", the
            // oldest.
            DataTable second = new Resource().Query(new Hashtable { { "@KindID", "nw-k" }, { "@PageSize", 3 }, { "@Page", 1 } });
            Assert.Equal(new[] { "all" }, Col(second, "Title"));
        }

        [Fact]
        public void ResourceKind_QueryKind_TakesTheManageLevelOfParam203()
        {
            Db.Login(Db.NewUser("nw-kind"));
            Db.Query("Insert Into WEB_ResourceKind(KindID,KindName,ManageLevel) Values('nw-1','nw-1',1),('nw-3','nw-3',3),('nw-4','nw-4',4)");
            // Only "nw-" kinds are compared, so kinds from elsewhere in the shared database don't
            // affect the result.
            Func<int, string[]> kinds = common => Col(new ResourceKind().QueryKind(new Hashtable(), common), "KindID").Where(k => k.StartsWith("nw-")).ToArray();
            // Without the 203 row, common 0 returns only the level-1 kind and common 1 only the
            // level-4 kind. Neither returns level 3.
            Assert.Equal(new[] { "nw-1" }, kinds(0));
            Assert.Equal(new[] { "nw-4" }, kinds(1));
            // With ParamValueID 203 set to 0, common 0 returns the level-3 kind instead.
            long id = Convert.ToInt64(Db.Scalar("Insert Into System_ParamValue(ParamTypeID,ParamValueID,ParamValue) Values('10000000','203','0') \nSelect SCOPE_IDENTITY()"));
            try
            {
                Assert.Equal(new[] { "nw-3" }, kinds(0));
            }
            finally
            {
                Db.Query("Delete From System_ParamValue Where ID=" + id);
            }
        }

        [Fact]
        public void Contact_PrivateOnlyToItsOwner_PublicToAll_DeleteOnlyOwn()
        {
            // u and v share a department, so what v cannot see below is decided by the contact's
            // flags.
            long dep = Db.NewDepartment("nw-cd"), u = Db.NewUser("nw-cu", dep), v = Db.NewUser("nw-cv", dep);
            Db.Login(u);
            Contact c = new Contact();
            // The last argument decides visibility to others: pub stays visible to v even after
            // update sets its second argument to "1".
            Assert.Equal(1, c.add("nw-私", "1", "", "", "", "13900001111", "", "", "", "", "", "", "", "", "", "", "", "0"));
            Assert.Equal(1, c.add("nw-公", "0", "", "", "", "13900002222", "", "", "", "", "", "", "", "", "", "", "", "1"));
            // add returns 1 rather than an ID, so the IDs are read back by the unique names.
            string own = Db.Scalar("Select ID From Office_Contact Where UserName='nw-私'").ToString(), pub = Db.Scalar("Select ID From Office_Contact Where UserName='nw-公'").ToString();
            // The last argument is the ID of the contact to change. The new phone is what the
            // "3333" search finds, and that row shows SexName "女".
            Assert.Equal(1, c.update("nw-公", "1", null, null, null, "13900003333", null, null, null, null, null, "", null, null, null, null, "1", pub));
            Assert.Equal(1, c.upInfo(new Hashtable { { "Remark", "nw-r" } }, pub));
            // Both contacts match for their owner, with the later-added one first.
            Assert.Equal(new[] { pub, own }, Col(c.Query(new Hashtable { { "@Keyword", "139000" } }), "ID"));
            Assert.Equal("女", c.Query(new Hashtable { { "@Keyword", "3333" } }).Rows[0]["SexName"]);
            // A name with an apostrophe is stored and found by keyword without the caller doubling
            // it.
            Assert.Equal(1, c.add("nw-O'Brien", "0", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "0"));
            Assert.Equal(new[] { "nw-O'Brien" }, Col(c.Query(new Hashtable { { "@Keyword", "O'Brien" } }), "UserName"));

            Db.Login(v);
            // For v, the keyword search, the department-and-keyword overload with no department
            // and GroupQuery("0") each return only the public contact.
            Assert.Equal(new[] { pub }, Col(c.Query(new Hashtable { { "@Keyword", "139000" } }), "ID"));
            Assert.Equal(new[] { pub }, Col(c.Query("", "139000"), "ID"));
            Assert.Equal(new[] { pub }, Col(c.GroupQuery("0"), "ID").Where(id => id == pub || id == own));
            // v is not the creator, so the delete removes nothing and returns 0, the number of
            // rows deleted.
            Assert.Equal(0, c.Delete(pub + "," + own));
            Db.Login(u);
            // For the creator the same delete removes both rows, even with one ID wrapped in
            // quotes.
            Assert.Equal(2, c.Delete(pub + ",'" + own + "'"));
            Assert.Equal(0L, Convert.ToInt64(Db.Scalar("Select Count(*) From Office_Contact Where ID IN(" + pub + "," + own + ")")));
        }

        [Fact]
        public void Contact_InnerContacts_ByDepartmentPhoneAndRangeMode()
        {
            long dep = Db.NewDepartment("nw-cdep"), other = Db.NewDepartment("nw-cother");
            long u = Db.NewUser("nw-in", dep), v = Db.NewUser("nw-viewer", other);
            Db.Query("Update System_Users Set MobilePhone='137-7777-0001/1' Where UserID=" + u);
            // The contact row is marked inner and public and linked to u by CreateUserID. The
            // phone and department shown below come from u's System_Users row.
            Db.Query("Insert Into Office_Contact(UserName,IsInner,IsPublic,CreateUserID) Values('nw-in',1,1," + u + ")");
            Db.Login(v);
            Contact c = new Contact();
            // The department argument filters on the contact's department: dep finds it, other
            // returns nothing.
            Assert.Equal(new[] { "nw-in" }, Col(c.Query(dep.ToString(), "7777"), "UserName"));
            Assert.Equal("nw-cdep|137-7777-0001/1", string.Join("|", c.Query(new Hashtable { { "@Keyword", "7777" } }).Rows.Cast<DataRow>().Select(row => row["Department"] + "|" + row["MobilePhone"])));
            Assert.Empty(c.Query(other.ToString(), "7777").Rows);
            int total;
            // The digits-only keyword still matches the dashed stored number. Page 0 is the first
            // page, and total is 1.
            Assert.Equal(new[] { u.ToString() }, Col(c.Query("13777770001", 10, 0, out total), "UserID"));
            Assert.Equal(1, total);
            // For the stored "137-7777-0001/1", GetMobilePhone returns "137".
            Assert.Equal("137", c.GetMobilePhone("nw-in"));

            // With this parameter on, the search without a department lists only departments
            // granted to the viewer in System_UserDepartmentRight: none while only other is
            // granted, and one row once dep is added.
            long id = Convert.ToInt64(Db.Scalar("Insert Into System_ParamValue(ParamTypeID,ParamValueID,ParamValue) Values('10109015','1','1') \nSelect SCOPE_IDENTITY()"));
            try
            {
                Db.Query("Insert Into System_UserDepartmentRight(UserID,DepartmentID) Values(" + v + "," + other + ")");
                Assert.Empty(c.Query("", "7777").Rows);
                Db.Query("Insert Into System_UserDepartmentRight(UserID,DepartmentID) Values(" + v + "," + dep + ")");
                Assert.Single(c.Query("", "7777").Rows);
            }
            finally
            {
                Db.Query("Delete From System_ParamValue Where ID=" + id);
            }
        }

        [Fact]
        public void Group_HoldsUsersOrContacts_CountsThem_DeleteOnlyOwn()
        {
            // u owns the groups; a and b are members, added once by ID and once by user name.
            long u = Db.NewUser("nw-gu"), a = Db.NewUser("nw-ga"), b = Db.NewUser("nw-gb");
            Db.Login(u);
            Group g = new Group();
            // add returns the new group's ID, and update renames it, returning 1.
            string id = g.add("nw-g1", "System_Users", "0").ToString();
            Assert.Equal(1, g.update("nw-g1b", "System_Users", "0", id));
            // With an existing group ID, SaveGroup takes member IDs in the second argument and
            // user names in the third. Together they give GroupNum 2, and MyGroupUser lists a then
            // b.
            Assert.True(g.SaveGroup(long.Parse(id), a.ToString(), "nw-gb").Code > 0);
            Assert.Equal("2", g.Query(null).Rows.Cast<DataRow>().Single(r => r["ID"].ToString() == id)["GroupNum"].ToString());
            Assert.Equal(new[] { a.ToString(), b.ToString() }, Col(g.MyGroupUser(u), "UserID"));
            Assert.Equal(1L, g.SetGroupAgentUsers(b.ToString(), id));
            Assert.Equal(1, g.Save(new Hashtable { { "Name", "nw-g1c" } }, id).Code);
            // The overload taking a name instead of an ID creates a second group, with members
            // given by user name only.
            Assert.True(g.SaveGroup("nw-g2", "", "nw-ga,nw-gb").Code > 0);
            Assert.Equal(new[] { "nw-g1c", "nw-g2" }, Col(g.MyGroup(null), "Name"));

            Contact c = new Contact();
            c.add("nw-gc", "0", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "", "0");
            string contact = Db.Scalar("Select ID From Office_Contact Where UserName='nw-gc'").ToString();
            // A contact can join the group too: GroupQuery then flags it with IsGroup 1. An empty
            // ID list changes nothing and returns 0.
            Assert.Equal(1L, g.SetGroupAgent(contact, id));
            Assert.Equal("1", c.GroupQuery(id).Rows.Cast<DataRow>().Single(r => r["ID"].ToString() == contact)["IsGroup"].ToString());
            Assert.Equal(0L, g.SetGroupAgent("", id));

            Db.Login(a);
            // a is a member but not the owner, so the delete returns 0. The owner's delete leaves
            // only nw-g2.
            Assert.Equal(0, g.Delete(id));
            Db.Login(u);
            Assert.Equal(1, g.Delete(id));
            Assert.Equal(new[] { "nw-g2" }, Col(g.MyGroup(null), "Name"));

            // 删除最新的群组后再增加：返回的是新群组的 ID
            Assert.Equal(1, g.Delete(g.add("nw-g3", "System_Users", "0").ToString()));
            long g4 = g.add("nw-g4", "System_Users", "0");
            Assert.Equal(Db.Scalar("Select ID From System_Group Where [Name]='nw-g4'"), g4);
        }
    }
}
