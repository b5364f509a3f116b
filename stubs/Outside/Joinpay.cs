// 替身: 汇聚支付的代付与关单接口 (APIBLL.JoinpayTixian 所调的 /payment/pay/singlePay, JoinpayCancel 所调的
// /trade/closeOrder.action)。本机回环上的 HTTP 服务, 是支付服务, 不重做: 一律答失败 (代付 statusCode 2002, 关单 ra_Status 101),
// 原因中带请求的商户号与订单号; 不记账, 不打款。
using System;
using System.Collections.Generic;
using CyriFen.Net;
using Newtonsoft.Json;

namespace Stubs
{
    public class Joinpay : IDisposable
    {
        private readonly HttpServer server;

        public Joinpay(string prefix)
        {
            server = new HttpServer(prefix, Answer);
        }

        private string Answer(string path, string body)
        {
            if (path == "/payment/pay/singlePay")
            {
                Dictionary<string, object> req = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);
                string desc = "商户 " + req["userNo"] + " 未开通代付业务, 订单 " + req["merchantOrderNo"] + " 未受理";
                return JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    { "statusCode", 2002 }, { "message", "受理失败: " + desc },
                    { "data", new Dictionary<string, object> { { "errorCode", "300002017" }, { "errorDesc", desc }, { "userNo", req["userNo"] }, { "merchantOrderNo", req["merchantOrderNo"] } } }
                });
            }
            if (path == "/trade/closeOrder.action")
            {
                Dictionary<string, string> form = HttpStub.Form(body);
                return JsonConvert.SerializeObject(new Dictionary<string, object>
                {
                    { "r1_MerchantNo", HttpStub.Get(form, "p1_MerchantNo") }, { "r2_OrderNo", HttpStub.Get(form, "p2_OrderNo") }, { "ra_Status", "101" },
                    { "rb_Code", "10080002" }, { "rc_CodeMsg", "订单 " + HttpStub.Get(form, "p2_OrderNo") + " 不存在" }
                });
            }
            return JsonConvert.SerializeObject(new Dictionary<string, object> { { "statusCode", 404 }, { "message", "接口不存在" } });
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
