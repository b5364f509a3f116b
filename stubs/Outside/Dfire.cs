// 替身: 二维火开放平台网关 (DfireBLL.Send 所调, 地址根路径)。本机回环上的 HTTP 服务: 表单 appKey、timestamp、sign、v、method、
// entityId、currDate、env、pageIndex、pageSize; 应用 (appKey -> appSecret) 须是所存的, sign = SHA1(appSecret + 除 sign 外的参数按名
// 排序后的 名值 相接 + appSecret) 大写; method com.dfire.open.shop.order.query 答所存的店 (entityId) 当日 (currDate, yyyyMMdd)
// 订单的第 pageIndex 页 {"code":1,"data":{"pageIndex",..,"totalCount",..,"data":[{orderVo, totalPayVo}]}}, 页已过尾时 data 为 {};
// 签名不对答 {"code":0,"message":..}。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using CyriFen.Net;
using Newtonsoft.Json;

namespace Stubs
{
    public class Dfire : IDisposable
    {
        /// <summary>一张订单 (状态 4 为已结账)</summary>
        public class Order
        {
            public string EntityId, SeatCode, SeatName;
            public int Status = 4, PeopleCount;
            public DateTime OpenTime, OperateDate;
            public decimal ReceiveAmount;
        }

        private readonly HttpServer server;
        private readonly Dictionary<string, string> apps;

        /// <summary>所存的订单 (各店各日)</summary>
        public readonly List<Order> Orders = new List<Order>();

        public Dfire(string prefix, Dictionary<string, string> apps)
        {
            this.apps = apps;
            server = new HttpServer(prefix, Answer);
        }

        private string Answer(string path, string body)
        {
            Dictionary<string, string> form = HttpStub.Form(body);
            string appKey = HttpStub.Get(form, "appKey");
            string signed = string.Concat(form.Where(p => p.Key != "sign").OrderBy(p => p.Key, StringComparer.Ordinal).Select(p => p.Key + p.Value));
            if (!apps.ContainsKey(appKey) || HttpStub.Get(form, "sign") != BitConverter.ToString(SHA1.Create().ComputeHash(Encoding.UTF8.GetBytes(apps[appKey] + signed + apps[appKey]))).Replace("-", ""))
                return Error("签名错误");
            if (path != "/" || HttpStub.Get(form, "method") != "com.dfire.open.shop.order.query")
                return Error("方法不存在");
            if (!int.TryParse(HttpStub.Get(form, "pageIndex"), out int page) || !int.TryParse(HttpStub.Get(form, "pageSize"), out int size) || page < 1 || size < 1)
                return Error("分页参数有误");
            List<Order> day;
            lock (Orders)
                day = Orders.Where(o => o.EntityId == HttpStub.Get(form, "entityId") && o.OperateDate.ToString("yyyyMMdd") == HttpStub.Get(form, "currDate")).OrderBy(o => o.OperateDate).ToList();
            Dictionary<string, object> data = new Dictionary<string, object>();
            if ((page - 1) * size < day.Count)
            {
                data["pageIndex"] = page;
                data["pageSize"] = size;
                data["totalCount"] = day.Count;
                data["data"] = day.Skip((page - 1) * size).Take(size).Select(o => new Dictionary<string, object>
                {
                    { "orderVo", new Dictionary<string, object> { { "status", o.Status }, { "peopleCount", o.PeopleCount }, { "seatCode", o.SeatCode }, { "seatName", o.SeatName }, { "openTime", Ms(o.OpenTime) } } },
                    { "totalPayVo", new Dictionary<string, object> { { "operateDate", Ms(o.OperateDate) }, { "receiveAmount", o.ReceiveAmount } } }
                }).ToList();
            }
            return JsonConvert.SerializeObject(new Dictionary<string, object> { { "code", 1 }, { "message", "success" }, { "data", data } });
        }

        private static long Ms(DateTime t)
        {
            return new DateTimeOffset(t).ToUnixTimeMilliseconds();
        }

        private static string Error(string message)
        {
            return JsonConvert.SerializeObject(new Dictionary<string, object> { { "code", 0 }, { "message", message } });
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
