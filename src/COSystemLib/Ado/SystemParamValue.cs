/*
 * Reads a single value from System_ParamValue by type ID and value ID, with an overload that
 * substitutes a numeric default.
 */
using System.Data;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 系统参数值（System_ParamValue）
    /// </summary>
    public class SystemParamValue : BusinessBase
    {
        public SystemParamValue()
            : base("System_ParamValue")
        {
        }

        /// <summary>
        /// 取参数值，无此参数时返回空串
        /// </summary>
        public string getParamValue(string typeId, string valueId)
        {
            ParameterList pl = new ParameterList();
            pl.addParameter("@ParamTypeID", SqlDbType.VarChar, 50, typeId);
            pl.addParameter("@ParamValueID", SqlDbType.VarChar, 50, valueId);
            DataTable dt = new DataTable();
            DataSource.Query("Select ParamValue From System_ParamValue Where ParamTypeID=@ParamTypeID And ParamValueID=@ParamValueID", pl, dt);
            // A stored NULL also gives an empty string through CNullToStr, so it cannot be told
            // apart from a missing row.
            return dt.Rows.Count > 0 ? PublicFuction.CNullToStr(dt.Rows[0][0]) : "";
        }

        /// <summary>
        /// 取参数值，无此参数时返回默认值
        /// </summary>
        public string getParamValue(string typeId, string valueId, int defaultValue)
        {
            string value = getParamValue(typeId, valueId);
            // An empty stored value also falls back to the default; for example, '' with default
            // 30 returns "30".
            return value.Length > 0 ? value : defaultValue.ToString();
        }
    }
}
