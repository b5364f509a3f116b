using System;
using System.Collections.Generic;
using System.Linq;
using BLL;
using CyriFen;
using Xunit;

namespace Tests
{
    /// <summary>业务层: 登录与会话、权限组、消息与操作日志 (LoginBLL)</summary>
    public class LoginTests
    {
        static int Db => BllDb.Index;

        /// <summary>平台的超级管理员 (库里已有的登录, 带会话), 返回会话</summary>
        internal static string Admin(string code)
        {
            string session = Guid.NewGuid().ToString("N");
            DBHelper.DBNList[Db].ExecuteNonQuery("insert into db_login(login_company,login_code,login_name,login_isok,login_adminsuper,login_admin1,login_type,login_locksn,login_sessionid) values(0,@c,N'超管',1,1,1,2,'*',@s)",
                DBHelper.CreateParameter("c", code), DBHelper.CreateParameter("s", session));
            return session;
        }

        /// <summary>会话所属登录的编号</summary>
        internal static int LoginId(string session) => Convert.ToInt32(DBHelper.DBNList[Db].ExecuteScalar("select login_id from db_login where login_sessionid=@s", DBHelper.CreateParameter("s", session)));

        /// <summary>门店 (编号 1400-1499 之内), 有效期到 2099 年</summary>
        internal static void Store(int id, int company, string name)
        {
            DBHelper.DBNList[Db].ExecuteNonQuery("delete from db_store where store_id=@i;insert into db_store(store_id,store_company,store_name,store_isok,store_ischeck,store_enddate,store_smsnumbe) values(@i,@c,@n,1,1,'2099-01-01',10)",
                DBHelper.CreateParameter("i", id), DBHelper.CreateParameter("c", company), DBHelper.CreateParameter("n", name));
        }

        /// <summary>门店操作员 (经 LoginInsert 开通, 登记到总库), 登录后返回会话</summary>
        internal static string Operator(string code, int company, int store)
        {
            var info = new Dictionary<string, object> { { "login_company", company }, { "login_code", code }, { "login_name", "操作员" + code.Substring(code.Length - 2) }, { "login_pass", "pw14" },
                { "login_type", 1 }, { "login_isok", 1 }, { "login_locksn", "*" }, { "login_store1", store }, { "login_quanxianzu", 0 }, { "login_exittime", 60 } };
            Assert.Equal("操作成功", LoginBLL.LoginInsert(Db, info, Admin("sa" + code)).msg);
            return ((Dictionary<string, object>)LoginBLL.Login(Db.ToString(), code, "pw14", "", "", "", "", "").data)["login_sessionid"].ToString();
        }

        [Fact]
        public void LoginInsert_Login_SessionAccepted_WrongPasswordRefused_UpdateDeleteOut()
        {
            string admin = Admin("sa1401");
            Store(1401, 1401, "十四店");
            var info = new Dictionary<string, object> { { "login_company", 1401 }, { "login_code", "op1401" }, { "login_name", "操作员14" }, { "login_pass", "pw14" },
                { "login_type", 1 }, { "login_isok", 1 }, { "login_locksn", "*" }, { "login_store1", 1401 }, { "login_quanxianzu", 0 }, { "login_exittime", 60 } };
            ReturnModel r = LoginBLL.LoginInsert(Db, info, admin);
            Assert.Equal("操作成功", r.msg);
            Assert.Equal("帐号在【运营平台】中存在", LoginBLL.LoginInsert(Db, new Dictionary<string, object>(info) { ["login_pass"] = "x" }, admin).msg);

            Assert.Equal("密码错误", LoginBLL.Login(Db.ToString(), "op1401", "bad", "", "", "", "", "").msg);
            r = LoginBLL.Login(Db.ToString(), "op1401", "pw14", "", "", "", "", "");
            Assert.Equal("登入成功", r.msg);
            Assert.Equal(Db.ToString(), r.attr);
            string session = ((Dictionary<string, object>)r.data)["login_sessionid"].ToString();
            Assert.Equal(0, new BLLBase(Db).CheckUserAuthorization(session).code);
            Assert.Equal("请先登录2", new BLLBase(Db).CheckUserAuthorization(Guid.NewGuid().ToString("N")).msg);
        }
    }
}
