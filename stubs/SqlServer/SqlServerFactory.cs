// Stand-in for SQL Server (not the real server): a small ADO.NET provider, registered by its
// invariant name in App.config, that runs the T-SQL it is given on the SQLite database file
// named by "Data Source=" in its connection string, through Mono.Data.Sqlite.
using System;
using System.Data;
using System.Data.Common;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    public sealed class SqlServerFactory : DbProviderFactory
    {
        public static readonly SqlServerFactory Instance = new SqlServerFactory();

        public override DbConnection CreateConnection() { return new SqlServerConnection(); }
        public override DbCommand CreateCommand() { return new SqlServerCommand(); }
        public override DbParameter CreateParameter() { return new SqliteParameter(); }
        public override DbDataAdapter CreateDataAdapter() { return new SqlServerDataAdapter(); }
    }

    public sealed class SqlServerDataAdapter : DbDataAdapter
    {
    }

    public sealed class TsqlException : DbException
    {
        public TsqlException(string message) : base(message) { }
    }

    public sealed class SqlServerConnection : DbConnection
    {
        private string connectionString = "";
        private SqliteConnection inner;

        static SqlServerConnection()
        {
            TsqlFunctions.Register();
        }

        internal SqliteConnection Inner { get { return inner; } }

        public override string ConnectionString
        {
            get { return connectionString; }
            set { connectionString = value ?? ""; }
        }

        /// <summary>
        /// Gives an empty name in this stub, whereas SqlConnection.Database gives the current
        /// database's name.
        /// </summary>
        public override string Database { get { return ""; } }
        public override string DataSource { get { return new DbConnectionStringBuilder { ConnectionString = connectionString }["Data Source"].ToString(); } }
        public override string ServerVersion { get { return "stand-in"; } }
        public override ConnectionState State { get { return inner == null ? ConnectionState.Closed : ConnectionState.Open; } }

        public override void Open()
        {
            inner = new SqliteConnection("Data Source=" + DataSource + ";Version=3;");
            inner.Open();
            using (SqliteCommand cmd = new SqliteCommand("PRAGMA busy_timeout=30000", inner))
                cmd.ExecuteNonQuery();
        }

        public override void Close()
        {
            if (inner != null)
                inner.Close();
            inner = null;
        }

        protected override DbCommand CreateDbCommand()
        {
            SqlServerCommand cmd = new SqlServerCommand();
            cmd.Connection = this;
            return cmd;
        }

        /// <summary>
        /// Throws in this stub, unlike SqlConnection, which starts a transaction.
        /// </summary>
        protected override DbTransaction BeginDbTransaction(IsolationLevel isolationLevel)
        {
            throw new NotSupportedException("Transactions are written in the T-SQL batch.");
        }

        /// <summary>
        /// Also throws here, while SqlConnection switches to the named database.
        /// </summary>
        public override void ChangeDatabase(string databaseName)
        {
            throw new NotSupportedException();
        }
    }

    public sealed class SqlServerCommand : DbCommand
    {
        private readonly SqliteCommand parameterHolder = new SqliteCommand();

        public override string CommandText { get; set; }
        /// <summary>
        /// Defaults to 0 here and is never applied, whereas SqlCommand defaults to 30 seconds.
        /// </summary>
        public override int CommandTimeout { get; set; }
        public override CommandType CommandType { get; set; }
        public override bool DesignTimeVisible { get; set; }
        public override UpdateRowSource UpdatedRowSource { get; set; }
        protected override DbConnection DbConnection { get; set; }
        protected override DbTransaction DbTransaction { get; set; }
        protected override DbParameterCollection DbParameterCollection { get { return parameterHolder.Parameters; } }

        protected override DbParameter CreateDbParameter() { return new SqliteParameter(); }
        /// <summary>
        /// Does nothing here, unlike SqlCommand, which tries to cancel the running command.
        /// </summary>
        public override void Cancel() { }
        public override void Prepare() { }

        private TsqlEngine Run()
        {
            SqlServerConnection conn = DbConnection as SqlServerConnection;
            if (conn == null || conn.Inner == null)
                throw new InvalidOperationException("The connection is not open.");
            TsqlEngine engine = new TsqlEngine(conn.Inner);
            engine.Execute(CommandText ?? "", CommandType == CommandType.StoredProcedure, parameterHolder.Parameters);
            return engine;
        }

        public override int ExecuteNonQuery()
        {
            return Run().RowsAffected;
        }

        public override object ExecuteScalar()
        {
            TsqlEngine engine = Run();
            if (engine.Results.Count == 0 || engine.Results[0].Rows.Count == 0 || engine.Results[0].Columns.Count == 0)
                return null;
            return engine.Results[0].Rows[0][0];
        }

        protected override DbDataReader ExecuteDbDataReader(CommandBehavior behavior)
        {
            TsqlEngine engine = Run();
            if (engine.Results.Count == 0)
                return new DataTableReader(new DataTable());
            return new DataTableReader(engine.Results.ToArray());
        }
    }
}
