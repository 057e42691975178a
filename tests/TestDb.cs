/*
 * Sets up the one database all test classes share and provides the helpers they call. xUnit builds
 * DbFixture once for the "db" collection, which creates the database from schema.sql. Db runs raw
 * SQL through DataSource, inserts users and departments, and fakes a logged-in page request. Each
 * Login call replaces the current HttpContext, so earlier writers receive no further output.
 */
using System;
using System.Data;
using System.IO;
using System.Web;
using System.Web.SessionState;
using AdministrationLib.Example;
using COSystemLib;
using Xunit;

namespace AdministrationLib.Tests
{
    /// <summary>All test classes share one database, created once from db/schema.sql, and run one after another.</summary>
    [CollectionDefinition("db")]
    public class DbCollection : ICollectionFixture<DbFixture>
    {
    }

    public class DbFixture
    {
        public DbFixture()
        {
            // schema.sql is read from the test output directory.
            Database.Create(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "schema.sql"));
        }
    }

    public static class Db
    {
        /// <summary>
        /// A negative result code fails the calling test with the database's message. The returned
        /// table is empty when the SQL yields no rows.
        /// </summary>
        public static DataTable Query(string sql)
        {
            DataTable dt = new DataTable();
            var rc = DataSource.Query(sql, null, dt);
            Assert.True(rc.Code >= 0, rc.Message);
            return dt;
        }

        public static object Scalar(string sql)
        {
            // Throws when there are no rows. Used with "Insert ... Select SCOPE_IDENTITY()"
            // batches, whose decimal result callers convert with Convert.ToInt64.
            return Query(sql).Rows[0][0];
        }

        public static long NewUser(string name, long departmentId = 0)
        {
            // The name is spliced into SQL as both UserName and Account, so it must not contain an
            // apostrophe.
            return Convert.ToInt64(Scalar("Insert Into System_Users(UserName,Account,DepartmentID,UserStatus) Values('" + name + "','" + name + "'," + departmentId + ",1) \nSelect SCOPE_IDENTITY()"));
        }

        public static long NewDepartment(string name)
        {
            return Convert.ToInt64(Scalar("Insert Into System_Department(DepartmentName,AncestorID,Status) Values('" + name + "','|',1) \nSelect SCOPE_IDENTITY()"));
        }

        /// <summary>A page request whose session holds UserID; returns what the page writes.</summary>
        public static StringWriter Login(long userId)
        {
            StringWriter output = new StringWriter();
            // The response writes into output. The in-process session and HttpContext.Current let
            // library code read UserID, stored as a string.
            HttpContext context = new HttpContext(new HttpRequest("", "http://localhost/", ""), new HttpResponse(output));
            SessionStateUtility.AddHttpSessionStateToContext(context, new HttpSessionStateContainer("test", new SessionStateItemCollection(),
                new HttpStaticObjectsCollection(), 20, true, HttpCookieMode.UseCookies, SessionStateMode.InProc, false));
            HttpContext.Current = context;
            context.Session["UserID"] = userId.ToString();
            return output;
        }
    }
}
