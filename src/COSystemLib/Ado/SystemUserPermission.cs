/*
 * Builds a comma-separated list of the department IDs a user is granted in
 * System_UserDepartmentRight.
 */
using System.Data;
using System.Text;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 用户权限
    /// </summary>
    public class SystemUserPermission : BusinessBase
    {
        public SystemUserPermission()
            : base("System_UserDepartmentRight")
        {
        }

        /// <summary>
        /// 用户有权查看的部门ID，逗号分隔
        /// </summary>
        public string getDocDepartmentsID(string userId)
        {
            Base.ParameterList pl = new Base.ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, userId);
            DataTable dt = new DataTable();
            DataSource.Query("Select DepartmentID From System_UserDepartmentRight Where UserID=@UserID Order By DepartmentID", pl, dt);
            StringBuilder sb = new StringBuilder();
            foreach (DataRow dr in dt.Rows)
            {
                // A separator goes before every ID except the first, so rows 3, 7 and 12 give
                // "3,7,12", and no rows give an empty string.
                sb.Append(sb.Length > 0 ? "," : "").Append(dr[0]);
            }
            return sb.ToString();
        }
    }
}
