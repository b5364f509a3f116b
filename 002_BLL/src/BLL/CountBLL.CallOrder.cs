/*
 * Builds grouped statistics queries as SQL text for three reports: member counts (from db_member
 * or db_hyddes), incoming calls (from db_call) and orders (from db_order). Each public method can
 * check the session first, then gets its filter clause and parameters from a separate
 * where-builder. It then builds two strings that must agree on aliases. One is a parenthesised
 * derived table whose inner select does the aggregation, grouped by the key that count_group
 * names. The other is the outer column list, which reads those aliases and any names from lookup
 * tables joined after the derived table. The pair goes to DALHelp.SelectBy for a plain list or to
 * PageHelp.PageSelectBy for a paged list with column totals; every report exposes its group label
 * as count_name.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Data.SqlClient;
using CyriFen;

/*
* 统计报表
*/
namespace BLL
{
    public partial class CountBLL
    {
        /******<会员报表>********/
        //会员统计
        public static ReturnModel MemberCountSelect(int datas_index, Dictionary<string, object> whereObj, String orderStr, string sessionid)
        {
            // Returns every grouped row of the member report in result.list, without paging. Which
            // SQL is built depends on selfpageid, which picks the metric set, and on count_group,
            // which picks the grouping key; the where-builder's parameters are passed on with the
            // query.
            ReturnModel result = new ReturnModel();

            // An empty sessionid skips the authorization check entirely. When a check runs and
            // fails, its ReturnModel is returned as it is, so the caller sees the check's own code
            // and message.
            if (sessionid !="")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                result = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllBase.loginInfo;
                if (result.code != 0)
                {
                    return result;
                }
            }

            string orderby = "member_id";

            // selfpageid is optional here and defaults to empty, which falls into the first branch
            // below; count_group is read without a ContainsKey guard, so a request without it
            // throws KeyNotFoundException.
            string selfpageid = "";
            if (whereObj.ContainsKey("selfpageid"))
            {
                selfpageid = whereObj["selfpageid"].ToString();
            }
            String count_group = whereObj["count_group"].ToString();
            string topnum = (whereObj.ContainsKey("topnum")) ? whereObj["topnum"].ToString() : "";
            int topnumValue;
            // topnum is normalised: anything that fails int.TryParse becomes empty and no TOP
            // clause is written, while a numeric value is re-rendered from the parsed int, e.g.
            // "05" becomes "5" and "abc" becomes "".
            topnum = (topnum != "" && int.TryParse(topnum, out topnumValue)) ? topnumValue.ToString() : "";

            // col gathers the outer select list and group gathers the derived table, written as
            // "(select ... ) as tmp2" plus any joins; group is handed over as the table source, so
            // every alias col names must be produced inside group.
            WhereModel where = new WhereModel();
            String col = "";
            string group = "";
            // Counts come straight from db_member in a single grouped select. An empty selfpageid
            // gives only the total count per group, while the three listed page ids add more
            // columns.
            if (selfpageid == "Count_MemberCount115" || selfpageid == "Count_MemberCount116" || selfpageid == "Count_MemberCount117" || selfpageid == "")
            {
                where = MemberCountWhere(whereObj);
                col = "membernumber";
                group = "(select ";
                if (topnum != "")
                {
                    // TOP is placed inside the derived table, so it limits how many grouped rows
                    // come out, not how many members are counted.
                    group = group + "top " + topnum + " ";
                }
                group = group + "count(member_id) as membernumber";
                // With any page id in this branch, five columns count members by member_huoyuedu
                // values 1 to 5; isnull turns a group with no matches into 0 instead of NULL.
                if (selfpageid != "")
                {
                    col = col + ",membernumber_1,membernumber_2,membernumber_3,membernumber_4,membernumber_5";
                    group = group + ",isnull(sum(case when member_huoyuedu=1 then 1 else 0 end),0) as membernumber_1";
                    group = group + ",isnull(sum(case when member_huoyuedu=2 then 1 else 0 end),0) as membernumber_2";
                    group = group + ",isnull(sum(case when member_huoyuedu=3 then 1 else 0 end),0) as membernumber_3";
                    group = group + ",isnull(sum(case when member_huoyuedu=4 then 1 else 0 end),0) as membernumber_4";
                    group = group + ",isnull(sum(case when member_huoyuedu=5 then 1 else 0 end),0) as membernumber_5";
                }
                // These two pages add one count column per member class, so the column set depends
                // on the classes stored for the company given in member_company.
                if (selfpageid == "Count_MemberCount115" || selfpageid == "Count_MemberCount116")
                {
                    List<Dictionary<string, object>> memberclassList = DALHelp.Selects(datas_index, "select memberclass_id from db_memberclass with (nolock) where memberclass_company=@memberclass_company and memberclass_type=1 order by memberclass_order desc", DBHelper.CreateParameter("memberclass_company", DbType.Int32, whereObj["member_company"]));
                    if (count_group == "member_class2")
                    {
                        // Grouping by member_class2 replaces the type 1 class list with the type 2
                        // list; the first query still runs but its result is discarded.
                        memberclassList = DALHelp.Selects(datas_index, "select memberclass_id from db_memberclass with (nolock) where memberclass_company=@memberclass_company and memberclass_type=2 order by memberclass_order desc", DBHelper.CreateParameter("memberclass_company", DbType.Int32, whereObj["member_company"]));
                    }
                    for (int i = 0; i < memberclassList.Count; i++)
                    {
                        // Each alias is derived from the class id, e.g. id 12 yields
                        // membernumber_class_12 in both col and group, so the two strings stay in
                        // step.
                        col = col + ",membernumber_class_"+ memberclassList[i]["memberclass_id"].ToString();
                        group = group + ",isnull(sum(case when member_class=" + memberclassList[i]["memberclass_id"].ToString()+" then 1 else 0 end),0) as membernumber_class_" + memberclassList[i]["memberclass_id"].ToString();
                    }
                    // A fixed membernumber_class_0 column is always appended after the loop; it
                    // counts members whose member_class is 0.
                    col = col + ",membernumber_class_0";
                    group = group + ",isnull(sum(case when member_class=0 then 1 else 0 end),0) as membernumber_class_0";
                }
                // These widths truncate CONVERT style 120 text (yyyy-mm-dd hh:mi:ss): 13 keeps the
                // hour, 10 the day, 7 the month and 4 the year, e.g. 2020-05-06 14:30:00 grouped
                // with 7 becomes "2020-05".
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    col = col + ",datetime as count_name";
                    group = group + ",CONVERT(VARCHAR(" + count_group + "), member_adddate, 120) as datetime from db_member with (nolock) " + where.where + " group by CONVERT(VARCHAR(" + count_group + "), member_adddate, 120)";
                    group = group + ") as tmp2";
                    orderby = "count_name";
                }
                else if (count_group == "member_store")
                {
                    // The store join sits outside the derived table, so store_name is looked up
                    // once per grouped row; a store id with no db_store row gives a NULL
                    // count_name.
                    col = col + ",member_store,store_name as count_name";
                    group = group + ",member_store from db_member with (nolock) " + where.where + " group by member_store";
                    group = group + ") as tmp2 left join db_store with (nolock) on store_id=member_store";
                    orderby = "member_store";
                }
                else if (count_group == "member_login")
                {
                    col = col + ",member_login,login_name as count_name";
                    group = group + ",member_login from db_member with (nolock) " + where.where + " group by member_login";
                    group = group + ") as tmp2 left join db_login with (nolock) on login_id=member_login";
                    orderby = "member_login";
                }
                else if (count_group == "loginclass")
                {
                    // login_class lives on db_login, so here the join must be inside the derived
                    // table, before the GROUP BY, rather than after it.
                    col = col + ",login_class as count_name";
                    group = group + ",login_class from db_member with (nolock) left join db_login with (nolock) on login_id=member_login " + where.where + " group by login_class";
                    group = group + ") as tmp2";
                    orderby = "count_name";
                }
                else if (count_group == "member_class")
                {
                    // The class name comes from db_memberclass joined on the grouped class id; the
                    // class2 branch below does the same with member_class2.
                    col = col + ",member_class,memberclass_name as count_name";
                    group = group + ",member_class from db_member with (nolock) " + where.where + " group by member_class";
                    group = group + ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class";
                    orderby = "member_class";
                }
                else if (count_group == "member_class2")
                {
                    col = col + ",member_class2,memberclass_name as count_name";
                    group = group + ",member_class2 from db_member with (nolock) " + where.where + " group by member_class2";
                    group = group + ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class2";
                    orderby = "member_class2";
                }
                else if (count_group == "member_huoyuedu")
                {
                    // The raw member_huoyuedu value itself serves as the label; no lookup table is
                    // joined.
                    col = col + ",member_huoyuedu as count_name";
                    group = group + ",member_huoyuedu from db_member with (nolock) " + where.where + " group by member_huoyuedu";
                    group = group + ") as tmp2";
                    orderby = "count_name";
                }
            }
            else if (selfpageid == "Count_MemberCount118" || selfpageid == "Count_MemberCount119")
            {
                where = YudingBLL.HyddesWhere(whereObj);
                // These pages count activity transitions from db_hyddes in two levels: the inner
                // select groups and counts, and the outer select re-sums by the same key into
                // tmp2_2. The outer select list is written first because the string is assembled
                // left to right.
                col = "membernumber_6,membernumber_7,membernumber_8,membernumber_9,membernumber_10,membernumber_47,membernumber_chae";
                group = "(select ";
                if (topnum != "")
                {
                    group = group + "top " + topnum + " ";
                }
                // membernumber_chae is the five upward counts minus membernumber_47, e.g.
                // 3+1+0+2+1−4 = 3 for one group.
                group = group + "sum(membernumber_6) as membernumber_6,sum(membernumber_7) as membernumber_7"
                    + ",sum(membernumber_8) as membernumber_8,sum(membernumber_9) as membernumber_9,sum(membernumber_10) as membernumber_10"
                    + ",sum(membernumber_47) as membernumber_47,sum(membernumber_6+membernumber_7+membernumber_8+membernumber_9+membernumber_10-membernumber_47) as membernumber_chae";
                // This first switch only chooses the outer key and label; the matching inner
                // select and joins come from the second switch below, which must use the same
                // count_group value.
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    col = col + ",datetime as count_name";
                    group = group + ",datetime";
                    orderby = "count_name";
                }
                else if (count_group == "member_store")
                {
                    col = col + ",hyddes_store,store_name as count_name";
                    group = group + ",hyddes_store";
                    orderby = "hyddes_store";
                }
                else if (count_group == "member_login")
                {
                    col = col + ",hyddes_login1,login_name as count_name";
                    group = group + ",hyddes_login1";
                    orderby = "hyddes_login1";
                }
                else if (count_group == "loginclass")
                {
                    // For this key and for member_huoyuedu the outer select aliases the key
                    // directly as count_name, so col lists count_name without an alias.
                    col = col + ",count_name";
                    group = group + ",login_class as count_name";
                    orderby = "count_name";
                }
                else if (count_group == "member_class")
                {
                    col = col + ",member_class,memberclass_name as count_name";
                    group = group + ",member_class";
                    orderby = "member_class";
                }
                else if (count_group == "member_class2")
                {
                    col = col + ",member_class2,memberclass_name as count_name";
                    group = group + ",member_class2";
                    orderby = "member_class2";
                }
                else if (count_group == "member_huoyuedu")
                {
                    col = col + ",count_name";
                    group = group + ",member_huoyuedu as count_name";
                    orderby = "count_name";
                }
                // The inner select begins here; TOP, if any, already sits on the outer select and
                // limits the re-summed rows.
                group = group + " from (select";
                // Each column counts rows whose new value hyddes_huoyuedu and previous value
                // hyddes_huoyueduold form one pair, e.g. membernumber_6 counts rows that went from
                // 1 to 5 and membernumber_47 those from 5 to 4.
                group = group + " isnull(sum(case when hyddes_huoyuedu=5 and hyddes_huoyueduold=1 then 1 else 0 end),0) as membernumber_6";
                group = group + ",isnull(sum(case when hyddes_huoyuedu=5 and hyddes_huoyueduold=4 then 1 else 0 end),0) as membernumber_7";
                group = group + ",isnull(sum(case when hyddes_huoyuedu=5 and hyddes_huoyueduold=3 then 1 else 0 end),0) as membernumber_8";
                group = group + ",isnull(sum(case when hyddes_huoyuedu=5 and hyddes_huoyueduold=2 then 1 else 0 end),0) as membernumber_9";
                group = group + ",isnull(sum(case when hyddes_huoyuedu=2 and hyddes_huoyueduold=1 then 1 else 0 end),0) as membernumber_10";
                group = group + ",isnull(sum(case when hyddes_huoyuedu=4 and hyddes_huoyueduold=5 then 1 else 0 end),0) as membernumber_47";
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    // The inner select groups by the truncated hyddes_adddate text and the outer
                    // select groups again on that text by its alias datetime.
                    group = group + ",CONVERT(VARCHAR(" + count_group + "), hyddes_adddate, 120) as datetime from db_hyddes with (nolock) " + where.where + " group by CONVERT(VARCHAR(" + count_group + "), hyddes_adddate, 120)";
                    group = group + ") as tmp2 group by datetime) as tmp2_2";
                }
                else if (count_group == "member_store")
                {
                    group = group + ",hyddes_store from db_hyddes with (nolock) " + where.where + " group by hyddes_store";
                    // Store and login names are joined onto tmp2_2, after both levels of grouping.
                    group = group + ") as tmp2 group by hyddes_store) as tmp2_2 left join db_store with (nolock) on store_id=hyddes_store";
                }
                else if (count_group == "member_login")
                {
                    group = group + ",hyddes_login1 from db_hyddes with (nolock) " + where.where + " group by hyddes_login1";
                    group = group + ") as tmp2 group by hyddes_login1) as tmp2_2 left join db_login with (nolock) on login_id=hyddes_login1";
                }
                else if (count_group == "loginclass")
                {
                    group = group + ",login_class from db_hyddes with (nolock) left join db_login with (nolock) on login_id=hyddes_login1 " + where.where + " group by login_class";
                    group = group + ") as tmp2 group by login_class) as tmp2_2";
                }
                else if (count_group == "member_class")
                {
                    // Member-based keys need db_member joined through hyddes_member inside the
                    // inner select, because db_hyddes does not carry these columns in the shown
                    // query.
                    group = group + ",member_class from db_hyddes with (nolock) left join db_member with (nolock) on member_id=hyddes_member " + where.where + " group by member_class";
                    group = group + ") as tmp2 group by member_class) as tmp2_2 left join db_memberclass with (nolock) on memberclass_id=member_class";
                }
                else if (count_group == "member_class2")
                {
                    group = group + ",member_class2 from db_hyddes with (nolock) left join db_member with (nolock) on member_id=hyddes_member " + where.where + " group by member_class2";
                    group = group + ") as tmp2 group by member_class2) as tmp2_2 left join db_memberclass with (nolock) on memberclass_id=member_class2";
                }
                else if (count_group == "member_huoyuedu")
                {
                    group = group + ",member_huoyuedu from db_hyddes with (nolock) left join db_member with (nolock) on member_id=hyddes_member " + where.where + " group by member_huoyuedu";
                    group = group + ") as tmp2 group by member_huoyuedu) as tmp2_2";
                }
            }
            else if (selfpageid == "Count_MemberCount161")
            {
                where = MemberCountWhere(whereObj);
                // This page counts members with missing or placeholder profile data per group,
                // using the same single-level shape as the first branch.
                col = "membernumber";
                group = "(select ";
                if (topnum != "")
                {
                    group = group + "top " + topnum + " ";
                }
                group = group + "count(member_id) as membernumber";
                col = col + ",membernumber_1,membernumber_2,membernumber_3,membernumber_4,membernumber_5";
                // membernumber_1 matches one fixed name literal exactly, and membernumber_2
                // likewise matches one fixed sex literal.
                group = group + ",isnull(sum(case when member_name='无名' then 1 else 0 end),0) as membernumber_1";
                group = group + ",isnull(sum(case when member_sex='未知' then 1 else 0 end),0) as membernumber_2";
                // A NULL member_sdate is counted as missing.
                group = group + ",isnull(sum(case when member_sdate is null then 1 else 0 end),0) as membernumber_3";
                // The case is inverted: members are counted when member_code is not an
                // 11-character value starting with '1', e.g. "13800000000" adds 0 and "12345" adds
                // 1.
                group = group + ",isnull(sum(case when len(member_code)=11 and left(member_code,1)='1' then 0 else 1 end),0) as membernumber_4";
                // Only an empty string counts; a NULL member_xihao fails the comparison and adds
                // 0.
                group = group + ",isnull(sum(case when member_xihao='' then 1 else 0 end),0) as membernumber_5";
                if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    col = col + ",datetime as count_name";
                    group = group + ",CONVERT(VARCHAR(" + count_group + "), member_adddate, 120) as datetime from db_member with (nolock) " + where.where + " group by CONVERT(VARCHAR(" + count_group + "), member_adddate, 120)";
                    group = group + ") as tmp2";
                }
                else if (count_group == "member_store")
                {
                    col = col + ",member_store,store_name as count_name";
                    group = group + ",member_store from db_member with (nolock) " + where.where + " group by member_store";
                    group = group + ") as tmp2 left join db_store with (nolock) on store_id=member_store";
                }
                else if (count_group == "member_login")
                {
                    col = col + ",member_login,login_name as count_name";
                    group = group + ",member_login from db_member with (nolock) " + where.where + " group by member_login";
                    group = group + ") as tmp2 left join db_login with (nolock) on login_id=member_login";
                }
                else if (count_group == "loginclass")
                {
                    col = col + ",login_class as count_name";
                    group = group + ",login_class from db_member with (nolock) left join db_login with (nolock) on login_id=member_login " + where.where + " group by login_class";
                    group = group + ") as tmp2";
                }
                else if (count_group == "member_class")
                {
                    col = col + ",member_class,memberclass_name as count_name";
                    group = group + ",member_class from db_member with (nolock) " + where.where + " group by member_class";
                    group = group + ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class";
                }
                else if (count_group == "member_class2")
                {
                    col = col + ",member_class2,memberclass_name as count_name";
                    group = group + ",member_class2 from db_member with (nolock) " + where.where + " group by member_class2";
                    group = group + ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class2";
                }
                else if (count_group == "member_huoyuedu")
                {
                    col = col + ",member_huoyuedu as count_name";
                    group = group + ",member_huoyuedu from db_member with (nolock) " + where.where + " group by member_huoyuedu";
                    group = group + ") as tmp2";
                }
            }


            // orderStr from the caller is passed through for ordering; the WHERE parameters built
            // by the where-builder travel with the query so the placeholders inside group resolve.
            result.list = DALHelp.SelectBy(datas_index, "", group, col, orderStr, where.para.ToArray());

            result.code = 0;
            result.msg = "";
            return result;

        }
        /******</会员报表>********/

        /******<来电>********/

        //分页
        public static PageModel CallPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, String orderStr, string sessionid)
        {
            // Paged call report: builds the same query shape as CallSelect and returns one page of
            // rows plus totals. The page number and row count come from PageHelp, and the column
            // totals go into pageModel.data.
            PageModel pageModel = new PageModel();
            ReturnModel result = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                result = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllBase.loginInfo;
                if (result.code != 0)
                {
                    pageModel.code = result.code;
                    pageModel.msg = result.msg;
                    return pageModel;
                }
            }

            // sum maps result column names that PageSelectBy should total; SumInfo, returned as
            // pageModel.data, carries the result.
            Dictionary<String, String> sum = new Dictionary<String, String>();

            // Unlike MemberCountSelect, selfpageid is required here, and there is no try/catch, so
            // a missing key throws to the caller.
            string selfpageid = whereObj["selfpageid"].ToString();

            String count_group = whereObj["count_group"].ToString();

            WhereModel where = YudingBLL.CallWhere(whereObj);
            // col is the grouping key column handed to PageSelectBy next to the display list col2;
            // the branches below overwrite it, so call_id remains only when count_group matches
            // none of them.
            String col = "call_id";
            String col2 = "";
            String group = "";
            group = "(select ";
            col2 += "numbez";
            group += "count(*) as numbez";
            // This page replaces the standard metrics with one column per active store
            // (store_isok=1) of the company in call_company, ordered by store id.
            if(selfpageid == "Count_CallCount132")
            {
                List<Dictionary<string, object>> storeList = DALHelp.Selects(datas_index, "select store_id from db_store with (nolock) where store_company=@store_company and store_isok=1 order by store_id", DBHelper.CreateParameter("store_company", DbType.Int32, whereObj["call_company"]));
                for (int i = 0; i < storeList.Count; i++)
                {
                    col2 = col2 + ",noyuding_" + storeList[i]["store_id"].ToString();
                    // A call counts for a store only when it belongs to that store and has
                    // call_statu=0, call_yuding=0 and call_isneibu=0 all at once.
                    group = group + ",isnull(sum(case when call_store=" + storeList[i]["store_id"].ToString() + " and call_statu=0 and call_yuding=0 and call_isneibu=0 then 1 else 0 end),0) as noyuding_" + storeList[i]["store_id"].ToString();
                    // Dictionary.Add throws if the same key is added twice, so each store id must
                    // appear only once in storeList.
                    sum.Add("noyuding_" + storeList[i]["store_id"].ToString(), "noyuding_" + storeList[i]["store_id"].ToString());
                }
                sum.Add("numbez", "numbez");
            }
            else
            {
                // numbe and numbeno split calls by call_statu 0 and 1, numbeneibu counts calls
                // with call_isneibu=1, and numbeok counts calls with any positive call_yuding.
                col2 = col2 + ",numbe,numbeno,numbeneibu,numbeok";
                group = group + ",isnull(sum(case when call_statu=0 then 1 else 0 end),0) as numbe";
                group = group + ",isnull(sum(case when call_statu=1 then 1 else 0 end),0) as numbeno";
                group = group + ",isnull(sum(case when call_isneibu=1 then 1 else 0 end),0) as numbeneibu";
                group = group + ",isnull(sum(case when call_yuding>0 then 1 else 0 end),0) as numbeok";

                sum.Add("numbez", "numbez");
                sum.Add("numbe", "numbe");
                sum.Add("numbeno", "numbeno");
                sum.Add("numbeneibu", "numbeneibu");
                sum.Add("numbeok", "numbeok");
            }
            
            // DATEPART returns just the hour, day-of-month or month number, so matching periods
            // merge across dates, e.g. 9 o'clock calls on every day in range fall into one row
            // labelled 9.
            if (count_group == "hh" || count_group == "dd" || count_group == "MM")
            {
                col2 = col2 + ",datetime as count_name";
                group = group + ",DATEPART(" + count_group + ",call_adddate) as datetime from db_call with (nolock) " + where.where + " group by DATEPART(" + count_group + ",call_adddate)";
                group = group + ") as tmp2";
                col = "count_name";
            }
            else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
            {
                col2 = col2 + ",datetime as count_name";
                group = group + ",CONVERT(VARCHAR(" + count_group + "), call_adddate, 120) as datetime from db_call with (nolock) " + where.where + " group by CONVERT(VARCHAR(" + count_group + "), call_adddate, 120)";
                group = group + ") as tmp2";
                col = "count_name";
            }
            else if (count_group == "call_store")
            {
                col2 = col2 + ",call_store,store_name as count_name";
                // With distinct=1, ROW_NUMBER keeps one row per call_tel, the one with the highest
                // call_yuding, so each phone number is counted once per store; the filter is
                // applied inside, before the de-duplication.
                if (whereObj.ContainsKey("distinct") && whereObj["distinct"].ToString() == "1")
                {
                    group = group + ",call_store from (SELECT *,ROW_NUMBER() OVER (PARTITION BY call_tel ORDER BY call_yuding desc) AS rn FROM db_call with (nolock) " + where.where + ") as tmp where rn=1 group by call_store";
                }
                else
                {
                    group = group + ",call_store from db_call with (nolock) " + where.where + " group by call_store";
                }
                // Store names are joined after grouping; the same pattern gives login and member
                // names in the next two branches.
                group = group + ") as tmp2 left join db_store with (nolock) on store_id=call_store";
                col = "call_store";
            }
            else if (count_group == "call_login")
            {
                col2 = col2 + ",call_login,login_name as count_name";
                group = group + ",call_login from db_call with (nolock) " + where.where + " group by call_login";
                group = group + ") as tmp2 left join db_login with (nolock) on login_id=call_login";
                col = "call_login";
            }
            else if (count_group == "call_member")
            {
                col2 = col2 + ",call_member,member_name as count_name";
                group = group + ",call_member from db_call with (nolock) " + where.where + " group by call_member";
                group = group + ") as tmp2 left join db_member with (nolock) on member_id=call_member";
                col = "call_member";
            }
            else if (count_group == "call_yuanyin")
            {
                // call_yuanyin is its own label, so no lookup table is joined.
                col2 = col2 + ",call_yuanyin as count_name";
                group = group + ",call_yuanyin from db_call with (nolock) " + where.where + " group by call_yuanyin";
                group = group + ") as tmp2";
                col = "count_name";
            }
            // rm is passed to PageSelectBy empty.
            String rm = "";
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            // PageSelectBy runs the query with the WHERE parameters and fills PageIndex,
            // RecordCount, rows and SumInfo, which are read back in the following lines.
            ph.PageSelectBy("", group, col2, orderStr, sum, col, rm, where.para.ToArray());
            pageModel.code = 0;
            pageModel.msg = "";
            pageModel.page = ph.PageIndex;
            pageModel.count = ph.RecordCount;
            pageModel.list = ph.rows;
            pageModel.data = ph.SumInfo;
            return pageModel;
        }

        //所有
        public static ReturnModel CallSelect(int datas_index, Dictionary<string, object> whereObj, String orderStr, string sessionid)
        {
            // Returns every row of the call report, without paging or totals. The SQL matches
            // CallPage, except that time groupings force their own ordering and failures are
            // caught.
            ReturnModel result = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                result = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllBase.loginInfo;
                if (result.code != 0)
                {
                    return result;
                }
            }

            // Any exception while building or running the query is logged and turned into code -1
            // with a fixed message.
            try
            {

                String selfpageid = whereObj["selfpageid"].ToString();

                String count_group = whereObj["count_group"].ToString();

                WhereModel where = YudingBLL.CallWhere(whereObj);
                String col = "";
                String group = "";
                group = "(select ";
                col = "numbez";
                group = group + "count(*) as numbez";

                // Per-store unbooked-call columns for this page, with the same condition as in
                // CallPage; no totals dictionary is needed here.
                if (selfpageid == "Count_CallCount132")
                {
                    List<Dictionary<string, object>> storeList = DALHelp.Selects(datas_index, "select store_id from db_store with (nolock) where store_company=@store_company and store_isok=1 order by store_id", DBHelper.CreateParameter("store_company", DbType.Int32, whereObj["call_company"]));
                    for (int i = 0; i < storeList.Count; i++)
                    {
                        col = col + ",noyuding_" + storeList[i]["store_id"].ToString();
                        group = group + ",isnull(sum(case when call_store=" + storeList[i]["store_id"].ToString() + " and call_statu=0 and call_yuding=0 and call_isneibu=0 then 1 else 0 end),0) as noyuding_" + storeList[i]["store_id"].ToString();
                    }
                }
                else
                {
                    // The standard call metrics, with the same definitions as in CallPage.
                    col = col + ",numbe,numbeno,numbeneibu,numbeok";
                    group = group + ",isnull(sum(case when call_statu=0 then 1 else 0 end),0) as numbe";
                    group = group + ",isnull(sum(case when call_statu=1 then 1 else 0 end),0) as numbeno";
                    group = group + ",isnull(sum(case when call_isneibu=1 then 1 else 0 end),0) as numbeneibu";
                    group = group + ",isnull(sum(case when call_yuding>0 then 1 else 0 end),0) as numbeok";
                }
                //日期
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    // Time groupings replace the caller's orderStr with ascending count_name, so
                    // hours, days and months come out in order.
                    col = col + ",datetime as count_name";
                    group = group + ",DATEPART(" + count_group + ",call_adddate) as datetime from db_call with (nolock) " + where.where + " group by DATEPART(" + count_group + ",call_adddate)";
                    group = group + ") as tmp2";
                    orderStr = "order by count_name asc";
                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    // count_name here holds truncated style 120 text, so ascending string order is
                    // also time order, e.g. "2020-05" before "2020-06".
                    col = col + ",datetime as count_name";
                    group = group + ",CONVERT(VARCHAR(" + count_group + "), call_adddate, 120) as datetime from db_call with (nolock) " + where.where + " group by CONVERT(VARCHAR(" + count_group + "), call_adddate, 120)";
                    group = group + ") as tmp2";
                    orderStr = "order by count_name asc";
                }
                else if (count_group == "call_store")
                {
                    // With distinct=1 each call_tel counts once, keeping its row with the highest
                    // call_yuding, as in CallPage.
                    col = col + ",call_store,store_name as count_name";
                    if (whereObj.ContainsKey("distinct") && whereObj["distinct"].ToString() == "1")
                    {
                        group = group + ",call_store from (SELECT *,ROW_NUMBER() OVER (PARTITION BY call_tel ORDER BY call_yuding desc) AS rn FROM db_call with (nolock) " + where.where + ") as tmp where rn=1 group by call_store";
                    }
                    else
                    {
                        group = group + ",call_store from db_call with (nolock) " + where.where + " group by call_store";
                    }
                    group = group + ") as tmp2 left join db_store with (nolock) on store_id=call_store";
                }
                else if (count_group == "call_login")
                {
                    // For login, member and reason groupings the caller's orderStr is kept.
                    col = col + ",call_login,login_name as count_name";
                    group = group + ",call_login from db_call with (nolock) " + where.where + " group by call_login";
                    group = group + ") as tmp2 left join db_login with (nolock) on login_id=call_login";
                }
                else if (count_group == "call_member")
                {
                    col = col + ",call_member,member_name as count_name";
                    group = group + ",call_member from db_call with (nolock) " + where.where + " group by call_member";
                    group = group + ") as tmp2 left join db_member with (nolock) on member_id=call_member";
                }
                else if (count_group == "call_yuanyin")
                {
                    col = col + ",call_yuanyin as count_name";
                    group = group + ",call_yuanyin from db_call with (nolock) " + where.where + " group by call_yuanyin";
                    group = group + ") as tmp2";
                }
                // Only the time branches above change orderStr; other groupings order by what the
                // caller passed.
                result.list = DALHelp.SelectBy(datas_index, "", group, col, orderStr, where.para.ToArray());
                result.code = 0;
                result.msg = "";
                return result;
            }
            catch (Exception ex)
            {
                // The full exception text goes only to the system log; the caller gets just the
                // fixed message.
                Log.WriteSysLog(ex.ToString());
                result.code = -1;
                result.msg = "系统错误";
                return result;
            }
            
        }
        /******</来电>********/
        /******<充值>********/
        //order
        public static PageModel OrderPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, String orderStr, string sessionid)
        {
            // Paged order report: aggregates db_order money, point and count columns per chosen
            // group and returns one page plus totals for every aggregated column.
            PageModel pageModel = new PageModel();
            ReturnModel result = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                result = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllBase.loginInfo;
                if (result.code != 0)
                {
                    pageModel.code = result.code;
                    pageModel.msg = result.msg;
                    return pageModel;
                }
            }
            // Unlike CallPage, build and run errors here are caught and returned as code -1.
            try
            {
                String count_group = whereObj["count_group"].ToString();
                string topnum = (whereObj.ContainsKey("topnum")) ? whereObj["topnum"].ToString() : "";
                int topnumValue;
                // Same normalisation as in MemberCountSelect: a non-numeric topnum is dropped and
                // "07" becomes "7".
                topnum = (topnum != "" && int.TryParse(topnum, out topnumValue)) ? topnumValue.ToString() : "";
                WhereModel where = OrderBLL.OrderWhere(whereObj);
                String col = "order_id";
                String col2 = "";
                String group = "";
                group = "(select ";
                if (topnum != "")
                {
                    // TOP limits the grouped rows inside the derived table.
                    group = group + "top " + topnum + " ";
                }
                // col2 lists the fourteen aggregate aliases created below, in the same names,
                // followed by the group columns each branch adds.
                col2 = "numbe,moneysz,moneys,moneysongs,moneyxus,moneyfnumbe,moneyfz,moneyf,moneysongf,pointf,points,xjf,juanf,fapiao";
                group += "count(order_id) as numbe";
                // moneysz sums the amount paid plus the amount given for order_type 2 orders only,
                // e.g. 100 paid plus 20 given adds 120, while a type 1 order adds 0.
                group += ",isnull(sum(case when order_type=2 then order_moneys+order_moneysongs else 0 end),0) as moneysz";
                group += ",isnull(sum(case when order_type=2 then order_moneys else 0 end),0) as moneys";
                group += ",isnull(sum(case when order_type=2 then order_moneysongs else 0 end),0) as moneysongs";
                // moneyxus counts only type 2 amounts whose order_isfirstmoney is 0.
                group += ",isnull(sum(case when order_type=2 and order_isfirstmoney=0 then order_moneys else 0 end),0) as moneyxus";
                // moneyfnumbe counts rows rather than money: the number of order_type 1 orders in
                // the group.
                group += ",isnull(sum(case when order_type=1 then 1 else 0 end),0) as moneyfnumbe";
                // moneyfz adds all five spend parts across every order type, e.g. moneyf 50 +
                // moneysongf 10 + pointf 5 + juanf 0 + xjf 0 = 65.
                group += ",isnull(sum(order_moneyf+order_moneysongf+order_pointf+order_juanf+order_xjf),0) as moneyfz";
                group += ",isnull(sum(order_moneyf),0) as moneyf";
                group += ",isnull(sum(order_moneysongf),0) as moneysongf";
                group += ",isnull(sum(order_pointf),0) as pointf";
                group += ",isnull(sum(order_points),0) as points";
                group += ",isnull(sum(order_xjf),0) as xjf";
                group += ",isnull(sum(order_juanf),0) as juanf";
                group += ",isnull(sum(order_fapiao),0) as fapiao";
                // DATEPART buckets merge matching hours, days or months across dates, as in
                // CallPage.
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    col2 = col2 + ",datetime as count_name";
                    group = group + ",DATEPART(" + count_group + ",order_adddate) as datetime from db_order with (nolock) " + where.where + " group by DATEPART(" + count_group + ",order_adddate)";
                    group = group + ") as tmp2";
                    col = "count_name";
                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    col2 = col2 + ",datetime as count_name";
                    group = group + ",CONVERT(VARCHAR(" + count_group + "), order_adddate, 120) as datetime from db_order with (nolock) " + where.where + " group by CONVERT(VARCHAR(" + count_group + "), order_adddate, 120)";
                    group = group + ") as tmp2";
                    col = "count_name";
                }
                else if (count_group == "memberclass")
                {
                    col2 = col2 + ",member_class,memberclass_name as count_name";
                    // Member class and activity groupings join db_member on order_member inside
                    // the derived table, since db_order is grouped by a member column.
                    group = group + ",member_class from db_order with (nolock) left join db_member with (nolock) on member_id=order_member " + where.where + " group by member_class";
                    group = group + ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class";
                    col = "member_class";
                }
                else if (count_group == "huoyuedu")
                {
                    col2 = col2 + ",member_huoyuedu as count_name";
                    group = group + ",member_huoyuedu from db_order with (nolock) left join db_member with (nolock) on member_id=order_member " + where.where + " group by member_huoyuedu";
                    group = group + ") as tmp2";
                    col = "count_name";
                }
                else if (count_group == "order_store")
                {
                    // order_store and order_storemember are grouped separately but both resolve
                    // their names from db_store.
                    col2 = col2 + ",order_store,store_name as count_name";
                    group = group + ",order_store from db_order with (nolock) " + where.where + " group by order_store";
                    group = group + ") as tmp2 left join db_store with (nolock) on store_id=order_store";
                    col = "order_store";
                }
                else if (count_group == "order_storemember")
                {
                    col2 = col2 + ",order_storemember,store_name as count_name";
                    group = group + ",order_storemember from db_order with (nolock) " + where.where + " group by order_storemember";
                    group = group + ") as tmp2 left join db_store with (nolock) on store_id=order_storemember";
                    col = "order_storemember";
                }
                else if (count_group == "order_login")
                {
                    col2 = col2 + ",order_login,login_name as count_name";
                    group = group + ",order_login from db_order with (nolock) " + where.where + " group by order_login";
                    group = group + ") as tmp2 left join db_login with (nolock) on login_id=order_login";
                    col = "order_login";
                }
                else if (count_group == "order_xjtype")
                {
                    // order_xjtype is its own label.
                    col2 = col2 + ",order_xjtype as count_name";
                    group = group + ",order_xjtype from db_order with (nolock) " + where.where + " group by order_xjtype";
                    group = group + ") as tmp2";
                    col = "count_name";
                }
                else if (count_group == "order_member")
                {
                    // Grouping by member also returns member_code and the member's login name,
                    // joined through member_login after grouping.
                    col2 = col2 + ",order_member,member_name as count_name,member_code,login_name";
                    group = group + ",order_member from db_order with (nolock) " + where.where + " group by order_member";
                    group = group + ") as tmp2 left join db_member with (nolock) on member_id=order_member left join db_login with (nolock) on login_id=member_login";
                    col = "order_member";
                }
                String rm = "";
                // Every aggregate column listed in col2 is totalled; a key missing here would
                // simply not appear in SumInfo.
                Dictionary<String, String> sumd = new Dictionary<String,String>();
                sumd.Add("numbe", "numbe");
                sumd.Add("moneysz", "moneysz");
                sumd.Add("moneys", "moneys");
                sumd.Add("moneysongs", "moneysongs");
                sumd.Add("moneyxus", "moneyxus");
                sumd.Add("moneyfnumbe", "moneyfnumbe");
                sumd.Add("moneyfz", "moneyfz");
                sumd.Add("moneyf", "moneyf");
                sumd.Add("moneysongf", "moneysongf");
                sumd.Add("pointf", "pointf");
                sumd.Add("points", "points");
                sumd.Add("xjf", "xjf");
                sumd.Add("juanf", "juanf");
                sumd.Add("fapiao", "fapiao");
                PageHelp ph = new PageHelp(datas_index);
                ph.PageIndex = page;
                ph.PageSize = limit;
                
                // PageSelectBy receives the derived table, the display list, the caller's
                // orderStr, the totals map and the key column, then fills the paging fields read
                // below.
                ph.PageSelectBy("", group, col2, orderStr, sumd, col, rm, where.para.ToArray());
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
                // This catch returns the full exception text as msg, whereas CallSelect returns a
                // fixed message.
                pageModel.msg = ex.ToString();
                return pageModel;
            }
        }
        /******</充值>********/
    }
}
