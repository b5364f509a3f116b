/*
 * Manages stores in db_store: filtering, listings with and without paging, listings ordered by
 * distance from a point, lookups, opening, deleting and updating a store, and adding SMS credit or
 * service months. Opening a store and adding months spend the logged-in account's login_usetime
 * and record that through MoneyBLL.MoneyInsert in the same transaction. As with merchants, appid
 * values are mirrored into a central db_store registry keyed by store_id2 when DBHelper.DBNH
 * exists. StoreDao.StoreByID with false resets the store cache after each committed change.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Web;
using System.Data;
using CyriFen;
using SqlDao;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BLL
{
    /// <summary>
    /// 门店业务逻辑
    /// </summary>
    public partial class GestBLL
    {
        /// <summary>
        /// Recognised filter keys are store_company, company_jt, store_admin, store_isok,
        /// store_ischeck, store_enddate, store_smsnumbe and keyword. Absent or empty values add
        /// nothing.
        /// </summary>
        public static WhereModel StoreWhere(Dictionary<string, object> whereObj)
        {
            WhereModel wm = new WhereModel();
            StringBuilder sblWhere = new StringBuilder();
            if (whereObj.ContainsKey("store_company") && whereObj["store_company"].ToString() != "")
            {
                sblWhere.Append(" and store_company=@store_company");
                wm.para.Add(DBHelper.CreateParameter("store_company", DbType.Int32, whereObj["store_company"]));
            }
            // company_jt is a db_company column, so this filter needs a query that joins
            // db_company.
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                sblWhere.Append(" and company_jt=@company_jt");
                wm.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
            }
            if (whereObj.ContainsKey("store_admin") && whereObj["store_admin"].ToString() != "")
            {
                sblWhere.Append(" and store_admin=@store_admin");
                wm.para.Add(DBHelper.CreateParameter("store_admin", DbType.Int32, whereObj["store_admin"]));
            }
            if (whereObj.ContainsKey("store_isok") && whereObj["store_isok"].ToString() != "")
            {
                sblWhere.Append(" and store_isok=@store_isok");
                wm.para.Add(DBHelper.CreateParameter("store_isok", DbType.Int32, whereObj["store_isok"]));
            }
            if (whereObj.ContainsKey("store_ischeck") && whereObj["store_ischeck"].ToString() != "")
            {
                sblWhere.Append(" and store_ischeck=@store_ischeck");
                wm.para.Add(DBHelper.CreateParameter("store_ischeck", DbType.Int32, whereObj["store_ischeck"]));
            }
            // store_enddate holds a number of days, not a date. 7 selects stores whose end date
            // falls before the date seven days from today, with the time of day dropped. 0 selects
            // those already ended before today.
            if (whereObj.ContainsKey("store_enddate") && whereObj["store_enddate"].ToString() != "")
            {
                sblWhere.Append(" and store_enddate<@store_enddate");
                wm.para.Add(DBHelper.CreateParameter("store_enddate", DbType.DateTime, DateTime.Now.AddDays(Convert.ToInt32(whereObj["store_enddate"])).ToString("yyyy-MM-dd")));
            }
            // store_smsnumbe "0" selects stores whose SMS count is below their store_smsnumbe2.
            // Any other non-empty value selects stores at or above it. The value itself is never
            // bound.
            if (whereObj.ContainsKey("store_smsnumbe") && whereObj["store_smsnumbe"].ToString() != "")
            {
                if (whereObj["store_smsnumbe"].ToString() == "0")
                {
                    sblWhere.Append(" and store_smsnumbe<store_smsnumbe2");
                }
                else
                {
                    sblWhere.Append(" and store_smsnumbe>=store_smsnumbe2");
                }
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"]))
            {
                // store_id is matched exactly. Every other permitted field is matched as a
                // substring via charindex. keyfield must pass IsSafeField and be present whenever
                // keyword is set.
                if (whereObj["keyfield"].ToString() == "store_id")
                {
                    sblWhere.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                else
                {
                    sblWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // The leading " and" is swapped for "where", as in the other builders.
            if (sblWhere.Length > 5)
            {
                sblWhere.Remove(0, 4);
                sblWhere.Insert(0, "where");
            }
            wm.where = sblWhere.ToString();
            return wm;
        }
        /// <summary>
        /// 查询门店列表（分页）
        /// </summary>
        /// <returns></returns>
        public static PageModel StorePage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel rem = new PageModel();
            ReturnModel rem2 = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem2 = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rem2.code != 0)
                {
                    rem.code = rem2.code;
                    rem.msg = rem2.msg;
                    return rem;
                }
            }
            WhereModel wm = StoreWhere(whereObj);
            // db_company is joined on store_company for the merchant's brand and appid. db_login,
            // aliased db_loginadmin, is joined on store_admin to add login_nameadmin.
            string fromStr = "db_store with (nolock) left join db_company with (nolock) on company_id=store_company left join db_login as db_loginadmin with (nolock) on db_loginadmin.login_id=store_admin";
            string columns = "store_id,store_name,store_tel,store_address,store_lat,store_lng,store_isok,store_adddate,store_enddate,store_company,store_smsnumbe,store_smsnumbe2,store_shiduan1,store_shiduan2,store_shiduan3,store_shiduan4,store_shiduan5,store_huoyuedu3,store_huoyuedu4,store_selfsms,store_noseller,store_hetong,store_sign,store_logo,store_isareals,store_pinyin,store_mokuai,store_setting,store_kdstype,store_databasetype,company_id,company_pinpai,company_appid,db_loginadmin.login_name as login_nameadmin";
            string keyStr = "store_id";
            string sumStr = "";
            Dictionary<string, string> otherField = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(wm.where, fromStr, columns, orderStr, otherField, keyStr, sumStr, wm.para.ToArray());
            rem.code = 0;
            rem.msg = "";
            rem.page = ph.PageIndex;
            rem.count = ph.RecordCount;
            rem.list = ph.rows;
            rem.data = ph.SumInfo;
            return rem;
        }
        /// <summary>
        /// 查询门店数据
        /// </summary>
        /// <returns></returns>
        public static ReturnModel StoreSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
            }
            WhereModel wm = StoreWhere(whereObj);
            string fromStr = "db_store with (nolock) left join db_company with (nolock) on company_id=store_company";
            string columns = "store_id,store_name,store_tel,store_address,store_lat,store_lng,store_isok,store_adddate,store_enddate,store_smsnumbe,store_smsnumbe2,store_shiduan1,store_shiduan2,store_shiduan3,store_shiduan4,store_shiduan5,store_huoyuedu3,store_huoyuedu4,store_selfsms,store_noseller,store_logo,store_isareals,store_pinyin,store_mokuai,store_setting,company_id,company_pinpai,company_appid";
            rem.list = DALHelp.SelectBy(datas_index, wm.where, fromStr, columns, orderStr, wm.para.ToArray());
            rem.code = 0;
            rem.msg = "";
            return rem;
        }
        /// <summary>
        /// 查询门店（分页）(根据经纬度)
        /// </summary>
        /// <returns></returns>
        public static PageModel StorePageForDistance(int datas_index, int page, int limit, Dictionary<string, object> whereObj, decimal lat, decimal lng)
        {
            PageModel rem = new PageModel();
            ReturnModel rem2 = new ReturnModel();
            BLLBase b = new BLLBase(datas_index);
            // The merchant is resolved from whereObj["appid"] rather than from a session, so that
            // key must be present. An unknown appid returns the authorization error.
            rem2 = b.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
            Dictionary<string, object> companyInfo = b.companyInfo;
            if (rem2.code != 0)
            {
                rem.code = rem2.code;
                rem.msg = rem2.msg;
                return rem;
            }
            WhereModel wm = StoreWhere(whereObj);
            string columns = "store_id,store_name,store_tel,store_address,store_lat,store_lng,store_isok,store_adddate,store_enddate,store_company,store_smsnumbe,store_smsnumbe2,store_shiduan1,store_shiduan2,store_shiduan3,store_shiduan4,store_shiduan5,store_huoyuedu3,store_huoyuedu4,store_selfsms,store_noseller,store_logo,store_mokuai,store_setting";
            // distance is the spherical law of cosines on the store's and the given coordinates,
            // converted with radians and multiplied by 6378137. It is computed in a subquery so it
            // can be sorted on. StoreWhere's clause filters inside that subquery, and the outer
            // query gets no where.
            string fromStr = "(select "+ columns + ",(6378137 * acos(cos(radians(store_lat)) * cos(radians(@lat)) * cos(radians(store_lng) - radians(@lng)) + sin(radians(store_lat)) * sin(radians(@lat)))) as distance from db_store with (nolock) " + wm.where + ") as tmp2";
            string keyStr = "store_id";
            string sumStr = "";
            Dictionary<string, string> otherField = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            // lat and lng are appended after the filter parameters. The subquery refers to them by
            // these fixed names.
            wm.para.Add(DBHelper.CreateParameter("lat", DbType.Decimal, lat));
            wm.para.Add(DBHelper.CreateParameter("lng", DbType.Decimal, lng));
            // Rows come back nearest first, with ties broken by descending store_id.
            ph.PageSelectBy("", fromStr, "tmp2.*", "order by distance,store_id desc", otherField, keyStr, sumStr, wm.para.ToArray());
            rem.code = 0;
            rem.msg = "";
            rem.page = ph.PageIndex;
            rem.count = ph.RecordCount;
            rem.list = ph.rows;
            rem.data = ph.SumInfo;
            return rem;
        }
        /// <summary>
        /// 查询门店数据(根据经纬度排序)
        /// </summary>
        /// <returns></returns>
        public static ReturnModel StoreSelectForDistance(int datas_index, Dictionary<string, object> whereObj, decimal lat, decimal lng)
        {
            ReturnModel rem = new ReturnModel();
            try
            {
                // Uses the same distance subquery as StorePageForDistance, but without paging and
                // without any authorization check. An exception is logged and reported as 系统错误.
                WhereModel wm = StoreWhere(whereObj);
                wm.para.Add(DBHelper.CreateParameter("lat", DbType.Decimal, lat));
                wm.para.Add(DBHelper.CreateParameter("lng", DbType.Decimal, lng));
                string columns = "store_id,store_name,store_tel,store_address,store_lat,store_lng,store_isok,store_adddate,store_enddate,store_company,store_smsnumbe,store_smsnumbe2,store_shiduan1,store_shiduan2,store_shiduan3,store_shiduan4,store_shiduan5,store_huoyuedu3,store_huoyuedu4,store_selfsms,store_noseller,store_logo,store_mokuai,store_setting";
                string fromStr = "(select " + columns + ",(6378137 * acos(cos(radians(store_lat)) * cos(radians(@lat)) * cos(radians(store_lng) - radians(@lng)) + sin(radians(store_lat)) * sin(radians(@lat)))) as distance from db_store with (nolock) " + wm.where + ") as tmp2";
                rem.list = DALHelp.SelectBy(datas_index, "", fromStr, "tmp2.*", "order by distance,store_id desc", wm.para.ToArray());
                rem.code = 0;
                rem.msg = "";
            }
            catch(Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 查询单条门店
        /// </summary>
        /// <returns></returns>
        public static ReturnModel StoreOne(int datas_index, int store_id,string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
            }
            rem.code = 0;
            // Returns every db_store column for the id, with a session check only when a session
            // id is given.
            rem.data = BLLHelp.SelectKey(datas_index, "store_id", store_id, "db_store with (nolock)", "db_store.*");
            return rem;
        }
        /// <summary>
        /// 查询单条门店集团(根据门店编号|缓存)
        /// </summary>
        /// <returns></returns>
        public static ReturnModel StoreOneByCache(int datas_index, string store_id)
        {
            ReturnModel rem = new ReturnModel();
            try
            {
                // Reads through StoreDao.StoreByID with true, the cached path. An exception is
                // only logged, and rem is returned as it was created, without data.
                Dictionary<string, object> storeInfo = SqlDao.StoreDao.StoreByID(datas_index, store_id, true);
                rem.code = 0;
                rem.data = storeInfo;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
            return rem;
        }
        /// <summary>
        /// 门店开通
        /// </summary>
        public static ReturnModel StoreInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            BLLBase b = new BLLBase(datas_index);
            // Opening a store always requires a session, because the account's login_usetime and
            // login_id are read below.
            rem = b.CheckUserAuthorization(sessionid);
            loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            //唯一性验证
            if (DBHelper.DBNH != null)
            {
                // With the central registry present, a non-empty store_appid must be unused in
                // every data source. The check below then repeats it within this data source.
                DataRow dr;
                if (info.ContainsKey("store_appid") && info["store_appid"].ToString() != "")
                {
                    dr = DBHelper.DBNH.ExecuteReader("select store_index from db_store where store_appid=@store_appid", true, DBHelper.CreateParameter("store_appid", DbType.String, info["store_appid"]));
                    if (dr != null)
                    {
                        rem.code = -1;
                        rem.msg = "AppID重复，操作失败";
                        return rem;
                    }
                }
            }
            // The local check counts rows with the same appid in this data source's db_store.
            if (info.ContainsKey("store_appid") && info["store_appid"].ToString() != "")
            {
                if (Convert.ToInt16(DBHelper.DBNList[datas_index].ExecuteScalar("select count(*) from db_store with (nolock) where store_appid=@store_appid", DBHelper.CreateParameter("store_appid", DbType.String, info["store_appid"]))) > 0)
                {
                    rem.code = -1;
                    rem.msg = "AppID重复！";
                    return rem;
                }
            }
            // Dictionary.Add throws on a duplicate key, so info must not already contain
            // store_adddate.
            info.Add("store_adddate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            // Each default is filled only for a key the caller left out, so a supplied value, even
            // an empty string, is kept.
            if (!info.ContainsKey("store_selfsms"))
                info["store_selfsms"] = 0;
            if (!info.ContainsKey("store_noseller"))
                info["store_noseller"] = 0;
            if (!info.ContainsKey("store_admin"))
                info["store_admin"] = 0;
            if (!info.ContainsKey("store_moneyd"))
                info["store_moneyd"] = 0;
            if (!info.ContainsKey("store_serverip"))
                info["store_serverip"] = "";
            if (!info.ContainsKey("store_style"))
                info["store_style"] = "1@0@4@80";
            if (!info.ContainsKey("store_zerodate"))
                info["store_zerodate"] = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            if (!info.ContainsKey("store_isareals"))
                info["store_isareals"] = 0;
            if (!info.ContainsKey("store_yudingmsg4"))
                info["store_yudingmsg4"] = "";
            if (!info.ContainsKey("store_yudingmsg4_time"))
                info["store_yudingmsg4_time"] = "11:00";
            if (!info.ContainsKey("store_yudingmsg4_date"))
                info["store_yudingmsg4_date"] = DateTime.Now.AddDays(-1).ToString("yyyy-MM-dd");
            if (!info.ContainsKey("store_autofenpei"))
                info["store_autofenpei"] = 0;
            if (!info.ContainsKey("store_pinyin"))
                info["store_pinyin"] = "";
            if (!info.ContainsKey("store_setting"))
                info["store_setting"] = 0;
            if (!info.ContainsKey("store_yudingmsg5"))
                info["store_yudingmsg5"] = "";
            if (!info.ContainsKey("store_ticheng1"))
                info["store_ticheng1"] = 3;
            if (!info.ContainsKey("store_ticheng2"))
                info["store_ticheng2"] = 1;
            if (!info.ContainsKey("store_wupintian"))
                info["store_wupintian"] = 0;
            if (!info.ContainsKey("store_wupinmsg1"))
                info["store_wupinmsg1"] = "";
            if (!info.ContainsKey("store_wupinmsg2"))
                info["store_wupinmsg2"] = "";
            if (!info.ContainsKey("store_wupinmsg3"))
                info["store_wupinmsg3"] = "";
            if (!info.ContainsKey("store_brandid"))
                info["store_brandid"] = "";
            if (!info.ContainsKey("store_appidopen"))
                info["store_appidopen"] = "";
            if (!info.ContainsKey("store_kdstype"))
                info["store_kdstype"] = 1;
            if (!info.ContainsKey("store_dataserver2"))
                info["store_dataserver2"] = "";
            if (!info.ContainsKey("store_database2"))
                info["store_database2"] = "";
            if (!info.ContainsKey("store_datauser2"))
                info["store_datauser2"] = "";
            if (!info.ContainsKey("store_datapass2"))
                info["store_datapass2"] = "";
            // monthnumbe is required. It is not a db_store column and is removed before the
            // insert. It sets store_enddate to today plus that many months, so 3 from the 15th
            // gives the 15th three months later, and 0 gives today.
            int monthnumbe = Convert.ToInt32(info["monthnumbe"]);
            info.Remove("monthnumbe");
            info["store_enddate"] = DateTime.Now.AddMonths(monthnumbe).ToString("yyyy-MM-dd");
            // login_usetime is the number of months the account still has. Accounts with
            // login_admin1 other than 0 skip the sufficiency check.
            int usetime = Convert.ToInt32(loginInfo["login_usetime"]);
            Dictionary<string, object> moneyInfo = new Dictionary<string, object>();
            // Months are charged only when monthnumbe is positive. Zero or a negative value opens
            // the store with no money record and no deduction.
            if (monthnumbe > 0)
            {
                if (Convert.ToInt16(loginInfo["login_admin1"]) == 0)
                {
                    if (usetime < monthnumbe)
                    {
                        rem.code = -1;
                        rem.msg = "可用月份不足！";
                        return rem;
                    }
                }
                //添加资金
                moneyInfo["money_company"] = info["store_company"];
                moneyInfo["money_statu"] = 1;
                moneyInfo["money_class"] = "月份续费";
                moneyInfo["money_login"] = loginInfo["login_id"];
                moneyInfo["money_logind"] = loginInfo["login_id"];
                // The record stores the months as negative together with the remainder: 12
                // available and 3 used gives money_usetime -3 and money_usetimey 9.
                moneyInfo["money_usetime"] = -monthnumbe;
                moneyInfo["money_usetimey"] = usetime - monthnumbe;
                moneyInfo["money_bianhao"] = Utils.CreateID;
                moneyInfo["money_orderbianhao"] = "";
                moneyInfo["money_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                moneyInfo["money_paydate"] = moneyInfo["money_adddate"];
                moneyInfo["money_memo"] = "门店开通";
                moneyInfo["money_fapiao"] = 1;
            }
            TSHelper th = new TSHelper(datas_index);
            try
            {
                // The store insert, the money record and the login_usetime decrement share one
                // transaction. The money record can name the store only after Insert has returned
                // its id.
                string store_id = th.Insert(info, "db_store", "store_id");
                info["store_id"] = store_id;
                if (monthnumbe > 0)
                {
                    moneyInfo["money_store"] = store_id;
                    MoneyBLL.MoneyInsert(datas_index, moneyInfo, th);
                    th.ExecuteNonQuery("update db_login set login_usetime=login_usetime-@login_usetime where login_id=@login_id", DBHelper.CreateParameter("login_id", DbType.Int32, loginInfo["login_id"]), DBHelper.CreateParameter("login_usetime", DbType.Int32, monthnumbe));
                }
                th.TSCommit();
                //重置门店缓存
                SqlDao.StoreDao.StoreByID(datas_index, store_id, false);
                rem.code = 0;
                rem.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "添加门店 " + info["store_name"].ToString(), "门店", "0");
                // The central registry row, holding this data source index and the local id as
                // store_id2, is written only after the commit. info must contain store_appid,
                // store_appid2 and store_appid3 for it.
                if (DBHelper.DBNH != null)
                {
                    DBHelper.DBNH.ExecuteNonQuery("insert into db_store(store_index,store_appid,store_appid2,store_appid3,store_id2) values(@store_index,@store_appid,@store_appid2,@store_appid3,@store_id2)", DBHelper.CreateParameter("store_index", DbType.Int16, datas_index), DBHelper.CreateParameter("store_appid", DbType.String, info["store_appid"]), DBHelper.CreateParameter("store_appid2", DbType.String, info["store_appid2"]), DBHelper.CreateParameter("store_appid3", DbType.String, info["store_appid3"]), DBHelper.CreateParameter("store_id2", DbType.Int32, store_id));
                }
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                th.TSRollback();
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 删除门店
        /// </summary>
        /// <returns></returns>
        public static ReturnModel StoreDelete(int datas_index, string store_id,string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
            }
            // The name is read first for the log. The delete still runs when no row is found; only
            // the log entry is skipped.
            Dictionary<string, object> storeInfo = DALHelp.SelectKey(datas_index, "store_id", store_id, "db_store with (nolock)", "store_name");
            TSHelper th = new TSHelper(datas_index);
            try
            {
                th.Delete("store_id", store_id, "db_store");
                th.TSCommit();
                // After the commit, the store_id_<id> cache entry is cleared.
                Utils.SetCache("store_id_" + store_id, null);
                rem.code = 0;
                rem.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && storeInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "删除门店 " + storeInfo["store_name"].ToString(), "门店", "0");
                if (DBHelper.DBNH != null)
                {
                    // The registry row's appid is read before that row is deleted, so its
                    // storez_appid_<appid> cache entry can be cleared.
                    DataRow dr = DBHelper.DBNH.ExecuteReader("select store_appid from db_store with (nolock) where store_id2=@store_id2", true, DBHelper.CreateParameter("store_id2", DbType.Int32, store_id));
                    if (dr != null && dr["store_appid"].ToString()!="")
                        Utils.SetCache("storez_appid_" + dr["store_appid"].ToString(), null);
                    DBHelper.DBNH.ExecuteNonQuery("delete from db_store where store_id2=@store_id2", DBHelper.CreateParameter("store_id2", DbType.Int32, store_id));
                }
                return rem;
            }
            catch (Exception ex)
            {
                th.TSRollback();
                Log.WriteSysLog(ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 修改门店
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel StoreUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            Dictionary<string, object> oldInfo;
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
            }
            //唯一性验证
            if (DBHelper.DBNH != null)
            {
                DataRow dr;
                if (info.ContainsKey("store_appid") && info["store_appid"].ToString() != "")
                {
                    // Both the central and the local appid checks exclude the store itself
                    // (store_id2<> and store_id<>), so keeping the current appid is allowed.
                    dr = DBHelper.DBNH.ExecuteReader("select store_index from db_store where store_appid=@store_appid and store_id2<>@store_id2", true, DBHelper.CreateParameter("store_appid", DbType.String, info["store_appid"]), DBHelper.CreateParameter("store_id2", DbType.Int32, info["store_id"]));
                    if (dr != null)
                    {
                        rem.code = -1;
                        rem.msg = "AppID重复，操作失败";
                        return rem;
                    }
                }
            }
            if (info.ContainsKey("store_appid") && info["store_appid"].ToString() != "")
            {
                if (Convert.ToInt16(DBHelper.DBNList[datas_index].ExecuteScalar("select count(*) from db_store with (nolock) where store_appid=@store_appid and store_id<>@store_id", DBHelper.CreateParameter("store_appid", DbType.String, info["store_appid"]), DBHelper.CreateParameter("store_id", DbType.String, info["store_id"]))) > 0)
                {
                    rem.code = -1;
                    rem.msg = "AppID重复！";
                    return rem;
                }
            }
            // The old company, store_yaoqinghanset and appids are read before the update for the
            // comparisons below. info must contain store_id.
            oldInfo = DALHelp.SelectKey(datas_index, "store_id", info["store_id"], "db_store with (nolock)", "store_company,store_yaoqinghanset,store_appid,store_appid2,store_appid3");
            TSHelper th = new TSHelper(datas_index);
            try
            {
                th.Update(info, "db_store", "store_id");
                // Moving a store to another merchant rewrites the company column of that store's
                // rows in fifteen related tables, inside the same transaction. It also sets
                // login_store1 to 0 for logins that point at the store.
                if (info.ContainsKey("store_company") && info["store_company"].ToString() != oldInfo["store_company"].ToString())
                {
                    th.ExecuteNonQuery("update db_areacate set areacate_company=@company where areacate_store=@store;update db_area set area_company=@company where area_store=@store;update db_yuding set yuding_company=@company where yuding_store=@store;update db_ydrizi set ydrizi_company=@company where ydrizi_store=@store;update db_arealock set arealock_company=@company where arealock_store=@store;update db_member set member_company=@company where member_store=@store;update db_moneyd set moneyd_company=@company where moneyd_store=@store;update db_order set order_company=@company where order_store=@store;update db_call set call_company=@company where call_store=@store;update db_hyddes set hyddes_company=@company where hyddes_store=@store;update db_shuadan set shuadan_company=@company where shuadan_store=@store;update db_dangwei set dangwei_company=@company where dangwei_store=@store;update db_sms set sms_company=@company where sms_store=@store;update db_rizi set rizi_company=@company where rizi_store=@store;update db_msg set msg_company=@company where msg_store=@store;update db_login set login_store1=0 where login_store1=@store;", DBHelper.CreateParameter("company", DbType.Int32, info["store_company"]), DBHelper.CreateParameter("store", DbType.Int32, info["store_id"]));
                }
                th.TSCommit();
                // store_yaoqinghanset is an @-separated list. Slots 0, 10 and 28 are compared with
                // the old value. When a slot changed and the old value contains no "http", the old
                // file is removed with PicDelete under yqhmb. Old "a.jpg@…" and new "b.jpg@…"
                // delete a.jpg; an old http address is left alone.
                if (info.ContainsKey("store_yaoqinghanset"))
                {
                    string[] str1 = info["store_yaoqinghanset"].ToString().Split('@');
                    string[] str2 = oldInfo["store_yaoqinghanset"].ToString().Split('@');
                    if (str1[0] != str2[0] && str2[0].IndexOf("http") == -1)
                    {
                        BLLHelp.PicDelete("", "yqhmb", str2[0], "", "", "", "");
                    }
                    // Slots 10 and 28 are compared only when both the new and the old list are
                    // long enough to have them, so shorter lists skip those comparisons.
                    if (str1.Length > 10 && str2.Length > 10 && str1[10] != str2[10] && str2[10].IndexOf("http") == -1)
                    {
                        BLLHelp.PicDelete("", "yqhmb", str2[10], "", "", "", "");
                    }
                    if (str1.Length > 28 && str2.Length > 28 && str1[28] != str2[28] && str2[28].IndexOf("http") == -1)
                    {
                        BLLHelp.PicDelete("", "yqhmb", str2[28], "", "", "", "");
                    }
                }
                //重置门店缓存
                SqlDao.StoreDao.StoreByID(datas_index, info["store_id"].ToString(), false);
                rem.code = 0;
                rem.msg = "操作成功";
                // The log names the store by store_name when info supplies it, and otherwise by
                // its id.
                if (sessionid != "" && loginInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "修改门店 " + (info.ContainsKey("store_name") ? info["store_name"].ToString() : info["store_id"].ToString()), "门店", "0");
                if (DBHelper.DBNH != null)
                {
                    // Same changed-column sync as in CompanyUpdate. Each appid that differs from
                    // the old row appends ",col=@col", the leading comma is dropped, and the
                    // registry row with this store_id2 is updated. A changed store_appid also
                    // clears the cache entry under the old appid.
                    string commSql = "";
                    List<IDbDataParameter> listPara = new List<IDbDataParameter>();
                    if (info.ContainsKey("store_appid") && info["store_appid"].ToString() != oldInfo["store_appid"].ToString())
                    {
                        commSql += ",store_appid=@store_appid";
                        listPara.Add(DBHelper.CreateParameter("store_appid", DbType.String, info["store_appid"]));
                        Utils.SetCache("storez_appid_" + oldInfo["store_appid"].ToString(),null);
                    }
                    if (info.ContainsKey("store_appid2") && info["store_appid2"].ToString() != oldInfo["store_appid2"].ToString())
                    {
                        commSql += ",store_appid2=@store_appid2";
                        listPara.Add(DBHelper.CreateParameter("store_appid2", DbType.String, info["store_appid2"]));
                    }
                    if (info.ContainsKey("store_appid3") && info["store_appid3"].ToString() != oldInfo["store_appid3"].ToString())
                    {
                        commSql += ",store_appid3=@store_appid3";
                        listPara.Add(DBHelper.CreateParameter("store_appid3", DbType.String, info["store_appid3"]));
                    }
                    if (commSql != "")
                    {
                        commSql = commSql.Substring(1, commSql.Length - 1);
                        listPara.Add(DBHelper.CreateParameter("store_id2", DbType.Int32, info["store_id"]));
                        DBHelper.DBNH.ExecuteNonQuery("update db_store set " + commSql + " where store_id2=@store_id2", listPara.ToArray());
                    }
                    // The registry's current appid is read back, and StoreByAppID is called with
                    // false for it, the same flag the cache-reset calls use.
                    DataRow dr = DBHelper.DBNH.ExecuteReader("select store_appid from db_store with (nolock) where store_id2=@store_id2", true, DBHelper.CreateParameter("store_id2", DbType.Int32, info["store_id"]));
                    if (dr != null && dr["store_appid"].ToString()!="")
                        SqlDao.DataDao.StoreByAppID(dr["store_appid"].ToString(), false);
                }
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                th.TSRollback();
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 添加门店短信
        /// </summary>
        public static ReturnModel SmsInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
            }
            // money_store names the store. Its SMS count and store_admin are read before the
            // transaction.
            Dictionary<string, object> storeInfo = DALHelp.SelectKey(datas_index, "store_id", info["money_store"].ToString(), "db_store with (nolock)", "store_id,store_smsnumbe,store_admin");
            decimal smsnumbe = Convert.ToDecimal(storeInfo["store_smsnumbe"]);
            decimal smsnumben = Convert.ToDecimal(info["money_sms"]);
            decimal feiyong = Convert.ToDecimal(info["money_feiyong"]);
            // money_smsy is the SMS count after the top-up: 500 plus 1000 gives 1500. The stored
            // count is raised in SQL by money_sms, not set to this value.
            info["money_smsy"] = smsnumbe + smsnumben;
            // A caller-supplied money_bianhao is kept. The commission record below uses it as its
            // money_orderbianhao.
            if (!info.ContainsKey("money_bianhao"))
                info["money_bianhao"] = Utils.CreateID;
            info["money_paydate"] = info["money_adddate"];
            TSHelper th = new TSHelper(datas_index);
            try
            {
                MoneyBLL.MoneyInsert(datas_index, info, th);
                th.ExecuteNonQuery("update db_store set store_smsnumbe=store_smsnumbe+@money_sms where store_id=@store_id",DBHelper.CreateParameter("store_id", DbType.Int32, storeInfo["store_id"]), DBHelper.CreateParameter("money_sms", DbType.Decimal, smsnumben));
                // A commission is paid only when the store has a store_admin, money_feiyong is
                // non-zero, and that login's login_comm is positive. The commission is login_comm
                // percent of the fee: 10 and 200.00 give 20.00, recorded and added to login_money
                // in the same transaction.
                if (storeInfo["store_admin"].ToString() != "0" && feiyong != 0)
                {
                    //添加代理佣金
                    Dictionary<string, object> loginInfo2 = SqlDao.LoginDao.LoginById(datas_index,storeInfo["store_admin"].ToString());
                    if (loginInfo2.Count > 0 && Convert.ToDecimal(loginInfo2["login_comm"]) > 0)
                    {
                        // money_moneyy of the commission record is the login's balance as read
                        // before the transaction plus the commission.
                        decimal commMoney = Convert.ToDecimal(loginInfo2["login_comm"]) * feiyong / 100;
                        Dictionary<string, object> moneyInfo = new Dictionary<string, object>();
                        moneyInfo["money_company"] = info["money_company"];
                        moneyInfo["money_store"] = info["money_store"];
                        moneyInfo["money_bianhao"] = Utils.CreateID;
                        moneyInfo["money_orderbianhao"] = info["money_bianhao"];
                        moneyInfo["money_money"] = commMoney;
                        moneyInfo["money_moneyy"] = Convert.ToDecimal(loginInfo2["login_money"]) + commMoney;
                        moneyInfo["money_feiyong"] = 0;
                        moneyInfo["money_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        moneyInfo["money_paydate"] = moneyInfo["money_adddate"];
                        moneyInfo["money_statu"] = 1;
                        moneyInfo["money_class"] = "佣金";
                        moneyInfo["money_login"] = storeInfo["store_admin"];
                        moneyInfo["money_logind"] = storeInfo["store_admin"];
                        moneyInfo["money_fapiao"] = 0;
                        moneyInfo["money_memo"] = "短信佣金";
                        MoneyBLL.MoneyInsert(datas_index, moneyInfo, th);
                        th.ExecuteNonQuery("update db_login set login_money=login_money+@login_money where login_id=@login_id", DBHelper.CreateParameter("login_id", DbType.Int32, storeInfo["store_admin"]), DBHelper.CreateParameter("login_money", DbType.Decimal, commMoney));
                    }
                }
                th.TSCommit();
                rem.code = 0;
                rem.msg = "操作成功";
                //重置门店缓存
                SqlDao.StoreDao.StoreByID(datas_index, storeInfo["store_id"].ToString(), false);
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                th.TSRollback();
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 添加门店月份
        /// </summary>
        public static ReturnModel UsetimeInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            BLLBase b = new BLLBase(datas_index);
            rem = b.CheckUserAuthorization(sessionid);
            loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            Dictionary<string, object> storeInfo = DALHelp.SelectKey(datas_index, "store_id", info["money_store"].ToString(), "db_store with (nolock)", "store_id,store_enddate");
            int usetime = Convert.ToInt32(info["money_usetime"]);
            // The extension starts from the current end date, or from now if that date has passed.
            // A date already past plus 2 months gives now plus 2 months; a future date is pushed 2
            // months further.
            DateTime enddate = Convert.ToDateTime(storeInfo["store_enddate"]);
            if (enddate < DateTime.Now)
                enddate = DateTime.Now;
            string enddate2 = enddate.AddMonths(usetime).ToString("yyyy-MM-dd");
            int usetime2 = Convert.ToInt32(loginInfo["login_usetime"]);
            // As in StoreInsert, only accounts with login_admin1 equal to 0 are limited by
            // login_usetime.
            if (Convert.ToInt16(loginInfo["login_admin1"]) == 0)
            {
                if (usetime2 < usetime)
                {
                    rem.code = -1;
                    rem.msg = "可用月份不足！";
                    return rem;
                }
            }
            // money_usetime in info is turned negative for the record, and money_usetimey holds
            // what the account has left after the charge.
            info["money_usetime"] = -usetime;
            info["money_usetimey"] = Convert.ToInt32(loginInfo["login_usetime"]) - usetime;
            if (!info.ContainsKey("money_bianhao"))
                info["money_bianhao"] = Utils.CreateID;
            info["money_paydate"] = info["money_adddate"];
            TSHelper th = new TSHelper(datas_index);
            try
            {
                // The record, the login_usetime decrement and the new end date commit together.
                MoneyBLL.MoneyInsert(datas_index, info, th);
                th.ExecuteNonQuery("update db_login set login_usetime=login_usetime-@login_usetime where login_id=@login_id", DBHelper.CreateParameter("login_id", DbType.Int32, loginInfo["login_id"]), DBHelper.CreateParameter("login_usetime", DbType.Int32, usetime));
                th.ExecuteNonQuery("update db_store set store_enddate=@store_enddate where store_id=@store_id", DBHelper.CreateParameter("store_id", DbType.Int32, info["money_store"]), DBHelper.CreateParameter("store_enddate", DbType.DateTime, enddate2));
                th.TSCommit();
                rem.code = 0;
                rem.msg = "操作成功";
                //重置门店缓存
                SqlDao.StoreDao.StoreByID(datas_index, info["money_store"].ToString(), false);
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                th.TSRollback();
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
    }
}
