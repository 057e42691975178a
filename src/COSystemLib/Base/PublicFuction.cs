/*
 * Converts database values to strings, numbers and dates without failing on null; null and DBNull
 * map to an empty string, 0 or DateTime.MinValue. It also turns comma-separated lists into SQL IN
 * contents and writes an alert script into the current response.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Web;

namespace COSystemLib.Base
{
    /// <summary>
    /// 公共转换函数
    /// </summary>
    public class PublicFuction
    {
        /// <summary>
        /// 字符串转为 SQL 字符串（单引号加倍）
        /// </summary>
        public static string CStrToSqlStr(object value)
        {
            return CNullToStr(value).Replace("'", "''");
        }

        public static int CNullToInt(object value)
        {
            return (int)CNullToInt64(value);
        }

        public static long CNullToInt64(object value)
        {
            if (value == null || value == DBNull.Value)
                return 0;
            // Non-string IConvertible values go through Convert.ToInt64, which rounds doubles to
            // the nearest even number (2.5 gives 2). Strings instead go through decimal parsing,
            // which truncates ("2.9" gives 2).
            if (value is IConvertible && !(value is string))
                return Convert.ToInt64(value);
            decimal d;
            // Text is trimmed and parsed with the invariant culture and NumberStyles.Any, so "
            // 1,234.7 " gives 1234; text that cannot be parsed gives 0.
            if (decimal.TryParse(value.ToString().Trim(), NumberStyles.Any, CultureInfo.InvariantCulture, out d))
                return (long)d;
            return 0;
        }

        public static string CNullToStr(object value)
        {
            if (value == null || value == DBNull.Value)
                return "";
            return value.ToString();
        }

        public static DateTime CNullToDate(object value)
        {
            if (value is DateTime)
                return (DateTime)value;
            DateTime d;
            // TryParse uses the current culture; anything it cannot parse, including null, ends as
            // DateTime.MinValue.
            if (DateTime.TryParse(CNullToStr(value), out d))
                return d;
            return DateTime.MinValue;
        }

        public static string CDateToStr(DateTime value)
        {
            return value.ToString("yyyy-MM-dd HH:mm:ss");
        }

        /// <summary>
        /// 数字列表格式化为 IN 子句内容，无数字时返回空串
        /// </summary>
        public static string FormatIN(string value)
        {
            List<string> list = new List<string>();
            foreach (string item in CNullToStr(value).Split(','))
            {
                long id;
                // Each item is trimmed, stripped of single quotes and kept only if it is a whole
                // number, so "1, '2',x," becomes "1,2".
                if (long.TryParse(item.Trim().Trim('\''), out id))
                    list.Add(id.ToString());
            }
            return string.Join(",", list.ToArray());
        }

        /// <summary>
        /// 字符串列表格式化为 'a','b'
        /// </summary>
        public static string FormatStrIN(string value)
        {
            List<string> list = new List<string>();
            foreach (string item in CNullToStr(value).Split(','))
            {
                if (item.Trim().Length > 0)
                    list.Add("'" + CStrToSqlStr(item.Trim().Trim('\'')) + "'");
            }
            return string.Join(",", list.ToArray());
        }

        /// <summary>
        /// 向页面输出提示脚本
        /// </summary>
        public static void PopMsg(string msg)
        {
            if (HttpContext.Current == null)
                return;
            // Backslashes are escaped first so that the later escapes are not doubled; then quotes
            // are escaped and line breaks become \n, which fits a single-quoted JavaScript
            // literal.
            HttpContext.Current.Response.Write("<script language='javascript'>alert('"
                + CNullToStr(msg).Replace("\\", "\\\\").Replace("'", "\\'").Replace("\r", "").Replace("\n", "\\n") + "');</script>");
        }
    }
}
