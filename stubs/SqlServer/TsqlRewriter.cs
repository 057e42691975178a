// Stand-in for SQL Server (not the real server): rewrites the tokens of one T-SQL statement or
// expression into SQLite's dialect (table hints, TOP, '+', CONVERT, DATEADD, DATEDIFF, GetDate,
// IsNull, SCOPE_IDENTITY, SELECT alias = expr). Variables are left for TsqlEngine to bind.
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    internal static class TsqlRewriter
    {
        /// <summary>Words that are not function names when '(' follows them.</summary>
        private static readonly HashSet<string> Keywords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "AND", "OR", "NOT", "IN", "EXISTS", "WHERE", "ON", "WHEN", "THEN", "ELSE", "SELECT", "FROM", "JOIN",
            "VALUES", "AS", "LIKE", "BETWEEN", "IS", "BY", "SET", "IF", "WHILE", "INTO", "UNION", "ALL", "DISTINCT",
            "CASE", "RETURN", "TOP", "HAVING", "OVER", "TABLE", "NULL", "ASC", "DESC", "LIMIT", "WITH", "END"
        };

        private static readonly HashSet<string> Hints = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "NOLOCK", "ROWLOCK", "UPDLOCK", "HOLDLOCK", "READPAST", "TABLOCK", "NOWAIT", "READUNCOMMITTED"
        };

        public static int FindClose(List<Token> t, int open)
        {
            int depth = 0;
            for (int i = open; i < t.Count; i++)
            {
                if (t[i].IsSym("(")) depth++;
                else if (t[i].IsSym(")") && --depth == 0) return i;
            }
            throw new TsqlException("Incorrect syntax: missing ')'.");
        }

        private static int FindOpen(List<Token> t, int close)
        {
            int depth = 0;
            for (int i = close; i >= 0; i--)
            {
                if (t[i].IsSym(")")) depth++;
                else if (t[i].IsSym("(") && --depth == 0) return i;
            }
            throw new TsqlException("Incorrect syntax: missing '('.");
        }

        /// <summary>Ranges [start, end) of the comma-separated arguments between open and close.</summary>
        public static List<int[]> SplitArgs(List<Token> t, int open, int close)
        {
            List<int[]> args = new List<int[]>();
            int depth = 0, start = open + 1;
            for (int i = open + 1; i < close; i++)
            {
                if (t[i].IsSym("(")) depth++;
                else if (t[i].IsSym(")")) depth--;
                else if (depth == 0 && t[i].IsSym(","))
                {
                    args.Add(new[] { start, i });
                    start = i + 1;
                }
            }
            if (close > open + 1) args.Add(new[] { start, close });
            return args;
        }

        public static List<Token> Slice(List<Token> t, int start, int end)
        {
            return t.GetRange(start, end - start);
        }

        private static bool IsFunctionName(Token k)
        {
            return k.Kind == TokenKind.Word && !Keywords.Contains(k.Text);
        }

        /// <summary>The rewrite passes that do not need the engine; variables stay as they are.</summary>
        public static List<Token> Rewrite(List<Token> source)
        {
            List<Token> t = new List<Token>(source);
            RemoveHints(t);
            Functions(t);
            Plus(t);
            Top(t);
            return t;
        }

        private static void RemoveHints(List<Token> t)
        {
            for (int i = 0; i + 2 < t.Count; i++)
            {
                // Only WITH (...) whose first word is in Hints is dropped; other hints such as
                // INDEX(...), and hints written without WITH, stay in the text, though SQL Server
                // accepts them.
                if (t[i].Is("WITH") && t[i + 1].IsSym("(") && Hints.Contains(t[i + 2].Text))
                {
                    t.RemoveRange(i, FindClose(t, i + 1) - i + 1);
                    i--;
                }
            }
        }

        private static void Functions(List<Token> t)
        {
            for (int i = 0; i + 1 < t.Count; i++)
            {
                if (t[i].Kind != TokenKind.Word || !t[i + 1].IsSym("(")) continue;
                string name = t[i].Text.ToUpperInvariant();
                if (name == "ISNULL")
                {
                    // IFNULL returns whichever argument it picks with that argument's type, while
                    // SQL Server's ISNULL converts the result to the first argument's type, so
                    // ISNULL(@short, 'longer text') is not cut to the shorter length here.
                    t[i] = new Token(TokenKind.Word, "IFNULL");
                }
                else if (name == "GETDATE")
                {
                    // SQLite's datetime gives text to whole seconds, while GETDATE in SQL Server
                    // returns a datetime with fractions of a second.
                    t.RemoveRange(i, FindClose(t, i + 1) - i + 1);
                    t.InsertRange(i, TsqlLexer.Tokenize("datetime('now','localtime')"));
                }
                else if (name == "SCOPE_IDENTITY")
                {
                    // SCOPE_IDENTITY() becomes @@IDENTITY, so the two give one value here; in SQL
                    // Server @@IDENTITY also picks up identities inserted by triggers.
                    t.RemoveRange(i, FindClose(t, i + 1) - i + 1);
                    t.Insert(i, new Token(TokenKind.Variable, "@@IDENTITY"));
                }
                else if (name == "DATEADD" || name == "DATEDIFF")
                {
                    t[i] = new Token(TokenKind.Word, name == "DATEADD" ? "tsql_dateadd" : "tsql_datediff");
                    t[i + 2] = new Token(TokenKind.String, t[i + 2].Text);
                }
                else if (name == "CONVERT")
                {
                    int close = FindClose(t, i + 1);
                    List<int[]> args = SplitArgs(t, i + 1, close);
                    if (args.Count < 2) throw new TsqlException("Incorrect syntax near 'CONVERT'.");
                    // Only the type and the first expression are used: a third style argument,
                    // which SQL Server uses to format dates and numbers, is ignored.
                    string type = t[args[0][0]].Text.ToLowerInvariant();
                    string length = args[0][1] - args[0][0] >= 4 ? t[args[0][0] + 2].Text : "30";
                    List<Token> expr = Slice(t, args[1][0], args[1][1]);
                    List<Token> result = new List<Token>();
                    switch (TsqlEngine.TypeKind(type))
                    {
                        case 's':
                            result.AddRange(TsqlLexer.Tokenize("substr(CAST("));
                            result.AddRange(expr);
                            result.AddRange(TsqlLexer.Tokenize(" AS TEXT),1," + (length.Equals("max", StringComparison.OrdinalIgnoreCase) ? "2147483647" : length) + ")"));
                            break;
                        case 'i':
                            result.AddRange(TsqlLexer.Tokenize("CAST("));
                            result.AddRange(expr);
                            // SQLite's CAST to INTEGER takes the numeric prefix of text, so
                            // CONVERT(int, '12abc') gives 12 here where SQL Server raises a
                            // conversion error.
                            result.AddRange(TsqlLexer.Tokenize(" AS INTEGER)"));
                            break;
                        case 'n':
                            result.AddRange(TsqlLexer.Tokenize("CAST("));
                            result.AddRange(expr);
                            result.AddRange(TsqlLexer.Tokenize(" AS REAL)"));
                            break;
                        default:
                            result.AddRange(TsqlLexer.Tokenize("tsql_dateadd('day',0,"));
                            result.AddRange(expr);
                            result.AddRange(TsqlLexer.Tokenize(")"));
                            break;
                    }
                    t.RemoveRange(i, close - i + 1);
                    t.InsertRange(i, result);
                }
            }
        }

        private static bool IsOperandEnd(Token k)
        {
            switch (k.Kind)
            {
                case TokenKind.Word: return k.Is("END") || k.Is("NULL") || !Keywords.Contains(k.Text);
                case TokenKind.Symbol: return k.IsSym(")");
                default: return true;
            }
        }

        private static int PrimaryStart(List<Token> t, int j)
        {
            if (t[j].IsSym(")"))
            {
                int k = FindOpen(t, j);
                return k > 0 && IsFunctionName(t[k - 1]) ? k - 1 : k;
            }
            if (t[j].Is("END"))
            {
                int depth = 0;
                for (int k = j; k >= 0; k--)
                {
                    if (t[k].Is("END")) depth++;
                    else if (t[k].Is("CASE") && --depth == 0) return k;
                }
            }
            int s = j;
            while (s >= 2 && t[s - 1].IsSym(".")) s -= 2;
            return s;
        }

        private static int PrimaryEnd(List<Token> t, int j)
        {
            if (t[j].IsSym("(")) return FindClose(t, j);
            if (t[j].Is("CASE"))
            {
                int depth = 0;
                for (int k = j; k < t.Count; k++)
                {
                    if (t[k].Is("CASE")) depth++;
                    else if (t[k].Is("END") && --depth == 0) return k;
                }
            }
            if (IsFunctionName(t[j]) && j + 1 < t.Count && t[j + 1].IsSym("(")) return FindClose(t, j + 1);
            int e = j;
            while (e + 2 < t.Count && t[e + 1].IsSym(".")) e += 2;
            return e;
        }

        private static bool IsMultiplicative(Token k)
        {
            return k.IsSym("*") || k.IsSym("/") || k.IsSym("%");
        }

        /// <summary>a + b becomes tsql_add(a, b): strings join, numbers add, as in SQL Server.</summary>
        private static void Plus(List<Token> t)
        {
            for (int i = 1; i < t.Count - 1; i++)
            {
                if (!t[i].IsSym("+") || !IsOperandEnd(t[i - 1])) continue;
                int left = PrimaryStart(t, i - 1);
                while (left > 0)
                {
                    if (IsMultiplicative(t[left - 1]))
                        left = PrimaryStart(t, left - 2);
                    else if (t[left - 1].IsSym("-") && left > 1 && IsOperandEnd(t[left - 2]))
                        left = PrimaryStart(t, left - 2);
                    else
                    {
                        if (t[left - 1].IsSym("-")) left--;
                        break;
                    }
                }
                int rightStart = t[i + 1].IsSym("-") ? i + 2 : i + 1;
                int right = PrimaryEnd(t, rightStart);
                while (right + 2 < t.Count && IsMultiplicative(t[right + 1]))
                    right = PrimaryEnd(t, right + 2);
                List<Token> call = new List<Token>();
                call.Add(new Token(TokenKind.Word, "tsql_add"));
                call.Add(new Token(TokenKind.Symbol, "("));
                call.AddRange(Slice(t, left, i));
                call.Add(new Token(TokenKind.Symbol, ","));
                call.AddRange(Slice(t, i + 1, right + 1));
                call.Add(new Token(TokenKind.Symbol, ")"));
                t.RemoveRange(left, right - left + 1);
                t.InsertRange(left, call);
                i = left;
            }
        }

        /// <summary>SELECT [DISTINCT] TOP n ... becomes SELECT [DISTINCT] ... LIMIT n at the end of that SELECT.</summary>
        private static void Top(List<Token> t)
        {
            for (int i = 1; i + 1 < t.Count; i++)
            {
                // Only TOP right after SELECT or DISTINCT is rewritten, and PERCENT or WITH TIES
                // get no handling; SQL Server also takes TOP in INSERT, UPDATE and DELETE and
                // supports both options.
                if (!t[i].Is("TOP") || !t[i - 1].IsAny("SELECT", "DISTINCT")) continue;
                List<Token> count = t[i + 1].IsSym("(") ? Slice(t, i + 2, FindClose(t, i + 1)) : Slice(t, i + 1, i + 2);
                t.RemoveRange(i, t[i + 1].IsSym("(") ? count.Count + 3 : 2);
                int depth = 0, end = t.Count;
                for (int j = i; j < t.Count; j++)
                {
                    if (t[j].IsSym("(")) depth++;
                    else if (t[j].IsSym(")") && depth-- == 0) { end = j; break; }
                    else if (depth == 0 && t[j].IsAny("UNION", "EXCEPT", "INTERSECT")) { end = j; break; }
                }
                t.Insert(end, new Token(TokenKind.Word, "LIMIT"));
                t.InsertRange(end + 1, count);
            }
        }

        /// <summary>Index where the select list of the SELECT at index 'select' ends.</summary>
        public static int SelectListEnd(List<Token> t, int select)
        {
            int depth = 0;
            for (int i = select + 1; i < t.Count; i++)
            {
                if (t[i].IsSym("(")) depth++;
                else if (t[i].IsSym(")")) depth--;
                else if (depth == 0 && t[i].IsAny("FROM", "WHERE", "GROUP", "ORDER", "UNION", "INTO", "HAVING")) return i;
            }
            return t.Count;
        }

        /// <summary>SELECT alias = expr becomes SELECT expr AS alias (top-level select list).</summary>
        public static void AliasAssignments(List<Token> t)
        {
            int end = SelectListEnd(t, 0);
            int start = 1;
            while (start < end && t[start].IsAny("DISTINCT", "ALL")) start++;
            List<int[]> items = SplitArgs(t, start - 1, end);
            for (int k = items.Count - 1; k >= 0; k--)
            {
                int s = items[k][0], e = items[k][1];
                if (e - s > 2 && (t[s].Kind == TokenKind.Word || t[s].Kind == TokenKind.Ident) && t[s + 1].IsSym("="))
                {
                    Token alias = t[s];
                    t.RemoveRange(s, 2);
                    t.Insert(e - 2, new Token(TokenKind.Word, "AS"));
                    t.Insert(e - 1, alias.Kind == TokenKind.Word ? new Token(TokenKind.Ident, alias.Text) : alias);
                }
            }
        }
    }
}
