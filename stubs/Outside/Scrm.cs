// 替身: 天财商龙会员 CRM 的接口 (MemberBLL 所调的 /crm7api/api/...)。本机回环上的 HTTP 服务, 存各品牌 (companyId, 即 productId)
// 的 RSA 密钥 (公钥以 PEM 给出, 填入 db_api.api_secret) 和会员 (手机号、生日、卡及其账户、券)。请求的 sign 是以公钥加密
// (PKCS#1) 的请求体 JSON 的 Base64, 替身以私钥解开 (有 data 时须与之相同), 品牌不认识、解不开时答 {"rpCode":"40001","rpMsg":"签名错误"}:
//  - POST card/memberCardList.do {companyId, mobile}: 会员的卡 rpData [{number, cardTypeName, isDefault}];
//  - GET card/cardAccountDetail.do?productId&version&sign {companyId, cardNo}: 卡的账户 rpData [{cardAccountTypeId 1 储值 / 2 积分
//    / 3 赠送, balance}];
//  - POST coupon/memberCouponsListUnDeal.do {companyId, value 卡号, ..}: 卡上未用的券 pageInfo {list:[{id, title, threshold, value, ..}]};
//  - GET member/list.do?productId&version&data&sign {companyId, searchType 2, searchTypeValue 手机号}: rpData {list:[{id, mobile, ..}]};
//  - PUT member/update.do {productId, version, data, sign} {companyId, member:{id, birthday, birthdayType}}: 改会员的生日。
// 查询串中的 sign 原样取 (不把 "+" 当空格)。
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Stubs
{
    public class Scrm : HttpStub
    {
        public class Card
        {
            public string Number, CardTypeName;
            public bool IsDefault;
            /// <summary>储值、积分、赠送余额</summary>
            public decimal Balance, Point, Gift;
            public List<Coupon> Coupons = new List<Coupon>();
        }

        public class Coupon
        {
            public string Id, Title, Description;
            public decimal Threshold, Value;
            public int AvailableNum = 1;
            public DateTime StartDate, EndDate;
        }

        public class Member
        {
            public string CompanyId, Id, Mobile, Name, Birthday = "", BirthdayType = "0";
            public List<Card> Cards = new List<Card>();
        }

        private readonly Dictionary<string, RSACryptoServiceProvider> keys = new Dictionary<string, RSACryptoServiceProvider>();

        /// <summary>所存的会员</summary>
        public readonly List<Member> Members = new List<Member>();

        public Scrm(string prefix) : base(prefix)
        {
        }

        /// <summary>新增品牌, 答其公钥 (PEM, SubjectPublicKeyInfo)</summary>
        public string AddCompany(string companyId)
        {
            RSACryptoServiceProvider rsa = new RSACryptoServiceProvider(2048);
            lock (keys)
                keys[companyId] = rsa;
            RSAParameters p = rsa.ExportParameters(false);
            byte[] rsaKey = Der(0x30, Der(0x02, Unsigned(p.Modulus)), Der(0x02, Unsigned(p.Exponent)));
            byte[] algorithm = Der(0x30, Der(0x06, 0x2a, 0x86, 0x48, 0x86, 0xf7, 0x0d, 0x01, 0x01, 0x01), Der(0x05, new byte[0]));
            string b64 = Convert.ToBase64String(Der(0x30, algorithm, Der(0x03, new byte[] { 0 }.Concat(rsaKey).ToArray())));
            return "-----BEGIN PUBLIC KEY-----\n" + string.Join("\n", Enumerable.Range(0, (b64.Length + 63) / 64).Select(i => b64.Substring(i * 64, Math.Min(64, b64.Length - i * 64))))
                + "\n-----END PUBLIC KEY-----";
        }

        protected override string Answer(HttpListenerRequest request, string body, HttpListenerResponse response)
        {
            Dictionary<string, string> req = request.HttpMethod == "GET" ? Form(request.Url.Query, false)
                : JsonConvert.DeserializeObject<Dictionary<string, object>>(body).ToDictionary(p => p.Key, p => Convert.ToString(p.Value));
            string productId = Get(req, "productId");
            JObject entity;
            try
            {
                RSACryptoServiceProvider rsa;
                lock (keys)
                    rsa = keys[productId];
                string json = Encoding.UTF8.GetString(rsa.Decrypt(Convert.FromBase64String(Get(req, "sign")), false));
                entity = JObject.Parse(json);
                if (req.ContainsKey("data") && req["data"] != json || (string)entity["companyId"] != productId)
                    throw new InvalidDataException();
            }
            catch (Exception)
            {
                return Reply("40001", "签名错误", null);
            }
            string path = request.Url.AbsolutePath;
            lock (Members)
            {
                List<Member> members = Members.Where(m => m.CompanyId == productId).ToList();
                Card card = members.SelectMany(m => m.Cards).FirstOrDefault(c => c.Number == (string)(entity["cardNo"] ?? entity["value"]));
                switch (path)
                {
                    case "/crm7api/api/card/memberCardList.do":
                        return Reply("0", "成功", members.Where(m => m.Mobile == (string)entity["mobile"]).SelectMany(m => m.Cards)
                            .Select(c => new { number = c.Number, cardTypeName = c.CardTypeName, isDefault = c.IsDefault ? "1" : "0" }));
                    case "/crm7api/api/card/cardAccountDetail.do":
                        if (card == null)
                            return Reply("20001", "卡不存在", null);
                        return Reply("0", "成功", new[] { new { cardAccountTypeId = 1, balance = card.Balance }, new { cardAccountTypeId = 2, balance = card.Point }, new { cardAccountTypeId = 3, balance = card.Gift } });
                    case "/crm7api/api/coupon/memberCouponsListUnDeal.do":
                        List<Coupon> coupons = card == null ? new List<Coupon>() : card.Coupons;
                        return JsonConvert.SerializeObject(new
                        {
                            rpCode = "0", rpMsg = "成功",
                            pageInfo = new
                            {
                                total = coupons.Count,
                                list = coupons.Select(c => new { id = c.Id, title = c.Title, threshold = c.Threshold, value = c.Value, startDate = c.StartDate.ToString("yyyy-MM-dd"), endDate = c.EndDate.ToString("yyyy-MM-dd"), availableNum = c.AvailableNum, description = c.Description })
                            }
                        });
                    case "/crm7api/api/member/list.do":
                        List<Member> found = members.Where(m => (string)entity["searchType"] == "2" && m.Mobile == (string)entity["searchTypeValue"]).ToList();
                        return Reply("0", "成功", new { total = found.Count, list = found.Select(m => new { id = m.Id, mobile = m.Mobile, name = m.Name, birthday = m.Birthday, birthdayType = m.BirthdayType }) });
                    case "/crm7api/api/member/update.do":
                        Member member = members.FirstOrDefault(m => m.Id == (string)entity["member"]["id"]);
                        if (request.HttpMethod != "PUT" || member == null)
                            return Reply("20002", "会员不存在", null);
                        member.Birthday = (string)entity["member"]["birthday"] ?? member.Birthday;
                        member.BirthdayType = (string)entity["member"]["birthdayType"] ?? member.BirthdayType;
                        return Reply("0", "成功", null);
                }
            }
            response.StatusCode = 404;
            return Reply("404", "接口不存在", null);
        }

        private static string Reply(string code, string msg, object data)
        {
            return JsonConvert.SerializeObject(new { rpCode = code, rpMsg = msg, rpData = data });
        }

        // DER: 标记 + 长度 + 内容
        private static byte[] Der(byte tag, params byte[][] parts)
        {
            byte[] content = parts.SelectMany(b => b).ToArray();
            int n = content.Length;
            byte[] len = n < 0x80 ? new[] { (byte)n } : n < 0x100 ? new byte[] { 0x81, (byte)n } : new byte[] { 0x82, (byte)(n >> 8), (byte)n };
            return new[] { tag }.Concat(len).Concat(content).ToArray();
        }

        private static byte[] Der(byte tag, params byte[] content)
        {
            return Der(tag, new[] { content });
        }

        // 无符号整数: 最高位为 1 时前补 0
        private static byte[] Unsigned(byte[] b)
        {
            return b[0] >= 0x80 ? new byte[] { 0 }.Concat(b).ToArray() : b;
        }
    }
}
