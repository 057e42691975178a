/*
 * Runs the stamp library end to end from a console. It builds the database, inserts a user, and
 * sets up a request whose session holds that user's ID, so code reading SystemUsers.UserID sees a
 * logged-in user. It then adds a small stamp type tree and prints it twice, once through
 * StampTypeTree and once through StampTypeSet.findA.
 */
using System;
using System.Data;
using System.IO;
using System.Web;
using System.Web.SessionState;
using AdministrationLib.Stamp;
using COSystemLib;

namespace AdministrationLib.Example
{
    /// <summary>
    /// 示例：建库，以新用户登录，建立印章类别树并输出。
    /// </summary>
    public static class Program
    {
        public static void Main()
        {
            Database.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));

            DataTable user = new DataTable();
            // Both statements run as one batch; the SELECT of SCOPE_IDENTITY() returns the new
            // user's ID as the single cell read below.
            DataSource.Query("Insert Into System_Users(UserName,Account) Values('张三','zhangsan') \nSelect SCOPE_IDENTITY()", null, user);
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(new StringWriter()));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("example", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            // HttpContext.Current must be set before any library call reads the session; otherwise
            // SystemUsers.UserID returns 0.
            HttpContext.Current = context;
            context.Session["UserID"] = user.Rows[0][0].ToString();

            // Each Add returns the new StampTypeID, and later calls pass it as the father ID. The
            // result is one root, two children ordered 1 and 2, and one grandchild under the first
            // child.
            string root = Add("公章", "", "1");
            string contract = Add("合同章", root, "1");
            Add("财务章", root, "2");
            Add("销售合同章", contract, "1");

            Console.WriteLine("StampTypeTree:");
            foreach (StampTypeItem item in new StampTypeTree().Root.Childs)
                Print(item, "  ");

            Console.WriteLine("StampTypeSet.findA(" + root + "):");
            foreach (DataRow dr in new StampTypeSet().findA(root).Rows)
                Console.WriteLine("  LayerID=" + dr["LayerID"] + " FatherID=" + dr["FatherID"] + " StampTypeID=" + dr["StampTypeID"] + " " + dr["StampTypeName"]);
        }

        private static string Add(string name, string fatherId, string orderId)
        {
            StampTypeSet set = new StampTypeSet();
            set.add(name, "", fatherId, orderId, "");
            // The ID is read back by looking the name up through Query's extra condition, so the
            // names used here are all distinct.
            return set.Query(" And A.StampTypeName='" + name + "'").Rows[0]["StampTypeID"].ToString();
        }

        private static void Print(StampTypeItem item, string indent)
        {
            Console.WriteLine(indent + item.StampTypeID + " " + item.StampTypeName + " (LayerID " + item.LayerID + ")");
            foreach (StampTypeItem child in item.Childs)
                Print(child, indent + "  ");
        }
    }
}
