/*
 * Tests the member business layer on the BllDb database: member CRUD and login, referrers, and the
 * SMS password reset and sales code. It also covers member categories and classes, anniversaries
 * and their types, member money, detail and payout records, and direct MemberDao lookups. Shop
 * seeds a company, its same-numbered store and an admin login whose session is "S" plus the id.
 * Member adds members through MemberInsert and returns the new id from attr. Each test uses its
 * own company number from 1600 to 1605, so rows from different tests stay apart. Config ensures
 * db_config row 1 exists before the money test.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Linq;
using System.Text.RegularExpressions;
using BLL;
using CyriFen;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>业务层: 会员、会员等级与服务类型、纪念日、会员资金 (库 BllDb, 公司/门店号 1600-1619)</summary>
    public class MemberTests
    {
        /// <summary>
        /// Every call in this class targets this same database index.
        /// </summary>
        private static int Db => BllDb.Index;

        /// <summary>公司与同号门店 (有效期内、已审核) 及其管理员登录, 返回登录会话</summary>
        internal static string Shop(int id, decimal company_money = 0)
        {
            // company_money seeds the platform balance that member recharges draw on, and defaults
            // to 0.
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_company(company_id,company_name,company_pinpai,company_sign,company_isok,company_money) values(@id,N'测试公司',N'测试品牌',N'测试',1,@money)",
                DBHelper.CreateParameter("id", id), DBHelper.CreateParameter("money", company_money));
            // The store ends a year from today, is approved, and has 10 SMS credits.
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_store(store_id,store_company,store_name,store_sign,store_isok,store_ischeck,store_enddate,store_smsnumbe) values(@id,@id,N'一号店',N'测试',1,1,@end,10)",
                DBHelper.CreateParameter("id", id), DBHelper.CreateParameter("end", DateTime.Today.AddYears(1)));
            // The session is fixed as "S" plus the id. The login has no password and is used only
            // through this session.
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_login(login_company,login_store1,login_code,login_name,login_isok,login_adminsuper,login_sessionid) values(@id,@id,'admin',N'管理员',1,1,@s)",
                DBHelper.CreateParameter("id", id), DBHelper.CreateParameter("s", "S" + id));
            return "S" + id;
        }

        /// <summary>经 MemberInsert 新增会员, 返回会员号</summary>
        internal static string Member(int company, string code, string name, string sessionid = "")
        {
            // The member's store number is the same as the company number, matching what Shop
            // creates.
            var info = new Dictionary<string, object> { { "member_company", company }, { "member_store", company }, { "member_code", code }, { "member_name", name } };
            ReturnModel rm = MemberBLL.MemberInsert(Db, info, sessionid);
            // Asserting inside the helper makes any failed insert stop the calling test at once.
            Assert.Equal("操作成功", rm.msg);
            // attr carries the new member's id as a string.
            return rm.attr;
        }

        [Fact]
        public void Member_InsertReadPageUpdateDelete()
        {
            string s = Shop(1600);
            string a = Member(1600, "13800001600", "张三", s);
            string b = Member(1600, "13800001601", "李四", s);
            // 手机号重复
            ReturnModel dup = MemberBLL.MemberInsert(Db, new Dictionary<string, object> { { "member_company", 1600 }, { "member_store", 1600 }, { "member_code", "13800001600" } }, s);
            // A duplicate phone number returns code 99 and puts the existing member's id, here a,
            // in attr.
            Assert.Equal(99, dup.code);
            Assert.Equal("手机号重复，操作失败", dup.msg);
            Assert.Equal(a, dup.attr);

            // The result joins the store name onto the member row.
            var one = MemberBLL.MemberOne(Db, Convert.ToInt32(a), "1600", "getjuanstock", s);
            Assert.Equal("张三", one.data["member_name"]);
            Assert.Equal("一号店", one.data["store_name"]);
            // The phone lookup takes company and store 1600 with an empty session, and its message
            // names the matched member.
            var byCode = MemberBLL.MemberOneByCode(Db, "1600", "1600", "13800001601", "");
            Assert.Equal("当前手机号对应人员为：李四", byCode.msg);
            // The session found on the looked-up row resolves back to a member with code 0.
            Assert.Equal(0, MemberBLL.MemberOneBySessionId(Db, byCode.data["member_sessionid"].ToString()).code);
            Assert.Equal("手机号不存在", MemberBLL.MemberOneByCode(Db, "1600", "1600", "13899999999", "").msg);

            PageModel page = MemberBLL.MemberPage(Db, 1, 10, new Dictionary<string, object> { { "member_company", 1600 } }, "order by member_id", s);
            Assert.Equal(2, page.count);
            // Ordering by member_id returns the members in insert order.
            Assert.Equal(new[] { "张三", "李四" }, page.list.Select(r => r["member_name"]));
            // keyword searches the field named by keyfield, so only 李四 matches "李".
            Assert.Single(MemberBLL.MemberSelect(Db, new Dictionary<string, object> { { "member_company", 1600 }, { "keyword", "李" }, { "keyfield", "member_name" } }, "order by member_id", s).list);

            Assert.Equal("操作成功", MemberBLL.MemberUpdate(Db, new Dictionary<string, object> { { "member_id", a }, { "member_name", "张三丰" }, { "member_code", "13800001602" } }, s).msg);
            // Moving a onto b's phone number is refused.
            Assert.Equal("手机号重复，操作失败", MemberBLL.MemberUpdate(Db, new Dictionary<string, object> { { "member_id", a }, { "member_code", "13800001601" } }, s).msg);
            var info = new Dictionary<string, object> { { "member_id", b }, { "member_name", "李四四" }, { "member_sex", "男" }, { "member_yinyang", "公历" }, { "member_lockcompany", "" }, { "member_pass", "654321" } };
            // The last argument here is the member id b rather than a shop session.
            Assert.Equal("操作成功", MemberBLL.MemberInfoUpdate(Db, info, b).msg);
            var row = DALHelp.SelectOne(Db, "select member_name,member_code,member_rizi from db_member where member_id=" + a);
            Assert.Equal("张三丰", row["member_name"]);
            Assert.Equal("13800001602", row["member_code"]);
            // member_rizi accumulates a change note recording the old and new name.
            Assert.Contains("姓名由(张三)更改为(张三丰)", row["member_rizi"].ToString());
            Assert.Equal("男", DALHelp.SelectOne(Db, "select member_sex from db_member where member_id=" + b)["member_sex"]);
            // The password 654321 set through MemberInfoUpdate now logs in.
            Assert.Equal("登入成功", MemberBLL.MemberLogin(Db, "1600", "13800001601", "654321").msg);

            Assert.Equal("操作成功", MemberBLL.MemberDelete(Db, a, s).msg);
            // After a is deleted, only b remains for company 1600.
            Assert.Equal(1, MemberBLL.MemberPage(Db, 1, 10, new Dictionary<string, object> { { "member_company", 1600 } }, "order by member_id", s).count);
        }

        [Fact]
        public void Member_LoginCheckPassLogout_SendPass_SetMemberMember()
        {
            // These members are created with an empty session.
            Shop(1601);
            string a = Member(1601, "13800001611", "王五");
            string b = Member(1601, "13800001612", "赵六");
            // 默认密码 123456
            Assert.Equal("密码错误", MemberBLL.MemberLogin(Db, "1601", "13800001611", "000000").msg);
            Assert.Equal("用户不存在", MemberBLL.MemberLogin(Db, "1601", "13800009999", "123456").msg);
            ReturnModel login = MemberBLL.MemberLogin(Db, "1601", "13800001611", "123456");
            Assert.Equal("登入成功", login.msg);
            Assert.Equal(a, login.data["member_id"].ToString());
            Assert.Equal(0m, Convert.ToDecimal(SqlDao.MemberDao.MemberLoginById(Db, a)["member_commission"])); // 登录缓存的行仍有佣金列 (佣金、供应商用)
            // Check type "1" tests the login password: 123456 passes and 1234567 fails.
            Assert.Equal(0, MemberBLL.MemberCheckPass(Db, a, "123456", "1").code);
            Assert.NotEqual(0, MemberBLL.MemberCheckPass(Db, a, "1234567", "1").code);

            // 推荐人: 王五 成为 赵六 的上级
            Assert.Equal("请先登陆", MemberBLL.SetMemberMember(Db, b, "wrong", a).msg);
            string sb = MemberBLL.MemberLogin(Db, "1601", "13800001612", "123456").data["member_sessionid"].ToString();
            // b sets its own referrer using its own session.
            Assert.Equal(0, MemberBLL.SetMemberMember(Db, b, sb, a).code);
            var rb = DALHelp.SelectOne(Db, "select member_member,member_path from db_member where member_id=" + b);
            Assert.Equal(a, rb["member_member"].ToString());
            // member_path holds b's own id wrapped in commas, as in ",b,".
            Assert.Equal("," + b + ",", rb["member_path"]);
            // a's member_subnumber counts its one direct referral.
            Assert.Equal(1, Convert.ToInt32(DALHelp.SelectOne(Db, "select member_subnumber from db_member where member_id=" + a)["member_subnumber"]));

            Assert.True(MemberBLL.MemberLoginOut(Db, a));
            // Logging out stores an empty string as member_sessionid.
            Assert.Equal("", DALHelp.SelectOne(Db, "select member_sessionid from db_member where member_id=" + a)["member_sessionid"]);

            // 重置密码: 短信经服务商替身发出, 新密码可登录
            var accounts = new Dictionary<string, string> { { "YOUR_USERNAME_2", "YOUR_PASSWORD_2" } };
            // The SMS server listens at the configured SmsZthyHost with a trailing slash and keeps
            // every message in Received.
            using (var server = new SmsServer(ConfigurationManager.AppSettings["SmsZthyHost"] + "/", accounts))
            {
                // The reset is sent for member a, with company and store 1601.
                Assert.Equal("短信发送成功", MemberBLL.SendPass(Db, "1601", "1601", a).msg);
                string content = Assert.Single(server.Received).Content;
                // The new 6-digit password follows "重置为 " in the message text.
                string pass = Regex.Match(content, @"重置为 (\d{6})").Groups[1].Value;
                Assert.Equal("登入成功", MemberBLL.MemberLogin(Db, "1601", "13800001611", pass).msg);
                // The default password stops working after the reset.
                Assert.Equal("密码错误", MemberBLL.MemberLogin(Db, "1601", "13800001611", "123456").msg);
                // 消费验证码
                Assert.Equal("短信发送成功", MemberBLL.SendSellCode(Db, "1601", "1601", b).msg);
                // The sales code is the second captured message, with a 4-digit code.
                string code = Regex.Match(server.Received[1].Content, @"验证码是(\d{4})").Groups[1].Value;
                // Check type "2" tests the sales code, and appending a digit makes it wrong.
                Assert.NotEqual(0, MemberBLL.MemberCheckPass(Db, b, code + "0", "2").code);
                Assert.Equal(0, MemberBLL.MemberCheckPass(Db, b, code, "2").code);
            }
        }

        [Fact]
        public void MemberCateAndClass_InsertPageOneUpdateDelete()
        {
            string s = Shop(1602);
            // An unknown session is refused before anything is inserted.
            Assert.Equal("请先登录2", MemberBLL.MemberCateInsert(Db, new Dictionary<string, object> { { "membercate_company", 1602 }, { "membercate_name", "甲" } }, "nosuch").msg);
            foreach (string name in new[] { "金牌服务", "银牌服务" })
            {
                Assert.Equal("操作成功", MemberBLL.MemberCateInsert(Db, new Dictionary<string, object> { { "membercate_company", 1602 }, { "membercate_name", name }, { "membercate_order", 1 }, { "membercate_isok", 1 } }, s).msg);
            }
            var where = new Dictionary<string, object> { { "membercate_company", 1602 } };
            PageModel cates = MemberBLL.MemberCatePage(Db, 1, 10, where, "order by membercate_id", s);
            Assert.Equal(2, cates.count);
            // The first category in id order, 金牌服务, is the one renamed and later deleted.
            int cate = Convert.ToInt32(cates.list[0]["membercate_id"]);
            Assert.Equal("金牌服务", MemberBLL.MemberCateOne(Db, cate, s).data["membercate_name"]);
            Assert.Equal("操作成功", MemberBLL.MemberCateUpdate(Db, new Dictionary<string, object> { { "membercate_id", cate }, { "membercate_name", "钻石服务" } }, s).msg);
            // The batch update gives every listed category an order of 9.
            var orders = cates.list.Select(r => new Dictionary<string, object> { { "membercate_id", r["membercate_id"] }, { "membercate_order", 9 } }).ToList();
            Assert.Equal("操作成功", MemberBLL.MemberCateUpdates(Db, orders, s).msg);
            var list = MemberBLL.MemberCateSelect(Db, where, "order by membercate_id", s).list;
            // Both the rename and the batch order change are stored.
            Assert.Equal(new object[] { "钻石服务", "银牌服务" }, list.Select(r => r["membercate_name"]));
            Assert.All(list, r => Assert.Equal(9, Convert.ToInt32(r["membercate_order"])));
            // The category delete takes its id as a string.
            Assert.Equal("操作成功", MemberBLL.MemberCateDelete(Db, cate.ToString(), s).msg);
            Assert.Single(MemberBLL.MemberCateSelect(Db, where, "order by membercate_id", s).list);

            // 储值等级 (type 2, 起充 0) 是新会员的默认等级
            Assert.Equal("操作成功", MemberBLL.MemberClassInsert(Db, new Dictionary<string, object> { { "memberclass_company", 1602 }, { "memberclass_name", "普通卡" }, { "memberclass_type", 2 }, { "memberclass_money", 0 }, { "memberclass_zk", 100 } }, s).msg);
            // VIP is type 1 with a discount value of 90.
            Assert.Equal("操作成功", MemberBLL.MemberClassInsert(Db, new Dictionary<string, object> { { "memberclass_company", 1602 }, { "memberclass_name", "VIP" }, { "memberclass_type", 1 }, { "memberclass_zk", 90 } }, s).msg);
            PageModel classes = MemberBLL.MemberClassPage(Db, 1, 10, new Dictionary<string, object> { { "memberclass_company", 1602 } }, "order by memberclass_id", s);
            Assert.Equal(2, classes.count);
            // Class ids come back in insert order.
            int card = Convert.ToInt32(classes.list[0]["memberclass_id"]), vip = Convert.ToInt32(classes.list[1]["memberclass_id"]);
            Assert.Equal(2, MemberBLL.MemberClassSelect(Db, new Dictionary<string, object> { { "memberclass_company", 1602 } }, "order by memberclass_id", s).list.Count);
            string m = Member(1602, "13800001620", "钱七", s);
            // A new member gets the type-2 class with start money 0 as member_class2.
            Assert.Equal(card, Convert.ToInt32(DALHelp.SelectOne(Db, "select member_class2 from db_member where member_id=" + m)["member_class2"]));
            Assert.Equal("操作成功", MemberBLL.MemberUpdate(Db, new Dictionary<string, object> { { "member_id", m }, { "member_class", vip } }, s).msg);
            // MemberOne joins memberclass_name from member_class, now VIP.
            Assert.Equal("VIP", MemberBLL.MemberOne(Db, Convert.ToInt32(m), "", "", s).data["memberclass_name"]);
            Assert.Equal("操作成功", MemberBLL.MemberClassUpdate(Db, new Dictionary<string, object> { { "memberclass_id", vip }, { "memberclass_name", "黑金" } }, s).msg);
            Assert.Equal("黑金", MemberBLL.MemberClassOne(Db, vip).data["memberclass_name"]);
            // A class still assigned to a member cannot be deleted.
            Assert.Equal("该会员等级下存在会员，不能删除", MemberBLL.MemberClassDelete(Db, vip, s).msg);
            Assert.Equal("操作成功", MemberBLL.MemberClassDelete(Db, card, s).msg);
            // After card is deleted, only VIP is left.
            Assert.Equal(1, MemberBLL.MemberClassPage(Db, 1, 10, new Dictionary<string, object> { { "memberclass_company", 1602 } }, "order by memberclass_id", s).count);
        }

        [Fact]
        public void Jinianri_WithTypes_InsertPageOneUpdateDelete()
        {
            string s = Shop(1603);
            string m = Member(1603, "13800001630", "孙八", s);
            foreach (string name in new[] { "生日", "结婚纪念日" })
            {
                // Both types start with order 0.
                Assert.Equal("操作成功", BaseBLL.JinianritypeInsert(Db, new Dictionary<string, object> { { "jinianritype_company", 1603 }, { "jinianritype_name", name }, { "jinianritype_order", 0 }, { "jinianritype_isok", 1 } }, s).msg);
            }
            var twhere = new Dictionary<string, object> { { "jinianritype_company", 1603 } };
            PageModel types = BaseBLL.JinianritypePage(Db, 1, 10, twhere, "order by jinianritype_id", s);
            Assert.Equal(2, types.count);
            // Type ids come back in insert order.
            int birthday = Convert.ToInt32(types.list[0]["jinianritype_id"]), wedding = Convert.ToInt32(types.list[1]["jinianritype_id"]);
            Assert.Equal("生日", BaseBLL.JinianritypeOne(Db, birthday, s).data["jinianritype_name"]);
            Assert.Equal("操作成功", BaseBLL.JinianritypeUpdate(Db, new Dictionary<string, object> { { "jinianritype_id", wedding }, { "jinianritype_name", "婚庆" } }, s).msg);
            // Birthday moves to order 2 while the wedding type keeps 0, so ordering by
            // jinianritype_order lists 婚庆 first.
            Assert.Equal("操作成功", BaseBLL.JinianritypeUpdates(Db, new List<Dictionary<string, object>> { new Dictionary<string, object> { { "jinianritype_id", birthday }, { "jinianritype_order", 2 } } }, s).msg);
            Assert.Equal(new object[] { "婚庆", "生日" }, BaseBLL.JinianritypeSelect(Db, twhere, "order by jinianritype_order", s).list.Select(r => r["jinianritype_name"]));

            // Each pair gives a type id and its start date.
            foreach (var d in new[] { (birthday, "1990-05-01"), (wedding, "2015-10-01") })
            {
                var j = new Dictionary<string, object> { { "jinianri_company", 1603 }, { "jinianri_store", 1603 }, { "jinianri_member", m }, { "jinianri_type", d.Item1 }, { "jinianri_sdate", d.Item2 }, { "jinianri_yinyang", "公历" }, { "jinianri_sf", 0 } };
                Assert.Equal("操作成功", MemberBLL.JinianriInsert(Db, j, s).msg);
            }
            var where = new Dictionary<string, object> { { "jinianri_member", m } };
            // Ordering by start date puts the 1990 birthday before the 2015 wedding, and the type
            // and member names are joined on.
            PageModel page = MemberBLL.JinianriPage(Db, 1, 10, where, "order by jinianri_sdate", s);
            Assert.Equal(2, page.count);
            Assert.Equal(new object[] { "生日", "婚庆" }, page.list.Select(r => r["jinianritype_name"]));
            Assert.Equal("孙八", page.list[0]["member_name"]);
            int id = Convert.ToInt32(page.list[1]["jinianri_id"]);
            // Only the date is sent, and JinianriOne reads back 2016-10-01.
            Assert.Equal("操作成功", MemberBLL.JinianriUpdate(Db, new Dictionary<string, object> { { "jinianri_id", id }, { "jinianri_sdate", "2016-10-01" } }, s).msg);
            Assert.Equal(new DateTime(2016, 10, 1), Convert.ToDateTime(MemberBLL.JinianriOne(Db, id).data["jinianri_sdate"]));
            // 会员资料带出纪念日
            Assert.Equal(2, ((List<Dictionary<string, object>>)MemberBLL.MemberOne(Db, Convert.ToInt32(m), "1603", "getjuanstock", s).data["jinianri"]).Count);
            // An unknown session is refused before the delete.
            Assert.Equal("请先登录2", MemberBLL.JinianriDelete(Db, id, "nosuch").msg);
            Assert.Equal("操作成功", MemberBLL.JinianriDelete(Db, id, s).msg);
            Assert.Single(MemberBLL.JinianriSelect(Db, where, "order by jinianri_id", s).list);
            // The type delete takes its id as a string.
            Assert.Equal("操作成功", BaseBLL.JinianritypeDelete(Db, wedding.ToString(), s).msg);
            Assert.Single(BaseBLL.JinianritypeSelect(Db, twhere, "order by jinianritype_id", s).list);
        }

        /// <summary>系统参数 (db_config 第 1 行): 没有则建 (支付方式 0: 会员充值从平台余额扣)</summary>
        private static void Config()
        {
            // The insert with a not-exists check is repeatable. An existing row 1 is left
            // unchanged, with whatever paymode it already has.
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_config(config_id,config_paymode) select 1,0 where not exists(select 1 from db_config where config_id=1)");
            // ConfigOne is called with false after the row is ensured.
            SqlDao.ConfigDao.ConfigOne(Db, false);
        }

        [Fact]
        public void MemberMoney_RechargeTixian_MoneydAndOutPages()
        {
            // The platform balance starts at 1000.
            string s = Shop(1604, 1000);
            Config();
            string m = Member(1604, "13800001640", "周九", s);
            var recharge = new Dictionary<string, object> { { "money_company", 1604 }, { "money_store", 1604 }, { "money_member", m }, { "money_class", "充值" }, { "money_money", 100 }, { "money_moneysong", 20 }, { "money_point", 5 }, { "money_adddate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "money_login", 0 }, { "money_memo", "会员充值" }, { "money_statu", 1 } };
            // A copy is passed, so any change the refused call makes to its argument does not
            // carry into the next call.
            Assert.Equal("没有权限", MemberBLL.MoneyInsert(Db, new Dictionary<string, object>(recharge), "").msg);
            Assert.Equal("操作成功", MemberBLL.MoneyInsert(Db, recharge, s).msg);
            var member = DALHelp.SelectOne(Db, "select member_money,member_moneysong,member_point from db_member where member_id=" + m);
            // The member receives 100 in money, 20 in bonus money and 5 points.
            Assert.Equal(new[] { 100m, 20m, 5m }, new[] { member["member_money"], member["member_moneysong"], member["member_point"] }.Select(Convert.ToDecimal));
            // 1000 − (100 + 20) = 880, so both the recharge and the bonus come out of the company
            // balance.
            Assert.Equal(880m, Convert.ToDecimal(DALHelp.SelectOne(Db, "select company_money from db_company where company_id=1604")["company_money"]));

            // 提现: 余额不足, 再提 30
            Assert.Equal("余额不足！", MemberBLL.MoneyTixian(Db, m, "招商银行", "6225", "1", "周九", 500, 2, "").msg);
            Assert.Equal("提交成功", MemberBLL.MoneyTixian(Db, m, "招商银行", "6225 0000", "1", "周九", 30, 2, "").msg);
            // 100 − 30 leaves 70 on the member.
            Assert.Equal(70m, Convert.ToDecimal(DALHelp.SelectOne(Db, "select member_money from db_member where member_id=" + m)["member_money"]));

            PageModel page = MemberBLL.MoneyPage(Db, 1, 10, new Dictionary<string, object> { { "money_member", m } }, "order by money_id", s);
            Assert.Equal(2, page.count);
            Assert.Equal(new object[] { "充值", "提现" }, page.list.Select(r => r["money_class"]));
            // The summary reads 70.00, matching 100 recharged minus 30 withdrawn.
            Assert.Equal("70.00", page.data["money_money"]);
            // The space in "6225 0000" is removed when the bank code is stored.
            Assert.Equal("62250000", page.list[1]["money_bankcode"]);
            // money_moneyy on the withdrawal row is the balance after it, 70.
            Assert.Equal(70m, Convert.ToDecimal(page.list[1]["money_moneyy"]));
            var platform = MemberBLL.MoneySelect(Db, new Dictionary<string, object> { { "money_company", 1604 }, { "iscompany", 1 } }, "order by money_id", s).list;
            // iscompany 1 selects the company's platform record: one row of −120, the 100 plus 20
            // drawn for the recharge.
            Assert.Equal(-120m, Convert.ToDecimal(Assert.Single(platform)["money_money"]));
            int id = Convert.ToInt32(page.list[0]["money_id"]);
            Assert.Equal(100m, Convert.ToDecimal(MemberBLL.MoneyOne(Db, id, s).data["money_money"]));

            // 资金明细与转账记录
            foreach (decimal money in new[] { 50m, -20m })
            {
                // MoneydInsert succeeds here with a null session.
                Assert.Equal(0, MoneyBLL.MoneydInsert(Db, new Dictionary<string, object> { { "moneyd_company", 1604 }, { "moneyd_store", 1604 }, { "moneyd_member", m }, { "moneyd_money", money } }, null).code);
            }
            var dwhere = new Dictionary<string, object> { { "moneyd_member", m } };
            PageModel moneyd = MoneyBLL.MoneydPage(Db, 1, 10, dwhere, "order by moneyd_id", s);
            Assert.Equal(2, moneyd.count);
            // 50 + (−20) gives the 30.00 summary.
            Assert.Equal("30.00", moneyd.data["moneyd_money"]);
            Assert.Equal(2, MoneyBLL.MoneydSelect(Db, dwhere, "order by moneyd_id", s).list.Count);
            // An empty filter returns no rows at all.
            Assert.Empty(MoneyBLL.MoneydSelect(Db, new Dictionary<string, object>(), "order by moneyd_id", s).list);
            for (int i = 1; i <= 2; i++)
            {
                // The two payouts have member money of 10 and 20, and supplier money 1 and company
                // money 2 each.
                DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_out(out_trade_no,out_adddate,out_company,out_membermoney,out_gysmoney,out_companymoney) values(@no,getdate(),1604,@i,1,2)",
                    DBHelper.CreateParameter("no", "OUT1604" + i), DBHelper.CreateParameter("i", i * 10));
            }
            var owhere = new Dictionary<string, object> { { "out_company", 1604 } };
            PageModel outs = MoneyBLL.OutPage(Db, 1, 10, owhere, "order by out_id", s);
            Assert.Equal(2, outs.count);
            // 36.00 equals (10 + 1 + 2) + (20 + 1 + 2).
            Assert.Equal("36.00", outs.data["summoney"]);
            Assert.Equal(2, MoneyBLL.OutSelect(Db, owhere, "order by out_id", s).list.Count);
        }

        [Fact]
        public void MemberDao_LookupsByCodeCardOpenIdUnionIdSession_CacheById()
        {
            string s = Shop(1605);
            var info = new Dictionary<string, object> { { "member_company", 1605 }, { "member_store", 1605 }, { "member_code", "A1605" }, { "member_name", "卡会员" }, { "member_openid", "o1605" }, { "member_openid2", "p1605" }, { "member_unionid", "u1605" } };
            // MemberInsert also writes the member_sessionid it generates back into info, which is
            // read later in this test.
            string id = MemberBLL.MemberInsert(Db, info, s).attr;
            // 不以 1 开头的号按卡号找
            Assert.Equal(id, SqlDao.MemberDao.MemberLoginByCode(Db, "1605", "A1605")["member_id"].ToString());
            // The open-id lookup joins store_name.
            Assert.Equal("一号店", SqlDao.MemberDao.MemberLoginByOpenId(Db, "1605", "o1605")["store_name"]);
            Assert.Equal(id, SqlDao.MemberDao.MemberLoginByOpenId2(Db, "1605", "p1605")["member_id"].ToString());
            Assert.Equal(id, SqlDao.MemberDao.MemberLoginByUnionId(Db, "1605", "u1605")["member_id"].ToString());
            // Lookups are scoped by company, so company 1600 finds nothing for this union id.
            Assert.Empty(SqlDao.MemberDao.MemberLoginByUnionId(Db, "1600", "u1605"));
            Assert.Equal(id, SqlDao.MemberDao.MemberLoginBySessionId(Db, info["member_sessionid"].ToString())["member_id"].ToString());

            // 按表 ID: 缓存的行, 直到不用缓存再读
            Assert.Equal("卡会员", SqlDao.MemberDao.MemberLoginById(Db, id)["member_name"]);
            DBHelper.DBNList[Db].ExecuteNonQuery("update db_member set member_name=N'改名' where member_id=" + id);
            // The cached row still shows the old name after the direct update.
            Assert.Equal("卡会员", SqlDao.MemberDao.MemberLoginById(Db, id)["member_name"]);
            // Passing false bypasses the cache and reads the new name.
            Assert.Equal("改名", SqlDao.MemberDao.MemberLoginById(Db, id, false)["member_name"]);
            // MemberOpera sets s1605 as the session, which the next lookup finds.
            Assert.True(SqlDao.MemberDao.MemberOpera(Db, id, "s1605"));
            Assert.Equal(id, SqlDao.MemberDao.MemberLoginBySessionId(Db, "s1605")["member_id"].ToString());
            // Excluding the member's own id leaves 0 other members with code A1605, while id 0
            // excludes nobody and counts 1.
            Assert.Equal(0, SqlDao.MemberDao.SelectMemberNumbeByUpdate(Db, Convert.ToInt32(id), "A1605", "1605"));
            Assert.Equal(1, SqlDao.MemberDao.SelectMemberNumbeByUpdate(Db, 0, "A1605", "1605"));
        }
    }
}
