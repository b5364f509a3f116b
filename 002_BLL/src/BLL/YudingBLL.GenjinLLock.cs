/*
 * Queries and maintains follow-up records (db_genjin), per-area lock records (db_llock) and
 * db_hyddes records. Read methods run the session check through BLLBase.CheckUserAuthorization,
 * build a parameterised where clause with GenjinWhere, LLockWhere or HyddesWhere, and query
 * through PageHelp for paged results or DALHelp for plain lists. Write methods put every change
 * into one TSHelper transaction: the main row first, then dependent db_yuding counters or db_msg
 * flags, then TSCommit. Operation logs go through LoginBLL.RiziInsert after the commit. Exceptions
 * are written with Log.WriteSysLog, the transaction is rolled back and code -1 with "系统错误" is
 * returned.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using CyriFen;

namespace BLL
{
    public partial class YudingBLL
    {

        /// <summary>
        /// 跟进列表
        /// </summary>
        /// <param name="datas_index">库</param>
        /// <param name="page">页码</param>
        /// <param name="limit">数据量</param>
        /// <param name="whereObj">条件</param>
        /// <param name="orderStr">排序</param>
        /// <param name="sessionid">会话ID</param>
        /// <returns></returns>
        public static PageModel GenjinPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Paged result object; on an authorization failure only its code and msg are filled,
            // copied from the ReturnModel of the check.
            PageModel rm = new PageModel();

            #region 登录状态检测
            ReturnModel reader = new ReturnModel();
            // An empty session id skips the login check completely; any other value must pass
            // CheckUserAuthorization, and a non-zero code ends the call early.
            if (sessionid != "")
            {//后台

                BLLBase bll = new BLLBase(datas_index);
                reader = bll.CheckUserAuthorization(sessionid);
                var login = bll.loginInfo;

                if (reader.code != 0)
                {
                    rm.code = reader.code;
                    rm.msg = reader.msg;
                    return rm;
                }
            }
            #endregion

            // GenjinWhere turns whereObj into where text plus the matching parameter list; both
            // are passed on together so the placeholders line up with the parameters.
            WhereModel whereModel = GenjinWhere(whereObj);


            // Left joins keep every follow-up row even when the linked message, member, login or
            // store is missing; those columns then come back null. The member is reached through
            // the message (msg_member), not through genjin_member.
            string tname = "db_genjin with (nolock) left join db_msg with (nolock) on msg_id=genjin_msg left join db_member with (nolock) on member_id=msg_member left join db_login with (nolock) on login_id=genjin_login left join db_store with (nolock) on store_id=genjin_store";
            // Same column list as in GenjinSelect; the paged and unpaged follow-up queries return
            // the same shape.
            string field = "genjin_id,genjin_company,genjin_store,genjin_login,genjin_adddate,genjin_yuding,genjin_msg,genjin_memo,genjin_member,genjin_pic1,genjin_pic2,genjin_pic3,member_name,member_code,member_sex,login_name,store_name,msg_content,msg_type,msg_type2,msg_adddate";
            // genjin_id is passed to PageHelp as the key column. The empty sortType and empty
            // dicfield are handed over unchanged with orderStr.
            string key = "genjin_id";
            string sortType = "";
            Dictionary<string, string> dicfield = new Dictionary<string, string> { };

            // PageIndex and PageSize must be set before PageSelectBy runs, since the paging query
            // reads them.
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;

            ph.PageSelectBy(whereModel.where, tname, field, orderStr, dicfield, key, sortType, whereModel.para.ToArray());

            rm.code = 0;
            rm.msg = "";
            // Page number and total count are read back from PageHelp after the query, not taken
            // from the request arguments.
            rm.page = ph.PageIndex;
            rm.count = ph.RecordCount;
            rm.list = ph.rows;
            // SumInfo from PageHelp is returned in data beside the row list.
            rm.data = ph.SumInfo;

            return rm;
        }

        /// <summary>
        /// 跟进查询
        /// </summary>
        /// <param name="datas_index">库</param>
        /// <param name="whereObj">条件</param>
        /// <param name="orderStr">排序</param>
        /// <param name="sessionid">会话ID</param>
        /// <returns></returns>
        public static ReturnModel GenjinSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();

            // BLLBase is created even when no session is given; it is used only for the
            // authorization check.
            BLLBase bll = new BLLBase(datas_index);
            #region 登录状态检测
            if (sessionid != "")
            {//后台
                // rm is replaced by the authorization result; when that succeeds, code and msg are
                // reset below and the list is attached to the same object.
                rm = bll.CheckUserAuthorization(sessionid);
                var login = bll.loginInfo;

                if (rm.code != 0)
                {
                    return rm;
                }
            }
            #endregion


            WhereModel whereModel = GenjinWhere(whereObj);


            string tname = "db_genjin with (nolock) left join db_msg with (nolock) on msg_id=genjin_msg left join db_member with (nolock) on member_id=msg_member left join db_login with (nolock) on login_id=genjin_login left join db_store with (nolock) on store_id=genjin_store";
            string field = "genjin_id,genjin_company,genjin_store,genjin_login,genjin_adddate,genjin_yuding,genjin_msg,genjin_memo,genjin_member,genjin_pic1,genjin_pic2,genjin_pic3,member_name,member_code,member_sex,login_name,store_name,msg_content,msg_type,msg_type2,msg_adddate";

            // Returns every matching row with no paging, ordered by orderStr.
            rm.list = DALHelp.SelectBy(datas_index, whereModel.where, tname, field, orderStr, whereModel.para.ToArray());

            rm.code = 0;
            rm.msg = "";

            return rm;
        }

        /// <summary>
        /// 跟进查询一条
        /// </summary>
        /// <param name="datas_index">库</param>
        /// <param name="genjin_id">记录ID</param>
        /// <returns></returns>
        public static ReturnModel GenjinOne(int datas_index, int genjin_id)
        {
            ReturnModel rm = new ReturnModel();
            rm.code = 0;
            rm.msg = "";
            // Runs no session check and reads all columns of the single row whose genjin_id
            // matches; data holds whatever SelectKey returns for that key.
            rm.data = BLLHelp.SelectKey(datas_index, "genjin_id", genjin_id, "db_genjin with (nolock)", "*");
            return rm;
        }

        /// <summary>
        /// 跟进添加
        /// </summary>
        /// <param name="datas_index">库</param>
        /// <param name="info">值</param>
        /// <param name="sessionid">会话ID</param>
        /// <returns></returns>
        public static ReturnModel GenjinInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rm = new ReturnModel();

            //记录日志员工
            Dictionary<string, object> login = new Dictionary<string, object> { };

            #region 登录状态检测

            // Without a session id, login stays an empty dictionary, so the log step after the
            // commit is skipped.
            if (sessionid != "")
            {//后台

                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                login = bll.loginInfo;

                if (rm.code != 0)
                {
                    return rm;
                }
            }
            #endregion


            // storeinfo stays empty unless info names a genjin_store; an empty dictionary makes
            // the picture rule below be skipped.
            Dictionary<string, object> storeinfo = new Dictionary<string, object> { };
            if (info.ContainsKey("genjin_store"))
            {
                storeinfo = SqlDao.StoreDao.StoreByID(datas_index, info["genjin_store"].ToString(), true);
            }

            ///字段过滤	

            info["genjin_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");

            // Missing optional fields get defaults (0 for ids, "" for pictures). The later lookups
            // info["genjin_yuding"], info["genjin_pic1"] and info["genjin_msg"] rely on these keys
            // being present.
            if (!info.ContainsKey("genjin_yuding"))
            {
                info["genjin_yuding"] = 0;
            }
            if (!info.ContainsKey("genjin_pic1"))
            {
                info["genjin_pic1"] = "";
            }
            if (!info.ContainsKey("genjin_pic2"))
            {
                info["genjin_pic2"] = "";
            }
            if (!info.ContainsKey("genjin_pic3"))
            {
                info["genjin_pic3"] = "";
            }
            if (!info.ContainsKey("genjin_msg"))
            {
                info["genjin_msg"] = 0;
            }


            //设置司龄是否收藏，司龄是否进框
            int set_islock = -1;
            // set_islock records the outcome for the linked message: -1 means no message
            // (genjin_msg is 0) or its msg_canlook is not 0; 1 means the message will be updated;
            // 0 means the store requires a picture and genjin_pic1 is empty.
            if (info["genjin_msg"].ToString() != "0")
            {
                // Only msg_canlook is read; a value of 0 is what triggers the update of the
                // message below.
                Dictionary<string, object> msgInfo = DALHelp.SelectKey(datas_index, "msg_id", info["genjin_msg"].ToString(), "db_msg with (nolock)", "msg_canlook");
                if (Convert.ToInt16(msgInfo["msg_canlook"]) == 0)
                {
                    set_islock = 1;

                    if (storeinfo.Count > 0)
                    {
                        // Bit 0x10 of store_setting switches on the picture requirement. Example:
                        // store_setting 0x13 gives 0x13 & 0x10 = 0x10, so an empty genjin_pic1
                        // sets set_islock to 0; store_setting 0x03 gives 0, so set_islock stays 1.
                        if ((Convert.ToInt64(storeinfo["store_setting"]) & 0x10) == 0x10)
                        {//开启跟进必须上传图片
                            if (info["genjin_pic1"].ToString() == "")
                            {
                                set_islock = 0;
                            }
                        }
                    }
                }
            }


            // Every ts call below shares one transaction until TSCommit or TSRollback, so the new
            // row, the counter and the message flags are saved or dropped together.
            TSHelper ts = new TSHelper(datas_index);


            try
            {
                ts.Insert(info, "db_genjin");
                if (info["genjin_yuding"].ToString() != "0")
                {
                    // Keeps yuding_genjinnum on the booking in step with the number of follow-ups
                    // inserted; GenjinDelete decrements it the same way. Skipped when
                    // genjin_yuding is 0.
                    ts.ExecuteNonQuery("update db_yuding set yuding_genjinnum=yuding_genjinnum+1 where yuding_id=@yuding_id",
                        DBHelper.CreateParameter("yuding_id", DbType.Int32, info["genjin_yuding"]));
                }
                if (set_islock == 1)
                {
                    // Sets msg_canlook and msg_islook to 1 together; this runs only when
                    // set_islock is 1, never for 0 or -1.
                    ts.ExecuteNonQuery("update db_msg set msg_canlook=1,msg_islook=1 where msg_id=@msg_id",
                        DBHelper.CreateParameter("msg_id", DbType.Int32, info["genjin_msg"]));
                }

                // The commit comes before logging, so the follow-up is saved before the log entry
                // is written.
                ts.TSCommit();

                rm.code = 0;
                rm.msg = "操作成功";
                // The caller gets set_islock as text: "-1", "0" or "1".
                rm.attr = set_islock.ToString();

                //写日志
                if (sessionid != "" && login.Count > 0)
                {
                    // The log needs genjin_company and genjin_member in info, plus login_id and
                    // login_store1 in the login. Because genjin_yuding was defaulted above, the
                    // booking part is always appended, e.g. " 预订ID：0" when no booking is linked.
                    LoginBLL.RiziInsert(datas_index, 1, info["genjin_company"].ToString(), login["login_id"].ToString(), "添加跟进记录 客户ID：" + info["genjin_member"].ToString() + (info.ContainsKey("genjin_yuding") ? " 预订ID：" + info["genjin_yuding"].ToString() : ""), "跟进记录", login["login_store1"].ToString());
                }

                return rm;
            }
            catch (Exception ex)
            {
                // Any exception from the insert, the updates, the commit or the log call lands
                // here: it is logged, the transaction is rolled back, and code -1 is returned.
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// 跟进删除
        /// </summary>
        /// <param name="datas_index">库</param>
        /// <param name="genjin_id">记录ID</param>
        /// <param name="sessionid">会话ID</param>
        /// <returns></returns>
        public static ReturnModel GenjinDelete(int datas_index, int genjin_id, string sessionid)
        {
            #region 登录状态检测
            // Unlike the read methods, there is no empty-session bypass here; the session id
            // always goes through CheckUserAuthorization.
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            var login = bll.loginInfo;

            if (rm.code != 0)
            {
                return rm;
            }
            #endregion

            // The row is read before deletion because its picture paths, booking id, company and
            // member are needed after the row is gone: the pictures for file cleanup, the booking
            // for the counter, company and member for the log.
            Dictionary<string, object> genjininfo = DALHelp.SelectKey(datas_index, "genjin_id", genjin_id, "db_genjin with (nolock)", "genjin_company,genjin_member,genjin_yuding,genjin_pic1,genjin_pic2,genjin_pic3");


            TSHelper ts = new TSHelper(datas_index);
            try
            {

                // The row delete and the counter decrement run in the same transaction; the
                // counter is left alone when genjin_yuding is 0.
                ts.Delete("genjin_id", genjin_id, "db_genjin");
                if (genjininfo["genjin_yuding"].ToString() != "0")
                {
                    ts.ExecuteNonQuery("update db_yuding set yuding_genjinnum=yuding_genjinnum-1 where yuding_id=@yuding_id",
                        DBHelper.CreateParameter("yuding_id", DbType.Int32, genjininfo["genjin_yuding"])
                        );
                }
                // Picture files are removed only after the commit succeeds, so a rolled-back
                // delete never loses its images.
                ts.TSCommit();

                if (genjininfo["genjin_pic1"].ToString() != "" || genjininfo["genjin_pic2"].ToString() != "" || genjininfo["genjin_pic3"].ToString() != "")
                {
                    // The three stored picture paths are passed with "genjin" as the second
                    // argument; the call is skipped when all three are empty.
                    BLLHelp.PicDelete("", "genjin", genjininfo["genjin_pic1"].ToString(), genjininfo["genjin_pic2"].ToString(), genjininfo["genjin_pic3"].ToString(), "", "");
                }

                //写日志
                if (login.Count > 0 && genjininfo.Count > 0)
                {
                    // Logs the deletion using company and member from the row read before the
                    // delete.
                    LoginBLL.RiziInsert(datas_index, 1, genjininfo["genjin_company"].ToString(), login["login_id"].ToString(), "删除跟进记录 客户ID：" + genjininfo["genjin_member"].ToString() + (genjininfo.ContainsKey("genjin_yuding") ? " 预订ID：" + genjininfo["genjin_yuding"].ToString() : ""), "跟进记录", login["login_store1"].ToString());
                }


                rm.code = 0;
                rm.msg = "操作成功";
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
        /// 跟进修改
        /// </summary>
        /// <param name="datas_index">库</param>
        /// <param name="info">值</param>
        /// <param name="sessionid">会话ID</param>
        /// <returns></returns>
        public static ReturnModel GenjinUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {

            #region 登录状态检测

            // The session id always goes through the authorization check here, with no bypass for
            // an empty string.
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel rm = bll.CheckUserAuthorization(sessionid);
            var login = bll.loginInfo;

            if (rm.code != 0)
            {
                return rm;
            }
            #endregion

            //获取原数据信息
            Dictionary<string, object> oldgenjininfo = DALHelp.SelectKey(datas_index, "genjin_id", info["genjin_id"].ToString(), "db_genjin with (nolock)", "genjin_company,genjin_store,genjin_member,genjin_yuding,genjin_msg");

            //设置司龄是否收藏，司龄是否进框
            Dictionary<string, object> storeinfoOld = SqlDao.StoreDao.StoreByID(datas_index, oldgenjininfo["genjin_store"].ToString(), true);
            // The message and store come from the stored row, not from info, so changing
            // genjin_msg or genjin_store in the same update does not affect this decision. The
            // picture check, however, reads info.
            int set_islock = -1;
            if (oldgenjininfo["genjin_msg"].ToString() != "0")
            {
                Dictionary<string, object> msgInfo = DALHelp.SelectKey(datas_index, "msg_id", oldgenjininfo["genjin_msg"].ToString(), "db_msg with (nolock)", "msg_canlook");
                if (Convert.ToInt16(msgInfo["msg_canlook"]) == 0)
                {
                    set_islock = 1;
                    if (storeinfoOld.Count > 0)
                    {
                        if ((Convert.ToInt64(storeinfoOld["store_setting"]) & 0x10) == 0x10)
                        {//开启跟进必须上传图片
                            // When the store's 0x10 bit is set, set_islock becomes 0 if info sends
                            // genjin_pic1 empty or does not send it at all. An update that leaves
                            // out genjin_pic1 therefore counts as having no picture, even when the
                            // stored row has one.
                            if (info.ContainsKey("genjin_pic1") && info["genjin_pic1"].ToString() == "")
                            {
                                set_islock = 0;
                            }
                            if ((Convert.ToInt64(storeinfoOld["store_setting"]) & 0x10) == 0x10 && !info.ContainsKey("genjin_pic1"))
                            {
                                set_islock = 0;
                            }
                        }
                    }
                }
            }


            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // info must carry genjin_id, which is the key column for the update.
                ts.Update(info, "db_genjin", "genjin_id");
                if (set_islock == 1)
                {//设置司龄是否收藏，司龄是否进框
                    // The message id comes from the stored row, matching the check above.
                    ts.ExecuteNonQuery("update db_msg set msg_canlook=1,msg_islook=1 where msg_id=@msg_id",
                        DBHelper.CreateParameter("msg_id", DbType.Int32, oldgenjininfo["genjin_msg"])
                        );
                }

                ts.TSCommit();

                rm.code = 0;
                rm.msg = "操作成功";
                // As in GenjinInsert, attr reports set_islock as "-1", "0" or "1".
                rm.attr = set_islock.ToString();

                //写日志
                if (login.Count > 0 && oldgenjininfo.Count > 0)
                {
                    // Log text uses the company, member and booking of the stored row.
                    LoginBLL.RiziInsert(datas_index, 1, oldgenjininfo["genjin_company"].ToString(), login["login_id"].ToString(), "修改跟进记录 客户ID：" + oldgenjininfo["genjin_member"].ToString() + (oldgenjininfo.ContainsKey("genjin_yuding") ? " 预订ID：" + oldgenjininfo["genjin_yuding"].ToString() : ""), "跟进记录", login["login_store1"].ToString());
                }

            }
            catch (Exception ex)
            {
                // No early return on this path: rm keeps code -1 and leaves through the shared
                // return below.
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
            }

            // Single exit for both success and failure.
            return rm;
        }


        /// <summary>
        /// 桌台状态
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel LLockWhere(Dictionary<string, object> whereObj)
        {
            // Each filter adds " and col=@col" with a typed parameter. A filter is skipped when
            // its key is missing or, for all keys except llock_dangwei, when its value is "".
            WhereModel whereModel = new WhereModel();
            StringBuilder sb = new StringBuilder();


            if (whereObj.ContainsKey("llock_date") && whereObj["llock_date"].ToString() != "")
            {
                sb.Append(" and llock_date=@llock_date");
                whereModel.para.Add(DBHelper.CreateParameter("llock_date", DbType.DateTime, whereObj["llock_date"]));
            }
            if (whereObj.ContainsKey("llock_company") && whereObj["llock_company"].ToString() != "")
            {
                sb.Append(" and llock_company=@llock_company");
                whereModel.para.Add(DBHelper.CreateParameter("llock_company", DbType.Int32, whereObj["llock_company"]));
            }
            if (whereObj.ContainsKey("llock_store") && whereObj["llock_store"].ToString() != "")
            {
                sb.Append(" and llock_store=@llock_store");
                whereModel.para.Add(DBHelper.CreateParameter("llock_store", DbType.Int32, whereObj["llock_store"]));
            }
            if (whereObj.ContainsKey("llock_area") && whereObj["llock_area"].ToString() != "")
            {
                sb.Append(" and llock_area=@llock_area");
                whereModel.para.Add(DBHelper.CreateParameter("llock_area", DbType.Int32, whereObj["llock_area"]));
            }
            if (whereObj.ContainsKey("llock_shiduan") && whereObj["llock_shiduan"].ToString() != "")
            {
                sb.Append(" and llock_shiduan=@llock_shiduan");
                whereModel.para.Add(DBHelper.CreateParameter("llock_shiduan", DbType.String, whereObj["llock_shiduan"]));
            }
            // For llock_dangwei only "-1" turns the filter off; an empty string is still applied
            // and matches rows whose llock_dangwei is ''.
            if (whereObj.ContainsKey("llock_dangwei") && whereObj["llock_dangwei"].ToString() != "-1")
            {
                sb.Append(" and llock_dangwei=@llock_dangwei");
                whereModel.para.Add(DBHelper.CreateParameter("llock_dangwei", DbType.String, whereObj["llock_dangwei"]));
            }
            if (whereObj.ContainsKey("llock_lock") && whereObj["llock_lock"].ToString() != "")
            {
                sb.Append(" and llock_lock=@llock_lock");
                whereModel.para.Add(DBHelper.CreateParameter("llock_lock", DbType.Int16, whereObj["llock_lock"]));
            }


            // Drops the leading " and" (4 characters) and puts "where" in front. Example: store 3
            // and area 7 give " and llock_store=@llock_store and llock_area=@llock_area", which
            // becomes "where llock_store=@llock_store and llock_area=@llock_area". With no filters
            // the where text stays "".
            if (sb.Length > 5)
            {
                sb.Remove(0, 4);
                sb.Insert(0, "where");
            }

            whereModel.where = sb.ToString();
            return whereModel;
        }

        /// <summary>
        /// 桌台状态查询
        /// </summary>
        /// <param name="datas_index">库</param>
        /// <param name="whereObj">条件</param>
        /// <param name="orderStr">排序</param>
        /// <param name="sessionid">会话ID</param>
        /// <returns></returns>
        public static ReturnModel LLockSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();


            #region 登录状态检测
            // An empty session id skips the check, as in GenjinSelect.
            if (sessionid != "")
            {//后台

                BLLBase bll = new BLLBase(datas_index);
                rm = bll.CheckUserAuthorization(sessionid);
                var login = bll.loginInfo;

                if (rm.code != 0)
                {
                    return rm;
                }
            }
            #endregion


            WhereModel whereModel = LLockWhere(whereObj);


            // The join adds login_name so the list shows who holds each lock.
            string tname = "db_llock with (nolock) left join db_login with (nolock) on login_id=llock_login";
            string field = "llock_id,llock_company,llock_store,llock_area,llock_date,llock_shiduan,llock_dangwei,llock_lock,llock_login,login_name";


            rm.list = DALHelp.SelectBy(datas_index, whereModel.where, tname, field, orderStr, whereModel.para.ToArray());

            rm.code = 0;
            rm.msg = "";

            return rm;
        }



        /// <summary>
        /// 桌台状态修改
        /// </summary>
        /// <param name="datas_index">库</param>
        /// <param name="arealist">桌台</param>
        /// <param name="islock">是否锁台</param>
        /// <param name="sessionid">会话ID</param>
        /// <returns></returns>
        public static ReturnModel LLockLock(int datas_index, string company, string store, List<string> arealist, string date, string shiduan, string dangwei, string starttime, string endtime, string islock, string sessionid, int laiyuan)
        {
            // Sets the lock flag on one db_llock row per area for a given store, date, shiduan and
            // dangwei. Missing rows are created and existing ones updated; the call is refused
            // when another login holds an area or, for laiyuan 1, when the area is booked.
            ReturnModel rm = new ReturnModel();

            // An empty session id is rejected here with code -1, before any authorization lookup.
            if (sessionid == "")
            {
                rm.code = -1;
                rm.msg = "请先登陆";
                return rm;
            }

            //获取核对登录员工信息
            BLLBase bll = new BLLBase(datas_index);
            rm = bll.CheckUserAuthorization(sessionid);
            var login = bll.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }



            Dictionary<string, object> retD = new Dictionary<string, object> { };
            // All areas in arealist share one transaction: a conflict on any area rolls back the
            // areas already handled in the same call. retD collects the data returned to the
            // caller.
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // Each area is handled in list order; the first conflict stops the loop and
                // returns at once.
                foreach (string areastr in arealist)
                {
                    Dictionary<string, object> info = new Dictionary<string, object> { };

                    // The existing lock row is read through DALHelp on datas_index, not through
                    // ts; at most one row is taken per store/area/date/shiduan/dangwei.
                    Dictionary<string, object> llockInfo = DALHelp.SelectOne(datas_index, "select top 1 llock_id,llock_lock,llock_login from db_llock with (nolock) where llock_store=@llock_store and llock_area=@llock_area and llock_date=@llock_date and llock_shiduan=@llock_shiduan and llock_dangwei=@llock_dangwei order by llock_date desc",
                                DBHelper.CreateParameter("llock_store", DbType.Int32, store),
                                DBHelper.CreateParameter("llock_area", DbType.Int32, areastr),
                                DBHelper.CreateParameter("llock_date", DbType.DateTime, date),
                                DBHelper.CreateParameter("llock_shiduan", DbType.String, shiduan),
                                DBHelper.CreateParameter("llock_dangwei", DbType.String, dangwei)
                                );
                    // No row yet: a new one is inserted with the given lock flag, owned by the
                    // current login. The conflict and booking checks apply only to existing rows.
                    if (llockInfo.Count == 0)
                    {
                        info["llock_company"] = company;
                        info["llock_store"] = store;
                        info["llock_area"] = areastr;
                        info["llock_date"] = date;
                        info["llock_shiduan"] = shiduan;
                        info["llock_dangwei"] = dangwei;
                        info["llock_login"] = login["login_id"];
                        info["llock_lock"] = islock;

                        ts.Insert(info, "db_llock");
                    }
                    else
                    {
                        // A row locked (1) by another login blocks the call with code 99 and
                        // returns that holder's id and login_name. A row locked by the current
                        // login is updated normally, so its owner can change it.
                        if (Convert.ToInt16(llockInfo["llock_lock"]) == 1 && login["login_id"].ToString() != llockInfo["llock_login"].ToString())
                        {
                            retD["login_id"] = llockInfo["llock_login"];
                            retD["login_name"] = DBHelper.DBNList[datas_index].ExecuteScalar("select login_name from db_login with (nolock) where login_id=@login_id",
                                                                DBHelper.CreateParameter("login_id", DbType.Int32, llockInfo["llock_login"]));
                            rm.data = retD;
                            rm.code = 99;
                            rm.msg = "桌台占用中，不能操作";
                            ts.TSRollback();

                            return rm;
                        }

                        //处理预订的桌台不能被选择
                        if (Convert.ToInt16(llockInfo["llock_lock"]) == 0 && laiyuan == 1)
                        {//手机开台锁台

                            // The booking check runs only when an existing row is unlocked (0) and
                            // laiyuan is 1.
                            List<IDbDataParameter> lp = new List<IDbDataParameter> { };
                            lp.Add(DBHelper.CreateParameter("yuding_date", DbType.DateTime, date));
                            lp.Add(DBHelper.CreateParameter("yuding_store", DbType.Int32, store));
                            lp.Add(DBHelper.CreateParameter("yuding_shiduan", DbType.String, shiduan));
                            // The area id is wrapped in commas and searched in
                            // ','+yuding_areas+','. Example: area 3 matches yuding_areas "1,3,5"
                            // (",3," is in ",1,3,5,") but not "13".
                            lp.Add(DBHelper.CreateParameter("area_id", DbType.String, "," + areastr + ","));

                            string where = "";
                            // The time window is added only when both ends are given; it covers
                            // starttime up to, but not including, endtime on yuding_date2.
                            if (starttime != "" && endtime != "")
                            {
                                where += " and yuding_date2>=@starttime and yuding_date2<@endtime";
                                lp.Add(DBHelper.CreateParameter("starttime", DbType.DateTime, starttime));
                                lp.Add(DBHelper.CreateParameter("endtime", DbType.DateTime, endtime));
                            }


                            // Bookings with yuding_statu from 2 to 5 count as holding the area;
                            // any other status does not block.
                            Dictionary<string, object> ydInfo = DALHelp.SelectOne(datas_index, "select top 1 yuding_id,yuding_statu,yuding_login1,yuding_renshu,yuding_zuoshu from db_yuding where yuding_date=@yuding_date and yuding_store=@yuding_store and yuding_shiduan=@yuding_shiduan" + where + " and charindex(@area_id, ','+yuding_areas+',')>0 and yuding_statu>1 and yuding_statu<6 order by yuding_date desc", lp.ToArray());
                            // A matching booking ends the call with code 98, rolls back, and
                            // returns the booking row plus login_name1, the name of yuding_login1.
                            if (ydInfo.Count > 0)
                            {
                                ydInfo["login_name1"] = DBHelper.DBNList[datas_index].ExecuteScalar("select login_name from db_login with (nolock) where login_id=@login_id",
                                                                DBHelper.CreateParameter("login_id", DbType.Int32, ydInfo["yuding_login1"]));
                                rm.data = ydInfo;
                                rm.code = 98;
                                rm.msg = "桌台已预订，不能操作";
                                ts.TSRollback();
                                return rm;
                            }
                        }

                        // The existing row passes to the current login and gets the requested lock
                        // flag; the row id is the update key.
                        info["llock_id"] = llockInfo["llock_id"];
                        info["llock_login"] = login["login_id"];
                        info["llock_lock"] = islock;

                        ts.Update(info, "db_llock", "llock_id");
                    }
                }

                // The commit runs only after every area has passed its checks.
                ts.TSCommit();

                // On success, data names the current login as the holder.
                retD["login_id"] = login["login_id"];
                retD["login_name"] = login["login_name"];
                rm.data = retD;
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                // Any exception rolls back all areas handled so far and returns code -1.
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }








        /// <summary>
        /// 活跃度
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel HyddesWhere(Dictionary<string, object> whereObj)
        {
            // Same builder pattern as LLockWhere: " and" clauses are collected and the first is
            // turned into "where". startdate and enddate are both inclusive bounds on
            // hyddes_adddate.
            WhereModel whereModel = new WhereModel();
            StringBuilder sb = new StringBuilder();


            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                sb.Append(" and hyddes_adddate>=@startdate");
                whereModel.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                sb.Append(" and hyddes_adddate<=@enddate");
                whereModel.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("hyddes_company") && whereObj["hyddes_company"].ToString() != "")
            {
                sb.Append(" and hyddes_company=@hyddes_company");
                whereModel.para.Add(DBHelper.CreateParameter("hyddes_company", DbType.Int32, whereObj["hyddes_company"]));
            }
            if (whereObj.ContainsKey("hyddes_store") && whereObj["hyddes_store"].ToString() != "")
            {
                sb.Append(" and hyddes_store=@hyddes_store");
                whereModel.para.Add(DBHelper.CreateParameter("hyddes_store", DbType.Int32, whereObj["hyddes_store"]));
            }
            if (whereObj.ContainsKey("hyddes_member") && whereObj["hyddes_member"].ToString() != "")
            {
                sb.Append(" and hyddes_member=@hyddes_member");
                whereModel.para.Add(DBHelper.CreateParameter("hyddes_member", DbType.Int32, whereObj["hyddes_member"]));
            }
            if (whereObj.ContainsKey("hyddes_login1") && whereObj["hyddes_login1"].ToString() != "")
            {
                sb.Append(" and hyddes_login1=@hyddes_login1");
                whereModel.para.Add(DBHelper.CreateParameter("hyddes_login1", DbType.Int32, whereObj["hyddes_login1"]));
            }

            if (whereObj.ContainsKey("hyddes_huoyuedu") && whereObj["hyddes_huoyuedu"].ToString() != "")
            {
                sb.Append(" and hyddes_huoyuedu=@hyddes_huoyuedu");
                whereModel.para.Add(DBHelper.CreateParameter("hyddes_huoyuedu", DbType.Int16, whereObj["hyddes_huoyuedu"]));
            }
            if (whereObj.ContainsKey("hyddes_huoyueduold") && whereObj["hyddes_huoyueduold"].ToString() != "")
            {
                sb.Append(" and hyddes_huoyueduold=@hyddes_huoyueduold");
                whereModel.para.Add(DBHelper.CreateParameter("hyddes_huoyueduold", DbType.Int16, whereObj["hyddes_huoyueduold"]));
            }

            // keyfield is put into the SQL text itself, so it is used only if it matches the
            // identifier pattern, e.g. "member_name" or "m.member_name"; otherwise the keyword
            // filter is dropped without error. A keyword requires a "keyfield" key in whereObj.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                string keyfield = whereObj["keyfield"].ToString();
                if (Regex.IsMatch(keyfield, @"^[A-Za-z_][A-Za-z0-9_]*(\.[A-Za-z_][A-Za-z0-9_]*)?$"))
                {
                    // charindex(...)>0 keeps rows whose keyfield column contains the keyword
                    // anywhere in its text.
                    sb.Append(" and charindex(@keyword," + keyfield + ")>0");
                    whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
                }
            }

            // A clause list longer than 5 characters has its leading " and" replaced by "where";
            // with no filters the where text stays "".
            if (sb.Length > 5)
            {
                sb.Remove(0, 4);
                sb.Insert(0, "where");
            }

            whereModel.where = sb.ToString();
            return whereModel;
        }


        /// <summary>
        /// 员工预订统计查询
        /// </summary>
        /// <param name="datas_index">库</param>
        /// <param name="page">页码</param>
        /// <param name="limit">数据量</param>
        /// <param name="whereObj">条件</param>
        /// <param name="orderStr">排序</param>
        /// <param name="sessionid">会话ID</param>
        /// <returns></returns>
        public static PageModel HyddesPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel rm = new PageModel();

            #region 登录状态检测
            ReturnModel reader = new ReturnModel();
            // An empty session id skips the check; otherwise a failed check returns its code and
            // msg in the page result.
            if (sessionid != "")
            {//后台

                BLLBase bll = new BLLBase(datas_index);
                reader = bll.CheckUserAuthorization(sessionid);
                var login = bll.loginInfo;

                if (reader.code != 0)
                {
                    rm.code = reader.code;
                    rm.msg = reader.msg;
                    return rm;
                }
            }
            #endregion

            WhereModel whereModel = HyddesWhere(whereObj);


            // Left joins keep each db_hyddes row when the login, store, booking or member is
            // missing; the booking columns are then null.
            string tname = "db_hyddes with (nolock) left join db_login with (nolock) on login_id=hyddes_login1 left join db_store with (nolock) on store_id=hyddes_store left join db_yuding with (nolock) on yuding_id=hyddes_yuding left join db_member with (nolock) on member_id=hyddes_member";
            string field = "hyddes_id,hyddes_company,hyddes_store,hyddes_member,hyddes_login1,hyddes_adddate,hyddes_yuding,hyddes_huoyuedu,hyddes_huoyueduold,login_name,store_name,yuding_date,yuding_shiduan,yuding_shiduans,yuding_duixian,yuding_username,yuding_sex,yuding_usertel,yuding_zuoshu,yuding_renshu,yuding_statu,yuding_leixintype,yuding_money,yuding_areastr,member_code,member_name,member_sex";
            string key = "hyddes_id";
            string sortType = "";
            Dictionary<string, string> dicfield = new Dictionary<string, string> { };

            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;

            // PageIndex and PageSize set above drive the paging; count and SumInfo are read back
            // after this call.
            ph.PageSelectBy(whereModel.where, tname, field, orderStr, dicfield, key, sortType, whereModel.para.ToArray());

            rm.code = 0;
            rm.msg = "";
            rm.page = ph.PageIndex;
            rm.count = ph.RecordCount;
            rm.list = ph.rows;
            rm.data = ph.SumInfo;

            return rm;
        }

        /// <summary>
        /// 员工预订统计查询
        /// </summary>
        /// <param name="datas_index">库</param>
        /// <param name="whereObj">条件</param>
        /// <param name="orderStr">排序</param>
        /// <param name="sessionid">会话ID</param>
        /// <returns></returns>
        public static ReturnModel HyddesSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rm = new ReturnModel();

            #region 登录状态检测

            // Unlike HyddesPage, this always runs the authorization check, even for an empty
            // session id.
            BLLBase bll = new BLLBase(datas_index);
            rm = bll.CheckUserAuthorization(sessionid);
            var login = bll.loginInfo;

            if (rm.code != 0)
            {
                return rm;
            }
            #endregion



            WhereModel whereModel = HyddesWhere(whereObj);


            string tname = "db_hyddes with (nolock) left join db_login with (nolock) on login_id=hyddes_login1 left join db_store with (nolock) on store_id=hyddes_store left join db_yuding with (nolock) on yuding_id=hyddes_yuding left join db_member with (nolock) on member_id=hyddes_member";
            string fields = "hyddes_id,hyddes_company,hyddes_store,hyddes_member,hyddes_login1,hyddes_adddate,hyddes_yuding,hyddes_huoyuedu,hyddes_huoyueduold,login_name,store_name,yuding_date,yuding_shiduan,yuding_shiduans,yuding_duixian,yuding_username,yuding_sex,yuding_usertel,yuding_zuoshu,yuding_renshu,yuding_statu,yuding_leixintype,yuding_money,yuding_areastr,member_code,member_name,member_sex";


            // Unpaged list with the same columns as HyddesPage.
            rm.list = DALHelp.SelectBy(datas_index, whereModel.where, tname, fields, orderStr, whereModel.para.ToArray());

            rm.code = 0;
            rm.msg = "";

            return rm;
        }


    }
}
