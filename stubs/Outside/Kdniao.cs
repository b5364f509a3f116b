// 替身: 快递鸟的接口 (APIBLL.KDniaoSelect / KDniaoKnow 所调的 /Ebusiness/EbusinessOrderHandle.aspx)。本机回环上的 HTTP 服务:
// 表单 RequestData、EBusinessID、RequestType、DataSign、DataType; 按商户表 (EBusinessID -> AppKey) 校验
// DataSign = Base64(MD5(RequestData + AppKey)), RequestType 8001 (即时查询) 答所存运单 (单号 + 快递公司) 的轨迹 Traces,
// 2002 (单号识别) 答其快递公司 Shippers; 签名不对、运单不认识时答 Success false 和原因 Reason。
using System;
using System.Collections.Generic;
using System.Text;
using CyriFen;
using CyriFen.Net;
using Newtonsoft.Json;

namespace Stubs
{
    public class Kdniao : IDisposable
    {
        public class Waybill
        {
            public string ShipperCode, ShipperName;
            /// <summary>轨迹: AcceptTime、AcceptStation</summary>
            public List<Dictionary<string, object>> Traces = new List<Dictionary<string, object>>();
        }

        private readonly HttpServer server;
        private readonly Dictionary<string, string> apps;

        /// <summary>单号 -> 运单</summary>
        public readonly Dictionary<string, Waybill> Waybills = new Dictionary<string, Waybill>();

        public Kdniao(string prefix, Dictionary<string, string> apps)
        {
            this.apps = apps;
            server = new HttpServer(prefix, Answer);
        }

        private string Answer(string path, string body)
        {
            if (path != "/Ebusiness/EbusinessOrderHandle.aspx")
                return Reply("", false, "接口不存在");
            Dictionary<string, string> form = HttpStub.Form(body);
            string id = HttpStub.Get(form, "EBusinessID"), data = HttpStub.Get(form, "RequestData");
            if (!apps.TryGetValue(id, out string key) || HttpStub.Get(form, "DataSign") != Convert.ToBase64String(Encoding.UTF8.GetBytes(Utils.MD5(data + key))))
                return Reply(id, false, "数据签名验证失败");
            Dictionary<string, object> req = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
            string code = Convert.ToString(req["LogisticCode"]).Trim();
            Waybill w;
            // Only waybills put into Waybills are known; the real service looks numbers up with
            // the carriers.
            lock (Waybills)
                Waybills.TryGetValue(code, out w);
            switch (HttpStub.Get(form, "RequestType"))
            {
                case "8001":
                    if (w == null || !req.TryGetValue("ShipperCode", out object shipper) || Convert.ToString(shipper) != w.ShipperCode)
                        return Reply(id, false, "暂无轨迹信息", "LogisticCode", code, "Traces", new object[0]);
                    // State here is only 2 when traces exist, else 0; the real service also
                    // reports further states, such as signed.
                    return Reply(id, true, null, "LogisticCode", code, "ShipperCode", w.ShipperCode, "State", w.Traces.Count > 0 ? "2" : "0", "Traces", w.Traces);
                case "2002":
                    if (w == null)
                        return Reply(id, false, "未识别到快递公司", "LogisticCode", code, "Shippers", new object[0]);
                    return Reply(id, true, null, "LogisticCode", code, "Shippers", new[] { new Dictionary<string, object> { { "ShipperCode", w.ShipperCode }, { "ShipperName", w.ShipperName } } });
            }
            return Reply(id, false, "RequestType 不支持");
        }

        private static string Reply(string id, bool success, string reason, params object[] more)
        {
            Dictionary<string, object> r = new Dictionary<string, object> { { "EBusinessID", id }, { "Success", success }, { "Reason", reason } };
            for (int i = 0; i + 1 < more.Length; i += 2)
                r[(string)more[i]] = more[i + 1];
            return JsonConvert.SerializeObject(r);
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
