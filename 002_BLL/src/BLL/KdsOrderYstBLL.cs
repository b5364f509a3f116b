/*
 * Handles one kitchen-display sync request from the "yst" order source. It parses a JSON body,
 * checks the store row, and finds or creates the db_cyorder row keyed by the incoming bianhao.
 * Depending on ordertype, it then edits existing db_cygoods and db_cygongxu rows (dish swaps,
 * table moves, starting, hurrying, returns), and for each new dish line it inserts goods rows and
 * queues kitchen tasks for the least-loaded matching person. Two TSHelper scopes run in order: ts
 * for the order header, then ts2 for all goods and task writes, each committed on success or
 * rolled back on exception. Print jobs are resolved only after ts2 commits, and the reply carries
 * screen notices, affected login ids, TV login ids and print jobs.
 */
using Newtonsoft.Json;
using CyriFen;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;

namespace BLL
{
    /// <summary>
    /// Has no fields, so each call works only from its request text and what it reads from the
    /// database.
    /// </summary>
    public class KdsOrderYstBLL
    {
        /// <summary>
        /// Takes the raw request JSON and returns a serialized result map. Its "code" stays "0" on
        /// success, or becomes 42002 for unparsable input, 40004, 40007 or 42006 for store checks,
        /// or 42005 for order, kitchen or print failures. The "message" text changes with it, and
        /// on success the map also carries textlist, loginlist, tvloginlist, gongxulist and num2.
        /// </summary>
        public static string KdsOrderYst(string requestStr)
        {
            // The map starts as success; each failure path overwrites both code and message and
            // then returns at once, so only one error is ever reported.
            Dictionary<string, Object> resultMap = new Dictionary<string, Object>();
            resultMap.Add("code", "0");
            resultMap.Add("message", "SUCCESS");
            // datas_index picks the connection in DBHelper.DBNList and the DAL target used by
            // every query below; it stays 0 when the request has no such key.
            int datas_index = 0;
            string company = "";
            string store = "";
            string ordertype = "";
            // The six lists stay null when their key is absent from the request. ssList is the
            // order header (its first element is read throughout); list holds new dish lines,
            // list2 hurry lines, list3 start lines and list5 swap or move lines.
            List<Dictionary<string, Object>> ssList = null;
            List<Dictionary<string, Object>> list = null;
            List<Dictionary<string, Object>> list2 = null;
            List<Dictionary<string, Object>> list3 = null;
            List<Dictionary<string, Object>> list4 = null;
            List<Dictionary<string, Object>> list5 = null;

            Dictionary<string, Object> requestMap = new Dictionary<string, Object>();
            try
            {
                // Deserializing into Dictionary<string, Object> leaves nested arrays as JSON
                // tokens, which is why each list below is parsed a second time from its ToString()
                // text.
                requestMap = JsonConvert.DeserializeObject<Dictionary<string, Object>>(requestStr);
                if (requestMap.ContainsKey("datas_index"))
                {
                    // Convert.ToInt16 throws for values outside the short range or non-numeric
                    // text, and that exception lands in the 42002 handler below.
                    datas_index = Convert.ToInt16(requestMap["datas_index"]);
                }
                if (requestMap.ContainsKey("company"))
                {
                    company = requestMap["company"].ToString();
                }
                if (requestMap.ContainsKey("store"))
                {
                    store = requestMap["store"].ToString();
                }
                if (requestMap.ContainsKey("ordertype"))
                {
                    ordertype = requestMap["ordertype"].ToString();
                }
                if (requestMap.ContainsKey("ssList"))
                {
                    // Each nested list is parsed only when its key exists. A key whose value is
                    // not a JSON array of objects throws here and also ends in 42002.
                    ssList = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestMap["ssList"].ToString());
                }
                if (requestMap.ContainsKey("list"))
                {
                    list = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestMap["list"].ToString());
                }
                if (requestMap.ContainsKey("list2"))
                {
                    list2 = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestMap["list2"].ToString());
                }
                if (requestMap.ContainsKey("list3"))
                {
                    list3 = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestMap["list3"].ToString());
                }
                if (requestMap.ContainsKey("list4"))
                {
                    list4 = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestMap["list4"].ToString());
                }
                if (requestMap.ContainsKey("list5"))
                {
                    list5 = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestMap["list5"].ToString());
                }
            }
            catch (Exception ex)
            {
                // Any parse failure is logged with the store value read so far, which may still be
                // empty, and the call returns before any database access.
                Log.WriteSysLog(ex.ToString() + "|" + store);
                resultMap["code"] = "42002";
                resultMap["message"] = "网关接口参数验证失败,不是有效的JSON数据格式";
                return JsonConvert.SerializeObject(resultMap);
            }

            // Reads the store row whose store_id equals the request's store, asking for the
            // columns that the checks and later steps read from the returned dictionary.
            Dictionary<string, Object> stores = DALHelp.SelectKey(datas_index, "store_id", store, "db_store", "store_id,store_kdsdate,store_cyordertime,store_name,store_mokuai,store_isok,store_enddate,store_kdstype");

            try
            {
                // A store_isok of 0 stops the request with 40004 (store closed); nothing about the
                // order is touched.
                if (Convert.ToInt16(stores["store_isok"]) == 0)
                {
                    resultMap["code"] = "40004";
                    resultMap["message"] = "门店已关闭";
                    return JsonConvert.SerializeObject(resultMap);
                }
                // An end date earlier than the current server time stops the request with 40007
                // (store expired).
                if (Convert.ToDateTime(stores["store_enddate"]) < DateTime.Now)
                {
                    resultMap["code"] = "40007";
                    resultMap["message"] = "门店已到期";
                    return JsonConvert.SerializeObject(resultMap);
                }
                // Bit value 16 of store_mokuai must be set for the KDS module. For example, 48 (32
                // + 16) passes and 32 fails with 42006.
                if (!((Convert.ToInt64(stores["store_mokuai"]) & 16L) == 16L))
                {
                    resultMap["code"] = "42006";
                    resultMap["message"] = "没有开通KDS模块";
                    return JsonConvert.SerializeObject(resultMap);
                }

                // Both timestamps are formatted to whole seconds before comparing, so 12:00:00.100
                // and 12:00:00.900 count as equal. When the last recorded store_kdsdate equals
                // this request's datetime in that sense, the thread sleeps 2000 ms before going
                // on.
                if (stores["store_kdsdate"] != DBNull.Value && Convert.ToDateTime(stores["store_kdsdate"]).ToString("yyyy-MM-dd HH:mm:ss") == Convert.ToDateTime(ssList[0]["datetime"]).ToString("yyyy-MM-dd HH:mm:ss"))
                {
                    System.Threading.Thread.Sleep(2000);
                }
                // Records this request's datetime as the store's store_kdsdate. It runs directly
                // on the DBNList connection, outside both TSHelper scopes, so later rollbacks do
                // not undo it.
                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_store set store_kdsdate=@store_kdsdate where store_id=@store_id",
                new IDbDataParameter[]{
                DBHelper.CreateParameter("store_id", DbType.Int32, store),
                DBHelper.CreateParameter("store_kdsdate", DbType.DateTime, ssList[0]["datetime"]),
                });
            }
            catch (Exception ex)
            {
                // Failures in the store checks or the store_kdsdate update are only logged,
                // together with the raw list JSON. Execution still continues into the order step
                // below.
                Log.WriteSysLog(ex.ToString() + "|" + store);
                if (requestMap.ContainsKey("list"))
                {
                    Log.WriteSysLog(requestMap["list"].ToString());
                }
            }

            // id holds the cyorder_id as text and stays "0" until an order is found or inserted.
            // The cyorder_* locals gather area and timing values that every new goods row inherits
            // later.
            string id = "0";
            TSHelper ts = new TSHelper(datas_index);
            string cyorder_shiduan = "";
            string cyorder_member = "0";
            string cyorder_area = "0";
            int cyorder_areacatetime = 0;
            int cyorder_time = 0;
            // cyorder_servewaydate stays DBNull unless the stored order already has one. Later
            // steps set the order's servewaydate only while it is still DBNull, so it is written
            // at most once per order.
            Object cyorder_servewaydate = DBNull.Value;
            // Defaults taken from the header; cyorder_adddate is replaced by the stored value when
            // the order already exists.
            DateTime cyorder_adddate = Convert.ToDateTime(ssList[0]["datetime"]);

            // areaparent comes from the request but is replaced by the area category name when a
            // new order matches a configured area.
            string addtype = ssList[0]["addtype"].ToString();
            string areaparent = ssList[0]["areaparent"].ToString();
            string saletype = ssList[0]["saletype"].ToString();
            List<Dictionary<string, Object>> cyorderList = null;
            try
            {
                // Looks for an existing order of this store with the same bianhao and api 'yst'.
                // The lookup goes through ts, so it shares the scope of the insert that may
                // follow.
                cyorderList = ts.Selects("select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='yst' and cyorder_store=@cyorder_store",
                    new IDbDataParameter[]{
                DBHelper.CreateParameter("cyorder_idapi", DbType.String, ssList[0]["bianhao"]),
                DBHelper.CreateParameter("cyorder_store", DbType.Int32, store)
                });
                // No existing order, so a new db_cyorder row is built from the header with status,
                // person, time and upload flags all set to 0.
                if (cyorderList.Count == 0)
                {
                    Dictionary<string, Object> cyorderAdd = new Dictionary<string, Object>();
                    cyorderAdd["cyorder_company"] = company;
                    cyorderAdd["cyorder_store"] = store;
                    cyorderAdd["cyorder_api"] = "yst";
                    cyorderAdd["cyorder_idapi"] = ssList[0]["bianhao"];
                    cyorderAdd["cyorder_adddate"] = cyorder_adddate;
                    cyorderAdd["cyorder_statu"] = 0;
                    cyorderAdd["cyorder_areaname"] = ssList[0]["areaname"];
                    cyorderAdd["cyorder_areaname2"] = ssList[0]["areaname"];
                    cyorderAdd["cyorder_renshu"] = ssList[0]["renshu"];
                    cyorderAdd["cyorder_saletype"] = saletype;
                    cyorderAdd["cyorder_time"] = 0;
                    cyorderAdd["cyorder_person"] = 0;
                    cyorderAdd["cyorder_isupload"] = 0;
                    // The meal period is chosen from the header's hour: 15:59 gives "午餐" and 16:00
                    // or later gives "晚餐".
                    if (Convert.ToDateTime(ssList[0]["datetime"]).Hour >= 16)
                    {
                        cyorder_shiduan = "晚餐";
                    }
                    else
                    {
                        cyorder_shiduan = "午餐";
                    }
                    cyorderAdd["cyorder_shiduan"] = cyorder_shiduan;
                    // Loads every area of this company and store with its category time fields,
                    // read with nolock.
                    List<Dictionary<string, Object>> areaList = DALHelp.Selects(datas_index, "select area_id,area_nameapi,areacate_time,areacate_cyordertime,areacate_name from db_area with (nolock) left join db_areacate with (nolock) on areacate_id=area_cate where area_company=@area_company and area_store=@area_store", new IDbDataParameter[]{
                        DBHelper.CreateParameter("area_company", DbType.Int32, company),
                        DBHelper.CreateParameter("area_store", DbType.Int32, store)
                        });
                    // The request's areaname is matched against area_nameapi. Without a match, the
                    // area stays "0", both times stay 0 and areaparent keeps the request's value.
                    int cyorder_areaindex = areaList.FindIndex((Dictionary<string, Object> areaInfo) => areaInfo["area_nameapi"].ToString() == ssList[0]["areaname"].ToString());
                    if (cyorder_areaindex > -1)
                    {
                        cyorder_area = areaList[cyorder_areaindex]["area_id"].ToString();
                        areaparent = areaList[cyorder_areaindex]["areacate_name"].ToString();
                        cyorder_areacatetime = Convert.ToInt16(areaList[cyorder_areaindex]["areacate_time"]);
                        cyorder_time = Convert.ToInt16(areaList[cyorder_areaindex]["areacate_cyordertime"]);
                    }
                    cyorderAdd["cyorder_areaparent"] = areaparent;
                    cyorderAdd["cyorder_areacatetime"] = cyorder_areacatetime;
                    cyorderAdd["cyorder_member"] = cyorder_member;
                    cyorderAdd["cyorder_area"] = cyorder_area;

                    // Insert returns the new cyorder_id or null. On success the new dictionary is
                    // appended to cyorderList, so later steps can read cyorder_saletype and
                    // cyorder_renshu from cyorderList[0] as they would for an existing order.
                    id = ts.Insert(cyorderAdd, "db_cyorder", "cyorder_id");
                    // When the insert yields null, the same lookup is repeated through DALHelp
                    // outside ts, which can see a row with this bianhao written elsewhere. If one
                    // is found, its values are adopted as for an existing order.
                    if (id == null)
                    {
                        cyorderList = DALHelp.Selects(datas_index, "select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='yst' and cyorder_store=@cyorder_store",
                            new IDbDataParameter[]{
                    DBHelper.CreateParameter("cyorder_idapi", DbType.String, ssList[0]["bianhao"]),
                    DBHelper.CreateParameter("cyorder_store", DbType.Int32, store)
                            });
                        if (cyorderList.Count > 0)
                        {
                            id = cyorderList[0]["cyorder_id"].ToString();
                            cyorder_shiduan = cyorderList[0]["cyorder_shiduan"].ToString();
                            cyorder_member = cyorderList[0]["cyorder_member"].ToString();
                            cyorder_area = cyorderList[0]["cyorder_area"].ToString();
                            cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
                            cyorder_time = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
                            cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                            cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];
                        }
                        else
                        {
                            // Neither an insert nor an existing row: the failure is logged with
                            // store and bianhao, ts is rolled back, and 42005 is returned.
                            Log.WriteSysLog("42005\t订单添加错误|" + store + "|" + ssList[0]["bianhao"].ToString());
                            ts.TSRollback();
                            resultMap["code"] = "42005";
                            resultMap["message"] = "订单添加错误";
                            return JsonConvert.SerializeObject(resultMap);
                        }
                    }
                    else { cyorderAdd["cyorder_id"] = id; cyorderList.Add(cyorderAdd); }
                }
                else
                {
                    // For an existing order, the stored meal period, member, area, times, add date
                    // and servewaydate are used instead of the request's. New goods rows therefore
                    // follow the order as first recorded.
                    id = cyorderList[0]["cyorder_id"].ToString();
                    cyorder_shiduan = cyorderList[0]["cyorder_shiduan"].ToString();
                    cyorder_member = cyorderList[0]["cyorder_member"].ToString();
                    cyorder_area = cyorderList[0]["cyorder_area"].ToString();
                    cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
                    cyorder_time = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
                    cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                    cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];
                }
                // Commits the order header before any kitchen work starts. A later failure in the
                // ts2 scope does not remove this order row.
                ts.TSCommit();
            }
            catch (Exception ex)
            {
                // Any exception while finding or creating the order is logged with the raw list
                // JSON, ts is rolled back, and 42005 is returned.
                Log.WriteSysLog("42005\t" + ex.ToString() + "|" + store);
                if (requestMap.ContainsKey("list"))
                {
                    Log.WriteSysLog(requestMap["list"].ToString());
                }
                ts.TSRollback();
                resultMap["code"] = "42005";
                resultMap["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(resultMap);
            }

            //开始下厨
            DateTime date1 = DateTime.Now;
            // datetimestr gathers mm:ss.fff checkpoints; it is written to the log only for slow
            // requests or on failure in the kitchen step.
            string datetimestr = "" + date1.ToString("mm:ss.fff") + "开始 | ";

            // Per-store lookup lists read through SqlDao.KdsDao, all with the last argument true.
            // gongxuList is read per company rather than per store.
            List<Dictionary<string, Object>> kdsList = SqlDao.KdsDao.SelectkdsList(datas_index, store, true);
            List<Dictionary<string, Object>> goods1List = SqlDao.KdsDao.Selectkdsgoods1List(datas_index, store, true);
            List<Dictionary<string, Object>> goods2List = SqlDao.KdsDao.Selectkdsgoods2List(datas_index, store, true);
            List<Dictionary<string, Object>> goods3List = SqlDao.KdsDao.Selectkdsgoods3List(datas_index, store, true);
            List<Dictionary<string, Object>> personList = SqlDao.KdsDao.SelectkdspersonList(datas_index, store, true);
            List<Dictionary<string, Object>> loginList = SqlDao.KdsDao.SelectloginList(datas_index, store, true);
            List<Dictionary<string, Object>> tvloginList = SqlDao.KdsDao.SelecttvloginList(datas_index, store, true);
            List<Dictionary<string, Object>> personList2 = SqlDao.KdsDao.SelectpersonList(datas_index, store, true);
            // personList22 is derived from personList2 by KdsBLL.CreatePersonList. It is filtered
            // by person_saletype for routing and searched by person_id for names when printing.
            List<Dictionary<string, Object>> personList22 = KdsBLL.CreatePersonList(personList2);
            List<Dictionary<string, Object>> personGoodsList1 = SqlDao.KdsDao.Selectpersongoods1List(datas_index, store, true);
            List<Dictionary<string, Object>> personGoodsList2 = SqlDao.KdsDao.Selectpersongoods2List(datas_index, store, true);
            List<Dictionary<string, Object>> personGoodsList3 = SqlDao.KdsDao.Selectpersongoods3List(datas_index, store, true);
            List<Dictionary<string, Object>> goodsList2 = SqlDao.KdsDao.SelectgoodsList(datas_index, store, true);
            List<Dictionary<string, Object>> gongxuList = SqlDao.KdsDao.SelectgongxuList(datas_index, company, true);

            List<Dictionary<string, Object>> cygoodsList = new List<Dictionary<string, Object>>();
            // Current goods rows of this order are preloaded only when both list5 and list4 are
            // empty; otherwise cygoodsList starts empty unless the dish-swap branch reloads it.
            if (list5.Count == 0 && list4.Count == 0)
            {
                cygoodsList = DALHelp.Selects(datas_index, "select cygoods_id,cygoods_type,cygoods_goodsname,cygoods_serveway,cygoods_area,cygoods_areaname,cygoods_saletype,cygoods_kds,cygoods_shunxu,cygoods_servewaydate,cygoods_adddate,cygoods_hanton_adddate,cygoods_hanton_modidate,cygoods_numbetrue,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store",
                new IDbDataParameter[]{
                DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, id),
                    DBHelper.CreateParameter("cygoods_store", DbType.Int32, store)
                });
            }
            List<Dictionary<string, Object>> cygongxuList3 = new List<Dictionary<string, Object>>();
            // When there are new dish lines, cygongxuList3 holds every open task (statu 0) of the
            // whole store from the last three hours, which the least-queue choice counts per
            // person. Otherwise, and only if list5 is empty, it holds just this order's open
            // tasks.
            if (list.Count > 0)
            {
                cygongxuList3 = DALHelp.Selects(datas_index, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_adddate>@cygongxu_adddate and cygongxu_store=@cygongxu_store and cygongxu_statu=0",
                     new IDbDataParameter[]{
                            DBHelper.CreateParameter("cygongxu_adddate", DbType.DateTime, DateTime.Now.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss")),
                           DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store)
                });
            }
            else if (list5.Count == 0)
            {
                cygongxuList3 = DALHelp.Selects(datas_index, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0",
                new IDbDataParameter[]{
                DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, id),
                    DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store)
                });
            }
            datetimestr = datetimestr + DateTime.Now.ToString("mm:ss.fff") + "工序 | ";
            // Accumulators for the reply: resultloginList and tvloginList2 keep distinct login
            // ids, resultprintList becomes textlist, leibiezhuanprintList collects new goods rows
            // to print, qicaiList2 collects started dishes, and kdsaddnum counts goods rows
            // attempted.
            List<string> resultloginList = new List<string>();
            List<string> tvloginList2 = new List<string>();
            List<Dictionary<string, Object>> printList2 = new List<Dictionary<string, Object>>();
            List<Dictionary<string, Object>> cygongxuListAdd = new List<Dictionary<string, Object>>();
            int kdsaddnum = 0;
            int resultnum2 = 0;
            string cygoods_areaname22 = "";
            List<Dictionary<string, Object>> resultprintList = new List<Dictionary<string, Object>>();
            List<Dictionary<string, Object>> leibiezhuanprintList = new List<Dictionary<string, Object>>();
            List<Dictionary<string, Object>> qicaiList2 = new List<Dictionary<string, Object>>();

            // Every goods and task write from here on goes through ts2, committed once at the end
            // or rolled back by the catch below.
            TSHelper ts2 = new TSHelper(datas_index);
            try
            {

                // "套餐换菜单" replaces dishes inside existing goods rows. Each list5 entry names the
                // old dish and quantity and the new name, quantity and unit to write.
                if (ordertype == "套餐换菜单" && list5.Count > 0)
                {
                    // This branch reloads the order's goods rows, since the preload above is
                    // skipped whenever list5 has entries.
                    cygoodsList = DALHelp.Selects(datas_index, "select cygoods_id,cygoods_type,cygoods_goodsname,cygoods_serveway,cygoods_area,cygoods_areaname,cygoods_saletype,cygoods_kds,cygoods_shunxu,cygoods_servewaydate,cygoods_adddate,cygoods_hanton_adddate,cygoods_hanton_modidate,cygoods_numbetrue,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store",
                    new IDbDataParameter[]{
                    DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, id),
                    DBHelper.CreateParameter("cygoods_store", DbType.Int32, store)
                    });
                    // Replaces cygongxuList3 with this order's open tasks read through ts2, so
                    // swaps are matched against the current order only.
                    cygongxuList3 = ts2.Selects("select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0",
                new IDbDataParameter[]{
                DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, id),
                    DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store)
                });
                    foreach (Dictionary<string, Object> list4PlateInfo in list5)
                    {
                        string cygoods_goodsnameold = list4PlateInfo["goodsnameold"].ToString();
                        // The old quantity must equal the stored cygoods_numbetrue as a decimal,
                        // so 2 matches 2.00 but 2 does not match 1.5.
                        decimal cygoods_numbetrue2 = Convert.ToDecimal(list4PlateInfo["numbeold"]);
                        //找到所有属于此菜品的下单菜品商品信息(单个商品)
                        int cygoodsIndex = cygoodsList.FindIndex(a => a["cygoods_goodsname"].ToString() == cygoods_goodsnameold && Convert.ToDecimal(a["cygoods_numbetrue"]) == cygoods_numbetrue2 && Convert.ToInt16(a["cygoods_type"]) == 1);
                        if (cygoodsIndex > -1)
                        {
                            string cygoods_goodsbianhao = cygoodsList[cygoodsIndex]["cygoods_goodsbianhao"].ToString();
                            // Rows inserted for one dish line share a cygoods_goodsbianhao, so
                            // every main row (goodsflg 1) of that group is rewritten together.
                            List<Dictionary<string, Object>> cygoodsList22 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);


                            DataTable cygoods2Table = new DataTable();
                            for (int i = 0; i < cygoodsList22.Count; i++)
                            {
                                // The OUTPUT clause returns the updated row's area names, area and
                                // kds. After the loop, cygoods2Table holds only the last group
                                // row's output, which feeds the TV and catch-all notices below.
                                cygoods2Table = ts2.ExecuteReader("update db_cygoods set cygoods_goodsname=@cygoods_goodsname,cygoods_numbetrue=@cygoods_numbetrue,cygoods_unitname=@cygoods_unitname output inserted.cygoods_areaname2,inserted.cygoods_areaname,inserted.cygoods_area,inserted.cygoods_kds where cygoods_id=@cygoods_id",
                                    new IDbDataParameter[]{
                                DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList22[i]["cygoods_id"]),
                                DBHelper.CreateParameter("cygoods_goodsname", DbType.String, list4PlateInfo["goodsname"]),
                                DBHelper.CreateParameter("cygoods_numbetrue", DbType.Decimal, list4PlateInfo["numbe"]),
                                DBHelper.CreateParameter("cygoods_unitname", DbType.String, list4PlateInfo["unitname"])
                                    });
                                // Only the first open task that points at this goods row is used
                                // to find the screen to notify.
                                int cygongxu_index = cygongxuList3.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList22[i]["cygoods_id"].ToString());
                                if (cygongxu_index > -1)
                                {
                                    string cygongxu_login = cygongxuList3[cygongxu_index]["cygongxu_login"].ToString();
                                    if (resultloginList.FindIndex(a => a == cygongxu_login) == -1)
                                    {
                                        resultloginList.Add(cygongxu_login.ToString());
                                    }
                                    if (cygoods2Table.Rows.Count > 0)
                                    {
                                        // The video setting defaults to 1 and is taken from the
                                        // ninth '@'-separated field of the login's login_kdsset.
                                        // For example, "a@b@c@d@e@f@g@h@2" gives 2, while a value
                                        // with eight or fewer fields keeps 1.
                                        int cygoodsvideo_id2 = 1;
                                        int loginloginIndex = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                        if (loginloginIndex > -1)
                                        {
                                            string[] login_kdsset = loginList[loginloginIndex]["login_kdsset"].ToString().Split('@');
                                            if (login_kdsset.Length > 8)
                                            {
                                                cygoodsvideo_id2 = Convert.ToInt16(login_kdsset[8]);
                                            }
                                        }
                                        // goodsname is read from the in-memory row, which still
                                        // holds the name loaded before this update.
                                        resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoods2Table.Rows[0]["cygoods_areaname2"] }, { "areaname", cygoods2Table.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsList22[i]["cygoods_goodsname"] }, { "goodsnameold", cygoods_goodsnameold }, { "login", cygongxu_login }, { "goodsvideo", cygoodsvideo_id2 } });
                                    }
                                }
                            }

                            if (cygoods2Table.Rows.Count > 0)
                            {
                                // A TV login qualifies when each of its saletype, area and kds
                                // lists is empty or contains the value wrapped in commas. For
                                // example, ",1,3," matches saletype 3 through ",3,", but it does
                                // not match 13, because ",13," is not in the text. An area of "0"
                                // passes any area list.
                                foreach (Dictionary<string, Object> loginInfo in tvloginList)
                                {
                                    if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cyorderList[0]["cyorder_saletype"].ToString() + ","))
                                    {
                                        if (loginInfo["login_areas"].ToString() == "" || cygoods2Table.Rows[0]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoods2Table.Rows[0]["cygoods_area"]?.ToString() + ","))
                                        {
                                            if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoods2Table.Rows[0]["cygoods_kds"].ToString() + ","))
                                            {
                                                // tvloginList2 stays free of duplicates because an
                                                // id is added only when FindIndex does not find it.
                                                if (tvloginList2.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                                {
                                                    tvloginList2.Add(loginInfo["login_id"].ToString());
                                                }
                                                int cygoodsvideo_id2 = 1;
                                                string[] login_kdsset = loginInfo["login_kdsset"].ToString().Split('@');
                                                if (login_kdsset.Length > 8)
                                                {
                                                    cygoodsvideo_id2 = Convert.ToInt16(login_kdsset[8]);
                                                }
                                                resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoods2Table.Rows[0]["cygoods_areaname2"] }, { "areaname", cygoods2Table.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", cygoodsvideo_id2 } });
                                            }
                                        }
                                    }
                                }
                                // Every handled dish also gets a notice with login "-1", which is
                                // not tied to one screen.
                                resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoods2Table.Rows[0]["cygoods_areaname2"] }, { "areaname", cygoods2Table.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "goodsnameold", cygoods_goodsnameold }, { "login", "-1" }, { "goodsvideo", 1 } });
                            }
                        }
                    }
                }

                // "转菜单" moves dishes from the most recent order at the old table name into the
                // current order.
                if (ordertype == "转菜单" && list5.Count > 0)
                {
                    // The move runs only when the header's againprint is "0"; any other value
                    // leaves the goods where they are.
                    if (ssList[0]["againprint"].ToString() == "0")
                    {
                        // Picks the newest 'yst' order of this store from the last six hours whose
                        // areaname equals the header's areanameold.
                        List<Dictionary<string, Object>> cyorderList2 = ts2.Selects("select top 1 cyorder_id from db_cyorder where cyorder_adddate>@cyorder_adddate and cyorder_store=@cyorder_store and cyorder_areaname=@cyorder_areaname and cyorder_api='yst' order by cyorder_adddate desc",
                        new IDbDataParameter[]{
                  DBHelper.CreateParameter("cyorder_adddate", DbType.DateTime, DateTime.Now.AddHours(-6)),
                  DBHelper.CreateParameter("cyorder_store", DbType.Int32, store),
                  DBHelper.CreateParameter("cyorder_areaname", DbType.String, ssList[0]["areanameold"])
                        });
                        if (cyorderList2.Count > 0)
                        {
                            // cygongxuList3 is replaced by the old order's open tasks, so the
                            // screens currently holding those dishes are the ones notified.
                            cygongxuList3 = ts2.Selects("select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0",
                new IDbDataParameter[]{
                DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorderList2[0]["cyorder_id"]),
                    DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store)
                });
                            // Only the old order's rows that still have a positive live quantity
                            // are candidates for the move.
                            List<Dictionary<string, Object>> cygoodsList2 = ts2.Selects("select cygoods_id,cygoods_idapi,cygoods_type,cygoods_goodsname,cygoods_haston_numbe,cygoods_serveway,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store and cygoods_numbetrue>0",
                                new IDbDataParameter[]{
                DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderList2[0]["cyorder_id"]),
                    DBHelper.CreateParameter("cygoods_store", DbType.Int32, store)
                                });
                            foreach (Dictionary<string, Object> plateInfo in list5)
                            {
                                string cygoods_goodsname = plateInfo["goodsname"].ToString();
                                // Here a plate is matched by dish name and main type alone;
                                // quantity is not compared.
                                int cygoodsIndex = cygoodsList2.FindIndex(a => a["cygoods_goodsname"].ToString() == cygoods_goodsname && Convert.ToInt16(a["cygoods_type"]) == 1);
                                if (cygoodsIndex > -1)
                                {
                                    string cygoods_goodsbianhao = cygoodsList2[cygoodsIndex]["cygoods_goodsbianhao"].ToString();
                                    List<Dictionary<string, Object>> cygoodsList22 = cygoodsList2.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);

                                    DataTable cygoods2Table = new DataTable();
                                    for (int i = 0; i < cygoodsList22.Count; i++)
                                    {
                                        // Re-points the row to the current order. Because SQL
                                        // Server reads the old column values on the right-hand
                                        // side, areaname2 receives the previous areaname while
                                        // areaname takes the header's new one. Renshu and saletype
                                        // come from the current order.
                                        cygoods2Table = ts2.ExecuteReader("update db_cygoods set cygoods_cyorder=@cygoods_cyorder,cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent,cygoods_renshu=@cygoods_renshu,cygoods_saletype=@cygoods_saletype output inserted.cygoods_areaname2,inserted.cygoods_areaname,inserted.cygoods_area,inserted.cygoods_kds where cygoods_id=@cygoods_id",
                                            new IDbDataParameter[]{
                                DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList22[i]["cygoods_id"]),
                                 DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, id),
                                  DBHelper.CreateParameter("cygoods_areaname", DbType.String, ssList[0]["areaname"]),
                                        DBHelper.CreateParameter("cygoods_areaparent", DbType.String, ssList[0]["areaparent"]),
                                        DBHelper.CreateParameter("cygoods_renshu", DbType.Int16, cyorderList[0]["cyorder_renshu"]),
                                        DBHelper.CreateParameter("cygoods_saletype", DbType.String, cyorderList[0]["cyorder_saletype"]),
                                            });
                                        int cygongxu_index = cygongxuList3.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList22[i]["cygoods_id"].ToString());
                                        if (cygongxu_index > -1)
                                        {
                                            string cygongxu_login = cygongxuList3[cygongxu_index]["cygongxu_login"].ToString();
                                            if (resultloginList.FindIndex(a => a == cygongxu_login) == -1)
                                            {
                                                resultloginList.Add(cygongxu_login.ToString());
                                            }
                                            if (cygoods2Table.Rows.Count > 0)
                                            {
                                                int cygoodsvideo_id2 = 1;
                                                int loginloginIndex = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                                if (loginloginIndex > -1)
                                                {
                                                    string[] login_kdsset = loginList[loginloginIndex]["login_kdsset"].ToString().Split('@');
                                                    if (login_kdsset.Length > 8)
                                                    {
                                                        cygoodsvideo_id2 = Convert.ToInt16(login_kdsset[8]);
                                                    }
                                                }
                                                // The notice names the screen whose task holds the
                                                // moved row and shows both the old and the new area
                                                // name from the OUTPUT row.
                                                resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoods2Table.Rows[0]["cygoods_areaname2"] }, { "areaname", cygoods2Table.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsList22[i]["cygoods_goodsname"] }, { "login", cygongxu_login }, { "goodsvideo", cygoodsvideo_id2 } });
                                            }
                                        }
                                    }

                                    if (cygoods2Table.Rows.Count > 0)
                                    {
                                        foreach (Dictionary<string, Object> loginInfo in tvloginList)
                                        {
                                            if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cyorderList[0]["cyorder_saletype"].ToString() + ","))
                                            {
                                                if (loginInfo["login_areas"].ToString() == "" || cygoods2Table.Rows[0]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoods2Table.Rows[0]["cygoods_area"]?.ToString() + ","))
                                                {
                                                    if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoods2Table.Rows[0]["cygoods_kds"].ToString() + ","))
                                                    {
                                                        if (tvloginList2.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                                        {
                                                            tvloginList2.Add(loginInfo["login_id"].ToString());
                                                        }
                                                        int cygoodsvideo_id2 = 1;
                                                        string[] login_kdsset = loginInfo["login_kdsset"].ToString().Split('@');
                                                        if (login_kdsset.Length > 8)
                                                        {
                                                            cygoodsvideo_id2 = Convert.ToInt16(login_kdsset[8]);
                                                        }
                                                        // TV notices use the first matched row's name and
                                                        // the last moved row's area, saletype and kds values
                                                        // from the update output.
                                                        resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoods2Table.Rows[0]["cygoods_areaname2"] }, { "areaname", cygoods2Table.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsList2[cygoodsIndex]["cygoods_goodsname"] }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", cygoodsvideo_id2 } });
                                                    }
                                                }
                                            }
                                        }
                                        resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoods2Table.Rows[0]["cygoods_areaname2"] }, { "areaname", cygoods2Table.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsList2[cygoodsIndex]["cygoods_goodsname"] }, { "login", "-1" }, { "goodsvideo", 1 } });
                                    }
                                }
                            }
                        }
                    }
                }

                // "转台单" and "合台单" re-key an earlier order to the new bianhao and move it and all
                // its goods to the header's area.
                if (ordertype == "转台单" || ordertype == "合台单")
                {
                    string cyorder_idapiold = ssList[0]["bianhaoold"].ToString();
                    string cyorder_idapinew = ssList[0]["bianhao"].ToString();
                    // Finds the newest 'yst' order of this store from the last six hours whose
                    // cyorder_idapi equals the header's bianhaoold.
                    List<Dictionary<string, Object>> cyorderList2 = ts2.Selects("select top 1 cyorder_id from db_cyorder where cyorder_adddate>@cyorder_adddate and cyorder_store=@cyorder_store and cyorder_idapi=@cyorder_idapi and cyorder_api='yst' order by cyorder_adddate desc",
                    new IDbDataParameter[]{
                  DBHelper.CreateParameter("cyorder_adddate", DbType.DateTime, DateTime.Now.AddHours(-6)),
                  DBHelper.CreateParameter("cyorder_store", DbType.Int32, store),
                  DBHelper.CreateParameter("cyorder_idapi", DbType.String, cyorder_idapiold)
                        });
                    if (cyorderList2.Count > 0)
                    {
                        // The order takes the new bianhao, and its previous areaname shifts into
                        // areaname2. The OUTPUT row supplies the old and new names and the area
                        // used for TV filtering.
                        DataTable orderTable = ts2.ExecuteReader("update db_cyorder set cyorder_idapi=@cyorder_idapi,cyorder_areaname2=cyorder_areaname,cyorder_areaname=@cyorder_areaname,cyorder_areaparent=@cyorder_areaparent output inserted.cyorder_areaname2,inserted.cyorder_areaname,inserted.cyorder_area where cyorder_id=@cyorder_id",
                           new IDbDataParameter[]{
                                   DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorderList2[0]["cyorder_id"]),
                                DBHelper.CreateParameter("cyorder_areaname", DbType.String, ssList[0]["areaname"]),
                                DBHelper.CreateParameter("cyorder_areaparent", DbType.String, ssList[0]["areaparent"]),
                                DBHelper.CreateParameter("cyorder_idapi", DbType.String, cyorder_idapinew),
                           });
                        // All goods rows of that order get the same area shift, with no quantity
                        // or type filter.
                        ts2.ExecuteNonQuery("update db_cygoods set cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent where cygoods_cyorder=@cygoods_cyorder",
                                new IDbDataParameter[]{
                           DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderList2[0]["cyorder_id"]),
                               DBHelper.CreateParameter("cygoods_areaname", DbType.String, ssList[0]["areaname"]),
                               DBHelper.CreateParameter("cygoods_areaparent", DbType.String, ssList[0]["areaparent"])
                           });
                        // Screens are found from the tasks already in cygongxuList3 whose order id
                        // equals the old order's id. Which tasks are present depends on the load
                        // chosen earlier.
                        List<Dictionary<string, Object>> cygongxuListinfo = cygongxuList3.FindAll(a => a["cygongxu_cyorder"].ToString() == cyorderList2[0]["cyorder_id"].ToString());
                        foreach (Dictionary<string, Object> cygongxuInfo in cygongxuListinfo)
                        {
                            string cygongxu_login = cygongxuInfo["cygongxu_login"].ToString();
                            if (resultloginList.FindIndex(a => a == cygongxu_login) == -1)
                            {
                                resultloginList.Add(cygongxu_login.ToString());
                            }
                            if (orderTable.Rows.Count > 0)
                            {
                                // Table-level notices carry an empty goodsname and a video setting
                                // of 0, since they are not about one dish.
                                resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", orderTable.Rows[0]["cyorder_areaname2"] }, { "areaname", orderTable.Rows[0]["cyorder_areaname"] }, { "goodsname", "" }, { "login", cygongxu_login }, { "goodsvideo", 0 } });
                            }
                        }
                        if (orderTable.Rows.Count > 0)
                        {
                            foreach (Dictionary<string, Object> loginInfo in tvloginList)
                            {
                                // For table moves, TV logins are filtered by area only; saletype
                                // and kds lists are not checked.
                                if (loginInfo["login_areas"].ToString() == "" || orderTable.Rows[0]["cyorder_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + orderTable.Rows[0]["cyorder_area"]?.ToString() + ","))
                                {
                                    if (tvloginList2.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                    {
                                        tvloginList2.Add(loginInfo["login_id"].ToString());
                                    }
                                    resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", orderTable.Rows[0]["cyorder_areaname2"] }, { "areaname", orderTable.Rows[0]["cyorder_areaname"] }, { "goodsname", "" }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", 0 } });
                                }
                            }
                            resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", orderTable.Rows[0]["cyorder_areaname2"] }, { "areaname", orderTable.Rows[0]["cyorder_areaname"] }, { "goodsname", "" }, { "login", "-1" }, { "goodsvideo", 0 } });
                        }
                    }
                }

                // "起菜单" releases held dishes: each list3 entry names a dish and the time it was
                // started.
                if (ordertype == "起菜单" && list3.Count > 0)
                {
                    foreach (Dictionary<string, Object> plateInfo in list3)
                    {
                        string cygoods_goodsname = plateInfo["goodsname"].ToString();
                        // Only a held main row (serveway 1, type 1, goodsflg 1) with a positive
                        // live quantity can be started.
                        int cygoodsIndex = cygoodsList.FindIndex(a => a["cygoods_goodsname"].ToString() == cygoods_goodsname && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);
                        if (cygoodsIndex > -1)
                        {
                            // qicaiList2 feeds the start print after commit. cygoods_areaname22
                            // ends up holding the last started dish's area name, which becomes the
                            // header of that print.
                            qicaiList2.Add(cygoodsList[cygoodsIndex]);
                            cygoods_areaname22 = cygoodsList[cygoodsIndex]["cygoods_areaname"].ToString();

                            string cygoods_goodsbianhao = cygoodsList[cygoodsIndex]["cygoods_goodsbianhao"].ToString();
                            // The whole bianhao group of held type-1 rows is started, main row or
                            // not.
                            List<Dictionary<string, Object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1);

                            for (int i = 0; i < cygoodsList2.Count; i++)
                            {
                                // Marks the row as released and sets its serve date to the plate
                                // time. The due date is that time plus cygoods_time minutes, for
                                // example 12:00 plus 12 gives 12:12; with no positive time it
                                // becomes null.
                                ts2.ExecuteNonQuery("update db_cygoods set cygoods_serveway=0,cygoods_servewaydate=@cygoods_servewaydate,cygoods_fdate=(case when cygoods_time>0 then DATEADD(mi,cygoods_time,@cygoods_servewaydate) else null end) where cygoods_id=@cygoods_id",
                                    new IDbDataParameter[]{
                          DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[i]["cygoods_id"]),
                                DBHelper.CreateParameter("cygoods_servewaydate", DbType.DateTime, plateInfo["datetime"]),
                                    });

                                // For steps whose gongxu_type1 is 1, the due time scales with the
                                // row's sequence position: cygongxu_time 5 and cygoods_shunxutrue
                                // 3 give the plate time plus 15 minutes.
                                ts2.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time*cygoods_shunxutrue,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygoods_shunxutrue>0 and cygongxu_time>0 and gongxu_type1=1",
                                    new IDbDataParameter[]{
                          DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList2[i]["cygoods_id"]),
                                DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, plateInfo["datetime"]),
                                    });
                                // Steps whose gongxu_type1 is 0 become due cygongxu_time minutes
                                // after the plate time, whatever their sequence position.
                                ts2.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygongxu_time>0 and gongxu_type1=0",
                                    new IDbDataParameter[]{
                          DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList2[i]["cygoods_id"]),
                                DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, plateInfo["datetime"]),
                                    });
                                int cygongxu_index = cygongxuList3.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[i]["cygoods_id"].ToString());
                                if (cygongxu_index > -1)
                                {
                                    string cygongxu_login = cygongxuList3[cygongxu_index]["cygongxu_login"].ToString();
                                    if (resultloginList.FindIndex(a => a == cygongxu_login) == -1)
                                    {
                                        resultloginList.Add(cygongxu_login.ToString());
                                    }
                                    int cygoodsvideo_id2 = 1;
                                    int loginloginIndex = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                    if (loginloginIndex > -1)
                                    {
                                        string[] login_kdsset = loginList[loginloginIndex]["login_kdsset"].ToString().Split('@');
                                        if (login_kdsset.Length > 8)
                                        {
                                            cygoodsvideo_id2 = Convert.ToInt16(login_kdsset[8]);
                                        }
                                    }
                                    // Nothing moves in this branch, so areanameold and areaname
                                    // both hold the row's current area name.
                                    resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoodsList2[i]["cygoods_areaname"] }, { "areaname", cygoodsList2[i]["cygoods_areaname"] }, { "goodsname", cygoodsList2[i]["cygoods_goodsname"] }, { "login", cygongxu_login }, { "goodsvideo", cygoodsvideo_id2 } });
                                }
                            }
                            foreach (Dictionary<string, Object> loginInfo in tvloginList)
                            {
                                if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_saletype"].ToString() + ","))
                                {
                                    if (loginInfo["login_areas"].ToString() == "" || cygoodsList[cygoodsIndex]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_area"]?.ToString() + ","))
                                    {
                                        if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_kds"].ToString() + ","))
                                        {
                                            if (tvloginList2.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                            {
                                                tvloginList2.Add(loginInfo["login_id"].ToString());
                                            }
                                            int cygoodsvideo_id2 = 1;
                                            string[] login_kdsset = loginInfo["login_kdsset"].ToString().Split('@');
                                            if (login_kdsset.Length > 8)
                                            {
                                                cygoodsvideo_id2 = Convert.ToInt16(login_kdsset[8]);
                                            }
                                            resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", cygoodsvideo_id2 } });
                                        }
                                    }
                                }
                            }
                            resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "login", "-1" }, { "goodsvideo", 1 } });
                        }
                    }
                    // The order's serve date is set from the first list3 entry, but only if it was
                    // still empty and at least one started dish has cygoods_shunxu of -1 or more.
                    if (cyorder_servewaydate == DBNull.Value && qicaiList2.FindIndex(a => Convert.ToInt16(a["cygoods_shunxu"]) > -1) > -1)
                    {
                        ts2.ExecuteNonQuery("update db_cyorder set cyorder_servewaydate=@cyorder_servewaydate where cyorder_id=@cyorder_id",
                            new IDbDataParameter[]{
                DBHelper.CreateParameter("cyorder_id", DbType.Int32, id),
                DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, list3[0]["datetime"].ToString()),
                            });
                    }
                }

                // "催菜单" hurries the named dishes; "整桌催菜" hurries every goods row of the order.
                if (ordertype == "催菜单" || ordertype == "整桌催菜")
                {
                    if (ordertype == "整桌催菜")
                    {
                        // For a whole-table hurry, one list2 entry is added per loaded goods row,
                        // using the header datetime, or the current time when that is empty.
                        for (int i = 0; i < cygoodsList.Count; i++)
                        {
                            Dictionary<string, Object> qicaiInfo = new Dictionary<string, object>();
                            qicaiInfo["goodsname"] = cygoodsList[i]["cygoods_goodsname"];
                            qicaiInfo["datetime"] = ssList[0]["datetime"].ToString() == "" ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : ssList[0]["datetime"];
                            list2.Add(qicaiInfo);
                        }
                    }

                    foreach (Dictionary<string, Object> plateInfo in list2)
                    {
                        string cygoods_goodsname = plateInfo["goodsname"].ToString();
                        // Hurrying needs a main row (type 1, goodsflg 1) with a positive live
                        // quantity; other names in list2 are skipped.
                        int cygoodsIndex = cygoodsList.FindIndex(a => a["cygoods_goodsname"].ToString() == cygoods_goodsname && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);
                        if (cygoodsIndex > -1)
                        {
                            string cygoods_goodsbianhao = cygoodsList[cygoodsIndex]["cygoods_goodsbianhao"].ToString();
                            List<Dictionary<string, Object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1);

                            for (int i = 0; i < cygoodsList2.Count; i++)
                            {
                                string sql = "";
                                // The first hurry time is written only while
                                // cygoods_hanton_adddate is null; the latest time and the count
                                // change on every hurry. After a second hurry the count is 2 and
                                // the first time is unchanged.
                                if (cygoodsList2[i]["cygoods_hanton_adddate"] == DBNull.Value)
                                {
                                    sql = ",cygoods_hanton_adddate=@cygoods_hanton_modidate";
                                }
                                ts2.ExecuteNonQuery("update db_cygoods set cygoods_haston_numbe=cygoods_haston_numbe+1" + sql + ",cygoods_hanton_modidate=@cygoods_hanton_modidate where cygoods_id=@cygoods_id",
                                    new IDbDataParameter[]{
                          DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[i]["cygoods_id"]),
                                DBHelper.CreateParameter("cygoods_hanton_modidate", DbType.DateTime, plateInfo["datetime"]),
                                    });
                                int cygongxu_index = cygongxuList3.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[i]["cygoods_id"].ToString());
                                if (cygongxu_index > -1)
                                {
                                    // The matching open task's own hurry count is raised by one as
                                    // well, so its screen can show how often the dish was chased.
                                    ts2.ExecuteReader("update db_cygongxu set cygongxu_haston_numbe=cygongxu_haston_numbe+1 where cygongxu_id=@cygongxu_id",
                                        new IDbDataParameter[]{
                               DBHelper.CreateParameter("cygongxu_id", DbType.Int32, cygongxuList3[cygongxu_index]["cygongxu_id"]),
                                    });
                                    string cygongxu_login = cygongxuList3[cygongxu_index]["cygongxu_login"].ToString();
                                    if (resultloginList.FindIndex(a => a == cygongxu_login) == -1)
                                    {
                                        resultloginList.Add(cygongxu_login.ToString());
                                    }
                                    int cygoodsvideo_id2 = 1;
                                    int loginloginIndex = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                    if (loginloginIndex > -1)
                                    {
                                        string[] login_kdsset = loginList[loginloginIndex]["login_kdsset"].ToString().Split('@');
                                        if (login_kdsset.Length > 8)
                                        {
                                            cygoodsvideo_id2 = Convert.ToInt16(login_kdsset[8]);
                                        }
                                    }
                                    resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoodsList2[i]["cygoods_areaname"] }, { "areaname", cygoodsList2[i]["cygoods_areaname"] }, { "goodsname", cygoodsList2[i]["cygoods_goodsname"] }, { "login", cygongxu_login }, { "goodsvideo", cygoodsvideo_id2 } });
                                }
                            }
                            foreach (Dictionary<string, Object> loginInfo in tvloginList)
                            {
                                if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_saletype"].ToString() + ","))
                                {
                                    if (loginInfo["login_areas"].ToString() == "" || cygoodsList[cygoodsIndex]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_area"]?.ToString() + ","))
                                    {
                                        if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[cygoodsIndex]["cygoods_kds"].ToString() + ","))
                                        {
                                            if (tvloginList2.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                            {
                                                tvloginList2.Add(loginInfo["login_id"].ToString());
                                            }
                                            int cygoodsvideo_id2 = 1;
                                            string[] login_kdsset = loginInfo["login_kdsset"].ToString().Split('@');
                                            if (login_kdsset.Length > 8)
                                            {
                                                cygoodsvideo_id2 = Convert.ToInt16(login_kdsset[8]);
                                            }
                                            resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", cygoodsvideo_id2 } });
                                        }
                                    }
                                }
                            }
                            resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex]["cygoods_goodsname"] }, { "login", "-1" }, { "goodsvideo", 1 } });
                        }
                    }
                }

                List<Dictionary<string, Object>> plist = new List<Dictionary<string, Object>>();
                // Main pass over new dish lines. plist records dish names created during this
                // request, so a dish missing from the catalogue is created only once even if
                // several lines name it.
                foreach (Dictionary<string, Object> item in list)
                {
                    // Lines whose dish name is blank after trimming are skipped entirely.
                    if (item["goodsname"].ToString().Trim() == "")
                    {
                        continue;
                    }
                    int goods_shunxu = 0;
                    decimal goods_price = 0;
                    string goods_time = "";
                    int goods_time2 = 0;
                    string goods_point = "";
                    // server_mode 1 adds a dish and 2 returns quantity from an existing one; with
                    // any other value the lookups below run but neither branch acts.
                    int server_mode = Convert.ToInt16(item["server_mode"]);
                    //查找此菜是否存在
                    int last = goodsList2.FindIndex(a => a["goods_name"].ToString() == item["goodsname"].ToString());
                    string goods_idgoods = "0";
                    string goods_cate2 = "0";
                    if (last == -1)
                    {
                        //如果不存在，且类型为菜时，需要自动添加菜
                        if (server_mode == 1)
                        {
                            // Only server_mode 1 lines create missing dishes; a return line for an
                            // unknown dish ends with no row found and is skipped.
                            last = plist.FindIndex(a => a["goods_name"].ToString() == item["goodsname"].ToString());
                            if (last == -1)
                            {
                                string goods_unit1 = item["unitname"].ToString();
                                // The unit is cut to its first five characters, so a
                                // seven-character unit keeps only five.
                                if (goods_unit1.Length > 5)
                                {
                                    goods_unit1 = goods_unit1.Substring(0, 5);
                                }
                                Dictionary<string, Object> goodsData = new Dictionary<string, Object>();
                                goodsData["goods_company"] = company;
                                goodsData["goods_store"] = store;
                                goodsData["goods_type"] = 1;
                                goodsData["goods_class"] = 1;
                                goodsData["goods_name"] = item["goodsname"];
                                goodsData["goods_api"] = "yst";
                                goodsData["goods_idapi"] = "";
                                goodsData["goods_unit1"] = goods_unit1;
                                goodsData["goods_ispkg"] = 0;
                                goodsData["catename"] = item["catename"];
                                // When store_kdstype is "1", the dish is first created centrally
                                // by posting a GoodsInsert action to the configured website, and
                                // only then inserted locally.
                                if (stores["store_kdstype"].ToString() == "1")
                                {
                                    Dictionary<string, Object> configInfo = SqlDao.ConfigDao.ConfigOne(datas_index, true);
                                    string website = configInfo["config_website"].ToString() + "/";
                                    NetHelper http = new NetHelper();
                                    http.Method = NetHelper.RequestMethod.POST;
                                    http.Url = website + "Api/Admin/Base.ashx";

                                    Dictionary<string, Object> server_data = new Dictionary<string, Object>();
                                    server_data["action"] = "GoodsInsert";
                                    server_data["info"] = goodsData;
                                    server_data["datas_index"] = datas_index;
                                    http.PostData = JsonConvert.SerializeObject(server_data);
                                    // A reply starting with "-1" counts as failure, and the dish
                                    // is then not inserted locally at all.
                                    string requestData = http.SendRequest();
                                    if (!requestData.StartsWith("-1"))
                                    {
                                        Dictionary<string, Object> dataMap = JsonConvert.DeserializeObject<Dictionary<string, Object>>(requestData);
                                        // Only code "0" goes on: data carries the category
                                        // information and data2 carries an optional second
                                        // category.
                                        if (dataMap["code"].ToString() == "0")
                                        {
                                            Dictionary<string, Object> catesData = JsonConvert.DeserializeObject<Dictionary<string, Object>>(dataMap["data"].ToString());
                                            Dictionary<string, Object> cateData = JsonConvert.DeserializeObject<Dictionary<string, Object>>(dataMap["data2"].ToString());
                                            // When data2 has entries, both categories are inserted
                                            // locally and the dish is linked to their goodscate_id
                                            // values; otherwise the dish takes goods_cate1 and
                                            // goods_cate2 straight from data.
                                            if (cateData.Count > 0)
                                            {
                                                BaseBLL.GoodsCateInsert(datas_index, catesData, "");
                                                BaseBLL.GoodsCateInsert(datas_index, cateData, "");
                                                goodsData["goods_cate1"] = catesData["goodscate_id"];
                                                goodsData["goods_cate2"] = cateData["goodscate_id"];
                                            }
                                            else
                                            {
                                                goodsData["goods_cate1"] = catesData["goods_cate1"];
                                                goodsData["goods_cate2"] = catesData["goods_cate2"];
                                            }
                                            // The local row takes the id returned in attr, and
                                            // catename is removed before insert.
                                            goodsData["goods_id"] = dataMap["attr"];
                                            goodsData.Remove("catename");
                                            BaseBLL.GoodsInsert(datas_index, goodsData, new List<Dictionary<string, Object>>(), "");
                                        }
                                    }
                                }
                                else
                                {
                                    // Without central creation, the dish is inserted locally with
                                    // the request's catename still in goodsData.
                                    BaseBLL.GoodsInsert(datas_index, goodsData, new List<Dictionary<string, Object>>(), "");
                                }
                                // The catalogue is reloaded with the last argument false, unlike
                                // the first load, so the search below can find the newly created
                                // dish.
                                goodsList2 = SqlDao.KdsDao.SelectgoodsList(datas_index, store, false);
                                plist.Add(new Dictionary<string, object>() { { "goods_name", goodsData["goods_name"] } });
                            }
                        }
                        // If the dish is still not found, last stays -1 and the line produces no
                        // goods row.
                        last = goodsList2.FindIndex(a => a["goods_name"].ToString() == item["goodsname"].ToString());
                    }
                    if (last > -1)
                    {
                        // Catalogue values copied here become the defaults for every goods row
                        // made from this line.
                        goods_idgoods = goodsList2[last]["goods_id"].ToString();
                        goods_cate2 = goodsList2[last]["goods_cate2"].ToString();

                        goods_shunxu = Convert.ToInt16(goodsList2[last]["goods_shunxu"]);
                        goods_price = Convert.ToDecimal(goodsList2[last]["goods_price"]);
                        goods_time = goodsList2[last]["goods_timestr"].ToString();
                        goods_time2 = Convert.ToInt16(goodsList2[last]["goods_time"]);
                        goods_point = goodsList2[last]["goods_pointstr"].ToString();

                        string goods_memo = item["memo"].ToString();
                        string goods_addtype = addtype;
                        string goods_method = item["method"].ToString();
                        string goods_pkgname = item["pkgname"].ToString();
                        string goods_againprint = item["againprint"].ToString();

                        // A blank line datetime uses the current time; otherwise it is reformatted
                        // to whole seconds.
                        string goods_adddate = item["datetime"].ToString() == "" ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : Convert.ToDateTime(item["datetime"]).ToString("yyyy-MM-dd HH:mm:ss");
                        string cygoods_goodsname = item["goodsname"].ToString();

                        // A line is processed when this order has no row with the same name and
                        // type yet, or when its againprint is "0". A repeated dish with any other
                        // againprint value is ignored.
                        int cygoodsIndex = cygoodsList.FindIndex(a => a["cygoods_goodsname"].ToString() == cygoods_goodsname && Convert.ToInt16(a["cygoods_type"]) == server_mode);
                        if (cygoodsIndex == -1 || goods_againprint == "0")
                        {
                            if (server_mode == 1)
                            {
                                Object cygongxu_gongxu = "0";
                                Object cygongxu_login = "0";
                                Object cygongxu_person = "0";

                                string cygoods_id = "0";
                                List<ReturnModel> returnList = new List<ReturnModel>();

                                List<Dictionary<string, Object>> isokpersonList = new List<Dictionary<string, object>>();

                                // Screens are limited to those whose saletype list is empty or
                                // contains the line's saletype, and, when the order has an area,
                                // to those whose area list is empty or contains it.
                                List<Dictionary<string, Object>> itemLoginList = loginList.FindAll(a => a["login_saletype"].ToString() == "" || a["login_saletype"].ToString().Contains("," + item["saletype"].ToString() + ","));
                                if (cyorder_area != "0")
                                {
                                    itemLoginList = itemLoginList.FindAll(a => a["login_areas"].ToString() == "" || a["login_areas"].ToString().Contains("," + cyorder_area + ","));
                                }

                                // Cooks are limited in the same way by person_saletype.
                                List<Dictionary<string, Object>> itemPersonList22 = personList22.FindAll(a => a["person_saletype"].ToString() == "" || a["person_saletype"].ToString().Contains("," + item["saletype"].ToString() + ","));

                                // Each ReturnModel returned by KdsFBLL.PersonFindByKds3 becomes
                                // one goods row with its own kds and step data. An empty result
                                // skips the line, so no goods row is written for it.
                                returnList = KdsFBLL.PersonFindByKds3(kdsList, goods1List, goods2List, goods3List, goods_idgoods, goods_cate2, goods_method.ToString(), itemLoginList, itemPersonList22, personList, 0, item["saletype"].ToString());
                                if (returnList.Count == 0)
                                {
                                    continue;
                                }
                                // All rows made from this line share one new goods bianhao. Only
                                // the first (num2 == 1) gets goodsflg 1, and that main row is what
                                // swap, start, hurry and return later look for.
                                string cygoods_goodsbianhao2 = Utils.CreateID;
                                int num2 = 0;
                                foreach (ReturnModel returnInfo in returnList)
                                {
                                    num2++;
                                    cygongxu_gongxu = "0";
                                    cygongxu_login = "0";
                                    cygongxu_person = "0";
                                    // kdsaddnum counts every attempt, including rows whose insert
                                    // returns null, and is reported in the success message.
                                    kdsaddnum++;

                                    Dictionary<string, Object> cygoodsData = new Dictionary<string, Object>();

                                    cygoodsData["cygoods_company"] = company;
                                    cygoodsData["cygoods_store"] = store;
                                    cygoodsData["cygoods_idapi"] = Utils.CreateID;
                                    cygoodsData["cygoods_api"] = "yst";
                                    cygoodsData["cygoods_cyorder"] = id;
                                    cygoodsData["cygoods_adddate"] = goods_adddate;
                                    cygoodsData["cygoods_type"] = server_mode;
                                    cygoodsData["cygoods_goodsapi"] = "";
                                    cygoodsData["cygoods_goods"] = goods_idgoods;
                                    cygoodsData["cygoods_goodscate2"] = goods_cate2;
                                    cygoodsData["cygoods_goodsname"] = cygoods_goodsname;
                                    cygoodsData["cygoods_goodstype"] = 1;
                                    cygoodsData["cygoods_numbe"] = (server_mode == 1) ? item["numbe"] : -Convert.ToDecimal(item["numbe"]);
                                    cygoodsData["cygoods_numbetrue"] = (server_mode == 1) ? item["numbe"] : 0;
                                    // A blank unitnumbe is stored as 0.
                                    cygoodsData["cygoods_unitnumbe"] = (item["unitnumbe"].ToString() == "") ? 0 : item["unitnumbe"];
                                    cygoodsData["cygoods_backorder"] = 0;
                                    cygoodsData["cygoods_memo"] = goods_memo;
                                    cygoodsData["cygoods_method"] = goods_method;
                                    // When the line has no unit name, the catalogue's goods_unit1
                                    // is used.
                                    cygoodsData["cygoods_unitname"] = (item["unitname"] == null || item["unitname"].ToString() == "") ? goodsList2[last]["goods_unit1"] : item["unitname"];
                                    cygoodsData["cygoods_unitname2"] = item["unitname2"];
                                    cygoodsData["cygoods_sizename"] = item["sizename"];

                                    cygoodsData["cygoods_addtype"] = goods_addtype;
                                    cygoodsData["cygoods_addbianhao"] = "";
                                    cygoodsData["cygoods_pkgflg"] = 0;
                                    cygoodsData["cygoods_pkgparent"] = 0;
                                    cygoodsData["cygoods_pkgname"] = goods_pkgname;
                                    cygoodsData["cygoods_order"] = 0;

                                    cygoodsData["cygoods_haston_numbe"] = 0;
                                    cygoodsData["cygoods_serveway"] = item["serve_way"];
                                    cygoodsData["cygoods_servewaydate"] = DBNull.Value;
                                    // Dishes not held (serveway other than "1") are served at
                                    // once: the serve date equals the add date, and with
                                    // goods_time2 of 15 an add date of 12:00:00 gives a due date
                                    // of 12:15:00.000.
                                    if (cygoodsData["cygoods_serveway"].ToString() != "1")
                                    {
                                        cygoodsData["cygoods_servewaydate"] = cygoodsData["cygoods_adddate"];
                                        if (goods_time2 > 0)
                                        {
                                            cygoodsData["cygoods_fdate"] = Convert.ToDateTime(cygoodsData["cygoods_adddate"]).AddMinutes(goods_time2).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                        }
                                    }
                                    cygoodsData["cygoods_areaparent"] = areaparent;
                                    cygoodsData["cygoods_areaname"] = item["areaname"];
                                    cygoodsData["cygoods_areaname2"] = item["areaname"];
                                    cygoodsData["cygoods_renshu"] = item["renshu"];
                                    cygoodsData["cygoods_saletype"] = saletype;
                                    cygoodsData["cygoods_area"] = cyorder_area;
                                    cygoodsData["cygoods_statu"] = 0;
                                    cygoodsData["cygoods_barcode"] = "";
                                    cygoodsData["cygoods_shiduan"] = cyorder_shiduan;
                                    cygoodsData["cygoods_member"] = cyorder_member;
                                    cygoodsData["cygoods_shunxu"] = goods_shunxu;
                                    cygoodsData["cygoods_areacatetime"] = cyorder_areacatetime;
                                    cygoodsData["cygoods_time"] = goods_time2;
                                    cygoodsData["cygoods_shunxutrue"] = 0;
                                    cygoodsData["cygoods_goodsbianhao"] = cygoods_goodsbianhao2;
                                    cygoodsData["cygoods_goodsflg"] = (num2 == 1) ? 1 : 0;
                                    cygoodsData["cygoods_price"] = (server_mode == 1) ? goods_price : 0;
                                    cygoodsData["cygoods_pingjia"] = 0;
                                    cygoodsData["cygoods_pingjiamemo"] = "";
                                    // The row code is a new id from Utils.CreateID followed by
                                    // Utils.fillZero applied to the store id with length 6.
                                    string cygoods_bianhao = Utils.CreateID + Utils.fillZero(stores["store_id"].ToString(), 6);
                                    cygoodsData["cygoods_bianhao"] = cygoods_bianhao;
                                    cygoodsData["cygoods_isupload"] = 0;
                                    // Unit and size names are cut to five characters, and method
                                    // and memo to fifty, before insert.
                                    if (cygoodsData["cygoods_unitname"].ToString().Length > 5)
                                    {
                                        cygoodsData["cygoods_unitname"] = cygoodsData["cygoods_unitname"].ToString().Substring(0, 5);
                                    }
                                    if (cygoodsData["cygoods_unitname2"].ToString().Length > 5)
                                    {
                                        cygoodsData["cygoods_unitname2"] = cygoodsData["cygoods_unitname2"].ToString().Substring(0, 5);
                                    }
                                    if (cygoodsData["cygoods_sizename"].ToString().Length > 5)
                                    {
                                        cygoodsData["cygoods_sizename"] = cygoodsData["cygoods_sizename"].ToString().Substring(0, 5);
                                    }
                                    if (cygoodsData["cygoods_method"].ToString().Length > 50)
                                    {
                                        cygoodsData["cygoods_method"] = cygoodsData["cygoods_method"].ToString().Substring(0, 50);
                                    }
                                    if (cygoodsData["cygoods_memo"].ToString().Length > 50)
                                    {
                                        cygoodsData["cygoods_memo"] = cygoodsData["cygoods_memo"].ToString().Substring(0, 50);
                                    }
                                    // cygoods_gongxu becomes 0 when the route returned code 999 or
                                    // carries no step data; otherwise it is the step's
                                    // kdsperson_gongxu.
                                    cygoodsData["cygoods_kds"] = returnInfo.attr;
                                    cygoodsData["cygoods_gongxu"] = (returnInfo.code == 999 || ((Dictionary<string, Object>)returnInfo.data).Count <= 0) ? 0 : ((Dictionary<string, Object>)returnInfo.data)["kdsperson_gongxu"];

                                    // A null id skips the rest of this ReturnModel: no task, no
                                    // print entry and no screen for it.
                                    cygoods_id = ts2.Insert(cygoodsData, "db_cygoods", "cygoods_id");
                                    if (cygoods_id == null)
                                    {
                                        continue;
                                    }
                                    cygoodsData["cygoods_id"] = cygoods_id;
                                    // The in-memory summary lets later lines and the sequencing
                                    // step see this new row. Its goods_timestr key marks it as
                                    // added in this request.
                                    cygoodsList.Add(new Dictionary<string, Object>() { { "cygoods_id", cygoods_id }, { "cygoods_type", server_mode }, { "cygoods_goodsname", cygoodsData["cygoods_goodsname"] }, { "cygoods_shunxu", cygoodsData["cygoods_shunxu"] }, { "cygoods_serveway", cygoodsData["cygoods_serveway"] }, { "cygoods_servewaydate", cygoodsData["cygoods_servewaydate"] }, { "cygoods_adddate", cygoodsData["cygoods_adddate"] }, { "goods_timestr", goods_time }, { "goods_pointstr", goods_point }, { "cygoods_numbetrue", cygoodsData["cygoods_numbetrue"] }, { "cygoods_area", cygoodsData["cygoods_area"] }, { "cygoods_saletype", cygoodsData["cygoods_saletype"] }, { "cygoods_kds", cygoodsData["cygoods_kds"] }, { "cygoods_goodsflg", cygoodsData["cygoods_goodsflg"] }, { "cygoods_goodsbianhao", cygoodsData["cygoods_goodsbianhao"] }, { "cygoods_areaname", cygoodsData["cygoods_areaname"] } });


                                    bool isLock = false;
                                    isokpersonList = returnInfo.list;
                                    if (returnInfo.code != 999)
                                    {
                                        // Narrows the cooks from the route to those whose goods
                                        // settings cover this dish, its category and its method.
                                        isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, personGoodsList1, personGoodsList2, personGoodsList3, goods_idgoods, goods_cate2, goods_method.ToString());
                                        // When no cook fits and the step reports
                                        // kdsperson_isfinish "1", later steps are tried with an
                                        // increasing index, at most 20 times. The search stops on
                                        // code 999, on finding cooks, or on a step with isfinish
                                        // "0". For example, if index 2 yields cooks, that step's
                                        // data replaces the route data.
                                        if (isokpersonList.Count == 0 && ((Dictionary<string, Object>)returnInfo.data)["kdsperson_isfinish"].ToString() == "1")
                                        {
                                            int index = 0;
                                            int ii = 0;
                                            while (true)
                                            {
                                                ii++;
                                                ReturnModel returnInfo2 = KdsFBLL.PersonFindByKds2(returnInfo.attr, itemLoginList, itemPersonList22, personList, 0, index, item["saletype"].ToString());
                                                isokpersonList = returnInfo2.list;
                                                if (returnInfo2.code != 999)
                                                {
                                                    isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, personGoodsList1, personGoodsList2, personGoodsList3, goods_idgoods, goods_cate2, goods_method.ToString());
                                                    if (isokpersonList.Count > 0 || ((Dictionary<string, Object>)returnInfo2.data)["kdsperson_isfinish"].ToString() == "0")
                                                    {
                                                        returnInfo.data = returnInfo2.data;
                                                        break;
                                                    }
                                                }
                                                else
                                                {
                                                    break;
                                                }
                                                if (ii >= 20)
                                                {
                                                    break;
                                                }
                                                index++;
                                            }
                                        }
                                        if (isokpersonList.Count > 0)
                                        {
                                            //人员最少排队
                                            int index3 = 0;
                                            // Picks the cook with the fewest tasks in
                                            // cygongxuList3, keeping the first on ties: counts 3,
                                            // 1, 1 pick index 1.
                                            int allcount3 = -1;
                                            for (int i = 0; i < isokpersonList.Count; i++)
                                            {
                                                int count3 = cygongxuList3.FindAll(a => a["cygongxu_person"].ToString() == isokpersonList[i]["person_id"].ToString()).Count;
                                                if (count3 < allcount3 || allcount3 == -1)
                                                {
                                                    allcount3 = count3;
                                                    index3 = i;
                                                }
                                            }

                                            cygongxu_person = isokpersonList[index3]["person_id"];
                                            cygongxu_login = isokpersonList[index3]["person_login"];
                                            cygongxu_gongxu = ((Dictionary<string, Object>)returnInfo.data)["kdsperson_gongxu"];
                                        }
                                        else if (((Dictionary<string, Object>)returnInfo.data).Count > 0)
                                        {
                                            // No cook found but the route has step data: the task
                                            // keeps its step, with person and login left at "0".
                                            cygongxu_gongxu = ((Dictionary<string, Object>)returnInfo.data)["kdsperson_gongxu"];
                                        }
                                        if (!isLock)
                                        {
                                            // The task is only queued here; it is written later by
                                            // the bulk insert in the sequencing step.
                                            Dictionary<string, Object> cygongxuInfo = new Dictionary<string, object>();
                                            cygongxuInfo["cygongxu_company"] = company;
                                            cygongxuInfo["cygongxu_store"] = store;
                                            cygongxuInfo["cygongxu_cyorder"] = id;
                                            cygongxuInfo["cygongxu_cygoods"] = cygoods_id;
                                            cygongxuInfo["cygongxu_cygoodsbianhao"] = cygoods_bianhao;
                                            cygongxuInfo["cygongxu_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                            cygongxuInfo["cygongxu_numbe"] = (server_mode == 1) ? item["numbe"] : item["numbe"];
                                            cygongxuInfo["cygongxu_numbetrue"] = (server_mode == 1) ? item["numbe"] : 0;
                                            cygongxuInfo["cygongxu_unitnumbe"] = cygoodsData["cygoods_unitnumbe"];

                                            cygongxuInfo["cygongxu_step"] = ((Dictionary<string, Object>)returnInfo.data)["index"];
                                            cygongxuInfo["cygongxu_person"] = cygongxu_person;
                                            cygongxuInfo["cygongxu_login"] = cygongxu_login;
                                            cygongxuInfo["cygongxu_gongxu"] = cygongxu_gongxu;
                                            // Unassigned tasks get status 2, assigned ones 0.
                                            cygongxuInfo["cygongxu_statu"] = cygongxu_person.ToString() == "0" ? 2 : 0;
                                            // A stub holding only the person is added, so later
                                            // rows in this same request count this assignment when
                                            // choosing the least-loaded cook.
                                            cygongxuList3.Add(new Dictionary<string, Object>() { { "cygongxu_person", cygongxu_person } });

                                            cygongxuListAdd.Add(cygongxuInfo);
                                            // Task fields are copied onto the goods dictionary,
                                            // which becomes one print job after commit.
                                            cygoodsData["cygongxu_numbetrue"] = cygongxuInfo["cygongxu_numbetrue"];
                                            cygoodsData["cygongxu_unitnumbe"] = cygongxuInfo["cygongxu_unitnumbe"];
                                            cygoodsData["cygongxu_person"] = cygongxuInfo["cygongxu_person"];
                                            cygoodsData["cygongxu_login"] = cygongxuInfo["cygongxu_login"];
                                            cygoodsData["cygongxu_gongxu"] = cygongxuInfo["cygongxu_gongxu"];
                                            cygoodsData["cygongxu_gongxu2"] = 0;
                                            leibiezhuanprintList.Add(cygoodsData);
                                        }
                                    }
                                    else
                                    {
                                        // Code 999 means the route gave no kitchen step. The goods
                                        // row is then closed straight away, with status 1 and the
                                        // database's current time as its finish time.
                                        isLock = true;
                                    }
                                    if (isLock)
                                    {
                                        ts2.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_id=@cygoods_id", new IDbDataParameter[]{
                                             DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id)
                                        });
                                    }

                                    // Login "0" means no screen, so it is not reported.
                                    if (cygongxu_login.ToString() != "0" && resultloginList.FindIndex(a => a == cygongxu_login.ToString()) == -1)
                                    {
                                        resultloginList.Add(cygongxu_login.ToString());
                                    }

                                    // New dishes only add TV logins here; they create no textlist
                                    // notice.
                                    foreach (Dictionary<string, Object> loginInfo in tvloginList)
                                    {
                                        if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsData["cygoods_saletype"].ToString() + ","))
                                        {
                                            if (loginInfo["login_areas"].ToString() == "" || cygoodsData["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsData["cygoods_area"]?.ToString() + ","))
                                            {
                                                if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsData["cygoods_kds"].ToString() + ","))
                                                {
                                                    if (tvloginList2.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                                    {
                                                        tvloginList2.Add(loginInfo["login_id"].ToString());
                                                    }
                                                }
                                            }
                                        }
                                    }

                                }
                            }
                            else if (server_mode == 2)
                            {
                                // A return needs an existing main row with the same name and a
                                // positive live quantity, and is applied only when againprint is
                                // "0".
                                int cygoodsIndex4 = cygoodsList.FindIndex(a => a["cygoods_goodsname"].ToString() == item["goodsname"].ToString() && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);
                                if (cygoodsIndex4 > -1 && goods_againprint == "0")
                                {
                                    string cygoods_goodsbianhao = cygoodsList[cygoodsIndex4]["cygoods_goodsbianhao"].ToString();
                                    List<Dictionary<string, Object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1);
                                    for (int i = 0; i < cygoodsList2.Count; i++)
                                    {
                                        string cygoods_id = cygoodsList2[i]["cygoods_id"].ToString();
                                        // The quantity is lowered in memory and in the database
                                        // for every positive type-1 row of the group. For example,
                                        // 3 minus a returned 1 leaves 2.
                                        cygoodsList2[i]["cygoods_numbetrue"] = Convert.ToDecimal(cygoodsList2[i]["cygoods_numbetrue"]) - Convert.ToDecimal(item["numbe"]);
                                        ts2.ExecuteNonQuery("update db_cygoods set cygoods_numbetrue=cygoods_numbetrue-@cygoods_numbeback where cygoods_id=@cygoods_id", new IDbDataParameter[]{ DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id),
                                            DBHelper.CreateParameter("cygoods_numbeback", DbType.Decimal, item["numbe"]) });
                                        // Every task of the goods row is lowered by the same
                                        // amount, and the OUTPUT rows give each task's status and
                                        // login.
                                        DataTable gongxuTable = ts2.ExecuteReader("update db_cygongxu set cygongxu_numbetrue=cygongxu_numbetrue-@cygongxu_numbeback output inserted.cygongxu_id,inserted.cygongxu_person,inserted.cygongxu_login,inserted.cygongxu_gongxu,inserted.cygongxu_step,inserted.cygongxu_statu where cygongxu_cygoods=@cygongxu_cygoods", new IDbDataParameter[]{
                                            DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoods_id),
                                            DBHelper.CreateParameter("cygongxu_numbeback", DbType.Decimal, item["numbe"]) });
                                        foreach (DataRow gongxuRow in gongxuTable.Rows)
                                        {
                                            // Only the first open task records the returned amount
                                            // and produces a screen notice, so each goods row
                                            // yields at most one such notice.
                                            if (gongxuRow["cygongxu_statu"].ToString() == "0")
                                            {
                                                ts2.ExecuteReader("update db_cygongxu set cygongxu_numbebackongx=@cygongxu_numbebackongx where cygongxu_id=@cygongxu_id", new IDbDataParameter[]{
                                                    DBHelper.CreateParameter("cygongxu_id", DbType.Int32, gongxuRow["cygongxu_id"]),
                                                    DBHelper.CreateParameter("cygongxu_numbebackongx", DbType.Decimal, item["numbe"]) });
                                                string cygongxu_login = gongxuRow["cygongxu_login"].ToString();
                                                if (cygongxu_login != "0" && resultloginList.FindIndex(a => a == cygongxu_login.ToString()) == -1)
                                                {
                                                    resultloginList.Add(cygongxu_login.ToString());
                                                }
                                                int cygoodsvideo_id2 = 1;
                                                int loginIndex = loginList.FindIndex(a => a["login_id"].ToString() == cygongxu_login);
                                                if (loginIndex > -1)
                                                {
                                                    string[] login_kdsset = loginList[loginIndex]["login_kdsset"].ToString().Split('@');
                                                    if (login_kdsset.Length > 8)
                                                    {
                                                        cygoodsvideo_id2 = Convert.ToInt16(login_kdsset[8]);
                                                    }
                                                }
                                                resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoodsList2[i]["cygoods_areaname"] }, { "areaname", cygoodsList2[i]["cygoods_areaname"] }, { "goodsname", cygoodsList2[i]["cygoods_goodsname"] }, { "login", cygongxu_login }, { "goodsvideo", cygoodsvideo_id2 } });
                                                break;
                                            }
                                        }
                                    }
                                    foreach (Dictionary<string, Object> loginInfo in tvloginList)
                                    {
                                        if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[cygoodsIndex4]["cygoods_saletype"].ToString() + ","))
                                        {
                                            if (loginInfo["login_areas"].ToString() == "" || cygoodsList[cygoodsIndex4]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[cygoodsIndex4]["cygoods_area"]?.ToString() + ","))
                                            {
                                                if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[cygoodsIndex4]["cygoods_kds"].ToString() + ","))
                                                {
                                                    if (tvloginList2.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                                    {
                                                        tvloginList2.Add(loginInfo["login_id"].ToString());
                                                    }
                                                    int cygoodsvideo_id2 = 1;
                                                    string[] login_kdsset = loginInfo["login_kdsset"].ToString().Split('@');
                                                    if (login_kdsset.Length > 8)
                                                    {
                                                        cygoodsvideo_id2 = Convert.ToInt16(login_kdsset[8]);
                                                    }
                                                    resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoodsList[cygoodsIndex4]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex4]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex4]["cygoods_goodsname"] }, { "login", loginInfo["login_id"].ToString() }, { "goodsvideo", cygoodsvideo_id2 } });
                                                }
                                            }
                                        }
                                    }
                                    resultprintList.Add(new Dictionary<string, Object>() { { "areanameold", cygoodsList[cygoodsIndex4]["cygoods_areaname"] }, { "areaname", cygoodsList[cygoodsIndex4]["cygoods_areaname"] }, { "goodsname", cygoodsList[cygoodsIndex4]["cygoods_goodsname"] }, { "login", "-1" }, { "goodsvideo", 1 } });
                                }
                            }
                        }
                    }
                }
                // Sequencing runs only for "点单" and "等叫单" when there are new lines, and covers old
                // and new rows of the order together.
                if (list.Count > 0 && (ordertype == "点单" || ordertype == "等叫单"))
                {
                    // Rows are sorted by serve date (an empty date counts as now), then by
                    // cygoods_shunxu, then by id, so the earliest-served dishes get the lowest
                    // positions.
                    cygoodsList = cygoodsList.OrderBy(a => a["cygoods_servewaydate"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(a["cygoods_servewaydate"])).ThenBy(a => Convert.ToInt16(a["cygoods_shunxu"])).ThenBy(a => Convert.ToInt32(a["cygoods_id"])).ToList();
                    int num1 = 0;
                    int num2 = 0;
                    int num3 = 0;
                    int cyorder_time22 = 0;
                    string set = "";
                    List<IDbDataParameter> sqlparaList = new List<IDbDataParameter>();
                    foreach (Dictionary<string, Object> item in cygoodsList)
                    {
                        num3++;
                        int num22 = 0;
                        // Rows with positive cygoods_shunxu get positions 1, 2, 3 in sorted order.
                        // cyorder_time22 becomes the last position times the area time, so three
                        // such rows with an area time of 5 give 15.
                        if (Convert.ToInt16(item["cygoods_shunxu"]) > 0)
                        {
                            num1++;
                            num22 = num1;
                            cyorder_time22 = num22 * cyorder_areacatetime;
                            ts2.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue where cygoods_id=@cygoods_id", new IDbDataParameter[] { DBHelper.CreateParameter("cygoods_id", DbType.Int32, item["cygoods_id"]), DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, num22) });
                        }
                        else if (Convert.ToInt16(item["cygoods_shunxu"]) == -1)
                        {
                            num2++;
                            num22 = 1;
                            ts2.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue,cygoods_areacatetime=10 where cygoods_id=@cygoods_id", new IDbDataParameter[] { DBHelper.CreateParameter("cygoods_id", DbType.Int32, item["cygoods_id"]), DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, num22) });
                        }
                        // Only rows added in this request, marked by goods_timestr, have a queued
                        // task to adjust.
                        if (item.ContainsKey("goods_timestr"))
                        {
                            int indexadd = cygongxuListAdd.FindIndex(a => a["cygongxu_cygoods"].ToString() == item["cygoods_id"].ToString());
                            if (indexadd > -1)
                            {
                                int cygongxu_step = 0;
                                int gongxuIndex = gongxuList.FindIndex(a => a["gongxu_id"].ToString() == cygongxuListAdd[indexadd]["cygongxu_gongxu"].ToString());
                                if (gongxuIndex > -1)
                                {
                                    cygongxu_step = Convert.ToInt16(gongxuList[gongxuIndex]["gongxu_type1"]);
                                }
                                // For steps whose gongxu_type1 is 1, the task gets the row's
                                // position; for other steps it gets 1 when the row has a position
                                // and 0 when it has none.
                                cygongxuListAdd[indexadd] = KdsBLL.CreateCygongxuInfo(cygongxuListAdd[indexadd], item["cygoods_serveway"].ToString(), item["goods_timestr"].ToString(), item["goods_pointstr"].ToString(), cygongxu_step == 1 ? num22 : (num22 == 0 ? 0 : 1));
                            }
                        }
                    }

                    // When no row had a positive position, the order time falls back to the area's
                    // order time and then to the store's store_cyordertime.
                    if (cyorder_time22 == 0)
                    {
                        cyorder_time22 = cyorder_time;
                    }
                    if (cyorder_time22 == 0)
                    {
                        cyorder_time22 = Convert.ToInt16(stores["store_cyordertime"]);
                    }

                    sqlparaList.Add(DBHelper.CreateParameter("cyorder_id", DbType.Int32, id));
                    sqlparaList.Add(DBHelper.CreateParameter("cyorder_time", DbType.Int16, cyorder_time22));
                    // The order's serve date is filled from the first new line's datetime, but
                    // only while it is still empty and some row that is not held has
                    // cygoods_shunxu of -1 or more.
                    if (cyorder_servewaydate == DBNull.Value && cygoodsList.FindIndex(a => (Convert.ToInt32(a["cygoods_id"]) > 0 && Convert.ToInt16(a["cygoods_shunxu"]) > -1) && a["cygoods_serveway"].ToString() != "1") > -1)
                    {
                        cyorder_servewaydate = list[0]["datetime"];
                        set = ",cyorder_servewaydate=@cyorder_servewaydate";
                        sqlparaList.Add(DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, list[0]["datetime"]));
                    }

                    ts2.ExecuteNonQuery("update db_cyorder set cyorder_time=@cyorder_time" + set + " where cyorder_id=@cyorder_id", sqlparaList.ToArray());
                    // Queued tasks are written only here, so tasks built in the main pass reach
                    // db_cygongxu only for "点单" and "等叫单".
                    if (cygongxuListAdd.Count > 0)
                    {
                        ts2.Inserts(cygongxuListAdd, "db_cygongxu");
                    }
                }
                // One commit covers every ts2 write from all branches above.
                ts2.TSCommit();
                double datetimestr2 = (DateTime.Now - date1).TotalMilliseconds;
                int num21 = list3 != null && list3.Count > 0 ? list3.Count : list.Count;
                datetimestr = datetimestr + "" + DateTime.Now.ToString("mm:ss.fff") + "完成" + datetimestr2.ToString("F0") + " | " + ordertype + ":" + num21 + " | ordermt:" + stores["store_name"].ToString();
                // The timing line, with ordertype, line count and store name, is logged only when
                // the kitchen step took more than 2000 ms.
                if (datetimestr2 > 2000)
                {
                    Log.WriteSysLog(datetimestr);
                }
            }
            catch (Exception ex)
            {
                // A failure anywhere in the kitchen step logs the timing so far and the error,
                // rolls back all ts2 writes, and returns 42005. The order header committed earlier
                // stays.
                Log.WriteSysLog(datetimestr);

                int num21 = list3 != null && list3.Count > 0 ? list3.Count : list.Count;
                Log.WriteSysLog("42005\t" + ex.ToString() + "|" + stores["store_name"].ToString() + " | " + ordertype + ":" + list.Count);
                ts2.TSRollback();
                resultMap["code"] = "42005";
                resultMap["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(resultMap);
            }
            try
            {
                // Printing runs after commit; each new goods row is searched for printers through
                // KdsBLL.PrintSearch, and rows with no printer are left out.
                foreach (Dictionary<string, Object> item in leibiezhuanprintList)
                {
                    List<Dictionary<string, Object>> printList = KdsBLL.PrintSearch(datas_index, company, store, item, 1);
                    if (printList.Count > 0)
                    {
                        // A print job is keyed by the goods id passed through Utils.fillZero with
                        // length 8, and printtype "1" marks a per-dish job.
                        item["code"] = Utils.fillZero(item["cygoods_id"].ToString(), 8);
                        item["url"] = "";
                        item["printtype"] = "1";
                        item["printlist"] = printList;

                        int gongxuIndex = gongxuList.FindIndex(info => info["gongxu_id"].ToString() == item["cygongxu_gongxu"].ToString());
                        if (gongxuIndex > -1)
                        {
                            // The step and cook names are added when found in gongxuList and
                            // personList22; the "2" variants are always blank.
                            item["gongxu_name"] = gongxuList[gongxuIndex]["gongxu_name"];
                        }
                        item["gongxu_name2"] = "";
                        int personIndex = personList22.FindIndex(info => info["person_id"].ToString() == item["cygongxu_person"].ToString());
                        if (personIndex > -1)
                        {
                            item["person_name"] = personList22[personIndex]["person_name"];
                        }
                        item["person_name2"] = "";

                        // A job missing either area name key is logged in full before being added.
                        if (!item.ContainsKey("cygoods_areaname") || !item.ContainsKey("cygoods_areaname2"))
                        {
                            Log.WriteSysLog(JsonConvert.SerializeObject(item));
                        }
                        printList2.Add(item);
                    }
                }
                // Start orders add one combined job of printtype "2" for all started dishes,
                // headed by the last started dish's area name.
                if (ordertype == "起菜单" || ordertype == "类别起菜单" || ordertype == "整桌起菜")
                {
                    List<Dictionary<string, Object>> printResult = KdsBLL.PrintSearch2(datas_index, company, store, qicaiList2);
                    if (printResult.Count > 0)
                    {
                        Dictionary<string, Object> item = new Dictionary<string, object>();
                        item["code"] = "";
                        item["url"] = "";
                        item["printtype"] = "2";
                        item["cygoods_areaname"] = cygoods_areaname22;
                        item["printlist"] = printResult;
                        printList2.Add(item);
                    }
                }


                resultMap["num2"] = resultnum2;

                // textlist, loginlist, tvloginlist and gongxulist carry the screen notices,
                // changed screens, TV screens and print jobs built above.
                resultMap["textlist"] = resultprintList;
                resultMap["loginlist"] = resultloginList;
                resultMap["tvloginlist"] = tvloginList2;
                resultMap["gongxulist"] = printList2;

                // The success message appends kdsaddnum, the number of goods rows attempted in
                // this request.
                resultMap["message"] = "同步成功" + kdsaddnum;
                return JsonConvert.SerializeObject(resultMap);
            }
            catch (Exception ex)
            {
                // A failure while building print jobs returns 42005, but the committed order,
                // goods and task rows stay in the database.
                Log.WriteSysLog("42005\t" + ex.ToString() + "|" + store);
                if (requestMap.ContainsKey("list"))
                {
                    Log.WriteSysLog(requestMap["list"].ToString());
                }
                resultMap["code"] = "42005";
                resultMap["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(resultMap);
            }
        }
    }
}
