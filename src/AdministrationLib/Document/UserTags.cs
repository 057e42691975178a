/*
 * Saves and reads per-user document tags. Save sends the Hashtable entries and the session UserID
 * to the Office_Document_UserTagsSave procedure. QueryTags returns the session user's tag rows for
 * the given documents, with each tag's name and color taken from System_ParamValue.
 */
using System.Web;
using System.Data;
using System.Collections;
using COSystemLib;
using COSystemLib.Base;

namespace AdministrationLib.Document
{
    /// <summary>
    /// 标签类
    /// </summary>
    public class UserTags : BusinessBase
    {
        /// <summary>
        /// 初始化对象
        /// </summary>
        public UserTags()
            : base("Office_UserTags")
        { }

        /// <summary>
        /// 保存
        /// </summary>
        /// <param name="ht"></param>
        public ReturnCode Save(Hashtable ht)
        {
            ParameterList pl = new ParameterList();
            IDictionaryEnumerator e = ht.GetEnumerator();
            while (e.MoveNext())
            {
                // Keys must be parameter names of the save procedure. Values pass unchanged as
                // VarChar(8000).
                pl.addParameter(e.Key.ToString(), SqlDbType.VarChar, 8000, e.Value.ToString());
            }
            // Without a session UserID this throws, since nothing here catches it.
            pl.addParameter("@UserID", SqlDbType.VarChar, 20, HttpContext.Current.Session["UserID"].ToString());
            return DataSource.RunProc("Office_Document_UserTagsSave", pl);
        }

        public DataTable QueryTags(string DocumentID)
        {
            // Empty input becomes "-1"; null input throws on Length.
            DocumentID = DocumentID.Length > 0 ? PublicFuction.FormatIN(DocumentID) : "-1";
            string SqlString = @"Select A.*,P.ParamValueName TagName,P.ParamValue  TagColor From Office_UserTags A  
 Left Join System_ParamValue P ON P.ParamTypeID='10052005' And P.ParamValueID=A.TagID 
 Where A.UserID=" + (HttpContext.Current.Session["UserID"] != null ? HttpContext.Current.Session["UserID"].ToString() : "0") + @" And A.DocumentID IN(" + DocumentID + @")  
 Order By A.DocumentID,P.OrderID ";
            DataTable dt = new DataTable();
            DataSource.Query(SqlString, null, dt);
            return dt;
        }


    }
}
