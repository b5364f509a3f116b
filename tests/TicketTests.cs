/*
 * Builds ESC/POS tickets in two layouts (database types 98 and 95) and writes them to the listener
 * on local port 9100. Route seeds a store-1 path keyed by an id, from dish to display, cook, print
 * template and stub printer, with a TV screen at id+1. UseType starts the program, sets the type
 * and starts the DataMTBLL timers if they are absent. OrderThenBack sends an order ticket split in
 * two writes, checks both screens and the print job, then sends a refund ticket and expects the
 * cook to be told. Send is shared with PosOrderTests; the last test checks that a truncated ticket
 * is answered with 0x12 and queues no order.
 */
using System;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using CyriFen;
using KdsServer;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>收银机打到 9100 的小票 (ESC/POS, GBK) 经 Listener -> DataMTBLL -> KdsOrder*BLL 到厨房屏和厨房打印机 (store_kdstype 1)</summary>
    public class TicketTests
    {
        static readonly Encoding Gbk = Encoding.GetEncoding("GBK");
        /// <summary>
        /// Fixed byte prefixes that Bytes splices between text segments.
        /// </summary>
        static readonly byte[] At = { 27, 64 }, Big = { 29, 33, 17 }, Small = { 29, 33, 0 }, Bold0 = { 27, 69, 0 };
        /// <summary>
        /// A 48-dash separator line, ending with a newline.
        /// </summary>
        static readonly string Line = new string('-', 48) + "\n";

        /// <summary>
        /// Strings are GBK-encoded and byte arrays pass through as they are; any other argument
        /// type throws on the cast.
        /// </summary>
        static byte[] Bytes(params object[] parts) => parts.SelectMany(p => p is string s ? Gbk.GetBytes(s) : (byte[])p).ToArray();

        /// <summary>美团制作分单: 一张一道菜</summary>
        static byte[] MtTicket(string title, string no, string dish) => Bytes(At, Big, Bold0, title + "\n", Small, "桌号: A1\n人数: 4\n" + Line,
            Bold0, dish, Big, Bold0, "1/份\n" + Line, Small, "单号: " + no + "\n时间: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + "\n");

        /// <summary>客如云堂口单: 一张一道菜</summary>
        static byte[] KryTicket(string title, string no, string dish, string time) => Bytes(At, Big, title, Small, "\n" + Line,
            Big, "流水号:" + no, Small, "\n桌台号:A2", Small, "\n人数:4\n" + Line, "菜品            数量\n" + Line,
            At, Big, "1." + dish, Small, "  ", Big, "1/份\n" + Line, "开单:" + time, Small, "\n操作:" + time, Small, "\n");

        /// <summary>发到 9100 (给了 split 时分两次写, 中间停 20 毫秒), 返回收银机收到的应答字节</summary>
        internal static int Send(byte[] ticket, int split = 0)
        {
            // With split 0 the first write is empty and there is no pause, so the ticket goes in
            // one write. With split 60, bytes 0–59 go first, then after 20 ms the rest.
            using (var c = new TcpClient("127.0.0.1", 9100))
            {
                c.GetStream().Write(ticket, 0, split);
                Thread.Sleep(split > 0 ? 20 : 0);
                c.GetStream().Write(ticket, split, ticket.Length - split);
                // Returns the listener's one-byte answer, or -1 if it closes the connection
                // without replying.
                return c.GetStream().ReadByte();
            }
        }

        /// <summary>
        /// Runs against the same local database as PosOrderTests.Kitchen.
        /// </summary>
        static void Exec(string sql) => DBHelper.DBNList[Form1.datas_indexlocal].ExecuteNonQuery(sql);

        /// <summary>门店 1 的一条出菜路线: 菜品 -> 显示屏 id (只做这道菜) -> 工序 id 的厨师 (登录 id 的屏) -> 打印方案 -> 打印机; 登录 id+1 是 TV 屏</summary>
        static void Route(int id, string dish, int printerPort)
        {
            // Removes rows at id and id+1 across the tables before inserting, so reruns with the
            // same id do not collide; store 1 is recreated with store_kdstype 1.
            Exec("delete from db_store where store_id=1");
            foreach (string t in "gongxu,goods,kds,kdsgoods,kdsperson,login,person,print,printd,pditem".Split(','))
                Exec($"delete from db_{t} where {t}_id in ({id},{id + 1})");
            Exec("insert into db_store(store_id,store_company,store_name,store_isok,store_enddate,store_mokuai,store_kdstype,store_cyordertime) values(1,1,N'示例门店',1,'2099-01-01',16,1,30)");
            Exec($"insert into db_gongxu(gongxu_id,gongxu_company,gongxu_name,gongxu_type1) values({id},1,N'热菜',0)");
            Exec($"insert into db_goods(goods_id,goods_company,goods_store,goods_type,goods_name,goods_cate2,goods_timestr,goods_time,goods_shunxu,goods_price,goods_pointstr,goods_unit1) values({id},1,1,1,N'{dish}',0,'',0,0,28,'',N'份')");
            Exec($"insert into db_kds(kds_id,kds_store,kds_isok,kds_catetype,kds_goodstype,kds_methodtype,kds_order) values({id},1,1,1,1,0,0)");
            // The kdsgoods row ties display id to goods id only, so this display takes just this
            // one dish.
            Exec($"insert into db_kdsgoods(kdsgoods_id,kdsgoods_store,kdsgoods_kds,kdsgoods_goods,kdsgoods_type) values({id},1,{id},{id},1)");
            Exec($"insert into db_kdsperson(kdsperson_id,kdsperson_store,kdsperson_kds,kdsperson_person,kdsperson_login,kdsperson_gongxu,kdsperson_saletype,kdsperson_isfinish) values({id},1,{id},'',',{id},',{id},'',0)");
            // Two logins: id with code k{id} and kdsmode 1 for the cook, and id+1 with code t{id}
            // and kdsmode 2 for the TV screen.
            Exec($"insert into db_login(login_id,login_code,login_store1,login_iskds,login_isok,login_type,login_kdsmode,login_saletype,login_areas,login_kdsset,login_kds) values({id},'k{id}',1,1,1,1,1,'','','',''),({id + 1},'t{id}',1,1,1,1,2,'','','','')");
            Exec($"insert into db_person(person_id,person_store,person_type,person_isok,person_name,person_login,person_gongxu,person_goodstype,person_catetype,person_methodtype,person_inline,person_saletype) values({id},1,4,1,N'张师傅',',{id},',',{id},',0,0,0,1,'')");
            Exec($"insert into db_print(print_id,print_store,print_isok,print_ip,print_port,print_printd,print_type) values({id},1,1,'127.0.0.1',{printerPort},',{id},',1)");
            Exec($"insert into db_printd(printd_id,printd_store,printd_isok,printd_type,printd_times,printd_iscode,printd_ishead,printd_isfoot) values({id},1,1,1,1,0,1,1)");
            // The print template selects lines whose cygoods_kds matches ',{id},', the display
            // created above.
            Exec($"insert into db_pditem(pditem_id,pditem_store,pditem_printd,pditem_field,pditem_type,pditem_value3) values({id},1,{id},'cygoods_kds',1,',{id},')");
            Utils.RemoveAllCache();
        }

        static void UseType(string databasetype)
        {
            KdsProgram.Start();
            Form1.config.databasetype = databasetype;
            Form1.store_kdstype = "1";
            if (DataMTBLL.KdsTime == null) // 启动时门店不是 98/100/95: 照 Listener 的构造补开定时器
            {
                // Both timers fire at once, then every 200 ms and every 10 seconds.
                DataMTBLL.KdsTime = new Timer(DataMTBLL.KdsTime_Tick, null, 0, 200);
                DataMTBLL.KdsTime2 = new Timer(DataMTBLL.KdsTime_Tick2, null, 0, 10000);
            }
        }

        /// <summary>点单到厨师的屏 (showPerson) 和 TV 屏 (showArea), 工序单到厨房打印机; 随后的退单以菜名提醒厨师</summary>
        static async Task OrderThenBack(int id, string dish, Func<string, byte[]> ticket)
        {
            using (var printer = new NetPrinter())
            {
                // The route is seeded before the screens connect, so the logins exist when they
                // register.
                Route(id, dish, printer.Port);
                using (var cook = await KdsHubTests.Screen.Open(Form1.config.kdsurl, id.ToString(), "1"))
                using (var tv = await KdsHubTests.Screen.Open(Form1.config.kdsurl, (id + 1).ToString(), "2"))
                {
                    Assert.Equal(1, Send(ticket("order"), 60)); // 一张单分两次到达
                    Assert.StartsWith("showPerson:", cook.Next());
                    Assert.StartsWith("showArea:", tv.Next());
                    Assert.Contains(string.Join(",", Gbk.GetBytes(dish)), string.Join(",", printer.NextJob(10000)));
                    // The refund ticket reuses the order number and goes in one write.
                    Assert.Equal(1, Send(ticket("back")));
                    // The cook's next message must contain the dish name followed by 退单.
                    Assert.Contains(dish + "退单", cook.Next());
                }
            }
        }

        [Fact]
        public async Task Meituan98_TicketReachesCookScreenAndKitchenPrinter()
        {
            UseType("98");
            // Order number from the time of day down to milliseconds, e.g. 134501123, so each run
            // uses a fresh number.
            string no = DateTime.Now.ToString("HHmmssfff");
            await OrderThenBack(9801, "水煮牛肉", t => MtTicket(t == "order" ? "制作分单" : "退菜单", no, "水煮牛肉"));
        }

        [Fact]
        public async Task Kry95_TicketReachesCookScreenAndKitchenPrinter()
        {
            UseType("95");
            // One random four-digit number and one time string are shared by the order and refund
            // tickets.
            string no = new Random().Next(1000, 9999).ToString(), time = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            await OrderThenBack(9501, "鱼香肉丝", t => KryTicket(t == "order" ? "堂口单" : "退单", no, "鱼香肉丝", time));
        }

        [Fact]
        public void ShortTicket_Answers0x12_MakesNoOrder()
        {
            UseType("98");
            // Only the first 50 bytes are sent, cutting the ticket before the dish, and the
            // listener must answer 0x12.
            Assert.Equal(0x12, Send(MtTicket("制作分单", "1", "x").Take(50).ToArray()));
            // Waits half a second so any queued work would have appeared in cygoodsList before
            // checking that it is empty.
            Thread.Sleep(500);
            Assert.Empty(DataMTBLL.cygoodsList);
        }
    }
}
