using CyriFen;
using System;
using System.Collections.Generic;
using System.Data;
using System.Web;

namespace BLL
{
    /// <summary>
    /// 预定信息表
    /// </summary>
    public partial class YudingBLL
    {
        public static ReturnModel YudingOne(int datas_index, int yuding_id,string sessionid)
        {
            ReturnModel result = new ReturnModel();
            // An empty sessionid skips the authorization check entirely.
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                result = bLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bLLBase.loginInfo;
                if (result.code != 0)
                {
                    return result;
                }
            }

            // All joins are left joins, so the booking is returned even when the linked store,
            // staff, pay type, area, person or type rows are absent. Their aliased columns then
            // come back null.
            result.data = BLLHelp.SelectKey(datas_index, "yuding_id", yuding_id, "db_yuding with (nolock) "
                + "left join db_store with (nolock) on store_id=yuding_store "
                + "left join db_login as db_login1 with (nolock) on db_login1.login_id=yuding_login1 "
                + "left join db_login as db_loginmoneyd with (nolock) on db_loginmoneyd.login_id=yuding_moneydlogin "
                + "left join db_paytype as db_paytype1 with (nolock) on db_paytype1.paytype_id=yuding_moneydtype "
                + "left join db_area with (nolock) on area_id=yuding_area "
                + "left join db_login as db_login2 with (nolock) on db_login2.login_id=yuding_login2 "
                + "left join db_login as db_login3 with (nolock) on db_login3.login_id=yuding_login3 "
                + "left join db_login as db_logindb with (nolock) on db_logindb.login_id=yuding_logindb "
                + "left join db_person as db_personw with (nolock) on db_personw.person_id=yuding_personw "
                + "left join db_leixin with (nolock) on leixin_id=yuding_leixin"
                , "db_yuding.*,db_login1.login_name as login_name1,db_login1.login_code as login_code1,"
                + "db_login1.login_face as login_face1,db_login1.login_pic as login_pic1,"
                + "db_login1.login_company as login_company1,db_login1.login_zhiwei as login_zhiwei1,"
                + "db_paytype1.paytype_name as paytype_name1,store_name,area_pic,"
                + "db_login2.login_name as login_name2,db_login3.login_name as login_name3,"
                + "db_loginmoneyd.login_name as login_named,db_logindb.login_name as login_namedb,"
                + "db_personw.person_name as person_namew,leixin_name");
            Dictionary<string, object> data = (Dictionary<string, object>)result.data;
            // The Count test short-circuits, so yuding_yqhmb is read only when a booking row came
            // back. The template row is fetched only when its value is not "0".
            if (data.Count > 0&& data["yuding_yqhmb"].ToString()!="0")
            {
                result.data2 = DALHelp.SelectKey(datas_index, "yqhmb_id", data["yuding_yqhmb"].ToString(),"db_yqhmb", "*");
            }

            result.code = 0;
            result.msg = "";
            return result;
        }

        /// <summary>
        /// 预定日志查询条件
        /// </summary>
        public static WhereModel YdriziWhere(Dictionary<string, object> whereObj)
        {
            WhereModel result = new WhereModel();
            System.Text.StringBuilder whereStr = new System.Text.StringBuilder();
            //时间范围
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                whereStr.Append(" and ydrizi_adddate>=@startdate");
                // Both ends of the date range are inclusive.
                result.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                whereStr.Append(" and ydrizi_adddate<=@enddate");
                result.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            //商户
            if (whereObj.ContainsKey("ydrizi_company") && whereObj["ydrizi_company"].ToString() != "")
            {
                whereStr.Append(" and ydrizi_company=@ydrizi_company");
                result.para.Add(DBHelper.CreateParameter("ydrizi_company", DbType.Int32, whereObj["ydrizi_company"]));
            }
            //店铺
            if (whereObj.ContainsKey("ydrizi_store") && whereObj["ydrizi_store"].ToString() != "")
            {
                whereStr.Append(" and ydrizi_store=@ydrizi_store");
                result.para.Add(DBHelper.CreateParameter("ydrizi_store", DbType.Int32, whereObj["ydrizi_store"]));
            }
            //预定id
            if (whereObj.ContainsKey("ydrizi_yuding") && whereObj["ydrizi_yuding"].ToString() != "")
            {
                whereStr.Append(" and ydrizi_yuding=@ydrizi_yuding");
                result.para.Add(DBHelper.CreateParameter("ydrizi_yuding", DbType.Int32, whereObj["ydrizi_yuding"]));
            }
            //区域
            if (whereObj.ContainsKey("area_id") && whereObj["area_id"].ToString() != "")
            {
                // Both sides are wrapped in commas so ids match whole list items only, e.g. area 3
                // matches ",3,12," but not ",13,".
                whereStr.Append(" and charindex(@area_id, ','+yuding_areas+',')>0");
                // The parameter value is wrapped in commas here to match the wrapped column.
                result.para.Add(DBHelper.CreateParameter("area_id", DbType.String, "," + whereObj["area_id"].ToString() + ","));
            }
            //职员
            if (whereObj.ContainsKey("ydrizi_login") && whereObj["ydrizi_login"].ToString() != "")
            {
                whereStr.Append(" and ydrizi_login=@ydrizi_login");
                result.para.Add(DBHelper.CreateParameter("ydrizi_login", DbType.Int32, whereObj["ydrizi_login"]));
            }
            //是否已读
            if (whereObj.ContainsKey("ydrizi_islook") && whereObj["ydrizi_islook"].ToString() != "")
            {
                whereStr.Append(" and ydrizi_islook=@ydrizi_islook");
                // Read flag is sent as a 16-bit integer.
                result.para.Add(DBHelper.CreateParameter("ydrizi_islook", DbType.Int16, whereObj["ydrizi_islook"]));
            }
            //日志类型
            if (whereObj.ContainsKey("ydrizi_type") && whereObj["ydrizi_type"].ToString() != "")
            {
                //99以下
                if (whereObj["ydrizi_type"].ToString() == "no99")
                {
                    whereStr.Append(" and ydrizi_type<99");
                }
            }
            //关键字
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != ""
                && System.Text.RegularExpressions.Regex.IsMatch(whereObj["keyfield"].ToString(), @"^[A-Za-z0-9_\.]+$"))
            {
                // These fields match the keyword exactly. Any other field matches when it contains
                // the keyword as a substring.
                if (whereObj["keyfield"].ToString() == "yuding_bianhao"
                    || whereObj["keyfield"].ToString() == "yuding_usertel"
                    || whereObj["keyfield"].ToString() == "yuding_id"
                    || whereObj["keyfield"].ToString() == "ydrizi_type")
                {
                    whereStr.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                else
                {
                    whereStr.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                result.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }

            // Turns the leading " and" into "where", e.g. " and ydrizi_store=@ydrizi_store"
            // becomes "where ydrizi_store=@ydrizi_store". With no conditions the string stays
            // empty and no where clause is produced.
            if (whereStr.Length > 5)
            {
                whereStr.Remove(0, 4);
                whereStr.Insert(0, "where");
            }

            result.where = whereStr.ToString();

            return result;
        }

        /// <summary>
        /// 预定日志日志分页查询
        /// </summary>
        public static PageModel YdriziPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel result = new PageModel();
            ReturnModel rmodel = new ReturnModel();
            // An empty sessionid skips the authorization check. A failed check copies only code
            // and msg into the page result.
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                rmodel = bLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bLLBase.loginInfo;
                if (rmodel.code != 0)
                {
                    result.code = rmodel.code;
                    result.msg = rmodel.msg;
                    return result;
                }
            }

            WhereModel whereM = YdriziWhere(whereObj);

            //查询条件
            string selectStr = "db_ydrizi with (nolock) "
                + "left join db_login with (nolock) on login_id=ydrizi_login "
                + "left join db_store with (nolock) on store_id=ydrizi_store "
                + "left join db_yuding with (nolock) on yuding_id=ydrizi_yuding";
            string fieldStr = "ydrizi_id,ydrizi_company,ydrizi_store,ydrizi_islook,ydrizi_login,"
                + "ydrizi_adddate,ydrizi_memo,ydrizi_yuding,ydrizi_type,ydrizi_duixian,"
                + "login_name,store_name,yuding_id,yuding_member,yuding_date,yuding_shiduan,yuding_duixian,"
                + "yuding_username,yuding_sex,yuding_usertel,yuding_login1,yuding_zuoshu,yuding_renshu,yuding_statu"
                + ",yuding_areastr";
            // ydrizi_id is passed as the helper's ordering key, with byType left empty.
            string byStr = "ydrizi_id";
            string byType = "";
            // Empty, so no sum columns are requested, and SumInfo is returned as it comes from the
            // helper.
            Dictionary<string, string> sumFields = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(whereM.where, selectStr, fieldStr, orderStr, sumFields, byStr, byType, whereM.para.ToArray());

            result.code = 0;
            result.msg = "";
            result.page = ph.PageIndex;
            result.count = ph.RecordCount;
            result.list = ph.rows;
            result.data = ph.SumInfo;
            return result;
        }

        /// <summary>
        /// 预定日志查询结果
        /// </summary>
        public static ReturnModel YdriziSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Unlike the page query, this always checks the session, so an empty sessionid is
            // passed to the check.
            ReturnModel result = new ReturnModel();
            BLLBase bLLBase = new BLLBase(datas_index);
            result = bLLBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bLLBase.loginInfo;
            if (result.code != 0)
            {
                return result;
            }

            WhereModel whereM = YdriziWhere(whereObj);

            //查询条件
            string selectStr = "db_ydrizi with (nolock) "
                + "left join db_login with (nolock) on login_id=ydrizi_login "
                + "left join db_store with (nolock) on store_id=ydrizi_store "
                + "left join db_yuding with (nolock) on yuding_id=ydrizi_yuding";
            string fieldStr = "ydrizi_id,ydrizi_company,ydrizi_store,ydrizi_islook,ydrizi_login,"
                + "ydrizi_adddate,ydrizi_memo,ydrizi_yuding,ydrizi_type,ydrizi_duixian,"
                + "login_name,store_name,yuding_id,yuding_member,yuding_date,yuding_shiduan,yuding_duixian,"
                + "yuding_username,yuding_sex,yuding_usertel,yuding_login1,yuding_zuoshu,yuding_renshu,yuding_statu"
                + ",yuding_areastr";
            // The same "no99" filter also caps the result at 50 rows. This works because fieldStr
            // is placed directly after select.
            if (whereObj.ContainsKey("ydrizi_type") && whereObj["ydrizi_type"].ToString() == "no99")
            {
                fieldStr = "top 50 " + fieldStr;
            }

            result.list=DALHelp.SelectBy(datas_index, whereM.where, selectStr, fieldStr, orderStr, whereM.para.ToArray());

            result.code = 0;
            result.msg = "";

            return result;
        }

        public static ReturnModel YdriziOne(int datas_index, int ydrizi_id)
        {
            ReturnModel result = new ReturnModel();
            result.code = 0;
            result.msg = "";
            result.data = BLLHelp.SelectKey(datas_index, "ydrizi_id", ydrizi_id, "db_ydrizi with (nolock)", "*");
            return result;
        }

        /// <summary>
        /// 预定日志新增
        /// </summary>
        public static ReturnModel YdriziInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel result = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                result = bLLBase.CheckUserAuthorization(sessionid);
                loginInfo = bLLBase.loginInfo;
                if (result.code != 0)
                {
                    return result;
                }
            }

            // Always overwritten with the server time, so a caller-supplied add date is ignored.
            info["ydrizi_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            // Defaults the log type to 0 when the caller leaves it out. Such rows fall inside the
            // "no99" filter.
            if(!info.ContainsKey("ydrizi_type"))
            {
                info["ydrizi_type"] = 0;
            }
            // Failures are written to the system log and reported as code -1 with a generic
            // message.
            try
            {
                DALHelp.Insert(datas_index, info, "db_ydrizi");
                result.code = 0;
                result.msg = "操作成功";
                return result;
            }
            catch (Exception ex)
            {
                CyriFen.Log.WriteSysLog(ex.ToString());

                result.code = -1;
                result.msg = "系统错误";
                return result;
            }
        }

        /// <summary>
        /// 删除预定日志
        /// </summary>
        public static ReturnModel YdriziDelete(int datas_index, int ydrizi_id, string sessionid)
        {
            //验证权限
            BLLBase bLLBase = new BLLBase(datas_index);
            ReturnModel rmodel = bLLBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bLLBase.loginInfo;
            if (rmodel.code != 0)
            {
                return rmodel;
            }

            // Reads the row before deletion. The value is not used afterwards.
            Dictionary<string, object> oldinfo = DALHelp.SelectKey(datas_index, "ydrizi_id", ydrizi_id, "db_ydrizi with (nolock)", "ydrizi_company,ydrizi_member,ydrizi_yuding");

            try
            {
                DALHelp.Delete(datas_index, "ydrizi_id", ydrizi_id, "db_ydrizi");

                rmodel.code = 0;
                rmodel.msg = "操作成功";
                return rmodel;
            }
            catch (Exception ex)
            {
                CyriFen.Log.WriteSysLog(ex.ToString());

                rmodel.code = -1;
                rmodel.msg = "系统错误";
                return rmodel;
            }
        }

        public static ReturnModel YdriziUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            //验证权限
            BLLBase bLLBase = new BLLBase(datas_index);
            ReturnModel rmodel = bLLBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bLLBase.loginInfo;
            if (rmodel.code != 0)
            {
                return rmodel;
            }

            // The row is identified by the ydrizi_id column. A false result from the update is
            // reported as code -1.
            if (DALHelp.Update(datas_index, info, "db_ydrizi", "ydrizi_id"))
            {
                rmodel.code = 0;
                rmodel.msg = "操作成功";
            }
            else
            {
                rmodel.code = -1;
                rmodel.msg = "操作失败";
            }

            return rmodel;
        }

        /// <summary>
        /// 更新预定日志设为已读
        /// </summary>
        public static ReturnModel YdriziLook(int datas_index, string ydrizi_store, string ydrizi_yuding, string sessionid)
        {
            //验证权限
            BLLBase bLLBase = new BLLBase(datas_index);
            ReturnModel rmodel = bLLBase.CheckUserAuthorization(sessionid);
            if (rmodel.code != 0)
            {
                return rmodel;
            }

            // ydrizi_yuding takes precedence over ydrizi_store. By booking, every log row of that
            // booking is marked read. By store, only rows still unread are touched.
            if (ydrizi_yuding != "")
            {
                // When no row changes, or both ids are empty, the result of the authorization
                // check is returned as it is.
                if (DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_ydrizi set ydrizi_islook=1 where ydrizi_yuding=@ydrizi_yuding"
                    , DBHelper.CreateParameter("ydrizi_yuding", DbType.Int32, ydrizi_yuding)) > 0)
                {
                    rmodel.code = 0;
                    rmodel.msg = "操作成功";
                }
            }
            else if (ydrizi_store != "")
            {
                if (DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_ydrizi set ydrizi_islook=1 where ydrizi_store=@ydrizi_store and ydrizi_islook=0"
                    , DBHelper.CreateParameter("ydrizi_store", DbType.Int32, ydrizi_store)) > 0)
                {
                    rmodel.code = 0;
                    rmodel.msg = "操作成功";
                }
            }
            return rmodel;
        }

        /// <summary>
        /// 台位锁定新增
        /// </summary>
        public static ReturnModel AreaLockInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel result = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                result = bLLBase.CheckUserAuthorization(sessionid);
                loginInfo = bLLBase.loginInfo;
                if (result.code != 0)
                {
                    return result;
                }
            }

            #region 生成数据集

            // Computed once so every row inserted by this call carries the same add time, down to
            // the millisecond.
            string dtstr = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            List<Dictionary<string, object>> dictionaries = new List<Dictionary<string, object>>();
            //把以,分割的台位字符串改成数组
            string[] areas = info["arealock_areas"].ToString().Split(',');
            // arealock_date and arealock_date2 must both convert with Convert.ToDateTime. The raw
            // values are also echoed into the log text.
            DateTime date = Convert.ToDateTime(info["arealock_date"]);
            // Defaults arealock_login1 to 0 so every generated row has the key.
            if (!info.ContainsKey("arealock_login1"))
            {
                info["arealock_login1"] = 0;
            }
            int six = 0;
            // Locks each day from arealock_date through arealock_date2 inclusive. With the 1st to
            // the 3rd, three days are processed and the loop stops once date reaches the 4th. The
            // first day is always processed, even when arealock_date2 is earlier. The day counter
            // caps a single call at 31 days.
            while (true)
            {
                for (int i = 0; i < areas.Length; i++)
                {
                    // Slots are visited in the order 1, 2, 4, 3, 5. The log text below uses the
                    // same order. Every arealock_shiduan1 to 5 key must be present, even when
                    // empty, or the indexer throws.
                    if (info["arealock_shiduan1"].ToString() != "")//午市
                    {
                        // Skips an area and slot already locked for this date and company, so
                        // repeating a call does not add duplicate rows.
                        int cnum = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(arealock_id) from db_arealock where arealock_date=@arealock_date and arealock_company=@arealock_company and arealock_shiduan=@arealock_shiduan and arealock_area=@arealock_area", DBHelper.CreateParameter("arealock_date", DbType.DateTime, date), DBHelper.CreateParameter("arealock_company", DbType.Int32, info["arealock_company"]), DBHelper.CreateParameter("arealock_shiduan", DbType.String, info["arealock_shiduan1"]), DBHelper.CreateParameter("arealock_area", DbType.Int32, areas[i])));
                        if (cnum == 0)
                        {
                            Dictionary<string, object> instdic = new Dictionary<string, object>();
                            instdic["arealock_company"] = info["arealock_company"];
                            instdic["arealock_store"] = info["arealock_store"];
                            instdic["arealock_adddate"] = dtstr;
                            instdic["arealock_date"] = date;
                            instdic["arealock_shiduan"] = info["arealock_shiduan1"];
                            instdic["arealock_area"] = areas[i];
                            instdic["arealock_memo"] = info["arealock_memo"];
                            instdic["arealock_login"] = info["arealock_login"];
                            instdic["arealock_duixian1"] = info["arealock_duixian1"];
                            instdic["arealock_duixian2"] = info["arealock_duixian2"];
                            instdic["arealock_login1"] = info["arealock_login1"];
                            dictionaries.Add(instdic);
                        }
                    }
                    if (info["arealock_shiduan2"].ToString() != "")//中市
                    {
                        int cnum = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(arealock_id) from db_arealock where arealock_date=@arealock_date and arealock_company=@arealock_company and arealock_shiduan=@arealock_shiduan and arealock_area=@arealock_area", DBHelper.CreateParameter("arealock_date", DbType.DateTime, date), DBHelper.CreateParameter("arealock_company", DbType.Int32, info["arealock_company"]), DBHelper.CreateParameter("arealock_shiduan", DbType.String, info["arealock_shiduan2"]), DBHelper.CreateParameter("arealock_area", DbType.Int32, areas[i])));
                        if (cnum == 0)
                        {
                            Dictionary<string, object> instdic = new Dictionary<string, object>();
                            instdic["arealock_company"] = info["arealock_company"];
                            instdic["arealock_store"] = info["arealock_store"];
                            instdic["arealock_adddate"] = dtstr;
                            instdic["arealock_date"] = date;
                            instdic["arealock_shiduan"] = info["arealock_shiduan2"];
                            instdic["arealock_area"] = areas[i];
                            instdic["arealock_memo"] = info["arealock_memo"];
                            instdic["arealock_login"] = info["arealock_login"];
                            instdic["arealock_duixian1"] = info["arealock_duixian1"];
                            instdic["arealock_duixian2"] = info["arealock_duixian2"];
                            instdic["arealock_login1"] = info["arealock_login1"];
                            dictionaries.Add(instdic);
                        }
                    }
                    if (info["arealock_shiduan4"].ToString() != "")//晚市
                    {
                        int cnum = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(arealock_id) from db_arealock where arealock_date=@arealock_date and arealock_company=@arealock_company and arealock_shiduan=@arealock_shiduan and arealock_area=@arealock_area", DBHelper.CreateParameter("arealock_date", DbType.DateTime, date), DBHelper.CreateParameter("arealock_company", DbType.Int32, info["arealock_company"]), DBHelper.CreateParameter("arealock_shiduan", DbType.String, info["arealock_shiduan4"]), DBHelper.CreateParameter("arealock_area", DbType.Int32, areas[i])));
                        if (cnum == 0)
                        {
                            Dictionary<string, object> instdic = new Dictionary<string, object>();
                            instdic["arealock_company"] = info["arealock_company"];
                            instdic["arealock_store"] = info["arealock_store"];
                            instdic["arealock_adddate"] = dtstr;
                            instdic["arealock_date"] = date;
                            instdic["arealock_shiduan"] = info["arealock_shiduan4"];
                            instdic["arealock_area"] = areas[i];
                            instdic["arealock_memo"] = info["arealock_memo"];
                            instdic["arealock_login"] = info["arealock_login"];
                            instdic["arealock_duixian1"] = info["arealock_duixian1"];
                            instdic["arealock_duixian2"] = info["arealock_duixian2"];
                            instdic["arealock_login1"] = info["arealock_login1"];
                            dictionaries.Add(instdic);
                        }
                    }
                    if (info["arealock_shiduan3"].ToString() != "")//夜市
                    {
                        int cnum = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(arealock_id) from db_arealock where arealock_date=@arealock_date and arealock_company=@arealock_company and arealock_shiduan=@arealock_shiduan and arealock_area=@arealock_area", DBHelper.CreateParameter("arealock_date", DbType.DateTime, date), DBHelper.CreateParameter("arealock_company", DbType.Int32, info["arealock_company"]), DBHelper.CreateParameter("arealock_shiduan", DbType.String, info["arealock_shiduan3"]), DBHelper.CreateParameter("arealock_area", DbType.Int32, areas[i])));
                        if (cnum == 0)
                        {
                            Dictionary<string, object> instdic = new Dictionary<string, object>();
                            instdic["arealock_company"] = info["arealock_company"];
                            instdic["arealock_store"] = info["arealock_store"];
                            instdic["arealock_adddate"] = dtstr;
                            instdic["arealock_date"] = date;
                            instdic["arealock_shiduan"] = info["arealock_shiduan3"];
                            instdic["arealock_area"] = areas[i];
                            instdic["arealock_memo"] = info["arealock_memo"];
                            instdic["arealock_login"] = info["arealock_login"];
                            instdic["arealock_duixian1"] = info["arealock_duixian1"];
                            instdic["arealock_duixian2"] = info["arealock_duixian2"];
                            instdic["arealock_login1"] = info["arealock_login1"];
                            dictionaries.Add(instdic);
                        }
                    }
                    if (info["arealock_shiduan5"].ToString() != "")//宵夜
                    {
                        int cnum = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(arealock_id) from db_arealock where arealock_date=@arealock_date and arealock_company=@arealock_company and arealock_shiduan=@arealock_shiduan and arealock_area=@arealock_area", DBHelper.CreateParameter("arealock_date", DbType.DateTime, date), DBHelper.CreateParameter("arealock_company", DbType.Int32, info["arealock_company"]), DBHelper.CreateParameter("arealock_shiduan", DbType.String, info["arealock_shiduan5"]), DBHelper.CreateParameter("arealock_area", DbType.Int32, areas[i])));
                        if (cnum == 0)
                        {
                            Dictionary<string, object> instdic = new Dictionary<string, object>();
                            instdic["arealock_company"] = info["arealock_company"];
                            instdic["arealock_store"] = info["arealock_store"];
                            instdic["arealock_adddate"] = dtstr;
                            instdic["arealock_date"] = date;
                            instdic["arealock_shiduan"] = info["arealock_shiduan5"];
                            instdic["arealock_area"] = areas[i];
                            instdic["arealock_memo"] = info["arealock_memo"];
                            instdic["arealock_login"] = info["arealock_login"];
                            instdic["arealock_duixian1"] = info["arealock_duixian1"];
                            instdic["arealock_duixian2"] = info["arealock_duixian2"];
                            instdic["arealock_login1"] = info["arealock_login1"];
                            dictionaries.Add(instdic);
                        }
                    }
                }
                date = date.AddDays(1);
                if (Convert.ToDateTime(info["arealock_date2"])<date)
                {
                    break;
                }
                six = six + 1;
                // six equals the number of days already processed here, so the loop leaves after
                // 31 days, e.g. start date through start + 30.
                if (six > 30)
                {
                    break;
                }
            }
            #endregion

            try
            {
                // Inserts nothing when every requested lock already existed, and still reports
                // success.
                if (dictionaries.Count>0)
                {
                    DALHelp.Inserts(datas_index, dictionaries, "db_arealock");
                }
                result.code = 0;
                result.msg = "操作成功";

                //记录日志
                if (sessionid!="" && loginInfo.Count>0)
                {
                    // Builds a comma-joined list of area names ordered by area_order descending.
                    // stuff drops the leading comma that for xml path leaves. The ids are wrapped
                    // in commas to match whole items, as in the query filter.
                    string areastr = DBHelper.DBNList[datas_index].ExecuteScalar("select stuff((select ','+area_name from db_area with (nolock) "
                    + "where charindex(','+cast(area_id as varchar)+',',@arealock_areas)>0 "
                    + "order by area_order desc,area_id for xml path('')),1,1,'') as arealock_areastr"
                    , DBHelper.CreateParameter("arealock_areas", DbType.String, "," + info["arealock_areas"]?.ToString() + ","));
                    string paristr = "";
                    if (info["arealock_shiduan1"].ToString() != "")
                    {
                        paristr = paristr + "," + info["arealock_shiduan1"].ToString();
                    }
                    if (info["arealock_shiduan2"].ToString() != "")
                    {
                        paristr = paristr + "," + info["arealock_shiduan2"].ToString();
                    }
                    if (info["arealock_shiduan4"].ToString() != "")
                    {
                        paristr = paristr + "," + info["arealock_shiduan4"].ToString();
                    }
                    if (info["arealock_shiduan3"].ToString() != "")
                    {
                        paristr = paristr + "," + info["arealock_shiduan3"].ToString();
                    }
                    if (info["arealock_shiduan5"].ToString() != "")
                    {
                        paristr = paristr + "," + info["arealock_shiduan5"].ToString();
                    }
                    // Drops the leading comma, e.g. ",午,晚" becomes "午,晚".
                    if (paristr.Length>0)
                    {
                        paristr = paristr.Substring(1, paristr.Length - 1);
                    }
                    string duixian = "";
                    // Only the value "1" counts as enabled for each channel flag.
                    if (info["arealock_duixian1"].ToString()=="1")
                    {
                        duixian = ",APP端";
                    }
                    if (info["arealock_duixian2"].ToString() == "1")
                    {
                        duixian = duixian + ",电脑端";
                    }
                    if (duixian.Length > 0)
                    {
                        duixian = duixian.Substring(1, duixian.Length - 1);
                    }
                    string rizistr = "锁台 " + areastr + " " + info["arealock_date"].ToString() + "到" + info["arealock_date2"].ToString()
                        + " " + paristr + " " + duixian;
                    // Truncates the log text to its first 200 characters.
                    if (rizistr.Length>200)
                    {
                        rizistr = rizistr.Substring(0,200);
                    }
                    // Needs login_id and login_store1 in loginInfo. Because this runs inside the
                    // try, an exception here reports -1 even though the locks were already
                    // inserted.
                    LoginBLL.RiziInsert(datas_index, 1, info["arealock_company"].ToString(), loginInfo["login_id"].ToString(), rizistr, "锁台", loginInfo["login_store1"].ToString());
                }

                return result;
            }
            catch (Exception ex)
            {
                CyriFen.Log.WriteSysLog(ex.ToString());

                result.code = -1;
                result.msg = "系统错误";
                return result;
            }
        }

    }
}
