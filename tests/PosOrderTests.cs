/*
 * Drives orders from POS-side sources through to the kitchen, each test entering by a different
 * route: a raw ticket on port 9100, a JSON post to the OrderSelf API, or a direct call to an order
 * BLL. Each test first opens a stub network printer and, except the type 6/15 theory, a hub
 * screen. Kitchen then seeds store 1's routing in the local database and clears caches, and only
 * after that is the order sent. AssertReached waits for the screen's showPerson message and the
 * next print job, then looks for the dish name's GBK bytes in that job. The tests change shared
 * static settings (Form1.config.databasetype, connstr2, store_kdstype), so each one sets the
 * values it needs itself.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Text;
using CyriFen;
using KdsServer;
using Microsoft.AspNet.SignalR.Client;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Npgsql;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>POS 的订单 (类型 0 的小票, 自助点餐, YST) 经本机的 BLL (store_kdstype 1) 到厨房屏和出品打印机</summary>
    public class PosOrderTests
    {
        /// <summary>
        /// Dish names are encoded with this code page both when building tickets and when searching
        /// print output, so the byte comparison in AssertReached matches.
        /// </summary>
        static readonly Encoding gbk = Encoding.GetEncoding("GBK");

        /// <summary>门店 1 的出品路由: 档口 9201 不分菜品, 工序 9201 由厨师 9201 (登录 9201) 做; 出品单打到 printer</summary>
        static void Kitchen(NetPrinter printer)
        {
            // Works on the local database picked by Form1.datas_indexlocal. The first loop removes
            // every store-1 row, including earlier orders (cyorder, cygoods, cygongxu), so later
            // cygoods queries see only rows from the current test.
            var db = DBHelper.DBNList[Form1.datas_indexlocal];
            // Each table name doubles as its column prefix, e.g. "kds" gives "delete from db_kds
            // where kds_store=1".
            foreach (string t in "cyorder,cygoods,cygongxu,kds,kdsperson,person,print,printd,pditem".Split(','))
                db.ExecuteNonQuery("delete from db_" + t + " where " + t + "_store=1");
            // Id-9201 rows are deleted before insert so reruns do not collide. The rows chain
            // together: goods 9201 has idapi '501', the item id the orders use. kdsperson joins
            // kds 9201 to process 9201 and login 9201. Template 9201 filters cygongxu_login on
            // ',9201,', and the printer row points at that template and at the stub printer's
            // port.
            foreach (string sql in new[] {
                "delete from db_store where store_id=1", "delete from db_login where login_id=9201", "delete from db_gongxu where gongxu_id=9201", "delete from db_goods where goods_id=9201",
                "insert into db_store(store_id,store_company,store_name,store_isok,store_enddate,store_mokuai,store_setting,store_cyordertime,store_kdstype) values(1,1,N'测试门店',1,'2099-01-01',16,0,0,1)",
                "insert into db_goods(goods_id,goods_company,goods_store,goods_name,goods_idapi,goods_type,goods_cate2,goods_shunxu,goods_price,goods_timestr,goods_time,goods_pointstr,goods_unit1) values(9201,1,1,N'宫保鸡丁','501',1,0,0,38,'',0,'',N'份')",
                "insert into db_kds(kds_id,kds_company,kds_store,kds_name,kds_isok,kds_goodstype,kds_catetype,kds_methodtype,kds_order) values(9201,1,1,N'热菜',1,0,0,0,0)",
                "insert into db_kdsperson(kdsperson_id,kdsperson_company,kdsperson_store,kdsperson_kds,kdsperson_person,kdsperson_gongxu,kdsperson_login,kdsperson_saletype,kdsperson_isfinish) values(9201,1,1,9201,'',9201,',9201,','',0)",
                "insert into db_login(login_id,login_company,login_code,login_name,login_isok,login_type,login_store1,login_iskds,login_kdsmode,login_kdsset,login_saletype,login_areas,login_kds) values(9201,1,'k9201',N'热菜屏',1,1,1,1,1,'','','','')",
                "insert into db_person(person_id,person_company,person_name,person_isok,person_store,person_type,person_goodstype,person_catetype,person_methodtype,person_gongxu,person_login,person_inline,person_saletype) values(9201,1,N'张厨',1,1,4,0,0,0,',9201,',',9201,',1,'')",
                "insert into db_gongxu(gongxu_id,gongxu_company,gongxu_name,gongxu_type,gongxu_isok,gongxu_type1,gongxu_type2,gongxu_type3) values(9201,1,N'炒',1,1,0,0,0)",
                "insert into db_printd(printd_id,printd_company,printd_store,printd_name,printd_times,printd_type,printd_isok,printd_iscode,printd_ishead,printd_isfoot) values(9201,1,1,N'出品单',1,1,1,1,1,1)",
                "insert into db_pditem(pditem_id,pditem_company,pditem_store,pditem_printd,pditem_field,pditem_type,pditem_value3) values(9201,1,1,9201,'cygongxu_login',1,',9201,')",
                "insert into db_print(print_id,print_company,print_store,print_name,print_isok,print_ip,print_port,print_printd,print_type) values(9201,1,1,N'热菜打印机',1,'127.0.0.1','" + printer.Port + "',',9201,',1)" })
                db.ExecuteNonQuery(sql);
            // Drops cached lookups so the rows just written are read instead of routing cached by
            // an earlier test.
            Utils.RemoveAllCache();
            // Sets the in-process value to "1", matching store_kdstype in the store row inserted
            // above.
            Form1.store_kdstype = "1";
        }

        /// <summary>以登录 9201 连上 KdsHub 的厨房屏, 记下收到的 showPerson/showArea</summary>
        static HubConnection Screen(BlockingCollection<string> got)
        {
            // Handlers are attached to the proxy before Start, because a classic SignalR client
            // subscribes to hub methods when the connection starts.
            var conn = new HubConnection(Form1.config.kdsurl);
            var hub = conn.CreateHubProxy("KdsHub");
            foreach (string m in new[] { "showPerson", "showArea" })
                hub.On<string>(m, a => got.Add(m + ":" + a));
            conn.Start().Wait();
            // Identifies this connection as login 9201, the cook screen seeded in Kitchen; the
            // invoke is waited on so it finishes before any order is sent.
            hub.Invoke("UserConnected", "1", "9201", "pos1", "1").Wait();
            // Callers wrap the connection in a using block, so it is disposed when the test ends.
            return conn;
        }

        /// <summary>屏收到新单的提示, 出品单 (GBK) 上有菜名</summary>
        static void AssertReached(BlockingCollection<string> got, NetPrinter printer, string dish)
        {
            // Waits up to 20 seconds for the first message; on timeout the assertion fails with
            // the given text.
            Assert.True(got.TryTake(out string msg, 20000), "屏没有收到消息");
            Assert.Equal("showPerson:", msg); // 点单的提示文字为空 (DataBLL.CreateText), 屏据此刷新
            // NextJob waits up to 10 seconds and yields null when no job arrives, which the next
            // assertion reports.
            byte[] job = printer.NextJob(10000);
            Assert.NotNull(job);
            // Both byte arrays become comma-joined decimal strings so Contains does a
            // byte-sequence search, e.g. bytes {1,2,3} turn into "1,2,3".
            Assert.Contains(string.Join(",", gbk.GetBytes(dish)), string.Join(",", job));
        }

        /// <summary>
        /// Posts the JSON-serialized body to {kdsurl}/Api/{name} and returns the response text;
        /// name "OrderSelf" posts to ".../Api/OrderSelf".
        /// </summary>
        static string Post(string name, object body) => new NetHelper { Url = Form1.config.kdsurl + "/Api/" + name, Method = NetHelper.RequestMethod.POST, PostData = JsonConvert.SerializeObject(body) }.SendRequest();

        [Fact]
        public void Type0Ticket_ReadsPosPostgres_ReachesScreenAndPrinter()
        {
            // Every test here calls Start first, so whichever test runs first brings the program
            // up.
            KdsProgram.Start();
            var got = new BlockingCollection<string>();
            using (var printer = new NetPrinter())
            using (Screen(got))
            {
                Kitchen(printer);
                // One timestamp is shared by the POS rows and the ticket text, so the ticket's
                // time equals the bill's open_time.
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Type "0" plus connstr2 aim ticket handling at the Postgres database built below,
                // which the test name says is read for this type.
                Form1.config.databasetype = "0";
                Form1.config.connstr2 = "Server=127.0.0.1;Database=kds_pos;User Id=kds;Password=kds;";
                // POS 的库 (canyin 模式): DataBLL 读的表和一张单 (bs B001, 一道宫保鸡丁)
                string sql = "drop schema if exists canyin cascade; create schema canyin;";
                // Rebuilds the canyin schema from nothing: the cascade drop removes a previous
                // run's tables, then each definition is appended as "create table canyin.<def>;"
                // with only the listed columns.
                foreach (string t in new[] { "biz_bs(id int,code text,point_id int,sale_type_id int,people_qty int,open_time timestamp,settle_shift_id int)",
                    "arch_point(id int,code text,name text,area_id int)", "arch_area(id int,name text)", "arch_sale_type(id int,name text)", "arch_shift(id int,name text)",
                    "biz_ss(id int,bs_id int,create_time timestamp,service_mode int,ss_type text,ss_remark text)",
                    "o2o_takeout_order(id int,bs_id int,sn text,de_from int)", "o2o_takeout_from(id int,name text)", "o2o_takeout_detail(order_id int,xd_date timestamp,de_date timestamp,is_book int)",
                    "biz_sc(id int,ss_id int,bs_id int,item_id int,method_text text,create_time timestamp,item_size_id int,item_type int,temp_item_name text,pkg_flg int,pkg_sc_id int,orig_qty numeric,last_qty numeric,sort_order int,unit_id int,serve_way_id int,barcode text,last_subtotal numeric,disc_flg int,source_sc_id int)",
                    "arch_item(id int,name text)", "arch_size(id int,name text)", "arch_item_unit(id int,name text)", "arch_item_temp(id int,small_class_id int)", "biz_sc_expansion(sc_id int,auxiliary_unit_qty numeric,auxiliary_unit_id int)" })
                    sql += "create table canyin." + t + ";";
                sql += "insert into canyin.arch_area values(1,'大厅'); insert into canyin.arch_point values(1,'A08','A08',1); insert into canyin.arch_sale_type values(1,'堂食');"
                    + "insert into canyin.arch_shift values(1,'午市'); insert into canyin.biz_bs values(1,'B001',1,1,4,'" + now + "',1);"
                    + "insert into canyin.biz_ss values(11,1,'" + now + "',1,'',''); insert into canyin.arch_item values(501,'宫保鸡丁'); insert into canyin.arch_item_unit values(1,'份');"
                    + "insert into canyin.biz_sc values(111,11,1,501,'','" + now + "',-1,1,'',0,null,1,1,1,1,0,'',38,0,null);";
                // The whole semicolon-separated script runs as one command text on a single
                // connection, closed by the using block before the ticket is sent.
                using (var pg = new NpgsqlConnection(Form1.config.connstr2))
                {
                    pg.Open();
                    new NpgsqlCommand(sql, pg).ExecuteNonQuery();
                }
                // POS 打到 9100 的点单: ESC @, GS ! 0x13 大字 "点单", 营业流水, 时间
                var ticket = new List<byte> { 27, 64, 29, 33, 19 };
                ticket.AddRange(gbk.GetBytes("点单"));
                ticket.AddRange(new byte[] { 29, 33, 0, 10 });
                // B001 is the same code as the bill inserted above, and the time line repeats its
                // open time.
                ticket.AddRange(gbk.GetBytes("营业流水：B001\n时间：" + now + "\n宫保鸡丁  1份\n\n"));
                // Send returns the first byte the listener answers with; 1 is the accepted answer,
                // while ShortTicket_Answers0x12_MakesNoOrder expects 0x12 for a truncated ticket.
                Assert.Equal(1, TicketTests.Send(ticket.ToArray()));
                AssertReached(got, printer, "宫保鸡丁");
            }
        }

        [Fact]
        public void SelfOrder_PostedToApi_ReachesScreenAndPrinter()
        {
            KdsProgram.Start();
            var got = new BlockingCollection<string>();
            using (var printer = new NetPrinter())
            using (Screen(got))
            {
                Kitchen(printer);
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // A single dish line; menu_id "501" matches goods 9201's idapi, and sizename "大份"
                // is read back from db_cygoods afterwards.
                string ret = Post("OrderSelf", new
                {
                    ordertype = "点单",
                    orderInfo = new { order_id = "S9201", renshu = 2, adddate = now, saletype = "堂食", area_name = "A08", area_parent = "大厅", area_id = "1" },
                    menuList = new[] { new { orderdes_id = "S9201-1", menu_id = "501", menu_type = "1", menu_parent = "0", menu_name = "宫保鸡丁", method_name = "", pkgparent = "0",
                        numbe = 1, numbetrue = 1, unit_name = "份", serveway = "0", ispkg = "0", adddate = now, sizename = "大份" } }
                });
                // The reply must carry code as the string "0"; a numeric 0 would not match this
                // text.
                Assert.Contains("\"code\":\"0\"", ret);
                AssertReached(got, printer, "宫保鸡丁");
                // Kitchen removed earlier store-1 cygoods rows, so the scalar comes from this
                // order's only line.
                Assert.Equal("大份", DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select cygoods_sizename from db_cygoods where cygoods_store=1"));
            }
        }

        [Fact]
        public void Type7Ticket_ParsedAsYstOrder_ReachesScreenAndPrinter()
        {
            KdsProgram.Start();
            var got = new BlockingCollection<string>();
            using (var printer = new NetPrinter())
            using (Screen(got))
            {
                Kitchen(printer);
                // Type 7 tickets are text with #x…#x markers rather than a database read, so
                // connstr2 plays no part here.
                Form1.config.databasetype = "7";
                DateTime now = DateTime.Now;
                // 类型 7 的 POS 用 #t 单类, #a 台号, #b 单号, #r 人数, #p 打印时间, #d 下单时间, #loop 菜品 (套餐|类别|菜名|数量|单位|..) 标出各项
                byte[] ticket = gbk.GetBytes("\x1b@#t总单#t\n#aA08#a\n#c大厅#c\n#b0012#b\n#r2#r\n#p" + now.ToString("yyyy-MM-dd HH:mm:ss") + "#p\n#d"
                    + now.AddSeconds(-5).ToString("HH:mm:ss") + "#d\n#loop|热菜|宫保鸡丁|1|份|||#loop\n");
                Assert.Equal(1, TicketTests.Send(ticket));
                AssertReached(got, printer, "宫保鸡丁");
                // 没有打印时间 (#p) 的单以收到的时间下单
                Assert.Equal(1, TicketTests.Send(gbk.GetBytes("\x1b@#t总单#t\n#aA09#a\n#c大厅#c\n#b0013#b\n#r2#r\n#loop|热菜|宫保鸡丁|1|份|||#loop\n")));
                AssertReached(got, printer, "宫保鸡丁");
                // 等叫的菜 (菜名带 [等叫]) 之后的菜照常出, 不等叫
                Assert.Equal(1, TicketTests.Send(gbk.GetBytes("\x1b@#t总单#t\n#aA10#a\n#c大厅#c\n#b0014#b\n#r2#r\n#loop|热菜|鱼香肉丝[等叫]|1|份|||@|热菜|宫保鸡丁|1|份|||#loop\n")));
                // Only the next print job is checked, and here it must hold the first dish's name.
                AssertReached(got, printer, "鱼香肉丝");
                // Ordering by cygoods_id desc picks the newest 宫保鸡丁 row, the one from the third
                // ticket, whose serveway must be 0.
                Assert.Equal(0, Convert.ToInt32(DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select top 1 cygoods_serveway from db_cygoods where cygoods_store=1 and cygoods_goodsname=N'宫保鸡丁' order by cygoods_id desc")));
            }
        }

        /// <summary>类型 6 和 15 的单从 POS 自己的 SQL Server 读 (这里跑不了); 读出的行 (DataSHBLL / DataCmomoBLL 取的列) 交本机的 BLL: 分给厨师 9201, 带出品单</summary>
        [Theory]
        [InlineData("6")]
        [InlineData("15")]
        public void Type6And15_PosRows_RouteToCookWithPrintList(string type)
        {
            // No screen connects here; the BLL is called directly and its JSON result is checked
            // instead.
            KdsProgram.Start();
            using (var printer = new NetPrinter())
            {
                Kitchen(printer);
                string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // The ss idapi is built from the type, e.g. "601" for type 6 and "1501" for type
                // 15.
                var ss = new { idapi = type + "01", saletype = "", datetime = now, memo = "", renshu = 2, area_idapi = "1", area_name = "A08", area_parent = "大厅" };
                // The line's idapi is type plus "011" (e.g. "6011"), and goods_idapi "501" maps it
                // to goods 9201.
                var row = new { cygoods_type = 1, idapi = type + "011", goods_idapi = "501", goods_cate2api = "0", cygoods_pkgflg = 0, addtype = 0, cygoods_pkgparentapi = "0", goods_name = "宫保鸡丁",
                    goods_numbe = 1, unit_name = "份", datetime = now, goods_memo = "", memo = "", cygoods_method = "", serveway = "", istemp = 0, cygoods_order = 1, cygoods_sizename = "", cygoods_price = 38 };
                // list2 to list5 are sent as empty arrays and datas_index is 0.
                string args = JsonConvert.SerializeObject(new { company = "1", store = "1", ordertype = "点单", ssList = new[] { ss }, list = new[] { row }, list2 = new object[0], list3 = new object[0], list4 = new object[0], list5 = new object[0], datas_index = 0 });
                // The same args go to KdsOrderSH for "6" and to KdsOrderCmomo for "15".
                JObject ret = JObject.Parse(type == "6" ? BLL.KdsOrderSHBLL.KdsOrderSH(args) : BLL.KdsOrderCmomoBLL.KdsOrderCmomo(args));
                // The first login chosen is cook screen 9201; the first process entry names the
                // dish, and its print list holds the stub printer's port.
                Assert.Equal("9201", (string)ret["loginlist"][0]);
                Assert.Equal("宫保鸡丁", (string)ret["gongxulist"][0]["cygoods_goodsname"]);
                Assert.Equal(printer.Port.ToString(), (string)ret["gongxulist"][0]["printlist"][0]["print_port"]);
            }
        }
    }
}
