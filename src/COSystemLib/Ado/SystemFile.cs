/*
 * Reserves attachment numbers: in one transaction it takes the highest FileID in System_File or ID
 * already in System_FileID, adds one, records it in System_FileID with the current user, and reads
 * it back.
 */
using System.Data;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 系统附件
    /// </summary>
    public class SystemFile : BusinessBase
    {
        public SystemFile()
            : base("System_File")
        {
        }

        /// <summary>
        /// 取得一个未被使用的附件号（FileID）
        /// </summary>
        public long getFileId()
        {
            string sql = @"Begin Transaction 
Declare @FileID bigint 
Select @FileID=IsNull(Max(ID),0)+1 From (Select FileID As ID From System_File Union Select ID From System_FileID WITH(UPDLOCK,HOLDLOCK)) A 
Insert Into System_FileID(ID,UserID,CreateDate) Values(@FileID," + SystemUsers.UserID + @",GetDate()) 
Commit Transaction 
Select @FileID";
            DataTable dt = new DataTable();
            DataSource.Query(sql, null, dt);
            // With both tables empty IsNull turns the missing maximum into 0, so the first number
            // is 1; a missing result row gives 0.
            return dt.Rows.Count > 0 ? PublicFuction.CNullToInt64(dt.Rows[0][0]) : 0;
        }
    }
}
