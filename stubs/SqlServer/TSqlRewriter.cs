// Stand-in for Microsoft SQL Server: rewrites only the T-SQL forms the code sends into MariaDB SQL.
//   WITH (NOLOCK)                      -> dropped
//   dbo.name                           -> name
//   CONVERT(type, x)                   -> CAST(x AS type)
//   'a' + 'b'                          -> CONCAT('a','b')
//   EXEC p 'a','b'                     -> CALL p('a','b')
//   DECLARE @t TABLE(...)              -> a temporary table tv_t, and @t -> tv_t
//   DECLARE @v type = expr             -> SET @v = expr (a user variable)
//   FROM f(args), f a table function   -> CALL f(args) first (the procedure fills a temporary
//                                         table named f), then FROM f
// A batch holding DECLARE is split into separate statements. String literals are never touched.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace SqlServerStub
{
    /// <summary>
    /// Masks string literals, rewrites the whole text with regexes, splits a batch containing
    /// DECLARE at statement keywords, renames table variables, turns each statement into one or
    /// more MariaDB statements joined by semicolons, then restores the literals.
    /// </summary>
    public static class TSqlRewriter
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private static readonly Regex NoLock = new Regex(@"\bWITH\s*\(\s*NOLOCK\s*\)", Options);
        private static readonly Regex Dbo = new Regex(@"\bdbo\.", Options);
        private static readonly Regex Convert = new Regex(@"\bCONVERT\s*\(", Options);
        private static readonly Regex Literal = new Regex("\u0001\\d+\u0002");
        private static readonly Regex Concat = new Regex("\u0001\\d+\u0002(\\s*\\+\\s*\u0001\\d+\u0002)+");
        private static readonly Regex TableVariable = new Regex(@"^\s*DECLARE\s+@(\w+)\s+TABLE\s*\((.*)\)\s*$", Options);
        private static readonly Regex ScalarVariable = new Regex(@"^\s*DECLARE\s+(@\w+)\s+\w+(\s*\([^)]*\))?\s*=\s*(.*)$", Options);
        private static readonly Regex Exec = new Regex(@"^\s*EXEC(UTE)?\s+(\w+)\s*(.*?)\s*$", Options);
        private static readonly Regex TableFunction = new Regex(@"\bFROM\s+(\w+)\s*\(", Options);
        private static readonly Regex Word = new Regex(@"[()]|\b[A-Za-z_]+\b");
        private static readonly HashSet<string> StatementWords = new HashSet<string>(
            new[] { "DECLARE", "INSERT", "SELECT", "SET", "UPDATE", "DELETE", "EXEC", "EXECUTE", "CALL", "CREATE", "DROP" },
            StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> SetWords = new HashSet<string>(
            new[] { "UNION", "ALL", "EXCEPT", "INTERSECT" }, StringComparer.OrdinalIgnoreCase);

        public static string Rewrite(string sql)
        {
            var literals = new List<string>();
            string text = Mask(sql, literals);
            // Without the hint, reads use MariaDB's normal isolation instead of the dirty reads
            // NOLOCK gives on SQL Server.
            text = NoLock.Replace(text, "");
            text = Dbo.Replace(text, "");
            text = RewriteConvert(text);
            // Only a chain of plain literals becomes CONCAT; a + beside a column or variable
            // stays, and MariaDB reads it as numeric addition rather than string joining.
            text = Concat.Replace(text, m => "CONCAT(" + string.Join(",", Literal.Matches(m.Value).Cast<Match>().Select(x => x.Value)) + ")");

            List<string> statements = Regex.IsMatch(text, @"\bDECLARE\b", Options) ? Split(text) : new List<string> { text };
            var tableVariables = statements.Select(s => TableVariable.Match(s)).Where(m => m.Success).Select(m => m.Groups[1].Value).ToList();
            var output = new List<string>();
            foreach (string statement in statements)
            {
                string s = statement;
                foreach (string name in tableVariables)
                    s = Regex.Replace(s, "@" + name + @"\b", "tv_" + name);
                output.AddRange(RewriteStatement(s));
            }
            return Unmask(string.Join(";\n", output), literals);
        }

        private static IEnumerable<string> RewriteStatement(string s)
        {
            Match m = Regex.Match(s, @"^\s*DECLARE\s+(tv_\w+)\s+TABLE\s*\((.*)\)\s*$", Options);
            if (m.Success)
            {
                // A temporary table lasts for the whole session, unlike a T-SQL table variable
                // that ends with its batch, so any earlier table of that name is dropped first.
                yield return "DROP TEMPORARY TABLE IF EXISTS " + m.Groups[1].Value;
                yield return "CREATE TEMPORARY TABLE " + m.Groups[1].Value + " (" + m.Groups[2].Value + ")";
                yield break;
            }
            m = ScalarVariable.Match(s);
            if (m.Success)
            {
                // A user variable likewise keeps its value for the rest of the session, while a
                // T-SQL local variable ends with its batch.
                yield return "SET " + m.Groups[1].Value + " = " + m.Groups[3].Value;
                yield break;
            }
            m = Exec.Match(s);
            if (m.Success)
            {
                yield return "CALL " + m.Groups[2].Value + "(" + m.Groups[3].Value + ")";
                yield break;
            }
            m = TableFunction.Match(s);
            while (m.Success)
            {
                int open = m.Index + m.Length - 1;
                int close = Closing(s, open);
                yield return "CALL " + m.Groups[1].Value + s.Substring(open, close - open + 1);
                s = s.Substring(0, open) + s.Substring(close + 1);
                m = TableFunction.Match(s, m.Index + 4);
            }
            yield return s;
        }

        // Splits a T-SQL batch written without semicolons into its statements.
        private static List<string> Split(string text)
        {
            var statements = new List<string>();
            int depth = 0, start = 0;
            string kind = null, previous = null;
            bool insertHasSource = false;
            foreach (Match w in Word.Matches(text))
            {
                string word = w.Value;
                if (word == "(") { depth++; continue; }
                if (word == ")") { depth--; continue; }
                if (depth > 0) continue;
                string upper = word.ToUpperInvariant();
                if (StatementWords.Contains(upper))
                {
                    bool continues = kind != null && (
                        (upper == "SELECT" && (SetWords.Contains(previous ?? "") || (kind == "INSERT" && !insertHasSource))) ||
                        (upper == "SET" && kind == "UPDATE"));
                    if (upper == "SELECT" && kind == "INSERT") insertHasSource = true;
                    if (!continues)
                    {
                        if (kind != null) statements.Add(text.Substring(start, w.Index - start).Trim());
                        start = w.Index;
                        kind = upper == "EXECUTE" ? "EXEC" : upper;
                        insertHasSource = false;
                    }
                }
                else if (upper == "VALUES" && kind == "INSERT")
                {
                    insertHasSource = true;
                }
                previous = upper;
            }
            statements.Add(text.Substring(start).Trim());
            return statements.Where(s => s.Length > 0).ToList();
        }

        private static string RewriteConvert(string text)
        {
            Match m;
            while ((m = Convert.Match(text)).Success)
            {
                int open = m.Index + m.Length - 1;
                int close = Closing(text, open);
                string inside = text.Substring(open + 1, close - open - 1);
                int comma = TopLevelComma(inside);
                text = text.Substring(0, m.Index) + "CAST(" + inside.Substring(comma + 1).Trim() + " AS " + inside.Substring(0, comma).Trim() + ")" + text.Substring(close + 1);
            }
            return text;
        }

        private static int Closing(string text, int open)
        {
            int depth = 0;
            for (int i = open; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')' && --depth == 0) return i;
            }
            throw new ArgumentException("Unbalanced parentheses in SQL: " + text);
        }

        private static int TopLevelComma(string text)
        {
            int depth = 0;
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] == '(') depth++;
                else if (text[i] == ')') depth--;
                else if (text[i] == ',' && depth == 0) return i;
            }
            throw new ArgumentException("CONVERT without a value: " + text);
        }

        // Replaces every 'string literal' by a numbered marker so that no rewrite touches it.
        private static string Mask(string sql, List<string> literals)
        {
            var sb = new StringBuilder();
            int i = 0;
            while (i < sql.Length)
            {
                if (sql[i] != '\'') { sb.Append(sql[i++]); continue; }
                int j = i + 1;
                while (j < sql.Length && !(sql[j] == '\'' && (j + 1 >= sql.Length || sql[j + 1] != '\''))) j += sql[j] == '\'' ? 2 : 1;
                literals.Add(sql.Substring(i, Math.Min(j + 1, sql.Length) - i));
                sb.Append('\u0001').Append(literals.Count - 1).Append('\u0002');
                i = j + 1;
            }
            return sb.ToString();
        }

        private static string Unmask(string text, List<string> literals)
        {
            return Literal.Replace(text, m => literals[int.Parse(m.Value.Substring(1, m.Value.Length - 2))]);
        }
    }
}
