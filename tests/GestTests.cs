using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using BLL;
using CyriFen;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>业务层: 公司、门店、系统设置、短信 (GestBLL, ConfigBLL, SmsBLL)</summary>
    [Collection("短信服务商替身")]
    public class GestTests
    {
        /// <summary>
        /// The same index goes to every BLL call and selects the DBHelper.DBNList entry, so direct
        /// SQL and the business layer read one database.
        /// </summary>
        static int Db => BllDb.Index;
        /// <summary>
        /// Lookups through this helper find rows by company_id2, store_id2 or appid, and one test
        /// compares its company_index with Db.
        /// </summary>
        static DBNHelper Z => DBHelper.DBNH;

        /// <summary>
        /// Returns a fresh dictionary on each call, so callers may change it and CompanyInsert can
        /// write company_id back into it. The brand sets the name, the brand and the sign, so
        /// reusing a brand is what triggers the duplicate check. The appids are left empty.
        /// </summary>
        static Dictionary<string, object> Company(string pinpai) => new Dictionary<string, object>
        {
            { "company_name", pinpai + "餐饮" }, { "company_pinpai", pinpai }, { "company_isjt", 0 }, { "company_isok", 1 }, { "company_sign", pinpai },
            { "company_appid", "" }, { "company_appid2", "" }, { "company_appid3", "" }, { "company_code", "" }, { "company_adddate", DateTime.Now }
        };

        /// <summary>已有的公司 (编号 1400-1499 之内)</summary>
        internal static void CompanyRow(int id, string pinpai)
        {
            // Deleting first lets reruns start from the same row. A company_smsnumbe of 10 is the
            // starting SMS balance that the mass-send test later sees drop to 8.
            DBHelper.DBNList[Db].ExecuteNonQuery("delete from db_company where company_id=@i;insert into db_company(company_id,company_name,company_pinpai,company_sign,company_isok,company_smsnumbe) values(@i,@n,@n,@n,1,10)",
                DBHelper.CreateParameter("i", id), DBHelper.CreateParameter("n", pinpai));
        }

        /// <summary>
        /// Each step relies on the one before: the inserts create the rows that are read, paged,
        /// updated, charged and finally deleted.
        /// </summary>
        [Fact]
        public void Company_InsertOnePageByAppIdUpdateDelete_DuplicateBrandRefused()
        {
            string admin = LoginTests.Admin("sa1402");
            CompanyRow(1420, "总部14"); // 新公司的编号排在其后, 不与本组直接写的 1400-1419 相撞 (库序号大于 0 时编号 1 另有所指, 见 GestDao.CompanyById)
            var a = Company("K14甲");
            a["company_appid3"] = "gh_k14a";
            // A successful insert writes the new company_id back into the dictionary `a`, which is
            // read below.
            Assert.Equal("操作成功", GestBLL.CompanyInsert(Db, a, admin).msg);
            Assert.Equal("操作成功", GestBLL.CompanyInsert(Db, Company("K14乙"), admin).msg);
            Assert.Equal("公司品牌重复，操作失败", GestBLL.CompanyInsert(Db, Company("K14甲"), admin).msg);
            // Copying the K14丙 dictionary changes only company_appid3, so the refusal comes from
            // the repeated mini-program id and not from the brand.
            Assert.Equal("小程序原始ID重复，操作失败", GestBLL.CompanyInsert(Db, new Dictionary<string, object>(Company("K14丙")) { ["company_appid3"] = "gh_k14a" }, admin).msg);
            // An unknown session is refused with a login message even though the brand itself is
            // new.
            Assert.Equal("请先登录2", GestBLL.CompanyInsert(Db, Company("K14丙"), "nosession").msg);
            string id = a["company_id"].ToString();

            var one = (Dictionary<string, object>)GestBLL.CompanyOne(Db, Convert.ToInt32(id), admin).data;
            Assert.Equal("K14甲餐饮", one["company_name"]);
            Assert.Equal(id, one["company_appid"]); // 没有 appid 时以编号为 appid
            // The insert also registers the company in the table behind Z, where company_id2 holds
            // the per-index id and company_index records Db.
            Assert.Equal(Db, Convert.ToInt32(Z.ExecuteScalar("select company_index from db_company where company_id2=@i", DBHelper.CreateParameter("i", id))));
            // The appid was left empty, so the lookup by appid works with the numeric id.
            Assert.Equal("K14甲", ((Dictionary<string, object>)GestBLL.CompanyOneByAppID(Db, id).data)["company_pinpai"]);

            // The keyword filter on company_pinpai matches only the two stored K14 brands, because
            // refused inserts wrote nothing. Ordering by company_id puts 甲 before 乙.
            PageModel p = GestBLL.CompanyPage(Db, 1, 10, new Dictionary<string, object> { { "keyword", "K14" }, { "keyfield", "company_pinpai" } }, "order by company_id", admin);
            Assert.Equal(0, p.code);
            Assert.Equal(new[] { "K14甲", "K14乙" }, p.list.Select(r => r["company_pinpai"].ToString()));

            // Setting company_isok to 0 disables the company, which is why the lookups below
            // answer 程序已锁定.
            Assert.Equal("操作成功", GestBLL.CompanyUpdate(Db, new Dictionary<string, object> { { "company_id", id }, { "company_pinpai", "K14丁" }, { "company_appid3", "gh_k14b" }, { "company_isok", 0 } }, admin).msg);
            // The brand and appid3 changes reach the shared table as well as the per-index row.
            Assert.Equal("K14丁|gh_k14b", string.Join("|", Z.ExecuteReader("select company_pinpai,company_appid3 from db_company where company_id2=@i", DBHelper.CreateParameter("i", id)).Rows[0].ItemArray));
            Assert.Equal("程序已锁定", GestBLL.CompanyOneByAppID(Db, id).msg);
            // 换了 appid, 旧的不再找到它
            Assert.Equal("操作成功", GestBLL.CompanyUpdate(Db, new Dictionary<string, object> { { "company_id", id }, { "company_appid", "wxk14" } }, admin).msg);
            // The old value, the id, no longer matches and gives 系统错误, while the new appid still
            // reaches the disabled row.
            Assert.Equal("系统错误", GestBLL.CompanyOneByAppID(Db, id).msg);
            Assert.Equal("程序已锁定", GestBLL.CompanyOneByAppID(Db, "wxk14").msg);

            // 商户资金: 有公司修改权限的可加, 门店操作员与空会话不行
            Func<Dictionary<string, object>> money = () => new Dictionary<string, object> { { "money_company", id }, { "money_class", "充值" }, { "money_money", 50 }, { "money_adddate", DateTime.Now }, { "money_memo", "" } };
            // Creates a store in company 1420 so that an operator session bound to that store can
            // be made.
            LoginTests.Store(1421, 1420, "十四资金店");
            // A store operator lacks the right to change the company, so the charge is refused
            // before anything is written.
            Assert.Equal("没有权限", GestBLL.MoneyInsert(Db, money(), LoginTests.Operator("op1421", 1420, 1421)).msg);
            Assert.Equal("没有权限", GestBLL.MoneyInsert(Db, money(), "").msg);
            Assert.Equal("操作成功", GestBLL.MoneyInsert(Db, money(), admin).msg);
            // After the one 50 top-up, company_money in the per-index table reads 50.
            Assert.Equal(50m, Convert.ToDecimal(DBHelper.DBNList[Db].ExecuteScalar("select company_money from db_company where company_id=@i", DBHelper.CreateParameter("i", id))));

            // Deleting removes both copies: CompanyOne then returns an empty dictionary, and the
            // shared row's scalar is null.
            Assert.Equal("操作成功", GestBLL.CompanyDelete(Db, Convert.ToInt32(id), admin).msg);
            Assert.Empty((Dictionary<string, object>)GestBLL.CompanyOne(Db, Convert.ToInt32(id), "").data);
            Assert.Null(Z.ExecuteScalar("select company_index from db_company where company_id2=@i", DBHelper.CreateParameter("i", id)));
        }

        /// <summary>
        /// monthnumbe is the number of months bought. With 12, the store's end date becomes today
        /// plus 12 months and its money rows sum to -12 usage.
        /// </summary>
        static Dictionary<string, object> NewStore(int company, string name, decimal lat, decimal lng) => new Dictionary<string, object>
        {
            { "store_company", company }, { "store_name", name }, { "store_isok", 1 }, { "store_ischeck", 1 }, { "store_lat", lat }, { "store_lng", lng },
            { "store_appid", "" }, { "store_appid2", "" }, { "store_appid3", "" }, { "monthnumbe", 12 }
        };

        /// <summary>
        /// Covers a store's life from insert to delete, including the month charge, cached reads,
        /// the shared appid mapping and ordering by distance.
        /// </summary>
        [Fact]
        public void Store_InsertOnePageDistanceUpdateDelete_ChargesMonths_DuplicateAppIdRefused()
        {
            string admin = LoginTests.Admin("sa1403");
            CompanyRow(1403, "十四店家");
            // The distance paging below filters by the company's appid, so the company needs
            // wx1403.
            DBHelper.DBNList[Db].ExecuteNonQuery("update db_company set company_appid='wx1403' where company_id=1403");
            LoginTests.Store(1440, 1403, "占位14"); // 新门店的编号排在其后, 不与本类直接写的 1400-1439 相撞
            var near = NewStore(1403, "十四近店", 31.2304m, 121.4737m);
            near["store_appid"] = "wxs1403";
            Assert.Equal("操作成功", GestBLL.StoreInsert(Db, near, admin).msg);
            var far = NewStore(1403, "十四远店", 39.9042m, 116.4074m);
            Assert.Equal("操作成功", GestBLL.StoreInsert(Db, far, admin).msg);
            // The second store's appid was empty, so only the reuse of wxs1403 triggers the
            // refusal.
            Assert.Equal("AppID重复，操作失败", GestBLL.StoreInsert(Db, new Dictionary<string, object>(NewStore(1403, "十四重店", 0, 0)) { ["store_appid"] = "wxs1403" }, admin).msg);
            // StoreInsert wrote the new store_id back into the dictionary.
            int id = Convert.ToInt32(near["store_id"]);

            var one = (Dictionary<string, object>)GestBLL.StoreOne(Db, id, admin).data;
            Assert.Equal("十四近店", one["store_name"]);
            Assert.Equal(DateTime.Today.AddMonths(12), Convert.ToDateTime(one["store_enddate"]));
            // The 12 months bought are booked against the store as negative money_usetime, so the
            // rows sum to -12.
            Assert.Equal(-12, Convert.ToInt32(DBHelper.DBNList[Db].ExecuteScalar("select sum(money_usetime) from db_money where money_store=" + id)));
            // The shared table maps the store's appid back to its per-index id through store_id2.
            Assert.Equal(id, Convert.ToInt32(Z.ExecuteScalar("select store_id2 from db_store where store_appid='wxs1403'")));
            // The cached read of a store also carries its company's fields, such as
            // company_pinpai.
            Assert.Equal("十四店家", ((Dictionary<string, object>)GestBLL.StoreOneByCache(Db, id.ToString()).data)["company_pinpai"]);

            PageModel p = GestBLL.StorePage(Db, 1, 10, new Dictionary<string, object> { { "store_company", 1403 } }, "order by store_id", admin);
            // The placeholder store 1440 comes first, because the stores inserted later get higher
            // ids.
            Assert.Equal(new[] { "占位14", "十四近店", "十四远店" }, p.list.Select(r => r["store_name"].ToString()));
            // 上海附近: 近店在前
            p = GestBLL.StorePageForDistance(Db, 1, 2, new Dictionary<string, object> { { "appid", "wx1403" }, { "store_company", 1403 }, { "store_ischeck", 1 } }, 31.23m, 121.47m);
            Assert.Equal(0, p.code);
            Assert.Equal(3, p.count);
            Assert.Equal(new[] { "十四近店", "十四远店" }, p.list.Select(r => r["store_name"].ToString()));
            // Seen from (39.9, 116.4), the store at (39.9042, 116.4074) is nearest and comes
            // first.
            Assert.Equal("十四远店", GestBLL.StoreSelectForDistance(Db, new Dictionary<string, object> { { "store_company", 1403 } }, 39.9m, 116.4m).list[0]["store_name"]);

            // The update refreshes the cached row and moves the shared appid mapping to wxs1403b,
            // as the next two reads show.
            Assert.Equal("操作成功", GestBLL.StoreUpdate(Db, new Dictionary<string, object> { { "store_id", id }, { "store_name", "十四新店" }, { "store_appid", "wxs1403b" } }, admin).msg);
            Assert.Equal("十四新店", ((Dictionary<string, object>)GestBLL.StoreOneByCache(Db, id.ToString()).data)["store_name"]);
            Assert.Equal(id, Convert.ToInt32(Z.ExecuteScalar("select store_id2 from db_store where store_appid='wxs1403b'")));

            // Unlike CompanyDelete, this call takes the id as a string. It also drops the shared
            // appid mapping.
            Assert.Equal("操作成功", GestBLL.StoreDelete(Db, id.ToString(), admin).msg);
            Assert.Empty((Dictionary<string, object>)GestBLL.StoreOne(Db, id, "").data);
            Assert.Null(Z.ExecuteScalar("select store_id2 from db_store where store_appid='wxs1403b'"));
        }

        /// <summary>平台的系统配置 (db_config 第 1 行), 没有时补上并重读缓存</summary>
        static void ConfigRow()
        {
            // Inserts the row only when it is missing, so a config set by other tests is kept.
            if (Convert.ToInt32(DBHelper.DBNList[Db].ExecuteScalar("select count(*) from db_config where config_id=1")) == 0)
                DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_config(config_id,config_website) values(1,'http://127.0.0.1/')");
            // Reloaded even when the row already existed, so later reads start from the table's
            // current values.
            SqlDao.ConfigDao.ConfigOne(Db, false);
        }

        /// <summary>短信服务商替身 (地址取自配置 SmsZthyHost), 账号同 SmsZthy</summary>
        internal static SmsServer Sms() => new SmsServer(ConfigurationManager.AppSettings["SmsZthyHost"] + "/",
            new Dictionary<string, string> { { "YOUR_USERNAME", "YOUR_PASSWORD" }, { "YOUR_USERNAME_2", "YOUR_PASSWORD_2" } });

        [Fact]
        public void Settings_ConfigUpdate_Xianzhi_ConfigCZXF_LimitsAndWarningSms()
        {
            string admin = LoginTests.Admin("sa1404");
            ConfigRow();
            // Only the field given is changed, and ConfigOne then returns the new value.
            Assert.Equal("操作成功", GestBLL.ConfigUpdate(Db, new Dictionary<string, object> { { "config_id", 1 }, { "config_version5", "14.5" } }, admin).msg);
            Assert.Equal("14.5", ((Dictionary<string, object>)GestBLL.ConfigOne(Db, admin).data)["config_version5"]);
            LoginTests.Store(1404, 1404, "十四设置店");
            string op = LoginTests.Operator("op1404", 1404, 1404);
            Assert.Equal("没有权限", GestBLL.ConfigUpdate(Db, new Dictionary<string, object> { { "config_id", 1 }, { "config_version5", "x" } }, op).msg);

            // 交易参数: 储值单笔不超过 500, 超过 100 短信提醒; 现金消费单笔不超过 300
            var xz = new Dictionary<string, object> { { "xianzhi_company", 1404 }, { "xianzhi_store", 0 }, { "xianzhi_moneysmoney1_1", "500" }, { "xianzhi_moneysmoney2_1", "100" }, { "xianzhi_xjfmoney1_1", "300" } };
            // No xianzhi_id is passed, so this creates the company-wide row (store 0). The amounts
            // are strings.
            Assert.Equal("操作成功", ConfigBLL.XianzhiUpdate(Db, xz, admin).msg);
            var row = (Dictionary<string, object>)ConfigBLL.XianzhiOne(Db, new Dictionary<string, object> { { "xianzhi_company", 1404 } }, admin).data;
            Assert.Equal("500", row["xianzhi_moneysmoney1_1"]);
            // Passing the row's id updates it in place and adds a cash-consumption count limit of
            // 2 per day.
            Assert.Equal("操作成功", ConfigBLL.XianzhiUpdate(Db, new Dictionary<string, object> { { "xianzhi_id", row["xianzhi_id"] }, { "xianzhi_company", 1404 }, { "xianzhi_store", 0 }, { "xianzhi_xjfnumbe1_1", "2" } }, admin).msg);

            // 提醒人: 手机号账号, 交易异常提醒 (login_yctz1)
            string tel = "13914000001";
            // An operator whose login code is a phone number, so warning SMS can go to that
            // number.
            LoginTests.Operator(tel, 1404, 1404);
            int telId = Convert.ToInt32(DBHelper.DBNList[Db].ExecuteScalar("select login_id from db_login where login_code=@c", DBHelper.CreateParameter("c", tel)));
            // Setting login_yctz1 to 1 makes this account the receiver of the abnormal-transaction
            // SMS checked below.
            Assert.Equal("操作成功", ConfigBLL.LoginUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "login_id", telId }, { "login_yctz1", 1 } } }, admin).msg);

            // Company 1404 is written after the store that points at it. Its sign "十四" becomes the
            // 【十四】 prefix of the warning SMS.
            CompanyRow(1404, "十四");
            var company = SqlDao.GestDao.CompanyById(Db, "1404", false);
            var store = SqlDao.StoreDao.StoreByID(Db, "1404", false);
            // Every counter is zero except member_xjfdaynumbe at 5. That value already exceeds the
            // daily cash limit of 2 and drives the refusal at 100.
            var member = new Dictionary<string, object> { { "member_id", 0 }, { "member_code", "13914009999" }, { "member_moneydaynumbe", 0 }, { "member_moneyweeknumbe", 0 }, { "member_moneymonthnumbe", 0 },
                { "member_xjfdaynumbe", 5 }, { "member_xjfweeknumbe", 0 }, { "member_xjfmonthnumbe", 0 }, { "member_moneyfdaynumbe", 0 }, { "member_moneyfweeknumbe", 0 }, { "member_moneyfmonthnumbe", 0 },
                { "member_pointfdaynumbe", 0 }, { "member_pointfweeknumbe", 0 }, { "member_pointfmonthnumbe", 0 }, { "member_moneycountday", 0 }, { "member_money", 0 }, { "member_moneysong", 0 } };
            using (var sms = Sms())
            {
                // 600 is above the 500 cap, so the top-up is refused and no warning is sent.
                Assert.Equal("储值充值每次不能超过 500，操作失败", ConfigBLL.ConfigCZ(Db, company, store, member, "操作员14", 600).msg);
                Assert.Empty(sms.Received);
                // 200 is within 500 but above 100, so it passes and sends one warning to the
                // operator set as receiver.
                Assert.Equal("检查通过", ConfigBLL.ConfigCZ(Db, company, store, member, "操作员14", 200).msg);
                var m = Assert.Single(sms.Received);
                Assert.Equal(tel, m.Mobile);
                Assert.StartsWith("【十四】十四设置店有异常交易发生", m.Content);
                Assert.Contains("储值充值超过100", m.Content);
                // 400 is above the 300 cash cap. At 100, the cap passes but today's count of 5
                // exceeds the limit of 2.
                Assert.Equal("现金消费每次不能超过 300，操作失败", ConfigBLL.ConfigXF(Db, company, store, member, "操作员14", 400, 0, 0).msg);
                Assert.Equal("现金消费每天不能超过 2 次，操作失败", ConfigBLL.ConfigXF(Db, company, store, member, "操作员14", 100, 0, 0).msg);
                // With zero cash and 50 in the next argument, neither cash check blocks the call.
                Assert.Equal("检查通过", ConfigBLL.ConfigXF(Db, company, store, member, "操作员14", 0, 50, 0).msg);
            }

            // With the limit row deleted, the same 600 top-up that was refused before now passes.
            Assert.Equal("操作成功", ConfigBLL.XianzhiDelete(Db, row["xianzhi_id"].ToString(), admin).msg);
            Assert.Empty((Dictionary<string, object>)ConfigBLL.XianzhiOne(Db, new Dictionary<string, object> { { "xianzhi_company", 1404 } }, "").data);
            Assert.Equal("检查通过", ConfigBLL.ConfigCZ(Db, company, store, member, "操作员14", 600).msg);
        }

        [Fact]
        public void Sms_RulesInsertPageUpdateDelete_SmsSendsToProvider_SmsInsertChargesStoreAndPaysAgent()
        {
            string admin = LoginTests.Admin("sa1405");
            // smsrule_numbe is set to yuan times ten for each rule.
            foreach (var (name, yuan) in new[] { ("十四短信100条", 10m), ("十四短信1000条", 80m) })
                Assert.Equal("操作成功", GestBLL.SmsruleInsert(Db, new Dictionary<string, object> { { "smsrule_company", 1405 }, { "smsrule_name", name }, { "smsrule_money", yuan }, { "smsrule_numbe", yuan * 10 }, { "smsrule_isok", 1 }, { "smsrule_order", 0 } }, admin).msg);
            Assert.Equal("请先登录2", GestBLL.SmsruleInsert(Db, new Dictionary<string, object> { { "smsrule_company", 1405 } }, "nosession").msg);
            // Ordering by smsrule_money puts the 10-yuan rule first, so its id is the one updated
            // and deleted.
            PageModel p = GestBLL.SmsrulePage(Db, 1, 10, new Dictionary<string, object> { { "smsrule_company", 1405 } }, "order by smsrule_money", admin);
            Assert.Equal(new[] { "十四短信100条", "十四短信1000条" }, p.list.Select(r => r["smsrule_name"].ToString()));
            int id = Convert.ToInt32(p.list[0]["smsrule_id"]);
            Assert.Equal("操作成功", GestBLL.SmsruleUpdate(Db, new Dictionary<string, object> { { "smsrule_id", id }, { "smsrule_name", "十四短信200条" }, { "smsrule_numbe", 200 } }, admin).msg);
            Assert.Equal(200m, Convert.ToDecimal(((Dictionary<string, object>)GestBLL.SmsruleOne(Db, id).data)["smsrule_numbe"]));
            Assert.Equal("操作成功", GestBLL.SmsruleDelete(Db, id, admin).msg);
            // One of the two rules remains after the delete.
            Assert.Single(GestBLL.SmsruleSelect(Db, new Dictionary<string, object> { { "smsrule_company", 1405 } }, "order by smsrule_id", admin).list);

            // 门店充短信: 门店条数增加, 记入财务; 门店代理 (login_comm 10%) 得佣金
            LoginTests.Store(1405, 1405, "十四短信店");
            // A second admin login acts as the store's agent.
            int agent = LoginTests.LoginId(LoginTests.Admin("ag1405"));
            // Links the store to the agent and gives the agent 10% commission from a zero balance,
            // so the payout is easy to trace.
            DBHelper.DBNList[Db].ExecuteNonQuery("update db_store set store_admin=@a where store_id=1405;update db_login set login_comm=10,login_money=0 where login_id=@a", DBHelper.CreateParameter("a", agent));
            var money = new Dictionary<string, object> { { "money_company", 1405 }, { "money_store", 1405 }, { "money_sms", 100 }, { "money_feiyong", 50 }, { "money_statu", 1 }, { "money_class", "短信充值" },
                { "money_login", agent }, { "money_logind", agent }, { "money_adddate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") } };
            // SmsInsert adds 100 SMS to the store, which ends at 110. It books a 短信充值 row whose
            // money_smsy is that 110, and pays 10% of the 50 fee, that is 5, as a 佣金 row and into
            // the agent's login_money.
            Assert.Equal("操作成功", GestBLL.SmsInsert(Db, money, admin).msg);
            Assert.Equal(110, Convert.ToInt32(((Dictionary<string, object>)GestBLL.StoreOneByCache(Db, "1405").data)["store_smsnumbe"]));
            var rows = DALHelp.Selects(Db, "select money_class,money_sms,money_smsy,money_money from db_money where money_store=1405 order by money_id");
            Assert.Equal(new object[] { "短信充值", 100m, 110, "佣金", 5m }, new object[] { rows[0]["money_class"], rows[0]["money_sms"], Convert.ToInt32(rows[0]["money_smsy"]), rows[1]["money_class"], rows[1]["money_money"] });
            Assert.Equal(5m, Convert.ToDecimal(DBHelper.DBNList[Db].ExecuteScalar("select login_money from db_login where login_id=@a", DBHelper.CreateParameter("a", agent))));

            // 群发: 签名取公司签名, 去掉 "尊敬的会员，", 不合规号码不发
            CompanyRow(1405, "十四群发");
            // The leading greeting is removed from the text, and the out brand comes back empty
            // here.
            Assert.Equal("周末八折", SmsBLL.msgReplace("尊敬的会员，周末八折", "十四群发", "", "", "", out string pinpai));
            Assert.Equal("", pinpai);
            using (var sms = Sms())
            {
                // "12345" is not a valid mobile number and is skipped. The greeting that contains
                // the brand is also stripped, as the content checked below shows.
                SmsBLL.SmsSends(Db, new List<string> { "13914000011", "12345", "13914000012" }, "1405", "0", "尊敬的十四群发会员，周末八折", LoginTests.LoginId(admin).ToString(), "127.0.0.1");
                // The send is asynchronous, so this polls up to 100 times every 100 ms, about 10
                // seconds, for the db_sms row before checking.
                for (int i = 0; i < 100 && DBHelper.DBNList[Db].ExecuteScalar("select sms_id from db_sms where sms_company=1405") == null; i++)
                    System.Threading.Thread.Sleep(100); // 异步发出, 等其记入 db_sms
                Assert.Equal(new[] { "13914000011", "13914000012" }, sms.Received.Select(m => m.Mobile).OrderBy(t => t));
                Assert.All(sms.Received, m => Assert.Equal("【十四群发】周末八折", m.Content));
            }
            var sent = DALHelp.Selects(Db, "select sms_tel,sms_msg,sms_statu from db_sms where sms_company=1405");
            // One db_sms row covers the whole send, with the numbers comma-joined and status 1.
            Assert.Equal(new object[] { "13914000011,13914000012", "【十四群发】周末八折", 1 }, new object[] { sent.Single()["sms_tel"], sent.Single()["sms_msg"], Convert.ToInt32(sent.Single()["sms_statu"]) });
            // One SMS per number sent is deducted: 10 minus 2 leaves 8.
            Assert.Equal(8, Convert.ToInt32(DBHelper.DBNList[Db].ExecuteScalar("select company_smsnumbe from db_company where company_id=1405")));
            // The send also writes a log entry for today that counts the numbers sent.
            var rizi = LoginBLL.RiziPage(Db, 1, 10, new Dictionary<string, object> { { "startdate", DateTime.Today }, { "enddate", DateTime.Today.ToString("yyyy-MM-dd") }, { "rizi_company", 1405 } }, "", admin);
            Assert.Equal("群发短信 2 个号码", Assert.Single(rizi.list)["rizi_memo"]);
        }

        [Fact]
        public void WeixinCalls_AnswerTheStandInsFailure()
        {
            string admin = LoginTests.Admin("sa1406w");
            ConfigRow();
            CompanyRow(1406, "十四微信");
            DBHelper.DBNList[Db].ExecuteNonQuery("update db_company set company_appid='wx1406',company_jointype=1 where company_id=1406");
            var apps = new List<string> { "wx1406" };
            // Every call is made up front and collected. Reaching the asserts shows that none of
            // them threw.
            var answers = new Dictionary<string, ReturnModel>
            {
                { "GetOpenAuthPath", GestBLL.GetOpenAuthPath(Db, "wx1406", admin) },
                { "UploadTemplate", GestBLL.UploadTemplate(Db, apps, admin) },
                { "AuditTemplate", GestBLL.AuditTemplate(Db, apps, admin) },
                { "SearchTemplate", GestBLL.SearchTemplate(Db, apps, admin) },
                { "FabuTemplate", GestBLL.FabuTemplate(Db, apps, admin) },
                { "BackTemplate", GestBLL.BackTemplate(Db, apps, admin) },
                { "AuditBack", GestBLL.AuditBack(Db, apps, admin) },
                { "SetPrivacy", GestBLL.SetPrivacy(Db, apps, admin) },
                { "GetPrivacy", GestBLL.GetPrivacy(Db, "wx1406", admin) },
                { "AuditLimit", GestBLL.AuditLimit(Db, "wx1406", admin) },
                { "RegMini", GestBLL.RegMini(Db, new Dictionary<string, object> { { "name", "十四小程序" }, { "code", "91140000MA14" }, { "code_type", 1 }, { "legal_persona_wechat", "wx14" }, { "legal_persona_name", "十四" }, { "component_phone", "13914000000" } }, admin) },
                { "PersonList", GestBLL.PersonList(Db, "wx1406", admin) },
                { "PersonAdd", GestBLL.PersonAdd(Db, "wx1406", "wxid14", admin) },
                { "PersonDel", GestBLL.PersonDel(Db, "wx1406", "wxid14", admin) },
                { "PluginList", GestBLL.PluginList(Db, "wx1406", admin) },
                { "PluginAdd", GestBLL.PluginAdd(Db, "wx1406", "wxplugin14", admin) },
                { "DomainList", GestBLL.DomainList(Db, "wx1406", admin) },
                { "DomainSet", GestBLL.DomainSet(Db, "wx1406", "https://a14", "wss://a14", "https://a14", "https://a14", admin) },
                { "WebviewList", GestBLL.WebviewList(Db, "wx1406", admin) },
                { "WebviewSet", GestBLL.WebviewSet(Db, "wx1406", "https://a14", admin) },
            };
            // 替身无令牌: 授权地址缺预授权码, 无模板可传, 各小程序授权失败, 其余答微信平台不可用; 都不抛
            Assert.Contains("pre_auth_code=&", answers["GetOpenAuthPath"].attr);
            Assert.Equal("没有可调用模板", answers["UploadTemplate"].msg);
            foreach (string k in new[] { "AuditTemplate", "SearchTemplate", "FabuTemplate", "BackTemplate", "AuditBack", "SetPrivacy" })
                Assert.Equal(k + ":十四微信调用授权失败，请重新授权<br />", k + ":" + answers[k].msg);
            // The first eight entries are checked above. The remaining twelve must each answer
            // code -1 with 微信平台不可用, ignoring any "-1|" prefix. Each key is prefixed so a failure
            // names the call.
            Assert.All(answers.Skip(8), a => Assert.Equal(a.Key + ":-1:微信平台不可用", a.Key + ":" + a.Value.code + ":" + a.Value.msg.Replace("-1|", "")));
            // The failed calls leave company_checkstatu at "0".
            Assert.Equal("0", DBHelper.DBNList[Db].ExecuteScalar("select company_checkstatu from db_company where company_id=1406"));
        }
    }
}
