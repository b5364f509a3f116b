/*
 * Builds grouped SQL reports over db_order and db_juanstock rows and returns them in a ReturnModel
 * or PageModel. Each public method follows the same path: an optional session check through
 * BLLBase.CheckUserAuthorization, then a WHERE fragment built from keys in whereObj with matching
 * parameters, then a derived table handed to DALHelp.SelectBy or PageHelp.PageSelectBy with the
 * caller's orderStr. In the methods that build their own filter, a missing or empty "company"
 * value adds 1=2, so the report comes back empty instead of covering every company. An exception
 * inside the query step is written to the system log and reported as code -1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using SqlDao;
using System.Data.SqlClient;
using Sms;
using Newtonsoft.Json;
using CyriFen;

namespace BLL
{
    public partial class CountBLL
    {
        /// <summary>
        /// Per-store money report over completed orders, split by whether order_storemember differs
        /// from order_store (the *tzb columns) or equals it (the *bzb columns), with totals and
        /// their difference per store.
        /// </summary>
        public static ReturnModel OrderMoneyCount(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            // An empty sessionid skips authorization entirely; otherwise a non-zero code from the
            // check goes back to the caller unchanged.
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (rm.code != 0) { return rm; }
            }
            try
            {
                // Two filters are built side by side: wheresStr for orders where order_storemember
                // differs from order_store, wherelStr for orders where they are equal. Both share
                // the date, company and store conditions and one parameter list, so each parameter
                // is added only once.
                string wheresStr = "";
                string wherelStr = "";
                List<IDbDataParameter> plist = new List<IDbDataParameter>();
                // A key that is absent, or whose value prints as an empty string, adds no
                // condition; dates are bound as DateTime parameters rather than written into the
                // SQL text.
                if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
                {
                    wheresStr += " and order_adddate>=@startdate";
                    wherelStr += " and order_adddate>=@startdate";
                    plist.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                }
                if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
                {
                    wheresStr += " and order_adddate<=@enddate";
                    wherelStr += " and order_adddate<=@enddate";
                    plist.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
                }
                if (whereObj.ContainsKey("company") && whereObj["company"].ToString() != "")
                {
                    wheresStr += " and order_company=@company";
                    wherelStr += " and order_company=@company";
                    plist.Add(DBHelper.CreateParameter("company", DbType.Int32, whereObj["company"]));
                }
                else
                {
                    // Without a company the always-false 1=2 is appended, so both halves of the
                    // union return no rows.
                    wheresStr += " and 1=2";
                    wherelStr += " and 1=2";
                }
                if (whereObj.ContainsKey("store") && whereObj["store"].ToString() != "")
                {
                    wheresStr += " and order_store=@store";
                    wherelStr += " and order_store=@store";
                    plist.Add(DBHelper.CreateParameter("store", DbType.Int32, whereObj["store"]));
                }
                // Only the store comparison differs between the two strings, so no order falls
                // into both halves of the union.
                wheresStr += " and order_statu=2 and order_storemember<>order_store and order_type<3 and order_xjflg>=0";
                wherelStr += " and order_statu=2 and order_storemember=order_store and order_type<3 and order_xjflg>=0";
                // Each fragment starts with " and"; Substring(4) drops those four characters and
                // "where" is put in front, turning " and order_statu=2 ..." into "where
                // order_statu=2 ...". The length test is always met here because the fixed
                // conditions were just appended.
                if (wheresStr.Length > 5) { wheresStr = "where" + wheresStr.Substring(4, wheresStr.Length - 4); }
                if (wherelStr.Length > 5) { wherelStr = "where" + wherelStr.Substring(4, wherelStr.Length - 4); }
                // moneyz adds the four money sums, sellz the four sell sums, and chaez is moneyz
                // minus sellz; e.g. money sums 100+20+50+10=180 and sell sums 60+0+30+0=90 give
                // chaez 90.
                string columns = "store_id,store_name,tmp2_2.*,moneytzb + moneybzb + moneysongtzb + moneysongbzb as moneyz,selltzb + sellbzb + sellsongtzb + sellsongbzb as sellz,moneytzb + moneybzb + moneysongtzb + moneysongbzb - selltzb - sellbzb - sellsongtzb - sellsongbzb as chaez";
                // The inner union gives each store up to two rows, one holding only the *tzb sums
                // and one holding only the *bzb sums, with zeros in the other four columns; the
                // outer group by order_store adds them into a single row per store.
                string skuby = "(select order_store,sum(moneybzb) as moneybzb,sum(moneysongbzb) as moneysongbzb,sum(moneytzb) as moneytzb,sum(moneysongtzb) as moneysongtzb,sum(sellbzb) as sellbzb,sum(sellsongbzb) as sellsongbzb,sum(selltzb) as selltzb,sum(sellsongtzb) as sellsongtzb from ";
                skuby += "(select order_store,0 as moneybzb,0 as moneysongbzb,0 as sellbzb,0 as sellsongbzb";
                skuby += ",isnull(sum(order_moneys),0) as moneytzb";
                skuby += ",isnull(sum(order_moneysongs),0) as moneysongtzb";
                skuby += ",isnull(sum(order_moneyf),0) as selltzb";
                skuby += ",isnull(sum(order_moneysongf),0) as sellsongtzb";
                skuby += " from db_order with (nolock)";
                skuby += " " + wheresStr;
                skuby += " group by order_store";
                skuby += " union all";
                skuby += " select order_store";
                skuby += ",isnull(sum(order_moneys),0) as moneybzb";
                skuby += ",isnull(sum(order_moneysongs),0) as moneysongbzb";
                skuby += ",isnull(sum(order_moneyf),0) as sellbzb";
                skuby += ",isnull(sum(order_moneysongf),0) as sellsongbzb,0 as moneytzb,0 as moneysongtzb,0 as selltzb,0 as sellsongtzb";
                skuby += " from db_order with (nolock)";
                skuby += " " + wherelStr;
                skuby += " group by order_store";
                // The left join keeps an order_store value that has no db_store row, with store_id
                // and store_name null.
                skuby += ") as tmp2 group by order_store) as tmp2_2 left join db_store on store_id=order_store";
                // The derived table goes to DALHelp.SelectBy as the source, together with the
                // column list, the caller's order string and the collected parameters; its result
                // becomes rm.list.
                rm.list = DALHelp.SelectBy(datas_index, "", skuby, columns, orderStr, plist.ToArray());
                rm.code = 0;
                rm.msg = "";
                return rm;
            }
            catch (Exception ex)
            {
                // The full exception text goes to the log, while the caller gets only code -1 and
                // a fixed generic message.
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// Per-store report over completed orders where order_storemember differs from order_store,
        /// setting sums from orders a store recorded against sums from orders whose
        /// order_storemember is that store.
        /// </summary>
        public static ReturnModel OrderMoneyWLCount(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (rm.code != 0) { return rm; }
            }
            try
            {
                // count_group is required: without the key the indexer throws
                // KeyNotFoundException, which the catch turns into code -1. Only the value "des"
                // changes the grouping; any other value takes the default branch.
                string count_group = whereObj["count_group"].ToString();
                string wheresStr = "";
                string wherelStr = "";
                List<IDbDataParameter> plist = new List<IDbDataParameter>();
                if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
                {
                    wheresStr += " and order_adddate>=@startdate";
                    wherelStr += " and order_adddate>=@startdate";
                    plist.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                }
                if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
                {
                    wheresStr += " and order_adddate<=@enddate";
                    wherelStr += " and order_adddate<=@enddate";
                    plist.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
                }
                if (whereObj.ContainsKey("company") && whereObj["company"].ToString() != "")
                {
                    wheresStr += " and order_company=@company";
                    wherelStr += " and order_company=@company";
                    plist.Add(DBHelper.CreateParameter("company", DbType.Int32, whereObj["company"]));
                }
                else
                {
                    wheresStr += " and 1=2";
                    wherelStr += " and 1=2";
                }
                if (whereObj.ContainsKey("store") && whereObj["store"].ToString() != "")
                {
                    wheresStr += " and order_store=@store";
                    // One @store parameter serves both filters but binds different columns:
                    // wheresStr matches order_store, wherelStr matches order_storemember.
                    wherelStr += " and order_storemember=@store";
                    plist.Add(DBHelper.CreateParameter("store", DbType.Int32, whereObj["store"]));
                }
                // Unlike OrderMoneyCount, both fragments require order_storemember<>order_store,
                // so same-store orders are left out of this report.
                wheresStr += " and order_statu=2 and order_storemember<>order_store and order_type<3 and order_xjflg>=0";
                wherelStr += " and order_statu=2 and order_storemember<>order_store and order_type<3 and order_xjflg>=0";
                if (wheresStr.Length > 5) { wheresStr = "where" + wheresStr.Substring(4, wheresStr.Length - 4); }
                if (wherelStr.Length > 5) { wherelStr = "where" + wherelStr.Substring(4, wherelStr.Length - 4); }
                // intoz = moneybzt + selltzb, outz = moneytzb + sellbzt, chaez = intoz - outz;
                // e.g. moneybzt 100, selltzb 30, moneytzb 50 and sellbzt 20 give intoz 130, outz
                // 70 and chaez 60.
                string columns = "store_id,store_name,tmp2_2.*,moneybzt + selltzb as intoz,moneytzb + sellbzt as outz,moneybzt + selltzb - moneytzb - sellbzt as chaez";
                string skuby = "(select order_store,sum(moneybzt) as moneybzt,sum(moneytzb) as moneytzb,sum(sellbzt) as sellbzt,sum(selltzb) as selltzb from ";
                // With "des", the wheresStr half is grouped by order_storemember and the wherelStr
                // half by order_store, both aliased to order_store; the default branch swaps those
                // keys. With a store filter, "des" therefore yields rows keyed by the counterpart
                // stores, while the default yields one row for the filtered store itself.
                if (count_group == "des")
                {
                    skuby += "(select order_storemember as order_store";
                    skuby += ",isnull(sum(order_moneys),0) as moneytzb,0 as moneybzt";
                    skuby += ",isnull(sum(order_moneyf),0) as selltzb,0 as sellbzt";
                    skuby += " from db_order with (nolock)";
                    skuby += " " + wheresStr;
                    skuby += " group by order_storemember";
                    skuby += " union all";
                    skuby += " select order_store";
                    skuby += ",0 as moneytzb,isnull(sum(order_moneys),0) as moneybzt";
                    skuby += ",0 as selltzb,isnull(sum(order_moneyf),0) as sellbzt";
                    skuby += " from db_order with (nolock)";
                    skuby += " " + wherelStr;
                    skuby += " group by order_store";
                }
                else
                {
                    skuby += "(select order_store";
                    skuby += ",isnull(sum(order_moneys),0) as moneytzb,0 as moneybzt";
                    skuby += ",isnull(sum(order_moneyf),0) as selltzb,0 as sellbzt";
                    skuby += " from db_order with (nolock)";
                    skuby += " " + wheresStr;
                    skuby += " group by order_store";
                    skuby += " union all";
                    skuby += " select order_storemember as order_store";
                    skuby += ",0 as moneytzb,isnull(sum(order_moneys),0) as moneybzt";
                    skuby += ",0 as selltzb,isnull(sum(order_moneyf),0) as sellbzt";
                    skuby += " from db_order with (nolock)";
                    skuby += " " + wherelStr;
                    skuby += " group by order_storemember";
                }
                // The outer query adds the zero-padded halves per key, and the left join attaches
                // db_store, leaving store_name null for keys with no store row.
                skuby += ") as tmp2 group by order_store) as tmp2_2 left join db_store on store_id=order_store";
                rm.list = DALHelp.SelectBy(datas_index, "", skuby, columns, orderStr, plist.ToArray());
                rm.code = 0;
                rm.msg = "";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// Per-person report over completed orders with order_type=2 and order_person above zero:
        /// order totals split by order_isfirstmoney, order counts, and the number of distinct
        /// members each person served.
        /// </summary>
        public static ReturnModel OrderTichengCount(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            // loginInfo starts empty and is filled only when a session is checked, so the
            // permission-bit test below is skipped when sessionid is empty.
            Dictionary<string, object> loginInfo = new Dictionary<string, object> { };
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (rm.code != 0) { return rm; }
            }
            try
            {
                string wheresStr = "";
                List<IDbDataParameter> plist = new List<IDbDataParameter>();
                if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
                {
                    wheresStr += " and order_adddate>=@startdate";
                    plist.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                }
                if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
                {
                    wheresStr += " and order_adddate<=@enddate";
                    plist.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
                }
                if (whereObj.ContainsKey("company") && whereObj["company"].ToString() != "")
                {
                    wheresStr += " and order_company=@company";
                    plist.Add(DBHelper.CreateParameter("company", DbType.Int32, whereObj["company"]));
                }
                else
                {
                    wheresStr += " and 1=2";
                }
                if (whereObj.ContainsKey("store") && whereObj["store"].ToString() != "")
                {
                    wheresStr += " and order_store=@store";
                    plist.Add(DBHelper.CreateParameter("store", DbType.Int32, whereObj["store"]));
                }
                // This single fragment is used twice in the query below; both uses refer to the
                // same named parameters.
                wheresStr += " and order_type=2 and order_xjflg>=0 and order_statu=2 and order_person>0";
                if (wheresStr.Length > 5) { wheresStr = "where" + wheresStr.Substring(4, wheresStr.Length - 4); }
                // A logged-in user whose login_quanxian5 value lacks the 8388608 bit (1 << 23)
                // gets code 0 with no query run, and rm.list is not filled here.
                if (loginInfo.Count > 0)
                {
                    if ((Convert.ToInt64(loginInfo["login_quanxian5"]) & 8388608) != 8388608)
                    {
                        rm.code = 0;
                        rm.msg = "";
                        return rm;
                    }
                }
                string columns = "person_name,tmp2_2.*";
                // The outer level sums both union branches per order_person, so each person ends
                // up with one row.
                string skuby = "(select order_person,sum(moneys_nummember) as moneys_nummember,sum(moneys) as moneys,sum(moneyxus) as moneyxus,sum(moneynews) as moneynews,sum(moneys_num) as moneys_num,sum(moneyxus_num) as moneyxus_num,sum(moneynews_num) as moneynews_num,sum(moneysongs) as moneysongs,sum(ticheng) as ticheng from ";
                skuby += "(select order_person,0 as moneys_nummember";
                skuby += ",isnull(sum(order_moneys),0) as moneys";
                // Rows with order_isfirstmoney 0 go to moneyxus and moneyxus_num, rows with 1 go
                // to moneynews and moneynews_num; any other value counts only in moneys and
                // moneys_num.
                skuby += ",isnull(sum(case when order_isfirstmoney=0 then order_moneys else 0 end),0) as moneyxus";
                skuby += ",isnull(sum(case when order_isfirstmoney=1 then order_moneys else 0 end),0) as moneynews";
                // count(order_person) counts orders here, since order_person>0 rules out nulls.
                skuby += ",count(order_person) as moneys_num";
                skuby += ",isnull(sum(case when order_isfirstmoney=0 then 1 else 0 end),0) as moneyxus_num";
                skuby += ",isnull(sum(case when order_isfirstmoney=1 then 1 else 0 end),0) as moneynews_num";
                skuby += ",isnull(sum(order_moneysongs),0) as moneysongs";
                skuby += ",isnull(sum(order_ticheng),0) as ticheng";
                skuby += " from db_order with (nolock)";
                skuby += " " + wheresStr;
                skuby += " group by order_person";
                skuby += " union all";
                // tmp3 has one row per (order_person, order_member) pair, so counting its rows per
                // person gives moneys_nummember; e.g. five orders from members 7, 7, 9, 9, 9 give
                // 2.
                skuby += " select order_person,count(order_person) as moneys_nummember,0 as moneys,0 as moneyxus,0 as moneynews,0 as moneys_num,0 as moneyxus_num,0 as moneynews_num,0 as moneysongs,0 as ticheng from";
                skuby += " (select order_person";
                skuby += " from db_order with (nolock)";
                skuby += " " + wheresStr;
                skuby += " group by order_person,order_member) as tmp3";
                skuby += " group by order_person";
                // The left join with db_person supplies person_name; a person id with no db_person
                // row keeps its sums with a null name.
                skuby += ") as tmp2 group by order_person) as tmp2_2 left join db_person on person_id=order_person";
                rm.list = DALHelp.SelectBy(datas_index, "", skuby, columns, orderStr, plist.ToArray());
                rm.code = 0;
                rm.msg = "";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// Grouped counts of db_juanstock rows, each left-joined to its order through
        /// juanstock_order, filtered on juanstock columns and grouped by the key that count_group
        /// names.
        /// </summary>
        public static ReturnModel ActiveCount(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (rm.code != 0) { return rm; }
            }
            try
            {
                string count_group = whereObj["count_group"].ToString();
                // topnum is optional; only a value that int.TryParse accepts adds TOP, and the
                // parsed int is what gets concatenated, not the original text.
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
                string wheresStr = "";
                List<IDbDataParameter> plist = new List<IDbDataParameter>();
                if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
                {
                    wheresStr += " and juanstock_adddate>=@startdate";
                    plist.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                }
                if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
                {
                    wheresStr += " and juanstock_adddate<=@enddate";
                    plist.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
                }
                if (whereObj.ContainsKey("company") && whereObj["company"].ToString() != "")
                {
                    wheresStr += " and juanstock_company=@company";
                    plist.Add(DBHelper.CreateParameter("company", DbType.Int32, whereObj["company"]));
                }
                else
                {
                    wheresStr += " and 1=2";
                }
                if (whereObj.ContainsKey("store") && whereObj["store"].ToString() != "")
                {
                    wheresStr += " and juanstock_store=@store";
                    plist.Add(DBHelper.CreateParameter("store", DbType.Int32, whereObj["store"]));
                }
                if (whereObj.ContainsKey("active_id") && whereObj["active_id"].ToString() != "")
                {
                    // For active_id, juanstock_goods, juanstock_login and juanstock_mallitem, the
                    // value "no0" means any value above zero; any other non-empty value is bound
                    // as an Int32 equality parameter. juan_id has no such special value.
                    if (whereObj["active_id"].ToString() == "no0")
                    {
                        wheresStr += " and juanstock_active>0";
                    }
                    else
                    {
                        wheresStr += " and juanstock_active=@juanstock_active";
                        plist.Add(DBHelper.CreateParameter("juanstock_active", DbType.Int32, whereObj["active_id"]));
                    }
                }
                if (whereObj.ContainsKey("juanstock_goods") && whereObj["juanstock_goods"].ToString() != "")
                {
                    if (whereObj["juanstock_goods"].ToString() == "no0")
                    {
                        wheresStr += " and juanstock_goods>0";
                    }
                    else
                    {
                        wheresStr += " and juanstock_goods=@juanstock_goods";
                        plist.Add(DBHelper.CreateParameter("juanstock_goods", DbType.Int32, whereObj["juanstock_goods"]));
                    }
                }
                if (whereObj.ContainsKey("juan_id") && whereObj["juan_id"].ToString() != "")
                {
                    wheresStr += " and juanstock_juan=@juanstock_juan";
                    plist.Add(DBHelper.CreateParameter("juanstock_juan", DbType.Int32, whereObj["juan_id"]));
                }
                if (whereObj.ContainsKey("juanstock_login") && whereObj["juanstock_login"].ToString() != "")
                {
                    if (whereObj["juanstock_login"].ToString() == "no0")
                    {
                        wheresStr += " and juanstock_login>0";
                    }
                    else
                    {
                        wheresStr += " and juanstock_login=@juanstock_login";
                        plist.Add(DBHelper.CreateParameter("juanstock_login", DbType.Int32, whereObj["juanstock_login"]));
                    }
                }
                if (whereObj.ContainsKey("juanstock_mallitem") && whereObj["juanstock_mallitem"].ToString() != "")
                {
                    if (whereObj["juanstock_mallitem"].ToString() == "no0")
                    {
                        wheresStr += " and juanstock_mallitem>0";
                    }
                    else
                    {
                        wheresStr += " and juanstock_mallitem=@juanstock_mallitem";
                        plist.Add(DBHelper.CreateParameter("juanstock_mallitem", DbType.Int32, whereObj["juanstock_mallitem"]));
                    }
                }
                if (wheresStr.Length > 5) { wheresStr = "where" + wheresStr.Substring(4, wheresStr.Length - 4); }
                string columns = "";
                string skuby = "(select ";
                int topcount;
                // TOP sits inside the grouped subquery, so it limits how many grouped rows are
                // produced.
                if (topnum != "" && int.TryParse(topnum, out topcount))
                {
                    skuby += "top " + topcount + " ";
                }
                columns = "numbe,numbe2,juanstock_statu2,juanstock_statu4,order_money,order_juanf";
                skuby += "count(juanstock_id) as numbe";
                // count(order_id) counts only stock rows whose left join found an order, while
                // count(juanstock_id) counts every stock row; the money sums include only orders
                // with order_type=1 and order_statu=2.
                skuby += ",count(order_id) as numbe2";
                skuby += ",isnull(sum(case when juanstock_statu=2 then 1 else 0 end),0) as juanstock_statu2";
                skuby += ",isnull(sum(case when juanstock_statu=4 then 1 else 0 end),0) as juanstock_statu4";
                skuby += ",isnull(sum(case when order_type=1 and order_statu=2 then order_money else 0 end),0) as order_money";
                skuby += ",isnull(sum(case when order_type=1 and order_statu=2 then order_juanf else 0 end),0) as order_juanf";
                // Each branch adds its grouping key and maps the joined table's name column to
                // count_name, so callers read the label the same way whatever the grouping.
                if (count_group == "juanstock_store")
                {
                    columns += ",juanstock_store,store_name as count_name";
                    skuby += ",juanstock_store from db_juanstock with (nolock) left join db_order with (nolock) on order_id=juanstock_order " + wheresStr + " group by juanstock_store";
                    skuby += ") as tmp2 left join db_store with (nolock) on store_id=juanstock_store";
                }
                else if (count_group == "juanstock_juan")
                {
                    columns += ",juanstock_juan,juan_name as count_name";
                    skuby += ",juanstock_juan from db_juanstock with (nolock) left join db_order with (nolock) on order_id=juanstock_order " + wheresStr + " group by juanstock_juan";
                    skuby += ") as tmp2 left join db_juan on juan_id=juanstock_juan";
                }
                else if (count_group == "juanstock_goods")
                {
                    columns += ",juanstock_goods,goods_name as count_name";
                    skuby += ",juanstock_goods from db_juanstock with (nolock) left join db_order with (nolock) on order_id=juanstock_order " + wheresStr + " group by juanstock_goods";
                    skuby += ") as tmp2 left join db_goods on goods_id=juanstock_goods";
                }
                else if (count_group == "juanstock_active")
                {
                    columns += ",juanstock_active,active_name as count_name";
                    skuby += ",juanstock_active from db_juanstock with (nolock) left join db_order with (nolock) on order_id=juanstock_order " + wheresStr + " group by juanstock_active";
                    skuby += ") as tmp2 left join db_active on active_id=juanstock_active";
                }
                rm.list = DALHelp.SelectBy(datas_index, "", skuby, columns, orderStr, plist.ToArray());
                if (count_group == "juanstock_goods")
                {
                    // For goods grouping, a second query loads every goods row of the company with
                    // goods_type=9, along with the summed acjuan_numbermember of its db_acjuan
                    // rows. It reads whereObj["company"] directly, so a missing key throws here
                    // and ends in code -1.
                    List<Dictionary<string, object>> acjuanlist = DALHelp.Selects(datas_index, "select goods_id,(select isnull(sum(acjuan_numbermember),0) from db_acjuan with (nolock) where acjuan_goods=goods_id) as acjuan_numbermember from db_goods with (nolock) where goods_company=@goods_company and goods_type=9", new IDbDataParameter[] { DBHelper.CreateParameter("goods_company", DbType.Int32, whereObj["company"]) });
                    // Every result row gets numbegoods, which is 0 when juanstock_goods is "0".
                    for (int i = 0; i < ((List<Dictionary<string, object>>)rm.list).Count; i++)
                    {
                        int numbe = 0;
                        if (((List<Dictionary<string, object>>)rm.list)[i]["juanstock_goods"].ToString() != "0")
                        {
                            int acjuan_numbermember = 1;
                            // Goods ids are matched as text against goods_id in the lookup list;
                            // an id not found keeps the divisor at 1.
                            int aa = acjuanlist.FindIndex(info => info["goods_id"].ToString() == ((List<Dictionary<string, object>>)rm.list)[i]["juanstock_goods"].ToString());
                            if (aa > -1)
                            {
                                acjuan_numbermember = Convert.ToInt32(acjuanlist[aa]["acjuan_numbermember"]);
                            }
                            // A sum of zero or less also falls back to 1, so the division below
                            // never divides by zero.
                            if (acjuan_numbermember <= 0)
                            {
                                acjuan_numbermember = 1;
                            }
                            // Integer division drops the remainder: numbe 7 with a divisor of 3
                            // gives numbegoods 2.
                            numbe = Convert.ToInt32(((List<Dictionary<string, object>>)rm.list)[i]["numbe"]) / acjuan_numbermember;
                        }
                        ((List<Dictionary<string, object>>)rm.list)[i]["numbegoods"] = numbe;
                    }
                }
                rm.code = 0;
                rm.msg = "";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// Paged form of the grouped db_juanstock report: the filter comes from
        /// OrderBLL.JuanStockWhere, rows are grouped by juanstock_goods or juanstock_juan with a
        /// count and the summed juan_money, and PageHelp returns one page plus a record count and
        /// summary data.
        /// </summary>
        public static PageModel JuanStockPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel rm = new PageModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                ReturnModel xrm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                // PageModel is a different type from the authorization result, so its code and
                // message are copied across.
                if (xrm.code != 0)
                {
                    rm.code = xrm.code;
                    rm.msg = xrm.msg;
                    return rm;
                }
            }
            try
            {
                // count_group is required here too; a missing key throws and the catch returns
                // code -1.
                string count_group = whereObj["count_group"].ToString();
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
                WhereModel where = OrderBLL.JuanStockWhere(whereObj);
                // countField_where names the column passed to PageSelectBy with the query; it
                // starts as juanstock_id and each grouping replaces it with that grouping's key.
                string countField_where = "juanstock_id";
                string countField_field = "";
                string countField_from = "(select ";
                int topcount;
                if (topnum != "" && int.TryParse(topnum, out topcount))
                {
                    countField_from += "top " + topcount + " ";
                }
                countField_field = "numbe,money";
                countField_from += "count(juanstock_id) as numbe";
                countField_from += ",isnull(sum(juan_money),0) as money";
                if (count_group == "juanstock_goods")
                {
                    countField_field += ",juanstock_goods,goods_name as count_name";
                    // db_juan is joined inside the subquery to supply juan_money for the sum,
                    // while db_goods is joined outside for the goods name.
                    countField_from += ",juanstock_goods from db_juanstock with (nolock) left join db_juan with (nolock) on juan_id=juanstock_juan " + where.where + " group by juanstock_goods";
                    countField_from += ") as tmp2 left join db_goods with (nolock) on goods_id=juanstock_goods";
                    countField_where = "juanstock_goods";
                }
                else if (count_group == "juanstock_juan")
                {
                    // db_juan is joined twice: inside the subquery for the juan_money sum and
                    // outside for juan_name of the grouped key.
                    countField_field += ",juanstock_juan,juan_name as count_name";
                    countField_from += ",juanstock_juan from db_juanstock with (nolock) left join db_juan with (nolock) on juan_id=juanstock_juan " + where.where + " group by juanstock_juan";
                    countField_from += ") as tmp2 left join db_juan with (nolock) on juan_id=juanstock_juan";
                    countField_where = "juanstock_juan";
                }
                string countField_skuby = "";
                // The column names numbe and money are passed in countField_cha; the helper's
                // SumInfo is returned as rm.data.
                Dictionary<string, string> countField_cha = new Dictionary<string, string> { };
                countField_cha.Add("numbe", "numbe");
                countField_cha.Add("money", "money");
                // Page index and size are set before PageSelectBy runs; afterwards the page, total
                // record count and rows are read back from the helper.
                PageHelp dalhelp = new PageHelp(datas_index);
                dalhelp.PageIndex = page;
                dalhelp.PageSize = limit;
                dalhelp.PageSelectBy("", countField_from, countField_field, orderStr, countField_cha, countField_where, countField_skuby, where.para.ToArray());
                rm.code = 0;
                rm.msg = "";
                rm.page = dalhelp.PageIndex;
                rm.count = dalhelp.RecordCount;
                rm.list = dalhelp.rows;
                rm.data = dalhelp.SumInfo;
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                // Unlike the other methods, this reply carries the full exception text in msg.
                rm.msg = ex.ToString();
                return rm;
            }
        }
        /// <summary>
        /// Unpaged form of JuanStockPage: the same filter and grouped query, with every resulting
        /// row returned in rm.list.
        /// </summary>
        public static ReturnModel JuanStockSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (rm.code != 0) { return rm; }
            }
            try
            {
                string count_group = whereObj["count_group"].ToString();
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
                // OrderBLL.JuanStockWhere supplies both the WHERE text and its parameters, which
                // are passed to SelectBy together.
                WhereModel where = OrderBLL.JuanStockWhere(whereObj);
                string columns = "";
                string skuby = "(select ";
                int topcount;
                if (topnum != "" && int.TryParse(topnum, out topcount))
                {
                    skuby += "top " + topcount + " ";
                }
                columns = "numbe,money";
                skuby += "count(juanstock_id) as numbe";
                skuby += ",isnull(sum(juan_money),0) as money";
                if (count_group == "juanstock_goods")
                {
                    columns += ",juanstock_goods,goods_name as count_name";
                    skuby += ",juanstock_goods from db_juanstock with (nolock) left join db_juan with (nolock) on juan_id=juanstock_juan " + where.where + " group by juanstock_goods";
                    skuby += ") as tmp2 left join db_goods with (nolock) on goods_id=juanstock_goods";
                }
                else if (count_group == "juanstock_juan")
                {
                    columns += ",juanstock_juan,juan_name as count_name";
                    skuby += ",juanstock_juan from db_juanstock with (nolock) left join db_juan with (nolock) on juan_id=juanstock_juan " + where.where + " group by juanstock_juan";
                    skuby += ") as tmp2 left join db_juan with (nolock) on juan_id=juanstock_juan";
                }
                rm.list = DALHelp.SelectBy(datas_index, "", skuby, columns, orderStr, where.para.ToArray());
                rm.code = 0;
                rm.msg = "";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
    }
}
