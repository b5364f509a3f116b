/*
 * Runs xUnit tests of the sync and order paths that reach the cloud at Form1.wklurl. Each test
 * calls KdsProgram.Start first. Two tests open a Stubs.Cloud on that URL, seed its database
 * through DBHelper.DBNList[cloud.Db], call Tongbu or DataMTBLL, and then compare the cloud and
 * local databases. The unreachable test opens no Cloud, so its Tongbu call gets no answer. The
 * order test also joins the SignalR hub at Form1.config.kdsurl to see what is pushed to a screen.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading.Tasks;
using CyriFen;
using KdsServer;
using Microsoft.AspNet.SignalR.Client;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>云端 (wklurl, 替身 Stubs.Cloud 以自己的库 kds_cloud 应答): Tongbu 同步与订单的云端路径</summary>
    public class CloudTests
    {
        /// <summary>
        /// Local database handle, picked from DBHelper.DBNList by the index the form keeps for the
        /// local store.
        /// </summary>
        static DBNHelper Local => DBHelper.DBNList[Form1.datas_indexlocal];

        /// <summary>
        /// Renders local db_area as "id:name" pairs ordered by area_id, so one string compare
        /// checks both content and order, e.g. "990101:大厅1,990102:包间2".
        /// </summary>
        static string Areas() => string.Join(",", DALHelp.Selects(Form1.datas_indexlocal, "select area_id,area_name from db_area order by area_id").Select(a => a["area_id"] + ":" + a["area_name"]));

        /// <summary>云端库由 Database.sql 新建: 门店行整行 (各列) 下发到本地表</summary>
        [Fact]
        public void TongbuAreaStore_AddsNewRow_UpdatesChanged_DeletesGoneFromCloud()
        {
            KdsProgram.Start();
            // Drops the cloud database before the Cloud stub starts, so seeded rows from an
            // earlier run cannot leak into the sync results.
            SqlServer.TsqlCommand.Run(Local.Connstring, "drop database if exists kds_cloud");
            using (var cloud = new Cloud(Form1.wklurl))
            {
                var c = DBHelper.DBNList[cloud.Db];
                c.ExecuteNonQuery("insert into db_store(store_id,store_company,store_name,store_isok,store_enddate,store_mokuai,store_kdstype,store_cyordertime) values(1,1,N'云端门店',1,'2099-01-01',16,1,30)");
                // Removing local store 1 first means the name asserted below can only have come
                // from the sync.
                Local.ExecuteNonQuery("delete from db_store where store_id=1");
                ReturnModel s = Tongbu.TongbuStore();
                Assert.Equal("数据下发成功", s.msg);
                Assert.Equal("云端门店", Local.ExecuteScalar("select store_name from db_store where store_id=1"));

                c.ExecuteNonQuery("delete from db_area");
                c.ExecuteNonQuery("insert into db_area(area_id,area_company,area_store,area_name) values(990101,1,1,N'大厅1'),(990102,1,1,N'包间2')");
                Local.ExecuteNonQuery("delete from db_area");
                // Local starts with one row to rename (990102) and one the cloud lacks (990103),
                // so the single TongbuArea call has to insert, update and delete.
                Local.ExecuteNonQuery("insert into db_area(area_id,area_company,area_store,area_name) values(990102,1,1,N'旧名'),(990103,1,1,N'已撤')");

                ReturnModel r = Tongbu.TongbuArea();
                Assert.Equal(0, r.code);
                // 990101 was added, 990102 now has the cloud name, and 990103 is gone.
                Assert.Equal("990101:大厅1,990102:包间2", Areas());
            }
        }

        [Fact]
        public void Tongbu_CloudUnreachable_ReturnsMinus1_LeavesLocalAlone()
        {
            KdsProgram.Start();
            Local.ExecuteNonQuery("delete from db_area");
            Local.ExecuteNonQuery("insert into db_area(area_id,area_company,area_store,area_name) values(990103,1,1,N'本地')");

            // No Cloud stub is opened in this test, so the sync request has nothing to answer it.
            ReturnModel r = Tongbu.TongbuArea(); // wklurl 上没有云端
            Assert.Equal(-1, r.code);
            Assert.StartsWith("-1", r.msg);
            // The local row seeded above is still the only one, so a failed sync leaves local rows
            // unchanged.
            Assert.Equal("990103:本地", Areas());
        }

        [Fact]
        public async Task OrderMT_NotLocalKdstype_GoesThroughCloud_ReachesScreen()
        {
            KdsProgram.Start();
            using (var cloud = new Cloud(Form1.wklurl))
            using (var conn = new HubConnection(Form1.config.kdsurl))
            {
                // 云端库: 门店 (开 KDS 模块, 非本地处理), 菜品, 一块 KDS, 一个 TV 屏账号 (kdsmode 2)
                var c = DBHelper.DBNList[cloud.Db];
                // Emptying these cloud tables leaves exactly the store, dish, KDS and login rows
                // below for the order to match against.
                foreach (string t in new[] { "db_store", "db_goods", "db_kds", "db_login" })
                    c.ExecuteNonQuery("delete from " + t);
                c.ExecuteNonQuery("insert into db_store(store_id,store_name,store_isok,store_enddate,store_mokuai,store_kdstype,store_cyordertime) values(1,N'云端门店',1,'2099-01-01',16,2,30)");
                c.ExecuteNonQuery("insert into db_goods(goods_id,goods_store,goods_type,goods_name,goods_cate2,goods_shunxu,goods_price,goods_timestr,goods_time,goods_pointstr,goods_unit1) values(990201,1,1,N'宫保鸡丁',0,0,28,'',0,'',N'份')");
                c.ExecuteNonQuery("insert into db_kds(kds_id,kds_store,kds_isok,kds_catetype,kds_goodstype,kds_methodtype,kds_order) values(990201,1,1,0,0,0,0)");
                c.ExecuteNonQuery("insert into db_login(login_id,login_code,login_store1,login_iskds,login_isok,login_type,login_kdsmode,login_saletype,login_areas,login_kdsset,login_kds) values(990201,'tv1',1,1,1,1,2,'','','','')");

                // Records the name of each hub callback in arrival order, so the test can block on
                // TryTake with a timeout instead of sleeping.
                var got = new BlockingCollection<string>();
                var hub = conn.CreateHubProxy("KdsHub");
                foreach (var m in new[] { "startIM", "showArea", "showPerson" })
                    hub.On<string>(m, a => got.Add(m));
                await conn.Start();
                // The arguments pair store 1 with login 990201 from the cloud seed; the first push
                // expected back is startIM.
                await hub.Invoke("UserConnected", "1", "990201", "pos1", "2");
                Assert.True(got.TryTake(out string first, 10000) && first == "startIM");

                // Ticks make the order number unique per run, so the counts below see only this
                // order.
                string bianhao = "MT" + DateTime.Now.Ticks;
                var item = new Dictionary<string, object>
                {
                    { "postype", "OrderMT" }, { "ordertype", "点单" }, { "areaparent", "" }, { "areaname", "A8" }, { "areaparentold", "" }, { "areanameold", "" },
                    { "renshu", "2" }, { "bianhao", bianhao }, { "datetime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "pkgname", "" },
                    { "goodsname", "宫保鸡丁" }, { "numbe", "1" }, { "unitname", "份" }, { "sizename", "" }, { "method", "" }, { "memo", "" }, { "backmemo", "" },
                    { "saletype", "堂食" }, { "server_mode", 1 }, { "serve_way", "1" }, { "addtype", "" }, { "againprint", "0" },
                };
                string kdstype = Form1.store_kdstype;
                // The store_kdstype switch is static state; the finally block restores it even if
                // OrderSend throws, so later tests are not affected.
                Form1.store_kdstype = "2";
                try
                {
                    DataMTBLL.OrderSend("点单", new List<Dictionary<string, object>> { item });
                }
                finally
                {
                    Form1.store_kdstype = kdstype;
                }

                // After the order is sent, the next callback within 10 s must be showArea.
                Assert.True(got.TryTake(out string pushed, 10000));
                Assert.Equal("showArea", pushed);
                Func<DBNHelper, string> orders = db => db.ExecuteScalar("select count(*) from db_cyorder where cyorder_idapi=@b", DBHelper.CreateParameter("b", DbType.String, bianhao));
                Assert.Equal("1", orders(c));
                // The order row exists in the cloud database and not in the local one, so the
                // order went through the cloud path.
                Assert.Equal("0", orders(Local));
            }
        }
    }
}
