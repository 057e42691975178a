/*
 * Reads and maintains contact groups held in System_Group and their member rows in
 * System_GroupList. The queries limit groups to the user who created them, in most methods the
 * session's UserID. SaveGroup, SetGroupAgentUsers and SetGroupAgent each build one batch that
 * first deletes members missing from the incoming list and then inserts only members not yet
 * present, so repeating a call with the same list changes nothing. The single-row add and update
 * go through the inherited BusinessBase parameter pipeline for System_Group. Id lists written into
 * IN clauses pass through FormatIdList, which keeps only integer tokens.
 */
namespace AdministrationLib.Public
{
    using System;
    using System.Data;
    using System.Data.SqlClient;
    using System.Text;
    using System.Collections;
    using COSystemLib;
    using COSystemLib.Base;
    using COSystemLib.Ado;

    /// <summary>
    /// 群组Class。
    /// </summary>
    public class Group : BusinessBase
    {
        /// <summary>
        /// 构造函数
        /// </summary>
        public Group() : base("System_Group")
        { }

        #region 查询方法
        /// <summary>
        /// 获取群组列表
        /// </summary>
        /// <param name="Condition">查询条件</param>
        /// <returns>群组列表</returns>
        public DataTable Query(string Condition)
        {
            // The left join keeps groups with no members, and they show GroupNum 0. The base text
            // ends right after the UserID test, so Condition is joined straight onto it and has to
            // begin with a connector such as AND.
            string strQuery = @"Select A.ID,A.[Name],Count(B.ID) As GroupNum From System_Group A  WITH(NOLOCK) 
Left Join System_GroupList B  WITH(NOLOCK)  
 ON A.ID=B.GroupID 
 Where  
 A.CreateUserID IN(@UserID) 
 
";
            if (Condition != null)
            {
                strQuery = strQuery + Condition;
            }
            // Group By has to come after any appended predicate, which is why it is added last.
            // Name is in the list because it is selected without an aggregate.
            strQuery = strQuery + @" Group By A.ID,A.[Name] 
";

            ParameterList myPra = new ParameterList();
            // The session UserID is read as text and sent as a BigInt. If the session has no
            // UserID, ToString throws before any SQL runs.
            myPra.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());

            DataTable dtbl = new DataTable();

            DataSource.Query(strQuery, myPra, dtbl);
            return dtbl;
        }


        /// <summary>
        /// Returns only the id and name of the session user's groups, ordered by ID, with no member
        /// count. Condition is appended as in Query, so it also needs a leading connector.
        /// </summary>
        public DataTable MyGroup(string Condition)
        {
            string strQuery = @"Select A.ID,A.[Name] From System_Group A  WITH(NOLOCK) 
 Where A.CreateUserID =@UserID 
 
";
            if (Condition != null)
            {
                strQuery = strQuery + Condition;
            }
            strQuery = strQuery + " Order By A.ID  \n";

            ParameterList myPra = new ParameterList();
            myPra.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());

            DataTable dtbl = new DataTable();

            DataSource.Query(strQuery, myPra, dtbl);
            return dtbl;
        }


        /// <summary>
        /// 获取我的群组的成员列表
        /// </summary>
        /// <param name="userID">我的UserID</param>
        /// <returns>我的群组的成员列表</returns>
        public DataTable MyGroupUser(long userID)
        {
            // The query starts from System_GroupList and joins outward, so it returns one row per
            // membership. A user who belongs to two of the owner's groups appears twice, once with
            // each GroupID and GroupName. Only groups whose TableName is System_Users are
            // included. Because the WHERE tests user columns, memberships whose user row is
            // missing drop out. Users with IsDifficulty 0 are kept only when ShowState is 0 or
            // null. Rows come newest group first, with ties broken by higher ID.
            string strQuery = @"
            SELECT A.UserID,A.UserName,a.Account,a.MobilePhone,a.Sex,
            D.DepartmentName,D.AncestorName,gl.GroupID,g.Name as GroupName,f.ParamValueName As BusinessName
	            FROM System_GroupList gl  WITH(NOLOCK)  
             left join System_Group g  WITH(NOLOCK) on g.ID = gl.GroupID 
             left join System_Users A  WITH(NOLOCK) on A.UserID = gl.ContactID
             Left join System_Department D  WITH(NOLOCK) ON A.DepartmentID = D.DepartmentID
             left join system_paramvalue f  WITH(NOLOCK) on a.Business = f.paramvalue and f.paramtypeid = '10400501' 

             WHERE g.TableName='System_Users' and gl.ContactID is not null
             and g.CreateUserID =@UserID AND ((a.IsDifficulty = 0 AND ISNULL(a.ShowState,0) = 0) OR ISNULL(A.IsDifficulty,'') <>0) 
             order by g.CreateDate desc,g.ID desc
            ";

            ParameterList myPra = new ParameterList();
            // Unlike Query and MyGroup, this method takes the owner from its argument, not from
            // the session.
            myPra.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, userID);

            DataTable dtbl = new DataTable();

            DataSource.Query(strQuery, myPra, dtbl);
            return dtbl;
        }

        /// <summary>
        /// Replaces the membership of an existing group with the users named in UserID or in
        /// Account. The two lists are joined with Union, so a user named both ways is added only
        /// once.
        /// </summary>
        public ReturnCode SaveGroup(long GroupID, string UserID, string Account)
        {
            // An empty list becomes -1 or '-1' so the IN clause stays valid. Names that match no
            // System_Users row are dropped without error. The delete runs before the insert, so
            // members that stay keep their existing rows. Example: a group holding users 1 and 2,
            // saved with UserID "2,3", loses 1, keeps its row for 2 and gains a new row for 3.
            string strSql = @"Declare @Table Table(UserID bigint)
Insert Into  @Table(UserID) 
Select A.UserID From (Select UserID From System_Users Where UserID IN(" + (UserID.Length > 0 ? PublicFuction.FormatIN(UserID) : "-1") + @") 
Union 
Select UserID From System_Users Where Account IN(" + (Account.Length > 0 ? PublicFuction.FormatStrIN(Account) : "'-1'") + @") 
) A  
Delete System_GroupList From System_GroupList A Where  GroupID=@GroupID And Not Exists(Select 1 From @Table T Where T.UserID=A.ContactID) 
Insert Into System_GroupList(GroupID,ContactID) 
Select @GroupID,T.UserID From @Table T 
 Where Not Exists(Select 1 From System_GroupList G Where GroupID=@GroupID And G.ContactID=T.UserID) 
";

            ParameterList myPra = new ParameterList();
            myPra.addParameter("@GroupID", System.Data.SqlDbType.BigInt, 0, GroupID);

            return DataSource.Execute(strSql, myPra);
        }

        /// <summary>
        /// Builds one UPDATE of System_Group from a column-to-value table. Each key is bracketed
        /// with "]" doubled. Each non-blank value is quoted with "'" doubled. A blank or
        /// whitespace-only value is written as Null.
        /// </summary>
        public ReturnCode Save(Hashtable ht, string ID)
        {
            StringBuilder sb = new StringBuilder();
            string str = "Begin Transaction \n";


            IDictionaryEnumerator myEnumerator = ht.GetEnumerator();
            while (myEnumerator.MoveNext())
            {
                sb.Append("\n [" + myEnumerator.Key.ToString().Replace("]", "]]") + "]=");
                if (!myEnumerator.Value.ToString().Trim().Equals(""))
                {
                    sb.Append("'" + myEnumerator.Value.ToString().Replace("'", "''") + "',");
                }
                else
                {
                    sb.Append("Null,");
                }
            }
            // With an empty table no UPDATE is written, and the batch is only Begin/Commit, so
            // nothing changes.
            if (!sb.ToString().Equals(""))
            {
                // Substring removes the comma after the last pair. Example: {Name:"A", Remark:" "}
                // gives [Name]='A', [Remark]=Null, in the table's enumeration order.
                str += "Update System_Group Set " + sb.ToString().Substring(0, sb.ToString().Length - 1) + " \n Where ID=@ID \n";
            }
            str += "Commit Transaction";

            ParameterList myPra = new ParameterList();
            myPra.addParameter("@ID", System.Data.SqlDbType.BigInt, 0, ID);

            ReturnCode rc = DataSource.Execute(str, myPra);
            return rc;
        }

        /// <summary>
        /// Creates a non-public group of TableName System_Users owned by the session user and fills
        /// it in the same batch. SCOPE_IDENTITY supplies the new id, so the Delete step finds
        /// nothing and only the inserts take effect.
        /// </summary>
        public ReturnCode SaveGroup(string GroupName, string UserID, string Account)
        {
            string strSql = @"Declare @GroupID bigint
Insert Into System_Group([Name],[TableName],IsPublic,CreateUserID) 
Select @GroupName,'System_Users',0,@UserID 
Select @GroupID=SCOPE_IDENTITY() 
Declare @Table Table(UserID bigint)
Insert Into  @Table(UserID) 
Select A.UserID From (Select UserID From System_Users Where UserID IN(" + (UserID.Length > 0 ? PublicFuction.FormatIN(UserID) : "-1") + @") 
Union 
Select UserID From System_Users Where Account IN(" + (Account.Length > 0 ? PublicFuction.FormatStrIN(Account) : "'-1'") + @") 
) A  
Delete System_GroupList From System_GroupList A Where  GroupID=@GroupID And Not Exists(Select 1 From @Table T Where T.UserID=A.ContactID) 
Insert Into System_GroupList(GroupID,ContactID) 
Select @GroupID,T.UserID From @Table T 
 Where Not Exists(Select 1 From System_GroupList G Where GroupID=@GroupID And G.ContactID=T.UserID) 
";

            ParameterList myPra = new ParameterList();
            myPra.addParameter("@GroupName", System.Data.SqlDbType.VarChar, 0, GroupName);
            myPra.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());

            return DataSource.Execute(strSql, myPra);
        }

        /// <summary>
        /// Sets a group's members to exactly those listed ids that exist in System_Users. It
        /// returns the member count that results.
        /// </summary>
        public long SetGroupAgentUsers(string CID, string GroupID)
        {
            string[] TempCID = CID.Split(',');
            string strSql = string.Empty;
            // Split always returns at least one element, so only a blank CID takes the else
            // branch. That branch removes every member of the group.
            if (!CID.Trim().Equals("") && TempCID.Length > 0)
            {
                // #Temp1 keeps only the listed ids found in System_Users. Members outside #Temp1
                // are deleted, and the left join with L.ID Is Null inserts only new members. If no
                // token is an integer, FormatIdList gives NULL, #Temp1 stays empty and every
                // member is deleted.
                strSql += @"Declare @GroupID bigint 
Set @GroupID=@GroupIDValue 
Create Table #Temp1(
ID bigint
)
Insert Into #Temp1
Select UserID From System_Users 
Where  UserID IN(" + FormatIdList(CID) + @")
Delete System_GroupList 
Where GroupID=@GroupID 
And ContactID Not IN(
	Select ID From #Temp1
)

Insert Into System_GroupList(GroupID,ContactID)
Select @GroupID,A.ID From #Temp1 A
Left Join System_GroupList L On L.GroupID=@GroupID And A.ID=L.ContactID
Where L.ID Is Null

Select Count(ContactID) As GroupNum From System_GroupList Where GroupID=@GroupID
Drop Table #Temp1

";
            }
            else
            {
                strSql += "Declare @GroupID bigint \nSet @GroupID=@GroupIDValue \nDelete System_GroupList Where  GroupID=@GroupID \n" +
                            "Select Count(ContactID) As GroupNum From System_GroupList Where GroupID=@GroupID\n\n";
            }

            ParameterList myPra = new ParameterList();
            myPra.addParameter("@GroupIDValue", System.Data.SqlDbType.BigInt, 0, GroupID);

            DataTable dtbl = new DataTable();
            COSystemLib.DataSource.Query(strSql, myPra, dtbl);
            // The closing Select is the batch's only query, so row 0, column 0 is GroupNum after
            // the changes.
            return PublicFuction.CNullToInt64(dtbl.Rows[0][0]);

        }

        /// <summary>
        /// Follows the same steps as SetGroupAgentUsers, except that ids are checked against
        /// Office_Contact.ID instead of System_Users.UserID.
        /// </summary>
        public long SetGroupAgent(string CID, string GroupID)
        {
            string[] TempCID = CID.Split(',');
            string strSql = string.Empty;
            if (!CID.Trim().Equals("") && TempCID.Length > 0)
            {
                strSql += @"Declare @GroupID bigint 
Set @GroupID=@GroupIDValue 
Create Table #Temp1(
ID bigint
)
Insert Into #Temp1
Select ID From Office_Contact 
Where  ID IN(" + FormatIdList(CID) + @")
Delete System_GroupList 
Where GroupID=@GroupID 
And ContactID Not IN(
	Select ID From #Temp1
)

Insert Into System_GroupList(GroupID,ContactID)
Select @GroupID,A.ID From #Temp1 A
Left Join System_GroupList L On L.GroupID=@GroupID And A.ID=L.ContactID
Where L.ID Is Null

Select Count(ContactID) As GroupNum From System_GroupList Where GroupID=@GroupID
Drop Table #Temp1

";
            }
            else
            {
                strSql += "Declare @GroupID bigint \nSet @GroupID=@GroupIDValue \nDelete System_GroupList Where  GroupID=@GroupID \n" +
                            "Select Count(ContactID) As GroupNum From System_GroupList Where GroupID=@GroupID\n\n";
            }

            ParameterList myPra = new ParameterList();
            myPra.addParameter("@GroupIDValue", System.Data.SqlDbType.BigInt, 0, GroupID);

            DataTable dtbl = new DataTable();
            COSystemLib.DataSource.Query(strSql, myPra, dtbl);
            return PublicFuction.CNullToInt64(dtbl.Rows[0][0]);

        }
        #endregion

        #region 删除方法
        /// <summary>
        /// 删除群组记录。
        /// </summary>
        /// <param name="CID">群组ID组合表达式</param>
        public int Delete(string CID)
        {
            // Member rows are removed before their groups. Both statements repeat the CreateUserID
            // filter, so listed ids of groups owned by another user are left untouched in both
            // tables.
            string strQuery = @" Delete System_GroupList Where GroupID In (
 Select ID From System_Group Where ID IN(" + FormatIdList(CID) + @") And CreateUserID IN(@UserID) 
) 
Delete System_Group Where ID IN(" + FormatIdList(CID) + @") And CreateUserID IN(@UserID) 

";

            ParameterList myPra = new ParameterList();
            myPra.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, System.Web.HttpContext.Current.Session["UserID"].ToString());

            return DataSource.Execute(strQuery, myPra).Code;
        }
        #endregion

        #region 修改方法
        /// <summary>
        /// 修改群组记录。
        /// </summary>
        /// <returns>影响行数</returns>
        public int update(string GroupName, string TableName, string IsPublic, string ID)
        {
            // Values are queued on the inherited Parameters list, and the row is chosen by a
            // condition. ID is converted to a long first, so the condition text can only contain a
            // number.
            this.Parameters.addParameter("@Name", GroupName);
            this.Parameters.addParameter("@TableName", TableName);
            this.Parameters.addParameter("@IsPublic", IsPublic);
            this.Parameters.addConditions("AND", "ID=" + PublicFuction.CNullToInt64(ID));
            return this.submit(OperatorType.Update, LoggerType.Save);
        }

        #endregion

        #region 增加方法
        /// <summary>
        /// 增加群组
        /// </summary>
        /// <param name="GroupName">群组名称</param>
        /// <returns>增加的结果</returns>
        public int add(string GroupName, string TableName, string IsPublic)
        {
            // CreateUserID comes from the session and CreateDate is the current time to the
            // minute; callers do not supply either.
            this.Parameters.addParameter("@Name", GroupName);
            this.Parameters.addParameter("@TableName", TableName);
            this.Parameters.addParameter("@IsPublic", IsPublic);
            this.Parameters.addParameter("@CreateUserID", System.Web.HttpContext.Current.Session["UserID"].ToString());
            this.Parameters.addParameter("@CreateDate", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm"));
            int intCode = this.submit(OperatorType.Add, LoggerType.Save);
            // A positive submit code counts as success, and the method then returns the first cell
            // of the inherited Datatable as an int instead of the code. A non-positive code is
            // returned unchanged.
            if (intCode > 0)
            {
                return PublicFuction.CNullToInt(this.Datatable.Rows[0][0]);
            }
            else
            {
                return intCode;
            }
        }
        #endregion

        /// <summary>
        /// Rebuilds a comma list as integers only: each token is trimmed and non-numeric ones are
        /// dropped. When nothing is left it returns the literal NULL, so IN(NULL) stays valid and
        /// matches no row. Example: " 5, x,7" gives "5,7"; null or "" gives "NULL".
        /// </summary>
        private static string FormatIdList(string ids)
        {
            StringBuilder sb = new StringBuilder();
            foreach (string part in (ids ?? "").Split(','))
            {
                long value;
                if (long.TryParse(part.Trim(), out value))
                    sb.Append(sb.Length > 0 ? "," : "").Append(value);
            }
            return sb.Length > 0 ? sb.ToString() : "NULL";
        }
    }
}
