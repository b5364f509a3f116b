/*
 * Builds and runs the SQL behind the booking-rate and member statistics reports, returning either
 * one page with totals through PageHelp or a flat list through DALHelp.SelectBy. Each report
 * assembles two strings: js_where, a parenthesised derived table that counts rows with conditional
 * sums grouped by a date prefix or a lookup key, and js_fields, the outer select list read from
 * that derived table. The booking reports add one count column and one constant capacity column
 * per active area category of the chosen store, then turn each pair into a percentage after the
 * query returns. The member report chooses its SQL from the selfpageid value and takes its filter
 * text and parameters from MemberCountWhere or YudingBLL.HyddesWhere, passing both on with the
 * SQL.
 */
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BLL
{
    public partial class CountBLL
    {
        /// <summary>
        /// Returns one page of booking counts for a store, grouped by count_group and split by area
        /// category, with a numbe_lv_{id} percentage string added to every row and to the totals.
        /// The numbe_ and numbez_ columns must be registered in valuToKeydir before paging, because
        /// the rate step afterwards reads them back from the rows and from SumInfo under the same
        /// keys.
        /// </summary>
        public static PageModel YudingLvPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel rm = new PageModel();
            ReturnModel rrm = new ReturnModel();
            // An empty session id skips the check. Any other value must pass
            // CheckUserAuthorization, and a non-zero code and its message are copied into the page
            // result, which is returned before any query runs.
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                rrm = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;
                if (rrm.code != 0)
                {
                    rm.code = rrm.code;
                    rm.msg = rrm.msg;
                    return rm;
                }
            }
            // A store is required because both category queries below filter on it. A missing or
            // empty yuding_store returns code -1 with a message asking the user to choose a store.
            if (whereObj.ContainsKey("yuding_store") == false || whereObj["yuding_store"].ToString() == "")
            {
                rm.code = -1;
                rm.msg = "请选择一个门店";
                return rm;
            }
            try
            {
                Dictionary<string, string> valuToKeydir = new Dictionary<string, string>();
                var selfpageid = "";
                if (whereObj.ContainsKey("selfpageid") == true) { selfpageid = whereObj["selfpageid"].ToString(); }
                //统计
                var count_group = whereObj["count_group"].ToString();
                var topnum = (whereObj.ContainsKey("topnum") == true ? whereObj["topnum"].ToString() : "");
                int topnumValue;
                // Only a non-negative integer survives, so "10" becomes "top 10", "007" is
                // normalised to "7", and "-3" or "abc" turn into an empty string so that no top
                // clause is added. Reading count_group just above throws if the key is missing;
                // the catch block turns that into a -1 result.
                topnum = (int.TryParse(topnum, out topnumValue) && topnumValue >= 0) ? topnumValue.ToString() : "";
                // YudingWhere supplies the filter text, which is spliced into the inner query in
                // the date branch, and the parameter list, which is handed to PageSelectBy.
                var yuding_wherelist = YudingWhere(whereObj);
                var primaryKey = "yuding_id";
                var js_fields = "";
                // js_where opens a derived table; the date branch closes it with ") as tmp2" so
                // the paging helper can treat it as a single source.
                string js_where = "(select ";
                if (topnum != "")
                {
                    js_where += "top " + topnum + " ";
                }
                // numbe is the total booking count per group. It counts every row of the left
                // join, so bookings whose area has no category still add to numbe but to no numbe_
                // column.
                js_fields = "numbe";
                js_where += "count(yuding_id) as numbe";
                //查询出所有分类
                List<Dictionary<string, object>> modellist = DALHelp.Selects(datas_index, "select areacate_id,areacate_name from db_areacate with (nolock) where areacate_store=@areacate_store and areacate_isok=1 order by areacate_order desc,areacate_id"
                 , DBHelper.CreateParameter("areacate_store", DbType.Int32, whereObj["yuding_store"]));
                // Only active areas with an empty area_areas2 are counted. Categories come back
                // ordered by areacate_order descending and then by id, and that order fixes the
                // order of the per-category columns.
                List<Dictionary<string, object>> arealist = DALHelp.Selects(datas_index, "select area_id,area_cate,area_iscate from db_area with (nolock) where area_store=@area_store and area_isok=1 and area_areas2='' order by area_order desc,area_id"
                 , DBHelper.CreateParameter("area_store", DbType.Int32, whereObj["yuding_store"]));
                // For each category this adds a constant capacity column numbez_{id} and a counted
                // column numbe_{id} to the outer list, plus the matching conditional sum to the
                // inner query.
                for (int i = 0; i < modellist.Count; i++)
                {
                    // number counts the category's areas. If any area in it has area_iscate "1",
                    // the count is reset to 1 and the scan stops, so that category counts as a
                    // single unit however many areas were counted before.
                    var number = 0;
                    foreach (var model in arealist)
                    {
                        if (model["area_cate"].ToString() == modellist[i]["areacate_id"].ToString())
                        {
                            number++;
                            if (model["area_iscate"].ToString() == "1")
                            {
                                number = 1; break;
                            }
                        }
                    }
                    // The capacity scales with the length of a group: month groups ("7") use 30
                    // times the area count and year groups ("4") use 365 times, while hour and day
                    // groups use the plain count. With 4 areas, a month row gets numbez 120.
                    if (count_group == "7")
                    {
                        number = number * 30;
                    }
                    else if (count_group == "4")
                    {
                        number = number * 365;
                    }
                    // numbez is a literal number in the outer select, so every row shows the same
                    // capacity. For categories 3 (8 areas) and 5 (flagged), day grouping yields
                    // "numbe,8 as numbez_3,numbe_3,1 as numbez_5,numbe_5".
                    js_fields += "," + number.ToString() + " as numbez_" + modellist[i]["areacate_id"].ToString() + ",numbe_" + modellist[i]["areacate_id"].ToString();
                    // Adds 1 per joined row whose area_cate equals this id. isnull makes the
                    // column 0 when the sum is null, which keeps the division guard below working
                    // on numbers.
                    js_where += ",isnull(sum(case when area_cate=" + modellist[i]["areacate_id"].ToString() + " then 1 else 0 end),0) as numbe_" + modellist[i]["areacate_id"].ToString();

                    // Dictionary.Add throws on a duplicate key, so a category id that appeared
                    // twice in modellist would raise here and end in the catch block.
                    valuToKeydir.Add("numbe_" + modellist[i]["areacate_id"].ToString(), "numbe_" + modellist[i]["areacate_id"].ToString());
                    valuToKeydir.Add("numbez_" + modellist[i]["areacate_id"].ToString(), "numbez_" + modellist[i]["areacate_id"].ToString());
                }
                valuToKeydir.Add("numbe", "numbe");
                //日期分组
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    // Style 120 formats yuding_date as yyyy-mm-dd hh:mi:ss, and VARCHAR(n) keeps
                    // the first n characters: 13 keeps up to the hour, 10 the day, 7 the month and
                    // 4 the year. count_group therefore serves both as the group width and as the
                    // text inserted into the SQL.
                    js_fields += ",datetime as count_name";
                    // The left join with db_area supplies area_cate for the per-category sums. The
                    // same CONVERT expression appears in GROUP BY, so every row of tmp2 is one
                    // period.
                    js_where += ",CONVERT(VARCHAR(" + count_group + "), yuding_date, 120) as datetime from db_yuding with (nolock) left join db_area with (nolock) on area_id=yuding_area " + yuding_wherelist.where + " group by CONVERT(VARCHAR(" + count_group + "), yuding_date, 120)";
                    js_where += ") as tmp2";
                    // Date groups are keyed by the period text exposed as count_name instead of
                    // yuding_id.
                    primaryKey = "count_name";
                }
                var orderdir = "";
                var pageHelp = new PageHelp(datas_index);
                pageHelp.PageIndex = page;
                pageHelp.PageSize = limit;
                // PageSelectBy receives an empty first argument, the derived table as source, the
                // outer field list, the caller's order, the registered sum keys, the key column
                // and the filter parameters. Its results are then read from rows, SumInfo,
                // PageIndex and RecordCount.
                pageHelp.PageSelectBy("", js_where, js_fields, orderStr, valuToKeydir, primaryKey, orderdir, yuding_wherelist.para.ToArray());
                // The rate is bookings divided by capacity times 100, formatted with one decimal:
                // 18 bookings against numbez 120 gives "15.0%". If either value is zero the result
                // is an empty string, which also avoids a decimal DivideByZeroException.
                foreach (var model in (List<Dictionary<string, object>>)pageHelp.rows)
                {
                    for (int i = 0; i < modellist.Count; i++)
                    {
                        model["numbe_lv_" + modellist[i]["areacate_id"].ToString()] = (Convert.ToDecimal(model["numbe_" + modellist[i]["areacate_id"].ToString()]) == decimal.Zero || Convert.ToDecimal(model["numbez_" + modellist[i]["areacate_id"].ToString()]) == decimal.Zero) ? "" : (Convert.ToDecimal(model["numbe_" + modellist[i]["areacate_id"].ToString()]) / Convert.ToDecimal(model["numbez_" + modellist[i]["areacate_id"].ToString()]) * 100).ToString("F1") + "%";
                    }
                }
                // The totals row gets its own rate, calculated from the numbe_ and numbez_ values
                // in SumInfo, so it is not an average of the per-row percentages.
                for (int i = 0; i < modellist.Count; i++)
                {
                    ((Dictionary<string, object>)pageHelp.SumInfo)["numbe_lv_" + modellist[i]["areacate_id"].ToString()] = (Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["numbe_" + modellist[i]["areacate_id"].ToString()]) == decimal.Zero || Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["numbez_" + modellist[i]["areacate_id"].ToString()]) == decimal.Zero) ? "" : (Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["numbe_" + modellist[i]["areacate_id"].ToString()]) / Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["numbez_" + modellist[i]["areacate_id"].ToString()]) * 100).ToString("F1") + "%";
                }
                // On success the code is 0, the current page and record count come from PageHelp,
                // list holds the rows with their rate strings, and data holds the totals.
                rm.code = 0;
                rm.msg = "";
                rm.page = pageHelp.PageIndex;
                rm.count = pageHelp.RecordCount;
                rm.list = pageHelp.rows;
                rm.data = pageHelp.SumInfo;
                return rm;
            }
            catch (Exception ex)
            {
                // Any exception is written to the system log, and its full text is also returned
                // in msg with code -1.
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = ex.ToString();
                return rm;
            }
        }
        /// <summary>
        /// Runs the same booking-rate query as YudingLvPage but without paging or totals, returning
        /// every grouped row through DALHelp.SelectBy with numbe_lv_{id} rates added. No
        /// valuToKeydir or key column is built, because no summary or paging is requested.
        /// </summary>
        public static ReturnModel YudingLvSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            // The authorization result itself becomes the return value, so a failed check hands
            // back exactly what CheckUserAuthorization produced.
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                rm = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            if (whereObj.ContainsKey("yuding_store") == false || whereObj["yuding_store"].ToString() == "")
            {
                rm.code = -1;
                rm.msg = "请选择一个门店";
                return rm;
            }
            try
            {
                //统计
                var count_group = whereObj["count_group"].ToString();
                var topnum = (whereObj.ContainsKey("topnum") == true ? whereObj["topnum"].ToString() : "");
                int topnumValue;
                // Same top normalisation as the paged method: only a non-negative integer adds a
                // top clause to the inner select.
                topnum = (int.TryParse(topnum, out topnumValue) && topnumValue >= 0) ? topnumValue.ToString() : "";
                var yuding_wherelist = YudingWhere(whereObj);
                var js_fields = "";
                string js_where = "(select ";
                if (topnum != "")
                {
                    js_where += "top " + topnum + " ";
                }
                js_fields = "numbe";
                js_where += "count(yuding_id) as numbe";
                //查询出所有分类
                List<Dictionary<string, object>> modellist = DALHelp.Selects(datas_index, "select areacate_id,areacate_name from db_areacate with (nolock) where areacate_store=@areacate_store and areacate_isok=1 order by areacate_order desc,areacate_id"
                 , DBHelper.CreateParameter("areacate_store", DbType.Int32, whereObj["yuding_store"]));
                List<Dictionary<string, object>> arealist = DALHelp.Selects(datas_index, "select area_id,area_cate,area_iscate from db_area with (nolock) where area_store=@area_store and area_isok=1 and area_areas2='' order by area_order desc,area_id"
                 , DBHelper.CreateParameter("area_store", DbType.Int32, whereObj["yuding_store"]));
                // Category columns and capacities are built exactly as in YudingLvPage, with the
                // 30 and 365 multipliers for month and year groups and the flagged-area rule that
                // caps a category at 1.
                for (int i = 0; i < modellist.Count; i++)
                {
                    var number = 0;
                    foreach (var model in arealist)
                    {
                        if (model["area_cate"].ToString() == modellist[i]["areacate_id"].ToString())
                        {
                            number++;
                            if (model["area_iscate"].ToString() == "1")
                            {
                                number = 1; break;
                            }
                        }
                    }
                    if (count_group == "7")
                    {
                        number = number * 30;
                    }
                    else if (count_group == "4")
                    {
                        number = number * 365;
                    }
                    js_fields += "," + number.ToString() + " as numbez_" + modellist[i]["areacate_id"].ToString() + ",numbe_" + modellist[i]["areacate_id"].ToString();
                    js_where += ",isnull(sum(case when area_cate=" + modellist[i]["areacate_id"].ToString() + " then 1 else 0 end),0) as numbe_" + modellist[i]["areacate_id"].ToString();
                }
                //日期分组
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    js_fields += ",datetime as count_name";
                    // The same period grouping as the paged version; the only key needed here is
                    // the one in the GROUP BY, since nothing is paged.
                    js_where += ",CONVERT(VARCHAR(" + count_group + "), yuding_date, 120) as datetime from db_yuding with (nolock) left join db_area with (nolock) on area_id=yuding_area " + yuding_wherelist.where + " group by CONVERT(VARCHAR(" + count_group + "), yuding_date, 120)";
                    js_where += ") as tmp2";
                }
                // SelectBy gets an empty first argument, the derived table, the outer fields, the
                // caller's order and the filter parameters, and its rows become rm.list directly.
                rm.list = DALHelp.SelectBy(datas_index, "", js_where, js_fields, orderStr, yuding_wherelist.para.ToArray());
                rm.code = 0;
                rm.msg = "";
                // Each row gets numbe_lv_{id} as bookings over capacity times 100 with one
                // decimal, or an empty string when either side is zero.
                foreach (var model in (List<Dictionary<string, object>>)rm.list)
                {
                    for (int i = 0; i < modellist.Count; i++)
                    {
                        model["numbe_lv_" + modellist[i]["areacate_id"].ToString()] = (Convert.ToDecimal(model["numbe_" + modellist[i]["areacate_id"].ToString()]) == decimal.Zero || Convert.ToDecimal(model["numbez_" + modellist[i]["areacate_id"].ToString()]) == decimal.Zero) ? "" : (Convert.ToDecimal(model["numbe_" + modellist[i]["areacate_id"].ToString()]) / Convert.ToDecimal(model["numbez_" + modellist[i]["areacate_id"].ToString()]) * 100).ToString("F1") + "%";
                    }
                }
                return rm;
            }
            catch (Exception ex)
            {
                // Unlike the paged method, the caller receives only a fixed system-error message;
                // the full exception text goes only to the log.
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// Returns the text of a value only if it looks like a column name, because the caller
        /// splices it straight into SQL rather than passing it as a parameter.
        /// </summary>
        private static string SafeColumnName(object value)
        {
            var name = value.ToString();
            // The name must start with a letter or underscore and may continue with letters,
            // digits, underscores and dots. "member_adddate" and "m.member_adddate" pass, while
            // "1col" and "a b" fail.
            if (!Regex.IsMatch(name, @"^[A-Za-z_][A-Za-z0-9_\.]*$"))
            {
                // The exception message names the datefield key it came from. No exception is
                // caught in MemberCountWhere, so it propagates to the caller.
                throw new ArgumentException("datefield");
            }
            return name;
        }
        public static WhereModel MemberCountWhere(Dictionary<string, object> whereObj)
        {
            var whererm = new WhereModel();

            StringBuilder where = new StringBuilder();
            // datefield is read only when a start or end date is given. If it is then missing, the
            // dictionary indexer throws, and a value that fails SafeColumnName throws
            // ArgumentException.
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                where.Append(" and " + SafeColumnName(whereObj["datefield"]) + ">=@startdate");
                whererm.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                where.Append(" and " + SafeColumnName(whereObj["datefield"]) + "<=@enddate");
                whererm.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            // Company, store, person and login are sent as Int32 parameters; the flag and type
            // filters further down use Int16.
            if (whereObj.ContainsKey("member_company") && whereObj["member_company"].ToString() != "")
            {
                where.Append(" and member_company=@member_company");
                whererm.para.Add(DBHelper.CreateParameter("member_company", DbType.Int32, whereObj["member_company"]));
            }
            if (whereObj.ContainsKey("member_store") && whereObj["member_store"].ToString() != "")
            {
                where.Append(" and member_store=@member_store");
                whererm.para.Add(DBHelper.CreateParameter("member_store", DbType.Int32, whereObj["member_store"]));
            }
            if (whereObj.ContainsKey("member_person") && whereObj["member_person"].ToString() != "")
            {
                where.Append(" and member_person=@member_person");
                whererm.para.Add(DBHelper.CreateParameter("member_person", DbType.Int32, whereObj["member_person"]));
            }
            if (whereObj.ContainsKey("member_login") && whereObj["member_login"].ToString() != "")
            {
                where.Append(" and member_login=@member_login");
                whererm.para.Add(DBHelper.CreateParameter("member_login", DbType.Int32, whereObj["member_login"]));
            }
            if (whereObj.ContainsKey("member_isok") && whereObj["member_isok"].ToString() != "")
            {
                where.Append(" and member_isok=@member_isok");
                whererm.para.Add(DBHelper.CreateParameter("member_isok", DbType.Int16, whereObj["member_isok"]));
            }
            if (whereObj.ContainsKey("member_leixintype") && whereObj["member_leixintype"].ToString() != "")
            {
                where.Append(" and member_leixintype=@member_leixintype");
                whererm.para.Add(DBHelper.CreateParameter("member_leixintype", DbType.Int16, whereObj["member_leixintype"]));
            }
            // Each appended condition begins with " and", so when any were added, removing the
            // first four characters and inserting "where" turns " and member_store=@member_store"
            // into "where member_store=@member_store". With no conditions the text stays empty,
            // and no WHERE clause is written.
            if (where.Length > 5)
            {
                where.Remove(0, 4);
                where.Insert(0, "where");
            }
            // The returned where text and para list belong together: the SQL refers to the @ names
            // that para defines.
            whererm.where = where.ToString();
            return whererm;
        }
        /// <summary>
        /// Returns one page of member statistics with totals. selfpageid chooses among three query
        /// families: member activity counts (115–117), activity change counts from db_hyddes
        /// (118–119) and profile field counts (161). count_group chooses the grouping dimension.
        /// This method has no try/catch, so any exception reaches the caller.
        /// </summary>
        public static PageModel MemberCountPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel rm = new PageModel();
            ReturnModel rrm = new ReturnModel();
            // Same session handling as YudingLvPage: an empty id skips the check, and a failed
            // check copies its code and message into the page result.
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                rrm = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;
                if (rrm.code != 0)
                {
                    rm.code = rrm.code;
                    rm.msg = rrm.msg;
                    return rm;
                }
            }

            // valuToKeydir collects the columns registered with PageSelectBy, and primaryKey
            // defaults to member_id until a grouping branch replaces it.
            Dictionary<string, string> valuToKeydir = new Dictionary<string, string>();
            var primaryKey = "member_id";

            var selfpageid = "";
            if (whereObj.ContainsKey("selfpageid") == true) { selfpageid = whereObj["selfpageid"].ToString(); }
            //统计
            var count_group = whereObj["count_group"].ToString();
            var topnum = (whereObj.ContainsKey("topnum") == true ? whereObj["topnum"].ToString() : "");
            int topnumValue;
            // Normalised as in the booking reports; only the 115–117 and 161 branches add it as a
            // top clause.
            topnum = (int.TryParse(topnum, out topnumValue) && topnumValue >= 0) ? topnumValue.ToString() : "";

            // When selfpageid matches none of the branches, this empty filter, empty field and
            // source strings and the member_id key are what reach PageSelectBy.
            var member_wherelist = new WhereModel();
            string js_fields = "";
            string js_where = ""; ;
            if (selfpageid == "Count_MemberCount115" || selfpageid == "Count_MemberCount116" || selfpageid == "Count_MemberCount117")
            {
                // Member reports filter db_member through MemberCountWhere, so datefield, the
                // dates and the member_ keys in whereObj apply here.
                member_wherelist = MemberCountWhere(whereObj);

                js_fields = "membernumber";
                js_where = "(select ";
                if (topnum != "")
                {
                    js_where += "top " + topnum + " ";
                }
                js_where += "count(member_id) as membernumber";

                js_fields += ",membernumber_1,membernumber_2,membernumber_3,membernumber_4,membernumber_5";
                // Each of these columns counts the members whose member_huoyuedu equals 1, 2, 3, 4
                // or 5, next to the overall count in membernumber.
                js_where += ",isnull(sum(case when member_huoyuedu=1 then 1 else 0 end),0) as membernumber_1";
                js_where += ",isnull(sum(case when member_huoyuedu=2 then 1 else 0 end),0) as membernumber_2";
                js_where += ",isnull(sum(case when member_huoyuedu=3 then 1 else 0 end),0) as membernumber_3";
                js_where += ",isnull(sum(case when member_huoyuedu=4 then 1 else 0 end),0) as membernumber_4";
                js_where += ",isnull(sum(case when member_huoyuedu=5 then 1 else 0 end),0) as membernumber_5";
                // Pages 115 and 116 also get one column per member class of the company.
                // member_company is read here without a check, so it must be present in whereObj.
                if (selfpageid == "Count_MemberCount115" || selfpageid == "Count_MemberCount116")
                {
                    List<Dictionary<string, object>> memberclasslist = DALHelp.Selects(datas_index, "select memberclass_id from db_memberclass with (nolock) where memberclass_company=@memberclass_company and memberclass_type=1 order by memberclass_order desc"
                     , DBHelper.CreateParameter("memberclass_company", DbType.Int32, whereObj["member_company"]));
                    // The type-2 class list replaces the type-1 list only when grouping by
                    // member_class2; in every other case the type-1 classes supply the columns.
                    if (count_group == "member_class2")
                    {
                        memberclasslist = DALHelp.Selects(datas_index, "select memberclass_id from db_memberclass with (nolock) where memberclass_company=@memberclass_company and memberclass_type=2 order by memberclass_order desc"
                     , DBHelper.CreateParameter("memberclass_company", DbType.Int32, whereObj["member_company"]));
                    }
                    for (int j = 0; j < memberclasslist.Count; j++)
                    {
                        js_fields += ",membernumber_class_" + memberclasslist[j]["memberclass_id"].ToString();
                        // Each class column counts the members whose member_class equals that
                        // class id, using the same isnull pattern so that an empty group shows 0.
                        js_where += ",isnull(sum(case when member_class=" + memberclasslist[j]["memberclass_id"].ToString() + " then 1 else 0 end),0) as membernumber_class_" + memberclasslist[j]["memberclass_id"].ToString();
                    }
                    // membernumber_class_0 counts members whose member_class is 0. It is added
                    // after the per-class columns so the value from the database lists every
                    // class.
                    js_fields += ",membernumber_class_0";
                    js_where += ",isnull(sum(case when member_class=0 then 1 else 0 end),0) as membernumber_class_0";
                    for (int j = 0; j < memberclasslist.Count; j++)
                    {
                        valuToKeydir.Add("membernumber_class_" + memberclasslist[j]["memberclass_id"].ToString(), "membernumber_class_" + memberclasslist[j]["memberclass_id"].ToString());
                    }
                    valuToKeydir.Add("membernumber_class_0", "membernumber_class_0");
                }
                //日期分组
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    // Date groups use the same VARCHAR(n) style 120 truncation as the booking
                    // report, applied to member_adddate.
                    js_fields += ",datetime as count_name";
                    js_where += ",CONVERT(VARCHAR(" + count_group + "), member_adddate, 120) as datetime from db_member with (nolock) " + member_wherelist.where + " group by CONVERT(VARCHAR(" + count_group + "), member_adddate, 120)";
                    js_where += ") as tmp2";
                    primaryKey = "count_name";
                }
                else if (count_group == "member_store")
                {
                    // Lookup groups aggregate by id inside tmp2 and then join the name table
                    // outside it, so the name becomes count_name while the id serves as the page
                    // key.
                    js_fields += ",member_store,store_name as count_name";
                    js_where += ",member_store from db_member with (nolock) " + member_wherelist.where + " group by member_store";
                    js_where += ") as tmp2 left join db_store with (nolock) on store_id=member_store";
                    primaryKey = "member_store";
                }
                else if (count_group == "member_login")
                {
                    js_fields += ",member_login,login_name as count_name";
                    js_where += ",member_login from db_member with (nolock) " + member_wherelist.where + " group by member_login";
                    js_where += ") as tmp2 left join db_login with (nolock) on login_id=member_login";
                    primaryKey = "member_login";
                }
                else if (count_group == "loginclass")
                {
                    // Grouping by login class needs the login join inside the derived table, since
                    // login_class is not a db_member column.
                    js_fields += ",login_class as count_name";
                    js_where += ",login_class from db_member with (nolock) left join db_login with (nolock) on login_id=member_login " + member_wherelist.where + " group by login_class";
                    js_where += ") as tmp2";
                    primaryKey = "count_name";
                }
                else if (count_group == "member_class")
                {
                    // member_class and member_class2 both join db_memberclass on their own id
                    // column to obtain the name.
                    js_fields += ",member_class,memberclass_name as count_name";
                    js_where += ",member_class from db_member with (nolock) " + member_wherelist.where + " group by member_class";
                    js_where += ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class";
                    primaryKey = "member_class";
                }
                else if (count_group == "member_class2")
                {
                    js_fields += ",member_class2,memberclass_name as count_name";
                    js_where += ",member_class2 from db_member with (nolock) " + member_wherelist.where + " group by member_class2";
                    js_where += ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class2";
                    primaryKey = "member_class2";
                }
                else if (count_group == "member_huoyuedu")
                {
                    // Activity-level groups show the raw member_huoyuedu value as count_name, with
                    // no name lookup.
                    js_fields += ",member_huoyuedu as count_name";
                    js_where += ",member_huoyuedu from db_member with (nolock) " + member_wherelist.where + " group by member_huoyuedu";
                    js_where += ") as tmp2";
                    primaryKey = "count_name";
                }
                // These totals are registered last, after any class columns, and apply to every
                // group choice in this branch.
                valuToKeydir.Add("membernumber", "membernumber");
                valuToKeydir.Add("membernumber_1", "membernumber_1");
                valuToKeydir.Add("membernumber_2", "membernumber_2");
                valuToKeydir.Add("membernumber_3", "membernumber_3");
                valuToKeydir.Add("membernumber_4", "membernumber_4");
                valuToKeydir.Add("membernumber_5", "membernumber_5");
            }
            else if (selfpageid == "Count_MemberCount118" || selfpageid == "Count_MemberCount119")
            {
                // The activity change reports filter db_hyddes rows with YudingBLL.HyddesWhere
                // instead of MemberCountWhere, and no top clause is applied.
                member_wherelist = YudingBLL.HyddesWhere(whereObj);

                js_fields = "membernumber_6,membernumber_7,membernumber_8,membernumber_9,membernumber_10,membernumber_47,membernumber_chae";
                js_where = "(select ";
                // The outer layer sums the inner per-group counts again. membernumber_chae is the
                // sum of columns 6 to 10 minus column 47, so the counts 3, 1, 0, 2, 4 and 5 give
                // 5.
                js_where += "sum(membernumber_6) as membernumber_6,sum(membernumber_7) as membernumber_7,sum(membernumber_8) as membernumber_8,sum(membernumber_9) as membernumber_9,sum(membernumber_10) as membernumber_10,sum(membernumber_47) as membernumber_47,sum(membernumber_6+membernumber_7+membernumber_8+membernumber_9+membernumber_10-membernumber_47) as membernumber_chae";
                //日期分组
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    // In this branch the group column chosen here is added to the middle select
                    // list; the matching FROM and GROUP BY text is appended after the inner counts
                    // are written.
                    js_fields += ",datetime as count_name";
                    js_where += ",datetime";
                    primaryKey = "count_name";
                }
                else if (count_group == "member_store")
                {
                    js_fields += ",hyddes_store,store_name as count_name";
                    js_where += ",hyddes_store";
                    primaryKey = "hyddes_store";
                }
                else if (count_group == "member_login")
                {
                    js_fields += ",hyddes_login1,login_name as count_name";
                    js_where += ",hyddes_login1";
                    primaryKey = "hyddes_login1";
                }
                else if (count_group == "loginclass")
                {
                    js_fields += ",count_name";
                    // For login class and activity level, the middle layer renames the grouped
                    // column to count_name, so the outer list reads count_name directly.
                    js_where += ",login_class as count_name";
                    primaryKey = "count_name";
                }
                else if (count_group == "member_class")
                {
                    js_fields += ",member_class,memberclass_name as count_name";
                    js_where += ",member_class";
                    primaryKey = "member_class";
                }
                else if (count_group == "member_class2")
                {
                    js_fields += ",member_class2,memberclass_name as count_name";
                    js_where += ",member_class2";
                    primaryKey = "member_class2";
                }
                else if (count_group == "member_huoyuedu")
                {
                    js_fields += ",count_name";
                    js_where += ",member_huoyuedu as count_name";
                    primaryKey = "count_name";
                }
                // The innermost select counts db_hyddes rows for each group. Each column counts
                // rows with one particular pair of hyddes_huoyuedu and hyddes_huoyueduold values.
                js_where += " from (select";
                js_where += " isnull(sum(case when hyddes_huoyuedu=5 and hyddes_huoyueduold=1 then 1 else 0 end),0) as membernumber_6";
                js_where += ",isnull(sum(case when hyddes_huoyuedu=5 and hyddes_huoyueduold=4 then 1 else 0 end),0) as membernumber_7";
                js_where += ",isnull(sum(case when hyddes_huoyuedu=5 and hyddes_huoyueduold=3 then 1 else 0 end),0) as membernumber_8";
                js_where += ",isnull(sum(case when hyddes_huoyuedu=5 and hyddes_huoyueduold=2 then 1 else 0 end),0) as membernumber_9";
                js_where += ",isnull(sum(case when hyddes_huoyuedu=2 and hyddes_huoyueduold=1 then 1 else 0 end),0) as membernumber_10";
                js_where += ",isnull(sum(case when hyddes_huoyuedu=4 and hyddes_huoyueduold=5 then 1 else 0 end),0) as membernumber_47";
                // Each group choice closes two derived tables: tmp2 holds the inner counts, and
                // tmp2_2 sums them again grouped by the same key before any name join. Text from
                // HyddesWhere is placed inside the innermost query.
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    js_where += ",CONVERT(VARCHAR(" + count_group + "), hyddes_adddate, 120) as datetime from db_hyddes with (nolock) " + member_wherelist.where + " group by CONVERT(VARCHAR(" + count_group + "), hyddes_adddate, 120)";
                    js_where += ") as tmp2 group by datetime) as tmp2_2";
                }
                else if (count_group == "member_store")
                {
                    js_where += ",hyddes_store from db_hyddes with (nolock) " + member_wherelist.where + " group by hyddes_store";
                    // Store and login groups join their name tables outside tmp2_2, matching the
                    // count_name fields chosen earlier in this branch.
                    js_where += ") as tmp2 group by hyddes_store) as tmp2_2 left join db_store with (nolock) on store_id=hyddes_store";
                }
                else if (count_group == "member_login")
                {
                    js_where += ",hyddes_login1 from db_hyddes with (nolock) " + member_wherelist.where + " group by hyddes_login1";
                    js_where += ") as tmp2 group by hyddes_login1) as tmp2_2 left join db_login with (nolock) on login_id=hyddes_login1";
                }
                else if (count_group == "loginclass")
                {
                    js_where += ",login_class from db_hyddes with (nolock) left join db_login with (nolock) on login_id=hyddes_login1 " + member_wherelist.where + " group by login_class";
                    js_where += ") as tmp2 group by login_class) as tmp2_2";
                }
                else if (count_group == "member_class")
                {
                    // Class and activity groups join db_member through hyddes_member, so these
                    // groups use the member's current class or activity level rather than a value
                    // stored on the change row.
                    js_where += ",member_class from db_hyddes with (nolock) left join db_member with (nolock) on member_id=hyddes_member " + member_wherelist.where + " group by member_class";
                    js_where += ") as tmp2 group by member_class) as tmp2_2 left join db_memberclass with (nolock) on memberclass_id=member_class";
                }
                else if (count_group == "member_class2")
                {
                    js_where += ",member_class2 from db_hyddes with (nolock) left join db_member with (nolock) on member_id=hyddes_member " + member_wherelist.where + " group by member_class2";
                    js_where += ") as tmp2 group by member_class2) as tmp2_2 left join db_memberclass with (nolock) on memberclass_id=member_class2";
                }
                else if (count_group == "member_huoyuedu")
                {
                    js_where += ",member_huoyuedu from db_hyddes with (nolock) left join db_member with (nolock) on member_id=hyddes_member " + member_wherelist.where + " group by member_huoyuedu";
                    js_where += ") as tmp2 group by member_huoyuedu) as tmp2_2";
                }
                // Only the summed change columns and the difference are registered; this branch
                // has no overall membernumber column.
                valuToKeydir.Add("membernumber_6", "membernumber_6");
                valuToKeydir.Add("membernumber_7", "membernumber_7");
                valuToKeydir.Add("membernumber_8", "membernumber_8");
                valuToKeydir.Add("membernumber_9", "membernumber_9");
                valuToKeydir.Add("membernumber_10", "membernumber_10");
                valuToKeydir.Add("membernumber_47", "membernumber_47");
                valuToKeydir.Add("membernumber_chae", "membernumber_chae");
            }
            else if (selfpageid == "Count_MemberCount161")
            {
                // Page 161 uses the same filter, top clause and grouping shapes as pages 115–117,
                // but counts different member fields.
                member_wherelist = MemberCountWhere(whereObj);

                js_fields = "membernumber";
                js_where = "(select ";
                if (topnum != "")
                {
                    js_where += "top " + topnum + " ";
                }
                js_where += "count(member_id) as membernumber";

                js_fields += ",membernumber_1,membernumber_2,membernumber_3,membernumber_4,membernumber_5";
                // These columns count members whose name or sex equals a fixed text, whose
                // member_sdate is null, or whose member_xihao is empty.
                js_where += ",isnull(sum(case when member_name='无名' then 1 else 0 end),0) as membernumber_1";
                js_where += ",isnull(sum(case when member_sex='未知' then 1 else 0 end),0) as membernumber_2";
                js_where += ",isnull(sum(case when member_sdate is null then 1 else 0 end),0) as membernumber_3";
                // The case is reversed here: a member counts as 0 when member_code is 11
                // characters long and begins with "1", and as 1 otherwise, so this column counts
                // the codes that do not fit that pattern.
                js_where += ",isnull(sum(case when len(member_code)=11 and left(member_code,1)='1' then 0 else 1 end),0) as membernumber_4";
                js_where += ",isnull(sum(case when member_xihao='' then 1 else 0 end),0) as membernumber_5";

                //日期分组
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    js_fields += ",datetime as count_name";
                    js_where += ",CONVERT(VARCHAR(" + count_group + "), member_adddate, 120) as datetime from db_member with (nolock) " + member_wherelist.where + " group by CONVERT(VARCHAR(" + count_group + "), member_adddate, 120)";
                    js_where += ") as tmp2";
                    primaryKey = "count_name";
                }
                else if (count_group == "member_store")
                {
                    js_fields += ",member_store,store_name as count_name";
                    js_where += ",member_store from db_member with (nolock) " + member_wherelist.where + " group by member_store";
                    js_where += ") as tmp2 left join db_store with (nolock) on store_id=member_store";
                    primaryKey = "member_store";
                }
                else if (count_group == "member_login")
                {
                    js_fields += ",member_login,login_name as count_name";
                    js_where += ",member_login from db_member with (nolock) " + member_wherelist.where + " group by member_login";
                    js_where += ") as tmp2 left join db_login with (nolock) on login_id=member_login";
                    primaryKey = "member_login";
                }
                else if (count_group == "loginclass")
                {
                    js_fields += ",login_class as count_name";
                    js_where += ",login_class from db_member with (nolock) left join db_login with (nolock) on login_id=member_login " + member_wherelist.where + " group by login_class";
                    js_where += ") as tmp2";
                    primaryKey = "count_name";
                }
                else if (count_group == "member_class")
                {
                    js_fields += ",member_class,memberclass_name as count_name";
                    js_where += ",member_class from db_member with (nolock) " + member_wherelist.where + " group by member_class";
                    js_where += ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class";
                    primaryKey = "member_class";
                }
                else if (count_group == "member_class2")
                {
                    js_fields += ",member_class2,memberclass_name as count_name";
                    js_where += ",member_class2 from db_member with (nolock) " + member_wherelist.where + " group by member_class2";
                    js_where += ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class2";
                    primaryKey = "member_class2";
                }
                else if (count_group == "member_huoyuedu")
                {
                    js_fields += ",member_huoyuedu as count_name";
                    js_where += ",member_huoyuedu from db_member with (nolock) " + member_wherelist.where + " group by member_huoyuedu";
                    js_where += ") as tmp2";
                    primaryKey = "count_name";
                }
                // The same six totals as pages 115–117 are registered, but here columns 1 to 5
                // hold the field counts above.
                valuToKeydir.Add("membernumber", "membernumber");
                valuToKeydir.Add("membernumber_1", "membernumber_1");
                valuToKeydir.Add("membernumber_2", "membernumber_2");
                valuToKeydir.Add("membernumber_3", "membernumber_3");
                valuToKeydir.Add("membernumber_4", "membernumber_4");
                valuToKeydir.Add("membernumber_5", "membernumber_5");
            }
            var orderdir = "";
            var pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            // All branches meet here: the derived table, the field list, the registered sum
            // columns, the chosen key and the filter parameters go to PageSelectBy together.
            pageHelp.PageSelectBy("", js_where, js_fields, orderStr, valuToKeydir, primaryKey, orderdir, member_wherelist.para.ToArray());
            // The result fields are filled from PageHelp just as in YudingLvPage, but no rate
            // columns are derived afterwards.
            rm.code = 0;
            rm.msg = "";
            rm.page = pageHelp.PageIndex;
            rm.count = pageHelp.RecordCount;
            rm.list = pageHelp.rows;
            rm.data = pageHelp.SumInfo;
            return rm;

        }
    }
}
