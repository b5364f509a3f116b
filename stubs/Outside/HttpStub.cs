// 替身共用: 本机回环上的 HTTP 服务, 把请求 (方法、路径、查询串、请求头) 和内容交给替身的 Answer, 答其文本 (UTF-8 JSON),
// 状态码由 Answer 设。只看路径和内容的替身用 CyriFen.Net.HttpServer, 要看查询串、请求头或答状态码的用这个。
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Text;

namespace Stubs
{
    public abstract class HttpStub : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        protected HttpStub(string prefix)
        {
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            listener.Start();
            listener.BeginGetContext(OnContext, null);
        }

        /// <summary>请求 -> 答复 (可设 response.StatusCode)</summary>
        protected abstract string Answer(HttpListenerRequest request, string body, HttpListenerResponse response);

        private void OnContext(IAsyncResult iar)
        {
            HttpListenerContext ctx;
            try
            {
                ctx = listener.EndGetContext(iar);
                listener.BeginGetContext(OnContext, null);
            }
            catch (Exception) { return; } // 已停止
            string answer;
            try
            {
                answer = Answer(ctx.Request, new StreamReader(ctx.Request.InputStream, Encoding.UTF8).ReadToEnd(), ctx.Response);
            }
            catch (Exception ex)
            {
                ctx.Response.StatusCode = 500;
                answer = ex.Message;
            }
            try
            {
                byte[] bytes = Encoding.UTF8.GetBytes(answer);
                ctx.Response.ContentType = ctx.Response.ContentType ?? "application/json;charset=utf-8";
                ctx.Response.OutputStream.Write(bytes, 0, bytes.Length);
                ctx.Response.Close();
            }
            catch (Exception)
            {
                ctx.Response.Abort(); // 客户端已断开
            }
        }

        /// <summary>a=1&amp;b=2 -> 字典; plus: "+" 为空格 (表单编码)</summary>
        public static Dictionary<string, string> Form(string text, bool plus = true)
        {
            Dictionary<string, string> form = new Dictionary<string, string>();
            foreach (string pair in text.TrimStart('?').Split('&'))
            {
                int eq = pair.IndexOf('=');
                if (eq > 0)
                    form[Decode(pair.Substring(0, eq), plus)] = Decode(pair.Substring(eq + 1), plus);
            }
            return form;
        }

        private static string Decode(string s, bool plus)
        {
            return Uri.UnescapeDataString(plus ? s.Replace('+', ' ') : s);
        }

        public static string Get(Dictionary<string, string> form, string key)
        {
            return form.TryGetValue(key, out string v) ? v : "";
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
