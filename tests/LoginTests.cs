/*
 * Tests LoginBLL: operator accounts, sessions and password flows, permission groups, messages and
 * the operation log, all on the database index held by BllDb. Helpers seed super-admin logins with
 * known sessions and stores with an end date far ahead. Operators are created through LoginInsert
 * and then logged in, so each test drives the business calls with sessions it controls.
 * LoginInsert also records each account in DBHelper.DBNH with its database index, which is how
 * Login finds the right database by code. The class sits in a named xUnit collection, so it never
 * runs in parallel with other classes there that share the SMS capture.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BLL;
using CyriFen;
using Xunit;

namespace Tests
{
    /// <summary>业务层: 登录与会话、权限组、消息与操作日志 (LoginBLL)</summary>
    [Collection("短信服务商替身")]
    public class LoginTests
    {
        /// <summary>
        /// Every call in this class targets this same database index.
        /// </summary>
        static int Db => BllDb.Index;

        /// <summary>平台的超级管理员 (库里已有的登录, 带会话), 返回会话</summary>
        internal static string Admin(string code)
        {
            // A fresh 32-character GUID without dashes is used as the session, so each call yields
            // a separate admin.
            string session = Guid.NewGuid().ToString("N");
            // The row is written directly with company 0, the super-admin flags and login_type 2,
            // and no password. It is usable only through its session until a test sets a password.
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_login(login_company,login_code,login_name,login_isok,login_adminsuper,login_admin1,login_type,login_locksn,login_sessionid) values(0,@c,N'超管',1,1,1,2,'*',@s)",
                DBHelper.CreateParameter("c", code), DBHelper.CreateParameter("s", session));
            return session;
        }

        /// <summary>会话所属登录的编号</summary>
        internal static int LoginId(string session) => Convert.ToInt32(DBHelper.DBNList[Db].ExecuteScalar("select login_id from db_login where login_sessionid=@s", DBHelper.CreateParameter("s", session)));

        /// <summary>门店 (编号 1400-1499 之内), 有效期到 2099 年</summary>
        internal static void Store(int id, int company, string name)
        {
            // Deleting first makes the helper repeatable across runs. store_smsnumbe starts at 10,
            // which the SMS reset test later counts down.
            DBHelper.DBNList[Db].ExecuteNonQuery("delete from db_store where store_id=@i;insert into db_store(store_id,store_company,store_name,store_isok,store_ischeck,store_enddate,store_smsnumbe) values(@i,@c,@n,1,1,'2099-01-01',10)",
                DBHelper.CreateParameter("i", id), DBHelper.CreateParameter("c", company), DBHelper.CreateParameter("n", name));
        }

        /// <summary>门店操作员 (经 LoginInsert 开通, 登记到总库), 登录后返回会话</summary>
        internal static string Operator(string code, int company, int store)
        {
            // Each operator is created under its own new admin coded "sa" plus the operator code.
            Assert.Equal("操作成功", LoginBLL.LoginInsert(Db, Info(code, company, store), Admin("sa" + code)).msg);
            // Every operator uses the password pw14 set in Info.
            return ((Dictionary<string, object>)Login(code, "pw14").data)["login_sessionid"].ToString();
        }

        /// <summary>
        /// login_name takes the last two characters of the code, so "op1401b" becomes 操作员1b.
        /// login_quanxianzu 0 leaves the operator outside any group until a test sets one.
        /// </summary>
        static Dictionary<string, object> Info(string code, int company, int store) => new Dictionary<string, object>
        {
            { "login_company", company }, { "login_code", code }, { "login_name", "操作员" + code.Substring(code.Length - 2) }, { "login_pass", "pw14" },
            { "login_type", 1 }, { "login_isok", 1 }, { "login_locksn", "*" }, { "login_store1", store }, { "login_quanxianzu", 0 }, { "login_exittime", 60 }
        };

        /// <summary>
        /// The database index is passed as a string, and the five trailing arguments are left
        /// empty.
        /// </summary>
        static ReturnModel Login(string code, string pass) => LoginBLL.Login(Db.ToString(), code, pass, "", "", "", "", "");

        [Fact]
        public void Login_InsertLoginSession_WrongPassword_OnePageUpdateDelete_MyInfo_SendPass_Out()
        {
            string admin = Admin("sa1401");
            Store(1401, 1401, "十四店");
            // The first operator's code is a phone number, which the SMS reset later requires.
            Assert.Equal("操作成功", LoginBLL.LoginInsert(Db, Info("13914010001", 1401, 1401), admin).msg);
            Assert.Equal("操作成功", LoginBLL.LoginInsert(Db, Info("op1401b", 1401, 1401), admin).msg);
            // Inserting the same code again is refused because it is already in the central
            // registry.
            Assert.Equal("帐号在【运营平台】中存在", LoginBLL.LoginInsert(Db, Info("op1401b", 1401, 1401), admin).msg);
            // LoginInsert recorded the account's database index in the central db_login.
            Assert.Equal(Db, Convert.ToInt32(DBHelper.DBNH.ExecuteScalar("select login_index from db_login where login_code='op1401b'")));

            // 登录: 经总库找到所在库; 会话为 CheckUserAuthorization 所认, 别的会话不认
            Assert.Equal("密码错误", Login("13914010001", "bad").msg);
            ReturnModel r = Login("13914010001", "pw14");
            Assert.Equal("登入成功", r.msg);
            // r.attr echoes the database index the account was found in.
            Assert.Equal(Db.ToString(), r.attr);
            var me = (Dictionary<string, object>)r.data;
            string session = me["login_sessionid"].ToString();
            // CheckUserAuthorization returns code 0 for the issued session and "请先登录2" for an
            // unknown GUID.
            Assert.Equal(0, new BLLBase(Db).CheckUserAuthorization(session).code);
            Assert.Equal("请先登录2", new BLLBase(Db).CheckUserAuthorization(Guid.NewGuid().ToString("N")).msg);
            // Logging in again returns the existing session instead of issuing a new one.
            Assert.Equal(session, ((Dictionary<string, object>)Login("13914010001", "pw14").data)["login_sessionid"]); // 再登录仍用原会话

            PageModel p = LoginBLL.LoginPage(Db, 1, 10, new Dictionary<string, object> { { "login_company", 1401 } }, "order by login_id", admin);
            // Both operators of company 1401 come back in insert order, with the store name joined
            // on.
            Assert.Equal(new[] { "13914010001", "op1401b" }, p.list.Select(x => x["login_code"].ToString()));
            Assert.Equal("十四店", p.list[0]["store_name"]);
            int b = Convert.ToInt32(p.list[1]["login_id"]);
            // Changing the code also updates the central registry, where op1401c is found
            // afterwards at the same index.
            Assert.Equal("操作成功", LoginBLL.LoginUpdate(Db, new Dictionary<string, object> { { "login_id", b }, { "login_name", "改名14" }, { "login_code", "op1401c" } }, admin).msg);
            Assert.Equal("改名14", ((Dictionary<string, object>)LoginBLL.LoginOne(Db, b, admin).data)["login_name"]);
            Assert.Equal(Db, Convert.ToInt32(DBHelper.DBNH.ExecuteScalar("select login_index from db_login where login_code='op1401c'")));
            Assert.Equal("操作成功", LoginBLL.LoginDelete(Db, b.ToString(), admin).msg);
            Assert.Empty((Dictionary<string, object>)LoginBLL.LoginOne(Db, b, admin).data);
            // Deleting the login removes its central registry row as well.
            Assert.Null(DBHelper.DBNH.ExecuteScalar("select login_index from db_login where login_code='op1401c'"));

            // 改自己的密码: 原密码须对; 改后旧会话作废, 新密码可登录
            Func<string, Dictionary<string, object>> mine = old => new Dictionary<string, object> { { "login_id", me["login_id"] }, { "login_passold", old }, { "login_pass", "pw14new" } };
            Assert.Equal("原密码错误，操作失败", LoginBLL.MyInfoUpdate(Db, mine("bad"), session).msg);
            Assert.Equal("操作成功", LoginBLL.MyInfoUpdate(Db, mine("pw14"), session).msg);
            // A successful password change invalidates the current session, so the test logs in
            // again with the new password.
            Assert.NotEqual(0, new BLLBase(Db).CheckUserAuthorization(session).code);
            session = ((Dictionary<string, object>)Login("13914010001", "pw14new").data)["login_sessionid"].ToString();

            // 忘记密码: 验证码短信经服务商发出, 凭验证码重置
            using (var sms = GestTests.Sms())
            {
                // "sa1401" is not a phone number, so no SMS is sent.
                Assert.Equal("手机号不符合规则，无法发送", LoginBLL.SendPass(Db, "sa1401", "").msg);
                Assert.Equal("短信发送成功", LoginBLL.SendPass(Db, "13914010001", "").msg);
                // The 6-digit code is taken from the end of the single captured message.
                string code = System.Text.RegularExpressions.Regex.Match(Assert.Single(sms.Received).Content, @"\d{6}$").Value;
                // A wrong code leaves the password unchanged.
                Assert.Equal("短信验证码错误", LoginBLL.SendPass2(Db, me["login_id"].ToString(), "000000", "pw14x").msg);
                Assert.Equal("密码已成功重置", LoginBLL.SendPass2(Db, me["login_id"].ToString(), code, "pw14x").msg);
                Assert.NotEqual(0, new BLLBase(Db).CheckUserAuthorization(session).code); // 重置后旧会话作废
            }
            // The store's SMS allowance went from 10 to 9 for the one message sent.
            Assert.Equal(9, Convert.ToInt32(DBHelper.DBNList[Db].ExecuteScalar("select store_smsnumbe from db_store where store_id=1401")));
            session = ((Dictionary<string, object>)Login("13914010001", "pw14x").data)["login_sessionid"].ToString();
            // 管理员改了密码: 旧会话同样作废
            Assert.Equal("操作成功", LoginBLL.LoginUpdate(Db, new Dictionary<string, object> { { "login_id", me["login_id"] }, { "login_pass", "pw14x" } }, admin).msg);
            Assert.NotEqual(0, new BLLBase(Db).CheckUserAuthorization(session).code);
            session = ((Dictionary<string, object>)Login("13914010001", "pw14x").data)["login_sessionid"].ToString();

            // 平台管理员 (login_type 2): 登录时把会话同步到其它库里同名的账号 (各库都有 db_login; 测试的 DBNList[0] 是程序的本地库)
            KdsServer.SQL.CreateDatabase();
            // Gives sa1401 a real password and registers it centrally at index Db, so Login can
            // find and verify it.
            DBHelper.DBNList[Db].ExecuteNonQuery("update db_login set login_pass=@p where login_code='sa1401'", DBHelper.CreateParameter("p", BLLHelp.DESEncrypt("pw14")));
            DBHelper.DBNH.ExecuteNonQuery("insert into db_login(login_index,login_code) values(@i,'sa1401')", DBHelper.CreateParameter("i", Db));
            // The final argument 2 takes the platform-admin login path.
            r = LoginBLL.Login(Db.ToString(), "sa1401", "pw14", "", "", "", "", "", "", "", 2);
            Assert.Equal("登入成功", r.msg);
            Assert.Equal(0, new BLLBase(Db).CheckUserAuthorization(((Dictionary<string, object>)r.data)["login_sessionid"].ToString()).code);
            // LoginOut returns true, and the operator's session is no longer accepted afterwards.
            Assert.True(LoginBLL.LoginOut(Db, session));
            Assert.NotEqual(0, new BLLBase(Db).CheckUserAuthorization(session).code);

            // 门店到期: 不能再登录
            Assert.Equal("操作成功", GestBLL.StoreUpdate(Db, new Dictionary<string, object> { { "store_id", 1401 }, { "store_name", "十四店" }, { "store_enddate", DateTime.Today.AddDays(-1) } }, admin).msg);
            // The password is correct, so the refusal comes only from the store's expiry.
            Assert.Equal("门店已到期，请续费后继续", Login("13914010001", "pw14x").msg);
        }

        static Dictionary<string, object> Group(string name, long quanxian5)
        {
            // Builds a group for company 1406 with ten permission fields, quanxian and quanxian2
            // through quanxian10. All of them are 0 except quanxian5, which takes the passed
            // value.
            var g = new Dictionary<string, object> { { "quanxianzu_company", 1406 }, { "quanxianzu_name", name } };
            foreach (string k in new[] { "", "2", "3", "4", "5", "6", "7", "8", "9", "10" })
                g["quanxianzu_quanxian" + k] = k == "5" ? quanxian5 : 0;
            return g;
        }

        [Fact]
        public void Quanxianzu_InsertPageOneUpdateDelete_RightsFollowTheGroup()
        {
            string admin = Admin("sa1406");
            Store(1406, 1406, "十四权限店");
            // 524288 is 2^19, a single bit set in quanxian5.
            Assert.Equal("操作成功", LoginBLL.QuanxianzuInsert(Db, Group("十四收银", 524288), admin).msg); // 可看权限组
            Assert.Equal("操作成功", LoginBLL.QuanxianzuInsert(Db, Group("十四后厨", 0), admin).msg);
            PageModel p = LoginBLL.QuanxianzuPage(Db, 1, 10, new Dictionary<string, object> { { "quanxianzu_company", 1406 } }, "order by quanxianzu_id", admin);
            Assert.Equal(new[] { "十四收银", "十四后厨" }, p.list.Select(x => x["quanxianzu_name"].ToString()));
            // Group ids come back in insert order.
            int cashier = Convert.ToInt32(p.list[0]["quanxianzu_id"]), cook = Convert.ToInt32(p.list[1]["quanxianzu_id"]);
            Assert.Equal(1406, Convert.ToInt32(((Dictionary<string, object>)LoginBLL.QuanxianzuOne(Db, cashier, admin).data)["quanxianzu_company"]));

            var a = Info("op1406a", 1406, 1406);
            a["login_quanxianzu"] = cashier;
            Assert.Equal("操作成功", LoginBLL.LoginInsert(Db, a, admin).msg);
            var b = Info("op1406b", 1406, 1406);
            b["login_quanxianzu"] = cook;
            Assert.Equal("操作成功", LoginBLL.LoginInsert(Db, b, admin).msg);
            // Operator a sits in the cashier group and b in the kitchen group, which has no
            // rights.
            string sa = ((Dictionary<string, object>)Login("op1406a", "pw14").data)["login_sessionid"].ToString();
            string sb = ((Dictionary<string, object>)Login("op1406b", "pw14").data)["login_sessionid"].ToString();
            // The same page call succeeds for a's session and is refused for b's.
            Assert.Equal(0, LoginBLL.QuanxianzuPage(Db, 1, 10, new Dictionary<string, object> { { "quanxianzu_company", 1406 } }, "", sa).code);
            Assert.Equal("没有权限", LoginBLL.QuanxianzuPage(Db, 1, 10, new Dictionary<string, object> { { "quanxianzu_company", 1406 } }, "", sb).msg);

            // 改组: 组内已登录的会话随之失去权限
            var g = Group("十四收银", 0);
            g["quanxianzu_id"] = cashier;
            Assert.Equal("操作成功", LoginBLL.QuanxianzuUpdate(Db, g, admin).msg);
            // After the group loses its bit, a's existing session is refused without logging in
            // again.
            Assert.Equal("没有权限", LoginBLL.QuanxianzuPage(Db, 1, 10, new Dictionary<string, object>(), "", sa).msg);

            // 删组: 组内的操作员不再属于它
            Assert.Equal("操作成功", LoginBLL.QuanxianzuDelete(Db, cook, admin).msg);
            // A deleted group reads back as an empty dictionary.
            Assert.Empty((Dictionary<string, object>)LoginBLL.QuanxianzuOne(Db, cook, admin).data);
            // Deleting the group reset op1406b's login_quanxianzu to 0.
            Assert.Equal(0, Convert.ToInt32(DBHelper.DBNList[Db].ExecuteScalar("select login_quanxianzu from db_login where login_code='op1406b'")));
        }

        [Fact]
        public void Msg_InsertPageOneUpdateLookCountDelete_RiziInsertPage()
        {
            string admin = Admin("sa1407");
            Store(1407, 1407, "十四消息店");
            // The recipient is another admin login, and its id is looked up from its session.
            int to = LoginId(Admin("to1407"));
            foreach (string text in new[] { "十四甲的预订今天需要回访", "十四乙的生日" })
                Assert.Equal("操作成功", LoginBLL.MsgInsert(Db, new Dictionary<string, object> { { "msg_company", 1407 }, { "msg_store", 1407 }, { "msg_login", to }, { "msg_content", text } }, admin).msg);
            PageModel p = LoginBLL.MsgPage(Db, 1, 10, new Dictionary<string, object> { { "msg_store", 1407 } }, "order by msg_id", admin);
            Assert.Equal(new[] { "十四甲的预订今天需要回访", "十四乙的生日" }, p.list.Select(x => x["msg_content"].ToString()));
            Assert.Equal("十四消息店", p.list[0]["store_name"]);
            int first = Convert.ToInt32(p.list[0]["msg_id"]), second = Convert.ToInt32(p.list[1]["msg_id"]);
            // A new message has msg_canlook 1 unless it is set otherwise.
            Assert.Equal(1, Convert.ToInt32(((Dictionary<string, object>)LoginBLL.MsgOne(Db, first).data)["msg_canlook"]));

            // The unread filter matches the recipient and msg_islook 0.
            var unread = new Dictionary<string, object> { { "msg_login", to }, { "msg_islook", 0 } };
            // numbe counts the unread messages: 2 before marking one, 1 after.
            Assert.Equal(2, Convert.ToInt32(LoginBLL.MsgCountIndex(Db, unread).list[0]["numbe"]));
            // The message id goes in MsgLook's second argument, and the first is left empty.
            Assert.Equal("操作成功", LoginBLL.MsgLook(Db, "", first.ToString(), admin).msg);
            Assert.Equal(1, Convert.ToInt32(LoginBLL.MsgCountIndex(Db, unread).list[0]["numbe"]));
            Assert.Equal("操作成功", LoginBLL.MsgUpdate(Db, new Dictionary<string, object> { { "msg_id", second }, { "msg_canlook", 0 } }, admin).msg);
            // With msg_canlook 0 the message cannot be marked as handled, and the call returns a
            // nonzero code with a reason.
            ReturnModel look = LoginBLL.MsgLook(Db, "", second.ToString(), admin);
            Assert.Equal("当前状态不能设置为已处理", look.msg);
            Assert.NotEqual(0, look.code);
            Assert.Equal("操作成功", LoginBLL.MsgDelete(Db, second, admin).msg);
            // One message is left for the store after the delete.
            Assert.Single(LoginBLL.MsgSelect(Db, new Dictionary<string, object> { { "msg_store", 1407 } }, "order by msg_id", admin).list);
            // 按人统计的前 1 名: 消息最多的
            int to2 = LoginId(Admin("tb1407"));
            foreach (string text in new[] { "十四丙的生日", "十四丁的生日" })
                Assert.Equal("操作成功", LoginBLL.MsgInsert(Db, new Dictionary<string, object> { { "msg_company", 1407 }, { "msg_store", 1407 }, { "msg_login", to2 }, { "msg_content", text } }, admin).msg);
            // to now has 1 message (2 inserted, 1 deleted) and to2 has 2. Grouping by msg_login,
            // ordering by msgnumber descending and keeping the top 1 therefore yields to2.
            var top = Assert.Single(LoginBLL.MsgCountIndex2(Db, new Dictionary<string, object> { { "count_group", "msg_login" }, { "topnum", "1" }, { "msg_store", 1407 } }, "order by msgnumber desc").list);
            Assert.Equal(to2, Convert.ToInt32(top["msg_login"]));

            // 操作日志: 按日期、公司分页
            Assert.True(LoginBLL.RiziInsert(Db, 1, "1407", to.ToString(), "十四改了桌台", "桌台", "1407"));
            Assert.True(LoginBLL.RiziInsert(Db, 1, "1407", to.ToString(), "十四改了菜品", "菜品", "1407"));
            // startdate is passed as a DateTime and enddate as a string. Both set to today cover
            // the two rows just written.
            var where = new Dictionary<string, object> { { "startdate", DateTime.Today }, { "enddate", DateTime.Today.ToString("yyyy-MM-dd") }, { "rizi_company", 1407 } };
            PageModel r = LoginBLL.RiziPage(Db, 1, 10, where, "order by rizi_id", admin);
            Assert.Equal(new[] { "十四改了桌台", "十四改了菜品" }, r.list.Select(x => x["rizi_memo"].ToString()));
            // Log rows carry the joined store name.
            Assert.Equal("十四消息店", r.list[0]["store_name"]);
            where["startdate"] = DateTime.Today.AddDays(1);
            // A start date of tomorrow excludes every row from today.
            Assert.Empty(LoginBLL.RiziPage(Db, 1, 10, where, "", admin).list);
        }
    }
}
