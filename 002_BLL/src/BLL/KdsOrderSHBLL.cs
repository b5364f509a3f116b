/*
 * Synchronises one client request into the order tables. It parses a JSON payload, checks the
 * store row, finds or creates the db_cyorder row for the client order id, then applies the
 * request's entries to db_cygoods item rows and db_cygongxu step rows. A first TSHelper covers
 * only the order lookup or insert and is committed before any item work starts. A second TSHelper
 * wraps every item and step change and is rolled back as a whole on any exception. Along the way
 * it gathers terminal logins, display logins, notification texts and print rows, and returns them
 * in one JSON object whose code is "0" on success.
 */
using Newtonsoft.Json;
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;

namespace BLL
{
    /// <summary>
    /// Has no fields, so every call of KdsOrderSH depends only on its request string and the
    /// database rows it reads.
    /// </summary>
    public class KdsOrderSHBLL
    {
        /// <summary>
        /// Works in stages, each with its own catch that logs and returns a serialized error
        /// envelope: parsing (42002), store checks (logged and ignored), order find-or-create
        /// (42005), item and step changes (42005) and print formatting (42005). The order row
        /// committed by the first transaction stays in place when a later stage fails.
        /// </summary>
        public static string KdsOrderSH(string requestStr)
        {
            // Rows of db_cyorder matching the client order id, newest first. It stays empty when
            // this call creates the order, and in that case the seat-change branch finds nothing
            // to update.
            List<Dictionary<string, object>> cyorderList = null;
            // Response envelope that starts as code "0". Each failure path overwrites code and
            // message before serializing, and the success path adds the notification and print
            // lists.
            Dictionary<string, object> resultList = new Dictionary<string, object>();
            resultList.Add("code", "0");
            resultList.Add("message", "SUCCESS");

            // Index into DBHelper.DBNList and the first argument of every DAL call, so all reads
            // and writes of the request go to the database it selects. It stays 0 when the key is
            // absent.
            int datas_index = 0;
            string company = "";
            string store = "";
            string ordertype = "";
            // Request arrays. ssList supplies the order header from its first entry, list carries
            // item entries, list2 carries rush entries and list5 carries items being moved from
            // another order. list3 only feeds the logged count, and list4 only feeds the emptiness
            // test before existing items are loaded.
            List<Dictionary<string, object>> ssList = null;
            List<Dictionary<string, object>> list = null;
            List<Dictionary<string, object>> list2 = null;
            List<Dictionary<string, object>> list3 = null;
            List<Dictionary<string, object>> list4 = null;
            List<Dictionary<string, object>> list5 = null;


            try
            {
                // Json.NET turns nested arrays into JToken values inside a Dictionary<string,
                // object>. Each array below is therefore turned back into JSON text with ToString
                // and parsed a second time into a list of dictionaries.
                Dictionary<string, object> requestData = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestStr);

                if (requestData.ContainsKey("datas_index"))
                {
                    // Convert.ToInt16 throws for non-numeric text or values outside -32768..32767.
                    // The exception lands in the catch below and yields code 42002, the same as
                    // malformed JSON.
                    datas_index = Convert.ToInt16(requestData["datas_index"]);
                }
                if (requestData.ContainsKey("company"))
                {
                    company = requestData["company"].ToString();
                }
                if (requestData.ContainsKey("store"))
                {
                    store = requestData["store"].ToString();
                }
                if (requestData.ContainsKey("ordertype"))
                {
                    ordertype = requestData["ordertype"].ToString();
                }
                if (requestData.ContainsKey("ssList"))
                {
                    ssList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestData["ssList"].ToString());
                }
                if (requestData.ContainsKey("list"))
                {
                    list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestData["list"].ToString());
                }
                if (requestData.ContainsKey("list2"))
                {
                    list2 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestData["list2"].ToString());
                }
                if (requestData.ContainsKey("list3"))
                {
                    list3 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestData["list3"].ToString());
                }
                if (requestData.ContainsKey("list4"))
                {
                    list4 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestData["list4"].ToString());
                }
                if (requestData.ContainsKey("list5"))
                {
                    list5 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestData["list5"].ToString());
                }
            }
            catch (Exception ex)
            {
                // The store id is appended so parse failures can be traced to a store. It is still
                // empty if parsing failed before its key was read.
                Log.WriteSysLog(ex.ToString() + "|" + store);
                resultList["code"] = "42002";
                resultList["message"] = "网关接口参数验证失败,不是有效的JSON数据格式";
                return JsonConvert.SerializeObject(resultList);
            }

            // Reads one db_store row by store_id on the selected database. The listed columns
            // serve the status checks, the timestamp comparison, the default order time, the store
            // id in item codes and the name in log lines.
            Dictionary<string, object> store_info = DALHelp.SelectKey(datas_index, "store_id", store, "db_store", "store_id,store_kdsdate,store_cyordertime,store_name,store_mokuai,store_isok,store_enddate");
            // Exceptions in this block are only logged, so a failing check or timestamp update
            // lets the request go on. The three status checks stop the request only through their
            // explicit returns.
            try
            {
                // A store_isok of 0 ends the call with code 40004.
                if (Convert.ToInt16(store_info["store_isok"]) == 0)
                {
                    resultList["code"] = "40004";
                    resultList["message"] = "门店已关闭";
                    return JsonConvert.SerializeObject(resultList);
                }
                // An end date earlier than the current server time returns 40007. The comparison
                // uses DateTime.Now, so it follows the server's local clock.
                if (Convert.ToDateTime(store_info["store_enddate"]) < DateTime.Now)
                {
                    resultList["code"] = "40007";
                    resultList["message"] = "门店已到期";
                    return JsonConvert.SerializeObject(resultList);
                }
                // store_mokuai is treated as a bit set in which the value 16 must be present. For
                // example, 18 (16+2) passes, while 15 or 32 returns 42006.
                if ((Convert.ToInt64(store_info["store_mokuai"]) & 16) != 16)
                {
                    resultList["code"] = "42006";
                    resultList["message"] = "没有开通KDS模块";
                    return JsonConvert.SerializeObject(resultList);
                }

                // Both timestamps are compared as text to the whole second, so 12:00:05.100 and
                // 12:00:05.900 count as equal. A request whose datetime matches the last stored
                // one waits two seconds before continuing, and a DBNull store_kdsdate skips the
                // comparison.
                if (store_info["store_kdsdate"] != DBNull.Value && Convert.ToDateTime(store_info["store_kdsdate"]).ToString("yyyy-MM-dd HH:mm:ss") == Convert.ToDateTime(ssList[0]["datetime"]).ToString("yyyy-MM-dd HH:mm:ss"))
                {
                    System.Threading.Thread.Sleep(2000);
                }

                // Stores this request's datetime as the store's latest timestamp, for the
                // comparison above on the next call. It goes through DBHelper.DBNList directly
                // rather than through either TSHelper created below.
                DBHelper.DBNList[datas_index].ExecuteNonQuery(
                    "update db_store set store_kdsdate=@store_kdsdate where store_id=@store_id",
                    new IDbDataParameter[]{
                        DBHelper.CreateParameter("store_id",DbType.Int32,store),
                        DBHelper.CreateParameter("store_kdsdate",DbType.DateTime,ssList[0]["datetime"])
                    }
                ); 
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString() + "|" + store);
            }



            // Fixed tag written to each new order and item row and included in every order lookup,
            // so rows written with another tag are not matched here.
            string cyorder_api = "shich";
            string cyorder_id = "0";
            // First TSHelper. It is used only for finding or creating the order and is ended by
            // TSCommit at the end of that block, or by TSRollback on its failure paths.
            TSHelper ts = new TSHelper(datas_index);
            string cyorder_shiduan = "";
            string cyorder_member = "0";
            string cyorder_area = "0";
            // Per-position minutes taken from the area category. When items are reordered, it is
            // multiplied by each item's position to derive the order time.
            int cyorder_areacatetime = 0;
            int cyorder_time = 0; //菜品上菜时间
            object cyorder_servewaydate = DBNull.Value; //起菜时间
            string cyorder_renshu = "";
            string cyorder_saletype = "堂食";
            // Header values come from ssList[0]. When an existing order is found, cyorder_adddate
            // is replaced by the stored value, but the area name and parent keep their request
            // values; those request values are what the seat-change branch writes back.
            DateTime cyorder_adddate = Convert.ToDateTime(ssList[0]["datetime"]); //订单时间
            string cyorder_areaname = ssList[0]["area_name"].ToString(); //区域
            string cyorder_areaparent = ssList[0]["area_parent"].ToString(); //区域
            string cyorder_idapi = ssList[0]["idapi"].ToString(); //客户端订单ID
            string cyorder_memo = ssList[0]["memo"].ToString();
            // For a new order, an area name containing either marker switches the sale type from
            // "堂食" to "外送". The sale type then decides which terminals and displays match through
            // their login_saletype lists.
            if (cyorder_areaname.Contains("美团#") || cyorder_areaname.Contains("饿#"))
            {
                cyorder_saletype = "外送";
            }

            try
            {
                // Matches on client id, api tag and store. The descending cyorder_id order puts
                // the newest row at index 0, and that is the row whose values are adopted.
                cyorderList = ts.Selects(
                    "select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='" + cyorder_api + "' and cyorder_store=@cyorder_store order by cyorder_id desc",
                    new IDbDataParameter[]{
                        DBHelper.CreateParameter("cyorder_idapi",DbType.String,cyorder_idapi),
                        DBHelper.CreateParameter("cyorder_store",DbType.Int32,store)
                    }
                );
                // No stored order yet, so a new row is built from the header values and inserted
                // through the first TSHelper.
                if (cyorderList.Count == 0)
                {
                    // renshu is read from the request only when creating the order; an existing
                    // order keeps its stored value.
                    cyorder_renshu = ssList[0]["renshu"].ToString();
                    Dictionary<string, object> addCyorderInfo = new Dictionary<string, object>();

                    addCyorderInfo["cyorder_company"] = company;
                    addCyorderInfo["cyorder_store"] = store;
                    addCyorderInfo["cyorder_api"] = cyorder_api;
                    addCyorderInfo["cyorder_idapi"] = cyorder_idapi;
                    addCyorderInfo["cyorder_adddate"] = cyorder_adddate;
                    // New orders start with status, time, person and upload flag at 0. The order
                    // time is filled in later when items are reordered.
                    addCyorderInfo["cyorder_statu"] = 0;


                    addCyorderInfo["cyorder_areaparent"] = cyorder_areaparent;
                    addCyorderInfo["cyorder_areaname"] = cyorder_areaname;
                    // cyorder_areaname2 starts equal to the area name. A later seat change copies
                    // the old name into it before writing the new one.
                    addCyorderInfo["cyorder_areaname2"] = cyorder_areaname;

                    addCyorderInfo["cyorder_renshu"] = cyorder_renshu;
                    addCyorderInfo["cyorder_saletype"] = cyorder_saletype;

                    addCyorderInfo["cyorder_time"] = 0;
                    addCyorderInfo["cyorder_person"] = 0;
                    addCyorderInfo["cyorder_isupload"] = 0;

                    //2023-12-01 修改起菜时间 为等脚起算
                    if (!cyorder_memo.Contains("等叫"))
                    {
                        // Unless the header memo contains "等叫", the serve date is the order time.
                        // With that text the order's serve date stays DBNull until a serve-start
                        // entry or the reorder step fills it.
                        cyorder_servewaydate = addCyorderInfo["cyorder_adddate"];
                    }

                    addCyorderInfo["cyorder_servewaydate"] = cyorder_servewaydate;

                    // The meal period is split at 16:30: 16:29 gives "午餐", while 16:30 and 17:05
                    // give "晚餐". The value is copied onto every item row created for this order.
                    if (cyorder_adddate.Hour > 16 || (cyorder_adddate.Hour == 16 && cyorder_adddate.Minute >= 30))
                    {
                        cyorder_shiduan = "晚餐";
                    }
                    else
                    {
                        cyorder_shiduan = "午餐";
                    }
                    addCyorderInfo["cyorder_shiduan"] = cyorder_shiduan;


                    // Loads every area of the store with its category timings. The left join
                    // leaves the category columns DBNull for areas without a category.
                    List<Dictionary<string, object>> area_infoList = DALHelp.Selects(datas_index, "select area_id,area_nameapi,areacate_time,areacate_cyordertime from db_area with (nolock) left join db_areacate with (nolock) on areacate_id=area_cate where area_company=@area_company and area_store=@area_store",
                        new IDbDataParameter[]{
                            DBHelper.CreateParameter("area_company",DbType.Int32,company),
                            DBHelper.CreateParameter("area_store",DbType.Int32,store)
                        }
                    );
                    // Areas are matched by area_nameapi against the request's area name. With no
                    // match the order keeps area "0" and zero timings, and area "0" later makes
                    // every display's area filter pass and skips the terminal area narrowing.
                    int area_infoListIndex = area_infoList.FindIndex(areaInfo => areaInfo["area_nameapi"].ToString() == cyorder_areaname);
                    if (area_infoListIndex > -1)
                    {
                        cyorder_area = area_infoList[area_infoListIndex]["area_id"].ToString();
                        cyorder_areacatetime = Convert.ToInt16(area_infoList[area_infoListIndex]["areacate_time"]);
                        cyorder_time = Convert.ToInt16(area_infoList[area_infoListIndex]["areacate_cyordertime"]);
                    }

                    addCyorderInfo["cyorder_areacatetime"] = cyorder_areacatetime;
                    addCyorderInfo["cyorder_member"] = cyorder_member;
                    addCyorderInfo["cyorder_area"] = cyorder_area;


                    // Insert returns the new id as a string, or null on failure. A null leads to a
                    // second lookup by the same keys before the call gives up.
                    cyorder_id = ts.Insert(addCyorderInfo, "db_cyorder", "cyorder_id");
                    if (cyorder_id == null)
                    {
                        // Uses the same filter as the first lookup but without ordering. If a row
                        // is now found, its stored values replace the locally built ones, exactly
                        // as in the existing-order branch.
                        cyorderList = DALHelp.Selects(datas_index, "select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='" + cyorder_api + "' and cyorder_store=@cyorder_store",
                            new IDbDataParameter[]{
                                    DBHelper.CreateParameter("cyorder_idapi",DbType.String,cyorder_idapi),
                                    DBHelper.CreateParameter("cyorder_store",DbType.Int32,store)
                                }
                        );
                        if (cyorderList.Count > 0)
                        {
                            cyorder_id = cyorderList[0]["cyorder_id"].ToString();
                            cyorder_shiduan = cyorderList[0]["cyorder_shiduan"].ToString();
                            cyorder_member = cyorderList[0]["cyorder_member"].ToString();
                            cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
                            cyorder_time = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
                            cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                            cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];
                            cyorder_renshu = cyorderList[0]["cyorder_renshu"].ToString();
                            cyorder_saletype = cyorderList[0]["cyorder_saletype"].ToString();
                        }
                        else
                        {
                            // Neither the insert nor the lookup produced an order, so the first
                            // transaction is rolled back and the request ends with 42005.
                            Log.WriteSysLog("42005\t订单添加错误|" + store + "|" + cyorder_idapi);
                            ts.TSRollback();

                            resultList["code"] = "42005";
                            resultList["message"] = "订单添加错误";
                            return JsonConvert.SerializeObject(resultList);
                        }
                    }
                }
                else
                {
                    // Existing order: id, period, member, timings, add date, serve date, head
                    // count and sale type are all taken from the stored row, so request values for
                    // these fields are ignored.
                    cyorder_id = cyorderList[0]["cyorder_id"].ToString();
                    cyorder_shiduan = cyorderList[0]["cyorder_shiduan"].ToString();
                    cyorder_member = cyorderList[0]["cyorder_member"].ToString();
                    cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
                    cyorder_time = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
                    cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                    cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];
                    cyorder_renshu = cyorderList[0]["cyorder_renshu"].ToString();
                    cyorder_saletype = cyorderList[0]["cyorder_saletype"].ToString();
                }
                // Committed before any item work, so the order row persists even when a later
                // stage fails and rolls back.
                ts.TSCommit();

            }
            catch (Exception ex)
            {
                Log.WriteSysLog("42005\t" + ex.ToString() + "|" + store);
                // Any exception while finding or creating the order rolls back the first
                // transaction and ends the request.
                ts.TSRollback();


                resultList["code"] = "42005";
                resultList["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(resultList);
            }



            // Start time for the timing log. The item stage is logged when it takes longer than
            // 2000 ms or when it fails.
            DateTime logtime = DateTime.Now;
            string logText = logtime.ToString("mm:ss.fff") + "开始 | ";


            // Configuration lists for the store (terminals, item mappings, people, logins,
            // displays, products and categories) are loaded once up front. They are read through
            // SqlDao rather than through the second TSHelper.
            List<Dictionary<string, object>> kdsList = SqlDao.KdsDao.SelectkdsList(datas_index, store, true);
            List<Dictionary<string, object>> kdsgoods1List = SqlDao.KdsDao.Selectkdsgoods1List(datas_index, store, true);
            List<Dictionary<string, object>> kdsgoods2List = SqlDao.KdsDao.Selectkdsgoods2List(datas_index, store, true);
            List<Dictionary<string, object>> kdsgoods3List = SqlDao.KdsDao.Selectkdsgoods3List(datas_index, store, true);
            List<Dictionary<string, object>> kdspersonList = SqlDao.KdsDao.SelectkdspersonList(datas_index, store, true);
            List<Dictionary<string, object>> loginList = SqlDao.KdsDao.SelectloginList(datas_index, store, true);
            List<Dictionary<string, object>> tvloginList = SqlDao.KdsDao.SelecttvloginList(datas_index, store, true);
            List<Dictionary<string, object>> personList = SqlDao.KdsDao.SelectpersonList(datas_index, store, true);
            // Person list derived by KdsBLL.CreatePersonList. It is narrowed by sale type before
            // terminal matching, and later searched for person names when building print rows.
            List<Dictionary<string, object>> isokPersonList2 = KdsBLL.CreatePersonList(personList);


            List<Dictionary<string, object>> PersonGoods1List = SqlDao.KdsDao.Selectpersongoods1List(datas_index, store, true);
            List<Dictionary<string, object>> PersonGoods2List = SqlDao.KdsDao.Selectpersongoods2List(datas_index, store, true);
            List<Dictionary<string, object>> PersonGoods3List = SqlDao.KdsDao.Selectpersongoods3List(datas_index, store, true);

            List<Dictionary<string, object>> goodsList = SqlDao.KdsDao.SelectgoodsList(datas_index, store, true);
            List<Dictionary<string, object>> goodscateList = SqlDao.KdsDao.SelectgoodscateList(datas_index, store, true);
            // Process definitions are read per company, not per store. They supply gongxu_type1
            // for position handling and gongxu_name for print rows.
            List<Dictionary<string, object>> gongxuList = SqlDao.KdsDao.SelectgongxuList(datas_index, company, true);
            // Collects the dictionaries of inserted item rows that received a step. Each one
            // carries its step's person, login and process id for print formatting.
            List<Dictionary<string, object>> printList = new List<Dictionary<string, object>>();

            List<Dictionary<string, object>> cygoodsList = new List<Dictionary<string, object>>();
            // Existing item rows of the order are loaded only when list4 and list5 are both empty.
            // Otherwise cygoodsList starts empty, so rush, serve-start and quantity lookups match
            // nothing and list entries are treated as new.
            if (list5.Count == 0 && list4.Count == 0)
            {
                cygoodsList = DALHelp.Selects(datas_index,
                    "select cygoods_id,cygoods_cyorder,cygoods_idapi,cygoods_type,cygoods_goodsname,cygoods_haston_numbe,cygoods_serveway,cygoods_area,cygoods_areaname,cygoods_saletype,cygoods_kds,cygoods_shunxu,cygoods_servewaydate,cygoods_numbetrue,cygoods_goodsbianhao,cygoods_goodsflg,cygoods_hanton_adddate,cygoods_hanton_modidate from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store",
                    new IDbDataParameter[]{
                    DBHelper.CreateParameter("cygoods_cyorder",DbType.Int32,cyorder_id),
                    DBHelper.CreateParameter("cygoods_store",DbType.Int32,store)
                    }
                    );
            }
            // Open steps (statu 0), used for terminal notification and per-person load counts.
            // Which set is loaded depends on the request shape, and the transfer branch may
            // replace it.
            List<Dictionary<string, object>> cygongxuList = new List<Dictionary<string, object>>();
            if (list.Count > 0)
            {
                // When item entries are present, all open steps the store added in the last three
                // hours are loaded. The least-loaded choice below therefore counts each person's
                // work across every order.
                cygongxuList = DALHelp.Selects(
                   datas_index,
                   "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_adddate>@cygongxu_adddate and cygongxu_store=@cygongxu_store and cygongxu_statu=0",
                   new IDbDataParameter[]{
                    DBHelper.CreateParameter("cygongxu_adddate",DbType.DateTime,DateTime.Now.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss")),
                    DBHelper.CreateParameter("cygongxu_store",DbType.Int32,store),
                   }
                   );
            }
            else if (list5.Count == 0)
            {
                // Without item entries or transferred items, only this order's open steps are
                // loaded, which is what the rush and seat-change notifications use.
                cygongxuList = DALHelp.Selects(
                    datas_index,
                    "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0",
                    new IDbDataParameter[]{
                    DBHelper.CreateParameter("cygongxu_cyorder",DbType.Int32,cyorder_id),
                    DBHelper.CreateParameter("cygongxu_store",DbType.Int32,store),
                    }
                );
            }


            logText += DateTime.Now.ToString("mm:ss.fff") + "工序 | ";

            // num counts every candidate row attempted by the add path and is appended to the
            // success message. num2 is returned as the "num2" field.
            int num = 0;
            int num2 = 0;

            string print2 = "";
            // Notification texts. Each holds the old and new area name, the item name, the target
            // login and a goodsvideo flag. Entries with login "-1" are added once per affected
            // item, alongside the per-terminal ones.
            List<Dictionary<string, object>> textList = new List<Dictionary<string, object>>();
            // Distinct login ids of the process terminals and displays that must refresh. Every
            // add goes through a FindIndex check, so each id appears once.
            List<string> loginAdd = new List<string>();
            List<string> tvloginAdd = new List<string>();
            // New step rows buffered during the add path. They are inserted together after
            // positions are assigned.
            List<Dictionary<string, object>> cygongxuListAdd = new List<Dictionary<string, object>>();


            List<Dictionary<string, object>> printList2 = new List<Dictionary<string, object>>();
            // Items released by the last serve-start entry. They are handed to KdsBLL.PrintSearch2
            // for the serve-start print.
            List<Dictionary<string, object>> printList3 = new List<Dictionary<string, object>>();

            // Second TSHelper. Every item and step change below runs through it, ending in
            // TSCommit, or in TSRollback when anything throws.
            TSHelper tshelper = new TSHelper(datas_index);
            try
            {

                //转台 克隆新单
                if (ordertype == "单品转台" && list5.Count > 0)
                {
                    // Item transfer (ordertype "单品转台" with list5 entries). The source order is
                    // looked up by list5[0]["idapi2"]; when it is found, its open steps and item
                    // rows are read inside the transaction.
                    List<Dictionary<string, object>> cyorderList3 = tshelper.Selects(
                        "select cyorder_id from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_store=@cyorder_store and cyorder_api='" + cyorder_api + "'",
                        new IDbDataParameter[]{
                            DBHelper.CreateParameter("cyorder_idapi",DbType.String,list5[0]["idapi2"]),
                            DBHelper.CreateParameter("cyorder_store",DbType.Int32,store)
                        }
                    );

                    if (cyorderList3.Count > 0)
                    {
                        // cygongxuList is replaced with the source order's open steps so that
                        // terminals holding the moved items can be notified.
                        cygongxuList = tshelper.Selects(
                            "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0",
                            new IDbDataParameter[]{
                            DBHelper.CreateParameter("cygongxu_cyorder",DbType.Int32,cyorderList3[0]["cyorder_id"]),
                            DBHelper.CreateParameter("cygongxu_store",DbType.Int32,store)
                            }
                        );

                        List<Dictionary<string, object>> cygoodsList3 = tshelper.Selects(
                            "select cygoods_id,cygoods_idapi,cygoods_type,cygoods_goodsname,cygoods_haston_numbe,cygoods_serveway,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store",
                            new IDbDataParameter[]{
                                DBHelper.CreateParameter("cygoods_cyorder",DbType.Int32,cyorderList3[0]["cyorder_id"]),
                                DBHelper.CreateParameter("cygoods_store",DbType.Int32,store)
                            }
                        );

                        foreach (Dictionary<string, object> item in list5)
                        {
                            string cygoods_idapi = item["idapi"].ToString();
                            // Each list5 entry is matched by client id against type-1 rows of the
                            // source order. All type-1 rows with goodsflg 1 that share the matched
                            // row's goodsbianhao are then moved.
                            int cygoodsListIndex = cygoodsList3.FindIndex(a => a["cygoods_idapi"].ToString() == cygoods_idapi && Convert.ToInt16(a["cygoods_type"]) == 1);
                            if (cygoodsListIndex > -1)
                            {
                                string cygoods_goodsbianhao = cygoodsList3[cygoodsListIndex]["cygoods_goodsbianhao"].ToString();
                                List<Dictionary<string, object>> cygoodsList2 = cygoodsList3.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);

                                // Holds the OUTPUT of the last update. When no row qualifies it
                                // stays an empty table, and the display and "-1" notifications
                                // after the loop are skipped.
                                DataTable dataTable = new DataTable();
                                for (int cygoodsListIndex2 = 0; cygoodsListIndex2 < cygoodsList2.Count; cygoodsListIndex2++)
                                {
                                    // Moves the row to the current order and copies the current
                                    // header onto it. In the SET list, cygoods_areaname2 receives
                                    // the value cygoods_areaname had before this update, so the
                                    // OUTPUT row carries both names, for example old "A1" and new
                                    // "B2".
                                    dataTable = tshelper.ExecuteReader(
                                        "update db_cygoods set cygoods_idapi=@cygoods_idapi,cygoods_cyorder=@cygoods_cyorder,cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent,cygoods_renshu=@cygoods_renshu,cygoods_saletype=@cygoods_saletype output inserted.cygoods_areaname2,inserted.cygoods_areaname,inserted.cygoods_area,inserted.cygoods_kds where cygoods_id=@cygoods_id",
                                        new IDbDataParameter[]{
                                            DBHelper.CreateParameter("cygoods_id",DbType.Int32,cygoodsList2[cygoodsListIndex2]["cygoods_id"]),
                                            DBHelper.CreateParameter("cygoods_idapi",DbType.String,cygoods_idapi),
                                            DBHelper.CreateParameter("cygoods_cyorder",DbType.Int32,cyorder_id),


                                            DBHelper.CreateParameter("cygoods_areaname",DbType.String,cyorder_areaname),
                                            DBHelper.CreateParameter("cygoods_areaparent",DbType.String,cyorder_areaparent),

                                            DBHelper.CreateParameter("cygoods_renshu",DbType.Int16,cyorder_renshu),
                                            DBHelper.CreateParameter("cygoods_saletype",DbType.String,cyorder_saletype)

                                        });
                                    //通知工序打印
                                    int cygongxuListIndex = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[cygoodsListIndex2]["cygoods_id"].ToString());
                                    // Only items with an open step notify a terminal. The terminal
                                    // is added to loginAdd even when the update returned no row.
                                    if (cygongxuListIndex > -1)
                                    {
                                        string cygongxu_login = cygongxuList[cygongxuListIndex]["cygongxu_login"].ToString();
                                        if (loginAdd.FindIndex(a => a == cygongxu_login) == -1)
                                        {
                                            loginAdd.Add(cygongxu_login.ToString());
                                        }

                                        // goodsvideo defaults to 1 and is overridden from the
                                        // terminal's settings when the terminal is in loginList.
                                        if (dataTable.Rows.Count > 0)
                                        {
                                            int goodsvideo = 1;
                                            int loginListIndex = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                            if (loginListIndex > -1)
                                            {
                                                // login_kdsset is an '@'-separated list, and its
                                                // ninth field is used. For example,
                                                // "a@b@c@d@e@f@g@h@0" gives 0, while a value with
                                                // eight or fewer fields keeps the default of 1.
                                                string[] loginset = loginList[loginListIndex]["login_kdsset"].ToString().Split('@');
                                                if (loginset.Length > 8)
                                                {
                                                    goodsvideo = Convert.ToInt16(loginset[8]);
                                                }
                                            }

                                            textList.Add(new Dictionary<string, object>() {
                                                {"areanameold",dataTable.Rows[0]["cygoods_areaname2"]},
                                                {"areaname",dataTable.Rows[0]["cygoods_areaname"]},
                                                {"goodsname",cygoodsList2[cygoodsListIndex2]["cygoods_goodsname"]},
                                                {"login",cygongxu_login},
                                                {"goodsvideo",goodsvideo}
                                            });
                                        }
                                    }
                                }
                                if (dataTable.Rows.Count > 0)
                                {
                                    foreach (Dictionary<string, object> loginInfo in tvloginList)
                                    {
                                        // A display matches when all three of its filters pass. An
                                        // empty login_saletype, login_areas or login_kds accepts
                                        // everything; otherwise the item's value must appear
                                        // wrapped in commas. So ",3,17," matches area 17 but not
                                        // 7, and an item area of "0" passes the area filter for
                                        // any display.
                                        if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cyorder_saletype + ",")) && ((loginInfo["login_areas"].ToString() == "" || dataTable.Rows[0]["cygoods_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + dataTable.Rows[0]["cygoods_area"]?.ToString() + ",")) && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + dataTable.Rows[0]["cygoods_kds"].ToString() + ",")))
                                        {
                                            if (tvloginAdd.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                            {
                                                tvloginAdd.Add(loginInfo["login_id"].ToString());
                                            }

                                            int goodsvideo = 1;
                                            string[] loginset = loginInfo["login_kdsset"].ToString().Split('@');
                                            if (loginset.Length > 8)
                                            {
                                                goodsvideo = Convert.ToInt16(loginset[8]);
                                            }
                                            textList.Add(new Dictionary<string, object>() {
                                                {"areanameold",dataTable.Rows[0]["cygoods_areaname2"]},
                                                {"areaname",dataTable.Rows[0]["cygoods_areaname"]},
                                                {"goodsname",cygoodsList3[cygoodsListIndex]["cygoods_goodsname"]},
                                                {"login",loginInfo["login_id"].ToString()},
                                                {"goodsvideo",goodsvideo}
                                            });
                                        }
                                    }
                                    // One extra entry with login "-1" is added per moved item,
                                    // with a fixed goodsvideo of 1.
                                    textList.Add(new Dictionary<string, object>() {
                                        {"areanameold",dataTable.Rows[0]["cygoods_areaname2"]},
                                        {"areaname",dataTable.Rows[0]["cygoods_areaname"]},
                                        {"goodsname",cygoodsList3[cygoodsListIndex]["cygoods_goodsname"]},
                                        {"login","-1"},
                                        {"goodsvideo",1}
                                    });
                                }

                            }
                        }
                    }

                }

                // Seat change. This has an effect only when cyorderList holds the order, which is
                // not the case when this call just created it.
                if (ordertype == "更换客位")
                {
                    int index2 = cyorderList.FindIndex(a => a["cyorder_idapi"].ToString() == cyorder_idapi);
                    if (index2 > -1)
                    {


                        // Updates the order's area. cyorder_areaname2 receives the pre-update
                        // name, and the OUTPUT row supplies the old name, the new name and
                        // cyorder_area for the notifications.
                        DataTable dataTable = tshelper.ExecuteReader(
                            "update db_cyorder set cyorder_areaname2=cyorder_areaname,cyorder_areaname=@cyorder_areaname,cyorder_areaparent=@cyorder_areaparent output inserted.cyorder_areaname2,inserted.cyorder_areaname,inserted.cyorder_area where cyorder_id=@cyorder_id",
                           new IDbDataParameter[]{
                            DBHelper.CreateParameter("cyorder_id",DbType.Int32,cyorderList[index2]["cyorder_id"]),
                            DBHelper.CreateParameter("cyorder_areaname",DbType.String,cyorder_areaname),
                            DBHelper.CreateParameter("cyorder_areaparent",DbType.String,cyorder_areaparent)
                           }
                       );
                        // Applies the same area change to every item row of the order, again
                        // keeping each previous name in cygoods_areaname2.
                        tshelper.ExecuteNonQuery(
                            "update db_cygoods set cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent where cygoods_cyorder=@cygoods_cyorder",
                           new IDbDataParameter[]{
                            DBHelper.CreateParameter("cygoods_cyorder",DbType.Int32,cyorderList[index2]["cyorder_id"]),
                            DBHelper.CreateParameter("cygoods_areaname",DbType.String,cyorder_areaname),
                            DBHelper.CreateParameter("cygoods_areaparent",DbType.String,cyorder_areaparent)
                           }
                       );
                        //通知工序打印
                        var cygongxuList2 = cygongxuList.FindAll(a => a["cygongxu_cyorder"].ToString() == cyorderList[index2]["cyorder_id"].ToString());
                        // Each open step of the order notifies its terminal with an empty item
                        // name and goodsvideo 0. A terminal with several steps gets one text per
                        // step but appears once in loginAdd.
                        foreach (Dictionary<string, object> item in cygongxuList2)
                        {
                            string cygongxu_login = item["cygongxu_login"].ToString();
                            if (loginAdd.FindIndex(a => a == cygongxu_login) == -1)
                            {
                                loginAdd.Add(cygongxu_login.ToString());
                            }

                            if (dataTable.Rows.Count > 0)
                            {
                                textList.Add(new Dictionary<string, object>() {
                                        {"areanameold",dataTable.Rows[0]["cyorder_areaname2"]},
                                        {"areaname",dataTable.Rows[0]["cyorder_areaname"]},
                                        {"goodsname",""},
                                        {"login",cygongxu_login},
                                        {"goodsvideo",0}
                                    });
                            }
                        }

                        if (dataTable.Rows.Count > 0)
                        {
                            foreach (Dictionary<string, object> loginInfo in tvloginList)
                            {
                                // Displays are filtered by area only here; the sale-type and
                                // login_kds lists are not checked for a seat change.
                                if ((loginInfo["login_areas"].ToString() == "" || dataTable.Rows[0]["cyorder_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + dataTable.Rows[0]["cyorder_area"]?.ToString() + ",") == true)
                                {
                                    if (tvloginAdd.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                    {
                                        tvloginAdd.Add(loginInfo["login_id"].ToString());
                                    }
                                    textList.Add(new Dictionary<string, object>() {
                                            {"areanameold",dataTable.Rows[0]["cyorder_areaname2"]},
                                            {"areaname",dataTable.Rows[0]["cyorder_areaname"]},
                                            {"goodsname",""},
                                            {"login",loginInfo["login_id"].ToString()},
                                            {"goodsvideo",0}
                                        });
                                }
                            }
                            // The "-1" entry for a seat change also has an empty item name and
                            // goodsvideo 0.
                            textList.Add(new Dictionary<string, object>() {
                                    {"areanameold",dataTable.Rows[0]["cyorder_areaname2"]},
                                    {"areaname",dataTable.Rows[0]["cyorder_areaname"]},
                                    {"goodsname",""},
                                    {"login","-1"},
                                    {"goodsvideo",0}
                            });
                        }
                    }
                }


                //催单
                if ((ordertype == "催单" || ordertype == "整桌催菜") && list2.Count > 0)
                {
                    // Rush entries are matched by trimmed goods_name to the first type-1 item of
                    // this order with goodsflg 1 and a positive numbetrue. Entries without a match
                    // are ignored.
                    foreach (Dictionary<string, object> item in list2)
                    {
                        string cygoods_goodsname = item["goods_name"].ToString().Trim();
                        int cygoodsListIndex = cygoodsList.FindIndex(a => a["cygoods_goodsname"].ToString() == cygoods_goodsname && Convert.ToInt16(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);
                        if (cygoodsListIndex > -1)
                        {
                            string cygoods_goodsbianhao = cygoodsList[cygoodsListIndex]["cygoods_goodsbianhao"].ToString();
                            // Every type-1 row sharing the matched row's goodsbianhao is rushed,
                            // including the extra rows created for additional process candidates.
                            List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1);

                            for (int cygoodsListIndex2 = 0; cygoodsListIndex2 < cygoodsList2.Count; cygoodsListIndex2++)
                            {
                                var fadatestr = "";
                                // The cached row decides whether this is the first rush. When
                                // cygoods_hanton_adddate is DBNull, the extra SET clause also
                                // stores the rush time as that date.
                                if (cygoodsList2[cygoodsListIndex2]["cygoods_hanton_adddate"] == DBNull.Value)
                                {
                                    fadatestr = ",cygoods_hanton_adddate=@cygoods_hanton_modidate";
                                }

                                // haston_numbe is incremented in SQL rather than from the cached
                                // value, so each rush adds one to whatever is stored.
                                tshelper.ExecuteNonQuery(
                                    "update db_cygoods set cygoods_haston_numbe=cygoods_haston_numbe+1" + fadatestr + ",cygoods_hanton_modidate=@cygoods_hanton_modidate where cygoods_id=@cygoods_id",
                                    new IDbDataParameter[]{
                                        DBHelper.CreateParameter("cygoods_id",DbType.Int32,cygoodsList2[cygoodsListIndex2]["cygoods_id"]),
                                        DBHelper.CreateParameter("cygoods_hanton_modidate",DbType.DateTime,item["datetime"])
                                    });

                                //通知工序打印
                                int cygongxuListIndex2 = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[cygoodsListIndex2]["cygoods_id"].ToString());
                                if (cygongxuListIndex2 > -1)
                                {

                                    // The matching open step's rush counter is raised as well; the
                                    // table returned by the call is not used.
                                    tshelper.ExecuteReader(
                                        "update db_cygongxu set cygongxu_haston_numbe=cygongxu_haston_numbe+1 where cygongxu_id=@cygongxu_id",
                                        new IDbDataParameter[]{
                                            DBHelper.CreateParameter("cygongxu_id",DbType.Int32,cygongxuList[cygongxuListIndex2]["cygongxu_id"])
                                        });


                                    string cygongxu_login = cygongxuList[cygongxuListIndex2]["cygongxu_login"].ToString();
                                    if (loginAdd.FindIndex(a => a == cygongxu_login) == -1)
                                    {
                                        loginAdd.Add(cygongxu_login.ToString());
                                    }

                                    int goodsvideo = 1;
                                    //获取工序终端打印设置
                                    int loginListIndex = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                    if (loginListIndex > -1)
                                    {
                                        string[] loginset = loginList[loginListIndex]["login_kdsset"].ToString().Split('@');
                                        if (loginset.Length > 8)
                                        {
                                            goodsvideo = Convert.ToInt16(loginset[8]);
                                        }
                                    }
                                    textList.Add(new Dictionary<string, object>() {
                                        {"areanameold",cygoodsList2[cygoodsListIndex2]["cygoods_areaname"]},
                                        {"areaname",cygoodsList2[cygoodsListIndex2]["cygoods_areaname"]},
                                        {"goodsname",cygoodsList2[cygoodsListIndex2]["cygoods_goodsname"]},
                                        {"login",cygongxu_login},
                                        {"goodsvideo",goodsvideo}
                                    });
                                }

                            }

                            // Displays are matched against the first matched row's sale type, area
                            // and kds values, and every matching display gets its own text.
                            foreach (Dictionary<string, object> loginInfo in tvloginList)
                            {
                                if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[cygoodsListIndex]["cygoods_saletype"].ToString() + ",")) && ((loginInfo["login_areas"].ToString() == "" || cygoodsList[cygoodsListIndex]["cygoods_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[cygoodsListIndex]["cygoods_area"]?.ToString() + ",")) && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[cygoodsListIndex]["cygoods_kds"].ToString() + ",")))
                                {
                                    if (tvloginAdd.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                    {
                                        tvloginAdd.Add(loginInfo["login_id"].ToString());
                                    }

                                    int goodsvideo = 1;
                                    string[] loginset = loginInfo["login_kdsset"].ToString().Split('@');
                                    if (loginset.Length > 8)
                                    {
                                        goodsvideo = Convert.ToInt16(loginset[8]);
                                    }
                                    textList.Add(new Dictionary<string, object>() {
                                        {"areanameold",cygoodsList[cygoodsListIndex]["cygoods_areaname"]},
                                        {"areaname",cygoodsList[cygoodsListIndex]["cygoods_areaname"]},
                                        {"goodsname",cygoodsList[cygoodsListIndex]["cygoods_goodsname"]},
                                        {"login",loginInfo["login_id"].ToString()},
                                        {"goodsvideo",goodsvideo}
                                    });
                                }


                            }
                            // One "-1" entry is added per matched rush entry.
                            textList.Add(new Dictionary<string, object>() {
                                {"areanameold",cygoodsList[cygoodsListIndex]["cygoods_areaname"]},
                                {"areaname",cygoodsList[cygoodsListIndex]["cygoods_areaname"]},
                                {"goodsname",cygoodsList[cygoodsListIndex]["cygoods_goodsname"]},
                                {"login","-1"},
                                {"goodsvideo",1}
                            });
                        }
                    }
                }

                // Main pass over item entries. An entry whose name contains "起菜" is a serve-start
                // command; every other entry is an add, a quantity change or a return.
                foreach (Dictionary<string, object> item in list)
                {
                    // A null goods_name becomes "", which does not contain "起菜", so the entry goes
                    // through the normal item path.
                    string cygoods_goodsname = item["goods_name"]==null?"":item["goods_name"].ToString().Trim();
                    int cygoods_shunxu = 0;
                    decimal cygoods_price = 0;
                    string cygoods_timestr = "";
                    int cygoods_time = 0;
                    string cygoods_pointstr = "";

                    //特殊 起菜
                    if (cygoods_goodsname.Contains("起菜"))
                    {
                        // Held items of this order (serveway 1, type 1) are released. printList3
                        // is replaced on each serve-start entry, so the print step later uses the
                        // set from the last one.
                        printList3 = cygoodsList.FindAll(a => a["cygoods_cyorder"].ToString() == cyorder_id && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1);
                        foreach (Dictionary<string, object> item2 in printList3)
                        {
                            // print2 ends up with the area name of the last released item and
                            // labels the serve-start print row.
                            print2 = item2["cygoods_areaname"].ToString();
                            string cygoods_goodsbianhao = item2["cygoods_goodsbianhao"].ToString();
                            // For each released item, every held type-1 row that shares its
                            // goodsbianhao is released with it.
                            List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1);


                            for (int cygoodsListIndex2 = 0; cygoodsListIndex2 < cygoodsList2.Count; cygoodsListIndex2++)
                            {
                                // Clears the hold and sets the serve date to the entry's datetime.
                                // cygoods_fdate becomes that time plus cygoods_time minutes when
                                // cygoods_time is positive (12:00 with 15 gives 12:15), and NULL
                                // otherwise.
                                tshelper.ExecuteNonQuery(
                                    "update db_cygoods set cygoods_serveway=0,cygoods_servewaydate=@cygoods_servewaydate,cygoods_fdate=(case when cygoods_time>0 then DATEADD(mi,cygoods_time,@cygoods_servewaydate) else null end) where cygoods_id=@cygoods_id",
                                    new IDbDataParameter[]{
                                        DBHelper.CreateParameter("cygoods_id",DbType.Int32,cygoodsList2[cygoodsListIndex2]["cygoods_id"]),
                                        DBHelper.CreateParameter("cygoods_servewaydate",DbType.DateTime,item["datetime"])
                                    }
                                );

                                // Steps whose process has gongxu_type1 = 1 get a due time scaled
                                // by position. For example, cygongxu_time 5 and cygoods_shunxutrue
                                // 3 from 12:00 give 12:15. Rows where either value is 0 are left
                                // unchanged.
                                tshelper.ExecuteNonQuery(
                                    "update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time*cygoods_shunxutrue,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygoods_shunxutrue>0 and cygongxu_time>0 and gongxu_type1=1",
                                    new IDbDataParameter[]{
                                        DBHelper.CreateParameter("cygongxu_cygoods",DbType.Int32,cygoodsList2[cygoodsListIndex2]["cygoods_id"]),
                                        DBHelper.CreateParameter("cygongxu_fdate",DbType.DateTime,item["datetime"])
                                    }
                                );
                                // Steps whose process has gongxu_type1 = 0 are due one
                                // cygongxu_time after the release: 12:00 plus 8 gives 12:08.
                                tshelper.ExecuteNonQuery(
                                    "update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygongxu_time>0 and gongxu_type1=0",
                                    new IDbDataParameter[]{
                                        DBHelper.CreateParameter("cygongxu_cygoods",DbType.Int32,cygoodsList2[cygoodsListIndex2]["cygoods_id"]),
                                        DBHelper.CreateParameter("cygongxu_fdate",DbType.DateTime,item["datetime"])
                                    }
                                );


                                // Notifications use the cached cygongxuList, so only items with an
                                // open step in it alert a terminal.
                                int cygongxuListIndex2 = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[cygoodsListIndex2]["cygoods_id"].ToString());
                                if (cygongxuListIndex2 > -1)
                                {
                                    string cygongxu_login = cygongxuList[cygongxuListIndex2]["cygongxu_login"].ToString();
                                    if (loginAdd.FindIndex(a => a == cygongxu_login) == -1)
                                    {
                                        loginAdd.Add(cygongxu_login.ToString());
                                    }

                                    int goodsvideo = 1;
                                    int loginListIndex = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                    if (loginListIndex > -1)
                                    {
                                        string[] loginset = loginList[loginListIndex]["login_kdsset"].ToString().Split('@');
                                        if (loginset.Length > 8)
                                        {
                                            goodsvideo = Convert.ToInt16(loginset[8]);
                                        }
                                    }
                                    textList.Add(new Dictionary<string, object>() {
                                        {"areanameold",cygoodsList2[cygoodsListIndex2]["cygoods_areaname"]},
                                        {"areaname",cygoodsList2[cygoodsListIndex2]["cygoods_areaname"]},
                                        {"goodsname",cygoodsList2[cygoodsListIndex2]["cygoods_goodsname"]},
                                        {"login",cygongxu_login},
                                        {"goodsvideo",goodsvideo}
                                    });
                                }
                            }
                            foreach (Dictionary<string, object> loginInfo in tvloginList)
                            {
                                if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + item2["cygoods_saletype"].ToString() + ",")) && ((loginInfo["login_areas"].ToString() == "" || item2["cygoods_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + item2["cygoods_area"]?.ToString() + ",")) && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + item2["cygoods_kds"].ToString() + ",")))
                                {
                                    if (tvloginAdd.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                    {
                                        tvloginAdd.Add(loginInfo["login_id"].ToString());
                                    }
                                    int goodsvideo = 1;
                                    string[] loginset = loginInfo["login_kdsset"].ToString().Split('@');
                                    if (loginset.Length > 8)
                                    {
                                        goodsvideo = Convert.ToInt16(loginset[8]);
                                    }
                                    textList.Add(new Dictionary<string, object>() {
                                        {"areanameold",item2["cygoods_areaname"]},
                                        {"areaname",item2["cygoods_areaname"]},
                                        {"goodsname",item2["cygoods_goodsname"]},
                                        {"login",loginInfo["login_id"].ToString()},
                                        {"goodsvideo",goodsvideo}
                                    });
                                }


                            }

                            textList.Add(new Dictionary<string, object>() {
                                {"areanameold",item2["cygoods_areaname"]},
                                {"areaname",item2["cygoods_areaname"]},
                                {"goodsname",item2["cygoods_goodsname"]},
                                {"login","-1"},
                                {"goodsvideo",1}
                            });
                        }

                        // The order's serve date is set from this entry only when it is still
                        // DBNull and some released item has a cygoods_shunxu of 0 or more. A
                        // released set made only of -1 items leaves it unset.
                        if (cyorder_servewaydate == DBNull.Value && printList3.FindIndex(a => Convert.ToInt16(a["cygoods_shunxu"]) > -1) > -1)
                        {
                            tshelper.ExecuteNonQuery(
                                "update db_cyorder set cyorder_servewaydate=@cyorder_servewaydate where cyorder_id=@cyorder_id",
                                new IDbDataParameter[]{
                                    DBHelper.CreateParameter("cyorder_id",DbType.Int32,cyorder_id),
                                    DBHelper.CreateParameter("cyorder_servewaydate",DbType.DateTime,item["datetime"].ToString())
                                }
                            );
                        }
                        // Serve-start entries create no item rows.
                        continue;
                    }

                    int cygoods_serveway = 0;


                    // Type 1 entries add or resize items; type 2 entries reduce the quantity of an
                    // existing type-1 item.
                    int cygoods_type = Convert.ToInt16(item["cygoods_type"]);

                    // The product is looked up by goods_idapi. An unknown product keeps goods_id
                    // "0" and zero order, price and time, and gets its category from
                    // goods_cate2api when that maps to a known category.
                    int goodsIndex = goodsList.FindIndex(a => a["goods_idapi"].ToString() == item["goods_idapi"].ToString());

                    string goods_id = "0";
                    string goods_cate2 = "0";

                    if (goodsIndex == -1)
                    {
                        int goodscateIndex = goodscateList.FindIndex(a => a["goodscate_idapi"].ToString() == item["goods_cate2api"].ToString());
                        if (goodscateIndex > -1)
                        {
                            goods_cate2 = goodscateList[goodscateIndex]["goodscate_id"].ToString();
                        }
                    }
                    else
                    {
                        goods_id = goodsList[goodsIndex]["goods_id"].ToString();
                        goods_cate2 = goodsList[goodsIndex]["goods_cate2"].ToString();

                        cygoods_shunxu = Convert.ToInt16(goodsList[goodsIndex]["goods_shunxu"]);
                        cygoods_price = Convert.ToDecimal(goodsList[goodsIndex]["goods_price"]);

                        cygoods_timestr = goodsList[goodsIndex]["goods_timestr"].ToString();
                        cygoods_time = Convert.ToInt16(goodsList[goodsIndex]["goods_time"]);
                        cygoods_pointstr = goodsList[goodsIndex]["goods_pointstr"].ToString();
                    }

                    // The header memo applies unless the entry has its own memo key, which then
                    // replaces it after trimming.
                    string cygoods_memo = ssList[0]["memo"].ToString();

                    if (item.ContainsKey("memo"))
                    {
                        cygoods_memo = item["memo"].ToString().Trim();
                    }

                    // Items start held (serveway 1, no serve date). A memo of exactly "等叫" keeps
                    // the hold and clears the memo. A memo or item memo containing "等叫" keeps the
                    // hold and the text. Anything else releases the item, with the entry's
                    // datetime as its serve date.
                    object cygoods_servewaydate = DBNull.Value;
                    cygoods_serveway = 1;
                    // Item-level memo; a missing key or a null value gives "".
                    string itememo = item.ContainsKey("goods_memo") && item["goods_memo"] != null ? item["goods_memo"].ToString() : "";

                    if (cygoods_memo == "等叫")
                    {
                        cygoods_memo = "";
                    }
                    else if (!(cygoods_memo.Contains("等叫") || itememo.Contains("等叫")))
                    {
                        cygoods_serveway = 0;
                        cygoods_servewaydate = item["datetime"];
                    }

                    // Memo cleanup: text after the first '/' is dropped, any 11-digit run
                    // beginning with 1 and a digit from 3 to 9 is removed, and fixed tableware
                    // phrases are deleted. For example, "少辣/加冰" becomes "少辣".
                    if (cygoods_memo != "")
                    {
                        cygoods_memo = cygoods_memo.ToString().Trim();
                        cygoods_memo = cygoods_memo.ToString().Split('/')[0];
                        cygoods_memo = System.Text.RegularExpressions.Regex.Replace(cygoods_memo.ToString(), @"1[3456789]\d{9}", "");
                        cygoods_memo = System.Text.RegularExpressions.Regex.Replace(cygoods_memo.ToString(), @"顾客需要[\d]份餐具", "");
                        cygoods_memo = System.Text.RegularExpressions.Regex.Replace(cygoods_memo.ToString(), @"[\d]份餐具", "");
                        cygoods_memo = cygoods_memo.ToString().Replace("无需餐具", "");
                        cygoods_memo = cygoods_memo.ToString().Replace("依据餐量提供餐具", "");
                        cygoods_memo = cygoods_memo.ToString().Replace("顾客需要餐具", "");
                        cygoods_memo = cygoods_memo.ToString().Replace("环保单，顾客不需要附带餐具", "");
                    }

                    // The item memo and the cleaned memo are joined with '|' when both are
                    // present: "去葱" and "少辣" give "去葱|少辣", which is later cut to 50 characters.
                    if (itememo.Length > 0 && cygoods_memo.Length > 0)
                    {
                        itememo += "|";
                    }

                    // The request sends the package flag one higher than the stored value: 1
                    // becomes 0, 2 becomes 1 and 3 becomes 2.
                    int cygoods_pkgflg = Convert.ToInt16(item["cygoods_pkgflg"]);
                    cygoods_pkgflg--;//0 正常 1规格 2组份

                    // Any positive addtype marks the row as 2, otherwise 1. The raw addtype is
                    // stored separately in cygoods_addbianhao and cygoods_order.
                    int addtype = Convert.ToInt16(item["addtype"]) > 0 ? 2 : 1;//1正常 2加菜
                    // cygoods_method and cygoods_sizename are stored as set here, and the method
                    // is passed to the terminal and person searches as their method filter.
                    string cygoods_method = "";
                    string cygoods_sizename = "";
                    string cygoods_unitname = item.ContainsKey("unit_name") && item["unit_name"] != null ? item["unit_name"].ToString() : "";
                    // A parent api id of -1 or lower means no package parent. Otherwise the parent
                    // is looked up among cached rows of the same type, and its id and name are
                    // stored.
                    int cygoods_pkgparentapi = Convert.ToInt32(item["cygoods_pkgparentapi"]);
                    string cygoods_pkgparent = "0";
                    string cygoods_pkgname = "";
                    if (cygoods_pkgparentapi > -1)
                    {
                        int cyordergoodsIndex2 = cygoodsList.FindIndex(a => a["cygoods_idapi"].ToString() == cygoods_pkgparentapi.ToString() && Convert.ToInt16(a["cygoods_type"]) == cygoods_type);
                        if (cyordergoodsIndex2 > -1)
                        {
                            cygoods_pkgparent = cygoodsList[cyordergoodsIndex2]["cygoods_id"].ToString();
                            cygoods_pkgname = cygoodsList[cyordergoodsIndex2]["cygoods_goodsname"].ToString();
                        }
                    }
                    string cygoods_idapi = item["idapi"].ToString();//客户端菜品ID

                    // FindLastIndex picks the most recently appended row with this client id and
                    // type, so rows added earlier in this request take precedence over loaded
                    // ones.
                    int cyordergoodsIndex = cygoodsList.FindLastIndex(a => a["cygoods_idapi"].ToString() == cygoods_idapi && Convert.ToInt16(a["cygoods_type"]) == cygoods_type); //客户端菜品ID 订单中存在菜

                    // An existing row switches the entry to the quantity-sync path, unless
                    // ordertype is "退单", in which case the entry is processed as new.
                    if (cyordergoodsIndex > -1 && ordertype != "退单")
                    {
                        if (cygoods_type == 1)
                        {
                            // Existing rows whose package flag is 1 are left untouched by the
                            // sync.
                            if (cygoods_pkgflg == 1)
                            {
                                //规格和组份自动保持一致，不处理
                                continue;
                            }
                            // Quantities are compared as decimals, so 2 and 2.00 count as
                            // unchanged and the entry is skipped.
                            if (Convert.ToDecimal(cygoodsList[cyordergoodsIndex]["cygoods_numbetrue"]) == Convert.ToDecimal(item["goods_numbe"]))
                            {
                                continue;//无变化
                            }
                            // The new quantity is written to every type-1 row sharing the
                            // goodsbianhao, and to all of their steps.
                            string cygoods_goodsbianhao = cygoodsList[cyordergoodsIndex]["cygoods_goodsbianhao"].ToString();
                            List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1);
                            for (int cygoodsListIndex2 = 0; cygoodsListIndex2 < cygoodsList2.Count; cygoodsListIndex2++)
                            {

                                string cygoods_id = cygoodsList2[cygoodsListIndex2]["cygoods_id"].ToString();

                                tshelper.ExecuteNonQuery(
                                   "update db_cygoods set cygoods_numbetrue=@goods_numbetrue where cygoods_id=@cygoods_id",
                                   new IDbDataParameter[]{
                                        DBHelper.CreateParameter("cygoods_id",DbType.Int32,cygoods_id),
                                        DBHelper.CreateParameter("goods_numbetrue",DbType.Decimal,item["goods_numbe"])
                                   }
                               );
                                //通知工序打印
                                DataTable dataTable = tshelper.ExecuteReader(
                                    "update db_cygongxu set cygongxu_numbetrue=@goods_numbetrue output inserted.cygongxu_id,inserted.cygongxu_person,inserted.cygongxu_login,inserted.cygongxu_gongxu,inserted.cygongxu_step,inserted.cygongxu_statu where cygongxu_cygoods=@cygongxu_cygoods",
                                    new IDbDataParameter[]{
                                        DBHelper.CreateParameter("cygongxu_cygoods",DbType.Int32,cygoods_id),
                                        DBHelper.CreateParameter("goods_numbetrue",DbType.Decimal,item["goods_numbe"])
                                    }
                                );
                                // The first step of each row that is still at statu 0 supplies the
                                // terminal to notify. A login of "0" is not added, and a quantity
                                // change produces no text entry.
                                foreach (DataRow row in dataTable.Rows)
                                {
                                    if (row["cygongxu_statu"].ToString() == "0")
                                    {
                                        string cygongxu_login = row["cygongxu_login"].ToString();
                                        if (cygongxu_login != "0" && loginAdd.FindIndex(a => a == cygongxu_login.ToString()) == -1)
                                        {
                                            loginAdd.Add(cygongxu_login.ToString());
                                        }
                                        break;
                                    }

                                }
                            }
                        }

                    }
                    else
                    {
                        //加单
                        if (cygoods_pkgflg == 1 && cygoods_type == 1)
                        {
                            //规格 加一条标记记录
                            cygoodsList.Add(new Dictionary<string, object>(){
                                {"cygoods_id",0},
                                {"cygoods_idapi",cygoods_idapi},
                                {"cygoods_type",cygoods_type},
                                {"cygoods_goodsname",cygoods_goodsname},
                                {"cygoods_shunxu",cygoods_shunxu},
                                {"cygoods_serveway",cygoods_serveway},
                                {"cygoods_servewaydate",cygoods_servewaydate},
                                {"goods_timestr",cygoods_timestr},
                                {"goods_pointstr", cygoods_pointstr},
                                {"cygoods_numbetrue",(cygoods_type==1)?item["goods_numbe"]:0},
                                {"cygoods_goodsbianhao",""},

                                {"cygoods_cyorder",0},

                                {"cygoods_area",0},
                                {"cygoods_saletype","" },
                                {"cygoods_kds",0 },
                                {"cygoods_areaname","" }
                            });
                        }
                        else if (cygoods_type == 1)
                        {
                            // Per-item defaults: person, login and process id stay "0" for a
                            // candidate that gets no assignment.
                            object cygongxu_person = "0";
                            object cygongxu_login = "0";
                            object cygoods_gongxu = "0";
                            string cygoods_id = "0";
                            List<Dictionary<string, object>> isokpersonList = new List<Dictionary<string, object>>();

                            // loginList is narrowed in place to terminals matching the order's
                            // sale type, and also by area when the order has one. Repeating the
                            // same filter for later entries leaves the list unchanged, but every
                            // later goodsvideo lookup sees only the narrowed list.
                            loginList = loginList.FindAll(a => (a["login_saletype"].ToString() == "" || a["login_saletype"].ToString().Contains("," + cyorder_saletype + ",")));//类别
                            if (cyorder_area != "0")
                            {
                                loginList = loginList.FindAll(a => (a["login_areas"].ToString() == "" || a["login_areas"].ToString().Contains("," + cyorder_area + ",")));//区域
                            }
                            // People are narrowed by sale type the same way. isokPersonList2 keeps
                            // this narrowed content for the person-name lookups done during
                            // printing.
                            isokPersonList2 = isokPersonList2.FindAll(a => (a["person_saletype"].ToString() == "" || a["person_saletype"].ToString().Contains("," + cyorder_saletype + ",")));//类别

                            // Terminal candidates are searched per method name split on '|',
                            // stopping at the first name that yields any. With an empty method, a
                            // single search runs with the empty string.
                            var isokperson = new List<ReturnModel>();
                            if (cygoods_method.ToString().Length > 0)
                            {
                                string[] cygoods_method2 = cygoods_method.ToString().Split('|');
                                for (int i = 0; i < cygoods_method2.Length; i++)
                                {
                                    isokperson = KdsFBLL.PersonFindByKds3(kdsList, kdsgoods1List, kdsgoods2List, kdsgoods3List, goods_id, goods_cate2, cygoods_method2[i].Trim(), loginList, isokPersonList2, kdspersonList, 0, cyorder_saletype);
                                    if (isokperson.Count > 0) break;
                                }
                            }
                            else
                                isokperson = KdsFBLL.PersonFindByKds3(kdsList, kdsgoods1List, kdsgoods2List, kdsgoods3List, goods_id, goods_cate2, cygoods_method.ToString(), loginList, isokPersonList2, kdspersonList, 0, cyorder_saletype);
                            // With no candidate the entry is skipped entirely, and no row, step or
                            // notification is produced for it.
                            if (isokperson.Count==0)
                                continue;               
                            // One goodsbianhao links every row created for this entry. The rush,
                            // serve-start, transfer and quantity paths use it to update those rows
                            // as a group.
                            string cygoods_goodsbianhao = Utils.CreateID;
                            // Counts this entry's candidates so that each created row gets its own
                            // client id.
                            int cygoodsAdd = 0;//同商品加菜数据量 用于区分客户端ID
                            foreach (ReturnModel item2 in isokperson)
                            {
                                cygoodsAdd++;
                                // num counts candidates across all entries, including ones whose
                                // insert later fails.
                                num++;
                                cygongxu_person = "0";
                                cygongxu_login = "0";
                                cygoods_gongxu = "0";

                                Dictionary<string, object> cyorderAdd = new Dictionary<string, object>();

                                cyorderAdd["cygoods_company"] = company;
                                cyorderAdd["cygoods_store"] = store;

                                // The first row keeps the client id and later rows get a suffix:
                                // client id "88" with three candidates yields "88", "88_2" and
                                // "88_3".
                                cyorderAdd["cygoods_idapi"] = (cygoodsAdd == 1 ? cygoods_idapi : (cygoods_idapi + "_" + cygoodsAdd.ToString()));
                                cyorderAdd["cygoods_api"] = cyorder_api;
                                cyorderAdd["cygoods_cyorder"] = cyorder_id;
                                // The entry's datetime is stored as text with milliseconds and
                                // reused as the serve date and due-time base for released items.
                                cyorderAdd["cygoods_adddate"] = Convert.ToDateTime(item["datetime"]).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                cyorderAdd["cygoods_type"] = cygoods_type;
                                cyorderAdd["cygoods_goodsapi"] = item["goods_idapi"];
                                cyorderAdd["cygoods_goods"] = goods_id;
                                cyorderAdd["cygoods_goodscate2"] = goods_cate2;

                                cyorderAdd["cygoods_goodsname"] = cygoods_goodsname;
                                cyorderAdd["cygoods_goodstype"] = 1;
                                cyorderAdd["cygoods_numbe"] = (cygoods_type == 1) ? item["goods_numbe"] : Convert.ToDecimal(item["goods_numbeback"]);//点餐 退单
                                cyorderAdd["cygoods_numbetrue"] = (cygoods_type == 1) ? item["goods_numbe"] : 0;
                                cyorderAdd["cygoods_unitnumbe"] = 0;
                                cyorderAdd["cygoods_backorder"] = 0;
                                cyorderAdd["cygoods_memo"] = itememo + cygoods_memo;
                                cyorderAdd["cygoods_method"] = cygoods_method;
                                cyorderAdd["cygoods_unitname"] = cygoods_unitname;
                                cyorderAdd["cygoods_unitname2"] = "";
                                cyorderAdd["cygoods_sizename"] = cygoods_sizename;
                                cyorderAdd["cygoods_addtype"] = addtype;
                                cyorderAdd["cygoods_addbianhao"] = item["addtype"];
                                cyorderAdd["cygoods_pkgflg"] = cygoods_pkgflg;
                                cyorderAdd["cygoods_pkgparent"] = cygoods_pkgparent;
                                cyorderAdd["cygoods_pkgname"] = cygoods_pkgname;

                                cyorderAdd["cygoods_order"] = item["addtype"];
                                cyorderAdd["cygoods_haston_numbe"] = 0;

                                cyorderAdd["cygoods_serveway"] = cygoods_serveway;
                                // A released item (serveway 0) is served from its add time and
                                // falls due cygoods_time minutes later: 12:00:00.000 with 20 gives
                                // 12:20:00.000. A held item keeps the DBNull serve date and gets
                                // no due time.
                                if (cygoods_serveway != 1)
                                {
                                    cyorderAdd["cygoods_servewaydate"] = cyorderAdd["cygoods_adddate"];
                                    if (cygoods_time > 0)
                                        cyorderAdd["cygoods_fdate"] = Convert.ToDateTime(cyorderAdd["cygoods_adddate"]).AddMinutes(cygoods_time).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                }
                                else
                                {
                                    cyorderAdd["cygoods_servewaydate"] = cygoods_servewaydate;
                                }

                                cyorderAdd["cygoods_areaparent"] = cyorder_areaparent;
                                cyorderAdd["cygoods_areaname"] = cyorder_areaname;
                                cyorderAdd["cygoods_areaname2"] = cyorder_areaname;

                                cyorderAdd["cygoods_renshu"] = cyorder_renshu;
                                cyorderAdd["cygoods_saletype"] = cyorder_saletype;

                                cyorderAdd["cygoods_area"] = cyorder_area;

                                cyorderAdd["cygoods_statu"] = 0;
                                cyorderAdd["cygoods_barcode"] = "";
                                cyorderAdd["cygoods_shiduan"] = cyorder_shiduan;
                                cyorderAdd["cygoods_member"] = cyorder_member;
                                cyorderAdd["cygoods_shunxu"] = cygoods_shunxu;

                                cyorderAdd["cygoods_areacatetime"] = cyorder_areacatetime;
                                cyorderAdd["cygoods_time"] = cygoods_time;
                                cyorderAdd["cygoods_shunxutrue"] = 0;

                                cyorderAdd["cygoods_goodsbianhao"] = cygoods_goodsbianhao;
                                // Only the first row of the group carries goodsflg 1, which
                                // transfer and rush matching require.
                                cyorderAdd["cygoods_goodsflg"] = (cygoodsAdd == 1 ? 1 : 0);
                                cyorderAdd["cygoods_price"] = cygoods_price;
                                cyorderAdd["cygoods_pingjia"] = 0;
                                cyorderAdd["cygoods_pingjiamemo"] = "";

                                // Code combines a fresh Utils.CreateID value with the store id
                                // passed through Utils.fillZero with width 6. It becomes the row's
                                // cygoods_bianhao and its step's cygongxu_cygoodsbianhao.
                                string Code = Utils.CreateID + Utils.fillZero((store_info["store_id"].ToString()), 6);
                                cyorderAdd["cygoods_bianhao"] = Code;
                                cyorderAdd["cygoods_isupload"] = 0;

                                //2020-05-13 加字段长度说明
                                if (cyorderAdd["cygoods_unitname"].ToString().Length > 5)
                                {
                                    // Before the insert, unit and size names are cut to 5
                                    // characters, and method and memo to 50.
                                    cyorderAdd["cygoods_unitname"] = cyorderAdd["cygoods_unitname"].ToString().Substring(0, 5);
                                }
                                if (cyorderAdd["cygoods_unitname2"].ToString().Length > 5)
                                {
                                    cyorderAdd["cygoods_unitname2"] = cyorderAdd["cygoods_unitname2"].ToString().Substring(0, 5);
                                }
                                if (cyorderAdd["cygoods_sizename"].ToString().Length > 5)
                                {
                                    cyorderAdd["cygoods_sizename"] = cyorderAdd["cygoods_sizename"].ToString().Substring(0, 5);
                                }
                                if (cyorderAdd["cygoods_method"].ToString().Length > 50)
                                {
                                    cyorderAdd["cygoods_method"] = cyorderAdd["cygoods_method"].ToString().Substring(0, 50);
                                }
                                if (cyorderAdd["cygoods_memo"].ToString().Length > 50)
                                {
                                    cyorderAdd["cygoods_memo"] = cyorderAdd["cygoods_memo"].ToString().Substring(0, 50);
                                }

                                // The candidate's attr becomes the row's kds value. Its process id
                                // comes from data["kdsperson_gongxu"], unless the candidate has
                                // code 999 or empty data, either of which gives 0.
                                cyorderAdd["cygoods_kds"] = item2.attr;
                                cyorderAdd["cygoods_gongxu"] = item2.code == 999 || ((Dictionary<string, object>)item2.data).Count <= 0 ? 0 : ((Dictionary<string, object>)item2.data)["kdsperson_gongxu"];
                                
                                // A null id skips the rest of this candidate, so no cache row,
                                // step, notification or print row is made for it.
                                cygoods_id = tshelper.Insert(cyorderAdd, "db_cygoods", "cygoods_id");
                                if ((cygoods_id == null))
                                    continue;
                                cyorderAdd["cygoods_id"] = cygoods_id;    //获取新增菜品ID 
                                
                                // Cache row mirroring the insert, including goods_timestr and
                                // goods_pointstr. Later entries can find it as a parent or an
                                // existing item, and the reorder step can give it a position and
                                // build its step.
                                cygoodsList.Add(new Dictionary<string, object>(){
                                    {"cygoods_id",cygoods_id},
                                    {"cygoods_idapi",(cygoodsAdd == 1 ? cygoods_idapi : (cygoods_idapi + "_" + cygoodsAdd.ToString()) )},
                                    {"cygoods_type",cygoods_type},
                                    {"cygoods_goodsname",cyorderAdd["cygoods_goodsname"]},
                                    {"cygoods_shunxu",cyorderAdd["cygoods_shunxu"]},
                                    {"cygoods_serveway",cyorderAdd["cygoods_serveway"]},
                                    {"cygoods_servewaydate",cyorderAdd["cygoods_servewaydate"]},
                                    {"goods_timestr",cygoods_timestr},
                                    {"goods_pointstr", cygoods_pointstr},
                                    {"cygoods_numbetrue",cyorderAdd["cygoods_numbetrue"]},
                                    {"cygoods_goodsbianhao",cyorderAdd["cygoods_goodsbianhao"]},

                                    {"cygoods_area",cyorderAdd["cygoods_area"]},
                                    {"cygoods_saletype",cyorderAdd["cygoods_saletype"] },
                                    {"cygoods_kds",cyorderAdd["cygoods_kds"] },

                                    {"cygoods_cyorder",cyorder_id},
                                    {"cygoods_areaname",cyorder_areaname }
                                });
                                //自动分配工序工位

                                var isfinish = false;

                                // Candidate people for the terminal are narrowed by their product,
                                // category and method mappings. A candidate with code 999 skips
                                // assignment and marks the item finished.
                                isokpersonList = item2.list;
                                if (!(item2.code == 999))
                                {
                                    isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, PersonGoods1List, PersonGoods2List, PersonGoods3List, goods_id, goods_cate2, cygoods_method.ToString());
                                    // When nobody fits and the current step has kdsperson_isfinish
                                    // "1", PersonFindByKds2 is called with cunstep2 = 0, 1, 2 and
                                    // so on.
                                    if (isokpersonList.Count == 0 && ((Dictionary<string, object>)item2.data)["kdsperson_isfinish"].ToString() == "1")
                                    {
                                        //推进下一步判断
                                        int cunstep2 = 0;
                                        int nums2 = 0;
                                        while (true)
                                        {
                                            // At most 20 calls are made. The loop stops on a
                                            // result with a fitting person or with
                                            // kdsperson_isfinish "0", adopting that result's data.
                                            // It also stops on a result with code 999, which keeps
                                            // the previous data.
                                            nums2++;
                                            ReturnModel item3 = KdsFBLL.PersonFindByKds2(item2.attr, loginList, isokPersonList2, kdspersonList, 0, cunstep2, cyorder_saletype);
                                            isokpersonList = item3.list;
                                            if (!(item3.code == 999))
                                            {
                                                isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, PersonGoods1List, PersonGoods2List, PersonGoods3List, goods_id, goods_cate2, cygoods_method.ToString());
                                                if (isokpersonList.Count > 0 || ((Dictionary<string, object>)item3.data)["kdsperson_isfinish"].ToString() == "0")
                                                {
                                                    item2.data = item3.data;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                break;
                                            }

                                            if (nums2 >= 20)
                                            {
                                                break;
                                            }
                                            cunstep2++;
                                        }
                                    }

                                    if (isokpersonList.Count > 0)
                                    {
                                        // Least-loaded choice: each candidate's open steps in
                                        // cygongxuList are counted and the smallest count wins,
                                        // with ties keeping the earliest candidate. Counts of 3,
                                        // 1, 1 choose the second. k starts at -1, so the first
                                        // candidate is taken as the initial best.
                                        int cunsl2 = 0;
                                        int k = -1;
                                        for (int i = 0; i < isokpersonList.Count; i++)
                                        {
                                            int sl = cygongxuList.FindAll(a => a["cygongxu_person"].ToString() == isokpersonList[i]["person_id"].ToString()).Count;
                                            if (sl < k || k == -1)
                                            {
                                                k = sl;
                                                cunsl2 = i;
                                            }
                                        }
                                        // The chosen person's id and login go onto the step, while
                                        // the process id comes from the candidate's step data.
                                        cygongxu_person = isokpersonList[cunsl2]["person_id"];
                                        cygongxu_login = isokpersonList[cunsl2]["person_login"];
                                        cygoods_gongxu = ((Dictionary<string, object>)item2.data)["kdsperson_gongxu"];

                                    }
                                    else if (((Dictionary<string, object>)item2.data).Count > 0)
                                    {
                                        // With no person found, the step still records the process
                                        // id and stays unassigned.
                                        cygoods_gongxu = ((Dictionary<string, object>)item2.data)["kdsperson_gongxu"];
                                    }

                                    // isfinish is false on this path, so every candidate whose
                                    // code is not 999 gets a buffered step row.
                                    if (!isfinish)
                                    {
                                        Dictionary<string, object> cygongxuAdd = new Dictionary<string, object>();
                                        cygongxuAdd["cygongxu_company"] = company;
                                        cygongxuAdd["cygongxu_store"] = store;

                                        cygongxuAdd["cygongxu_cyorder"] = cyorder_id;
                                        cygongxuAdd["cygongxu_cygoods"] = cygoods_id;
                                        cygongxuAdd["cygongxu_cygoodsbianhao"] = Code;
                                        cygongxuAdd["cygongxu_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");

                                        cygongxuAdd["cygongxu_numbe"] = (cygoods_type == 1) ? item["goods_numbe"] : item["goods_numbeback"];
                                        cygongxuAdd["cygongxu_numbetrue"] = (cygoods_type == 1) ? item["goods_numbe"] : 0;
                                        cygongxuAdd["cygongxu_unitnumbe"] = 0;

                                        // cygongxu_step comes from the candidate's data["index"],
                                        // which the step search above may have replaced.
                                        cygongxuAdd["cygongxu_step"] = ((Dictionary<string, object>)item2.data)["index"];
                                        cygongxuAdd["cygongxu_person"] = cygongxu_person;
                                        cygongxuAdd["cygongxu_login"] = cygongxu_login;
                                        cygongxuAdd["cygongxu_gongxu"] = cygoods_gongxu;
                                        // Unassigned steps (person "0") get statu 2 and assigned
                                        // ones get 0. Only statu 0 steps are loaded as open steps
                                        // by the queries above.
                                        cygongxuAdd["cygongxu_statu"] = cygongxu_person.ToString() == "0" ? 2 : 0;

                                        // This cache entry counts toward later least-loaded
                                        // choices in the same request, spreading successive items
                                        // across people.
                                        cygongxuList.Add(new Dictionary<string, object>(){
                                            {"cygongxu_person",cygongxu_person},
                                            {"cygongxu_cygoods",cygoods_id},
                                            {"cygongxu_login",cygongxu_login}
                                        });

                                        // Buffered, not inserted yet. The reorder step may rebuild
                                        // the row through KdsBLL.CreateCygongxuInfo before the
                                        // batch insert.
                                        cygongxuListAdd.Add(cygongxuAdd);

                                        // Step fields are copied onto the item dictionary, so the
                                        // print row built after the commit carries the person,
                                        // login and process.
                                        cyorderAdd["cygongxu_numbetrue"] = cygongxuAdd["cygongxu_numbetrue"];
                                        cyorderAdd["cygongxu_unitnumbe"] = cygongxuAdd["cygongxu_unitnumbe"];
                                        cyorderAdd["cygongxu_person"] = cygongxuAdd["cygongxu_person"];
                                        cyorderAdd["cygongxu_login"] = cygongxuAdd["cygongxu_login"];
                                        cyorderAdd["cygongxu_gongxu"] = cygongxuAdd["cygongxu_gongxu"];
                                        cyorderAdd["cygongxu_gongxu2"] = 0;
                                        // Only items with a buffered step reach the print list;
                                        // items finished through code 999 do not.
                                        printList.Add(cyorderAdd);
                                    }
                                }
                                else
                                {
                                    // Code 999 marks the item finished: its row is set to statu 1
                                    // with the database's current time, and no step is created.
                                    isfinish = true;
                                }

                                if (isfinish)
                                {
                                    tshelper.ExecuteNonQuery(
                                        "update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_id=@cygoods_id",
                                        new IDbDataParameter[]{
                                        DBHelper.CreateParameter("cygoods_id",DbType.Int32,cygoods_id)
                                        }
                                    );
                                }

                                //通知工序打印
                                if (cygongxu_login.ToString() != "0" && loginAdd.FindIndex(a => a == cygongxu_login.ToString()) == -1)
                                {
                                    // Terminals with login "0" are not notified.
                                    loginAdd.Add(cygongxu_login.ToString());
                                }


                                // New items only add matching displays to tvloginAdd; they produce
                                // no text entries.
                                foreach (Dictionary<string, object> loginInfo in tvloginList)
                                {
                                    if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cyorderAdd["cygoods_saletype"].ToString() + ",")) && ((loginInfo["login_areas"].ToString() == "" || cyorderAdd["cygoods_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + cyorderAdd["cygoods_area"]?.ToString() + ",")) && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cyorderAdd["cygoods_kds"].ToString() + ",")))
                                    {
                                        if (tvloginAdd.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                        {
                                            tvloginAdd.Add(loginInfo["login_id"].ToString());
                                        }
                                    }


                                }
                            }
                        }
                        else if (cygoods_type == 2)
                        {
                            // Returns match the first type-1 row with this client id and a
                            // positive numbetrue.
                            int cygoodsListIndex = cygoodsList.FindIndex(a => a["cygoods_idapi"].ToString() == item["idapi"].ToString() && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1);
                            if (cygoodsListIndex > -1)
                            {
                                // goods_numbe is the quantity that remains. With numbetrue 3 and
                                // goods_numbe 1, the difference is 2: every group row is set to 1,
                                // and the open step records 2 in cygongxu_numbebackongx. A
                                // difference of 0 or less changes nothing.
                                decimal cygoods_numberback = Convert.ToDecimal(cygoodsList[cygoodsListIndex]["cygoods_numbetrue"]) - Convert.ToDecimal(item["goods_numbe"]);
                                if (cygoods_numberback > 0)
                                {
                                    string cygoods_goodsbianhao = cygoodsList[cygoodsListIndex]["cygoods_goodsbianhao"].ToString();
                                    List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1);
                                    for (int cygoodsListIndex2 = 0; cygoodsListIndex2 < cygoodsList2.Count; cygoodsListIndex2++)
                                    {
                                        string cygoods_id = cygoodsList2[cygoodsListIndex2]["cygoods_id"].ToString();

                                        // FindAll returns the same dictionary objects held in
                                        // cygoodsList, so this also updates the cache seen by
                                        // later entries.
                                        cygoodsList2[cygoodsListIndex2]["cygoods_numbetrue"] = Convert.ToDecimal(item["goods_numbe"]);

                                        tshelper.ExecuteNonQuery(
                                            "update db_cygoods set cygoods_numbetrue=@cygoods_numbetrue where cygoods_id=@cygoods_id",
                                            new IDbDataParameter[]{
                                                DBHelper.CreateParameter("cygoods_id",DbType.Int32,cygoods_id),
                                                DBHelper.CreateParameter("cygoods_numbetrue",DbType.Decimal,item["goods_numbe"]),
                                            }
                                        );
                                        //通知工序打印
                                        DataTable dataTable = tshelper.ExecuteReader(
                                            "update db_cygongxu set cygongxu_numbetrue=@cygongxu_numbetrue output inserted.cygongxu_id,inserted.cygongxu_person,inserted.cygongxu_login,inserted.cygongxu_gongxu,inserted.cygongxu_step,inserted.cygongxu_statu where cygongxu_cygoods=@cygongxu_cygoods",
                                            new IDbDataParameter[]{
                                                DBHelper.CreateParameter("cygongxu_cygoods",DbType.Int32,cygoods_id),
                                                DBHelper.CreateParameter("cygongxu_numbetrue",DbType.Decimal,item["goods_numbe"])
                                            }
                                        );
                                        foreach (DataRow row in dataTable.Rows)
                                        {
                                            if (row["cygongxu_statu"].ToString() == "0")
                                            {
                                                // The first open step of each row records the
                                                // returned amount and supplies the terminal and the
                                                // text.
                                                tshelper.ExecuteReader(
                                                    "update db_cygongxu set cygongxu_numbebackongx=@cygongxu_numbebackongx where cygongxu_id=@cygongxu_id",
                                                    new IDbDataParameter[]{
                                                        DBHelper.CreateParameter("cygongxu_id",DbType.Int32,row["cygongxu_id"]),
                                                        DBHelper.CreateParameter("cygongxu_numbebackongx",DbType.Decimal,cygoods_numberback)
                                                    }
                                                );

                                                // Login "0" is kept out of loginAdd, but the text
                                                // entry below is still added with it.
                                                string cygongxu_login = row["cygongxu_login"].ToString();
                                                if (cygongxu_login != "0" && loginAdd.FindIndex(a => a == cygongxu_login.ToString()) == -1)
                                                {
                                                    loginAdd.Add(cygongxu_login.ToString());
                                                }


                                                int goodsvideo = 1;
                                                int loginListIndex = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                                if (loginListIndex > -1)
                                                {
                                                    string[] loginset = loginList[loginListIndex]["login_kdsset"].ToString().Split('@');
                                                    if (loginset.Length > 8)
                                                    {
                                                        goodsvideo = Convert.ToInt16(loginset[8]);
                                                    }
                                                }
                                                textList.Add(new Dictionary<string, object>() {
                                                    {"areanameold",cygoodsList2[cygoodsListIndex2]["cygoods_areaname"]},
                                                    {"areaname",cygoodsList2[cygoodsListIndex2]["cygoods_areaname"]},
                                                    {"goodsname",cygoodsList2[cygoodsListIndex2]["cygoods_goodsname"]},
                                                    {"login",cygongxu_login},
                                                    {"goodsvideo",goodsvideo}
                                                });

                                                break;
                                            }

                                        }
                                    }

                                    foreach (Dictionary<string, object> loginInfo in tvloginList)
                                    {
                                        // Displays are matched on the first matched row's values,
                                        // as in the rush path.
                                        if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[cygoodsListIndex]["cygoods_saletype"].ToString() + ",")) && ((loginInfo["login_areas"].ToString() == "" || cygoodsList[cygoodsListIndex]["cygoods_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[cygoodsListIndex]["cygoods_area"]?.ToString() + ",")) && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[cygoodsListIndex]["cygoods_kds"].ToString() + ",")))
                                        {
                                            if (tvloginAdd.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                            {
                                                tvloginAdd.Add(loginInfo["login_id"].ToString());
                                            }
                                            int goodsvideo = 1;
                                            string[] loginset = loginInfo["login_kdsset"].ToString().Split('@');
                                            if (loginset.Length > 8)
                                            {
                                                goodsvideo = Convert.ToInt16(loginset[8]);
                                            }
                                            textList.Add(new Dictionary<string, object>() {
                                                {"areanameold",cygoodsList[cygoodsListIndex]["cygoods_areaname"]},
                                                {"areaname",cygoodsList[cygoodsListIndex]["cygoods_areaname"]},
                                                {"goodsname",cygoodsList[cygoodsListIndex]["cygoods_goodsname"]},
                                                {"login",loginInfo["login_id"].ToString()},
                                                {"goodsvideo",goodsvideo}
                                            });
                                        }


                                    }
                                    // One "-1" entry is added per return that changed a quantity.
                                    textList.Add(new Dictionary<string, object>() {
                                        {"areanameold",cygoodsList[cygoodsListIndex]["cygoods_areaname"]},
                                        {"areaname",cygoodsList[cygoodsListIndex]["cygoods_areaname"]},
                                        {"goodsname",cygoodsList[cygoodsListIndex]["cygoods_goodsname"]},
                                        {"login","-1"},
                                        {"goodsvideo",1}
                                    });
                                }

                            }
                        }
                    }
                }

                // Reordering and the batch insert of buffered steps happen only for ordertype "点单"
                // or "加单" with item entries; the buffered step rows are inserted only inside this
                // block.
                if (list.Count > 0 && (ordertype == "点单" || ordertype == "加单"))
                {

                    //因为工序有做过划菜的操作（对提早做完的菜重设 cyorder_servewaydate），所以这里数据进行一次排序后自动更新菜品顺序
                    cygoodsList = cygoodsList.OrderBy(a => a["cygoods_servewaydate"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(a["cygoods_servewaydate"])).ThenBy(a => Convert.ToInt16(a["cygoods_shunxu"])).ThenBy(a => (Convert.ToInt32(a["cygoods_id"]))).ToList();
                    int cygoodsnumber = 0;
                    int cygoodsshunxuindex = 0;
                    int shunxutruenum = 0;
                    int cyordertime2 = 0;
                    string cyorderTimeUpdateStr = "";
                    List<IDbDataParameter> cyorderParameters = new List<IDbDataParameter>();
                    // Walks the sorted items and assigns cygoods_shunxutrue positions.
                    // cyordertime2 keeps the value computed for the last positive-order item.
                    foreach (Dictionary<string, object> item in cygoodsList)
                    {
                        cygoodsnumber++;
                        int shunxutrue = 0;
                        // Items with a positive order get consecutive positions: with areacatetime
                        // 5, three such items get positions 1, 2 and 3, and cyordertime2 ends at
                        // 15. An order of -1 forces position 1 and a cygoods_areacatetime of 10.
                        // An order of 0 leaves the position at 0 and writes nothing.
                        if (Convert.ToInt16(item["cygoods_shunxu"]) > 0)
                        {
                            //菜品出菜顺序
                            cygoodsshunxuindex++;
                            shunxutrue = cygoodsshunxuindex;
                            //菜品上菜时间=顺序*每小份菜上菜时间 （分钟）
                            cyordertime2 = shunxutrue * cyorder_areacatetime;

                            tshelper.ExecuteNonQuery(
                                "update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue where cygoods_id=@cygoods_id",
                                new IDbDataParameter[]{
                                        DBHelper.CreateParameter("cygoods_id",DbType.Int32,item["cygoods_id"]),
                                        DBHelper.CreateParameter("cygoods_shunxutrue",DbType.Int16,shunxutrue)
                                }
                            );
                        }
                        else if (Convert.ToInt16(item["cygoods_shunxu"]) == -1)
                        {
                            shunxutruenum++;
                            shunxutrue = 1;
                            tshelper.ExecuteNonQuery(
                                "update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue,cygoods_areacatetime=10 where cygoods_id=@cygoods_id",
                                new IDbDataParameter[]{
                                        DBHelper.CreateParameter("cygoods_id",DbType.Int32,item["cygoods_id"]),
                                        DBHelper.CreateParameter("cygoods_shunxutrue",DbType.Int16,shunxutrue),
                                }
                            );
                        }

                        // Only cache rows added in this request carry goods_timestr, so rows
                        // loaded from the database do not look up a buffered step.
                        if (item.ContainsKey("goods_timestr"))
                        {
                            //菜品工序工位顺序
                            int indexadd = cygongxuListAdd.FindIndex(a => a["cygongxu_cygoods"].ToString() == item["cygoods_id"].ToString());
                            if (indexadd > -1)
                            {
                                int cygongxu_type = 0;
                                // The process type decides the position passed on. gongxu_type1 1
                                // passes the position itself; any other type passes 0 for
                                // unpositioned items and 1 otherwise.
                                int gongxuListIndex=gongxuList.FindIndex(a=>a["gongxu_id"].ToString()== cygongxuListAdd[indexadd]["cygongxu_gongxu"].ToString());
                                if (gongxuListIndex > -1)
                                {
                                    cygongxu_type = Convert.ToInt16(gongxuList[gongxuListIndex]["gongxu_type1"]);
                                }

                                // KdsBLL.CreateCygongxuInfo returns the step row to store. It is
                                // built from the buffered row, the serve way, the time and point
                                // strings and the position.
                                cygongxuListAdd[indexadd] = KdsBLL.CreateCygongxuInfo(
                                    cygongxuListAdd[indexadd],
                                    item["cygoods_serveway"].ToString(),
                                    item["goods_timestr"].ToString(),
                                    item["goods_pointstr"].ToString(),
                                    cygongxu_type==1?shunxutrue: (shunxutrue==0?0:1)
                                );
                            }
                        }

                    }// end foreach (Dictionary<string, object> item in cygoodsList)

                    // Fallbacks apply when no positive-order item produced a time: first the
                    // area's cyorder_time, then the store's store_cyordertime. For example,
                    // areacatetime 0 with an area time of 25 gives 25.
                    if (cyordertime2 == 0)
                    {
                        //整单无快菜
                        cyordertime2 = cyorder_time;
                    }
                    if (cyordertime2 == 0)
                    {
                        //门店默认“上菜等待时间”
                        cyordertime2 = Convert.ToInt16(store_info["store_cyordertime"]);
                    }
                    //2020-8-13 修正KDS默认计算错误

                    cyorderParameters.Add(DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorder_id));
                    // The order time is written on every pass through this block; the serve-date
                    // clause is appended only when needed.
                    cyorderParameters.Add(DBHelper.CreateParameter("cyorder_time", DbType.Int16, cyordertime2));

                    //只有在待起菜时修改“第一次下单时间”
                    if (cyorder_servewaydate == DBNull.Value && cygoodsList.FindIndex(a => Convert.ToInt32(a["cygoods_id"]) > 0 && Convert.ToInt16(a["cygoods_shunxu"]) > -1 && a["cygoods_serveway"].ToString() != "1") > -1)
                    {

                        // Sets the order's serve date from the first item entry when it is still
                        // DBNull and some cached item with an id above 0 and an order other than
                        // -1 is released.
                        cyorder_servewaydate = list[0]["datetime"];
                        cyorderTimeUpdateStr += ",cyorder_servewaydate=@cyorder_servewaydate";
                        cyorderParameters.Add(DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, list[0]["datetime"]));
                    }

                    tshelper.ExecuteNonQuery("update db_cyorder set cyorder_time=@cyorder_time" + cyorderTimeUpdateStr + " where cyorder_id=@cyorder_id", cyorderParameters.ToArray());

                    if (cygongxuListAdd.Count > 0)
                    {
                        // All buffered steps are inserted together inside the second transaction.
                        tshelper.Inserts(cygongxuListAdd, "db_cygongxu");
                    }

                }

                // Commits every item and step change of this request.
                tshelper.TSCommit();
                var duration = (DateTime.Now - logtime).TotalMilliseconds;
                // The logged count uses list3 when it has entries, and list otherwise.
                int ordercount = (list3 != null && list3.Count > 0) ? list3.Count : list.Count();
                logText += DateTime.Now.ToString("mm:ss.fff") + "完成" + duration.ToString("F0") + " | " + ordertype + ":" + ordercount.ToString() + " | ordersh:" + store_info["store_name"].ToString();
                // Runs slower than 2000 ms are logged with the store name and ordertype.
                if (duration > 2000)
                {
                    Log.WriteSysLog(logText);
                }

            }
            catch (Exception ex)
            {
                // On failure, the partial timing text, the exception and the entry count are
                // logged, and then every item and step change is rolled back.
                Log.WriteSysLog(logText);
                int ordercount = (list3 != null && list3.Count > 0) ? list3.Count : list.Count();
                Log.WriteSysLog("42005\t" + ex.ToString() + "|" + store_info["store_name"].ToString() + " | " + ordertype + ":" + ordercount.ToString());
                tshelper.TSRollback();

                resultList["code"] = "42005";
                resultList["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(resultList);
            }

            // Print formatting runs after both commits, so a failure here returns 42005 even
            // though the data changes are already stored.
            try {

                //打印格式化
                foreach (Dictionary<string, object> item in printList)
                {
                    // KdsBLL.PrintSearch with type 1 returns the print targets for the item; items
                    // with none are left out of gongxulist.
                    List<Dictionary<string, object>> printToMainList = KdsBLL.PrintSearch(datas_index, company, store, item, 1);
                    if (printToMainList.Count > 0)
                    {
                        // code is the item id passed through Utils.fillZero with width 8.
                        // gongxu_name and person_name are set only when the process or person is
                        // found, and the second names stay empty.
                        item["code"] = Utils.fillZero(item["cygoods_id"].ToString(), 8);
                        item["url"] = "";
                        item["printtype"] = "1";
                        item["printlist"] = printToMainList;

                        int indexG = gongxuList.FindIndex(info => info["gongxu_id"].ToString() == item["cygongxu_gongxu"].ToString());
                        if(indexG>-1)
                            item["gongxu_name"] = gongxuList[indexG]["gongxu_name"];

                        item["gongxu_name2"] = "";

                        int indexP = isokPersonList2.FindIndex(info => info["person_id"].ToString() == item["cygongxu_person"].ToString());
                        if (indexP > -1)
                            item["person_name"] = isokPersonList2[indexP]["person_name"];

                        item["person_name2"] = "";
                        printList2.Add(item);

                    }
                }

                // Serve-start print for the three serve-start ordertypes, built from the
                // printList3 of the last "起菜" entry. An empty search result adds nothing.
                if (ordertype == "起菜单" || ordertype == "类别起菜单" || ordertype== "整桌起菜")
                {

                    List<Dictionary<string, object>> printToMainList = KdsBLL.PrintSearch2(datas_index, company, store, printList3);
                    if (printToMainList.Count > 0)
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>();

                        item["code"] = "";
                        item["url"] = "";
                        item["printtype"] = "2";
                        item["cygoods_areaname"] = print2;
                        item["printlist"] = printToMainList;
                        printList2.Add(item);
                    }
                }


                // Success payload: textlist, loginlist and tvloginlist drive the notifications,
                // gongxulist carries the print rows, and the message ends with num.
                resultList["num2"] = num2;//催单数量
                resultList["textlist"] = textList;
                resultList["loginlist"] = loginAdd;
                resultList["tvloginlist"] = tvloginAdd;
                resultList["gongxulist"] = printList2;
                resultList["message"] = "同步成功" + num;
                return JsonConvert.SerializeObject(resultList);

            }
            catch (Exception ex)
            {
                Log.WriteSysLog("42005\t" + ex.ToString() + "|" + store);
                resultList["code"] = "42005";
                resultList["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(resultList);
            }
        }



    }
}
