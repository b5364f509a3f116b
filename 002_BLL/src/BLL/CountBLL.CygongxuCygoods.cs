/*
 * Builds grouped statistics queries over the cygongxu, cygoods and cyorder tables and returns them
 * either paged through PageHelp or as a full list through DALHelp. Each method optionally checks
 * the session, then reads count_group and topnum from whereObj. It gets a filter clause and
 * parameter list from the matching KdsBLL where-builder, then concatenates an inner aggregate
 * select grouped by a time expression or a key column. That select is wrapped as the derived table
 * tmp2, sometimes joined to a lookup table for the display name, and every grouping exposes its
 * label as count_name. The page and select methods for one table build the same SQL and differ
 * only in how they run it and report errors.
 */
using CyriFen;
using System;
using System.Collections.Generic;
using System.Linq;

namespace BLL
{
    /// <summary>
    ///数据统计
    /// </summary>
    public partial class CountBLL
    {
        /// <summary>
        /// 供需数据统计 列表分页
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <param name="pagetype"></param>
        /// <returns></returns>
        public static PageModel CygongxuPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid, int pagetype = 2)
        {
            // The page result carries code and msg on the error paths as well as the page data;
            // code 0 means success and -1 means an exception was caught.
            PageModel pagemodel = new PageModel();

            ReturnModel checkmodel = new ReturnModel();
            // An empty sessionid skips authorization entirely; any other value must pass
            // CheckUserAuthorization, and a non-zero code from it is copied into the page result
            // and returned before any query runs.
            if (sessionid != "")
            {
                BLLBase blls = new BLLBase(datas_index);
                checkmodel = blls.CheckUserAuthorization(sessionid);
                Dictionary<string, object> pars = blls.loginInfo;
                if (checkmodel.code != 0)
                {
                    pagemodel.code = checkmodel.code;
                    pagemodel.msg = checkmodel.msg;
                    return pagemodel;
                }
            }

            // Everything from reading whereObj to running the query is inside the try, so a
            // missing count_group key, a non-numeric topnum or a database error all end in the
            // catch with code -1.
            try
            {               
                // count_group is required; it selects both the grouping expression and the lookup
                // join below, and it reaches the SQL text only after equalling one of the literal
                // values tested.
                string count_group = whereObj["count_group"].ToString();
                // topnum is optional; an absent key leaves it empty and no TOP clause is added.
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";

                // The where-builder supplies the filter text placed between the joins and the
                // group by, plus the para list handed to the query as its parameter array.
                WhereModel whtmp = KdsBLL.CygongxuWhere(whereObj);
                // Starting column name for PageSelectBy; each grouping branch replaces it with a
                // column that exists in the grouped outer result, either count_name or the
                // grouping key.
                string tablename = "cygongxu_id";
                string z_fields = "";

                #region sql
                // The statistics come from an inner select that aggregates db_cygongxu left joined
                // to db_cygoods and db_goods; the branch below closes it as derived table tmp2, so
                // the outer query sees one row per group with these aggregate columns.
                string sqlcount_lie = "(select ";
                if (topnum != "")
                {
                    // int.Parse converts topnum before concatenation, so only an integer reaches
                    // the SQL; for example "5" gives "(select top 5 count(*)...". TOP caps how
                    // many groups the inner query returns, and paging then runs over that capped
                    // set.
                    sqlcount_lie += "top " + int.Parse(topnum) + " ";
                }
                // z_fields is the outer select list and names the aliases produced below. avgtime,
                // in minutes, averages only status-1 rows: when cygongxu_adddate is at or after
                // cygoods_servewaydate it measures from adddate, otherwise from servewaydate if
                // the finish is later, each span rounded up. Example: servewaydate 10:00, adddate
                // 10:05:00, fdatetrue 10:20:30 gives 930 s, 15.5, so 16. Adddate 09:50 with
                // fdatetrue 10:12:10 gives 730 s from 10:00, 12.17, so 13. Rows finished before
                // servewaydate, or with a NULL servewaydate, match neither case and are left out.
                z_fields = "numbe,numbe2,numbehaston,numbeback,numbebackall,numbetrue0,numbetrue1,avgtime,chaotime,point,point1,money,money1";
                // numbe counts the rows in each group; every other aggregate is wrapped in isnull
                // because SUM or AVG over only NULL values yields NULL, and the caller gets 0
                // instead.
                sqlcount_lie += "count(*) as numbe";
                sqlcount_lie += ",isnull(sum(cygongxu_numbetrue),0) as numbe2";
                sqlcount_lie += ",isnull(sum(cygongxu_haston_numbe),0) as numbehaston";
                // numbeback counts rows with a positive cygongxu_numbebackongx, while numbebackall
                // on the next line counts rows whose cygongxu_numbetrue is exactly 0; one row can
                // be counted in both.
                sqlcount_lie += ",isnull(sum(case when cygongxu_numbebackongx>0 then 1 else 0 end),0) as numbeback";
                sqlcount_lie += ",isnull(sum(case when cygongxu_numbetrue=0 then 1 else 0 end),0) as numbebackall";
                // numbetrue0 and numbetrue1 split the rows with a positive cygongxu_numbetrue by
                // cygongxu_statu 0 and 1; rows with another status, or a zero or NULL quantity,
                // fall in neither.
                sqlcount_lie += ",isnull(sum(case when cygongxu_statu=0 and cygongxu_numbetrue>0 then 1 else 0 end),0) as numbetrue0";
                // The columns after this one work as follows. chaotime counts rows finished later
                // than cygongxu_fdate, and a NULL in either date makes the test unknown, so the
                // row adds 0. money and point multiply cygoods_price or cygongxu_point by
                // cygongxu_numbetrue, with money1 and point1 limited to status 1. Because
                // db_cygoods is left joined, a row with no goods match has a NULL price and adds
                // nothing to money.
                sqlcount_lie += ",isnull(sum(case when cygongxu_statu=1 and cygongxu_numbetrue>0 then 1 else 0 end),0) as numbetrue1";
                //平均用时  =  送达  开始 当天 大于服务开始或小于要求 ，其中 历史
                sqlcount_lie += ",isnull(avg(case when cygongxu_statu=1 and DATEDIFF(ss,cygoods_servewaydate,cygongxu_adddate)>=0 then CEILING(CAST(DATEDIFF(ss,cygongxu_adddate,cygongxu_fdatetrue) as float) / 60) " +
                                    "when cygongxu_statu=1 and DATEDIFF(ss,cygoods_servewaydate,cygongxu_adddate)<0 and DATEDIFF(ss,cygoods_servewaydate,cygongxu_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygongxu_fdatetrue) as float) / 60) end),0) as avgtime"; //分钟
                //超时数量 送达时间-需求时间>0
                sqlcount_lie += ",isnull(sum(case when DATEDIFF(ss,cygongxu_fdate,cygongxu_fdatetrue)>0 then 1 else 0 end),0) as chaotime";

                //总金额 数量*金额
                sqlcount_lie += ",isnull(sum(cygoods_price*cygongxu_numbetrue),0) as money";
                //已完成金额 数量*金额
                sqlcount_lie += ",isnull(sum(case when cygongxu_statu=1 then cygoods_price*cygongxu_numbetrue else 0 end),0) as money1";
                //当前积分 派单员分配的积分，积分计算随表更新
                sqlcount_lie += ",isnull(sum(cygongxu_point*cygongxu_numbetrue),0) as point";
                //当前累计积分 送达人员
                sqlcount_lie += ",isnull(sum(case when cygongxu_statu=1 then cygongxu_point*cygongxu_numbetrue else 0 end),0) as point1";
               
                // Only this chain of literal values builds a grouped query. hh, dd and MM group by
                // the hour, day of month or month number of cygongxu_adddate, so with dd, rows
                // from different months that share a day number land in one group.
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    z_fields += ",datetime as count_name";
                    // DATEPART returns an integer, which becomes count_name through the datetime
                    // alias. The grouping expression repeats the selected one exactly, because SQL
                    // Server rejects a non-aggregated select column that is not in the group by.
                    sqlcount_lie += ",DATEPART(" + count_group + ",cygongxu_adddate) as datetime from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by DATEPART(" + count_group + ",cygongxu_adddate)";
                    sqlcount_lie += ") as tmp2";
                    // The name passed to PageSelectBy switches to count_name because cygongxu_id
                    // no longer exists once rows are grouped.
                    tablename = "count_name";
                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    z_fields += ",datetime as count_name";
                    // Style 120 formats the date as yyyy-mm-dd hh:mi:ss, and VARCHAR(n) keeps the
                    // first n characters. 13 keeps yyyy-mm-dd hh, 10 the day, 7 the month and 4
                    // the year, so the text itself is the group label and sorts in time order.
                    sqlcount_lie += ",CONVERT(VARCHAR(" + count_group + "), cygongxu_adddate, 120) as datetime from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by CONVERT(VARCHAR(" + count_group + "), cygongxu_adddate, 120)";
                    sqlcount_lie += ") as tmp2";
                    tablename = "count_name";
                }
                else if (count_group == "cygongxu_store")
                {
                    // Grouping by the store key inside tmp2 and joining db_store afterwards adds
                    // store_name per group without putting the name into the group by; the left
                    // join keeps a group whose key has no store row, with a NULL count_name.
                    z_fields += ",cygongxu_store,store_name as count_name";
                    sqlcount_lie += ",cygongxu_store from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygongxu_store";
                    sqlcount_lie += ") as tmp2 left join db_store with (nolock) on store_id=cygongxu_store";
                    // Here the key column cygongxu_store is present in the outer result, so it is
                    // what PageSelectBy receives.
                    tablename = "cygongxu_store";
                }
                else if (count_group == "cygongxu_person") //这个应该是送达人
                {
                    // Same pattern as the store branch, keyed on cygongxu_person and named from
                    // db_person.
                    z_fields += ",cygongxu_person,person_name as count_name";
                    sqlcount_lie += ",cygongxu_person from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygongxu_person";
                    sqlcount_lie += ") as tmp2 left join db_person with (nolock) on person_id=cygongxu_person";
                    tablename = "cygongxu_person";
                }
                else if (count_group == "cygongxu_login")
                {
                    // Same pattern, keyed on cygongxu_login with login_name from db_login.
                    z_fields += ",cygongxu_login,login_name as count_name";
                    sqlcount_lie += ",cygongxu_login from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygongxu_login";
                    sqlcount_lie += ") as tmp2 left join db_login with (nolock) on login_id=cygongxu_login";
                    tablename = "cygongxu_login";
                }
                else if (count_group == "cygongxu_gongxu")
                {
                    // Same pattern, keyed on cygongxu_gongxu with gongxu_name from db_gongxu.
                    z_fields += ",cygongxu_gongxu,gongxu_name as count_name";
                    sqlcount_lie += ",cygongxu_gongxu from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygongxu_gongxu";
                    sqlcount_lie += ") as tmp2 left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu";
                    tablename = "cygongxu_gongxu";
                }
               
                #endregion
                // An empty keyword means PageSelectBy receives no keyword text, so all filtering
                // comes from whtmp.
                string keyword_search = "";

                // Maps each summable metric alias to itself for PageSelectBy, whose SumInfo is
                // returned below as the totals; avgtime is not listed, and neither are the
                // grouping or name columns.
                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic.Add("numbe", "numbe");
                dic.Add("numbe2", "numbe2");
                dic.Add("numbehaston", "numbehaston");
                dic.Add("numbeback", "numbeback");
                dic.Add("numbebackall", "numbebackall");
                dic.Add("numbetrue0", "numbetrue0");
                dic.Add("numbetrue1", "numbetrue1");
                dic.Add("chaotime", "chaotime");
                dic.Add("point", "point");
                dic.Add("point1", "point1");
                dic.Add("money", "money");
                dic.Add("money1", "money1");

                // PageHelp runs the query against the same data source index. Page type, page
                // index and size are set before PageSelectBy, which fills the PageIndex,
                // RecordCount, rows and SumInfo values read afterwards.
                PageHelp h = new PageHelp(datas_index);
                h.Pagetype = pagetype;
                h.PageIndex = page;
                h.PageSize = limit;
                // The whole query text, including tmp2 and any lookup join, goes in as the source,
                // with z_fields as the outer columns; orderStr is passed through unchanged and
                // applies to that outer result, so columns such as count_name or numbe are what
                // exist there.
                h.PageSelectBy("", sqlcount_lie, z_fields, orderStr, dic, tablename, keyword_search, whtmp.para.ToArray());

                pagemodel.code = 0;
                pagemodel.msg = "";
                // The page number is read back from PageHelp after the query rather than copied
                // from the page argument.
                pagemodel.page = h.PageIndex;
                pagemodel.count = h.RecordCount;
                pagemodel.list = h.rows;
                pagemodel.data = h.SumInfo; //统计汇总

                return pagemodel;

            }
            catch (Exception ex)
            {
                // The exception is written to the system log, and its full text is also returned
                // in msg with code -1.
                Log.WriteSysLog(ex.ToString());
                pagemodel.code = -1;
                pagemodel.msg = ex.ToString();
                return pagemodel;
            }
        }

        /// <summary>
        /// 供需数据统计 列表汇总
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel CygongxuSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
           
            // This model serves both as the authorization result and as the returned value; on
            // success its list is replaced with the query rows.
            ReturnModel checkmodel = new ReturnModel(); 
            // Same session rule as CygongxuPage, except that the failing authorization model
            // itself is returned.
            if (sessionid != "")
            {
                BLLBase blls = new BLLBase(datas_index);
                checkmodel = blls.CheckUserAuthorization(sessionid);
                Dictionary<string, object> pars = blls.loginInfo;
                if (checkmodel.code != 0)
                {
                    return checkmodel;
                }
            }
            try
            {
                // Reads the same whereObj keys as CygongxuPage; a missing count_group key ends in
                // the catch the same way.
                string count_group = whereObj["count_group"].ToString();
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";

                // It uses the same where-builder, so paged and unpaged results are filtered
                // identically.
                WhereModel whtmp = KdsBLL.CygongxuWhere(whereObj);
                string z_fields = "";

                #region sql
                // This is the same SQL text as in CygongxuPage; a change to one metric or grouping
                // has to be made in both for the list and page figures to agree.
                string sqlcount_lie = "(select ";
                if (topnum != "")
                {
                    // With no paging after this query, TOP is the only limit on the number of
                    // returned groups.
                    sqlcount_lie += "top " + int.Parse(topnum) + " ";
                }
                z_fields = "numbe,numbe2,numbehaston,numbeback,numbebackall,numbetrue0,numbetrue1,avgtime,chaotime,point,point1,money,money1";
                sqlcount_lie += "count(*) as numbe";
                sqlcount_lie += ",isnull(sum(cygongxu_numbetrue),0) as numbe2";
                sqlcount_lie += ",isnull(sum(cygongxu_haston_numbe),0) as numbehaston";
                sqlcount_lie += ",isnull(sum(case when cygongxu_numbebackongx>0 then 1 else 0 end),0) as numbeback";
                sqlcount_lie += ",isnull(sum(case when cygongxu_numbetrue=0 then 1 else 0 end),0) as numbebackall";
                sqlcount_lie += ",isnull(sum(case when cygongxu_statu=0 and cygongxu_numbetrue>0 then 1 else 0 end),0) as numbetrue0";
                sqlcount_lie += ",isnull(sum(case when cygongxu_statu=1 and cygongxu_numbetrue>0 then 1 else 0 end),0) as numbetrue1";
                //平均用时  =  送达  开始 当天 大于服务开始或小于要求 ，其中 历史
                sqlcount_lie += ",isnull(avg(case when cygongxu_statu=1 and DATEDIFF(ss,cygoods_servewaydate,cygongxu_adddate)>=0 then CEILING(CAST(DATEDIFF(ss,cygongxu_adddate,cygongxu_fdatetrue) as float) / 60) " +
                                    "when cygongxu_statu=1 and DATEDIFF(ss,cygoods_servewaydate,cygongxu_adddate)<0 and DATEDIFF(ss,cygoods_servewaydate,cygongxu_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygongxu_fdatetrue) as float) / 60) end),0) as avgtime"; //分钟
                //超时数量 送达时间-需求时间>0
                sqlcount_lie += ",isnull(sum(case when DATEDIFF(ss,cygongxu_fdate,cygongxu_fdatetrue)>0 then 1 else 0 end),0) as chaotime";

                //总金额 数量*金额
                sqlcount_lie += ",isnull(sum(cygoods_price*cygongxu_numbetrue),0) as money";
                //已完成金额 数量*金额
                sqlcount_lie += ",isnull(sum(case when cygongxu_statu=1 then cygoods_price*cygongxu_numbetrue else 0 end),0) as money1";
                //当前积分 派单员分配的积分，积分计算随表更新
                sqlcount_lie += ",isnull(sum(cygongxu_point*cygongxu_numbetrue),0) as point";
                //当前累计积分 送达人员
                sqlcount_lie += ",isnull(sum(case when cygongxu_statu=1 then cygongxu_point*cygongxu_numbetrue else 0 end),0) as point1";
               

                // The branches match CygongxuPage but set no key column name, since
                // DALHelp.SelectBy takes none.
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    z_fields += ",datetime as count_name";
                    sqlcount_lie += ",DATEPART(" + count_group + ",cygongxu_adddate) as datetime from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by DATEPART(" + count_group + ",cygongxu_adddate)";
                    sqlcount_lie += ") as tmp2";
                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    z_fields += ",datetime as count_name";
                    sqlcount_lie += ",CONVERT(VARCHAR(" + count_group + "), cygongxu_adddate, 120) as datetime from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by CONVERT(VARCHAR(" + count_group + "), cygongxu_adddate, 120)";
                    sqlcount_lie += ") as tmp2";
                }
                else if (count_group == "cygongxu_store")
                {
                    z_fields += ",cygongxu_store,store_name as count_name";
                    sqlcount_lie += ",cygongxu_store from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygongxu_store";
                    sqlcount_lie += ") as tmp2 left join db_store with (nolock) on store_id=cygongxu_store";
                }
                else if (count_group == "cygongxu_person")
                {
                    z_fields += ",cygongxu_person,person_name as count_name";
                    sqlcount_lie += ",cygongxu_person from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygongxu_person";
                    sqlcount_lie += ") as tmp2 left join db_person with (nolock) on person_id=cygongxu_person";
                }
                else if (count_group == "cygongxu_login")
                {
                    z_fields += ",cygongxu_login,login_name as count_name";
                    sqlcount_lie += ",cygongxu_login from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygongxu_login";
                    sqlcount_lie += ") as tmp2 left join db_login with (nolock) on login_id=cygongxu_login";
                }
                else if (count_group == "cygongxu_gongxu")
                {
                    z_fields += ",cygongxu_gongxu,gongxu_name as count_name";
                    sqlcount_lie += ",cygongxu_gongxu from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygongxu_gongxu";
                    sqlcount_lie += ") as tmp2 left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu";
                }
               
                #endregion

                // SelectBy receives the same query, outer fields, order and parameters as the
                // paged call, with no paging or totals, and returns every group row at once.
                checkmodel.list = DALHelp.SelectBy(datas_index, "", sqlcount_lie, z_fields, orderStr, whtmp.para.ToArray());
                checkmodel.code = 0;
                checkmodel.msg = "";
                return checkmodel;

            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                checkmodel.code = -1;
                // Unlike the page method, only a fixed message is returned; the exception detail
                // stays in the log.
                checkmodel.msg = "系统错误";
                return checkmodel;
            }

        }



        /// <summary>
        /// 货物 统计
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <param name="pagetype"></param>
        /// <returns></returns>
        public static PageModel CygoodsPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid, int pagetype = 2)
        {
            PageModel pagemodel = new PageModel();

            ReturnModel checkmodel = new ReturnModel();
            // The session handling matches the cygongxu methods: it is skipped for an empty
            // sessionid and returns early on a non-zero code.
            if (sessionid != "")
            {
                BLLBase blls = new BLLBase(datas_index);
                checkmodel = blls.CheckUserAuthorization(sessionid);
                Dictionary<string, object> pars = blls.loginInfo;
                if (checkmodel.code != 0)
                {
                    pagemodel.code = checkmodel.code;
                    pagemodel.msg = checkmodel.msg;
                    return pagemodel;
                }
            }

            try
            {
               

                // count_group here accepts the time keys plus cygoods_store, cygoods_goods,
                // goods_cate2 and goods_cate1.
                string count_group = whereObj["count_group"].ToString();
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";

                // Filters come from the cygoods where-builder, so whereObj is interpreted for
                // db_cygoods and db_goods rather than for the cygongxu join.
                WhereModel whtmp = KdsBLL.CygoodsWhere(whereObj);
                // Each branch replaces this name; for the goods-name and category groupings it
                // becomes count_name rather than the key column.
                string tablename = "cygoods_id";
                string z_fields = "";

                #region sql
                // The inner select aggregates db_cygoods left joined to db_goods only, so every
                // metric reads cygoods columns.
                string sqlcount_lie = "(select ";
                if (topnum != "")
                {
                    sqlcount_lie += "top " + int.Parse(topnum) + " ";
                }
                // There are ten metric aliases; numbebackall, point and money1 from the cygongxu
                // query are absent and chaotime2 is added. avgtime averages, over status-1 rows
                // with a positive quantity and a finish after cygoods_servewaydate, the minutes
                // from servewaydate to cygoods_fdatetrue rounded up. Example: 10:00 to 10:07:01 is
                // 421 s, 7.02, so 8. Rows outside the condition give NULL and AVG skips them; a
                // group with none reports 0.
                z_fields = "numbe,numbe2,numbehaston,numbeback,numbetrue0,numbetrue1,avgtime,chaotime,chaotime2,money";
                sqlcount_lie += "count(*) as numbe";
                sqlcount_lie += ",isnull(sum(cygoods_numbetrue),0) as numbe2";
                sqlcount_lie += ",isnull(sum(cygoods_haston_numbe),0) as numbehaston";
                // numbeback here counts rows whose cygoods_numbetrue is 0, which is the rule
                // numbebackall uses in the cygongxu query.
                sqlcount_lie += ",isnull(sum(case when cygoods_numbetrue=0 then 1 else 0 end),0) as numbeback";
                sqlcount_lie += ",isnull(sum(case when cygoods_numbetrue>0 and cygoods_statu=0 then 1 else 0 end),0) as numbetrue0";
                // After numbetrue1, chaotime counts rows finished later than cygoods_fdate.
                // chaotime2 compares the rounded-up minutes from cygoods_servewaydate to
                // cygoods_fdatetrue with cygoods_areacatetime times cygoods_shunxutrue, with no
                // status filter. Example: 10:00 to 10:25:10 is 1510 s, ceiling 26; areacatetime 8
                // and shunxutrue 3 give 24, and 26-24=2 is above 0, so the row counts. A NULL in
                // any of these columns makes the test unknown, so the row adds 0.
                sqlcount_lie += ",isnull(sum(case when cygoods_numbetrue>0 and cygoods_statu=1 then 1 else 0 end),0) as numbetrue1";
                //平均用时  job上 普通任务完成
                sqlcount_lie += ",isnull(avg(case when cygoods_numbetrue>0 and cygoods_statu=1 and DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue) as float) / 60) end),0) as avgtime"; //分钟
                //创建时间，超时要求，任务完成时间，超时要求。超时任务完成（按即时需求时间）
                //超时数量 送达时间-需求时间>0
                sqlcount_lie += ",isnull(sum(case when DATEDIFF(ss,cygoods_fdate,cygoods_fdatetrue)>0 then 1 else 0 end),0) as chaotime";
                //超时数量 送达用时-标准时间*数量>0
                sqlcount_lie += ",isnull(sum(case when CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue) as float) / 60)-cygoods_areacatetime*cygoods_shunxutrue>0 then 1 else 0 end),0) as chaotime2";
                //总金额 数量*金额
                sqlcount_lie += ",isnull(sum(cygoods_price*cygoods_numbetrue),0) as money";

                // Time grouping uses cygoods_adddate with the same DATEPART and style-120 prefix
                // rules as the cygongxu query.
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    z_fields += ",datetime as count_name";
                    sqlcount_lie += ",DATEPART(" + count_group + ",cygoods_adddate) as datetime from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by DATEPART(" + count_group + ",cygoods_adddate)";
                    sqlcount_lie += ") as tmp2";
                    tablename = "count_name";
                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    z_fields += ",datetime as count_name";
                    sqlcount_lie += ",CONVERT(VARCHAR(" + count_group + "), cygoods_adddate, 120) as datetime from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by CONVERT(VARCHAR(" + count_group + "), cygoods_adddate, 120)";
                    sqlcount_lie += ") as tmp2";
                    tablename = "count_name";
                }
                else if (count_group == "cygoods_store")
                {
                    // Store grouping works as in the cygongxu query, keyed on cygoods_store and
                    // named from db_store.
                    z_fields += ",cygoods_store,store_name as count_name";
                    sqlcount_lie += ",cygoods_store from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygoods_store";
                    sqlcount_lie += ") as tmp2 left join db_store with (nolock) on store_id=cygoods_store";
                    // The outer result contains cygoods_store, so that key goes to PageSelectBy.
                    tablename = "cygoods_store";
                }
                else if (count_group == "cygoods_goods")
                {
                    // Groups by the stored goods name text rather than by cygoods_goods, so rows
                    // with equal names merge even if they point to different goods; no lookup join
                    // is needed and the name becomes count_name directly.
                    z_fields += ",cygoods_goodsname as count_name";
                    sqlcount_lie += ",cygoods_goodsname from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygoods_goodsname";
                    sqlcount_lie += ") as tmp2";
                    tablename = "count_name";
                }
                else if (count_group == "goods_cate2")
                {
                    // The category key comes from db_goods through the left join; cygoods rows
                    // without a goods match have a NULL goods_cate2 and form their own group with
                    // a NULL name.
                    z_fields += ",goods_cate2,goodscate_name as count_name";
                    sqlcount_lie += ",goods_cate2 from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by goods_cate2";
                    sqlcount_lie += ") as tmp2 left join db_goodscate with (nolock) on goodscate_id=goods_cate2";
                    // Unlike the store branch, PageSelectBy receives count_name even though
                    // goods_cate2 is also in the outer result.
                    tablename = "count_name";
                }
                else if (count_group == "goods_cate1")
                {
                    // Same as the goods_cate2 branch but grouped on goods_cate1; both levels take
                    // their names from the one db_goodscate table.
                    z_fields += ",goods_cate1,goodscate_name as count_name";
                    sqlcount_lie += ",goods_cate1 from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by goods_cate1";
                    sqlcount_lie += ") as tmp2 left join db_goodscate with (nolock) on goodscate_id=goods_cate1";
                    tablename = "count_name";
                }
                
                #endregion
                string keyword_search = "";

                // Totals cover the count, overtime and money columns; avgtime is again left out.
                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic.Add("numbe", "numbe");
                dic.Add("numbe2", "numbe2");
                dic.Add("numbehaston", "numbehaston");
                dic.Add("numbeback", "numbeback");
                dic.Add("numbetrue0", "numbetrue0");
                dic.Add("numbetrue1", "numbetrue1");
                dic.Add("chaotime", "chaotime");
                dic.Add("chaotime2", "chaotime2");
                dic.Add("money", "money");


                PageHelp h = new PageHelp(datas_index);
                h.Pagetype = pagetype;
                h.PageIndex = page;
                h.PageSize = limit;
                h.PageSelectBy("", sqlcount_lie, z_fields, orderStr, dic, tablename, keyword_search, whtmp.para.ToArray());

                pagemodel.code = 0;
                pagemodel.msg = "";
                pagemodel.page = h.PageIndex;
                pagemodel.count = h.RecordCount;
                pagemodel.list = h.rows;
                pagemodel.data = h.SumInfo; //统计汇总

                return pagemodel;

            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                pagemodel.code = -1;
                pagemodel.msg = ex.ToString();
                return pagemodel;
            }
        }

        /// <summary>
        /// 货物 统计 列表-汇总
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel CygoodsSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            
            // Mirrors CygongxuSelect for the cygoods query: optional session check, unpaged
            // execution and a fixed error message.
            ReturnModel checkmodel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase blls = new BLLBase(datas_index);
                checkmodel = blls.CheckUserAuthorization(sessionid);
                Dictionary<string, object> pars = blls.loginInfo;
                if (checkmodel.code != 0)
                {
                    return checkmodel;
                }
            }

            try
            {
                string count_group = whereObj["count_group"].ToString();
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";

                // It uses the same where-builder as CygoodsPage, so both return matching groups.
                WhereModel whtmp = KdsBLL.CygoodsWhere(whereObj);
                string z_fields = "";

                #region sql
                // This duplicates the CygoodsPage SQL; the two have to be kept in step for the
                // list and page figures to agree.
                string sqlcount_lie = "(select ";
                if (topnum != "")
                {
                    sqlcount_lie += "top " + int.Parse(topnum) + " ";
                }
                z_fields = "numbe,numbe2,numbehaston,numbeback,numbetrue0,numbetrue1,avgtime,chaotime,chaotime2,money";
                sqlcount_lie += "count(*) as numbe";
                sqlcount_lie += ",isnull(sum(cygoods_numbetrue),0) as numbe2";
                sqlcount_lie += ",isnull(sum(cygoods_haston_numbe),0) as numbehaston";
                sqlcount_lie += ",isnull(sum(case when cygoods_numbetrue=0 then 1 else 0 end),0) as numbeback";
                sqlcount_lie += ",isnull(sum(case when cygoods_numbetrue>0 and cygoods_statu=0 then 1 else 0 end),0) as numbetrue0";
                sqlcount_lie += ",isnull(sum(case when cygoods_numbetrue>0 and cygoods_statu=1 then 1 else 0 end),0) as numbetrue1";
                //平均用时  job上 普通任务完成
                sqlcount_lie += ",isnull(avg(case when cygoods_numbetrue>0 and cygoods_statu=1 and DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue) as float) / 60) end),0) as avgtime"; //分钟
                //创建时间，超时要求，任务完成时间，超时要求。超时任务完成（按即时需求时间）
                //超时数量 送达时间-需求时间>0
                sqlcount_lie += ",isnull(sum(case when DATEDIFF(ss,cygoods_fdate,cygoods_fdatetrue)>0 then 1 else 0 end),0) as chaotime";
                //超时数量 送达用时-标准时间*数量>0
                sqlcount_lie += ",isnull(sum(case when CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue) as float) / 60)-cygoods_areacatetime*cygoods_shunxutrue>0 then 1 else 0 end),0) as chaotime2";
                //总金额 数量*金额
                sqlcount_lie += ",isnull(sum(cygoods_price*cygoods_numbetrue),0) as money";
                
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    z_fields += ",datetime as count_name";
                    sqlcount_lie += ",DATEPART(" + count_group + ",cygoods_adddate) as datetime from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by DATEPART(" + count_group + ",cygoods_adddate)";
                    sqlcount_lie += ") as tmp2";
                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    z_fields += ",datetime as count_name";
                    sqlcount_lie += ",CONVERT(VARCHAR(" + count_group + "), cygoods_adddate, 120) as datetime from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by CONVERT(VARCHAR(" + count_group + "), cygoods_adddate, 120)";
                    sqlcount_lie += ") as tmp2";
                }
                else if (count_group == "cygoods_store")
                {
                    z_fields += ",cygoods_store,store_name as count_name";
                    sqlcount_lie += ",cygoods_store from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygoods_store";
                    sqlcount_lie += ") as tmp2 left join db_store with (nolock) on store_id=cygoods_store";
                }
                else if (count_group == "cygoods_goods")
                {
                    z_fields += ",cygoods_goodsname as count_name";
                    sqlcount_lie += ",cygoods_goodsname from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by cygoods_goodsname";
                    sqlcount_lie += ") as tmp2";
                }
                else if (count_group == "goods_cate2")
                {
                    z_fields += ",goods_cate2,goodscate_name as count_name";
                    sqlcount_lie += ",goods_cate2 from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by goods_cate2";
                    sqlcount_lie += ") as tmp2 left join db_goodscate with (nolock) on goodscate_id=goods_cate2";
                }
                else if (count_group == "goods_cate1")
                {
                    z_fields += ",goods_cate1,goodscate_name as count_name";
                    sqlcount_lie += ",goods_cate1 from db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods " + whtmp.where + " group by goods_cate1";
                    sqlcount_lie += ") as tmp2 left join db_goodscate with (nolock) on goodscate_id=goods_cate1";
                }
               
                #endregion

                // Runs the full grouped query without paging or totals and returns all rows in
                // list.
                checkmodel.list = DALHelp.SelectBy(datas_index, "", sqlcount_lie, z_fields, orderStr, whtmp.para.ToArray());
                checkmodel.code = 0;
                checkmodel.msg = "";
                return checkmodel;

            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                checkmodel.code = -1;
                // Only a fixed message is returned, while the exception text is logged.
                checkmodel.msg = "系统错误";
                return checkmodel;
            }

        }


        /// <summary>
        /// 施工 的数量
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <param name="pagetype"></param>
        /// <returns></returns>
        public static PageModel CyorderPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid, int pagetype = 2)
        {
            PageModel pagemodel = new PageModel();

            ReturnModel checkmodel = new ReturnModel();
            // An empty sessionid again skips the authorization check.
            if (sessionid != "")
            {
                BLLBase blls = new BLLBase(datas_index);
                checkmodel = blls.CheckUserAuthorization(sessionid);
                Dictionary<string, object> pars = blls.loginInfo;
                if (checkmodel.code != 0)
                {
                    pagemodel.code = checkmodel.code;
                    pagemodel.msg = checkmodel.msg;
                    return pagemodel;
                }
            }

            try
            {
             
                // Groupings handled here are the time keys, cyorder_person and cyorder_areaname.
                string count_group = whereObj["count_group"].ToString();
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";

                // Filters are built for db_cyorder, the only table this query reads; nothing is
                // joined before the where text.
                WhereModel whtmp = KdsBLL.CyorderWhere(whereObj);
                string tablename = "cyorder_id";
                string z_fields = "";
                

                #region sql
                // The inner select reads db_cyorder alone and is closed as tmp2 by the branch
                // below.
                string sqlcount_lie = "(select ";
                if (topnum != "")
                {
                    sqlcount_lie += "top " + int.Parse(topnum) + " ";
                }
                // There are three metrics; numbe counts rows with a non-NULL cyorder_id.
                z_fields = "numbe,avgtime,chaotime";
                // The following avgtime averages, over every status-1 row with both dates set, the
                // rounded-up minutes from cyorder_servewaydate to cyorder_fdatetrue, whichever
                // order the two dates are in. chaotime rounds the lateness against cyorder_fdate
                // up to minutes before testing for a value above 0, which matches a test on
                // seconds: 1 s late is 0.017, ceiling 1, counted; 59 s early is -0.98, ceiling 0,
                // not counted.
                sqlcount_lie += "count(cyorder_id) as numbe";
                //性能 完成工序的时效性
                sqlcount_lie += ",isnull(avg(case when cyorder_statu=1 then CEILING(CAST(DATEDIFF(ss,cyorder_servewaydate,cyorder_fdatetrue) as float) / 60) " + //job 完成时间
                                       "end),0) as avgtime";

               
                //超时任务 完成时间-需求时间
                sqlcount_lie += ",isnull(sum(case when CEILING(CAST(DATEDIFF(ss,cyorder_fdate,cyorder_fdatetrue) as float) / 60)>0 then 1 else 0 end),0) as chaotime";


               

                // The DATEPART keys group on cyorder_adddate; as in the other queries, dd and MM
                // merge equal day or month numbers from different months or years.
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    z_fields += ",datetime as count_name";
                    sqlcount_lie += ",DATEPART(" + count_group + ",cyorder_adddate) as datetime from db_cyorder " + whtmp.where + " group by DATEPART(" + count_group + ",cyorder_adddate)";
                    sqlcount_lie += ") as tmp2";
                    tablename = "count_name";
                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    z_fields += ",datetime as count_name";
                    // These are text prefixes of the style-120 date, as in the cygongxu query: 13,
                    // 10, 7 or 4 characters give hour, day, month or year groups.
                    sqlcount_lie += ",CONVERT(VARCHAR(" + count_group + "), cyorder_adddate, 120) as datetime from db_cyorder with (nolock) " + whtmp.where + " group by CONVERT(VARCHAR(" + count_group + "), cyorder_adddate, 120)";
                    sqlcount_lie += ") as tmp2";
                    tablename = "count_name";
                }
                else if (count_group == "cyorder_person") //这个应该是送达人
                {
                    // Per-person totals are grouped on cyorder_person inside tmp2, with
                    // person_name joined afterwards; a key with no db_person row keeps its totals
                    // and gets a NULL name.
                    z_fields += ",cyorder_person,person_name as count_name";
                    sqlcount_lie += ",cyorder_person from db_cyorder with (nolock) " + whtmp.where + " group by cyorder_person";
                    sqlcount_lie += ") as tmp2 left join db_person with (nolock) on person_id=cyorder_person";
                    tablename = "cyorder_person";
                }
                else if (count_group == "cyorder_areaname")
                {
                    // Groups on the area name text stored on the order itself, so it becomes
                    // count_name without a lookup join.
                    z_fields += ",cyorder_areaname as count_name";
                    sqlcount_lie += ",cyorder_areaname from db_cyorder with (nolock) " + whtmp.where + " group by cyorder_areaname";
                    sqlcount_lie += ") as tmp2";
                    tablename = "count_name";
                }

                #endregion


                string keyword_search = "";

                // Only numbe and chaotime are totalled; avgtime is excluded as in the other paged
                // queries.
                Dictionary<string, string> dic = new Dictionary<string, string>();
                dic.Add("numbe", "numbe");
                dic.Add("chaotime", "chaotime");
               

                PageHelp h = new PageHelp(datas_index);
                h.Pagetype = pagetype;
                h.PageIndex = page;
                h.PageSize = limit;
                // This is the same paging call as in the other page methods, with this query's
                // derived table and parameters.
                h.PageSelectBy("", sqlcount_lie, z_fields, orderStr, dic, tablename, keyword_search, whtmp.para.ToArray());

                pagemodel.code = 0;
                pagemodel.msg = "";
                pagemodel.page = h.PageIndex;
                pagemodel.count = h.RecordCount;
                pagemodel.list = h.rows;
                pagemodel.data = h.SumInfo; //统计汇总

                return pagemodel;

            }
            catch (Exception ex)
            {
                // As in the other page methods, the exception text goes both to the log and to
                // msg.
                Log.WriteSysLog(ex.ToString());
                pagemodel.code = -1;
                pagemodel.msg = ex.ToString();
                return pagemodel;
            }
        }
    }
}
