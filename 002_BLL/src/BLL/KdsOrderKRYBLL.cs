/*
 * Turns one JSON push of 'keruyun' orders into kitchen-display records for a store, and returns
 * what the screens must refresh. KdsOrderKRY first checks the request and the store row. It then
 * finds or inserts the db_cyorder row under a first transaction and commits it. Next it applies
 * the ordertype-specific changes and the new or returned dishes under a second transaction. Along
 * the way it fills shared lists of notices, affected logins and TV logins, and collects new dishes
 * for printing. Print jobs are built only after the second commit.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyriFen;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using System.Web;
namespace BLL
{
    /// <summary>
    /// Holds only the static entry point and keeps no state between calls; every working list lives
    /// in locals of KdsOrderKRY.
    /// </summary>
    public class KdsOrderKRYBLL
    {
        /// <summary>
        /// Returns a serialized dictionary with code and message. Code "0" means success, and then
        /// num2, textlist, loginlist, tvloginlist and gongxulist are added. Failure codes are 42002
        /// for input that cannot be parsed, 40004, 40007 and 42006 for store checks, and 42005 for
        /// order or dish errors. Each stage's catch returns early, except the store stage, whose
        /// errors are only logged.
        /// </summary>
        public static string KdsOrderKRY(string requestStr)
        {
            // Starts as success; each failing branch overwrites code and message before
            // serializing and returning.
            Dictionary<string, object> result = new Dictionary<string, object>();
            result.Add("code", "0");
            result.Add("message", "SUCCESS");
            // datas_index selects the database connection through DBHelper.DBNList and is passed
            // to every DAL, DAO and transaction helper call below.
            int datas_index = 0;
            string company = "";
            string store = "";
            string ordertype = "";
            // ssList carries the order header at index 0 (ordertime, bianhao, areaname, saletype,
            // addtype, againprint). list holds dishes to add or return. list2 holds dishes to urge
            // ("催菜单"), list3 dishes to serve ("起菜单"), list4 the new table for "转台单", and list5
            // dishes moved by "转菜单". A key absent from the request leaves its list null.
            List<Dictionary<string, object>> ssList = null;
            List<Dictionary<string, object>> list = null;
            List<Dictionary<string, object>> list2 = null;
            List<Dictionary<string, object>> list3 = null;
            List<Dictionary<string, object>> list4 = null;
            List<Dictionary<string, object>> list5 = null;
            Dictionary<string, object> args = new Dictionary<string, object>();
            try
            {
                // Any parse or conversion error in this block, including a malformed nested list,
                // ends the request with 42002 and logs the store id.
                args = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestStr);
                if (args.ContainsKey("datas_index"))
                {
                    // Convert.ToInt16 throws for values outside -32768..32767, and such a value
                    // also lands in the 42002 branch.
                    datas_index =Convert.ToInt16(args["datas_index"]);
                }
                if (args.ContainsKey("company"))
                {
                    company = args["company"].ToString();
                }
                if (args.ContainsKey("store"))
                {
                    store = args["store"].ToString();
                }
                if (args.ContainsKey("ordertype"))
                {
                    ordertype = args["ordertype"].ToString();
                }
                if (args.ContainsKey("ssList"))
                {
                    // A nested array comes back from the outer parse as a JSON token inside the
                    // dictionary. ToString re-serializes it so it can be parsed into the typed
                    // list.
                    ssList =JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(args["ssList"].ToString());
                }
                if (args.ContainsKey("list"))
                {
                    list =JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(args["list"].ToString());
                }
                if (args.ContainsKey("list2"))
                {
                    list2 =JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(args["list2"].ToString());
                }
                if (args.ContainsKey("list3"))
                {
                    list3 =JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(args["list3"].ToString());
                }
                if (args.ContainsKey("list4"))
                {
                    list4 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(args["list4"].ToString());
                }
                if (args.ContainsKey("list5"))
                {
                    list5 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(args["list5"].ToString());
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString() + "|" + store);
                result["code"] = "42002";
                result["message"] = "网关接口参数验证失败,不是有效的JSON数据格式";
                return JsonConvert.SerializeObject(result);
            }
            // Loads the store row by store_id with just the columns read later: kds date, default
            // order time, name, module bits, open flag, end date and kdstype.
            Dictionary<string, object> storeInfo = DALHelp.SelectKey(datas_index, "store_id", store,"db_store", "store_id,store_kdsdate,store_cyordertime,store_name,store_mokuai,store_isok,store_enddate,store_kdstype");
            try
            {
                // The checks run in this order and each returns at once with its own code: closed
                // store (store_isok 0), then expired store (store_enddate before now), then
                // missing module bit.
                if (Convert.ToInt16(storeInfo["store_isok"])==0)
                {
                    result["code"] = "40004";
                    result["message"] = "门店已关闭";
                    return JsonConvert.SerializeObject(result);
                }
                if (Convert.ToDateTime(storeInfo["store_enddate"]) < DateTime.Now)
                {
                    result["code"] = "40007";
                    result["message"] = "门店已到期";
                    return JsonConvert.SerializeObject(result);
                }
                // store_mokuai is a bit set in which bit value 16 must be present. For example, 48
                // (32+16) passes, while 40 (32+8) fails with 42006.
                if ((Convert.ToInt64(storeInfo["store_mokuai"]) & 16) != 16)
                {
                    result["code"] = "42006";
                    result["message"] = "没有开通KDS模块";
                    return JsonConvert.SerializeObject(result);
                }
                // store_kdsdate holds the order time of the previous request stamped for this
                // store. Both times are formatted to whole seconds, so 12:00:05.100 and
                // 12:00:05.900 count as equal and the request pauses two seconds before going on.
                // A DBNull stamp skips the comparison.
                if (storeInfo["store_kdsdate"] != DBNull.Value && (Convert.ToDateTime(storeInfo["store_kdsdate"])).ToString("yyyy-MM-dd HH:mm:ss") == (Convert.ToDateTime(ssList[0]["ordertime"])).ToString("yyyy-MM-dd HH:mm:ss"))
                {
                    Thread.Sleep(2000);
                }
                // Stamps this request's order time on the store, so the next request is compared
                // against it. Errors in this block are logged together with the raw list, and
                // processing continues.
                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_store set store_kdsdate=@store_kdsdate where store_id=@store_id"
                    , DBHelper.CreateParameter("store_id", DbType.Int32, store)
                    , DBHelper.CreateParameter("store_kdsdate", DbType.DateTime, ssList[0]["ordertime"]));
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString() + "|" + store);
                if (args.ContainsKey("list"))
                {
                    Log.WriteSysLog(args["list"].ToString());
                }
            }
            // These locals carry the order id and order-level attributes into dish creation. A
            // stored order overwrites them with its saved values; a new order fills them from the
            // shift rule and the area lookup.
            string cyorder = "0";
            // TSDAL covers only the order lookup and insert. It is committed before any dish work,
            // so a later dish failure leaves the order row in place.
            TSHelper TSDAL = new TSHelper(datas_index);
            string time = "";
            string member = "0";
            string cyorder_area = "0";
            int cyorder_areacatetime = 0;
            int cyordertime = 0;
            // servewaydate stays DBNull while the order has no serve time; DBNull is what later
            // allows cyorder_servewaydate to be set, once.
            object servewaydate = DBNull.Value;
            DateTime cyorderDate = Convert.ToDateTime(ssList[0]["ordertime"]);
            string addtype = ssList[0]["addtype"].ToString();
            string areaparent = ssList[0]["areaparent"].ToString();
            string saletype = ssList[0]["saletype"].ToString();
            // Normalises the sale-type label "内用" to "堂食", so orders and dishes store a single
            // label for it; any other value passes through unchanged.
            if (saletype == "内用")
            {
                saletype = "堂食";
            }
            //订单
            List<Dictionary<string, object>> cyorderList;
            try
            {
                // An order is keyed by the feed's bianhao together with the 'keruyun' api tag and
                // the store id, so the same bianhao in two stores gives two orders.
                cyorderList = TSDAL.Selects("select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype " +
                      "from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='keruyun' and cyorder_store=@cyorder_store", DBHelper.CreateParameter("cyorder_idapi", DbType.String, ssList[0]["bianhao"])
                      ,DBHelper.CreateParameter("cyorder_store", DbType.Int32, store));
                // No stored order yet, so one is built from the header. cyorder_time starts at 0
                // and is filled later by the "点单"/"等叫单" step.
                if (cyorderList.Count == 0)
                {
                    Dictionary<string, object> addInfo = new Dictionary<string, object>();
                    addInfo["cyorder_company"] = company;
                    addInfo["cyorder_store"] = store;
                    addInfo["cyorder_api"] = "keruyun";
                    addInfo["cyorder_idapi"] = ssList[0]["bianhao"];
                    addInfo["cyorder_adddate"] = cyorderDate;
                    addInfo["cyorder_statu"] = 0;
                    addInfo["cyorder_areaname"] = ssList[0]["areaname"];
                    addInfo["cyorder_areaname2"] = ssList[0]["areaname"];
                    addInfo["cyorder_renshu"] = ssList[0]["renshu"];
                    addInfo["cyorder_saletype"] = saletype;
                    addInfo["cyorder_time"] = 0;
                    addInfo["cyorder_person"] = 0;
                    addInfo["cyorder_isupload"] = 0;
                    // The shift is derived from the order hour: 15:59 gives "午餐", while 16:00 and
                    // later give "晚餐".
                    if (Convert.ToDateTime(ssList[0]["ordertime"]).Hour >= 16)
                    {
                        time = "晚餐";
                    }
                    else
                    {
                        time = "午餐";
                    }
                    addInfo["cyorder_shiduan"] = time;
                    // Maps the feed's table name to a local area through area_nameapi. A match
                    // supplies the area id, replaces areaparent with the category name, and takes
                    // the category's per-course time and order time. No match leaves area "0" and
                    // the request's areaparent.
                    List<Dictionary<string, object>> areaList = DALHelp.Selects(datas_index, "select area_id,area_nameapi,areacate_time,areacate_cyordertime,areacate_name from db_area with (nolock) left join db_areacate with (nolock) on areacate_id=area_cate where area_company=@area_company and area_store=@area_store", DBHelper.CreateParameter("area_company", DbType.Int32, company)
                            ,DBHelper.CreateParameter("area_store", DbType.Int32, store));
                    int areaindex = areaList.FindIndex(areaInfo => areaInfo["area_nameapi"].ToString() == ssList[0]["areaname"].ToString());
                    if (areaindex > -1)
                    {
                        cyorder_area = areaList[areaindex]["area_id"].ToString();
                        areaparent = areaList[areaindex]["areacate_name"].ToString();
                        cyorder_areacatetime = Convert.ToInt16(areaList[areaindex]["areacate_time"]);
                        cyordertime = Convert.ToInt16(areaList[areaindex]["areacate_cyordertime"]);
                    }
                    addInfo["cyorder_areaparent"] = areaparent;
                    addInfo["cyorder_areacatetime"] = cyorder_areacatetime;
                    addInfo["cyorder_member"] = member;
                    addInfo["cyorder_area"] = cyorder_area;
                    // Insert gives the new id as a string, or null when no id comes back.
                    cyorder = TSDAL.Insert(addInfo, "db_cyorder", "cyorder_id");
                    // On a null id, the row is looked up again by the same key. If found, its
                    // stored values are used as for an existing order; otherwise the transaction
                    // is rolled back and 42005 is returned.
                    if (cyorder == null)
                    {
                        cyorderList = DALHelp.Selects(datas_index, "select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype " +
                                  "from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='keruyun' and cyorder_store=@cyorder_store", DBHelper.CreateParameter("cyorder_idapi", DbType.String, ssList[0]["bianhao"])
                                  ,DBHelper.CreateParameter("cyorder_store", DbType.Int32, store));
                        if (cyorderList.Count > 0)
                        {
                            cyorder = cyorderList[0]["cyorder_id"].ToString();
                            time = cyorderList[0]["cyorder_shiduan"].ToString();
                            member = cyorderList[0]["cyorder_member"].ToString();
                            cyorder_area = cyorderList[0]["cyorder_area"].ToString();
                            cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
                            cyordertime = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
                            cyorderDate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                            servewaydate = cyorderList[0]["cyorder_servewaydate"];
                        }
                        else
                        {
                            Log.WriteSysLog("42005	订单添加错误|" + store + "|" + ssList[0]["bianhao"].ToString());
                            TSDAL.TSRollback();
                            result["code"] = "42005";
                            result["message"] = "订单添加错误";
                            return JsonConvert.SerializeObject(result);
                        }
                    }
                    else
                    {
                        // Adding the new row, now with its id, to cyorderList lets the transfer
                        // steps read cyorder_idapi, cyorder_renshu and cyorder_saletype from
                        // cyorderList[0], as they would for a stored order.
                        addInfo["cyorder_id"] = cyorder;
                        cyorderList.Add(addInfo);
                    }
                }
                else
                {
                    // For an existing order, its stored shift, member, area, course time, order
                    // time, add date and serve time replace the header-derived values. Dishes
                    // added by later requests therefore follow the order's first request.
                    cyorder = cyorderList[0]["cyorder_id"].ToString();
                    time = cyorderList[0]["cyorder_shiduan"].ToString();
                    member = cyorderList[0]["cyorder_member"].ToString();
                    cyorder_area = cyorderList[0]["cyorder_area"].ToString();
                    cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
                    cyordertime = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
                    cyorderDate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                    servewaydate = cyorderList[0]["cyorder_servewaydate"];
                }
                TSDAL.TSCommit();
            }
            catch (Exception ex)
            {
                // Any error while finding or creating the order rolls back TSDAL and returns
                // 42005; the raw list is logged when present.
                Log.WriteSysLog("42005	" + ex.ToString() + "|" + store);
                if (args.ContainsKey("list"))
                {
                    Log.WriteSysLog(args["list"].ToString());
                }
                TSDAL.TSRollback();
                result["code"] = "42005";
                result["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(result);
            }
            // timer and timestr build a trace of minute:second.millisecond marks. It is written to
            // the log only when the dish stage takes over two seconds or fails.
            DateTime timer = DateTime.Now;
            string timestr = timer.ToString("mm:ss.fff") + "开始 | ";
            // These are configuration snapshots: for the store they cover stations, station goods
            // rules, station staff, logins, TV logins, persons, person goods rules and goods; for
            // the company they cover process steps. Routing below reads these lists instead of
            // querying per dish.
            List<Dictionary<string, object>> kdsList = KdsDao.SelectkdsList(datas_index, store, true);
            List<Dictionary<string, object>> kdsgoods1List = KdsDao.Selectkdsgoods1List(datas_index, store, true);
            List<Dictionary<string, object>> kdsgoods2List = KdsDao.Selectkdsgoods2List(datas_index, store, true);
            List<Dictionary<string, object>> kdsgoods3List = KdsDao.Selectkdsgoods3List(datas_index, store, true);
            List<Dictionary<string, object>> kdspersonList = KdsDao.SelectkdspersonList(datas_index, store, true);
            List<Dictionary<string, object>> loginList = KdsDao.SelectloginList(datas_index, store, true);
            List<Dictionary<string, object>> tvloginList = KdsDao.SelecttvloginList(datas_index, store, true);
            List<Dictionary<string, object>> personList = KdsDao.SelectpersonList(datas_index, store, true);
            // personInfoList is built from personList by KdsBLL.CreatePersonList. Sale-type
            // filtering and person names for print jobs are read from it.
            List<Dictionary<string, object>> personInfoList = KdsBLL.CreatePersonList(personList);
            List<Dictionary<string, object>> persongoods1List = KdsDao.Selectpersongoods1List(datas_index, store, true);
            List<Dictionary<string, object>> persongoods2List = KdsDao.Selectpersongoods2List(datas_index, store, true);
            List<Dictionary<string, object>> persongoods3List = KdsDao.Selectpersongoods3List(datas_index, store, true);
            List<Dictionary<string, object>> goodsList = KdsDao.SelectgoodsList(datas_index, store, true);
            List<Dictionary<string, object>> gongxuList = KdsDao.SelectgongxuList(datas_index, company, true);
            //菜品
            List<Dictionary<string, object>> cygoodsList = new List<Dictionary<string, object>>();
            // The order's dish rows are loaded only when neither a table transfer (list4) nor a
            // dish transfer (list5) entry is present. Otherwise cygoodsList starts empty and gains
            // only the rows created in this request.
            if (list4.Count == 0 && list5.Count == 0)
            {
                cygoodsList = DALHelp.Selects(datas_index, "select cygoods_id,cygoods_type,cygoods_goodsname,cygoods_serveway,cygoods_area,cygoods_areaname,cygoods_saletype,cygoods_kds,cygoods_shunxu,cygoods_servewaydate,cygoods_adddate,cygoods_hanton_adddate,cygoods_hanton_modidate,cygoods_numbetrue,cygoods_goodsbianhao,cygoods_goodsflg " +
                        "from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store", DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorder)
                        ,DBHelper.CreateParameter("cygoods_store", DbType.Int32, store));
            }
            //工序
            List<Dictionary<string, object>> cygongxuList = new List<Dictionary<string, object>>();
            // When there are dishes to add, all open (statu 0) process rows of the store from the
            // last three hours are loaded, giving a store-wide load count per person. With no
            // dishes and no dish transfer, only this order's open rows are loaded. With only a
            // dish transfer, the list stays empty until that step fills it.
            if (list.Count > 0)
            {
                cygongxuList = DALHelp.Selects(datas_index, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_adddate>@cygongxu_adddate and cygongxu_store=@cygongxu_store and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_adddate", DbType.DateTime, (DateTime.Now.AddHours(-3)).ToString("yyyy-MM-dd HH:mm:ss"))
                    , DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store));
            }
            else if (list5.Count <= 0)
            {
                cygongxuList = DALHelp.Selects(datas_index, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorder)
                        , DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store));
            }
            timestr += (DateTime.Now).ToString("mm:ss.fff") + "工序 | ";
            // num counts the station rows attempted for new dishes and ends up in the success
            // message; num2 is returned as it stands.
            int num = 0;
            int num2 = 0;
            string areaname2 = "";
            // These outputs are shared by every branch below. textlist holds notices (old area,
            // new area, dish, login, goodsvideo), and loginlist and tvloginlist hold distinct
            // login ids. gongxulist holds print jobs, cygongxuListAdd the process rows waiting for
            // bulk insert, gongxucygongxuList the created dishes to print, and pkgcygoodsList the
            // dishes released by "起菜单".
            List<Dictionary<string, object>> textlist = new List<Dictionary<string, object>>();
            List<string> loginlist = new List<string>();
            List<string> tvloginlist = new List<string>();
            List<Dictionary<string, object>> gongxulist = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> cygongxuListAdd = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> gongxucygongxuList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> pkgcygoodsList = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> errorgoodsList = new List<Dictionary<string, object>>();
            // TSDAL2 covers every dish-level write of all branches, so a single failure anywhere
            // rolls all of them back together.
            TSHelper TSDAL2 = new TSHelper(datas_index);
            try
            {
                // Dish transfer ("转菜单") runs only on a first print (againprint "0"). It takes this
                // store's newest 'keruyun' order from the last six hours at the old table name
                // (areanameold) and moves the named dishes from it into the current order.
                if (ordertype == "转菜单" && list5.Count > 0 && ssList[0]["againprint"].ToString() == "0")
                {
                    List<Dictionary<string, object>> oldcyorderList = TSDAL2.Selects("select top 1 cyorder_id from db_cyorder where cyorder_adddate>@cyorder_adddate and cyorder_store=@cyorder_store and cyorder_areaname=@cyorder_areaname and cyorder_api='keruyun' order by cyorder_adddate desc"
                        , DBHelper.CreateParameter("cyorder_adddate", DbType.DateTime, DateTime.Now.AddHours(-6))
                        , DBHelper.CreateParameter("cyorder_store", DbType.Int32, store)
                        , DBHelper.CreateParameter("cyorder_areaname", DbType.String, ssList[0]["areanameold"]));
                    if (oldcyorderList.Count > 0)
                    {
                        // Replaces cygongxuList with the old order's open process rows, so the
                        // assigned login of each moved dish can be found.
                        cygongxuList = TSDAL2.Selects("select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0"
                            , DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, oldcyorderList[0]["cyorder_id"])
                            , DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store));

                        // Only dish rows still live, with numbetrue above 0, are candidates for
                        // moving.
                        List<Dictionary<string, object>> oldcygoodsList = TSDAL2.Selects("select cygoods_id,cygoods_idapi,cygoods_type,cygoods_goodsname,cygoods_haston_numbe,cygoods_serveway,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store and cygoods_numbetrue>0"
                            , DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, oldcyorderList[0]["cyorder_id"])
                            , DBHelper.CreateParameter("cygoods_store", DbType.Int32, store));

                        foreach (Dictionary<string, object> item in list5)
                        {
                            var goodsname = item["goodsname"].ToString();
                            // A list5 name picks the first type-1 row with that name. All type-1
                            // rows sharing its goodsbianhao and carrying goodsflg 1 are then moved
                            // together.
                            int index = oldcygoodsList.FindIndex(a => a["cygoods_goodsname"].ToString() == goodsname && Convert.ToInt16(a["cygoods_type"]) == 1);
                            if (index > -1)
                            {
                                var goodsbianhao = oldcygoodsList[index]["cygoods_goodsbianhao"].ToString();
                                List<Dictionary<string, object>> cygoodsList2 = oldcygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);
                                DataTable dataTable = new DataTable();
                                for (int i = 0; i < cygoodsList2.Count; i++)
                                {
                                    // The update keeps the previous area name in cygoods_areaname2
                                    // and sets the new table, parent area, head count and sale
                                    // type from the current order. Its OUTPUT clause returns the
                                    // changed row, so the notice can show both old and new names.
                                    dataTable = TSDAL2.ExecuteReader("update db_cygoods set cygoods_cyorder=@cygoods_cyorder,cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent,cygoods_renshu=@cygoods_renshu,cygoods_saletype=@cygoods_saletype output inserted.cygoods_areaname2,inserted.cygoods_areaname,inserted.cygoods_area,inserted.cygoods_kds where cygoods_id=@cygoods_id"
                                        , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[i]["cygoods_id"])
                                        , DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorder)
                                        , DBHelper.CreateParameter("cygoods_areaname", DbType.String, ssList[0]["areaname"])
                                        , DBHelper.CreateParameter("cygoods_areaparent", DbType.String, ssList[0]["areaparent"])
                                        , DBHelper.CreateParameter("cygoods_renshu", DbType.Int16, cyorderList[0]["cyorder_renshu"])
                                        , DBHelper.CreateParameter("cygoods_saletype", DbType.String, cyorderList[0]["cyorder_saletype"]));
                                    // The moved dish's assigned login goes into loginlist once. It
                                    // gets a notice only when the update returned a row.
                                    var cygongxuindex = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[i]["cygoods_id"].ToString());
                                    if (cygongxuindex > -1)
                                    {
                                        string login = cygongxuList[cygongxuindex]["cygongxu_login"].ToString();
                                        if (loginlist.FindIndex(a => a == login) == -1)
                                        {
                                            loginlist.Add(login.ToString());
                                        }
                                        if (dataTable.Rows.Count > 0)
                                        {
                                            // goodsvideo comes from the ninth '@'-separated field
                                            // of the login's login_kdsset. It defaults to 1 when
                                            // the login is not found or has fewer than nine
                                            // fields; for example, "1@1@0@1@1@0@1@1@0" yields 0.
                                            int goodsvideo = 1;
                                            int loginindex = loginList.FindIndex(a => a["login_id"].ToString() == login);
                                            if (loginindex > -1)
                                            {
                                                string[] loginkdssetList = loginList[loginindex]["login_kdsset"].ToString().Split('@');
                                                if (loginkdssetList.Length > 8)
                                                {
                                                    goodsvideo = Convert.ToInt16(loginkdssetList[8]);
                                                }
                                            }
                                            textlist.Add(new Dictionary<string, object>
                                            {
                                                ["areanameold"] = dataTable.Rows[0]["cygoods_areaname2"]
                                                ,["areaname"] = dataTable.Rows[0]["cygoods_areaname"]
                                                ,["goodsname"] = cygoodsList2[i]["cygoods_goodsname"]
                                                ,["login"] = login
                                                ,["goodsvideo"] = goodsvideo
                                            });
                                        }
                                    }
                                }
                                // dataTable holds the output of the last update in the loop. When
                                // no row was moved, it is still the empty table created above, and
                                // no TV notices are added.
                                if (dataTable.Rows.Count > 0)
                                {
                                    foreach (var loginInfo in tvloginList)
                                    {
                                        // A TV login matches when each of its three filters (sale
                                        // type, area, station) is empty or contains the value
                                        // wrapped in commas; area "0" matches every TV. For
                                        // instance, login_areas ",3,12," matches area 12 but not
                                        // area 1, because ",1," is not a substring.
                                        if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cyorderList[0]["cyorder_saletype"].ToString() + ",")) &&
                                                (loginInfo["login_areas"].ToString() == "" || dataTable.Rows[0]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + dataTable.Rows[0]["cygoods_area"]?.ToString() + ","))
                                                && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + dataTable.Rows[0]["cygoods_kds"].ToString() + ",")))
                                        {
                                            // tvloginlist keeps each login id once, however many
                                            // dishes match that login.
                                            if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                            {
                                                tvloginlist.Add(loginInfo["login_id"].ToString());
                                            }
                                            int goodsvideo = 1;
                                            var loginkdssetList = loginInfo["login_kdsset"].ToString().Split('@');
                                            if (loginkdssetList.Length > 8)
                                            {
                                                goodsvideo = Convert.ToInt16(loginkdssetList[8]);
                                            }
                                            textlist.Add(new Dictionary<string, object>
                                            {
                                                ["areanameold"] = dataTable.Rows[0]["cygoods_areaname2"]
                                            ,["areaname"] = dataTable.Rows[0]["cygoods_areaname"]
                                            ,["goodsname"] = oldcygoodsList[index]["cygoods_goodsname"]
                                            ,["login"] = loginInfo["login_id"].ToString()
                                            ,["goodsvideo"] = goodsvideo
                                            });
                                        }
                                    }
                                    // One more notice per moved dish carries login "-1"; it is
                                    // added regardless of which TV logins matched.
                                    textlist.Add(new Dictionary<string, object>
                                    {
                                        ["areanameold"] = dataTable.Rows[0]["cygoods_areaname2"]
                                        ,["areaname"] = dataTable.Rows[0]["cygoods_areaname"]
                                        ,["goodsname"] = oldcygoodsList[index]["cygoods_goodsname"]
                                        ,["login"] = "-1"
                                        ,["goodsvideo"] = 1
                                    });
                                }
                            }
                        }
                    }
                }
                // Table transfer ("转台单") runs on a first print. The current order, matched by
                // bianhao in cyorderList, takes the table name and parent area from list4[0], and
                // the OUTPUT row keeps the previous name from cyorder_areaname2.
                if (ordertype == "转台单" && list4.Count > 0 && ssList[0]["againprint"].ToString() == "0")
                {
                    var idapi = ssList[0]["bianhao"].ToString();
                    int index = cyorderList.FindIndex(a => a["cyorder_idapi"].ToString() == idapi);
                    if (index > -1)
                    {
                        DataTable dataTable = TSDAL2.ExecuteReader("update db_cyorder set cyorder_areaname2=cyorder_areaname,cyorder_areaname=@cyorder_areaname,cyorder_areaparent=@cyorder_areaparent output inserted.cyorder_areaname2,inserted.cyorder_areaname,inserted.cyorder_area where cyorder_id=@cyorder_id"
                            , DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorderList[index]["cyorder_id"])
                            , DBHelper.CreateParameter("cyorder_areaname", DbType.String, list4[0]["areaname"])
                            , DBHelper.CreateParameter("cyorder_areaparent", DbType.String, list4[0]["areaparent"]));

                        // Every dish row of the order gets the same rename, so each dish keeps its
                        // own previous area name in cygoods_areaname2.
                        TSDAL2.ExecuteNonQuery("update db_cygoods set cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent where cygoods_cyorder=@cygoods_cyorder"
                            , DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderList[index]["cyorder_id"])
                            , DBHelper.CreateParameter("cygoods_areaname", DbType.String, list4[0]["areaname"])
                            , DBHelper.CreateParameter("cygoods_areaparent", DbType.String, list4[0]["areaparent"]));
                        // Each open process row of this order in cygongxuList adds its login and a
                        // notice with an empty dish name and goodsvideo 0. That makes one notice
                        // per process row, not one per login.
                        List<Dictionary<string, object>> cygongxuList2 = cygongxuList.FindAll(a => a["cygongxu_cyorder"].ToString() == cyorderList[index]["cyorder_id"].ToString());
                        foreach (var item in cygongxuList2)
                        {
                            string login = item["cygongxu_login"].ToString();
                            if (loginlist.FindIndex(a => a == login) == -1)
                            {
                                loginlist.Add(login.ToString());
                            }
                            if (dataTable.Rows.Count > 0)
                            {
                                textlist.Add(new Dictionary<string, object>
                                {
                                    ["areanameold"] = dataTable.Rows[0]["cyorder_areaname2"]
                                    ,["areaname"] = dataTable.Rows[0]["cyorder_areaname"]
                                    ,["goodsname"] = ""
                                    ,["login"] = login
                                    ,["goodsvideo"] = 0
                                });
                            }
                        }
                        if (dataTable.Rows.Count > 0)
                        {
                            foreach (var loginInfo in tvloginList)
                            {
                                // Only the area filter applies to TV logins here; sale type and
                                // station are not checked for this order-level notice.
                                if (loginInfo["login_areas"].ToString() == "" || dataTable.Rows[0]["cyorder_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + dataTable.Rows[0]["cyorder_area"]?.ToString() + ","))
                                {
                                    if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                    {
                                        tvloginlist.Add(loginInfo["login_id"].ToString());
                                    }
                                    textlist.Add(new Dictionary<string, object>
                                    {
                                        ["areanameold"] = dataTable.Rows[0]["cyorder_areaname2"]
                                        ,["areaname"] = dataTable.Rows[0]["cyorder_areaname"]
                                        ,["goodsname"] = ""
                                        ,["login"] = loginInfo["login_id"].ToString()
                                        ,["goodsvideo"] = 0
                                    });
                                }
                            }
                            textlist.Add(new Dictionary<string, object>
                            {
                                ["areanameold"] = dataTable.Rows[0]["cyorder_areaname2"]
                                ,["areaname"] = dataTable.Rows[0]["cyorder_areaname"]
                                ,["goodsname"] = ""
                                ,["login"] = "-1"
                                ,["goodsvideo"] = 0
                            });
                        }
                    }
                }
                // Serve ("起菜单"): each list3 name is matched to a waiting dish (serveway 1) that is
                // live, type 1 and carries goodsflg 1. Names with no such dish are skipped.
                if (ordertype == "起菜单" && list3.Count > 0)
                {
                    foreach (var item in list3)
                    {
                        var goodsname = item["goodsname"].ToString();
                        int index = cygoodsList.FindIndex(a => a["cygoods_goodsname"].ToString() == goodsname && Convert.ToInt16(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);
                        if (index > -1)
                        {
                            // The matched row goes to pkgcygoodsList for the serve print job, and
                            // areaname2 keeps the area of the last matched dish for that job.
                            pkgcygoodsList.Add(cygoodsList[index]);
                            areaname2 = cygoodsList[index]["cygoods_areaname"].ToString();
                            var cygoodsbianhao = cygoodsList[index]["cygoods_goodsbianhao"].ToString();
                            // All waiting type-1 rows sharing the goodsbianhao are released
                            // together, so a dish split across stations starts at every station at
                            // once.
                            List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoodsbianhao && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1);
                            for (int i = 0; i < cygoodsList2.Count; i++)
                            {
                                // Marks the row served at the list3 datetime. cygoods_fdate
                                // becomes that time plus cygoods_time minutes (12:00 with 15 gives
                                // 12:15), or null when cygoods_time is 0.
                                TSDAL2.ExecuteNonQuery("update db_cygoods set cygoods_serveway=0,cygoods_servewaydate=@cygoods_servewaydate,cygoods_fdate=(case when cygoods_time>0 then DATEADD(mi,cygoods_time,@cygoods_servewaydate) else null end) where cygoods_id=@cygoods_id"
                                    , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[i]["cygoods_id"])
                                    , DBHelper.CreateParameter("cygoods_servewaydate", DbType.DateTime, item["datetime"]));
                                // Process rows whose step has gongxu_type1 1 get a deadline scaled
                                // by the dish's course number. For example, cygongxu_time 5 and
                                // cygoods_shunxutrue 3 give 15 minutes after the serve time; rows
                                // with course number 0 are not touched.
                                TSDAL2.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time*cygoods_shunxutrue,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygoods_shunxutrue>0 and cygongxu_time>0 and gongxu_type1=1"
                                    , DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList2[i]["cygoods_id"])
                                    , DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, item["datetime"]));
                                // Process rows whose step has gongxu_type1 0 get a flat deadline
                                // of serve time plus cygongxu_time minutes, whatever the course
                                // number.
                                TSDAL2.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygongxu_time>0 and gongxu_type1=0"
                                    , DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList2[i]["cygoods_id"])
                                    , DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, item["datetime"]));
                                // Only the first open process row found for each released dish row
                                // supplies the login and the notice.
                                var cygongxuindex = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[i]["cygoods_id"].ToString());
                                if (cygongxuindex > -1)
                                {
                                    string login = cygongxuList[cygongxuindex]["cygongxu_login"].ToString();
                                    if (loginlist.FindIndex(a => a == login) == -1)
                                    {
                                        loginlist.Add(login.ToString());
                                    }
                                    int goodsvideo = 1;
                                    int loginindex = loginList.FindIndex(a => a["login_id"].ToString() == login);
                                    if (loginindex > -1)
                                    {
                                        string[] loginkdssetList = loginList[loginindex]["login_kdsset"].ToString().Split('@');
                                        if (loginkdssetList.Length > 8)
                                        {
                                            goodsvideo = Convert.ToInt16(loginkdssetList[8]);
                                        }
                                    }
                                    textlist.Add(new Dictionary<string, object>
                                    {
                                        ["areanameold"] = cygoodsList2[i]["cygoods_areaname"],
                                        ["areaname"] = cygoodsList2[i]["cygoods_areaname"],
                                        ["goodsname"] = cygoodsList2[i]["cygoods_goodsname"],
                                        ["login"] = login,
                                        ["goodsvideo"] = goodsvideo
                                    }
                                    );
                                }
                            }
                            // TV notices use the matched head row's sale type, area and station,
                            // and are added once per list3 name rather than once per released row.
                            foreach (var loginInfo in tvloginList)
                            {
                                if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[index]["cygoods_saletype"].ToString() + ",")) &&
                                                (loginInfo["login_areas"].ToString() == "" || cygoodsList[index]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[index]["cygoods_area"]?.ToString() + ","))
                                                && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[index]["cygoods_kds"].ToString() + ",")))
                                {
                                    if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                    {
                                        tvloginlist.Add(loginInfo["login_id"].ToString());
                                    }
                                    int goodsvideo = 1;
                                    string[] loginkdssetList = loginInfo["login_kdsset"].ToString().Split('@');
                                    if (loginkdssetList.Length > 8)
                                    {
                                        goodsvideo = Convert.ToInt16(loginkdssetList[8]);
                                    }
                                    textlist.Add(new Dictionary<string, object>
                                    {
                                        ["areanameold"] = cygoodsList[index]["cygoods_areaname"],
                                        ["areaname"] = cygoodsList[index]["cygoods_areaname"],
                                        ["goodsname"] = cygoodsList[index]["cygoods_goodsname"],
                                        ["login"] = loginInfo["login_id"].ToString(),
                                        ["goodsvideo"] = goodsvideo
                                    }
                           );
                                }
                            }
                            textlist.Add(new Dictionary<string, object>
                            {
                                ["areanameold"] = cygoodsList[index]["cygoods_areaname"],
                                ["areaname"] = cygoodsList[index]["cygoods_areaname"],
                                ["goodsname"] = cygoodsList[index]["cygoods_goodsname"],
                                ["login"] = "-1",
                                ["goodsvideo"] = 1
                            }
                            );
                        }

                    }
                    // The order gets a serve time only when it has none yet and at least one
                    // released dish has cygoods_shunxu above -1; the first list3 datetime is used.
                    if (servewaydate == DBNull.Value && pkgcygoodsList.FindIndex(a => Convert.ToInt16(a["cygoods_shunxu"]) > -1) > -1)
                    {
                        TSDAL2.ExecuteNonQuery("update db_cyorder set cyorder_servewaydate=@cyorder_servewaydate where cyorder_id=@cyorder_id"
                            , DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorder)
                            , DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, list3[0]["datetime"].ToString()));
                    }
                }
                // Urge ("催菜单"): each list2 name is matched to a live type-1 head row with goodsflg
                // 1. Unlike "起菜单", the dish does not have to be waiting.
                if (ordertype == "催菜单" && list2.Count > 0)
                {
                    foreach (var item in list2)
                    {
                        var goodsname = item["goodsname"].ToString();
                        int index = cygoodsList.FindIndex(a => a["cygoods_goodsname"].ToString() == goodsname && Convert.ToInt16(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);
                        if (index > -1)
                        {
                            var goodsbianhao = cygoodsList[index]["cygoods_goodsbianhao"].ToString();
                            List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1);
                            for (int i = 0; i < cygoodsList2.Count; i++)
                            {
                                // The first urge also sets cygoods_hanton_adddate, so it keeps the
                                // first urge time. Later urges only raise the counter and the
                                // modification time.
                                string sql = "";
                                if (cygoodsList2[i]["cygoods_hanton_adddate"] == DBNull.Value)
                                {
                                    sql = ",cygoods_hanton_adddate=@cygoods_hanton_modidate";
                                }

                                TSDAL2.ExecuteNonQuery("update db_cygoods set cygoods_haston_numbe=cygoods_haston_numbe+1" + sql + ",cygoods_hanton_modidate=@cygoods_hanton_modidate where cygoods_id=@cygoods_id"
                                    , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[i]["cygoods_id"])
                                    , DBHelper.CreateParameter("cygoods_hanton_modidate", DbType.DateTime, item["datetime"]));
                                var cygongxuindex = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[i]["cygoods_id"].ToString());
                                if (cygongxuindex > -1)
                                {
                                    // The urge count is also raised on the first open process row
                                    // found for the dish row.
                                    TSDAL2.ExecuteReader("update db_cygongxu set cygongxu_haston_numbe=cygongxu_haston_numbe+1 where cygongxu_id=@cygongxu_id"
                                        , DBHelper.CreateParameter("cygongxu_id", DbType.Int32, cygongxuList[cygongxuindex]["cygongxu_id"]));
                                    string login = cygongxuList[cygongxuindex]["cygongxu_login"].ToString();
                                    if (loginlist.FindIndex(a => a == login) == -1)
                                    {
                                        loginlist.Add(login.ToString());
                                    }
                                    int goodsvideo = 1;
                                    int loginindex = loginList.FindIndex(a => a["login_id"].ToString() == login);
                                    if (loginindex > -1)
                                    {
                                        string[] loginkdssetList = loginList[loginindex]["login_kdsset"].ToString().Split('@');
                                        if (loginkdssetList.Length > 8)
                                        {
                                            goodsvideo = Convert.ToInt16(loginkdssetList[8]);
                                        }
                                    }
                                    textlist.Add(new Dictionary<string, object>
                                    {
                                        ["areanameold"] = cygoodsList2[i]["cygoods_areaname"],
                                        ["areaname"] = cygoodsList2[i]["cygoods_areaname"],
                                        ["goodsname"] = cygoodsList2[i]["cygoods_goodsname"],
                                        ["login"] = login,
                                        ["goodsvideo"] = goodsvideo
                                    }
                                    );
                                }
                            }
                            foreach (var loginInfo in tvloginList)
                            {
                                if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[index]["cygoods_saletype"].ToString() + ",")) &&
                                                (loginInfo["login_areas"].ToString() == "" || cygoodsList[index]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[index]["cygoods_area"]?.ToString() + ","))
                                                && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[index]["cygoods_kds"].ToString() + ",")))
                                {
                                    if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                    {
                                        tvloginlist.Add(loginInfo["login_id"].ToString());
                                    }
                                    int goodsvideo = 1;
                                    var loginkdssetList = loginInfo["login_kdsset"].ToString().Split('@');
                                    if (loginkdssetList.Length > 8)
                                    {
                                        goodsvideo = Convert.ToInt16(loginkdssetList[8]);
                                    }
                                    textlist.Add(new Dictionary<string, object>
                                    {
                                        ["areanameold"] = cygoodsList[index]["cygoods_areaname"],
                                        ["areaname"] = cygoodsList[index]["cygoods_areaname"],
                                        ["goodsname"] = cygoodsList[index]["cygoods_goodsname"],
                                        ["login"] = loginInfo["login_id"].ToString(),
                                        ["goodsvideo"] = goodsvideo
                                    }
                           );
                                }
                            }
                            textlist.Add(new Dictionary<string, object>
                            {
                                ["areanameold"] = cygoodsList[index]["cygoods_areaname"],
                                ["areaname"] = cygoodsList[index]["cygoods_areaname"],
                                ["goodsname"] = cygoodsList[index]["cygoods_goodsname"],
                                ["login"] = "-1",
                                ["goodsvideo"] = 1
                            }
                            );
                        }

                    }
                }
                // goodsList2 remembers names created during this request, so a name appearing
                // twice in list creates its goods record only once.
                List<Dictionary<string, object>> goodsList2 = new List<Dictionary<string, object>>();
                // This is the main dish loop over list and runs for every ordertype; blank names
                // are skipped. server_mode gives cygoods_type: 1 adds a dish, 2 returns quantity,
                // and any other value goes only through the goods lookup.
                foreach (var item in list)
                {
                    if (item["goodsname"].ToString().Trim() == "")
                    {
                        continue;
                    }

                    int goods_shunxu = 0;
                    decimal goods_price = 0;
                    string goods_timestr = "";
                    int goods_time = 0;
                    string goods_pointstr = "";
                    int cygoods_type = Convert.ToInt16(item["server_mode"]);

                    // Goods are matched by exact name against the store's cached goods list.
                    int goodsindex = goodsList.FindIndex(a => a["goods_name"].ToString() == item["goodsname"].ToString());
                    string goodsid = "0";
                    string goodscateid = "0";
                    // For an unknown name, a goods record is created with its unit name cut to
                    // five characters. The continue below then skips the line, so no dish row is
                    // made for that name in this request.
                    if (goodsindex == -1)
                    {
                        goodsindex = goodsList2.FindIndex(a => a["goods_name"].ToString() == item["goodsname"].ToString());
                        if (goodsindex == -1)
                        {
                            string unitname = item["unitname"].ToString();
                            if (unitname.Length > 5)
                            {
                                unitname = unitname.Substring(0, 5);
                            }
                            Dictionary<string, object> addInfo = new Dictionary<string, object>();
                            addInfo["goods_company"] = company;
                            addInfo["goods_store"] = store;
                            addInfo["goods_type"] = 1;
                            addInfo["goods_class"] = 1;
                            addInfo["goods_name"] = item["goodsname"];
                            addInfo["goods_api"] = "keruyun";
                            addInfo["goods_idapi"] = "";
                            addInfo["goods_unit1"] = unitname;
                            addInfo["goods_ispkg"] = 0;
                            // With store_kdstype "1", the goods are first created through the
                            // remote GoodsInsert action at config_website, and the local insert
                            // uses the id returned in attr. A reply starting with "-1", or a code
                            // other than "0", means nothing is inserted locally. Any other kdstype
                            // inserts locally only.
                            if (storeInfo["store_kdstype"].ToString() == "1")
                            {
                                Dictionary<string, object> configInfo = ConfigDao.ConfigOne(datas_index, true);
                                string APIURL = configInfo["config_website"].ToString() + "/";
                                NetHelper requestHelper = new NetHelper();
                                requestHelper.Method = CyriFen.NetHelper.RequestMethod.POST;
                                requestHelper.Url = APIURL + "Api/Admin/Base.ashx";
                                Dictionary<string, object> requestInfo = new Dictionary<string, object>();
                                requestInfo["action"] = "GoodsInsert";
                                requestInfo["info"] = addInfo;
                                requestInfo["datas_index"] = datas_index;
                                requestHelper.PostData = JsonConvert.SerializeObject(requestInfo);
                                string requestResult = requestHelper.SendRequest();
                                if (!requestResult.StartsWith("-1"))
                                {
                                    Dictionary<string, object> resultInfo = JsonConvert.DeserializeObject<Dictionary<string , object>>(requestResult);
                                    if (resultInfo["code"].ToString() == "0")
                                    {
                                        addInfo["goods_id"] = resultInfo["attr"];
                                        BaseBLL.GoodsInsert(datas_index, addInfo, new List<Dictionary<string, object>>(), "");
                                        KdsDao.SelectgoodsList(datas_index, store, false);
                                    }
                                }
                            }
                            else
                            {
                                BaseBLL.GoodsInsert(datas_index, addInfo, new List<Dictionary<string, object>>(), "");
                                KdsDao.SelectgoodsList(datas_index, store, false);
                            }
                            // The name is recorded even when the remote creation failed, so later
                            // lines with this name in the same request do not try again.
                            goodsList2.Add(new Dictionary<string, object>
                            {
                                ["goods_name"] = item["goodsname"]
                            }
                            );
                        }
                        continue;
                    }
                    else
                    {
                        // Known goods supply id, second-level category, course order
                        // (goods_shunxu), price, timing strings and preparation time for the dish
                        // rows.
                        goodsid = goodsList[goodsindex]["goods_id"].ToString();
                        goodscateid = goodsList[goodsindex]["goods_cate2"].ToString();
                        goods_shunxu = Convert.ToInt16(goodsList[goodsindex]["goods_shunxu"]);
                        goods_price = Convert.ToDecimal(goodsList[goodsindex]["goods_price"]);
                        goods_timestr = goodsList[goodsindex]["goods_timestr"].ToString();
                        goods_time = Convert.ToInt16(goodsList[goodsindex]["goods_time"]);
                        goods_pointstr = goodsList[goodsindex]["goods_pointstr"].ToString();
                    }

                    string cygoods_memo = item["memo"].ToString();
                    string cygoods_addtype = addtype;
                    string cygoods_method = item["method"].ToString();
                    string cygoods_pkgname = item["pkgname"].ToString();
                    string cygoods_againprint = item["againprint"].ToString();
                    string cygoods_adddate = Convert.ToDateTime(item["datetime"]).ToString("yyyy-MM-dd HH:mm:ss");
                    string cygoods_goodsname = item["goodsname"].ToString();
                    // A line goes on when cygoodsList has no row with this name and type, or when
                    // againprint is "0". A reprint of an existing dish is skipped. cygoodsList is
                    // empty here when list4 or list5 entries were sent.
                    int index = cygoodsList.FindIndex(a => a["cygoods_goodsname"].ToString() == cygoods_goodsname && Convert.ToInt16(a["cygoods_type"]) == cygoods_type);
                    if (index == -1 || cygoods_againprint == "0")
                    {
                        if (cygoods_type == 1)
                        {
                            object kds_person = "0";
                            object login = "0";
                            object gongxu = "0";
                            string cygoods_id = "0";
                            List<ReturnModel> kds3List = new List<ReturnModel>();
                            List<Dictionary<string, object>> isokpersonList = new List<Dictionary<string, object>>();
                            // Candidate logins are narrowed to the line's sale type and, when the
                            // order has an area, to logins serving that area; an empty filter
                            // matches everything. Persons are narrowed by sale type only.
                            List<Dictionary<string, object>> saleloginList = loginList.FindAll(a => (a["login_saletype"].ToString() == "" || a["login_saletype"].ToString().Contains("," + item["saletype"].ToString() + ",")));
                            if (cyorder_area != "0")
                            {
                                Log.WriteSysLog(cyorder_area);
                                saleloginList = saleloginList.FindAll(a => a["login_areas"].ToString() == "" || a["login_areas"].ToString().Contains("," + cyorder_area + ","));
                            }
                            List<Dictionary<string, object>> salepersonList = personInfoList.FindAll(a => a["person_saletype"].ToString() == "" || a["person_saletype"].ToString().Contains("," + item["saletype"].ToString() + ","));
                            // PersonFindByKds3 returns one entry per station that takes this
                            // goods, category and method, and each entry becomes its own dish row.
                            // When no station is returned, the line is skipped.
                            kds3List = KdsFBLL.PersonFindByKds3(kdsList, kdsgoods1List, kdsgoods2List, kdsgoods3List, goodsid, goodscateid, cygoods_method.ToString(), saleloginList, salepersonList, kdspersonList, 0, item["saletype"].ToString());
                            if (kds3List.Count == 0)
                            {
                                continue;
                            }
                            // A single goodsbianhao groups all station rows created for this line.
                            // Serve, urge, return and transfer steps use it to find sibling rows.
                            string cygoods_goodsbianhao = CyriFen.Utils.CreateID;
                            int kds3index = 0;
                            foreach (var kds3Info in kds3List)
                            {
                                kds3index = kds3index + 1;
                                num = num+1;
                                kds_person = "0";
                                login = "0";
                                gongxu = "0";
                                Dictionary<string, object> dataInfo = new Dictionary<string, object>();
                                dataInfo["cygoods_company"] = company;
                                dataInfo["cygoods_store"] = store;
                                dataInfo["cygoods_idapi"] = CyriFen.Utils.CreateID;
                                dataInfo["cygoods_api"] = "keruyun";
                                dataInfo["cygoods_cyorder"] = cyorder;
                                dataInfo["cygoods_adddate"] = cygoods_adddate;
                                dataInfo["cygoods_type"] = cygoods_type;
                                dataInfo["cygoods_goodsapi"] = "";
                                dataInfo["cygoods_goods"] = goodsid;
                                dataInfo["cygoods_goodscate2"] = goodscateid;
                                dataInfo["cygoods_goodsname"] = cygoods_goodsname;
                                dataInfo["cygoods_goodstype"] = 1; ;
                                dataInfo["cygoods_numbe"] = cygoods_type == 1 ? item["numbe"] : -Convert.ToDecimal(item["numbe"]);
                                dataInfo["cygoods_numbetrue"] = cygoods_type == 1 ? item["numbe"] : 0;
                                dataInfo["cygoods_unitnumbe"] = 0;
                                dataInfo["cygoods_backorder"] = 0;
                                dataInfo["cygoods_memo"] = cygoods_memo;
                                dataInfo["cygoods_method"] = cygoods_method;
                                dataInfo["cygoods_unitname"] = item["unitname"];
                                dataInfo["cygoods_unitname2"] = "";
                                dataInfo["cygoods_sizename"] = item["sizename"];
                                dataInfo["cygoods_addtype"] = cygoods_addtype;
                                dataInfo["cygoods_addbianhao"] = item["addbianhao"];
                                dataInfo["cygoods_pkgflg"] = 0;
                                dataInfo["cygoods_pkgparent"] = 0;
                                dataInfo["cygoods_pkgname"] = cygoods_pkgname;
                                dataInfo["cygoods_order"] = 0;
                                dataInfo["cygoods_haston_numbe"] = 0;
                                // serve_way "1" leaves the dish waiting for a serve order, with a
                                // null serve time. Any other value starts it at once: the serve
                                // time equals the add date and, when goods_time is set, the finish
                                // time is goods_time minutes later. For example, 12:00:00 plus 15
                                // gives 12:15:00.000.
                                dataInfo["cygoods_serveway"] = item["serve_way"];
                                dataInfo["cygoods_servewaydate"] = DBNull.Value;
                                if (dataInfo["cygoods_serveway"].ToString() != "1")
                                {
                                    dataInfo["cygoods_servewaydate"] = dataInfo["cygoods_adddate"];
                                    if (goods_time > 0)
                                    {
                                        dataInfo["cygoods_fdate"] = Convert.ToDateTime(dataInfo["cygoods_adddate"]).AddMinutes(goods_time).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    }
                                }
                                // Parent area, area id, shift, member and course time come from
                                // the order-level values resolved above, not from the line.
                                dataInfo["cygoods_areaparent"] = areaparent;
                                dataInfo["cygoods_areaname"] = item["areaname"];
                                dataInfo["cygoods_areaname2"] = item["areaname"];
                                dataInfo["cygoods_renshu"] = item["renshu"];
                                dataInfo["cygoods_saletype"] = saletype;
                                dataInfo["cygoods_area"] = cyorder_area;
                                dataInfo["cygoods_statu"] = 0;
                                dataInfo["cygoods_barcode"] = "";
                                dataInfo["cygoods_shiduan"] = time;
                                dataInfo["cygoods_member"] = member;
                                dataInfo["cygoods_shunxu"] = goods_shunxu;
                                dataInfo["cygoods_areacatetime"] = cyorder_areacatetime;
                                dataInfo["cygoods_time"] = goods_time;
                                // cygoods_shunxutrue starts at 0 and gets its real course number
                                // in the "点单"/"等叫单" numbering step.
                                dataInfo["cygoods_shunxutrue"] = 0;
                                dataInfo["cygoods_goodsbianhao"] = cygoods_goodsbianhao;
                                // Only the first station row of a line gets goodsflg 1, so lookups
                                // that require goodsflg 1 see one head row per line.
                                dataInfo["cygoods_goodsflg"] = (kds3index == 1 ? 1 : 0);
                                dataInfo["cygoods_price"] = goods_price;
                                dataInfo["cygoods_pingjia"] = 0;
                                dataInfo["cygoods_pingjiamemo"] = "";
                                // cygoods_bianhao is a fresh id followed by the store id passed
                                // through fillZero with width 6. The process row stores the same
                                // value in cygongxu_cygoodsbianhao.
                                string cygoods_bianhao = CyriFen.Utils.CreateID + CyriFen.Utils.fillZero(storeInfo["store_id"].ToString(), 6);
                                dataInfo["cygoods_bianhao"] = cygoods_bianhao;
                                dataInfo["cygoods_isupload"] = 0;
                                // Text fields are cut before the insert: unit and size names to
                                // five characters, method and memo to fifty.
                                if (dataInfo["cygoods_unitname"].ToString().Length > 5)
                                {
                                    dataInfo["cygoods_unitname"] = dataInfo["cygoods_unitname"].ToString().Substring(0, 5);
                                }
                                if (dataInfo["cygoods_unitname2"].ToString().Length > 5)
                                {
                                    dataInfo["cygoods_unitname2"] = dataInfo["cygoods_unitname2"].ToString().Substring(0, 5);
                                }
                                if (dataInfo["cygoods_sizename"].ToString().Length > 5)
                                {
                                    dataInfo["cygoods_sizename"] = dataInfo["cygoods_sizename"].ToString().Substring(0, 5);
                                }
                                if (dataInfo["cygoods_method"].ToString().Length > 50)
                                {
                                    dataInfo["cygoods_method"] = dataInfo["cygoods_method"].ToString().Substring(0, 50);
                                }
                                if (dataInfo["cygoods_memo"].ToString().Length > 50)
                                {
                                    dataInfo["cygoods_memo"] = dataInfo["cygoods_memo"].ToString().Substring(0, 50);
                                }
                                // The station id and process step come from the station entry.
                                // Code 999, or empty data, gives process step 0.
                                dataInfo["cygoods_kds"] = kds3Info.attr;
                                dataInfo["cygoods_gongxu"] = kds3Info.code == 999 || ((Dictionary<string, object>)kds3Info.data).Count <= 0 ? 0 : ((Dictionary<string, object>)kds3Info.data)["kdsperson_gongxu"];
                                // A failed insert skips this station row only; the loop goes on
                                // with the next station.
                                cygoods_id = TSDAL2.Insert(dataInfo, "db_cygoods", "cygoods_id");
                                if (cygoods_id == null)
                                {
                                    continue;
                                }
                                dataInfo["cygoods_id"] = cygoods_id;
                                // The in-memory copy carries goods_timestr and goods_pointstr,
                                // keys that rows loaded from the database lack. This is how the
                                // numbering step later recognises rows created in this request.
                                cygoodsList.Add(new Dictionary<string, object>
                                {
                                    ["cygoods_id"] = (object)cygoods_id,
                                    ["cygoods_type"] = (object)cygoods_type,
                                    ["cygoods_goodsname"] = dataInfo["cygoods_goodsname"],
                                    ["cygoods_shunxu"] = dataInfo["cygoods_shunxu"],
                                    ["cygoods_serveway"] = dataInfo["cygoods_serveway"],
                                    ["cygoods_servewaydate"] = dataInfo["cygoods_servewaydate"],
                                    ["cygoods_adddate"] = dataInfo["cygoods_adddate"],
                                    ["goods_timestr"] = goods_timestr,
                                    ["goods_pointstr"] = goods_pointstr,
                                    ["cygoods_numbetrue"] = dataInfo["cygoods_numbetrue"],
                                    ["cygoods_area"] = dataInfo["cygoods_area"],
                                    ["cygoods_saletype"] = dataInfo["cygoods_saletype"],
                                    ["cygoods_kds"] = dataInfo["cygoods_kds"],
                                    ["cygoods_goodsbianhao"] = dataInfo["cygoods_goodsbianhao"],
                                    ["cygoods_goodsflg"] = dataInfo["cygoods_goodsflg"],
                                    ["cygoods_areaname"] = dataInfo["cygoods_areaname"]
                                }
                                );
                                // Code 999 skips person assignment. The dish row is then set to
                                // statu 1 with cygoods_fdatetrue as the current time, and no
                                // process row is created.
                                bool noperson = false;
                                isokpersonList = kds3Info.list;
                                if (kds3Info.code != 999)
                                {
                                    // The station's staff are filtered by their own goods rules.
                                    // When nobody remains and the station's kdsperson_isfinish is
                                    // "1", fallback stages are tried.
                                    isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, persongoods1List, persongoods2List, persongoods3List, goodsid, goodscateid, cygoods_method.ToString());
                                    if (isokpersonList.Count == 0 && ((Dictionary<string, object>)kds3Info.data)["kdsperson_isfinish"].ToString() == "1")
                                    {
                                        int excludeindex = 0;
                                        int excludenum = 0;
                                        // Tries PersonFindByKds2 with excludeindex 0, 1, 2 and so
                                        // on, for at most 20 attempts. It stops on code 999, or
                                        // adopts the stage's data when that stage yields staff or
                                        // its kdsperson_isfinish is "0". After 20 misses,
                                        // isokpersonList holds the last attempt's filtered result,
                                        // which may be empty.
                                        while (true)
                                        {
                                            excludenum = excludenum + 1;
                                            ReturnModel kds2Result = KdsFBLL.PersonFindByKds2(kds3Info.attr, saleloginList, salepersonList, kdspersonList, 0, excludeindex, item["saletype"].ToString());
                                            isokpersonList = kds2Result.list;
                                            if (kds2Result.code != 999)
                                            {
                                                isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, persongoods1List, persongoods2List, persongoods3List, goodsid, goodscateid, cygoods_method.ToString());
                                                if (isokpersonList.Count > 0 || ((Dictionary<string, object>)kds2Result.data)["kdsperson_isfinish"].ToString() == "0")
                                                {
                                                    kds3Info.data = kds2Result.data;
                                                    break;
                                                }
                                            }
                                            else
                                            {
                                                break;
                                            }
                                            if (excludenum >= 20)
                                            {
                                                break;
                                            }
                                            excludeindex = excludeindex + 1;
                                            continue;
                                        }
                                    }
                                    // Picks the person with the fewest rows in cygongxuList, and
                                    // the first one wins ties; counts 3, 1, 1 select index 1. The
                                    // stub added below for each new row makes later dishes in the
                                    // same request see the added load.
                                    if (isokpersonList.Count > 0)
                                    {
                                        int randomindex = 0;
                                        int numOld = -1;
                                        for (int i = 0; i < isokpersonList.Count; i++)
                                        {
                                            int numNew = cygongxuList.FindAll(a => a["cygongxu_person"].ToString() == isokpersonList[i]["person_id"].ToString()).Count;
                                            if (numNew < numOld || numOld == -1)
                                            {
                                                numOld = numNew;
                                                randomindex = i;
                                            }
                                        }
                                        kds_person = isokpersonList[randomindex]["person_id"];
                                        login = isokpersonList[randomindex]["person_login"];
                                        gongxu = ((Dictionary<string, object>)kds3Info.data)["kdsperson_gongxu"];
                                    }
                                    else if (((Dictionary<string, object>)kds3Info.data).Count > 0)
                                    {
                                        gongxu = ((Dictionary<string, object>)kds3Info.data)["kdsperson_gongxu"];
                                    }
                                    // noperson is false on this path, so a process row is always
                                    // prepared here.
                                    if (!noperson)
                                    {
                                        // The process row is not inserted here. It waits in
                                        // cygongxuListAdd for its timing fields and the bulk
                                        // insert in the "点单"/"等叫单" step.
                                        Dictionary<string, object> cygongxuInfo = new Dictionary<string, object>();
                                        cygongxuInfo["cygongxu_company"] = company;
                                        cygongxuInfo["cygongxu_store"] = store;
                                        cygongxuInfo["cygongxu_cyorder"] = cyorder;
                                        cygongxuInfo["cygongxu_cygoods"] = cygoods_id;
                                        cygongxuInfo["cygongxu_cygoodsbianhao"] = cygoods_bianhao;
                                        cygongxuInfo["cygongxu_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                        cygongxuInfo["cygongxu_numbe"] = cygoods_type == 1 ? item["numbe"] : item["numbe"];
                                        cygongxuInfo["cygongxu_numbetrue"] = cygoods_type == 1 ? item["numbe"] : 0;
                                        cygongxuInfo["cygongxu_unitnumbe"] = 0;
                                        // cygongxu_step takes the index value from the chosen
                                        // station data, or from the fallback stage data when one
                                        // was adopted.
                                        cygongxuInfo["cygongxu_step"] = ((Dictionary<string, object>)kds3Info.data)["index"];
                                        cygongxuInfo["cygongxu_person"] = kds_person;
                                        cygongxuInfo["cygongxu_login"] = login;
                                        cygongxuInfo["cygongxu_gongxu"] = gongxu;
                                        cygongxuInfo["cygongxu_statu"] = kds_person.ToString() == "0" ? 2 : 0;
                                        // The stub carries only the person key, which is all the
                                        // load count above reads from it.
                                        cygongxuList.Add(new Dictionary<string, object> { ["cygongxu_person"] = kds_person });
                                        cygongxuListAdd.Add(cygongxuInfo);
                                        // dataInfo gains the process fields and is queued in
                                        // gongxucygongxuList for print lookup after commit.
                                        dataInfo["cygongxu_numbetrue"] = cygongxuInfo["cygongxu_numbetrue"];
                                        dataInfo["cygongxu_unitnumbe"] = cygongxuInfo["cygongxu_unitnumbe"];
                                        dataInfo["cygongxu_person"] = cygongxuInfo["cygongxu_person"];
                                        dataInfo["cygongxu_login"] = cygongxuInfo["cygongxu_login"];
                                        dataInfo["cygongxu_gongxu"] = cygongxuInfo["cygongxu_gongxu"];
                                        dataInfo["cygongxu_gongxu2"] = 0;
                                        gongxucygongxuList.Add(dataInfo);
                                    }
                                }
                                else
                                {
                                    noperson = true;
                                }
                                if (noperson)
                                {
                                    TSDAL2.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_id=@cygoods_id"
                                        , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id));
                                }
                                // Login "0", meaning no person was assigned, is never added to
                                // loginlist.
                                if (login.ToString() != "0" && loginlist.FindIndex(a => a == login.ToString()) == -1)
                                {
                                    loginlist.Add(login.ToString());
                                }
                                // TV logins matching this new dish row are collected, but no
                                // notice is added for newly created dishes.
                                foreach (var loginInfo in tvloginList)
                                {
                                    if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + dataInfo["cygoods_saletype"].ToString() + ",")) &&
                                                (loginInfo["login_areas"].ToString() == "" || dataInfo["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + dataInfo["cygoods_area"]?.ToString() + ","))
                                                && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + dataInfo["cygoods_kds"].ToString() + ",")))
                                    {
                                        if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                        {
                                            tvloginlist.Add(loginInfo["login_id"].ToString());
                                        }
                                    }
                                }
                            }
                        }
                        else if (cygoods_type == 2)
                        {
                            // Return (server_mode 2): finds the live head row with the same name.
                            // Quantities are reduced only on a first print (againprint "0").
                            index = cygoodsList.FindIndex(a => a["cygoods_goodsname"].ToString() == item["goodsname"].ToString() && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);
                            if (index > -1 && cygoods_againprint == "0")
                            {
                                var goodsbianhao = cygoodsList[index]["cygoods_goodsbianhao"].ToString();
                                // Each live type-1 sibling row loses the line's numbe from
                                // numbetrue, both in memory and in the database. For example, 3
                                // minus 1 leaves 2, and a later return line in the same request
                                // sees 2, because FindAll shares the same dictionaries.
                                List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == goodsbianhao && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1);
                                for (int i = 0; i < cygoodsList2.Count; i++)
                                {
                                    string cygoods_id = cygoodsList2[i]["cygoods_id"].ToString();
                                    cygoodsList2[i]["cygoods_numbetrue"] = Convert.ToDecimal(cygoodsList2[i]["cygoods_numbetrue"]) - Convert.ToDecimal(item["numbe"]);
                                    TSDAL2.ExecuteNonQuery("update db_cygoods set cygoods_numbetrue=cygoods_numbetrue-@cygoods_numbeback where cygoods_id=@cygoods_id"
                                        , DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id)
                                        , DBHelper.CreateParameter("cygoods_numbeback", DbType.Decimal, item["numbe"]));
                                    // All process rows of the dish row are reduced and returned
                                    // through OUTPUT. Only the first one still open (statu 0)
                                    // records the returned amount in cygongxu_numbebackongx and
                                    // adds its login and a notice; then the scan stops.
                                    DataTable reCygongxuTable = TSDAL2.ExecuteReader("update db_cygongxu set cygongxu_numbetrue=cygongxu_numbetrue-@cygongxu_numbeback output inserted.cygongxu_id,inserted.cygongxu_person,inserted.cygongxu_login,inserted.cygongxu_gongxu,inserted.cygongxu_step,inserted.cygongxu_statu where cygongxu_cygoods=@cygongxu_cygoods", DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoods_id)
                                    , DBHelper.CreateParameter("cygongxu_numbeback", DbType.Decimal, item["numbe"]));
                                    foreach (DataRow rowItem in reCygongxuTable.Rows)
                                    {
                                        if (rowItem["cygongxu_statu"].ToString() == "0")
                                        {
                                            TSDAL2.ExecuteReader("update db_cygongxu set cygongxu_numbebackongx=@cygongxu_numbebackongx where cygongxu_id=@cygongxu_id"
                                                , DBHelper.CreateParameter("cygongxu_id", DbType.Int32, rowItem["cygongxu_id"])
                                                , DBHelper.CreateParameter("cygongxu_numbebackongx", DbType.Decimal, item["numbe"]));
                                            string login = rowItem["cygongxu_login"].ToString();
                                            if (login != "0" && loginlist.FindIndex(a => a == login.ToString()) == -1)
                                            {
                                                loginlist.Add(login.ToString());
                                            }
                                            int goodsvideo = 1;
                                            int loginindex = loginList.FindIndex(a => a["login_id"].ToString() == login);
                                            if (loginindex > -1)
                                            {
                                                string[] loginkdssetList = loginList[loginindex]["login_kdsset"].ToString().Split('@');
                                                if (loginkdssetList.Length > 8)
                                                {
                                                    goodsvideo = Convert.ToInt16(loginkdssetList[8]);
                                                }
                                            }
                                            textlist.Add(new Dictionary<string, object>
                                            {
                                                ["areanameold"] = cygoodsList2[i]["cygoods_areaname"],
                                                ["areaname"] = cygoodsList2[i]["cygoods_areaname"],
                                                ["goodsname"] = cygoodsList2[i]["cygoods_goodsname"],
                                                ["login"] = login,
                                                ["goodsvideo"] = goodsvideo
                                            }
                           );
                                            break;
                                        }
                                    }
                                }
                                // TV notices for a return use the head row's sale type, area and
                                // station, once per returned line.
                                foreach (var loginInfo in tvloginList)
                                {
                                    if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[index]["cygoods_saletype"].ToString() + ",")) &&
                                                (loginInfo["login_areas"].ToString() == "" || cygoodsList[index]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[index]["cygoods_area"]?.ToString() + ","))
                                                && (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[index]["cygoods_kds"].ToString() + ",")))
                                    {
                                        if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1)
                                        {
                                            tvloginlist.Add(loginInfo["login_id"].ToString());
                                        }
                                        int goodsvideo = 1;
                                        var loginkdssetList = loginInfo["login_kdsset"].ToString().Split('@');
                                        if (loginkdssetList.Length > 8)
                                        {
                                            goodsvideo = Convert.ToInt16(loginkdssetList[8]);
                                        }
                                        textlist.Add(new Dictionary<string, object>
                                        {
                                            ["areanameold"] = cygoodsList[index]["cygoods_areaname"],
                                            ["areaname"] = cygoodsList[index]["cygoods_areaname"],
                                            ["goodsname"] = cygoodsList[index]["cygoods_goodsname"],
                                            ["login"] = loginInfo["login_id"].ToString(),
                                            ["goodsvideo"] = goodsvideo
                                        }
                               );
                                    }
                                }
                                textlist.Add(new Dictionary<string, object>
                                {
                                    ["areanameold"] = cygoodsList[index]["cygoods_areaname"],
                                    ["areaname"] = cygoodsList[index]["cygoods_areaname"],
                                    ["goodsname"] = cygoodsList[index]["cygoods_goodsname"],
                                    ["login"] = "-1",
                                    ["goodsvideo"] = 1
                                }
                                );
                            }
                        }
                    }

                }

                // For "点单" and "等叫单", the order's whole dish list, loaded and new rows alike, is
                // numbered into courses and the order timing is updated. Other ordertypes skip
                // this step, so their prepared process rows are not inserted.
                if (list.Count > 0 && (ordertype == "点单" || ordertype == "等叫单"))
                {
                    // Sort order is serve time first, with a null serve time counted as the
                    // current time, then goods_shunxu, then dish id.
                    cygoodsList = cygoodsList.OrderBy(a => Convert.ToDateTime(a["cygoods_servewaydate"] == DBNull.Value ? DateTime.Now : a["cygoods_servewaydate"])).ThenBy(a => Convert.ToInt16(a["cygoods_shunxu"])).ThenBy(a => Convert.ToInt32(a["cygoods_id"])).ToList();
               
                    int savenum = 0, savenum2 = 0, savenum5 = 0, cyordertimeok = 0;
                    string datenow = "";
                    List<IDbDataParameter> cyorderpars = new List<IDbDataParameter>();
                    foreach (var item in cygoodsList)
                    {
                        savenum5 = savenum5 + 1;
                        int actualnumber = 0;
                        // Dishes with goods_shunxu above 0 get consecutive course numbers 1, 2, 3
                        // in sorted order. The last number times the area's per-course time
                        // becomes the order time; three such dishes with course time 5 give 15.
                        // Dishes with -1 get course 1 and a course time of 10; dishes with 0 get
                        // no number.
                        if (Convert.ToInt16(item["cygoods_shunxu"]) > 0)
                        {
                            savenum = savenum + 1;
                            actualnumber = savenum;
                            cyordertimeok = actualnumber * cyorder_areacatetime;
                            TSDAL2.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue where cygoods_id=@cygoods_id"
                            , DBHelper.CreateParameter("cygoods_id", DbType.Int32, item["cygoods_id"])
                            , DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, actualnumber));
                        }
                        else if (Convert.ToInt16(item["cygoods_shunxu"]) == -1)
                        {
                            savenum2 = savenum2 + 1;
                            actualnumber = 1;
                            TSDAL2.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue,cygoods_areacatetime=10 where cygoods_id=@cygoods_id"
                                , DBHelper.CreateParameter("cygoods_id", DbType.Int32, item["cygoods_id"])
                                , DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, actualnumber));
                        }
                        // Only rows created in this request carry goods_timestr, and
                        // KdsBLL.CreateCygongxuInfo completes their pending process row. The step
                        // number passed is the course number for steps with gongxu_type1 1;
                        // otherwise it is 1 for numbered dishes and 0 for unnumbered ones.
                        if (item.ContainsKey("goods_timestr"))
                        {
                            int indexadd = cygongxuListAdd.FindIndex(a => a["cygongxu_cygoods"].ToString() == item["cygoods_id"].ToString());
                            if (indexadd > -1)
                            {
                                int gongxu_type2 = 0;
                                int gongxuindex = gongxuList.FindIndex(a => a["gongxu_id"].ToString() == cygongxuListAdd[indexadd]["cygongxu_gongxu"].ToString());
                                if (gongxuindex > -1)
                                {
                                    gongxu_type2 = Convert.ToInt16(gongxuList[gongxuindex]["gongxu_type1"]);
                                }
                                cygongxuListAdd[indexadd] = KdsBLL.CreateCygongxuInfo(cygongxuListAdd[indexadd], item["cygoods_serveway"].ToString(), item["goods_timestr"].ToString(), item["goods_pointstr"].ToString(), gongxu_type2 == 1 ? actualnumber : (actualnumber == 0 ? 0 : 1));
                            }
                        }

                    }
                    // The order time falls back first to the stored or area-category order time,
                    // then to the store's default while it is still 0.
                    if (cyordertimeok == 0)
                    {
                        cyordertimeok = cyordertime;
                    }
                    if (cyordertimeok == 0)
                    {
                        cyordertimeok = Convert.ToInt16(storeInfo["store_cyordertime"]);
                    }
                    cyorderpars.Add(DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorder));
                    cyorderpars.Add(DBHelper.CreateParameter("cyorder_time", DbType.Int16, cyordertimeok));
                    // Sets the order's serve time from the first list datetime, in the same
                    // update. This happens when the order has none yet and some dish has an id,
                    // goods_shunxu above -1 and serve_way other than "1".
                    if (servewaydate == DBNull.Value)
                    {
                        if (cygoodsList.FindIndex(a => Convert.ToInt32(a["cygoods_id"]) > 0 && Convert.ToInt16(a["cygoods_shunxu"]) > -1 && a["cygoods_serveway"].ToString() != "1") > -1)
                        {
                            servewaydate = list[0]["datetime"];
                            datenow = ",cyorder_servewaydate=@cyorder_servewaydate";
                            cyorderpars.Add(DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, list[0]["datetime"]));
                        }
                    }

                    TSDAL2.ExecuteNonQuery("update db_cyorder set cyorder_time=@cyorder_time" + datenow + " where cyorder_id=@cyorder_id", cyorderpars.ToArray());
                    if (cygongxuListAdd.Count > 0)
                    {
                        // All prepared process rows are written in one bulk insert inside the same
                        // transaction.
                        TSDAL2.Inserts(cygongxuListAdd, "db_cygongxu");
                    }
                }
                // Commits every dish-level write at once. The request length is list3's count when
                // list3 has entries, otherwise list's count, and is logged with the trace only
                // when the stage took over 2000 ms.
                TSDAL2.TSCommit();
                double timespan = (DateTime.Now - timer).TotalMilliseconds;
                int gnum = list3 != null && list3.Count > 0 ? list3.Count : list.Count();
                timestr = timestr + DateTime.Now.ToString("mm:ss.fff") + "完成" + timespan.ToString("F0") + " | " + ordertype + ":" + gnum.ToString() + " | orderky:" + storeInfo["store_name"].ToString();
                if (timespan > 2000)
                {
                    Log.WriteSysLog(timestr);
                }
            }
            catch (Exception ex)
            {
                // Any dish-stage error logs the timing trace and the exception, rolls back all
                // TSDAL2 writes and returns 42005. The order row committed earlier remains.
                Log.WriteSysLog(timestr);
                int gnum = list3 != null && list3.Count > 0 ? list3.Count : list.Count();
                Log.WriteSysLog("42005	" + ex.ToString() + "|" + storeInfo["store_name"].ToString() + " | " + ordertype + ":" + gnum.ToString());
                TSDAL2.TSRollback();
                result["code"] = "42005";
                result["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(result);
            }
            // Print jobs are built after the commit, so an error here returns 42005 while the dish
            // changes stay saved.
            try
            {
                foreach (var item in gongxucygongxuList)
                {
                    // KdsBLL.PrintSearch is called with 1 for each created dish; a dish whose
                    // lookup returns no targets produces no job.
                    List<Dictionary<string, object>> outlist = KdsBLL.PrintSearch(datas_index, company, store, item, 1);
                    if (outlist.Count > 0)
                    {
                        // The job code is the dish id passed through fillZero with width 8. Step
                        // and person names come from the cached lists and stay absent when no
                        // match is found.
                        item["code"] =Utils.fillZero( item["cygoods_id"].ToString(),8);
                        item["url"] = "";
                        item["printtype"] = "1";
                        item["printlist"] = outlist;
                        var index = gongxuList.FindIndex(info => info["gongxu_id"].ToString() == item["cygongxu_gongxu"].ToString());
                        if (index > -1)
                        {
                            item["gongxu_name"] = gongxuList[index]["gongxu_name"];
                        }
                        item["gongxu_name2"] = "";
                        var index2 = personInfoList.FindIndex(info => info["person_id"].ToString() == item["cygongxu_person"].ToString());
                        if (index2 > -1)
                        {
                            item["person_name"] = personInfoList[index2]["person_name"];
                        }
                        item["person_name2"] = "";
                        // A job missing either area-name key is logged in full but still added.
                        if (!item.ContainsKey("cygoods_areaname") || !item.ContainsKey("cygoods_areaname2"))
                        {
                            Log.WriteSysLog(JsonConvert.SerializeObject(item));
                        }
                        gongxulist.Add(item);
                    }

                }

                // For the three serve-style ordertypes, one job of printtype "2" covers every dish
                // in pkgcygoodsList and carries the area of the last matched dish.
                if (ordertype == "起菜单" || ordertype == "类别起菜单" || ordertype == "整桌起菜")
                {
                    List<Dictionary<string, object>> list11 = KdsBLL.PrintSearch2(datas_index, company, store, pkgcygoodsList);
                    if (list11.Count > 0)
                    {
                        Dictionary<string, object> item = new Dictionary<string, object>();
                        item["code"] = "";
                        item["url"] = "";
                        item["printtype"] = "2";
                        item["cygoods_areaname"] = areaname2;
                        item["printlist"] = list11;
                        gongxulist.Add(item);
                    }
                }
                result["num2"] = num2;
                result["textlist"] = textlist;
                result["loginlist"] = loginlist;
                result["tvloginlist"] = tvloginlist;
                result["gongxulist"] = gongxulist;
                // The success message appends the station-row count; for example, three attempted
                // rows give "同步成功3".
                result["message"] = "同步成功"+num;
                return JsonConvert.SerializeObject(result);
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("42005	" + ex.ToString() + "|" + store);
                if (args.ContainsKey("list"))
                {
                    Log.WriteSysLog(args["list"].ToString());
                }
                result["code"] = "42005";
                result["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(result);
            }
        }
    }
}
