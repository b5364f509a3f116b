/*
 * Records one member sale in db_order and applies its effects to the member's db_member row,
 * inside a TSHelper transaction. The flow is as follows. It checks the session, member, store and
 * consumption limits. It fills order defaults and splits the balance deduction between
 * member_money and member_moneysong. It computes award points and the class upgrade, then asks
 * ActiveBLL for juan rewards. Only after these checks does it open or reuse the transaction. In
 * that transaction it inserts the parent order, any per-payment child rows and the juan stock
 * rows, marks used juan, and applies one accumulated UPDATE to the member. After commit it
 * refreshes the member cache, sends WeChat or SMS notices outside the transaction, and returns the
 * saved order read back with its joined names.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using CyriFen;
using SqlDao;
using System.Web;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL
{
    public partial class OrderBLL
    {
        /// <summary>
        /// 销售保存
        /// </summary>
        /// <param name="orderInfo"></param>
        /// <param name="xjtypeList"></param>
        /// <param name="sessionid"></param>
        /// <param name="tspara"></param>
        /// <returns></returns>
        public static ReturnModel SellSave(int datas_index, Dictionary<string, object> orderInfo,List<Dictionary<string, object>> xjtypeList
            ,string sessionid, TSHelper tspara = null)
        {
            // result is returned as is on early failures; JuanStockInsert calls later overwrite
            // it. Its code and msg are only reset to success at the very end.
            ReturnModel result = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            // An empty sessionid skips authorization entirely, leaving loginInfo empty; the limit
            // check below then receives a fixed placeholder instead of login_name.
            if (sessionid != "")
            {
                // CheckUserAuthorization also fills bllbase.loginInfo, so loginInfo must be read
                // after that call; a non-zero code aborts before any data is read.
                BLLBase bllbase = new BLLBase(datas_index);
                result = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (result.code != 0)
                {
                    return result;
                }
            }
            // order_issms defaults to 1 and gates both order notices at the end. It is removed
            // from orderInfo so the dictionary later passed to ts.Insert carries no such key.
            int order_issms = 1;
            if (orderInfo.ContainsKey("order_issms"))
            {
                order_issms = Convert.ToInt16(orderInfo["order_issms"]);
                orderInfo.Remove("order_issms");
            }
            // The member is looked up by order_member; an empty dictionary means no such member
            // and stops the sale before anything else is loaded.
            Dictionary<string, object> memberInfo = MemberDao.MemberLoginById(datas_index, orderInfo["order_member"].ToString(), true);
            if (memberInfo.Count == 0)
            {
                result.code = -1;
                result.msg = "会员不存在，操作失败";
                return result;
            }
            // member_isok equal to 0 rejects the sale; any other value lets it through.
            if (Convert.ToInt16(memberInfo["member_isok"]) == 0)
            {
                result.code = -1;
                result.msg = "会员已冻结，操作失败";
                return result;
            }
            // param and strwhere collect SET fragments and their parameters for the single
            // db_member UPDATE issued inside the transaction. Every fragment starts with a comma
            // because it is appended after member_selldate=getdate().
            List<IDbDataParameter> param = new List<IDbDataParameter>();
            string strwhere = "";
            // These member fields are copied out before memberInfo is changed below, so later
            // checks and notices use the values read at the start.
            string member_id = memberInfo["member_id"].ToString();
            string member_code = memberInfo["member_code"].ToString();
            string member_openid = memberInfo["member_openid"].ToString();
            string member_openid2 = memberInfo["member_openid2"].ToString();
            long member_models = Convert.ToInt64(memberInfo["member_models"]);
            string member_company = memberInfo["member_company"].ToString();
            // Company and store rows are loaded for the limit check, the notice signature and the
            // WeChat/SMS settings. The store fields below are indexed directly, so a store without
            // these keys throws here, outside any try block.
            Dictionary<string, object> companyInfo = GestDao.CompanyById(datas_index, member_company, true);
            string store_id = orderInfo["order_store"].ToString();
            Dictionary<string, object> storeInfo = StoreDao.StoreByID(datas_index, store_id, true);
            string store_appid2 = storeInfo["store_appid2"].ToString();
            string store_secret2 = storeInfo["store_secret2"].ToString();
            string store_model3 = storeInfo["store_model3"].ToString();
            string store_model5 = storeInfo["store_model5"].ToString();
            string store_address = storeInfo["store_address"].ToString();
            string store_name = storeInfo["store_name"].ToString();
            long store_send = Convert.ToInt64(storeInfo["store_send"]);
            string store_sendmsg = storeInfo["store_sendmsg"].ToString();
            int store_xjsj = Convert.ToInt16(storeInfo["store_xjsj"]);
            int store_yicisj = Convert.ToInt16(storeInfo["store_yicisj"]);
            int store_xjpiao = Convert.ToInt16(storeInfo["store_xjpiao"]);
            // Every order saved here is stored with order_type 1. The upgrade queries below sum
            // order_type 2 rows for order_moneys and order_type 1 rows for order_xjf.
            orderInfo["order_type"] = 1;
            orderInfo["order_storemember"] = memberInfo["member_store"];
            // The defaults that follow fill only keys the caller left out, so caller-provided
            // values always win. Every later Convert call on orderInfo relies on these keys
            // existing.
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
            // order_adddate defaults to the current local time, formatted as text rather than
            // stored as a DateTime value.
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
            // order_xjflg and order_xjparent default to 0. They change only when several payments
            // are given: the parent then gets order_xjflg 1, and each child gets -1 plus the
            // parent id in order_xjparent.
            if (!orderInfo.ContainsKey("order_xjflg"))
            {
                orderInfo["order_xjflg"] = 0;
            }
            if (!orderInfo.ContainsKey("order_xjparent"))
            {
                orderInfo["order_xjparent"] = 0;
            }
            // Balances and running totals are taken from the member row as loaded. They serve as
            // the sufficiency limits for this order and, for member_moneycount, member_xjfcount
            // and member_moneybegin, as the base of the upgrade total.
            decimal member_moneypiaoke = Convert.ToDecimal(memberInfo["member_moneypiaoke"]);
            decimal member_moneybegin = Convert.ToDecimal(memberInfo["member_moneybegin"]);
            decimal member_money = Convert.ToDecimal(memberInfo["member_money"]);
            decimal member_moneysong = Convert.ToDecimal(memberInfo["member_moneysong"]);
            decimal member_point = Convert.ToDecimal(memberInfo["member_point"]);
            decimal member_moneycount = Convert.ToDecimal(memberInfo["member_moneycount"]);
            decimal member_xjfcount = Convert.ToDecimal(memberInfo["member_xjfcount"]);
            // The order amounts are parsed once here. order_moneyf and order_moneysongf may be
            // rewritten below by the balance split, and order_points by the class award rate.
            decimal order_moneyf = Convert.ToDecimal(orderInfo["order_moneyf"]);
            decimal order_moneysongf = Convert.ToDecimal(orderInfo["order_moneysongf"]);
            decimal order_pointf = Convert.ToDecimal(orderInfo["order_pointf"]);
            decimal order_xjf = Convert.ToDecimal(orderInfo["order_xjf"]);
            decimal order_points = Convert.ToDecimal(orderInfo["order_points"]);
            decimal order_juanf = Convert.ToDecimal(orderInfo["order_juanf"]);
            decimal order_kaipiao = Convert.ToDecimal(orderInfo["order_kaipiao"]);
            //在限制内
            if (Convert.ToInt16(memberInfo["member_noxianzhi"])==0 && Convert.ToInt16(orderInfo["order_tiao"]) == 0)
            {
                // ConfigXF runs only when member_noxianzhi and order_tiao are both 0. It receives
                // the cash, balance and point amounts before the balance split is applied, and any
                // non-zero code stops the sale with its message.
                ReturnModel rm_xf = ConfigBLL.ConfigXF(datas_index, companyInfo,storeInfo,memberInfo
                    , loginInfo.Count==0?"无":loginInfo["login_name"].ToString()
                           ,order_xjf,order_moneyf,order_pointf);
                if (rm_xf.code != 0)
                {
                    result.code = -1;
                    result.msg = rm_xf.msg;
                    return result;
                }
            }
            // rmjuan_active stays an empty ReturnModel unless a class upgrade below calls
            // ActiveSJ; its list is inserted as juan stock later.
            ReturnModel rmjuan_active = new ReturnModel();
            // The untruncated order_juanfid is kept here, so every listed id is marked as used
            // later even when the stored column value is cut to 500 characters.
            string jh_order_juanfid = orderInfo["order_juanfid"].ToString();
            try
            {
                // order_juanfid and order_juanfstr are capped at 500 and 200 characters before the
                // insert, presumably to fit their columns.
                if (orderInfo["order_juanfid"].ToString().Length > 500)
                {
                    orderInfo["order_juanfid"] = orderInfo["order_juanfid"].ToString().Substring(0, 500);
                }
                if (orderInfo["order_juanfstr"].ToString().Length > 200)
                {
                    orderInfo["order_juanfstr"] = orderInfo["order_juanfstr"].ToString().Substring(0, 200);
                }
                // At least one non-zero amount or a non-empty order_juanfid is required; otherwise
                // the sale is rejected as carrying no data.
                if (order_moneyf != 0 || order_moneysongf != 0 || order_pointf != 0 || order_xjf != 0 || order_juanf != 0 ||order_points!=0 || orderInfo["order_juanfid"].ToString().Length > 0)
                {
                    //按比例扣余额
                    decimal jh_order_moneyf = order_moneyf;
                    // When order_tiao is 0, the caller gave no order_moneysongf and the member has
                    // any balance, the requested order_moneyf is treated as a total and split by
                    // balance share. Example: member_money 300, member_moneysong 100 and
                    // order_moneyf 80 give 80 × 300/400 = 60.00 from money and 20 from moneysong.
                    if (Convert.ToInt16(orderInfo["order_tiao"]) == 0 && (member_money+member_moneysong)>0 && order_moneysongf == 0)
                    {
                        order_moneyf = Math.Round(jh_order_moneyf * (member_money / (member_money+member_moneysong)),2);
                        order_moneysongf = jh_order_moneyf - order_moneyf;
                        orderInfo["order_moneyf"] = order_moneyf;
                        orderInfo["order_moneysongf"] = order_moneysongf;
                    }
                    // If member_money cannot cover its share, it is emptied and the remainder
                    // moves to moneysong. Example: total 80, member_money 50 gives order_moneyf 50
                    // and order_moneysongf 30.
                    if (member_money < order_moneyf)
                    {
                        order_moneysongf = jh_order_moneyf - member_money;
                        order_moneyf = member_money;
                        orderInfo["order_moneyf"] = order_moneyf;
                        orderInfo["order_moneysongf"] = order_moneysongf;
                    }
                    // The mirror clamp applies when moneysong cannot cover its share: moneysong is
                    // emptied and the rest goes back to money. After both clamps, the check below
                    // catches a total larger than both balances together.
                    if (member_moneysong < order_moneysongf)
                    {
                        order_moneyf = jh_order_moneyf - member_moneysong;
                        order_moneysongf = member_moneysong;
                        orderInfo["order_moneyf"] = order_moneyf;
                        orderInfo["order_moneysongf"] = order_moneysongf;
                    }
                    // Example: member_money 50, member_moneysong 20 and a total of 80. The first
                    // clamp gives 50/30, the second gives 60/20, and this check then fails because
                    // 60 exceeds 50.
                    if (member_money < order_moneyf || member_moneysong < order_moneysongf)
                    {
                        result.code = -1;
                        result.msg = "余额不足，操作失败";
                        return result;
                    }
                    // Points spent (order_pointf) may not exceed member_point. Award points are
                    // checked separately only on the order_tiao branch below.
                    if (member_point < order_pointf)
                    {
                        result.code = -1;
                        result.msg = "消费积分不足，操作失败";
                        return result;
                    }
                    if (Convert.ToInt16(orderInfo["order_tiao"]) == 0)
                    {
                        //积分赠送
                        DataRow memberclass = DBHelper.DBNList[datas_index].ExecuteReader("select memberclass_point1,memberclass_point2 from db_memberclass With (nolock) where memberclass_id=@memberclass_id"
                            , true, DBHelper.CreateParameter("memberclass_id", memberInfo["member_class2"]));
                        // order_points is recalculated from the member's member_class2 row,
                        // replacing any caller value. If no class row is found, the caller's
                        // order_points (default 0) stays.
                        if (memberclass != null)
                        {
                            // Rates are percentages: memberclass_point1 applies to cash,
                            // memberclass_point2 to the balance parts. Example: rates 10 and 5
                            // with order_xjf 200 and 100 from balances give 20 + 5 = 25 points.
                            order_points = Convert.ToDecimal(memberclass["memberclass_point1"]) / 100 * order_xjf;
                            order_points += Convert.ToDecimal(memberclass["memberclass_point2"]) / 100 * (order_moneyf + order_moneysongf);
                            orderInfo["order_points"] = order_points;
                        }
                    }
                    else
                    {
                        //回退
                        if (member_point < -order_points)
                        {
                            // Reached when order_points is negative and larger in size than
                            // member_point. Example: member_point 10 with order_points -15 fails,
                            // so member_point can never go below zero through this path.
                            result.code = -1;
                            result.msg = "奖励积分不足，操作失败";
                            return result;
                        }
                    }
                }
                else
                {
                    result.code = -1;
                    result.msg = "没有任何数据，操作失败";
                    return result;
                }
                //更新会员
                if (Convert.ToInt16(orderInfo["order_tiao"]) == 0)
                {
                    // Each change to memberInfo mirrors an SQL fragment added to strwhere. This
                    // keeps the copy written to the cache after commit equal to the updated row;
                    // the counters are relative (col=col+x), so concurrent updates to the same row
                    // are added rather than overwritten.
                    memberInfo["member_sellnumbe"] = Convert.ToDecimal(memberInfo["member_sellnumbe"]) + 1;
                    strwhere += ",member_sellnumbe=member_sellnumbe+1";
                }
                if (order_xjf != 0)
                {
                    memberInfo["member_xjfcount"] = Convert.ToDecimal(memberInfo["member_xjfcount"]) + order_xjf;
                    memberInfo["member_xjfcountday"] = Convert.ToDecimal(memberInfo["member_xjfcountday"]) + order_xjf;
                    // order_xjf is added to both the daily and lifetime cash totals. The
                    // day/week/month counters are incremented only when order_tiao is 0.
                    strwhere += ",member_xjfcountday=member_xjfcountday+@order_xjf,member_xjfcount=member_xjfcount+@order_xjf";
                    param.Add(DBHelper.CreateParameter("order_xjf", DbType.Decimal, order_xjf));
                    if (Convert.ToInt16(orderInfo["order_tiao"]) == 0)
                    {
                        memberInfo["member_xjfdaynumbe"] = Convert.ToDecimal(memberInfo["member_xjfdaynumbe"]) + 1;
                        memberInfo["member_xjfweeknumbe"] = Convert.ToDecimal(memberInfo["member_xjfweeknumbe"]) + 1;
                        memberInfo["member_xjfmonthnumbe"] = Convert.ToDecimal(memberInfo["member_xjfmonthnumbe"]) + 1;
                        strwhere += ",member_xjfdaynumbe=member_xjfdaynumbe+1,member_xjfweeknumbe=member_xjfweeknumbe+1,member_xjfmonthnumbe=member_xjfmonthnumbe+1";
                    }
                }
                if (order_moneyf != 0 || order_moneysongf != 0)
                {
                    memberInfo["member_money"] = Convert.ToDecimal(memberInfo["member_money"]) - order_moneyf;
                    memberInfo["member_moneysong"] = Convert.ToDecimal(memberInfo["member_moneysong"]) - order_moneysongf;
                    memberInfo["member_moneyfcountday"] = Convert.ToDecimal(memberInfo["member_moneyfcountday"]) + order_moneyf + order_moneysongf;
                    // One pair of parameters is used three times: once to subtract from each
                    // balance and once, summed, to add to member_moneyfcountday.
                    strwhere += ",member_money=member_money-@member_money,member_moneysong=member_moneysong-@member_moneysong,member_moneyfcountday=member_moneyfcountday+@member_money+@member_moneysong";
                    param.Add(DBHelper.CreateParameter("member_money", DbType.Decimal, order_moneyf));
                    param.Add(DBHelper.CreateParameter("member_moneysong", DbType.Decimal, order_moneysongf));
                    if (Convert.ToInt16(orderInfo["order_tiao"]) == 0)
                    {
                        memberInfo["member_moneyfdaynumbe"] = Convert.ToDecimal(memberInfo["member_moneyfdaynumbe"]) + 1;
                        memberInfo["member_moneyfweeknumbe"] = Convert.ToDecimal(memberInfo["member_moneyfweeknumbe"]) + 1;
                        memberInfo["member_moneyfmonthnumbe"] = Convert.ToDecimal(memberInfo["member_moneyfmonthnumbe"]) + 1;
                        strwhere += ",member_moneyfdaynumbe=member_moneyfdaynumbe+1,member_moneyfweeknumbe=member_moneyfweeknumbe+1,member_moneyfmonthnumbe=member_moneyfmonthnumbe+1";
                    }
                }
                if (order_pointf != 0 || order_points!=0)
                {
                    // Earned and spent points are applied as one net parameter. Example:
                    // order_points 25 and order_pointf 10 add 15 to member_point. The point
                    // counters move only when points were actually spent and order_tiao is 0.
                    memberInfo["member_point"] = Convert.ToDecimal(memberInfo["member_point"]) + order_points - order_pointf;
                    strwhere += ",member_point=member_point+@member_pointf";
                    param.Add(DBHelper.CreateParameter("member_pointf", DbType.Decimal, order_points - order_pointf));
                    if (order_pointf != 0 && Convert.ToInt16(orderInfo["order_tiao"]) == 0)
                    {
                        memberInfo["member_pointfdaynumbe"] = Convert.ToDecimal(memberInfo["member_pointfdaynumbe"]) + 1;
                        memberInfo["member_pointfweeknumbe"] = Convert.ToDecimal(memberInfo["member_pointfweeknumbe"]) + 1;
                        memberInfo["member_pointfmonthnumbe"] = Convert.ToDecimal(memberInfo["member_pointfmonthnumbe"]) + 1;
                        strwhere += ",member_pointfdaynumbe=member_pointfdaynumbe+1,member_pointfweeknumbe=member_pointfweeknumbe+1,member_pointfmonthnumbe=member_pointfmonthnumbe+1";
                    }
                }
                if (order_kaipiao != 0)
                {
                    // order_kaipiao is added to member_moneypiaoke.
                    memberInfo["member_moneypiaoke"] = Convert.ToDecimal(memberInfo["member_moneypiaoke"])+order_kaipiao;
                    strwhere += ",member_moneypiaoke=member_moneypiaoke+@order_kaipiao";
                    param.Add(DBHelper.CreateParameter("order_kaipiao", DbType.Decimal, order_kaipiao));
                }
                // The order keeps the member's balances as they stand after this sale. The SMS and
                // WeChat notices later show order_moneyy plus order_moneysongy as the remaining
                // balance.
                orderInfo["order_fapiaoy"] = memberInfo["member_moneypiaoke"];
                orderInfo["order_moneyy"] = memberInfo["member_money"];
                orderInfo["order_moneysongy"] = memberInfo["member_moneysong"];
                orderInfo["order_pointy"] = memberInfo["member_point"];
                //自动升级检测
                short memberclass_abso2 = 0;
                // A DBNull memberclass_abso2 counts as 0, which allows the automatic upgrade
                // check.
                if (memberInfo["memberclass_abso2"] != DBNull.Value)
                {
                    memberclass_abso2 = Convert.ToInt16(memberInfo["memberclass_abso2"]);
                }
                short member_abso = Convert.ToInt16(memberInfo["member_abso"]);
                // Automatic class change runs only when memberclass_abso2, member_abso,
                // store_yicisj and store_xjsj are all 0.
                if (memberclass_abso2 == 0 && member_abso == 0 && store_yicisj == 0 && store_xjsj == 0)
                {
                    //累计低于
                    decimal moneycount = member_moneycount + member_xjfcount + member_moneybegin + order_xjf;
                    // store_style is an '@'-separated setting; a cycle window is used only when it
                    // has at least 6 parts and parts 4 (start date) and 5 (cycle length in days)
                    // are both non-empty.
                    string[] store_style = storeInfo["store_style"].ToString().Split('@');
                    if (store_style.Length >= 6)
                    {
                        if (store_style[4] != "" && store_style[5] != "")//合并消费
                        {
                            DateTime startdate = Convert.ToDateTime(store_style[4]);
                            // A cycle length of 0 or less leaves the lifetime total computed above
                            // in place.
                            int i = Convert.ToInt16(store_style[5]);
                            if (i > 0)
                            {
                                // startdate moves forward in steps of i days while the next step
                                // is still before today. Example: a start 95 days ago with i = 30
                                // becomes 65, 35, then 5 days ago, and stops because the next step
                                // would be 25 days ahead.
                                DateTime newday = Convert.ToDateTime(DateTime.Now.ToString("yyyy-MM-dd"));
                                while (true)
                                {
                                    DateTime nextday = startdate.AddDays(i);
                                    if (nextday < newday)
                                    {
                                        startdate = nextday;
                                    }
                                    else
                                    {
                                        break;
                                    }
                                }
                                // The window total is the sum of order_moneys from this member's
                                // order_type 2, order_statu 2 rows after startdate, excluding
                                // child rows (order_xjflg -1).
                                decimal dhj = Convert.ToDecimal(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(order_moneys),0) from db_order with (nolock) where order_member=@order_member and order_adddate>@startdate and order_type=2 and order_statu=2 and order_xjflg<>-1"
                                                    , DBHelper.CreateParameter("startdate", DbType.DateTime, startdate), DBHelper.CreateParameter("order_member", DbType.Int32, memberInfo["member_id"])));
                                // Within a cycle window, moneycount is replaced by the window
                                // total plus this order's cash. The lifetime totals and
                                // member_moneybegin are no longer included.
                                moneycount = dhj + order_xjf;
                                if (store_xjsj == 0)
                                {
                                    moneycount += Convert.ToDecimal(DBHelper.DBNList[datas_index].ExecuteScalar("select isnull(sum(order_xjf),0) from db_order with (nolock) where order_member=@order_member and order_adddate>@startdate and order_type=1 and order_statu=2"
                                                    , DBHelper.CreateParameter("startdate", DbType.DateTime, startdate), DBHelper.CreateParameter("order_member", DbType.Int32, memberInfo["member_id"])));
                                }
                            }
                        }
                    }
                    // The company's classes (memberclass_abso 0, memberclass_type 2) are read
                    // highest memberclass_money first. Because of this ordering, the first match
                    // in the loop below is the highest threshold reached.
                    List<Dictionary<string, object>> memberclasslist = DALHelp.Selects(datas_index, @"select memberclass_id,memberclass_money,memberclass_numbe from db_memberclass with (nolock)
 where memberclass_company=@memberclass_company and memberclass_abso=0 and memberclass_type=2 order by memberclass_money desc,memberclass_numbe desc"
                                     , DBHelper.CreateParameter("memberclass_company", DbType.Int32, orderInfo["order_company"]));
                    decimal m_money = 0;
                    // m_money is the threshold of the member's current class, or 0 when that class
                    // is not in the list.
                    for (int jh = 0; jh < memberclasslist.Count; jh++)
                    {
                        if (memberclasslist[jh]["memberclass_id"].ToString() == memberInfo["member_class2"].ToString())
                        {
                            m_money = Convert.ToDecimal(memberclasslist[jh]["memberclass_money"]);                            
                        }
                    }
                    for (int jh = 0; jh < memberclasslist.Count; jh++)
                    {
                        // The member is assigned the first class whose threshold moneycount
                        // reaches, whether that class is higher, equal or lower than the current
                        // one. If no threshold is reached, member_class2 stays unchanged.
                        if (Convert.ToDecimal(memberclasslist[jh]["memberclass_money"]) <= moneycount)
                        {
                            memberInfo["member_class2"] = memberclasslist[jh]["memberclass_id"];
                            strwhere += ",member_class2=@member_class2";
                            param.Add(DBHelper.CreateParameter("member_class2", DbType.Int32, memberclasslist[jh]["memberclass_id"]));
                            //金额升级
                            if (m_money < Convert.ToDecimal(memberclasslist[jh]["memberclass_money"]))
                            {
                                rmjuan_active = ActiveBLL.ActiveSJ(datas_index
                                    , member_id
                                    , memberclasslist[jh]["memberclass_id"].ToString(), 2);
                            }
                            break;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged and the sale fails with code -1. Up to this point this
                // method has written no db_order or db_member row.
                Log.WriteSysLog(ex.ToString());
                result.code = -1;
                result.msg = "系统错误";
                return result;
            }

            //激活券活动领取保存
            ReturnModel rmjuan = new ReturnModel();
            // The ActiveXF reward lookup, and the referrer reward below, run only when this method
            // owns the transaction. A caller passing tspara gets neither.
            if (tspara == null)
            {
                rmjuan = ActiveBLL.ActiveXF(datas_index, memberInfo["member_id"].ToString()
                    , orderInfo["order_store"].ToString(), order_xjf, order_moneyf + order_moneysongf);
            }
            //推荐活动奖励
            ReturnModel rmjuan_tjr = new ReturnModel();
            Dictionary<string, object> memberInfoTjr = new Dictionary<string, object>();
            // The member named in member_member is rewarded only if it is not "0", member_tjrjl is
            // still 0 and the referrer row exists. Setting member_tjrjl to 1 later keeps this from
            // repeating on later sales.
            if (memberInfo["member_member"].ToString() != "0" && Convert.ToInt16(memberInfo["member_tjrjl"]) == 0 && tspara == null)
            {
                memberInfoTjr = MemberDao.MemberLoginById(datas_index, memberInfo["member_member"].ToString(), true);
                if (memberInfoTjr.Count > 0)
                {
                    // Active9 receives the member's lifetime member_xjfcount + member_moneycount
                    // as loaded at the start; this order's amounts are not added.
                    rmjuan_tjr = ActiveBLL.Active9(datas_index, memberInfo["member_company"].ToString()
                                      , memberInfo["member_store"].ToString()
                                      , memberInfo["member_laiyuan"].ToString(), 2
                                      , member_xjfcount+member_moneycount);
                }
            }
            //保存
            TSHelper ts;
            // With tspara given, all writes join the caller's transaction: the commit, the cache
            // update and rollback on exceptions are left to the caller. A failed JuanStockInsert
            // still calls TSRollback on that transaction.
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
                //处理多笔支付
                if (xjtypeList.Count > 0)
                {
                    // Payments are joined into "type+money" entries separated by '+'. Example:
                    // entries A/50 and B/30 give "A50+B30". The result is cut to 50 characters,
                    // and the parent row is flagged with order_xjflg 1.
                    string order_xjtype = "";
                    foreach (Dictionary<string, object> xjtype_temp in xjtypeList)
                    {
                        order_xjtype += xjtype_temp["xjtype"].ToString()+xjtype_temp["money"].ToString()+ "+";
                    }
                    order_xjtype = order_xjtype.Substring(0, order_xjtype.Length - 1);
                    if (order_xjtype.Length > 50)
                    {
                        order_xjtype = order_xjtype.Substring(0, 50);
                    }
                    orderInfo["order_xjtype"] = order_xjtype;
                    orderInfo["order_xjflg"] = 1;
                }
                // The parent order is inserted first because its generated id (maxid) is needed by
                // the child rows, the juan rows and the juan updates.
                string maxid = ts.Insert(orderInfo, "db_order", "order_id");
                if (xjtypeList.Count > 0)
                {
                    foreach (Dictionary<string, object> xjtype_temp in xjtypeList)
                    {
                        // A non-zero order_kaipiao is replaced on each child row by that payment's
                        // money. A zero order_kaipiao keeps every child at 0.
                        if (order_kaipiao != 0)
                        {
                            order_kaipiao = Convert.ToDecimal(xjtype_temp["money"]);
                        }
                        Dictionary<string, object> orderIn = new Dictionary<string, object>();
                        // Each child row starts as a copy of the parent's current fields. order_id
                        // is added to orderInfo only after this loop, so the copies never contain
                        // it.
                        foreach (string key in orderInfo.Keys)
                        {
                            object val = orderInfo[key];
                            orderIn.Add(key, val);
                        }
                        // Child rows carry only their payment's cash amount. Balance, point and
                        // juan amounts are zeroed so they are not counted twice, and order_xjflg
                        // -1 plus order_xjparent link them to the parent.
                        orderIn["order_xjf"] = xjtype_temp["money"];
                        orderIn["order_xjtype"] = xjtype_temp["xjtype"];
                        orderIn["order_moneyf"] = 0;
                        orderIn["order_moneysongf"] = 0;
                        orderIn["order_pointf"] = 0;
                        orderIn["order_money"] = xjtype_temp["money"];
                        orderIn["order_kaipiao"] = order_kaipiao;
                        orderIn["order_juanf"] = 0;
                        orderIn["order_juanfid"] = "";
                        orderIn["order_juanfstr"] = "";
                        orderIn["order_points"] = 0;
                        orderIn["order_xjflg"] = -1;
                        orderIn["order_xjparent"] = maxid;
                        ts.Insert(orderIn, "db_order");
                    }
                }                
                orderInfo["order_id"] = maxid;
                //保存券
                int juannumberup = 0;
                // Each juan row from ActiveXF is tied to the new order via juanstock_orderfrom,
                // and its juanstock_number is added to juannumberup. Any failed insert rolls back
                // the transaction and returns that failure.
                for (int jh = 0; jh < ((List<Dictionary<string, object>>)(rmjuan.list)).Count; jh++)
                {
                    ((List<Dictionary<string, object>>)(rmjuan.list))[jh]["juanstock_orderfrom"] = maxid;
                    juannumberup += Convert.ToInt32(((List<Dictionary<string, object>>)(rmjuan.list))[jh]["juanstock_number"]);
                    result = JuanStockInsert(datas_index, ((List<Dictionary<string, object>>)(rmjuan.list))[jh],0,0,"",ts);
                    if (result.code != 0)
                    {
                        ts.TSRollback();
                        return result;
                    }
                }
                // Juan rows from a class upgrade (ActiveSJ) are handled the same way as the rows
                // above.
                for (int jh = 0; jh < ((List<Dictionary<string, object>>)(rmjuan_active.list)).Count; jh++)
                {
                    ((List<Dictionary<string, object>>)(rmjuan_active.list))[jh]["juanstock_orderfrom"] = maxid;
                    juannumberup += Convert.ToInt32(((List<Dictionary<string, object>>)(rmjuan_active.list))[jh]["juanstock_number"]);
                    result = JuanStockInsert(datas_index, ((List<Dictionary<string, object>>)(rmjuan_active.list))[jh],0,0,"",ts);
                    if (result.code != 0)
                    {
                        ts.TSRollback();
                        return result;
                    }
                }
                //处理卷消耗
                if (jh_order_juanfid.Trim()!="")
                {
                    // Each comma-separated id in the untruncated order_juanfid is marked with this
                    // order, store, login and status 2. The affected-row count of each UPDATE is
                    // subtracted from juannumberup, so an id matching no row changes nothing.
                    string[] ids = jh_order_juanfid.Split(',');
                    for (int jh = 0; jh < ids.Length; jh++)
                    {
                        int id = ts.ExecuteNonQuery("update db_juanstock set juanstock_order=@juanstock_order,juanstock_storesell=@juanstock_storesell,juanstock_statu=2,juanstock_selldate=getdate(),juanstock_loginsell=@juanstock_loginsell where juanstock_id=@juanstock_id"
                            , DBHelper.CreateParameter("juanstock_id", DbType.Int32, ids[jh]), DBHelper.CreateParameter("juanstock_order", DbType.Int32, maxid)
                            , DBHelper.CreateParameter("juanstock_storesell", DbType.Int32, orderInfo["order_store"])
                            , DBHelper.CreateParameter("juanstock_loginsell", DbType.Int32, orderInfo["order_login"]));
                        juannumberup -= id;
                    }
                }
                // Net juan change example: two juan rows of number 1 received and one used juan
                // updated give +1 on member_juannumber.
                if (juannumberup != 0)
                {
                    memberInfo["member_juannumber"] = Convert.ToInt16(memberInfo["member_juannumber"]) + juannumberup;
                    strwhere += ",member_juannumber=member_juannumber+@member_juannumber";
                    param.Add(DBHelper.CreateParameter("member_juannumber", DbType.Int16, juannumberup));
                }
                // member_issellcountday is set to 1 only when ActiveXF returned rule data with
                // rule_moneytype1 equal to 4.
                if (((Dictionary<string,object>)(rmjuan.data)).Count > 0 && Convert.ToInt16(((Dictionary<string, object>)(rmjuan.data))["rule_moneytype1"]) == 4)
                {
                    memberInfo["member_issellcountday"] = 1;
                    strwhere += ",member_issellcountday=1";
                }
                // member_tjrjl is set once referrer rewards are actually returned, which blocks
                // the referrer branch on later sales.
                if (((List<Dictionary<string, object>>)(rmjuan_tjr.list)).Count > 0)
                {
                    memberInfo["member_tjrjl"] = 1;
                    strwhere += ",member_tjrjl=1";
                }
                // member_id is added last, and all fragments collected since the balance checks
                // are applied in this single UPDATE inside the transaction.
                param.Add(DBHelper.CreateParameter("member_id", DbType.Int32, memberInfo["member_id"]));
                ts.ExecuteNonQuery("update db_member set member_selldate=getdate()" + strwhere + " where member_id=@member_id", param.ToArray());
                //上级激活领取
                if (((List<Dictionary<string, object>>)(rmjuan_tjr.list)).Count > 0 && memberInfoTjr.Count > 0)
                {
                    // Referrer juan rows are rewritten to belong to the referrer's member and
                    // store before insert. Their total juanstock_number goes to the referrer's
                    // member_juannumber.
                    juannumberup = 0;
                    for (int jh = 0; jh < ((List<Dictionary<string, object>>)(rmjuan_tjr.list)).Count; jh++)
                    {
                        juannumberup += Convert.ToInt32(((List<Dictionary<string, object>>)(rmjuan_tjr.list))[jh]["juanstock_number"]);
                        ((List<Dictionary<string, object>>)(rmjuan_tjr.list))[jh]["juanstock_member"] = memberInfoTjr["member_id"];
                        ((List<Dictionary<string, object>>)(rmjuan_tjr.list))[jh]["juanstock_store"] = memberInfoTjr["member_store"];
                        result = JuanStockInsert(datas_index, ((List<Dictionary<string, object>>)(rmjuan_tjr.list))[jh],0,0,"",ts);
                        if (result.code != 0)
                        {
                            ts.TSRollback();
                            return result;
                        }
                    }
                    if (juannumberup > 0)
                    {
                        ts.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber+@juannumber where member_id=@member_id"
                            , DBHelper.CreateParameter("member_id",DbType.Int32,memberInfoTjr["member_id"]),DBHelper.CreateParameter("juannumber",DbType.Int16,juannumberup));
                        // The referrer's cached copy is updated right after its UPDATE and before
                        // the commit below, so a later rollback leaves that cache entry out of
                        // step with the database.
                        memberInfoTjr["member_juannumber"] = Convert.ToInt16(memberInfoTjr["member_juannumber"]) + juannumberup;
                        //修改缓存
                        Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfoTjr["member_id"].ToString(), memberInfoTjr);
                    }
                }
                // Only a transaction created here is committed. The buyer's cache entry, keyed
                // "member_{datas_index}_{member_id}", is then replaced with the updated
                // memberInfo.
                if (tspara == null)
                {
                    ts.TSCommit();
                    //修改缓存
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfo["member_id"].ToString(), memberInfo);
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                // The rollback happens only for a transaction created here; a caller-supplied
                // transaction is left for the caller.
                if (tspara == null)
                {
                    ts.TSRollback();
                }
                result.code = -1;
                result.msg = "系统错误";
                return result;
            }
            //发送券短信
            try
            {
                //公司签名
                string yjfrom = companyInfo["company_sign"].ToString();
                // The signature defaults to company_sign and is replaced by store_sign when that
                // is non-empty.
                if (storeInfo.Count > 0)
                {
                    if (storeInfo["store_sign"].ToString() != "")
                    {
                        yjfrom = storeInfo["store_sign"].ToString();
                    }
                }
                // WeChat is used when rule_sendauto is 1 and the member has bit 32 of
                // member_models or an openid2, or when rule_sendwx is 1. sendActive on openid2 is
                // preferred if the store has model5, appid2 and secret2; otherwise sendJuanWX is
                // used if bit 32 is set.
                if (((List<Dictionary<string, object>>)(rmjuan.list)).Count > 0)//消费船券
                {
                    string rule_memo = ((Dictionary<string, object>)(rmjuan.data))["rule_memo"].ToString();
                    if ((Convert.ToInt16(((Dictionary<string, object>)(rmjuan.data))["rule_sendauto"]) == 1 && ((member_models & 32) == 32 || member_openid2 != "")) || Convert.ToInt16(((Dictionary<string, object>)(rmjuan.data))["rule_sendwx"]) == 1)//微信提示
                    {
                        if (member_openid2 != "" && store_model5 != "" && store_appid2 != "" && store_secret2 != "")
                        {
                            WXMessageBLL.sendActive(member_company, store_id, member_openid2, "优惠券领取", ((Dictionary<string, object>)(rmjuan.data))["keyword1"].ToString()
                                        , store_name, store_address, store_appid2, store_secret2, store_model5);
                        }
                        else if ((member_models & 32) == 32)
                        {
                            WXMessageBLL.sendJuanWX(member_company, store_id, member_openid, ((Dictionary<string, object>)(rmjuan.data))["keyword1"].ToString()
                                        , ((Dictionary<string, object>)(rmjuan.data))["keyword2"].ToString(), store_name);
                        }
                    }
                    // SMS is used when rule_sendauto is 1 and the member has neither bit 32 nor an
                    // openid2, or when rule_sendsms is 1. The store also needs a positive
                    // store_smsnumbe, member_code must be 11 characters starting with "1", and
                    // rule_memo must be non-empty.
                    if ((Convert.ToInt16(((Dictionary<string, object>)(rmjuan.data))["rule_sendauto"]) == 1 && (member_models & 32) != 32 && member_openid2 == "" ||
                        Convert.ToInt16(((Dictionary<string, object>)(rmjuan.data))["rule_sendsms"]) == 1) && Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0 && member_code.Substring(0, 1) == "1" && member_code.Length == 11 && rule_memo != "")
                    {
                        bool jsq = Sms.SmsSend.SmsJuanSend(datas_index, member_company, store_id, member_id, member_code, yjfrom, rule_memo, 1);
                    }
                }
                // Upgrade juan from ActiveSJ follow the same WeChat and SMS rules, using that
                // activity's data.
                if (((List<Dictionary<string, object>>)(rmjuan_active.list)).Count > 0)//活动券
                {
                    string rule_memo = ((Dictionary<string, object>)(rmjuan_active.data))["rule_memo"].ToString();
                    if ((Convert.ToInt16(((Dictionary<string, object>)(rmjuan_active.data))["rule_sendauto"]) == 1 && ((member_models & 32) == 32 || member_openid2 != "")) || Convert.ToInt16(((Dictionary<string, object>)(rmjuan_active.data))["rule_sendwx"]) == 1)//微信提示
                    {
                        if (member_openid2 != "" && store_model5 != "" && store_appid2 != "" && store_secret2 != "")
                        {
                            WXMessageBLL.sendActive(member_company, store_id, member_openid2, "优惠券领取", ((Dictionary<string, object>)(rmjuan_active.data))["keyword1"].ToString()
                                        , store_name, store_address, store_appid2, store_secret2, store_model5);
                        }
                        else if ((member_models & 32) == 32)
                        {
                            WXMessageBLL.sendJuanWX(member_company, store_id, member_openid, ((Dictionary<string, object>)(rmjuan_active.data))["keyword1"].ToString()
                                        , ((Dictionary<string, object>)(rmjuan_active.data))["keyword2"].ToString(), store_name);
                        }
                    }
                    if ((Convert.ToInt16(((Dictionary<string, object>)(rmjuan_active.data))["rule_sendauto"]) == 1 && (member_models & 32) != 32 && member_openid2 == "" ||
                        Convert.ToInt16(((Dictionary<string, object>)(rmjuan_active.data))["rule_sendsms"]) == 1) && Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0 && member_code.Substring(0, 1) == "1" && member_code.Length == 11 && rule_memo != "")
                    {
                        bool jsq = Sms.SmsSend.SmsJuanSend(datas_index, member_company, store_id, member_id, member_code, yjfrom, rule_memo, 1);
                    }
                }
                // Referrer juan notices go to the referrer's own openids, models bits and phone,
                // but they still use the buying member's store settings and signature.
                if (((List<Dictionary<string, object>>)(rmjuan_tjr.list)).Count > 0)//推荐人活动券
                {
                    string rule_memo = ((Dictionary<string, object>)(rmjuan_tjr.data))["rule_memo"].ToString();
                    string tjr_openid = memberInfoTjr["member_openid"].ToString();
                    string tjr_openid2 = memberInfoTjr["member_openid2"].ToString();
                    long tjr_models = Convert.ToInt64(memberInfoTjr["member_models"]);
                    string tjr_code = memberInfoTjr["member_code"].ToString();
                    string tjr_id = memberInfoTjr["member_id"].ToString();
                    if ((Convert.ToInt16(((Dictionary<string, object>)(rmjuan_tjr.data))["rule_sendauto"]) == 1 && ((tjr_models & 32) == 32 || tjr_openid2 != "")) || Convert.ToInt16(((Dictionary<string, object>)(rmjuan_tjr.data))["rule_sendwx"]) == 1)//微信提示
                    {
                        if (tjr_openid2 != "" && store_model5 != "" && store_appid2 != "" && store_secret2 != "")
                        {
                            WXMessageBLL.sendActive(member_company, store_id, tjr_openid2, "优惠券领取", ((Dictionary<string, object>)(rmjuan_tjr.data))["keyword1"].ToString()
                                        , store_name, store_address, store_appid2, store_secret2, store_model5);
                        }
                        else if ((tjr_models & 32) == 32)
                        {
                            WXMessageBLL.sendJuanWX(member_company, store_id, tjr_openid, ((Dictionary<string, object>)(rmjuan_tjr.data))["keyword1"].ToString()
                                        , ((Dictionary<string, object>)(rmjuan_tjr.data))["keyword2"].ToString(), store_name);
                        }
                    }
                    if ((Convert.ToInt16(((Dictionary<string, object>)(rmjuan_tjr.data))["rule_sendauto"]) == 1 && (tjr_models & 32) != 32 && tjr_openid2 == "" ||
                        Convert.ToInt16(((Dictionary<string, object>)(rmjuan_tjr.data))["rule_sendsms"]) == 1) && Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0 && tjr_code.Substring(0, 1) == "1" && tjr_code.Length == 11 && rule_memo != "")
                    {
                        bool jsq = Sms.SmsSend.SmsJuanSend(datas_index, member_company, store_id, tjr_id, tjr_code, yjfrom, rule_memo, 1);
                    }
                }
                // list2 and data2 of the Active9 result are announced to the buying member, not
                // the referrer, under the same WeChat and SMS rules.
                if (((List<Dictionary<string, object>>)(rmjuan_tjr.list2)).Count > 0)//升级券
                {
                    string rule_memo = ((Dictionary<string, object>)(rmjuan_tjr.data2))["rule_memo"].ToString();
                    if ((Convert.ToInt16(((Dictionary<string, object>)(rmjuan_tjr.data2))["rule_sendauto"]) == 1 && ((member_models & 32) == 32 || member_openid2 != "")) || Convert.ToInt16(((Dictionary<string, object>)(rmjuan_tjr.data2))["rule_sendwx"]) == 1)//微信提示
                    {
                        if (member_openid2 != "" && store_model5 != "" && store_appid2 != "" && store_secret2 != "")
                        {
                            WXMessageBLL.sendActive(member_company, store_id, member_openid2, "优惠券领取", ((Dictionary<string, object>)(rmjuan_tjr.data2))["keyword1"].ToString()
                                        , store_name, store_address, store_appid2, store_secret2, store_model5);
                        }
                        else if ((member_models & 32) == 32)
                        {
                            WXMessageBLL.sendJuanWX(member_company, store_id, member_openid, ((Dictionary<string, object>)(rmjuan_tjr.data2))["keyword1"].ToString()
                                        , ((Dictionary<string, object>)(rmjuan_tjr.data2))["keyword2"].ToString(), store_name);
                        }
                    }
                    if ((Convert.ToInt16(((Dictionary<string, object>)(rmjuan_tjr.data2))["rule_sendauto"]) == 1 && (member_models & 32) != 32 && member_openid2 == "" ||
                        Convert.ToInt16(((Dictionary<string, object>)(rmjuan_tjr.data2))["rule_sendsms"]) == 1) && Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0 && member_code.Substring(0, 1) == "1" && member_code.Length == 11 && rule_memo != "")
                    {
                        bool jsq = Sms.SmsSend.SmsJuanSend(datas_index, member_company, store_id, member_id, member_code, yjfrom, rule_memo, 1);
                    }
                }
                //短信
                if (((store_send & (long)SendMode.Out) == (long)SendMode.Out && (member_models & 8) != 8 && member_openid2 == "" || (store_send & (long)SendMode.Out2) == (long)SendMode.Out2) && member_code.Substring(0, 1) == "1" && member_code.Length == 11 && Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0 && order_issms == 1)
                {
                    // The sale SMS is sent when the store has SendMode.Out, the member has neither
                    // bit 8 nor an openid2, or when the store has SendMode.Out2. It also needs a
                    // valid 11-digit code starting with "1", SMS quota and order_issms 1. Each
                    // amount part is omitted when it is zero, and the shown balance is
                    // order_moneyy plus order_moneysongy.
                    string memo = @"尊敬的会员，您已消费成功" + Convert.ToDecimal(orderInfo["order_money"]).ToString("F2") + "（含" + (order_moneyf + order_moneysongf == 0 ? "" : "储值消费" + (order_moneyf + order_moneysongf).ToString("F2")) +
                        (order_pointf == 0 ? "" : "，积分消费" + order_pointf.ToString("F2")) + (order_xjf == 0 ? "" : "，现金消费" + order_xjf.ToString("F2")) + (order_juanf == 0 ? "" : "，券消费" + order_juanf.ToString("F2") + "：" + orderInfo["order_juanfstr"].ToString()) +
                        (order_points == 0 ? "" : "，积分奖励" + order_points.ToString("F2")) + "，余额" + (Convert.ToDecimal(orderInfo["order_moneyy"]) + Convert.ToDecimal(orderInfo["order_moneysongy"])).ToString("F2") + "）";
                    if (store_sendmsg != "")
                    {
                        memo += "，" + store_sendmsg;
                    }
                    Sms.SmsSend.SmsYuDingSend(datas_index, member_company, store_id, member_id, member_code, yjfrom, memo, 1);
                }
                // The WeChat sale notice requires SendMode.Out or OutWeixin on the store and bit 8
                // or an openid2 on the member. sendOrder on openid2 is preferred when the store
                // has model3, appid2 and secret2; otherwise sendSell is used when bit 8 is set.
                if (((store_send & (long)SendMode.Out) == (long)SendMode.Out || (store_send & (long)SendMode.OutWeixin) == (long)SendMode.OutWeixin) && ((member_models & 8) == 8 || member_openid2 != "") && order_issms == 1)
                {
                    //微信
                    if (member_openid2 != "" && store_model3 != "" && store_appid2 != "" && store_secret2 != "")
                    {
                        WXMessageBLL.sendOrder(member_company, store_id, member_openid2, "会员消费"
                            , Convert.ToDecimal(orderInfo["order_money"]).ToString("F2")
                            , (Convert.ToDecimal(orderInfo["order_moneyy"]) + Convert.ToDecimal(orderInfo["order_moneysongy"])).ToString("F2")
                            , orderInfo["order_bianhao"].ToString(), store_name, store_appid2, store_secret2, store_model3);
                    }
                    else if ((member_models & 8) == 8)
                    {
                        WXMessageBLL.sendSell(member_company, store_id, member_openid, Convert.ToDecimal(orderInfo["order_money"]).ToString("F2")
                            , (Convert.ToDecimal(orderInfo["order_moneyy"]) + Convert.ToDecimal(orderInfo["order_moneysongy"])).ToString("F2")
                            , orderInfo["order_bianhao"].ToString(), store_name);
                    }
                }
            }
            catch (Exception ex)
            {
                // Notice failures are only logged; the sale is already saved and is still reported
                // as successful.
                Log.WriteSysLog(ex.ToString());
            }
            // The saved parent order is read back with names joined from company, member, member
            // class, both stores, login and person; the member's own store appears as
            // store_namemember.
            string table = @"db_order with (nolock) left join db_company with (nolock) on company_id=order_company left join db_member with (nolock) on member_id=order_member
left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2
left join db_store with (nolock) on db_store.store_id=order_store left join db_store as db_storemember with (nolock) on db_storemember.store_id=order_storemember left join db_login with (nolock) on login_id=order_login
left join db_person with (nolock) on person_id=order_person";
            string field = "order_id,order_type,order_company,order_store,order_member,order_statu,order_adddate,order_money,order_xjf,order_xjtype,order_juanf,order_juanfstr,"
                +"order_moneyf,order_moneysongf,order_pointf,order_moneys,order_moneysongs,order_points,order_moneyy,order_moneysongy,order_pointy,order_fapiao,order_kaipiao,order_fapiaoy,order_isafter,order_memo,"
                +"order_bianhao,member_name,member_code,member_sex,member_face,db_store.store_name,db_storemember.store_name as store_namemember,db_store.store_address,db_store.store_tel,company_pinpai,login_name,person_name,db_memberclass2.memberclass_name as memberclass_name2";
            // result.data is replaced with that row, and code/msg are reset here because a
            // successful JuanStockInsert may have overwritten result earlier.
            result.data = DALHelp.SelectKey(datas_index, "order_id", orderInfo["order_id"].ToString(), table, field);
            result.code = 0;
            result.msg = "操作成功";
            return result;
        }
    }
}
