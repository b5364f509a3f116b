/*
 * Builds and runs SQL aggregate reports over db_yuding rows, one public static method per report,
 * each returning a ReturnModel whose code is 0 with rows in list, or -1 with a message. When a
 * session id is given, every method first checks it through BLLBase.CheckUserAuthorization and
 * stops on a non-zero code. Most methods get their WHERE text and parameters from YudingWhere,
 * concatenate an inner grouped query into a derived table named tmp2, join lookup tables onto it,
 * and pass the pieces to DALHelp.SelectBy. YudingPinCiCount builds its own filter instead, and
 * YanhuiCount regroups the flat result rows per area in memory.
 */
using System;
using System.Collections.Generic;
using System.Data;
using CyriFen;
using SqlDao;
using Newtonsoft.Json;

namespace BLL
{
    public partial class CountBLL
    {
        /// <summary>
        /// Returns grouped counts and sums over db_yuding, where whereObj["count_group"] picks the
        /// grouping column or date granularity and other whereObj keys pick which aggregate columns
        /// are produced. The method keeps two strings in step: select lists the outer column names,
        /// and from holds the inner grouped query that defines them. A count_group value that none
        /// of the branches below matches leaves from without its closing "as tmp2" before it
        /// reaches SelectBy.
        /// </summary>
        public static ReturnModel YudingSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            // An empty session id skips the authorization check entirely, so the report runs
            // without a login lookup.
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                returnModel = bLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bLLBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }

            // A date the client could not format arrives as the literal text "NaN-NaN-NaN"; it is
            // rejected here, before any SQL is built.
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() == "NaN-NaN-NaN")
            {
                returnModel.code = -1;
                returnModel.msg = "查询日期不正确";
                return returnModel;
            }

            // orderStr is later concatenated into the SQL text and also spliced into the inner
            // query when topnum is set, so the query is only built when DALHelp.IsSafeOrder
            // accepts it.
            if (!DALHelp.IsSafeOrder(orderStr))
            {
                returnModel.code = -1;
                returnModel.msg = "排序参数不正确";
                return returnModel;
            }

            try
            {
                // selfpageid is optional and only matters when it equals "Count_YudingCount113",
                // which switches to the per-store column layout below.
                string selfpageid = "";
                if (whereObj.ContainsKey("selfpageid"))
                {
                    selfpageid = whereObj["selfpageid"].ToString();
                }

                // count_group is read without a ContainsKey check; if it is missing, the
                // KeyNotFoundException is caught below and the caller gets code -1 with the
                // generic system error message.
                string count_group = whereObj["count_group"].ToString();
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
                int topCount;
                // Only text that parses as an int survives, and it is rewritten from the parsed
                // value, so "010" becomes "10" while "abc" becomes "" and no TOP clause is
                // emitted.
                if (topnum != "" && int.TryParse(topnum, out topCount))
                {
                    topnum = topCount.ToString();
                }
                else
                {
                    topnum = "";
                }
                // whereModel.where is appended directly after the FROM/JOIN text in every grouping
                // branch, and whereModel.para supplies the matching parameters to SelectBy.
                WhereModel whereModel = YudingWhere(whereObj);

                string select = "";
                // from opens a derived table; the aggregate columns are appended next, then a
                // branch below adds the grouping column, the FROM/JOIN text and "group by", and
                // finally closes it with ") as tmp2".
                string from = "(select ";
                if (topnum != "")
                {
                    from = from + "top " + topnum + " ";
                }
                // This layout produces one overall count plus one column per active store of the
                // company in whereObj["yuding_company"], so the column set depends on the db_store
                // data at call time.
                if (selfpageid == "Count_YudingCount113")
                {
                    select = "numbe";
                    from += "count(yuding_id) as numbe";
                    //==================查门店====
                    List<Dictionary<string, object>> dicsStore = DALHelp.Selects(datas_index, "select store_id from db_store with (nolock) where store_company=@store_company and store_isok=1 order by store_id"
                        , DBHelper.CreateParameter("store_company", DbType.Int32, whereObj["yuding_company"]));
                    // Each store adds a matching name to select and an expression to from. For
                    // stores 4 and 9, select becomes "numbe,backnumbe_4,backnumbe_9", and
                    // backnumbe_4 counts rows with yuding_store=4 and yuding_statu=-1.
                    for (int i = 0; i < dicsStore.Count; i++)
                    {
                        select = select + ",backnumbe_" + dicsStore[i]["store_id"].ToString();
                        from = from + ",isnull(sum(case when yuding_store=" + dicsStore[i]["store_id"].ToString() + " and yuding_statu=-1 then 1 else 0 end),0) as backnumbe_" + dicsStore[i]["store_id"].ToString();
                    }
                    //==================查门店====
                }
                else
                {
                    // With backcount "yes", numbe counts rows whose yuding_statu is above 2 or
                    // equal to -1, and the three back* columns count only the -1 rows, split by
                    // timing.
                    if (whereObj.ContainsKey("backcount") && whereObj["backcount"].ToString() == "yes")
                    {
                        select = "numbe,backnumbe,backnumbe2n,backnumbe2w";
                        from += "isnull(sum(case when yuding_statu>2 or yuding_statu=-1 then 1 else 0 end),0) as numbe";
                        from += ",isnull(sum(case when yuding_statu=-1 then 1 else 0 end),0) as backnumbe";
                        // backnumbe2n and backnumbe2w split the -1 rows at 120 minutes between
                        // yuding_backdate and yuding_date2: a gap of 90 minutes lands in
                        // backnumbe2n, a gap of 150 in backnumbe2w; a NULL date makes datediff
                        // NULL, so that row lands in neither.
                        from += ",isnull(sum(case when yuding_statu=-1 and datediff(minute, yuding_backdate, yuding_date2)<=120 then 1 else 0 end),0) as backnumbe2n";
                        from += ",isnull(sum(case when yuding_statu=-1 and datediff(minute, yuding_backdate, yuding_date2)>120 then 1 else 0 end),0) as backnumbe2w";
                    }
                    else if (whereObj.ContainsKey("yuding_statu"))
                    {
                        // When a yuding_statu filter is supplied, no status conditions appear in
                        // the sums, so every aggregate covers all rows the WHERE text lets
                        // through.
                        select = "numbe,zuoshu,renshu,money,renshubz,zuoshuyes,renshuyes,numbe1day";
                        from += "count(yuding_id) as numbe";
                        from += ",isnull(sum(yuding_zuoshu),0) as zuoshu";
                        from += ",isnull(sum(yuding_renshu),0) as renshu";
                        from += ",isnull(sum(yuding_money),0) as money";
                        from += ",isnull(sum(yuding_renshubz),0) as renshubz";
                        // zuoshuyes and renshuyes add yuding_zuoshu and yuding_renshu only for
                        // rows with yuding_money above 0; a row with money 0 adds to zuoshu but
                        // not to zuoshuyes.
                        from += ",isnull(sum(case when yuding_money>0 then yuding_zuoshu else 0 end),0) as zuoshuyes";
                        from += ",isnull(sum(case when yuding_money>0 then yuding_renshu else 0 end),0) as renshuyes";
                        // numbe1day counts rows where yuding_date2 falls on a later calendar day
                        // than yuding_adddate; datediff(day) counts date boundaries, so 23:00 to
                        // 01:00 the next day already gives 1.
                        from += ",isnull(sum(case when datediff(day, yuding_adddate, yuding_date2)>0 then 1 else 0 end),0) as numbe1day";
                        // ticheng needs area_zuoave and the store_ticheng columns, which only the
                        // yuding_login1 branch brings in by joining db_store inside the inner
                        // query. With yuding_money 1000, area_zuoave 800 and store_ticheng1 5, the
                        // row adds 1000*5/100 = 50; a NULL rate counts as 0.
                        if (count_group == "yuding_login1")
                        {
                            select += ",ticheng";
                            from += ",isnull(sum(case when yuding_money>=area_zuoave then yuding_money*isnull(store_ticheng1,0)/100 else yuding_money*isnull(store_ticheng2,0)/100 end),0) as ticheng";
                        }

                    }
                    else
                    {
                        //yuding_statu>2 的统计
                        select = "numbe,zuoshu,renshu,money,backzuoshu";
                        // Here numbe counts every matched row, while zuoshu, renshu and money only
                        // add rows with yuding_statu above 2, and backzuoshu adds yuding_zuoshu of
                        // the -1 rows.
                        from += "count(yuding_id) as numbe";
                        from += ",isnull(sum(case when yuding_statu>2 then yuding_zuoshu else 0 end),0) as zuoshu";
                        from += ",isnull(sum(case when yuding_statu>2 then yuding_renshu else 0 end),0) as renshu";
                        from += ",isnull(sum(case when yuding_statu>2 then yuding_money else 0 end),0) as money";
                        from += ",isnull(sum(case when yuding_statu=-1 then yuding_zuoshu else 0 end),0) as backzuoshu";
                    }
                }
                //按月统计
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    // DATEPART returns only the hour, day-of-month or month number, so rows from
                    // different days or months that share that number fall into one group; for
                    // example 5 January and 5 February both count under day 5.
                    select = select + ",datetime as count_name";
                    from = from + ",DATEPART(" + count_group + ",yuding_date) as datetime from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " + whereModel.where + " group by DATEPART(" + count_group + ",yuding_date)";
                    from = from + ") as tmp2";



                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    select = select + ",datetime as count_name";
                    // Style 120 renders yuding_date as "yyyy-mm-dd hh:mi:ss", and VARCHAR(n) cuts
                    // it to the first n characters: 13 gives "2024-03-05 14" (hour), 10 the day, 7
                    // "2024-03" and 4 the year, so each width groups by that period.
                    from = from + ",CONVERT(VARCHAR(" + count_group + "), yuding_date, 120) as datetime from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " + whereModel.where + " group by CONVERT(VARCHAR(" + count_group + "), yuding_date, 120)";
                    from = from + ") as tmp2";
                    // The outer query has no yuding_date column, so any ordering that mentions it
                    // is replaced by ordering on the period text, which sorts chronologically in
                    // this format.
                    if (orderStr.Contains("yuding_date"))
                    {
                        orderStr = "order by count_name asc";
                    }
                }
                else if (count_group == "yuding_leixin")
                {
                    // The inner query groups only by yuding_leixin; leixin_name is attached
                    // afterwards by the join that follows ") as tmp2", so the name is looked up
                    // once per group rather than grouped on.
                    select = select + ",yuding_leixin,leixin_name as count_name";
                    from = from + ",yuding_leixin from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " + whereModel.where + " group by yuding_leixin";
                    if (topnum != "")
                    {
                        // SQL Server accepts ORDER BY in a derived table only together with TOP,
                        // and TOP without it picks arbitrary rows; the caller's "order by x desc"
                        // is reduced to " order by x desc" so the top N follow the same ordering
                        // as the outer query.
                        from = from + " order by" + orderStr.Replace("order by", "");
                    }
                    from = from + ") as tmp2 left join db_leixin with (nolock) on leixin_id=yuding_leixin";
                }
                else if (count_group == "yuding_shiduan")
                {
                    select = select + ",yuding_shiduan as count_name";
                    from = from + ",yuding_shiduan from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " + whereModel.where + " group by yuding_shiduan";
                    if (topnum != "")
                    {
                        from = from + " order by" + orderStr.Replace("order by", "");
                    }
                    from = from + ") as tmp2";
                }
                else if (count_group == "memberclass")
                {
                    select = select + ",member_class,memberclass_name as count_name";
                    // db_member is joined inside the inner query because member_class is needed as
                    // the grouping key, while db_memberclass is joined outside only for the
                    // display name.
                    from = from + ",member_class from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " +
                    " left join db_member with (nolock) on member_id=yuding_member " + whereModel.where + " group by member_class";
                    if (topnum != "")
                    {
                        from = from + " order by" + orderStr.Replace("order by", "");
                    }
                    from = from + ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class";
                }
                else if (count_group == "huoyuedu")
                {
                    // member_huoyuedu is itself used as count_name, so no lookup join follows the
                    // derived table in this branch.
                    select = select + ",member_huoyuedu as count_name";
                    from = from + ",member_huoyuedu from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " +
                    " left join db_member with (nolock) on member_id=yuding_member " + whereModel.where + " group by member_huoyuedu";
                    if (topnum != "")
                    {
                        from = from + " order by" + orderStr.Replace("order by", "");
                    }
                    from = from + ") as tmp2";
                }
                else if (count_group == "yuding_store")
                {
                    select = select + ",yuding_store,store_name as count_name";
                    from = from + ",yuding_store from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " + whereModel.where + " group by yuding_store";
                    if (topnum != "")
                    {
                        from = from + " order by" + orderStr.Replace("order by", "");
                    }
                    from = from + ") as tmp2 left join db_store with (nolock) on store_id=yuding_store";
                }
                else if (count_group == "yuding_login")
                {
                    select = select + ",yuding_login,login_name as count_name";
                    from = from + ",yuding_login from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " + whereModel.where + " group by yuding_login";
                    if (topnum != "")
                    {
                        from = from + " order by" + orderStr.Replace("order by", "");
                    }
                    from = from + ") as tmp2 left join db_login with (nolock) on login_id=yuding_login";
                }
                else if (count_group == "yuding_laiyuan")
                {
                    select = select + ",yuding_laiyuan,person_name as count_name";
                    from = from + ",yuding_laiyuan from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " + whereModel.where + " group by yuding_laiyuan";
                    if (topnum != "")
                    {
                        from = from + " order by" + orderStr.Replace("order by", "");
                    }
                    from = from + ") as tmp2 left join db_person with (nolock) on person_id=yuding_laiyuan";
                }
                else if (count_group == "yuding_login1")
                {
                    select = select + ",yuding_login1,login_name as count_name";
                    from = from + ",yuding_login1 from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " +
                    " left join db_store with (nolock) on store_id=yuding_store " + whereModel.where + " group by yuding_login1";
                    if (topnum != "")
                    {
                        // The top N here are always the rows with the highest numbe, whatever the
                        // caller asked for, and the outer order is forced the same way on the next
                        // assignment.
                        from = from + " order by numbe desc";
                    }
                    from = from + ") as tmp2 left join db_login with (nolock) on login_id=yuding_login1";
                    orderStr = "order by numbe desc";
                }
                else if (count_group == "login1class")
                {
                    select = select + ",login_class as count_name";
                    from = from + ",login_class from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " +
                    " left join db_login with (nolock) on login_id=yuding_login1 " + whereModel.where + " group by login_class";
                    if (topnum != "")
                    {
                        from = from + " order by" + orderStr.Replace("order by", "");
                    }
                    from = from + ") as tmp2";
                }
                else if (count_group == "yuding_member")
                {
                    // Member details come from joins outside the derived table; store_name and
                    // login_name here belong to the member's own member_store and member_login,
                    // not to the booking's store or login.
                    select = select + ",yuding_member,member_name as count_name,member_code,store_name,login_name";
                    from = from + ",yuding_member from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " + whereModel.where + " group by yuding_member";
                    if (topnum != "")
                    {
                        from = from + " order by" + orderStr.Replace("order by", "");
                    }
                    from = from + ") as tmp2 left join db_member with (nolock) on member_id=yuding_member left join db_store with (nolock) on store_id=member_store left join db_login with (nolock) on login_id=member_login";
                }
                else if (count_group == "yuding_company")
                {
                    // The display name for each yuding_company group is taken from company_pinpai
                    // in db_company.
                    select = select + ",yuding_company,company_pinpai as count_name";
                    from = from + ",yuding_company from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " + whereModel.where + " group by yuding_company";
                    if (topnum != "")
                    {
                        from = from + " order by" + orderStr.Replace("order by", "");
                    }
                    from = from + ") as tmp2 left join db_company with (nolock) on company_id=yuding_company";
                }
                else if (count_group == "yuding_backyy")
                {
                    select = select + ",yuding_backyy as count_name";
                    from = from + ",yuding_backyy from db_yuding with (nolock) " +
                    " left join db_leixin with (nolock) on leixin_id=yuding_leixin" +
                    " left join db_area with (nolock) on area_id=yuding_area " + whereModel.where + " group by yuding_backyy";
                    if (topnum != "")
                    {
                        from = from + " order by" + orderStr.Replace("order by", "");
                    }
                    from = from + ") as tmp2";
                }

                // The first argument passed is "", the derived-table text goes in as the source,
                // select as the outer column list and orderStr as the ordering, with the
                // parameters YudingWhere produced.
                returnModel.list = DALHelp.SelectBy(datas_index, "", from, select, orderStr, whereModel.para.ToArray());
                returnModel.code = 0;
                returnModel.msg = "";
                return returnModel;
            }
            catch (Exception ex)
            {
                // Any failure while building or running the query, including a missing whereObj
                // key, is logged in full and reported to the caller only as code -1 with the
                // generic message.
                Log.WriteSysLog(ex.ToString());
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }

        /// <summary>
        /// 预订统计
        /// </summary>
        public static ReturnModel YudingCountIndex(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Produces counts, zuoshu and renshu sums per yuding_shiduan slot for one store,
            // grouped by a date part or date prefix. The '午餐' columns are always present; the
            // other four slots depend on flags in the store row.
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                returnModel = bLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bLLBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() == "NaN-NaN-NaN")
            {
                returnModel.code = -1;
                returnModel.msg = "查询日期不正确";
                return returnModel;
            }

            // The store row is fetched with whereObj["yuding_store"], which must be present; its
            // store_shiduan1 to store_shiduan5 flags decide which slot columns are aggregated.
            Dictionary<string, object> dicStore = StoreDao.StoreByID(datas_index, whereObj["yuding_store"].ToString(), true);

            try
            {
                string count_group = whereObj["count_group"].ToString();
                WhereModel whereModel = YudingWhere(whereObj);

                string select = "";
                string from = "(select ";
                // Suffix 2 marks the '午餐' slot; suffixes 3, 4, 5 and 1 follow for '下午茶', '晚餐',
                // '宵夜' and '上午'.
                select = "numbe2,zuoshu2,renshu2";
                from += "isnull(sum(case when yuding_shiduan='午餐' then 1 else 0 end),0) as numbe2";
                from += ",isnull(sum(case when yuding_shiduan='午餐' then yuding_zuoshu else 0 end),0) as zuoshu2";
                from += ",isnull(sum(case when yuding_shiduan='午餐' then yuding_renshu else 0 end),0) as renshu2";
                // Convert.ToInt16 accepts the flag as any numeric value; only 1 turns the slot on.
                if (Convert.ToInt16(dicStore["store_shiduan3"]) == 1)
                {
                    select = select + ",numbe3,zuoshu3,renshu3";
                    from += ",isnull(sum(case when yuding_shiduan='下午茶' then 1 else 0 end),0) as numbe3";
                    from += ",isnull(sum(case when yuding_shiduan='下午茶' then yuding_zuoshu else 0 end),0) as zuoshu3";
                    from += ",isnull(sum(case when yuding_shiduan='下午茶' then yuding_renshu else 0 end),0) as renshu3";
                }
                else
                {
                    // For a slot that is switched off, the outer select emits constant zeros under
                    // the same names, so callers always receive all fifteen slot columns whatever
                    // the store settings.
                    select = select + ",0 as numbe3,0 as zuoshu3,0 as renshu3";
                }
                if (Convert.ToInt16(dicStore["store_shiduan4"]) == 1)
                {
                    select = select + ",numbe4,zuoshu4,renshu4";
                    from += ",isnull(sum(case when yuding_shiduan='晚餐' then 1 else 0 end),0) as numbe4";
                    from += ",isnull(sum(case when yuding_shiduan='晚餐' then yuding_zuoshu else 0 end),0) as zuoshu4";
                    from += ",isnull(sum(case when yuding_shiduan='晚餐' then yuding_renshu else 0 end),0) as renshu4";
                }
                else
                {
                    select = select + ",0 as numbe4,0 as zuoshu4,0 as renshu4";
                }
                if (Convert.ToInt16(dicStore["store_shiduan5"]) == 1)
                {
                    select = select + ",numbe5,zuoshu5,renshu5";
                    from += ",isnull(sum(case when yuding_shiduan='宵夜' then 1 else 0 end),0) as numbe5";
                    from += ",isnull(sum(case when yuding_shiduan='宵夜' then yuding_zuoshu else 0 end),0) as zuoshu5";
                    from += ",isnull(sum(case when yuding_shiduan='宵夜' then yuding_renshu else 0 end),0) as renshu5";
                }
                else
                {
                    select = select + ",0 as numbe5,0 as zuoshu5,0 as renshu5";
                }
                if (Convert.ToInt16(dicStore["store_shiduan1"]) == 1)
                {
                    select = select + ",numbe1,zuoshu1,renshu1";
                    from += ",isnull(sum(case when yuding_shiduan='上午' then 1 else 0 end),0) as numbe1";
                    from += ",isnull(sum(case when yuding_shiduan='上午' then yuding_zuoshu else 0 end),0) as zuoshu1";
                    from += ",isnull(sum(case when yuding_shiduan='上午' then yuding_renshu else 0 end),0) as renshu1";
                }
                else
                {
                    select = select + ",0 as numbe1,0 as zuoshu1,0 as renshu1";
                }
                //按月统计
                if (count_group == "hh" || count_group == "dd" || count_group == "MM")
                {
                    // Unlike YudingSelect, the inner query here joins no lookup tables, so the
                    // WHERE text from YudingWhere can only reference db_yuding columns in this
                    // method.
                    select = select + ",datetime as count_name";
                    from = from + ",DATEPART(" + count_group + ",yuding_date) as datetime from db_yuding with (nolock) " + whereModel.where + " group by DATEPART(" + count_group + ",yuding_date)";
                    from = from + ") as tmp2";
                    // Date groups are always returned in ascending count_name order; the caller's
                    // orderStr is discarded in both date branches.
                    orderStr = "order by count_name asc";

                }
                else if (count_group == "13" || count_group == "10" || count_group == "7" || count_group == "4")
                {
                    select = select + ",datetime as count_name";
                    from = from + ",CONVERT(VARCHAR(" + count_group + "), yuding_date, 120) as datetime from db_yuding with (nolock) " + whereModel.where + " group by CONVERT(VARCHAR(" + count_group + "), yuding_date, 120)";
                    from = from + ") as tmp2";
                    // The "yyyy-mm-dd..." prefixes sort the same as text and as dates, so
                    // ascending count_name is chronological order.
                    orderStr = "order by count_name asc";
                }

                returnModel.list = DALHelp.SelectBy(datas_index, "", from, select, orderStr, whereModel.para.ToArray());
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
        /// 预订统计2 只按门店统计
        /// </summary>
        public static ReturnModel YudingCountIndex2(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns the row count and yuding_money total per yuding_store, with no date grouping
            // and no store lookup join.
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                returnModel = bLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bLLBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }

            try
            {
                // Unlike the other methods, the "NaN-NaN-NaN" date check and the IsSafeOrder check
                // are not applied here before whereObj and orderStr are used.
                WhereModel whereModel = YudingWhere(whereObj);
                string select = "";
                string from = "(select ";
                select = "numbe,money";
                from += "count(yuding_id) as numbe";
                from += ",isnull(sum(yuding_money),0) as money";

                select = select + ",yuding_store";
                // yuding_store is returned as a raw id column; the outer query adds no store name.
                from = from + ",yuding_store from db_yuding with (nolock) " + whereModel.where + " group by yuding_store";
                from = from + ") as tmp2";

                // The caller's orderStr is passed through unchanged and can only reference numbe,
                // money or yuding_store.
                returnModel.list = DALHelp.SelectBy(datas_index, "", from, select, orderStr, whereModel.para.ToArray());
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
        /// 预订统计
        /// </summary>
        public static ReturnModel YanhuiCount(int datas_index, Dictionary<string, object> whereObj, string area_type, string orderStr, string sessionid)
        {
            // Returns, for one store, per-area lists of day-of-month rows with count, zuoshu,
            // money and moneyd per yuding_shiduan slot; area_type optionally narrows the areas.
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                returnModel = bLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bLLBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }

            // lists is the final nested result: one dictionary per area holding area_id, area_name
            // and a list of that area's rows.
            List<Dictionary<string, object>> lists = new List<Dictionary<string, object>>();

            try
            {
                WhereModel whereModel = YudingWhere(whereObj);

                string whereAdd = "";
                // Without a store the method returns code 0 with an empty list rather than an
                // error, and no query runs.
                if (whereObj.ContainsKey("yuding_store") && whereObj["yuding_store"].ToString() != "")
                {
                    whereAdd = whereAdd + " and area_store=@yuding_store";
                }
                else
                {
                    returnModel.list = lists;
                    returnModel.code = 0;
                    returnModel.msg = "";
                    return returnModel;
                }
                // An empty area_type leaves the area type unfiltered; otherwise it is passed as an
                // Int16 parameter, so non-numeric text fails the conversion and reaches the catch
                // block.
                if (area_type != "")
                {
                    whereAdd = whereAdd + " and area_type=@area_type";
                    whereModel.para.Add(DBHelper.CreateParameter("area_type", DbType.Int16, area_type));
                }

                // The store row's slot flags decide which optional money columns are computed;
                // unlike YudingCountIndex, disabled slots get no zero columns here, so the row
                // shape varies by store.
                Dictionary<string, object> dicStore = StoreDao.StoreByID(datas_index, whereObj["yuding_store"].ToString(), true);

                // The '午餐' columns (suffix 2) and the '晚餐' columns (suffix 4) are always present;
                // suffixes 3, 5 and 1 are added only when the store enables them.
                string select = "area_id,area_name,numbe2,zuoshu2,money2,moneyd2,numbe4,zuoshu4,money4,moneyd4";
                string from = "(select ";
                from += "isnull(sum(case when yuding_shiduan='午餐' then 1 else 0 end),0) as numbe2";
                from += ",isnull(sum(case when yuding_shiduan='午餐' then yuding_zuoshu else 0 end),0) as zuoshu2";
                from += ",isnull(sum(case when yuding_shiduan='午餐' then yuding_money else 0 end),0) as money2";
                from += ",isnull(sum(case when yuding_shiduan='午餐' then yuding_moneyd else 0 end),0) as moneyd2";
                if (Convert.ToInt16(dicStore["store_shiduan3"]) == 1)
                {
                    select = select + ",numbe3,zuoshu3,money3,moneyd3";
                    from += ",isnull(sum(case when yuding_shiduan='下午茶' then 1 else 0 end),0) as numbe3";
                    from += ",isnull(sum(case when yuding_shiduan='下午茶' then yuding_zuoshu else 0 end),0) as zuoshu3";
                    from += ",isnull(sum(case when yuding_shiduan='下午茶' then yuding_money else 0 end),0) as money3";
                    from += ",isnull(sum(case when yuding_shiduan='下午茶' then yuding_moneyd else 0 end),0) as moneyd3";
                }
                from += ",isnull(sum(case when yuding_shiduan='晚餐' then 1 else 0 end),0) as numbe4";
                // The '晚餐' sums are added unconditionally here, even though store_shiduan4 is
                // checked in YudingCountIndex.
                from += ",isnull(sum(case when yuding_shiduan='晚餐' then yuding_zuoshu else 0 end),0) as zuoshu4";
                from += ",isnull(sum(case when yuding_shiduan='晚餐' then yuding_money else 0 end),0) as money4";
                from += ",isnull(sum(case when yuding_shiduan='晚餐' then yuding_moneyd else 0 end),0) as moneyd4";
                if (Convert.ToInt16(dicStore["store_shiduan5"]) == 1)
                {
                    select = select + ",numbe5,zuoshu5,money5,moneyd5";
                    from += ",isnull(sum(case when yuding_shiduan='宵夜' then 1 else 0 end),0) as numbe5";
                    from += ",isnull(sum(case when yuding_shiduan='宵夜' then yuding_zuoshu else 0 end),0) as zuoshu5";
                    from += ",isnull(sum(case when yuding_shiduan='宵夜' then yuding_money else 0 end),0) as money5";
                    from += ",isnull(sum(case when yuding_shiduan='宵夜' then yuding_moneyd else 0 end),0) as moneyd5";
                }
                if (Convert.ToInt16(dicStore["store_shiduan1"]) == 1)
                {
                    select = select + ",numbe1,zuoshu1,money1,moneyd1";
                    from += ",isnull(sum(case when yuding_shiduan='上午' then 1 else 0 end),0) as numbe1";
                    from += ",isnull(sum(case when yuding_shiduan='上午' then yuding_zuoshu else 0 end),0) as zuoshu1";
                    from += ",isnull(sum(case when yuding_shiduan='上午' then yuding_money else 0 end),0) as money1";
                    from += ",isnull(sum(case when yuding_shiduan='上午' then yuding_moneyd else 0 end),0) as moneyd1";
                }

                select = select + ",datetime as count_name";
                // STRING_SPLIT turns yuding_areas into one row per comma-separated id, so a row
                // with "3,7" is counted in full under area '3' and again under area '7'; grouping
                // is by that id and day of month.
                from = from + ",DATEPART(dd,yuding_date) as datetime,value as area from db_yuding with (nolock) cross apply STRING_SPLIT(yuding_areas,',') " + whereModel.where + " group by value,DATEPART(dd,yuding_date)";
                // The split value is text and is matched against area_id after the grouping; the
                // outer WHERE keeps only active areas, then the store and optional area_type
                // conditions.
                from = from + ") as tmp2 left join db_area with (nolock) on area_id=area where area_isok=1" + whereAdd;
                // Ordering by area first puts all rows of one area together, which the grouping
                // loop below relies on only for the order rows appear in each list.
                orderStr = "order by area,count_name asc";

                // list is flat, one row per area and day; the loop regroups it by area_id so the
                // caller gets one entry per area.
                List<Dictionary<string, object>> list = DALHelp.SelectBy(datas_index, "", from, select, orderStr, whereModel.para.ToArray());
                foreach (Dictionary<string, object> item in list)
                {
                    // Matching compares ToString values, so ids read as different numeric types
                    // still match; the search is linear over the areas seen so far.
                    int index = lists.FindIndex(B => B["area_id"].ToString() == item["area_id"].ToString());
                    if (index == -1)
                    {
                        // The first row of an area creates its entry, and area_id and area_name
                        // are copied from that row.
                        Dictionary<string, object> dic = new Dictionary<string, object>();
                        List<Dictionary<string, object>> lists2 = new List<Dictionary<string, object>>();
                        lists2.Add(item);

                        dic["area_id"] = item["area_id"];
                        dic["area_name"] = item["area_name"];
                        dic["list"] = lists2;
                        lists.Add(dic);
                    }
                    else
                    {
                        // Later rows of the same area are appended to the list already stored in
                        // that entry.
                        List<Dictionary<string, object>> lists2 = (List<Dictionary<string, object>>)lists[index]["list"];
                        lists2.Add(item);
                        lists[index]["list"] = lists2;
                    }
                }
                returnModel.list = lists;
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
        /// 会员消费频次统计
        /// </summary>
        public static ReturnModel YudingPinCiCount(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Counts members by how many qualifying rows they have: one, two, or more than two,
            // per store or per yuding_login1. The filter is built here rather than by YudingWhere.
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                returnModel = bLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bLLBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }

            try
            {
                // Any count_group other than "store" falls through to the yuding_login1 grouping.
                string count_group = whereObj["count_group"].ToString();
                // Parsed the same way as in YudingSelect; only an integer's text is kept for the
                // TOP clause.
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
                int topCount;
                if (topnum != "" && int.TryParse(topnum, out topCount))
                {
                    topnum = topCount.ToString();
                }
                else
                {
                    topnum = "";
                }

                // Each condition is added with a leading " and", and the prefix is swapped for
                // "where" once all conditions are in.
                string where = "";
                List<IDbDataParameter> para = new List<IDbDataParameter>();

                // Both date bounds are inclusive, and each is applied only when its key holds
                // non-empty text.
                if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
                {
                    where = where + " and yuding_date>=@startdate";
                    para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                }
                if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
                {
                    where = where + " and yuding_date<=@enddate";
                    para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
                }
                // Without a company the filter adds "1=2", which matches no rows, so the report
                // comes back empty instead of spanning every company.
                if (whereObj.ContainsKey("company") && whereObj["company"].ToString() != "")
                {
                    where = where + " and yuding_company=@company";
                    para.Add(DBHelper.CreateParameter("company", DbType.Int32, whereObj["company"]));
                }
                else
                {
                    where = where + " and 1=2";
                }
                if (whereObj.ContainsKey("store") && whereObj["store"].ToString() != "")
                {
                    where = where + " and yuding_store=@store";
                    // The store filter is optional; when absent, all stores of the company are
                    // counted.
                    para.Add(DBHelper.CreateParameter("store", DbType.Int32, whereObj["store"]));
                }
                where = where + " and yuding_statu>2 and yuding_statu<>9 and yuding_member>0";
                // The status clause is always appended, so this test is always true. Substring(4)
                // drops the first four characters " and"; for example " and
                // yuding_company=@company and ..." becomes "where yuding_company=@company and
                // ...".
                if (where.Length > 5)
                {
                    where = "where" + where.Substring(4, where.Length - 4);
                }

                // one, two and three are the numbers of members with exactly 1, exactly 2, and
                // more than 2 matching rows in a group.
                string select = "one,two,three";

                if (count_group == "store")
                {
                    select = select + ",store_name as count_name";
                }
                else
                {
                    select = select + ",login_name as count_name";
                }

                string from = "(select ";
                // Here TOP is put on the outer select list, unlike YudingSelect, where it is
                // placed inside the derived table.
                if (topnum != "")
                {
                    select = "top " + topnum + " " + select;
                }
                from += "sum(one) as one,sum(two) as two,sum(three) as three";
                // The middle level sums one, two and three per group column and exposes that
                // column for the lookup join.
                if (count_group == "store")
                {
                    from = from + ",yuding_store";
                }
                else
                {
                    from = from + ",yuding_login1";
                }

                from += " from (select ";
                // The innermost query counts rows per group column and member as memberfnumbe; the
                // next level turns each count into a 1 in exactly one of one, two or three. Two
                // members with 1 and 4 rows in store 5 give one=1, two=0, three=1.
                if (count_group == "store")
                {
                    from += "yuding_store";
                    from += ",isnull(sum(case when memberfnumbe=1 then 1 else 0 end),0) as one";
                    from += ",isnull(sum(case when memberfnumbe=2 then 1 else 0 end),0) as two";
                    from += ",isnull(sum(case when memberfnumbe>2 then 1 else 0 end),0) as three";

                    from += " from (";
                    from += "select yuding_store,yuding_member";
                    // Because yuding_member>0 is in the filter, COUNT(yuding_member) counts every
                    // row in the group and is always at least 1.
                    from += ",isnull(COUNT(yuding_member),0) as memberfnumbe";
                    from += " from db_yuding With (nolock)";
                    from = from + " " + where + " group by yuding_store,yuding_member) as tmp3";
                    from += " group by yuding_store";
                    // db_store is joined without nolock, unlike the other lookup joins in this
                    // class; it only supplies store_name for count_name.
                    from += ") as tmp4 group by yuding_store) as tmp4_2 left join db_store on store_id=yuding_store";
                }
                else
                {
                    from += "yuding_login1";
                    from += ",isnull(sum(case when memberfnumbe=1 then 1 else 0 end),0) as one";
                    from += ",isnull(sum(case when memberfnumbe=2 then 1 else 0 end),0) as two";
                    from += ",isnull(sum(case when memberfnumbe>2 then 1 else 0 end),0) as three";

                    from += " from (";
                    from += "select yuding_login1,yuding_member";
                    from += ",isnull(COUNT(yuding_member),0) as memberfnumbe";
                    from += " from db_yuding With (nolock)";
                    from = from + " " + where + " group by yuding_login1,yuding_member) as tmp3";
                    from += " group by yuding_login1";
                    from += ") as tmp4 group by yuding_login1) as tmp4_2 left join db_login on login_id=yuding_login1";
                }

                // The parameters passed are the ones built in this method, and orderStr can
                // reference one, two, three or count_name.
                returnModel.list = DALHelp.SelectBy(datas_index, "", from, select, orderStr, para.ToArray());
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
    }
}
