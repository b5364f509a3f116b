/*
 * Runs business-layer calls that reach external services against local stub servers from the Stubs
 * namespace. Each test first seeds the business database (db_api, and where needed db_company,
 * db_store and db_member) with ids in the 1800s. It then opens one or more stubs in using blocks
 * at the address named by an App.config host setting, calls the BLL method, and checks both the
 * returned ReturnModel and what the stub recorded. Disposing the stubs at the end of each block
 * keeps every server alive only for its own test.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using BLL;
using CyriFen;
using Newtonsoft.Json.Linq;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>业务层所调的外部服务, 各由 App.config 的 xxxHost 指向本机的替身 (公司/门店 1800-1899)</summary>
    public class OutsideTests
    {
        /// <summary>
        /// Picks the connection at BllDb.Index, the same index every BLL call below receives, so
        /// rows inserted here are in the database those calls use.
        /// </summary>
        static DBNHelper Db => DBHelper.DBNList[BllDb.Index];

        /// <summary>
        /// Appends "/" to the configured base address; the stubs are constructed with this URL.
        /// </summary>
        static string Host(string key) => ConfigurationManager.AppSettings[key] + "/";

        static IDbDataParameter P(string name, object value) => DBHelper.CreateParameter(name, value);

        /// <summary>db_api 的一行, 答其 api_id</summary>
        static string Api(int company, string type, string code, string appid, string secret, string attr = "", string attr2 = "")
        {
            // Both api_company and api_store get @c, so the row belongs to a store whose id equals
            // the company id. OUTPUT inserted.api_id returns the new key from the same statement,
            // and empty strings are written when no attributes are given.
            return Db.ExecuteScalar("insert into db_api(api_company,api_store,api_type,api_code,api_appid,api_secret,api_attr,api_attr2) output inserted.api_id values(@c,@c,@t,@code,@a,@s,@x,@y)",
                P("c", company), P("t", type), P("code", code), P("a", appid), P("s", secret), P("x", attr), P("y", attr2));
        }

        /// <summary>
        /// The courier stub holds one waybill with two traces. KDSelect must return them in
        /// insertion order, KDKnow must report the shipper code, and a waybill number the stub does
        /// not hold must give -1 with the failure message.
        /// </summary>
        [Fact]
        public void KDSelect_TracesOfHeldWaybill_KDKnowShipper_UnknownWaybillFails()
        {
            Api(1800, "快递接口", "kdniao", "kd1800", "key1800");
            // The stub accepts only the app id and key in this dictionary, and they match the
            // db_api row inserted above.
            using (var kdniao = new Kdniao(Host("KdniaoHost"), new Dictionary<string, string> { { "kd1800", "key1800" } }))
            {
                kdniao.Waybills["SF180001"] = new Kdniao.Waybill { ShipperCode = "SF", ShipperName = "顺丰速运" };
                kdniao.Waybills["SF180001"].Traces.Add(new Dictionary<string, object> { { "AcceptTime", "2025-05-01 09:00:00" }, { "AcceptStation", "深圳已揽收" } });
                kdniao.Waybills["SF180001"].Traces.Add(new Dictionary<string, object> { { "AcceptTime", "2025-05-02 15:00:00" }, { "AcceptStation", "北京已签收" } });

                ReturnModel r = APIBLL.KDSelect(BllDb.Index, "1800", "SF180001", "SF", "13800001800");
                Assert.Equal(0, r.code);
                Assert.Equal(new[] { "深圳已揽收", "北京已签收" }, r.list.Select(t => t["AcceptStation"].ToString()));
                Assert.Equal("SF", Assert.Single(APIBLL.KDKnow(BllDb.Index, "1800", "SF180001").list)["ShipperCode"]);

                // SF189999 is not in Waybills, so the stub has nothing to return.
                r = APIBLL.KDSelect(BllDb.Index, "1800", "SF189999", "SF", "13800001800");
                Assert.Equal(new object[] { -1, "查询失败" }, new object[] { r.code, r.msg });
            }
        }

        [Fact]
        public void AddressSelect_SplitsAddress_UnknownAppFails()
        {
            // Registers company 1801 for address recognition with the app id and secret the stub
            // below accepts.
            Api(1801, "地址识别接口", "baidu", "bd1801", "secret1801");
            using (new BaiduServer(Host("BaiduHost"), new Dictionary<string, string> { { "bd1801", "secret1801" } }))
            {
                // The result's data is read key by key. The free text is split into province,
                // city, county and detail, and the name and phone are pulled out separately.
                ReturnModel r = APIBLL.AddressSelect(BllDb.Index, "张三 13800001801 广东省深圳市南山区科苑路15号");
                Assert.Equal(0, r.code);
                Assert.Equal(new[] { "广东省", "深圳市", "南山区", "科苑路15号", "张三", "13800001801" },
                    new[] { "province", "city", "county", "detail", "person", "phonenum" }.Select(k => r.data[k].ToString()));

                // 百度不认这个应用: 无 token, 识别失败
                var wrong = new Dictionary<string, object> { { "api_appid", "bd1899" }, { "api_secret", "secret1801" } };
                // AddressBaiduSelect takes the api row as a dictionary instead of reading db_api,
                // so an app id the stub does not know can be passed directly.
                Assert.Equal(-1, APIBLL.AddressBaiduSelect("北京市海淀区上地十街10号", wrong).code);
            }
        }

        [Fact]
        public void OrderPrint_Ylyk4_PrinterKeepsContent_WrongSecretIsSignFailure()
        {
            // company_printstr is the footer text that the assertion further down expects at the
            // very end of the printed content.
            Db.ExecuteNonQuery("insert into db_company(company_id,company_name,company_printstr) values(1802,N'一八零二',N'<FH>谢谢惠顾</FH>')");
            // The two api rows differ only in api_secret. Both name the same printer machine code
            // and machine key, so only signing can tell them apart.
            string api = Api(1802, "小票打印机", "ylyk4", "yly1802", "apikey1802", "4004001802", "mkey1802");
            string wrong = Api(1802, "小票打印机", "ylyk4", "yly1802", "wrongkey", "4004001802", "mkey1802");
            // order_memo contains "&" to check that the memo text reaches the printer unchanged.
            var info = new Dictionary<string, object>
            {
                { "order_company", 1802 }, { "order_username", "李四" }, { "order_address2", "科苑路15号" }, { "order_tel", "13800001802" },
                { "store_name", "王团长" }, { "order_bianhao", "D1802001" }, { "store2_name", "南山仓" }, { "order_memo", "少辣&多葱" }
            };
            // The second item has a goodsitem, which the print shows in full-width parentheses
            // after the name. Quantities 2 and 1 give the total of 3.
            var list = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "goods_name", "宫保鸡丁" }, { "goods_namesort", "" }, { "orderitem_goodsitem", "" }, { "orderitem_sellnumber", 2m } },
                new Dictionary<string, object> { { "goods_name", "米饭" }, { "goods_namesort", "" }, { "orderitem_goodsitem", "大份" }, { "orderitem_sellnumber", 1m } }
            };
            // The first dictionary maps app id to api key and the second maps machine code to
            // machine key.
            using (var yly = new Yilianyun(Host("YlyHost"), new Dictionary<string, string> { { "yly1802", "apikey1802" } }, new Dictionary<string, string> { { "4004001802", "mkey1802" } }))
            {
                ReturnModel r = APIBLL.OrderPrint(BllDb.Index, info, list, api);
                Assert.Equal(0, r.code);
                var print = Assert.Single(yly.Prints);
                // The BLL returns the stub's print job id in r.attr.
                Assert.Equal(new[] { r.attr, "4004001802" }, new[] { print.Id, print.MachineCode });
                Assert.Contains("宫保鸡丁 x2\r", print.Content);
                Assert.Contains("米饭（大份） x1\r", print.Content);
                Assert.Contains("合计数量：3", print.Content);
                Assert.Contains("备注：少辣&多葱", print.Content);
                Assert.EndsWith("<FH>谢谢惠顾</FH>", print.Content);

                r = APIBLL.OrderPrint(BllDb.Index, info, list, wrong);
                Assert.Equal(new object[] { -1, "sign加密验证失败" }, new object[] { r.code, r.msg });
                // Still one print, so the call rejected for its signature added no job.
                Assert.Single(yly.Prints);
            }
        }

        [Fact]
        public void Joinpay_TixianAndCancel_AnswerFailure()
        {
            // This stub is built without any merchant accounts, so both calls below are expected
            // to fail.
            using (new Joinpay(Host("JoinpayHost")))
            {
                // The withdrawal must fail with a message naming the merchant number jp1803.
                ReturnModel r = APIBLL.JoinpayTixian("jp1803", "key1803", "TX1803001", "6222000018030001", "张三", "201", "", "100.00", "http://127.0.0.1/Api/Pay/JoinPayNotify2.aspx");
                Assert.NotEqual(0, r.code);
                Assert.Contains("jp1803", r.msg);
                r = APIBLL.JoinpayCancel("jp1803", "key1803", "TX1803001");
                Assert.Equal(new object[] { -1, "订单 TX1803001 不存在" }, new object[] { r.code, r.msg });
            }
        }

        [Fact]
        public void GetAddress_GivesNumberAsked_UnknownSessionMustLogIn()
        {
            // The pool has one key and three addresses. Asking for "2" must return the first two,
            // comma-joined, in the order given here.
            using (new ProxyPool(Host("ProxyHost"), new[] { "YOUR_PROXY_KEY" }, new[] { "127.0.0.1:18041", "127.0.0.1:18042", "127.0.0.1:18043" }))
            {
                // An empty session string gets addresses.
                ReturnModel r = APIBLL.GetAddress(BllDb.Index, "2", "");
                Assert.Equal(0, r.code);
                Assert.Equal("127.0.0.1:18041,127.0.0.1:18042", r.attr);
                // An unknown non-empty session is refused with code -1.
                r = APIBLL.GetAddress(BllDb.Index, "2", "no-session-1804");
                Assert.Equal(new object[] { -1, "请先登录2" }, new object[] { r.code, r.msg });
            }
        }

        [Fact]
        public void PosClouds_DaysSalesReachCloud_WrongDfireSecretFails()
        {
            // store_shiduanset holds five @-separated segments of start|end|time. The assertions
            // rely on 11:30–12:30 falling in the second segment (午餐), 15:00–15:30 in the third
            // (下午茶) and 18:00–19:00 in the fourth (晚餐).
            Db.ExecuteNonQuery("insert into db_store(store_id,store_company,store_name,store_isok,store_enddate,store_shiduan1,store_shiduan2,store_shiduan3,store_shiduan4,store_shiduan5,store_shiduanset) values(1806,1806,N'一八零六',1,'2099-01-01',1,1,1,1,1,'06:00|10:00|08:00@10:00|14:00|11:00@14:00|17:00|15:00@17:00|21:00|18:00@21:00|23:59|22:00')");
            // For this interface, api_attr carries the shop id matched against EntityId.
            Api(1806, "收银接口", "2dfire", "df1806", "dfsecret1806", "shop1806");
            // For this interface, api_attr is the account and api_attr2 the warehouse, and sales
            // are matched against WarehouseNo.
            Api(1806, "收银接口", "51pos", "51app1806", "51secret1806", "acc1806", "wh1806");
            // Read back as DataTables because both Send methods take a DataRow.
            DataTable dfireRows = Db.ExecuteReader("select api_company,api_store,api_appid,api_secret,api_attr from db_api with (nolock) where api_code='2dfire' and api_type='收银接口' and api_company=1806");
            DataTable pos51Rows = Db.ExecuteReader("select api_company,api_store,api_appid,api_secret,api_attr,api_attr2 from db_api with (nolock) where api_code='51pos' and api_type='收银接口' and api_company=1806");
            DateTime day = DateTime.Today.AddDays(-1);
            string website = ConfigurationManager.AppSettings["wklurl"].TrimEnd('/');
            // The cloud database name is the database= value of the first connection string plus
            // "_cloud". For example, database=shop gives shop_cloud.
            string cloudDb = Regex.Match(DBHelper.DBNList[0].Connstring, "database=([^;]*)").Groups[1].Value + "_cloud";
            int index = BllDb.Index;
            using (var cloud = new Cloud(website + "/", cloudDb))
            using (var dfire = new Dfire(Host("DfireHost"), new Dictionary<string, string> { { "df1806", "dfsecret1806" } }))
            using (var pos51 = new Pos51(Host("Pos51Host"), new[] { new Pos51.User { UserID = "51app1806", Account = "acc1806", Secret = "51secret1806" } }))
            {
                dfire.Orders.Add(new Dfire.Order { EntityId = "shop1806", SeatCode = "A1", SeatName = "A1桌", PeopleCount = 4, OpenTime = day.AddHours(11.5), OperateDate = day.AddHours(12.5), ReceiveAmount = 368 });
                dfire.Orders.Add(new Dfire.Order { EntityId = "shop1806", SeatCode = "B2", SeatName = "B2包", PeopleCount = 8, OpenTime = day.AddHours(18), OperateDate = day.AddHours(19), ReceiveAmount = 1288 });
                // This order is dated the day before, so it must not appear in the upload for day.
                dfire.Orders.Add(new Dfire.Order { EntityId = "shop1806", SeatCode = "A1", SeatName = "A1桌", PeopleCount = 2, OpenTime = day.AddDays(-1).AddHours(18), OperateDate = day.AddDays(-1).AddHours(19), ReceiveAmount = 99 });
                pos51.Sales.Add(new Pos51.Sale { WarehouseNo = "wh1806", DeskName = "8号桌", OperDeskDate = day.AddHours(15), OperDate = day.AddHours(15.5), PayAmt = 256 });
                // A sale from another warehouse, which must be filtered out.
                pos51.Sales.Add(new Pos51.Sale { WarehouseNo = "wh1899", DeskName = "他店", OperDeskDate = day.AddHours(19), OperDate = day.AddHours(20), PayAmt = 77 });

                // The two interfaces take the date in different formats: yyyyMMdd here and
                // yyyy-MM-dd for the second interface.
                ReturnModel r = DfireBLL.Send(index, dfireRows.Rows[0], day.ToString("yyyyMMdd"), website);
                Assert.Equal(0, r.code);
                Assert.Equal(new[] { "368|午餐|A1", "1288|晚餐|B2" }, r.list.Select(y => y["yuding_money"] + "|" + y["yuding_shiduan"] + "|" + y["yuding_areacode"]));
                r = Pos51BLL.Send(index, pos51Rows.Rows[0], day.ToString("yyyy-MM-dd"), website);
                Assert.Equal(0, r.code);
                // yuding_selltime comes from OperDate rather than OperDeskDate.
                Assert.Equal(new[] { "256|下午茶|8号桌|" + day.AddHours(15.5).ToString("yyyy-MM-dd HH:mm:ss") }, r.list.Select(y => y["yuding_money"] + "|" + y["yuding_shiduan"] + "|" + y["yuding_area"] + "|" + y["yuding_selltime"]));

                // 云端收到两次上传: 二维火 (99) 两单, 51pos (89) 一单
                Assert.Equal(new[] { "1806|99|2", "1806|89|1" }, cloud.Yuding.Select(u => u["store"] + "|" + u["databasetype"] + "|" + ((JArray)u["list"]).Count));

                // Only the in-memory DataRow is changed, so db_api keeps the right secret. The
                // unchanged count of 2 then shows that a signature failure uploads nothing.
                dfireRows.Rows[0]["api_secret"] = "wrong";
                r = DfireBLL.Send(index, dfireRows.Rows[0], day.ToString("yyyyMMdd"), website);
                Assert.Equal(new object[] { -1, "签名错误" }, new object[] { r.code, r.msg });
                Assert.Equal(2, cloud.Yuding.Count);

                // 一天超过一页 (20 条) 的销售全部上传
                for (int i = 0; i < 21; i++)
                    pos51.Sales.Add(new Pos51.Sale { WarehouseNo = "wh1806", DeskName = "大厅", OperDeskDate = day.AddDays(-1).AddHours(12), OperDate = day.AddDays(-1).AddHours(12).AddMinutes(i), PayAmt = 10 });
                // These 21 sales are on the previous day, so earlier sales are not counted.
                // Getting 21 back means paging continues past the first page of 20.
                Assert.Equal(21, Pos51BLL.Send(index, pos51Rows.Rows[0], day.AddDays(-1).ToString("yyyy-MM-dd"), website).list.Count);
            }
        }

        [Fact]
        public void Crm_MemberOneTakesCardsAndCoupons_UpdateSendsBirthday_WrongKeyKeepsLocal()
        {
            // AddCompany registers a company id in the stub and returns its key. A second company
            // is added only so that its key can be used as a wrong one.
            using (var scrm = new Scrm(Host("ScrmHost")))
            {
                string key = scrm.AddCompany("crm1807"), otherKey = scrm.AddCompany("crm1899");
                var card = new Scrm.Card { Number = "C1807", CardTypeName = "金卡", IsDefault = true, Balance = 88.5m, Point = 120, Gift = 10 };
                card.Coupons.Add(new Scrm.Coupon { Id = "Q1807", Title = "满100减20", Threshold = 100, Value = 20, StartDate = DateTime.Today, EndDate = DateTime.Today.AddDays(30), Description = "堂食可用" });
                var member = new Scrm.Member { CompanyId = "crm1807", Id = "M1807", Mobile = "13800001807", Name = "王五" };
                // The non-default card comes first. MemberOne must still take the default gold
                // card's balance, points and gift, not the first card in the list.
                member.Cards.Add(new Scrm.Card { Number = "C1807B", CardTypeName = "银卡" });
                member.Cards.Add(card);
                scrm.Members.Add(member);
                scrm.Members.Add(new Scrm.Member { CompanyId = "crm1807", Id = "M1808", Mobile = "13800001808", Name = "赵六", Cards = { new Scrm.Card { Number = "C1808", IsDefault = true, Balance = 66 } } });
                // 门店 1807 的会员接口用品牌的公钥, 1808 的用了别的公钥
                foreach (int id in new[] { 1807, 1808 })
                {
                    // Store and member ids are equal. member_code 1380000+id equals the stub
                    // member's mobile, and member_money is 5 locally.
                    Db.ExecuteNonQuery("insert into db_store(store_id,store_company,store_name,store_isok,store_enddate) values(@id,1807,N'门店',1,'2099-01-01')", P("id", id));
                    Db.ExecuteNonQuery("insert into db_member(member_id,member_company,member_store,member_code,member_name,member_money) values(@id,1807,@id,@code,N'会员',5)", P("id", id), P("code", "1380000" + id));
                    // Store 1807 gets the brand's key and store 1808 gets the other company's key.
                    Db.ExecuteNonQuery("insert into db_api(api_company,api_store,api_type,api_code,api_appid,api_secret) values(1807,@id,N'会员接口','tcsl','crm1807',@key)", P("id", id), P("key", id == 1807 ? key : otherKey));
                }

                var data = MemberBLL.MemberOne(BllDb.Index, 1807, "1807", "getjuanstock", "").data;
                Assert.Equal(new object[] { 1, "金卡", 88.5m, 120m, 10m }, new object[] { data["isapi"], data["memberclass_name2"], Convert.ToDecimal(data["member_money"]), Convert.ToDecimal(data["member_point"]), Convert.ToDecimal(data["member_moneysong"]) });
                var juan = Assert.Single((List<Dictionary<string, object>>)data["juanstockList"]);
                // The coupon's value and threshold come back as strings.
                Assert.Equal(new object[] { "Q1807", "满100减20", "20", "100" }, new[] { juan["juanstock_id"], juan["juan_name"], juan["juan_money"], juan["juan_moneyif"] });

                ReturnModel u = MemberBLL.MemberUpdate(BllDb.Index, new Dictionary<string, object> { { "member_id", 1807 }, { "member_sdate", "1990-05-01" }, { "member_yinyang", "农历" } }, "");
                Assert.Equal(0, u.code);
                // Lunar type "农历" is expected to reach the stub as BirthdayType "1".
                Assert.Equal(new[] { "1990-05-01", "1" }, new[] { member.Birthday, member.BirthdayType });

                data = MemberBLL.MemberOne(BllDb.Index, 1808, "1808", "getjuanstock", "").data;
                // With the mismatched key the local values remain: member_money 5 from the
                // db_member row and an empty class name, while isapi still reads 1.
                Assert.Equal(new object[] { 1, "", 5m }, new object[] { data["isapi"], data["memberclass_name2"], Convert.ToDecimal(data["member_money"]) });
                Assert.Empty((List<Dictionary<string, object>>)data["juanstockList"]);
            }
        }

        [Fact]
        public void AIApi_ReplyFromMessage_EmptyMessageGivesNoChoice()
        {
            // The stub records every question it receives in Asked.
            using (var ark = new Ark(Host("AIHost")))
            {
                ReturnModel r = GestBLL.AIApi("今晚推荐哪道菜");
                Assert.Equal(0, r.code);
                var message = Assert.Single(r.list);
                Assert.Equal("assistant", message["role"]);
                Assert.Contains("今晚推荐哪道菜", message["content"].ToString());
                Assert.Equal(new[] { "今晚推荐哪道菜" }, ark.Asked);

                // An empty message returns code 0 with no choices, rather than an error.
                r = GestBLL.AIApi("");
                Assert.Equal(0, r.code);
                Assert.Empty(r.list);
            }
        }
    }
}
