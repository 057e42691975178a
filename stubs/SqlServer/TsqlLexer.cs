// Stand-in for SQL Server (not the real server): splits T-SQL text into tokens for the
// interpreter in TsqlEngine.cs.
using System;
using System.Collections.Generic;
using System.Text;

namespace SqlServerStandIn
{
    internal enum TokenKind { Word, Ident, Variable, Temp, String, Number, Symbol, Raw }

    internal class Token
    {
        public TokenKind Kind;
        public string Text;
        public int Pos;

        public Token(TokenKind kind, string text, int pos = -1)
        {
            Kind = kind;
            Text = text;
            Pos = pos;
        }

        public bool Is(string word)
        {
            return Kind == TokenKind.Word && string.Equals(Text, word, StringComparison.OrdinalIgnoreCase);
        }

        public bool IsAny(params string[] words)
        {
            foreach (string w in words)
                if (Is(w)) return true;
            return false;
        }

        public bool IsSym(string s)
        {
            return Kind == TokenKind.Symbol && Text == s;
        }

        /// <summary>SQLite text of this token.</summary>
        public string Render()
        {
            switch (Kind)
            {
                case TokenKind.Ident:
                case TokenKind.Temp:
                    return "\"" + Text.Replace("\"", "\"\"") + "\"";
                case TokenKind.String:
                    return "'" + Text.Replace("'", "''") + "'";
                default:
                    return Text;
            }
        }

        public override string ToString()
        {
            return Render();
        }
    }

    internal static class TsqlLexer
    {
        public static List<Token> Tokenize(string sql)
        {
            List<Token> tokens = new List<Token>();
            int i = 0, n = sql.Length;
            while (i < n)
            {
                char c = sql[i];
                if (char.IsWhiteSpace(c)) { i++; continue; }
                if (c == '-' && i + 1 < n && sql[i + 1] == '-')
                {
                    while (i < n && sql[i] != '\n') i++;
                    continue;
                }
                if (c == '/' && i + 1 < n && sql[i + 1] == '*')
                {
                    int end = sql.IndexOf("*/", i + 2, StringComparison.Ordinal);
                    i = end < 0 ? n : end + 2;
                    continue;
                }
                int start = i;
                if (c == '\'' || ((c == 'N' || c == 'n') && i + 1 < n && sql[i + 1] == '\''))
                {
                    if (c != '\'') i++;
                    tokens.Add(new Token(TokenKind.String, ReadQuoted(sql, ref i, '\'', '\''), start));
                    continue;
                }
                if (c == '[')
                {
                    tokens.Add(new Token(TokenKind.Ident, ReadQuoted(sql, ref i, '[', ']'), start));
                    continue;
                }
                if (c == '"')
                {
                    tokens.Add(new Token(TokenKind.Ident, ReadQuoted(sql, ref i, '"', '"'), start));
                    continue;
                }
                // Digits and dots are read as one number, so 1E5 splits into 1 and the word E5,
                // and 1.2.3 stays one token; SQL Server reads 1E5 as a float literal.
                if (char.IsDigit(c) || (c == '.' && i + 1 < n && char.IsDigit(sql[i + 1])))
                {
                    while (i < n && (char.IsDigit(sql[i]) || sql[i] == '.')) i++;
                    tokens.Add(new Token(TokenKind.Number, sql.Substring(start, i - start), start));
                    continue;
                }
                if (c == '@' || c == '#' || char.IsLetter(c) || c == '_')
                {
                    i++;
                    while (i < n && (char.IsLetterOrDigit(sql[i]) || sql[i] == '_' || sql[i] == '@' || sql[i] == '#' || sql[i] == '$')) i++;
                    string word = sql.Substring(start, i - start);
                    TokenKind kind = c == '@' ? TokenKind.Variable : c == '#' ? TokenKind.Temp : TokenKind.Word;
                    tokens.Add(new Token(kind, word, start));
                    continue;
                }
                string two = i + 1 < n ? sql.Substring(i, 2) : "";
                if (two == "<>" || two == "!=" || two == "<=" || two == ">=")
                {
                    tokens.Add(new Token(TokenKind.Symbol, two, start));
                    i += 2;
                    continue;
                }
                // Only these single symbols are known: the bitwise & | ^ ~ that SQL Server accepts
                // throw here, and += is read as two separate tokens.
                if ("(),;.=<>+-*/%".IndexOf(c) >= 0)
                {
                    tokens.Add(new Token(TokenKind.Symbol, c.ToString(), start));
                    i++;
                    continue;
                }
                throw new TsqlException("Incorrect syntax near '" + c + "'.");
            }
            return tokens;
        }

        private static string ReadQuoted(string sql, ref int i, char open, char close)
        {
            StringBuilder sb = new StringBuilder();
            i++;
            while (i < sql.Length)
            {
                if (sql[i] == close)
                {
                    if (i + 1 < sql.Length && sql[i + 1] == close)
                    {
                        sb.Append(close);
                        i += 2;
                        continue;
                    }
                    i++;
                    return sb.ToString();
                }
                sb.Append(sql[i++]);
            }
            throw new TsqlException("Unclosed quotation mark after the character string '" + sb + "'.");
        }
    }
}
