/*
 * Closes one process-step row of an ordered item inside a database transaction and decides what
 * happens next for that item. If the item is routed to a kitchen display, it searches forward
 * through the later steps for eligible staff, assigns the new step to the candidate with the
 * fewest open steps, and inserts it through CreateCygongxuInfo. If no next step is found, or the
 * item has no routing, the whole item is marked finished instead. Staff and goods lists are loaded
 * before the transaction opens. After the commit, the returned row is filled in with print data
 * and with step and person names.
 */
using CyriFen;
using System;
using System.Collections.Generic;
using System.Linq;
using SqlDao;
using System.Data;

namespace BLL
{
    public partial class KdsBLL
    {
        /// <summary>
        /// 出单完成
        /// </summary>
        /// <param name="cygongxu_id">商品工序id</param>
        /// <returns></returns>
        public static ReturnModel CygongxuFinish(int datas_index, string company, string store, string cygongxu_id,string cygongxu_personOld="")
        {
            // rm.data carries the step row that is returned to the caller, and the enrichment
            // after the commit reads it back as a dictionary.
            ReturnModel rm = new ReturnModel();
            //商品顾问
            List<Dictionary<string, object>> okpersonList = KdsDao.SelectkdspersonList(datas_index, store, true);
            List<Dictionary<string, object>> kdsLoginList = KdsDao.SelectloginList(datas_index, store, true);
            List<Dictionary<string, object>> kdsPersonList = KdsDao.SelectpersonList(datas_index, store, true);
            // The name lookups at the end search this reshaped list as well, so a person missing
            // from it gets no person_name.
            List<Dictionary<string, object>> pList = CreatePersonList(kdsPersonList);//重组上面的list
            //商品分类列表
            List<Dictionary<string, object>> kdsgoodscate1List = KdsDao.Selectpersongoods1List(datas_index, store, true);
            //品牌列表
            List<Dictionary<string, object>> kdsgoodscate2List = KdsDao.Selectpersongoods2List(datas_index, store, true);
            //商品列表
            List<Dictionary<string, object>> kdsgoodsList = KdsDao.Selectpersongoods3List(datas_index, store, true);

            // The workload window is three hours: open steps (statu 0) in this store added after
            // now minus three hours. For example, at 15:00 the window covers rows added after
            // 12:00. The candidate choice below counts these rows per person.
            DateTime newDate = DateTime.Now.AddHours(-3);
            string cygongxupersonWorkingSql = @"select cygongxu_person,cygongxu_login,cygongxu_cygoods from db_cygongxu with (nolock) where cygongxu_adddate>@cygongxu_adddate and cygongxu_store=@cygongxu_store and cygongxu_statu=0";
            var cygongxupersonWorking = DALHelp.Selects(datas_index, cygongxupersonWorkingSql, new IDbDataParameter[] {
                DBHelper.CreateParameter("cygongxu_adddate",DbType.DateTime,newDate.ToString("yyyy-MM-dd HH:mm:ss")),
                DBHelper.CreateParameter("cygongxu_store",DbType.Int32,store),
            });
            // Every exit from the try block below either commits or rolls back this transaction,
            // and each exception is rolled back in the catch.
            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                // HOLDLOCK keeps the read on this step row locked until the transaction ends. A
                // second concurrent finish of the same step therefore waits, then reads statu 1
                // and takes the conflict branch.
                List<Dictionary<string, object>> cygongxuInfos = tsh.Selects(@"select cygongxu_store,cygongxu_cyorder,cygongxu_cygoods,cygongxu_cygoodsbianhao,cygongxu_step,cygongxu_statu,cygongxu_numbe,cygoods_kds,cygoods_goods,cygoods_goodscate2,cygongxu_numbetrue,cygongxu_unitnumbe,cygoods_unitname2,cygoods_serveway,cygoods_areaname,cygoods_areaname2,cygoods_adddate,cygoods_renshu,cygoods_goodsname,cygoods_sizename,cygoods_unitname,cygoods_pkgname,cygoods_method,cygoods_memo,cygoods_type,cygoods_saletype,cygoods_area,cygongxu_person as cygongxu_person2,cygongxu_gongxu as cygongxu_gongxu2,cygongxu_login as cygongxu_login2,goods_timestr,goods_pointstr,cygoods_shunxutrue,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3 from db_cygongxu with (HOLDLOCK) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu
						where cygongxu_id=@cygongxu_id", new IDbDataParameter[] { DBHelper.CreateParameter("cygongxu_id", DbType.Int32, cygongxu_id) });
                // An unknown id returns -2 and writes nothing.
                if (cygongxuInfos.Count == 0)
                {
                    tsh.TSRollback();
                    rm.code = -2;
                    rm.msg = "商品工序不存在！";
                    return rm;
                }
                Dictionary<string, object> cygongxuInfoOld = cygongxuInfos[0];
                string cygongxu_cyorder = cygongxuInfoOld["cygongxu_cyorder"].ToString();
                string cygongxu_cygoods = cygongxuInfoOld["cygongxu_cygoods"].ToString();
                string cygongxu_cygoodsbianhao = cygongxuInfoOld["cygongxu_cygoodsbianhao"].ToString();
                string goods_id = cygongxuInfoOld["cygoods_goods"].ToString();
                string goodscate2_id = cygongxuInfoOld["cygoods_goodscate2"].ToString();
                string cygoods_method = cygongxuInfoOld["cygoods_method"].ToString();
                string cygoods_kds = cygongxuInfoOld["cygoods_kds"].ToString();
                // step is the index after the current one, and it is where the search for the next
                // step begins. Convert.ToInt16 throws above 32767, and that exception lands in the
                // catch as a system error.
                int step = Convert.ToInt16(cygongxuInfoOld["cygongxu_step"]) + 1;
                int cygongxu_statu = Convert.ToInt16(cygongxuInfoOld["cygongxu_statu"]);
                decimal cygongxu_numbe = Convert.ToDecimal(cygongxuInfoOld["cygongxu_numbe"]);
                decimal cygongxu_numbetrue = Convert.ToDecimal(cygongxuInfoOld["cygongxu_numbetrue"]);
                string cygoods_serveway = cygongxuInfoOld["cygoods_serveway"].ToString();
                string goods_timestr = cygongxuInfoOld["goods_timestr"].ToString();
                string goods_pointstr = cygongxuInfoOld["goods_pointstr"].ToString();
                int cygoods_shunxutrue = Convert.ToInt16(cygongxuInfoOld["cygoods_shunxutrue"]);
                // The left join can yield NULL when no step definition exists. That case counts as
                // 0, so the item's sequence factor is not used at the CreateCygongxuInfo call.
                int gongxu_type1 = cygongxuInfoOld["gongxu_type1"] == DBNull.Value ? 0 : Convert.ToInt16(cygongxuInfoOld["gongxu_type1"]);
                // A step that is already finished is reported as a conflict (-2). If the caller
                // passed a different, non-zero person, that person is still recorded as the
                // finisher and committed before the method returns.
                if (cygongxu_statu == 1)
                {
                    if(cygongxu_personOld !="" && cygongxu_personOld != "0" && cygongxu_personOld != cygongxuInfoOld["cygongxu_person2"].ToString())
                    {
                        tsh.ExecuteNonQuery(@"update db_cygongxu set cygongxu_fdatetrue=getdate(),cygongxu_click=1,cygongxu_person=@cygongxu_person
                                    where cygongxu_id=@cygongxu_id", new IDbDataParameter[] {
                            DBHelper.CreateParameter("cygongxu_id",DbType.Int32,cygongxu_id),
                            DBHelper.CreateParameter("cygongxu_person",DbType.Int32,cygongxu_personOld)
                        });
                    }
                    tsh.TSCommit();
                    rm.code = -2;
                    rm.msg = "【" + cygongxuInfoOld["cygoods_goodsname"].ToString() + "】操作冲突，请稍候";
                    return rm;
                }
                // A zero true quantity closes the step and the whole item at once, and no next
                // step is created. The step's finish time is set to its own add time, so its
                // duration is zero, while the item gets the current time.
                if (cygongxu_numbetrue == 0)
                {
                    //单个商品工序完成
                    tsh.ExecuteNonQuery("update db_cygongxu set cygongxu_statu=1,cygongxu_fdatetrue=cygongxu_adddate,cygongxu_click=1 where cygongxu_id=@cygongxu_id", new IDbDataParameter[] {
                        DBHelper.CreateParameter("cygongxu_id",DbType.Int32,cygongxu_id)
                    });
                    //该商品所有工序都完成
                    tsh.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_id=@cygoods_id",
                        new IDbDataParameter[] { DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygongxu_cygoods) }
                        );
                    tsh.TSCommit();
                    rm.code = 0;
                    rm.msg = "操作成功";
                    return rm;
                }

                // "0" means unassigned. If the values stay "0", the new row gets statu 2, and the
                // name lookup later finds no step, so the name falls back to the finished label.
                object cygongxu_person = "0";
                object cygongxu_login = "0";
                object cygongxu_gongxu = "0";

                List<Dictionary<string, object>> isokpersonList = new List<Dictionary<string, object>>();
                bool isgoodsfinish = false;
                // A kds value of "0" means the item has no routing, so the item is finished
                // directly in the else branch.
                if (cygoods_kds != "0")
                {
                    // An empty saletype list matches all sale types. Otherwise the list must be
                    // comma-wrapped: ",2,5," matches sale type 5 because it contains ",5,", but
                    // "2,5" would not match.
                    pList = pList.FindAll(delegate (Dictionary<string, object> a) { return a["person_saletype"].ToString() == "" || a["person_saletype"].ToString().Contains("," + cygongxuInfoOld["cygoods_saletype"].ToString() + ","); });
                    kdsLoginList = kdsLoginList.FindAll(delegate (Dictionary<string, object> a) { return a["login_saletype"].ToString() == "" || a["login_saletype"].ToString().Contains("," + cygongxuInfoOld["cygoods_saletype"].ToString() + ","); });
                    if (cygongxuInfoOld["cygoods_area"].ToString() != "0")
                    {
                        // The area filter uses the same comma-wrapped rule and applies only when
                        // the item has a non-zero area.
                        kdsLoginList = kdsLoginList.FindAll(delegate (Dictionary<string, object> a) { return a["login_areas"].ToString() == "" || a["login_areas"].ToString().Contains("," + cygongxuInfoOld["cygoods_area"].ToString() + ","); });
                    }
                    ReturnModel rm1 = new ReturnModel();
                    int getitem = 0;
                    // Walks forward one step index at a time until a step has eligible staff,
                    // until a step says the search must stop there, until the finder returns 999,
                    // or until 20 tries.
                    while (true)
                    {
                        getitem++;
                        // A result code of 999 ends the search, and the branch below then treats
                        // the item as finished. Any other code carries a candidate list in list
                        // and a step record in data.
                        rm1 = KdsFBLL.PersonFindByKds2(cygoods_kds, kdsLoginList, pList, okpersonList, Convert.ToInt32(cygongxuInfoOld["cygongxu_gongxu2"]), step, cygongxuInfoOld["cygoods_saletype"].ToString());
                        isokpersonList = rm1.list;
                        if (rm1.code != 999)
                        {
                            // Narrows the candidates further by matching the item's goods,
                            // category and method against each person's goods lists.
                            isokpersonList = KdsFBLL.PersonFindByPerson(isokpersonList, kdsgoodscate1List, kdsgoodscate2List, kdsgoodsList, goods_id, goodscate2_id, cygoods_method);
                            if (isokpersonList.Count > 0)
                            {
                                break;
                            }
                            else
                            {
                                // When nobody qualifies, kdsperson_isfinish "0" stops the search
                                // at this step so an unassigned row is created for it. Any other
                                // value moves on to the next step.
                                if (((Dictionary<string, object>)rm1.data)["kdsperson_isfinish"].ToString() == "0")
                                {
                                    break;
                                }
                            }
                        }
                        else
                        {
                            break;
                        }
                        // The loop is capped at 20 tries. If getitem reaches 20, the last result
                        // stands even if it found no one.
                        if (getitem >= 20)
                        {
                            break;
                        }
                        step++;
                    }
                    if (rm1.code != 999)
                    {
                        if (isokpersonList.Count > 0)
                        {
                            // Picks the candidate with the fewest open steps in the window, and
                            // the earlier candidate wins a tie. For counts [3,1,1], index 1 is
                            // chosen. The -1 start lets the first candidate always set the
                            // minimum.
                            int cyCount = 0; int maxCount = -1;
                            for (int i = 0; i < isokpersonList.Count; i++)
                            {
                                int count = cygongxupersonWorking.FindAll(delegate (Dictionary<string, object> alist)
                                { return alist["cygongxu_person"].ToString() == isokpersonList[i]["person_id"].ToString(); }).Count;
                                if (count < maxCount || maxCount == -1)
                                {
                                    maxCount = count;
                                    cyCount = i;
                                }
                            }
                            cygongxu_person = isokpersonList[cyCount]["person_id"];
                            cygongxu_login = isokpersonList[cyCount]["person_login"];
                            cygongxu_gongxu = ((Dictionary<string, object>)rm1.data)["kdsperson_gongxu"];
                        }
                        else
                        {
                            // No one is assigned, but a non-empty step record still supplies the
                            // step id, so the new row is created for that step with no person.
                            if (((Dictionary<string, object>)rm1.data).Count > 0)
                            {
                                 cygongxu_gongxu = ((Dictionary<string, object>)rm1.data)["kdsperson_gongxu"];
                            }
                        }
                        if (!isgoodsfinish)
                        {
                            Dictionary<string, object> info = new Dictionary<string, object>();
                            info["cygongxu_company"] = company;
                            info["cygongxu_store"] = store;
                            info["cygongxu_cyorder"] = cygongxu_cyorder;
                            info["cygongxu_cygoods"] = cygongxu_cygoods;
                            info["cygongxu_cygoodsbianhao"] = cygongxu_cygoodsbianhao;
                            // Millisecond precision is kept here because CreateCygongxuInfo adds
                            // minutes to this value to compute the scheduled finish time.
                            info["cygongxu_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                            info["cygongxu_numbe"] = cygongxu_numbe;
                            info["cygongxu_numbetrue"] = cygongxu_numbetrue;
                            info["cygongxu_unitnumbe"] = cygongxuInfoOld["cygongxu_unitnumbe"];
                            // The step index comes from the finder's record, not from the local
                            // step counter.
                            info["cygongxu_step"] = ((Dictionary<string, object>)rm1.data)["index"];
                            info["cygongxu_person"] = cygongxu_person;
                            info["cygongxu_login"] = cygongxu_login;
                            info["cygongxu_gongxu"] = cygongxu_gongxu;
                            // Rows with no person get statu 2, which keeps them out of the statu 0
                            // workload count. Assigned rows start at 0.
                            info["cygongxu_statu"] = cygongxu_person.ToString() == "0" ? 2 : 0;
                            // The item's sequence number scales the timed finish only when the
                            // step's type1 is 1. Otherwise a factor of 1 is used.
                            info = CreateCygongxuInfo(info, cygoods_serveway, goods_timestr, goods_pointstr, gongxu_type1 == 1 ? cygoods_shunxutrue : 1);
                            tsh.Insert(info, "db_cygongxu");
                            // The old row becomes the returned data with the new assignment
                            // written over it. cygongxu_person2, cygongxu_gongxu2 and
                            // cygongxu_login2 still hold the finished step's values, and the name
                            // lookups below use those values.
                            cygongxuInfoOld["cygongxu_person"] = cygongxu_person;
                            cygongxuInfoOld["cygongxu_login"] = cygongxu_login;
                            cygongxuInfoOld["cygongxu_gongxu"] = cygongxu_gongxu;
                            rm.data = cygongxuInfoOld;
                        }
                    }
                    else
                    {
                        // The item is finished, so the returned row carries "0" for the new person
                        // and step. The step-name lookup then falls back to the finished label.
                        cygongxuInfoOld["cygongxu_person"] = cygongxu_person;
                        cygongxuInfoOld["cygongxu_login"] = cygongxu_login;
                        cygongxuInfoOld["cygongxu_gongxu"] = cygongxu_gongxu;
                        rm.data = cygongxuInfoOld;
                        isgoodsfinish = true;
                        rm.attr = "goodsfinish";
                    }
                }
                else
                {
                    isgoodsfinish = true;
                    rm.attr = "goodsfinish";
                }
                List<IDbDataParameter> iDataParameters = new List<IDbDataParameter>();
                iDataParameters.Add(DBHelper.CreateParameter("cygongxu_id", DbType.Int32, cygongxu_id));
                // The optional finisher override is added to the update only when it is non-empty,
                // non-zero and differs from the stored person. It is sent as a parameter, not
                // spliced into the query text.
                string addcygongxuPersonsql="";
                if (cygongxu_personOld != "" && cygongxu_personOld != "0" && cygongxu_personOld != cygongxuInfoOld["cygongxu_person2"].ToString())
                {
                    // Mirrors the override into the returned row so that person_name2 shows the
                    // person who actually finished the step.
                    if(((Dictionary<string, object>)rm.data).Count>0)((Dictionary<string, object>)rm.data)["cygongxu_person2"] = cygongxu_personOld;
                    addcygongxuPersonsql = ",cygongxu_person=@cygongxu_person";
                    iDataParameters.Add(DBHelper.CreateParameter("cygongxu_person", DbType.Int32, cygongxu_personOld));
                }
                // The current step is closed in every path that reaches here, whether or not a
                // next step was created.
                tsh.ExecuteNonQuery(@"update db_cygongxu set cygongxu_statu=1,cygongxu_fdatetrue=getdate(),cygongxu_click=1"+ addcygongxuPersonsql + @"
                                where cygongxu_id=@cygongxu_id", iDataParameters.ToArray());

                // A finished item gets statu 1 and a finish time. Otherwise the item records the
                // step id that was just assigned.
                if (isgoodsfinish)
                {
                    tsh.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_id=@cygoods_id",
                        new IDbDataParameter[] { DBHelper.CreateParameter("cygoods_id", DbType.Int32, cygongxu_cygoods) }
                    );
                }
                else
                {
                    tsh.ExecuteNonQuery("update db_cygoods set cygoods_gongxu=@cygoods_gongxu where cygoods_id=@cygoods_id", new IDbDataParameter[] {
                    DBHelper.CreateParameter("cygoods_id",DbType.Int32,cygongxu_cygoods),
                    DBHelper.CreateParameter("cygoods_gongxu",DbType.Int32,cygongxu_gongxu)
                });
                }
                tsh.TSCommit();
            }
            catch (Exception ex)
            {
                // The step id is logged together with the exception, and everything written in
                // this call is rolled back.
                Log.WriteSysLog(cygongxu_id + "|" + ex.ToString());
                tsh.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
            // This enrichment runs after the commit. A failure here returns -1, but the database
            // changes stay committed.
            if (((Dictionary<string, object>)rm.data).Count > 0)
            {
                try
                {
                    rm.list = PrintSearch(datas_index, company, store, (Dictionary<string, object>)rm.data, 1);
                    // Loads the step names for the company so the ids in the returned row can be
                    // shown as names.
                    List<Dictionary<string, object>> gongxuInfos = DALHelp.Selects(datas_index, "select gongxu_id,gongxu_name from db_gongxu with (nolock) where gongxu_company=@gongxu_company", new IDbDataParameter[] {
                        DBHelper.CreateParameter("gongxu_company",DbType.Int32,company)
                    });
                    // The name of the new step. An id that is not found, including "0", gets the
                    // finished label.
                    int index = gongxuInfos.FindIndex(delegate (Dictionary<string, object> info) { return info["gongxu_id"].ToString() == ((Dictionary<string, object>)rm.data)["cygongxu_gongxu"].ToString(); });
                    if (index > -1)
                    {
                        ((Dictionary<string, object>)rm.data)["gongxu_name"] = gongxuInfos[index]["gongxu_name"];
                    }else
                    {
                        ((Dictionary<string, object>)rm.data)["gongxu_name"] = "完成";
                    }
                    // The name of the step that was just finished.
                    index = gongxuInfos.FindIndex(delegate (Dictionary<string, object> info) { return info["gongxu_id"].ToString() == ((Dictionary<string, object>)rm.data)["cygongxu_gongxu2"].ToString(); });
                    if (index > -1)
                    {
                        ((Dictionary<string, object>)rm.data)["gongxu_name2"] = gongxuInfos[index]["gongxu_name"];
                    }
                    // The name of the person assigned to the new step. pList may have been
                    // filtered by sale type above, so a person outside that filter gets no name.
                    int index2 = pList.FindIndex(delegate (Dictionary<string, object> info) { return info["person_id"].ToString() == ((Dictionary<string, object>)rm.data)["cygongxu_person"].ToString(); });
                    if (index2 > -1)
                    {
                        ((Dictionary<string, object>)rm.data)["person_name"] = pList[index2]["person_name"];
                    }
                    index2 = pList.FindIndex(delegate (Dictionary<string, object> info) { return info["person_id"].ToString() == ((Dictionary<string, object>)rm.data)["cygongxu_person2"].ToString(); });
                    if (index2 > -1)
                    {
                        ((Dictionary<string, object>)rm.data)["person_name2"] = pList[index2]["person_name"];
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteSysLog(ex.ToString());
                    rm.code = -1;
                    rm.msg = "系统错误";
                    return rm;
                }
            }
            // Reached after a successful commit, whether or not there was a row to enrich.
            rm.code = 0;
            rm.msg = "操作成功";
            return rm;

        }
        /// <summary>
        /// Fills a new step row with its time, its points and defaults, and returns the same
        /// dictionary. goods_timestr and goods_pointstr hold '@'-separated "stepid|value" pairs.
        /// For example, "3|10@5|" gives 10 for step 3, and 0 for step 5 because its value is empty.
        /// </summary>
        public static Dictionary<string, object> CreateCygongxuInfo(Dictionary<string, object> cygongxuInfo, string cygoods_serveway, string goods_timestr, string goods_pointstr, int cygoods_shunxutrue)
        {
            int gongxutime = 0;
            string[] goods_timestrs = goods_timestr.Split('@');
            // The first pair whose id matches the row's step id decides the value. If no pair
            // matches, the value stays 0.
            for (int i = 0; i < goods_timestrs.Length; i++)
            {
                string[] goods_timestrs2 = goods_timestrs[i].Split('|');
                if (goods_timestrs2[0] == cygongxuInfo["cygongxu_gongxu"].ToString())
                {
                    if (goods_timestrs2[1] != "")
                    {
                        // Minutes are parsed as Int16, so a value that is not numeric throws to
                        // the caller.
                        gongxutime = Convert.ToInt16(goods_timestrs2[1]);
                    }
                    break;
                }
            }
            decimal point = 0;
            string[] goods_pointstrs = goods_pointstr.Split('@');
            // Points use the same pair format as the times, but are parsed as a decimal.
            for (int i = 0; i < goods_pointstrs.Length; i++)
            {
                string[] goods_pointstrs2 = goods_pointstrs[i].Split('|');
                if (goods_pointstrs2[0] == cygongxuInfo["cygongxu_gongxu"].ToString())
                {
                    if (goods_pointstrs2[1] != "")
                    {
                        point = Convert.ToDecimal(goods_pointstrs2[1]);
                    }
                    break;
                }
            }
            // Defaults are set only for keys the caller did not supply, so values passed in are
            // kept.
            if (!cygongxuInfo.ContainsKey("cygongxu_click"))
            {
                cygongxuInfo["cygongxu_click"] = 0;
            }
            if (!cygongxuInfo.ContainsKey("cygongxu_haston_numbe"))
            {
                cygongxuInfo["cygongxu_haston_numbe"] = 0;
            }
            if (!cygongxuInfo.ContainsKey("cygongxu_numbebackongx"))
            {
                cygongxuInfo["cygongxu_numbebackongx"] = 0;
            }
            if (!cygongxuInfo.ContainsKey("cygongxu_pingjia"))
            {
                cygongxuInfo["cygongxu_pingjia"] = 0;
            }
            if (!cygongxuInfo.ContainsKey("cygongxu_pingjiamemo"))
            {
                cygongxuInfo["cygongxu_pingjiamemo"] = "";
            }
            if (!cygongxuInfo.ContainsKey("cygongxu_isupload"))
            {
                cygongxuInfo["cygongxu_isupload"] = 0;
            }
            // The step time in minutes is stored even when no scheduled finish is computed.
            cygongxuInfo["cygongxu_time"] = gongxutime;
            //定时出单
            if (gongxutime > 0 && cygoods_shunxutrue > 0 && cygoods_serveway != "1")
            {
                cygongxuInfo["cygongxu_fdate"] = Convert.ToDateTime(cygongxuInfo["cygongxu_adddate"]).AddMinutes(gongxutime * cygoods_shunxutrue).ToString("yyyy-MM-dd HH:mm:ss.fff");
            }

            // The point value is 0 when no pair matched or the matched value was empty.
            cygongxuInfo["cygongxu_point"] = point;

            return cygongxuInfo;
        }
    }
}
