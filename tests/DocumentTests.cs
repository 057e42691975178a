/*
 * Tests the document module end to end: sending to users, departments and posts, editing
 * receivers, inbox and outbox lists, read logs, related-user records, comments, per-user tags and
 * per-user deletion. Send calls Db.Login with the sender and returns the new document ID. Receives
 * calls Db.Login with the user and checks whether the document is in that user's inbox. After any
 * Receives call the last login is therefore that user, so facts call Db.Login again before acting
 * as anyone else. Count, Ids and Ht are small helpers for raw row counts, ordered ID arrays and
 * Hashtable parameters.
 */
using System.Collections;
using System.Data;
using System.Linq;
using System.Web;
using AdministrationLib.Document;
using Xunit;
using Doc = AdministrationLib.Document.Document;

namespace AdministrationLib.Tests
{
    /// <summary>
    /// Shares the db collection with the other test classes so their facts run one at a time.
    /// </summary>
    [Collection("db")]
    public class DocumentTests
    {
        /// <summary>发文（地区版本）：主送员工、部门、岗位</summary>
        private static long Send(long sender, string title, string users, string depts = null, string posts = null, string status = "1", string sendDate = "2026-12-01")
        {
            Db.Login(sender);
            long id;
            Hashtable ht = new Hashtable { { "Title", title }, { "Status", status }, { "SendDate", sendDate } };
            // Uses the overload with three trailing nulls; Code 1 means success and id receives
            // the new document ID. Status 1 sends the document, while 0 (used in the list fact)
            // keeps it as a draft.
            Assert.Equal(1, new Doc().Send(ht, users, depts, posts, null, null, null, out id).Code);
            return id;
        }

        private static bool Receives(long user, long id)
        {
            Db.Login(user);
            // True only when exactly one inbox row has this ID; a user who hid the document, or
            // never received it, gets false.
            return new Doc().queryMyReceive(" And A.ID=" + id).Rows.Count == 1;
        }

        private static long Count(string from, string where)
        {
            // Counts rows in any table under a raw condition, for side-effect rows the API does
            // not return.
            return System.Convert.ToInt64(Db.Scalar("Select Count(*) From " + from + " Where " + where));
        }

        private static long[] Ids(DataTable t)
        {
            // Keeps row order, so comparing these arrays also checks list ordering.
            return t.Rows.Cast<DataRow>().Select(x => System.Convert.ToInt64(x["ID"])).ToArray();
        }

        private static Hashtable Ht(params string[] kv)
        {
            Hashtable ht = new Hashtable();
            // Reads alternating keys and values, so it needs an even argument count:
            // Ht("Title","x","Status","1") yields two entries.
            for (int i = 0; i < kv.Length; i += 2) ht.Add(kv[i], kv[i + 1]);
            return ht;
        }

        [Fact]
        public void Send_ReachesUsersDepartmentsAndPosts_RemindsThemAndClearsTheirCache()
        {
            long dept = Db.NewDepartment("发文部"), other = Db.NewDepartment("发文他部");
            long sender = Db.NewUser("发文人"), direct = Db.NewUser("直送人"), inDept = Db.NewUser("部员", dept),
                postOnly = Db.NewUser("岗员", other), both = Db.NewUser("部岗员", dept), outsider = Db.NewUser("外人", other);
            // postOnly (other department) and both (dept) share post 9101, which lets the post
            // filter be told apart from the department filter.
            Db.Query("Update System_Users Set post='9101' Where UserID IN(" + postOnly + "," + both + ")");
            // Two file rows under FileID 9101 should make the sent document's FileNum 2.
            Db.Query("Insert Into System_File(FileID,FileName) Values(9101,'a.doc'),(9101,'b.doc')");
            // Seeds a cached list entry for direct so the fact can see Send remove it.
            HttpRuntime.Cache["PageDocuments[" + direct + "]list"] = 1;

            Db.Login(sender);
            long id;
            Hashtable ht = Ht("Title", "通知", "Status", "1", "TimeMsg", "1", "FileID", "9101");
            // In this shorter overload, dept and direct fill the second and third list positions;
            // the receiver check below shows that direct and dept's members both get the document.
            Assert.Equal(1, new Doc().Send(ht, null, dept.ToString(), direct.ToString(), null, out id).Code);
            Assert.Null(HttpRuntime.Cache["PageDocuments[" + direct + "]list"]);
            Assert.Equal(2L, Db.Scalar("Select FileNum From Office_Document Where ID=" + id));
            // 其他表（资讯）同一 RelateID 的角色行不影响部门收文
            Db.Query("Insert Into Office_RelateUser(TableName,RelateID,TypeID,CID) Values('WEB_Resource'," + id + ",3,1)");
            // Where keeps the candidates in array order, so the expected receivers are listed in
            // that order; postOnly and outsider are left out.
            Assert.Equal(new[] { direct, inDept, both }, new[] { direct, inDept, postOnly, both, outsider }.Where(u => Receives(u, id)));
            // With TimeMsg 1, each of the three receivers gets one reminder row under this TypeID
            // and the document ID.
            Assert.Equal(3, Count("System_TimeMessage", "TypeID='10052010' And WorkID=" + id));

            // 部门与岗位同时指定：只有该部门的该岗位人员；只指定岗位：该岗位所有人员
            long deptPost = Send(sender, "部门岗位", null, dept.ToString(), "9101");
            // dept plus post 9101 narrows to both, the one member of dept holding that post.
            Assert.Equal(new[] { both }, new[] { inDept, postOnly, both }.Where(u => Receives(u, deptPost)));
            long postDoc = Send(sender, "岗位", null, null, "9101");
            Assert.Equal(new[] { postOnly, both }, new[] { inDept, postOnly, both }.Where(u => Receives(u, postDoc)));
        }

        [Fact]
        public void Edit_RewritesReceiversAndRestoresDeleted_UpdateAndDelete()
        {
            long sender = Db.NewUser("改文人"), a = Db.NewUser("改文甲"), b = Db.NewUser("改文乙");
            long id = Send(sender, "待改", a.ToString());
            Db.Login(a);
            // DelDocument hides the document from a only; Receives then confirms a no longer sees
            // it.
            Assert.Equal(1, new UserDelete().DelDocument(id.ToString()));
            Assert.False(Receives(a, id));

            Db.Login(sender);
            // With a in the fourth list position, Edit adds b and brings back a's hidden copy, so
            // both see the document afterwards.
            Assert.Equal(1, new Doc().Edit(Ht("Title", "已改"), b.ToString(), null, null, a.ToString(), null, null, id).Code);
            Assert.True(Receives(a, id) && Receives(b, id));
            Db.Login(sender);
            // The shorter Edit overload rewrites the receivers to b alone, so a drops out.
            Assert.Equal(1, new Doc().Edit(Ht("Title", "再改"), b.ToString(), null, null, null, id).Code);
            Assert.False(Receives(a, id));
            Assert.True(Receives(b, id));

            Db.Login(sender);
            // update takes fields positionally with the ID last as a string; the second argument
            // is the Title, as the scalar read confirms.
            Assert.Equal(1, new Doc().update("D-1", "三改", null, null, null, null, null, null, null, null, null, "", "1", id.ToString()));
            Assert.Equal("三改", Db.Scalar("Select Title From Office_Document Where ID=" + id));
            // delete removes the document row itself, not just one user's view of it.
            Assert.Equal(1, new Doc().delete(id.ToString()));
            Assert.Equal(0, Count("Office_Document", "ID=" + id));
        }

        [Fact]
        public void Lists_PageNewestFirst_SkipDraftsAndCountReadsAndComments()
        {
            long sender = Db.NewUser("列表发文人"), r = Db.NewUser("列表收文人");
            long d1 = Send(sender, "列表一", r.ToString(), sendDate: "2026-11-01");
            // This title has a quote; the @Title filter below still matches it as plain text.
            long d2 = Send(sender, "列表'二", r.ToString(), sendDate: "2026-11-02");
            long d3 = Send(sender, "列表三", r.ToString(), sendDate: "2026-11-03");
            // Status 0 makes a draft, which is missing from the receiver's lists but appears in
            // the sender's.
            long draft = Send(sender, "列表草稿", r.ToString(), status: "0");

            Db.Login(r);
            Doc doc = new Doc();
            // The inbox is newest first by send date: d3 (11-03), d2 (11-02), d1 (11-01); the
            // draft is absent.
            Assert.Equal(new[] { d3, d2, d1 }, Ids(doc.queryMyReceive((string)null)));
            // Pages are zero-based: with PageSize 2, page 0 holds d3 and d2 and page 1 holds d1.
            Assert.Equal(new[] { d3, d2 }, Ids(doc.queryMyReceive(Ht("@PageSize", "2", "@Page", "0"))));
            Assert.Equal(new[] { d1 }, Ids(doc.queryMyReceive(Ht("@PageSize", "2", "@Page", "1"))));
            Assert.Equal(new[] { d2 }, Ids(doc.queryMyReceive(Ht("@Title", "表'二"))));
            Assert.Equal(new[] { d3, d2 }, Ids(doc.HomeMyReceive(Ht("@PageSize", "2"))));
            // The second argument limits rows: 1 gives only the newest, and 0 returned all three
            // here.
            Assert.Equal(new[] { d3 }, Ids(doc.HomeMyReceive(null, 1)));
            Assert.Equal(3, doc.HomeMyReceive(null, 0).Rows.Count);

            // r's comment on d1 feeds the CommentNum checked at the end.
            Assert.Equal(1, new Comment().add("Office_Document", d1, "收到"));
            Db.Login(sender);
            // The outbox includes the draft and puts it first, because its default send date
            // 2026-12-01 is the latest.
            Assert.Equal(new[] { draft, d3, d2, d1 }, Ids(doc.Send(new Hashtable())));
            Assert.Equal(new[] { draft }, Ids(doc.Send(Ht("@Status", "0"))));
            Assert.Equal(new[] { d2 }, Ids(doc.Send(Ht("@Title", "表'二"))));
            Assert.True(new ReadLog().add("Office_Document", d1.ToString()) >= 0);
            DataRow row = doc.query(" And A.ID=" + d1).Rows[0];
            // After one comment and one read-log entry, the row reports ReadNum 1, CommentNum 1
            // and NotCommentReadNum 0.
            Assert.Equal(new object[] { 1L, 1L, 0L }, new[] { row["ReadNum"], row["CommentNum"], row["NotCommentReadNum"] });
        }

        [Fact]
        public void Receive_WithParam10052002_HidesDepartmentDocumentsSentBeforeTheUserMovedIn()
        {
            long dept = Db.NewDepartment("调入部门"), sender = Db.NewUser("调入发文人"), u = Db.NewUser("调入人", dept);
            // before (2026-01-01) and after (default 2026-12-01) fall on either side of the
            // 2026-06-01 change date written below.
            long before = Send(sender, "调入前", null, dept.ToString(), sendDate: "2026-01-01"), after = Send(sender, "调入后", null, dept.ToString());
            string both = " And A.ID IN(" + before + "," + after + ")";
            Db.Query("Insert Into HR_ChangeDetail(UserID,OldDepartmentID,NewDepartmentID,ChangeDate) Values(" + u + ",0," + dept + ",'2026-06-01')");
            Db.Login(u);
            // With no parameter row, both department documents reach u.
            Assert.Equal(2, new Doc().queryMyReceive(both).Rows.Count);
            // With this parameter row present, department documents sent before the user's change
            // date are hidden; the finally block deletes the row so other facts see the default
            // behaviour.
            Db.Query("Insert Into System_ParamValue(ParamTypeID,ParamValueID,ParamValue) Values('10052002','1','1')");
            try
            {
                Assert.Equal(new[] { after }, Ids(new Doc().queryMyReceive(both)));
                Assert.Equal(new[] { after }, Ids(new Doc().HomeMyReceive(both, 0)));
            }
            finally
            {
                Db.Query("Delete System_ParamValue Where ParamTypeID='10052002' And ParamValueID='1'");
            }
        }

        [Fact]
        public void Reading_IsLoggedOnce_CancelsReminders_AndFeedsTheReadLogs()
        {
            long sender = Db.NewUser("阅读发文人"), r = Db.NewUser("阅读人"), r2 = Db.NewUser("未读人");
            Db.Login(sender);
            long id;
            // TimeMsg 1 creates reminders for r and r2; Hits later marks r's reminder read.
            Assert.Equal(1, new Doc().Send(Ht("Title", "阅读测试", "Status", "1", "TimeMsg", "1"), r + "," + r2, null, null, null, out id).Code);
            long other = Send(sender, "阅读测试二", r.ToString());
            Assert.Equal(1, new Comment().add("Office_Document", id, "评"));
            // SCOPE_IDENTITY in the same batch returns the new resource ID.
            long res = System.Convert.ToInt64(Db.Scalar("Insert Into WEB_Resource(Title) Values('阅读资源') \nSelect SCOPE_IDENTITY()"));
            // Two push rows for r, kind 13 on the document and kind 1 on the resource; both must
            // end up marked read.
            Db.Query("Insert Into System_MobileMsgPush(Kind,WorkID,UserID) Values(13," + id + "," + r + "),(1," + res + "," + r + ")");

            Db.Login(r);
            new Doc().Hits(id);
            Assert.Equal(1L, Db.Scalar("Select Hits From Office_Document Where ID=" + id));
            Assert.Equal(1L, Db.Scalar("Select IsRead From System_TimeMessage Where TypeID='10052010' And WorkID=" + id + " And ToUserID=" + r));
            ReadLog log = new ReadLog();
            // Logging the same document twice still leaves one Office_ReadLog row, and the comment
            // on it gets its own Office_Comment read row.
            Assert.True(log.add("Office_Document", id.ToString()) >= 0 && log.add("Office_Document", id.ToString()) >= 0);
            Assert.True(log.add("WEB_Resource", res.ToString()) >= 0);
            Assert.Equal(1, Count("Office_ReadLog", "DataTable='Office_Document' And ReadUserID=" + r));
            Assert.Equal(1, Count("Office_ReadLog", "DataTable='Office_Comment' And ReadUserID=" + r));
            Assert.Equal(2, Count("System_MobileMsgPush", "IsRead=1 And UserID=" + r));
            // ReadAll reports 100 and leaves r nothing unread, which includes giving other its
            // read row.
            Assert.Equal(100, new Doc().ReadAll().Code);
            Assert.Empty(new Doc().queryMyReceive(Ht("@IsRead", "0")).Rows);
            Assert.Equal(1, Count("Office_ReadLog", "DataTable='Office_Document' And CID=" + other));

            System.Func<DataTable, string[]> names = t => t.Rows.Cast<DataRow>().Select(x => x["UserName"].ToString()).ToArray();
            // Type 1 lists readers and type 2 lists receivers who have not read the document.
            Assert.Equal(new[] { "阅读人" }, names(log.queryLog(id.ToString(), "Office_Document", "1")));
            Assert.Equal(new[] { "未读人" }, names(log.queryLog(id.ToString(), "Office_Document", "2")));
            long total;
            // With an empty type, both receivers count toward total 2, and the page arguments 1
            // and 2 select a one-row page holding the unread user.
            Assert.Equal(new[] { "未读人" }, names(log.QueryLog(id.ToString(), "Office_Document", "", 1, 2, out total)));
            Assert.Equal(2, total);
            Assert.Equal(new[] { "阅读人" }, names(log.QueryLog(id.ToString(), "Office_Document", "1", 10, 1, out total)));
            DataTable reads = log.queryReadLog(" And A.DataTable='Office_Document' And A.CID=" + id);
            Assert.Equal("阅读人", reads.Rows[0]["ReadUserName"]);

            Db.Login(r2);
            log.add("Office_Document", id.ToString());
            // After r2 also reads, QueryReadCount lists id with 2 reads before other with 1, and
            // total counts the two documents.
            DataTable counts = log.QueryReadCount(Ht("@Title", "阅读测试"), out total);
            Assert.Equal(new object[] { id, 2L, other, 1L }, new[] { counts.Rows[0]["ID"], counts.Rows[0]["ReadCount"], counts.Rows[1]["ID"], counts.Rows[1]["ReadCount"] });
            Assert.Equal(2, total);
            Assert.Equal(1, log.delete(reads.Rows[0]["ID"].ToString()));
            log.AddHits(res);
            Assert.Equal(1L, Db.Scalar("Select Hits From WEB_Resource Where ID=" + res));
            Db.Query("Update Office_Document Set FileID=9102 Where ID=" + other + " Insert Into System_File(FileID,FileName) Values(9102,'c.doc')");
            // SetFileNum recounts files for documents on that FileID: one file row makes other's
            // FileNum 1.
            new Doc().SetFileNum(9102);
            Assert.Equal(1L, Db.Scalar("Select FileNum From Office_Document Where ID=" + other));
        }

        [Fact]
        public void RelateUser_KeepsRelationsOnce_NamesThem_AndFindsMobilesOfRoles()
        {
            long dept = Db.NewDepartment("相关部门"), u1 = Db.NewUser("相关员工", dept), u2 = Db.NewUser("角色员工"), u3 = Db.NewUser("无关员工");
            long role = System.Convert.ToInt64(Db.Scalar("Insert Into System_Roles(RoleName) Values('相关角色') \nSelect SCOPE_IDENTITY()"));
            Db.Query("Insert Into System_RoleUser(RoleID,UserID) Values(" + role + "," + u2 + ") Update System_Users Set MobilePhone='139' Where UserID IN(" + u1 + "," + u2 + "," + u3 + ")");
            Db.Login(u1);
            RelateUser ru = new RelateUser();
            // The three adds for relation 9201 all land under rid, so the next getMaxID is only
            // one higher.
            long rid = ru.getMaxID();
            Assert.Equal(100, ru.add(rid.ToString(), "Office_Rule", "9201", "1", u1.ToString()));
            Assert.Equal(1, ru.add("Office_Rule", "9201", "2", dept.ToString()).Code);
            Assert.Equal(1, ru.add("Office_Rule", "9201", "3", role.ToString()).Code);
            // Adding the same role relation again returns Code 0 and stores nothing.
            Assert.Equal(0, ru.add("Office_Rule", "9201", "3", role.ToString()).Code);
            Assert.Equal(rid + 1, ru.getMaxID());

            Assert.Equal(u1.ToString(), ru.getRelateID(rid.ToString(), "Office_Rule", "1"));
            string name;
            Assert.Equal(dept.ToString(), ru.getRelateID(rid.ToString(), "Office_Rule", "2", out name));
            Assert.Equal("相关部门", name);
            Assert.Equal(role.ToString(), ru.getRelateID(rid.ToString(), "Office_Rule", "3", out name));
            Assert.Equal("相关角色", name);
            // An empty type returns the names of all three kinds joined by commas: employee,
            // department, role.
            ru.getRelateID(rid.ToString(), "Office_Rule", "", out name);
            Assert.Equal("相关员工,相关部门,相关角色", name);
            // Relations expand to users with a mobile: u1 directly and via dept, u2 via the role;
            // u3 has a mobile but no relation.
            Assert.Equal(new[] { u1, u2 }, ru.getRelateUserMobile("9201", "Office_Rule").Rows.Cast<DataRow>().Select(x => (long)x["UserID"]).OrderBy(x => x));
            System.Func<DataTable, string[]> relateNames = t => t.Rows.Cast<DataRow>().Select(x => x["RelateName"].ToString()).ToArray();
            string[] all = { "相关员工", "相关部门", "相关角色" };
            Assert.Equal(all, relateNames(ru.Query(null, "Office_Rule")));
            // QueryLike matches on a partial table name.
            Assert.Equal(all, relateNames(ru.QueryLike(" And A.RelateID=9201", "Office_R")));
            Assert.Equal(all, relateNames(ru.getRelateName(rid.ToString(), null, "9201", "Office_Rule")));

            // Removal works by type and ID, by row ID, by RID (two rows for two users under 9202),
            // and by RelateID with or without the table name.
            Assert.Equal(1, ru.DelCID("9201", "Office_Rule", "3", role.ToString()));
            Assert.Equal(1, ru.Del(System.Convert.ToInt64(ru.Query(" And A.TypeID=2", "Office_Rule").Rows[0]["ID"])).Code);
            Assert.Equal(1, ru.delete(ru.Query(null, "Office_Rule").Rows[0]["ID"].ToString()));
            ru.add("Office_Rule", "9202", "1", u1 + "," + u2);
            Assert.Equal(2, ru.delRID(ru.Query(" And A.RelateID=9202", "Office_Rule").Rows[0]["RID"].ToString()));
            ru.add("Office_Rule", "9203", "1", u1.ToString());
            Assert.Equal(1, ru.delRelateID("9203", "Office_Rule"));
            ru.add("Office_Rule", "9204", "1", u1.ToString());
            Assert.Equal(1, ru.delRelateID("9204"));
        }

        [Fact]
        public void Comments_AndReplies_CountAndRemindTheAuthor()
        {
            long author = Db.NewUser("评论作者"), c = Db.NewUser("评论人");
            long id = Send(author, "评论发文", c.ToString());
            Db.Login(c);
            Comment cm = new Comment();
            Assert.Equal(1, cm.add("Office_Document", id, "第一条"));
            // FindList lists top-level comments; its first row is the comment just added.
            long first = (long)cm.FindList("Office_Document", id).Rows[0]["ID"];
            // CommentMessage reminds the document author; the reply below adds a second reminder
            // under the same TypeID.
            Assert.Equal(1, new Doc().CommentMessage(first, "评论").Code);
            long reply;
            Assert.Equal(1, cm.addReply("Office_Document", id, first, "回复", out reply).Code);
            new Doc().CommentMessage(reply, "回复");
            Assert.Equal(2, Count("System_TimeMessage", "TypeID='101000' And WorkID IN(" + first + "," + reply + ") And ToUserID=" + author));
            Assert.Equal(1L, cm.Find(first).Rows[0]["ReplyCount"]);
            Assert.Equal("回复", cm.FindReplyList("Office_Document", first).Rows[0]["Content"]);
            // The reply does not count as a top-level comment, so FindList still has one row.
            Assert.Single(cm.FindList("Office_Document", id).Rows);

            // DeleteReply also removes the reply's reminder and brings the parent's ReplyCount
            // back to 0.
            Assert.True(cm.DeleteReply(reply).Code > 0);
            Assert.Equal(0L, cm.Find(first).Rows[0]["ReplyCount"]);
            Assert.Equal(0, Count("System_TimeMessage", "WorkID=" + reply + " And TypeID='101000'"));
            Assert.Equal(1, cm.Update(first, "改"));
            // Update works with or without the trailing user ID argument.
            Assert.Equal(1, cm.Update(first, "再改", c.ToString()));
            Assert.Equal("再改", cm.Find(first).Rows[0]["Content"]);
            Assert.Equal(1, cm.Delete(first));
            cm.add("Office_Document", id, "第二条");
            // Delete1 removes every comment on the document by its ID.
            Assert.True(cm.Delete1(id) > 0);
            Assert.Empty(cm.FindList("Office_Document", id).Rows);
        }

        [Fact]
        public void UserTags_AreSavedOncePerUser_AndRemoved()
        {
            long sender = Db.NewUser("标签发文人"), u = Db.NewUser("标签人");
            long d1 = Send(sender, "标签一", u.ToString()), d2 = Send(sender, "标签二", u.ToString());
            Db.Query("Insert Into System_ParamValue(ParamTypeID,ParamValueID,ParamValue,ParamValueName,OrderID) Values('10052005','9301','red','重要',1)");
            Db.Login(u);
            UserTags tags = new UserTags();
            // One tag on two documents stores two rows; saving the same pair again returns 0.
            Assert.Equal(2, tags.Save(Ht("@DocumentID", d1 + "," + d2, "@TagID", "9301")).Code);
            Assert.Equal(0, tags.Save(Ht("@DocumentID", d1.ToString(), "@TagID", "9301")).Code);
            Assert.Equal(new[] { "重要", "重要" }, tags.QueryTags(d1 + "," + d2).Rows.Cast<DataRow>().Select(x => x["TagName"]));
            // @IsDel 1 removes this user's tag from d1, leaving d2.
            Assert.Equal(1, tags.Save(Ht("@DocumentID", d1.ToString(), "@IsDel", "1")).Code);
            Assert.Equal(new[] { d2 }, tags.QueryTags(d1 + "," + d2).Rows.Cast<DataRow>().Select(x => (long)x["DocumentID"]));
            Db.Login(sender);
            // Tags belong to one user, so the sender sees none on d2.
            Assert.Empty(tags.QueryTags(d2.ToString()).Rows);
        }

        [Fact]
        public void UserDelete_HidesDocumentsFromOneUserOnly_AndSenderRecallsUnread()
        {
            long dept = Db.NewDepartment("删除部门"), sender = Db.NewUser("删除发文人"), a = Db.NewUser("删除甲", dept), b = Db.NewUser("删除乙", dept);
            long d1 = Send(sender, "删文一", null, dept.ToString()), d2 = Send(sender, "删文二", null, dept.ToString()), d3 = Send(sender, "删文三", null, dept.ToString());
            string docs = d1 + "," + d2 + "," + d3;
            System.Func<long, long[]> seen = u => new[] { d1, d2, d3 }.Where(d => Receives(u, d)).ToArray();
            Db.Login(a);
            UserDelete ud = new UserDelete();
            Assert.Equal(1, ud.DelDocument(d1.ToString()));
            // DelDocumentAll hides the two remaining documents for a; d1 was already hidden and is
            // not counted.
            Assert.Equal(2, ud.DelDocumentAll(" And A.ID IN(" + docs + ")"));
            Assert.Empty(seen(a));
            Assert.Equal(3, seen(b).Length);
            // The Hashtable form matches by title fragment and hides all three for b.
            Assert.Equal(3, ud.DelDocumentAll(Ht("@Title", "删文")));
            Assert.Empty(seen(b));
            Db.Login(b);
            // Deleting b's newest Office_UserDelete row brings back d3 alone.
            Assert.Equal(1, ud.Del(Db.Scalar("Select Max(ID) From Office_UserDelete Where UserID=" + b).ToString()));
            Assert.Equal(new[] { d3 }, seen(b));
            // InitDoc clears every hidden row for these documents: 3 for a plus 2 left for b gives
            // 5.
            Assert.Equal(5, ud.InitDoc(docs));
            Assert.Equal(3, seen(a).Length);

            // 发文人从发文箱删除：未读的收文人看不到，已读的仍可看到；他人不能删
            Db.Login(a);
            new ReadLog().add("Office_Document", d1.ToString());
            // a did not send d1, so removing it from the outbox returns 0.
            Assert.Equal(0, ud.Del(d1.ToString(), "Office_Document_Send"));
            Db.Login(sender);
            Assert.Equal(1, ud.Del(d1.ToString(), "Office_Document_Send"));
            // a read d1 before the sender removed it and still sees it; b never read it and loses
            // it.
            Assert.Equal(new[] { d1 }, seen(a).Take(1));
            Assert.DoesNotContain(d1, seen(b));
            Db.Login(sender);
            // DelCondtion applies the same outbox removal through a where condition.
            Assert.Equal(1, ud.DelCondtion(" And A.ID=" + d2, "Office_Document_Send"));
            Assert.Equal(new[] { d3 }, seen(b));
            Db.Login(sender);
            // BackDel recalls d3 from its unread receivers, so b loses it as well.
            Assert.True(ud.BackDel(d3.ToString(), "Office_Document") > 0);
            Assert.Empty(seen(b));
        }
    }
}
