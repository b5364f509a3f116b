/*
 * Builds and runs grouped SQL statistics over orders, members, stores and the db_rijie table,
 * returning the rows in a ReturnModel. Each public method follows the same path: an optional
 * session check, then filter strings and parameters built from whereObj, then one SQL source
 * assembled as a string. That source is handed to DALHelp.SelectBy together with an output column
 * list and the caller's orderStr. Three of the methods merge several aggregates by stacking them
 * with UNION ALL under one shared key and re-summing by that key. Any exception is logged and
 * turned into code -1 with a generic message.
 */
using CyriFen;
using Newtonsoft.Json;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;

namespace BLL
{
    public partial class CountBLL
    {
        /// <summary>
        /// 订单统计
        /// </summary>
        public static ReturnModel OrderSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Starts as an empty model; when a session is checked, it is replaced by the
            // authorization result and then reused to carry the list.
            ReturnModel back = new ReturnModel();
            // An empty sessionid skips authorization entirely and goes straight to the query; any
            // other value must pass CheckUserAuthorization first.
            if (sessionid != "")
            {
                BLLBase mybase = new BLLBase(datas_index);
                back = mybase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = mybase.loginInfo;
                // A nonzero code from the check is returned unchanged, so the caller gets the
                // authorization failure and no statistics.
                if (back.code != 0)
                {
                    return back;
                }
            }

            // Exceptions inside the block are caught below, including a missing count_group key
            // and a non-numeric topnum.
            try
            {
                // count_group is required: a missing key throws KeyNotFoundException, which the
                // catch turns into code -1.
                var count_group = whereObj["count_group"].ToString();
                // topnum is optional; an absent key becomes "" and adds no TOP clause.
                var topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
                // OrderWhere supplies both the WHERE text (used as .where) and its parameters
                // (used as .para), which are passed together to SelectBy so the placeholders and
                // values stay matched.
                var wherelist = OrderBLL.OrderWhere(whereObj);

                // In this method countastable is the outer column list read from the derived table
                // tmp2 and its joins, while sqlstr is the derived table itself.
                var countastable = "";
                var sqlstr = "(select ";
                if (topnum != "")
                {
                    // Parsing topnum as int means only a number reaches the SQL text; for example
                    // "20" yields "top 20 ", and "abc" throws and ends in code -1.
                    sqlstr = sqlstr + "top " + int.Parse(topnum) + " ";
                }
                // Every name here must match an alias produced in sqlstr below, or the outer
                // select fails.
                countastable = "numbe,moneysz,moneys,moneysongs,moneyxus,moneyfnumbe,moneyfz,moneyf,moneysongf,pointf,points,xjf,juanf,fapiao";
                sqlstr = sqlstr + "count(order_id) as numbe";
                // Only order_type=2 rows contribute to moneysz. For example, type-2 orders of
                // 100+20 and 50+0 give moneysz 170, moneys 150 and moneysongs 20.
                sqlstr = sqlstr + ",isnull(sum(case when order_type=2 then order_moneys+order_moneysongs else 0 end),0) as moneysz";
                sqlstr = sqlstr + ",isnull(sum(case when order_type=2 then order_moneys else 0 end),0) as moneys";
                sqlstr = sqlstr + ",isnull(sum(case when order_type=2 then order_moneysongs else 0 end),0) as moneysongs";
                // moneyxus is the part of moneys from type-2 orders with order_isfirstmoney=0; in
                // the example above it would be 50 if only the second order had that flag at 0.
                sqlstr = sqlstr + ",isnull(sum(case when order_type=2 and order_isfirstmoney=0 then order_moneys else 0 end),0) as moneyxus";
                // Summing 1 per type-1 row gives a count of those orders, not an amount.
                sqlstr = sqlstr + ",isnull(sum(case when order_type=1 then 1 else 0 end),0) as moneyfnumbe";
                // moneyfz adds the five per-order columns for every order type. The next columns
                // report moneyf, moneysongf, pointf, xjf and juanf separately, and their sum
                // equals moneyfz.
                sqlstr = sqlstr + ",isnull(sum(order_moneyf+order_moneysongf+order_pointf+order_juanf+order_xjf),0) as moneyfz";
                sqlstr = sqlstr + ",isnull(sum(order_moneyf),0) as moneyf";
                sqlstr = sqlstr + ",isnull(sum(order_moneysongf),0) as moneysongf";
                sqlstr = sqlstr + ",isnull(sum(order_pointf),0) as pointf";
                sqlstr = sqlstr + ",isnull(sum(order_points),0) as points";
                sqlstr = sqlstr + ",isnull(sum(order_xjf),0) as xjf";
                sqlstr = sqlstr + ",isnull(sum(order_juanf),0) as juanf";
                sqlstr = sqlstr + ",isnull(sum(order_fapiao),0) as fapiao";

                // count_group must be one of the values tested in these branches; each branch
                // appends the grouping key, the FROM and GROUP BY text, and the tmp2 alias with
                // any joins.
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    countastable = countastable + ",datetime as count_name";
                    sqlstr = sqlstr + ",DATEPART(" + count_group + ",order_adddate) as datetime from db_order with (nolock) " + wherelist.where + " group by DATEPART(" + count_group + ",order_adddate)";
                    sqlstr = sqlstr + ") as tmp2";
                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    // With style 120 the date text has the form yyyy-mm-dd hh:mi:ss, so truncating
                    // to 13, 10, 7 or 4 characters groups by hour, day, month or year. For
                    // example, VARCHAR(7) yields yyyy-mm.
                    countastable = countastable + ",datetime as count_name";
                    sqlstr = sqlstr + ",CONVERT(VARCHAR(" + count_group + "), order_adddate, 120) as datetime from db_order with (nolock) " + wherelist.where + " group by CONVERT(VARCHAR(" + count_group + "), order_adddate, 120)";
                    sqlstr = sqlstr + ") as tmp2";
                }
                else if (count_group == "memberclass")
                {
                    // Orders are grouped by the member's class through a left join on
                    // order_member. The class name is added after grouping by joining
                    // db_memberclass onto tmp2, so the name is looked up once per group.
                    countastable = countastable + ",member_class,memberclass_name as count_name";
                    sqlstr = sqlstr + ",member_class from db_order with (nolock) left join db_member with (nolock) on member_id=order_member " + wherelist.where + " group by member_class";
                    sqlstr = sqlstr + ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class";
                }
                else if (count_group == "huoyuedu")
                {
                    // Grouping is by member_huoyuedu from the joined member row; that value itself
                    // is shown as count_name.
                    countastable = countastable + ",member_huoyuedu as count_name";
                    sqlstr = sqlstr + ",member_huoyuedu from db_order with (nolock) left join db_member with (nolock) on member_id=order_member " + wherelist.where + " group by member_huoyuedu";
                    sqlstr = sqlstr + ") as tmp2";
                }
                else if (count_group == "order_store")
                {
                    // Grouping is by order_store, with store_name joined onto the grouped rows
                    // afterwards.
                    countastable = countastable + ",order_store,store_name as count_name";
                    sqlstr = sqlstr + ",order_store from db_order with (nolock) " + wherelist.where + " group by order_store";
                    sqlstr = sqlstr + ") as tmp2 left join db_store with (nolock) on store_id=order_store";
                }
                else if (count_group == "order_storemember")
                {
                    // Same shape as the order_store branch, but keyed on order_storemember.
                    countastable = countastable + ",order_storemember,store_name as count_name";
                    sqlstr = sqlstr + ",order_storemember from db_order with (nolock) " + wherelist.where + " group by order_storemember";
                    sqlstr = sqlstr + ") as tmp2 left join db_store with (nolock) on store_id=order_storemember";
                }
                else if (count_group == "order_login")
                {
                    // Grouping is by order_login, with login_name joined afterwards.
                    countastable = countastable + ",order_login,login_name as count_name";
                    sqlstr = sqlstr + ",order_login from db_order with (nolock) " + wherelist.where + " group by order_login";
                    sqlstr = sqlstr + ") as tmp2 left join db_login with (nolock) on login_id=order_login";
                }
                else if (count_group == "order_xjtype")
                {
                    // order_xjtype is shown as count_name directly, with no lookup join.
                    countastable = countastable + ",order_xjtype as count_name";
                    sqlstr = sqlstr + ",order_xjtype from db_order with (nolock) " + wherelist.where + " group by order_xjtype";
                    sqlstr = sqlstr + ") as tmp2";
                }
                else if (count_group == "order_member")
                {
                    // Grouping is per member. The outer joins add member_name, member_code and the
                    // name of the login linked through member_login.
                    countastable = countastable + ",order_member,member_name as count_name,member_code,login_name";
                    sqlstr = sqlstr + ",order_member from db_order with (nolock) " + wherelist.where + " group by order_member";
                    sqlstr = sqlstr + ") as tmp2 left join db_member with (nolock) on member_id=order_member left join db_login with (nolock) on login_id=member_login";
                }

                // sqlstr is passed as the data source and countastable as the column list, with
                // orderStr for sorting and the OrderWhere parameters.
                back.list = DALHelp.SelectBy(datas_index, "", sqlstr, countastable, orderStr, wherelist.para.ToArray());
                back.code = 0;
                back.msg = "";
                return back;
            }
            catch (Exception ex)
            {
                // The full exception text goes to the system log; the caller only sees the generic
                // message.
                Log.WriteSysLog(ex.ToString());
                back.code = -1;
                back.msg = "系统错误";
                return back;
            }
        }

        /// <summary>
        /// 会员统计
        /// </summary>
        public static ReturnModel OrderMemberCount(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Session handling works as in OrderSelect: an empty sessionid skips the check, and a
            // failed check is returned as is.
            ReturnModel back = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase mybase = new BLLBase(datas_index);
                back = mybase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = mybase.loginInfo;
                if (back.code != 0)
                {
                    return back;
                }
            }

            try
            {
                // count_group only chooses between date buckets ("13", "10", "7", "4") and
                // grouping by store; any other value takes the store path.
                var count_group = whereObj["count_group"].ToString();
                var topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";

                // wherestr filters db_order and wherestr2 filters db_member. They share parameter
                // names, so the single para list serves both halves of the union.
                var wherestr = "";
                var wherestr2 = "";
                List<IDbDataParameter> para = new List<IDbDataParameter>();
                // The same start and end dates bound order_adddate for sales and member_adddate
                // for member counts.
                if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
                {
                    wherestr = wherestr + " and order_adddate>=@startdate";
                    wherestr2 = wherestr2 + " and member_adddate>=@startdate";
                    para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                }
                if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
                {
                    wherestr = wherestr + " and order_adddate<=@enddate";
                    wherestr2 = wherestr2 + " and member_adddate<=@enddate";
                    para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
                }
                // When company is present, both halves are restricted to that company.
                if (whereObj.ContainsKey("company") && whereObj["company"].ToString() != "")
                {
                    wherestr = wherestr + " and order_company=@company";
                    wherestr2 = wherestr2 + " and member_company=@company";
                    para.Add(DBHelper.CreateParameter("company", DbType.Int32, whereObj["company"]));
                }
                else
                {
                    // Without a company value, "1=2" makes both halves return no rows, so the
                    // result is empty instead of covering all companies.
                    wherestr += " and 1=2";
                    wherestr2 += " and 1=2";
                }
                if (whereObj.ContainsKey("store") && whereObj["store"].ToString() != "")
                {
                    wherestr = wherestr + " and order_store=@store";
                    wherestr2 = wherestr2 + " and member_store=@store";
                    para.Add(DBHelper.CreateParameter("store", DbType.Int32, whereObj["store"]));
                }
                // Only order_type=2 orders with order_statu=2 and order_xjflg>=0 count toward the
                // money columns; member rows get no such restriction.
                wherestr += " and order_type=2 and order_xjflg>=0 and order_statu=2";

                // Each filter starts with " and". Substring(4) drops those four characters and
                // "where" replaces them; for example, " and order_company=@company" becomes "where
                // order_company=@company". The length test leaves an empty filter empty.
                if (wherestr.Length > 5) { wherestr = "where" + wherestr.Substring(4, wherestr.Length - 4); }
                if (wherestr2.Length > 5) { wherestr2 = "where" + wherestr2.Substring(4, wherestr2.Length - 4); }

                // Reads whereObj["company"] directly, so a missing company key throws here and
                // ends in code -1. The class ids it returns, in memberclass_order descending
                // order, decide which per-class columns exist.
                var DataList_memberclass = DALHelp.Selects(datas_index, "select memberclass_id from db_memberclass with (nolock) where memberclass_company=@memberclass_company and memberclass_type=2 and memberclass_isok=1 order by memberclass_order desc", DBHelper.CreateParameter("memberclass_company", DbType.Int32, whereObj["company"]));

                // listshow is the outer column list here, and countastable holds the derived
                // table, the reverse of the naming in OrderSelect.
                var listshow = "moneys,moneyxus,moneynews";
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    listshow = listshow + ",datetime as count_name";
                }
                else
                {
                    listshow = listshow + ",store_name as count_name";
                }
                // The outermost select re-sums the union halves per key; TOP, when given, caps how
                // many merged rows it yields.
                var countastable = "(select ";
                if (topnum != "")
                {
                    countastable = countastable + "top " + int.Parse(topnum) + " ";
                }
                countastable = countastable + "sum(moneys) as moneys,sum(moneyxus) as moneyxus,sum(moneynews) as moneynews";

                // One membernumber_class_<id> column is added per class. For example, ids 3 and 5
                // add membernumber_class_3 and membernumber_class_5 to both the shown list and the
                // re-summed list.
                for (var i = 0; i < DataList_memberclass.Count; i++)
                {
                    listshow = listshow + ",membernumber_class_" + DataList_memberclass[i]["memberclass_id"].ToString();
                    countastable = countastable + ",sum(membernumber_class_" + DataList_memberclass[i]["memberclass_id"].ToString() + ") as membernumber_class_" + DataList_memberclass[i]["memberclass_id"].ToString();
                }
                // The grouping key carried out of tmp2_2 must match the key the union halves
                // produce: datetime for date buckets, order_store otherwise.
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    countastable = countastable + ",datetime";
                }
                else
                {
                    countastable = countastable + ",order_store";
                }

                countastable = countastable + " from (select ";
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    // The order half buckets order_adddate with the same CONVERT length used for
                    // members, so both halves produce identical datetime strings for the same
                    // period.
                    countastable = countastable + "CONVERT(VARCHAR(" + count_group + "), order_adddate, 120) as datetime";
                    countastable = countastable + ",isnull(sum(order_moneys),0) as moneys";
                    countastable = countastable + ",isnull(sum(case when order_isfirstmoney=0 then order_moneys else 0 end),0) as moneyxus";
                    countastable = countastable + ",isnull(sum(case when order_isfirstmoney=1 then order_moneys else 0 end),0) as moneynews";
                    // UNION ALL matches columns by position. The order half therefore emits a 0
                    // for every class column, in the same order as the member half.
                    for (var i = 0; i < DataList_memberclass.Count; i++)
                    {
                        countastable = countastable + ",0 as membernumber_class_" + DataList_memberclass[i]["memberclass_id"].ToString();
                    }
                    countastable = countastable + " from db_order With (nolock)";
                    countastable = countastable + " " + wherestr + " group by CONVERT(VARCHAR(" + count_group + "), order_adddate, 120)";
                    // UNION ALL keeps both halves' rows; the outer GROUP BY merges them. For
                    // example, an order row with moneys 500 and a member row with class_3 = 4 for
                    // the same month become one row with both values.
                    countastable = countastable + " union all";
                    countastable = countastable + " select CONVERT(VARCHAR(" + count_group + "), member_adddate, 120) as datetime";
                    countastable = countastable + ",0 as moneys,0 as moneyxus,0 as moneynews";
                    for (var i = 0; i < DataList_memberclass.Count; i++)
                    {
                        // Counts members whose member_class2 equals each class id, one CASE per
                        // class, in the same order as the zero columns above.
                        countastable = countastable + ",isnull(sum(case when member_class2=" + DataList_memberclass[i]["memberclass_id"].ToString() + " then 1 else 0 end),0) as membernumber_class_" + DataList_memberclass[i]["memberclass_id"].ToString();
                    }
                    countastable = countastable + " from db_member With (nolock)";
                    countastable = countastable + " " + wherestr2 + " group by CONVERT(VARCHAR(" + count_group + "), member_adddate, 120)";
                    // The inner union is re-grouped by datetime to merge the halves; the money
                    // columns come from orders and the class counts from members.
                    countastable = countastable + ") as tmp2 group by datetime) as tmp2_2";
                }
                else
                {
                    // Store path: orders are keyed by order_store and members by member_store,
                    // aliased to order_store so the union columns line up.
                    countastable = countastable + "order_store";
                    countastable = countastable + ",isnull(sum(order_moneys),0) as moneys";
                    countastable = countastable + ",isnull(sum(case when order_isfirstmoney=0 then order_moneys else 0 end),0) as moneyxus";
                    countastable = countastable + ",isnull(sum(case when order_isfirstmoney=1 then order_moneys else 0 end),0) as moneynews";
                    for (var i = 0; i < DataList_memberclass.Count; i++)
                    {
                        countastable = countastable + ",0 as membernumber_class_" + DataList_memberclass[i]["memberclass_id"].ToString();
                    }
                    countastable = countastable + " from db_order With (nolock)";
                    countastable = countastable + " " + wherestr + " group by order_store";
                    countastable = countastable + " union all";
                    // member_store is renamed order_store so the outer GROUP BY and the db_store
                    // join work on one key.
                    countastable = countastable + " select member_store as order_store";
                    countastable = countastable + ",0 as moneys,0 as moneyxus,0 as moneynews";
                    for (var i = 0; i < DataList_memberclass.Count; i++)
                    {
                        countastable = countastable + ",isnull(sum(case when member_class2=" + DataList_memberclass[i]["memberclass_id"].ToString() + " then 1 else 0 end),0) as membernumber_class_" + DataList_memberclass[i]["memberclass_id"].ToString();
                    }
                    countastable = countastable + " from db_member With (nolock)";
                    countastable = countastable + " " + wherestr2 + " group by member_store";
                    // store_name is joined after merging, so a store id with no db_store row still
                    // appears, with a null name.
                    countastable = countastable + ") as tmp2 group by order_store) as tmp2_2 left join db_store with (nolock) on store_id=order_store";
                }

                // countastable is the data source and listshow the columns. Its parameters are
                // bound across every place the placeholders appear in both filters.
                back.list = DALHelp.SelectBy(datas_index, "", countastable, listshow, orderStr, para.ToArray());
                back.code = 0;
                back.msg = "";
                return back;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                back.code = -1;
                back.msg = "系统错误";
                return back;
            }
        }

        /// <summary>
        /// 月度统计
        /// </summary>
        public static ReturnModel OrderMonthCount(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Session handling works as in the other methods.
            ReturnModel back = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase mybase = new BLLBase(datas_index);
                back = mybase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = mybase.loginInfo;
                if (back.code != 0)
                {
                    return back;
                }
            }

            try
            {
                // As in OrderMemberCount, count_group picks date buckets for "13", "10", "7" and
                // "4" and store grouping for anything else.
                var count_group = whereObj["count_group"].ToString();
                var topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";

                // There are four filters over three tables: wherestr for db_rijie, wherestr2 for
                // type-1 orders, wherestr3 for type-2 orders and wherestr4 for db_member. All of
                // them share the same parameter names.
                var wherestr = "";
                var wherestr2 = "";
                var wherestr3 = "";
                var wherestr4 = "";
                List<IDbDataParameter> para = new List<IDbDataParameter>();
                // The dates bound rijie_date, order_adddate or member_adddate depending on the
                // source each filter targets.
                if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
                {
                    wherestr = wherestr + " and rijie_date>=@startdate";
                    wherestr2 = wherestr2 + " and order_adddate>=@startdate";
                    wherestr3 = wherestr3 + " and order_adddate>=@startdate";
                    wherestr4 = wherestr4 + " and member_adddate>=@startdate";
                    para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                }
                if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
                {
                    wherestr = wherestr + " and rijie_date<=@enddate";
                    wherestr2 = wherestr2 + " and order_adddate<=@enddate";
                    wherestr3 = wherestr3 + " and order_adddate<=@enddate";
                    wherestr4 = wherestr4 + " and member_adddate<=@enddate";
                    para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
                }
                // A company value restricts all four sources to the same company.
                if (whereObj.ContainsKey("company") && whereObj["company"].ToString() != "")
                {
                    wherestr = wherestr + " and rijie_company=@company";
                    wherestr2 = wherestr2 + " and order_company=@company";
                    wherestr3 = wherestr3 + " and order_company=@company";
                    wherestr4 = wherestr4 + " and member_company=@company";
                    para.Add(DBHelper.CreateParameter("company", DbType.Int32, whereObj["company"]));
                }
                else
                {
                    // A missing or empty company makes all four sources return nothing.
                    wherestr += " and 1=2";
                    wherestr2 += " and 1=2";
                    wherestr3 += " and 1=2";
                    wherestr4 += " and 1=2";
                }
                if (whereObj.ContainsKey("store") && whereObj["store"].ToString() != "")
                {
                    wherestr = wherestr + " and rijie_store=@store";
                    wherestr2 = wherestr2 + " and order_store=@store";
                    wherestr3 = wherestr3 + " and order_store=@store";
                    wherestr4 = wherestr4 + " and member_store=@store";
                    para.Add(DBHelper.CreateParameter("store", DbType.Int32, whereObj["store"]));
                }

                // Type-1 orders feed only the one/two/three buckets below.
                wherestr2 += " and order_type=1 and order_xjflg>=0 and order_statu=2";
                // Type-2 orders feed only moneys and moneyxus.
                wherestr3 += " and order_type=2 and order_xjflg>=0 and order_statu=2";
                // Only members with member_moneycount above zero are counted into chuzhi.
                wherestr4 += " and member_moneycount>0";

                // The same leading-" and" replacement is applied to each filter, as in
                // OrderMemberCount.
                if (wherestr.Length > 5) { wherestr = "where" + wherestr.Substring(4, wherestr.Length - 4); }
                if (wherestr2.Length > 5) { wherestr2 = "where" + wherestr2.Substring(4, wherestr2.Length - 4); }
                if (wherestr3.Length > 5) { wherestr3 = "where" + wherestr3.Substring(4, wherestr3.Length - 4); }
                if (wherestr4.Length > 5) { wherestr4 = "where" + wherestr4.Substring(4, wherestr4.Length - 4); }

                // listshow names the eleven re-summed columns plus count_name. These must match
                // the aliases summed in the next select.
                var listshow = "kaitai,member,membernew,moneypos,jifen,chuzhi,moneys,moneyxus,one,two,three";
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    listshow = listshow + ",datetime as count_name";
                }
                else
                {
                    listshow = listshow + ",store_name as count_name";
                }
                var countastable = "(select ";
                if (topnum != "")
                {
                    countastable = countastable + "top " + int.Parse(topnum) + " ";
                }
                // Each column is summed over the four union branches. For any given column, only
                // one branch supplies values and the others supply 0.
                countastable = countastable + "sum(kaitai) as kaitai,sum(member) as member,sum(membernew) as membernew,sum(moneypos) as moneypos,sum(jifen) as jifen,sum(chuzhi) as chuzhi,sum(moneys) as moneys,sum(moneyxus) as moneyxus,sum(one) as one,sum(two) as two,sum(three) as three";

                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    countastable = countastable + ",datetime";
                }
                else
                {
                    countastable = countastable + ",order_store";
                }

                // Every union branch below must emit twelve columns in this order: key, kaitai,
                // member, membernew, moneypos, jifen, chuzhi, moneys, moneyxus, one, two, three.
                // Positions, not names, align them.
                countastable = countastable + " from (select ";
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    // Branch 1 sums the four rijie_ columns per date bucket.
                    countastable = countastable + "CONVERT(VARCHAR(" + count_group + "), rijie_date, 120) as datetime";
                    countastable = countastable + ",isnull(sum(rijie_kaitai),0) as kaitai";
                    countastable = countastable + ",isnull(sum(rijie_member),0) as member";
                    countastable = countastable + ",isnull(sum(rijie_membernew),0) as membernew";
                    countastable = countastable + ",isnull(sum(rijie_moneypos),0) as moneypos";
                    countastable = countastable + ",0 as jifen,0 as chuzhi,0 as moneys,0 as moneyxus,0 as one,0 as two,0 as three";
                    countastable = countastable + " from db_rijie With (nolock)";
                    countastable = countastable + " " + wherestr + " group by CONVERT(VARCHAR(" + count_group + "), rijie_date, 120)";
                    // Branch 2 counts members by how many type-1 orders they have in a bucket.
                    countastable = countastable + " union all";
                    countastable = countastable + " select datetime";
                    countastable = countastable + ",0 as kaitai,0 as member,0 as membernew,0 as moneypos,0 as jifen,0 as chuzhi,0 as moneys,0 as moneyxus";
                    // For example, if member A has 1 order, B has 2 and C has 5 in one month, that
                    // month gets one=1, two=1 and three=1.
                    countastable = countastable + ",isnull(sum(case when memberfnumbe=1 then 1 else 0 end),0) as one";
                    countastable = countastable + ",isnull(sum(case when memberfnumbe=2 then 1 else 0 end),0) as two";
                    countastable = countastable + ",isnull(sum(case when memberfnumbe>2 then 1 else 0 end),0) as three";
                    countastable = countastable + " from (";
                    // The inner query yields one row per bucket and member, with memberfnumbe
                    // holding that member's order count.
                    countastable = countastable + "select CONVERT(VARCHAR(" + count_group + "), order_adddate, 120) as datetime,order_member";
                    countastable = countastable + ",isnull(COUNT(order_member),0) as memberfnumbe";
                    countastable = countastable + " from db_order With (nolock)";
                    countastable = countastable + " " + wherestr2 + " group by CONVERT(VARCHAR(" + count_group + "), order_adddate, 120),order_member) as tmp3";
                    countastable = countastable + " group by datetime";
                    countastable = countastable + " union all";
                    // Branch 3 sums type-2 order money per bucket; moneyxus keeps only orders with
                    // order_isfirstmoney=0.
                    countastable = countastable + " select CONVERT(VARCHAR(" + count_group + "), order_adddate, 120) as datetime";
                    countastable = countastable + ",0 as kaitai,0 as member,0 as membernew,0 as moneypos,0 as jifen,0 as chuzhi";
                    countastable = countastable + ",isnull(sum(order_moneys),0) as moneys";
                    countastable = countastable + ",isnull(sum(case when order_isfirstmoney=0 then order_moneys else 0 end),0) as moneyxus";
                    countastable = countastable + ",0 as one,0 as two,0 as three";
                    countastable = countastable + " from db_order With (nolock)";
                    countastable = countastable + " " + wherestr3 + " group by CONVERT(VARCHAR(" + count_group + "), order_adddate, 120)";
                    countastable = countastable + " union all";
                    // Branch 4 counts members added in each bucket that pass wherestr4.
                    countastable = countastable + " select CONVERT(VARCHAR(" + count_group + "), member_adddate, 120) as datetime";
                    countastable = countastable + ",0 as kaitai,0 as member,0 as membernew,0 as moneypos,0 as jifen";
                    countastable = countastable + ",isnull(count(member_id),0) as chuzhi";
                    countastable = countastable + ",0 as moneys,0 as moneyxus,0 as one,0 as two,0 as three";
                    countastable = countastable + " from db_member With (nolock)";
                    countastable = countastable + " " + wherestr4 + " group by CONVERT(VARCHAR(" + count_group + "), member_adddate, 120)";
                    // Re-grouping by datetime merges the four branches into one row per bucket.
                    countastable = countastable + ") as tmp2 group by datetime) as tmp2_2";
                }
                else
                {
                    // Store path: rijie_store is renamed order_store so all four branches share
                    // one key.
                    countastable = countastable + "rijie_store as order_store";
                    countastable = countastable + ",isnull(sum(rijie_kaitai),0) as kaitai";
                    countastable = countastable + ",isnull(sum(rijie_member),0) as member";
                    countastable = countastable + ",isnull(sum(rijie_membernew),0) as membernew";
                    countastable = countastable + ",isnull(sum(rijie_moneypos),0) as moneypos";
                    countastable = countastable + ",0 as jifen,0 as chuzhi,0 as moneys,0 as moneyxus,0 as one,0 as two,0 as three";
                    countastable = countastable + " from db_rijie With (nolock)";
                    countastable = countastable + " " + wherestr + " group by rijie_store";
                    countastable = countastable + " union all";
                    // The per-member order count is taken within each store, so a member ordering
                    // at two stores is counted once in each.
                    countastable = countastable + " select order_store";
                    countastable = countastable + ",0 as kaitai,0 as member,0 as membernew,0 as moneypos,0 as jifen,0 as chuzhi,0 as moneys,0 as moneyxus";
                    countastable = countastable + ",isnull(sum(case when memberfnumbe=1 then 1 else 0 end),0) as one";
                    countastable = countastable + ",isnull(sum(case when memberfnumbe=2 then 1 else 0 end),0) as two";
                    countastable = countastable + ",isnull(sum(case when memberfnumbe>2 then 1 else 0 end),0) as three";
                    countastable = countastable + " from (";
                    // The inner rows are keyed by store and member; the outer query groups them by
                    // store to fill the buckets.
                    countastable = countastable + "select order_store,order_member";
                    countastable = countastable + ",isnull(COUNT(order_member),0) as memberfnumbe";
                    countastable = countastable + " from db_order With (nolock)";
                    countastable = countastable + " " + wherestr2 + " group by order_store,order_member) as tmp3";
                    countastable = countastable + " group by order_store";
                    countastable = countastable + " union all";
                    countastable = countastable + " select order_store";
                    countastable = countastable + ",0 as kaitai,0 as member,0 as membernew,0 as moneypos,0 as jifen,0 as chuzhi";
                    countastable = countastable + ",isnull(sum(order_moneys),0) as moneys";
                    countastable = countastable + ",isnull(sum(case when order_isfirstmoney=0 then order_moneys else 0 end),0) as moneyxus";
                    countastable = countastable + ",0 as one,0 as two,0 as three";
                    countastable = countastable + " from db_order With (nolock)";
                    countastable = countastable + " " + wherestr3 + " group by order_store";
                    countastable = countastable + " union all";
                    // member_store is aliased to order_store to line up with the other branches.
                    countastable = countastable + " select member_store as order_store";
                    countastable = countastable + ",0 as kaitai,0 as member,0 as membernew,0 as moneypos,0 as jifen";
                    countastable = countastable + ",isnull(count(member_id),0) as chuzhi";
                    countastable = countastable + ",0 as moneys,0 as moneyxus,0 as one,0 as two,0 as three";
                    countastable = countastable + " from db_member With (nolock)";
                    countastable = countastable + " " + wherestr4 + " group by member_store";
                    // store_name is joined after merging; the branches are summed per order_store
                    // first.
                    countastable = countastable + ") as tmp2 group by order_store) as tmp2_2 left join db_store with (nolock) on store_id=order_store";
                }

                // countastable is the source and listshow the columns, with the shared parameter
                // list.
                back.list = DALHelp.SelectBy(datas_index, "", countastable, listshow, orderStr, para.ToArray());
                back.code = 0;
                back.msg = "";
                return back;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                back.code = -1;
                back.msg = "系统错误";
                return back;
            }
        }

        /// <summary>
        /// 余额统计
        /// </summary>
        public static ReturnModel OrderMoneyYCount(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Session handling works as in the other methods.
            ReturnModel back = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase mybase = new BLLBase(datas_index);
                back = mybase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = mybase.loginInfo;
                if (back.code != 0)
                {
                    return back;
                }
            }

            try
            {
                // This method takes no count_group or topnum and always returns one row per store.
                // wherestr filters orders and wherestr2 filters members.
                var wherestr = "";
                var wherestr2 = "";
                List<IDbDataParameter> para = new List<IDbDataParameter>();
                // Only a start date is applied, and only to orders; member balances are read with
                // no date filter.
                if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
                {
                    wherestr = wherestr + " and order_adddate>=@startdate";
                    para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                }
                // Without a company value, both filters get "1=2" and the result is empty.
                if (whereObj.ContainsKey("company") && whereObj["company"].ToString() != "")
                {
                    wherestr = wherestr + " and order_company=@company";
                    wherestr2 = wherestr2 + " and member_company=@company";
                    para.Add(DBHelper.CreateParameter("company", DbType.Int32, whereObj["company"]));
                }
                else
                {
                    wherestr += " and 1=2";
                    wherestr2 += " and 1=2";
                }
                // A store narrows orders by order_storemember and members by member_store, the
                // same key the union is grouped on.
                if (whereObj.ContainsKey("store") && whereObj["store"].ToString() != "")
                {
                    wherestr = wherestr + " and order_storemember=@store";
                    wherestr2 = wherestr2 + " and member_store=@store";
                    para.Add(DBHelper.CreateParameter("store", DbType.Int32, whereObj["store"]));
                }
                // Orders of every type pass this filter as long as order_statu=2 and
                // order_xjflg>=0; the CASE columns below pick out types 2, 4 and 5.
                wherestr += " and order_statu=2 and order_xjflg>=0";

                // The same leading-" and" replacement is applied as in the methods above.
                if (wherestr.Length > 5) { wherestr = "where" + wherestr.Substring(4, wherestr.Length - 4); }
                if (wherestr2.Length > 5) { wherestr2 = "where" + wherestr2.Substring(4, wherestr2.Length - 4); }

                // tmp2_2.* exposes member_store and all ten summed columns; the expressions below
                // are computed from them per store.
                var listshow = "store_name,tmp2_2.*";
                // moneyyz adds the two member balance sums; moneyz and sellz add each amount to
                // its paired songs amount.
                listshow = listshow + ",moneyy + moneysongy as moneyyz";
                listshow = listshow + ",money + moneysong + moneyupload + moneysongupload + moneymove + moneysongmove as moneyz";
                listshow = listshow + ",sell + sellsong as sellz";
                // chae is money - sell + moneyupload + moneymove. For example, 300 - 200 + 50 + 0
                // = 150.
                listshow = listshow + ",money - sell + moneyupload + moneymove as chae";
                listshow = listshow + ",money + moneysong - sell - sellsong + moneyupload + moneysongupload + moneymove + moneysongmove as chaez";
                // jieyu equals moneyy minus chae. With moneyy 1000 and chae 150 it is 850; jieyuz
                // is likewise moneyyz minus chaez.
                listshow = listshow + ",moneyy  - money + sell - moneyupload - moneymove as jieyu";
                listshow = listshow + ",moneyy + moneysongy  - money - moneysong + sell + sellsong - moneyupload - moneysongupload - moneymove - moneysongmove as jieyuz";

                // The derived table re-sums two union halves per member_store: order movements and
                // current member balances.
                var sqlstr = "(select ";
                sqlstr = sqlstr + "member_store";
                sqlstr = sqlstr + ",isnull(sum(moneyy),0) as moneyy";
                sqlstr = sqlstr + ",isnull(sum(moneysongy),0) as moneysongy";
                sqlstr = sqlstr + ",isnull(sum(money),0) as money";
                sqlstr = sqlstr + ",isnull(sum(moneysong),0) as moneysong";
                sqlstr = sqlstr + ",isnull(sum(sell),0) as sell";
                sqlstr = sqlstr + ",isnull(sum(sellsong),0) as sellsong";
                sqlstr = sqlstr + ",isnull(sum(moneyupload),0) as moneyupload";
                sqlstr = sqlstr + ",isnull(sum(moneysongupload),0) as moneysongupload";
                sqlstr = sqlstr + ",isnull(sum(moneymove),0) as moneymove";
                sqlstr = sqlstr + ",isnull(sum(moneysongmove),0) as moneysongmove";

                sqlstr = sqlstr + " from (";
                // order_storemember is aliased member_store so the order half aligns with the
                // db_member half. Balance columns are 0 here so the ten value columns line up by
                // position.
                sqlstr = sqlstr + "select order_storemember as member_store,0 as moneyy,0 as moneysongy";
                // money and moneysong come only from type-2 orders; sell and sellsong sum the f
                // columns of every filtered order.
                sqlstr = sqlstr + ",isnull(sum(case when order_type=2 then order_moneys else 0 end),0) as money";
                sqlstr = sqlstr + ",isnull(sum(case when order_type=2 then order_moneysongs else 0 end),0) as moneysong";
                sqlstr = sqlstr + ",isnull(sum(order_moneyf),0) as sell";
                sqlstr = sqlstr + ",isnull(sum(order_moneysongf),0) as sellsong";
                // Type 4 orders fill the upload columns and type 5 orders fill the move columns,
                // each split into moneys and moneysongs.
                sqlstr = sqlstr + ",isnull(sum(case when order_type=4 then order_moneys else 0 end),0) as moneyupload";
                sqlstr = sqlstr + ",isnull(sum(case when order_type=4 then order_moneysongs else 0 end),0) as moneysongupload";
                sqlstr = sqlstr + ",isnull(sum(case when order_type=5 then order_moneys else 0 end),0) as moneymove";
                sqlstr = sqlstr + ",isnull(sum(case when order_type=5 then order_moneysongs else 0 end),0) as moneysongmove";
                sqlstr = sqlstr + " from db_order With (nolock)";
                sqlstr = sqlstr + " " + wherestr;

                sqlstr = sqlstr + " group by order_storemember";
                sqlstr = sqlstr + " union all";
                // The member half supplies only the two balance sums and zeros for all eight
                // movement columns.
                sqlstr = sqlstr + " select member_store";
                // These inner sums have no isnull, but the outer isnull(sum(...),0) still reports
                // 0 for a store where every value is null.
                sqlstr = sqlstr + ",SUM(member_money) as moneyy";
                sqlstr = sqlstr + ",SUM(member_moneysong) as moneysongy";
                sqlstr = sqlstr + ",0 as money,0 as moneysong,0 as sell,0 as sellsong,0 as moneyupload,0 as moneysongupload,0 as moneymove,0 as moneysongmove";
                sqlstr = sqlstr + " from db_member With (nolock)";
                sqlstr = sqlstr + " " + wherestr2;

                sqlstr = sqlstr + " group by member_store";
                // Grouping again by member_store merges balances and movements into one row, and
                // store_name is then joined per store.
                sqlstr = sqlstr + ") as tmp2 group by member_store) as tmp2_2 left join db_store on store_id=member_store";

                // sqlstr is the source and listshow the column list with derived totals, using the
                // parameters collected above.
                back.list = DALHelp.SelectBy(datas_index, "", sqlstr, listshow, orderStr, para.ToArray());
                back.code = 0;
                back.msg = "";
                return back;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                back.code = -1;
                back.msg = "系统错误";
                return back;
            }
        }
    }
}
