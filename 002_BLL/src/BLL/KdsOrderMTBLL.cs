/*
 * Receives one JSON request for kitchen-display (KDS) work on an order tagged with the api value
 * 'meituan', and returns a JSON result. It first parses the header fields and up to six item
 * lists, checks that the store is open, not expired and has the required module bit, and finds or
 * creates the db_cyorder row in a first short transaction. A second transaction then runs the
 * branch chosen by ordertype. The branches move dishes from an older order at another table, move
 * a whole table, release held dishes, rush dishes, and insert new dishes or returns. New dishes
 * are routed to KDS stations and staff through KdsFBLL, and their work steps are bulk-inserted as
 * db_cygongxu rows. After commit, label-print jobs are built, and the result lists which dish
 * notices to show, which PC and TV logins to notify, and what to print.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriFen;
using Newtonsoft.Json;
using System.Data;
using System.Threading;
using BLL;
using Weixin;
using SqlDao;

namespace BLL
{
    /// <summary>
    /// Has no fields and a single static method, so each call works only on its own request and on
    /// the database reached through datas_index.
    /// </summary>
    public class KdsOrderMTBLL
    {
        /// <summary>
        /// 点单流程
        /// </summary>
        /// <param name="requestStr">参数</param>
        /// <returns>返回JSON格式字符串</returns>
        public static string KdsOrderMT(string requestStr)
        {
            #region 前置载入数据

            // Starts as success ("0"). Each early exit overwrites both keys before serializing,
            // and the success path adds the result lists to the same dictionary.
            Dictionary<string, object> rt = new Dictionary<string, object>();
            rt.Add("code", "0");
            rt.Add("message", "SUCCESS");

            // Indexes DBHelper.DBNList and is passed to every DAL, KdsDao and KdsBLL call, so it
            // picks the database this request works on. It stays 0 when the key is absent.
            int datas_index = 0;
            string company = "";
            string store = "";
            string ordertype = "";

            // Each list stays null when its key is absent. The steps below read ssList[0] and the
            // Count of list, list4 and list5 without a null check, and read list2 or list3 in
            // their own branches, so callers send these keys as JSON arrays and ssList with at
            // least one entry.
            List<Dictionary<string, object>> ssList = null;
            List<Dictionary<string, object>> list = null;
            List<Dictionary<string, object>> list2 = null;
            List<Dictionary<string, object>> list3 = null;
            List<Dictionary<string, object>> list4 = null;
            List<Dictionary<string, object>> list5 = null;


            // Set to an empty dictionary before the try so the later catch blocks can call
            // ContainsKey on it even when parsing never assigned it.
            Dictionary<string, object> requestDic = new Dictionary<string, object>();

            try
            {
                // Newtonsoft leaves nested arrays as JSON tokens inside a Dictionary<string,
                // object>. Each list below therefore takes the token's ToString() JSON text and
                // deserializes it again into a list of dictionaries.
                requestDic = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestStr);
                if (requestDic.ContainsKey("datas_index"))
                {
                    // Convert.ToInt16 throws for values outside -32768..32767 or for non-numeric
                    // text. Such input lands in the catch below and is reported as 42002, like
                    // malformed JSON.
                    datas_index = Convert.ToInt16(requestDic["datas_index"]);
                }
                if (requestDic.ContainsKey("company"))
                {
                    company = requestDic["company"].ToString();
                }
                if (requestDic.ContainsKey("store"))
                {
                    store = requestDic["store"].ToString();
                }
                if (requestDic.ContainsKey("ordertype"))
                {
                    ordertype = requestDic["ordertype"].ToString();
                }
                if (requestDic.ContainsKey("ssList"))
                {
                    // ssList[0] is the header record for the whole call. Its datetime, bianhao
                    // (the external order number), areaname, areaparent, saletype, renshu, addtype
                    // and againprint keys are read unguarded further down.
                    ssList = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["ssList"].ToString());
                }

                if (requestDic.ContainsKey("list"))
                {
                    list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["list"].ToString());
                }
                if (requestDic.ContainsKey("list2"))
                {
                    list2 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["list2"].ToString());
                }
                if (requestDic.ContainsKey("list3"))
                {
                    list3 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["list3"].ToString());
                }
                if (requestDic.ContainsKey("list4"))
                {
                    list4 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["list4"].ToString());
                }
                if (requestDic.ContainsKey("list5"))
                {
                    list5 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestDic["list5"].ToString());
                }
                
            }
            catch (Exception ex)
            {
                // Any parse failure returns before the database is touched, so no store or order
                // state changes for a rejected request.
                Log.WriteSysLog(ex.ToString() + "|" + store);
                rt["code"] = "42002";
                rt["message"] = "网关接口参数验证失败,不是有效的JSON数据格式";
                return JsonConvert.SerializeObject(rt);
            }

            //检测门店状态
            Dictionary<string, object> storeInfo = DALHelp.SelectKey(datas_index, "store_id", store, "db_store", "store_id,store_kdsdate,store_cyordertime,store_name,store_mokuai,store_isok,store_enddate,store_kdstype");
            // The checks run in this order and the first hit wins: store_isok 0 gives 40004,
            // store_enddate earlier than the local DateTime.Now gives 40007, and a store_mokuai
            // without bit value 16 gives 42006. For example, store_mokuai 48 (32+16) passes, while
            // 40 (32+8) fails because 40 & 16 is 0.
            try
            {
                //检测门店状态
                if (Convert.ToInt16(storeInfo["store_isok"]) == 0)
                {
                    rt["code"] = "40004";
                    rt["message"] = "门店已关闭";
                    return JsonConvert.SerializeObject(rt);
                }
                else if (Convert.ToDateTime(storeInfo["store_enddate"]) < DateTime.Now)
                {
                    rt["code"] = "40007";
                    rt["message"] = "门店已到期";
                    return JsonConvert.SerializeObject(rt);
                }
                else if ((Convert.ToInt64(storeInfo["store_mokuai"]) & 16) != 16)
                {
                    rt["code"] = "42006";
                    rt["message"] = "没有开通KDS模块";
                    return JsonConvert.SerializeObject(rt);
                }
                // Compares the stored store_kdsdate with this request's header datetime to the
                // second. When they are equal, the thread waits 2 seconds before store_kdsdate is
                // overwritten with the new value. A DBNull store_kdsdate skips the wait.
                if (storeInfo["store_kdsdate"] != DBNull.Value && Convert.ToDateTime(storeInfo["store_kdsdate"]).ToString("yyyy-MM-dd HH:mm:ss") == Convert.ToDateTime(ssList[0]["datetime"]).ToString("yyyy-MM-dd HH:mm:ss"))
                {
                    Thread.Sleep(2000);
                }
                // Records the header datetime as the store's latest KDS timestamp. The next
                // request compares against this value in the check above.
                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_store set store_kdsdate=@store_kdsdate where store_id=@store_id", DBHelper.CreateParameter("store_id", DbType.Int32, store), DBHelper.CreateParameter("store_kdsdate", DbType.DateTime, ssList[0]["datetime"]));
            }
            catch (Exception ex)
            {
                // Unlike the parse step, a failure in the store checks or in this update is only
                // logged, together with the raw "list" JSON, and processing continues. The status
                // checks only block the request when they run without throwing.
                Log.WriteSysLog(ex.ToString() + "|" + store);
                if (requestDic.ContainsKey("list"))
                {
                    Log.WriteSysLog(requestDic["list"].ToString());
                }
            }

            //数据出来
            string cyorder_id = "0";
            // This helper carries the first transaction, which covers only finding or creating the
            // order row. It is committed or rolled back before item processing starts, and a fresh
            // helper is created for that later stage.
            TSHelper tshelper = new TSHelper(datas_index);
            string cyorder_shiduan = "";
            string member = "0";
            string cyorder_area = "0";

            int cyorder_areacatetime = 0;
            int cyorder_servertime = 0;
            // Stays DBNull for a brand-new order. Otherwise it holds the order's stored
            // first-serve date. The 起菜单 and 点单/等叫单 branches write a value only while it is still
            // DBNull, so the first release date of an order is kept.
            object cyorder_servewaydate = DBNull.Value;
            // These defaults come from the request header. When the order already exists,
            // cyorder_adddate is replaced by the stored value, while areaparent and saletype keep
            // the header values.
            DateTime cyorder_adddate = Convert.ToDateTime(ssList[0]["datetime"]);
            string addtype = ssList[0]["addtype"].ToString();
            string cyorder_areaparent = ssList[0]["areaparent"].ToString();
            string cyorder_saletype = ssList[0]["saletype"].ToString();

            List<Dictionary<string, object>> cyorderList = null;
            try
            {
                // An order is identified by the triple (cyorder_idapi = header bianhao,
                // cyorder_api = 'meituan', cyorder_store). Repeated calls for the same bianhao
                // therefore reuse one db_cyorder row.
                cyorderList = tshelper.Selects("select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='meituan' and cyorder_store=@cyorder_store", DBHelper.CreateParameter("cyorder_idapi", DbType.String, ssList[0]["bianhao"]),
                    DBHelper.CreateParameter("cyorder_store", DbType.Int32, store));
                // With no matching row, a new order is built with status 0 and zeroed time, person
                // and upload flags. The header areaname is stored both as the current name and as
                // the previous name (areaname2).
                if (cyorderList.Count == 0)
                {
                    //获取订单信息 
                    Dictionary<string, object> cyorder = new Dictionary<string, object>();
                    cyorder["cyorder_company"] = company;
                    cyorder["cyorder_store"] = store;
                    cyorder["cyorder_api"] = "meituan";
                    cyorder["cyorder_idapi"] = ssList[0]["bianhao"];
                    cyorder["cyorder_adddate"] = cyorder_adddate;
                    cyorder["cyorder_statu"] = 0;
                    cyorder["cyorder_areaname"] = ssList[0]["areaname"];
                    cyorder["cyorder_areaname2"] = ssList[0]["areaname"];
                    cyorder["cyorder_renshu"] = ssList[0]["renshu"];
                    cyorder["cyorder_saletype"] = cyorder_saletype;
                    cyorder["cyorder_time"] = 0;
                    cyorder["cyorder_person"] = 0;
                    cyorder["cyorder_isupload"] = 0;

                    // The meal period depends only on the header hour. For example, 15:59 gives
                    // "午餐", while 16:00 and later give "晚餐".
                    if (Convert.ToDateTime(ssList[0]["datetime"]).Hour >= 16)
                    {
                        cyorder_shiduan = "晚餐";

                    }
                    else
                    {
                        cyorder_shiduan = "午餐";

                    }
                    cyorder["cyorder_shiduan"] = cyorder_shiduan;

                    //桌台区域及用餐时间
                    List<Dictionary<string, object>> areaList = DALHelp.Selects(datas_index, "select area_id,area_nameapi,areacate_time,areacate_cyordertime,areacate_name from db_area with (nolock) left join db_areacate with (nolock) on areacate_id=area_cate where area_company=@area_company and area_store=@area_store", DBHelper.CreateParameter("area_company", DbType.Int32, company), DBHelper.CreateParameter("area_store", DbType.Int32, store));
                    // Maps the incoming table name to a local area by exact equality with
                    // area_nameapi, and the first match wins. With no match, cyorder_area stays
                    // "0", areaparent keeps the header value, and both times stay 0, which later
                    // sends the order-time fallback to store_cyordertime.
                    int index = areaList.FindIndex(delegate (Dictionary<string, object> areaInfo)
                    {
                        return areaInfo["area_nameapi"].ToString() == ssList[0]["areaname"].ToString(); //判断bool值
                    });
                    if (index > -1)
                    {
                        cyorder_area = areaList[index]["area_id"].ToString();
                        cyorder_areaparent = areaList[index]["areacate_name"].ToString();
                        // areacate_time is the per-position spacing in minutes used when
                        // sequencing dishes. areacate_cyordertime is the order-level fallback time
                        // used when no dish is sequenced.
                        cyorder_areacatetime = Convert.ToInt16(areaList[index]["areacate_time"]);
                        cyorder_servertime = Convert.ToInt16(areaList[index]["areacate_cyordertime"]);
                    }

                    cyorder["cyorder_areaparent"] = cyorder_areaparent;
                    cyorder["cyorder_areacatetime"] = cyorder_areacatetime;
                    cyorder["cyorder_member"] = member;
                    cyorder["cyorder_area"] = cyorder_area;

                    // Insert returns the new key, or null when no row was created. On null, the
                    // same key triple is queried again outside tshelper. If a row turns up, its
                    // values are adopted exactly as in the existing-order path.
                    cyorder_id = tshelper.Insert(cyorder, "db_cyorder", "cyorder_id");
                    if (cyorder_id == null)
                    {
                        cyorderList = DALHelp.Selects(datas_index, "select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='meituan' and cyorder_store=@cyorder_store", DBHelper.CreateParameter("cyorder_idapi", DbType.String, ssList[0]["bianhao"]),
                        DBHelper.CreateParameter("cyorder_store", DbType.Int32, store));
                        // Copies the stored period, member, area, times, add date and serve date
                        // into the locals. Later inserts and sequencing then follow the stored
                        // order rather than the header.
                        if (cyorderList.Count > 0)
                        {
                            cyorder_id = cyorderList[0]["cyorder_id"].ToString();
                            cyorder_shiduan = cyorderList[0]["cyorder_shiduan"].ToString();
                            member = cyorderList[0]["cyorder_member"].ToString();
                            cyorder_area = cyorderList[0]["cyorder_area"].ToString();
                            cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
                            cyorder_servertime = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
                            cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                            cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];
                        }
                        else
                        {
                            // No row either way: the transaction is rolled back and 42005 is
                            // returned, so no item work runs without an order id.
                            Log.WriteSysLog("42005\t订单添加错误|" + store + "|" + ssList[0]["bianhao"].ToString());
                            tshelper.TSRollback();
                            rt["code"] = "42005";
                            rt["message"] = "订单添加错误";
                            return JsonConvert.SerializeObject(rt);
                        }
                    }
                    else
                    {
                        // The new order dictionary, now with its id and including cyorder_renshu
                        // and cyorder_saletype, is appended to cyorderList. The 转菜单 and 转台单
                        // branches can then read cyorderList[0] and match on cyorder_idapi whether
                        // the order is new or old.
                        cyorder["cyorder_id"] = cyorder_id;
                        cyorderList.Add(cyorder);
                    }

                }
                else
                {
                    // Existing-order path: the stored values become the context for every dish
                    // inserted or sequenced in this call.
                    cyorder_id = cyorderList[0]["cyorder_id"].ToString();
                    cyorder_shiduan = cyorderList[0]["cyorder_shiduan"].ToString();
                    member = cyorderList[0]["cyorder_member"].ToString();
                    cyorder_area = cyorderList[0]["cyorder_area"].ToString();
                    cyorder_areacatetime = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);
                    cyorder_servertime = Convert.ToInt16(cyorderList[0]["cyorder_time"]);
                    cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                    cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];
                }
                // Commits before any item processing. The order row therefore persists even when
                // the second stage later rolls back.
                tshelper.TSCommit();
            }
            catch (Exception ex)
            {
                // Any exception while finding or creating the order is logged with the raw list
                // JSON, rolled back, and returned as 42005.
                Log.WriteSysLog("42005\t" + ex.ToString() + "|" + store);
                if (requestDic.ContainsKey("list"))
                {
                    Log.WriteSysLog(requestDic["list"].ToString());
                }
                tshelper.TSRollback();

                rt["code"] = "42005";
                rt["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(rt);

            }
            #endregion
            #region 前置数据准备
            // datetimeKs starts the stage timer. timeks collects "mm:ss.fff" checkpoints and is
            // written to the log only when the run takes longer than 2000 ms or when the second
            // stage fails.
            DateTime datetimeKs = DateTime.Now;
            string timeks = datetimeKs.ToString("mm:ss.fff") + "开始 | ";


            //点单方案下所有的KDS 按分店为单位
            List<Dictionary<string, object>> kdslistOne = KdsDao.SelectkdsList(datas_index, store, true);
            // The reference data below is read once per request and shared by every branch. It
            // covers the store's KDS stations and their three kinds of goods rules, station staff,
            // PC and TV logins, web persons, per-person goods rules, the goods catalogue, and the
            // company's step (gongxu) definitions.
            List<Dictionary<string, object>> goodslistOne = KdsDao.Selectkdsgoods1List(datas_index, store, true);
            List<Dictionary<string, object>> goodslistOne2 = KdsDao.Selectkdsgoods2List(datas_index, store, true);
            List<Dictionary<string, object>> goodslistOne3 = KdsDao.Selectkdsgoods3List(datas_index, store, true);
            List<Dictionary<string, object>> kdspersonlistOne = KdsDao.SelectkdspersonList(datas_index, store, true);
            //PC端登录账号
            List<Dictionary<string, object>> loginList = KdsDao.SelectloginList(datas_index, store, true);
            List<Dictionary<string, object>> tvloginList = KdsDao.SelecttvloginList(datas_index, store, true);
            //WEB端登录账号
            List<Dictionary<string, object>> personList = KdsDao.SelectpersonList(datas_index, store, true);
            // personList2 is the form of the person list used for the sale-type filter when
            // routing dishes and for looking up person_name when printing.
            List<Dictionary<string, object>> personList2 = KdsBLL.CreatePersonList(personList);
            //获取菜品专访 PC登录
            List<Dictionary<string, object>> personGoodslistOne = KdsDao.Selectpersongoods1List(datas_index, store, true);
            // These three lists are per-person goods rules. KdsFBLL.PersonFindByPerson uses them
            // to narrow the staff who may take a dish's step.
            List<Dictionary<string, object>> personGoodslistOne2 = KdsDao.Selectpersongoods2List(datas_index, store, true);
            List<Dictionary<string, object>> personGoodslistOne3 = KdsDao.Selectpersongoods3List(datas_index, store, true);
            List<Dictionary<string, object>> goodsList = KdsDao.SelectgoodsList(datas_index, store, true);
            // gongxuList2 is loaded per company, not per store. It supplies gongxu_type1 for step
            // timing and gongxu_name for labels.
            List<Dictionary<string, object>> gongxuList2 = KdsDao.SelectgongxuList(datas_index, company, true);

            

            // The order's dish rows are loaded only when list4 and list5 are both empty. In a
            // table or dish move this stays empty, so the 起菜, 催菜 and return lookups find nothing,
            // and every item in list is inserted as new.
            List<Dictionary<string, object>> cygoodsListAll = new List<Dictionary<string, object>>();
            if (list5.Count == 0 && list4.Count == 0)
            {
                cygoodsListAll = DALHelp.Selects(datas_index, "select cygoods_id,cygoods_type,cygoods_goodsname,cygoods_serveway,cygoods_area,cygoods_areaname,cygoods_saletype,cygoods_kds,cygoods_shunxu,cygoods_servewaydate,cygoods_adddate,cygoods_hanton_adddate,cygoods_hanton_modidate,cygoods_numbetrue,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store", DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorder_id), DBHelper.CreateParameter("cygoods_store", DbType.Int32, store));
            }

            List<Dictionary<string, object>> cygongxuList = new List<Dictionary<string, object>>();
            // The open-step list used for notices and load balancing is chosen as follows. When
            // list has items, it holds every status-0 step of the store added in the last 3 hours,
            // so staff workload is counted store-wide. Otherwise, when list5 is empty, it holds
            // only this order's open steps. When neither applies it stays empty, and the 转菜单
            // branch loads its own.
            if (list.Count > 0)
            {
                cygongxuList = DALHelp.Selects(datas_index, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) " +
                                                                "where cygongxu_adddate>@cygongxu_adddate and cygongxu_store=@cygongxu_store and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_adddate", DbType.DateTime, DateTime.Now.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss")),
                DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store));
            }
            else if (list5.Count == 0)
            {
                cygongxuList = DALHelp.Selects(datas_index, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) " +
                                                                "where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorder_id),
                DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store));
            }

            timeks = timeks + DateTime.Now.ToString("mm:ss.fff") + "工序 | ";
            // num2 counts the dish rows built for insertion across all stations, one per station
            // per item. It ends up in the success message.
            int num2 = 0;
            int num4 = 0;
            string areaName = "";
            // Each textlist entry is one on-screen notice with the keys areanameold, areaname,
            // goodsname, login and goodsvideo. The login "-1" entries are added once per dish
            // event in addition to the per-login ones.
            List<Dictionary<string, object>> textlist = new List<Dictionary<string, object>>();
            // loginlist collects distinct PC login ids whose screens must refresh. Membership is
            // checked with FindIndex before each Add, so ids never repeat.
            List<string> loginlist = new List<string>();
            // tvloginlist collects distinct TV login ids to refresh, de-duplicated the same way as
            // loginlist.
            List<string> tvloginlist = new List<string>();

            // gongxulist is filled only after commit, with one print job per printable dish and at
            // most one batch job for 起菜 orders.
            List<Dictionary<string, object>> gongxulist = new List<Dictionary<string, object>>();

            // cygongxuListAdd holds the step rows built while inserting dishes. They are written
            // in one bulk insert, which happens only in the 点单/等叫单 sequencing step.
            // cygongxuListAddPrint holds the same dishes' cygoods dictionaries, extended with
            // their assignment, for label printing.
            List<Dictionary<string, object>> cygongxuListAdd = new List<Dictionary<string, object>>();
            List<Dictionary<string, object>> cygongxuListAddPrint = new List<Dictionary<string, object>>();

            // Collects the primary rows released by 起菜单. They decide whether the order gets a
            // serve date and are passed to PrintSearch2 for the batch ticket.
            List<Dictionary<string, object>> list4back = new List<Dictionary<string, object>>();

            // The second transaction. Every branch below writes through this helper until the
            // single TSCommit, or the rollback in the catch.
            tshelper = new TSHelper(datas_index);
            #endregion
            try
            {

                #region 转菜单



                // Moves dishes (转菜单) from the newest 'meituan' order added in the last 6 hours at
                // the old table name (header areanameold) onto the current order. A header
                // againprint value other than "0" skips the move entirely.
                if (ordertype == "转菜单" && list5.Count > 0 && ssList[0]["againprint"].ToString() == "0")
                {
                    //获取订单变更消息
                    List<Dictionary<string, object>> cyorderList0 = tshelper.Selects("select top 1 cyorder_id from db_cyorder where cyorder_adddate>@cyorder_adddate and cyorder_store=@cyorder_store and cyorder_areaname=@cyorder_areaname and cyorder_api='meituan' order by cyorder_adddate desc",
                                 DBHelper.CreateParameter("cyorder_adddate", DbType.DateTime, DateTime.Now.AddHours(-6)),
                                 DBHelper.CreateParameter("cyorder_store", DbType.Int32, store),
                                 DBHelper.CreateParameter("cyorder_areaname", DbType.String, ssList[0]["areanameold"]));
                    // When no such order exists, nothing is moved and no notices are produced for
                    // list5.
                    if (cyorderList0.Count > 0)
                    {
                        //已等叫已出菜品
                        cygongxuList = tshelper.Selects("select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0",
                      DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorderList0[0]["cyorder_id"]),
                             DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store));

                        // Only dish rows of the old order with cygoods_numbetrue greater than 0
                        // can be moved, so fully returned dishes stay behind.
                        List<Dictionary<string, object>> cygoodsListAll2 = tshelper.Selects("select cygoods_id,cygoods_idapi,cygoods_type,cygoods_goodsname,cygoods_haston_numbe,cygoods_serveway,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store and cygoods_numbetrue>0", DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderList0[0]["cyorder_id"]),
                           DBHelper.CreateParameter("cygoods_store", DbType.Int32, store));

                        // Each list5 name picks the first type-1 row with that name. Then every
                        // primary row (goodsflg 1, type 1) sharing its goodsbianhao is moved.
                        // Names not found are skipped.
                        foreach (Dictionary<string, object> item in list5)
                        {
                            string cygoods_goodsname = item["goodsname"].ToString();
                            int index = cygoodsListAll2.FindIndex(delegate (Dictionary<string, object> a)
                            {
                                return a["cygoods_goodsname"].ToString() == cygoods_goodsname && Convert.ToInt16(a["cygoods_type"]) == 1; //判断bool值
                            });
                            if (index > -1)
                            {
                                string cygoods_goodsbianhao = cygoodsListAll2[index]["cygoods_goodsbianhao"].ToString();
                                // The rows inserted for one dish across several stations share a
                                // goodsbianhao, and only the first of them has goodsflg 1. This
                                // filter therefore selects primary rows only.
                                List<Dictionary<string, object>> cygoodsList22 = cygoodsListAll2.FindAll(delegate (Dictionary<string, object> a)
                                {
                                    return a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1; //判断bool值
                                });
                                // Starts with no rows, so when nothing matches the Rows.Count
                                // checks below fail and no notice is produced.
                                DataTable goodsInfo = new DataTable();
                                for (int index2 = 0; index2 < cygoodsList22.Count; index2++)
                                {
                                    // In SQL Server every SET expression reads the values from
                                    // before the update, so cygoods_areaname2 receives the old
                                    // table name. The OUTPUT clause returns the old name, the new
                                    // name, the area and the station in the same round trip. Head
                                    // count and sale type are copied from the current order,
                                    // cyorderList[0].
                                    goodsInfo = tshelper.ExecuteReader("update db_cygoods set cygoods_cyorder=@cygoods_cyorder,cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent,cygoods_renshu=@cygoods_renshu,cygoods_saletype=@cygoods_saletype output inserted.cygoods_areaname2,inserted.cygoods_areaname,inserted.cygoods_area,inserted.cygoods_kds where cygoods_id=@cygoods_id",
                                        DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList22[index2]["cygoods_id"]),
                                          DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorder_id),
                                           DBHelper.CreateParameter("cygoods_areaname", DbType.String, ssList[0]["areaname"]),
                                           DBHelper.CreateParameter("cygoods_areaparent", DbType.String, ssList[0]["areaparent"]),
                                            DBHelper.CreateParameter("cygoods_renshu", DbType.Int16, cyorderList[0]["cyorder_renshu"]),
                                              DBHelper.CreateParameter("cygoods_saletype", DbType.String, cyorderList[0]["cyorder_saletype"])
                                        );


                                    // Only the first open step found for the moved row is used, so
                                    // its login is notified once per row even when the row has
                                    // several open steps.
                                    int index3 = cygongxuList.FindIndex(delegate (Dictionary<string, object> a)
                                    {
                                        return a["cygongxu_cygoods"].ToString() == cygoodsList22[index2]["cygoods_id"].ToString(); //判断bool值
                                    });
                                    if (index3 > -1)
                                    {
                                        string cygongxu_login = cygongxuList[index3]["cygongxu_login"].ToString();
                                        if (loginlist.FindIndex(delegate (string a)
                                        {
                                            return a == cygongxu_login; //判断bool值
                                        }) == -1)
                                        {
                                            loginlist.Add(cygongxu_login.ToString());
                                        }
                                        if (goodsInfo.Rows.Count > 0)
                                        {
                                        
                                                // goodsvideo defaults to 1. When the login's
                                                // login_kdsset split on '@' has at least 9 fields,
                                                // the ninth field replaces it. For example,
                                                // "a@b@c@d@e@f@g@h@0" gives 0. A non-numeric ninth
                                                // field makes Convert.ToInt16 throw, which rolls
                                                // back the whole stage.
                                                int cygoodsvideo = 1;
                                                int loginindex2 = loginList.FindIndex(delegate (Dictionary<string, object> a)
                                                {
                                                    return a["login_id"].ToString() == cygongxu_login;
                                                });
                                                if (loginindex2 > -1)
                                                {
                                                    string[] kdssetlist = loginList[loginindex2]["login_kdsset"].ToString().Split(new char[] { '@' });
                                                    if (kdssetlist.Length > 8)
                                                    {
                                                        cygoodsvideo = Convert.ToInt16(kdssetlist[8]);
                                                    }
                                                }
                                                textlist.Add(new Dictionary<string, object>() { { "areanameold", goodsInfo.Rows[0]["cygoods_areaname2"] }, { "areaname", goodsInfo.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsList22[index2]["cygoods_goodsname"] },
                                            { "login", cygongxu_login },{"goodsvideo",cygoodsvideo}
                                            });
                                        }
                                    }
                                }

                                // After the loop, goodsInfo holds the OUTPUT of the last updated
                                // row only. The TV notices and the "-1" notice for this dish
                                // therefore use that row's names, area and station.
                                if (goodsInfo.Rows.Count > 0)
                                {
                                    // A TV login matches when each of its three comma-delimited
                                    // filters is empty or contains the value wrapped in commas.
                                    // For example, login_areas ",3,12," matches area 12 but not
                                    // area 1. An area of "0" bypasses the area filter. Sale type
                                    // is tested against the current order's sale type.
                                    foreach (Dictionary<string, object> loginInfo in tvloginList)
                                    {
                                        if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cyorderList[0]["cyorder_saletype"].ToString() + ","))
                                        {
                                            if (loginInfo["login_areas"].ToString() == "" || goodsInfo.Rows[0]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + goodsInfo.Rows[0]["cygoods_area"] + ","))
                                            {
                                                if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + goodsInfo.Rows[0]["cygoods_kds"].ToString() + ","))
                                                {
                                                    //加载登录账号
                                                    if (tvloginlist.FindIndex(delegate (string a)
                                                    {
                                                        return a == loginInfo["login_id"].ToString(); //判断bool值
                                                    }) == -1)
                                                    {
                                                        tvloginlist.Add(loginInfo["login_id"].ToString());
                                                    }
                                                    int cygoodsvideo = 1;

                                                    string[] kdssetlist = loginInfo["login_kdsset"].ToString().Split(new char[] { '@' });
                                                    if (kdssetlist.Length > 8)
                                                    {
                                                        cygoodsvideo = Convert.ToInt16(kdssetlist[8]);
                                                    }
                                                    textlist.Add(new Dictionary<string, object>() { { "areanameold", goodsInfo.Rows[0]["cygoods_areaname2"] }, { "areaname", goodsInfo.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsListAll2[index]["cygoods_goodsname"] },
                                            { "login", loginInfo["login_id"].ToString() },{"goodsvideo",cygoodsvideo}
                                            });
                                                }
                                            }

                                        }
                                    }
                                    // One notice with login "-1" per moved dish, always with
                                    // goodsvideo 1, added whether or not any login matched.
                                    textlist.Add(new Dictionary<string, object>() { { "areanameold", goodsInfo.Rows[0]["cygoods_areaname2"] }, { "areaname", goodsInfo.Rows[0]["cygoods_areaname"] }, { "goodsname", cygoodsListAll2[index]["cygoods_goodsname"] },
                                            { "login", "-1" },{"goodsvideo",1}
                                        });
                                }

                            }

                        }


                    }

                }
                #endregion

                #region 转台单

                // Moves a whole table (转台单) using the new table name and parent from list4[0]. It
                // runs only when the header againprint is "0" and list4 has items.
                if (ordertype == "转台单" && list4.Count > 0 && ssList[0]["againprint"].ToString() == "0")
                {
                    string cyorder_idapi = ssList[0]["bianhao"].ToString();
                    // Matches the order fetched or created earlier by its external number. A miss
                    // leaves the table unchanged and produces no notices.
                    int walkIndex = cyorderList.FindIndex(delegate (Dictionary<string, object> a) { return a["cyorder_idapi"].ToString() == cyorder_idapi; });
                    if (walkIndex > -1)
                    {
                        //转台
                        DataTable orderInfo = tshelper.ExecuteReader("update db_cyorder set cyorder_areaname2=cyorder_areaname,cyorder_areaname=@cyorder_areaname,cyorder_areaparent=@cyorder_areaparent output inserted.cyorder_areaname2,inserted.cyorder_areaname,inserted.cyorder_area where cyorder_id=@cyorder_id",
                                DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorderList[walkIndex]["cyorder_id"]),
                              DBHelper.CreateParameter("cyorder_areaname", DbType.String, list4[0]["areaname"]),
                              DBHelper.CreateParameter("cyorder_areaparent", DbType.String, list4[0]["areaparent"])
                            );

                        // Applies the same name shift to every dish row of the order, with no
                        // quantity or flag filter. The previous table name is kept in
                        // cygoods_areaname2.
                        tshelper.ExecuteNonQuery("update db_cygoods set cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent where cygoods_cyorder=@cygoods_cyorder",
                              DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderList[walkIndex]["cyorder_id"]),
                              DBHelper.CreateParameter("cygoods_areaname", DbType.String, list4[0]["areaname"]),
                              DBHelper.CreateParameter("cygoods_areaparent", DbType.String, list4[0]["areaparent"])
                            );

                        // Every open step of the moved order gives a notice to its PC login, with
                        // an empty goodsname and goodsvideo 0, so the notice describes the table
                        // change rather than a dish.
                        List<Dictionary<string, object>> cygongxuList2 = cygongxuList.FindAll(delegate (Dictionary<string, object> a) { return a["cygongxu_cyorder"].ToString() == cyorderList[walkIndex]["cyorder_id"].ToString(); });
                        foreach (Dictionary<string, object> item in cygongxuList2)
                        {
                            string cygongxu_login = item["cygongxu_login"].ToString();
                            if (loginlist.FindIndex(delegate (string a)
                            {
                                return a == cygongxu_login; //判断bool值
                            }) == -1)
                            {
                                loginlist.Add(cygongxu_login.ToString());
                            }
                            if (orderInfo.Rows.Count > 0)
                            {
                                textlist.Add(new Dictionary<string, object>() { { "areanameold", orderInfo.Rows[0]["cyorder_areaname2"] }, { "areaname", orderInfo.Rows[0]["cyorder_areaname"] }, { "goodsname", "" },
                                            { "login", cygongxu_login },{"goodsvideo",0}
                                            });
                            }

                        }


                        if (orderInfo.Rows.Count > 0)
                        {
                            foreach (Dictionary<string, object> loginInfo in tvloginList)
                            {
                                // TV logins are filtered only by area here, unlike the dish
                                // branches, which also check sale type and station.
                                if (loginInfo["login_areas"].ToString() == "" || orderInfo.Rows[0]["cyorder_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + orderInfo.Rows[0]["cyorder_area"] + ","))
                                {
                                    if (tvloginlist.FindIndex(delegate (string a)
                                    {
                                        return a == loginInfo["login_id"].ToString(); //判断bool值
                                    }) == -1)
                                    {
                                        tvloginlist.Add(loginInfo["login_id"].ToString());
                                    }
                                    textlist.Add(new Dictionary<string, object>() { { "areanameold", orderInfo.Rows[0]["cyorder_areaname2"] }, { "areaname", orderInfo.Rows[0]["cyorder_areaname"] }, { "goodsname", "" },
                                            { "login", loginInfo["login_id"].ToString() },{"goodsvideo",0}
                                        });
                                }
                            }
                            // A single "-1" notice for the table move, added after the per-login
                            // notices.
                            textlist.Add(new Dictionary<string, object>() { { "areanameold", orderInfo.Rows[0]["cyorder_areaname2"] }, { "areaname", orderInfo.Rows[0]["cyorder_areaname"] }, { "goodsname", "" },
                                            { "login", "-1" },{"goodsvideo",0}
                                        });
                        }
                    }

                }
                #endregion
                #region 起菜单


                // Releases held dishes (起菜单). Each list3 name picks the first primary type-1 row
                // with that name that still has quantity and cygoods_serveway 1. Rows already
                // released or fully returned are not matched.
                if (ordertype == "起菜单" && list3.Count > 0)
                {
                    foreach (Dictionary<string, object> item in list3)
                    {
                        string cygoods_goodsname = item["goodsname"].ToString();
                        int index = cygoodsListAll.FindIndex(delegate (Dictionary<string, object> a)
                        {
                            return a["cygoods_goodsname"].ToString() == cygoods_goodsname && Convert.ToInt16(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1; //判断bool值
                        });
                        if (index > -1)
                        {
                            // The matched primary row is recorded for the order serve-date check
                            // and for the batch ticket. areaName keeps the area of the last
                            // matched dish, which is what the ticket shows.
                            list4back.Add(cygoodsListAll[index]);
                            areaName = cygoodsListAll[index]["cygoods_areaname"].ToString();
                            string cygoods_goodsbianhao = cygoodsListAll[index]["cygoods_goodsbianhao"].ToString();
                            // Unlike the match above, this selection ignores goodsflg, so every
                            // station's row of the dish with serveway 1 is released together.
                            List<Dictionary<string, object>> cygoodsList = cygoodsListAll.FindAll(delegate (Dictionary<string, object> a)
                            {
                                return a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1; //判断bool值
                            });
                            for (int k = 0; k < cygoodsList.Count; k++)
                            {
                                // Marks the row as released, with serveway 0 and the item's
                                // datetime as serve date. The due time is the serve date plus
                                // cygoods_time minutes, or null when the time is 0. For example,
                                // 12:00 with cygoods_time 15 gives 12:15.
                                tshelper.ExecuteNonQuery("update db_cygoods set cygoods_serveway=0,cygoods_servewaydate=@cygoods_servewaydate,cygoods_fdate=(case when cygoods_time>0 then DATEADD(mi,cygoods_time,@cygoods_servewaydate) else null end) where cygoods_id=@cygoods_id",
                                    DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList[k]["cygoods_id"]),
                                    DBHelper.CreateParameter("cygoods_servewaydate", DbType.DateTime, item["datetime"]));

                                // For steps whose gongxu has type1 1, the due time is the item's
                                // datetime plus cygongxu_time times the dish's sequence position.
                                // For example, 5 minutes at position 3 gives 12:15 for a 12:00
                                // release. Steps with position 0 are not touched by this
                                // statement.
                                tshelper.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time*cygoods_shunxutrue,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu" +
                                    " where cygongxu_cygoods=@cygongxu_cygoods and cygoods_shunxutrue>0 and cygongxu_time>0 and gongxu_type1=1",
                                    DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList[k]["cygoods_id"]),
                                    DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, item["datetime"]));

                                // For steps whose gongxu has type1 0, the due time is the item's
                                // datetime plus cygongxu_time, with no sequence factor. The two
                                // statements target disjoint type1 values, so their order does not
                                // matter.
                                tshelper.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu" +
                                    " where cygongxu_cygoods=@cygongxu_cygoods and cygongxu_time>0 and gongxu_type1=0",
                                    DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList[k]["cygoods_id"]),
                                    DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, item["datetime"]));

                                // Only the row's first open step is looked up, and its login gets
                                // the release notice with the login's goodsvideo setting.
                                int indexgx = cygongxuList.FindIndex(delegate (Dictionary<string, object> a)
                                {
                                    return a["cygongxu_cygoods"].ToString() == cygoodsList[k]["cygoods_id"].ToString(); //判断bool值
                                });
                                if (indexgx > -1)
                                {
                                    string cygongxu_login = cygongxuList[indexgx]["cygongxu_login"].ToString();
                                    if (loginlist.FindIndex(delegate (string a)
                                    {
                                        return a == cygongxu_login; //判断bool值
                                    }) == -1)
                                    {
                                        loginlist.Add(cygongxu_login.ToString());
                                    }

                                    {
                                        int cygoodsvideo = 1;
                                        int loginindex2 = loginList.FindIndex(delegate (Dictionary<string, object> a)
                                        {
                                            return a["login_id"].ToString() == cygongxu_login;
                                        });
                                        if (loginindex2 > -1)
                                        {
                                            string[] kdssetlist = loginList[loginindex2]["login_kdsset"].ToString().Split(new char[] { '@' });
                                            if (kdssetlist.Length > 8)
                                            {
                                                cygoodsvideo = Convert.ToInt16(kdssetlist[8]);
                                            }
                                        }
                                        textlist.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList[k]["cygoods_areaname"] }, { "areaname", cygoodsList[k]["cygoods_areaname"] }, { "goodsname", cygoodsList[k]["cygoods_goodsname"] },
                                            { "login", cygongxu_login },{"goodsvideo",cygoodsvideo}
                                            });
                                    }
                                }

                            }

                            // TV notices use the matched primary row's sale type, area and
                            // station, so all station rows of the dish share one set of TV
                            // recipients.
                            foreach (Dictionary<string, object> loginInfo in tvloginList)
                            {
                                if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsListAll[index]["cygoods_saletype"].ToString() + ","))
                                {
                                    if (loginInfo["login_areas"].ToString() == "" || cygoodsListAll[index]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsListAll[index]["cygoods_area"] + ","))
                                    {
                                        if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsListAll[index]["cygoods_kds"].ToString() + ","))
                                        {
                                            //加载登录账号
                                            if (tvloginlist.FindIndex(delegate (string a)
                                            {
                                                return a == loginInfo["login_id"].ToString(); //判断bool值
                                            }) == -1)
                                            {
                                                tvloginlist.Add(loginInfo["login_id"].ToString());
                                            }
                                            int cygoodsvideo = 1;

                                            string[] kdssetlist = loginInfo["login_kdsset"].ToString().Split(new char[] { '@' });
                                            if (kdssetlist.Length > 8)
                                            {
                                                cygoodsvideo = Convert.ToInt16(kdssetlist[8]);
                                            }
                                            textlist.Add(new Dictionary<string, object>() { { "areanameold", cygoodsListAll[index]["cygoods_areaname"] }, { "areaname", cygoodsListAll[index]["cygoods_areaname"] }, { "goodsname", cygoodsListAll[index]["cygoods_goodsname"] },
                                            { "login", loginInfo["login_id"].ToString() },{"goodsvideo",cygoodsvideo}
                                            });
                                        }
                                    }

                                }
                            }
                            // One "-1" notice per released dish, with goodsvideo 1.
                            textlist.Add(new Dictionary<string, object>() { { "areanameold", cygoodsListAll[index]["cygoods_areaname"] }, { "areaname", cygoodsListAll[index]["cygoods_areaname"] }, { "goodsname", cygoodsListAll[index]["cygoods_goodsname"] },
                                            { "login", "-1" },{"goodsvideo",1}
                                        });

                        }
                    }
                    // The order gets its serve date only while none is stored, and only when at
                    // least one released dish has cygoods_shunxu above -1. The date is list3[0]'s
                    // datetime, not the date of a matched item.
                    if (cyorder_servewaydate == DBNull.Value && list4back.FindIndex(delegate (Dictionary<string, object> a)
                    {
                        return Convert.ToInt16(a["cygoods_shunxu"]) > -1;
                    }) > -1)
                    {
                        tshelper.ExecuteNonQuery("update db_cyorder set cyorder_servewaydate=@cyorder_servewaydate where cyorder_id=@cyorder_id",
                                    DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorder_id),
                                    DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, list3[0]["datetime"].ToString()));
                    }

                }
                #endregion
                #region 催菜单


                // Rushes dishes (催菜单). Each list2 name picks the first primary type-1 row with
                // quantity left, whatever its serveway. Then all type-1 rows with the same
                // goodsbianhao are rushed.
                if (ordertype == "催菜单" && list2.Count > 0)
                {
                    foreach (Dictionary<string, object> item in list2)
                    {


                        string cygoods_goodsname = item["goodsname"].ToString();
                        int index = cygoodsListAll.FindIndex(delegate (Dictionary<string, object> a)
                        {
                            return a["cygoods_goodsname"].ToString() == cygoods_goodsname && Convert.ToInt16(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1; //判断bool值
                        });
                        if (index > -1)
                        {

                            string cygoods_goodsbianhao = cygoodsListAll[index]["cygoods_goodsbianhao"].ToString();
                            List<Dictionary<string, object>> cygoodsList = cygoodsListAll.FindAll(delegate (Dictionary<string, object> a)
                            {
                                return a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1; //判断bool值
                            });
                            for (int k = 0; k < cygoodsList.Count; k++)
                            {

                                string addsql = "";
                                // The first-rush date is set only when the loaded row has none. It
                                // reuses the modification-date parameter, so on the first rush
                                // both dates are equal, and later rushes move only the
                                // modification date.
                                if (cygoodsList[k]["cygoods_hanton_adddate"] == DBNull.Value)
                                {
                                    addsql = ",cygoods_hanton_adddate=@cygoods_hanton_modidate";
                                }
                                // Each rush adds exactly 1 to cygoods_haston_numbe for every
                                // station row of the dish. Two rushes of one dish in the same list
                                // add 2.
                                tshelper.ExecuteNonQuery("update db_cygoods set cygoods_haston_numbe=cygoods_haston_numbe+1" + addsql + ",cygoods_hanton_modidate=@cygoods_hanton_modidate where cygoods_id=@cygoods_id",
                                     DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList[k]["cygoods_id"]),
                                     DBHelper.CreateParameter("cygoods_hanton_modidate", DbType.DateTime, item["datetime"]));

                                // The rush counter is also raised on the row's first open step,
                                // and that step's login gets a notice.
                                int indexgx = cygongxuList.FindIndex(delegate (Dictionary<string, object> a)
                                {
                                    return a["cygongxu_cygoods"].ToString() == cygoodsList[k]["cygoods_id"].ToString(); //判断bool值
                                });
                                if (indexgx > -1)
                                {
                                    tshelper.ExecuteReader("update db_cygongxu set cygongxu_haston_numbe=cygongxu_haston_numbe+1 where cygongxu_id=@cygongxu_id", DBHelper.CreateParameter("cygongxu_id", DbType.Int32, cygongxuList[indexgx]["cygongxu_id"]));
                                    string cygongxu_login = cygongxuList[indexgx]["cygongxu_login"].ToString();
                                    if (loginlist.FindIndex(delegate (string a)
                                    {
                                        return a == cygongxu_login; //判断bool值
                                    }) == -1)
                                    {
                                        loginlist.Add(cygongxu_login.ToString());
                                    }
                                    int cygoodsvideo = 1;
                                    int loginindex2 = loginList.FindIndex(delegate (Dictionary<string, object> a)
                                    {
                                        return a["login_id"].ToString() == cygongxu_login;
                                    });
                                    if (loginindex2 > -1)
                                    {
                                        string[] kdssetlist = loginList[loginindex2]["login_kdsset"].ToString().Split(new char[] { '@' });
                                        if (kdssetlist.Length > 8)
                                        {
                                            cygoodsvideo = Convert.ToInt16(kdssetlist[8]);
                                        }
                                    }
                                    textlist.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList[k]["cygoods_areaname"] }, { "areaname", cygoodsList[k]["cygoods_areaname"] }, { "goodsname", cygoodsList[k]["cygoods_goodsname"] },
                                            { "login", cygongxu_login },{"goodsvideo",cygoodsvideo}
                                            });

                                }

                            }

                            // The TV recipients for a rush are filtered by the primary row's sale
                            // type, area and station, as in the other dish branches.
                            foreach (Dictionary<string, object> loginInfo in tvloginList)
                            {
                                if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsListAll[index]["cygoods_saletype"].ToString() + ","))
                                {
                                    if (loginInfo["login_areas"].ToString() == "" || cygoodsListAll[index]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsListAll[index]["cygoods_area"] + ","))
                                    {
                                        if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsListAll[index]["cygoods_kds"].ToString() + ","))
                                        {
                                            //加载登录账号
                                            if (tvloginlist.FindIndex(delegate (string a)
                                            {
                                                return a == loginInfo["login_id"].ToString(); //判断bool值
                                            }) == -1)
                                            {
                                                tvloginlist.Add(loginInfo["login_id"].ToString());
                                            }
                                            int cygoodsvideo = 1;

                                            string[] kdssetlist = loginInfo["login_kdsset"].ToString().Split(new char[] { '@' });
                                            if (kdssetlist.Length > 8)
                                            {
                                                cygoodsvideo = Convert.ToInt16(kdssetlist[8]);
                                            }

                                            textlist.Add(new Dictionary<string, object>() { { "areanameold", cygoodsListAll[index]["cygoods_areaname"] }, { "areaname", cygoodsListAll[index]["cygoods_areaname"] }, { "goodsname", cygoodsListAll[index]["cygoods_goodsname"] },
                                            { "login", loginInfo["login_id"].ToString() },{"goodsvideo",cygoodsvideo}
                                            });
                                        }
                                    }

                                }
                            }
                            // One "-1" notice per rushed dish, with goodsvideo 1.
                            textlist.Add(new Dictionary<string, object>() { { "areanameold", cygoodsListAll[index]["cygoods_areaname"] }, { "areaname", cygoodsListAll[index]["cygoods_areaname"] }, { "goodsname", cygoodsListAll[index]["cygoods_goodsname"] },
                                            { "login", "-1" } ,{"goodsvideo",1}
                                        });
                        }

                    }
                }

                #endregion

                #region 点单、退菜 数据处理
                // Runs for every ordertype whenever list has items. Type-1 items insert new
                // dishes, and type-2 items return quantity. goodsAddList remembers the names
                // created in this call so that a name repeated in list creates only one catalogue
                // entry.
                List<Dictionary<string, object>> goodsAddList = new List<Dictionary<string, object>>();
                foreach (Dictionary<string, object> item in list)
                {
                    // Items with a blank or whitespace name are skipped before any lookup.
                    if (item["goodsname"].ToString().Trim() == "")
                    {
                        continue;
                    }
                    int goods_shunxu = 0;
                    decimal goods_price = 0;
                    string goods_timestr = "";
                    int goods_time = 0;
                    string goods_pointstr = "";
                    // server_mode selects the path: 1 inserts dishes and 2 returns quantity. Any
                    // other value matches neither branch, and the item has no effect.
                    int cygoods_type = Convert.ToInt16(item["server_mode"]);
                    int goodsindex = goodsList.FindIndex(delegate (Dictionary<string, object> a)
                    {
                        return a["goods_name"].ToString() == item["goodsname"].ToString();
                    });
                    string goods_id = "0";
                    string goods_cate2 = "0";
                    // Catalogue match is by exact goods_name. A name not present is created once
                    // and then looked up again in the reloaded goodsList.
                    if (goodsindex == -1)
                    {
                        //菜品不存在时新增
                        goodsindex = goodsAddList.FindIndex(delegate (Dictionary<string, object> a)
                        {
                            return a["goods_name"].ToString() == item["goodsname"].ToString();
                        });
                        if (goodsindex == -1)
                        {
                            // The unit name is cut to at most 5 characters before it is stored on
                            // the new goods.
                            string unitname = item["unitname"].ToString();
                            if (unitname.Length > 5)
                            {
                                unitname = unitname.Substring(0, 5);
                            }
                            Dictionary<string, object> newgoods = new Dictionary<string, object>();
                            newgoods["goods_company"] = company;
                            newgoods["goods_store"] = store;
                            newgoods["goods_type"] = 1;
                            newgoods["goods_class"] = 1;
                            newgoods["goods_name"] = item["goodsname"];
                            newgoods["goods_api"] = "meituan";
                            newgoods["goods_idapi"] = "";
                            newgoods["goods_unit1"] = unitname;
                            newgoods["goods_ispkg"] = 0;
                            // When store_kdstype is "1", the goods is first posted as
                            // "GoodsInsert" to the configured website's Base.ashx endpoint. The
                            // local copy is made only when the reply does not start with "-1" and
                            // its code is "0", and it then uses the returned attr as goods_id.
                            // Otherwise no goods is created and the item is skipped.
                            if (storeInfo["store_kdstype"].ToString() == "1")
                            {
                                Dictionary<string, object> config = ConfigDao.ConfigOne(datas_index, true);
                                string website = config["config_website"].ToString() + "/";
                                NetHelper netHelper = new NetHelper();
                                netHelper.Method = NetHelper.RequestMethod.POST;
                                netHelper.Url = website + "Api/Admin/Base.ashx";
                                Dictionary<string, object> postDic = new Dictionary<string, object>();
                                postDic["action"] = "GoodsInsert";
                                postDic["info"] = newgoods;
                                postDic["datas_index"] = datas_index;
                                netHelper.PostData = JsonConvert.SerializeObject(postDic);
                                string result = netHelper.SendRequest();
                                if (!result.StartsWith("-1"))
                                {
                                    Dictionary<string, object> resultDic = JsonConvert.DeserializeObject<Dictionary<string, object>>(result);
                                    if (resultDic["code"].ToString() == "0")
                                    {
                                        newgoods["goods_id"] = resultDic["attr"];
                                        BaseBLL.GoodsInsert(datas_index, newgoods, new List<Dictionary<string, object>>(), "");
                                        goodsList = KdsDao.SelectgoodsList(datas_index, store, false);
                                    }
                                }
                            }
                            else
                            {
                                // Other stores insert the goods locally straight away.
                                // BaseBLL.GoodsInsert is called with datas_index and is not given
                                // tshelper.
                                BaseBLL.GoodsInsert(datas_index, newgoods, new List<Dictionary<string, object>>(), "");
                                goodsList = KdsDao.SelectgoodsList(datas_index, store, false);
                            }
                            // The name is recorded even when the remote insert failed, so later
                            // items with the same name do not retry in this call.
                            goodsAddList.Add(new Dictionary<string, object>() { { "goods_name", newgoods["goods_name"] } });
                        }
                        goodsindex = goodsList.FindIndex(delegate (Dictionary<string, object> a)
                        {
                            return a["goods_name"].ToString() == item["goodsname"].ToString();
                        });
                    }
                    // When the goods is still unknown, the item is skipped with no notice and no
                    // row.
                    if (goodsindex > -1)
                    {
                        goods_id = goodsList[goodsindex]["goods_id"].ToString();
                        goods_cate2 = goodsList[goodsindex]["goods_cate2"].ToString();
                        goods_shunxu = Convert.ToInt16(goodsList[goodsindex]["goods_shunxu"]);
                        goods_price = Convert.ToDecimal(goodsList[goodsindex]["goods_price"]);
                        goods_timestr = goodsList[goodsindex]["goods_timestr"].ToString();
                        goods_time = Convert.ToInt16(goodsList[goodsindex]["goods_time"]);
                        goods_pointstr = goodsList[goodsindex]["goods_pointstr"].ToString();
                        string memo = item["memo"].ToString();
                        string cygoods_addtype = addtype;
                        string method = item["method"].ToString();
                        string pkgname = item["pkgname"].ToString();
                        string againprint = item["againprint"].ToString();
                        // The dish's add date is the item datetime formatted to the second, or the
                        // current local time when the item's datetime is empty.
                        string cygoods_adddate = item["datetime"].ToString() != "" ? Convert.ToDateTime(item["datetime"]).ToString("yyyy-MM-dd HH:mm:ss") : DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                        string cygoods_goodsname = item["goodsname"].ToString();
                        // Looks for an existing row of the same name and server_mode. A new row is
                        // made when there is none, or when the item's againprint is "0". For
                        // example, an item with againprint "1" whose dish already exists is
                        // ignored.
                        int cygoodsindex = cygoodsListAll.FindIndex(delegate (Dictionary<string, object> a)
                        {
                            return a["cygoods_goodsname"].ToString() == cygoods_goodsname && Convert.ToInt16(a["cygoods_type"]) == cygoods_type; //判断bool值
                        });
                        if (cygoodsindex == -1 || againprint == "0")
                        {
                            if (cygoods_type == 1)
                            {
                                object person_id = "0";
                                object cygongxu_login = "0";
                                object gongxu_id = "0";
                                string cygoods_id = "0";
                                List<ReturnModel> kdsList = new List<ReturnModel>();
                                List<Dictionary<string, object>> isokpersonList = new List<Dictionary<string, object>>();
                                // Candidate PC logins are those whose login_saletype is empty or
                                // contains the item's sale type in commas. When the order's area
                                // is known, they must also list that area or have no area filter.
                                List<Dictionary<string, object>> saleloginList = loginList.FindAll(delegate (Dictionary<string, object> a)
                                {
                                    return a["login_saletype"].ToString() == "" || a["login_saletype"].ToString().Contains("," + item["saletype"].ToString() + ",");
                                });
                                if (cyorder_area != "0")
                                {
                                    saleloginList = saleloginList.FindAll(delegate (Dictionary<string, object> a)
                                    {
                                        return a["login_areas"].ToString() == "" || a["login_areas"].ToString().Contains("," + cyorder_area + ",");
                                    });
                                }
                                List<Dictionary<string, object>> salepersonList = personList2.FindAll(delegate (Dictionary<string, object> a)
                                {
                                    return a["person_saletype"].ToString() == "" || a["person_saletype"].ToString().Contains("," + item["saletype"].ToString() + ",");
                                });
                                // Returns one ReturnModel per KDS station that should receive the
                                // dish, carrying the station id (attr), a code, step data and
                                // candidate staff. An empty result means no station takes the
                                // dish, and the item is skipped.
                                kdsList = KdsFBLL.PersonFindByKds3(kdslistOne, goodslistOne, goodslistOne2, goodslistOne3, goods_id, goods_cate2, method.ToString(), saleloginList, salepersonList, kdspersonlistOne, 0, item["saletype"].ToString());
                                if (kdsList.Count == 0)
                                {
                                    continue;
                                }
                                // One goodsbianhao ties together all the station rows of this
                                // dish. The 转菜, 起菜, 催菜 and return paths later use it to act on all
                                // of them.
                                string cygoods_goodsbianhao = Utils.CreateID;
                                int kdsnum = 0;
                                // For each station, one db_cygoods row is built and counted in
                                // num2. Only the first station's row gets goodsflg 1 and becomes
                                // the primary row that the name lookups match.
                                foreach (ReturnModel kdsInfo in kdsList)
                                {
                                    kdsnum++;
                                    num2++;
                                    person_id = "0";
                                    cygongxu_login = "0";
                                    gongxu_id = "0";
                                    Dictionary<string, object> cygoods = new Dictionary<string, object>();
                                    cygoods["cygoods_company"] = company;
                                    cygoods["cygoods_store"] = store;
                                    cygoods["cygoods_idapi"] = Utils.CreateID;
                                    cygoods["cygoods_api"] = "meituan";
                                    cygoods["cygoods_cyorder"] = cyorder_id;
                                    cygoods["cygoods_adddate"] = cygoods_adddate;
                                    cygoods["cygoods_type"] = cygoods_type;
                                    cygoods["cygoods_goodsapi"] = "";
                                    cygoods["cygoods_goods"] = goods_id;
                                    cygoods["cygoods_goodscate2"] = goods_cate2;
                                    cygoods["cygoods_goodsname"] = cygoods_goodsname;
                                    cygoods["cygoods_goodstype"] = 1;
                                    cygoods["cygoods_numbe"] = cygoods_type == 1 ? item["numbe"] : -Convert.ToDecimal(item["numbe"]);
                                    cygoods["cygoods_numbetrue"] = cygoods_type == 1 ? item["numbe"] : 0;
                                    cygoods["cygoods_unitnumbe"] = 0;
                                    cygoods["cygoods_backorder"] = 0;
                                    cygoods["cygoods_memo"] = memo;
                                    cygoods["cygoods_method"] = method;
                                    // Uses the item's unit name when present and not empty,
                                    // otherwise the catalogue's goods_unit1. Either value is cut
                                    // to 5 characters below.
                                    cygoods["cygoods_unitname"] = item["unitname"] != null && item["unitname"].ToString() != "" ? item["unitname"] : goodsList[goodsindex]["goods_unit1"];
                                    cygoods["cygoods_unitname2"] = "";
                                    cygoods["cygoods_sizename"] = item["sizename"];
                                    cygoods["cygoods_addtype"] = cygoods_addtype;
                                    cygoods["cygoods_addbianhao"] = "";
                                    cygoods["cygoods_pkgflg"] = 0;
                                    cygoods["cygoods_pkgparent"] = 0;
                                    cygoods["cygoods_pkgname"] = pkgname;
                                    cygoods["cygoods_order"] = 0;
                                    cygoods["cygoods_haston_numbe"] = 0;
                                    // Rows with serveway "1" get no serve or due date here, and
                                    // 起菜单 sets them when the dish is released. Other rows are
                                    // served from their add date, and when goods_time is positive
                                    // the due time is add date plus goods_time minutes. For
                                    // example, 12:00:00 with 20 gives "12:20:00.000".
                                    cygoods["cygoods_serveway"] = item["serve_way"];
                                    cygoods["cygoods_servewaydate"] = DBNull.Value;
                                    if (cygoods["cygoods_serveway"].ToString() != "1")
                                    {
                                        cygoods["cygoods_servewaydate"] = cygoods["cygoods_adddate"];
                                        if (goods_time > 0)
                                        {
                                            cygoods["cygoods_fdate"] = Convert.ToDateTime(cygoods["cygoods_adddate"]).AddMinutes(goods_time).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                        }
                                    }
                                    cygoods["cygoods_areaparent"] = cyorder_areaparent;
                                    cygoods["cygoods_areaname"] = item["areaname"];
                                    cygoods["cygoods_areaname2"] = item["areaname"];
                                    cygoods["cygoods_renshu"] = item["renshu"];
                                    cygoods["cygoods_saletype"] = cyorder_saletype;
                                    cygoods["cygoods_area"] = cyorder_area;
                                    cygoods["cygoods_statu"] = 0;
                                    cygoods["cygoods_barcode"] = "";
                                    cygoods["cygoods_shiduan"] = cyorder_shiduan;
                                    cygoods["cygoods_member"] = member;
                                    // cygoods_shunxu copies the catalogue sequence class. The
                                    // sequencing step gives positive values increasing positions
                                    // and -1 a fixed position 1, and leaves 0 unsequenced.
                                    // cygoods_shunxutrue starts at 0 until that step sets it.
                                    cygoods["cygoods_shunxu"] = goods_shunxu;
                                    cygoods["cygoods_areacatetime"] = cyorder_areacatetime;
                                    cygoods["cygoods_time"] = goods_time;
                                    cygoods["cygoods_shunxutrue"] = 0;
                                    cygoods["cygoods_goodsbianhao"] = cygoods_goodsbianhao;
                                    cygoods["cygoods_goodsflg"] = kdsnum == 1 ? 1 : 0;
                                    cygoods["cygoods_price"] = goods_price;
                                    cygoods["cygoods_pingjia"] = 0;
                                    cygoods["cygoods_pingjiamemo"] = "";
                                    // Each row gets its own bianhao, built from a fresh
                                    // Utils.CreateID plus the store id passed through
                                    // Utils.fillZero with length 6. The step row stores the same
                                    // value in cygongxu_cygoodsbianhao.
                                    string cygoods_bianhao = Utils.CreateID + Utils.fillZero(storeInfo["store_id"].ToString(), 6);
                                    cygoods["cygoods_bianhao"] = cygoods_bianhao;
                                    cygoods["cygoods_isupload"] = 0;
                                    // Cuts the text fields to their stored widths: 5 characters
                                    // for the two unit names and the size name, 50 for method and
                                    // memo.
                                    if (cygoods["cygoods_unitname"].ToString().Length > 5)
                                    {
                                        cygoods["cygoods_unitname"] = cygoods["cygoods_unitname"].ToString().Substring(0, 5);
                                    }
                                    if (cygoods["cygoods_unitname2"].ToString().Length > 5)
                                    {
                                        cygoods["cygoods_unitname2"] = cygoods["cygoods_unitname2"].ToString().Substring(0, 5);
                                    }
                                    if (cygoods["cygoods_sizename"].ToString().Length > 5)
                                    {
                                        cygoods["cygoods_sizename"] = cygoods["cygoods_sizename"].ToString().Substring(0, 5);
                                    }
                                    if (cygoods["cygoods_method"].ToString().Length > 50)
                                    {
                                        cygoods["cygoods_method"] = cygoods["cygoods_method"].ToString().Substring(0, 50);
                                    }
                                    if (cygoods["cygoods_memo"].ToString().Length > 50)
                                    {
                                        cygoods["cygoods_memo"] = cygoods["cygoods_memo"].ToString().Substring(0, 50);
                                    }
                                    // The station comes from the routing result. The step id is
                                    // kdsperson_gongxu only when the code is not 999 and the step
                                    // data is non-empty, otherwise 0.
                                    cygoods["cygoods_kds"] = kdsInfo.attr;
                                    cygoods["cygoods_gongxu"] = kdsInfo.code != 999 && ((Dictionary<string, object>)kdsInfo.data).Count > 0 ? ((Dictionary<string, object>)kdsInfo.data)["kdsperson_gongxu"] : 0;
                                    // When Insert returns null, the row is not tracked, gets no
                                    // step and produces no TV login, although it was already
                                    // counted in num2.
                                    cygoods_id = tshelper.Insert(cygoods, "db_cygoods", "cygoods_id");
                                    if (cygoods_id != null)
                                    {
                                        cygoods["cygoods_id"] = cygoods_id;
                                        // Adds the new row to the in-memory list with the
                                        // goods_timestr and goods_pointstr keys. These keys mark
                                        // rows made in this call, and only such rows get step
                                        // timing in the sequencing step.
                                        cygoodsListAll.Add(new Dictionary<string, object>() { { "cygoods_id", cygoods_id }, { "cygoods_type", cygoods_type }, { "cygoods_goodsname", cygoods["cygoods_goodsname"] },
                                            { "cygoods_shunxu", cygoods["cygoods_shunxu"] }, { "cygoods_serveway", cygoods["cygoods_serveway"] }, { "cygoods_servewaydate", cygoods["cygoods_servewaydate"] },
                                            { "cygoods_adddate", cygoods["cygoods_adddate"] }, { "goods_timestr", goods_timestr }, { "goods_pointstr", goods_pointstr },
                                            { "cygoods_numbetrue", cygoods["cygoods_numbetrue"] }, { "cygoods_area", cygoods["cygoods_area"] }, { "cygoods_saletype", cygoods["cygoods_saletype"] }, { "cygoods_kds", cygoods["cygoods_kds"] },
                                            { "cygoods_goodsflg", cygoods["cygoods_goodsflg"] }, { "cygoods_goodsbianhao", cygoods["cygoods_goodsbianhao"] }, { "cygoods_areaname", cygoods["cygoods_areaname"] }
                                        });
                                        bool isfinish = false;
                                        isokpersonList = kdsInfo.list;
                                        // Code 999 from routing means no step is created, and the
                                        // row is closed at once with cygoods_statu 1 and the
                                        // database time as finish time. Any other code creates
                                        // exactly one step row.
                                        if (kdsInfo.code != 999)
                                        {
                                            // Narrows the station's staff by the per-person goods
                                            // rules. When nobody qualifies and the step is marked
                                            // kdsperson_isfinish "1", later steps are tried with
                                            // step 0, 1, 2 and so on, for at most 20 attempts.
                                            isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, personGoodslistOne, personGoodslistOne2, personGoodslistOne3, goods_id, goods_cate2, method.ToString());
                                            if (isokpersonList.Count == 0 && ((Dictionary<string, object>)kdsInfo.data)["kdsperson_isfinish"].ToString() == "1")
                                            {
                                                //当前工序无人可做时顺延到下一工序
                                                int step = 0;
                                                int times = 0;
                                                while (true)
                                                {
                                                    times++;
                                                    // The walk stops on code 999, or on a step where
                                                    // someone qualifies or whose isfinish is "0", and
                                                    // that step's data replaces kdsInfo.data. For
                                                    // example, when step 0 has no qualified staff and
                                                    // isfinish "1" while step 1 has staff, step 1 is
                                                    // used.
                                                    ReturnModel nextInfo = KdsFBLL.PersonFindByKds2(kdsInfo.attr, saleloginList, salepersonList, kdspersonlistOne, 0, step, item["saletype"].ToString());
                                                    isokpersonList = nextInfo.list;
                                                    if (nextInfo.code == 999)
                                                    {
                                                        break;
                                                    }
                                                    isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, personGoodslistOne, personGoodslistOne2, personGoodslistOne3, goods_id, goods_cate2, method.ToString());
                                                    if (isokpersonList.Count > 0 || ((Dictionary<string, object>)nextInfo.data)["kdsperson_isfinish"].ToString() == "0")
                                                    {
                                                        kdsInfo.data = nextInfo.data;
                                                        break;
                                                    }
                                                    if (times >= 20)
                                                    {
                                                        break;
                                                    }
                                                    step++;
                                                }
                                            }
                                            // The dish goes to the candidate with the fewest
                                            // entries in cygongxuList, and on a tie the earliest
                                            // candidate in the list wins. For example, counts 3,
                                            // 1, 1 pick the second candidate.
                                            if (isokpersonList.Count > 0)
                                            {
                                                //分配给任务最少的人员
                                                int personindex = 0;
                                                int mincount = -1;
                                                for (int i = 0; i < isokpersonList.Count; i++)
                                                {
                                                    int personcount = cygongxuList.FindAll(delegate (Dictionary<string, object> a)
                                                    {
                                                        return a["cygongxu_person"].ToString() == isokpersonList[i]["person_id"].ToString();
                                                    }).Count;
                                                    if (personcount < mincount || mincount == -1)
                                                    {
                                                        mincount = personcount;
                                                        personindex = i;
                                                    }
                                                }
                                                person_id = isokpersonList[personindex]["person_id"];
                                                cygongxu_login = isokpersonList[personindex]["person_login"];
                                                gongxu_id = ((Dictionary<string, object>)kdsInfo.data)["kdsperson_gongxu"];
                                            }
                                            else if (((Dictionary<string, object>)kdsInfo.data).Count > 0)
                                            {
                                                // With nobody to assign, the step still records the
                                                // gongxu when step data exists, but person and login
                                                // stay "0".
                                                gongxu_id = ((Dictionary<string, object>)kdsInfo.data)["kdsperson_gongxu"];
                                            }
                                            Dictionary<string, object> cygongxu = new Dictionary<string, object>();
                                            cygongxu["cygongxu_company"] = company;
                                            cygongxu["cygongxu_store"] = store;
                                            cygongxu["cygongxu_cyorder"] = cyorder_id;
                                            cygongxu["cygongxu_cygoods"] = cygoods_id;
                                            cygongxu["cygongxu_cygoodsbianhao"] = cygoods_bianhao;
                                            cygongxu["cygongxu_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                            cygongxu["cygongxu_numbe"] = item["numbe"];
                                            cygongxu["cygongxu_numbetrue"] = cygoods_type == 1 ? item["numbe"] : 0;
                                            cygongxu["cygongxu_unitnumbe"] = 0;
                                            // The stored step position is the "index" from
                                            // whichever step data was kept, so a walked-forward
                                            // assignment records the later position.
                                            cygongxu["cygongxu_step"] = ((Dictionary<string, object>)kdsInfo.data)["index"];
                                            cygongxu["cygongxu_person"] = person_id;
                                            cygongxu["cygongxu_login"] = cygongxu_login;
                                            cygongxu["cygongxu_gongxu"] = gongxu_id;
                                            // Assigned steps start open (0). Unassigned steps get
                                            // status 2, which keeps them out of the status-0
                                            // queries used for notices and workload.
                                            cygongxu["cygongxu_statu"] = person_id.ToString() == "0" ? 2 : 0;
                                            // A stub with only the person id is appended so that
                                            // the next dish in this call counts this assignment
                                            // when balancing load.
                                            cygongxuList.Add(new Dictionary<string, object>() { { "cygongxu_person", person_id } });
                                            cygongxuListAdd.Add(cygongxu);
                                            // Copies the assignment onto the dish dictionary. The
                                            // print stage then reads person, login and step from
                                            // one object.
                                            cygoods["cygongxu_numbetrue"] = cygongxu["cygongxu_numbetrue"];
                                            cygoods["cygongxu_unitnumbe"] = cygongxu["cygongxu_unitnumbe"];
                                            cygoods["cygongxu_person"] = cygongxu["cygongxu_person"];
                                            cygoods["cygongxu_login"] = cygongxu["cygongxu_login"];
                                            cygoods["cygongxu_gongxu"] = cygongxu["cygongxu_gongxu"];
                                            cygoods["cygongxu_gongxu2"] = 0;
                                            cygongxuListAddPrint.Add(cygoods);
                                        }
                                        else
                                        {
                                            isfinish = true;
                                        }
                                        if (isfinish)
                                        {
                                            tshelper.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_id=@cygoods_id",
                                                DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id));
                                        }
                                        // Login "0" means unassigned and is never added to
                                        // loginlist.
                                        if (cygongxu_login.ToString() != "0" && loginlist.FindIndex(delegate (string a)
                                        {
                                            return a == cygongxu_login.ToString(); //判断bool值
                                        }) == -1)
                                        {
                                            loginlist.Add(cygongxu_login.ToString());
                                        }
                                        // For newly inserted dishes, TV logins only join
                                        // tvloginlist. No textlist notice is added for them.
                                        foreach (Dictionary<string, object> loginInfo in tvloginList)
                                        {
                                            if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoods["cygoods_saletype"].ToString() + ","))
                                            {
                                                if (loginInfo["login_areas"].ToString() == "" || cygoods["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoods["cygoods_area"] + ","))
                                                {
                                                    if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoods["cygoods_kds"].ToString() + ","))
                                                    {
                                                        //加载登录账号
                                                        if (tvloginlist.FindIndex(delegate (string a)
                                                        {
                                                            return a == loginInfo["login_id"].ToString(); //判断bool值
                                                        }) == -1)
                                                        {
                                                            tvloginlist.Add(loginInfo["login_id"].ToString());
                                                        }
                                                    }
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else if (cygoods_type == 2)
                            {
                                //退菜
                                int backindex = cygoodsListAll.FindIndex(delegate (Dictionary<string, object> a)
                                {
                                    // A return (退菜) matches the first primary type-1 row of the
                                    // same name with quantity left, not the returned rows of type
                                    // 2.
                                    return a["cygoods_goodsname"].ToString() == item["goodsname"].ToString() && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1; //判断bool值
                                });
                                // Returns apply only when againprint is "0". A matching item with
                                // any other value changes nothing.
                                if (backindex > -1 && againprint == "0")
                                {
                                    // All type-1 station rows of the dish with quantity left get
                                    // the same reduction.
                                    string cygoods_goodsbianhao = cygoodsListAll[backindex]["cygoods_goodsbianhao"].ToString();
                                    List<Dictionary<string, object>> cygoodsList = cygoodsListAll.FindAll(delegate (Dictionary<string, object> a)
                                    {
                                        return a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToDecimal(a["cygoods_numbetrue"]) > 0 && Convert.ToInt16(a["cygoods_type"]) == 1; //判断bool值
                                    });
                                    for (int k = 0; k < cygoodsList.Count; k++)
                                    {
                                        string cygoods_id = cygoodsList[k]["cygoods_id"].ToString();
                                        // The in-memory quantity is lowered too, because these
                                        // dictionaries are the same objects held in
                                        // cygoodsListAll. For example, with 2 ordered, a first
                                        // return of 1 leaves 1, and a second return of 1 leaves 0,
                                        // after which the dish no longer matches.
                                        cygoodsList[k]["cygoods_numbetrue"] = Convert.ToDecimal(cygoodsList[k]["cygoods_numbetrue"]) - Convert.ToDecimal(item["numbe"]);

                                        tshelper.ExecuteNonQuery("update db_cygoods set cygoods_numbetrue=cygoods_numbetrue-@cygoods_numbeback where cygoods_id=@cygoods_id",
                                              DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id),
                                              DBHelper.CreateParameter("cygoods_numbeback", DbType.Decimal, item["numbe"]));

                                        // Lowers the quantity of every step of the row, and the
                                        // OUTPUT returns each updated step with its status and
                                        // login.
                                        DataTable cygongxuList2 = tshelper.ExecuteReader("update db_cygongxu set cygongxu_numbetrue=cygongxu_numbetrue-@cygongxu_numbeback output inserted.cygongxu_id,inserted.cygongxu_person,inserted.cygongxu_login,inserted.cygongxu_gongxu,inserted.cygongxu_step,inserted.cygongxu_statu where cygongxu_cygoods=@cygongxu_cygoods",
                                            DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoods_id),
                                               DBHelper.CreateParameter("cygongxu_numbeback", DbType.Decimal, item["numbe"]));

                                        foreach (DataRow dr in cygongxuList2.Rows)
                                        {
                                            // Only the first open step records the returned
                                            // quantity in cygongxu_numbebackongx and gets a
                                            // notice. The break stops after it.
                                            if (dr["cygongxu_statu"].ToString() == "0")
                                            {
                                                tshelper.ExecuteReader("update db_cygongxu set cygongxu_numbebackongx=@cygongxu_numbebackongx where cygongxu_id=@cygongxu_id",
                                                    DBHelper.CreateParameter("cygongxu_id", DbType.Int32, dr["cygongxu_id"]),
                                                    DBHelper.CreateParameter("cygongxu_numbebackongx", DbType.Decimal, item["numbe"]));
                                                string cygongxu_login = dr["cygongxu_login"].ToString();
                                                if (cygongxu_login != "0" && loginlist.FindIndex(delegate (string a)
                                                {
                                                    return a == cygongxu_login.ToString(); //判断bool值
                                                }) == -1)
                                                {
                                                    loginlist.Add(cygongxu_login.ToString());
                                                }
                                                int cygoodsvideo = 1;
                                                int loginindex2 = loginList.FindIndex(delegate (Dictionary<string, object> a)
                                                {
                                                    return a["login_id"].ToString() == cygongxu_login;
                                                });
                                                if (loginindex2 > -1)
                                                {
                                                    string[] kdssetlist = loginList[loginindex2]["login_kdsset"].ToString().Split(new char[] { '@' });
                                                    if (kdssetlist.Length > 8)
                                                    {
                                                        cygoodsvideo = Convert.ToInt16(kdssetlist[8]);
                                                    }
                                                }
                                                textlist.Add(new Dictionary<string, object>() { { "areanameold", cygoodsList[k]["cygoods_areaname"] }, { "areaname", cygoodsList[k]["cygoods_areaname"] }, { "goodsname", cygoodsList[k]["cygoods_goodsname"] },
                                               { "login", cygongxu_login },{"goodsvideo",cygoodsvideo}
                                                    });
                                                break;
                                            }
                                        }

                                    }

                                    // TV notices for a return use the primary row's sale type,
                                    // area and station.
                                    foreach (Dictionary<string, object> loginInfo in tvloginList)
                                    {
                                        if (loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsListAll[backindex]["cygoods_saletype"].ToString() + ","))
                                        {
                                            if (loginInfo["login_areas"].ToString() == "" || cygoodsListAll[backindex]["cygoods_area"].ToString() == "0" || loginInfo["login_areas"].ToString().Contains("," + cygoodsListAll[backindex]["cygoods_area"] + ","))
                                            {
                                                if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsListAll[backindex]["cygoods_kds"].ToString() + ","))
                                                {
                                                    //加载登录账号
                                                    if (tvloginlist.FindIndex(delegate (string a)
                                                    {
                                                        return a == loginInfo["login_id"].ToString(); //判断bool值
                                                    }) == -1)
                                                    {
                                                        tvloginlist.Add(loginInfo["login_id"].ToString());
                                                    }

                                                    int cygoodsvideo = 1;

                                                    string[] kdssetlist = loginInfo["login_kdsset"].ToString().Split(new char[] { '@' });
                                                    if (kdssetlist.Length > 8)
                                                    {
                                                        cygoodsvideo = Convert.ToInt16(kdssetlist[8]);
                                                    }
                                                    textlist.Add(new Dictionary<string, object>() { { "areanameold", cygoodsListAll[backindex]["cygoods_areaname"] }, { "areaname", cygoodsListAll[backindex]["cygoods_areaname"] }, { "goodsname", cygoodsListAll[backindex]["cygoods_goodsname"] },
                                                    { "login", loginInfo["login_id"].ToString() },{"goodsvideo",cygoodsvideo}
                                                    });
                                                }
                                            }
                                        }

                                    }
                                    // One "-1" notice per return, with goodsvideo 1.
                                    textlist.Add(new Dictionary<string, object>() { { "areanameold", cygoodsListAll[backindex]["cygoods_areaname"] }, { "areaname", cygoodsListAll[backindex]["cygoods_areaname"] }, { "goodsname", cygoodsListAll[backindex]["cygoods_goodsname"] },
                                                    { "login", "-1" },{"goodsvideo",1}
                                                });
                                }
                            }
                        }
                    }
                }
                #endregion

                #region 下单、等叫、转菜单 数据流程
                // Recomputes dish sequencing only for 点单 and 等叫单 requests that carry items. It
                // runs over all rows in cygoodsListAll, both loaded and newly inserted.
                if (list.Count > 0 && (ordertype == "点单" || ordertype == "等叫单"))
                {
                    // Rows sort by serve date, with DBNull treated as now, then by sequence class,
                    // then by id. Held rows without a serve date therefore fall after dishes
                    // already served.
                    cygoodsListAll = cygoodsListAll.OrderBy(a => (a["cygoods_servewaydate"] == DBNull.Value ? DateTime.Now : Convert.ToDateTime(a["cygoods_servewaydate"]))).ThenBy(a => Convert.ToInt16(a["cygoods_shunxu"])).ThenBy(a => Convert.ToInt32(a["cygoods_id"])).ToList();

                    int cygoodsshunxu = 0;
                    int cygoodsshunxu2 = 0;
                    int cygoodsnum = 0;
                    int cygoodstime = 0;
                    string addsql = "";
                    List<IDbDataParameter> cyorderupParameter = new List<IDbDataParameter>();
                    foreach (Dictionary<string, object> item in cygoodsListAll)
                    {
                        cygoodsnum++;

                        int cygoods_shunxutrue = 0;
                        // Each row with a positive sequence class gets the next position 1, 2, 3
                        // and so on. cygoodstime ends as the last position times the area spacing.
                        // For example, three such dishes with spacing 5 give positions 1, 2, 3 and
                        // 15 minutes.
                        if (Convert.ToInt16(item["cygoods_shunxu"]) > 0)
                        {
                            cygoodsshunxu++;
                            cygoods_shunxutrue = cygoodsshunxu;
                            cygoodstime = cygoods_shunxutrue * cyorder_areacatetime;
                            tshelper.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue where cygoods_id=@cygoods_id",
                                DBHelper.CreateParameter("cygoods_id", DbType.Int32, item["cygoods_id"]),
                                DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, cygoods_shunxutrue));
                        }
                        else if (Convert.ToInt16(item["cygoods_shunxu"]) == -1)
                        {
                            // Class -1 rows always get position 1 and a stored spacing of 10.
                            // Class 0 rows keep position 0 and are not written.
                            cygoodsshunxu2++;
                            cygoods_shunxutrue = 1;
                            tshelper.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue,cygoods_areacatetime=10 where cygoods_id=@cygoods_id",
                                DBHelper.CreateParameter("cygoods_id", DbType.Int32, item["cygoods_id"]),
                                DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, cygoods_shunxutrue));
                        }
                        // Only rows inserted in this call carry goods_timestr, so existing dishes
                        // never get their steps re-timed here.
                        if (item.ContainsKey("goods_timestr"))
                        {
                            int indexadd = cygongxuListAdd.FindIndex(delegate (Dictionary<string, object> a)
                            {
                                return a["cygongxu_cygoods"].ToString() == item["cygoods_id"].ToString(); //判断bool值
                            });
                            if (indexadd > -1)
                            {
                                // Steps whose gongxu has type1 1 receive the dish's full position.
                                // Other steps receive 0 when the dish is unsequenced and 1
                                // otherwise.
                                int gongxutype1 = 0;
                                int gongxuindex22 = gongxuList2.FindIndex(delegate (Dictionary<string, object> info)
                                {
                                    return info["gongxu_id"].ToString() == cygongxuListAdd[indexadd]["cygongxu_gongxu"].ToString();
                                });
                                if (gongxuindex22 > -1)
                                {
                                    gongxutype1 = Convert.ToInt16(gongxuList2[gongxuindex22]["gongxu_type1"]);
                                }
                                // KdsBLL.CreateCygongxuInfo returns the step row with timing
                                // filled from the serveway, the time and point strings and this
                                // position, and it replaces the pending row before the bulk
                                // insert.
                                cygongxuListAdd[indexadd] = KdsBLL.CreateCygongxuInfo(cygongxuListAdd[indexadd], item["cygoods_serveway"].ToString(), item["goods_timestr"].ToString(), item["goods_pointstr"].ToString(), gongxutype1 == 1 ? cygoods_shunxutrue : (cygoods_shunxutrue == 0 ? 0 : 1));
                            }

                        }
                    }

                    // The order time falls back in three stages: the sequenced total, then the
                    // area category's order time, then the store default. For example, with no
                    // sequenced dishes and areacate_cyordertime 0, store_cyordertime is used.
                    if (cygoodstime == 0)
                    {
                        cygoodstime = cyorder_servertime;
                    }
                    if (cygoodstime == 0)
                    {
                        cygoodstime = Convert.ToInt16(storeInfo["store_cyordertime"]);
                    }
                    cyorderupParameter.Add(DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorder_id));
                    cyorderupParameter.Add(DBHelper.CreateParameter("cyorder_time", DbType.Int16, cygoodstime));
                    // The order gets its first serve date from list[0] only while none is stored,
                    // and only when some row with a real id has a sequence class above -1 and is
                    // not held (serveway not "1").
                    if (cyorder_servewaydate == DBNull.Value && (cygoodsListAll.FindIndex(delegate (Dictionary<string, object> a)
                    {
                        return Convert.ToInt32(a["cygoods_id"]) > 0 && Convert.ToInt16(a["cygoods_shunxu"]) > -1 && a["cygoods_serveway"].ToString() != "1"; //表示算顺序出菜的菜
                    }) > -1))
                    {
                        cyorder_servewaydate = list[0]["datetime"];
                        addsql = addsql + ",cyorder_servewaydate=@cyorder_servewaydate";
                        cyorderupParameter.Add(DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, list[0]["datetime"]));
                    }


                    // A single UPDATE writes the order time and, when chosen, the serve date. The
                    // parameter list grows in step with addsql so the two always match.
                    tshelper.ExecuteNonQuery("update db_cyorder set cyorder_time=@cyorder_time" + addsql + " where cyorder_id=@cyorder_id", cyorderupParameter.ToArray());
                    if (cygongxuListAdd.Count > 0)
                    {
                        // The steps collected while inserting dishes are written here in one
                        // batch. This is the only point where cygongxuListAdd reaches the
                        // database.
                        tshelper.Inserts(cygongxuListAdd, "db_cygongxu");
                    }
                }
                #endregion
                // Commits every change of this stage together. From here on the database changes
                // stand even if building the response fails.
                tshelper.TSCommit();

                double totaltime = (DateTime.Now - datetimeKs).TotalMilliseconds;
                // The count in the timing log is the number of items in list3 when it has any,
                // otherwise the number in list.
                int ordercount = list3 != null && list3.Count > 0 ? list3.Count : list.Count;
                timeks = timeks + DateTime.Now.ToString("mm:ss.fff") + "完成" + totaltime.ToString("F0") + " | " + ordertype + ":" + ordercount.ToString() + " | ordermt:" + storeInfo["store_name"].ToString();
                if (totaltime > 2000)
                {
                    Log.WriteSysLog(timeks);
                }
            }
            catch (Exception ex)
            {
                // Any exception in the second stage logs the timings and the error, rolls back,
                // and returns 42005, so no notices or print jobs are returned.
                Log.WriteSysLog(timeks);
                Log.WriteSysLog("42005\t" + ex.ToString() + "|" + storeInfo["store_name"].ToString() + " | " + ordertype + ":" + list.Count);
                tshelper.TSRollback();

                rt["code"] = "42005";
                rt["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(rt);
            }

            #region 后置返回数据
            // Builds print jobs after commit. A failure here returns 42005 even though the
            // database changes are already committed.
            try
            {
                //KDS标签打印

                foreach (Dictionary<string, object> item in cygongxuListAddPrint)
                {
                    // Each assigned or unassigned new dish is printed only when KdsBLL.PrintSearch
                    // finds targets for it. Otherwise it is left out of gongxulist.
                    List<Dictionary<string, object>> printlist = KdsBLL.PrintSearch(datas_index, company, store, item, 1);
                    if (printlist.Count > 0)
                    {
                        // The label code is the dish id passed through Utils.fillZero with length
                        // 8. The job is typed "1" with no url.
                        item["code"] = Utils.fillZero(item["cygoods_id"].ToString(), 8);
                        item["url"] = "";
                        item["printtype"] = "1";
                        item["printlist"] = printlist;

                        // gongxu_name and person_name are set only when the ids are found, while
                        // the "2" variants are always empty strings.
                        int indexgx = gongxuList2.FindIndex(delegate (Dictionary<string, object> info)
                        {
                            return info["gongxu_id"].ToString() == item["cygongxu_gongxu"].ToString();
                        });
                        if (indexgx > -1)
                        {
                            item["gongxu_name"] = gongxuList2[indexgx]["gongxu_name"];
                        }
                        item["gongxu_name2"] = "";
                        int index22 = personList2.FindIndex(delegate (Dictionary<string, object> info)
                        {
                            return info["person_id"].ToString() == item["cygongxu_person"].ToString();
                        });
                        if (index22 > -1)
                        {
                            item["person_name"] = personList2[index22]["person_name"];
                        }
                        item["person_name2"] = "";
                       
                        // Logs the whole job when either area-name key is missing, and the job is
                        // still added.
                        if (!item.ContainsKey("cygoods_areaname") || !item.ContainsKey("cygoods_areaname2"))
                        {
                            Log.WriteSysLog(JsonConvert.SerializeObject(item));
                        }
                        gongxulist.Add(item);
                    }
                }
                // The three 起菜 order types get one batch job typed "2" from the released rows.
                // list4back is filled only by the 起菜单 branch, so the other two types pass an empty
                // list.
                if (ordertype == "起菜单" || ordertype == "类别起菜单" || ordertype == "整桌起菜")
                {
                    List<Dictionary<string, object>> printlist = KdsBLL.PrintSearch2(datas_index, company, store, list4back);
                    if (printlist.Count > 0)
                    {
                       
                        Dictionary<string, object> info = new Dictionary<string, object>();
                        info["code"] = "";
                        info["url"] = "";
                        info["printtype"] = "2";
                        // The batch job shows the area of the last dish matched during release.
                        info["cygoods_areaname"] = areaName; //打印-区域
                        info["printlist"] = printlist;
                        gongxulist.Add(info);
                    }
                }
                rt["num2"] = num4;
                rt["textlist"] = textlist;
                rt["loginlist"] = loginlist;
                rt["tvloginlist"] = tvloginlist;
                rt["gongxulist"] = gongxulist;
                // The message ends with the number of dish rows built. For example, one new dish
                // routed to two stations gives "同步成功2".
                rt["message"] = "同步成功" + num2.ToString();
                return JsonConvert.SerializeObject(rt);
            }
            catch (Exception ex)
            {
                // Response-building failures are logged with the raw list JSON, and only code and
                // message are returned.
                Log.WriteSysLog("42005\t" + ex.ToString() + "|" + store);
                if (requestDic.ContainsKey("list"))
                {
                    Log.WriteSysLog(requestDic["list"].ToString());
                }
                rt["code"] = "42005";
                rt["message"] = "API网关调用接口失败";
                return JsonConvert.SerializeObject(rt);
            }
            #endregion
        }
    }
}
