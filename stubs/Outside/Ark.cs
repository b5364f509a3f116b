// 替身: AI 对话接口 (GestBLL.AIApi 所调的 /api/v3/chat/completions, chat-completions 格式)。本机回环上的 HTTP 服务; 语言模型
// 不能重做: 须带 Authorization: Bearer .., 请求 {"model":..,"messages":[{"role","content"}]} 的最后一条 user 消息不空时, 答一条由它
// 作成的回复 {"choices":[{"index":0,"message":{"role":"assistant","content":..},"finish_reason":"stop"}], ..};
// 否则答 HTTP 400/401 {"error":{"code":..,"message":..}}。收到的消息记在 Asked。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class Ark : HttpStub
    {
        /// <summary>收到的提问</summary>
        public readonly List<string> Asked = new List<string>();

        public Ark(string prefix) : base(prefix)
        {
        }

        protected override string Answer(HttpListenerRequest request, string body, HttpListenerResponse response)
        {
            if (request.Url.AbsolutePath != "/api/v3/chat/completions")
                return Error(response, 404, "NotFound", "接口不存在");
            // Any Bearer value is accepted; the real service rejects keys it does not know.
            if (!(request.Headers["Authorization"] ?? "").StartsWith("Bearer "))
                return Error(response, 401, "AuthenticationError", "the API key is missing");
            JObject req = JObject.Parse(body);
            JToken user = (req["messages"] ?? new JArray()).LastOrDefault(m => (string)m["role"] == "user");
            string question = user == null ? "" : ((string)user["content"] ?? "").Trim();
            if (question == "")
                return Error(response, 400, "InvalidParameter", "the last user message is empty");
            lock (Asked)
                Asked.Add(question);
            // The reply is a fixed text built from the question, and usage counts characters, not
            // tokens.
            string reply = "关于「" + question + "」: 这是替身的回答, 共 " + question.Length + " 个字。";
            return JsonConvert.SerializeObject(new
            {
                id = "chatcmpl-" + Guid.NewGuid().ToString("N"), @object = "chat.completion", created = DateTimeOffset.UtcNow.ToUnixTimeSeconds(), model = (string)req["model"],
                choices = new[] { new { index = 0, message = new { role = "assistant", content = reply }, finish_reason = "stop" } },
                usage = new { prompt_tokens = question.Length, completion_tokens = reply.Length, total_tokens = question.Length + reply.Length }
            });
        }

        private static string Error(HttpListenerResponse response, int status, string code, string message)
        {
            response.StatusCode = status;
            return JsonConvert.SerializeObject(new { error = new { code, message, type = "BadRequest" } });
        }
    }
}
