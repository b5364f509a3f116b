/*
 * Business-layer operations for three settings tables: departments (db_keshi), remark tags
 * (db_memostr) and staff (db_person), all built on one pattern. A *Where method turns a filter
 * dictionary into a WHERE clause and a parameter list, and the Page and Select methods hand these,
 * with a fixed table and column list, to PageHelp or DALHelp. Entry points check the session with
 * BLLBase.CheckUserAuthorization and return its model when the code is nonzero, though several
 * skip the check for an empty session id and two remark-tag reads never check. After a successful
 * write, an audit entry goes through LoginBLL.RiziInsert using the caller's login_id and
 * login_store1. Remark-tag writes that set memostr_moren to 1 first reset the other defaults of
 * the same company and type.
 */
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web;
using System.Data;

namespace BLL
{
    /// <summary>
    /// 基础设置类
    /// </summary>
    public partial class BaseBLL
    {
        /// <summary>
        /// 检查字段名是否为合法标识符
        /// </summary>
        private static bool IsSafeFieldName(string field)
        {
            // Accepts only names that start with an ASCII letter or underscore and continue with
            // letters, digits or underscores, and tests null as an empty string, which fails. The
            // where builders call it before splicing keyfield into SQL text. For example,
            // "keshi_name" passes, while "keshi_name desc" or "1x" fails, and the keyword filter
            // is then left out.
            return Regex.IsMatch(field ?? "", "^[A-Za-z_][A-Za-z0-9_]*$");
        }

        #region "部门设置"
        /// <summary>
        /// Builds the department filter. Each present, non-empty key appends a clause starting with
        /// " and " and adds a matching parameter, and the returned model carries the clause text
        /// and the parameters together for KeshiPage and KeshiSelect. An empty-string value counts
        /// as absent, so unused filter fields can be passed blank.
        /// </summary>
        public static WhereModel KeshiWhere(Dictionary<string, object> whereObj)
        {
            WhereModel where = new WhereModel();
            StringBuilder sbFilter = new StringBuilder();
            // Company is matched exactly through an Int32 parameter rather than by text.
            if (whereObj.ContainsKey("keshi_company") && whereObj["keshi_company"].ToString() != "")
            {
                sbFilter.Append(" and keshi_company=@keshi_company");
                where.para.Add(DBHelper.CreateParameter("keshi_company", DbType.Int32, whereObj["keshi_company"]));
            }
            // The keyword filter needs a non-empty keyword and a keyfield that passes
            // IsSafeFieldName. A column name cannot be a SQL parameter, so the name is
            // concatenated into the text while the searched value stays in @keyword.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeFieldName(whereObj["keyfield"].ToString()))
            {
                // Only the department name is searched by substring; any other accepted column is
                // compared for equality with the keyword.
                if (whereObj["keyfield"].ToString() == "keshi_name")
                {
                    // charindex gives the 1-based position of @keyword in the column, or 0 when it
                    // is absent, so >0 means "contains". For example, keyword "sale" matches
                    // "presales".
                    sbFilter.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    // Equality against the keyword passed as a string parameter, for whichever
                    // column keyfield named.
                    sbFilter.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                where.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // Every clause begins with " and " (five characters), so a length above five means at
            // least one clause was added. Removing the first four characters and inserting "where"
            // turns " and keshi_company=@keshi_company" into "where keshi_company=@keshi_company",
            // keeping the space. With no filters the string stays empty and the query runs without
            // a WHERE.
            if (sbFilter.Length > 5)
            {
                sbFilter.Remove(0, 4);
                sbFilter.Insert(0, "where");
            }

            where.where = sbFilter.ToString();
            return where;
        }
        /// <summary>
        /// 获取部门分页
        /// </summary>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static PageModel KeshiPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns one page of departments (id and name) that match whereObj. page and limit go
            // to PageHelp unchanged, and the page number returned is read back from PageHelp after
            // the query.
            PageModel pm = new PageModel();
            ReturnModel rm = new ReturnModel();
            // An empty session id skips authorization. Any other id must pass
            // CheckUserAuthorization; on a nonzero code, its code and message are copied into the
            // page model and returned.
            if (sessionid != "")
            {
                BLLBase BllBase = new BLLBase(datas_index);
                rm = BllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = BllBase.loginInfo;
                if (rm.code != 0)
                {
                    pm.code = rm.code;
                    pm.msg = rm.msg;
                    return pm;
                }
            }
            WhereModel where = KeshiWhere(whereObj);
            // with (nolock) reads without shared locks, so the listing can include rows written by
            // transactions that have not committed.
            string table = "db_keshi with (nolock)";
            string fldList = "keshi_id,keshi_name";
            string keyfield = "keshi_id";
            string sumField = "";
            Dictionary<string, string> flddic = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            // PageSelectBy runs the paged query with the built clause and its parameters, using
            // keshi_id as the key, and passes flddic and sumField empty. Its PageIndex,
            // RecordCount, rows and SumInfo are copied into the result below.
            ph.PageSelectBy(where.where, table, fldList, orderStr, flddic, keyfield, sumField, where.para.ToArray());
            pm.code = 0;
            pm.msg = "";
            pm.page = ph.PageIndex;
            pm.count = ph.RecordCount;
            pm.list = ph.rows;
            pm.data = ph.SumInfo;
            return pm;
        }
        /// <summary>
        /// 获取部门数据集
        /// </summary>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static ReturnModel KeshiSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Uses the same filter and columns as KeshiPage, with the same empty-session bypass,
            // but returns every matching row in list through DALHelp.SelectBy.
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase BllBase = new BLLBase(datas_index);
                // When authorization passes, the model it returned becomes the result, with code
                // and msg overwritten below.
                rm = BllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = BllBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            WhereModel where = KeshiWhere(whereObj);
            string table = "db_keshi with (nolock)";
            string fldList = "keshi_id,keshi_name";
            rm.list = DALHelp.SelectBy(datas_index, where.where, table, fldList, orderStr, where.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;

        }
        /// <summary>
        /// 获取部门详细信息
        /// </summary>
        /// <param name="keshi_id"></param>
        /// <returns></returns>
        public static ReturnModel KeshiOne(int datas_index, int keshi_id, string sessionid)
        {
            // Unlike the list methods, this always checks authorization, even for an empty session
            // id.
            BLLBase BllBase = new BLLBase(datas_index);
            ReturnModel rm = BllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = BllBase.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            // code and msg stay as the successful check left them, and data receives every column
            // of the row whose keshi_id matches.
            rm.data = BLLHelp.SelectKey(datas_index, "keshi_id", keshi_id, "db_keshi with (nolock)", "*");


            return rm;

        }
        /// <summary>
        /// "添加部门"
        /// </summary>
        public static ReturnModel KeshiInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // loginInfo starts empty, so with an empty session id the Count test further down
            // skips the audit entry.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BllBase = new BLLBase(datas_index);
                rm = BllBase.CheckUserAuthorization(sessionid);
                loginInfo = BllBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            try
            {
                // info is passed to DALHelp.Insert as the row for db_keshi; no values are
                // defaulted here.
                DALHelp.Insert(datas_index, info, "db_keshi");
                rm.code = 0;
                rm.msg = "操作成功";
                // The audit entry needs a session and a non-empty login. It reads keshi_company
                // and keshi_name from info and login_id and login_store1 from the login, so those
                // keys must exist whenever logging happens.
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["keshi_company"].ToString(), loginInfo["login_id"].ToString(), "添加部门 " + info["keshi_name"].ToString(), "部门", loginInfo["login_store1"].ToString());

                }
                return rm;
            }
            catch (Exception ex)
            {
                // Any exception from the insert or the audit call is written to the system log and
                // returned as code -1 with 系统错误, instead of propagating.
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 删除部门
        /// </summary>
        /// <param name="keshi_id"></param>
        /// <returns></returns>
        public static ReturnModel KeshiDelete(int datas_index, string keshi_id, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BllBase = new BLLBase(datas_index);
                rm = BllBase.CheckUserAuthorization(sessionid);
                loginInfo = BllBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // The name and company are read before the delete, because the audit text needs them
            // once the row is gone. This read sits outside the try, so its exceptions reach the
            // caller.
            Dictionary<string, object> oldinfo = DALHelp.SelectKey(datas_index, "keshi_id", keshi_id, "db_keshi with (nolock)", "keshi_name,keshi_company");
            try
            {

                DALHelp.Delete(datas_index, "keshi_id", keshi_id, "db_keshi");
                rm.code = 0;
                rm.msg = "操作成功";

                // oldinfo.Count > 0 skips the audit entry when no row had the given id; the
                // delete's result is still reported as 操作成功.
                if (sessionid != "" && loginInfo.Count > 0 && oldinfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, oldinfo["keshi_company"].ToString(), loginInfo["login_id"].ToString(), "删除部门 " + oldinfo["keshi_name"].ToString(), "部门", loginInfo["login_store1"].ToString());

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
        /// 更新部门
        /// </summary>
        /// <returns></returns>
        public static ReturnModel KeshiUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BllBase = new BLLBase(datas_index);
                rm = BllBase.CheckUserAuthorization(sessionid);
                loginInfo = BllBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // info must contain keshi_id, which locates the stored row here and is the key column
            // DALHelp.Update matches on.
            Dictionary<string, object> oldinfo = DALHelp.SelectKey(datas_index, "keshi_id", info["keshi_id"].ToString(), "db_keshi with (nolock)", "keshi_name,keshi_company");
            try
            {
                DALHelp.Update(datas_index, info, "db_keshi", "keshi_id");
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && oldinfo.Count >0)
                {
                    // The audit text uses the new name when info carries keshi_name and the stored
                    // name otherwise, so an update that leaves the name alone still logs one. The
                    // company always comes from the stored row.
                    LoginBLL.RiziInsert(datas_index, 1, oldinfo["keshi_company"].ToString(), loginInfo["login_id"].ToString(), "修改部门 " + (info.ContainsKey("keshi_name") ? info["keshi_name"] : oldinfo["keshi_name"]).ToString(), "部门", loginInfo["login_store1"].ToString());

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

        #endregion

        #region "备注标签"
        ///查询条件
        public static WhereModel MemostrWhere(Dictionary<string, object> whereObj)
        {
            // Builds the remark-tag filter from the company, store, type and keyword keys, in the
            // same " and "-joined form as KeshiWhere.
            WhereModel where = new WhereModel();
            StringBuilder sbFilter = new StringBuilder();
            if (whereObj.ContainsKey("memostr_company") && whereObj["memostr_company"].ToString() != "")
            {
                sbFilter.Append(" and memostr_company=@memostr_company");
                where.para.Add(DBHelper.CreateParameter("memostr_company", DbType.Int32, whereObj["memostr_company"]));
            }

            if (whereObj.ContainsKey("memostr_store") && whereObj["memostr_store"].ToString() != "")
            {//未绑定门店查所有

                // A store filter also keeps tags with memostr_store=0. For example, store 7 yields
                // tags of store 7 plus tags bound to no store.
                sbFilter.Append(" and (memostr_store=@memostr_store or memostr_store=0)");
                where.para.Add(DBHelper.CreateParameter("memostr_store", DbType.Int32, whereObj["memostr_store"]));
            }

            if (whereObj.ContainsKey("memostr_type") && whereObj["memostr_type"].ToString() != "")
            {
                // Type is an exact Int16 match.
                sbFilter.Append(" and memostr_type=@memostr_type");
                where.para.Add(DBHelper.CreateParameter("memostr_type", DbType.Int16, whereObj["memostr_type"]));
            }

            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeFieldName(whereObj["keyfield"].ToString()))
            {
                // Here the keyword always matches by substring, whichever column keyfield names,
                // unlike the department and staff filters.
                sbFilter.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");//模糊搜索

                where.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            // Same swap of the leading " and" for "where" as in KeshiWhere; with no filters the
            // clause is empty.
            if (sbFilter.Length > 5)
            {
                sbFilter.Remove(0, 4);
                sbFilter.Insert(0, "where");
            }

            where.where = sbFilter.ToString();
            return where;
        }
        /// <summary>
        ///获取备注标签分页
        /// </summary>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static PageModel MemostrPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Always checks authorization; there is no empty-session bypass here.
            PageModel pm = new PageModel();
            BLLBase BllBase = new BLLBase(datas_index);
            ReturnModel rm = BllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = BllBase.loginInfo;
            if (rm.code != 0)
            {
                pm.code = rm.code;
                pm.msg = rm.msg;
                return pm;
            }
            WhereModel where = MemostrWhere(whereObj);
            // The left join supplies store_name. Tags whose memostr_store matches no db_store row
            // still appear, with store_name null.
            string table = "db_memostr with (nolock) left join db_store with (nolock) on store_id=memostr_store";
            string fldList = "memostr_id,memostr_name,memostr_type,memostr_moren,store_name";
            string keyfield = "memostr_id";
            string sumField = "";
            Dictionary<string, string> flddic = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            // Paged by memostr_id, with the same empty flddic and sumField as the other page
            // queries.
            ph.PageSelectBy(where.where, table, fldList, orderStr, flddic, keyfield, sumField, where.para.ToArray());
            pm.code = 0;
            pm.msg = "";
            pm.page = ph.PageIndex;
            pm.count = ph.RecordCount;
            pm.list = ph.rows;
            pm.data = ph.SumInfo;
            return pm;
        }
        /// <summary>
        ///获取备注标签数据集
        /// </summary>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static ReturnModel MemostrSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr)
        {
            // Takes no session id and performs no authorization. It returns every matching tag
            // with the same joined columns as MemostrPage.
            ReturnModel rm = new ReturnModel();

            WhereModel where = MemostrWhere(whereObj);
            string table = "db_memostr with (nolock) left join db_store with (nolock) on store_id=memostr_store";
            string fldList = "memostr_id,memostr_name,memostr_type,memostr_moren,store_name";
            rm.list = DALHelp.SelectBy(datas_index, where.where, table, fldList, orderStr, where.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;
        }
        /// <summary>
        ///获取备注标签 详细信息
        /// </summary>
        /// <param name="memostr_id"></param>
        /// <returns></returns>
        public static ReturnModel MemostrOne(int datas_index, int memostr_id)
        {
            // Also runs without authorization: code 0 is set up front, and data holds all columns
            // of the tag with the given id.
            ReturnModel rm = new ReturnModel();
            rm.code = 0;
            rm.msg = "";
            rm.data = BLLHelp.SelectKey(datas_index, "memostr_id", memostr_id, "db_memostr with (nolock)", "*");
            return rm;
        }
        /// <summary>
        ///添加备注标签
        /// </summary>
        public static ReturnModel MemostrInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Authorization is required, and its model becomes the result.
            BLLBase BllBase = new BLLBase(datas_index);
            ReturnModel rm = BllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = BllBase.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            // A missing default flag or store falls back to 0, meaning "not the default" and "no
            // store". MemostrWhere's store filter returns store-0 tags for every store.
            if (!info.ContainsKey("memostr_moren"))
            {
                info["memostr_moren"] = 0;
            }
            if (!info.ContainsKey("memostr_store"))
            {
                info["memostr_store"] = 0;
            }
            // TSHelper groups the clearing update and the insert, so they commit together or are
            // undone together by the rollback in the catch.
            TSHelper TSH = new TSHelper(datas_index);
            try
            {
                // Convert.ToInt16 accepts 1 or "1". When the new tag is the default, every current
                // default of the same company and type is reset first, which leaves the new tag as
                // the flagged one for that pair. info must then carry memostr_company and
                // memostr_type.
                if (Convert.ToInt16(info["memostr_moren"]) == 1)
                {//多个取消一个
                    TSH.ExecuteNonQuery(@"update db_memostr set memostr_moren=0 where memostr_company=@memostr_company and
                        memostr_type=@memostr_type and memostr_moren=1", DBHelper.CreateParameter("memostr_company", DbType.Int32, info["memostr_company"])
                    , DBHelper.CreateParameter("memostr_type", DbType.Int16, info["memostr_type"]));
                }

                TSH.Insert(info, "db_memostr");
                // The audit entry is written after the commit and only when the login has entries;
                // it reads memostr_company and memostr_name from info.
                TSH.TSCommit();
                if (loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["memostr_company"].ToString(), loginInfo["login_id"].ToString(), "添加备注标签 " + info["memostr_name"].ToString(), "备注标签", loginInfo["login_store1"].ToString());

                }
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                // Rolling back undoes the clearing update when the insert fails, so the previous
                // default keeps its flag.
                TSH.TSRollback();
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        ///删除备注标签
        /// </summary>
        /// <param name="memostr_id"></param>
        /// <returns></returns>
        public static ReturnModel MemostrDelete(int datas_index, int memostr_id, string sessionid)
        {
            BLLBase BllBase = new BLLBase(datas_index);
            ReturnModel rm = BllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = BllBase.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            // Name and company are captured before the delete for the audit text, outside the
            // transaction.
            Dictionary<string, object> oldinfo = DALHelp.SelectKey(datas_index, "memostr_id", memostr_id, "db_memostr with (nolock)", "memostr_name,memostr_company");
            TSHelper TSH = new TSHelper(datas_index);
            try
            {
                // The delete is the only statement in this transaction and is committed before the
                // audit entry.
                TSH.Delete("memostr_id", memostr_id, "db_memostr");
                TSH.TSCommit();
                // The audit entry is skipped when the login is empty or no tag had the given id.
                if (loginInfo.Count > 0 && oldinfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, oldinfo["memostr_company"].ToString(), loginInfo["login_id"].ToString(), "删除备注标签 " + oldinfo["memostr_name"].ToString(), "备注标签", loginInfo["login_store1"].ToString());

                }
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                TSH.TSRollback();
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        ///更新备注标签
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel MemostrUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase BllBase = new BLLBase(datas_index);
            ReturnModel rm = BllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = BllBase.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            // Company and type come from the stored row, so clearing other defaults uses the tag's
            // current pair, not values in info. info must contain memostr_id.
            Dictionary<string, object> oldinfo = DALHelp.SelectKey(datas_index, "memostr_id", info["memostr_id"].ToString(), "db_memostr with (nolock)", "memostr_name,memostr_company,memostr_type");
            // Only when info sets memostr_moren to 1 are the other defaults of that company and
            // type reset, and memostr_id<> keeps this tag out of the reset. This runs directly on
            // the connection for datas_index, outside any transaction and before the update.
            if (info.ContainsKey("memostr_moren") && Convert.ToInt16(info["memostr_moren"]) == 1)
            {//多个取消一个
                DBHelper.DBNList[datas_index].ExecuteNonQuery(@"update db_memostr set memostr_moren=0 where memostr_company=@memostr_company and
                        memostr_type=@memostr_type and memostr_moren=1 and memostr_id<>@memostr_id", DBHelper.CreateParameter("memostr_company", DbType.Int32, oldinfo["memostr_company"])
                    , DBHelper.CreateParameter("memostr_type", DbType.Int16, oldinfo["memostr_type"])
                    , DBHelper.CreateParameter("memostr_id", DbType.Int32, info["memostr_id"]));

            }
            // DALHelp.Update's boolean decides the outcome, and false gives -1 with 操作失败. No
            // try/catch surrounds these calls, so exceptions reach the caller.
            if (DALHelp.Update(datas_index,info, "db_memostr", "memostr_id"))
            {
                rm.code = 0;
                rm.msg = "操作成功";
                if (loginInfo.Count > 0 && oldinfo.Count>0)
                {
                    // As with departments, the logged name is the new one when info supplies
                    // memostr_name and the stored one otherwise.
                    LoginBLL.RiziInsert(datas_index, 1, oldinfo["memostr_company"].ToString(), loginInfo["login_id"].ToString(), "修改备注标签 " + (info.ContainsKey("memostr_name") ? info["memostr_name"] : oldinfo["memostr_name"]).ToString(), "备注标签", loginInfo["login_store1"].ToString());

                }
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }
            return rm;
        }
        #endregion

        #region "员工设置"
        ///查询条件
        public static WhereModel PersonWhere(Dictionary<string, object> whereObj)
        {
            // Builds the staff filter in the same " and "-joined form. It supports company, store,
            // login and process lists, department, several Int16 flags and a keyword.
            WhereModel where = new WhereModel();
            StringBuilder sbFilter = new StringBuilder();
            if (whereObj.ContainsKey("person_company") && whereObj["person_company"].ToString() != "")
            {
                sbFilter.Append(" and person_company=@person_company");
                where.para.Add(DBHelper.CreateParameter("person_company", DbType.Int32, whereObj["person_company"]));
            }

            if (whereObj.ContainsKey("person_store") && whereObj["person_store"].ToString() != "") 
            {
                // The value "0" restricts results to staff with person_store=0 and adds no
                // parameter. Any other store matches its own staff plus store-0 staff; for
                // example, store 3 gives person_store 3 or 0.
                if (whereObj["person_store"].ToString() == "0")//厂家只查厂家员工
                    sbFilter.Append(" and person_store=0");
                else//共享员工
                {
                    sbFilter.Append(" and (person_store=@person_store or person_store=0)");
                    where.para.Add(DBHelper.CreateParameter("person_store", DbType.Int32, whereObj["person_store"]));
                }
            }
            if (whereObj.ContainsKey("person_login") && whereObj["person_login"].ToString() != "")
            {
                // person_login is matched as a comma-delimited list, with the value wrapped as
                // ",5," and found by charindex. So a stored ",3,5,8," matches, while ",15," does
                // not; a stored entry needs commas on both sides to match.
                sbFilter.Append(" and charindex(@person_login,person_login)>0");
                where.para.Add(DBHelper.CreateParameter("person_login", DbType.String, "," + whereObj["person_login"].ToString() + ","));
            }
            if (whereObj.ContainsKey("person_keshi") && whereObj["person_keshi"].ToString() != "")
            {
                // Department is an exact Int32 match.
                sbFilter.Append(" and person_keshi=@person_keshi");
                where.para.Add(DBHelper.CreateParameter("person_keshi", DbType.Int32, whereObj["person_keshi"]));
            }
            if (whereObj.ContainsKey("person_isok") && whereObj["person_isok"].ToString() != "")
            {
                // The status, type, goodstype, catetype and methodtype filters below are all exact
                // Int16 matches.
                sbFilter.Append(" and person_isok=@person_isok");
                where.para.Add(DBHelper.CreateParameter("person_isok", DbType.Int16, whereObj["person_isok"]));
            }
            if (whereObj.ContainsKey("person_type") && whereObj["person_type"].ToString() != "")
            {
                sbFilter.Append(" and person_type=@person_type");
                where.para.Add(DBHelper.CreateParameter("person_type", DbType.Int16, whereObj["person_type"]));
            }
            if (whereObj.ContainsKey("person_gongxu") && whereObj["person_gongxu"].ToString() != "")
            {
                // Same comma-wrapped list search as person_login: value 2 becomes ",2," and
                // matches ",1,2," but not ",12,".
                sbFilter.Append(" and charindex(@person_gongxu, person_gongxu)>0");
                where.para.Add(DBHelper.CreateParameter("person_gongxu", DbType.String, "," + whereObj["person_gongxu"].ToString() + ","));
            }
            if (whereObj.ContainsKey("person_goodstype") && whereObj["person_goodstype"].ToString() != "")
            {
                sbFilter.Append(" and person_goodstype=@person_goodstype");
                where.para.Add(DBHelper.CreateParameter("person_goodstype", DbType.Int16, whereObj["person_goodstype"]));
            }
            if (whereObj.ContainsKey("person_catetype") && whereObj["person_catetype"].ToString() != "")
            {
                sbFilter.Append(" and person_catetype=@person_catetype");
                where.para.Add(DBHelper.CreateParameter("person_catetype", DbType.Int16, whereObj["person_catetype"]));
            }
            if (whereObj.ContainsKey("person_methodtype") && whereObj["person_methodtype"].ToString() != "")
            {
                sbFilter.Append(" and person_methodtype=@person_methodtype");
                where.para.Add(DBHelper.CreateParameter("person_methodtype", DbType.Int16, whereObj["person_methodtype"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeFieldName(whereObj["keyfield"].ToString()))
            {
                // Only person_name is searched by substring. Any other accepted column, such as
                // person_code, must equal the keyword exactly.
                if (whereObj["keyfield"].ToString() == "person_name")
                {
                    sbFilter.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");

                }
                else
                {
                    sbFilter.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }//模糊搜索

                where.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            // Same swap of the leading " and" for "where" as in KeshiWhere.
            if (sbFilter.Length > 5)
            {
                sbFilter.Remove(0, 4);
                sbFilter.Insert(0, "where");
            }

            where.where = sbFilter.ToString();
            return where;
        }
        /// <summary>
        /// 获取员工分页
        /// </summary>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static PageModel PersonPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Has the same empty-session bypass as KeshiPage.
            PageModel pm = new PageModel();
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase BllBase = new BLLBase(datas_index);
                rm = BllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = BllBase.loginInfo;
                if (rm.code != 0)
                {
                    pm.code = rm.code;
                    pm.msg = rm.msg;
                    return pm;
                }
            }
            WhereModel where = PersonWhere(whereObj);
            // Two left joins supply keshi_name and store_name. Staff whose department or store id
            // matches no row still appear, with those names null.
            string table = "db_person with (nolock) left join db_keshi with (nolock) on keshi_id=person_keshi left join db_store with (nolock) on store_id=person_store";
            string fldList = "person_id,person_code,person_name,person_isok,person_adddate,person_sex,person_pinyin,person_type,person_store,keshi_name,store_name";
            string keyfield = "person_id";
            string sumField = "";
            Dictionary<string, string> flddic = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(where.where, table, fldList, orderStr, flddic, keyfield, sumField, where.para.ToArray());
            pm.code = 0;
            pm.msg = "";
            pm.page = ph.PageIndex;
            pm.count = ph.RecordCount;
            pm.list = ph.rows;
            pm.data = ph.SumInfo;
            return pm;
        }
        /// <summary>
        /// 获取员工数据集
        /// </summary>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static ReturnModel PersonSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase BllBase = new BLLBase(datas_index);
                rm = BllBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = BllBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }

            WhereModel where = PersonWhere(whereObj);
            // No joins here, so these rows lack the keshi_name and store_name that PersonPage
            // returns.
            string table = "db_person with (nolock)";
            string fldList = "person_id,person_code,person_name,person_isok,person_adddate,person_sex,person_pinyin,person_type,person_store";
            rm.list = DALHelp.SelectBy(datas_index, where.where, table, fldList, orderStr, where.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;

        }
        /// <summary>
        /// 获取员工详细信息
        /// </summary>
        /// <param name="person_id"></param>
        /// <returns></returns>
        public static ReturnModel PersonOne(int datas_index, int person_id, string sessionid)
        {
            // Always checks authorization, then returns every column of the staff row with the
            // given id in data.
            BLLBase BllBase = new BLLBase(datas_index);
            ReturnModel rm = BllBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = BllBase.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }

            rm.data = BLLHelp.SelectKey(datas_index, "person_id", person_id, "db_person with (nolock)", "*");


            return rm;

        }
        /// <summary>
        ///添加员工
        /// </summary>
        public static ReturnModel PersonInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // loginInfo starts empty, so with an empty session id the audit step is skipped.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BllBase = new BLLBase(datas_index);
                rm = BllBase.CheckUserAuthorization(sessionid);
                loginInfo = BllBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // Defaults are filled before the duplicate check, because that check reads
            // person_store and the insert writes every key present in info. The add date is
            // current local time as "yyyy-MM-dd HH:mm:ss" text.
            if (!info.ContainsKey("person_adddate"))
            {
                info["person_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }

            if (!info.ContainsKey("person_keshi"))
            {
                info["person_keshi"] = 0;
            }
            if (!info.ContainsKey("person_pinyin"))
            {
                // The pinyin initials are derived from person_name, so person_name must be
                // present. The duplicate check and the audit text also read it.
                info["person_pinyin"] = PinYinHelp.GetFirstLetterOfChinese(info["person_name"].ToString());
            }
            if (!info.ContainsKey("person_store"))
            {
                info["person_store"] = 0;
            }
            // New staff default to person_isok 1 and to 1 for goodstype, catetype and methodtype.
            // The list fields gongxu and login default to empty text, which the comma-wrapped
            // filters never match.
            if (!info.ContainsKey("person_isok"))
            {
                info["person_isok"] = 1;
            }

            if (!info.ContainsKey("person_goodstype"))
            {
                info["person_goodstype"] = 1;
            }
            if (!info.ContainsKey("person_catetype"))
            {
                info["person_catetype"] = 1;
            }
            if (!info.ContainsKey("person_methodtype"))
            {
                info["person_methodtype"] = 1;
            }
            if (!info.ContainsKey("person_gongxu"))
            {
                info["person_gongxu"] = "";
            }
            if (!info.ContainsKey("person_login"))
            {
                info["person_login"] = "";
            }
            if (!info.ContainsKey("person_inline"))
            {
                info["person_inline"] = 0;
            }
            if (!info.ContainsKey("person_order"))
            {
                info["person_order"] = 0;
            }
            if (!info.ContainsKey("person_saletype"))
            {
                info["person_saletype"] = "";
            }
            if (!info.ContainsKey("person_memo"))
            {
                info["person_memo"] = "";
            }
            // A name must be unique within a company and store. The rows sharing all three values
            // are counted before the insert, outside the try. A name taken only under another
            // store, including store 0, passes.
            object chkobj = DBHelper.DBNList[datas_index].ExecuteScalar(@"select count(*) from db_person with (nolock) where person_company=@person_company and person_store=@person_store and person_name=@person_name",
                     DBHelper.CreateParameter("person_company", DbType.Int32, info["person_company"]),
                        DBHelper.CreateParameter("person_store", DbType.Int32, info["person_store"]),
                        DBHelper.CreateParameter("person_name", DbType.String, info["person_name"])
                    ); ;
            // Any match returns -1 with 姓名重复, and nothing is inserted.
            if (Convert.ToInt16(chkobj) > 0)
            {
                rm.code = -1;
                rm.msg = "姓名重复";
                return rm;
            }
            try
            {
                // Exceptions from the insert or the audit call are logged and turned into code -1
                // with 系统错误.
                DALHelp.Insert(datas_index, info, "db_person");
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["person_company"].ToString(), loginInfo["login_id"].ToString(), "添加员工 " + info["person_name"].ToString(), "员工", loginInfo["login_store1"].ToString());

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
        /// 删除员工
        /// </summary>
        /// <param name="person_id"></param>
        /// <returns></returns>
        public static ReturnModel PersonDelete(int datas_index, string person_id, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BllBase = new BLLBase(datas_index);
                rm = BllBase.CheckUserAuthorization(sessionid);
                loginInfo = BllBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // The name and company are read before the delete so the audit text can name the
            // removed person; this read sits outside the try.
            Dictionary<string, object> oldinfo = DALHelp.SelectKey(datas_index, "person_id", person_id, "db_person with (nolock)", "person_name,person_company");
            try
            {

                DALHelp.Delete(datas_index, "person_id", person_id, "db_person");
                rm.code = 0;
                rm.msg = "操作成功";

                // The audit entry is skipped when there is no session or login, or when no staff
                // row had the given id.
                if (sessionid != "" && loginInfo.Count > 0 && oldinfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, oldinfo["person_company"].ToString(), loginInfo["login_id"].ToString(), "删除员工 " + oldinfo["person_name"].ToString(), "员工", loginInfo["login_store1"].ToString());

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
        /// 更新员工
        /// </summary>
        /// <returns></returns>
        public static ReturnModel PersonUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BllBase = new BLLBase(datas_index);
                rm = BllBase.CheckUserAuthorization(sessionid);
                loginInfo = BllBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // Reads the stored company, store and type; info must contain person_id.
            Dictionary<string, object> oldinfo = DALHelp.SelectKey(datas_index, "person_id", info["person_id"].ToString(), "db_person with (nolock)", "person_name,person_company,person_store,person_type");
            // The duplicate check runs only when info carries a name. It uses the stored company
            // and the store from info, which must then be present, and person_id<> excludes this
            // person, so saving the same name again passes.
            if (info.ContainsKey("person_name")) 
            {
                object chkobj = DBHelper.DBNList[datas_index].ExecuteScalar(@"select count(*) from db_person with (nolock) where person_company=@person_company and person_store=@person_store
                    and person_name=@person_name and person_id<>@person_id",
                     DBHelper.CreateParameter("person_company", DbType.Int32, oldinfo["person_company"]),
                        DBHelper.CreateParameter("person_store", DbType.Int32, info["person_store"]),
                         DBHelper.CreateParameter("person_id", DbType.Int32, info["person_id"]),
                        DBHelper.CreateParameter("person_name", DbType.String, info["person_name"])
                    ); ;
                if (Convert.ToInt16(chkobj) > 0)
                {
                    rm.code = -1;
                    rm.msg = "姓名重复";
                    return rm;
                }
            }
           
            try
            {
                DALHelp.Update(datas_index, info, "db_person", "person_id");
                // The refresh decision uses the stored type and store. A person who was type 4
                // triggers it for the old store, while one changed to type 4 in this same update
                // does not.
                if (oldinfo["person_type"].ToString() == "4")//厨师
                {
                    string store_id = oldinfo["person_store"].ToString();
                    SqlDao.KdsDao.SelectpersonList(datas_index,store_id, false);//刷新厨师缓存
                }
                rm.code = 0;
                rm.msg = "操作成功";
                // The logged name follows the new-or-stored rule used by the other updates, and
                // the company comes from the stored row.
                if (sessionid != "" && loginInfo.Count > 0 && oldinfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, oldinfo["person_company"].ToString(), loginInfo["login_id"].ToString(), "修改员工 " + (info.ContainsKey("person_name") ? info["person_name"] : oldinfo["person_name"]).ToString(), "员工", loginInfo["login_store1"].ToString());

                }
                return rm;
            }
            catch (Exception ex)
            {
                // Exceptions from the update, the refresh or the audit call are logged and
                // reported as code -1 with 系统错误.
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        #endregion
    }
}
