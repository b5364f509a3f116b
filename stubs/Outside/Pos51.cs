// 替身: 51pos 的接口 (Pos51BLL.Send 所调)。本机回环上的 HTTP 服务:
//  - GET /api/User/userLogin?IsJump=false&TAccount=账号&OldPass=..&UserID=..: 用户 (UserID) 须是所存的, OldPass = MD5(账号 + UserID
//    + 密钥); 成功时发 token, 答 {"Code":200,"Data":{"token":{"TokenStr":..}}}, 否则答 {"Code":401,"Message":..} (无 Data);
//  - POST /api/POSSaleReportDetail/Get_PR_scRpt_posSaleDtl (Authorization: Bearer 发出的 token, 否则 HTTP 401): 答所存的门店
//    (columns.YSWarehouseNo) 在 columns.begin 至 columns.end (yyyy-MM-dd) 间的销售, 按 page/perPage 分页 {"Code":200,"Total":..,"Data":[{operDate, operDeskDate, payAmt, deskName}]}。
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using CyriFen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class Pos51 : HttpStub
    {
        public class User
        {
            public string UserID, Account, Secret;
        }

        /// <summary>一笔销售</summary>
        public class Sale
        {
            public string WarehouseNo, DeskName;
            public DateTime OperDate, OperDeskDate;
            public decimal PayAmt;
        }

        private readonly List<User> users;
        private readonly HashSet<string> tokens = new HashSet<string>();

        /// <summary>所存的销售 (各门店各日)</summary>
        public readonly List<Sale> Sales = new List<Sale>();

        public Pos51(string prefix, IEnumerable<User> users) : base(prefix)
        {
            this.users = users.ToList();
        }

        protected override string Answer(HttpListenerRequest request, string body, HttpListenerResponse response)
        {
            if (request.Url.AbsolutePath == "/api/User/userLogin")
            {
                Dictionary<string, string> q = Form(request.Url.Query);
                User u = users.FirstOrDefault(x => x.UserID == Get(q, "UserID") && x.Account == Get(q, "TAccount"));
                if (u == null || Get(q, "OldPass") != Utils.MD5(u.Account + u.UserID + u.Secret))
                    return "{\"Code\":401,\"Message\":\"账号或密码错误\"}";
                string token = Guid.NewGuid().ToString("N");
                lock (tokens)
                    tokens.Add(token);
                return JsonConvert.SerializeObject(new { Code = 200, Message = "登录成功", Data = new { token = new { TokenStr = token, Expires = 7200 } } });
            }
            if (request.Url.AbsolutePath == "/api/POSSaleReportDetail/Get_PR_scRpt_posSaleDtl")
            {
                string auth = request.Headers["Authorization"] ?? "";
                lock (tokens)
                {
                    if (!auth.StartsWith("Bearer ") || !tokens.Contains(auth.Substring(7)))
                    {
                        response.StatusCode = 401;
                        return "{\"Code\":401,\"Message\":\"未授权\"}";
                    }
                }
                JObject query = JObject.Parse(body), columns = (JObject)query["columns"];
                int page = (int?)query["page"] ?? 1, perPage = (int?)query["perPage"] ?? int.MaxValue;
                DateTime begin = DateTime.Parse((string)columns["begin"]), end = DateTime.Parse((string)columns["end"]).AddDays(1);
                List<Sale> rows;
                lock (Sales)
                    rows = Sales.Where(s => s.WarehouseNo == (string)columns["YSWarehouseNo"] && s.OperDate >= begin && s.OperDate < end).OrderBy(s => s.OperDate).ToList();
                int total = rows.Count;
                rows = rows.Skip((page - 1) * perPage).Take(perPage).ToList();
                return JsonConvert.SerializeObject(new
                {
                    Code = 200, Message = "", Total = total,
                    Data = rows.Select(s => new { operDate = s.OperDate.ToString("yyyy-MM-dd HH:mm:ss"), operDeskDate = s.OperDeskDate.ToString("yyyy-MM-dd HH:mm:ss"), payAmt = s.PayAmt, deskName = s.DeskName })
                });
            }
            response.StatusCode = 404;
            return "{\"Code\":404,\"Message\":\"接口不存在\"}";
        }
    }
}
