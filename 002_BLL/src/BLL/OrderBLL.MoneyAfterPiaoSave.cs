/*
 * Reverses a completed stored-value order in MoneyAfter and records an invoice order in PiaoSave,
 * both in the same way. Each loads the member, checks the member's balances, and applies the
 * changes twice: once in the in-memory memberinfo dictionary and once as fragments appended to
 * updatestr with matching parameters in dataparams. Inside a TSHelper transaction each then
 * inserts a db_order row, sends one combined db_member update, and overwrites the member cache
 * with memberinfo. Each finally returns the new order re-read through a joined select. MoneyAfter
 * also recomputes the member's member_class2 level and sends SMS or WeChat notices after the
 * commit.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CyriFen;
using SqlDao;

namespace BLL
{
    public partial class OrderBLL
    {


        /// <summary>
        /// Reverses order order_id by writing an opposite db_order row that links back through
        /// order_idfrom. It subtracts the order's money, song money, points and kaipiao amounts
        /// from the member and marks the original row order_statu 3. It returns code 0 with the new
        /// row in data, or code -1 with a message. An empty sessionid skips the authorization check
        /// entirely.
        /// </summary>
        public static ReturnModel MoneyAfter(int datas_index, string order_id, string sessionid)
        {
            //先判断合法性
            ReturnModel Retur = new ReturnModel();
            // Stays empty when no session is given, so order_login is written as 0 on the reversal
            // rows.
            Dictionary<string, object> loginfo = new Dictionary<string, object>();
            // Retur is replaced by the authorization result; on success its code is 0 and its
            // fields are overwritten further down.
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                Retur = bllbase.CheckUserAuthorization(sessionid);
                loginfo = bllbase.loginInfo;
                if (Retur.code != 0)
                {
                    return Retur;
                }
            }

            #region 开始计算

            Dictionary<string, object> Newinfo = new Dictionary<string, object>();

            // An empty dictionary means no db_order row has this order_id.
            Dictionary<string, object> orderinfo = DALHelp.SelectKey(datas_index, "order_id", order_id, "db_order", "*");
            if (orderinfo.Count == 0)
            {
                Retur.code = -1;
                Retur.msg = "订单不存在，操作失败";
                return Retur;
            }
            // Only orders with order_statu 2 that are not already reversals (order_isafter 1) can
            // be reversed. The same status test is repeated inside the transaction to catch
            // changes made after this read.
            if (Convert.ToInt16(orderinfo["order_statu"]) != 2 || Convert.ToInt16(orderinfo["order_isafter"]) == 1)
            {
                Retur.code = -1;
                Retur.msg = "当前订单状态不允许撤销，操作失败";
                return Retur;
            }

            // The order's own member is loaded, not the logged-in user. The trailing true is
            // passed through as shown.
            Dictionary<string, object> memberinfo = SqlDao.MemberDao.MemberLoginById(datas_index, orderinfo["order_member"].ToString(), true);
            if (memberinfo.Count == 0)
            {
                Retur.code = -1;
                Retur.msg = "会员不存在，操作失败";
                return Retur;
            }

            // Every member change appends ",column=expression" to updatestr and adds its
            // parameters to dataparams. The leading comma is removed before the single UPDATE is
            // run.
            List<IDbDataParameter> dataparams = new List<IDbDataParameter>();
            string updatestr = "";
            string member_id = memberinfo["member_id"].ToString();
            string member_code = memberinfo["member_code"].ToString();
            string member_openid = memberinfo["member_openid"].ToString();
            string member_openid2 = memberinfo["member_openid2"].ToString();
            long member_models = Convert.ToInt64(memberinfo["member_models"]);
            string member_company = memberinfo["member_company"].ToString();

            // companyinfo supplies company_sign, the default SMS signature that a non-empty
            // store_sign replaces.
            Dictionary<string, object> companyinfo = SqlDao.GestDao.CompanyById(datas_index, member_company, true);


            string order_store = orderinfo["order_store"].ToString();
            // The order's store supplies the WeChat credentials, the send-mode bit flags and the
            // level options read below.
            Dictionary<string, object> get_storeinfo = SqlDao.StoreDao.StoreByID(datas_index, order_store, true);
            string appid2 = get_storeinfo["store_appid2"].ToString();
            string secret2 = get_storeinfo["store_secret2"].ToString();
            string model2 = get_storeinfo["store_model2"].ToString();
            string store_name = get_storeinfo["store_name"].ToString();
            long store_send = Convert.ToInt64(get_storeinfo["store_send"]);
            string store_sendmsg = get_storeinfo["store_sendmsg"].ToString();
            // store_xjsj and store_yicisj are 0/1 switches used only in the level recalculation.
            int store_xjsj = Convert.ToInt16(get_storeinfo["store_xjsj"]);
            int store_yicisj = Convert.ToInt16(get_storeinfo["store_yicisj"]);

            // These are the member figures before this reversal; the level calculation below uses
            // them and subtracts order_moneys itself.
            decimal member_moneypiaoke = Convert.ToDecimal(memberinfo["member_moneypiaoke"]);
            decimal member_moneybegin = Convert.ToDecimal(memberinfo["member_moneybegin"]);
            decimal member_money = Convert.ToDecimal(memberinfo["member_money"]);
            decimal member_moneysong = Convert.ToDecimal(memberinfo["member_moneysong"]);
            decimal member_point = Convert.ToDecimal(memberinfo["member_point"]);

            decimal member_moneycount = Convert.ToDecimal(memberinfo["member_moneycount"]);
            decimal member_xjfcount = Convert.ToDecimal(memberinfo["member_xjfcount"]);

            decimal order_moneys = Convert.ToDecimal(orderinfo["order_moneys"]);
            decimal order_moneysongs = Convert.ToDecimal(orderinfo["order_moneysongs"]);
            decimal order_points = Convert.ToDecimal(orderinfo["order_points"]);
            decimal order_kaipiao = Convert.ToDecimal(orderinfo["order_kaipiao"]);

            // Any conversion or query failure in this block returns a "system error" before
            // anything is written. Balances are checked first: the member must still hold at least
            // the order's money, song money and points, or the reversal is refused.
            try
            {
                //判断资金是否够
                if (member_money < order_moneys || member_moneysong < order_moneysongs)
                {
                    Retur.code = -1;
                    Retur.msg = "余额不足，操作失败";
                    return Retur;
                }
                if (member_point < order_points)
                {
                    Retur.code = -1;
                    Retur.msg = "积分不足，操作失败";
                    return Retur;
                }


                // The in-memory updates mirror the SQL so that the cached member and the order
                // snapshots match what the UPDATE produces.
                if (order_moneys != 0 || order_moneysongs != 0)
                {
                    memberinfo["member_money"] = Convert.ToDecimal(memberinfo["member_money"]) - order_moneys;
                    memberinfo["member_moneysong"] = Convert.ToDecimal(memberinfo["member_moneysong"]) - order_moneysongs;
                    memberinfo["member_moneycount"] = Convert.ToDecimal(memberinfo["member_moneycount"]) - order_moneys;
                    // member_moneycountday loses both the money and the song amount, while
                    // member_moneycount loses only the money amount. For example, moneys 100 and
                    // moneysongs 20 take 120 and 100 off them, respectively.
                    memberinfo["member_moneycountday"] = Convert.ToDecimal(memberinfo["member_moneycountday"]) - order_moneys - order_moneysongs;

                    // The subtraction happens in SQL against the stored column, so the UPDATE does
                    // not overwrite the column with the earlier read value.
                    updatestr += ",member_money=member_money-@member_money,member_moneysong=member_moneysong-@member_moneysong,member_moneycount=member_moneycount-@member_money,member_moneycountday=member_moneycountday-@member_money-@member_moneysong";
                    dataparams.Add(DBHelper.CreateParameter("member_money", DbType.Decimal, order_moneys));
                    dataparams.Add(DBHelper.CreateParameter("member_moneysong", DbType.Decimal, order_moneysongs));
                    // Only orders with order_tiao 0 count toward the day, week, month and total
                    // counters, so only those take one off each counter.
                    if (Convert.ToInt16(orderinfo["order_tiao"]) == 0)
                    {
                        memberinfo["member_moneydaynumbe"] = Convert.ToDecimal(memberinfo["member_moneydaynumbe"]) - 1;
                        memberinfo["member_moneyweeknumbe"] = Convert.ToDecimal(memberinfo["member_moneyweeknumbe"]) - 1;
                        memberinfo["member_moneymonthnumbe"] = Convert.ToDecimal(memberinfo["member_moneymonthnumbe"]) - 1;
                        memberinfo["member_moneynumbe"] = Convert.ToDecimal(memberinfo["member_moneynumbe"]) - 1;

                        updatestr += ",member_moneydaynumbe=member_moneydaynumbe-1,member_moneyweeknumbe=member_moneyweeknumbe-1,member_moneymonthnumbe=member_moneymonthnumbe-1,member_moneynumbe=member_moneynumbe-1";
                    }
                }
                if (order_points != 0)
                {
                    memberinfo["member_point"] = Convert.ToDecimal(memberinfo["member_point"]) - order_points;
                    // The parameter is named member_points so that it does not clash with other
                    // parameter names in the same UPDATE.
                    updatestr += ",member_point=member_point-@member_points";
                    dataparams.Add(DBHelper.CreateParameter("member_points", DbType.Decimal, order_points));
                }
                // order_kaipiao is returned from member_moneypiaoke; the reversal row stores it
                // negated.
                if (order_kaipiao != 0)
                {
                    memberinfo["member_moneypiaoke"] = Convert.ToDecimal(memberinfo["member_moneypiaoke"]) - order_kaipiao;
                    updatestr += ",member_moneypiaoke=member_moneypiaoke-@order_kaipiao";
                    dataparams.Add(DBHelper.CreateParameter("order_kaipiao", DbType.Decimal, order_kaipiao));
                }

                // The "y" fields record the member's balances after this reversal, read from the
                // already-updated memberinfo.
                Newinfo.Add("order_fapiaoy", memberinfo["member_moneypiaoke"]);
                Newinfo.Add("order_moneyy", memberinfo["member_money"]);
                Newinfo.Add("order_moneysongy", memberinfo["member_moneysong"]);
                Newinfo.Add("order_pointy", memberinfo["member_point"]);

                // The reversal row is type 2 like the original, flagged order_isafter 1, and given
                // status 3. The flag is what the status guard above rejects on a second attempt.
                Newinfo.Add("order_type", 2);
                Newinfo.Add("order_isafter", 1);
                Newinfo.Add("order_statu", 3);
                Newinfo.Add("order_company", orderinfo["order_company"]);
                Newinfo.Add("order_store", orderinfo["order_store"]);
                Newinfo.Add("order_member", orderinfo["order_member"]);
                Newinfo.Add("order_storemember", orderinfo["order_storemember"]);
                // Amount fields are negated copies of the original's. An order_money of 250 is
                // written as -250, so sums over both rows come to zero.
                Newinfo.Add("order_money", -Convert.ToDecimal(orderinfo["order_money"]));
                Newinfo.Add("order_moneyf", -Convert.ToDecimal(orderinfo["order_moneyf"]));
                Newinfo.Add("order_moneysongf", -Convert.ToDecimal(orderinfo["order_moneysongf"]));
                Newinfo.Add("order_pointf", -Convert.ToDecimal(orderinfo["order_pointf"]));
                Newinfo.Add("order_xjf", -Convert.ToDecimal(orderinfo["order_xjf"]));
                Newinfo.Add("order_xjtype", orderinfo["order_xjtype"]);
                Newinfo.Add("order_juanf", -Convert.ToDecimal(orderinfo["order_juanf"]));
                Newinfo.Add("order_juanfid", orderinfo["order_juanfid"]);
                Newinfo.Add("order_juanfstr", orderinfo["order_juanfstr"]);
                Newinfo.Add("order_moneys", -Convert.ToDecimal(orderinfo["order_moneys"]));
                Newinfo.Add("order_moneysongs", -Convert.ToDecimal(orderinfo["order_moneysongs"]));
                Newinfo.Add("order_points", -Convert.ToDecimal(orderinfo["order_points"]));
                Newinfo.Add("order_adddate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                // order_idfrom links this row to the reversed order, whose id is passed as
                // order_id.
                Newinfo.Add("order_idfrom", orderinfo["order_id"]);
                Newinfo.Add("order_tiao", orderinfo["order_tiao"]);
                Newinfo.Add("order_memo", "");
                Newinfo.Add("order_person", orderinfo["order_person"]);
                // The operator's login_id is recorded when a session was checked; otherwise 0 is
                // recorded.
                Newinfo.Add("order_login", loginfo.Count > 0 ? loginfo["login_id"] : 0);
                Newinfo.Add("order_fapiao", -Convert.ToDecimal(orderinfo["order_fapiao"]));
                Newinfo.Add("order_kaipiao", -Convert.ToDecimal(orderinfo["order_kaipiao"]));
                Newinfo.Add("order_isfirstmoney", orderinfo["order_isfirstmoney"]);
                Newinfo.Add("order_ticheng", -Convert.ToDecimal(orderinfo["order_ticheng"]));
                Newinfo.Add("order_member_hebing", orderinfo["order_member_hebing"]);
                Newinfo.Add("order_moneybegin", -Convert.ToDecimal(orderinfo["order_moneybegin"]));
                // The reversal gets its own new order_bianhao; that number is the one quoted in
                // the WeChat notices.
                Newinfo.Add("order_bianhao", Utils.CreateID);
                Newinfo.Add("order_isline", orderinfo["order_isline"]);
                Newinfo.Add("order_xjflg", orderinfo["order_xjflg"]);
                Newinfo.Add("order_xjparent", orderinfo["order_xjparent"]);


                // A DBNull memberclass_abso2 counts as 0. The level is recalculated only when both
                // this flag and member_abso are 0.
                short memberclass_abso2 = 0;
                if (memberinfo["memberclass_abso2"] != DBNull.Value)
                {
                    memberclass_abso2 = Convert.ToInt16(memberinfo["memberclass_abso2"]);
                }
                short memberclass_abso = Convert.ToInt16(memberinfo["member_abso"]);

                if (memberclass_abso2 == 0 && memberclass_abso == 0)
                {
                    // money2 is the spending total that decides the level after this order is
                    // taken away. For example, moneycount 1000, xjfcount 200, moneybegin 100 and
                    // order_moneys 300 give 1000. With store_xjsj 1 the xjfcount part is left out,
                    // which gives 800.
                    decimal money2 = member_moneycount + member_xjfcount + member_moneybegin - order_moneys; //充值金额加现金单
                    if (store_xjsj == 1)//门店设置只有充值享受特殊等级
                    {
                        money2 = member_moneycount + member_moneybegin - order_moneys;
                    }

                    // store_style is an '@'-separated string. Parts 4 and 5 hold a cycle start
                    // date and a step count. When either is missing or empty, money2 from above is
                    // kept.
                    string[] t_style = get_storeinfo["store_style"].ToString().Split('@');
                    if (t_style.Length >= 6 && t_style[4] != "" && t_style[5] != "")
                    {
                        DateTime zhouqi = Convert.ToDateTime(t_style[4]);
                        int zhouqi_month = Convert.ToInt16(t_style[5]);
                        if (zhouqi_month > 0)
                        {
                            // Converting today's date to a string and back yields today at
                            // midnight, with no time part.
                            DateTime d_now = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                            // The start moves forward by zhouqi_month days until the next step
                            // would reach today. For example, a start 10 days ago with a step of 3
                            // moves to 7, 4, then 1 day ago, and stops there because the next step
                            // lands 2 days ahead.
                            while (true)
                            {
                                DateTime t_time = zhouqi.AddDays(zhouqi_month);
                                if (t_time < d_now)
                                {
                                    zhouqi = t_time;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            // The original order still has order_statu 2 here, because the status
                            // update comes later. Its order_moneys is therefore inside money3 and
                            // is subtracted on the next line. with (nolock) reads uncommitted
                            // rows.
                            decimal money3 = Convert.ToDecimal(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(order_moneys),0) from db_order with (nolock) where order_member=@order_member and order_adddate>@startdate and order_type=2 and order_statu=2 and order_xjflg<>-1", DBHelper.CreateParameter("startdate", DbType.DateTime, zhouqi), DBHelper.CreateParameter("order_member", DbType.Int32, memberinfo["member_id"])));
                            money2 = money3 - order_moneys;
                            // With store_xjsj 0, order_xjf from type 1 orders in the same cycle is
                            // added to the level total.
                            if (store_xjsj == 0)
                            {
                                money2 += Convert.ToDecimal(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(order_xjf),0) from db_order with (nolock) where order_member=@order_member and order_adddate>@startdate and order_type=1 and order_statu=2", DBHelper.CreateParameter("startdate", DbType.DateTime, zhouqi), DBHelper.CreateParameter("order_member", DbType.Int32, memberinfo["member_id"])));
                            }
                        }
                    }

                    //判断是否为一次消费 一次消费清0后不再算等级
                    bool t_flg = true;
                    // With store_yicisj 1, the level is recalculated only when the reversal leaves
                    // member_moneycount at exactly 0. In that case money2 is 0 and only classes
                    // priced at 0 or below can match. Otherwise member_class2 is left as it is.
                    if (store_yicisj == 1)
                    {
                        money2 = member_moneycount - order_moneys;
                        if (money2 != 0)
                        {
                            t_flg = false;
                        }
                    }

                    if (t_flg)
                    {
                        // Only this company's classes with memberclass_abso 0 and type 2 are
                        // considered, ordered from the highest memberclass_money down.
                        List<Dictionary<string, object>> GestList = DALHelp.Selects(datas_index, "select memberclass_id,memberclass_money,memberclass_numbe from db_memberclass with (nolock) where memberclass_company=@memberclass_company and memberclass_abso=0 and memberclass_type=2 order by memberclass_money desc,memberclass_numbe desc", DBHelper.CreateParameter("memberclass_company", DbType.Int32, orderinfo["order_company"]));

                        bool memberclass_isok = false;
                        // The first class whose threshold is at or below money2 is taken. For
                        // example, with thresholds 5000, 2000 and 500, a money2 of 1200 selects
                        // the 500 class.
                        for (int i = 0; i < GestList.Count; i++)
                        {
                            if (Convert.ToDecimal(GestList[i]["memberclass_money"]) <= money2)
                            {
                                memberclass_isok = true;
                                memberinfo["member_class2"] = GestList[i]["memberclass_id"];
                                updatestr += ",member_class2=@member_class2";
                                dataparams.Add(DBHelper.CreateParameter("member_class2", DbType.Int32, GestList[i]["memberclass_id"]));
                                break;
                            }
                        }
                        // When no threshold is reached, including when the list is empty,
                        // member_class2 is reset to 0.
                        if (!memberclass_isok)
                        {
                            memberinfo["member_class2"] = 0;
                            updatestr += ",member_class2=0";
                        }
                    }
                }



            }
            catch (Exception ex)
            {
                // Failures before the transaction leave the database and the cache untouched.
                Log.WriteSysLog(ex.ToString());
                Retur.code = -1;
                Retur.msg = "系统错误";
                return Retur;
            }


            // All writes from here to TSCommit belong to one transaction on datas_index.
            TSHelper TS = new TSHelper(datas_index);
            try
            {
                //写支出记录
                if (TS.ExecuteNonQuery("update db_order set order_statu=3 where order_id=@order_id and order_statu=2", DBHelper.CreateParameter("order_id", DbType.Int32, order_id)) == 0)
                {
                    // No row was changed, so the order left status 2 after it was read above.
                    // Nothing is written, and the member cache entry is cleared so that the next
                    // read reloads it.
                    TS.TSRollback();
                    Utils.SetCache("member_" + datas_index + "_" + memberinfo["member_id"].ToString(), null);
                    Retur.code = -1;
                    Retur.msg = "当前订单状态不允许撤销，操作失败";
                    return Retur;
                }

                // The key returned by Insert becomes the reversal's order_id and is used for the
                // final select.
                Newinfo["order_id"] = TS.Insert(Newinfo, "db_order", "order_id");

                // When order_xjflg is "1", child orders whose order_xjparent is this order and
                // whose status is 2 are also set to 3. Each child gets its own reversal row.
                if (orderinfo["order_xjflg"].ToString() == "1")
                {
                    // "output inserted.*" returns each updated child row, so the reversal rows are
                    // built from the child rows as they stood at update time.
                    DataTable DTXJOrder = TS.ExecuteReader("update db_order set order_statu=3 output inserted.* where order_xjparent=@order_xjparent and order_statu=2", DBHelper.CreateParameter("order_xjparent", DbType.Int32, order_id));
                    foreach (System.Data.DataRow dr in DTXJOrder.Rows)
                    {
                        Dictionary<string, object> Order = new Dictionary<string, object>();
                        // The children's snapshots repeat the member balances computed for the
                        // parent. No change to the member is added to updatestr for the children's
                        // amounts.
                        Order.Add("order_fapiaoy", memberinfo["member_moneypiaoke"]);
                        Order.Add("order_moneyy", memberinfo["member_money"]);
                        Order.Add("order_moneysongy", memberinfo["member_moneysong"]);
                        Order.Add("order_pointy", memberinfo["member_point"]);

                        Order.Add("order_type", 2);
                        Order.Add("order_isafter", 1);
                        Order.Add("order_statu", 3);
                        Order.Add("order_company", dr["order_company"]);
                        Order.Add("order_store", dr["order_store"]);
                        Order.Add("order_member", dr["order_member"]);
                        Order.Add("order_storemember", dr["order_storemember"]);
                        Order.Add("order_money", -Convert.ToDecimal(dr["order_money"]));
                        Order.Add("order_moneyf", -Convert.ToDecimal(dr["order_moneyf"]));
                        Order.Add("order_moneysongf", -Convert.ToDecimal(dr["order_moneysongf"]));
                        Order.Add("order_pointf", -Convert.ToDecimal(dr["order_pointf"]));
                        Order.Add("order_xjf", -Convert.ToDecimal(dr["order_xjf"]));
                        Order.Add("order_xjtype", dr["order_xjtype"]);
                        Order.Add("order_juanf", -Convert.ToDecimal(dr["order_juanf"]));
                        Order.Add("order_juanfid", dr["order_juanfid"]);
                        Order.Add("order_juanfstr", dr["order_juanfstr"]);
                        Order.Add("order_moneys", -Convert.ToDecimal(dr["order_moneys"]));
                        Order.Add("order_moneysongs", -Convert.ToDecimal(dr["order_moneysongs"]));
                        Order.Add("order_points", -Convert.ToDecimal(dr["order_points"]));
                        Order.Add("order_adddate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                        Order.Add("order_idfrom", dr["order_id"]);
                        Order.Add("order_tiao", dr["order_tiao"]);
                        Order.Add("order_memo", "");
                        Order.Add("order_person", dr["order_person"]);
                        Order.Add("order_login", loginfo.Count > 0 ? loginfo["login_id"] : 0);
                        Order.Add("order_fapiao", -Convert.ToDecimal(dr["order_fapiao"]));
                        Order.Add("order_kaipiao", -Convert.ToDecimal(dr["order_kaipiao"]));
                        Order.Add("order_isfirstmoney", dr["order_isfirstmoney"]);
                        Order.Add("order_ticheng", -Convert.ToDecimal(dr["order_ticheng"]));
                        Order.Add("order_member_hebing", dr["order_member_hebing"]);
                        Order.Add("order_moneybegin", -Convert.ToDecimal(dr["order_moneybegin"]));
                        Order.Add("order_bianhao", Utils.CreateID);
                        Order.Add("order_isline", dr["order_isline"]);
                        Order.Add("order_xjflg", dr["order_xjflg"]);
                        Order.Add("order_xjparent", dr["order_xjparent"]);

                        // Child reversals are inserted without asking for their new key.
                        TS.Insert(Order, "db_order");
                    }
                }



                int num = 0;
                // Rows in db_juanstock with status 0 that came from this order are deleted. The
                // count deleted is made negative in num, so deleting 3 rows lowers
                // member_juannumber by 3.
                int num2 = TS.ExecuteNonQuery("delete from db_juanstock where juanstock_orderfrom=@juanstock_orderfrom and juanstock_statu=0", DBHelper.CreateParameter("juanstock_orderfrom", DbType.Int32, order_id));
                num = num - num2;
                if (num != 0)
                {
                    memberinfo["member_juannumber"] = Convert.ToInt16(memberinfo["member_juannumber"]) + num;
                    updatestr += ",member_juannumber=member_juannumber+@member_juannumber";
                    dataparams.Add(DBHelper.CreateParameter("member_juannumber", DbType.Int16, num));
                }

                // Substring(1) drops the leading comma. For example, ",a=a-@a,b=0" becomes
                // "a=a-@a,b=0". member_id is added to the parameters last, for the WHERE clause.
                if (updatestr.Length > 0)
                {
                    dataparams.Add(DBHelper.CreateParameter("member_id", DbType.Int32, memberinfo["member_id"]));
                    TS.ExecuteNonQuery("update db_member set " + updatestr.Substring(1, updatestr.Length - 1) + " where member_id=@member_id", dataparams.ToArray());

                    // The cache receives memberinfo before the commit. The catch below clears that
                    // entry if anything later fails.
                    Utils.SetCache("member_" + datas_index + "_" + memberinfo["member_id"], memberinfo);//写入会员缓存
                }

                // Once this commit returns, the reversal is final; the notification failures below
                // are only logged.
                TS.TSCommit();
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                // The rollback undoes the status change, the inserts, the deletion and the member
                // update together.
                TS.TSRollback();
                Utils.SetCache("member_" + datas_index + "_" + memberinfo["member_id"].ToString(), null);
                Retur.code = -1;
                Retur.msg = "系统错误";
                return Retur;
            }



            // Notifications run after the commit, so a send failure cannot undo the reversal.
            try
            {
                // store_sign replaces the company signature only when the store row exists and the
                // value is non-empty.
                string store_sign = companyinfo["company_sign"].ToString();
                if (get_storeinfo.Count > 0)
                {
                    if (get_storeinfo["store_sign"].ToString() != "")
                    {
                        store_sign = get_storeinfo["store_sign"].ToString();
                    }
                }
                // An SMS is sent when either the store has the Out bit, the member lacks the VIP
                // bit and has no member_openid2, or the store has the Out2 bit. In addition,
                // member_code must be 11 characters starting with "1", and store_smsnumbe must be
                // above 0.
                if ((((store_send & (long)SendMode.Out) == (long)SendMode.Out && ((member_models & (long)Models.VIP) != (long)Models.VIP) && member_openid2 == "" || (store_send & (long)SendMode.Out2) == (long)SendMode.Out2) && (member_code.Substring(0, 1) == "1" && member_code.Length == 11)) && Convert.ToInt32(get_storeinfo["store_smsnumbe"]) > 0)
                {
                    //短信
                    string sendmsg2 = "尊敬的会员，您的储值已撤销" + (-order_moneys).ToString("F2") + "，余额" + (Convert.ToDecimal(Newinfo["order_moneyy"]) + Convert.ToDecimal(Newinfo["order_moneysongy"])).ToString("F2");
                    // The amount is shown as -order_moneys in F2 format, and the balance is money
                    // plus song money after the reversal. The store's own text is appended when it
                    // is set.
                    if (store_sendmsg != "")
                    {
                        sendmsg2 = sendmsg2 + "，" + store_sendmsg;
                    }
                    Sms.SmsSend.SmsYuDingSend(datas_index, member_company, order_store, member_id, member_code, store_sign, sendmsg2, 1);
                }
                // A WeChat notice needs the Out or OutWeixin bit on the store and either the VIP
                // bit or a member_openid2 on the member.
                if ((((store_send & (long)SendMode.Out) == (long)SendMode.Out || ((store_send & (long)SendMode.OutWeixin) == (long)SendMode.OutWeixin)) && (((member_models & (long)Models.VIP) == (long)Models.VIP) || member_openid2 != "")))
                {
                    // sendOrder is used only when member_openid2 and all three of the store's
                    // model2, appid2 and secret2 values are present.
                    if ((member_openid2 != "" && model2 != "") && (appid2 != "" && secret2 != ""))
                    {

                        WXMessageBLL.sendOrder(member_company, order_store, member_openid2, "储值撤销", (-order_moneys).ToString("F2"), (Convert.ToDecimal(Newinfo["order_moneyy"]) + Convert.ToDecimal(Newinfo["order_moneysongy"])).ToString("F2"), Newinfo["order_bianhao"].ToString(), store_name, appid2, secret2, model2);
                    }
                    else if ((member_models & (long)Models.VIP) == (long)Models.VIP)
                    {
                        // Otherwise VIP members are notified through sendBack using member_openid.
                        WXMessageBLL.sendBack(member_company, order_store, member_openid, (-order_moneys).ToString("F2"), "储值撤销 余额：" + (Convert.ToDecimal(Newinfo["order_moneyy"]) + Convert.ToDecimal(Newinfo["order_moneysongy"])).ToString("F2"), Newinfo["order_bianhao"].ToString(), store_name);
                    }
                }
            }
            catch (Exception ex)
            {
                // Errors here are logged only, and the method still reports success.
                Log.WriteSysLog(ex.ToString());
            }


            //给前台返回单条记录
            string order_joinstr = "db_order with (nolock) left join db_company with (nolock) on company_id=order_company left join db_member with (nolock) on member_id=order_member left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 left join db_store with (nolock) on db_store.store_id=order_store left join db_store as db_storemember with (nolock) on db_storemember.store_id=order_storemember left join db_login with (nolock) on login_id=order_login left join db_person with (nolock) on person_id=order_person";
            string order_selectstr = "order_id,order_type,order_company,order_store,order_member,order_statu,order_adddate,order_money,order_xjf,order_xjtype,order_juanf,order_juanfstr,order_moneyf,order_moneysongf,order_pointf,order_moneys,order_moneysongs,order_points,order_moneyy,order_moneysongy,order_pointy,order_fapiao,order_kaipiao,order_fapiaoy,order_isafter,order_memo,order_bianhao,member_name,member_code,member_sex,member_face,db_store.store_name,db_storemember.store_name as store_namemember,db_store.store_address,db_store.store_tel,company_pinpai,login_name,person_name,db_memberclass2.memberclass_name as memberclass_name2";
            // The new reversal row is re-read with store, member, login, person and class names
            // joined in, and returned as a single dictionary.
            Retur.data = DALHelp.SelectKey(datas_index, "order_id", Newinfo["order_id"].ToString(), order_joinstr, order_selectstr);


            Retur.code = 0;
            Retur.msg = "操作成功";
            return Retur;
            #endregion
        }

        /// <summary>
        /// Records an invoice order for orderInfo's member. It fills in any missing fields and
        /// moves order_fapiao from member_moneypiaoke to member_moneypiao. The order row and the
        /// member update are committed together. orderInfo is changed in place and must contain
        /// order_member.
        /// </summary>
        public static ReturnModel PiaoSave(int datas_index, Dictionary<string, object> orderInfo, string sessionid)
        {
            //先判断合法性
            ReturnModel Retur = new ReturnModel();
            Dictionary<string, object> loginfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                Retur = bllbase.CheckUserAuthorization(sessionid);
                loginfo = bllbase.loginInfo;
                if (Retur.code != 0)
                {
                    return Retur;
                }
            }

            // A missing member ends the call before any defaults are filled in.
            Dictionary<string, object> memberinfo = SqlDao.MemberDao.MemberLoginById(datas_index, orderInfo["order_member"].ToString(), true);
            if (memberinfo.Count == 0)
            {
                Retur.code = -1;
                Retur.msg = "会员不存在，操作失败";
                return Retur;
            }


            // A member_isok of 0 blocks the invoice.
            if (Convert.ToInt16(memberinfo["member_isok"]) == 0)//0为冻结
            {
                Retur.code = -1;
                Retur.msg = "会员已冻结，操作失败";
                return Retur;
            }
            List<IDbDataParameter> dataparams = new List<IDbDataParameter>();
            string updatestr = "";


            {
                // order_type is always forced to 3 and order_storemember is always taken from the
                // member, whatever the caller passed.
                orderInfo["order_type"] = 3;
                orderInfo["order_storemember"] = memberinfo["member_store"];
                // Each default below applies only when the key is absent, so a caller's value,
                // even null, is kept.
                if (!orderInfo.ContainsKey("order_bianhao"))
                {
                    orderInfo["order_bianhao"] = Utils.CreateID;
                }

                if (!orderInfo.ContainsKey("order_statu"))
                {
                    orderInfo["order_statu"] = 2;
                }
                if (!orderInfo.ContainsKey("order_money"))
                {
                    orderInfo["order_money"] = 0;
                }
                if (!orderInfo.ContainsKey("order_moneyf"))
                {
                    orderInfo["order_moneyf"] = 0;
                }
                if (!orderInfo.ContainsKey("order_moneysongf"))
                {
                    orderInfo["order_moneysongf"] = 0;
                }
                if (!orderInfo.ContainsKey("order_pointf"))
                {
                    orderInfo["order_pointf"] = 0;
                }
                if (!orderInfo.ContainsKey("order_xjf"))
                {
                    orderInfo["order_xjf"] = 0;
                }
                if (!orderInfo.ContainsKey("order_xjtype"))
                {
                    orderInfo["order_xjtype"] = "";
                }
                if (!orderInfo.ContainsKey("order_juanf"))
                {
                    orderInfo["order_juanf"] = 0;
                }
                if (!orderInfo.ContainsKey("order_juanfid"))
                {
                    orderInfo["order_juanfid"] = "";
                }
                if (!orderInfo.ContainsKey("order_juanfstr"))
                {
                    orderInfo["order_juanfstr"] = "";
                }
                if (!orderInfo.ContainsKey("order_moneys"))
                {
                    orderInfo["order_moneys"] = 0;
                }
                if (!orderInfo.ContainsKey("order_moneysongs"))
                {
                    orderInfo["order_moneysongs"] = 0;
                }
                if (!orderInfo.ContainsKey("order_points"))
                {
                    orderInfo["order_points"] = 0;
                }
                // A missing order_adddate defaults to the current local time.
                if (!orderInfo.ContainsKey("order_adddate"))
                {
                    orderInfo["order_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                if (!orderInfo.ContainsKey("order_idfrom"))
                {
                    orderInfo["order_idfrom"] = 0;
                }
                if (!orderInfo.ContainsKey("order_tiao"))
                {
                    orderInfo["order_tiao"] = 0;
                }
                if (!orderInfo.ContainsKey("order_memo"))
                {
                    orderInfo["order_memo"] = "";
                }
                if (!orderInfo.ContainsKey("order_person"))
                {
                    orderInfo["order_person"] = 0;
                }
                if (!orderInfo.ContainsKey("order_login"))
                {
                    orderInfo["order_login"] = 0;
                }
                if (!orderInfo.ContainsKey("order_fapiao"))
                {
                    orderInfo["order_fapiao"] = 0;
                }
                if (!orderInfo.ContainsKey("order_kaipiao"))
                {
                    orderInfo["order_kaipiao"] = 0;
                }
                if (!orderInfo.ContainsKey("order_isafter"))
                {
                    orderInfo["order_isafter"] = 0;
                }
                if (!orderInfo.ContainsKey("order_isfirstmoney"))
                {
                    orderInfo["order_isfirstmoney"] = 0;
                }
                if (!orderInfo.ContainsKey("order_ticheng"))
                {
                    orderInfo["order_ticheng"] = 0;
                }
                if (!orderInfo.ContainsKey("order_member_hebing"))
                {
                    orderInfo["order_member_hebing"] = 0;
                }
                if (!orderInfo.ContainsKey("order_moneybegin"))
                {
                    orderInfo["order_moneybegin"] = 0;
                }

                if (!orderInfo.ContainsKey("order_isline"))
                {
                    orderInfo["order_isline"] = 0;
                }
                if (!orderInfo.ContainsKey("order_xjflg"))
                {
                    orderInfo["order_xjflg"] = 0;
                }
                if (!orderInfo.ContainsKey("order_xjparent"))
                {
                    orderInfo["order_xjparent"] = 0;
                }

                //判断资金是否够
                decimal member_moneypiaoke = Convert.ToDecimal(memberinfo["member_moneypiaoke"]);
                // order_fapiao is 0 when the caller omitted it, so an order with no invoice amount
                // passes the check and leaves the member unchanged.
                decimal order_fapiao = Convert.ToDecimal(orderInfo["order_fapiao"]);

                try
                {
                    // The invoice may not exceed member_moneypiaoke; the equal amount is allowed.
                    if (member_moneypiaoke < order_fapiao)
                    {
                        Retur.code = -1;
                        Retur.msg = "可开票金额不足，操作失败";
                        return Retur;
                    }


                    // The amount moves between the two columns in SQL and in memberinfo alike. For
                    // example, piaoke 500 and fapiao 200 leave piaoke 300 with piao up 200, and
                    // order_fapiaoy is recorded as 300.
                    if (order_fapiao != 0)
                    {
                        memberinfo["member_moneypiaoke"] = Convert.ToDecimal(memberinfo["member_moneypiaoke"]) - order_fapiao;
                        memberinfo["member_moneypiao"] = Convert.ToDecimal(memberinfo["member_moneypiao"]) + order_fapiao;
                        updatestr += ",member_moneypiaoke=member_moneypiaoke-@order_fapiao,member_moneypiao=member_moneypiao+@order_fapiao";
                        dataparams.Add(DBHelper.CreateParameter("order_fapiao", DbType.Decimal, order_fapiao));
                    }

                    // The "y" snapshots store balances after the invoice amount has been taken
                    // off.
                    orderInfo["order_fapiaoy"] = memberinfo["member_moneypiaoke"];
                    orderInfo["order_moneyy"] = memberinfo["member_money"];
                    orderInfo["order_moneysongy"] = memberinfo["member_moneysong"];
                    orderInfo["order_pointy"] = memberinfo["member_point"];


                }
                catch (Exception ex)
                {
                    Log.WriteSysLog(ex.ToString());
                    Retur.code = -1;
                    Retur.msg = "系统错误";
                    return Retur;
                }


                // The order insert and the member update share one transaction.
                TSHelper TS = new TSHelper(datas_index);
                try
                {
                    //写订单记录
                    string order_id = TS.Insert(orderInfo, "db_order", "order_id");
                    // The new key is stored back into orderInfo for the final select.
                    orderInfo["order_id"] = order_id;

                    // When order_fapiao is 0, updatestr is empty, so neither db_member nor the
                    // cache is touched.
                    if (updatestr.Length > 0)
                    {
                        dataparams.Add(DBHelper.CreateParameter("member_id", DbType.Int32, memberinfo["member_id"]));
                        TS.ExecuteNonQuery("update db_member set " + updatestr.Substring(1, updatestr.Length - 1) + " where member_id=@member_id", dataparams.ToArray());

                        Utils.SetCache("member_" + datas_index + "_" + memberinfo["member_id"], memberinfo);//写入会员缓存
                    }

                    TS.TSCommit();

                }
                catch (Exception ex)
                {
                    Log.WriteSysLog(ex.ToString());
                    // After a rollback the cache keeps whatever memberinfo held if SetCache had
                    // already run.
                    TS.TSRollback();
                    Retur.code = -1;
                    Retur.msg = "系统错误";
                    return Retur;
                }

                //最后给前台返回单条记录
                string order_joinstr = "db_order with (nolock) left join db_company with (nolock) on company_id=order_company left join db_member with (nolock) on member_id=order_member left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 left join db_store with (nolock) on db_store.store_id=order_store left join db_store as db_storemember with (nolock) on db_storemember.store_id=order_storemember left join db_login with (nolock) on login_id=order_login left join db_person with (nolock) on person_id=order_person";
                string order_selectstr = "order_id,order_type,order_company,order_store,order_member,order_statu,order_adddate,order_money,order_xjf,order_xjtype,order_juanf,order_juanfstr,order_moneyf,order_moneysongf,order_pointf,order_moneys,order_moneysongs,order_points,order_moneyy,order_moneysongy,order_pointy,order_fapiao,order_kaipiao,order_fapiaoy,order_isafter,order_memo,order_bianhao,member_name,member_code,member_sex,member_face,db_store.store_name,db_storemember.store_name as store_namemember,db_store.store_address,db_store.store_tel,company_pinpai,login_name,person_name,db_memberclass2.memberclass_name as memberclass_name2";
                // The saved order is returned through the same joined select that MoneyAfter uses.
                Retur.data = DALHelp.SelectKey(datas_index, "order_id", orderInfo["order_id"].ToString(), order_joinstr, order_selectstr);

                Retur.code = 0;
                Retur.msg = "操作成功";
                return Retur;

            }
        }
    }
}
