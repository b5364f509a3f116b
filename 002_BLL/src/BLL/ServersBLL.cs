/*
 * Runs the scheduled back-office jobs for a booking and membership system that may span several
 * databases. Every public Run method first checks that the IP from Utils.GetClientIP appears in
 * the config_lockip text, so only the listed host does the work. It then walks each entry from
 * GestBLL.DataSelect, using a single index 0 when there are none, and sends SQL through
 * DBHelper.DBNList[index] and DALHelp. The jobs share flag columns: RunZero clears active_issend
 * that the refresh jobs set, and RunZero and UpdateYudingMoney2 both use yuding_isokmoney so a
 * booking's money is added to a member only once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Security.Cryptography;
using CyriFen;
using System.Timers;
using System.Threading;
using System.Dynamic;
using SqlDao;
using Sms;

namespace BLL
{
    /// <summary>
    /// 定时任务逻辑类
    /// </summary>
    public class ServersBLL
    {
        /// <summary>
        /// 每日凌晨12点01分01秒启动
        /// </summary>
        public static void RunStart()
        {
            try
            {
            }
            catch (Exception ex)
            {
                // Errors are written to the Temp\Servers\Debug log and never rethrown, so the
                // scheduler that calls this method does not see them.
                Log.WriteSysLog("Temp\\Servers\\Debug", ex.ToString());
            }
        }
        /// <summary>
        /// 记录活跃度日志
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="memberInfo"></param>
        /// <param name="hyddes_yuding"></param>
        /// <param name="hyddes_login1"></param>
        /// <param name="msg_type"></param>
        /// <param name="hyddes_adddate"></param>
        public static void HuoyueduDes(int datas_index, Dictionary<string, object> memberInfo, string hyddes_yuding, string hyddes_login1, int msg_type, string hyddes_adddate = "")
        {
            // Builds one db_hyddes row from a member record. The row stores the member's current
            // and previous activity levels (member_huoyuedu and member_huoyueduold), so callers
            // must update those keys in memberInfo before they call this method.
            Dictionary<string, object> hyddesNewdata = new Dictionary<string, object>();
            hyddesNewdata["hyddes_company"] = memberInfo["member_company"];
            hyddesNewdata["hyddes_store"] = memberInfo["member_store"];
            hyddesNewdata["hyddes_member"] = memberInfo["member_id"];
            hyddesNewdata["hyddes_huoyuedu"] = memberInfo["member_huoyuedu"];
            hyddesNewdata["hyddes_huoyueduold"] = memberInfo["member_huoyueduold"];
            // An empty hyddes_adddate means the row is stamped with the current time.
            // UpdateYudingMoney2 does not call this method, but RunZero passes the booking's
            // yuding_date2 so the log shows when the change took effect.
            hyddesNewdata["hyddes_adddate"] = (hyddes_adddate == "" ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : hyddes_adddate);
            hyddesNewdata["hyddes_yuding"] = hyddes_yuding;
            // The string "0" stands for "no staff given": in that case the member's own
            // member_login is stored instead.
            hyddesNewdata["hyddes_login1"] = (hyddes_login1 == "0" ? memberInfo["member_login"] : hyddes_login1);
            // The log row is inserted before any message is created, so a failure while building
            // the message still leaves the level change recorded.
            DALHelp.Insert(datas_index, hyddesNewdata, "db_hyddes");
            //当前登录人
            if (memberInfo["member_login"].ToString() != "0" && msg_type > 0 && memberInfo["login_store1"] != DBNull.Value)
            {
                // Reached only when the member has a login (not "0"), msg_type is positive and
                // login_store1 is not DBNull. Because && short-circuits, login_store1 and
                // login_company are read only when msg_type is above zero, so callers that pass 0
                // need not set those keys.
                Dictionary<string, object> newMsginfo = new Dictionary<string, object>();
                newMsginfo["msg_company"] = memberInfo["login_company"];
                newMsginfo["msg_store"] = memberInfo["login_store1"];
                newMsginfo["msg_type"] = msg_type;
                newMsginfo["msg_member"] = memberInfo["member_id"];
                newMsginfo["msg_login"] = memberInfo["member_login"];
                // The text is the name, then the sex unless it is "未知", then the class name in 【】
                // when present, then "已沉睡" for msg_type 4 or "已流失" for any other positive type.
                newMsginfo["msg_content"] = memberInfo["member_name"].ToString()
                    + (memberInfo["member_sex"].ToString() == "未知" ? "" : memberInfo["member_sex"].ToString())
                    + (memberInfo["memberclass_name"] == DBNull.Value ? "" : "【" + memberInfo["memberclass_name"].ToString() + "】")
                    + (msg_type == 4 ? "已沉睡" : "已流失"); 
                // LoginBLL.MsgInsert gets an empty string and null for its last two arguments, as
                // it does at every call site in this class.
                LoginBLL.MsgInsert(datas_index, newMsginfo, "", null);
            }
        }

        /// <summary>
        /// 每日0点01分01秒执行
        /// </summary>
        public static void RunZero()
        {
            // Nightly job. Everything below shares one try, so an exception outside the per-store
            // promotion loop ends the run for all remaining data sources, and the error goes to
            // the Debug log.
            try
            {
                // Holds the index of the current database in DBHelper.DBNList, and is set again
                // for each entry of datasList.
                int datas_index = 0;

                Dictionary<string, object> curConfigM = GestBLL.ConfigOne(0, "").data;
                // The check is a substring match on the config_lockip text, so a list of several
                // IPs in one string works. On a host whose IP is not listed the job returns at
                // once without touching any database.
                if (curConfigM["config_lockip"].ToString().Contains(Utils.GetClientIP()) == false)
                {
                    return;
                }
                DateTime cdatetime = DateTime.Now;
                // weekStart is moved back by (day-of-week number - 1) days. For a Wednesday (3)
                // that is AddDays(-2), which gives the Monday. On a Monday it equals today, which
                // is what triggers the weekly counter reset below.
                DateTime weekStart = cdatetime.AddDays(1 - Convert.ToInt32(((int)cdatetime.DayOfWeek).ToString("d"))); //当前周开始时间
                DateTime weekEnd = weekStart.AddDays(6); //当前周结束时间
                // Subtracts (Day - 1) days to reach the first of the month. On the 15th it
                // subtracts 14, and on the 1st it subtracts nothing, which triggers the monthly
                // reset.
                DateTime monthStart = cdatetime.AddDays(1 - cdatetime.Day);
                DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1);

                List<Dictionary<string, object>> datasList = GestBLL.DataSelect().list;
                // With no configured data sources a single default entry with data_index 0 is
                // added, so the loop still processes the primary database.
                if (datasList.Count == 0)
                {
                    Dictionary<string, object> oneData = new Dictionary<string, object>();
                    oneData["data_name"] = "默认";
                    oneData["data_index"] = 0;
                    datasList.Add(oneData);
                }

                foreach (Dictionary<string, object> data in datasList)
                {
                    // data_index is converted to Int16 and used directly as the index into
                    // DBHelper.DBNList, so it must be a valid index into that list.
                    datas_index = Convert.ToInt16(data["data_index"]);

                    // Activities with status below 3 whose end date has passed are set to 3.
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_active set active_statu=3 where active_statu<3 and active_enddate<getdate()");
                    // Clears the daily sent flag on every activity except type 6. RunRefreshBeishu
                    // sets active_issend for types 4 and 5, so they are pushed again each day they
                    // stay active. Type 6, which RunRefresh sends, is never cleared here and so
                    // goes out once.
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_active set active_issend=0 where active_type<>6");
                    // Clears member_srlibao for members whose birthday lies between 15 and 30 days
                    // ahead, exclusive. The inner dateadd moves member_sdate into the reference
                    // year, and datediff gives the days to it. The range -350 to -335 covers a
                    // birthday that has already passed this year but falls 15 to 30 days ahead in
                    // the next year. Members marked '农历' are compared with
                    // ChinaDate.GetSunYearDate(now) instead of today.
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update b set member_srlibao=0 from (select member_sdate,member_srlibao,(case when member_yinyang='农历' then '" + ChinaDate.GetSunYearDate(DateTime.Now).ToString("yyyy-MM-dd") + "' else '" + DateTime.Now.ToString("yyyy-MM-dd") + "' end) as nowdate from db_member) as b where member_srlibao=1 and member_sdate is not null and ((datediff(day,nowdate,dateadd(year, datediff(year,member_sdate,nowdate),member_sdate))>15-365 and datediff(day, nowdate, dateadd(year, datediff(year, member_sdate, nowdate), member_sdate)) < 30 - 365) or(datediff(day, nowdate, dateadd(year, datediff(year, member_sdate, nowdate), member_sdate)) > 15 and datediff(day, nowdate, dateadd(year, datediff(year, member_sdate, nowdate), member_sdate)) < 30))");
                    // Daily counters are always reset. The weekly and monthly counter columns are
                    // added to the same UPDATE only on weekStart and monthStart, so the whole
                    // reset for every member is one statement.
                    string updateM = "update db_member set member_sendpassnumbe=0,member_moneycountday=0,member_moneydaynumbe=0,member_xjfdaynumbe=0,member_moneyfdaynumbe=0,member_pointfdaynumbe=0";
                    updateM += ",member_moneyfcountday=0,member_xjfcountday=0,member_issellcountday=0";
                    // The dates are compared as yyyy-MM-dd strings, which ignores the time of day,
                    // because cdatetime carries the run time.
                    if (cdatetime.ToString("yyyy-MM-dd") == weekStart.ToString("yyyy-MM-dd"))
                    {
                        updateM += ",member_moneyweeknumbe=0,member_xjfweeknumbe=0,member_moneyfweeknumbe=0,member_pointfweeknumbe=0";
                    }
                    if (cdatetime.ToString("yyyy-MM-dd") == monthStart.ToString("yyyy-MM-dd"))
                    {
                        updateM += ",member_moneymonthnumbe=0,member_xjfmonthnumbe=0,member_moneyfmonthnumbe=0,member_pointfmonthnumbe=0";
                    }
                    DBHelper.DBNList[datas_index].ExecuteNonQuery(updateM);
                    // Marks unused coupons (status 0) whose end date is earlier than one day
                    // before now as status 3. OUTPUT returns one row per expired coupon, so a
                    // member with three expired coupons appears three times.
                    DataTable juanstockDt = DBHelper.DBNList[datas_index].ExecuteReader("update db_juanstock set juanstock_statu=3 output inserted.juanstock_member where juanstock_statu=0 and juanstock_enddate<DATEADD(DAY,-1,getdate())");
                    foreach (DataRow drm in juanstockDt.Rows)
                    {
                        Dictionary<string, object> memberInfoM = MemberDao.MemberLoginById(datas_index, drm["juanstock_member"].ToString(), true);
                        if (memberInfoM.Count > 0)
                        {
                            // member_juannumber is decremented once per returned row, which keeps
                            // the member's coupon count equal to the number of coupons still
                            // unused. Members for whom MemberLoginById returns nothing are
                            // skipped.
                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_juannumber=member_juannumber-1 where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, memberInfoM["member_id"]));
                            memberInfoM["member_juannumber"] = Convert.ToDecimal(memberInfoM["member_juannumber"]) - 1;
                        }
                    }

                    // db_llock is emptied completely every night, while db_arealock only loses
                    // rows dated before today, which keeps today's area locks.
                    DBHelper.DBNList[datas_index].ExecuteReader("truncate table db_llock");
                    DBHelper.DBNList[datas_index].ExecuteReader("delete from db_arealock where arealock_date<@startdate", DBHelper.CreateParameter("startdate", DbType.DateTime, cdatetime.ToString("yyyy-MM-dd")));

                    //顾客生日、关怀
                    DateTime torDateStart = cdatetime.AddDays(7);
                    // Reminders are created seven days ahead. torDateInt is the value of
                    // ChinaDate.GetSunYearDate for that day and is used for records marked '农历'.
                    // torDate is the plain calendar date and is used for all others.
                    string torDateInt = ChinaDate.GetSunYearDate(torDateStart).ToString("yyyy-MM-dd");
                    string torDate = torDateStart.ToString("yyyy-MM-dd");
                    DataTable jinianriDt = DBHelper.DBNList[datas_index].ExecuteReader("select jinianri_company,jinianri_store,jinianri_member,member_login,member_name,member_sex,memberclass_name,jinianri_sf,jinianritype_name from db_jinianri with (nolock) left join db_store with (nolock) on store_id=jinianri_store left join db_jinianritype with (nolock) on jinianritype_id=jinianri_type left join db_member with (nolock) on member_id=jinianri_member left join db_memberclass with (nolock) on memberclass_id=member_class where jinianri_sdate=(case when jinianri_yinyang='农历' then '" + torDateInt + "' else '" + torDate + "' end) and member_login>0 and member_isok=1 and member_noactive=0 and store_mokuai & (1 * power(2, 5))=(1 * power(2, 5)) and store_zerodate<@store_zerodate", DBHelper.CreateParameter("store_zerodate", DbType.DateTime, cdatetime.ToString("yyyy-MM-dd")));
                    foreach (DataRow dr in jinianriDt.Rows)
                    {
                        // The query already requires member_login>0. This check skips only rows
                        // whose value still prints as "0".
                        if (dr["member_login"].ToString() != "0")
                        {
                            Dictionary<string, object> newMsginfo = new Dictionary<string, object>();
                            newMsginfo["msg_company"] = dr["jinianri_company"];
                            newMsginfo["msg_store"] = dr["jinianri_store"];
                            newMsginfo["msg_type"] = 6;
                            newMsginfo["msg_login"] = dr["member_login"];
                            newMsginfo["msg_member"] = dr["jinianri_member"];
                            // The text starts with the target date in the form yyyy年MM月dd, then
                            // the name, optional sex and class, jinianri_sf, and the type name in
                            // 【】. Messages use type 6 and go to the member's login.
                            newMsginfo["msg_content"] = torDateStart.ToString("yyyy年MM月dd") + "是 " + dr["member_name"].ToString()
                                + (dr["member_sex"].ToString() == "未知" ? "" : dr["member_sex"].ToString())
                                + (dr["memberclass_name"] == DBNull.Value ? "" : "【" + dr["memberclass_name"].ToString() + "】")
                                + dr["jinianri_sf"].ToString() + "【" + dr["jinianritype_name"].ToString() + "】";
                            LoginBLL.MsgInsert(datas_index, newMsginfo, "", null);
                        }
                    }
                    // Finds members whose birthday, moved into the year of the target date, equals
                    // the target date. For a birthday seven days after today the dateadd yields
                    // exactly nowdate. Lunar members use torDateInt, as for anniversaries. The
                    // store_zerodate filter stops a second run on the same day from resending.
                    DataTable birthdayDt = DBHelper.DBNList[datas_index].ExecuteReader("select b.*,memberclass_name from (select member_id,member_name,member_sex,member_company,member_store,member_class,member_sdate,member_login,(case when member_yinyang='农历' then '" + torDateInt + "' else '" + torDate + "' end) as nowdate from db_member where member_login>0 and member_isok=1 and member_noactive=0 and member_sdate is not null) as b left join db_store on store_id=member_store left join db_memberclass with (nolock) on memberclass_id=member_class where dateadd(year, datediff(year,member_sdate,b.nowdate),member_sdate)=b.nowdate and store_mokuai & (1 * power(2, 5))=(1 * power(2, 5)) and store_zerodate<@store_zerodate", DBHelper.CreateParameter("store_zerodate", DbType.DateTime, cdatetime.ToString("yyyy-MM-dd")));
                    foreach (DataRow dr in birthdayDt.Rows)
                    {
                        if (dr["member_login"].ToString() != "0")
                        {
                            Dictionary<string, object> newMsginfo = new Dictionary<string, object>();
                            newMsginfo["msg_company"] = dr["member_company"];
                            newMsginfo["msg_store"] = dr["member_store"];
                            newMsginfo["msg_type"] = 6;
                            newMsginfo["msg_login"] = dr["member_login"];
                            newMsginfo["msg_member"] = dr["member_id"];
                            newMsginfo["msg_content"] = torDateStart.ToString("yyyy年MM月dd") + "是 " + dr["member_name"].ToString()
                                + (dr["member_sex"].ToString() == "未知" ? "" : dr["member_sex"].ToString())
                                + (dr["memberclass_name"] == DBNull.Value ? "" : "【" + dr["memberclass_name"].ToString() + "】")
                                + "的【生日】";
                            LoginBLL.MsgInsert(datas_index, newMsginfo, "", null);
                        }
                    }

                    // Demotes level-5 members whose days since member_selldate exceed the store's
                    // store_huoyuedu4 to level 4, and stamps member_noselldate. OUTPUT also
                    // returns the store's mokuai and the login's company and store, which
                    // HuoyueduDes needs when it creates a message.
                    DataTable moveMDt = DBHelper.DBNList[datas_index].ExecuteReader("update db_member set member_huoyuedu=4,member_huoyueduold=5,member_noselldate=getdate() output inserted.member_id,db_store.store_mokuai,db_login.login_company,db_login.login_store1 from db_member left join db_store on store_id=member_store left join db_login on login_id=member_login where member_huoyuedu=5 and DATEDIFF(day, member_selldate, getdate())>store_huoyuedu4");
                    foreach (DataRow dr in moveMDt.Rows)
                    {
                        Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, dr["member_id"].ToString(), false);
                        int hyddes_type = 0;
                        // This is the same bit as power(2,5) in the SQL. When the store has it,
                        // the demotion is logged with msg_type 4 so the member's staff receive an
                        // "已沉睡" message. Otherwise only the db_hyddes row is written.
                        if ((Convert.ToInt64(dr["store_mokuai"]) & (1 * 32)) == (1 * 32))
                        {
                            hyddes_type = 4;
                        }
                        // These keys do not come from MemberLoginById. They are copied from the
                        // OUTPUT row so that HuoyueduDes can fill msg_company and msg_store.
                        memberInfo["login_company"] = dr["login_company"];
                        memberInfo["login_store1"] = dr["login_store1"];
                        HuoyueduDes(datas_index, memberInfo, "0", memberInfo["member_login"].ToString(), hyddes_type);
                    }

                    // Runs after the 5→4 step, so a member demoted above can be demoted again to
                    // level 3 in the same run when the gap also exceeds store_huoyuedu3. This step
                    // is logged with msg_type 0, so no message is sent.
                    moveMDt = DBHelper.DBNList[datas_index].ExecuteReader("update db_member set member_huoyuedu=3,member_huoyueduold=4,member_noselldate=getdate() output inserted.member_id from db_member left join db_store on store_id=member_store where member_huoyuedu=4 and DATEDIFF(day, member_selldate, getdate())>store_huoyuedu3");
                    foreach (DataRow dr in moveMDt.Rows)
                    {
                        Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, dr["member_id"].ToString(), false);
                        HuoyueduDes(datas_index, memberInfo, "0", memberInfo["member_login"].ToString(), 0);
                    }

                    // These three lists are loaded once per data source and reused for every
                    // booking below. Classes are ordered by memberclass_money and then
                    // memberclass_numbe, both descending, and the class search walks them in that
                    // order.
                    List<Dictionary<string, object>> memberclassList = DALHelp.Selects(datas_index, "select memberclass_id,memberclass_company,memberclass_money,memberclass_numbe from db_memberclass with (nolock) where memberclass_type=1 order by memberclass_money desc,memberclass_numbe desc");
                    List<Dictionary<string, object>> activeList = DALHelp.Selects(datas_index, "select active_id,active_company from db_active with (nolock) where active_type=10 and active_statu=2 and active_startdate<=getdate() and active_enddate>=getdate()");
                    List<Dictionary<string, object>> ruleList = DALHelp.Selects(datas_index, "select rule_id,rule_sendwx,rule_sendsms,rule_sendauto,rule_memo,rule_memberclass1,rule_memberclass2,rule_active,rule_company from db_rule With (nolock) where rule_memberclass1>0 order by rule_id");

                    //预定单统计
                    List<Dictionary<string, object>> yudingList = DALHelp.Selects(datas_index, "select yuding_id,yuding_store,yuding_login1,yuding_member,yuding_leixintype,yuding_zuoshu,yuding_renshu,yuding_money,yuding_isokmoney,yuding_date2,yuding_adddate from db_yuding with (nolock) where yuding_date>@startdate and yuding_date<@enddate and yuding_statu>2 and yuding_isok=0 and yuding_member>0", DBHelper.CreateParameter("startdate", DbType.DateTime, cdatetime.AddDays(-7).ToString("yyyy-MM-dd")), DBHelper.CreateParameter("enddate", DbType.DateTime, cdatetime.ToString("yyyy-MM-dd")));
                    foreach (Dictionary<string, object> schedule in yudingList)
                    {
                        Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, schedule["yuding_member"].ToString(), true);
                        Dictionary<string, object> storeInfo = StoreDao.StoreByID(datas_index, schedule["yuding_store"].ToString(), true);
                        if (memberInfo.Count > 0)
                        {
                            List<IDbDataParameter> sqlParas = new List<IDbDataParameter>();
                            string memberSql = "";
                            string yudingSql = "";
                            // The member's member_leixintype only rises. A booking with a lower
                            // type leaves it unchanged.
                            if (Convert.ToInt16(memberInfo["member_leixintype"]) < Convert.ToInt16(schedule["yuding_leixintype"]))
                            {
                                memberInfo["member_leixintype"] = schedule["yuding_leixintype"];
                                memberSql += ",member_leixintype=@member_leixintype";
                                sqlParas.Add(DBHelper.CreateParameter("member_leixintype", DbType.Int16, schedule["yuding_leixintype"]));
                            }
                            if (storeInfo.Count > 0)
                            {
                                if (Convert.ToInt16(storeInfo["store_hygsnum"]) == 1)
                                {
                                    memberInfo["member_login"] = schedule["yuding_login1"];
                                    memberSql += ",member_login=@member_login";
                                }
                                else if (Convert.ToInt32(memberInfo["member_loginbefore"]) == Convert.ToInt32(schedule["yuding_login1"]))
                                {
                                    memberInfo["member_login"] = schedule["yuding_login1"];
                                    memberSql += ",member_login=@member_login";

                                }
                            }
                            string selldate = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            // memberInfo is updated in memory so that HuoyueduDes and the class
                            // search below see the state after this booking.
                            memberInfo["member_selldate"] = schedule["yuding_date2"];
                            memberInfo["member_loginbefore"] = schedule["yuding_login1"];
                            memberInfo["member_yudingnumber"] = Convert.ToInt32(memberInfo["member_yudingnumber"]) + 1;
                            // The new level is 2 for a member's first booking of type 1. It is 5
                            // once the member has more than one booking (counting this one) or
                            // when the booking type is above 1. For example, a second booking of
                            // type 1 gives member_yudingnumber 2, which gives level 5.
                            int huoyuedu = 2;
                            if (Convert.ToInt16(memberInfo["member_yudingnumber"]) > 1)
                            {
                                huoyuedu = 5;
                            }
                            if (Convert.ToInt16(schedule["yuding_leixintype"]) > 1)
                            {
                                huoyuedu = 5;
                            }
                            int huoyueduOld = Convert.ToInt16(memberInfo["member_huoyuedu"]);
                            memberInfo["member_huoyuedu"] = huoyuedu;

                            // A change is logged only when the old level was not 5 and differs
                            // from the new one. The log date is the booking's yuding_date2, and
                            // member_noselldate is set to the same value through @member_selldate.
                            if (huoyueduOld != 5 && huoyueduOld != huoyuedu)
                            {
                                memberInfo["member_huoyueduold"] = huoyueduOld;
                                memberInfo["member_noselldate"] = schedule["yuding_date2"];
                                memberSql += ",member_huoyueduold=@member_huoyueduold,member_noselldate=@member_selldate";
                                sqlParas.Add(DBHelper.CreateParameter("member_huoyueduold", DbType.Int16, huoyueduOld));
                                HuoyueduDes(datas_index, memberInfo, schedule["yuding_id"].ToString(), schedule["yuding_login1"].ToString(), 0, Convert.ToDateTime(schedule["yuding_date2"]).ToString("yyyy-MM-dd HH:mm:ss"));
                            }
                            // Money is added only when yuding_isokmoney is still 0, and the same
                            // statement sets it to 1. UpdateYudingMoney2 claims bookings with the
                            // same flag, so whichever runs first adds the money and the other
                            // skips it.
                            if (Convert.ToDecimal(schedule["yuding_money"]) > 0 && Convert.ToInt16(schedule["yuding_isokmoney"]) == 0)
                            {
                                memberInfo["member_yudingmoney"] = Convert.ToDecimal(memberInfo["member_yudingmoney"]) + Convert.ToDecimal(schedule["yuding_money"]);
                                memberSql += ",member_yudingmoney=member_yudingmoney+@member_yudingmoney";
                                yudingSql += ",yuding_isokmoney=1";
                                sqlParas.Add(DBHelper.CreateParameter("member_yudingmoney", DbType.Decimal, schedule["yuding_money"]));
                            }
                            for (int i = 0; i < memberclassList.Count; i++)
                            {
                                if (memberclassList[i]["memberclass_company"].ToString() == memberInfo["member_company"].ToString() && Convert.ToDecimal(memberclassList[i]["memberclass_numbe"]) <= Convert.ToInt32(memberInfo["member_yudingnumber"]) && Convert.ToDecimal(memberclassList[i]["memberclass_money"]) <= Convert.ToInt32(memberInfo["member_yudingmoney"]) && memberInfo["member_class"].ToString() != memberclassList[i]["memberclass_id"].ToString())
                                {
                                    memberInfo["member_class"] = memberclassList[i]["memberclass_id"];
                                    memberSql += ",member_class=@member_class";
                                    sqlParas.Add(DBHelper.CreateParameter("member_class", DbType.Int32, memberclassList[i]["memberclass_id"]));
                                    // Upgrade coupons are issued only when the company has a
                                    // running type-10 activity. ActiveBLL.ActiveSJ2 returns the
                                    // coupon rows in list, which are inserted one at a time, and
                                    // returns the rule it applied in data.
                                    List<Dictionary<string, object>> curactiveList = activeList.FindAll(a => a["active_company"].ToString() == memberInfo["member_company"].ToString());
                                    if (curactiveList.Count > 0)
                                    {
                                        List<Dictionary<string, object>> curruleList = ruleList.FindAll(a => a["rule_company"].ToString() == memberInfo["member_company"].ToString());
                                        ReturnModel rmp10 = ActiveBLL.ActiveSJ2(datas_index, memberInfo["member_id"].ToString(), memberclassList[i]["memberclass_id"].ToString(), 1, memberInfo["member_company"].ToString(), memberInfo["member_store"].ToString(), curactiveList, curruleList);
                                        foreach (Dictionary<string, object> newjuanstock in rmp10.list)
                                        {
                                            OrderBLL.JuanStockInsert(datas_index, newjuanstock);
                                        }
                                        string config_company = memberInfo["member_company"].ToString();
                                        Dictionary<string, object> configInfo = GestDao.CompanyById(datas_index, config_company);
                                        // Notification needs at least one issued coupon and a
                                        // store record, because the WeChat and SMS settings are
                                        // read from storeInfo. The store's own store_sign replaces
                                        // the company's company_sign when it is set.
                                        if (rmp10.list.Count > 0 && storeInfo.Count > 0)
                                        {
                                            string store_idn = storeInfo["store_id"].ToString();
                                            string config_appid2 = storeInfo["store_appid2"].ToString();
                                            string config_secret2 = storeInfo["store_secret2"].ToString();
                                            string store_model5 = storeInfo["store_model5"].ToString();
                                            string store_address = storeInfo["store_address"].ToString();
                                            string store_name = storeInfo["store_name"].ToString();
                                            string store_sign = configInfo["company_sign"].ToString();
                                            if (storeInfo["store_sign"].ToString() != "")
                                            {
                                                store_sign = storeInfo["store_sign"].ToString();
                                            }
                                            string member_id = memberInfo["member_id"].ToString();
                                            string member_code = memberInfo["member_code"].ToString();
                                            string member_openid = memberInfo["member_openid"].ToString();
                                            string member_openid2 = memberInfo["member_openid2"].ToString();
                                            long member_models = Convert.ToInt64(memberInfo["member_models"]);
                                            string rule_memo = ((Dictionary<string, object>)rmp10.data)["rule_memo"].ToString();
                                            // WeChat is used when the rule forces it (rule_sendwx)
                                            // or when it is automatic (rule_sendauto) and the
                                            // member can be reached. The mini-program route
                                            // (sendActive with openid2) is preferred when the
                                            // store has model5, appid2 and secret2. Otherwise
                                            // sendJuanWX is used when member_models bit 32 is set.
                                            if ((Convert.ToInt16(((Dictionary<string, object>)rmp10.data)["rule_sendauto"]) == 1 && ((member_models & (1 * 32)) == (1 * 32) || member_openid2 != "")) || Convert.ToInt16(((Dictionary<string, object>)rmp10.data)["rule_sendwx"]) == 1)
                                            {
                                                if (member_openid2 != "" && store_model5 != "" && config_appid2 != "" && config_secret2 != "")
                                                {
                                                    WXMessageBLL.sendActive(config_company, store_idn, member_openid2, "优惠券领取", ((Dictionary<string, object>)rmp10.data)["keyword1"].ToString(), store_name, store_address, config_appid2, config_secret2, store_model5);
                                                }
                                                else if ((member_models & (1 * 32)) == (1 * 32))
                                                {
                                                    WXMessageBLL.sendJuanWX(config_company, store_idn, member_openid, ((Dictionary<string, object>)rmp10.data)["keyword1"].ToString(), ((Dictionary<string, object>)rmp10.data)["keyword2"].ToString(), store_name);
                                                }
                                            }
                                            // SMS is the fallback in automatic mode for members
                                            // with neither bit 32 nor openid2, or it is forced by
                                            // rule_sendsms. It also requires a positive
                                            // store_smsnumbe, an 11-character member_code starting
                                            // with "1", and a non-empty rule_memo, which is used
                                            // as the text.
                                            if (((Convert.ToInt16(((Dictionary<string, object>)rmp10.data)["rule_sendauto"]) == 1 && (member_models & (1 * 32)) != (1 * 32) && member_openid2 == "") || Convert.ToInt16(((Dictionary<string, object>)rmp10.data)["rule_sendsms"]) == 1) && (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0 && member_code.Length == 11 && member_code.Substring(0, 1) == "1") && rule_memo != "")
                                            {
                                                bool smsResult = Sms.SmsSend.SmsJuanSend(datas_index, config_company, store_idn, member_id, member_code, store_sign, rule_memo, 1);
                                            }
                                        }
                                    }
                                    break;
                                }
                            }
                            sqlParas.Add(DBHelper.CreateParameter("member_login", DbType.Int32, schedule["yuding_login1"]));
                            sqlParas.Add(DBHelper.CreateParameter("member_huoyuedu", DbType.Int16, huoyuedu));
                            sqlParas.Add(DBHelper.CreateParameter("member_id", DbType.Int32, schedule["yuding_member"]));
                            sqlParas.Add(DBHelper.CreateParameter("member_selldate", DbType.DateTime, schedule["yuding_date2"]));
                            // One statement writes the fixed fields and everything collected in
                            // memberSql. member_yudingnumber is incremented in SQL, not from
                            // memberInfo, so the stored count rises by exactly one per settled
                            // booking.
                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_selldate=@member_selldate,member_loginbefore=@member_login,member_yudingnumber=member_yudingnumber+1,member_huoyuedu=@member_huoyuedu" + memberSql + " where member_id=@member_id"
                                , sqlParas.ToArray());
                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_yuding set yuding_isok=1" + yudingSql + ",yuding_huoyuedu=" + huoyuedu + ",yuding_huoyueduold=" + huoyueduOld + " where yuding_id=@yuding_id"
                                , DBHelper.CreateParameter("yuding_id", DbType.Int32, schedule["yuding_id"]));

                            //老顾客签单消息提醒
                            if ((Convert.ToInt64(storeInfo["store_mokuai"]) & (1 * 32)) == (1 * 32))
                            {
                                // For stores with mokuai bit 32, the member's unread messages
                                // (status 0) created before this booking was added are set to
                                // status 1 once a repeat booking has been settled.
                                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_msg set msg_statu=1 where msg_member=@msg_member and msg_statu=0 and msg_adddate<@msg_adddate", DBHelper.CreateParameter("msg_member", DbType.Int32, memberInfo["member_id"]), DBHelper.CreateParameter("msg_adddate", DbType.DateTime, schedule["yuding_adddate"]));
                            }
                        }
                    }

                    //流程自动提醒
                    List<Dictionary<string, object>> liuchengDt = DALHelp.Selects(datas_index, "select liucheng_id,liucheng_company,liucheng_name,liucheng_sortname,liucheng_tian,liucheng_isok,liucheng_leixin,stuff((select ','+leixin_name from db_leixin with (nolock) where leixin_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(liucheng_leixin, ',')) for xml path('')),1,1,'') as liucheng_leixinstr from db_liucheng with (nolock) where liucheng_isok=1 order by liucheng_leixin,liucheng_tian");
                    //启用提醒流程的门店
                    DataTable storeDt = DBHelper.DBNList[datas_index].ExecuteReader("select store_id,store_company,store_mokuai from db_store with (nolock) where store_mokuai & (1 * power(2, 1))=(1 * power(2, 1)) and store_zerodate<@store_zerodate and store_isok=1 and store_enddate>@enddate", DBHelper.CreateParameter("store_zerodate", DbType.DateTime, cdatetime.ToString("yyyy-MM-dd")), DBHelper.CreateParameter("enddate", DbType.DateTime, cdatetime.AddDays(-1).ToString("yyyy-MM-dd")));
                    foreach (DataRow storeDr in storeDt.Rows)
                    {
                        if ((Convert.ToInt64(storeDr["store_mokuai"]) & (1 * 2)) == (1 * 2))
                        {
                            List<Dictionary<string, object>> schliuchengList = liuchengDt.FindAll(a => a["liucheng_company"].ToString() == storeDr["store_company"].ToString());
                            if (schliuchengList.Count > 0)
                            {
                                // Claims future bookings with status 3 and type above 1 that have
                                // not had a reminder, and sets yuding_msgsend=1 through OUTPUT. A
                                // claimed booking is never selected by this query again, even when
                                // no message is produced for it below.
                                List<Dictionary<string, object>> updateL = DALHelp.Selects(datas_index, "update db_yuding set yuding_msgsend=1 output inserted.yuding_id,inserted.yuding_login1,inserted.yuding_date,inserted.yuding_date2,inserted.yuding_shiduan,inserted.yuding_member,inserted.yuding_username,inserted.yuding_sex,inserted.yuding_leixin,db_leixin.leixin_name,inserted.yuding_liucheng from db_yuding left join db_leixin with (nolock) on leixin_id=yuding_leixin where yuding_store=@yuding_store and yuding_msgsend=0 and yuding_date>=@startdate and yuding_statu=3 and yuding_isok=0 and yuding_leixintype>1", DBHelper.CreateParameter("startdate", DbType.DateTime, DateTime.Now.ToString("yyyy-MM-dd")), DBHelper.CreateParameter("yuding_store", DbType.Int32, storeDr["store_id"]));

                                foreach (var item in updateL)
                                {
                                    // Bookings without an assigned staff member are skipped,
                                    // although the UPDATE above has already marked them as sent.
                                    if (item["yuding_login1"].ToString() == "0")
                                    {
                                        continue;
                                    }
                                    #region 取流程条件符合的最小时间
                                    int sel_id = -1;
                                    int lc_flag = 0;
                                    List<Dictionary<string, object>> schliuchengList2 = new List<Dictionary<string, object>>();
                                    for (int i = 0; i < schliuchengList.Count; i++)
                                    {
                                        // A step applies to a booking only when its
                                        // liucheng_leixin contains the type id with a comma on
                                        // both sides. For example, ",3,5," matches type 5, but
                                        // "3,5" does not.
                                        if (schliuchengList[i]["liucheng_leixin"].ToString().IndexOf("," + item["yuding_leixin"].ToString() + ",") > -1)
                                        {
                                            schliuchengList2.Add(schliuchengList[i]);
                                        }
                                    }

                                    if (schliuchengList2.Count > 0)
                                    {
                                        // curDay is today minus the booking date, in whole days.
                                        // Because the claim requires yuding_date >= today, it is 0
                                        // for a booking today and -3 for one three days ahead.
                                        // Steps are matched when liucheng_tian equals this value.
                                        int curDay = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd")).Subtract(Convert.ToDateTime(item["yuding_date"])).Days;
                                        for (int i = 0; i < schliuchengList2.Count; i++)
                                        {
                                            // When the booking is already at a step, no message is
                                            // sent (lc_flag 1) unless the next step in order has
                                            // exactly today's offset, in which case that step is
                                            // chosen. For example, at step index 1 with step 2 due
                                            // today, sel_id becomes 2.
                                            if (schliuchengList2[i]["liucheng_id"].ToString() == item["yuding_liucheng"].ToString())
                                            {
                                                sel_id = i;
                                                lc_flag = 1;
                                                if (schliuchengList2.Count > i + 1 && curDay == Convert.ToInt16(schliuchengList2[i + 1]["liucheng_tian"]))
                                                {
                                                    sel_id = i + 1;
                                                    lc_flag = 0;
                                                }
                                                break;
                                            }
                                        }
                                        // Only when the booking's current step is not in the list
                                        // does the code look for the first step whose offset
                                        // equals curDay. If the current step is found but the next
                                        // one is not due, nothing is sent.
                                        if (sel_id == -1)
                                        {
                                            for (int i = 0; i < schliuchengList2.Count; i++)
                                            {
                                                if (curDay == Convert.ToInt16(schliuchengList2[i]["liucheng_tian"]))
                                                {
                                                    sel_id = i;
                                                    break;
                                                }
                                            }
                                        }
                                        if (sel_id > -1 && lc_flag == 0)
                                        {
                                            // Creates a type-1 message for the booking's staff
                                            // with the chosen step's id, the booking date and the
                                            // time slot. The text names the customer, the booking
                                            // type and the step due today.
                                            Dictionary<string, object> newMsginfo = new Dictionary<string, object>();
                                            newMsginfo["msg_company"] = storeDr["store_company"];
                                            newMsginfo["msg_store"] = storeDr["store_id"];
                                            newMsginfo["msg_type"] = 1;
                                            newMsginfo["msg_login"] = item["yuding_login1"];
                                            newMsginfo["msg_yuding"] = item["yuding_id"];
                                            newMsginfo["msg_member"] = item["yuding_member"];
                                            newMsginfo["msg_liucheng"] = schliuchengList2[sel_id]["liucheng_id"];
                                            newMsginfo["msg_content"] = item["yuding_username"].ToString() + item["yuding_sex"].ToString() + "的【" + item["leixin_name"].ToString() + "】预订单今天需要【" + schliuchengList2[sel_id]["liucheng_name"] + "】";
                                            newMsginfo["msg_date"] = item["yuding_date2"];
                                            newMsginfo["msg_shiduan"] = item["yuding_shiduan"];
                                            LoginBLL.MsgInsert(datas_index, newMsginfo, "", null);
                                        }
                                    }
                                    #endregion
                                }
                            }


                        }
                    }

                    //顾客会员等级晋升
                    List<Dictionary<string, object>> memberclassList2 = DALHelp.Selects(datas_index, "select memberclass_id,memberclass_company,memberclass_money from db_memberclass with (nolock) where memberclass_type=2 and memberclass_abso=0 order by memberclass_money desc,memberclass_numbe desc");
                    //启用晋升的门店
                    List<Dictionary<string, object>> storeDtAll = DALHelp.Selects(datas_index, "select store_id,store_company,store_style,store_xjsj from db_store with (nolock) where store_send & (1 * power(2, 3))=(1 * power(2, 3)) and store_zerodate<@store_zerodate and store_isok=1 and store_enddate>@enddate", DBHelper.CreateParameter("store_zerodate", DbType.DateTime, cdatetime.ToString("yyyy-MM-dd")), DBHelper.CreateParameter("enddate", DbType.DateTime, cdatetime.AddDays(-1).ToString("yyyy-MM-dd")));
                    // torDateStart2 is today at midnight. The cycle checks below compare whole
                    // dates with it.
                    DateTime torDateStart2 = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                    foreach (var storeDr in storeDtAll)
                    {
                        // Each store has its own try, so a bad store_style or a failing query is
                        // logged and the loop moves on to the next store.
                        try
                        {
                            //周期晋升
                            String[] store_style = storeDr["store_style"].ToString().Split('@');
                            // store_style is split on '@'. Fields 4 and 5 hold the start of the
                            // promotion cycle and its length in days. Fields 6 and 7 are used the
                            // same way for points clearing.
                            if (store_style.Length >= 6 && store_style[4] != "" && store_style[5] != "")
                            {
                                DateTime torDateSta = Convert.ToDateTime(store_style[4]);
                                int torDateDay = Convert.ToInt16(store_style[5]);
                                if (torDateDay > 0)
                                {
                                    // The start moves forward in steps of one cycle while the
                                    // cycle ends before today. If the cycle starts on day 0, lasts
                                    // 30 days and today is day 60, the loop stops with start on
                                    // day 30 and the end (day 60) equals today, so the
                                    // recalculation runs. On day 65 the end would be day 90, and
                                    // nothing happens.
                                    while (true)
                                    {
                                        DateTime torDateEnd = torDateSta.AddDays(torDateDay);
                                        if (torDateEnd < torDateStart2)
                                        {
                                            torDateSta = torDateEnd;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    if (torDateSta.AddDays(torDateDay) == torDateStart2)
                                    {
                                        // The cycle total is the sum of order_moneys from
                                        // completed type-2 orders after the start, excluding xjflg
                                        // -1. When store_xjsj is 0, order_xjf from completed
                                        // type-1 orders is added. The same subquery text is used
                                        // twice in the SELECT.
                                        string workMoney = "(select isnull(sum(order_moneys),0) from db_order with (nolock) where order_member=member_id and order_adddate>@startdate and order_type=2 and order_statu=2 and order_xjflg<>-1)";
                                        if (Convert.ToInt16(storeDr["store_xjsj"]) == 0)
                                        {
                                            workMoney += "+(select isnull(sum(order_xjf),0) from db_order with (nolock) where order_member=member_id and order_adddate>@startdate and order_type=1 and order_statu=2)";
                                        }
                                        // Only members whose cycle total is below the threshold of
                                        // their current member_class2 are returned. Members
                                        // without a matching class get a NULL threshold from the
                                        // left join, so they fail the comparison and are not
                                        // returned.
                                        DataTable jinjimemberDt = DBHelper.DBNList[datas_index].ExecuteReader("select member_id," + workMoney + " as member_moneycountzq from db_member with (nolock) left join db_memberclass with (nolock) on memberclass_id=member_class2 where member_store=@member_store and " + workMoney + "<memberclass_money", DBHelper.CreateParameter("startdate", DbType.DateTime, torDateSta), DBHelper.CreateParameter("member_store", DbType.Int32, storeDr["store_id"]));
                                        if (jinjimemberDt.Rows.Count > 0)
                                        {
                                            foreach (DataRow jinjimemberRow in jinjimemberDt.Rows)
                                            {
                                                // If no class of the store's company is reached,
                                                // member_class2 is set to "0".
                                                string update_memberclass2 = "0";
                                                for (int i = 0; i < memberclassList2.Count; i++)
                                                {
                                                    if (memberclassList2[i]["memberclass_company"].ToString() == storeDr["store_company"].ToString() && Convert.ToDecimal(memberclassList2[i]["memberclass_money"]) <= Convert.ToInt32(jinjimemberRow["member_moneycountzq"]))
                                                    {
                                                        update_memberclass2 = memberclassList2[i]["memberclass_id"].ToString();
                                                        break;
                                                    }
                                                }
                                                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_class2=@member_class2 where member_id=@member_id", DBHelper.CreateParameter("member_class2", DbType.Int32, update_memberclass2), DBHelper.CreateParameter("member_id", DbType.Int32, jinjimemberRow["member_id"]));
                                            }
                                        }
                                    }
                                }
                            }
                            //积分清理
                            if (store_style.Length >= 8 && store_style[6] != "" && store_style[7] != "")
                            {
                                DateTime torDateSta = Convert.ToDateTime(store_style[6]);
                                int torDateDay = Convert.ToInt16(store_style[7]);
                                if (torDateDay > 0)
                                {
                                    while (true)
                                    {
                                        DateTime torDateEnd = torDateSta.AddDays(torDateDay);
                                        if (torDateEnd < torDateStart2)
                                        {
                                            torDateSta = torDateEnd;
                                        }
                                        else
                                        {
                                            break;
                                        }
                                    }
                                    if (torDateSta.AddDays(torDateDay) == torDateStart2)
                                    {
                                        // The points earned in the cycle are the sum of
                                        // order_points from completed orders after the start.
                                        // Earlier clearing orders are excluded by their memo
                                        // '积分清理', so each clearing does not count against the next
                                        // cycle.
                                        string workPoint = "(select isnull(sum(order_points),0) from db_order with (nolock) where order_member=member_id and order_adddate>@startdate and order_statu=2 and order_memo<>'积分清理')";
                                        // Only members whose current member_point exceeds the
                                        // points earned in the cycle are returned.
                                        DataTable jinjimemberDt = DBHelper.DBNList[datas_index].ExecuteReader("select member_id,member_point,member_money,member_moneysong," + workPoint + " as member_pointzq from db_member with (nolock) where member_store=@member_store and " + workPoint + "<member_point", DBHelper.CreateParameter("startdate", DbType.DateTime, torDateSta), DBHelper.CreateParameter("member_store", DbType.Int32, storeDr["store_id"]));
                                        if (jinjimemberDt.Rows.Count > 0)
                                        {
                                            List<Dictionary<string, object>> parameters = new List<Dictionary<string, object>>();
                                            foreach (DataRow jinjimemberRow in jinjimemberDt.Rows)
                                            {
                                                // The balance is cut down to the points earned in
                                                // the cycle. A member with 500 points who earned 200
                                                // ends with 200, and the order below records
                                                // order_points of -300.
                                                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_point=@member_point where member_id=@member_id", DBHelper.CreateParameter("member_point", DbType.Int32, jinjimemberRow["member_pointzq"]), DBHelper.CreateParameter("member_id", DbType.Int32, jinjimemberRow["member_id"]));
                                                Dictionary<string, object> newOrderInfo = new Dictionary<string, object>();
                                                newOrderInfo["order_company"] = storeDr["store_company"];
                                                newOrderInfo["order_store"] = storeDr["store_id"];
                                                newOrderInfo["order_member"] = jinjimemberRow["member_id"];
                                                newOrderInfo["order_storemember"] = storeDr["store_id"];
                                                newOrderInfo["order_type"] = 2;
                                                newOrderInfo["order_statu"] = 2;
                                                newOrderInfo["order_bianhao"] = Utils.CreateID;
                                                newOrderInfo["order_money"] = 0;
                                                newOrderInfo["order_moneyf"] = 0;
                                                newOrderInfo["order_moneysongf"] = 0;
                                                newOrderInfo["order_pointf"] = 0;
                                                newOrderInfo["order_xjf"] = 0;
                                                newOrderInfo["order_xjtype"] = "";
                                                newOrderInfo["order_juanf"] = 0;
                                                newOrderInfo["order_juanfid"] = "";
                                                newOrderInfo["order_juanfstr"] = "";
                                                newOrderInfo["order_moneys"] = 0;
                                                newOrderInfo["order_moneysongs"] = 0;
                                                // order_points is the negative difference.
                                                // order_pointy holds the new balance, and
                                                // order_moneyy and order_moneysongy hold the money
                                                // balances at the time of clearing.
                                                newOrderInfo["order_points"] = Convert.ToDecimal(jinjimemberRow["member_pointzq"]) - Convert.ToDecimal(jinjimemberRow["member_point"]);
                                                newOrderInfo["order_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                                                newOrderInfo["order_idfrom"] = 0;
                                                newOrderInfo["order_tiao"] = 1;
                                                newOrderInfo["order_isfirstmoney"] = 0;
                                                newOrderInfo["order_memo"] = "积分清理";
                                                newOrderInfo["order_person"] = 0;
                                                newOrderInfo["order_login"] = 0;
                                                newOrderInfo["order_fapiao"] = 0;
                                                newOrderInfo["order_kaipiao"] = 0;
                                                newOrderInfo["order_fapiaoy"] = 0;
                                                newOrderInfo["order_isafter"] = 0;
                                                newOrderInfo["order_moneyy"] = jinjimemberRow["member_money"];
                                                newOrderInfo["order_moneysongy"] = jinjimemberRow["member_moneysong"];
                                                newOrderInfo["order_pointy"] = jinjimemberRow["member_pointzq"];
                                                newOrderInfo["order_ticheng"] = 0;
                                                newOrderInfo["order_member_hebing"] = 0;
                                                newOrderInfo["order_moneybegin"] = 0;
                                                newOrderInfo["order_isline"] = 0;
                                                newOrderInfo["order_xjflg"] = 0;
                                                newOrderInfo["order_xjparent"] = 0;
                                                parameters.Add(newOrderInfo);
                                            }
                                            // All clearing orders for the store go into one
                                            // DALHelp.Inserts call after the per-member updates.
                                            if (parameters.Count > 0)
                                            {
                                                DALHelp.Inserts(datas_index, parameters, "db_order");
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteSysLog(ex.ToString());
                        }
                    }
                    // Sets store_zerodate to today for every store in this data source once its
                    // tasks are done. The zerodate filters above rely on this to skip stores on a
                    // second run the same day, so this step must stay last in the loop.
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_store set store_zerodate=@store_zerodate", DBHelper.CreateParameter("store_zerodate", DbType.DateTime, cdatetime.ToString("yyyy-MM-dd")));
                }
                // The cache is cleared once after all data sources, so cached member and store
                // data is reloaded after the nightly changes.
                Utils.RemoveAllCache();
                // Logs how many milliseconds the whole run took.
                Log.WriteSysLog("Temp\\Servers", "执行每日重置" + (DateTime.Now - cdatetime).TotalMilliseconds.ToString());
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("Temp\\Servers\\Debug", ex.ToString());
            }
        }
        /// <summary>
        /// Morning job. It uses the same host lock and data source loop as RunZero, imports
        /// yesterday's data from POS interfaces, settles booking money, and sends reminders for
        /// overdue items and expiring coupons.
        /// </summary>
        public static void RunNine()
        {
            try
            {
                int datas_index = 0;

                Dictionary<string, object> curConfigM = GestBLL.ConfigOne(0, "").data;
                if (curConfigM["config_lockip"].ToString().Contains(Utils.GetClientIP()) == false)
                {
                    return;
                }
                DateTime cdatetime = DateTime.Now;
                DateTime weekStart = cdatetime.AddDays(1 - Convert.ToInt32(((int)cdatetime.DayOfWeek).ToString("d"))); //当前周开始时间
                DateTime weekEnd = weekStart.AddDays(6); //当前周结束时间
                DateTime monthStart = cdatetime.AddDays(1 - cdatetime.Day);
                DateTime monthEnd = monthStart.AddMonths(1).AddDays(-1);

                List<Dictionary<string, object>> datasList = GestBLL.DataSelect().list;
                if (datasList.Count == 0)
                {
                    Dictionary<string, object> oneData = new Dictionary<string, object>();
                    oneData["data_name"] = "默认";
                    oneData["data_index"] = 0;
                    datasList.Add(oneData);
                }

                foreach (Dictionary<string, object> data in datasList)
                {
                    datas_index = Convert.ToInt16(data["data_index"]);

                    string todaydate = DateTime.Now.AddDays(-1).ToString("yyyyMMdd");
                    DataTable apiDt = DBHelper.DBNList[datas_index].ExecuteReader("select api_company,api_store,api_appid,api_secret,api_attr from db_api with (nolock) where api_code='2dfire' and api_type='收银接口' and api_appid<>'' and api_secret<>'' and api_attr<>''");
                    foreach (DataRow dr1 in apiDt.Rows)
                    {
                        // Each store's import runs through BeginInvoke on the AsyncSend delegate,
                        // with a null callback and null state, so the ReturnModel is not collected
                        // here. The two-second sleep spaces out the start of each call.
                        new AsyncSend(DfireBLL.Send).BeginInvoke(datas_index, dr1, todaydate, curConfigM["config_website"].ToString(), null, null);
                        System.Threading.Thread.Sleep(2000);
                    }
                    todaydate = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
                    apiDt = DBHelper.DBNList[datas_index].ExecuteReader("select api_company,api_store,api_appid,api_secret,api_attr,api_attr2 from db_api with (nolock) where api_code='51pos' and api_type='收银接口' and api_appid<>'' and api_secret<>'' and api_attr<>'' and api_attr2<>''");
                    foreach (DataRow dr1 in apiDt.Rows)
                    {
                        new AsyncSend(Pos51BLL.Send).BeginInvoke(datas_index, dr1, todaydate, curConfigM["config_website"].ToString(), null, null);
                        System.Threading.Thread.Sleep(2000);
                    }

                    // Booking money is settled here as well as in RunFifteen, so bookings that
                    // reached their final status during the day are counted twice a day.
                    // UpdateYudingMoney2 keeps each booking from being counted twice.
                    UpdateYudingMoney2(datas_index);

                    //总部物品超时一次提醒
                    List<Dictionary<string, object>> storewupinDt = DALHelp.Selects(datas_index, "select store_id,store_company,store_wupintian from db_store with (nolock) where store_wupintian>0 and store_send & (1 * power(2, 10))=(1 * power(2, 10)) and store_isok=1 and store_enddate>@enddate", DBHelper.CreateParameter("enddate", DbType.DateTime, cdatetime.AddDays(-1).ToString("yyyy-MM-dd")));
                    foreach (Dictionary<string, object> storewupin in storewupinDt)
                    {
                        try
                        {
                            // Claims orders that still have items out (numberinto minus numberback
                            // above 0), are exactly store_wupintian days old and have not been
                            // sent, and sets wupinorder_issend=1. Because the age must match
                            // exactly and the flag is set, each order gets this reminder at most
                            // once.
                            string wupinSql = "update db_wupinorder set wupinorder_issend=1 output inserted.wupinorder_id,inserted.wupinorder_member from db_wupinorder where wupinorder_store=@store and wupinorder_numberinto-wupinorder_numberback>0 and DATEDIFF(day,wupinorder_adddate,getdate())=@wupintian and wupinorder_issend=0";
                            DataTable wupinDt = DBHelper.DBNList[datas_index].ExecuteReader(wupinSql, DBHelper.CreateParameter("store", DbType.Int32, storewupin["store_id"]), DBHelper.CreateParameter("wupintian", DbType.Int16, storewupin["store_wupintian"]));
                            foreach (DataRow dr in wupinDt.Rows)
                            {
                                string config_company = storewupin["store_company"].ToString();
                                string store_id = storewupin["store_id"].ToString();
                                string member_id = dr["wupinorder_member"].ToString();
                                string id = dr["wupinorder_id"].ToString();
                                // The reminder for each claimed order is sent with mode 3.
                                WupinBLL.SendWupinSms(datas_index, config_company, store_id, member_id, id, 3);
                            }
                        }
                        catch (Exception ex)
                        {
                            Log.WriteSysLog(ex.ToString());
                        }
                    }

                    //剩余卡券到期提醒
                    List<Dictionary<string, object>> storejuanDt = DALHelp.Selects(datas_index, "select store_id,store_company,store_name,store_juantian,store_send,store_smsnumbe,store_sign,store_appid2,store_secret2,store_model6,store_address from db_store with (nolock) where store_juantian>-1 and store_send & (1 * power(2, 3))=(1 * power(2, 3)) and store_isok=1 and store_enddate>@enddate", DBHelper.CreateParameter("enddate", DbType.DateTime, cdatetime.AddDays(-1).ToString("yyyy-MM-dd")));
                    foreach (Dictionary<string, object> juanstore in storejuanDt)
                    {
                        ActiveBLL.JuanEnd(datas_index, juanstore);
                    }
                }

                Log.WriteSysLog("Temp\\Servers", "执行每日9点重置" + (DateTime.Now - cdatetime).TotalMilliseconds.ToString());
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("Temp\\Servers\\Debug", ex.ToString());
            }
        }
        /// <summary>
        /// Afternoon job. After the host lock check it runs only UpdateYudingMoney2 for each data
        /// source and logs how long that took.
        /// </summary>
        public static void RunFifteen()
        {
            try
            {
                int datas_index = 0;

                Dictionary<string, object> curConfigM = GestBLL.ConfigOne(0, "").data;
                if (curConfigM["config_lockip"].ToString().Contains(Utils.GetClientIP()) == false)
                {
                    return;
                }
                DateTime cdatetime = DateTime.Now;

                List<Dictionary<string, object>> datasList = GestBLL.DataSelect().list;
                if (datasList.Count == 0)
                {
                    Dictionary<string, object> oneData = new Dictionary<string, object>();
                    oneData["data_name"] = "默认";
                    oneData["data_index"] = 0;
                    datasList.Add(oneData);
                }

                foreach (Dictionary<string, object> data in datasList)
                {
                    datas_index = Convert.ToInt16(data["data_index"]);

                    UpdateYudingMoney2(datas_index);
                }

                Log.WriteSysLog("Temp\\Servers", "执行每日15点重置" + (DateTime.Now - cdatetime).TotalMilliseconds.ToString());
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("Temp\\Servers\\Debug", ex.ToString());
            }
        }

        /// <summary>
        /// AsyncJuanEnd takes a store dictionary. AsyncSend matches the signature of DfireBLL.Send
        /// and Pos51BLL.Send, which lets RunNine start them through BeginInvoke.
        /// </summary>
        private delegate void AsyncJuanEnd(Dictionary<string, object> storeInfo);
        private delegate ReturnModel AsyncSend(int datas_index, DataRow apiInfo, string currDate, string config_website);

        /// <summary>
        /// 每分钟执行，过期未支付订单取消
        /// </summary>
        public static void RunRefresh(int befortime)
        {
            // Short-interval job. It cancels unpaid mall orders in a sliding window, then between
            // 9:00 and 20:59 it auto-assigns bookings, sends the daily booking SMS, and pushes
            // type-6 activities.
            try
            {
                int datas_index = 0;
                Dictionary<string, object> curConfigM = GestBLL.ConfigOne(0, "").data;
                if (curConfigM["config_lockip"].ToString().Contains(Utils.GetClientIP()) == false)
                {
                    return;
                }
                List<Dictionary<string, object>> datasList = GestBLL.DataSelect().list;
                if (datasList.Count == 0)
                {
                    Dictionary<string, object> oneData = new Dictionary<string, object>();
                    oneData["data_name"] = "默认";
                    oneData["data_index"] = 0;
                    datasList.Add(oneData);
                }

                foreach (Dictionary<string, object> data in datasList)
                {
                    datas_index = Convert.ToInt16(data["data_index"]);

                    //删除过期订单
                    DataTable mallDt = DBHelper.DBNList[datas_index].ExecuteReader("select mall_id from db_mall with (nolock) where mall_adddate>=dateadd(MINUTE,-" + befortime.ToString() + "-5,getdate()) and mall_adddate<=dateadd(MINUTE,-5,getdate()) and mall_ispay=0 and mall_iscancel=0");
                    foreach (DataRow drm in mallDt.Rows)
                    {
                        // Each order is cancelled through MallBLL.MallCancel with the operator
                        // "system". The returned ReturnModel is not checked.
                        ReturnModel rmg = MallBLL.MallCancel(datas_index, drm["mall_id"].ToString(), "system", "");
                    }

                    // The hour check covers 9:00 to 20:59, and every step below it, including the
                    // SMS and activity pushes, runs only in that period.
                    if (DateTime.Now.Hour >= 9 && DateTime.Now.Hour < 21)
                    {
                        // Stores with store_autofenpei above 0 and mokuai bit 7 (value 128) are
                        // included. store_autofenpei is the number of hours ahead within which
                        // bookings are assigned.
                        DataTable storeautofDt = DBHelper.DBNList[datas_index].ExecuteReader("select store_id,store_company,store_autofenpei from db_store with (nolock) where store_autofenpei>0 and store_mokuai & (1 * power(2, 7))=(1 * power(2, 7)) and store_isok=1 and store_enddate>@enddate", DBHelper.CreateParameter("enddate", DbType.DateTime, DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd")));
                        foreach (DataRow dr2 in storeautofDt.Rows)
                        {
                            // Unassigned bookings (yuding_isfenpei=0) with a member, from today up
                            // to now plus store_autofenpei hours, are selected only when the
                            // booking's first staff login has login_class 1.
                            List<Dictionary<string, object>> yudingMDt = DALHelp.Selects(datas_index, "select yuding_id,yuding_date2,yuding_shiduan,yuding_member,member_login,member_name,member_sex from db_yuding with (nolock) left join db_login as db_login1 with (nolock) on db_login1.login_id=yuding_login1 left join db_member with (nolock) on member_id=yuding_member where yuding_date2>@startdate and yuding_date2<@enddate and yuding_store=@yuding_store and yuding_statu>1 and yuding_isfenpei=0 and yuding_member>0 and db_login1.login_class=1"
                                , DBHelper.CreateParameter("startdate", DbType.DateTime, DateTime.Now.ToString("yyyy-MM-dd")), DBHelper.CreateParameter("enddate", DbType.DateTime, DateTime.Now.AddHours(Convert.ToInt16(dr2["store_autofenpei"])).ToString("yyyy-MM-dd HH:mm:ss")), DBHelper.CreateParameter("yuding_store", DbType.Int32, dr2["store_id"]));
                            if (yudingMDt.Count > 0)
                            {
                                // The candidates are active staff of the store with class above 1,
                                // login_type 1 and login_ismubiao set, and with login_iskds 0. If
                                // there are none, the bookings stay unassigned until a later run.
                                List<Dictionary<string, object>> loginsData = DALHelp.Selects(datas_index, "select login_id from db_login where login_store1=@login_store and login_isok=1 and login_iskds=0 and login_type=1 and login_ismubiao=1 and login_class>1", DBHelper.CreateParameter("login_store", DbType.Int32, dr2["store_id"]));
                                if (loginsData.Count > 0)
                                {
                                    List<Dictionary<string, object>> dtyylogin = DALHelp.Selects(datas_index, "select yuding_login2 from db_yuding with (nolock) where yuding_date2>@startdate and yuding_date2<@enddate and yuding_store=@yuding_store and yuding_statu>1", DBHelper.CreateParameter("startdate", DbType.DateTime, DateTime.Now.ToString("yyyy-MM-dd")), DBHelper.CreateParameter("enddate", DbType.DateTime, DateTime.Now.AddHours(Convert.ToInt16(dr2["store_autofenpei"])).ToString("yyyy-MM-dd HH:mm:ss")), DBHelper.CreateParameter("yuding_store", DbType.Int32, dr2["store_id"]));
                                    //查询各营销的预约数
                                    foreach (var item in loginsData)
                                    {
                                        //营销顾问
                                        item["num"] = dtyylogin.FindAll(a => a["yuding_login2"].ToString() == item["login_id"].ToString()).Count;
                                    }


                                    List<Dictionary<string, object>> updatesList = new List<Dictionary<string, object>>(); //要分配的预订单
                                    //开始分配预约到营销
                                    foreach (Dictionary<string, object> yudingM in yudingMDt)
                                    {
                                        //选择营销
                                        int sel_ = 0;
                                        // Picks the staff member with the lowest num, with ties
                                        // going to the earliest in the list because the comparison
                                        // is strict. Incrementing num right away spreads the
                                        // bookings. With loads [2,0,0], three bookings go to
                                        // indexes 1, 2 and then 1.
                                        int sel_cor = -1;
                                        for (int i = 0; i < loginsData.Count; i++)
                                        {
                                            int num = Convert.ToInt16(loginsData[i]["num"]);
                                            if (num < sel_cor || sel_cor == -1)
                                            {
                                                sel_cor = num;
                                                sel_ = i;
                                            }
                                        }
                                        loginsData[sel_]["num"] = Convert.ToInt16(loginsData[sel_]["num"]) + 1;


                                        Dictionary<string, object> sendyydict = new Dictionary<string, object>();
                                        sendyydict["yuding_id"] = yudingM["yuding_id"];
                                        sendyydict["yuding_date"] = Convert.ToDateTime(yudingM["yuding_date2"]).ToString("yyyy-MM-dd HH:mm:ss");
                                        sendyydict["yuding_shiduan"] = yudingM["yuding_shiduan"];
                                        sendyydict["yuding_member"] = yudingM["yuding_member"];
                                        sendyydict["member_name"] = yudingM["member_name"];
                                        sendyydict["member_sex"] = yudingM["member_sex"];
                                        sendyydict["yuding_isfenpei"] = 1;
                                        sendyydict["yuding_login2"] = loginsData[sel_]["login_id"];
                                        // member_loginold carries the member's current login, and
                                        // YudingFenpei receives all assignments in one list.
                                        sendyydict["member_loginold"] = yudingM["member_login"];
                                        updatesList.Add(sendyydict);
                                    }
                                    //改变预订单
                                    LoginBLL.YudingFenpei(datas_index, updatesList, "");
                                }
                            }
                        }

                        //定时短信
                        DataTable sms4Dt = DBHelper.DBNList[datas_index].ExecuteReader("select store_id,store_company,store_smsnumbe,store_sign,store_yudingmsg4,store_yudingmsg4_time from db_store with (nolock) where store_mokuai & (1 * power(2, 0))=(1 * power(2, 0)) and store_yudingmsg4_date<@store_yudingmsg4_date and store_yudingmsg4<>'' and store_isok=1 and store_enddate>@enddate", DBHelper.CreateParameter("store_yudingmsg4_date", DbType.DateTime, DateTime.Now.ToString("yyyy-MM-dd")), DBHelper.CreateParameter("enddate", DbType.DateTime, DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd")));
                        // Stores with mokuai bit 0 (value 1), a non-empty store_yudingmsg4
                        // template and a store_yudingmsg4_date before today are candidates. The
                        // send waits until the current time reaches today's date plus
                        // store_yudingmsg4_time.
                        foreach (DataRow ds in sms4Dt.Rows)
                        {
                            if (DateTime.Now >= Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd") + " " + ds["store_yudingmsg4_time"].ToString()))
                            {
                                // The store's date is set to today before any SMS is sent, so
                                // later runs on the same day skip the store even if sending fails
                                // partway.
                                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_store set store_yudingmsg4_date=@store_yudingmsg4_date where store_id=@store_id", DBHelper.CreateParameter("store_yudingmsg4_date", DbType.DateTime, DateTime.Now.ToString("yyyy-MM-dd")), DBHelper.CreateParameter("store_id", DbType.Int32, ds["store_id"]));
                                // The messages are for yesterday's bookings with status above 2,
                                // and the text comes from the store template filled in by
                                // YudingBLL.GetYudingSms.
                                List<Dictionary<string, object>> yyListm = DALHelp.Selects(datas_index, "select yuding_id,yuding_date,yuding_shiduan,yuding_shiduans,yuding_ddtime,yuding_usertel,yuding_username,yuding_sex,yuding_zuoshu,yuding_renshu,yuding_moneyddate,yuding_moneyd,yuding_moneydbianhao,yuding_login1,yuding_area,yuding_areas,yuding_isareals,yuding_areanamels,yuding_member from db_yuding with (nolock) where yuding_date=@yuding_date and yuding_store=@yuding_store and yuding_statu>2", DBHelper.CreateParameter("yuding_date", DbType.DateTime, DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd")), DBHelper.CreateParameter("yuding_store", DbType.Int32, ds["store_id"]));
                                foreach (var yy in yyListm)
                                {
                                    string usertel = yy["yuding_usertel"].ToString();
                                    // An SMS is sent only to an 11-character number starting with
                                    // "1" and only while the store has a positive store_smsnumbe.
                                    if (usertel.Length == 11 && usertel.Substring(0, 1) == "1" && Convert.ToInt32(ds["store_smsnumbe"]) > 0)
                                    {
                                        string smsContent = YudingBLL.GetYudingSms(datas_index, ds["store_company"].ToString(), ds["store_id"].ToString(), "", ds["store_yudingmsg4"].ToString(), yy).msg;
                                        bool smsResult = Sms.SmsSend.SmsJuanSend(datas_index, ds["store_company"].ToString(), ds["store_id"].ToString(), yy["yuding_member"].ToString(), usertel, ds["store_sign"].ToString(), smsContent, 1);
                                    }
                                }
                            }
                        }

                        string sql = "";
                        // Claims at most 100 running type-6 activities per call by setting
                        // active_issend=1 through OUTPUT, so any others are picked up by later
                        // calls. RunZero does not clear this flag for type 6, so each type-6
                        // activity is handed to ActiveBLL.Active6 once.
                        sql = "update top (100) db_active set active_issend=1 output inserted.active_id,inserted.active_company,inserted.active_store,inserted.active_group,inserted.active_memberclass where active_startdate<=getdate() and active_enddate>=getdate() and active_type=6 and active_statu=2 and active_issend=0";
                        List<Dictionary<string, object>> activeDt6 = DALHelp.Selects(datas_index, sql);
                        foreach (Dictionary<string, object> active in activeDt6)
                        {
                            ActiveBLL.Active6(datas_index, active);
                        }
                    }

                }

            }
            catch (Exception ex)
            {
                Log.WriteSysLog("Temp\\Servers\\Debug", ex.ToString());
            }
        }

        /// <summary>
        /// 已支付订单超时自动完成，并推送活动
        /// </summary>
        public static void RunRefreshBeishu(int befortime2)
        {
            // Short-interval job that completes paid mall orders after a delay and, between 9:00
            // and 20:59, pushes type-4 and type-5 activities and moves mini-program versions
            // forward.
            try
            {
                int datas_index = 0;
                Dictionary<string, object> curConfigM = GestBLL.ConfigOne(0, "").data;
                if (curConfigM["config_lockip"].ToString().Contains(Utils.GetClientIP()) == false)
                {
                    return;
                }
                List<Dictionary<string, object>> datasList = GestBLL.DataSelect().list;
                if (datasList.Count == 0)
                {
                    Dictionary<string, object> oneData = new Dictionary<string, object>();
                    oneData["data_name"] = "默认";
                    oneData["data_index"] = 0;
                    datasList.Add(oneData);
                }

                foreach (Dictionary<string, object> data in datasList)
                {
                    datas_index = Convert.ToInt16(data["data_index"]);

                    //默认订单完成
                    DataTable mallDt = DBHelper.DBNList[datas_index].ExecuteReader("select mall_id from db_mall with (nolock) where mall_adddate>=dateadd(hour,-" + befortime2.ToString() + "-72,getdate()) and mall_adddate<=dateadd(hour,-72,getdate()) and mall_ispay=1 and mall_isok=0 and mall_statu<5");
                    foreach (DataRow drm in mallDt.Rows)
                    {
                        MallBLL.MallComplete(datas_index, drm["mall_id"].ToString(), "");
                    }

                    if (DateTime.Now.Hour >= 9 && DateTime.Now.Hour < 21)
                    {
                        string sql = "";
                        // Claims up to 100 running type-4 activities per call through
                        // active_issend. RunZero clears the flag each night, so each activity goes
                        // to ActiveBLL.Active4 once a day while it runs. Type 5 below works the
                        // same way with Active5.
                        sql = "update top (100) db_active set active_issend=1 output inserted.active_id,inserted.active_company,inserted.active_store,inserted.active_stores,inserted.active_memberclass,inserted.active_memberclass2,inserted.active_startdate,inserted.active_enddate where active_startdate<=getdate() and active_enddate>=getdate() and active_type=4 and active_statu=2 and active_issend=0";
                        List<Dictionary<string, object>> activeDt = DALHelp.Selects(datas_index, sql);
                        foreach (Dictionary<string, object> active in activeDt)
                        {
                            ActiveBLL.Active4(datas_index, active);
                        }
                        sql = "update top (100) db_active set active_issend=1 output inserted.active_id,inserted.active_company,inserted.active_store,inserted.active_stores,inserted.active_memberclass,inserted.active_memberclass2 where active_startdate<=getdate() and active_enddate>=getdate() and active_type=5 and active_statu=2 and active_issend=0";
                        activeDt = DALHelp.Selects(datas_index, sql);
                        foreach (Dictionary<string, object> active in activeDt)
                        {
                            ActiveBLL.Active5(datas_index, active);
                        }

                        //审核超时，自动更改小程序版本到成功版本
                        DataTable autoWXApp = DBHelper.DBNList[datas_index].ExecuteReader("select company_id, company_pinpai,company_appid,company_versioncheck,company_version,company_checkstatu,company_jointype from db_company with (nolock) where company_checkstatu=2");
                        foreach (DataRow company in autoWXApp.Rows)
                        {
                            if (Convert.ToInt16(company["company_jointype"]) == 1 && Convert.ToInt16(company["company_checkstatu"]) == 2 && company["company_version"].ToString() != curConfigM["config_version2"].ToString() && company["company_versioncheck"].ToString() == curConfigM["config_version2"].ToString())
                            {
                                List<string> appid_list = new List<string>();
                                appid_list.Add(company["company_appid"].ToString());
                                // GestBLL.SearchTemplate receives a list with only this company's
                                // appid.
                                GestBLL.SearchTemplate(datas_index, appid_list, "");
                            }
                        }
                    }
                }

            }
            catch (Exception ex)
            {
                Log.WriteSysLog("Temp\\Servers\\Debug", ex.ToString());
            }
        }

        /// <summary>
        /// 更新预约提成费
        /// </summary>
        public static void UpdateYudingMoney2(int datas_index)
        {
            // Settles booking money. It claims bookings from the last 31 days (before today) that
            // have status above 2, positive money, an unset yuding_isokmoney and a member, and
            // sets the flag through OUTPUT. It adds each booking's money, people and seats to the
            // member and may move the member up one class.
            DateTime cdatetime = DateTime.Now;
            List<Dictionary<string, object>> memberclassList = DALHelp.Selects(datas_index, "select memberclass_id,memberclass_company,memberclass_money,memberclass_numbe from db_memberclass with (nolock) where memberclass_type=1 order by memberclass_money desc,memberclass_numbe desc");
            List<Dictionary<string, object>> activeList = DALHelp.Selects(datas_index, "select active_id,active_company from db_active with (nolock) where active_type=10 and active_statu=2 and active_startdate<=getdate() and active_enddate>=getdate()");
            List<Dictionary<string, object>> ruleList = DALHelp.Selects(datas_index, "select rule_id,rule_sendwx,rule_sendsms,rule_sendauto,rule_memo,rule_memberclass1,rule_memberclass2,rule_active,rule_company from db_rule With (nolock) where rule_memberclass1>0 order by rule_id");

            List<Dictionary<string, object>> yudingList = DALHelp.Selects(datas_index, "update db_yuding set yuding_isokmoney=1 output inserted.yuding_id,inserted.yuding_login1,inserted.yuding_member,inserted.yuding_leixintype,inserted.yuding_zuoshu,inserted.yuding_renshu,inserted.yuding_store,inserted.yuding_money,inserted.yuding_isokmoney where yuding_date>@startdate and yuding_date<@enddate and yuding_statu>2 and yuding_money>0 and yuding_isokmoney=0 and yuding_member>0", DBHelper.CreateParameter("startdate", DbType.DateTime, cdatetime.AddDays(-31).ToString("yyyy-MM-dd")), DBHelper.CreateParameter("enddate", DbType.DateTime, cdatetime.ToString("yyyy-MM-dd")));
            foreach (Dictionary<string, object> schedule in yudingList)
            {
                Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, schedule["yuding_member"].ToString(), true);
                Dictionary<string, object> storeInfo = StoreDao.StoreByID(datas_index, schedule["yuding_store"].ToString(), true);
                if (memberInfo.Count > 0)
                {
                    List<IDbDataParameter> sqlParas = new List<IDbDataParameter>();
                    string memberSql = "";
                    // The member's totals are raised in memory so the class thresholds see the new
                    // amount. The SQL increments the stored values by the same parameters, so the
                    // statement does not depend on the values read earlier.
                    memberInfo["member_yudingmoney"] = Convert.ToDecimal(memberInfo["member_yudingmoney"]) + Convert.ToDecimal(schedule["yuding_money"]);
                    memberInfo["member_yudingren"] = Convert.ToInt32(memberInfo["member_yudingren"]) + Convert.ToInt32(schedule["yuding_renshu"]);
                    memberInfo["member_yudingzuo"] = Convert.ToInt32(memberInfo["member_yudingzuo"]) + Convert.ToInt32(schedule["yuding_zuoshu"]);
                    // memberSql starts without a leading comma because it is the whole SET list
                    // here. The optional class assignment is added after it with a comma.
                    memberSql += "member_yudingmoney=member_yudingmoney+@member_yudingmoney,member_yudingren=member_yudingren+@member_yudingren,member_yudingzuo=member_yudingzuo+@member_yudingzuo";
                    sqlParas.Add(DBHelper.CreateParameter("member_yudingmoney", DbType.Decimal, schedule["yuding_money"]));
                    sqlParas.Add(DBHelper.CreateParameter("member_yudingren", DbType.Int32, schedule["yuding_renshu"]));
                    sqlParas.Add(DBHelper.CreateParameter("member_yudingzuo", DbType.Int32, schedule["yuding_zuoshu"]));
                    for (int i = 0; i < memberclassList.Count; i++)
                    {
                        // The class rules match RunZero: first matching class of the company,
                        // thresholds reached and different from the current class, then stop.
                        // member_yudingnumber is not increased here, so it is compared as it is
                        // stored.
                        if (memberclassList[i]["memberclass_company"].ToString() == memberInfo["member_company"].ToString() && Convert.ToDecimal(memberclassList[i]["memberclass_numbe"]) <= Convert.ToInt32(memberInfo["member_yudingnumber"]) && Convert.ToDecimal(memberclassList[i]["memberclass_money"]) <= Convert.ToInt32(memberInfo["member_yudingmoney"]) && memberInfo["member_class"].ToString() != memberclassList[i]["memberclass_id"].ToString())
                        {
                            memberInfo["member_class"] = memberclassList[i]["memberclass_id"];
                            memberSql += ",member_class=@member_class";
                            sqlParas.Add(DBHelper.CreateParameter("member_class", DbType.Int32, memberclassList[i]["memberclass_id"]));
                            List<Dictionary<string, object>> curactiveList = activeList.FindAll(a => a["active_company"].ToString() == memberInfo["member_company"].ToString());
                            if (curactiveList.Count > 0)
                            {
                                List<Dictionary<string, object>> curruleList = ruleList.FindAll(a => a["rule_company"].ToString() == memberInfo["member_company"].ToString());
                                // The coupon issuing and WeChat or SMS notification that follow
                                // use the same rules as the booking loop in RunZero.
                                ReturnModel rmp10 = ActiveBLL.ActiveSJ2(datas_index, memberInfo["member_id"].ToString(), memberclassList[i]["memberclass_id"].ToString(), 1, memberInfo["member_company"].ToString(), memberInfo["member_store"].ToString(), curactiveList, curruleList);
                                foreach (Dictionary<string, object> newjuanstock in rmp10.list)
                                {
                                    OrderBLL.JuanStockInsert(datas_index, newjuanstock);
                                }
                                string config_company = memberInfo["member_company"].ToString();
                                Dictionary<string, object> configInfo = GestDao.CompanyById(datas_index, config_company);
                                if (rmp10.list.Count > 0 && storeInfo.Count > 0)
                                {
                                    string store_idn = storeInfo["store_id"].ToString();
                                    string config_appid2 = storeInfo["store_appid2"].ToString();
                                    string config_secret2 = storeInfo["store_secret2"].ToString();
                                    string store_model5 = storeInfo["store_model5"].ToString();
                                    string store_address = storeInfo["store_address"].ToString();
                                    string store_name = storeInfo["store_name"].ToString();
                                    string store_sign = configInfo["company_sign"].ToString();
                                    if (storeInfo["store_sign"].ToString() != "")
                                    {
                                        store_sign = storeInfo["store_sign"].ToString();
                                    }
                                    string member_id = memberInfo["member_id"].ToString();
                                    string member_code = memberInfo["member_code"].ToString();
                                    string member_openid = memberInfo["member_openid"].ToString();
                                    string member_openid2 = memberInfo["member_openid2"].ToString();
                                    long member_models = Convert.ToInt64(memberInfo["member_models"]);
                                    string rule_memo = ((Dictionary<string, object>)rmp10.data)["rule_memo"].ToString();
                                    if ((Convert.ToInt16(((Dictionary<string, object>)rmp10.data)["rule_sendauto"]) == 1 && ((member_models & (1 * 32)) == (1 * 32) || member_openid2 != "")) || Convert.ToInt16(((Dictionary<string, object>)rmp10.data)["rule_sendwx"]) == 1)
                                    {
                                        if (member_openid2 != "" && store_model5 != "" && config_appid2 != "" && config_secret2 != "")
                                        {
                                            WXMessageBLL.sendActive(config_company, store_idn, member_openid2, "优惠券领取", ((Dictionary<string, object>)rmp10.data)["keyword1"].ToString(), store_name, store_address, config_appid2, config_secret2, store_model5);
                                        }
                                        else if ((member_models & (1 * 32)) == (1 * 32))
                                        {
                                            WXMessageBLL.sendJuanWX(config_company, store_idn, member_openid, ((Dictionary<string, object>)rmp10.data)["keyword1"].ToString(), ((Dictionary<string, object>)rmp10.data)["keyword2"].ToString(), store_name);
                                        }
                                    }
                                    if (((Convert.ToInt16(((Dictionary<string, object>)rmp10.data)["rule_sendauto"]) == 1 && (member_models & (1 * 32)) != (1 * 32) && member_openid2 == "") || Convert.ToInt16(((Dictionary<string, object>)rmp10.data)["rule_sendsms"]) == 1) && (Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0 && member_code.Length == 11 && member_code.Substring(0, 1) == "1") && rule_memo != "")
                                    {
                                        bool smsResult = Sms.SmsSend.SmsJuanSend(datas_index, config_company, store_idn, member_id, member_code, store_sign, rule_memo, 1);
                                    }
                                }
                            }
                            break;
                        }
                    }
                    sqlParas.Add(DBHelper.CreateParameter("member_id", DbType.Int32, schedule["yuding_member"]));
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set " + memberSql + " where member_id=@member_id"
                        , sqlParas.ToArray());

                    // The updated member record is cached under "member_{data_index}_{member_id}"
                    // so later reads see the new totals and class without another query.
                    Utils.SetCache("member_" + datas_index + "_" + memberInfo["member_id"], memberInfo);
                }
            }
        }
    }
}
