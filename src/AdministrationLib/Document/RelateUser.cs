/*
 * Maintains Office_RelateUser, which links a record (TableName plus RelateID) to its audience.
 * Each row holds a TypeID and a CID; per the class comment, 0 means everyone, 1 a user, 2 a
 * department and 3 a role, and some queries resolve further types. Rows of one record share a
 * group number RID, taken as the current maximum plus one. Read methods return comma-joined CID
 * lists or tables with a resolved RelateName. The add overloads insert rows, and the delete
 * methods either collect conditions on the base Parameters before a submit or run SQL directly.
 */
using System;
using System.Text;
using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace AdministrationLib.Document
{
    /*
    类型：
    0.面向所有人员；
    1.员工；
    2.部门；
    3.角色；

    */
    /// <summary>
    /// 制度文件相关人员设置
    /// </summary>
    public class RelateUser : COSystemLib.BusinessBase
    {
        /// <summary>
        /// The base class applies the submit-based add and delete methods to Office_RelateUser.
        /// </summary>
        public RelateUser()
            : base("Office_RelateUser")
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
        /// 根据类型获得员工、部门、角色
        /// </summary>
        /// <param name="RID"></param>
        /// <param name="TableName"></param>
        /// <param name="TypeID"></param>
        /// <returns></returns>
        public string getRelateID(string RID, string TableName, string TypeID)
        {
            // TableName must match exactly, while RID and TypeID filter only when non-empty. CIDs
            // are joined by commas in query order, e.g. CIDs 5 and 9 give "5,9", and no rows give
            // an empty string.
            string sql = "Select * from Office_RelateUser  WITH(NOLOCK) Where TableName='" + SqlText(TableName) + "'";
            if (RID != null && !RID.Equals(""))
            {
                sql += " And RID=" + PublicFuction.CNullToInt64(RID);
            }
            if (TypeID != null && !TypeID.Equals(""))
            {
                sql += " And TypeID=" + PublicFuction.CNullToInt64(TypeID);
            }
            DataTable table = new DataTable();
            COSystemLib.DataSource.Query(sql, null, table);
            StringBuilder SB = new StringBuilder();
            for (int i = 0; i < table.Rows.Count; i++)
            {

                SB.Append(table.Rows[i]["CID"].ToString());

                if (i < table.Rows.Count - 1)
                {
                    SB.Append(",");
                }
            }
            return SB.ToString();
        }

        public string getRelateID(string RID, string TableName, string TypeID, out string RelateName)
        {
            string sql = string.Empty;
            // TypeID picks the one name table to join. Any other value, including null or empty,
            // joins all three and names remaining types '所有人'.
            switch (TypeID)
            {
                case "1":
                    sql += " Select A.*,U.UserName As RelateName from Office_RelateUser A  WITH(NOLOCK) \r\nLeft Join System_Users U  WITH(NOLOCK) on A.CID=U.UserID \n";
                    break;
                case "2":
                    sql += " Select A.*,D.DepartmentName As RelateName from Office_RelateUser A WITH(NOLOCK)  \r\nLeft Join System_Department D  WITH(NOLOCK) on A.CID=D.DepartmentID \n";
                    break;
                case "3":
                    sql += " Select A.*,R.RoleName As RelateName from Office_RelateUser A WITH(NOLOCK)  \r\nLeft Join System_Roles R  WITH(NOLOCK) on A.CID=R.RoleID \n";
                    break;
                default:
                    sql += " Select A.*,Case When A.TypeID=1 Then U.UserName When A.TypeID=2 Then D.DepartmentName When A.TypeID=3 Then R.RoleName Else '所有人' End As RelateName from Office_RelateUser A WITH(NOLOCK) \r\nLeft Join System_Users U WITH(NOLOCK) On A.TypeID=1 And A.CID=U.UserID \r\nLeft Join System_Department D WITH(NOLOCK) On A.TypeID=2 And A.CID=D.DepartmentID \r\nLeft Join System_Roles R WITH(NOLOCK) On A.TypeID=3 And A.CID=R.RoleID \n";
                    break;
            }
            sql += "Where A.TableName='" + SqlText(TableName) + "'";
            if (RID != null && !RID.Equals(""))
            {
                sql += " And A.RID=" + PublicFuction.CNullToInt64(RID);
            }
            if (TypeID != null && !TypeID.Equals(""))
            {
                sql += " And A.TypeID=" + PublicFuction.CNullToInt64(TypeID);
            }
            DataTable table = new DataTable();
            COSystemLib.DataSource.Query(sql, null, table);
            StringBuilder CID = new StringBuilder();
            StringBuilder Name = new StringBuilder();
            // Names are appended in step with CIDs, so the nth name belongs to the nth CID. An
            // unmatched join yields DBNull, which appends as empty text.
            for (int i = 0; i < table.Rows.Count; i++)
            {
                CID.Append(table.Rows[i]["CID"].ToString());
                Name.Append(table.Rows[i]["RelateName"].ToString());
                if (i < table.Rows.Count - 1)
                {
                    CID.Append(",");
                    Name.Append(",");
                }
            }
            RelateName = Name.ToString();
            return CID.ToString();
        }
        /// <summary>
        /// 获取文件相关人员手机列表
        /// </summary>
        /// <param name="RelateID"></param>
        /// <param name="TableName"></param>
        /// <returns></returns>
        public DataTable getRelateUserMobile(string RelateID, string TableName)
        {
            // Returns active users with a non-empty MobilePhone in the audience of RelateID, over
            // rows whose TableName starts with TableName. The type 0 branch adds every user only
            // when some type 0 row has CID 0. The other branches add users by ID, by department
            // and by role membership, and UNION drops duplicates.
            string sql = @"Select UserID,MobilePhone From System_Users A WITH(NOLOCK) 
Where MobilePhone<>'' And UserStatus='1' And A.UserID IN(
      Select UserID From System_Users  WITH(NOLOCK) Where 0 IN(
          Select CID From Office_RelateUser  WITH(NOLOCK) Where RelateID=" + PublicFuction.CNullToInt64(RelateID) + " And TypeID=0 And TableName like '" + SqlText(TableName) + @"%'
      ) 
      UNION
      Select UserID From System_Users  WITH(NOLOCK) Where UserID IN(
          Select CID From Office_RelateUser  WITH(NOLOCK) Where RelateID=" + PublicFuction.CNullToInt64(RelateID) + " And TypeID=1 And TableName like '" + SqlText(TableName) + @"%'
      ) 
      UNION 
      Select UserID From System_Users  WITH(NOLOCK) Where DepartmentID IN(
          Select CID From Office_RelateUser  WITH(NOLOCK) Where RelateID=" + PublicFuction.CNullToInt64(RelateID) + " And TypeID=2 And TableName like '" + SqlText(TableName) + @"%'
      ) 
      UNION 
      Select UserID From System_RoleUser  WITH(NOLOCK) Where RoleID IN(
          Select CID From Office_RelateUser  WITH(NOLOCK) Where RelateID=" + PublicFuction.CNullToInt64(RelateID) + " And TypeID=3 And TableName like '" + SqlText(TableName) + @"%'
      ) 
)
";
            DataTable table = new DataTable();
            COSystemLib.DataSource.Query(sql, null, table);
            return table;
        }
        /// <summary>
        /// 获取员工、部门、角色
        /// </summary>
        /// <returns></returns>
        public DataTable Query(string Condition, string TableName)
        {
            StringBuilder SB = new StringBuilder();
            // Types 4 and 5 are resolved through System_ParamValue under two parameter types, and
            // TypeName labels each row's kind. DepartmentName, AncestorName and BusinessName come
            // from the user join, so only type 1 rows have them.
            SB.Append(@"Select A.*,
Case 
When A.TypeID=1 Then U.UserName
When A.TypeID=2 Then D.DepartmentName
When A.TypeID=3 Then R.RoleName
When A.TypeID=4 Then P.ParamValueName
When A.TypeID=5 Then P1.ParamValueName
Else '所有人'
End As RelateName,
Case 
When A.TypeID=1 Then '员工'
When A.TypeID=2 Then '部门'
When A.TypeID=3 Then '角色'
When A.TypeID=4 Then '岗位'
When A.TypeID=5 Then '职位'
Else '所有人'
End As TypeName,
UD.DepartmentName ,UD.AncestorName,UP1.ParamValueName BusinessName 
From Office_RelateUser A WITH(NOLOCK) 
Left Join System_Users U  WITH(NOLOCK) On A.TypeID=1 And CID=U.UserID
Left Join System_Department UD  WITH(NOLOCK) On U.DepartmentID=UD.DepartmentID
Left Join System_ParamValue UP1  WITH(NOLOCK) On U.Business=UP1.ParamValue And  UP1.ParamTypeID='10400501'
Left Join System_Department D  WITH(NOLOCK) On A.TypeID=2 And CID=D.DepartmentID
Left Join System_Roles R  WITH(NOLOCK) On A.TypeID=3 And A.CID=R.RoleID
Left Join System_ParamValue P  WITH(NOLOCK) On A.TypeID=4 And P.ParamTypeID=30 And A.CID=P.ParamValue
Left Join System_ParamValue P1  WITH(NOLOCK) On A.TypeID=5 And P1.ParamTypeID='10400501' And A.CID=P1.ParamValue
Where 1=1 
");
            // A null TableName lists rows of every table. Condition is raw SQL appended after
            // "Where 1=1" and must start with a connector such as " And".
            if (TableName != null)
                SB.Append(" And A.TableName='" + SqlText(TableName) + "' \r\n");
            if (Condition != null)
                SB.Append(Condition);
            // Groups rows by TypeID, then orders users by department order, business order and
            // user order, with ID as the final tie-break.
            SB.Append(" Order By A.TypeID,UD.OrderStr,UP1.OrderID,U.OrderID,A.ID");
            DataTable table = new DataTable();
            COSystemLib.DataSource.Query(SB.ToString(), null, table);
            return table;
        }
        public DataTable QueryLike(string Condition, string TableName)
        {
            StringBuilder SB = new StringBuilder();
            SB.Append(@"Select A.*,
Case 
When A.TypeID=1 Then U.UserName
When A.TypeID=2 Then D.DepartmentName
When A.TypeID=3 Then R.RoleName
When A.TypeID=4 Then P.ParamValueName
When A.TypeID=5 Then P1.ParamValueName
Else '所有人'
End As RelateName,
Case 
When A.TypeID=1 Then '员工'
When A.TypeID=2 Then '部门'
When A.TypeID=3 Then '角色'
When A.TypeID=4 Then '岗位'
When A.TypeID=5 Then '职位'
Else '所有人'
End As TypeName,
UD.DepartmentName ,UD.AncestorName,UP1.ParamValueName BusinessName 
From Office_RelateUser A WITH(NOLOCK) 
Left Join System_Users U  WITH(NOLOCK) On A.TypeID=1 And CID=U.UserID
Left Join System_Department UD WITH(NOLOCK)  On U.DepartmentID=UD.DepartmentID
Left Join System_ParamValue UP1 WITH(NOLOCK)  On U.Business=UP1.ParamValue And  UP1.ParamTypeID='10400501'
Left Join System_Department D WITH(NOLOCK)  On A.TypeID=2 And CID=D.DepartmentID
Left Join System_Roles R  WITH(NOLOCK) On A.TypeID=3 And A.CID=R.RoleID
Left Join System_ParamValue P  WITH(NOLOCK) On A.TypeID=4 And P.ParamTypeID=30 And A.CID=P.ParamValue
Left Join System_ParamValue P1 WITH(NOLOCK)  On A.TypeID=5 And P1.ParamTypeID='10400501' And A.CID=P1.ParamValue
Where 1=1 
");
            // Matches every TableName starting with the given text, so "Office_Doc" also returns
            // rows stored under longer names.
            if (TableName != null)
                SB.Append(" And A.TableName like '" + SqlText(TableName) + "%' \r\n");
            if (Condition != null)
                SB.Append(Condition);
            SB.Append(" Order By A.TypeID,UD.OrderStr,UP1.OrderID,U.OrderID,A.ID");
            DataTable table = new DataTable();
            COSystemLib.DataSource.Query(SB.ToString(), null, table);
            return table;
        }
        /// <summary>
        /// 获取相关人员、相关部门RelateUser名称
        /// </summary>
        /// <param name="RID"></param>
        /// <param name="TypeID"></param>
        /// <param name="RelateID"></param>
        /// <returns></returns>
        public DataTable getRelateName(string RID, string TypeID, string RelateID, string TableName)
        {
            // Unlike Query, this resolves TypeID 8 by ParamValueID under its own parameter type
            // and 51 by training class, while types 4 and 5 fall to '所有人'. TableName always
            // filters exactly, and a null one becomes an empty literal.
            string sql = @"Select A.*,
Case 
When A.TypeID=1 Then U.UserName
When A.TypeID=2 Then D.DepartmentName
When A.TypeID=3 Then R.RoleName
When A.TypeID=8 Then p.ParamValueName
When A.TypeID=51 Then t.TrainingClassName 
Else '所有人'
End As RelateName
from Office_RelateUser A WITH(NOLOCK) 
Left Join System_Users U  WITH(NOLOCK) On A.TypeID=1 And CID=U.UserID
Left Join System_Department D  WITH(NOLOCK) On A.TypeID=2 And CID=D.DepartmentID
Left Join System_Roles R  WITH(NOLOCK) On A.TypeID=3 And A.CID=R.RoleID
Left Join System_ParamValue p  WITH(NOLOCK) On A.TypeID=8 And A.CID=p.ParamValueID and p.ParamTypeID = '1040051170'
left Join Register_TrainingClass T  WITH(NOLOCK) on A.TypeID=51 and A.CID=T.ID
Where  TableName='" + SqlText(TableName) + @"' 
";
            if (RID != null && !RID.Equals(""))
            {
                sql += " And A.RID=" + PublicFuction.CNullToInt64(RID);
            }
            if (TypeID != null && !TypeID.Equals(""))
            {
                sql += " And A.TypeID=" + PublicFuction.CNullToInt64(TypeID);
            }
            // RID, TypeID and RelateID each filter only when non-empty, so leaving all three empty
            // returns every row of the table name.
            if (RelateID != null && !RelateID.Equals(""))
            {
                sql += " And A.RelateID=" + PublicFuction.CNullToInt64(RelateID);
            }
            sql += @"
 Order By A.TypeID,A.CID 
";
            DataTable table = new DataTable();
            COSystemLib.DataSource.Query(sql, null, table);
            return table;
        }
        /// <summary>
        /// 获得最大RID
        /// </summary>
        /// <returns></returns>
        public Int64 getMaxID()
        {
            // Gives the next group number, the current maximum RID plus one, or 1 when the table
            // is empty.
            string sql = "Select isNull(Max(RID),0)+1 from Office_RelateUser ";
            DataTable table = new DataTable();
            COSystemLib.DataSource.Query(sql, null, table);
            if (table.Rows != null && table.Rows.Count > 0)
            {
                return PublicFuction.CNullToInt64(table.Rows[0][0]);
            }
            else
            {
                return 1;
            }
        }
        /// <summary>
        /// 添加相关人员，相关部门等
        /// RID,TableName,RelateID,TypeID,CID
        /// </summary>
        /// <param name="RID"></param>
        /// <param name="TableName"></param>
        /// <param name="RelateID"></param>
        /// <param name="TypeID"></param>
        /// <param name="CID"></param>
        /// <returns></returns>
        public Int64 add(string RID, string TableName, string RelateID, string TypeID, string CID)
        {
            try
            {
                // Strips single quotes and splits on commas, submitting one row per piece with the
                // same RID, e.g. "'3','5'" inserts CIDs 3 and 5. Any exception, including a null
                // CID failing on Replace, returns -100. Otherwise 100 is returned without looking
                // at submit's results.
                string[] CID1 = CID.Replace("'", "").Split(',');
                for (int i = 0; i < CID1.Length; i++)
                {
                    base.Parameters.addParameter("@RID", RID);
                    if (TableName != null)
                        base.Parameters.addParameter("@TableName", TableName);
                    if (RelateID != null)
                        base.Parameters.addParameter("@RelateID", RelateID);
                    if (TypeID != null)
                        base.Parameters.addParameter("@TypeID", TypeID);
                    if (CID != null)
                        base.Parameters.addParameter("@CID", CID1[i]);
                    base.submit(OperatorType.Add, LoggerType.Simple);
                }
                return 100;
            }
            catch
            {
                return -100;
            }
        }
        /// <summary>
        /// 添加相关人员，相关部门等
        /// TypeID=0,1,2,3
        /// TableName相同,RelateID相同
        /// 如果没有则增加，如果有则替换
        /// </summary>
        /// <param name="TableName"></param>
        /// <param name="RelateID"></param>
        /// <param name="TypeID"></param>
        /// <param name="CID"></param>
        /// <returns></returns>
        public COSystemLib.Base.ReturnCode add(string TableName, string RelateID, string TypeID, string CID)
        {
            StringBuilder sql = new StringBuilder();
            string UserID = COSystemLib.Ado.SystemUsers.UserID.ToString();
            string[] CID1 = CID.Replace("'", "").Split(',');
            // The batch runs as one transaction. An existing TableName and RelateID pair reuses
            // its RID; otherwise the maximum RID plus one is read under UPDLOCK and HOLDLOCK,
            // whose locks are held until commit.
            sql.Append(@"Begin Transaction 
Declare @RID bigint 
Set @RID=1 
IF Not Exists(Select * From Office_RelateUser Where TableName='" + SqlText(TableName) + @"' And RelateID='" + SqlText(RelateID) + @"') 
  Begin 
      Select @RID=IsNull(Max(RID),0)+1 From Office_RelateUser WITH(UPDLOCK,HOLDLOCK) 
  End 
Else 
  Begin 
      Select @RID=RID From Office_RelateUser  Where TableName='" + SqlText(TableName) + @"' And RelateID='" + SqlText(RelateID) + @"' 
  End 
");
            // Empty pieces, e.g. from "3,,5", are skipped. A CID already stored with the same
            // TableName, RelateID and TypeID is not inserted again, so existing rows are kept and
            // only new ones are added.
            for (int i = 0; i < CID1.Length; i++)
            {
                if (CID1[i] != "")
                {
                    sql.Append(@"IF Not Exists(Select * From Office_RelateUser Where TableName='" + SqlText(TableName) + @"' And RelateID='" + SqlText(RelateID) + @"' And TypeID='" + SqlText(TypeID) + @"' And CID='" + CID1[i] + @"' ) 
  Begin 
      Insert Into Office_RelateUser(RID,TableName,RelateID,TypeID,CID,CreateUserID) 
          Values(@RID,'" + SqlText(TableName) + @"','" + SqlText(RelateID) + @"','" + SqlText(TypeID) + @"','" + CID1[i] + @"'," + UserID + @") 
  End 
");
                }
            }
            // CreateUserID is the current user's ID from SystemUsers; the result is the ReturnCode
            // from executing the whole batch.
            sql.Append("Commit Transaction");
            return COSystemLib.DataSource.Execute(sql.ToString(), null);
        }
        /// <summary>
        /// 删除相关人员，相关部门等
        /// </summary>
        /// <param name="RID"></param>
        /// <returns></returns>
        public int delRID(string RID)
        {
            // Deletes every row of the RID group through the base submit, with LoggerType.Simple.
            base.Parameters.addConditions("AND", "RID=" + PublicFuction.CNullToInt64(RID));
            return base.submit(OperatorType.Delete, LoggerType.Simple);
        }
        /// <summary>
        /// 删除相关人员，相关部门等
        /// </summary>
        /// <param name="RelateID"></param>
        /// <param name="TableName"></param>
        /// <returns></returns>
        public int DelCID(string RelateID, string TableName, string TypeID, string CID)
        {
            // The four conditions are joined with AND, so only this exact member of this record is
            // deleted.
            base.Parameters.addConditions("AND", "RelateID=" + PublicFuction.CNullToInt64(RelateID));
            base.Parameters.addConditions("AND", "TableName='" + SqlText(TableName) + "'");
            base.Parameters.addConditions("AND", "TypeID='" + SqlText(TypeID) + "'");
            base.Parameters.addConditions("AND", "CID='" + SqlText(CID) + "'");
            return base.submit(OperatorType.Delete, LoggerType.Simple);
        }
        /// <summary>
        /// 删除相关人员，相关部门等
        /// </summary>
        /// <param name="RelateID"></param>
        /// <param name="TableName"></param>
        /// <returns></returns>
        public int delRelateID(string RelateID, string TableName)
        {
            base.Parameters.addConditions("AND", "RelateID=" + PublicFuction.CNullToInt64(RelateID));
            base.Parameters.addConditions("AND", "TableName='" + SqlText(TableName) + "'");
            return base.submit(OperatorType.Delete, LoggerType.Simple);
        }
        /// <summary>
        /// 删除相关人员，相关部门等
        /// </summary>
        /// <param name="RelateID"></param>
        /// <returns></returns>
        public int delRelateID(string RelateID)
        {
            // With no TableName, this deletes the RelateID's rows under every table name.
            base.Parameters.addConditions("AND", "RelateID=" + PublicFuction.CNullToInt64(RelateID));
            return base.submit(OperatorType.Delete, LoggerType.Simple);
        }
        /// <summary>
        /// 为移动端提供的删除方法
        /// </summary>
        /// <param name="ID"></param>
        /// <returns></returns>
        public COSystemLib.Base.ReturnCode Del(long ID)
        {
            // Deletes one row by ID with direct SQL and returns the ReturnCode rather than
            // submit's int.
            string sql = "Delete Office_RelateUser Where ID=" + ID;
            return COSystemLib.DataSource.Execute(sql, null);
        }

        /// <summary>
        /// 删除相关人员记录
        /// </summary>
        /// <param name="Id"></param>
        /// <returns></returns>
        public int delete(string Id)
        {
            // Same ID-based delete as Del, but through the base submit with no logger type.
            base.Parameters.addConditions("AND", "Id=" + PublicFuction.CNullToInt64(Id));
            return base.submit(OperatorType.Delete);
        }
    }
}
