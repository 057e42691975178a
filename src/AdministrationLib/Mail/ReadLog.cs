/*
 * Lists the recipients of one mail with their read time, last read time and read count, optionally
 * limited to readers or to non-readers. Each row carries the user name and department, and rows
 * are ordered by department and then by user ranking values.
 */
using System.Data;
namespace AdministrationLib.Mail
{
    public class ReadLog : COSystemLib.BusinessBase
    {
        public ReadLog()
            : base("Office_MailUser")
        {
        }

        public DataTable Query(long ID, int Flag)
        {
            // The recipient rows are selected in a derived table, so the read filter chosen below
            // must be appended before that table is closed.
            string strSQL = @"Select A.UserID,A.MailID,A.ReadTime,A.LastReadTime,IsNull(A.ReadCount,0) ReadCount,U.UserName,D.DepartmentName,D.AncestorName From (
 Select Distinct UserID,MailID,ReadTime,LastReadTime,ReadCount From Office_MailUser   WITH(NOLOCK) Where  MailID=@ID  
";
            // Flag 1 keeps rows whose ReadCount is above zero, Flag 2 keeps rows whose ReadCount
            // is zero or null, and any other value keeps every recipient.
            switch (Flag)
            {
                case 1:
                    strSQL += " And ReadCount>0 ";
                    break;
                case 2:
                    strSQL += " And IsNull(ReadCount,0)=0 ";
                    break;
                default:
                    break;
            }

            // The inner join drops recipients with no System_Users row. The three parameter-value
            // joins only supply sort keys for the Order By.
            strSQL += @") A 
 Inner Join System_Users U WITH(NOLOCK) On  A.UserID =U.UserID 
 Left Join System_Department D WITH(NOLOCK) On U.DepartmentID =D.DepartmentID 
 left join system_paramvalue e  WITH(NOLOCK)  on U.post = e.paramvalue and e.paramtypeid = '30' 
 left join system_paramvalue f  WITH(NOLOCK) on U.Business = f.paramvalue and f.paramtypeid = '10400501' 
 left join system_paramvalue g  WITH(NOLOCK) on U.SalaryLevel = g.paramvalue and g.paramtypeid = '27' 
 Where 1=1 
";

            strSQL += " Order By D.OrderStr,e.orderId,f.OrderID,g.OrderID,U.OrderID,U.workDate,A.UserID \n";

            COSystemLib.Base.ParameterList parameter = new COSystemLib.Base.ParameterList();
            DataTable dataTable = new DataTable();
            parameter.addParameter("@ID", System.Data.SqlDbType.BigInt, 0, ID);
            COSystemLib.DataSource.Query(strSQL, parameter, dataTable);
            return dataTable;
        }
    }
}
