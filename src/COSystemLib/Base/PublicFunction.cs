/*
 * Turns Hashtables of column/value pairs into parameter lists or an UPDATE statement, and copies a
 * procedure's first result row into a ReturnCode. Hashtable enumeration order is not fixed, so
 * parameters and SET items come out in no set order.
 */
using System.Collections;
using System.Data;
using System.Text;

namespace COSystemLib.Base
{
    /// <summary>
    /// 公共数据函数
    /// </summary>
    public class PublicFunction
    {
        /// <summary>
        /// 哈希表转参数列表（值经 CStrToSqlStr 转义）
        /// </summary>
        public static ParameterList Hashtable2Pl(Hashtable ht)
        {
            return ToParameterList(ht, true);
        }

        /// <summary>
        /// 哈希表转参数列表（值不转义）
        /// </summary>
        public static ParameterList Hashtable2PlNoTrans(Hashtable ht)
        {
            return ToParameterList(ht, false);
        }

        private static ParameterList ToParameterList(Hashtable ht, bool escape)
        {
            ParameterList pl = new ParameterList();
            IDictionaryEnumerator de = ht.GetEnumerator();
            while (de.MoveNext())
            {
                // Every entry becomes a VarChar(2000) parameter named by its key. With escape on,
                // single quotes in the value are doubled before binding.
                pl.addParameter(de.Key.ToString(), SqlDbType.VarChar, 2000, escape ? PublicFuction.CStrToSqlStr(de.Value) : PublicFuction.CNullToStr(de.Value));
            }
            return pl;
        }

        /// <summary>
        /// 根据哈希表生成按 ID 更新的 SQL
        /// </summary>
        public static string GetUpdateSql(Hashtable ht, string table, long id)
        {
            StringBuilder sb = new StringBuilder();
            IDictionaryEnumerator de = ht.GetEnumerator();
            while (de.MoveNext())
            {
                sb.Append("\n [" + de.Key.ToString().Replace("]", "]]") + "]=");
                // A blank or whitespace-only value is written as Null, so an empty string cannot
                // be stored this way; other values become quoted literals with their quotes
                // doubled.
                if (!PublicFuction.CNullToStr(de.Value).Trim().Equals(""))
                {
                    sb.Append("'" + PublicFuction.CStrToSqlStr(de.Value) + "',");
                }
                else
                {
                    sb.Append("Null,");
                }
            }
            if (sb.Length == 0)
                return "";
            // Substring drops the trailing comma. For example, {Name:"a'b", Memo:""} with id 5
            // gives "Update T Set [Name]='a''b', [Memo]=Null Where ID=5", in either item order; an
            // empty table gives "".
            return "Update " + table + " Set " + sb.ToString().Substring(0, sb.Length - 1) + " \n Where ID=" + id;
        }

        /// <summary>
        /// 存储过程返回的首行（Code, Summary）转为 ReturnCode
        /// </summary>
        public static ReturnCode Data2Code(DataTable dt, ref ReturnCode rc)
        {
            // The row is read only when there is at least one row and at least two columns;
            // otherwise rc comes back unchanged. The values are written into the object that was
            // passed in, and that same object is returned.
            if (dt != null && dt.Rows.Count > 0 && dt.Columns.Count > 1)
            {
                rc.Code = PublicFuction.CNullToInt(dt.Rows[0][0]);
                rc.Summary = PublicFuction.CNullToStr(dt.Rows[0][1]);
            }
            return rc;
        }
    }
}
