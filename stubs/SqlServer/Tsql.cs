// 替身 (stand-in) 的一部分: 把项目发给 SQL Server 的 T-SQL 改写成 MariaDB (sql_mode='MSSQL') 的方言.
// 只改项目的语句用到的写法; 字符串常量先换成占位符, 改写不碰其内容.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace SqlServer
{
    /// <summary>
    /// Rewrite first swaps each quoted string for a numbered placeholder, so later patterns never
    /// match inside string contents; dates written as M/d/yyyy become yyyy-M-d before the string is
    /// stored. Calls to datediff, datepart, dateadd, len and convert are then rebuilt by Call. Call
    /// uses Close to find the matching parenthesis, splits the arguments only at commas outside
    /// nested parentheses, and leaves a call unchanged when its arguments do not fit. After that,
    /// an update through a derived table is flattened onto its base table, and the ordered rules
    /// are applied. Finally, select top n becomes a limit at the end of its enclosing parenthesis
    /// or statement, and the placeholders are restored.
    /// </summary>
    public static class Tsql
    {
        private const RegexOptions IO = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        private const string L = @"\x01\d+\x02"; // 占位的字符串常量
        private static readonly Regex literal = new Regex(@"'(?:[^']|'')*'");

        /// <summary>update T [join ..] set .. output inserted.x/deleted.x,.. [where ..]: 组 2 表, 3 联接与 set, 4 输出列, 5 条件 (由命令分步执行)</summary>
        public static readonly Regex UpdateOutput = new Regex(@"^(\s*update\s+)(\w+)(\s+(?:(?:left\s+|inner\s+)?join\s+.+?\s+)?set\s+.+?)\s+output\s+(.+?)(\s+where\s+.*)?$", IO);

        /// <summary>with (nolock): 该句读未提交的行 (SQL Server 的 READ UNCOMMITTED)</summary>
        public static readonly Regex NoLock = new Regex(@"\bwith\s*\(\s*nolock\s*\)", IO);

        // T-SQL 日期部分 -> MariaDB 单位, 及截到该单位的格式 (DATEDIFF 数的是跨过的边界)
        private static readonly Dictionary<string, string[]> parts = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
        // CONVERT(varchar, 日期, 样式) 的样式 -> date_format 格式
        private static readonly Dictionary<string, string> styles = new Dictionary<string, string>
        {
            { "120", "%Y-%m-%d %H:%i:%s" }, { "23", "%Y-%m-%d" }, { "110", "%m-%d-%Y" }, { "112", "%Y%m%d" }, { "108", "%H:%i:%s" }
        };

        static Tsql()
        {
            foreach (string line in new[] { "year yy yyyy:YEAR:%Y-01-01", "month mm m:MONTH:%Y-%m-01", "day dd d:DAY:%Y-%m-%d",
                "hour hh:HOUR:%Y-%m-%d %H:00:00", "minute mi n:MINUTE:%Y-%m-%d %H:%i:00", "second ss s:SECOND:%Y-%m-%d %H:%i:%s" })
            {
                string[] p = line.Split(new[] { ':' }, 3);
                foreach (string name in p[0].Split(' '))
                {
                    parts[name] = new[] { p[1], p[2] };
                }
            }
        }

        // 按序的正则改写 (占位后的语句上)
        private static readonly (Regex, MatchEvaluator)[] rules = new (string, string)[]
        {
            (@"\s*\bwith\s*\(\s*(?:nolock|holdlock)\s*\)", " "), // "with (nolock)where" 后的词不粘连
            (@"\[dbo\]\.|\bdbo\.", ""),
            (@"\b(?:non)?clustered\b\s*", ""),
            (@"\[(?:n(?=varchar|char|text))?(varchar|char|text|(?:tiny|small|big)?int|decimal|numeric|float|real|bit|datetime|date|time|money|image)\]", "$1"), // n 类型也用库的 utf8mb4
            (@"\bn?varchar\s*\(\s*max\s*\)\s*", "longtext "),
            (@"\bidentity\s*\(\s*\d+\s*,\s*\d+\s*\)", "AUTO_INCREMENT"),
            (@"\bisnull\s*\(", "ifnull("),
            (@"\bgetdate\s*\(\s*\)", "now()"),
            (@"\bnewid\s*\(\s*\)", "uuid()"),
            (@"\bcharindex\s*\(", "locate("),
            (@"(\bcast\s*\([^()]*\bas\s+)n?varchar\b(?!\s*\()", "$1char"),
            (@"\bobject_id\s*\(\s*N?(" + L + @")\s*(?:,\s*N?" + L + @"\s*)?\)", "(select 1 from information_schema.tables where table_schema=database() and table_name=$1)"),
            (@"([\w.@]+)\s+in\s*\(\s*select\s+cast\s*\(\s*value\s+as\s+int\s*\)\s+from\s+string_split\s*\(\s*([\w.@]+)\s*,\s*" + L + @"\s*\)\s*\)", "find_in_set($1,$2)"),
            // stuff((select ','+x from (select x from A union all select x from B) as t for xml path('')),1,1,'') -> 两段 group_concat 相连
            // (MariaDB 的派生表里不能引用外层的列)
            (@"\bstuff\s*\(\s*\(\s*select\s+(" + L + @")\s*\+\s*(\w+)\s+from\s*\(\s*select\s+\2\s+from\s+(.+?)\s+union\s+all\s+select\s+\2\s+from\s+(.+?)\)\s*as\s+\w+\s+for\s+xml\s+path\s*\(\s*" + L + @"\s*\)\s*\)\s*,\s*1\s*,\s*1\s*,\s*(" + L + @")\s*\)",
                "nullif(concat_ws($1,(select group_concat($2 separator $1) from $3),(select group_concat($2 separator $1) from $4)),$5)"),
            // stuff((select ','+x from .. [order by ..] for xml path('')),1,1,'') -> group_concat
            (@"\bstuff\s*\(\s*\(\s*select\s+(" + L + @")\s*\+\s*(.+?)\s+from\s+(.+?)(?:\s+(order\s+by\s+.+?))?\s+for\s+xml\s+path\s*\(\s*" + L + @"\s*\)\s*\)\s*,\s*1\s*,\s*1\s*,\s*" + L + @"\s*\)",
                "(select group_concat($2 $4 separator $1) from $3)"),
            // 字符串的 + 连接 (一边是字符串常量、char(n) 或转成字符的 cast; 其前连着的列/参数的 + 也是) -> ||
            (@"(" + L + @"|\bchar\s*\(\s*\d+\s*\)|\bcast\s*\([^()]*\bas\s+n?(?:var)?char\b[^()]*(?:\(\s*\d+\s*\))?\s*\))\s*\+", "$1 ||"),
            (@"\+\s*(?=(?:[@\w.]+\s*\+\s*)*(?:N?" + L + @"|char\s*\(\s*\d+\s*\)|cast\s*\([^()]*\bas\s+n?(?:var)?char\b))", "|| "),
            (@"(\brow_number\s*\(\s*\)\s*over\s*\((?:[^()]|\([^()]*\))*\)\s*\w+)\s*,\s*\*", "*,$1"),
            (@"\bdeclare\s+@\w+\s+\w+(?:\s*\(\s*\d+\s*\))?\s*;", ""),
            // 文本列与其续列相加 (mallitem_goodsitem+mallitem_goodsitem2: 规格名的两段) -> ||
            (@"\b([A-Za-z_]\w*)\s*\+\s*\1(\d)\b", "$1 || $1$2"),
            // insert .. output inserted.k values(..) -> insert .. values(..) returning k
            (@"^(\s*insert\s+into\s+[^(]+\([^)]*\))\s*output\s+(.+?)\s+(values\s*\(.*\))\s*;?\s*$", "$1 $3 returning $2"),
            (@"(?<=\breturning\b.*)\binserted\.", ""),
            // update T set .. from T [join ..] where .. -> update T [join ..] set .. where ..
            (@"^(\s*update\s+)(\w+)(\s+set\s+.+?)\s+from\s+\2\b(.*?)(\s+where\s+.*)?$", "$1$2$4$3$5"),
            // update top (n) T set .. -> update T set .. limit n
            (@"^(\s*update\s+)top\s*\(\s*(\d+)\s*\)\s+(.*?)\s*;?\s*$", "$1$3 limit $2"),
            // cross apply STRING_SPLIT(x, ',') -> 每段一行的 json_table (列 value)
            (@"\bcross\s+apply\s+string_split\s*\(\s*([\w.@]+)\s*,\s*N?(" + L + @")\s*\)",
                "join json_table(concat('[\"',replace($1,$2,'\",\"'),'\"]'),'$$[*]' columns(value varchar(1000) path '$$')) as string_split"),
        }.Select(r => (new Regex(r.Item1, IO), (MatchEvaluator)(m => m.Result(r.Item2)))).ToArray();

        /// <summary>update a set .. from (select 列,.. from T [where ..]) as a [where ..]: 组 1 update, 2 别名, 3 set (及 output), 4 列, 5 表, 6 内条件, 7 外条件</summary>
        private static readonly Regex updateDerived = new Regex(@"^(\s*update\s+)(\w+)(\s+set\s+.+?)\s+from\s+\(\s*select\s+(.+?)\s+from\s+(\w+)(?:\s+where\s+(.+?))?\s*\)\s*as\s+\2\b(?:\s+where\s+(.*))?$", IO);

        private static readonly Regex top = new Regex(@"\bselect\s+(distinct\s+)?top\s*\(?\s*(\d+)\s*\)?\s+", IO);

        /// <summary>T-SQL 改写成 MariaDB 的语句</summary>
        public static string Rewrite(string sql)
        {
            var lits = new List<string>();
            Func<string, string> hold = s => { lits.Add(s); return "\x01" + (lits.Count - 1) + "\x02"; };
            // 'M/d/yyyy ..' 是 SQL Server (us_english) 认的日期常量 (DBHelper 长时间段的 set @startdate='..')
            sql = literal.Replace(sql, m => hold(Regex.Replace(m.Value, @"^'(\d{1,2})/(\d{1,2})/(\d{4})\b", "'$3-$1-$2")));

            sql = Call(sql, "datediff", a => parts.TryGetValue(a[0], out string[] p) && a.Length == 3
                ? "timestampdiff(" + p[0] + ",date_format(" + a[1] + "," + hold("'" + p[1] + "'") + "),date_format(" + a[2] + "," + hold("'" + p[1] + "'") + "))" : null);
            sql = Call(sql, "datepart", a => parts.TryGetValue(a[0], out string[] p) && a.Length == 2 ? "extract(" + p[0] + " from " + a[1] + ")" : null);
            sql = Call(sql, "dateadd", a => parts.TryGetValue(a[0], out string[] p) && a.Length == 3 ? "timestampadd(" + p[0] + "," + a[1] + "," + a[2] + ")" : null);
            sql = Call(sql, "len", a => a.Length == 1 ? "char_length(rtrim(" + a[0] + "))" : null); // LEN 不计尾部空格
            sql = Call(sql, "convert", a =>
            {
                if (a.Length == 2)
                {
                    return "cast(" + a[1] + " as " + a[0] + ")";
                }
                Match n = Regex.Match(a[0], @"^n?(?:var)?char\s*(?:\(\s*(\d+)\s*\))?$", IO);
                if (a.Length != 3 || !n.Success || !styles.TryGetValue(a[2], out string f))
                {
                    return null;
                }
                string s = "date_format(" + a[1] + "," + hold("'" + f + "'") + ")";
                return n.Groups[1].Success ? "left(" + s + "," + n.Groups[1].Value + ")" : s;
            });

            // 经派生表的 update (MariaDB 不能更新派生表) -> 直接 update 其表, 条件合并, 派生列名换回其式
            sql = updateDerived.Replace(sql, m =>
            {
                var alias = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (int i = 0, depth = 0, start = 0; i <= m.Groups[4].Value.Length; i++)
                {
                    char c = i < m.Groups[4].Value.Length ? m.Groups[4].Value[i] : ',';
                    depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                    if (c == ',' && depth == 0)
                    {
                        Match a = Regex.Match(m.Groups[4].Value.Substring(start, i - start), @"^\s*(.+?)\s+as\s+(\w+)\s*$", IO);
                        if (a.Success)
                        {
                            alias[a.Groups[2].Value] = "(" + a.Groups[1].Value + ")";
                        }
                        start = i + 1;
                    }
                }
                string where = string.Join(" and ", new[] { m.Groups[6], m.Groups[7] }.Where(g => g.Success).Select(g => "(" + g.Value + ")"));
                string result = m.Groups[1].Value + m.Groups[5].Value + m.Groups[3].Value + (where == "" ? "" : " where " + where);
                result = Regex.Replace(result, @"\b" + m.Groups[2].Value + @"\.", "", IO); // b.列 -> 列
                return alias.Count == 0 ? result : Regex.Replace(result, @"\b(?:" + string.Join("|", alias.Keys) + @")\b", x => alias[x.Value], IO);
            });

            foreach ((Regex re, MatchEvaluator ev) in rules)
            {
                sql = re.Replace(sql, ev);
            }

            // select top n .. -> select .. limit n (在所在括号或语句的末尾)
            for (Match m = top.Match(sql); m.Success; m = top.Match(sql))
            {
                int end = Close(sql, m.Index + m.Length, true);
                sql = sql.Substring(0, m.Index) + "select " + m.Groups[1].Value + sql.Substring(m.Index + m.Length, end - m.Index - m.Length).TrimEnd()
                      + " limit " + m.Groups[2].Value + sql.Substring(end);
            }

            return Regex.Replace(sql, @"\x01(\d+)\x02", m => lits[int.Parse(m.Groups[1].Value)]);
        }

        /// <summary>从 start 起找所在括号的右括号 (或 ';' / 结尾) 的位置</summary>
        private static int Close(string sql, int start, bool stopAtSemicolon)
        {
            int depth = 0, i = start;
            for (; i < sql.Length; i++)
            {
                char c = sql[i];
                if (c == '(')
                {
                    depth++;
                }
                else if (c == ')' && depth-- == 0 || c == ';' && depth == 0 && stopAtSemicolon)
                {
                    break;
                }
            }
            return i;
        }

        /// <summary>把函数调用 name(a, b, ..) 换成 f(参数) 的结果; f 返回 null 时不动</summary>
        private static string Call(string sql, string name, Func<string[], string> f)
        {
            var re = new Regex(@"\b" + name + @"\s*\(", IO);
            for (Match m = re.Match(sql); m.Success; m = re.Match(sql, m.Index + 1))
            {
                int start = m.Index + m.Length, end = Close(sql, start, false);
                if (end >= sql.Length)
                {
                    break;
                }
                var args = new List<string>();
                for (int i = start, depth = 0; i <= end; i++)
                {
                    char c = sql[i];
                    depth += c == '(' ? 1 : c == ')' ? -1 : 0;
                    if (i == end || c == ',' && depth == 0)
                    {
                        args.Add(sql.Substring(start, i - start).Trim());
                        start = i + 1;
                    }
                }
                string call = f(args.ToArray());
                if (call != null)
                {
                    sql = sql.Substring(0, m.Index) + call + sql.Substring(end + 1);
                }
            }
            return sql;
        }
    }
}
