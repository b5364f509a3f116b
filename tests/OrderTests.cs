/*
 * Integration tests that run OrderBLL operations against the database at index Db and check the
 * results through returned models and direct row reads. Each test first calls Shop to seed a
 * company, store and logged-in admin under one id, then passes the returned session string as sid
 * to every BLL call. Member seeds balances, Order assembles order field maps tied to that shop and
 * member, and Row re-reads member, order and other rows after each save or reversal. The tests
 * walk a save, read, list, reverse and re-reverse sequence, so the asserted balances depend on the
 * order of the calls within each test.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BLL;
using CyriFen;
using Xunit;

namespace Tests
{
    /// <summary>业务层: 订单与售后、结算与日结、优惠券库存 (公司/门店号 1550-1569)</summary>
    public class OrderTests
    {
        /// <summary>
        /// Expression-bodied, so BllDb.Index is read again on every use. Every helper and OrderBLL
        /// call in these tests addresses that database slot.
        /// </summary>
        internal static int Db => BllDb.Index;

        /// <summary>
        /// Parameter names are written without the @ that the raw SQL placeholders carry; matching
        /// them up is left to DBHelper.CreateParameter.
        /// </summary>
        internal static IDbDataParameter P(string name, object value) => DBHelper.CreateParameter(name, value);

        /// <summary>公司与其门店 (同号), 门店管理员的登录会话 "S" + 号</summary>
        internal static string Shop(int id)
        {
            var db = DBHelper.DBNList[Db];
            // Company, store and login all reuse the same id, so one number identifies the whole
            // shop in later filters such as order_company and order_store.
            db.ExecuteNonQuery("insert into db_company(company_id,company_name,company_pinpai,company_isok) values(@c,N'测试公司',N'品牌',1)", P("c", id));
            // Parameter c is supplied once but fills both store_id and store_company; the store
            // end date is set one year after today.
            db.ExecuteNonQuery("insert into db_store(store_id,store_company,store_name,store_isok,store_ischeck,store_enddate) values(@c,@c,N'一号店',1,1,@d)", P("c", id), P("d", DateTime.Today.AddYears(1)));
            // The login row carries login_sessionid "S" + id, the same string this method returns,
            // so a BLL call given that sid resolves to this admin; an empty sid is refused with
            // "请先登录1" later in these tests.
            db.ExecuteNonQuery("insert into db_login(login_company,login_store1,login_code,login_name,login_isok,login_adminsuper,login_sessionid) values(@c,@c,'admin',N'收银',1,1,@s)", P("c", id), P("s", "S" + id));
            return "S" + id;
        }

        /// <summary>门店的会员, 返回 member_id</summary>
        internal static int Member(int shop, string code, decimal money, decimal piaoke = 0)
        {
            // The name takes code.Substring(7), so "13915500001" yields "会员0001", the value
            // asserted in the order page; a code shorter than 7 characters would throw.
            var info = new Dictionary<string, object> { { "member_company", shop }, { "member_store", shop }, { "member_code", code }, { "member_name", "会员" + code.Substring(7) },
                { "member_isok", 1 }, { "member_money", money }, { "member_moneypiaoke", piaoke }, { "member_adddate", DateTime.Now } };
            // DALHelp.Insert is given the key column member_id, and its result is converted to the
            // new member's int id.
            return Convert.ToInt32(DALHelp.Insert(Db, info, "db_member", "member_id"));
        }

        /// <summary>
        /// Selects every column of the row whose key column equals id; the tests use it to check
        /// stored balances and flags after each operation.
        /// </summary>
        internal static Dictionary<string, object> Row(string table, string key, object id) => DALHelp.SelectKey(Db, key, id, table, "*");

        /// <summary>字段表: 列名, 值, ...</summary>
        internal static Dictionary<string, object> Kv(params object[] kv)
        {
            var info = new Dictionary<string, object>();
            // Reads names and values in pairs; an odd-length array throws at kv[i + 1], and a
            // non-string name throws on the cast.
            for (int i = 0; i < kv.Length; i += 2)
            {
                // Indexer assignment, so a repeated column name keeps its last value instead of
                // throwing.
                info[(string)kv[i]] = kv[i + 1];
            }
            return info;
        }

        /// <summary>
        /// The shop and member fields come first, so a later pair in kv with the same column name
        /// would replace them in Kv.
        /// </summary>
        private static Dictionary<string, object> Order(int shop, int member, params object[] kv) =>
            Kv(new object[] { "order_company", shop, "order_store", shop, "order_member", member }.Concat(kv).ToArray());

        [Fact]
        public void SellSave_OrderOnePageSelect_SellAfterReverses()
        {
            string sid = Shop(1550);
            int m = Member(1550, "13915500001", 100);
            // Sale of 80 split as 50 from the member balance and 30 cash, taking the balance from
            // 100 to 50.
            ReturnModel r = OrderBLL.SellSave(Db, Order(1550, m, "order_money", 80, "order_moneyf", 50, "order_xjf", 30, "order_xjtype", "现金"), new List<Dictionary<string, object>>(), sid);
            Assert.Equal("操作成功", r.msg);
            int id = Convert.ToInt32(r.data["order_id"]);
            // 多笔支付: 主单 + 每种支付一行 (order_xjflg -1, 列表不计)
            var pays = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "xjtype", "微信" }, { "money", 12 } }, new Dictionary<string, object> { { "xjtype", "现金" }, { "money", 8 } } };
            // Paid 12 + 8 = 20 in cash with no balance part, so the member balance stays at 50 as
            // the next assert checks.
            Assert.Equal(0, OrderBLL.SellSave(Db, Order(1550, m, "order_money", 20, "order_xjf", 20), pays, sid).code);
            Assert.Equal(50m, Convert.ToDecimal(Row("db_member", "member_id", m)["member_money"]));

            // order_type 1 marks the sale; both order_moneyf and order_moneyy are expected to be
            // 50, the second equal to the 100 − 50 remaining balance.
            var one = OrderBLL.OrderOne(Db, id, "").data;
            Assert.Equal(1, Convert.ToInt32(one["order_type"]));
            Assert.Equal(50m, Convert.ToDecimal(one["order_moneyf"]));
            Assert.Equal(50m, Convert.ToDecimal(one["order_moneyy"]));
            PageModel page = OrderBLL.OrderPage(Db, 1, 10, new Dictionary<string, object> { { "order_company", 1550 } }, "order by order_id", sid);
            // Only the two main orders count; the sums are 30 + 20 = 50 cash and 50 + 0 = 50
            // balance, returned as two-decimal strings.
            Assert.Equal(2, page.count);
            Assert.Equal("50.00", page.data["order_xjf"]);
            Assert.Equal("50.00", page.data["order_moneyf"]);
            Assert.Equal("会员0001", page.list[0]["member_name"]);
            var sel = OrderBLL.OrderSelect(Db, new Dictionary<string, object> { { "order_member", m }, { "order_xjtype", "no" } }, "order by order_id", "", "", sid).list;
            // Four rows are expected for this member: the two main orders plus the two per-payment
            // rows of the second sale.
            Assert.Equal(4, sel.Count);

            // 撤销: 反向单 (order_idfrom 为原单), 余额退回; 再撤一次不许
            Assert.Equal("操作成功", OrderBLL.SellAfter(Db, id.ToString(), sid).msg);
            // OrderOneFrom finds the reversal through its source order id; the reversal mirrors
            // the original with −50.
            var back = OrderBLL.OrderOneFrom(Db, id).data;
            Assert.Equal(-50m, Convert.ToDecimal(back["order_moneyf"]));
            Assert.Equal(1, Convert.ToInt32(back["order_isafter"]));
            Assert.Equal("13915500001", back["member_code"]);
            // After reversal the original order is expected to have status 3 and the member
            // balance is back to 100.
            Assert.Equal(3, Convert.ToInt32(OrderBLL.OrderOne(Db, id, "").data["order_statu"]));
            Assert.Equal(100m, Convert.ToDecimal(Row("db_member", "member_id", m)["member_money"]));
            Assert.Equal("当前订单状态不允许撤销，操作失败", OrderBLL.SellAfter(Db, id.ToString(), sid).msg);
            // An order carrying only company, store and member, with no amounts, is rejected.
            Assert.Equal("没有任何数据，操作失败", OrderBLL.SellSave(Db, Order(1550, m), new List<Dictionary<string, object>>(), sid).msg);
        }

        [Fact]
        public void MoneySaveMoveSave_AfterReverses_MoneyAfterNeedsTheBalance()
        {
            string sid = Shop(1551);
            int m = Member(1551, "13915510001", 0);
            // 充值 100 送 20
            ReturnModel r = OrderBLL.MoneySave(Db, Order(1551, m, "order_money", 120, "order_moneys", 100, "order_moneysongs", 20, "order_xjtype", "现金"),
                new List<Dictionary<string, object>>(), new List<Dictionary<string, object>>(), sid);
            // order_money 120 is the 100 stored plus the 20 bonus; the two land in member_money
            // and member_moneysong separately, and this member's first deposit is flagged with
            // order_isfirstmoney 1.
            Assert.Equal("操作成功", r.msg);
            int id = Convert.ToInt32(r.data["order_id"]);
            var mem = Row("db_member", "member_id", m);
            Assert.Equal(100m, Convert.ToDecimal(mem["member_money"]));
            Assert.Equal(20m, Convert.ToDecimal(mem["member_moneysong"]));
            Assert.Equal(1, Convert.ToInt32(Row("db_order", "order_id", id)["order_isfirstmoney"]));

            // 移动端存入 30 (order_type 4), 撤销后扣回
            r = OrderBLL.MoveSave(Db, Order(1551, m, "member_class2", "0", "order_money", 30, "order_moneys", 30), sid);
            // MoveSave stores order_type 4; balance goes 100 → 130, MoveAfter brings it back to
            // 100 and the reversal records order_moneys −30.
            Assert.Equal("操作成功", r.msg);
            Assert.Equal(4, Convert.ToInt32(r.data["order_type"]));
            Assert.Equal(130m, Convert.ToDecimal(Row("db_member", "member_id", m)["member_money"]));
            Assert.Equal("操作成功", OrderBLL.MoveAfter(Db, r.data["order_id"].ToString(), sid).msg);
            Assert.Equal(100m, Convert.ToDecimal(Row("db_member", "member_id", m)["member_money"]));
            Assert.Equal(-30m, Convert.ToDecimal(OrderBLL.OrderOneFrom(Db, Convert.ToInt32(r.data["order_id"])).data["order_moneys"]));

            // 花掉一部分后不能撤销充值; 退回消费后可以
            r = OrderBLL.SellSave(Db, Order(1551, m, "order_money", 60, "order_moneyf", 60), new List<Dictionary<string, object>>(), sid);
            // The 60 spend leaves 40, less than the 100 deposit, so reversing that deposit fails;
            // after the spend is reversed the balance is 100 again and the deposit reversal goes
            // through.
            Assert.Equal("余额不足，操作失败", OrderBLL.MoneyAfter(Db, id.ToString(), sid).msg);
            Assert.Equal(0, OrderBLL.SellAfter(Db, r.data["order_id"].ToString(), sid).code);
            r = OrderBLL.MoneyAfter(Db, id.ToString(), sid);
            Assert.Equal("操作成功", r.msg);
            // The deposit reversal records −100 and clears both member_money and the 20 bonus in
            // member_moneysong.
            Assert.Equal(-100m, Convert.ToDecimal(r.data["order_moneys"]));
            mem = Row("db_member", "member_id", m);
            Assert.Equal(0m, Convert.ToDecimal(mem["member_money"]));
            Assert.Equal(0m, Convert.ToDecimal(mem["member_moneysong"]));
        }

        [Fact]
        public void RijieJiesuan_GatherTheDaysOrders_SaveOnePageUpdateDelete()
        {
            string sid = Shop(1553);
            var db = DBHelper.DBNList[Db];
            // Two pay types for this company, inserted 现金 first, each given its own paytype_order
            // value.
            db.ExecuteNonQuery("insert into db_paytype(paytype_company,paytype_name,paytype_order,paytype_isok) values(1553,N'现金',2,1),(1553,N'微信',1,1)");
            int m = Member(1553, "13915530001", 0);
            var none = new List<Dictionary<string, object>>();
            Assert.Equal(0, OrderBLL.MoneySave(Db, Order(1553, m, "order_money", 100, "order_moneys", 100, "order_xjtype", "现金"), none, none, sid).code);
            Assert.Equal(0, OrderBLL.SellSave(Db, Order(1553, m, "order_money", 50, "order_moneyf", 30, "order_xjf", 20, "order_xjtype", "微信"), none, sid).code);
            // 现金 10 + 微信 5 付的一单, 撤销
            var pays = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "xjtype", "现金" }, { "money", 10 } }, new Dictionary<string, object> { { "xjtype", "微信" }, { "money", 5 } } };
            // Paid 现金 10 + 微信 5 = 15, then reversed, so the day has both forward and reversed cash
            // per pay type.
            string back = OrderBLL.SellSave(Db, Order(1553, m, "order_money", 15, "order_xjf", 15), pays, sid).data["order_id"].ToString();
            Assert.Equal(0, OrderBLL.SellAfter(Db, back, sid).code);

            // 当日订单汇总: 充值、储值消费、按支付方式的现金消费与退回、撤销
            var day = new Dictionary<string, object> { { "order_company", 1553 }, { "order_store", 1553 }, { "order_xjtype", "no" }, { "startdate", DateTime.Today }, { "enddate", DateTime.Today.AddDays(1) } };
            // Day filter runs from today to tomorrow. Traced totals: rijie_xjf_1 is the 现金 10,
            // rijie_xjf_2 is 微信 20 + 5 = 25, their reversals are −10 and −5, and rijie_moneyfz 65
            // = 30 from balance + 10 + 25.
            var rj = OrderBLL.RijieOrderSelect(Db, day, "order by rijie_num", sid).list[0];
            Assert.Equal(1, Convert.ToInt32(rj["rijie_moneysnum"]));
            Assert.Equal(100m, Convert.ToDecimal(rj["rijie_moneys_1"]));
            Assert.Equal(30m, Convert.ToDecimal(rj["rijie_moneyf"]));
            Assert.Equal(10m, Convert.ToDecimal(rj["rijie_xjf_1"]));
            Assert.Equal(25m, Convert.ToDecimal(rj["rijie_xjf_2"]));
            Assert.Equal(-10m, Convert.ToDecimal(rj["rijie_xjf2_1"]));
            Assert.Equal(-5m, Convert.ToDecimal(rj["rijie_xjf2_2"]));
            Assert.Equal(65m, Convert.ToDecimal(rj["rijie_moneyfz"]));
            Assert.Equal(1, Convert.ToInt32(rj["rijie_moneyfznum2"]));
            Assert.Equal(-15m, Convert.ToDecimal(rj["rijie_moneyfz2"]));
            Assert.Equal(1, Convert.ToInt32(rj["rijie_member"]));
            // The jiesuan gathering over the same filter is expected to give the same deposit 100
            // and 现金 reversal −10.
            var js = OrderBLL.JiesuanOrderSelect(Db, day, "order by jiesuan_moneysnum", sid).list[0];
            Assert.Equal(100m, Convert.ToDecimal(js["jiesuan_moneys"]));
            Assert.Equal(-10m, Convert.ToDecimal(js["jiesuan_xjf2_1"]));

            // 结算: 存两次, 按门店列出与合计, 读一条, 改
            var info = new Dictionary<string, object> { { "jiesuan_company", 1553 }, { "jiesuan_store", 1553 }, { "jiesuan_startdate", DateTime.Today }, { "jiesuan_enddate", DateTime.Today.AddDays(1) },
                { "jiesuan_moneysnum", js["jiesuan_moneysnum"] }, { "jiesuan_moneys", js["jiesuan_moneys"] }, { "jiesuan_moneyf", js["jiesuan_moneyf"] } };
            // Copies three gathered totals into a jiesuan row for today to tomorrow; the second
            // insert moves the range one day back, so two rows share those totals.
            Assert.Equal("操作成功", OrderBLL.JiesuanInsert(Db, info, sid).msg);
            info["jiesuan_startdate"] = DateTime.Today.AddDays(-1);
            info["jiesuan_enddate"] = DateTime.Today;
            Assert.Equal("操作成功", OrderBLL.JiesuanInsert(Db, info, sid).msg);
            Assert.Equal("请先登录1", OrderBLL.JiesuanInsert(Db, info, "").msg);
            var store = new Dictionary<string, object> { { "jiesuan_store", 1553 } };
            PageModel jp = OrderBLL.JiesuanPage(Db, 1, 10, store, "order by jiesuan_enddate desc", sid);
            Assert.Equal(2, jp.count);
            // 100 + 100 across the two saved rows; store_name is joined from the store seeded by
            // Shop.
            Assert.Equal("200.00", jp.data["jiesuan_moneys"]);
            Assert.Equal("一号店", jp.list[0]["store_name"]);
            // Ordered by end date descending, so this is the row ending tomorrow, the first one
            // inserted.
            int jid = Convert.ToInt32(jp.list[0]["jiesuan_id"]);
            Assert.Equal(2, OrderBLL.JiesuanSelect(Db, store, "order by jiesuan_id", sid).list.Count);
            // The update passes only jiesuan_id and jiesuan_uploadnum; JiesuanOne then shows the
            // new value 3.
            Assert.Equal(0, OrderBLL.JiesuanUpdate(Db, new Dictionary<string, object> { { "jiesuan_id", jid }, { "jiesuan_uploadnum", 3 } }, sid).code);
            Assert.Equal(3, Convert.ToInt32(OrderBLL.JiesuanOne(Db, jid).data["jiesuan_uploadnum"]));

            // 日结: 存两天, 列出与合计, 改, 删
            foreach (int d in new[] { 0, -1 })
            {
                // Saves one rijie row for today and one for yesterday, both with the same gathered
                // totals.
                var rijie = new Dictionary<string, object> { { "rijie_company", 1553 }, { "rijie_store", 1553 }, { "rijie_date", DateTime.Today.AddDays(d) },
                    { "rijie_moneysnum", rj["rijie_moneysnum"] }, { "rijie_moneys", rj["rijie_moneys"] }, { "rijie_moneyfz", rj["rijie_moneyfz"] } };
                Assert.Equal("操作成功", OrderBLL.RijieInsert(Db, rijie, sid).msg);
            }
            Assert.Equal("请先登录1", OrderBLL.RijieInsert(Db, new Dictionary<string, object>(), "").msg);
            var rstore = new Dictionary<string, object> { { "rijie_store", 1553 }, { "startdate", DateTime.Today.AddDays(-1) } };
            PageModel rp = OrderBLL.RijiePage(Db, 1, 10, rstore, "order by rijie_date desc", sid);
            Assert.Equal(2, rp.count);
            // 65 + 65 = 130 over the two days from yesterday on; rid is today's row because of the
            // descending date order.
            Assert.Equal("130.00", rp.data["rijie_moneyfz"]);
            int rid = Convert.ToInt32(rp.list[0]["rijie_id"]);
            Assert.Equal(DateTime.Today, Convert.ToDateTime(OrderBLL.RijieOne(Db, rid).data["rijie_date"]));
            // The update passes company, store and date along with the id and the new rijie_kaitai
            // value.
            Assert.Equal(0, OrderBLL.RijieUpdate(Db, new Dictionary<string, object> { { "rijie_id", rid }, { "rijie_company", 1553 }, { "rijie_store", 1553 }, { "rijie_date", DateTime.Today }, { "rijie_kaitai", 7 } }, sid).code);
            Assert.Equal(7, Convert.ToInt32(OrderBLL.RijieSelect(Db, rstore, "order by rijie_date desc", sid).list[0]["rijie_kaitai"]));
            // After the delete one row is left, and a db_rizi entry whose memo starts with 删除
            // records it.
            Assert.Equal(0, OrderBLL.RijieDelete(Db, rid.ToString(), sid).code);
            Assert.Single(OrderBLL.RijieSelect(Db, rstore, "order by rijie_date desc", sid).list);
            Assert.Contains("删除门店日结", db.ExecuteScalar("select max(rizi_memo) from db_rizi where rizi_company=1553 and rizi_memo like N'删除%'"));
        }

        [Fact]
        public void JuanStock_InsertPageUseGiveDelete_JuansInsertFromGoods_CreateJuanstockInfoFromRule()
        {
            string sid = Shop(1554);
            int a = Member(1554, "13915540001", 0), b = Member(1554, "13915540002", 0);
            int juan = Convert.ToInt32(DALHelp.Insert(Db, new Dictionary<string, object> { { "juan_company", 1554 }, { "juan_name", "十元券" }, { "juan_money", 10 }, { "juan_isok", 1 } }, "db_juan", "juan_id"));
            // Three juanstock rows of a 10-money juan for member a, with the store list written as
            // ",1554," and a 30-day window.
            var stock = new Dictionary<string, object> { { "juanstock_company", 1554 }, { "juanstock_store", 1554 }, { "juanstock_member", a }, { "juanstock_juan", juan }, { "juanstock_number", 3 },
                { "juanstock_stores", ",1554," }, { "juanstock_startdate", DateTime.Today }, { "juanstock_enddate", DateTime.Today.AddDays(30) } };
            Assert.Equal("操作成功", OrderBLL.JuanStockInsert(Db, stock, 0, 0, sid).msg);
            // member_juannumber is expected to rise by the issued count, here 3; issuing to a
            // member with member_isok 0 is refused.
            Assert.Equal(3, Convert.ToInt32(Row("db_member", "member_id", a)["member_juannumber"]));
            int frozen = Member(1554, "13915540003", 0);
            DBHelper.DBNList[Db].ExecuteNonQuery("update db_member set member_isok=0 where member_id=@m", P("m", frozen));
            stock["juanstock_member"] = frozen;
            stock["juanstock_number"] = 1;
            Assert.Equal("会员已冻结，操作失败", OrderBLL.JuanStockInsert(Db, stock, 0, 0, sid).msg);

            // 分页: 每页 2 张, 第 2 页 1 张; 合计券面额
            var mine = new Dictionary<string, object> { { "juanstock_member", a }, { "juanstock_stores", 1554 } };
            // Page size 2 over 3 rows: page 1 has 2, page 2 has 1, and the page total of
            // juan_money is 3 × 10 = 30.00; juanstock_storestr resolves the store id to its name.
            PageModel page = OrderBLL.JuanStockPage(Db, 1, 2, mine, "order by juanstock_id", sid);
            Assert.Equal(3, page.count);
            Assert.Equal(2, page.list.Count);
            Assert.Equal("30.00", page.data["juan_money"]);
            Assert.Equal("一号店", page.list[0]["juanstock_storestr"]);
            var page2 = OrderBLL.JuanStockPage(Db, 2, 2, mine, "order by juanstock_id", sid).list;
            Assert.Single(page2);
            int[] ids = { Convert.ToInt32(page.list[0]["juanstock_id"]), Convert.ToInt32(page.list[1]["juanstock_id"]), Convert.ToInt32(page2[0]["juanstock_id"]) };

            // 核销一张, 送出一张, 作废一张; 各自不能再来
            Assert.Equal("操作成功", OrderBLL.JuanStockUse(Db, ids[0], sid).msg);
            // Using sets status 2, deleting sets status 4, and each of these is refused once the
            // row has left its earlier status.
            Assert.Equal(2, Convert.ToInt32(OrderBLL.JuanStockOne(Db, ids[0]).data["juanstock_statu"]));
            Assert.Equal("当前状态不能核销", OrderBLL.JuanStockUse(Db, ids[0], sid).msg);
            // JuanStockSong is called with a member id string, not a session; the row moves to b,
            // keeps a in juanstock_memberfrom, and a second claim is refused.
            Assert.Equal("优惠券领取成功", OrderBLL.JuanStockSong(Db, ids[1], b.ToString()).msg);
            Assert.Equal("领取失败，优惠券已被领取", OrderBLL.JuanStockSong(Db, ids[1], a.ToString()).msg);
            Assert.Equal(a, Convert.ToInt32(OrderBLL.JuanStockOne(Db, ids[1]).data["juanstock_memberfrom"]));
            Assert.Equal("操作成功", OrderBLL.JuanStockDelete(Db, ids[2], sid).msg);
            Assert.Equal(4, Convert.ToInt32(OrderBLL.JuanStockOne(Db, ids[2]).data["juanstock_statu"]));
            Assert.Equal("当前状态不能作废", OrderBLL.JuanStockDelete(Db, ids[0], sid).msg);
            // a ends at 0 after one row used, one given and one voided; b holds the one given row.
            Assert.Equal(0, Convert.ToInt32(Row("db_member", "member_id", a)["member_juannumber"]));
            Assert.Equal(1, Convert.ToInt32(Row("db_member", "member_id", b)["member_juannumber"]));

            // 券包商品: 每份 2 张, 买 2 份
            int goods = Convert.ToInt32(DALHelp.Insert(Db, new Dictionary<string, object> { { "goods_company", 1554 }, { "goods_name", "券包" }, { "goods_type", 9 } }, "db_goods", "goods_id"));
            // Each unit of this goods yields 2 rows of the juan valid for 30 days.
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_acjuan(acjuan_company,acjuan_goods,acjuan_juan,acjuan_numbermember,acjuan_tian,acjuan_stores) values(1554,@g,@j,2,30,'')", P("g", goods), P("j", juan));
            var buy = new Dictionary<string, object> { { "juanstock_company", 1554 }, { "juanstock_store", 1554 }, { "juanstock_member", b }, { "juanstock_goods", goods }, { "juanstock_login", 0 }, { "juanstock_memo2", "" }, { "number", 2 } };
            // Buying 2 units gives 2 × 2 = 4 rows; the end date is today + 29, and b's count goes
            // 1 + 4 = 5.
            Assert.Equal("操作成功", OrderBLL.JuansInsert(Db, buy, sid).msg);
            var got = OrderBLL.JuanStockSelect(Db, new Dictionary<string, object> { { "juanstock_goods", goods } }, "order by juanstock_id", sid).list;
            Assert.Equal(4, got.Count);
            Assert.Equal(DateTime.Today.AddDays(29), Convert.ToDateTime(got[0]["juanstock_enddate"]));
            Assert.Equal(5, Convert.ToInt32(Row("db_member", "member_id", b)["member_juannumber"]));

            // 活动规则的券: 待发的券行与通知用的名称、到期日
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_acjuan(acjuan_company,acjuan_rule,acjuan_juan,acjuan_numbermember,acjuan_tian,acjuan_tianyanhou,acjuan_stores) values(1554,15541,@j,1,7,1,''),(1554,15541,@j,2,7,0,'')", P("j", juan));
            // Rule 15541 has two rows: 1 juan for 7 days starting after a 1-day delay, and 2 juans
            // for 7 days with no delay.
            ReturnModel info = OrderBLL.CreateJuanstockInfo(Db, "1554", "0", "15541");
            Assert.Equal(2, info.list.Count);
            // Dates come back as yyyy-MM-dd strings; the first row's start is tomorrow because of
            // its 1-day delay.
            Assert.Equal(DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"), info.list[0]["juanstock_startdate"]);
            Assert.Equal(2, Convert.ToInt32(info.list[1]["juanstock_number"]));
            // keyword1 joins the first row's name and count with 等, and keyword2 is expected to be
            // today + 7.
            Assert.Equal("十元券1张等", info.data["keyword1"]);
            Assert.Equal(DateTime.Today.AddDays(7).ToString("yyyy-MM-dd"), info.data["keyword2"]);
        }

        [Fact]
        public void HebingSavePiaoSave_AfterReverses()
        {
            string sid = Shop(1552);
            int to = Member(1552, "13915520001", 10), from = Member(1552, "13915520002", 50);
            int juan = Convert.ToInt32(DALHelp.Insert(Db, new Dictionary<string, object> { { "juan_company", 1552 }, { "juan_name", "十元券" }, { "juan_money", 10 }, { "juan_isok", 1 } }, "db_juan", "juan_id"));
            var stock = new Dictionary<string, object> { { "juanstock_company", 1552 }, { "juanstock_store", 1552 }, { "juanstock_member", from }, { "juanstock_juan", juan }, { "juanstock_number", 2 } };
            // This overload is called without a session id and gives from two juanstock rows
            // before the merge.
            Assert.Equal(0, OrderBLL.JuanStockInsert(Db, stock).code);

            // 合并: 转出方的余额与券归转入方; 撤销后各回原处
            ReturnModel r = OrderBLL.HebingSave(Db, Order(1552, to, "order_member_hebing", from), sid);
            // The merge moves from's 50 to to: data shows +50, data2 shows −50, balances become 60
            // and 0, and from's two juanstock rows now belong to to.
            Assert.Equal("操作成功", r.msg);
            string oid = r.data["order_id"].ToString();
            Assert.Equal(50m, Convert.ToDecimal(r.data["order_moneys"]));
            Assert.Equal(-50m, Convert.ToDecimal(r.data2["order_moneys"]));
            Assert.Equal(60m, Convert.ToDecimal(Row("db_member", "member_id", to)["member_money"]));
            Assert.Equal(0m, Convert.ToDecimal(Row("db_member", "member_id", from)["member_money"]));
            var juans = new Dictionary<string, object> { { "juanstock_member", to } };
            Assert.Equal(2, OrderBLL.JuanStockSelect(Db, juans, "order by juanstock_id", sid).list.Count);
            r = OrderBLL.HebingAfter(Db, oid, sid);
            Assert.Equal("操作成功", r.msg);
            // Reversing the merge returns 10 and 50 to their owners and hands both juanstock rows
            // back, restoring from's count of 2.
            Assert.Equal(10m, Convert.ToDecimal(Row("db_member", "member_id", to)["member_money"]));
            Assert.Equal(50m, Convert.ToDecimal(Row("db_member", "member_id", from)["member_money"]));
            Assert.Empty(OrderBLL.JuanStockSelect(Db, juans, "order by juanstock_id", sid).list);
            Assert.Equal(2, Convert.ToInt32(Row("db_member", "member_id", from)["member_juannumber"]));

            // 转入的券用过一张后不能撤销合并
            oid = OrderBLL.HebingSave(Db, Order(1552, to, "order_member_hebing", from), sid).data["order_id"].ToString();
            // After a second merge one moved row is used, and that blocks reversing this merge.
            Assert.Equal(0, OrderBLL.JuanStockUse(Db, Convert.ToInt32(OrderBLL.JuanStockSelect(Db, juans, "order by juanstock_id", sid).list[0]["juanstock_id"]), sid).code);
            Assert.Equal("转出的优惠券有被使用过，无法撤销", OrderBLL.HebingAfter(Db, oid, sid).msg);

            // 开票: 可开票额减少, 撤销后恢复; 超出可开票额不许
            int p = Member(1552, "13915520003", 0, 100);
            r = OrderBLL.PiaoSave(Db, Order(1552, p, "order_fapiao", 60), sid);
            Assert.Equal("操作成功", r.msg);
            // PiaoSave stores order_type 3 and moves 60 from member_moneypiaoke to
            // member_moneypiao: 100 → 40 and 0 → 60.
            Assert.Equal(3, Convert.ToInt32(r.data["order_type"]));
            var mem = Row("db_member", "member_id", p);
            Assert.Equal(40m, Convert.ToDecimal(mem["member_moneypiaoke"]));
            Assert.Equal(60m, Convert.ToDecimal(mem["member_moneypiao"]));
            // A second 60 exceeds the remaining 40 and is refused; PiaoAfter restores
            // member_moneypiaoke to 100.
            Assert.Equal("可开票金额不足，操作失败", OrderBLL.PiaoSave(Db, Order(1552, p, "order_fapiao", 60), sid).msg);
            Assert.Equal("操作成功", OrderBLL.PiaoAfter(Db, r.data["order_id"].ToString(), sid).msg);
            Assert.Equal(100m, Convert.ToDecimal(Row("db_member", "member_id", p)["member_moneypiaoke"]));
        }
    }
}
