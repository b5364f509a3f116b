// 替身: 百度开放平台的 OAuth token 接口 (APIBLL.BaiduGetToken 所调的 /oauth/2.0/token)。本机回环上的 HTTP 服务:
// 按应用表校验 grant_type=client_credentials、client_id (API Key)、client_secret (Secret Key), 成功时发新的 access_token
// (有效期 30 天) 并记下, 出错时答 {"error":..,"error_description":..} (HTTP 400/401)。参数可在查询串或表单中。
// 单独运行: Baidu.exe http://127.0.0.1:18660/ API_KEY:SECRET_KEY ...
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class BaiduServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();
        private readonly Dictionary<string, string> clients;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>发出的 access_token -> client_id</summary>
        public readonly Dictionary<string, string> Issued = new Dictionary<string, string>();

        public BaiduServer(string prefix, Dictionary<string, string> clients)
        {
            this.clients = clients;
            listener.Prefixes.Add(prefix);
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        private void OnContext(IAsyncResult iar)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = listener.EndGetContext(iar);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception) { return; } // 已停止
            Dictionary<string, object> answer;
            if (ctx.Request.Url.AbsolutePath != "/oauth/2.0/token")
            {
                ctx.Response.StatusCode = 404;
                answer = Error("invalid_request", "unknown path");
            }
            else
            {
                string body = new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd();
                Dictionary<string, string> req = Form(ctx.Request.Url.Query.TrimStart('?') + "&" + body);
                answer = Token(req, out int status);
                ctx.Response.StatusCode = status;
            }
            byte[] bytes = Encoding.UTF8.GetBytes(json.Serialize(answer));
            ctx.Response.ContentType = "application/json";
            ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
            ctx.Response.Close();
        }

        private Dictionary<string, object> Token(Dictionary<string, string> req, out int status)
        {
            req.TryGetValue("grant_type", out string grant);
            req.TryGetValue("client_id", out string id);
            req.TryGetValue("client_secret", out string secret);
            status = 401;
            if (grant != "client_credentials")
            {
                status = 400;
                return Error("unsupported_grant_type", "The authorization grant type is not supported");
            }
            if (id == null || !clients.ContainsKey(id))
                return Error("invalid_client", "unknown client id");
            if (clients[id] != secret)
                return Error("invalid_client", "Client authentication failed");
            status = 200;
            string token;
            lock (Issued)
            {
                token = "24." + Guid.NewGuid().ToString("N") + ".2592000." + DateTimeOffset.UtcNow.ToUnixTimeSeconds() + "." + new Random().Next(100000, 999999);
                Issued[token] = id;
            }
            return new Dictionary<string, object>
            {
                { "refresh_token", "25." + Guid.NewGuid().ToString("N") }, { "expires_in", 2592000 }, { "session_key", Guid.NewGuid().ToString("N") },
                { "access_token", token }, { "scope", "public brain_all_scope" }, { "session_secret", Guid.NewGuid().ToString("N") }
            };
        }

        // a=1&b=2 (表单编码) -> 字典
        private static Dictionary<string, string> Form(string text)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in text.Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    form[Decode(pair.Substring(0, eq))] = Decode(pair.Substring(eq + 1));
            }
            return form;
        }

        private static string Decode(string s)
        {
            return Uri.UnescapeDataString(s.Replace('+', ' '));
        }

        private static Dictionary<string, object> Error(string error, string description)
        {
            return new Dictionary<string, object> { { "error", error }, { "error_description", description } };
        }

        public void Dispose()
        {
            listener.Close();
        }

        public static void Main(string[] args)
        {
            Dictionary<string, string> clients = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
                clients[args[i].Split(':')[0]] = args[i].Substring(args[i].IndexOf(':') + 1);
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:18660/";
            using (new BaiduServer(prefix, clients))
            {
                Console.WriteLine("百度 token 接口替身 " + prefix);
                System.Threading.Thread.Sleep(System.Threading.Timeout.Infinite);
            }
        }
    }
}
