/*
 * Serves local HTTP requests. The constructor registers the prefix and starts a background thread
 * that accepts requests and hands each one to the thread pool. Answer reads the UTF-8 body, passes
 * the URL path and body to the handler, and writes its return value as a JSON response. Dispose
 * closes the listener, which ends the accept loop.
 */
using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;

namespace CyriFen.Net
{
    /// <summary>
    /// 本机 HTTP 接口: 每个请求的路径和内容交给处理方法, 返回其结果 (UTF-8)
    /// </summary>
    public class HttpServer : IDisposable
    {
        private readonly HttpListener listener = new HttpListener();

        /// <summary>
        /// 处理方法 (路径, 请求内容) => 返回内容
        /// </summary>
        private readonly Func<string, string, string> handle;

        public HttpServer(string prefix, Func<string, string, string> handle)
        {
            this.handle = handle;
            // HttpListener prefixes must end with "/", so one is appended when it is missing.
            listener.Prefixes.Add(prefix.EndsWith("/") ? prefix : prefix + "/");
            listener.Start();
            Thread tr = new Thread(Listen);
            // As a background thread, the accept loop does not keep the process alive on its own.
            tr.IsBackground = true;
            tr.Start();
        }

        private void Listen()
        {
            while (listener.IsListening)
            {
                HttpListenerContext ctx;
                try
                {
                    ctx = listener.GetContext();
                }
                catch (Exception)
                {
                    // GetContext throws once the listener is closed, so any failure here ends the
                    // loop and the thread.
                    return;
                }
                ThreadPool.QueueUserWorkItem(o => Answer(ctx));
            }
        }

        private void Answer(HttpListenerContext ctx)
        {
            string result;
            try
            {
                string body;
                using (StreamReader reader = new StreamReader(ctx.Request.InputStream, Encoding.UTF8))
                {
                    body = reader.ReadToEnd();
                }
                result = handle(ctx.Request.Url.AbsolutePath, body);
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                // A handler exception is logged in full, and the client gets status 500 with only
                // the exception message as the body.
                ctx.Response.StatusCode = 500;
                result = ex.Message;
            }
            try
            {
                // A null result is sent as an empty body, and the content type is JSON whatever
                // the outcome.
                byte[] data = Encoding.UTF8.GetBytes(result ?? "");
                ctx.Response.ContentType = "application/json; charset=utf-8";
                ctx.Response.ContentLength64 = data.Length;
                ctx.Response.OutputStream.Write(data, 0, data.Length);
                ctx.Response.Close();
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ctx.Response.Abort();
            }
        }

        public void Dispose()
        {
            listener.Close();
        }
    }
}
