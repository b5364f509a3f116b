/*
 * Tests the wine-storage business layer against a real database, with a separate company and store
 * id per test. The Api map binds the wine and the house versions of the same calls, so one theory
 * runs identical category and item steps for both. The theory builds a two-level category tree and
 * items under it, checks that duplicate names are refused, and then deletes the top category and
 * the items. The fact runs deposits, a withdrawal, cancels and page totals while a local SmsServer
 * records each message the store sends.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using BLL;
using CyriFen;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>存酒 (WupinBLL): 酒品与分类, 仓库与分类, 存取酒与其短信; 公司/门店号 1710-1719</summary>
    public class WupinTests
    {
        /// <summary>
        /// Database index shared by every BLL call in these tests.
        /// </summary>
        private static int Db => BllDb.Index;

        private static string Scalar(string sql, params object[] args) => BaseTests.Scalar(sql, args);

        /// <summary>分类行 (prefix 为 wupincate / housecate): 名称, 上级 (0 为一级), 路径 ",上级,"</summary>
        private static Dictionary<string, object> Cate(string prefix, int c, string name, int parent) => new Dictionary<string, object> {
            { prefix + "_company", c }, { prefix + "_store", c }, { prefix + "_name", name }, { prefix + "_parent", parent },
            { prefix + "_path", parent == 0 ? "," : "," + parent + "," }, { prefix + "_depth", parent == 0 ? 1 : 2 }, { prefix + "_isok", 1 } };

        /// <summary>酒品 (wupin) 与仓库 (house) 的同一组调用</summary>
        private class Api
        {
            /// <summary>
            /// Insert and Update wrap the four-argument BLL methods so that both item types share
            /// one three-argument signature.
            /// </summary>
            public Func<int, Dictionary<string, object>, string, ReturnModel> CateInsert, CateUpdate, Insert, Update;
            public Func<int, Dictionary<string, object>, string, string, ReturnModel> CateSelect, Select;
            public Func<int, int, string, ReturnModel> CateOne;
            public Func<int, string, string, ReturnModel> CateDelete;
            public Func<int, List<Dictionary<string, object>>, string, ReturnModel> CateUpdates, Updates;
            public Func<int, int, int, Dictionary<string, object>, string, string, PageModel> Page;
            public Func<int, int, ReturnModel> One;
            public Func<int, int, string, ReturnModel> Delete;
            public Func<int, List<object>, string, ReturnModel> Deletes;
        }

        /// <summary>
        /// Passed as the list argument of every item insert and update in these tests, so those
        /// calls never receive entries for it.
        /// </summary>
        private static readonly List<Dictionary<string, object>> none = new List<Dictionary<string, object>>();

        /// <summary>
        /// Keyed by table prefix; the theory's t selects the entry and also builds column names
        /// such as t + "_name".
        /// </summary>
        private static readonly Dictionary<string, Api> apis = new Dictionary<string, Api>
        {
            { "wupin", new Api { CateInsert = WupinBLL.WupinCateInsert, CateUpdate = WupinBLL.WupinCateUpdate, CateSelect = WupinBLL.WupinCateSelect, CateOne = WupinBLL.WupinCateOne,
                CateDelete = WupinBLL.WupinCateDelete, CateUpdates = WupinBLL.WupinCateUpdates, Insert = (d, i, s) => WupinBLL.WupinInsert(d, i, none, s), Update = (d, i, s) => WupinBLL.WupinUpdate(d, i, none, s),
                Select = WupinBLL.WupinSelect, Updates = WupinBLL.WupinUpdates, Page = WupinBLL.WupinPage, One = WupinBLL.WupinOne, Delete = WupinBLL.WupinDelete, Deletes = WupinBLL.WupinDeletes } },
            { "house", new Api { CateInsert = WupinBLL.HouseCateInsert, CateUpdate = WupinBLL.HouseCateUpdate, CateSelect = WupinBLL.HouseCateSelect, CateOne = WupinBLL.HouseCateOne,
                CateDelete = WupinBLL.HouseCateDelete, CateUpdates = WupinBLL.HouseCateUpdates, Insert = (d, i, s) => WupinBLL.HouseInsert(d, i, none, s), Update = (d, i, s) => WupinBLL.HouseUpdate(d, i, none, s),
                Select = WupinBLL.HouseSelect, Updates = WupinBLL.HouseUpdates, Page = WupinBLL.HousePage, One = WupinBLL.HouseOne, Delete = WupinBLL.HouseDelete, Deletes = WupinBLL.HouseDeletes } },
        };

        /// <summary>酒品与其分类 (wupin), 仓库与其分类 (house): 增删改查, 删一级分类连其下分类并清零所属, 同店同名被拒</summary>
        [Theory]
        [InlineData("wupin", 1710)]
        [InlineData("house", 1711)]
        public void ItemsAndCates_DuplicateNameRefused(string t, int c)
        {
            Api api = apis[t];
            // The company id doubles as the store id, and Login returns the session string s that
            // every call takes.
            string cate = t + "cate", s = BaseTests.Login(c, c);
            Assert.Equal("操作成功", api.CateInsert(Db, Cate(cate, c, "一楼", 0), s).msg);
            // Reads back the id of the top category 一楼 by company, because CateInsert reports only
            // a message here.
            int top = Convert.ToInt32(Scalar("select " + cate + "_id from db_" + cate + " where " + cate + "_company=@p0", c));
            Assert.Equal(0, api.CateInsert(Db, Cate(cate, c, "东区", top), s).code);
            Assert.Equal(0, api.CateInsert(Db, Cate(cate, c, "二楼", 0), s).code);
            var cates = api.CateSelect(Db, new Dictionary<string, object> { { cate + "_company", c }, { cate + "_store", c } }, "order by " + cate + "_id", s).list;
            // Each row comes back joined with its store's name, which is 测试门店 for all three.
            Assert.Equal(new[] { "一楼/测试门店", "东区/测试门店", "二楼/测试门店" }, cates.Select(r => r[cate + "_name"] + "/" + r["store_name"]));
            // Ordered by id, the rows are 一楼, 东区 and 二楼, so index 1 is the child and index 2 is
            // the second top category.
            int sub = Convert.ToInt32(cates[1][cate + "_id"]), second = Convert.ToInt32(cates[2][cate + "_id"]);
            Assert.Equal(0, api.CateUpdate(Db, new Dictionary<string, object> { { cate + "_id", sub }, { cate + "_name", "东区A" } }, s).code);
            Assert.Equal(0, api.CateUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { cate + "_id", second }, { cate + "_order", 2 } } }, s).code);
            Assert.Equal("东区A", api.CateOne(Db, sub, s).data[cate + "_name"]);

            // Builds the catepath as ",cate1,cate2," or as ",cate1," when cate2 is 0; for example,
            // top 7 and sub 8 give ",7,8,". The new item's id comes back in attr.
            Func<string, int, int, ReturnModel> insert = (name, cate1, cate2) => api.Insert(Db, new Dictionary<string, object> {
                { t + "_company", c }, { t + "_store", c }, { t + "_name", name }, { t + "_cate1", cate1 }, { t + "_cate2", cate2 }, { t + "_catepath", "," + cate1 + "," + (cate2 > 0 ? cate2 + "," : "") } }, s);
            int a = Convert.ToInt32(insert("茅台", top, sub).attr), b = Convert.ToInt32(insert("五粮液", top, 0).attr), other = Convert.ToInt32(insert("拉菲", second, 0).attr);
            // The name clashes even under a different category, so item names must be unique
            // within the store, not within a category.
            Assert.Equal("名称重复", insert("茅台", second, 0).msg);
            // Filtering on _cate with top matches the two items whose first level is top; 拉菲 sits
            // under 二楼 and is left out.
            PageModel page = api.Page(Db, 1, 10, new Dictionary<string, object> { { t + "_company", c }, { t + "_store", c }, { t + "_cate", top } }, "order by " + t + "_id", s);
            Assert.Equal(2, page.count);
            // name2 is empty for 五粮液 because its cate2 is 0.
            Assert.Equal(new[] { "茅台/一楼/东区A", "五粮液/一楼/" }, page.list.Select(r => r[t + "_name"] + "/" + r[cate + "_name1"] + "/" + r[cate + "_name2"]));
            // MT is not part of any name yet finds only 茅台, so the nameorpinyin search also
            // matches a pinyin form of the name.
            Assert.Equal(new[] { "茅台" }, api.Select(Db, new Dictionary<string, object> { { t + "_company", c }, { "keyword", "MT" }, { "keyfield", "nameorpinyin" } }, "order by " + t + "_id", s).list.Select(r => r[t + "_name"].ToString()));
            // Renaming b to 茅台 clashes with a in the same store.
            Assert.Equal("名称重复", api.Update(Db, new Dictionary<string, object> { { t + "_id", b }, { t + "_store", c }, { t + "_name", "茅台" } }, s).msg);
            Assert.Equal(0, api.Update(Db, new Dictionary<string, object> { { t + "_id", b }, { t + "_store", c }, { t + "_name", "五粮液1618" } }, s).code);
            Assert.Equal(0, api.Updates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { t + "_id", a }, { t + "_order", 3 } } }, s).code);
            Assert.Equal("五粮液1618", api.One(Db, b).data[t + "_name"]);

            // Deleting the top category also removes its child 东区A, leaving only 二楼.
            Assert.Equal(0, api.CateDelete(Db, top.ToString(), s).code);
            Assert.Equal(new[] { "二楼" }, api.CateSelect(Db, new Dictionary<string, object> { { cate + "_company", c } }, "order by " + cate + "_id", s).list.Select(r => r[cate + "_name"].ToString()));
            // a was under top and sub, and b under top only; after the delete both rows show 0 for
            // cate1 and cate2, while a keeps order 3 from Updates, so the maxima read "0/0/3".
            Assert.Equal("0/0/3", Scalar("select concat(max(" + t + "_cate1),'/',max(" + t + "_cate2),'/',max(" + t + "_order)) from db_" + t + " where " + t + "_id in (@p0,@p1)", a, b));
            Assert.Equal(0, api.Delete(Db, other, s).code);
            Assert.Equal(0, api.Deletes(Db, new List<object> { a, b }, s).code);
            // Deleting other singly and a and b together leaves no items for the company.
            Assert.Equal("0", Scalar("select count(*) from db_" + t + " where " + t + "_company=@p0", c));
        }
    

        /// <summary>存酒、再存两笔、取酒 (存酒记录的已取数与取酒记录的剩余随之动; 取多于剩余被拒), 撤销, 分页合计; 存取酒短信经 003_SMS 到服务商替身</summary>
        [Fact]
        public void StockInAndOut_Cancel_Sms()
        {
            const int c = 1712;
            string s = BaseTests.Login(c, c);
            // The store starts with 10 SMS credits, and the two templates m1 (deposit) and m2
            // (withdrawal) use #...# placeholders that the BLL fills in.
            DBHelper.DBNList[Db].ExecuteNonQuery("update db_store set store_sign=N'酒窖',store_smsnumbe=10,store_tel='0571-1234',store_wupinmsg1=@m1,store_wupinmsg2=@m2 where store_id=@c;" +
                "insert into db_member(member_company,member_store,member_name,member_code,member_sex) values(@c,@c,N'张三','13800138000',N'先生')",
                DBHelper.CreateParameter("c", c), DBHelper.CreateParameter("m1", "#某先生/女士#您好，您在#门店名称#存入#酒品名称##存入数量#瓶，剩余#库存剩余#瓶"), DBHelper.CreateParameter("m2", "#姓名#您好，您取出#酒品名称##取出数量#瓶，经手人#操作员#,剩#库存剩余#"));
            string member = Scalar("select member_id from db_member where member_company=@p0", c), login = Scalar("select login_id from db_login where login_sessionid=@p0", s);
            string wine = WupinBLL.WupinInsert(Db, new Dictionary<string, object> { { "wupin_company", c }, { "wupin_store", c }, { "wupin_name", "茅台" } }, none, s).attr;
            string house = WupinBLL.HouseInsert(Db, new Dictionary<string, object> { { "house_company", c }, { "house_store", c }, { "house_name", "一号酒柜" } }, none, s).attr;
            Func<string, decimal, Dictionary<string, object>> order = (type, number) => new Dictionary<string, object> { { "wupinorder_company", c }, { "wupinorder_store", c }, { "wupinorder_member", member },
                { "wupinorder_login", login }, { "wupinorder_type", type }, { type == "1" ? "wupinorder_numberinto" : "wupinorder_numberout", number }, { "wupinorder_wupin", wine }, { "wupinorder_house", house } };
            var accounts = new Dictionary<string, string> { { "YOUR_USERNAME_2", "YOUR_PASSWORD_2" } };
            using (var server = new SmsServer(ConfigurationManager.AppSettings["SmsZthyHost"] + "/", accounts))
            {
                var first = order("1", 10);
                first["wupinorder_areaname"] = "包厢一";
                // The argument 1 sends a deposit SMS; the message is built from m1 with the
                // member's name and sex, the store name, the wine, the amount and the remainder,
                // and is prefixed by the store sign in brackets.
                ReturnModel into = WupinBLL.WupinOrderInto(Db, first, 1, s);
                Assert.Equal("茅台/一号酒柜/张三/10", into.data["wupin_name"] + "/" + into.data["house_name"] + "/" + into.data["member_name"] + "/" + Convert.ToDecimal(into.data["wupinorder_stock"]).ToString("G0"));
                string in1 = into.data["wupinorder_id"].ToString();
                Assert.Equal("【酒窖】张三先生您好，您在测试门店存入茅台10瓶，剩余10瓶", Assert.Single(server.Received).Content);
                // With the argument 0 no SMS goes out; each deposit's stock equals its own amount,
                // 6 and 3.
                ReturnModel more = WupinBLL.WupinOrderInto2(Db, new List<Dictionary<string, object>> { order("1", 6), order("1", 3) }, 0, s);
                Assert.Equal(new[] { "6", "3" }, more.list.Select(r => Convert.ToDecimal(r["wupinorder_stock"]).ToString("G0")));

                // 取酒 4: 存酒记录已取 4, 取酒记录剩余 6; 再取 7 超出剩余
                var take = order("2", 4);
                take["wupinorder_idinto"] = in1;
                ReturnModel out1 = WupinBLL.WupinOrderOut(Db, new List<Dictionary<string, object>> { take }, 1, s);
                // Taking 4 from the 10-bottle deposit leaves 6, which is reported in numberjie on
                // the withdrawal row.
                Assert.Equal("茅台/6", out1.list[0]["wupin_name"] + "/" + Convert.ToDecimal(out1.list[0]["wupinorder_numberjie"]).ToString("G0"));
                Assert.Equal("4", Convert.ToDecimal(Scalar("select wupinorder_numberback from db_wupinorder where wupinorder_id=@p0", in1)).ToString("G0"));
                // The m2 operator placeholder becomes the name of the logged-in user, 管理员.
                Assert.Equal("【酒窖】张三您好，您取出茅台4瓶，经手人管理员,剩6", server.Received[1].Content);
                var tooMany = order("2", 7);
                tooMany["wupinorder_idinto"] = in1;
                // 7 exceeds the remaining 6, so the call is refused and no message is sent.
                Assert.Equal("库存不足", WupinBLL.WupinOrderOut(Db, new List<Dictionary<string, object>> { tooMany }, 1, s).msg);
                // 10 credits minus the two messages sent gives 8.
                Assert.Equal("8", Scalar("select store_smsnumbe from db_store where store_id=@p0", c));
                // Each message the server received matches, in order, a db_sms row with statu 1.
                Assert.Equal(server.Received.Select(m => m.Content), DALHelp.Selects(Db, "select sms_msg from db_sms where sms_store=@p0 and sms_statu=1 order by sms_id", DBHelper.CreateParameter("p0", c)).Select(r => r["sms_msg"].ToString()));

                PageModel page = WupinBLL.WupinOrderPage(Db, 1, 10, new Dictionary<string, object> { { "wupinorder_company", c } }, "order by wupinorder_id", s);
                Assert.Equal(4, page.count);
                // Totals: deposits 10+6+3=19, taken 4, recorded back 4, and stock 15, which is 19
                // deposited minus 4 taken.
                Assert.Equal("19/4/4/15", page.data["wupinorder_numberinto"] + "/" + page.data["wupinorder_numberout"] + "/" + page.data["wupinorder_numberback"] + "/" + page.data["wupinorder_stock"]);
                // The stock filter leaves 3 of the 4 records.
                Assert.Equal(3, WupinBLL.WupinOrderPage(Db, 1, 10, new Dictionary<string, object> { { "wupinorder_company", c }, { "wupinorder_stock", 1 } }, "", s).count);

                // 撤销: 有取酒的存酒先不能撤; 撤取酒退回已取数; 已撤的不能再撤
                string outId = out1.list[0]["wupinorder_id"].ToString();
                // A deposit that has withdrawals against it cannot be cancelled until those
                // withdrawals are cancelled.
                Assert.Equal("当前记录不允许撤销，请先撤销取酒记录", WupinBLL.WupinOrderCancel(Db, in1, s).msg);
                Assert.Equal(0, WupinBLL.WupinOrderCancel(Db, outId, s).code);
                // Cancelling the withdrawal sets the deposit's numberback back to 0, and then the
                // deposit itself can be cancelled.
                Assert.Equal("0", Convert.ToDecimal(Scalar("select wupinorder_numberback from db_wupinorder where wupinorder_id=@p0", in1)).ToString("G0"));
                Assert.Equal("当前状态不允许撤销", WupinBLL.WupinOrderCancel(Db, outId, s).msg);
                Assert.Equal(0, WupinBLL.WupinOrderCancel(Db, in1, s).code);
                // In id order these are in1, the two later deposits and the withdrawal; the two
                // cancelled rows show 2 and the untouched ones show 1.
                Assert.Equal(new[] { "2", "1", "1", "2" }, WupinBLL.WupinOrderSelect(Db, new Dictionary<string, object> { { "wupinorder_company", c } }, "order by wupinorder_id", s).list.Select(r => r["wupinorder_statu"].ToString()));

                // Fills a template for the 6-bottle deposit, returning the text in msg and the
                // store sign in attr.
                ReturnModel text = WupinBLL.GetWupinSms(Db, c.ToString(), c.ToString(), "#门店电话# #仓库名称# #酒品名称# 剩#库存剩余#", more.list[0]["wupinorder_id"].ToString());
                Assert.Equal("0571-1234 一号酒柜 茅台 剩6/酒窖", text.msg + "/" + text.attr);
                // GetWupinSms only builds the text, so the server still holds just the two earlier
                // messages.
                Assert.Equal(2, server.Received.Count);
            }
        }
    }
}
