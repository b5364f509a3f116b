/*
 * Records a stored-value recharge for one member and sends the related notices. The method checks
 * the session and the member, resolves any cards that receive part of the bonus balance, and runs
 * store rules and balance checks. It then works out the member's new level from cumulative
 * recharges. All database writes share one TSHelper transaction: the main order row, one row per
 * cash-type split, coupon rows from the recharge, upgrade and referrer activities, the member
 * update, and the bonus transfers. The in-memory member dictionaries are kept in step with each
 * SQL increment so the cache matches the database after commit. Only after commit are WeChat and
 * SMS notices sent; a failure there is logged but does not undo the save. The method ends by
 * re-reading the saved order with its joined names as the returned data.
 */
using Newtonsoft.Json;
using CyriFen;
using SqlDao;
using Sms;
using System;
using System.Collections.Generic;
using System.Data;

namespace BLL
{
    public partial class OrderBLL
    {
        /// <summary>
        /// Callers pass orderInfo as column-name/value pairs; the method adds defaults and computed
        /// columns to it, so the caller's dictionary is changed in place. moneysongsList entries
        /// need "card" and "money", and xjtypeList entries need "xjtype" and "money". Each
        /// recipient entry is also filled with that member's id, store and balances.
        /// </summary>
        public static ReturnModel MoneySave(int datas_index, Dictionary<string, object> orderInfo, List<Dictionary<string, object>> moneysongsList, List<Dictionary<string, object>> xjtypeList, string sessionid)
        {
            // login is the return value on every path, including early failures; its data is
            // filled only on success.
            ReturnModel login = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            // An empty session id skips authorization, so loginInfo stays empty and the store rule
            // check below gets "无" as the operator name.
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                login = bLLBase.CheckUserAuthorization(sessionid);
                loginInfo = bLLBase.loginInfo;
                if (login.code != 0)
                {
                    return login;
                }
            }
            // Both flags default to 1 (on) and are removed from orderInfo so they do not go into
            // the order insert as columns.
            int isSms = 1;
            if (orderInfo.ContainsKey("order_issms"))
            {
                isSms = Convert.ToInt16(orderInfo["order_issms"]);
                orderInfo.Remove("order_issms");
            }
            int isjuan = 1;
            if (orderInfo.ContainsKey("order_isjuan"))
            {
                isjuan = Convert.ToInt16(orderInfo["order_isjuan"]);
                orderInfo.Remove("order_isjuan");
            }
            // The member is looked up by the id in order_member; an empty result or a frozen
            // member (member_isok 0) stops the call before anything is written.
            Dictionary<string, object> memberinfo = MemberDao.MemberLoginById(datas_index, orderInfo["order_member"].ToString(), true);
            if (memberinfo.Count == 0)
            {
                login.code = -1;
                login.msg = "会员不存在，操作失败";
                return login;
            }
            if (Convert.ToInt16(memberinfo["member_isok"]) == 0)
            {
                login.code = -1;
                login.msg = "会员已冻结，操作失败";
                return login;
            }
            // Every bonus recipient is resolved by card within order_company before any write, so
            // one unknown card fails the whole call with nothing saved.
            if (moneysongsList.Count > 0)
            {
                foreach (Dictionary<string, object> dir in moneysongsList)
                {
                    Dictionary<string, object> songohter = MemberDao.MemberLoginByCode(datas_index, orderInfo["order_company"].ToString(), dir["card"].ToString());
                    if (songohter.Count == 0)
                    {
                        login.code = -1;
                        login.msg = "分配卡号不存在，请重新输入";
                        return login;
                    }
                    // The recipient's balances are copied as a snapshot for the recipient's own
                    // order row. member_moneysong already includes this transfer, e.g. existing 30
                    // plus money 20 gives 50.
                    dir["member_id"] = songohter["member_id"];
                    dir["member_store"] = songohter["member_store"];
                    dir["member_moneypiaoke"] = songohter["member_moneypiaoke"];
                    dir["member_money"] = songohter["member_money"];
                    dir["member_moneysong"] = Convert.ToDecimal(songohter["member_moneysong"]) + Convert.ToDecimal(dir["money"]);
                    dir["member_point"] = songohter["member_point"];
                }
            }
            List<IDbDataParameter> paralist = new List<IDbDataParameter>();
            string temsql = ""; 
            string memberid = memberinfo["member_id"].ToString();
            string membercode = memberinfo["member_code"].ToString();
            string openid = memberinfo["member_openid"].ToString();
            string openid2 = memberinfo["member_openid2"].ToString();
            // member_models is used as a bit set: bit 32 allows the first WeChat channel for
            // coupon notices, and bit 2 allows it for recharge notices.
            long storeempower = Convert.ToInt64(memberinfo["member_models"]);
            string company = memberinfo["member_company"].ToString();
            Dictionary<string, object> companyinfo = GestDao.CompanyById(datas_index, company, true);
            string store = orderInfo["order_store"].ToString();
            Dictionary<string, object> storeinfo = StoreDao.StoreByID(datas_index, store, true);
            // The store's second app id, secret and templates allow a second WeChat channel; it is
            // used only when the member has openid2 and all of these are non-empty.
            string appId2 = storeinfo["store_appid2"].ToString();
            string appsecret2 = storeinfo["store_secret2"].ToString();
            string rechargeTemplateId = storeinfo["store_model1"].ToString();
            string wxTemplateId2 = storeinfo["store_model5"].ToString();
            string storeaddress = storeinfo["store_address"].ToString();
            string storename = storeinfo["store_name"].ToString();
            // store_send is also a bit set (8, 16 and 32 are tested when sending recharge
            // notices).
            long storesmsmodel = Convert.ToInt64(storeinfo["store_send"]);
            string storesmssign = storeinfo["store_sendmsg"].ToString();
            // store_xjsj 1 leaves cash-payment totals out of the level amount. store_yicisj 1
            // judges the level on this single recharge alone.
            int store_xjsj = Convert.ToInt16(storeinfo["store_xjsj"]);
            int store_yicisj = Convert.ToInt16(storeinfo["store_yicisj"]);
            // Type 2 is the value the level queries below count as recharge orders.
            orderInfo["order_type"] = 2;
            orderInfo["order_storemember"] = memberinfo["member_store"];
            // Missing columns get defaults so the insert has a complete row; values the caller
            // supplied are kept.
            if (!orderInfo.ContainsKey("order_bianhao")) { orderInfo["order_bianhao"] = Utils.CreateID; }
            if (!orderInfo.ContainsKey("order_statu")) { orderInfo["order_statu"] = 2; }
            if (!orderInfo.ContainsKey("order_money")) { orderInfo["order_money"] = 0; }
            if (!orderInfo.ContainsKey("order_moneyf")) { orderInfo["order_moneyf"] = 0; }
            if (!orderInfo.ContainsKey("order_moneysongf")) { orderInfo["order_moneysongf"] = 0; }
            if (!orderInfo.ContainsKey("order_pointf")) { orderInfo["order_pointf"] = 0; }
            if (!orderInfo.ContainsKey("order_xjf")) { orderInfo["order_xjf"] = 0; }
            if (!orderInfo.ContainsKey("order_xjtype")) { orderInfo["order_xjtype"] = ""; }
            if (!orderInfo.ContainsKey("order_juanf")) { orderInfo["order_juanf"] = 0; }
            if (!orderInfo.ContainsKey("order_juanfid")) { orderInfo["order_juanfid"] = ""; }
            if (!orderInfo.ContainsKey("order_juanfstr")) { orderInfo["order_juanfstr"] = ""; }
            if (!orderInfo.ContainsKey("order_moneys")) { orderInfo["order_moneys"] = 0; }
            if (!orderInfo.ContainsKey("order_moneysongs")) { orderInfo["order_moneysongs"] = 0; }
            if (!orderInfo.ContainsKey("order_points")) { orderInfo["order_points"] = 0; }
            if (!orderInfo.ContainsKey("order_adddate")) { orderInfo["order_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"); }
            if (!orderInfo.ContainsKey("order_idfrom")) { orderInfo["order_idfrom"] = 0; }
            if (!orderInfo.ContainsKey("order_tiao")) { orderInfo["order_tiao"] = 0; }
            if (!orderInfo.ContainsKey("order_memo")) { orderInfo["order_memo"] = ""; }
            if (!orderInfo.ContainsKey("order_person")) { orderInfo["order_person"] = 0; }
            if (!orderInfo.ContainsKey("order_login")) { orderInfo["order_login"] = 0; }
            if (!orderInfo.ContainsKey("order_fapiao")) { orderInfo["order_fapiao"] = 0; }
            if (!orderInfo.ContainsKey("order_kaipiao")) { orderInfo["order_kaipiao"] = 0; }
            if (!orderInfo.ContainsKey("order_isafter")) { orderInfo["order_isafter"] = 0; }
            if (!orderInfo.ContainsKey("order_isfirstmoney")) { orderInfo["order_isfirstmoney"] = 0; }
            if (!orderInfo.ContainsKey("order_ticheng")) { orderInfo["order_ticheng"] = 0; }
            if (!orderInfo.ContainsKey("order_member_hebing")) { orderInfo["order_member_hebing"] = 0; }
            if (!orderInfo.ContainsKey("order_moneybegin")) { orderInfo["order_moneybegin"] = 0; }
            if (!orderInfo.ContainsKey("order_isline")) { orderInfo["order_isline"] = 0; }
            if (!orderInfo.ContainsKey("order_xjflg")) { orderInfo["order_xjflg"] = 0; }
            if (!orderInfo.ContainsKey("order_xjparent")) { orderInfo["order_xjparent"] = 0; }

            // These are balances before this order. The level sums and the referrer activity use
            // the pre-order totals, while memberinfo itself is changed below.
            decimal member_moneypiaoke = Convert.ToDecimal(memberinfo["member_moneypiaoke"]);
            decimal member_moneybegin = Convert.ToDecimal(memberinfo["member_moneybegin"]);
            decimal member_money = Convert.ToDecimal(memberinfo["member_money"]);
            decimal member_moneysong = Convert.ToDecimal(memberinfo["member_moneysong"]);
            decimal member_point = Convert.ToDecimal(memberinfo["member_point"]);
            decimal member_moneycount = Convert.ToDecimal(memberinfo["member_moneycount"]);
            decimal member_xjfcount = Convert.ToDecimal(memberinfo["member_xjfcount"]);
            decimal order_moneys = Convert.ToDecimal(orderInfo["order_moneys"]);
            decimal order_moneysongs = Convert.ToDecimal(orderInfo["order_moneysongs"]);
            decimal order_points = Convert.ToDecimal(orderInfo["order_points"]);
            decimal order_kaipiao = Convert.ToDecimal(orderInfo["order_kaipiao"]);
            // The store's recharge rule check runs unless the member is marked member_noxianzhi or
            // the order is an order_tiao entry. A non-zero code aborts with the rule's message.
            if (Convert.ToInt16(memberinfo["member_noxianzhi"]) == 0 && Convert.ToInt16(orderInfo["order_tiao"]) == 0)
            {
                ReturnModel configline = ConfigBLL.ConfigCZ(datas_index, companyinfo, storeinfo, memberinfo, loginInfo.Count == 0 ? "无" : loginInfo["login_name"].ToString(), order_moneys);
                if (configline.code != 0)
                {
                    login.code = -1;
                    login.msg = configline.msg;
                    return login;
                }
            }
            // A zero cumulative recharge total marks this as the member's first recharge.
            if (member_moneycount == 0)
            {
                orderInfo["order_isfirstmoney"] = 1;
            }
            ReturnModel jrrm = new ReturnModel();
            try
            {
                // A negative amount is a deduction and must not exceed the balance. For example,
                // with balance 50 and order_moneys -80, 50 < 80 rejects the order; +80 always
                // passes.
                if (member_money < -order_moneys || member_moneysong < -order_moneysongs)
                {
                    login.code = -1;
                    login.msg = "余额不足，操作失败";
                    return login;
                }
                if (member_point < -order_points)
                {
                    login.code = -1;
                    login.msg = "积分不足，操作失败";
                    return login;
                }
                // Each change is applied twice: to memberinfo for the cache and the snapshot
                // columns, and as an increment fragment in temsql with its parameter. The two must
                // stay equal or the cache drifts from the database.
                if (order_moneys != 0 || order_moneysongs != 0)
                {
                    memberinfo["member_money"] = Convert.ToDecimal(memberinfo["member_money"]) + order_moneys;
                    memberinfo["member_moneysong"] = Convert.ToDecimal(memberinfo["member_moneysong"]) + order_moneysongs;
                    memberinfo["member_moneycount"] = Convert.ToDecimal(memberinfo["member_moneycount"]) + order_moneys;
                    memberinfo["member_moneycountday"] = Convert.ToDecimal(memberinfo["member_moneycountday"]) + order_moneys + order_moneysongs;
                    temsql += ",member_money=member_money+@member_money,member_moneysong=member_moneysong+@member_moneysong,member_moneycount=member_moneycount+@member_money,member_moneycountday=member_moneycountday+@member_money+@member_moneysong";
                    paralist.Add(DBHelper.CreateParameter("member_money", DbType.Decimal, order_moneys));
                    paralist.Add(DBHelper.CreateParameter("member_moneysong", DbType.Decimal, order_moneysongs));
                    // The day, week, month and overall recharge counters move only for orders that
                    // are not order_tiao.
                    if (Convert.ToInt16(orderInfo["order_tiao"]) == 0)
                    {
                        memberinfo["member_moneydaynumbe"] = Convert.ToDecimal(memberinfo["member_moneydaynumbe"]) + 1;
                        memberinfo["member_moneyweeknumbe"] = Convert.ToDecimal(memberinfo["member_moneyweeknumbe"]) + 1;
                        memberinfo["member_moneymonthnumbe"] = Convert.ToDecimal(memberinfo["member_moneymonthnumbe"]) + 1;
                        memberinfo["member_moneynumbe"] = Convert.ToDecimal(memberinfo["member_moneynumbe"]) + 1;
                        temsql += ",member_moneydaynumbe=member_moneydaynumbe+1,member_moneyweeknumbe=member_moneyweeknumbe+1,member_moneymonthnumbe=member_moneymonthnumbe+1,member_moneynumbe=member_moneynumbe+1";
                    }
                }
                if (order_points != 0)
                {
                    memberinfo["member_point"] = Convert.ToDecimal(memberinfo["member_point"]) + order_points;
                    temsql += ",member_point=member_point+@member_points";
                    paralist.Add(DBHelper.CreateParameter("member_points", DbType.Decimal, order_points));
                }
                if (order_kaipiao != 0)
                {
                    memberinfo["member_moneypiaoke"] = Convert.ToDecimal(memberinfo["member_moneypiaoke"]) + order_kaipiao;
                    temsql += ",member_moneypiaoke=member_moneypiaoke+@order_kaipiao";
                    paralist.Add(DBHelper.CreateParameter("order_kaipiao", DbType.Decimal, order_kaipiao));
                }
                // The *y columns store the balances after this order; the SMS and WeChat texts
                // later read the total balance from them.
                orderInfo["order_fapiaoy"] = memberinfo["member_moneypiaoke"];
                orderInfo["order_moneyy"] = memberinfo["member_money"];
                orderInfo["order_moneysongy"] = memberinfo["member_moneysong"];
                orderInfo["order_pointy"] = memberinfo["member_point"];
                //计算是否需要多余返券
                short class2_abso = 0;
                // A null class abso counts as 0. A level is recalculated only when both the class
                // value and the member's own member_abso are 0.
                if (memberinfo["memberclass_abso2"] != DBNull.Value)
                {
                    class2_abso = Convert.ToInt16(memberinfo["memberclass_abso2"]);
                }
                short abso = Convert.ToInt16(memberinfo["member_abso"]);
                if (class2_abso == 0 && abso == 0)
                {
                    // This is the amount compared with level thresholds. Example: cumulative 400 +
                    // cash 100 + opening 50 + this order 200 = 750; with store_xjsj 1 the cash
                    // part is left out, giving 650.
                    decimal sumcanxian = member_moneycount + member_xjfcount + member_moneybegin + order_moneys;
                    if (store_xjsj == 1)
                    {
                        sumcanxian = member_moneycount + member_moneybegin + order_moneys;
                    }
                    // store_style is split on '@'. Field 4 is a start date and field 5 a period in
                    // days; with both present and period > 0, only recharges in the current period
                    // count.
                    string[] styleset = storeinfo["store_style"].ToString().Split('@');
                    if (styleset.Length >= 6 && styleset[4] != "" && styleset[5] != "")
                    {
                        DateTime startdate = Convert.ToDateTime(styleset[4]);
                        int type = Convert.ToInt16(styleset[5]);
                        if (type > 0)
                        {
                            DateTime todaydatetoday = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                            // The start moves forward whole periods while the next step is still
                            // before today. Example: start on day 0, period 30, today day 75: it
                            // moves to 30, then 60, then stops because 90 is not before 75.
                            while (true)
                            {
                                DateTime now = startdate.AddDays(type);
                                if (now < todaydatetoday)
                                {
                                    startdate = now;
                                }
                                else
                                {
                                    break;
                                }
                            }
                            // This sums recharge orders after the period start that are finished
                            // (statu 2). Rows marked xjflg -1 are skipped, so the cash split rows
                            // of an order are not counted on top of their parent.
                            decimal czmoneysum = Convert.ToDecimal(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(order_moneys),0) from db_order with (nolock) where order_member=@order_member and order_adddate>@startdate and order_type=2 and order_statu=2 and order_xjflg<>-1", DBHelper.CreateParameter("startdate", DbType.DateTime, startdate), DBHelper.CreateParameter("order_member", DbType.Int32, memberinfo["member_id"])));
                            sumcanxian = czmoneysum + order_moneys;
                            // Unless store_xjsj is 1, cash amounts from type 1 orders in the same
                            // period are added too.
                            if (store_xjsj == 0)
                            {
                                sumcanxian = sumcanxian + Convert.ToDecimal(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(order_xjf),0) from db_order with (nolock) where order_member=@order_member and order_adddate>@startdate and order_type=1 and order_statu=2", DBHelper.CreateParameter("startdate", DbType.DateTime, startdate), DBHelper.CreateParameter("order_member", DbType.Int32, memberinfo["member_id"])));
                            }
                        }
                    }
                    // Levels come sorted by threshold, highest first, so the first one whose
                    // threshold fits is the highest the member reaches.
                    List<Dictionary<string, object>> listclass = DALHelp.Selects(datas_index, "select memberclass_id,memberclass_money,memberclass_numbe from db_memberclass with (nolock) where memberclass_company=@memberclass_company and memberclass_abso=0 and memberclass_type=2 order by memberclass_money desc,memberclass_numbe desc", DBHelper.CreateParameter("memberclass_company", DbType.Int32, orderInfo["order_company"]));
                    bool flag = true;
                    decimal membermoney = 0;
                    // membermoney is the threshold of the member's current level, or 0 when that
                    // level is not in the list.
                    for (int i = 0; i < listclass.Count; i++)
                    {
                        if (listclass[i]["memberclass_id"].ToString() == memberinfo["member_class2"].ToString())
                        {
                            membermoney = Convert.ToDecimal(listclass[i]["memberclass_money"]);
                        }
                    }
                    // In single-recharge mode only this order counts. If the current level's
                    // threshold is already at or above this amount, no level change is made; a
                    // current level missing from the list leaves the check on.
                    if (store_yicisj == 1)
                    {
                        sumcanxian = order_moneys;
                        for (int i = 0; i < listclass.Count; i++)
                        {
                            if (listclass[i]["memberclass_id"].ToString() == memberinfo["member_class2"].ToString())
                            {
                                if (Convert.ToDecimal(listclass[i]["memberclass_money"]) >= order_moneys)
                                {
                                    flag = false;
                                }
                                break;
                            }
                        }
                    }
                    if (flag)
                    {
                        // Example: thresholds 1000, 500, 100 and an amount of 600 give the 500
                        // level. That level is written even when it equals the current one, and
                        // the upgrade activity runs only when its threshold is above the current
                        // level's. If no threshold fits, nothing changes.
                        for (int i = 0; i < listclass.Count; i++)
                        {
                            if (Convert.ToDecimal(listclass[i]["memberclass_money"]) <= sumcanxian)
                            {
                                memberinfo["member_class2"] = listclass[i]["memberclass_id"];
                                temsql += ",member_class2=@member_class2";
                                paralist.Add(DBHelper.CreateParameter("member_class2", DbType.Int32, listclass[i]["memberclass_id"]));
                                if (membermoney < Convert.ToDecimal(listclass[i]["memberclass_money"]))
                                {
                                    // The upgrade activity's coupons come back in jrrm.list and
                                    // are inserted with the order inside the transaction.
                                    jrrm = ActiveBLL.ActiveSJ(datas_index, memberid, listclass[i]["memberclass_id"].ToString(), 2);
                                }
                                break;
                            }
                        }
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                login.code = -1;
                login.msg = "系统错误";
                return login;
            }

            ReturnModel czrm = new ReturnModel();
            if (isjuan == 1)
            {
                // With order_isjuan 0, no recharge coupons are asked for.
                czrm = ActiveBLL.ActiveCZ(datas_index, memberinfo["member_id"].ToString(), orderInfo["order_store"].ToString(), order_moneys);
            }
            ReturnModel chuanPhone = new ReturnModel();//转发开卡
            Dictionary<string, object> memberinfo2 = new Dictionary<string, object>();
            // The referrer (member_member) is rewarded only while member_tjrjl is 0. It is set to
            // 1 once rewards are granted, so a referrer gets the reward only once per member.
            if (memberinfo["member_member"].ToString() != "0" && Convert.ToInt16(memberinfo["member_tjrjl"]) == 0)
            {
                memberinfo2 = MemberDao.MemberLoginById(datas_index, memberinfo["member_member"].ToString(), true);
                if (memberinfo2.Count > 0)
                {
                    // The activity is given the member's pre-order recharge plus cash totals. Its
                    // list holds coupons for the referrer, and list2/data2 hold coupon notice data
                    // for the member.
                    chuanPhone = ActiveBLL.Active9(datas_index, memberinfo["member_company"].ToString(), memberinfo["member_store"].ToString(), memberinfo["member_laiyuan"].ToString(), 2, member_moneycount + member_xjfcount);
                }
            }
            // Every write from here to TSCommit goes through tsHelper; each failure path calls
            // TSRollback so no part of the recharge is left saved.
            TSHelper tsHelper = new TSHelper(datas_index);
            try
            {
                if (xjtypeList.Count > 0)
                {
                    // The cash splits are joined as type+money pairs with '+', e.g. "A100+B50",
                    // then cut to 50 characters and stored on the parent. xjflg 1 marks that
                    // parent as split.
                    string xjtype = "";
                    foreach (var item in xjtypeList)
                    {
                        xjtype += item["xjtype"].ToString() + item["money"].ToString() + "+";
                    }
                    xjtype = xjtype.Substring(0, xjtype.Length - 1);
                    if (xjtype.Length > 50)
                    {
                        xjtype = xjtype.Substring(0, 50);
                    }
                    orderInfo["order_xjtype"] = xjtype;
                    orderInfo["order_xjflg"] = 1;
                }
                // The main order is inserted first because its id is needed as the parent of the
                // split rows and as the coupon source.
                string orderID = tsHelper.Insert(orderInfo, "db_order", "order_id");
                if (xjtypeList.Count > 0)
                {
                    foreach (var item in xjtypeList)
                    {
                        // While the invoice amount is non-zero, each split row takes its own money
                        // as its invoice amount; a zero-money split sets it to zero for the splits
                        // after it.
                        if (order_kaipiao != 0)
                        {
                            order_kaipiao = Convert.ToDecimal(item["money"]);
                        }
                        Dictionary<string, object> dirorder = new Dictionary<string, object>();
                        // orderInfo has no order_id yet at this point, so the copy can be inserted
                        // as a new row without removing it.
                        foreach (string name in orderInfo.Keys)
                        {
                            object value = orderInfo[name];
                            dirorder.Add(name, value);
                        }
                        dirorder["order_moneys"] = item["money"];
                        dirorder["order_xjtype"] = item["xjtype"];
                        dirorder["order_moneysongs"] = 0;
                        dirorder["order_points"] = 0;
                        dirorder["order_money"] = item["money"];
                        dirorder["order_kaipiao"] = order_kaipiao;
                        //现金行
                        dirorder["order_xjflg"] = -1;
                        dirorder["order_xjparent"] = orderID;
                        tsHelper.Insert(dirorder, "db_order");
                    }
                }
                orderInfo["order_id"] = orderID;
                int junnumber = 0;
                // Coupons from the recharge and upgrade activities are tied to this order and
                // counted. The first failed insert rolls back everything, including the order
                // rows.
                foreach (var dir in (List<Dictionary<string, object>>)czrm.list)
                {
                    dir["juanstock_orderfrom"] = orderID;
                    junnumber += Convert.ToInt32(dir["juanstock_number"]);
                    login = JuanStockInsert(datas_index, dir, 0, 0, "", tsHelper);
                    if (login.code != 0)
                    {
                        tsHelper.TSRollback();
                        return login;
                    }
                }
                foreach (var dir in (List<Dictionary<string, object>>)jrrm.list)
                {
                    dir["juanstock_orderfrom"] = orderID;
                    junnumber += Convert.ToInt32(dir["juanstock_number"]);
                    login = JuanStockInsert(datas_index, dir, 0, 0, "", tsHelper);
                    if (login.code != 0)
                    {
                        tsHelper.TSRollback();
                        return login;
                    }
                }
                // The member's coupon count rises by the number of coupons granted; memberinfo
                // changes with it so the cache agrees.
                if (junnumber != 0)
                {
                    memberinfo["member_juannumber"] = Convert.ToInt16(memberinfo["member_juannumber"]) + junnumber;
                    temsql += ",member_juannumber=member_juannumber+@member_juannumber";
                    paralist.Add(DBHelper.CreateParameter("member_juannumber", DbType.Int16, junnumber));
                }
                if (((List<Dictionary<string, object>>)chuanPhone.list).Count > 0)
                {
                    memberinfo["member_tjrjl"] = 1;
                    temsql += ",member_tjrjl=1";
                }
                // member_id is added last as the WHERE parameter. Every fragment in temsql starts
                // with a comma, so it can follow member_selldate=getdate() directly.
                paralist.Add(DBHelper.CreateParameter("member_id", DbType.Int32, memberinfo["member_id"]));
                tsHelper.ExecuteNonQuery("update db_member set member_selldate=getdate()" + temsql + " where member_id=@member_id", paralist.ToArray());

                // Each recipient's bonus balance is raised and an order row is written for them.
                // The row uses the snapshot taken earlier, so its *y columns already include the
                // transfer.
                foreach (var dir in moneysongsList)//分配赠送余额
                {
                    tsHelper.ExecuteNonQuery("update db_member set member_moneysong=member_moneysong+@money where member_id=@member_id",
                        DBHelper.CreateParameter("member_id", DbType.Int32, dir["member_id"]), DBHelper.CreateParameter("money", DbType.Decimal, Convert.ToDecimal(dir["money"])));
                    Dictionary<string, object> dirorder = new Dictionary<string, object>();
                    foreach (string name in orderInfo.Keys)
                    {
                        object value = orderInfo[name];
                        dirorder.Add(name, value);
                    }
                    dirorder["order_member"] = dir["member_id"];
                    dirorder["order_money"] = dir["money"];
                    dirorder["order_moneys"] = 0;
                    dirorder["order_moneysongs"] = dir["money"];
                    dirorder["order_points"] = 0;
                    dirorder["order_kaipiao"] = 0;
                    dirorder["order_fapiaoy"] = dir["member_moneypiaoke"];
                    dirorder["order_moneyy"] = dir["member_money"];
                    dirorder["order_moneysongy"] = dir["member_moneysong"];
                    dirorder["order_pointy"] = dir["member_point"];
                    dirorder["order_storemember"] = dir["member_store"];
                    dirorder["order_isfirstmoney"] = 0;
                    // order_id was set on orderInfo after the first insert, so the copy must drop
                    // it before inserting a new row.
                    dirorder.Remove("order_id");
                    tsHelper.Insert(dirorder, "db_order");
                }
                // Referrer coupons are re-pointed to the referrer's id and store. The referrer's
                // coupon count is then raised in the same transaction.
                if (((List<Dictionary<string, object>>)chuanPhone.list).Count > 0 && memberinfo2.Count > 0)
                {
                    junnumber = 0;
                    foreach (var dir in (List<Dictionary<string, object>>)chuanPhone.list)
                    {
                        junnumber += Convert.ToInt32(dir["juanstock_number"]);
                        dir["juanstock_member"] = memberinfo2["member_id"];
                        dir["juanstock_store"] = memberinfo2["member_store"];
                        login = JuanStockInsert(datas_index, dir, 0, 0, "", tsHelper);
                        if (login.code != 0)
                        {
                            tsHelper.TSRollback();
                            return login;
                        }
                    }
                    if (junnumber > 0)
                    {
                        tsHelper.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber+@juannumber where member_id=@member_id",
                            DBHelper.CreateParameter("member_id", DbType.Int32, memberinfo2["member_id"]), DBHelper.CreateParameter("juannumber", DbType.Int16, junnumber));
                        memberinfo2["member_juannumber"] = Convert.ToInt16(memberinfo2["member_juannumber"]) + junnumber;
                        // The referrer's cache entry is written before commit, so a later rollback
                        // would leave the cache ahead of the database.
                        Utils.SetCache("member_" + datas_index.ToString() + "_" + memberinfo2["member_id"].ToString(), memberinfo2);
                    }

                }
                // The member's cache is refreshed only after a successful commit, from the
                // memberinfo kept in step with every SQL increment.
                tsHelper.TSCommit();
                Utils.SetCache("member_" + datas_index.ToString() + "_" + memberinfo["member_id"].ToString(), memberinfo);
                foreach (var dir in moneysongsList)//分配赠送余额
                {
                    // Each recipient is fetched again after commit with the third argument false,
                    // unlike the earlier lookups that pass true.
                    MemberDao.MemberLoginById(datas_index, dir["member_id"].ToString(), false);
                }
            }
            catch (Exception e)
            {
                // Any exception inside the transaction rolls back all writes and returns a generic
                // error.
                Log.WriteSysLog(e.ToString());
                tsHelper.TSRollback();
                login.code = -1;
                login.msg = "系统错误";
                return login;
            }
            // Notices run after commit. Their exceptions are only logged, and the call still
            // reports success.
            try
            {
                // A non-empty store signature overrides the company signature for SMS.
                string storesign = companyinfo["company_sign"].ToString();
                if (storeinfo.Count > 0)
                {
                    if (storeinfo["store_sign"].ToString() != "")
                    {
                        storesign = storeinfo["store_sign"].ToString();
                    }
                }
                if (((List<Dictionary<string, object>>)czrm.list).Count > 0)
                {
                    string tuisong = ((Dictionary<string, object>)czrm.data)["rule_memo"].ToString();
                    // This is true when the rule sends automatically and the member can get WeChat
                    // (bit 32 or an openid2), or when the rule forces WeChat. The second-account
                    // template is used when fully configured; otherwise the older template is used
                    // only with bit 32.
                    if (!(Convert.ToInt16(((Dictionary<string, object>)czrm.data)["rule_sendauto"]) != 1 || ((storeempower & 32) != 32 && openid2 == "")) || Convert.ToInt16(((Dictionary<string, object>)czrm.data)["rule_sendwx"]) == 1)
                    {
                        if (openid2 != "" && wxTemplateId2 != "" && appId2 != "" && appsecret2 != "")
                        {
                            WXMessageBLL.sendActive(company, store, openid2, "优惠券领取", ((Dictionary<string, object>)czrm.data)["keyword1"].ToString(), storename, storeaddress, appId2, appsecret2, wxTemplateId2);
                        }
                        else if ((storeempower & 32) == 32)
                        {
                            WXMessageBLL.sendJuanWX(company, store, openid, ((Dictionary<string, object>)czrm.data)["keyword1"].ToString(), ((Dictionary<string, object>)czrm.data)["keyword2"].ToString(), storename);
                        }
                    }
                    // SMS goes out when the rule sends automatically and no WeChat channel exists,
                    // or when the rule forces SMS. The store must have SMS count left and the
                    // member code must be 11 characters starting with "1"; an empty rule text
                    // sends nothing.
                    if (((Convert.ToInt16(((Dictionary<string, object>)czrm.data)["rule_sendauto"]) == 1 && ((storeempower & 32) != 32 && openid2 == "")) || Convert.ToInt16(((Dictionary<string, object>)czrm.data)["rule_sendsms"]) == 1) && (Convert.ToInt32(storeinfo["store_smsnumbe"]) > 0 && membercode.Substring(0, 1) == "1" && membercode.Length == 11))
                    {
                        if (tuisong != "")
                        {
                            bool result = SmsSend.SmsJuanSend(datas_index, company, store, memberid, membercode, storesign, tuisong, 1);
                        }
                    }
                }
                // The upgrade activity's coupons follow the same WeChat and SMS rules as the
                // recharge coupons.
                if (((List<Dictionary<string, object>>)jrrm.list).Count > 0)
                {
                    string tuisong = ((Dictionary<string, object>)jrrm.data)["rule_memo"].ToString();
                    if (!(Convert.ToInt16(((Dictionary<string, object>)jrrm.data)["rule_sendauto"]) != 1 || ((storeempower & 32) != 32 && openid2 == "")) || Convert.ToInt16(((Dictionary<string, object>)jrrm.data)["rule_sendwx"]) == 1)
                    {
                        if (openid2 != "" && wxTemplateId2 != "" && appId2 != "" && appsecret2 != "")
                        {
                            WXMessageBLL.sendActive(company, store, openid2, "优惠券领取", ((Dictionary<string, object>)jrrm.data)["keyword1"].ToString(), storename, storeaddress, appId2, appsecret2, wxTemplateId2);
                        }
                        else if ((storeempower & 32) == 32)
                        {
                            WXMessageBLL.sendJuanWX(company, store, openid, ((Dictionary<string, object>)jrrm.data)["keyword1"].ToString(), ((Dictionary<string, object>)jrrm.data)["keyword2"].ToString(), storename);
                        }
                    }
                    if (((Convert.ToInt16(((Dictionary<string, object>)jrrm.data)["rule_sendauto"]) == 1 && ((storeempower & 32) != 32 && openid2 == "")) || Convert.ToInt16(((Dictionary<string, object>)jrrm.data)["rule_sendsms"]) == 1) && (Convert.ToInt32(storeinfo["store_smsnumbe"]) > 0 && membercode.Substring(0, 1) == "1" && membercode.Length == 11))
                    {
                        if (tuisong != "")
                        {
                            bool result = SmsSend.SmsJuanSend(datas_index, company, store, memberid, membercode, storesign, tuisong, 1);
                        }
                    }
                }
                // Referrer coupon notices are checked against the referrer's own member_models,
                // openids and code, not the paying member's.
                if (((List<Dictionary<string, object>>)chuanPhone.list).Count > 0)
                {
                    string tuisong = ((Dictionary<string, object>)chuanPhone.data)["rule_memo"].ToString();
                    string tjr_openid = memberinfo2["member_openid"].ToString();
                    string tjr_openid2 = memberinfo2["member_openid2"].ToString();
                    long tjr_models = Convert.ToInt64(memberinfo2["member_models"]);
                    string tjr_code = memberinfo2["member_code"].ToString();
                    string tjr_id = memberinfo2["member_id"].ToString();
                    if (!(Convert.ToInt16(((Dictionary<string, object>)chuanPhone.data)["rule_sendauto"]) != 1 || ((tjr_models & 32) != 32 && tjr_openid2 == "")) || Convert.ToInt16(((Dictionary<string, object>)chuanPhone.data)["rule_sendwx"]) == 1)
                    {
                        if (tjr_openid2 != "" && wxTemplateId2 != "" && appId2 != "" && appsecret2 != "")
                        {
                            WXMessageBLL.sendActive(company, store, tjr_openid2, "优惠券领取", ((Dictionary<string, object>)chuanPhone.data)["keyword1"].ToString(), storename, storeaddress, appId2, appsecret2, wxTemplateId2);
                        }
                        else if ((tjr_models & 32) == 32)
                        {
                            WXMessageBLL.sendJuanWX(company, store, tjr_openid, ((Dictionary<string, object>)chuanPhone.data)["keyword1"].ToString(), ((Dictionary<string, object>)chuanPhone.data)["keyword2"].ToString(), storename);
                        }
                    }
                    if (((Convert.ToInt16(((Dictionary<string, object>)chuanPhone.data)["rule_sendauto"]) == 1 && ((tjr_models & 32) != 32 && tjr_openid2 == "")) || Convert.ToInt16(((Dictionary<string, object>)chuanPhone.data)["rule_sendsms"]) == 1) && (Convert.ToInt32(storeinfo["store_smsnumbe"]) > 0 && tjr_code.Substring(0, 1) == "1" && tjr_code.Length == 11))
                    {
                        if (tuisong != "")
                        {
                            bool result = SmsSend.SmsJuanSend(datas_index, company, store, tjr_id, tjr_code, storesign, tuisong, 1);
                        }
                    }
                }
                // list2/data2 from the referrer activity are coupons for the paying member, so the
                // member's own channels are used.
                if (((List<Dictionary<string, object>>)chuanPhone.list2).Count > 0)
                {
                    string tuisong = ((Dictionary<string, object>)chuanPhone.data2)["rule_memo"].ToString();
                    if (!(Convert.ToInt16(((Dictionary<string, object>)chuanPhone.data2)["rule_sendauto"]) != 1 || ((storeempower & 32) != 32 && openid2 == "")) || Convert.ToInt16(((Dictionary<string, object>)chuanPhone.data2)["rule_sendwx"]) == 1)
                    {
                        if (openid2 != "" && wxTemplateId2 != "" && appId2 != "" && appsecret2 != "")
                        {
                            WXMessageBLL.sendActive(company, store, openid2, "优惠券领取", ((Dictionary<string, object>)chuanPhone.data2)["keyword1"].ToString(), storename, storeaddress, appId2, appsecret2, wxTemplateId2);
                        }
                        else if ((storeempower & 32) == 32)
                        {
                            WXMessageBLL.sendJuanWX(company, store, openid, ((Dictionary<string, object>)chuanPhone.data2)["keyword1"].ToString(), ((Dictionary<string, object>)chuanPhone.data2)["keyword2"].ToString(), storename);
                        }
                    }
                    if (((Convert.ToInt16(((Dictionary<string, object>)chuanPhone.data2)["rule_sendauto"]) == 1 && ((storeempower & 32) != 32 && openid2 == "")) || Convert.ToInt16(((Dictionary<string, object>)chuanPhone.data2)["rule_sendsms"]) == 1) && (Convert.ToInt32(storeinfo["store_smsnumbe"]) > 0 && membercode.Substring(0, 1) == "1" && membercode.Length == 11))
                    {
                        if (tuisong != "")
                        {
                            bool result = SmsSend.SmsJuanSend(datas_index, company, store, memberid, membercode, storesign, tuisong, 1);
                        }
                    }
                }
                // Because && binds tighter than ||, the recharge SMS goes out when store bit 32 is
                // set and the member has neither bit 2 nor openid2, or when store bit 8 is set.
                // The SMS count, the code shape and isSms must also pass.
                if (((storesmsmodel & 32) == 32 && ((storeempower & 2) != 2 && openid2 == "") || (storesmsmodel & 8) == 8) && (membercode.Substring(0, 1) == "1" && membercode.Length == 11 && Convert.ToInt32(storeinfo["store_smsnumbe"]) > 0) && isSms == 1)
                {
                    // Example: recharge 100, bonus 20, balances after 300 and 50, no points. The
                    // text ends "…储值成功100.00，赠送20.00，余额350.00"; bonus and point parts appear only
                    // when positive.
                    string cankao = "尊敬的会员，您已储值成功" + order_moneys.ToString("F2") + (order_moneysongs > 0 ? "，赠送" + order_moneysongs.ToString("F2") : "") + "，余额" + (Convert.ToDecimal(orderInfo["order_moneyy"]) + Convert.ToDecimal(orderInfo["order_moneysongy"])).ToString("F2") + (order_points > 0 ? "，赠送积分" + order_points.ToString("G0") + "，积分余额" + Convert.ToDecimal(orderInfo["order_pointy"]).ToString("G0") : "");
                    if (storesmssign != "")
                    {
                        cankao = cankao + "，" + storesmssign;
                    }
                    bool result = SmsSend.SmsYuDingSend(datas_index, company, store, memberid, membercode, storesign, cankao, 1);
                }
                // The WeChat recharge notice needs store bit 32 or 16 and a reachable member (bit
                // 2 or openid2); the second-account template is preferred when fully configured.
                if (((storesmsmodel & 32) == 32 || (storesmsmodel & 16) == 16) && ((storeempower & 2) == 2 || openid2 != "") && isSms == 1)
                {
                    if (openid2 != "" && rechargeTemplateId != "" && appId2 != "" && appsecret2 != "")
                    {
                        WXMessageBLL.sendOrder(company, store, openid2, "储值充值", (order_moneys + order_moneysongs).ToString("F2"), (Convert.ToDecimal(orderInfo["order_moneyy"]) + Convert.ToDecimal(orderInfo["order_moneysongy"])).ToString("F2"), orderInfo["order_bianhao"].ToString(), storename, appId2, appsecret2, rechargeTemplateId);
                    }
                    else if ((storeempower & 2) == 2)
                    {
                        WXMessageBLL.sendMoney(company, store, openid, order_moneys.ToString("F2"), order_moneysongs.ToString("F2"), (Convert.ToDecimal(orderInfo["order_moneyy"]) + Convert.ToDecimal(orderInfo["order_moneysongy"])).ToString("F2"), orderInfo["order_bianhao"].ToString(), storename);
                    }
                }
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
            }
            //返回数据
            string sql = "db_order with (nolock) left join db_company with (nolock) on company_id=order_company left join db_member with (nolock) on member_id=order_member left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 left join db_store with (nolock) on db_store.store_id=order_store left join db_store as db_storemember with (nolock) on db_storemember.store_id=order_storemember left join db_login with (nolock) on login_id=order_login left join db_person with (nolock) on person_id=order_person";
            string filed = "order_id,order_type,order_company,order_store,order_member,order_statu,order_adddate,order_money,order_xjf,order_xjtype,order_juanf,order_juanfstr,order_moneyf,order_moneysongf,order_pointf,order_moneys,order_moneysongs,order_points,order_moneyy,order_moneysongy,order_pointy,order_fapiao,order_kaipiao,order_fapiaoy,order_isafter,order_memo,order_bianhao,member_name,member_code,member_sex,member_face,db_store.store_name,db_storemember.store_name as store_namemember,db_store.store_address,db_store.store_tel,company_pinpai,login_name,person_name,db_memberclass2.memberclass_name as memberclass_name2";
            login.data = DALHelp.SelectKey(datas_index, "order_id", orderInfo["order_id"].ToString(), sql, filed);
            login.code = 0;
            login.msg = "操作成功";
            return login;
        }
    }
}
