/*
 * Sends an already built ESC/POS byte stream to a network printer over TCP. It also pads text with
 * ideographic spaces so that columns line up.
 */
using System;
using System.Net.Sockets;
using System.Text;
using CyriFen;

namespace Print
{
    /// <summary>
    /// 网络打印机 (ESC/POS, TCP 端口一般为 9100)
    /// </summary>
    public class PrintHelp
    {
        /// <summary>
        /// 把小票数据发到网络打印机, 打印 times 份
        /// </summary>
        /// <returns>发送成功返回 true, 连不上或出错返回 false</returns>
        public static bool Print(string ip, int port, int times, byte[] data)
        {
            try
            {
                using (TcpClient client = new TcpClient())
                {
                    IAsyncResult iar = client.BeginConnect(ip, port, null, null);
                    // The connection waits at most 3 seconds. A timeout or failed connect is
                    // logged and returns false without throwing.
                    if (!iar.AsyncWaitHandle.WaitOne(3000) || !client.Connected)
                    {
                        Log.WriteSysLog("Temp\\debug", "打印机连接失败 " + ip + ":" + port);
                        return false;
                    }
                    client.EndConnect(iar);
                    NetworkStream stream = client.GetStream();
                    // The same bytes are written times times on one connection. If times is zero
                    // or less, nothing is written, yet the method still returns true.
                    for (int i = 0; i < times; i++)
                    {
                        stream.Write(data, 0, data.Length);
                    }
                    stream.Flush();
                }
                return true;
            }
            catch (Exception e)
            {
                Log.WriteSysLog("Temp\\debug", "打印错误 " + ip + ":" + port + " " + e.ToString());
                return false;
            }
        }

        /// <summary>
        /// 补全角空格到 width 个字, 使后面的内容对齐 (ASCII 半角, 补的是全角空格)
        /// </summary>
        public static string getFixedWidthString(string str, int width)
        {
            if (str.Length >= width)
                return str;
            // Padding is counted in characters: "鸡蛋" with width 5 gets three U+3000 spaces. A
            // string already at or over width is returned unchanged.
            return str + new string('\u3000', width - str.Length);
        }
    }
}
