/*
 * Reads and changes rows of db_areacate and db_area, where each db_area row points to its
 * db_areacate row through area_cate. Most methods first check the session through BLLBase when a
 * session id is given, and return the check's code and message if it fails. Queries build a
 * parameterized where clause with AreaCateWhere or AreaWhere, then run it through PageHelp for
 * pages or DALHelp for full lists. Writes run inside a TSHelper transaction that is committed, or
 * rolled back on error, and successful writes made under a session are logged through
 * LoginBLL.RiziInsert. Each db_area row keeps two comma-separated id lists, area_areas and
 * area_areas2; AreaInsert and AreaDelete update the area_areas2 lists of the rows named in
 * area_areas.
 */
using System;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
using System.Collections.Generic;
using CyriFen;

namespace BLL
{
    public partial class BaseBLL
    {
        /// <summary>
        /// 设置WhereModel
        /// </summary>
        public static WhereModel AreaCateWhere(Dictionary<string, object> whereObj)
        {
            // Builds a where clause and its parameter list from optional filters; a filter whose
            // key is missing or whose value prints as an empty string adds nothing. Each filter
            // appends " and column=@name", so the fragments can be joined in any order, and the
            // leading " and" is swapped for "where" at the end. Values must be non-null, since
            // ToString is called on them.
            WhereModel wm = new WhereModel();
            StringBuilder whereStr = new StringBuilder();

            if (whereObj.ContainsKey("areacate_company") && whereObj["areacate_company"].ToString() != "")
            {
                whereStr.Append(" and areacate_company=@areacate_company");
                wm.para.Add(DBHelper.CreateParameter("areacate_company", DbType.Int32, whereObj["areacate_company"]));
            }

            if (whereObj.ContainsKey("areacate_store") && whereObj["areacate_store"].ToString() != "")
            {
                whereStr.Append(" and areacate_store=@areacate_store");
                wm.para.Add(DBHelper.CreateParameter("areacate_store", DbType.Int32, whereObj["areacate_store"]));
            }

            if (whereObj.ContainsKey("areacate_isok") && whereObj["areacate_isok"].ToString() != "")
            {
                whereStr.Append(" and areacate_isok=@areacate_isok");
                wm.para.Add(DBHelper.CreateParameter("areacate_isok", DbType.Int16, whereObj["areacate_isok"]));
            }

            // A keyword filter needs both keyword and keyfield. The column name is concatenated
            // into the SQL, so it is used only when it looks like a plain identifier: a letter or
            // underscore, then letters, digits or underscores. If keyword is non-empty but
            // keyfield is absent, the indexer throws KeyNotFoundException.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && Regex.IsMatch(whereObj["keyfield"].ToString(), "^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                // The name column gets a substring match: charindex greater than 0, so keyword "A"
                // matches "Hall A". Every other column is compared for equality with the same
                // @keyword parameter.
                if (whereObj["keyfield"].ToString() == "areacate_name")
                {
                    whereStr.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    whereStr.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            // Turns the collected text into a real clause. For " and
            // areacate_isok=@areacate_isok", removing the first four characters leaves "
            // areacate_isok=@areacate_isok", and inserting "where" gives "where
            // areacate_isok=@areacate_isok". With no filters the string stays empty and callers
            // get no where clause.
            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }
            wm.where = whereStr.ToString();

            return wm;
        }

        /// <summary>
        /// 分页方法
        /// </summary>
        public static PageModel AreaCatePage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel pm = new PageModel();
            ReturnModel bm = new ReturnModel();

            // Authorization runs only when a session id is given; an empty sessionid skips the
            // check. A non-zero code from the check is copied into the PageModel and returned
            // before any query runs.
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                bm = BLL.CheckUserAuthorization(sessionid);
                var loginInfo = BLL.loginInfo;
                if (bm.code != 0)
                {
                    pm.code = bm.code;
                    pm.msg = bm.msg;
                    return pm;
                }
            }

            WhereModel wm = AreaCateWhere(whereObj);
            
            // The left join to db_store gives each category row its store_name, and keeps
            // categories that have no matching store row.
            string sqlFrom = @"db_areacate with (nolock) left join db_store with (nolock) on store_id=areacate_store";
            string sqlField = @"areacate_id,areacate_name,areacate_order,areacate_isok,areacate_showarea,areacate_idapi,areacate_time,areacate_cyordertime,store_name";
            string sqlGroupField = "areacate_id";
            string sqlPX = "";
            Dictionary<string, string> effectiveFields = new Dictionary<string, string>();

            // PageHelp runs the paged query, with no effective fields or sqlPX and with
            // areacate_id as the group field. After PageSelectBy, its PageIndex, RecordCount, rows
            // and SumInfo are copied into the result.
            PageHelp pagehelp = new PageHelp(datas_index);
            pagehelp.PageIndex = page;
            pagehelp.PageSize = limit;
            pagehelp.PageSelectBy(wm.where, sqlFrom, sqlField, orderStr, effectiveFields, sqlGroupField, sqlPX, wm.para.ToArray());

            pm.code = 0;
            pm.msg = "";
            pm.page = pagehelp.PageIndex;
            pm.count = pagehelp.RecordCount;
            pm.list = pagehelp.rows;
            pm.data = pagehelp.SumInfo;

            return pm;
        }

        /// <summary>
        /// select
        /// </summary>
        public static ReturnModel AreaCateSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel bm = new ReturnModel();

            // Uses the same optional session check as the paged method; on failure the check's own
            // ReturnModel is returned.
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                bm = BLL.CheckUserAuthorization(sessionid);
                var loginInfo = BLL.loginInfo;
                if (bm.code != 0)
                {
                    return bm;
                }
            }

            WhereModel wm = AreaCateWhere(whereObj);
            string sqlFrom = @"db_areacate with (nolock)";
            string sqlField = @"areacate_id,areacate_name,areacate_order,areacate_isok,areacate_showarea,areacate_idapi,areacate_time,areacate_cyordertime";

            // When type is "tongbu", every column of db_areacate is returned instead of the fixed
            // list. The table source is unchanged here, whereas AreaSelect also drops its joins in
            // this case.
            if (whereObj.ContainsKey("type") && whereObj["type"].ToString() == "tongbu")
            {
                sqlFrom = @"db_areacate with (nolock)";
                sqlField = @"*";
            }

            // orderStr is passed to DALHelp.SelectBy as given, and the whole filtered set comes
            // back with no paging.
            bm.list = DALHelp.SelectBy(datas_index, wm.where, sqlFrom, sqlField, orderStr, wm.para.ToArray());
            bm.code = 0;
            bm.msg = "";

            return bm;
        }

        /// <summary>
        /// 单条信息
        /// </summary>
        public static ReturnModel AreaCateOne(int datas_index, int areacate_id, string sessionid)
        {
            // Unlike most methods here, the session is checked even when sessionid is empty. On
            // success the check's ReturnModel is reused, and only its data is set to the row
            // matching areacate_id, with all columns.
            BLLBase BLL = new BLLBase(datas_index);
            ReturnModel bm = BLL.CheckUserAuthorization(sessionid);
            var loginInfo = BLL.loginInfo;
            if (bm.code != 0)
            {
                return bm;
            }

            bm.data = BLLHelp.SelectKey(datas_index, "areacate_id", areacate_id, "db_areacate with (nolock)", "*");

            return bm;
        }

        /// <summary>
        /// 添加
        /// </summary>
        public static ReturnModel AreaCateInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel bm = new ReturnModel();
            Dictionary<string, object> logininfo = new Dictionary<string, object>();
            // logininfo starts empty and is filled only after a session check; an empty dictionary
            // later stops the operation log from being written.
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                bm = BLL.CheckUserAuthorization(sessionid);
                logininfo = BLL.loginInfo;
                if (bm.code != 0)
                {
                    return bm;
                }
            }

            // Missing columns get defaults before the insert. The caller's dictionary is changed
            // in place, so it holds these keys after the call. Keys already present, even with
            // empty values, are left alone.
            if (!info.ContainsKey("areacate_idapi"))
            {
                info["areacate_idapi"] = "";
            }
            if (!info.ContainsKey("areacate_api"))
            {
                info["areacate_api"] = "";
            }
            if (!info.ContainsKey("areacate_time"))
            {
                info["areacate_time"] = 0;
            }
            if (!info.ContainsKey("areacate_cyordertime"))
            {
                info["areacate_cyordertime"] = 0;
            }

            // The insert runs in a TSHelper transaction. On success it commits; on any exception
            // the error goes to the system log, the transaction is rolled back and code -1 is
            // returned instead of throwing.
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                string IdentityID = ts.Insert(info, "db_areacate", "areacate_id");

                ts.TSCommit();
                bm.code = 0;
                bm.msg = "操作成功";
                // The operation log is written only after the commit, and only for a session with
                // login info. It reads areacate_company and areacate_name from info, and login_id
                // and login_store1 from the login info.
                if (sessionid != "" && logininfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["areacate_company"].ToString(), logininfo["login_id"].ToString(), "添加桌台区域 " + info["areacate_name"].ToString(), "桌台区域", logininfo["login_store1"].ToString());
                }
                return bm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                bm.code = -1;
                bm.msg = "系统错误";
                return bm;
            }

        }

        /// <summary>
        /// 删除
        /// </summary>
        public static ReturnModel AreaCateDelete(int datas_index, string areacate_id, string sessionid)
        {
            ReturnModel bm = new ReturnModel();
            Dictionary<string, object> logininfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                bm = BLL.CheckUserAuthorization(sessionid);
                logininfo = BLL.loginInfo;
                if (bm.code != 0)
                {
                    return bm;
                }
            }
            
            // The category's name and company are read before the delete, so the log entry can
            // still name it afterwards. If no row matches, oldinfo is empty and the log is
            // skipped.
            Dictionary<string, object> oldinfo= DALHelp.SelectKey(datas_index, "areacate_id", areacate_id, "db_areacate with (nolock)", "areacate_name,areacate_company");

            // A category that still has db_area rows pointing at it is refused with code -1.
            // ExecuteScalar returns text here, and int.Parse turns it into the count.
            string sql = "select count(area_id) from db_area with (nolock) where area_cate=@area_cate";
            int hasnum = int.Parse(DBHelper.DBNList[datas_index].ExecuteScalar(sql, DBHelper.CreateParameter("@area_cate",DbType.Int32, areacate_id)));

            if(hasnum > 0)
            {
                bm.code = -1;
                bm.msg = "该分类还存在桌台，无法删除";
                return bm;
            }

            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // Both deletes share one transaction, so the category row and any db_area rows
                // with that area_cate are removed together or not at all.
                ts.Delete("areacate_id", areacate_id, "db_areacate");
                ts.Delete("area_cate", areacate_id, "db_area");
                ts.TSCommit();
                bm.code = 0;
                bm.msg = "操作成功";
                // Logging needs both a session with login info and the row read before the delete.
                if (sessionid != "" && logininfo.Count > 0 && oldinfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, oldinfo["areacate_company"].ToString(), logininfo["login_id"].ToString(), "删除桌台区域 " + oldinfo["areacate_name"].ToString(), "桌台区域", logininfo["login_store1"].ToString());
                }
                return bm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                bm.code = -1;
                bm.msg = "系统错误";
                return bm;
            }

        }

        /// <summary>
        /// 编辑
        /// </summary>
        public static ReturnModel AreaCateUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel bm = new ReturnModel();
            Dictionary<string, object> logininfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                bm = BLL.CheckUserAuthorization(sessionid);
                logininfo = BLL.loginInfo;
                if (bm.code != 0)
                {
                    return bm;
                }
            }
            // info must contain areacate_id; it is read here, outside the try block, so a missing
            // key throws to the caller. The old name and company are fetched before the update for
            // the log entry.
            Dictionary<string, object> oldinfo = DALHelp.SelectKey(datas_index, "areacate_id", info["areacate_id"].ToString(), "db_areacate with (nolock)", "areacate_name,areacate_company");
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // TSHelper.Update writes the columns in info to the row matching areacate_id,
                // inside the transaction that is committed just after.
                ts.Update(info, "db_areacate", "areacate_id");
                ts.TSCommit();
                bm.code = 0;
                bm.msg = "操作成功";
                if (sessionid != "" && logininfo.Count > 0 && oldinfo.Count > 0)
                {
                    // The log text uses the new name when info supplies one, and otherwise the
                    // name read before the update. The company always comes from the stored row.
                    LoginBLL.RiziInsert(datas_index, 1, oldinfo["areacate_company"].ToString(), logininfo["login_id"].ToString(), "修改桌台区域 " + (info.ContainsKey("areacate_name") ? info["areacate_name"] : oldinfo["areacate_name"]).ToString(), "桌台区域", logininfo["login_store1"].ToString());
                }
                return bm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                bm.code = -1;
                bm.msg = "系统错误";
                return bm;
            }

        }

        /// <summary>
        /// 更新排序
        /// </summary>
        public static ReturnModel AreaCateUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            ReturnModel bm = new ReturnModel();
            Dictionary<string, object> logininfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                bm = BLL.CheckUserAuthorization(sessionid);
                logininfo = BLL.loginInfo;
                if (bm.code != 0)
                {
                    return bm;
                }
            }
            // Applies a batch of row updates keyed by areacate_id directly through
            // DALHelp.Updates. A positive return counts as success, and zero or less gives code
            // -1. No operation log is written for this batch.
            if (DALHelp.Updates(datas_index, list, "db_areacate", "areacate_id") > 0)
            {
                bm.code = 0;
                bm.msg = "操作成功";
            }
            else
            {
                bm.code = -1;
                bm.msg = "操作失败";
            }

            return bm;
        }
        
        /// <summary>
        /// 设置WhereModel
        /// </summary>
        public static WhereModel AreaWhere(Dictionary<string, object> whereObj)
        {
            // Follows the same pattern as AreaCateWhere for db_area columns: each non-empty filter
            // appends an " and" fragment with a typed parameter, and the first " and" becomes
            // "where" at the end.
            WhereModel wm = new WhereModel();
            StringBuilder whereStr = new StringBuilder();

            if (whereObj.ContainsKey("area_company") && whereObj["area_company"].ToString() != "")
            {
                whereStr.Append(" and area_company=@area_company");
                wm.para.Add(DBHelper.CreateParameter("area_company", DbType.Int32, whereObj["area_company"]));
            }

            if (whereObj.ContainsKey("area_store") && whereObj["area_store"].ToString() != "")
            {
                whereStr.Append(" and area_store=@area_store");
                wm.para.Add(DBHelper.CreateParameter("area_store", DbType.Int32, whereObj["area_store"]));
            }

            if (whereObj.ContainsKey("area_iscate") && whereObj["area_iscate"].ToString() != "")
            {
                whereStr.Append(" and area_iscate=@area_iscate");
                wm.para.Add(DBHelper.CreateParameter("area_iscate", DbType.Int16, whereObj["area_iscate"]));
            }

            if (whereObj.ContainsKey("area_cate") && whereObj["area_cate"].ToString() != "")
            {
                whereStr.Append(" and area_cate=@area_cate");
                wm.para.Add(DBHelper.CreateParameter("area_cate", DbType.Int32, whereObj["area_cate"]));
            }

            if (whereObj.ContainsKey("area_type") && whereObj["area_type"].ToString() != "")
            {
                whereStr.Append(" and area_type=@area_type");
                wm.para.Add(DBHelper.CreateParameter("area_type", DbType.Int32, whereObj["area_type"]));
            }

            if (whereObj.ContainsKey("area_isok") && whereObj["area_isok"].ToString() != "")
            {
                whereStr.Append(" and area_isok=@area_isok");
                wm.para.Add(DBHelper.CreateParameter("area_isok", DbType.Int16, whereObj["area_isok"]));
            }

            // Leaves out the single row whose area_id equals area_idno.
            if (whereObj.ContainsKey("area_idno") && whereObj["area_idno"].ToString() != "")
            {
                whereStr.Append(" and area_id<>@area_idno");
                wm.para.Add(DBHelper.CreateParameter("area_idno", DbType.Int32, whereObj["area_idno"]));
            }

            // Any non-empty area_areas value selects rows whose area_areas is empty. The value
            // itself is not used, and no parameter is added.
            if (whereObj.ContainsKey("area_areas") && whereObj["area_areas"].ToString() != "")
            {
                whereStr.Append(" and area_areas=''");
            }

            // An area_areas2 value of "0" keeps only rows with an empty list. Any other value
            // keeps rows with an empty list or whose comma-separated list holds that id. Both
            // sides are wrapped in commas, so value 3 becomes ",3,"; it matches "2,3" (",2,3,")
            // but not "13,5" (",13,5,").
            if (whereObj.ContainsKey("area_areas2") && whereObj["area_areas2"].ToString() != "")
            {
                if (whereObj["area_areas2"].ToString() == "0")
                {
                    whereStr.Append(" and area_areas2=''");
                }
                else
                {
                    whereStr.Append(" and (area_areas2='' or charindex(@area_areas2,',' + area_areas2 + ',')>0)");
                    wm.para.Add(DBHelper.CreateParameter("area_areas2", DbType.String, "," + whereObj["area_areas2"].ToString() + ","));
                }

            }
            
            // Keyword handling matches AreaCateWhere, except that area_name is the column that
            // gets a substring match.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && Regex.IsMatch(whereObj["keyfield"].ToString(), "^[A-Za-z_][A-Za-z0-9_]*$"))
            {
                if (whereObj["keyfield"].ToString() == "area_name")
                {
                    whereStr.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    whereStr.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }

            wm.where = whereStr.ToString();

            return wm;
        }

        /// <summary>
        /// 分页方法
        /// </summary>
        public static PageModel AreaPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel pm = new PageModel();
            ReturnModel bm = new ReturnModel();

            // Uses the same optional session check as AreaCatePage; a failed check returns its
            // code and message without querying.
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                bm = BLL.CheckUserAuthorization(sessionid);
                var loginInfo = BLL.loginInfo;
                if (bm.code != 0)
                {
                    pm.code = bm.code;
                    pm.msg = bm.msg;
                    return pm;
                }
            }

            WhereModel wm = AreaWhere(whereObj);

            // Each area row is joined to its store and its category, so store_name and
            // areacate_name come back alongside the area columns.
            string sqlFrom = @"db_area with (nolock) left join db_store with (nolock) on store_id=area_store left join db_areacate with (nolock) on areacate_id=area_cate";
            // area_areastr is computed for each row. STRING_SPLIT breaks area_areas into ids, and
            // the subquery on a second alias of db_area collects their names, ordered by
            // area_order descending and then area_id. FOR XML PATH('') joins the names as ",A,B",
            // and STUFF drops the first character to give "A,B".
            string sqlField = @"area_id,area_company,area_cate,area_iscate,area_name,area_order,area_isok,area_seat,area_seat2,area_type,area_pinyin,area_idapi,area_nameapi,area_zuoshu,area_areas,area_areas2,area_pic,area_zuoave,area_renave,store_name,areacate_name,stuff((select ','+area_name from db_area as db_area2 with (nolock) where db_area2.area_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(db_area.area_areas, ',')) order by area_order desc,area_id for xml path('')),1,1,'') as area_areastr";
            string sqlGroupField = "area_id";
            string sqlPX = "";
            Dictionary<string, string> effectiveFields = new Dictionary<string, string>();

            PageHelp pagehelp = new PageHelp(datas_index);
            pagehelp.PageIndex = page;
            pagehelp.PageSize = limit;
            pagehelp.PageSelectBy(wm.where, sqlFrom, sqlField, orderStr, effectiveFields, sqlGroupField, sqlPX, wm.para.ToArray());

            pm.code = 0;
            pm.msg = "";
            pm.page = pagehelp.PageIndex;
            pm.count = pagehelp.RecordCount;
            pm.list = pagehelp.rows;
            pm.data = pagehelp.SumInfo;

            return pm;
        }

        /// <summary>
        /// select
        /// </summary>
        public static ReturnModel AreaSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel bm = new ReturnModel();

            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                bm = BLL.CheckUserAuthorization(sessionid);
                var loginInfo = BLL.loginInfo;
                if (bm.code != 0)
                {
                    return bm;
                }
            }

            WhereModel wm = AreaWhere(whereObj);
            string sqlFrom = @"db_area with (nolock) left join db_store with (nolock) on store_id=area_store left join db_areacate with (nolock) on areacate_id=area_cate";
            string sqlField = @"area_id,area_company,area_cate,area_iscate,area_name,area_order,area_isok,area_seat,area_seat2,area_type,area_pinyin,area_idapi,area_nameapi,area_zuoshu,area_areas,area_areas2,area_pic,area_zuoave,area_renave,store_name,areacate_name";

            // For type "tongbu" the joins are dropped and every db_area column is returned, so
            // store_name and areacate_name are absent from those rows.
            if (whereObj.ContainsKey("type") && whereObj["type"].ToString() == "tongbu")
            {
                sqlFrom = @"db_area with (nolock)";
                sqlField = @"*";
            }

            bm.list = DALHelp.SelectBy(datas_index, wm.where, sqlFrom, sqlField, orderStr, wm.para.ToArray());
            bm.code = 0;
            bm.msg = "";

            return bm;
        }

        /// <summary>
        /// 单条信息
        /// </summary>
        public static ReturnModel AreaOne(int datas_index, int area_id, string sessionid)
        {
            // As in AreaCateOne, authorization is always checked here. On success the check's
            // ReturnModel carries the row in data.
            BLLBase BLL = new BLLBase(datas_index);
            ReturnModel bm = BLL.CheckUserAuthorization(sessionid);
            var loginInfo = BLL.loginInfo;
            if (bm.code != 0)
            {
                return bm;
            }

            bm.data = BLLHelp.SelectKey(datas_index, "area_id", area_id, "db_area with (nolock)", "*");

            return bm;
        }

        /// <summary>
        /// 添加
        /// </summary>
        public static ReturnModel AreaInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel bm = new ReturnModel();
            Dictionary<string, object> logininfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                bm = BLL.CheckUserAuthorization(sessionid);
                logininfo = BLL.loginInfo;
                if (bm.code != 0)
                {
                    return bm;
                }
            }

            // When the new row has area_iscate 1, only one such row may exist for each area_cate.
            // If one already exists, the insert fails with code -1 before anything is written.
            // area_cate must be present for the lookup.
            if (info.ContainsKey("area_iscate") && Convert.ToInt16(info["area_iscate"]) == 1)
            {
                Dictionary<string, object> tempcate = DALHelp.SelectOne(datas_index, "select area_id from db_area where area_cate=@area_cate and area_iscate=1", DBHelper.CreateParameter("area_cate", DbType.Int32, info["area_cate"]));
                if (tempcate.Count > 0)
                {
                    bm.code = -1;
                    bm.msg = "区域整厅已经存在";
                    return bm;
                }
            }

            // Defaults fill every column the caller left out, changing the caller's dictionary.
            // For example, a row sent with only a name and company gets area_seat 8, area_type 3
            // and area_zuoshu 1.
            if (!info.ContainsKey("area_seat"))
            {
                info["area_seat"] = 8;
            }
            if (!info.ContainsKey("area_seat2"))
            {
                info["area_seat2"] = 8;
            }
            if (!info.ContainsKey("area_statu"))
            {
                info["area_statu"] = 0;
            }
            if (!info.ContainsKey("area_work"))
            {
                info["area_work"] = 0;
            }
            if (!info.ContainsKey("area_waimai"))
            {
                info["area_waimai"] = 0;
            }
            if (!info.ContainsKey("area_type"))
            {
                info["area_type"] = 3;
            }
            if (!info.ContainsKey("area_iscate"))
            {
                info["area_iscate"] = 0;
            }
            if (!info.ContainsKey("area_zuoshu"))
            {
                info["area_zuoshu"] = 1;
            }
            if (!info.ContainsKey("area_areas"))
            {
                info["area_areas"] = "";
            }
            if (!info.ContainsKey("area_areas2"))
            {
                info["area_areas2"] = "";
            }
            if (!info.ContainsKey("area_pic"))
            {
                info["area_pic"] = "";
            }
            if (!info.ContainsKey("area_zuoave"))
            {
                info["area_zuoave"] = 0;
            }
            if (!info.ContainsKey("area_renave"))
            {
                info["area_renave"] = 0;
            }
            if (!info.ContainsKey("area_sheshi"))
            {
                info["area_sheshi"] = 0;
            }
            if (!info.ContainsKey("area_idapi"))
            {
                info["area_idapi"] = "";
            }
            if (!info.ContainsKey("area_api"))
            {
                info["area_api"] = "";
            }
            if (!info.ContainsKey("area_pinyin"))
            {
                info["area_pinyin"] = "";
            }
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // addnumber is the number of identical rows to insert, or 1 when absent. It is
                // removed from info first so it is not written as a column. Convert.ToInt16 throws
                // above 32767, which lands in the catch. A value of 0 or less inserts nothing but
                // still commits and reports success.
                int addnumber = 1;
                if (info.ContainsKey("addnumber"))
                {
                    addnumber = Convert.ToInt16(info["addnumber"]);
                    info.Remove("addnumber");
                }
                
                for(int i = 0; i < addnumber; i++)
                {
                    // Each pass inserts one copy and gets its new id. Every row listed in
                    // area_areas then gets that new id added to its own area_areas2, so
                    // area_areas2 holds the ids of the rows that list it.
                    string IdentityID = ts.Insert(info, "db_area", "area_id");
                    string[] tempArr = info["area_areas"].ToString().Split(',');
                    for (int j = 0; j < tempArr.Length; j++)
                    {
                        // Empty segments are skipped, so an empty area_areas (splitting "" gives
                        // one empty string) or a doubled comma changes nothing.
                        if (tempArr[j].Length == 0)
                        {

                        }
                        else
                        {
                            // The new id is appended only if it is not already in the list. With
                            // new id 12, area 5 holding "3" becomes "3,12", an empty list becomes
                            // "12", and "3,12" is left as it is.
                            string _areaareas = DBHelper.DBNList[datas_index].ExecuteScalar("select area_areas2 from db_area with (nolock) where area_id=@area_id", DBHelper.CreateParameter("area_id", DbType.Int32, tempArr[j]));
                            if (!("," + _areaareas + ",").Contains("," + IdentityID + ","))
                            {
                                if (_areaareas == "")
                                {
                                    _areaareas = IdentityID;
                                }
                                else
                                {
                                    _areaareas = _areaareas + "," + IdentityID;
                                }
                                ts.ExecuteScalar("update db_area set area_areas2=@area_areas2 where area_id=@area_id", DBHelper.CreateParameter("area_id", DbType.Int32, tempArr[j]), DBHelper.CreateParameter("area_areas2", DbType.String, _areaareas));
                            }
                        }
                    }
                }
                

                ts.TSCommit();
                bm.code = 0;
                bm.msg = "操作成功";
                // Logging uses area_company and area_name from info after the commit. It runs once
                // per call, even when addnumber created several rows.
                if (sessionid != "" && logininfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["area_company"].ToString(), logininfo["login_id"].ToString(), "添加桌台 " + info["area_name"].ToString(), "桌台", logininfo["login_store1"].ToString());
                }
                return bm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                bm.code = -1;
                bm.msg = "系统错误";
                return bm;
            }

        }

        /// <summary>
        /// 删除
        /// </summary>
        public static ReturnModel AreaDelete(int datas_index, string area_id, string sessionid)
        {
            ReturnModel bm = new ReturnModel();
            Dictionary<string, object> logininfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase BLL = new BLLBase(datas_index);
                bm = BLL.CheckUserAuthorization(sessionid);
                logininfo = BLL.loginInfo;
                if (bm.code != 0)
                {
                    return bm;
                }
            }

            // area_areas is read before the delete because the row is gone afterwards and its list
            // is needed to update the other rows' area_areas2. If no row matches, oldinfo has no
            // area_areas; the lookup inside the try then throws, which rolls back and returns code
            // -1.
            Dictionary<string, object> oldinfo = DALHelp.SelectKey(datas_index, "area_id", area_id, "db_area with (nolock)", "area_name,area_company,area_areas");

            // An area that any db_yuding row refers to is refused. yuding_areas is a comma list,
            // so both it and the id are wrapped in commas: id 12 matches "5,12" but not "112".
            string sql = "select count(yuding_id) from db_yuding with (nolock) where charindex(@area_id, ','+yuding_areas+',')>0";
            int hasnum = int.Parse(DBHelper.DBNList[datas_index].ExecuteScalar(sql, DBHelper.CreateParameter("@area_id", DbType.String, "," + area_id + ",")));

            if (hasnum > 0)
            {
                bm.code = -1;
                bm.msg = "该桌台已存在订单，无法删除，只能隐藏";
                return bm;
            }

            TSHelper ts = new TSHelper(datas_index);
            try
            {
                ts.Delete("area_id", area_id, "db_area");
                
                string[] tempArr = oldinfo["area_areas"].ToString().Split(',');
                for (int j = 0; j < tempArr.Length; j++)
                {
                    if (tempArr[j].Length == 0)
                    {

                    }
                    else
                    {
                        string _areaareas = DBHelper.DBNList[datas_index].ExecuteScalar("select area_areas2 from db_area with (nolock) where area_id=@area_id", DBHelper.CreateParameter("area_id", DbType.Int32, tempArr[j]));
                        // Removes this id from each linked row's area_areas2 by wrapping the list
                        // in commas and replacing ",id," with ",". For id 12, "3,12,15" becomes
                        // ",3,15,", then "3,15" once the outer commas are trimmed. "12" alone
                        // becomes "," and is stored as an empty string.
                        if (("," + _areaareas + ",").Contains("," + area_id + ","))
                        {
                            _areaareas= ("," + _areaareas + ",").Replace("," + area_id + ",", ",");
                            if(_areaareas == ",")
                            {
                                _areaareas="";
                            }
                            else
                            {
                                _areaareas = _areaareas.Substring(1, _areaareas.Length-2);
                            }
                            ts.ExecuteScalar("update db_area set area_areas2=@area_areas2 where area_id=@area_id", DBHelper.CreateParameter("area_id", DbType.Int32, tempArr[j]), DBHelper.CreateParameter("area_areas2", DbType.String, _areaareas));
                        }
                    }
                }
                // The row delete and all list updates commit together; any exception before this
                // point rolls them all back.
                ts.TSCommit();
                bm.code = 0;
                bm.msg = "操作成功";
                if (sessionid != "" && logininfo.Count > 0 && oldinfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, oldinfo["area_company"].ToString(), logininfo["login_id"].ToString(), "删除桌台 " + oldinfo["area_name"].ToString(), "桌台", logininfo["login_store1"].ToString());
                }
                return bm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                bm.code = -1;
                bm.msg = "系统错误";
                return bm;
            }

        }
    }
}
