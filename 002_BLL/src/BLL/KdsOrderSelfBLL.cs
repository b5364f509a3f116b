/*
 * Handles one kitchen display event for a store, sent as a JSON request, and answers with a JSON
 * string holding a code, a message and, on success, login lists, display texts and print jobs. The
 * request is parsed, required fields and the store row are checked, and the db_cyorder row for the
 * incoming order id is found or inserted in a first transaction. Store-wide lookup lists (KDS,
 * persons, logins, goods, categories, gongxu) are then loaded. A second transaction applies
 * whichever of seven ordertype operations matches a non-empty payload: moving cygoods rows from
 * another order, changing the area, merging into another order, releasing held rows, raising
 * haston counters, reducing returned quantities, or inserting new cygoods rows with person
 * assignment and sequencing. Print jobs are built only after that commit, and caught failures are
 * logged and reported as codes such as 42002, 40001 or 42005.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using Newtonsoft.Json;
using CyriFen;

namespace BLL
{
    /// <summary>
    /// Holds only the static entry point and no fields, so each call works from its own locals, the
    /// request and the database.
    /// </summary>
    public class KdsOrderSelfBLL
    {
        /// <summary>
        /// Returns the serialized returnInfo. The stages run in a fixed order: parse and validate,
        /// resolve the order row (first transaction), load lookup lists, apply the ordertype
        /// operation (second transaction), then build print jobs. Each stage commits before the
        /// next begins, so the order row survives a rollback of the second transaction, and the
        /// second transaction's writes survive a failure while building print jobs.
        /// </summary>
        public static string KdsOrderSelf(string requestStr)
        {
            #region start 
            // Success defaults. Each early exit overwrites code and message before serializing.
            // Only the final success path adds num2, textlist, loginlist, tvloginlist and
            // gongxulist.
            Dictionary<string, object> returnInfo = new Dictionary<string, object>();
            returnInfo.Add("code", "0");
            returnInfo.Add("message", "SUCCESS");
            // Defaults for optional request fields. A missing key leaves an empty string,
            // dictionary or list. The operation branches test Count > 0, so an absent payload
            // simply disables its branch.
            int datas_index = 0;
            string company = "";
            string store = "";
            string ordertype = "";
            Dictionary<string, object> orderInfo = new Dictionary<string, object>();
            List<Dictionary<string, object>> menuList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> hanList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> wayList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> menubackList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> kdsPersonList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> kdsPerson2List = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> kdsGoods1List = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> kdsGoods2List = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> kdsGoods3List = new List<Dictionary<string, object>>();

            // Besides feeding their own branches, these three payloads decide whether the current
            // order's cygoods rows are loaded: if any of them is non-empty, that query is skipped.
            Dictionary<string, object> chgAreaInfo = new Dictionary<string, object>();
            List<Dictionary<string, object>> chgMenuList = new List<Dictionary<string, object>>();
            Dictionary<string, object> heAreaInfo = new Dictionary<string, object>();
            try
            {
                // Newtonsoft turns nested objects and arrays into JObject or JArray values. That
                // is why each nested field below is turned back into text with ToString and parsed
                // again into plain dictionaries and lists. A body of just null makes requestInfo
                // null, and the first ContainsKey then throws into the catch.
                Dictionary<string, object> requestInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestStr);
                if (requestInfo.ContainsKey("datas_index"))
                {
                    // Convert.ToInt16 throws for non-numeric text or values outside -32768..32767,
                    // which ends in 42002. The value indexes DBHelper.DBNList and is passed to
                    // every data helper, so it picks the database for the whole call.
                    datas_index = Convert.ToInt16(requestInfo["datas_index"]);
                }
                if (requestInfo.ContainsKey("company"))
                {
                    company = requestInfo["company"].ToString();
                }
                if (requestInfo.ContainsKey("store"))
                {
                    store = requestInfo["store"].ToString();
                }
                if (requestInfo.ContainsKey("ordertype"))
                {
                    ordertype = requestInfo["ordertype"].ToString();
                }
                if (requestInfo.ContainsKey("orderInfo"))
                {
                    // orderInfo stays an empty dictionary when absent. The order lookup below
                    // reads orderInfo["order_id"] outside any try block, so callers must always
                    // supply it.
                    orderInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["orderInfo"].ToString());
                }
                if (requestInfo.ContainsKey("menuList"))
                {
                    menuList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestInfo["menuList"].ToString());
                }
                if (requestInfo.ContainsKey("menubackList"))
                {
                    menubackList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestInfo["menubackList"].ToString());
                }
                if (requestInfo.ContainsKey("hanList"))
                {
                    hanList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestInfo["hanList"].ToString());
                }
                if (requestInfo.ContainsKey("wayList"))
                {
                    wayList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestInfo["wayList"].ToString());
                }
                if (requestInfo.ContainsKey("chgAreaInfo"))
                {
                    chgAreaInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["chgAreaInfo"].ToString());
                }
                if (requestInfo.ContainsKey("chgMenuList"))
                {
                    chgMenuList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestInfo["chgMenuList"].ToString());
                }
                if (requestInfo.ContainsKey("heAreaInfo"))
                {
                    heAreaInfo = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["heAreaInfo"].ToString());
                }
            }
            catch (Exception exc)
            {
                // Any parse or conversion failure above ends the call with 42002. store in the log
                // line holds whatever had been read before the failure, possibly an empty string.
                Log.WriteSysLog(exc.ToString() + "|" + store);
                returnInfo["code"] = "42002";
                returnInfo["message"] = "网关接口参数验证失败,不是有效的JSON数据格式";
                return JsonConvert.SerializeObject(returnInfo);
            }
            // store and ordertype are the only fields checked as required here. Other fields are
            // required only by the branch that reads them.
            if (Utils.IsEmpty(store) || Utils.IsEmpty(ordertype))
            {
                returnInfo["code"] = "40001";
                returnInfo["message"] = "参数不完整，必填项校验失败";
                return JsonConvert.SerializeObject(returnInfo);
            }
            Dictionary<string, object> storeInfo = new Dictionary<string, object>();
            try
            {
                // Reads the store row by store_id. The checks run in order, and the first failure
                // returns: closed (store_isok 0, code 40004), expired (store_enddate earlier than
                // now, 40007), then the KDS module bit (42006).
                storeInfo = DALHelp.SelectKey(datas_index, "store_id", store, "db_store", "store_id,store_cyordertime,store_name,store_mokuai,store_isok,store_enddate,store_setting,store_kdsdate");
                if (Convert.ToInt16(storeInfo["store_isok"]) == 0)
                {
                    returnInfo["code"] = "40004";
                    returnInfo["message"] = "门店已关闭";
                    return JsonConvert.SerializeObject(returnInfo);
                }
                // The comparison uses the server clock. An end date of today at 00:00:00 already
                // counts as expired once the day has started.
                if (Convert.ToDateTime(storeInfo["store_enddate"]) < DateTime.Now)
                {
                    returnInfo["code"] = "40007";
                    returnInfo["message"] = "门店已到期";
                    return JsonConvert.SerializeObject(returnInfo);
                }
                // store_mokuai is a bit mask, and bit 16 must be set. Example: 48 is 32+16, so 48
                // & 16 = 16 and the check passes. 40 is 32+8, so 40 & 16 = 0 and the call returns
                // 42006.
                if ((Convert.ToInt64(storeInfo["store_mokuai"]) & 16L) != 16L)
                {
                    returnInfo["code"] = "42006";
                    returnInfo["message"] = "没有开通KDS模块";
                    return JsonConvert.SerializeObject(returnInfo);
                }
                // store_kdsdate holds the adddate of the last event written for this store. If the
                // incoming orderInfo.adddate equals it to the second (both formatted yyyy-MM-dd
                // HH:mm:ss), the thread waits 2000 ms before continuing. A DBNull store_kdsdate
                // skips the comparison, and a missing adddate key throws into the catch, which
                // only logs.
                if (storeInfo["store_kdsdate"] != DBNull.Value && Convert.ToDateTime(storeInfo["store_kdsdate"]).ToString("yyyy-MM-dd HH:mm:ss") == Convert.ToDateTime(orderInfo["adddate"]).ToString("yyyy-MM-dd HH:mm:ss"))
                {
                    System.Threading.Thread.Sleep(2000);
                }
                // Runs directly on the store database, outside either TSHelper transaction. The
                // new store_kdsdate therefore stays even when a later stage rolls back.
                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_store set store_kdsdate=@store_kdsdate where store_id=@store_id"
                   , DBHelper.CreateParameter("store_id", DbType.Int32, store)
                   , DBHelper.CreateParameter("store_kdsdate", DbType.DateTime, orderInfo["adddate"])
                   );
            }
            catch (Exception exc)
            {
                // Exceptions in the store block are logged and processing continues. If SelectKey
                // itself failed, storeInfo stays an empty dictionary.
                Log.WriteSysLog(exc.ToString() + "|" + store);
            }

            // loginList is the source for the TV notifications. Each row's login_saletype,
            // login_areas and login_kds lists are matched against the affected cygoods rows in
            // every branch.
            var loginList = SqlDao.KdsDao.SelecttvloginList(datas_index, store, true);

            // LoginList collects kitchen login ids tied to affected cygongxu rows, and TVLoginList
            // collects ids from loginList. A FindIndex check before each Add keeps both free of
            // duplicates. They are returned as loginlist and tvloginlist.
            List<string> LoginList = new List<string>();
            List<string> TVLoginList = new List<string>();
            #endregion
            #region code
            // Order fields start from defaults. They are overwritten from orderInfo when the order
            // is new, or from the stored db_cyorder row when it already exists. cyorder_id stays
            // "0" only if neither path assigns it, and the check after the transaction turns that
            // into 42005.
            string cyorder_id = "0";
            string cyorder_idapi2 = "0";
            // First transaction. It covers only finding or inserting the db_cyorder row and is
            // committed or rolled back before any cygoods work starts.
            TSHelper ts = new TSHelper(datas_index);
            string cyorder_shiduan = "";
            string cyorder_member = "0";
            string cyorder_area = "0";
            int cyorder_areacatetime = 0;
            int cyorder_time = 0;
            object cyorder_servewaydate = DBNull.Value;
            string cyorder_renshu = "0";
            DateTime cyorder_adddate = DateTime.Now;
            string cyorder_saletype = "堂食";
            // cyorder_idapi, together with cyorder_api 'self' and the store, is the key that
            // identifies this order across repeated events.
            string cyorder_idapi = orderInfo["order_id"].ToString();
            string cyorder_areaname = "";
            string cyorder_areaparent = "";
            string area_idapi = "";
            try
            {
                // Read through ts, so the lookup sees the transaction's own state. With several
                // matches, the highest cyorder_id wins because of the descending sort and the use
                // of row 0.
                List<Dictionary<string, object>> cyorderList = ts.Selects("select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype,cyorder_areaname,cyorder_areaparent from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='self' and cyorder_store=@cyorder_store order by cyorder_id desc"
                                    , DBHelper.CreateParameter("cyorder_idapi", DbType.String, cyorder_idapi)
                                    , DBHelper.CreateParameter("cyorder_store", DbType.Int32, store)
                                );
                if (cyorderList.Count == 0)
                {
                    // New order: renshu, adddate, saletype, area_name, area_parent and area_id
                    // must all be present in orderInfo. A missing key throws into the catch, which
                    // rolls back and returns 42005.
                    cyorder_renshu = orderInfo["renshu"].ToString();
                    cyorder_adddate = Convert.ToDateTime(orderInfo["adddate"]);
                    cyorder_saletype = orderInfo["saletype"].ToString();

                    cyorder_areaname = orderInfo["area_name"].ToString();
                    cyorder_areaparent = orderInfo["area_parent"].ToString();
                    area_idapi = orderInfo["area_id"].ToString();
                    Dictionary<string, object> cyorderInfo = new Dictionary<string, object>();
                    cyorderInfo["cyorder_company"] = company;
                    cyorderInfo["cyorder_store"] = store;
                    cyorderInfo["cyorder_api"] = "self";
                    cyorderInfo["cyorder_idapi"] = cyorder_idapi;
                    cyorderInfo["cyorder_adddate"] = cyorder_adddate;
                    cyorderInfo["cyorder_statu"] = 0;
                    cyorderInfo["cyorder_areaparent"] = cyorder_areaparent;
                    cyorderInfo["cyorder_areaname"] = cyorder_areaname;
                    // cyorder_areaname2 starts equal to the area name. The 更换客位 branch later
                    // copies the current name into it before overwriting, so from then on it holds
                    // the previous name.
                    cyorderInfo["cyorder_areaname2"] = cyorder_areaname;
                    cyorderInfo["cyorder_renshu"] = cyorder_renshu;
                    cyorderInfo["cyorder_saletype"] = cyorder_saletype;
                    cyorderInfo["cyorder_time"] = 0;
                    cyorderInfo["cyorder_person"] = 0;
                    cyorderInfo["cyorder_isupload"] = 0;
                    // Sets the cyorder_shiduan value from the order's add time: 16:30 or later
                    // gives 晚餐, anything earlier gives 午餐. Example: 16:29 has Hour 16 and Minute
                    // 29, so 午餐. 16:30 meets Minute >= 30, so 晚餐. 17:05 has Hour > 16, so 晚餐.
                    if (cyorder_adddate.Hour > 16 || (cyorder_adddate.Hour == 16 && cyorder_adddate.Minute >= 30))
                    {
                        cyorder_shiduan = "晚餐";
                    }
                    else
                    {
                        cyorder_shiduan = "午餐";
                    }
                    cyorderInfo["cyorder_shiduan"] = cyorder_shiduan;

                    // Loads every area of the store with its category timings. The left join keeps
                    // areas that have no db_areacate row.
                    List<Dictionary<string, object>> areaList = DALHelp.Selects(datas_index, "select area_id,area_idapi,areacate_time,areacate_cyordertime from db_area with (nolock) left join db_areacate with (nolock) on areacate_id=area_cate where area_company=@area_company and area_store=@area_store"
                        , DBHelper.CreateParameter("area_company", DbType.Int32, company)
                        , DBHelper.CreateParameter("area_store", DbType.Int32, store)
                    );
                    // Areas are matched on area_idapi against orderInfo.area_id. With no match,
                    // cyorder_area stays "0" and both timings stay 0. Later, area "0" disables the
                    // area filter on candidate logins and matches every TV login.
                    int areaIndex = areaList.FindIndex(areaInfo => areaInfo["area_idapi"].ToString() == area_idapi);
                    if (areaIndex > -1)
                    {
                        cyorder_area = areaList[areaIndex]["area_id"].ToString();
                        // These two timings feed the sequencing pass of 点单 (per-position time) and
                        // its fallback for cyorder_time.
                        cyorder_areacatetime = Convert.ToInt16(areaList[areaIndex]["areacate_time"]);
                        cyorder_time = Convert.ToInt16(areaList[areaIndex]["areacate_cyordertime"]);
                    }

                    cyorderInfo["cyorder_areacatetime"] = cyorder_areacatetime;
                    cyorderInfo["cyorder_member"] = cyorder_member;
                    cyorderInfo["cyorder_area"] = cyorder_area;

                    // ts.Insert returns the new cyorder_id as text. A null result leads to a
                    // second lookup outside the transaction, taking the first row with no sort. If
                    // that finds the order, its stored values replace the ones just prepared.
                    // Otherwise the transaction is rolled back and 42005 returned.
                    cyorder_id = ts.Insert(cyorderInfo, "db_cyorder", "cyorder_id");
                    if (cyorder_id == null)
                    {
                        cyorderList = DALHelp.Selects(datas_index, "select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype,cyorder_areaname,cyorder_areaparent from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='self' and cyorder_store=@cyorder_store"
                                        , DBHelper.CreateParameter("cyorder_idapi", DbType.String, cyorder_idapi)
                                        , DBHelper.CreateParameter("cyorder_store", DbType.Int32, store)
                                    );
                        if (cyorderList.Count > 0)
                        {
                            cyorder_id = cyorderList[0]["cyorder_id"].ToString();
                            cyorder_shiduan = cyorderList[0]["cyorder_shiduan"].ToString();
                            cyorder_member = cyorderList[0]["cyorder_member"].ToString();
                            cyorder_area = cyorderList[0]["cyorder_area"].ToString();
                            cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
                            cyorder_time = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
                            cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                            cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];
                            cyorder_renshu = cyorderList[0]["cyorder_renshu"].ToString();
                            cyorder_saletype = cyorderList[0]["cyorder_saletype"].ToString();
                            cyorder_areaname = cyorderList[0]["cyorder_areaname"].ToString();
                            cyorder_areaparent = cyorderList[0]["cyorder_areaparent"].ToString();
                        }
                        else
                        {
                            Log.WriteSysLog("42005\t订单添加错误|" + store + "|" + cyorder_idapi);
                            // Rolls back the pending insert attempt before returning, so no
                            // partial order row is kept.
                            ts.TSRollback();
                            returnInfo["code"] = "42005";
                            returnInfo["message"] = "订单添加错误";
                            return JsonConvert.SerializeObject(returnInfo);
                        }
                    }
                }
                else
                {
                    // Existing order: every order field comes from the stored row. Values sent
                    // again in orderInfo, such as renshu or area, do not change the order on
                    // repeat events.
                    cyorder_id = cyorderList[0]["cyorder_id"].ToString();
                    cyorder_shiduan = cyorderList[0]["cyorder_shiduan"].ToString();
                    cyorder_member = cyorderList[0]["cyorder_member"].ToString();
                    cyorder_area = cyorderList[0]["cyorder_area"].ToString();
                    cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
                    cyorder_time = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
                    cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                    cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];
                    cyorder_renshu = cyorderList[0]["cyorder_renshu"].ToString();
                    cyorder_saletype = cyorderList[0]["cyorder_saletype"].ToString();
                    cyorder_areaname = cyorderList[0]["cyorder_areaname"].ToString();
                    cyorder_areaparent = cyorderList[0]["cyorder_areaparent"].ToString();
                }

                // Committing here makes the order row permanent before any cygoods work. Later
                // failures roll back only the ts2 work.
                ts.TSCommit();
            }
            catch (Exception exc)
            {
                // Any exception while finding or creating the order rolls back ts and returns
                // 42005.
                Log.WriteSysLog("42005\t" + exc.ToString() + "|" + store);
                ts.TSRollback();
                returnInfo["code"] = "42005";
                returnInfo["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(returnInfo);
            }
            // Catches the path where no branch assigned an id, so nothing below runs against order
            // "0".
            if (cyorder_id == "0")
            {
                returnInfo["code"] = "42005";
                returnInfo["message"] = "订单不存在";
                return JsonConvert.SerializeObject(returnInfo);
            }
            #endregion
            #region start 1
            // Start of the timing string. Stage times are appended as mm:ss.fff, and the whole
            // string is logged if the cygoods stage takes more than 2000 ms or fails.
            DateTime time1start = DateTime.Now;
            string times = time1start.ToString("mm:ss.fff") + "开始 | ";
            #endregion

            #region start 2
            // Store-wide lookup lists loaded once per call; the gongxu list alone is keyed by
            // company instead of store. The branches only read them, except personList2, which the
            // 点单 branch narrows by saletype and reassigns.
            var kdsList = SqlDao.KdsDao.SelectkdsList(datas_index, store, true);
            var kdsgoods1List = SqlDao.KdsDao.Selectkdsgoods1List(datas_index, store, true);
            var kdsgoods2List = SqlDao.KdsDao.Selectkdsgoods2List(datas_index, store, true);
            var kdsgoods3List = SqlDao.KdsDao.Selectkdsgoods3List(datas_index, store, true);
            var kdspersonList = SqlDao.KdsDao.SelectkdspersonList(datas_index, store, true);
            var loginList2 = SqlDao.KdsDao.SelectloginList(datas_index, store, true);
            var personList = SqlDao.KdsDao.SelectpersonList(datas_index, store, true);
            var personList2 = KdsBLL.CreatePersonList(personList);
            var persongoods1List = SqlDao.KdsDao.Selectpersongoods1List(datas_index, store, true);
            var persongoods2List = SqlDao.KdsDao.Selectpersongoods2List(datas_index, store, true);
            var persongoods3List = SqlDao.KdsDao.Selectpersongoods3List(datas_index, store, true);
            var goodsList = SqlDao.KdsDao.SelectgoodsList(datas_index, store, true);
            var goodscateList = SqlDao.KdsDao.SelectgoodscateList(datas_index, store, true);
            var gongxuList = SqlDao.KdsDao.SelectgongxuList(datas_index, company, true);
            #endregion

            #region cygoodsList
            // Loaded only for branches that work on this order's own cygoods rows. When
            // chgMenuList, chgAreaInfo or heAreaInfo is non-empty, it stays empty. The 点单 branch
            // also appends to it in memory, so later menu entries and the sequencing pass see rows
            // inserted in this request.
            List<Dictionary<string, object>> cygoodsList = new List<Dictionary<string, object>>();
            if (chgMenuList.Count ==0 && chgAreaInfo.Count ==0 && heAreaInfo.Count ==0)
            {
                cygoodsList = DALHelp.Selects(datas_index, "select cygoods_id,cygoods_idapi,cygoods_goodsname,cygoods_haston_numbe,cygoods_serveway,cygoods_area,cygoods_areaname,cygoods_saletype,cygoods_kds,cygoods_shunxu,cygoods_servewaydate,cygoods_hanton_adddate,cygoods_numbetrue,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods with (nolock) where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store"
                       , DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorder_id)
                       , DBHelper.CreateParameter("cygoods_store", DbType.Int32, store)
                   );
            }
            #endregion
           
            #region cygongxuList
            List<Dictionary<string, object>> cygongxuList = new List<Dictionary<string, object>>();
            // Which open (cygongxu_statu 0) rows are loaded depends on the payload. With menuList:
            // every open row of the store added in the last three hours, which the 点单 branch
            // counts per person to pick the least-loaded one. With chgMenuList: none yet, since
            // the 转菜单 branch reads the source order's rows inside ts2. Otherwise: only this
            // order's rows.
            if (menuList.Count > 0)
            {
                cygongxuList = DALHelp.Selects(datas_index, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_adddate>@cygongxu_adddate and cygongxu_store=@cygongxu_store and cygongxu_statu=0"
                    , DBHelper.CreateParameter("cygongxu_adddate", DbType.String, DateTime.Now.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss"))
                    , DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store)
                );
            }
            else if (chgMenuList.Count > 0)
            {
                //转菜
            }
            else
            {
                cygongxuList = DALHelp.Selects(datas_index, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0"
                    , DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorder_id)
                    , DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store)
                );
            }
            #endregion

            #region middle
            // Marks the end of loading. The operation stage is timed from time1start, not from
            // here.
            times += DateTime.Now.ToString("mm:ss.fff") + "工序 | ";
            // num counts ReturnModel results handled by the 点单 branch and is appended to the
            // success message. num3 keeps the cygoods_areaname of the last row released by 起菜单 and
            // labels that branch's print job.
            int num = 0;
            int num2 = 0;
            string num3 = "";
            // textList holds notifications, each with areanameold, areaname, goodsname, login and
            // goodsvideo. cygoods2List holds rows released by 起菜单. cygoods3List holds new cygoods
            // rows that got a cygongxu record, used for printing. cygongxuListAdd holds cygongxu
            // rows that are batch-inserted at the end.
            List<Dictionary<string, object>> textList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> printGongxuList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> cygongxuListAdd = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> cygoods2List = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> cygoods3List = new List<Dictionary<string, object>>();
            // Second transaction, covering every branch below. It is committed once after all
            // branches run, or rolled back as a whole by the catch.
            TSHelper ts2 = new TSHelper(datas_index);
            try
            {
                // 转菜单: all entries of chgMenuList are taken from the order named by the first
                // entry's order_ido. Each matched cygoods row moves to the current order and takes
                // on its area name, parent, renshu and saletype. If the source order is not found,
                // nothing happens.
                if (ordertype == "转菜单" && chgMenuList.Count > 0)
                {
                    List<Dictionary<string, object>> cyorderChgList = ts2.Selects("select cyorder_id from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_store=@cyorder_store and cyorder_api='self'"
                        , DBHelper.CreateParameter("cyorder_idapi", DbType.String, chgMenuList[0]["order_ido"])
                        , DBHelper.CreateParameter("cyorder_store", DbType.Int32, store)
                    );
                    if (cyorderChgList.Count > 0)
                    {
                        // Replaces cygongxuList with the source order's open rows. The logins to
                        // notify are then the ones already working on the moved rows.
                        cygongxuList = ts2.Selects("select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0"
                            , DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorderChgList[0]["cyorder_id"])
                            , DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store)
                        );
                        List<Dictionary<string, object>> cygoodsChgList = ts2.Selects("select cygoods_id,cygoods_idapi,cygoods_goodsname,cygoods_haston_numbe,cygoods_serveway,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store"
                            , DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderChgList[0]["cyorder_id"])
                            , DBHelper.CreateParameter("cygoods_store", DbType.Int32, store)
                        );
                        foreach (Dictionary<string, object> menuInfo in chgMenuList)
                        {
                            string orderdes_id = menuInfo["orderdes_id"].ToString();
                            string cygoods_idapi = menuInfo["orderdes_ido"].ToString();

                            // The source row is found by orderdes_ido. Then every row sharing its
                            // cygoods_goodsbianhao with goodsflg 1 is moved. For groups inserted
                            // by the 点单 branch, only the first row of each group has goodsflg 1.
                            int cygoodsChgIndex = cygoodsChgList.FindIndex(a => a["cygoods_idapi"].ToString() == cygoods_idapi);
                            if (cygoodsChgIndex > -1)
                            {
                                string cygoods_goodsbianhao = cygoodsChgList[cygoodsChgIndex]["cygoods_goodsbianhao"].ToString();
                                List<Dictionary<string, object>> cygoodsList2 = cygoodsChgList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);
                                DataTable dataTable = new DataTable();
                                for (int i = 0; i < cygoodsList2.Count; i++)
                                {
                                    #region 更改菜单名及订单内容
                                    // In a SQL Server SET, cygoods_areaname on the right-hand side
                                    // still reads the old value, so cygoods_areaname2 receives the
                                    // previous area name. The OUTPUT clause returns old and new
                                    // names plus area and kds for the notifications. dataTable
                                    // keeps only the last update's result.
                                    dataTable = ts2.ExecuteReader("update db_cygoods set cygoods_idapi=@cygoods_idapi,cygoods_cyorder=@cygoods_cyorder,cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent,cygoods_renshu=@cygoods_renshu,cygoods_saletype=@cygoods_saletype output inserted.cygoods_areaname2,inserted.cygoods_areaname,inserted.cygoods_area,inserted.cygoods_kds where cygoods_id=@cygoods_id"
                                        , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[i]["cygoods_id"])
                                        , DBHelper.CreateParameter("cygoods_idapi", DbType.String, orderdes_id)
                                        , DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorder_id)
                                        , DBHelper.CreateParameter("cygoods_areaname", DbType.String, cyorder_areaname)
                                        , DBHelper.CreateParameter("cygoods_areaparent", DbType.String, cyorder_areaparent)
                                        , DBHelper.CreateParameter("cygoods_renshu", DbType.Int16, cyorder_renshu)
                                        , DBHelper.CreateParameter("cygoods_saletype", DbType.String, cyorder_saletype)
                                    );
                                    #endregion
                                    #region 添加推送
                                    // Uses the first open cygongxu row of the moved cygoods row to
                                    // find the kitchen login to notify.
                                    int cygongxuListIndex = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[i]["cygoods_id"].ToString());
                                    if (cygongxuListIndex > -1)
                                    {
                                        string cygongxu_login = cygongxuList[cygongxuListIndex]["cygongxu_login"].ToString();
                                        if (LoginList.FindIndex(a => a == cygongxu_login) == -1)
                                        {
                                            LoginList.Add(cygongxu_login.ToString());
                                        }
                                        // A kitchen text entry is added only when the update
                                        // returned its row, since the text needs the old and new
                                        // area names.
                                        if (dataTable.Rows.Count > 0)
                                        {
                                            // goodsvideo defaults to 1 and is replaced by field 8
                                            // of the login's login_kdsset (split on '@') when that
                                            // string has at least nine fields. Example:
                                            // "a@b@c@d@e@f@g@h@0" gives nine parts and sets 0. A
                                            // login missing from loginList2, or one with fewer
                                            // fields, keeps 1. Non-numeric text in field 8 throws
                                            // and rolls back ts2.
                                            int goodsvideo = 1;
                                            int loginIndex = loginList2.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                            if (loginIndex > -1)
                                            {
                                                string[] setdefault = loginList2[loginIndex]["login_kdsset"].ToString().Split('@');
                                                if (setdefault.Length > 8)
                                                {
                                                    goodsvideo = Convert.ToInt16(setdefault[8]);
                                                }
                                            }
                                            textList.Add(new Dictionary<string, object>() { { "areanameold", dataTable.Rows[0]["cygoods_areaname2"] }, { "areaname", dataTable.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsList2[i]["cygoods_goodsname"] }, { "login", cygongxu_login }, { "goodsvideo", goodsvideo } });
                                        }
                                    }
                                    #endregion
                                }
                                // The TV step runs once per chgMenuList entry, using the last
                                // update's output row for area, kds and names. An entry whose
                                // group had no rows leaves dataTable empty and sends nothing.
                                if (dataTable.Rows.Count > 0)
                                {
                                    #region 电视推送

                                    foreach (Dictionary<string, object> loginInfo in loginList)
                                    {
                                        // Each of login_saletype, login_areas and login_kds is a
                                        // comma-wrapped list, and an empty list accepts anything.
                                        // Wrapping the sought value in commas keeps ids distinct.
                                        // Example: with ",3,17," area 17 matches via ",17,", but
                                        // area 1 does not, since ",1," is not a substring.
                                        // cygoods_area "0" matches every login.
                                        if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cyorder_saletype + ","))
                                                && (loginInfo["login_areas"].ToString() == "" || dataTable.Rows[0]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + dataTable.Rows[0]["cygoods_area"] + ","))
                                                && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + dataTable.Rows[0]["cygoods_kds"].ToString() + ","))
                                            )
                                        {
                                            if (TVLoginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                            {
                                                TVLoginList.Add(loginInfo["login_id"].ToString());
                                            }

                                            int goodsvideo = 1;
                                            // Same field-8 rule as for kitchen logins, read here
                                            // from the TV login row itself.
                                            string[] setdefault = loginInfo["login_kdsset"].ToString().Split('@');
                                            if (setdefault.Length > 8)
                                            {
                                                goodsvideo = Convert.ToInt16(setdefault[8]);
                                            }
                                            textList.Add(new Dictionary<string, object>() { { "areanameold", dataTable.Rows[0]["cygoods_areaname2"] }, { "areaname", dataTable.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsChgList[cygoodsChgIndex]["cygoods_goodsname"] }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", goodsvideo } });
                                        }
                                    }

                                    // Each event also gets one text entry with login "-1", added
                                    // after the per-login entries. It is not an id from either
                                    // login list.
                                    textList.Add(new Dictionary<string, object>() { { "areanameold", dataTable.Rows[0]["cygoods_areaname2"] }, { "areaname", dataTable.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsChgList[cygoodsChgIndex]["cygoods_goodsname"] }, { "login", "-1" }, { "goodsvideo", 1 } });
                                    #endregion
                                }
                            }
                        }
                    }
                }
                #region 更换客位
                // 更换客位: the order keeps its cyorder_id but takes chgAreaInfo.order_id as its new
                // cyorder_idapi, plus the new area name and parent. cyorder_area and cygoods_area
                // are not changed. Both tables copy the old name into areaname2 before
                // overwriting.
                if (ordertype == "更换客位" && chgAreaInfo.Count > 0)
                {
                    #region 更改客位
                    ts2.ExecuteNonQuery("update db_cyorder set cyorder_idapi=@cyorder_idapi,cyorder_areaname2=cyorder_areaname,cyorder_areaname=@cyorder_areaname,cyorder_areaparent=@cyorder_areaparent where cyorder_id=@cyorder_id"
                        , DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorder_id)
                        , DBHelper.CreateParameter("cyorder_idapi", DbType.String, chgAreaInfo["order_id"])
                        , DBHelper.CreateParameter("cyorder_areaname", DbType.String, chgAreaInfo["area_name"])
                        , DBHelper.CreateParameter("cyorder_areaparent", DbType.String, chgAreaInfo["area_parent"])
                    );
                    // Updates every cygoods row of the order, including rows no longer open in the
                    // kitchen, so displays show the new name throughout.
                    ts2.ExecuteNonQuery("update db_cygoods set cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent where cygoods_cyorder=@cygoods_cyorder"
                        , DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorder_id)
                        , DBHelper.CreateParameter("cygoods_areaname", DbType.String, chgAreaInfo["area_name"])
                        , DBHelper.CreateParameter("cygoods_areaparent", DbType.String, chgAreaInfo["area_parent"])
                    );
                    #endregion
                    #region 推送工序
                    // One text entry per open cygongxu row of this order. A login with several
                    // rows gets several entries but appears once in LoginList.
                    List<Dictionary<string, object>> cygongxuList2 = cygongxuList.FindAll(a => a["cygongxu_cyorder"].ToString() == cyorder_id);
                    foreach (Dictionary<string, object> cygongxuInfo in cygongxuList2)
                    {
                        string cygongxu_login = cygongxuInfo["cygongxu_login"].ToString();
                        if (LoginList.FindIndex(a => a == cygongxu_login) == -1)
                        {
                            LoginList.Add(cygongxu_login.ToString());
                        }
                        // areanameold comes from the local copy read before the update, so it
                        // still holds the previous area name.
                        textList.Add(new Dictionary<string, object>() { { "areanameold", cyorder_areaname }, { "areaname", chgAreaInfo["area_name"] }, { "goodsname", "" }, { "login", cygongxu_login }, { "goodsvideo", 0 } });
                    }
                    #endregion
                    #region 电视推送
                    // TV logins here are matched on the order's stored cyorder_area alone. Their
                    // saletype and kds lists are not checked for this event. goodsname is empty
                    // and goodsvideo is 0.
                    foreach (Dictionary<string, object> loginInfo in loginList)
                    {
                        if (loginInfo["login_areas"].ToString() == "" || cyorder_area == "0" || loginInfo["login_areas"].ToString().Contains("," + cyorder_area + ","))
                        {
                            if (TVLoginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                            {
                                TVLoginList.Add(loginInfo["login_id"].ToString());
                            }
                            textList.Add(new Dictionary<string, object>() { { "areanameold", cyorder_areaname }, { "areaname", chgAreaInfo["area_name"] }, { "goodsname", "" }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", 0 } });
                        }
                    }
                    textList.Add(new Dictionary<string, object>() { { "areanameold", cyorder_areaname }, { "areaname", chgAreaInfo["area_name"] }, { "goodsname", "" }, { "login", "-1" }, { "goodsvideo", 0 } });
                    #endregion
                }
                #endregion
                #region 并台
                // 并台: every cygoods row of this order is reassigned to the target order named by
                // heAreaInfo.order_id and takes its renshu, saletype, area name and parent. This
                // order's own db_cyorder row is left unchanged, and nothing happens if the target
                // is not found.
                if (ordertype == "并台" && heAreaInfo.Count > 0)
                {
                    List<Dictionary<string, object>> cyorderHeList = ts2.Selects("select cyorder_id,cyorder_renshu,cyorder_saletype,cyorder_areaname,cyorder_areaparent from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_store=@cyorder_store and cyorder_api='self'"
                        , DBHelper.CreateParameter("cyorder_idapi", DbType.String, heAreaInfo["order_id"])
                        , DBHelper.CreateParameter("cyorder_store", DbType.Int32, store)
                    );
                    if (cyorderHeList.Count > 0)
                    {
                        #region 更新订单信息
                        // Two parameters are needed because the WHERE clause uses the current
                        // order id and the SET clause the target's. Swapping them would move the
                        // target's rows instead.
                        ts2.ExecuteNonQuery("update db_cygoods set cygoods_cyorder=@cygoods_cyordern,cygoods_renshu=@cygoods_renshu,cygoods_saletype=@cygoods_saletype,cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent where cygoods_cyorder=@cygoods_cyorder"
                            , DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorder_id)
                            , DBHelper.CreateParameter("cygoods_cyordern", DbType.Int32, cyorderHeList[0]["cyorder_id"])
                            , DBHelper.CreateParameter("cygoods_renshu", DbType.Int16, cyorderHeList[0]["cyorder_renshu"])
                            , DBHelper.CreateParameter("cygoods_saletype", DbType.String, cyorderHeList[0]["cyorder_saletype"])
                            , DBHelper.CreateParameter("cygoods_areaname", DbType.String, cyorderHeList[0]["cyorder_areaname"])
                            , DBHelper.CreateParameter("cygoods_areaparent", DbType.String, cyorderHeList[0]["cyorder_areaparent"])
                        );
                        #endregion
                        #region 推送工序
                        // Open rows are read from this order's list, loaded before the move, so
                        // the logins notified are those already working on the moved rows.
                        List<Dictionary<string, object>> cygongxuList2 = cygongxuList.FindAll(a => a["cygongxu_cyorder"].ToString() == cyorder_id);
                        foreach (Dictionary<string, object> cygongxuInfo in cygongxuList2)
                        {
                            string cygongxu_login = cygongxuInfo["cygongxu_login"].ToString();
                            if (LoginList.FindIndex(a => a == cygongxu_login) == -1)
                            {
                                LoginList.Add(cygongxu_login.ToString());
                            }
                            textList.Add(new Dictionary<string, object>() { { "areanameold", cyorder_areaname }, { "areaname", cyorderHeList[0]["cyorder_areaname"] }, { "goodsname", "" }, { "login", cygongxu_login }, { "goodsvideo", 0 } });
                        }
                        #endregion
                        #region 电视推送           
                        foreach (Dictionary<string, object> loginInfo in loginList)
                        {
                            // Matched on this order's cyorder_area, as in the 更换客位 branch. The new
                            // name in the text comes from the target order.
                            if (loginInfo["login_areas"].ToString() == "" || cyorder_area == "0" || loginInfo["login_areas"].ToString().Contains("," + cyorder_area + ","))
                            {
                                if (TVLoginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                {
                                    TVLoginList.Add(loginInfo["login_id"].ToString());
                                }

                                textList.Add(new Dictionary<string, object>() { { "areanameold", cyorder_areaname }, { "areaname", cyorderHeList[0]["cyorder_areaname"] }, { "goodsname", "" }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", 0 } });
                            }
                        }
                        textList.Add(new Dictionary<string, object>() { { "areanameold", cyorder_areaname }, { "areaname", cyorderHeList[0]["cyorder_areaname"] }, { "goodsname", "" }, { "login", "-1" }, { "goodsvideo", 0 } });
                        #endregion
                    }
                }
                #endregion
                #region 起菜单
                // 起菜单: each wayList entry names, by orderdes_id, a cygoods row that must still be
                // held (cygoods_serveway 1). That row and every held row sharing its goodsbianhao
                // are released: serveway becomes 0 and servewaydate takes the entry's waydate.
                if (ordertype == "起菜单" && wayList.Count > 0)
                {
                    foreach (Dictionary<string, object> wayInfo in wayList)
                    {
                        string cygoods_idapi = wayInfo["orderdes_id"].ToString();
                        int cygoodsIndex = cygoodsList.FindIndex(a => a["cygoods_idapi"].ToString() == cygoods_idapi && Convert.ToInt16(a["cygoods_serveway"]) == 1);
                        if (cygoodsIndex > -1)
                        {
                            // Only the first matched row of each entry goes into cygoods2List.
                            // That list is the input for the printtype "2" job after commit.
                            cygoods2List.Add(cygoodsList[cygoodsIndex]);
                            num3 = cygoodsList[cygoodsIndex]["cygoods_areaname"].ToString();
                            string cygoods_goodsbianhao = cygoodsList[cygoodsIndex]["cygoods_goodsbianhao"].ToString();
                            List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_serveway"]) == 1);
                            for (int i = 0; i < cygoodsList2.Count; i++)
                            {
                                // cygoods_fdate becomes waydate plus cygoods_time minutes, or NULL
                                // when cygoods_time is 0 or less. Example: waydate 12:00 and
                                // cygoods_time 8 give 12:08.
                                ts2.ExecuteNonQuery("update db_cygoods set cygoods_serveway=0,cygoods_servewaydate=@cygoods_servewaydate,cygoods_fdate=(case when cygoods_time>0 then DATEADD(mi,cygoods_time,@cygoods_servewaydate) else null end) where cygoods_id=@cygoods_id"
                                    , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[i]["cygoods_id"])
                                    , DBHelper.CreateParameter("cygoods_servewaydate", DbType.DateTime, wayInfo["waydate"])
                                );
                                // For gongxu_type1 1, the minutes are cygongxu_time times the
                                // row's cygoods_shunxutrue, and only when both are positive.
                                // Example: waydate 12:00, cygongxu_time 5, shunxutrue 3 give
                                // 12:15. For gongxu_type1 0, the next statement adds cygongxu_time
                                // alone, e.g. 12:05. Rows of any other type are left untouched.
                                ts2.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time*cygoods_shunxutrue,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygoods_shunxutrue>0 and cygongxu_time>0 and gongxu_type1=1"
                                    , DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList2[i]["cygoods_id"])
                                    , DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, wayInfo["waydate"])
                                );
                                ts2.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygongxu_time>0 and gongxu_type1=0"
                                    , DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList2[i]["cygoods_id"])
                                    , DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, wayInfo["waydate"])
                                );
                                // The first open cygongxu row of each released cygoods row
                                // supplies the kitchen login for the text entry.
                                int cygongxuListIndex = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[i]["cygoods_id"].ToString());
                                if (cygongxuListIndex > -1)
                                {
                                    string cygongxu_login = cygongxuList[cygongxuListIndex]["cygongxu_login"].ToString();
                                    if (LoginList.FindIndex(a => a == cygongxu_login) == -1)
                                    {
                                        LoginList.Add(cygongxu_login.ToString());
                                    }
                                    int goodsvideo = 1;
                                    int loginIndex = loginList2.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                    if (loginIndex > -1)
                                    {
                                        string[] setdefault = loginList2[loginIndex]["login_kdsset"].ToString().Split('@');
                                        if (setdefault.Length > 8)
                                        {
                                            goodsvideo = Convert.ToInt16(setdefault[8]);
                                        }
                                    }
                                    // Both area fields carry the current name, since no area
                                    // changes in this event.
                                    textList.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList2[i]["cygoods_areaname"] }, { "areaname", cygoodsList2[i]["cygoods_areaname"] }, { "goodsname", cygoodsList2[i]["cygoods_goodsname"] }, { "login", cygongxu_login }, { "goodsvideo", goodsvideo } });
                                }
                            }
                            foreach (Dictionary<string, object> loginInfo in loginList)
                            {
                                // TV logins are matched against the entry's first matched row
                                // (saletype, area, kds), once per wayList entry.
                                if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_saletype"] + ","))
                                             && (loginInfo["login_areas"].ToString() == "" || cygoodsList[cygoodsIndex]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_area"] + ","))
                                             && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_kds"] + ","))
                                     )
                                {
                                    if (TVLoginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                    {
                                        TVLoginList.Add(loginInfo["login_id"].ToString());
                                    }
                                    int goodsvideo = 1;
                                    string[] setdefault = loginInfo["login_kdsset"].ToString().Split('@');
                                    if (setdefault.Length > 8)
                                    {
                                        goodsvideo = Convert.ToInt16(setdefault[8]);
                                    }
                                    textList.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", goodsvideo } });
                                }
                            }
                            textList.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "login", "-1" }, { "goodsvideo", 1 } });
                        }
                    }
                    // The order's servewaydate is set only while it is still DBNull and only if
                    // some released row has cygoods_shunxu of 0 or more. It takes wayList[0]'s
                    // waydate regardless of which entry matched.
                    if (cyorder_servewaydate == DBNull.Value && cygoods2List.FindIndex(a => Convert.ToInt16(a["cygoods_shunxu"]) > -1) > -1)
                    {
                        ts2.ExecuteNonQuery("update db_cyorder set cyorder_servewaydate=@cyorder_servewaydate where cyorder_id=@cyorder_id"
                            , DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorder_id)
                            , DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, wayList[0]["waydate"].ToString())
                        );
                    }
                }
                #endregion
                #region 催单
                // 催菜单: hanList entries carry orderdes_id, hannumbe and handate. A row matches only
                // when its stored cygoods_haston_numbe is below hannumbe, so resending the same
                // count does nothing. Example: stored 1 with hannumbe 1 is skipped; hannumbe 2
                // proceeds.
                if (ordertype == "催菜单" && hanList.Count > 0)
                {
                    foreach (Dictionary<string, object> item in hanList)
                    {
                        string cygoods_idapi = item["orderdes_id"].ToString();
                        int cygoodsIndex = cygoodsList.FindIndex(a => a["cygoods_idapi"].ToString() == cygoods_idapi && Convert.ToInt16(a["cygoods_haston_numbe"]) < Convert.ToInt16(item["hannumbe"]));
                        if (cygoodsIndex > -1)
                        {
                            string cygoods_goodsbianhao = cygoodsList[cygoodsIndex]["cygoods_goodsbianhao"].ToString();
                            // Every row of the goodsbianhao group is updated, without the count
                            // check used to find the first one.
                            List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao);
                            for (int i = 0; i < cygoodsList2.Count; i++)
                            {
                                #region 添加推送
                                string cygoods_hanton_adddate = "";
                                // cygoods_hanton_adddate is filled from handate only while it is
                                // DBNull, so it keeps the first time, while
                                // cygoods_hanton_modidate is set on every matching event. Only the
                                // column fragment is chosen in code; values still go through
                                // parameters.
                                if (cygoodsList2[i]["cygoods_hanton_adddate"] == DBNull.Value)
                                {
                                    cygoods_hanton_adddate = ",cygoods_hanton_adddate=@cygoods_hanton_modidate";
                                }
                                int result =ts2.ExecuteNonQuery("update db_cygoods set cygoods_haston_numbe=@cygoods_haston_numbe" + cygoods_hanton_adddate + ",cygoods_hanton_modidate=@cygoods_hanton_modidate where cygoods_id=@cygoods_id"
                                    , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[i]["cygoods_id"])
                                    , DBHelper.CreateParameter("cygoods_haston_numbe", DbType.Int16, item["hannumbe"])
                                    , DBHelper.CreateParameter("cygoods_hanton_modidate", DbType.DateTime, item["handate"])
                                );
                                
                                int cygongxuListIndex = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[i]["cygoods_id"].ToString());
                               
                                if (cygongxuListIndex >-1)
                                {
                                    // Only the first open cygongxu row of the cygoods row is
                                    // raised, by exactly one in SQL, not set to hannumbe.
                                    ts2.ExecuteReader("update db_cygongxu set cygongxu_haston_numbe=cygongxu_haston_numbe+1 where cygongxu_id=@cygongxu_id"
                                       , DBHelper.CreateParameter("cygongxu_id", DbType.Int32, cygongxuList[cygongxuListIndex]["cygongxu_id"])
                                    );

                                    string cygongxu_login = cygongxuList[cygongxuListIndex]["cygongxu_login"].ToString();
                                    if (LoginList.FindIndex(a => a == cygongxu_login) == -1)
                                    {
                                        LoginList.Add(cygongxu_login.ToString());
                                    }
                                    int goodsvideo = 1;
                                    int loginIndex = loginList2.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                    if (loginIndex > -1)
                                    {
                                        string[] setdefault = loginList2[loginIndex]["login_kdsset"].ToString().Split('@');
                                        if (setdefault.Length > 8)
                                        {
                                            goodsvideo = Convert.ToInt16(setdefault[8]);
                                        }
                                    }
                                    textList.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList2[i]["cygoods_areaname"] }, { "areaname", cygoodsList2[i]["cygoods_areaname"] }, { "goodsname", cygoodsList2[i]["cygoods_goodsname"] }, { "login", cygongxu_login }, { "goodsvideo", goodsvideo } });
                                }

                                #endregion
                            }
                            #region 电视推送
                            // TV logins are matched once per hanList entry, against the first
                            // matched row.
                            foreach (Dictionary<string, object> loginInfo in loginList)
                            {
                                if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_saletype"] + ","))
                                             && (loginInfo["login_areas"].ToString() == "" || cygoodsList[cygoodsIndex]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_area"] + ","))
                                             && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_kds"] + ","))
                                     )
                                {
                                    if (TVLoginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                    {
                                        TVLoginList.Add(loginInfo["login_id"].ToString());
                                    }
                                    int goodsvideo = 1;
                                    string[] setdefault = loginInfo["login_kdsset"].ToString().Split('@');
                                    if (setdefault.Length > 8)
                                    {
                                        goodsvideo = Convert.ToInt16(setdefault[8]);
                                    }
                                    textList.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", goodsvideo } });
                                }
                            }
                            textList.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "login", "-1" }, { "goodsvideo", 1 } });
                            #endregion
                        }
                    }
                }
                #endregion
                #region 退单
                // 退单: menubackList entries carry orderdes_id, numbeback and, optionally,
                // unitnumbeback (0 when absent). The matched row must still have cygoods_numbetrue
                // above 0. Each row of its goodsbianhao group with positive numbetrue is reduced.
                if (ordertype == "退单" && menubackList.Count > 0)
                {
                    foreach (Dictionary<string, object> menuInfo in menubackList)
                    {
                        int cygoodsIndex = cygoodsList.FindIndex(a => a["cygoods_idapi"].ToString() == menuInfo["orderdes_id"].ToString() && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0);
                        if (cygoodsIndex > -1)
                        {
                            string cygoods_goodsbianhao = cygoodsList[cygoodsIndex]["cygoods_goodsbianhao"].ToString();
                            List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0);
                            for (int i = 0; i < cygoodsList2.Count; i++)
                            {
                                string cygoods_id = cygoodsList2[i]["cygoods_id"].ToString();
                                // The in-memory numbetrue is reduced as well as the stored one, so
                                // later entries for the same group see the new value. Example:
                                // numbetrue 3 with numbeback 3 leaves 0, after which another entry
                                // for that group no longer matches.
                                cygoodsList2[i]["cygoods_numbetrue"] = Convert.ToDecimal(cygoodsList2[i]["cygoods_numbetrue"]) - Convert.ToDecimal(menuInfo["numbeback"]);
                                // The subtraction happens in SQL against the stored value, not by
                                // writing the in-memory result back.
                                ts2.ExecuteNonQuery("update db_cygoods set cygoods_numbetrue=cygoods_numbetrue-@cygoods_numbeback,cygoods_unitnumbe=cygoods_unitnumbe-@cygoods_unitnumbe where cygoods_id=@cygoods_id"
                                    , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id)
                                    , DBHelper.CreateParameter("cygoods_numbeback", DbType.Decimal, menuInfo["numbeback"])
                                    , DBHelper.CreateParameter("cygoods_unitnumbe", DbType.Decimal, menuInfo.ContainsKey("unitnumbeback")?menuInfo["unitnumbeback"]:0)
                                );
                                // Every cygongxu row of the cygoods row is reduced by the same
                                // amounts. OUTPUT returns them, so the first still-open one (statu
                                // 0) can record numbeback in cygongxu_numbebackongx and be
                                // notified. The break limits this to one row per cygoods row.
                                DataTable dataTable = ts2.ExecuteReader("update db_cygongxu set cygongxu_numbetrue=cygongxu_numbetrue-@cygongxu_numbeback,cygongxu_unitnumbe=cygongxu_unitnumbe-@cygongxu_unitnumbe output inserted.cygongxu_id,inserted.cygongxu_person,inserted.cygongxu_login,inserted.cygongxu_gongxu,inserted.cygongxu_step,inserted.cygongxu_statu where cygongxu_cygoods=@cygongxu_cygoods"
                                    , DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoods_id)
                                    , DBHelper.CreateParameter("cygongxu_numbeback", DbType.Decimal, menuInfo["numbeback"])
                                    , DBHelper.CreateParameter("cygongxu_unitnumbe", DbType.Decimal, menuInfo.ContainsKey("unitnumbeback") ? menuInfo["unitnumbeback"] : 0)
                                );
                                foreach (DataRow row in dataTable.Rows)
                                {
                                    if (row["cygongxu_statu"].ToString() == "0")
                                    {
                                        ts2.ExecuteReader("update db_cygongxu set cygongxu_numbebackongx=@cygongxu_numbebackongx where cygongxu_id=@cygongxu_id"
                                          , DBHelper.CreateParameter("cygongxu_id", DbType.Int32, row["cygongxu_id"])
                                          , DBHelper.CreateParameter("cygongxu_numbebackongx", DbType.Decimal, menuInfo["numbeback"])
                                        );
                                        string cygongxu_login = row["cygongxu_login"].ToString();
                                        // Login "0" is kept out of LoginList, but the text entry
                                        // is still added with login "0".
                                        if (cygongxu_login != "0" && LoginList.FindIndex(a => a == cygongxu_login.ToString()) == -1)
                                        {
                                            LoginList.Add(cygongxu_login.ToString());
                                        }
                                        int goodsvideo = 1;
                                        int loginIndex = loginList2.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                        if (loginIndex > -1)
                                        {
                                            string[] setdefault = loginList2[loginIndex]["login_kdsset"].ToString().Split('@');
                                            if (setdefault.Length > 8)
                                            {
                                                goodsvideo = Convert.ToInt16(setdefault[8]);
                                            }
                                        }
                                        textList.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList2[i]["cygoods_areaname"] }, { "areaname", cygoodsList2[i]["cygoods_areaname"] }, { "goodsname", cygoodsList2[i]["cygoods_goodsname"] }, { "login", cygongxu_login }, { "goodsvideo", goodsvideo } });
                                        break;
                                    }
                                }
                            }
                            #region 电视推送
                            // TV logins are matched once per menubackList entry, against the first
                            // matched row's saletype, area and kds.
                            foreach (Dictionary<string, object> loginInfo in loginList)
                            {
                                if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_saletype"] + ","))
                                             && (loginInfo["login_areas"].ToString() == "" || cygoodsList[cygoodsIndex]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_area"] + ","))
                                             && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_kds"] + ","))
                                     )
                                {
                                    if (TVLoginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                    {
                                        TVLoginList.Add(loginInfo["login_id"].ToString());
                                    }
                                    int goodsvideo = 1;
                                    string[] setdefault = loginInfo["login_kdsset"].ToString().Split('@');
                                    if (setdefault.Length > 8)
                                    {
                                        goodsvideo = Convert.ToInt16(setdefault[8]);
                                    }
                                    textList.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", goodsvideo } });
                                }
                            }
                            textList.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "login", "-1" }, { "goodsvideo", 1 } });
                            #endregion
                        }
                    }
                }
                #endregion
                #region 点单
                // 点单: each menuList entry either updates an existing cygoods row with the same
                // orderdes_id or inserts new rows. Goods are matched on goods_idapi = menu_id. An
                // unknown entry keeps goods "0", price 0, goods_time 0 and shunxu 0. For menu_type
                // "2", its category comes from menu_parent matched on goodscate_idapi.
                if (ordertype == "点单" && menuList.Count > 0)
                {
                    foreach (Dictionary<string, object> menuItem in menuList)
                    {
                        int cygoods_shunxu = 0;
                        decimal goods_price = 0.0M;
                        string goods_timestr = "";
                        int goods_time = 0;
                        string goods_pointstr = "";
                        string goods_id2 = "0";
                        string goodscate_id2 = "0";
                        string goods_idapi = menuItem["menu_id"].ToString();
                        string menu_type = menuItem["menu_type"].ToString();
                        string menu_parent = menuItem["menu_parent"].ToString();
                        int goodsIndex = goodsList.FindIndex(a => a["goods_idapi"].ToString() == goods_idapi);
                        if (goodsIndex == -1)
                        {
                            if (menu_type == "2")
                            {
                                int goodscateIndex = goodscateList.FindIndex(a => a["goodscate_idapi"].ToString() == menu_parent);
                                if (goodscateIndex > -1)
                                {
                                    goodscate_id2 = goodscateList[goodscateIndex]["goodscate_id"].ToString();
                                }
                            }
                        }
                        else
                        {
                            // goods_cate2 supplies the category id passed to the KDS and person
                            // searches. goods_shunxu becomes cygoods_shunxu, which drives the
                            // sequencing pass.
                            goods_id2 = goodsList[goodsIndex]["goods_id"].ToString();
                            goodscate_id2 = goodsList[goodsIndex]["goods_cate2"].ToString();
                            cygoods_shunxu = Convert.ToInt16(goodsList[goodsIndex]["goods_shunxu"]);

                            goods_price = Convert.ToDecimal(goodsList[goodsIndex]["goods_price"]);
                            goods_timestr = goodsList[goodsIndex]["goods_timestr"].ToString();
                            goods_time = Convert.ToInt16(goodsList[goodsIndex]["goods_time"]);
                            goods_pointstr = goodsList[goodsIndex]["goods_pointstr"].ToString();
                        }

                        object orderdes_memo = menuItem.ContainsKey("orderdes_memo") ? menuItem["orderdes_memo"] : null;
                        if (orderdes_memo != null)
                        {
                            orderdes_memo = orderdes_memo.ToString().Trim();
                            // The memo is trimmed and stripped of fixed text. First, any 11-digit
                            // run starting with 1 followed by a digit from 3 to 9 is removed, then
                            // the listed phrases in this order. The order matters because the
                            // short "[\d]份餐具" pattern would otherwise cut into the longer phrases
                            // before they match.
                            orderdes_memo = Regex.Replace(orderdes_memo.ToString(), "1[3456789]\\d{9}", "");
                            orderdes_memo = Regex.Replace(orderdes_memo.ToString(), "食客手机尾号：\\d{4} 顾客需要餐具", "");
                            orderdes_memo = Regex.Replace(orderdes_memo.ToString(), "食客手机尾号：\\d{4} 环保单，顾客不需要附带餐具", "");
                            orderdes_memo = Regex.Replace(orderdes_memo.ToString(), "食客手机尾号：\\d{4} 顾客需要[\\d]份餐具", "");
                            orderdes_memo = Regex.Replace(orderdes_memo.ToString(), "[\\d]份餐具", "");
                            orderdes_memo = Regex.Replace(orderdes_memo.ToString(), "有[\\d]位儿童", "");
                            orderdes_memo = orderdes_memo.ToString().Replace("到店自提 -【打包带走】;", "");
                            orderdes_memo = orderdes_memo.ToString().Replace("无需餐具", "");
                            orderdes_memo = orderdes_memo.ToString().Replace("依据餐量提供餐具", "");
                            orderdes_memo = orderdes_memo.ToString().Replace("到店自取", "");
                        }
                        else
                        {
                            // An absent or null memo becomes an empty string, which the insert and
                            // the 50-character cut below rely on.
                            orderdes_memo = "";
                        }
                        object cygoods_addtype = "";
                        object orderdes_adddate = menuItem["adddate"];
                        string menu_name = menuItem["menu_name"].ToString();
                        object cygoods_method = menuItem["method_name"];
                        string pkgparent = menuItem["pkgparent"].ToString();
                        // Field mapping: menuItem numbe goes into cygoods_numbetrue (written to
                        // the cygoods_numbe and cygoods_numbetrue columns on insert). numbetrue
                        // goes into cygoods_unitnumbe (written to cygongxu_numbetrue, and compared
                        // with the stored numbetrue on update). unitnumbe (default 0) goes into
                        // cygoods_unit_number.
                        object cygoods_numbetrue = menuItem["numbe"];
                        object cygoods_unitnumbe = menuItem["numbetrue"];
                        string cygoods_unitname = menuItem["unit_name"].ToString();
                        string cygoods_unitname2 = menuItem.ContainsKey("unit_name2")? menuItem["unit_name2"].ToString():"";
                        object cygoods_unit_number = menuItem.ContainsKey("unitnumbe") ? menuItem["unitnumbe"] : 0;

                        string cygoods_pkgparent = "0";
                        string cygoods_pkgname = "";
                        string orderdes_ServeWay = menuItem["serveway"].ToString();

                        // A JSON null method_name is replaced by an empty string, which leads to
                        // one KDS search with an empty method.
                        if (cygoods_method == null)
                        {
                            cygoods_method = "";
                        }
                        // A pkgparent other than "" or "0" names the parent entry's orderdes_id.
                        // The parent's cygoods_id and name are copied when it is in cygoodsList,
                        // which includes entries added earlier in this request.
                        if (pkgparent != "" && pkgparent != "0")
                        {
                            int poIndex = cygoodsList.FindIndex(a => a["cygoods_idapi"].ToString() == pkgparent);
                            if (poIndex > -1)
                            {
                                cygoods_pkgparent = cygoodsList[poIndex]["cygoods_id"].ToString();
                                cygoods_pkgname = cygoodsList[poIndex]["cygoods_goodsname"].ToString();
                            }
                        }
                        string ordesIdapi = menuItem["orderdes_id"].ToString();
                        // FindLastIndex picks the most recently added row with this idapi. Split
                        // rows carry suffixes (_2, _3), so the match is the first row of a group,
                        // and the update reaches the whole group through cygoods_goodsbianhao.
                        int cygoodsIndex2 = cygoodsList.FindLastIndex(a => a["cygoods_idapi"].ToString() == ordesIdapi);
                        //更新
                        if (cygoodsIndex2 > -1)
                        {
                            // Package entries that already exist are never updated.
                            if (menuItem["ispkg"].ToString() == "1")
                            {
                                continue;
                            }
                            // Quantities are rewritten only when the stored cygoods_numbetrue
                            // differs from the entry's numbetrue, so an unchanged resend does
                            // nothing.
                            if (Convert.ToDecimal(cygoodsList[cygoodsIndex2]["cygoods_numbetrue"]) != Convert.ToDecimal(cygoods_unitnumbe))
                            {
                                string cygoods_goodsbianhao = cygoodsList[cygoodsIndex2]["cygoods_goodsbianhao"].ToString();
                                List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao);
                                for (int i = 0; i < cygoodsList2.Count; i++)
                                {
                                    string cygoods_id = cygoodsList2[i]["cygoods_id"].ToString();
                                    ts2.ExecuteNonQuery("update db_cygoods set cygoods_numbe=@cygoods_numbe,cygoods_numbetrue=@cygoods_numbetrue,cygoods_unitnumbe=@cygoods_unitnumbe where cygoods_id=@cygoods_id"
                                        , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id)
                                        , DBHelper.CreateParameter("cygoods_numbe", DbType.Decimal, cygoods_numbetrue)
                                        , DBHelper.CreateParameter("cygoods_numbetrue", DbType.Decimal, cygoods_unitnumbe)
                                        , DBHelper.CreateParameter("cygoods_unitnumbe", DbType.Decimal, cygoods_unit_number)
                                    );
                                    // cygongxu rows get the same three values. OUTPUT lets the
                                    // first still-open row's login be queued for notification,
                                    // skipping login "0". No text entry is built for quantity
                                    // changes.
                                    DataTable dataTable = ts2.ExecuteReader("update db_cygongxu set cygongxu_numbe=@cygoods_numbe,cygongxu_numbetrue=@cygoods_numbetrue,cygongxu_unitnumbe=@cygongxu_unitnumbe output inserted.cygongxu_id,inserted.cygongxu_person,inserted.cygongxu_login,inserted.cygongxu_gongxu,inserted.cygongxu_step,inserted.cygongxu_statu where cygongxu_cygoods=@cygongxu_cygoods"
                                        , DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoods_id)
                                        , DBHelper.CreateParameter("cygoods_numbe", DbType.Decimal, cygoods_numbetrue)
                                        , DBHelper.CreateParameter("cygoods_numbetrue", DbType.Decimal, cygoods_unitnumbe)
                                        , DBHelper.CreateParameter("cygongxu_unitnumbe", DbType.Decimal, cygoods_unit_number)
                                    );
                                    foreach (DataRow row in dataTable.Rows)
                                    {
                                        if (row["cygongxu_statu"].ToString() == "0")
                                        {
                                            string cygongxu_login = row["cygongxu_login"].ToString();
                                            if (cygongxu_login != "0" && LoginList.FindIndex(a => a == cygongxu_login.ToString()) == -1)
                                            {
                                                LoginList.Add(cygongxu_login.ToString());
                                            }
                                            break;
                                        }
                                    }
                                }
                            }
                        }
                        else
                        {
                            // Entries with serveway "1" are held: servewaydate stays DBNull until
                            // a 起菜单 event releases them. Otherwise the entry's adddate serves as
                            // servewaydate.
                            object cygoods_servewaydate = DBNull.Value;
                            if (orderdes_ServeWay != "1")
                            {
                                cygoods_servewaydate = orderdes_adddate;
                            }
                            // Package entries (ispkg "1") are not inserted. A placeholder with
                            // cygoods_id 0 stays in cygoodsList, so later entries can find it by
                            // idapi and the sequencing pass includes it.
                            if (menuItem["ispkg"].ToString() == "1")
                            {
                                cygoodsList.Add(new Dictionary<string, object>() { { "cygoods_id", 0 }, { "cygoods_idapi", ordesIdapi }, { "cygoods_type", 1 }, { "cygoods_goodsname", menu_name }, { "cygoods_shunxu", cygoods_shunxu }, { "cygoods_serveway", orderdes_ServeWay }, { "cygoods_servewaydate", cygoods_servewaydate }, { "goods_timestr", goods_timestr }, { "goods_pointstr", goods_pointstr }, { "cygoods_numbetrue", cygoods_numbetrue }, { "cygoods_goodsbianhao", "" }, { "cygoods_cyorder", 0 }, { "cygoods_area", "" }, { "cygoods_saletype", "" }, { "cygoods_kds", 0 } });
                            }
                            else
                            {
                                object cygongxu_numbetrue2 = "0";
                                object cygongxu_login = "0";
                                object cygongxu_gongxu2 = "0";
                                // Candidate logins are loginList2 narrowed to empty or matching
                                // login_saletype and, when the order has an area, to empty or
                                // matching login_areas. personList2 is narrowed by person_saletype
                                // and reassigned. The narrowing persists for later entries, which
                                // all share the order's saletype.
                                var loginList4 = loginList2.FindAll(a => a["login_saletype"].ToString() == "" || a["login_saletype"].ToString().Contains("," + cyorder_saletype + ","));
                                if (cyorder_area != "0")
                                {
                                    loginList4 = loginList4.FindAll(a => a["login_areas"].ToString() == "" || a["login_areas"].ToString().Contains("," + cyorder_area + ","));
                                }
                                personList2 = personList2.FindAll(a => a["person_saletype"].ToString() == "" || a["person_saletype"].ToString().Contains("," + cyorder_saletype + ","));

                                List<ReturnModel> kdsReturnList = new List<ReturnModel>();
                                // method_name may hold alternatives separated by '|'. Each trimmed
                                // part is tried in order, and the first that yields KDS results is
                                // used. Example: "A|B" tries "A", and tries "B" only if "A"
                                // returns nothing.
                                if (cygoods_method.ToString().Length > 0)
                                {
                                    string[] cgg_blk_strArray = (cygoods_method.ToString()).Split("|".ToCharArray());
                                    for (int i = 0; i < (cgg_blk_strArray.Length); i++)
                                    {
                                        kdsReturnList = KdsFBLL.PersonFindByKds3(kdsList, kdsgoods1List, kdsgoods2List, kdsgoods3List, goods_id2, goodscate_id2, cgg_blk_strArray[i].Trim(), loginList4, personList2, kdspersonList, 0, cyorder_saletype);
                                        if (kdsReturnList.Count > 0)
                                        {
                                            break;
                                        }
                                    }
                                }
                                else
                                {
                                    kdsReturnList = KdsFBLL.PersonFindByKds3(kdsList, kdsgoods1List, kdsgoods2List, kdsgoods3List, goods_id2, goodscate_id2, cygoods_method.ToString(), loginList4, personList2, kdspersonList, 0, cyorder_saletype);
                                }
                                // An entry for which no KDS result is found is skipped entirely:
                                // no cygoods row, no notification.
                                if (kdsReturnList.Count == 0)
                                {
                                    continue;
                                }
                                // One goodsbianhao from Utils.CreateID is shared by all rows
                                // created for this entry, which links the group for later 转菜单,
                                // 起菜单, 催菜单 and 退单 events. Each ReturnModel produces its own
                                // cygoods row.
                                string cygoods_barcode = Utils.CreateID;
                                int index = 0;
                                foreach (ReturnModel pInfo in kdsReturnList)
                                {
                                    // num counts every result, including ones whose insert later
                                    // returns null. The three cygongxu values are reset so a
                                    // previous result's person cannot carry over.
                                    index++;
                                    num++;
                                    cygongxu_numbetrue2 = "0";
                                    cygongxu_login = "0";
                                    cygongxu_gongxu2 = "0";
                                    Dictionary<string, object> cygoodsInfo = new Dictionary<string, object>();
                                    cygoodsInfo["cygoods_company"] = company;
                                    cygoodsInfo["cygoods_store"] = store;
                                    // The first row keeps the orderdes_id; later ones get a
                                    // suffix. Example: orderdes_id A9 with three results gives A9,
                                    // A9_2 and A9_3.
                                    cygoodsInfo["cygoods_idapi"] = index == 1 ? ordesIdapi : ordesIdapi + "_" + index;
                                    cygoodsInfo["cygoods_api"] = "self";
                                    cygoodsInfo["cygoods_cyorder"] = cyorder_id;
                                    cygoodsInfo["cygoods_adddate"] = Convert.ToDateTime(orderdes_adddate).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    cygoodsInfo["cygoods_type"] = 1;
                                    cygoodsInfo["cygoods_goodsapi"] = goods_idapi;
                                    cygoodsInfo["cygoods_goods"] = goods_id2;
                                    cygoodsInfo["cygoods_goodscate2"] = goodscate_id2;
                                    cygoodsInfo["cygoods_goodsname"] = menu_name;
                                    cygoodsInfo["cygoods_goodstype"] = menu_type;
                                    cygoodsInfo["cygoods_numbe"] = cygoods_numbetrue;
                                    cygoodsInfo["cygoods_numbetrue"] = cygoods_numbetrue;
                                    cygoodsInfo["cygoods_unitnumbe"] = cygoods_unit_number;
                                    cygoodsInfo["cygoods_backorder"] = 0;
                                    cygoodsInfo["cygoods_memo"] = orderdes_memo;
                                    cygoodsInfo["cygoods_method"] = cygoods_method;
                                    cygoodsInfo["cygoods_unitname"] = cygoods_unitname;
                                    cygoodsInfo["cygoods_unitname2"] = cygoods_unitname2;
                                    cygoodsInfo["cygoods_sizename"] = menuItem.ContainsKey("sizename") ? menuItem["sizename"] : "";
                                    cygoodsInfo["cygoods_addtype"] = cygoods_addtype;
                                    cygoodsInfo["cygoods_addbianhao"] = menuItem.ContainsKey("bianhao") ? menuItem["bianhao"] : "";
                                    cygoodsInfo["cygoods_pkgflg"] = menuItem["ispkg"];
                                    cygoodsInfo["cygoods_pkgparent"] = cygoods_pkgparent;
                                    cygoodsInfo["cygoods_pkgname"] = cygoods_pkgname;
                                    cygoodsInfo["cygoods_order"] = menuItem.ContainsKey("orderdes_sort") ? menuItem["orderdes_sort"] : 0;
                                    cygoodsInfo["cygoods_haston_numbe"] = 0;
                                    cygoodsInfo["cygoods_serveway"] = orderdes_ServeWay;
                                    cygoodsInfo["cygoods_servewaydate"] = DBNull.Value;
                                    // For a row that is not held, servewaydate equals the add
                                    // time, and cygoods_fdate is the add time plus goods_time
                                    // minutes when goods_time is positive. Example: 12:00:00.000
                                    // with goods_time 8 gives 12:08:00.000. Held rows get no fdate
                                    // here.
                                    if (cygoodsInfo["cygoods_serveway"].ToString() != "1")
                                    {
                                        cygoodsInfo["cygoods_servewaydate"] = cygoodsInfo["cygoods_adddate"];
                                        if (goods_time > 0)
                                        {
                                            cygoodsInfo["cygoods_fdate"] = Convert.ToDateTime(cygoodsInfo["cygoods_adddate"]).AddMinutes(goods_time).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                        }
                                    }
                                    cygoodsInfo["cygoods_areaparent"] = cyorder_areaparent;
                                    cygoodsInfo["cygoods_areaname"] = cyorder_areaname;
                                    cygoodsInfo["cygoods_areaname2"] = cyorder_areaname;
                                    cygoodsInfo["cygoods_renshu"] = cyorder_renshu;
                                    cygoodsInfo["cygoods_saletype"] = cyorder_saletype;
                                    cygoodsInfo["cygoods_area"] = cyorder_area;
                                    cygoodsInfo["cygoods_statu"] = 0;
                                    cygoodsInfo["cygoods_barcode"] = menuItem.ContainsKey("barcode") ? menuItem["barcode"] : "";
                                    cygoodsInfo["cygoods_shiduan"] = cyorder_shiduan;
                                    cygoodsInfo["cygoods_member"] = cyorder_member;
                                    cygoodsInfo["cygoods_shunxu"] = cygoods_shunxu;
                                    cygoodsInfo["cygoods_areacatetime"] = cyorder_areacatetime;
                                    cygoodsInfo["cygoods_time"] = goods_time;
                                    cygoodsInfo["cygoods_shunxutrue"] = 0;
                                    cygoodsInfo["cygoods_goodsbianhao"] = cygoods_barcode;
                                    // Only the first row of a group has goodsflg 1, which is what
                                    // the 转菜单 branch filters on.
                                    cygoodsInfo["cygoods_goodsflg"] = index == 1 ? 1 : 0;
                                    cygoodsInfo["cygoods_price"] = goods_price;
                                    cygoodsInfo["cygoods_pingjia"] = 0;
                                    cygoodsInfo["cygoods_pingjiamemo"] = "";
                                    // cygoods_bianhao is a fresh Utils.CreateID value followed by
                                    // store_id passed through Utils.fillZero with width 6. It is
                                    // stored again on the cygongxu record as
                                    // cygongxu_cygoodsbianhao.
                                    string cygoods_bianhao = Utils.CreateID + Utils.fillZero(storeInfo["store_id"].ToString(), 6);
                                    cygoodsInfo["cygoods_bianhao"] = cygoods_bianhao;
                                    cygoodsInfo["cygoods_isupload"] = 0;
                                    // Text fields are cut before insert: unit names and size name
                                    // to 5 characters, method and memo to 50. Example: a
                                    // 7-character unit name keeps its first 5.
                                    if (cygoodsInfo["cygoods_unitname"].ToString().Length > 5)
                                    {
                                        cygoodsInfo["cygoods_unitname"] = cygoodsInfo["cygoods_unitname"].ToString().Substring(0, 5);
                                    }
                                    if (cygoodsInfo["cygoods_unitname2"].ToString().Length > 5)
                                    {
                                        cygoodsInfo["cygoods_unitname2"] = cygoodsInfo["cygoods_unitname2"].ToString().Substring(0, 5);
                                    }
                                    if (cygoodsInfo["cygoods_sizename"].ToString().Length > 5)
                                    {
                                        cygoodsInfo["cygoods_sizename"] = cygoodsInfo["cygoods_sizename"].ToString().Substring(0, 5);
                                    }

                                    if (cygoodsInfo["cygoods_method"].ToString().Length > 50)
                                    {
                                        cygoodsInfo["cygoods_method"] = cygoodsInfo["cygoods_method"].ToString().Substring(0, 50);
                                    }
                                    if (cygoodsInfo["cygoods_memo"].ToString().Length > 50)
                                    {
                                        cygoodsInfo["cygoods_memo"] = cygoodsInfo["cygoods_memo"].ToString().Substring(0, 50);
                                    }
                                    // cygoods_kds comes from pInfo.attr. cygoods_gongxu is 0 when
                                    // the result has code 999 or empty data, and kdsperson_gongxu
                                    // otherwise. The || short-circuits, so data is never cast for
                                    // code 999.
                                    cygoodsInfo["cygoods_kds"] = pInfo.attr;
                                    cygoodsInfo["cygoods_gongxu"] = pInfo.code == 999 || ((Dictionary<string, object>)pInfo.data).Count<=0?0: ((Dictionary<string, object>)pInfo.data)["kdsperson_gongxu"];
                                    // When ts2.Insert returns null, the result is skipped: no
                                    // cygongxu record and no login or TV entry.
                                    string cygoods_id = ts2.Insert(cygoodsInfo, "db_cygoods", "cygoods_id");
                                    if (cygoods_id == null)
                                    {
                                        continue;
                                    }
                                    cygoodsInfo["cygoods_id"] = cygoods_id;
                                    // The new row goes into cygoodsList with extra goods_timestr
                                    // and goods_pointstr keys. Rows loaded from the database lack
                                    // these keys, so the sequencing pass rebuilds cygongxu timing
                                    // only for rows inserted in this request.
                                    cygoodsList.Add(new Dictionary<string, object>() { { "cygoods_id", cygoods_id }, { "cygoods_idapi", index == 1 ? ordesIdapi : ordesIdapi + "_" + index }, { "cygoods_type", 1 }, { "cygoods_goodsname", cygoodsInfo["cygoods_goodsname"] }, { "cygoods_shunxu", cygoodsInfo["cygoods_shunxu"] }, { "cygoods_serveway", cygoodsInfo["cygoods_serveway"] }, { "cygoods_servewaydate", cygoodsInfo["cygoods_servewaydate"] }, { "goods_timestr", goods_timestr }, { "goods_pointstr", goods_pointstr }, { "cygoods_numbetrue", cygoodsInfo["cygoods_numbetrue"] }, { "cygoods_goodsbianhao", cygoodsInfo["cygoods_goodsbianhao"] }, { "cygoods_area", cygoodsInfo["cygoods_area"] }, { "cygoods_saletype", cygoodsInfo["cygoods_saletype"] }, { "cygoods_kds", cygoodsInfo["cygoods_kds"] }, { "cygoods_cyorder", cyorder_id } });
                                	bool isfinish = false;
                                    List<Dictionary<string, object>> isokpersonList = pInfo.list;
									// Code 999 marks the KDS result as finished without staff: the
									// row is set to cygoods_statu 1 with cygoods_fdatetrue
									// getdate(), and no cygongxu record is made. Any other code
									// goes through person selection.
									if (pInfo.code != 999)
									{
                                        // PersonFindByPerson narrows the KDS candidates using the
                                        // person-goods links for this goods, category and method.
                                        isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, persongoods1List, persongoods2List, persongoods3List, goods_id2, goodscate_id2, cygoods_method.ToString());
                                        // When no person fits and kdsperson_isfinish is "1",
                                        // PersonFindByKds2 is asked for further steps with i2 = 0,
                                        // 1, 2 and so on. The loop stops at the first step with
                                        // fitting persons or with kdsperson_isfinish "0" (whose
                                        // data then replaces pInfo.data), at a code 999 result
                                        // (its unfiltered list is kept), or after 20 attempts.
                                        if (isokpersonList.Count == 0 && ((Dictionary<string, object>)pInfo.data)["kdsperson_isfinish"].ToString() == "1")
                                        {
                                            int i2 = 0;
                                            int j = 0;
                                            while (true)
                                            {
                                                j++;
                                                ReturnModel pInfo2 = KdsFBLL.PersonFindByKds2(pInfo.attr, loginList4, personList2, kdspersonList, 0, i2, cyorder_saletype);
                                                isokpersonList = pInfo2.list;
                                                if (pInfo2.code != 999)
                                                {
                                                    isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, persongoods1List, persongoods2List, persongoods3List, goods_id2, goodscate_id2, cygoods_method.ToString());
                                                    if (isokpersonList.Count > 0 || ((Dictionary<string, object>)pInfo2.data)["kdsperson_isfinish"].ToString() == "0")
                                                    {
                                                        pInfo.data = pInfo2.data;
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                                if (j >= 20)
                                                {
                                                    break;
                                                }
                                                i2++;
                                            }
                                        }
                                        // Picks the least-loaded candidate: the cygongxuList rows
                                        // of each person are counted, and the lowest count wins,
                                        // with ties going to the earlier candidate. Example:
                                        // counts 3, 1, 1 pick index 1.
                                        if (isokpersonList.Count > 0)
                                        {
                                            int j = 0;
                                            int minCount = -1;
                                            for (int i = 0; i < isokpersonList.Count; i++)
                                            {
                                                int j2 = cygongxuList.FindAll(a => a["cygongxu_person"].ToString() == isokpersonList[i]["person_id"].ToString()).Count;
                                                if (j2 < minCount || minCount == -1)
                                                {
                                                    minCount = j2;
                                                    j = i;
                                                }
                                            }
                                            cygongxu_numbetrue2 = isokpersonList[j]["person_id"];
                                            cygongxu_login = isokpersonList[j]["person_login"];
                                            cygongxu_gongxu2 = ((Dictionary<string, object>)pInfo.data)["kdsperson_gongxu"];
                                        }
                                        else if (((Dictionary<string, object>)pInfo.data).Count > 0)
                                        {
                                            cygongxu_gongxu2 = ((Dictionary<string, object>)pInfo.data)["kdsperson_gongxu"];
                                        }
                                        if (!isfinish)
                                        {
                                            Dictionary<string, object> cygongxuInfo = new Dictionary<string, object>();
                                            cygongxuInfo["cygongxu_company"] = company;
                                            cygongxuInfo["cygongxu_store"] = store;
                                            cygongxuInfo["cygongxu_cyorder"] = cyorder_id;
                                            cygongxuInfo["cygongxu_cygoods"] = cygoods_id;
                                            cygongxuInfo["cygongxu_cygoodsbianhao"] = cygoods_bianhao;
                                            cygongxuInfo["cygongxu_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                            cygongxuInfo["cygongxu_numbe"] = cygoods_numbetrue;
                                            cygongxuInfo["cygongxu_numbetrue"] = cygoods_unitnumbe;
                                            cygongxuInfo["cygongxu_unitnumbe"] = cygoods_unit_number;
                                            // cygongxu_step takes the data's index value.
                                            // cygongxu_statu is 2 when no person was chosen
                                            // (person "0") and 0 otherwise.
                                            cygongxuInfo["cygongxu_step"] = ((Dictionary<string, object>)pInfo.data)["index"];
                                            cygongxuInfo["cygongxu_person"] = cygongxu_numbetrue2;
                                            cygongxuInfo["cygongxu_login"] = cygongxu_login;
                                            cygongxuInfo["cygongxu_gongxu"] = cygongxu_gongxu2;
                                            cygongxuInfo["cygongxu_statu"] = cygongxu_numbetrue2.ToString() == "0" ? 2 : 0;

                                            // A stub holding only cygongxu_person is added, so
                                            // later entries in this request count this assignment
                                            // when picking the least-loaded person.
                                            cygongxuList.Add(new Dictionary<string, object>() { { "cygongxu_person", cygongxu_numbetrue2 } });
                                            // The full row waits in cygongxuListAdd because the
                                            // sequencing pass still replaces it before the batch
                                            // insert.
                                            cygongxuListAdd.Add(cygongxuInfo);

                                            // The cygongxu values are copied onto cygoodsInfo,
                                            // which after commit becomes this row's print input.
                                            cygoodsInfo["cygongxu_numbetrue"] = cygongxuInfo["cygongxu_numbetrue"];
                                            cygoodsInfo["cygongxu_unitnumbe"] = cygongxuInfo["cygongxu_unitnumbe"];
                                            cygoodsInfo["cygongxu_person"] = cygongxuInfo["cygongxu_person"];
                                            cygoodsInfo["cygongxu_login"] = cygongxuInfo["cygongxu_login"];
                                            cygoodsInfo["cygongxu_gongxu"] = cygongxuInfo["cygongxu_gongxu"];
                                            cygoodsInfo["cygongxu_gongxu2"] = 0;
                                            cygoods3List.Add(cygoodsInfo);
                                        }
                                    }
                                    else
                                    {
                                        isfinish = true;
                                    }
                                    if (isfinish)
                                    {
                                        ts2.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id));
                                    }
                                    // Assigned persons' logins are queued. New rows get no
                                    // textList entry, only loginlist and tvloginlist membership.
                                    if (cygongxu_login.ToString() != "0" && LoginList.FindIndex(a => a == cygongxu_login.ToString()) == -1)
                                    {
                                        LoginList.Add(cygongxu_login.ToString());
                                    }
                                    foreach (Dictionary<string, object> loginInfo in loginList)
                                    {
                                        // TV logins are matched against the new row's own
                                        // saletype, area and kds, once per inserted row.
                                        if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsInfo["cygoods_saletype"] + ","))
                                             && (loginInfo["login_areas"].ToString() == "" || cygoodsInfo["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsInfo["cygoods_area"] + ","))
                                             && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsInfo["cygoods_kds"] + ","))
                                     )
                                        {
                                            if (TVLoginList.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                            {
                                                TVLoginList.Add(loginInfo["login_id"].ToString());
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
                #endregion
                if (menuList.Count > 0 && ordertype == "点单")
                {
                    // Sorts loaded and new rows by servewaydate, with DBNull treated as the
                    // current time, then cygoods_shunxu, then cygoods_id. Held rows therefore sort
                    // after rows whose servewaydate is already past.
                    cygoodsList = cygoodsList.OrderBy(a => a["cygoods_servewaydate"]==DBNull.Value?DateTime.Now: Convert.ToDateTime(a["cygoods_servewaydate"])).ThenBy(a => Convert.ToInt16(a["cygoods_shunxu"])).ThenBy(a => Convert.ToInt32(a["cygoods_id"])).ToList();
                    int cygoods_shunxutrue2 = 0;
                    int cygoods_shunxutrue3 = 0;
                    int cygoods_shunxutrue4 = 0;
                    int cygoods_areacatetime = 0;
                    List<IDbDataParameter> IDbDataParameters = new List<IDbDataParameter>();
                    foreach (Dictionary<string, object> cygoodsInfo in cygoodsList)
                    {
                        cygoods_shunxutrue4 = cygoods_shunxutrue4 + 1;
                        int cygoods_shunxutrue5 = 0;
                        // Rows with cygoods_shunxu > 0 get consecutive cygoods_shunxutrue
                        // positions 1, 2, 3... in sorted order. cygoods_areacatetime tracks
                        // position times cyorder_areacatetime and ends at the last position's
                        // value. Example: three such rows with cyorder_areacatetime 4 end at 12.
                        // Rows with shunxu -1 get shunxutrue 1 and cygoods_areacatetime 10. Rows
                        // with shunxu 0 keep shunxutrue 0 and are not written.
                        if (Convert.ToInt16(cygoodsInfo["cygoods_shunxu"]) > 0)
                        {
                            cygoods_shunxutrue2 = cygoods_shunxutrue2 + 1;
                            cygoods_shunxutrue5 = cygoods_shunxutrue2;
                            cygoods_areacatetime = cygoods_shunxutrue5 * cyorder_areacatetime;
                            ts2.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue where cygoods_id=@cygoods_id"
                                    , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsInfo["cygoods_id"])
                                    , DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, cygoods_shunxutrue5)
                                );
                        }
                        else if (Convert.ToInt16(cygoodsInfo["cygoods_shunxu"]) == -1)
                        {
                            cygoods_shunxutrue3 = cygoods_shunxutrue3 + 1;
                            cygoods_shunxutrue5 = 1;
                            ts2.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue,cygoods_areacatetime=10 where cygoods_id=@cygoods_id"
                                , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsInfo["cygoods_id"])
                                , DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, cygoods_shunxutrue5)
                            );
                        }
                        // For rows inserted in this request, the pending cygongxu row is found by
                        // cygoods id and rebuilt by KdsBLL.CreateCygongxuInfo.
                        if (cygoodsInfo.ContainsKey("goods_timestr"))
                        {
                            int indexadd = cygongxuListAdd.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsInfo["cygoods_id"].ToString());
                            if (indexadd > -1)
                            {
                                int cygongxu_type2 = 0;
                                // A gongxu missing from gongxuList is treated as type 0.
                                int gongxuIndex = gongxuList.FindIndex(a => a["gongxu_id"].ToString() == cygongxuListAdd[indexadd]["cygongxu_gongxu"].ToString());
                                if (gongxuIndex > -1)
                                {
                                    cygongxu_type2 = Convert.ToInt16(gongxuList[gongxuIndex]["gongxu_type1"]);
                                }
                                // The step value passed in is the sequence position for
                                // gongxu_type1 1. Otherwise it is 0 when the position is 0 and 1
                                // for any other position. Example: a shunxu -1 row gets position
                                // 1, so it passes 1 either way.
                                cygongxuListAdd[indexadd] = KdsBLL.CreateCygongxuInfo(cygongxuListAdd[indexadd], cygoodsInfo["cygoods_serveway"].ToString(), cygoodsInfo["goods_timestr"].ToString(), cygoodsInfo["goods_pointstr"].ToString(), cygongxu_type2 == 1 ? cygoods_shunxutrue5 : (cygoods_shunxutrue5 == 0 ? 0 : 1));
                            }
                        }
                    }
                    // cyorder_time falls back in two steps: the sequencing result, then the area's
                    // areacate_cyordertime, then the store's store_cyordertime. Example: with no
                    // positive-shunxu rows and cyorder_time 0, store_cyordertime is used.
                    if (cygoods_areacatetime == 0)
                    {
                        cygoods_areacatetime = cyorder_time;
                    }
                    if (cygoods_areacatetime == 0)
                    {
                        cygoods_areacatetime = Convert.ToInt16(storeInfo["store_cyordertime"]);
                    }
                    // The parameter list grows with the SET fragment, so the optional servewaydate
                    // parameter is passed only when its column is in the statement.
                    IDbDataParameters.Add(DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorder_id));
                    IDbDataParameters.Add(DBHelper.CreateParameter("cyorder_time", DbType.Int16, cygoods_areacatetime));
                    string updatecyorder = "";
                    // The order's servewaydate is set once, from menuList[0].adddate, when it is
                    // still DBNull and at least one inserted row (id > 0) is not held and has
                    // shunxu above -1.
                    if (cyorder_servewaydate == DBNull.Value && cygoodsList.FindIndex(a => Convert.ToInt32(a["cygoods_id"]) > 0 && Convert.ToInt16(a["cygoods_shunxu"]) > -1 && a["cygoods_serveway"].ToString() != "1") > -1)
                    {
                        cyorder_servewaydate = menuList[0]["adddate"];
                        updatecyorder += ",cyorder_servewaydate=@cyorder_servewaydate";
                        IDbDataParameters.Add(DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, menuList[0]["adddate"])); ;
                    }
                    // Runs on every 点单 event with entries, so cyorder_time is recalculated each
                    // time.
                    ts2.ExecuteNonQuery("update db_cyorder set cyorder_time=@cyorder_time" + updatecyorder + " where cyorder_id=@cyorder_id", IDbDataParameters.ToArray());
                    if (cygongxuListAdd.Count > 0)
                    {
                        // The batch insert comes last because CreateCygongxuInfo replaced entries
                        // of cygongxuListAdd. Inserting earlier would store the rows before that
                        // adjustment.
                        ts2.Inserts(cygongxuListAdd, "db_cygongxu");  
                    }                 
                }
                // One commit for every branch's changes.
                ts2.TSCommit();
                #region 检查时间
                // Elapsed time since the start of the cygoods stage. The timing string, with
                // ordertype and store name, is logged only when this exceeds 2000 ms.
                double times2 = (DateTime.Now - time1start).TotalMilliseconds;
                times += DateTime.Now.ToString("mm:ss.fff") + "完成" + times2.ToString("F0") + " | " + ordertype + " | ordertc:" + storeInfo["store_name"].ToString();
                if (times2 > 2000)
                {
                    Log.WriteSysLog(times);
                }
                #endregion
            }
            catch (Exception exc)
            {
                // Logs the timing so far and the exception, then rolls back all ts2 work. The
                // order row from the first transaction and the store_kdsdate update remain.
                Log.WriteSysLog(times);
                Log.WriteSysLog("42005\t" + exc.ToString() + "|" + storeInfo["store_name"].ToString() + " | " + ordertype);
                ts2.TSRollback();
                returnInfo["code"] = "42005";
                returnInfo["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(returnInfo);
            }
            #endregion
            #region 打印
            // Print jobs are built after commit. An exception here returns 42005 while the
            // database changes stay committed.
            try
            {
                foreach (Dictionary<string, object> cygongxu in cygoods3List)
                {
                    // Each new row with a cygongxu record becomes a printtype "1" job, but only if
                    // PrintSearch returns entries.
                    List<Dictionary<string, object>> printList = KdsBLL.PrintSearch(datas_index, company, store, cygongxu, 1);
                    if (printList.Count > 0)
                    {
                        // The job code is cygoods_id passed through Utils.fillZero with width 8.
                        // The gongxu and person names are added when found in the lookup lists;
                        // the *_name2 fields stay empty.
                        cygongxu["code"] = Utils.fillZero(cygongxu["cygoods_id"].ToString(), 8);
                        cygongxu["url"] = "";
                        cygongxu["printtype"] = "1";
                        cygongxu["printlist"] = printList;
                        int printindex = gongxuList.FindIndex(info => info["gongxu_id"].ToString() == cygongxu["cygongxu_gongxu"].ToString());
                        if (printindex > -1)
                        {
                            cygongxu["gongxu_name"] = gongxuList[printindex]["gongxu_name"];
                        }
                        cygongxu["gongxu_name2"] = "";
                        int printindex2 = personList2.FindIndex(info => info["person_id"].ToString() == cygongxu["cygongxu_person"].ToString());
                        if (printindex2 > -1)
                        {
                            cygongxu["person_name"] = personList2[printindex2]["person_name"];
                        }
                        cygongxu["person_name2"] = "";
                        printGongxuList.Add(cygongxu);
                    }
                }
                // 起菜单 adds one printtype "2" job covering every row in cygoods2List, labeled with
                // num3, the area name of the last released row.
                if (ordertype == "起菜单")
                {
                    List<Dictionary<string, object>> printList = KdsBLL.PrintSearch2(datas_index, company, store, cygoods2List);
                    if (printList.Count > 0)
                    {
                        Dictionary<string, object> printInfo = new Dictionary<string, object>();
                        printInfo["code"] = "";
                        printInfo["url"] = "";
                        printInfo["printtype"] = "2";
                        printInfo["cygoods_areaname"] = num3;
                        printInfo["printlist"] = printList;
                        printGongxuList.Add(printInfo);
                    }
                }
                // Success payload: the notification texts, both login lists and the print jobs,
                // with num appended to the message.
                returnInfo["num2"] = num2;
                returnInfo["textlist"] = textList;
                returnInfo["loginlist"] = LoginList;
                returnInfo["tvloginlist"] = TVLoginList;
                returnInfo["gongxulist"] = printGongxuList;
                returnInfo["message"] = "同步成功" + num;
                return JsonConvert.SerializeObject(returnInfo);
            }
            catch (Exception exc)
            {
                Log.WriteSysLog("42005\t" + exc.ToString() + "|" + store);
                returnInfo["code"] = "42005";
                returnInfo["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(returnInfo);
            }
            #endregion
        }
    }
}
