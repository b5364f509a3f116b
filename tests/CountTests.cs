/*
 * Checks the reporting methods of CountBLL and the target methods of MubiaoBLL against rows each
 * test inserts under its own company and store ids, then reads the aggregated columns back by
 * name. Each test starts from Shop, whose sid goes in as the last argument of most calls;
 * MubiaoSave with an empty sid answers 请先登录1 instead. Rows go in through Add and a second store
 * through Store. By picks one grouped row from a result list, and D compares numbers as decimals.
 * Each filter dictionary carries a count_group key that picks the grouping, and some add
 * selfpageid to switch which set of columns a call fills.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BLL;
using CyriFen;
using Xunit;
using static Tests.OrderTests;

namespace Tests
{
    /// <summary>业务层: 统计报表 (CountBLL) 与目标 (MubiaoBLL), 在自建的行上 (公司/门店号 1570-1599)</summary>
    public class CountTests
    {
        /// <summary>行的时刻: 今天中午 (按日、按时的统计不受跑测试的时刻影响)</summary>
        private static readonly DateTime Noon = DateTime.Today.AddHours(12);

        /// <summary>插一行 (列名, 值, ...), 返回主键</summary>
        private static int Add(string table, params object[] kv) => Convert.ToInt32(DALHelp.Insert(Db, Kv(kv), table, table.Substring(3) + "_id"));

        /// <summary>第二家门店 (同公司)</summary>
        private static void Store(int company, int store) =>
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_store(store_id,store_company,store_name,store_isok,store_ischeck,store_enddate) values(@s,@c,N'二号店',1,1,@d)", P("s", store), P("c", company), P("d", DateTime.Today.AddYears(1)));

        /// <summary>
        /// Picks the one row whose key column prints the same as value. Comparing via ToString lets
        /// an int such as 1571 match whatever numeric type the row holds. Single throws when no row
        /// or more than one row matches, so each lookup also asserts that the grouping produced
        /// exactly one row for that key.
        /// </summary>
        private static Dictionary<string, object> By(List<Dictionary<string, object>> list, string key, object value) => list.Single(r => r[key].ToString() == value.ToString());

        /// <summary>
        /// Converts any boxed number to decimal, so expected decimal literals compare equal
        /// whatever numeric type the database column comes back as.
        /// </summary>
        private static decimal D(object v) => Convert.ToDecimal(v);

        [Fact]
        public void OrderAndMoneyCounts_SumTheOrdersByStore()
        {
            // Later lookups show the store behind this sid as 一号店 under company 1570.
            string sid = Shop(1570);
            // Store 1571 joins the same company and appears as 二号店 wherever rows are grouped by
            // store name.
            Store(1570, 1571);
            // This staff member is recorded on both recharge orders, which is what the commission
            // report groups by.
            int person = Add("db_person", "person_company", 1570, "person_name", "店员甲");
            // A (一号店) 充 100 送 10, 本店花 30+现金 20, 二号店花 40; B (二号店) 充 50, 花 10
            int a = Add("db_member", "member_company", 1570, "member_store", 1570, "member_code", "13915700001", "member_name", "甲", "member_money", 30, "member_moneysong", 10, "member_moneycount", 100, "member_adddate", Noon);
            // Member b belongs to the second store and holds 40 on the card, which the balance
            // report reads back as moneyy.
            int b = Add("db_member", "member_company", 1570, "member_store", 1571, "member_code", "13915700002", "member_name", "乙", "member_money", 40, "member_adddate", Noon);
            // Each row gives order_store, order_member, order_storemember and order_type, then its
            // own column/value pairs. The type 2 rows carry order_moneys (the recharges) and the
            // type 1 rows carry order_moneyf (the spends).
            foreach (object[] o in new[]
            {
                new object[] { 1570, a, 1570, 2, "order_moneys", 100, "order_moneysongs", 10, "order_isfirstmoney", 1, "order_person", person },
                new object[] { 1570, a, 1570, 1, "order_moneyf", 30, "order_xjf", 20 },
                new object[] { 1571, a, 1570, 1, "order_moneyf", 40 },
                new object[] { 1571, b, 1571, 2, "order_moneys", 50, "order_person", person },
                new object[] { 1571, b, 1571, 1, "order_moneyf", 10 },
            })
            {
                // Puts the column names in front of the four positional values, fixes order_statu
                // at 2 with the shared company and date, then appends the row's pairs from index 4
                // on. This keeps the params array in strict column, value order.
                Add("db_order", new object[] { "order_company", 1570, "order_store", o[0], "order_member", o[1], "order_storemember", o[2], "order_type", o[3], "order_statu", 2, "order_adddate", Noon }.Concat(o.Skip(4)).ToArray());
            }
            // The money, balance, commission and month reports filter on a plain company key,
            // unlike the page and select calls, which use order_company.
            var company = new Dictionary<string, object> { { "company", 1570 } };

            // Grouped by order_store this gives two rows. The totals in page.data cover all five
            // orders.
            PageModel page = CountBLL.OrderPage(Db, 1, 10, new Dictionary<string, object> { { "order_company", 1570 }, { "count_group", "order_store" } }, "order by order_store", sid);
            Assert.Equal(2, page.count);
            // 二号店 has three orders: a's 40 spend, b's 50 recharge and b's 10 spend. Its moneyf is
            // therefore 40 + 10 = 50.
            Assert.Equal(3, Convert.ToInt32(By(page.list, "count_name", "二号店")["numbe"]));
            Assert.Equal(50m, D(By(page.list, "order_store", 1571)["moneyf"]));
            Assert.Equal(5, Convert.ToInt32(page.data["numbe"]));
            // 160 matches the recharges with their bonus: 100 + 10 + 50.
            Assert.Equal(160m, D(page.data["moneysz"]));
            // 100 matches every spend plus the cash part: 30 + 20 + 40 + 10.
            Assert.Equal(100m, D(page.data["moneyfz"]));
            // count_group "10" pairs with a yyyy-MM-dd count_name, which is ten characters long,
            // so all five orders fall into one day row.
            var day = Assert.Single(CountBLL.OrderSelect(Db, new Dictionary<string, object> { { "order_company", 1570 }, { "count_group", "10" } }, "order by count_name", sid).list);
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), day["count_name"]);
            // Only b's 50 counts as a repeat recharge. a's 100 carries order_isfirstmoney 1 and
            // shows up as moneynews in the member report below.
            Assert.Equal(50m, D(day["moneyxus"]));

            // 跨店: 一号店的卡在二号店花了 40
            var money = CountBLL.OrderMoneyCount(Db, company, "order by store_id", sid).list;
            // 110 is a's recharge with its bonus at store 1570. chaez 80 matches 110 less the 30
            // spent there, while the 40 that a spent at 1571 shows as selltzb of the second store.
            Assert.Equal(110m, D(By(money, "store_id", 1570)["moneyz"]));
            Assert.Equal(80m, D(By(money, "store_id", 1570)["chaez"]));
            Assert.Equal(40m, D(By(money, "store_id", 1571)["selltzb"]));
            var wl = CountBLL.OrderMoneyWLCount(Db, new Dictionary<string, object> { { "company", 1570 }, { "count_group", "" } }, "order by store_id", sid).list;
            // In this view the first store is 40 down and the second takes 40 in, which is the
            // cross-store spend of a's card.
            Assert.Equal(-40m, D(By(wl, "store_id", 1570)["chaez"]));
            Assert.Equal(40m, D(By(wl, "store_id", 1571)["intoz"]));
            // 余额: 期初 = 现余额 - 充值 + 消费
            var y = CountBLL.OrderMoneyYCount(Db, company, "order by store_id", sid).list;
            // sell 70 is a's two spends, 30 + 40. Both count against the issuing store 1570,
            // whichever store took the order.
            Assert.Equal(70m, D(By(y, "member_store", 1570)["sell"]));
            // 0 agrees with the rule above when the recharge is taken without its bonus: 30 - 100
            // + 70.
            Assert.Equal(0m, D(By(y, "member_store", 1570)["jieyuz"]));
            // moneyy 40 is b's member_money.
            Assert.Equal(40m, D(By(y, "member_store", 1571)["moneyy"]));
            // 店员充值提成: 两单两位会员, 首充 100
            var tc = Assert.Single(CountBLL.OrderTichengCount(Db, company, "order by order_person", "").list);
            // This call passes an empty sid and still returns the single staff row.
            Assert.Equal("店员甲", tc["person_name"]);
            Assert.Equal(2, Convert.ToInt32(tc["moneys_nummember"]));
            Assert.Equal(100m, D(tc["moneynews"]));
            // moneys adds b's 50 to a's first charge of 100.
            Assert.Equal(150m, D(tc["moneys"]));
            // With count_group store the rows are named by store. New and repeat recharges then
            // split as 100 at 一号店 and 50 at 二号店.
            var mc = CountBLL.OrderMemberCount(Db, new Dictionary<string, object> { { "company", 1570 }, { "count_group", "store" } }, "order by count_name", sid).list;
            Assert.Equal(100m, D(By(mc, "count_name", "一号店")["moneynews"]));
            Assert.Equal(50m, D(By(mc, "count_name", "二号店")["moneyxus"]));
            // 月度: 日结的开台数, 消费一次/两次的会员, 充值, 储值会员数
            Add("db_rijie", "rijie_company", 1570, "rijie_store", 1570, "rijie_date", DateTime.Today, "rijie_kaitai", 5);
            // count_group "7" pairs with a yyyy-MM count_name, seven characters long.
            var month = Assert.Single(CountBLL.OrderMonthCount(Db, new Dictionary<string, object> { { "company", 1570 }, { "count_group", "7" } }, "order by count_name", sid).list);
            Assert.Equal(DateTime.Today.ToString("yyyy-MM"), month["count_name"]);
            Assert.Equal(5, Convert.ToInt32(month["kaitai"]));
            // b spent once and a spent twice, giving 1 in each of one and two.
            Assert.Equal(1, Convert.ToInt32(month["one"]));
            Assert.Equal(1, Convert.ToInt32(month["two"]));
            // moneys 150 covers both recharges.
            Assert.Equal(150m, D(month["moneys"]));
            Assert.Equal(1, Convert.ToInt32(month["chuzhi"]));
        }

        [Fact]
        public void MemberCounts_ByStoreClassAndActivity()
        {
            // Store 1573 becomes 二号店 under company 1572.
            string sid = Shop(1572);
            Store(1572, 1573);
            // c1 and c2 differ in memberclass_type. m1 belongs to both, through member_class and
            // member_class2.
            int c1 = Add("db_memberclass", "memberclass_company", 1572, "memberclass_type", 1, "memberclass_name", "普通", "memberclass_isok", 1);
            int c2 = Add("db_memberclass", "memberclass_company", 1572, "memberclass_type", 2, "memberclass_name", "金卡", "memberclass_isok", 1);
            // m1 carries the name 无名 for the incomplete-profile columns. It is also the member the
            // activity-change rows below point to.
            int m1 = Add("db_member", "member_company", 1572, "member_store", 1572, "member_code", "13915720001", "member_name", "无名", "member_huoyuedu", 5, "member_class", c1, "member_class2", c2, "member_adddate", Noon);
            // This member has a code that is not a phone number and no class, so only m1 and the
            // third member fall in 普通.
            Add("db_member", "member_company", 1572, "member_store", 1572, "member_code", "A1572", "member_name", "乙", "member_sex", "未知", "member_huoyuedu", 2, "member_adddate", Noon);
            Add("db_member", "member_company", 1572, "member_store", 1573, "member_code", "13915720003", "member_name", "丙", "member_huoyuedu", 5, "member_class", c1, "member_adddate", Noon);

            // Grouped by member_store this gives two members at 1572 and one at 1573.
            var w = new Dictionary<string, object> { { "member_company", 1572 }, { "count_group", "member_store" } };
            var list = CountBLL.MemberCountSelect(Db, w, "order by member_store", sid).list;
            Assert.Equal(2, Convert.ToInt32(By(list, "count_name", "一号店")["membernumber"]));
            Assert.Equal(1, Convert.ToInt32(By(list, "count_name", "二号店")["membernumber"]));
            // 资料不全: 无名、非手机号
            w["selfpageid"] = "Count_MemberCount161";
            // Under this selfpageid the 1572 row expects 1 in each of membernumber_1, _2 and _4,
            // and the page totals expect 3 in _3.
            var one = By(CountBLL.MemberCountSelect(Db, w, "order by member_store", sid).list, "member_store", 1572);
            Assert.Equal(1, Convert.ToInt32(one["membernumber_1"]));
            Assert.Equal(1, Convert.ToInt32(one["membernumber_2"]));
            Assert.Equal(1, Convert.ToInt32(one["membernumber_4"]));
            Assert.Equal(3, Convert.ToInt32(CountBLL.MemberCountPage(Db, 1, 10, w, "order by member_store", sid).data["membernumber_3"]));
            // 按级别与活跃度
            w["selfpageid"] = "Count_MemberCount115";
            // Switching both selfpageid and count_group changes the column set.
            // membernumber_class_ plus a class id names a per-class column.
            w["count_group"] = "member_class";
            PageModel page = CountBLL.MemberCountPage(Db, 1, 10, w, "order by member_class", sid);
            Assert.Equal(2, page.count);
            Assert.Equal(2, Convert.ToInt32(By(page.list, "count_name", "普通")["membernumber_class_" + c1]));
            // 2 matches the two members whose member_huoyuedu is 5. membernumber counts all three.
            Assert.Equal(2, Convert.ToInt32(page.data["membernumber_5"]));
            Assert.Equal(3, Convert.ToInt32(page.data["membernumber"]));
            // 活跃度变化 (db_hyddes): 沉睡->活跃 一位, 活跃->流失 一位
            Add("db_hyddes", "hyddes_company", 1572, "hyddes_store", 1572, "hyddes_member", m1, "hyddes_huoyuedu", 5, "hyddes_huoyueduold", 1, "hyddes_adddate", Noon);
            // Both change rows are for m1 at store 1572, so grouping by store yields one 一号店 row.
            Add("db_hyddes", "hyddes_company", 1572, "hyddes_store", 1572, "hyddes_member", m1, "hyddes_huoyuedu", 4, "hyddes_huoyueduold", 5, "hyddes_adddate", Noon);
            // The hyddes_company key and this selfpageid make the call read the change rows rather
            // than the members.
            var h = new Dictionary<string, object> { { "hyddes_company", 1572 }, { "selfpageid", "Count_MemberCount118" }, { "count_group", "member_store" } };
            var des = Assert.Single(CountBLL.MemberCountPage(Db, 1, 10, h, "order by hyddes_store", sid).list);
            Assert.Equal("一号店", des["count_name"]);
            Assert.Equal(1, Convert.ToInt32(des["membernumber_6"]));
            Assert.Equal(1, Convert.ToInt32(des["membernumber_47"]));
            Assert.Equal(0, Convert.ToInt32(des["membernumber_chae"]));
            Assert.Single(CountBLL.MemberCountSelect(Db, h, "order by hyddes_store", sid).list);
            // 首页: 会员总数与今日新增
            var sys = CountBLL.SystemCount(Db, "1572", "").data;
            // Assert.Equal with an int and an object compares through object.Equals against a
            // boxed int, so these values must come back as Int32, not long or decimal. All three
            // members were added today, so membertoday equals memberall.
            Assert.Equal(3, sys["memberall"]);
            Assert.Equal(3, sys["membertoday"]);
        }

        [Fact]
        public void YudingCounts_ByStoreShiduanAreaAndMember()
        {
            string sid = Shop(1574);
            // Sets store_shiduan4 on the test store before any booking report runs.
            DBHelper.DBNList[Db].ExecuteNonQuery("update db_store set store_shiduan4=1 where store_id=1574");
            // One category, 大厅, holds both tables A1 and A2. The occupancy columns below are keyed
            // by this category id.
            int cate = Add("db_areacate", "areacate_company", 1574, "areacate_store", 1574, "areacate_name", "大厅", "areacate_isok", 1);
            int a1 = Add("db_area", "area_company", 1574, "area_store", 1574, "area_cate", cate, "area_name", "A1", "area_isok", 1);
            int a2 = Add("db_area", "area_company", 1574, "area_store", 1574, "area_cate", cate, "area_name", "A2", "area_isok", 1);
            // Member 甲 owns all three bookings in the first batch.
            int m = Add("db_member", "member_company", 1574, "member_store", 1574, "member_code", "13915740001", "member_name", "甲", "member_adddate", Noon);
            // 午餐 2 桌 500 元 (昨天订), 晚餐 1 桌, 晚餐 3 桌已退订
            DateTime noon = DateTime.Today.AddHours(12), night = DateTime.Today.AddHours(18);
            // Each row gives yuding_statu, booking time, shiduan, area, table count, head count,
            // money and creation time. The lunch row was created a day earlier, and -1 marks the
            // cancelled dinner.
            foreach (object[] y in new[]
            {
                new object[] { 3, noon, "午餐", a1, 2, 10, 500, Noon.AddDays(-1) },
                new object[] { 3, night, "晚餐", a2, 1, 4, 0, Noon },
                new object[] { -1, night, "晚餐", a1, 3, 12, 0, Noon },
            })
            {
                // yuding_date2 gets the same time as yuding_date, and yuding_areas holds the area
                // id as text.
                Add("db_yuding", "yuding_company", 1574, "yuding_store", 1574, "yuding_member", m, "yuding_statu", y[0], "yuding_date", y[1], "yuding_date2", y[1], "yuding_shiduan", y[2],
                    "yuding_area", y[3], "yuding_areas", y[3].ToString(), "yuding_zuoshu", y[4], "yuding_renshu", y[5], "yuding_money", y[6], "yuding_adddate", y[7]);
            }

            // Grouped by store there is one row. numbe counts all three bookings and zuoshu 3 = 2
            // + 1 from the two live rows. money 500 comes from the lunch row, and backzuoshu 3
            // from the cancelled dinner.
            var w = new Dictionary<string, object> { { "yuding_company", 1574 }, { "count_group", "yuding_store" } };
            PageModel page = CountBLL.YudingPage(Db, 1, 10, w, "order by yuding_store", sid);
            var row = Assert.Single(page.list);
            Assert.Equal("一号店", row["count_name"]);
            Assert.Equal(3, Convert.ToInt32(row["numbe"]));
            Assert.Equal(3, Convert.ToInt32(row["zuoshu"]));
            Assert.Equal(500m, D(row["money"]));
            Assert.Equal(3, Convert.ToInt32(row["backzuoshu"]));
            Assert.Equal(3, Convert.ToInt32(Assert.Single(CountBLL.YudingSelect(Db, w, "order by yuding_store", sid).list)["numbe"]));
            // 已到店的: 桌数、有消费的桌数、提前一天以上的
            w["yuding_statu"] = "all2";
            // Filtering on all2 and grouping by shiduan gives one row for 午餐 and one for 晚餐.
            w["count_group"] = "yuding_shiduan";
            var list = CountBLL.YudingPage(Db, 1, 10, w, "order by count_name", sid).list;
            Assert.Equal(2, list.Count);
            // zuoshuyes 2 is lunch's two tables, the booking with money. It is also the one
            // created a day before, hence numbe1day 1.
            Assert.Equal(2, Convert.ToInt32(By(list, "count_name", "午餐")["zuoshuyes"]));
            Assert.Equal(1, Convert.ToInt32(By(list, "count_name", "午餐")["numbe1day"]));
            // The two dinner rows, one at status 3 and one at -1, give 50.0%, formatted with one
            // decimal and a percent sign.
            Assert.Equal("50.0%", By(list, "count_name", "晚餐")["numbe_lv"]);
            // 首页按日: 午餐/晚餐的单数与桌数
            var idx = Assert.Single(CountBLL.YudingCountIndex(Db, new Dictionary<string, object> { { "yuding_store", 1574 }, { "yuding_statu", "all2" }, { "count_group", "10" } }, "", sid).list);
            // This index call filters on yuding_store rather than company. The suffixes 2 and 4
            // are expected to carry lunch's 2 tables and dinner's single booking.
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), idx["count_name"]);
            Assert.Equal(2, Convert.ToInt32(idx["zuoshu2"]));
            Assert.Equal(1, Convert.ToInt32(idx["numbe4"]));
            // Grouped by store, YudingCountIndex2 counts all three bookings.
            Assert.Equal(3, Convert.ToInt32(Assert.Single(CountBLL.YudingCountIndex2(Db, new Dictionary<string, object> { { "yuding_company", 1574 } }, "order by yuding_store", sid).list)["numbe"]));
            // 上座率: 大厅 2 张台, 当日到店 2 单
            var lv = new Dictionary<string, object> { { "yuding_store", 1574 }, { "yuding_statu", "all2" }, { "count_group", "10" } };
            // The same store, status and day filter is reused for occupancy and for the banquet
            // view.
            PageModel lvp = CountBLL.YudingLvPage(Db, 1, 10, lv, "order by count_name", sid);
            // numbe_ and numbe_lv_ followed by the category id name the per-category columns. 2
            // bookings on 2 tables gives 100.0% in both the page totals and the select.
            Assert.Equal(2, Convert.ToInt32(lvp.list[0]["numbe_" + cate]));
            Assert.Equal("100.0%", lvp.data["numbe_lv_" + cate]);
            Assert.Equal("100.0%", Assert.Single(CountBLL.YudingLvSelect(Db, lv, "order by count_name", sid).list)["numbe_lv_" + cate]);
            // Without a store in the filter the occupancy page returns this message in place of
            // rows.
            Assert.Equal("请选择一个门店", CountBLL.YudingLvPage(Db, 1, 10, new Dictionary<string, object> { { "count_group", "10" } }, "", sid).msg);
            // 宴会按台: 每张台当日的午餐/晚餐
            var yh = CountBLL.YanhuiCount(Db, lv, "", "", sid).list;
            // There is one entry per table, each with a nested list of day rows. A1 carries the
            // lunch booking under numbe2 and A2 the dinner booking under numbe4.
            Assert.Equal(2, yh.Count);
            Assert.Equal(1, Convert.ToInt32(((List<Dictionary<string, object>>)By(yh, "area_name", "A1")["list"])[0]["numbe2"]));
            Assert.Equal(1, Convert.ToInt32(((List<Dictionary<string, object>>)By(yh, "area_name", "A2")["list"])[0]["numbe4"]));
            // 频次: 甲到店两次
            var pc = Assert.Single(CountBLL.YudingPinCiCount(Db, new Dictionary<string, object> { { "company", 1574 }, { "count_group", "store" } }, "order by count_name", sid).list);
            // 甲 has two status-3 bookings, so two is 1 and one is 0.
            Assert.Equal(1, Convert.ToInt32(pc["two"]));
            Assert.Equal(0, Convert.ToInt32(pc["one"]));
            // 前 1 名按到店一次的会员数: 二号店的乙
            Store(1574, 1575);
            int m2 = Add("db_member", "member_company", 1574, "member_store", 1575, "member_code", "13915740002", "member_name", "乙", "member_adddate", Noon);
            // This booking sets no creation time, table count or money.
            Add("db_yuding", "yuding_company", 1574, "yuding_store", 1575, "yuding_member", m2, "yuding_statu", 3, "yuding_date", noon, "yuding_date2", noon, "yuding_shiduan", "午餐", "yuding_area", a1, "yuding_areas", a1.ToString());
            // topnum 1 keeps only the first row under order by one desc. 乙 visited once, so 二号店
            // leads.
            pc = Assert.Single(CountBLL.YudingPinCiCount(Db, new Dictionary<string, object> { { "company", 1574 }, { "count_group", "store" }, { "topnum", "1" } }, "order by one desc", sid).list);
            Assert.Equal("二号店", pc["count_name"]);
            // 按活跃度: 没有会员的预订自成一组, 也计入总数
            Add("db_yuding", "yuding_company", 1574, "yuding_store", 1574, "yuding_member", 0, "yuding_statu", 3, "yuding_date", noon, "yuding_date2", noon, "yuding_shiduan", "午餐", "yuding_area", a1, "yuding_areas", a1.ToString());
            // The booking added just above has yuding_member 0, so it has no member and no
            // activity level. The assertion expects page.count to match the rows returned with
            // that group included.
            page = CountBLL.YudingPage(Db, 1, 10, new Dictionary<string, object> { { "yuding_company", 1574 }, { "count_group", "huoyuedu" } }, "order by count_name", sid);
            Assert.Equal(page.list.Count, page.count);
        }

        [Fact]
        public void CallAndMsgCounts_ByStoreAndHour()
        {
            // Every call and message below is dated at Noon under company and store 1576.
            string sid = Shop(1576);
            // 来电: 接听并订台、未接、内部、接听未订; 同一号码两次
            foreach (object[] c in new[] { new object[] { "13900001576", 0, 1, 0 }, new object[] { "13900002576", 1, 0, 0 }, new object[] { "13900001576", 0, 0, 1 }, new object[] { "13900003576", 0, 0, 0 } })
            {
                // Each row gives call_tel, call_statu, call_yuding and call_isneibu. 13900001576
                // appears twice.
                Add("db_call", "call_company", 1576, "call_store", 1576, "call_tel", c[0], "call_statu", c[1], "call_yuding", c[2], "call_isneibu", c[3], "call_adddate", Noon);
            }
            // An empty selfpageid keeps the default column set.
            var w = new Dictionary<string, object> { { "call_company", 1576 }, { "selfpageid", "" }, { "count_group", "call_store" } };
            PageModel page = CountBLL.CallPage(Db, 1, 10, w, "order by call_store", sid);
            var row = Assert.Single(page.list);
            Assert.Equal("一号店", row["count_name"]);
            // Of the four calls, the one with statu 1 counts as numbeno and the one with isneibu 1
            // as numbeneibu. numbeok in the totals is the single call with call_yuding 1.
            Assert.Equal(4, Convert.ToInt32(row["numbez"]));
            Assert.Equal(1, Convert.ToInt32(row["numbeno"]));
            Assert.Equal(1, Convert.ToInt32(row["numbeneibu"]));
            Assert.Equal(1, Convert.ToInt32(page.data["numbeok"]));
            w["distinct"] = "1";
            // With distinct set, each number counts once: four calls from three numbers give 3.
            Assert.Equal(3, Convert.ToInt32(Assert.Single(CountBLL.CallSelect(Db, w, "order by call_store", sid).list)["numbez"]));
            // Grouping by hh puts every call in hour 12 because of Noon.
            var hour = Assert.Single(CountBLL.CallSelect(Db, new Dictionary<string, object> { { "call_company", 1576 }, { "selfpageid", "Count_CallCount132" }, { "count_group", "hh" } }, "", sid).list);
            Assert.Equal(12, Convert.ToInt32(hour["count_name"]));
            // The noyuding column name ends with the store id.
            Assert.Equal(1, Convert.ToInt32(hour["noyuding_1576"]));

            // 消息: 类型 2 两条 (一条已处理), 类型 4 一条已读
            foreach (object[] m in new[] { new object[] { 2, 1, 0 }, new object[] { 2, 0, 0 }, new object[] { 4, 0, 1 } })
            {
                // Each row gives msg_type, msg_statu and msg_islook.
                Add("db_msg", "msg_company", 1576, "msg_store", 1576, "msg_type", m[0], "msg_statu", m[1], "msg_islook", m[2], "msg_adddate", Noon);
            }
            var mw = new Dictionary<string, object> { { "msg_company", 1576 }, { "count_group", "msg_store" } };
            PageModel mp = CountBLL.MsgCountPage(Db, 1, 10, mw, "order by msg_store", sid);
            var msg = Assert.Single(mp.list);
            // Three messages in all, two of them type 2 and one of those with statu 1.
            // msgnumber4_2 expects the single type 4 message.
            Assert.Equal(3, Convert.ToInt32(msg["msgnumber"]));
            Assert.Equal(2, Convert.ToInt32(msg["msgnumber2"]));
            Assert.Equal(1, Convert.ToInt32(msg["msgnumber2_1"]));
            Assert.Equal(1, Convert.ToInt32(mp.data["msgnumber4_2"]));
            // With the day grouping all three messages fall into today's row.
            mw["count_group"] = "10";
            Assert.Equal(DateTime.Today.ToString("yyyy-MM-dd"), Assert.Single(CountBLL.MsgCountSelect(Db, mw, "order by count_name", sid).list)["count_name"]);
        }

        [Fact]
        public void KdsCounts_GoodsStepsOrdersAndRatings()
        {
            string sid = Shop(1578);
            // One step, 炒锅, and one cook are shared by both step rows below.
            int gx = Add("db_gongxu", "gongxu_company", 1578, "gongxu_name", "炒锅", "gongxu_isok", 1);
            int cook = Add("db_person", "person_company", 1578, "person_name", "厨师乙");
            // t is 11:00 today. Every order, dish and step time is an offset from it, so the hour
            // grouping gives 11.
            DateTime t = DateTime.Today.AddHours(11);
            // 两桌: A8 已出齐 (要求 11:10, 实际 11:20), A9 未出
            int o1 = Add("db_cyorder", "cyorder_company", 1578, "cyorder_store", 1578, "cyorder_areaname", "A8", "cyorder_idapi", "o1", "cyorder_statu", 1, "cyorder_adddate", t,
                "cyorder_servewaydate", t, "cyorder_fdate", t.AddMinutes(10), "cyorder_fdatetrue", t.AddMinutes(20));
            // o2 has no cyorder_fdatetrue, so it has not been served.
            int o2 = Add("db_cyorder", "cyorder_company", 1578, "cyorder_store", 1578, "cyorder_areaname", "A9", "cyorder_idapi", "o2", "cyorder_statu", 0, "cyorder_adddate", t, "cyorder_fdate", t.AddMinutes(30));
            // 菜: 宫保鸡丁 2 份已出 (晚 10 分), 鱼香肉丝 1 份未出, 米饭退了
            int g1 = Add("db_cygoods", "cygoods_company", 1578, "cygoods_store", 1578, "cygoods_cyorder", o1, "cygoods_idapi", "g1", "cygoods_goodsname", "宫保鸡丁", "cygoods_numbetrue", 2, "cygoods_price", 30,
                "cygoods_statu", 1, "cygoods_adddate", t, "cygoods_servewaydate", t, "cygoods_fdate", t.AddMinutes(10), "cygoods_fdatetrue", t.AddMinutes(20));
            // g2 belongs to the unserved table A9 and has no finish time.
            int g2 = Add("db_cygoods", "cygoods_company", 1578, "cygoods_store", 1578, "cygoods_cyorder", o2, "cygoods_idapi", "g2", "cygoods_goodsname", "鱼香肉丝", "cygoods_numbetrue", 1, "cygoods_price", 20,
                "cygoods_adddate", t, "cygoods_fdate", t.AddMinutes(30));
            // 米饭 has numbetrue 0, the returned dish counted as numbeback.
            Add("db_cygoods", "cygoods_company", 1578, "cygoods_store", 1578, "cygoods_cyorder", o2, "cygoods_idapi", "g3", "cygoods_goodsname", "米饭", "cygoods_numbetrue", 0, "cygoods_price", 2, "cygoods_adddate", t);
            // 工序: 炒锅做宫保鸡丁 (11:05 开始, 11:20 完成, 评 5 分), 鱼香肉丝未完 (评 4 分)
            Add("db_cygongxu", "cygongxu_company", 1578, "cygongxu_store", 1578, "cygongxu_cygoods", g1, "cygongxu_gongxu", gx, "cygongxu_person", cook, "cygongxu_numbetrue", 2, "cygongxu_statu", 1,
                "cygongxu_point", 1, "cygongxu_pingjia", 5, "cygongxu_adddate", t.AddMinutes(5), "cygongxu_fdate", t.AddMinutes(10), "cygongxu_fdatetrue", t.AddMinutes(20));
            // This step has no cygongxu_fdatetrue, so avgtime leaves it out.
            Add("db_cygongxu", "cygongxu_company", 1578, "cygongxu_store", 1578, "cygongxu_cygoods", g2, "cygongxu_gongxu", gx, "cygongxu_person", cook, "cygongxu_numbetrue", 1,
                "cygongxu_point", 1, "cygongxu_pingjia", 4, "cygongxu_adddate", t.AddMinutes(5), "cygongxu_fdate", t.AddMinutes(30));

            // Grouped by dish, the three dishes give three rows.
            var goods = new Dictionary<string, object> { { "cygoods_company", 1578 }, { "count_group", "cygoods_goods" } };
            // Page size 2 over three rows: count 3, two rows on page 1 and one on page 2.
            PageModel gp = CountBLL.CygoodsPage(Db, 1, 2, goods, "order by count_name", sid);
            Assert.Equal(3, gp.count);
            Assert.Equal(2, gp.list.Count);
            // numbe2 3 = 2 + 1 and money 80 = 2 × 30 + 1 × 20, with 米饭 adding 0 × 2. chaotime 1 is
            // 宫保鸡丁, finished at 11:20 against 11:10.
            Assert.Equal(3m, D(gp.data["numbe2"]));
            Assert.Equal(1, Convert.ToInt32(gp.data["numbeback"]));
            Assert.Equal(1, Convert.ToInt32(gp.data["chaotime"]));
            Assert.Equal(80m, D(gp.data["money"]));
            Assert.Single(CountBLL.CygoodsPage(Db, 2, 2, goods, "order by count_name", sid).list);
            goods["count_group"] = "cygoods_store";
            // Grouped by store, all three dishes fall into one row.
            Assert.Equal(3, Convert.ToInt32(Assert.Single(CountBLL.CygoodsSelect(Db, goods, "order by cygoods_store", sid).list)["numbe"]));

            var steps = new Dictionary<string, object> { { "cygongxu_company", 1578 }, { "count_group", "cygongxu_person" } };
            // Grouped by cook, both step rows belong to 厨师乙.
            var cooks = Assert.Single(CountBLL.CygongxuPage(Db, 1, 10, steps, "order by cygongxu_person", sid).list);
            Assert.Equal("厨师乙", cooks["count_name"]);
            Assert.Equal(3m, D(cooks["numbe2"]));
            Assert.Equal(1, Convert.ToInt32(cooks["numbetrue1"]));
            Assert.Equal(1, Convert.ToInt32(cooks["chaotime"]));
            Assert.Equal(15m, D(cooks["avgtime"])); // 完成的一道 15 分钟, 未完的不计
            Assert.Equal(80m, D(cooks["money"]));
            // 3 matches cygongxu_point 1 on each of the 2 + 1 units.
            Assert.Equal(3m, D(cooks["point"]));
            steps["count_group"] = "cygongxu_gongxu";
            Assert.Equal("炒锅", Assert.Single(CountBLL.CygongxuSelect(Db, steps, "order by cygongxu_gongxu", sid).list)["count_name"]);
            var rate = Assert.Single(CountBLL.CypingjiaPage(Db, 1, 10, steps, "order by cygongxu_gongxu", sid).list);
            // points 9 = 5 + 4, one rating of 5 and one of 4.
            Assert.Equal(9m, D(rate["points"]));
            Assert.Equal(1, Convert.ToInt32(rate["numbe5"]));
            Assert.Equal(1, Convert.ToInt32(Assert.Single(CountBLL.CypingjiaSelect(Db, steps, "order by cygongxu_gongxu", sid).list)["numbe4"]));

            var orders = new Dictionary<string, object> { { "cyorder_company", 1578 }, { "count_group", "cyorder_areaname" } };
            // Grouped by area name there is one row per table. chaotime 1 is A8, served at 11:20
            // against 11:10.
            PageModel op = CountBLL.CyorderPage(Db, 1, 10, orders, "order by count_name", sid);
            Assert.Equal(2, op.count);
            Assert.Equal(1, Convert.ToInt32(op.data["chaotime"]));
            // avgtime 20 matches A8's 11:00 creation to its 11:20 serve.
            Assert.Equal(20m, D(By(op.list, "count_name", "A8")["avgtime"]));
            orders["count_group"] = "hh";
            // Both orders were created at 11, so the hour grouping has one row counting 2.
            var hour = Assert.Single(CountBLL.CyorderSelect(Db, orders, "order by count_name", sid).list);
            Assert.Equal(11, Convert.ToInt32(hour["count_name"]));
            Assert.Equal(2, Convert.ToInt32(hour["numbe"]));
        }

        [Fact]
        public void JuanCounts_ByCouponAndActivity()
        {
            string sid = Shop(1580);
            // This member is active and is the holder of all three coupons.
            int m = Add("db_member", "member_company", 1580, "member_store", 1580, "member_code", "13915800001", "member_isok", 1, "member_adddate", Noon);
            int ten = Add("db_juan", "juan_company", 1580, "juan_name", "十元券", "juan_money", 10);
            int five = Add("db_juan", "juan_company", 1580, "juan_name", "五元券", "juan_money", 5);
            int active = Add("db_active", "active_company", 1580, "active_name", "开业");
            // The spend order of 100 has 10 of it paid by coupon. The first 十元券 links to it
            // through juanstock_order.
            int order = Add("db_order", "order_company", 1580, "order_store", 1580, "order_member", m, "order_type", 1, "order_statu", 2, "order_money", 100, "order_juanf", 10, "order_adddate", Noon);
            // 十元券两张 (一张用在消费单上), 五元券一张已作废
            Add("db_juanstock", "juanstock_company", 1580, "juanstock_store", 1580, "juanstock_member", m, "juanstock_juan", ten, "juanstock_active", active, "juanstock_statu", 2, "juanstock_order", order, "juanstock_adddate", Noon);
            Add("db_juanstock", "juanstock_company", 1580, "juanstock_store", 1580, "juanstock_member", m, "juanstock_juan", ten, "juanstock_active", active, "juanstock_adddate", Noon);
            Add("db_juanstock", "juanstock_company", 1580, "juanstock_store", 1580, "juanstock_member", m, "juanstock_juan", five, "juanstock_statu", 4, "juanstock_adddate", Noon);

            var w = new Dictionary<string, object> { { "juanstock_company", 1580 }, { "count_group", "juanstock_juan" } };
            // Grouped by coupon there are two kinds. 十元券 is 20 = 2 × 10, and the total 25 also
            // includes the voided 五元券.
            PageModel page = CountBLL.JuanStockPage(Db, 1, 10, w, "order by juanstock_juan", sid);
            Assert.Equal(2, page.count);
            Assert.Equal(20m, D(By(page.list, "count_name", "十元券")["money"]));
            Assert.Equal(25m, D(page.data["money"]));
            Assert.Equal(2, Convert.ToInt32(By(CountBLL.JuanStockSelect(Db, w, "order by juanstock_juan", sid).list, "count_name", "十元券")["numbe"]));
            // Only the two 十元券 carry the activity, so there is one row. It expects numbe 2, one at
            // statu 2, and the linked order's money and coupon part.
            var act = Assert.Single(CountBLL.ActiveCount(Db, new Dictionary<string, object> { { "company", 1580 }, { "active_id", "no0" }, { "count_group", "juanstock_active" } }, "order by juanstock_active", sid).list);
            Assert.Equal("开业", act["count_name"]);
            Assert.Equal(2, Convert.ToInt32(act["numbe"]));
            Assert.Equal(1, Convert.ToInt32(act["juanstock_statu2"]));
            Assert.Equal(100m, D(act["order_money"]));
            Assert.Equal(10m, D(act["order_juanf"]));
        }

        [Fact]
        public void MubiaoSave_OnePageSelect_UpdatesByIdAndNeedsALogin()
        {
            string sid = Shop(1582);
            // These are three monthly targets for 2025, each with mubiao_id 0, so each is
            // inserted. money and count_name ride along beside the table columns.
            var year = new List<Dictionary<string, object>>();
            for (int month = 1; month <= 3; month++)
            {
                year.Add(new Dictionary<string, object> { { "mubiao_id", 0 }, { "mubiao_company", 1582 }, { "mubiao_store", 1582 }, { "mubiao_year", 2025 }, { "mubiao_month", month },
                    { "mubiao_money", 10000 * month }, { "mubiao_danmoney", 100 }, { "money", 123 }, { "count_name", month + "月" } });
            }
            ReturnModel r = MubiaoBLL.MubiaoSave(Db, year, sid);
            Assert.Equal("操作成功", r.msg);
            // The returned list carries the ids given to the new rows in the order sent. Index 1
            // is February, with a target of 20000.
            int id = Convert.ToInt32(r.list[1]["mubiao_id"]);
            Assert.Equal(20000m, D(MubiaoBLL.MubiaoOne(Db, id).data["mubiao_money"]));
            // Saving also writes a line to db_rizi that names the target year.
            Assert.Contains("目标设置 2025", DBHelper.DBNList[Db].ExecuteScalar("select max(rizi_memo) from db_rizi where rizi_company=1582"));

            // 再存: 有 mubiao_id 的改, 不新增
            Assert.Equal(0, MubiaoBLL.MubiaoSave(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "mubiao_id", id }, { "mubiao_company", 1582 }, { "mubiao_year", 2025 }, { "mubiao_money", 25000 } } }, sid).code);
            var w = new Dictionary<string, object> { { "mubiao_company", 1582 }, { "mubiao_year", 2025 } };
            // Page size 2 puts January and February on page 1 and March alone on page 2.
            PageModel page = MubiaoBLL.MubiaoPage(Db, 1, 2, w, "order by mubiao_month", sid);
            Assert.Equal(3, page.count);
            Assert.Equal(25000m, D(page.list[1]["mubiao_money"]));
            Assert.Single(MubiaoBLL.MubiaoPage(Db, 2, 2, w, "order by mubiao_month", sid).list);
            // Adding mubiao_month narrows the select to March's 30000.
            w["mubiao_month"] = 3;
            Assert.Equal(30000m, D(Assert.Single(MubiaoBLL.MubiaoSelect(Db, w, "order by mubiao_month", sid).list)["mubiao_money"]));
            // The same save with an empty sid is refused with this message.
            Assert.Equal("请先登录1", MubiaoBLL.MubiaoSave(Db, year, "").msg);
        }
    }
}
