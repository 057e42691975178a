// Stand-in for SQL Server (not the real server): runs a T-SQL batch or stored procedure
// statement by statement on a SQLite connection. Variables, IF/WHILE, transactions, #temp
// tables, table variables, procedures and table functions are kept here; every single
// statement is rewritten (TsqlRewriter) and handed to SQLite, which does the relational work.
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Globalization;
using System.Linq;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    internal class Variable
    {
        public char Kind;
        /// <summary>Characters of a string, 32 for an int.</summary>
        public int Length;
        public object Value = DBNull.Value;
    }

    internal class Scope
    {
        public readonly Dictionary<string, Variable> Vars = new Dictionary<string, Variable>(StringComparer.OrdinalIgnoreCase);
        public readonly Dictionary<string, string> Tables = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
    }

    internal class ReturnSignal : Exception { }

    internal class TsqlEngine
    {
        private const string ModuleTable = "__tsql_module";
        private readonly SqliteConnection conn;
        private readonly List<string> tempTables = new List<string>();
        private long rowCount;
        private object identity = DBNull.Value;
        private int tranCount, seq;
        private HashSet<string> functions;
        private readonly Dictionary<string, bool> identityTables = new Dictionary<string, bool>(StringComparer.OrdinalIgnoreCase);

        public readonly List<DataTable> Results = new List<DataTable>();
        public int RowsAffected = -1;

        public TsqlEngine(SqliteConnection conn)
        {
            this.conn = conn;
        }

        public void Execute(string text, bool isProcedure, DbParameterCollection parameters)
        {
            try
            {
                Dictionary<string, object> values = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
                Scope scope = new Scope();
                foreach (DbParameter p in parameters)
                {
                    string name = p.ParameterName.StartsWith("@") ? p.ParameterName : "@" + p.ParameterName;
                    Variable v = new Variable { Kind = KindOf(p.DbType) };
                    object value = p.Value;
                    if (v.Kind != 's' && value is string)
                    {
                        // SqlClient converts a typed parameter with .NET's rules before the batch runs
                        Type to = Type.GetType("System." + p.DbType) ?? (v.Kind == 'd' ? typeof(DateTime) : typeof(decimal));
                        try { value = Convert.ChangeType(value, to, null); }
                        catch (Exception) { throw new TsqlException("Failed to convert parameter value from a String to a " + to.Name + "."); }
                    }
                    values[name] = value;
                    Assign(v, value);
                    scope.Vars[name] = v;
                }
                if (isProcedure)
                    CallProcedure(text.Trim(), values);
                else
                    RunBatch(text, scope);
                // When a batch or procedure ends with a transaction still open, this stub rolls it
                // back; SQL Server leaves it open on the session until it is committed or rolled
                // back.
                if (tranCount > 0)
                {
                    tranCount = 0;
                    Exec("ROLLBACK", null);
                }
            }
            catch (Exception ex)
            {
                // Any error ends the whole batch here and rolls back an open transaction; in SQL
                // Server many statement errors, such as a constraint violation, end only that
                // statement while the batch and transaction go on.
                if (tranCount > 0)
                {
                    tranCount = 0;
                    try { Exec("ROLLBACK", null); } catch (Exception) { }
                }
                if (ex is TsqlException) throw;
                // RETURN outside a procedure is an error in this stub, while SQL Server accepts
                // RETURN in a batch and simply stops the batch there.
                throw new TsqlException(ex is ReturnSignal ? "RETURN outside a procedure." : ex.Message);
            }
            finally
            {
                // Temp tables, including those from SELECT INTO and table functions, are dropped
                // after every command, whereas SQL Server keeps a #table made by a batch until the
                // session ends or it is dropped.
                foreach (string name in tempTables)
                {
                    try { Exec("DROP TABLE IF EXISTS temp.\"" + name.Replace("\"", "\"\"") + "\"", null); } catch (Exception) { }
                }
            }
        }

        private static char KindOf(DbType type)
        {
            switch (type)
            {
                case DbType.Int16: case DbType.Int32: case DbType.Int64: case DbType.Byte: case DbType.SByte:
                case DbType.UInt16: case DbType.UInt32: case DbType.UInt64: case DbType.Boolean:
                    return 'i';
                case DbType.Decimal: case DbType.Double: case DbType.Single: case DbType.Currency: case DbType.VarNumeric:
                    return 'n';
                case DbType.Date: case DbType.DateTime: case DbType.DateTime2: case DbType.DateTimeOffset:
                    return 'd';
                default:
                    return 's';
            }
        }

        /// <summary>'i' integer, 'n' number, 'd' date, 's' string.</summary>
        public static char TypeKind(string type)
        {
            switch (type.ToLowerInvariant())
            {
                case "bigint": case "int": case "smallint": case "tinyint": case "bit":
                    return 'i';
                case "decimal": case "numeric": case "money": case "smallmoney": case "float": case "real":
                    return 'n';
                case "datetime": case "smalldatetime": case "date": case "datetime2":
                    return 'd';
                case "char": case "varchar": case "nchar": case "nvarchar": case "text": case "ntext": case "sysname":
                    return 's';
                default:
                    throw new TsqlException("Column, parameter, or variable: Cannot find data type " + type + ".");
            }
        }

        /// <summary>A variable of the type whose tokens start at t[i]; i moves past them.</summary>
        private static Variable NewVariable(List<Token> t, ref int i)
        {
            Variable v = new Variable { Kind = TypeKind(t[i].Text) };
            bool isText = t[i].IsAny("text", "ntext");
            // Only int gets an overflow check; smallint and tinyint ranges are not checked and bit
            // keeps any integer, while SQL Server raises overflow for the first two and stores 1
            // for any nonzero bit.
            if (t[i].Is("int")) v.Length = 32;
            i++;
            if (i < t.Count && t[i].IsSym("("))
            {
                int close = TsqlRewriter.FindClose(t, i);
                if (v.Kind == 's' && !t[i + 1].Is("max")) v.Length = int.Parse(t[i + 1].Text);
                i = close + 1;
            }
            else if (v.Kind == 's' && !isText)
            {
                v.Length = 1;
            }
            return v;
        }

        private static void Assign(Variable v, object value)
        {
            if (TsqlFunctions.IsNull(value)) { v.Value = DBNull.Value; return; }
            switch (v.Kind)
            {
                case 'i':
                    v.Value = TsqlFunctions.ToInteger(value);
                    if (v.Length == 32 && ((long)v.Value > int.MaxValue || (long)v.Value < int.MinValue))
                        throw new TsqlException("Arithmetic overflow error converting expression to data type int.");
                    break;
                // decimal and numeric variables keep no precision or scale here; SQL Server rounds
                // a value assigned to a decimal(10,2) variable to two places.
                case 'n': v.Value = TsqlFunctions.ToReal(value); break;
                case 'd': v.Value = TsqlFunctions.DateText(TsqlFunctions.ToDate(value)); break;
                default:
                    string s = TsqlFunctions.ToText(value);
                    v.Value = v.Length > 0 && s.Length > v.Length ? s.Substring(0, v.Length) : s;
                    break;
            }
        }

        // ---------------------------------------------------------------- batches and flow

        private void RunBatch(string text, Scope scope)
        {
            List<Token> tokens = TsqlLexer.Tokenize(text);
            if (tokens.Count > 1 && tokens[0].Is("CREATE") && tokens[1].IsAny("PROC", "PROCEDURE", "FUNCTION"))
            {
                StoreModule(tokens, text);
                return;
            }
            foreach (Stmt s in TsqlParser.Parse(tokens))
                Run(s, scope);
        }

        private void Run(Stmt s, Scope scope)
        {
            if (s is BlockStmt)
            {
                foreach (Stmt inner in ((BlockStmt)s).Body) Run(inner, scope);
            }
            else if (s is IfStmt)
            {
                IfStmt i = (IfStmt)s;
                if (Condition(i.Cond, scope)) Run(i.Then, scope);
                else if (i.Else != null) Run(i.Else, scope);
            }
            else if (s is WhileStmt)
            {
                WhileStmt w = (WhileStmt)s;
                while (Condition(w.Cond, scope)) Run(w.Body, scope);
            }
            else
            {
                RunStatement(((SqlStmt)s).Tokens, scope);
            }
        }

        private void RunStatement(List<Token> t, Scope scope)
        {
            Token first = t[0];
            if (first.Is("DECLARE")) Declare(t, scope);
            else if (first.Is("SET"))
            {
                // Other SET statements, such as SET NOCOUNT ON, have no effect here; SQL Server
                // applies the option.
                if (t.Count > 2 && t[1].Kind == TokenKind.Variable && t[2].IsSym("="))
                {
                    Assign(Lookup(scope, t[1].Text), Scalar(TsqlRewriter.Slice(t, 3, t.Count), scope));
                    rowCount = 1;
                }
            }
            else if (first.Is("BEGIN"))
            {
                if (tranCount++ == 0) Exec("BEGIN IMMEDIATE", null);
                rowCount = 0;
            }
            else if (first.Is("COMMIT"))
            {
                // COMMIT or ROLLBACK with no open transaction does nothing here; SQL Server raises
                // an error for each.
                if (tranCount > 0 && --tranCount == 0) Exec("COMMIT", null);
                rowCount = 0;
            }
            else if (first.Is("ROLLBACK"))
            {
                if (tranCount > 0) Exec("ROLLBACK", null);
                tranCount = 0;
            }
            else if (first.Is("RETURN")) throw new ReturnSignal();
            else if (first.Is("PRINT")) { }
            else if (first.Is("CREATE") && t.Count > 2 && t[1].Is("TABLE"))
            {
                bool temp = t[2].Kind == TokenKind.Temp;
                CreateTable(t[2].Text, temp, t, 3);
            }
            else if (first.Is("DROP"))
            {
                tempTables.Remove(t[t.Count - 1].Text);
                Exec(Render(t, scope, null), null);
            }
            else if (first.Is("SELECT")) Select(t, scope);
            else if (first.IsAny("INSERT", "UPDATE", "DELETE")) Dml(t, scope);
            else throw new TsqlException("Incorrect syntax near '" + first.Text + "'.");
        }

        private void Declare(List<Token> t, Scope scope)
        {
            int i = 1;
            while (i < t.Count)
            {
                string name = t[i++].Text;
                if (i < t.Count && t[i].Is("AS")) i++;
                if (t[i].Is("TABLE"))
                {
                    string table = name + "#" + (++seq);
                    scope.Tables[name] = table;
                    CreateTable(table, true, t, i + 1);
                    i = TsqlRewriter.FindClose(t, i + 1) + 1;
                }
                else
                {
                    Variable v = NewVariable(t, ref i);
                    if (i < t.Count && t[i].IsSym("="))
                    {
                        int end = i + 1, depth = 0;
                        while (end < t.Count && !(depth == 0 && t[end].IsSym(",")))
                        {
                            if (t[end].IsSym("(")) depth++;
                            else if (t[end].IsSym(")")) depth--;
                            end++;
                        }
                        Assign(v, Scalar(TsqlRewriter.Slice(t, i + 1, end), scope));
                        i = end;
                    }
                    if (!scope.Vars.ContainsKey(name)) scope.Vars[name] = v;
                }
                if (i < t.Count && t[i].IsSym(",")) i++;
            }
        }

        private static Variable Lookup(Scope scope, string name)
        {
            Variable v;
            if (!scope.Vars.TryGetValue(name, out v))
                throw new TsqlException("Must declare the scalar variable \"" + name + "\".");
            return v;
        }

        // ---------------------------------------------------------------- statements

        private void Select(List<Token> t, Scope scope)
        {
            int listEnd = TsqlRewriter.SelectListEnd(t, 0);
            if (t.Count > 2 && t[1].Kind == TokenKind.Variable && t[2].IsSym("="))
            {
                List<Variable> targets = new List<Variable>();
                List<Token> query = new List<Token> { t[0] };
                foreach (int[] item in TsqlRewriter.SplitArgs(t, 0, listEnd))
                {
                    targets.Add(Lookup(scope, t[item[0]].Text));
                    if (query.Count > 1) query.Add(new Token(TokenKind.Symbol, ","));
                    query.AddRange(TsqlRewriter.Slice(t, item[0] + 2, item[1]));
                }
                query.AddRange(TsqlRewriter.Slice(t, listEnd, t.Count));
                DataTable dt = Query(query, scope);
                rowCount = dt.Rows.Count;
                if (dt.Rows.Count > 0)
                {
                    DataRow last = dt.Rows[dt.Rows.Count - 1];
                    for (int k = 0; k < targets.Count; k++) Assign(targets[k], last[k]);
                }
                return;
            }
            if (listEnd < t.Count && t[listEnd].Is("INTO"))
            {
                Token target = t[listEnd + 1];
                List<Token> query = TsqlRewriter.Slice(t, 0, listEnd);
                query.AddRange(TsqlRewriter.Slice(t, listEnd + 2, t.Count));
                Dictionary<string, object> args = new Dictionary<string, object>();
                string sql = Render(query, scope, args);
                // SELECT INTO always creates a temporary table here, even for a name without #,
                // for which SQL Server creates a permanent table.
                Exec("CREATE TEMP TABLE \"" + target.Text + "\" AS " + sql, args);
                tempTables.Add(target.Text);
                rowCount = Convert.ToInt64(Query("SELECT count(*) FROM \"" + target.Text + "\"", null).Rows[0][0]);
                return;
            }
            List<Token> select = new List<Token>(t);
            TsqlRewriter.AliasAssignments(select);
            DataTable result = Query(select, scope);
            Results.Add(result);
            rowCount = result.Rows.Count;
        }

        private void Dml(List<Token> source, Scope scope)
        {
            List<Token> t = new List<Token>(source);
            Token target = null;
            if (t[0].Is("INSERT"))
            {
                if (!t[1].Is("INTO")) t.Insert(1, new Token(TokenKind.Word, "INTO"));
                target = t[2];
                int i = 3;
                if (i < t.Count && t[i].IsSym("(") && !t[i + 1].Is("SELECT")) i = TsqlRewriter.FindClose(t, i) + 1;
                if (i < t.Count && t[i].IsSym("(") && t[i + 1].Is("SELECT"))
                {
                    t.RemoveAt(TsqlRewriter.FindClose(t, i));
                    t.RemoveAt(i);
                }
            }
            else if (t[0].Is("DELETE") && !t[1].Is("FROM"))
            {
                if (t.Count > 3 && t[2].Is("FROM"))
                {
                    t.RemoveRange(1, 2);
                    if (t.Count > 2 && (t[2].Kind == TokenKind.Word || t[2].Kind == TokenKind.Ident) && !t[2].Is("WHERE"))
                        t.Insert(2, new Token(TokenKind.Word, "AS"));
                }
                t.Insert(1, new Token(TokenKind.Word, "FROM"));
            }
            Dictionary<string, object> args = new Dictionary<string, object>();
            // Outside a transaction a failed statement leaves nothing behind, as in SQL Server.
            bool alone = tranCount == 0;
            if (alone) Exec("SAVEPOINT tsql_statement", null);
            int changed;
            try { changed = Exec(Render(t, scope, args), args); }
            catch (Exception)
            {
                if (alone) Exec("ROLLBACK TO tsql_statement; RELEASE tsql_statement", null);
                throw;
            }
            if (alone) Exec("RELEASE tsql_statement", null);
            rowCount = changed;
            RowsAffected = Math.Max(RowsAffected, 0) + changed;
            if (target != null && (target.Kind == TokenKind.Word || target.Kind == TokenKind.Ident) && HasIdentity(target.Text))
                identity = Query("SELECT last_insert_rowid()", null).Rows[0][0];
        }

        /// <summary>Whether the table has an IDENTITY column; asked once a table per command.</summary>
        private bool HasIdentity(string table)
        {
            bool has;
            if (!identityTables.TryGetValue(table, out has))
            {
                has = Query("SELECT 1 FROM sqlite_master WHERE type='table' AND name=@n AND sql LIKE '%AUTOINCREMENT%'",
                    new Dictionary<string, object> { { "@n", table } }).Rows.Count > 0;
                identityTables[table] = has;
            }
            return has;
        }

        /// <summary>CREATE TABLE with SQL Server's column types; t[open] is the '(' of the column list.</summary>
        private void CreateTable(string name, bool temp, List<Token> t, int open)
        {
            int close = TsqlRewriter.FindClose(t, open);
            List<string> columns = new List<string>();
            List<string> fixes = new List<string>();
            foreach (int[] def in TsqlRewriter.SplitArgs(t, open, close))
            {
                List<Token> d = TsqlRewriter.Slice(t, def[0], def[1]);
                if (d[0].IsAny("PRIMARY", "UNIQUE"))
                {
                    columns.Add(string.Join(" ", d.Where(k => !k.IsAny("CLUSTERED", "NONCLUSTERED")).Select(k => k.Render())));
                    continue;
                }
                string column = "\"" + d[0].Text + "\"";
                int i = 1;
                bool isFloat = d[1].IsAny("float", "real");
                Variable type = NewVariable(d, ref i);
                List<Token> rest = TsqlRewriter.Slice(d, i, d.Count);
                if (rest.Any(k => k.Is("IDENTITY")))
                {
                    // IDENTITY seed and increment are ignored and the column also becomes the
                    // primary key; SQL Server starts and steps as declared and adds no key for
                    // IDENTITY.
                    columns.Add(column + " INTEGER PRIMARY KEY AUTOINCREMENT");
                    continue;
                }
                rest.RemoveAll(k => k.IsAny("CLUSTERED", "NONCLUSTERED"));
                for (int k = 0; k + 2 < rest.Count; k++)
                {
                    if (rest[k].Is("DEFAULT") && rest[k + 1].Kind == TokenKind.Word && rest[k + 2].IsSym("("))
                    {
                        rest.Insert(TsqlRewriter.FindClose(rest, k + 2) + 1, new Token(TokenKind.Symbol, ")"));
                        rest.Insert(k + 1, new Token(TokenKind.Symbol, "("));
                    }
                }
                string sqliteType;
                switch (type.Kind)
                {
                    case 'i': sqliteType = "INTEGER"; break;
                    // decimal, numeric and money are stored as NUMERIC without their scale, so
                    // stored values are not rounded as SQL Server rounds them.
                    case 'n': sqliteType = isFloat ? "REAL" : "NUMERIC"; break;
                    case 'd': sqliteType = "DATETIME"; break;
                    default: sqliteType = "TEXT COLLATE TSQL"; break;
                }
                if (type.Kind != 's') fixes.Add(column + "=tsql_fix(" + column + ",'" + type.Kind + "')");
                columns.Add(column + " " + sqliteType + " " + Render(rest, new Scope(), null));
            }
            string table = "\"" + name.Replace("\"", "\"\"") + "\"";
            Exec("CREATE " + (temp ? "TEMP " : "") + "TABLE " + table + " (" + string.Join(", ", columns) + ")", null);
            if (temp) tempTables.Add(name);
            if (fixes.Count > 0)
            {
                // SQL Server converts what is stored: '' is 0 in a number column, dates are kept as dates.
                string fix = "UPDATE " + table + " SET " + string.Join(", ", fixes) + " WHERE rowid=NEW.rowid; END";
                string trigger = "CREATE " + (temp ? "TEMP " : "") + "TRIGGER \"" + name.Replace("\"", "\"\"");
                Exec(trigger + "__fix_insert\" AFTER INSERT ON " + table + " BEGIN " + fix, null);
                Exec(trigger + "__fix_update\" AFTER UPDATE ON " + table + " BEGIN " + fix, null);
            }
        }

        // ---------------------------------------------------------------- procedures and functions

        private void StoreModule(List<Token> t, string text)
        {
            int i = 2;
            while (i + 1 < t.Count && t[i + 1].IsSym(".")) i += 2;
            Exec("CREATE TABLE IF NOT EXISTS " + ModuleTable + " (name TEXT PRIMARY KEY COLLATE NOCASE, type TEXT, body TEXT)", null);
            // A module whose name already exists is silently replaced and any schema prefix is
            // dropped; SQL Server refuses a duplicate name and checks syntax at CREATE, where here
            // the text is first parsed at the call.
            Exec("INSERT OR REPLACE INTO " + ModuleTable + " (name, type, body) VALUES (@n, @t, @b)", new Dictionary<string, object>
            {
                { "@n", t[i].Text }, { "@t", t[1].Is("FUNCTION") ? "FUNCTION" : "PROCEDURE" }, { "@b", text.Substring(t[0].Pos) }
            });
        }

        private class Module
        {
            public List<Token> Tokens;
            public List<string> Names = new List<string>();
            public List<int[]> Types = new List<int[]>();
            public List<List<Token>> Defaults = new List<List<Token>>();
            public string ReturnTable;
            public int ReturnColumns = -1, Body;
        }

        private Module LoadModule(string name, string type)
        {
            DataTable dt = ModulesExist() ? Query("SELECT body FROM " + ModuleTable + " WHERE name=@n AND type=@t",
                new Dictionary<string, object> { { "@n", name }, { "@t", type } }) : new DataTable();
            if (dt.Rows.Count == 0)
                throw new TsqlException("Could not find stored procedure '" + name + "'.");
            Module m = new Module { Tokens = TsqlLexer.Tokenize((string)dt.Rows[0][0]) };
            List<Token> t = m.Tokens;
            int i = 2;
            while (t[i + 1].IsSym(".")) i += 2;
            i++;
            if (t[i].IsSym("(")) i++;
            while (t[i].Kind == TokenKind.Variable)
            {
                m.Names.Add(t[i++].Text);
                int typeStart = i;
                NewVariable(t, ref i);
                m.Types.Add(new[] { typeStart, i });
                List<Token> def = null;
                if (t[i].IsSym("="))
                {
                    int start = ++i;
                    while (!t[i].IsSym(",") && !t[i].IsSym(")") && !t[i].IsAny("AS", "OUTPUT", "OUT", "RETURNS")) i++;
                    def = TsqlRewriter.Slice(t, start, i);
                }
                m.Defaults.Add(def);
                // OUTPUT is accepted, but nothing is written back to the caller's parameters after
                // the call, unlike SqlClient, which fills Value of an output parameter.
                if (t[i].IsAny("OUTPUT", "OUT")) i++;
                if (t[i].IsSym(",")) i++;
            }
            if (t[i].IsSym(")")) i++;
            if (t[i].Is("RETURNS"))
            {
                m.ReturnTable = t[i + 1].Text;
                m.ReturnColumns = i + 3;
                i = TsqlRewriter.FindClose(t, i + 3) + 1;
            }
            if (!t[i].Is("AS")) throw new TsqlException("Incorrect syntax near '" + t[i].Text + "'.");
            m.Body = i + 1;
            return m;
        }

        private Scope Bind(Module m, Func<int, object> value)
        {
            Scope scope = new Scope();
            for (int k = 0; k < m.Names.Count; k++)
            {
                int i = m.Types[k][0];
                Variable v = NewVariable(m.Tokens, ref i);
                Assign(v, value(k));
                scope.Vars[m.Names[k]] = v;
            }
            return scope;
        }

        private void RunBody(Module m, Scope scope)
        {
            try
            {
                foreach (Stmt s in TsqlParser.Parse(TsqlRewriter.Slice(m.Tokens, m.Body, m.Tokens.Count)))
                    Run(s, scope);
            }
            catch (ReturnSignal)
            {
            }
        }

        private void CallProcedure(string name, Dictionary<string, object> values)
        {
            Module m = LoadModule(name.Split('.').Last(), "PROCEDURE");
            foreach (string given in values.Keys)
            {
                if (!m.Names.Contains(given, StringComparer.OrdinalIgnoreCase))
                    throw new TsqlException("Procedure or function " + name + " has too many arguments specified.");
            }
            Scope scope = Bind(m, k =>
            {
                object v;
                if (values.TryGetValue(m.Names[k], out v)) return v;
                if (m.Defaults[k] == null)
                    throw new TsqlException("Procedure or function '" + name + "' expects parameter '" + m.Names[k] + "', which was not supplied.");
                return Scalar(m.Defaults[k], new Scope());
            });
            RunBody(m, scope);
        }

        /// <summary>Runs a table function; returns the temp table that holds its result.</summary>
        private string CallFunction(string name, List<object> args)
        {
            Module m = LoadModule(name, "FUNCTION");
            // Too many arguments also gets the 'insufficient number' message, where SQL Server
            // reports too many arguments.
            if (args.Count != m.Names.Count)
                throw new TsqlException("An insufficient number of arguments were supplied for the procedure or function " + name + ".");
            Scope scope = Bind(m, k => args[k]);
            string table = m.ReturnTable + "#" + (++seq);
            scope.Tables[m.ReturnTable] = table;
            CreateTable(table, true, m.Tokens, m.ReturnColumns);
            // The body may run any statement, including changes to real tables, which SQL Server
            // refuses inside a function.
            RunBody(m, scope);
            return table;
        }

        // ---------------------------------------------------------------- expressions and SQLite

        private bool Condition(List<Token> cond, Scope scope)
        {
            List<Token> t = TsqlLexer.Tokenize("CASE WHEN");
            t.AddRange(cond);
            t.AddRange(TsqlLexer.Tokenize("THEN 1 ELSE 0 END"));
            return Convert.ToInt64(Scalar(t, scope)) == 1;
        }

        private object Scalar(List<Token> expr, Scope scope)
        {
            List<Token> t = new List<Token> { new Token(TokenKind.Word, "SELECT") };
            t.AddRange(expr);
            DataTable dt = Query(t, scope);
            return dt.Rows.Count > 0 ? dt.Rows[0][0] : DBNull.Value;
        }

        /// <summary>SQLite text of T-SQL tokens; variables become parameters collected in args.</summary>
        private string Render(List<Token> source, Scope scope, Dictionary<string, object> args)
        {
            List<Token> t = TsqlRewriter.Rewrite(source);
            for (int i = 0; i + 1 < t.Count; i++)
            {
                if (t[i].Kind != TokenKind.Word || !t[i + 1].IsSym("(") || !IsFunction(t[i].Text)) continue;
                int close = TsqlRewriter.FindClose(t, i + 1);
                List<object> values = new List<object>();
                foreach (int[] a in TsqlRewriter.SplitArgs(t, i + 1, close))
                    values.Add(Scalar(TsqlRewriter.Slice(t, a[0], a[1]), scope));
                string table = CallFunction(t[i].Text, values);
                t.RemoveRange(i, close - i + 1);
                t.Insert(i, new Token(TokenKind.Ident, table));
            }
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            foreach (Token k in t)
            {
                string text;
                if (k.Kind == TokenKind.Variable)
                {
                    string table;
                    if (scope.Tables.TryGetValue(k.Text, out table))
                        text = "\"" + table + "\"";
                    else
                    {
                        object value;
                        if (k.Text.Equals("@@ROWCOUNT", StringComparison.OrdinalIgnoreCase)) value = rowCount;
                        else if (k.Text.Equals("@@IDENTITY", StringComparison.OrdinalIgnoreCase)) value = identity;
                        else value = Lookup(scope, k.Text).Value;
                        text = "@v_" + k.Text.Replace("@", "").ToLowerInvariant();
                        if (args == null) throw new TsqlException("Variables are not allowed here.");
                        args[text] = value;
                    }
                }
                else text = k.Render();
                sb.Append(text).Append(' ');
            }
            return sb.ToString();
        }

        private bool ModulesExist()
        {
            return Query("SELECT 1 FROM sqlite_master WHERE name='" + ModuleTable + "'", null).Rows.Count > 0;
        }

        private bool IsFunction(string name)
        {
            if (functions == null)
            {
                functions = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                if (ModulesExist())
                    foreach (DataRow r in Query("SELECT name FROM " + ModuleTable + " WHERE type='FUNCTION'", null).Rows)
                        functions.Add((string)r[0]);
            }
            return functions.Contains(name);
        }

        private SqliteCommand Command(string sql, Dictionary<string, object> args)
        {
            SqliteCommand cmd = new SqliteCommand(sql, conn);
            if (args != null)
                foreach (KeyValuePair<string, object> a in args)
                    cmd.Parameters.Add(new SqliteParameter(a.Key, a.Value ?? DBNull.Value));
            return cmd;
        }

        private int Exec(string sql, Dictionary<string, object> args)
        {
            using (SqliteCommand cmd = Command(sql, args))
                return cmd.ExecuteNonQuery();
        }

        private DataTable Query(List<Token> t, Scope scope)
        {
            Dictionary<string, object> args = new Dictionary<string, object>();
            return Query(Render(t, scope, args), args);
        }

        /// <summary>Reads a result into a DataTable: one column type where all values agree, else object.</summary>
        private DataTable Query(string sql, Dictionary<string, object> args)
        {
            DataTable dt = new DataTable();
            List<object[]> rows = new List<object[]>();
            using (SqliteCommand cmd = Command(sql, args))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                int n = r.FieldCount;
                while (r.Read())
                {
                    object[] row = new object[n];
                    for (int i = 0; i < n; i++) row[i] = r.GetValue(i);
                    rows.Add(row);
                }
                for (int i = 0; i < n; i++)
                {
                    Type type = null;
                    foreach (object[] row in rows)
                    {
                        if (TsqlFunctions.IsNull(row[i])) continue;
                        if (type == null) type = row[i].GetType();
                        else if (type != row[i].GetType()) { type = typeof(object); break; }
                    }
                    string name = r.GetName(i);
                    if (string.IsNullOrEmpty(name)) name = "Column" + (i + 1);
                    string unique = name;
                    for (int k = 1; dt.Columns.Contains(unique); k++) unique = name + k;
                    // Column types come from the values read, not from declared types as in
                    // SqlClient: a column holding only NULLs is typed string, and mixed value
                    // types give object.
                    dt.Columns.Add(unique, type ?? typeof(string));
                }
            }
            foreach (object[] row in rows) dt.Rows.Add(row);
            return dt;
        }
    }
}
