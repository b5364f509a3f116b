/*
 * Business rules for two tables. db_jinianritype supports delete and single or batch update.
 * db_liucheng supports filtered search, paging, single reads, and transactional insert, batch
 * upsert, delete and update. Most methods take a session id: a non-empty one is checked with
 * BLLBase.CheckUserAuthorization, while an empty one skips both the check and the audit log.
 * JinianritypeUpdates and LiuchengOne always check. Writes that succeed for a logged-in user add
 * an audit record through LoginBLL.RiziInsert, taking company and name either from a row read
 * before the change or from the submitted data. LiuchengWhere builds the where clause and
 * parameters that LiuchengPage and LiuchengSelect share.
 */
using System;
using System.Data;
using System.Web;
using System.Web.Security;
using System.Web.UI;
using System.Web.UI.HtmlControls;
using System.Web.UI.WebControls;
using System.Web.UI.WebControls.WebParts;
using CyriFen;
using System.Collections.Generic;
using System.Text;
namespace BLL
{
    public partial class BaseBLL
    {
        /// <summary>
        /// Reads the row's name and company before deleting, so the audit text can name the deleted
        /// type. The log is written only when that lookup returned at least one field.
        /// </summary>
        public static ReturnModel JinianritypeDelete(int datas_index, string jinianritype_id, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            Dictionary<string, object> jinianritypeinfo = DALHelp.SelectKey(datas_index, "jinianritype_id", jinianritype_id, "db_jinianritype with (nolock)", "jinianritype_name,jinianritype_company");
            try
            {
                // The result of DALHelp.Delete is not checked, so code 0 is returned even when no
                // row matched; only an exception yields -1 with 系统错误 (system error). The log write
                // is inside the try, so an exception there also produces -1 after the delete has
                // run.
                DALHelp.Delete(datas_index, "jinianritype_id", jinianritype_id, "db_jinianritype");
                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && jinianritypeinfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, jinianritypeinfo["jinianritype_company"].ToString(), loginInfo["login_id"].ToString(), "删除纪念日类型 " + jinianritypeinfo["jinianritype_name"].ToString(), "纪念日类型", loginInfo["login_store1"].ToString());
                }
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
        /// info must contain jinianritype_id, which selects the row read for the log and is the key
        /// for the update. The log names the new jinianritype_name when info carries one, otherwise
        /// the stored name; for example, renaming "A" to "B" logs 修改纪念日类型 B.
        /// </summary>
        public static ReturnModel JinianritypeUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                loginInfo =bll.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }


            Dictionary<string, object> jinianritypeinfo = DALHelp.SelectKey(datas_index, "jinianritype_id", info["jinianritype_id"].ToString(), "db_jinianritype with (nolock)", "jinianritype_name,jinianritype_company");
            try
            {
                // As in the delete, the update's return value is not examined, and success is
                // reported unless an exception is thrown.
                DALHelp.Update(datas_index, info, "db_jinianritype", "jinianritype_id");
                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0&&jinianritypeinfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, jinianritypeinfo["jinianritype_company"].ToString(), loginInfo["login_id"].ToString(), "修改纪念日类型 " + (info.ContainsKey("jinianritype_name") ? info["jinianritype_name"] : jinianritypeinfo["jinianritype_name"]).ToString(), "纪念日类型", loginInfo["login_store1"].ToString());
                }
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
        /// Always requires a valid session. Only the first item's row is looked up, so list must be
        /// non-empty. For three items the log reads like 批量修改纪念日类型 &lt;first name&gt;等3个. Success
        /// means DALHelp.Updates returned more than 0; otherwise the result is code -1 with 操作失败
        /// (operation failed).
        /// </summary>
        public static ReturnModel JinianritypeUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel returnModel = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (returnModel.code != 0)
            {
                return returnModel;
            }

            Dictionary<string, object> jinianritypeinfo = DALHelp.SelectKey(datas_index, "jinianritype_id", list[0]["jinianritype_id"].ToString(), "db_jinianritype with (nolock)", "jinianritype_name,jinianritype_company");
            if (DALHelp.Updates(datas_index, list, "db_jinianritype", "jinianritype_id") > 0)
            {
                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (loginInfo.Count > 0 && jinianritypeinfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, jinianritypeinfo["jinianritype_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改纪念日类型 " + jinianritypeinfo["jinianritype_name"].ToString()+"等"+list.Count.ToString()+"个", "纪念日类型", loginInfo["login_store1"].ToString());
                }
            }
            else
            {
                returnModel.code = -1;
                returnModel.msg = "操作失败";
            }
            return returnModel;
        }

        /// <summary>
        /// Applies each filter only when its key is present with a non-empty value. Each one adds
        /// an " and ..." clause plus a typed parameter: company is bound as Int32, and isok and
        /// type as Int16.
        /// </summary>
        public static WhereModel LiuchengWhere(Dictionary<string, object> whereObj)
        {
            WhereModel wm = new WhereModel();
            StringBuilder sb = new StringBuilder();
            if (whereObj.ContainsKey("liucheng_company")&&whereObj["liucheng_company"].ToString() != "")
            {
                sb.Append(" and liucheng_company=@liucheng_company");
                wm.para.Add(DBHelper.CreateParameter("liucheng_company", DbType.Int32, whereObj["liucheng_company"]));
            }
            if (whereObj.ContainsKey("liucheng_isok") && whereObj["liucheng_isok"].ToString() != "")
            {
                sb.Append(" and liucheng_isok=@liucheng_isok");
                wm.para.Add(DBHelper.CreateParameter("liucheng_isok", DbType.Int16, whereObj["liucheng_isok"]));
            }
            if (whereObj.ContainsKey("liucheng_type") && whereObj["liucheng_type"].ToString() != "")
            {
                sb.Append(" and liucheng_type=@liucheng_type");
                wm.para.Add(DBHelper.CreateParameter("liucheng_type", DbType.Int16, whereObj["liucheng_type"]));
            }
            // A value containing a comma is treated as a whole id list and must equal the stored
            // liucheng_leixin exactly. A single id is wrapped in commas and searched for with
            // charindex. For example, 3 becomes ,3, which is found in a stored ,1,3,5, but only
            // where the stored list carries commas around that id.
            if (whereObj.ContainsKey("liucheng_leixin")&&whereObj["liucheng_leixin"].ToString() != "")
            {
                if (whereObj["liucheng_leixin"].ToString().IndexOf(",") > -1)
                {
                    sb.Append(" and liucheng_leixin=@liucheng_leixin");
                    wm.para.Add(DBHelper.CreateParameter("liucheng_leixin", DbType.String, whereObj["liucheng_leixin"]));
                }
                else
                {
                    sb.Append(" and charindex(@liucheng_leixin,liucheng_leixin)>0");
                    wm.para.Add(DBHelper.CreateParameter("liucheng_leixin", DbType.String,"," + whereObj["liucheng_leixin"].ToString()+","));
                }
            }
            // keyword filters on the column named by keyfield, which must pass IsFieldName because
            // it is concatenated into the SQL. liucheng_name gets a substring match; any other
            // column gets an exact match against the same @keyword parameter.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && BLLHelp.IsFieldName(whereObj["keyfield"].ToString()))
            {
                if (whereObj["keyfield"].ToString()== "liucheng_name")
                {
                    sb.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else{
                    sb.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // Replaces the leading " and" with "where"; with no filters, wm.where stays empty.
            if (sb.Length > 5)
            {
                sb.Remove(0, 4);
                sb.Insert(0, "where");
            }
            wm.where = sb.ToString();
            return wm;
        }
        /// <summary>
        /// On a failed authorization, the ReturnModel's code and msg are copied into the PageModel,
        /// since this method returns a PageModel. No sum columns or grouping are passed to
        /// PageHelp.
        /// </summary>
        public static PageModel LiuchengPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel pm = new PageModel();
            ReturnModel returnModel = new ReturnModel();
            
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (returnModel.code != 0)
                {
                    pm.code = returnModel.code;
                    pm.msg = returnModel.msg;
                    return pm;
                }
            }
            WhereModel wm = LiuchengWhere(whereObj);
            string tableName = "db_liucheng with (nolock)";
            // liucheng_leixinstr turns the comma-separated id list into names. STRING_SPLIT splits
            // liucheng_leixin, each matching db_leixin row contributes ','+leixin_name, FOR XML
            // PATH('') concatenates them, and STUFF removes the first comma. For example, ids 1,2
            // with names A and B give A,B. STRING_SPLIT needs SQL Server compatibility level 130
            // or higher.
            string ziduan = "liucheng_id,liucheng_company,liucheng_name,liucheng_sortname,liucheng_tian,liucheng_type,liucheng_isok,liucheng_leixin,stuff((select ','+leixin_name from db_leixin with (nolock) where leixin_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(liucheng_leixin, ',')) for xml path('')),1,1,'') as liucheng_leixinstr";
            string bzhu = "liucheng_id";
            string groupStr = "";
            Dictionary<string, string> sumObj = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(wm.where, tableName, ziduan, orderStr, sumObj, bzhu, groupStr, wm.para.ToArray());

            pm.code = 0;
            pm.msg = "";
            pm.page = ph.PageIndex;
            pm.count = ph.RecordCount;
            pm.list = ph.rows;
            pm.data = ph.SumInfo;
            return pm;
        }
        /// <summary>
        /// Uses the same filter and column list as LiuchengPage, returning every matching row in
        /// list without paging.
        /// </summary>
        public static ReturnModel LiuchengSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)//搜索
        {
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bll.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            WhereModel wm = LiuchengWhere(whereObj);
            string tableName = "db_liucheng with (nolock)";
            string ziduan = "liucheng_id,liucheng_company,liucheng_name,liucheng_sortname,liucheng_tian,liucheng_type,liucheng_isok,liucheng_leixin,stuff((select ','+leixin_name from db_leixin with (nolock) where leixin_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(liucheng_leixin, ',')) for xml path('')),1,1,'') as liucheng_leixinstr";
            returnModel.list = DALHelp.SelectBy(datas_index, wm.where, tableName, ziduan, orderStr, wm.para.ToArray());

            returnModel.code = 0;
            returnModel.msg = "";
            return returnModel;
        }
        /// <summary>
        /// Always requires a valid session. On success, the row with all columns is placed in data,
        /// and code and msg stay as the authorization check left them.
        /// </summary>
        public static ReturnModel LiuchengOne(int datas_index, int liucheng_id, string sessionid)
        {
            BLLBase bll = new BLLBase(datas_index);
            ReturnModel returnModel = bll.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bll.loginInfo;
            if (returnModel.code != 0)
            {
                return returnModel;
            }
            returnModel.data = BLLHelp.SelectKey(datas_index, "liucheng_id", liucheng_id, "db_liucheng with (nolock)", "*");
            return returnModel;
        }



        /// <summary>
        /// Saves a whole set of flow rows in one TSHelper transaction. An item whose liucheng_id is
        /// "0" is inserted; any other id updates the row with that id. TSCommit runs once after the
        /// loop, and any exception during the loop or the commit calls TSRollback and returns -1.
        /// </summary>
        public static ReturnModel LiuchengInserts(int datas_index, List<Dictionary<string, object>> liuchenglist, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                loginInfo =  bll.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            // An empty list is refused with -1 and 没有数据 (no data) before a transaction is opened.
            if (liuchenglist.Count == 0)
            {
                returnModel.code =-1;
                returnModel.msg = "没有数据";
                return returnModel;
            }
            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                foreach (var info in liuchenglist)
                {
                    // Every item must carry liucheng_id. For new items the id key is removed from
                    // the caller's dictionary, and liucheng_type defaults to 1 when absent, so the
                    // passed list is modified.
                    if (info["liucheng_id"].ToString() == "0")
                    {
                        info.Remove("liucheng_id");
                        if (!info.ContainsKey("liucheng_type"))
                        {
                            info["liucheng_type"] = 1;
                        }
                        tsh.Insert(info, "db_liucheng");
                    }
                    else
                    {
                        tsh.Update(info, "db_liucheng", "liucheng_id");
                    }
                } 
                tsh.TSCommit();
                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    // The log describes the batch by the first item's liucheng_leixin, resolved to
                    // names with the same STRING_SPLIT/STUFF pattern, and uses the first item's
                    // company.
                    string liucheng_leixinstr = DBHelper.DBNList[datas_index].ExecuteScalar("select stuff((select ','+leixin_name from db_leixin with (nolock) where leixin_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(@liucheng_leixin, ',')) for xml path('')),1,1,'') as liucheng_leixinstr", DBHelper.CreateParameter("liucheng_leixin", DbType.String, liuchenglist[0]["liucheng_leixin"]));
                    LoginBLL.RiziInsert(datas_index, 1, liuchenglist[0]["liucheng_company"].ToString(), loginInfo["login_id"].ToString(), "修改宴会流程 " + liucheng_leixinstr, "宴会流程", loginInfo["login_store1"].ToString());
                }
                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsh.TSRollback();
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }
        /// <summary>
        /// Inserts one row in its own transaction; the id returned by tsh.Insert is not passed back
        /// to the caller. When a session is given, the log takes company and name from info, so
        /// both keys must be present.
        /// </summary>
        public static ReturnModel LiuchengInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                string id = tsh.Insert(info, "db_liucheng", "liucheng_id");
                tsh.TSCommit();
                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["liucheng_company"].ToString(), loginInfo["login_id"].ToString(), "添加宴会流程 " + info["liucheng_name"].ToString(), "宴会流程", loginInfo["login_store1"].ToString());
                }
                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsh.TSRollback();
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }
        /// <summary>
        /// Reads name and company before the delete, so the audit text can still name the removed
        /// flow. The delete itself is committed through TSHelper.
        /// </summary>
        public static ReturnModel LiuchengDelete(int datas_index,string liucheng_id, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }

            Dictionary<string, object> liuchengInfo = DALHelp.SelectKey(datas_index, "liucheng_id", liucheng_id, "db_liucheng with (nolock)", "liucheng_name,liucheng_company");
            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                tsh.Delete("liucheng_id", liucheng_id, "db_liucheng");
                tsh.TSCommit();
                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0&&liuchengInfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, liuchengInfo["liucheng_company"].ToString(), loginInfo["login_id"].ToString(), "删除宴会流程 " + liuchengInfo["liucheng_name"].ToString(), "宴会流程", loginInfo["login_store1"].ToString());
                }
                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsh.TSRollback();
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }
        /// <summary>
        /// info must contain liucheng_id, which is used for the pre-read and as the update key. As
        /// in JinianritypeUpdate, the log shows the new liucheng_name if supplied, otherwise the
        /// stored one.
        /// </summary>
        public static ReturnModel LiuchengUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                returnModel = bll.CheckUserAuthorization(sessionid);
                loginInfo = bll.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }

            Dictionary<string, object> liuchengInfo = DALHelp.SelectKey(datas_index, "liucheng_id", info["liucheng_id"].ToString(), "db_liucheng with (nolock)", "liucheng_name,liucheng_company");
            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                tsh.Update(info, "db_liucheng", "liucheng_id");
                tsh.TSCommit();
                returnModel.code = 0;
                returnModel.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && liuchengInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, liuchengInfo["liucheng_company"].ToString(), loginInfo["login_id"].ToString(), "修改宴会流程 " + (info.ContainsKey("liucheng_name") ? info["liucheng_name"] : liuchengInfo["liucheng_name"]).ToString(), "宴会流程", loginInfo["login_store1"].ToString());
                }
                return returnModel;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tsh.TSRollback();
                returnModel.code = -1;
                returnModel.msg = "系统错误";
                return returnModel;
            }
        }
    }
}
