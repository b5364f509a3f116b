/*
 * Starts the program once per test process with Form1.Start, then checks what it brings up. That
 * includes the local db_cygoods table, a listener on port 9100, and a SignalR KdsHub that answers
 * UserConnected by sending startIM with the caller's connection id. It also covers an Api route
 * that rejects unknown names, and Guqing switching a dish's goods_isok.
 */
using System;
using System.Collections.Concurrent;
using System.Data;
using System.Net.Sockets;
using CyriFen;
using KdsServer;
using Microsoft.AspNet.SignalR.Client;
using Xunit;

// 程序只启动一次 (9100 端口, KdsHub), 各测试共用本地库: 依次运行
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>程序自己的启动路径 (Form1.Start, 不开窗口), 整个测试进程只走一次</summary>
    public static class KdsProgram
    {
        /// <summary>
        /// Lazy runs Form1.Start only on the first Value read; later reads return the cached true.
        /// </summary>
        static readonly Lazy<bool> started = new Lazy<bool>(() => { Form1.Start(); return true; });

        public static void Start() => _ = started.Value;
    }

    public class StartTests
    {
        [Fact]
        public void Start_MakesSchema_Listens9100_HostsKdsHub()
        {
            KdsProgram.Start();
            Assert.NotNull(DBHelper.DBNList[Form1.datas_indexlocal].ExecuteScalar("select OBJECT_ID(N'db_cygoods', N'U')"));
            using (var c = new TcpClient())
            {
                c.Connect("127.0.0.1", 9100);
                Assert.True(c.Connected);
            }
            var got = new BlockingCollection<string>();
            using (var conn = new HubConnection(Form1.config.kdsurl))
            {
                var hub = conn.CreateHubProxy("KdsHub");
                hub.On<string>("startIM", id => got.Add(id));
                conn.Start().Wait();
                hub.Invoke("UserConnected", "1", "5", "pos1", "1").Wait();
                // Waits up to 10 seconds for the startIM callback, whose argument must be this
                // connection's own ConnectionId.
                Assert.True(got.TryTake(out string id, 10000));
                Assert.Equal(conn.ConnectionId, id);
            }
            string api = new NetHelper { Url = Form1.config.kdsurl + "/Api/nothing", Method = NetHelper.RequestMethod.POST, PostData = "{}" }.SendRequest();
            Assert.Contains("未知接口", api);
        }

        [Fact]
        public void Guqing_MarksDishSoldOutAndBack_UnknownDishAnswersError()
        {
            KdsProgram.Start();
            var db = DBHelper.DBNList[Form1.datas_indexlocal];
            // The fixed rows are deleted and reinserted, so each run starts from goods_isok 1.
            db.ExecuteNonQuery("delete from db_goods where goods_id=990001");
            db.ExecuteNonQuery("delete from db_cygoods where cygoods_id=990001");
            db.ExecuteNonQuery("insert into db_goods(goods_id,goods_name,goods_isok) values(990001,N'宫保鸡丁',1)");
            db.ExecuteNonQuery("insert into db_cygoods(cygoods_id,cygoods_idapi,cygoods_goods) values(990001,'gq-990001',990001)");
            Func<string> isok = () => db.ExecuteScalar("select goods_isok from db_goods where goods_id=990001");

            // Guqing returns 0 on success: flag "1" sets goods_isok to 0 and "0" sets it back to
            // 1. An unknown cygoods_idapi returns 1.
            Assert.Equal(0, Form1.Guqing("gq-990001", "1", "c1"));
            Assert.Equal("0", isok());
            Assert.Equal(0, Form1.Guqing("gq-990001", "0", "c1"));
            Assert.Equal("1", isok());
            Assert.Equal(1, Form1.Guqing("gq-none", "1", "c1"));
        }
    }
}
