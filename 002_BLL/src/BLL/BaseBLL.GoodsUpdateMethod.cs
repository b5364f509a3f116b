/*
 * Static business methods on BaseBLL that save goods, their db_acjuan rows and their kds and
 * person links, and that page, list, read, insert, delete and update rows of db_method. Most
 * methods run CheckUserAuthorization only when sessionid is non-empty and return its result on a
 * non-zero code. MethodOne and MethodUpdates always run it. Writes that touch several tables go
 * through one TSHelper transaction, committed or rolled back as a unit. After a successful write,
 * the store's KdsDao list methods are called, and a log entry is written through
 * LoginBLL.RiziInsert. MethodWhere builds the shared WHERE text and parameters that MethodPage and
 * MethodSelect pass to their queries.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyriFen;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BLL
{
    /// <summary>
    /// 基础服务
    /// </summary>
    public partial class BaseBLL
    {
        /// <summary>
        /// Updates one db_goods row from info and inserts or updates its db_acjuan rows, all in one
        /// transaction. info must hold goods_id. Returns code 0 with the goods id in attr, or code
        /// -1 after a rollback.
        /// </summary>
        public static ReturnModel GoodsUpdate(int datas_index, Dictionary<string, object> info, List<Dictionary<string, object>> acjuanList, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            // Stays empty when no session is given, so the log step further down is skipped for
            // such calls.
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                rm = BLL.CheckUserAuthorization(sessionid); //访问权限检测
                loginInfo = BLL.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // Reads the goods row as it is before the update: its name, company, store and type.
            // The store and type pick the KdsDao calls made after commit, and the company goes
            // into the log entry. The read is outside the transaction.
            var backup = DALHelp.SelectKey(datas_index, "goods_id", info["goods_id"].ToString(), "db_goods with (nolock)", "goods_name,goods_company,goods_store,goods_type");
            // Every write below goes through this helper, so the goods update and all acjuan rows
            // commit or roll back together.
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                ts.Update(info, "db_goods", "goods_id");
                foreach (var acjuan in acjuanList)
                {
                    // An acjuan_id of "0" marks a new row to insert. Any other id updates the
                    // existing row with that key.
                    if (acjuan["acjuan_id"].ToString() == "0")
                    {
                        // The key is dropped so the insert does not write an id of 0 itself.
                        acjuan.Remove("acjuan_id");
                        // Dictionary.Add throws if the caller already sent this key. The exception
                        // reaches the catch below, which rolls back the goods update too. Each of
                        // the four Add calls has this rule.
                        acjuan.Add("acjuan_active", 0);
                        acjuan.Add("acjuan_goods", info["goods_id"]);
                        acjuan.Add("acjuan_rule", 0);
                        acjuan.Add("acjuan_numbersend", 0);
                        // The optional fields get a default only when the caller left them out.
                        // Numbers default to 0 and the two dates to an empty string. Values the
                        // caller sent are kept.
                        if (!acjuan.ContainsKey("acjuan_number")) acjuan["acjuan_number"] = 0;
                        if (!acjuan.ContainsKey("acjuan_numberone")) acjuan["acjuan_numberone"] = 0;
                        if (!acjuan.ContainsKey("acjuan_order")) acjuan["acjuan_order"] = 0;
                        if (!acjuan.ContainsKey("acjuan_lv")) acjuan["acjuan_lv"] = 0;
                        if (!acjuan.ContainsKey("acjuan_startdate")) acjuan["acjuan_startdate"] = "";
                        if (!acjuan.ContainsKey("acjuan_enddate")) acjuan["acjuan_enddate"] = "";
                        ts.Insert(acjuan, "db_acjuan");
                    }
                    else
                    {
                        ts.Update(acjuan, "db_acjuan", "acjuan_id");
                    }
                }
                // Commit comes before the KdsDao calls and the log entry. A failure in those later
                // steps still reaches the catch, but the rows are already committed.
                ts.TSCommit();
                // Only goods whose stored type is "1" lead to the three KdsDao calls for the
                // goods' store. The type comes from the backup read, not from info.
                if (backup["goods_type"].ToString() == "1")
                {
                    var store = backup["goods_store"].ToString();
                    KdsDao.SelectgoodsList(datas_index, store, false);
                    KdsDao.Selectkdsgoods2List(datas_index, store, false);
                    KdsDao.Selectpersongoods2List(datas_index, store, false);
                }
                // A log entry is written only when a session was checked, the goods row was found
                // and info carries a new goods_name. Updates without a name change leave no entry.
                if (loginInfo.Count > 0 && backup.Count > 0 && info.ContainsKey("goods_name"))
                {
                    LoginBLL.RiziInsert(datas_index, 1, backup["goods_company"].ToString(), loginInfo["login_id"].ToString(), "修改商品 " + info["goods_name"].ToString(), "商品", loginInfo["login_store1"].ToString());
                }
                rm.code = 0;
                rm.msg = "操作成功";
                rm.attr = info["goods_id"].ToString();
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// Batch version of the goods update. It updates the listed db_goods rows and works out,
        /// for each item, which db_kdsgoods and db_persongoods links of type 1 to add or remove.
        /// Company, store and type are taken from the first item's goods row, so every item is
        /// assumed to belong to that store. The list must not be empty, because list[0] is read.
        /// </summary>
        public static ReturnModel GoodsUpdates(int datas_index, List<Dictionary<string, object>> list,string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                rm = BLL.CheckUserAuthorization(sessionid); //访问权限检测
                loginInfo = BLL.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            var backup = DALHelp.SelectKey(datas_index, "goods_id", list[0]["goods_id"].ToString(), "db_goods with (nolock)", "goods_name,goods_company,goods_store,goods_type");
            // Loads every type-1 kds link of the store, with the kds goods type and a constant
            // flag column of 0. The diff below sets flag to 1 on links that are still wanted.
            var oldlist = DALHelp.Selects(datas_index, "select kdsgoods_id,kdsgoods_kds,kdsgoods_goods,kds_goodstype,0 as flag from db_kdsgoods with (nolock) left join db_kds with (nolock) on kds_id=kdsgoods_kds where kdsgoods_store=@kdsgoods_store and kdsgoods_type=1", DBHelper.CreateParameter("kdsgoods_store", DbType.Int32, backup["goods_store"]));
            // Same load for person links. Both lists are read once, before the transaction starts.
            var oldlist2 = DALHelp.Selects(datas_index, "select persongoods_id,persongoods_person,persongoods_goods,person_goodstype,0 as flag from db_persongoods with (nolock) left join db_person with (nolock) on person_id=persongoods_person where persongoods_store=@persongoods_store and persongoods_type=1", DBHelper.CreateParameter("persongoods_store", DbType.Int32, backup["goods_store"]));
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                List<Dictionary<string, object>> goodsList = new List<Dictionary<string, object>>();
                foreach (var item in list)
                {
                    // Items carrying a flag key are left out of the db_goods update. Their kds and
                    // person strings are still compared in the loop below.
                    if (!item.ContainsKey("flag"))
                    {
                        goodsList.Add(item);
                    }
                }

                ts.Updates(goodsList, "db_goods", "goods_id");

                // All adds and deletes are gathered across the whole list, then written in four
                // batch calls after the loop.
                List<Dictionary<string, object>> kdsAddList = new List<Dictionary<string, object>>();
                List<object> kdsDeleteList = new List<object>();
                List<Dictionary<string, object>> personAddList = new List<Dictionary<string, object>>();
                List<object> personDeleteList = new List<object>();
                foreach (var item in list)
                {
                    // kdsstr1 holds comma-separated kds ids for the kds entries whose
                    // kds_goodstype is "1". kdsstr2 does the same for "0". An item without the key
                    // keeps its links of that kind unchanged.
                    if (item.ContainsKey("kdsstr1"))
                    {
                        // olddata holds the same dictionaries as oldlist, so a flag set here stays
                        // on that row for later items with the same goods_id.
                        List<Dictionary<string, object>> olddata = oldlist.FindAll(a => a["kdsgoods_goods"].ToString() == item["goods_id"].ToString() && a["kds_goodstype"].ToString() == "1");
                        // Example: "3,7," with existing links to kds 3 and 9. Kds 3 is flagged and
                        // kept, 7 is queued for insert, the empty part after the last comma is
                        // skipped, and the link to kds 9 keeps flag 0 and is queued for delete.
                        string[] arr = item["kdsstr1"].ToString().Split(',');
                        for (var i = 0; i < arr.Length; i++)
                        {
                            if (arr[i] != "")
                            {
                                var oldsave = olddata.FindIndex(a => a["kdsgoods_kds"].ToString() == arr[i]);
                                if (oldsave > -1)
                                {
                                    // Marking the row is how an existing link survives. No write
                                    // is queued for it.
                                    olddata[oldsave]["flag"] = 1;
                                }
                                else
                                {
                                    Dictionary<string, object> kds = new Dictionary<string, object>();
                                    kds["kdsgoods_company"] = backup["goods_company"];
                                    kds["kdsgoods_store"] = backup["goods_store"];
                                    kds["kdsgoods_kds"] = arr[i];
                                    kds["kdsgoods_goods"] = item["goods_id"];
                                    // New links are written with kdsgoods_type 1, the same type
                                    // the loaded list was filtered on.
                                    kds["kdsgoods_type"] = 1;
                                    kdsAddList.Add(kds);
                                }
                            }
                        }
                        foreach (var item2 in olddata)
                        {
                            // Rows still at 0 were not named in kdsstr1, so their ids are queued
                            // for delete.
                            if (item2["flag"].ToString() == "0")
                            {
                                kdsDeleteList.Add(item2["kdsgoods_id"]);
                            }
                        }
                    }
                    if (item.ContainsKey("kdsstr2"))
                    {
                        // Same diff as above for kds entries with kds_goodstype "0". New rows are
                        // still written with kdsgoods_type 1.
                        List<Dictionary<string, object>> olddata = oldlist.FindAll(a => a["kdsgoods_goods"].ToString() == item["goods_id"].ToString() && a["kds_goodstype"].ToString() == "0");
                        string[] arr = item["kdsstr2"].ToString().Split(',');
                        for (var i = 0; i < arr.Length; i++)
                        {
                            if (arr[i] != "")
                            {
                                var oldsave = olddata.FindIndex(a => a["kdsgoods_kds"].ToString() == arr[i]);
                                if (oldsave > -1)
                                {
                                    olddata[oldsave]["flag"] = 1;
                                }
                                else
                                {
                                    Dictionary<string, object> kds = new Dictionary<string, object>();
                                    kds["kdsgoods_company"] = backup["goods_company"];
                                    kds["kdsgoods_store"] = backup["goods_store"];
                                    kds["kdsgoods_kds"] = arr[i];
                                    kds["kdsgoods_goods"] = item["goods_id"];
                                    kds["kdsgoods_type"] = 1;
                                    kdsAddList.Add(kds);
                                }
                            }
                        }
                        foreach (var item2 in olddata)
                        {
                            if (item2["flag"].ToString() == "0")
                            {
                                kdsDeleteList.Add(item2["kdsgoods_id"]);
                            }
                        }
                    }

                    // The person links go through the same diff, against oldlist2 and
                    // person_goodstype "1", keyed by persongoods_person.
                    if (item.ContainsKey("personstr1"))
                    {
                        List<Dictionary<string, object>> olddata = oldlist2.FindAll(a => a["persongoods_goods"].ToString() == item["goods_id"].ToString() && a["person_goodstype"].ToString() == "1");
                        string[] arr = item["personstr1"].ToString().Split(',');
                        for (var i = 0; i < arr.Length; i++)
                        {
                            if (arr[i] != "")
                            {
                                var oldsave = olddata.FindIndex(a => a["persongoods_person"].ToString() == arr[i]);
                                if (oldsave > -1)
                                {
                                    olddata[oldsave]["flag"] = 1;
                                }
                                else
                                {
                                    Dictionary<string, object> person = new Dictionary<string, object>();
                                    person["persongoods_company"] = backup["goods_company"];
                                    person["persongoods_store"] = backup["goods_store"];
                                    person["persongoods_person"] = arr[i];
                                    person["persongoods_goods"] = item["goods_id"];
                                    person["persongoods_type"] = 1;
                                    personAddList.Add(person);
                                }
                            }
                        }
                        foreach (var item2 in olddata)
                        {
                            if (item2["flag"].ToString() == "0")
                            {
                                personDeleteList.Add(item2["persongoods_id"]);
                            }
                        }
                    }
                    // The person diff for person_goodstype "0". New rows again get
                    // persongoods_type 1.
                    if (item.ContainsKey("personstr2"))
                    {
                        List<Dictionary<string, object>> olddata = oldlist2.FindAll(a => a["persongoods_goods"].ToString() == item["goods_id"].ToString() && a["person_goodstype"].ToString() == "0");
                        string[] arr = item["personstr2"].ToString().Split(',');
                        for (var i = 0; i < arr.Length; i++)
                        {
                            if (arr[i] != "")
                            {
                                var oldsave = olddata.FindIndex(a => a["persongoods_person"].ToString() == arr[i]);
                                if (oldsave > -1)
                                {
                                    olddata[oldsave]["flag"] = 1;
                                }
                                else
                                {
                                    Dictionary<string, object> person = new Dictionary<string, object>();
                                    person["persongoods_company"] = backup["goods_company"];
                                    person["persongoods_store"] = backup["goods_store"];
                                    person["persongoods_person"] = arr[i];
                                    person["persongoods_goods"] = item["goods_id"];
                                    person["persongoods_type"] = 1;
                                    personAddList.Add(person);
                                }
                            }
                        }
                        foreach (var item2 in olddata)
                        {
                            if (item2["flag"].ToString() == "0")
                            {
                                personDeleteList.Add(item2["persongoods_id"]);
                            }
                        }
                    }

                }
                // Deletes and inserts run inside the same transaction as the goods update, so a
                // failure in any of them rolls back the whole batch.
                ts.Deletes("kdsgoods_id", kdsDeleteList, "db_kdsgoods");
                ts.Inserts(kdsAddList, "db_kdsgoods");

                ts.Deletes("persongoods_id", personDeleteList, "db_persongoods");
                ts.Inserts(personAddList, "db_persongoods");

                ts.TSCommit();
                // The KdsDao calls and the log entry use the first item's goods row. The log text
                // names that goods and the total item count, including items skipped from the
                // db_goods update.
                if (backup["goods_type"].ToString() == "1")
                {
                    var store = backup["goods_store"].ToString();
                    KdsDao.SelectgoodsList(datas_index, store, false);
                    KdsDao.Selectkdsgoods2List(datas_index, store, false);
                    KdsDao.Selectpersongoods2List(datas_index, store, false);
                }
                rm.code = 0;
                rm.msg = "操作成功";
                if (loginInfo.Count > 0 && backup.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, backup["goods_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改商品 " + backup["goods_name"] + "等" + list.Count + "个", "商品", loginInfo["login_store1"].ToString());
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
            }
            return rm;
        }

        /// <summary>
        /// 制作方法分页查询where
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel MethodWhere(Dictionary<string, object> whereObj)
        {
            // Builds a WHERE string and its parameter list from optional filter keys. A key that
            // is missing, or that holds an empty string, adds no condition, except method_ids,
            // described below. Every condition starts with " and", and the leading one is swapped
            // for "where" at the end.
            WhereModel wm = new WhereModel();
            StringBuilder where = new StringBuilder();
            if (whereObj.ContainsKey("method_company") && whereObj["method_company"].ToString() != "")
            {
                where.Append(" and method_company=@method_company");
                wm.para.Add(DBHelper.CreateParameter("method_company", DbType.Int32, whereObj["method_company"]));
            }
            if (whereObj.ContainsKey("method_store") && whereObj["method_store"].ToString() != "")
            {
                where.Append(" and method_store=@method_store"); wm.para.Add(DBHelper.CreateParameter("method_store", DbType.Int32, whereObj["method_store"]));
            }

            if (whereObj.ContainsKey("method_isok") && whereObj["method_isok"].ToString() != "")
            {
                where.Append(" and method_isok=@method_isok"); wm.para.Add(DBHelper.CreateParameter("method_isok", DbType.Int16, whereObj["method_isok"]));
            }

            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // keyfield must be present whenever keyword is given. Its value is put straight
                // into the SQL text, so only letters, digits and underscore are accepted. Any
                // other value adds 1=2 and the query returns no rows.
                string keyfield = whereObj["keyfield"].ToString();
                if (!Regex.IsMatch(keyfield, "^[A-Za-z0-9_]+$"))
                {
                    where.Append(" and 1=2");
                }
                else if (keyfield == "method_name")
                {
                    where.Append(" and charindex(@keyword," + keyfield + ")>0");
                }
                else
                {
                    where.Append(" and " + keyfield + "=@keyword");
                }
                // The keyword parameter is added in all three branches, including the 1=2 one, so
                // the parameter list is the same no matter which branch ran.
                wm.para.Add(DBHelper.CreateParameter("keyword", System.Data.DbType.String, whereObj["keyword"])); // 全模糊搜索
            }


            //只查询指定的ids
            if (whereObj.ContainsKey("method_ids"))
            {
                // A present but empty method_ids means "none of these" and yields no rows through
                // 1=2. An empty method_idsno below adds no filter. The ids are split by SQL
                // Server's STRING_SPLIT, and each part is cast to INT.
                if (whereObj["method_ids"].ToString() != "")
                {
                    where.Append(" and method_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(@method_ids, ','))");
                    wm.para.Add(DBHelper.CreateParameter("method_ids", System.Data.DbType.String, whereObj["method_ids"]));
                }
                else
                {
                    where.Append(" and 1=2");
                }
            }
            //不查询指定的ids
            if (whereObj.ContainsKey("method_idsno"))
            {
                if (whereObj["method_idsno"].ToString() != "")
                {
                    where.Append(" and method_id not in (SELECT CAST(value AS INT) FROM STRING_SPLIT(@method_idsno, ','))");
                    wm.para.Add(DBHelper.CreateParameter("method_idsno", System.Data.DbType.String, whereObj["method_idsno"]));
                }
            }
            if (whereObj.ContainsKey("kds_id") && whereObj["kds_id"].ToString() != "")
            {
                // kds_id "0" keeps methods with no type-3 kds link at all. Any other value keeps
                // methods linked to that kds.
                if (whereObj["kds_id"].ToString() == "0")
                {
                    where.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=method_id and kdsgoods_type=3)=0");
                }
                else
                {
                    where.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=method_id and kdsgoods_kds=@kds_id and kdsgoods_type=3)>0");
                    wm.para.Add(DBHelper.CreateParameter("kds_id", System.Data.DbType.Int32, whereObj["kds_id"]));
                }
            }
            if (whereObj.ContainsKey("kdscount") && whereObj["kdscount"].ToString() != "")
            {
                // ">0" keeps methods that have any type-3 kds link. Any other value compares the
                // count of links at kds other than kdsgoods_kds with that number. whereObj must
                // then also hold kdsgoods_kds, or the dictionary lookup throws.
                if (whereObj["kdscount"].ToString() == ">0")
                {
                    where.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=method_id and kdsgoods_type=3)>0");
                }
                else
                {
                    where.Append(" and (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kdsgoods_goods=method_id and kdsgoods_kds<>@kdsgoods_kds and kdsgoods_type=3)=@kdscount");
                    wm.para.Add(DBHelper.CreateParameter("kdscount", System.Data.DbType.Int32, whereObj["kdscount"]));
                    wm.para.Add(DBHelper.CreateParameter("kdsgoods_kds", System.Data.DbType.Int32, whereObj["kdsgoods_kds"]));
                }
            }

            if (whereObj.ContainsKey("person_id") && whereObj["person_id"].ToString() != "")
            {
                // Same rule as kds_id, applied to type-3 links in db_persongoods.
                if (whereObj["person_id"].ToString() == "0")
                {
                    where.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=method_id and persongoods_type=3)=0");
                }
                else
                {
                    where.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=method_id and persongoods_person=@person_id and persongoods_type=3)>0");
                    wm.para.Add(DBHelper.CreateParameter("person_id", System.Data.DbType.Int32, whereObj["person_id"]));
                }
            }
            // Same rule as kdscount. When a count is given, persongoods_person must be supplied
            // too.
            if (whereObj.ContainsKey("personcount") && whereObj["personcount"].ToString() != "")
            {
                if (whereObj["personcount"].ToString() == ">0")
                {
                    where.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=method_id and persongoods_type=3)>0");
                }
                else
                {
                    where.Append(" and (select count(persongoods_id) from db_persongoods with (nolock) where persongoods_goods=method_id and persongoods_person<>@persongoods_person and persongoods_type=3)=@personcount");
                    wm.para.Add(DBHelper.CreateParameter("personcount", System.Data.DbType.Int32, whereObj["personcount"]));
                    wm.para.Add(DBHelper.CreateParameter("persongoods_person", System.Data.DbType.Int32, whereObj["persongoods_person"]));
                }
            }
            // Any appended condition is longer than five characters, so this only skips an empty
            // builder, which is returned as "". Example: " and method_store=@method_store" loses "
            // and" and gains "where", giving "where method_store=@method_store".
            if (where.Length > 5)
            {
                where.Remove(0, 4);
                where.Insert(0, "where");
            }
            wm.where = where.ToString();
            return wm;
        }

        /// <summary>
        /// 制作方法 分页查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static PageModel MethodPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns one page of db_method rows joined with their store name, filtered by
            // MethodWhere and sorted by orderStr. If authorization fails, its code and message are
            // copied into the page result.
            PageModel rm = new PageModel();
            ReturnModel rm1 = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                rm1 = BLL.CheckUserAuthorization(sessionid); //访问权限检测
                var loginInfo = BLL.loginInfo;
                if (rm1.code != 0)
                {
                    rm.code = rm1.code;
                    rm.msg = rm1.msg;
                    return rm;
                }
            }
            var wm = MethodWhere(whereObj);
            string tableStr = "db_method with (nolock) left join db_store with (nolock) on store_id=method_store";
            string colStr = "method_id, method_company,method_store, method_name, method_order, method_isok,method_idapi,method_api,method_pinyin,method_code,store_name";
            // Each stuff(... for xml path('')) column joins the names of linked kds or persons
            // into one string. Example: the names A and B give ",A,B", and stuff removes the first
            // character to leave "A,B". kdsstr1 and kdsstr0 differ only in kds_methodtype.
            // personstr1 and personstr0 differ only in person_goodstype.
            colStr += ",stuff((select ','+kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_methodtype=1 and kdsgoods_goods=method_id and kdsgoods_kds=kds_id and kdsgoods_type=3)>0 for xml path('')),1,1,'') as kdsstr1";
            colStr += ",stuff((select ','+kds_name from db_kds with (nolock) where (select count(kdsgoods_id) from db_kdsgoods with (nolock) where kds_methodtype=0 and kdsgoods_goods=method_id and kdsgoods_kds=kds_id and kdsgoods_type=3)>0 for xml path('')),1,1,'') as kdsstr0";
            colStr += ",stuff((select ','+person_name from db_person with (nolock) where (select count(persongoods_id) from db_persongoods with (nolock) where person_goodstype=1 and persongoods_goods=method_id and persongoods_person=person_id and persongoods_type=3)>0 for xml path('')),1,1,'') as personstr1";
            colStr += ",stuff((select ','+person_name from db_person with (nolock) where (select count(persongoods_id) from db_persongoods with (nolock) where person_goodstype=0 and persongoods_goods=method_id and persongoods_person=person_id and persongoods_type=3)>0 for xml path('')),1,1,'') as personstr0";
            string pk = "method_id";
            string by = "";
            // An empty sumColumn asks PageSelectBy for no sums, so any SumInfo it returns is
            // passed through unchanged.
            Dictionary<string, string> sumColumn = new Dictionary<string, string>();
            PageHelp PH = new PageHelp(datas_index);
            PH.PageIndex = page;
            PH.PageSize = limit;
            // PageSelectBy fills PageIndex, RecordCount, rows and SumInfo on the helper, and the
            // lines below copy them into the result.
            PH.PageSelectBy(wm.where, tableStr, colStr, orderStr, sumColumn, pk, by, wm.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            rm.page = PH.PageIndex;
            rm.count = PH.RecordCount;
            rm.list = PH.rows;
            rm.data = PH.SumInfo;
            return rm;
        }

        /// <summary>
        /// 制作方法查询
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MethodSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns all db_method rows that match MethodWhere, with no paging.
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                rm = BLL.CheckUserAuthorization(sessionid); //访问权限检测
                var loginInfo = BLL.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            WhereModel wm = MethodWhere(whereObj);
            string tableStr = "db_method with (nolock) left join db_store with (nolock) on store_id=method_store";
            string colStr = "method_id, method_company,method_store, method_name, method_order, method_isok,method_idapi,method_api,method_pinyin,method_code,store_name";
            if (whereObj.ContainsKey("type"))
            {
                // When type equals "tongbu", the store join is dropped and every db_method column
                // is returned instead of the fixed list.
                if (whereObj["type"].ToString() == "tongbu")
                {
                    tableStr = "db_method with (nolock)";
                    colStr = "*";
                }
            }
            rm.list = DALHelp.SelectBy(datas_index, wm.where, tableStr, colStr, orderStr, wm.para.ToArray());
            rm.code = 0; rm.msg = "";
            return rm;
        }

        /// <summary>
        /// 查询单个制作方法
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="method_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MethodOne(int datas_index, int method_id, string sessionid)
        {
            // Authorization always runs here, even for an empty sessionid. The row is read through
            // BLLHelp rather than DALHelp.
            BLLBase BLL = new BLLBase(datas_index);
            var rm = BLL.CheckUserAuthorization(sessionid); //访问权限检测
            var loginInfo = BLL.loginInfo;
            if (rm.code != 0) { return rm; }
            rm.data = BLLHelp.SelectKey(datas_index, "method_id", method_id, "db_method with (nolock)", "*");
            return rm;
        }

        /// <summary>
        /// 添加制作方法
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MethodInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Inserts info into db_method as given. The log step needs method_company and
            // method_name in info. An exception is logged and returned as code -1. No transaction
            // is used, because there is one write.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                rm = BLL.CheckUserAuthorization(sessionid); //访问权限检测
                loginInfo = BLL.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            try
            {
                DALHelp.Insert(datas_index, info, "db_method");
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "")
                {
                    if (loginInfo.Count > 0)
                    {
                        LoginBLL.RiziInsert(datas_index, 1, info["method_company"].ToString(), loginInfo["login_id"].ToString(), "添加制作方法 " + info["method_name"].ToString(), "制作方法", loginInfo["login_store1"].ToString());
                    }
                }
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 删除制作方法
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="method_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MethodDelete(int datas_index, string method_id, string sessionid)
        {
            // Deletes a method together with its type-3 kds and person links, all in one
            // transaction.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                rm = BLL.CheckUserAuthorization(sessionid); //访问权限检测
                loginInfo = BLL.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // Read before deleting, because the store and name are needed for the KdsDao calls and
            // the log entry once the row is gone.
            var backup = DALHelp.SelectKey(datas_index, "method_id", method_id, "db_method with (nolock)", "method_name,method_company,method_store");
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // Links are deleted before the method row. A failure at any of the three steps
                // rolls back all three.
                ts.ExecuteNonQuery("delete from db_kdsgoods where kdsgoods_goods=@kdsgoods_goods and kdsgoods_type=3", DBHelper.CreateParameter("kdsgoods_goods", DbType.Int32, method_id));
                ts.ExecuteNonQuery("delete from db_persongoods where persongoods_goods=@persongoods_goods and persongoods_type=3", DBHelper.CreateParameter("persongoods_goods", DbType.Int32, method_id));
                ts.Delete("method_id", method_id, "db_method");
                ts.TSCommit();
                // Reading method_store from backup throws if the id did not exist. The catch then
                // attempts a rollback after the commit.
                var store = backup["method_store"].ToString();
                KdsDao.Selectkdsgoods3List(datas_index, store, false);
                KdsDao.Selectpersongoods3List(datas_index, store, false);
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "")
                {
                    if (loginInfo.Count > 0 && backup.Count > 0)
                    {
                        LoginBLL.RiziInsert(datas_index, 1, backup["method_company"].ToString(), loginInfo["login_id"].ToString(), "删除制作方法 " + backup["method_name"].ToString(), "制作方法", loginInfo["login_store1"].ToString());
                    }
                }
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 修改制作方法
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MethodUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Updates one db_method row through DALHelp, without a transaction. The KdsDao calls
            // for the row's store run after it.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                rm = BLL.CheckUserAuthorization(sessionid); //访问权限检测
                loginInfo = BLL.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            var backup = DALHelp.SelectKey(datas_index, "method_id", info["method_id"].ToString(), "db_method with (nolock)", "method_name,method_company,method_store");
            try
            {
                DALHelp.Update(datas_index, info, "db_method", "method_id");
                var store = backup["method_store"].ToString();
                KdsDao.Selectkdsgoods3List(datas_index, store, false);
                KdsDao.Selectpersongoods3List(datas_index, store, false);
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "")
                {
                    if (loginInfo.Count > 0 && backup.Count > 0)
                    {
                        // The log uses the new name when info has one, else the stored name.
                        LoginBLL.RiziInsert(datas_index, 1, backup["method_company"].ToString(), loginInfo["login_id"].ToString(), "修改制作方法 " + (info.ContainsKey("method_name") ? info["method_name"] : backup["method_name"]).ToString(), "制作方法", loginInfo["login_store1"].ToString());
                    }
                }
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 批量修改制作方法
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="list"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MethodUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            // Batch update of db_method rows. Authorization always runs, and store and company
            // come from the first item's row, so the list must not be empty.
            BLLBase BLL = new BLLBase(datas_index);
            var rm = BLL.CheckUserAuthorization(sessionid); //访问权限检测
            var loginInfo = BLL.loginInfo;
            if (rm.code != 0) { return rm; }
            var backup = DALHelp.SelectKey(datas_index, "method_id", list[0]["method_id"].ToString(), "db_method with (nolock)", "method_name,method_company,method_store");
            // No exception handling here. A positive result from Updates counts as success and
            // anything else returns code -1, but an exception goes to the caller.
            var r = DALHelp.Updates(datas_index, list, "db_method", "method_id");
            if (r > 0)
            {
                var store = backup["method_store"].ToString();
                KdsDao.Selectkdsgoods3List(datas_index, store, false);
                KdsDao.Selectpersongoods3List(datas_index, store, false);
                rm.code = 0;
                rm.msg = "操作成功";
                if (loginInfo.Count > 0 && backup.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, backup["method_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改制作方法 " + backup["method_name"] + "等" + list.Count + "个", "制作方法", loginInfo["login_store1"].ToString());
                }
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }
            return rm;
        }
    }
}
