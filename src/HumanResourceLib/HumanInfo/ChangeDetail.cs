/*
 * Looks up when an employee last changed department, using the HR change-detail table.
 */
using System;
using System.Data;
using COSystemLib;
using COSystemLib.Base;

namespace HumanResourceLib.HumanInfo
{
    /// <summary>
    /// 人事异动明细
    /// </summary>
    public class ChangeDetail : BusinessBase
    {
        public ChangeDetail()
            : base("HR_ChangeDetail")
        {
        }

        /// <summary>
        /// 员工最近一次部门调动的日期，无调动时为 DateTime.MinValue
        /// </summary>
        public DateTime GetLastDepartmentChange(string userId)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@UserID", SqlDbType.BigInt, 0, userId);
            DataTable dt = new DataTable();
            // IsNull maps a missing department to 0 on both sides, so a move from none to
            // department 5 counts, but none to none does not. When nothing matches, Max still
            // returns one row holding NULL.
            DataSource.Query("Select Max(ChangeDate) From HR_ChangeDetail Where UserID=@UserID And IsNull(OldDepartmentID,0)<>IsNull(NewDepartmentID,0)", pl, dt);
            if (dt.Rows.Count > 0 && dt.Rows[0][0] != DBNull.Value)
                return PublicFuction.CNullToDate(dt.Rows[0][0]);
            return DateTime.MinValue;
        }
    }
}
