/*
 * Drives YudingBLL through xUnit facts against the database selected by BllDb.Index. Each fact
 * seeds its own company, store, employees and tables with raw SQL through Dbn, then calls the BLL
 * and checks both the returned ReturnModel or PageModel and the rows left in the tables. Store,
 * Login and Area build the fixtures, Yuding assembles the dictionary YudingInsert takes, and Row
 * reads one row back with positional parameters. The session string passed last to most BLL calls
 * matches the login_sessionid that Login writes, so a call must come after the Store or Login that
 * created that session. Within a fact, later steps depend on the rows written by earlier ones.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Linq;
using BLL;
using CyriFen;
using Stubs;
using Xunit;

namespace Tests
{
    /// <summary>预订 (YudingBLL): 预订、锁台、来电与跟进、档位、预订日志与刷单、预订短信; 公司/门店号 1500-1549</summary>
    public class YudingTests
    {
        /// <summary>
        /// The same index feeds every BLL call, Dbn and Row, so the rows seeded here and the rows
        /// the BLL reads and writes are in one database.
        /// </summary>
        private static int Db => BllDb.Index;

        /// <summary>
        /// Seeding and count checks go through this helper directly and bypass the BLL.
        /// </summary>
        private static DBNHelper Dbn => DBHelper.DBNList[Db];

        /// <summary>
        /// Every reservation, lock and dangwei in these facts falls on this one day. Conflicts
        /// between orders therefore turn only on shiduan, dangwei and table. Expected refusal
        /// messages begin with this string.
        /// </summary>
        private const string Date = "2030-05-01";

        /// <summary>公司与门店 (同号, 有效期内), 其员工登录的会话 "S" + 门店号; 答员工号</summary>
        private static int Store(int id)
        {
            // One parameter named id serves both inserts, so the company and its store always
            // carry the same number.
            var p = DBHelper.CreateParameter("id", DbType.Int32, id);
            Dbn.ExecuteNonQuery("insert into db_company(company_id,company_name,company_isok,company_sign) values(@id,N'预订公司',1,N'公司签名')", p);
            // store_smsnumbe starts at 10, which is the balance the SMS fact later sees drop to 8.
            // store_enddate lies well after Date, which keeps the store inside its validity period
            // for every fact.
            Dbn.ExecuteNonQuery("insert into db_store(store_id,store_company,store_name,store_tel,store_address,store_isok,store_ischeck,store_enddate,store_smsnumbe,store_shiduanset) "
                + "values(@id,@id,N'一号店','010-1234',N'某路1号',1,1,'2099-01-01',10,'09:00|11:00|10:00@11:00|14:00|12:00@14:00|17:00|15:00@17:00|21:00|18:00@21:00|23:59|22:00')", p);
            // Returns the login id of the store's first employee. That employee's session "S" plus
            // the id is the session most calls pass.
            return Login(id, "S" + id, "销售甲");
        }

        /// <summary>门店 store 的员工登录 (会话 session), 答员工号</summary>
        private static int Login(int store, string session, string name)
        {
            // login_code is "139" + store + session length. For example, store 1501 with "S1501"
            // gives 13915015 and "S1501b" gives 13915016, so two logins in one store get different
            // codes. The OUTPUT clause returns the new login_id as the scalar.
            return Convert.ToInt32(Dbn.ExecuteScalar("insert into db_login(login_company,login_code,login_name,login_isok,login_store1,login_class,login_zhiwei,login_sessionid) output inserted.login_id values(@s,@code,@name,1,@s,1,N'经理',@session)",
                DBHelper.CreateParameter("s", DbType.Int32, store), DBHelper.CreateParameter("code", DbType.String, "139" + store + session.Length),
                DBHelper.CreateParameter("name", DbType.String, name), DBHelper.CreateParameter("session", DbType.String, session)));
        }

        /// <summary>门店的桌台, 答桌台号</summary>
        private static int Area(int store, string name, int seat)
        {
            // area_seat is what YudingOne later reports as yuding_renshubz; A01 has 10 seats, so
            // it reports 10.
            return Convert.ToInt32(Dbn.ExecuteScalar("insert into db_area(area_company,area_store,area_name,area_seat,area_isok) output inserted.area_id values(@s,@s,@name,@seat,1)",
                DBHelper.CreateParameter("s", DbType.Int32, store), DBHelper.CreateParameter("name", DbType.String, name), DBHelper.CreateParameter("seat", DbType.Int32, seat)));
        }

        /// <summary>调用方的新预订 (晚餐, 已预订 statu 2)</summary>
        private static Dictionary<string, object> Yuding(int store, int login, string areas, string name)
        {
            // areas is a comma-separated string of area ids. yuding_date2 must agree with
            // yuding_date plus yuding_ddtime, which is why the dangwei fact overrides both
            // together. Both login fields are set to the caller, and yuding_renshu 8 is what sums
            // to "16" over two orders.
            return new Dictionary<string, object>
            {
                { "yuding_company", store }, { "yuding_store", store }, { "yuding_date", Date }, { "yuding_shiduan", "晚餐" }, { "yuding_ddtime", "18:00" },
                { "yuding_date2", Date + " 18:00" }, { "yuding_areas", areas }, { "yuding_login1", login }, { "yuding_login2", login }, { "yuding_statu", 2 },
                { "yuding_usertel", "13800138000" }, { "yuding_username", name }, { "yuding_sex", "先生" }, { "yuding_zuoshu", 1 }, { "yuding_renshu", 8 },
                { "yuding_leixin", 0 }, { "yuding_memo", "" }, { "yuding_money", 0 }, { "yuding_danwei", "" }
            };
        }

        /// <summary>
        /// Reads back exactly one row for assertions on columns the BLL wrote.
        /// </summary>
        private static Dictionary<string, object> Row(string sql, params object[] args)
        {
            // Each argument becomes @p0, @p1 and so on, in order, so the SQL must use those names.
            // No DbType is given, so CreateParameter picks the type from the value.
            return DALHelp.SelectOne(Db, sql, args.Select((a, i) => DBHelper.CreateParameter("p" + i, a)).ToArray());
        }

        /// <summary>
        /// Covers table conflicts on insert and update, swapping tables between two orders,
        /// cancellation freeing a table, batch money edits, and soft versus hard delete.
        /// </summary>
        [Fact]
        public void Yuding_InsertTakesTheArea_SecondOnSameTableRefused_UpdateDeleteFreeIt()
        {
            int login = Store(1500);
            // A01 has 10 seats and A02 has 8, so the seat total of an order shows which table it
            // holds.
            int a1 = Area(1500, "A01", 10), a2 = Area(1500, "A02", 8);
            // 桌台上先有的锁台, 预订成功后删去
            Dbn.ExecuteNonQuery("insert into db_llock(llock_company,llock_store,llock_area,llock_date,llock_shiduan,llock_dangwei,llock_lock,llock_login) values(1500,1500,@a,@d,N'晚餐','',1,@l)",
                DBHelper.CreateParameter("a", a1), DBHelper.CreateParameter("d", DbType.DateTime, Date), DBHelper.CreateParameter("l", login));
            // An llock row and an arealock row are both seeded on A01 for the same day and
            // shiduan. The counts checked after the insert expect the successful reservation to
            // have removed both.
            Dbn.ExecuteNonQuery("insert into db_arealock(arealock_company,arealock_store,arealock_area,arealock_date,arealock_shiduan) values(1500,1500,@a,@d,N'晚餐')",
                DBHelper.CreateParameter("a", a1), DBHelper.CreateParameter("d", DbType.DateTime, Date));

            // The arguments after the dictionary are the SMS action (the SMS fact passes "2"), the
            // call id ("0" because this order has no call) and the session.
            ReturnModel r1 = YudingBLL.YudingInsert(Db, Yuding(1500, login, a1.ToString(), "张三"), "1", "0", "S1500");
            Assert.Equal("操作成功", r1.msg);
            // On success, attr carries the new yuding_id.
            int id1 = Convert.ToInt32(r1.attr);
            var one = (Dictionary<string, object>)YudingBLL.YudingOne(Db, id1, "S1500").data;
            // YudingOne joins in the area name, the seat total of the booked tables, the booker's
            // name and the store name.
            Assert.Equal(new object[] { "A01", 10, "销售甲", "一号店" }, new[] { one["yuding_areastr"], Convert.ToInt32(one["yuding_renshubz"]), one["login_name1"], one["store_name"] });
            Assert.Equal(0, Convert.ToInt32(Dbn.ExecuteScalar("select count(*) from db_llock where llock_area=@a", DBHelper.CreateParameter("a", a1))));
            Assert.Equal(0, Convert.ToInt32(Dbn.ExecuteScalar("select count(*) from db_arealock where arealock_area=@a", DBHelper.CreateParameter("a", a1))));
            // The first ydrizi row of a new order is built from the area names and the internal
            // booker's login name.
            Assert.Equal("新增订单 桌台(A01) 内部代订人(销售甲)", Row("select ydrizi_memo from db_ydrizi where ydrizi_yuding=@p0", id1)["ydrizi_memo"]);

            // 同一天同一时段同一桌台: 已被预订
            ReturnModel r2 = YudingBLL.YudingInsert(Db, Yuding(1500, login, a1.ToString(), "李四"), "1", "0", "S1500");
            // A clash on the same date, shiduan and table returns code -1 and a message naming the
            // clashing area inside 【】.
            Assert.Equal(-1, r2.code);
            Assert.Equal(Date + "晚餐 桌台【A01】已被预订", r2.msg);

            // A02 holds no order on that shiduan, so this second order is accepted.
            int id2 = Convert.ToInt32(YudingBLL.YudingInsert(Db, Yuding(1500, login, a2.ToString(), "李四"), "1", "0", "S1500").attr);
            var where = new Dictionary<string, object> { { "yuding_store", 1500 } };
            // PageModel carries the total count, the rows in list, and column totals in data.
            PageModel page = YudingBLL.YudingPage(Db, 1, 10, where, "order by yuding_id", "", "S1500");
            Assert.Equal(2, page.count);
            Assert.Equal(new object[] { id1, id2 }, ((List<Dictionary<string, object>>)page.list).Select(r => (object)Convert.ToInt32(r["yuding_id"])));
            // The totals come back as strings: 8 guests on each order gives "16".
            Assert.Equal("16", ((Dictionary<string, object>)page.data)["yuding_renshu"]);

            // 改桌: A02 已被预订; 同日同时段一桌换一桌则两单对调
            var move = new Dictionary<string, object> { { "yuding_id", id1 }, { "yuding_areas", a2.ToString() } };
            // Without yuding_date and yuding_shiduan in the update, moving to A02 is refused
            // because id2 holds it.
            Assert.Equal(Date + "晚餐 桌台【A02】已被预订", YudingBLL.YudingUpdate(Db, move, "", "1", "2", "S1500").msg);
            // With both keys supplied, and with each of the two orders holding one table on the
            // same day and shiduan, the test expects the update to swap their tables rather than
            // refuse.
            move = new Dictionary<string, object> { { "yuding_id", id1 }, { "yuding_areas", a2.ToString() }, { "yuding_date", Date }, { "yuding_shiduan", "晚餐" } };
            Assert.Equal("操作成功", YudingBLL.YudingUpdate(Db, move, "", "1", "2", "S1500").msg);
            Assert.Equal("A02", Row("select yuding_areastr from db_yuding where yuding_id=@p0", id1)["yuding_areastr"]);
            // The displaced order id2 gets A01 in both yuding_areastr and yuding_area, plus a type
            // 4 log whose text starts with 对调.
            Assert.Equal(new object[] { "A01", a1, "对调 桌台由(A02)更改为(A01)" }, new[] { Row("select yuding_areastr from db_yuding where yuding_id=@p0", id2)["yuding_areastr"],
                Convert.ToInt32(Row("select yuding_area from db_yuding where yuding_id=@p0", id2)["yuding_area"]), Row("select ydrizi_memo from db_ydrizi where ydrizi_yuding=@p0 and ydrizi_type=4", id2)["ydrizi_memo"] });
            // The moved order gets its own type 4 log without that prefix.
            Assert.Equal("桌台由(A01)更改为(A02)", Row("select ydrizi_memo from db_ydrizi where ydrizi_yuding=@p0 and ydrizi_type=4", id1)["ydrizi_memo"]);

            // 撤单空出 A01, 新单可订
            Assert.Equal("操作成功", YudingBLL.YudingUpdate(Db, new Dictionary<string, object> { { "yuding_id", id2 }, { "yuding_statu", -1 } }, "", "1", "2", "S1500").msg);
            // Setting id2 to statu -1 released A01, so a new order on A01 is accepted.
            int id3 = Convert.ToInt32(YudingBLL.YudingInsert(Db, Yuding(1500, login, a1.ToString(), "王五"), "1", "0", "S1500").attr);

            // 批量改消费金额
            var list = new List<Dictionary<string, object>> { new Dictionary<string, object> { { "yuding_id", id1 }, { "yuding_money", 800 } }, new Dictionary<string, object> { { "yuding_id", id3 }, { "yuding_money", 300 } } };
            // YudingUpdates takes a list of partial dictionaries, each keyed by yuding_id, and
            // changes only the columns given.
            Assert.Equal("操作成功", YudingBLL.YudingUpdates(Db, list, "S1500").msg);
            // 800 + 300 = 1100. The money total is returned as a string with two decimals.
            Assert.Equal("1100.00", ((Dictionary<string, object>)YudingBLL.YudingPage(Db, 1, 10, where, "", "", "S1500").data)["yuding_money"]);

            // 删除: delete2 只作标记 (列表不再有), delete 连同其日志删去
            Assert.Equal("操作成功", YudingBLL.YudingDelete2(Db, id3.ToString(), "S1500").msg);
            // YudingDelete and YudingDelete2 both take the id as a string.
            Assert.Equal("操作成功", YudingBLL.YudingDelete(Db, id2.ToString(), "S1500").msg);
            // After the soft delete of id3 and the hard delete of id2, the store's list holds only
            // id1.
            var rows = (List<Dictionary<string, object>>)YudingBLL.YudingSelect(Db, where, "order by yuding_id", "", "S1500").list;
            Assert.Equal(id1, Convert.ToInt32(Assert.Single(rows)["yuding_id"]));
            // The soft delete keeps the row and only sets yuding_del to 1.
            Assert.Equal(1, Convert.ToInt32(Row("select yuding_del from db_yuding where yuding_id=@p0", id3)["yuding_del"]));
            // The hard delete removes the order row and, in the next check, its ydrizi logs.
            Assert.Equal(0, Convert.ToInt32(Dbn.ExecuteScalar("select count(*) from db_yuding where yuding_id=@p0", DBHelper.CreateParameter("p0", id2))));
            Assert.Equal(0, Convert.ToInt32(Dbn.ExecuteScalar("select count(*) from db_ydrizi where ydrizi_yuding=@p0", DBHelper.CreateParameter("p0", id2))));
            // The operation log names A01, the table id2 held after the swap. Only the start of
            // the memo is checked.
            Assert.StartsWith("删除预订 A01 " + Date + " 晚餐 李四", Row("select rizi_memo from db_rizi where rizi_store=1500 and rizi_class=N'预订'")["rizi_memo"].ToString());
        }

        /// <summary>
        /// Covers area locks over a date range and several shiduans, and the llock table lock that
        /// one session holds against another.
        /// </summary>
        [Fact]
        public void AreaLock_InsertDaysAndShiduans_PageSelectOneDelete_LLockHeldByOtherOrReservedRefused()
        {
            // The two tables B01 and B02 are created right after the store.
            int login = Store(1501);
            int a1 = Area(1501, "B01", 6), a2 = Area(1501, "B02", 6);
            // 两桌两天午餐、晚餐: 8 条; 再锁一次不重复
            var info = new Dictionary<string, object> { { "arealock_company", 1501 }, { "arealock_store", 1501 }, { "arealock_areas", a1 + "," + a2 }, { "arealock_date", Date },
                { "arealock_date2", "2030-05-02" }, { "arealock_shiduan1", "午餐" }, { "arealock_shiduan2", "" }, { "arealock_shiduan4", "晚餐" }, { "arealock_shiduan3", "" },
                { "arealock_shiduan5", "" }, { "arealock_memo", "包场" }, { "arealock_login", login }, { "arealock_duixian1", "1" }, { "arealock_duixian2", "0" } };
            // The insert expands to tables × days × non-empty shiduan fields: 2 × 2 × 2 = 8 rows.
            // Only shiduan1 and shiduan4 are set here.
            Assert.Equal("操作成功", YudingBLL.AreaLockInsert(Db, info, "S1501").msg);
            // Repeating the identical insert still succeeds, and the count of 8 below shows it
            // added no duplicates.
            Assert.Equal("操作成功", YudingBLL.AreaLockInsert(Db, info, "S1501").msg);
            var where = new Dictionary<string, object> { { "arealock_store", 1501 } };
            // With a page size of 5, page 1 holds 5 rows and page 2 the remaining 3.
            PageModel page = YudingBLL.AreaLockPage(Db, 1, 5, where, "order by arealock_id", "", "S1501");
            Assert.Equal(8, page.count);
            Assert.Equal(5, ((List<Dictionary<string, object>>)page.list).Count);
            Assert.Equal(3, ((List<Dictionary<string, object>>)YudingBLL.AreaLockPage(Db, 2, 5, where, "order by arealock_id", "", "S1501").list).Count);
            // The log memo joins the area names, the date range and the shiduans, and ends with
            // the suffix this test expects from the duixian fields as given.
            Assert.Equal("锁台 B01,B02 " + Date + "到2030-05-02 午餐,晚餐 APP端", Row("select rizi_memo from db_rizi where rizi_store=1501 and rizi_class=N'锁台'")["rizi_memo"]);
            where["arealock_area"] = a2;
            where["arealock_shiduan"] = "晚餐";
            // Filtering on B02 and dinner leaves one row per day, ordered by date.
            var rows = (List<Dictionary<string, object>>)YudingBLL.AreaLockSelect(Db, where, "order by arealock_date", "S1501").list;
            Assert.Equal(new[] { "B02", "B02" }, rows.Select(r => r["area_name"]));
            Assert.Equal(new[] { DateTime.Parse(Date), DateTime.Parse("2030-05-02") }, rows.Select(r => Convert.ToDateTime(r["arealock_date"])));
            // AreaLockOne returns the stored memo and the locking login.
            var one = (Dictionary<string, object>)YudingBLL.AreaLockOne(Db, Convert.ToInt32(rows[0]["arealock_id"]), "S1501").data;
            Assert.Equal(new object[] { "包场", login }, new[] { one["arealock_memo"], Convert.ToInt32(one["arealock_login"]) });
            // 取消 B01 的锁台: 余 B02 的 4 条
            info["arealock_areas"] = a1.ToString();
            // AreaLockDelete takes the same dictionary shape as the insert. With areas narrowed to
            // B01, it removes B01's 4 rows over the same range and shiduans.
            Assert.Equal("操作成功", YudingBLL.AreaLockDelete(Db, info, "S1501").msg);
            Assert.Equal(4, YudingBLL.AreaLockPage(Db, 1, 10, new Dictionary<string, object> { { "arealock_store", 1501 } }, "", "", "S1501").count);

            // 桌台锁: 甲锁住, 乙不能动; 甲放开后, 手机开台遇已预订的桌台也不能锁
            Login(1501, "S1501b", "销售乙");
            var areas = new List<string> { a1.ToString() };
            // The list holds area ids, the dangwei and the three following strings are left empty,
            // and "1" asks to lock. The final int is 0 here and 1 for the phone check below.
            Assert.Equal("操作成功", YudingBLL.LLockLock(Db, "1501", "1501", areas, Date, "晚餐", "", "", "", "1", "S1501", 0).msg);
            // While the first session holds the lock, another session gets code 99, and data names
            // the holder.
            ReturnModel held = YudingBLL.LLockLock(Db, "1501", "1501", areas, Date, "晚餐", "", "", "", "1", "S1501b", 0);
            Assert.Equal(new object[] { 99, "桌台占用中，不能操作", "销售甲" }, new object[] { held.code, held.msg, ((Dictionary<string, object>)held.data)["login_name"] });
            // Passing "0" from the holding session releases the lock.
            Assert.Equal("操作成功", YudingBLL.LLockLock(Db, "1501", "1501", areas, Date, "晚餐", "", "", "", "0", "S1501", 0).msg);
            // The reservation on B02 is made with an empty session.
            int yd = Convert.ToInt32(YudingBLL.YudingInsert(Db, Yuding(1501, login, a2.ToString(), "赵六"), "1", "0", "").attr);
            areas.Add(a2.ToString());
            // Unlocking B02, which had no lock, still succeeds. The final listing shows this
            // leaves an llock row for B02 with llock_lock 0 credited to the second employee.
            Assert.Equal("操作成功", YudingBLL.LLockLock(Db, "1501", "1501", new List<string> { a2.ToString() }, Date, "晚餐", "", "", "", "0", "S1501b", 0).msg);
            // With the last argument 1, locking a list that includes a reserved table returns code
            // 98, and data carries that reservation's id and booker.
            ReturnModel booked = YudingBLL.LLockLock(Db, "1501", "1501", areas, Date, "晚餐", "", "", "", "1", "S1501b", 1);
            Assert.Equal(new object[] { 98, "桌台已预订，不能操作", yd, "销售甲" }, new object[] { booked.code, booked.msg,
                Convert.ToInt32(((Dictionary<string, object>)booked.data)["yuding_id"]), ((Dictionary<string, object>)booked.data)["login_name1"] });
            var locks = (List<Dictionary<string, object>>)YudingBLL.LLockSelect(Db, new Dictionary<string, object> { { "llock_store", 1501 }, { "llock_dangwei", "" } }, "order by llock_area", "S1501").list;
            // Both rows still show llock_lock 0 after the refusal, so the refused call locked
            // neither table, including B01. Rows are ordered by area id, and B01 still credits the
            // employee who last released it.
            Assert.Equal(new object[] { a1, 0, "销售甲", a2, 0, "销售乙" }, locks.SelectMany(r => new[] { Convert.ToInt32(r["llock_area"]), Convert.ToInt32(r["llock_lock"]), r["login_name"] }));
        }

        /// <summary>
        /// Covers call records linked to a reservation, the distinct-number listing, and follow-ups
        /// that update counters on the reservation and on a message.
        /// </summary>
        [Fact]
        public void Call_PageSelectOneUpdateDelete_ReservationLinksCall_Genjin_CountsOnReservation()
        {
            int login = Store(1502);
            int a1 = Area(1502, "C01", 6);
            // The member's code equals the caller number used below, which lets calls join to the
            // member.
            int member = Convert.ToInt32(Dbn.ExecuteScalar("insert into db_member(member_company,member_store,member_code,member_name,member_sex) output inserted.member_id values(1502,1502,'13700137000',N'钱七',N'女士')"));
            // call_member is set only for the member's number; any other number gets 0.
            // call_adddate is the current time.
            Func<string, string, int> call = (tel, line) => Convert.ToInt32(Dbn.ExecuteScalar("insert into db_call(call_company,call_store,call_member,call_tel,call_line,call_adddate) output inserted.call_id values(1502,1502,@m,@tel,@line,@d)",
                DBHelper.CreateParameter("m", tel == "13700137000" ? member : 0), DBHelper.CreateParameter("tel", tel), DBHelper.CreateParameter("line", line), DBHelper.CreateParameter("d", DbType.DateTime, DateTime.Now)));
            // c1 and c2 come from the member's number on two lines, and c3 comes from another
            // number.
            int c1 = call("13700137000", "1"), c2 = call("13700137000", "2"), c3 = call("13600136000", "1");

            // 由来电下的预订记到来电上
            var yuding = Yuding(1502, login, a1.ToString(), "钱七");
            yuding["yuding_member"] = member;
            // Passing c2 as the call id makes the insert record the new reservation in that call's
            // call_yuding.
            int yd = Convert.ToInt32(YudingBLL.YudingInsert(Db, yuding, "1", c2.ToString(), "S1502").attr);
            var where = new Dictionary<string, object> { { "call_store", 1502 } };
            PageModel page = YudingBLL.CallPage(Db, 1, 10, where, "order by call_id", "S1502");
            Assert.Equal(new object[] { c1, c2, c3 }, ((List<Dictionary<string, object>>)page.list).Select(r => (object)Convert.ToInt32(r["call_id"])));
            // The second row in id order is c2, which carries the member name through the join and
            // the reservation id.
            Assert.Equal(new object[] { "钱七", yd }, new[] { ((List<Dictionary<string, object>>)page.list)[1]["member_name"], Convert.ToInt32(((List<Dictionary<string, object>>)page.list)[1]["call_yuding"]) });
            where["call_yuding"] = "0";
            // A call_yuding filter of "0" leaves the two calls with no reservation, c1 and c3.
            Assert.Equal(2, YudingBLL.CallPage(Db, 1, 10, where, "", "S1502").count);
            // 同号只取一条 (有预订的那条)
            where = new Dictionary<string, object> { { "call_store", 1502 }, { "distinct", "1" } };
            // c1 and c2 share a number, and the distinct listing keeps c2, the one with a
            // reservation. c3 stands alone.
            var rows = (List<Dictionary<string, object>>)YudingBLL.CallSelect(Db, where, "order by call_id", "S1502").list;
            Assert.Equal(new object[] { c2, c3 }, rows.Select(r => (object)Convert.ToInt32(r["call_id"])));

            // CallUpdate changes only the columns given, here the status and the memo.
            Assert.Equal("操作成功", YudingBLL.CallUpdate(Db, new Dictionary<string, object> { { "call_id", c3 }, { "call_statu", 1 }, { "call_memo", "已回电" } }, "S1502").msg);
            var one = (Dictionary<string, object>)YudingBLL.CallOne(Db, c3).data;
            Assert.Equal(new object[] { 1, "已回电" }, new[] { Convert.ToInt32(one["call_statu"]), one["call_memo"] });
            // CallDelete takes an int id and writes a 来电记录 log naming the deleted call's number.
            Assert.Equal("操作成功", YudingBLL.CallDelete(Db, c1, "S1502").msg);
            Assert.Equal(2, YudingBLL.CallPage(Db, 1, 10, new Dictionary<string, object> { { "call_store", 1502 } }, "", "S1502").count);
            Assert.Equal("删除来电记录 13700137000", Row("select rizi_memo from db_rizi where rizi_store=1502 and rizi_class=N'来电记录'")["rizi_memo"]);

            // 跟进: 预订上计数; 对消息的跟进使消息可看
            int msg = Convert.ToInt32(Dbn.ExecuteScalar("insert into db_msg(msg_company,msg_store,msg_member,msg_content,msg_canlook) output inserted.msg_id values(1502,1502,@m,N'生日提醒',0)", DBHelper.CreateParameter("m", member)));
            var g1 = new Dictionary<string, object> { { "genjin_company", 1502 }, { "genjin_store", 1502 }, { "genjin_login", login }, { "genjin_member", member }, { "genjin_yuding", yd }, { "genjin_memo", "确认菜单" } };
            // A follow-up on a reservation returns attr "-1", and one on a message returns "1", as
            // the next insert shows.
            ReturnModel gr = YudingBLL.GenjinInsert(Db, g1, "S1502");
            Assert.Equal(new[] { "操作成功", "-1" }, new[] { gr.msg, gr.attr });
            var g2 = new Dictionary<string, object> { { "genjin_company", 1502 }, { "genjin_store", 1502 }, { "genjin_login", login }, { "genjin_member", member }, { "genjin_msg", msg }, { "genjin_memo", "已祝福" } };
            Assert.Equal("1", YudingBLL.GenjinInsert(Db, g2, "S1502").attr);
            // The message follow-up sets msg_canlook to 1, and the reservation follow-up raised
            // yuding_genjinnum to 1.
            Assert.Equal(1, Convert.ToInt32(Row("select msg_canlook from db_msg where msg_id=@p0", msg)["msg_canlook"]));
            Assert.Equal(1, Convert.ToInt32(Row("select yuding_genjinnum from db_yuding where yuding_id=@p0", yd)["yuding_genjinnum"]));
            var gw = new Dictionary<string, object> { { "genjin_store", 1502 } };
            var gpage = (List<Dictionary<string, object>>)YudingBLL.GenjinPage(Db, 1, 10, gw, "order by genjin_id", "S1502").list;
            Assert.Equal(new[] { "确认菜单", "已祝福" }, gpage.Select(r => r["genjin_memo"]));
            // The reservation follow-up has no message, so msg_content comes back as DBNull and is
            // mapped to "" for the comparison.
            Assert.Equal(new object[] { "", "生日提醒" }, gpage.Select(r => r["msg_content"] is DBNull ? "" : r["msg_content"]));
            // The type filter "2" returns only the reservation follow-up, which is the one whose
            // deletion later drops yuding_genjinnum back to 0.
            gw["genjin_type"] = "2";
            int gid = Convert.ToInt32(Assert.Single((List<Dictionary<string, object>>)YudingBLL.GenjinSelect(Db, gw, "order by genjin_id", "S1502").list)["genjin_id"]);
            Assert.Equal("操作成功", YudingBLL.GenjinUpdate(Db, new Dictionary<string, object> { { "genjin_id", gid }, { "genjin_memo", "菜单已定" } }, "S1502").msg);
            Assert.Equal("菜单已定", ((Dictionary<string, object>)YudingBLL.GenjinOne(Db, gid).data)["genjin_memo"]);
            // Deleting that follow-up decrements the reservation's counter from 1 to 0 and leaves
            // one follow-up in the store.
            Assert.Equal("操作成功", YudingBLL.GenjinDelete(Db, gid, "S1502").msg);
            Assert.Equal(0, Convert.ToInt32(Row("select yuding_genjinnum from db_yuding where yuding_id=@p0", yd)["yuding_genjinnum"]));
            Assert.Equal(1, YudingBLL.GenjinPage(Db, 1, 10, new Dictionary<string, object> { { "genjin_store", 1502 } }, "", "S1502").count);
        }

        /// <summary>
        /// Covers dangwei rows over a date range, the name clash on update, and how a reservation's
        /// arrival time selects its dangwei.
        /// </summary>
        [Fact]
        public void Dangwei_InsertDays_PageSelectOneUpdateDelete_ReservationFallsInItsDangwei()
        {
            int login = Store(1503);
            int a1 = Area(1503, "D01", 6);
            var info = new Dictionary<string, object> { { "dangwei_company", 1503 }, { "dangwei_store", 1503 }, { "dangwei_date", Date }, { "dangwei_date2", "2030-05-03" },
                { "dangwei_shiduan", "晚餐" }, { "dangwei_name", "第一轮" }, { "dangwei_starttime", "17:00" }, { "dangwei_endtime", "19:00" } };
            // From Date to 2030-05-03 makes one row per day, 3 rows. Repeating the insert adds
            // none, and the single-day second dangwei brings the total to 4.
            Assert.Equal("操作成功", YudingBLL.DangweiInsert(Db, info, "S1503").msg);
            Assert.Equal("操作成功", YudingBLL.DangweiInsert(Db, info, "S1503").msg);
            info = new Dictionary<string, object> { { "dangwei_company", 1503 }, { "dangwei_store", 1503 }, { "dangwei_date", Date }, { "dangwei_date2", Date },
                { "dangwei_shiduan", "晚餐" }, { "dangwei_name", "第二轮" }, { "dangwei_starttime", "19:00" }, { "dangwei_endtime", "21:00" } };
            Assert.Equal("操作成功", YudingBLL.DangweiInsert(Db, info, "S1503").msg);
            Assert.Equal(4, YudingBLL.DangweiPage(Db, 1, 10, new Dictionary<string, object> { { "dangwei_store", 1503 } }, "", "S1503").count);
            var where = new Dictionary<string, object> { { "dangwei_store", 1503 }, { "dangwei_date", Date }, { "dangwei_shiduan", "晚餐" } };
            // Filtered to one day and shiduan and ordered by start time, the two dangwei come back
            // in serving order.
            var rows = (List<Dictionary<string, object>>)YudingBLL.DangweiSelect(Db, where, "order by dangwei_starttime", "S1503").list;
            Assert.Equal(new[] { "第一轮", "第二轮" }, rows.Select(r => r["dangwei_name"]));
            int dw2 = Convert.ToInt32(rows[1]["dangwei_id"]);
            Assert.Equal("19:00", ((Dictionary<string, object>)YudingBLL.DangweiOne(Db, dw2).data)["dangwei_starttime"]);
            var upd = new Dictionary<string, object> { { "dangwei_id", dw2 }, { "dangwei_store", 1503 }, { "dangwei_date", Date }, { "dangwei_shiduan", "晚餐" }, { "dangwei_name", "第一轮" } };
            // Renaming dw2 to a name already used on the same date and shiduan is refused.
            Assert.Equal("档位重复", YudingBLL.DangweiUpdate(Db, upd, "S1503").msg);
            upd["dangwei_name"] = "第二轮";
            upd["dangwei_endtime"] = "22:00";
            // Keeping its own name, dw2 may change its end time, here extending it to 22:00.
            Assert.Equal("操作成功", YudingBLL.DangweiUpdate(Db, upd, "S1503").msg);

            // 预订落在到达时间所在的档位; 同桌不同档位可再订, 同档位不行
            ReturnModel r1 = YudingBLL.YudingInsert(Db, Yuding(1503, login, a1.ToString(), "孙一"), "1", "0", "S1503");
            // The 18:00 order lands in 17:00–19:00 and the 19:30 order in 19:00–22:00. Different
            // dangwei on the same table do not clash, and yuding_dangwei stores the dangwei name.
            var late = Yuding(1503, login, a1.ToString(), "孙二");
            late["yuding_ddtime"] = "19:30";
            late["yuding_date2"] = Date + " 19:30";
            ReturnModel r2 = YudingBLL.YudingInsert(Db, late, "1", "0", "S1503");
            Assert.Equal(new[] { "第一轮", "第二轮" }, new[] { r1, r2 }.Select(r => Row("select yuding_dangwei from db_yuding where yuding_id=@p0", r.attr)["yuding_dangwei"]));
            var again = Yuding(1503, login, a1.ToString(), "孙三");
            again["yuding_ddtime"] = "18:30";
            again["yuding_date2"] = Date + " 18:30";
            // 18:30 falls in the first dangwei, which r1 already holds, so the refusal message
            // carries the dangwei name after the shiduan.
            Assert.Equal(Date + "晚餐第一轮 桌台【D01】已被预订", YudingBLL.YudingInsert(Db, again, "1", "0", "S1503").msg);

            Assert.Equal("操作成功", YudingBLL.DangweiDelete(Db, dw2, "S1503").msg);
            // The startdate filter "2030-05-02" returns the first dangwei's rows for 05-02 and
            // 05-03. DangweiDeletes takes their ids as a list, which leaves only the row on Date.
            var ids = ((List<Dictionary<string, object>>)YudingBLL.DangweiSelect(Db, new Dictionary<string, object> { { "dangwei_store", 1503 }, { "startdate", "2030-05-02" } }, "order by dangwei_date", "S1503").list)
                .Select(r => r["dangwei_id"]).ToList();
            Assert.Equal(2, ids.Count);
            Assert.Equal("操作成功", YudingBLL.DangweiDeletes(Db, ids, "S1503").msg);
            Assert.Equal(Date, Convert.ToDateTime(Assert.Single((List<Dictionary<string, object>>)YudingBLL.DangweiPage(Db, 1, 10, new Dictionary<string, object> { { "dangwei_store", 1503 } }, "", "S1503").list)["dangwei_date"]).ToString("yyyy-MM-dd"));
        }

        /// <summary>
        /// Covers reservation logs and their read flag, fraud-check (shuadan) records created on
        /// insert, and the activity-change records read back with joins.
        /// </summary>
        [Fact]
        public void Ydrizi_Shuadan_Hyddes_InsertPageSelectOneUpdateLookDelete_CallTodayMarksReservation()
        {
            int login = Store(1504);
            int a1 = Area(1504, "E01", 6);
            // 刷单检查: 门店开启 "当天来电", 接单人为销售 (class 2), 会员当天来过电
            Dbn.ExecuteNonQuery("update db_store set store_shuadan=1 where store_id=1504;update db_login set login_class=2 where login_id=@l", DBHelper.CreateParameter("l", login));
            int member = Convert.ToInt32(Dbn.ExecuteScalar("insert into db_member(member_company,member_store,member_code,member_name,member_sex) output inserted.member_id values(1504,1504,'13500135000',N'周八',N'先生')"));
            Dbn.ExecuteNonQuery("insert into db_call(call_company,call_store,call_member,call_tel,call_adddate,call_statu) values(1504,1504,@m,'13500135000',@d,0)",
                DBHelper.CreateParameter("m", member), DBHelper.CreateParameter("d", DbType.DateTime, DateTime.Now));
            var yuding = Yuding(1504, login, a1.ToString(), "周八");
            yuding["yuding_member"] = member;
            // This insert writes both the type 1 "new order" log and the automatic shuadan row
            // checked later.
            int yd = Convert.ToInt32(YudingBLL.YudingInsert(Db, yuding, "1", "0", "S1504").attr);

            // 预订日志: 新增订单 (type 1) 之外再记一条
            var rz = new Dictionary<string, object> { { "ydrizi_company", 1504 }, { "ydrizi_store", 1504 }, { "ydrizi_login", login }, { "ydrizi_memo", "客户要求靠窗" }, { "ydrizi_islook", 0 }, { "ydrizi_yuding", yd }, { "ydrizi_duixian", 2 } };
            // A manual log is added, so the store now holds two ydrizi rows.
            Assert.Equal("操作成功", YudingBLL.YdriziInsert(Db, rz, "S1504").msg);
            PageModel page = YudingBLL.YdriziPage(Db, 1, 10, new Dictionary<string, object> { { "ydrizi_store", 1504 } }, "order by ydrizi_id", "S1504");
            var list = (List<Dictionary<string, object>>)page.list;
            Assert.Equal(new[] { "新增订单 桌台(E01) 内部代订人(销售甲)", "客户要求靠窗" }, list.Select(r => r["ydrizi_memo"]));
            Assert.Equal(new object[] { "周八", "E01", "销售甲" }, new[] { list[1]["yuding_username"], list[1]["yuding_areastr"], list[1]["login_name"] });
            // The test expects the "no99" type filter, combined with a keyword search on
            // ydrizi_memo, to return just the manual entry.
            var no99 = new Dictionary<string, object> { { "ydrizi_store", 1504 }, { "ydrizi_type", "no99" }, { "keyfield", "ydrizi_memo" }, { "keyword", "靠窗" } };
            int rid = Convert.ToInt32(Assert.Single((List<Dictionary<string, object>>)YudingBLL.YdriziSelect(Db, no99, "order by ydrizi_id desc", "S1504").list)["ydrizi_id"]);
            Assert.Equal("操作成功", YudingBLL.YdriziUpdate(Db, new Dictionary<string, object> { { "ydrizi_id", rid }, { "ydrizi_memo", "客户要求靠窗位" } }, "S1504").msg);
            Assert.Equal("客户要求靠窗位", ((Dictionary<string, object>)YudingBLL.YdriziOne(Db, rid).data)["ydrizi_memo"]);
            // The first call marks the unread logs as read and answers 操作成功.
            Assert.Equal("操作成功", YudingBLL.YdriziLook(Db, "1504", "", "S1504").msg);
            Assert.Equal("", YudingBLL.YdriziLook(Db, "1504", "", "S1504").msg); // 已无未读, 不答 "操作成功"
            // Both logs now have ydrizi_islook 1, including the manual one inserted with 0.
            Assert.Equal(2, YudingBLL.YdriziPage(Db, 1, 10, new Dictionary<string, object> { { "ydrizi_store", 1504 }, { "ydrizi_islook", 1 } }, "", "S1504").count);
            // Deleting the manual log leaves the one written by the insert.
            Assert.Equal("操作成功", YudingBLL.YdriziDelete(Db, rid, "S1504").msg);
            Assert.Equal(1, YudingBLL.YdriziPage(Db, 1, 10, new Dictionary<string, object> { { "ydrizi_store", 1504 } }, "", "S1504").count);

            // 刷单记录: 预订时记下的一条, 再加一条
            var sd = new Dictionary<string, object> { { "shuadan_company", 1504 }, { "shuadan_store", 1504 }, { "shuadan_yuding", yd }, { "shuadan_type", 3 }, { "shuadan_memo", "内部代订人更改" } };
            // A type 3 record is added beside the automatic type 1 record.
            Assert.Equal("操作成功", YudingBLL.ShuadanInsert(Db, sd, "S1504").msg);
            var sw = new Dictionary<string, object> { { "shuadan_store", 1504 }, { "count", "1" }, { "shuadan_islook", 0 } };
            // With "count" set, the page's data holds look counters as well as the rows.
            PageModel spage = YudingBLL.ShuadanPage(Db, 1, 10, sw, "order by shuadan_id", "S1504");
            var slist = (List<Dictionary<string, object>>)spage.list;
            // The automatic record's memo names the booker, and the added one keeps its own memo.
            Assert.Equal(new object[] { 1, "销售甲创建此订单，客户当天曾致电预订台", 3, "内部代订人更改" }, slist.SelectMany(r => new[] { Convert.ToInt32(r["shuadan_type"]), r["shuadan_memo"] }));
            Assert.Equal(new object[] { "周八", "销售甲" }, new[] { slist[0]["yuding_username"], slist[0]["login_name"] });
            int sid = Convert.ToInt32(slist[1]["shuadan_id"]);
            // ShuadanLook marks by the id string in its third argument; its second argument is
            // left empty.
            Assert.Equal("操作成功", YudingBLL.ShuadanLook(Db, "", sid.ToString(), "S1504").msg);
            var count = (Dictionary<string, object>)YudingBLL.ShuadanPage(Db, 1, 10, sw, "", "S1504").data;
            // After marking one record, the counters come back as 2, 1 and 1 for numbe, numbe1 and
            // numbe0.
            Assert.Equal(new[] { 2, 1, 1 }, new[] { "numbe", "numbe1", "numbe0" }.Select(k => Convert.ToInt32(count[k])));
            Assert.Equal("操作成功", YudingBLL.ShuadanUpdate(Db, new Dictionary<string, object> { { "shuadan_id", sid }, { "shuadan_memo", "已核实" } }, "S1504").msg);
            Assert.Equal("已核实", ((Dictionary<string, object>)YudingBLL.ShuadanOne(Db, sid).data)["shuadan_memo"]);
            sw = new Dictionary<string, object> { { "shuadan_store", 1504 }, { "shuadan_type", 3 } };
            // The type 3 filter returns only the added record.
            Assert.Equal(sid, Convert.ToInt32(Assert.Single((List<Dictionary<string, object>>)YudingBLL.ShuadanSelect(Db, sw, "order by shuadan_id", "S1504").list)["shuadan_id"]));
            Assert.Equal("操作成功", YudingBLL.ShuadanDelete(Db, sid, "S1504").msg);
            Assert.Equal(1, YudingBLL.ShuadanPage(Db, 1, 10, new Dictionary<string, object> { { "shuadan_store", 1504 } }, "", "S1504").count);

            // 活跃度变化 (由会员活跃度计算写入): 按门店、活跃度查
            foreach (int h in new[] { 2, 3 })
            {
                Dbn.ExecuteNonQuery("insert into db_hyddes(hyddes_company,hyddes_store,hyddes_member,hyddes_login1,hyddes_yuding,hyddes_huoyuedu,hyddes_huoyueduold,hyddes_adddate) values(1504,1504,@m,@l,@y,@h,1,@d)",
                    DBHelper.CreateParameter("m", member), DBHelper.CreateParameter("l", login), DBHelper.CreateParameter("y", yd), DBHelper.CreateParameter("h", h), DBHelper.CreateParameter("d", DbType.DateTime, DateTime.Now));
            }
            var hw = new Dictionary<string, object> { { "hyddes_store", 1504 } };
            Assert.Equal(2, YudingBLL.HyddesPage(Db, 1, 10, hw, "", "S1504").count);
            hw["hyddes_huoyuedu"] = 3;
            // Filtering on activity 3 returns one row, which joins member, booker, reservation
            // tables and store.
            var hy = Assert.Single((List<Dictionary<string, object>>)YudingBLL.HyddesSelect(Db, hw, "order by hyddes_id", "S1504").list);
            Assert.Equal(new object[] { "周八", "销售甲", "E01", "一号店" }, new[] { hy["member_name"], hy["login_name"], hy["yuding_areastr"], hy["store_name"] });
        }

        /// <summary>
        /// Covers filling the store's SMS templates, sending them on insert and on cancellation,
        /// refusing a malformed number, and building the share text without sending.
        /// </summary>
        [Fact]
        public void YudingSms_TemplateFilled_SentThroughProviderOnInsertAndCancel_WrongTelNotSent_WxText()
        {
            int login = Store(1505);
            // 门店签名与预订、取消模板; 代订人为销售 (class 2) 时另附代订人一行
            Dbn.ExecuteNonQuery("update db_store set store_sign=N'一号店',store_yudingmsg=@m1,store_yudingmsg0=@m0,store_yudingmsg2=@m2 where store_id=1505;update db_login set login_class=2,login_code='13912345678' where login_id=@l",
                DBHelper.CreateParameter("m1", "#某先生/女士#您好，已为您预订#公历日期(带年份)##午餐/晚餐##开餐时间# #区域(桌台)# #人数#人，#门店名称#(#门店地址#)"),
                DBHelper.CreateParameter("m0", "代订人#代订人姓名# #代订人电话#"), DBHelper.CreateParameter("m2", "#姓名##性别#，您#公历日期#的预订已取消"), DBHelper.CreateParameter("l", login));
            // The area category name fills the area placeholder as category(table), giving
            // 二楼(牡丹厅).
            int cate = Convert.ToInt32(Dbn.ExecuteScalar("insert into db_areacate(areacate_company,areacate_store,areacate_name) output inserted.areacate_id values(1505,1505,N'二楼')"));
            int a1 = Area(1505, "牡丹厅", 12);
            Dbn.ExecuteNonQuery("update db_area set area_cate=@c where area_id=@a", DBHelper.CreateParameter("c", cate), DBHelper.CreateParameter("a", a1));
            // The member's code equals the reservation's yuding_usertel.
            int member = Convert.ToInt32(Dbn.ExecuteScalar("insert into db_member(member_company,member_store,member_code,member_name,member_sex) output inserted.member_id values(1505,1505,'13800138000',N'吴九',N'先生')"));
            var yuding = Yuding(1505, login, a1.ToString(), "吴九");
            yuding["yuding_member"] = member;
            // The filled template is the surname plus title, the date with year, the shiduan, the
            // arrival time, area, guest count, store name and address.
            string text = "吴先生您好，已为您预订2030年5月1日晚餐18:00 二楼(牡丹厅) 8人，一号店(某路1号)";

            // The single account the SMS server accepts.
            var accounts = new Dictionary<string, string> { { "YOUR_USERNAME_2", "YOUR_PASSWORD_2" } };
            // The server listens at the configured SmsZthyHost and records each message it
            // receives in Received, with mobile, content and message id. It is disposed when this
            // block ends.
            using (var server = new SmsServer(ConfigurationManager.AppSettings["SmsZthyHost"] + "/", accounts))
            {
                // 调用方选 "发短信" (smsaction 2) 下单: 通知预订人
                int yd = Convert.ToInt32(YudingBLL.YudingInsert(Db, yuding, "2", "0", "S1505").attr);
                // Exactly one message arrives for the insert.
                var m = Assert.Single(server.Received);
                // The sent content is the store sign in 【】, the filled template, a CRLF, and the
                // booker line.
                Assert.Equal(new[] { "13800138000", "【一号店】" + text + "\r\n代订人销售甲 13912345678" }, new[] { m.Mobile, m.Content });
                var sms = Row("select sms_store,sms_tel,sms_statu,sms_bizid,sms_msg from db_sms where sms_store=1505");
                // The db_sms row stores status 1, the server's message id as sms_bizid, and the
                // exact content sent.
                Assert.Equal(new object[] { 1, m.MsgId, m.Content }, new[] { Convert.ToInt32(sms["sms_statu"]), sms["sms_bizid"], sms["sms_msg"] });
                // The balance seeded by Store was 10, and this message is counted as 2.
                Assert.Equal(8, Convert.ToInt32(Row("select store_smsnumbe from db_store where store_id=1505")["store_smsnumbe"])); // 超 70 字, 计 2 条
                Assert.Equal(1, Convert.ToInt32(Row("select yuding_smsnum from db_yuding where yuding_id=@p0", yd)["yuding_smsnum"]));
                // The reservation counts one SMS and gets a type 99 log.
                Assert.Equal("发送短信", Row("select ydrizi_memo from db_ydrizi where ydrizi_yuding=@p0 and ydrizi_type=99", yd)["ydrizi_memo"]);
                var one = (Dictionary<string, object>)YudingBLL.YudingOne(Db, yd, "S1505").data;
                // GetYudingSms returns only the filled template in msg, without the sign or the
                // booker line.
                Assert.Equal(text, YudingBLL.GetYudingSms(Db, "1505", "1505", "", Dbn.ExecuteScalar("select store_yudingmsg from db_store where store_id=1505"), one).msg);

                // 撤单并通知: 取消模板
                Assert.Equal("操作成功", YudingBLL.YudingUpdate(Db, new Dictionary<string, object> { { "yuding_id", yd }, { "yuding_statu", -1 } }, "", "2", "2", "S1505").msg);
                // With the SMS action "2", cancelling sends the cancellation template, filled with
                // name and title and the date with year, as the second received message.
                Assert.Equal("【一号店】吴九先生，您2030年5月1日的预订已取消", server.Received[1].Content);

                // 号码不对: 不发
                one["yuding_usertel"] = "1380013800";
                // A ten-digit number makes SendYudingSms answer 发送失败, and the count of 2 below
                // shows nothing reached the server.
                Assert.Equal("发送失败", YudingBLL.SendYudingSms(Db, one, 1, "S1505").msg);
                Assert.Equal(2, server.Received.Count);

                // 微信分享的预订文字 (不经短信): 同一模板, 分享图取系统网址
                Dbn.ExecuteNonQuery("insert into db_config(config_id,config_website) select 1,'http://kds.example' from (select 1 as x) t where not exists (select 1 from db_config where config_id=1)");
                string site = SqlDao.ConfigDao.ConfigOne(Db, false)["config_website"].ToString();
                ReturnModel wx = YudingBLL.GetYudingSmsWx(Db, yd.ToString(), 1, "S1505");
                // The share text is the template plus the booker line, without the sign. attr is
                // the share image path under the configured site, and the unchanged count shows
                // nothing was sent.
                Assert.Equal(new[] { text + "\r\n代订人销售甲 13912345678", site + "/Images/sharepic.jpg" }, new[] { wx.msg, wx.attr });
                Assert.Equal(2, server.Received.Count);
            }
        }
    }
}
