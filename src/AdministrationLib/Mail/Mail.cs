/*
 * Stores, lists and reads internal mail in SQL Server for the user in the web session, mostly by
 * building T-SQL text and passing it to DataSource. Send and Edit turn a Hashtable of column
 * values into an insert or update of Office_Mail. They attach pending uploaded files, write
 * Office_MailUser rows for recipients with TypeID 1 for main and 2 for minor, and can queue
 * reminders in System_TimeMessage. Read, Hits, ReadAll and NewUserReadAll record reading and clear
 * those reminders, while CommentCount raises the NewComment flag that Read clears again. A
 * recipient entry of "0" stands for all users: it is stored as 0 in MainUser or MinorUser and
 * expanded into rows for active users.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Web;

using COSystemLib;
using COSystemLib.Base;
using COSystemLib.Ado;
using System.Data;

namespace AdministrationLib.Mail
{
   /// <summary>
   /// Most methods work for the user in the current session, taken from
   /// HttpContext.Current.Session["UserID"] or SystemUsers.UserID, so they need a live request with
   /// a logged-in user.
   /// </summary>
   public class Mail : BusinessBase
   {
       /// <summary>
       /// Passes Office_Mail, the mail table that the SQL below works on, to BusinessBase.
       /// </summary>
       public Mail()
           : base("Office_Mail")
       {

       }
     

        /// <summary>
        /// 把最新没有阅读的邮件生成阅读记录
        /// </summary>
        /// <returns></returns>
        public ReturnCode NewUserReadAll()
        {
            // Only acts for a user with no Office_MailUser row at all. Such a user gets a row for
            // each mail with Status 1 that was sent to all users through MainUser or MinorUser 0.
            // A user who already has any row gets nothing, so a second call adds no duplicates.
            string sql = @"
IF Not Exists(Select Top 1 1 From Office_MailUser WITH(NOLOCK) Where UserID=@UserID )  
Begin  
 Insert Into Office_MailUser(MailID,UserID)   
 Select ID,@UserID From Office_Mail A WITH(NOLOCK) Where A.Status=1 And (A.MainUser=0 OR A.MinorUser=0) 
End  
";
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID" , SqlDbType.BigInt, 0 , SystemUsers.UserID);

            return DataSource.Execute(sql, pl);
        }

        public void Hits(long ID)
        {
            // IsNull makes a NULL count start from 0, so the first call stores 1.
            string sql=@" Update Office_Mail Set Hits=IsNull(Hits,0)+1 Where ID=" + ID.ToString();
            // With no user in the session only the hit is counted. Otherwise the same batch also
            // marks that user's type 100522 reminders for this mail as woken and read, appending a
            // note to Remark, and skips reminders that are already both woken and read.
            if (HttpContext.Current.Session["UserID"]!=null)
            {
                sql=sql+@" 
 Update System_TimeMessage 
 Set IsWake=1,IsRead=1,Remark=IsNull(Remark,'')+'浏览邮件后取消提醒' 
 Where ToUserID=" + HttpContext.Current.Session["UserID"].ToString() + @"  
And TypeID='100522' And WorkID=" + ID.ToString() + @" And (IsNull(IsWake,0)=0 Or IsNull(IsRead,0)=0  )   
";
            }
            DataSource.Execute(sql);
        }

        public void SetFileNum(long FileID)
        {
            // Counts the System_File rows carrying FileID and writes the count into FileCount of
            // each mail that has that FileID. No files gives 0, and if no mail has that FileID
            // nothing changes.
            StringBuilder sql = new StringBuilder();
            sql.Append("Declare @FileNum int ,@FileID bigint \n"+
                "Select @FileID=" + FileID.ToString()  +" \n Select @FileNum=Count(*) From System_File Where FileID =@FileID\n " + @" Update Office_Mail 
Set FileCount=IsNull(@FileNum,0) 
Where FileID=@FileID 
");

            DataSource.Execute(sql.ToString());
        }

        public DataTable HomeMyReceive(Hashtable ht)
        {
            // Any exception, including a missing session user, makes the method return this table
            // instead of throwing, so callers see a failure only as missing rows.
            DataTable dt = new DataTable();
            try
            {
                ParameterList pl = new ParameterList();
                // Keys are passed unchanged as the procedure's parameter names. Values go in as
                // VarChar(2000) text without CStrToSqlStr, unlike Query and SendSearch.
                IDictionaryEnumerator mEnumerator = ht.GetEnumerator();
                while (mEnumerator.MoveNext())
                {
                    pl.addParameter(mEnumerator.Key.ToString(), SqlDbType.VarChar, 2000,
                       mEnumerator.Value.ToString());
                }

                pl.addParameter("@UserID" , SqlDbType.BigInt, 0 , HttpContext.Current.Session["UserID"].ToString());
                DataSource.RunProc("Office_Mail_HomeSearch", pl, dt);

                return dt;
            }
            catch
            {
                return dt;
            }
        }

       public DataTable Query(Hashtable ht)
       {
            // As in HomeMyReceive, errors are swallowed and give an empty table.
            DataTable dt = new DataTable();
            try
            {
                ParameterList pl = new ParameterList();
                IDictionaryEnumerator mEnumerator = ht.GetEnumerator();
                while (mEnumerator.MoveNext())
                {
                    // Values pass through PublicFuction.CStrToSqlStr before being bound. ReadAll
                    // calls this method with @PageSize, @Page and @IsRead keys to list unread
                    // mail.
                    pl.addParameter(mEnumerator.Key.ToString(), SqlDbType.VarChar, 2000,
                       PublicFuction.CStrToSqlStr(mEnumerator.Value.ToString()));
                }

                pl.addParameter("@UserID", SqlDbType.BigInt , 0 , HttpContext.Current.Session["UserID"].ToString());
                DataSource.RunProc("Office_Mail_Search", pl, dt);

                return dt;
           }
           catch
           {
               return dt;
           }
       }

        public DataTable SendSearch(Hashtable ht)
        {
             DataTable dt = new DataTable();
             try
             {
                 ParameterList pl = new ParameterList();
                 IDictionaryEnumerator mEnumerator = ht.GetEnumerator();
                 while (mEnumerator.MoveNext())
                 {
                     pl.addParameter(mEnumerator.Key.ToString(), SqlDbType.VarChar, 2000,
                        PublicFuction.CStrToSqlStr(mEnumerator.Value.ToString()));
                 }

                 pl.addParameter("@UserID", SqlDbType.BigInt , 0, HttpContext.Current.Session["UserID"].ToString());
                 // Builds the parameters the same way as Query, but runs Office_Mail_SendSearch.
                 DataSource.RunProc("Office_Mail_SendSearch", pl, dt);

                 return dt;
            }
            catch
            {
                return dt;
            }
        }




        /// <summary>
        /// 把评论消息发给邮件创建者
        /// </summary>
        /// <param name="MailID"></param>
        /// <returns></returns>
        public ReturnCode CommentToSendUser(long MailID)
        {
            Hashtable ht = new Hashtable();
            ht.Add("@MailID", MailID);
            ht.Add("@UserID",SystemUsers.UserID);

            // Both ids go through PublicFunction.Hashtable2Pl. The procedure's result table is
            // then turned into the returned code by PublicFunction.Data2Code, which also receives
            // rc by reference.
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.RunProc("Office_Mail_CommentToSendUser", pl, dt);
            rc = PublicFunction.Data2Code(dt, ref rc);
            return rc;
        }
          /// <summary>
        /// 取得邮件详细信息
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public DataTable Read(long ID)
        {
            StringBuilder sql = new StringBuilder();

            // Puts the mail into @Mail only when it has Status 1 and the user may see it: the user
            // has an Office_MailUser row for it, or it was sent to all users with MainUser or
            // MinorUser 0.
            sql.Append("Declare @Mail Table (ID bigint) \n" +
"Insert Into  @Mail(ID) \n"+
"Select A.ID From Office_Mail A with (nolock) \n" +
" Where Exists(\n" +
"\tSelect 1 From (\n" +
"     Select MailID As ID From Office_MailUser with (nolock) Where UserID=@UserID \n" +
"\t    Union \n" +
"     Select ID From Office_Mail with (nolock) Where MainUser=0 \n" +
"\t    Union \n" +
"\t\tSelect ID From Office_Mail with (nolock) Where MinorUser=0 \n" +
"\t\t) R Where R.ID=A.ID \n" +
"\t)\n" +
"\tAnd A.Status=1 And A.ID=@ID \n" );


            // A visible mail comes back with ShowType 1, plus the sender's name and department and
            // the SendTag label.
            sql.Append(@"IF Exists(Select 1 From @Mail ) 
Begin 
  Select A.*,P.ParamValueName SendTagName, U.UserName SendUserName,D.DepartmentName,D.AncestorName,1 ShowType From Office_Mail A with (nolock) 
 Left Join System_Users U with (nolock) On A.CreateUserID=U.UserID 
 Left Join System_ParamValue P with (nolock) ON P.ParamTypeID='10052201' And A.SendTag=P.ParamValueID 
 Left Join System_Department D with (nolock) On U.DepartmentID=D.DepartmentID 
     Where Exists(Select 1 From @Mail M Where M.ID=A.ID) 
");

            // Records the read. An existing recipient row gets NewComment cleared, ReadCount
            // raised and its first ReadTime kept; a reader of an all-users mail without a row gets
            // a new row with ReadCount 1. The mail's ReadCount becomes the number of distinct
            // users with ReadCount above 0, and Hits rises by one. In the Else branch the mail is
            // returned with ShowType 0 only to its creator, and no read is recorded.
            sql.Append(@"IF Exists(Select Top 1 1 From Office_MailUser with (nolock) Where MailID=@ID And UserID=@UserID )
Update Office_MailUser WITH(ROWLOCK) Set NewComment=0,ReadCount=IsNull(ReadCount,0)+1,LastReadTime=GetDate(),ReadTime=(Case When ReadTime Is Null Then GetDate() Else ReadTime End) 
Where MailID=@ID And UserID=@UserID 
Else 
Insert Into Office_MailUser(MailID,UserID,ReadCount,ReadTime,LastReadTime)
  Select @ID,@UserID,1,GetDate(),GetDate() From Office_Mail with (nolock) Where ID=@ID 
 Declare @ReadCount int 
Select @ReadCount=Count(*) From (Select Distinct UserID From Office_MailUser with (nolock) Where MailID=@ID And ReadCount>0) A 
Update Office_Mail WITH(ROWLOCK) Set Hits=IsNull(Hits,0)+1,ReadCount=IsNull(@ReadCount,0) Where ID=@ID 
End 
Else 
Begin 
Select A.*,P.ParamValueName SendTagName,U.UserName SendUserName ,D.DepartmentName,D.AncestorName,0 ShowType From Office_Mail A with (nolock) 
Left Join System_Users U with (nolock) On A.CreateUserID=U.UserID 
 Left Join System_Department D with (nolock) On U.DepartmentID=D.DepartmentID 
 Left Join System_ParamValue P with (nolock) ON P.ParamTypeID='10052201' And A.SendTag=P.ParamValueID 
 Where A.ID=@ID  And A.CreateUserID=@UserID End 
");

            // Runs after either branch. It marks the user's unread type 100522 reminders for this
            // mail as read and woken, keeping any earlier ReadDateTime. WorkID is compared as
            // text, so @ID is converted to VARCHAR first.
            sql.Append(@"IF EXISTS(SELECT 1 FROM System_TimeMessage with (nolock) WHERE ToUserID=@UserID AND TypeID='100522' AND IsRead=0 AND WorkID=CONVERT(VARCHAR(50),@ID)) 
Begin 
 UPDATE System_TimeMessage WITH(ROWLOCK) SET IsRead=1,IsWake=1,Remark='浏览邮件后取消提醒', 
 ReadDateTime=(Case When ReadDateTime Is Null Then getDate() Else ReadDateTime End) 
 WHERE ToUserID=@UserID AND TypeID='100522' AND IsRead=0 AND WorkID=CONVERT(VARCHAR(50),@ID) 
END 
");
            

            ParameterList pl = new ParameterList();
            DataTable dt = new DataTable();
            pl.addParameter("@ID", SqlDbType.BigInt , 0 , ID);
            pl.addParameter("@UserID" , SqlDbType.BigInt, 0 , HttpContext.Current.Session["UserID"].ToString());
            // Query runs the whole batch, so the updates above happen as a side effect of fetching
            // the row.
            DataSource.Query(sql.ToString(), pl, dt);


            // The mobile push message for this mail is also marked read for the user, whether or
            // not a row came back.
            new SystemMobileMsgPush().SetPushMsgRead(3, ID ,SystemUsers.UserID);
            return dt;
        }
        /// <summary>
        /// 全部阅读未读邮件
        /// </summary>
        /// <returns></returns>
        public ReturnCode ReadAll()
        {
            ReturnCode rc = new ReturnCode();
            // Code 100 is returned when there are no unread mails or every Read call returns a
            // row.
            rc.Code = 100;
            Hashtable ht = new Hashtable();
            // A page size of 9999999 with page 0 asks Query for all unread mail in one result.
            ht.Add("@PageSize", "9999999");
            ht.Add("@Page", 0);
            ht.Add("@IsRead", 0);
            DataTable dt = new AdministrationLib.Mail.Mail().Query(ht);
            

            try
            {
                if (dt != null && dt.Rows.Count > 0)
                {
                    for (int i = 0; i < dt.Rows.Count; i++)
                    {
                        DataRow dr = dt.Rows[i];
                        long ID = PublicFuction.CNullToInt64(dr["ID"].ToString());
                        // Read does the marking; its row count only detects a mail that has gone.
                        // That case stops the loop with -101 and leaves the later mails unread.
                        DataTable dte = new AdministrationLib.Mail.Mail().Read(ID);
                        if (dte == null || dte.Rows.Count == 0)
                        {
                            rc.Code = -101;
                            rc.Summary = "操作失败，邮件不存在或已删除！";
                            break;
                        }
                    }
                }
            }
            catch (Exception err)
            {
                // Query swallows its own errors, so -102 only reflects exceptions raised in this
                // loop, such as from Read.
                rc.Code = -102;
                rc.Summary = "操作失败，原因：" + err.Message + "！";
            }
            return rc;
        }


        /// <summary>
        /// 获取邮件基本信息
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public DataTable GetMail(long ID)
        {
            // Returns the mail only to its creator; any other user, or an unknown ID, gets an
            // empty table.
            string sql = @"Select A.*,U.UserName SendUserName From Office_Mail A  WITH(NOLOCK)  
Left Join System_Users U  WITH(NOLOCK)  On A.CreateUserID=U.UserID  Where A.ID=@ID  And A.CreateUserID=@UserID  
";
            ParameterList pl = new ParameterList();
            DataTable dt = new DataTable();
            pl.addParameter("@ID" , SqlDbType.BigInt, 0 , ID);
            pl.addParameter("@UserID" , SqlDbType.BigInt, 0 , HttpContext.Current.Session["UserID"].ToString());
            DataSource.Query(sql, pl, dt);
            return dt;
        }


        /// <summary>
        /// 获取邮件收发人信息
        /// </summary>
        /// <param name="MailID"></param>
        /// <param name="TypeID"></param>
        /// <returns></returns>
        public DataTable MailUser(long MailID , int TypeID)
        {
            // TypeID 1 selects main recipients and 2 minor ones, as Send and Edit write them; rows
            // come ordered by their own ID.
            string sql = @"Select A.UserID,U.UserName From Office_MailUser A  WITH(NOLOCK)  
 Left Join System_Users U  WITH(NOLOCK) on A.UserID=U.UserID 
 Where MailID=@MailID And TypeID=@TypeID  Order By A.ID 
";
            ParameterList pl = new ParameterList();
            DataTable dt = new DataTable();
            pl.addParameter("@MailID" , SqlDbType.BigInt, 0, MailID);
            pl.addParameter("@TypeID", SqlDbType.BigInt, 0, TypeID);
            DataSource.Query(sql, pl, dt);
            return dt;
        }

        /// <summary>
        /// 发送邮件
        /// </summary>
        /// <param name="ht">邮件字段表</param>
        /// <param name="ID">邮件ID</param>
        /// <returns></returns>
        public ReturnCode Send(Hashtable ht, out long ID)
        {
            // ID stays 0 unless the batch below returns the new identity.
            ID = 0;
            if (ht["CreateUserID"] == null)
            {
                // CreateUserID defaults to the session user when the caller left it out.
                ht.Add("CreateUserID", HttpContext.Current.Session["UserID"].ToString());
            }
            // A missing list splits into one empty string, which the loops below skip.
            string[] arrMainUser = ht["MainUserID"] == null ? string.Empty.Split(',') : ht["MainUserID"].ToString().Split(',');
            string[] arrMinorUser = ht["MinorUserID"] == null ? string.Empty.Split(',') : ht["MinorUserID"].ToString().Split(',');

            // Except removes minor recipients already in the main list and also drops duplicates
            // within the minor list. For example, main "5,7" and minor "7,9,9" leave minor "9".
            string[] arrMinorExceptMainUser = arrMinorUser.Except(arrMainUser).ToArray();

            // MainUser and MinorUser are added again below with Hashtable.Add, which throws on an
            // existing key, so any caller values are removed first.
            if (ht["MainUser"] != null)
                ht.Remove("MainUser");
            

            if (ht["MinorUser"] != null)
                ht.Remove("MinorUser");


            int LastTypeID = 0;
            long LastMailID = 0;
            // Status is read here because the LastType update at the end runs only for a mail sent
            // with a positive status.
            int OldStatus = PublicFuction.CNullToInt(ht["Status"]);



            // LastType is removed so that it is not inserted as a column of the new mail.
            // SourceMailID stays in ht and is inserted with the mail.
            if (ht["LastType"] != null)
            {
                LastTypeID = PublicFuction.CNullToInt(ht["LastType"]);
                LastMailID = ht["SourceMailID"] != null ? PublicFuction.CNullToInt64(ht["SourceMailID"]) : LastMailID;


                ht.Remove("LastType");    
            }

            // A new FileID is taken from SystemFile when none was given.
            if (ht["FileID"] == null)
                ht.Add("FileID" ,new SystemFile().getFileId());
            // 设置文件号；查记见邮件本身是否已经包含了文件，包含文件的话，就把它的文件数返给ｈｔ
            DataTable odt = new DataTable();
            // Attaches this user's uploaded files that still have a FileID of 0 or less to the
            // mail's FileID, then counts the files carrying that FileID.
            DataSource.Query(@"Update System_File Set FileID=" + PublicFuction.CNullToInt64(ht["FileID"]).ToString() + @" Where FileID<=0 And CreateUserID=" + SystemUsers.UserID +
 @" 
 Select Count(*) As FileCount From System_File A Where FileID=" + PublicFuction.CNullToInt64(ht["FileID"]).ToString(), null, odt);

            int FileCount = 0;
            // A FileCount given by the caller is kept instead of the counted value.
            if (ht["FileCount"] == null && odt.Rows.Count > 0)
            {
                FileCount = PublicFuction.CNullToInt(odt.Rows[0][0]);
                ht.Add("FileCount", FileCount );
            }


            int MainUser=0 , MinorUser=0;
            // The text NULL is written as an unquoted SQL NULL by the insert loop below.
            string TrueMainUser = "NULL";
            string TrueMinorUser = "NULL";



            StringBuilder sbUser = new StringBuilder();
            ArrayList sbUserList = new ArrayList();


            // An entry of "0" only sets the all-users flag. Every other entry becomes a value
            // tuple (1,@ID,userId). For example, "0,12" gives TrueMainUser "0" and one tuple for
            // user 12.
            for (int i = 0 ; i < arrMainUser.Length ; i ++)
            {
                if (!string.IsNullOrEmpty(arrMainUser[i]))
                {
                    if (arrMainUser[i] == "0")
                        TrueMainUser = "0";
                    else
                    {
                        if (MainUser > 0)
                        {
                            sbUser.AppendLine(",");
                        }
                        sbUser.Append("(1,@ID," + PublicFuction.CNullToInt64(arrMainUser[i]) + ")");
                        sbUserList.Add("(1,@ID," + PublicFuction.CNullToInt64(arrMainUser[i]) + ")");
                        MainUser ++;
                    }
                }
            }
            // Minor recipients become tuples with TypeID 2, and a "0" here sets TrueMinorUser.
            for (int i = 0; i < arrMinorExceptMainUser.Length; i++)
            {
                if (!string.IsNullOrEmpty(arrMinorExceptMainUser[i]))
                {
                    if (arrMinorExceptMainUser[i] == "0")
                        TrueMinorUser = "0";
                    else
                    {
                        if (MainUser + MinorUser > 0)
                        {
                            sbUser.AppendLine(",");
                        }
                        sbUser.Append("(2,@ID," + PublicFuction.CNullToInt64(arrMinorExceptMainUser[i]) + ")");
                        sbUserList.Add("(2,@ID," + PublicFuction.CNullToInt64(arrMinorExceptMainUser[i]) + ")");
                        MinorUser++;
                    }
                }
            }
            // The column gets 1 or 2 when there are named recipients, otherwise "0" for all users
            // or NULL. With main "0" and no minor list, MainUser is 0 and MinorUser is NULL; with
            // "0,12" it is 1.
            ht.Add("MainUser", (MainUser > 0 ? "1" : TrueMainUser));
            ht.Add("MinorUser", (MinorUser > 0 ? "2" : TrueMinorUser));


            ReturnCode rc = new ReturnCode();
            StringBuilder sbFirst = new StringBuilder();
            StringBuilder sbSecond = new StringBuilder();
            StringBuilder Sql = new StringBuilder();
            Sql.Append(@"Begin Transaction 
Declare @ID bigint  
Insert Into Office_Mail
(");

            // Each key becomes a bracketed column name and each value a literal. An empty value or
            // the text NULL gives NULL, GetDate() in any letter case stays a function call, and
            // anything else is quoted after CStrToSqlStr.
            IDictionaryEnumerator mEnumerator = ht.GetEnumerator();
            while (mEnumerator.MoveNext())
            {
                sbFirst.Append("[" + PublicFuction.CStrToSqlStr(mEnumerator.Key.ToString()) + "],");
                if (!string.IsNullOrEmpty(mEnumerator.Value.ToString()))
                {
                    if (mEnumerator.Value.ToString().Equals("NULL"))
                        sbSecond.Append("NULL,");
                    else if (mEnumerator.Value.ToString().Equals("GetDate()", StringComparison.OrdinalIgnoreCase))
                        sbSecond.Append(mEnumerator.Value.ToString() + ",");
                    else
                        sbSecond.Append("'" + PublicFuction.CStrToSqlStr(mEnumerator.Value.ToString()) + "',");
                }
                else
                    sbSecond.Append("NULL,");
            }
            if (!sbFirst.ToString().Equals(""))
                Sql.Append(sbFirst.ToString().Substring(0, sbFirst.ToString().Length - 1) + "\n" + ")Values(\n" + sbSecond.ToString().Substring(0, sbSecond.ToString().Length - 1) + ")\n");

            // SCOPE_IDENTITY gives the identity created by the insert in this batch.
            Sql.Append("Select @ID=SCOPE_IDENTITY() \n");
            // 不知为啥会有些数据已存在
            Sql.AppendLine("IF Exists(Select top 1 1 From Office_MailUser Where MailID=@ID) Delete From Office_MailUser Where MailID=@ID \n");


            if (MainUser > 0 || MinorUser > 0)
            {
                // Named recipients are inserted in batches built by GetInsertSql.
                string sbUser_ValueList = GetInsertSql(sbUserList);
                Sql.AppendLine(sbUser_ValueList);
            }
            // The commit comes here, so the all-users insert and the reminders below run after the
            // transaction has ended.
            Sql.AppendLine("\n Commit Transaction");

            // In the all-users case, each user with a non-empty Account and UserStatus 1 gets a
            // row, except users listed under parameter type 10052006 and users who are already
            // recipients. When the minor list had "0", the rows get TypeID 2; otherwise TypeID is
            // left out.
            if (TrueMinorUser == "0" || TrueMainUser == "0")
            {

                if (TrueMinorUser == "0")
                {
                    Sql.Append(@"Insert Into Office_MailUser(TypeID,MailID,UserID)	 
Select 2, @ID,A.UserID From System_Users A 
Left Join System_ParamValue P ON P.ParamTypeID='10052006' And P.ParamValue=A.UserID 
Left Join Office_MailUser R ON R.MailID=@ID And R.UserID=A.UserID 
 Where R.ID Is Null And P.ID Is Null And IsNull(A.Account,'')!='' And A.UserStatus=1  
");

                }
                else
                {
                    Sql.Append(@"Insert Into Office_MailUser(MailID,UserID)	 
Select @ID,A.UserID From System_Users A 
Left Join System_ParamValue P ON P.ParamTypeID='10052006' And P.ParamValue=A.UserID 
Left Join Office_MailUser R ON R.MailID=@ID And R.UserID=A.UserID 
 Where R.ID Is Null And P.ID Is Null And IsNull(A.Account,'')!='' And A.UserStatus=1  
");

                }
            }


            // Everything after this runs only when the insert produced an ID, so a failed insert
            // returns no row and ID stays 0.
            Sql.AppendLine("IF(@ID>0)");
            Sql.AppendLine("Begin");

            // Reminders are queued only when TimeMsg and Status are both "1". Each distinct
            // recipient gets one message with the escaped title and a link that opens this mail's
            // ID.
            if (ht["TimeMsg"] != null && ht["TimeMsg"].ToString().Equals("1") && ht["Status"] != null && ht["Status"].ToString().Equals("1"))
            {
                Sql.Append(@"Insert Into System_TimeMessage (ToUserID,SendUserID,[Content],Location,TypeID,WorkID,BusinessDateTime) 
 Select Distinct A.UserID," + SystemUsers.UserID + @",'您有新的邮件《" + (ht["Title"] != null ? PublicFuction.CStrToSqlStr(ht["Title"].ToString()) : string.Empty) +
 "》请及时查看',\n'javascript:top.ActionPerform(''100522'',''内部邮件'',''../OfficeManagement/RoutinelyManager/Mail/MailIndex.aspx?ID='+Convert(varchar(20),@ID)+''');',\n100522,@ID,GetDate() From Office_MailUser A Where MailID=@ID AND ISNULL(A.UserID,'') <> '' \n");
            }
          Sql.Append(@"Select @ID 
");

            Sql.AppendLine(@"End");

            DataTable dt = new DataTable();
            // The returned code comes from the batch; the selected row only supplies ID.
            rc = DataSource.Query(Sql.ToString(), null, dt);

            if (dt.Rows.Count > 0)
            {
                ID = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            }

            if (ID > 0)
            {
                // A successful send that came from another mail, with LastType and SourceMailID
                // both positive, sets the source mail's LastType when Status was positive.
                if (LastTypeID > 0 && LastMailID > 0 && OldStatus>0)
                    DataSource.Execute(" Update Office_Mail Set LastType=" + LastTypeID + " Where ID=" + LastMailID + " \n");
            }
            return rc;
        }

        /// <summary>
        /// Splits the value tuples into INSERT statements of at most 500 rows each, within SQL
        /// Server's limit of 1000 rows per VALUES list. A comma follows every tuple except the last
        /// of the whole list and the 500th of a batch. For 501 tuples, the first statement holds
        /// tuples 1 to 500, with no comma after the 500th, and the second holds only tuple 501.
        /// </summary>
        private string GetInsertSql(ArrayList list)
        {
            StringBuilder sb = new StringBuilder();
            StringBuilder sb1 = new StringBuilder();
            int MainUser = 0;
            for (int i = 0; i < list.Count; i++)
            {
                MainUser++;
                string str = list[i].ToString();
                if (i < list.Count - 1)
                {
                    if (MainUser < 500)
                    {
                        str += ",";
                    }
                }

                sb1.AppendLine(str);
                // A full batch is flushed and the counter restarts.
                if (MainUser == 500)
                {
                    sb.AppendLine("Insert Into Office_MailUser(TypeID,MailID,UserID)values");
                    sb.AppendLine(sb1.ToString());

                    sb1 = new StringBuilder();
                    MainUser = 0;
                }
            }
            // The last, partly filled batch is flushed; an empty list returns an empty string.
            if (MainUser != 0)
            {
                sb.AppendLine("Insert Into Office_MailUser(TypeID,MailID,UserID)values");
                sb.AppendLine(sb1.ToString());
            }
            return sb.ToString();
        }

        /// <summary>
        /// 编辑邮件
        /// </summary>
        /// <param name="ht">邮件字段表</param>
        /// <param name="ID">邮件ID</param>
        /// <returns></returns>
        public ReturnCode Edit(Hashtable ht, long ID)
        {
            // A missing list becomes one empty string after Split, which the loops skip.
            string strMainUserID = ht["MainUserID"] != null ? ht["MainUserID"].ToString().Trim() : string.Empty;
            string strMinorUserID = ht["MinorUserID"] != null ? ht["MinorUserID"].ToString().Trim() : string.Empty;
            string[] MainUser = strMainUserID.Split(',');
            string[] MinorUser = strMinorUserID.Split(',');

            // LastType, MainUser and MinorUser are kept out of the column loop; the recipient
            // flags are set at the end from the lists instead.
            if (ht["LastType"] != null)
            {
                ht.Remove("LastType");
            }
            if (ht["MainUser"] != null)
                ht.Remove("MainUser");



            if (ht["MinorUser"] != null)
                ht.Remove("MinorUser");

            // FileID is replaced with a new one when it is missing or not positive, before the
            // file attach step below.
            if (ht["FileID"] == null)
                ht.Add("FileID", new SystemFile().getFileId());
            if (!(PublicFuction.CNullToInt64(ht["FileID"]) > 0))
            {
                ht["FileID"] = new SystemFile().getFileId();
            }
            // SendDate is set to the server time. Hashtable.Add throws if the caller already put
            // SendDate in ht.
            ht.Add("SendDate", "GetDate()");
            ReturnCode rc = new ReturnCode();
            StringBuilder sbSecond = new StringBuilder();
            StringBuilder Sql = new StringBuilder();
            Sql.Append("Begin Transaction \n" +
@"Declare @ID bigint 
Select @ID=" + ID.ToString() + @" 
Update Office_Mail Set ");
            IDictionaryEnumerator mEnumerator = ht.GetEnumerator();
            // Every remaining key becomes a SET item. Empty or whitespace values become Null,
            // GetDate() stays a function call, and other values are quoted after CStrToSqlStr;
            // here the text NULL is quoted like any other value.
            while (mEnumerator.MoveNext())
            {
                sbSecond.Append("\n [" + mEnumerator.Key.ToString() + "]=");
                if (!mEnumerator.Value.ToString().Trim().Equals(""))
                {
                    if (mEnumerator.Value.ToString().Equals("GetDate()", StringComparison.OrdinalIgnoreCase))
                        sbSecond.Append(mEnumerator.Value.ToString() + ",");
                    else
                        sbSecond.Append("'" + PublicFuction.CStrToSqlStr(mEnumerator.Value.ToString()) + "',");
                }
                else
                    sbSecond.Append("Null,");
            }
            if (!sbSecond.ToString().Equals(""))
                Sql.Append(sbSecond.ToString().Substring(0, sbSecond.ToString().Length - 1) + " \n Where ID=@ID \n");

            int MainUserCount=0, MinorUserCount=0;
            string TrueMainUser = "Null";
            string TrueMinorUser = "Null";
            StringBuilder sbUser = new StringBuilder();
            // The delete and the per-user inserts are only added when at least one named recipient
            // exists. With lists of only "0", the existing recipient rows stay and the all-users
            // insert below skips them.
            sbUser.Append("Delete From Office_MailUser Where MailID=@ID \n");
            for (int i = 0; i < MainUser.Length; i++)
            {
                if (!string.IsNullOrEmpty(MainUser[i]))
                {
                    if (MainUser[i] == "0")
                        TrueMainUser = "0";
                    else
                    {
                        // Each named main recipient gets its own INSERT with TypeID 1; minor ones
                        // below get TypeID 2.
                        sbUser.Append("Insert Into Office_MailUser(TypeID,MailID,UserID)\nSelect 1,@ID," + PublicFuction.CNullToInt64(MainUser[i]) + "\n");
                        ++MainUserCount;
                    }
                }
            }
            for (int i = 0; i < MinorUser.Length; i++)
            {
                if (!string.IsNullOrEmpty(MinorUser[i]))
                {
                    if (MinorUser[i] == "0")
                        TrueMinorUser = "0";
                    else
                    {
                        sbUser.Append("Insert Into Office_MailUser(TypeID,MailID,UserID)\nSelect 2,@ID," + PublicFuction.CNullToInt64(MinorUser[i]) + "\n");
                        ++MinorUserCount;
                    }
                }
            }

            if (MainUserCount>0 || MinorUserCount > 0)
            {
                Sql.Append(sbUser);
            }

            // Title, FileID and creator are read back after the update. Reminders therefore use
            // the new title, and files are attached for the mail's creator rather than the session
            // user.
            Sql.Append(@"Declare @Title varchar(2000),@UserID int,@FileID bigint 
Select @Title=Title,@FileID=FileID,@UserID=CreateUserID From Office_Mail Where ID=@ID 
IF (IsNull(@ID,0)<=0)
Delete From Office_MailUser Where MailID=@ID 
");
            // 如果选择了全部人员 就把全部加到成为收件人吧
            if (TrueMinorUser == "0" || TrueMainUser == "0")
            {
                // Adds, without a TypeID, each user with a non-empty Account and UserStatus 1 who
                // is not yet a recipient and is not listed under parameter type 10052006.
                Sql.Append(@"Insert Into Office_MailUser(MailID,UserID)	 
Select @ID,A.UserID From System_Users A Where IsNull(A.Account,'')!='' And A.UserStatus=1 
And Not Exists( 
	Select 1 From Office_MailUser R Where R.MailID=@ID And R.UserID=A.UserID 
	) 
 And Not Exists(Select 1 From System_ParamValue P Where P.ParamTypeID='10052006' And P.ParamValue=A.UserID )
");
            }

            // Same condition as in Send: reminders go out only when TimeMsg and Status are both
            // "1", one per distinct recipient, with the session user as sender.
            if (ht["TimeMsg"] != null && ht["TimeMsg"].ToString().Equals("1") && ht["Status"] != null && ht["Status"].ToString().Equals("1"))
                Sql.Append(@"Insert Into System_TimeMessage (ToUserID,SendUserID,[Content],Location,TypeID,WorkID,BusinessDateTime) 
 Select Distinct A.UserID," + HttpContext.Current.Session["UserID"].ToString() + @",'您有新的邮件《'+@Title+'》请及时查看',
'javascript:top.ActionPerform(''100522'',''内部邮件'',''../OfficeManagement/RoutinelyManager/Mail/MailIndex.aspx?ID='+Convert(varchar(20),@ID)+''');',
100522,@ID,GetDate() From Office_MailUser A Where MailID=@ID 
");


            // Attaches the creator's pending files, recounts FileCount and writes the recipient
            // flags: 1 or 2 when named recipients exist, otherwise 0 for all users or Null.
            Sql.Append(@"Declare @FileCount int 
Update System_File Set FileID=@FileID Where FileID<=0 And CreateUserID=@UserID 
 Select @FileCount=Count(*) From System_File A Where FileID=@FileID 
 Update Office_Mail Set FileCount=IsNull(@FileCount,0),MainUser=" + (MainUserCount > 0 ? "1" : TrueMainUser) + ",MinorUser=" + (MinorUserCount > 0 ? "2" : TrueMinorUser) + @" Where ID=@ID 
Select @ID 
");
            Sql.Append("Commit Transaction");
            DataTable edt = new DataTable();
            // The code comes from the batch; Edit does not pass back the ID selected into edt.
            rc = DataSource.Query(Sql.ToString(), null, edt);
            return rc;
        }

       /// <summary>
       /// 归并处理，重新统计评论数
       /// </summary>
       /// <param name="ID"></param>
       /// <returns></returns>
        public ReturnCode CommentCount(long ID)
        {
            // Recounts this mail's comments in Office_Comment and stores the count. NewComment
            // becomes 1 on every recipient row only when the count grew: stored 3 and counted 4
            // sets it, while counted 3 or 2 leaves each row's flag as it was. Read clears the flag
            // per user.
            string sql = @"Declare @CommentCount int,@LastComment int 
Select @LastComment= IsNull(CommentCount,0) From Office_Mail Where ID=@ID Select  @CommentCount=Count(*) from Office_Comment A 
 Where A.TableName='Office_Mail' And A.CID=@ID 
 Update Office_Mail Set CommentCount=IsNull(@CommentCount,0) Where ID=@ID 
Update Office_MailUser Set NewComment=Case When IsNull(@LastComment,0)<IsNull(@CommentCount,0) Then 1 Else NewComment End Where MailID=@ID  ";
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID" , SqlDbType.BigInt, 0 ,ID);
            return DataSource.Execute(sql, pl);
        }

        public ReturnCode Del(Hashtable ht)
        {
            // Builds the parameters the same way as Query. A failure returns code -1 with the
            // exception message instead of throwing.
            ReturnCode rc = new ReturnCode();
            try
            {
                ParameterList pl = new ParameterList();
                IDictionaryEnumerator mEnumerator = ht.GetEnumerator();
                while (mEnumerator.MoveNext())
                {
                    pl.addParameter(mEnumerator.Key.ToString(), SqlDbType.VarChar, 2000,
                        PublicFuction.CStrToSqlStr(mEnumerator.Value.ToString()));
                }
                pl.addParameter("@UserID", SqlDbType.BigInt, 0 , HttpContext.Current.Session["UserID"].ToString());
                rc = DataSource.RunProc("Office_Mail_Del", pl);
            }
            catch (Exception err)
            {
                rc.Code = -1;
                rc.Message = err.Message;
            }
            return rc;
        }
        

        public ReturnCode SaveTags(Hashtable ht)
        {
            // Values are bound unescaped as VarChar(8000), and @UserID is sent as text. There is
            // no catch, so database errors reach the caller.
            ParameterList pl = new ParameterList();
            IDictionaryEnumerator mEnumerator = ht.GetEnumerator();
            while (mEnumerator.MoveNext())
            {
                pl.addParameter(mEnumerator.Key.ToString(), SqlDbType.VarChar, 8000,
                    mEnumerator.Value.ToString());
            }
            pl.addParameter("@UserID", SqlDbType.VarChar, 20, HttpContext.Current.Session["UserID"].ToString());
            return DataSource.RunProc("Office_Mail_UserTagsSave", pl);
        }

        /// <summary>
        /// 查询标签
        /// </summary>
        /// <param name="CID"></param>
        /// <returns></returns>
        public DataTable QueryTags(string CID)
        {
            // Without a session user the query uses 0 as UserID. CID is a list of mail IDs that
            // PublicFuction.FormatIN turns into the IN clause. Rows come ordered by mail and then
            // by the tag parameter's OrderID, with the tag name and colour taken from ParamValue.
            string sql = @"Select A.*,P.ParamValueName TagName,P.ParamValue  TagColor From Office_MailTags A  WITH(NOLOCK)  
 Left Join System_ParamValue P  WITH(NOLOCK) ON P.ParamTypeID='10052005' And P.ParamValueID=A.TagID 
 Where A.UserID="+((HttpContext.Current.Session["UserID"] != null) ? HttpContext.Current.Session["UserID"].ToString() : "0")+@" And A.MailID IN("+
  PublicFuction.FormatIN(CID) + @")  
 Order By A.MailID,P.OrderID ";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            return dt;
        }
    }
}
