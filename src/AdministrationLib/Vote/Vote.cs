/*
 * Data access for a voting feature stored in SQL Server tables HR_Vote, HR_VoteItem, HR_VoteList
 * and HR_VoteUserVote, with published votes mirrored as entries in WEB_Resource. Read methods
 * build SQL text or a ParameterList, pass it to COSystemLib.DataSource.Query or RunProc, and
 * return the filled DataTable or DataSet; write methods return the ReturnCode that DataSource
 * hands back. Most calls take the acting user from COSystemLib.Ado.SystemUsers.UserID rather than
 * from a parameter. Save is the main write path: it calls the private GetItem to turn indexed item
 * fields into SQL, runs the vote row and its items in one transaction script, and on success calls
 * SyncNews with the returned VoteID and prior IsPublic to add, edit or delete the matching
 * WEB_Resource entry. The mobile-app region identifies voters by a FigerId string and recounts
 * HR_VoteItem.VoteCount from HR_VoteList after each change.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using COSystemLib.Base;
namespace AdministrationLib.Vote
{
    /// <summary>
    /// Holds no instance state of its own; each method builds its own DataTable and ParameterList,
    /// so calls do not affect one another through this object.
    /// </summary>
    public class Vote : COSystemLib.BusinessBase
    {
        public Vote()
            : base("HR_Vote")
        {
        }
        /// <summary>
        /// 查询投票信息（未指定ID时取最新一条）
        /// </summary>
        /// <param name="VoteID"></param>
        /// <returns></returns>
        public DataTable GetVoteIndex(long VoteID)
        {
            // Where 1=1 lets the optional ID filter start with And; with VoteID 0 or negative no
            // filter is added, so Top 1 with Order By ID Desc returns the vote with the highest
            // ID, while VoteID 7 returns that row or an empty table.
            string sSQL = "Select Top 1 A.* From HR_Vote A Where 1=1 ";
            if (VoteID > 0) sSQL += " And A.ID=" + VoteID;
            sSQL += " Order By ID Desc \n";
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sSQL, null, dt);
            return dt;
        }
        /// <summary>
        /// 投票页面看的内容
        /// </summary>
        /// <param name="VoteID"></param>
        /// <returns></returns>
        public DataTable GetVote(long VoteID)
        {
            // Only enabled votes (Status=1) are returned, so an existing but disabled vote yields
            // an empty table; Top 1 has no effect because ID picks one row.
            string sSQL = "Select Top 1 A.* From HR_Vote A  \nWhere  A.Status=1 ";
            sSQL += " And A.ID=" + VoteID;
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sSQL, null, dt);
            return dt;
        }

        /// <summary>
        /// 投票者的票，要比审定者更多的内容
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public DataTable GetUserVote(long ID)
        {
            // ID here is an HR_VoteUserVote row ID, not a vote ID; the joins list each item that
            // row's user picked in that row's vote, ordered by the item's OrderID, and the left
            // joins give one row of nulls when that user has no HR_VoteList entries.
            string sSQL = @"Select 
L.CreateTime,L.ItemID,L.VoteID,
I.ItemName

From HR_VoteUserVote A
Left Join HR_VoteList L On A.UserID=L.CreateUserID And A.VoteID=L.VoteID
Left Join HR_VoteItem I On L.ItemID=I.ID
Where A.ID=" + ID + "\nOrder By I.OrderID";
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sSQL, null, dt);
            return dt;
        }
        /// <summary>
        /// 调用存储过程，取得投票相关的数据
        /// </summary>
        /// <param name="VoteID"></param>
        /// <returns></returns>
        public DataSet GetVoteProc(long VoteID)
        {
            DataSet ds = new DataSet();
            ParameterList Pl = new ParameterList();
            Pl.addParameter("@VoteID", SqlDbType.BigInt, 0, VoteID);
            // The procedure always receives the current user, so its result depends on who is
            // logged in; the DataSet holds however many tables the procedure returns.
            Pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            COSystemLib.DataSource.RunProc("HR_Vote_GetVote", Pl, ds);
            return ds;
        }

        /// <summary>
        /// 查询用户所投的票 (点击我的投票调用)
        /// </summary>
        public DataTable UserVoteList(Hashtable ht)
        {

            // A caller-supplied @UserID is kept, so another user's votes can be listed; otherwise
            // the current user is added. The caller's hashtable is changed in place.
            if (ht["@UserID"] == null)
                ht.Add("@UserID", COSystemLib.Ado.SystemUsers.UserID);


            // The hashtable keys become the procedure parameters, which is why the key checked
            // above carries the @ prefix.
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.RunProc("HR_Vote_UserVoteList", pl, dt);

            return dt;
        }

        /// <summary>
        /// 投票系统
        /// </summary>
        /// <returns></returns>
        public DataTable MyVote()
        {
            // Counts enabled votes the current user may see: an empty VoteUserID means open to
            // all, otherwise it is a comma list and both sides are wrapped in commas so only whole
            // IDs match, e.g. ',12,345,' matches user 345 but not user 34. B marks not yet
            // started, E marks ended, and Ing is 1 only when neither holds; the sums give one row
            // of counts.
            string sSQL = @"Select 
Sum(A.Ing) Ing,
Sum(A.B) B,
Sum(A.E) E
From(
Select Case When  A.BeginDate>GetDate() Then 1 Else 0 End As B,
Case When  A.EndDate<GetDate() Then 1 Else 0 End As E,Case When  A.EndDate<GetDate() Then 0 When A.BeginDate>GetDate() Then 0 Else 1 End Ing 
From HR_Vote A Where A.Status=1 
and (ISNULL(VoteUserID,'')='' or ','+VoteUserID+',' like'%,'+CONVERT(varchar(100),@UserID)+',%') 
) A
";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();

            pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            COSystemLib.DataSource.Query(sSQL, pl, dt);
            return dt;
        }

        /// <summary>
        /// Condition is appended as raw SQL text after Where 1=1, so it must begin with And;
        /// VoteKind 1 and 2 and Status 1 get display labels, and any other Status shows the stopped
        /// label.
        /// </summary>
        public DataTable Query(string Condition)
        {
            string sSQL = @"Select A.*,
Case When A.VoteKind=1 Then '单选' When A.VoteKind=2 Then '多选' Else '其他' End VoteKindName,
Case When A.Status=1 Then '启用' Else '停用' End StatusName
From HR_Vote A Where 1=1 ";
            if (!String.IsNullOrEmpty(Condition))
            {
                sSQL += Condition;
            }
            sSQL += " Order By ID Desc \n";
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sSQL, null, dt);
            return dt;
        }
        /// <summary>
        /// 个人中心的我的投票查询，件数限定
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public DataTable MyVote(Hashtable ht)
        {
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            // The current user is added after whatever the hashtable supplied, so this list always
            // reflects the logged-in user.
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.RunProc("HR_Vote_GetVoteList", pl, dt);
            pl.clareParameters();
            return dt;
        }

        public DataTable Query(long VoteID)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@VoteID", SqlDbType.BigInt, 0, VoteID);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);
            // Same parameter pair as GetVoteProc, but the procedure's first result set is read
            // into a single table.
            COSystemLib.DataSource.RunProc("HR_Vote_Read", pl, dt);
            pl.clareParameters();
            return dt;
        }
        /// <summary>
        /// 撤销用户投票
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public ReturnCode DelUserVote(long ID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            // The current user goes to the procedure with the row ID, so the outcome depends on
            // who is logged in as well as on ID.
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);

            DataTable dt = new DataTable();
            ReturnCode rc = COSystemLib.DataSource.RunProc("HR_Vote_UserVoteDel", pl, dt);

            // The ReturnCode from RunProc is passed by ref with the result table, so the returned
            // code can reflect what the procedure selected and not only whether the call ran.
            COSystemLib.Base.PublicFunction.Data2Code(dt, ref rc);

            pl.clareParameters();
            return rc;
        }

        public DataTable GetItemList(long VoteID)
        {
            // The filter on b.VoteID means a vote with no items returns no rows; ItemFileID from
            // the vote repeats on every item row and FileList is always an empty string column.
            string sSQL = string.Format(@"select b.*,a.ItemFileID,'' as FileList
                            from HR_Vote a
                            left join HR_VoteItem b on b.VoteID=a.ID
                            where b.VoteID={0} 
                            Order By b.OrderID "
                        , VoteID);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sSQL, null, dt);
            return dt;
        }

        /// <summary>
        /// 取得选项明细
        /// </summary>
        /// <param name="ItemID"></param>
        /// <returns></returns>
        public DataTable GetItem(long ItemID)
        {
            // Adds the parent vote's status and dates to the item row so the caller can tell
            // whether voting on it is open; an item whose vote row is missing gets null in those
            // columns.
            string sSQL =
                "Select A.*,B.Status VoteStatus,B.BeginDate,B.EndDate From HR_VoteItem A \nLeft Join HR_Vote B On A.VoteID=B.ID  Where A.ID=@ItemID \n";
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@ItemID", SqlDbType.BigInt, 0, ItemID);
            COSystemLib.DataSource.Query(sSQL, pl, dt);
            pl.clareParameters();
            return dt;
        }
        /// <summary>
        /// 用户投票
        /// </summary>
        /// <param name="ItemID"></param>
        /// <param name="UserID"></param>
        /// <returns>Summary更新的投票数和选项内容</returns>
        public ReturnCode UserVote(long ItemID, long UserID)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            // ItemID is sent as VarChar, the same parameter shape the two string overloads use, so
            // all three calls reach HR_Vote_Vote identically.
            pl.addParameter("@ItemID", SqlDbType.VarChar, 9999999, ItemID);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, UserID);

            ReturnCode rc = COSystemLib.DataSource.RunProc("HR_Vote_Vote", pl, dt);

            pl.clareParameters();
            // The procedure's first row overrides the call result: column 0 becomes Code and
            // column 1 Summary; with no rows the ReturnCode from RunProc is returned unchanged.
            if (dt.Rows.Count > 0)
            {
                rc.Code = PublicFuction.CNullToInt(dt.Rows[0][0]);
                rc.Summary = dt.Rows[0][1].ToString();
            }
            return rc;
        }

        /// <summary>
        /// Same as the overload above except the voter is always the logged-in user.
        /// </summary>
        public ReturnCode UserVote(string ItemID)
        {
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@ItemID", SqlDbType.VarChar, 9999999, ItemID);
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, COSystemLib.Ado.SystemUsers.UserID);

            ReturnCode rc = COSystemLib.DataSource.RunProc("HR_Vote_Vote", pl, dt);

            pl.clareParameters();
            if (dt.Rows.Count > 0)
            {
                rc.Code = PublicFuction.CNullToInt(dt.Rows[0][0]);
                rc.Summary = dt.Rows[0][1].ToString();
            }
            return rc;
        }

        /// <summary>
        /// 非在职人员投票
        /// </summary>
        /// <param name="ItemID">选项ID</param>
        /// <param name="FigerId">指纹Id</param>
        /// <returns></returns>
        public ReturnCode UserVote(string ItemID, string FigerId)
        {
            // Runs HR_OtherVote_Vote with FigerId in place of a user ID; the result is read the
            // same way as the other UserVote overloads.
            DataTable dt = new DataTable();
            ParameterList pl = new ParameterList();
            pl.addParameter("@ItemID", SqlDbType.VarChar, 9999999, ItemID);
            pl.addParameter("@FigerId", SqlDbType.VarChar, 0, FigerId);

            ReturnCode rc = COSystemLib.DataSource.RunProc("HR_OtherVote_Vote", pl, dt);

            pl.clareParameters();
            if (dt.Rows.Count > 0)
            {
                rc.Code = PublicFuction.CNullToInt(dt.Rows[0][0]);
                rc.Summary = dt.Rows[0][1].ToString();
            }
            return rc;
        }

        /// <summary>
        /// Requires an HttpContext with a session UserID, and ht must not already hold UpdateUserID
        /// or UpdateTime because Hashtable.Add rejects duplicate keys; these two entries also
        /// guarantee the Set list is never empty.
        /// </summary>
        public ReturnCode Edit(Hashtable ht, long ID)
        {
            ht.Add("UpdateUserID", System.Web.HttpContext.Current.Session["UserID"].ToString());
            ht.Add("UpdateTime", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            StringBuilder sbField = new StringBuilder();
            StringBuilder sbValue = new StringBuilder();
            // The vote ID is put into the declared @ID and used in the Where clause appended after
            // the field list.
            sbValue.Append("Begin Transaction \nDeclare @ID bigint\nSelect @ID=" + ID + " \nUpdate HR_Vote Set ");
            IDictionaryEnumerator myEnumerator = ht.GetEnumerator();
            while (myEnumerator.MoveNext())
            {
                // Each hashtable key is written as a bracketed column name; values are
                // single-quoted with embedded quotes doubled, and blank or whitespace-only values
                // become Null.
                sbField.Append("\n [" + myEnumerator.Key.ToString() + "]=");
                if (!myEnumerator.Value.ToString().Trim().Equals(""))
                {
                    sbField.Append("'" + myEnumerator.Value.ToString().Replace("'", "''") + "',");
                }
                else
                {
                    sbField.Append("Null,");
                }
            }
            if (!sbField.ToString().Equals(""))
            {
                // Removes the trailing comma left by the last field, e.g.
                // "[Title]='A',[Status]='1'," becomes "[Title]='A',[Status]='1'".
                sbValue.Append(sbField.ToString().Substring(0, sbField.ToString().Length - 1) + " \n Where ID=@ID \n");
            }
            sbValue.Append("Commit Transaction");
            COSystemLib.Base.ReturnCode rc = COSystemLib.DataSource.Execute(sbValue.ToString(), null);

            // The log entry names the vote by Title when given, otherwise by ID, and is written
            // whatever rc holds.
            new COSystemLib.Ado.SystemOperationLog().add("修改投票信息" + (ht["Title"] != null ? ht["Title"].ToString() : ID.ToString()));

            return rc;
        }
        private StringBuilder GetItem(Hashtable Item, out string CID, out int ItemCount)
        {
            CID = string.Empty;
            StringBuilder Itemsb = new StringBuilder();
            int count = 0;
            // Scanning stops at the first missing ItemName index: keys ItemName0, ItemName1 and
            // ItemName3 give count 2 and ItemName3 is ignored.
            while (Item["ItemName" + count.ToString()] != null)
            {
                // A positive ID for the index means an existing item, which is updated in place;
                // other entries are inserted. Either way OrderID is set to the index, so item
                // order follows the field numbering.
                if (Item["ID" + count] != null && PublicFuction.CNullToInt64(Item["ID" + count]) > 0)
                {
                    Itemsb.Append(
                    "Update HR_VoteItem \nSet \nItemName='" + PublicFuction.CStrToSqlStr(Item["ItemName" + count.ToString()]) + "',\n"
                    + "PageURL='" + PublicFuction.CStrToSqlStr(Item["PageURL" + count.ToString()]) + "',\n"
                    + "SelectPic='" + PublicFuction.CStrToSqlStr(Item["SelectPic" + count.ToString()]) + "',\n"
                    + "FileNo='" + PublicFuction.CStrToSqlStr(Item["FileNo" + count.ToString()]) + "',\n"
                    + "SelectContent='" + PublicFuction.CStrToSqlStr(Item["SelectContent" + count.ToString()]) + "',\n"
                    + "Content='" + PublicFuction.CStrToSqlStr(Item["Content" + count.ToString()]) + "',\n"
                    + "OrderID=" + count + ",\n"
                    + "VoteID=@VoteID, \n"
                    + "CreateUserID=@CreateUserID \n"
                    + "Where ID=" + PublicFuction.CNullToInt64(Item["ID" + count]) + " \n");

                    // Kept IDs gather with a trailing comma, e.g. IDs 5 and 9 give "5,9,", which
                    // Save trims before using it in Not IN.
                    CID += PublicFuction.CNullToInt64(Item["ID" + count]) + ",";
                }
                else
                {
                    Itemsb.Append(
                    "Insert Into HR_VoteItem(VoteID,ItemName,PageURL,SelectPic,FileNo,SelectContent,Content,OrderID,CreateUserID)values\n"
                    + "(@VoteID,'"
                    + PublicFuction.CStrToSqlStr(Item["ItemName" + count.ToString()]) + "','"
                    + PublicFuction.CStrToSqlStr(Item["PageURL" + count.ToString()]) + "','"
                    + PublicFuction.CStrToSqlStr(Item["SelectPic" + count.ToString()]) + "','" + PublicFuction.CStrToSqlStr(Item["FileNo" + count.ToString()]) + "','"
                    + PublicFuction.CStrToSqlStr(Item["SelectContent" + count.ToString()]) + "','"
                    + PublicFuction.CStrToSqlStr(Item["Content" + count.ToString()]) + "',"
                    + count + ",@CreateUserID\n)\n");
                }
                count++;
            }
            // The count equals the number of items processed and is stored by Save as the vote's
            // ItemCount.
            ItemCount = count;
            return Itemsb;
        }

        #region 推送信息至官网投票展示
        /// <summary>
        /// 推送投票信息至官网
        /// </summary>
        /// <param name="Vote"></param>
        /// <param name="dt"></param>
        /// <param name="ID">当ID为0时，新增；ID大于0时编辑是否推送</param>
        /// <returns></returns>
        public ReturnCode SyncNews(Hashtable Vote, DataTable dt, long ID)
        {
            // This default ReturnCode is what comes back when no web entry is added, edited or
            // deleted.
            COSystemLib.Base.ReturnCode rc = new COSystemLib.Base.ReturnCode();

            // IsPublic is the new setting from the saved fields; IsOldPublic comes from Save's
            // result row, where @IsPublic is read before the update and stays null on insert, so a
            // new vote always counts as not previously public.
            bool IsPublic = PublicFuction.CNullToInt(Vote["IsPublic"]) == 1;

            bool IsOldPublic = false;

            long VoteID = 0;

            if (dt.Rows.Count > 0)
            {
                VoteID = PublicFuction.CNullToInt64(dt.Rows[0]["VoteID"]);

                IsOldPublic = PublicFuction.CNullToInt64(dt.Rows[0]["IsPublic"]) == 1;
            }
            long WResourceID = 0;

            string FromBy = "投票";
            //投票内容一致，允许多次发布
            System.Collections.Hashtable Resource = new System.Collections.Hashtable();
            Resource.Add("TypeID", 1);
            Resource.Add("KindID", "010800");
            // Vote must contain Title, since ToString on a missing entry throws before any branch
            // runs.
            Resource.Add("Title", "【投票】" + Vote["Title"].ToString());
            Resource.Add("URL", "../Vote/Vote.aspx?ID=" + VoteID);
            Resource.Add("FromBy", FromBy);
            // Keywords holds the vote ID and, together with FromBy, is the key later used to find
            // or delete this vote's WEB_Resource entry.
            Resource.Add("Keywords", VoteID);
            Resource.Add("State", "2");//发布状态 0 等待发布1 正在发表中 2 发表完毕3停止发布(再次激活可以继续发布)
            Resource.Add("CreateBy", COSystemLib.Ado.SystemUsers.UserID);
            Resource.Add("CreateDate", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Resource.Add("PublicDate", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Resource.Add("StartDate", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            Hashtable ht = new Hashtable();
            DateTime BeginDate = Vote["BeginDate"] != null ? PublicFuction.CNullToDate(Vote["BeginDate"]) : System.DateTime.Now;

            // New vote (ID 0): an entry is added only when it is public; otherwise nothing is sent
            // and the default rc is returned.
            if (ID == 0)////新增的情况下，没有发布就结束，不推送信息
            {
                if (!IsPublic) return rc;

                rc = new HumanResourceLib.Recruitting.Resource().Add(Resource, ht, out WResourceID);

            }
            else
            {
                // Existing vote going from public to not public: the earlier entry is deleted by
                // FromBy and Keywords.
                if (!IsPublic && IsOldPublic)//取消发布时，删除原来推送的信息
                {
                    rc = COSystemLib.DataSource.Execute("Delete WEB_Resource Where FromBy='" + FromBy + "' And Keywords='" + VoteID + "' ", null);

                }
                else if (IsPublic) //否则更新或新增推送信息
                {
                    DataTable ReDt = new DataTable();
                    COSystemLib.DataSource.Query("Select ID From WEB_Resource Where FromBy='" + FromBy + "' And Keywords='" + VoteID + "' ", null, ReDt);
                    if (ReDt.Rows.Count > 0) WResourceID = PublicFuction.CNullToInt64(ReDt.Rows[0][0]);
                    if (WResourceID > 0)
                    {
                        rc = new HumanResourceLib.Recruitting.Resource().Edit(Resource, ht, WResourceID);
                    }
                    else
                    {
                        rc = new HumanResourceLib.Recruitting.Resource().Add(Resource, ht, out WResourceID);
                    }
                }
            }
            return rc;
        }
        #endregion 推送

        /// <summary>
        /// 保存投票
        /// </summary>
        /// <param name="Vote"></param>
        /// <param name="Item"></param>
        /// <returns></returns>
        public ReturnCode Save(Hashtable Vote, Hashtable Item)
        {
            StringBuilder sbField = new StringBuilder();
            StringBuilder sbValue = new StringBuilder();
            StringBuilder Sup = new StringBuilder();
            StringBuilder sbItem = new StringBuilder();
            int itemCount = 0;
            string ExistItemID = string.Empty;
            // Items are built first so their count and kept IDs are known before the vote
            // statements are written.
            sbItem.Append(GetItem(Item, out ExistItemID, out itemCount));
            // XACT_ABORT ON makes a runtime error roll back the whole transaction, so the vote row
            // and its items are saved together or not at all.
            Sup.Append("Set XACT_ABORT ON \nBegin Transaction \n");
            Sup.Append("Declare @VoteID bigint, \n");
            Sup.Append("    @CreateUserID bigint,\n");
            Sup.Append("    @IsPublic int \n");
            Sup.Append("Select @CreateUserID=" + COSystemLib.Ado.SystemUsers.UserID + " \n");
            long ID = 0;
            // A positive ID selects update mode and is removed from Vote so it is not written as a
            // column.
            if (Vote["ID"] != null && PublicFuction.CNullToInt64(Vote["ID"]) > 0)
            {
                ID = PublicFuction.CNullToInt64(Vote["ID"]);
                Vote.Remove("ID");
            }
            IDictionaryEnumerator myEnumerator;
            if (ID > 0)
            {
                Vote.Add("ItemCount", itemCount);
                // The stored IsPublic is read before the update so the final select reports the
                // old value that SyncNews compares with the new one.
                Sup.Append("Select  @IsPublic=IsPublic From HR_Vote Where ID=" + ID + "\n");
                Sup.Append("Update HR_Vote Set ");
                myEnumerator = Vote.GetEnumerator();
                while (myEnumerator.MoveNext())
                {
                    sbValue.Append("\n [" + myEnumerator.Key.ToString() + "]=");
                    // On update, blank or whitespace-only values become Null; the insert path
                    // below tests for an exact empty string, so a whitespace-only value is stored
                    // quoted there.
                    if (!myEnumerator.Value.ToString().Trim().Equals(""))
                    {
                        sbValue.Append("'" + myEnumerator.Value.ToString().Replace("'", "''") + "',");
                    }
                    else
                    {
                        sbValue.Append("Null,");
                    }
                }
                if (!sbValue.ToString().Equals(""))
                {
                    Sup.Append(sbValue.ToString().Substring(0, sbValue.ToString().Length - 1) + " \n Where ID=" + ID + " \n");
                }
                Sup.Append("Select @VoteID=" + ID + " \n");
            }
            else
            {
                Sup.Append("Insert Into HR_Vote\n(");
                // On insert the current user and the item count are added as columns, changing the
                // caller's Vote hashtable.
                Vote.Add("CreateUserID", COSystemLib.Ado.SystemUsers.UserID);
                Vote.Add("ItemCount", itemCount);
                myEnumerator = Vote.GetEnumerator();
                while (myEnumerator.MoveNext())
                {
                    sbField.Append("[" + COSystemLib.Base.PublicFuction.CStrToSqlStr(myEnumerator.Key.ToString()) + "],");
                    if (!myEnumerator.Value.ToString().Equals(""))
                    {
                        sbValue.Append("'" + COSystemLib.Base.PublicFuction.CStrToSqlStr(myEnumerator.Value.ToString()) + "',");
                    }
                    else
                    {
                        sbValue.Append("NULL,");
                    }
                }
                if (!sbField.ToString().Equals(""))
                {
                    Sup.Append(sbField.ToString().Substring(0, sbField.ToString().Length - 1) + "\n)Values(\n" + sbValue.ToString().Substring(0, sbValue.ToString().Length - 1) + ")\n");
                }
                // SCOPE_IDENTITY returns the identity just created in this script, so @VoteID
                // points at the new vote for the item statements.
                Sup.Append("Select @VoteID=SCOPE_IDENTITY() \n");
            }

            // Deletes this vote's items whose IDs were not submitted, or all of them when none
            // were kept; it runs before the item inserts so new rows are not removed.
            Sup.Append("Delete HR_VoteItem Where VoteID=@VoteID \n" + (ExistItemID.Length > 0 ? " And ID Not IN(" + ExistItemID.Substring(0, ExistItemID.Length - 1) + ") " : "") + " \n");
            Sup.Append(sbItem);

            // This row supplies the VoteID and IsPublic columns that SyncNews reads.
            Sup.Append(" Select @VoteID As VoteID, @IsPublic As IsPublic \n");
            Sup.AppendLine("Commit Transaction");
            DataTable dt = new DataTable();
            ReturnCode rc = COSystemLib.DataSource.Query(Sup.ToString(), null, dt);
            // The web entry is synced only when the save reports a positive code; the sync's own
            // ReturnCode is not passed back.
            if (rc.Code > 0)
                SyncNews(Vote, dt, ID);
            return rc;

        }

        public ReturnCode Del(long VoteID)
        {
            ReturnCode rc = new ReturnCode();
            StringBuilder sbValue = new StringBuilder();
            ParameterList pl = new ParameterList();
            pl.addParameter("@VoteID", SqlDbType.BigInt, 0, VoteID);

            // Any HR_VoteList row for the vote blocks deletion: the method returns code -100 with
            // a message and deletes nothing.
            sbValue.Append(" Select top 1 1 From  HR_VoteList A Where A.VoteID=@VoteID ");

            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sbValue.ToString(), pl, dt);
            if (dt.Rows.Count > 0)
            {
                rc.Code = -100;
                rc.Summary = "已经有投票记录，不能直接删除！";
                return rc;
            }
            
            sbValue = new StringBuilder();
            // The web entry is removed only when the vote is public, then items and the vote
            // itself are deleted.
            sbValue.AppendLine(@"IF Exists(Select 1 From HR_Vote Where IsPublic=1 And ID=@VoteID) 
Delete WEB_Resource Where FromBy='投票' And Keywords=Convert(varchar(20),@VoteID)
");
            sbValue.AppendLine(@"Delete HR_VoteItem Where VoteID=@VoteID");
            sbValue.AppendLine(@"Delete HR_Vote Where ID=@VoteID");
            // The list is cleared and @VoteID added again before the delete script runs with it.
            pl.clareParameters();
            pl.addParameter("@VoteID", SqlDbType.BigInt, 0, VoteID);
            rc = COSystemLib.DataSource.Execute(sbValue.ToString(), pl);
            return rc;
        }

        public DataTable GetVoterUsers(long VoteID)
        {
            //先简单实现，给投票服务单独使用
            string sSQL = @"select UserID,UserName from System_Users where UserID in(select F1 from f_splitstr((select isnull(VoteUserID,'') from HR_Vote where ID=@VoteID),','))";
            ParameterList pl = new ParameterList();
            pl.addParameter("@VoteID", SqlDbType.BigInt, 0, VoteID);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sSQL, pl, dt);
            return dt;
        }

        #region 定制移动App端操作接口

        /// <summary>
        /// Returns the vote's MaxCount and how many of its other items this FigerId has voted for,
        /// e.g. votes on items 2 and 5 with ItemID 5 give Num 1; a vote whose only item is ItemID
        /// returns no row.
        /// </summary>
        public DataTable GetItemCount(int VoteID, int ItemID, string FigerId)
        {
            string sSQL = string.Format(@"select a.ID,a.MaxCount,COUNT(c.ID)Num 
                                from HR_Vote a
                                left join HR_VoteItem b on b.VoteID=a.ID 
                                left join HR_VoteList c on c.ItemID=b.ID and c.FigerId=@FigerId
                                where a.ID={0} and b.ID<>{1} 
                                GROUP BY a.ID,a.MaxCount", VoteID, ItemID);
            ParameterList pl = new ParameterList();
            // A null FigerId is sent as an empty string here and in the methods below.
            pl.addParameter("@FigerId", SqlDbType.VarChar, 0, FigerId ?? string.Empty);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sSQL, pl, dt);
            return dt;
        }
        /// <summary>
        /// Inserts only when this FigerId has no row for the same vote and item, so repeat calls
        /// add nothing; VoteCount is then recounted from every HR_VoteList row for the item.
        /// MaxCount is not checked here; GetItemCount returns the figures for that check.
        /// </summary>
        public int SuppVote(int VoteID, int ItemID, string FigerId)
        {
            string sSQL = string.Format(@"IF NOT EXISTS(SELECT 1 FROM HR_VoteList WHERE VoteID={0} and ItemID={1} and FigerId=@FigerId)
                                                      BEGIN
	                                                      insert into HR_VoteList (VoteID, ItemID, FigerId) values ({0}, {1}, @FigerId)  ;
                                                          update HR_VoteItem   set VoteCount=(select COUNT(ID) from HR_VoteList where ItemID={1} ) where ID={1}   ;
                                                      END ", VoteID, ItemID);
            ParameterList pl = new ParameterList();
            pl.addParameter("@FigerId", SqlDbType.VarChar, 0, FigerId ?? string.Empty);
            ReturnCode rc = COSystemLib.DataSource.Execute(sSQL, pl);
            return rc.Code;
        }
        public int CancelVote(int VoteID, int ItemID, string FigerId)
        {
            // The recount runs even when no row was deleted, so VoteCount always ends equal to the
            // item's HR_VoteList row count.
            string sSQL = string.Format(@"DELETE HR_VoteList WHERE VoteID={0} and ItemID={1} and FigerId=@FigerId  ;
                                                      update HR_VoteItem   set VoteCount=(select COUNT(ID) from HR_VoteList where ItemID={1} ) where ID={1}  ;", VoteID, ItemID);
            ParameterList pl = new ParameterList();
            pl.addParameter("@FigerId", SqlDbType.VarChar, 0, FigerId ?? string.Empty);
            ReturnCode rc = COSystemLib.DataSource.Execute(sSQL, pl);
            return rc.Code;
        }
        public int VisitVote(int VoteID, int ItemID, string FigerId)
        {
            // Increments the item's PopCount and returns the new value; when no item row exists
            // the second select is empty and rc.Code is returned.
            string sSQL = string.Format(@"update HR_VoteItem   set PopCount=PopCount+1 where ID={1} ;
                                                      select PopCount from HR_VoteItem where ID={1} ; ", VoteID, ItemID, FigerId);
            DataTable dt = new DataTable();
            ReturnCode rc = COSystemLib.DataSource.Query(sSQL, null, dt);
            if (dt != null && dt.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt(dt.Rows[0][0]);
            }
            return rc.Code;
        }

        public DataTable GetVoteCount(int VoteID, int ItemID)
        {
            // The b.ID filter returns the item row only when that item belongs to the given vote.
            string sSQL = string.Format(@"select b.* from HR_Vote a
                                                    left join HR_VoteItem b on b.VoteID=a.ID 
                                                    where a.ID={0} and b.ID={1} ", VoteID, ItemID);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sSQL, null, dt);
            return dt;
        }
        public DataTable GetVoteInfo(int VoteID)
        {
            // Each image URL is taken from the System_File row with the highest ID for that file
            // ID, or null when none exists.
            string sSQL = string.Format(@"select a.*
                                                    ,(select top 1 URL from System_File where FileID=a.FirstFileID order by ID desc)FirstURL
                                                    ,(select top 1 URL from System_File where FileID=a.SecondFileID order by ID desc)SecondURL
                                                    ,(select top 1 URL from System_File where FileID=a.ThirdFileID order by ID desc)ThirdURL
                                                    from HR_Vote a
                                                    where a.ID={0} ", VoteID);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sSQL, null, dt);
            return dt;
        }
        public DataTable GetItemList(int VoteID, string FigerId)
        {
            // IsSupp is this FigerId's HR_VoteList row ID for the item, or 0 when it has not voted
            // for it; FileURL picks the file in the vote's ItemFileID group whose OrderNo equals
            // the item's FileNo. A vote with no items still returns one row with null item
            // columns.
            string sSQL = string.Format(@"select b.*,ISNULL(c.ID,0)IsSupp,a.BeginDate,a.EndDate,a.Status IsStatus
                                                    ,(select top 1 URL from System_File where FileID=a.ItemFileID and OrderNo=b.FileNo order by ID desc)FileURL
                                                    from HR_Vote a
                                                    left join HR_VoteItem b on b.VoteID=a.ID 
                                                    left join HR_VoteList c on c.ItemID=b.ID and c.FigerId=@FigerId
                                                    where a.ID={0} ", VoteID);
            ParameterList pl = new ParameterList();
            pl.addParameter("@FigerId", SqlDbType.VarChar, 0, FigerId ?? string.Empty);
            DataTable dt = new DataTable();
            COSystemLib.DataSource.Query(sSQL, pl, dt);
            return dt;
        }
        #endregion
    }
}
