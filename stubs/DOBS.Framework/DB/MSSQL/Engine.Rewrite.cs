// Stand-in replacing the maker's DOBS.Framework (own code written from its callers).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;

[assembly: InternalsVisibleTo("PELRIMEX.Tests")]

namespace DOBS.Framework.DB.MSSQL
{
    /// <summary>
    /// The T-SQL to PostgreSQL rewrite: only the idioms the program's SQL uses. Text inside
    /// '...' literals, "..." identifiers and comments is left alone.
    /// </summary>
    public partial class Engine
    {
        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;
        private static readonly Regex rxTop = new Regex(@"\Gselect\s+top\s+(\d+)\s+", Options);
        private static readonly Regex rxExec = new Regex(@"\Gexec(?:ute)?\s+(?:dbo\s*\.\s*)?([A-Za-z_][A-Za-z0-9_]*)", Options);
        private static readonly Regex rxDelete = new Regex(@"\Gdelete(\s+)(?!from\b)(?=[A-Za-z_""\[])", Options);
        private static readonly Regex rxSysDateTime = new Regex(@"\Gsysdatetime\s*\(\s*\)", Options);
        private static readonly Regex rxIsNull = new Regex(@"\Gisnull\s*\(", Options);
        private static readonly Regex rxNoLock = new Regex(@"\Gwith\s*\(\s*nolock\s*\)", Options);
        private static readonly Regex rxCall = new Regex(@"\G(dateadd|convert)\s*\(", Options);
        private static readonly Regex rxBracket = new Regex(@"\G\[([A-Za-z_][A-Za-z0-9_]*)\]", Options);
        private static readonly Regex rxParameter = new Regex(@"\G@([A-Za-z_][A-Za-z0-9_]*)", Options);

        /// <summary>
        /// SYSDATETIME() → localtimestamp; isnull( → coalesce(; with (nolock) dropped;
        /// dateadd(unit, n, x) → dateadd('unit', n, x); convert(datetime, x) → cast(x as timestamp);
        /// convert(type, x[, style]) → convert('type', x[, style]); select top N … → select … limit N;
        /// exec dbo.name args → select * from name(args); [name] → "name";
        /// delete tb_x where → delete from tb_x where.
        /// </summary>
        internal static string Rewrite(string tsql)
        {
            if (string.IsNullOrEmpty(tsql)) return tsql;
            return Calls(Top(tsql), true);
        }

        /// <summary>The distinct @names outside literals, in order of first appearance.</summary>
        internal static List<string> ParameterNames(string sql)
        {
            var names = new List<string>();
            for (int i = 0; i < sql.Length;)
            {
                int j = Skip(sql, i);
                if (j != i) { i = j; continue; }
                Match m;
                if (sql[i] == '@' && (i == 0 || (sql[i - 1] != '@' && !IsWord(sql[i - 1]))) && (m = rxParameter.Match(sql, i)).Success)
                {
                    string name = m.Groups[1].Value;
                    if (!names.Exists(n => string.Equals(n, name, StringComparison.OrdinalIgnoreCase))) names.Add(name);
                    i += m.Length;
                    continue;
                }
                i++;
            }
            return names;
        }

        // select top N ... → select ... limit N, the limit going at the end of that statement.
        private static string Top(string s)
        {
            for (int i = 0; i < s.Length;)
            {
                int j = Skip(s, i);
                if (j != i) { i = j; continue; }
                Match m;
                if (WordStart(s, i) && (m = rxTop.Match(s, i)).Success)
                {
                    int from = i + m.Length;
                    int end = StatementEnd(s, from);
                    int cut = end;
                    while (cut > from && char.IsWhiteSpace(s[cut - 1])) cut--;
                    s = s.Substring(0, i + 6) + " " + s.Substring(from, cut - from) + " limit " + m.Groups[1].Value + s.Substring(cut);
                    i += 7;
                    continue;
                }
                i++;
            }
            return s;
        }

        private static string Calls(string s, bool pStatementStart)
        {
            var sb = new StringBuilder(s.Length + 16);
            bool start = pStatementStart;
            for (int i = 0; i < s.Length;)
            {
                int j = Skip(s, i);
                if (j != i)
                {
                    if (s[i] == '\'' || s[i] == '"') start = false;
                    sb.Append(s, i, j - i);
                    i = j;
                    continue;
                }
                char c = s[i];
                if (char.IsWhiteSpace(c)) { sb.Append(c); i++; continue; }
                if (c == ';') { sb.Append(c); i++; start = true; continue; }
                Match m;
                if (start && (m = rxExec.Match(s, i)).Success)
                {
                    int end = StatementEnd(s, i + m.Length);
                    string args = Calls(s.Substring(i + m.Length, end - i - m.Length), false).Trim();
                    sb.Append("select * from ").Append(m.Groups[1].Value).Append('(').Append(args).Append(')');
                    i = end;
                    start = false;
                    continue;
                }
                if (start && (m = rxDelete.Match(s, i)).Success)
                {
                    sb.Append("delete from").Append(m.Groups[1].Value);
                    i += m.Length;
                    start = false;
                    continue;
                }
                start = false;
                bool word = WordStart(s, i);
                if (word && (m = rxSysDateTime.Match(s, i)).Success) { sb.Append("localtimestamp"); i += m.Length; continue; }
                if (word && (m = rxIsNull.Match(s, i)).Success) { sb.Append("coalesce("); i += m.Length; continue; }
                if (word && (m = rxNoLock.Match(s, i)).Success) { i += m.Length; continue; }
                if (word && (m = rxCall.Match(s, i)).Success)
                {
                    int open = i + m.Length - 1;
                    int close = Close(s, open);
                    if (close > open)
                    {
                        sb.Append(Call(m.Groups[1].Value.ToLowerInvariant(), Args(s.Substring(open + 1, close - open - 1))));
                        i = close + 1;
                        continue;
                    }
                }
                // [name] → "name", unless it follows a word or bracket directly (a subscript).
                if (c == '[' && (i == 0 || !(IsWord(s[i - 1]) || s[i - 1] == ']' || s[i - 1] == ')')) && (m = rxBracket.Match(s, i)).Success)
                {
                    sb.Append('"').Append(m.Groups[1].Value.ToLowerInvariant()).Append('"');
                    i += m.Length;
                    continue;
                }
                sb.Append(c);
                i++;
            }
            return sb.ToString();
        }

        private static string Call(string pName, List<string> pArgs)
        {
            List<string> args = pArgs.ConvertAll(a => Calls(a, false).Trim());
            if (pName == "dateadd" && args.Count == 3)
            {
                args[0] = Literal(args[0]);
            }
            else if (pName == "convert" && args.Count >= 2)
            {
                string type = Regex.Replace(args[0], @"\s+", "").ToLowerInvariant();
                if (type == "datetime") return $"cast({args[1]} as timestamp)";
                args[0] = Literal(type);
            }
            return pName + "(" + string.Join(", ", args) + ")";
        }

        private static string Literal(string pWord) => pWord.StartsWith("'") ? pWord : "'" + pWord.ToLowerInvariant().Replace("'", "''") + "'";

        private static bool IsWord(char c) => char.IsLetterOrDigit(c) || c == '_' || c == '@' || c == '#' || c == '$';

        private static bool WordStart(string s, int i) => i == 0 || !(IsWord(s[i - 1]) || s[i - 1] == '.');

        // End of a literal, quoted identifier or comment that starts at i; i when none starts there.
        private static int Skip(string s, int i)
        {
            char c = s[i];
            if (c == '\'' || c == '"')
            {
                for (int j = i + 1; j < s.Length; j++)
                {
                    if (s[j] != c) continue;
                    if (j + 1 < s.Length && s[j + 1] == c) { j++; continue; }
                    return j + 1;
                }
                return s.Length;
            }
            if (c == '-' && i + 1 < s.Length && s[i + 1] == '-')
            {
                int j = s.IndexOf('\n', i);
                return j < 0 ? s.Length : j;
            }
            if (c == '/' && i + 1 < s.Length && s[i + 1] == '*')
            {
                int j = s.IndexOf("*/", i + 2, StringComparison.Ordinal);
                return j < 0 ? s.Length : j + 2;
            }
            return i;
        }

        // Index of the ')' that closes the '(' at pOpen, or -1.
        private static int Close(string s, int pOpen)
        {
            int depth = 0;
            for (int i = pOpen; i < s.Length;)
            {
                int j = Skip(s, i);
                if (j != i) { i = j; continue; }
                if (s[i] == '(') depth++;
                else if (s[i] == ')' && --depth == 0) return i;
                i++;
            }
            return -1;
        }

        // Where the statement that goes on at pFrom ends: a ';' at its level, the ')' that closes
        // its enclosing parenthesis, or the end of the text.
        private static int StatementEnd(string s, int pFrom)
        {
            int depth = 0;
            for (int i = pFrom; i < s.Length;)
            {
                int j = Skip(s, i);
                if (j != i) { i = j; continue; }
                char c = s[i];
                if (c == '(') depth++;
                else if (c == ')') { if (depth == 0) return i; depth--; }
                else if (c == ';' && depth == 0) return i;
                i++;
            }
            return s.Length;
        }

        // The comma-separated arguments at the top level of s.
        private static List<string> Args(string s)
        {
            var args = new List<string>();
            int depth = 0, begin = 0;
            for (int i = 0; i < s.Length;)
            {
                int j = Skip(s, i);
                if (j != i) { i = j; continue; }
                char c = s[i];
                if (c == '(') depth++;
                else if (c == ')') depth--;
                else if (c == ',' && depth == 0) { args.Add(s.Substring(begin, i - begin)); begin = i + 1; }
                i++;
            }
            args.Add(s.Substring(begin));
            return args;
        }
    }
}
