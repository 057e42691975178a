/*
 * Manages circulated documents stored in Office_Document and their recipient lists in
 * Office_RelateUser. Each document has a chief list ('Office_Document_C') and a minor list
 * ('Office_Document_M'), and every row of one list shares a single RID that the document keeps in
 * ChiefRelateUser or MinorRelateUser. The Send and Edit overloads build one T-SQL batch inside a
 * transaction: they write the document row, rewrite both lists, recount attachments and store the
 * RIDs, then optionally raise time messages and evict cached page keys. The receive queries match
 * the current session user against those lists by user (TypeID 1), department (TypeID 2) or post
 * (TypeID 3), and hide rows recorded in Office_UserDelete. Most methods read Session["UserID"], so
 * they need a live HttpContext with that session value set.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Text;
using System.Data;
using System.Web;
using COSystemLib.Base;
using COSystemLib.Ado;
using COSystemLib;
using COSystemLib.Tools.NSCache;
using HumanResourceLib.HumanInfo;

namespace AdministrationLib.Document
{
    /// <summary>
    /// Business object bound to the Office_Document table; delete and update go through the base
    /// class's Parameters and submit, while the other methods write their own SQL.
    /// </summary>
    public class Document : BusinessBase
    {
        /// <summary>
        /// The table name passed to the base is the one that delete and update act on.
        /// </summary>
        public Document()
            : base("Office_Document")
        {

        }

    /// <summary>
    /// 设置文档点击率
    /// </summary>
    /// <param name="ID">主键</param>
    public void Hits(long ID)
    {
        // Hits starts from 0 when it is NULL, so a first view stores 1 rather than leaving NULL.
        string strSql = " Update Office_Document Set Hits=IsNull(Hits,0)+1 Where ID=" + ID;
        // With a logged-in user, pending time messages of type '10052010' for this document
        // addressed to that user are marked woken and read, and a note is appended to Remark; the
        // rows already fully handled are left alone by the IsNull checks.
        if (HttpContext.Current.Session["UserID"] != null)
        {
            //浏览则取消提醒
            strSql += @" 
                Update System_TimeMessage 
                Set IsWake=1,IsRead=1,Remark=IsNull(Remark,'')+'浏览发文后取消提醒' 
                Where ToUserID="+ HttpContext.Current.Session["UserID"].ToString() + @" 
                And TypeID='10052010' And WorkID=" + ID + " And (IsNull(IsWake,0)=0 Or IsNull(IsRead,0)=0  )   \n";
        }
        // Both statements go in one Execute call; without a session user only the hit counter
        // changes.
        DataSource.Execute(strSql, null);
    }

    #region --收发文--

        /// <summary>
        /// Marks every unread received document as read for the session user by logging a ReadLog
        /// entry per row. The result starts at 100, becomes -101 on the first failed log (stopping
        /// the loop) or -102 on an exception. Entries logged before a failure stay written. Because
        /// queryMyReceive swallows its own errors and returns an empty table, a failed search also
        /// ends with 100.
        /// </summary>
        public ReturnCode ReadAll()
        {
            ReturnCode code = new ReturnCode();
            code.Code = 100;
            Hashtable userHT = new Hashtable();
            // The huge page size with page 0 asks the search procedure for all matches in one
            // page; @IsRead 0 limits it to unread documents. All values are sent as VarChar text.
            userHT.Add("@PageSize", "9999999");
            userHT.Add("@Page", 0);
            userHT.Add("@IsRead", 0);
            DataTable dtbl = new Document().queryMyReceive(userHT);
            try
            {
                if (dtbl != null && dtbl.Rows.Count > 0)
                {
                    for (int i = 0; i < dtbl.Rows.Count; i++)
                    {
                        DataRow dr = dtbl.Rows[i];
                        long iCID = PublicFuction.CNullToInt64(dr["ID"].ToString());
                        // A negative id from ReadLog.add is treated as failure; zero or positive
                        // means the entry was written.
                        long iReadID = new ReadLog().add("Office_Document", iCID.ToString());
                        if (iReadID < 0)
                        {
                            code.Code = -101;
                            code.Summary = "操作失败，执行脚本出错！";
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                code.Code = -102;
                code.Summary = "操作失败，原因：" + ex.Message + "！";
            }
            return code;
        }
        #region 设置附件数据
        /// <summary>
        /// Recounts System_File rows for one FileID and stores the count in FileNum on every
        /// Office_Document row that uses that FileID. Count(*) returns 0 when there are no files,
        /// and IsNull guards the variable as well.
        /// </summary>
        public void SetFileNum(long FileID)
        {
            StringBuilder sb = new StringBuilder();
            // FileID is a long, so concatenating it yields a plain numeric literal in the batch.
            sb.Append(@"Declare @FileNum int ,@FileID bigint
Select @FileID=" + FileID + @" 
 Select @FileNum=Count(*) From System_File WITH(NOLOCK) Where FileID =@FileID
  Update Office_Document 
Set FileNum=IsNull(@FileNum,0) 
Where FileID=@FileID 
");
            DataSource.Execute(sb.ToString(), null);
        }
        #endregion

        #region 负责人发文的登录用户看到的公告
        /// <summary>
        /// Lists documents addressed to the session user for the home page: directly by user, or by
        /// the user's primary department or any extra department in System_UserDepartment, on
        /// either list. It drops documents the user deleted, documents the sender deleted unless
        /// the user already read them, and documents whose Status is NULL or 0. MyReadNum is the
        /// user's own read count per document.
        /// </summary>
        public DataTable HomeMyReceive(string Condition, int Num)
        {
            // A positive Num adds a Top clause, e.g. Num=5 gives " Top 5 "; zero or a negative
            // value returns every row.
            string Top = Num>0 ? " Top " + Num.ToString() + " " : "";
            string strSql = @" Declare @UserID bigint,@DepartmentID bigint 
Set @UserID="+ HttpContext.Current.Session["UserID"].ToString() + @"
Select " + Top + @" A.*,U.UserName As SendUserName,
MR.MyReadNum, 
P.ParamValueName As ClassName 
From Office_Document A WITH(NOLOCK) 
Left Join System_ParamValue P WITH(NOLOCK) On A.ClassID=P.ParamValueID And P.ParamTypeID='10052001' 
Left Join System_Users U WITH(NOLOCK) On A.CreateUserID=U.UserID 
Left Join ( 
Select CID,IsNull(Count(*),0) AS MyReadNum From Office_ReadLog WITH(NOLOCK) 
Where DataTable='Office_Document' And ReadUserID=@UserID 
Group by CID  
) MR On A.ID=MR.CID 
Where
 A.ID IN(
Select RelateID From Office_RelateUser WITH(NOLOCK) 
Where 
	TableName in ('Office_Document_C','Office_Document_M') 
	And 
	(
		(TypeID=1 And CID=@UserID)
		Or 
		(TypeID=2 And CID IN(Select DepartmentID From System_Users WITH(NOLOCK) Where UserID=@UserID  Union select DepartmentID from System_UserDepartment where UserID=@UserID))
	)
)
And A.ID Not IN (
     Select CID From Office_UserDelete WITH(NOLOCK) Where TableName='Office_Document' And  UserID=@UserID 
 Union 
     Select CID From Office_UserDelete WITH(NOLOCK) Where TableName='Office_Document_Send' And CID Not IN(Select CID From Office_ReadLog Where DataTable='Office_Document' And ReadUserID=@UserID  ) 
) 
And IsNull(A.Status,0) Not IN (0)

";
            // Condition is appended straight after the final Where test, so it must begin with a
            // connective such as "And"; null adds nothing.
            if (Condition != null)
            {
                strSql += Condition;
            }
            // When setting "10052002" comes back as "1", documents addressed to the user's current
            // primary department and sent before the user's last department change are hidden.
            // DateDiff(d, SendDate, change)>0 means the send day is before the change day, e.g. a
            // document sent three days before the change gives 3 and is hidden.
            if (new SystemParamValue().getParamValue("10052002", "1").Equals("1"))
            {
                strSql += @" And A.ID Not IN( 
     Select A.ID From Office_Document A Where A.ID IN( Select RelateID From Office_RelateUser WITH(NOLOCK) Where TypeID=2 And CID IN(Select DepartmentID From System_Users Where UserID=@UserID) )      And  DateDiff(d,A.SendDate,'" + new HumanResourceLib.HumanInfo.ChangeDetail().GetLastDepartmentChange(HttpContext.Current.Session["UserID"].ToString()).ToString("yyyy-MM-dd") + @"')>0 ";
                // Closes the Not IN list opened above.
                strSql += ") \n";  
            }
           
            // Ordering is added last, so Condition must not carry its own Order By.
            strSql += " Order By A.ID Desc ";
            DataTable dtbl = new DataTable();
            DataSource.Query(strSql, null, dtbl);
            return dtbl;
        }
        #endregion

        public DataTable HomeMyReceive(Hashtable ht)
        {
            DataTable dtbl = new DataTable();
            try
            {
                ParameterList pl = new ParameterList();
                IDictionaryEnumerator de = ht.GetEnumerator();
                while (de.MoveNext())
                {
                    pl.addParameter(de.Key.ToString(), SqlDbType.VarChar, 2000, de.Value.ToString());
                }
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"].ToString());
                DataSource.RunProc("Office_Document_HomeSearch", pl, dtbl);
                return dtbl;
            }
            catch
            {
                return dtbl;
            }
        }

        /// <summary>
        /// 获取收发文列表
        /// </summary>
        /// <param name="ht"></param>
        /// <returns></returns>
        public DataTable queryMyReceive(Hashtable ht)
        {
            // Same parameter pattern as the Hashtable HomeMyReceive but calls
            // Office_Document_Search and runs each value through CStrToSqlStr first. ReadAll
            // relies on this overload, and errors yield an empty table.
            DataTable dtbl = new DataTable();
            try
            {
                ParameterList pl = new ParameterList();
                IDictionaryEnumerator de = ht.GetEnumerator();
                while (de.MoveNext())
                {
                    pl.addParameter(de.Key.ToString(), SqlDbType.VarChar, 2000, PublicFuction.CStrToSqlStr(de.Value.ToString()));
                }
                pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, HttpContext.Current.Session["UserID"].ToString());
                DataSource.RunProc("Office_Document_Search", pl, dtbl);
                return dtbl;
            }
            catch
            {
                return dtbl;
            }
        }
        public DataTable queryMyReceive(string Condition)
        {
            string strSql = @" Declare @UserID bigint,@DepartmentID bigint 
 Declare @DeptId  varchar(20),	@PostId  varchar(20) 
Select @DeptId=DepartmentID,@PostId=ISNULL(post,'0') from System_Users with (nolock) where UserID=" + SystemUsers.UserID + @" 

Set @UserID="+ HttpContext.Current.Session["UserID"].ToString() + @"
Select A.*,U.UserName As SendUserName,
R.ReadNum as ReadNum,MR.MyReadNum,IsNull(DC.CommentNum,0) As CommentNum,IsNull(DCR.NotCommentReadNum,0) As NotCommentReadNum, 
P.ParamValueName As ClassName,D.DepartmentName SendDepartmentName,D.AncestorName As SendAncestorName 
From Office_Document A WITH(NOLOCK) 
Left Join System_ParamValue P WITH(NOLOCK) On A.ClassID=P.ParamValueID And P.ParamTypeID='10052001' 
Left Join System_Users U WITH(NOLOCK) On A.CreateUserID=U.UserID 
Left Join System_Department D WITH(NOLOCK) On U.DepartmentID=D.DepartmentID 
Left Join ( 
 Select CID,IsNull(Count(*),0) AS ReadNum From Office_ReadLog WITH(NOLOCK) 
     Where DataTable='Office_Document' 
     Group by CID  
) R On A.ID=R.CID 
Left Join ( 
 Select CID,IsNull(Count(*),0) AS MyReadNum From Office_ReadLog WITH(NOLOCK) 
     Where DataTable='Office_Document' And ReadUserID=@UserID 
     Group by CID  
) MR On A.ID=MR.CID 
Left Join ( 
 Select CID,IsNull(Count(*),0) AS CommentNum From Office_Comment WITH(NOLOCK) 
     Where TableName='Office_Document'  
     Group by CID  
) DC On A.ID=DC.CID 
Left Join (
	Select A.CID,Count(*) As NotCommentReadNum From Office_Comment  A WITH(NOLOCK)		
		Left Join (
			Select * From Office_Readlog WITH(NOLOCK) 
				Where DataTable='Office_Comment' And ReadUserID=@UserID
		) B On A.ID=B.CID
		Where A.TableName='Office_Document'  
			And B.ID Is Null
			Group by A.CID
) DCR On A.ID=DCR.CID
Where
 A.ID IN(
 Select RelateID From Office_RelateUser  WITH(NOLOCK) Where TableName IN ('Office_Document_C','Office_Document_M') And TypeID=1 And CID=@UserID 
Union 
select RelateID from Office_RelateUser WITH(NOLOCK) where 
TypeID=2 and CID=@DeptId and  TableName IN ('Office_Document_C','Office_Document_M') and RelateID not in (select RelateID from Office_RelateUser WITH(NOLOCK) where TableName like 'Office_Document_%' and TypeID=3)
Union 
select RelateID from Office_RelateUser WITH(NOLOCK) where 
TypeID=3 and CID=@PostId and  TableName IN ('Office_Document_C','Office_Document_M') and RelateID not in (select RelateID from Office_RelateUser WITH(NOLOCK) where TableName like 'Office_Document_%' and TypeID=2)
Union 
select RelateID from Office_RelateUser WITH(NOLOCK) where 
TypeID=3 and CID=@PostId and  TableName IN ('Office_Document_C','Office_Document_M') and RelateID in (select RelateID from Office_RelateUser WITH(NOLOCK) where TableName like 'Office_Document_%' and TypeID=2 and CID=@DeptId)
     )
 And A.ID Not IN (
     Select CID From Office_UserDelete WITH(NOLOCK) Where TableName='Office_Document' And  UserID=@UserID 
     Union 
     Select CID From Office_UserDelete WITH(NOLOCK) Where TableName='Office_Document_Send' And CID Not IN(Select CID From Office_ReadLog Where DataTable='Office_Document' And ReadUserID=@UserID  ) 
 ) 
And IsNull(A.Status,0) Not IN (0)

";
            // Condition is appended after the Status test and must start with a connective; null
            // adds nothing.
            if (Condition != null)
            {
                strSql += Condition;
            }
            // Same setting check as HomeMyReceive, but the department-change filter is only added
            // when the returned date's year lies between 1901 and 9998, so a minimum or maximum
            // DateTime skips it.
            if (new SystemParamValue().getParamValue("10052002", "1").Equals("1"))
            {
var depChange=new HumanResourceLib.HumanInfo.ChangeDetail().GetLastDepartmentChange(HttpContext.Current.Session["UserID"].ToString());
if(depChange.Year>1900 && depChange.Year<9999){
                // Correlated on A.ID: a document is hidden when it is addressed to the user's
                // current primary department and its send day is before the change day.
                strSql += @" And Not Exists ( 
     Select 1 From Office_Document AA Where Exists(
		    Select 1 From Office_RelateUser WITH(NOLOCK) Where TypeID=2 
							And Exists( 
									Select 1 From System_Users 
									Where UserID=@UserID And DepartmentID=Office_RelateUser.CID  
						)
					And AA.ID=RelateID
				)  
         And  DateDiff(d,AA.SendDate,'" + depChange.ToString("yyyy-MM-dd") + @"')>0          And A.ID=AA.ID
";
                // Closes the Not Exists opened above.
                strSql += ") \n";      
}
            }
          
            // Newest send date first, with the higher ID first when dates are equal.
            strSql += " Order By A.SendDate Desc,A.ID Desc ";
            DataTable dtbl = new DataTable();
            DataSource.Query(strSql, null, dtbl);
            return dtbl;
        }
        public DataTable Send(Hashtable ht)
        {
            if(ht["@UserID"]==null)
            ht.Add("@UserID",SystemUsers.UserID);
            ParameterList pl = PublicFunction.Hashtable2Pl(ht);
            DataTable dtbl = new DataTable();
            DataSource.RunProc("Office_Document_Send_Search", pl, dtbl);
            return dtbl;
        }
        /// <summary>
        /// 根据权限获取发文列表
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        public DataTable query(string Condition)
        {
            // Sender-side list with read, comment and unread-comment counts, dropping documents
            // the sender marked deleted under 'Office_Document_Send'. The base query does not
            // filter by creator, so any narrowing to particular senders has to come through
            // Condition. KindName joins on ParamValue, while ClassName joins on ParamValueID.
            string strSql = @"Declare @UserID bigint Set @UserID=" + SystemUsers.UserID + @"
 Select A.*,
IsNull(R.ReadNum,0) as ReadNum, IsNull(DC.CommentNum,0) CommentNum, 
 IsNull(DCR.NotCommentReadNum,0) As NotCommentReadNum,U.UserName SendUserName,
P.ParamValueName As ClassName, 
P1.ParamValueName As KindName 
From Office_Document A WITH(NOLOCK) 
Left Join System_Users U On A.CreateUserID=U.UserID 
Left Join ( 
Select CID,IsNull(Count(*),0) AS ReadNum From Office_ReadLog WITH(NOLOCK) 
Where DataTable='Office_Document' 
Group by CID  
) R On A.ID=R.CID 
Left Join ( 
Select CID,IsNull(Count(*),0) AS CommentNum From Office_Comment WITH(NOLOCK) 
Where TableName='Office_Document'  
Group by CID  
) DC On A.ID=DC.CID 
Left Join System_ParamValue P WITH(NOLOCK) On A.ClassID=P.ParamValueID And P.ParamTypeID='10052001' 
Left Join System_ParamValue P1 WITH(NOLOCK) On A.KindID=P1.ParamValue And P1.ParamTypeID='10052008' 
 Left Join ( 
	Select A.CID,Count(*) As NotCommentReadNum From Office_Comment A WITH(NOLOCK)	 
		Where A.TableName='Office_Document'  
			And Not Exists( 
				Select 1 From Office_Readlog WITH(NOLOCK)  
					Where DataTable='Office_Comment' And ReadUserID=@UserID  
						And CID=A.ID 
					)			 
			Group by A.CID 
	) DCR On A.ID=DCR.CID 
Where Not Exists (
  Select 1 From Office_UserDelete WITH(NOLOCK) Where TableName='Office_Document_Send' And A.ID =CID 
) 
";
            // Condition follows the Not Exists clause and must start with a connective.
            if (Condition != null)
            {
                strSql += Condition; 
            }
            // Ordering is appended after Condition, so Condition must not include Order By.
            strSql += " Order By A.ID Desc ";
            DataTable dtbl = new DataTable();
            DataSource.Query(strSql, null, dtbl);
            return dtbl;
        }

        /// <summary>
        /// Creates a document and its chief and minor recipient lists (users and departments) in
        /// one transaction batch and returns the new ID through the out parameter, or 0 when no row
        /// comes back. After the batch it may raise time messages and evicts cache keys.
        /// </summary>
        public ReturnCode Send(
            Hashtable ht,
             string Cuserid,
             string Cdepartmentid,
             string Muserid,
             string Mdepartmentid, out long ID)
        {
			// Cache keys cover the sender and each individually named recipient; department
			// recipients add no key.
			List<string> keys=new List<string>();
			keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,System.Web.HttpContext.Current.Session["UserID"].ToString()));
			
            ID = 0;
            // CreateUserID defaults to the session user. CreateDate is always added with
            // Hashtable.Add, which throws if the caller already supplied that key.
            if (!ht.ContainsKey("CreateUserID"))
            {
                ht.Add("CreateUserID", System.Web.HttpContext.Current.Session["UserID"].ToString());
            }
            ht.Add("CreateDate", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Quotes are stripped and the text is split on commas, e.g. "12,'34'," gives "12",
            // "34" and "", and the empty piece is skipped later by the Trim check. A null argument
            // becomes a single empty piece, so no rows are added.
            string[] Crelateuser = (Cuserid == null ? "" : Cuserid.Replace("'", "")).Split(',');
            string[] Cdepartment = (Cdepartmentid == null ? "" : Cdepartmentid.Replace("'", "")).Split(',');
            string[] Mrelateuser = (Muserid == null ? "" : Muserid.Replace("'", "")).Split(',');
            string[] Mdepartment = (Mdepartmentid == null ? "" : Mdepartmentid.Replace("'", "")).Split(',');
            ReturnCode code = new ReturnCode();
            StringBuilder strSql1 = new StringBuilder();
            StringBuilder strSql2 = new StringBuilder();
            StringBuilder strSql = new StringBuilder();

            strSql.Append("Begin Transaction \n"
                + "Declare @ID bigint,@RID_C bigint ,@RID_M bigint \n"
                + "Insert Into Office_Document\n"
                + "(");
            // Columns and values are appended in the same enumeration pass so they stay aligned.
            // An empty value becomes NULL, and every other value is written as a quoted string
            // that SQL Server converts to the column type.
            IDictionaryEnumerator de = ht.GetEnumerator();
            while (de.MoveNext())
            {
                strSql1.Append("[" + PublicFuction.CStrToSqlStr(de.Key.ToString()) + "],");
                if (!de.Value.ToString().Equals(""))
                {
                    strSql2.Append("'" + PublicFuction.CStrToSqlStr(de.Value.ToString()) + "',");
                }
                else
                {
                    strSql2.Append("NULL,");
                }
            }
            // The trailing comma is cut from both lists. In this overload CreateDate is always
            // present, so the lists are never empty.
            if (!strSql1.ToString().Equals(""))
            {
                strSql.Append(strSql1.ToString().Substring(0, strSql1.ToString().Length - 1) + "\n)Values(\n"
                    + strSql2.ToString().Substring(0, strSql2.ToString().Length - 1) + ")\n");
            }
            // SCOPE_IDENTITY returns the identity generated by the insert just above in this
            // batch.
            strSql.Append("Select @ID=SCOPE_IDENTITY() \n");
            // The next RID is the current maximum plus one, e.g. 40 gives 41. UPDLOCK and HOLDLOCK
            // keep the range locked until commit, so concurrent batches cannot take the same
            // number. Every chief row for this document shares it.
            strSql.Append("Select @RID_C=IsNull(Max(RID),0)+1 From Office_RelateUser WITH(UPDLOCK,HOLDLOCK) \n");
            for (int i = 0; i < Crelateuser.Length; i++)
            {
                if (!Crelateuser[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_C,'Office_Document_C',@ID,'1','" + Crelateuser[i] + "') \n");
                    keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,Crelateuser[i]));
                }
            }
            for (int i = 0; i < Cdepartment.Length; i++)
            {
                if (!Cdepartment[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_C,'Office_Document_C',@ID,'2','" + Cdepartment[i] + "') \n");
                }
            }
            // The minor RID is taken after the chief rows are inserted, so with a maximum of 40
            // and chief rows present it is 42. With no chief rows it is also 41, but the chief
            // variable is reset to 0 below.
            strSql.Append("Select @RID_M=IsNull(Max(RID),0)+1 From Office_RelateUser WITH(UPDLOCK,HOLDLOCK) \n");
            for (int i = 0; i < Mrelateuser.Length; i++)
            {
                if (!Mrelateuser[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_M,'Office_Document_M',@ID,'1','" + Mrelateuser[i] + "') \n");
                    keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,Mrelateuser[i]));
                }
            }
            for (int i = 0; i < Mdepartment.Length; i++)
            {
                if (!Mdepartment[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_M,'Office_Document_M',@ID,'2','" + Mdepartment[i] + "') \n");
                }
            }
            // Recounts attachments for the new row through its own FileID.
            strSql.Append(@"Declare @FileNum int 
 Select @FileNum=Count(*) From System_File WITH(NOLOCK) Where FileID IN(Select FileID From Office_Document Where ID=@ID ) 
  Update Office_Document 
Set FileNum=IsNull(@FileNum,0) 
Where ID=@ID 
");
            // A list with no rows stores 0 instead of the RID that was reserved for it.
            strSql.Append("IF Not Exists(Select RID From Office_RelateUser Where TableName='Office_Document_C' And RelateID IN(@ID) ) Set @RID_C=0 \nIF Not Exists(Select RID From Office_RelateUser WITH(NOLOCK) Where TableName='Office_Document_M' And RelateID IN(@ID) ) Set @RID_M=0 \n");

            // If the document row exists, the two RIDs are stored on it. Otherwise any relate rows
            // for the ID are deleted and @ID becomes 0. The final Select @ID is the batch's one
            // result row.
            strSql.Append("IF Exists(Select ID From Office_Document WITH(NOLOCK) Where ID=@ID )\n"
                + "Begin \nUpdate Office_Document \nSet ChiefRelateUser=@RID_C,MinorRelateUser=@RID_M \nWhere ID=@ID \nEnd \n"
                + "Else\n"
                + "Begin\n"
                + "Delete Office_RelateUser Where RelateID=@ID And TableName in ('Office_Document_C','Office_Document_M') \n"
                + "Delete Office_Document Where ID=@ID \n"
                + "Set @ID=0 \n"
                + " End\nSelect @ID \n");
            strSql.Append("Commit Transaction");
            DataTable dtbl = new DataTable();
            // The result code comes from DataSource.Query, and the ID is read from the first cell
            // of the returned row.
            code = DataSource.Query(strSql.ToString(), null, dtbl);
            if (dtbl.Rows.Count > 0)
            {
                ID = PublicFuction.CNullToInt64(dtbl.Rows[0][0]);
                // Time messages are sent only when both TimeMsg and Status were passed as "1".
                if (ht["TimeMsg"] != null && ht["TimeMsg"].ToString().Equals("1") && ht["Status"] != null && ht["Status"].ToString().Equals("1"))
                    SendTimeMessage(ID);
            }
			// Eviction errors are ignored, and eviction runs whether or not the insert succeeded.
			try{
        if (CacheManage.isCacheEnabled){					
				CacheManage.DeleteLike(keys);
			}
			}catch{}

            return code; 
        }

        /// <summary>
        /// 编辑记录
        /// </summary>
        /// <param name="ht">数据哈希表</param>
        /// <returns></returns>
        public ReturnCode Edit(
            Hashtable ht,
            string Cuserid,
             string Cdepartmentid,
             string Muserid,
             string Mdepartmentid, long ID)
        {
			// Rewrites the recipient lists and fields of an existing document in one transaction,
			// reusing the RIDs already stored on it. Cache keys are gathered as in Send.
			List<string> keys=new List<string>();
			keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,System.Web.HttpContext.Current.Session["UserID"].ToString()));
			
            string[] Crelateuser = (Cuserid == null ? "" : Cuserid.Replace("'", "")).Split(',');
            string[] Cdepartment = (Cdepartmentid == null ? "" : Cdepartmentid.Replace("'", "")).Split(',');
            string[] Mrelateuser = (Muserid == null ? "" : Muserid.Replace("'", "")).Split(',');
            string[] Mdepartment = (Mdepartmentid == null ? "" : Mdepartmentid.Replace("'", "")).Split(',');
            ReturnCode code = new ReturnCode();
            StringBuilder strSql1 = new StringBuilder();
            StringBuilder strSql = new StringBuilder();

            // Loads the stored RIDs, allocates a new chief RID when the stored one is NULL or 0,
            // then deletes every row under that RID before reinserting the chief list.
            strSql.Append("Begin Transaction \n"
               + "Declare @ID bigint,@RID_C bigint ,@RID_M bigint \n"
               + "Select @ID=ID,@RID_C=ChiefRelateUser,@RID_M=MinorRelateUser From Office_Document Where ID=" + ID + " \n"
               + "IF (IsNull(@RID_C,0)=0) Select @RID_C=IsNull(Max(RID),0)+1 From Office_RelateUser WITH(UPDLOCK,HOLDLOCK) \n"
               + "Delete Office_RelateUser Where RID=@RID_C \n");

            for (int i = 0; i < Crelateuser.Length; i++)
            {
                if (!Crelateuser[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_C,'Office_Document_C',@ID,'1','" + Crelateuser[i] + "') \n");
                    keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,Crelateuser[i]));
                }
            }
            for (int i = 0; i < Cdepartment.Length; i++)
            {
                if (!Cdepartment[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_C,'Office_Document_C',@ID,'2','" + Cdepartment[i] + "') \n");
                }
            }
            // The minor RID is allocated after the chief inserts, so a new minor number is never
            // the one just used for the chief list.
            strSql.Append("IF (IsNull(@RID_M,0)=0) Select @RID_M=IsNull(Max(RID),0)+1 From Office_RelateUser WITH(UPDLOCK,HOLDLOCK) \n"
                + "Delete Office_RelateUser Where RID=@RID_M \n");
            for (int i = 0; i < Mrelateuser.Length; i++)
            {
                if (!Mrelateuser[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_M,'Office_Document_M',@ID,'1','" + Mrelateuser[i] + "') \n");
                    keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,Mrelateuser[i]));
                }
            }
            for (int i = 0; i < Mdepartment.Length; i++)
            {
                if (!Mdepartment[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_M,'Office_Document_M',@ID,'2','" + Mdepartment[i] + "') \n");
                }
            }
            // SET pairs come from the Hashtable. Values have quotes doubled, and a blank or
            // whitespace-only value becomes Null. Keys are written inside brackets as given.
            strSql.Append("Update Office_Document Set ");
            IDictionaryEnumerator de = ht.GetEnumerator();
            while (de.MoveNext())
            {
                strSql1.Append("\n [" + de.Key.ToString() + "]=");
                if (!de.Value.ToString().Trim().Equals(""))
                {
                    strSql1.Append("'" + de.Value.ToString().Replace("'", "''") + "',");
                }
                else
                {
                    strSql1.Append("Null,");
                }
            }
            if (!strSql1.ToString().Equals(""))
            {
                strSql.Append(strSql1.ToString().Substring(0, strSql1.ToString().Length - 1) + " \n Where ID=" + ID + " \n");
            }

            // Sets a RID variable to 0 when its list ended up empty.
            strSql.Append("IF Not Exists(Select RID From Office_RelateUser Where TableName='Office_Document_C' And RelateID IN(@ID) ) Set @RID_C=0 \nIF Not Exists(Select RID From Office_RelateUser Where TableName='Office_Document_M' And RelateID IN(@ID) ) Set @RID_M=0 \n");
            
            strSql.Append("IF Not Exists(Select RID From Office_RelateUser Where TableName='Office_Document_C' And RelateID IN(@ID) ) Set @RID_C=0 \nIF Not Exists(Select RID From Office_RelateUser Where TableName='Office_Document_M' And RelateID IN(@ID) ) Set @RID_M=0 \n");
            // The RIDs are stored only when neither RID has rows belonging to another document.
            // Only then does Select @ID produce a row, and that row is what enables
            // SendTimeMessage below.
            strSql.Append("IF Not Exists(Select RID From Office_RelateUser Where RID=@RID_C And RelateID Not IN(@ID) UNION Select RID From Office_RelateUser Where RID=@RID_M And RelateID Not IN(@ID)  )"
                + "\nBegin \nUpdate Office_Document \nSet ChiefRelateUser=@RID_C,MinorRelateUser=@RID_M \nWhere ID=@ID \nSelect @ID \nEnd \n");

            // After recounting attachments, per-user deletion marks for the document are cleared,
            // so recipients who had hidden it see it again after the edit.
            strSql.Append(@"Declare @FileNum int 
 Select @FileNum=Count(*) From System_File Where FileID IN(Select FileID From Office_Document Where ID=@ID ) 
  Update Office_Document 
Set FileNum=IsNull(@FileNum,0) 
Where ID=@ID 
Delete Office_UserDelete Where TableName='Office_Document' And CID=@ID 
");

            strSql.Append("Commit Transaction");
            DataTable dtbl = new DataTable();
            code = DataSource.Query(strSql.ToString(), null, dtbl);
            // A returned row means the RID update branch ran. Messages also require TimeMsg and
            // Status to be "1".
            if (dtbl.Rows.Count > 0)
            {
                if (ht["TimeMsg"] != null && ht["TimeMsg"].ToString().Equals("1") && ht["Status"] != null && ht["Status"].ToString().Equals("1"))
                    SendTimeMessage(ID);
            }
			// Eviction failures are ignored.
			try{
        if (CacheManage.isCacheEnabled){					
				CacheManage.DeleteLike(keys);
			}
			}catch{}				

            return code;
        }

        /// <summary>
        /// Runs Office_Document_ToMessage for the document with SystemUsers.UserID as sender and
        /// folds the returned table into the result with Data2Code. Send and Edit ignore this
        /// result.
        /// </summary>
        public ReturnCode SendTimeMessage(long ID)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable dtbl = new DataTable();

            ReturnCode code = DataSource.RunProc("Office_Document_ToMessage", pl, dtbl);
            PublicFunction.Data2Code(dtbl, ref code);
            return code;
        }

        /// <summary>
        /// Runs Office_Comment_ToMessage with the document ID, a type name and the current user as
        /// sender, and merges the result table into the returned code.
        /// </summary>
        public ReturnCode CommentMessage(long ID,string type)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ID", SqlDbType.BigInt, 0, ID);
            pl.addParameter("@TypeName",type);
            pl.addParameter("@FromUserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            DataTable dtbl = new DataTable();

            ReturnCode code = DataSource.RunProc("Office_Comment_ToMessage", pl, dtbl);
            PublicFunction.Data2Code(dtbl, ref code);
            return code;
        }


        #endregion

        /// <summary>
        /// 根据文档ID删除
        /// </summary>
        /// <param name="Id">文档Id</param>
        /// <returns>删除行数</returns>
        public int delete(string Id)
        {
            // Id is converted to a long before going into the condition, then the base class
            // deletes the matching row.
            Parameters.addConditions("AND", "Id=" + PublicFuction.CNullToInt64(Id));
            return submit(OperatorType.Delete);

        }

        /// <summary>
        /// 编辑发文信息
        /// </summary>
        /// <param name="DocCode">发文编码</param>
        /// <param name="Title">发文标题</param>
        /// <param name="Content">发文原文</param>
        /// <param name="ClassID">发文分类</param>
        /// <param name="FileID">附件ID</param>
        /// <param name="ChiefRelateUser">主送</param>
        /// <param name="ChiefRelateUserName">主送名称</param>
        /// <param name="MinorRelateUser">抄送</param>
        /// <param name="MinorRelateUserName">抄送名称</param>
        /// <param name="SendOrg">发文单位</param>
        /// <param name="SendDate">发文日期</param>
        /// <param name="ValidData">有效日期</param>
        /// <param name="Status">状态</param>
        /// <param name="Id">文档Id</param>
        /// <returns></returns>
        public int update(
            string DocCode,
            string Title,
            string Content,
            string ClassID,
            string FileID,
            string ChiefRelateUser,
            string ChiefRelateUserName,
            string MinorRelateUser,
            string MinorRelateUserName,
            string SendOrg,
            string SendDate,
            string ValidData,
            string Status,
            string Id
        )
        {

            // A null argument leaves its column out, so that column keeps its stored value.
            if (DocCode != null) Parameters.addParameter("@DocCode", DocCode);
            if (Title != null) Parameters.addParameter("@Title", Title);
            if (Content != null) Parameters.addParameter("@Content", Content);
            if (ClassID != null) Parameters.addParameter("@ClassID", ClassID);
            if (FileID != null) Parameters.addParameter("@FileID", FileID);
            if (ChiefRelateUser != null) Parameters.addParameter("@ChiefRelateUser", ChiefRelateUser);
            if (ChiefRelateUserName != null) Parameters.addParameter("@ChiefRelateUserName", ChiefRelateUserName);
            if (MinorRelateUser != null) Parameters.addParameter("@MinorRelateUser", MinorRelateUser);
            if (MinorRelateUserName != null) Parameters.addParameter("@MinorRelateUserName", MinorRelateUserName);
            if (SendOrg != null) Parameters.addParameter("@SendOrg", SendOrg);
            if (SendDate != null) Parameters.addParameter("@SendDate", SendDate);
            // ValidData differs from the other fields: a null or empty value explicitly writes
            // null instead of leaving the column unchanged.
            if (ValidData != null && !ValidData.Equals("")) Parameters.addParameter("@ValidData", ValidData);
            else
            {
                Parameters.addParameter("@ValidData", null);
            }
            if (Status != null) Parameters.addParameter("@Status", Status);

            // The update is limited to the row whose Id matches the converted value and is
            // submitted with update logging.
            Parameters.addConditions("AND", "Id=" + PublicFuction.CNullToInt64(Id));
            return submit(OperatorType.Update, LoggerType.Update);
        }
        #region 添加地区版本
        /// <summary>
        /// Same flow as the four-list Send, plus chief and minor post lists written as TypeID 3
        /// rows. Here CreateUserID is always added, so a caller that supplies it gets an exception
        /// from Hashtable.Add.
        /// </summary>
        public ReturnCode Send(
            Hashtable ht,
             string Cuserid,
             string Cdepartmentid,
             string Cpostid,
             string Muserid,
             string Mdepartmentid,
             string Mpostid, out long ID)
        {
			List<string> keys=new List<string>();
			keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,System.Web.HttpContext.Current.Session["UserID"].ToString()));
			
            ID = 0;
            ht.Add("CreateUserID", System.Web.HttpContext.Current.Session["UserID"].ToString());
            ht.Add("CreateDate", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            string[] Crelateuser = (Cuserid == null ? "" : Cuserid.Replace("'", "")).Split(',');
            string[] Cdepartment = (Cdepartmentid == null ? "" : Cdepartmentid.Replace("'", "")).Split(',');
            string[] Mrelateuser = (Muserid == null ? "" : Muserid.Replace("'", "")).Split(',');
            string[] Mdepartment = (Mdepartmentid == null ? "" : Mdepartmentid.Replace("'", "")).Split(',');
            // Post ids are cleaned and split the same way as user and department ids.
            string[] Cpost = (Cpostid == null ? "" : Cpostid.Replace("'", "")).Split(',');
            string[] Mpost = (Mpostid == null ? "" : Mpostid.Replace("'", "")).Split(',');
            ReturnCode code = new ReturnCode();
            StringBuilder strSql1 = new StringBuilder();
            StringBuilder strSql2 = new StringBuilder();
            StringBuilder strSql = new StringBuilder();

            strSql.Append("Begin Transaction \n"
                + "Declare @ID bigint,@RID_C bigint ,@RID_M bigint \n"
                + "Insert Into Office_Document\n"
                + "(");
            IDictionaryEnumerator de = ht.GetEnumerator();
            while (de.MoveNext())
            {
                strSql1.Append("[" + PublicFuction.CStrToSqlStr(de.Key.ToString()) + "],");
                if (!de.Value.ToString().Equals(""))
                {
                    strSql2.Append("'" + PublicFuction.CStrToSqlStr(de.Value.ToString()) + "',");
                }
                else
                {
                    strSql2.Append("NULL,");
                }
            }
            if (!strSql1.ToString().Equals(""))
            {
                strSql.Append(strSql1.ToString().Substring(0, strSql1.ToString().Length - 1) + "\n)Values(\n"
                    + strSql2.ToString().Substring(0, strSql2.ToString().Length - 1) + ")\n");
            }
            strSql.Append("Select @ID=SCOPE_IDENTITY() \n");
            strSql.Append("Select @RID_C=IsNull(Max(RID),0)+1 From Office_RelateUser WITH(UPDLOCK,HOLDLOCK) \n");
            for (int i = 0; i < Crelateuser.Length; i++)
            {
                if (!Crelateuser[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_C,'Office_Document_C',@ID,'1','" + Crelateuser[i] + "') \n");
                    keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,Crelateuser[i]));
                }
            }
            for (int i = 0; i < Cdepartment.Length; i++)
            {
                if (!Cdepartment[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_C,'Office_Document_C',@ID,'2','" + Cdepartment[i] + "') \n");
                }
            }
            // Post rows share the chief RID and add no cache keys.
            for (int i = 0; i < Cpost.Length; i++)
            {
                if (!Cpost[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_C,'Office_Document_C',@ID,'3','" + Cpost[i] + "') \n");
                }
            }
            // The minor RID is taken after all chief rows, including posts, are inserted.
            strSql.Append("Select @RID_M=IsNull(Max(RID),0)+1 From Office_RelateUser WITH(UPDLOCK,HOLDLOCK) \n");
            for (int i = 0; i < Mrelateuser.Length; i++)
            {
                if (!Mrelateuser[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_M,'Office_Document_M',@ID,'1','" + Mrelateuser[i] + "') \n");
                    keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,Mrelateuser[i]));
                }
            }
            for (int i = 0; i < Mdepartment.Length; i++)
            {
                if (!Mdepartment[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_M,'Office_Document_M',@ID,'2','" + Mdepartment[i] + "') \n");
                }
            }
            // Post rows in the minor list share the minor RID.
            for (int i = 0; i < Mpost.Length; i++)
            {
                if (!Mpost[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_M,'Office_Document_M',@ID,'3','" + Mpost[i] + "') \n");
                }
            }
            strSql.Append(@"Declare @FileNum int 
 Select @FileNum=Count(*) From System_File WITH(NOLOCK) Where FileID IN(Select FileID From Office_Document Where ID=@ID ) 
  Update Office_Document 
Set FileNum=IsNull(@FileNum,0) 
Where ID=@ID 
");
            // Empty lists store 0 as their RID.
            strSql.Append("IF Not Exists(Select RID From Office_RelateUser Where TableName='Office_Document_C' And RelateID IN(@ID) ) Set @RID_C=0 \nIF Not Exists(Select RID From Office_RelateUser WITH(NOLOCK) Where TableName='Office_Document_M' And RelateID IN(@ID) ) Set @RID_M=0 \n");

            // Stores the RIDs when the document exists, otherwise removes its relate rows and
            // returns 0.
            strSql.Append("IF Exists(Select ID From Office_Document WITH(NOLOCK) Where ID=@ID )\n"
                + "Begin \nUpdate Office_Document \nSet ChiefRelateUser=@RID_C,MinorRelateUser=@RID_M \nWhere ID=@ID \nEnd \n"
                + "Else\n"
                + "Begin\n"
                + "Delete Office_RelateUser Where RelateID=@ID And TableName in ('Office_Document_C','Office_Document_M') \n"
                + "Delete Office_Document Where ID=@ID \n"
                + "Set @ID=0 \n"
                + " End\nSelect @ID \n");
            strSql.Append("Commit Transaction");
            DataTable dtbl = new DataTable();
            // The result code comes from DataSource.Query, and the first returned cell becomes ID.
            code = DataSource.Query(strSql.ToString(), null, dtbl);
            if (dtbl.Rows.Count > 0)
            {
                ID = PublicFuction.CNullToInt64(dtbl.Rows[0][0]);
                // Time messages are sent only when both TimeMsg and Status were passed as "1".
                if (ht["TimeMsg"] != null && ht["TimeMsg"].ToString().Equals("1") && ht["Status"] != null && ht["Status"].ToString().Equals("1"))
                    SendTimeMessage(ID);
            }
			// Eviction errors are ignored, and eviction runs whether or not the insert succeeded.
			try{
        if (CacheManage.isCacheEnabled){					
				CacheManage.DeleteLike(keys);
			}
			}catch{}				

            return code; 
        }

        /// <summary>
        /// 编辑记录
        /// </summary>
        /// <param name="ht">数据哈希表</param>
        /// <returns></returns>
        public ReturnCode Edit(
            Hashtable ht,
            string Cuserid,
             string Cdepartmentid,
             string Cpostid,
             string Muserid,
             string Mdepartmentid,
             string Mpostid, long ID)
        {
			// Edit with post lists: the flow matches the four-list Edit, with TypeID 3 rows added
			// to each list under the same RID.
			List<string> keys=new List<string>();
			keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,System.Web.HttpContext.Current.Session["UserID"].ToString()));
			
            string[] Crelateuser = (Cuserid == null ? "" : Cuserid.Replace("'", "")).Split(',');
            string[] Cdepartment = (Cdepartmentid == null ? "" : Cdepartmentid.Replace("'", "")).Split(',');
            string[] Mrelateuser = (Muserid == null ? "" : Muserid.Replace("'", "")).Split(',');
            string[] Mdepartment = (Mdepartmentid == null ? "" : Mdepartmentid.Replace("'", "")).Split(',');
            string[] Cpost = (Cpostid == null ? "" : Cpostid.Replace("'", "")).Split(',');
            string[] Mpost = (Mpostid == null ? "" : Mpostid.Replace("'", "")).Split(',');
            ReturnCode code = new ReturnCode();
            StringBuilder strSql1 = new StringBuilder();
            StringBuilder strSql = new StringBuilder();

            // Reuses the stored RIDs, allocating a chief RID only when the stored one is NULL or
            // 0, and clears its rows before reinserting.
            strSql.Append("Begin Transaction \n"
               + "Declare @ID bigint,@RID_C bigint ,@RID_M bigint \n"
               + "Select @ID=ID,@RID_C=ChiefRelateUser,@RID_M=MinorRelateUser From Office_Document Where ID=" + ID + " \n"
               + "IF (IsNull(@RID_C,0)=0) Select @RID_C=IsNull(Max(RID),0)+1 From Office_RelateUser WITH(UPDLOCK,HOLDLOCK) \n"
               + "Delete Office_RelateUser Where RID=@RID_C \n");

            for (int i = 0; i < Crelateuser.Length; i++)
            {
                if (!Crelateuser[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_C,'Office_Document_C',@ID,'1','" + Crelateuser[i] + "') \n");
                    keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,Crelateuser[i]));
                }
            }
            for (int i = 0; i < Cdepartment.Length; i++)
            {
                if (!Cdepartment[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_C,'Office_Document_C',@ID,'2','" + Cdepartment[i] + "') \n");
                }
            }
            // Chief post rows go in after the user and department rows, under the same RID.
            for (int i = 0; i < Cpost.Length; i++)
            {
                if (!Cpost[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_C,'Office_Document_C',@ID,'3','" + Cpost[i] + "') \n");
                }
            }
            // The minor RID is allocated only after every chief row is in.
            strSql.Append("IF (IsNull(@RID_M,0)=0) Select @RID_M=IsNull(Max(RID),0)+1 From Office_RelateUser WITH(UPDLOCK,HOLDLOCK) \n"
                + "Delete Office_RelateUser Where RID=@RID_M \n");
            for (int i = 0; i < Mrelateuser.Length; i++)
            {
                if (!Mrelateuser[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_M,'Office_Document_M',@ID,'1','" + Mrelateuser[i] + "') \n");
                    keys.Add(CacheKey.KeyRule.GenKey(CacheKey.SystemCacheKey.PageDocuments,Mrelateuser[i]));
                }
            }
            for (int i = 0; i < Mdepartment.Length; i++)
            {
                if (!Mdepartment[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_M,'Office_Document_M',@ID,'2','" + Mdepartment[i] + "') \n");
                }
            }
            for (int i = 0; i < Mpost.Length; i++)
            {
                if (!Mpost[i].Trim().Equals(""))
                {
                    strSql.Append("Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID)values(@RID_M,'Office_Document_M',@ID,'3','" + Mpost[i] + "') \n");
                }
            }
            // Values have quotes doubled, and blank values become Null.
            strSql.Append("Update Office_Document Set ");
            IDictionaryEnumerator de = ht.GetEnumerator();
            while (de.MoveNext())
            {
                strSql1.Append("\n [" + de.Key.ToString() + "]=");
                if (!de.Value.ToString().Trim().Equals(""))
                {
                    strSql1.Append("'" + de.Value.ToString().Replace("'", "''") + "',");
                }
                else
                {
                    strSql1.Append("Null,");
                }
            }
            if (!strSql1.ToString().Equals(""))
            {
                strSql.Append(strSql1.ToString().Substring(0, strSql1.ToString().Length - 1) + " \n Where ID=" + ID + " \n");
            }

            // Sets a RID to 0 when its list is empty.
            strSql.Append("IF Not Exists(Select RID From Office_RelateUser Where TableName='Office_Document_C' And RelateID IN(@ID) ) Set @RID_C=0 \nIF Not Exists(Select RID From Office_RelateUser Where TableName='Office_Document_M' And RelateID IN(@ID) ) Set @RID_M=0 \n");
            
            strSql.Append("IF Not Exists(Select RID From Office_RelateUser Where TableName='Office_Document_C' And RelateID IN(@ID) ) Set @RID_C=0 \nIF Not Exists(Select RID From Office_RelateUser Where TableName='Office_Document_M' And RelateID IN(@ID) ) Set @RID_M=0 \n");
            // Stores the RIDs and returns @ID only when neither RID is used by another document's
            // rows.
            strSql.Append("IF Not Exists(Select RID From Office_RelateUser Where RID=@RID_C And RelateID Not IN(@ID) UNION Select RID From Office_RelateUser Where RID=@RID_M And RelateID Not IN(@ID)  )"
                + "\nBegin \nUpdate Office_Document \nSet ChiefRelateUser=@RID_C,MinorRelateUser=@RID_M \nWhere ID=@ID \nSelect @ID \nEnd \n");

            // Recounts attachments and clears per-user deletion marks so recipients see the edited
            // document again.
            strSql.Append(@"Declare @FileNum int 
 Select @FileNum=Count(*) From System_File Where FileID IN(Select FileID From Office_Document Where ID=@ID ) 
  Update Office_Document 
Set FileNum=IsNull(@FileNum,0) 
Where ID=@ID 
Delete Office_UserDelete Where TableName='Office_Document' And CID=@ID 
");

            strSql.Append("Commit Transaction");
            DataTable dtbl = new DataTable();
            code = DataSource.Query(strSql.ToString(), null, dtbl);
            // A returned row, together with TimeMsg and Status both "1", triggers the time
            // messages.
            if (dtbl.Rows.Count > 0)
            {
                if (ht["TimeMsg"] != null && ht["TimeMsg"].ToString().Equals("1") && ht["Status"] != null && ht["Status"].ToString().Equals("1"))
                    SendTimeMessage(ID);
            }
			// Cache eviction failures are ignored.
			try{
        if (CacheManage.isCacheEnabled){					
				CacheManage.DeleteLike(keys);
			}
			}catch{}				

            return code;
        }
        #endregion

    }
}
