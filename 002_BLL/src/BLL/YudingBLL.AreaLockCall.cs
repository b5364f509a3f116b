/*
 * Provides query, paging, single-row and delete logic for area table locks (db_arealock) and
 * incoming call records (db_call), plus a filter builder for genjin rows. The Where builders turn
 * a dictionary of optional filters into a WhereModel: where text beginning with "where", with
 * values held as bound parameters. The page and list methods pass that model, with fixed join and
 * field strings, to PageHelp or DALHelp. Most public methods first validate the session through
 * BLLBase.CheckUserAuthorization. The deletes then write an operation log with
 * LoginBLL.RiziInsert.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CyriFen;
using System.Data;

namespace BLL
{
    public partial class YudingBLL
    {
        /// <summary>
        /// 字段名是否只含安全字符
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        private static bool IsSafeFieldName(string field)
        {
            // Only letters, digits, underscore, dot and plus pass, and at least one character is
            // required, so an empty name returns false. Callers use this gate for column names
            // that are spliced into SQL text rather than bound as parameters, such as datefield
            // and keyfield. The dot lets qualified names like db_login.login_name through.
            return Regex.IsMatch(field, @"^[A-Za-z0-9_\.\+]+$");
        }
        /// <summary>
        /// 锁台批量删除
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel AreaLockDelete(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // When a session is given, rm becomes the object returned by the authorization check;
            // it is later overwritten with the final code and message.
            ReturnModel rm = new ReturnModel();
            // Starts empty, so with an empty sessionid logininfo.Count stays 0 and the operation
            // log at the end is skipped.
            Dictionary<string, object> logininfo = new Dictionary<string, object>();
            // An empty sessionid skips authorization. Any other value must pass
            // CheckUserAuthorization, and a non-zero code is returned unchanged to the caller.
            if (sessionid != "")
            {
                // The BLLBase instance keeps the login data of the checked session, which is read
                // back through loginInfo right after the check.
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                logininfo = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // Collects arealock_id values from every day, area and time-slot combination; the
            // actual delete happens once, after the loop.
            List<Object> keys = new List<Object>();
            // arealock_areas is a comma-separated id list; for example "3,5" gives two areas, each
            // later bound as an Int32 parameter.
            string[] areas = info["arealock_areas"].ToString().Split(',');
            DateTime aldate = Convert.ToDateTime(info["arealock_date"]);
            // cs counts the days processed after the first one and bounds the loop.
            int cs = 0;
            // Walks day by day from arealock_date. The body runs once before any end check, so the
            // start day is processed even if arealock_date2 is earlier.
            while (true)
            {
                for(int i = 0; i < areas.Length; i++)
                {
                    // Each of the five slot fields is queried only when non-empty, and the checks
                    // run in the order 1, 2, 4, 3, 5. If two slot fields hold the same value, the
                    // same ids are found and added twice.
                    if (info["arealock_shiduan1"].ToString() != "")
                    {
                        // A lock row is collected only when its date, company, slot value and area
                        // all match exactly.
                        var listct = DALHelp.Selects(datas_index, "select arealock_id from db_arealock where arealock_date=@arealock_date and arealock_company=@arealock_company and arealock_shiduan=@arealock_shiduan and arealock_area=@arealock_area"
                        , DBHelper.CreateParameter("arealock_date", DbType.DateTime, aldate)
                        , DBHelper.CreateParameter("arealock_company", DbType.Int32, info["arealock_company"])
                        , DBHelper.CreateParameter("arealock_shiduan", DbType.String, info["arealock_shiduan1"])
                        , DBHelper.CreateParameter("arealock_area", DbType.Int32, areas[i]));
                        // Only the id column is read from each returned row; the ids are added in
                        // query order.
                        for(int j = 0; j < listct.Count; j++)
                        {
                            keys.Add(listct[j]["arealock_id"]);
                        }
                    }
                    if (info["arealock_shiduan2"].ToString() != "")
                    {
                        var listct = DALHelp.Selects(datas_index, "select arealock_id from db_arealock where arealock_date=@arealock_date and arealock_company=@arealock_company and arealock_shiduan=@arealock_shiduan and arealock_area=@arealock_area"
                        , DBHelper.CreateParameter("arealock_date", DbType.DateTime, aldate)
                        , DBHelper.CreateParameter("arealock_company", DbType.Int32, info["arealock_company"])
                        , DBHelper.CreateParameter("arealock_shiduan", DbType.String, info["arealock_shiduan2"])
                        , DBHelper.CreateParameter("arealock_area", DbType.Int32, areas[i]));
                        for (int j = 0; j < listct.Count; j++)
                        {
                            keys.Add(listct[j]["arealock_id"]);
                        }
                    }
                    if (info["arealock_shiduan4"].ToString() != "")
                    {
                        var listct = DALHelp.Selects(datas_index, "select arealock_id from db_arealock where arealock_date=@arealock_date and arealock_company=@arealock_company and arealock_shiduan=@arealock_shiduan and arealock_area=@arealock_area"
                        , DBHelper.CreateParameter("arealock_date", DbType.DateTime, aldate)
                        , DBHelper.CreateParameter("arealock_company", DbType.Int32, info["arealock_company"])
                        , DBHelper.CreateParameter("arealock_shiduan", DbType.String, info["arealock_shiduan4"])
                        , DBHelper.CreateParameter("arealock_area", DbType.Int32, areas[i]));
                        for (int j = 0; j < listct.Count; j++)
                        {
                            keys.Add(listct[j]["arealock_id"]);
                        }
                    }
                    if (info["arealock_shiduan3"].ToString() != "")
                    {
                        var listct = DALHelp.Selects(datas_index, "select arealock_id from db_arealock where arealock_date=@arealock_date and arealock_company=@arealock_company and arealock_shiduan=@arealock_shiduan and arealock_area=@arealock_area"
                        , DBHelper.CreateParameter("arealock_date", DbType.DateTime, aldate)
                        , DBHelper.CreateParameter("arealock_company", DbType.Int32, info["arealock_company"])
                        , DBHelper.CreateParameter("arealock_shiduan", DbType.String, info["arealock_shiduan3"])
                        , DBHelper.CreateParameter("arealock_area", DbType.Int32, areas[i]));
                        for (int j = 0; j < listct.Count; j++)
                        {
                            keys.Add(listct[j]["arealock_id"]);
                        }
                    }
                    if (info["arealock_shiduan5"].ToString() != "")
                    {
                        var listct = DALHelp.Selects(datas_index, "select arealock_id from db_arealock where arealock_date=@arealock_date and arealock_company=@arealock_company and arealock_shiduan=@arealock_shiduan and arealock_area=@arealock_area"
                        , DBHelper.CreateParameter("arealock_date", DbType.DateTime, aldate)
                        , DBHelper.CreateParameter("arealock_company", DbType.Int32, info["arealock_company"])
                        , DBHelper.CreateParameter("arealock_shiduan", DbType.String, info["arealock_shiduan5"])
                        , DBHelper.CreateParameter("arealock_area", DbType.Int32, areas[i]));
                        for (int j = 0; j < listct.Count; j++)
                        {
                            keys.Add(listct[j]["arealock_id"]);
                        }
                    }
                }
                // The end date is inclusive. After advancing, the loop stops once the new day is
                // past arealock_date2. Example: start day D and end day D+2 process D, D+1 and
                // D+2; then D+3 > D+2 breaks.
                aldate = aldate.AddDays(1);
                if (Convert.ToDateTime(info["arealock_date2"]) < aldate)
                {
                    break;
                }
                cs += 1;
                // Cap: cs reaches 31 after the 31st day, so at most 31 days are scanned whatever
                // arealock_date2 is.
                if (cs > 30)
                {
                    break;
                }
            }
            // Only the delete and the log are inside this try. The lookup queries in the loop
            // above run outside it, so their exceptions reach the caller instead of becoming code
            // -1.
            try
            {
                // The database call is skipped when nothing matched, and the method still reports
                // success in that case.
                if (keys.Count > 0)
                {
                    // All collected ids are removed from db_arealock by the arealock_id column in
                    // a single call.
                    DALHelp.Deletes(datas_index, "arealock_id", keys, "db_arealock");
                }

                rm.code = 0;
                rm.msg = "操作成功";
                // Logging needs both a session and login data. With an empty sessionid, logininfo
                // stays empty and no log is written.
                if(sessionid != "" && logininfo.Count>0)
                {
                    // Builds a readable list of area names for the log. The id list is wrapped as
                    // ",3,5," and each area is searched as ",id,", so id 3 does not match 13. FOR
                    // XML PATH joins the names with leading commas, ordered by area_order desc
                    // then area_id, and STUFF removes the first comma.
                    string area_name = DBHelper.DBNList[datas_index].ExecuteScalar("select stuff((select ','+area_name from db_area with (nolock) where charindex(',' + cast(area_id as varchar) + ',',@arealock_areas)>0 order by area_order desc,area_id for xml path('')),1,1,'') as arealock_areastr",
                   DBHelper.CreateParameter("arealock_areas", DbType.String, "," + info["arealock_areas"] + ","));
                    // Joins the non-empty slot values in the same 1, 2, 4, 3, 5 order used for the
                    // lookups.
                    string shiduan = "";
                    if (info["arealock_shiduan1"].ToString() != "")
                    {
                        shiduan = shiduan + "," + info["arealock_shiduan1"].ToString();
                    }
                    if (info["arealock_shiduan2"].ToString() != "")
                    {
                        shiduan = shiduan + "," + info["arealock_shiduan2"].ToString();
                    }
                    if (info["arealock_shiduan4"].ToString() != "")
                    {
                        shiduan = shiduan + "," + info["arealock_shiduan4"].ToString();
                    }
                    if (info["arealock_shiduan3"].ToString() != "")
                    {
                        shiduan = shiduan + "," + info["arealock_shiduan3"].ToString();
                    }
                    if (info["arealock_shiduan5"].ToString() != "")
                    {
                        shiduan = shiduan + "," + info["arealock_shiduan5"].ToString();
                    }
                    // Each piece was prepended with a comma, so the first character is a comma
                    // whenever the string is non-empty. For example, slots "A" and "C" give
                    // ",A,C", which becomes "A,C"; an empty string is left as is.
                    if (shiduan.Length > 0)
                    {
                        shiduan = shiduan.Substring(1, shiduan.Length - 1);
                    }
                    // Each flag equal to "1" adds a channel label; with both flags set the result
                    // is "APP端,电脑端" once the leading comma is cut.
                    string duixian = "";
                    if (info["arealock_duixian1"].ToString() == "1")
                    {
                        duixian = ",APP端";
                    }
                    if (info["arealock_duixian2"].ToString() == "1")
                    {
                        duixian = duixian + ",电脑端";
                    }
                    if (duixian.Length > 0)
                    {
                        duixian = duixian.Substring(1, duixian.Length - 1);
                    }
                    // The log text holds the area names, the date range as given in the request,
                    // the slots and the channels, separated by spaces.
                    string rzmemo = "取消锁台 " + area_name + " " + info["arealock_date"].ToString() + "到"+ info["arealock_date2"].ToString() + " " + shiduan+" "+duixian;
                    // The text is truncated to 200 characters before the log entry is written.
                    if (rzmemo.Length > 200)
                        rzmemo = rzmemo.Substring(0, 200);
                    // The entry takes the company from the request, and the login id and
                    // login_store1 from the session data.
                    LoginBLL.RiziInsert(datas_index, 1, info["arealock_company"].ToString(), logininfo["login_id"].ToString(), rzmemo, "锁台", logininfo["login_store1"].ToString());
                }
                return rm;
            }
            catch (Exception ex)
            {
                // A failure during the delete or the logging is written to the system log and
                // reported as code -1. If only the logging failed, the delete has already run.
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 区域锁台获取查询语句
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel AreaLockWhere(Dictionary<string, object> whereObj)
        {
            // Each filter that is present with a non-empty value appends " and <condition>" plus a
            // matching parameter; absent or empty keys add nothing.
            WhereModel wm = new WhereModel();
            StringBuilder whereStr = new StringBuilder();
            //日期相等
            if (whereObj.ContainsKey("arealock_date") && whereObj["arealock_date"].ToString() != "")
            {
                whereStr.Append(" and arealock_date=@arealock_date");
                wm.para.Add(DBHelper.CreateParameter("arealock_date", System.Data.DbType.DateTime, whereObj["arealock_date"]));
            }
            // The date column for startdate and enddate defaults to arealock_adddate. A
            // caller-supplied datefield replaces it only if IsSafeFieldName accepts it, because
            // the name is concatenated into the SQL.
            string addfield = "arealock_adddate";
            if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "" && IsSafeFieldName(whereObj["datefield"].ToString()))
            {
                addfield = whereObj["datefield"].ToString();
            }
            //添加时间
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                // Both bounds are inclusive and use the same column, and either can be given
                // alone.
                whereStr.Append(" and " + addfield + ">=@startdate");
                wm.para.Add(DBHelper.CreateParameter("startdate", System.Data.DbType.DateTime, whereObj["startdate"]));
            }
            //添加时间
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                whereStr.Append(" and " + addfield + "<=@enddate");
                wm.para.Add(DBHelper.CreateParameter("enddate", System.Data.DbType.DateTime, whereObj["enddate"]));
            }
            //机构
            if (whereObj.ContainsKey("arealock_company") && whereObj["arealock_company"].ToString() != "")
            {
                // Company, store and area values are bound as Int32, so non-numeric text for them
                // fails when the parameter is converted, not here.
                whereStr.Append(" and arealock_company=@arealock_company");
                wm.para.Add(DBHelper.CreateParameter("arealock_company", System.Data.DbType.Int32, whereObj["arealock_company"]));

            }
            //门店
            if (whereObj.ContainsKey("arealock_store") && whereObj["arealock_store"].ToString() != "")
            {
                whereStr.Append(" and arealock_store=@arealock_store");
                wm.para.Add(DBHelper.CreateParameter("arealock_store", System.Data.DbType.Int32, whereObj["arealock_store"]));

            }
            //餐厅区域
            if (whereObj.ContainsKey("arealock_area") && whereObj["arealock_area"].ToString() != "")
            {
                whereStr.Append(" and arealock_area=@arealock_area");
                wm.para.Add(DBHelper.CreateParameter("arealock_area", System.Data.DbType.Int32, whereObj["arealock_area"]));

            }
            //关联时段
            if (whereObj.ContainsKey("arealock_shiduan") && whereObj["arealock_shiduan"].ToString() != "")
            {
                whereStr.Append(" and arealock_shiduan=@arealock_shiduan");
                wm.para.Add(DBHelper.CreateParameter("arealock_shiduan", System.Data.DbType.String, whereObj["arealock_shiduan"]));

            }
            //是否对线上
            if (whereObj.ContainsKey("arealock_duixian1") && whereObj["arealock_duixian1"].ToString() != "")
            {
                whereStr.Append(" and arealock_duixian1=@arealock_duixian1");
                // The two channel flags are bound as Int16 and matched exactly, independently of
                // each other.
                wm.para.Add(DBHelper.CreateParameter("arealock_duixian1", System.Data.DbType.Int16, whereObj["arealock_duixian1"]));

            }
            //是否对线上
            if (whereObj.ContainsKey("arealock_duixian2") && whereObj["arealock_duixian2"].ToString() != "")
            {
                whereStr.Append(" and arealock_duixian2=@arealock_duixian2");
                wm.para.Add(DBHelper.CreateParameter("arealock_duixian2", System.Data.DbType.Int16, whereObj["arealock_duixian2"]));

            }
            // Keyword search is a substring match: charindex returns a positive position when
            // @keyword occurs in the keyfield column. keyfield is spliced into the text, so it
            // must pass IsSafeFieldName; otherwise the keyword filter is dropped.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeFieldName(whereObj["keyfield"].ToString()))
            {
                whereStr.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                wm.para.Add(DBHelper.CreateParameter("keyword", System.Data.DbType.String, whereObj["keyword"]));
            }

            // Turns the leading " and" into "where". Removing 4 characters and inserting "where"
            // changes " and arealock_area=@arealock_area" into "where
            // arealock_area=@arealock_area". With no filters, the where text stays empty.
            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }
            wm.where = whereStr.ToString();
            return wm;
        }
        /// <summary>
        /// 区域锁台分页查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="type"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static PageModel AreaLockPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr,string type, string sessionid)
        {
            PageModel pm = new PageModel();
            ReturnModel rm = new ReturnModel();
            // Uses the same session rule as the delete: an empty sessionid skips the check, and a
            // failed check copies code and msg into the page result.
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> logininfo = bll.loginInfo;
                if (rm.code != 0)
                {
                    pm.code = rm.code;
                    pm.msg = rm.msg;
                    return pm;
                }
            }
            // The where text and its parameters both come from AreaLockWhere, so the placeholders
            // and parameter names stay paired.
            WhereModel wm = AreaLockWhere(whereObj);
            // Left joins keep lock rows whose area or login rows are missing. db_login is joined
            // twice under two names, so both arealock_login and arealock_login1 can show a
            // login_name; the second one is aliased login_name1.
            string tableStr = "db_arealock with (nolock) left join db_area with (nolock) on area_id=arealock_area left join db_login with (nolock) on db_login.login_id=arealock_login left join db_login as db_login1 with (nolock) on db_login1.login_id=arealock_login1";
            string fieldStr = "arealock_id,arealock_company,arealock_store,arealock_login,arealock_login1,arealock_area,arealock_adddate,arealock_date,arealock_shiduan,arealock_duixian1,arealock_duixian2,arealock_memo,area_name,db_login.login_name,db_login1.login_name as login_name1";
            // arealock_id is handed to PageHelp as the key column; sortFile and sumFiled are
            // passed empty.
            string bystr = "arealock_id";
            string sumFiled = "";
            Dictionary<string, string> sortFile = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            // PageSelectBy runs the query. The page index, total count, rows and sum info are read
            // back from ph afterwards, so they are only set after this call.
            ph.PageSelectBy(wm.where, tableStr, fieldStr, orderStr, sortFile, bystr, sumFiled, wm.para.ToArray());
            pm.code = 0;
            pm.msg = "";
            pm.page = ph.PageIndex;
            pm.count = ph.RecordCount;
            pm.list = ph.rows;
            pm.data = ph.SumInfo;
            return pm;
        }
        /// <summary>
        /// 区域锁台一个列表查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel AreaLockSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> logininfo = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // Uses the same filter, tables and fields as the paged query, but returns all matching
            // rows in one list.
            WhereModel wm = AreaLockWhere(whereObj);
            string tableStr = "db_arealock with (nolock) left join db_area with (nolock) on area_id=arealock_area left join db_login with (nolock) on db_login.login_id=arealock_login left join db_login as db_login1 with (nolock) on db_login1.login_id=arealock_login1";
            string fieldStr = "arealock_id,arealock_company,arealock_store,arealock_login,arealock_login1,arealock_area,arealock_adddate,arealock_date,arealock_shiduan,arealock_duixian1,arealock_duixian2,arealock_memo,area_name,db_login.login_name,db_login1.login_name as login_name1";
            rm.list = DALHelp.SelectBy(datas_index, wm.where, tableStr, fieldStr, orderStr, wm.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;
        }
        /// <summary>
        /// 区域锁台一个查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="arealock_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel AreaLockOne(int datas_index, int arealock_id, string sessionid)
        {
            // Unlike the list queries, this method checks authorization even when sessionid is
            // empty.
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> logininfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            else
            {
                // Fetches every column of the single row whose arealock_id matches.
                rm.data = BLLHelp.SelectKey(datas_index, "arealock_id", arealock_id, "db_arealock with (nolock)", "*");
                return rm;
            }
        }
        /// <summary>
        /// 系统外线列表获取查询语句
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel CallWhere(Dictionary<string, object> whereObj)
        {
            // Builds call-record filters in the same way as AreaLockWhere, but the date range
            // always uses call_adddate.
            WhereModel wm = new WhereModel();
            StringBuilder whereStr = new StringBuilder();
            //添加时间
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                whereStr.Append(" and call_adddate>=@startdate");
                wm.para.Add(DBHelper.CreateParameter("startdate", System.Data.DbType.DateTime, whereObj["startdate"]));
            }
            //添加时间
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                whereStr.Append(" and call_adddate<=@enddate");
                wm.para.Add(DBHelper.CreateParameter("enddate", System.Data.DbType.DateTime, whereObj["enddate"]));
            }
            //机构
            if (whereObj.ContainsKey("call_company") && whereObj["call_company"].ToString() != "")
            {
                whereStr.Append(" and call_company=@call_company");
                wm.para.Add(DBHelper.CreateParameter("call_company", System.Data.DbType.Int32, whereObj["call_company"]));

            }
            //门店
            if (whereObj.ContainsKey("call_store") && whereObj["call_store"].ToString() != "")
            {
                whereStr.Append(" and call_store=@call_store");
                wm.para.Add(DBHelper.CreateParameter("call_store", System.Data.DbType.Int32, whereObj["call_store"]));

            }
            //关联客服用户编号
            if (whereObj.ContainsKey("call_login") && whereObj["call_login"].ToString() != "")
            {
                whereStr.Append(" and call_login=@call_login");
                wm.para.Add(DBHelper.CreateParameter("call_login", System.Data.DbType.Int32, whereObj["call_login"]));

            }
            //是否内部来电
            if (whereObj.ContainsKey("call_isneibu") && whereObj["call_isneibu"].ToString() != "")
            {
                whereStr.Append(" and call_isneibu=@call_isneibu");
                wm.para.Add(DBHelper.CreateParameter("call_isneibu", System.Data.DbType.Int16, whereObj["call_isneibu"]));

            }
            //关联会员是否内部会员
            if (whereObj.ContainsKey("member_isneibu") && whereObj["member_isneibu"].ToString() != "")
            {
                // member_isneibu belongs to db_member, so this filter relies on the member join
                // used by CallPage and CallSelect.
                whereStr.Append(" and member_isneibu=@member_isneibu");
                wm.para.Add(DBHelper.CreateParameter("member_isneibu", System.Data.DbType.Int16, whereObj["member_isneibu"]));

            }
            //是否联系
            if (whereObj.ContainsKey("call_statu") && whereObj["call_statu"].ToString() != "")
            {
                whereStr.Append(" and call_statu=@call_statu");
                wm.para.Add(DBHelper.CreateParameter("call_statu", System.Data.DbType.Int16, whereObj["call_statu"]));

            }
            //未联系原因
            if (whereObj.ContainsKey("call_yuanyin") && whereObj["call_yuanyin"].ToString() != "")
            {
                whereStr.Append(" and call_yuanyin=@call_yuanyin");
                wm.para.Add(DBHelper.CreateParameter("call_yuanyin", System.Data.DbType.String, whereObj["call_yuanyin"]));

            }
            //是否已预约
            if (whereObj.ContainsKey("call_yuding") && whereObj["call_yuding"].ToString() != "")
            {
                // call_yuding is compared to a literal with no parameter: "0" selects rows where
                // it is zero, and any other non-empty value selects rows above zero.
                if(whereObj["call_yuding"].ToString()=="0")
                    whereStr.Append(" and call_yuding=0");
                else
                    whereStr.Append(" and call_yuding>0");
            }
            // keyfield passes through the same name check as in AreaLockWhere before it is
            // concatenated.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeFieldName(whereObj["keyfield"].ToString()))
            {
                whereStr.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                wm.para.Add(DBHelper.CreateParameter("keyword", System.Data.DbType.String, whereObj["keyword"]));
            }

            // The same " and" to "where" rewrite as in AreaLockWhere.
            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }
            wm.where = whereStr.ToString();
            return wm;
        }
        /// <summary>
        /// 系统外线分页查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static PageModel CallPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel pm = new PageModel();
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> logininfo = bll.loginInfo;
                if (rm.code != 0)
                {
                    pm.code = rm.code;
                    pm.msg = rm.msg;
                    return pm;
                }
            }
            WhereModel wm = CallWhere(whereObj);
            // noyuding "1" adds a fixed filter: call_yuding 0, a member that is not internal, and
            // member_yudingnumber 0. The clause starts with "where" when CallWhere produced
            // nothing, and continues with " and" otherwise.
            if(whereObj.ContainsKey("noyuding") && whereObj["noyuding"].ToString()=="1")
            {
                wm.where += (wm.where == "" ? "where" : " and") + " call_yuding=0 and member_isneibu=0 and member_yudingnumber=0";
            }
            // Kept apart from wm.where because the distinct option replaces the outer filter while
            // moving the original one into a subquery.
            string whereStr = wm.where;
            string tableStr = "db_call with (nolock) left join db_member with (nolock) on member_id=call_member left join db_memberclass with (nolock) on memberclass_id=member_class left join db_membercate with (nolock) on membercate_id=member_cate left join db_store with (nolock) on store_id=call_store";
            if (whereObj.ContainsKey("distinct") && whereObj["distinct"].ToString() == "1")
            {
                // distinct "1" keeps one row per phone number. The filtered join becomes a
                // subquery that numbers rows per call_tel by call_yuding descending, and the outer
                // filter keeps rn=1. The parameters still bind because the original where text
                // sits inside the subquery. Example: three calls from one number with call_yuding
                // 0, 7 and 0 leave only the row with 7.
                tableStr = "(SELECT *,ROW_NUMBER() OVER (PARTITION BY call_tel ORDER BY call_yuding desc) AS rn FROM "+ tableStr + " "+ wm.where + ") as tmp";
                whereStr = "where rn=1";
            }
            string fieldStr = "call_id,call_company,call_store,call_member,call_login,call_tel,call_line,call_adddate,call_yuanyin,call_isneibu,call_yuding,call_memo,call_statu,call_back,call_city,member_id,member_name,member_code,member_sex,member_yudingnumber,memberclass_name,memberclass_color,membercate_name,member_isneibu,member_black,member_huoyuedu,member_login,store_name";
            // call_id is the key column given to PageHelp.
            string bystr = "call_id";
            string sumFiled = "";
            Dictionary<string, string> sortFile = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            // whereStr is either the CallWhere text, possibly extended by noyuding, or "where
            // rn=1" when distinct wrapped the table.
            ph.PageSelectBy(whereStr, tableStr, fieldStr, orderStr, sortFile, bystr, sumFiled, wm.para.ToArray());
            pm.code = 0;
            pm.msg = "";
            pm.page = ph.PageIndex;
            pm.count = ph.RecordCount;
            pm.list = ph.rows;
            pm.data = ph.SumInfo;
            return pm;
        }
        /// <summary>
        /// 系统外线查询所有
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel CallSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
           
            ReturnModel rm = new ReturnModel();
            // The BLLBase is created even when no session check runs.
            BLLBase bll = new BLLBase(datas_index);
            if (sessionid != "")
            {
                rm = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> logininfo = bll.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            WhereModel wm = CallWhere(whereObj); 
            // Applies the same noyuding and distinct handling as CallPage, without paging.
            if (whereObj.ContainsKey("noyuding") && whereObj["noyuding"].ToString() == "1")
            {
                wm.where += (wm.where == "" ? "where" : " and") + " call_yuding=0 and member_isneibu=0 and member_yudingnumber=0";
            }
            string whereStr = wm.where;
            string tableStr = "db_call with (nolock) left join db_member with (nolock) on member_id=call_member left join db_memberclass with (nolock) on memberclass_id=member_class left join db_membercate with (nolock) on membercate_id=member_cate left join db_store with (nolock) on store_id=call_store";
            if (whereObj.ContainsKey("distinct") && whereObj["distinct"].ToString() == "1")
            {
                tableStr = "(SELECT *,ROW_NUMBER() OVER (PARTITION BY call_tel ORDER BY call_yuding desc) AS rn FROM " + tableStr + " " + wm.where + ") as tmp";
                whereStr = "where rn=1";
            }
            string fieldStr = "call_id,call_company,call_store,call_member,call_login,call_tel,call_line,call_adddate,call_yuanyin,call_isneibu,call_yuding,call_memo,call_statu,call_back,call_city,member_id,member_name,member_code,member_sex,member_yudingnumber,memberclass_name,memberclass_color,membercate_name,member_isneibu,member_black,member_huoyuedu,member_login,store_name";
            // Returns every matching row in the order given by orderStr.
            rm.list = DALHelp.SelectBy(datas_index, whereStr, tableStr, fieldStr, orderStr, wm.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;
        }
        /// <summary>
        /// 获取一个系统外线
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="call_id"></param>
        /// <returns></returns>
        public static ReturnModel CallOne(int datas_index, int call_id)
        {
            // No authorization check is made here, and the record is returned with code 0. This
            // join omits db_store, so store_name and member_login are not among the fields.
            ReturnModel rm = new ReturnModel();
            rm.code = 0;
            rm.msg = "";
            rm.data = BLLHelp.SelectKey(datas_index, "call_id", call_id, "db_call with (nolock) left join db_member with (nolock) on member_id=call_member left join db_memberclass with (nolock) on memberclass_id=member_class left join db_membercate with (nolock) on membercate_id=member_cate", "call_id,call_company,call_store,call_member,call_login,call_tel,call_line,call_adddate,call_yuanyin,call_isneibu,call_yuding,call_memo,call_statu,call_back,call_city,member_id,member_name,member_code,member_sex,member_yudingnumber,memberclass_name,memberclass_color,membercate_name,member_isneibu,member_black,member_huoyuedu");
            return rm;
        }
        /// <summary>
        /// 系统外线删除一个
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="call_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel CallDelete(int datas_index, int call_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> logininfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            else
            {
                // Reads the phone number and company before deleting, because the row is gone
                // afterwards and the log entry needs them. This read runs outside the try.
                Dictionary<string, object> info = DALHelp.SelectKey(datas_index, "call_id", call_id, "db_call with (nolock)", "call_tel,call_company");
                try
                {
                    DALHelp.Delete(datas_index, "call_id", call_id, "db_call");
                    // The log is written only when the session supplied login data and the row
                    // existed before the delete.
                    if (logininfo.Count > 0 &&info.Count>0)
                    {
                        LoginBLL.RiziInsert(datas_index, 1, info["call_company"].ToString(), logininfo["login_id"].ToString(),"删除来电记录 " + info["call_tel"].ToString(), "来电记录", logininfo["login_store1"].ToString());
                    }
                    rm.code = 0;
                    rm.msg = "操作成功";
            
                    return rm;
                }
                catch (Exception ex)
                {
                    Log.WriteSysLog(ex.ToString());
                    rm.code = -1;
                    rm.msg = "系统错误";
                    return rm;
                }
            }
        }
        /// <summary>
        /// 系统外线修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel CallUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {

            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> logininfo = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            else
            {
                // Reads the row's phone and company before the update, by the call_id taken from
                // info.
                Dictionary<string, object> preinfo = DALHelp.SelectKey(datas_index, "call_id", info["call_id"].ToString(), "db_call with (nolock)", "call_tel,call_company");
                // info must contain call_id, which Update uses as the key. A false result is
                // reported as code -1 with "操作失败".
                if (DALHelp.Update(datas_index, info, "db_call", "call_id"))
                {
                    rm.code = 0;
                    rm.msg = "操作成功";
                    if (logininfo.Count > 0 && preinfo.Count > 0)
                    {
                       
                    }
                }
                else
                {
                    rm.code = -1;
                    rm.msg = "操作失败";
                }
                return rm;
            }
        }
        /// <summary>
        /// Builds genjin filters in the same pattern as the other Where builders. The dates default
        /// to genjin_adddate, and datefield can override that only after passing IsSafeFieldName.
        /// </summary>
        public static WhereModel GenjinWhere(Dictionary<string, object> whereObj)
        {
            WhereModel wm = new WhereModel();
            StringBuilder whereStr = new StringBuilder();
            string addfield = "genjin_adddate";
            if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "" && IsSafeFieldName(whereObj["datefield"].ToString()))
            {
                addfield = whereObj["datefield"].ToString();
            }
            //添加时间
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                // Both bounds are inclusive and apply to whichever date column was chosen above.
                whereStr.Append(" and " + addfield + ">=@startdate");
                wm.para.Add(DBHelper.CreateParameter("startdate", System.Data.DbType.DateTime, whereObj["startdate"]));
            }
            //添加时间
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                whereStr.Append(" and " + addfield + "<=@enddate");
                wm.para.Add(DBHelper.CreateParameter("enddate", System.Data.DbType.DateTime, whereObj["enddate"]));
            }
            //机构
            if (whereObj.ContainsKey("genjin_company") && whereObj["genjin_company"].ToString() != "")
            {
                whereStr.Append(" and genjin_company=@genjin_company");
                wm.para.Add(DBHelper.CreateParameter("genjin_company", System.Data.DbType.Int32, whereObj["genjin_company"]));

            }
            //门店
            if (whereObj.ContainsKey("genjin_store") && whereObj["genjin_store"].ToString() != "")
            {
                whereStr.Append(" and genjin_store=@genjin_store");
                wm.para.Add(DBHelper.CreateParameter("genjin_store", System.Data.DbType.Int32, whereObj["genjin_store"]));

            }
            //跟进客服编号
            if (whereObj.ContainsKey("genjin_login") && whereObj["genjin_login"].ToString() != "")
            {
                whereStr.Append(" and genjin_login=@genjin_login");
                wm.para.Add(DBHelper.CreateParameter("genjin_login", System.Data.DbType.Int32, whereObj["genjin_login"]));

            }
            //会员编号
            if (whereObj.ContainsKey("genjin_member") && whereObj["genjin_member"].ToString() != "")
            {
                whereStr.Append(" and genjin_member=@genjin_member");
                wm.para.Add(DBHelper.CreateParameter("genjin_member", System.Data.DbType.Int32, whereObj["genjin_member"]));

            }
            //编号
            if (whereObj.ContainsKey("genjin_msg") && whereObj["genjin_msg"].ToString() != "")
            {
                whereStr.Append(" and genjin_msg=@genjin_msg");
                wm.para.Add(DBHelper.CreateParameter("genjin_msg", System.Data.DbType.Int32, whereObj["genjin_msg"]));

            }
            //预约
            if (whereObj.ContainsKey("genjin_yuding") && whereObj["genjin_yuding"].ToString() != "")
            {
                whereStr.Append(" and genjin_yuding=@genjin_yuding");
                wm.para.Add(DBHelper.CreateParameter("genjin_yuding", System.Data.DbType.Int32, whereObj["genjin_yuding"]));

            }
            //跟进类型
            if (whereObj.ContainsKey("genjin_type") && whereObj["genjin_type"].ToString() != "")
            {
                // genjin_type chooses which link a row must have: "1" a member, "2" a booking, "3"
                // a msg, each tested as its column being above zero. Any other value adds no
                // condition.
                if(whereObj["genjin_type"].ToString()=="1")
                    whereStr.Append(" and genjin_member>0");
                else if(whereObj["genjin_type"].ToString() == "2")
                    whereStr.Append(" and genjin_yuding>0");
                else if (whereObj["genjin_type"].ToString() == "3")
                    whereStr.Append(" and genjin_msg>0");
            }
            //会员编号
            if (whereObj.ContainsKey("msg_member") && whereObj["msg_member"].ToString() != "")
            {
                // msg_member has no genjin_ prefix, so it must resolve in whatever table text the
                // caller pairs with this clause.
                whereStr.Append(" and msg_member=@msg_member");
                wm.para.Add(DBHelper.CreateParameter("msg_member", System.Data.DbType.Int32, whereObj["msg_member"]));

            }
            // Keyword matching works as in the other builders: a substring search on a checked
            // column name.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeFieldName(whereObj["keyfield"].ToString()))
            {
                whereStr.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                wm.para.Add(DBHelper.CreateParameter("keyword", System.Data.DbType.String, whereObj["keyword"]));
            }

            // The same " and" to "where" rewrite; with no filters, the where text is empty.
            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }
            wm.where = whereStr.ToString();
            return wm;
        }

    }
}
