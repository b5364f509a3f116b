// 替身: 百度开放平台的 OAuth token 接口 (APIBLL.BaiduGetToken 所调的 /oauth/2.0/token)。本机回环上的 HTTP 服务:
// 按应用表校验 grant_type=client_credentials、client_id (API Key)、client_secret (Secret Key), 成功时发新的 access_token
// (有效期 30 天) 并记下, 出错时答 {"error":..,"error_description":..} (HTTP 400/401)。参数可在查询串或表单中。
// 又答 NLP 地址识别 /rpc/2.0/nlp/v1/address (APIBLL.AddressBaiduSelect 所调): 查询串的 access_token 须是发出过的,
// 否则答 {"error_code":110,..}; 把请求 {"text":..} 拆成省 province、市 city、区县 county、详细地址 detail、姓名 person、
// 手机号 phonenum (同百度答的字段)。
// 单独运行: Baidu.exe http://127.0.0.1:18660/ API_KEY:SECRET_KEY ...
using System;
using System.Collections.Generic;
using System.Net;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class BaiduServer : HttpStub
    {
        private readonly Dictionary<string, string> clients;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();

        /// <summary>发出的 access_token -> client_id</summary>
        public readonly Dictionary<string, string> Issued = new Dictionary<string, string>();

        public BaiduServer(string prefix, Dictionary<string, string> clients) : base(prefix)
        {
            this.clients = clients;
        }

        protected override string Answer(HttpListenerRequest request, string body, HttpListenerResponse response)
        {
            Dictionary<string, object> answer;
            if (request.Url.AbsolutePath == "/rpc/2.0/nlp/v1/address")
            {
                answer = Address(Form(request.Url.Query), body);
            }
            else if (request.Url.AbsolutePath != "/oauth/2.0/token")
            {
                response.StatusCode = 404;
                answer = Error("invalid_request", "unknown path");
            }
            else
            {
                answer = Token(Form(request.Url.Query.TrimStart('?') + "&" + body), out int status);
                response.StatusCode = status;
            }
            return json.Serialize(answer);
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
                // Issued tokens are kept for the life of the server and never expire, though the
                // answer reports expires_in of 30 days; Baidu rejects its tokens once that time
                // has passed.
                Issued[token] = id;
            }
            return new Dictionary<string, object>
            {
                { "refresh_token", "25." + Guid.NewGuid().ToString("N") }, { "expires_in", 2592000 }, { "session_key", Guid.NewGuid().ToString("N") },
                { "access_token", token }, { "scope", "public brain_all_scope" }, { "session_secret", Guid.NewGuid().ToString("N") }
            };
        }

        // 地址识别: 手机号、姓名 (空白或标点隔开的短词)、地址 (省 / 市 / 区县 / 其余为详细地址)
        private Dictionary<string, object> Address(Dictionary<string, string> query, string body)
        {
            query.TryGetValue("access_token", out string token);
            lock (Issued)
            {
                if (token == null || !Issued.ContainsKey(token))
                    return new Dictionary<string, object> { { "error_code", 110 }, { "error_msg", "Access token invalid or no longer valid" } };
            }
            string text;
            try { text = Convert.ToString(json.Deserialize<Dictionary<string, object>>(body)["text"]) ?? ""; }
            catch (Exception) { return new Dictionary<string, object> { { "error_code", 282004 }, { "error_msg", "invalid parameter(s)" } }; }
            // Phone, name and address are picked by regular expressions, not by Baidu's language
            // model, so results differ from Baidu's for text outside these patterns.
            string phone = Regex.Match(text, "1[3-9][0-9]{9}").Value;
            string address = "", person = "";
            foreach (string part in Regex.Split(phone == "" ? text : text.Replace(phone, " "), @"[\s,，;；:：]+"))
            {
                if (Regex.IsMatch(part, "[省市区县旗]") && part.Length > address.Length)
                    address = part;
                else if (part.Length >= 2 && part.Length <= 4 && !Regex.IsMatch(part, "[0-9]"))
                    person = part;
            }
            Match m = Regex.Match(address, "^(?<p>北京市|天津市|上海市|重庆市|.+?(?:省|自治区|特别行政区))?(?<c>.+?(?:市|自治州|地区|盟))?(?<d>.+?(?:区|县|旗|市))?(?<x>.*)$");
            string province = m.Groups["p"].Value;
            string city = m.Groups["c"].Value != "" ? m.Groups["c"].Value : province.EndsWith("市") ? province : "";
            // town is always empty and lat and lng always 0 here, where Baidu fills them from the
            // address.
            return new Dictionary<string, object>
            {
                { "log_id", DateTime.Now.Ticks }, { "text", text }, { "province", province }, { "city", city }, { "county", m.Groups["d"].Value },
                { "town", "" }, { "detail", m.Groups["x"].Value }, { "person", person }, { "phonenum", phone }, { "lat", 0 }, { "lng", 0 }
            };
        }

        private static Dictionary<string, object> Error(string error, string description)
        {
            return new Dictionary<string, object> { { "error", error }, { "error_description", description } };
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
