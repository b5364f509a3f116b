/*
 * Produces statistics for the app dashboard from booking and member tables. SystemCount counts a
 * company's members. YudingWhere turns a dictionary of optional filters into a SQL where clause
 * plus its parameter list. YudingPage calls YudingWhere, places that clause inside an aggregate
 * subquery grouped by the dimension named in count_group, and passes the subquery to PageHelp for
 * paging and totals. It then adds each row's percentage share of the total. The where clause
 * refers to columns of db_yuding, db_leixin and db_area, so it fits only queries that join those
 * tables, as every YudingPage branch does.
 */
using Newtonsoft.Json.Linq;
using CyriFen;
using Sms;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Security.Cryptography;
using SqlDao;

namespace BLL
{
    // app端图标统计
    public partial class CountBLL
    {
        #region APP系统统计

        /// <summary>
        /// Returns code 0 and an empty message in every case; result.data is filled only when
        /// company is non-empty, otherwise it keeps whatever default ReturnModel gives it.
        /// </summary>
        public static ReturnModel SystemCount(int datas_index, string company, string company_jt)
        {
            ReturnModel result = new ReturnModel();

            DateTime nowdate = DateTime.Now;
            DateTime startweekdate = nowdate.AddDays(1 - Convert.ToInt32(nowdate.DayOfWeek.ToString("d"))); //本周周一
            DateTime endweekdate = startweekdate.AddDays(6);  //本周周日
            DateTime startmonthdate = nowdate.AddDays(1 - nowdate.Day);  //本月月初
            DateTime startmonthdatebefore = startmonthdate.AddDays(-1).AddDays(1 - startmonthdate.AddDays(-1).Day); //上个月月初
            DateTime endmonthdate = startmonthdate.AddMonths(1).AddDays(-1);  //本月月末
            string nowdatestr = "";
            if (startmonthdate.AddDays(-1).Day < nowdate.Day)
            {
                nowdatestr = startmonthdate.AddDays(-1).ToString("yyyy-MM") + "-" + startmonthdate.AddDays(-1).ToString("dd")
                    + " " + nowdate.ToString("HH:mm:ss");
            }
            else
            {
                nowdatestr = startmonthdate.AddDays(-1).ToString("yyyy-MM") + "-" + nowdate.ToString("dd HH:mm:ss");
            }

            // Both counts run only for a non-empty company string; the string is sent as an Int32
            // parameter, so the database layer is left to convert it.
            if (company != "")
            {
                // 顾客
                string m_all = DBHelper.DBNList[datas_index].ExecuteScalar(@"select count(member_id) from db_member with (nolock) where member_company=@company",
                    DBHelper.CreateParameter("company", DbType.Int32, company));
                // The startdate parameter is today's date formatted yyyy-MM-dd, which carries no
                // time part, so this counts members whose member_adddate falls at or after
                // midnight today.
                string m1 = DBHelper.DBNList[datas_index].ExecuteScalar(@"select count(member_id) from db_member with (nolock) where member_adddate>=@startdate and member_company=@company",
                    DBHelper.CreateParameter("company", DbType.Int32, company),
                    DBHelper.CreateParameter("startdate", DbType.DateTime, nowdate.ToString("yyyy-MM-dd")));
                string m2 = "0";
                string m3 = "0";
                string m4 = "0";
                string m5 = "0";
                string m6 = "0";
                string m7 = "0";

                // Member counts are returned as int and the zuoshu figures as decimal, so callers
                // see numbers rather than strings; the month keys carry the fixed string values
                // assigned just above.
                result.data = new Dictionary<string, object>
                {
                    { "memberall", Convert.ToInt32(m_all) },//累计
                    { "membertoday", Convert.ToInt32(m1) },//今日
                    { "membermonth", Convert.ToInt32(m2) },//本月
                    { "membermonthbefore", Convert.ToInt32(m3) },//上月
                    { "zuoshumonth", Convert.ToDecimal(m4) },//本月
                    { "zuoshumonthbefore", Convert.ToDecimal(m5) },//上月
                    { "backzuoshumonth", Convert.ToDecimal(m6) },//本月
                    { "backzuoshumonthbefore", Convert.ToDecimal(m7) },//上月
                };

            }

            result.code = 0;
            result.msg = "";
            return result;
        }
        #endregion

        #region 订台Where
        /// <summary>
        /// Each active filter appends a fragment that begins with " and " and, where it has one,
        /// adds a matching parameter to result.para. The fragments are joined at the end into a
        /// single where clause. A filter is applied only when its key exists and its value's
        /// ToString() is non-empty; a key mapped to a null value makes ToString() throw a
        /// NullReferenceException. The returned clause and parameters are consumed by YudingPage.
        /// </summary>
        public static WhereModel YudingWhere(Dictionary<string, object> whereObj)
        {
            WhereModel result = new WhereModel();

            StringBuilder strSql = new StringBuilder();

            // datefield chooses which date column startdate and enddate are compared against,
            // defaulting to yuding_date when the key is missing or empty.
            string datefield = "yuding_date";
            if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "")
            {
                datefield = whereObj["datefield"].ToString();
            }
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                // Only the four listed column names produce a condition, so a datefield value from
                // the caller is never written into the SQL; any other value appends nothing,
                // although the startdate parameter is still added.
                if (datefield == "yuding_date")
                {
                    strSql.Append(" and yuding_date>=@startdate");
                }
                else if (datefield == "yuding_adddate")
                {
                    strSql.Append(" and yuding_adddate>=@startdate");
                }
                else if (datefield == "yuding_moneyddate")
                {
                    strSql.Append(" and yuding_moneyddate>=@startdate");
                }
                else if (datefield == "yuding_moneydbackdate")
                {
                    strSql.Append(" and yuding_moneydbackdate>=@startdate");
                }
                result.para.Add(DBHelper.CreateParameter("startdate", System.Data.DbType.DateTime, whereObj["startdate"]));
            }
            // Mirrors the startdate block with <= and the enddate parameter; both bounds use the
            // same datefield column.
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                if (datefield == "yuding_date")
                {
                    strSql.Append(" and yuding_date<=@enddate");
                }
                else if (datefield == "yuding_adddate")
                {
                    strSql.Append(" and yuding_adddate<=@enddate");
                }
                else if (datefield == "yuding_moneyddate")
                {
                    strSql.Append(" and yuding_moneyddate<=@enddate");
                }
                else if (datefield == "yuding_moneydbackdate")
                {
                    strSql.Append(" and yuding_moneydbackdate<=@enddate");
                }
                result.para.Add(DBHelper.CreateParameter("enddate", System.Data.DbType.DateTime, whereObj["enddate"]));
            }
            // Company, store and member are exact Int32 matches; a value that cannot be converted
            // to Int32 fails when the command runs, not here.
            if (whereObj.ContainsKey("yuding_company") && whereObj["yuding_company"].ToString() != "")
            {
                strSql.Append(" and yuding_company=@yuding_company");
                result.para.Add(DBHelper.CreateParameter("yuding_company", System.Data.DbType.Int32, whereObj["yuding_company"]));
            }
            if (whereObj.ContainsKey("yuding_store") && whereObj["yuding_store"].ToString() != "")
            {
                strSql.Append(" and yuding_store=@yuding_store");
                result.para.Add(DBHelper.CreateParameter("yuding_store", System.Data.DbType.Int32, whereObj["yuding_store"]));
            }
            if (whereObj.ContainsKey("yuding_member") && whereObj["yuding_member"].ToString() != "")
            {
                strSql.Append(" and yuding_member=@yuding_member");
                result.para.Add(DBHelper.CreateParameter("yuding_member", System.Data.DbType.Int32, whereObj["yuding_member"]));
            }
            // memberhave accepts only "yes" (yuding_member>0) or "no" (yuding_member=0); any other
            // non-empty value adds no condition.
            if (whereObj.ContainsKey("memberhave") && whereObj["memberhave"].ToString() != "")
            {
                if (whereObj["memberhave"].ToString() == "yes")
                {
                    strSql.Append(" and yuding_member>0");
                }
                else if (whereObj["memberhave"].ToString() == "no")
                {
                    strSql.Append(" and yuding_member=0");
                }
            }
            // area_cate is a db_area column, so this filter only works when the query joins
            // db_area on yuding_area.
            if (whereObj.ContainsKey("area_cate") && whereObj["area_cate"].ToString() != "")
            {
                strSql.Append(" and area_cate=@area_cate");
                result.para.Add(DBHelper.CreateParameter("area_cate", System.Data.DbType.Int32, whereObj["area_cate"]));
            }
            if (whereObj.ContainsKey("area_id") && whereObj["area_id"].ToString() != "")
            {
                // yuding_areas holds a comma-separated id list; wrapping both the list and the
                // needle in commas matches whole ids only. Example: area_id 5 becomes ",5,", and
                // the stored "3,15,7" becomes ",3,15,7,", which contains ",15," but not ",5,", so
                // the row is excluded.
                strSql.Append(" and charindex(@area_id, ','+yuding_areas+',')>0");
                result.para.Add(DBHelper.CreateParameter("area_id", System.Data.DbType.String, "," + whereObj["area_id"].ToString() + ","));
            }
            if (whereObj.ContainsKey("yuding_login1") && whereObj["yuding_login1"].ToString() != "")
            {
                strSql.Append(" and yuding_login1=@yuding_login1");
                result.para.Add(DBHelper.CreateParameter("yuding_login1", System.Data.DbType.Int32, whereObj["yuding_login1"]));
            }
            if (whereObj.ContainsKey("yuding_personw") && whereObj["yuding_personw"].ToString() != "")
            {
                strSql.Append(" and yuding_personw=@yuding_personw");
                result.para.Add(DBHelper.CreateParameter("yuding_personw", System.Data.DbType.Int32, whereObj["yuding_personw"]));
            }
            if (whereObj.ContainsKey("yuding_login2") && whereObj["yuding_login2"].ToString() != "")
            {
                strSql.Append(" and yuding_login2=@yuding_login2");
                result.para.Add(DBHelper.CreateParameter("yuding_login2", System.Data.DbType.Int32, whereObj["yuding_login2"]));
            }
            if (whereObj.ContainsKey("yuding_login3") && whereObj["yuding_login3"].ToString() != "")
            {
                strSql.Append(" and yuding_login3=@yuding_login3");
                result.para.Add(DBHelper.CreateParameter("yuding_login3", System.Data.DbType.Int32, whereObj["yuding_login3"]));
            }
            if (whereObj.ContainsKey("yuding_leixin") && whereObj["yuding_leixin"].ToString() != "")
            {
                // The needle ",X," is searched for in ','+leixin_id+leixin_path. The row therefore
                // matches when X appears comma-delimited within that string, either as its own
                // leixin_id when leixin_path starts with a comma or as an id listed in
                // leixin_path. Both columns come from the db_leixin join.
                strSql.Append(" and charindex(@yuding_leixin,','+cast(leixin_id as varchar)+leixin_path)>0");
                result.para.Add(DBHelper.CreateParameter("yuding_leixin", System.Data.DbType.String, "," + whereObj["yuding_leixin"].ToString() + ","));
            }
            if (whereObj.ContainsKey("yuding_leixintype") && whereObj["yuding_leixintype"].ToString() != "")
            {
                // The keyword "yanhui" selects every yuding_leixintype above 1; any other value is
                // sent as an Int16 equality parameter.
                if (whereObj["yuding_leixintype"].ToString() == "yanhui")
                {
                    strSql.Append(" and yuding_leixintype>1");
                }
                else
                {
                    strSql.Append(" and yuding_leixintype=@yuding_leixintype");
                    result.para.Add(DBHelper.CreateParameter("yuding_leixintype", System.Data.DbType.Int16, whereObj["yuding_leixintype"]));
                }
            }
            if (whereObj.ContainsKey("yuding_shiduan") && whereObj["yuding_shiduan"].ToString() != "")
            {
                strSql.Append(" and yuding_shiduan=@yuding_shiduan");
                result.para.Add(DBHelper.CreateParameter("yuding_shiduan", System.Data.DbType.String, whereObj["yuding_shiduan"]));
            }
            if (whereObj.ContainsKey("yuding_login") && whereObj["yuding_login"].ToString() != "")
            {
                strSql.Append(" and yuding_login=@yuding_login");
                result.para.Add(DBHelper.CreateParameter("yuding_login", System.Data.DbType.Int32, whereObj["yuding_login"]));
            }
            // yuding_statu accepts keywords or a number. "all", "all1" and "all2" keep statuses
            // above 0, 1 or 2 except 9. "all7" keeps statuses 3 to 6 with yuding_date before
            // today. "moneyd", "moneyd1" and "moneyd2" test yuding_moneyd and yuding_moneydback.
            // Any other value is an Int16 equality.
            if (whereObj.ContainsKey("yuding_statu") && whereObj["yuding_statu"].ToString() != "")
            {
                if (whereObj["yuding_statu"].ToString() == "all")
                {
                    strSql.Append(" and yuding_statu>0 and yuding_statu<>9");
                }
                else if (whereObj["yuding_statu"].ToString() == "all1")
                {
                    strSql.Append(" and yuding_statu>1 and yuding_statu<>9");
                }
                else if (whereObj["yuding_statu"].ToString() == "all2")
                {
                    strSql.Append(" and yuding_statu>2 and yuding_statu<>9");
                }
                else if (whereObj["yuding_statu"].ToString() == "all7")
                {
                    // Today's date is written into the SQL text as a yyyy-MM-dd literal taken from
                    // the server clock, so the comparison is against today's midnight and bookings
                    // dated today are excluded.
                    strSql.Append(" and yuding_statu>2 and yuding_statu<7 and yuding_date<'" + System.DateTime.Now.ToString("yyyy-MM-dd") + "'");
                }
                else if (whereObj["yuding_statu"].ToString() == "moneyd")
                {
                    strSql.Append(" and yuding_moneyd>0");
                }
                else if (whereObj["yuding_statu"].ToString() == "moneyd1")
                {
                    strSql.Append(" and yuding_moneyd>0 and yuding_moneydback=0");
                }
                else if (whereObj["yuding_statu"].ToString() == "moneyd2")
                {
                    strSql.Append(" and yuding_moneyd>0 and yuding_moneydback>0");
                }
                else
                {
                    strSql.Append(" and yuding_statu=@yuding_statu");
                    result.para.Add(DBHelper.CreateParameter("yuding_statu", System.Data.DbType.Int16, whereObj["yuding_statu"]));
                }
            }
            if (whereObj.ContainsKey("yuding_money") && whereObj["yuding_money"].ToString() != "")
            {
                if (whereObj["yuding_money"].ToString() == "yes")
                {
                    strSql.Append(" and yuding_money>0");
                }
                else if (whereObj["yuding_money"].ToString() == "no")
                {
                    strSql.Append(" and yuding_money=0");
                }
            }

            // keyfield is concatenated as a column name, and the regex limits it to word
            // characters before that happens. When keyword is present, keyfield must also be
            // present, or the indexer throws KeyNotFoundException.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && Regex.IsMatch(whereObj["keyfield"].ToString(), @"^\w+$"))
            {
                // Phone and user name get a substring match through charindex; every other key
                // field must equal the keyword exactly.
                if (whereObj["keyfield"].ToString() == "yuding_usertel" || whereObj["keyfield"].ToString() == "yuding_username")
                {
                    strSql.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    strSql.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                result.para.Add(DBHelper.CreateParameter("keyword", System.Data.DbType.String, whereObj["keyword"]));
            }

            // When yuding_del is not given, the clause defaults to yuding_del=0, so strSql is
            // never empty when this method returns.
            if (whereObj.ContainsKey("yuding_del") && whereObj["yuding_del"].ToString() != "")
            {
                strSql.Append(" and yuding_del=@yuding_del");
                result.para.Add(DBHelper.CreateParameter("yuding_del", System.Data.DbType.Int16, whereObj["yuding_del"]));
            }
            else
            {
                strSql.Append(" and yuding_del=0");
            }

            // The builder always starts with " and ", so removing its first four characters and
            // inserting "where" gives a valid clause. Example: " and yuding_del=0" loses " and" to
            // become " yuding_del=0", then becomes "where yuding_del=0".
            if (strSql.Length > 5)
            {
                strSql.Remove(0, 4);
                strSql.Insert(0, "where");
            }

            result.where = strSql.ToString();

            return result;
        }
        #endregion

        #region 订台
        /// <summary>
        ///  订台统计
        /// </summary>
        public static PageModel YudingPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Validates the session and the order string, builds an aggregate subquery over
            // filtered bookings grouped by count_group, and pages it with PageHelp. The result
            // holds the page rows in list, their totals in data, and RecordCount in count. Any
            // failure is returned as code -1 instead of being thrown.
            PageModel result = new PageModel();

            ReturnModel checkinfo = new ReturnModel();
            // Authorization runs only when a sessionid is supplied; an empty sessionid skips the
            // check and proceeds straight to the query.
            if (sessionid != "")
            {
                // 验证session，获取登陆人信息
                var BLLBaseobj = new BLLBase(datas_index);
                checkinfo = BLLBaseobj.CheckUserAuthorization(sessionid);
                //登陆人信息
                Dictionary<string, object> loginObj = BLLBaseobj.loginInfo;
                // A failed session check returns its own code and message unchanged, before any
                // SQL is built.
                if (checkinfo.code != 0)
                {
                    result.code = checkinfo.code;
                    result.msg = checkinfo.msg;
                    return result;
                }
            }
            // orderStr is later spliced into subqueries and passed to PageHelp, so it is checked
            // by DALHelp.IsSafeOrder before any query is built; if that returns false, the method
            // stops with code -1.
            if (!DALHelp.IsSafeOrder(orderStr))
            {
                result.code = -1;
                result.msg = "排序参数不正确";
                return result;
            }
            // Every exception below, including a missing count_group key or an invalid cast, is
            // logged and returned as code -1 with the full exception text as msg.
            try
            {
                //获取返回数据集的字段数组
                Dictionary<string, string> retField = new Dictionary<string, string>();

                string selfpageid = "";
                if (whereObj.ContainsKey("selfpageid"))
                {
                    selfpageid = whereObj["selfpageid"].ToString();
                }
                // count_group is read without ContainsKey, so omitting it throws
                // KeyNotFoundException, which the catch below turns into code -1.
                string index = whereObj["count_group"].ToString();
                string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
                //查找条件
                WhereModel wm = BLL.CountBLL.YudingWhere(whereObj);

                string keyField = "yuding_id";
                string retFieldStr = "";
                // sqlTopnum accumulates the text of a derived table, "(select ... ) as tmp2" plus
                // optional name joins, which PageHelp then uses as its source.
                string sqlTopnum = "(select ";
                int topcount;
                // TOP is added only when topnum parses as an int. Example: topnum "10" yields
                // "(select top 10 ".
                if (topnum != "" && int.TryParse(topnum, out topcount))
                {
                    sqlTopnum = sqlTopnum + "top " + topcount + " ";
                }
                // For this page id, the query returns one column per active store of the company,
                // counting that store's rows with yuding_statu=-1, plus numbe as the overall
                // count. Example: stores 3 and 8 give backnumbe_3 and backnumbe_8. This path reads
                // whereObj["yuding_company"] directly, so that key must exist.
                if (selfpageid == "Count_YudingCount113")
                {
                    //按门店统计取消统计
                    retFieldStr = "numbe";
                    sqlTopnum = sqlTopnum + @"count(yuding_id) as numbe";

                    List<Dictionary<string, object>> storeList = DALHelp.Selects(datas_index, @"select store_id from db_store with (nolock) where store_company=@store_company and store_isok=1 order by store_id", DBHelper.CreateParameter("store_company", System.Data.DbType.Int32, whereObj["yuding_company"]));

                    for (int i = 0; i < storeList.Count; i++)
                    {
                        retFieldStr = retFieldStr + ",backnumbe_" + storeList[i]["store_id"].ToString();
                        sqlTopnum = sqlTopnum + ",isnull(sum(case when yuding_store=" + storeList[i]["store_id"].ToString() + " and yuding_statu=-1 then 1 else 0 end),0) as backnumbe_" + storeList[i]["store_id"].ToString();

                        // retField maps each output column to itself and is given to PageHelp;
                        // Dictionary.Add throws if the same store id is listed twice.
                        retField.Add("backnumbe_" + storeList[i]["store_id"].ToString(), "backnumbe_" + storeList[i]["store_id"].ToString());

                    }
                    retField.Add("numbe", "numbe");
                }
                else
                {
                    // numbe counts rows with status above 2 or equal to -1, and backnumbe counts
                    // -1 alone. The 2n and 2w columns split the -1 rows by whether yuding_backdate
                    // is at most 120 minutes before yuding_date2. Example: 18:30 to 20:00 is 90
                    // minutes, which counts in backnumbe2n.
                    if (whereObj.ContainsKey("backcount"))
                    {
                        retFieldStr = "numbe,backnumbe,backnumbe2n,backnumbe2w";
                        sqlTopnum = sqlTopnum + @"isnull(sum(case when yuding_statu>2 or yuding_statu=-1 then 1 else 0 end),0) as numbe";
                        sqlTopnum = sqlTopnum + @",isnull(sum(case when yuding_statu=-1 then 1 else 0 end),0) as backnumbe";
                        sqlTopnum = sqlTopnum + @",isnull(sum(case when yuding_statu=-1 and datediff(minute, yuding_backdate, yuding_date2)<=120 then 1 else 0 end),0) as backnumbe2n";
                        sqlTopnum = sqlTopnum + @",isnull(sum(case when yuding_statu=-1 and datediff(minute, yuding_backdate, yuding_date2)>120 then 1 else 0 end),0) as backnumbe2w";

                        retField.Add("numbe", "numbe");
                        retField.Add("backnumbe", "backnumbe");
                        retField.Add("backnumbe2n", "backnumbe2n");
                        retField.Add("backnumbe2w", "backnumbe2w");
                    }
                    else if (whereObj.ContainsKey("yuding_statu"))
                    {
                        retFieldStr = "numbe,zuoshu,renshu,money,renshubz,zuoshuyes,renshuyes,numbe1day";
                        sqlTopnum = sqlTopnum + @"count(yuding_id) as numbe";
                        sqlTopnum = sqlTopnum + @",isnull(sum(yuding_zuoshu),0) as zuoshu";
                        sqlTopnum = sqlTopnum + @",isnull(sum(yuding_renshu),0) as renshu";
                        sqlTopnum = sqlTopnum + @",isnull(sum(yuding_money),0) as money";
                        sqlTopnum = sqlTopnum + @",isnull(sum(yuding_renshubz),0) as renshubz";
                        sqlTopnum = sqlTopnum + @",isnull(sum(case when yuding_money>0 then yuding_zuoshu else 0 end),0) as zuoshuyes";
                        sqlTopnum = sqlTopnum + @",isnull(sum(case when yuding_money>0 then yuding_renshu else 0 end),0) as renshuyes";
                        sqlTopnum = sqlTopnum + @",isnull(sum(case when datediff(day, yuding_adddate, yuding_date2)>0 then 1 else 0 end),0) as numbe1day";
                        // ticheng needs store_ticheng1 and store_ticheng2, and only the
                        // yuding_login1 grouping below joins db_store. Per row, the first rate
                        // applies when yuding_money reaches area_zuoave, otherwise the second,
                        // with null rates counted as 0. Example: money 1000, area_zuoave 800 and
                        // store_ticheng1 5 give 1000*5/100 = 50.
                        if (index == "yuding_login1")
                        {
                            retFieldStr = retFieldStr + @",ticheng";
                            sqlTopnum = sqlTopnum + @",isnull(sum(case when yuding_money>=area_zuoave then yuding_money*isnull(store_ticheng1,0)/100 else yuding_money*isnull(store_ticheng2,0)/100 end),0) as ticheng";

                            retField.Add("ticheng", "ticheng");
                        }

                        retField.Add("numbe", "numbe");
                        retField.Add("zuoshu", "zuoshu");
                        retField.Add("renshu", "renshu");
                        retField.Add("money", "money");
                        retField.Add("renshubz", "renshubz");
                        retField.Add("zuoshuyes", "zuoshuyes");
                        retField.Add("renshuyes", "renshuyes");
                        retField.Add("numbe1day", "numbe1day");
                    }
                    else
                    {
                        // This branch adds nothing to retField, so the numbe_lv step after paging
                        // is skipped for it. zuoshu, renshu and money include only rows with
                        // status above 2, while backzuoshu sums yuding_zuoshu over rows with
                        // status -1.
                        retFieldStr = "numbe,zuoshu,renshu,money,backzuoshu";
                        sqlTopnum = sqlTopnum + @"count(yuding_id) as numbe";
                        sqlTopnum = sqlTopnum + @",isnull(sum(case when yuding_statu>2 then yuding_zuoshu else 0 end),0) as zuoshu";
                        sqlTopnum = sqlTopnum + @",isnull(sum(case when yuding_statu>2 then yuding_renshu else 0 end),0) as renshu";
                        sqlTopnum = sqlTopnum + @",isnull(sum(case when yuding_statu>2 then yuding_money else 0 end),0) as money";
                        sqlTopnum = sqlTopnum + @",isnull(sum(case when yuding_statu=-1 then yuding_zuoshu else 0 end),0) as backzuoshu";
                    }

                }

                // count_group selects the grouping. Each recognised branch finishes the subquery,
                // closes it as tmp2, and sets keyField to the column PageHelp uses as the row key.
                // The hh, dd and MM values are written into DATEPART only after matching one of
                // these literals.
                if (index == "hh" || index == "dd" || index == "MM")
                {
                    retFieldStr = retFieldStr + ",datetime as count_name";
                    sqlTopnum = sqlTopnum + ",DATEPART(" + index + ",yuding_date) as datetime from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area " + wm.where + " group by DATEPART(" + index + ",yuding_date)";
                    sqlTopnum = sqlTopnum + ") as tmp2";
                    keyField = "count_name";
                }
                else if (index == "13" || index == "10" || index == "7" || index == "4")
                {
                    //年月日
                    retFieldStr = retFieldStr + ",datetime as count_name";
                    // Style 120 formats yuding_date as yyyy-mm-dd hh:mi:ss, and truncating to
                    // VARCHAR(n) picks the grouping: 4 keeps yyyy, 7 keeps yyyy-mm, 10 keeps
                    // yyyy-mm-dd, and 13 keeps the date plus the hour.
                    sqlTopnum = sqlTopnum + ",CONVERT(VARCHAR(" + index + "), yuding_date, 120) as datetime from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area " + wm.where + " group by CONVERT(VARCHAR(" + index + "), yuding_date, 120)";
                    sqlTopnum = sqlTopnum + ") as tmp2";
                    keyField = "count_name";
                }
                else if (index == "yuding_leixin")
                {
                    // Grouping happens inside the subquery and the name table is joined outside
                    // it, so the name lookup runs once per group rather than once per booking;
                    // keyField is the raw id.
                    retFieldStr = retFieldStr + ",yuding_leixin,leixin_name as count_name";
                    sqlTopnum = sqlTopnum + ",yuding_leixin from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area " + wm.where + " group by yuding_leixin";
                    if (topnum != "")
                    {
                        // With topnum set, orderStr minus its "order by" words is placed inside
                        // the subquery, so TOP keeps the rows ranked by that ordering. Example:
                        // "order by numbe desc" becomes " order by numbe desc".
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    sqlTopnum = sqlTopnum + ") as tmp2 left join db_leixin with (nolock) on leixin_id=yuding_leixin";
                    keyField = "yuding_leixin";
                }
                else if (index == "yuding_shiduan")
                {
                    retFieldStr = retFieldStr + ",yuding_shiduan as count_name";
                    sqlTopnum = sqlTopnum + ",yuding_shiduan from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area " + wm.where + " group by yuding_shiduan";
                    if (topnum != "")
                    {
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    sqlTopnum = sqlTopnum + ") as tmp2";
                    keyField = "count_name";
                }
                else if (index == "memberclass")
                {
                    retFieldStr = retFieldStr + ",member_class,memberclass_name as count_name";
                    // db_member is joined inside the subquery to group by member_class, so
                    // bookings without a matching member fall into one group with a null
                    // member_class; memberclass_name is looked up outside.
                    sqlTopnum = sqlTopnum + ",member_class from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area left join db_member with (nolock) on member_id=yuding_member " + wm.where + " group by member_class";
                    if (topnum != "")
                    {
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    sqlTopnum = sqlTopnum + ") as tmp2 left join db_memberclass with (nolock) on memberclass_id=member_class";
                    keyField = "member_class";
                }
                else if (index == "huoyuedu")
                {
                    retFieldStr = retFieldStr + ",member_huoyuedu as count_name";
                    // Groups by the member's member_huoyuedu value itself, which becomes
                    // count_name with no lookup table.
                    sqlTopnum = sqlTopnum + ",member_huoyuedu from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area left join db_member with (nolock) on member_id=yuding_member " + wm.where + " group by member_huoyuedu";
                    if (topnum != "")
                    {
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    sqlTopnum = sqlTopnum + ") as tmp2";
                    keyField = "count_name";
                }
                else if (index == "yuding_store")
                {
                    retFieldStr = retFieldStr + ",yuding_store,store_name as count_name";
                    sqlTopnum = sqlTopnum + ",yuding_store from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area " + wm.where + " group by yuding_store";
                    if (topnum != "")
                    {
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    sqlTopnum = sqlTopnum + ") as tmp2 left join db_store with (nolock) on store_id=yuding_store";
                    keyField = "yuding_store";
                }
                else if (index == "yuding_login")
                {
                    retFieldStr = retFieldStr + ",yuding_login,login_name as count_name";
                    sqlTopnum = sqlTopnum + ",yuding_login from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area " + wm.where + " group by yuding_login";
                    if (topnum != "")
                    {
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    sqlTopnum = sqlTopnum + ") as tmp2 left join db_login with (nolock) on login_id=yuding_login";
                    keyField = "yuding_login";
                }
                else if (index == "yuding_laiyuan")
                {
                    retFieldStr = retFieldStr + ",yuding_laiyuan,person_name as count_name";
                    sqlTopnum = sqlTopnum + ",yuding_laiyuan from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area " + wm.where + " group by yuding_laiyuan";
                    if (topnum != "")
                    {
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    sqlTopnum = sqlTopnum + ") as tmp2 left join db_person with (nolock) on person_id=yuding_laiyuan";
                    keyField = "yuding_laiyuan";
                }
                else if (index == "yuding_login1")
                {
                    retFieldStr = retFieldStr + ",yuding_login1,login_name as count_name";
                    // This is the only grouping that joins db_store inside the subquery, and that
                    // join is what supplies the store_ticheng columns used by the ticheng
                    // expression above.
                    sqlTopnum = sqlTopnum + ",yuding_login1 from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area left join db_store with (nolock) on store_id=yuding_store " + wm.where + " group by yuding_login1";
                    if (topnum != "")
                    {
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    sqlTopnum = sqlTopnum + ") as tmp2 left join db_login with (nolock) on login_id=yuding_login1";
                    keyField = "yuding_login1";
                }
                else if (index == "login1class")
                {
                    retFieldStr = retFieldStr + ",login_class as count_name";
                    // login_class comes from db_login joined on yuding_login1 inside the subquery,
                    // so bookings are grouped by the class of their yuding_login1 user.
                    sqlTopnum = sqlTopnum + ",login_class from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area left join db_login with (nolock) on login_id=yuding_login1 " + wm.where + " group by login_class";
                    if (topnum != "")
                    {
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    sqlTopnum = sqlTopnum + ") as tmp2";
                    keyField = "count_name";
                }
                else if (index == "yuding_member")
                {
                    retFieldStr = retFieldStr + ",yuding_member,member_name as count_name,member_code,store_name,login_name";
                    sqlTopnum = sqlTopnum + ",yuding_member from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area " + wm.where + " group by yuding_member";
                    if (topnum != "")
                    {
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    // store_name and login_name come from member_store and member_login, so they
                    // describe the member's own store and login, not the booking's.
                    sqlTopnum = sqlTopnum + ") as tmp2 left join db_member with (nolock) on member_id=yuding_member left join db_store with (nolock) on store_id=member_store left join db_login with (nolock) on login_id=member_login";
                    keyField = "yuding_member";
                }
                else if (index == "yuding_company")
                {
                    // Groups by company and uses company_pinpai from db_company as the display
                    // name.
                    retFieldStr = retFieldStr + ",yuding_company,company_pinpai as count_name";
                    sqlTopnum = sqlTopnum + ",yuding_company from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area " + wm.where + " group by yuding_company";
                    if (topnum != "")
                    {
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    sqlTopnum = sqlTopnum + ") as tmp2 left join db_company with (nolock) on company_id=yuding_company";
                    keyField = "yuding_company";
                }
                else if (index == "yuding_backyy")
                {
                    retFieldStr = retFieldStr + ",yuding_backyy as count_name";
                    // Groups by yuding_backyy and uses the stored value itself as count_name.
                    sqlTopnum = sqlTopnum + ",yuding_backyy from db_yuding with (nolock) left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_area with (nolock) on area_id=yuding_area " + wm.where + " group by yuding_backyy";
                    if (topnum != "")
                    {
                        sqlTopnum = sqlTopnum + " order by" + orderStr.Replace("order by", "");
                    }
                    sqlTopnum = sqlTopnum + ") as tmp2";
                    keyField = "count_name";
                }
                string meiyicountstr = "";

                PageHelp pageHelp = new PageHelp(datas_index);
                pageHelp.PageIndex = page;
                pageHelp.PageSize = limit;
                // The subquery, field list, order, retField, keyField and the filter parameters go
                // to PageHelp. Its rows, RecordCount and SumInfo are read after this call, with
                // SumInfo holding the totals used for the percentages below.
                pageHelp.PageSelectBy("", sqlTopnum, retFieldStr, orderStr, retField, keyField, meiyicountstr, wm.para.ToArray());

                if (retField.ContainsKey("numbe"))
                {
                    // rows and SumInfo are cast to concrete dictionary types; a different runtime
                    // type throws, and the catch reports it. numbe_lv is the row's share of the
                    // total numbe to one decimal, or "0.0%" when the total is 0. Example: 25 of
                    // 200 gives "12.5%".
                    foreach (Dictionary<string, object> item in (List<Dictionary<string, object>>)pageHelp.rows)
                    {
                        item["numbe_lv"] = Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["numbe"]) == 0 ? "0.0%" : (Convert.ToDecimal(item["numbe"]) / Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["numbe"]) * 100).ToString("F1") + "%";
                    }
                }

                // page echoes PageHelp's PageIndex, count is the grouped record count, list holds
                // the page rows with their added numbe_lv, and data holds the totals.
                result.code = 0;
                result.msg = "";
                result.page = pageHelp.PageIndex;
                result.count = pageHelp.RecordCount;
                result.list = pageHelp.rows;
                result.data = pageHelp.SumInfo;
                return result;
            }
            catch (Exception ex)
            {
                // The full exception text is written to the system log and also returned to the
                // caller in msg.
                Log.WriteSysLog(ex.ToString());
                result.code = -1;
                result.msg = ex.ToString();
                return result;
            }
        }
        #endregion

    }
}
