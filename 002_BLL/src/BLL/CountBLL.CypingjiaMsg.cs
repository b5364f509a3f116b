/*
 * Builds grouped statistics queries as SQL text for three sources and runs them through the data
 * layer: orders in db_cyorder, per-step ratings in db_cygongxu and feedback messages in db_msg.
 * Each method may first check the session. It then reads count_group and topnum from whereObj and
 * gets a where clause and its parameters from KdsBLL.CyorderWhere, KdsBLL.CygongxuWhere or
 * LoginBLL.MsgWhere. It wraps an aggregate SELECT into a derived table aliased tmp2. The Select
 * methods pass that table to DALHelp.SelectBy and return the rows in a ReturnModel, while the Page
 * methods pass it to PageHelp.PageSelectBy with page settings, a group column and a column map and
 * return a PageModel.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using CyriFen;

namespace BLL
{
    public partial class CountBLL
    {

        /// <summary>
        /// 订单统计查询
        /// </summary>
        public static ReturnModel CyorderSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns one row per group of orders with the order count, the average service
            // minutes and the count of late orders. Code 0 means success, and -1 with a generic
            // message means something in the try block threw, including a missing count_group key.
            ReturnModel returnModel = new ReturnModel();
            // An empty sessionid skips the authorization check entirely; otherwise a non-zero code
            // from CheckUserAuthorization is returned unchanged and no query runs.
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            try
            {
                // count_group is required: indexing a missing key throws KeyNotFoundException,
                // which the catch below turns into code -1. Its value picks both the grouping
                // expression and the label column, and it only reaches the SQL after matching one
                // of the fixed strings tested below.
                string count_group = whereObj["count_group"].ToString();
                // topnum is optional; an absent key leaves it empty and no TOP clause is added.
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";

                // whereModelse.where is appended verbatim after the FROM part of each branch, and
                // whereModelse.para carries the parameters for that text, so both must come from
                // the same call.
                WhereModel whereModelse = KdsBLL.CyorderWhere(whereObj);

                string rows = "";
                // The aggregate SELECT opens a derived table here; each branch below appends its
                // FROM, WHERE and GROUP BY and closes it as tmp2, which is the table handed to
                // DALHelp.
                string tablestr = "(select ";
                if (topnum != "")
                {
                    int topcount;
                    // Only a value that parses as an int becomes TOP n, limiting the inner query
                    // to n grouped rows; text such as abc is dropped without reaching the SQL.
                    if (int.TryParse(topnum, out topcount))
                    {
                        tablestr += "top " + topcount + " ";
                    }
                }
                // rows is the outer column list and must name only aliases produced inside tmp2 or
                // columns of a table joined after it; count_name is the label every branch
                // exposes.
                rows = "numbe,avgtime,chaotime";
                tablestr += "count(cyorder_id) as numbe";
                // Average minutes from cyorder_servewaydate to cyorder_fdatetrue, over orders with
                // cyorder_statu=1 only; other rows yield NULL, which AVG skips. Seconds are
                // rounded up to whole minutes, so 61 s gives CEILING(61/60.0)=2. With no
                // qualifying rows AVG is NULL and ISNULL turns it into 0.
                tablestr += ",isnull(avg(case when cyorder_statu=1 then CEILING(CAST(DATEDIFF(ss,cyorder_servewaydate,cyorder_fdatetrue) as float) / 60) end),0) as avgtime";
                // Counts orders whose cyorder_fdatetrue is later than cyorder_fdate: 30 s late
                // gives CEILING(0.5)=1 and is counted, while exactly on time gives 0 and 30 s
                // early gives CEILING(-0.5)=0, so neither is counted. A NULL date makes the CASE
                // fall to 0.
                tablestr += ",isnull(sum(case when CEILING(CAST(DATEDIFF(ss,cyorder_fdate,cyorder_fdatetrue) as float) / 60)>0 then 1 else 0 end),0) as chaotime";
                // hh, dd and MM are DATEPART units, so buckets repeat across periods: hh groups by
                // hour of day, putting nine o'clock on every day into one row, dd by day of month
                // and MM by month of year.
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    rows += ",datetime as count_name";
                    tablestr += ",DATEPART(" + count_group + ",cyorder_adddate) as datetime from db_cyorder " + whereModelse.where + " group by DATEPART(" + count_group + ",cyorder_adddate)";
                    tablestr += ") as tmp2";
                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    rows += ",datetime as count_name";
                    tablestr += ",CONVERT(VARCHAR(" + count_group + "), cyorder_adddate, 120) as datetime from db_cyorder with (nolock) " + whereModelse.where + " group by CONVERT(VARCHAR(" + count_group + "), cyorder_adddate, 120)";
                    tablestr += ") as tmp2";
                }
                else if (count_group == "cyorder_person")
                {
                    // Groups by the person id, then the left join after tmp2 attaches person_name
                    // as the label; an id with no db_person row keeps its counts but gets a NULL
                    // count_name.
                    rows += ",cyorder_person,person_name as count_name";
                    tablestr += ",cyorder_person from db_cyorder with (nolock) " + whereModelse.where + " group by cyorder_person";
                    tablestr += ") as tmp2 left join db_person with (nolock) on person_id=cyorder_person";
                }
                else if (count_group == "cyorder_areaname")
                {
                    // The area name itself is both the group key and the label, so no join is
                    // added after tmp2.
                    rows += ",cyorder_areaname as count_name";
                    tablestr += ",cyorder_areaname from db_cyorder with (nolock) " + whereModelse.where + " group by cyorder_areaname";
                    tablestr += ") as tmp2";
                }

                // orderStr and the where parameters are passed to DALHelp as given, and the list
                // it returns is stored in returnModel.list as is.
                returnModel.list = DALHelp.SelectBy(datas_index, "", tablestr, rows, orderStr, whereModelse.para.ToArray());

                // Code 0 with an empty msg is the success result callers check for.
                returnModel.code = 0;
                returnModel.msg = "";
                return returnModel;
            }
            catch (Exception ex)
            {
                // The full exception is written to the system log, while the caller only gets code
                // -1 and the generic message.
                Log.WriteSysLog(ex.ToString());
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }


        /// <summary>
        /// 工序评价统计列表
        /// </summary>
        public static PageModel CypingjiaPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid, int pagetype = 2)
        {

            // Paged form of the step-rating statistics: the same aggregates and groupings as
            // CypingjiaSelect, run through PageHelp so the caller gets one page of groups,
            // RecordCount and SumInfo. pagetype defaults to 2 and is copied into
            // PageHelp.Pagetype.
            PageModel pageModel = new PageModel();
            ReturnModel returnModel = new ReturnModel();
            // On an authorization failure the code and msg from the ReturnModel are copied into
            // the PageModel, since this method returns a PageModel.
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (returnModel.code != 0)
                {
                    pageModel.code = returnModel.code;
                    pageModel.msg = returnModel.msg;
                    return pageModel;
                }
            }

            try
            {

                string count_group = whereObj["count_group"].ToString();
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";

                // Every branch joins db_cygoods and db_gongxu before this where text is appended,
                // so its conditions can use columns from either joined table.
                WhereModel whereModelse = KdsBLL.CygongxuWhere(whereObj);

                // groupstr is the column name handed to PageSelectBy along with the table; it
                // starts as cygongxu_id and each branch replaces it with the column that
                // identifies one output row.
                string groupstr = "cygongxu_id";
                string rows = "";
                string tablestr = "(select ";
                if (topnum != "")
                {
                    int topcount;
                    if (int.TryParse(topnum, out topcount))
                    {
                        tablestr += "top " + topcount + " ";
                    }
                }
                rows = "numbe,points,numbe5,numbe4,numbe3,numbe2";
                // count(*) counts every rating row in the group, including rows whose
                // cygongxu_pingjia is NULL or outside 2 to 5.
                tablestr += "count(*) as numbe";
                // points sums the rating values and numbe5 to numbe2 count each score: ratings 5,
                // 5 and 3 give numbe 3, points 13, numbe5 2, numbe3 1 and numbe4 = numbe2 = 0. A
                // rating of 1 adds to numbe and points but to no per-score column.
                tablestr += ",isnull(sum(cygongxu_pingjia),0) as points";
                tablestr += ",isnull(sum(case when cygongxu_pingjia=5 then 1 else 0 end),0) as numbe5";
                tablestr += ",isnull(sum(case when cygongxu_pingjia=4 then 1 else 0 end),0) as numbe4";
                tablestr += ",isnull(sum(case when cygongxu_pingjia=3 then 1 else 0 end),0) as numbe3";
                tablestr += ",isnull(sum(case when cygongxu_pingjia=2 then 1 else 0 end),0) as numbe2";
                // Time buckets follow the same DATEPART and style-120 truncation rules as the
                // order statistics, applied to cygongxu_adddate; for both time groupings the label
                // alias count_name becomes the group column.
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    rows += ",datetime as count_name";
                    tablestr += ",DATEPART(" + count_group + ",cygongxu_adddate) as datetime from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by DATEPART(" + count_group + ",cygongxu_adddate)";
                    tablestr += ") as tmp2";

                    groupstr = "count_name";
                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    rows += ",datetime as count_name";
                    tablestr += ",CONVERT(VARCHAR(" + count_group + "), cygongxu_adddate, 120) as datetime from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by CONVERT(VARCHAR(" + count_group + "), cygongxu_adddate, 120)";
                    tablestr += ") as tmp2";

                    groupstr = "count_name";
                }
                else if (count_group == "cygongxu_store")
                {
                    // Grouping by store keeps the raw store id in rows next to the store_name
                    // label from db_store, so each output row keeps its key even when the name is
                    // NULL.
                    rows += ",cygongxu_store,store_name as count_name";
                    tablestr += ",cygongxu_store from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by cygongxu_store";
                    tablestr += ") as tmp2 left join db_store with (nolock) on store_id=cygongxu_store";

                    groupstr = "cygongxu_store";
                }
                else if (count_group == "cygongxu_person")
                {
                    rows += ",cygongxu_person,person_name as count_name";
                    // Only the person grouping also joins db_goods through cygoods_goods before
                    // the where text; the label comes from db_person after tmp2.
                    tablestr += ",cygongxu_person from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by cygongxu_person";
                    tablestr += ") as tmp2 left join db_person with (nolock) on person_id=cygongxu_person";

                    groupstr = "cygongxu_person";
                }
                else if (count_group == "cygongxu_login")
                {
                    // Same shape as the store grouping, with login_name from db_login as the
                    // label.
                    rows += ",cygongxu_login,login_name as count_name";
                    tablestr += ",cygongxu_login from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by cygongxu_login";
                    tablestr += ") as tmp2 left join db_login with (nolock) on login_id=cygongxu_login";

                    groupstr = "cygongxu_login";
                }
                else if (count_group == "cygongxu_gongxu")
                {
                    rows += ",cygongxu_gongxu,gongxu_name as count_name";
                    tablestr += ",cygongxu_gongxu from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by cygongxu_gongxu";
                    // db_gongxu is joined twice: once inside tmp2 for the where text and again
                    // outside it to fetch gongxu_name; the inner join is out of scope at the outer
                    // level, so the two do not clash.
                    tablestr += ") as tmp2 left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu";

                    groupstr = "cygongxu_gongxu";
                }

                string tableinnerStr = "";
                // sumstr pairs each of the six numeric aliases with itself for PageSelectBy;
                // Dictionary.Add throws on a repeated key, so each alias may appear once.
                Dictionary<string, string> sumstr = new Dictionary<string, string>();
                sumstr.Add("numbe", "numbe");
                sumstr.Add("points", "points");
                sumstr.Add("numbe5", "numbe5");
                sumstr.Add("numbe4", "numbe4");
                sumstr.Add("numbe3", "numbe3");
                sumstr.Add("numbe2", "numbe2");

                PageHelp ph = new PageHelp(datas_index);
                ph.Pagetype = pagetype;
                ph.PageIndex = page;
                ph.PageSize = limit;
                // Page values are set before PageSelectBy runs; afterwards PageIndex, RecordCount,
                // rows and SumInfo are read back from the same PageHelp instance into the
                // PageModel.
                ph.PageSelectBy("", tablestr, rows, orderStr, sumstr, groupstr, tableinnerStr, whereModelse.para.ToArray());

                pageModel.code = 0;
                pageModel.msg = "";
                pageModel.page = ph.PageIndex;
                pageModel.count = ph.RecordCount;
                pageModel.list = ph.rows;
                pageModel.data = ph.SumInfo;
                return pageModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                pageModel.code = -1;
                pageModel.msg = ex.ToString();
                return pageModel;
            }
        }


        /// <summary>
        /// 工序评价统计
        /// </summary>
        public static ReturnModel CypingjiaSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns every group of step ratings in one list, using the same aggregates, where
            // builder and count_group values as CypingjiaPage but through DALHelp.SelectBy with no
            // paging, group column or sum map.
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            try
            {
                string count_group = whereObj["count_group"].ToString();
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";

                WhereModel whereModelse = KdsBLL.CygongxuWhere(whereObj);

                string rows = "";
                string tablestr = "(select ";
                if (topnum != "")
                {
                    int topcount;
                    if (int.TryParse(topnum, out topcount))
                    {
                        tablestr += "top " + topcount + " ";
                    }
                }
                rows = "numbe,points,numbe5,numbe4,numbe3,numbe2";
                tablestr += "count(*) as numbe";
                tablestr += ",isnull(sum(cygongxu_pingjia),0) as points";
                tablestr += ",isnull(sum(case when cygongxu_pingjia=5 then 1 else 0 end),0) as numbe5";
                tablestr += ",isnull(sum(case when cygongxu_pingjia=4 then 1 else 0 end),0) as numbe4";
                tablestr += ",isnull(sum(case when cygongxu_pingjia=3 then 1 else 0 end),0) as numbe3";
                tablestr += ",isnull(sum(case when cygongxu_pingjia=2 then 1 else 0 end),0) as numbe2";
                // The branches match those of CypingjiaPage one for one; a change to a grouping
                // has to be made in both methods for the paged and unpaged results to agree.
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    rows += ",datetime as count_name";
                    tablestr += ",DATEPART(" + count_group + ",cygongxu_adddate) as datetime from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by DATEPART(" + count_group + ",cygongxu_adddate)";
                    tablestr += ") as tmp2";
                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    rows += ",datetime as count_name";
                    tablestr += ",CONVERT(VARCHAR(" + count_group + "), cygongxu_adddate, 120) as datetime from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by CONVERT(VARCHAR(" + count_group + "), cygongxu_adddate, 120)";
                    tablestr += ") as tmp2";
                }
                else if (count_group == "cygongxu_store")
                {
                    rows += ",cygongxu_store,store_name as count_name";
                    tablestr += ",cygongxu_store from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by cygongxu_store";
                    tablestr += ") as tmp2 left join db_store with (nolock) on store_id=cygongxu_store";
                }
                else if (count_group == "cygongxu_person")
                {
                    rows += ",cygongxu_person,person_name as count_name";
                    tablestr += ",cygongxu_person from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by cygongxu_person";
                    tablestr += ") as tmp2 left join db_person with (nolock) on person_id=cygongxu_person";
                }
                else if (count_group == "cygongxu_login")
                {
                    rows += ",cygongxu_login,login_name as count_name";
                    tablestr += ",cygongxu_login from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by cygongxu_login";
                    tablestr += ") as tmp2 left join db_login with (nolock) on login_id=cygongxu_login";
                }
                else if (count_group == "cygongxu_gongxu")
                {
                    rows += ",cygongxu_gongxu,gongxu_name as count_name";
                    tablestr += ",cygongxu_gongxu from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu " + whereModelse.where + " group by cygongxu_gongxu";
                    tablestr += ") as tmp2 left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu";
                }

                // All matching groups come back in returnModel.list; topnum is the only limit on
                // their number.
                returnModel.list = DALHelp.SelectBy(datas_index, "", tablestr, rows, orderStr, whereModelse.para.ToArray());

                returnModel.code = 0;
                returnModel.msg = "";
                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }

        /// <summary>
        /// 系统反馈统计
        /// </summary>
        public static PageModel MsgCountPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {

            // Pages feedback-message counts per group. Exceptions here, including from a missing
            // count_group key or from PageSelectBy, reach the caller directly instead of becoming
            // a code -1 result.
            PageModel pageModel = new PageModel();
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (returnModel.code != 0)
                {
                    pageModel.code = returnModel.code;
                    pageModel.msg = returnModel.msg;
                    return pageModel;
                }
            }
            Dictionary<string, string> sumstr = new Dictionary<string, string>();

            string selfpageid = "";
            if (whereObj.ContainsKey("selfpageid"))
            {
                selfpageid = whereObj["selfpageid"].ToString();
            }
            // count_group must be present in whereObj; indexing a missing key throws
            // KeyNotFoundException.
            string count_group = whereObj["count_group"].ToString();
            string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
            WhereModel whereModelse = new WhereModel();
            string rows = "";
            string tablestr = "";
            // groupstr starts as msg_id and is replaced by whichever branch below matches.
            string groupstr = "msg_id";

            // LoginBLL.MsgWhere supplies the where text and its parameters, and db_msg is the only
            // table inside tmp2 that they are applied to.
            whereModelse = LoginBLL.MsgWhere(whereObj);
            rows = "msgnumber";
            tablestr = "(select ";
            if (topnum != "")
            {
                int topcount;
                if (int.TryParse(topnum, out topcount))
                {
                    tablestr += "top " + topcount + " ";
                }
            }
            // msgnumber counts every message in the group; the columns below split it by msg_type,
            // and messages of any other type count only here.
            tablestr += "count(msg_id) as msgnumber";
            rows += ",msgnumber2,msgnumber2_1,msgnumber2_2,msgnumber4,msgnumber4_1,msgnumber4_2,msgnumber5,msgnumber5_1,msgnumber5_2,msgnumber1,msgnumber1_1,msgnumber6,msgnumber6_1";
            // Types 2, 4 and 5 each get three counts: all messages of the type, those with
            // msg_statu=1 (suffix _1) and those with msg_islook=1 (suffix _2). A type-2 group with
            // three messages, one of status 1 and two looked at, gives msgnumber2 3, msgnumber2_1
            // 1 and msgnumber2_2 2.
            tablestr += ",isnull(sum(case when msg_type=2 then 1 else 0 end),0) as msgnumber2";
            tablestr += ",isnull(sum(case when msg_type=2 and msg_statu=1 then 1 else 0 end),0) as msgnumber2_1";
            tablestr += ",isnull(sum(case when msg_type=2 and msg_islook=1 then 1 else 0 end),0) as msgnumber2_2";
            tablestr += ",isnull(sum(case when msg_type=4 then 1 else 0 end),0) as msgnumber4";
            tablestr += ",isnull(sum(case when msg_type=4 and msg_statu=1 then 1 else 0 end),0) as msgnumber4_1";
            tablestr += ",isnull(sum(case when msg_type=4 and msg_islook=1 then 1 else 0 end),0) as msgnumber4_2";
            tablestr += ",isnull(sum(case when msg_type=5 then 1 else 0 end),0) as msgnumber5";
            tablestr += ",isnull(sum(case when msg_type=5 and msg_statu=1 then 1 else 0 end),0) as msgnumber5_1";
            tablestr += ",isnull(sum(case when msg_type=5 and msg_islook=1 then 1 else 0 end),0) as msgnumber5_2";
            // Types 1 and 6 have no status count: their _1 suffix counts msg_islook=1, so
            // msgnumber1_1 corresponds to msgnumber2_2, not to msgnumber2_1.
            tablestr += ",isnull(sum(case when msg_type=1 then 1 else 0 end),0) as msgnumber1";
            tablestr += ",isnull(sum(case when msg_type=1 and msg_islook=1 then 1 else 0 end),0) as msgnumber1_1";
            tablestr += ",isnull(sum(case when msg_type=6 then 1 else 0 end),0) as msgnumber6";
            tablestr += ",isnull(sum(case when msg_type=6 and msg_islook=1 then 1 else 0 end),0) as msgnumber6_1";

            // Date buckets follow the same DATEPART and style-120 truncation rules as the other
            // statistics, applied to msg_adddate.
            if (count_group == "hh" || count_group == "dd" || count_group == "MM")
            {
                rows += ",datetime as count_name";
                tablestr += ",DATEPART(" + count_group + ",msg_adddate) as datetime from db_msg with (nolock) " + whereModelse.where + " group by DATEPART(" + count_group + ",msg_adddate)";
                tablestr += ") as tmp2";

                groupstr = "count_name";
            }
            else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
            {
                rows += ",datetime as count_name";
                tablestr += ",CONVERT(VARCHAR(" + count_group + "), msg_adddate, 120) as datetime from db_msg with (nolock) " + whereModelse.where + " group by CONVERT(VARCHAR(" + count_group + "), msg_adddate, 120)";
                tablestr += ") as tmp2";

                groupstr = "count_name";
            }
            else if (count_group == "msg_store")
            {
                // Store and login groupings keep the id column and attach store_name or login_name
                // through a left join outside tmp2, so an id with no matching row gets a NULL
                // label.
                rows += ",msg_store,store_name as count_name";
                tablestr += ",msg_store from db_msg with (nolock) " + whereModelse.where + " group by msg_store";
                tablestr += ") as tmp2 left join db_store with (nolock) on store_id=msg_store";

                groupstr = "msg_store";
            }
            else if (count_group == "msg_login")
            {
                rows += ",msg_login,login_name as count_name";
                tablestr += ",msg_login from db_msg with (nolock) " + whereModelse.where + " group by msg_login";
                tablestr += ") as tmp2 left join db_login with (nolock) on login_id=msg_login";

                groupstr = "msg_login";
            }

            // sumstr lists msgnumber and all thirteen split counts, each mapped to its own alias.
            sumstr.Add("msgnumber", "msgnumber");
            sumstr.Add("msgnumber2", "msgnumber2");
            sumstr.Add("msgnumber2_1", "msgnumber2_1");
            sumstr.Add("msgnumber2_2", "msgnumber2_2");
            sumstr.Add("msgnumber4", "msgnumber4");
            sumstr.Add("msgnumber4_1", "msgnumber4_1");
            sumstr.Add("msgnumber4_2", "msgnumber4_2");
            sumstr.Add("msgnumber5", "msgnumber5");
            sumstr.Add("msgnumber5_1", "msgnumber5_1");
            sumstr.Add("msgnumber5_2", "msgnumber5_2");
            sumstr.Add("msgnumber1", "msgnumber1");
            sumstr.Add("msgnumber1_1", "msgnumber1_1");
            sumstr.Add("msgnumber6", "msgnumber6");
            sumstr.Add("msgnumber6_1", "msgnumber6_1");

            string tableinnerStr = "";
            // Pagetype is not set here, so PageHelp keeps whatever value its constructor gives,
            // unlike CypingjiaPage, which sets it from pagetype.
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy("", tablestr, rows, orderStr, sumstr, groupstr, tableinnerStr, whereModelse.para.ToArray());

            pageModel.code = 0;
            pageModel.msg = "";
            pageModel.page = ph.PageIndex;
            pageModel.count = ph.RecordCount;
            pageModel.list = ph.rows;
            pageModel.data = ph.SumInfo;
            return pageModel;
        }

        /// <summary>
        /// 系统反馈统计
        /// </summary>
        public static ReturnModel MsgCountSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Unpaged form of MsgCountPage with identical counts and groupings, returning every
            // group in returnModel.list. It has no try block, so exceptions reach the caller.
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            string selfpageid = "";
            if (whereObj.ContainsKey("selfpageid"))
            {
                selfpageid = whereObj["selfpageid"].ToString();
            }
            string count_group = whereObj["count_group"].ToString();
            string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
            WhereModel whereModelse = new WhereModel();
            string rows = "";
            string tablestr = "";

            whereModelse = LoginBLL.MsgWhere(whereObj);
            rows = "msgnumber";
            tablestr = "(select ";
            if (topnum != "")
            {
                int topcount;
                if (int.TryParse(topnum, out topcount))
                {
                    tablestr += "top " + topcount + " ";
                }
            }
            tablestr += "count(msg_id) as msgnumber";
            rows += ",msgnumber2,msgnumber2_1,msgnumber2_2,msgnumber4,msgnumber4_1,msgnumber4_2,msgnumber5,msgnumber5_1,msgnumber5_2,msgnumber1,msgnumber1_1,msgnumber6,msgnumber6_1";
            tablestr += ",isnull(sum(case when msg_type=2 then 1 else 0 end),0) as msgnumber2";
            tablestr += ",isnull(sum(case when msg_type=2 and msg_statu=1 then 1 else 0 end),0) as msgnumber2_1";
            tablestr += ",isnull(sum(case when msg_type=2 and msg_islook=1 then 1 else 0 end),0) as msgnumber2_2";
            tablestr += ",isnull(sum(case when msg_type=4 then 1 else 0 end),0) as msgnumber4";
            tablestr += ",isnull(sum(case when msg_type=4 and msg_statu=1 then 1 else 0 end),0) as msgnumber4_1";
            tablestr += ",isnull(sum(case when msg_type=4 and msg_islook=1 then 1 else 0 end),0) as msgnumber4_2";
            tablestr += ",isnull(sum(case when msg_type=5 then 1 else 0 end),0) as msgnumber5";
            tablestr += ",isnull(sum(case when msg_type=5 and msg_statu=1 then 1 else 0 end),0) as msgnumber5_1";
            tablestr += ",isnull(sum(case when msg_type=5 and msg_islook=1 then 1 else 0 end),0) as msgnumber5_2";
            tablestr += ",isnull(sum(case when msg_type=1 then 1 else 0 end),0) as msgnumber1";
            tablestr += ",isnull(sum(case when msg_type=1 and msg_islook=1 then 1 else 0 end),0) as msgnumber1_1";
            tablestr += ",isnull(sum(case when msg_type=6 then 1 else 0 end),0) as msgnumber6";
            tablestr += ",isnull(sum(case when msg_type=6 and msg_islook=1 then 1 else 0 end),0) as msgnumber6_1";

            if (count_group == "hh" || count_group == "dd" || count_group == "MM")
            {
                rows += ",datetime as count_name";
                tablestr += ",DATEPART(" + count_group + ",msg_adddate) as datetime from db_msg with (nolock) " + whereModelse.where + " group by DATEPART(" + count_group + ",msg_adddate)";
                tablestr += ") as tmp2";
            }
            else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
            {
                rows += ",datetime as count_name";
                tablestr += ",CONVERT(VARCHAR(" + count_group + "), msg_adddate, 120) as datetime from db_msg with (nolock) " + whereModelse.where + " group by CONVERT(VARCHAR(" + count_group + "), msg_adddate, 120)";
                tablestr += ") as tmp2";
            }
            else if (count_group == "msg_store")
            {
                rows += ",msg_store,store_name as count_name";
                tablestr += ",msg_store from db_msg with (nolock) " + whereModelse.where + " group by msg_store";
                tablestr += ") as tmp2 left join db_store with (nolock) on store_id=msg_store";
            }
            else if (count_group == "msg_login")
            {
                rows += ",msg_login,login_name as count_name";
                tablestr += ",msg_login from db_msg with (nolock) " + whereModelse.where + " group by msg_login";
                tablestr += ") as tmp2 left join db_login with (nolock) on login_id=msg_login";
            }

            // No group column or sum map is passed here; the result is the plain row list, limited
            // only by topnum.
            returnModel.list = DALHelp.SelectBy(datas_index, "", tablestr, rows, orderStr, whereModelse.para.ToArray());

            returnModel.code = 0;
            returnModel.msg = "";
            return returnModel;
        }
    }
}
