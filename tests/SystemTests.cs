/*
 * Tests business-layer code on the database at BllDb.Index: SystemBLL interfaces, ads, the SMS log
 * and invitation templates, GestBLL AI entries, BLLHelp generic CRUD and print templates, and
 * ServersBLL scheduled jobs. Each test uses its own company and store ids, from 1408 to 1416, so
 * its rows don't mix with others. Job tests build a database with JobsDb and register it in a new
 * master database. They run the jobs in a separate AppDomain through RunJobs, then read the job
 * database directly. The class shares the SMS collection so it never runs alongside another SMS
 * server.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using BLL;
using CyriFen;
using Xunit;

namespace Tests
{
    /// <summary>业务层: 系统数据 (SystemBLL)、AI 提问、云端定时任务 (ServersBLL)、通用帮助 (BLLHelp)</summary>
    [Collection("短信服务商替身")]
    public class SystemTests
    {
        /// <summary>
        /// Every test outside the job tests works in the business-layer database at BllDb.Index.
        /// </summary>
        static int Db => BllDb.Index;
        static DBNHelper D => DBHelper.DBNList[Db];

        [Fact]
        public void Api_InsertPageOneUpdateDelete_DuplicateRefused()
        {
            // The session string returned here is passed as the last argument of each business
            // call.
            string admin = LoginTests.Admin("sa1408");
            LoginTests.Store(1408, 1408, "十四接口店");
            Func<string, string, Dictionary<string, object>> api = (code, name) => new Dictionary<string, object>
                { { "api_company", 1408 }, { "api_store", 1408 }, { "api_type", "收银接口" }, { "api_code", code }, { "api_name", name }, { "api_appid", "app14" }, { "api_secret", "s14" }, { "api_isok", 1 } };
            // Both codes are new for store 1408; inserting the second code again is refused with
            // the duplicate message.
            Assert.Equal("操作成功", SystemBLL.APIInsert(Db, api("2dfire", "二维火14"), admin).msg);
            Assert.Equal("操作成功", SystemBLL.APIInsert(Db, api("51pos", "五一14"), admin).msg);
            Assert.Equal("接口重复，操作失败", SystemBLL.APIInsert(Db, api("51pos", "又一个"), admin).msg);

            // The page is filtered by store and joins the store name, read back as store_name.
            PageModel p = SystemBLL.APIPage(Db, 1, 10, new Dictionary<string, object> { { "api_store", 1408 } }, "order by api_id", admin);
            Assert.Equal(new[] { "二维火14", "五一14" }, p.list.Select(r => r["api_name"].ToString()));
            Assert.Equal("十四接口店", p.list[0]["store_name"]);
            int id = Convert.ToInt32(p.list[0]["api_id"]);
            // Changing the first row's code to one that another row already uses is refused.
            Assert.Equal("接口重复，操作失败", SystemBLL.APIUpdate(Db, new Dictionary<string, object> { { "api_id", id }, { "api_code", "51pos" }, { "api_type", "收银接口" }, { "api_name", "x" } }, admin).msg);
            // Keeping the row's own code while renaming succeeds, so the duplicate check does not
            // count the row being updated.
            Assert.Equal("操作成功", SystemBLL.APIUpdate(Db, new Dictionary<string, object> { { "api_id", id }, { "api_store", 1408 }, { "api_code", "2dfire" }, { "api_type", "收银接口" }, { "api_name", "二维火十四" } }, admin).msg);
            Assert.Equal("二维火十四", ((Dictionary<string, object>)SystemBLL.APIOne(Db, id).data)["api_name"]);
            Assert.Equal("操作成功", SystemBLL.APIDelete(Db, id, admin).msg);
            // After the first row is deleted, only the other interface is listed.
            Assert.Equal(new[] { "五一14" }, SystemBLL.APISelect(Db, new Dictionary<string, object> { { "api_store", 1408 } }, "order by api_id").list.Select(r => r["api_name"].ToString()));
        }

        [Fact]
        public void Ad_UpdateSelectDelete_SmsLogPage_HeaderOrderOne()
        {
            string admin = LoginTests.Admin("sa1409");
            GestTests.CompanyRow(1409, "十四广告");
            D.ExecuteNonQuery("update db_company set company_appid='wx1409' where company_id=1409");
            var ads = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "ad_id", "" }, { "ad_company", 1409 }, { "ad_store", 0 }, { "ad_type", 1 }, { "ad_name", "十四轮播1" }, { "ad_pic", "a14.jpg" }, { "ad_link", "" }, { "ad_order", 1 }, { "ad_isok", 1 } },
                new Dictionary<string, object> { { "ad_id", "" }, { "ad_company", 1409 }, { "ad_store", 0 }, { "ad_type", 1 }, { "ad_name", "十四轮播2" }, { "ad_pic", "b14.jpg" }, { "ad_link", "" }, { "ad_order", 2 }, { "ad_isok", 0 } }
            };
            // Both ads carry an empty ad_id, and AdUpdate stores them as new rows for company
            // 1409; the second is saved disabled.
            Assert.Equal("操作成功", SystemBLL.AdUpdate(Db, "1409", "0", "1", ads, admin).msg);
            var list = SystemBLL.AdSelect(Db, new Dictionary<string, object> { { "ad_company", 1409 }, { "ad_type", 1 } }, "order by ad_order", admin).list;
            Assert.Equal(new[] { "十四轮播1", "十四轮播2" }, list.Select(r => r["ad_name"].ToString()));
            // No ad_speed was given, so the default 2000 comes back.
            Assert.Equal(2000, Convert.ToInt32(list[0]["ad_speed"]));
            // 小程序端按 appid 只取开启的
            Assert.Equal(new[] { "十四轮播1" }, SystemBLL.AdSelect(Db, new Dictionary<string, object> { { "appid", "wx1409" }, { "ad_type", 1 } }, "order by ad_order", "").list.Select(r => r["ad_name"].ToString()));
            // A dictionary with only ad_id and ad_isok updates that existing ad, here enabling the
            // second one.
            var second = new Dictionary<string, object> { { "ad_id", list[1]["ad_id"] }, { "ad_isok", 1 } };
            Assert.Equal("操作成功", SystemBLL.AdUpdate(Db, "1409", "0", "1", new List<Dictionary<string, object>> { second }, admin).msg);
            Assert.Equal("操作成功", SystemBLL.AdDelete(Db, Convert.ToInt32(list[0]["ad_id"]), admin).msg);
            // With the first ad deleted and the second enabled, the appid query now returns only
            // the second.
            Assert.Equal(new[] { "十四轮播2" }, SystemBLL.AdSelect(Db, new Dictionary<string, object> { { "appid", "wx1409" }, { "ad_type", 1 } }, "order by ad_order", "").list.Select(r => r["ad_name"].ToString()));

            // 短信记录: 按公司 (及集团) 分页, 合计条数
            D.ExecuteNonQuery("update db_company set company_jt=1409 where company_id=1409");
            // Two SMS log rows for company 1409, with counts 1 and 2.
            foreach (var (tel, numbe) in new[] { ("13914090001", 1m), ("13914090002", 2m) })
                D.ExecuteNonQuery("insert into db_sms(sms_company,sms_store,sms_tel,sms_msg,sms_statu,sms_api,sms_numbe,sms_adddate) values(1409,0,@t,N'【十四】您好',1,'zthy',@n,getdate())",
                    DBHelper.CreateParameter("t", tel), DBHelper.CreateParameter("n", numbe));
            // Filters by company and company_jt; the page joins the company's brand name as
            // company_pinpai.
            PageModel p = SystemBLL.SmsPage(Db, 1, 10, new Dictionary<string, object> { { "sms_company", 1409 }, { "company_jt", 1409 } }, "order by sms_id", admin);
            Assert.Equal(0, p.code);
            Assert.Equal(new[] { "13914090001", "13914090002" }, p.list.Select(r => r["sms_tel"].ToString()));
            Assert.Equal("十四广告", p.list[0]["company_pinpai"]);
            // p.data carries the count summed over all matching rows, as a string: 1 + 2 = "3".
            Assert.Equal("3", ((Dictionary<string, object>)p.data)["sms_numbe"]);
            // keyword is matched against the column named in keyfield, so only the second number's
            // row is found.
            Assert.Single(SystemBLL.SmsSelect(Db, new Dictionary<string, object> { { "sms_company", 1409 }, { "keyword", "13914090002" }, { "keyfield", "sms_tel" } }, "order by sms_id", admin).list);

            // 页头: 随机一位会员
            D.ExecuteNonQuery("insert into db_member(member_company,member_store,member_name,member_face) values(1409,0,N'十四会员','f14.jpg')");
            // The member is picked at random, so only the returned keys are checked: face and
            // name, nothing else.
            var head = (Dictionary<string, object>)SystemBLL.HeaderOrderOne(Db).data;
            Assert.Equal(new[] { "member_face", "member_name" }, head.Keys.OrderBy(k => k));
        }

        /// <summary>邀请函设置: '@' 分隔的 29 项, 第 0、10、28 项是图片</summary>
        static string Set(string pic0) => string.Join("@", Enumerable.Range(0, 29).Select(i => i == 0 ? pic0 : i == 10 ? "yqh10_1410.png" : i == 28 ? "yqh28_1410.png" : "setting" + i));

        [Fact]
        public void Yqhmb_InsertSelectOneUpdateDelete_StoresFollowTemplatePicture()
        {
            string admin = LoginTests.Admin("sa1410");
            LoginTests.Store(1410, 1410, "十四邀请店");
            // The store's invitation setting starts with the same background as the templates, so
            // a later template update can be seen carrying over to the store.
            D.ExecuteNonQuery("update db_store set store_yaoqinghanset=@s where store_id=1410", DBHelper.CreateParameter("s", Set("bg_1410.jpg")));
            Func<string, int, Dictionary<string, object>> mb = (name, moren) => new Dictionary<string, object>
                { { "yqhmb_company", 1410 }, { "yqhmb_store", 1410 }, { "yqhmb_parent", 0 }, { "yqhmb_name", name }, { "yqhmb_isok", 1 }, { "yqhmb_isapp", 1 }, { "yqhmb_order", 0 }, { "yqhmb_pic1", "" }, { "yqhmb_set", Set("bg_1410.jpg") }, { "yqhmb_moren", moren } };
            Assert.Equal("操作成功", SystemBLL.YqhmbInsert(Db, mb("十四婚宴", 1), admin).msg);
            Assert.Equal("操作成功", SystemBLL.YqhmbInsert(Db, mb("十四寿宴", 1), admin).msg); // 新的默认模板取代旧的
            var where = new Dictionary<string, object> { { "yqhmb_company", 1410 }, { "yqhmb_companyonly", 1 }, { "yqhmb_store", 1410 }, { "yqhmb_storeonly", 1 } };
            var list = SystemBLL.YqhmbSelect(Db, where, "order by yqhmb_id", admin).list;
            // The second default insert cleared the first one's moren, so exactly one template is
            // the default.
            Assert.Equal(new[] { "十四婚宴:0", "十四寿宴:1" }, list.Select(r => r["yqhmb_name"] + ":" + r["yqhmb_moren"]));
            int id = Convert.ToInt32(list[0]["yqhmb_id"]);
            Assert.Equal(Set("bg_1410.jpg"), ((Dictionary<string, object>)SystemBLL.YqhmbOne(Db, id, admin).data)["yqhmb_set"]);

            // 换背景图: 用它的门店的邀请函设置随之更换
            var up = new Dictionary<string, object> { { "yqhmb_id", id }, { "yqhmb_name", "十四婚宴" }, { "yqhmb_set", Set("bg2_1410.jpg") }, { "yqhmb_moren", 1 } };
            // The update makes the first template the default again, which clears the second, and
            // swaps the background. The store that uses it gets the new setting both in the cached
            // store read by StoreOneByCache and in its db_store row.
            Assert.Equal("操作成功", SystemBLL.YqhmbUpdate(Db, up, admin).msg);
            Assert.Equal(Set("bg2_1410.jpg"), ((Dictionary<string, object>)GestBLL.StoreOneByCache(Db, "1410").data)["store_yaoqinghanset"]);
            Assert.Equal(Set("bg2_1410.jpg"), D.ExecuteScalar("select store_yaoqinghanset from db_store where store_id=1410"));
            Assert.Equal(new[] { "十四婚宴:1", "十四寿宴:0" }, SystemBLL.YqhmbSelect(Db, where, "order by yqhmb_id", admin).list.Select(r => r["yqhmb_name"] + ":" + r["yqhmb_moren"]));

            // YqhmbDelete takes the id as a string.
            Assert.Equal("操作成功", SystemBLL.YqhmbDelete(Db, id.ToString(), admin).msg);
            Assert.Equal(new[] { "十四寿宴" }, SystemBLL.YqhmbSelect(Db, where, "order by yqhmb_id", admin).list.Select(r => r["yqhmb_name"].ToString()));
        }

        [Fact]
        public void AI_InsertPageOneUpdateDelete()
        {
            string admin = LoginTests.Admin("sa1411");
            // An unknown session is refused with the login message.
            Assert.Equal("请先登录2", GestBLL.AIInsert(Db, new Dictionary<string, object> { { "ai_company", 1411 } }, "nosession").msg);
            Assert.Equal("操作成功", GestBLL.AIInsert(Db, new Dictionary<string, object> { { "ai_company", 1411 }, { "ai_parent", 0 }, { "ai_name", "十四点餐" }, { "ai_isok", 1 } }, admin).msg);
            // The category is the only parent-0 AI row of company 1411, so a scalar read finds its
            // id.
            int cate = Convert.ToInt32(D.ExecuteScalar("select ai_id from db_ai where ai_company=1411 and ai_parent=0"));
            foreach (var (name, order) in new[] { ("十四怎么加菜", 1), ("十四怎么退菜", 2) })
                Assert.Equal("操作成功", GestBLL.AIInsert(Db, new Dictionary<string, object> { { "ai_company", 1411 }, { "ai_parent", cate }, { "ai_name", name }, { "ai_content", "在" + name.Substring(3) + "页" }, { "ai_order", order }, { "ai_isok", 1 } }, admin).msg);

            var where = new Dictionary<string, object> { { "ai_company", 1411 }, { "ai_parent", cate } };
            // Rows are ordered by ai_order, and each one also carries its parent's name as
            // ai_namecate.
            PageModel p = GestBLL.AIPage(Db, 1, 10, where, "order by db_ai.ai_order", admin);
            Assert.Equal(new[] { "十四怎么加菜", "十四怎么退菜" }, p.list.Select(r => r["ai_name"].ToString()));
            Assert.Equal("十四点餐", p.list[0]["ai_namecate"]);
            int id = Convert.ToInt32(p.list[0]["ai_id"]);
            Assert.Equal("操作成功", GestBLL.AIUpdate(Db, new Dictionary<string, object> { { "ai_id", id }, { "ai_name", "十四如何加菜" } }, admin).msg);
            Assert.Equal("十四如何加菜", ((Dictionary<string, object>)GestBLL.AIOne(Db, id, admin).data)["ai_name"]);
            // AIUpdates applies a list of partial rows; this one disables the first question.
            Assert.Equal("操作成功", GestBLL.AIUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "ai_id", id }, { "ai_isok", 0 } } }, admin).msg);
            // A copy of the filter with ai_isok 1 leaves out the disabled question.
            Assert.Equal(new[] { "十四怎么退菜" }, GestBLL.AISelect(Db, new Dictionary<string, object>(where) { { "ai_isok", 1 } }, "order by db_ai.ai_order", admin).list.Select(r => r["ai_name"].ToString()));
            Assert.Equal("操作成功", GestBLL.AIDelete(Db, id.ToString(), admin).msg);
            // The deleted question is gone and one remains.
            Assert.Single(GestBLL.AISelect(Db, where, "order by db_ai.ai_order", admin).list);
        }

        [Fact]
        public void BLLHelp_GenericInsertSelectPageUpdateDelete_FieldAndPrintTemplates()
        {
            string admin = LoginTests.Admin("sa1412");
            // BLLHelp.Insert writes the dictionary into whichever table is named, here two
            // db_field rows for company 1412.
            foreach (string t in new[] { "db_member", "db_order" })
                Assert.Equal("操作成功", BLLHelp.Insert(Db, new Dictionary<string, object> { { "field_company", 1412 }, { "field_table", t }, { "field_content", t + "_name@1" } }, "db_field").msg);
            var where = new Dictionary<string, object> { { "field_company", 1412 }, { "field_table", "" } }; // 空值不作条件
            Assert.Equal(new[] { "db_member", "db_order" }, BLLHelp.SelectBy(Db, where, "db_field", "field_id,field_table", "order by field_id").Select(r => r["field_table"].ToString()));
            // Page 2 with size 1 holds only the second row, while count still reports both
            // matching rows.
            PageModel p = BLLHelp.GetPage(Db, 2, 1, where, "db_field", "field_id,field_table", "order by field_id", new Dictionary<string, string>(), "field_id", "");
            Assert.Equal(2, p.count);
            Assert.Equal("db_order", Assert.Single(p.list)["field_table"]);
            int id = Convert.ToInt32(p.list[0]["field_id"]);
            // SelectKey reads the whole row by its key.
            Assert.Equal("db_order_name@1", BLLHelp.SelectKey(Db, "field_id", id, "db_field")["field_content"]);
            Assert.Equal("操作成功", BLLHelp.FieldUpdate(Db, new Dictionary<string, object> { { "field_id", id }, { "field_content", "db_order_name@0" } }, admin).msg);
            // SelectField finds the row by company id, given as a string, and by table name.
            Assert.Equal("db_order_name@0", ((Dictionary<string, object>)BLLHelp.SelectField(Db, "1412", "db_order").data)["field_content"]);
            // The generic update moves the row to another table name and the delete removes it,
            // leaving only the db_member row.
            Assert.Equal("操作成功", BLLHelp.Update(Db, new Dictionary<string, object> { { "field_id", id }, { "field_table", "db_yuding" } }, "db_field", "field_id").msg);
            Assert.Equal("操作成功", BLLHelp.Delete(Db, "field_id", id, "db_field").msg);
            Assert.Single(BLLHelp.SelectBy(Db, where, "db_field", "field_id", "order by field_id"));

            // 打印模板: 复制、修改、删除 (最后一个不能删)
            Assert.Equal("操作成功", BLLHelp.Insert(Db, new Dictionary<string, object> { { "print_company", 1412 }, { "print_table", "db_yuding" }, { "print_headtext", "十四预订单" }, { "print_pagesize", 80 } }, "db_print").msg);
            // Company 1412 has exactly one db_yuding print template, whose id is kept.
            int first = Convert.ToInt32(Assert.Single(BLLHelp.SelectPrint(Db, "1412", "db_yuding").list)["print_id"]);
            // PrintCopy duplicates the template, header included; the copy is listed second.
            Assert.Equal("操作成功", BLLHelp.PrintCopy(Db, first.ToString(), admin).msg);
            var prints = BLLHelp.SelectPrint(Db, "1412", "db_yuding").list;
            Assert.Equal(new[] { "十四预订单", "十四预订单" }, prints.Select(r => r["print_headtext"].ToString()));
            int copy = Convert.ToInt32(prints[1]["print_id"]);
            Assert.Equal("操作成功", BLLHelp.PrintUpdate(Db, new Dictionary<string, object> { { "print_id", copy }, { "print_headtext", "十四预订单(副)" } }, admin).msg);
            Assert.Equal("十四预订单(副)", ((Dictionary<string, object>)BLLHelp.SelectPrintByID(Db, copy.ToString()).data)["print_headtext"]);
            // Deleting the original succeeds. The copy is then the only one left, and its deletion
            // is refused.
            Assert.Equal("删除成功", BLLHelp.PrintDelete(Db, first.ToString(), admin).msg);
            Assert.Equal("最后一个不能删除！", BLLHelp.PrintDelete(Db, copy.ToString(), admin).msg);
        }

        /// <summary>
        /// 云端定时任务在自己的应用域里跑, 如云端所配: DBNList[0] 是为它新建的业务层库 (db_config 的 config_lockip 含本机), 总库 (DBHelper.DBNH)
        /// 只列这一个库. 任务改全库的行、清进程缓存, 在这里不碰同时在跑的别的测试. 调用方先在返回的库里写数据, 再 RunJobs
        /// </summary>
        static DBNHelper JobsDb(string suffix)
        {
            DBNHelper db = BllDb.Create(suffix);
            db.ExecuteNonQuery("insert into db_config(config_website,config_lockip,config_version2) values('http://127.0.0.1/','127.0.0.1','1.4')");
            return db;
        }

        static void RunJobs(DBNHelper db, params CrossAppDomainDelegate[] jobs)
        {
            // Takes the database name from the connection string and keeps the part from its last
            // underscore, with z appended. For example, a name ending in _jobs0 gives the master
            // suffix _jobs0z, and that master's db_data lists only the job database, at index 0.
            string name = Regex.Match(db.Connstring, "database=([^;]*)").Groups[1].Value;
            DBNHelper z = BllDb.Create(name.Substring(name.LastIndexOf('_')) + "z");
            z.ExecuteNonQuery("insert into db_data(data_name,data_index,data_connstr) values(N'定时任务库',0,@c)", DBHelper.CreateParameter("c", db.Connstring));
            AppDomainSetup setup = AppDomain.CurrentDomain.SetupInformation;
            // The new domain gets the same base directory and config file but its own static
            // state, so DBHelper there starts fresh and the jobs cannot touch this domain's lists
            // or caches.
            AppDomain domain = AppDomain.CreateDomain("jobs14", null, new AppDomainSetup { ApplicationBase = setup.ApplicationBase, ConfigurationFile = setup.ConfigurationFile });
            try
            {
                domain.SetData("db", db.Connstring);
                domain.SetData("dbz", z.Connstring);
                // UseJobsDb must run before any job, since the jobs read DBNList[0] and
                // DBHelper.DBNH; each job then runs in turn in the same domain.
                domain.DoCallBack(UseJobsDb);
                foreach (CrossAppDomainDelegate job in jobs)
                    domain.DoCallBack(job);
            }
            finally
            {
                // Unloading drops the domain and everything the jobs cached in it.
                AppDomain.Unload(domain);
            }
        }

        static void UseJobsDb()
        {
            // Replaces the entries the config set up, inside the job domain only, using the
            // strings passed through SetData.
            DBHelper.DBNList[0] = new DBNHelper(DBHelper.Provider, (string)AppDomain.CurrentDomain.GetData("db"));
            DBHelper.DBNH = new DBNHelper(DBHelper.Provider, (string)AppDomain.CurrentDomain.GetData("dbz"));
        }

        /// <summary>查询结果: 列以 '|'、行以 ';' 相连</summary>
        static string Rows(DBNHelper db, string sql) => string.Join(";", db.ExecuteReader(sql).Rows.Cast<System.Data.DataRow>().Select(r => string.Join("|", r.ItemArray)));

        /// <summary>
        /// Returns a yyyy-MM-dd date the given number of days from today.
        /// </summary>
        static string Day(int days) => DateTime.Today.AddDays(days).ToString("yyyy-MM-dd");

        [Fact]
        public void ServersRunZero_ResetsDay_ExpiresActivitiesAndCoupons_BirthdayAndSleepMessages_CountsReservations()
        {
            DBNHelper j = JobsDb("_jobs0");
            // 门店开客户关怀 (store_mokuai 32), 30 天未消费即沉睡, 90 天流失
            j.ExecuteNonQuery("insert into db_store(store_id,store_company,store_name,store_isok,store_enddate,store_mokuai,store_huoyuedu4,store_huoyuedu3,store_zerodate) values(1413,1413,N'十四定时店',1,'2099-01-01',32,30,90,'2020-01-01')");
            // Login 1 is set as member_login of every member below.
            j.ExecuteNonQuery("insert into db_login(login_id,login_company,login_code,login_name,login_store1) values(1,1413,'yx1413',N'营销14',1413)");
            // Member 1's birthday falls 7 days from today, 28 years back; the member also has a
            // day counter of 3 and a coupon count of 2.
            j.ExecuteNonQuery("insert into db_member(member_id,member_company,member_store,member_name,member_sex,member_login,member_isok,member_moneydaynumbe,member_juannumber,member_sdate) values(1,1413,1413,N'十四甲',N'先生',1,1,3,2,@s)",
                DBHelper.CreateParameter("s", DateTime.Today.AddDays(7).AddYears(-28)));
            // Member 2 last bought 40 days ago, past the 30-day sleep mark but short of 90, at
            // level 5.
            j.ExecuteNonQuery("insert into db_member(member_id,member_company,member_store,member_name,member_sex,member_login,member_isok,member_huoyuedu,member_selldate) values(2,1413,1413,N'十四乙',N'女士',1,1,5,@d)", DBHelper.CreateParameter("d", Day(-40)));
            j.ExecuteNonQuery("insert into db_member(member_id,member_company,member_store,member_name,member_sex,member_login,member_isok,member_huoyuedu) values(3,1413,1413,N'十四丙',N'先生',1,1,1)");
            // An activity in state 2 that ended yesterday.
            j.ExecuteNonQuery("insert into db_active(active_company,active_type,active_statu,active_startdate,active_enddate,active_issend) values(1413,1,2,@a,@b,1)", DBHelper.CreateParameter("a", Day(-10)), DBHelper.CreateParameter("b", Day(-1)));
            // Two open coupons for member 1: one expired three days ago, one valid for 30 more
            // days.
            j.ExecuteNonQuery("insert into db_juanstock(juanstock_member,juanstock_statu,juanstock_enddate) values(1,0,@e),(1,0,@f)", DBHelper.CreateParameter("e", Day(-3)), DBHelper.CreateParameter("f", Day(30)));
            // An arrived reservation (statu 3) from yesterday for member 3, not yet counted
            // (yuding_isok 0).
            j.ExecuteNonQuery("insert into db_yuding(yuding_store,yuding_member,yuding_login1,yuding_date,yuding_date2,yuding_statu,yuding_isok,yuding_leixintype,yuding_money) values(1413,3,1,@d,@d,3,0,1,0)", DBHelper.CreateParameter("d", Day(-1)));

            // RunStart and then RunZero run, in that order, in one domain.
            RunJobs(j, ServersBLL.RunStart, ServersBLL.RunZero);

            // The day counter is reset to 0.
            Assert.Equal(0m, Convert.ToDecimal(j.ExecuteScalar("select member_moneydaynumbe from db_member where member_id=1")));
            // The ended activity moves to state 3.
            Assert.Equal("3", j.ExecuteScalar("select active_statu from db_active"));
            // Only the expired coupon changes, to state 3, and member 1's coupon count drops from
            // 2 to 1.
            Assert.Equal("3;0", Rows(j, "select juanstock_statu from db_juanstock order by juanstock_id"));
            Assert.Equal(1m, Convert.ToDecimal(j.ExecuteScalar("select member_juannumber from db_member where member_id=1")));
            // Login 1 gets two messages: type 6 about member 1's birthday a week ahead, and type 4
            // saying member 2 has gone to sleep.
            Assert.Equal("1|6|1|" + DateTime.Today.AddDays(7).ToString("yyyy年MM月dd") + "是 十四甲先生的【生日】;2|4|1|十四乙女士已沉睡", Rows(j, "select msg_member,msg_type,msg_login,msg_content from db_msg order by msg_member"));
            // Member 2's level drops from 5 to 4, and a history row records new level 4 and old
            // level 5.
            Assert.Equal("4", j.ExecuteScalar("select member_huoyuedu from db_member where member_id=2"));
            Assert.Equal("2|4|5", Rows(j, "select hyddes_member,hyddes_huoyuedu,hyddes_huoyueduold from db_hyddes where hyddes_member=2"));
            // 昨天的预订: 计入会员的预订次数, 活跃度由 1 升为 2
            Assert.Equal("1|2", Rows(j, "select member_yudingnumber,member_huoyuedu from db_member where member_id=3"));
            // The reservation is marked as counted.
            Assert.Equal("1", j.ExecuteScalar("select yuding_isok from db_yuding"));
            // The store's zero date moves to today.
            Assert.Equal(DateTime.Today, Convert.ToDateTime(j.ExecuteScalar("select store_zerodate from db_store")));
        }

        [Fact]
        public void ServersRunNineFifteen_ReservationMoneyToMembers_StorageReminderSms()
        {
            DBNHelper j = JobsDb("_jobs9");
            // 门店开物品寄存提醒 (store_send 1024): 寄存满 3 天发短信
            j.ExecuteNonQuery("insert into db_store(store_id,store_company,store_name,store_isok,store_enddate,store_send,store_wupintian,store_wupinmsg3,store_smsnumbe,store_sign) values(1414,1414,N'十四寄存店',1,'2099-01-01',1024,3,N'您寄存的物品已满三天',10,N'十四')");
            j.ExecuteNonQuery("insert into db_company(company_id,company_pinpai,company_sign,company_isok) values(1414,N'十四寄存',N'十四寄存',1)");
            // Two members of store 1414 with mobile numbers.
            j.ExecuteNonQuery("insert into db_member(member_id,member_company,member_store,member_name,member_code,member_isok) values(1,1414,1414,N'十四甲','13914140001',1),(2,1414,1414,N'十四乙','13914140002',1)");
            // Class 1 sits at memberclass_money 300; member 1's 500 reaches it below.
            j.ExecuteNonQuery("insert into db_memberclass(memberclass_id,memberclass_company,memberclass_name,memberclass_type,memberclass_money,memberclass_numbe) values(1,1414,N'十四银卡',1,300,0)");
            // Both reservations are three days old. Member 1's arrived (statu 3) with 500, 10
            // guests and 2 tables; member 2's is in statu 2 with 800.
            j.ExecuteNonQuery("insert into db_yuding(yuding_store,yuding_member,yuding_date,yuding_statu,yuding_money,yuding_renshu,yuding_zuoshu,yuding_isokmoney) values(1414,1,@d,3,500,10,2,0),(1414,2,@d,2,800,6,1,0)", DBHelper.CreateParameter("d", Day(-3)));
            // Member 2 stored items three days ago, none have been returned, and no reminder has
            // been sent yet.
            j.ExecuteNonQuery("insert into db_wupinorder(wupinorder_company,wupinorder_store,wupinorder_member,wupinorder_numberinto,wupinorder_numberback,wupinorder_adddate,wupinorder_issend) values(1414,1414,2,2,0,@d,0)", DBHelper.CreateParameter("d", DateTime.Now.AddDays(-3)));

            // The SMS server listens only within this using block.
            using (var sms = GestTests.Sms())
            {
                RunJobs(j, ServersBLL.RunNine);
                // Exactly one reminder goes out, to member 2, with the store sign in 【】 before the
                // store's message.
                var m = Assert.Single(sms.Received);
                Assert.Equal("13914140002", m.Mobile);
                Assert.Equal("【十四】您寄存的物品已满三天", m.Content);
            }
            // The storage row is marked as sent.
            Assert.Equal("1", j.ExecuteScalar("select wupinorder_issend from db_wupinorder"));
            // 已到店的预订 (yuding_statu 3) 的金额、人数、桌数记到会员, 够银卡的升级; 未到店的不记
            Assert.Equal("500.00|10|2|1;0.00|0|0|0", Rows(j, "select member_yudingmoney,member_yudingren,member_yudingzuo,member_class from db_member order by member_id"));
            // Only the credited reservation is marked 1.
            Assert.Equal("1;0", Rows(j, "select yuding_isokmoney from db_yuding order by yuding_id"));

            // Marking member 2's reservation as arrived lets RunFifteen credit it, and 800 also
            // reaches class 1.
            j.ExecuteNonQuery("update db_yuding set yuding_statu=3 where yuding_member=2");
            RunJobs(j, ServersBLL.RunFifteen);
            Assert.Equal("800.00|6|1|1", Rows(j, "select member_yudingmoney,member_yudingren,member_yudingzuo,member_class from db_member where member_id=2"));
        }

        /// <summary>
        /// Wrappers with no parameters, since CrossAppDomainDelegate takes none; each fixes the
        /// argument for its job.
        /// </summary>
        static void RunRefresh30() => ServersBLL.RunRefresh(30);

        static void RunRefreshBeishu24() => ServersBLL.RunRefreshBeishu(24);

        [Fact]
        public void ServersRunRefresh_CancelsUnpaidCompletesPaid_AssignsReservationsAndSendsActivitiesInDaytime_HuoyueduDes()
        {
            DBNHelper j = JobsDb("_jobsr");
            // 商城订单: 10 分钟前未付 (取消), 2 分钟前未付 (还等), 80 小时前已付 (完成)
            j.ExecuteNonQuery("insert into db_mall(mall_id,mall_company,mall_bianhao,mall_statu,mall_ispay,mall_iscancel,mall_isok,mall_adddate) values(1,1415,'M14a',1,0,0,0,@a),(2,1415,'M14b',1,0,0,0,@b),(3,1415,'M14c',3,1,0,0,@c)",
                DBHelper.CreateParameter("a", DateTime.Now.AddMinutes(-10)), DBHelper.CreateParameter("b", DateTime.Now.AddMinutes(-2)), DBHelper.CreateParameter("c", DateTime.Now.AddHours(-80)));
            // 餐前自动分配 (store_autofenpei 3 小时内的预订, 开客户关怀 32 与分配 128): 分给手上预订少的营销
            j.ExecuteNonQuery("insert into db_store(store_id,store_company,store_name,store_isok,store_enddate,store_mokuai,store_autofenpei) values(1415,1415,N'十四分配店',1,'2099-01-01',160,3)");
            // Login 1 is front desk (class 1); logins 2 and 3 are the class-2 logins with
            // login_ismubiao 1.
            j.ExecuteNonQuery("insert into db_login(login_id,login_company,login_code,login_name,login_store1,login_isok,login_type,login_class,login_ismubiao) values(1,1415,'qt1415',N'前台14',1415,1,1,1,0),(2,1415,'yx1415a',N'营销14甲',1415,1,1,2,1),(3,1415,'yx1415b',N'营销14乙',1415,1,1,2,1)");
            j.ExecuteNonQuery("insert into db_member(member_id,member_company,member_store,member_name,member_sex,member_login,member_isok) values(1,1415,1415,N'十四丁',N'先生',1,1)");
            // Both reservations are today, an hour from now, inside the 3-hour window. Reservation
            // 1 is already assigned to login 2, but reservation 2, for member 1, is not. Login 3
            // therefore holds fewer reservations and is expected to get it.
            j.ExecuteNonQuery("insert into db_yuding(yuding_id,yuding_store,yuding_member,yuding_login1,yuding_login2,yuding_date,yuding_date2,yuding_shiduan,yuding_statu,yuding_isfenpei) values(1,1415,0,1,2,@d,@t,N'晚市',2,1),(2,1415,1,1,0,@d,@t,N'晚市',2,0)",
                DBHelper.CreateParameter("d", DateTime.Today), DBHelper.CreateParameter("t", DateTime.Now.AddHours(1)));
            // 进行中的推送活动 (群发 6、推送 4): 白天各取一批发出
            j.ExecuteNonQuery("insert into db_active(active_id,active_company,active_type,active_statu,active_startdate,active_enddate,active_issend) values(1,1415,6,2,@a,@b,0),(2,1415,4,2,@a,@b,0)",
                DBHelper.CreateParameter("a", Day(-1)), DBHelper.CreateParameter("b", Day(1)));

            // The hour is read before the jobs run and compared again after. If the clock crossed
            // an hour meanwhile, neither branch asserts, since the outcome then depends on which
            // side of the hour the job saw.
            int hour = DateTime.Now.Hour;
            RunJobs(j, RunRefresh30, RunRefreshBeishu24);

            // Order 1, unpaid for 10 minutes, is cancelled with state 0, and order 2 is left
            // alone. Paid order 3 goes to state 7 and is marked done.
            Assert.Equal("1|0|1;2|1|0;3|7|0", Rows(j, "select mall_id,mall_statu,mall_iscancel from db_mall order by mall_id"));
            Assert.Equal("1", j.ExecuteScalar("select mall_isok from db_mall where mall_id=3"));
            if (hour >= 9 && hour < 21 && hour == DateTime.Now.Hour) // 分配只在 9 点到 21 点之间
            {
                Assert.Equal("1|3", Rows(j, "select yuding_isfenpei,yuding_login2 from db_yuding where yuding_id=2"));
                Assert.Equal("3", j.ExecuteScalar("select member_login from db_member where member_id=1"));
                // Login 3 gets a type 2 message naming the member now assigned to them.
                Assert.Equal("3|2|十四丁先生已分配给你进行维护", Rows(j, "select msg_login,msg_type,msg_content from db_msg"));
                // Replace joins the two rows, so both flags read as one string.
                Assert.Equal("1|1", Rows(j, "select active_issend from db_active order by active_id").Replace(";", "|"));
            }
            else if (hour == DateTime.Now.Hour)
            {
                Assert.Equal("0|0", Rows(j, "select yuding_isfenpei,yuding_login2 from db_yuding where yuding_id=2"));
                Assert.Equal("0|0", Rows(j, "select active_issend from db_active order by active_id").Replace(";", "|"));
            }

            // 活跃度变化的记录: 有维护人时给他发消息
            LoginTests.Store(1416, 1416, "十四活跃店");
            // A member row as HuoyueduDes reads it: level 3, old level 4, maintained by login
            // 14161, with class name and login fields.
            var member = new Dictionary<string, object> { { "member_id", 14160 }, { "member_company", 1416 }, { "member_store", 1416 }, { "member_huoyuedu", 3 }, { "member_huoyueduold", 4 },
                { "member_login", 14161 }, { "member_name", "十四戊" }, { "member_sex", "女士" }, { "memberclass_name", "金卡" }, { "login_company", 1416 }, { "login_store1", 1416 } };
            // Called directly on the shared database, not in a job domain; store 1416 comes from
            // LoginTests.Store above.
            ServersBLL.HuoyueduDes(Db, member, "0", "0", 5);
            // The history row records the new level, the old level and the maintainer.
            Assert.Equal("3|4|14161", Rows(D, "select hyddes_huoyuedu,hyddes_huoyueduold,hyddes_login1 from db_hyddes where hyddes_member=14160"));
            // The maintainer gets a type 5 message with the member's name, title and class.
            Assert.Equal("5|14161|十四戊女士【金卡】已流失", Rows(D, "select msg_type,msg_login,msg_content from db_msg where msg_member=14160"));
        }
    }
}
