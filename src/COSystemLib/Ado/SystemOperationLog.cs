/*
 * Writes one operation-log row for the current user, stamped with the server's time.
 */
using System.Data;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 系统操作日志
    /// </summary>
    public class SystemOperationLog : BusinessBase
    {
        public SystemOperationLog()
            : base("System_OperationLog")
        {
        }

        public ReturnCode add(string content)
        {
            ParameterList pl = new ParameterList();
            // UserID comes from the session through SystemUsers.UserID, so outside a web request
            // the row is logged with user 0.
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, SystemUsers.UserID);
            pl.addParameter("@Content", SqlDbType.NVarChar, 4000, content);
            return DataSource.Execute("Insert Into System_OperationLog(UserID,[Content],CreateDate) Values(@UserID,@Content,GetDate())", pl);
        }
    }
}
