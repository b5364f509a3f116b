/*
 * Exercises the supplier business layer against the test database. It covers GysBLL create, page,
 * update and delete, and the link from a supplier to its admin member's member_gysadmin. It also
 * covers supplier balance deductions and withdrawals, supplier login through GysLoginBLL, and the
 * JxcBaseDao lookups by id. Each test seeds its own company, member and supplier rows with ids
 * from 1680 to 1699 so the tests do not collide, then checks results through the business calls
 * and by reading tables directly. The login test runs on database index 0, which FirstDb prepares
 * before any row is written.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using BLL;
using CyriFen;
using SqlDao;
using Xunit;
using static Tests.BllRows;

namespace Tests
{
    /// <summary>供应商 (业务层; 公司/门店号 1680-1699)</summary>
    public class GysTests
    {
        /// <summary>
        /// Reads one supplier through GysOne with an empty session and casts its data to a row
        /// dictionary. After a delete the test expects this dictionary to be empty rather than
        /// null.
        /// </summary>
        private static Dictionary<string, object> Gys(int id) => (Dictionary<string, object>)GysBLL.GysOne(Db, id, "").data;

        [Fact]
        public void Gys_InsertOnePageUpdateDelete_AdminMemberFollows()
        {
            // Member 1680 becomes the first supplier's admin, and member 1681 is the replacement
            // admin used later in the test.
            Company(1680);
            Member(1680, 1680);
            Member(1681, 1680);
            string session = Login(1680);
            // gys_isok and gys_check are both 1, so the supplier is active and approved as soon as
            // it is inserted.
            var info = new Dictionary<string, object> { { "gys_company", 1680 }, { "gys_name", "鲜菜行" }, { "gys_admin", 1680 }, { "gys_isok", 1 }, { "gys_check", 1 }, { "gys_tel", "13900001680" } };
            Assert.Equal(0, GysBLL.GysInsert(Db, info, session).code);
            // A member who is already a supplier admin cannot apply again. The refusal comes from
            // gys_admin 1680, not from the new name.
            Assert.Equal("您已经是供应商，无需重复申请", GysBLL.GysInsert(Db, new Dictionary<string, object> { { "gys_company", 1680 }, { "gys_name", "又一家" }, { "gys_admin", 1680 } }, session).msg);
            // With gys_admin 0 no member is linked, so the one-supplier-per-admin check does not
            // block this second supplier.
            Assert.Equal(0, GysBLL.GysInsert(Db, new Dictionary<string, object> { { "gys_company", 1680 }, { "gys_name", "肉联厂" }, { "gys_admin", 0 } }, session).code);
            // The oldest operation-log row for company 1680 records the first insert by supplier
            // name.
            Assert.Equal("添加供应商 鲜菜行", Row("select rizi_memo from db_rizi where rizi_company=1680 order by rizi_id")["rizi_memo"]);

            PageModel page = GysBLL.GysPage(Db, 1, 10, new Dictionary<string, object> { { "gys_company", 1680 } }, "order by gys_id", session);
            // Both suppliers of company 1680 are counted, and ordering by gys_id makes rows[0] the
            // first one inserted.
            Assert.Equal(2, page.count);
            var rows = (List<Dictionary<string, object>>)page.list;
            int id = Convert.ToInt32(rows[0]["gys_id"]), id2 = Convert.ToInt32(rows[1]["gys_id"]);
            // The page joins the admin's member_name and the company's brand onto each supplier
            // row.
            Assert.Equal(new object[] { "鲜菜行", "会员1680", "品牌1680" }, new[] { rows[0]["gys_name"], rows[0]["member_name"], rows[0]["company_pinpai"] });
            // Inserting the supplier wrote its id into the admin member's member_gysadmin, read
            // back here through MemberDao.
            Assert.Equal(id, Convert.ToInt32(MemberDao.MemberLoginById(Db, "1680")["member_gysadmin"]));
            Assert.Equal("13900001680", Gys(id)["gys_tel"]);

            // 换管理员: 旧的不再是供应商, 新的是
            Assert.Equal(0, GysBLL.GysUpdate(Db, new Dictionary<string, object> { { "gys_id", id }, { "gys_name", "鲜菜行二店" }, { "gys_admin", 1681 } }, session).code);
            // The rename and the new admin's member_name are both visible through GysOne.
            Assert.Equal(new object[] { "鲜菜行二店", "会员1681" }, new[] { Gys(id)["gys_name"], Gys(id)["member_name"] });
            // After the admin is switched, the old admin's member_gysadmin is reset to 0 and the
            // new admin's holds the supplier id.
            Assert.Equal(new[] { 0, id }, new[] { Convert.ToInt32(MemberDao.MemberLoginById(Db, "1680")["member_gysadmin"]), Convert.ToInt32(MemberDao.MemberLoginById(Db, "1681")["member_gysadmin"]) });
            Assert.Equal(0, GysBLL.GysUpdate(Db, new Dictionary<string, object> { { "gys_id", id }, { "gys_check", 1 } }, session).code); // 只审核, 不动管理员
            // An update that leaves out gys_admin keeps the current admin link untouched.
            Assert.Equal(id, Convert.ToInt32(MemberDao.MemberLoginById(Db, "1681")["member_gysadmin"]));

            // 删除: 有余额或进销存单的不删
            Exec("update db_gys set gys_money=1 where gys_id=" + id2);
            Assert.Equal("供应商还有余额或未结算佣金，不能删除", GysBLL.GysDelete(Db, id2.ToString(), session).msg);
            Exec("update db_gys set gys_money=0 where gys_id=" + id2);
            // With the balance cleared, a single order row pointing at the supplier still blocks
            // the delete.
            Exec("insert into db_jxcorder(jxcorder_gys) values(" + id2 + ")");
            Assert.Equal("该供应商还有订单明细，无法删除", GysBLL.GysDelete(Db, id2.ToString(), session).msg);
            // The first supplier has no balance and no orders, so it is removed. GysDelete takes
            // the id as a string.
            Assert.Equal(0, GysBLL.GysDelete(Db, id.ToString(), session).code);
            Assert.Empty(Gys(id));
            // Deleting a supplier clears its admin's member_gysadmin back to 0.
            Assert.Equal(0, Convert.ToInt32(MemberDao.MemberLoginById(Db, "1681")["member_gysadmin"]));
        }

        [Fact]
        public void GysMoney_DeductWithdrawPassAndBack()
        {
            Config();
            Company(1682);
            string session = Login(1682);
            // Supplier 1682 starts with a balance of 100 and has no admin member.
            Exec("insert into db_gys(gys_id,gys_company,gys_name,gys_isok,gys_check,gys_money) values(1682,1682,N'供应商1682',1,1,100)");
            var deduct = new Dictionary<string, object> { { "money_company", 1682 }, { "money_gys", 1682 }, { "money_member", 0 }, { "money_login", 0 }, { "money_class", "扣款" }, { "money_money", 30 }, { "money_memo", "罚款" }, { "money_adddate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "money_statu", 1 } };
            // A deduction is passed with a positive money_money of 30 and status 1.
            Assert.Equal(0, GysBLL.MoneyInsert(Db, deduct, session).code);
            // 100 − 30 leaves 70 on the supplier.
            Assert.Equal(70m, Dec("select gys_money from db_gys where gys_id=1682"));
            // The deduction row stores the amount as −30, and money_moneyy records the balance
            // after it, 70.
            Assert.Equal(new[] { -30m, 70m }, new[] { Dec("select money_money from db_money where money_gys=1682 and money_class=N'扣款'"), Dec("select money_moneyy from db_money where money_gys=1682 and money_class=N'扣款'") });

            // 提现: 余额不够不行; 提交后扣余额、记银行账户, 审核通过; 再提一笔被退回
            Assert.Equal("余额不足！", GysBLL.MoneyTixian(Db, "1682", "工商银行", "102", "1", "6222 0000", 500).msg);
            Assert.Equal("提交成功", GysBLL.MoneyTixian(Db, "1682", "工商银行", "102", "1", "6222 0000", 50).msg);
            var gys = Row("select gys_money,gys_bankname,gys_bankno from db_gys where gys_id=1682");
            // The balance is taken at submission, 70 − 50 = 20. The bank name and number are saved
            // on the supplier, with the space removed from "6222 0000".
            Assert.Equal(new object[] { 20m, "工商银行", "62220000" }, new[] { Convert.ToDecimal(gys["gys_money"]), gys["gys_bankname"], gys["gys_bankno"] });
            var tx = Row("select money_id,money_money,money_statu,money_txtype,money_bianhao from db_money where money_gys=1682 and money_class=N'提现'");
            // The withdrawal row stores −50 with status 0 (pending), and money_txtype reads 2.
            Assert.Equal(new[] { -50, 0, 2 }, new[] { Convert.ToInt32(tx["money_money"]), Convert.ToInt32(tx["money_statu"]), Convert.ToInt32(tx["money_txtype"]) });
            // TixianPass is keyed by money_id.
            Assert.Equal(0, GysBLL.TixianPass(Db, tx["money_id"].ToString(), session).code);
            Assert.Equal(1m, Dec("select money_statu from db_money where money_id=" + tx["money_id"]));
            // A second pass on the same record is refused because it is no longer pending.
            Assert.Equal("提现记录不存在或已经审核！", GysBLL.TixianPass(Db, tx["money_id"].ToString(), session).msg);

            // A second withdrawal of 20 takes the balance from 20 down to 0.
            Assert.Equal("提交成功", GysBLL.MoneyTixian(Db, "1682", "工商银行", "102", "1", "62220000", 20).msg);
            // The still-pending withdrawal is found by status 0. TixianBack is keyed by
            // money_bianhao, not by money_id.
            string back = Row("select money_bianhao from db_money where money_gys=1682 and money_class=N'提现' and money_statu=0")["money_bianhao"].ToString();
            Assert.Equal(0, GysBLL.TixianBack(Db, back, "账号有误", session).code);
            // Backing the same record a second time is refused.
            Assert.Equal("提现记录已撤回！", GysBLL.TixianBack(Db, back, "账号有误", session).msg);
            // The 20 is returned, so the balance is back to 20.
            Assert.Equal(20m, Dec("select gys_money from db_gys where gys_id=1682"));
            // The original withdrawal keeps its row, and its memo is rewritten to carry the
            // reason.
            Assert.Equal("提现失败 原因：账号有误", Row("select money_memo from db_money where money_bianhao='" + back + "'")["money_memo"]);
            // A separate positive row of 20 with its own memo records the refund.
            Assert.Equal(20m, Dec("select money_money from db_money where money_gys=1682 and money_memo=N'提现撤回 原因：账号有误'"));
        }

        /// <summary>
        /// 供应商登录固定查第 0 个库 (调用方配置的业务库; 测试里是程序的库): 给它加上供应商的表 (取自 Database.sql), 删掉上次留下的行
        /// </summary>
        private static DBNHelper FirstDb()
        {
            DBNHelper db = DBHelper.DBNList[0];
            KdsServer.SQL.CreateDatabase();
            string script = File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database.sql"));
            foreach (string table in new[] { "db_member", "db_gys" })
            {
                // OBJECT_ID with type N'U' looks for a user table. The script is only run for a
                // table when this check comes back null.
                if (db.ExecuteScalar("select OBJECT_ID(N'" + table + "', N'U')") == null)
                {
                    // With Singleline, .*? spans lines and stops at the first newline followed by
                    // GO. This yields exactly one CREATE TABLE statement without the GO separator,
                    // which is a batch marker and not T-SQL.
                    db.ExecuteNonQuery(Regex.Match(script, @"CREATE TABLE \[dbo\]\.\[" + table + @"\]\(.*?\n(?=GO)", RegexOptions.Singleline).Value);
                }
            }
            // Leftover rows for members 1684 and 1685, supplier 1684 and company 1684 are removed
            // first, so a rerun can insert the same ids again.
            db.ExecuteNonQuery("delete from db_member where member_id in (1684,1685);delete from db_gys where gys_id=1684;delete from db_company where company_id=1684");
            return db;
        }

        [Fact]
        public void GysLogin_RightAndWrongPassword_BaseApiAndMyInfoUpdate()
        {
            DBNHelper db = FirstDb();
            db.ExecuteNonQuery("insert into db_company(company_id,company_pinpai) values(1684,N'品牌1684')");
            // The password is stored through BLLHelp.DESEncrypt, and the later successful login
            // with pw1684 relies on that encoding. member_gysadmin points at supplier 1684.
            db.ExecuteNonQuery("insert into db_member(member_id,member_company,member_code,member_name,member_pass,member_isok,member_locksn,member_gysadmin,member_exittime) values(1684,1684,'gys1684',N'供应商管理员','" + BLLHelp.DESEncrypt("pw1684") + "',1,'*',1684,30)");
            db.ExecuteNonQuery("insert into db_gys(gys_id,gys_company,gys_name,gys_admin,gys_isok,gys_check) values(1684,1684,N'供应商1684',1684,1,1)");

            // A non-empty captcha is checked and fails here. Every other Login call passes an
            // empty string.
            Assert.Equal("验证码输入错误", GysLoginBLL.Login("0", "gys1684", "pw1684", "abcd").msg);
            ReturnModel wrong = GysLoginBLL.Login("0", "gys1684", "bad", "");
            // A wrong password returns code 1003.
            Assert.Equal(new object[] { 1003, "密码错误" }, new object[] { wrong.code, wrong.msg });
            // member_openum reads 1 after this single failed attempt.
            Assert.Equal(1, Convert.ToInt32(db.ExecuteScalar("select member_openum from db_member where member_id=1684")));
            Assert.Equal("用户不存或无权限登陆", GysLoginBLL.Login("0", "nobody", "pw1684", "").msg);
            ReturnModel login = GysLoginBLL.Login("0", "gys1684", "pw1684", "");
            Assert.Equal(new object[] { 0, "登入成功", "品牌1684", "供应商1684" }, new[] { login.code, login.msg, login.data["company_pinpai"], login.data["gys_name"] });
            // The session returned by Login is the same value stored on the member row.
            string session = login.data["member_sessionid"].ToString();
            Assert.Equal(session, db.ExecuteScalar("select member_sessionid from db_member where member_id=1684"));
            // LoginById takes the database index as an int, while Login takes it as a string.
            Assert.Equal("供应商1684", GysLoginDao.LoginById(0, "1684")["gys_name"]);

            // 登录后: 基础数据, 改资料与密码 (原密码要对)
            ReturnModel me = GysLoginBLL.gysbaseApi(0, session);
            // gysbaseApi resolves the session to supplier 1684, and an unknown session gets
            // "请先登录".
            Assert.Equal(new object[] { 0, "1684" }, new object[] { me.code, me.data["gys_id"].ToString() });
            Assert.Equal("请先登录", GysLoginBLL.gysbaseApi(0, "nosuch").msg);
            // A wrong member_passold blocks the whole update, so neither the name nor the password
            // changes.
            Assert.Equal("原密码错误，操作失败", GysLoginBLL.MyInfoUpdate(0, new Dictionary<string, object> { { "member_id", 1684 }, { "member_pass", "new1684" }, { "member_passold", "bad" } }, session).msg);
            Assert.Equal(0, GysLoginBLL.MyInfoUpdate(0, new Dictionary<string, object> { { "member_id", 1684 }, { "member_name", "老王" }, { "member_pass", "new1684" }, { "member_passold", "pw1684" } }, session).code);
            // Once the password is changed, the old password no longer logs in.
            Assert.Equal("密码错误", GysLoginBLL.Login("0", "gys1684", "pw1684", "").msg);
            ReturnModel again = GysLoginBLL.Login("0", "gys1684", "new1684", "");
            // The new name and password apply, and member_sessionid is the same as before the
            // change.
            Assert.Equal(new object[] { 0, "老王", session }, new[] { again.code, again.data["member_name"], again.data["member_sessionid"] });
        }

        [Fact]
        public void JxcBaseDao_GoodsHouseAccountById()
        {
            Exec("insert into db_goods(goods_id,goods_company,goods_name) values(1686,1686,N'面粉')");
            Exec("insert into db_house(house_id,house_company,house_name,house_store2) values(1686,1686,N'总仓',1686)");
            Exec("insert into db_account(account_id,account_name,account_money) values(1686,N'基本户',88.5)");
            // The JxcBaseDao lookups take their ids as strings.
            Assert.Equal("面粉", JxcBaseDao.goodsByID(Db, "1686")["goods_name"]);
            var house = JxcBaseDao.houseByID(Db, "1686");
            Assert.Equal(new object[] { "总仓", 1686 }, new[] { house["house_name"], Convert.ToInt32(house["house_store2"]) });
            Assert.Equal(88.5m, Convert.ToDecimal(JxcBaseDao.accountByID(Db, "1686")["account_money"]));
            // An id with no row yields an empty dictionary, not null.
            Assert.Empty(JxcBaseDao.goodsByID(Db, "1687"));
        }
    }
}
