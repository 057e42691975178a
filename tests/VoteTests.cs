/*
 * Covers vote administration and voting. Save builds the Hashtables the admin page posts and finds
 * the vote again by title. Items and Resource read back its items and the WEB_Resource row the
 * vote pushes. Dates are relative to now, so a begin offset of -1 gives an open vote and -5 one
 * that has ended. The voting tests check UserVote's result code for each refusal, the withdrawal
 * of a user's record, and the overloads that take a vote, an item and an identifier string.
 */
using System;
using System.Collections;
using System.Data;
using System.Linq;
using Xunit;
using VoteBiz = AdministrationLib.Vote.Vote;

namespace AdministrationLib.Tests
{
    [Collection("db")]
    public class VoteTests
    {
        private static string Day(int days) { return DateTime.Now.AddDays(days).ToString("yyyy-MM-dd HH:mm:ss"); }

        /// <summary>Saves a vote as the admin page does (id 0: a new one; items "name" or "name=ID"); returns its ID.</summary>
        private static long Save(string title, long id, int isPublic, string users = "", int begin = -1, int maxCount = 1, params string[] items)
        {
            // The vote runs from begin to begin+2 days: the default -1 spans yesterday to
            // tomorrow, and -5 ended three days ago. Item i gets ItemName{i}, FileNo i+1 and, for
            // "name=ID", ID{i}. With an ID, Save updates that item instead of adding one.
            Hashtable vote = new Hashtable { { "Title", title }, { "VoteKind", 1 }, { "Status", 1 }, { "BeginDate", Day(begin) },
                { "EndDate", Day(begin + 2) }, { "MaxCount", maxCount }, { "VoteUserID", users }, { "IsPublic", isPublic } };
            if (id > 0) vote["ID"] = id;
            Hashtable item = new Hashtable();
            for (int i = 0; i < items.Length; i++)
            {
                string[] p = items[i].Split('=');
                item["ItemName" + i] = p[0];
                item["FileNo" + i] = (i + 1).ToString();
                if (p.Length > 1) item["ID" + i] = p[1];
            }
            var rc = new VoteBiz().Save(vote, item);
            Assert.True(rc.Code > 0, rc.Message);
            // Votes are found again by title, so titles must differ between tests.
            return Convert.ToInt64(new VoteBiz().Query(" And A.Title='" + title + "'").Rows[0]["ID"]);
        }

        private static long[] Items(long voteId)
        {
            return new VoteBiz().GetItemList(voteId).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["ID"])).ToArray();
        }

        private static object Resource(long voteId, string column = "Count(*)")
        {
            // Pushed rows are matched by FromBy '投票' and the vote ID in Keywords. By default the
            // query returns their count.
            return Db.Scalar("Select " + column + " From WEB_Resource Where FromBy='投票' And Keywords='" + voteId + "'");
        }

        [Fact]
        public void VoteAdmin_SavesEditsListsAndDeletes()
        {
            long a = Db.NewUser("投票-甲"), b = Db.NewUser("投票-乙");
            Db.Login(a);
            long id = Save("投票-管理", 0, 1, a + "," + b, -1, 1, "选项一", "选项二");
            long[] items = Items(id);
            Assert.Equal(2, items.Length);
            Assert.Equal(1L, Convert.ToInt64(Resource(id)));

            // The renamed item keeps its ID, 选项二 is dropped because it was left out, and FileNo
            // follows the new positions 1 and 2.
            Save("投票-管理", id, 1, a + "," + b, -1, 1, "选项一改=" + items[0], "选项三");
            DataTable list = new VoteBiz().GetItemList(id);
            Assert.Equal(new[] { "选项一改", "选项三" }, list.Rows.Cast<DataRow>().Select(r => r["ItemName"].ToString()));
            Assert.Equal(new[] { "1", "2" }, list.Rows.Cast<DataRow>().Select(r => r["FileNo"].ToString()));
            Assert.Equal(items[0], Convert.ToInt64(list.Rows[0]["ID"]));
            Assert.Equal(2L, Convert.ToInt64(new VoteBiz().GetVoteIndex(id).Rows[0]["ItemCount"]));

            Assert.True(new VoteBiz().Edit(new Hashtable { { "Title", "投票-管理改" } }, id).Code > 0);
            Assert.Equal("投票-管理改", new VoteBiz().GetVote(id).Rows[0]["Title"]);
            Assert.Equal(new[] { a, b }, new VoteBiz().GetVoterUsers(id).Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["UserID"])).OrderBy(x => x));

            // Del removes the vote, its items and the pushed resource row.
            Assert.True(new VoteBiz().Del(id).Code > 0);
            Assert.Empty(new VoteBiz().Query(" And A.ID=" + id).Rows);
            Assert.Empty(Items(id));
            Assert.Equal(0L, Convert.ToInt64(Resource(id)));
        }

        [Fact]
        public void Voting_StaffAndNonStaffVoteListAndWithdraw()
        {
            Db.Login(Db.NewUser("投票人"));
            // No voter list, so the logged-in user may vote; MaxCount 2 allows both items.
            long id = Save("投票-进行", 0, 0, "", -1, 2, "甲", "乙");
            long[] items = Items(id);
            VoteBiz v = new VoteBiz();

            var rc = v.UserVote(items[0] + "," + items[1]);
            Assert.Equal(1, rc.Code);
            // Summary lists each chosen item as "ID:count:name;", with both counts now 1.
            Assert.Equal(items[0] + ":1:甲;" + items[1] + ":1:乙;", rc.Summary);
            Assert.True(Convert.ToInt64(v.MyVote().Rows[0]["Ing"]) > 0);
            Assert.Equal(1L, Convert.ToInt64(v.MyVote(new Hashtable()).Select("ID=" + id)[0]["IsVote"]));
            // UserVoteList and Query's UserVoteID column share the record ID that GetUserVote and
            // DelUserVote take.
            long userVote = Convert.ToInt64(v.UserVoteList(new Hashtable()).Rows[0]["ID"]);
            Assert.Equal(userVote, Convert.ToInt64(v.Query(id).Rows[0]["UserVoteID"]));
            Assert.Equal(new[] { "甲", "乙" }, v.GetUserVote(userVote).Rows.Cast<DataRow>().Select(r => r["ItemName"].ToString()));
            DataSet ds = v.GetVoteProc(id);
            Assert.Equal(new[] { 1, 2, 2 }, ds.Tables.Cast<DataTable>().Select(t => t.Rows.Count));

            // Withdrawing removes the record and brings the item's VoteCount back to 0.
            Assert.Equal(1, v.DelUserVote(userVote).Code);
            Assert.Empty(v.UserVoteList(new Hashtable()).Rows);
            Assert.Equal(0L, Convert.ToInt64(v.GetItem(items[0]).Rows[0]["VoteCount"]));

            // Support and cancel return 2 and visit returns 1. Afterwards only the second item is
            // flagged IsSupp for "指纹-1".
            Assert.Equal(1, v.UserVote(items[1].ToString(), "指纹-1").Code);
            Assert.Equal(1L, Convert.ToInt64(v.GetItemCount((int)id, (int)items[0], "指纹-1").Rows[0]["Num"]));
            Assert.Equal(2, v.SuppVote((int)id, (int)items[0], "指纹-1"));
            Assert.Equal(1L, Convert.ToInt64(v.GetVoteCount((int)id, (int)items[0]).Rows[0]["VoteCount"]));
            Assert.Equal(2, v.CancelVote((int)id, (int)items[0], "指纹-1"));
            Assert.Equal(1, v.VisitVote((int)id, (int)items[0], "指纹-1"));
            Assert.Equal(new[] { false, true }, v.GetItemList((int)id, "指纹-1").Rows.Cast<DataRow>().Select(r => Convert.ToInt64(r["IsSupp"]) > 0));
            Assert.Equal("投票-进行", v.GetVoteInfo((int)id).Rows[0]["Title"]);
        }

        [Fact]
        public void Voting_RefusesSecondClosedOutsiderTooManyAndDeleteAfterVote()
        {
            long voter = Db.NewUser("投票-规则"), other = Db.NewUser("投票-旁人");
            Db.Login(voter);
            // voter is the only listed voter, and MaxCount is 1; other is not listed.
            long open = Save("投票-规则", 0, 0, voter.ToString(), -1, 1, "一", "二");
            long closed = Save("投票-已结束", 0, 0, "", -5, 1, "一");
            long[] items = Items(open);
            VoteBiz v = new VoteBiz();

            // Choosing two items with MaxCount 1 returns -5, the ended vote -2, the first valid
            // vote 1, a second vote -4 and item ID 0 -1.
            Assert.Equal(-5, v.UserVote(items[0] + "," + items[1]).Code);
            Assert.Equal(-2, v.UserVote(Items(closed)[0], voter).Code);
            Assert.Equal(1, v.UserVote(items[0], voter).Code);
            Assert.Equal(-4, v.UserVote(items[1].ToString()).Code);
            Assert.Equal(-1, v.UserVote("0").Code);
            // A vote that already has votes is not deleted: Del returns -100 and the vote remains.
            Assert.Equal(-100, v.Del(open).Code);
            Assert.Equal(1, v.GetVote(open).Rows.Count);

            long userVote = Convert.ToInt64(v.UserVoteList(new Hashtable()).Rows[0]["ID"]);
            // Only one record exists, so zero-based Page 1 of size 1 is empty.
            Assert.Empty(v.UserVoteList(new Hashtable { { "@PageSize", "1" }, { "@Page", "1" } }).Rows);
            Db.Login(other);
            // The unlisted user gets -3, cannot see the vote and cannot withdraw voter's record,
            // so the count stays 1.
            Assert.Equal(-3, v.UserVote(items[1].ToString()).Code);
            Assert.Empty(v.Query(open).Rows);
            Assert.Equal(-1, v.DelUserVote(userVote).Code);
            Assert.Equal(1L, Convert.ToInt64(v.GetItem(items[0]).Rows[0]["VoteCount"]));
        }

        [Fact]
        public void SyncNews_PushesOnlyWhilePublic()
        {
            Db.Login(Db.NewUser("投票-推送"));
            // The resource row exists only while IsPublic is 1. Saving as public adds one row
            // titled "【投票】" plus the title, saving as public again keeps one row, and switching
            // back removes it.
            long id = Save("投票-推送", 0, 0, "", -1, 1, "一");
            Assert.Equal(0L, Convert.ToInt64(Resource(id)));
            Save("投票-推送", id, 0, "", -1, 1, "一");
            Assert.Equal(0L, Convert.ToInt64(Resource(id)));
            Save("投票-推送", id, 1, "", -1, 1, "一");
            Assert.Equal("【投票】投票-推送", Resource(id, "Title"));
            Save("投票-推送", id, 1, "", -1, 1, "一");
            Assert.Equal(1L, Convert.ToInt64(Resource(id)));
            Save("投票-推送", id, 0, "", -1, 1, "一");
            Assert.Equal(0L, Convert.ToInt64(Resource(id)));
        }
    }
}
