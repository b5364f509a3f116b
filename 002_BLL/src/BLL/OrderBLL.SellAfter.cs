/*
 * Reverses a completed member order. It checks the session and the order's state, then works out
 * how the member's stored money, gift money, points, cash totals, invoice quota, counters and
 * upgrade class must move back. It then marks the original order as status 3 in one transaction,
 * which is the caller's when one is passed in. In that transaction it also inserts a negated
 * reversal row (plus one per child row whose order_xjparent is this order), deletes or releases
 * coupon stock, and applies every member change with a single UPDATE. Each member change is made
 * twice: in the in-memory member dictionary that refreshes the member cache after commit, and as a
 * parameterised SQL fragment. Afterwards SMS and WeChat notices are sent on a best-effort basis,
 * and the stored reversal row is read back with joined names as the result.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data.SqlClient;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyriFen;
using SqlDao;
using Weixin;
using Sms;
using WeixinPay;
namespace BLL
{
    public partial class OrderBLL
    {
        /// <summary>
        /// Returns code 0 with the reversal row in data on success, or code -1 (or the
        /// authorization check's own non-zero code) with a message. When tspara is given, every
        /// write joins that transaction and the caller must commit or roll back; this method then
        /// never refreshes the member cache itself.
        /// </summary>
        public static ReturnModel SellAfter(int datas_index, string order_id, string sessionid, TSHelper tspara = null)
        {
            ReturnModel retMod = new ReturnModel();
            #region 系统登录检查与权限校验

            // Stays empty when no session is checked, so order_login on every reversal row is
            // written as 0 in that case.
            Dictionary<string, object> retDic = new Dictionary<string, object>();
            // An empty sessionid skips the login and permission check entirely.
            if (sessionid != "")
            {
                BLLBase BllBase = new BLLBase(datas_index);
                retMod = BllBase.CheckUserAuthorization(sessionid);
                retDic = BllBase.loginInfo;
                if (retMod.code != 0)
                {
                    return retMod;
                }
            }
            #endregion
            Dictionary<string, object> dicdatas = new Dictionary<string, object>();
            // Loads every column of the original order; an empty dictionary means no row has that
            // order_id.
            Dictionary<string, object> dicOrder = DALHelp.SelectKey(datas_index, "order_id", order_id, "db_order", "*");
            if (dicOrder.Count == 0)
            {
                retMod.code = -1;
                retMod.msg = "订单不存在，操作失败";
                return retMod;
            }
            // Only status 2 orders that are not themselves reversals (order_isafter 1) may be
            // reversed. This is only an early check; the conditional UPDATE inside the transaction
            // repeats it atomically.
            if (Convert.ToInt16(dicOrder["order_statu"]) != 2 || Convert.ToInt16(dicOrder["order_isafter"]) == 1)
            {
                retMod.code = -1;
                retMod.msg = "当前订单状态不允许撤销，操作失败";
                return retMod;
            }
            // The member is taken from the order's own order_member column, not from the logged-in
            // session.
            Dictionary<string, object> dicMember = MemberDao.MemberLoginById(datas_index, dicOrder["order_member"].ToString(), true);//查询是否有该会员
            if (dicMember.Count == 0)
            {
                retMod.code = -1;
                retMod.msg = "会员不存在，操作失败";
                return retMod;
            }

            #region 撤销


            // parammember and updatememlemt together build one UPDATE of db_member. Every fragment
            // appended below starts with a comma, and the first comma is cut off just before
            // execution.
            List<IDbDataParameter> parammember = new List<IDbDataParameter>();
            string updatememlemt = "";
            string member_id = dicMember["member_id"].ToString();
            string member_code = dicMember["member_code"].ToString();
            string member_openid = dicMember["member_openid"].ToString();
            string member_openid2 = dicMember["member_openid2"].ToString();
            long member_models = Convert.ToInt64(dicMember["member_models"]);
            string member_company = dicMember["member_company"].ToString();
            // The company row is only used later as the default SMS signature.
            Dictionary<string, object> dicCompany = GestDao.CompanyById(datas_index, member_company, true);
            string order_store = dicOrder["order_store"].ToString();
            // Store settings drive the notification rules and the upgrade rule; store_send is a
            // bit set tested against SendMode flags.
            Dictionary<string, object> dicStore = StoreDao.StoreByID(datas_index, order_store, true);
            string weixinappid2 = dicStore["store_appid2"].ToString();
            string weixinsecret2 = dicStore["store_secret2"].ToString();
            string weixinorder = dicStore["store_model4"].ToString();
            string storename = dicStore["store_name"].ToString();
            long store_send = Convert.ToInt64(dicStore["store_send"]);
            string store_sendmsg = dicStore["store_sendmsg"].ToString();
            int store_xjsj = Convert.ToInt16(dicStore["store_xjsj"]);
            int store_yicisj = Convert.ToInt16(dicStore["store_yicisj"]);
            // These locals hold the member's values before any adjustment. The adjusted values go
            // into dicMember, so later reads of these locals (for example member_xjfcount in
            // totalConsume) see the unadjusted figures.
            decimal member_moneypiaoke = Convert.ToDecimal(dicMember["member_moneypiaoke"]);
            decimal member_moneybegin = Convert.ToDecimal(dicMember["member_moneybegin"]);
            decimal member_money = Convert.ToDecimal(dicMember["member_money"]);
            decimal member_moneysong = Convert.ToDecimal(dicMember["member_moneysong"]);
            decimal member_point = Convert.ToDecimal(dicMember["member_point"]);
            decimal member_moneycount = Convert.ToDecimal(dicMember["member_moneycount"]);
            decimal member_xjfcount = Convert.ToDecimal(dicMember["member_xjfcount"]);
            decimal order_moneyf = Convert.ToDecimal(dicOrder["order_moneyf"]);
            decimal order_moneysongf = Convert.ToDecimal(dicOrder["order_moneysongf"]);
            decimal order_pointf = Convert.ToDecimal(dicOrder["order_pointf"]);
            decimal order_xjf = Convert.ToDecimal(dicOrder["order_xjf"]);
            decimal order_points = Convert.ToDecimal(dicOrder["order_points"]);
            decimal order_juanf = Convert.ToDecimal(dicOrder["order_juanf"]);
            decimal order_kaipiao = Convert.ToDecimal(dicOrder["order_kaipiao"]);
            try
            {
                // Rejects the reversal if adding the order amounts back would push either balance
                // below zero. For example, member_money 30 and order_moneyf -50 gives 30 < 50, so
                // the call fails.
                if (member_money < -order_moneyf || member_moneysong < -order_moneysongf)
                {
                    retMod.code = -1;
                    retMod.msg = "余额不足，操作失败";
                    return retMod;
                }
                // The member's points change by order_pointf minus order_points, so this rejects
                // any result below zero. For example, member_point 10, order_points 20 and
                // order_pointf 0 gives 10 < 20, so the call fails.
                if (member_point < order_points-order_pointf)
                {
                    retMod.code = -1;
                    retMod.msg = "积分不足，操作失败";
                    return retMod;
                }

                // The numbe counters are decremented only when order_tiao is 0; orders with
                // another order_tiao still have their amounts reversed but leave every counter
                // untouched.
                if (Convert.ToInt16(dicOrder["order_tiao"]) == 0)
                {
                    dicMember["member_sellnumbe"] = Convert.ToDecimal(dicMember["member_sellnumbe"]) - 1;
                    updatememlemt += ",member_sellnumbe=member_sellnumbe-1";
                }
                // Removes this order's cash amount from the running and daily cash totals; the
                // day, week and month cash counters drop by one only under the order_tiao rule.
                if (order_xjf != 0)
                {
                    dicMember["member_xjfcount"] = Convert.ToDecimal(dicMember["member_xjfcount"]) - order_xjf;
                    dicMember["member_xjfcountday"] = Convert.ToDecimal(dicMember["member_xjfcountday"]) - order_xjf;
                    updatememlemt += ",member_xjfcountday=member_xjfcountday-@order_xjf,member_xjfcount=member_xjfcount-@order_xjf";
                    parammember.Add(DBHelper.CreateParameter("order_xjf", DbType.Decimal, order_xjf));

                    if (Convert.ToInt16(dicOrder["order_tiao"]) == 0)
                    {
                        dicMember["member_xjfdaynumbe"] = Convert.ToDecimal(dicMember["member_xjfdaynumbe"]) - 1;
                        dicMember["member_xjfweeknumbe"] = Convert.ToDecimal(dicMember["member_xjfweeknumbe"]) - 1;
                        dicMember["member_xjfmonthnumbe"] = Convert.ToDecimal(dicMember["member_xjfmonthnumbe"]) - 1;
                        updatememlemt += ",member_xjfdaynumbe=member_xjfdaynumbe-1,member_xjfweeknumbe=member_xjfweeknumbe-1,member_xjfmonthnumbe=member_xjfmonthnumbe-1";
                    }
                }
                // The parameters named member_money and member_moneysong carry order_moneyf and
                // order_moneysongf. For example, order_moneyf 20 and order_moneysongf 5 give
                // member_money +20, member_moneysong +5 and member_moneyfcountday -25.
                if (order_moneyf != 0 || order_moneysongf != 0)
                {
                    dicMember["member_money"] = Convert.ToDecimal(dicMember["member_money"]) + order_moneyf;
                    dicMember["member_moneysong"] = Convert.ToDecimal(dicMember["member_moneysong"]) + order_moneysongf;
                    dicMember["member_moneyfcountday"] = Convert.ToDecimal(dicMember["member_moneyfcountday"]) - order_moneyf - order_moneysongf;
                    updatememlemt += ",member_money=member_money+@member_money,member_moneysong=member_moneysong+@member_moneysong,member_moneyfcountday=member_moneyfcountday-@member_money-@member_moneysong";
                    parammember.Add(DBHelper.CreateParameter("member_money", DbType.Decimal, order_moneyf));
                    parammember.Add(DBHelper.CreateParameter("member_moneysong", DbType.Decimal, order_moneysongf));
                    if (Convert.ToInt16(dicOrder["order_tiao"]) == 0)
                    {
                        dicMember["member_moneyfdaynumbe"] = Convert.ToDecimal(dicMember["member_moneyfdaynumbe"]) - 1;
                        dicMember["member_moneyfweeknumbe"] = Convert.ToDecimal(dicMember["member_moneyfweeknumbe"]) - 1;
                        dicMember["member_moneyfmonthnumbe"] = Convert.ToDecimal(dicMember["member_moneyfmonthnumbe"]) - 1;
                        updatememlemt += ",member_moneyfdaynumbe=member_moneyfdaynumbe-1,member_moneyfweeknumbe=member_moneyfweeknumbe-1,member_moneyfmonthnumbe=member_moneyfmonthnumbe-1";
                    }
                }
                // The points change is sent as one net parameter, order_pointf - order_points. For
                // example, order_pointf 0 and order_points 30 send -30.
                if (order_pointf != 0 || order_points != 0)
                {
                    dicMember["member_point"] = Convert.ToDecimal(dicMember["member_point"]) - order_points + order_pointf;
                    updatememlemt += ",member_point=member_point+@member_pointf";
                    parammember.Add(DBHelper.CreateParameter("member_pointf", DbType.Decimal, order_pointf - order_points));
                    // Points counters move only when the order actually used points (order_pointf
                    // non-zero), not when it merely earned them.
                    if (order_pointf != 0 && Convert.ToInt16(dicOrder["order_tiao"]) == 0)
                    {
                        dicMember["member_pointfdaynumbe"] = Convert.ToDecimal(dicMember["member_pointfdaynumbe"]) - 1;
                        dicMember["member_pointfweeknumbe"] = Convert.ToDecimal(dicMember["member_pointfweeknumbe"]) - 1;
                        dicMember["member_pointfmonthnumbe"] = Convert.ToDecimal(dicMember["member_pointfmonthnumbe"]) - 1;
                        updatememlemt += ",member_pointfdaynumbe=member_pointfdaynumbe-1,member_pointfweeknumbe=member_pointfweeknumbe-1,member_pointfmonthnumbe=member_pointfmonthnumbe-1";
                    }
                }
                // Takes the order's invoiced amount back out of the member's invoice quota.
                if (order_kaipiao != 0)
                {
                    dicMember["member_moneypiaoke"] = Convert.ToDecimal(dicMember["member_moneypiaoke"]) - order_kaipiao;
                    updatememlemt += ",member_moneypiaoke=member_moneypiaoke-@order_kaipiao";
                    parammember.Add(DBHelper.CreateParameter("order_kaipiao", DbType.Decimal, order_kaipiao));
                }
               


                // The y fields snapshot the member balances after this reversal, taken from the
                // already adjusted dicMember values.
                dicdatas["order_fapiaoy"] = dicMember["member_moneypiaoke"];
                dicdatas["order_moneyy"] = dicMember["member_money"];
                dicdatas["order_moneysongy"] = dicMember["member_moneysong"];
                dicdatas["order_pointy"] = dicMember["member_point"];
                // Type 1, isafter 1 and status 3 mark the new row as a reversal. This keeps it out
                // of this method's own status-2 precondition and out of the status-2 sums used by
                // the upgrade rule.
                dicdatas["order_type"] = 1;
                dicdatas["order_isafter"] = 1;
                dicdatas["order_statu"] = 3;
                dicdatas["order_company"] = dicOrder["order_company"];
                dicdatas["order_store"] = dicOrder["order_store"];
                dicdatas["order_member"] = dicOrder["order_member"];
                dicdatas["order_storemember"] = dicOrder["order_storemember"];
                // Amount fields are negated so that the original row and its reversal sum to zero;
                // for example, order_money 100 is stored as -100.
                dicdatas["order_money"] = -Convert.ToDecimal(dicOrder["order_money"]);
                dicdatas["order_moneyf"] = -Convert.ToDecimal(dicOrder["order_moneyf"]);
                dicdatas["order_moneysongf"] = -Convert.ToDecimal(dicOrder["order_moneysongf"]);
                dicdatas["order_pointf"] = -Convert.ToDecimal(dicOrder["order_pointf"]);
                dicdatas["order_xjf"] = -Convert.ToDecimal(dicOrder["order_xjf"]);
                dicdatas["order_xjtype"] = dicOrder["order_xjtype"];
                dicdatas["order_juanf"] = -Convert.ToDecimal(dicOrder["order_juanf"]);
                dicdatas["order_juanfid"] = dicOrder["order_juanfid"];
                dicdatas["order_juanfstr"] = dicOrder["order_juanfstr"];
                dicdatas["order_moneys"] = -Convert.ToDecimal(dicOrder["order_moneys"]);
                dicdatas["order_moneysongs"] = -Convert.ToDecimal(dicOrder["order_moneysongs"]);
                dicdatas["order_points"] = -Convert.ToDecimal(dicOrder["order_points"]);
                dicdatas["order_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                // Links the reversal back to the order it cancels.
                dicdatas["order_idfrom"] = dicOrder["order_id"];
                dicdatas["order_tiao"] = dicOrder["order_tiao"];
                dicdatas["order_memo"] = "";
                dicdatas["order_person"] = dicOrder["order_person"];
                // Records the logged-in user's login_id, or 0 when no session was checked.
                dicdatas["order_login"] = retDic.Count > 0 ? retDic["login_id"] : 0;
                dicdatas["order_fapiao"] = -Convert.ToDecimal(dicOrder["order_fapiao"]);
                dicdatas["order_kaipiao"] = -Convert.ToDecimal(dicOrder["order_kaipiao"]);
                dicdatas["order_isfirstmoney"] = dicOrder["order_isfirstmoney"];
                dicdatas["order_ticheng"] = -Convert.ToDecimal(dicOrder["order_ticheng"]);
                dicdatas["order_member_hebing"] = dicOrder["order_member_hebing"];
                dicdatas["order_moneybegin"] = -Convert.ToDecimal(dicOrder["order_moneybegin"]);
                // A fresh serial number for the reversal; it is also shown in the WeChat notices.
                dicdatas["order_bianhao"] = Utils.CreateID;
                dicdatas["order_isline"] = dicOrder["order_isline"];
                dicdatas["order_xjflg"] = dicOrder["order_xjflg"];
                dicdatas["order_xjparent"] = dicOrder["order_xjparent"];
                // A DBNull class value on the member row counts as level 0.
                short member_level = 0;
                if (dicMember["memberclass_abso2"]!=DBNull.Value)
                {
                    member_level = Convert.ToInt16(dicMember["memberclass_abso2"]);
                }
                short member_level2 = Convert.ToInt16(dicMember["member_abso"]);
                // The member class is recalculated only when both member level fields and both
                // store flags are 0; otherwise member_class2 is left as it is.
                if (member_level == 0 && member_level2 == 0 && store_yicisj==0 && store_xjsj == 0 )//等级升级
                {
                    // Default figure without a time window. For example, moneycount 500, xjfcount
                    // 200, moneybegin 100 and order_xjf 50 give 750.
                    decimal totalConsume = member_moneycount + member_xjfcount+member_moneybegin - order_xjf;
                    // store_style is split on '@'. When a sixth part exists and parts 4 and 5 are
                    // both non-empty, part 4 is a start date and part 5 a window length in days,
                    // and only spending inside the current window counts.
                    var string_store_style = dicStore["store_style"].ToString().Split('@');
                    if (string_store_style.Length >= 6 && string_store_style[4] != "" && string_store_style[5] != "")
                    {
                        DateTime startdate = Convert.ToDateTime(string_store_style[4]);
                        int interdays = Convert.ToInt16(string_store_style[5]);
                        if (interdays > 0)
                        {
                            DateTime nowday = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                            // Moves the start forward in whole windows while the next boundary is
                            // still before today. For example, start day 0, interval 30 and today
                            // day 75 give boundaries at 30 and 60, so the window starts at day 60.
                            while (true)
                            {
                                DateTime change = startdate.AddDays(interdays);
                                if (change< nowday)
                                {
                                    startdate = change;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            // These sums run while the order being reversed still has status 2 in
                            // the table, because its status changes only later in the transaction,
                            // so it can still fall inside them. Subtracting order_xjf takes its
                            // cash part back out.
                            decimal membermoneys = Convert.ToDecimal(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(order_moneys),0) from "
                                + "db_order with (nolock) where order_member=@order_member and order_adddate>@startdate and order_type=2 and order_statu=2 and order_xjflg<>-1", new IDbDataParameter[] { DBHelper.CreateParameter("startdate", DbType.DateTime, startdate)
                                ,DBHelper.CreateParameter("order_member", DbType.Int32, dicMember["member_id"]) }));
                            // Within a window the figure is rebuilt only from orders after the
                            // window start; the all-time totals from above are discarded.
                            totalConsume = membermoneys- order_xjf;
                            // The outer condition already requires store_xjsj to be 0, so the
                            // window's cash sum is always added here.
                            if (store_xjsj==0)
                            {
                                totalConsume += Convert.ToDecimal(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(order_xjf),0) from "
                              + "db_order with (nolock) where order_member=@order_member and order_adddate>@startdate and order_type=1 and order_statu=2", new IDbDataParameter[] { DBHelper.CreateParameter("startdate", DbType.DateTime, startdate)
                                ,DBHelper.CreateParameter("order_member", DbType.Int32, dicMember["member_id"]) }));
                            }
                        }
                    }

                    // Classes are sorted by threshold, highest first, so the first one whose
                    // threshold the member reaches is the highest class earned.
                    List<Dictionary<string, object>> memclasslist = DALHelp.Selects(datas_index,
                        "select memberclass_id,memberclass_money,memberclass_numbe from db_memberclass with (nolock) where memberclass_company=@memberclass_company and memberclass_abso=0 and memberclass_type=2"
                        + " order by memberclass_money desc,memberclass_numbe desc", new IDbDataParameter[] { DBHelper.CreateParameter("memberclass_company", DbType.Int32, dicOrder["order_company"]) });
                    bool near2 = false;
                    for (int i = 0; i < memclasslist.Count; i++)
                    {
                        // For example, thresholds 1000, 500 and 0 with totalConsume 750 select the
                        // class at 500.
                        if (Convert.ToDecimal(memclasslist[i]["memberclass_money"])<= totalConsume)
                        {
                            near2 = true;
                            dicMember["member_class2"] = memclasslist[i]["memberclass_id"];
                            updatememlemt += ",member_class2=@member_class2";
                            parammember.Add(DBHelper.CreateParameter("member_class2", DbType.Int32, memclasslist[i]["memberclass_id"]));
                            break;
                        }
                    }
                    // When no threshold is reached, the member is set back to no class (0).
                    if (!near2)
                    {
                        dicMember["member_class2"] = 0;
                        updatememlemt += ",member_class2=0";
                    }
                }
            }
            catch (Exception ex)
            {
                // No database write has happened yet, so nothing needs rolling back here.
                Log.WriteSysLog(ex.ToString());
                retMod.code = -1;
                retMod.msg = "系统错误";
                return retMod;
            }
            #endregion
            #region 插入记录，修改余额
            // The method opens and owns a transaction only when the caller passed none; commits
            // and rollbacks below are made only for an owned transaction.
            TSHelper ts;
            if (tspara == null)
            {
                ts = new TSHelper(datas_index);
            }
            else
            {
                ts = tspara;
            }

            try
            {
                // The status condition makes this UPDATE the real guard: if another request has
                // already changed the order since the early check, no row matches and the reversal
                // stops.
                int uporder = ts.ExecuteNonQuery("update db_order set order_statu=3 where order_id=@order_id and order_statu=2"
                    , new IDbDataParameter[] { DBHelper.CreateParameter("order_id", DbType.Int32, order_id) });
                if (uporder == 0)
                {
                    // A caller's transaction is left open, so the caller decides what happens to
                    // it.
                    if (tspara == null)
                    {
                        ts.TSRollback();
                    }
                    // Clears the cached member so the next read reloads it from the database
                    // instead of trusting dicMember.
                    Utils.SetCache("member_" + datas_index + "_" + dicMember["member_id"].ToString(), null);
                    retMod.code = -1;
                    retMod.msg = "当前订单状态不允许撤销，操作失败";
                    return retMod;
                }

                // Insert returns the new key; it is stored back into dicdatas so the result can be
                // read by it at the end.
                dicdatas["order_id"] = ts.Insert(dicdatas, "db_order", "order_id");
                // For an order with order_xjflg "1", every status-2 row whose order_xjparent is
                // this order is reversed too.
                if (dicOrder["order_xjflg"].ToString() == "1")
                {
                    // OUTPUT inserted.* returns the rows exactly as updated, so each child is both
                    // marked status 3 and available for copying in one statement.
                    var orders = ts.Selects("update db_order set order_statu=3 output inserted.* where order_xjparent=@order_xjparent and order_statu=2", new IDbDataParameter[]{DBHelper.CreateParameter("order_xjparent",
                    DbType.Int32,order_id)});
                    foreach (var item in orders)
                    {
                        Dictionary<string, object> dicdatas0 = new Dictionary<string, object>();
                        // Child reversal rows copy the same member balance snapshot as the main
                        // reversal row; the member UPDATE is built only from the main order's
                        // amounts.
                        dicdatas0["order_fapiaoy"] = dicMember["member_moneypiaoke"];
                        dicdatas0["order_moneyy"] = dicMember["member_money"];
                        dicdatas0["order_moneysongy"] = dicMember["member_moneysong"];
                        dicdatas0["order_pointy"] = dicMember["member_point"];
                        dicdatas0["order_type"] = 1;
                        dicdatas0["order_isafter"] = 1;
                        dicdatas0["order_statu"] = 3;
                        dicdatas0["order_company"] = item["order_company"];
                        dicdatas0["order_store"] = item["order_store"];
                        dicdatas0["order_member"] = item["order_member"];
                        dicdatas0["order_storemember"] = item["order_storemember"];
                        dicdatas0["order_money"] = -Convert.ToDecimal(item["order_money"]);
                        dicdatas0["order_moneyf"] = -Convert.ToDecimal(item["order_moneyf"]);
                        dicdatas0["order_moneysongf"] = -Convert.ToDecimal(item["order_moneysongf"]);
                        dicdatas0["order_pointf"] = -Convert.ToDecimal(item["order_pointf"]);
                        dicdatas0["order_xjf"] = -Convert.ToDecimal(item["order_xjf"]);
                        dicdatas0["order_xjtype"] = item["order_xjtype"];
                        dicdatas0["order_juanf"] = -Convert.ToDecimal(item["order_juanf"]);
                        dicdatas0["order_juanfid"] = item["order_juanfid"];
                        dicdatas0["order_juanfstr"] = item["order_juanfstr"];
                        dicdatas0["order_moneys"] = -Convert.ToDecimal(item["order_moneys"]);
                        dicdatas0["order_moneysongs"] = -Convert.ToDecimal(item["order_moneysongs"]);
                        dicdatas0["order_points"] = -Convert.ToDecimal(item["order_points"]);
                        dicdatas0["order_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        dicdatas0["order_idfrom"] = item["order_id"];
                        dicdatas0["order_tiao"] = item["order_tiao"];
                        dicdatas0["order_memo"] = "";
                        dicdatas0["order_person"] = item["order_person"];
                        dicdatas0["order_login"] = retDic.Count > 0 ? retDic["login_id"] : 0;
                        dicdatas0["order_fapiao"] = -Convert.ToDecimal(item["order_fapiao"]);
                        dicdatas0["order_kaipiao"] = -Convert.ToDecimal(item["order_kaipiao"]);
                        dicdatas0["order_isfirstmoney"] = item["order_isfirstmoney"];
                        dicdatas0["order_ticheng"] = -Convert.ToDecimal(item["order_ticheng"]);
                        dicdatas0["order_member_hebing"] = item["order_member_hebing"];
                        dicdatas0["order_moneybegin"] = -Convert.ToDecimal(item["order_moneybegin"]);
                        dicdatas0["order_bianhao"] = Utils.CreateID;
                        dicdatas0["order_isline"] =item["order_isline"];
                        dicdatas0["order_xjflg"] = item["order_xjflg"];
                        dicdatas0["order_xjparent"] = item["order_xjparent"];
                        // Child reversal rows are inserted without reading back their keys; none
                        // of them is returned.
                        ts.Insert(dicdatas0, "db_order");
                    }
                }
                // Net change to the member's coupon count, gathered from the two coupon statements
                // below.
                int upmemberjuannumber = 0;
                //删除已出售券
                int deljuanstock= ts.ExecuteNonQuery("delete from db_juanstock where juanstock_orderfrom=@juanstock_orderfrom and juanstock_statu=0"
                    , new IDbDataParameter[] { DBHelper.CreateParameter("juanstock_orderfrom", DbType.Int32, order_id) });//删除已出售未核销密码券
                // Coupons sold by this order that are still unused (status 0) are deleted, and
                // each deleted row lowers the member's count by one.
                upmemberjuannumber -= deljuanstock;
                // When the order paid with coupons, those used coupons (status 2 on this order)
                // are put back to status 0, with their sale fields cleared, and each one raises
                // the count by one.
                if (dicOrder["order_juanfid"].ToString().Trim()!= "")//修改券状态
                {
                    int juanstockcount = ts.ExecuteNonQuery("update db_juanstock set juanstock_order=0,juanstock_storesell=0,juanstock_statu=0,juanstock_selldate=null,juanstock_loginsell=0"
                                       + " where juanstock_order=@juanstock_order and juanstock_statu=2", new IDbDataParameter[] { DBHelper.CreateParameter("juanstock_order", DbType.Int32, order_id) });

                    upmemberjuannumber += juanstockcount;
                }
                // For example, 2 sold coupons deleted and 1 used coupon released give -1.
                if (upmemberjuannumber != 0)
                {
                    dicMember["member_juannumber"] = Convert.ToInt16(dicMember["member_juannumber"]) + upmemberjuannumber;
                    updatememlemt += ",member_juannumber=member_juannumber+@member_juannumber";
                    parammember.Add(DBHelper.CreateParameter("member_juannumber", DbType.Int16, upmemberjuannumber));
                }
                // The member row is updated only if at least one fragment was built; member_id is
                // appended last as the WHERE parameter.
                if (updatememlemt.Length > 0)
                {
                    parammember.Add(DBHelper.CreateParameter("member_id", DbType.Int32, dicMember["member_id"]));
                    // Substring(1, Length-1) drops the leading comma of the first fragment.
                    ts.ExecuteNonQuery("update db_member set " + updatememlemt.Substring(1, updatememlemt.Length - 1) + " where member_id=@member_id", parammember.ToArray());
                }


                // Only an owned transaction is committed here, and only then is the cache filled
                // with dicMember, whose values mirror the SQL changes.
                if (tspara == null)
                {
                    ts.TSCommit();

                    if (updatememlemt.Length > 0)
                    {
                        Utils.SetCache("member_" + datas_index + "_" + dicMember["member_id"].ToString(), dicMember);//刷新会员信息
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                if (tspara == null)
                {
                    ts.TSRollback();
                }
                // On failure the member cache is cleared even when the transaction belongs to the
                // caller.
                Utils.SetCache("member_" + datas_index + "_" + dicMember["member_id"].ToString(), null);
                retMod.code = -1;
                retMod.msg = "系统错误";
                return retMod;
            }
            #endregion
            #region 微信通知、短信、发放优惠券

            // Everything from here on runs after the reversal is stored; a failure is only logged
            // and the result is still success.
            try
            {
                // The SMS signature is the company's, replaced by the store's own when that one is
                // non-empty.
                string storesign = dicCompany["company_sign"].ToString();
                if (dicStore.Count > 0)
                {
                    if (dicStore["store_sign"].ToString() != "")
                    {
                        storesign = dicStore["store_sign"].ToString();
                    }
                }
                #region 短信
                // Because && binds tighter than ||, this sends when either the Out flag is set for
                // a non-VIP member without openid2, or the Out2 flag is set. In both cases
                // member_code must also be 11 characters starting with "1" and the store must have
                // SMS credit left; an empty member_code throws in Substring and lands in the catch
                // below.
                if (
                    ((store_send & (long)SendMode.Out) == (long)SendMode.Out && (member_models & (long)Models.VIP) != (long)Models.VIP && member_openid2 == "" || (store_send & (long)SendMode.Out2) == (long)SendMode.Out2)
                    && member_code.Substring(0, 1) == "1"
                    && member_code.Length == 11
                    && Convert.ToInt32(dicStore["store_smsnumbe"]) > 0)
                {


                    // Each part of the text appears only when that amount is non-zero; the closing
                    // balance is stored money plus gift money after the reversal.
                    string smsstr = "尊敬的会员，您的消费已撤销" + (-Convert.ToDecimal(dicOrder["order_money"])).ToString("F2")
                        + "（含" + (order_moneyf + order_moneysongf != 0 ? "储值消费" + ((-order_moneyf - order_moneysongf).ToString("F2")) : "")
                        + (order_pointf != 0 ? "，积分消费" + (-order_pointf).ToString("F2") : "")
                        + (order_xjf != 0 ? "，现金消费" + (order_xjf).ToString("F2") : "")
                        + (order_juanf != 0 ? "，券消费" + (-order_juanf).ToString("F2") + "：" + dicOrder["order_juanfstr"].ToString() : "")
                        + (order_points != 0 ? "），积分奖励" + (-order_points).ToString("F2") : "")
                        + "，余额" + (Convert.ToDecimal(dicdatas["order_moneyy"])+Convert.ToDecimal(dicdatas["order_moneysongy"])).ToString("F2");
                    if (store_sendmsg != "")
                    {
                        smsstr += "，" + store_sendmsg;
                    }
                    SmsSend.SmsYuDingSend(datas_index, member_company, order_store, member_id, member_code, storesign, smsstr, 1);//取消
                }
                #endregion
                #region 微信通知
                // WeChat is used when the store enables Out or OutWeixin and the member is VIP or
                // has openid2.
                if (((store_send & (long)SendMode.Out) == (long)SendMode.Out || (store_send & (long)SendMode.OutWeixin) == (long)SendMode.OutWeixin)
                    && ((member_models & (long)Models.VIP) == (long)Models.VIP || member_openid2 != ""))
                {
                    // The openid2 notice is preferred, but it needs the store's second app id,
                    // secret and template all configured.
                    if (member_openid2 != ""
                        && weixinorder != "" && weixinappid2 != "" && weixinsecret2 != "")
                    {
                        WXMessageBLL.sendOrder(member_company, order_store,
                            member_openid2, "消费撤销", ((Convert.ToDecimal(dicdatas["order_money"]))).ToString("F2"),
                            (Convert.ToDecimal(dicdatas["order_moneyy"]) + Convert.ToDecimal(dicdatas["order_moneysongy"])).ToString("F2"), dicdatas["order_bianhao"].ToString(), storename, weixinappid2, weixinsecret2, weixinorder);
                    }
                    else if ((member_models & (long)Models.VIP) == (long)Models.VIP)
                    {
                        // Otherwise a VIP member gets the other notice on member_openid, with the
                        // negated order_money and the new balance.
                        WXMessageBLL.sendBack(member_company, order_store,
                            member_openid, (Convert.ToDecimal(dicdatas["order_money"])).ToString("F2"), "消费撤销 余额：" + (Convert.ToDecimal(dicdatas["order_moneyy"]) + Convert.ToDecimal(dicdatas["order_moneysongy"])).ToString("F2"), dicdatas["order_bianhao"].ToString(), storename);
                    }
                }
                #endregion

            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }

            #endregion
            #region 返回撤销单
            // Joins the store table twice, once for the order's store and once as store_namemember
            // for order_storemember, plus company, member, the member's second class, login and
            // person for display names.
            string tablename = "db_order with (nolock) left join db_company with (nolock) on company_id=order_company"
                          + " left join db_member with (nolock) on member_id=order_member"
                          + " left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2"
                          + " left join db_store with (nolock) on db_store.store_id=order_store"
                  + " left join db_store as db_storemember with (nolock) on db_storemember.store_id=order_storemember"
                            + " left join db_login with (nolock) on login_id=order_login left join db_person with (nolock) on person_id=order_person";
            string tablekey = "order_id,order_type,order_company,order_store,order_member,order_statu,order_adddate"
                + ",order_money,order_xjf,order_xjtype,order_juanf,order_juanfstr,order_moneyf,order_moneysongf,order_pointf,order_moneys,order_moneysongs,order_points"
                     + ",order_moneyy,order_moneysongy,order_pointy,order_fapiao,order_kaipiao,order_fapiaoy,order_isafter,order_memo,order_bianhao"
                     + ",member_name,member_code,member_sex,member_face,db_store.store_name,db_storemember.store_name as store_namemember,db_store.store_address,db_store.store_tel,company_pinpai,login_name,person_name,db_memberclass2.memberclass_name as memberclass_name2";
            // The result is read back from the database by the new reversal's order_id rather than
            // built from dicdatas, so it carries the joined names.
            retMod.data = DALHelp.SelectKey(datas_index, "order_id", dicdatas["order_id"].ToString(), tablename, tablekey);
            retMod.code = 0;
            retMod.msg = "操作成功";
            return retMod;
            #endregion
        }
    }
}
