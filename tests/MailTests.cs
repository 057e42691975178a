/*
 * Tests the mail module: sending with main and copy receivers, attachments, reminders, all-staff
 * mail, reading and read logs, list paging and filters, comments, tags and deletion. The Send
 * helper calls Db.Login with the sender, fills the form Hashtable with receiver ID lists and
 * returns the new mail ID. Users and Ids join a column into a comma string, so ordering is
 * asserted as well. Mail reads one column of Office_Mail. Facts that add System_ParamValue rows
 * delete them again in finally blocks.
 */
using System.Collections;
using System.Data;
using System.Linq;
using AdministrationLib.Mail;
using Xunit;

namespace AdministrationLib.Tests
{
    [Collection("db")]
    public class MailTests
    {
        private static long Send(long sender, string main, string minor, string title, string status = "1", string timeMsg = "0")
        {
            Db.Login(sender);
            long id;
            // 页面表单：收件人姓名 MainUser，编号 MainUserID / MinorUserID
            Hashtable ht = new Hashtable { { "Title", title }, { "Content", "正文" }, { "MainUser", "名字" }, { "MainUserID", main },
                { "MinorUserID", minor }, { "Status", status }, { "TimeMsg", timeMsg } };
            // Send only has to return a non-negative Code, but the new ID must be positive.
            Assert.True(new Mail.Mail().Send(ht, out id).Code >= 0);
            Assert.True(id > 0);
            return id;
        }

        private static string Users(DataTable dt, string column = "UserID")
        {
            // Joins values in row order: rows with UserID 5 and 7 give "5,7".
            return string.Join(",", dt.Rows.Cast<DataRow>().Select(r => r[column].ToString()));
        }

        private static object Mail(long id, string column)
        {
            return Db.Scalar("Select " + column + " From Office_Mail Where ID=" + id);
        }

        [Fact]
        public void Send_DeliversToReceivers_AttachesFiles_SetsReminders_AndEditRewritesThem()
        {
            long s = Db.NewUser("mail-s1"), a = Db.NewUser("mail-a1"), b = Db.NewUser("mail-b1"), c = Db.NewUser("mail-c1");
            // After Send, the mail's FileID joins to exactly one file row and FileCount is 1.
            Db.Query("Insert Into System_File(FileID,FileName,CreateUserID) Values(0,'a.doc'," + s + ")");
            // b is in both lists but is kept only as a main receiver, so the copy list holds just
            // c; with TimeMsg 1, a, b and c each get one reminder.
            long id = Send(s, a + "," + b, b + "," + c, "会议通知()", "1", "1");

            Mail.Mail mail = new Mail.Mail();
            Assert.Equal(a + "," + b, Users(mail.MailUser(id, 1)));
            Assert.Equal(c.ToString(), Users(mail.MailUser(id, 2)));
            Assert.Equal("1|2|1", Db.Scalar("Select Convert(varchar(5),MainUser)+'|'+Convert(varchar(5),MinorUser)+'|'+Convert(varchar(5),FileCount) From Office_Mail Where ID=" + id));
            Assert.Equal(1L, Db.Scalar("Select Count(*) From System_File F, Office_Mail M Where F.FileID=M.FileID And M.ID=" + id));
            Assert.Equal(a + "," + b + "," + c, Users(Db.Query("Select ToUserID From System_TimeMessage Where TypeID='100522' And WorkID=" + id + " Order By ToUserID"), "ToUserID"));
            long fileId = System.Convert.ToInt64(Mail(id, "FileID"));
            Db.Query("Insert Into System_File(FileID,FileName,CreateUserID) Values(" + fileId + ",'b.doc'," + s + ")");
            // After a second file under the same FileID, SetFileNum recounts FileCount to 2.
            mail.SetFileNum(fileId);
            Assert.Equal(2L, Mail(id, "FileCount"));

            // 编辑也按编号 MainUserID 改写收件人（原先读姓名 MainUser，收件人成了 UserID 0）
            Hashtable ht = new Hashtable { { "Title", "会议改期()" }, { "MainUser", "名字" }, { "MainUserID", c.ToString() }, { "MinorUserID", "" }, { "Status", "1" } };
            // Edit replaces both lists: c becomes the only main receiver and the empty MinorUserID
            // clears the copies.
            Assert.True(mail.Edit(ht, id).Code >= 0);
            Assert.Equal(c.ToString(), Users(mail.MailUser(id, 1)));
            Assert.Empty(mail.MailUser(id, 2).Rows);
            Assert.Equal("会议改期()", Mail(id, "Title"));
            // The creator stays the sender after the edit.
            Assert.Equal(s.ToString(), Users(mail.GetMail(id), "CreateUserID"));
        }

        [Fact]
        public void Send_ToAllStaff_SkipsExcludedAndInactiveUsers_AndNewUsersGetIt()
        {
            long s = Db.NewUser("mail-s2"), excluded = Db.NewUser("mail-x2"), gone = Db.NewUser("mail-g2");
            Db.Query("Update System_Users Set UserStatus=0 Where UserID=" + gone);
            // This parameter row names a user to exclude from all-staff mail.
            Db.Query("Insert Into System_ParamValue(ParamTypeID,ParamValueID,ParamValue) Values('10052006','mail-x2','" + excluded + "')");
            try
            {
                // MainUserID "0" sends to all staff, and the mail's MainUser is stored as 0.
                long id = Send(s, "0", "", "全员通知");
                Assert.Equal(0L, Mail(id, "MainUser"));
                DataTable all = Db.Query("Select UserID From Office_MailUser Where MailID=" + id);
                // Receivers are the active users with an account, minus the one excluded, so the
                // count plus one equals that total.
                Assert.Equal(Db.Scalar("Select Count(*) From System_Users Where UserStatus=1 And IsNull(Account,'')<>''"), (long)all.Rows.Count + 1);
                Assert.DoesNotContain(all.Rows.Cast<DataRow>(), r => (long)r[0] == excluded || (long)r[0] == gone);

                long late = Db.NewUser("mail-n2");
                Db.Login(late);
                // NewUserReadAll gives a user created later a receiver row for the all-staff mail.
                new Mail.Mail().NewUserReadAll();
                Assert.Equal(1L, Db.Scalar("Select Count(*) From Office_MailUser Where UserID=" + late + " And MailID=" + id));
            }
            finally
            {
                Db.Query("Delete From System_ParamValue Where ParamTypeID='10052006' And ParamValueID='mail-x2'");
            }
        }

        [Fact]
        public void Read_ShowsToReceiversAndSender_CountsReads_CancelsReminder_AndReadLogSplitsReaders()
        {
            long s = Db.NewUser("mail-s3"), a = Db.NewUser("mail-a3"), b = Db.NewUser("mail-b3"), other = Db.NewUser("mail-o3");
            long id = Send(s, a + "," + b, "", "阅读测试", "1", "1");

            Db.Login(a);
            // ShowType is 1 when a receiver reads and 0 when the sender does.
            Assert.Equal(1, System.Convert.ToInt32(new Mail.Mail().Read(id).Rows[0]["ShowType"]));
            new Mail.Mail().Read(id);
            // Two reads by a give Hits 2 but ReadCount 1, one distinct reader, while a's own
            // ReadCount is 2 and the reminder is marked read with a remark.
            Assert.Equal("2|1", Db.Scalar("Select Convert(varchar(5),Hits)+'|'+Convert(varchar(5),ReadCount) From Office_Mail Where ID=" + id));
            Assert.Equal(2L, Db.Scalar("Select ReadCount From Office_MailUser Where MailID=" + id + " And UserID=" + a));
            Assert.Equal("1|浏览邮件后取消提醒", Db.Scalar("Select Convert(varchar(5),IsRead)+'|'+Remark From System_TimeMessage Where TypeID='100522' And WorkID=" + id + " And ToUserID=" + a));

            Db.Login(other);
            // A user who is neither sender nor receiver gets no rows from Read or GetMail.
            Assert.Empty(new Mail.Mail().Read(id).Rows);
            Assert.Empty(new Mail.Mail().GetMail(id).Rows);
            Db.Login(s);
            Assert.Equal(0, System.Convert.ToInt32(new Mail.Mail().Read(id).Rows[0]["ShowType"]));
            // The sender's read does not raise ReadCount.
            Assert.Equal(1L, Mail(id, "ReadCount"));

            // Type 1 lists readers (a), type 2 non-readers (b), and 0 both.
            Assert.Equal(a.ToString(), Users(new ReadLog().Query(id, 1)));
            Assert.Equal(b.ToString(), Users(new ReadLog().Query(id, 2)));
            Assert.Equal(2, new ReadLog().Query(id, 0).Rows.Count);

            Db.Login(b);
            new Mail.Mail().Hits(id);
            // Hits counts b's view as the third.
            Assert.Equal(3L, Mail(id, "Hits"));
            Assert.Equal("1|浏览邮件后取消提醒", Db.Scalar("Select Convert(varchar(5),IsRead)+'|'+Remark From System_TimeMessage Where TypeID='100522' And WorkID=" + id + " And ToUserID=" + b));
            Assert.Equal(100, new Mail.Mail().ReadAll().Code);
            // ReadAll returns 100 and leaves b no unread receiver rows.
            Assert.Equal(0L, Db.Scalar("Select Count(*) From Office_MailUser Where UserID=" + b + " And IsNull(ReadCount,0)=0"));
        }
        private static string Ids(DataTable dt)
        {
            return Users(dt, "ID");
        }

        [Fact]
        public void Lists_PageTheReceivedMails_FilterUnreadAndTitle_AndShowSentMailsAndDrafts()
        {
            long s = Db.NewUser("mail-s4"), r = Db.NewUser("mail-r4"), x = Db.NewUser("mail-x4");
            // m2 reaches r only as a copy yet still lists; m4 goes to x and the draft is unsent,
            // so r's list has three mails.
            long m1 = Send(s, r.ToString(), "", "列表-一"), m2 = Send(s, "", r.ToString(), "列表-二"), m3 = Send(s, r.ToString(), "", "列表-O'三");
            long draft = Send(s, r.ToString(), "", "列表-草稿", "0"), m4 = Send(s, x.ToString(), "", "列表-外");

            Db.Login(r);
            Mail.Mail mail = new Mail.Mail();
            // Newest first with zero-based pages: page 0 of size 2 is m3, m2 with TotalCount 3,
            // and page 1 is m1.
            DataTable page = mail.Query(new Hashtable { { "@Title", "列表-" }, { "@PageSize", "2" }, { "@Page", "0" } });
            Assert.Equal(m3 + "," + m2, Ids(page));
            Assert.Equal(3L, page.Rows[0]["TotalCount"]);
            Assert.Equal(m1.ToString(), Ids(mail.Query(new Hashtable { { "@Title", "列表-" }, { "@PageSize", "2" }, { "@Page", "1" } })));
            // A title containing a quote is matched as text.
            Assert.Equal(m3.ToString(), Ids(mail.Query(new Hashtable { { "@Title", "O'三" } })));

            mail.Read(m2);
            // After r reads m2, @IsRead 0 leaves m3 and m1 and @IsRead 1 gives m2.
            Assert.Equal(m3 + "," + m1, Ids(mail.Query(new Hashtable { { "@Title", "列表-" }, { "@IsRead", "0" } })));
            Assert.Equal(m2.ToString(), Ids(mail.Query(new Hashtable { { "@Title", "列表-" }, { "@IsRead", "1" } })));
            Assert.Equal(m3 + "," + m2, Ids(mail.HomeMyReceive(new Hashtable { { "@PageSize", "2" } })));

            Db.Login(s);
            // The sent list includes m4 and the draft, newest first.
            Assert.Equal(string.Join(",", m4, draft, m3, m2, m1), Ids(mail.SendSearch(new Hashtable { { "@Title", "列表-" } })));
            Assert.Equal(draft.ToString(), Ids(mail.SendSearch(new Hashtable { { "@Status", "0" } })));
        }

        [Fact]
        public void Comments_RemindTheSender_CountAndFlagNewComments()
        {
            long s = Db.NewUser("mail-s5"), r = Db.NewUser("mail-r5");
            long id = Send(s, r.ToString(), "", "评论测试");
            Db.Login(r);
            Mail.Mail mail = new Mail.Mail();
            // A receiver's comment reminds the sender with Code 1; an unknown mail ID gives -1,
            // and the sender commenting on their own mail gives 0.
            Assert.Equal(1, mail.CommentToSendUser(id).Code);
            Assert.Equal(1L, Db.Scalar("Select Count(*) From System_TimeMessage Where ToUserID=" + s + " And SendUserID=" + r + " And WorkID=" + id));
            Assert.Equal(-1, mail.CommentToSendUser(id + 1000).Code);
            Db.Login(s);
            Assert.Equal(0, mail.CommentToSendUser(id).Code);

            Db.Query("Insert Into Office_Comment(TableName,CID,[Content],CreateUserID) Values('Office_Mail'," + id + ",'好'," + r + "),('Office_Mail'," + id + ",'收到'," + s + ")");
            // CommentCount recounts the mail's Office_Comment rows: two.
            Assert.True(mail.CommentCount(id).Code >= 0);
            Assert.Equal(2L, Mail(id, "CommentCount"));
            Db.Login(r);
            // NewComment is 1 for r until r reads the mail.
            Assert.Equal(1L, mail.Query(new Hashtable { { "@Title", "评论测试" } }).Rows[0]["NewComment"]);
            mail.Read(id);
            Assert.Equal(0L, mail.Query(new Hashtable { { "@Title", "评论测试" } }).Rows[0]["NewComment"]);
        }

        [Fact]
        public void Tags_AreReplacedPerUser_AndDelHidesReceivedMailsAndRemovesOwnDrafts()
        {
            long s = Db.NewUser("mail-s6"), r = Db.NewUser("mail-r6");
            long m1 = Send(s, r.ToString(), "", "删除-一"), m2 = Send(s, r.ToString(), "", "删除-二"), all = Send(s, "0", "", "删除-全员");
            long draft = Send(s, r.ToString(), "", "删除-草稿", "0");
            Db.Query("Insert Into System_ParamValue(ParamTypeID,ParamValueID,ParamValueName,OrderID) Values('10052005','mt1','红',1),('10052005','mt2','蓝',2)");
            try
            {
                Db.Login(r);
                Mail.Mail mail = new Mail.Mail();
                Assert.True(mail.SaveTags(new Hashtable { { "@MailID", m1 + "," + m2 }, { "@TagID", "mt1,mt2" } }).Code >= 0);
                // SaveTags replaces the user's tags per mail: m1 ends with mt2 only, m2 keeps mt1
                // and mt2.
                Assert.True(mail.SaveTags(new Hashtable { { "@MailID", m1.ToString() }, { "@TagID", "mt2" } }).Code >= 0);
                Assert.Equal("mt2,mt1,mt2", Users(mail.QueryTags(m1 + "," + m2), "TagID"));
                Assert.Equal("蓝", mail.QueryTags(m1.ToString()).Rows[0]["TagName"]);
                Db.Login(s);
                // Tags belong to one user, so the sender sees none.
                Assert.Empty(mail.QueryTags(m1 + "," + m2).Rows);

                // For the sender, Del removes the draft but m1 stays in the sent list.
                Assert.True(mail.Del(new Hashtable { { "@ID", draft + "," + m1 } }).Code >= 0);
                Assert.Equal(string.Join(",", all, m2, m1), Ids(mail.SendSearch(new Hashtable { { "@Title", "删除-" } })));
                long late = Db.NewUser("mail-n6");
                foreach (long u in new[] { r, late })
                {
                    Db.Login(u);
                    // Each receiver's Del hides m1 and the all-staff mail only for themselves,
                    // including a user created after the all-staff mail.
                    Assert.True(mail.Del(new Hashtable { { "@ID", m1 + "," + all } }).Code >= 0);
                }
                Assert.Empty(mail.Query(new Hashtable { { "@Title", "删除-" } }).Rows);
                Db.Login(r);
                // r still sees m2, which was not deleted.
                Assert.Equal(m2.ToString(), Ids(mail.Query(new Hashtable { { "@Title", "删除-" } })));
            }
            finally
            {
                Db.Query("Delete From System_ParamValue Where ParamTypeID='10052005' And ParamValueID In ('mt1','mt2')");
            }
        }
    }
}
