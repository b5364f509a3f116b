/*
 * Business logic for the db_mubiao table: it builds filters, returns rows paged or in full,
 * fetches one row by key, and saves a batch of rows inside a transaction. MubiaoWhere turns a
 * dictionary of optional filters into a WhereModel. MubiaoPage and MubiaoSelect pass that
 * WhereModel to the data helpers together with a fixed column list. When a session id is given,
 * both first check it through BLLBase and return its result as-is if the code is non-zero;
 * MubiaoSave always runs the check, and MubiaoOne never does.
 */
using System;
using System.Data;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json;
using System.Dynamic;

using CyriFen;
using System.Web.UI.WebControls;

namespace BLL
{
    public class MubiaoBLL
    {

        /// <summary>
        /// A filter is added only when its key exists and its value's string form is non-empty.
        /// Each condition starts with " and ", and its value goes in as a parameter rather than as
        /// SQL text. whereObj itself must not be null, and a key holding null throws on ToString.
        /// </summary>
        public static WhereModel MubiaoWhere(Dictionary<string, object> whereObj)
        {
            WhereModel whereModel = new WhereModel();
            System.Text.StringBuilder stringBuilderWhere = new System.Text.StringBuilder();
            //开始拼接查询条件


            if (whereObj.ContainsKey("mubiao_year") && whereObj["mubiao_year"].ToString() != "")
            {
                stringBuilderWhere.Append(" and mubiao_year=@mubiao_year");
                // Year and month are sent as Int16, while company, store and login are sent as
                // Int32.
                whereModel.para.Add(DBHelper.CreateParameter("mubiao_year", DbType.Int16, whereObj["mubiao_year"]));
            }

            if (whereObj.ContainsKey("mubiao_month") && whereObj["mubiao_month"].ToString() != "")
            {
                stringBuilderWhere.Append(" and mubiao_month=@mubiao_month");
                whereModel.para.Add(DBHelper.CreateParameter("mubiao_month", DbType.Int16, whereObj["mubiao_month"]));
            }
            
            if (whereObj.ContainsKey("mubiao_company") && whereObj["mubiao_company"].ToString() != "")
            {
                stringBuilderWhere.Append(" and mubiao_company=@mubiao_company");
                whereModel.para.Add(DBHelper.CreateParameter("mubiao_company", DbType.Int32, whereObj["mubiao_company"]));
            }
            if (whereObj.ContainsKey("mubiao_store") && whereObj["mubiao_store"].ToString() != "")
            {
                stringBuilderWhere.Append(" and mubiao_store=@mubiao_store");
                whereModel.para.Add(DBHelper.CreateParameter("mubiao_store", DbType.Int32, whereObj["mubiao_store"]));
            }
            if (whereObj.ContainsKey("mubiao_login") && whereObj["mubiao_login"].ToString() != "")
            {
                stringBuilderWhere.Append(" and mubiao_login=@mubiao_login");
                whereModel.para.Add(DBHelper.CreateParameter("mubiao_login", DbType.Int32, whereObj["mubiao_login"]));
            }
            //拼接结束
            if (stringBuilderWhere.Length > 5)
            {
                stringBuilderWhere.Remove(0, 4);
                stringBuilderWhere.Insert(0, "where");
            }
            whereModel.where = stringBuilderWhere.ToString();

            return whereModel;
        }

        public static PageModel MubiaoPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel pageModel = new PageModel();
            ReturnModel checkReturn = new ReturnModel();
            // An empty session id skips the authorization check entirely, so the query runs for
            // any caller who passes one.
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                checkReturn = bLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bLLBase.loginInfo;
                if (checkReturn.code != 0)
                {
                    pageModel.code = checkReturn.code;
                    pageModel.msg = checkReturn.msg;
                    return pageModel;
                }
            }
            WhereModel whereModel = MubiaoWhere(whereObj);
            string selectStr = "db_mubiao with (nolock)";
            string fileds = "mubiao_id, mubiao_company, mubiao_store, mubiao_year,mubiao_month,mubiao_money,mubiao_danmoney,mubiao_login,mubiao_membernumbe";
            string primaryKey = "mubiao_id";
            string groupStr = "";
            // The sum dictionary and the group string are passed to PageSelectBy empty.
            Dictionary<string, string> sumObj = new Dictionary<string, string>();
            PageHelp pagehelp = new PageHelp(datas_index);
            pagehelp.PageIndex = page;
            pagehelp.PageSize = limit;
            // PageSelectBy runs the query; the page index, record count, rows and sum info are
            // then read back from the helper's properties.
            pagehelp.PageSelectBy(whereModel.where, selectStr, fileds, orderStr, sumObj, primaryKey, groupStr, whereModel.para.ToArray());
            pageModel.code = 0;
            pageModel.msg = "";
            pageModel.page = pagehelp.PageIndex;
            pageModel.count = pagehelp.RecordCount;
            pageModel.list = pagehelp.rows;
            pageModel.data = pagehelp.SumInfo;
            return pageModel;
        }

        public static ReturnModel MubiaoSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel returnModel = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                returnModel = bLLBase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = bLLBase.loginInfo;
                if (returnModel.code != 0)
                {
                    return returnModel;
                }
            }
            WhereModel whereModel = MubiaoWhere(whereObj);
            string selectStr = "db_mubiao with (nolock)";
            string fileds = "mubiao_id, mubiao_company, mubiao_store, mubiao_year,mubiao_month,mubiao_money,mubiao_danmoney,mubiao_login,mubiao_membernumbe";
            // Unlike MubiaoPage, this returns every matching row with no paging; orderStr is
            // passed through unchanged.
            returnModel.list = DALHelp.SelectBy(datas_index, whereModel.where, selectStr, fileds, orderStr, whereModel.para.ToArray());
            returnModel.code = 0;
            returnModel.msg = "";
            return returnModel;
        }


        public static ReturnModel MubiaoOne(int datas_index, int mubiao_id)
        {
            ReturnModel model = new ReturnModel();
            model.code = 0;
           
            // There is no session check here, and all columns of the row whose mubiao_id matches
            // are returned in data.
            model.data = BLLHelp.SelectKey(datas_index, "mubiao_id", mubiao_id, "db_mubiao with (nolock)", "*"); ;
            return model;
        }


        public static ReturnModel MubiaoSave(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            // Authorization runs whatever sessionid holds, and a failing check is returned before
            // any row is touched.
            BLLBase bLLBase = new BLLBase(datas_index);
            ReturnModel checkReturn = bLLBase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = bLLBase.loginInfo;
            if (checkReturn.code != 0)
            {
                return checkReturn;
            }
            // The helper is created before the loop; TSCommit runs only after every row is
            // written, and TSRollback runs from the catch block.
            TSHelper th = new TSHelper(datas_index);
            try
            {
                

                foreach (var item in list)
                {
                    // money and count_name are stripped from each row, which is changed in place,
                    // so neither reaches Insert or Update.
                    if (item.ContainsKey("money"))
                    {
                        item.Remove("money");
                    }
                    if (item.ContainsKey("count_name"))
                    {
                        item.Remove("count_name");
                    }

                    // A row with no mubiao_id or an id of "0" is treated as new. Its key is
                    // removed before Insert, mubiao_membernumbe defaults to 0, and the returned id
                    // is stored back in the row so the returned list carries it.
                    if (!item.ContainsKey("mubiao_id") || item["mubiao_id"].ToString() == "0")
                    {
                        if (item.ContainsKey("mubiao_id"))
                        {
                            item.Remove("mubiao_id");
                        }
                        if (!item.ContainsKey("mubiao_membernumbe"))
                        {
                            item["mubiao_membernumbe"] = 0;
                        }
                        item["mubiao_id"] = DALHelp.Insert(datas_index, item, "db_mubiao", "mubiao_id");

                    }
                    else
                    {
                        DALHelp.Update(datas_index, item, "db_mubiao", "mubiao_id");
                    }
                }


                th.TSCommit();
                checkReturn.code = 0;
                checkReturn.list = list;
                checkReturn.msg = "操作成功";
                // The log entry uses the first row's company and year. With an empty list, list[0]
                // throws here, and the catch block reports the system error.
                if(sessionid!="" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, list[0]["mubiao_company"].ToString(), loginInfo["login_id"].ToString(), "目标设置 " + list[0]["mubiao_year"].ToString(), "目标", loginInfo["login_store1"].ToString());

                }
                return checkReturn;
            }
            catch (Exception ex)
            {
                // Any exception is written to the system log and the transaction is rolled back.
                // Code -1 is returned instead of the exception being rethrown.
                CyriFen.Log.WriteSysLog(ex.ToString());
                th.TSRollback();
                checkReturn.code = -1;
                checkReturn.msg = "系统错误";
                return checkReturn;
            }
        }
    }
}
