/*
 * Business-layer operations for orders and for daily settlement (rijie) records: paged and unpaged
 * order listing, single-order lookups, and listing, reading, inserting, updating and deleting
 * settlements. The read methods can check a session through BLLBase. They then turn a filter
 * dictionary into a parameterised WHERE string and parameter list (OrderWhere or RijieWhere), and
 * run it over a fixed set of left-joined tables through PageHelp or DALHelp. The paged methods
 * also ask PageHelp for column totals and reformat them as fixed-decimal strings. Write methods
 * require a valid session, call DALHelp, and log through LoginBLL.RiziInsert when login details
 * are available.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Web.UI.WebControls;
using CyriFen;

namespace BLL
{
    public partial class OrderBLL
    {
        #region--------------订单--------------
        /// <summary>
        /// 订单 列表
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="limit">限制</param>
        /// <param name="whereObj">条件Obj</param>
        /// <param name="orderStr">排序</param>
        public static PageModel OrderPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // rt2 holds the authorization result so its code and msg can be copied onto the
            // PageModel, which is a different type from ReturnModel.
            PageModel rt = new PageModel();
            ReturnModel rt2 = new ReturnModel();
            // An empty sessionid skips the user check, so the query runs with no login. Any
            // non-empty value must pass CheckUserAuthorization; if it fails, its code and msg are
            // returned with no rows.
            if (sessionid != "")
            {
                BLLBase lb = new BLLBase(datas_index);
                rt2 = lb.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = lb.loginInfo;
                if (rt2.code != 0)
                {
                    rt.code = rt2.code;
                    rt.msg = rt2.msg;
                    return rt;
                }
            }

            // An appid among the filters switches to company-scoped access: the company must pass
            // CheckCompanyAuthorization, and its companyInfo supplies the company_id used below.
            if (whereObj.ContainsKey("appid"))
            {
                BLLBase lb = new BLLBase(datas_index);
                rt2 = lb.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
                Dictionary<string, object> companyInfo = lb.companyInfo;
                if (rt2.code != 0)
                {
                    rt.code = rt2.code;
                    rt.msg = rt2.msg;
                    return rt;
                }
                // appid is removed before OrderWhere builds the filter, so it never becomes a
                // column condition.
                whereObj.Remove("appid");
                // The company scope is added only when the caller filters by neither member nor
                // store. For example, {appid, order_store: 7} keeps just the store filter, while
                // {appid} alone becomes {order_company: company_id}, overwriting any order_company
                // already present.
                if (!whereObj.ContainsKey("order_member") && !whereObj.ContainsKey("order_store"))
                {
                    whereObj["order_company"] = companyInfo["company_id"];
                }
            }
            

            
            // OrderWhere turns the remaining filters into a WHERE string plus a parameter list.
            // Both are passed on together, so the names in the string match the parameters.
            WhereModel where = OrderWhere(whereObj);
            // Every join is a left join, so orders with no matching company, member, store, login
            // or person still appear, with nulls in those columns. db_store is joined twice, on
            // order_store and as db_storemember on order_storemember, which is why the select list
            // aliases the second store_name.
            string abiao = "db_order with (nolock) left join db_company with (nolock) on company_id=order_company left join db_member with (nolock) on member_id=order_member left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 left join db_store with (nolock) on db_store.store_id=order_store left join db_store as db_storemember with (nolock) on db_storemember.store_id=order_storemember left join db_login with (nolock) on login_id=order_login left join db_person with (nolock) on person_id=order_person";
            // order_moneyfz is computed per row as order_moneyf plus order_moneysongf; it is an
            // alias, not a stored column.
            string selectStr = "order_id,order_type,order_company,order_store,order_member,order_statu,order_adddate,order_money,order_xjf,order_xjtype,order_juanf,order_juanfstr,order_moneyf,order_moneysongf,order_moneyf+order_moneysongf as order_moneyfz,order_pointf,order_moneys,order_moneysongs,order_points,order_moneyy,order_moneysongy,order_pointy,order_fapiao,order_kaipiao,order_fapiaoy,order_isafter,order_tiao,order_memo,order_bianhao,order_idfrom,order_isline,order_xjflg,member_name,member_code,member_sex,member_face,db_store.store_name,db_storemember.store_name as store_namemember,db_store.store_address,db_store.store_tel,company_pinpai,login_name,person_name,db_memberclass2.memberclass_name as memberclass_name2";
            string by = "order_id";
            string factor = "";
            // Each entry names a column to total; the totals are read back from ph.SumInfo under
            // the same keys below.
            Dictionary<string, string> sums = new Dictionary<string, string>();
            sums.Add("order_money", "order_money");
            sums.Add("order_moneyf", "order_moneyf");
            sums.Add("order_moneysongf", "order_moneysongf");
            sums.Add("order_moneyfz", "order_moneyfz");
            sums.Add("order_pointf", "order_pointf");
            sums.Add("order_xjf", "order_xjf");
            sums.Add("order_juanf", "order_juanf");
            sums.Add("order_moneys", "order_moneys");
            sums.Add("order_moneysongs", "order_moneysongs");
            sums.Add("order_points", "order_points");
            sums.Add("order_fapiao", "order_fapiao");
            sums.Add("order_kaipiao", "order_kaipiao");
            ///列表加载PageHelp类中
            PageHelp ph = new PageHelp(datas_index);
            // PageIndex and PageSize are set before PageSelectBy is called. RecordCount, rows and
            // SumInfo are read only after it.
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(where.where, abiao, selectStr, orderStr, sums, by, factor, where.para.ToArray());
            // Each total is reformatted as a two-decimal string, e.g. 1234.5 becomes "1234.50".
            // The keys formatted here are exactly the sums added above.
            ph.SumInfo["order_money"] = Convert.ToDecimal(ph.SumInfo["order_money"]).ToString("F2");
            ph.SumInfo["order_moneyf"] = Convert.ToDecimal(ph.SumInfo["order_moneyf"]).ToString("F2");
            ph.SumInfo["order_moneysongf"] = Convert.ToDecimal(ph.SumInfo["order_moneysongf"]).ToString("F2");
            ph.SumInfo["order_moneyfz"] = Convert.ToDecimal(ph.SumInfo["order_moneyfz"]).ToString("F2");
            ph.SumInfo["order_pointf"] = Convert.ToDecimal(ph.SumInfo["order_pointf"]).ToString("F2");
            ph.SumInfo["order_xjf"] = Convert.ToDecimal(ph.SumInfo["order_xjf"]).ToString("F2");
            ph.SumInfo["order_juanf"] = Convert.ToDecimal(ph.SumInfo["order_juanf"]).ToString("F2");
            ph.SumInfo["order_moneys"] = Convert.ToDecimal(ph.SumInfo["order_moneys"]).ToString("F2");
            ph.SumInfo["order_moneysongs"] = Convert.ToDecimal(ph.SumInfo["order_moneysongs"]).ToString("F2");
            ph.SumInfo["order_points"] = Convert.ToDecimal(ph.SumInfo["order_points"]).ToString("F2");
            ph.SumInfo["order_fapiao"] = Convert.ToDecimal(ph.SumInfo["order_fapiao"]).ToString("F2");
            ph.SumInfo["order_kaipiao"] = Convert.ToDecimal(ph.SumInfo["order_kaipiao"]).ToString("F2");
            // On success the page number, total record count, page rows and formatted totals are
            // returned together in one PageModel.
            rt.code = 0;
            rt.msg = "";
            rt.page = ph.PageIndex;
            rt.count = ph.RecordCount;
            rt.list = ph.rows;
            rt.data = ph.SumInfo;
            return rt;

            
        }
        //查列表
        public static ReturnModel OrderSelect(int datas_index, Dictionary<string, object> whereObj,string orderStr,string selectStr,string abiao, string sessionid)
        {
            // Unpaged variant of OrderPage with the same authorization steps. It returns every
            // matching row in rt.list with no totals, and lets the caller replace the join and
            // column lists.
            ReturnModel rt = new ReturnModel();
            // rt is overwritten by the authorization result, so a failed check returns that
            // result's own code and msg.
            if (sessionid != "")
            {
                BLLBase lb = new BLLBase(datas_index);
                rt = lb.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = lb.loginInfo;
                if (rt.code != 0)
                {
                    return rt;
                }
            }
            if (whereObj.ContainsKey("appid"))
            {
                BLLBase lb = new BLLBase(datas_index);
                rt = lb.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
                Dictionary<string, object> companyInfo = lb.companyInfo;
                if (rt.code != 0)
                {
                    return rt;
                }
                whereObj.Remove("appid");
                // Unlike OrderPage, the company scope is applied unconditionally here. It replaces
                // any order_company the caller supplied, even when a member or store filter is
                // present.
                whereObj["order_company"] = companyInfo["company_id"];

            }

            WhereModel where = OrderWhere(whereObj);
            // An empty abiao or selectStr falls back to the same joins and columns as OrderPage. A
            // caller supplying its own abiao must include every table that its selectStr and its
            // filters refer to.
            if (abiao == "")
            {
                abiao = "db_order with (nolock) left join db_company with (nolock) on company_id=order_company left join db_member with (nolock) on member_id=order_member left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 left join db_store with (nolock) on db_store.store_id=order_store left join db_store as db_storemember with (nolock) on db_storemember.store_id=order_storemember left join db_login with (nolock) on login_id=order_login left join db_person with (nolock) on person_id=order_person";
            }
            if (selectStr == "")
            {
                selectStr = "order_id,order_type,order_company,order_store,order_member,order_statu,order_adddate,order_money,order_xjf,order_xjtype,order_juanf,order_juanfstr,order_moneyf,order_moneysongf,order_moneyf+order_moneysongf as order_moneyfz,order_pointf,order_moneys,order_moneysongs,order_points,order_moneyy,order_moneysongy,order_pointy,order_fapiao,order_kaipiao,order_fapiaoy,order_isafter,order_tiao,order_memo,order_bianhao,order_idfrom,order_isline,order_xjflg,member_name,member_code,member_sex,member_face,db_store.store_name,db_storemember.store_name as store_namemember,db_store.store_address,db_store.store_tel,company_pinpai,login_name,person_name,db_memberclass2.memberclass_name as memberclass_name2";
            }
            // orderStr is passed through unchanged to DALHelp.SelectBy.
            rt.list= DALHelp.SelectBy(datas_index, where.where, abiao, selectStr, orderStr, where.para.ToArray());
            rt.code = 0;
            rt.msg = "";
            return rt;
        }

        //查单个
        public static ReturnModel OrderOne(int datas_index, int order_id,string type)
        {
            // Looks up one order by order_id, returning all db_order columns with no joins. No
            // session or company check is made.
            ReturnModel rt = new ReturnModel();
            rt.code = 0;
            rt.data = BLLHelp.SelectKey(datas_index, "order_id", order_id, "db_order with (nolock)","db_order.*");
            return rt;
        }
        //查单个fromid
        public static ReturnModel OrderOneFrom(int datas_index, int order_idfrom)
        {
            // Looks up an order by order_idfrom rather than order_id, adding the member's
            // member_code through a join on db_member.
            ReturnModel rt = new ReturnModel();
            rt.code = 0;
            rt.data = BLLHelp.SelectKey(datas_index, "order_idfrom", order_idfrom, "db_order with (nolock) left join db_member on member_id=order_member", "db_order.*,db_member.member_code");
            return rt;
        }

        #endregion

        #region--------------日结--------------
        /// <summary>
        /// 日结 条件
        /// </summary>
        /// <param name="whereObj">条件Obj</param>
        public static WhereModel RijieWhere(Dictionary<string, object> whereObj)
        {
            // Each recognised filter appends a clause starting with " and " plus a typed parameter
            // of the same name. Keys that are absent, or whose value prints as an empty string,
            // add nothing.
            WhereModel rt = new WhereModel();
            StringBuilder sbWhere = new StringBuilder();

            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                sbWhere.Append(" and rijie_date>=@startdate");
                // Dates are bound as DateTime parameters, and both the start and end bounds are
                // inclusive.
                rt.para.Add(CyriFen.DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                sbWhere.Append(" and rijie_date<=@enddate");
                rt.para.Add(CyriFen.DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // keyfield is read whenever keyword is non-empty, so callers sending a keyword
                // must also send keyfield. The column name is concatenated into the SQL rather
                // than bound, so it must match the identifier pattern: letters, digits,
                // underscores and dots, starting with a letter or underscore. "store_name" is used
                // as is, while "store_name;x" makes the keyword filter drop out.
                string keyfield = whereObj["keyfield"].ToString();
                if (Regex.IsMatch(keyfield, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                {
                    // The keyword comparison is an exact equality, not a pattern match.
                    sbWhere.Append(" and " + keyfield + "=@keyword");
                    rt.para.Add(CyriFen.DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
                }
            }
            if (whereObj.ContainsKey("rijie_company") && whereObj["rijie_company"].ToString() != "")
            {
                sbWhere.Append(" and rijie_company=@rijie_company");
                // Company, store and login ids are bound as Int32, so their values must convert to
                // integers.
                rt.para.Add(CyriFen.DBHelper.CreateParameter("rijie_company", DbType.Int32, whereObj["rijie_company"]));
            }
            if (whereObj.ContainsKey("rijie_store") && whereObj["rijie_store"].ToString() != "")
            {
                sbWhere.Append(" and rijie_store=@rijie_store");
                rt.para.Add(CyriFen.DBHelper.CreateParameter("rijie_store", DbType.Int32, whereObj["rijie_store"]));
            }
            if (whereObj.ContainsKey("rijie_login") && whereObj["rijie_login"].ToString() != "")
            {
                sbWhere.Append(" and rijie_login=@rijie_login");
                rt.para.Add(CyriFen.DBHelper.CreateParameter("rijie_login", DbType.Int32, whereObj["rijie_login"]));
            }
            
            // Every clause begins with the five characters " and ", so a length above five means
            // at least one clause exists. Removing the first four keeps the leading space before
            // "where" is inserted: " and rijie_store=@rijie_store" becomes "where
            // rijie_store=@rijie_store". With no filters the string stays empty.
            if (sbWhere.Length > 5)
            {
                sbWhere.Remove(0, 4);
                sbWhere.Insert(0, "where");
            }
            rt.where = sbWhere.ToString();
            return rt;
        }

        /// <summary>
        /// 日结 列表
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="limit">限制</param>
        /// <param name="whereObj">条件Obj</param>
        /// <param name="orderStr">排序</param>
        public static PageModel RijiePage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Pages settlement rows the same way OrderPage pages orders, but has no appid handling
            // and no company scope of its own. Only the filters RijieWhere recognises narrow the
            // result.
            PageModel rt = new PageModel();
            ReturnModel rt2 = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase lb = new BLLBase(datas_index);
                rt2 = lb.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = lb.loginInfo;
                if (rt2.code != 0)
                {
                    rt.code = rt2.code;
                    rt.msg = rt2.msg;
                    return rt;
                }
            }

            WhereModel where = RijieWhere(whereObj);
            // Left joins keep settlements whose company, store or login row is missing.
            string abiao = "db_rijie with (nolock) left join db_company with (nolock) on company_id=rijie_company left join db_store with (nolock) on db_store.store_id=rijie_store left join db_login with (nolock) on login_id=rijie_login";
            string selectStr = "rijie_id, rijie_company, rijie_store, rijie_login, rijie_date, rijie_moneysnum, rijie_moneys, rijie_moneysnum2, rijie_moneys2, rijie_moneyfnum, rijie_moneyf, rijie_moneyfnum2, rijie_moneyf2, rijie_xjfnum, rijie_xjf, rijie_xjfnum2, rijie_xjf2, rijie_pointfnum, rijie_pointf, rijie_pointfnum2, rijie_pointf2, rijie_juanfnum, rijie_juanf, rijie_juanfnum2, rijie_juanf2, rijie_juansnum, rijie_juans, rijie_juanddnum, rijie_juandd, rijie_moneypos, rijie_kaitai, rijie_member, rijie_membernew, rijie_renshu, rijie_moneyfznum, rijie_moneyfz, rijie_moneyfznum2, rijie_moneyfz2, rijie_fapiaonum, rijie_fapiao, rijie_fapiaonum2, rijie_fapiao2,store_name,company_pinpai,login_name,login_code";
            string by = "rijie_id";
            string factor = "";
            // Totals are requested only for the columns listed here; the other columns in
            // selectStr are returned per row without a total.
            Dictionary<string, string> sums = new Dictionary<string, string>();
            sums.Add("rijie_moneysnum", "rijie_moneysnum");
            sums.Add("rijie_moneys", "rijie_moneys");
            sums.Add("rijie_moneysnum2", "rijie_moneysnum2");
            sums.Add("rijie_moneys2", "rijie_moneys2");
            sums.Add("rijie_moneyfznum", "rijie_moneyfznum");
            sums.Add("rijie_moneyfz", "rijie_moneyfz");
            sums.Add("rijie_moneyfznum2", "rijie_moneyfznum2");
            sums.Add("rijie_moneyfz2", "rijie_moneyfz2");
            sums.Add("rijie_fapiaonum", "rijie_fapiaonum");
            sums.Add("rijie_fapiao", "rijie_fapiao");
            sums.Add("rijie_fapiaonum2", "rijie_fapiaonum2");
            sums.Add("rijie_fapiao2", "rijie_fapiao2");
            sums.Add("rijie_xjfnum", "rijie_xjfnum");
            sums.Add("rijie_xjf", "rijie_xjf");
            sums.Add("rijie_xjfnum2", "rijie_xjfnum2");
            sums.Add("rijie_xjf2", "rijie_xjf2");
            sums.Add("rijie_juanddnum", "rijie_juanddnum");
            sums.Add("rijie_juandd", "rijie_juandd");
            ///列表加载PageHelp类中
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(where.where, abiao, selectStr, orderStr, sums, by, factor, where.para.ToArray());
            // The num and num2 counts are formatted with no decimals and the amounts with two,
            // e.g. 17 becomes "17" and 850.5 becomes "850.50".
            ph.SumInfo["rijie_moneysnum"] = Convert.ToDecimal(ph.SumInfo["rijie_moneysnum"]).ToString("F0");
            ph.SumInfo["rijie_moneys"] = Convert.ToDecimal(ph.SumInfo["rijie_moneys"]).ToString("F2");
            ph.SumInfo["rijie_moneysnum2"] = Convert.ToDecimal(ph.SumInfo["rijie_moneysnum2"]).ToString("F0");
            ph.SumInfo["rijie_moneys2"] = Convert.ToDecimal(ph.SumInfo["rijie_moneys2"]).ToString("F2");
            ph.SumInfo["rijie_moneyfznum"] = Convert.ToDecimal(ph.SumInfo["rijie_moneyfznum"]).ToString("F0");
            ph.SumInfo["rijie_moneyfz"] = Convert.ToDecimal(ph.SumInfo["rijie_moneyfz"]).ToString("F2");
            ph.SumInfo["rijie_moneyfznum2"] = Convert.ToDecimal(ph.SumInfo["rijie_moneyfznum2"]).ToString("F0");
            ph.SumInfo["rijie_moneyfz2"] = Convert.ToDecimal(ph.SumInfo["rijie_moneyfz2"]).ToString("F2");
            ph.SumInfo["rijie_fapiaonum"] = Convert.ToDecimal(ph.SumInfo["rijie_fapiaonum"]).ToString("F0");
            ph.SumInfo["rijie_fapiao"] = Convert.ToDecimal(ph.SumInfo["rijie_fapiao"]).ToString("F2");
            ph.SumInfo["rijie_fapiaonum2"] = Convert.ToDecimal(ph.SumInfo["rijie_fapiaonum2"]).ToString("F0");
            ph.SumInfo["rijie_fapiao2"] = Convert.ToDecimal(ph.SumInfo["rijie_fapiao2"]).ToString("F2");
            ph.SumInfo["rijie_xjfnum"] = Convert.ToDecimal(ph.SumInfo["rijie_xjfnum"]).ToString("F0");
            ph.SumInfo["rijie_xjf"] = Convert.ToDecimal(ph.SumInfo["rijie_xjf"]).ToString("F2");
            ph.SumInfo["rijie_xjfnum2"] = Convert.ToDecimal(ph.SumInfo["rijie_xjfnum2"]).ToString("F0");
            ph.SumInfo["rijie_xjf2"] = Convert.ToDecimal(ph.SumInfo["rijie_xjf2"]).ToString("F2");
            ph.SumInfo["rijie_juanddnum"] = Convert.ToDecimal(ph.SumInfo["rijie_juanddnum"]).ToString("F0");
            ph.SumInfo["rijie_juandd"] = Convert.ToDecimal(ph.SumInfo["rijie_juandd"]).ToString("F2");
            rt.code = 0;
            rt.msg = "";
            rt.page = ph.PageIndex;
            rt.count = ph.RecordCount;
            rt.list = ph.rows;
            rt.data = ph.SumInfo;
            return rt;
        }
        /// <summary>
        /// 日结查列表
        /// </summary>
        /// <param name="whereObj">条件Obj</param>
        /// <param name="orderStr">排序</param>
        /// <returns></returns>
        public static ReturnModel RijieSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns all matching settlements without paging or totals, using the same joins and
            // columns as RijiePage.
            ReturnModel rt = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase lb = new BLLBase(datas_index);
                rt = lb.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = lb.loginInfo;
                if (rt.code != 0)
                {
                    return rt;
                }
            }
            WhereModel where = RijieWhere(whereObj);
            string abiao = "db_rijie with (nolock) left join db_company with (nolock) on company_id=rijie_company left join db_store with (nolock) on db_store.store_id=rijie_store left join db_login with (nolock) on login_id=rijie_login";
            string selectStr = "rijie_id, rijie_company, rijie_store, rijie_login, rijie_date, rijie_moneysnum, rijie_moneys, rijie_moneysnum2, rijie_moneys2, rijie_moneyfnum, rijie_moneyf, rijie_moneyfnum2, rijie_moneyf2, rijie_xjfnum, rijie_xjf, rijie_xjfnum2, rijie_xjf2, rijie_pointfnum, rijie_pointf, rijie_pointfnum2, rijie_pointf2, rijie_juanfnum, rijie_juanf, rijie_juanfnum2, rijie_juanf2, rijie_juansnum, rijie_juans, rijie_juanddnum, rijie_juandd, rijie_moneypos, rijie_kaitai, rijie_member, rijie_membernew, rijie_renshu, rijie_moneyfznum, rijie_moneyfz, rijie_moneyfznum2, rijie_moneyfz2, rijie_fapiaonum, rijie_fapiao, rijie_fapiaonum2, rijie_fapiao2,store_name,company_pinpai,login_name,login_code";
            
            rt.list = DALHelp.SelectBy(datas_index, where.where, abiao, selectStr, orderStr, where.para.ToArray());
            rt.code = 0;
            rt.msg = "";
            return rt;
        }
        //查单个
        public static ReturnModel RijieOne(int datas_index, int rijie_id)
        {
            // Fetches one settlement row by rijie_id with every column, no joins and no session
            // check.
            ReturnModel rt = new ReturnModel();
            rt.code = 0;
            rt.data = BLLHelp.SelectKey(datas_index, "rijie_id", rijie_id, "db_rijie with (nolock)", "*");
            return rt;
        }
        /// <summary>
        /// 添加日结
        /// </summary>
        /// <param name="info">信息</param>
        /// <returns></returns>
        public static ReturnModel RijieInsert(int datas_index, Dictionary<string, object> info,string sessionid)
        {
            // Unlike the read methods, this session check always runs, even for an empty
            // sessionid.
            BLLBase lb = new BLLBase(datas_index);
            ReturnModel rt = lb.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = lb.loginInfo;
            if (rt.code != 0)
            {
                return rt;
            }
            // Missing optional columns are set to 0 before the insert. rijie_company, rijie_date
            // and rijie_store are not defaulted and must be supplied, because the log entry below
            // reads them from info.
            if (!info.ContainsKey("rijie_xjfnum")) { info["rijie_xjfnum"] = 0; }
            if (!info.ContainsKey("rijie_xjf")) { info["rijie_xjf"] = 0; }
            if (!info.ContainsKey("rijie_xjfnum2")) { info["rijie_xjfnum2"] = 0; }
            if (!info.ContainsKey("rijie_xjf2")) { info["rijie_xjf2"] = 0; }
            if (!info.ContainsKey("rijie_moneyfnum2")) { info["rijie_moneyfnum2"] = 0; }
            if (!info.ContainsKey("rijie_moneyf2")) { info["rijie_moneyf2"] = 0; }
            if (!info.ContainsKey("rijie_pointfnum2")) { info["rijie_pointfnum2"] = 0; }
            if (!info.ContainsKey("rijie_pointf2")) { info["rijie_pointf2"] = 0; }
            if (!info.ContainsKey("rijie_juanfnum2")) { info["rijie_juanfnum2"] = 0; }
            if (!info.ContainsKey("rijie_juanf2")) { info["rijie_juanf2"] = 0; }
            if (!info.ContainsKey("rijie_juansnum")) { info["rijie_juansnum"] = 0; }
            if (!info.ContainsKey("rijie_juans")) { info["rijie_juans"] = 0; }
            if (!info.ContainsKey("rijie_renshu")) { info["rijie_renshu"] = 0; }
            if (!info.ContainsKey("rijie_login")) { info["rijie_login"] = 0; }
            
            // DALHelp.Insert reports success as a boolean. A false result maps to code -1 with no
            // log entry.
            if (DALHelp.Insert(datas_index, info, "db_rijie"))
            {
                rt.code = 0;
                rt.msg = "操作成功";
                // A log entry is written only when the session produced login details. It records
                // the company, login id, a text including the settlement date, a category and the
                // store.
                if (loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["rijie_company"].ToString(), loginInfo["login_id"].ToString(), "添加门店日结 " + info["rijie_date"].ToString(), "门店日结", info["rijie_store"].ToString());
                }
            }
            else
            {
                rt.code = -1;
                rt.msg = "操作失败";
            }
            return rt;
        }
        
        //删
        public static ReturnModel RijieDelete(int datas_index, string rijie_id, string sessionid)
        {
            ReturnModel rt = new ReturnModel();
            // loginInfo starts empty, so an empty sessionid, which skips authorization, leaves
            // nothing to log.
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase lb = new BLLBase(datas_index);
                rt = lb.CheckUserAuthorization(sessionid);
                loginInfo = lb.loginInfo;
                if (rt.code != 0)
                {
                    return rt;
                }
            }
            // The row is read before deleting so its date, store and company are still available
            // for the log afterwards. This read sits outside the try, so its exceptions are not
            // turned into a -1 result.
            Dictionary<string, object> obj = DALHelp.SelectKey(datas_index, "rijie_id", rijie_id, "db_rijie with (nolock)", "rijie_date,rijie_store,rijie_company");

            // Any exception from the delete or the logging is written to the system log and
            // returned as code -1 with a generic message.
            try
            {
                DALHelp.Delete(datas_index, "rijie_id", rijie_id, "db_rijie");
                rt.code = 0;
                rt.msg = "操作成功";
                if (sessionid != "")
                {
                    if (loginInfo.Count > 0)
                    {
                        // obj is empty when no row had that id; nothing is logged then, although
                        // the delete call has already run.
                        if (obj.Count > 0)
                        {
                            LoginBLL.RiziInsert(datas_index, 1, obj["rijie_company"].ToString(), loginInfo["login_id"].ToString(), "删除门店日结 " + obj["rijie_date"].ToString() , "门店日结", obj["rijie_store"].ToString());
                        }
                    }
                }
                return rt;
            }
            catch (Exception ex)
            {
                CyriFen.Log.WriteSysLog(ex.ToString());
                rt.code = -1;
                rt.msg = "系统错误";
                return rt;
            }
        }
        //改
        public static ReturnModel RijieUpdate(int datas_index, Dictionary<string, object> info,string sessionid)
        {
            // The session check always runs. info must contain rijie_id, which DALHelp.Update uses
            // as the key and the log lookup reads back.
            BLLBase lb = new BLLBase(datas_index);
            ReturnModel rt = lb.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = lb.loginInfo;
            if (rt.code != 0)
            {
                return rt;
            }
            // As with insert, a false result from DALHelp.Update maps to code -1 and nothing is
            // logged.
            if (DALHelp.Update(datas_index, info, "db_rijie", "rijie_id"))
            {
                rt.code = 0;
                rt.msg = "操作成功";
                if (loginInfo.Count > 0)
                {
                    // The row is re-read after the update for the log. Each logged value prefers
                    // what info supplied and falls back to the stored row. For example, info
                    // {rijie_id: 5, rijie_moneys: 100} logs company, date and store from row 5.
                    Dictionary<string, object> obj = DALHelp.SelectKey(datas_index, "rijie_id", info["rijie_id"].ToString(), "db_rijie with (nolock)", "rijie_date,rijie_store,rijie_company");
                    LoginBLL.RiziInsert(datas_index, 1, (info.ContainsKey("rijie_company") ? info["rijie_company"] : obj["rijie_company"]).ToString(), loginInfo["login_id"].ToString(), "修改门店日结 " + (info.ContainsKey("rijie_date") ? info["rijie_date"] : obj["rijie_date"]).ToString(), "门店日结", (info.ContainsKey("rijie_store") ? info["rijie_store"] : obj["rijie_store"]).ToString());
                }
            }
            else
            {
                rt.code = -1;
                rt.msg = "操作失败";
            }
            return rt;
        }
        #endregion
    }
}
