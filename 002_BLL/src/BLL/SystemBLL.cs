/*
 * Business-layer methods for ads, API configuration rows, SMS records and yqhmb templates, all
 * built on one pattern: a session check through BLLBase.CheckUserAuthorization (skipped by some
 * methods when sessionid is empty), a *Where builder that turns a filter dictionary into a
 * parameterised where clause plus parameter list, and a DALHelp or PageHelp call that runs the
 * select. Most writes go through a TSHelper transaction that is committed before
 * LoginBLL.RiziInsert writes the operation log, and is rolled back when any exception is caught,
 * which the caller then sees as code -1. Query and write methods reply with a ReturnModel or
 * PageModel whose code is 0 on success. Each builder appends clauses that start with " and ", then
 * swaps that leading " and" for "where", so a filter set that adds no clause yields an empty
 * string.
 */
using Newtonsoft.Json;
using CyriFen;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BLL
{
    /// <summary>
    /// 系统设置
    /// </summary>
    public class SystemBLL
    {
        /// <summary>
        /// Returns one random member's name and face from db_member with code 0 and no session
        /// check: ORDER BY NEWID() gives every row a fresh GUID sort key on each call, so top 1
        /// picks a different row each time.
        /// </summary>
        public static ReturnModel HeaderOrderOne(int datas_index)
        {
            ReturnModel back = new ReturnModel();
            back.code = 0;
            back.msg = "操作成功";
            back.data = DALHelp.SelectOne(datas_index, "select top 1 member_name,member_face from db_member with (nolock) ORDER BY NEWID()");
            return back;
        }
        /// <summary>
        /// 字段名只允许字母、数字和下划线
        /// </summary>
        /// <param name="field"></param>
        /// <returns></returns>
        private static bool IsSafeField(string field)
        {
            // A null field returns false before the regex runs; otherwise the name must start with
            // a letter or underscore and continue with letters, digits or underscores, so
            // "store_name" and "_x1" pass while "1x", "a b", "x;y" and an empty string fail. The
            // builders check keyfield with this because keyfield becomes part of the SQL text, not
            // a parameter.
            return field != null && Regex.IsMatch(field, "^[A-Za-z_][A-Za-z0-9_]*$");
        }
        #region 广告
        /// <summary>
        /// Builds the db_ad filter; a key counts only when present and its ToString() is not empty,
        /// so an empty string behaves like a missing key and unknown keys are ignored.
        /// </summary>
        public static WhereModel AdWhere(Dictionary<string, object> whereObj)
        {
            WhereModel back = new WhereModel();
            StringBuilder backWhere = new StringBuilder();
            if (whereObj.ContainsKey("ad_company") && whereObj["ad_company"].ToString() != "")//公司
            {
                backWhere.Append(" and ad_company=@ad_company");
                // Company and store ids are bound as Int32 parameters, so a value that cannot be
                // read as an integer fails when the query runs, not here.
                back.para.Add(DBHelper.CreateParameter("ad_company", DbType.Int32, whereObj["ad_company"]));
            }
            if (whereObj.ContainsKey("ad_store") && whereObj["ad_store"].ToString() != "")//门店
            {
                backWhere.Append(" and ad_store=@ad_store");
                back.para.Add(DBHelper.CreateParameter("ad_store", DbType.Int32, whereObj["ad_store"]));
            }
            if (whereObj.ContainsKey("ad_area") && whereObj["ad_area"].ToString() != "")//地区
            {
                // With an area given, areatype "he" also matches rows whose ad_area is 0, giving "
                // and (ad_area=@ad_area or ad_area=0)"; any other areatype, or none, matches that
                // area only.
                if (whereObj.ContainsKey("areatype") && whereObj["areatype"].ToString() == "he")
                {
                    backWhere.Append(" and (ad_area=@ad_area or ad_area=0)");
                }
                else
                {
                    backWhere.Append(" and ad_area=@ad_area");
                }
                back.para.Add(DBHelper.CreateParameter("ad_area", DbType.Int32, whereObj["ad_area"]));
            }
            else
            {
                // With no area filter only ad_area 0 rows are kept, so this builder always adds at
                // least one clause and never returns an empty where string.
                backWhere.Append(" and ad_area=0");
            }
            if (whereObj.ContainsKey("ad_type") && whereObj["ad_type"].ToString() != "")//广告类型
            {
                backWhere.Append(" and ad_type=@ad_type");
                // ad_type and ad_isok are bound as Int16, unlike the Int32 ids above.
                back.para.Add(DBHelper.CreateParameter("ad_type", DbType.Int16, whereObj["ad_type"]));
            }
            if (whereObj.ContainsKey("ad_isok") && whereObj["ad_isok"].ToString() != "")//是否开启
            {
                backWhere.Append(" and ad_isok=@ad_isok");
                back.para.Add(DBHelper.CreateParameter("ad_isok", DbType.Int16, whereObj["ad_isok"]));
            }
            // Every clause begins with " and", so removing the first 4 characters and inserting
            // "where" turns " and ad_area=0 and ad_type=@ad_type" into "where ad_area=0 and
            // ad_type=@ad_type"; the length test leaves an empty builder untouched.
            if (backWhere.Length > 5)
            {
                backWhere.Remove(0, 4);
                backWhere.Insert(0, "where");
                //WHERE表示在其前面加一个where，insert(0,“WHERE”)就从前面一个字符开始插入WHERE
            }
            back.where = backWhere.ToString();
            return back;
        }
        /// <summary>
        /// 广告查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel AdSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // back is replaced by the authorization result when a session is checked, and its code
            // and msg are overwritten below on success.
            ReturnModel back = new ReturnModel();
            // An empty sessionid skips the login check; a failed check returns the authorization
            // ReturnModel unchanged.
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                back = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllBase.loginInfo;
                if (back.code != 0)
                {
                    return back;
                }
            }
            // An appid selects the company path: only enabled ads (ad_isok 1) are kept, the
            // company is resolved through CheckCompanyAuthorization, and on success appid is
            // removed from the caller's dictionary and replaced by ad_company set to that
            // company's company_id, so AdWhere filters by the resolved company whatever ad_company
            // the caller sent.
            if (whereObj.ContainsKey("appid"))
            {
                // ad_isok is written before the check, so the caller's dictionary is changed even
                // when authorization fails and the method returns early.
                whereObj["ad_isok"] = 1;
                BLLBase bllBase = new BLLBase(datas_index);
                back = bllBase.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
                Dictionary<string, object> companyInfo = bllBase.companyInfo;
                if (back.code != 0)
                {
                    return back;
                }
                whereObj.Remove("appid");
                whereObj["ad_company"] = companyInfo["company_id"];
            }
            WhereModel wModel = AdWhere(whereObj);
            string tablestr = "db_ad with (nolock)";
            string keystr = "ad_id,ad_name,ad_pic,ad_link,ad_type,ad_order,ad_company,ad_store,ad_area,ad_appid,ad_isline,ad_isok,ad_content,ad_tag,ad_height,ad_speed,ad_pic2,ad_pic3,ad_pic4,ad_pic5,ad_link2,ad_link3,ad_link4,ad_link5";
            // The where text, table, column list and orderStr are passed separately; no paging is
            // applied, so every matching row is returned.
            back.list = DALHelp.SelectBy(datas_index, wModel.where, tablestr, keystr, orderStr, wModel.para.ToArray());
            back.code = 0;
            back.msg = "";
            return back;
        }
        /// <summary>
        /// 广告删除
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="ad_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel AdDelete(int datas_index, int ad_id, string sessionid)
        {
            // Deleting requires a valid session; there is no empty-session path here.
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel back = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (back.code != 0)
            {
                return back;
            }
            // Company, store and type are read before the delete because the log entry below needs
            // them and the row no longer exists afterwards.
            Dictionary<string, object> adInfo = DALHelp.SelectKey(datas_index, "ad_id", ad_id, "db_ad with (nolock)", "ad_company,ad_store,ad_type");
            TSHelper tsHelper = new TSHelper(datas_index);
            try
            {
                // The delete is committed before logging, so the log step runs only after the row
                // removal is final.
                tsHelper.Delete("ad_id", ad_id, "db_ad");
                tsHelper.TSCommit();
                // The log is written only when the login data and the pre-delete lookup both
                // returned values; if the lookup found no row, logging is skipped and the reply is
                // still code 0.
                if (loginInfo.Count > 0 && adInfo.Count > 0)
                {
                    string adtype=adInfo["ad_type"].ToString();
                    string caozuostr = "删除Ad";
                    // ad_type 1, 2, 3, 5 and 6 each get their own log text; any other value, such
                    // as 4, keeps the generic "删除Ad" text.
                    if(adtype=="1")
                    {
                        caozuostr = "删除首页轮播图";
                    }
                    else if (adtype == "2")
                    {
                        caozuostr = "删除首页菜单";
                    }
                    else if (adtype == "3")
                    {
                        caozuostr = "删除首页广告";
                    }
                    else if (adtype == "5")
                    {
                        caozuostr = "删除首页通知";
                    }
                    else if (adtype == "6")
                    {
                        caozuostr = "删除邀请函";
                    }
                    // The entry is logged under the deleted ad's company and store, not the
                    // login's, with log kind 1 and the module text "系统设置".
                    LoginBLL.RiziInsert(datas_index, 1, adInfo["ad_company"].ToString(), loginInfo["login_id"].ToString(), caozuostr, "系统设置", adInfo["ad_store"].ToString());
                }
                back.code = 0;
                back.msg = "操作成功";
            }
            catch (Exception e)
            {
                // The exception is written to the system log and the transaction is rolled back;
                // the caller sees only code -1 and a generic message.
                Log.WriteSysLog(e.ToString());
                tsHelper.TSRollback();
                back.code = -1;
                back.msg = "系统错误";
            }
            return back;
        }
        /// <summary>
        /// 广告修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="list"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel AdUpdate(int datas_index, string ad_company,string ad_store, string ad_type, List<Dictionary<string, object>> list,string sessionid)
        {
            ReturnModel back = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            // With an empty sessionid no check runs and loginInfo stays an empty dictionary, which
            // later skips the log entry.
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                back = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (back.code != 0)
                {
                    return back;
                }
            }
            TSHelper tsHelper = new TSHelper(datas_index);
            try
            {
                // Every item must carry an ad_id key, since it is read without ContainsKey; a
                // missing key throws, is caught below, and rolls back the whole batch.
                foreach (Dictionary<string, object> item in list)
                {
                    // An empty ad_id marks a new ad: the key is removed so Insert receives no
                    // ad_id column, and each optional column the item lacks gets a default (0 for
                    // ad_isline and ad_area, 2000 for ad_speed, empty strings for the picture,
                    // link and height columns).
                    if (item["ad_id"].ToString() == "")
                    {
                        item.Remove("ad_id");
                        if(!item.ContainsKey("ad_isline"))
                        {
                            item["ad_isline"] = 0;
                        }
                        if (!item.ContainsKey("ad_height"))
                        {
                            item["ad_height"] = "";
                        }
                        if (!item.ContainsKey("ad_pic2"))
                        {
                            item["ad_pic2"] = "";
                        }
                        if (!item.ContainsKey("ad_pic3"))
                        {
                            item["ad_pic3"] = "";
                        }
                        if (!item.ContainsKey("ad_pic4"))
                        {
                            item["ad_pic4"] = "";
                        }
                        if (!item.ContainsKey("ad_pic5"))
                        {
                            item["ad_pic5"] = "";
                        }
                        if (!item.ContainsKey("ad_speed"))
                        {
                            item["ad_speed"] = 2000;
                        }
                        if (!item.ContainsKey("ad_link2"))
                        {
                            item["ad_link2"] = "";
                        }
                        if (!item.ContainsKey("ad_link3"))
                        {
                            item["ad_link3"] = "";
                        }
                        if (!item.ContainsKey("ad_link4"))
                        {
                            item["ad_link4"] = "";
                        }
                        if (!item.ContainsKey("ad_link5"))
                        {
                            item["ad_link5"] = "";
                        }
                        if (!item.ContainsKey("ad_area"))
                        {
                            item["ad_area"] = 0;
                        }
                        // New rows keep whatever ad_company, ad_store and ad_type the item itself
                        // carries; the method's ad_company and ad_type arguments are used only for
                        // the log.
                        tsHelper.Insert(item, "db_ad");
                    }
                    else
                    {
                        // Items with an ad_id update the row with that key, using only the keys
                        // present in the item.
                        tsHelper.Update(item, "db_ad", "ad_id");
                    }
                }
                // Inserts and updates of the whole list commit together, so one failing item rolls
                // back every item before it.
                tsHelper.TSCommit();
                if (loginInfo.Count > 0)
                {
                    string caozuostr = "修改系统设置";
                    // The log text follows the ad_type argument, with the same 1/2/3/5/6 mapping
                    // as AdDelete but "修改" texts, and falls back to "修改系统设置" for other values.
                    if (ad_type == "1")
                    {
                        caozuostr = "修改首页轮播图";
                    }
                    else if (ad_type == "2")
                    {
                        caozuostr = "修改首页菜单";
                    }
                    else if (ad_type == "3")
                    {
                        caozuostr = "修改首页广告";
                    }
                    else if (ad_type == "5")
                    {
                        caozuostr = "修改首页通知";
                    }
                    else if (ad_type == "6")
                    {
                        caozuostr = "修改邀请函";
                    }
                    // The store written to the log is the login's login_store1, so loginInfo must
                    // carry that key whenever a session was checked.
                    LoginBLL.RiziInsert(datas_index, 1, ad_company, loginInfo["login_id"].ToString(), caozuostr, "系统设置", loginInfo["login_store1"].ToString());
                }
                back.code = 0;
                back.msg = "操作成功";
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                tsHelper.TSRollback();
                back.code = -1;
                back.msg = "系统错误";
            }
            return back;
        }
        #endregion
        #region 接口
        /// <summary>
        /// API查询条件
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel APIWhere(Dictionary<string, object> whereObj)
        {
            // Builds the db_api filter with the same present-and-non-empty rule as AdWhere; with
            // no filters the where string is empty and every row is selected.
            WhereModel back = new WhereModel();
            StringBuilder backWhere = new StringBuilder();
            if (whereObj.ContainsKey("api_company") && whereObj["api_company"].ToString() != "")//公司
            {
                backWhere.Append(" and api_company=@api_company");
                back.para.Add(DBHelper.CreateParameter("api_company", DbType.Int32, whereObj["api_company"]));
            }
            if (whereObj.ContainsKey("api_store") && whereObj["api_store"].ToString() != "")//门店
            {
                backWhere.Append(" and api_store=@api_store");
                back.para.Add(DBHelper.CreateParameter("api_store", DbType.Int32, whereObj["api_store"]));
            }
            if (whereObj.ContainsKey("api_isok") && whereObj["api_isok"].ToString() != "")//状态
            {
                backWhere.Append(" and api_isok=@api_isok");
                back.para.Add(DBHelper.CreateParameter("api_isok", DbType.Int16, whereObj["api_isok"]));
            }
            if (whereObj.ContainsKey("api_type") && whereObj["api_type"].ToString() != "")//工具类型
            {
                backWhere.Append(" and api_type=@api_type");
                // api_type and api_code are bound as strings, unlike the numeric company, store
                // and status filters.
                back.para.Add(DBHelper.CreateParameter("api_type", DbType.String, whereObj["api_type"]));
            }
            if (whereObj.ContainsKey("api_code") && whereObj["api_code"].ToString() != "")//工具code
            {
                backWhere.Append(" and api_code=@api_code");
                back.para.Add(DBHelper.CreateParameter("api_code", DbType.String, whereObj["api_code"]));
            }
            // keyfield is read without a ContainsKey check, so whenever keyword is non-empty the
            // dictionary must also carry keyfield or a KeyNotFoundException is thrown. A name
            // rejected by IsSafeField drops the keyword filter silently.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                // charindex(@keyword, column)>0 is a substring test: keyword "pay" with keyfield
                // api_name matches "wxpay" and "paycard"; only the column name is spliced into the
                // text, the keyword stays a parameter.
                backWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                back.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // A builder that added nothing has length 0 and stays empty, so the select runs
            // without a where clause.
            if (backWhere.Length > 5)
            {
                backWhere.Remove(0, 4);
                backWhere.Insert(0, "where");
                //WHERE表示在其前面加一个where，insert(0,“WHERE”)就从前面一个字符开始插入WHERE
            }
            back.where = backWhere.ToString();
            return back;
        }
        /// <summary>
        /// API分页
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static PageModel APIPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel back = new PageModel();
            BLLBase bllBase = new BLLBase(datas_index);
            // A failed login check copies only code and msg into the PageModel, leaving page,
            // count and list unset.
            ReturnModel returnModel2 = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (returnModel2.code != 0)
            {
                back.code = returnModel2.code;
                back.msg = returnModel2.msg;
                return back;
            }
            WhereModel wModel = APIWhere(whereObj);
            // The left join keeps api rows with no matching store; store_name is then null in
            // those rows.
            string tablestr = "db_api with (nolock) left join db_store with (nolock) on store_id=api_store";
            string keystr = "api_id,api_store,api_name,api_code,api_type,api_appid,api_secret,api_attr,api_attr2,api_isok,api_attr3,store_name";
            string keyfield = "api_id";
            string sumfield = "";
            // anonydic and sumfield are passed empty here, while SmsPage fills anonydic; back.data
            // below still carries whatever SumInfo PageHelp produces.
            Dictionary<string, string> anonydic = new Dictionary<string, string>();
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            // PageIndex and PageSize must be set before PageSelectBy runs, since the query reads
            // them from the PageHelp instance.
            pageHelp.PageSelectBy(wModel.where, tablestr, keystr, orderStr, anonydic, keyfield, sumfield, wModel.para.ToArray());
            back.code = 0;
            back.msg = "";
            // page is taken from pageHelp.PageIndex after the query rather than from the argument,
            // so the caller sees the index PageHelp ended with.
            back.page = pageHelp.PageIndex;
            back.count = pageHelp.RecordCount;
            back.list = pageHelp.rows;
            back.data = pageHelp.SumInfo;
            return back;
        }
        /// <summary>
        /// API查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static ReturnModel APISelect(int datas_index, Dictionary<string, object> whereObj, string orderStr)
        {
            // No session is checked here, unlike APIPage, and no paging applies; the same table
            // and column list are returned unpaged.
            ReturnModel back = new ReturnModel();
            WhereModel wModel = APIWhere(whereObj);
            string tablestr = "db_api with (nolock) left join db_store with (nolock) on store_id=api_store";
            string keystr = "api_id,api_store,api_name,api_code,api_type,api_appid,api_secret,api_attr,api_attr2,api_isok,api_attr3,store_name";
            back.list = DALHelp.SelectBy(datas_index, wModel.where, tablestr, keystr, orderStr, wModel.para.ToArray());
            back.code = 0;
            back.msg = "";
            return back;
        }
        /// <summary>
        /// API单条
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="api_id"></param>
        /// <returns></returns>
        public static ReturnModel APIOne(int datas_index, int api_id)
        {
            ReturnModel back = new ReturnModel();
            back.code = 0;
            back.msg = "";
            // Returns every column of the row with this api_id through BLLHelp.SelectKey, with no
            // session check and code 0 whatever the lookup finds.
            back.data = BLLHelp.SelectKey(datas_index, "api_id", api_id, "db_api with (nolock)", "*");
            return back;
        }
        /// <summary>
        /// API增加
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel APIInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // info must carry api_code, api_company, api_store, api_type and api_name, since each
            // is read with the indexer after the check.
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel back = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (back.code != 0)
            {
                return back;
            }
            //判断接口唯一
            if (SystemDao.SelectAPINumbeByInsert(datas_index, info["api_code"].ToString(), info["api_company"].ToString(), info["api_store"].ToString(), info["api_type"].ToString()) > 0)
            {
                // A positive count for the same code, company, store and type from
                // SelectAPINumbeByInsert rejects the insert before any transaction is opened.
                back.code = -1;
                back.msg = "接口重复，操作失败";
                return back;
            }
            TSHelper tsHelper = new TSHelper(datas_index);
            try
            {
                // info is inserted as given, so every key in it must match a db_api column.
                tsHelper.Insert(info, "db_api");
                tsHelper.TSCommit();
                if (loginInfo.Count > 0)
                {
                    // The log text is a fixed prefix, then api_type, a space and api_name;
                    // api_type also serves as the module text and api_store as the store.
                    LoginBLL.RiziInsert(datas_index, 1, info["api_company"].ToString(), loginInfo["login_id"].ToString(), "添加" + info["api_type"].ToString() + " " + info["api_name"].ToString(), info["api_type"].ToString(), info["api_store"].ToString());
                }
                back.code = 0;
                back.msg = "操作成功";
            }
            catch (Exception e)
            {
                // Here the rollback runs before the exception is logged, the reverse order of the
                // ad methods; the reply is the same code -1.
                tsHelper.TSRollback();
                Log.WriteSysLog(e.ToString());
                back.code = -1;
                back.msg = "系统错误";
            }
            return back;
        }
        /// <summary>
        /// API删除
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="api_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel APIDelete(int datas_index, int api_id, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel back = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (back.code != 0)
            {
                return back;
            }
            // Name, company, store and type are read before the delete so the log entry can still
            // name the removed interface.
            Dictionary<string, object> apiInfo = DALHelp.SelectKey(datas_index, "api_id", api_id, "db_api with (nolock)", "api_name,api_company,api_store,api_type");
            TSHelper tsHelper = new TSHelper(datas_index);
            try
            {
                tsHelper.Delete("api_id", api_id, "db_api");
                tsHelper.TSCommit();
                if (loginInfo.Count > 0 && apiInfo.Count > 0)
                {
                    // The log text is "删除", api_type, a space and api_name, all taken from the row
                    // read before the delete.
                    LoginBLL.RiziInsert(datas_index, 1, apiInfo["api_company"].ToString(), loginInfo["login_id"].ToString(), "删除" + apiInfo["api_type"].ToString()+" "+ apiInfo["api_name"].ToString(), apiInfo["api_type"].ToString(), apiInfo["api_store"].ToString());
                }
                back.code = 0;
                back.msg = "操作成功";
            }
            catch (Exception e)
            {
                tsHelper.TSRollback();
                Log.WriteSysLog(e.ToString());
                back.code = -1;
                back.msg = "系统错误";
            }
            return back;
        }
        /// <summary>
        /// API修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel APIUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel back = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (back.code != 0)
            {
                return back;
            }
            // Company, store and old name come from the stored row, so the duplicate check pairs
            // the new api_code and api_type with the stored company and store; info must carry
            // api_id, api_code, api_type and api_store.
            Dictionary<string, object> apiInfo = DALHelp.SelectKey(datas_index, "api_id", info["api_id"].ToString(), "db_api with (nolock)", "api_company,api_store,api_name");
            //判断接口唯一
            if (SystemDao.SelectAPINumbeByUpdate(datas_index,Convert.ToInt32(info["api_id"]), info["api_code"].ToString(), apiInfo["api_company"].ToString(), apiInfo["api_store"].ToString(), info["api_type"].ToString()) > 0)
            {
                // A positive count from SelectAPINumbeByUpdate, which also receives api_id,
                // rejects the update before anything is written.
                back.code = -1;
                back.msg = "接口重复，操作失败";
                return back;
            }
            // The update goes through DALHelp.Update without a TSHelper transaction or exception
            // handler; its bool result alone picks between code 0 and code -1.
            if (DALHelp.Update(datas_index, info, "db_api", "api_id"))
            {
                back.code = 0;
                back.msg = "操作成功";
                if (loginInfo.Count > 0 && apiInfo.Count > 0)
                {
                    // The logged name is info's api_name when the update sends one, otherwise the
                    // stored name; company comes from the stored row and store from info.
                    LoginBLL.RiziInsert(datas_index, 1, apiInfo["api_company"].ToString(), loginInfo["login_id"].ToString(), "修改" + info["api_type"].ToString() + " " + (info.ContainsKey("api_name") ? info["api_name"] : apiInfo["api_name"]).ToString(), info["api_type"].ToString(), info["api_store"].ToString());
                }
            }
            else
            {
                back.code = -1;
                back.msg = "操作失败";
            }
            return back;
        }
        #endregion
        #region 记录
        /// <summary>
        /// Builds the db_sms filter; it may refer to company_jt, which lives on the joined
        /// db_company, so it fits only the joined table strings used by SmsPage and SmsSelect.
        /// </summary>
        public static WhereModel SmsWhere(Dictionary<string, object> whereObj)
        {
            WhereModel back = new WhereModel();
            StringBuilder backWhere = new StringBuilder();
            // startdate and enddate are both inclusive bounds on sms_adddate, bound as DateTime;
            // either may be given alone for an open-ended range.
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")//发送日期
            {
                backWhere.Append(" and sms_adddate>=@startdate");
                back.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")//发送日期
            {
                backWhere.Append(" and sms_adddate<=@enddate");
                back.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("sms_company") && whereObj["sms_company"].ToString() != "")//公司
            {
                backWhere.Append(" and sms_company=@sms_company");
                back.para.Add(DBHelper.CreateParameter("sms_company", DbType.Int32, whereObj["sms_company"]));
            }
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")//集团
            {
                backWhere.Append(" and company_jt=@company_jt");
                back.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
            }
            if (whereObj.ContainsKey("sms_store") && whereObj["sms_store"].ToString() != "")//门店
            {
                backWhere.Append(" and sms_store=@sms_store");
                back.para.Add(DBHelper.CreateParameter("sms_store", DbType.Int32, whereObj["sms_store"]));
            }
            if (whereObj.ContainsKey("sms_member") && whereObj["sms_member"].ToString() != "")//会员
            {
                backWhere.Append(" and sms_member=@sms_member");
                back.para.Add(DBHelper.CreateParameter("sms_member", DbType.Int32, whereObj["sms_member"]));
            }
            if (whereObj.ContainsKey("sms_statu") && whereObj["sms_statu"].ToString() != "")//状态
            {
                backWhere.Append(" and sms_statu=@sms_statu");
                // sms_statu is bound as Int16 and sms_api as a string, matching how each column is
                // compared.
                back.para.Add(DBHelper.CreateParameter("sms_statu", DbType.Int16, whereObj["sms_statu"]));
            }
            if (whereObj.ContainsKey("sms_api") && whereObj["sms_api"].ToString() != "")//接口
            {
                backWhere.Append(" and sms_api=@sms_api");
                back.para.Add(DBHelper.CreateParameter("sms_api", DbType.String, whereObj["sms_api"]));
            }
            // Unlike APIWhere, both keyword and keyfield are checked for presence and non-empty
            // values before keyfield is validated, so a missing keyfield simply skips the filter.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && whereObj.ContainsKey("keyfield") && whereObj["keyfield"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                // Only sms_msg is searched as a substring; every other column is compared for
                // equality, e.g. keyfield sms_tel with keyword "13800000000" adds " and
                // sms_tel=@keyword", which matches that number exactly.
                if (whereObj["keyfield"].ToString()== "sms_msg")
                {
                    backWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else {
                    backWhere.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                back.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // An empty filter dictionary leaves the where string empty, so the select covers every
            // SMS row.
            if (backWhere.Length > 5)
            {
                backWhere.Remove(0, 4);
                backWhere.Insert(0, "where");
                //WHERE表示在其前面加一个where，insert(0,“WHERE”)就从前面一个字符开始插入WHERE
            }
            back.where = backWhere.ToString();
            return back;
        }
        public static PageModel SmsPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel back = new PageModel(); ;
            BLLBase bllBase = new BLLBase(datas_index);
            // A failed check copies only code and msg into the PageModel and returns before any
            // query.
            ReturnModel checkBack = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (checkBack.code != 0)
            {
                back.code = checkBack.code;
                back.msg = checkBack.msg;
                return back;
            }
            WhereModel wModel = SmsWhere(whereObj);
            string tablestr = "db_sms with (nolock) left join db_company with (nolock) on company_id=sms_company left join db_store with (nolock) on store_id=sms_store";
            string keystr = "sms_id,sms_adddate,sms_msg,sms_statu,sms_tel,sms_api,sms_numbe,sms_bizid,sms_store,sms_company,company_pinpai,store_name";
            string keyfield = "sms_id";
            string sumfield = "";
            Dictionary<string, string> anonydic = new Dictionary<string, string>();
            // The sms_numbe entry in anonydic is handed to PageSelectBy alongside the page query;
            // the code below expects SumInfo to come back holding an sms_numbe value.
            anonydic.Add("sms_numbe", "sms_numbe");
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(wModel.where, tablestr, keystr, orderStr, anonydic, keyfield, sumfield, wModel.para.ToArray());
            // SumInfo is cast to a dictionary and read by key; nothing here catches an exception
            // if PageSelectBy left it in another shape or without sms_numbe.
            Dictionary<string, object> sumInfo = (Dictionary<string, object>)pageHelp.SumInfo;
            // "F0" formats the total with no decimal places, e.g. 12.00 becomes "12" and 12.4
            // becomes "12", and stores the string back in the same dictionary.
            sumInfo["sms_numbe"] = Convert.ToDecimal(sumInfo["sms_numbe"]).ToString("F0");//取整
            back.code = 0;
            back.msg = "";
            back.page = pageHelp.PageIndex;
            back.count = pageHelp.RecordCount;
            back.list = pageHelp.rows;
            // data is the same SumInfo object edited above, so the caller receives the formatted
            // total.
            back.data = pageHelp.SumInfo;
            return back;
        }
        public static ReturnModel SmsSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr,string sessionid)
        {
            ReturnModel back = new ReturnModel();
            // An empty sessionid skips the login check, as in AdSelect.
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                back = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllBase.loginInfo;
                if (back.code != 0)
                {
                    return back;
                }
            }
            WhereModel wModel = SmsWhere(whereObj);
            string tablestr = "db_sms with (nolock) left join db_company with (nolock) on company_id=sms_company left join db_store with (nolock) on store_id=sms_store";
            // The column list also returns sms_member, which SmsPage's list leaves out.
            string keystr = "sms_id,sms_adddate,sms_msg,sms_statu,sms_tel,sms_api,sms_numbe,sms_bizid,sms_member,sms_store,sms_company,company_pinpai,store_name";
            back.list = DALHelp.SelectBy(datas_index, wModel.where, tablestr, keystr, orderStr, wModel.para.ToArray());
            back.code = 0;
            back.msg = "";
            return back;
        }
        #endregion
        #region 邀请函
        /// <summary>
        /// 邀请函查询条件
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel YqhmbWhere(Dictionary<string, object> whereObj)
        {
            // Builds the db_yqhmb filter, where company -1 and store 0 act as shared rows that
            // other companies and stores can also see.
            WhereModel back = new WhereModel();
            StringBuilder backWhere = new StringBuilder();
            if (whereObj.ContainsKey("yqhmb_company") && whereObj["yqhmb_company"].ToString() != "")//公司
            {
                // Company "-1" matches only the -1 rows; any other company matches its own rows
                // plus the -1 rows, e.g. company 8 gives "(yqhmb_company=-1 or
                // yqhmb_company=@yqhmb_company)", unless yqhmb_companyonly is non-empty, which
                // keeps company 8 alone.
                if (whereObj["yqhmb_company"].ToString() == "-1")
                {
                    backWhere.Append(" and yqhmb_company=-1");
                }
                else
                {
                    if (whereObj.ContainsKey("yqhmb_companyonly") && whereObj["yqhmb_companyonly"].ToString() != "")
                    {
                        backWhere.Append(" and yqhmb_company=@yqhmb_company");
                    }
                    else
                    {
                        backWhere.Append(" and (yqhmb_company=-1 or yqhmb_company=@yqhmb_company)");
                    }
                    back.para.Add(DBHelper.CreateParameter("yqhmb_company", DbType.Int32, whereObj["yqhmb_company"]));
                }
            }
            if (whereObj.ContainsKey("yqhmb_store") && whereObj["yqhmb_store"].ToString() != "")//门店
            {
                // Store "0" matches only store 0 rows; any other store matches its own rows plus
                // store 0 rows, unless yqhmb_storeonly is non-empty.
                if (whereObj["yqhmb_store"].ToString() == "0")
                {
                    backWhere.Append(" and yqhmb_store=0");
                }
                else
                {
                    if (whereObj.ContainsKey("yqhmb_storeonly") && whereObj["yqhmb_storeonly"].ToString() != "")
                    {
                        backWhere.Append(" and yqhmb_store=@yqhmb_store");
                    }
                    else
                    {
                        backWhere.Append(" and (yqhmb_store=0 or yqhmb_store=@yqhmb_store)");
                    }
                    back.para.Add(DBHelper.CreateParameter("yqhmb_store", DbType.Int32, whereObj["yqhmb_store"]));
                }
            }
            // "all" adds no parent filter, any other value requires that exact parent, and a
            // missing or empty parent adds yqhmb_parent>=0, so rows with a negative parent appear
            // only when a parent is named or "all" is passed.
            if (whereObj.ContainsKey("yqhmb_parent") && whereObj["yqhmb_parent"].ToString() != "")//父模板
            {
                if(whereObj["yqhmb_parent"].ToString() != "all")
                {
                    backWhere.Append(" and yqhmb_parent=@yqhmb_parent");
                    back.para.Add(DBHelper.CreateParameter("yqhmb_parent", DbType.Int32, whereObj["yqhmb_parent"]));
                }
            }
            else
            {
                backWhere.Append(" and yqhmb_parent>=0");
            }
            if (whereObj.ContainsKey("yqhmb_isok") && whereObj["yqhmb_isok"].ToString() != "")//状态
            {
                backWhere.Append(" and yqhmb_isok=@yqhmb_isok");
                back.para.Add(DBHelper.CreateParameter("yqhmb_isok", DbType.Int16, whereObj["yqhmb_isok"]));
            }
            if (whereObj.ContainsKey("yqhmb_isapp") && whereObj["yqhmb_isapp"].ToString() != "")//支持小程序
            {
                backWhere.Append(" and yqhmb_isapp=@yqhmb_isapp");
                back.para.Add(DBHelper.CreateParameter("yqhmb_isapp", DbType.Int16, whereObj["yqhmb_isapp"]));
            }
            // As in APIWhere, keyfield is read without ContainsKey, so a non-empty keyword needs a
            // keyfield key in the dictionary.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                // yqhmb_name is searched as a substring; every other accepted column is compared
                // for equality with the keyword.
                if (whereObj["keyfield"].ToString() == "yqhmb_name")
                {
                    backWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    backWhere.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                back.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // The result is empty only when parent is "all" and no other filter applies; otherwise
            // it starts with "where".
            if (backWhere.Length > 5)
            {
                backWhere.Remove(0, 4);
                backWhere.Insert(0, "where");
                //WHERE表示在其前面加一个where，insert(0,“WHERE”)就从前面一个字符开始插入WHERE
            }
            back.where = backWhere.ToString();
            return back;
        }
        /// <summary>
        /// 邀请函查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel YqhmbSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel back = new ReturnModel();
            // An empty sessionid skips the login check, so the list can be read without a session.
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                back = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllBase.loginInfo;
                if (back.code != 0)
                {
                    return back;
                }
            }
            WhereModel wModel = YqhmbWhere(whereObj);
            string tablestr = "db_yqhmb with (nolock)";
            string keystr = "yqhmb_id,yqhmb_company,yqhmb_store,yqhmb_name,yqhmb_order,yqhmb_isok,yqhmb_pic1,yqhmb_set,yqhmb_moren,yqhmb_isapp,yqhmb_parent";
            // All matching templates are returned unpaged in the order given by orderStr.
            back.list = DALHelp.SelectBy(datas_index, wModel.where, tablestr, keystr, orderStr, wModel.para.ToArray());
            back.code = 0;
            back.msg = "";
            return back;
        }
        /// <summary>
        /// 邀请函单条
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="yqhmb_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel YqhmbOne(int datas_index, int yqhmb_id, string sessionid)
        {
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel back = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (back.code != 0)
            {
                return back;
            }
            // back is the authorization result, so its code and msg come from
            // CheckUserAuthorization and only data, every column of the row, is added here.
            back.data = BLLHelp.SelectKey(datas_index, "yqhmb_id", yqhmb_id, "db_yqhmb with (nolock)", "*");
            return back;
        }
        /// <summary>
        /// 邀请函增加
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel YqhmbInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel back = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                back = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (back.code != 0)
                {
                    return back;
                }
            }
            // A missing yqhmb_moren is stored as 0, so a new template is not the default unless
            // the caller says so.
            if (!info.ContainsKey("yqhmb_moren"))
            {
                info["yqhmb_moren"] = 0;
            }
            try
            {
                // When the new template is the default, rows for the same company and store that
                // are flagged 1 are reset to 0 first, so after the insert it is the only flagged
                // row for that pair; info must then carry yqhmb_company and yqhmb_store.
                if (Convert.ToInt16(info["yqhmb_moren"]) == 1)
                {
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_yqhmb set yqhmb_moren=0 where yqhmb_company=@yqhmb_company and yqhmb_store=@yqhmb_store and yqhmb_moren=1", new IDbDataParameter[] {
                DBHelper.CreateParameter("yqhmb_company", DbType.Int32, info["yqhmb_company"]),
                DBHelper.CreateParameter("yqhmb_store", DbType.Int32, info["yqhmb_store"])});
                }
                // This method uses DALHelp and DBHelper directly rather than a TSHelper
                // transaction, so there is no rollback in the handler below.
                DALHelp.Insert(datas_index, info, "db_yqhmb");
                back.code = 0;
                back.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    // Log kind 2 with module text "邀请函模板"; the store logged is the login's
                    // login_store1.
                    LoginBLL.RiziInsert(datas_index, 2, info["yqhmb_company"].ToString(), loginInfo["login_id"].ToString(), "添加邀请函模板 " + info["yqhmb_name"].ToString(), "邀请函模板", loginInfo["login_store1"].ToString());
                }
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                back.code = -1;
                back.msg = "系统错误";
            }
            return back;
        }
        /// <summary>
        /// 邀请函删除
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="yqhmb_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel YqhmbDelete(int datas_index, string yqhmb_id, string sessionid)
        {
            ReturnModel back = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                back = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (back.code != 0)
                {
                    return back;
                }
            }
            // Name, company, set, parent and pic1 are read before the delete because the clean-up
            // and log below need them after the row is gone.
            Dictionary<string, object> yqhInfo = DALHelp.SelectKey(datas_index, "yqhmb_id", yqhmb_id, "db_yqhmb with (nolock)", "yqhmb_name,yqhmb_company,yqhmb_set,yqhmb_parent,yqhmb_pic1");
            TSHelper tsHelper = new TSHelper(datas_index);
            try
            {
                tsHelper.Delete("yqhmb_id", yqhmb_id, "db_yqhmb");
                // Only templates with a parent of 0 or more get the reference and file clean-up; a
                // lookup that found no row throws on this key, is caught, and rolls back the
                // delete.
                if (Convert.ToInt32(yqhInfo["yqhmb_parent"].ToString()) >= 0)
                {
                    // db_yuding rows dated later than the date 30 days before today that point at
                    // this template get yuding_yqhmb 0; the cut-off is formatted as a date only,
                    // so it falls at midnight of that day.
                    tsHelper.ExecuteNonQuery("update db_yuding set yuding_yqhmb=0 where yuding_date>@startdate and yuding_yqhmb=@yuding_yqhmb", new IDbDataParameter[]{ DBHelper.CreateParameter("startdate", DbType.DateTime, DateTime.Now.AddDays(-30).ToString("yyyy-MM-dd")),
                DBHelper.CreateParameter("yuding_yqhmb", DbType.Int32, yqhmb_id) });
                    // yqhmb_set is split on '@' and entries 0, 10 and 28 are passed to PicDelete
                    // under "yqhmb"; it needs at least 29 entries, or indexing entry 28 throws and
                    // the delete is rolled back.
                    string[] setList = yqhInfo["yqhmb_set"].ToString().Split('@');
                    // A value containing "http" is not passed to PicDelete; any other value is
                    // deleted by that name.
                    if (setList[0].IndexOf("http") == -1)
                    {
                        BLLHelp.PicDelete("", "yqhmb", setList[0], "", "", "", "");
                    }
                    if (setList[10].IndexOf("http") == -1)
                    {
                        BLLHelp.PicDelete("", "yqhmb", setList[10], "", "", "", "");
                    }
                    if (setList[28].IndexOf("http") == -1)
                    {
                        BLLHelp.PicDelete("", "yqhmb", setList[28], "", "", "", "");
                    }
                    // The template's own picture yqhmb_pic1 follows the same "http" rule but is
                    // deleted under "yqhpic".
                    if (yqhInfo["yqhmb_pic1"].ToString().IndexOf("http") == -1)
                    {
                        BLLHelp.PicDelete("", "yqhpic", yqhInfo["yqhmb_pic1"].ToString(), "", "", "", "");
                    }
                }
                // The row delete and the db_yuding update commit together, after the file
                // deletions.
                tsHelper.TSCommit();
                back.code = 0;
                back.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && yqhInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 2, yqhInfo["yqhmb_company"].ToString(), loginInfo["login_id"].ToString(), "删除邀请函模板 " + yqhInfo["yqhmb_name"].ToString(), "邀请函模板", loginInfo["login_store1"].ToString());
                }
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                tsHelper.TSRollback();
                back.code = -1;
                back.msg = "系统错误";
            }
            return back;
        }
        /// <summary>
        /// 邀请函修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel YqhmbUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel back = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                back = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;
                if (back.code != 0)
                {
                    return back;
                }
            }
            // The stored row supplies the old set, company and store; info must carry yqhmb_id,
            // since it is read with the indexer.
            Dictionary<string, object> yqhInfo = DALHelp.SelectKey(datas_index, "yqhmb_id", info["yqhmb_id"].ToString(), "db_yqhmb with (nolock)", "yqhmb_name,yqhmb_company,yqhmb_store,yqhmb_set");
            TSHelper tsHelper = new TSHelper(datas_index);
            try
            {
                // Marking this template as default resets every other flagged row of the stored
                // company and store, excluding this id, in the same transaction as the update.
                if (info.ContainsKey("yqhmb_moren") && Convert.ToInt16(info["yqhmb_moren"]) == 1)
                {
                    tsHelper.ExecuteNonQuery("update db_yqhmb set yqhmb_moren=0 where yqhmb_company=@yqhmb_company and yqhmb_store=@yqhmb_store and yqhmb_moren=1 and yqhmb_id<>@yqhmb_id", new IDbDataParameter[]{ DBHelper.CreateParameter("yqhmb_company", DbType.Int32, yqhInfo["yqhmb_company"]),
                DBHelper.CreateParameter("yqhmb_store", DbType.Int32, yqhInfo["yqhmb_store"]),
                DBHelper.CreateParameter("yqhmb_id", DbType.Int32, info["yqhmb_id"])});
                }
                    // The template row is updated with the keys present in info.
                    tsHelper.Update(info, "db_yqhmb", "yqhmb_id");
                // When a non-empty new set arrives, entries 0, 10 and 28 are compared with the
                // stored set; both sets need at least 29 '@'-separated entries or the update rolls
                // back.
                if (info.ContainsKey("yqhmb_set") && info["yqhmb_set"].ToString() != "")
                {
                    List<Dictionary<string, object>> yaoqinghanlist = new List<Dictionary<string, object>>();
                    string[] setNewList = info["yqhmb_set"].ToString().Split('@');
                    string[] setOldList = yqhInfo["yqhmb_set"].ToString().Split('@');
                    if (setNewList[0] != setOldList[0])
                    {
                        DataTable dtNP = tsHelper.ExecuteReader("update db_store set store_yaoqinghanset=replace(store_yaoqinghanset,@yqhmb_setold0,@yqhmb_set0) output inserted.store_id,inserted.store_yaoqinghanset where charindex(@yqhmb_setold0,store_yaoqinghanset)>0"
                        , new IDbDataParameter[] {DBHelper.CreateParameter("yqhmb_setold0", DbType.String, setOldList[0]),
                    DBHelper.CreateParameter("yqhmb_set0", DbType.String, setNewList[0]) });
                        foreach(DataRow item in dtNP.Rows)
                        {
                            // A store hit by several replacements keeps one entry: the earlier one
                            // is removed and the latest row added, whose text already includes the
                            // earlier replacements since the updates run in order.
                            yaoqinghanlist.RemoveAll(a => a["store_id"].ToString() == item["store_id"].ToString());
                            yaoqinghanlist.Add(new Dictionary<string, object> { { "store_id", item["store_id"] }, { "store_yaoqinghanset", item["store_yaoqinghanset"] } });
                        }
                    }
                    if (setNewList[10] != setOldList[10])
                    {
                        DataTable dtCYX = tsHelper.ExecuteReader("update db_store set store_yaoqinghanset=replace(store_yaoqinghanset,@yqhmb_setold10,@yqhmb_set10) output inserted.store_id,inserted.store_yaoqinghanset where charindex(@yqhmb_setold10,store_yaoqinghanset)>0", new IDbDataParameter[]
                          {DBHelper.CreateParameter("yqhmb_setold10", DbType.String, setOldList[10]),
                    DBHelper.CreateParameter("yqhmb_set10", DbType.String, setNewList[10]) });
                        foreach (DataRow item in dtCYX.Rows)
                        {
                            yaoqinghanlist.RemoveAll(a => a["store_id"].ToString() == item["store_id"].ToString());
                            yaoqinghanlist.Add(new Dictionary<string, object> { { "store_id", item["store_id"] }, { "store_yaoqinghanset", item["store_yaoqinghanset"] } });
                        }
                    }
                    if(setNewList[28] != setOldList[28])
                    {
                        DataTable dtYXD=tsHelper.ExecuteReader("update db_store set store_yaoqinghanset=replace(store_yaoqinghanset,@yqhmb_setold28,@yqhmb_set28) output inserted.store_id,inserted.store_yaoqinghanset where charindex(@yqhmb_setold28,store_yaoqinghanset)>0"
                  , new IDbDataParameter[] {DBHelper.CreateParameter("yqhmb_setold28", DbType.String, setOldList[28]),
                    DBHelper.CreateParameter("yqhmb_set28", DbType.String, setNewList[28]) });
                        foreach (DataRow item in dtYXD.Rows)
                        {
                            yaoqinghanlist.RemoveAll(a => a["store_id"].ToString() == item["store_id"].ToString());
                            yaoqinghanlist.Add(new Dictionary<string, object> { { "store_id", item["store_id"] }, { "store_yaoqinghanset", item["store_yaoqinghanset"] } });
                        }
                    }
                    // For every touched store the full record is loaded with StoreByID, its
                    // store_yaoqinghanset set to the returned text, and stored in the cache under
                    // "store_id_" plus the id, e.g. "store_id_12".
                    foreach(Dictionary<string, object> item in yaoqinghanlist)
                    {
                        Dictionary<string, object> storeInfo= SqlDao.StoreDao.StoreByID(datas_index, item["store_id"].ToString(),true);
                        storeInfo["store_yaoqinghanset"] = item["store_yaoqinghanset"];
                        Utils.SetCache("store_id_" + item["store_id"].ToString(), storeInfo);
                    }
                }
                // The template update, the default reset and all store rewrites commit together.
                tsHelper.TSCommit();
                back.code = 0;
                back.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && yqhInfo.Count > 0)
                {
                    // The logged name is the new yqhmb_name when info carries one, otherwise the
                    // stored name.
                    LoginBLL.RiziInsert(datas_index, 2, yqhInfo["yqhmb_company"].ToString(), loginInfo["login_id"].ToString(), "修改邀请函模板 " + (info.ContainsKey("yqhmb_name") ? info["yqhmb_name"] : yqhInfo["yqhmb_name"]).ToString(), "邀请函模板", loginInfo["login_store1"].ToString());
                }
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                tsHelper.TSRollback();
                back.code = -1;
                back.msg = "系统错误";
            }
            return back;
        }
        /// <summary>
        /// 邀请函批量修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="list"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel YqhmbUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            // This batch update requires a valid session; there is no empty-session path.
            BLLBase bllBase = new BLLBase(datas_index);
            ReturnModel back = bllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllBase.loginInfo;
            if (back.code != 0)
            {
                return back;
            }
            // The log takes the name and company of the first item's template, so list must be
            // non-empty and its first item must carry yqhmb_id.
            Dictionary<string, object> yqhmbInfo = DALHelp.SelectKey(datas_index, "yqhmb_id", list[0]["yqhmb_id"].ToString(), "db_yqhmb with (nolock)", "yqhmb_name,yqhmb_company");
            // Any result above 0 from Updates counts as success and 0 as failure; no transaction
            // or exception handler wraps this call.
            if (DALHelp.Updates(datas_index, list, "db_yqhmb", "yqhmb_id") > 0)
            {
                back.code = 0;
                back.msg = "操作成功";
                if (loginInfo.Count > 0 && yqhmbInfo.Count > 0)
                {
                    // The log text is the first template's name followed by the item count, e.g.
                    // three items log that name with the count 3.
                    LoginBLL.RiziInsert(datas_index, 2, yqhmbInfo["yqhmb_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改邀请函模板 " + yqhmbInfo["yqhmb_name"].ToString() + "等" + list.Count.ToString() + "个", "邀请函模板", loginInfo["login_store1"].ToString());
                }
            }
            else
            {
                back.code = -1;
                back.msg = "操作失败";
            }
            return back;
        }
        #endregion
    }
}
