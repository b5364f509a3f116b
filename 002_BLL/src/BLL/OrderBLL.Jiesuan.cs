/*
 * Builds settlement reports from order data and reads and writes settlement records.
 * RijieOrderSelect and JiesuanOrderSelect first load the company's enabled payment types. Each
 * then builds one SUM(CASE ...) count/amount column pair per category and per payment type over
 * db_order, filtered by OrderWhere from elsewhere in the partial class. JiesuanPage and
 * JiesuanSelect share JiesuanWhere for their filter and use the same joined tables and column
 * list; they differ only in paging and totals. Every method except JiesuanWhere and JiesuanOne
 * runs the BLLBase session check and returns its ReturnModel unchanged when the code is non-zero.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;
using System.Data;
using System.Data.SqlClient;
using CyriFen;

namespace BLL
{
    public partial class OrderBLL
    {
        //订单日结对账
        public static ReturnModel RijieOrderSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // An empty sessionid skips the authorization check, so rm stays a fresh ReturnModel
            // until the query fills it. A non-empty one must pass CheckUserAuthorization, or that
            // result is returned with its non-zero code.
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase BLLBase = new BLLBase(datas_index);
                rm = BLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = BLLBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            // The payment-type filter reads whereObj["order_company"] with the indexer, so that
            // key must be present or a KeyNotFoundException is thrown. Only types with
            // paytype_isok 1 are loaded.
            Dictionary<string, object> paywhere = new Dictionary<string, object>();
            paywhere["paytype_company"] = whereObj["order_company"];
            paywhere["paytype_isok"] = 1;

            // This lookup runs before the try block, so an exception from it reaches the caller
            // instead of the logged -1 path. The sort order fixes each payment type's position,
            // and that position becomes the numeric suffix of its columns below.
            List<Dictionary<string, object>> paylist = BaseBLL.PaytypeSelect(datas_index, paywhere, "order by paytype_order desc,paytype_id", "").list;

            try
            {
                // OrderWhere supplies both the WHERE text and its parameters, so every aggregate
                // covers only the orders it matches. There is no GROUP BY and every column is an
                // aggregate, so the query yields a single summary row.
                WhereModel wheremodel = OrderWhere(whereObj);
                string tablename = "db_order With (nolock)";
                // Each column has the form isnull(sum(case ... then 1 or a value else 0 end),0).
                // The 1-form counts matching orders and the value-form totals an amount. isnull
                // turns the NULL that SUM returns over zero matching rows into 0. Aliases ending
                // in 2 repeat a category with order_isafter=1 instead of 0.
                string fieldstr = "isnull(sum(case when order_type<3 and order_xjflg>=0 and order_isafter=0 then 1 else 0 end),0) as rijie_num";

                fieldstr += ",isnull(sum(case when order_type<3 and order_xjflg>=0 and order_isafter=1 then 1 else 0 end),0) as rijie_num2";
                
                // Type-3 rows are counted, and their order_fapiao is summed, split only by
                // order_isafter, with no status or order_xjflg test.
                fieldstr += ",isnull(sum(case when order_type=3 and order_isafter=0 then 1 else 0 end),0) as rijie_fapiaonum";
                fieldstr += ",isnull(sum(case when order_type=3 and order_isafter=0 then order_fapiao else 0 end),0) as rijie_fapiao";
                fieldstr += ",isnull(sum(case when order_type=3 and order_isafter=1 then 1 else 0 end),0) as rijie_fapiaonum2";
                fieldstr += ",isnull(sum(case when order_type=3 and order_isafter=1 then order_fapiao else 0 end),0) as rijie_fapiao2";

                // The type-5 pair needs status 2 and order_idfrom=0 and sums order_money.
                fieldstr += ",isnull(sum(case when order_type=5 and order_statu=2 and order_idfrom=0 then 1 else 0 end),0) as rijie_hebingnum";
                fieldstr += ",isnull(sum(case when order_type=5 and order_statu=2 and order_idfrom=0 then order_money else 0 end),0) as rijie_hebing";

                // The two xjf pairs select rows differently. The first takes type-4 rows and sums
                // order_moneys. The second takes any row with order_tiao=1 and sums
                // order_moneys-order_moneyf, so an order with 300 and 120 adds 180.
                fieldstr += ",isnull(sum(case when order_type=4 and order_statu=2 then 1 else 0 end),0) as rijie_xjfnum";
                fieldstr += ",isnull(sum(case when order_type=4 and order_statu=2 then order_moneys else 0 end),0) as rijie_xjf";
                fieldstr += ",isnull(sum(case when order_tiao=1 and order_statu=2 then 1 else 0 end),0) as rijie_xjfnum2";
                fieldstr += ",isnull(sum(case when order_tiao=1 and order_statu=2 then order_moneys-order_moneyf else 0 end),0) as rijie_xjf2";

                // Type-2 totals sum order_moneys, whereas the type-1 totals below use the moneyf
                // family of columns.
                fieldstr += ",isnull(sum(case when order_type=2 and order_xjflg>=0 and order_isafter=0 then 1 else 0 end),0) as rijie_moneysnum";
                fieldstr += ",isnull(sum(case when order_type=2 and order_xjflg>=0 and order_isafter=0 then order_moneys else 0 end),0) as rijie_moneys";

                fieldstr += ",isnull(sum(case when order_type=2 and order_xjflg>=0 and order_isafter=1 then 1 else 0 end),0) as rijie_moneysnum2";
                fieldstr += ",isnull(sum(case when order_type=2 and order_xjflg>=0 and order_isafter=1 then order_moneys else 0 end),0) as rijie_moneys2";

                // Adds one count/amount pair per payment type, matched by comparing order_xjtype
                // with paytype_name. The name is embedded as a SQL literal with single quotes
                // doubled, so A'B becomes 'A''B'. Suffixes are 1-based paylist positions: with two
                // types the columns are rijie_moneysnum_1, rijie_moneys_1, rijie_moneysnum_2 and
                // rijie_moneys_2. An empty paylist adds nothing. These per-type pairs omit the
                // order_xjflg>=0 test used by the totals.
                for (int i = 0; i < paylist.Count; i++)
                {
                    fieldstr += ",isnull(sum(case when order_type=2 and order_isafter=0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then 1 else 0 end),0) as rijie_moneysnum_" + (i + 1).ToString();
                    fieldstr += ",isnull(sum(case when order_type=2 and order_isafter=0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then order_moneys else 0 end),0) as rijie_moneys_" + (i + 1).ToString();
                }

                // order_moneyf and order_moneysongf are taken together. An order qualifies only
                // when their sum is non-zero, so values 10 and -10 leave it out of both count and
                // amount.
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_moneyf+order_moneysongf<>0 then 1 else 0 end),0) as rijie_moneyfnum";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_moneyf+order_moneysongf<>0 then order_moneyf+order_moneysongf else 0 end),0) as rijie_moneyf";

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_pointf<>0 then 1 else 0 end),0) as rijie_pointfnum";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_pointf<>0 then order_pointf else 0 end),0) as rijie_pointf";

                // Rows are selected by a non-empty order_juanfid. A NULL juanfid also fails this
                // test, because comparison with NULL is not true in SQL.
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_juanfid<>'' then 1 else 0 end),0) as rijie_juanfnum";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_juanfid<>'' then order_juanf else 0 end),0) as rijie_juanf";

                // Same per-type pattern for order_xjf with an extra order_xjf<>0 test, giving
                // rijie_xjfnum_N and rijie_xjf_N.
                for (int i = 0; i < paylist.Count; i++)
                {
                    fieldstr += ",isnull(sum(case when order_type=1 and order_isafter=0 and order_xjf<>0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then 1 else 0 end),0) as rijie_xjfnum_" + (i + 1).ToString();
                    fieldstr += ",isnull(sum(case when order_type=1 and order_isafter=0 and order_xjf<>0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then order_xjf else 0 end),0) as rijie_xjf_" + (i + 1).ToString();
                }

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 then 1 else 0 end),0) as rijie_moneyfznum";
                // The grand total adds all five amount columns per order: moneyf 50, moneysongf
                // 10, pointf 5, juanf 0 and xjf 20 give 85. Unlike the partial counts above,
                // rijie_moneyfznum counts every matching type-1 order, including one whose amounts
                // are all zero.
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 then order_moneyf+order_moneysongf+order_pointf+order_juanf+order_xjf else 0 end),0) as rijie_moneyfz";

                // From here to rijie_moneyfz2, the type-1 block is repeated with order_isafter=1.
                // Its aliases carry a 2 suffix, and the per-type columns become rijie_xjfnum2_N
                // and rijie_xjf2_N.
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_moneyf+order_moneysongf<>0 then 1 else 0 end),0) as rijie_moneyfnum2";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_moneyf+order_moneysongf<>0 then order_moneyf+order_moneysongf else 0 end),0) as rijie_moneyf2";

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_pointf<>0 then 1 else 0 end),0) as rijie_pointfnum2";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_pointf<>0 then order_pointf else 0 end),0) as rijie_pointf2";

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_juanfid<>'' then 1 else 0 end),0) as rijie_juanfnum2";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_juanfid<>'' then order_juanf else 0 end),0) as rijie_juanf2";

                for (int i = 0; i < paylist.Count; i++)
                {
                    fieldstr += ",isnull(sum(case when order_type=1 and order_isafter=1 and order_xjf<>0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then 1 else 0 end),0) as rijie_xjfnum2_" + (i + 1).ToString();
                    fieldstr += ",isnull(sum(case when order_type=1 and order_isafter=1 and order_xjf<>0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then order_xjf else 0 end),0) as rijie_xjf2_" + (i + 1).ToString();
                }

                // Uses the same five-column sum as rijie_moneyfz, restricted to order_isafter=1.
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 then 1 else 0 end),0) as rijie_moneyfznum2";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 then order_moneyf+order_moneysongf+order_pointf+order_juanf+order_xjf else 0 end),0) as rijie_moneyfz2";

                //当日卷price充值
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_statu=2 and order_xjf<>0 and order_juanfid<>'' then 1 else 0 end),0) as rijie_juanddnum";
                // The juandd pair needs status 2, a non-zero order_xjf and a non-empty juanfid,
                // and sums order_xjf. The rijie_member column after it counts status-2 orders with
                // order_member above 0. The row ends up with 35 fixed columns plus 6 per payment
                // type, e.g. 53 with three types.
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_statu=2 and order_xjf<>0 and order_juanfid<>'' then order_xjf else 0 end),0) as rijie_juandd";
                //会员
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_statu=2 and order_member>0 then 1 else 0 end),0) as rijie_member";

                // The list holds that one summary row under the aliases built above. Callers must
                // read the per-type columns by their suffix, which follows paylist order.
                rm.list = DALHelp.SelectBy(datas_index, wheremodel.where, tablename, fieldstr, orderStr, wheremodel.para.ToArray());

                rm.code = 0;
                rm.msg = "";
                return rm;
            }
            catch (Exception Exp)
            {
                // Any failure while building or running the aggregate query is logged in full and
                // reported as code -1 with a generic message, so the exception does not reach the
                // caller.
                Log.WriteSysLog(Exp.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        //订单日结对账
        public static WhereModel JiesuanWhere(Dictionary<string, object> whereObj)
        {
            // Each present, non-empty filter appends " and <condition>" plus a matching named
            // parameter, so filter values are bound rather than written into the SQL. A key that
            // is absent, or whose value's ToString() is empty, is ignored. A key present with a
            // null value throws on ToString().
            WhereModel wheremodel = new WhereModel();
            StringBuilder selectWhere = new StringBuilder();

            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                // Both date bounds test jiesuan_enddate, so a settlement is matched by its end
                // date only, and both bounds are inclusive.
                selectWhere.Append(" and jiesuan_enddate>=@startdate");
                wheremodel.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                selectWhere.Append(" and jiesuan_enddate<=@enddate");
                wheremodel.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // keyfield is read with the indexer whenever keyword is non-empty, so it must be
                // supplied then. It goes into the SQL text as a column name, so it must match an
                // identifier, optionally dotted such as db_store.store_name. If it does not match,
                // the keyword filter is dropped without error.
                string keyfield = whereObj["keyfield"].ToString();
                if (Regex.IsMatch(keyfield, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
                {
                    selectWhere.Append(" and " + keyfield + "=@keyword");
                    wheremodel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
                }
            }

            // Company, store and login ids are bound with DbType.Int32, while the keyword is bound
            // as a string.
            if (whereObj.ContainsKey("jiesuan_company") && whereObj["jiesuan_company"].ToString() != "")
            {
                selectWhere.Append(" and jiesuan_company=@jiesuan_company");
                wheremodel.para.Add(DBHelper.CreateParameter("jiesuan_company", DbType.Int32, whereObj["jiesuan_company"]));
            }
            if (whereObj.ContainsKey("jiesuan_store") && whereObj["jiesuan_store"].ToString() != "")
            {
                selectWhere.Append(" and jiesuan_store=@jiesuan_store");
                wheremodel.para.Add(DBHelper.CreateParameter("jiesuan_store", DbType.Int32, whereObj["jiesuan_store"]));
            }
            if (whereObj.ContainsKey("jiesuan_login") && whereObj["jiesuan_login"].ToString() != "")
            {
                selectWhere.Append(" and jiesuan_login=@jiesuan_login");
                wheremodel.para.Add(DBHelper.CreateParameter("jiesuan_login", DbType.Int32, whereObj["jiesuan_login"]));
            }

            // Turns the leading " and" into "where". With only a start date, " and
            // jiesuan_enddate>=@startdate" loses its first four characters and becomes "where
            // jiesuan_enddate>=@startdate". With no filters the text stays empty and the parameter
            // list stays empty.
            if (selectWhere.Length > 5)
            {
                selectWhere.Remove(0, 4);
                selectWhere.Insert(0, "where");
            }
            wheremodel.where = selectWhere.ToString();
            return wheremodel;
        }

        //订单日结对账
        public static PageModel JiesuanPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // pm carries the paging result. On a failed session check only code and msg are copied
            // from rm, and every other member keeps its default.
            PageModel pm = new PageModel();
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase BLLBase = new BLLBase(datas_index);
                rm = BLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = BLLBase.loginInfo;
                if (rm.code != 0)
                {
                    pm.code = rm.code;
                    pm.msg = rm.msg;
                    return pm;
                }
            }

            WhereModel wheremodel = JiesuanWhere(whereObj);
            // The left joins keep settlement rows whose company, store or login has no match;
            // store_name, company_pinpai, login_name and login_code are then NULL.
            string tablename = "db_jiesuan with (nolock) left join db_company with (nolock) on company_id=jiesuan_company left join db_store with (nolock) on db_store.store_id=jiesuan_store left join db_login with (nolock) on login_id=jiesuan_login";

            string fieldstr = "jiesuan_id, jiesuan_company, jiesuan_store, jiesuan_login, jiesuan_startdate, jiesuan_enddate, jiesuan_moneysnum, jiesuan_moneys, jiesuan_moneysnum2, jiesuan_moneys2, jiesuan_moneyfnum, jiesuan_moneyf, jiesuan_moneyfnum2, jiesuan_moneyf2, jiesuan_xjfnum, jiesuan_xjf, jiesuan_xjfnum2, jiesuan_xjf2, jiesuan_pointfnum, jiesuan_pointf, jiesuan_pointfnum2, jiesuan_pointf2, jiesuan_juanfnum, jiesuan_juanf, jiesuan_juanfnum2, jiesuan_juanf2, jiesuan_juansnum, jiesuan_juans, jiesuan_juanddnum, jiesuan_juandd, jiesuan_uploadnum, jiesuan_uploadmoney, jiesuan_moneyfznum, jiesuan_moneyfz, jiesuan_moneyfznum2, jiesuan_moneyfz2, jiesuan_fapiaonum, jiesuan_fapiao, jiesuan_fapiaonum2, jiesuan_fapiao2,store_name,company_pinpai,login_name,login_code";
            string keyid = "jiesuan_id";
            string noorderby = "";

            // sumdic asks PageHelp for totals of the two moneys columns. keyid names the key
            // column, and noorderby is passed empty. PageSelectBy then fills the PageIndex,
            // RecordCount, rows and SumInfo members that are read afterwards.
            Dictionary<string, string> sumdic = new Dictionary<string, string>();
            sumdic.Add("jiesuan_moneysnum", "jiesuan_moneysnum");
            sumdic.Add("jiesuan_moneys", "jiesuan_moneys");

            PageHelp pagehelp = new PageHelp(datas_index);
            pagehelp.PageIndex = page;
            pagehelp.PageSize = limit;
            // After the query, SumInfo is cast to a dictionary and its two totals are replaced
            // with strings: the count with no decimals and the amount with two. So 12 becomes "12"
            // and 1234.5 becomes "1234.50". Convert.ToDecimal turns a null total into 0, but
            // throws on a value it cannot convert.
            pagehelp.PageSelectBy(wheremodel.where, tablename, fieldstr, orderStr, sumdic, keyid, noorderby, wheremodel.para.ToArray());

            ((Dictionary<string, object>)pagehelp.SumInfo)["jiesuan_moneysnum"] = (Convert.ToDecimal(((Dictionary<string, object>)pagehelp.SumInfo)["jiesuan_moneysnum"])).ToString("F0");
            ((Dictionary<string, object>)pagehelp.SumInfo)["jiesuan_moneys"] = (Convert.ToDecimal(((Dictionary<string, object>)pagehelp.SumInfo)["jiesuan_moneys"])).ToString("F2");

            pm.code = 0;
            pm.msg = "";
            pm.page = pagehelp.PageIndex;
            pm.count = pagehelp.RecordCount;
            pm.list = pagehelp.rows;
            // data returns the formatted totals next to the current page of rows and the full
            // matching record count.
            pm.data = pagehelp.SumInfo;
            return pm;
        }

        //订单日结对账
        public static ReturnModel JiesuanSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Uses the same filter, joins and columns as JiesuanPage, but returns every matching
            // row in one list with no paging and no totals. This method does not catch exceptions.
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase BLLBase = new BLLBase(datas_index);
                rm = BLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = BLLBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            WhereModel wheremodel = JiesuanWhere(whereObj);

            string tablename = "db_jiesuan with (nolock) left join db_company with (nolock) on company_id=jiesuan_company left join db_store with (nolock) on db_store.store_id=jiesuan_store left join db_login with (nolock) on login_id=jiesuan_login";
            string fieldstr = "jiesuan_id, jiesuan_company, jiesuan_store, jiesuan_login, jiesuan_startdate, jiesuan_enddate, jiesuan_moneysnum, jiesuan_moneys, jiesuan_moneysnum2, jiesuan_moneys2, jiesuan_moneyfnum, jiesuan_moneyf, jiesuan_moneyfnum2, jiesuan_moneyf2, jiesuan_xjfnum, jiesuan_xjf, jiesuan_xjfnum2, jiesuan_xjf2, jiesuan_pointfnum, jiesuan_pointf, jiesuan_pointfnum2, jiesuan_pointf2, jiesuan_juanfnum, jiesuan_juanf, jiesuan_juanfnum2, jiesuan_juanf2, jiesuan_juansnum, jiesuan_juans, jiesuan_juanddnum, jiesuan_juandd, jiesuan_uploadnum, jiesuan_uploadmoney, jiesuan_moneyfznum, jiesuan_moneyfz, jiesuan_moneyfznum2, jiesuan_moneyfz2, jiesuan_fapiaonum, jiesuan_fapiao, jiesuan_fapiaonum2, jiesuan_fapiao2,store_name,company_pinpai,login_name,login_code";

            rm.list = DALHelp.SelectBy(datas_index, wheremodel.where, tablename, fieldstr, orderStr, wheremodel.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;
        }

        //获取结算
        public static ReturnModel JiesuanOne(int datas_index, int jiesuan_id)
        {
            // Fetches one db_jiesuan row by jiesuan_id with all columns into data. It takes no
            // sessionid and sets code 0 whatever SelectKey returns.
            ReturnModel rm = new ReturnModel();

            {
                rm.code = 0;
                rm.data = BLLHelp.SelectKey(datas_index, "jiesuan_id", jiesuan_id, "db_jiesuan with (nolock)", "*");
            }
            return rm;
        }

        //新增结算 
        public static ReturnModel JiesuanInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Unlike the select methods, the session check always runs here, and an empty
            // sessionid is passed to CheckUserAuthorization as is.
            BLLBase BLLBase = new BLLBase(datas_index);
            ReturnModel rm = BLLBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = BLLBase.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // Sets fourteen count/amount keys to 0 when they are missing and leaves keys already
            // present untouched. info is the caller's dictionary, so the caller sees the added
            // keys afterwards.
            if (!info.ContainsKey("jiesuan_xjfnum")) { info["jiesuan_xjfnum"] = 0; }
            if (!info.ContainsKey("jiesuan_xjf")) { info["jiesuan_xjf"] = 0; }

            if (!info.ContainsKey("jiesuan_xjfnum2")) { info["jiesuan_xjfnum2"] = 0; }
            if (!info.ContainsKey("jiesuan_xjf2")) { info["jiesuan_xjf2"] = 0; }

            if (!info.ContainsKey("jiesuan_moneyfnum2")) { info["jiesuan_moneyfnum2"] = 0; }
            if (!info.ContainsKey("jiesuan_moneyf2")) { info["jiesuan_moneyf2"] = 0; }

            if (!info.ContainsKey("jiesuan_pointfnum2")) { info["jiesuan_pointfnum2"] = 0; }
            if (!info.ContainsKey("jiesuan_pointf2")) { info["jiesuan_pointf2"] = 0; }

            if (!info.ContainsKey("jiesuan_juanfnum2")) { info["jiesuan_juanfnum2"] = 0; }
            if (!info.ContainsKey("jiesuan_juanf2")) { info["jiesuan_juanf2"] = 0; }

            if (!info.ContainsKey("jiesuan_juansnum")) { info["jiesuan_juansnum"] = 0; }
            if (!info.ContainsKey("jiesuan_juans")) { info["jiesuan_juans"] = 0; }

            if (!info.ContainsKey("jiesuan_uploadnum")) { info["jiesuan_uploadnum"] = 0; }
            if (!info.ContainsKey("jiesuan_uploadmoney")) { info["jiesuan_uploadmoney"] = 0; }

            // DALHelp.Insert reports only a bool, so false becomes code -1 with no further detail.
            if (DALHelp.Insert(datas_index, info, "db_jiesuan"))
            {
                rm.code = 0;
                rm.msg = "操作成功";
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }

            return rm;
        }

        //更新结算 
        public static ReturnModel JiesuanUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase BLLBase = new BLLBase(datas_index);
            ReturnModel rm = BLLBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = BLLBase.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // info goes to DALHelp.Update with jiesuan_id as the key column, so it must include
            // the id of the row to change. No defaults are filled in on this path.
            if (DALHelp.Update(datas_index, info, "db_jiesuan", "jiesuan_id"))
            {
                rm.code = 0;
                rm.msg = "操作成功";
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }

            return rm;
        }

        //订单日结对账
        public static ReturnModel JiesuanOrderSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Follows the same steps as RijieOrderSelect, but its aliases use the jiesuan_ names
            // that JiesuanPage and JiesuanSelect read from db_jiesuan, such as jiesuan_moneyfz and
            // jiesuan_fapiao. It leaves out the plain order counts, the type-5 and type-4 pairs,
            // the order_tiao pair and the member count.
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase BLLBase = new BLLBase(datas_index);
                rm = BLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = BLLBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            Dictionary<string, object> paywhere = new Dictionary<string, object>();
            paywhere["paytype_company"] = whereObj["order_company"];
            paywhere["paytype_isok"] = 1;

            List<Dictionary<string, object>> paylist = BaseBLL.PaytypeSelect(datas_index, paywhere, "order by paytype_order desc,paytype_id", "").list;

            try
            {
                WhereModel wheremodel = OrderWhere(whereObj);
                string tablename = "db_order With (nolock)";
                // Starts directly with the type-3 columns, split by order_isafter as in
                // RijieOrderSelect.
                string fieldstr = "isnull(sum(case when order_type=3 and order_isafter=0 then 1 else 0 end),0) as jiesuan_fapiaonum";
                fieldstr += ",isnull(sum(case when order_type=3 and order_isafter=0 then order_fapiao else 0 end),0) as jiesuan_fapiao";
                fieldstr += ",isnull(sum(case when order_type=3 and order_isafter=1 then 1 else 0 end),0) as jiesuan_fapiaonum2";
                fieldstr += ",isnull(sum(case when order_type=3 and order_isafter=1 then order_fapiao else 0 end),0) as jiesuan_fapiao2";

                fieldstr += ",isnull(sum(case when order_type=2 and order_xjflg>=0 and order_isafter=0 then 1 else 0 end),0) as jiesuan_moneysnum";
                fieldstr += ",isnull(sum(case when order_type=2 and order_xjflg>=0 and order_isafter=0 then order_moneys else 0 end),0) as jiesuan_moneys";

                fieldstr += ",isnull(sum(case when order_type=2 and order_xjflg>=0 and order_isafter=1 then 1 else 0 end),0) as jiesuan_moneysnum2";
                fieldstr += ",isnull(sum(case when order_type=2 and order_xjflg>=0 and order_isafter=1 then order_moneys else 0 end),0) as jiesuan_moneys2";

                for (int i = 0; i < paylist.Count; i++)
                {
                    fieldstr += ",isnull(sum(case when order_type=2 and order_isafter=0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then 1 else 0 end),0) as jiesuan_moneysnum_" + (i + 1).ToString();
                    fieldstr += ",isnull(sum(case when order_type=2 and order_isafter=0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then order_moneys else 0 end),0) as jiesuan_moneys_" + (i + 1).ToString();

                    // Only the first payment type in paylist order also gets an order_isafter=1
                    // pair, named jiesuan_moneysnum2_1 and jiesuan_moneys2_1; later types get
                    // none.
                    if (i == 0)
                    {
                        fieldstr += ",isnull(sum(case when order_type=2 and order_isafter=1 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then 1 else 0 end),0) as jiesuan_moneysnum2_" + (i + 1).ToString();
                        fieldstr += ",isnull(sum(case when order_type=2 and order_isafter=1 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then order_moneys else 0 end),0) as jiesuan_moneys2_" + (i + 1).ToString();
                    }
                }

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_moneyf+order_moneysongf<>0 then 1 else 0 end),0) as jiesuan_moneyfnum";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_moneyf+order_moneysongf<>0 then order_moneyf+order_moneysongf else 0 end),0) as jiesuan_moneyf";

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_pointf<>0 then 1 else 0 end),0) as jiesuan_pointfnum";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_pointf<>0 then order_pointf else 0 end),0) as jiesuan_pointf";

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_juanfid<>'' then 1 else 0 end),0) as jiesuan_juanfnum";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_juanfid<>'' then order_juanf else 0 end),0) as jiesuan_juanf";

                // Per-type order_xjf pairs, again without the order_xjflg>=0 test, suffixed by
                // paylist position.
                for (int i = 0; i < paylist.Count; i++)
                {
                    fieldstr += ",isnull(sum(case when order_type=1 and order_isafter=0 and order_xjf<>0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then 1 else 0 end),0) as jiesuan_xjfnum_" + (i + 1).ToString();
                    fieldstr += ",isnull(sum(case when order_type=1 and order_isafter=0 and order_xjf<>0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then order_xjf else 0 end),0) as jiesuan_xjf_" + (i + 1).ToString();
                }

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 then 1 else 0 end),0) as jiesuan_moneyfznum";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 then order_moneyf+order_moneysongf+order_pointf+order_juanf+order_xjf else 0 end),0) as jiesuan_moneyfz";

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_moneyf+order_moneysongf<>0 then 1 else 0 end),0) as jiesuan_moneyfnum2";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_moneyf+order_moneysongf<>0 then order_moneyf+order_moneysongf else 0 end),0) as jiesuan_moneyf2";

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_pointf<>0 then 1 else 0 end),0) as jiesuan_pointfnum2";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_pointf<>0 then order_pointf else 0 end),0) as jiesuan_pointf2";

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_juanfid<>'' then 1 else 0 end),0) as jiesuan_juanfnum2";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 and order_juanfid<>'' then order_juanf else 0 end),0) as jiesuan_juanf2";

                for (int i = 0; i < paylist.Count; i++)
                {
                    fieldstr += ",isnull(sum(case when order_type=1 and order_isafter=1 and order_xjf<>0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then 1 else 0 end),0) as jiesuan_xjfnum2_" + (i + 1).ToString();
                    fieldstr += ",isnull(sum(case when order_type=1 and order_isafter=1 and order_xjf<>0 and order_xjtype='" + paylist[i]["paytype_name"].ToString().Replace("'", "''") + "' then order_xjf else 0 end),0) as jiesuan_xjf2_" + (i + 1).ToString();
                }

                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 then 1 else 0 end),0) as jiesuan_moneyfznum2";
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=1 then order_moneyf+order_moneysongf+order_pointf+order_juanf+order_xjf else 0 end),0) as jiesuan_moneyfz2";

                //当日卷price充值
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_statu=2 and order_xjf<>0 and order_juanfid<>'' then 1 else 0 end),0) as jiesuan_juanddnum";
                // The row has 26 fixed columns, plus 6 per payment type, plus 2 when paylist is
                // not empty. Three types therefore give 46 columns.
                fieldstr += ",isnull(sum(case when order_type=1 and order_xjflg>=0 and order_isafter=0 and order_statu=2 and order_xjf<>0 and order_juanfid<>'' then order_xjf else 0 end),0) as jiesuan_juandd";

                // The list holds one summary row, so lookups into it must use these jiesuan_
                // aliases.
                rm.list = DALHelp.SelectBy(datas_index, wheremodel.where, tablename, fieldstr, orderStr, wheremodel.para.ToArray());

                rm.code = 0;
                rm.msg = "";
                return rm;
            }
            catch (Exception Exp)
            {
                // Failures while building or running the aggregate are logged and returned as code
                // -1, but the payment-type lookup above sits outside this try.
                Log.WriteSysLog(Exp.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

    }
}
