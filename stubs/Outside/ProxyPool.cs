// 替身: 代理 IP 的提取接口 (APIBLL.getAddress 所调的 /allocate?Key=..&Num=..&DataFormat=txt&DataSeparator=..)。本机回环上的
// HTTP 服务: Key 须是所存的, 从所存的地址池 (本机的地址, 如 127.0.0.1:端口) 依次取 Num 个, 以 DataSeparator 隔开答文本;
// Key 不对或 Num 不是正整数时答 {"code":..,"msg":..}。只发地址, 不做代理。
using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace Stubs
{
    public class ProxyPool : HttpStub
    {
        private readonly HashSet<string> keys;
        private readonly List<string> pool;
        private int next;

        public ProxyPool(string prefix, IEnumerable<string> keys, IEnumerable<string> pool) : base(prefix)
        {
            this.keys = new HashSet<string>(keys);
            this.pool = pool.ToList();
        }

        protected override string Answer(HttpListenerRequest request, string body, HttpListenerResponse response)
        {
            Dictionary<string, string> q = Form(request.Url.Query);
            if (request.Url.AbsolutePath != "/allocate")
                return "{\"code\":404,\"msg\":\"接口不存在\"}";
            if (!keys.Contains(Get(q, "Key")))
                return "{\"code\":1001,\"msg\":\"Key无效\"}";
            if (!int.TryParse(Get(q, "Num"), out int num) || num < 1 || pool.Count == 0)
                return "{\"code\":1002,\"msg\":\"Num有误\"}";
            response.ContentType = "text/plain";
            List<string> given = new List<string>();
            lock (pool)
            {
                for (int i = 0; i < num; i++, next++)
                    given.Add(pool[next % pool.Count]);
            }
            return string.Join(q.ContainsKey("DataSeparator") ? q["DataSeparator"] : "\r\n", given);
        }
    }
}
