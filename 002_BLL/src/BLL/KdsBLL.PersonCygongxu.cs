/*
 * Manages person records and their persongoods rows, and builds filtered, joined queries over
 * process-step (cygongxu) rows. PersonDelete and PersonUpdate follow one pattern. Each does an
 * optional session check through BLLBase and reads the person row first. All table changes then
 * run inside one TSHelper transaction that is committed or rolled back as a unit. Afterwards each
 * reloads the KdsDao lists for the person's store and writes a LoginBLL.RiziInsert log entry. The
 * Where methods turn a loosely typed filter dictionary into a SQL condition string plus parameters
 * in a WhereModel, which the Select and Page methods hand to DALHelp or PageHelp.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Web;
using CyriFen;
using WeixinPay;
using Weixin;
using System.Xml.Linq;
using System.Xml.XPath;
using SqlDao;
using Sms;

namespace BLL
{
    public partial class KdsBLL
    {
        //员工-删除
        public static ReturnModel PersonDelete(int datas_index, string person_id, string sessionid)
        {
            // The result starts as a fresh ReturnModel; when the session check runs, it is
            // replaced by the model that check returns.
            ReturnModel retMod = new ReturnModel();

            //加载登录用户信息
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            // An empty sessionid skips the authorization check and, later, the log entry as well,
            // so loginInfo stays empty in that case.
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                retMod = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                // A non-zero code from the check stops the method before anything is read or
                // deleted, passing the check's own code and message back.
                if (retMod.code != 0)
                {
                    return retMod;
                }
            }
            // The person's name, company and store are read before the delete because these values
            // are still needed for the list reloads and the log text after the rows are gone.
            Dictionary<string, object> personinfo = DALHelp.SelectKey(datas_index, "person_id", person_id, "db_person with (nolock)", "person_name,person_company,person_store");

            // One TSHelper instance holds the transaction for both deletes, so they are committed
            // or rolled back together.
            TSHelper sh = new TSHelper(datas_index);
            // The main db_person row and every db_persongoods row whose persongoods_person equals
            // this id are removed in the same transaction, so a failure in either statement leaves
            // both tables unchanged.
            try
            {
                //删除主表
                sh.Delete("person_id", person_id, "db_person");

                //删除从表
                sh.ExecuteNonQuery("delete from db_persongoods where persongoods_person=@persongoods_person", DBHelper.CreateParameter("persongoods_person", System.Data.DbType.Int32, person_id));

                // Commit comes before the reloads so that KdsDao reads the tables as they are
                // after the delete.
                sh.TSCommit();

                // All four KdsDao lists are reloaded only for the store the deleted person
                // belonged to, each called with false as the third argument.
                string store = personinfo["person_store"].ToString();
                KdsDao.SelectpersonList(datas_index, store, false);
                KdsDao.Selectpersongoods1List(datas_index, store, false);
                KdsDao.Selectpersongoods2List(datas_index, store, false);
                KdsDao.Selectpersongoods3List(datas_index, store, false);

                retMod.code = 0;
                retMod.msg = "操作成功";

                //系统日志
                if (sessionid != "" && loginInfo.Count > 0 && personinfo.Count > 0)
                {
                    // The log entry is written only when a session was given, login info was
                    // loaded and the person row was found; it records the stored name under the
                    // person's company and the login's store.
                    BLL.LoginBLL.RiziInsert(datas_index, 1, personinfo["person_company"].ToString(), loginInfo["login_id"].ToString(), "删除厨师 " + personinfo["person_name"].ToString(), "厨师", loginInfo["login_store1"].ToString());
                }
                return retMod;
            }
            catch (Exception ex)
            {
                // An exception is written to the system log, the transaction is rolled back, and
                // the caller gets code -1 with a generic message instead of the exception.
                Log.WriteSysLog(ex.ToString());
                sh.TSRollback();

                retMod.code = -1;
                retMod.msg = "系统错误";

                return retMod;
            }
        }

        //员工-新增修改
        public static ReturnModel PersonUpdate(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> goodsList, List<Dictionary<string, object>> cateList, List<Dictionary<string, object>> methodlist, List<Dictionary<string, object>> persongoodslist, List<Dictionary<string, object>> personcatelist, List<Dictionary<string, object>> personmethodlist, string sessionid)
        {
            // Same session-check pattern as PersonDelete: a non-empty sessionid must authorize, an
            // empty one skips the check and the final log entry.
            ReturnModel retMod = new ReturnModel();

            //加载登录用户信息
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                retMod = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (retMod.code != 0)
                {
                    return retMod;
                }
            }

            // info must contain person_id; it keys both this pre-read and the main-table update
            // below. The values read here are those from before the update, so the store and the
            // fallback log name come from the stored row.
            Dictionary<string, object> personinfo = DALHelp.SelectKey(datas_index, "person_id", info["person_id"].ToString(), "db_person with (nolock)", "person_name,person_company,person_store");

            TSHelper sh = new TSHelper(datas_index);
            try
            {
                //修改主表
                sh.Update(info, "db_person", "person_id");

                //修改从表
                List<Dictionary<string, object>> itemList = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> itemList2 = new List<Dictionary<string, object>>();
                // old_idArr gathers persongoods_id values of existing rows marked for removal from
                // all three existing-row lists, so a single Deletes call removes them.
                List<object> old_idArr = new List<object>();
                //商品的新增
                if (goodsList.Count > 0)
                {
                    // A goodsList row without a persongoods_id key counts as new: it is stamped
                    // with this person's id and queued for insert. Rows that already carry an id
                    // are not touched here.
                    foreach (Dictionary<string, object> item in goodsList)
                    {
                        if (!item.ContainsKey("persongoods_id"))
                        {
                            item["persongoods_person"] = info["person_id"];
                            itemList.Add(item);
                        }
                    }
                }
                //口味的新增
                if (cateList.Count > 0)
                {
                    // cateList rows follow the same rule and go into the same insert list, since
                    // they are stored in db_persongoods too.
                    foreach (Dictionary<string, object> item in cateList)
                    {
                        if (!item.ContainsKey("persongoods_id"))
                        {
                            item["persongoods_person"] = info["person_id"];
                            itemList.Add(item);
                        }
                    }
                }
                //做法的新增
                if (methodlist.Count > 0)
                {
                    // methodlist rows are handled the same way as the two lists above.
                    foreach (Dictionary<string, object> item in methodlist)
                    {
                        if (!item.ContainsKey("persongoods_id"))
                        {
                            item["persongoods_person"] = info["person_id"];
                            itemList.Add(item);
                        }
                    }
                }

                //记录所有有变化的旧id
                if (persongoodslist.Count > 0)
                {
                    // Every row in these lists must carry a flag key. A flag of "0" marks the row
                    // for deletion; any other value keeps it. Example: rows {persongoods_id 7,
                    // flag "0"} and {persongoods_id 9, flag "1"} add only 7.
                    foreach (Dictionary<string, object> item in persongoodslist)
                    {
                        if (item["flag"].ToString() == "0")
                        {
                            old_idArr.Add(item["persongoods_id"]);
                        }
                    }
                }

                //商品口味
                if (personcatelist.Count > 0)
                {
                    // Existing cate rows use the same flag rule as persongoodslist.
                    foreach (Dictionary<string, object> item in personcatelist)
                    {
                        if (item["flag"].ToString() == "0")
                        {
                            old_idArr.Add(item["persongoods_id"]);
                        }
                    }
                }
                //商品做法
                if (personmethodlist.Count > 0)
                {
                    // Existing method rows use the same flag rule.
                    foreach (Dictionary<string, object> item in personmethodlist)
                    {
                        if (item["flag"].ToString() == "0")
                        {
                            old_idArr.Add(item["persongoods_id"]);
                        }
                    }
                }
                // Deletes run before inserts, all inside one transaction. An entry removed and
                // re-added in the same call is therefore deleted and inserted again as a new row.
                sh.Deletes("persongoods_id", old_idArr, "db_persongoods");
                sh.Updates(itemList2, "db_persongoods", "persongoods_id");
                sh.Inserts(itemList, "db_persongoods");

                // Nothing from the update, deletes or inserts is committed until this point.
                sh.TSCommit();

                // The reloads use the store read before the update, after the commit so they see
                // the new rows.
                string store = personinfo["person_store"].ToString();
                KdsDao.SelectpersonList(datas_index, store, false);
                KdsDao.Selectpersongoods1List(datas_index, store, false);
                KdsDao.Selectpersongoods2List(datas_index, store, false);
                KdsDao.Selectpersongoods3List(datas_index, store, false);

                retMod.code = 0;
                retMod.msg = "操作成功";

                //系统日志
                if (sessionid != "" && loginInfo.Count > 0 && personinfo.Count > 0)
                {
                    // The log prefers person_name from info, so a renamed person is logged under
                    // the new name; otherwise the stored name read before the update is used.
                    BLL.LoginBLL.RiziInsert(datas_index, 1, personinfo["person_company"].ToString(), loginInfo["login_id"].ToString(), "修改厨师 " + (info.ContainsKey("person_name") ? info["person_name"] : personinfo["person_name"]).ToString(), "厨师", loginInfo["login_store1"].ToString());
                }

                return retMod;
            }
            catch (Exception ex)
            {
                // On any exception the whole transaction, including the main-table update, is
                // rolled back and code -1 is returned.
                Log.WriteSysLog(ex.ToString());
                sh.TSRollback();

                retMod.code = -1;
                retMod.msg = "系统错误";

                return retMod;
            }
        }

        //员工-Where
        public static WhereModel PersongoodsWhere(Dictionary<string, object> whereObj)
        {
            // Only company and store filters are supported; a missing key or an empty string adds
            // no condition.
            WhereModel whereMod = new WhereModel();
            StringBuilder whereStr = new StringBuilder();

            if (whereObj.ContainsKey("persongoods_company") && whereObj["persongoods_company"].ToString() != "")
            {
                whereStr.Append(" and persongoods_company=@persongoods_company");
                whereMod.para.Add(DBHelper.CreateParameter("persongoods_company", System.Data.DbType.Int32, whereObj["persongoods_company"]));
            }
            if (whereObj.ContainsKey("persongoods_store") && whereObj["persongoods_store"].ToString() != "")
            {
                whereStr.Append(" and persongoods_store=@persongoods_store");
                whereMod.para.Add(DBHelper.CreateParameter("persongoods_store", System.Data.DbType.Int32, whereObj["persongoods_store"]));
            }


            // Every condition starts with " and", so removing four characters and prepending
            // "where" turns " and persongoods_company=@persongoods_company" into "where
            // persongoods_company=@persongoods_company". With no conditions the string stays empty
            // and the query is unfiltered.
            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }
            whereMod.where = whereStr.ToString();

            return whereMod;
        }

        //员工-所有
        public static ReturnModel PersongoodsSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr)
        {
            // No session check is made here; all columns of matching db_persongoods rows are
            // returned.
            ReturnModel retMod = new ReturnModel();

            WhereModel whereMod = PersongoodsWhere(whereObj);

            string table = "db_persongoods with (nolock)";
            string field = "*";

            // orderStr is passed to DALHelp as given, and the parameters line up with the names in
            // the where string.
            retMod.list = DALHelp.SelectBy(datas_index, whereMod.where, table, field, orderStr, whereMod.para.ToArray());

            retMod.code = 0;
            retMod.msg = "";

            return retMod;
        }




        //工序流程-Where
        public static WhereModel CygongxuWhere(Dictionary<string, object> whereObj)
        {
            // Several conditions refer to joined columns such as db_goods.goods_catepath and the
            // cygoods_, gongxu_ and goods_cate fields. The result is therefore only valid inside
            // the joined derived table built by CygongxuPage and CygongxuSelect.
            WhereModel whereMod = new WhereModel();
            StringBuilder whereStr = new StringBuilder();

            // Date bounds use cygongxu_adddate unless datefield is supplied and matches the
            // identifier pattern (letters, digits, underscore or dot, not starting with a digit).
            // A name failing the pattern falls back to the default without error.
            string datefield = "cygongxu_adddate";
            if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "" && Regex.IsMatch(whereObj["datefield"].ToString(), @"^[A-Za-z_][A-Za-z0-9_.]*$"))
            {
                datefield = whereObj["datefield"].ToString();
            }
            // Both bounds are inclusive and independent; giving only startdate yields an
            // open-ended range.
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                whereStr.Append(" and " + datefield + ">=@startdate");
                whereMod.para.Add(DBHelper.CreateParameter("startdate", System.Data.DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                whereStr.Append(" and " + datefield + "<=@enddate");
                whereMod.para.Add(DBHelper.CreateParameter("enddate", System.Data.DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("cygongxu_company") && whereObj["cygongxu_company"].ToString() != "")
            {
                whereStr.Append(" and cygongxu_company=@cygongxu_company");
                whereMod.para.Add(DBHelper.CreateParameter("cygongxu_company", System.Data.DbType.Int32, whereObj["cygongxu_company"]));
            }
            if (whereObj.ContainsKey("cygongxu_store") && whereObj["cygongxu_store"].ToString() != "")
            {
                whereStr.Append(" and cygongxu_store=@cygongxu_store");
                whereMod.para.Add(DBHelper.CreateParameter("cygongxu_store", System.Data.DbType.Int32, whereObj["cygongxu_store"]));
            }
            if (whereObj.ContainsKey("cygongxu_login") && whereObj["cygongxu_login"].ToString() != "")
            {
                whereStr.Append(" and cygongxu_login=@cygongxu_login");
                whereMod.para.Add(DBHelper.CreateParameter("cygongxu_login", System.Data.DbType.Int32, whereObj["cygongxu_login"]));
            }
            if (whereObj.ContainsKey("cygongxu_person") && whereObj["cygongxu_person"].ToString() != "")
            {
                whereStr.Append(" and cygongxu_person=@cygongxu_person");
                whereMod.para.Add(DBHelper.CreateParameter("cygongxu_person", System.Data.DbType.Int32, whereObj["cygongxu_person"]));
            }
            if (whereObj.ContainsKey("cygongxu_gongxu") && whereObj["cygongxu_gongxu"].ToString() != "")
            {
                whereStr.Append(" and cygongxu_gongxu=@cygongxu_gongxu");
                whereMod.para.Add(DBHelper.CreateParameter("cygongxu_gongxu", System.Data.DbType.Int32, whereObj["cygongxu_gongxu"]));
            }
            if (whereObj.ContainsKey("cygongxu_statu") && whereObj["cygongxu_statu"].ToString() != "")
            {
                whereStr.Append(" and cygongxu_statu=@cygongxu_statu");
                whereMod.para.Add(DBHelper.CreateParameter("cygongxu_statu", System.Data.DbType.Int16, whereObj["cygongxu_statu"]));
            }
            if (whereObj.ContainsKey("goods_cate") && whereObj["goods_cate"].ToString() != "")
            {
                // goods_cate is wrapped in commas before the charindex search, so against a
                // comma-delimited path the id 5 is searched as ",5," and does not match inside
                // ",15,".
                whereStr.Append(" and charindex(@goods_catepath, db_goods.goods_catepath)>0");
                whereMod.para.Add(DBHelper.CreateParameter("goods_catepath", System.Data.DbType.String, "," + whereObj["goods_cate"].ToString() + ","));
            }
            if (whereObj.ContainsKey("goods_cate1") && whereObj["goods_cate1"].ToString() != "")
            {
                whereStr.Append(" and goods_cate1=@goods_cate1");
                whereMod.para.Add(DBHelper.CreateParameter("goods_cate1", System.Data.DbType.Int32, whereObj["goods_cate1"]));
            }
            if (whereObj.ContainsKey("goods_cate2") && whereObj["goods_cate2"].ToString() != "")
            {
                whereStr.Append(" and goods_cate2=@goods_cate2");
                whereMod.para.Add(DBHelper.CreateParameter("goods_cate2", System.Data.DbType.Int32, whereObj["goods_cate2"]));
            }

            if (whereObj.ContainsKey("cygoods_kds") && whereObj["cygoods_kds"].ToString() != "")
            {
                // The literal string ">0" is a special value meaning any non-zero kds and is added
                // without a parameter; any other value is compared for equality as an Int32.
                if (whereObj["cygoods_kds"].ToString() == ">0")
                {
                    whereStr.Append(" and cygoods_kds>0");
                }
                else
                {
                    whereStr.Append(" and cygoods_kds=@cygoods_kds");
                    whereMod.para.Add(DBHelper.CreateParameter("cygoods_kds", System.Data.DbType.Int32, whereObj["cygoods_kds"]));
                }
            }
            if (whereObj.ContainsKey("cygoods_pkgflg") && whereObj["cygoods_pkgflg"].ToString() != "")
            {
                // The literal "!=1" selects rows whose cygoods_pkgflg differs from 1; any other
                // value must match exactly as an Int16.
                if (whereObj["cygoods_pkgflg"].ToString() == "!=1")
                {
                    whereStr.Append(" and cygoods_pkgflg<>1");
                }
                else
                {
                    whereStr.Append(" and cygoods_pkgflg=@cygoods_pkgflg");
                    whereMod.para.Add(DBHelper.CreateParameter("cygoods_pkgflg", System.Data.DbType.Int16, whereObj["cygoods_pkgflg"]));
                }
            }
            if (whereObj.ContainsKey("cygoods_goodstype") && whereObj["cygoods_goodstype"].ToString() != "")
            {
                whereStr.Append(" and cygoods_goodstype=@cygoods_goodstype");
                whereMod.para.Add(DBHelper.CreateParameter("cygoods_goodstype", System.Data.DbType.Int16, whereObj["cygoods_goodstype"]));
            }
            if (whereObj.ContainsKey("cygoods_serveway") && whereObj["cygoods_serveway"].ToString() != "")
            {
                whereStr.Append(" and cygoods_serveway=@cygoods_serveway");
                whereMod.para.Add(DBHelper.CreateParameter("cygoods_serveway", System.Data.DbType.Int16, whereObj["cygoods_serveway"]));
            }
            if (whereObj.ContainsKey("cygoods_shiduan") && whereObj["cygoods_shiduan"].ToString() != "")
            {
                whereStr.Append(" and cygoods_shiduan=@cygoods_shiduan");
                whereMod.para.Add(DBHelper.CreateParameter("cygoods_shiduan", System.Data.DbType.String, whereObj["cygoods_shiduan"]));
            }

            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // When keyword is non-empty, keyfield must also be present in whereObj. The field
                // name is placed directly into the SQL only if it matches the identifier pattern;
                // otherwise the keyword filter is dropped entirely.
                string keyfield = whereObj["keyfield"].ToString();
                if (Regex.IsMatch(keyfield, @"^[A-Za-z_][A-Za-z0-9_.]*$"))
                {
                    // The two name fields use charindex, a substring match, so keyword "ab"
                    // matches "cabd"; every other field needs an exact match with the keyword.
                    if (keyfield == "cygoods_goodsname" || keyfield == "cygoods_areaname")
                    {
                        whereStr.Append(" and charindex(@keyword," + keyfield + ")>0");
                    }
                    else
                    {
                        whereStr.Append(" and " + keyfield + "=@keyword");
                    }

                    whereMod.para.Add(DBHelper.CreateParameter("keyword", System.Data.DbType.String, whereObj["keyword"]));
                }
            }

            if (whereObj.ContainsKey("gongxu_type") && whereObj["gongxu_type"].ToString() != "")
            {
                whereStr.Append(" and gongxu_type=@gongxu_type");
                whereMod.para.Add(DBHelper.CreateParameter("gongxu_type", System.Data.DbType.Int16, whereObj["gongxu_type"]));
            }
            if (whereObj.ContainsKey("cygoods_saletype") && whereObj["cygoods_saletype"].ToString() != "")
            {
                whereStr.Append(" and cygoods_saletype=@cygoods_saletype");
                whereMod.para.Add(DBHelper.CreateParameter("cygoods_saletype", System.Data.DbType.String, whereObj["cygoods_saletype"]));
            }

            // Same trimming as in PersongoodsWhere: the leading " and" is replaced by "where", and
            // an empty condition set leaves the string empty.
            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }
            whereMod.where = whereStr.ToString();

            return whereMod;
        }

        //工序流程-分页列表
        public static PageModel CygongxuPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid, int pagetype = 2)
        {
            // Results, totals and any authorization failure are all reported through this
            // PageModel.
            PageModel pageMod = new PageModel();

            //加载登录用户信息
            ReturnModel retMod = new ReturnModel();
            // When the session check fails, its code and message are copied into the page model
            // and no query is run.
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                retMod = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> login = bllBase.loginInfo;

                if (retMod.code != 0)
                {
                    pageMod.code = retMod.code;
                    pageMod.msg = retMod.msg;
                    return pageMod;
                }
            }

            // whereMod is applied inside the derived table, where the joined columns it refers to
            // are available.
            WhereModel whereMod = CygongxuWhere(whereObj);
            string where_tmp = "";
            // cygongxu_chaotime exists only as a computed alias of the derived table, so its
            // filter goes into a separate outer where_tmp. "1" keeps late steps, "0" keeps steps
            // that were not late, and any other value adds nothing.
            if (whereObj.ContainsKey("ischaotime") && whereObj["ischaotime"].ToString() != "")
            {
                if (whereObj["ischaotime"].ToString() == "1")
                {
                    where_tmp += " and cygongxu_chaotime>0";
                }
                else if (whereObj["ischaotime"].ToString() == "0")
                {
                    where_tmp += " and cygongxu_chaotime=0";
                }
            }
            // Same trimming as the Where methods: " and cygongxu_chaotime>0" becomes "where
            // cygongxu_chaotime>0".
            if (where_tmp.Length > 5)
            {
                where_tmp = "where" + where_tmp.Substring(4, where_tmp.Length - 4);
            }
            // cygoods_money is cygoods_price times cygongxu_numbetrue, and cygongxu_numbeback is
            // cygongxu_numbe minus cygongxu_numbetrue, both computed per row.
            string field = "cygoods_id,cygongxu_id,cygongxu_company,cygongxu_store,cygoods_kds,cygongxu_adddate,cygongxu_cyorder,cygongxu_cygoods,cygongxu_numbe,cygongxu_numbetrue,cygongxu_unitnumbe,cygoods_unitname2,cygongxu_step,cygongxu_person,cygongxu_login,cygongxu_gongxu,cygongxu_statu,cygongxu_fdatetrue,cygongxu_haston_numbe,cygongxu_numbebackongx,cygoods_adddate,cygoods_servewaydate,cygoods_sizename,cygoods_unitname,cygoods_goodsname,cygoods_price,cygoods_price*cygongxu_numbetrue as cygoods_money,cygoods_method,cygoods_memo,cygoods_addtype,cygoods_pkgname,cygoods_haston_numbe,cygoods_serveway,cygoods_fdate,cygoods_fdatetrue,gongxu_name,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3,cygoods_areaname,cygoods_areaname2,cygoods_areaparent,cygoods_renshu,cygoods_saletype,cygoods_barcode,person_name,login_name,store_name,kds_name,cygoods_idapi,cygoods_goodstype,cygoods_hanton_adddate,cygoods_hanton_modidate,cygongxu_click,cygongxu_numbe-cygongxu_numbetrue as cygongxu_numbeback";
            // cygongxu_timetrue is minutes rounded up. A step added at or after
            // cygoods_servewaydate counts from cygongxu_adddate to cygongxu_fdatetrue. One added
            // earlier but finished after servewaydate counts from servewaydate. Otherwise it is 0.
            // Example: added 10:00:00, servewaydate 10:05:00, finished 10:07:30 gives
            // CEILING(150/60) = 3.
            field += ",case when DATEDIFF(ss,cygoods_servewaydate,cygongxu_adddate)>=0 then CEILING(CAST(DATEDIFF(ss,cygongxu_adddate,cygongxu_fdatetrue) as float) / 60) when DATEDIFF(ss,cygoods_servewaydate,cygongxu_adddate)<0 and DATEDIFF(ss,cygoods_servewaydate,cygongxu_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygongxu_fdatetrue) as float) / 60) else 0 end as cygongxu_timetrue";
            // When gongxu_type1 is 1 the step time is multiplied by cygoods_shunxutrue; for any
            // other value cygongxu_time is returned unchanged.
            field += ",case when gongxu_type1=1 then cygongxu_time*cygoods_shunxutrue else cygongxu_time end as cygongxu_time";
            // cygongxu_chaotime is the minutes by which cygongxu_fdatetrue passes cygongxu_fdate,
            // rounded up: 61 seconds late gives 2, while on time or early gives 0.
            field += ",case when DATEDIFF(ss,cygongxu_fdate,cygongxu_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cygongxu_fdate,cygongxu_fdatetrue) as float) / 60) else 0 end as cygongxu_chaotime";

            // Every join is a left join, so a step row is kept even when its goods, person, login,
            // store or kds row is absent; those columns are then null.
            string table = "(select " + field + " from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods left join db_login with (nolock) on login_id=cygongxu_login left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu left join db_store with (nolock) on store_id=cygongxu_store left join db_kds with (nolock) on kds_id=cygoods_kds " + whereMod.where + ") as tmp2";
            string primaryKey = "cygongxu_id";
            string distinctField = "";

            // sumFields names the columns PageHelp totals over the filtered rows; the totals come
            // back in SumInfo and are returned as pageMod.data.
            Dictionary<string, string> sumFields = new Dictionary<string, string>();
            sumFields.Add("cygongxu_numbetrue", "cygongxu_numbetrue");
            sumFields.Add("cygoods_money", "cygoods_money");

            // Pagetype, PageIndex and PageSize are set before PageSelectBy. The outer query
            // selects all columns of tmp2 filtered by where_tmp, using the inner parameters.
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.Pagetype = pagetype;
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(where_tmp, table, "*", orderStr, sumFields, primaryKey, distinctField, whereMod.para.ToArray());

            pageMod.code = 0;
            pageMod.msg = "";
            // The page number and record count are read back from pageHelp after the query rather
            // than echoing the inputs.
            pageMod.page = pageHelp.PageIndex;
            pageMod.count = pageHelp.RecordCount;
            pageMod.list = pageHelp.rows;
            pageMod.data = pageHelp.SumInfo;
            return pageMod;
        }

        //工序流程-所有
        public static ReturnModel CygongxuSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Same authorization rule as CygongxuPage: a failed check returns its own code and
            // message without querying.
            ReturnModel retMod = new ReturnModel();

            //加载登录用户信息
            if (sessionid != "")
            {
                BLLBase bllBase = new BLLBase(datas_index);
                retMod = bllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> login = bllBase.loginInfo;

                if (retMod.code != 0)
                {
                    return retMod;
                }
            }

            // The query matches CygongxuPage, but without paging or totals. The field list, joins
            // and chaotime filter are written out again here, so a change to one method must be
            // repeated in the other.
            WhereModel whereMod = CygongxuWhere(whereObj);
            string where_tmp = "";
            if (whereObj.ContainsKey("ischaotime") && whereObj["ischaotime"].ToString() != "")
            {
                if (whereObj["ischaotime"].ToString() == "1")
                {
                    where_tmp += " and cygongxu_chaotime>0";
                }
                else if (whereObj["ischaotime"].ToString() == "0")
                {
                    where_tmp += " and cygongxu_chaotime=0";
                }
            }
            if (where_tmp.Length > 5)
            {
                where_tmp = "where" + where_tmp.Substring(4, where_tmp.Length - 4);
            }
            string field = "cygoods_id,cygongxu_id,cygongxu_company,cygongxu_store,cygoods_kds,cygongxu_adddate,cygongxu_cyorder,cygongxu_cygoods,cygongxu_numbe,cygongxu_numbetrue,cygongxu_unitnumbe,cygoods_unitname2,cygongxu_step,cygongxu_person,cygongxu_login,cygongxu_gongxu,cygongxu_statu,cygongxu_fdatetrue,cygongxu_haston_numbe,cygongxu_numbebackongx,cygoods_adddate,cygoods_servewaydate,cygoods_sizename,cygoods_unitname,cygoods_goodsname,cygoods_price,cygoods_price*cygongxu_numbetrue as cygoods_money,cygoods_method,cygoods_memo,cygoods_addtype,cygoods_pkgname,cygoods_haston_numbe,cygoods_serveway,cygoods_fdate,cygoods_fdatetrue,gongxu_name,gongxu_type,gongxu_type1,gongxu_type2,gongxu_type3,cygoods_areaname,cygoods_areaname2,cygoods_areaparent,cygoods_renshu,cygoods_saletype,cygoods_barcode,person_name,login_name,store_name,kds_name,cygoods_idapi,cygoods_goodstype,cygoods_hanton_adddate,cygoods_hanton_modidate,cygongxu_click,cygongxu_numbe-cygongxu_numbetrue as cygongxu_numbeback";
            field += ",case when DATEDIFF(ss,cygoods_servewaydate,cygongxu_adddate)>=0 then CEILING(CAST(DATEDIFF(ss,cygongxu_adddate,cygongxu_fdatetrue) as float) / 60) when DATEDIFF(ss,cygoods_servewaydate,cygongxu_adddate)<0 and DATEDIFF(ss,cygoods_servewaydate,cygongxu_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cygoods_servewaydate,cygongxu_fdatetrue) as float) / 60) else 0 end as cygongxu_timetrue";
            field += ",case when gongxu_type1=1 then cygongxu_time*cygoods_shunxutrue else cygongxu_time end as cygongxu_time";
            field += ",case when DATEDIFF(ss,cygongxu_fdate,cygongxu_fdatetrue)>0 then CEILING(CAST(DATEDIFF(ss,cygongxu_fdate,cygongxu_fdatetrue) as float) / 60) else 0 end as cygongxu_chaotime";

            string table = "(select " + field + " from db_cygongxu with (nolock) left join db_cygoods with (nolock) on cygoods_id=cygongxu_cygoods left join db_goods with (nolock) on goods_id=cygoods_goods left join db_login with (nolock) on login_id=cygongxu_login left join db_person with (nolock) on person_id=cygongxu_person left join db_gongxu with (nolock) on gongxu_id=cygongxu_gongxu left join db_store with (nolock) on store_id=cygongxu_store left join db_kds with (nolock) on kds_id=cygoods_kds " + whereMod.where + ") as tmp2";
            // All matching rows are returned in one list, ordered by orderStr; where_tmp filters
            // the outer query and the parameters serve the inner condition.
            retMod.list = DALHelp.SelectBy(datas_index, where_tmp, table, "*", orderStr, whereMod.para.ToArray());

            retMod.code = 0;
            retMod.msg = "";
            return retMod;
        }


    }



}
