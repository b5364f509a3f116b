/*
 * Hosts KdsHub on a free loopback port for each test and uses SignalR client connections as
 * kitchen screens. Screen registers through userConnected, takes the startIM answer as First, and
 * queues every later startIM, showArea or showPerson callback as "method:argument". A test checks
 * that a message did not arrive by re-registering and expecting the very next queued item to be
 * startIM. Registration state is read from the static KdsHub.db.Users, and pushes from outside the
 * hub go through GetHubContext.
 */
using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using KdsServer;
using Microsoft.AspNet.SignalR;
using Microsoft.AspNet.SignalR.Client;
using Microsoft.Owin.Hosting;
using Xunit;

namespace Tests
{
    /// <summary>KdsHub 经 WebApp.Start 托管在 127.0.0.1, 以 SignalR 客户端充当厨房屏</summary>
    public class KdsHubTests
    {
        static IDisposable Host(out string url)
        {
            // Port 0 makes the OS pick a free port. The listener only reads that port number and
            // is stopped again so WebApp.Start can bind it.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            ServicePointManager.DefaultConnectionLimit = 20; // 同一进程里的几块屏各占一条 poll 连接
            // The returned IDisposable is disposed by each test's using block, which stops the
            // host.
            return WebApp.Start(url);
        }

        /// <summary>一块已 UserConnected 的屏, 按到达顺序记下收到的 方法:参数</summary>
        internal class Screen : IDisposable
        {
            public HubConnection Conn;
            public IHubProxy Hub;
            public string First;
            /// <summary>
            /// Handlers fire on client threads, so the thread-safe BlockingCollection lets Next
            /// wait for them.
            /// </summary>
            readonly BlockingCollection<string> got = new BlockingCollection<string>();

            public static async Task<Screen> Open(string url, string userID, string kdsMode)
            {
                var s = new Screen { Conn = new HubConnection(url) };
                s.Hub = s.Conn.CreateHubProxy("kdsHub");
                // Each handler takes one string. The method name is stored as a prefix so tests
                // can compare whole strings.
                foreach (var m in new[] { "startIM", "showArea", "showPerson" })
                    s.Hub.On<string>(m, a => s.got.Add(m + ":" + a));
                await s.Conn.Start();
                // The arguments are a fixed "1", the user id, a fixed "pos1" and the kds mode. The
                // test below shows the hub stores the user id and the mode.
                await s.Hub.Invoke("userConnected", "1", userID, "pos1", kdsMode);
                // Waiting for the first message here means registration is finished before Open
                // returns.
                s.First = s.Next();
                return s;
            }

            /// <summary>
            /// Waits up to 10 seconds. On timeout it returns "nothing", so the assertion shows a
            /// readable mismatch instead of hanging.
            /// </summary>
            public string Next() => got.TryTake(out string s, 10000) ? s : "nothing";

            /// <summary>再连一次: 此后的下一条若是 startIM, 之前就没有别的消息到这块屏</summary>
            public async Task<string> NextBeforeStartIM()
            {
                await Hub.Invoke("userConnected", "1", "x", "pos1", "0"); // 已登记: 只答 startIM
                return Next();
            }

            /// <summary>
            /// Disposing the connection is what ClosedConnection_LeavesUsers relies on to remove
            /// the user.
            /// </summary>
            public void Dispose() => Conn.Dispose();
        }

        [Fact]
        public async Task UserConnected_AnswersStartIMWithConnectionId()
        {
            using (Host(out string url))
            using (var s = await Screen.Open(url, "11", "2"))
            {
                // The startIM argument is the screen's own connection id.
                Assert.Equal("startIM:" + s.Conn.ConnectionId, s.First);
                Assert.Contains(KdsHub.db.Users, u => u.ConnectionId == s.Conn.ConnectionId && u.UserID == "11" && u.KdsMode == "2");
            }
        }

        [Fact]
        public async Task ShowArea_ReachesOtherMode2Screens_NotCallerNorMode1()
        {
            using (Host(out string url))
            using (var a = await Screen.Open(url, "21", "2"))
            using (var b = await Screen.Open(url, "22", "2"))
            using (var c = await Screen.Open(url, "23", "1"))
            {
                // A mode-2 screen sends an area name. It reaches b, the other mode-2 screen.
                await a.Hub.Invoke("ShowArea", "热菜区");
                Assert.Equal("showArea:热菜区", b.Next());
                // Neither the caller a nor the mode-1 screen c got anything before their fresh
                // startIM.
                Assert.Equal("startIM:" + a.Conn.ConnectionId, await a.NextBeforeStartIM());
                Assert.Equal("startIM:" + c.Conn.ConnectionId, await c.NextBeforeStartIM());
            }
        }

        [Fact]
        public async Task ShowPersonToUser0_ReachesMode1Screens()
        {
            using (Host(out string url))
            using (var a = await Screen.Open(url, "31", "2"))
            using (var c = await Screen.Open(url, "32", "1"))
            {
                // Target "0" with a JSON payload reaches the mode-1 screen c but not the calling
                // mode-2 screen.
                await a.Hub.Invoke("showPerson", "0", "{\"order\":\"A12\"}");
                Assert.Equal("showPerson:{\"order\":\"A12\"}", c.Next());
                Assert.Equal("startIM:" + a.Conn.ConnectionId, await a.NextBeforeStartIM());
            }
        }

        [Fact]
        public async Task ClosedConnection_LeavesUsers()
        {
            using (Host(out string url))
            {
                // The screen is not in a using block because the test disposes it itself, partway
                // through.
                var s = await Screen.Open(url, "41", "1");
                string id = s.Conn.ConnectionId;
                // ToArray takes a snapshot, so the assertion does not enumerate the live list
                // while hub threads may change it.
                Assert.Contains(KdsHub.db.Users.ToArray(), u => u.ConnectionId == id);
                s.Dispose();
                // This check runs right after Dispose, with no wait in between.
                Assert.DoesNotContain(KdsHub.db.Users.ToArray(), u => u.ConnectionId == id);
            }
        }

        [Fact]
        public async Task PushThroughHubContext_ReachesNamedConnection()
        {
            using (Host(out string url))
            using (var s = await Screen.Open(url, "51", "1"))
            using (var other = await Screen.Open(url, "52", "1"))
            {
                // 与 DataBLL 等相同: 按 UserID 找连接, 经 GetHubContext 推送
                IHubContext context = GlobalHost.ConnectionManager.GetHubContext<KdsHub>();
                // Every Users entry with UserID "51" gets showPerson through the dynamic client
                // proxy. The other screen has a different UserID.
                foreach (User user in KdsHub.db.Users.FindAll(u => u.UserID == "51"))
                    context.Clients.Client(user.ConnectionId).showPerson("新订单");
                Assert.Equal("showPerson:新订单", s.Next());
                // Screen "52" shares the mode but not the UserID, so nothing reaches it.
                Assert.Equal("startIM:" + other.Conn.ConnectionId, await other.NextBeforeStartIM());
            }
        }
    }
}
