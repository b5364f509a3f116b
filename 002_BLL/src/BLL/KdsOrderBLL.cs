/*
 * Takes one JSON push from a point-of-sale gateway for a store and turns it into kitchen-display
 * records: order headers in db_cyorder, dish rows in db_cygoods and per-cook task rows in
 * db_cygongxu, then answers with a JSON string. KdsOrder parses the request and checks the store's
 * flags. It then either settles a checkout in its own transaction and returns, or finds or creates
 * the order header in a second transaction. A third transaction applies table moves, dish starts,
 * rush calls and added, changed or returned dishes, using store configuration lists and KdsFBLL to
 * pick a station and a cook. After that commit, print payloads are built through KdsBLL, and the
 * notification lists are returned along with a code and message; each handled failure returns a
 * serialized error code instead.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using CyriFen;
using Newtonsoft.Json;
using System.Data;
using System.Data.SqlClient;
using BLL;
using System.Threading;

namespace BLL
{
    /// <summary>
    /// Declares no fields; all working state of a request lives in the locals of KdsOrder, and
    /// anything shared between calls lives in the database it reaches through companyIndex.
    /// </summary>
    public class KdsOrderBLL
    {
        /// <summary>
        /// 推送KDS订单
        /// </summary>
        /// <param name="requestStr">请求过来的参数</param>
        /// <returns></returns>
        public static string KdsOrder(string requestStr)
        {
            // Receives the db_cyorder rows whose cyorder_idapi equals the first header's bs_id for
            // this store, newest first. It is filled inside the header transaction and read again
            // by the table-change branch, which looks for the order row to update in this list
            // only.
            List<Dictionary<string, object>> cyorderList;  
            //响应报文数据，返回给系统
            Dictionary<string, object> responseData = new Dictionary<string, object>();
            responseData.Add("code", "0");         //请求成功
            responseData.Add("message", "SUCCESS");    //请求成功
            // Selects both the DBHelper.DBNList entry and the CyriFen.DALHelp database for every
            // query in the request. It stays 0 when datas_index is absent; a value outside the
            // Int16 range makes Convert.ToInt16 throw, which the first catch turns into the 42002
            // reply.
            int companyIndex=0; //数据库索引
            string company = ""; //送达方
            string store = "";   //送达方
            string ordertype = ""; //订单操作类型           
            // Header rows of the order. Order-wide values (open_time, bs_id, area_code, area_name,
            // area_parent, people_qty, sale_type_name, idapi) are read from element 0 only, while
            // further rows are looked up by ss_id to give each dish line its remark, booking flag
            // and ss_type.
            List<Dictionary<string, object>> ssList=null; //订单头
            // Dish lines. The checkout branch uses them to sync price and quantity; every other
            // order type feeds them through the main loop, where server_mode chooses between add
            // and return. Later code reads list.Count without a null check, so requests reaching
            // that point carry this key, at least as an empty array.
            List<Dictionary<string, object>> list = null; //订单菜品
            // Rush lines with sc_id, times, create_time and modify_time, processed only for the 催单
            // and 整桌催菜 order types.
            List<Dictionary<string, object>> list2 = null; //催菜
            // Start lines with sc_id and create_time, processed only for the three start order
            // types; its first element's create_time also becomes the order's serve time when that
            // is still unset.
            List<Dictionary<string, object>> list3 = null; //起菜
            // Table-change lines; only element 0 is used, and its bs_id, area_name and area_parent
            // drive the change. A non-empty list here also stops this order's dishes from being
            // preloaded.
            List<Dictionary<string, object>> list4 = null; //转台
            // Single-dish transfer lines carrying sc_id (id in this order) and sc_id2 (id in the
            // source order), with bs_id2 of element 0 naming the source order; its Count is read
            // unconditionally when the caches are loaded.
            List<Dictionary<string, object>> list5 = null;  //单品换桌

            try
            {
                //获取请求的相关参数
                var requestData = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestStr);
                // Without datas_index the request goes to database index 0; company, store and
                // ordertype default to empty strings, and every list key that is missing leaves
                // its variable null.
                if (requestData.ContainsKey("datas_index"))
                {
                    companyIndex = Convert.ToInt16(requestData["datas_index"]); 
                }
            
                if (requestData.ContainsKey("company")) {
                    company = requestData["company"].ToString();
                }
                if (requestData.ContainsKey("store")) {
                    store = requestData["store"].ToString();
                }           
                if (requestData.ContainsKey("ordertype")) {
                    ordertype = requestData["ordertype"].ToString();
                }
                if (requestData.ContainsKey("ssList"))
                {
                    ssList = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestData["ssList"].ToString());
                }
                if (requestData.ContainsKey("list"))
                {
                    list = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestData["list"].ToString());
                }
                if (requestData.ContainsKey("list2"))
                {
                    list2 = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestData["list2"].ToString());
                }
                if (requestData.ContainsKey("list3"))
                {
                    list3 = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestData["list3"].ToString());
                }
                if (requestData.ContainsKey("list4"))
                {
                    list4 = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestData["list4"].ToString());
                }
                if (requestData.ContainsKey("list5"))
                {
                    list5 = JsonConvert.DeserializeObject<List<Dictionary<string, Object>>>(requestData["list5"].ToString());
                }    


            }
            catch (Exception ex)
            {
                // The store id is appended to the logged exception so failures can be attributed
                // to a store even though the reply carries no detail.
                CyriFen.Log.WriteSysLog(ex.ToString() + "|" + store);
                responseData["code"] = "42002";
                responseData["message"] = "网关接口参数验证失败,不是有效的JSON数据格式";
                requestStr = JsonConvert.SerializeObject(responseData);
                return requestStr;
            }

            //门店
            var storeInfo = CyriFen.DALHelp.SelectKey(companyIndex, "store_id", store, "db_store", "store_id,store_kdsdate,store_cyordertime,store_name,store_mokuai,store_isok,store_enddate,store_setting");

            // Store row fields are read inside this try. The three status checks return an error,
            // but any exception thrown here (an unparsable date, a missing ssList element) is only
            // logged, and the request continues.
            try
            {
                // store_isok equal to 0 rejects the push with 40004 before anything is written.
                if (Convert.ToInt16(storeInfo["store_isok"]) == 0)
                {
                    responseData["code"] = "40004";
                    responseData["message"] = "门店已关闭";
                    requestStr = JsonConvert.SerializeObject(responseData);
                    return requestStr;
                }
                // An end date earlier than the server's current time rejects the push with 40007;
                // DateTime.Now is local time, so the column is compared as local time.
                if (Convert.ToDateTime(storeInfo["store_enddate"]) < DateTime.Now)
                {
                    responseData["code"] = "40007";
                    responseData["message"] = "门店已到期";
                    requestStr = JsonConvert.SerializeObject(responseData);
                    return requestStr;
                }
                // Tests bit 4 of store_mokuai (mask 2^4 = 16), the bit the 42006 message ties to
                // the KDS module. For example 18 (16 + 2) passes and 15 fails. Math.Pow returns a
                // double, so it is cast to long before the bitwise AND.
                if ((Convert.ToInt64(storeInfo["store_mokuai"]) & (long)Math.Pow(2, 4)) != (long)Math.Pow(2, 4))
                {
                    responseData["code"] = "42006";
                    responseData["message"] = "没有开通KDS模块";
                    requestStr = JsonConvert.SerializeObject(responseData);
                    return requestStr;
                }
            
                // Every order type except checkout records this order's open_time as
                // store_kdsdate, after comparing it with the value already stored.
                if (ordertype!="结账单")
                {
                    // When the stored store_kdsdate equals this header's open_time to the second,
                    // the thread sleeps two seconds before continuing. Both sides are formatted as
                    // yyyy-MM-dd HH:mm:ss, so milliseconds do not count, and a DBNull
                    // store_kdsdate skips the wait.
                    if (storeInfo["store_kdsdate"] != DBNull.Value && Convert.ToDateTime(storeInfo["store_kdsdate"]).ToString("yyyy-MM-dd HH:mm:ss") == Convert.ToDateTime(ssList[0]["open_time"]).ToString("yyyy-MM-dd HH:mm:ss"))
                    {
                        Thread.Sleep(2000);
                    }
                    // Runs straight on DBHelper.DBNList rather than through a TSHelper, so the new
                    // store_kdsdate stays even if a later transaction in this request rolls back.
                    DBHelper.DBNList[companyIndex].ExecuteNonQuery("update db_store set store_kdsdate=@store_kdsdate where store_id=@store_id", DBHelper.CreateParameter("store_id", DbType.Int32, store), DBHelper.CreateParameter("store_kdsdate", DbType.DateTime, ssList[0]["open_time"]));
                }
            }
            catch(Exception ex1)
            {
                // A failure in the flag checks or the store_kdsdate update is only logged with the
                // store id; the reply is still built by the code below.
                CyriFen.Log.WriteSysLog(ex1.ToString() + "|" + store);
            }
            //KDS采集数据相关
            var kdslogin = SqlDao.KdsDao.SelecttvloginList(companyIndex, store, true);  //点餐设备登录列表信息
            // loginlist gathers cygongxu_login values of cooks whose tasks were touched, and
            // tvloginlist gathers login_id values of display devices from kdslogin whose filters
            // match. Each Add is preceded by a FindIndex check, so neither list holds duplicates;
            // both go out in the reply.
            List<String> loginlist = new List<String>(); //订单修改相关通知的设备
            List<String> tvloginlist = new List<String>();  //订单修改相关通知的设备   

            // Ts is opened for every request but only the checkout branch commits or rolls it
            // back.
            TSHelper Ts = new TSHelper(companyIndex); //结账单更新事务
            // Checkout closes out the order and syncs final prices, then returns at once; none of
            // the add, start, rush or transfer logic below runs for it.
            if (ordertype == "结账单")
            {
                try
                {
                    // Checkout finds the order by ssList[0]["idapi"], not by bs_id as the other
                    // paths do. Rows are sorted newest first and only [0] is used. When nothing
                    // matches, no row is updated, yet the branch still commits and returns
                    // success.
                    var cyorderList1 = CyriFen.DALHelp.Selects(companyIndex, "select cyorder_id,cyorder_area,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='tcsl' and cyorder_store=@cyorder_store order by cyorder_id desc", DBHelper.CreateParameter("cyorder_idapi", DbType.String, ssList[0]["idapi"]), DBHelper.CreateParameter("cyorder_store", DbType.Int32, store)); ;
                    if (cyorderList1.Count > 0)
                    {
                        // Bit 6 of store_setting (mask 2^6 = 64) turns on the close-out. For
                        // example a setting of 65 (64 + 1) closes the order, while 63 does not and
                        // only prices are synced.
                        if ((Convert.ToInt64(storeInfo["store_setting"]) & (long)Math.Pow(2, 6)) == (long)Math.Pow(2, 6))  //不起菜到厨房
                        {
                            var cyorderInfo = cyorderList1[0];
                            // The OUTPUT clause returns the login of each task that moved from
                            // status 0 to 1, so the cooks who had work in progress can be told.
                            // Tasks, then dish rows, then the order header are closed, all stamped
                            // with the database's getdate().
                            var cyorderLogin = Ts.Selects("update db_cygongxu set cygongxu_statu=1,cygongxu_fdatetrue=getdate() output inserted.cygongxu_login where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorderInfo["cyorder_id"]));
                            Ts.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_cyorder=@cygoods_cyorder and cygoods_statu=0", DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderInfo["cyorder_id"]));
                            Ts.ExecuteNonQuery("update db_cyorder set cyorder_statu=1,cyorder_fdatetrue=getdate() where cyorder_id=@cyorder_id", DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorderInfo["cyorder_id"]));
                            foreach (var info in cyorderLogin)
                            {
                                var login = info["cygongxu_login"].ToString();
                                if (loginlist.FindIndex(a => a == login) == -1) //在没有这个用户的时候添加
                                {
                                    loginlist.Add(login.ToString());  //提示
                                }
                            }
                            // A device matches when its login_saletype is empty (any sale type) or
                            // contains the order's sale type wrapped in commas, and when the area
                            // test below also passes; matched login_ids go into tvloginlist once.
                            foreach (var loginInfo in kdslogin)
                            {
                                if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cyorderInfo["cyorder_saletype"].ToString() + ",")))
                                {
                                    // Area test: an empty login_areas accepts all areas, and an
                                    // order area of "0" is accepted by every device. Otherwise the
                                    // comma-wrapped id must appear, so ",3,7," matches area 7 but
                                    // not 17, because ",17," contains ",7" but not ",7,".
                                    if ((loginInfo["login_areas"].ToString() == "" || cyorderInfo["cyorder_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + cyorderInfo["cyorder_area"] + ","))
                                    {
                                        if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1) //在没有这个用户的时候添加
                                        {
                                            tvloginlist.Add(loginInfo["login_id"].ToString());  //提示
                                        }
                                    }
                                }
                            }
                            
                        }
                        //更新菜品价格
                        foreach (var info in list)
                        {

                            // Unit price is cygoods_money divided by cygoods_numbetrue, rounded to
                            // two places. For example 25 / 3 gives 8.33. A quantity of zero or
                            // less leaves the price at 0 rather than dividing by zero.
                            decimal price =0;
                            decimal cengye = Convert.ToDecimal(info["cygoods_money"]);
                            decimal cengyenumber = Convert.ToDecimal(info["cygoods_numbetrue"]);
                            if (cengyenumber > 0)
                            {
                                price = Math.Round(cengye / cengyenumber, 2);
                            }
                            var cygoods_idapi = info["sc_id"].ToString();

                            // Rows are matched by cygoods_idapi alone. The <> guards make each
                            // statement touch only rows whose price or quantity actually differs,
                            // so repeating the same checkout changes nothing the second time.
                            Ts.ExecuteNonQuery("update db_cygoods set cygoods_price=@cygoods_price where cygoods_idapi=@cygoods_idapi and cygoods_price<>@cygoods_price", DBHelper.CreateParameter("cygoods_idapi", DbType.String, cygoods_idapi), DBHelper.CreateParameter("cygoods_price", DbType.Decimal, price));
                            Ts.ExecuteNonQuery("update db_cygoods set cygoods_numbetrue=@cygoods_numbetrue where cygoods_idapi=@cygoods_idapi and cygoods_numbetrue<>@cygoods_numbetrue", DBHelper.CreateParameter("cygoods_idapi", DbType.String, cygoods_idapi), DBHelper.CreateParameter("cygoods_numbetrue", DbType.Decimal, cengyenumber));
                        }
                    }
                    // The checkout reply carries an empty textlist plus the two login lists, which
                    // stay empty unless the close-out branch ran.
                    Ts.TSCommit();
                    responseData["textlist"] = new List<Dictionary<string, object>>();
                    responseData["loginlist"] = loginlist;
                    responseData["tvloginlist"] =  tvloginlist;
                    responseData["message"] = "同步成功";                    
                    requestStr = JsonConvert.SerializeObject(responseData);
                    return requestStr;
                }
                catch (Exception ex)
                {
                    // The log line starts with the code 42005 so it can be found together with the
                    // reply code, and the rollback undoes every checkout update made through Ts.
                    CyriFen.Log.WriteSysLog("42005\t"+ex.ToString() + "|" + store);
                    Ts.TSRollback();
                    responseData["code"] = "42005";
                    responseData["message"] = "API网关调用接口失败";
                    requestStr = JsonConvert.SerializeObject(responseData);
                    return requestStr;
                }
            }
            //订单id
            string ts = "0";
            // currentTs covers only the header lookup and insert and is committed before any dish
            // work starts, so a newly created header stays even if the dish transaction later
            // fails.
            TSHelper currentTs = new TSHelper(companyIndex);
            // shiduan, cyorder_member, cyorder_area and the timing values are set either from the
            // new header being built or from the existing order, and are then stamped onto every
            // dish row this request inserts.
            string shiduan = "";
            string cyorder_member = "0";
            string cyorder_area = "0";

            // cc_time is the area category's areacate_time; the sequencing pass multiplies it by a
            // dish's position to get the order's cyorder_time. cc_time2 is the fallback used when
            // that product is 0.
            int cc_time = 0;  //离开时间
            int cc_time2 = 0;
            // Stays DBNull until the order has a serve time; the start and sequencing steps write
            // one only while this is still DBNull, so the first recorded serve time is never
            // overwritten.
            object cyorder_servewaydate = DBNull.Value;
            string cyorder_renshu = "";
            string cyorder_saletype = "";
            // open_time of the first header row is the default add date; an existing order's own
            // cyorder_adddate replaces it below.
            DateTime cyorder_adddate = Convert.ToDateTime(ssList[0]["open_time"]);
            cyorder_saletype = ssList[0]["sale_type_name"].ToString();
            // The gateway's sale type names are mapped to the names stored here: 外卖 becomes 外送 and
            // 外带 becomes 打包; any other name is kept unchanged.
            if (cyorder_saletype == "外卖")
            {
                cyorder_saletype = "外送";
            }
            else if (cyorder_saletype == "外带")
            {
                cyorder_saletype = "打包";
            }
            try
            {
                // The lookup runs inside currentTs, newest first, so [0] is the most recent header
                // for this bs_id in this store.
                cyorderList = currentTs.Selects("select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='tcsl' and cyorder_store=@cyorder_store order by cyorder_id desc", DBHelper.CreateParameter("cyorder_idapi",DbType.String,ssList[0]["bs_id"]),DBHelper.CreateParameter("cyorder_store",DbType.Int32,store));
                // No header yet: a new open order (status 0) is built from the first header row,
                // with cyorder_time and cyorder_person at 0.
                if (cyorderList.Count == 0)
                {
                    // The people count is kept as text; the transfer branch later passes it as an
                    // Int16 parameter.
                    cyorder_renshu = ssList[0]["people_qty"].ToString();
                    Dictionary<string,object> cyorder = new Dictionary<string, object>();
                    cyorder["cyorder_company"] = company;
                    cyorder["cyorder_store"] = store;
                    cyorder["cyorder_api"] = "tcsl";
                    cyorder["cyorder_idapi"] = ssList[0]["bs_id"];
                    cyorder["cyorder_adddate"] = cyorder_adddate;
                    cyorder["cyorder_statu"] = 0;  //开台状态
                    cyorder["cyorder_areaparent"] = ssList[0]["area_parent"];
                    cyorder["cyorder_areaname"] = ssList[0]["area_name"];
                    cyorder["cyorder_areaname2"] = ssList[0]["area_name"];
                    cyorder["cyorder_renshu"] = ssList[0]["people_qty"];
                    cyorder["cyorder_saletype"] = cyorder_saletype;
                    cyorder["cyorder_time"] = 0;
                    cyorder["cyorder_person"] = 0;
                    cyorder["cyorder_isupload"]=0; //临时
                    
                    //确定班段
                    if (ssList[0].ContainsKey("shiduan") && ssList[0]["shiduan"] != null)
                    {                        
                        // A supplied shift name is reduced to two values: anything containing 中 or
                        // 午 becomes 午餐, every other text becomes 晚餐.
                        shiduan = ssList[0]["shiduan"].ToString();
                        if (shiduan.Contains("中") || shiduan.Contains("午"))
                        {
                            shiduan = "午餐";
                        }
                        else {
                            shiduan = "晚餐";
                        }
                    }
                    else {
                        // Without a shift field the open time decides, with 16:30 as the cut. For
                        // example 16:29 gives 午餐, while 16:30 and 17:05 give 晚餐.
                        var _openTime = Convert.ToDateTime(ssList[0]["open_time"]);
                        if (_openTime.Hour > 16 || (_openTime.Hour == 16 && _openTime.Minute >= 30))
                        {
                            shiduan = "晚餐";
                        }
                        else{
                            shiduan = "午餐";
                        }
                    }
                    cyorder["cyorder_shiduan"] = shiduan;


                    //匹配区域和离开时间
                    var areaList1 = CyriFen.DALHelp.Selects(companyIndex, "select area_id,area_nameapi,areacate_time,areacate_cyordertime from db_area with (nolock) left join db_areacate with (nolock) on areacate_id=area_cate where area_company=@area_company and area_store=@area_store", DBHelper.CreateParameter("area_company",DbType.Int32,company),DBHelper.CreateParameter("area_store",DbType.Int32,store));
                    // The gateway's area_code is compared with area_nameapi. With no match,
                    // cyorder_area stays "0" (so every device's area filter accepts the order) and
                    // both times stay 0.
                    var areaIndex1 = areaList1.FindIndex(areaInfo => areaInfo["area_nameapi"].ToString() == ssList[0]["area_code"].ToString());
                    if (areaIndex1 > -1)
                    {
                        cyorder_area = areaList1[areaIndex1]["area_id"].ToString();
                        // Both times come from the left-joined db_areacate row and are converted
                        // to Int16.
                        cc_time = Convert.ToInt16(areaList1[areaIndex1]["areacate_time"]);
                        cc_time2 = Convert.ToInt16(areaList1[areaIndex1]["areacate_cyordertime"]);
                    }
                    cyorder["cyorder_areacatetime"] = cc_time;
                    cyorder["cyorder_member"] = cyorder_member;
                    cyorder["cyorder_area"] = cyorder_area;

                    

                    // Insert returns the new cyorder_id as a string; the code below treats null as
                    // "no row was created".
                    ts = currentTs.Insert(cyorder, "db_cyorder", "cyorder_id");
                    // Without an id, the header is read again through DALHelp, outside currentTs
                    // and without ordering. If a row for this bs_id now exists, its values are
                    // used exactly as if it had been found first; otherwise the transaction is
                    // rolled back and 42005 is returned.
                    if (ts == null)
                    {
                        cyorderList = CyriFen.DALHelp.Selects(companyIndex, "select cyorder_id,cyorder_idapi,cyorder_servewaydate,cyorder_time,cyorder_shiduan,cyorder_member,cyorder_area,cyorder_areacatetime,cyorder_adddate,cyorder_renshu,cyorder_saletype from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_api='tcsl' and cyorder_store=@cyorder_store", DBHelper.CreateParameter("cyorder_idapi", DbType.String, ssList[0]["bs_id"]), DBHelper.CreateParameter("cyorder_store", DbType.Int32, store));
                        if (cyorderList.Count > 0)
                        {
                            ts = cyorderList[0]["cyorder_id"].ToString();
                            shiduan= cyorderList[0]["cyorder_shiduan"].ToString(); //  班段
                            cyorder_member= cyorderList[0]["cyorder_member"].ToString(); // 会员id
                            cyorder_area = cyorderList[0]["cyorder_area"].ToString();   // 台位id
                            cc_time = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);  //  上菜时间
                            cc_time2 = Convert.ToInt16(cyorderList[0]["cyorder_time"]);  //  开台时间
                            cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                            cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];   //  最大上菜时间
                            cyorder_renshu = cyorderList[0]["cyorder_renshu"].ToString();   //  就餐人数
                            cyorder_saletype= cyorderList[0]["cyorder_saletype"].ToString(); //就餐类型
                        }
                        else { 
                            // The log line carries the store and the gateway order id, since this
                            // path has no exception to record.
                            CyriFen.Log.WriteSysLog("42005\t订单添加错误|"+store+"|"+ssList[0]["bs_id"].ToString());
                            currentTs.TSRollback();
							responseData["code"] = "42005";
                            responseData["message"] = "订单添加错误";
                            requestStr = JsonConvert.SerializeObject(responseData);
                            return requestStr;
                        }
                    }
                }
                else {
                    // For an existing order, every following dish inherits the header's stored
                    // shift, member, area, timing, people count and sale type. The request's
                    // header values are used only when a row is created.
                    ts = cyorderList[0]["cyorder_id"].ToString();
                    shiduan = cyorderList[0]["cyorder_shiduan"].ToString(); //  班段
                    cyorder_member = cyorderList[0]["cyorder_member"].ToString(); // 会员id
                    cyorder_area = cyorderList[0]["cyorder_area"].ToString();   // 台位id
                    cc_time = Convert.ToInt16(cyorderList[0]["cyorder_areacatetime"]);  //  上菜时间
                    cc_time2 = Convert.ToInt16(cyorderList[0]["cyorder_time"]);  //  开台时间
                    cyorder_adddate = Convert.ToDateTime(cyorderList[0]["cyorder_adddate"]);
                    cyorder_servewaydate = cyorderList[0]["cyorder_servewaydate"];   //  最大上菜时间
                    cyorder_renshu = cyorderList[0]["cyorder_renshu"].ToString();   //  就餐人数
                    cyorder_saletype = cyorderList[0]["cyorder_saletype"].ToString(); //就餐类型
                }
                // Committing here ends the header phase; the dish work below uses a separate
                // transaction.
                currentTs.TSCommit();
            }
            catch (Exception ex)
            {
                // Any failure in the header phase, such as a missing header field or a failed
                // conversion, rolls back currentTs and returns 42005.
                CyriFen.Log.WriteSysLog("42005\t"+ex.ToString()+"|"+store);
                currentTs.TSRollback();
                responseData["code"] = "42005";
                responseData["message"] = "API网关调用接口失败";
                requestStr = JsonConvert.SerializeObject(responseData);
                return requestStr;
            }

            

            /**
             * 获取kds和第二个版本的数值
             */
            var time1 = DateTime.Now;
            // logTime accumulates mm:ss.fff marks per stage; it is written to the log only when
            // the request takes more than 2000 ms or when the main transaction fails.
            var logTime = time1.ToString("mm:ss.fff") + "开始" + " | ";
            // These store configuration lists (stations, their goods rules, station staff, logins,
            // people and their goods rules, goods, categories and processes) are loaded before the
            // main transaction and serve as in-memory lookups for every dish line; the process
            // list is selected by company, the rest by store.
            var kdsList = SqlDao.KdsDao.SelectkdsList(companyIndex, store, true);
            var kdsgoods1List = SqlDao.KdsDao.Selectkdsgoods1List(companyIndex, store, true);
            var kdsgoods2List = SqlDao.KdsDao.Selectkdsgoods2List(companyIndex, store, true);
            var kdsgoods3List = SqlDao.KdsDao.Selectkdsgoods3List(companyIndex, store, true);
            var kdspersonList = SqlDao.KdsDao.SelectkdspersonList(companyIndex, store, true);
            var loginList = SqlDao.KdsDao.SelectloginList(companyIndex, store, true);

            var personList2 = SqlDao.KdsDao.SelectpersonList(companyIndex, store, true);
            // The raw people rows go through KdsBLL.CreatePersonList before they are used for
            // sale-type filtering, cook selection and print names.
            var personList = KdsBLL.CreatePersonList(personList2);
            var persongoods1List = SqlDao.KdsDao.Selectpersongoods1List(companyIndex, store, true);
            var persongoods2List = SqlDao.KdsDao.Selectpersongoods2List(companyIndex, store, true);
            var persongoods3List = SqlDao.KdsDao.Selectpersongoods3List(companyIndex, store, true);

            var goodsList = SqlDao.KdsDao.SelectgoodsList(companyIndex, store, true);
            var goodscateList = SqlDao.KdsDao.SelectgoodscateList(companyIndex, store, true);
            var gongxuList = SqlDao.KdsDao.SelectgongxuList(companyIndex, company, true);
            List<Dictionary<string, object>> cygoodsList = new List<Dictionary<string, object>>();  //当前订单的菜
            // Existing dishes of this order are loaded only when the request has neither a table
            // change nor a transfer. Otherwise cygoodsList starts empty, and start, rush, change
            // and return lookups match nothing.
            if (list5.Count == 0 && list4.Count == 0)
            {
                cygoodsList = CyriFen.DALHelp.Selects(companyIndex, "select cygoods_id,cygoods_idapi,cygoods_type,cygoods_goodsname,cygoods_haston_numbe,cygoods_serveway,cygoods_area,cygoods_areaname,cygoods_saletype,cygoods_kds,cygoods_shunxu,cygoods_servewaydate,cygoods_numbetrue,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods with (nolock) where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store",DBHelper.CreateParameter("cygoods_cyorder",DbType.Int32,ts), DBHelper.CreateParameter("cygoods_store",DbType.Int32,store));
            }
            List<Dictionary<string, object>> cygongxuList = new List<Dictionary<string, object>>(); //当前订单正在制作的菜
            // With dish lines present, every open (status 0) task in the store added in the last
            // three hours is loaded, so cook load can be counted across all orders. Without dish
            // lines, only this order's open tasks are loaded, unless a transfer is present, in
            // which case the list stays empty here.
            if (list.Count > 0)
            {
                cygongxuList = CyriFen.DALHelp.Selects(companyIndex, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_adddate>@cygongxu_adddate and cygongxu_store=@cygongxu_store and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_adddate", DbType.DateTime, DateTime.Now.AddHours(-3).ToString("yyyy-MM-dd HH:mm:ss")), DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store));
            }
            else if (list5.Count == 0)
            {
                cygongxuList = CyriFen.DALHelp.Selects(companyIndex, "select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu with (nolock) where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, ts), DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store));
            }
            logTime = logTime + DateTime.Now.ToString("mm:ss.fff") + "工序" + " | ";
            //更新后的数据库新数据
            var num = 0;
            var num2 = 0;
            var message = "";
            // Each textList entry holds areanameold, areaname, goodsname, login and goodsvideo.
            // Events add one entry per notified login plus one entry whose login is "-1".
            List<Dictionary<string, object>> textList = new List<Dictionary<string, object>>();  //订单修改相关推送
            // Print payloads returned as gongxulist: one per newly assigned dish that has printers
            // (printtype 1), plus one combined entry for start orders (printtype 2).
            var callgongxuList = new List<Dictionary<string, object>>(); //返回给pos端的打印
            // New task rows are collected here and written with a single Inserts call, and only
            // for 点单 and 加单 orders after the sequencing pass has filled in their timing.
            List<Dictionary<string, object>> cygongxuListAdd = new List<Dictionary<string, object>>();  //工序直接添加
            // Copies of newly inserted dish rows with their assigned cook and process attached;
            // they are read only after the commit, to build print payloads.
            var cygongxuListAdd2 = new List<Dictionary<string, object>>();  //新分配工序的菜

            //起菜的菜
            List<Dictionary<string, object>> qicaiList = new List<Dictionary<string, object>>();

            // call is the main transaction; every write from the transfer branch through the
            // sequencing pass goes through it and is committed once at the end.
            var call = new TSHelper(companyIndex);
            try
            {
                /**
                 * 单品换桌转台
                 */
                if ((ordertype == "单品转台" && list5.Count > 0))
                {
                    // The source order is found by list5[0]["bs_id2"] within the transaction. When
                    // it exists, cygongxuList is replaced by that order's open tasks so the cooks
                    // of moved dishes can be found.
                    var cyorderList2 = call.Selects("select cyorder_id from db_cyorder where cyorder_idapi=@cyorder_idapi and cyorder_store=@cyorder_store and cyorder_api='tcsl'", DBHelper.CreateParameter("cyorder_idapi", DbType.String, list5[0]["bs_id2"]), DBHelper.CreateParameter("cyorder_store", DbType.Int32, store));
                    if (cyorderList2.Count > 0)
                    {                        
                        cygongxuList = call.Selects("select cygongxu_id,cygongxu_person,cygongxu_login,cygongxu_cygoods,cygongxu_cyorder from db_cygongxu where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_store=@cygongxu_store and cygongxu_statu=0", DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorderList2[0]["cyorder_id"]), DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store));
                        var cygoodsList2 = call.Selects("select cygoods_id,cygoods_idapi,cygoods_type,cygoods_goodsname,cygoods_haston_numbe,cygoods_serveway,cygoods_goodsbianhao,cygoods_goodsflg from db_cygoods where cygoods_cyorder=@cygoods_cyorder and cygoods_store=@cygoods_store", DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderList2[0]["cyorder_id"]), DBHelper.CreateParameter("cygoods_store", DbType.Int32, store));
                        foreach (var info in list5)
                        {
                            var cygoods_idapi = info["sc_id"].ToString(); //更新菜品
                            var cygoods_idapi2 = info["sc_id2"].ToString(); //更新菜品
                            
                            //根据菜品批次号，查询菜品的相关信息
                            var zhaocaiIndex = cygoodsList2.FindIndex(a => a["cygoods_idapi"].ToString() == cygoods_idapi2 && Convert.ToInt16(a["cygoods_type"]) == 1);
                            // The source dish is found by sc_id2 among type-1 rows. Lines whose
                            // sc_id2 matches nothing are skipped silently.
                            if (zhaocaiIndex>-1)
                            {
                                var cygoods_goodsbianhao = cygoodsList2[zhaocaiIndex]["cygoods_goodsbianhao"].ToString();
                                // Only rows of the same split group that also have
                                // cygoods_goodsflg 1 are moved. The add loop sets that flag on the
                                // first row of a group only, so a dish split across stations moves
                                // its primary row.
                                List<Dictionary<string, object>> cygoodsList22 = cygoodsList2.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1 && Convert.ToInt16(a["cygoods_goodsflg"]) == 1);
                                // table keeps the OUTPUT of the last update in the loop; the
                                // device notification below reads its first row. An empty group
                                // leaves it with no rows, and then no device or "-1" entry is
                                // added.
                                var table = new DataTable();
                                for (var i = 0; i < cygoodsList22.Count; i++)
                                {
                                    //更新菜品
                                    table = call.ExecuteReader("update db_cygoods set cygoods_idapi=@cygoods_idapi,cygoods_cyorder=@cygoods_cyorder,cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent,cygoods_renshu=@cygoods_renshu,cygoods_saletype=@cygoods_saletype output inserted.cygoods_areaname2,inserted.cygoods_areaname,inserted.cygoods_area,inserted.cygoods_kds where cygoods_id=@cygoods_id",
                                        DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList22[i]["cygoods_id"]),
                                        DBHelper.CreateParameter("cygoods_idapi", DbType.String, cygoods_idapi),
                                        DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, ts),
                                        DBHelper.CreateParameter("cygoods_areaname", DbType.String, ssList[0]["area_name"]),
                                        DBHelper.CreateParameter("cygoods_areaparent", DbType.String, ssList[0]["area_parent"]),
                                        DBHelper.CreateParameter("cygoods_renshu", DbType.Int16, cyorder_renshu),
                                        DBHelper.CreateParameter("cygoods_saletype", DbType.String, cyorder_saletype)
                                    );
                                    // The cook of the moved row is notified, with goodsvideo taken
                                    // from that cook's own login settings.
                                    var cygongxuIndex = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList22[i]["cygoods_id"].ToString());
                                    if (cygongxuIndex > -1)
                                    {
                                        var login = cygongxuList[cygongxuIndex]["cygongxu_login"].ToString();
                                        if (loginlist.FindIndex(a => a == login) == -1) //加入环节推送第一个规则
                                        {
                                            loginlist.Add(login.ToString());  //提示
                                        }
                                        if (table.Rows.Count > 0)
                                        {
                                            var goodsvideo = 1;
                                            var loginIndex = loginList.FindIndex(a => a["login_id"].ToString() == login);
                                            if (loginIndex > -1)
                                            {
                                                // login_kdsset is split on '@' and its ninth field
                                                // (index 8) becomes goodsvideo; fewer than nine
                                                // fields keep the default 1. For example
                                                // "a@b@c@d@e@f@g@h@2" gives 2.
                                                var loginkdsset = loginList[loginIndex]["login_kdsset"].ToString().Split('@');
                                                if (loginkdsset.Length > 8)
                                                {
                                                    goodsvideo = Convert.ToInt16(loginkdsset[8]);
                                                }
                                            }
                                            textList.Add(new Dictionary<string, object>
                                            {
                                                { "areanameold", table.Rows[0]["cygoods_areaname2"] },
                                                { "areaname", table.Rows[0]["cygoods_areaname"] },
                                                { "goodsname", cygoodsList22[i]["cygoods_goodsname"] },
                                                { "login", login },
                                                {"goodsvideo",goodsvideo },  //商品视频切换动作；如果是本人的，才能选择视频切换,1 更换区域，2 换服务方式  (0 未打开酒水，1 更换商品， 2 商品下线， 3 商品重量变化， 4 商品报价变化，5 商品出菜， 6 订单强制出菜)
                            });
                                        }
                                        
                                    }
                                }
                                // Devices are matched against the area and station of the last
                                // moved row, using the current order's sale type, and each matched
                                // device gets its own entry.
                                if (table.Rows.Count > 0) //通知更换那些区域的人员查看
                                {
                                    foreach (var loginInfo in kdslogin)  //匹配固定通知区域
                                    {
                                        if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cyorder_saletype + ",")))
                                        {
                                            if ((loginInfo["login_areas"].ToString() == "" || table.Rows[0]["cygoods_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + table.Rows[0]["cygoods_area"] + ","))
                                            {
                                                if ((loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + table.Rows[0]["cygoods_kds"].ToString() + ",")) )//匹配kds档口
                                                {
                                                    if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1) //在没有这个用户的时候添加
                                                    {
                                                        tvloginlist.Add(loginInfo["login_id"].ToString());  //提示
                                                    }
													var goodsvideo = 1;
                                                    var index = loginInfo["login_kdsset"].ToString().Split('@');
                                                    if (index.Length > 8)
                                                    {
                                                        goodsvideo = Convert.ToInt16(index[8]);
                                                    }
                                                    textList.Add(new Dictionary<string, object>
                                                    {
                                                        { "areanameold", table.Rows[0]["cygoods_areaname2"] },
                                                        { "areaname", table.Rows[0]["cygoods_areaname"] },
                                                        { "goodsname", cygoodsList2[zhaocaiIndex]["cygoods_goodsname"] },
                                                        { "login", loginInfo["login_id"].ToString() },
                                                        {"goodsvideo",goodsvideo},  //商品视频切换动作；如果是本人的，才能选择视频切换,1 更换区域，2 换服务方式         (0 未打开酒水，1 更换商品， 2 商品下线， 3 商品重量变化， 4 商品报价变化，5 商品出菜， 6 订单强制出菜)
                                                    });
                                                }
                                                
                                            }
                                        }
                                    }
                                    //订单第一判断语句
                                    textList.Add(new Dictionary<string, object>
                                            {
                                                { "areanameold", table.Rows[0]["cygoods_areaname2"] },
                                                { "areaname", table.Rows[0]["cygoods_areaname"] },
                                                { "goodsname", cygoodsList2[zhaocaiIndex]["cygoods_goodsname"] },
                                                { "login", "-1" },
                                                {"goodsvideo",1 },  //商品视频切换动作；如果是本人的，才能选择视频切换
                                                
                                            });
                                }
                            
                            }
                        }
                    }

                }

                /**
                 * 更换桌台
                 */
                if (ordertype == "更换客位" && list4.Count > 0)
                {
                    var cyorder_idapi = list4[0]["bs_id"].ToString();
                    // The order to change is looked up only in cyorderList, which holds rows for
                    // ssList[0]'s bs_id, so list4[0]["bs_id"] has to name that same order for
                    // anything to change.
                    var index = cyorderList.FindIndex(a=>a["cyorder_idapi"].ToString()== cyorder_idapi);
                    if (index > -1)
                    {
                        // The old area name is copied to cyorder_areaname2 before the new one is
                        // written, and OUTPUT returns both names plus cyorder_area for the
                        // notification text.
                        var cyorderAreaTable = call.ExecuteReader("update db_cyorder set cyorder_areaname2=cyorder_areaname,cyorder_areaname=@cyorder_areaname,cyorder_areaparent=@cyorder_areaparent output inserted.cyorder_areaname2,inserted.cyorder_areaname,inserted.cyorder_area where cyorder_id=@cyorder_id", DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorderList[index]["cyorder_id"]), DBHelper.CreateParameter("cyorder_areaname", DbType.String, list4[0]["area_name"]), DBHelper.CreateParameter("cyorder_areaparent", DbType.String, list4[0]["area_parent"]));
                        // Every dish row of the order gets the same area shift, including finished
                        // ones, so old and new names stay in step with the header.
                        call.ExecuteNonQuery("update db_cygoods set cygoods_areaname2=cygoods_areaname,cygoods_areaname=@cygoods_areaname,cygoods_areaparent=@cygoods_areaparent where cygoods_cyorder=@cygoods_cyorder", DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderList[index]["cyorder_id"]), DBHelper.CreateParameter("cygoods_areaname", DbType.String, list4[0]["area_name"]), DBHelper.CreateParameter("cygoods_areaparent", DbType.String, list4[0]["area_parent"]));

                        //固定通知
                        var cygongxuList2 = cygongxuList.FindAll(a => a["cygongxu_cyorder"].ToString() == cyorderList[index]["cyorder_id"].ToString());
                        // Each cook with an open task on this order is notified once per task;
                        // these entries carry goodsvideo 0 and an empty goodsname because the
                        // whole table moved.
                        foreach (var cygongxuInfo in cygongxuList2)//匹配点菜人员  
                        {
                            var login = cygongxuInfo["cygongxu_login"].ToString();
                            if (loginlist.FindIndex(a => a == login) == -1) //在没有这个用户的时候添加
                            {
                                loginlist.Add(login.ToString());  //提示
                            }
                            if (cyorderAreaTable.Rows.Count > 0)
                            {
                                textList.Add(new Dictionary<string, object>
                                {
                                    { "areanameold", cyorderAreaTable.Rows[0]["cyorder_areaname2"] },
                                    { "areaname", cyorderAreaTable.Rows[0]["cyorder_areaname"] },
                                    { "goodsname", "" },
                                    { "login", login },
                                    {"goodsvideo",0}  //商品视频切换动作；如果是本人的，才能选择视频切换 (0 未打开酒水，1 更换商品， 2 商品下线， 3 商品重量变化， 4 商品报价变化，5 商品出菜， 6 订单强制出菜)
                                });
                            }
                        }
                        if (cyorderAreaTable.Rows.Count > 0) //通知更换那些区域的人员查看
                        {
                            foreach (var loginInfo in kdslogin)  //匹配固定通知区域
                            {                                
                                // For a table change, devices are filtered by area only; their
                                // sale-type and station filters are not applied.
                                if ((loginInfo["login_areas"].ToString() == "" || cyorderAreaTable.Rows[0]["cyorder_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + cyorderAreaTable.Rows[0]["cyorder_area"] + ","))
                                {
                                    if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1) //在没有这个用户的时候添加
                                    {
                                        tvloginlist.Add(loginInfo["login_id"].ToString());  //提示
                                    }
                                    textList.Add(new Dictionary<string, object>
                                    {
                                        { "areanameold", cyorderAreaTable.Rows[0]["cyorder_areaname2"] },
                                        { "areaname", cyorderAreaTable.Rows[0]["cyorder_areaname"] },
                                        { "goodsname", "" },
                                        { "login",loginInfo["login_id"].ToString() },
                                        {"goodsvideo",0}  //商品视频切换动作；如果是本人的，才能选择视频切换 (0 未打开酒水，1 更换商品， 2 商品下线， 3 商品重量变化， 4 商品报价变化，5 商品出菜， 6 订单强制出菜)
                                    });
                                }
                            }
                            //订单第一判断语句
                            textList.Add(new Dictionary<string, object>
                            {
                                { "areanameold", cyorderAreaTable.Rows[0]["cyorder_areaname2"] },
                                { "areaname", cyorderAreaTable.Rows[0]["cyorder_areaname"] },
                                { "goodsname", "" },
                                { "login", "-1" },
                                {"goodsvideo",0}  //商品视频切换动作；如果是本人的，才能选择视频切换 (0 未打开酒水，1 更换商品， 2 商品下线， 3 商品重量变化， 4 商品报价变化，5 商品出菜， 6 订单强制出菜)
                            });
                        }
                    }
                }


                /**
                 * 起菜单
                 */
                if ((ordertype == "起菜单" || ordertype == "类别起菜单" || ordertype == "整桌起菜") && list3.Count > 0)
                {
                    foreach (var info in list3)
                    {
                        var cygoods_idapi = info["sc_id"].ToString(); //更新菜品
                        // A start line matches only a type-1 dish that is still held
                        // (cygoods_serveway 1) in the loaded list; lines with an unknown sc_id or
                        // an already started dish are skipped.
                        var cygoodsInfoIndex = cygoodsList.FindIndex(a => a["cygoods_idapi"].ToString() == cygoods_idapi && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1);  //根据批次号查找这道菜
                        if (cygoodsInfoIndex > -1)
                        {
                            // qicaiList collects the matched dish of each start line for the start
                            // print search and for the serve-time check below; message keeps the
                            // area name of the last match for the print header.
                            qicaiList.Add(cygoodsList[cygoodsInfoIndex]);
                            message = cygoodsList[cygoodsInfoIndex]["cygoods_areaname"].ToString();
                            var cygoods_goodsbianhao = cygoodsList[cygoodsInfoIndex]["cygoods_goodsbianhao"].ToString();//同一道菜
                            // The whole split group of that dish is started together, so every
                            // station row gets the same serve time.
                            var cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_serveway"]) == 1 && Convert.ToInt16(a["cygoods_type"]) == 1);
                            for (int i = 0; i < cygoodsList2.Count; i++)
                            {
                                //更新服务方式状态
                                call.ExecuteNonQuery("update db_cygoods set cygoods_serveway=0,cygoods_servewaydate=@cygoods_servewaydate,cygoods_fdate=(case when cygoods_time>0 then DATEADD(mi,cygoods_time,@cygoods_servewaydate) else null end) where cygoods_id=@cygoods_id",
                                    DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[i]["cygoods_id"]),
                                    DBHelper.CreateParameter("cygoods_servewaydate", DbType.DateTime, info["create_time"])
                                );

                                //设备工序相关添加固定时长
                                call.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time*cygoods_shunxutrue,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygoods_shunxutrue>0 and cygongxu_time>0 and gongxu_type1=1",
                                    DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList2[i]["cygoods_id"]),
                                    DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, info["create_time"])
                                );
                                //设备工序相关添加固定时长
                                call.ExecuteNonQuery("update db_cygongxu set cygongxu_fdate=DATEADD(mi,cygongxu_time,@cygongxu_fdate) from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygongxu_time>0 and gongxu_type1=0",
                                    DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoodsList2[i]["cygoods_id"]),
                                    DBHelper.CreateParameter("cygongxu_fdate", DbType.DateTime, info["create_time"])
                                );

                                // Only the first task found for each dish row is notified, with
                                // goodsvideo taken from that cook's login settings.
                                var cygongxuIndex = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[i]["cygoods_id"].ToString());
                                if (cygongxuIndex > -1)
                                {
                                    var login = cygongxuList[cygongxuIndex]["cygongxu_login"].ToString();
                                    if (loginlist.FindIndex(a => a == login) == -1) //在没有这个用户的时候添加
                                    {
                                        loginlist.Add(login.ToString());  //提示
                                    }
                                    var goodsvideo = 1;
                                    var loginIndex = loginList.FindIndex(a => a["login_id"].ToString() == login);
                                    if (loginIndex > -1)
                                    {
                                        var loginkdsset = loginList[loginIndex]["login_kdsset"].ToString().Split('@');
                                        if (loginkdsset.Length > 8)
                                        {
                                            goodsvideo = Convert.ToInt16(loginkdsset[8]);
                                        }
                                    }
                                    textList.Add(new Dictionary<string, object>
                                    {
                                        { "areanameold", cygoodsList2[i]["cygoods_areaname"] },
                                        { "areaname", cygoodsList2[i]["cygoods_areaname"] },
                                        { "goodsname", cygoodsList2[i]["cygoods_goodsname"] },
                                        { "login", login },
                                        {"goodsvideo",goodsvideo },  //商品视频切换动作；如果是本人的，才能选择视频切换,1 更换区域，2 换服务方式  (0 未打开酒水，1 更换商品， 2 商品下线， 3 商品重量变化， 4 商品报价变化，5 商品出菜， 6 订单强制出菜)
                            });
                                }
                            }
                            // Device matching uses the sale type, area and station of the dish
                            // that matched the start line, not those of its group rows.
                            foreach (var loginInfo in kdslogin)  //匹配固定通知区域
                            {
                                if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[cygoodsInfoIndex]["cygoods_saletype"].ToString() + ",")))
                                {
                                    if ((loginInfo["login_areas"].ToString() == "" || cygoodsList[cygoodsInfoIndex]["cygoods_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[cygoodsInfoIndex]["cygoods_area"] + ","))
                                    {
                                        if (loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[cygoodsInfoIndex]["cygoods_kds"].ToString() + ","))//匹配kds档口
                                        {
                                            if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1) //在没有这个用户的时候添加
                                            {
                                                tvloginlist.Add(loginInfo["login_id"].ToString());  //提示
                                            }
											var goodsvideo = 1;
                                                var index = loginInfo["login_kdsset"].ToString().Split('@');
                                                if (index.Length > 8)
                                                {
                                                    goodsvideo = Convert.ToInt16(index[8]);
                                                }
                                            textList.Add(new Dictionary<string, object>
                                            {
                                                { "areanameold", cygoodsList[cygoodsInfoIndex]["cygoods_areaname"] },
                                                { "areaname", cygoodsList[cygoodsInfoIndex]["cygoods_areaname"] },
                                                { "goodsname", cygoodsList[cygoodsInfoIndex]["cygoods_goodsname"] },
                                                { "login", loginInfo["login_id"].ToString() },
                                                {"goodsvideo",goodsvideo },  //商品视频切换动作；如果是本人的，才能选择视频切换,1 更换区域，2 换服务方式  (0 未打开酒水，1 更换商品， 2 商品下线， 3 商品重量变化， 4 商品报价变化，5 商品出菜， 6 订单强制出菜)
                                    });
                                        }
                                    }
                                }
                            }
                            //订单第一判断语句
                            textList.Add(new Dictionary<string, object>
                            {
                                { "areanameold", cygoodsList[cygoodsInfoIndex]["cygoods_areaname"] },
                                { "areaname", cygoodsList[cygoodsInfoIndex]["cygoods_areaname"] },
                                { "goodsname", cygoodsList[cygoodsInfoIndex]["cygoods_goodsname"] },
                                { "login", "-1" },
                                {"goodsvideo",1 },  //商品视频切换动作；如果是本人的，才能选择视频切换
                            });
                        }
                    }
                    // The order's first serve time is set from list3[0]'s create_time only while
                    // it is still unset and at least one started dish has a sequence of 0 or more;
                    // starting only sequence -1 dishes leaves it unset.
                    if (cyorder_servewaydate == DBNull.Value && qicaiList.FindIndex(a => Convert.ToInt16(a["cygoods_shunxu"]) > -1) > -1)
                    {
                        call.ExecuteNonQuery("update db_cyorder set cyorder_servewaydate=@cyorder_servewaydate where cyorder_id=@cyorder_id", DBHelper.CreateParameter("cyorder_id",DbType.Int32,ts), DBHelper.CreateParameter("cyorder_servewaydate",DbType.DateTime,list3[0]["create_time"].ToString()));
					}

                }

                /**
                 * 催单
                 */
                if ((ordertype == "催单" || ordertype == "整桌催菜") && list2.Count > 0)
                {
                    foreach (var item in list2)
                    {
                        var cygoods_idapi = item["sc_id"].ToString(); //更新菜品
                        // A rush applies only when the stored rush count is below the request's
                        // times. For example, a stored 1 and times 2 updates the dish to 2, while
                        // a resend with times 2 finds nothing and is skipped.
                        var cygoodsInfoIndex = cygoodsList.FindIndex(a => a["cygoods_idapi"].ToString() == cygoods_idapi && Convert.ToInt16(a["cygoods_haston_numbe"]) < Convert.ToInt16(item["times"]) && Convert.ToInt16(a["cygoods_type"]) == 1);  //根据批次号查找这道菜
                        if (cygoodsInfoIndex > -1)
                        {
                            var cygoods_goodsbianhao = cygoodsList[cygoodsInfoIndex]["cygoods_goodsbianhao"].ToString();//同一道菜
                            List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1);
                            for (int i = 0; i < cygoodsList2.Count; i++)
                            {
                                //更新服务方式状态
                                var q = call.ExecuteNonQuery("update db_cygoods set cygoods_haston_numbe=@cygoods_haston_numbe,cygoods_hanton_adddate=@cygoods_hanton_adddate,cygoods_hanton_modidate=@cygoods_hanton_modidate where cygoods_id=@cygoods_id",
                                    DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsList2[i]["cygoods_id"]),
                                    DBHelper.CreateParameter("cygoods_haston_numbe", DbType.Int16, item["times"]),
                                    DBHelper.CreateParameter("cygoods_hanton_adddate", DbType.DateTime, item["create_time"]),
                                    DBHelper.CreateParameter("cygoods_hanton_modidate", DbType.DateTime, item["modify_time"])
                                );
                                var cygongxuIndex = cygongxuList.FindIndex(a => a["cygongxu_cygoods"].ToString() == cygoodsList2[i]["cygoods_id"].ToString());
                                if (cygongxuIndex > -1)
                                {
                                    //添加制作中催菜次数
                                    call.ExecuteReader("update db_cygongxu set cygongxu_haston_numbe=cygongxu_haston_numbe+1 where cygongxu_id=@cygongxu_id",
                                        DBHelper.CreateParameter("cygongxu_id", DbType.Int32, cygongxuList[cygongxuIndex]["cygongxu_id"])
                                    );

                                    var login = cygongxuList[cygongxuIndex]["cygongxu_login"].ToString();
                                    if (loginlist.FindIndex(a => a == login) == -1) //在没有这个用户的时候添加
                                    {
                                        loginlist.Add(login.ToString());  //提示
                                    }

                                    var goodsvideo = 1;
                                    var loginIndex = loginList.FindIndex(a => a["login_id"].ToString() == login);
                                    if (loginIndex > -1)
                                    {
                                        var loginkdsset = loginList[loginIndex]["login_kdsset"].ToString().Split('@');
                                        if (loginkdsset.Length > 8)
                                        {
                                            goodsvideo = Convert.ToInt16(loginkdsset[8]);
                                        }
                                    }
                                    textList.Add(new Dictionary<string, object>
                                    {
                                        { "areanameold", cygoodsList2[i]["cygoods_areaname"] },
                                        { "areaname", cygoodsList2[i]["cygoods_areaname"] },
                                        { "goodsname", cygoodsList2[i]["cygoods_goodsname"] },
                                        { "login", login },
                                        {"goodsvideo",goodsvideo },  //商品视频切换动作；如果是本人的，才能选择视频切换,1 更换区域，2 换服务方式  (0 未打开酒水，1 更换商品， 2 商品下线， 3 商品重量变化， 4 商品报价变化，5 商品出菜， 6 订单强制出菜)
                            });
                                }
                            }
                            // Devices are matched against the dish that matched the rush line; a
                            // "-1" entry follows for every rushed dish.
                            foreach (var loginInfo in kdslogin)  //匹配固定通知区域
                            {
                                if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[cygoodsInfoIndex]["cygoods_saletype"].ToString() + ",")))
                                {
                                    if ((loginInfo["login_areas"].ToString() == "" || cygoodsList[cygoodsInfoIndex]["cygoods_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[cygoodsInfoIndex]["cygoods_area"] + ","))
                                    {
                                        if ((loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[cygoodsInfoIndex]["cygoods_kds"].ToString() + ",")))//匹配kds档口
                                        {
                                            if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1) //在没有这个用户的时候添加
                                            {
                                                tvloginlist.Add(loginInfo["login_id"].ToString());  //提示
                                            }
                                            var goodsvideo = 1;
                                            var index = loginInfo["login_kdsset"].ToString().Split('@');
                                            if (index.Length>8)
                                            {
                                                goodsvideo = Convert.ToInt16(index[8]);
                                            }
                                            textList.Add(new Dictionary<string, object>
                                            {
                                                { "areanameold", cygoodsList[cygoodsInfoIndex]["cygoods_areaname"] },
                                                { "areaname", cygoodsList[cygoodsInfoIndex]["cygoods_areaname"] },
                                                { "goodsname", cygoodsList[cygoodsInfoIndex]["cygoods_goodsname"] },
                                                { "login", loginInfo["login_id"].ToString() },
                                                {"goodsvideo",goodsvideo },  //商品视频切换动作；如果是本人的，才能选择视频切换,1 更换区域，2 换服务方式  (0 未打开酒水，1 更换商品， 2 商品下线， 3 商品重量变化， 4 商品报价变化，5 商品出菜， 6 订单强制出菜)
                                    });
                                        }
                                    }
                                }
                            }
                            //订单第一判断语句
                            textList.Add(new Dictionary<string, object>
                            {
                                { "areanameold", cygoodsList[cygoodsInfoIndex]["cygoods_areaname"] },
                                { "areaname", cygoodsList[cygoodsInfoIndex]["cygoods_areaname"] },
                                { "goodsname", cygoodsList[cygoodsInfoIndex]["cygoods_goodsname"] },
                                { "login", "-1" },
                                {"goodsvideo",1 },  //商品视频切换动作；如果是本人的，才能选择视频切换
                            });
                        }

                    }
                }

                /**
                 * 处理数据：不分加菜、退菜，统一处理菜品流程，foreach里面只作做菜品相关处理
                 */
                foreach (var item in list)
                {
                    // Defaults used when the dish is missing from goodsList: sequence 0, price 0,
                    // no time strings and no cooking time. server_mode 1 adds and 2 returns; any
                    // other value reaches neither branch and changes nothing.
                    var sort_order = 0;
                    decimal price = 0;
                    string goods_timestr = "";
                    int goods_time = 0;
                    string goods_pointstr = "";

                    //检验是增加菜式还是退菜
                    var cygoods_type = Convert.ToInt16(item["server_mode"]); //到仓类型:1 加菜，2 退菜 ,3 取消退菜, 4 重量菜的加菜到仓

                    /* 开始计重 */
                    var goodsIndex = goodsList.FindIndex(a => a["goods_idapi"].ToString() == item["goods_idapi"].ToString());
                    // Station category and goods id stay "0" unless the goods or category lookup
                    // below finds a match.
                    var gongcate2 = "0";
                    var goods_id = "0";
                    // A temporary item (item_type "2") takes its station category from the
                    // category whose goodscate_idapi equals small_class_id; a missing category
                    // leaves "0".
                    if (goodsIndex == -1) //菜品找不到时处理主要是针对加菜单的场景
                    {
                        //获取对应档口
                        if (item["item_type"].ToString() == "2" && item.ContainsKey("small_class_id"))
                        {
                            var goodscateIndex = goodscateList.FindIndex(goodscate => goodscate["goodscate_idapi"].ToString() == item["small_class_id"].ToString());
                            if (goodscateIndex > -1)
                            {
                                gongcate2 = goodscateList[goodscateIndex]["goodscate_id"].ToString();
                            }
                        }
                    }
                    else { 
                        // A known dish supplies its goods id, station category, sequence, list
                        // price, time strings and cooking minutes from the goods configuration.
                        goods_id = goodsList[goodsIndex]["goods_id"].ToString();
                        gongcate2 = goodsList[goodsIndex]["goods_cate2"].ToString();
                        sort_order = Convert.ToInt16(goodsList[goodsIndex]["goods_shunxu"]);
                        price = Convert.ToDecimal(goodsList[goodsIndex]["goods_price"]);
                        goods_timestr = goodsList[goodsIndex]["goods_timestr"].ToString();
                        goods_time = Convert.ToInt16(goodsList[goodsIndex]["goods_time"]);
                        goods_pointstr = goodsList[goodsIndex]["goods_pointstr"].ToString();
                    }
                    //获取特价
                    if (item.ContainsKey("cygoods_money"))
                    {
                        // A line price, when present, replaces the list price: cygoods_money
                        // divided by goods_numbetrue, without rounding, so 30 / 2 gives 15. A
                        // quantity of 0 keeps the list price.
                        var cengye = Convert.ToDecimal(item["cygoods_money"]);
                        var cengyenumber = Convert.ToDecimal(item["goods_numbetrue"]);
                        if (cengyenumber > 0)
                        {
                            price = cengye / cengyenumber;
                        }
                    }

                    //订单备注
                    var ssIndex = ssList.FindIndex(a => a["ss_id"].ToString() == item["ss_id"].ToString());
                    // The remark comes from the header row with the same ss_id; without such a row
                    // it is empty.
                    var ss_remark = ssIndex == -1 ? "" : ssList[ssIndex]["ss_remark"];
                    if (ss_remark != null)
                    {
                        ss_remark = ss_remark.ToString().Trim();
                        // First removes any 11-digit run that starts with 1 followed by a digit
                        // from 3 to 9. The tableware phrases that follow contain only four-digit
                        // tails, so they are unaffected and are removed next as whole phrases.
                        ss_remark = Regex.Replace(ss_remark.ToString(), @"1[3456789]\d{9}", "");
                        ss_remark = Regex.Replace(ss_remark.ToString(), @"食客手机尾号：\d{4} 顾客需要餐具", "");
                        ss_remark = Regex.Replace(ss_remark.ToString(), @"食客手机尾号：\d{4} 环保单，顾客不需要附带餐具", "");

                        // The longer tableware phrase is removed before the shorter 份餐具 pattern,
                        // so the whole phrase goes rather than leaving its prefix behind.
                        ss_remark = Regex.Replace(ss_remark.ToString(), @"食客手机尾号：\d{4} 顾客需要[\d]份餐具", "");
                        ss_remark = Regex.Replace(ss_remark.ToString(), @"[\d]份餐具", "");
                        ss_remark = Regex.Replace(ss_remark.ToString(), @"有[\d]位儿童", "");
                        ss_remark = ss_remark.ToString().Replace("到店自提 -【打包带走】;", "");
                        ss_remark = ss_remark.ToString().Replace("无需餐具", "");
                        ss_remark = ss_remark.ToString().Replace("依据餐量提供餐具", "");
                        ss_remark = ss_remark.ToString().Replace("到店自取", ""); 
                    }
                    else
                    {
                        ss_remark = "";
                    }
                    //备注
                    if (ssIndex > -1)
                    {
                        if (ssList[ssIndex].ContainsKey("is_book"))
                        {
                            // A booked order puts the booking time before the cleaned remark. For
                            // example, de_date 18:30 with remark 少辣 gives 预订18:30，少辣. Because
                            // serve_way_id is then no longer "1", the dish is not held and gets a
                            // serve time.
                            if (ssList[ssIndex]["is_book"] != null && Convert.ToInt16(ssList[ssIndex]["is_book"]) > 0) //这是预订订单
                            {
                                ss_remark = "预订" + Convert.ToDateTime(ssList[ssIndex]["de_date"]).ToString("HH:mm") + (ss_remark.ToString() == "" ? "":"，"+ ss_remark);
                                item["serve_way_id"] = 2; //强制设置为外带打包模式
                            }
                        }
                    }
                        //菜式时令
                        var goods_memo = ssIndex == -1 ? "" : ssList[ssIndex]["ss_type"];
                    //制作方法
                    var method_name = item["method_name"];
                    //组合菜
                    var pkg_sc_id = item["pkg_sc_id"];

                    //获取份量标记
                    object goods_numbetrue = item.ContainsKey("unit_qty") ? item["unit_qty"] : "0";
                    // unit_qty is carried as is into cygoods_unitnumbe and cygongxu_unitnumbe,
                    // with "0" when absent or null.
                    if (goods_numbetrue == null)
                    {
                        goods_numbetrue = "0";
                    }
                    var cygoods_unitname2 = item.ContainsKey("unit_name2")?item["unit_name2"]: "";
                    if (cygoods_unitname2 == null)
                    {
                        cygoods_unitname2 = "";
                    }
                    //组合菜
                    var cygoods_pkgparent = "0";
                    var cygoods_pkgname = "";
                    if (method_name == null)
                    {
                        method_name = "";
                    }
                    // A package child looks up its parent by pkg_sc_id among loaded and newly
                    // added rows of the same type. A parent stored as a placeholder yields id 0.
                    if (pkg_sc_id != null)
                    {
                        var cygoodsInfoIndex2 = cygoodsList.FindIndex(a => a["cygoods_idapi"].ToString() == pkg_sc_id.ToString() && Convert.ToInt16(a["cygoods_type"]) == cygoods_type);  //根据批次号查找这道菜
                        if (cygoodsInfoIndex2 > -1)
                        {
                            cygoods_pkgparent = cygoodsList[cygoodsInfoIndex2]["cygoods_id"].ToString();
                            cygoods_pkgname = cygoodsList[cygoodsInfoIndex2]["cygoods_goodsname"].ToString();
                        }
                    }

                    //判断是退菜还是加菜
                    var cygoods_idapi = item["sc_id"].ToString(); //订单菜品餐厅id
                    // FindLastIndex picks the most recently added row with this sc_id and type, so
                    // rows appended earlier in this request take precedence over rows loaded from
                    // the database.
                    var cygoodsInfoIndex = cygoodsList.FindLastIndex(
                        a => a["cygoods_idapi"].ToString() == cygoods_idapi && Convert.ToInt16(a["cygoods_type"]) == cygoods_type
                    );
                    //检测类型,如果存在则更新加菜数量
                    if (cygoodsInfoIndex > -1)
                    {
                        // Existing rows are changed only for adds; a repeated return line or any
                        // other type is ignored.
                        if (cygoods_type != 1)
                        {
                            continue;
                        }

                        /* 如果是套餐主体 */
                        if (item["pkg_flg"].ToString() == "1")
                        {
                            // A package header line that already exists is never updated.
                            continue;
                        }

                        // Quantities are compared as decimals, so 2 and 2.0 count as equal and
                        // nothing is written.
                        if (Convert.ToDecimal(cygoodsList[cygoodsInfoIndex]["cygoods_numbetrue"])== Convert.ToDecimal(item["goods_numbetrue"]) ) {
                            continue;
                        }

                        var cygoods_goodsbianhao = cygoodsList[cygoodsInfoIndex]["cygoods_goodsbianhao"].ToString();//同一道菜
                        List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(
                            a => a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToInt16(a["cygoods_type"]) == 1
                        );                        
                        
                        // The new quantity goes to every type-1 row of the group and to all of
                        // their tasks, keeping split stations in step.
                        for (int j = 0; j < cygoodsList2.Count; j++)
                        {
                            
                            var cygoods_id = cygoodsList2[j]["cygoods_id"].ToString();
                            //更新订单菜品数量
                            call.ExecuteNonQuery("update db_cygoods set cygoods_numbe=@goods_numbe,cygoods_numbetrue=@goods_numbetrue,cygoods_unitnumbe=@cygoods_unitnumbe where cygoods_id=@cygoods_id",
                                DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id),
                                DBHelper.CreateParameter("goods_numbe", DbType.Decimal, item["goods_numbe"]),
                                DBHelper.CreateParameter("goods_numbetrue", DbType.Decimal, item["goods_numbetrue"]),
                                DBHelper.CreateParameter("cygoods_unitnumbe", DbType.Decimal, goods_numbetrue)
                            );
                            var cygongxuTable = call.ExecuteReader(
                                "update db_cygongxu set cygongxu_numbe=@goods_numbe,cygongxu_numbetrue=@goods_numbetrue,cygongxu_unitnumbe=@cygongxu_unitnumbe output inserted.cygongxu_id,inserted.cygongxu_person,inserted.cygongxu_login,inserted.cygongxu_gongxu,inserted.cygongxu_step,inserted.cygongxu_statu where cygongxu_cygoods=@cygongxu_cygoods",
                                DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoods_id),
                                DBHelper.CreateParameter("goods_numbe", DbType.Decimal, item["goods_numbe"]),
                                DBHelper.CreateParameter("goods_numbetrue", DbType.Decimal, item["goods_numbetrue"]),
                                DBHelper.CreateParameter("cygongxu_unitnumbe", DbType.Decimal, goods_numbetrue)
                            );
                            // Only the first open task per dish row is notified; finished tasks
                            // are updated silently.
                            foreach (DataRow cygongxuInfo in cygongxuTable.Rows)
                            {
                                if (cygongxuInfo["cygongxu_statu"].ToString() == "0") //如果任务已经在制作中
                                {
                                    var login = cygongxuInfo["cygongxu_login"].ToString();
                                    if (login != "0")
                                    {
                                        if (loginlist.FindIndex(a => a == login.ToString()) == -1) //在没有这个用户的时候添加
                                        {
                                            loginlist.Add(login.ToString());  //提示
                                        }
                                    }
                                    break;                                    
                                }
                            }
                        }
                    }
                    else
                    {

                        //菜品出菜时间
                        object cygoods_servewaydate = DBNull.Value;
                        // A held dish (serve way "1") gets no serve time; any other serve way uses
                        // the line's create_time.
                        if (item["serve_way_id"].ToString() != "1")
                        {
                            cygoods_servewaydate = Convert.ToDateTime(item["create_time"]).ToString("yyyy-MM-dd HH:mm:ss.fff");
                        }

                        
                        //检查是否是特殊菜式
                        if (item["pkg_flg"].ToString() == "1" && cygoods_type == 1)
                        {
                            // A package header becomes an in-memory placeholder with cygoods_id 0.
                            // It is never inserted and gets no task, but it takes part in the
                            // sequencing sort.
                            var cygoods = new Dictionary<string, object>();
                            cygoods["cygoods_id"] = 0;                                                              //作为固定值判定为特殊菜式
                            cygoods["cygoods_idapi"] = cygoods_idapi;
                            cygoods["cygoods_type"] = cygoods_type;
                            cygoods["cygoods_goodsname"] = Convert.ToInt16(item["item_type"]) == 2 ? item["temp_item_name"] : item["goods_name"];
                            cygoods["cygoods_shunxu"] = sort_order;
                            cygoods["cygoods_serveway"] = item["serve_way_id"];
                            cygoods["cygoods_servewaydate"] = cygoods_servewaydate;
                            cygoods["goods_timestr"] = goods_timestr;
                            cygoods["goods_pointstr"] = goods_pointstr;
                            cygoods["cygoods_numbetrue"] = cygoods_type == 1 ? item["goods_numbe"] : 0;
                            cygoods["cygoods_goodsbianhao"] = "";
                            cygoods["cygoods_cyorder"] = 0;
                            cygoods["cygoods_area"] = "";
                            cygoods["cygoods_saletype"] = "";
                            cygoods["cygoods_kds"] = 0;

                            cygoodsList.Add(cygoods);
                        }
                        else if (cygoods_type == 1)
                        {
                            //菜品产出固有条件
                            object cygongxu_login = "0";
                            object cygongxu_person="0";
                            object cygongxu_gongxu = "0";
                            var shunxutrue = 0;
                            // Both lists are replaced by their filtered copies, so the narrowing
                            // to this order's sale type and area holds for every later line and
                            // for the login lookups made afterwards in this request.
                            loginList = loginList.FindAll(a => a["login_saletype"].ToString() == "" || a["login_saletype"].ToString().Contains("," + cyorder_saletype + ","));
                            if (cyorder_area != "0")
                            {
                                loginList = loginList.FindAll(a => a["login_areas"].ToString() == "" || a["login_areas"].ToString().Contains("," + cyorder_area + ","));
                            }
                            personList = personList.FindAll(a=>a["person_saletype"].ToString() == "" || a["person_saletype"].ToString().Contains("," + cyorder_saletype + ","));//经营类型

                            //分配工序
                            string[] method_nameList;
                            List<ReturnModel> personList4 = new List<ReturnModel>();
                            // A method list separated by '|' is tried part by part, each trimmed,
                            // and the first part that yields stations wins. For example, with
                            // "A|B", B is tried only when A finds nothing.
                            if (method_name.ToString().Length > 0)
                            {
                                method_nameList = method_name.ToString().Split('|');
                                for (var i = 0; i < method_nameList.Length; i++)
                                {
                                    var _method_name = method_nameList[i].Trim();
                                    personList4 = KdsFBLL.PersonFindByKds3(kdsList, kdsgoods1List, kdsgoods2List, kdsgoods3List, goods_id, gongcate2, _method_name, loginList, personList, kdspersonList, 0,cyorder_saletype);
                                    if (personList4.Count > 0) //搜到了立即中断搜索
                                    {
                                        break;
                                    }
                                }
                            }
                            else
                            {
                                personList4 = KdsFBLL.PersonFindByKds3(kdsList, kdsgoods1List, kdsgoods2List, kdsgoods3List, goods_id, gongcate2, method_name.ToString(), loginList, personList, kdspersonList, 0,cyorder_saletype);
                            }
                            // A dish with no station is neither inserted nor notified, and so
                            // never appears on any display.
                            if (personList4.Count == 0)
                            {
                                continue;
                            }
                            //分配工序
                            var cygoodsbianhao = CyriFen.Utils.CreateID;
                            var cygoodsIndex3 = 0;
                            // One dish row is inserted per station entry. With two entries, sc_id
                            // "X" becomes rows "X" and "X_2", and only the first row has
                            // cygoods_goodsflg 1.
                            foreach (var personInfo in personList4)
                            {
                                cygoodsIndex3 = cygoodsIndex3 + 1;
                                num++;
                                cygongxu_login = "0";
                                cygongxu_person = "0";
                                cygongxu_gongxu = "0";
                                //批次号
                                var cygoods = new Dictionary<string, object>();
                                cygoods["cygoods_company"] = company;
                                cygoods["cygoods_store"] = store;
                                cygoods["cygoods_idapi"] = cygoodsIndex3 == 1 ? cygoods_idapi : cygoods_idapi+"_"+ cygoodsIndex3;
                                cygoods["cygoods_api"] = "tcsl";
                                cygoods["cygoods_cyorder"] = ts;
                                cygoods["cygoods_adddate"] = Convert.ToDateTime(item["create_time"]).ToString("yyyy-MM-dd HH:mm:ss.fff");                               
                                cygoods["cygoods_type"] = cygoods_type;
                                cygoods["cygoods_goodsapi"] = item["goods_idapi"];
                                cygoods["cygoods_goods"] = goods_id;                                            //餐厅菜品id
                                cygoods["cygoods_goodscate2"] = gongcate2;                                            //产出档口
                                cygoods["cygoods_goodsname"] = Convert.ToInt16(item["item_type"]) == 2 ? item["temp_item_name"] : item["goods_name"];
                                cygoods["cygoods_goodstype"] = item["item_type"];
                                cygoods["cygoods_numbe"] = cygoods_type == 1 ? item["goods_numbe"] : -Convert.ToDecimal(item["goods_numbeback"]);
                                cygoods["cygoods_numbetrue"] = cygoods_type == 1 ? item["goods_numbe"] : 0;
                                cygoods["cygoods_unitnumbe"] = goods_numbetrue;
                                cygoods["cygoods_backorder"] = 0;
                                cygoods["cygoods_memo"] = ss_remark;
                                cygoods["cygoods_method"] = method_name;
                                cygoods["cygoods_unitname"] = item["unit_name"];
                                cygoods["cygoods_unitname2"] = cygoods_unitname2;
                                cygoods["cygoods_sizename"] = Convert.ToInt64(item["item_size_id"])==-1?"": item["size_name"];
                                cygoods["cygoods_addtype"] = goods_memo;
                                cygoods["cygoods_addbianhao"] = item["ss_id"];
                                cygoods["cygoods_pkgflg"] = item["pkg_flg"];
                                cygoods["cygoods_pkgparent"] = cygoods_pkgparent;
                                cygoods["cygoods_pkgname"] = cygoods_pkgname;
                                cygoods["cygoods_order"] = item["sort_order"];
                                cygoods["cygoods_haston_numbe"] = 0;
                                cygoods["cygoods_serveway"] = item["serve_way_id"];                        //到仓时候默认是是动态安排，动态安排时出菜时间默认为null 每次status有变化要更新出菜时间
                                cygoods["cygoods_servewaydate"] = DBNull.Value;   
                                // A dish that is not held is served at its add time, and with a
                                // cooking time its finish time follows. For example, 12:00:00.000
                                // plus goods_time 15 gives 12:15:00.000.
                                if (cygoods["cygoods_serveway"].ToString() != "1")
                                {
                                    cygoods["cygoods_servewaydate"] = cygoods["cygoods_adddate"];
                                    if (goods_time > 0)
                                    {
                                        cygoods["cygoods_fdate"] = Convert.ToDateTime(cygoods["cygoods_adddate"]).AddMinutes(goods_time).ToString("yyyy-MM-dd HH:mm:ss.fff");
                                    }
                                }
                                cygoods["cygoods_areaparent"] = ssList[0]["area_parent"];
                                cygoods["cygoods_areaname"] = ssList[0]["area_name"];
                                cygoods["cygoods_areaname2"] = ssList[0]["area_name"];
                                cygoods["cygoods_renshu"] = ssList[0]["people_qty"];
                                cygoods["cygoods_saletype"] = cyorder_saletype;
                                cygoods["cygoods_area"] = cyorder_area;
                                cygoods["cygoods_statu"] = 0;
                                cygoods["cygoods_barcode"] = item.ContainsKey("barcode") ? item["barcode"] : "";
                                cygoods["cygoods_shiduan"] = shiduan;
                                cygoods["cygoods_member"] = cyorder_member;
                                cygoods["cygoods_shunxu"] = sort_order;
                                cygoods["cygoods_areacatetime"] = cc_time;
                                cygoods["cygoods_time"] = goods_time;
                                cygoods["cygoods_shunxutrue"] = shunxutrue;
                                cygoods["cygoods_goodsbianhao"] = cygoodsbianhao;
                                cygoods["cygoods_goodsflg"] = cygoodsIndex3 == 1 ? 1 : 0;
                                cygoods["cygoods_price"] = price;
                                cygoods["cygoods_pingjia"] = 0;
                                cygoods["cygoods_pingjiamemo"] = "";
                                // Each row gets its own number: a fresh CyriFen.Utils.CreateID
                                // joined with fillZero applied to the store id with width 6; the
                                // task row stores the same value.
                                var cygoods_bianhao = CyriFen.Utils.CreateID + CyriFen.Utils.fillZero(storeInfo["store_id"].ToString(), 6);
                                cygoods["cygoods_bianhao"] = cygoods_bianhao;
                                cygoods["cygoods_isupload"]=0;

                                // Unit and size names are cut to 5 characters and method and memo
                                // to 50 before the insert; longer values lose their tail.
                                if (cygoods["cygoods_unitname"].ToString().Length > 5)
                                {
                                    cygoods["cygoods_unitname"] = cygoods["cygoods_unitname"].ToString().Substring(0,5);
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
                                // The station comes from the entry's attr. The process is 0 when
                                // the entry's code is 999 or its data dictionary is empty;
                                // otherwise it is kdsperson_gongxu.
                                cygoods["cygoods_kds"] = personInfo.attr;
                                cygoods["cygoods_gongxu"] = personInfo.code == 999 || ((Dictionary<string, object>)personInfo.data).Count <= 0 ? 0 : ((Dictionary<string, object>)personInfo.data)["kdsperson_gongxu"];
                                // When the insert gives no id, this station entry is dropped: no
                                // in-memory row, no task and no notification.
                                var cygoodsid = call.Insert(cygoods, "db_cygoods", "cygoods_id");
                                if(cygoodsid == null)
                                {
                                    continue;
                                }

                                cygoods["cygoods_id"] = cygoodsid;
                                // An in-memory copy is appended so later lines in the same
                                // request, package children and the sequencing pass can find the
                                // new row.
                                cygoodsList.Add(new Dictionary<string, object>
                                {
                                    {"cygoods_id",cygoodsid },
                                    {"cygoods_idapi",cygoodsIndex3 == 1 ? cygoods_idapi : cygoods_idapi+"_"+ cygoodsIndex3 },
                                    { "cygoods_type",cygoods_type},
                                    {"cygoods_goodsname",cygoods["cygoods_goodsname"]},
                                    {"cygoods_shunxu",cygoods["cygoods_shunxu"]},
                                    {"cygoods_serveway",cygoods["cygoods_serveway"]},
                                    {"cygoods_servewaydate",cygoods["cygoods_servewaydate"]},
                                    { "goods_timestr",goods_timestr},
                                    {"goods_pointstr",goods_pointstr},
                                    {"cygoods_numbetrue",cygoods["cygoods_numbetrue"]},
                                    {"cygoods_goodsbianhao",cygoods["cygoods_goodsbianhao"]},
                                    {"cygoods_area",cygoods["cygoods_area"]},
                                    {"cygoods_saletype",cygoods["cygoods_saletype"]},
                                    {"cygoods_kds",cygoods["cygoods_kds"]},
                                    {"cygoods_cyorder",ts},
                                    {"cygoods_areaname",cygoods["cygoods_areaname"]}
                                });
                                var personListNotFinish = false;
                                // Entry code 999 means no cook search and no task; the row is
                                // closed at once further below.
                                var isokpersonList = personInfo.list;
                                if (personInfo.code != 999)
                                {
                                    isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, persongoods1List, persongoods2List, persongoods3List, goods_id, gongcate2,method_name.ToString());
                                    // When no cook qualifies and the station's kdsperson_isfinish
                                    // is "1", up to 20 further steps are tried through
                                    // PersonFindByKds2. The loop stops at the first step with a
                                    // qualifying cook or kdsperson_isfinish "0", taking that
                                    // step's data, or at a 999 result.
                                    if (isokpersonList.Count == 0 && ((Dictionary<string, object>)personInfo.data)["kdsperson_isfinish"].ToString()=="1")
                                    {
                                        var ii = 0;
                                        for (var i2 = 0; i2 < 20; i2++)
                                        {
                                            ii = i2;
                                            var personInfo2 = KdsFBLL.PersonFindByKds2(personInfo.attr, loginList, personList, kdspersonList, 0, ii,cyorder_saletype);
                                            isokpersonList = personInfo2.list;
                                            if (personInfo2.code != 999)
                                            {
                                                isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, persongoods1List, persongoods2List, persongoods3List, goods_id, gongcate2, method_name.ToString());
                                                if (isokpersonList.Count > 0 || ((Dictionary<string, object>)personInfo2.data)["kdsperson_isfinish"].ToString()=="0")
                                                {
                                                    personInfo.data = personInfo2.data;
                                                    break;
                                                }
                                            }
                                            else { 
                                                break;
                                            }
                                        }
                                    }
                                    if (isokpersonList.Count > 0)
                                    {
                                        // The cook with the fewest entries in cygongxuList is
                                        // chosen, and the first one wins a tie. For example,
                                        // counts 2, 0, 0 choose the second cook.
                                        var pc4 = 0;
                                        var pc3 = -1;
                                        for (var i1 = 0; i1 < isokpersonList.Count; i1++)
                                        {
                                            var pc = cygongxuList.FindAll(p => p["cygongxu_person"].ToString() == isokpersonList[i1]["person_id"].ToString()).Count;
                                            if (pc < pc3 || pc3 == -1)
                                            {
                                                pc3 = pc;
                                                pc4 = i1;
                                            }
                                        }
                                        cygongxu_person = isokpersonList[pc4]["person_id"];
                                        cygongxu_login = isokpersonList[pc4]["person_login"];
                                        cygongxu_gongxu = ((Dictionary<string, object>)personInfo.data)["kdsperson_gongxu"];     
                                    }
                                    else if(((Dictionary<string, object>)personInfo.data).Count > 0)
                                    {
                                        cygongxu_gongxu = ((Dictionary<string, object>)personInfo.data)["kdsperson_gongxu"];
                                    }
                                    // personListNotFinish is always false in this branch, so every
                                    // non-999 entry queues a task, even when no cook was found.
                                    if (!personListNotFinish)
                                    {
                                        //工序服务，制作菜单
                                        var cygongxu = new Dictionary<string, object>();
                                        cygongxu["cygongxu_company"] = company;
                                        cygongxu["cygongxu_store"] = store;
                                        cygongxu["cygongxu_cyorder"] = ts;
                                        cygongxu["cygongxu_cygoods"] = cygoodsid;
                                        cygongxu["cygongxu_cygoodsbianhao"] = cygoods_bianhao;
                                        cygongxu["cygongxu_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                                        cygongxu["cygongxu_numbe"] = cygoods_type == 1 ? item["goods_numbe"] : item["goods_numbeback"];
                                        cygongxu["cygongxu_numbetrue"] = cygoods_type == 1 ? item["goods_numbe"] : 0;
                                        cygongxu["cygongxu_unitnumbe"] = goods_numbetrue;
                                        cygongxu["cygongxu_step"] = ((Dictionary<string, object>)personInfo.data)["index"];

                                        cygongxu["cygongxu_person"] = cygongxu_person;
                                        cygongxu["cygongxu_login"] = cygongxu_login;
                                        cygongxu["cygongxu_gongxu"] = cygongxu_gongxu;
                                        // A task without a cook gets status 2; one with a cook
                                        // gets status 0 and counts toward cook load.
                                        cygongxu["cygongxu_statu"] = (cygongxu_person.ToString() == "0")?2:0;
                                        // A stub holding only the person id is appended so that
                                        // later lines in this request count this assignment when
                                        // balancing load.
                                        cygongxuList.Add(new Dictionary<string, object> { { "cygongxu_person", cygongxu_person } });
                                        cygongxuListAdd.Add(cygongxu);

                                        // Task fields are copied onto the dish row so the print
                                        // step after commit knows the cook, process and
                                        // quantities.
                                        cygoods["cygongxu_numbetrue"] = cygongxu["cygongxu_numbetrue"];
                                        cygoods["cygongxu_unitnumbe"] = cygongxu["cygongxu_unitnumbe"];
                                        cygoods["cygongxu_person"] = cygongxu["cygongxu_person"];            //成品外部 （1000）
                                        cygoods["cygongxu_login"] = cygongxu["cygongxu_login"];
                                        cygoods["cygongxu_gongxu"] = cygongxu["cygongxu_gongxu"];
                                        cygoods["cygongxu_gongxu2"] = 0;   //处理状态2表示已处理，0表示未处理;
                                        cygongxuListAdd2.Add(cygoods);
                                    }
                                }
                                else{
									personListNotFinish = true;
                                }
                                if ((personListNotFinish))
                                {
                                    // Only 999 entries reach this update; their rows are marked
                                    // done at once.
                                    call.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoodsid));
                                }
                                // A real cook is told about the new task; "0" means nobody was
                                // assigned.
                                if (cygongxu_login.ToString() != "0")
                                {
                                    if (loginlist.FindIndex(a => a == cygongxu_login.ToString()) == -1) //在没有这个用户的时候添加
                                    {
                                        loginlist.Add(cygongxu_login.ToString());  //提示
                                    }
                                }

                                
                                /**
                                 * tv叫菜机提示
                                 */
                                foreach (var loginInfo in kdslogin)  //匹配固定通知区域
                                {
                                    // Display devices are matched against the new row's own sale
                                    // type, area and station; new dishes add login ids only and no
                                    // textList entry.
                                    if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoods["cygoods_saletype"].ToString() + ",")))
                                    {
                                        if ((loginInfo["login_areas"].ToString() == "" || cygoods["cygoods_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + cygoods["cygoods_area"] + ","))
                                        {
                                            if ((loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoods["cygoods_kds"].ToString() + ",")))//匹配kds档口
                                            {
                                                if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1) //在没有这个用户的时候添加
                                                {
                                                    tvloginlist.Add(loginInfo["login_id"].ToString());  //提示
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                        else if(cygoods_type == 2)
                        {
                            //查找退菜源参数
                            var cygoodsInfoIndex2 = cygoodsList.FindIndex(a => a["cygoods_idapi"].ToString() == item["sc_id_back"].ToString() && Convert.ToDecimal(a["cygoods_numbetrue"])>0 && Convert.ToInt16(a["cygoods_type"])==1);
                            // A return applies to the row named by sc_id_back that is type 1 and
                            // still has a positive quantity; otherwise the line is ignored.
                            if (cygoodsInfoIndex2>-1)
                            {
                                var cygoods_goodsbianhao = cygoodsList[cygoodsInfoIndex2]["cygoods_goodsbianhao"].ToString();
                                List<Dictionary<string, object>> cygoodsList2 = cygoodsList.FindAll(a=>a["cygoods_goodsbianhao"].ToString() == cygoods_goodsbianhao && Convert.ToDecimal(a["cygoods_numbetrue"])>0 && Convert.ToInt16(a["cygoods_type"]) == 1);
                                
                                for (int j = 0; j < cygoodsList2.Count; j++)
                                {
                                    var cygoods_id = cygoodsList2[j]["cygoods_id"].ToString();
                                    // The in-memory quantity is reduced along with the database,
                                    // so a later return in the same request sees it. For example,
                                    // 3 minus 1 leaves 2, and a row that reaches 0 drops out of
                                    // the next match.
                                    cygoodsList2[j]["cygoods_numbetrue"] = Convert.ToDecimal(cygoodsList2[j]["cygoods_numbetrue"]) - Convert.ToDecimal(item["goods_numbeback"]);
                                    var numberadd = call.ExecuteNonQuery("update db_cygoods set cygoods_numbetrue=cygoods_numbetrue-@cygoods_numbeback,cygoods_unitnumbe=@cygoods_unitnumbe where cygoods_id=@cygoods_id",
                                        DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygoods_id),
                                        DBHelper.CreateParameter("cygoods_numbeback", DbType.Decimal, item["goods_numbeback"]),
                                        DBHelper.CreateParameter("cygoods_unitnumbe", DbType.Decimal, goods_numbetrue)
                                    );
                                    var cygongxuTable = call.ExecuteReader(
                                        "update db_cygongxu set cygongxu_numbetrue=cygongxu_numbetrue-@cygongxu_numbeback,cygongxu_unitnumbe=@cygongxu_unitnumbe output inserted.cygongxu_id,inserted.cygongxu_person,inserted.cygongxu_login,inserted.cygongxu_gongxu,inserted.cygongxu_step,inserted.cygongxu_statu where cygongxu_cygoods=@cygongxu_cygoods",
                                        DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cygoods_id),
                                        DBHelper.CreateParameter("cygongxu_numbeback", DbType.Decimal, item["goods_numbeback"]),
                                        DBHelper.CreateParameter("cygongxu_unitnumbe", DbType.Decimal, goods_numbetrue)
                                    );
                                    foreach (DataRow cygongxuInfo in cygongxuTable.Rows)
                                    {
                                        if (cygongxuInfo["cygongxu_statu"].ToString() == "0") //如果任务已经在制作中
                                        {
                                            // The returned quantity is written onto the first open
                                            // task so its cook sees it, and only that task's cook
                                            // is notified.
                                            call.ExecuteReader(
                                                "update db_cygongxu set cygongxu_numbebackongx=@cygongxu_numbebackongx where cygongxu_id=@cygongxu_id",
                                                DBHelper.CreateParameter("cygongxu_id", DbType.Int32, cygongxuInfo["cygongxu_id"]),
                                                DBHelper.CreateParameter("cygongxu_numbebackongx", DbType.Decimal, item["goods_numbeback"])
                                            );
                                            var login = cygongxuInfo["cygongxu_login"].ToString();
                                            if (login != "0")
                                            {
                                                if (loginlist.FindIndex(a => a == login.ToString()) == -1) //在没有这个用户的时候添加
                                                {
                                                    loginlist.Add(login.ToString());  //提示
                                                }
                                            }
                                            var goodsvideo = 1;
                                            var loginIndex = loginList.FindIndex(a => a["login_id"].ToString() == login);
                                            if (loginIndex > -1)
                                            {
                                                var loginkdsset = loginList[loginIndex]["login_kdsset"].ToString().Split('@');
                                                if (loginkdsset.Length > 8)
                                                {
                                                    goodsvideo = Convert.ToInt16(loginkdsset[8]);
                                                }
                                            }
                                            textList.Add(new Dictionary<string, object>
                                            {
                                                { "areanameold", cygoodsList2[j]["cygoods_areaname"] },
                                                { "areaname", cygoodsList2[j]["cygoods_areaname"] },
                                                { "goodsname", cygoodsList2[j]["cygoods_goodsname"] },
                                                { "login", login },
                                                {"goodsvideo",goodsvideo },  //商品视频切换动作；如果是本人的，才能选择视频切换,1 更换区域，2 换服务方式  (0 未打开酒水，1 更换商品， 2 商品下线， 3 商品重量变化， 4 商品报价变化，5 商品出菜， 6 订单强制出菜)
                                            });
                                            break;
                                        }
                                    }
                                    
                                }
                                // Devices are matched against the row that sc_id_back pointed to,
                                // followed by one "-1" entry for the return.
                                foreach (var loginInfo in kdslogin)  //匹配固定通知区域
                                {
                                    if ((loginInfo["login_saletype"].ToString() == "" || loginInfo["login_saletype"].ToString().Contains("," + cygoodsList[cygoodsInfoIndex2]["cygoods_saletype"].ToString() + ",")))
                                    {
                                        if ((loginInfo["login_areas"].ToString() == "" || cygoodsList[cygoodsInfoIndex2]["cygoods_area"].ToString() == "0") || loginInfo["login_areas"].ToString().Contains("," + cygoodsList[cygoodsInfoIndex2]["cygoods_area"] + ","))
                                        {
                                            if ((loginInfo["login_kds"].ToString() == "" || loginInfo["login_kds"].ToString().Contains("," + cygoodsList[cygoodsInfoIndex2]["cygoods_kds"].ToString() + ",")))//匹配kds档口
                                            {
                                                if (tvloginlist.FindIndex(a => a == loginInfo["login_id"].ToString()) == -1) //在没有这个用户的时候添加
                                                {
                                                    tvloginlist.Add(loginInfo["login_id"].ToString());  //提示
                                                }
                                                var goodsvideo = 1;
                                                var index = loginInfo["login_kdsset"].ToString().Split('@');
                                                if (index.Length > 8)
                                                {
                                                    goodsvideo = Convert.ToInt16(index[8]);
                                                }
                                                textList.Add(new Dictionary<string, object>
                                                {
                                                    { "areanameold", cygoodsList[cygoodsInfoIndex2]["cygoods_areaname"] },
                                                    { "areaname", cygoodsList[cygoodsInfoIndex2]["cygoods_areaname"] },
                                                    { "goodsname", cygoodsList[cygoodsInfoIndex2]["cygoods_goodsname"] },
                                                    { "login", loginInfo["login_id"].ToString() },
                                                    {"goodsvideo",goodsvideo},  //商品视频切换动作；如果是本人的，才能选择视频切换 (0 未打开酒水，1 更换商品， 2 商品下线， 3 商品重量变化， 4 商品报价变化，5 商品出菜， 6 订单强制出菜)
                                    });
                                            }
                                        }
                                    }
                                }
                                //订单第一判断语句
                                textList.Add(new Dictionary<string, object>
                                {
                                    { "areanameold", cygoodsList[cygoodsInfoIndex2]["cygoods_areaname"] },
                                    { "areaname", cygoodsList[cygoodsInfoIndex2]["cygoods_areaname"] },
                                    { "goodsname", cygoodsList[cygoodsInfoIndex2]["cygoods_goodsname"] },
                                    { "login", "-1" },
                                    {"goodsvideo",1 },  //商品视频切换动作；如果是本人的，才能选择视频切换
                                });
                            }
                        }
                    }
                }

                // The sequencing pass runs only for 点单 and 加单 orders with dish lines; it orders
                // every dish of the order, not just the new ones.
                if (list.Count > 0 &&( ordertype == "点单" || ordertype == "加单"))
                {
                    // Sorted by serve time (held dishes count as now), then by configured
                    // sequence, then by id. Loaded and new rows are ordered together, and
                    // placeholders with id 0 sort first among equal times.
                    cygoodsList = cygoodsList.OrderBy(a => a["cygoods_servewaydate"] == DBNull.Value?DateTime.Now: Convert.ToDateTime(a["cygoods_servewaydate"])).ThenBy(a => Convert.ToInt16(a["cygoods_shunxu"])).ThenBy(a => Convert.ToInt32(a["cygoods_id"])).ToList();
                    var shunxutrue = 0;
                    var shunxutrue2 = 0;
                    var aa= 0;
                    var cckk = 0;
                    string cyorder = "";
                    
                    List<IDbDataParameter> cyorderParameter = new List<IDbDataParameter>();
                    foreach (var info in cygoodsList)
                    {
                        aa++;
                        var shunxutrue3 = 0;
                        // Positive sequences are numbered 1, 2, 3 in sorted order, and cckk
                        // becomes that number times cc_time. For example, three such dishes with
                        // cc_time 5 leave cckk at 15.
                        if (Convert.ToInt16(info["cygoods_shunxu"]) > 0)  //上午本来就有顺序的头盘之类的，就是前面上的
                        {
                            shunxutrue++;
                            shunxutrue3 = shunxutrue;
                            cckk = shunxutrue3*cc_time;
                            call.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, info["cygoods_id"]), DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, shunxutrue3));
                        }
                        else if (Convert.ToInt16(info["cygoods_shunxu"]) == -1)   //上饮品的最先
                        {
                            // Every sequence -1 dish gets sequence 1 and areacate_time 10; dishes
                            // with sequence 0 keep shunxutrue3 at 0 and are not updated.
                            shunxutrue2++;
                            shunxutrue3 = 1;
                            call.ExecuteNonQuery("update db_cygoods set cygoods_shunxutrue=@cygoods_shunxutrue,cygoods_areacatetime=10 where cygoods_id=@cygoods_id", DBHelper.CreateParameter("cygoods_id", DbType.Int32, info["cygoods_id"]), DBHelper.CreateParameter("cygoods_shunxutrue", DbType.Int16, shunxutrue3));
                        }
                        // Only rows added in this request carry goods_timestr, so only their
                        // queued tasks get timing; loaded rows are sequenced without it.
                        if (info.ContainsKey("goods_timestr"))
                        {
                            var indexadd = cygongxuListAdd.FindIndex(a => a["cygongxu_cygoods"].ToString() == info["cygoods_id"].ToString());
                            if (indexadd > -1)
                            {
                                //固定时间
                                var gongxu_type = 0;
                                var gongxuIndex = gongxuList.FindIndex(a => a["gongxu_id"].ToString() == cygongxuListAdd[indexadd]["cygongxu_gongxu"].ToString());
                                if (gongxuIndex > -1)
                                {
                                    gongxu_type = Convert.ToInt16(gongxuList[gongxuIndex]["gongxu_type1"]);
                                }
                                // The timing factor is the sequence number for processes with
                                // gongxu_type1 1; otherwise it is 1 when the dish has a sequence
                                // and 0 when it does not.
                                cygongxuListAdd[indexadd] = KdsBLL.CreateCygongxuInfo(cygongxuListAdd[indexadd], info["cygoods_serveway"].ToString(), info["goods_timestr"].ToString(), info["goods_pointstr"].ToString(), gongxu_type == 1 ? shunxutrue3 : shunxutrue3 == 0 ? 0 : 1);
                            }
                        }
                    }
                    // When no dish has a positive sequence or cc_time is 0, the order time falls
                    // back to the header's cyorder_time or the area's time, and then to the
                    // store's store_cyordertime.
                    if (cckk == 0)
                    {
                        cckk = cc_time2;
                    }
                    if (cckk == 0)
                    {
                        cckk = Convert.ToInt16(storeInfo["store_cyordertime"]);
                    }

                    cyorderParameter.Add(CyriFen.DBHelper.CreateParameter("cyorder_id", DbType.Int32, ts));
                    cyorderParameter.Add(CyriFen.DBHelper.CreateParameter("cyorder_time", DbType.Int16, cckk));
                    
                    // The order's first serve time is set from list[0]'s create_time only when
                    // still unset and some inserted dish (id above 0) with sequence 0 or more is
                    // not held.
                    if (cyorder_servewaydate == DBNull.Value && cygoodsList.FindIndex(a => Convert.ToInt32(a["cygoods_id"]) > 0 && Convert.ToInt16(a["cygoods_shunxu"]) > -1 && a["cygoods_serveway"].ToString() != "1" ) > -1)
                    {
                        cyorder_servewaydate = list[0]["create_time"];
                        cyorder = ",cyorder_servewaydate=@cyorder_servewaydate";
                        cyorderParameter.Add(CyriFen.DBHelper.CreateParameter("cyorder_servewaydate", DbType.DateTime, list[0]["create_time"]));
                    }
                    // The optional clause is a fixed string chosen in code; all values still
                    // travel as parameters.
                    call.ExecuteNonQuery("update db_cyorder set cyorder_time=@cyorder_time" + cyorder + " where cyorder_id=@cyorder_id", cyorderParameter.ToArray());



                    // Queued tasks are inserted only in this pass, so tasks built for other order
                    // types are not written.
                    if (cygongxuListAdd.Count > 0)
                    {
                        call.Inserts(cygongxuListAdd, "db_cygongxu");
                    }
                }
                // One commit covers transfers, table changes, starts, rushes, dish changes,
                // returns and sequencing; any exception before it rolls all of them back.
                call.TSCommit();


                var timespan = (DateTime.Now - time1).TotalMilliseconds;
                // The logged count is the number of start lines when there are any, otherwise the
                // number of dish lines.
                var count1= list3 != null && list3.Count > 0?list3.Count:list.Count();
                logTime = logTime + DateTime.Now.ToString("mm:ss.fff") + "完成"+ timespan.ToString("F0") + " | " + ordertype + ":" + count1 + " | ordertc:"+storeInfo["store_name"].ToString();
                if (timespan > 2000)
                {
                    CyriFen.Log.WriteSysLog(logTime);
                }
            }
            catch (Exception ex)
            {
                // The partial timing marks are logged before the exception, showing which stage
                // was reached.
                CyriFen.Log.WriteSysLog(logTime);
                int count1 = list3 != null && list3.Count > 0 ? list3.Count : list.Count();
                CyriFen.Log.WriteSysLog("42005\t" + ex.ToString() + "|" + storeInfo["store_name"].ToString() + " | " + ordertype + ":" + count1);
                call.TSRollback();
                responseData["code"] = "42005";
                responseData["message"] = "API网关调用接口失败";
                requestStr = JsonConvert.SerializeObject(responseData);
                return requestStr;
            }
            /*档口通知打印*/
            try
            {
                // Printing runs after the commit, so an exception here returns 42005 while every
                // database change made above remains.
                foreach (var info in cygongxuListAdd2)
                {
                    var printlist = KdsBLL.PrintSearch(companyIndex, company, store, info,1);
                    if (printlist.Count > 0)
                    {
                        // The print code is the dish id passed through fillZero with width 8;
                        // process and cook names are added when found, and the second names are
                        // left empty.
                        info["code"] = CyriFen.Utils.fillZero(info["cygoods_id"].ToString(), 8);
                        info["url"] = "";
                        info["printtype"] = "1";
                        info["printlist"] = printlist;
                        var gongxuInfoIndex = gongxuList.FindIndex(d => d["gongxu_id"].ToString() == info["cygongxu_gongxu"].ToString());
                        if (gongxuInfoIndex > -1)
                        {
                            info["gongxu_name"] = gongxuList[gongxuInfoIndex]["gongxu_name"];
                        }
                        info["gongxu_name2"] = "";
                        var personInfoIndex = personList.FindIndex(d => d["person_id"].ToString() == info["cygongxu_person"].ToString());
                        if (personInfoIndex > -1)
                        {
                            info["person_name"] = personList[personInfoIndex]["person_name"];
                        }
                        info["person_name2"] = "";
                        callgongxuList.Add(info);
                    }
                }

                // Start orders also get one combined print entry listing every started dish,
                // titled with the area name kept in message.
                if (ordertype == "起菜单" || ordertype == "类别起菜单" || ordertype == "整桌起菜")
                {
                    var queryList2 = KdsBLL.PrintSearch2(companyIndex, company, store, qicaiList);
                    if (queryList2.Count > 0)
                    {
                        Dictionary<string, object> gongxuInfo2 = new Dictionary<string, object>();
                        gongxuInfo2["code"]= "";
                        gongxuInfo2["url"] = "";
                        gongxuInfo2["printtype"] = "2";
                        gongxuInfo2["cygoods_areaname"] = message;
                        gongxuInfo2["printlist"] = queryList2;
                        callgongxuList.Add(gongxuInfo2);
                    }
                }
                // On success the reply carries textlist, both login lists and gongxulist, and the
                // message is 同步成功 followed by num.
                responseData["num2"] = num2;
                responseData["textlist"] = textList;
                responseData["loginlist"] = loginlist;
                responseData["tvloginlist"] = tvloginlist;
                responseData["gongxulist"] = callgongxuList;
                responseData["message"] = "同步成功"+num;
                requestStr = JsonConvert.SerializeObject(responseData);
            }
            catch (Exception ex)
            {
                // A print failure keeps the default empty lists out of the reply and reports
                // 42005.
                CyriFen.Log.WriteSysLog("42005\t"+ex.ToString()+"|"+ store);
                responseData["code"] = "42005";
                responseData["message"] = "API网关调用接口失败";
                requestStr = JsonConvert.SerializeObject(responseData);
            }
            // requestStr now holds the serialized reply, either success or the 42005 set in the
            // print catch.
            return requestStr;
        }
    }
}
