using System;
using System.Collections.Generic;
using System.Linq;
using BLL;
using CyriFen;
using SqlDao;
using Xunit;
using static Tests.BllRows;

namespace Tests
{
    /// <summary>业务层测试的行 (在 BllDb 的库里, 用各自的公司/门店号)</summary>
    internal static class BllRows
    {
        /// <summary>
        /// Every helper goes through this index, so all seeded rows land in the same database the
        /// BLL calls use.
        /// </summary>
        internal static int Db => BllDb.Index;

        internal static void Exec(string sql) => DBHelper.DBNList[Db].ExecuteNonQuery(sql);

        /// <summary>
        /// Returns the first row as a column-to-value dictionary.
        /// </summary>
        internal static Dictionary<string, object> Row(string sql) => DALHelp.SelectOne(Db, sql);

        /// <summary>
        /// Convert.ToDecimal turns a null scalar into 0.
        /// </summary>
        internal static decimal Dec(string sql) => Convert.ToDecimal(DBHelper.DBNList[Db].ExecuteScalar(sql));

        /// <summary>公司及同号门店</summary>
        internal static void Company(int id, string extra = "", string values = "")
        {
            // extra and values are appended to the column and value lists, so each has to start
            // with a comma and they have to match one-to-one. For example, extra ",company_appid"
            // with values ",'wx1655'" adds one column.
            Exec("insert into db_company(company_id,company_name,company_pinpai,company_isok" + extra + ") values(" + id + ",N'公司" + id + "',N'品牌" + id + "',1" + values + ")");
            // The store gets the company's id, so one number serves as both company and store.
            Exec("insert into db_store(store_id,store_company,store_name,store_isok,store_ischeck,store_enddate) values(" + id + "," + id + ",N'门店" + id + "',1,1,'2099-12-31')");
        }

        internal static void Member(int id, int company, string extra = "", string values = "")
        {
            // The member's store is the company's same-numbered store. The code is "138000"
            // followed by the id.
            Exec("insert into db_member(member_id,member_company,member_store,member_code,member_name,member_isok" + extra + ") values(" + id + "," + company + "," + company + ",'138000" + id + "',N'会员" + id + "',1" + values + ")");
        }

        /// <summary>系统参数 (config_id 1, 各测试类共用): 没有时加上, 再刷新缓存</summary>
        internal static void Config()
        {
            try
            {
                // "where not exists" adds row 1 only once.
                Exec("insert into db_config(config_id) select 1 where not exists(select 1 from db_config where config_id=1)");
            }
            catch (Exception)
            {
                // 并行的测试类可能同时加上
            }
            // Called even when the insert was skipped, so the cache always reflects the current
            // row.
            ConfigDao.ConfigOne(Db, false);
        }

        /// <summary>公司的微信证书文件 (Upload\cert\.., 留在程序目录): 上传了才走到微信支付</summary>
        internal static void Cert(string file, bool uploaded = true)
        {
            // The path is resolved under the program directory, so the file stays between runs.
            string path = Utils.GetMapPath("Upload\\cert\\" + file);
            // CreateDirectory does nothing if the folder already exists.
            System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(path));
            if (uploaded)
            {
                // Only the file's presence is used, so it is left empty.
                System.IO.File.WriteAllText(path, "");
            }
            else
            {
                // File.Delete does not throw when the file is already missing.
                System.IO.File.Delete(path);
            }
        }

        /// <summary>公司的管理员登录 (db_login 的会话号)</summary>
        internal static string Login(int company)
        {
            // The login code is "a"+company and the session is "S"+company, which is what the
            // method returns.
            Exec("insert into db_login(login_company,login_code,login_name,login_isok,login_adminsuper,login_sessionid) values(" + company + ",'a" + company + "',N'管理员',1,1,'S" + company + "')");
            return "S" + company;
        }
    }

    /// <summary>佣金、商城、直播、微信支付 (业务层; 公司/门店号 1650-1699)</summary>
    public class MallTests
    {
        /// <summary>商城商品 (goods_type 8, 管库存) 与开通微信支付的公司、门店、带会话的会员</summary>
        private static void MallShop(int id)
        {
            // The company gets join type 1 and WeChat pay settings (app id, secret, merchant id,
            // key, certificate name). Member id+1 gets session "M"+(id+1) and an openid. The goods
            // row tracks stock, starting at 10 with price 15.
            Config();
            Company(id, ",company_jointype,company_appid,company_secret,company_mchid,company_mchkey,company_cert", ",1,'wx" + id + "','sec','mch" + id + "','key" + id + "','c" + id + ".p12'");
            Member(id + 1, id, ",member_sessionid,member_openid", ",'M" + (id + 1) + "','o" + (id + 1) + "'");
            Exec("insert into db_goods(goods_id,goods_company,goods_name,goods_type,goods_isok,goods_stocktype,goods_stock,goods_price) values(" + id + "," + id + ",N'商品" + id + "',8,1,1,10,15)");
        }

        private static ReturnModel Buy(int id, decimal number)
        {
            // The two item-name parts are stored joined, e.g. the mall item's goodsitem becomes
            // the two strings concatenated.
            var item = new Dictionary<string, object> { { "goods_id", id }, { "buy_num", number }, { "goods_price", 15 }, { "goodsitem_name", "大份" }, { "goodsitem_name2", "加辣" } };
            // The total passed is 15 × quantity, e.g. 2 items give 30. The company id is followed
            // by the member id+1.
            return MallBLL.MallInsert(Db, id.ToString(), (id + 1).ToString(), 15 * number, 0, new List<Dictionary<string, object>> { item }, "", "1", "1", "");
        }

        /// <summary>微信支付的日志 (Temp\WXPay, 调用者的 catch 记下替身的回答)</summary>
        private static string WxPayLog()
        {
            // The WeChat pay log has one file per day. Callers keep its length before an action
            // and search only the text added after it.
            string path = Utils.GetCurrentPhysicalPath + "Temp\\WXPay\\" + DateTime.Now.ToString("yyyyMMdd") + ".sys";
            return System.IO.File.Exists(path) ? System.IO.File.ReadAllText(path) : "";
        }

        /// <summary>
        /// Reads the new order's id from the returned data dictionary.
        /// </summary>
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
            // The final 1 settles 7.5 into the member's balance.
            Assert.Equal(0, CommissionBLL.CommissionInsert(Db, "1650", "1651", "礼包", "165002", "B165002", 3, 0, "", 2, 2, 7.5m, member, 0, now, "0", 1).code);

            // The unsettled total counts only 12.5. Today's and this month's totals both count
            // 12.5 + 7.5 = 20.
            Assert.Equal(12.5m, Convert.ToDecimal(CommissionBLL.CommissionNojieCount(Db, "1650").attr));
            Assert.Equal(20m, Convert.ToDecimal(CommissionBLL.CommissionTodayCount(Db, "1650").attr));
            Assert.Equal(20m, Convert.ToDecimal(CommissionBLL.CommissionMonthCount(Db, "1650").attr));
            PageModel page = CommissionBLL.CommissionPage(Db, 1, 10, new Dictionary<string, object> { { "commission_member", 1650 } }, "order by commission_id", "");
            Assert.Equal(2, page.count);
            var rows = (List<Dictionary<string, object>>)page.list;
            // The first commission is unsettled (statu 0). member_namelaiyuan is the source
            // member's name, as built by Member.
            Assert.Equal(new object[] { "福利", 0, "会员1651" }, new[] { rows[0]["commission_memo"], Convert.ToInt32(rows[0]["commission_statu"]), rows[0]["member_namelaiyuan"] });
            Assert.Equal(1, Convert.ToInt32(rows[1]["commission_statu"]));
            var sum = (Dictionary<string, object>)page.data;
            // The page's sums come back as two-decimal strings: 20.00 in total, 7.50 settled.
            Assert.Equal(new[] { "20.00", "7.50" }, new[] { sum["commission_money"], sum["commission_moneyjie"] });

            var m = Row("select member_money,member_commission,member_commissionok from db_member where member_id=1650");
            // Only the settled 7.5 reaches member_money. member_commission counts all 20.
            Assert.Equal(new[] { 7.5m, 20m, 7.5m }, new[] { Convert.ToDecimal(m["member_money"]), Convert.ToDecimal(m["member_commission"]), Convert.ToDecimal(m["member_commissionok"]) });
            var money = Row("select money_class,money_money,money_moneyy,money_memo,money_orderbianhao from db_money where money_member=1650");
            // A single money row records the settled 7.5, with the order number and a memo built
            // from the commission's text.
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
            // Item 165201 comes from supplier 1652: 3 × 2 = 6. Item 165202 has no supplier (0), so
            // its 4 × 1 = 4 goes to the shop.
            Exec("insert into db_orderitem(orderitem_id,orderitem_order,orderitem_gys,orderitem_pricec,orderitem_pricecb,orderitem_sellnumber) values(165201,165201,1652,3,3,2),(165202,165201,0,4,4,1)");
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // 未结算: 明细给供应商 3*2、自供给商户 4, 订单给商户 5、给推荐人 10
            Assert.Equal(0, CommissionBLL.CommissionInserts(Db, "1652", "", "1652", "0", "165201", "B165201", 0, 0, 5m, 10m, 0, 0, 0, 0, 0, 0,
                "1654", "0", "0", "0", "0", "0", "0", 0, "1653", 0, now, 3, 0, 0, "", 0).code);
            // Lists each commission as type/typeold:amount=statu, in id order, so one string
            // compares all rows.
            Func<string> rows = () => string.Join(",", DALHelp.Selects(Db, "select commission_type,commission_typeold,commission_money,commission_statu from db_commission where commission_order=165201 order by commission_id")
                .ConvertAll(r => r["commission_type"] + "/" + r["commission_typeold"] + ":" + Convert.ToDecimal(r["commission_money"]).ToString("F0") + "=" + r["commission_statu"]));
            // Supplier item 6, self-supplied item 4 to the shop, the order's 5 to the shop, and 10
            // to the referrer 1654. All are unsettled.
            Assert.Equal("97/97:6=0,98/97:4=0,98/98:5=0,1/1:10=0", rows());
            Assert.Equal(6m, Dec("select gys_commission from db_gys where gys_id=1652"));
            // The company's commission count is 4 + 5 = 9.
            Assert.Equal(9m, Dec("select company_commcount from db_company where company_id=1652"));
            Assert.Equal(10m, Dec("select member_commission from db_member where member_id=1654"));

            // 结算: 订单上的佣金入账 (明细佣金只在 statu 0/2 时生成)
            Assert.Equal(0, CommissionBLL.CommissionInserts(Db, "1652", "", "1652", "0", "165201", "B165201", 0, 0, 5m, 10m, 0, 0, 0, 0, 0, 0,
                "1654", "0", "0", "0", "0", "0", "0", 0, "1653", 0, now, 3, 1, 0, "", 0).code);
            // Still four rows, so the item commissions are not added again. Only the two
            // order-level rows turn to statu 1.
            Assert.Equal("97/97:6=0,98/97:4=0,98/98:5=1,1/1:10=1", rows());
            // The 5 moves into company_money and company_commok. company_commcount stays 9.
            Assert.Equal(new[] { 5m, 5m, 9m }, new[] { Dec("select company_money from db_company where company_id=1652"), Dec("select company_commok from db_company where company_id=1652"), Dec("select company_commcount from db_company where company_id=1652") });
            Assert.Equal(10m, Dec("select member_money from db_member where member_id=1654"));
            // Two money rows, one for the shop's 5 and one for the referrer's 10.
            Assert.Equal(2m, Dec("select count(*) from db_money where money_orderbianhao='B165201' and money_class=N'佣金'"));
        }

        [Fact]
        public void CommissionBySupplierAndMachine_Settled_SendSplitsThroughWechatWhichFails()
        {
            Config();
            // company_commgoto is 1, along with WeChat pay settings but no certificate file yet.
            Company(1655, ",company_appid,company_mchid,company_mchkey,company_cert,company_commgoto", ",'wx1655','mch1655','key1655','c1655.p12',1");
            Member(1656, 1655);
            Member(1657, 1655, ",member_openid", ",'o1657'");
            Exec("insert into db_gys(gys_id,gys_company,gys_name,gys_isok,gys_check) values(1655,1655,N'供应商1655',1,1)");
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // 小程序按 appid 查公司的佣金 (公司行由 appid 读入缓存, 下面的佣金用同一缓存)
            Assert.Equal(0, CommissionBLL.CommissionPage(Db, 1, 10, new Dictionary<string, object> { { "appid", "wx1655" } }, "", "").count);
            // 供应商: 2*3 结算进供应商余额
            CommissionBLL.CommissionGys(Db, "1655", "1656", "165501", "B165501", 3, 0, now, 0, "", "165501", "1655", "", "", 2m, 2m, 3m, 0m, 0, 1);
            // The 6 appears in the supplier's balance, its settled total and the commission's
            // settled amount.
            Assert.Equal(new[] { 6m, 6m, 6m }, new[] { Dec("select gys_money from db_gys where gys_id=1655"), Dec("select gys_commissionok from db_gys where gys_id=1655"), Dec("select commission_moneyjie from db_commission where commission_order=165501 and commission_gys=1655") });
            Assert.Equal(6m, Dec("select money_money from db_money where money_gys=1655"));
            // 设备订单: 商品佣金给会员
            Assert.Equal(0, CommissionBLL.CommissionMachine(Db, "1655", "1656", "165502", "B165502", 3, 0, now, 0, "", 4m, "1657").code);
            Assert.Equal("商品", Row("select commission_memo from db_commission where commission_order=165502")["commission_memo"]);
            // A settled machine commission is added to the member's balance.
            Assert.Equal(4m, Dec("select member_money from db_member where member_id=1657"));

            // 完成订单 (微信支付, 自动分账): 佣金记为已结算并走微信分账, 替身回答失败; 微信付的不进余额
            Cert("c1655.p12");
            ReturnModel send = CommissionBLL.CommissionSend(Db, "1655", "1656", "165503", "B165503", "WX165503", 0, 0, 0, 8m, 0, 0, 0, 0, 0, 0,
                "1657", "0", "0", "0", "0", "0", "0", 0, 1, 1, now, 1, "", 0);
            Assert.NotEqual(0, send.code);
            Assert.Equal("微信支付不可用", send.msg);
            var c = Row("select commission_member,commission_money,commission_statu,commission_goto from db_commission where commission_order=165503");
            // The commission is still saved for 1657: 8, settled (1) and with goto 1.
            Assert.Equal(new[] { 1657, 8, 1, 1 }, new[] { Convert.ToInt32(c["commission_member"]), Convert.ToInt32(c["commission_money"]), Convert.ToInt32(c["commission_statu"]), Convert.ToInt32(c["commission_goto"]) });
            // member_money stays 4 because the WeChat-paid 8 is not added. member_commissionok is
            // 4 + 8 = 12.
            Assert.Equal(new[] { 4m, 12m }, new[] { Dec("select member_money from db_member where member_id=1657"), Dec("select member_commissionok from db_member where member_id=1657") });
            // The same appid lookup now finds three commissions for the company.
            Assert.Equal(3, CommissionBLL.CommissionPage(Db, 1, 10, new Dictionary<string, object> { { "appid", "wx1655" } }, "", "").count);
        }

        [Fact]
        public void Mall_InsertWechatPayUnpaid_ConfirmMemoPageComplete()
        {
            MallShop(1660);
            string session = Login(1660);
            ReturnModel over = Buy(1660, 11);
            // Asking for 11 with stock 10 is refused with code 20002, and no order is made.
            Assert.Equal(20002, over.code);
            Assert.Equal("【商品1660】库存不足！", over.msg);
            string id = MallId(Buy(1660, 2));
            Buy(1660, 1);
            // Orders of 2 and 1 take stock from 10 to 7. Only the first order's id is kept.
            Assert.Equal(7m, Dec("select goods_stock from db_goods where goods_id=1660"));

            // 微信下单: 支付替身不给预付单, 订单仍未付
            int logged = WxPayLog().Length;
            ReturnModel pay = WeixinPayBLL.WeixinBuildPay(Db, id);
            Assert.Equal(-1, pay.code);
            Assert.Equal("系统错误", pay.msg);
            // The failed prepay leaves the order unpaid.
            Assert.Equal(0, Convert.ToInt32(Row("select mall_ispay from db_mall where mall_id=" + id)["mall_ispay"]));
            // The log line holds a tab, the order id, "||" and the exception's type and message.
            Assert.Contains("\t" + id + "||System.InvalidOperationException: 微信支付不可用", WxPayLog().Substring(logged));

            // 手工收款, 备注, 分页 (带明细), 完成
            Assert.Equal(0, MallBLL.MallPay(Db, id, "9", "", session).code);
            Assert.Equal(0, MallBLL.MallUpdateMemo(Db, id, "放门口", "").code);
            var mall = (Dictionary<string, object>)MallBLL.MallOne(Db, Convert.ToInt32(id), "").data;
            // After manual payment the order has statu 3, is paid, has pay type 9 and a paid
            // amount of 2 × 15 = 30.
            Assert.Equal(new object[] { 3, 1, 9, 30m, "放门口" }, new[] { Convert.ToInt32(mall["mall_statu"]), Convert.ToInt32(mall["mall_ispay"]), Convert.ToInt32(mall["mall_paytype"]), Convert.ToDecimal(mall["mall_paymoney"]), mall["mall_memo"] });
            // Manual collection writes an operation-log line that includes the order number.
            Assert.Equal("订单手工收款 " + mall["mall_bianhao"], Row("select rizi_memo from db_rizi where rizi_company=1660")["rizi_memo"]);
            // The "getitem" argument attaches each order's items as goodsList. The total is 30 +
            // 15 = 45.00 over both orders.
            PageModel page = MallBLL.MallPage(Db, 1, 10, new Dictionary<string, object> { { "mall_company", 1660 } }, "order by mall_id", "getitem", session);
            Assert.Equal(2, page.count);
            Assert.Equal("45.00", ((Dictionary<string, object>)page.data)["mall_total"]);
            var items = (List<Dictionary<string, object>>)((List<Dictionary<string, object>>)page.list)[0]["goodsList"];
            Assert.Equal(new object[] { "大份加辣", 2m, "商品1660" }, new[] { items[0]["mallitem_goodsitem"], Convert.ToDecimal(items[0]["mallitem_sellnumber"]), items[0]["goods_name"] });
            // Only the paid order's item has statu 3, so the count is 1 and the total 30.00.
            PageModel itemPage = MallBLL.MallItemPage(Db, 1, 10, new Dictionary<string, object> { { "mallitem_company", 1660 }, { "mallitem_statu", 3 } }, "", session);
            Assert.Equal(1, itemPage.count);
            Assert.Equal("30.00", ((Dictionary<string, object>)itemPage.data)["mallitem_total"]);

            Assert.Equal(0, MallBLL.MallComplete(Db, id, session).code);
            // Completion sets the order to statu 7 and its item's isok to 1.
            Assert.Equal(new[] { 7, 1 }, new[] { Convert.ToInt32(Row("select mall_statu from db_mall where mall_id=" + id)["mall_statu"]), Convert.ToInt32(Row("select mallitem_isok from db_mallitem where mallitem_mall=" + id)["mallitem_isok"]) });
            // Completing an already completed order gives -1.
            Assert.Equal(-1, MallBLL.MallComplete(Db, id, session).code);
        }

        [Fact]
        public void Mall_CancelRestoresStock_AfterSaleAndItsCancel_RefundThroughWechatFails()
        {
            MallShop(1662);
            Cert("c1662.p12");
            // 会员取消未付订单: 库存退回, 再删除
            string cancel = MallId(Buy(1662, 3));
            // Buying 3 takes stock from 10 to 7.
            Assert.Equal(7m, Dec("select goods_stock from db_goods where goods_id=1662"));
            // Cancelling without the member session is refused. With "M1663" it succeeds.
            Assert.Equal(-1, MallBLL.MallCancel(Db, cancel, "", "").code);
            Assert.Equal(0, MallBLL.MallCancel(Db, cancel, "M1663", "").code);
            // 取消时会员缓存换成按会话读的行: 按编号读的佣金列仍在 (佣金、供应商用)
            Assert.Equal(0m, Convert.ToDecimal(MemberDao.MemberLoginById(Db, "1663")["member_commission"]));
            // The cancelled order keeps statu 0 and is flagged by mall_iscancel.
            Assert.Equal(new[] { 0, 1 }, new[] { Convert.ToInt32(Row("select mall_statu from db_mall where mall_id=" + cancel)["mall_statu"]), Convert.ToInt32(Row("select mall_iscancel from db_mall where mall_id=" + cancel)["mall_iscancel"]) });
            // Cancelling returns the 3 to stock, 7 back to 10, and resets the sold count.
            Assert.Equal(new[] { 10m, 0m }, new[] { Dec("select goods_stock from db_goods where goods_id=1662"), Dec("select goods_sellnumber from db_goods where goods_id=1662") });
            Assert.Equal(0, MallBLL.MallDelete(Db, cancel, "M1663", "").code);
            // Deleting the order also removes its item rows.
            Assert.Empty(DALHelp.Selects(Db, "select mallitem_id from db_mallitem where mallitem_mall=" + cancel));

            // 微信付过的订单申请退货, 取消退货, 再退货并同意: 微信退款替身失败, 退货不成
            string id = MallId(Buy(1662, 2));
            // Pay type "1" with a WeChat transaction id marks the order as paid through WeChat.
            Assert.Equal(0, MallBLL.MallPay(Db, id, "1", "WX1662", "").code);
            Assert.Equal(0, MallBLL.MallAfter(Db, id, "", "M1663").code);
            // Concatenates mall_statu, mall_isafter and mallitem_afternumber as digits, e.g. "512"
            // is statu 5, after-sale flag 1 and 2 items in after-sale.
            Func<string> state = () => Row("select mall_statu,mall_isafter,mallitem_afternumber from db_mall join db_mallitem on mallitem_mall=mall_id where mall_id=" + id).Values.Aggregate("", (a, v) => a + Convert.ToInt32(v));
            Assert.Equal("512", state());
            Assert.Equal(0, MallBLL.MallAfterCancel(Db, id, "").code);
            // Cancelling the after-sale goes back to statu 3 with no flag and no items in
            // after-sale.
            Assert.Equal("300", state());
            Assert.Equal(0, MallBLL.MallAfter(Db, id, "", "M1663").code);
            ReturnModel refund = MallBLL.MallComplete(Db, id, "");
            Assert.NotEqual(0, refund.code);
            // The WeChat refund failure message carries an added hint about refunding offline.
            Assert.Equal("微信支付不可用\n\n建议使用线下退款处理", refund.msg);
            // The failed refund leaves the after-sale state as it was and stock at 10 − 2 = 8.
            Assert.Equal("512", state());
            Assert.Equal(8m, Dec("select goods_stock from db_goods where goods_id=1662"));
        }

        [Fact]
        public void MallItem_AfterSaleAndItsCancel_CompleteRefundsBalance()
        {
            MallShop(1664);
            // A balance-paid order (pay type 3) of 30 for member 1665, already at statu 3.
            Exec("insert into db_order(order_id,order_company,order_store,order_member,order_bianhao,order_paytype,order_paymoney,order_statu,order_adddate) values(166401,1664,1664,1665,'B166401',3,30,3,now())");
            // Two items of 2 and 1 at price 10, dated two days back.
            Exec("insert into db_orderitem(orderitem_id,orderitem_order,orderitem_company,orderitem_member,orderitem_goods,orderitem_idapi,orderitem_statu,orderitem_sellnumber,orderitem_price,orderitem_paytype,orderitem_adddate)"
                + " values(166401,166401,1664,1665,1664,'1664',3,2,10,3,now()-interval 2 day),(166402,166401,1664,1665,1664,'1664',3,1,10,3,now()-interval 2 day)");
            // Concatenates order statu, order isafter, item statu and item afternumber, e.g.
            // "5152".
            Func<string> state = () => Row("select order_statu,order_isafter,orderitem_statu,orderitem_afternumber from db_order join db_orderitem on orderitem_order=order_id where orderitem_id=166401").Values.Aggregate("", (a, v) => a + Convert.ToInt32(v));
            // Without the member session the item after-sale is refused.
            Assert.Equal(-1, MallBLL.MallItemAfter(Db, "166401", "166401", "", "").code);
            Assert.Equal(0, MallBLL.MallItemAfter(Db, "166401", "166401", "", "M1665").code);
            Assert.Equal("5152", state());
            Assert.Equal(0, MallBLL.MallItemAfterCancel(Db, "166401", "166401", "").code);
            // Cancelling the item after-sale restores statu 3 on both the order and the item, with
            // nothing in after-sale.
            Assert.Equal("3030", state());

            // 退货并同意: 余额支付的退回会员余额, 库存回来
            Assert.Equal(0, MallBLL.MallItemAfter(Db, "166401", "166401", "", "M1665").code);
            Assert.Equal(0, MallBLL.MallItemComplete(Db, "166401", "166401", "").code);
            Assert.Equal(7, Convert.ToInt32(Row("select orderitem_statu from db_orderitem where orderitem_id=166401")["orderitem_statu"]));
            // The refund is 2 × 10 = 20, recorded on the order and returned to the member's
            // balance. Stock rises from 10 to 12.
            Assert.Equal(new[] { 20m, 20m, 12m }, new[] { Dec("select order_aftermoney from db_order where order_id=166401"), Dec("select member_money from db_member where member_id=1665"), Dec("select goods_stock from db_goods where goods_id=1664") });
            var money = Row("select money_class,money_money,money_memo from db_money where money_orderbianhao='B166401'");
            // The refund is written as a money row on the order number.
            Assert.Equal(new object[] { "消费", 20m, "消费退款" }, new[] { money["money_class"], Convert.ToDecimal(money["money_money"]), money["money_memo"] });
        }

        private const string WeixinFail = "{\"errcode\":-1,\"errmsg\":\"微信平台不可用\"}";

        [Fact]
        public void Live_AddThroughWechatFails_RoomsPageUpdateFetchDelete()
        {
            Company(1670, ",company_jointype,company_appid,company_secret", ",1,'wx1670','sec'");
            var info = new Dictionary<string, object> { { "live_company", 1670 }, { "live_name", "新品直播" }, { "live_share", "s.jpg" }, { "live_cover", "c.jpg" }, { "live_feeds", "f.jpg" } };
            ReturnModel add = LiveBLL.LiveInsert(Db, info, "");
            // A failed WeChat call returns -1, and no live row is added for the company.
            Assert.Equal(new object[] { -1, WeixinFail }, new object[] { add.code, add.msg });
            Assert.Equal(0m, Dec("select count(*) from db_live where live_company=1670"));

            // Rooms are seeded directly, since adding through WeChat cannot succeed here.
            Exec("insert into db_live(live_company,live_api,live_idapi,live_name,live_statu,live_isok) values(1670,'wx','r1',N'一号间',1,1),(1670,'wx','r2',N'二号间',2,1)");
            // This page filters on the key "company", not on live_company.
            PageModel page = LiveBLL.LivePage(Db, 1, 10, new Dictionary<string, object> { { "company", 1670 } }, "order by live_id", "");
            Assert.Equal(2, page.count);
            var rows = (List<Dictionary<string, object>>)page.list;
            int id = Convert.ToInt32(rows[0]["live_id"]), id2 = Convert.ToInt32(rows[1]["live_id"]);
            Assert.Equal(0, LiveBLL.LiveUpdate(Db, new Dictionary<string, object> { { "live_id", id }, { "live_name", "首场" } }, "").code);
            // One call updates the display order of several rooms.
            Assert.Equal(0, LiveBLL.LiveUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "live_id", id }, { "live_order", 2 } }, new Dictionary<string, object> { { "live_id", id2 }, { "live_order", 1 } } }, "").code);
            var one = (Dictionary<string, object>)LiveBLL.LiveOne(Db, id).data;
            Assert.Equal(new object[] { "首场", 2 }, new object[] { one["live_name"], Convert.ToInt32(one["live_order"]) });
            // 从微信取直播间状态: 替身失败, 行不变
            ReturnModel fetch = LiveBLL.LiveWXGet(Db, "1670", "");
            // Fetching room states fails, and the rows are left as they are.
            Assert.Equal(new object[] { -1, WeixinFail }, new object[] { fetch.code, fetch.msg });
            // Deleting a room succeeds and removes only that row.
            Assert.Equal(0, LiveBLL.LiveDelete(Db, id2, "").code);
            Assert.Equal(1m, Dec("select count(*) from db_live where live_company=1670"));
        }

        [Fact]
        public void LiveGoodsAndRoomGoods_WechatCallsFail_RowsPageUpdateDelete()
        {
            Company(1671, ",company_jointype,company_appid,company_secret", ",1,'wx1671','sec'");
            ReturnModel add = LiveBLL.LiveGoodsInsert(Db, new Dictionary<string, object> { { "livegoods_company", 1671 }, { "livegoods_name", "酱鸭" }, { "livegoods_pic", "p.jpg" } }, "");
            Assert.Equal(new object[] { -1, WeixinFail }, new object[] { add.code, add.msg });
            // g1 has statu 2 and g2 has statu 0. Their WeChat ids are "g1" and "g2".
            Exec("insert into db_livegoods(livegoods_company,livegoods_api,livegoods_idapi,livegoods_name,livegoods_statu,livegoods_price) values(1671,'wx','g1',N'酱鸭',2,30),(1671,'wx','g2',N'卤蛋',0,2)");
            Exec("insert into db_live(live_company,live_api,live_idapi,live_name) values(1671,'wx','r1671',N'间1671')");
            int live = Convert.ToInt32(Dec("select live_id from db_live where live_company=1671"));
            var goods = DALHelp.Selects(Db, "select livegoods_id,livegoods_idapi from db_livegoods where livegoods_company=1671 order by livegoods_id");
            int g1 = Convert.ToInt32(goods[0]["livegoods_id"]), g2 = Convert.ToInt32(goods[1]["livegoods_id"]);

            // 审核过的商品改价: 微信同步失败只记日志, 库里照改
            Assert.Equal(0, LiveBLL.LiveGoodsUpdate(Db, new Dictionary<string, object> { { "livegoods_id", g1 }, { "livegoods_price", 28 } }, "").code);
            Assert.Equal(28m, Dec("select livegoods_price from db_livegoods where livegoods_id=" + g1));
            // A batch update sets isok on g2.
            Assert.Equal(0, LiveBLL.LiveGoodsUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "livegoods_id", g2 }, { "livegoods_isok", 1 } } }, "").code);
            Assert.Equal(1, Convert.ToInt32(LiveBLL.LiveGoodsOne(Db, g2).data["livegoods_isok"]));
            foreach (ReturnModel r in new[] { LiveBLL.LiveGoodsStatu(Db, "1671", new List<string> { "g1" }, ""), LiveBLL.LiveGoodsWXGet(Db, "1671", ""), LiveBLL.LiveGoodsDelete(Db, g2, ""),
                LiveBLL.RoomGoodsInsert(Db, "1671", live.ToString(), "r1671", goods) })
            {
                Assert.Equal(new object[] { -1, WeixinFail }, new object[] { r.code, r.msg });
            }
            // The failed room-goods insert leaves no rows behind.
            Assert.Equal(0m, Dec("select count(*) from db_roomgoods where roomgoods_live=" + live));
            // The failed delete of g2 keeps both goods.
            Assert.Equal(2m, Dec("select count(*) from db_livegoods where livegoods_company=1671"));

            // 直播间的商品: 已上架的不再列入可选
            Exec("insert into db_roomgoods(roomgoods_company,roomgoods_livegoods,roomgoods_live) values(1671,'" + g1 + "'," + live + ")");
            PageModel room = LiveBLL.RoomGoodsPage(Db, 1, 10, new Dictionary<string, object> { { "roomgoods_live", live } }, "");
            Assert.Equal("酱鸭", Assert.Single((List<Dictionary<string, object>>)room.list)["livegoods_name"]);
            // With live_id given, goods already placed in that room are left out, so only the
            // second one is listed.
            PageModel free = LiveBLL.LiveGoodsPage(Db, 1, 10, new Dictionary<string, object> { { "livegoods_company", 1671 }, { "live_id", live } }, "", "");
            Assert.Equal("卤蛋", Assert.Single((List<Dictionary<string, object>>)free.list)["livegoods_name"]);
            Assert.Equal(0, LiveBLL.RoomGoodsDelete(Db, Convert.ToInt32(((List<Dictionary<string, object>>)room.list)[0]["roomgoods_id"])).code);
            // Once g1 is taken out of the room, both goods are selectable again.
            Assert.Equal(2, LiveBLL.LiveGoodsPage(Db, 1, 10, new Dictionary<string, object> { { "livegoods_company", 1671 }, { "live_id", live } }, "", "").count);
        }

        [Fact]
        public void ShopGoods_AddFromTemplateThroughWechatFails_DuplicatePageUpdateStatu()
        {
            Company(1672, ",company_appid,company_secret", ",'wx1672','sec'");
            Member(1673, 1672, ",member_sessionid", ",'M1673'");
            Exec("insert into db_goods(goods_id,goods_company,goods_name,goods_price) values(1672,1672,N'商品1672',15)");
            var info = new Dictionary<string, object> { { "shopgoods_company", 1672 }, { "shopgoods_goods", 1672 }, { "shopgoods_member", 0 }, { "shopgoods_name", "商品1672" }, { "shopgoods_pic", "p.jpg" } };
            ReturnModel add = LiveBLL.ShopGoodsInsert(Db, info, "");
            // Unlike the live calls, only the errmsg text comes back here.
            Assert.Equal(new object[] { -1, "微信平台不可用" }, new object[] { add.code, add.msg });
            // The member's app insert needs a shop template (member 0) for the goods.
            Assert.Equal("直播商品模板不存在，请联系商城管理员", LiveBLL.ShopGoodsInsertApp(Db, "wx1672", "1672", "M1673").msg);

            // 商城的模板 (shopgoods_member 0) 与会员的一件
            Exec("insert into db_shopgoods(shopgoods_company,shopgoods_goods,shopgoods_member,shopgoods_name,shopgoods_url,shopgoods_idapi,shopgoods_statu) values(1672,1672,0,N'商品1672','pages/goods?id=1672','s0',1),(1672,1672,1673,N'商品1672','u','s1',1)");
            // A second template for the same goods, or a second copy for the same member, is
            // refused before any WeChat call.
            Assert.Equal("小商店商品重复", LiveBLL.ShopGoodsInsert(Db, info, "").msg);
            Assert.Equal("小商店商品重复", LiveBLL.ShopGoodsInsertApp(Db, "wx1672", "1672", "M1673").msg);
            Exec("delete from db_shopgoods where shopgoods_member=1673");
            // With the member's copy removed, the app insert reaches WeChat and fails there.
            ReturnModel app = LiveBLL.ShopGoodsInsertApp(Db, "wx1672", "1672", "M1673");
            Assert.Equal(new object[] { -1, "微信平台不可用" }, new object[] { app.code, app.msg });
            Exec("insert into db_shopgoods(shopgoods_company,shopgoods_goods,shopgoods_member,shopgoods_name,shopgoods_idapi,shopgoods_statu) values(1672,1672,1673,N'商品1672','s1',1)");

            PageModel page = LiveBLL.ShopGoodsPage(Db, 1, 10, new Dictionary<string, object> { { "shopgoods_company", 1672 } }, "order by shopgoods_id", "");
            Assert.Equal(2, page.count);
            // The second row in id order is the member's copy.
            int mine = Convert.ToInt32(((List<Dictionary<string, object>>)page.list)[1]["shopgoods_id"]);
            Assert.Equal("s1", LiveBLL.ShopGoodsOne(Db, mine).data["shopgoods_idapi"]);
            // Changing the member to 0 would clash with the existing template.
            Assert.Equal("小商店商品重复", LiveBLL.ShopGoodsUpdate(Db, new Dictionary<string, object> { { "shopgoods_id", mine }, { "shopgoods_member", 0 } }, "").msg);
            Assert.Equal("微信平台不可用", LiveBLL.ShopGoodsUpdate(Db, new Dictionary<string, object> { { "shopgoods_id", mine }, { "shopgoods_member", 1673 }, { "shopgoods_name", "改名" } }, "").msg);
            // 审核状态: 微信取不到, 不改
            Assert.Equal(0, LiveBLL.ShopGoodsStatu(Db, "1672", new List<string> { "s0", "s1" }, "").code);
            // Both statuses stay at 1, so the sum is 2.
            Assert.Equal(2m, Dec("select sum(shopgoods_statu) from db_shopgoods where shopgoods_company=1672"));
            ReturnModel del = LiveBLL.ShopGoodsDelete(Db, mine, "M1673", "");
            Assert.Equal(new object[] { -1, WeixinFail }, new object[] { del.code, del.msg });
            // The failed delete leaves the row with its original name.
            Assert.Equal("商品1672", LiveBLL.ShopGoodsOne(Db, mine).data["shopgoods_name"]);
        }

        [Fact]
        public void WeixinPay_NativeMicroQueryTransfersReceiver_StandInAnswersUnpaidOrFailed()
        {
            Config();
            Company(1674, ",company_appid,company_secret", ",'wx1674','sec'");
            // 扫码充值: 档位, 平台公司 (CompanyById 把 "1" 换成 库序号*10000+1, 各类共用) 开通支付后下单, 替身不给二维码
            Exec("insert into db_smsrule(smsrule_id,smsrule_company,smsrule_name,smsrule_money,smsrule_numbe) values(1674,1674,N'短信1000条',50,1000)");
            // Tier "1675" does not exist, so the request is refused before payment.
            Assert.Equal("充值档位不存在", WeixinPayBLL.NativeBuildPay(Db, "1675", "1674", "1674", "0", 0, "c1").msg);
            // For example, index 2 gives 20001.
            int platform = Db * 10000 + 1;
            try
            {
                // Adds the platform company only if it is missing.
                Exec("insert into db_company(company_id,company_isok) select " + platform + ",1 where not exists(select 1 from db_company where company_id=" + platform + ")");
            }
            catch (Exception)
            {
                // 并行的测试类可能同时加上
            }
            // Fills in pay settings only where one is empty, so values already set are kept.
            Exec("update db_company set company_appid2='wxp',company_mchid='mchp',company_mchkey='keyp' where company_id=" + platform + " and (company_appid2='' or company_mchid='' or company_mchkey='')");
            // The false argument reloads the platform company into the cache, so the next call
            // sees the settings.
            GestDao.CompanyById(Db, "1", false);
            int logged = WxPayLog().Length;
            ReturnModel native = WeixinPayBLL.NativeBuildPay(Db, "1674", "1674", "1674", "0", 0, "c1");
            // No QR code comes back, so attr is empty.
            Assert.Equal(new object[] { -1, "系统错误", "" }, new object[] { native.code, native.msg, native.attr });
            // The log entry for this call has an empty order id before "|".
            Assert.Contains("\t|System.InvalidOperationException: 微信支付不可用", WxPayLog().Substring(logged));

            // 付款码支付: 未开通时不支持; 开通后替身回答失败 (未付)
            Assert.Equal("暂不支持在线支付", WeixinPayBLL.MicroPaySubmit(Db, "1674", "1674", "B1674", "134567890123456789", "12.50").msg);
            Exec("update db_company set company_mchid='mch1674',company_mchkey='key1674',company_cert='c1674.p12' where company_id=1674");
            // Reloads the cache so the newly set merchant settings take effect.
            GestDao.CompanyById(Db, "1674", false);
            ReturnModel micro = WeixinPayBLL.MicroPaySubmit(Db, "1674", "1674", "B1674", "134567890123456789", "12.50");
            Assert.NotEqual(0, micro.code);
            Assert.Equal("return_code=FAIL<br>return_msg=微信支付不可用", micro.msg);
            var query = new WeixinPay.Lib.WxPayData();
            query.SetValue("out_trade_no", "B1674");
            // Queries with a default PayConfig. The out value reports the payment state.
            WeixinPayBLL.Query(new WeixinPay.Lib.PayConfig(), query, out int succ);
            Assert.Equal(2, succ); // 非 ORDERNOTEXIST: 仍当支付中

            // 企业付款与分账接收方: 证书未上传时拦下; 有证书时替身回答失败
            Cert("c1674.p12", false);
            // A missing certificate file stops the transfer before any WeChat call.
            Assert.Equal("公司微信证书未上传，无法付款", WeixinPayBLL.Transfers(Db, "1674", "o1674", "T1674", 5m, 1).msg);
            Cert("c1674.p12");
            var receiver = new Dictionary<string, string> { { "type", "PERSONAL_OPENID" }, { "account", "o1674" }, { "relation_type", "PARTNER" } };
            foreach (ReturnModel r in new[] { WeixinPayBLL.Transfers(Db, "1674", "o1674", "T1674", 5m, 1), WeixinPayBLL.AddReceiver(Db, "wx1674", receiver, 1),
                WeixinPayBLL.MallCommissionFinish(Db, "wx1674", "B1674", "WX1674", "无需分帐"), WeixinPayBLL.MallRefund(Db, "1674", "B1674", "R1674", 30m, 10m, 1, 1) })
            {
                Assert.Equal(new object[] { 99, "微信支付不可用" }, new object[] { r.code, r.msg });
            }
        }
    }
}
