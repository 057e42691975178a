/*
 * Inserts and updates WEB_Resource rows from two Hashtables of column/value pairs. The values are
 * written into the SQL as quoted literals rather than as parameters.
 */
using System.Collections;
using System.Data;
using System.Text;
using COSystemLib;
using COSystemLib.Base;

namespace HumanResourceLib.Recruitting
{
    /// <summary>
    /// 官网发布信息（WEB_Resource）
    /// </summary>
    public class Resource : BusinessBase
    {
        public Resource()
            : base("WEB_Resource")
        {
        }

        /// <summary>
        /// 新增发布信息，Resource 与 ht 的键为 WEB_Resource 的列
        /// </summary>
        public ReturnCode Add(Hashtable Resource, Hashtable ht, out long ID)
        {
            ID = 0;
            StringBuilder columns = new StringBuilder();
            StringBuilder values = new StringBuilder();
            // Entries of Resource come first, then those of ht. Empty values become NULL, and
            // others become quoted literals with their quotes doubled.
            foreach (Hashtable table in new Hashtable[] { Resource, ht })
            {
                IDictionaryEnumerator de = table.GetEnumerator();
                while (de.MoveNext())
                {
                    columns.Append("[" + PublicFuction.CStrToSqlStr(de.Key) + "],");
                    values.Append(PublicFuction.CNullToStr(de.Value).Equals("") ? "NULL," : "'" + PublicFuction.CStrToSqlStr(de.Value) + "',");
                }
            }
            // One batch inserts the row and takes its identity. It sets ResourceID to that ID only
            // if the insert left ResourceID null, then selects the ID so it can be read back.
            string sql = "Declare @ID bigint \nInsert Into WEB_Resource(" + columns.ToString().TrimEnd(',') + ") Values(" + values.ToString().TrimEnd(',') + ") \n"
                + "Select @ID=SCOPE_IDENTITY() \nUpdate WEB_Resource Set ResourceID=@ID Where ID=@ID And ResourceID Is Null \nSelect @ID";
            DataTable dt = new DataTable();
            ReturnCode rc = DataSource.Query(sql, null, dt);
            // If the batch fails, dt stays empty, so ID keeps 0 and rc carries Code -1.
            if (dt.Rows.Count > 0)
                ID = PublicFuction.CNullToInt64(dt.Rows[0][0]);
            return rc;
        }

        /// <summary>
        /// 修改发布信息
        /// </summary>
        public ReturnCode Edit(Hashtable Resource, Hashtable ht, long ID)
        {
            // Entries from ht overwrite those of Resource with the same key before the UPDATE is
            // built.
            Hashtable all = new Hashtable(Resource);
            foreach (DictionaryEntry de in ht)
                all[de.Key] = de.Value;
            return DataSource.Execute(PublicFunction.GetUpdateSql(all, "WEB_Resource", ID), null);
        }
    }
}
