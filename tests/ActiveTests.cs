/*
 * Tests ActiveBLL end to end against the BllDb database. The areas covered are coupons; marketing
 * activities with their rules and coupon links; coupons handed out for stored value, purchases,
 * class upgrades, new members, birthdays, revisits and mass sends; member groups; and lottery
 * orders. Each test works on its own company numbers in the 1620 to 1627 range and passes the
 * session string from MemberTests.Shop to the guarded calls. The helpers Juan, Rule and Active
 * create a coupon, a rule dictionary and a running activity through the BLL itself. Coupons reads
 * a member's unused coupon ids straight from db_juanstock, so most assertions compare coupon ids
 * in the order they were issued.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using BLL;
using CyriFen;
using Newtonsoft.Json;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>业务层: 营销活动与规则、优惠券、自定义群体与抽奖 (库 BllDb, 公司/门店号 1620-1649)</summary>
    public class ActiveTests
    {
        /// <summary>
        /// Index of the database connection that every call in these tests uses.
        /// </summary>
        private static int Db => BllDb.Index;

        /// <summary>经 JuanInsert 新增优惠券, 返回券号</summary>
        private static int Juan(int company, string name, decimal money, string s)
        {
            // Every coupon is created for store 0 with juan_moneyif 100.
            var info = new Dictionary<string, object> { { "juan_company", company }, { "juan_store", 0 }, { "juan_name", name }, { "juan_money", money }, { "juan_moneyif", 100 }, { "juan_isok", 1 }, { "juan_ispos", 1 }, { "juan_memo", "" } };
            Assert.Equal("操作成功", ActiveBLL.JuanInsert(Db, info, s).msg);
            // The id is read back from info, so JuanInsert must write the new juan_id into the
            // dictionary it receives.
            return Convert.ToInt32(info["juan_id"]);
        }

        /// <summary>一条规则: 给定字段, 送 juans 各 1 张 (30 天有效)</summary>
        private static Dictionary<string, object> Rule(int company, int[] juans, params (string, object)[] fields)
        {
            // One acjuan entry per coupon id, each with acjuan_id 0, one coupon per member and 30
            // days of validity. The list is stored in the rule as a JSON string under acjuanList.
            var acjuans = juans.Select(j => new Dictionary<string, object> { { "acjuan_id", 0 }, { "acjuan_company", company }, { "acjuan_juan", j }, { "acjuan_numbermember", 1 }, { "acjuan_tian", 30 }, { "acjuan_tianyanhou", 0 }, { "acjuan_stores", "" }, { "acjuan_memo", "" } });
            var rule = new Dictionary<string, object> { { "rule_id", 0 }, { "rule_company", company }, { "rule_memo", "" }, { "rule_sendauto", 0 }, { "rule_sendwx", 0 }, { "rule_sendsms", 0 }, { "acjuanList", JsonConvert.SerializeObject(acjuans) } };
            // Caller fields are applied after the defaults, so they can add keys or replace a
            // default such as rule_sendauto.
            foreach ((string k, object v) in fields)
            {
                rule[k] = v;
            }
            return rule;
        }

        /// <summary>经 ActiveInsert 新增进行中的活动 (所有门店), 返回活动号</summary>
        private static int Active(int company, int type, string name, string s, params Dictionary<string, object>[] rules)
        {
            // Status 2 with a range from yesterday to 30 days ahead makes the activity current
            // today. No active_stores key is given.
            var info = new Dictionary<string, object> { { "active_company", company }, { "active_type", type }, { "active_name", name }, { "active_statu", 2 },
                { "active_startdate", DateTime.Today.AddDays(-1).ToString("yyyy-MM-dd") }, { "active_enddate", DateTime.Today.AddDays(30).ToString("yyyy-MM-dd") } };
            Assert.Equal("操作成功", ActiveBLL.ActiveInsert(Db, info, rules.ToList(), s).msg);
            // The new id is taken as the highest active_id of this company and type.
            var list = ActiveBLL.ActiveSelect(Db, new Dictionary<string, object> { { "active_company", company }, { "active_type", type } }, "order by active_id desc", s).list;
            return Convert.ToInt32(list[0]["active_id"]);
        }

        /// <summary>会员未用的券: 券号列表</summary>
        private static List<int> Coupons(string member)
        {
            // Rows with juanstock_statu 0 are the unused stock. Ordering by juanstock_id lists the
            // coupons in issue order.
            return DALHelp.Selects(Db, "select juanstock_juan from db_juanstock where juanstock_statu=0 and juanstock_member=" + member + " order by juanstock_id").Select(r => Convert.ToInt32(r["juanstock_juan"])).ToList();
        }

        [Fact]
        public void Juan_InsertPageUpdateEndDelete_Acjuan()
        {
            string s = MemberTests.Shop(1620);
            // The two coupons are a (threshold 100, money 10) and b (money 20), both named in
            // 满100减N form.
            int a = Juan(1620, "满100减10", 10, s), b = Juan(1620, "满100减20", 20, s);
            var dup = new Dictionary<string, object> { { "juan_company", 1620 }, { "juan_name", "满100减10" } };
            // A second coupon with an existing name in the same company is refused with 券名称重复！.
            Assert.Equal("券名称重复！", ActiveBLL.JuanInsert(Db, dup, s).msg);
            var where = new Dictionary<string, object> { { "juan_company", 1620 } };
            PageModel page = ActiveBLL.JuanPage(Db, 1, 10, where, "order by juan_id", s);
            Assert.Equal(2, page.count);
            Assert.Equal(new object[] { "满100减10", "满100减20" }, page.list.Select(r => r["juan_name"]));
            Assert.Equal(10m, Convert.ToDecimal(ActiveBLL.JuanOne(Db, a).data["juan_money"]));
            // Renaming b to a's name is refused. A different name with threshold 200 succeeds, and
            // JuanSelect ordered by id returns b as the second row.
            Assert.Equal("券名称重复！", ActiveBLL.JuanUpdate(Db, new Dictionary<string, object> { { "juan_id", b }, { "juan_name", "满100减10" } }, s).msg);
            Assert.Equal("操作成功", ActiveBLL.JuanUpdate(Db, new Dictionary<string, object> { { "juan_id", b }, { "juan_name", "满200减20" }, { "juan_moneyif", 200 } }, s).msg);
            Assert.Equal("满200减20", ActiveBLL.JuanSelect(Db, where, "order by juan_id", s).list[1]["juan_name"]);

            // 券 a 发给会员 (14 天以上、3 天后到期), 券 b 放进活动; 门店: 券到期前 3 天短信提醒, 开了卡券模块 (8)
            DBHelper.DBNList[Db].ExecuteNonQuery("update db_store set store_juantian=3,store_send=1,store_mokuai=8 where store_id=1620");
            SqlDao.StoreDao.StoreByID(Db, "1620", false);
            string m = MemberTests.Member(1620, "13800001620", "吴十", s);
            // The stock began 20 days ago and ends in 3 days, which matches store_juantian=3
            // above.
            var stock = new Dictionary<string, object> { { "juanstock_company", 1620 }, { "juanstock_store", 1620 }, { "juanstock_member", m }, { "juanstock_juan", a }, { "juanstock_number", 1 },
                { "juanstock_startdate", DateTime.Today.AddDays(-20).ToString("yyyy-MM-dd") }, { "juanstock_enddate", DateTime.Today.AddDays(3).ToString("yyyy-MM-dd") } };
            Assert.Equal("操作成功", OrderBLL.JuanStockInsert(Db, stock).msg);
            // 查会员时带出其可用的券
            var held = (List<Dictionary<string, object>>)MemberBLL.MemberOneByCode(Db, "1620", "1620", "13800001620", "getjuanstock").data["juanstockList"];
            Assert.Equal("满100减10", Assert.Single(held)["juan_name"]);
            // Linking b to a running activity gives the delete check below a coupon that an
            // activity holds.
            Active(1620, 6, "发券", s, Rule(1620, new[] { b }));

            // 到期提醒: 短信经服务商替身发出, 券记为已提醒
            var accounts = new Dictionary<string, string> { { "YOUR_USERNAME", "YOUR_PASSWORD" } };
            // SmsServer listens on the configured SmsZthyHost with one account and records each
            // message it receives in Received.
            using (var server = new SmsServer(ConfigurationManager.AppSettings["SmsZthyHost"] + "/", accounts))
            {
                // JuanEnd takes the store record with the settings above and must send exactly one
                // reminder, to the member holding a.
                ActiveBLL.JuanEnd(Db, SqlDao.StoreDao.StoreByID(Db, "1620", true));
                var sms = Assert.Single(server.Received);
                Assert.Equal("13800001620", sms.Mobile);
                // The coupon name and day count are joined directly: 满100减10 followed by 3天后过期
                // reads 满100减103天后过期.
                Assert.StartsWith("【测试】您的满100减103天后过期，一次用一张，满100元可用", sms.Content);
            }
            // After sending, the member's stock row has juanstock_issend 1, so it is marked as
            // reminded.
            Assert.Equal(1, Convert.ToInt32(DALHelp.SelectOne(Db, "select juanstock_issend from db_juanstock where juanstock_member=" + m)["juanstock_issend"]));

            // a is blocked by its stock row and b by its acjuan link. Removing the acjuan lets b
            // be deleted, leaving one coupon in the page count.
            Assert.Equal("该券存在明细，不能删除！", ActiveBLL.JuanDelete(Db, a, s).msg);
            Assert.Equal("该券存在营销活动或商品中，不能删除！", ActiveBLL.JuanDelete(Db, b, s).msg);
            int acjuan = Convert.ToInt32(DALHelp.SelectOne(Db, "select acjuan_id from db_acjuan where acjuan_juan=" + b)["acjuan_id"]);
            Assert.Equal("操作成功", ActiveBLL.AcjuanDelete(Db, acjuan, s).msg);
            Assert.Equal("操作成功", ActiveBLL.JuanDelete(Db, b, s).msg);
            Assert.Equal(1, ActiveBLL.JuanPage(Db, 1, 10, where, "order by juan_id", s).count);
        }

        [Fact]
        public void Active_InsertOneByTypePageUpdateDelete_CheckActive_Rule()
        {
            string s = MemberTests.Shop(1621);
            // A second store, 1622 of company 1621, is inserted directly so an activity can be
            // limited to it.
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_store(store_id,store_company,store_name) values(1622,1621,N'二号店')");
            int a = Juan(1621, "代金券5元", 5, s), b = Juan(1621, "代金券8元", 8, s);
            // first is a purchase activity (type 8) for all stores. Its single rule has money type
            // 3, a 50 to 500 range and gives coupons a and b.
            int first = Active(1621, 8, "消费送券", s, Rule(1621, new[] { a, b }, ("rule_moneytype1", 3), ("rule_money1", "50"), ("rule_money2", "500")));
            // This one is not started (statu 1), covers only store 1622 and runs 40 to 50 days
            // ahead, so it overlaps none of the checks below.
            var info = new Dictionary<string, object> { { "active_company", 1621 }, { "active_type", 8 }, { "active_name", "二号店消费送券" }, { "active_statu", 1 }, { "active_stores", ",1622," },
                { "active_startdate", DateTime.Today.AddDays(40).ToString("yyyy-MM-dd") }, { "active_enddate", DateTime.Today.AddDays(50).ToString("yyyy-MM-dd") } };
            Assert.Equal("操作成功", ActiveBLL.ActiveInsert(Db, info, new List<Dictionary<string, object>>(), s).msg);

            // 时间重叠 (且都含所有门店) 的同类活动
            var check = new Dictionary<string, object> { { "action", "ActiveInsert" }, { "active_company", 1621 }, { "active_type", 8 }, { "active_stores", "" },
                { "active_startdate", DateTime.Today.ToString("yyyy-MM-dd") }, { "active_enddate", DateTime.Today.AddDays(5).ToString("yyyy-MM-dd") } };
            Assert.Equal("当前活动与【消费送券】存在重复", ActiveBLL.CheckActive(Db, check).msg);
            // Checked as an update of first itself, the same range finds nothing else to overlap.
            check["action"] = "ActiveUpdate";
            check["active_id"] = first;
            Assert.Equal("没有重复", ActiveBLL.CheckActive(Db, check).msg);

            var where = new Dictionary<string, object> { { "active_company", 1621 } };
            PageModel page = ActiveBLL.ActivePage(Db, 1, 10, where, "order by active_id", s);
            Assert.Equal(2, page.count);
            // Empty active_stores shows as 所有门店, and ",1622," shows as that store's name.
            Assert.Equal(new object[] { "所有门店", "二号店" }, page.list.Select(r => r["active_storestr"]));
            // Only first has statu 2 in this company.
            Assert.Single(ActiveBLL.ActivePage(Db, 1, 10, new Dictionary<string, object> { { "active_company", 1621 }, { "active_statu", 2 } }, "order by active_id", s).list);
            // 已结束的 (停用的, 或过了结束日的): 只本公司的
            foreach ((int company, int statu) in new[] { (1621, 3), (1627, 2) })
            {
                var ended = new Dictionary<string, object> { { "active_company", company }, { "active_type", 8 }, { "active_name", "旧活动" }, { "active_statu", statu }, { "active_startdate", "2020-01-01" }, { "active_enddate", "2020-02-01" } };
                Assert.Equal("操作成功", ActiveBLL.ActiveInsert(Db, ended, new List<Dictionary<string, object>>(), s).msg);
            }
            Assert.Single(ActiveBLL.ActivePage(Db, 1, 10, new Dictionary<string, object> { { "active_company", 1621 }, { "active_statu", 3 } }, "order by active_id", s).list);
            // ActiveOneByType returns the running type-8 activity in data and its coupons in list,
            // here both of first's.
            ReturnModel byType = ActiveBLL.ActiveOneByType(Db, new Dictionary<string, object> { { "active_company", 1621 }, { "active_type", 8 }, { "active_statu", 2 } });
            Assert.Equal("消费送券", byType.data["active_name"]);
            Assert.Equal(new object[] { "代金券5元", "代金券8元" }, byType.list.Select(r => r["juan_name"]).OrderBy(n => n));
            // ActiveOne puts rules in list2 and acjuan links in list: one rule and two coupons
            // here.
            ReturnModel one = ActiveBLL.ActiveOne(Db, first);
            var rule = Assert.Single(one.list2);
            Assert.Equal(2, one.list.Count);

            // 改名, 改规则的金额, 再加一条规则 (送券 a)
            var acjuan = one.list.First(r => Convert.ToInt32(r["acjuan_juan"]) == a);
            var update = new Dictionary<string, object> { { "active_id", first }, { "active_name", "消费满额送券" } };
            // The first entry updates the existing rule by rule_id (money1 becomes 60) and coupon
            // a's acjuan by acjuan_id (2 per member). The second entry has rule_id 0, so it is a
            // new rule and adds a third acjuan.
            var rules = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "rule_id", rule["rule_id"] }, { "rule_money1", "60" }, { "acjuanList", JsonConvert.SerializeObject(new[] { new Dictionary<string, object> { { "acjuan_id", acjuan["acjuan_id"] }, { "acjuan_numbermember", 2 } } }) } },
                Rule(1621, new[] { a }, ("rule_moneytype1", 3), ("rule_money1", "500"), ("rule_money2", "1000"))
            };
            Assert.Equal("操作成功", ActiveBLL.ActiveUpdate(Db, update, rules, s).msg);
            one = ActiveBLL.ActiveOne(Db, first);
            Assert.Equal("消费满额送券", one.data["active_name"]);
            // Rules come back in insertion order: 60, then 500.
            Assert.Equal(new[] { "60", "500" }, one.list2.Select(r => r["rule_money1"].ToString()));
            Assert.Equal(2, Convert.ToInt32(one.list.First(r => Convert.ToInt32(r["acjuan_id"]) == Convert.ToInt32(acjuan["acjuan_id"]))["acjuan_numbermember"]));
            Assert.Equal(3, one.list.Count);

            // 删规则连同其券; 删活动连同规则与券
            Assert.Equal("请先登录2", ActiveBLL.RuleDelete(Db, Convert.ToInt32(rule["rule_id"]), "nosuch").msg);
            Assert.Equal("操作成功", ActiveBLL.RuleDelete(Db, Convert.ToInt32(rule["rule_id"]), s).msg);
            // Deleting the rule also removed its two acjuans, leaving the new rule with its single
            // coupon.
            one = ActiveBLL.ActiveOne(Db, first);
            Assert.Equal("500", Assert.Single(one.list2)["rule_money1"].ToString());
            Assert.Single(one.list);
            Assert.Equal("操作成功", ActiveBLL.ActiveDelete(Db, first, s).msg);
            // After ActiveDelete, no rule or acjuan row refers to that activity.
            Assert.Equal(0, Convert.ToInt32(DBHelper.DBNList[Db].ExecuteScalar("select count(*) from db_rule where rule_active=" + first)));
            Assert.Equal(0, Convert.ToInt32(DBHelper.DBNList[Db].ExecuteScalar("select count(*) from db_acjuan where acjuan_active=" + first)));
            // Company 1621 keeps the 1622 activity and the stopped one: 3 - 1 = 2.
            Assert.Equal(2, ActiveBLL.ActivePage(Db, 1, 10, where, "order by active_id", s).count);
        }

        [Fact]
        public void ActiveRules_OnMemberAndOrder_GiveCoupons()
        {
            string s = MemberTests.Shop(1623);
            int cz = Juan(1623, "储值券", 10, s), xf = Juan(1623, "消费券", 15, s), sj = Juan(1623, "升级券", 20, s);
            string m = MemberTests.Member(1623, "13800001623", "郑一", s);
            // 金卡 becomes the first member class of 1623 and is the target of the upgrade rule
            // later.
            Assert.Equal("操作成功", MemberBLL.MemberClassInsert(Db, new Dictionary<string, object> { { "memberclass_company", 1623 }, { "memberclass_name", "金卡" }, { "memberclass_type", 2 }, { "memberclass_money", 500 } }, s).msg);
            string gold = MemberBLL.MemberClassSelect(Db, new Dictionary<string, object> { { "memberclass_company", 1623 } }, "order by memberclass_id", s).list[0]["memberclass_id"].ToString();
            // With no type-8 activity yet, ActiveXF answers with this message instead of coupons.
            Assert.Equal("没有消费奖励活动", ActiveBLL.ActiveXF(Db, m, "1623", 80, 20).msg);

            // 储值 100-1000 送 20 元与券
            Active(1623, 7, "储值送", s, Rule(1623, new[] { cz }, ("rule_moneytype1", 1), ("rule_money1", "100"), ("rule_money2", "1000"), ("rule_songmoney1", "20"), ("rule_songtype1", 1)));
            // 50 is below the range and 200 is inside it. The stock row carries the coupon, the
            // member and the store passed in.
            Assert.Empty(ActiveBLL.ActiveCZ(Db, m, "1623", 50).list);
            var given = ActiveBLL.ActiveCZ(Db, m, "1623", 200).list;
            // Non-string values are converted to int and strings are left as they are, so the
            // comparison works whatever type each field holds.
            Assert.Equal(new object[] { cz, m, "1623" }, new[] { given[0]["juanstock_juan"], given[0]["juanstock_member"], given[0]["juanstock_store"] }.Select(v => v is string ? v : (object)Convert.ToInt32(v)));
            // ActiveCZRule reports the rule's lower bound, 100, as moneys and the 20 gift as
            // moneysongs.
            var czrule = Assert.Single(ActiveBLL.ActiveCZRule(Db, "1623", "1623", m).list);
            Assert.Equal(new[] { 100m, 20m }, new[] { czrule["moneys"], czrule["moneysongs"] }.Select(Convert.ToDecimal));

            // 消费: 会员的一张单 (现金 80 + 储值 20) 满 50 送券
            Active(1623, 8, "消费送", s, Rule(1623, new[] { xf }, ("rule_moneytype1", 3), ("rule_money1", "50"), ("rule_money2", "500")));
            int order = SqlDao.OrderDao.CreateOrderID(Db);
            // The order row is inserted directly with the reserved id. The next CreateOrderID must
            // then return order + 1.
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_order(order_id,order_company,order_store,order_member,order_type,order_statu,order_xjf,order_moneyf,order_adddate) values(@id,1623,1623,@m,1,2,80,20,getdate())",
                DBHelper.CreateParameter("id", order), DBHelper.CreateParameter("m", m));
            Assert.Equal(order + 1, SqlDao.OrderDao.CreateOrderID(Db));
            var o = DALHelp.SelectOne(Db, "select order_xjf,order_moneyf from db_order where order_id=" + order);
            // Cash 80 plus stored value 20 give exactly coupon xf. Amounts of 20 and 10 stay under
            // the 50 threshold and give nothing.
            Assert.Equal(xf, Convert.ToInt32(Assert.Single(ActiveBLL.ActiveXF(Db, m, "1623", Convert.ToDecimal(o["order_xjf"]), Convert.ToDecimal(o["order_moneyf"])).list)["juanstock_juan"]));
            Assert.Empty(ActiveBLL.ActiveXF(Db, m, "1623", 20, 10).list);

            // 经收银: 首充送券看本次之前的储值; 当日累计消费 100-1000 送券, 之前没有消费的会员付现 60 不够
            int sc = Juan(1623, "首充券", 5, s), lj = Juan(1623, "累计券", 5, s);
            // Money type 2 is the first-deposit rule and type 4 the day's accumulated purchase,
            // both in the 100 to 1000 range.
            Active(1623, 7, "首充送", s, Rule(1623, new[] { sc }, ("rule_moneytype1", 2), ("rule_money1", "100"), ("rule_money2", "1000")));
            Active(1623, 8, "累计送", s, Rule(1623, new[] { lj }, ("rule_moneytype1", 4), ("rule_money1", "100"), ("rule_money2", "1000")));
            string m3 = MemberTests.Member(1623, "13800001633", "郑三", s);
            var none = new List<Dictionary<string, object>>();
            // m3 has no earlier deposit, so the 200 deposit earns sc. The 60 cash sale earns xf
            // (50 to 500) but not lj, because the day's total of 60 is below 100.
            Assert.Equal(0, OrderBLL.MoneySave(Db, OrderTests.Kv("order_company", 1623, "order_store", 1623, "order_member", m3, "order_money", 200, "order_moneys", 200, "order_xjtype", "现金"), none, none, s).code);
            Assert.Equal(0, OrderBLL.SellSave(Db, OrderTests.Kv("order_company", 1623, "order_store", 1623, "order_member", m3, "order_money", 60, "order_xjf", 60, "order_xjtype", "现金"), none, s).code);
            Assert.Equal(new[] { sc, xf }, Coupons(m3));

            // 升级到金卡送券
            Active(1623, 10, "升级送", s, Rule(1623, new[] { sj }, ("rule_memberclass1", 0), ("rule_memberclass2", gold)));
            Assert.Equal(sj, Convert.ToInt32(Assert.Single(ActiveBLL.ActiveSJ(Db, m, gold).list)["juanstock_juan"]));
            Assert.Empty(ActiveBLL.ActiveSJ(Db, m, "0").list);

            // 不参与营销的会员
            Assert.Equal("操作成功", MemberBLL.MemberUpdate(Db, new Dictionary<string, object> { { "member_id", m }, { "member_noactive", 1 } }, s).msg);
            Assert.Equal("会员不参与营销活动", ActiveBLL.ActiveCZ(Db, m, "1623", 200).msg);
        }

        [Fact]
        public void Active9_NewMemberAndReferrerGetCoupons()
        {
            string s = MemberTests.Shop(1624);
            int gift = Juan(1624, "新人券", 10, s), refer = Juan(1624, "推荐券", 5, s), big = Juan(1624, "满额券", 30, s);
            string a = MemberTests.Member(1624, "13800001624", "王一", s);
            // Without a type-9 activity there is no package to claim.
            Assert.Equal("没有礼包可以领取", ActiveBLL.Active9(Db, "1624", "1624", "0", 0, 0).msg);
            // Three rules: the first is the new member's gift, the second the referrer's, and the
            // third requires rule_sellmoney1 200.
            Active(1624, 9, "新人礼包", s, Rule(1624, new[] { gift }), Rule(1624, new[] { refer }), Rule(1624, new[] { big }, ("rule_sellmoney1", "200")));

            // 新会员 (王一推荐) 得新人券, 推荐人得推荐券
            var info = new Dictionary<string, object> { { "member_company", 1624 }, { "member_store", 1624 }, { "member_code", "13800001625" }, { "member_name", "王二" }, { "member_member", a } };
            ReturnModel rm = MemberBLL.MemberInsert(Db, info, s);
            Assert.Equal("操作成功", rm.msg);
            Assert.Equal(new[] { gift }, Coupons(rm.attr));
            Assert.Equal(new[] { refer }, Coupons(a));
            // Each of the two members holds one coupon, and member_juannumber shows 1 for both.
            Assert.Equal(new[] { 1m, 1m }, new[] { rm.attr, a }.Select(id => Convert.ToDecimal(DALHelp.SelectOne(Db, "select member_juannumber from db_member where member_id=" + id)["member_juannumber"])));

            // 消费满 200 的礼包
            Assert.Empty(ActiveBLL.Active9(Db, "1624", "1624", "0", 2, 100).list);
            Assert.Equal(big, Convert.ToInt32(Assert.Single(ActiveBLL.Active9(Db, "1624", "1624", "0", 2, 300).list)["juanstock_juan"]));
        }

        [Fact]
        public void Active4Birthday_Active5Revisit_Active6Group_SendCoupons()
        {
            string s = MemberTests.Shop(1625);
            int birthday = Juan(1625, "生日券", 50, s), revisit = Juan(1625, "回访券", 10, s), group = Juan(1625, "群发券", 5, s);
            string a = MemberTests.Member(1625, "13800001625", "冯一", s), b = MemberTests.Member(1625, "13800001626", "冯二", s);
            // 冯一 三天后生日; 冯二 三天前消费
            Assert.Equal("操作成功", MemberBLL.MemberUpdate(Db, new Dictionary<string, object> { { "member_id", a }, { "member_sdate", DateTime.Today.AddDays(3).AddYears(-30).ToString("yyyy-MM-dd") } }, s).msg);
            Assert.Equal("操作成功", MemberBLL.MemberUpdate(Db, new Dictionary<string, object> { { "member_id", b }, { "member_selldate", DateTime.Now.AddDays(-3).ToString("yyyy-MM-dd HH:mm:ss") } }, s).msg);

            // The birthday rule has cishu1 365, cishu2 7 and songtype1 1. Running Active4 twice
            // still leaves one coupon for a, so a member already served is skipped.
            int a4 = Active(1625, 4, "生日礼", s, Rule(1625, new[] { birthday }, ("rule_cishu1", "365"), ("rule_cishu2", "7"), ("rule_songtype1", 1)));
            ActiveBLL.Active4(Db, ActiveBLL.ActiveOne(Db, a4).data);
            ActiveBLL.Active4(Db, ActiveBLL.ActiveOne(Db, a4).data); // 已领过的不再发
            Assert.Equal(new[] { birthday }, Coupons(a));
            Assert.Empty(Coupons(b));

            // rule_tianshu1 3 matches b's sale three days ago. Only b receives the revisit coupon,
            // and a keeps just the birthday coupon.
            int a5 = Active(1625, 5, "回访", s, Rule(1625, new[] { revisit }, ("rule_tianshu1", "3")));
            ActiveBLL.Active5(Db, ActiveBLL.ActiveOne(Db, a5).data);
            Assert.Equal(new[] { revisit }, Coupons(b));
            Assert.Equal(new[] { birthday }, Coupons(a));

            // 群发: 全体会员
            int a6 = Active(1625, 6, "群发", s, Rule(1625, new[] { group }));
            ActiveBLL.Active6(Db, ActiveBLL.ActiveOne(Db, a6).data);
            Assert.Equal(new[] { birthday, group }, Coupons(a));
            Assert.Equal(new[] { revisit, group }, Coupons(b));
            Assert.Equal(2m, Convert.ToDecimal(DALHelp.SelectOne(Db, "select member_juannumber from db_member where member_id=" + b)["member_juannumber"]));
        }

        [Fact]
        public void Group_MembersAndSum_Gpitem_GameOrder()
        {
            string s = MemberTests.Shop(1626);
            string a = MemberTests.Member(1626, "13800001626", "陈一", s), b = MemberTests.Member(1626, "13800001627", "陈二", s), c = MemberTests.Member(1626, "13800001628", "陈三", s);
            // a and b are set to 男. c keeps whatever Member created.
            foreach (string m in new[] { a, b })
            {
                Assert.Equal("操作成功", MemberBLL.MemberUpdate(Db, new Dictionary<string, object> { { "member_id", m }, { "member_sex", "男" } }, s).msg);
            }
            // 陈一 本月消费 120 (一张单)
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_order(order_id,order_company,order_store,order_member,order_type,order_statu,order_xjf,order_moneyf,order_moneysongf,order_adddate) values(@id,1626,1626,@m,1,2,100,15,5,getdate())",
                DBHelper.CreateParameter("id", SqlDao.OrderDao.CreateOrderID(Db)), DBHelper.CreateParameter("m", a));

            // This item matches members whose member_sex is 男.
            var sex = new Dictionary<string, object> { { "gpitem_id", 0 }, { "gpitem_company", 1626 }, { "gpitem_field", "member_sex" }, { "gpitem_type", 1 }, { "gpitem_value1", "男" } };
            Assert.Equal("操作成功", ActiveBLL.GroupInsert(Db, new Dictionary<string, object> { { "group_company", 1626 }, { "group_store", 0 }, { "group_name", "男宾" } }, new List<Dictionary<string, object>> { sex }, s).msg);
            // An empty group of store 1626, used later as the group that can be deleted.
            Assert.Equal("操作成功", ActiveBLL.GroupInsert(Db, new Dictionary<string, object> { { "group_company", 1626 }, { "group_store", 1626 }, { "group_name", "空群" } }, new List<Dictionary<string, object>>(), s).msg);
            var where = new Dictionary<string, object> { { "group_company", 1626 } };
            PageModel page = ActiveBLL.GroupPage(Db, 1, 10, where, "order by group_id", s);
            Assert.Equal(2, page.count);
            Assert.Equal(new object[] { "男宾", "空群" }, ActiveBLL.GroupSelect(Db, where, "order by group_id", s).list.Select(r => r["group_name"]));
            int group = Convert.ToInt32(page.list[0]["group_id"]);
            ReturnModel one = ActiveBLL.GroupOne(Db, group);
            Assert.Equal("男宾", one.data["group_name"]);
            // Counting over the group's items gives a and b (2). An empty item list gives 0.
            Assert.Equal(2, Convert.ToInt32(ActiveBLL.GroupMemberSum(Db, one.list, s).attr));
            Assert.Equal(0, Convert.ToInt32(ActiveBLL.GroupMemberSum(Db, new List<Dictionary<string, object>>(), s).attr)); // 还没有条件
            var members = new Dictionary<string, object> { { "group_id", group }, { "member_company", 1626 } };
            Assert.Equal(new[] { a, b }, ActiveBLL.GroupMemberSelect(Db, members, "order by member_id", s).list.Select(r => r["member_id"].ToString()));

            // 加条件: 本月消费满 100 (由订单算)
            var sell = new Dictionary<string, object> { { "gpitem_id", 0 }, { "gpitem_company", 1626 }, { "gpitem_field", "member_sellcountdate" }, { "gpitem_type", 3 },
                { "gpitem_value1", DateTime.Today.AddDays(1 - DateTime.Today.Day).ToString("yyyy-MM-dd") }, { "gpitem_value2", DateTime.Today.ToString("yyyy-MM-dd") }, { "gpitem_value3", "100" } };
            // GroupUpdate renames the group and adds this item next to the existing one, giving
            // two.
            Assert.Equal("操作成功", ActiveBLL.GroupUpdate(Db, new Dictionary<string, object> { { "group_id", group }, { "group_name", "男宾常客" } }, new List<Dictionary<string, object>> { sell }, s).msg);
            one = ActiveBLL.GroupOne(Db, group);
            Assert.Equal(2, one.list.Count);
            // MemberPage filtered by group_id applies both items, so only a (男, 120 ≥ 100)
            // remains.
            Assert.Equal(a, Assert.Single(MemberBLL.MemberPage(Db, 1, 10, members, "order by member_id", s).list)["member_id"].ToString());
            // Deleting the second item brings the count back to 2.
            Assert.Equal("操作成功", ActiveBLL.GpitemDelete(Db, Convert.ToInt32(one.list[1]["gpitem_id"]), s).msg);
            Assert.Equal(2, Convert.ToInt32(ActiveBLL.GroupMemberSum(Db, ActiveBLL.GroupOne(Db, group).list, s).attr));

            // 群体用在活动中时不能删
            var active = new Dictionary<string, object> { { "active_company", 1626 }, { "active_type", 6 }, { "active_name", "群发" }, { "active_group", group },
                { "active_startdate", DateTime.Today.ToString("yyyy-MM-dd") }, { "active_enddate", DateTime.Today.AddDays(1).ToString("yyyy-MM-dd") } };
            // An activity that references the group blocks its deletion, while the empty group can
            // still be deleted.
            Assert.Equal("操作成功", ActiveBLL.ActiveInsert(Db, active, new List<Dictionary<string, object>>(), s).msg);
            Assert.Equal("该群体存在营销活动，不能删除！", ActiveBLL.GroupDelete(Db, group, s).msg);
            Assert.Equal("操作成功", ActiveBLL.GroupDelete(Db, Convert.ToInt32(page.list[1]["group_id"]), s).msg);
            Assert.Equal(1, ActiveBLL.GroupPage(Db, 1, 10, where, "order by group_id", s).count);

            // 抽奖: 中奖的一次发券, 未中的一次只记录
            int juan = Juan(1626, "抽奖券", 8, s);
            // One draw wins coupon juan and one, with prize 0, wins nothing. Only the winning draw
            // creates stock.
            foreach (int prize in new[] { juan, 0 })
            {
                var game = new Dictionary<string, object> { { "gameorder_member", c }, { "gameorder_company", 1626 }, { "gameorder_store", 1626 }, { "gameorder_active", 0 }, { "gameorder_acjuan", 0 }, { "gameorder_juan", prize }, { "gameorder_number", 1 }, { "gameorder_pointf", 10 }, { "gameorder_points", 0 } };
                var stock = new Dictionary<string, object> { { "juanstock_company", 1626 }, { "juanstock_store", 1626 }, { "juanstock_member", c }, { "juanstock_juan", prize }, { "juanstock_number", 1 },
                    { "juanstock_startdate", DateTime.Today.ToString("yyyy-MM-dd") }, { "juanstock_enddate", DateTime.Today.AddDays(30).ToString("yyyy-MM-dd") } };
                Assert.Equal("操作成功", ActiveBLL.GameOrderInsert(Db, game, stock).msg);
            }
            // A member that does not exist is refused, even with a null stock dictionary.
            Assert.Equal("会员不存在，操作失败", ActiveBLL.GameOrderInsert(Db, new Dictionary<string, object> { { "gameorder_member", 99999 } }, null).msg);
            Assert.Equal(new[] { juan }, Coupons(c));
            // c holds exactly the prize coupon, and member_juannumber is 1.
            Assert.Equal(1m, Convert.ToDecimal(DALHelp.SelectOne(Db, "select member_juannumber from db_member where member_id=" + c)["member_juannumber"]));
            var gwhere = new Dictionary<string, object> { { "gameorder_member", c } };
            PageModel games = ActiveBLL.GameOrderPage(Db, 1, 10, gwhere, "order by gameorder_id", s);
            Assert.Equal(2, games.count);
            // Ordered by id, the first game row is the win and carries the coupon name. Rows also
            // carry the member's name.
            Assert.Equal("抽奖券", games.list[0]["juan_name"]);
            Assert.Equal("陈三", games.list[1]["member_name"]);
            // gameorder_zj 1 selects winning draws, and there is one.
            Assert.Single(ActiveBLL.GameOrderSelect(Db, new Dictionary<string, object> { { "gameorder_member", c }, { "gameorder_zj", 1 } }, "order by gameorder_id", s).list);
            int won = Convert.ToInt32(games.list[0]["gameorder_id"]);
            Assert.Equal(juan, Convert.ToInt32(ActiveBLL.GameOrderOne(Db, won).data["gameorder_juan"]));
            // Deleting the winning draw leaves one game order.
            Assert.Equal("操作成功", ActiveBLL.GameOrderDelete(Db, won, s).msg);
            Assert.Equal(1, ActiveBLL.GameOrderPage(Db, 1, 10, gwhere, "order by gameorder_id", s).count);
        }
    }
}
