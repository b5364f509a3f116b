/*
 * Static entry points that unpack a request dictionary into typed arguments and forward them to
 * the BLL classes, handing back the ReturnModel, PageModel or string those classes produce. Each
 * method reads the database index from the static Form1.datas_indexlocal at call time, so every
 * call uses whatever value that shared field holds; paging calls also pass Form1.pagetype.
 * Required fields are read with the dictionary indexer, so a missing key throws
 * KeyNotFoundException, while optional ones are checked with ContainsKey first and fall back to an
 * empty string or an empty dictionary. Structured fields are turned into JSON text with ToString
 * and parsed again with Json.NET into dictionaries or lists. Outside WriteSysLog, BaiduGetToken
 * and CygongxuUpdate, each method returns the BLL result as is.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using CyriFen;

namespace KdsServer
{
    public class KdsCode
    {
        /// <summary>
        /// Passes the raw request text to the BLL and returns its string reply unchanged; unlike
        /// the other methods it takes no dictionary and reads no Form1 state.
        /// </summary>
        public static string KdsGetData(string requestStr)
        {
            return BLL.KdsGetDataBLL.KdsGetData(requestStr);
        }

        /// <summary>
        /// Builds a fresh ReturnModel and stores the token result from BLL.APIBLL.BaiduGetToken in
        /// attr; code is not set here, so it keeps whatever default a new ReturnModel has.
        /// </summary>
        public static ReturnModel BaiduGetToken()
        {
            ReturnModel returnModel = new ReturnModel();
            returnModel.attr = BLL.APIBLL.BaiduGetToken("YOUR_BAIDU_API_KEY", "YOUR_BAIDU_SECRET_KEY");
            return returnModel;
        }

        /// <summary>
        /// Logs the text entry, then the data entry as well unless it is exactly "{}". Both keys
        /// are read before the first write, so if either is missing the indexer throws and nothing
        /// is logged. Once both writes finish, code is set to 0.
        /// </summary>
        public static ReturnModel WriteSysLog(Dictionary<string, object> requestInfo)
        {
            ReturnModel returnModel = new ReturnModel();
            string text = requestInfo["text"].ToString();
            string text2 = requestInfo["data"].ToString();
            Log.WriteSysLog(text);
            // This is a plain string comparison: {"a":1} produces two log lines, "{}" produces
            // one, but "{ }" with a space still counts as different and is logged.
            if (text2 != "{}")
            {
                Log.WriteSysLog(text2);
            }
            returnModel.code = 0;
            return returnModel;
        }

        /// <summary>
        /// Loads the configuration record through GestBLL for the shared database index, passing an
        /// empty string as the second argument.
        /// </summary>
        public static ReturnModel ConfigOne()
        {
            ReturnModel returnModel = BLL.GestBLL.ConfigOne(Form1.datas_indexlocal, "");
            return returnModel;
        }

        /// <summary>
        /// company_id is required; its ToString text goes to GestBLL.CompanyOneByID together with
        /// the shared index.
        /// </summary>
        public static ReturnModel CompanyOneByID(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string text = requestInfo["company_id"].ToString();
            ReturnModel returnModel = BLL.GestBLL.CompanyOneByID(datas_indexlocal, text);
            return returnModel;
        }

        /// <summary>
        /// store_id is required; the reply is whatever GestBLL.StoreOneByCache returns for that id,
        /// with no further handling here.
        /// </summary>
        public static ReturnModel StoreOneByCache(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string text = requestInfo["store_id"].ToString();
            ReturnModel returnModel = BLL.GestBLL.StoreOneByCache(datas_indexlocal, text);
            return returnModel;
        }

        /// <summary>
        /// login_code, login_pass, checkcode, codeid and sn are required and throw
        /// KeyNotFoundException when absent. The openid, openid2, unionid and face fields are
        /// optional and default to empty strings, so a password-only login only needs the first
        /// five keys.
        /// </summary>
        public static ReturnModel Login(Dictionary<string, object> requestInfo)
        {
            ReturnModel returnModel = new ReturnModel();
            string text = requestInfo["login_code"].ToString();
            string text2 = requestInfo["login_pass"].ToString();
            string text3 = requestInfo["checkcode"].ToString();
            string text4 = requestInfo["codeid"].ToString();
            string text5 = requestInfo["sn"].ToString() ?? "";
            string login_openid = "";
            if (requestInfo.ContainsKey("login_openid"))
            {
                login_openid = requestInfo["login_openid"].ToString();
            }
            string login_openid2 = "";
            if (requestInfo.ContainsKey("login_openid2"))
            {
                login_openid2 = requestInfo["login_openid2"].ToString();
            }
            string login_unionid = "";
            if (requestInfo.ContainsKey("login_unionid"))
            {
                login_unionid = requestInfo["login_unionid"].ToString();
            }
            string login_face = "";
            if (requestInfo.ContainsKey("login_face"))
            {
                login_face = requestInfo["login_face"].ToString();
            }
            // Arguments are positional and their order differs from the order they were read: the
            // four optional identity fields sit between the password and checkcode, with an empty
            // first argument and a trailing 1. Any change to LoginBLL.Login's signature must keep
            // this order in step.
            returnModel = BLL.LoginBLL.Login("", text, text2, login_openid, login_openid2, login_unionid, login_face, text3, text4, text5, 1);
            return returnModel;
        }

        /// <summary>
        /// store_id is optional and becomes an empty shop id when absent, while login_sessionid is
        /// required; both go to LoginBLL.adminbaseApi with the shared index and a trailing 1.
        /// </summary>
        public static ReturnModel AdminBase(Dictionary<string, object> requestInfo)
        {
            ReturnModel returnModel = new ReturnModel();
            string login_shop_id = "";
            if (requestInfo.ContainsKey("store_id"))
            {
                login_shop_id = requestInfo["store_id"].ToString();
            }
            string login_sessionid = requestInfo["login_sessionid"].ToString();
            returnModel = BLL.LoginBLL.adminbaseApi(Form1.datas_indexlocal, login_shop_id, login_sessionid, 1);
            return returnModel;
        }

        /// <summary>
        /// whereObj, sort and login_sessionid are all required here. The filter is passed as a
        /// dictionary and sort as plain text, so an entry holding {"store_id":"5"} becomes a
        /// one-key filter for the BLL query.
        /// </summary>
        public static ReturnModel AreaSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = requestInfo["login_sessionid"].ToString();
            // ToString then DeserializeObject works whether the entry holds JSON text or an
            // already parsed JSON token, because both yield JSON text through ToString. Nested
            // objects inside the result stay as Json.NET tokens, not dictionaries.
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.BaseBLL.AreaSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// Same shape as AreaSelect, with a required session id, but the filter and sort go to
        /// LoginBLL.LoginSelect.
        /// </summary>
        public static ReturnModel LoginSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = requestInfo["login_sessionid"].ToString();
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.LoginBLL.LoginSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// Unlike LoginSelect, the session id is optional here and defaults to an empty string;
        /// whereObj and sort are still required.
        /// </summary>
        public static ReturnModel PersonSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            if (requestInfo.ContainsKey("login_sessionid"))
            {
                login_sessionid = requestInfo["login_sessionid"].ToString();
            }
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.KdsBLL.PersonSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// All seven JSON entries are required: info must be an object and the other six must be
        /// JSON arrays of objects. An entry holding [] gives an empty list, while the JSON text
        /// null gives a null list, which is passed on as is.
        /// </summary>
        public static ReturnModel PersonUpdate(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            if (requestInfo.ContainsKey("login_sessionid"))
            {
                login_sessionid = requestInfo["login_sessionid"].ToString();
            }
            Dictionary<string, object> info = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["info"].ToString());
            List <Dictionary<string, object>> goodslist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestInfo["goodslist"].ToString());
            List <Dictionary<string, object>> catelist = JsonConvert.DeserializeObject<List <Dictionary<string, object>>>(requestInfo["catelist"].ToString());
            List <Dictionary<string, object>> methodlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestInfo["methodlist"].ToString());
            List <Dictionary<string, object>> persongoodslist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestInfo["persongoodslist"].ToString());
            List <Dictionary<string, object>> personcatelist = JsonConvert.DeserializeObject<List <Dictionary<string, object>>>(requestInfo["personcatelist"].ToString());
            List <Dictionary<string, object>> personmethodlist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(requestInfo["personmethodlist"].ToString());
            // The three plain lists are passed before the three person lists, all positionally, so
            // swapping any two keys in the request changes which BLL parameter they fill.
            ReturnModel returnModel = BLL.KdsBLL.PersonUpdate(datas_indexlocal, info, goodslist, catelist,methodlist, persongoodslist, personcatelist, personmethodlist, login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// Same pattern as PersonSelect with an optional session id, forwarded to
        /// KdsBLL.KdspersonSelect.
        /// </summary>
        public static ReturnModel KdspersonSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            if (requestInfo.ContainsKey("login_sessionid"))
            {
                login_sessionid = requestInfo["login_sessionid"].ToString();
            }
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.KdsBLL.KdspersonSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// The session id handed to the BLL is always an empty string; no login_sessionid is read
        /// from the request here.
        /// </summary>
        public static ReturnModel GongxuSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.KdsBLL.GongxuSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// login_sessionid and statu are both required; statu is forwarded as its text form, not
        /// converted to a number, alongside the parsed filter and sort.
        /// </summary>
        public static ReturnModel CygongxuSelectByKds(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = requestInfo["login_sessionid"].ToString();
            string statu = requestInfo["statu"].ToString();
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.KdsBLL.CygongxuSelectByKds(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), statu, login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// company_id, store_id and cygongxu_id are required and passed as text to
        /// KdsBLL.CygongxuPrint.
        /// </summary>
        public static ReturnModel CygongxuPrint(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string company_id = requestInfo["company_id"].ToString();
            string store_id = requestInfo["store_id"].ToString();
            string cygongxu_id = requestInfo["cygongxu_id"].ToString();

            ReturnModel returnModel = BLL.KdsBLL.CygongxuPrint(datas_indexlocal, company_id, store_id, cygongxu_id);
            return returnModel;
        }

        /// <summary>
        /// Unlike its neighbours, this method catches every exception from reading info, parsing it
        /// or the BLL update. It writes the exception text to the system log and returns the blank
        /// ReturnModel created before the try, so callers see an empty result instead of an error.
        /// </summary>
        public static ReturnModel CygongxuUpdate(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;

            ReturnModel returnModel = new ReturnModel();
            try
            {
                Dictionary<string, object> info = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["info"].ToString());
                returnModel = BLL.KdsBLL.CygongxuUpdate(datas_indexlocal, info);
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }

            return returnModel;
        }

        /// <summary>
        /// The three ids are required; cygongxu_personOld is optional and defaults to an empty
        /// string when the request leaves it out.
        /// </summary>
        public static ReturnModel CygongxuFinish(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string company_id = requestInfo["company_id"].ToString();
            string store_id = requestInfo["store_id"].ToString();
            string cygongxu_id = requestInfo["cygongxu_id"].ToString();
            string cygongxu_personOld = "";
            if (requestInfo.ContainsKey("cygongxu_personOld"))
            {
                cygongxu_personOld = requestInfo["cygongxu_personOld"].ToString();
            }

            ReturnModel returnModel = BLL.KdsBLL.CygongxuFinish(datas_indexlocal, company_id, store_id, cygongxu_id, cygongxu_personOld);
            return returnModel;
        }

        /// <summary>
        /// Six text keys are required. The call ends with the fixed values -1 and 0, which this
        /// method does not take from the request.
        /// </summary>
        public static ReturnModel CygongxuFinish2(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string company_id = requestInfo["company_id"].ToString();
            string store_id = requestInfo["store_id"].ToString();
            string cygongxu_id = requestInfo["cygongxu_id"].ToString();
            string cygongxu_person = requestInfo["cygongxu_person"].ToString();
            string cygongxu_login = requestInfo["cygongxu_login"].ToString();
            string cygongxu_gongxu = requestInfo["cygongxu_gongxu"].ToString();
            ReturnModel returnModel = BLL.KdsBLL.CygongxuFinish2(datas_indexlocal, company_id, store_id, cygongxu_id, cygongxu_person, cygongxu_login, cygongxu_gongxu,-1,0);
            return returnModel;
        }

        /// <summary>
        /// Batch form of CygongxuFinish: list must be a JSON array of strings, so ["11","12"]
        /// finishes two entries with the same company, store and optional personOld. An empty array
        /// gives an empty list, which is still passed on.
        /// </summary>
        public static ReturnModel CygongxuFinishS(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string company_id = requestInfo["company_id"].ToString();
            string store_id = requestInfo["store_id"].ToString();

            string cygongxu_personOld = "";
            if (requestInfo.ContainsKey("cygongxu_personOld"))
            {
                cygongxu_personOld = requestInfo["cygongxu_personOld"].ToString();
            }

            List<string> cygongxu_ids = JsonConvert.DeserializeObject<List<string>>(requestInfo["list"].ToString());
            ReturnModel returnModel = BLL.KdsBLL.CygongxuFinishS(datas_indexlocal, company_id, store_id, cygongxu_personOld, cygongxu_ids);
            return returnModel;
        }

        /// <summary>
        /// The store id is read from the key "store", not "store_id" as in the other methods, so a
        /// request that only sends store_id throws KeyNotFoundException here.
        /// </summary>
        public static ReturnModel CygongxuSelectByGoods(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string store_id = requestInfo["store"].ToString();
            string code = requestInfo["code"].ToString();


            ReturnModel returnModel = BLL.KdsBLL.CygongxuSelectByGoods(datas_indexlocal, store_id, code);
            return returnModel;
        }

        /// <summary>
        /// All six keys are required; the goods reference in cygongxu_cygoods is passed instead of
        /// a single cygongxu_id.
        /// </summary>
        public static ReturnModel CygongxuFinishByGoods(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string company_id = requestInfo["company_id"].ToString();
            string store_id = requestInfo["store_id"].ToString();
            string cygongxu_cygoods = requestInfo["cygongxu_cygoods"].ToString();
            string cygongxu_person = requestInfo["cygongxu_person"].ToString();
            string cygongxu_login = requestInfo["cygongxu_login"].ToString();
            string cygongxu_gongxu = requestInfo["cygongxu_gongxu"].ToString();


            ReturnModel returnModel = BLL.KdsBLL.CygongxuFinishByGoods(datas_indexlocal, company_id, store_id, cygongxu_cygoods, cygongxu_person, cygongxu_login, cygongxu_gongxu);
            return returnModel;
        }

        /// <summary>
        /// Reads company, store and cygoods_kds as text and the cygongxu_gongxu value as a number
        /// before asking KdsBLL.CygongxuGetNext for the following record.
        /// </summary>
        public static ReturnModel CygongxuGetNext(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string company_id = requestInfo["company_id"].ToString();
            string store_id = requestInfo["store_id"].ToString();
            string cygoods_kds = requestInfo["cygoods_kds"].ToString();
            // Convert.ToInt16 accepts boxed numbers or numeric strings, so 3 or "3" both give 3.
            // The value must fit in the range −32768 to 32767, or Convert throws
            // OverflowException; non-numeric text throws FormatException.
            int cygongxu_gongxu = Convert.ToInt16(requestInfo["cygongxu_gongxu"]);

            ReturnModel returnModel = BLL.KdsBLL.CygongxuGetNext(datas_indexlocal, company_id, store_id, cygoods_kds, cygongxu_gongxu);
            return returnModel;
        }

        /// <summary>
        /// Needs store_id, cygongxu_id and cygongxu_cygoods; no company id is read or passed for
        /// this call.
        /// </summary>
        public static ReturnModel CygongxuBack(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string store_id = requestInfo["store_id"].ToString();
            string cygongxu_id = requestInfo["cygongxu_id"].ToString();
            string cygongxu_cygoods = requestInfo["cygongxu_cygoods"].ToString();



            ReturnModel returnModel = BLL.KdsBLL.CygongxuBack(datas_indexlocal, store_id, cygongxu_id, cygongxu_cygoods);
            return returnModel;
        }


        /// <summary>
        /// The session id is always empty here; whereObj and sort are required and forwarded to
        /// KdsBLL.CyorderSelectByKds.
        /// </summary>
        public static ReturnModel CyorderSelectByKds(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.KdsBLL.CyorderSelectByKds(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// store_id, cyorder_id and cyorder_person are required text values passed to
        /// KdsBLL.CyorderFinish.
        /// </summary>
        public static ReturnModel CyorderFinish(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string store_id = requestInfo["store_id"].ToString();
            string cyorder_id = requestInfo["cyorder_id"].ToString();
            string cyorder_person = requestInfo["cyorder_person"].ToString();

            
            ReturnModel returnModel = BLL.KdsBLL.CyorderFinish(datas_indexlocal, store_id, cyorder_id, cyorder_person);
            return returnModel;
        }

        /// <summary>
        /// Same filter-and-sort pattern with an empty session id, forwarded to
        /// KdsBLL.CygoodsSelectByKds.
        /// </summary>
        public static ReturnModel CygoodsSelectByKds(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.KdsBLL.CygoodsSelectByKds(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// page and limit go through Convert.ToInt32, which accepts boxed numbers or numeric
        /// strings, so "2" and 20 give page 2 with limit 20. Text that is not a number throws
        /// FormatException. This variant uses CountBLL and passes the shared Form1.pagetype.
        /// </summary>
        public static PageModel CountBLL_CygongxuPage(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            int page = Convert.ToInt32(requestInfo["page"]);
            int limit = Convert.ToInt32(requestInfo["limit"]);
            string sort = requestInfo["sort"].ToString();
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            PageModel pageModel = BLL.CountBLL.CygongxuPage(datas_indexlocal, page, limit, whereObj, sort, login_sessionid, Form1.pagetype);
            return pageModel;
        }

        /// <summary>
        /// Same paging inputs as CountBLL_CyorderPage, but routed to KdsBLL.CyorderPage instead of
        /// CountBLL.
        /// </summary>
        public static PageModel CyorderPage(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            int page = Convert.ToInt32(requestInfo["page"]);
            int limit = Convert.ToInt32(requestInfo["limit"]);
            string sort = requestInfo["sort"].ToString();
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            PageModel pageModel = BLL.KdsBLL.CyorderPage(datas_indexlocal, page, limit, whereObj, sort, login_sessionid, Form1.pagetype);
            return pageModel;
        }

        /// <summary>
        /// Unpaged counterpart of CyorderPage: same filter and sort, forwarded to
        /// KdsBLL.CyorderSelect.
        /// </summary>
        public static ReturnModel CyorderSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.KdsBLL.CyorderSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// Adds an optional second filter, wheregxObj, to the usual paging inputs; when it is
        /// absent the BLL receives an empty dictionary.
        /// </summary>
        public static PageModel CygoodsPage(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            int page = Convert.ToInt32(requestInfo["page"]);
            int limit = Convert.ToInt32(requestInfo["limit"]);
            string sort = requestInfo["sort"].ToString();
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            // Defaulting to an empty dictionary means a missing wheregxObj key never reaches the
            // BLL as null, although an entry holding the JSON text null still would.
            Dictionary<string, object> wheregxObj = new Dictionary<string, object>();
            if (requestInfo.ContainsKey("wheregxObj"))
            {
                wheregxObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["wheregxObj"].ToString());
            }
            PageModel pageModel = BLL.KdsBLL.CygoodsPage(datas_indexlocal, page, limit, whereObj, wheregxObj, sort, login_sessionid, Form1.pagetype);
            return pageModel;
        }

        /// <summary>
        /// Unpaged counterpart of CygoodsPage, with the same optional wheregxObj defaulting to an
        /// empty dictionary.
        /// </summary>
        public static ReturnModel CygoodsSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            Dictionary<string, object> wheregxObj = new Dictionary<string, object>();
            if (requestInfo.ContainsKey("wheregxObj"))
            {
                wheregxObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["wheregxObj"].ToString());
            }
            ReturnModel returnModel = BLL.KdsBLL.CygoodsSelect(datas_indexlocal, whereObj,wheregxObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// Same inputs as CountBLL_CygongxuPage, routed to KdsBLL.CygongxuPage rather than
        /// CountBLL.
        /// </summary>
        public static PageModel CygongxuPage(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            int page = Convert.ToInt32(requestInfo["page"]);
            int limit = Convert.ToInt32(requestInfo["limit"]);
            string sort = requestInfo["sort"].ToString();
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            PageModel pageModel = BLL.KdsBLL.CygongxuPage(datas_indexlocal, page, limit, whereObj, sort, login_sessionid, Form1.pagetype);
            return pageModel;
        }

        /// <summary>
        /// Unpaged form of CygongxuPage using the same filter and sort.
        /// </summary>
        public static ReturnModel CygongxuSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.KdsBLL.CygongxuSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }


        /// <summary>
        /// Paged query over KdsBLL.CypingjiaPage with page and limit converted as in the other
        /// paging methods and an empty session id.
        /// </summary>
        public static PageModel CypingjiaPage(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            int page = Convert.ToInt32(requestInfo["page"]);
            int limit = Convert.ToInt32(requestInfo["limit"]);
            string sort = requestInfo["sort"].ToString();
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            PageModel pageModel = BLL.KdsBLL.CypingjiaPage(datas_indexlocal, page, limit, whereObj, sort, login_sessionid, Form1.pagetype);
            return pageModel;
        }

        /// <summary>
        /// Unpaged counterpart of CypingjiaPage, forwarded to KdsBLL.CypingjiaSelect.
        /// </summary>
        public static ReturnModel CypingjiaSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.KdsBLL.CypingjiaSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// CountBLL version of CyorderPage: identical request keys, different BLL class.
        /// </summary>
        public static PageModel CountBLL_CyorderPage(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            int page = Convert.ToInt32(requestInfo["page"]);
            int limit = Convert.ToInt32(requestInfo["limit"]);
            string sort = requestInfo["sort"].ToString();
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            PageModel pageModel = BLL.CountBLL.CyorderPage(datas_indexlocal, page, limit, whereObj, sort, login_sessionid, Form1.pagetype);
            return pageModel;
        }

        /// <summary>
        /// CountBLL version of CyorderSelect with the same required whereObj and sort.
        /// </summary>
        public static ReturnModel CountBLL_CyorderSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.CountBLL.CyorderSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// CountBLL paging for Cygoods. Unlike CygoodsPage it reads no wheregxObj, so that key is
        /// ignored here.
        /// </summary>
        public static PageModel CountBLL_CygoodsPage(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            int page = Convert.ToInt32(requestInfo["page"]);
            int limit = Convert.ToInt32(requestInfo["limit"]);
            string sort = requestInfo["sort"].ToString();
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            PageModel pageModel = BLL.CountBLL.CygoodsPage(datas_indexlocal, page, limit, whereObj, sort, login_sessionid, Form1.pagetype);
            return pageModel;
        }

        /// <summary>
        /// CountBLL unpaged Cygoods query, again without the optional wheregxObj filter.
        /// </summary>
        public static ReturnModel CountBLL_CygoodsSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.CountBLL.CygoodsSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// CountBLL unpaged counterpart of CountBLL_CygongxuPage.
        /// </summary>
        public static ReturnModel CountBLL_CygongxuSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.CountBLL.CygongxuSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// CountBLL version of CypingjiaPage with the same page, limit, sort and whereObj keys.
        /// </summary>
        public static PageModel CountBLL_CypingjiaPage(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            int page = Convert.ToInt32(requestInfo["page"]);
            int limit = Convert.ToInt32(requestInfo["limit"]);
            string sort = requestInfo["sort"].ToString();
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            PageModel pageModel = BLL.CountBLL.CypingjiaPage(datas_indexlocal, page, limit, whereObj, sort, login_sessionid, Form1.pagetype);
            return pageModel;
        }

        /// <summary>
        /// CountBLL unpaged counterpart of CountBLL_CypingjiaPage.
        /// </summary>
        public static ReturnModel CountBLL_CypingjiaSelect(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> whereObj = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["whereObj"].ToString());
            ReturnModel returnModel = BLL.CountBLL.CypingjiaSelect(datas_indexlocal, whereObj, requestInfo["sort"].ToString(), login_sessionid);
            return returnModel;
        }

        /// <summary>
        /// info must be a JSON object; it is parsed into a dictionary and passed to
        /// KdsBLL.CygoodsPingjia with an empty session id. A missing info key throws before the BLL
        /// is called.
        /// </summary>
        public static ReturnModel CygoodsPingjia(Dictionary<string, object> requestInfo)
        {
            int datas_indexlocal = Form1.datas_indexlocal;
            string login_sessionid = "";
            Dictionary<string, object> info = JsonConvert.DeserializeObject<Dictionary<string, object>>(requestInfo["info"].ToString());

            ReturnModel returnModel = BLL.KdsBLL.CygoodsPingjia(datas_indexlocal, info, login_sessionid);
            return returnModel;
        }
    }
}
