/*
 * Integration tests that drive BaseBLL's insert, page, select, fetch, update, batch-update and
 * delete calls against the shared business database from BllDb. They check results both through
 * the returned models (msg, code, attr, data, list, count) and by querying tables directly. Each
 * test first calls Login to insert its own company, store and login row under a company number of
 * its own, then passes the returned session id to every BLL call that takes one. The helpers Rows,
 * Scalar and Id bind their extra arguments by position as @p0, @p1 and so on. Later steps in a
 * test use ids produced by earlier ones, so steps must stay in order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BLL;
using CyriFen;
using Xunit;

namespace Tests
{
    /// <summary>基础资料 (BaseBLL): 桌台与区域, 商品与分类, 制作方法/支付方式/备注, 员工/部门/用餐类型/宴会流程; 公司/门店号 1700-1749</summary>
    public class BaseTests
    {
        /// <summary>
        /// Reading BllDb.Index builds the databases on first access, so every helper and test here
        /// shares one database and the first caller pays the setup cost.
        /// </summary>
        private static int Db => BllDb.Index;

        /// <summary>公司 company 与其门店 store (在期内、已启用、已审核) 及其登录 (db_login 行), 返回 sessionid</summary>
        internal static string Login(int company, int store)
        {
            // A new GUID in 32-hex "N" form on each call keeps session ids distinct across tests
            // sharing the database.
            string sessionid = Guid.NewGuid().ToString("N");
            // The store is enabled, checked and ends one year after now, so it is within its
            // period; every test here passes the same number for company and store.
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_company(company_id,company_name,company_isok,company_sign) values(@c,N'测试公司',1,N'公司签名');" +
                "insert into db_store(store_id,store_company,store_name,store_isok,store_ischeck,store_enddate) values(@st,@c,N'测试门店',1,1,@end)",
                DBHelper.CreateParameter("c", company), DBHelper.CreateParameter("st", store), DBHelper.CreateParameter("end", DateTime.Now.AddYears(1)));
            // The login code is "u" plus the company number, e.g. u1701, so each test's login row
            // differs; login_store1 ties the login to the store just inserted.
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_login(login_sessionid,login_company,login_code,login_name,login_isok,login_store1) values(@s,@c,@code,N'管理员',1,@st)",
                DBHelper.CreateParameter("s", sessionid), DBHelper.CreateParameter("c", company), DBHelper.CreateParameter("code", "u" + company), DBHelper.CreateParameter("st", store));
            return sessionid;
        }

        private static List<Dictionary<string, object>> Rows(string sql, params object[] args) =>
            DALHelp.Selects(Db, sql, args.Select((a, i) => DBHelper.CreateParameter("p" + i, a)).ToArray());

        internal static string Scalar(string sql, params object[] args) =>
            DBHelper.DBNList[Db].ExecuteScalar(sql, args.Select((a, i) => DBHelper.CreateParameter("p" + i, a)).ToArray());

        /// <summary>
        /// Builds the select by concatenating table, key and where, so only values go through
        /// parameters; the scalar text is then converted to an int.
        /// </summary>
        private static int Id(string table, string key, string where, params object[] args) =>
            Convert.ToInt32(Scalar("select " + key + " from " + table + " where " + where, args));

        [Fact]
        public void Areas_AndTheirCates_LinkedAreasKeptBothWays()
        {
            // 1701 is this test's own company and store number, keeping its rows apart from other
            // tests in the shared database.
            const int c = 1701;
            string s = Login(c, c);
            // Success shows as msg "操作成功" here and as code 0 in the next insert; later calls check
            // only the code.
            Assert.Equal("操作成功", BaseBLL.AreaCateInsert(Db, new Dictionary<string, object> { { "areacate_company", c }, { "areacate_store", c }, { "areacate_name", "大厅" }, { "areacate_order", 1 }, { "areacate_isok", 1 }, { "areacate_showarea", 0 } }, s).msg);
            Assert.Equal(0, BaseBLL.AreaCateInsert(Db, new Dictionary<string, object> { { "areacate_company", c }, { "areacate_store", c }, { "areacate_name", "包厢" }, { "areacate_order", 2 }, { "areacate_isok", 1 }, { "areacate_showarea", 0 } }, s).code);
            // Category ids are read back by name because AreaCateInsert's result is used only for
            // its status.
            int hall = Id("db_areacate", "areacate_id", "areacate_company=@p0 and areacate_name=@p1", c, "大厅");
            int room = Id("db_areacate", "areacate_id", "areacate_company=@p0 and areacate_name=@p1", c, "包厢");
            // Page 1 of 10 ordered by areacate_order puts 大厅 (order 1) before 包厢 (order 2); count
            // is the total matching rows.
            PageModel cates = BaseBLL.AreaCatePage(Db, 1, 10, new Dictionary<string, object> { { "areacate_company", c } }, "order by areacate_order", s);
            Assert.Equal(2, cates.count);
            Assert.Equal(new[] { "大厅", "包厢" }, cates.list.Select(r => r["areacate_name"].ToString()));
            Assert.Equal("包厢", BaseBLL.AreaCateOne(Db, room, s).data["areacate_name"]);
            // An update dictionary holds only the id and the fields to change; here 包厢 becomes 雅间.
            Assert.Equal(0, BaseBLL.AreaCateUpdate(Db, new Dictionary<string, object> { { "areacate_id", room }, { "areacate_name", "雅间" } }, s).code);
            // The batch update moves 大厅 to order 9 while 雅间 keeps order 2, so the descending sort
            // below lists 大厅 first.
            Assert.Equal(0, BaseBLL.AreaCateUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "areacate_id", hall }, { "areacate_order", 9 } } }, s).code);
            Assert.Equal(new[] { "大厅", "雅间" }, BaseBLL.AreaCateSelect(Db, new Dictionary<string, object> { { "areacate_company", c } }, "order by areacate_order desc", s).list.Select(r => r["areacate_name"].ToString()));

            // 大厅两张桌 (addnumber), 雅间一个整厅; 第二个整厅被拒
            Assert.Equal(0, BaseBLL.AreaInsert(Db, new Dictionary<string, object> { { "area_company", c }, { "area_store", c }, { "area_cate", hall }, { "area_name", "A1" }, { "area_isok", 1 }, { "addnumber", 2 } }, s).code);
            // area_iscate 1 marks a whole-room area for the category; the next insert tries a
            // second one in the same category.
            Assert.Equal(0, BaseBLL.AreaInsert(Db, new Dictionary<string, object> { { "area_company", c }, { "area_store", c }, { "area_cate", room }, { "area_name", "整厅" }, { "area_isok", 1 }, { "area_iscate", 1 } }, s).code);
            // The second whole-room area in 雅间 is refused and the reason comes back in msg.
            Assert.Equal("区域整厅已经存在", BaseBLL.AreaInsert(Db, new Dictionary<string, object> { { "area_company", c }, { "area_store", c }, { "area_cate", room }, { "area_name", "整厅2" }, { "area_iscate", 1 } }, s).msg);
            // addnumber 2 on the first insert produced two rows both named A1; ordering by area_id
            // makes a1[0] the first of them.
            int[] a1 = Rows("select area_id from db_area where area_company=@p0 and area_name='A1' order by area_id", c).Select(r => Convert.ToInt32(r["area_id"])).ToArray();
            Assert.Equal(2, a1.Length);
            // 联台: V 连着第一张 A1, 第一张 A1 的 area_areas2 记下 V
            Assert.Equal(0, BaseBLL.AreaInsert(Db, new Dictionary<string, object> { { "area_company", c }, { "area_store", c }, { "area_cate", hall }, { "area_name", "V" }, { "area_isok", 1 }, { "area_order", 5 }, { "area_areas", a1[0].ToString() } }, s).code);
            int v = Id("db_area", "area_id", "area_company=@p0 and area_name='V'", c);
            Assert.Equal(v.ToString(), Scalar("select area_areas2 from db_area where area_id=@p0", a1[0]));

            // Within 大厅, descending area_order then id gives V (order 5) ahead of the two A1 rows.
            PageModel areas = BaseBLL.AreaPage(Db, 1, 10, new Dictionary<string, object> { { "area_company", c }, { "area_cate", hall } }, "order by area_order desc,area_id", s);
            Assert.Equal(3, areas.count);
            Assert.Equal(new[] { "V", "A1", "A1" }, areas.list.Select(r => r["area_name"].ToString()));
            // Page rows come back joined: for V, area_areastr names its linked area (A1),
            // areacate_name its category, and area_company the company.
            Assert.Equal(new object[] { "A1", "大厅", c.ToString() }, new[] { areas.list[0]["area_areastr"], areas.list[0]["areacate_name"], areas.list[0]["area_company"].ToString() });
            Assert.Equal(2, BaseBLL.AreaSelect(Db, new Dictionary<string, object> { { "area_company", c }, { "area_areas2", v } }, "order by area_id", s).list.Count(r => r["area_name"].ToString() == "A1"));
            Assert.Equal("V", BaseBLL.AreaOne(Db, v, s).data["area_name"]);

            // 改联台到第二张 A1: 第一张不再记 V, 第二张记下
            Assert.Equal(0, BaseBLL.AreaUpdate(Db, new Dictionary<string, object> { { "area_id", v }, { "area_name", "V1" }, { "area_iscate", 0 }, { "area_cate", hall }, { "area_areas", a1[1].ToString() } }, s).code);
            // Reads area_areas2 for each A1 in a1 order: the first is now empty, the second holds
            // V's id.
            Assert.Equal(new[] { "", v.ToString() }, a1.Select(a => Scalar("select area_areas2 from db_area where area_id=@p0", a)));
            // The batch sets area_seat 4 on both A1 rows; a minimum of 4 over them shows each row
            // was changed.
            Assert.Equal(0, BaseBLL.AreaUpdates(Db, a1.Select(a => new Dictionary<string, object> { { "area_id", a }, { "area_seat", 4 } }).ToList(), s).code);
            Assert.Equal("4", Scalar("select min(area_seat) from db_area where area_name='A1' and area_company=@p0", c));

            // A category that still has areas refuses deletion, so its areas are deleted first
            // below.
            Assert.Equal("该分类还存在桌台，无法删除", BaseBLL.AreaCateDelete(Db, hall.ToString(), s).msg);
            // Deleting V also clears its id from a1[1]'s area_areas2, checked on the next line.
            Assert.Equal(0, BaseBLL.AreaDelete(Db, v.ToString(), s).code);
            Assert.Equal("", Scalar("select area_areas2 from db_area where area_id=@p0", a1[1]));
            foreach (int a in a1)
            {
                Assert.Equal(0, BaseBLL.AreaDelete(Db, a.ToString(), s).code);
            }
            // With all its areas gone, 大厅 now deletes, leaving only 雅间.
            Assert.Equal(0, BaseBLL.AreaCateDelete(Db, hall.ToString(), s).code);
            Assert.Equal(new[] { "雅间" }, BaseBLL.AreaCateSelect(Db, new Dictionary<string, object> { { "areacate_company", c } }, "order by areacate_id", s).list.Select(r => r["areacate_name"].ToString()));
            // Category deletion writes a db_rizi log row whose memo names the deleted category.
            Assert.Contains("删除桌台区域 大厅", Rows("select rizi_memo from db_rizi where rizi_company=@p0", c).Select(r => r["rizi_memo"].ToString()));
        }
    

        [Fact]
        public void Goods_AndCates_Items_KdsCounter_Deletes()
        {
            // 1702 is this test's own company and store number.
            const int c = 1702;
            string s = Login(c, c);
            // 分类: 热菜 (一级) 下 小炒 (二级)
            Assert.Equal(0, BaseBLL.GoodsCateInsert(Db, new Dictionary<string, object> { { "goodscate_company", c }, { "goodscate_store", c }, { "goodscate_name", "热菜" }, { "goodscate_parent", 0 }, { "goodscate_path", "," }, { "goodscate_depth", 1 }, { "goodscate_isok", 1 } }, s).code);
            int hot = Id("db_goodscate", "goodscate_id", "goodscate_company=@p0 and goodscate_name='热菜'", c);
            Assert.Equal(0, BaseBLL.GoodsCateInsert(Db, new Dictionary<string, object> { { "goodscate_company", c }, { "goodscate_store", c }, { "goodscate_name", "小炒" }, { "goodscate_parent", hot }, { "goodscate_path", "," + hot + "," }, { "goodscate_depth", 2 }, { "goodscate_isok", 1 } }, s).code);
            int stir = Id("db_goodscate", "goodscate_id", "goodscate_company=@p0 and goodscate_name='小炒'", c);
            // Renames 小炒 to 炒菜; later page results show the new name.
            Assert.Equal(0, BaseBLL.GoodsCateUpdate(Db, new Dictionary<string, object> { { "goodscate_id", stir }, { "goodscate_name", "炒菜" } }, s).code);
            Assert.Equal("炒菜", BaseBLL.GoodsCateOne(Db, stir, s).data["goodscate_name"]);

            // 菜: 两道在 热菜/炒菜 下, 两道凭分类名 "凉菜" (首道新建一二级分类, 次道沿用)
            Func<Dictionary<string, object>, int> insert = info =>
            {
                info["goods_company"] = c;
                info["goods_store"] = c;
                ReturnModel r = BaseBLL.GoodsInsert(Db, info, new List<Dictionary<string, object>>(), s);
                Assert.Equal("操作成功", r.msg);
                return Convert.ToInt32(r.attr);
            };
            int g1 = insert(new Dictionary<string, object> { { "goods_type", 1 }, { "goods_name", "宫保鸡丁" }, { "goods_cate1", hot }, { "goods_cate2", stir }, { "goods_price", 28 } });
            int g2 = insert(new Dictionary<string, object> { { "goods_type", 1 }, { "goods_name", "鱼香肉丝" }, { "goods_cate1", hot }, { "goods_cate2", stir }, { "goods_price", 22 } });
            // These two goods give only catename 凉菜 instead of category ids; the checks below show
            // both end up with the same category pair.
            int g3 = insert(new Dictionary<string, object> { { "goods_type", 1 }, { "goods_name", "拍黄瓜" }, { "catename", "凉菜" } });
            int g4 = insert(new Dictionary<string, object> { { "goods_type", 1 }, { "goods_name", "凉拌木耳" }, { "catename", "凉菜" } });
            // Builds "cate1/cate2/parent of cate2" per goods, for example x/y/x, in goods id
            // order.
            var cold = Rows("select goods_cate1,goods_cate2,goodscate_parent from db_goods left join db_goodscate on goodscate_id=goods_cate2 where goods_id in (@p0,@p1) order by goods_id", g3, g4)
                .Select(r => r["goods_cate1"] + "/" + r["goods_cate2"] + "/" + r["goodscate_parent"]).ToArray();
            // Both 凉菜 goods carry identical cate1, cate2 and parent, so the second insert reused
            // the categories made for the first.
            Assert.Equal(cold[0], cold[1]);
            // The parent of cate2 equals cate1, so the pair is a top category and its child.
            Assert.Equal(cold[0].Split('/')[0], cold[0].Split('/')[2]);
            Assert.Equal(new[] { "炒菜", "凉菜" }, BaseBLL.GoodsCateSelect(Db, new Dictionary<string, object> { { "goodscate_company", c }, { "goodscate_istop", 1 } }, "order by goodscate_id", s).list.Select(r => r["goodscate_name"].ToString()));
            // 分类排序, 连同其下菜品
            Assert.Equal(0, BaseBLL.GoodsCateUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "goodscate_id", hot }, { "goodscate_order", 5 } } },
                new List<Dictionary<string, object>> { new Dictionary<string, object> { { "goods_cate1", hot }, { "goods_order", 3 } } }, new List<Dictionary<string, object>>(), s).code);
            // Joins category order with the min and max goods order in 热菜; "5/3/3" means the
            // category moved to 5 and all its goods to 3.
            Assert.Equal("5/3/3", Scalar("select concat(goodscate_order,'/',min(goods_order),'/',max(goods_order)) from db_goods join db_goodscate on goodscate_id=goods_cate1 where goods_cate1=@p0 group by goodscate_order", hot));

            // 出品档口: 宫保鸡丁归 "热菜档" (批量修改中带 flag 的行只改档口)
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_kds(kds_company,kds_store,kds_name,kds_isok,kds_goodstype) values(@p0,@p0,N'热菜档',1,1)", DBHelper.CreateParameter("p0", c));
            int kds = Id("db_kds", "kds_id", "kds_company=@p0", c);
            // Two rows for the same goods: the plain row sets goods_order 9, while the row
            // carrying flag 1 only assigns the station listed in kdsstr1.
            Assert.Equal(0, BaseBLL.GoodsUpdates(Db, new List<Dictionary<string, object>> {
                new Dictionary<string, object> { { "goods_id", g1 }, { "goods_order", 9 } }, new Dictionary<string, object> { { "goods_id", g1 }, { "kdsstr1", kds.ToString() }, { "flag", 1 } } }, s).code);
            Assert.Equal(0, BaseBLL.GoodsUpdate(Db, new Dictionary<string, object> { { "goods_id", g2 }, { "goods_name", "鱼香茄子" } }, new List<Dictionary<string, object>>(), s).code);
            // Descending goods_order puts 宫保鸡丁 (order 9) first; kdsstr1 returns station names,
            // empty for the renamed 鱼香茄子, with both category names joined in.
            PageModel page = BaseBLL.GoodsPage(Db, 1, 10, new Dictionary<string, object> { { "goods_company", c }, { "goods_type", 1 }, { "goods_cate2", stir } }, "order by goods_order desc", s);
            Assert.Equal(2, page.count);
            Assert.Equal(new[] { "宫保鸡丁/热菜档/热菜/炒菜", "鱼香茄子//热菜/炒菜" }, page.list.Select(r => r["goods_name"] + "/" + r["kdsstr1"] + "/" + r["goodscate_name1"] + "/" + r["goodscate_name2"]));
            // Filtering by kds_id returns only goods assigned to that station.
            Assert.Equal(new[] { "宫保鸡丁" }, BaseBLL.GoodsSelect(Db, new Dictionary<string, object> { { "goods_company", c }, { "goods_type", 1 }, { "kds_id", kds } }, "order by goods_id", s).list.Select(r => r["goods_name"].ToString()));

            // 规格: 宫保鸡丁的大份
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_goodsitem(goodsitem_goods,goodsitem_name,goodsitem_price,goodsitem_pricey) values(@p0,N'大份',38,40)", DBHelper.CreateParameter("p0", g1));
            // g1 has exactly one item; its id feeds GoodsForItem below.
            var item = Assert.Single(BaseBLL.GoodsItemSelect(Db, g1, "0").list);
            // GoodsOneForItemNew reports the goods' own price 28, not the item's 38.
            Assert.Equal(28m, Convert.ToDecimal(BaseBLL.GoodsOneForItemNew(Db, g1, "0").data["goods_price"]));
            // Request rows resolve in order: g1 with an item id returns the item price 38 and
            // goods name, g2 without an item id returns an empty dictionary.
            var items = BaseBLL.GoodsForItem(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "goods_id", g1 }, { "goodsitem_id", item["goodsitem_id"] } }, new Dictionary<string, object> { { "goods_id", g2 } } }, "0").list;
            Assert.Equal(38m, Convert.ToDecimal(items[0]["goodsitem_price"]));
            Assert.Equal("宫保鸡丁", items[0]["goods_name"]);
            Assert.Empty(items[1]);

            // 券商品 (goods_type 9) 带券: One 连券列出, Update 改旧券加新券
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_juan(juan_company,juan_name,juan_money) values(@p0,N'十元券',10);insert into db_juan(juan_company,juan_name,juan_money) values(@p0,N'五元券',5)", DBHelper.CreateParameter("p0", c));
            int[] juans = Rows("select juan_id from db_juan where juan_company=@p0 order by juan_id", c).Select(r => Convert.ToInt32(r["juan_id"])).ToArray();
            // goods_type 9 carries coupons: an acjuan row with id 0 is inserted and linked to the
            // new goods, whose id comes back in attr.
            ReturnModel ins = BaseBLL.GoodsInsert(Db, new Dictionary<string, object> { { "goods_company", c }, { "goods_store", c }, { "goods_type", 9 }, { "goods_name", "优惠套券" } },
                new List<Dictionary<string, object>> { new Dictionary<string, object> { { "acjuan_id", 0 }, { "acjuan_juan", juans[0] }, { "acjuan_company", c } } }, s);
            int g9 = Convert.ToInt32(ins.attr);
            // GoodsOne, called without a session, lists the linked coupon rows; exactly one exists
            // so far.
            int acjuan = Convert.ToInt32(Assert.Single(BaseBLL.GoodsOne(Db, g9).list)["acjuan_id"]);
            // In the coupon list an existing acjuan_id is updated (order 2) and id 0 is added as a
            // new link.
            Assert.Equal(0, BaseBLL.GoodsUpdate(Db, new Dictionary<string, object> { { "goods_id", g9 }, { "goods_name", "优惠套券" } }, new List<Dictionary<string, object>> {
                new Dictionary<string, object> { { "acjuan_id", acjuan }, { "acjuan_order", 2 } }, new Dictionary<string, object> { { "acjuan_id", 0 }, { "acjuan_juan", juans[1] } } }, s).code);
            // Both coupons are now linked, 十元券 listed first.
            Assert.Equal(new[] { "十元券", "五元券" }, BaseBLL.GoodsOne(Db, g9).list.Select(r => r["juan_name"].ToString()));
            // goods_storestr reads 所有门店 for this coupon goods.
            Assert.Equal("所有门店", Assert.Single(BaseBLL.GoodsPage(Db, 1, 10, new Dictionary<string, object> { { "goods_company", c }, { "goods_type", 9 } }, "", s).list)["goods_storestr"]);

            // 删除: 单个与批量只标记, Delete2/Deletes2 连档口与券彻底删除
            Assert.Equal(0, BaseBLL.GoodsDelete(Db, g2, s).code);
            Assert.Equal(0, BaseBLL.GoodsDeletes(Db, new List<object> { g3, g4 }, s).code);
            Assert.Equal("1/0/3", Scalar("select concat(min(goods_isdel),'/',max(goods_isok),'/',count(*)) from db_goods where goods_id in (@p0,@p1,@p2)", g2, g3, g4));
            // Delete2 and Deletes2 remove rows, together with g1's station links and g9's coupon
            // links, so all three counts are 0.
            Assert.Equal(0, BaseBLL.GoodsDelete2(Db, g1, s).code);
            Assert.Equal(0, BaseBLL.GoodsDeletes2(Db, new List<object> { g9 }, s).code);
            Assert.Equal("0/0/0", Scalar("select concat((select count(*) from db_goods where goods_id in (@p0,@p1)),'/',(select count(*) from db_kdsgoods where kdsgoods_goods=@p0),'/',(select count(*) from db_acjuan where acjuan_goods=@p1))", g1, g9));
            // An unknown session is refused with 请先登录2 before anything is deleted.
            Assert.Equal("请先登录2", BaseBLL.GoodsDelete(Db, g3, "no-such-session").msg);
            // 删分类连同其档口归属
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_kdsgoods(kdsgoods_company,kdsgoods_store,kdsgoods_kds,kdsgoods_goods,kdsgoods_type) values(@p0,@p0,@p1,@p2,2)",
                DBHelper.CreateParameter("p0", c), DBHelper.CreateParameter("p1", kds), DBHelper.CreateParameter("p2", stir));
            // Deleting the category removes its row and its type-2 station links, giving "0/0".
            Assert.Equal(0, BaseBLL.GoodsCateDelete(Db, stir.ToString(), s).code);
            Assert.Equal("0/0", Scalar("select concat((select count(*) from db_goodscate where goodscate_id=@p0),'/',(select count(*) from db_kdsgoods where kdsgoods_goods=@p0 and kdsgoods_type=2))", stir));
        }
    

        [Fact]
        public void Methods_Paytypes_Memos()
        {
            // 1703 is this test's own company and store number.
            const int c = 1703;
            string s = Login(c, c);
            // 制作方法
            foreach (var (name, order) in new[] { ("少辣", 1), ("加辣", 2) })
            {
                Assert.Equal("操作成功", BaseBLL.MethodInsert(Db, new Dictionary<string, object> { { "method_company", c }, { "method_store", c }, { "method_name", name }, { "method_order", order }, { "method_isok", 1 } }, s).msg);
            }
            // Descending method_order lists 加辣 before 少辣, each row joined with its store_name.
            PageModel methods = BaseBLL.MethodPage(Db, 1, 10, new Dictionary<string, object> { { "method_company", c } }, "order by method_order desc", s);
            Assert.Equal(2, methods.count);
            Assert.Equal(new[] { "加辣/测试门店", "少辣/测试门店" }, methods.list.Select(r => r["method_name"] + "/" + r["store_name"]));
            // list[1] is 少辣 (m1) and list[0] is 加辣 (m2), following the descending order above.
            int m1 = Convert.ToInt32(methods.list[1]["method_id"]), m2 = Convert.ToInt32(methods.list[0]["method_id"]);
            Assert.Equal("加辣", BaseBLL.MethodOne(Db, m2, s).data["method_name"]);
            Assert.Equal(0, BaseBLL.MethodUpdate(Db, new Dictionary<string, object> { { "method_id", m1 }, { "method_name", "微辣" } }, s).code);
            Assert.Equal(0, BaseBLL.MethodUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "method_id", m1 }, { "method_order", 5 } } }, s).code);
            Assert.Equal(0, BaseBLL.MethodDelete(Db, m2.ToString(), s).code);
            // keyword with keyfield matches method_name containing 辣; only 微辣 remains after 加辣 was
            // deleted, carrying its new order 5.
            Assert.Equal(new[] { "微辣/5" }, BaseBLL.MethodSelect(Db, new Dictionary<string, object> { { "method_company", c }, { "keyword", "辣" }, { "keyfield", "method_name" } }, "order by method_id", s).list.Select(r => r["method_name"] + "/" + r["method_order"]));

            // 支付方式 (公司 -1 的为通用)
            foreach (var (name, order) in new[] { ("现金", 1), ("挂账", 2) })
            {
                Assert.Equal(0, BaseBLL.PaytypeInsert(Db, new Dictionary<string, object> { { "paytype_company", c }, { "paytype_name", name }, { "paytype_order", order }, { "paytype_isok", 1 } }, s).code);
            }
            // Rows are filtered to this company, since the page can include shared rows;
            // paytype_isactive reads 1 for both new paytypes.
            var pays = BaseBLL.PaytypePage(Db, 1, 10, new Dictionary<string, object> { { "paytype_company", c } }, "order by paytype_order desc", s).list.Where(r => r["paytype_company"].ToString() == c.ToString()).ToList();
            Assert.Equal(new[] { "挂账/1", "现金/1" }, pays.Select(r => r["paytype_name"] + "/" + r["paytype_isactive"]));
            // pays[1] is 现金 (p1) and pays[0] is 挂账 (p2).
            int p1 = Convert.ToInt32(pays[1]["paytype_id"]), p2 = Convert.ToInt32(pays[0]["paytype_id"]);
            Assert.Equal(0, BaseBLL.PaytypeUpdate(Db, new Dictionary<string, object> { { "paytype_id", p2 }, { "paytype_name", "签单" } }, s).code);
            // Disabling 现金 through the batch update shows as paytype_isok 0 in the last check.
            Assert.Equal(0, BaseBLL.PaytypeUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "paytype_id", p1 }, { "paytype_isok", 0 } } }, s).code);
            Assert.Equal("签单", BaseBLL.PaytypeOne(Db, p2, s).data["paytype_name"]);
            Assert.Equal(0, BaseBLL.PaytypeDelete(Db, p2.ToString(), s).code);
            Assert.Equal(new[] { "现金/0" }, BaseBLL.PaytypeSelect(Db, new Dictionary<string, object> { { "paytype_company", c } }, "order by paytype_id", s).list
                .Where(r => r["paytype_company"].ToString() == c.ToString()).Select(r => r["paytype_name"] + "/" + r["paytype_isok"]));

            // 备注标签: 同类只一个默认; 未登录不能添加
            Assert.Equal("请先登录1", BaseBLL.MemostrInsert(Db, new Dictionary<string, object> { { "memostr_company", c }, { "memostr_name", "免葱" }, { "memostr_type", 1 } }, "").msg);
            foreach (string name in new[] { "不要葱", "少盐" })
            {
                // Both tags are inserted as default of type 1; afterwards only the later one, 少盐,
                // keeps memostr_moren 1.
                Assert.Equal(0, BaseBLL.MemostrInsert(Db, new Dictionary<string, object> { { "memostr_company", c }, { "memostr_store", c }, { "memostr_name", name }, { "memostr_type", 1 }, { "memostr_moren", 1 } }, s).code);
            }
            PageModel memos = BaseBLL.MemostrPage(Db, 1, 10, new Dictionary<string, object> { { "memostr_company", c }, { "memostr_store", c }, { "memostr_type", 1 } }, "order by memostr_id", s);
            Assert.Equal(new[] { "不要葱/0", "少盐/1" }, memos.list.Select(r => r["memostr_name"] + "/" + r["memostr_moren"]));
            int n1 = Convert.ToInt32(memos.list[0]["memostr_id"]), n2 = Convert.ToInt32(memos.list[1]["memostr_id"]);
            // Renaming 不要葱 and setting it as default moves the default back to it.
            Assert.Equal(0, BaseBLL.MemostrUpdate(Db, new Dictionary<string, object> { { "memostr_id", n1 }, { "memostr_name", "不要香菜" }, { "memostr_moren", 1 } }, s).code);
            // MemostrOne and MemostrSelect are called without a session.
            Assert.Equal("不要香菜", BaseBLL.MemostrOne(Db, n1).data["memostr_name"]);
            // Deleting 少盐 leaves the renamed tag as the only row, still default.
            Assert.Equal(0, BaseBLL.MemostrDelete(Db, n2, s).code);
            Assert.Equal(new[] { "不要香菜/1" }, BaseBLL.MemostrSelect(Db, new Dictionary<string, object> { { "memostr_company", c } }, "order by memostr_id").list.Select(r => r["memostr_name"] + "/" + r["memostr_moren"]));
        }
    

        [Fact]
        public void Staff_Departments_Types_Workflows()
        {
            // 1704 is this test's own company and store number.
            const int c = 1704;
            string s = Login(c, c);
            // 部门
            foreach (string name in new[] { "前厅", "后厨" })
            {
                Assert.Equal(0, BaseBLL.KeshiInsert(Db, new Dictionary<string, object> { { "keshi_company", c }, { "keshi_name", name } }, s).code);
            }
            PageModel keshis = BaseBLL.KeshiPage(Db, 1, 10, new Dictionary<string, object> { { "keshi_company", c } }, "order by keshi_id", s);
            Assert.Equal(2, keshis.count);
            int front = Convert.ToInt32(keshis.list[0]["keshi_id"]), kitchen = Convert.ToInt32(keshis.list[1]["keshi_id"]);
            Assert.Equal(0, BaseBLL.KeshiUpdate(Db, new Dictionary<string, object> { { "keshi_id", kitchen }, { "keshi_name", "厨房" } }, s).code);
            Assert.Equal("厨房", BaseBLL.KeshiOne(Db, kitchen, s).data["keshi_name"]);

            // 员工: 同店同名被拒 (添加与改名)
            Func<string, int, ReturnModel> person = (name, keshi) => BaseBLL.PersonInsert(Db, new Dictionary<string, object> { { "person_company", c }, { "person_store", c }, { "person_name", name }, { "person_code", "0" + keshi }, { "person_sex", "男" }, { "person_keshi", keshi }, { "person_type", 4 } }, s);
            Assert.Equal(0, person("张三", kitchen).code);
            Assert.Equal(0, person("李四", front).code);
            // A name already used in the same store is refused even in another department.
            Assert.Equal("姓名重复", person("张三", front).msg);
            PageModel persons = BaseBLL.PersonPage(Db, 1, 10, new Dictionary<string, object> { { "person_company", c }, { "person_store", c } }, "order by person_id", s);
            // person_pinyin is filled with the name's initials, and the department and store names
            // are joined in.
            Assert.Equal(new[] { "张三/ZS/厨房/测试门店", "李四/LS/前厅/测试门店" }, persons.list.Select(r => r["person_name"] + "/" + r["person_pinyin"] + "/" + r["keshi_name"] + "/" + r["store_name"]));
            int zhang = Convert.ToInt32(persons.list[0]["person_id"]), li = Convert.ToInt32(persons.list[1]["person_id"]);
            // Renaming to a name already used in the same store is refused as well.
            Assert.Equal("姓名重复", BaseBLL.PersonUpdate(Db, new Dictionary<string, object> { { "person_id", li }, { "person_store", c }, { "person_name", "张三" } }, s).msg);
            Assert.Equal(0, BaseBLL.PersonUpdate(Db, new Dictionary<string, object> { { "person_id", zhang }, { "person_store", c }, { "person_name", "张三丰" } }, s).code);
            Assert.Equal("张三丰", BaseBLL.PersonOne(Db, zhang, s).data["person_name"]);
            Assert.Equal(0, BaseBLL.PersonDelete(Db, li.ToString(), s).code);
            // Deleting the front department after its person: only the kitchen and its renamed
            // person remain below.
            Assert.Equal(0, BaseBLL.KeshiDelete(Db, front.ToString(), s).code);
            Assert.Equal(new[] { "张三丰" }, BaseBLL.PersonSelect(Db, new Dictionary<string, object> { { "person_company", c }, { "person_keshi", kitchen } }, "order by person_id", s).list.Select(r => r["person_name"].ToString()));
            Assert.Equal(new[] { "厨房" }, BaseBLL.KeshiSelect(Db, new Dictionary<string, object> { { "keshi_company", c } }, "order by keshi_id", s).list.Select(r => r["keshi_name"].ToString()));

            // 用餐类型: 只一个默认
            foreach (string name in new[] { "婚宴", "寿宴" })
            {
                // Both types are inserted as default; afterwards only the later one, 寿宴, keeps
                // leixin_moren 1.
                Assert.Equal(0, BaseBLL.LeixinInsert(Db, new Dictionary<string, object> { { "leixin_company", c }, { "leixin_name", name }, { "leixin_moren", 1 }, { "leixin_isok", 1 } }, s).code);
            }
            var leixins = BaseBLL.LeixinSelect(Db, new Dictionary<string, object> { { "leixin_company", c } }, "order by leixin_id", s).list;
            Assert.Equal(new[] { "婚宴/0", "寿宴/1" }, leixins.Select(r => r["leixin_name"] + "/" + r["leixin_moren"]));
            int l1 = Convert.ToInt32(leixins[0]["leixin_id"]), l2 = Convert.ToInt32(leixins[1]["leixin_id"]);
            // Setting the renamed 婚礼宴 as default clears it from l2, which then reads moren 0 and
            // the batch-set order 9.
            Assert.Equal(0, BaseBLL.LeixinUpdate(Db, new Dictionary<string, object> { { "leixin_id", l1 }, { "leixin_name", "婚礼宴" }, { "leixin_moren", 1 } }, s).code);
            Assert.Equal(0, BaseBLL.LeixinUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "leixin_id", l2 }, { "leixin_order", 9 } } }, s).code);
            Assert.Equal("0/9", BaseBLL.LeixinOne(Db, l2, s).data["leixin_moren"] + "/" + BaseBLL.LeixinOne(Db, l2, s).data["leixin_order"]);

            // 宴会流程: 一批新建 (两种用餐类型共用), 一条单建; 再一批改旧加新
            string both = "," + l1 + "," + l2 + ",";
            // Step builder; liucheng_id 0 means a new step in LiuchengInserts.
            Func<int, string, string, Dictionary<string, object>> step = (id, name, leixin) => new Dictionary<string, object> { { "liucheng_id", id }, { "liucheng_company", c }, { "liucheng_name", name }, { "liucheng_leixin", leixin }, { "liucheng_isok", 1 } };
            // An empty batch is refused with 没有数据.
            Assert.Equal("没有数据", BaseBLL.LiuchengInserts(Db, new List<Dictionary<string, object>>(), s).msg);
            Assert.Equal(0, BaseBLL.LiuchengInserts(Db, new List<Dictionary<string, object>> { step(0, "迎宾", both), step(0, "开席", both) }, s).code);
            // The single insert drops liucheng_id and sets type 2, while batch-made steps read
            // back type 1.
            var single = step(0, "敬酒", "," + l2 + ",");
            single.Remove("liucheng_id");
            single["liucheng_type"] = 2;
            Assert.Equal(0, BaseBLL.LiuchengInsert(Db, single, s).code);
            // Filtering by l2 finds all three steps since each type list includes it;
            // liucheng_leixinstr joins the type names with commas.
            PageModel steps = BaseBLL.LiuchengPage(Db, 1, 10, new Dictionary<string, object> { { "liucheng_company", c }, { "liucheng_leixin", l2 } }, "order by liucheng_id", s);
            Assert.Equal(new[] { "迎宾/1/婚礼宴,寿宴", "开席/1/婚礼宴,寿宴", "敬酒/2/寿宴" }, steps.list.Select(r => r["liucheng_name"] + "/" + r["liucheng_type"] + "/" + r["liucheng_leixinstr"]));
            int welcome = Convert.ToInt32(steps.list[0]["liucheng_id"]), open = Convert.ToInt32(steps.list[1]["liucheng_id"]);
            // In the batch an existing id updates that step and id 0 adds 送客.
            Assert.Equal(0, BaseBLL.LiuchengInserts(Db, new List<Dictionary<string, object>> { step(welcome, "迎宾入场", both), step(0, "送客", both) }, s).code);
            Assert.Equal(0, BaseBLL.LiuchengUpdate(Db, new Dictionary<string, object> { { "liucheng_id", open }, { "liucheng_name", "开席致辞" } }, s).code);
            Assert.Equal("开席致辞", BaseBLL.LiuchengOne(Db, open, s).data["liucheng_name"]);
            Assert.Equal(0, BaseBLL.LiuchengDelete(Db, open.ToString(), s).code);
            // Filtering by the combined list returns the renamed 迎宾入场 and the new 送客, after 开席致辞
            // was deleted.
            Assert.Equal(new[] { "迎宾入场", "送客" }, BaseBLL.LiuchengSelect(Db, new Dictionary<string, object> { { "liucheng_company", c }, { "liucheng_leixin", both } }, "order by liucheng_id", s).list.Select(r => r["liucheng_name"].ToString()));
            // Batch changes write a log memo naming the meal types involved.
            Assert.Contains("修改宴会流程 婚礼宴,寿宴", Rows("select rizi_memo from db_rizi where rizi_company=@p0", c).Select(r => r["rizi_memo"].ToString()));
            Assert.Equal(0, BaseBLL.LeixinDelete(Db, l1.ToString(), s).code);
            Assert.Equal(new[] { "寿宴" }, BaseBLL.LeixinSelect(Db, new Dictionary<string, object> { { "leixin_company", c } }, "order by leixin_id", s).list.Select(r => r["leixin_name"].ToString()));
        }
    }
}
