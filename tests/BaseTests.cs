using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BLL;
using CyriFen;
using Xunit;

namespace Tests
{
    /// <summary>基础资料 (BaseBLL): 桌台与区域, 商品与分类, 制作方法/支付方式/备注, 员工/部门/用餐类型/宴会流程; 公司/门店号 1700-1749</summary>
    public class BaseTests
    {
        private static int Db => BllDb.Index;

        /// <summary>公司 company 与其门店 store (在期内、已启用、已审核) 及其登录 (db_login 行), 返回 sessionid</summary>
        internal static string Login(int company, int store)
        {
            string sessionid = Guid.NewGuid().ToString("N");
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_company(company_id,company_name,company_isok,company_sign) values(@c,N'测试公司',1,N'公司签名');" +
                "insert into db_store(store_id,store_company,store_name,store_isok,store_ischeck,store_enddate) values(@st,@c,N'测试门店',1,1,@end)",
                DBHelper.CreateParameter("c", company), DBHelper.CreateParameter("st", store), DBHelper.CreateParameter("end", DateTime.Now.AddYears(1)));
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_login(login_sessionid,login_company,login_code,login_name,login_isok,login_store1) values(@s,@c,@code,N'管理员',1,@st)",
                DBHelper.CreateParameter("s", sessionid), DBHelper.CreateParameter("c", company), DBHelper.CreateParameter("code", "u" + company), DBHelper.CreateParameter("st", store));
            return sessionid;
        }

        private static List<Dictionary<string, object>> Rows(string sql, params object[] args) =>
            DALHelp.Selects(Db, sql, args.Select((a, i) => DBHelper.CreateParameter("p" + i, a)).ToArray());

        private static string Scalar(string sql, params object[] args) =>
            DBHelper.DBNList[Db].ExecuteScalar(sql, args.Select((a, i) => DBHelper.CreateParameter("p" + i, a)).ToArray());

        private static int Id(string table, string key, string where, params object[] args) =>
            Convert.ToInt32(Scalar("select " + key + " from " + table + " where " + where, args));

        [Fact]
        public void Areas_AndTheirCates_LinkedAreasKeptBothWays()
        {
            const int c = 1701;
            string s = Login(c, c);
            Assert.Equal("操作成功", BaseBLL.AreaCateInsert(Db, new Dictionary<string, object> { { "areacate_company", c }, { "areacate_store", c }, { "areacate_name", "大厅" }, { "areacate_order", 1 }, { "areacate_isok", 1 }, { "areacate_showarea", 0 } }, s).msg);
            Assert.Equal(0, BaseBLL.AreaCateInsert(Db, new Dictionary<string, object> { { "areacate_company", c }, { "areacate_store", c }, { "areacate_name", "包厢" }, { "areacate_order", 2 }, { "areacate_isok", 1 }, { "areacate_showarea", 0 } }, s).code);
            int hall = Id("db_areacate", "areacate_id", "areacate_company=@p0 and areacate_name=@p1", c, "大厅");
            int room = Id("db_areacate", "areacate_id", "areacate_company=@p0 and areacate_name=@p1", c, "包厢");
            PageModel cates = BaseBLL.AreaCatePage(Db, 1, 10, new Dictionary<string, object> { { "areacate_company", c } }, "order by areacate_order", s);
            Assert.Equal(2, cates.count);
            Assert.Equal(new[] { "大厅", "包厢" }, cates.list.Select(r => r["areacate_name"].ToString()));
            Assert.Equal("包厢", BaseBLL.AreaCateOne(Db, room, s).data["areacate_name"]);
            Assert.Equal(0, BaseBLL.AreaCateUpdate(Db, new Dictionary<string, object> { { "areacate_id", room }, { "areacate_name", "雅间" } }, s).code);
            Assert.Equal(0, BaseBLL.AreaCateUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "areacate_id", hall }, { "areacate_order", 9 } } }, s).code);
            Assert.Equal(new[] { "大厅", "雅间" }, BaseBLL.AreaCateSelect(Db, new Dictionary<string, object> { { "areacate_company", c } }, "order by areacate_order desc", s).list.Select(r => r["areacate_name"].ToString()));

            // 大厅两张桌 (addnumber), 雅间一个整厅; 第二个整厅被拒
            Assert.Equal(0, BaseBLL.AreaInsert(Db, new Dictionary<string, object> { { "area_company", c }, { "area_store", c }, { "area_cate", hall }, { "area_name", "A1" }, { "area_isok", 1 }, { "addnumber", 2 } }, s).code);
            Assert.Equal(0, BaseBLL.AreaInsert(Db, new Dictionary<string, object> { { "area_company", c }, { "area_store", c }, { "area_cate", room }, { "area_name", "整厅" }, { "area_isok", 1 }, { "area_iscate", 1 } }, s).code);
            Assert.Equal("区域整厅已经存在", BaseBLL.AreaInsert(Db, new Dictionary<string, object> { { "area_company", c }, { "area_store", c }, { "area_cate", room }, { "area_name", "整厅2" }, { "area_iscate", 1 } }, s).msg);
            int[] a1 = Rows("select area_id from db_area where area_company=@p0 and area_name='A1' order by area_id", c).Select(r => Convert.ToInt32(r["area_id"])).ToArray();
            Assert.Equal(2, a1.Length);
            // 联台: V 连着第一张 A1, 第一张 A1 的 area_areas2 记下 V
            Assert.Equal(0, BaseBLL.AreaInsert(Db, new Dictionary<string, object> { { "area_company", c }, { "area_store", c }, { "area_cate", hall }, { "area_name", "V" }, { "area_isok", 1 }, { "area_order", 5 }, { "area_areas", a1[0].ToString() } }, s).code);
            int v = Id("db_area", "area_id", "area_company=@p0 and area_name='V'", c);
            Assert.Equal(v.ToString(), Scalar("select area_areas2 from db_area where area_id=@p0", a1[0]));

            PageModel areas = BaseBLL.AreaPage(Db, 1, 10, new Dictionary<string, object> { { "area_company", c }, { "area_cate", hall } }, "order by area_order desc,area_id", s);
            Assert.Equal(3, areas.count);
            Assert.Equal(new[] { "V", "A1", "A1" }, areas.list.Select(r => r["area_name"].ToString()));
            Assert.Equal(new object[] { "A1", "大厅", c.ToString() }, new[] { areas.list[0]["area_areastr"], areas.list[0]["areacate_name"], areas.list[0]["area_company"].ToString() });
            Assert.Equal(2, BaseBLL.AreaSelect(Db, new Dictionary<string, object> { { "area_company", c }, { "area_areas2", v } }, "order by area_id", s).list.Count(r => r["area_name"].ToString() == "A1"));
            Assert.Equal("V", BaseBLL.AreaOne(Db, v, s).data["area_name"]);

            // 改联台到第二张 A1: 第一张不再记 V, 第二张记下
            Assert.Equal(0, BaseBLL.AreaUpdate(Db, new Dictionary<string, object> { { "area_id", v }, { "area_name", "V1" }, { "area_iscate", 0 }, { "area_cate", hall }, { "area_areas", a1[1].ToString() } }, s).code);
            Assert.Equal(new[] { "", v.ToString() }, a1.Select(a => Scalar("select area_areas2 from db_area where area_id=@p0", a)));
            Assert.Equal(0, BaseBLL.AreaUpdates(Db, a1.Select(a => new Dictionary<string, object> { { "area_id", a }, { "area_seat", 4 } }).ToList(), s).code);
            Assert.Equal("4", Scalar("select min(area_seat) from db_area where area_name='A1' and area_company=@p0", c));

            Assert.Equal("该分类还存在桌台，无法删除", BaseBLL.AreaCateDelete(Db, hall.ToString(), s).msg);
            Assert.Equal(0, BaseBLL.AreaDelete(Db, v.ToString(), s).code);
            Assert.Equal("", Scalar("select area_areas2 from db_area where area_id=@p0", a1[1]));
            foreach (int a in a1)
            {
                Assert.Equal(0, BaseBLL.AreaDelete(Db, a.ToString(), s).code);
            }
            Assert.Equal(0, BaseBLL.AreaCateDelete(Db, hall.ToString(), s).code);
            Assert.Equal(new[] { "雅间" }, BaseBLL.AreaCateSelect(Db, new Dictionary<string, object> { { "areacate_company", c } }, "order by areacate_id", s).list.Select(r => r["areacate_name"].ToString()));
            Assert.Contains("删除桌台区域 大厅", Rows("select rizi_memo from db_rizi where rizi_company=@p0", c).Select(r => r["rizi_memo"].ToString()));
        }
    

        [Fact]
        public void Goods_AndCates_Items_KdsCounter_Deletes()
        {
            const int c = 1702;
            string s = Login(c, c);
            // 分类: 热菜 (一级) 下 小炒 (二级)
            Assert.Equal(0, BaseBLL.GoodsCateInsert(Db, new Dictionary<string, object> { { "goodscate_company", c }, { "goodscate_store", c }, { "goodscate_name", "热菜" }, { "goodscate_parent", 0 }, { "goodscate_path", "," }, { "goodscate_depth", 1 }, { "goodscate_isok", 1 } }, s).code);
            int hot = Id("db_goodscate", "goodscate_id", "goodscate_company=@p0 and goodscate_name='热菜'", c);
            Assert.Equal(0, BaseBLL.GoodsCateInsert(Db, new Dictionary<string, object> { { "goodscate_company", c }, { "goodscate_store", c }, { "goodscate_name", "小炒" }, { "goodscate_parent", hot }, { "goodscate_path", "," + hot + "," }, { "goodscate_depth", 2 }, { "goodscate_isok", 1 } }, s).code);
            int stir = Id("db_goodscate", "goodscate_id", "goodscate_company=@p0 and goodscate_name='小炒'", c);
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
            int g3 = insert(new Dictionary<string, object> { { "goods_type", 1 }, { "goods_name", "拍黄瓜" }, { "catename", "凉菜" } });
            int g4 = insert(new Dictionary<string, object> { { "goods_type", 1 }, { "goods_name", "凉拌木耳" }, { "catename", "凉菜" } });
            var cold = Rows("select goods_cate1,goods_cate2,goodscate_parent from db_goods left join db_goodscate on goodscate_id=goods_cate2 where goods_id in (@p0,@p1) order by goods_id", g3, g4)
                .Select(r => r["goods_cate1"] + "/" + r["goods_cate2"] + "/" + r["goodscate_parent"]).ToArray();
            Assert.Equal(cold[0], cold[1]);
            Assert.Equal(cold[0].Split('/')[0], cold[0].Split('/')[2]);
            Assert.Equal(new[] { "炒菜", "凉菜" }, BaseBLL.GoodsCateSelect(Db, new Dictionary<string, object> { { "goodscate_company", c }, { "goodscate_istop", 1 } }, "order by goodscate_id", s).list.Select(r => r["goodscate_name"].ToString()));
            // 分类排序, 连同其下菜品
            Assert.Equal(0, BaseBLL.GoodsCateUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "goodscate_id", hot }, { "goodscate_order", 5 } } },
                new List<Dictionary<string, object>> { new Dictionary<string, object> { { "goods_cate1", hot }, { "goods_order", 3 } } }, new List<Dictionary<string, object>>(), s).code);
            Assert.Equal("5/3/3", Scalar("select concat(goodscate_order,'/',min(goods_order),'/',max(goods_order)) from db_goods join db_goodscate on goodscate_id=goods_cate1 where goods_cate1=@p0 group by goodscate_order", hot));

            // 出品档口: 宫保鸡丁归 "热菜档" (批量修改中带 flag 的行只改档口)
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_kds(kds_company,kds_store,kds_name,kds_isok,kds_goodstype) values(@p0,@p0,N'热菜档',1,1)", DBHelper.CreateParameter("p0", c));
            int kds = Id("db_kds", "kds_id", "kds_company=@p0", c);
            Assert.Equal(0, BaseBLL.GoodsUpdates(Db, new List<Dictionary<string, object>> {
                new Dictionary<string, object> { { "goods_id", g1 }, { "goods_order", 9 } }, new Dictionary<string, object> { { "goods_id", g1 }, { "kdsstr1", kds.ToString() }, { "flag", 1 } } }, s).code);
            Assert.Equal(0, BaseBLL.GoodsUpdate(Db, new Dictionary<string, object> { { "goods_id", g2 }, { "goods_name", "鱼香茄子" } }, new List<Dictionary<string, object>>(), s).code);
            PageModel page = BaseBLL.GoodsPage(Db, 1, 10, new Dictionary<string, object> { { "goods_company", c }, { "goods_type", 1 }, { "goods_cate2", stir } }, "order by goods_order desc", s);
            Assert.Equal(2, page.count);
            Assert.Equal(new[] { "宫保鸡丁/热菜档/热菜/炒菜", "鱼香茄子//热菜/炒菜" }, page.list.Select(r => r["goods_name"] + "/" + r["kdsstr1"] + "/" + r["goodscate_name1"] + "/" + r["goodscate_name2"]));
            Assert.Equal(new[] { "宫保鸡丁" }, BaseBLL.GoodsSelect(Db, new Dictionary<string, object> { { "goods_company", c }, { "goods_type", 1 }, { "kds_id", kds } }, "order by goods_id", s).list.Select(r => r["goods_name"].ToString()));

            // 规格: 宫保鸡丁的大份
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_goodsitem(goodsitem_goods,goodsitem_name,goodsitem_price,goodsitem_pricey) values(@p0,N'大份',38,40)", DBHelper.CreateParameter("p0", g1));
            var item = Assert.Single(BaseBLL.GoodsItemSelect(Db, g1, "0").list);
            Assert.Equal(28m, Convert.ToDecimal(BaseBLL.GoodsOneForItemNew(Db, g1, "0").data["goods_price"]));
            var items = BaseBLL.GoodsForItem(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "goods_id", g1 }, { "goodsitem_id", item["goodsitem_id"] } }, new Dictionary<string, object> { { "goods_id", g2 } } }, "0").list;
            Assert.Equal(38m, Convert.ToDecimal(items[0]["goodsitem_price"]));
            Assert.Equal("宫保鸡丁", items[0]["goods_name"]);
            Assert.Empty(items[1]);

            // 券商品 (goods_type 9) 带券: One 连券列出, Update 改旧券加新券
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_juan(juan_company,juan_name,juan_money) values(@p0,N'十元券',10);insert into db_juan(juan_company,juan_name,juan_money) values(@p0,N'五元券',5)", DBHelper.CreateParameter("p0", c));
            int[] juans = Rows("select juan_id from db_juan where juan_company=@p0 order by juan_id", c).Select(r => Convert.ToInt32(r["juan_id"])).ToArray();
            ReturnModel ins = BaseBLL.GoodsInsert(Db, new Dictionary<string, object> { { "goods_company", c }, { "goods_store", c }, { "goods_type", 9 }, { "goods_name", "优惠套券" } },
                new List<Dictionary<string, object>> { new Dictionary<string, object> { { "acjuan_id", 0 }, { "acjuan_juan", juans[0] }, { "acjuan_company", c } } }, s);
            int g9 = Convert.ToInt32(ins.attr);
            int acjuan = Convert.ToInt32(Assert.Single(BaseBLL.GoodsOne(Db, g9).list)["acjuan_id"]);
            Assert.Equal(0, BaseBLL.GoodsUpdate(Db, new Dictionary<string, object> { { "goods_id", g9 }, { "goods_name", "优惠套券" } }, new List<Dictionary<string, object>> {
                new Dictionary<string, object> { { "acjuan_id", acjuan }, { "acjuan_order", 2 } }, new Dictionary<string, object> { { "acjuan_id", 0 }, { "acjuan_juan", juans[1] } } }, s).code);
            Assert.Equal(new[] { "十元券", "五元券" }, BaseBLL.GoodsOne(Db, g9).list.Select(r => r["juan_name"].ToString()));
            Assert.Equal("所有门店", Assert.Single(BaseBLL.GoodsPage(Db, 1, 10, new Dictionary<string, object> { { "goods_company", c }, { "goods_type", 9 } }, "", s).list)["goods_storestr"]);

            // 删除: 单个与批量只标记, Delete2/Deletes2 连档口与券彻底删除
            Assert.Equal(0, BaseBLL.GoodsDelete(Db, g2, s).code);
            Assert.Equal(0, BaseBLL.GoodsDeletes(Db, new List<object> { g3, g4 }, s).code);
            Assert.Equal("1/0/3", Scalar("select concat(min(goods_isdel),'/',max(goods_isok),'/',count(*)) from db_goods where goods_id in (@p0,@p1,@p2)", g2, g3, g4));
            Assert.Equal(0, BaseBLL.GoodsDelete2(Db, g1, s).code);
            Assert.Equal(0, BaseBLL.GoodsDeletes2(Db, new List<object> { g9 }, s).code);
            Assert.Equal("0/0/0", Scalar("select concat((select count(*) from db_goods where goods_id in (@p0,@p1)),'/',(select count(*) from db_kdsgoods where kdsgoods_goods=@p0),'/',(select count(*) from db_acjuan where acjuan_goods=@p1))", g1, g9));
            Assert.Equal("请先登录2", BaseBLL.GoodsDelete(Db, g3, "no-such-session").msg);
        }
    }
}
