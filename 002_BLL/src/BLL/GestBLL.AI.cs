/*
 * Provides the business methods for the AI prompt records in db_ai, plus one call to a
 * chat-completions endpoint. AIWhere turns a dictionary of filters into a parameterised where
 * clause. AIPage and AISelect combine that clause with a self-join that adds each row's parent
 * name as ai_namecate. The insert, delete and update methods check the session only when a session
 * id is given, write through the data helpers, and add an operation log entry afterwards. AIApi
 * does not touch the table: it posts one user message and collects the returned message objects
 * into the result list.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyriFen;
using SqlDao;
using Weixin;
using WxPayAPI;
using Sms;

namespace BLL
{
    public partial class GestBLL
    {
        /// <summary>
        /// Builds the filter for db_ai queries. Each recognised key appends a clause starting with
        /// " and" and, where a value is involved, adds a parameter with the same name, so wm.where
        /// and wm.para always match each other. A key that is absent, or whose value prints as an
        /// empty string, adds nothing. The exception is ai_parent, whose absence adds a default
        /// restriction.
        /// </summary>
        public static WhereModel AIWhere(Dictionary<string, object> whereObj)
        {
            WhereModel wm = new WhereModel();
            StringBuilder sblWhere = new StringBuilder();
            if (whereObj.ContainsKey("ai_company") && whereObj["ai_company"].ToString() != "")
            {
                // ai_company "-1" selects only the shared rows stored under -1. Any other value
                // selects the shared rows plus that company's own: 5 gives "ai_company=-1 or
                // ai_company=5". The parentheses keep that or from swallowing the clauses that
                // follow.
                if (whereObj["ai_company"].ToString() == "-1")
                {
                    sblWhere.Append(" and db_ai.ai_company=-1");
                }
                else
                {
                    sblWhere.Append(" and (db_ai.ai_company=-1 or db_ai.ai_company=@ai_company)");
                    wm.para.Add(DBHelper.CreateParameter("ai_company", DbType.Int32, whereObj["ai_company"]));
                }
            }
            // A missing or empty ai_parent restricts the result to ai_parent>=0. The literal "all"
            // removes the parent filter entirely. Any other value must match the parent id exactly
            // and is bound as Int32.
            if (whereObj.ContainsKey("ai_parent") && whereObj["ai_parent"].ToString() != "")
            {
                if(whereObj["ai_parent"].ToString() != "all")
                {
                    sblWhere.Append(" and db_ai.ai_parent=@ai_parent");
                    wm.para.Add(DBHelper.CreateParameter("ai_parent", DbType.Int32, whereObj["ai_parent"]));
                }
            }
            else
            {
                sblWhere.Append(" and db_ai.ai_parent>=0");
            }
            if (whereObj.ContainsKey("ai_isok") && whereObj["ai_isok"].ToString() != "")
            {
                sblWhere.Append(" and db_ai.ai_isok=@ai_isok");
                wm.para.Add(DBHelper.CreateParameter("ai_isok", DbType.Int16, whereObj["ai_isok"]));
            }
            // keyfield is concatenated into the SQL, so it must pass IsSafeField; the keyword
            // itself goes in as a parameter. keyfield must be present in whereObj whenever keyword
            // is non-empty, because it is indexed directly here.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"]))
            {
                // ai_name is matched as a substring with charindex (the keyword anywhere in the
                // name). Every other permitted field must equal the keyword exactly.
                if (whereObj["keyfield"].ToString() == "ai_name")
                {
                    sblWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    sblWhere.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // Every clause starts with " and", so a length above 5 means at least one clause was
            // added. The first four characters are dropped and "where" is inserted, so " and
            // db_ai.ai_isok=@ai_isok" becomes "where db_ai.ai_isok=@ai_isok". With no clause,
            // wm.where stays an empty string.
            if (sblWhere.Length > 5)
            {
                sblWhere.Remove(0, 4);
                sblWhere.Insert(0, "where");
            }
            wm.where = sblWhere.ToString();
            return wm;
        }
        /// <summary>
        /// 查询AI提问列表（分页）
        /// </summary>
        /// <returns></returns>
        public static PageModel AIPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel rem = new PageModel();
            ReturnModel rem2 = new ReturnModel();
            // An empty session id skips the authorization check, so the page is returned with no
            // login at all. A failed check copies its code and message into the page result and
            // returns before any query runs.
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem2 = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rem2.code != 0)
                {
                    rem.code = rem2.code;
                    rem.msg = rem2.msg;
                    return rem;
                }
            }
            WhereModel wm = AIWhere(whereObj);
            // db_ai is joined to itself. The alias db_aicate is the parent row, which gives every
            // record its parent's name as ai_namecate. Because the join is a left join, records
            // whose parent row does not exist are still returned, with a null ai_namecate.
            string fromStr = "db_ai with (nolock) left join db_ai as db_aicate with (nolock) on db_aicate.ai_id=db_ai.ai_parent";
            string columns = "db_ai.ai_id,db_ai.ai_company,db_ai.ai_name,db_ai.ai_content,db_ai.ai_order,db_ai.ai_isok,db_ai.ai_parent,db_aicate.ai_name as ai_namecate";
            string keyStr = "ai_id";
            string sumStr = "";
            Dictionary<string, string> otherField = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            // PageSelectBy runs the paged query with ai_id as the key column and the caller's
            // orderStr. Its PageIndex, RecordCount, rows and SumInfo are then copied into the
            // result. No sum columns are requested here.
            ph.PageSelectBy(wm.where, fromStr, columns, orderStr, otherField, keyStr, sumStr, wm.para.ToArray());
            rem.code = 0;
            rem.msg = "";
            rem.page = ph.PageIndex;
            rem.count = ph.RecordCount;
            rem.list = ph.rows;
            rem.data = ph.SumInfo;
            return rem;
        }
        /// <summary>
        /// 查询AI提问数据
        /// </summary>
        /// <returns></returns>
        public static ReturnModel AISelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
            }
            WhereModel wm = AIWhere(whereObj);
            string fromStr = "db_ai with (nolock) left join db_ai as db_aicate with (nolock) on db_aicate.ai_id=db_ai.ai_parent";
            string columns = "db_ai.ai_id,db_ai.ai_company,db_ai.ai_name,db_ai.ai_content,db_ai.ai_order,db_ai.ai_isok,db_ai.ai_parent,db_aicate.ai_name as ai_namecate";
            // Uses the same filter, join and columns as AIPage but returns every matching row in
            // orderStr order, without paging.
            rem.list = DALHelp.SelectBy(datas_index, wm.where, fromStr, columns, orderStr, wm.para.ToArray());
            rem.code = 0;
            rem.msg = "";
            return rem;
        }
        /// <summary>
        /// 查询单条AI提问
        /// </summary>
        /// <returns></returns>
        public static ReturnModel AIOne(int datas_index, int ai_id, string sessionid)
        {
            // Unlike the other AI methods, AIOne always calls CheckUserAuthorization, even when
            // the session id is empty.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            // The successful authorization result is reused as the return value; only its data is
            // replaced with the db_ai row found by ai_id, with all columns.
            rem.data = BLLHelp.SelectKey(datas_index, "ai_id", ai_id, "db_ai with (nolock)", "*");
            return rem;
        }
        /// <summary>
        /// 添加AI提问
        /// </summary>
        public static ReturnModel AIInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
            }
            try
            {
                // info is written to db_ai as given. The log line below also reads ai_company and
                // ai_name from it, so both keys are needed whenever a session is passed.
                DALHelp.Insert(datas_index, info, "db_ai");
                rem.code = 0;
                rem.msg = "操作成功";
                // The operation log is written only after the insert has succeeded and only for a
                // logged-in caller. loginInfo stays empty when no session id was passed, which
                // suppresses the entry.
                if (sessionid != "" && loginInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, info["ai_company"].ToString(), loginInfo["login_id"].ToString(), "添加AI提问 " + info["ai_name"].ToString(), "AI提问", loginInfo["login_store1"].ToString());
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 删除AI提问
        /// </summary>
        /// <returns></returns>
        public static ReturnModel AIDelete(int datas_index, string ai_id, string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
            }
            // The name and company are read before the delete because the row is gone afterwards
            // and the log message needs them. An id that finds nothing leaves curseInfo empty, and
            // the delete still runs without a log entry.
            Dictionary<string, object> curseInfo = DALHelp.SelectKey(datas_index, "ai_id", ai_id, "db_ai with (nolock)", "ai_name,ai_company");
            try
            {
                DALHelp.Delete(datas_index, "ai_id", ai_id, "db_ai");
                rem.code = 0;
                rem.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && curseInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, curseInfo["ai_company"].ToString(), loginInfo["login_id"].ToString(), "删除AI提问 " + curseInfo["ai_name"].ToString(), "AI提问", loginInfo["login_store1"].ToString());
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 修改AI提问
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel AIUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rem = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
            }
            // info must contain ai_id. The stored name and company are fetched first so that the
            // log can fall back to the old name when info does not change ai_name.
            Dictionary<string, object> curseInfo = DALHelp.SelectKey(datas_index, "ai_id", info["ai_id"].ToString(), "db_ai with (nolock)", "ai_name,ai_company");
            try
            {
                DALHelp.Update(datas_index, info, "db_ai", "ai_id");
                rem.code = 0;
                rem.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && curseInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, curseInfo["ai_company"].ToString(), loginInfo["login_id"].ToString(), "修改AI提问 " + (info.ContainsKey("ai_name") ? info["ai_name"] : curseInfo["ai_name"]).ToString(), "AI提问", loginInfo["login_store1"].ToString());
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 批量修改AI提问
        /// </summary>
        /// <returns></returns>
        public static ReturnModel AIUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            // Only the first record is read, for the log text "批量修改AI提问 <name>等<n>个". list must
            // hold at least one item with an ai_id, or this index throws before any update.
            Dictionary<string, object> curseInfo = DALHelp.SelectKey(datas_index, "ai_id", list[0]["ai_id"].ToString(), "db_ai with (nolock)", "ai_name,ai_company");
            // Success is decided by the row count Updates returns. Zero reports 操作失败 and writes no
            // log. The session is always checked here, even when it is empty.
            if (DALHelp.Updates(datas_index, list, "db_ai", "ai_id") > 0)
            {
                rem.code = 0;
                rem.msg = "操作成功";
                if (loginInfo.Count > 0 && curseInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, curseInfo["ai_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改AI提问 " + curseInfo["ai_name"].ToString() + "等" + list.Count.ToString() + "个", "AI提问", loginInfo["login_store1"].ToString());
            }
            else
            {
                rem.code = -1;
                rem.msg = "操作失败";
            }
            return rem;
        }
        // AI 接口地址: 配置 AIHost 可指向他处, 默认方舟的地址
        static readonly string aiHost = System.Configuration.ConfigurationManager.AppSettings["AIHost"] ?? "https://ark.cn-beijing.volces.com";
        /// <summary>
        /// AI接口请求
        /// </summary>
        /// <param name="message"></param>
        /// <returns></returns>
        public static ReturnModel AIApi(string message)
        {
            ReturnModel rem = new ReturnModel();
            try
            {
                string token = "YOUR_API_KEY";
                // The request is a POST of JSON to the chat-completions path under aiHost, with a
                // bearer Authorization header. The body has one message, role "user" with the
                // given content, plus the model name.
                string url = aiHost + "/api/v3/chat/completions";
                Dictionary<string, object> data = new Dictionary<string, object>();
                List<Dictionary<string, string>> messages = new List<Dictionary<string, string>>();
                messages.Add(new Dictionary<string, string>() { { "role", "user" }, { "content", message } });
                data["messages"] = messages;
                data["model"] = "YOUR_MODEL_ENDPOINT_ID";
                string json = JsonConvert.SerializeObject(data);
                NetHelper netHelper = new NetHelper();
                netHelper.Timeout = 300000;
                netHelper.Authorization = "Bearer " + token;
                netHelper.Url = url;
                netHelper.Method = NetHelper.RequestMethod.POST;
                netHelper.ContentType = "application/json";
                netHelper.PostData = json;
                string responsedata = netHelper.SendRequest();
                // A reply starting with "-1" or not mentioning "choices" is not parsed. In that
                // case, and whenever the choices key is missing after parsing, the method still
                // returns code 0 with nothing added to rem.list.
                if (!responsedata.StartsWith("-1") && responsedata.Contains("choices"))
                {
                    Dictionary<string, object> returndata = JsonConvert.DeserializeObject<Dictionary<string, object>>(responsedata);
                    if (returndata.ContainsKey("choices"))
                    {
                        // Newtonsoft leaves the nested choices array as a JArray inside the
                        // dictionary. ToString turns it back into JSON text so it can be read
                        // again as a list of dictionaries. The same round trip turns each choice's
                        // message object into the dictionary that is added to the list.
                        List<Dictionary<string, object>> choices = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(returndata["choices"].ToString());
                        foreach (Dictionary<string, object> data2 in choices)
                        {
                            Dictionary<string, object> returndata2 = JsonConvert.DeserializeObject<Dictionary<string, object>>(data2["message"].ToString());
                            ((List<Dictionary<string, object>>)rem.list).Add(returndata2);
                        }
                    }
                }
                rem.code = 0;
                rem.msg = "操作成功";
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
    }
}
