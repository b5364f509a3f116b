/*
 * Exercises the KDS business layer against the database at BllDb.Index, calling it the way the
 * cloud side does. Each test seeds its own store under a distinct company/store id, then drives
 * KdsBLL, KdsFBLL, KdsGetDataBLL, KdsOrderMTBLL or KdsDao and checks both the returned models and
 * the rows read back by direct SQL. Small helpers build parameter dictionaries and run raw SQL.
 * Kitchen builds a two-step dish route through KdsBLL itself, and Order pushes a point-of-sale
 * order through KdsOrderMTBLL so that later calls see the cloud order, dishes and per-step rows it
 * creates. Kitchen reads its ids back by min/max and by name, so its insert order matters.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BLL;
using CyriFen;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlDao;
using Xunit;

namespace Tests
{
    /// <summary>
    /// 业务层的 KDS 管理 (KdsBLL: 工序、显示屏、厨师、POS、出品打印、云端的厨房单; KdsFBLL 找厨师; KdsGetDataBLL; KdsDao),
    /// 像云端的调用方那样在业务层的库 (BllDb) 上调用; 公司/门店号 1750-1799, 公司与门店同号
    /// </summary>
    public class KdsBllTests
    {
        /// <summary>
        /// Index into DBHelper.DBNList shared by every helper and every business-layer call, so
        /// seeded rows and BLL reads use the same connection.
        /// </summary>
        static int Db => BllDb.Index;

        /// <summary>
        /// Runs a statement and ignores the result. It seeds rows the BLL doesn't create; the last
        /// test shows that rows inserted this way stay invisible to KdsDao's cached lists until the
        /// BLL reloads them.
        /// </summary>
        static void Sql(string sql) => DBHelper.DBNList[Db].ExecuteNonQuery(sql);

        /// <summary>
        /// Takes the scalar result of a query and converts it to int. It is used both for ids and
        /// for count(*) checks.
        /// </summary>
        static int Id(string sql) => Convert.ToInt32(DBHelper.DBNList[Db].ExecuteScalar(sql));

        /// <summary>
        /// Builds a field dictionary from alternating key/value arguments, e.g. D("a", 1, "b", 2)
        /// gives {a:1, b:2}. Keys must be strings at even positions, and a repeated key keeps its
        /// last value.
        /// </summary>
        static Dictionary<string, object> D(params object[] kv)
        {
            var d = new Dictionary<string, object>();
            // Steps by two, so an odd argument count fails on kv[i + 1] for the last key.
            for (int i = 0; i < kv.Length; i += 2)
                d[(string)kv[i]] = kv[i + 1];
            return d;
        }

        /// <summary>
        /// Wraps rows into a list; L() gives the empty list passed for each detail-list parameter a
        /// call doesn't use.
        /// </summary>
        static List<Dictionary<string, object>> L(params Dictionary<string, object>[] rows) => rows.ToList();

        /// <summary>
        /// Joins one field of each row with commas, so ordered results compare as a string; rows
        /// named 热菜 then 凉菜 give "热菜,凉菜". A row without the field throws.
        /// </summary>
        static string Col(IEnumerable<Dictionary<string, object>> rows, string field) => string.Join(",", rows.Select(r => r[field]));

        /// <summary>门店 id (开 KDS 模块, 2099 年到期) 及其管理员的登录会话 "S"+id</summary>
        static string Store(int id)
        {
            // Company and store share the id, matching how every test passes the same number for
            // both. The end date lies far ahead, and the module and KDS type columns are set as
            // given.
            Sql($"insert into db_store(store_id,store_company,store_name,store_isok,store_ischeck,store_enddate,store_mokuai,store_kdstype) values({id},{id},N'门店{id}',1,1,'2099-01-01',16,2)");
            // Admin login whose session id "S"+id is the session argument the KdsBLL calls
            // receive; an unknown session is refused at the end of the first test.
            Sql($"insert into db_login(login_company,login_code,login_name,login_isok,login_store1,login_sessionid) values({id},'a{id}',N'管理员',1,{id},'S{id}')");
            return "S" + id;
        }

        /// <summary>门店的出菜路线 (经 KdsBLL 建): 工序 切配 -> 炒制 (可评价), 切配屏/炒制屏 (会话 K1/K2+门店), 张厨切配、李厨炒制, 显示屏 热菜; 菜品 宫保鸡丁 (炒制 5 分钟, 1.5 分) 和 鱼香肉丝</summary>
        class Kitchen
        {
            /// <summary>
            /// G1/G2 are the cutting and frying process ids, L1/L2 the two screen logins, P1/P2
            /// their cooks, and Kds the one display screen; S is the admin session.
            /// </summary>
            public int G1, G2, L1, L2, P1, P2, Kds;
            public string S;

            public Kitchen(int id)
            {
                S = Store(id);
                KdsBLL.GongxuInsert(Db, D("gongxu_company", id, "gongxu_name", "切配", "gongxu_isok", 1), S);
                // Only the frying process gets gongxu_type 2, which CypingjiaPage filters on when
                // listing rated steps.
                KdsBLL.GongxuInsert(Db, D("gongxu_company", id, "gongxu_name", "炒制", "gongxu_isok", 1, "gongxu_type", 2), S);
                // min/max separate the two processes only because this store has exactly these
                // two, and ids are taken to rise in insert order.
                G1 = Id($"select min(gongxu_id) from db_gongxu where gongxu_company={id}");
                G2 = Id($"select max(gongxu_id) from db_gongxu where gongxu_company={id}");
                // Screen logins are inserted directly with session ids "K1"+id and "K2"+id;
                // CygongxuSelectByKds later receives these sessions to know which screen is
                // asking.
                Sql("insert into db_login(login_company,login_code,login_name,login_isok,login_type,login_iskds,login_kdsmode,login_store1,login_sessionid,login_saletype,login_areas,login_kdsset,login_kds) values" +
                    $"({id},'k1{id}',N'切配屏',1,1,1,1,{id},'K1{id}','','','',''),({id},'k2{id}',N'炒制屏',1,1,1,1,{id},'K2{id}','','','','')");
                L1 = Id($"select login_id from db_login where login_code='k1{id}'");
                L2 = Id($"select login_id from db_login where login_code='k2{id}'");
                // One cook per step, with login and process ids stored comma-wrapped (",id,") so
                // each id is matched whole. Person type 4 is the type KdsDao.SelectpersonList
                // returns, as the last test shows.
                foreach (var c in new[] { new { n = "张厨", l = L1, g = G1 }, new { n = "李厨", l = L2, g = G2 } })
                    KdsBLL.PersonInsert(Db, D("person_company", id, "person_store", id, "person_name", c.n, "person_type", 4, "person_catetype", 0, "person_goodstype", 0, "person_methodtype", 0,
                        "person_login", "," + c.l + ",", "person_gongxu", "," + c.g + ","), L(), L(), L(), L(), L(), L(), S);
                P1 = Id($"select person_id from db_person where person_store={id} and person_name=N'张厨'");
                P2 = Id($"select person_id from db_person where person_store={id} and person_name=N'李厨'");
                // The screen's steps go in as a JSON string in kdsperson_list: step one is cutting
                // on login L1 and step two is frying on L2. No cook is fixed on either step.
                string steps = JsonConvert.SerializeObject(new[] { new { kdsperson_company = id, kdsperson_store = id, kdsperson_gongxu = G1, kdsperson_person = "", kdsperson_login = "," + L1 + "," },
                    new { kdsperson_company = id, kdsperson_store = id, kdsperson_gongxu = G2, kdsperson_person = "", kdsperson_login = "," + L2 + "," } });
                // With goods, category and method types 0 and no detail rows, both dishes of the
                // store reach this screen, as the order tests assert.
                KdsBLL.KdsInsert(Db, D("kds_company", id, "kds_store", id, "kds_name", "热菜", "kds_goodstype", 0, "kds_catetype", 0, "kds_methodtype", 0, "kdspersonlist", steps), L(), L(), L(), L(), L(), L(), S);
                Kds = Id($"select kds_id from db_kds where kds_store={id}");
                // goods_timestr and goods_pointstr hold "processId|value". The first dish gets 5
                // minutes and 1.5 points on frying, which later show up as the frying step's time
                // 5, point 1.50 and a finish time 5 minutes after creation. The second dish has
                // empty strings.
                Sql("insert into db_goods(goods_company,goods_store,goods_type,goods_name,goods_cate2,goods_timestr,goods_time,goods_shunxu,goods_price,goods_pointstr,goods_unit1) values" +
                    $"({id},{id},1,N'宫保鸡丁',0,'{G2}|5',0,0,28,'{G2}|1.5',N'份'),({id},{id},1,N'鱼香肉丝',0,'',0,0,22,'',N'份')");
            }
        }

        /// <summary>收银机 (美团) 的一张点单经 KdsOrderMTBLL 进云端的库, 如 DataMTBLL.OrderSend 所发</summary>
        static JObject Order(int store, params string[] dishes)
        {
            // Orders are stamped with the current time, so queries filtered by today's start date
            // find them.
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // One row per dish, all in the same order: number "MT"+store, table A8, dine-in,
            // quantity 1. CyorderSelect later reports the number as cyorder_idapi.
            var list = dishes.Select(n => D("postype", "OrderMT", "ordertype", "点单", "areaparent", "", "areaname", "A8", "areaparentold", "", "areanameold", "", "renshu", "2", "bianhao", "MT" + store,
                "datetime", now, "pkgname", "", "goodsname", n, "numbe", "1", "unitname", "份", "sizename", "", "method", "", "memo", "", "backmemo", "", "saletype", "堂食", "server_mode", 1,
                "serve_way", "0", "addtype", "", "againprint", "0")).ToList();
            // Empty arrays fill the list slots this order doesn't use.
            var none = new object[0];
            // ssList carries only the first dish row. datas_index routes KdsOrderMT to the same
            // database, and the reply is parsed for its "message" and "loginlist" fields.
            return JObject.Parse(KdsOrderMTBLL.KdsOrderMT(JsonConvert.SerializeObject(new { company = store.ToString(), store = store.ToString(), ordertype = "点单", ssList = list.Take(1), list,
                list2 = none, list3 = none, list4 = none, list5 = none, datas_index = Db })));
        }

        /// <summary>
        /// Processes and screens written, paged, filtered, updated and deleted through KdsBLL for
        /// store 1750.
        /// </summary>
        [Fact]
        public void Setup_ProcessesAndCounters_WrittenPagedUpdatedDeleted()
        {
            string s = Store(1750);
            foreach (string n in new[] { "切配", "炒制" })
                Assert.Equal("操作成功", KdsBLL.GongxuInsert(Db, D("gongxu_company", 1750, "gongxu_name", n, "gongxu_isok", 1), s).msg);
            // Page 1 with size 1: count reports both rows while list holds only the lowest id,
            // which is the cutting process.
            PageModel gp = KdsBLL.GongxuPage(Db, 1, 1, D("gongxu_company", 1750), "order by gongxu_id", s);
            Assert.Equal(2, gp.count);
            int g1 = Convert.ToInt32(gp.list.Single()["gongxu_id"]);
            // keyword/keyfield filters on the named column; "炒" matches only the second process.
            int g2 = Convert.ToInt32(KdsBLL.GongxuSelect(Db, D("gongxu_company", 1750, "keyword", "炒", "keyfield", "gongxu_name"), "order by gongxu_id", s).list.Single()["gongxu_id"]);
            // Code 0 marks success here and in the other calls; GongxuOne then reads the new name
            // back.
            Assert.Equal(0, KdsBLL.GongxuUpdate(Db, D("gongxu_id", g2, "gongxu_name", "爆炒"), s).code);
            Assert.Equal("爆炒", ((Dictionary<string, object>)KdsBLL.GongxuOne(Db, g2, s).data)["gongxu_name"]);

            // 显示屏: 只做菜品 501 和类别 601, 一道工序; 改时删去菜品 501, 加第二道工序
            string steps = JsonConvert.SerializeObject(new[] { new { kdsperson_id = 0, kdsperson_company = 1750, kdsperson_store = 1750, kdsperson_gongxu = g1, kdsperson_person = "", kdsperson_login = ",9," } });
            // The dish row (type 1) and category row (type 2) travel in separate list arguments;
            // the single step is cutting on login ",9,".
            Assert.Equal(0, KdsBLL.KdsInsert(Db, D("kds_company", 1750, "kds_store", 1750, "kds_name", "热菜", "kdspersonlist", steps),
                L(D("kdsgoods_company", 1750, "kdsgoods_store", 1750, "kdsgoods_goods", 501, "kdsgoods_type", 1)), L(D("kdsgoods_company", 1750, "kdsgoods_store", 1750, "kdsgoods_goods", 601, "kdsgoods_type", 2)),
                L(), L(), L(), L(), s).code);
            // The second screen is disabled and has "[]" for no steps, so filtering on kds_isok 0
            // finds only it.
            Assert.Equal(0, KdsBLL.KdsInsert(Db, D("kds_company", 1750, "kds_store", 1750, "kds_name", "凉菜", "kds_isok", 0, "kdspersonlist", "[]"), L(), L(), L(), L(), L(), L(), s).code);
            PageModel kp = KdsBLL.KdsPage(Db, 1, 10, D("kds_store", 1750), "order by kds_id", s);
            Assert.Equal("热菜,凉菜", Col(kp.list, "kds_name"));
            // Paged rows carry the joined store name.
            Assert.Equal("门店1750", kp.list[0]["store_name"]);
            int kds = Convert.ToInt32(kp.list[0]["kds_id"]);
            Assert.Equal("凉菜", KdsBLL.KdsSelect(Db, D("kds_store", 1750, "kds_isok", 0), "order by kds_id", s).list.Single()["kds_name"]);
            // KdsOne returns the steps under "kdsperson" inside data. Its list is passed back in
            // the fourth list slot below, after which only category row 601 remains.
            ReturnModel one = KdsBLL.KdsOne(Db, kds, s);
            Assert.Equal(",9,", ((List<Dictionary<string, object>>)((Dictionary<string, object>)one.data)["kdsperson"]).Single()["kdsperson_login"]);
            Assert.Equal("501,601", Col(KdsBLL.KdsgoodsSelect(Db, D("kdsgoods_store", 1750), "order by kdsgoods_id").list, "kdsgoods_goods"));
            // kdsperson_id 0 marks a new step. After the update both cutting and frying steps
            // exist, so steps left out of the list are kept.
            string more = JsonConvert.SerializeObject(new[] { new { kdsperson_id = 0, kdsperson_company = 1750, kdsperson_store = 1750, kdsperson_gongxu = g2, kdsperson_person = "", kdsperson_login = "" } });
            Assert.Equal(0, KdsBLL.KdsUpdate(Db, D("kds_id", kds, "kds_name", "热菜档", "kdspersonlist", more), L(), L(), L(), one.list, L(), L(), s).code);
            Assert.Equal("601", Col(KdsBLL.KdsgoodsSelect(Db, D("kdsgoods_store", 1750), "order by kdsgoods_id").list, "kdsgoods_goods"));
            List<Dictionary<string, object>> kps = KdsBLL.KdspersonSelect(Db, D("kdsperson_store", 1750), "order by kdsperson_id", s).list;
            Assert.Equal(g1 + "," + g2, Col(kps, "kdsperson_gongxu"));

            // Deleting the second step by id leaves only the cutting step.
            Assert.Equal(0, KdsBLL.KdspersonDelete(Db, Convert.ToInt32(kps[1]["kdsperson_id"]), s).code);
            Assert.Equal(g1.ToString(), Col(KdsBLL.KdspersonSelect(Db, D("kdsperson_store", 1750), "order by kdsperson_id", s).list, "kdsperson_gongxu"));
            // 删显示屏连同其菜品和工序
            Assert.Equal(0, KdsBLL.KdsDelete(Db, kds.ToString(), s).code);
            Assert.Equal(0, Id("select count(*) from db_kdsgoods where kdsgoods_store=1750") + Id("select count(*) from db_kdsperson where kdsperson_store=1750"));
            // Deleting cutting leaves only the renamed frying process.
            Assert.Equal(0, KdsBLL.GongxuDelete(Db, g1.ToString(), s).code);
            Assert.Equal("爆炒", Col(KdsBLL.GongxuSelect(Db, D("gongxu_company", 1750), "order by gongxu_id", s).list, "gongxu_name"));
            // 会话不对: 登录检查
            Assert.Equal("请先登录2", KdsBLL.GongxuOne(Db, g2, "nosuch").msg);
        }

        /// <summary>
        /// Cooks with their dish rows, and POS terminals tied to a process, through KdsBLL for
        /// store 1751.
        /// </summary>
        [Fact]
        public void Setup_CooksAndPosTerminals_WrittenPagedUpdatedDeleted()
        {
            string s = Store(1751);
            KdsBLL.GongxuInsert(Db, D("gongxu_company", 1751, "gongxu_name", "切配", "gongxu_isok", 1), s);
            // The store has one process, so a plain select yields its id.
            int g = Id("select gongxu_id from db_gongxu where gongxu_company=1751");
            // Both cooks get dish 501 as a type-1 row; only the first is given the process.
            foreach (string n in new[] { "张厨", "李厨" })
                Assert.Equal(0, KdsBLL.PersonInsert(Db, D("person_company", 1751, "person_store", 1751, "person_name", n, "person_type", 4, "person_gongxu", n == "张厨" ? "," + g + "," : ""),
                    L(D("persongoods_company", 1751, "persongoods_store", 1751, "persongoods_goods", 501, "persongoods_type", 1)), L(), L(), L(), L(), L(), s).code);
            // Filtering on person_gongxu by g finds only the first cook, and person_gongxustr
            // resolves his process ids to names.
            PageModel pp = KdsBLL.PersonPage(Db, 1, 10, D("person_store", 1751, "person_gongxu", g), "order by person_id", s);
            Assert.Equal("张厨", pp.list.Single()["person_name"]);
            Assert.Equal("切配", pp.list[0]["person_gongxustr"]);
            int p = Convert.ToInt32(pp.list[0]["person_id"]);
            ReturnModel one = KdsBLL.PersonOne(Db, p, s);
            // person_goodstype reads back as 1 although the insert didn't pass it, only a dish
            // row.
            Assert.Equal(1, Convert.ToInt32(((Dictionary<string, object>)one.data)["person_goodstype"]));
            // 换掉专做的菜 501 为 502
            Assert.Equal(0, KdsBLL.PersonUpdate(Db, D("person_id", p, "person_name", "张师傅"), L(D("persongoods_company", 1751, "persongoods_store", 1751, "persongoods_goods", 502, "persongoods_type", 1)),
                L(), L(), one.list, L(), L(), s).code);
            Assert.Equal("502,501", Col(KdsBLL.PersongoodsSelect(Db, D("persongoods_store", 1751), "order by persongoods_person,persongoods_id").list, "persongoods_goods"));
            // Deleting the cook also removes his dish rows, leaving only the second cook's 501.
            Assert.Equal(0, KdsBLL.PersonDelete(Db, p.ToString(), s).code);
            Assert.Equal("李厨", Col(KdsBLL.PersonPage(Db, 1, 10, D("person_store", 1751), "order by person_id", s).list, "person_name"));
            Assert.Equal("501", Col(KdsBLL.PersongoodsSelect(Db, D("persongoods_store", 1751), "order by persongoods_id").list, "persongoods_goods"));

            foreach (string n in new[] { "收银1", "收银2" })
                Assert.Equal(0, KdsBLL.PosInsert(Db, D("pos_company", 1751, "pos_store", 1751, "pos_name", n, "pos_gongxu", g), s).code);
            // Descending order with page size 1 returns the newest terminal, with its process name
            // joined.
            PageModel pos = KdsBLL.PosPage(Db, 1, 1, D("pos_store", 1751), "order by pos_id desc", s);
            Assert.Equal(2, pos.count);
            Assert.Equal("收银2", pos.list.Single()["pos_name"]);
            Assert.Equal("切配", pos.list[0]["gongxu_name"]);
            int pos2 = Convert.ToInt32(pos.list[0]["pos_id"]);
            Assert.Equal(0, KdsBLL.PosUpdate(Db, D("pos_id", pos2, "pos_name", "前台"), s).code);
            Assert.Equal("前台", ((Dictionary<string, object>)KdsBLL.PosOne(Db, pos2, s).data)["pos_name"]);
            Assert.Equal(0, KdsBLL.PosDelete(Db, pos2.ToString(), s).code);
            // After deleting the second terminal, the keyword finds only the first.
            Assert.Equal("收银1", Col(KdsBLL.PosSelect(Db, D("pos_store", 1751, "keyword", "收银", "keyfield", "pos_name"), "order by pos_id", s).list, "pos_name"));
        }

        /// <summary>
        /// Print schemes with rule items, printers that carry schemes, and the two searches that
        /// pick printers for dishes, for store 1752.
        /// </summary>
        [Fact]
        public void KitchenPrinters_SchemesAndRules_SearchFindsPrintersWhoseRulesMatch()
        {
            string s = Store(1752);
            // 出品单: 工序 7 的白名单, 外卖的黑名单; 总单 (类型 2): 显示屏 3 的白名单
            Assert.Equal(0, KdsBLL.PrintDInsert(Db, D("printd_company", 1752, "printd_store", 1752, "printd_name", "出品单", "printd_times", 1, "printd_type", 1, "printd_isok", 1),
                L(D("pditem_id", 0, "pditem_company", 1752, "pditem_store", 1752, "pditem_field", "cygongxu_gongxu", "pditem_type", 1, "pditem_value3", ",7,"),
                  D("pditem_id", 0, "pditem_company", 1752, "pditem_store", 1752, "pditem_field", "cygoods_saletype", "pditem_type", 2, "pditem_value3", ",外卖,")), s).code);
            // printd_times 2 surfaces as print_times 2 when PrintSearch2 picks this scheme.
            Assert.Equal(0, KdsBLL.PrintDInsert(Db, D("printd_company", 1752, "printd_store", 1752, "printd_name", "总单", "printd_times", 2, "printd_type", 2, "printd_isok", 1),
                L(D("pditem_company", 1752, "pditem_store", 1752, "pditem_field", "cygoods_kds", "pditem_type", 1, "pditem_value3", ",3,")), s).code);
            PageModel dp = KdsBLL.PrintDPage(Db, 1, 10, D("printd_store", 1752, "keyword", "单", "keyfield", "printd_name"), "order by printd_id", s);
            Assert.Equal("出品单,总单", Col(dp.list, "printd_name"));
            int d1 = Convert.ToInt32(dp.list[0]["printd_id"]), d2 = Convert.ToInt32(dp.list[1]["printd_id"]);
            Assert.Equal(2, KdsBLL.PrintDSelect(Db, D("printd_store", 1752), "order by printd_id", s).list.Count);
            // PrintDOne takes no session and lists the scheme's items in insert order.
            ReturnModel one = KdsBLL.PrintDOne(Db, d1);
            Assert.Equal("cygongxu_gongxu,cygoods_saletype", Col(one.list, "pditem_field"));
            // 改: 工序白名单加 8, 新增登录 9 的白名单
            one.list[0]["pditem_value3"] = ",7,8,";
            Assert.Equal(0, KdsBLL.PrintDUpdate(Db, D("printd_id", d1, "printd_name", "出品单"), L(one.list[0],
                D("pditem_id", 0, "pditem_company", 1752, "pditem_store", 1752, "pditem_field", "cygongxu_login", "pditem_type", 1, "pditem_value3", ",9,")), s).code);
            Assert.Equal(",7,8,|,外卖,|,3,|,9,", string.Join("|", KdsBLL.PditemSelect(Db, D("pditem_store", 1752), "order by pditem_id").list.Select(r => r["pditem_value3"])));

            // print_printd holds comma-wrapped scheme ids: the first printer carries the dish
            // scheme, the second carries both.
            Assert.Equal(0, KdsBLL.PrintInsert(Db, D("print_company", 1752, "print_store", 1752, "print_name", "热菜打印机", "print_ip", "127.0.0.1", "print_port", "9101", "print_printd", "," + d1 + ","), s).code);
            Assert.Equal(0, KdsBLL.PrintInsert(Db, D("print_company", 1752, "print_store", 1752, "print_name", "总单打印机", "print_ip", "127.0.0.1", "print_port", "9102", "print_printd", "," + d1 + "," + d2 + ","), s).code);
            PageModel pp = KdsBLL.PrintPage(Db, 1, 10, D("print_store", 1752), "order by print_id", s);
            // print_printdstr lists each printer's scheme names.
            Assert.Equal("出品单|出品单,总单", string.Join("|", pp.list.Select(r => r["print_printdstr"])));
            int p1 = Convert.ToInt32(pp.list[0]["print_id"]);
            Assert.Equal(0, KdsBLL.PrintUpdate(Db, D("print_id", p1, "print_name", "热菜1"), s).code);
            Assert.Equal("热菜1", ((Dictionary<string, object>)KdsBLL.PrintOne(Db, p1, s).data)["print_name"]);
            Assert.Equal("总单打印机", Col(KdsBLL.PrintSelect(Db, D("print_store", 1752, "keyword", "总单", "keyfield", "print_name"), "order by print_id", s).list, "print_name"));

            // 工序 8、堂食、登录 9 的出品单打到两台; 外卖的不打; 显示屏 3 的菜在总单打印机打两份
            Assert.Equal("9101,9102", Col(KdsBLL.PrintSearch(Db, "1752", "1752", D("cygongxu_gongxu", 8, "cygoods_saletype", "堂食", "cygongxu_login", 9)), "print_port"));
            Assert.Empty(KdsBLL.PrintSearch(Db, "1752", "1752", D("cygongxu_gongxu", 8, "cygoods_saletype", "外卖", "cygongxu_login", 9)));
            // PrintSearch2 checks a list of dishes; only screen 3 is in the total scheme's list.
            // It returns that printer once, with the scheme's print count.
            var total = KdsBLL.PrintSearch2(Db, "1752", "1752", L(D("cygoods_kds", 2), D("cygoods_kds", 3))).Single();
            Assert.Equal("9102", total["print_port"]);
            Assert.Equal(2, Convert.ToInt32(total["print_times"]));
            Assert.Empty(KdsBLL.PrintSearch2(Db, "1752", "1752", L(D("cygoods_kds", 2))));

            // 打印机还用着的方案不能删; 删掉打印机和规则后可删
            Assert.Equal("该方案有应用于打印机，不能删除！", KdsBLL.PrintDDelete(Db, d2, s).msg);
            // The printer removed is the only one carrying the total scheme; one.list[1] is the
            // dish scheme's takeaway item.
            Assert.Equal(0, KdsBLL.PrintDelete(Db, pp.list[1]["print_id"].ToString(), s).code);
            Assert.Equal(0, KdsBLL.PditemDelete(Db, Convert.ToInt32(one.list[1]["pditem_id"]), s).code);
            // Deleting the scheme also drops its ",3," item, as the remaining values show.
            Assert.Equal(0, KdsBLL.PrintDDelete(Db, d2, s).code);
            Assert.Equal("出品单", Col(KdsBLL.PrintDSelect(Db, D("printd_store", 1752), "order by printd_id", s).list, "printd_name"));
            Assert.Equal(",7,8,|,9,", string.Join("|", KdsBLL.PditemSelect(Db, D("pditem_store", 1752), "order by pditem_id").list.Select(r => r["pditem_value3"])));
        }

        /// <summary>
        /// A two-dish order through KdsOrderMT, then the order, dish and step views KdsBLL offers
        /// over it.
        /// </summary>
        [Fact]
        public void CloudOrder_MadeByKdsOrderMT_ListedByOrderDishAndStep()
        {
            var k = new Kitchen(1753);
            JObject ret = Order(1753, "宫保鸡丁", "鱼香肉丝");
            Assert.Equal("同步成功2", (string)ret["message"]);
            // loginlist has a single entry even though two dishes were sent.
            Assert.Equal(k.L1.ToString(), (string)ret["loginlist"].Single()); // 两道菜都到切配屏
            string today = DateTime.Today.ToString("yyyy-MM-dd");

            // These list calls take an empty session string.
            Dictionary<string, object> order = KdsBLL.CyorderSelect(Db, D("cyorder_store", 1753), "order by cyorder_id", "").list.Single();
            Assert.Equal("MT1753", order["cyorder_idapi"]);
            // An empty enddate is passed with today's start date; list2 pairs each dish with its
            // current step name.
            ReturnModel byKds = KdsBLL.CyorderSelectByKds(Db, D("cyorder_store", 1753, "startdate", today, "enddate", ""), "order by cyorder_id", "");
            Assert.Equal("A8", byKds.list.Single()["cyorder_areaname"]);
            Assert.Equal("宫保鸡丁:切配,鱼香肉丝:切配", string.Join(",", byKds.list2.Select(g => g["cygoods_goodsname"] + ":" + g["gongxu_name"])));

            // getcygongxu "1" attaches each dish's step rows as cygongxuList. data carries the
            // money total, 28 + 22 = 50, even though the page holds one row.
            PageModel gp = KdsBLL.CygoodsPage(Db, 1, 1, D("cygoods_store", 1753, "getcygongxu", "1"), D(), "order by cygoods_id", "");
            Assert.Equal(2, gp.count);
            Assert.Equal(50m, Convert.ToDecimal(((Dictionary<string, object>)gp.data)["cygoods_money"]));
            Assert.Equal("张厨", ((List<Dictionary<string, object>>)gp.list.Single()["cygongxuList"]).Single()["person_name"]);
            // The second dictionary filters the attached step rows.
            Dictionary<string, object> fish = KdsBLL.CygoodsSelect(Db, D("cygoods_store", 1753, "keyword", "鱼", "keyfield", "cygoods_goodsname"), D("cygongxu_store", 1753), "order by cygoods_id", "").list.Single();
            Assert.Equal("热菜", fish["kds_name"]);
            Assert.Equal("张厨", ((List<Dictionary<string, object>>)fish["cygongxuList"]).Single()["person_name"]);
            List<Dictionary<string, object>> dishes = KdsBLL.CygoodsSelectByKds(Db, D("cygoods_store", 1753, "cygoods_kds", k.Kds), "order by cygoods_id", "").list;
            Assert.Equal("宫保鸡丁,鱼香肉丝", Col(dishes, "cygoods_goodsname"));
            Assert.Equal("宫保鸡丁", ((Dictionary<string, object>)KdsBLL.CygoodsOne(Db, Convert.ToInt32(dishes[0]["cygoods_id"]), k.S).data)["cygoods_goodsname"]);

            // One cutting step per dish, so the count is 2; rows carry the screen's login name.
            PageModel xp = KdsBLL.CygongxuPage(Db, 1, 1, D("cygongxu_store", 1753), "order by cygongxu_id", "");
            Assert.Equal(2, xp.count);
            Assert.Equal("切配屏", xp.list.Single()["login_name"]);
            Assert.Equal(2, KdsBLL.CygongxuSelect(Db, D("cygongxu_store", 1753, "cygongxu_login", k.L1, "cygongxu_gongxu", k.G1), "order by cygongxu_id", "").list.Count);
            // 各屏看到的: 切配屏有两道待做; 炒制屏没有自己的, 但可接上一道工序的两道
            Func<string, string, List<Dictionary<string, object>>> screen = (statu, login) => KdsBLL.CygongxuSelectByKds(Db, D("cygongxu_store", 1753, "startdate", today), "order by cygongxu_id", statu, login).list;
            List<Dictionary<string, object>> mine = screen("0", "K11753");
            Assert.Equal("宫保鸡丁,鱼香肉丝", Col(mine, "cygoods_goodsname"));
            Assert.Empty(screen("0", "K21753"));
            // Step ids are compared as joined strings, so the frying screen must see the same
            // steps in the same order.
            Assert.Equal(Col(mine, "cygongxu_id"), Col(screen("-1", "K21753"), "cygongxu_id"));
            // CygongxuPrint takes a step id and returns dish, process and cook names for the
            // ticket.
            Dictionary<string, object> ticket = (Dictionary<string, object>)KdsBLL.CygongxuPrint(Db, "1753", "1753", mine[0]["cygongxu_id"].ToString()).data;
            Assert.Equal("宫保鸡丁 切配 张厨", ticket["cygoods_goodsname"] + " " + ticket["gongxu_name"] + " " + ticket["person_name"]);

            // 菜品库里还没有的菜先入库, 也出到厨房
            Assert.Equal(k.L1.ToString(), (string)Order(1753, "麻婆豆腐")["loginlist"].Single());
            Assert.Single(KdsBLL.CygoodsSelect(Db, D("cygoods_store", 1753, "keyword", "麻婆", "keyfield", "cygoods_goodsname"), D("cygongxu_store", 1753), "order by cygoods_id", "").list);
        }

        /// <summary>
        /// Steps moved on for a two-dish order, as the screens and scanners would do, for store
        /// 1754.
        /// </summary>
        [Fact]
        public void CloudOrder_StepsMoveOnAsOnTheKitchenScreen()
        {
            var k = new Kitchen(1754);
            Order(1754, "宫保鸡丁", "鱼香肉丝");
            // In id order the first two step rows are the first and second dish's cutting steps; x
            // holds step ids and c holds dish ids.
            List<Dictionary<string, object>> first = KdsBLL.CygongxuSelect(Db, D("cygongxu_store", 1754), "order by cygongxu_id", "").list;
            string x1 = first[0]["cygongxu_id"].ToString(), x2 = first[1]["cygongxu_id"].ToString();
            string c1 = first[0]["cygoods_id"].ToString(), c2 = first[1]["cygoods_id"].ToString();
            // Reads a dish's step rows straight from the table by step order, so index 1 is its
            // second step.
            Func<string, List<Dictionary<string, object>>> steps = c => DALHelp.Selects(Db, $"select * from db_cygongxu where cygongxu_cygoods={c} order by cygongxu_step");

            // 切配之后是李厨的炒制
            ReturnModel next = KdsBLL.CygongxuGetNext(Db, "1754", "1754", k.Kds.ToString(), k.G1);
            Assert.Equal(k.G2, Convert.ToInt32(((Dictionary<string, object>)next.data)["kdsperson_gongxu"]));
            Assert.Equal("李厨", Col(next.list, "person_name"));

            // 切配屏一次完成两道: 都到李厨的炒制; 宫保鸡丁的炒制定时 5 分钟、1.5 分
            ReturnModel done = KdsBLL.CygongxuFinishS(Db, "1754", "1754", "", new List<string> { x1, x2 });
            Assert.Equal("炒制 李厨|炒制 李厨", string.Join("|", done.list.Select(r => (Dictionary<string, object>)r["data"]).Select(d => d["gongxu_name"] + " " + d["person_name"])));
            Dictionary<string, object> fry = steps(c1)[1];
            // The new frying row takes the cook P2, process G2, status 0, and the time 5 and point
            // 1.50 from the dish strings.
            Assert.Equal(k.P2 + "," + k.G2 + ",0,5,1.50", string.Join(",", fry["cygongxu_person"], fry["cygongxu_gongxu"], fry["cygongxu_statu"], fry["cygongxu_time"], fry["cygongxu_point"]));
            Assert.Equal(Convert.ToDateTime(fry["cygongxu_adddate"]).AddMinutes(5), Convert.ToDateTime(fry["cygongxu_fdate"]));
            // The dish row also records its current process.
            Assert.Equal(k.G2.ToString(), DBHelper.DBNList[Db].ExecuteScalar($"select cygoods_gongxu from db_cygoods where cygoods_id={c1}"));

            // 扫鱼香肉丝的码到李厨的炒制并完成: 菜做完
            Assert.Equal(k.G2, Convert.ToInt32(((Dictionary<string, object>)KdsBLL.CygongxuSelectByGoods(Db, "1754", c2).data)["cygongxu_gongxu"]));
            Assert.Equal("条码格式错误", KdsBLL.CygongxuSelectByGoods(Db, "1754", "x2").msg);
            // Finishing the dish's last step returns attr "goodsfinish" and sets the dish status
            // to 1, after which scanning it is refused.
            Assert.Equal("goodsfinish", KdsBLL.CygongxuFinishByGoods(Db, "1754", "1754", c2, k.P2.ToString(), k.L2.ToString(), k.G2.ToString()).attr);
            Assert.Equal("1", DBHelper.DBNList[Db].ExecuteScalar($"select cygoods_statu from db_cygoods where cygoods_id={c2}"));
            Assert.Equal("品项已制作完成2", KdsBLL.CygongxuSelectByGoods(Db, "1754", c2).msg);
            // x2 is the second dish's cutting step; undoing it is refused because frying is done.
            Assert.Equal("下一道工序已完成，无法撤销", KdsBLL.CygongxuBack(Db, "1754", x2, c2).msg);
            // 客人评价鱼香肉丝: 记到菜品和它的炒制 (评价类工序) 上
            Assert.Equal(0, KdsBLL.CygoodsPingjia(Db, D("cygoods_id", c2, "cygoods_pingjia", 5, "cygoods_pingjiamemo", "好吃"), "").code);
            Assert.Equal("5", DBHelper.DBNList[Db].ExecuteScalar($"select cygoods_pingjia from db_cygoods where cygoods_id={c2}"));
            // gongxu_type 2 limits the list to frying steps; the unrated one shows 0 and an empty
            // memo.
            PageModel pj = KdsBLL.CypingjiaPage(Db, 1, 10, D("cygongxu_store", 1754, "gongxu_type", 2), "order by cygongxu_id", "");
            Assert.Equal("宫保鸡丁:0:,鱼香肉丝:5:好吃", string.Join(",", pj.list.Select(r => r["cygoods_goodsname"] + ":" + r["cygongxu_pingjia"] + ":" + r["cygongxu_pingjiamemo"])));
            // Over all four steps only the second dish's frying step holds the rating, not its
            // cutting step.
            Assert.Equal("0,0,0,5", Col(KdsBLL.CypingjiaSelect(Db, D("cygongxu_store", 1754), "order by cygongxu_id", "").list, "cygongxu_pingjia"));

            // 撤销宫保鸡丁的切配: 炒制撤掉, 切配重开; 再由切配屏指给李厨炒, 又改派张厨
            Assert.Equal(0, KdsBLL.CygongxuBack(Db, "1754", x1, c1).code);
            Assert.Equal("0", Col(steps(c1), "cygongxu_statu"));
            // Hands the reopened cutting step on to P2/L2/G2, creating a new frying row read back
            // as x3.
            Assert.Equal(0, KdsBLL.CygongxuFinish2(Db, "1754", "1754", x1, k.P2.ToString(), k.L2.ToString(), k.G2.ToString(), -1).code);
            string x3 = steps(c1)[1]["cygongxu_id"].ToString();
            // Reassigning the cook and login returns the new cook's name and is written to the
            // row.
            Assert.Equal("张厨", ((Dictionary<string, object>)KdsBLL.CygongxuUpdate(Db, D("cygongxu_id", x3, "cygongxu_person", k.P1, "cygongxu_login", k.L1)).data)["person_name"]);
            Assert.Equal(k.P1 + "," + k.L1, string.Join(",", steps(c1)[1]["cygongxu_person"], steps(c1)[1]["cygongxu_login"]));

            // 整单清台: 未完成的工序都完成, 告知其屏; 已清台的不再清
            ReturnModel fin = KdsBLL.CyorderFinish(Db, "1754", first[0]["cygongxu_cyorder"].ToString(), k.P2.ToString());
            Assert.Equal(k.L1.ToString(), fin.liststr.Single());
            // Every step and every dish of the store must now have status 1.
            Assert.Equal(0, Id("select count(*) from db_cygongxu where cygongxu_store=1754 and cygongxu_statu<>1") + Id("select count(*) from db_cygoods where cygoods_store=1754 and cygoods_statu<>1"));
            Assert.Equal("订单已经清台！", KdsBLL.CyorderFinish(Db, "1754", first[0]["cygongxu_cyorder"].ToString(), k.P2.ToString()).msg);
        }

        /// <summary>
        /// Cook lookup in KdsFBLL over KdsDao's per-store lists, as KdsOrderMT uses it, for store
        /// 1755.
        /// </summary>
        [Fact]
        public void FindCook_CountersStepsAndDishes_AsKdsOrderMTDoes()
        {
            var k = new Kitchen(1755);
            int gong = Id("select goods_id from db_goods where goods_store=1755 and goods_name=N'宫保鸡丁'"), yu = Id("select goods_id from db_goods where goods_store=1755 and goods_name=N'鱼香肉丝'");
            Sql("insert into db_method(method_company,method_store,method_name) values(1755,1755,N'少辣')");
            int lal = Id("select method_id from db_method where method_store=1755");
            // 张厨只做宫保鸡丁 (少辣的也做); 王厨两屏都登录, 什么都做
            Assert.Equal(0, KdsBLL.PersonUpdate(Db, D("person_id", k.P1, "person_name", "张厨", "person_goodstype", 1, "person_catetype", 1, "person_methodtype", 1),
                L(D("persongoods_company", 1755, "persongoods_store", 1755, "persongoods_goods", gong, "persongoods_type", 1)), L(),
                L(D("persongoods_company", 1755, "persongoods_store", 1755, "persongoods_goods", lal, "persongoods_type", 3)), L(), L(), L(), k.S).code);
            // The third cook is logged on both screens and works both processes, with no limits.
            KdsBLL.PersonInsert(Db, D("person_company", 1755, "person_store", 1755, "person_name", "王厨", "person_type", 4, "person_goodstype", 0, "person_catetype", 0, "person_methodtype", 0,
                "person_login", "," + k.L1 + "," + k.L2 + ",", "person_gongxu", "," + k.G1 + "," + k.G2 + ","), L(), L(), L(), L(), L(), L(), k.S);
            // 凉菜屏 (排在前) 只做宫保鸡丁, 一道切配, 指定张厨
            string step = JsonConvert.SerializeObject(new[] { new { kdsperson_company = 1755, kdsperson_store = 1755, kdsperson_gongxu = k.G1, kdsperson_person = "," + k.P1 + ",", kdsperson_login = "" } });
            KdsBLL.KdsInsert(Db, D("kds_company", 1755, "kds_store", 1755, "kds_name", "凉菜", "kds_order", 1, "kds_methodtype", 0, "kdspersonlist", step),
                L(D("kdsgoods_company", 1755, "kdsgoods_store", 1755, "kdsgoods_goods", gong, "kdsgoods_type", 1)), L(), L(), L(), L(), L(), k.S);
            int cold = Id("select max(kds_id) from db_kds where kds_store=1755");

            // KdsFBLL works only on the lists passed in, so each is loaded once here and shared by
            // the calls below.
            var kdsList = KdsDao.SelectkdsList(Db, "1755");
            var kg1 = KdsDao.Selectkdsgoods1List(Db, "1755");
            var kg2 = KdsDao.Selectkdsgoods2List(Db, "1755");
            var kg3 = KdsDao.Selectkdsgoods3List(Db, "1755");
            var steps = KdsDao.SelectkdspersonList(Db, "1755");
            var logins = KdsDao.SelectloginList(Db, "1755");
            // A cook with several logins becomes one row per login, so the third cook appears
            // twice.
            List<Dictionary<string, object>> persons = KdsBLL.CreatePersonList(KdsDao.SelectpersonList(Db, "1755"));
            Assert.Equal($"张厨:{k.L1},李厨:{k.L2},王厨:{k.L1},王厨:{k.L2}", string.Join(",", persons.Select(p => p["person_name"] + ":" + p["person_login"])));
            Func<IEnumerable<Dictionary<string, object>>, string> names = ps => Col(ps, "person_name");

            // 宫保鸡丁: 凉菜屏 (张厨) 和热菜屏 (切配屏上的张厨、王厨); 鱼香肉丝只到热菜屏
            List<ReturnModel> both = KdsFBLL.PersonFindByKds3(kdsList, kg1, kg2, kg3, gong.ToString(), "0", "", logins, persons, steps, 0, "堂食");
            Assert.Equal(cold + "," + k.Kds, string.Join(",", both.Select(r => r.attr)));
            // The cold screen yields only its fixed cook; the hot screen yields the cooks on the
            // cutting login.
            Assert.Equal("张厨|张厨,王厨", string.Join("|", both.Select(r => names(r.list))));
            Assert.Equal(k.Kds.ToString(), KdsFBLL.PersonFindByKds3(kdsList, kg1, kg2, kg3, yu.ToString(), "0", "", logins, persons, steps, 0, "堂食").Single().attr);
            // 鱼香肉丝切配之后: 热菜屏的炒制, 李厨或王厨
            ReturnModel after = KdsFBLL.PersonFindByKds(kdsList, kg1, kg2, kg3, yu.ToString(), "0", "", persons, steps, k.G1);
            Assert.Equal(k.G2, Convert.ToInt32(((Dictionary<string, object>)after.data)["kdsperson_gongxu"]));
            Assert.Equal("李厨,王厨", names(after.list));
            // 按步: 炒制屏没登录 (不在登录列表) 就没人; 没有第三步
            Assert.Equal("李厨,王厨", names(KdsFBLL.PersonFindByKds2(k.Kds.ToString(), logins, persons, steps, 0, 1, "堂食").list));
            Assert.Empty(KdsFBLL.PersonFindByKds2(k.Kds.ToString(), L(), persons, steps, 0, 1, "堂食").list);
            Assert.Equal(999, KdsFBLL.PersonFindByKds2(k.Kds.ToString(), logins, persons, steps, 0, 2, "堂食").code);
            // 按厨师做的菜和做法筛
            var pg1 = KdsDao.Selectpersongoods1List(Db, "1755");
            var pg2 = KdsDao.Selectpersongoods2List(Db, "1755");
            var pg3 = KdsDao.Selectpersongoods3List(Db, "1755");
            // The hot screen's cutting cooks: the first cook and the third.
            List<Dictionary<string, object>> cutters = both[1].list;
            Assert.Equal("张厨,王厨", names(KdsFBLL.PersonFindByPerson(cutters, pg1, pg2, pg3, gong.ToString(), "0", "")));
            // The first cook stays for 少辣, which is in his method list, but drops out for 免葱,
            // which isn't. The unrestricted third cook stays in every case.
            Assert.Equal("张厨,王厨", names(KdsFBLL.PersonFindByPerson(cutters, pg1, pg2, pg3, gong.ToString(), "0", "少辣")));
            Assert.Equal("王厨", names(KdsFBLL.PersonFindByPerson(cutters, pg1, pg2, pg3, gong.ToString(), "0", "免葱")));
            // The first cook doesn't do 鱼香肉丝, so only the third remains.
            Assert.Equal("王厨", names(KdsFBLL.PersonFindByPerson(cutters, pg1, pg2, pg3, yu.ToString(), "0", "")));
        }

        /// <summary>
        /// POS totals pushed through KdsGetData correct the ordered dishes, and a store past its
        /// end date is refused.
        /// </summary>
        [Fact]
        public void KdsGetData_PosTotalsCorrectOrderedDishes_ExpiredStoreRefused()
        {
            Store(1756);
            string now = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Two cloud dishes keyed sc1/sc2, priced 28 and 22, one portion each.
            Sql("insert into db_cygoods(cygoods_company,cygoods_store,cygoods_idapi,cygoods_goodsname,cygoods_adddate,cygoods_price,cygoods_numbetrue) values" +
                $"(1756,1756,'sc1',N'宫保鸡丁','{now}',28,1),(1756,1756,'sc2',N'鱼香肉丝','{now}',22,1)");
            // The list is itself a JSON string inside the payload. sc_id matches cygoods_idapi and
            // carries the POS money and quantity.
            Func<int, string> call = store => KdsGetDataBLL.KdsGetData(JsonConvert.SerializeObject(new { datas_index = Db, company = store, store, databasetype = "0",
                startdate = DateTime.Today.ToString("yyyy-MM-dd"), enddate = DateTime.Today.AddDays(1).ToString("yyyy-MM-dd"),
                list = JsonConvert.SerializeObject(new[] { new { sc_id = "sc1", cygoods_money = 60, cygoods_numbetrue = 2 }, new { sc_id = "sc2", cygoods_money = 22, cygoods_numbetrue = 1 } }) }));
            // 收银的宫保鸡丁是 2 份共 60: 改单价 30、份数 2; 鱼香肉丝未变
            JObject ok = JObject.Parse(call(1756));
            Assert.Equal("成功获取数据2条，更新1条", (string)ok["message"]);
            Assert.Equal("30.00,2.00|22.00,1.00", string.Join("|", DALHelp.Selects(Db, "select cygoods_price,cygoods_numbetrue from db_cygoods where cygoods_store=1756 order by cygoods_idapi")
                .Select(r => Convert.ToDecimal(r["cygoods_price"]).ToString("0.00") + "," + Convert.ToDecimal(r["cygoods_numbetrue"]).ToString("0.00"))));
            // This store's end date has passed and it has no KDS module fields.
            Sql("insert into db_store(store_id,store_company,store_name,store_isok,store_ischeck,store_enddate) values(1757,1757,N'过期门店',1,1,'2020-01-01')");
            Assert.Equal("门店已到期", (string)JObject.Parse(call(1757))["message"]);
        }

        /// <summary>
        /// KdsDao's per-store lookups, and their cache refreshed only by KdsBLL writes, for store
        /// 1758.
        /// </summary>
        [Fact]
        public void KdsDao_StoreLookupsCachedUntilTheBllReloadsThem()
        {
            // The third screen is disabled; kds_order values 0, 5 and 9 set the listing order.
            Sql("insert into db_kds(kds_company,kds_store,kds_name,kds_isok,kds_order) values(1758,1758,N'甲',1,0),(1758,1758,N'乙',1,5),(1758,1758,N'停用',0,9)");
            // kdsgoods_kds is a literal 1; list 1 returns the type-2 row and list 2 the type-1
            // row.
            Sql("insert into db_kdsgoods(kdsgoods_store,kdsgoods_kds,kdsgoods_goods,kdsgoods_type) values(1758,1,501,1),(1758,1,601,2)");
            // One login per kds mode; each of the two login lists returns one.
            Sql("insert into db_login(login_code,login_store1,login_iskds,login_isok,login_type,login_kdsmode) values('p1758',1758,1,1,1,1),('t1758',1758,1,1,1,2)");
            // Only the type-4 person is listed.
            Sql("insert into db_person(person_store,person_name,person_type,person_isok) values(1758,N'厨师',4,1),(1758,N'收银员',1,1)");
            // Only the type-1 goods row is listed.
            Sql("insert into db_goods(goods_store,goods_name,goods_type) values(1758,N'宫保鸡丁',1),(1758,N'套餐',2)");
            // Only the category with a non-zero parent is listed.
            Sql("insert into db_goodscate(goodscate_store,goodscate_name,goodscate_parent,goodscate_idapi) values(1758,N'热菜',0,'c1'),(1758,N'小炒',1,'c2')");
            Sql("insert into db_gongxu(gongxu_company,gongxu_name) values(1758,N'切配')");
            Func<string, int> kds = n => Id($"select kds_id from db_kds where kds_store=1758 and kds_name=N'{n}'");
            int a = kds("甲"), b = kds("乙");
            // The disabled screen is left out, and the higher kds_order comes first.
            Assert.Equal(b + "," + a, Col(KdsDao.SelectkdsList(Db, "1758"), "kds_id")); // 启用的, 按 kds_order 倒序
            Assert.Equal("601|501", Col(KdsDao.Selectkdsgoods1List(Db, "1758"), "kdsgoods_goods") + "|" + Col(KdsDao.Selectkdsgoods2List(Db, "1758"), "kdsgoods_goods"));
            Assert.Equal("1|1", KdsDao.SelectloginList(Db, "1758").Count + "|" + KdsDao.SelecttvloginList(Db, "1758").Count);
            Assert.Equal("厨师", Col(KdsDao.SelectpersonList(Db, "1758"), "person_name"));
            Assert.Equal("宫保鸡丁", Col(KdsDao.SelectgoodsList(Db, "1758"), "goods_name"));
            Assert.Equal("c2", Col(KdsDao.SelectgoodscateList(Db, "1758"), "goodscate_idapi"));
            Assert.Equal("切配", Col(KdsDao.SelectgongxuList(Db, "1758"), "gongxu_name"));
            // An empty store id gives an empty list.
            Assert.Empty(KdsDao.SelectkdsList(Db, ""));

            // 库里新增的屏: 缓存里没有, 直到 KdsBLL 的增删改重读 (iscache=false)
            Sql("insert into db_kds(kds_company,kds_store,kds_name,kds_isok,kds_order) values(1758,1758,N'丙',1,9)");
            // Still the old list: the direct insert didn't refresh the cache.
            Assert.Equal(b + "," + a, Col(KdsDao.SelectkdsList(Db, "1758"), "kds_id"));
            // KdsDelete succeeds with an empty session and reloads the list. The new screen (order
            // 9) now leads, and the deleted one is gone.
            Assert.Equal(0, KdsBLL.KdsDelete(Db, a.ToString(), "").code);
            Assert.Equal(kds("丙") + "," + b, Col(KdsDao.SelectkdsList(Db, "1758"), "kds_id"));
        }
    }
}
