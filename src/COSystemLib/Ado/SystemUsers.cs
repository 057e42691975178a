/*
 * Exposes the logged-in user's ID taken from the ASP.NET session.
 */
using System.Web;
using COSystemLib.Base;

namespace COSystemLib.Ado
{
    /// <summary>
    /// 系统用户
    /// </summary>
    public class SystemUsers
    {
        /// <summary>
        /// 当前登录用户（Session["UserID"]），未登录为 0
        /// </summary>
        public static long UserID
        {
            get
            {
                if (HttpContext.Current == null || HttpContext.Current.Session == null)
                    return 0;
                // A missing or non-numeric session value also yields 0 through CNullToInt64.
                return PublicFuction.CNullToInt64(HttpContext.Current.Session["UserID"]);
            }
        }
    }
}
