/*
 * Drives the KdsCode HTTP actions in-process, the way a display screen would. Call starts the
 * program, posts the serialized request to the action's URL and parses the JSON reply. Sql seeds
 * rows straight into the local database. Each test first deletes, then inserts, its fixed rows
 * under store 990081, so a rerun starts from the same state. Success is read from the reply's code
 * field, and side effects are confirmed by reading columns back.
 */
using System.Linq;
using CyriFen;
using KdsServer;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Tests
{
    /// <summary>本机接口 kdsurl/Api/KdsCode/动作, 像显示屏那样调用; 测试数据在门店 990081</summary>
    public class KdsCodeTests
    {
        /// <summary>
        /// KdsProgram.Start runs before Form1.config.kdsurl is read, and it runs again on every
        /// call, so each test can call this first.
        /// </summary>
        static JObject Call(string action, object req)
        {
            KdsProgram.Start();
            // The anonymous request object is serialized as is, so its property names become the
            // JSON keys exactly as written. The action name is the last path segment.
            string json = new NetHelper { Url = Form1.config.kdsurl + "/Api/KdsCode/" + action, Method = NetHelper.RequestMethod.POST, PostData = JsonConvert.SerializeObject(req) }.SendRequest();
            // A reply that is not a JSON object makes Parse throw, which fails the test.
            return JObject.Parse(json);
        }

        /// <summary>
        /// This is a property, so the connection is looked up in DBHelper.DBNList by
        /// Form1.datas_indexlocal on every use.
        /// </summary>
        static DBNHelper Db => DBHelper.DBNList[Form1.datas_indexlocal];

        static void Sql(string sql)
        {
            // Start is called here too, so seeding works even before any Call has run.
            KdsProgram.Start();
            Db.ExecuteNonQuery(sql);
        }

        [Fact]
        public void Login_RightPasswordGivesSession_WrongPasswordRefused()
        {
            // The delete statements make the inserts repeatable. The password is stored through
            // BLLHelp.DESEncrypt, so the plain "pass-81" sent to Login has to match it.
            Sql("delete from db_store where store_id=990081;delete from db_login where login_id=990081;" +
                "insert into db_store(store_id,store_company,store_name,store_isok,store_ischeck,store_enddate) values(990081,1,N'测试门店',1,1,'2099-01-01');" +
                "insert into db_login(login_id,login_code,login_pass,login_name,login_isok,login_locksn,login_type,login_company,login_store1,login_openum,login_sessionid,login_gys) " +
                $"values(990081,'kds990081','{BLL.BLLHelp.DESEncrypt("pass-81")}',N'一号屏',1,'*',1,1,990081,0,'',0)");
            var req = new { login_code = "kds990081", login_pass = "pass-81", checkcode = "", codeid = "", sn = "" };
            JObject ok = Call("Login", req);
            Assert.Equal(0, (int)ok["code"]);
            // The session id is checked only by its length.
            Assert.Equal(32, ((string)ok["data"]["login_sessionid"]).Length);
            // Every field is copied from the first request except the password, so the only
            // difference between the two calls is a wrong password.
            JObject bad = Call("Login", new { req.login_code, login_pass = "pass-82", req.checkcode, req.codeid, req.sn });
            Assert.Equal("密码错误", (string)bad["msg"]);
        }

        [Fact]
        public void PersonUpdate_ThenPersonSelectShowsIt()
        {
            Sql("delete from db_person where person_id=990081;" +
                "insert into db_person(person_id,person_company,person_store,person_name,person_isok,person_type) values(990081,1,990081,N'张师傅',1,4)");
            var empty = new object[0];
            // All six lists are sent as empty JSON arrays, so the only change requested is the new
            // name on person 990081.
            JObject up = Call("PersonUpdate", new { info = new { person_id = 990081, person_name = "李师傅" }, goodslist = empty, catelist = empty, methodlist = empty, persongoodslist = empty, personcatelist = empty, personmethodlist = empty });
            Assert.Equal(0, (int)up["code"]);
            // The sort is passed through as a raw "order by" clause.
            JObject sel = Call("PersonSelect", new { whereObj = new { person_store = 990081 }, sort = "order by person_id" });
            // Assert.Single checks that exactly one row matches the store and returns that row.
            Assert.Equal("李师傅", (string)Assert.Single(sel["list"])["person_name"]);
        }

        [Fact]
        public void CygongxuFinish_MovesDishToNextProcess()
        {
            // 显示屏 990081 的工序: 切配 (990081) -> 炒制 (990082)
            Sql("delete from db_gongxu where gongxu_id in (990081,990082);delete from db_kdsperson where kdsperson_store=990081;" +
                "delete from db_cygoods where cygoods_id=990081;delete from db_cygongxu where cygongxu_cygoods=990081;" +
                "insert into db_gongxu(gongxu_id,gongxu_company,gongxu_name) values(990081,1,N'切配'),(990082,1,N'炒制');" +
                "insert into db_kdsperson(kdsperson_id,kdsperson_store,kdsperson_kds,kdsperson_gongxu,kdsperson_person,kdsperson_login,kdsperson_saletype,kdsperson_isfinish) values(990081,990081,990081,990081,'','','',0),(990082,990081,990081,990082,'','','',0);" +
                "insert into db_cygoods(cygoods_id,cygoods_company,cygoods_store,cygoods_cyorder,cygoods_kds,cygoods_goodsname,cygoods_gongxu,cygoods_statu,cygoods_area,cygoods_saletype,cygoods_shunxutrue,cygoods_method) values(990081,1,990081,990081,990081,N'宫保鸡丁',990081,0,0,'',1,'');" +
                "insert into db_cygongxu(cygongxu_company,cygongxu_store,cygongxu_cyorder,cygongxu_cygoods,cygongxu_adddate,cygongxu_numbe,cygongxu_numbetrue,cygongxu_unitnumbe,cygongxu_step,cygongxu_person,cygongxu_login,cygongxu_gongxu,cygongxu_statu) values(1,990081,990081,990081,getdate(),1,1,1,0,0,0,990081,0)");
            // The cygongxu id is generated by the database, so it is read back before the finish
            // call.
            string id = Db.ExecuteScalar("select cygongxu_id from db_cygongxu where cygongxu_cygoods=990081");
            JObject fin = Call("CygongxuFinish", new { company_id = 1, store_id = 990081, cygongxu_id = id });
            Assert.Equal(0, (int)fin["code"]);
            // The reply names the process the dish moves to, not the one just finished.
            Assert.Equal("炒制", (string)fin["data"]["gongxu_name"]);
            // The dish's current process moves from 990081 to 990082.
            Assert.Equal("990082", Db.ExecuteScalar("select cygoods_gongxu from db_cygoods where cygoods_id=990081"));
            // There must be an unfinished row (statu other than 1) for the next process, with its
            // step raised from 0 to 1.
            Assert.Equal("1", Db.ExecuteScalar("select cygongxu_step from db_cygongxu where cygongxu_cygoods=990081 and cygongxu_gongxu=990082 and cygongxu_statu<>1"));
        }

        [Fact]
        public void CyorderPage_PageOfOrdersWithTotal()
        {
            // Three orders are seeded. The latest one, A3, has statu 1.
            Sql("delete from db_cyorder where cyorder_store=990081;" +
                "insert into db_cyorder(cyorder_company,cyorder_store,cyorder_areaname,cyorder_adddate,cyorder_statu,cyorder_idapi,cyorder_person) values" +
                "(1,990081,N'A1','2024-05-01 12:00',0,'o1',0),(1,990081,N'A2','2024-05-01 12:01',0,'o2',0),(1,990081,N'A3','2024-05-01 12:02',1,'o3',0)");
            JObject page = Call("CyorderPage", new { page = 1, limit = 2, sort = "order by cyorder_adddate desc", whereObj = new { cyorder_store = 990081 } });
            // The count is every matching row (3). It ignores the limit of 2 and is not filtered
            // by status.
            Assert.Equal(3, (int)page["count"]);
            // Page 1 holds the two newest orders in descending time order. A3 appears even though
            // its statu is 1.
            Assert.Equal(new[] { "A3", "A2" }, page["list"].Select(o => (string)o["cyorder_areaname"]).ToArray());
        }

        [Fact]
        public void UnknownAction_AnswersError()
        {
            // An unknown action still returns a JSON body, with code -1.
            JObject ret = Call("NoSuchAction", new { });
            Assert.Equal(-1, (int)ret["code"]);
            Assert.Contains("未知接口", (string)ret["msg"]);
        }
    }
}
