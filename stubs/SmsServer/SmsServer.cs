// 替身: 短信服务商 (SmsZthy 所调的 /v2/sendSms 接口)。本机回环上的 HTTP 服务: 按账号表校验
// username、password (= md5(md5(密码) + tKey))、tKey 时效、【签名】内容和手机号, 成功时发 msgId 并保留收到的短信,
// 出错时答 {"code":错误码,"msg":原因} (无 msgId)。只管收, 不真发短信。
// 单独运行: SmsServer.exe http://127.0.0.1:18650/ 用户名:密码 ... (收到的短信逐条打印)
using System;
using System.Collections.Generic;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Stubs
{
    public class SmsMessage
    {
        public string Username, Mobile, Content, MsgId;
        public DateTime Time;
    }

    public class SmsServer : HttpStub
    {
        private readonly Dictionary<string, string> accounts;
        private readonly JavaScriptSerializer json = new JavaScriptSerializer();
        private long nextId = DateTime.Now.Ticks / 10000;

        /// <summary>收到并接受的短信 (每个号码一条)</summary>
        public readonly List<SmsMessage> Received = new List<SmsMessage>();

        public SmsServer(string prefix, Dictionary<string, string> accounts) : base(prefix)
        {
            this.accounts = accounts;
        }

        protected override string Answer(HttpListenerRequest request, string body, HttpListenerResponse response)
        {
            Dictionary<string, object> answer;
            if (request.HttpMethod != "POST" || request.Url.AbsolutePath != "/v2/sendSms")
            {
                response.StatusCode = 404;
                answer = Error(404, "接口不存在");
            }
            else
            {
                answer = SendSms(body);
            }
            return json.Serialize(answer);
        }

        private Dictionary<string, object> SendSms(string body)
        {
            Dictionary<string, object> req;
            try { req = json.Deserialize<Dictionary<string, object>>(body); }
            catch (Exception) { return Error(4000, "请求格式错误"); }
            string username = Field(req, "username"), password = Field(req, "password"), tKey = Field(req, "tKey");
            string mobile = Field(req, "mobile"), content = Field(req, "content");
            if (!accounts.ContainsKey(username))
                return Error(4001, "用户名错误");
            if (!long.TryParse(tKey, out long t) || Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t) > 600)
                return Error(4013, "tKey错误或已过期");
            if (password != Md5(Md5(accounts[username]) + tKey))
                return Error(4002, "密码错误");
            if (!Regex.IsMatch(content, "^【[^】]+】.+", RegexOptions.Singleline))
                return Error(4003, "短信内容为空或无签名");
            string[] mobiles = mobile.Split(',');
            foreach (string m in mobiles)
            {
                if (!Regex.IsMatch(m, "^1[3-9][0-9]{9}$"))
                    return Error(4004, "手机号码错误: " + m);
            }
            string msgId;
            lock (Received)
            {
                msgId = (++nextId).ToString();
                foreach (string m in mobiles)
                    Received.Add(new SmsMessage { Username = username, Mobile = m, Content = content, MsgId = msgId, Time = DateTime.Now });
            }
            return new Dictionary<string, object> { { "code", 200 }, { "msg", "success" }, { "msgId", msgId } };
        }

        private static string Field(Dictionary<string, object> req, string key)
        {
            return req.TryGetValue(key, out object v) && v != null ? Convert.ToString(v) : "";
        }

        private static Dictionary<string, object> Error(int code, string msg)
        {
            return new Dictionary<string, object> { { "code", code }, { "msg", msg } };
        }

        private static string Md5(string txt)
        {
            using (MD5 md5 = MD5.Create())
            {
                StringBuilder sb = new StringBuilder();
                foreach (byte b in md5.ComputeHash(Encoding.UTF8.GetBytes(txt)))
                    sb.Append(b.ToString("x2"));
                return sb.ToString();
            }
        }

        public static void Main(string[] args)
        {
            Dictionary<string, string> accounts = new Dictionary<string, string>();
            for (int i = 1; i < args.Length; i++)
                accounts[args[i].Split(':')[0]] = args[i].Substring(args[i].IndexOf(':') + 1);
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:18650/";
            using (SmsServer server = new SmsServer(prefix, accounts))
            {
                Console.WriteLine("短信服务商替身 " + prefix);
                for (int shown = 0; ; System.Threading.Thread.Sleep(1000))
                {
                    lock (server.Received)
                        for (; shown < server.Received.Count; shown++)
                            Console.WriteLine(server.Received[shown].Time + " " + server.Received[shown].Mobile + " " + server.Received[shown].Content);
                }
            }
        }
    }
}
