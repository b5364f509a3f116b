/*
 * Builds parameterized SQL filters from loosely typed request dictionaries and runs list queries
 * over db_cygoods rows joined to db_store, db_kds and db_goods, plus a matching filter builder for
 * db_cyorder. CygoodsWhere turns the dictionary into a WhereModel (clause text plus parameter
 * list) that CygoodsPage, CygoodsSelect and CygoodsSelectByKds reuse. The first two wrap the
 * filtered rows in a derived table with computed timing columns, so a second, outer filter can act
 * on those computed values. Each list query checks the session through BLLBase only when a session
 * id is given, and returns the failure code unchanged if the check fails. CygoodsPage and
 * CygoodsSelect can then attach each row's db_cygongxu records, either with one query per row or
 * with day-batched queries built by CygongxuWhere, which also writes start and end dates into the
 * caller's dictionary.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using System.Timers;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Xml.Linq;
using System.Data;
using System.Web.Configuration;
using CyriFen;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json;
namespace BLL
{
    public partial class KdsBLL
    {
        /// <summary>
        /// Converts filter entries into a WHERE clause and matching parameters. A key that is
        /// missing, or whose ToString is empty, adds nothing, so an empty dictionary yields an
        /// empty where string and no parameters. Every clause is appended as " and ..." and the
        /// leading connector is replaced at the end. Column names taken from the dictionary
        /// (datefield, keyfield) are spliced into the SQL text, so they are accepted only when they
        /// match a pattern of letters, digits, underscores and dots that does not start with a
        /// digit.
        /// </summary>
        public static WhereModel CygoodsWhere(Dictionary<string, object> whereObj)
        {
            WhereModel re = new WhereModel();
            StringBuilder where = new StringBuilder();
            // Both date bounds apply to this column. A datefield entry overrides it only when it
            // fits the identifier pattern; otherwise the default is kept without any error.
            string datefield = "cygoods_adddate";
            if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "" && Regex.IsMatch(whereObj["datefield"].ToString(), "^[A-Za-z_][A-Za-z0-9_.]*$"))
            {
                datefield = whereObj["datefield"].ToString();
            }
            // Start and end bounds are inclusive (>= and <=), and each is sent as a DateTime
            // parameter rather than spliced in as text.
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                where.Append(" and " + datefield + ">=@startdate");
                re.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                where.Append(" and " + datefield + "<=@enddate");
                re.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("cygoods_cyorder") && whereObj["cygoods_cyorder"].ToString() != "")
            {
                where.Append(" and cygoods_cyorder=@cygoods_cyorder");
                re.para.Add(DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, whereObj["cygoods_cyorder"]));
            }
            if (whereObj.ContainsKey("cygoods_company") && whereObj["cygoods_company"].ToString() != "")
            {
                where.Append(" and cygoods_company=@cygoods_company");
                re.para.Add(DBHelper.CreateParameter("cygoods_company", DbType.Int32, whereObj["cygoods_company"]));
            }
            if (whereObj.ContainsKey("cygoods_store") && whereObj["cygoods_store"].ToString() != "")
            {
                where.Append(" and cygoods_store=@cygoods_store");
                re.para.Add(DBHelper.CreateParameter("cygoods_store", DbType.Int32, whereObj["cygoods_store"]));
            }
            // Status, flag and type filters use Int16 parameters, while the order, company, store,
            // kds and category ids use Int32.
            if (whereObj.ContainsKey("cygoods_statu") && whereObj["cygoods_statu"].ToString() != "")
            {
                where.Append(" and cygoods_statu=@cygoods_statu");
                re.para.Add(DBHelper.CreateParameter("cygoods_statu", DbType.Int16, whereObj["cygoods_statu"]));
            }
            if (whereObj.ContainsKey("cygoods_kds") && whereObj["cygoods_kds"].ToString() != "")
            {
                // The literal string ">0" is a special value that selects rows with any positive
                // cygoods_kds and adds no parameter. Any other value is treated as an exact Int32
                // match.
                if (whereObj["cygoods_kds"].ToString() == ">0")
                {
                    where.Append(" and cygoods_kds>0");
                }
                else
                {
                    where.Append(" and cygoods_kds=@cygoods_kds");
                    re.para.Add(DBHelper.CreateParameter("cygoods_kds", DbType.Int32, whereObj["cygoods_kds"]));
                }
            }
            if (whereObj.ContainsKey("cygoods_pkgflg") && whereObj["cygoods_pkgflg"].ToString() != "")
            {
                // Likewise, "!=1" excludes cygoods_pkgflg 1 with a constant clause. Other values
                // become an exact Int16 match.
                if (whereObj["cygoods_pkgflg"].ToString() == "!=1")
                {
                    where.Append(" and cygoods_pkgflg<>1");
                }
                else
                {
                    where.Append(" and cygoods_pkgflg=@cygoods_pkgflg");
                    re.para.Add(DBHelper.CreateParameter("cygoods_pkgflg", DbType.Int16, whereObj["cygoods_pkgflg"]));
                }
            }
            if (whereObj.ContainsKey("cygoods_goodsflg") && whereObj["cygoods_goodsflg"].ToString() != "")
            {
                where.Append(" and cygoods_goodsflg=@cygoods_goodsflg");
                re.para.Add(DBHelper.CreateParameter("cygoods_goodsflg", DbType.Int16, whereObj["cygoods_goodsflg"]));
            }
            if (whereObj.ContainsKey("cygoods_goodstype") && whereObj["cygoods_goodstype"].ToString() != "")
            {
                where.Append(" and cygoods_goodstype=@cygoods_goodstype");
                re.para.Add(DBHelper.CreateParameter("cygoods_goodstype", DbType.Int16, whereObj["cygoods_goodstype"]));
            }
            if (whereObj.ContainsKey("cygoods_serveway") && whereObj["cygoods_serveway"].ToString() != "")
            {
                where.Append(" and cygoods_serveway=@cygoods_serveway");
                re.para.Add(DBHelper.CreateParameter("cygoods_serveway", DbType.Int16, whereObj["cygoods_serveway"]));
            }
            if (whereObj.ContainsKey("cygoods_type") && whereObj["cygoods_type"].ToString() != "")
            {
                where.Append(" and cygoods_type=@cygoods_type");
                re.para.Add(DBHelper.CreateParameter("cygoods_type", DbType.Int16, whereObj["cygoods_type"]));
            }
            // These two filters compare as strings, unlike the numeric status and type filters
            // above.
            if (whereObj.ContainsKey("cygoods_shiduan") && whereObj["cygoods_shiduan"].ToString() != "")
            {
                where.Append(" and cygoods_shiduan=@cygoods_shiduan");
                re.para.Add(DBHelper.CreateParameter("cygoods_shiduan", DbType.String, whereObj["cygoods_shiduan"]));
            }
            if (whereObj.ContainsKey("cygoods_saletype") && whereObj["cygoods_saletype"].ToString() != "")
            {
                where.Append(" and cygoods_saletype=@cygoods_saletype");
                re.para.Add(DBHelper.CreateParameter("cygoods_saletype", DbType.String, whereObj["cygoods_saletype"]));
            }
            // The category id is wrapped in commas before the substring search, so a value 5
            // becomes ",5,". That matches a path containing ",5," but not one containing ",15," or
            // ",52,". The clause names db_goods, which all three cygoods queries in this class
            // join.
            if (whereObj.ContainsKey("goods_cate") && whereObj["goods_cate"].ToString() != "")
            {
                where.Append(" and charindex(@goods_catepath, db_goods.goods_catepath)>0");
                re.para.Add(DBHelper.CreateParameter("goods_catepath", DbType.String, "," + whereObj["goods_cate"].ToString() + ","));
            }
            if (whereObj.ContainsKey("goods_cate1") && whereObj["goods_cate1"].ToString() != "")
            {
                where.Append(" and goods_cate1=@goods_cate1");
                re.para.Add(DBHelper.CreateParameter("goods_cate1", DbType.Int32, whereObj["goods_cate1"]));
            }
            if (whereObj.ContainsKey("goods_cate2") && whereObj["goods_cate2"].ToString() != "")
            {
                where.Append(" and goods_cate2=@goods_cate2");
                re.para.Add(DBHelper.CreateParameter("goods_cate2", DbType.Int32, whereObj["goods_cate2"]));
            }
            // A non-empty keyword reads keyfield directly, with no presence check, so both entries
            // have to be supplied together. If keyfield does not fit the identifier pattern, the
            // keyword is ignored.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && Regex.IsMatch(whereObj["keyfield"].ToString(), "^[A-Za-z_][A-Za-z0-9_.]*$"))
            {
                // Only the two name columns get a substring match through charindex. Every other
                // accepted keyfield is compared for equality with the keyword as a string
                // parameter. For example, keyfield cygoods_goodsname with keyword "rice" matches
                // any name containing "rice".
                if (whereObj["keyfield"].ToString() == "cygoods_goodsname" || whereObj["keyfield"].ToString() == "cygoods_areaname")
                {
                    where.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    where.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                re.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            // Each clause begins with " and ", so any non-empty builder is longer than 5
            // characters. Removing the first four characters strips " and", and inserting "where"
            // then gives, for example, "where cygoods_store=@cygoods_store". An empty builder
            // stays empty, so callers can append the result unconditionally.
            if (where.Length > 5)
            {
                where.Remove(0, 4);
                where.Insert(0, "where");
            }
            re.where = where.ToString();

            return re;
        }
        /// <summary>
        /// 分页列表
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static PageModel CygoodsPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, Dictionary<string, object> wheregxObj, string orderStr, string sessionid, int pagetype = 2)
        {
            // Returns one page of cygoods rows with computed timing columns, the total count and
            // PageHelp's SumInfo. When requested, it also attaches each row's cygongxu records
            // under "cygongxuList". An empty sessionid skips authorization entirely; otherwise a
            // failed check returns at once with the check's code and message and no data.
            PageModel re = new PageModel();
            // til receives the authorization result so its code and message can be copied into the
            // PageModel, which is a different type from ReturnModel.
            ReturnModel til = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                til = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;
                if (til.code != 0)
                {
                    re.code = til.code;
                    re.msg = til.msg;
                    return re;
                }
            }
            // The filter from CygoodsWhere goes inside the derived table, while where2 below
            // filters the outer query. This split is needed because the chaotime values are
            // computed aliases, which the inner WHERE of the same SELECT cannot reference.
            var where = CygoodsWhere(whereObj);
            string where2 = "";
            // Only "1" (overrun greater than zero) and "0" (no overrun) are recognised. Any other
            // non-empty value adds no clause.
            if (whereObj.ContainsKey("ischaotime2") && whereObj["ischaotime2"].ToString() != "")
            {
                if (whereObj["ischaotime2"].ToString() == "1")
                {
                    where2 += " and cygoods_chaotime2>0";
                }
                else if (whereObj["ischaotime2"].ToString() == "0")
                {
                    where2 += " and cygoods_chaotime2=0";
                }
            }
            if (whereObj.ContainsKey("ischaotime") && whereObj["ischaotime"].ToString() != "")
            {
                if (whereObj["ischaotime"].ToString() == "1")
                {
                    where2 += " and cygoods_chaotime>0";
                }
                else if (whereObj["ischaotime"].ToString() == "0")
                {
                    where2 += " and cygoods_chaotime=0";
                }
            }
            // Uses the same trimming as CygoodsWhere: " and cygoods_chaotime>0" loses its first
            // four characters and gains "where", giving "where cygoods_chaotime>0". When both
            // flags are set, the second " and" stays as the connector.
            if (where2.Length>5)
            {
                where2 = "where" + where2.Substring(4, where2.Length - 4);
            }

            // cygoods_money is price times numbetrue, and cygoods_numbeback is numbe minus
            // numbetrue; both are computed per row.
            string headerStr = "cygoods_id,cygoods_company,cygoods_store,cygoods_kds,cygoods_cyorder,cygoods_numbe,cygoods_numbetrue,cygoods_unitnumbe,cygoods_unitname2,cygoods_statu,cygoods_adddate,cygoods_servewaydate,cygoods_sizename,cygoods_unitname,cygoods_goodsname,cygoods_price,cygoods_price*cygoods_numbetrue as cygoods_money,cygoods_method,cygoods_memo,cygoods_addtype,cygoods_pkgname,cygoods_haston_numbe,cygoods_serveway,cygoods_fdate,cygoods_fdatetrue,cygoods_areaname,cygoods_areaname2,cygoods_areaparent,cygoods_renshu,cygoods_saletype,cygoods_barcode,store_name,kds_name,cygoods_idapi,cygoods_goodstype,cygoods_hanton_adddate,cygoods_hanton_modidate,cygoods_pingjia,cygoods_pingjiamemo,cygoods_numbe-cygoods_numbetrue as cygoods_numbeback,cygoods_shunxutrue";
            // Actual minutes from servewaydate to fdatetrue, rounded up: 61 seconds gives
            // CEILING(61/60.0) = 2. The float cast stops integer division from truncating before
            // CEILING runs.
            headerStr += ",CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue) as float) / 60) as cygoods_timetrue";
            headerStr += ",cygoods_time";
            // Overrun in minutes past fdate, rounded up, or 0 when fdatetrue is not later than
            // fdate. For example, 90 seconds late gives 2.
            headerStr += ",case when DATEDIFF(ss,cygoods_fdate,cygoods_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cygoods_fdate,cygoods_fdatetrue) as float) / 60) else 0 end as cygoods_chaotime";
            // cygoods_time2 is an allowance of areacatetime for each unit of shunxutrue.
            headerStr += ",cygoods_areacatetime*cygoods_shunxutrue as cygoods_time2";
            // cygoods_chaotime2 is how far the actual minutes exceed cygoods_time2, floored at 0.
            // For example, actual 12 with areacatetime 5 and shunxutrue 2 gives 12 - 10 = 2, while
            // actual 9 gives 0.
            headerStr += ",case when CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue) as float) / 60)-cygoods_areacatetime*cygoods_shunxutrue>0 then CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue) as float) / 60)-cygoods_areacatetime*cygoods_shunxutrue else 0 end as cygoods_chaotime2";

            // All joins are left joins, so a cygoods row with no matching store, kds or goods row
            // is still listed, with nulls in those columns. The derived table is aliased tmp2 so
            // the outer query can filter and sort on the computed aliases.
            string fromString11 = "(select " + headerStr + " from db_cygoods with (nolock) left join db_store with (nolock) on store_id=cygoods_store left join db_kds with (nolock) on kds_id=cygoods_kds left join db_goods with (nolock) on goods_id=cygoods_goods " + where.where + ") as tmp2";
            string indexField = "cygoods_id";//表主键id
            string orderIndexField = "";
            Dictionary<string, string> headField = new Dictionary<string, string>();
            // The two column names in headField are handed to PageSelectBy, and what it builds
            // from them comes back as SumInfo in re.data.
            headField.Add("cygoods_numbetrue", "cygoods_numbetrue");
            headField.Add("cygoods_money", "cygoods_money");
            // pagetype defaults to 2 and is passed through unchanged, while page and limit set the
            // page index and size.
            PageHelp pagehelp = new PageHelp(datas_index);
            pagehelp.Pagetype = pagetype;
            pagehelp.PageIndex = page;
            pagehelp.PageSize = limit;
            // The parameters come only from the inner filter; where2 holds constant comparisons
            // and needs none.
            pagehelp.PageSelectBy(where2, fromString11, "*", orderStr, headField, indexField, orderIndexField, where.para.ToArray());
            re.code = 0;
            re.msg = "";
            // page and count are read back from PageHelp after the query, not copied from the
            // arguments.
            re.page = pagehelp.PageIndex;
            re.count = pagehelp.RecordCount;
            re.list = pagehelp.rows;
            re.data = pagehelp.SumInfo;

            // When getcygongxu is "1", related records are fetched with one query per returned
            // row, filtered by that row's cygoods_id. This branch takes priority over wheregxObj.
            if (whereObj.ContainsKey("getcygongxu") && whereObj["getcygongxu"].ToString() == "1")
            {
                for (int i = 0; i < re.list.Count; i++)
                {
                    string wheregx = "db_cygongxu with (nolock) left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu";
                    string headergx = "cygongxu_cygoods,cygongxu_gongxu,cygongxu_numbetrue,cygongxu_fdate,cygongxu_fdatetrue,cygongxu_adddate,cygongxu_haston_numbe,cygongxu_numbebackongx,cygongxu_time,person_name,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3";

                    List<Dictionary<string, object>> list = DALHelp.Selects(datas_index, "select " + headergx + " from " + wheregx + " where cygongxu_cygoods=@cygongxu_cygoods", new IDbDataParameter[] { DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, re.list[i]["cygoods_id"]) });
                    re.list[i].Add("cygongxuList", list);
                }
            }
            else if (wheregxObj.Count > 0)
            {
                //再选择工序数据
                string wheregx = "db_cygongxu with (nolock) left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu";
                string headergx = "cygongxu_cygoods,cygongxu_gongxu,cygongxu_numbetrue,cygongxu_fdate,cygongxu_fdatetrue,cygongxu_adddate,cygongxu_haston_numbe,cygongxu_numbebackongx,cygongxu_time,person_name,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3";
                // Otherwise, when wheregxObj has entries, records are loaded one day at a time and
                // shared out among the rows. startdateold remembers the day of the last query, so
                // consecutive rows added on the same day reuse one result set. The number of
                // queries equals the number of day changes between adjacent rows, which is
                // smallest when orderStr sorts by adddate. wheregxObj must be non-null, since its
                // Count is read.
                string startdateold = "";
                List<Dictionary<string, object>> listgx = new List<Dictionary<string, object>>();
                for (int i = 0; i < re.list.Count; i++)
                {
                    // The day is taken from cygoods_adddate as yyyy-MM-dd text, so the time part
                    // is dropped before comparing.
                    string startdate = Convert.ToDateTime(re.list[i]["cygoods_adddate"]).ToString("yyyy-MM-dd");
                    if (startdateold != startdate)
                    {
                        startdateold = startdate;
                        listgx.Clear();
                        // These assignments write into the caller's wheregxObj and replace any
                        // startdate or enddate it held. The window runs from the row's date
                        // through 05:59:59 of the next day, so a row added on day D sees records
                        // up to D+1 05:59:59.
                        wheregxObj["startdate"] = startdateold;
                        wheregxObj["enddate"] = Convert.ToDateTime(startdateold).AddDays(1).ToString("yyyy-MM-dd")+ " 05:59:59";
                        var wheregxModel = CygongxuWhere(wheregxObj);
                        // Results are sorted by cygongxu_adddate in ascending order.
                        listgx = DALHelp.SelectBy(datas_index, wheregxModel.where, wheregx, headergx, "order by cygongxu_adddate", wheregxModel.para.ToArray());
                    }
                    // Matches are moved out of listgx into listgx2, so each record is attached to
                    // at most one row, and later rows on the same day scan a shorter list. The
                    // loop runs backwards so RemoveAt does not shift entries that have not been
                    // visited yet. As a result, listgx2 holds the row's records in descending
                    // cygongxu_adddate order.
                    List<Dictionary<string, object>> listgx2 = new List<Dictionary<string, object>>();
                    //根据cygoods_id把工序数据筛选出来
                    for (int j = listgx.Count - 1; j >= 0; j--)
                    {
                        // The ids are compared as strings, so the values from the two queries
                        // match even if their boxed numeric types differ.
                        if (listgx[j]["cygongxu_cygoods"].ToString() == re.list[i]["cygoods_id"].ToString())
                        {
                            listgx2.Add(listgx[j]);
                            listgx.RemoveAt(j);
                        }
                    }
                    // Rows with no matching records still get an empty list under cygongxuList.
                    re.list[i].Add("cygongxuList", listgx2);
                }
            }
            return re;
        }
        /// <summary>
        /// 列表
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static ReturnModel CygoodsSelect(int datas_index, Dictionary<string, object> whereObj, Dictionary<string, object> wheregxObj, string orderStr, string sessionid)
        {
            // Applies the same filtering, computed columns and cygongxu attachment as CygoodsPage,
            // but returns every matching row through DALHelp.SelectBy with no paging or totals. A
            // failed authorization returns the check's own ReturnModel.
            ReturnModel re = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                re = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;
                if (re.code != 0)
                {
                    return re;
                }
            }
            // As in CygoodsPage, the inner filter runs inside the derived table, and where2
            // filters the computed overrun columns outside it.
            var where = CygoodsWhere(whereObj);
            string where2 = "";
            if (whereObj.ContainsKey("ischaotime2") && whereObj["ischaotime2"].ToString() != "")
            {
                if (whereObj["ischaotime2"].ToString() == "1")
                {
                    where2 += " and cygoods_chaotime2>0";
                }
                else if (whereObj["ischaotime2"].ToString() == "0")
                {
                    where2 += " and cygoods_chaotime2=0";
                }
            }
            if (whereObj.ContainsKey("ischaotime") && whereObj["ischaotime"].ToString() != "")
            {
                if (whereObj["ischaotime"].ToString() == "1")
                {
                    where2 += " and cygoods_chaotime>0";
                }
                else if (whereObj["ischaotime"].ToString() == "0")
                {
                    where2 += " and cygoods_chaotime=0";
                }
            }
            // Trims the leading " and" as in CygoodsPage. An empty where2 leaves the outer query
            // unfiltered.
            if (where2.Length > 5)
            {
                where2 = "where" + where2.Substring(4, where2.Length - 4);
            }
            string headerStr = "cygoods_id,cygoods_company,cygoods_store,cygoods_kds,cygoods_cyorder,cygoods_numbe,cygoods_numbetrue,cygoods_unitnumbe,cygoods_unitname2,cygoods_statu,cygoods_adddate,cygoods_servewaydate,cygoods_sizename,cygoods_unitname,cygoods_goodsname,cygoods_price,cygoods_price*cygoods_numbetrue as cygoods_money,cygoods_method,cygoods_memo,cygoods_addtype,cygoods_pkgname,cygoods_haston_numbe,cygoods_serveway,cygoods_fdate,cygoods_fdatetrue,cygoods_areaname,cygoods_areaname2,cygoods_areaparent,cygoods_renshu,cygoods_saletype,cygoods_barcode,store_name,kds_name,cygoods_idapi,cygoods_goodstype,cygoods_hanton_adddate,cygoods_hanton_modidate,cygoods_pingjia,cygoods_pingjiamemo,cygoods_numbe-cygoods_numbetrue as cygoods_numbeback,cygoods_shunxutrue";
            headerStr += ",CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue) as float) / 60) as cygoods_timetrue";
            headerStr += ",cygoods_time";
            headerStr += ",case when DATEDIFF(ss,cygoods_fdate,cygoods_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cygoods_fdate,cygoods_fdatetrue) as float) / 60) else 0 end as cygoods_chaotime";
            headerStr += ",cygoods_areacatetime*cygoods_shunxutrue as cygoods_time2";
            headerStr += ",case when CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue) as float) / 60)-cygoods_areacatetime*cygoods_shunxutrue>0 then CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygoods_fdatetrue) as float) / 60)-cygoods_areacatetime*cygoods_shunxutrue else 0 end as cygoods_chaotime2";

            string fromString11 = "(select " + headerStr + " from db_cygoods with (nolock) left join db_store with (nolock) on store_id=cygoods_store left join db_kds with (nolock) on kds_id=cygoods_kds left join db_goods with (nolock) on goods_id=cygoods_goods " + where.where + ") as tmp2";
            // Arguments go in the order where, table source, field list, order, parameters. Here
            // the source is the derived table tmp2 and the field list is "*".
            re.list = DALHelp.SelectBy(datas_index, where2, fromString11, "*", orderStr, where.para.ToArray());
            re.code = 0;
            re.msg = "";

            // Issues one query per row when getcygongxu is "1", each keyed by that row's
            // cygoods_id.
            if (whereObj.ContainsKey("getcygongxu") && whereObj["getcygongxu"].ToString() == "1")
            {
                for (int i = 0; i < re.list.Count; i++)
                {
                    string wheregx = "db_cygongxu with (nolock) left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu";
                    string headergx = "cygongxu_cygoods,cygongxu_gongxu,cygongxu_numbetrue,cygongxu_fdate,cygongxu_fdatetrue,cygongxu_adddate,cygongxu_haston_numbe,cygongxu_numbebackongx,cygongxu_time,person_name,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3";

                    List<Dictionary<string, object>> list = DALHelp.Selects(datas_index, "select " + headergx + " from " + wheregx + " where cygongxu_cygoods=@cygongxu_cygoods", new IDbDataParameter[] { DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, re.list[i]["cygoods_id"]) });
                    re.list[i].Add("cygongxuList", list);
                }
            }
            else if (wheregxObj.Count > 0)
            {
                //再选择工序数据
                string wheregx = "db_cygongxu with (nolock) left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu";
                string headergx = "cygongxu_cygoods,cygongxu_gongxu,cygongxu_numbetrue,cygongxu_fdate,cygongxu_fdatetrue,cygongxu_adddate,cygongxu_haston_numbe,cygongxu_numbebackongx,cygongxu_time,person_name,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3";
                // Day-batched attachment as in CygoodsPage: it overwrites startdate and enddate in
                // the caller's wheregxObj and issues one query per change of day between
                // consecutive rows.
                string startdateold = "";
                List<Dictionary<string, object>> listgx = new List<Dictionary<string, object>>();
                for (int i = 0; i < re.list.Count; i++)
                {
                    string startdate = Convert.ToDateTime(re.list[i]["cygoods_adddate"]).ToString("yyyy-MM-dd");
                    if (startdateold != startdate)
                    {
                        startdateold = startdate;
                        listgx.Clear();
                        wheregxObj["startdate"] = startdateold;
                        wheregxObj["enddate"] = Convert.ToDateTime(startdateold).AddDays(1).ToString("yyyy-MM-dd") + " 05:59:59";
                        var wheregxModel = CygongxuWhere(wheregxObj);
                        listgx = DALHelp.SelectBy(datas_index, wheregxModel.where, wheregx, headergx, "order by cygongxu_adddate", wheregxModel.para.ToArray());
                    }
                    List<Dictionary<string, object>> listgx2 = new List<Dictionary<string, object>>();
                    //根据cygoods_id把工序数据筛选出来
                    for (int j = listgx.Count - 1; j >= 0; j--)
                    {
                        // Matched records are removed so each belongs to only one row. Iterating
                        // backwards keeps unvisited indices valid and leaves each row's list
                        // newest first.
                        if (listgx[j]["cygongxu_cygoods"].ToString() == re.list[i]["cygoods_id"].ToString())
                        {
                            listgx2.Add(listgx[j]);
                            listgx.RemoveAt(j);
                        }
                    }
                    re.list[i].Add("cygongxuList", listgx2);
                }
            }
            return re;
        }
        /// <summary>
        /// 列表
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static ReturnModel CygoodsSelectByKds(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns a plain list of cygoods rows joined to db_gongxu and db_goods. It carries
            // the raw time fields (cygoods_time, cygoods_areacatetime, cygoods_shunxu) instead of
            // computed overrun columns, and applies no ischaotime flags or cygongxu attachment.
            // Authorization follows the same empty-sessionid rule as the other list methods.
            ReturnModel re = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                re = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;
                if (re.code != 0)
                {
                    return re;
                }
            }
            var where = CygoodsWhere(whereObj);

            // In this method headerStr holds the table source and fromString11 holds the column
            // list. They go to SelectBy in the same positions as the source and "*" in
            // CygoodsSelect.
            string headerStr = "db_cygoods with (nolock) left join db_gongxu with (nolock) on gongxu_id=cygoods_gongxu left join db_goods with (nolock) on goods_id=cygoods_goods";
            string fromString11 = "cygoods_id,cygoods_cyorder,cygoods_numbe,cygoods_numbetrue,cygoods_unitnumbe,cygoods_unitname2,cygoods_statu,cygoods_adddate,cygoods_servewaydate,cygoods_sizename,cygoods_unitname,cygoods_goodsname,cygoods_method,cygoods_memo,cygoods_addtype,cygoods_pkgname,cygoods_haston_numbe,cygoods_serveway,cygoods_fdate,cygoods_fdatetrue,cygoods_area,cygoods_areaname,cygoods_areaname2,cygoods_areaparent,cygoods_renshu,cygoods_saletype,cygoods_barcode,cygoods_goodstype,cygoods_hanton_adddate,cygoods_hanton_modidate,cygoods_numbe-cygoods_numbetrue as cygoods_numbeback,cygoods_shunxutrue,cygoods_shunxu,cygoods_time,cygoods_areacatetime,cygoods_kds,cygoods_idapi,gongxu_name";
            // The CygoodsWhere clause is applied directly, with no derived table, because its
            // fixed clauses name stored columns only.
            re.list = DALHelp.SelectBy(datas_index, where.where, headerStr, fromString11, orderStr, where.para.ToArray());
            re.code = 0;
            re.msg = "";
            return re;
        }
        /// <summary>
        /// 取得一条
        /// </summary>
        /// <param name="cygoods_id"></param>
        /// <returns></returns>
        public static ReturnModel CygoodsOne(int datas_index, int cygoods_id, string sessionid)
        {
            // Unlike the list methods, authorization always runs here, even for an empty
            // sessionid, and a failure returns the check result unchanged. On success, the row
            // with this cygoods_id is read with every db_cygoods column plus goods_idapi from the
            // joined goods row, and placed in data.
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel re = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllbase.loginInfo;
            if (re.code != 0)
            {
                return re;
            }
            re.data = BLLHelp.SelectKey(datas_index, "cygoods_id", cygoods_id, "db_cygoods with (nolock) left join db_goods with (nolock) on goods_id=cygoods_goods", "db_cygoods.*,db_goods.goods_idapi");
            return re;
        }
        /// <summary>
        /// 列表传进的条件
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel CyorderWhere(Dictionary<string, object> whereObj)
        {
            // Follows the same pattern as CygoodsWhere, for db_cyorder columns. Each non-empty
            // entry adds an " and" clause with a typed parameter, cyorder_adddate is the default
            // date column, and the leading connector becomes "where" at the end. There are no
            // special ">0" or "!=1" values and no category filter.
            WhereModel re = new WhereModel();
            StringBuilder where = new StringBuilder();
            string datefield = "cyorder_adddate";
            if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "" && Regex.IsMatch(whereObj["datefield"].ToString(), "^[A-Za-z_][A-Za-z0-9_.]*$"))
            {
                datefield = whereObj["datefield"].ToString();
            }
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                where.Append(" and " + datefield + ">=@startdate");
                re.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                where.Append(" and " + datefield + "<=@enddate");
                re.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("cyorder_company") && whereObj["cyorder_company"].ToString() != "")
            {
                where.Append(" and cyorder_company=@cyorder_company");
                re.para.Add(DBHelper.CreateParameter("cyorder_company", DbType.Int32, whereObj["cyorder_company"]));
            }
            if (whereObj.ContainsKey("cyorder_store") && whereObj["cyorder_store"].ToString() != "")
            {
                where.Append(" and cyorder_store=@cyorder_store");
                re.para.Add(DBHelper.CreateParameter("cyorder_store", DbType.Int32, whereObj["cyorder_store"]));
            }
            if (whereObj.ContainsKey("cyorder_statu") && whereObj["cyorder_statu"].ToString() != "")
            {
                where.Append(" and cyorder_statu=@cyorder_statu");
                re.para.Add(DBHelper.CreateParameter("cyorder_statu", DbType.Int16, whereObj["cyorder_statu"]));
            }
            if (whereObj.ContainsKey("cyorder_shiduan") && whereObj["cyorder_shiduan"].ToString() != "")
            {
                where.Append(" and cyorder_shiduan=@cyorder_shiduan");
                re.para.Add(DBHelper.CreateParameter("cyorder_shiduan", DbType.String, whereObj["cyorder_shiduan"]));
            }
            if (whereObj.ContainsKey("cyorder_person") && whereObj["cyorder_person"].ToString() != "")
            {
                where.Append(" and cyorder_person=@cyorder_person");
                re.para.Add(DBHelper.CreateParameter("cyorder_person", DbType.Int32, whereObj["cyorder_person"]));
            }

            // Only cyorder_areaname gets a substring match; every other accepted keyfield is
            // compared for equality. As in CygoodsWhere, keyfield is read directly whenever
            // keyword is non-empty.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && Regex.IsMatch(whereObj["keyfield"].ToString(), "^[A-Za-z_][A-Za-z0-9_.]*$"))
            {
                if (whereObj["keyfield"].ToString() == "cyorder_areaname")
                {
                    where.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    where.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                re.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            // For example, " and cyorder_statu=@cyorder_statu" becomes "where
            // cyorder_statu=@cyorder_statu". With no filters, the result is an empty string.
            if (where.Length > 5)
            {
                where.Remove(0, 4);
                where.Insert(0, "where");
            }
            re.where = where.ToString();

            return re;
        }
    }

}
