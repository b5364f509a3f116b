// 替身: 网络厨房打印机 (ESC/POS, TCP)。本机回环上的 TCP 监听, 每个连接收到的字节原样保留为一份打印任务, 不解析也不打印。
// 单独运行: Printer.exe [端口, 默认 9101], 每份任务另存为当前目录下的 job-N.bin。
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Stubs
{
    public class NetPrinter : IDisposable
    {
        private readonly TcpListener listener;
        private readonly BlockingCollection<byte[]> jobs = new BlockingCollection<byte[]>();

        public int Port { get; }

        public NetPrinter(int port = 0)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            Port = ((IPEndPoint)listener.LocalEndpoint).Port;
            new Thread(Accept) { IsBackground = true }.Start();
        }

        private void Accept()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Receive(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception) { } // 监听已停止
        }

        private void Receive(TcpClient client)
        {
            using (client)
            using (MemoryStream ms = new MemoryStream())
            {
                // Nothing is ever written back, so status requests that a real ESC/POS printer
                // answers get no reply here.
                try { client.GetStream().CopyTo(ms); } catch (IOException) { }
                jobs.Add(ms.ToArray());
            }
        }

        /// <summary>下一份任务 (连接关闭后), 超时返回 null</summary>
        public byte[] NextJob(int timeoutMs = 5000)
        {
            return jobs.TryTake(out byte[] job, timeoutMs) ? job : null;
        }

        public void Dispose()
        {
            listener.Stop();
        }

        public static void Main(string[] args)
        {
            using (NetPrinter printer = new NetPrinter(args.Length > 0 ? int.Parse(args[0]) : 9101))
            {
                Console.WriteLine("打印机替身监听 127.0.0.1:" + printer.Port);
                for (int n = 1; ; n++)
                {
                    byte[] job = printer.jobs.Take();
                    File.WriteAllBytes("job-" + n + ".bin", job);
                    Console.WriteLine("job-" + n + ".bin " + job.Length + " 字节");
                }
            }
        }
    }
}
