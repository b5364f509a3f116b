using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using BLL;
using CyriFen;
using SqlDao;
using Xunit;

namespace Tests
{
    /// <summary>佣金、商城、直播、微信支付 (业务层; 公司/门店号 1650-1699)</summary>
    public class MallTests
    {
        private static int Db => BllDb.Index;

        private static void Exec(string sql) => DBHelper.DBNList[Db].ExecuteNonQuery(sql);

        private static Dictionary<string, object> Row(string sql) => DALHelp.SelectOne(Db, sql);

        /// <summary>公司及同号门店</summary>
        private static void Company(int id, string extra = "", string values = "")
        {
            Exec("insert into db_company(company_id,company_name,company_pinpai,company_isok" + extra + ") values(" + id + ",N'公司" + id + "',N'品牌" + id + "',1" + values + ")");
            Exec("insert into db_store(store_id,store_company,store_name,store_isok,store_ischeck,store_enddate) values(" + id + "," + id + ",N'门店" + id + "',1,1,'2099-12-31')");
        }

        private static void Member(int id, int company, string extra = "", string values = "")
        {
            Exec("insert into db_member(member_id,member_company,member_store,member_code,member_name,member_isok" + extra + ") values(" + id + "," + company + "," + company + ",'138000" + id + "',N'会员" + id + "',1" + values + ")");
        }

        /// <summary>系统参数 (config_id 1, 各测试类共用): 没有时加上, 再刷新缓存</summary>
        private static void Config()
        {
            try
            {
                Exec("insert into db_config(config_id) select 1 where not exists(select 1 from db_config where config_id=1)");
            }
            catch (Exception)
            {
                // 并行的测试类可能同时加上
            }
            ConfigDao.ConfigOne(Db, false);
        }

        /// <summary>公司的微信证书文件 (Upload\cert\..): 有了才走到微信支付</summary>
        private static void Cert(string file)
        {
            string path = Utils.GetMapPath("Upload\\cert\\" + file);
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            System.IO.File.WriteAllText(path, "");
        }

        private static decimal Dec(string sql) => Convert.ToDecimal(DBHelper.DBNList[Db].ExecuteScalar(sql));

        /// <summary>公司的管理员登录 (db_login 的会话号)</summary>
        private static string Login(int company)
        {
            Exec("insert into db_login(login_company,login_code,login_name,login_isok,login_adminsuper,login_sessionid) values(" + company + ",'a" + company + "',N'管理员',1,1,'S" + company + "')");
            return "S" + company;
        }

        /// <summary>商城商品 (goods_type 8, 管库存) 与开通微信支付的公司、门店、带会话的会员</summary>
        private static void MallShop(int id)
        {
            Config();
            Company(id, ",company_jointype,company_appid,company_secret,company_mchid,company_mchkey,company_cert", ",1,'wx" + id + "','sec','mch" + id + "','key" + id + "','c" + id + ".p12'");
            Member(id + 1, id, ",member_sessionid,member_openid", ",'M" + (id + 1) + "','o" + (id + 1) + "'");
            Exec("insert into db_goods(goods_id,goods_company,goods_name,goods_type,goods_isok,goods_stocktype,goods_stock,goods_price) values(" + id + "," + id + ",N'商品" + id + "',8,1,1,10,15)");
        }

        private static ReturnModel Buy(int id, decimal number, string paytype = "1")
        {
            var item = new Dictionary<string, object> { { "goods_id", id }, { "buy_num", number }, { "goods_price", 15 }, { "goodsitem_name", "大份" }, { "goodsitem_name2", "加辣" } };
            return MallBLL.MallInsert(Db, id.ToString(), (id + 1).ToString(), 15 * number, 0, new List<Dictionary<string, object>> { item }, "", paytype, "1", "");
        }

        /// <summary>微信支付的日志 (Temp\\WXPay, 调用者的 catch 记下替身的回答)</summary>
        private static string WxPayLog() => System.IO.File.ReadAllText(Utils.GetCurrentPhysicalPath + "Temp\\WXPay\\" + DateTime.Now.ToString("yyyyMMdd") + ".sys");

        private static string MallId(ReturnModel r) => ((Dictionary<string, object>)r.data)["mall_id"].ToString();

        [Fact]
        public void Commission_InsertUnsettledAndSettled_CountsPageAndBalance()
        {
            Company(1650);
            Member(1650, 1650);
            Member(1651, 1650);
            var member = MemberDao.MemberLoginById(Db, "1650", false);
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // 未结算: 只记佣金; 结算 (余额支付): 佣金进会员余额并记财务流水
            Assert.Equal(0, CommissionBLL.CommissionInsert(Db, "1650", "1651", "福利", "165001", "B165001", 3, 0, "", 1, 1, 12.5m, member, 0, now, "0", 0).code);
            Assert.Equal(0, CommissionBLL.CommissionInsert(Db, "1650", "1651", "礼包", "165002", "B165002", 3, 0, "", 2, 2, 7.5m, member, 0, now, "0", 1).code);

            Assert.Equal(12.5m, Convert.ToDecimal(CommissionBLL.CommissionNojieCount(Db, "1650").attr));
            Assert.Equal(20m, Convert.ToDecimal(CommissionBLL.CommissionTodayCount(Db, "1650").attr));
            Assert.Equal(20m, Convert.ToDecimal(CommissionBLL.CommissionMonthCount(Db, "1650").attr));
            PageModel page = CommissionBLL.CommissionPage(Db, 1, 10, new Dictionary<string, object> { { "commission_member", 1650 } }, "order by commission_id", "");
            Assert.Equal(2, page.count);
            var rows = (List<Dictionary<string, object>>)page.list;
            Assert.Equal(new object[] { "福利", 0, "会员1651" }, new[] { rows[0]["commission_memo"], Convert.ToInt32(rows[0]["commission_statu"]), rows[0]["member_namelaiyuan"] });
            Assert.Equal(1, Convert.ToInt32(rows[1]["commission_statu"]));
            var sum = (Dictionary<string, object>)page.data;
            Assert.Equal(new[] { "20.00", "7.50" }, new[] { sum["commission_money"], sum["commission_moneyjie"] });

            var m = Row("select member_money,member_commission,member_commissionok from db_member where member_id=1650");
            Assert.Equal(new[] { 7.5m, 20m, 7.5m }, new[] { Convert.ToDecimal(m["member_money"]), Convert.ToDecimal(m["member_commission"]), Convert.ToDecimal(m["member_commissionok"]) });
            var money = Row("select money_class,money_money,money_moneyy,money_memo,money_orderbianhao from db_money where money_member=1650");
            Assert.Equal(new object[] { "佣金", 7.5m, 7.5m, "结算 礼包", "B165002" },
                new[] { money["money_class"], Convert.ToDecimal(money["money_money"]), Convert.ToDecimal(money["money_moneyy"]), money["money_memo"], money["money_orderbianhao"] });
        }

        [Fact]
        public void CommissionInserts_ItemsToSupplierAndShop_SettleMovesOrderCommissions()
        {
            Config();
            Company(1652);
            Member(1653, 1652);
            Member(1654, 1652);
            Exec("insert into db_gys(gys_id,gys_company,gys_name,gys_isok,gys_check) values(1652,1652,N'供应商1652',1,1)");
            Exec("insert into db_orderitem(orderitem_id,orderitem_order,orderitem_gys,orderitem_pricec,orderitem_pricecb,orderitem_sellnumber) values(165201,165201,1652,3,3,2),(165202,165201,0,4,4,1)");
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // 未结算: 明细给供应商 3*2、自供给商户 4, 订单给商户 5、给推荐人 10
            Assert.Equal(0, CommissionBLL.CommissionInserts(Db, "1652", "", "1652", "0", "165201", "B165201", 0, 0, 5m, 10m, 0, 0, 0, 0, 0, 0,
                "1654", "0", "0", "0", "0", "0", "0", 0, "1653", 0, now, 3, 0, 0, "", 0).code);
            Func<string> rows = () => string.Join(",", DALHelp.Selects(Db, "select commission_type,commission_typeold,commission_money,commission_statu from db_commission where commission_order=165201 order by commission_id")
                .ConvertAll(r => r["commission_type"] + "/" + r["commission_typeold"] + ":" + Convert.ToDecimal(r["commission_money"]).ToString("F0") + "=" + r["commission_statu"]));
            Assert.Equal("97/97:6=0,98/97:4=0,98/98:5=0,1/1:10=0", rows());
            Assert.Equal(6m, Dec("select gys_commission from db_gys where gys_id=1652"));
            Assert.Equal(9m, Dec("select company_commcount from db_company where company_id=1652"));
            Assert.Equal(10m, Dec("select member_commission from db_member where member_id=1654"));

            // 结算: 订单上的佣金入账 (明细佣金只在 statu 0/2 时生成)
            Assert.Equal(0, CommissionBLL.CommissionInserts(Db, "1652", "", "1652", "0", "165201", "B165201", 0, 0, 5m, 10m, 0, 0, 0, 0, 0, 0,
                "1654", "0", "0", "0", "0", "0", "0", 0, "1653", 0, now, 3, 1, 0, "", 0).code);
            Assert.Equal("97/97:6=0,98/97:4=0,98/98:5=1,1/1:10=1", rows());
            Assert.Equal(new[] { 5m, 5m, 9m }, new[] { Dec("select company_money from db_company where company_id=1652"), Dec("select company_commok from db_company where company_id=1652"), Dec("select company_commcount from db_company where company_id=1652") });
            Assert.Equal(10m, Dec("select member_money from db_member where member_id=1654"));
            Assert.Equal(2m, Dec("select count(*) from db_money where money_orderbianhao='B165201' and money_class=N'佣金'"));
        }

        [Fact]
        public void CommissionBySupplierAndMachine_Settled_SendSplitsThroughWechatWhichFails()
        {
            Config();
            Company(1655, ",company_appid,company_mchid,company_mchkey,company_cert,company_commgoto", ",'wx1655','mch1655','key1655','c1655.p12',1");
            Member(1656, 1655);
            Member(1657, 1655, ",member_openid", ",'o1657'");
            Exec("insert into db_gys(gys_id,gys_company,gys_name,gys_isok,gys_check) values(1655,1655,N'供应商1655',1,1)");
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // 供应商: 2*3 结算进供应商余额
            CommissionBLL.CommissionGys(Db, "1655", "1656", "165501", "B165501", 3, 0, now, 0, "", "165501", "1655", "", "", 2m, 2m, 3m, 0m, 0, 1);
            Assert.Equal(new[] { 6m, 6m, 6m }, new[] { Dec("select gys_money from db_gys where gys_id=1655"), Dec("select gys_commissionok from db_gys where gys_id=1655"), Dec("select commission_moneyjie from db_commission where commission_order=165501 and commission_gys=1655") });
            Assert.Equal(6m, Dec("select money_money from db_money where money_gys=1655"));
            // 设备订单: 商品佣金给会员
            Assert.Equal(0, CommissionBLL.CommissionMachine(Db, "1655", "1656", "165502", "B165502", 3, 0, now, 0, "", 4m, "1657").code);
            Assert.Equal("商品", Row("select commission_memo from db_commission where commission_order=165502")["commission_memo"]);
            Assert.Equal(4m, Dec("select member_money from db_member where member_id=1657"));

            // 完成订单 (微信支付, 自动分账): 佣金记为已结算并走微信分账, 替身回答失败; 微信付的不进余额
            Cert("c1655.p12");
            ReturnModel send = CommissionBLL.CommissionSend(Db, "1655", "1656", "165503", "B165503", "WX165503", 0, 0, 0, 8m, 0, 0, 0, 0, 0, 0,
                "1657", "0", "0", "0", "0", "0", "0", 0, 1, 1, now, 1, "", 0);
            Assert.NotEqual(0, send.code);
            Assert.Equal("微信支付不可用", send.msg);
            var c = Row("select commission_member,commission_money,commission_statu,commission_goto from db_commission where commission_order=165503");
            Assert.Equal(new[] { 1657, 8, 1, 1 }, new[] { Convert.ToInt32(c["commission_member"]), Convert.ToInt32(c["commission_money"]), Convert.ToInt32(c["commission_statu"]), Convert.ToInt32(c["commission_goto"]) });
            Assert.Equal(new[] { 4m, 12m }, new[] { Dec("select member_money from db_member where member_id=1657"), Dec("select member_commissionok from db_member where member_id=1657") });
        }

        [Fact]
        public void Mall_InsertWechatPayUnpaid_ConfirmMemoPageComplete()
        {
            MallShop(1660);
            string session = Login(1660);
            ReturnModel over = Buy(1660, 11);
            Assert.Equal(20002, over.code);
            Assert.Equal("【商品1660】库存不足！", over.msg);
            string id = MallId(Buy(1660, 2));
            Buy(1660, 1);
            Assert.Equal(7m, Dec("select goods_stock from db_goods where goods_id=1660"));

            // 微信下单: 支付替身不给预付单, 订单仍未付
            ReturnModel pay = WeixinPayBLL.WeixinBuildPay(Db, id);
            Assert.Equal(-1, pay.code);
            Assert.Equal("系统错误", pay.msg);
            Assert.Equal(0, Convert.ToInt32(Row("select mall_ispay from db_mall where mall_id=" + id)["mall_ispay"]));
            Assert.Contains("\t" + id + "||System.InvalidOperationException: 微信支付不可用", WxPayLog());

            // 手工收款, 备注, 分页 (带明细), 完成
            Assert.Equal(0, MallBLL.MallPay(Db, id, "9", "", session).code);
            Assert.Equal(0, MallBLL.MallUpdateMemo(Db, id, "放门口", "").code);
            var mall = (Dictionary<string, object>)MallBLL.MallOne(Db, Convert.ToInt32(id), "").data;
            Assert.Equal(new object[] { 3, 1, 9, 30m, "放门口" }, new[] { Convert.ToInt32(mall["mall_statu"]), Convert.ToInt32(mall["mall_ispay"]), Convert.ToInt32(mall["mall_paytype"]), Convert.ToDecimal(mall["mall_paymoney"]), mall["mall_memo"] });
            Assert.Equal("订单手工收款 " + mall["mall_bianhao"], Row("select rizi_memo from db_rizi where rizi_company=1660")["rizi_memo"]);
            PageModel page = MallBLL.MallPage(Db, 1, 10, new Dictionary<string, object> { { "mall_company", 1660 } }, "order by mall_id", "getitem", session);
            Assert.Equal(2, page.count);
            Assert.Equal("45.00", ((Dictionary<string, object>)page.data)["mall_total"]);
            var items = (List<Dictionary<string, object>>)((List<Dictionary<string, object>>)page.list)[0]["goodsList"];
            Assert.Equal(new object[] { "大份加辣", 2m, "商品1660" }, new[] { items[0]["mallitem_goodsitem"], Convert.ToDecimal(items[0]["mallitem_sellnumber"]), items[0]["goods_name"] });
            PageModel itemPage = MallBLL.MallItemPage(Db, 1, 10, new Dictionary<string, object> { { "mallitem_company", 1660 }, { "mallitem_statu", 3 } }, "", session);
            Assert.Equal(1, itemPage.count);
            Assert.Equal("30.00", ((Dictionary<string, object>)itemPage.data)["mallitem_total"]);

            Assert.Equal(0, MallBLL.MallComplete(Db, id, session).code);
            Assert.Equal(new[] { 7, 1 }, new[] { Convert.ToInt32(Row("select mall_statu from db_mall where mall_id=" + id)["mall_statu"]), Convert.ToInt32(Row("select mallitem_isok from db_mallitem where mallitem_mall=" + id)["mallitem_isok"]) });
            Assert.Equal(-1, MallBLL.MallComplete(Db, id, session).code);
        }

        [Fact]
        public void Mall_CancelRestoresStock_AfterSaleAndItsCancel_RefundThroughWechatFails()
        {
            MallShop(1662);
            Cert("c1662.p12");
            // 会员取消未付订单: 库存退回, 再删除
            string cancel = MallId(Buy(1662, 3));
            Assert.Equal(7m, Dec("select goods_stock from db_goods where goods_id=1662"));
            Assert.Equal(-1, MallBLL.MallCancel(Db, cancel, "", "").code);
            Assert.Equal(0, MallBLL.MallCancel(Db, cancel, "M1663", "").code);
            Assert.Equal(new[] { 0, 1 }, new[] { Convert.ToInt32(Row("select mall_statu from db_mall where mall_id=" + cancel)["mall_statu"]), Convert.ToInt32(Row("select mall_iscancel from db_mall where mall_id=" + cancel)["mall_iscancel"]) });
            Assert.Equal(new[] { 10m, 0m }, new[] { Dec("select goods_stock from db_goods where goods_id=1662"), Dec("select goods_sellnumber from db_goods where goods_id=1662") });
            Assert.Equal(0, MallBLL.MallDelete(Db, cancel, "M1663", "").code);
            Assert.Empty(DALHelp.Selects(Db, "select mallitem_id from db_mallitem where mallitem_mall=" + cancel));

            // 微信付过的订单申请退货, 取消退货, 再退货并同意: 微信退款替身失败, 退货不成
            string id = MallId(Buy(1662, 2));
            Assert.Equal(0, MallBLL.MallPay(Db, id, "1", "WX1662", "").code);
            Assert.Equal(0, MallBLL.MallAfter(Db, id, "", "M1663").code);
            Func<string> state = () => Row("select mall_statu,mall_isafter,mallitem_afternumber from db_mall join db_mallitem on mallitem_mall=mall_id where mall_id=" + id).Values.Aggregate("", (a, v) => a + Convert.ToInt32(v));
            Assert.Equal("512", state());
            Assert.Equal(0, MallBLL.MallAfterCancel(Db, id, "").code);
            Assert.Equal("300", state());
            Assert.Equal(0, MallBLL.MallAfter(Db, id, "", "M1663").code);
            ReturnModel refund = MallBLL.MallComplete(Db, id, "");
            Assert.NotEqual(0, refund.code);
            Assert.Equal("微信支付不可用\n\n建议使用线下退款处理", refund.msg);
            Assert.Equal("512", state());
            Assert.Equal(8m, Dec("select goods_stock from db_goods where goods_id=1662"));
        }

        [Fact]
        public void MallItem_AfterSaleAndItsCancel_CompleteRefundsBalance()
        {
            MallShop(1664);
            Exec("insert into db_order(order_id,order_company,order_store,order_member,order_bianhao,order_paytype,order_paymoney,order_statu,order_adddate) values(166401,1664,1664,1665,'B166401',3,30,3,now())");
            Exec("insert into db_orderitem(orderitem_id,orderitem_order,orderitem_company,orderitem_member,orderitem_goods,orderitem_idapi,orderitem_statu,orderitem_sellnumber,orderitem_price,orderitem_paytype,orderitem_adddate)"
                + " values(166401,166401,1664,1665,1664,'1664',3,2,10,3,now()-interval 2 day),(166402,166401,1664,1665,1664,'1664',3,1,10,3,now()-interval 2 day)");
            Func<string> state = () => Row("select order_statu,order_isafter,orderitem_statu,orderitem_afternumber from db_order join db_orderitem on orderitem_order=order_id where orderitem_id=166401").Values.Aggregate("", (a, v) => a + Convert.ToInt32(v));
            Assert.Equal(-1, MallBLL.MallItemAfter(Db, "166401", "166401", "", "").code);
            Assert.Equal(0, MallBLL.MallItemAfter(Db, "166401", "166401", "", "M1665").code);
            Assert.Equal("5152", state());
            Assert.Equal(0, MallBLL.MallItemAfterCancel(Db, "166401", "166401", "").code);
            Assert.Equal("3030", state());

            // 退货并同意: 余额支付的退回会员余额, 库存回来
            Assert.Equal(0, MallBLL.MallItemAfter(Db, "166401", "166401", "", "M1665").code);
            Assert.Equal(0, MallBLL.MallItemComplete(Db, "166401", "166401", "").code);
            Assert.Equal(7, Convert.ToInt32(Row("select orderitem_statu from db_orderitem where orderitem_id=166401")["orderitem_statu"]));
            Assert.Equal(new[] { 20m, 20m, 12m }, new[] { Dec("select order_aftermoney from db_order where order_id=166401"), Dec("select member_money from db_member where member_id=1665"), Dec("select goods_stock from db_goods where goods_id=1664") });
            var money = Row("select money_class,money_money,money_memo from db_money where money_orderbianhao='B166401'");
            Assert.Equal(new object[] { "消费", 20m, "消费退款" }, new[] { money["money_class"], Convert.ToDecimal(money["money_money"]), money["money_memo"] });
        }
    }
}
