/*
 * Business-layer operations for two configuration tables: KDS schemes (db_kds, with linked rows in
 * db_kdsgoods and db_kdsperson) and POS entries (db_pos). When sessionid is not empty, each entry
 * point first calls BLLBase.CheckUserAuthorization and returns its result if code is not 0. An
 * empty sessionid skips that check, except in KdsOne and PosOne, which always check. Reads turn a
 * filter dictionary into a parameterised WHERE string with KdsWhere or PosWhere and pass it to
 * PageHelp or DALHelp. Writes run in one TSHelper transaction; an exception inside the try is
 * logged, rolled back and reported as code -1, and a successful write with a session adds an
 * operation log through LoginBLL.RiziInsert.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using CyriFen;
using System.Text;//用到StringBuilder的引用需要加上这个引用
using System.Text.RegularExpressions;
using System.Web;
using Weixin;
namespace BLL
{
    public partial class KdsBLL
    {

        /// <summary>
        /// Accepts only a name that starts with a letter or underscore, followed by letters, digits
        /// or underscores. For example, "kds_name" passes, while "kds_name;x" and "1col" fail.
        /// KdsWhere and PosWhere depend on this check because the keyfield value is written into
        /// the SQL text as a column name rather than sent as a parameter.
        /// </summary>
        private static bool IsSafeKeyField(string keyfield)
        {
            return Regex.IsMatch(keyfield, "^[A-Za-z_][A-Za-z0-9_]*$");
        }

        public static WhereModel KdsWhere(Dictionary<string, object> whereObj)
        {
            WhereModel whereModel = new WhereModel();
            StringBuilder where = new StringBuilder();
            if (whereObj.ContainsKey("kds_company") && whereObj["kds_company"].ToString() != "")
            {
                where.Append(" and kds_company=@kds_company");
                // Company and store ids are bound as Int32. The flag and type columns below are
                // bound as Int16.
                whereModel.para.Add(DBHelper.CreateParameter("kds_company", DbType.Int32, whereObj["kds_company"]));
            }
          
            if (whereObj.ContainsKey("kds_store") && whereObj["kds_store"].ToString() != "")
            {
                where.Append(" and kds_store=@kds_store");
                whereModel.para.Add(DBHelper.CreateParameter("kds_store", DbType.Int32, whereObj["kds_store"]));
            }
            if (whereObj.ContainsKey("kds_isok") && whereObj["kds_isok"].ToString() != "")
            {
                where.Append(" and kds_isok=@kds_isok");
                whereModel.para.Add(DBHelper.CreateParameter("kds_isok", DbType.Int16, whereObj["kds_isok"]));
            }
            if (whereObj.ContainsKey("kds_goodstype") && whereObj["kds_goodstype"].ToString() != "")
            {
                where.Append(" and kds_goodstype=@kds_goodstype");
                whereModel.para.Add(DBHelper.CreateParameter("kds_goodstype", DbType.Int16, whereObj["kds_goodstype"]));
            }
            if (whereObj.ContainsKey("kds_catetype") && whereObj["kds_catetype"].ToString() != "")
            {
                where.Append(" and kds_catetype=@kds_catetype");
                whereModel.para.Add(DBHelper.CreateParameter("kds_catetype", DbType.Int16, whereObj["kds_catetype"]));
            }
            if (whereObj.ContainsKey("kds_methodtype") && whereObj["kds_methodtype"].ToString() != "")
            {
                where.Append(" and kds_methodtype=@kds_methodtype");
                whereModel.para.Add(DBHelper.CreateParameter("kds_methodtype", DbType.Int16, whereObj["kds_methodtype"]));
            }

            //哪些当做数字 哪些当做字符串 查询关键词
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeKeyField(whereObj["keyfield"].ToString()))
            {
                // The keyword filter applies only when keyword is non-empty and keyfield passes
                // IsSafeKeyField. keyfield is read only after keyword is found non-empty, so a
                // caller that sends a keyword must also send keyfield. kds_name gets a substring
                // test: keyfield kds_name with keyword "hot" adds " and
                // charindex(@keyword,kds_name)>0". Any other field gets an exact match, e.g.
                // kds_id adds " and kds_id=@keyword".
                if (whereObj["keyfield"].ToString() == "kds_name")
                {
                    where.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    where.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                // keyword is always bound as a string, even for the equality test on numeric
                // columns, so any type conversion is left to the database.
                whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // Every clause begins with " and". Once anything has been appended, the first four
            // characters are dropped and "where" is put in their place. For example, " and
            // kds_store=@kds_store" becomes "where kds_store=@kds_store". Every clause is longer
            // than 5 characters, so this test is true exactly when at least one filter was added.
            if (where.Length > 5)
            {
                where.Remove(0, 4);
                where.Insert(0, "where");

            }
            // With no filters the string stays empty, and callers run an unfiltered query.
            whereModel.where = where.ToString();
            return whereModel;
        }

        /// <summary>
        ///  返回list
        /// </summary>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        public static PageModel KdsPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns one page of KDS schemes, each with the name of its store. The left join
            // keeps schemes whose kds_store matches no store; those rows have a null store_name.
            PageModel pageModel = new PageModel();

            ReturnModel checkReturn = new ReturnModel();
            // An empty sessionid skips authorization. Otherwise, a non-zero code from
            // CheckUserAuthorization is copied into the page model together with its message, and
            // the method returns before any query runs.
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                checkReturn = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;
                if (checkReturn.code != 0)
                {
                    pageModel.code = checkReturn.code;
                    pageModel.msg = checkReturn.msg;

                    return pageModel;
                }

            }
            WhereModel whereModel = KdsWhere(whereObj);

            // with (nolock) reads without waiting for locks, so results can include rows from
            // transactions that have not yet committed.
            string FROM = "db_kds with (nolock) left join db_store with (nolock) on store_id=kds_store";
            string COLUMN = "kds_id,kds_company,kds_name,kds_isok,kds_goodstype,kds_catetype,kds_methodtype,kds_order,store_name";
            // kds_id is passed to PageSelectBy as orderBy alongside the caller's orderStr. The sum
            // map and groupBy are passed empty.
            string orderBy = "kds_id";
            Dictionary<string, string> sum = new Dictionary<string, string>();
            string groupBy = "";

            PageHelp help = new PageHelp(datas_index);
            help.PageIndex = page;
            help.PageSize = limit;
            help.PageSelectBy(whereModel.where, FROM, COLUMN, orderStr, sum, orderBy, groupBy, whereModel.para.ToArray());

            pageModel.code = 0;
            pageModel.msg = "";
            // page, count, list and data are all read back from the helper after PageSelectBy has
            // run, not taken from the arguments.
            pageModel.page = help.PageIndex;
            pageModel.count = help.RecordCount;
            pageModel.list = help.rows;
            pageModel.data = help.SumInfo;

            return pageModel;
        }
        /// <summary>
        /// 获取列表
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static ReturnModel KdsSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {

            // Returns every matching KDS scheme without paging, using the same filters as KdsPage.
            ReturnModel RM = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                RM = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;
                if (RM.code != 0)
                {
                    return RM;
                }

            }
            WhereModel whereModel = KdsWhere(whereObj);

            string FROM = "db_kds with (nolock) left join db_store with (nolock) on store_id=kds_store";
            string COLUMN = "kds_id,kds_company,kds_name,kds_isok,kds_goodstype,kds_catetype,kds_methodtype,kds_order,store_name";
            // When type is "tongbu", the query reads db_kds alone with every column. Those rows
            // carry all scheme fields but no store_name.
            if (whereObj.ContainsKey("type") && whereObj["type"].ToString() == "tongbu" )
            {
                 FROM = "db_kds with (nolock)";
                 COLUMN = "*";
            }
            
            // orderStr is passed to SelectBy as given.
            RM.list = DALHelp.SelectBy(datas_index, whereModel.where, FROM, COLUMN, orderStr, whereModel.para.ToArray());

            RM.code = 0;
            RM.msg = "";
            return RM;

        }

        /// <summary>
        /// 获取单条
        /// </summary>
        /// <param name="kds_id"></param>
        /// <returns></returns>
        public static ReturnModel KdsOne(int datas_index, int kds_id, string sessionid)
        {
            // Unlike the list methods, this always authorizes, even when sessionid is empty, and
            // returns the check result when its code is not 0.
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel returnModel = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllbase.loginInfo;
            if (returnModel.code != 0)
            {

                return returnModel;
            }
            // data receives the full db_kds row for kds_id.
            returnModel.data = BLLHelp.SelectKey(datas_index, "kds_id", kds_id, "db_kds with (nolock)", "*");
            // db_kdsgoods holds three kinds of link, told apart by kdsgoods_type: 1 joins
            // kdsgoods_goods to db_goods (list), 2 to db_goodscate (list2), and 3 to db_method
            // (list3). Every row carries a constant flag of 0. KdsInsert and KdsUpdate delete any
            // row of kdsgoodslist, kdscatelist or kdsmethodlist whose flag is "0", so sending
            // these lists back unchanged removes every existing link.
            returnModel.list = DALHelp.Selects(datas_index,"select kdsgoods_id,goods_id,goods_name,0 as flag from db_kdsgoods with (nolock) left join db_goods with (nolock) on goods_id=kdsgoods_goods where kdsgoods_kds=@kds_id and kdsgoods_type=1"
                         , DBHelper.CreateParameter("kds_id", DbType.Int32, kds_id));
            returnModel.list2 = DALHelp.Selects(datas_index,"select kdsgoods_id,goodscate_id,goodscate_name,0 as flag from db_kdsgoods with (nolock) left join db_goodscate with (nolock) on goodscate_id=kdsgoods_goods where kdsgoods_kds=@kds_id and kdsgoods_type=2"
                         , DBHelper.CreateParameter("kds_id", DbType.Int32, kds_id));
             returnModel.list3 = DALHelp.Selects(datas_index,"select kdsgoods_id,method_id,method_name,0 as flag from db_kdsgoods with (nolock) left join db_method with (nolock) on method_id=kdsgoods_goods where kdsgoods_kds=@kds_id and kdsgoods_type=3"
                         , DBHelper.CreateParameter("kds_id", DbType.Int32, kds_id));
            ((Dictionary<string, object>)returnModel.data)["kdsperson"] = DALHelp.Selects(datas_index,"select kdsperson_id,kdsperson_person,kdsperson_login,kdsperson_gongxu,kdsperson_saletype,kdsperson_isfinish from db_kdsperson with (nolock) where kdsperson_kds=@kds_id order by kdsperson_id"
                         , DBHelper.CreateParameter("kds_id", DbType.Int32, kds_id));
            return returnModel;
        }
        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel KdsInsert(int datas_index, Dictionary<string, object> info,List<Dictionary<string, object>> goodsList,List<Dictionary<string, object>> cateList,List<Dictionary<string, object>> methodlist,List<Dictionary<string, object>> kdsgoodslist,List<Dictionary<string, object>> kdscatelist,List<Dictionary<string, object>> kdsmethodlist,//关联菜品
                                                 string sessionid)
        {
            // Creates a scheme, its persons and its item links in one transaction, then removes
            // the existing links that the caller flagged.
            ReturnModel RM = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                RM = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (RM.code != 0)
                {
                    return RM;
                }

            }

            // Defaults are store 0, kds_isok 1, the three type columns 1, and kds_order 0. Each
            // default is applied only when its key is absent; a key that is present keeps its
            // value, even an empty one.
            if (!info.ContainsKey("kds_store"))
            {
                info["kds_store"] = 0;
            }
           
            if (!info.ContainsKey("kds_isok"))
            {
                info["kds_isok"] = 1;
            }
           
            if (!info.ContainsKey("kds_goodstype"))
            {
                info["kds_goodstype"] = 1;
            }
           
            if (!info.ContainsKey("kds_catetype"))
            {
                info["kds_catetype"] = 1;
            }
           
            if (!info.ContainsKey("kds_methodtype"))
            {
                info["kds_methodtype"] = 1;
            }
            if (!info.ContainsKey("kds_order"))
            {
                info["kds_order"] = 0;
            }
           
         
            // The helper is created before the try so the catch can roll it back.
            TSHelper tSHelper = new TSHelper(datas_index);
            try {
                // info must carry kdspersonlist as a JSON array of objects. It is parsed and then
                // removed, so the db_kds insert receives only the remaining keys. A missing key or
                // invalid JSON throws inside the try and ends in a rollback with code -1.
                List<Dictionary<string, object>> kdspersonList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(info["kdspersonlist"].ToString());
                info.Remove("kdspersonlist");
                // Insert returns the new kds_id as a string. Every child row below is stamped with
                // this id, so the child rows must be built after this call.
                string kds_id=tSHelper.Insert(info, "db_kds", "kds_id");
                
                foreach (Dictionary<string, object> item in kdspersonList)
                {
                    // Removing kdsperson_id makes every person row a new insert, even if the
                    // client sent an id. The defaults are saletype "" and isfinish 0, and each row
                    // is then linked to the new scheme.
                    item.Remove("kdsperson_id"); 
                    if (!item.ContainsKey("kdsperson_saletype"))
                    {
                        item["kdsperson_saletype"] ="";
                    }
                    if (!item.ContainsKey("kdsperson_isfinish"))
                    {
                        item["kdsperson_isfinish"] =0;
                    }
                    
                    item["kdsperson_kds"] = kds_id;
                }
                // The whole person list is inserted in a single call.
                tSHelper.Inserts(kdspersonList, "db_kdsperson");
                // These three lists gather db_kdsgoods changes from all six input lists, so the
                // end of the try needs only one delete, one update and one insert call.
                List<Dictionary<string, object>> list_add = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list_upd = new List<Dictionary<string, object>>();
                List<object> list_del = new List<object>();
                
                if (goodsList.Count > 0)
                {
                    foreach (Dictionary<string, object> item in goodsList)
                    {
                        // An item that already has kdsgoods_id is queued for update by that key.
                        // An item without one gets kdsgoods_kds set to the new scheme id and is
                        // queued for insert. kdsgoods_type is not set here; any value comes from
                        // the item itself.
                        if (item.ContainsKey("kdsgoods_id"))
                        {
                            list_upd.Add(item);
                        }
                        else
                        {
                            item["kdsgoods_kds"] = kds_id;
                            list_add.Add(item);
  
                        }
                    }
                }
                if (cateList.Count > 0)
                {
                    foreach (Dictionary<string, object> item in cateList)
                    {
                        // Category items follow the same rule as goods items and go into the same
                        // db_kdsgoods lists.
                        if (item.ContainsKey("kdsgoods_id"))
                        {
                            list_upd.Add(item);
                        }
                        else
                        {
                            item["kdsgoods_kds"] = kds_id;
                            list_add.Add(item);
  
                        }
                    }
                }
                if (methodlist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in methodlist)
                    {
                        // Method items follow the same rule and go into the same db_kdsgoods
                        // lists.
                        if (item.ContainsKey("kdsgoods_id"))
                        {
                            list_upd.Add(item);
                        }
                        else
                        {
                            item["kdsgoods_kds"] = kds_id;
                            list_add.Add(item);
  
                        }
                    }
                }
                if (kdsgoodslist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in kdsgoodslist)
                    {
                        // Existing goods links whose flag is "0" are queued for deletion by
                        // kdsgoods_id. Every item must carry both flag and kdsgoods_id.
                        if (item["flag"].ToString()=="0")
                        {
                            list_del.Add(item["kdsgoods_id"]);
                        }
                    }
                }
                if (kdscatelist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in kdscatelist)
                    {
                        // Same deletion rule for existing category links.
                        if (item["flag"].ToString()=="0")
                        {
                            list_del.Add(item["kdsgoods_id"]);
                        }
                    }
                }
                if (kdsmethodlist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in kdsmethodlist)
                    {
                        // Same deletion rule for existing method links.
                        if (item["flag"].ToString()=="0")
                        {
                            list_del.Add(item["kdsgoods_id"]);
                        }
                    }
                }
                // Inside the transaction, the order is deletes, then updates, then inserts;
                // TSCommit then makes all of them permanent together.
                tSHelper.Deletes("kdsgoods_id", list_del, "db_kdsgoods");
                tSHelper.Updates(list_upd, "db_kdsgoods", "kdsgoods_id");
                tSHelper.Inserts(list_add, "db_kdsgoods");
                tSHelper.TSCommit();
                // info always has kds_store at this point, because the default was filled in
                // above.
                string store_id=info["kds_store"].ToString();

                // These five KdsDao calls run after the commit. Each receives the scheme's store
                // id and false.
                SqlDao.KdsDao.SelectkdsList(datas_index, store_id,false);
                SqlDao.KdsDao.Selectkdsgoods1List(datas_index, store_id,false);
                SqlDao.KdsDao.Selectkdsgoods2List(datas_index, store_id,false);
                SqlDao.KdsDao.Selectkdsgoods3List(datas_index, store_id,false);
                SqlDao.KdsDao.SelectkdspersonList(datas_index, store_id, false);
                RM.code = 0;
                RM.msg = "操作成功";
                // The log entry is written only when there is a session and login info. It needs
                // kds_company and kds_name in info, and login_id and login_store1 in loginInfo.
                // The message reads "add KDS scheme" followed by the name.
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["kds_company"].ToString(), loginInfo["login_id"].ToString(), "添加KDS方案 " + info["kds_name"].ToString(), "KDS方案", loginInfo["login_store1"].ToString());
                }
                return RM;
            } catch (Exception ex) {
                // The full exception text goes to the system log; the caller sees only code -1 and
                // the generic error message.
                Log.WriteSysLog(ex.ToString());
                tSHelper.TSRollback();
                RM.code = -1;
                RM.msg = "系统错误";
                return RM;
            }
           
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="kds_id"></param>
        /// <returns></returns>
        public static ReturnModel KdsDelete(int datas_index, string kds_id, string sessionid)
        {

            // Deletes a scheme together with all of its links and persons.
            ReturnModel RM = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                RM = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (RM.code != 0)
                {
                    return RM;
                }

            }

            // This row is read before anything is deleted, because the name, company and store are
            // needed afterwards for the log and the KdsDao calls.
            Dictionary<string, object> kdsInfo = DALHelp.SelectKey(datas_index, "kds_id", kds_id, "db_kds with (nolock)", "kds_name,kds_company,kds_store");
            TSHelper tSHelper = new TSHelper(datas_index);
            try {
                // The scheme row, its db_kdsgoods links and its db_kdsperson rows are deleted in
                // one transaction, so a failure in any step rolls back all three. kds_id arrives
                // as a string and is bound as Int32.
                tSHelper.Delete("kds_id", kds_id, "db_kds");
                tSHelper.ExecuteNonQuery("delete from db_kdsgoods where kdsgoods_kds=@kdsgoods_kds"
                ,DBHelper.CreateParameter("kdsgoods_kds", DbType.Int32, kds_id));
                tSHelper.ExecuteNonQuery("delete from db_kdsperson where kdsperson_kds=@kdsperson_kds"
                ,DBHelper.CreateParameter("kdsperson_kds", DbType.Int32, kds_id));
                tSHelper.TSCommit();
                // The store id comes from the row read before the delete.
                string store_id=kdsInfo["kds_store"].ToString();
                SqlDao.KdsDao.SelectkdsList(datas_index, store_id,false);
                SqlDao.KdsDao.Selectkdsgoods1List(datas_index, store_id,false);
                SqlDao.KdsDao.Selectkdsgoods2List(datas_index, store_id,false);
                SqlDao.KdsDao.Selectkdsgoods3List(datas_index, store_id,false);
                SqlDao.KdsDao.SelectkdspersonList(datas_index, store_id, false);
                RM.code = 0;
                RM.msg = "操作成功";
                // The log entry is also skipped when the pre-delete read returned an empty
                // dictionary.
                if (sessionid != "" && loginInfo.Count>0 && kdsInfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, kdsInfo["kds_company"].ToString(), loginInfo["login_id"].ToString(), "删除KDS方案 " + kdsInfo["kds_name"].ToString(), "KDS方案", loginInfo["login_store1"].ToString());
                }
                return RM;
            } catch (Exception ex) {
                Log.WriteSysLog(ex.ToString());
                tSHelper.TSRollback();
                RM.code = -1;
                RM.msg = "系统错误";
                return RM;
            }
        }

        /// <summary>
        /// 修改
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel KdsUpdate(int datas_index, Dictionary<string, object> info,List<Dictionary<string, object>> goodsList,List<Dictionary<string, object>> cateList,List<Dictionary<string, object>> methodlist,List<Dictionary<string, object>> kdsgoodslist,List<Dictionary<string, object>> kdscatelist,List<Dictionary<string, object>> kdsmethodlist,//关联菜品
                                                 string sessionid)
        {

            // Updates a scheme, inserts or updates its persons, and adds or removes item links,
            // all in one transaction.
            ReturnModel RM = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                RM = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (RM.code != 0)
                {
                    return RM;
                }

            }

            // This read runs before the try, so an info without kds_id throws straight to the
            // caller rather than returning -1. The store and name read here reflect the row as it
            // was before the update.
            Dictionary<string, object> kdsInfo = DALHelp.SelectKey(datas_index, "kds_id", info["kds_id"].ToString(), "db_kds with (nolock)", "kds_name,kds_company,kds_store");
            TSHelper tSHelper = new TSHelper(datas_index);
            try {
                // kdspersonlist is handled as in KdsInsert: it must be a JSON array, and it is
                // removed before the db_kds update so only real column keys remain.
                List<Dictionary<string, object>> kdspersonList = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(info["kdspersonlist"].ToString());
                info.Remove("kdspersonlist");
                // The db_kds row is updated by kds_id using the remaining keys of info.
                tSHelper.Update(info, "db_kds", "kds_id");
                foreach (Dictionary<string, object> item in kdspersonList)
                {
                    // A kdsperson_id of "0" marks a new person: the id is dropped, the defaults
                    // are filled in, the row is linked to kds_id and inserted on its own. Any
                    // other id updates that row by kdsperson_id. Every item must carry
                    // kdsperson_id, and persons missing from the list are not deleted here.
                    if (item["kdsperson_id"].ToString()=="0") {
                        
                         item.Remove("kdsperson_id");
                        if (!item.ContainsKey("kdsperson_saletype"))
                        {
                            item["kdsperson_saletype"] ="";
                        }
                        if (!item.ContainsKey("kdsperson_isfinish"))
                        {
                            item["kdsperson_isfinish"] =0;
                        }
                        
                        item["kdsperson_kds"] = info["kds_id"];
                        tSHelper.Insert(item, "db_kdsperson");
                    }
                    else {
                        tSHelper.Update(item, "db_kdsperson","kdsperson_id");
                    }
                }
                List<Dictionary<string, object>> list_add = new List<Dictionary<string, object>>();
                List<Dictionary<string, object>> list_upd = new List<Dictionary<string, object>>();
                List<object> list_del = new List<object>();

                if (goodsList.Count > 0)
                {
                    foreach (Dictionary<string, object> item in goodsList)
                    {
                        // Items that already have kdsgoods_id are left as they are; only items
                        // without one are linked to info's kds_id and inserted. In this method, an
                        // existing link changes only by flagging it for deletion and sending a new
                        // item.
                        if (item.ContainsKey("kdsgoods_id"))
                        {
                        }
                        else
                        {
                            item["kdsgoods_kds"] = info["kds_id"];
                            list_add.Add(item);

                        }
                    }
                }
                if (cateList.Count > 0)
                {
                    foreach (Dictionary<string, object> item in cateList)
                    {
                        // Category items follow the same add-only rule.
                        if (item.ContainsKey("kdsgoods_id"))
                        {
                        }
                        else
                        {
                            item["kdsgoods_kds"] = info["kds_id"];
                            list_add.Add(item);

                        }
                    }
                }
                if (methodlist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in methodlist)
                    {
                        // Method items follow the same add-only rule.
                        if (item.ContainsKey("kdsgoods_id"))
                        {
                        }
                        else
                        {
                            item["kdsgoods_kds"] = info["kds_id"];
                            list_add.Add(item);

                        }
                    }
                }
                if (kdsgoodslist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in kdsgoodslist)
                    {
                        // As in KdsInsert, existing links whose flag is "0" are queued for
                        // deletion by kdsgoods_id.
                        if (item["flag"].ToString()=="0")
                        {
                            list_del.Add(item["kdsgoods_id"]);
                        }
                    }
                }
                if (kdscatelist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in kdscatelist)
                    {
                        if (item["flag"].ToString()=="0")
                        {
                            list_del.Add(item["kdsgoods_id"]);
                        }
                    }
                }
                if (kdsmethodlist.Count > 0)
                {
                    foreach (Dictionary<string, object> item in kdsmethodlist)
                    {
                        if (item["flag"].ToString()=="0")
                        {
                            list_del.Add(item["kdsgoods_id"]);
                        }
                    }
                }
                // The same delete, update, insert and commit order as in KdsInsert.
                tSHelper.Deletes("kdsgoods_id", list_del, "db_kdsgoods");
                tSHelper.Updates(list_upd, "db_kdsgoods", "kdsgoods_id");
                tSHelper.Inserts(list_add, "db_kdsgoods");
                tSHelper.TSCommit();
                // store_id comes from the row read before the update. If info changes kds_store,
                // the calls below receive the previous store.
                string store_id=kdsInfo["kds_store"].ToString();
                SqlDao.KdsDao.SelectkdsList(datas_index, store_id,false);
                SqlDao.KdsDao.Selectkdsgoods1List(datas_index, store_id, false);
                SqlDao.KdsDao.Selectkdsgoods2List(datas_index, store_id, false);
                SqlDao.KdsDao.Selectkdsgoods3List(datas_index, store_id, false);
                SqlDao.KdsDao.SelectkdspersonList(datas_index, store_id, false);
                RM.code = 0;
                RM.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count>0 && kdsInfo.Count>0)
                {
                    // The log uses the new kds_name when info carries one, and otherwise the name
                    // read before the update.
                    LoginBLL.RiziInsert(datas_index, 1, kdsInfo["kds_company"].ToString(), loginInfo["login_id"].ToString(), "修改KDS方案 " + (info.ContainsKey("kds_name") ? info["kds_name"] : kdsInfo["kds_name"]).ToString(), "KDS方案", loginInfo["login_store1"].ToString());
                }
                return RM;
            } catch (Exception ex) {
                // Logs the exception, rolls back every change made in this transaction, and
                // returns -1.
                Log.WriteSysLog(ex.ToString());
                tSHelper.TSRollback();
                RM.code = -1;
                RM.msg = "系统错误";
                return RM;
            }
        }

        //pos配置
        public static WhereModel PosWhere(Dictionary<string, object> whereObj)
        {
            // Builds the WHERE clause for db_pos the same way KdsWhere does. Company, store and
            // gongxu are bound as Int32, and pos_isok as Int16.
            WhereModel whereModel = new WhereModel();
            StringBuilder where = new StringBuilder();
            if (whereObj.ContainsKey("pos_company") && whereObj["pos_company"].ToString() != "")
            {
                where.Append(" and pos_company=@pos_company");
                whereModel.para.Add(DBHelper.CreateParameter("pos_company", DbType.Int32, whereObj["pos_company"]));
            }
          
            if (whereObj.ContainsKey("pos_store") && whereObj["pos_store"].ToString() != "")
            {
                where.Append(" and pos_store=@pos_store");
                whereModel.para.Add(DBHelper.CreateParameter("pos_store", DbType.Int32, whereObj["pos_store"]));
            }
            if (whereObj.ContainsKey("pos_gongxu") && whereObj["pos_gongxu"].ToString() != "")
            {
                where.Append(" and pos_gongxu=@pos_gongxu");
                whereModel.para.Add(DBHelper.CreateParameter("pos_gongxu", DbType.Int32, whereObj["pos_gongxu"]));
            }
            if (whereObj.ContainsKey("pos_isok") && whereObj["pos_isok"].ToString() != "")
            {
                where.Append(" and pos_isok=@pos_isok");
                whereModel.para.Add(DBHelper.CreateParameter("pos_isok", DbType.Int16, whereObj["pos_isok"]));
            }
            

            //哪些当做数字 哪些当做字符串 查询关键词
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeKeyField(whereObj["keyfield"].ToString()))
            {
                // pos_name gets the charindex substring test; any other safe keyfield gets an
                // exact match against @keyword.
                if (whereObj["keyfield"].ToString() == "pos_name")
                {
                    where.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    where.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // Same prefix trimming as KdsWhere: the leading " and" becomes "where", and with no
            // filters the string stays empty.
            if (where.Length > 5)
            {
                where.Remove(0, 4);
                where.Insert(0, "where");

            }
            whereModel.where = where.ToString();
            return whereModel;
        }

        /// <summary>
        ///  返回list
        /// </summary>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        public static PageModel PosPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns one page of POS entries with their store and gongxu names. The left joins
            // keep entries with no match; for those, store_name or gongxu_name is null.
            PageModel pageModel = new PageModel();

            ReturnModel checkReturn = new ReturnModel();
            // Same optional authorization as KdsPage: an empty sessionid skips it, and a failure
            // is returned before any query runs.
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                checkReturn = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;
                if (checkReturn.code != 0)
                {
                    pageModel.code = checkReturn.code;
                    pageModel.msg = checkReturn.msg;

                    return pageModel;
                }

            }
            WhereModel whereModel = PosWhere(whereObj);

            string FROM = "db_pos with (nolock) left join db_store with (nolock) on store_id=pos_store left join db_gongxu with (nolock) on gongxu_id=pos_gongxu";
            string COLUMN = "pos_id,pos_company,pos_name,pos_isok,pos_login,pos_sessionid,store_name,gongxu_name";
            // pos_id is passed as orderBy next to the caller's orderStr; sum and groupBy are
            // empty.
            string orderBy = "pos_id";
            Dictionary<string, string> sum = new Dictionary<string, string>();
            string groupBy = "";

            PageHelp help = new PageHelp(datas_index);
            help.PageIndex = page;
            help.PageSize = limit;
            help.PageSelectBy(whereModel.where, FROM, COLUMN, orderStr, sum, orderBy, groupBy, whereModel.para.ToArray());

            pageModel.code = 0;
            pageModel.msg = "";
            pageModel.page = help.PageIndex;
            pageModel.count = help.RecordCount;
            pageModel.list = help.rows;
            pageModel.data = help.SumInfo;

            return pageModel;
        }
        /// <summary>
        /// 获取列表
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static ReturnModel PosSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {

            // Returns every matching POS entry with the same columns and joins as PosPage, without
            // paging. There is no "tongbu" variant here.
            ReturnModel RM = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                RM = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bllbase.loginInfo;
                if (RM.code != 0)
                {
                    return RM;
                }

            }
            WhereModel whereModel = PosWhere(whereObj);

            string FROM = "db_pos with (nolock) left join db_store with (nolock) on store_id=pos_store left join db_gongxu with (nolock) on gongxu_id=pos_gongxu";
            string COLUMN = "pos_id,pos_company,pos_name,pos_isok,pos_login,pos_sessionid,store_name,gongxu_name";
            RM.list = DALHelp.SelectBy(datas_index, whereModel.where, FROM, COLUMN, orderStr, whereModel.para.ToArray());

            RM.code = 0;
            RM.msg = "";
            return RM;

        }

        /// <summary>
        /// 获取单条
        /// </summary>
        /// <param name="pos_id"></param>
        /// <returns></returns>
        public static ReturnModel PosOne(int datas_index, int pos_id, string sessionid)
        {
            // Always authorizes, then returns the whole db_pos row for pos_id in data.
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel returnModel = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bllbase.loginInfo;
            if (returnModel.code != 0)
            {

                return returnModel;
            }
            returnModel.data = BLLHelp.SelectKey(datas_index, "pos_id", pos_id, "db_pos with (nolock)", "*");
            return returnModel;
        }
        /// <summary>
        /// 添加
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel PosInsert(int datas_index, Dictionary<string, object> info,string sessionid)
        {
            // Inserts one POS entry in its own transaction.
            ReturnModel RM = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                RM = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (RM.code != 0)
                {
                    return RM;
                }

            }

            // Defaults are store 0, gongxu 0, pos_isok 1, pos_login 0 and an empty pos_sessionid.
            // Each is applied only when its key is missing.
            if (!info.ContainsKey("pos_store"))
            {
                info["pos_store"] = 0;
            }
           
            if (!info.ContainsKey("pos_gongxu"))
            {
                info["pos_gongxu"] = 0;
            }
           
            if (!info.ContainsKey("pos_isok"))
            {
                info["pos_isok"] = 1;
            }
            
            if (!info.ContainsKey("pos_login"))
            {
                info["pos_login"] = 0;
            }
           
            if (!info.ContainsKey("pos_sessionid"))
            {
                info["pos_sessionid"] ="";
            }
           

            TSHelper tSHelper = new TSHelper(datas_index);
            try {
                // The row is inserted and committed, and the new id is returned as a string.
                string pos_id=tSHelper.Insert(info, "db_pos", "pos_id");
                tSHelper.TSCommit();
                RM.code = 0;
                RM.msg = "操作成功";
                // The log entry needs pos_company and pos_name in info. The message reads "add
                // POS" followed by the name.
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["pos_company"].ToString(), loginInfo["login_id"].ToString(), "添加POS " + info["pos_name"].ToString(), "POS", loginInfo["login_store1"].ToString());
                }
                return RM;
            } catch (Exception ex) {
                Log.WriteSysLog(ex.ToString());
                tSHelper.TSRollback();
                RM.code = -1;
                RM.msg = "系统错误";
                return RM;
            }
           
        }

        /// <summary>
        /// 删除
        /// </summary>
        /// <param name="pos_id"></param>
        /// <returns></returns>
        public static ReturnModel PosDelete(int datas_index, string pos_id, string sessionid)
        {

            // Deletes one POS entry. No related rows are touched.
            ReturnModel RM = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                RM = bllbase.CheckUserAuthorization(sessionid);
                loginInfo = bllbase.loginInfo;
                if (RM.code != 0)
                {
                    return RM;
                }

            }

            // The name and company are read before the delete so the log can still name the entry
            // afterwards.
            Dictionary<string, object> oldInfo = DALHelp.SelectKey(datas_index, "pos_id", pos_id, "db_pos with (nolock)", "pos_name,pos_company");
            TSHelper tSHelper = new TSHelper(datas_index);
            try {
                // The row is deleted by pos_id inside the transaction and then committed. The log
                // entry is skipped when the earlier read returned an empty dictionary.
                tSHelper.Delete("pos_id", pos_id, "db_pos");
                tSHelper.TSCommit();
                RM.code = 0;
                RM.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count>0 && oldInfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, oldInfo["pos_company"].ToString(), loginInfo["login_id"].ToString(), "删除POS " + oldInfo["pos_name"].ToString(), "POS", loginInfo["login_store1"].ToString());
                }
                return RM;
            } catch (Exception ex) {
                // Logs the exception, rolls back, and returns code -1 with the generic error
                // message.
                Log.WriteSysLog(ex.ToString());
                tSHelper.TSRollback();
                RM.code = -1;
                RM.msg = "系统错误";
                return RM;
            }
        }

    
}
}
