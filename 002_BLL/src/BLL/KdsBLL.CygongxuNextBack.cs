/*
 * Completes, chains and undoes the processing steps of a kitchen order item, keeping db_cygongxu
 * step rows, the db_cygoods item row and the db_cyorder order row in step with each other.
 * CygongxuFinish2 closes one step inside a transaction and either inserts the next step row or
 * marks the item finished, then adds display names to the result after commit.
 * CygongxuFinishByGoods picks the right finishing path for an item: the plain CygongxuFinish, a
 * reassignment followed by finishing, or CygongxuFinish2 with a step found in the store's KDS
 * staff configuration. CygongxuFinishS runs CygongxuFinish over a batch, CygongxuSelectByGoods and
 * CygongxuGetNext look up the current and next step, and CygongxuBack reopens a finished step.
 */
using Newtonsoft.Json;
using CyriFen;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Security.Principal;
using System.Web.UI;

namespace BLL
{
    public partial class KdsBLL
    {
        #region cygongxu
        /// <summary>
        /// 工序完成
        /// </summary>
        public static ReturnModel CygongxuFinish2(int datas_index, string company, string store, string cygongxu_id, string cygongxu_person, string cygongxu_login, string cygongxu_gongxu, int cygongxu_step, int nextfinish = 0)
        {
            // Finishes step cygongxu_id. If cygongxu_person is not "0", it also inserts the next
            // step row for that person, login and process; "0" instead marks the whole goods item
            // finished. Passing cygongxu_step -1 derives the new step number from the stored one.
            // nextfinish 1 stores click 0 instead of 1 and then finishes the inserted row at once
            // through CygongxuFinish. The returned data is the joined row of the closed step with
            // the new handler values and looked-up names added.
            ReturnModel returnModel = new ReturnModel();
            string insert_id_next = "";
            // The TSHelper carries one transaction. Every exit path inside the try either commits
            // it or rolls it back, so the insert and the updates land together or not at all.
            TSHelper tSHelper = new TSHelper(datas_index);
            try
            {
                // HOLDLOCK keeps the step row locked until commit or rollback. Of two concurrent
                // finishes on the same step, the second waits, then reads statu 1 and gets the
                // conflict reply below. The *2 aliases keep the row's original person, process and
                // login, because the plain keys are overwritten further down.
                List<Dictionary<string, object>> list = tSHelper.Selects("select cygongxu_store,cygongxu_cyorder,cygongxu_cygoods,cygongxu_cygoodsbianhao,cygongxu_step,cygongxu_statu,cygongxu_numbe,cygoods_kds,cygoods_goods,cygoods_goodscate2,cygongxu_numbetrue,cygongxu_unitnumbe,cygoods_unitname2,cygoods_serveway,cygoods_areaname,cygoods_areaname2,cygoods_adddate,cygoods_renshu,cygoods_goodsname,cygoods_sizename,cygoods_unitname,cygoods_pkgname,cygoods_method,cygoods_memo,cygoods_type,cygoods_saletype,cygoods_area,cygongxu_person as cygongxu_person2,cygongxu_gongxu as cygongxu_gongxu2,cygongxu_login as cygongxu_login2,goods_timestr,goods_pointstr,cygoods_shunxutrue,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3 from db_cygongxu with (HOLDLOCK) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_id=@cygongxu_id", new IDbDataParameter[1]
                {
                DBHelper.CreateParameter("cygongxu_id", DbType.Int32,cygongxu_id)
                });
                // Rolling back here also releases the lock taken by the select.
                if (list.Count == 0)
                {
                    tSHelper.TSRollback();
                    returnModel.code = -1;
                    returnModel.msg = "工序不存在";
                    return returnModel;
                }
                Dictionary<string, object> dictionary = list[0];
                string cyOrderId = dictionary["cygongxu_cyorder"].ToString();
                string cygoods_id = dictionary["cygongxu_cygoods"].ToString();
                string cygoods_cygoodsbianhao = dictionary["cygongxu_cygoodsbianhao"].ToString();
                string cygoods_goods = dictionary["cygoods_goods"].ToString();
                string cygoods_goodscate2 = dictionary["cygoods_goodscate2"].ToString();
                string cygoods_method = dictionary["cygoods_method"].ToString();

                string cygoods_kds = dictionary["cygoods_kds"].ToString();
                // Example: if the stored step is 3 and -1 is passed, the new row gets step 4.
                if (cygongxu_step == -1)
                {
                    cygongxu_step = Convert.ToInt16(dictionary["cygongxu_step"]) + 1;
                }

                int cygongxu_statu = Convert.ToInt16(dictionary["cygongxu_statu"]);
                decimal cygongxu_numbe = Convert.ToDecimal(dictionary["cygongxu_numbe"]);
                decimal cygongxu_numbetrue = Convert.ToDecimal(dictionary["cygongxu_numbetrue"]);

                string cygoods_serveway = dictionary["cygoods_serveway"].ToString();
                string goods_timestr = dictionary["goods_timestr"].ToString();
                string goods_pointstr = dictionary["goods_pointstr"].ToString();
                int cygoods_shunxutrue = Convert.ToInt16(dictionary["cygoods_shunxutrue"]);
                // The process join is a left join, so gongxu_type1 can be DBNull; it is then
                // treated as 0.
                int gongxu_type1 = dictionary["gongxu_type1"]==DBNull.Value?0: Convert.ToInt16(dictionary["gongxu_type1"]);
                // Status 1 means the step has already been finished, usually by a concurrent call
                // that held the lock first.
                if (cygongxu_statu == 1)
                {
                    tSHelper.TSRollback();
                    returnModel.code = -1;
                    returnModel.msg = "操作冲突，请稍候";
                    return returnModel;
                }
                // With an actual quantity of zero, the step is closed with its finish time set to
                // its add time. No next row is inserted and the goods item is left unchanged. The
                // early return leaves data unset, so name enrichment and chaining are skipped.
                if (cygongxu_numbetrue == 0M)
                {
                    string click = ",cygongxu_click=1";
                    if (nextfinish == 1)
                    {
                        click = ",cygongxu_click=0";
                    }
                    tSHelper.ExecuteNonQuery("update db_cygongxu set cygongxu_statu=1,cygongxu_fdatetrue=cygongxu_adddate" + click + " where cygongxu_id=@cygongxu_id", new IDbDataParameter[1]
                    {
                    DBHelper.CreateParameter("cygongxu_id", DbType.Int32,cygongxu_id)
                    });
                    tSHelper.TSCommit();
                    returnModel.code = 0;
                    returnModel.msg = "操作成功";
                    return returnModel;
                }
                if (cygongxu_person != "0")
                {
                    Dictionary<string, object> dictionary2 = new Dictionary<string, object>();
                    dictionary2["cygongxu_company"] = company;
                    dictionary2["cygongxu_store"] = store;
                    dictionary2["cygongxu_cyorder"] = cyOrderId;
                    dictionary2["cygongxu_cygoods"] = cygoods_id;
                    dictionary2["cygongxu_cygoodsbianhao"] = cygoods_cygoodsbianhao;
                    // The add time is written as a millisecond-precision string taken from the
                    // server clock.
                    dictionary2["cygongxu_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
                    dictionary2["cygongxu_numbe"] = cygongxu_numbe;
                    dictionary2["cygongxu_numbetrue"] = cygongxu_numbetrue;
                    dictionary2["cygongxu_unitnumbe"] = dictionary["cygongxu_unitnumbe"];
                    dictionary2["cygongxu_step"] = cygongxu_step;
                    dictionary2["cygongxu_person"] = cygongxu_person;
                    dictionary2["cygongxu_login"] = cygongxu_login;
                    dictionary2["cygongxu_gongxu"] = cygongxu_gongxu;
                    dictionary2["cygongxu_statu"] = ((cygongxu_person.ToString() == "0") ? 2 : 0);
                    // The order value passed to CreateCygongxuInfo is the item's
                    // cygoods_shunxutrue only when the process has type1 = 1; otherwise it is 1.
                    dictionary2 = CreateCygongxuInfo(dictionary2, cygoods_serveway, goods_timestr, goods_pointstr, ((gongxu_type1 == 1)?cygoods_shunxutrue:1));
                    // The new row id is kept so the nextfinish chain further down can finish it.
                    insert_id_next = tSHelper.Insert(dictionary2, "db_cygongxu", "cygongxu_id");
                    // These keys now hold the new handler. The *2 keys still hold the previous
                    // ones, which is what the name lookups after commit depend on.
                    dictionary["cygongxu_person"] = cygongxu_person;
                    dictionary["cygongxu_login"] = cygongxu_login;
                    dictionary["cygongxu_gongxu"] = cygongxu_gongxu;
                    returnModel.data = dictionary;
                    // The goods item now points at the process of the newly inserted step.
                    tSHelper.ExecuteNonQuery("update db_cygoods set cygoods_gongxu=@cygoods_gongxu where cygoods_id=@cygoods_id", new IDbDataParameter[2]
                    {
                    DBHelper.CreateParameter("cygoods_id", DbType.Int32,cygoods_id),
                    DBHelper.CreateParameter("cygoods_gongxu", DbType.Int32,cygongxu_gongxu)
                    });
                }
                else
                {
                    dictionary["cygongxu_person"] = cygongxu_person;
                    dictionary["cygongxu_login"] = cygongxu_login;
                    dictionary["cygongxu_gongxu"] = cygongxu_gongxu;
                    returnModel.data = dictionary;
                    // The "goodsfinish" attr tells callers that the whole item is finished;
                    // CygongxuFinishS passes it up to its batch result.
                    returnModel.attr = "goodsfinish";
                    tSHelper.ExecuteNonQuery("update db_cygoods set cygoods_statu=1,cygoods_fdatetrue=getdate() where cygoods_id=@cygoods_id", new IDbDataParameter[1]
                    {
                    DBHelper.CreateParameter("cygoods_id", DbType.Int32,cygoods_id)
                    });
                }
                string click2 = ",cygongxu_click=1";
                if (nextfinish == 1)
                {
                    click2 = ",cygongxu_click=0";
                }
                // The current step is closed in both branches, with the real finish time, before
                // the single commit.
                tSHelper.ExecuteNonQuery("update db_cygongxu set cygongxu_statu=1,cygongxu_fdatetrue=getdate()" + click2 + " where cygongxu_id=@cygongxu_id", new IDbDataParameter[1]
                {
                DBHelper.CreateParameter("cygongxu_id", DbType.Int32,cygongxu_id)
                });
                tSHelper.TSCommit();
            }
            catch (Exception ex)
            {
                // Any failure rolls back the whole transaction, including a next-step row that was
                // already inserted.
                Log.WriteSysLog(ex.ToString());
                tSHelper.TSRollback();
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
            // This enrichment runs after commit. If it throws, the method returns -1 even though
            // the step change is already stored.
            if (((Dictionary<string, object>)returnModel.data).Count > 0)
            {
                try
                {
                    // Only active staff of type 4 in this store are loaded, for the person_name
                    // lookups.
                    List<Dictionary<string, object>> list_person = DALHelp.Selects(datas_index, "select person_id,person_name,person_login,person_gongxu,person_goodstype,person_catetype,person_methodtype,person_inline from db_person with (nolock) where person_store=@person_store and person_type=4 and person_isok=1", new IDbDataParameter[1]
                    {
                        DBHelper.CreateParameter("person_store",DbType.Int32, store )
                    });
                    returnModel.list = KdsBLL.PrintSearch(datas_index, company, store, (Dictionary<string, object>)returnModel.data, 1);
                    List<Dictionary<string, object>> gongxuList = DALHelp.Selects(datas_index, "select gongxu_id,gongxu_name from db_gongxu with (nolock) where gongxu_company=@gongxu_company", new IDbDataParameter[1]
                    {
                    DBHelper.CreateParameter("gongxu_company",DbType.Int32,company)
                    });
                    // The name of the new process. It falls back to "完成" when the id is not a
                    // process of this company, for example the "0" passed when the item is
                    // finished.
                    int foundIndex = gongxuList.FindIndex((Dictionary<string, object> info) => info["gongxu_id"].ToString() == ((Dictionary<string, object>)returnModel.data)["cygongxu_gongxu"].ToString());
                    if (foundIndex > -1)
                    {
                        ((Dictionary<string, object>)returnModel.data)["gongxu_name"] = gongxuList[foundIndex]["gongxu_name"];
                    }
                    else
                    {
                        ((Dictionary<string, object>)returnModel.data)["gongxu_name"] = "完成";
                    }
                    // gongxu_name2 is the process of the step that was just closed, read from the
                    // unchanged alias column.
                    foundIndex = gongxuList.FindIndex((Dictionary<string, object> info) => info["gongxu_id"].ToString() == ((Dictionary<string, object>)returnModel.data)["cygongxu_gongxu2"].ToString());
                    if (foundIndex > -1)
                    {
                        ((Dictionary<string, object>)returnModel.data)["gongxu_name2"] = gongxuList[foundIndex]["gongxu_name"];
                    }
                    // person_name is the new handler's name and person_name2 the previous
                    // handler's. Either is simply absent when the person is not among the loaded
                    // staff.
                    foundIndex = list_person.FindIndex((Dictionary<string, object> info) => info["person_id"].ToString() == ((Dictionary<string, object>)returnModel.data)["cygongxu_person"].ToString());
                    if (foundIndex > -1)
                    {
                        ((Dictionary<string, object>)returnModel.data)["person_name"] = list_person[foundIndex]["person_name"];
                    }
                    foundIndex = list_person.FindIndex((Dictionary<string, object> info) => info["person_id"].ToString() == ((Dictionary<string, object>)returnModel.data)["cygongxu_person2"].ToString());
                    if (foundIndex > -1)
                    {
                        ((Dictionary<string, object>)returnModel.data)["person_name2"] = list_person[foundIndex]["person_name"];
                    }
                }
                catch (Exception ex)
                {
                    Log.WriteSysLog(ex.ToString());
                    returnModel.code = -1;
                    returnModel.msg = "系统错误";
                    return returnModel;
                }
            }
            // The inserted row is finished immediately with an empty person. Its data and list go
            // into data2 and list2 only when that call succeeds; a failure there leaves this
            // call's success result as it is.
            if (nextfinish == 1 && insert_id_next != "")
            {
                ReturnModel returnModel2 = KdsBLL.CygongxuFinish(datas_index, company, store, insert_id_next,"");
                if (returnModel2.code == 0)
                {
                    returnModel.data2 = returnModel2.data;
                    returnModel.list2 = returnModel2.list;
                }
            }
            returnModel.code = 0;
            returnModel.msg = "操作成功";
            return returnModel;
        }

        /// <summary>
        /// Finishes each step id in list through CygongxuFinish with the same person value. Each
        /// item in the returned list holds one successful call's data and list.
        /// </summary>
        public static ReturnModel CygongxuFinishS(int datas_index, string company, string store,string cygongxu_personOld, List<string> list)
        {
            ReturnModel returnModel = new ReturnModel();
            returnModel.code = 0;
            returnModel.msg = "操作成功";
            List<Dictionary<string, object>> list2 = new List<Dictionary<string, object>>();
            // Each id is handled in its own call and transaction, so a failure does not undo
            // earlier ids or stop the loop.
            foreach (string cygongxu_id in list)
            {
                ReturnModel returnModel2 = CygongxuFinish(datas_index, company, store, cygongxu_id, cygongxu_personOld);
                if (returnModel2.code == -1)
                {
                    // The failing result replaces the accumulator, so the last failing id decides
                    // code and msg. Successes after it are still added to list2, and their
                    // goodsfinish attr is set on that replaced object.
                    returnModel = returnModel2;
                }
                else
                {
                    if (returnModel2.attr == "goodsfinish")
                    {
                        returnModel.attr = returnModel2.attr;
                    }
                    Dictionary<string, object> dictionary = new Dictionary<string, object>();
                    dictionary["data"] = (Dictionary<string, object>)returnModel2.data;
                    dictionary["list"] = (List<Dictionary<string, object>>)returnModel2.list;
                    list2.Add(dictionary);
                }

                // The loop pauses 50 ms after each id.
                System.Threading.Thread.Sleep(50);
            }
            returnModel.list = list2;
            return returnModel;
        }

        /// <summary>
        /// Looks up the latest step of a goods item scanned by code, and refuses the item when that
        /// step is already finished.
        /// </summary>
        public static ReturnModel CygongxuSelectByGoods(int datas_index, string store, string code)
        {
            ReturnModel returnModel = new ReturnModel();
            List<IDbDataParameter> parameterList = new List<IDbDataParameter>();
            parameterList.Add(DBHelper.CreateParameter("cygongxu_store", DbType.Int32, store));
            string where_code = "";
            int cygood_id = 0;
            // Codes shorter than 10 characters must parse as an int item id: "12345" becomes
            // cygoods_id 12345, while "12a" fails with a format error. Longer codes are matched
            // against cygoods_barcode as text.
            if (code.Length < 10)
            {
                if (!int.TryParse(code, out cygood_id))
                {
                    returnModel.code = -1;
                    returnModel.msg = "条码格式错误";
                    return returnModel;
                }
                where_code = " and cygoods_id=@cygoods_id";
                parameterList.Add(DBHelper.CreateParameter("cygoods_id", DbType.Int32, code));
            }
            else
            {
                where_code = " and cygoods_barcode=@cygoods_barcode";
                parameterList.Add(DBHelper.CreateParameter("cygoods_barcode", DbType.String, code));
            }
            // top 1 with step descending returns the item's highest step, which is treated as its
            // current state.
            Dictionary<string, object> dictionary = DALHelp.SelectOne(datas_index, "select top 1 cygoods_id,cygongxu_id,cygongxu_company,cygongxu_store,cygoods_kds,cygongxu_adddate,cygongxu_cyorder,cygongxu_cygoods,cygongxu_numbe,cygongxu_numbetrue,cygongxu_unitnumbe,cygoods_unitname2,cygongxu_step,cygongxu_person,cygongxu_login,cygongxu_gongxu,cygongxu_statu,cygongxu_fdatetrue,cygoods_adddate,cygoods_servewaydate,cygoods_sizename,cygoods_unitname,cygoods_goodsname,cygoods_method,cygoods_memo,cygoods_addtype,cygoods_pkgname,cygoods_haston_numbe,cygoods_serveway,cygoods_fdate,cygoods_fdatetrue,gongxu_name,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3,cygoods_areaname,cygoods_areaname2,cygoods_areaparent,cygoods_renshu,cygoods_saletype,cygoods_barcode,person_name from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu where cygongxu_store=@cygongxu_store"+ where_code + " order by cygongxu_step desc", parameterList.ToArray());
            if (dictionary.Count > 0)
            {
                // A finished latest step means the item has no open work left.
                if (Convert.ToInt16(dictionary["cygongxu_statu"]) == 1)
                {
                    returnModel.code = -1;
                    returnModel.msg = "品项已制作完成2";
                    return returnModel;
                }
                returnModel.data = dictionary;
                returnModel.code = 0;
                return returnModel;
            }
            returnModel.code = -1;
            returnModel.msg = "没有相对应的品项";
            return returnModel;
        }

        /// <summary>
        /// Finishes the current open step of goods item cygongxu_cygoods for the given person,
        /// login and process. Returns -2 when no later KDS step accepts that person and login, and
        /// -1 when no open step exists.
        /// </summary>
        public static ReturnModel CygongxuFinishByGoods(int datas_index, string company, string store, string cygongxu_cygoods, string cygongxu_person, string cygongxu_login, string cygongxu_gongxu)
        {
            ReturnModel returnModel = new ReturnModel();
            // Status not 1, highest step first: this picks the most advanced unfinished step of
            // the item.
            Dictionary<string, object> cygongxuInfo = DALHelp.SelectOne(datas_index, "select top 1 cygongxu_id,cygongxu_login,cygongxu_gongxu,cygoods_kds,cygongxu_step from db_cygongxu left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods where cygongxu_cygoods=@cygongxu_cygoods and cygongxu_statu<>1 order by cygongxu_step desc", new IDbDataParameter[1]
            {
                DBHelper.CreateParameter("cygongxu_cygoods",DbType.Int32,cygongxu_cygoods)
            });
            if (cygongxuInfo.Count > 0)
            {
                // Person "0" finishes the open step without naming anyone.
                if (cygongxu_person == "0")
                {
                    return CygongxuFinish(datas_index, company, store, cygongxuInfo["cygongxu_id"].ToString(), "");
                }

                // The requested process is the one the open step already has. The step is assigned
                // to the new person and login with status 0 first, and then finished.
                if (cygongxu_gongxu == cygongxuInfo["cygongxu_gongxu"].ToString())
                {
                    Dictionary<string, object> info = new Dictionary<string, object>
                    {
                        ["cygongxu_id"] = cygongxuInfo["cygongxu_id"],
                        ["cygongxu_person"] = cygongxu_person,
                        ["cygongxu_login"] = cygongxu_login,
                        ["cygongxu_statu"] = 0
                    };
                    ReturnModel returnModel2 = KdsBLL.CygongxuUpdate(datas_index, info);
                    returnModel = CygongxuFinish(datas_index, company, store, cygongxuInfo["cygongxu_id"].ToString(), "");
                    Dictionary<string, object> dictionary = new Dictionary<string, object>();
                    // data2 returns the login the step had before the reassignment, which was read
                    // before CygongxuUpdate ran.
                    dictionary["cygongxu_login"] = cygongxuInfo["cygongxu_login"];
                    returnModel.data2 = dictionary;
                    returnModel.list2 = returnModel2.list;
                    return returnModel;
                }
                // Otherwise the next process is searched for in the store's KDS staff entries for
                // the item's KDS. The position of an entry in the filtered list serves as the step
                // number.
                bool b = false;
                int next_step = Convert.ToInt16(cygongxuInfo["cygongxu_step"]) + 1;

                var kds_person_list = SqlDao.KdsDao.SelectkdspersonList(datas_index, store, true);
                var kds_person_list_filter = kds_person_list.FindAll((Dictionary<string, object> a) => a["kdsperson_kds"].ToString() == cygongxuInfo["cygoods_kds"].ToString());
                int cygongxu_step = Convert.ToInt16(cygongxuInfo["cygongxu_step"]);
                // Example: at step 1 with four entries, indices 2 and 3 are checked in order. Step
                // -1, or too few entries, skips the search and leads to -2.
                if (cygongxu_step > -1 && kds_person_list_filter.Count> cygongxu_step + 1)
                {
                    for (int i = cygongxu_step + 1; i < kds_person_list_filter.Count; i++)
                    {
                        bool shunxu_true = true;
                        string login = kds_person_list_filter[i]["kdsperson_login"].ToString();
                        string person = kds_person_list_filter[i]["kdsperson_person"].ToString();
                        string gongxu = kds_person_list_filter[i]["kdsperson_gongxu"].ToString();
                        // An empty login or person list matches anyone. Otherwise the value must
                        // appear as a comma-wrapped token, so ",7," matches login 7 in ",5,7," but
                        // not in "17".
                        if (login.Length > 0 && login.Contains("," + cygongxu_login + ",") == false)
                        {
                            shunxu_true = false;
                        }
                        if (person.Length > 0 && person.Contains("," + cygongxu_person + ",") == false)
                        {
                            shunxu_true = false;
                        }
                        if (shunxu_true)
                        {
                            b = true;
                            cygongxu_gongxu = gongxu;
                            next_step = i;
                            break;
                        }
                    }
                }

                // The first matching entry gives the process and the step index. nextfinish 1
                // makes CygongxuFinish2 close the open step, insert the matched step and finish it
                // too.
                if (b)
                {
                    return KdsBLL.CygongxuFinish2(datas_index, company, store, cygongxuInfo["cygongxu_id"].ToString(), cygongxu_person, cygongxu_login, cygongxu_gongxu, next_step, 1);
                }

                returnModel.code = -2;
                returnModel.msg = "厨师不匹配3";
                return returnModel;
            }
            returnModel.code = -1;
            returnModel.msg = "品项已制作完成3";
            return returnModel;
        }

        /// <summary>
        /// Finds the KDS staff entry that follows process gongxu_id for KDS cygoods_kds, and lists
        /// the staff able to do that next process.
        /// </summary>
        public static ReturnModel CygongxuGetNext(int datas_index, string company, string store, string cygoods_kds, int gongxu_id)
        {
            ReturnModel returnModel = new ReturnModel();
            List<Dictionary<string, object>> list_gongxu = new List<Dictionary<string, object>>();
            try
            {
                var kds_person_list = SqlDao.KdsDao.SelectkdspersonList(datas_index, store, true);
                List<Dictionary<string, object>> list_kds_person = kds_person_list.FindAll((Dictionary<string, object> a) => a["kdsperson_kds"].ToString() == cygoods_kds);

                List<Dictionary<string, object>> list_person = SqlDao.KdsDao.SelectpersonList(datas_index, store, true);

                int next_index = 0;
                // gongxu_id of 0 or less selects the first entry. Otherwise the entry after the
                // one for gongxu_id is chosen: if the match is at index 2, index 3 is used. A
                // process that is not found stays -1.
                if (gongxu_id > 0)
                {
                    next_index = list_kds_person.FindIndex((Dictionary<string, object> a) => Convert.ToInt32(a["kdsperson_gongxu"]) == gongxu_id);
                    if (next_index > -1) next_index++;
                }
                // When the process is unknown or has no following entry, the call still returns
                // code 0, just with no data and no list.
                if (next_index > -1 && list_kds_person.Count > next_index)
                {
                    string kdsperson_login = list_kds_person[next_index]["kdsperson_login"].ToString();
                    string kdsperson_person = list_kds_person[next_index]["kdsperson_person"].ToString();
                    string kdsperson_gongxu = list_kds_person[next_index]["kdsperson_gongxu"].ToString();
                    // Kept staff must have a login and list the next process as a comma-wrapped
                    // token in person_gongxu.
                    list_person = list_person.FindAll(a => a["person_login"].ToString() != "" && a["person_gongxu"].ToString().Contains("," + kdsperson_gongxu + ","));
                    returnModel.list = list_person;
                    returnModel.data = list_kds_person[next_index];
                }
                returnModel.code = 0;
                returnModel.msg = "操作成功";
                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }

        /// <summary>
        /// Reopens finished step cygongxu_id of goods item cygongxu_cygoods. It deletes every later
        /// step and sets the step, the item and the order back to unfinished, all in one
        /// transaction.
        /// </summary>
        public static ReturnModel CygongxuBack(int datas_index, string store,string cygongxu_id,string cygongxu_cygoods)
        {
            ReturnModel returnModel = new ReturnModel();
            // All steps of the item are read outside the transaction, ordered by id. The
            // later-step checks and deletes below work on this snapshot.
            List<Dictionary<string, object>> list = DALHelp.Selects(datas_index, "select cygongxu_id,cygongxu_statu,cygongxu_step,cygongxu_login,cygongxu_gongxu from db_cygongxu where cygongxu_cygoods=@cygongxu_cygoods order by cygongxu_id", new IDbDataParameter[1]
            {
                DBHelper.CreateParameter("cygongxu_cygoods",DbType.Int32,cygongxu_cygoods)
            });
            TSHelper tSHelper = new TSHelper(datas_index);
            try
            {
                // Indexing [0] throws when the id does not exist; the catch turns that into a
                // rolled-back system error.
                Dictionary<string, object> dictionary = ((List<Dictionary<string, object>>)tSHelper.Selects("select cygongxu_step,cygongxu_statu,cygongxu_cyorder from db_cygongxu with (HOLDLOCK) where cygongxu_id=@cygongxu_id", new IDbDataParameter[1]
                {
                DBHelper.CreateParameter("cygongxu_id",DbType.Int32,cygongxu_id)
                }))[0];
                string cyOrderId = dictionary["cygongxu_cyorder"].ToString();
                int cygongxu_step = Convert.ToInt16(dictionary["cygongxu_step"]);
                int cygongxu_statu = Convert.ToInt16(dictionary["cygongxu_statu"]);
                // Status 0 means the step is still open, so there is nothing to undo.
                if (cygongxu_statu == 0)
                {
                    tSHelper.TSRollback();
                    returnModel.code = -1;
                    returnModel.msg = "操作冲突，请稍候";
                    return returnModel;
                }
                // Undo is refused when any later step is already finished, because that work
                // depends on this one.
                int foundIndex = list.FindIndex((Dictionary<string, object> a) => Convert.ToInt16(a["cygongxu_step"]) > cygongxu_step && a["cygongxu_statu"].ToString() == "1");
                if (foundIndex > -1)
                {
                    tSHelper.TSRollback();
                    returnModel.code = -1;
                    returnModel.msg = "下一道工序已完成，无法撤销";
                    return returnModel;
                }
                List<Dictionary<string, object>> list2 = list.FindAll((Dictionary<string, object> a) => Convert.ToInt16(a["cygongxu_step"]) > cygongxu_step);

                // Every later step is deleted. data ends up holding the last deleted row, or stays
                // unset when there were none.
                foreach (Dictionary<string, object> item in list2)
                {
                    tSHelper.ExecuteNonQuery("delete from db_cygongxu where cygongxu_id=@cygongxu_id", new IDbDataParameter[1]
                    {
                    DBHelper.CreateParameter("cygongxu_id", DbType.Int32, item["cygongxu_id"])
                    });
                    returnModel.data = item;
                }
                // The reopened row returns its process through OUTPUT. If no row comes back, "0"
                // is used.
                DataRow dataRecord = tSHelper.ExecuteReader("update db_cygongxu set cygongxu_statu=0,cygongxu_fdatetrue=null output inserted.cygongxu_gongxu where cygongxu_id=@cygongxu_id", true, new IDbDataParameter[1]
                {
                DBHelper.CreateParameter("cygongxu_id", DbType.Int32, cygongxu_id)
                });
                string cygongxu_gongxu = "0";
                if (dataRecord != null)
                {
                    cygongxu_gongxu = dataRecord["cygongxu_gongxu"].ToString();
                }
                // The item is marked unfinished again and points back at the reopened step's
                // process.
                tSHelper.ExecuteNonQuery("update db_cygoods set cygoods_statu=0,cygoods_fdatetrue=null,cygoods_gongxu=@cygoods_gongxu where cygoods_id=@cygoods_id", new IDbDataParameter[2]
                {
                DBHelper.CreateParameter("cygoods_id",DbType.Int32,cygongxu_cygoods),
                DBHelper.CreateParameter("cygoods_gongxu",DbType.Int32,cygongxu_gongxu)
                });
                // The whole order is also marked unfinished, since one of its items is open again.
                tSHelper.ExecuteNonQuery("update db_cyorder set cyorder_statu=0,cyorder_fdatetrue=null where cyorder_id=@cyorder_id", new IDbDataParameter[1]
                {
                DBHelper.CreateParameter("cyorder_id",DbType.Int32,cyOrderId)
                });
                tSHelper.TSCommit();
                returnModel.code = 0;
                returnModel.msg = "操作成功";
                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tSHelper.TSRollback();
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }

        #endregion
    }
}
