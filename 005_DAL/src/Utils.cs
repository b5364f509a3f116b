/*
 * Static helpers for web and desktop programs. They cover an in-process cache with optional
 * per-key expiry; ID and random-number generation; path and client-IP lookup that use HttpContext
 * when present and the program directory otherwise; hashing; URL and Base64 encoding; and RSA
 * encryption with a small DER reader for PEM keys. There is also timestamp conversion and a
 * minimal .xlsx reader built on ZIP and XML parsing. Values and expiry times sit in two
 * dictionaries keyed alike, and expiry is checked only when a key is read.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web;
using System.Xml.Linq;

namespace CyriFen
{
    /// <summary>
    /// 常用工具 (网站与窗体程序通用, 无 HttpContext 时取程序目录)
    /// </summary>
    public class Utils
    {
        private static readonly ConcurrentDictionary<string, object> cache = new ConcurrentDictionary<string, object>();
        /// <summary>
        /// A key with no entry here never expires.
        /// </summary>
        private static readonly ConcurrentDictionary<string, DateTime> expires = new ConcurrentDictionary<string, DateTime>();
        private static readonly Random rnd = new Random();
        private static int idSeq = 0;

        /// <summary>
        /// 取 start 与其后第一个 end 之间的文本, 无则返回空
        /// </summary>
        public static string GetValue(string str, string start, string end)
        {
            // Ordinal search: GetValue("a[b]c", "[", "]") returns "b", and a missing start or end
            // gives "".
            int i = str.IndexOf(start, StringComparison.Ordinal);
            if (i < 0)
            {
                return "";
            }
            i += start.Length;
            int j = str.IndexOf(end, i, StringComparison.Ordinal);
            return j < 0 ? "" : str.Substring(i, j - i);
        }

        /// <summary>
        /// 写缓存, 值为 null 时清除
        /// </summary>
        public static void SetCache(string key, object value)
        {
            // Any earlier expiry is dropped first, so a plain set makes the entry permanent even
            // if it was once set with a timeout.
            expires.TryRemove(key, out _);
            if (value == null)
            {
                cache.TryRemove(key, out _);
            }
            else
            {
                cache[key] = value;
            }
        }

        /// <summary>
        /// 写缓存, seconds 秒后失效
        /// </summary>
        public static void SetCache(string key, object value, int seconds)
        {
            SetCache(key, value);
            // The expiry is written after the value, because SetCache(key, value) clears any
            // expiry.
            expires[key] = DateTime.Now.AddSeconds(seconds);
        }

        public static object GetCache(string key)
        {
            // Expired entries are removed lazily on read: the value and its expiry are both
            // cleared, so the lookup below returns null.
            if (expires.TryGetValue(key, out DateTime end) && end < DateTime.Now)
            {
                SetCache(key, null);
            }
            cache.TryGetValue(key, out object value);
            return value;
        }

        public static void RemoveAllCache()
        {
            // This clears values only; expiry entries stay until their key is set again or read
            // after its time.
            cache.Clear();
        }

        /// <summary>
        /// 生成唯一编号: 时间到毫秒加三位序号
        /// </summary>
        public static string CreateID
        {
            get
            {
                // The ID is 20 characters: 17 time digits plus three digits of a counter mod 1000.
                // For example, counter 1001 gives "001", so IDs in the same millisecond differ
                // unless they are 1000 calls apart.
                int seq = Interlocked.Increment(ref idSeq) % 1000;
                return DateTime.Now.ToString("yyyyMMddHHmmssfff") + seq.ToString("000");
            }
        }

        /// <summary>
        /// 程序所在目录 (以目录分隔符结尾)
        /// </summary>
        public static string GetCurrentPhysicalPath
        {
            get
            {
                // Trailing separators are trimmed before one is appended, so the result ends in
                // exactly one separator.
                return AppDomain.CurrentDomain.BaseDirectory.TrimEnd('/', '\\') + Path.DirectorySeparatorChar;
            }
        }

        /// <summary>
        /// 相对路径转物理路径
        /// </summary>
        public static string GetMapPath(string path)
        {
            // Leading separators are removed, so "\\Temp\\a.txt" and "Temp/a.txt" resolve the same
            // way. A web request uses "~/" with forward slashes; otherwise the path uses the
            // platform separator under the program directory.
            path = path.TrimStart('\\', '/');
            if (HttpContext.Current != null)
            {
                return HttpContext.Current.Server.MapPath("~/" + path.Replace('\\', '/'));
            }
            return Path.Combine(GetCurrentPhysicalPath, path.Replace('\\', Path.DirectorySeparatorChar));
        }

        public static string GetClientIP()
        {
            if (HttpContext.Current != null)
            {
                // The X-Forwarded-For header is tried first and returned as is, so it can hold
                // several comma-separated addresses. Otherwise the connection's address is used,
                // and outside a web request the method returns loopback.
                string ip = HttpContext.Current.Request.ServerVariables["HTTP_X_FORWARDED_FOR"];
                if (string.IsNullOrEmpty(ip))
                {
                    ip = HttpContext.Current.Request.UserHostAddress;
                }
                return ip;
            }
            return "127.0.0.1";
        }

        /// <summary>
        /// 左补零到指定长度
        /// </summary>
        public static string fillZero(string str, int len)
        {
            return str.PadLeft(len, '0');
        }

        public static bool IsEmpty(string str)
        {
            return string.IsNullOrWhiteSpace(str);
        }

        /// <summary>
        /// MD5 (UTF-8, 32位小写)
        /// </summary>
        public static string MD5(string str)
        {
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // Each of the 16 hash bytes becomes two lowercase hex digits, giving 32
                // characters.
                return string.Concat(md5.ComputeHash(Encoding.UTF8.GetBytes(str)).Select(b => b.ToString("x2")));
            }
        }

        /// <summary>
        /// MD5 (UTF-8, 32位大写)
        /// </summary>
        public static string MD52(string str)
        {
            return MD5(str).ToUpper();
        }

        /// <summary>
        /// URL 编码 (空格为 +, 其他为 %xx); 不用 HttpUtility: Mono 上它会换掉程序的配置系统
        /// </summary>
        public static string UrlEncode(string str, Encoding encoding)
        {
            StringBuilder sb = new StringBuilder();
            foreach (byte b in encoding.GetBytes(str))
            {
                // Works byte by byte after the string is encoded. The b < 128 test is needed
                // because a byte such as 0xE9, cast to char, counts as a letter. For example, "a
                // b中" in UTF-8 becomes "a+b%e4%b8%ad".
                char c = (char)b;
                sb.Append(char.IsLetterOrDigit(c) && b < 128 || "-_.!*()".IndexOf(c) >= 0 ? c.ToString() : c == ' ' ? "+" : "%" + b.ToString("x2"));
            }
            return sb.ToString();
        }

        public static string EncodeBase64(string code_type, string code)
        {
            return Convert.ToBase64String(Encoding.GetEncoding(code_type).GetBytes(code));
        }

        /// <summary>
        /// 时间戳 (秒或毫秒) 转本地时间
        /// </summary>
        public static DateTime ConvertStringToDateTime(string timeStamp)
        {
            long t = long.Parse(timeStamp);
            DateTime start = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc);
            // More than 10 digits is read as milliseconds: a 10-digit value is seconds and a
            // 13-digit value is milliseconds. Non-numeric input makes long.Parse throw.
            return (timeStamp.Length > 10 ? start.AddMilliseconds(t) : start.AddSeconds(t)).ToLocalTime();
        }

        /// <summary>
        /// 生成 min 到 max (含) 之间的随机数
        /// </summary>
        public static string CreateRnd(int min, int max)
        {
            // Random is not thread-safe, hence the lock. Next excludes its upper bound, so max + 1
            // makes max reachable; CreateRnd(1, 6) yields 1 to 6.
            lock (rnd)
            {
                return rnd.Next(min, max + 1).ToString();
            }
        }

        /// <summary>
        /// RSA 公钥加密 (PKCS#1), 返回 Base64
        /// </summary>
        public static string RSAEncrypt(string xmlPublicKey, string content)
        {
            using (var rsa = new RSACryptoServiceProvider())
            {
                rsa.FromXmlString(xmlPublicKey);
                // Passing false selects PKCS#1 v1.5 padding instead of OAEP.
                return Convert.ToBase64String(rsa.Encrypt(Encoding.UTF8.GetBytes(content), false));
            }
        }

        /// <summary>
        /// PEM 公钥 (SubjectPublicKeyInfo) 转 XML 公钥
        /// </summary>
        public static string PemPublicKeyToXml(string pem)
        {
            // Lines starting with "-----" (BEGIN/END) are dropped, and the rest is trimmed of "\r"
            // and joined into one Base64 string.
            string b64 = string.Concat(pem.Split('\n').Where(l => !l.StartsWith("-----")).Select(l => l.Trim()));
            byte[] der = Convert.FromBase64String(b64);
            int pos = 0;
            ReadTag(der, ref pos); // SubjectPublicKeyInfo SEQUENCE
            int algLen = ReadTag(der, ref pos); // AlgorithmIdentifier SEQUENCE
            // The algorithm identifier's content is skipped by its length; only the key bits are
            // read.
            pos += algLen;
            ReadTag(der, ref pos); // BIT STRING
            // The first content byte of a DER BIT STRING is its unused-bit count.
            pos++; // 未用位数
            ReadTag(der, ref pos); // RSAPublicKey SEQUENCE
            byte[] modulus = ReadInteger(der, ref pos);
            byte[] exponent = ReadInteger(der, ref pos);
            return "<RSAKeyValue><Modulus>" + Convert.ToBase64String(modulus) + "</Modulus><Exponent>" + Convert.ToBase64String(exponent) + "</Exponent></RSAKeyValue>";
        }

        private static int ReadTag(byte[] der, ref int pos)
        {
            // Skips the tag byte and reads the length. A value below 0x80 is the length itself;
            // above it, the low bits give how many length bytes follow. For example, 82 01 0A
            // gives 0x010A = 266. pos is left at the start of the content.
            pos++;
            int len = der[pos++];
            if (len > 0x80)
            {
                int n = len - 0x80;
                len = 0;
                for (int i = 0; i < n; i++)
                {
                    len = (len << 8) | der[pos++];
                }
            }
            return len;
        }

        private static byte[] ReadInteger(byte[] der, ref int pos)
        {
            int len = ReadTag(der, ref pos);
            // DER prefixes 0x00 when an integer's high bit is set. Stripping leading zeros gives
            // the unsigned big-endian bytes the XML key expects; for example, a 257-byte modulus
            // becomes 256 bytes.
            byte[] value = der.Skip(pos).Take(len).SkipWhile(b => b == 0).ToArray();
            pos += len;
            return value;
        }

        /// <summary>
        /// GET 请求, 返回内容
        /// </summary>
        public static string GetResponseResult(string url)
        {
            NetHelper net = new NetHelper();
            net.Url = url;
            net.Method = NetHelper.RequestMethod.GET;
            return net.SendRequest();
        }

        /// <summary>
        /// 读取 Excel (.xlsx) 第一个工作表, 首行为列名
        /// </summary>
        public static DataTable GetExcelDatatable(string path)
        {
            DataTable dt = new DataTable();
            using (ZipArchive zip = ZipFile.OpenRead(path))
            {
                XNamespace ns = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
                List<string> shared = new List<string>();
                // sharedStrings.xml may be absent. Each si can hold several rich-text t runs,
                // which are joined together.
                ZipArchiveEntry sst = zip.GetEntry("xl/sharedStrings.xml");
                if (sst != null)
                {
                    using (Stream s = sst.Open())
                    {
                        shared = XDocument.Load(s).Descendants(ns + "si").Select(si => string.Concat(si.Descendants(ns + "t").Select(t => t.Value))).ToList();
                    }
                }
                using (Stream s = zip.GetEntry("xl/worksheets/sheet1.xml").Open())
                {
                    foreach (XElement row in XDocument.Load(s).Descendants(ns + "row"))
                    {
                        Dictionary<int, string> cells = new Dictionary<int, string>();
                        foreach (XElement c in row.Elements(ns + "c"))
                        {
                            string r = (string)c.Attribute("r");
                            // The column index comes from the letters of the cell reference:
                            // "AB12" gives 1×26 + 2 = 28, so index 27.
                            int col = r.TakeWhile(char.IsLetter).Aggregate(0, (n, ch) => n * 26 + ch - 'A' + 1) - 1;
                            string v = (string)c.Element(ns + "v") ?? string.Concat(c.Descendants(ns + "t").Select(t => t.Value));
                            // The value is taken from the v element, otherwise from inline-string
                            // text. A t="s" cell's v is an index into the shared strings.
                            cells[col] = (string)c.Attribute("t") == "s" ? shared[int.Parse(v)] : v;
                        }
                        // The first row holding any cell becomes the header. A row with no cells
                        // adds no columns, so the next row is tried as the header.
                        if (dt.Columns.Count == 0)
                        {
                            int last = cells.Count == 0 ? -1 : cells.Keys.Max();
                            for (int i = 0; i <= last; i++)
                            {
                                cells.TryGetValue(i, out string name);
                                // Empty or repeated names are passed as null, and DataTable then
                                // gives them default names (Column1 and so on), so gaps and
                                // duplicates still get a column.
                                dt.Columns.Add(string.IsNullOrEmpty(name) || dt.Columns.Contains(name) ? (string)null : name);
                            }
                            continue;
                        }
                        DataRow dr = dt.NewRow();
                        // Cells beyond the header's last column are dropped, and cells missing
                        // from a row stay DBNull.
                        foreach (var cell in cells.Where(k => k.Key < dt.Columns.Count))
                        {
                            dr[cell.Key] = cell.Value;
                        }
                        dt.Rows.Add(dr);
                    }
                }
            }
            return dt;
        }
    }
}
