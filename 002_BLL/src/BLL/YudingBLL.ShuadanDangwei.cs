/*
 * Provides listing, paging, single-row, insert, update and delete operations over the db_shuadan
 * and db_dangwei tables. Each family builds its filter through a Where method that turns a
 * key/value dictionary into a parameterized SQL where clause. The Page and Select methods then
 * join that clause with fixed table and column strings and pass it to PageHelp or DALHelp. Most
 * methods first run BLLBase.CheckUserAuthorization on the session id and return its result as is
 * when its code is non-zero, and several skip that check when the session id is empty. Outcomes
 * travel back in ReturnModel or PageModel, with code 0 for success and -1 for a failed write.
 */
using CyriFen;
using Newtonsoft.Json.Linq;
using WeixinPay;
using System.Data;
using System;
using System.Linq;

using System.Collections.Generic;
using System.Web;
using Weixin;
using System.Text;
using System.Text.RegularExpressions;

namespace BLL
{
    public partial class YudingBLL{
        /// <summary>
        /// Accepts only names that start with a letter or underscore and continue with letters,
        /// digits or underscores, so "yuding_username" passes while "a b" or "x;y" fail, and null
        /// returns false. The Where builders check keyfield with it before splicing that column
        /// name into SQL text, because a column name cannot be bound as a parameter.
        /// </summary>
        private static bool IsSafeField(string name)
        {
            return name != null && Regex.IsMatch(name, "^[A-Za-z_][A-Za-z0-9_]*$");
        }

        /// <summary>
        /// Every filter is optional: a key that is missing, or whose value prints as an empty
        /// string, adds nothing. Each match appends a clause that starts with " and" together with
        /// a same-named parameter in res.para, so the clause text and the parameter list stay in
        /// step. A key that is present with a null value throws on ToString.
        /// </summary>
        public static WhereModel ShuadanWhere(Dictionary<string,object> whereObj)
        {
            WhereModel res = new WhereModel();
            StringBuilder where = new StringBuilder();
            // startdate and enddate bound an inclusive range on shuadan_adddate, and either one
            // may be given alone.
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                where.Append(" and shuadan_adddate>=@startdate");
                res.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                where.Append(" and shuadan_adddate<=@enddate");
                res.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("shuadan_company") && whereObj["shuadan_company"].ToString() != "")
            {
                where.Append(" and shuadan_company=@shuadan_company");
                res.para.Add(DBHelper.CreateParameter("shuadan_company", DbType.Int32, whereObj["shuadan_company"]));
            }
            if (whereObj.ContainsKey("shuadan_store") && whereObj["shuadan_store"].ToString() != "")
            {
                where.Append(" and shuadan_store=@shuadan_store");
                res.para.Add(DBHelper.CreateParameter("shuadan_store", DbType.Int32, whereObj["shuadan_store"]));
            }
            if (whereObj.ContainsKey("shuadan_yuding") && whereObj["shuadan_yuding"].ToString() != "")
            {
                where.Append(" and shuadan_yuding=@shuadan_yuding");
                res.para.Add(DBHelper.CreateParameter("shuadan_yuding", DbType.Int32, whereObj["shuadan_yuding"]));
            }
            // Matches inside a comma-separated column by wrapping both the column and the value in
            // commas. For example, area_id 5 becomes ",5,", which is found in ",3,5,12," but not
            // in ",15,", so partial numbers never match.
            if (whereObj.ContainsKey("area_id") && whereObj["area_id"].ToString() != "")
            {
                where.Append(" and charindex(@area_id, ','+yuding_areas+',')>0");
                res.para.Add(DBHelper.CreateParameter("area_id", DbType.String, "," + whereObj["area_id"].ToString() + ","));
            }
            if (whereObj.ContainsKey("yuding_login1") && whereObj["yuding_login1"].ToString() != "")
            {
                where.Append(" and yuding_login1=@yuding_login1");
                res.para.Add(DBHelper.CreateParameter("yuding_login1", DbType.Int32, whereObj["yuding_login1"]));
            }
            // shuadan_islook and shuadan_type are bound as Int16, while the store, company,
            // booking and login filters use Int32.
            if (whereObj.ContainsKey("shuadan_islook") && whereObj["shuadan_islook"].ToString() != "")
            {
                where.Append(" and shuadan_islook=@shuadan_islook");
                res.para.Add(DBHelper.CreateParameter("shuadan_islook", DbType.Int16, whereObj["shuadan_islook"]));
            }
            if (whereObj.ContainsKey("shuadan_type") && whereObj["shuadan_type"].ToString() != "")
            {
                where.Append(" and shuadan_type=@shuadan_type");
                res.para.Add(DBHelper.CreateParameter("shuadan_type", DbType.Int16, whereObj["shuadan_type"]));
            }
            // keyfield is read only when keyword is non-empty, and it must then be present or the
            // dictionary indexer throws KeyNotFoundException. A keyfield that fails IsSafeField
            // drops the keyword filter without raising an error.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                // These four columns are compared for equality. Any other accepted column is
                // searched as a substring with charindex, so keyword "138" matches a
                // yuding_usertel of "13812345678".
                if (whereObj["keyfield"].ToString() == "yuding_bianhao"
                    || whereObj["keyfield"].ToString() == "yuding_id"
                    || whereObj["keyfield"].ToString() == "shuadan_type"
                    || whereObj["keyfield"].ToString() == "shuadan_memo")
                {
                    where.Append(" and "+ whereObj["keyfield"].ToString() +"=@keyword");
                }
                else
                {
                    where.Append(" and charindex(@keyword,"+ whereObj["keyfield"].ToString() +")>0");
                }
                
                res.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // Every clause begins with the four characters " and", so removing them and inserting
            // "where" turns " and shuadan_store=@shuadan_store" into "where
            // shuadan_store=@shuadan_store". With no clauses the builder stays empty, res.where is
            // "" and callers query without a filter.
            if (where.Length > 5)
            {
                where.Remove(0, 4);
                where.Insert(0, "where");
            }
            res.where = where.ToString();
            return res;
        }


        /// <summary>
        /// Returns one page of db_shuadan rows joined to their db_yuding, db_login and db_store
        /// rows. res.page is read back from PageHelp after the query rather than copied from the
        /// page argument.
        /// </summary>
        public static PageModel ShuadanPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel res = new PageModel();
            ReturnModel retStu = new ReturnModel();
          
            // An empty session id skips authorization entirely. Any other value must pass, or its
            // code and msg are copied into the page result and no query runs.
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                retStu = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (retStu.code != 0)
                {
                    res.code = retStu.code;
                    res.msg = retStu.msg;
                    return res;
                }
            }

            WhereModel where = ShuadanWhere(whereObj);

            // The left joins keep shuadan rows whose booking, login or store row is missing, and
            // the joined columns then come back null.
            string table = "db_shuadan with (nolock) " +
                "left join db_yuding with (nolock) on yuding_id=shuadan_yuding " +
                "left join db_login with (nolock) on login_id=yuding_login1 "+
                "left join db_store with (nolock) on store_id=shuadan_store";
            string fieldstr = "shuadan_id,shuadan_company,shuadan_store,shuadan_islook,shuadan_adddate,shuadan_yuding,shuadan_type,shuadan_memo,"+
                "login_name,store_name,yuding_id,yuding_member,yuding_date,yuding_shiduan,yuding_duixian,yuding_username,yuding_sex"+
                ",yuding_usertel,yuding_login1,yuding_zuoshu,yuding_renshu,yuding_statu,yuding_leixintype,yuding_areastr";
            string keyfield = "shuadan_id";
            string orders = "";
            Dictionary<string, string> fieldNameList = new Dictionary<string, string>();
         
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            // The result fields below are all read from ph after this call, and res.data takes
            // SumInfo unless the count branch replaces it.
            ph.PageSelectBy(where.where, table, fieldstr, orderStr, fieldNameList, keyfield, orders, where.para.ToArray());
            res.code = 0;
            res.msg = "";
            res.page = ph.PageIndex;
            res.count = ph.RecordCount;
            res.list = ph.rows;
            res.data = ph.SumInfo;
            // When the caller passes a count key, whatever its value, res.data is replaced by a
            // totals row. numbe counts all matching rows, numbe1 those with shuadan_islook=1 and
            // numbe0 those with 0.
            if (whereObj.ContainsKey("count"))
            {
                // shuadan_islook is removed from the caller's own dictionary before the filter is
                // rebuilt, so the totals cover both values even when the page is filtered on one,
                // and the caller sees the key gone afterwards. For example, 10 matches with 4
                // looked give numbe 10, numbe1 4 and numbe0 6.
                if (whereObj.ContainsKey("shuadan_islook")) whereObj.Remove("shuadan_islook");
                where = ShuadanWhere(whereObj);
                // isnull turns the two sums into 0 when no rows match, because SUM over no rows
                // yields null while COUNT yields 0.
                res.data =DALHelp.SelectOne(datas_index, "select count(shuadan_id) as numbe,"+
                    "isnull(sum(case when shuadan_islook=1 then 1 else 0 end),0) as numbe1,"+
                    "isnull(sum(case when shuadan_islook=0 then 1 else 0 end),0) as numbe0" +
                    " from " + table + " " + where.where, where.para.ToArray());
            }
            return res;
        }

        /// <summary>
        /// Uses the same filter and joins as ShuadanPage but returns every matching row unpaged in
        /// retStu.list. Its column list leaves out yuding_leixintype.
        /// </summary>
        public static ReturnModel ShuadanSelect(int datas_index, Dictionary<string, object> whereObj,string orderStr, string sessionid)
        {
            ReturnModel retStu = new ReturnModel();

            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                retStu = bll.CheckUserAuthorization(sessionid);
                if (retStu.code != 0)
                {
                    return retStu;
                }
            }

            WhereModel where = ShuadanWhere(whereObj);

            string table = "db_shuadan with (nolock) " +
                "left join db_yuding with (nolock) on yuding_id=shuadan_yuding " +
                "left join db_login with (nolock) on login_id=yuding_login1 " +
                "left join db_store with (nolock) on store_id=shuadan_store";
            string fieldstr = "shuadan_id,shuadan_company,shuadan_store,shuadan_islook,shuadan_adddate,shuadan_yuding,shuadan_type,shuadan_memo," +
                "login_name,store_name,yuding_id,yuding_member,yuding_date,yuding_shiduan,yuding_duixian,yuding_username,yuding_sex" +
                ",yuding_usertel,yuding_login1,yuding_zuoshu,yuding_renshu,yuding_statu,yuding_areastr";
          
            retStu.list = DALHelp.SelectBy(datas_index, where.where, table, fieldstr, orderStr, where.para.ToArray());
            retStu.code = 0;
            retStu.msg = "";

            return retStu;
        }

        /// <summary>
        /// Fetches one db_shuadan row by key with all columns and no authorization check, and code
        /// is 0 whatever SelectKey returns.
        /// </summary>
        public static ReturnModel ShuadanOne(int datas_index, int shuadan_id)
        {
            ReturnModel retStu = new ReturnModel();
            retStu.code = 0;
            retStu.msg = "";
            retStu.data = BLLHelp.SelectKey(datas_index, "shuadan_id", shuadan_id, "db_shuadan with (nolock)", "*");
            return retStu;
        }
        /// <summary>
        /// Fills defaults for keys the caller omitted: shuadan_type and shuadan_islook become 0,
        /// and shuadan_adddate becomes the current local time as text. The info dictionary is
        /// changed in place and passed whole to DALHelp.Insert.
        /// </summary>
        public static ReturnModel ShuadanInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel retStu = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                retStu = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (retStu.code != 0)
                {
                    return retStu;
                }
            }
            if (!info.ContainsKey("shuadan_type")) info["shuadan_type"] = 0;
            if (!info.ContainsKey("shuadan_islook")) info["shuadan_islook"] = 0;
            if (!info.ContainsKey("shuadan_adddate")) info["shuadan_adddate"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            try { 
                DALHelp.Insert(datas_index, info, "db_shuadan");
                retStu.code = 0;
                retStu.msg = "操作成功";
                return retStu;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                retStu.code = -1;
                retStu.msg = "系统错误";
                return retStu;
            }
    
        }
        /// <summary>
        /// Unlike ShuadanInsert, this method always runs the authorization check, so an empty
        /// session id goes to CheckUserAuthorization instead of skipping it.
        /// </summary>
        public static ReturnModel ShuadanDelete(int datas_index, int shuadan_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel retStu = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (retStu.code != 0)
            {
                return retStu;
            }
            try
            {
                DALHelp.Delete(datas_index, "shuadan_id", shuadan_id, "db_shuadan");
                retStu.code = 0;
                retStu.msg = "操作成功";
                return retStu;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                retStu.code = -1;
                retStu.msg = "系统错误";
                return retStu;
            }
        }
        /// <summary>
        /// info must carry shuadan_id, which DALHelp.Update receives as the key column, and a false
        /// return is reported as code -1. Exceptions from Update are not caught here.
        /// </summary>
        public static ReturnModel ShuadanUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel retStu = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (retStu.code != 0)
            {
                return retStu;
            }
            if (DALHelp.Update(datas_index, info, "db_shuadan", "shuadan_id"))
            {
                retStu.code = 0;
                retStu.msg = "操作成功";
            }
            else
            {
                retStu.code = -1;
                retStu.msg = "操作失败";
            }
            return retStu;
        }

        /// <summary>
        /// Sets shuadan_islook to 1. A non-empty shuadan_id marks that one row and takes priority;
        /// otherwise a non-empty shuadan_store marks every unmarked row of that store. When both
        /// are empty or no row changes, the authorization result is returned with no success
        /// message set.
        /// </summary>
        public static ReturnModel ShuadanLook(int datas_index,string shuadan_store, string shuadan_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel retStu = bll.CheckUserAuthorization(sessionid);

            if (retStu.code != 0)
            {
                return retStu;
            }
  
            if (shuadan_id != "")
            {
                if (DBHelper.DBNList[datas_index].ExecuteNonQuery(
                    "update db_shuadan set shuadan_islook=1 where shuadan_id=@shuadan_id", 
                    DBHelper.CreateParameter("shuadan_id", DbType.Int32, shuadan_id)) > 0)
                {
                    retStu.code = 0;
                    retStu.msg = "操作成功";
                }
            } else if (shuadan_store != "")
            {
                // The shuadan_islook=0 condition leaves rows that are already marked out of the
                // affected count. A store with nothing left to mark therefore reports 0 rows and
                // gets no success message.
                if (DBHelper.DBNList[datas_index].ExecuteNonQuery(
                   "update db_shuadan set shuadan_islook=1 where shuadan_store=@shuadan_store and shuadan_islook=0",
                   DBHelper.CreateParameter("shuadan_store", DbType.Int32, shuadan_store)) > 0)
                {
                    retStu.code = 0;
                    retStu.msg = "操作成功";
                }
            }

            
            return retStu;
        }

        /// <summary>
        /// Follows the same scheme as ShuadanWhere for db_dangwei, with one difference.
        /// dangwei_date and dangwei_shiduan, when present but empty, add " and 1=2", so the query
        /// returns no rows instead of dropping the filter.
        /// </summary>
        public static WhereModel DangweiWhere(Dictionary<string, object> whereObj)
        {
            WhereModel res = new WhereModel();
            StringBuilder where = new StringBuilder();
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                where.Append(" and dangwei_date>=@startdate");
                res.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                where.Append(" and dangwei_date<=@enddate");
                res.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            // The key's presence is checked apart from its value so that an explicitly empty date
            // matches nothing. For example, {dangwei_date: ""} becomes " and 1=2", and the prefix
            // step below turns that into "where 1=2".
            if (whereObj.ContainsKey("dangwei_date") )
            {
                if (whereObj["dangwei_date"].ToString() != "")
                {
                    where.Append(" and dangwei_date=@dangwei_date");
                    res.para.Add(DBHelper.CreateParameter("dangwei_date", DbType.DateTime, whereObj["dangwei_date"]));
                }
                else
                {
                    where.Append(" and 1=2");
                }
            }
            if (whereObj.ContainsKey("dangwei_company") && whereObj["dangwei_company"].ToString() != "")
            {
                where.Append(" and dangwei_company=@dangwei_company");
                res.para.Add(DBHelper.CreateParameter("dangwei_company", DbType.Int32, whereObj["dangwei_company"]));
            }
            if (whereObj.ContainsKey("dangwei_store") && whereObj["dangwei_store"].ToString() != "")
            {
                where.Append(" and dangwei_store=@dangwei_store");
                res.para.Add(DBHelper.CreateParameter("dangwei_store", DbType.Int32, whereObj["dangwei_store"]));
            }
            // dangwei_shiduan is bound as a string, unlike the integer company and store filters.
            if (whereObj.ContainsKey("dangwei_shiduan"))
            {
                if (whereObj["dangwei_shiduan"].ToString() != "")
                {
                    where.Append(" and dangwei_shiduan=@dangwei_shiduan");
                    res.para.Add(DBHelper.CreateParameter("dangwei_shiduan", DbType.String, whereObj["dangwei_shiduan"]));
                }
                else
                {
                    where.Append(" and 1=2");
                }
            }
            // Unlike ShuadanWhere, every accepted keyfield here gets a substring search, and no
            // column uses exact matching.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                where.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                res.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            if (where.Length > 5)
            {
                where.Remove(0, 4);
                where.Insert(0, "where");
            }
            res.where = where.ToString();
            return res;
        }


        /// <summary>
        /// Pages db_dangwei rows together with their store name. The flow matches ShuadanPage
        /// without the count totals, so res.data always carries PageHelp.SumInfo.
        /// </summary>
        public static PageModel DangweiPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel res = new PageModel();
            ReturnModel retStu = new ReturnModel();

            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                retStu = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (retStu.code != 0)
                {
                    res.code = retStu.code;
                    res.msg = retStu.msg;
                    return res;
                }
            }

            WhereModel where = DangweiWhere(whereObj);

            string table = "db_dangwei with (nolock) " +
                "left join db_store with (nolock) on store_id=dangwei_store";
            string fieldstr = "dangwei_id,dangwei_company,dangwei_store,dangwei_date,dangwei_name,dangwei_shiduan,dangwei_starttime,dangwei_endtime," +
                "store_name";
            string keyfield = "dangwei_id";
            string orders = "";
            Dictionary<string, string> fieldNameList = new Dictionary<string, string>();

            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(where.where, table, fieldstr, orderStr, fieldNameList, keyfield, orders, where.para.ToArray());
            res.code = 0;
            res.msg = "";
            res.page = ph.PageIndex;
            res.count = ph.RecordCount;
            res.list = ph.rows;
            res.data = ph.SumInfo;
 
            return res;
        }

        /// <summary>
        /// Returns all matching db_dangwei rows unpaged. The authorization check always runs here,
        /// even for an empty session id.
        /// </summary>
        public static ReturnModel DangweiSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel retStu = new ReturnModel();
            BLLBase bll = new BLLBase(datas_index);
            retStu = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (retStu.code != 0)
            {
                return retStu;
            }

            WhereModel where = DangweiWhere(whereObj);

            string table = "db_dangwei with (nolock) " +
                "left join db_store with (nolock) on store_id=dangwei_store";
            string fieldstr = "dangwei_id,dangwei_company,dangwei_store,dangwei_date,dangwei_name,dangwei_shiduan,dangwei_starttime,dangwei_endtime," +
                "store_name";
            retStu.list = DALHelp.SelectBy(datas_index, where.where, table, fieldstr, orderStr, where.para.ToArray());
            retStu.code = 0;
            retStu.msg = "";
            return retStu;
        }

        /// <summary>
        /// Fetches one db_dangwei row by key with all columns and no authorization check.
        /// </summary>
        public static ReturnModel DangweiOne(int datas_index, int dangwei_id)
        {
            ReturnModel retStu = new ReturnModel();
            retStu.code = 0;
            retStu.msg = "";
            retStu.data = BLLHelp.SelectKey(datas_index, "dangwei_id", dangwei_id, "db_dangwei with (nolock)", "*");
            return retStu;
        }

        /// <summary>
        /// Creates one db_dangwei row for each day from dangwei_date to dangwei_date2 inclusive,
        /// and skips any day that already has a row with the same store, shiduan and name. info
        /// must hold dangwei_date, dangwei_date2, dangwei_company, dangwei_store, dangwei_shiduan
        /// and dangwei_name, and missing start and end times default to empty strings.
        /// </summary>
        public static ReturnModel DangweiInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel retStu = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                retStu = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (retStu.code != 0)
                {
                    return retStu;
                }
            }

            if (!info.ContainsKey("dangwei_starttime")) info["dangwei_starttime"] = "";
            if (!info.ContainsKey("dangwei_endtime")) info["dangwei_endtime"] = "";

            // Rows are collected first and written together after the loop, so the duplicate check
            // only sees rows that existed before this call.
            List<Dictionary<string, object>> inserts = new List<Dictionary<string, object>>();
            DateTime date1 = Convert.ToDateTime(info["dangwei_date"]);
            int num = 0;
            // With dangwei_date on day 1 and dangwei_date2 on day 3, days 1, 2 and 3 are checked,
            // then date1 reaches day 4, which is past dangwei_date2, and the loop stops. The start
            // day is checked even when dangwei_date2 is earlier. num caps the run at 31 days:
            // after the 31st day num becomes 31 and the loop breaks.
            while (true) {
                int num2 = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar(
                    "select count(dangwei_id) from db_dangwei where dangwei_date=@dangwei_date and dangwei_store=@dangwei_store and dangwei_shiduan=@dangwei_shiduan and dangwei_name=@dangwei_name",
                    DBHelper.CreateParameter("dangwei_date", DbType.DateTime,date1),
                    DBHelper.CreateParameter("dangwei_store", DbType.Int32,info["dangwei_store"]),
                    DBHelper.CreateParameter("dangwei_shiduan", DbType.String,info["dangwei_shiduan"]),
                    DBHelper.CreateParameter("dangwei_name", DbType.String,info["dangwei_name"])
                    ));
                if (num2 == 0)
                {
                    Dictionary<string, object> insert = new Dictionary<string, object>();
                    insert["dangwei_company"] = info["dangwei_company"];
                    insert["dangwei_store"] = info["dangwei_store"];
                    insert["dangwei_date"] = date1;
                    insert["dangwei_shiduan"] = info["dangwei_shiduan"];
                    insert["dangwei_name"] = info["dangwei_name"];
                    insert["dangwei_starttime"] = info["dangwei_starttime"];
                    insert["dangwei_endtime"] = info["dangwei_endtime"];
                    inserts.Add(insert);
                }
                date1 = date1.AddDays(1);
                // The comparison uses full DateTime values, and date1 keeps any time part of
                // dangwei_date, so a time on either date moves where the range ends.
                if (Convert.ToDateTime(info["dangwei_date2"]) < date1) break;
                num += 1;
                if (num > 30) break;
            }
            
            
            try
            {
                // Duplicate days are skipped without error. If every day was a duplicate, Inserts
                // is not called and the result is still code 0.
                if (inserts.Count>0) DALHelp.Inserts(datas_index, inserts, "db_dangwei");
                retStu.code = 0;
                retStu.msg = "操作成功";
                return retStu;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                retStu.code = -1;
                retStu.msg = "系统错误";
                return retStu;
            }

        }

        /// <summary>
        /// Deletes a single db_dangwei row by id after an authorization check that always runs.
        /// Exceptions are logged and returned as code -1.
        /// </summary>
        public static ReturnModel DangweiDelete(int datas_index, int dangwei_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel retStu = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (retStu.code != 0)
            {
                return retStu;
            }
            try
            {
                DALHelp.Delete(datas_index, "dangwei_id", dangwei_id, "db_dangwei");
                retStu.code = 0;
                retStu.msg = "操作成功";
                return retStu;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                retStu.code = -1;
                retStu.msg = "系统错误";
                return retStu;
            }

        }

        /// <summary>
        /// Deletes each id in list through one TSHelper and calls TSCommit only after every delete
        /// has been issued. If any delete throws, TSRollback is called instead and code -1 is
        /// returned. An empty list commits nothing and returns code 0.
        /// </summary>
        public static ReturnModel DangweiDeletes(int datas_index, List<object> list, string sessionid)
        {
            ReturnModel retStu = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                retStu = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (retStu.code != 0)
                {
                    return retStu;
                }
            }
            TSHelper tsp = new TSHelper(datas_index);

            try
            {
                for(var i = 0; i < list.Count; i++)
                {
                    tsp.Delete("dangwei_id", list[i], "db_dangwei");
                }
                tsp.TSCommit();
                retStu.code = 0;
                retStu.msg = "操作成功";
                return retStu;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsp.TSRollback();
                retStu.code = -1;
                retStu.msg = "系统错误";
                return retStu;
            }
        }

        /// <summary>
        /// Rejects an update that would give this row the same date, store, shiduan and name as
        /// another row. info must hold all five keys used in the check, and dangwei_date must
        /// convert to DateTime, or the exception escapes because nothing here catches it.
        /// </summary>
        public static ReturnModel DangweiUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel retStu = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (retStu.code != 0)
            {
                return retStu;
            }
            DateTime date1 = Convert.ToDateTime(info["dangwei_date"]);
            // dangwei_id<>@dangwei_id leaves the row itself out of the count, so saving a row with
            // its own unchanged values is allowed.
            int num2 = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar(
                    "select count(dangwei_id) from db_dangwei where dangwei_date=@dangwei_date and dangwei_store=@dangwei_store and dangwei_shiduan=@dangwei_shiduan and dangwei_name=@dangwei_name and dangwei_id<>@dangwei_id",
                    DBHelper.CreateParameter("dangwei_date", DbType.DateTime, date1),
                    DBHelper.CreateParameter("dangwei_store", DbType.Int32, info["dangwei_store"]),
                    DBHelper.CreateParameter("dangwei_shiduan", DbType.String, info["dangwei_shiduan"]),
                    DBHelper.CreateParameter("dangwei_name", DbType.String, info["dangwei_name"]),
                    DBHelper.CreateParameter("dangwei_id", DbType.Int32, info["dangwei_id"])
                    ));
            if (num2 > 0)
            {
                retStu.code = -1;
                retStu.msg = "档位重复";
                return retStu;
            }

            // DALHelp.Update uses dangwei_id as the key column, and a false return becomes code
            // -1.
            if (DALHelp.Update(datas_index, info, "db_dangwei", "dangwei_id"))
            {
                retStu.code = 0;
                retStu.msg = "操作成功";
            }
            else
            {
                retStu.code = -1;
                retStu.msg = "操作失败";
            }
            return retStu;
        }
    }
}
