// Stand-in for SQL Server (not the real server): splits a T-SQL batch into statements and
// the IF / WHILE / BEGIN..END flow around them (shared/TSQL.md, "Batches and flow").
using System;
using System.Collections.Generic;

namespace SqlServerStandIn
{
    internal abstract class Stmt { }

    internal class SqlStmt : Stmt
    {
        public List<Token> Tokens;
    }

    internal class BlockStmt : Stmt
    {
        public List<Stmt> Body = new List<Stmt>();
    }

    internal class IfStmt : Stmt
    {
        public List<Token> Cond;
        public Stmt Then, Else;
    }

    internal class WhileStmt : Stmt
    {
        public List<Token> Cond;
        public Stmt Body;
    }

    internal static class TsqlParser
    {
        /// <summary>
        /// A statement ends only at one of these words or at ';', so an EXEC, TRUNCATE, ALTER or
        /// MERGE written without a ';' before it becomes part of the previous statement, where SQL
        /// Server would start a new one.
        /// </summary>
        private static readonly HashSet<string> StatementWords = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "SELECT", "INSERT", "UPDATE", "DELETE", "DECLARE", "SET", "IF", "ELSE", "WHILE", "BEGIN", "END",
            "CREATE", "DROP", "COMMIT", "ROLLBACK", "RETURN", "PRINT"
        };

        public static List<Stmt> Parse(List<Token> t)
        {
            List<Stmt> list = new List<Stmt>();
            int pos = 0;
            while (pos < t.Count)
            {
                Stmt s = ParseStatement(t, ref pos);
                if (s != null) list.Add(s);
            }
            return list;
        }

        private static void SkipSemicolons(List<Token> t, ref int pos)
        {
            while (pos < t.Count && t[pos].IsSym(";")) pos++;
        }

        private static Stmt ParseStatement(List<Token> t, ref int pos)
        {
            SkipSemicolons(t, ref pos);
            if (pos >= t.Count) return null;
            Token first = t[pos];
            if (first.Is("BEGIN") && !(pos + 1 < t.Count && t[pos + 1].IsAny("TRAN", "TRANSACTION")))
            {
                pos++;
                BlockStmt block = new BlockStmt();
                while (true)
                {
                    SkipSemicolons(t, ref pos);
                    if (pos >= t.Count) throw new TsqlException("Incorrect syntax: BEGIN without END.");
                    if (t[pos].Is("END")) { pos++; return block; }
                    block.Body.Add(ParseStatement(t, ref pos));
                }
            }
            if (first.Is("IF") || first.Is("WHILE"))
            {
                pos++;
                List<Token> cond = ReadTokens(t, ref pos, true);
                Stmt body = ParseStatement(t, ref pos);
                if (body == null) throw new TsqlException("Incorrect syntax near '" + first.Text + "'.");
                if (first.Is("WHILE")) return new WhileStmt { Cond = cond, Body = body };
                IfStmt ifs = new IfStmt { Cond = cond, Then = body };
                int p = pos;
                SkipSemicolons(t, ref p);
                if (p < t.Count && t[p].Is("ELSE"))
                {
                    pos = p + 1;
                    ifs.Else = ParseStatement(t, ref pos);
                }
                return ifs;
            }
            if (first.Is("ELSE") || first.Is("END"))
                throw new TsqlException("Incorrect syntax near '" + first.Text + "'.");
            // CREATE PROC or FUNCTION takes every token to the end of the batch wherever it
            // stands; SQL Server rejects it unless it is the first statement of its batch.
            if (first.Is("CREATE") && pos + 1 < t.Count && t[pos + 1].IsAny("PROC", "PROCEDURE", "FUNCTION"))
            {
                SqlStmt module = new SqlStmt { Tokens = t.GetRange(pos, t.Count - pos) };
                pos = t.Count;
                return module;
            }
            return new SqlStmt { Tokens = ReadTokens(t, ref pos, false) };
        }

        /// <summary>
        /// Reads one statement (or an IF/WHILE condition): it ends where the next statement keyword
        /// stands outside parentheses, except SELECT after UNION or as an INSERT's source, the SET of
        /// an UPDATE and the END/ELSE of a CASE.
        /// </summary>
        private static List<Token> ReadTokens(List<Token> t, ref int pos, bool condition)
        {
            List<Token> result = new List<Token>();
            int depth = 0, caseDepth = 0;
            bool isUpdate = !condition && t[pos].Is("UPDATE");
            bool isInsert = !condition && t[pos].Is("INSERT");
            bool setSeen = false, sourceSeen = false;
            for (int i = pos; i < t.Count; i++)
            {
                Token k = t[i];
                if ((condition || i > pos) && depth == 0)
                {
                    if (k.IsSym(";"))
                    {
                        pos = i + (condition ? 0 : 1);
                        return result;
                    }
                    if (k.Kind == TokenKind.Word && caseDepth == 0 && StatementWords.Contains(k.Text))
                    {
                        bool goesOn = false;
                        if (k.Is("SELECT"))
                        {
                            Token prev = result.Count > 0 ? result[result.Count - 1] : null;
                            goesOn = (prev != null && prev.IsAny("UNION", "ALL", "EXCEPT", "INTERSECT")) || (isInsert && !sourceSeen);
                        }
                        else if (k.Is("SET") && isUpdate && !setSeen)
                        {
                            goesOn = true;
                            setSeen = true;
                        }
                        if (!goesOn)
                        {
                            pos = i;
                            return result;
                        }
                    }
                    if (isInsert && k.IsAny("VALUES", "SELECT")) sourceSeen = true;
                }
                if (k.IsSym("(")) depth++;
                else if (k.IsSym(")")) depth--;
                else if (k.Is("CASE")) caseDepth++;
                else if (k.Is("END") && caseDepth > 0) caseDepth--;
                result.Add(k);
            }
            pos = t.Count;
            return result;
        }
    }
}
