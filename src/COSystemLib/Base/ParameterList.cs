/*
 * Collects SQL parameters and text condition fragments for one query. DataSource reads Parameters
 * when it builds a command, while Conditions holds raw SQL fragments.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace COSystemLib.Base
{
    /// <summary>
    /// 参数列表：@Column 参数值及 addConditions 条件子句。
    /// </summary>
    public class ParameterList
    {
        private List<SqlParameter> parameters = new List<SqlParameter>();
        private List<string> conditions = new List<string>();

        public List<SqlParameter> Parameters
        {
            get { return parameters; }
        }

        public List<string> Conditions
        {
            get { return conditions; }
        }

        public void addParameter(string name, object value)
        {
            // A null value is stored as DBNull.Value, because a SqlParameter whose Value is null
            // is treated as not supplied.
            parameters.Add(new SqlParameter(name, value ?? DBNull.Value));
        }

        public void addParameter(string name, SqlDbType type, int size, object value)
        {
            SqlParameter parameter = new SqlParameter(name, type, size);
            parameter.Value = value ?? DBNull.Value;
            parameters.Add(parameter);
        }

        /// <summary>
        /// 添加条件，如 addConditions("AND", "ID=1")
        /// </summary>
        public void addConditions(string op, string condition)
        {
            // The fragment is raw SQL, not a parameter. For example, addConditions("AND", "ID=1")
            // stores " AND ID=1", with the leading space, so fragments can be appended one after
            // another.
            conditions.Add(" " + op + " " + condition);
        }

        /// <summary>
        /// Empties both lists so the same instance can be reused for another query.
        /// </summary>
        public void clareParameters()
        {
            parameters.Clear();
            conditions.Clear();
        }
    }
}
