/*
 * Keeps WeChat mini-program live rooms, live goods, room-to-goods links and mini-shop goods in
 * step between the local tables db_live, db_livegoods, db_roomgoods and db_shopgoods and the
 * WeChat API. Most writes follow the same chain: an optional admin session is checked through
 * BLLBase against a permission bit, and the company is resolved with GestDao.CompanyById,
 * sometimes redirected through company_yt. Next, a token comes from WeixinBLL.GetCacheToken using
 * the company's appid and secret, the WeChat call's JSON reply is parsed, and the local row is
 * written only on success. Listings go through a *Where builder that produces SQL text plus
 * parameters, which PageHelp then pages. Results come back as ReturnModel or PageModel with code 0
 * for success and -1 for failure, with a message in msg.
 */
using Newtonsoft.Json;
using CyriFen;
using SqlDao;
using Weixin.Api;
using Weixin.Model;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BLL
{
    /// <summary>
    /// Every member is static and the class holds no fields, so calls share nothing except the
    /// database and the caches behind the helpers. datas_index is passed through to each helper;
    /// the direct calls to DBHelper.DBNList[datas_index] show that it selects the database
    /// connection.
    /// </summary>
    public class LiveBLL
    {
        // 检索字段只允许字段名形式
        private static bool IsSafeFieldName(string field)
        {
            // Accepts only non-empty names made of ASCII letters, digits, underscore, dot and
            // plus. For example, "live_name" or "db_live.live_name" passes, while a value
            // containing a space, comma or parenthesis fails. The Where builders rely on it
            // because keyfield is concatenated into the SQL text rather than bound. A rejected
            // keyfield makes them leave out the keyword filter instead of raising an error.
            return !string.IsNullOrEmpty(field) && Regex.IsMatch(field, @"^[A-Za-z0-9_.+]+$");
        }

        #region 小程序直播间
        // 小程序直播间列表条件
        public static WhereModel LiveWhere(Dictionary<string, object> whereObj)
        {
            // Each filter key that is present and has a non-empty string value appends an " and
            // ..." fragment. Most keys also add a matching parameter to whereModel.para. A key
            // whose value is the empty string counts as absent, so callers can send blank form
            // fields without narrowing the result.
            var whereModel = new WhereModel();
            StringBuilder whereSql = new StringBuilder();
            if (whereObj.ContainsKey("company") && whereObj["company"].ToString() != "")
            { whereSql.Append(" and live_company=@company"); whereModel.para.Add(DBHelper.CreateParameter("company", DbType.Int32, whereObj["company"])); }
            if (whereObj.ContainsKey("live_api") && whereObj["live_api"].ToString() != "")
            { whereSql.Append(" and live_api=@live_api"); whereModel.para.Add(DBHelper.CreateParameter("live_api", DbType.String, whereObj["live_api"])); }
            if (whereObj.ContainsKey("live_indexshow") && whereObj["live_indexshow"].ToString() != "")
            { whereSql.Append(" and live_indexshow=@live_indexshow"); whereModel.para.Add(DBHelper.CreateParameter("live_indexshow", DbType.Int16, whereObj["live_indexshow"])); }
            if (whereObj.ContainsKey("live_isok") && whereObj["live_isok"].ToString() != "")
            { whereSql.Append(" and live_isok=@live_isok"); whereModel.para.Add(DBHelper.CreateParameter("live_isok", DbType.Int16, whereObj["live_isok"])); }
            if (whereObj.ContainsKey("live_statu") && whereObj["live_statu"].ToString() != "")
            {
                // The literal "<3" is a range filter that needs no parameter. Any other value is
                // bound as Int16 for an exact match on live_statu.
                if (whereObj["live_statu"].ToString() == "<3")
                { whereSql.Append(" and live_statu<3"); }
                else
                { whereSql.Append(" and live_statu=@live_statu"); whereModel.para.Add(DBHelper.CreateParameter("live_statu", DbType.Int16, whereObj["live_statu"])); }
            }
            // live_idapi filters only on whether a WeChat room id exists. "<>" keeps rows with a
            // non-empty live_idapi and "=" keeps rows with an empty one. Any other value adds no
            // condition and no parameter.
            if (whereObj.ContainsKey("live_idapi") && whereObj["live_idapi"].ToString() != "")
            { if (whereObj["live_idapi"].ToString() == "<>") { whereSql.Append(" and live_idapi<>''"); } else if (whereObj["live_idapi"].ToString() == "=") { whereSql.Append(" and live_idapi=''"); } }
            // The keyword is bound as a parameter, but keyfield is spliced into the text. It is
            // read with the indexer, so keyfield must be present whenever keyword is non-empty,
            // and it must pass IsSafeFieldName. With keyfield "live_name" this produces " and
            // charindex(@keyword,live_name)>0", which is a substring match.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeFieldName(whereObj["keyfield"].ToString()))
            { whereSql.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0"); whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"])); }

            // Every fragment starts with " and", so the first four characters are cut and replaced
            // by "where". For example, " and live_company=@company and live_isok=@live_isok"
            // becomes "where live_company=@company and live_isok=@live_isok". With no active
            // filters the string stays empty and the listing is unfiltered.
            if (whereSql.Length > 5)
            {
                whereSql.Remove(0, 4);
                whereSql.Insert(0, "where");
            }
            whereModel.where = whereSql.ToString();
            return whereModel;
        }

        // 小程序直播间列表
        public static PageModel LivePage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Serves both admin screens, identified by sessionid, and mini-program callers,
            // identified by an appid key in whereObj. An empty sessionid skips the user check
            // entirely, so only the appid branch, if any, authorizes the call.
            var pageModel = new PageModel();
            var rm = new ReturnModel();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                var loginInfo = bllBase.loginInfo;

                // A non-zero code from CheckUserAuthorization is passed through unchanged.
                // Otherwise the user needs bit 32768 (2^15) set in login_quanxian3 or a non-zero
                // login_adminsuper.
                if (rm.code != 0) { pageModel.code = rm.code; pageModel.msg = rm.msg; return pageModel; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 32768) != 32768 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { pageModel.code = -1; pageModel.msg = "没有权限"; return pageModel; }
            }
            // When appid is present, the company filter comes from the authorized company record.
            // appid is then removed so LiveWhere never sees it. When company_jointype is 0 the
            // filter is redirected to company_yt, so the rooms listed are those stored under that
            // company.
            if (whereObj.ContainsKey("appid"))
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
                var json = bllBase.companyInfo;
                if (rm.code != 0)
                {
                    pageModel.code = rm.code;
                    pageModel.msg = rm.msg;
                    return pageModel;
                }
                whereObj.Remove("appid");
                whereObj["company"] = json["company_id"];
                if (Convert.ToInt16(json["company_jointype"]) == 0)
                {
                    whereObj["company"] = json["company_yt"];
                }
            }
            else if (whereObj.ContainsKey("company"))
            {
                // Without appid, an explicit company filter gets the same company_jointype
                // redirect through a direct lookup. This way admin and mini-program listings for a
                // jointype-0 company both read the rows filed under company_yt.
                var companyInfo = GestDao.CompanyById(datas_index, whereObj["company"].ToString(), true);
                if (Convert.ToInt16(companyInfo["company_jointype"]) == 0)
                {
                    whereObj["company"] = companyInfo["company_yt"];
                }
            }

            WhereModel whereModel = LiveWhere(whereObj);

            // The paging helper receives the table expression, the column list, the caller's order
            // string and live_id as the key field. orderDict and sumfield are left empty, and
            // pageModel.data receives whatever SumInfo the helper produces.
            string joinstr = "db_live with (nolock)";
            string selectstr = "live_company,live_id,live_idapi,live_api,live_name,live_username,live_startdate,live_enddate,live_statu,live_cover,live_share,live_indexshow,live_isok,live_wxid,live_order";
            string keyfield = "live_id";
            string sumfield = "";
            Dictionary<string, string> orderDict = new Dictionary<string, string>();

            // PageIndex and PageSize must be set before PageSelectBy runs. The page number
            // returned to the caller is read back from the helper after the query, not echoed from
            // the argument.
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(whereModel.where, joinstr, selectstr, orderStr, orderDict, keyfield, sumfield, whereModel.para.ToArray());

            pageModel.code = 0;
            pageModel.msg = "";
            pageModel.page = pageHelp.PageIndex;
            pageModel.count = pageHelp.RecordCount;
            pageModel.list = pageHelp.rows;
            pageModel.data = pageHelp.SumInfo;

            return pageModel;
        }

        // 小程序直播间单条数据
        public static ReturnModel LiveOne(int datas_index, int live_id)
        {
            // Performs no authorization. The room row is left-joined to db_member on live_member
            // to add member_name and member_face. It is returned in rm.data with code 0 whatever
            // the lookup finds.
            var rm = new ReturnModel();
            rm.code = 0;
            rm.msg = "";
            rm.data = BLLHelp.SelectKey(datas_index, "live_id", live_id, "db_live with (nolock) left join db_member with (nolock) on member_id=live_member", "db_live.*,member_name,member_face");

            return rm;
        }

        // 小程序直播间添加
        public static ReturnModel LiveInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Creates the room on WeChat first and stores the local row only after WeChat returns
            // a roomId. When a session is given, it requires bit 65536 (2^16) or super admin.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            // An empty sessionid skips authorization and leaves loginInfo empty. Later, that
            // emptiness suppresses the operation log entry.
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 65536) != 65536 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }
            try
            {
                // If company_jointype is 0, both info["live_company"] and the credentials switch
                // to the company in company_yt. The room is therefore created with that company's
                // appid and stored under its id.
                var companyInfo = GestDao.CompanyById(datas_index, info["live_company"].ToString(), true);
                if (Convert.ToInt16(companyInfo["company_jointype"]) == 0) { info["live_company"] = companyInfo["company_yt"]; companyInfo = GestDao.CompanyById(datas_index, companyInfo["company_yt"].ToString(), true); }
                string appid = companyInfo["company_appid"].ToString();
                string secret = companyInfo["company_secret"].ToString();
                // One cached token, obtained from appid and secret, serves all three image uploads
                // and the create call below.
                string gettoken = WeixinBLL.GetCacheToken(appid, secret);
                // 分享图片上传获取 media_id
                string livemediaid = NewsApi.GetJsonValue(NewsApi.UploadMedia(gettoken, "image", "\\Upload\\" + info["live_company"].ToString() + "\\live\\" + info["live_share"].ToString()), "media_id");
                // 背景图片上传获取 media_id
                string covermediaid = NewsApi.GetJsonValue(NewsApi.UploadMedia(gettoken, "image", "\\Upload\\" + info["live_company"].ToString() + "\\live\\" + info["live_cover"].ToString()), "media_id");
                // 头图图片上传获取 media_id
                string feedsmediaid = NewsApi.GetJsonValue(NewsApi.UploadMedia(gettoken, "image", "\\Upload\\" + info["live_company"].ToString() + "\\live\\" + info["live_feeds"].ToString()), "media_id");

                // Each upload reads the image from \Upload\{company}\live\{file}, using the
                // possibly redirected company, and GetJsonValue pulls out media_id. The ids are
                // added with Dictionary.Add, so if info already carries one of these keys an
                // ArgumentException is thrown. The catch then turns it into "系统错误".
                info.Add("live_sharemedia", livemediaid);
                info.Add("live_covermedia", covermediaid);
                info.Add("live_feedsmedia", feedsmediaid);
                // The reply is parsed as a JSON object, and the presence of roomId alone signals
                // success. The room id is written to live_idapi, and qrcode_url, when present, is
                // returned in rm.attr. Otherwise the raw reply text becomes rm.msg and no row is
                // inserted.
                string liveStr = WeixinBLL.LiveInsert(info, gettoken);
                var reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(liveStr);
                if (reDict.ContainsKey("roomId"))
                {
                    info["live_idapi"] = reDict["roomId"];
                    if (reDict.ContainsKey("qrcode_url")) { rm.attr = reDict["qrcode_url"].ToString(); }
                }
                else
                {
                    rm.code = -1;
                    rm.msg = liveStr;
                    return rm;
                }
                // The insert runs only after the remote create has succeeded. The log entry, which
                // uses the possibly redirected company, is written only when a session was
                // checked.
                DALHelp.Insert(datas_index, info, "db_live");
                if (loginInfo.Count > 0) { LoginBLL.RiziInsert(datas_index, 1, info["live_company"].ToString(), loginInfo["login_id"].ToString(), "添加直播间 " + info["live_name"].ToString(), "直播间", "0"); }
                rm.code = 0;
                rm.msg = "操作成功";
            }
            catch (Exception ex)
            {
                // Any exception is logged with its full text and reported to the caller only as
                // "系统错误". This includes a missing key in info or in the company data, an upload
                // failure, or a JSON parse error.
                Log.WriteSysLog("LiveBLL_LiveInsert" + ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
            }

            return rm;
        }

        // 小程序直播间删除
        public static ReturnModel LiveDelete(int datas_index, int live_id, string sessionid)
        {
            // Requires bit 131072 (2^17) or super admin when a session is given. The room's name,
            // WeChat id and company are read before the try block, so they are still available for
            // the log entry after the row is gone.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 131072) != 131072 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }

            var liveInfo = DALHelp.SelectKey(datas_index, "live_id", live_id, "db_live with (nolock)", "live_name,live_idapi,live_company");
            try
            {
                // Only the credentials follow the company_jointype redirect here. The log entry
                // below still records the room's own live_company.
                var companyInfo = GestDao.CompanyById(datas_index, liveInfo["live_company"].ToString(), true);
                if (Convert.ToInt16(companyInfo["company_jointype"]) == 0) { companyInfo = GestDao.CompanyById(datas_index, companyInfo["company_yt"].ToString(), true); }
                string appid = companyInfo["company_appid"].ToString();
                string secret = companyInfo["company_secret"].ToString();
                string gettoken = WeixinBLL.GetCacheToken(appid, secret);

                string deleteStr = WeixinBLL.LiveDelete(liveInfo["live_idapi"].ToString(), gettoken);

                // The local delete follows the WeChat delete call. The log entry needs both a
                // checked session and a non-empty liveInfo.
                DALHelp.Delete(datas_index, "live_id", live_id, "db_live");
                if (loginInfo.Count > 0 && liveInfo.Count > 0) { LoginBLL.RiziInsert(datas_index, 1, liveInfo["live_company"].ToString(), loginInfo["login_id"].ToString(), "删除直播间 " + liveInfo["live_name"].ToString(), "直播间", "0"); }
                rm.code = 0;
                rm.msg = "操作成功";
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("LiveBLL_LiveDelete" + ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
            }

            return rm;
        }

        // 小程序直播间更新
        public static ReturnModel LiveUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Changes the local row only and makes no WeChat call. Company and name are read
            // beforehand, keyed by info["live_id"], which must be present. This way the log
            // describes the room as it was before the change.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 65536) != 65536 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }
            var liveInfo = DALHelp.SelectKey(datas_index, "live_id", info["live_id"].ToString(), "db_live with (nolock)", "live_company,live_name");
            // DALHelp.Update reports success as a bool. false maps to "操作失败" and no log entry is
            // written.
            if (DALHelp.Update(datas_index, info, "db_live", "live_id"))
            {
                rm.code = 0;
                rm.msg = "操作成功";
                if (loginInfo.Count > 0 && liveInfo.Count > 0) { LoginBLL.RiziInsert(datas_index, 1, liveInfo["live_company"].ToString(), loginInfo["login_id"].ToString(), "修改直播间 " + liveInfo["live_name"].ToString(), "直播间", "0"); }
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }
            return rm;
        }

        // 获取微信直播间
        public static ReturnModel LiveWXGet(int datas_index, string company, string sessionid)
        {
            // Copies room state from WeChat into existing local rows. With a session it requires
            // bit 65536 or super admin.
            var rm = new ReturnModel();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                var loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 65536) != 65536 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }
            // Candidates are only 'wx' rooms of this company whose live_statu is below 3 or equal
            // to 6. If there are none, the method returns -1 with "无需获取" without contacting
            // WeChat. The company is used exactly as passed, with no company_jointype redirect.
            var hdtList = DALHelp.Selects(datas_index, "select live_idapi,live_id from db_live where live_company=@company and live_api=@live_api and (live_statu<3 or live_statu=6)"
                , DBHelper.CreateParameter("company", DbType.Int32, company), DBHelper.CreateParameter("live_api", DbType.String, "wx"));
            if (hdtList.Count == 0)
            {
                rm.code = -1;
                rm.msg = "无需获取";
                return rm;
            }

            try
            {
                // WeixinBLL.GetLive takes the company id rather than a token. Success requires
                // errcode to equal "0". room_info is then serialized back to text and re-parsed
                // into a list of dictionaries.
                string liveStr = WeixinBLL.GetLive(datas_index, company);

                Dictionary<string, object> reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(liveStr);
                if (reDict.ContainsKey("errcode") && reDict["errcode"].ToString() == "0")
                {
                    var listapi = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(reDict["room_info"].ToString());

                    for (int i = 0; i < listapi.Count; i++)
                    {
                        // WeChat live_status codes 101 to 107 map to local values "1" to "7" by
                        // their last digit, so 103 becomes "3". Any other code keeps the default
                        // "1".
                        string live_statu = "1";
                        string statu = listapi[i]["live_status"].ToString();
                        switch (statu)
                        {
                            case "101": live_statu = "1"; break;
                            case "102": live_statu = "2"; break;
                            case "103": live_statu = "3"; break;
                            case "104": live_statu = "4"; break;
                            case "105": live_statu = "5"; break;
                            case "106": live_statu = "6"; break;
                            case "107": live_statu = "7"; break;
                        }
                        // start_time and end_time go through Utils.ConvertStringToDateTime and are
                        // stored as "yyyy-MM-dd HH:mm:ss" text.
                        var live_startdate = Utils.ConvertStringToDateTime(listapi[i]["start_time"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");
                        var live_enddate = Utils.ConvertStringToDateTime(listapi[i]["end_time"].ToString()).ToString("yyyy-MM-dd HH:mm:ss");

                        var dict = new Dictionary<string, object>();
                        dict.Add("live_statu", live_statu);
                        dict.Add("live_username", listapi[i]["anchor_name"]);
                        dict.Add("live_name", listapi[i]["name"]);
                        dict.Add("live_startdate", live_startdate);
                        dict.Add("live_enddate", live_enddate);
                        // Each WeChat room is matched to a candidate row by comparing roomid with
                        // live_idapi as strings. Rooms with no matching candidate are skipped and
                        // never inserted. The updates run one by one outside any transaction, so
                        // an exception midway leaves earlier rooms already updated.
                        var resDict = hdtList.Find(a => a["live_idapi"].ToString() == listapi[i]["roomid"].ToString());
                        if (resDict != null && resDict.Count > 0)
                        {
                            dict.Add("live_id", resDict["live_id"]);
                            DALHelp.Update(datas_index, dict, "db_live", "live_id");
                        }
                    }
                }
                else { rm.code = -1; rm.msg = liveStr; return rm; }

                rm.code = 0;
                rm.msg = "操作成功";
            }
            catch (Exception ex)
            {
                // Unlike the other methods here, the full exception text is returned to the caller
                // in rm.msg, not only written to the log.
                Log.WriteSysLog("LiveBLL_LiveWXGet|" + ex.ToString());
                rm.code = -1;
                rm.msg = ex.ToString();
            }
            return rm;
        }

        // 小程序直播间更新List
        public static ReturnModel LiveUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            // Batch update of rooms keyed by live_id. Success means DALHelp.Updates reported a
            // count above zero, so an empty list yields "操作失败". No log entry is written even when
            // a session was checked.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 65536) != 65536 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }

            if (DALHelp.Updates(datas_index, list, "db_live", "live_id") > 0)
            {
                rm.code = 0;
                rm.msg = "操作成功";
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }

            return rm;
        }
        #endregion

        #region 小程序直播间直播商品
        // 小程序直播商品列表条件
        public static WhereModel LiveGoodsWhere(Dictionary<string, object> whereObj)
        {
            // Uses the same builder pattern as LiveWhere, applied to db_livegoods columns.
            // goods_cate belongs to db_goods, so this filter depends on the db_goods join that
            // LiveGoodsPage adds.
            var whereModel = new WhereModel();
            StringBuilder whereSql = new StringBuilder();
            if (whereObj.ContainsKey("livegoods_company") && whereObj["livegoods_company"].ToString() != "")
            { whereSql.Append(" and livegoods_company=@livegoods_company"); whereModel.para.Add(DBHelper.CreateParameter("livegoods_company", DbType.Int32, whereObj["livegoods_company"])); }
            if (whereObj.ContainsKey("livegoods_api") && whereObj["livegoods_api"].ToString() != "")
            { whereSql.Append(" and livegoods_api=@livegoods_api"); whereModel.para.Add(DBHelper.CreateParameter("livegoods_api", DbType.String, whereObj["livegoods_api"])); }
            if (whereObj.ContainsKey("livegoods_statu") && whereObj["livegoods_statu"].ToString() != "")
            { whereSql.Append(" and livegoods_statu=@livegoods_statu"); whereModel.para.Add(DBHelper.CreateParameter("livegoods_statu", DbType.Int16, whereObj["livegoods_statu"])); }
            if (whereObj.ContainsKey("livegoods_isok") && whereObj["livegoods_isok"].ToString() != "")
            { whereSql.Append(" and livegoods_isok=@livegoods_isok"); whereModel.para.Add(DBHelper.CreateParameter("livegoods_isok", DbType.Int16, whereObj["livegoods_isok"])); }
            if (whereObj.ContainsKey("goods_cate") && whereObj["goods_cate"].ToString() != "")
            { whereSql.Append(" and goods_cate=@goods_cate"); whereModel.para.Add(DBHelper.CreateParameter("goods_cate", DbType.Int32, whereObj["goods_cate"])); }
            // Has the same precondition as the room listing: keyfield must exist whenever keyword
            // is non-empty, and it must pass IsSafeFieldName or the keyword filter is dropped.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeFieldName(whereObj["keyfield"].ToString()))
            { whereSql.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0"); whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"])); }
            // live_id hides goods already linked to that room in db_roomgoods, leaving only goods
            // that can still be added to it. For example, live_id 7 excludes every
            // roomgoods_livegoods recorded with roomgoods_live 7.
            if (whereObj.ContainsKey("live_id") && whereObj["live_id"].ToString() != "")
            { whereSql.Append(" and livegoods_id not in (select roomgoods_livegoods from db_roomgoods with (nolock) where roomgoods_live=@live_id)"); whereModel.para.Add(DBHelper.CreateParameter("live_id", DbType.Int32, whereObj["live_id"])); }

            // The leading " and" is replaced by "where", exactly as in LiveWhere. An empty builder
            // leaves the listing unfiltered.
            if (whereSql.Length > 5)
            {
                whereSql.Remove(0, 4);
                whereSql.Insert(0, "where");
            }
            whereModel.where = whereSql.ToString();
            return whereModel;
        }

        // 小程序直播商品列表
        public static PageModel LiveGoodsPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Mirrors LivePage, including permission bit 32768, the appid branch and the
            // company_jointype redirect. The difference is that the resolved company goes into
            // livegoods_company.
            var pageModel = new PageModel();
            var rm = new ReturnModel();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                var loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { pageModel.code = rm.code; pageModel.msg = rm.msg; return pageModel; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 32768) != 32768 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { pageModel.code = -1; pageModel.msg = "没有权限"; return pageModel; }
            }
            if (whereObj.ContainsKey("appid"))
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");
                var json = bllBase.companyInfo;
                if (rm.code != 0)
                {
                    pageModel.code = rm.code;
                    pageModel.msg = rm.msg;
                    return pageModel;
                }
                whereObj.Remove("appid");
                whereObj["livegoods_company"] = json["company_id"];
                if (Convert.ToInt16(json["company_jointype"]) == 0)
                {
                    whereObj["livegoods_company"] = json["company_yt"];
                }
            }
            else if (whereObj.ContainsKey("livegoods_company"))
            {
                var companyInfo = GestDao.CompanyById(datas_index, whereObj["livegoods_company"].ToString(), true);
                if (Convert.ToInt16(companyInfo["company_jointype"]) == 0)
                {
                    whereObj["livegoods_company"] = companyInfo["company_yt"];
                }
            }

            WhereModel whereModel = LiveGoodsWhere(whereObj);

            // db_goods is left-joined on livegoods_goods so the goods_cate condition from
            // LiveGoodsWhere can resolve. Only db_livegoods columns are selected.
            string joinstr = "db_livegoods with (nolock) left join db_goods with (nolock) on goods_id=livegoods_goods";
            string selectstr = "livegoods_company,livegoods_id,livegoods_idapi,livegoods_api,livegoods_name,livegoods_statu,livegoods_pic,livegoods_isok,livegoods_url,livegoods_pricetype,livegoods_price,livegoods_price2";
            string keyfield = "livegoods_id";
            string sumfield = "";
            Dictionary<string, string> orderDict = new Dictionary<string, string>();

            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(whereModel.where, joinstr, selectstr, orderStr, orderDict, keyfield, sumfield, whereModel.para.ToArray());

            pageModel.code = 0;
            pageModel.msg = "";
            pageModel.page = pageHelp.PageIndex;
            pageModel.count = pageHelp.RecordCount;
            pageModel.list = pageHelp.rows;
            pageModel.data = pageHelp.SumInfo;

            return pageModel;
        }

        // 小程序直播商品单条数据
        public static ReturnModel LiveGoodsOne(int datas_index, int livegoods_id)
        {
            // Performs no authorization and returns every column of the goods row in rm.data with
            // code 0.
            var rm = new ReturnModel();
            rm.code = 0;
            rm.msg = "";
            rm.data = BLLHelp.SelectKey(datas_index, "livegoods_id", livegoods_id, "db_livegoods with (nolock)", "*");

            return rm;
        }

        // 小程序直播商品添加
        public static ReturnModel LiveGoodsInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Registers a good with WeChat, then stores it locally. With a session it requires bit
            // 524288 (2^19) or super admin, the same bit most goods writes in this class check.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 524288) != 524288 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }

            try
            {
                // As in LiveInsert, company_jointype 0 redirects both the stored livegoods_company
                // and the credentials to company_yt. The picture is uploaded from the live folder
                // of the resulting company.
                var companyInfo = GestDao.CompanyById(datas_index, info["livegoods_company"].ToString(), true);
                if (Convert.ToInt16(companyInfo["company_jointype"]) == 0) { info["livegoods_company"] = companyInfo["company_yt"]; companyInfo = GestDao.CompanyById(datas_index, companyInfo["company_yt"].ToString(), true); }
                string appid = companyInfo["company_appid"].ToString();
                string secret = companyInfo["company_secret"].ToString();
                string gettoken = WeixinBLL.GetCacheToken(appid, secret);

                string livemediaid = NewsApi.GetJsonValue(NewsApi.UploadMedia(gettoken, "image", "\\Upload\\" + info["livegoods_company"].ToString() + "\\live\\" + info["livegoods_pic"].ToString()), "media_id");
                info.Add("livegoods_picmedia", livemediaid);
                // Success is signalled by goodsId in the reply, and goodsId and auditId become
                // livegoods_idapi and livegoods_idaudit. auditId is read with the indexer, so a
                // reply containing goodsId but no auditId throws and ends in "系统错误".
                string livegoodsStr = WeixinBLL.LiveGoodsInsert(info, gettoken);
                var reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(livegoodsStr);
                if (reDict.ContainsKey("goodsId"))
                {
                    info["livegoods_idapi"] = reDict["goodsId"];
                    info["livegoods_idaudit"] = reDict["auditId"];
                }
                else
                {
                    rm.code = -1;
                    rm.msg = livegoodsStr;
                    return rm;
                }
                DALHelp.Insert(datas_index, info, "db_livegoods");
                if (loginInfo.Count > 0) { LoginBLL.RiziInsert(datas_index, 1, info["livegoods_company"].ToString(), loginInfo["login_id"].ToString(), "添加直播商品 " + info["livegoods_name"].ToString(), "直播商品", "0"); }
                rm.code = 0;
                rm.msg = "操作成功";
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("LiveBLL_LiveGoodsInsert" + ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
            }

            return rm;
        }

        // 小程序直播商品删除
        public static ReturnModel LiveGoodsDelete(int datas_index, int livegoods_id, string sessionid)
        {
            // With a session it requires bit 1048576 (2^20) or super admin. The stored company is
            // used as is, with no company_jointype redirect. The local row is deleted only after
            // WeChat returns errcode "0"; otherwise the raw reply is returned and the row stays.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 1048576) != 1048576 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }
            var liveinfo = DALHelp.SelectKey(datas_index, "livegoods_id", livegoods_id, "db_livegoods with (nolock)", "livegoods_name,livegoods_company,livegoods_idapi");
            try
            {
                var companyInfo = GestDao.CompanyById(datas_index, liveinfo["livegoods_company"].ToString(), true);
                string appid = companyInfo["company_appid"].ToString();
                string secret = companyInfo["company_secret"].ToString();
                string gettoken = WeixinBLL.GetCacheToken(appid, secret);

                string livegoodsStr = WeixinBLL.LiveGoodsDelete(liveinfo["livegoods_idapi"].ToString(), gettoken);
                var reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(livegoodsStr);
                if (reDict.ContainsKey("errcode") && reDict["errcode"].ToString() == "0")
                {
                    DALHelp.Delete(datas_index, "livegoods_id", livegoods_id, "db_livegoods");
                }
                else
                {
                    rm.code = -1;
                    rm.msg = livegoodsStr;
                    return rm;
                }
                if (loginInfo.Count > 0 && liveinfo.Count > 0) { LoginBLL.RiziInsert(datas_index, 1, liveinfo["livegoods_company"].ToString(), loginInfo["login_id"].ToString(), "删除直播商品 " + liveinfo["livegoods_name"].ToString(), "直播商品", "0"); }
                rm.code = 0;
                rm.msg = "操作成功";
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("LiveBLL_LiveGoodsDelete" + ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
            }
            return rm;
        }

        // 小程序直播商品更新
        public static ReturnModel LiveGoodsUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // The stored row decides whether WeChat is involved. Only when livegoods_statu is "2"
            // is the change pushed, with the stored livegoods_idapi copied into info first.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 524288) != 524288 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }
            var liveinfo = DALHelp.SelectKey(datas_index, "livegoods_id", info["livegoods_id"].ToString(), "db_livegoods with (nolock)", "livegoods_company,livegoods_name,livegoods_statu,livegoods_idapi");
            if (liveinfo["livegoods_statu"].ToString() == "2")
            {
                var companyInfo = GestDao.CompanyById(datas_index, liveinfo["livegoods_company"].ToString(), true);
                string appid = companyInfo["company_appid"].ToString();
                string secret = companyInfo["company_secret"].ToString();
                string gettoken = WeixinBLL.GetCacheToken(appid, secret);

                info["livegoods_idapi"] = liveinfo["livegoods_idapi"];
                string livegoodsStr = WeixinBLL.LiveGoodsUpdate(info, gettoken);
                var reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(livegoodsStr);
                // A non-zero errcode from WeChat is only written to the system log. The local
                // update below runs either way.
                if (reDict.ContainsKey("errcode") && reDict["errcode"].ToString() == "0")
                { }
                else
                { Log.WriteSysLog("LiveBLL_LiveGoodsUpdate|" + livegoodsStr); }
            }

            // info["livegoods_id"] must be present as the key. For status "2" goods, info also
            // carries the stored livegoods_idapi copied above.
            if (DALHelp.Update(datas_index, info, "db_livegoods", "livegoods_id"))
            {
                rm.code = 0;
                rm.msg = "操作成功";
                if (loginInfo.Count > 0 && liveinfo.Count > 0) { LoginBLL.RiziInsert(datas_index, 1, liveinfo["livegoods_company"].ToString(), loginInfo["login_id"].ToString(), "修改直播商品 " + liveinfo["livegoods_name"].ToString(), "直播商品", "0"); }
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }
            return rm;
        }

        // 小程序直播商品审核状态
        public static ReturnModel LiveGoodsStatu(int datas_index, string company, List<string> goodsList, string sessionid)
        {
            // Refreshes audit status for a list of WeChat goods ids with a single API call. With a
            // session it requires bit 524288 or super admin.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 524288) != 524288 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }
            try
            {
                // company itself is reassigned to company_yt for jointype 0. This lets the update
                // below target the rows stored under that company, matching where LiveGoodsInsert
                // put them.
                var companyInfo = GestDao.CompanyById(datas_index, company, true);
                if (Convert.ToInt16(companyInfo["company_jointype"]) == 0) { company = companyInfo["company_yt"].ToString(); companyInfo = GestDao.CompanyById(datas_index, companyInfo["company_yt"].ToString(), true); }
                string appid = companyInfo["company_appid"].ToString();
                string secret = companyInfo["company_secret"].ToString();
                string gettoken = WeixinBLL.GetCacheToken(appid, secret);

                string livegoodsStr = WeixinBLL.LiveGoodsStatu(goodsList, gettoken);
                var reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(livegoodsStr);
                if (reDict.ContainsKey("errcode") && reDict["errcode"].ToString() == "0")
                {
                    // Each returned item's audit_status is written to livegoods_statu for the row
                    // whose livegoods_idapi equals goods_id within this company. Ids with no local
                    // row update nothing.
                    var listapi = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(reDict["goods"].ToString());

                    for (int i = 0; i < listapi.Count; i++)
                    {
                        DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_livegoods set livegoods_statu=@livegoods_statu where livegoods_idapi=@livegoods_idapi and livegoods_company=@company", DBHelper.CreateParameter("livegoods_statu", DbType.Int16, listapi[i]["audit_status"]), DBHelper.CreateParameter("livegoods_idapi", DbType.String, listapi[i]["goods_id"]), DBHelper.CreateParameter("company", DbType.Int32, company));
                    }
                }
                else { rm.code = -1; rm.msg = livegoodsStr; return rm; }

                rm.code = 0;
                rm.msg = "操作成功";
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("LiveBLL_LiveGoodsStatu|" + ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
            }

            return rm;
        }

        // 获取微信直播商品
        public static ReturnModel LiveGoodsWXGet(int datas_index, string company, string sessionid)
        {
            // Imports the company's goods list from WeChat, using the company as passed. There is
            // no try block, so a JSON or missing-key error propagates to the caller.
            var rm = new ReturnModel();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                var loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 524288) != 524288 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }

            string liveStr = WeixinBLL.GetLiveGoods(datas_index, company);

            Dictionary<string, object> reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(liveStr);
            if (reDict.ContainsKey("errcode") && reDict["errcode"].ToString() == "0")
            {
                // The local 'wx' goods of the company are loaded only after a successful reply, so
                // that each goodsId can be matched against livegoods_idapi.
                var hdtList = DALHelp.Selects(datas_index, "select livegoods_idapi,livegoods_id from db_livegoods where livegoods_company=@company and livegoods_api=@livegoods_api"
                    , DBHelper.CreateParameter("company", DbType.Int32, company), DBHelper.CreateParameter("livegoods_api", DbType.String, "wx"));

                var listapi = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(reDict["goods"].ToString());

                for (int i = 0; i < listapi.Count; i++)
                {
                    var dict = new Dictionary<string, object>();
                    dict.Add("livegoods_name", listapi[i]["name"]);
                    dict.Add("livegoods_pricetype", listapi[i]["priceType"]);
                    dict.Add("livegoods_price", listapi[i]["price"]);
                    dict.Add("livegoods_price2", listapi[i]["price2"]);
                    dict.Add("livegoods_url", listapi[i]["url"]);
                    // Matched goods get their name, price type, both prices and url refreshed.
                    // Unmatched goods are inserted with statu 0, isok 1, the WeChat coverImgUrl as
                    // picture, empty audit and media ids, and livegoods_goods 0. The lookup list
                    // is not reloaded during the loop.
                    var resDict = hdtList.Find(a => a["livegoods_idapi"].ToString() == listapi[i]["goodsId"].ToString());
                    if (resDict != null && resDict.Count > 0)
                    {
                        dict.Add("livegoods_id", resDict["livegoods_id"]);
                        DALHelp.Update(datas_index, dict, "db_livegoods", "livegoods_id");
                    }
                    else
                    {
                        dict.Add("livegoods_statu", 0);
                        dict.Add("livegoods_pic", listapi[i]["coverImgUrl"]);
                        dict.Add("livegoods_api", "wx");
                        dict.Add("livegoods_idapi", listapi[i]["goodsId"]);
                        dict.Add("livegoods_idaudit", "");
                        dict.Add("livegoods_company", company);
                        dict.Add("livegoods_isok", 1);
                        dict.Add("livegoods_picmedia", "");
                        dict.Add("livegoods_goods", 0);
                        DALHelp.Insert(datas_index, dict, "db_livegoods");
                    }
                }
            }
            else { rm.code = -1; rm.msg = liveStr; return rm; }

            rm.code = 0;
            rm.msg = "操作成功";
            return rm;
        }

        // 小程序直播商品更新List
        public static ReturnModel LiveGoodsUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            // Batch update keyed by livegoods_id with bit 524288. A zero count, including one from
            // an empty list, yields "操作失败", and no log entry is written.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 524288) != 524288 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }

            if (DALHelp.Updates(datas_index, list, "db_livegoods", "livegoods_id") > 0)
            {
                rm.code = 0;
                rm.msg = "操作成功";
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }

            return rm;
        }
        #endregion

        #region 小程序直播房间商品
        // 小程序直播房间商品列表条件
        public static WhereModel RoomGoodsWhere(Dictionary<string, object> whereObj)
        {
            // Supports only company and roomgoods_live filters, each bound as a parameter. The "
            // and" trimming is the same as in the other builders.
            var whereModel = new WhereModel();
            StringBuilder whereSql = new StringBuilder();
            if (whereObj.ContainsKey("company") && whereObj["company"].ToString() != "")
            { whereSql.Append(" and roomgoods_company=@company"); whereModel.para.Add(DBHelper.CreateParameter("company", DbType.Int32, whereObj["company"])); }
            if (whereObj.ContainsKey("roomgoods_live") && whereObj["roomgoods_live"].ToString() != "")
            { whereSql.Append(" and roomgoods_live=@roomgoods_live"); whereModel.para.Add(DBHelper.CreateParameter("roomgoods_live", DbType.Int16, whereObj["roomgoods_live"])); }

            if (whereSql.Length > 5)
            {
                whereSql.Remove(0, 4);
                whereSql.Insert(0, "where");
            }
            whereModel.where = whereSql.ToString();
            return whereModel;
        }

        // 小程序直播房间商品列表
        public static PageModel RoomGoodsPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr)
        {
            // Performs no session or permission check. Lists room-goods links keyed by
            // roomgoods_id and takes their display fields from the joined db_livegoods row.
            var pageModel = new PageModel();
            var rm = new ReturnModel();

            WhereModel whereModel = RoomGoodsWhere(whereObj);

            string joinstr = "db_roomgoods with (nolock) left join db_livegoods with (nolock) on livegoods_id=roomgoods_livegoods";
            string selectstr = "roomgoods_company,roomgoods_id,livegoods_name,livegoods_statu,livegoods_pic,livegoods_isok,livegoods_url,livegoods_pricetype,livegoods_price,livegoods_price2";
            string keyfield = "roomgoods_id";
            string sumfield = "";
            Dictionary<string, string> orderDict = new Dictionary<string, string>();

            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(whereModel.where, joinstr, selectstr, orderStr, orderDict, keyfield, sumfield, whereModel.para.ToArray());

            pageModel.code = 0;
            pageModel.msg = "";
            pageModel.page = pageHelp.PageIndex;
            pageModel.count = pageHelp.RecordCount;
            pageModel.list = pageHelp.rows;
            pageModel.data = pageHelp.SumInfo;

            return pageModel;
        }

        // 小程序直播房间商品add
        public static ReturnModel RoomGoodsInsert(int datas_index, string company, string live_id, string live_idapi, List<Dictionary<string, object>> list)
        {
            // Attaches goods to a WeChat room, with no authorization check in this method. Each
            // list entry must carry livegoods_id and livegoods_idapi, and live_idapi is the WeChat
            // room id.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            try
            {
                var companyInfo = GestDao.CompanyById(datas_index, company, true);
                // Only the credentials follow the company_jointype redirect. The link rows keep
                // the company exactly as passed.
                if (Convert.ToInt16(companyInfo["company_jointype"]) == 0) { companyInfo = GestDao.CompanyById(datas_index, companyInfo["company_yt"].ToString(), true); }
                string appid = companyInfo["company_appid"].ToString();
                string secret = companyInfo["company_secret"].ToString();
                string gettoken = WeixinBLL.GetCacheToken(appid, secret);
                List<Dictionary<string, object>> roomGoodsList = new List<Dictionary<string, object>>();
                List<string> goodsIds = new List<string>();
                // Builds two parallel collections in one pass: local link rows for db_roomgoods
                // and the WeChat goods ids. For example, three entries give three link rows and a
                // three-element goodsIds list, sent in one call.
                for (int i = 0; i < list.Count; i++)
                {
                    var info = new Dictionary<string, object>();
                    info.Add("roomgoods_company", company);
                    info.Add("roomgoods_livegoods", list[i]["livegoods_id"]);
                    info.Add("roomgoods_live", live_id);
                    roomGoodsList.Add(info);
                    goodsIds.Add(list[i]["livegoods_idapi"].ToString());
                }
                // The links are bulk-inserted with DALHelp.Inserts only after WeChat returns
                // errcode "0". Otherwise the raw reply is returned and nothing is stored.
                string liveGoodsStr = WeixinBLL.RoomGoodsInsert(goodsIds, live_idapi, gettoken);
                var reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(liveGoodsStr);
                if (reDict.ContainsKey("errcode") && reDict["errcode"].ToString() == "0")
                {

                }
                else
                {
                    rm.code = -1;
                    rm.msg = liveGoodsStr;
                    return rm;
                }
                DALHelp.Inserts(datas_index, roomGoodsList, "db_roomgoods");
                rm.code = 0;
                rm.msg = "操作成功";
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("LiveBLL_RoomGoodsInsert" + ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
            }

            return rm;
        }

        // 小程序直播房间商品删除
        public static ReturnModel RoomGoodsDelete(int datas_index, int roomgoods_id)
        {
            // Removes only the local link, with no WeChat call and no permission check, and always
            // reports success.
            var rm = new ReturnModel();
            DALHelp.Delete(datas_index, "roomgoods_id", roomgoods_id, "db_roomgoods");

            rm.code = 0;
            rm.msg = "操作成功";
            return rm;
        }
        #endregion

        #region 小商店商品
        // 小商店商品列表条件
        public static WhereModel ShopGoodsWhere(Dictionary<string, object> whereObj)
        {
            // Uses the same builder pattern for db_shopgoods. shopgoods_member narrows the list to
            // one member's copies, and the keyword filter has the same keyfield precondition as
            // the other builders.
            var whereModel = new WhereModel();
            StringBuilder whereSql = new StringBuilder();
            if (whereObj.ContainsKey("shopgoods_company") && whereObj["shopgoods_company"].ToString() != "")
            { whereSql.Append(" and shopgoods_company=@shopgoods_company"); whereModel.para.Add(DBHelper.CreateParameter("shopgoods_company", DbType.Int32, whereObj["shopgoods_company"])); }
            if (whereObj.ContainsKey("shopgoods_member") && whereObj["shopgoods_member"].ToString() != "")
            { whereSql.Append(" and shopgoods_member=@shopgoods_member"); whereModel.para.Add(DBHelper.CreateParameter("shopgoods_member", DbType.Int32, whereObj["shopgoods_member"])); }
            if (whereObj.ContainsKey("shopgoods_isok") && whereObj["shopgoods_isok"].ToString() != "")
            { whereSql.Append(" and shopgoods_isok=@shopgoods_isok"); whereModel.para.Add(DBHelper.CreateParameter("shopgoods_isok", DbType.Int16, whereObj["shopgoods_isok"])); }
            if (whereObj.ContainsKey("shopgoods_statu") && whereObj["shopgoods_statu"].ToString() != "")
            { whereSql.Append(" and shopgoods_statu=@shopgoods_statu"); whereModel.para.Add(DBHelper.CreateParameter("shopgoods_statu", DbType.Int16, whereObj["shopgoods_statu"])); }
            if (whereObj.ContainsKey("goods_cate") && whereObj["goods_cate"].ToString() != "")
            { whereSql.Append(" and goods_cate=@goods_cate"); whereModel.para.Add(DBHelper.CreateParameter("goods_cate", DbType.Int32, whereObj["goods_cate"])); }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeFieldName(whereObj["keyfield"].ToString()))
            { whereSql.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0"); whereModel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"])); }

            if (whereSql.Length > 5)
            {
                whereSql.Remove(0, 4);
                whereSql.Insert(0, "where");
            }
            whereModel.where = whereSql.ToString();
            return whereModel;
        }

        // 小商店商品列表
        public static PageModel ShopGoodsPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Like LivePage, it checks bit 32768. However, the appid branch uses company_id
            // directly with no company_jointype redirect, and an explicit shopgoods_company filter
            // is not redirected either.
            var pageModel = new PageModel();
            var rm = new ReturnModel();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                var loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { pageModel.code = rm.code; pageModel.msg = rm.msg; return pageModel; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 32768) != 32768 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { pageModel.code = -1; pageModel.msg = "没有权限"; return pageModel; }
            }
            if (whereObj.ContainsKey("appid"))
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckCompanyAuthorization(whereObj["appid"].ToString(), "");

                var json = bllBase.companyInfo;
                if (rm.code != 0)
                {
                    pageModel.code = rm.code;
                    pageModel.msg = rm.msg;
                    return pageModel;
                }
                whereObj.Remove("appid");
                whereObj["shopgoods_company"] = json["company_id"];
            }

            WhereModel whereModel = ShopGoodsWhere(whereObj);

            string joinstr = "db_shopgoods with (nolock)";
            string selectstr = "shopgoods_company,shopgoods_id,shopgoods_idapi,shopgoods_name,shopgoods_pic,shopgoods_isok,shopgoods_statu,shopgoods_url,shopgoods_price,shopgoods_price2,shopgoods_member";
            string keyfield = "shopgoods_id";
            string sumfield = "";
            Dictionary<string, string> orderDict = new Dictionary<string, string>();

            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(whereModel.where, joinstr, selectstr, orderStr, orderDict, keyfield, sumfield, whereModel.para.ToArray());

            pageModel.code = 0;
            pageModel.msg = "";
            pageModel.page = pageHelp.PageIndex;
            pageModel.count = pageHelp.RecordCount;
            pageModel.list = pageHelp.rows;
            pageModel.data = pageHelp.SumInfo;

            return pageModel;
        }

        // 小商店商品单条数据
        public static ReturnModel ShopGoodsOne(int datas_index, int shopgoods_id)
        {
            // Performs no authorization and returns every column of the shop good in rm.data with
            // code 0.
            var rm = new ReturnModel();
            rm.code = 0;
            rm.msg = "";
            rm.data = BLLHelp.SelectKey(datas_index, "shopgoods_id", shopgoods_id, "db_shopgoods with (nolock)", "*");

            return rm;
        }

        // 小商店商品add
        public static ReturnModel ShopGoodsInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // With a session it requires bit 524288 or super admin. ShopGoodsInsertApp calls it
            // with an empty sessionid, so its copies skip this check and get no log entry.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 524288) != 524288 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }

            // Rejects a second shop good for the same shopgoods_goods and shopgoods_member pair
            // before any WeChat call. Both keys must be present in info, and the count comes back
            // from ExecuteScalar as a string before being converted.
            string chonghuo = DBHelper.DBNList[datas_index].ExecuteScalar("select count(shopgoods_id) from db_shopgoods with (nolock) where shopgoods_goods=@shopgoods_goods and shopgoods_member=@shopgoods_member"
                , DBHelper.CreateParameter("shopgoods_goods", DbType.Int32, info["shopgoods_goods"]), DBHelper.CreateParameter("shopgoods_member", DbType.Int32, info["shopgoods_member"]));
            if (Convert.ToInt16(chonghuo) > 0)
            {
                rm.code = -1;
                rm.msg = "小商店商品重复";
                return rm;
            }
            try
            {
                // Credentials come from shopgoods_company as given. Unlike the live uploads,
                // shopgoods_pic is passed to UploadMedia as is, with no \Upload\ folder prefix.
                var companyInfo = GestDao.CompanyById(datas_index, info["shopgoods_company"].ToString(), true);
                string appid = companyInfo["company_appid"].ToString();
                string secret = companyInfo["company_secret"].ToString();
                string gettoken = WeixinBLL.GetCacheToken(appid, secret);
                var livemediaid = NewsApi.GetJsonValue(NewsApi.UploadMedia(gettoken, "image", info["shopgoods_pic"].ToString()), "media_id");
                info.Add("shopgoods_picmedia", livemediaid);
                // WeixinBLL.ShopGoodsInsert runs in "add" mode. On errcode "0", data is parsed
                // again and its product_id is stored as shopgoods_idapi. On failure only errmsg is
                // returned; a reply lacking errmsg throws into the catch instead.
                string liveGoodsStr = WeixinBLL.ShopGoodsInsert(datas_index, info, gettoken, "add");
                var reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(liveGoodsStr);
                if (reDict.ContainsKey("errcode") && reDict["errcode"].ToString() == "0")
                {
                    var dataDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(reDict["data"].ToString());
                    info["shopgoods_idapi"] = dataDict["product_id"];
                }
                else
                {
                    rm.code = -1;
                    rm.msg = reDict["errmsg"].ToString();
                    return rm;
                }
                // The local insert and the log entry happen only after WeChat has issued a product
                // id.
                DALHelp.Insert(datas_index, info, "db_shopgoods");
                if (loginInfo.Count > 0) { LoginBLL.RiziInsert(datas_index, 1, info["shopgoods_company"].ToString(), loginInfo["login_id"].ToString(), "添加小商店商品 " + info["shopgoods_name"].ToString(), "小商店商品", "0"); }
                rm.code = 0;
                rm.msg = "操作成功";
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("LiveBLL_ShopGoodsInsert" + ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
            }

            return rm;
        }

        /// <summary>
        /// Lets a logged-in member create their own copy of a shop good from a company template. An
        /// empty or "0" member session id is refused, as is one that MemberLoginBySessionId
        /// resolves to an empty record.
        /// </summary>
        public static ReturnModel ShopGoodsInsertApp(int datas_index, string appid, string goods_id, string member_sessionid)
        {
            var rm = new ReturnModel();
            if (member_sessionid.Trim() == "" || member_sessionid.Trim() == "0")
            {
                rm.code = -1;
                rm.msg = "请先登陆";
                return rm;
            }
            Dictionary<string, object> memberinfo = SqlDao.MemberDao.MemberLoginBySessionId(datas_index, member_sessionid);
            if (memberinfo.Count == 0)
            {
                rm.code = -1;
                rm.msg = "请先登陆";
                return rm;
            }

            // Fails with "商品不存在" when goods_id matches no db_goods row.
            var goods = DALHelp.SelectOne(datas_index, "select goods_name,goods_price,goods_pricey,goods_pic2,goods_company from db_goods with (nolock) where goods_id=@goods_id"
                , DBHelper.CreateParameter("goods_id", DbType.Int32, goods_id));
            if (goods.Count == 0)
            {
                rm.code = -1;
                rm.msg = "商品不存在";
                return rm;
            }

            // The template is the db_shopgoods row for this goods with shopgoods_member 0 in the
            // member's company. Without it the member gets "直播商品模板不存在，请联系商城管理员" and nothing is
            // created.
            var shopgoods_moban = DALHelp.SelectOne(datas_index, "select shopgoods_cate1,shopgoods_cate2,shopgoods_cate3,shopgoods_pic,shopgoods_url,shopgoods_name,shopgoods_price,shopgoods_price2 from db_shopgoods with (nolock) where shopgoods_goods=@shopgoods_goods and shopgoods_member=0 and shopgoods_company=@shopgoods_company"
                , DBHelper.CreateParameter("shopgoods_goods", DbType.Int32, goods_id), DBHelper.CreateParameter("shopgoods_company", DbType.Int32, memberinfo["member_company"]));
            if (shopgoods_moban.Count == 0)
            {
                rm.code = -1;
                rm.msg = "直播商品模板不存在，请联系商城管理员";
                return rm;
            }

            // The copy takes its name, prices, picture and categories from the template. It starts
            // with shopgoods_isok 0, shopgoods_statu 2 and an empty WeChat id, and is owned by the
            // member through shopgoods_member.
            var info = new Dictionary<string, object>();
            info.Add("shopgoods_company", memberinfo["member_company"]);
            info.Add("shopgoods_idapi", "");
            info.Add("shopgoods_isok", 0);
            info.Add("shopgoods_statu", 2);
            info.Add("shopgoods_goods", goods_id);
            info.Add("shopgoods_name", shopgoods_moban["shopgoods_name"]);
            info.Add("shopgoods_price", shopgoods_moban["shopgoods_price"]);
            info.Add("shopgoods_price2", shopgoods_moban["shopgoods_price2"]);
            info.Add("shopgoods_pic", shopgoods_moban["shopgoods_pic"]);
            // The member and store are appended with '&'. A template url "pages/goods?id=5"
            // becomes "pages/goods?id=5&member_member=12&store=3" for member 12 of store 3.
            info.Add("shopgoods_url", shopgoods_moban["shopgoods_url"].ToString() + "&member_member=" + memberinfo["member_id"].ToString() + "&store=" + memberinfo["member_store"].ToString());
            info.Add("shopgoods_cate1", shopgoods_moban["shopgoods_cate1"]);
            info.Add("shopgoods_cate2", shopgoods_moban["shopgoods_cate2"]);
            info.Add("shopgoods_cate3", shopgoods_moban["shopgoods_cate3"]);
            info.Add("shopgoods_member", memberinfo["member_id"]);
            // The empty sessionid skips admin authorization, but the duplicate check still
            // applies. A member therefore cannot copy the same goods twice.
            rm = ShopGoodsInsert(datas_index, info, "");
            return rm;
        }

        // 小商店商品删除
        public static ReturnModel ShopGoodsDelete(int datas_index, int shopgoods_id, string member_sessionid, string sessionid)
        {
            // There are two ways in. An admin session must hold bit 1048576 or super admin. When
            // sessionid is empty, a member session must own the row through shopgoods_member.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 1048576) != 1048576 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }
            else
            {
                if (member_sessionid.Trim() == "" || member_sessionid.Trim() == "0")
                {
                    rm.code = -1;
                    rm.msg = "请先登陆";
                    return rm;
                }
                Dictionary<string, object> memberinfo = SqlDao.MemberDao.MemberLoginBySessionId(datas_index, member_sessionid);
                if (memberinfo.Count == 0)
                {
                    rm.code = -1;
                    rm.msg = "请先登陆";
                    return rm;
                }
                // Ownership compares shopgoods_member and member_id as strings. A missing row is
                // also refused with "没有权限".
                var ownerinfo = DALHelp.SelectKey(datas_index, "shopgoods_id", shopgoods_id, "db_shopgoods with (nolock)", "shopgoods_member");
                if (ownerinfo.Count == 0 || ownerinfo["shopgoods_member"].ToString() != memberinfo["member_id"].ToString())
                {
                    rm.code = -1;
                    rm.msg = "没有权限";
                    return rm;
                }
            }
            // Row details are reloaded for both paths. The local row is deleted only after WeChat
            // returns errcode "0", and a log entry is written only on the admin path, where
            // loginInfo is filled.
            var liveinfo = DALHelp.SelectKey(datas_index, "shopgoods_id", shopgoods_id, "db_shopgoods with (nolock)", "shopgoods_name,shopgoods_company,shopgoods_idapi");
            try
            {
                var companyInfo = GestDao.CompanyById(datas_index, liveinfo["shopgoods_company"].ToString(), true);
                string appid = companyInfo["company_appid"].ToString();
                string secret = companyInfo["company_secret"].ToString();
                string gettoken = WeixinBLL.GetCacheToken(appid, secret);

                var deleteStr = WeixinBLL.ShopGoodsDelete(liveinfo["shopgoods_idapi"].ToString(), gettoken);
                var reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(deleteStr);
                if (reDict.ContainsKey("errcode") && reDict["errcode"].ToString() == "0")
                {
                    DALHelp.Delete(datas_index, "shopgoods_id", shopgoods_id, "db_shopgoods");
                }
                else
                {
                    rm.code = -1;
                    rm.msg = deleteStr;
                    return rm;
                }
                if (loginInfo.Count > 0 && liveinfo.Count > 0) { LoginBLL.RiziInsert(datas_index, 1, liveinfo["shopgoods_company"].ToString(), loginInfo["login_id"].ToString(), "删除小商店商品 " + liveinfo["shopgoods_name"].ToString(), "小商店商品", "0"); }
                rm.code = 0;
                rm.msg = "操作成功";
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("LiveBLL_ShopGoodsDelete" + ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
            }

            return rm;
        }

        // 小商店商品更新
        public static ReturnModel ShopGoodsUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // There is no try block here, so errors from the lookups, the WeChat call or JSON
            // parsing propagate to the caller. With a session it requires bit 524288 or super
            // admin.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 524288) != 524288 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }
            var liveinfo = DALHelp.SelectKey(datas_index, "shopgoods_id", info["shopgoods_id"].ToString(), "db_shopgoods with (nolock)", "shopgoods_company,shopgoods_name,shopgoods_idapi,shopgoods_goods");
            // shopgoods_idapi and shopgoods_goods are forced to their stored values, so an update
            // cannot repoint a shop good at another product. shopgoods_member is still taken from
            // info and must be present for the duplicate check.
            info["shopgoods_idapi"] = liveinfo["shopgoods_idapi"];
            info["shopgoods_goods"] = liveinfo["shopgoods_goods"];
            // Works like the insert check but excludes this row's own id, so saving a row with
            // unchanged goods and member does not count it as its own duplicate.
            string chonghuo = DBHelper.DBNList[datas_index].ExecuteScalar("select count(shopgoods_id) from db_shopgoods with (nolock) where shopgoods_goods=@shopgoods_goods and shopgoods_member=@shopgoods_member and shopgoods_id<>@shopgoods_id"
                , DBHelper.CreateParameter("shopgoods_goods", DbType.Int32, info["shopgoods_goods"]), DBHelper.CreateParameter("shopgoods_member", DbType.Int32, info["shopgoods_member"]), DBHelper.CreateParameter("shopgoods_id", DbType.Int32, info["shopgoods_id"]));
            if (Convert.ToInt16(chonghuo) > 0)
            {
                rm.code = -1;
                rm.msg = "小商店商品重复";
                return rm;
            }
            var companyInfo = GestDao.CompanyById(datas_index, liveinfo["shopgoods_company"].ToString(), true);
            string appid = companyInfo["company_appid"].ToString();
            string secret = companyInfo["company_secret"].ToString();
            string gettoken = WeixinBLL.GetCacheToken(appid, secret);
            // The same WeixinBLL.ShopGoodsInsert call runs in "modi" mode. The product_id it
            // returns overwrites shopgoods_idapi before the local update, and a failure returns
            // only errmsg.
            string liveGoodsStr = WeixinBLL.ShopGoodsInsert(datas_index, info, gettoken, "modi");
            var reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(liveGoodsStr);
            if (reDict.ContainsKey("errcode") && reDict["errcode"].ToString() == "0")
            {
                var dataDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(reDict["data"].ToString());
                info["shopgoods_idapi"] = dataDict["product_id"];
            }
            else
            {
                rm.code = -1;
                rm.msg = reDict["errmsg"].ToString();
                return rm;
            }
            if (DALHelp.Update(datas_index, info, "db_shopgoods", "shopgoods_id"))
            {
                rm.code = 0;
                rm.msg = "操作成功";
                if (loginInfo.Count > 0 && liveinfo.Count > 0) { LoginBLL.RiziInsert(datas_index, 1, liveinfo["shopgoods_company"].ToString(), loginInfo["login_id"].ToString(), "修改小商店商品 " + liveinfo["shopgoods_name"].ToString(), "小商店商品", "0"); }
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }
            return rm;
        }

        // 小商店商品审核状态
        public static ReturnModel ShopGoodsStatu(int datas_index, string company, List<string> goodsList, string sessionid)
        {
            // Queries WeChat once for each product id in goodsList, all with one token for the
            // company as passed. With a session it requires bit 524288 or super admin.
            var rm = new ReturnModel();
            var loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                var bllBase = new BLLBase(datas_index);
                rm = bllBase.CheckUserAuthorization(sessionid);
                loginInfo = bllBase.loginInfo;

                if (rm.code != 0) { return rm; }
                else if ((Convert.ToInt64(loginInfo["login_quanxian3"]) & 524288) != 524288 && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0) { rm.code = -1; rm.msg = "没有权限"; return rm; }
            }
            try
            {
                var companyInfo = GestDao.CompanyById(datas_index, company, true);
                string appid = companyInfo["company_appid"].ToString();
                string secret = companyInfo["company_secret"].ToString();
                string gettoken = WeixinBLL.GetCacheToken(appid, secret);
                foreach (var item in goodsList)
                {
                    string liveGoodsStr = WeixinBLL.ShopGoodsGet(item, gettoken);
                    var reDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(liveGoodsStr);
                    // Replies without errcode "0" are skipped silently, so one failing id does not
                    // stop the rest. From spu, edit_status is written to shopgoods_statu and
                    // status to shopgoods_isok, for the row with that idapi in this company.
                    if (reDict.ContainsKey("errcode") && reDict["errcode"].ToString() == "0")
                    {
                        var spuDict = JsonConvert.DeserializeObject<Dictionary<string, object>>(reDict["spu"].ToString());
                        DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_shopgoods set shopgoods_statu=@shopgoods_statu,shopgoods_isok=@shopgoods_isok where shopgoods_idapi=@shopgoods_idapi and shopgoods_company=@company"
                            , DBHelper.CreateParameter("shopgoods_statu", DbType.Int16, spuDict["edit_status"]), DBHelper.CreateParameter("shopgoods_isok", DbType.Int16, spuDict["status"]), DBHelper.CreateParameter("shopgoods_idapi", DbType.String, item), DBHelper.CreateParameter("company", DbType.Int32, company));
                    }
                }

                rm.code = 0;
                rm.msg = "操作成功";
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("LiveBLL_ShopGoodsStatu|" + ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
            }

            return rm;
        }
        #endregion
    }
}
