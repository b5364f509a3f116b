// 替身 (stand-in): Microsoft.Owin.Hosting.WebApp.Start(url) 以 HttpListener 在 url + "/signalr" 托管所有 Hub.
// 讲 SignalR 2 的 longPolling 协议 (negotiate, connect, start, poll, reconnect, send, abort, ping),
// Microsoft.AspNet.SignalR.Client 2.4.2 可连接; 其它传输方式答 400, 客户端自动改用 longPolling.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNet.SignalR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Microsoft.Owin.Hosting
{
    public static class WebApp
    {
        /// <summary>开始托管, 返回的对象 Dispose 时停止</summary>
        public static IDisposable Start(string url) => new HubServer(url);
    }
}

namespace Microsoft.AspNet.SignalR
{
    class HubServer : IDisposable
    {
        internal class Conn
        {
            public string Id;
            public HashSet<string> Hubs = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            public List<KeyValuePair<long, JToken>> Msgs = new List<KeyValuePair<long, JToken>>();
            public long Seq;
            public int Polls;
            public bool Gone;
            public DateTime Seen = DateTime.Now;
            public TaskCompletionSource<bool> Wake = NewWake();
        }

        /// <summary>
        /// DisconnectTimeout matches SignalR's default of 30 seconds; PollHold is much shorter than
        /// SignalR's default connection timeout of 110 seconds, so polls return sooner here.
        /// </summary>
        const int DisconnectTimeout = 30, PollHold = 20;
        static readonly ConcurrentDictionary<string, Conn> conns = new ConcurrentDictionary<string, Conn>();
        static Dictionary<string, Type> hubs = new Dictionary<string, Type>(StringComparer.OrdinalIgnoreCase);
        readonly HttpListener listener = new HttpListener();
        readonly Timer sweeper;

        public HubServer(string url)
        {
            foreach (var asm in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type[] types;
                try { types = asm.GetTypes(); } catch (ReflectionTypeLoadException e) { types = e.Types.Where(t => t != null).ToArray(); }
                foreach (var t in types.Where(t => t.IsSubclassOf(typeof(Hub)) && !t.IsAbstract)) hubs[t.Name] = t;
            }
            listener.Prefixes.Add(url.TrimEnd('/') + "/signalr/");
            listener.Start();
            Task.Run(Accept);
            sweeper = new Timer(_ => Sweep(), null, 5000, 5000);
        }

        public void Dispose()
        {
            sweeper.Dispose();
            listener.Close();
        }

        async Task Accept()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try { ctx = await listener.GetContextAsync(); } catch { return; }
                var _ = Task.Run(() => Handle(ctx));
            }
        }

        static TaskCompletionSource<bool> NewWake() => new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);

        /// <summary>把一条客户端方法调用放进各目标连接的队列, 唤醒其 poll</summary>
        internal static void Send(Func<Conn, bool> to, JToken msg)
        {
            foreach (var c in conns.Values.Where(c => !c.Gone && to(c)))
                lock (c)
                {
                    c.Msgs.Add(new KeyValuePair<long, JToken>(++c.Seq, msg));
                    c.Wake.TrySetResult(true);
                }
        }

        async Task Handle(HttpListenerContext ctx)
        {
            var q = ctx.Request.QueryString;
            string action = ctx.Request.Url.Segments.Last().Trim('/').ToLowerInvariant(), answer;
            try
            {
                if (action != "negotiate" && action != "ping" && q["transport"] != "longPolling")
                {
                    Reply(ctx, 400, "transport not supported: " + q["transport"]);
                    return;
                }
                switch (action)
                {
                    case "negotiate":
                        // The connection token is the plain connection id, unlike SignalR, which
                        // protects the token and checks it on each request.
                        string id = Guid.NewGuid().ToString();
                        answer = new JObject
                        {
                            ["Url"] = "/signalr", ["ConnectionToken"] = id, ["ConnectionId"] = id, ["KeepAliveTimeout"] = null,
                            ["DisconnectTimeout"] = DisconnectTimeout, ["ConnectionTimeout"] = PollHold, ["TryWebSockets"] = false,
                            ["ProtocolVersion"] = "2.1", ["TransportConnectTimeout"] = 5, ["LongPollDelay"] = 0
                        }.ToString(Formatting.None);
                        break;
                    case "ping": answer = "{\"Response\":\"pong\"}"; break;
                    case "start": answer = "{\"Response\":\"started\"}"; break;
                    case "connect":
                        var nc = Get(q);
                        lock (nc) answer = new JObject { ["C"] = nc.Seq.ToString(), ["S"] = 1, ["M"] = new JArray() }.ToString(Formatting.None);
                        break;
                    case "poll":
                    case "reconnect":
                        long.TryParse(q["messageId"], out long ack);
                        answer = await Poll(Get(q), ack);
                        break;
                    case "send":
                        string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                        answer = Invoke(Get(q), JObject.Parse(FormValue(body, "data"))).ToString(Formatting.None);
                        break;
                    case "abort":
                        if (conns.TryGetValue(q["connectionToken"] ?? "", out Conn gone)) End(gone, true);
                        answer = "";
                        break;
                    default: Reply(ctx, 404, "unknown: " + action); return;
                }
                Reply(ctx, 200, answer);
            }
            catch (Exception e) { try { Reply(ctx, 500, e.Message); } catch { } }
        }

        static void Reply(HttpListenerContext ctx, int status, string text)
        {
            byte[] b = Encoding.UTF8.GetBytes(text);
            ctx.Response.StatusCode = status;
            ctx.Response.ContentType = "application/json; charset=UTF-8";
            ctx.Response.ContentLength64 = b.Length;
            ctx.Response.OutputStream.Write(b, 0, b.Length);
            ctx.Response.Close();
        }

        /// <summary>按 connectionToken 找连接; 超时已移除的连接再来时重新登记 (同一 ConnectionId)</summary>
        static Conn Get(System.Collections.Specialized.NameValueCollection q)
        {
            // An unknown token is registered as a new connection instead of being refused as
            // SignalR does.
            var c = conns.GetOrAdd(q["connectionToken"], t => new Conn { Id = t });
            foreach (var h in JArray.Parse(q["connectionData"] ?? "[]"))
                lock (c) c.Hubs.Add((string)((JObject)h).GetValue("name", StringComparison.OrdinalIgnoreCase));
            return c;
        }

        static async Task<string> Poll(Conn c, long ack)
        {
            Interlocked.Increment(ref c.Polls);
            try
            {
                var hold = Task.Delay(PollHold * 1000);
                while (true)
                {
                    Task wake;
                    lock (c)
                    {
                        c.Msgs.RemoveAll(m => m.Key <= ack);
                        if (c.Msgs.Count > 0 || c.Gone || hold.IsCompleted)
                            return new JObject { ["C"] = c.Seq.ToString(), ["M"] = new JArray(c.Msgs.Select(m => m.Value)) }.ToString(Formatting.None);
                        if (c.Wake.Task.IsCompleted) c.Wake = NewWake();
                        wake = c.Wake.Task;
                    }
                    await Task.WhenAny(wake, hold);
                }
            }
            finally
            {
                c.Seen = DateTime.Now;
                Interlocked.Decrement(ref c.Polls);
            }
        }

        /// <summary>send: {"H":hub,"M":方法,"A":[参数],"I":编号}; 每次调用一个新的 Hub 实例</summary>
        static JObject Invoke(Conn c, JObject data)
        {
            var reply = new JObject { ["I"] = data["I"] };
            try
            {
                if (!hubs.TryGetValue((string)data["H"], out Type type)) throw new InvalidOperationException("'" + data["H"] + "' Hub could not be resolved.");
                var args = (JArray)data["A"] ?? new JArray();
                var method = type.GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.DeclaringType != typeof(Hub) && m.DeclaringType != typeof(object)
                        && string.Equals(m.Name, (string)data["M"], StringComparison.OrdinalIgnoreCase) && m.GetParameters().Length == args.Count);
                if (method == null) throw new MissingMethodException("'" + data["M"] + "' method could not be resolved on hub '" + type.Name + "'.");
                var values = method.GetParameters().Select((p, i) => args[i].ToObject(p.ParameterType)).ToArray();
                object result = method.Invoke(NewHub(type, c.Id), values);
                // A returned Task is serialized as it stands, not awaited; SignalR awaits a Task
                // result and sends its value.
                if (method.ReturnType != typeof(void)) reply["R"] = result == null ? null : JToken.FromObject(result);
            }
            catch (Exception e) { reply["E"] = (e is TargetInvocationException && e.InnerException != null ? e.InnerException : e).Message; }
            return reply;
        }

        static Hub NewHub(Type type, string connectionId)
        {
            var hub = (Hub)Activator.CreateInstance(type);
            hub.Context = new HubCallerContext { ConnectionId = connectionId };
            hub.Clients = new HubConnectionContext(type.Name, connectionId);
            return hub;
        }

        /// <summary>连接结束: 唤醒其 poll, 对其用过的每个 Hub 调 OnDisconnected; 留在表中到超时, 迟到的 poll 即刻返回</summary>
        static void End(Conn c, bool stopCalled)
        {
            lock (c)
            {
                if (c.Gone) return;
                c.Gone = true;
                c.Seen = DateTime.Now;
                c.Wake.TrySetResult(true);
            }
            foreach (var name in c.Hubs.ToList())
                if (hubs.TryGetValue(name, out Type type))
                    try { NewHub(type, c.Id).OnDisconnected(stopCalled).Wait(); } catch { }
        }

        /// <summary>超过 DisconnectTimeout 秒没有 poll 的连接算作断开</summary>
        static void Sweep()
        {
            foreach (var c in conns.Values.Where(c => c.Polls == 0 && (DateTime.Now - c.Seen).TotalSeconds > DisconnectTimeout).ToList())
                if (conns.TryRemove(c.Id, out Conn gone)) End(gone, false);
        }

        /// <summary>表单内容 (a=1&amp;b=2) 中的一项; 不用 HttpUtility: Mono 上它会换掉程序的配置系统</summary>
        static string FormValue(string body, string key)
        {
            foreach (string pair in body.Split('&'))
            {
                string[] kv = pair.Split(new[] { '=' }, 2);
                if (kv[0] == key) return Uri.UnescapeDataString(kv.Length > 1 ? kv[1].Replace('+', ' ') : "");
            }
            return null;
        }
    }
}
