/*
 * Marks push messages as read for one user and one record of one business kind.
 */
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 移动端推送消息
    /// </summary>
    public class SystemMobileMsgPush : BusinessBase
    {
        public SystemMobileMsgPush()
            : base("System_MobileMsgPush")
        {
        }

        /// <summary>
        /// 将某业务（kind）的某条记录推送给用户的消息设为已读
        /// </summary>
        public ReturnCode SetPushMsgRead(int kind, long id, long userId)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@Kind", System.Data.SqlDbType.Int, 0, kind);
            pl.addParameter("@WorkID", System.Data.SqlDbType.BigInt, 0, id);
            pl.addParameter("@UserID", System.Data.SqlDbType.BigInt, 0, userId);
            // Only rows not yet read (IsRead null or 0) change. A repeated call therefore leaves
            // ReadTime as it was and returns Code 0 rows affected.
            return DataSource.Execute("Update System_MobileMsgPush Set IsRead=1,ReadTime=GetDate() Where Kind=@Kind And WorkID=@WorkID And UserID=@UserID And IsNull(IsRead,0)=0", pl);
        }
    }
}
