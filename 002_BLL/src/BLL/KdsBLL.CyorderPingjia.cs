/*
 * Reads, finishes and rates kitchen orders, and picks the printers a print job should go to. The
 * page and select methods share one pattern: an optional session check, a WHERE clause built by
 * CyorderWhere or CygongxuWhere, then a nolock query over joined tables through PageHelp or
 * DALHelp. CyorderFinish and CygoodsPingjia each write through one TSHelper transaction,
 * committing on success and logging and rolling back on any exception. PrintSearch and
 * PrintSearch2 load a store's enabled printers, print templates and template rules, test the rules
 * against one record or a list of goods, and return printer rows merged with the settings of each
 * template that passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using CyriFen;
using System.Data;

namespace BLL {
    public partial class KdsBLL {
        /// <summary>
        /// Returns one page of orders joined with their store and person names. When sessionid is
        /// empty the authorization check is skipped entirely; otherwise a nonzero code from
        /// CheckUserAuthorization is copied with its message onto the PageModel and returned before
        /// any query runs.
        /// </summary>
        public static PageModel CyorderPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid, int pagetype = 2) {
            PageModel returnObjOut = new PageModel();
            ReturnModel returnObj = new ReturnModel();
            if (sessionid != "") {
                BLLBase bLL = new BLLBase(datas_index);
                returnObj = bLL.CheckUserAuthorization(sessionid);
                var loginInfo = bLL.loginInfo;
                if (returnObj.code != 0) {
                    returnObjOut.code = returnObj.code;
                    returnObjOut.msg = returnObj.msg;
                    return returnObjOut;
                }
            }
            // The clause and its parameter list come from the same WhereModel and are passed
            // together to PageSelectBy below.
            WhereModel whereModel = CyorderWhere(whereObj);
            // Every table is read with nolock, so a page can include rows from transactions that
            // have not committed yet, such as a CyorderFinish still in progress.
            string tablename = @"db_cyorder with (nolock) left join db_store with (nolock) on store_id=cyorder_store left join db_person with (nolock) on person_id=cyorder_person";
            // cyorder_timetrue is the minutes from cyorder_servewaydate to cyorder_fdatetrue,
            // rounded up: 61 seconds gives 61/60 = 1.02, ceiling 2. cyorder_chaotime applies the
            // same rounding to the time past cyorder_fdate, and is 0 when the order finished on or
            // before it: 150 seconds late gives 2.5, ceiling 3. The float cast stops the division
            // from truncating before CEILING is applied.
            string fieldstr = "cyorder_id,cyorder_company,cyorder_store,cyorder_statu,cyorder_adddate,cyorder_servewaydate,cyorder_fdate,cyorder_fdatetrue,cyorder_areaname,cyorder_areaname2,cyorder_areaparent,cyorder_renshu,cyorder_saletype,cyorder_person,person_name,store_name,cyorder_idapi,cyorder_time,CEILING(CAST(DATEDIFF(ss,cyorder_servewaydate,cyorder_fdatetrue) as float) / 60) as cyorder_timetrue,case when DATEDIFF(ss,cyorder_fdate,cyorder_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cyorder_fdate,cyorder_fdatetrue) as float) / 60) else 0 end as cyorder_chaotime";
            string key = "cyorder_id";
            string keyValues = "";
            Dictionary<string, string> sumInfo = new Dictionary<string, string> { };
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.Pagetype = pagetype;
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(whereModel.where, tablename, fieldstr, orderStr, sumInfo, key, keyValues, whereModel.para.ToArray());

            returnObjOut.code = 0;
            returnObjOut.msg = "";
            // PageIndex is read back from pageHelp after the query instead of echoing page, so
            // whatever index PageHelp ends on is what the caller gets.
            returnObjOut.page = pageHelp.PageIndex;
            returnObjOut.count = pageHelp.RecordCount;
            returnObjOut.list = pageHelp.rows;
            returnObjOut.data = pageHelp.SumInfo;
            return returnObjOut;
        }
        /// <summary>
        /// Same filter, tables and computed minute columns as CyorderPage, but every matching row
        /// goes into list, with no paging and no count.
        /// </summary>
        public static ReturnModel CyorderSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid) {
            ReturnModel returnObj = new ReturnModel();
            if (sessionid != "") {
                BLLBase bLL = new BLLBase(datas_index);
                returnObj = bLL.CheckUserAuthorization(sessionid);
                var loginInfo = bLL.loginInfo;
                if (returnObj.code != 0) {
                    return returnObj;
                }
            }
            WhereModel whereModel = CyorderWhere(whereObj);
            string tablename = @"db_cyorder with (nolock) left join db_store with (nolock) on store_id=cyorder_store left join db_person with (nolock) on person_id=cyorder_person";
            string fieldstr = "cyorder_id,cyorder_company,cyorder_store,cyorder_statu,cyorder_adddate,cyorder_servewaydate,cyorder_fdate,cyorder_fdatetrue,cyorder_areaname,cyorder_areaname2,cyorder_areaparent,cyorder_renshu,cyorder_saletype,cyorder_person,person_name,store_name,cyorder_idapi,cyorder_time,CEILING(CAST(DATEDIFF(ss,cyorder_servewaydate,cyorder_fdatetrue) as float) / 60) as cyorder_timetrue,case when DATEDIFF(ss,cyorder_fdate,cyorder_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cyorder_fdate,cyorder_fdatetrue) as float) / 60) else 0 end as cyorder_chaotime";
            returnObj.list = DALHelp.SelectBy(datas_index, whereModel.where, tablename, fieldstr, orderStr, whereModel.para.ToArray());
            returnObj.code = 0;
            returnObj.msg = "";
            return returnObj;
        }
        /// <summary>
        /// Loads the orders for a kitchen display in list and the goods for the same store and date
        /// range in list2. whereObj must hold cyorder_store, startdate and enddate; if one of them
        /// is missing, a KeyNotFoundException is thrown before any query runs.
        /// </summary>
        public static ReturnModel CyorderSelectByKds(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid) {
            ReturnModel returnObj = new ReturnModel();
            if (sessionid != "") {
                BLLBase bLL = new BLLBase(datas_index);
                returnObj = bLL.CheckUserAuthorization(sessionid);
                var loginInfo = bLL.loginInfo;
                if (returnObj.code != 0) {
                    return returnObj;
                }
            }
            // The store and date values are copied under goods names for the second query, which
            // also gets a datefield entry of cygoods_adddate.
            Dictionary<string, object> whereObj2 = new Dictionary<string, object> { };
            whereObj2["cygoods_store"] = whereObj["cyorder_store"];
            whereObj2["startdate"] = whereObj["startdate"];
            whereObj2["enddate"] = whereObj["enddate"];
            whereObj2["datefield"] = "cygoods_adddate";
            // The order query itself still uses the caller's unchanged whereObj.
            WhereModel whereModel = CyorderWhere(whereObj);
            string tablename = @"db_cyorder with (nolock) left join db_person with (nolock) on person_id=cyorder_person";
            string fieldstr = "cyorder_adddate,cyorder_saletype,cyorder_servewaydate,cyorder_time,cyorder_area,cyorder_areaname,cyorder_areaparent,cyorder_id,cyorder_person,person_name";
            returnObj.list = DALHelp.SelectBy(datas_index, whereModel.where, tablename, fieldstr, orderStr, whereModel.para.ToArray());
            // The goods come back ordered by cygoods_adddate and only their list is kept; an empty
            // sessionid is passed to that call.
            returnObj.list2 = CygoodsSelectByKds(datas_index, whereObj2, "order by cygoods_adddate", "").list;
            returnObj.code = 0;
            returnObj.msg = "";
            return returnObj;
        }
        //订单台面全部完成
        public static ReturnModel CyorderFinish(int datas_index, string store_id, string cyorder_id, string cyorder_person) {
            // Marks an order, its open work steps and its open goods as finished in one
            // transaction, and returns in liststr the distinct cygongxu_login values of the steps
            // it closed. No session is checked here. An empty result from SelectOne means the
            // order id does not exist.
            ReturnModel returnObj = new ReturnModel();
            Dictionary<string, object> cyorderInfo = DALHelp.SelectOne(datas_index, "select top 1 cyorder_id,cyorder_area,cyorder_saletype,cyorder_person from db_cyorder where cyorder_id=@cyorder_id",
                new IDbDataParameter[] { DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorder_id) });
            if (cyorderInfo.Count == 0) {
                returnObj.code = -1;
                returnObj.msg = "订单不存在！";
                return returnObj;
            }
            // Only an order whose cyorder_person is 0 may be finished. The update below writes the
            // caller's person into that column, which is why a second call on the same order stops
            // here with the already-cleared message.
            if (cyorderInfo["cyorder_person"].ToString() != "0") {
                returnObj.code = -1;
                returnObj.msg = "订单已经清台！";
                return returnObj;
            }
            List <string> loginarr = new List<string> { };
            TSHelper tsHelper = new TSHelper(datas_index);
            try {
                // The OUTPUT clause returns cygongxu_login for each step this statement moves from
                // status 0 to 1, so steps finished earlier contribute no login. All three updates
                // share tsHelper's transaction and commit together.
                List<Dictionary<string, object>> cygongxulist2 = tsHelper.Selects("update db_cygongxu set cygongxu_statu=1,cygongxu_fdatetrue=getdate() output inserted.cygongxu_login where cygongxu_cyorder=@cygongxu_cyorder and cygongxu_statu=0",
                    new IDbDataParameter[] { DBHelper.CreateParameter("cygongxu_cyorder", DbType.Int32, cyorderInfo["cyorder_id"]) });
                // Only goods still at status 0 get a finish time, so finish times recorded earlier
                // are kept.
                tsHelper.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_cyorder=@cygoods_cyorder and cygoods_statu=0",
                    new IDbDataParameter[] { DBHelper.CreateParameter("cygoods_cyorder", DbType.Int32, cyorderInfo["cyorder_id"]) });
                // The order row is matched by id alone and gets status 1, the current time as its
                // finish time, and the clearing person.
                tsHelper.ExecuteNonQuery("update db_cyorder set cyorder_statu=1,cyorder_fdatetrue=getdate(),cyorder_person=@cyorder_person where cyorder_id=@cyorder_id",
                    new IDbDataParameter[] { DBHelper.CreateParameter("cyorder_id", DbType.Int32, cyorderInfo["cyorder_id"]), DBHelper.CreateParameter("cyorder_person", DbType.Int32, cyorder_person) });
                // Logins are de-duplicated with a linear search that keeps first-seen order: step
                // rows with logins 5, 5 and 9 give liststr [5, 9].
                foreach (Dictionary<string, object> item in cygongxulist2) {
                    string login = item["cygongxu_login"].ToString();
                    if (loginarr.FindIndex(a => a == login) == -1) {
                        loginarr.Add(login.ToString());
                    }
                }
                returnObj.liststr = loginarr;
                // liststr is assigned before the commit; if the commit throws, the catch returns
                // code -1 with this list still attached.
                tsHelper.TSCommit();
            }catch(Exception ex) {
                // The cyorder_id prefix ties the logged exception to its order; the rollback then
                // undoes whichever of the three updates had already run.
                Log.WriteSysLog(cyorder_id + "|" + ex.ToString());
                tsHelper.TSRollback();
                returnObj.code = -1;
                returnObj.msg = "系统错误";
                return returnObj;
            }
            returnObj.code = 0;
            returnObj.msg = "操作成功";
            return returnObj;
        }

        /// <summary>
        /// Pages over work-step rows with their goods name and area, the person and store names,
        /// and the rating and rating memo stored on each step. No column is selected from the
        /// db_gongxu join, but it makes that table's columns available to the CygongxuWhere clause.
        /// </summary>
        public static PageModel CypingjiaPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid, int pagetype = 2) {
            PageModel returnObjOut = new PageModel();
            ReturnModel returnObj = new ReturnModel();
            if (sessionid != "") {
                BLLBase bLL = new BLLBase(datas_index);
                returnObj = bLL.CheckUserAuthorization(sessionid);
                var loginInfo = bLL.loginInfo;
                if (returnObj.code != 0) {
                    returnObjOut.code = returnObj.code;
                    returnObjOut.msg = returnObj.msg;
                    return returnObjOut;
                }
            }
            WhereModel whereModel = CygongxuWhere(whereObj);
            string fieldstr = "cygongxu_id,cygongxu_adddate,cygongxu_statu,cygongxu_pingjia,cygongxu_pingjiamemo,cygoods_goodsname,cygoods_areaname,person_name,store_name";
            string tablename = @"db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu left join db_store with (nolock) on store_id=cygongxu_store";
            string key = "cygongxu_id";
            string keyValues = "";
            Dictionary<string, string> sumInfo = new Dictionary<string, string> { };
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.Pagetype = pagetype;
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(whereModel.where, tablename, fieldstr, orderStr, sumInfo, key, keyValues, whereModel.para.ToArray());

            returnObjOut.code = 0;
            returnObjOut.msg = "";
            returnObjOut.page = pageHelp.PageIndex;
            returnObjOut.count = pageHelp.RecordCount;
            returnObjOut.list = pageHelp.rows;
            returnObjOut.data = pageHelp.SumInfo;
            return returnObjOut;
        }
        /// <summary>
        /// Unpaged form of CypingjiaPage over the same joins and columns; every match goes into
        /// list.
        /// </summary>
        public static ReturnModel CypingjiaSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid) {
            ReturnModel returnObj = new ReturnModel();
            if (sessionid != "") {
                BLLBase bLL = new BLLBase(datas_index);
                returnObj = bLL.CheckUserAuthorization(sessionid);
                var loginInfo = bLL.loginInfo;
                if (returnObj.code != 0) {
                    return returnObj;
                }
            }
            WhereModel whereModel = CygongxuWhere(whereObj);
            string fieldstr = "cygongxu_id,cygongxu_adddate,cygongxu_statu,cygongxu_pingjia,cygongxu_pingjiamemo,cygoods_goodsname,cygoods_areaname,person_name,store_name";
            string tablename = @"db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu left join db_store with (nolock) on store_id=cygongxu_store";
            returnObj.list = DALHelp.SelectBy(datas_index, whereModel.where, tablename, fieldstr, orderStr, whereModel.para.ToArray());
            returnObj.code = 0;
            returnObj.msg = "";
            return returnObj;
        }
        //评价
        public static ReturnModel CygoodsPingjia(int datas_index, Dictionary<string, object> info, string sessionid) {
            // Saves a goods rating. It then copies cygoods_pingjia and cygoods_pingjiamemo onto
            // each step of that goods whose step definition has gongxu_type 2, all in one
            // transaction. info is passed whole to tsHelper.Update, with cygoods_id as the key
            // column.
            ReturnModel returnObj = new ReturnModel();
            if (sessionid != "") {
                BLLBase bLL = new BLLBase(datas_index);
                returnObj = bLL.CheckUserAuthorization(sessionid);
                var loginInfo = bLL.loginInfo;
                if (returnObj.code != 0) {
                    return returnObj;
                }
            }
            // info["cygoods_id"] is read here, before the try, so a missing id throws to the
            // caller instead of producing the -1 result.
            Dictionary<string, object> oldInfo = DALHelp.SelectKey(datas_index, "cygoods_id", info["cygoods_id"].ToString(), "db_cygoods with (nolock)", "cygoods_company,cygoods_pingjia");
            // The matching steps are read before the transaction opens. The gongxu_type=2
            // condition drops any step with no matching db_gongxu row, despite the left join.
            List<Dictionary<string, object>> gongxulist = DALHelp.Selects(datas_index, "select cygongxu_id from db_cygongxu with (nolock) left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and gongxu_type=2",
                new IDbDataParameter[] { DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, info["cygoods_id"]) });
            TSHelper tsHelper = new TSHelper(datas_index);
            try {
                tsHelper.Update(info, "db_cygoods", "cygoods_id");
                List<Dictionary<string, object>> infoList2 = new List<Dictionary<string, object>> { };
                // Builds one update dictionary per step. If cygoods_pingjia or cygoods_pingjiamemo
                // is missing, the throw happens here inside the try and rolls back the goods
                // update. When no steps match, an empty list goes to Updates.
                foreach (Dictionary<string, object> two in gongxulist) {
                    Dictionary<string, object> infotemp2 = new Dictionary<string, object> { };
                    infotemp2["cygongxu_id"] = two["cygongxu_id"];
                    infotemp2["cygongxu_pingjia"] = info["cygoods_pingjia"];
                    infotemp2["cygongxu_pingjiamemo"] = info["cygoods_pingjiamemo"];
                    infoList2.Add(infotemp2);
                }
                tsHelper.Updates(infoList2, "db_cygongxu", "cygongxu_id");
                tsHelper.TSCommit();
            }catch(Exception ex) {
                // The rollback covers the goods update as well as any step updates that ran before
                // the failure.
                tsHelper.TSRollback();
                Log.WriteSysLog(ex.ToString());
                returnObj.code = -1;
                returnObj.msg = "系统错误";
                return returnObj;
            }
            returnObj.code = 0;
            returnObj.msg = "操作成功";
            return returnObj;
        }

        /*打印机搜索
         *打印机搜索
         printtype=1：打印订单，3：补打 */
        public static List<Dictionary<string, object>> PrintSearch(int datas_index, string company_id, string store_id, Dictionary<string, object> info, int printtype = 1) {
            // Returns the printers that should print one record. Each enabled template of the
            // store other than printd_type 2 has its rules tested against info. When all of a
            // template's rules pass, every enabled printer that lists that template gets a copy of
            // its row, carrying the template's print settings.
            List<Dictionary<string, object>> listpri = new List<Dictionary<string, object>> { };
            /**
             * info中包含:
             * cygongxu_gongxu、cygongxu_gongxu2、cygongxu_person、cygongxu_person2、
             * cygoods_kds、cygongxu_login、cygongxu_login2、cygoods_serveway、
             * cygoods_type、cygoods_saletype、cygoods_area
             * **/
            List<Dictionary<string, object>> printlist = DALHelp.Selects(datas_index, "select print_ip,print_port,print_printd,print_type from db_print with (nolock) where print_store=@print_store and print_isok=1 order by print_id asc",
                        new IDbDataParameter[] { DBHelper.CreateParameter("print_store", DbType.Int32, store_id) });
            List<Dictionary<string, object>> printdlist = DALHelp.Selects(datas_index, "select printd_id,printd_times,printd_type,printd_iscode,printd_ishead,printd_isfoot from db_printd with (nolock) where printd_store=@printd_store and printd_isok=1 and printd_type<>2 order by printd_id asc",
                        new IDbDataParameter[] { DBHelper.CreateParameter("printd_store", DbType.Int32, store_id) });
            // All of the store's rule rows are loaded once, in pditem_id order, and grouped per
            // template in memory.
            List<Dictionary<string, object>> pditemlist = DALHelp.Selects(datas_index, "select pditem_printd,pditem_field,pditem_type,pditem_value1,pditem_value2,pditem_value3 from db_pditem with (nolock) where pditem_store=@pditem_store order by pditem_id asc",
                        new IDbDataParameter[] { DBHelper.CreateParameter("pditem_store", DbType.Int32, store_id) });
            foreach (var printdInfo in printdlist) {
                // A template with no rules is skipped, so here only templates with at least one
                // rule can select a printer.
                List<Dictionary<string, object>> pditemarr = pditemlist.FindAll(a => a["pditem_printd"].ToString() == printdInfo["printd_id"].ToString());
                if (pditemarr.Count == 0) {
                    continue;
                }
                // bres starts true and any failing rule sets it false. The loop stops at the first
                // failure, so a template's rules must all pass and are checked in pditem_id order.
                bool bres = true;
                int j = 0;
                foreach (Dictionary<string, object> pditem in pditemarr) {
                    j++;
                    string itemfield = pditem["pditem_field"].ToString();
                    int itemtype = Convert.ToInt16(pditem["pditem_type"]);
                    // Only pditem_value3 is used by the matching below. The substring test only
                    // works when it is wrapped in commas.
                    string itemvalue1 = pditem.ContainsKey("pditem_value1") ? pditem["pditem_value1"].ToString() : "";
                    string itemvalue2 = pditem.ContainsKey("pditem_value2") ? pditem["pditem_value2"].ToString() : "";
                    string itemvalue3 = pditem.ContainsKey("pditem_value3") ? pditem["pditem_value3"].ToString() : "";
                    // A rule whose field matches no case leaves bres unchanged, so rules on
                    // unknown fields pass.
                    switch (itemfield) {
                        case "cygongxu_gongxu":
                            // Type 1 is a whitelist: an empty value3 rejects the record, and the
                            // value must appear with a comma on each side. With value3 ",3,7,",
                            // gongxu 3 matches ",3," and passes, while 37 does not. Any other type
                            // is a blacklist: an empty list passes and a listed value fails.
                            if (itemtype == 1) {
                                //白名单
                                if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygongxu_gongxu"].ToString() + ",") == false) {
                                    bres = false;
                                }
                            } else {
                                if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygongxu_gongxu"].ToString() + ",") == true) {
                                    bres = false;
                                }
                            }
                            break;
                        case "cygongxu_gongxu2":
                            // A missing cygongxu_gongxu2 is written into the caller's info as "0"
                            // before matching, so the caller sees the added key. A whitelist must
                            // contain ",0," to accept records that have no second step.
                            if (info.ContainsKey("cygongxu_gongxu2") == false) {
                                info["cygongxu_gongxu2"] = "0";
                            }
                            if (itemtype == 1) {
                                //白名单
                                if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygongxu_gongxu2"].ToString() + ",") == false) {
                                    bres = false;
                                }
                            } else {
                                if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygongxu_gongxu2"].ToString() + ",") == true) {
                                    bres = false;
                                }
                            }
                            break;
                        // Unlike the fields ending in 2, this field and cygoods_kds,
                        // cygongxu_login, cygoods_serveway, cygoods_type and cygoods_saletype are
                        // read without a key check. A rule on one of them throws
                        // KeyNotFoundException when info lacks that key.
                        case "cygongxu_person":
                            if (itemtype == 1) {
                                //白名单
                                if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygongxu_person"].ToString() + ",") == false) {
                                    bres = false;
                                }
                            } else {
                                if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygongxu_person"].ToString() + ",") == true) {
                                    bres = false;
                                }
                            }
                            break;
                        case "cygongxu_person2":
                            // Same defaulting as cygongxu_gongxu2: when the key is absent, "0" is
                            // stored in info and then matched.
                            if (info.ContainsKey("cygongxu_person2") == false) {
                                info["cygongxu_person2"] = "0";
                            }
                            if (itemtype == 1) {
                                //白名单
                                if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygongxu_person2"].ToString() + ",") == false) {
                                    bres = false;
                                }
                            } else {
                                if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygongxu_person2"].ToString() + ",") == true) {
                                    bres = false;
                                }
                            }
                            break;
                        case "cygoods_kds":
                            if (itemtype == 1) {
                                //白名单
                                if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygoods_kds"].ToString() + ",") == false) {
                                    bres = false;
                                }
                            } else {
                                if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygoods_kds"].ToString() + ",") == true) {
                                    bres = false;
                                }
                            }
                            break;
                        case "cygongxu_login":
                            if (itemtype == 1) {
                                //白名单
                                if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygongxu_login"].ToString() + ",") == false) {
                                    bres = false;
                                }
                            } else {
                                if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygongxu_login"].ToString() + ",") == true) {
                                    bres = false;
                                }
                            }
                            break;
                        case "cygongxu_login2":
                            // Same defaulting: a missing second login becomes "0" in the caller's
                            // info.
                            if (info.ContainsKey("cygongxu_login2") == false) {
                                info["cygongxu_login2"] = "0";
                            }
                            if (itemtype == 1) {
                                //白名单
                                if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygongxu_login2"].ToString() + ",") == false) {
                                    bres = false;
                                }
                            } else {
                                if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygongxu_login2"].ToString() + ",") == true) {
                                    bres = false;
                                }
                            }
                            break;
                        case "cygoods_serveway":
                            if (itemtype == 1) {
                                //白名单
                                if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygoods_serveway"].ToString() + ",") == false) {
                                    bres = false;
                                }
                            } else {
                                if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygoods_serveway"].ToString() + ",") == true) {
                                    bres = false;
                                }
                            }
                            break;
                        case "cygoods_type":
                            if (itemtype == 1) {
                                //白名单
                                if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygoods_type"].ToString() + ",") == false) {
                                    bres = false;
                                }
                            } else {
                                if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygoods_type"].ToString() + ",") == true) {
                                    bres = false;
                                }
                            }
                            break;
                        case "cygoods_saletype":
                            if (itemtype == 1) {
                                //白名单
                                if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygoods_saletype"].ToString() + ",") == false) {
                                    bres = false;
                                }
                            } else {
                                if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygoods_saletype"].ToString() + ",") == true) {
                                    bres = false;
                                }
                            }
                            break;
                        case "cygoods_area":
                            // An area rule is ignored when info has no cygoods_area or its value
                            // is "0". Records without an area therefore pass any area rule, even a
                            // whitelist.
                            if (info.ContainsKey("cygoods_area") && info["cygoods_area"].ToString() != "0") {
                                if (itemtype == 1) {
                                    //白名单
                                    if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygoods_area"].ToString() + ",") == false) {
                                        bres = false;
                                    }
                                } else {
                                    if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygoods_area"].ToString() + ",") == true) {
                                        bres = false;
                                    }
                                }
                            }
                            break;
                    }
                    // Once one rule fails, the remaining rules of this template are not checked.
                    if (bres == false) {
                        break;
                    }
                }
                // Every enabled printer that lists this template is added as a shallow copy, so
                // the template settings written below leave the printlist rows untouched. A
                // printer listed by two passing templates appears twice, once with each template's
                // settings.
                if (bres == true) {
                    List<Dictionary<string, object>> printoklist = printlist.FindAll(a => a["print_printd"].ToString().Contains("," + printdInfo["printd_id"].ToString() + ","));
                    foreach (Dictionary<string, object> printrow in printoklist) {
                        Dictionary<string, object> print = new Dictionary<string, object>(printrow);
                        // The printer row's own print_type is overwritten by the template's
                        // printd_type.
                        print["print_times"] = printdInfo["printd_times"];
                        print["print_type"] = printdInfo["printd_type"];
                        print["print_iscode"] = printdInfo["printd_iscode"];
                        print["print_ishead"] = printdInfo["printd_ishead"];
                        print["print_isfoot"] = printdInfo["printd_isfoot"];
                        listpri.Add(print);
                    }
                }
            }
            return listpri;
        }
        //cygoodslist：cygoods_kds、cygoods_serveway、cygoods_type、cygoods_saletype、cygoods_area；
        public static List<Dictionary<string, object>> PrintSearch2(int datas_index, string company_id, string store_id, List<Dictionary<string, object>> cygoodslist) {
            // Chooses printers for a batch of goods, using only templates with printd_type 2. A
            // template passes when at least one goods row in cygoodslist satisfies all of its
            // rules. Each printer is returned at most once, matched by print_id.
            List<Dictionary<string, object>> listpri = new List<Dictionary<string, object>> { };
            List<Dictionary<string, object>> printlist = DALHelp.Selects(datas_index, "select print_id,print_ip,print_port,print_printd,print_type from db_print with (nolock) where print_store=@print_store and print_isok=1 order by print_id asc",
                        new IDbDataParameter[] { DBHelper.CreateParameter("print_store", DbType.Int32, store_id) });
            // printd_type=2 is the complement of PrintSearch's printd_type<>2 filter, so each
            // template is considered by only one of the two methods.
            List<Dictionary<string, object>> printdlist = DALHelp.Selects(datas_index, "select printd_id,printd_times,printd_type,printd_iscode,printd_ishead,printd_isfoot from db_printd with (nolock) where printd_store=@printd_store and printd_isok=1 and printd_type=2 order by printd_id asc",
                        new IDbDataParameter[] { DBHelper.CreateParameter("printd_store", DbType.Int32, store_id) });
            List<Dictionary<string, object>> pditemlist = DALHelp.Selects(datas_index, "select pditem_printd,pditem_field,pditem_type,pditem_value1,pditem_value2,pditem_value3 from db_pditem with (nolock) where pditem_store=@pditem_store order by pditem_id asc",
                        new IDbDataParameter[] { DBHelper.CreateParameter("pditem_store", DbType.Int32, store_id) });
            foreach (var printdInfo in printdlist) {
                // Templates with no rules are not skipped here: the rule loop does nothing, and
                // the first goods row passes.
                List<Dictionary<string, object>> pditemarr = pditemlist.FindAll(a => a["pditem_printd"].ToString() == printdInfo["printd_id"].ToString());
                // If cygoodslist is empty the goods loop never runs and bres stays true, so the
                // template's printers are selected.
                bool bres = true;
                foreach (var info in cygoodslist) {
                    // bres is reset for each goods row. The first row that passes every rule ends
                    // the search for this template; when all rows fail, bres keeps the false left
                    // by the last row.
                    bres = true;
                    foreach (Dictionary<string, object> pditem in pditemarr) {
                        string itemfield = pditem["pditem_field"].ToString();
                        int itemtype = Convert.ToInt16(pditem["pditem_type"]);
                        string itemvalue1 = pditem.ContainsKey("pditem_value1") ? pditem["pditem_value1"].ToString() : "";
                        string itemvalue2 = pditem.ContainsKey("pditem_value2") ? pditem["pditem_value2"].ToString() : "";
                        string itemvalue3 = pditem.ContainsKey("pditem_value3") ? pditem["pditem_value3"].ToString() : "";
                        // Only these five goods fields are handled. Rules on step, person or login
                        // fields fall through and pass unchecked.
                        switch (itemfield) {
                            case "cygoods_kds":
                                if (itemtype == 1) {
                                    //白名单
                                    if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygoods_kds"].ToString() + ",") == false) {
                                        bres = false;
                                    }
                                } else {
                                    if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygoods_kds"].ToString() + ",") == true) {
                                        bres = false;
                                    }
                                }
                                break;
                            case "cygoods_serveway":
                                if (itemtype == 1) {
                                    //白名单
                                    if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygoods_serveway"].ToString() + ",") == false) {
                                        bres = false;
                                    }
                                } else {
                                    if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygoods_serveway"].ToString() + ",") == true) {
                                        bres = false;
                                    }
                                }
                                break;
                            case "cygoods_type":
                                if (itemtype == 1) {
                                    //白名单
                                    if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygoods_type"].ToString() + ",") == false) {
                                        bres = false;
                                    }
                                } else {
                                    if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygoods_type"].ToString() + ",") == true) {
                                        bres = false;
                                    }
                                }
                                break;
                            case "cygoods_saletype":
                                if (itemtype == 1) {
                                    //白名单
                                    if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygoods_saletype"].ToString() + ",") == false) {
                                        bres = false;
                                    }
                                } else {
                                    if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygoods_saletype"].ToString() + ",") == true) {
                                        bres = false;
                                    }
                                }
                                break;
                            case "cygoods_area":
                                // As in PrintSearch, a goods row with no area or area "0" skips
                                // area rules.
                                if (info.ContainsKey("cygoods_area") && info["cygoods_area"].ToString() != "0") {
                                    if (itemtype == 1) {
                                        //白名单
                                        if (itemvalue3 == "" || itemvalue3.Contains("," + info["cygoods_area"].ToString() + ",") == false) {
                                            bres = false;
                                        }
                                    } else {
                                        if (itemvalue3 != "" && itemvalue3.Contains("," + info["cygoods_area"].ToString() + ",") == true) {
                                            bres = false;
                                        }
                                    }
                                }
                                break;
                        }
                        if (bres == false) {
                            break;
                        }
                    }
                    if (bres == true) {
                        break;
                    }
                }
                if (bres == true) {
                    List<Dictionary<string, object>> printoklist = printlist.FindAll(a => a["print_printd"].ToString().Contains("," + printdInfo["printd_id"].ToString() + ","));
                    foreach (Dictionary<string, object> print in printoklist) {
                        // The print_id check keeps the settings of the first template that
                        // selected a printer, so later passing templates with a higher printd_id
                        // don't change them. Unlike PrintSearch, the fields are written into the
                        // printlist row itself rather than into a copy.
                        if (listpri.FindIndex(a => a["print_id"].ToString() == print["print_id"].ToString()) == -1) {
                            print["print_times"] = printdInfo["printd_times"];
                            print["print_type"] = printdInfo["printd_type"];
                            print["print_iscode"] = printdInfo["printd_iscode"];
                            print["print_ishead"] = printdInfo["printd_ishead"];
                            print["print_isfoot"] = printdInfo["printd_isfoot"];
                            listpri.Add(print);
                        }
                    }
                }
            }
            return listpri;
        }
    }
}
