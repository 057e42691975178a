/*
 * Maintains the contact book in Office_Contact. A row either points at a system user (IsInner 1),
 * whose details come from System_Users, or holds its own private details. Query(string) builds the
 * visibility-limited contact listing, and the keyword and department overload feeds it extra
 * filter text. Other queries search system users by phone with paging, list contacts for a group,
 * and read a user's mobile number. Writes go through the inherited Parameters and submit for add
 * and update, or through SQL built by hand for upInfo and Delete, and most methods read the
 * current user from the web session.
 */
using System;
using System.Linq;
using System.Text;
using System.Data;
using COSystemLib.Ado;
using COSystemLib;
using COSystemLib.Base;
using System.Collections;
using System.Web;

namespace AdministrationLib.Public
{
    public class Contact : COSystemLib.BusinessBase
    {
        public Contact()
            : base("Office_Contact")
        {
        }

        public DataTable Query(Hashtable ht)
        {
            DataTable dataTable = new DataTable();
            // The caller's Hashtable gains @UserID when it is missing, and every entry is then
            // converted by Hashtable2Pl and passed to Office_Contact_Search.
            if (ht["@UserID"] == null) ht.Add("@UserID", SystemUsers.UserID);

            ParameterList parameter = COSystemLib.Base.PublicFunction.Hashtable2Pl(ht);
            COSystemLib.DataSource.RunProc("Office_Contact_Search", parameter, dataTable);
            return dataTable;

        }
        /// <summary>
        /// Builds filter text for Query(string). Each column is matched through a CASE that picks
        /// the linked user's value for inner contacts and the row's own value otherwise, except
        /// UserName, which is read straight from the contact row.
        /// </summary>
        public DataTable Query(string departmentId, string keyword)
        {
            string condition = "";
            // A null keyword throws here, so callers pass an empty string to skip keyword
            // filtering.
            if (!keyword.Equals(""))
            {
                // Quotes are doubled because the keyword is spliced into SQL string literals. For
                // example, O'Neil becomes O''Neil inside Like ('%...%').
                keyword = keyword.Replace("'", "''");
                condition += @" And ( (Case When  A.IsInner=1 Then U.MobilePhone Else  A.MobilePhone End) Like ('%" + keyword + @"%') 
 Or (Case When  A.IsInner=1 Then U.OfficePhone Else  A.OfficePhone End) Like ('%" + keyword + @"%') 
 Or (Case When  A.IsInner=1 Then U.HomePhone Else  A.HomePhone End) Like ('%" + keyword + @"%') 
 Or (Case When  A.IsInner=1 Then U.OtherPhone Else  A.OtherPhone End)   Like ('%" + keyword + @"%') 
 Or (Case When  A.IsInner=1 Then U.MobileCutty Else '' End)   Like ('%" + keyword + @"%') 
 Or (Case When  A.IsInner=1 Then U.companyPhone Else '' End)   Like ('%" + keyword + @"%') 
 Or (Case When  A.IsInner=1 Then U.CompanyCutty Else '' End)   Like ('%" + keyword + @"%') 
 Or (Case When  A.IsInner=1 Then '' Else  A.Fax End)  Like ('%" + keyword + @"%') 
 Or  A.UserName LIKE  ('%" + keyword + @"%') 
 ) 
";
            }

            if (!string.IsNullOrEmpty(departmentId))
            {
                departmentId = departmentId.Replace("'", "''");
                // The department's own ID and a trailing bar are appended to AncestorID, and the
                // pattern looks for departmentId enclosed in bars anywhere in that text, so
                // departments whose AncestorID contains it also match. The clause refers to alias
                // UT, so it is only valid inside Query(string).
                condition += " \n And Exists (Select 1 From System_Department SD WITH(NOLOCK)  Where  SD.AncestorID+Convert(varchar(20),SD.DepartmentID)+'|' Like '%|" + departmentId + "|%' And UT.DepartmentID=SD.DepartmentID )\n";

            }

            return Query(condition);
        }

        /// <summary>
        /// The caller's Condition is appended after the visibility filter, so it must start with
        /// And and may only use aliases defined in this query, such as A, U, UT and DD.
        /// </summary>
        public DataTable Query(string Condition)
        {

            // The UT join matches only when IsInner is 1, so private contacts get null U and DD
            // columns and fall back to their own fields through each CASE. Union in UT removes
            // only exact duplicates, so an inner contact appears once for each distinct department
            // and business pair of its user.
            string strSQL = @"Select A.ID,U.UserID,U.DepartmentID,U.Depict,U.Business, A.CreateUserID,A.IsInner,A.IsPublic,A.Appellation,A.Company,A.Address,A.Zip,A.Fax,A.HttpAddress,A.Remark,U.PhotoID,U.EmployeePicPath,Case 
 When A.IsInner=1 Then S.ParamValueName 
 When IsNull(A.IsInner,0)<>1 And A.Sex=0 Then '男' 
 When IsNull(A.IsInner,0)<>1 And A.Sex=1  Then '女' 
 End As SexName ,Case 
 When A.IsInner=1 Then '公司' 
 Else '私人' 
 End As InnerName, Case When A.IsInner=1 Then U.UserName Else A.UserName End As UserName, 
 Case When A.IsInner=1 Then DD.DepartmentName Else A.Department End As Department, 
 Case When A.IsInner=1 Then DD.AncestorName Else A.Department End As AncestorName, 
 Case When A.IsInner=1 Then f.paramvalueName Else A.Jobs End As Jobs, 
 Case When A.IsInner=1 Then U.OfficePhone Else A.OfficePhone End As OfficePhone, 
 Case When A.IsInner=1 Then U.HomePhone Else A.HomePhone End As HomePhone, 
 Case When A.IsInner=1 Then U.MobilePhone Else A.MobilePhone End As MobilePhone, 
 Case When A.IsInner=1 Then U.MobileCutty Else A.MobileCutty End As MobileCutty, 
 Case When A.IsInner=1 Then U.CompanyPhone Else '' End As CompanyPhone, 
 Case When A.IsInner=1 Then U.CompanyCutty Else '' End As CompanyCutty, 
 Case When A.IsInner=1 Then U.OtherPhone Else A.OtherPhone End As OtherPhone, 
 Case When A.IsInner=1 Then U.Email Else A.Email End As Email, 
 Case When A.IsInner=1 Then U.NowPlaceAddress Else A.Address End As NowPlaceAddress, 
 Case When A.IsInner=1 Then U.NowPlaceAddressCode Else A.Zip End As NowPlaceAddressCode, 
 Case When A.IsInner=1 Then U.CertificateName Else '' End As CertificateName, 
 Case When A.IsInner=1 Then h.paramvalueName Else '' End As GradeLevelName 
 From Office_Contact A WITH(NOLOCK)  
 Left Join ( 
	Select A.UserID,A.DepartmentID,A.Business
		From System_Users A WITH(NOLOCK) 
	Union 
	Select A.UserID,A.DepartmentID,A.BusinessID Business
		From System_UserDepartment A WITH(NOLOCK) 
 ) UT On A.IsInner=1 And A.CreateUserID=UT.UserID  
 LEFT Join System_Users U  WITH(NOLOCK) On UT.UserID=U.UserID
 Left Join System_Department DD  WITH(NOLOCK) On UT.DepartmentID=DD.DepartmentID 
 left join system_paramvalue S  WITH(NOLOCK) on U.Sex = S.paramvalueID and S.paramtypeid = 6 
 left join system_paramvalue b  WITH(NOLOCK) on U.post = b.paramvalue and b.paramtypeid = 30 
 left join system_paramvalue d  WITH(NOLOCK) on U.isDifficulty = d.paramvalue and d.paramtypeid = 31 
 left join system_paramvalue f  WITH(NOLOCK) on UT.Business = f.paramvalue and f.paramtypeid = '10400501' 
 left join system_paramvalue g  WITH(NOLOCK) on U.SalaryLevel = g.paramvalue and g.paramtypeid = '27' 
 left join system_paramvalue h  WITH(NOLOCK) on U.GradeLevel = h.paramvalue and h.paramtypeid = '1040051170' 
 Where 
 Exists(
 Select 1 From ( Select ID From Office_Contact  WITH(NOLOCK)  Where Exists(
     Select 1 From System_Users AA  WITH(NOLOCK)  Where 1=1 And AA.IsDifficulty IN(-1,1,2) ";
            string sDepartmentsID;
            // The system parameter chooses how the creators of public contacts are limited. Mode 1
            // limits them to the departments returned for the session user. Mode 2 limits them to
            // the current user's System_UserDepartmentRight rows, but only when the session holds
            // ManageDepartmentsID. Any other value limits them to departments with Status 1.
            string rangeMode = new SystemParamValue().getParamValue("10109015", "1");
            switch (rangeMode)
            {
                case "1":
                    sDepartmentsID = new SystemUserPermission().getDocDepartmentsID(System.Web.HttpContext.Current.Session["UserID"].ToString());
                    // When the department list is blank, or FormatIN yields nothing, no department
                    // filter is added at all, not even the Status check of the default branch.
                    if (sDepartmentsID.Trim().Length > 0)
                        if (!(COSystemLib.Base.PublicFuction.FormatIN(sDepartmentsID).Equals(string.Empty)))//是否有权限
                            strSQL += "  And AA.DepartmentID IN(" + COSystemLib.Base.PublicFuction.FormatIN(sDepartmentsID) + ") \n";
                    break;
                case "2":
                    // Without a non-blank ManageDepartmentsID in the session, mode 2 also adds no
                    // department filter.
                    if (System.Web.HttpContext.Current.Session["ManageDepartmentsID"] != null)
                        if (System.Web.HttpContext.Current.Session["ManageDepartmentsID"].ToString().Trim().Length > 0)
                            strSQL += "  And Exists(Select 1 From System_UserDepartmentRight DR  WITH(NOLOCK) Where DR.UserID=" + SystemUsers.UserID + " And  AA.DepartmentID=DR.DepartmentID ) \n";
                    break;

                default:
                    strSQL += "  And Exists (Select 1 From System_Department DR  WITH(NOLOCK) Where DR.Status=1 And AA.DepartmentID=DR.DepartmentID ) \n";
                    break;
            }
            // This closes the public-contact branch and adds, through Union, every contact the
            // current user created with a UserName other than admin. The outer Exists keeps each
            // contact whose ID is in that combined set.
            strSQL += " And CreateUserID=AA.UserID   ) And IsPublic=1 \n  Union \n  Select ID From Office_Contact  WITH(NOLOCK) Where CreateUserID =" + SystemUsers.UserID + @" and UserName<>'admin'    
 ) A1 Where A.ID=A1.ID )
";
            if (Condition != null)
            {
                strSQL += Condition;
            }
            // Missing sort keys are replaced by large values so that nulls sort last. The order is
            // department, then post, business, salary level, user order and work date.
            strSQL += "  Order By IsNull(DD.OrderStr,'99999999'),IsNull(b.orderId,999999),IsNull(f.OrderID,999999),IsNull(g.OrderID,999999),IsNull(U.OrderID,999999),IsNull(U.workDate,'9999-01-01') ";

            DataTable dataTable = new DataTable();
            // No parameter list is passed because every value is already written into the SQL
            // text.
            COSystemLib.DataSource.Query(strSQL, null, dataTable);
            return dataTable;
        }


        public DataTable Query(string Condition, int PageSize, int CurrentPage, out int Total)
        {
            Total = 0;
            // Wrapping in % turns the search into a substring match. Dashes are removed from the
            // stored numbers only, so search text such as 123-45 matches nothing; digits alone are
            // needed.
            Condition = "%" + Condition + "%";
            // CurrentPage is zero-based: with PageSize 20 and CurrentPage 2, the batch returns
            // RowIndex 41 through 60. The page comes back as the first result set and the total
            // match count as the second.
            string strSQL = @"
Select 
    ROW_NUMBER() over(Order By IsNull(b.OrderStr,'99999999'),IsNull(f.OrderID,999999),IsNull(a.OrderID,999999),IsNull(a.workDate,'9999-01-01')) RowIndex,
    a.*,
b.AncestorName,
0 as CreateUserID,
f.paramvalueName as Jobs,
f.paramvalueName as BusinessName
             into #TempResult
             from System_Users a with(nolock) 
             inner join System_Department b with(nolock) on a.DepartmentID=b.DepartmentID 
             left join system_paramvalue f with(nolock) on a.Business = f.paramvalue and f.paramtypeid = '10400501'
             where a.IsDifficulty IN(-1,1,2)  
             and ((Replace(a.MobilePhone,'-','') Like @Phone) Or (Replace(a.OfficePhone,'-','') Like @Phone) 
             Or (Replace(a.HomePhone,'-','')  Like @Phone) Or (Replace(a.OtherPhone,'-','') Like @Phone)
             Or (Replace(a.MobileCutty,'-','') Like @Phone) )
             select * from #TempResult where RowIndex between @PageSize*@CurrentPage+1 and @PageSize*(@CurrentPage+1) 
             select COUNT(*) from #TempResult 
             drop table #TempResult ";
            COSystemLib.Base.ParameterList paramList = new COSystemLib.Base.ParameterList();
            paramList.addParameter("@PageSize", System.Data.SqlDbType.Int, 0, PageSize);
            paramList.addParameter("@CurrentPage", System.Data.SqlDbType.Int, 0, CurrentPage);
            paramList.addParameter("@Phone", System.Data.SqlDbType.VarChar, 100, Condition);

            DataSet dataSet = new DataSet();
            COSystemLib.DataSource.QueryDataSet(strSQL, paramList, dataSet);
            // COUNT(*) without Group By always returns exactly one row, so Rows[0] exists whenever
            // the batch succeeds.
            if (dataSet.Tables[1] != null)
            {
                Total = COSystemLib.Base.PublicFuction.CNullToInt(dataSet.Tables[1].Rows[0][0]);
            }
            return dataSet.Tables[0];
        }

        /// <summary>
        /// 根据群组查询邮箱
        /// </summary>
        /// <param name="GroupID"></param>
        /// <returns></returns>
        public DataTable GroupQuery(string GroupID)
        {
            long groupID;
            // TryParse sets groupID to 0 when GroupID is not a number, so the join then looks for
            // group 0.
            long.TryParse(GroupID, out groupID);
            // All contacts the session user created, plus all public contacts, are returned.
            // IsGroup is 1 for those listed in the group, so callers can show membership rather
            // than filter by it.
            string strSQL = @"Select A.*,Case 
 When A.Sex=0 Then '男' 
 When A.Sex=1 Then '女' 
 Else '' 
 End As SexName ,Case 
 When A.IsInner=1 Then '公司' 
 Else '私人' 
 End As InnerName, 
 Case When L.ContactID Is Not Null then 1 
 Else 0 End As IsGroup 
 From Office_Contact A WITH(NOLOCK)  
 Left Join System_GroupList L  WITH(NOLOCK) 
 On A.ID=L.ContactID And L.GroupID=" + groupID + @" 
 Where 
(
 A.CreateUserID IN(" + HttpContext.Current.Session["UserID"].ToString() + @") 
 Or 
 A.IsPublic='1'  
 ) 
";
            DataTable dataTable = new DataTable();
            COSystemLib.DataSource.Query(strSQL, null, dataTable);
            return dataTable;
        }

        public long Delete(string CID)
        {
            string strSQL;
            DataTable dataTable = new DataTable();
            // IDs are split on commas, trimmed of spaces and quotes, and kept only if they parse
            // as long. For example, "'3', x, 7" becomes "3,7". If nothing survives, the IN list is
            // empty, the batch fails, and -100 is returned.
            string safeCID = string.Join(",", (CID ?? "").Split(',').Select(s => s.Trim().Trim('\'')).Where(s => { long n; return long.TryParse(s, out n); }));

            // Group links are removed before the contacts are deleted, and the count is taken in
            // between. Every statement touches only private contacts (IsInner not 1) created by
            // the session user.
            strSQL = @"Delete System_GroupList 
Where ContactID IN( 
	Select ID From Office_Contact 
		Where IsNull(IsInner,0)<>1 And CreateUserID=" + HttpContext.Current.Session["UserID"].ToString() + @" 
		And ID IN(" + safeCID + @")
) 
	Select Count(ID) As DelNumber From Office_Contact 
		Where IsNull(IsInner,0)<>1 And CreateUserID=" + HttpContext.Current.Session["UserID"].ToString() + @" 
		And ID IN(" + safeCID + @")
Delete Office_Contact 
 Where ID IN( 
	Select ID From Office_Contact 
		Where IsNull(IsInner,0)<>1 And CreateUserID=" + HttpContext.Current.Session["UserID"].ToString() + @" 
		And ID IN(" + safeCID + @")
) 

";

            try
            {
              
                COSystemLib.DataSource.Query(strSQL, null, dataTable);
                // The result is the count from the middle Select, which is the only statement in
                // the batch that returns rows.
                return COSystemLib.Base.PublicFuction.CNullToInt64(dataTable.Rows[0][0]);
            }
            catch
            {
                return -100;
            }
        }

        public int add(string UserName
            , string Sex
            , string Appellation
            , string Jobs
            , string Department
            , string MobilePhone
            , string MobileCutty
            , string OfficePhone
            , string HomePhone
            , string OtherPhone
            , string Fax
            , string Email
            , string Company
            , string Address
            , string Zip
            , string HttpAddress
            , string Remark
            , string IsPublic
            )
        {
            // The result is the code returned by submit for an Add. The contact is owned by the
            // session user and is always private, since IsInner is fixed at 0.
            this.Parameters.addParameter("@UserName", UserName);
            this.Parameters.addParameter("@Sex", Sex);
            this.Parameters.addParameter("@Appellation", Appellation);
            this.Parameters.addParameter("@Jobs", Jobs);
            this.Parameters.addParameter("@Department", Department);
            this.Parameters.addParameter("@MobilePhone", MobilePhone);
            this.Parameters.addParameter("@MobileCutty", MobileCutty);
            this.Parameters.addParameter("@OfficePhone", OfficePhone);
            this.Parameters.addParameter("@HomePhone", HomePhone);
            this.Parameters.addParameter("@OtherPhone", OtherPhone);
            this.Parameters.addParameter("@Fax", Fax);
            this.Parameters.addParameter("@Email", Email);
            this.Parameters.addParameter("@Company", Company);
            this.Parameters.addParameter("@Address", Address);
            this.Parameters.addParameter("@Zip", Zip);
            this.Parameters.addParameter("@HttpAddress", HttpAddress);
            this.Parameters.addParameter("@Remark", Remark);
            this.Parameters.addParameter("@IsPublic", IsPublic);
            this.Parameters.addParameter("@IsInner", "0");
            this.Parameters.addParameter("@CreateUserID", HttpContext.Current.Session["UserID"].ToString());
            // CreateDate is sent as text formatted by the current culture, not as a DateTime
            // value.
            this.Parameters.addParameter("@CreateDate", DateTime.Now.ToString());
            return this.submit(OperatorType.Add, LoggerType.ADD);
        }

        /// <returns>errorcode code</returns>
        public int upInfo(Hashtable ht,string ID)
        {
            // Each key becomes a bracketed column name with ] doubled. Each value becomes a quoted
            // literal, or Null when it is blank or whitespace. For example, Fax "" and Zip "1'0"
            // give [Fax]=Null and [Zip]='1''0'. A null value throws on ToString.
            StringBuilder sb = new StringBuilder();
            string command = "Update Office_Contact Set ";
            IDictionaryEnumerator myEnu = ht.GetEnumerator();
            while (myEnu.MoveNext())
            {
                sb.Append("\n [" + myEnu.Key.ToString().Replace("]", "]]") + "]=");
                if (!myEnu.Value.ToString().Trim().Equals(""))
                {
                    sb.Append("'" + myEnu.Value.ToString().Replace("'", "''") + "',");
                }
                else
                {
                    sb.Append("Null,");
                }
            }

            // An empty Hashtable gives no Set list and returns -100 without touching the database.
            // Otherwise the trailing comma is cut off.
            if (!sb.ToString().Equals(""))
            {
                long contactID;
                // An ID that is not a number becomes 0, so the update then targets Where ID=0.
                long.TryParse(ID, out contactID);
                command = command + sb.ToString().Substring(0, sb.ToString().Length - 1) + " \n Where ID=" + contactID;
            }
            else
            {
                return -100;
            }
            // The result is the Code of the execution result.
            return COSystemLib.DataSource.Execute(command, null).Code;
        }

        public int update(
            string UserName
            , string Sex
            , string Appellation
            , string Jobs
            , string Department
            , string MobilePhone
            , string OfficePhone
            , string HomePhone
            , string OtherPhone
            , string Fax
            , string Email
            , string Company
            , string Address
            , string Zip
            , string HttpAddress
            , string Remark
            , string IsPublic
            ,string ID)
        {
            this.Parameters.addParameter("@UserName", UserName);
            // Sex through Email are added only when they are not null. UserName and Address onward
            // are always added, so a null there is still passed as a parameter.
            if (!(Sex == null)) this.Parameters.addParameter("@Sex", Sex);
            if (!(Appellation == null)) this.Parameters.addParameter("@Appellation", Appellation);
            if (!(Jobs == null)) this.Parameters.addParameter("@Jobs", Jobs);
            if (!(Department == null)) this.Parameters.addParameter("@Department", Department);
            if (!(MobilePhone == null)) this.Parameters.addParameter("@MobilePhone", MobilePhone);
            if (!(OfficePhone == null)) this.Parameters.addParameter("@OfficePhone", OfficePhone);
            if (!(HomePhone == null)) this.Parameters.addParameter("@HomePhone", HomePhone);
            if (!(OtherPhone == null)) this.Parameters.addParameter("@OtherPhone", OtherPhone);
            if (!(Fax == null)) this.Parameters.addParameter("@Fax", Fax);
            if (!(Email == null)) this.Parameters.addParameter("@Email", Email);
            // An empty or null Company is always sent as a null parameter.
            if (!(Company == null) && !Company.Equals(""))
            {
                this.Parameters.addParameter("@Company", Company);
            }
            else
            {
                this.Parameters.addParameter("@Company", null);
            }
            this.Parameters.addParameter("@Address", Address);
            this.Parameters.addParameter("@Zip", Zip);
            this.Parameters.addParameter("@HttpAddress", HttpAddress);
            this.Parameters.addParameter("@Remark", Remark);
            this.Parameters.addParameter("@IsPublic", IsPublic);
            long contactID;
            long.TryParse(ID, out contactID);
            // The row is chosen by the parsed ID, which is 0 when ID is not a number.
            this.Parameters.addConditions("AND", "ID=" + contactID);
            return this.submit(OperatorType.Update, LoggerType.ADD);
        }

        public String GetMobilePhone(String account)
        {
            // The MobilePhone of an inner contact row takes priority over the System_Users value.
            // If a user has several inner contacts, only the first returned row is used.
            String sql = "select ISNULL(c.MobilePhone,u.MobilePhone)as MobilePhone  "
                         + " from System_Users u  WITH(NOLOCK) "
                         + " left join Office_Contact c  WITH(NOLOCK) on c.CreateUserID = u.UserID and c.IsInner=1 "
                        + "where u.Account=@Account";
            COSystemLib.Base.ParameterList paramList = new COSystemLib.Base.ParameterList();
            paramList.addParameter("@Account", System.Data.SqlDbType.VarChar, 100, account);
            DataTable dataTable = new DataTable();
            COSystemLib.DataSource.Query(sql, paramList, dataTable);
            string mobilePhone = "";
            if (dataTable != null && dataTable.Rows.Count > 0)
            {
                // Concatenating with an empty string turns DBNull into empty text. An unknown
                // account skips this block, so the result is an empty string.
                mobilePhone = dataTable.Rows[0]["MobilePhone"] + "";
                mobilePhone = FormatMobilePhone(mobilePhone);
            }
            return mobilePhone;
        }

        //格式手机号码：移除有多个号码情况，最多只取11位数
        private string FormatMobilePhone(string phoneNum)
        {
            // Only text longer than 11 characters is changed. Each separator in turn cuts the text
            // at its first occurrence, and anything still longer is cut to 11 characters. For
            // example, "12345678901/98765432109" becomes "12345678901", and a separator at the
            // start leaves an empty string.
            char[] cs = { '\\', '/', '-', '_', '-', '—', ',', ' ', '、', '，' };
            if (phoneNum.Length > 11)
            {
                phoneNum = phoneNum.Trim();
                int tag = 0;
                for (int i = 0; i < cs.Length; i++)
                {
                    tag = phoneNum.IndexOf(cs[i]);
                    if (tag > -1)
                        phoneNum = phoneNum.Substring(0, tag);
                }
                if (phoneNum.Length > 11)
                {
                    phoneNum = phoneNum.Substring(0, 11);
                }
            }
            return phoneNum;
        }


        /// <summary>
        /// 系统用户信息查询
        /// </summary>
        /// <param name="Condition"></param>
        /// <returns></returns>
        public DataTable QuerySystemUsers(string Condition)
        {
            // Lists system users under the column aliases that Query(string) gives inner contacts,
            // with InnerName fixed. A user appears once for each distinct department and business
            // pair in UT. Condition is appended after Where 1=1, so it must start with And.
            System.Text.StringBuilder strSQL = new System.Text.StringBuilder();
            strSQL.AppendLine(" Select U.UserID,U.DepartmentID,U.Business,U.PhotoID,U.EmployeePicPath,S.ParamValueName SexName,'公司' InnerName,");
            strSQL.AppendLine("U.UserName,DD.DepartmentName Department,DD.AncestorName AncestorName,f.paramvalueName Jobs,U.OfficePhone OfficePhone,");
            strSQL.AppendLine("U.HomePhone HomePhone,U.MobilePhone MobilePhone,U.MobileCutty MobileCutty,U.CompanyPhone CompanyPhone,U.CompanyCutty CompanyCutty,");
            strSQL.AppendLine("U.OtherPhone OtherPhone,U.Email Email,U.NowPlaceAddress NowPlaceAddress,U.NowPlaceAddressCode NowPlaceAddressCode,U.CertificateName,U.Depict,h.paramvalueName GradeLevelName");
            strSQL.AppendLine(" From System_Users U  WITH(NOLOCK) ");
            strSQL.AppendLine(" Left Join ( ");
            strSQL.AppendLine("     Select A.UserID,A.DepartmentID,A.Business From System_Users A  WITH(NOLOCK) ");  
            strSQL.AppendLine("     Union ");
            strSQL.AppendLine("     Select A.UserID,A.DepartmentID,A.BusinessID Business From System_UserDepartment A  WITH(NOLOCK) ");
            strSQL.AppendLine(" ) UT On UT.UserID=U.UserID ");
            strSQL.AppendLine(" Left Join System_Department DD  WITH(NOLOCK) On UT.DepartmentID=DD.DepartmentID ");
            strSQL.AppendLine(" left join system_paramvalue S  WITH(NOLOCK) on U.Sex = S.paramvalueID and S.paramtypeid = 6 ");
            strSQL.AppendLine(" left join system_paramvalue b  WITH(NOLOCK) on U.post = b.paramvalue and b.paramtypeid = 30 ");
            strSQL.AppendLine(" left join system_paramvalue d  WITH(NOLOCK) on U.isDifficulty = d.paramvalue and d.paramtypeid = 31 ");
            strSQL.AppendLine(" left join system_paramvalue f  WITH(NOLOCK) on UT.Business = f.paramvalue and f.paramtypeid = '10400501' ");
            strSQL.AppendLine(" left join system_paramvalue g  WITH(NOLOCK) on U.SalaryLevel = g.paramvalue and g.paramtypeid = '27' ");
            strSQL.AppendLine(" left join system_paramvalue h  WITH(NOLOCK) on U.GradeLevel = h.paramvalue and h.paramtypeid = '1040051170' ");
            strSQL.AppendLine(" Where 1=1 ");
            // A null Condition also passes this check, and AppendLine(null) then adds only a line
            // break.
            if (Condition != "")
            {
                strSQL.AppendLine(Condition);
            }
            DataTable dataTable = new DataTable();
            COSystemLib.DataSource.Query(strSQL.ToString(), null, dataTable);
            return dataTable;
        }





    }
}
