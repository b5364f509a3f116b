/*
 * Writes text files under a folder made by appending the given path to
 * Utils.GetCurrentPhysicalPath, creating that folder first if it is absent. WriteFile replaces a
 * file's content, WriteFileAdd appends raw text, and the WriteLog and WriteSysLog overloads append
 * one line to a file per day, defaulting to the Temp folder. Every method catches and discards any
 * exception, so a failed write returns normally.
 */
using System;
using System.IO;
using System.Threading;

namespace CyriFen
{
    public class Log
    {
        private static Mutex mux = new Mutex();

        /// <summary>
        /// 写文件
        /// </summary>
        public static void WriteFile(string path, string filename, string content)
        {
            try
            {
                var sb = $"{Utils.GetCurrentPhysicalPath}{path}";
                if (!Directory.Exists(sb))
                {
                    Directory.CreateDirectory(sb);
                }
                // Joined with a backslash; for example, path Logs and filename a.txt end in
                // Logs\a.txt.
                sb += $"\\{filename}";
                // false opens in overwrite mode, replacing any existing content.
                var sw = new StreamWriter(sb, false);
                sw.Write(content);
                sw.Flush();
                sw.Close();
            }
            catch { }
        }

        public static void WriteFileAdd(string path, string filename, string content)
        {
            try
            {
                var sb = $"{Utils.GetCurrentPhysicalPath}{path}";
                if (!Directory.Exists(sb))
                {
                    Directory.CreateDirectory(sb);
                }
                sb += $"\\{filename}";
                // true appends, and creates the file if it does not exist yet.
                var sw = new StreamWriter(sb, true);
                sw.Write(content);
                sw.Flush();
                sw.Close();
            }
            catch { }
        }

        public static void WriteLog(string content)
        {
            WriteLog("Temp", content);
        }

        public static void WriteLog(string path, string content)
        {
            // The name is the local date as yyyyMMdd plus .cyrifen, so each calendar day gets its
            // own file.
            WriteLog(path, content, $"{DateTime.Now.ToString("yyyyMMdd")}.cyrifen");
        }

        public static void WriteLog(string path, string content, string fileName)
        {
            try
            {
                var sb = $"{Utils.GetCurrentPhysicalPath}{path}";
                if (!Directory.Exists(sb))
                {
                    Directory.CreateDirectory(sb);
                }
                sb += $"\\{fileName}";
                var sw = new StreamWriter(sb, true);
                // WriteLine adds a newline, unlike WriteFileAdd, and no timestamp is prefixed
                // here.
                sw.WriteLine(content);
                sw.Flush();
                sw.Close();
            }
            catch
            {
            }
        }
        public static void WriteSysLog(string content)
        {
            WriteSysLog("Temp", content);
        }

        public static void WriteSysLog(string path, string content)
        {
            try
            {
                var sb = $"{Utils.GetCurrentPhysicalPath}{path}";
                if (!Directory.Exists(sb))
                {
                    Directory.CreateDirectory(sb);
                }
                // Named by local day with a .sys extension, apart from the .cyrifen files in the
                // same folder.
                sb += $"\\{DateTime.Now.ToString("yyyyMMdd")}.sys";
                var sw = new StreamWriter(sb, true);
                // Each line starts with the local time to the second, then a tab, then the
                // content.
                sw.WriteLine($"{DateTime.Now.ToString("yyyy/MM/dd HH:mm:ss")}\t{content}");
                sw.Flush();
                sw.Close();
            }
            catch { }
        }
    }
}
