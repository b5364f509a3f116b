/*
 * Serves KDS work-order records from db_cygongxu in two ways: it lists them for the signed-in user
 * by status, and it builds the print payload for one record. Each record is joined to its
 * db_cygoods row, its assigned db_person row and its db_gongxu process. The print and update paths
 * also look up the record one step earlier for the same cygoods and copy its process and person
 * into the keys ending in 2. CygongxuUpdate commits its write in a transaction before it re-reads
 * the record and passes it to PrintSearch, so a failure in that second phase leaves the update in
 * place.
 */
using CyriFen;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using Weixin;

namespace BLL
{
    public partial class KdsBLL
    {
        /// <summary>
        /// 获取指定KDS派工单
        /// </summary>
        public static ReturnModel CygongxuSelectByKds(int datas_index, Dictionary<string, object> whereObj, string orderStr, string statu, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            try
            {
                BLLBase bllbase = new BLLBase(datas_index);
                // Validates the session. On failure its ReturnModel, with a non-zero code, is
                // returned unchanged. On success bllbase.loginInfo holds the login whose id
                // filters the query below.
                rm = bllbase.CheckUserAuthorization(sessionid);
                if (rm.code != 0)
                {
                    return rm;
                }
                Dictionary<string, object> infoObj = bllbase.loginInfo;
                string login_id = infoObj["login_id"].ToString();
                // lt is the FROM clause and gt the column list. The -1 branch reuses both when it
                // rebuilds mt.
                string lt = "db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu";
                string gt = "cygoods_id,cygongxu_id,cygongxu_company,cygongxu_store,cygoods_kds,cygongxu_adddate,cygongxu_cyorder,cygongxu_cygoods,cygongxu_numbe,cygongxu_numbetrue,cygongxu_unitnumbe,cygoods_unitname2,cygongxu_step,cygongxu_person,cygongxu_login,cygongxu_gongxu,cygongxu_statu,cygongxu_time,cygongxu_fdate,cygongxu_fdatetrue,cygoods_adddate,cygoods_servewaydate,cygoods_sizename,cygoods_unitname,cygoods_goodsname,cygoods_method,cygoods_memo,cygoods_addtype,cygoods_pkgname,cygoods_haston_numbe,cygoods_serveway,cygoods_fdate,cygoods_fdatetrue,gongxu_name,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3,cygoods_areaname,cygoods_areaname2,cygoods_areaparent,cygoods_renshu,cygoods_saletype,cygoods_barcode,cygoods_shunxu,cygoods_shunxutrue,cygoods_areacatetime,cygoods_idapi,person_name";
                List<IDbDataParameter> paramsSb = new List<IDbDataParameter>();

                // Every query is filtered by store. whereObj must contain cygongxu_store and
                // startdate, or the dictionary lookup throws and the catch returns code -1.
                string fgt = "where cygongxu_store=@cygongxu_store";
                paramsSb.Add(DBHelper.CreateParameter("cygongxu_store", DbType.Int32, whereObj["cygongxu_store"]));
                // statu picks one of four filters. "2" takes records with cygongxu_statu=2 and
                // cygongxu_login 0. "-1" takes statu 0 records held by any other login. "1" takes
                // this login's statu 1 records, with the lower bound on cygongxu_fdatetrue. Any
                // other value takes this login's statu 0 records. In every branch a present,
                // non-empty enddate adds an upper bound on cygongxu_adddate.
                if (statu == "2")
                {
                    fgt += " and cygongxu_adddate>=@startdate and cygongxu_statu=2 and cygongxu_login=0";
                    paramsSb.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                    if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
                    {
                        fgt += " and cygongxu_adddate<=@enddate";
                        paramsSb.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
                    }
                }
                else if (statu == "-1")
                {
                    fgt += " and cygongxu_adddate>=@startdate and cygongxu_statu=0 and cygongxu_login<>@cygongxu_login";
                    paramsSb.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                    if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
                    {
                        fgt += " and cygongxu_adddate<=@enddate";
                        paramsSb.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
                    }
                }
                else if (statu == "1")
                {
                    fgt += " and cygongxu_fdatetrue>=@startdate and cygongxu_statu=1 and cygongxu_login=@cygongxu_login";
                    paramsSb.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                    if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
                    {
                        fgt += " and cygongxu_adddate<=@enddate";
                        paramsSb.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
                    }
                }
                else
                {
                    fgt += " and cygongxu_adddate>=@startdate and cygongxu_statu=0 and cygongxu_login=@cygongxu_login";
                    paramsSb.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                    if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
                    {
                        fgt += " and cygongxu_adddate<=@enddate";
                        paramsSb.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
                    }

                }
                // Added once, after the branches, because the -1, 1 and default filters all
                // reference @cygongxu_login.
                paramsSb.Add(DBHelper.CreateParameter("cygongxu_login", DbType.Int32, login_id));
                string mt = "select " + gt + " from " + lt + " " + fgt;

                //如果是查询用户可接的单，则先根据KDS的ISOK和Order来查，如果可查询就把用的工序，查询工序合并回来
                if (statu == "-1")
                {
                    // Active KDS screens of the store, highest kds_order first, then by id.
                    string sqlstr = @"select kds_id from db_kds with (nolock) where kds_store=@kds_store and kds_isok=1 order by kds_order desc,kds_id";
                    List<Dictionary<string, object>> KDSList = DALHelp.Selects(datas_index, sqlstr, DBHelper.CreateParameter("kds_store", DbType.Int32, whereObj["cygongxu_store"]));
                    // Active persons of type 4 whose comma-delimited person_login contains this
                    // login. The id is wrapped in commas, so login 1 does not match 12.
                    sqlstr = @"select person_id from db_person with (nolock) where person_store=@person_store and charindex(@person_login,person_login)>0 and person_type=4 and person_isok=1 order by person_order desc,person_id";
                    List<Dictionary<string, object>> logInfo = DALHelp.Selects(datas_index, sqlstr, DBHelper.CreateParameter("person_store", DbType.Int32, whereObj["cygongxu_store"]), DBHelper.CreateParameter("person_login", DbType.String, "," + login_id + ","));
                    // All KDS assignment rows of the store, in id order. The loop below pairs each
                    // row of one KDS with the row before it in this order.
                    sqlstr = @"select kdsperson_kds,kdsperson_login,kdsperson_person,kdsperson_gongxu from db_kdsperson with (nolock) where kdsperson_store=@kdsperson_store order by kdsperson_id";
                    List<Dictionary<string, object>> actionList = DALHelp.Selects(datas_index, sqlstr, DBHelper.CreateParameter("kdsperson_store", DbType.Int32, whereObj["cygongxu_store"]));
                    // Comma-delimited list that starts and ends with a comma, e.g. ",5,7,", so
                    // each id can be matched as ",id,".
                    string gongxuIds = ",";

                    foreach (Dictionary<string, object> kdsInfo in KDSList)
                    {
                        List<Dictionary<string, object>> actionTemp = actionList.FindAll(a => a["kdsperson_kds"].ToString() == kdsInfo["kds_id"].ToString());
                        // Row 0 of each KDS is never tested itself. Each later row i that admits
                        // this user contributes the gongxu of row i-1, not its own, and the break
                        // keeps only the first admitting row per KDS. Example: rows [gongxu 5,
                        // gongxu 7 with login ",12,"] give ",5," for login 12.
                        for (int i = 0; i < actionTemp.Count; i++)
                        {
                            if (i == 0)
                                continue;
                            bool chkResult = true;
                            string ac_login = actionTemp[i]["kdsperson_login"].ToString();
                            string ac_person = actionTemp[i]["kdsperson_person"].ToString();
                            string gx_id = actionTemp[i - 1]["kdsperson_gongxu"].ToString();
                            // An empty kdsperson_login or kdsperson_person places no restriction.
                            // A non-empty one must contain this login id, or one of the person ids
                            // found above, respectively.
                            if (ac_login.Length > 0 && !ac_login.Contains("," + login_id + ","))
                            {
                                chkResult = false;
                            }
                            if (ac_person.Length > 0)
                            {
                                int pCount = 0;
                                for (int j = 0; j < logInfo.Count; j++)
                                {
                                    if (ac_person.Contains("," + logInfo[j]["person_id"].ToString() + ","))
                                    {
                                        pCount++;
                                        break;
                                    }
                                }
                                if (pCount == 0)
                                {
                                    chkResult = false;
                                }
                            }
                            if (chkResult)
                            {
                                // The same gongxu reached through two KDS screens is listed once.
                                if (!gongxuIds.Contains("," + gx_id + ","))
                                {
                                    gongxuIds += gx_id + ",";
                                }
                                break;
                            }
                        }
                    }
                    // With no admitted process the query gets an always-false where, so the result
                    // is an empty list rather than every record.
                    mt = "select cygongxu_id from db_cygongxu with (nolock) where 1=2";
                    if (gongxuIds != ",")
                    {
                        // charindex looks for ',' + id + ',' inside @gongxuIds, so only records
                        // whose cygongxu_gongxu is in the list pass.
                        mt = "select " + gt + " from " + lt + " " + fgt + " and charindex(',' + cast(cygongxu_gongxu as varchar) + ',', @gongxuIds)>0";
                        paramsSb.Add(DBHelper.CreateParameter("gongxuIds", DbType.String, gongxuIds));
                    }
                }

                // An orderStr that fails IsSafeOrder throws into the catch below, giving code -1
                // and 系统错误.
                if (!DALHelp.IsSafeOrder(orderStr))
                {
                    throw new Exception("参数错误,操作中止!");
                }
                // Any "order by" in orderStr is removed and a single prefix is added. For example,
                // "order by cygongxu_id desc" becomes " order by cygongxu_id desc".
                mt += " order by" + orderStr.Replace("order by", "");
                rm.list = DALHelp.Selects(datas_index, mt, paramsSb.ToArray());
                rm.code = 0;
                rm.msg = "";
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
            }
            return rm;
        }
        /// <summary>
        /// 派工单打印
        /// </summary>
        public static ReturnModel CygongxuPrint(int datas_index, string company, string store, string cygongxu_id)
        {
            ReturnModel rm = new ReturnModel();
            string fields = "cygongxu_company,cygongxu_store,cygongxu_step,cygongxu_cygoods,cygongxu_numbetrue,cygongxu_unitnumbe,cygoods_unitname2,cygoods_serveway,cygoods_areaparent,cygoods_areaname,cygoods_areaname2,cygoods_adddate,cygoods_renshu,cygoods_goodsname,cygoods_sizename,cygoods_unitname,cygoods_pkgname,cygoods_method,cygoods_memo,cygoods_type,cygoods_saletype,0 as cygongxu_gongxu2,0 as cygongxu_person2,cygongxu_person,cygongxu_gongxu,cygongxu_login,person_name,gongxu_name";
            try
            {
                // Reads the one record with the same joins as the list query. The columns 0 as
                // cygongxu_gongxu2 and 0 as cygongxu_person2 give those keys a default before the
                // previous step is looked up.
                Dictionary<string, object> info = DALHelp.SelectKey(datas_index, "cygongxu_id", cygongxu_id, "db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu", fields);
                // When no row matches, rm.data stays unset and the method still returns code 0
                // with 操作成功.
                if (info.Count > 0)
                {
                    info["gongxu_name2"] = "";//工序名
                    info["person_name2"] = "";//人员
                    // Convert.ToInt16 throws on a step outside the short range, and the catch
                    // turns that into code -1.
                    int currstep = Convert.ToInt16(info["cygongxu_step"]);
                    Dictionary<string, object> info2 = new Dictionary<string, object>();
                    // Step 0 has no predecessor. For step n, the top 1 record of the same cygoods
                    // with step n-1 fills the 2-suffixed keys; step 2, for instance, reads step 1.
                    // If no such record exists, the names stay empty and the ids stay 0.
                    if (currstep > 0)
                    {
                        info2 = DALHelp.SelectOne(datas_index, "select top 1 cygongxu_person,cygongxu_gongxu,person_name,gongxu_name from db_cygongxu with (nolock) left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygongxu_step=@cygongxu_step", DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, info["cygongxu_cygoods"]), DBHelper.CreateParameter("cygongxu_step", DbType.Int16, (currstep - 1)));
                        if (info2.Count > 0)
                        {
                            info["gongxu_name2"] = info2["gongxu_name"];//工序名
                            info["person_name2"] = info2["person_name"];//人员
                            info["cygongxu_person2"] = info2["cygongxu_person"];//人员
                            info["cygongxu_gongxu2"] = info2["cygongxu_gongxu"];//工序
                        }
                    }

                    rm.data = info;
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
            rm.code = 0;
            rm.msg = "操作成功";
            return rm;
        }
        /// <summary>
        /// 更新派工人员
        /// </summary>
        public static ReturnModel CygongxuUpdate(int datas_index, Dictionary<string, object> info)
        {
            ReturnModel rm = new ReturnModel();
            // The update runs in its own transaction. It commits on success; on any exception it
            // rolls back and returns code -1 before anything is re-read.
            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                // info must hold cygongxu_id. The second phase also reads cygongxu_person and
                // cygongxu_login from it, and throws into its catch if either key is absent.
                tsh.Update(info, "db_cygongxu", "cygongxu_id");
                tsh.TSCommit();
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsh.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }

            // Runs only after the commit, so an exception here returns code -1 even though the
            // update already stands.
            try
            {
                string fields = "cygongxu_company,cygongxu_store,cygongxu_step,cygongxu_cygoods,cygongxu_numbetrue,cygongxu_unitnumbe,cygoods_unitname2,cygoods_serveway,cygoods_areaname,cygoods_areaname2,cygoods_adddate,cygoods_renshu,cygoods_goodsname,cygoods_sizename,cygoods_unitname,cygoods_pkgname,cygoods_method,cygoods_memo,cygoods_type,cygoods_saletype,cygoods_area,cygoods_kds,0 as cygongxu_gongxu2,0 as cygongxu_person2,cygongxu_person,cygongxu_gongxu,cygongxu_login,person_name,gongxu_name";
                Dictionary<string, object> cyinfo = DALHelp.SelectKey(datas_index, "cygongxu_id", info["cygongxu_id"].ToString(), "db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu", fields);
                // The person and login in the re-read row are replaced with the values just
                // written from info.
                cyinfo["cygongxu_person"] = info["cygongxu_person"];
                cyinfo["cygongxu_login"] = info["cygongxu_login"];
                cyinfo["gongxu_name2"] = "";//工序名
                cyinfo["person_name2"] = "";//人员

                string company = cyinfo["cygongxu_company"].ToString();
                string store = cyinfo["cygongxu_store"].ToString();
                int currstep = Convert.ToInt16(cyinfo["cygongxu_step"]);
                Dictionary<string, object> info2 = new Dictionary<string, object>();
                // Same predecessor lookup as CygongxuPrint: for step n the step n-1 record of the
                // same cygoods fills the 2-suffixed keys.
                if (currstep > 0)
                {
                    info2 = DALHelp.SelectOne(datas_index, "select top 1 cygongxu_person,cygongxu_gongxu,person_name,gongxu_name from db_cygongxu with (nolock) left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_cygoods=@cygongxu_cygoods and cygongxu_step=@cygongxu_step", DBHelper.CreateParameter("cygongxu_cygoods", DbType.Int32, cyinfo["cygongxu_cygoods"]), DBHelper.CreateParameter("cygongxu_step", DbType.Int16, (currstep - 1)));
                    if (info2.Count > 0)
                    {
                        cyinfo["gongxu_name2"] = info2["gongxu_name"];//工序名
                        cyinfo["person_name2"] = info2["person_name"];//人员
                        cyinfo["cygongxu_person2"] = info2["cygongxu_person"];//人员
                        cyinfo["cygongxu_gongxu2"] = info2["cygongxu_gongxu"];//工序
                    }
                }
                // PrintSearch receives the record's company and store, the enriched record and 1.
                // Its result becomes rm.list and the record becomes rm.data.
                rm.list = PrintSearch(datas_index, company, store, cyinfo, 1);
                rm.data = cyinfo;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
            rm.code = 0;
            rm.msg = "操作成功";
            return rm;
        }
    }
}
