/*
 * Runs SQL text or stored procedures against the provider named by the last configured connection
 * string, either filling a DataTable or DataSet or executing with no result. Every public method
 * passes through Run, which gets a freshly opened connection from CreateCommand and closes it when
 * done. Errors are not thrown; they come back as Code -1 with the exception message.
 */
using System;
using System.Configuration;
using System.Data;
using System.Data.Common;
using System.Data.SqlClient;
using COSystemLib.Base;

namespace COSystemLib
{
    /// <summary>
    /// 数据访问：连接取自配置文件 connectionStrings，提供程序由 DbProviderFactories 按 providerName 取得。
    /// </summary>
    public static class DataSource
    {
        /// <summary>
        /// Both fields are filled on first use by CreateCommand, so the configuration is read once
        /// per process and later changes to it are not picked up.
        /// </summary>
        private static DbProviderFactory factory;
        private static string connectionString;

        private static DbCommand CreateCommand(string sql, ParameterList pl, CommandType type)
        {
            if (factory == null)
            {
                // The last entry of the connection-string collection is used, the same entry
                // Database.Create reads.
                ConnectionStringSettings settings = ConfigurationManager.ConnectionStrings[ConfigurationManager.ConnectionStrings.Count - 1];
                connectionString = settings.ConnectionString;
                factory = DbProviderFactories.GetFactory(settings.ProviderName);
            }
            DbConnection conn = factory.CreateConnection();
            conn.ConnectionString = connectionString;
            DbCommand cmd = conn.CreateCommand();
            cmd.CommandText = sql;
            cmd.CommandType = type;
            if (pl != null)
            {
                // Only the name, DbType and value are copied into the provider's own parameter
                // objects; size is not carried over. The SqlParameter cast holds because
                // ParameterList stores only SqlParameters.
                foreach (SqlParameter p in pl.Parameters)
                {
                    DbParameter dp = cmd.CreateParameter();
                    dp.ParameterName = p.ParameterName;
                    dp.DbType = p.DbType;
                    dp.Value = p.Value ?? DBNull.Value;
                    cmd.Parameters.Add(dp);
                }
            }
            // The connection opens before the command is returned, so Run's finally block always
            // has a connection to close once execution has started.
            conn.Open();
            return cmd;
        }

        private static ReturnCode Run(string sql, ParameterList pl, CommandType type, object target)
        {
            ReturnCode rc = new ReturnCode();
            DbCommand cmd = null;
            try
            {
                cmd = CreateCommand(sql, pl, type);
                if (target == null)
                {
                    // ExecuteNonQuery returns -1 for statements that report no row count; this is
                    // raised to 0 so that only failures are negative.
                    rc.Code = Math.Max(cmd.ExecuteNonQuery(), 0);
                }
                else
                {
                    DbDataAdapter da = factory.CreateDataAdapter();
                    da.SelectCommand = cmd;
                    // Rows are added to whatever the target already holds, and Code is the number
                    // of rows Fill reports.
                    if (target is DataSet)
                        rc.Code = da.Fill((DataSet)target);
                    else
                        rc.Code = da.Fill((DataTable)target);
                }
                rc.Message = "";
            }
            catch (Exception ex)
            {
                // Any exception, including a configuration or connection failure, becomes Code -1
                // with its message, so callers must check Code.
                rc.Code = -1;
                rc.Message = ex.Message;
            }
            finally
            {
                if (cmd != null && cmd.Connection != null)
                    cmd.Connection.Close();
            }
            return rc;
        }

        public static ReturnCode Query(string sql, ParameterList pl, DataTable dt)
        {
            return Run(sql, pl, CommandType.Text, dt);
        }

        public static ReturnCode QueryDataSet(string sql, ParameterList pl, DataSet ds)
        {
            return Run(sql, pl, CommandType.Text, ds);
        }

        public static ReturnCode Execute(string sql, ParameterList pl)
        {
            return Run(sql, pl, CommandType.Text, null);
        }

        public static ReturnCode Execute(string sql)
        {
            return Run(sql, null, CommandType.Text, null);
        }

        public static ReturnCode RunProc(string name, ParameterList pl, DataTable dt)
        {
            return Run(name, pl, CommandType.StoredProcedure, dt);
        }

        public static ReturnCode RunProc(string name, ParameterList pl, DataSet ds)
        {
            return Run(name, pl, CommandType.StoredProcedure, ds);
        }

        public static ReturnCode RunProc(string name, ParameterList pl)
        {
            return Run(name, pl, CommandType.StoredProcedure, null);
        }
    }
}
