/*
 * Builds and runs single-table SQL from a ParameterList: each SqlParameter names a column by its
 * name without '@', and Conditions are appended after 'WHERE 1=1'. submit(OperatorType) makes
 * INSERT, UPDATE, DELETE or SELECT from them and calls clareParameters once DataSource has run the
 * statement; the logging overload wraps it. Queries and inserts leave their rows in Datatable, and
 * every submit returns ReturnCode.Code.
 */
using System.Data;
using System.Data.SqlClient;
using System.Text;
using COSystemLib.Ado;
using COSystemLib.Base;

namespace COSystemLib
{
    public enum OperatorType { FindAll, Search, Add, Update, Delete }

    public enum LoggerType { Simple, Operation, System, Save, ADD, Update }

    /// <summary>
    /// 业务组件基类：按 Parameters 生成单表的增、改、删语句。
    /// </summary>
    public class BusinessBase
    {
        private string tableName;
        private ParameterList parameters = new ParameterList();
        private DataTable datatable;

        public BusinessBase(string tableName)
        {
            this.tableName = tableName;
        }

        public string TableName
        {
            get { return tableName; }
        }

        public ParameterList Parameters
        {
            get { return parameters; }
        }

        /// <summary>
        /// 最近一次查询的结果；增加记录后为新记录的标识
        /// </summary>
        public DataTable Datatable
        {
            get { return datatable; }
        }

        public virtual int findAll()
        {
            return submit("SELECT * FROM " + TableName, OperatorType.FindAll);
        }

        public virtual long getMaxBusinessId()
        {
            DataTable dt = new DataTable();
            // An empty table gives 0 through ISNULL, as does a missing result row.
            DataSource.Query("SELECT ISNULL(MAX(ID),0) FROM " + TableName, null, dt);
            return dt.Rows.Count > 0 ? PublicFuction.CNullToInt64(dt.Rows[0][0]) : 0;
        }

        public int submit(string sql, OperatorType type)
        {
            datatable = new DataTable();
            ReturnCode rc = DataSource.Query(sql, parameters, datatable);
            parameters.clareParameters();
            return rc.Code;
        }

        public int submit(OperatorType type, LoggerType logger)
        {
            // Conditions are read before submit(type), which ends by calling clareParameters, so
            // the log shows the conditions the statement was built from.
            string where = string.Join("", parameters.Conditions.ToArray());
            int code = submit(type);
            // For example, Save and Delete on System_File with no conditions, affecting 2 rows,
            // logs 'Save:Delete System_File (2)'.
            new SystemOperationLog().add(logger + ":" + type + " " + TableName + where + " (" + code + ")");
            return code;
        }

        public int submit(OperatorType type)
        {
            StringBuilder columns = new StringBuilder();
            StringBuilder values = new StringBuilder();
            foreach (SqlParameter p in parameters.Parameters)
            {
                string column = "[" + p.ParameterName.TrimStart('@') + "]";
                columns.Append(columns.Length > 0 ? "," : "").Append(column);
                // With @A and @B, Add gives columns '[A],[B]' and values '@A,@B', while Update
                // gives '[A]=@A,[B]=@B' for the SET list.
                values.Append(values.Length > 0 ? "," : "").Append(type == OperatorType.Add ? "" : column + "=").Append(p.ParameterName);
            }
            // 'WHERE 1=1' lets the conditions be appended as they are; without any, the clause
            // matches every row, so Update and Delete then change the whole table.
            string where = " WHERE 1=1" + string.Join("", parameters.Conditions.ToArray());
            string sql;
            switch (type)
            {
                case OperatorType.Add:
                    // 新记录的标识随结果返回到 Datatable
                    return submit("INSERT INTO " + TableName + " (" + columns + ") VALUES (" + values + ")\nSELECT SCOPE_IDENTITY()", type);
                case OperatorType.Update:
                    sql = "UPDATE " + TableName + " SET " + values + where;
                    break;
                case OperatorType.Delete:
                    sql = "DELETE FROM " + TableName + where;
                    break;
                default:
                    return submit("SELECT * FROM " + TableName + where, type);
            }
            // Update and Delete go through Execute rather than Query, so Datatable keeps the
            // previous result; Code carries the affected row count.
            ReturnCode rc = DataSource.Execute(sql, parameters);
            parameters.clareParameters();
            return rc.Code;
        }
    }
}
