/*
 * Inserts, lists and soft-deletes rows of WF_StampManage. Add builds an INSERT from a hashtable.
 * Query hands filtering to the stored procedure Proc_StampManage_Query, which returns a total
 * count and the rows. Del marks rows with State=1 instead of removing them.
 */
using System;
using System.Data;
using System.Collections;
using System.Text;
using COSystemLib;
using COSystemLib.Ado;
using COSystemLib.Base;

namespace AdministrationLib.Stamp
{
    /// <summary>
    /// 印章管理业务处理Class。
    /// </summary>
    public class StampManage
    {
        public StampManage()
        {
        }

        #region 保存方法

        /// <summary>
        /// 添加印章
        /// </summary>
        public ReturnCode Add(Hashtable ht)
        {
            string strSql = string.Empty;
            StringBuilder sbKey = new StringBuilder();
            StringBuilder sbValue = new StringBuilder();
            IDictionaryEnumerator myEnumerator = ht.GetEnumerator();
            while (myEnumerator.MoveNext())
            {
                // Keys and values are appended in the same pass, so column and value positions
                // line up. Both go through CStrToSqlStr, and every value is written as a quoted
                // string.
                sbKey.Append("[" + PublicFuction.CStrToSqlStr(myEnumerator.Key.ToString()) + "],");
                sbValue.Append("'" + PublicFuction.CStrToSqlStr(myEnumerator.Value.ToString()) + "',");
            }
            // The hashtable needs at least one entry, because Substring removes a trailing comma
            // that only exists then.
            strSql = "Insert into WF_StampManage (" + sbKey.ToString().Substring(0, sbKey.ToString().Length - 1) + ") Values(" + sbValue.ToString().Substring(0, sbValue.ToString().Length - 1) + ")";
            return DataSource.Execute(strSql, null);
        }

        /// <summary>
        /// 查找数据
        /// </summary>
        /// <param name="totalCount">总记录数</param>
        public DataTable Query(Hashtable ht, out long totalCount)
        {
            DataSet ds = new DataSet();
            // The procedure's first result set holds one row whose first cell is the total count;
            // the second result set holds the rows returned.
            ParameterList pl = PublicFunction.Hashtable2PlNoTrans(ht);
            DataSource.RunProc("Proc_StampManage_Query", pl, ds);
            totalCount = PublicFuction.CNullToInt(ds.Tables[0].Rows[0][0]);
            return ds.Tables[1];
        }

        public ReturnCode Del(string ids)
        {
            // State becomes 1, and UpdateUserId and UpdateTime record who made the change and
            // when. The time uses the current culture's format. Ids go through FormatIdList, so a
            // list with no integers becomes IN(NULL) and updates nothing.
            string strSql = "update WF_StampManage set State=1,UpdateUserId=" + SystemUsers.UserID + ",UpdateTime='" + DateTime.Now.ToString() + "'" + " where ID in (" + FormatIdList(ids) + ")";
            return DataSource.Execute(strSql, null);//删除
        }
        #endregion

        /// <summary>
        /// Same rule as in Group: trimmed integer tokens are kept, and "NULL" is returned when none
        /// remain.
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
