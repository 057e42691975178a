/*
 * Records which users have read a record in Office_ReadLog, keyed by source table name (DataTable)
 * and record ID (CID), and reports on those reads. add inserts a user's first read of a record and
 * marks that document's comments as read. For two known tables it also flags the matching mobile
 * push message as read. queryLog and QueryLog cross the log with the audience stored in
 * Office_RelateUser to show who has or has not read a record.
 */
using System;
using System.Collections;
using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace AdministrationLib.Document
{
    /// <summary>
    /// 文档阅读记录类
    /// </summary>
    public class ReadLog : COSystemLib.BusinessBase
    {
        /// <summary>
        /// The base class applies its submit calls, as used by delete, to this table.
        /// </summary>
        public ReadLog()
            : base("Office_ReadLog")
        {
        }

        /// <summary>
        /// Doubles each single quote so the value can sit inside a quoted T-SQL literal; null stays
        /// null.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? null : value.Replace("'", "''");
        }

        /// <summary>
        /// 获取阅读记录
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        public DataTable queryReadLog(string Condition)
        {
            // Condition is raw SQL appended after "Where 1=1", so it must start with a connector
            // such as " And"; null returns every entry, newest ID first.
            string sql = @"Select A.*,U.UserName As ReadUserName From Office_ReadLog A WITH(NOLOCK)
Left Join System_Users U WITH(NOLOCK) On A.ReadUserID=U.UserID
Where 1=1
";
            if (Condition != null)
            {
                sql += Condition;
            }
            sql += @" Order By A.ID Desc
";
            DataTable table = new DataTable();
            COSystemLib.DataSource.Query(sql, null, table);
            return table;
        }
        public DataTable queryLog(string RelateID, string TableName, string Flag)
        {
            string sql;
            DataTable table;
            // The audience comes from Office_RelateUser rows whose TableName starts with
            // TableName, cut to 20 characters by the varchar(20) variable. Type 0 adds every
            // active user with an account, 1 adds users by ID, 2 adds them by department and 3 by
            // role. UNION drops duplicates. Each user is left-joined to their earliest read entry,
            // the one with no smaller ID, so unread users get null ReadUserID and ReadDate.
            sql = @" 
Declare @RelateID bigint ,@TableName varchar(20) 
Set @RelateID=" + PublicFuction.CNullToInt64(RelateID) + @" 
Set @TableName='" + SqlText(TableName) + @"' 
declare @Temp table(TypeID char(2),CID bigint) 
insert into @Temp(TypeID,CID) 
select TypeID,CID from Office_RelateUser WITH(NOLOCK)
where RelateID = @RelateID AND TableName LIKE '' + @TableName + '%' 
Select A.*,D.DepartmentName,D.AncestorName,B.*,f.ParamValueName From ( 
Select distinct U.UserID,U.UserName,U.DepartmentID,U.post,U.Business,U.SalaryLevel,U.OrderID,U.workDate
From System_Users U WITH(NOLOCK),@Temp A 
Where A.TypeID=0 And u.UserStatus=1 and IsNull(U.Account,'')<>'' 
union 
Select U.UserID,U.UserName,U.DepartmentID,U.post,U.Business,U.SalaryLevel,U.OrderID,U.workDate
From System_Users U WITH(NOLOCK)
Where U.UserID in( select A.CID from @Temp A where A.TypeID=1) And u.UserStatus=1 and IsNull(U.Account,'')<>''
Union 
Select U.UserID,U.UserName,U.DepartmentID,U.post,U.Business,U.SalaryLevel,U.OrderID,U.workDate 
From System_Users U WITH(NOLOCK),@Temp A 
Where U.DepartmentID in( select A.CID from @Temp A where A.TypeID=2)  And u.UserStatus=1 and IsNull(U.Account,'')<>''
Union 
Select U.UserID,U.UserName,U.DepartmentID,U.post,U.Business,U.SalaryLevel,U.OrderID,U.workDate
From System_Users U WITH(NOLOCK)
where U.UserID in(select R.UserID from System_RoleUser R WITH(NOLOCK) 
where R.RoleID in (select A.CID from @Temp A Where A.TypeID=3)) And u.UserStatus=1 and IsNull(U.Account,'')<>'' 
) A 
Left Join ( 
Select A.ReadUserID,A.ReadDate From Office_ReadLog A WITH(NOLOCK) 
Left Join Office_ReadLog B WITH(NOLOCK) On 
A.DataTable=B.DataTable And A.CID=B.CID 
And A.ReadUserID=B.ReadUserID And A.ID>B.ID
Where 
A.CID = @RelateID
And A.DataTable = @TableName
And B.ID Is Null
) B On A.UserID=B.ReadUserID
Left Join System_Department D WITH(NOLOCK) On  A.DepartmentID =D.DepartmentID
 left join system_paramvalue e WITH(NOLOCK) on A.post = e.paramvalue and e.paramtypeid = '30'
 left join system_paramvalue f WITH(NOLOCK) on A.Business = f.paramvalue and f.paramtypeid = '10400501'
 left join system_paramvalue g WITH(NOLOCK) on A.SalaryLevel = g.paramvalue and g.paramtypeid = '27'
 Where 1=1
";
            // "1" keeps only readers and "2" only non-readers; any other Flag, null included,
            // keeps everyone.
            switch (Flag)
            {
                case "1":
                    sql += " And B.ReadUserID Is Not Null \r\n";
                    break;
                case "2":
                    sql += " And B.ReadUserID Is Null \r\n";
                    break;
            }
           
            // e and g are joined only so that this sort can use the post and salary-level orders.
            sql += " Order By D.OrderStr,e.orderId,f.OrderID,g.OrderID,A.OrderID,A.workDate,A.UserID \r\n";
            table = new DataTable();
            COSystemLib.DataSource.Query(sql, null, table);
            return table;
        }
        public DataTable QueryLog(string RelateID, string TableName, string Flag,int PageSize, int PageNum,out long AllTotalCount)
        {
            DataSet ds =new DataSet ();
            ParameterList pl = new ParameterList();
            pl.addParameter("@RelateID",RelateID);
            pl.addParameter("@TableName",TableName);
            pl.addParameter("@Flag",Flag);
            pl.addParameter("@PageSize",SqlDbType.Int ,0,PageSize);
            pl.addParameter("@PageNum", SqlDbType.Int,0,PageNum);
            COSystemLib.DataSource.RunProc("Proc_OfficeReadLog_Query",pl,ds);
            // Expects the total in the first cell of the first result set and the page rows in the
            // second.
            AllTotalCount = COSystemLib.Base.PublicFuction.CNullToInt64(ds.Tables[0].Rows[0][0]);
            return ds.Tables[1];
        }
        /// <summary>
        /// 添加阅读记录
        /// </summary>
        /// <param name="DataTable"></param>
        /// <param name="CID"></param>
        /// <returns></returns>
        public long add(string DataTable, string CID)
        {
            // The user ID comes from the ASP.NET session, so this needs a live request whose
            // session holds UserID. A read entry is inserted only when the user has none for this
            // DataTable and CID, so the first ReadDate is kept. The second insert marks all unread
            // Office_Document comments with this CID as read, whatever DataTable is.
            string sql = @"Declare @UserID bigint 
Set @UserID=" + System.Web.HttpContext.Current.Session["UserID"].ToString() + @"
IF Not exists ( Select * From Office_ReadLog 
 Where DataTable='" + SqlText(DataTable) + @" ' And CID=" + PublicFuction.CNullToInt64(CID) + @" And ReadUserID=@UserID )
 --Begin 
 --Update Office_ReadLog Set ReadDate=GetDate() Where ID IN(Select Max(ID) From Office_ReadLog  
 -- Where DataTable='" + SqlText(DataTable) + @" ' And CID=" + PublicFuction.CNullToInt64(CID) + @" And ReadUserID=" + System.Web.HttpContext.Current.Session["UserID"].ToString() + @" 
 --) 
 --End 
 --Else 
 Begin
	Insert Into Office_ReadLog(DataTable,CID,ReadUserID,ReadDate) 
 Values('" + SqlText(DataTable) + @"'," + PublicFuction.CNullToInt64(CID) + @",@UserID,GetDate()) 
 End
	Insert Into Office_ReadLog(DataTable,CID,ReadUserID,ReadDate) 
Select 'Office_Comment', ID,@UserID,GetDate() From Office_Comment Where TableName='Office_Document' And CID=" + PublicFuction.CNullToInt64(CID) + @" 
And  ID Not IN(Select CID From Office_ReadLog Where DataTable='Office_Comment' And ReadUserID=@UserID ) 
";
            COSystemLib.Base.ReturnCode RC = COSystemLib.DataSource.Execute(sql, null);
            // When the push update runs, its code replaces the batch's code as the return value.
            if (RC.Code > -1)
            {
                int flag = GetBusinessKindValue(DataTable);
                if (flag > -1)
                {
                    //推送消息已读
                    RC = new COSystemLib.Ado.SystemMobileMsgPush().SetPushMsgRead(flag, COSystemLib.Base.PublicFuction.CNullToInt64(CID),COSystemLib.Ado.SystemUsers.UserID);
                }
            }
            return RC.Code;
        }
        /// <summary>
        /// Compares case-insensitively: "WEB_Resource" gives 1, "Office_Document" gives 13, and
        /// anything else gives -1, which skips the push update. A null name throws on ToLower.
        /// </summary>
        private int GetBusinessKindValue(string DataTable) 
        {
            int value = -1;
            switch (DataTable.ToLower()) 
            {
                case "web_resource":
                    value = 1;
                    break;
                case "office_document":
                    value = 13;
                    break;
            }
            return value;
        }
        /// <summary>
        /// 删除阅读记录
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public int delete(string Id)
        {
            base.Parameters.addConditions("AND", "Id=" + PublicFuction.CNullToInt64(Id));
            return base.submit(OperatorType.Delete);
        }
        /// <summary>
        /// 增加点击次数
        /// </summary>
        /// <param name="ID"></param>
        public void AddHits(Int64 ID)
        {
            // Adds one to the hit counter of a WEB_Resource row, treating a null Hits as 0.
            string sql = " Update WEB_Resource Set Hits=IsNull(Hits,0)+1 Where ID=" + ID;
            COSystemLib.DataSource.Execute(sql, null);
        }
        /// <summary>
        /// 统计阅读次数
        /// </summary>
        /// <param name="ht"></param>
        /// <param name="AllTotalCount"></param>
        /// <returns></returns>
        public DataTable QueryReadCount(Hashtable ht, out long AllTotalCount)
        {
            DataSet ds = new DataSet();
            ParameterList pl = COSystemLib.Base.PublicFunction.Hashtable2PlNoTrans(ht);
            COSystemLib.DataSource.RunProc("Proc_DocReadCount", pl, ds);
            // The count is just the number of rows returned.
            AllTotalCount = COSystemLib.Base.PublicFuction.CNullToInt64(ds.Tables[0].Rows.Count);
            return ds.Tables[0];
        }
    }
}
