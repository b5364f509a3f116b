/*
 * Builds and sends reservation text messages and deletes reservations. SendYudingSms and
 * GetYudingSmsWx each pick a template pair from company settings, override it with store settings
 * for the given type, and pass it to GetYudingSms. GetYudingSms reads the company and store again
 * and fills the placeholders, either from a reservation dictionary or, when that dictionary is
 * empty, from built-in sample values. SendYudingSms passes the filled text to the SMS gateway, and
 * on success writes a log row and increments the reservation's message counter. YudingDelete
 * removes a reservation and its log rows in one transaction, while YudingDelete2 only sets a
 * deleted flag.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using CyriFen;
using SqlDao;
using Sms;
using Newtonsoft.Json;

namespace BLL
{
    public partial class YudingBLL
    {
        /// <summary>
        /// 手机端发送预订短信
        /// type 1 已预订 2 已确定（包厢） 3 已到店  5 已到店（包厢）
        /// </summary>
        public static ReturnModel SendYudingSms(int datas_index, Dictionary<string, object> info, int type, string sessionid)
        {
            // The result returned to the caller is the model from CheckUserAuthorization, or this
            // default model if an exception is thrown first.
            ReturnModel result = new ReturnModel();
            try
            {
                Dictionary<string, object> logininfo = new Dictionary<string, object>();
                BLLBase bll = new BLLBase(datas_index);
                // A non-zero code from the authorization check is returned unchanged. loginInfo is
                // read before the code is checked, and it decides later whether a log row is
                // written.
                result = bll.CheckUserAuthorization(sessionid);
                logininfo = bll.loginInfo;
                if (result.code != 0)
                {
                    return result;
                }

                // These keys must be in info. A missing key throws, and the catch turns that into
                // "发送失败".
                string company_id = info["yuding_company"].ToString();
                string store_id = info["yuding_store"].ToString();
                string tel = info["yuding_usertel"].ToString(); //接收的手机号码 

                Dictionary<string, object> companyInfo = GestDao.CompanyById(datas_index, company_id, true);
                Dictionary<string, object> storeInfo = StoreDao.StoreByID(datas_index, store_id, true);

                // The company signature is the default. A non-empty store signature replaces it
                // below.
                string sms_sign = companyInfo["company_sign"].ToString();
                // yudingmsg is the main template and yudingmsg0 is the extra part that
                // GetYudingSms may append after a line break. Only type 1, and any type not
                // handled below, keeps the company's yudingmsg0. Types 2, 3 and 5 clear it.
                string yudingmsg0 = companyInfo["company_yudingmsg0"].ToString();
                string yudingmsg = companyInfo["company_yudingmsg"].ToString();
                // Each of types 2, 3 and 5 has its own company template. Any other value, for
                // example 4, keeps the type-1 company template and its extra part.
                if (type == 2)
                {
                    yudingmsg0 = "";
                    yudingmsg = companyInfo["company_yudingmsg2"].ToString();
                }
                else if (type == 3)
                {
                    yudingmsg0 = "";
                    yudingmsg = companyInfo["company_yudingmsg3"].ToString();
                }
                else if (type == 5)
                {
                    yudingmsg0 = "";
                    yudingmsg = companyInfo["company_yudingmsg5"].ToString();
                }

                // The Count check avoids indexing an empty store dictionary. The store signature
                // wins only when it is non-empty.
                if (storeInfo.Count > 0)
                {
                    if (storeInfo["store_sign"].ToString() != "")
                    {
                        sms_sign = storeInfo["store_sign"].ToString();
                    }
                }


                // A store template replaces the company one only when the store field for the
                // requested type is non-empty. For type 1, the store's yudingmsg0 replaces the
                // company's even when it is empty, so the store controls both parts.
                if (storeInfo.Count > 0)
                {
                    if (storeInfo["store_yudingmsg"].ToString() != "" && type == 1)
                    {
                        yudingmsg0 = storeInfo["store_yudingmsg0"].ToString();
                        yudingmsg = storeInfo["store_yudingmsg"].ToString();
                    }
                    else if (storeInfo["store_yudingmsg2"].ToString() != "" && type == 2)
                    {
                        yudingmsg0 = "";
                        yudingmsg = storeInfo["store_yudingmsg2"].ToString();
                    }
                    else if (storeInfo["store_yudingmsg3"].ToString() != "" && type == 3)
                    {
                        yudingmsg0 = "";
                        yudingmsg = storeInfo["store_yudingmsg3"].ToString();
                    }
                    else if (storeInfo["store_yudingmsg5"].ToString() != "" && type == 5)
                    {
                        yudingmsg0 = "";
                        yudingmsg = storeInfo["store_yudingmsg5"].ToString();
                    }
                }

                // The message is sent only when all of these hold: the template is non-empty, the
                // number is exactly 11 characters and starts with "1", and store_smsnumbe is above
                // zero. For example, a number written with a "+86" prefix fails the length test.
                // store_smsnumbe is read without a Count check, so an empty storeInfo throws here
                // and ends in the catch.
                if (yudingmsg != "" && tel.Length == 11 && tel.Substring(0, 1) == "1" && Convert.ToInt32(storeInfo["store_smsnumbe"]) > 0)
                {
                    // Only the filled text from GetYudingSms is used, and its code is not checked.
                    // If GetYudingSms hits an exception, the text passed on is empty.
                    yudingmsg = GetYudingSms(datas_index, company_id, store_id, yudingmsg0, yudingmsg, info).msg;

                    // The signature chosen above is sent, not the one GetYudingSms returns in
                    // attr.
                    bool res = SmsSend.SmsYuDingSend(datas_index, company_id, store_id, info["yuding_member"].ToString(), tel, sms_sign, yudingmsg, 1);

                    if (res == true)
                    {
                        result.code = 0;
                        result.msg = "发送成功";

                        // The log and the counter update run only when the session produced login
                        // data.
                        if (logininfo.Count > 0)
                        {
                            //发送预约日志
                            Dictionary<string, object> riin = new Dictionary<string, object>();
                            riin["ydrizi_company"] = company_id;
                            riin["ydrizi_store"] = store_id;
                            riin["ydrizi_login"] = logininfo["login_id"];
                            riin["ydrizi_memo"] = "发送短信";
                            riin["ydrizi_islook"] = 0;
                            riin["ydrizi_yuding"] = info["yuding_id"];
                            // The timestamp is stored as a local-time string in the format the
                            // column is written with elsewhere.
                            riin["ydrizi_adddate"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                            riin["ydrizi_type"] = 99;
                            riin["ydrizi_duixian"] = 2;

                            // The counter is increased only after the log row is inserted. A
                            // failed insert still reports "发送成功" but leaves yuding_smsnum
                            // unchanged.
                            bool res7 = DALHelp.Insert(datas_index, riin, "db_ydrizi");
                            if (res7)
                            {
                                // The increment happens in SQL, so two concurrent sends do not
                                // overwrite each other's count.
                                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_yuding set yuding_smsnum=yuding_smsnum+1 where yuding_id=@yuding_id",
                                    DBHelper.CreateParameter("yuding_id", DbType.Int32, info["yuding_id"]));
                            }
                        }
                    }
                    else
                    {
                        // The "byapi" suffix separates a gateway refusal from the precondition
                        // failure below, which uses the plain "发送失败".
                        result.code = -1;
                        result.msg = "发送失败byapi";
                    }
                }
                else
                {
                    result.code = -1;
                    result.msg = "发送失败";
                }
            }
            catch (Exception e)
            {
                // Any exception gives the same message as a failed precondition. The details go
                // only to the system log.
                result.code = -1;
                result.msg = "发送失败";
                Log.WriteSysLog(e.ToString());
            }


            return result;
        }


        /// <summary>
        /// 发送预订短信微信链接
        /// type 1 已预订 2 已确定（包厢） 3 已到店
        /// </summary>
        public static ReturnModel GetYudingSmsWx(int datas_index, string yuding_id, int type, string sessionid)
        {
            // If the final template is empty, code and msg keep ReturnModel's defaults, but attr
            // is still set to the share picture.
            ReturnModel result = new ReturnModel();
            try
            {
                // The left join brings in the per-reservation invitation text (yqhmb_yaoqinghan).
                // The column list covers every reservation key that GetYudingSms reads, so a
                // column removed here makes the fill step throw.
                Dictionary<string, object> yudingInfo = DALHelp.SelectKey(datas_index, "yuding_id", yuding_id,
                    "db_yuding with (nolock) left join db_yqhmb on yqhmb_id=yuding_yqhmb",
                    "yuding_id,yuding_usertel,yuding_username,yuding_sex,yuding_company,yuding_store,yuding_member,yuding_statu,yuding_money,yuding_leixintype," +
                    "yuding_zuoshu,yuding_renshu,yuding_date,yuding_ddtime,yuding_shiduan,yuding_shiduans,yuding_areas,yuding_areastr,yuding_login1," +
                    "yuding_moneyddate,yuding_moneyd,yuding_moneydbianhao,yuding_title,yuding_isareals,yuding_areanamels,yuding_area,yuding_yqhmb,yqhmb_yaoqinghan");
                // If the reservation lacks these keys, the lookup throws and the catch returns
                // code -1 with an empty msg.
                string company_id = yudingInfo["yuding_company"].ToString();
                string store_id = yudingInfo["yuding_store"].ToString();

                Dictionary<string, object> companyInfo = GestDao.CompanyById(datas_index, company_id, true);
                Dictionary<string, object> storeInfo = StoreDao.StoreByID(datas_index, store_id, true);
                // Besides types 1 to 3, this method handles invitation types 101 and 102. Type 5
                // is not handled here, so it falls back to the type-1 company template and its
                // extra part.
                string yudingmsg0 = companyInfo["company_yudingmsg0"].ToString();
                string yudingmsg = companyInfo["company_yudingmsg"].ToString();
                if (type == 2)
                {
                    yudingmsg0 = "";
                    yudingmsg = companyInfo["company_yudingmsg2"].ToString();
                }
                else if (type == 3)
                {
                    yudingmsg0 = "";
                    yudingmsg = companyInfo["company_yudingmsg3"].ToString();
                }
                else if (type == 101)
                {
                    yudingmsg0 = "";
                    yudingmsg = companyInfo["company_yaoqingmsg1"].ToString();
                }
                else if (type == 102)
                {
                    yudingmsg0 = "";
                    yudingmsg = companyInfo["company_yaoqinghan"].ToString();
                    // For type 102, a linked invitation template overrides the company invitation
                    // only when yuding_yqhmb is not "0" and the joined text is present and
                    // non-empty. The left join gives DBNull when no template row matches.
                    if(yudingInfo["yuding_yqhmb"].ToString()!="0" && yudingInfo["yqhmb_yaoqinghan"]!=DBNull.Value && yudingInfo["yqhmb_yaoqinghan"].ToString()!="")
                    {
                        yudingmsg = yudingInfo["yqhmb_yaoqinghan"].ToString();
                    }
                }
                //配置
                Dictionary<string, object> configInfo = GestBLL.ConfigOne(datas_index, "").data;
                string web_site = configInfo["config_website"].ToString();

                // The share picture is chosen in rising order of priority: the default image, then
                // the company picture, then the store picture. For company 5 with company_sharepic
                // "a.jpg", attr becomes web_site + "/Upload/5/ad/a.jpg".
                result.attr = web_site + "/Images/sharepic.jpg";
                if (companyInfo["company_sharepic"].ToString() != "")
                {
                    result.attr = web_site + "/Upload/" + company_id + "/ad/" + companyInfo["company_sharepic"].ToString();
                }
                if (storeInfo.Count > 0)
                {
                    if (storeInfo["store_sharepic"].ToString() != "")
                    {
                        // Store pictures are also looked up under the company id folder, not under
                        // the store id.
                        result.attr = web_site + "/Upload/" + company_id + "/ad/" + storeInfo["store_sharepic"].ToString();
                    }
                    // Store templates override the company ones per type, as in SendYudingSms,
                    // with the same two invitation types added.
                    if (storeInfo["store_yudingmsg"].ToString() != "" && type == 1)
                    {
                        yudingmsg0 = storeInfo["store_yudingmsg0"].ToString();
                        yudingmsg = storeInfo["store_yudingmsg"].ToString();
                    }
                    else if (storeInfo["store_yudingmsg2"].ToString() != "" && type == 2)
                    {
                        yudingmsg0 = "";
                        yudingmsg = storeInfo["store_yudingmsg2"].ToString();
                    }
                    else if (storeInfo["store_yudingmsg3"].ToString() != "" && type == 3)
                    {
                        yudingmsg0 = "";
                        yudingmsg = storeInfo["store_yudingmsg3"].ToString();
                    }
                    else if (storeInfo["store_yaoqingmsg1"].ToString() != "" && type == 101)
                    {
                        yudingmsg0 = "";
                        yudingmsg = storeInfo["store_yaoqingmsg1"].ToString();
                    }
                    else if (storeInfo["store_yaoqinghan"].ToString() != "" && type == 102)
                    {
                        yudingmsg0 = "";
                        yudingmsg = storeInfo["store_yaoqinghan"].ToString();
                        // Even when the store has its own invitation, a linked per-reservation
                        // template still takes precedence.
                        if (yudingInfo["yuding_yqhmb"].ToString() != "0" && yudingInfo["yqhmb_yaoqinghan"] != DBNull.Value && yudingInfo["yqhmb_yaoqinghan"].ToString() != "")
                        {
                            yudingmsg = yudingInfo["yqhmb_yaoqinghan"].ToString();
                        }
                    }
                }
                if (yudingmsg != "")
                {
                    // Only the filled text is used. The signature GetYudingSms returns in attr is
                    // dropped, and attr keeps the picture URL.
                    yudingmsg = GetYudingSms(datas_index, company_id, store_id, yudingmsg0, yudingmsg, yudingInfo).msg;
                    result.code = 0;
                    result.msg = yudingmsg;
                }
               
            }
            catch (Exception e)
            {
                // attr may already hold the picture URL when an exception arrives, and it is kept.
                Log.WriteSysLog(e.ToString());
                result.code = -1;
                result.msg = "";
            }

            return result;
        }

        /// <summary>
        /// 替换短信
        /// </summary>
        public static ReturnModel GetYudingSms(int datas_index, string company_id, string store_id, string smsmsg0, string smsmsg, Dictionary<string, object> info)
        {
            // An empty main template returns code 0 with empty msg and attr, and makes no database
            // calls.
            ReturnModel result = new ReturnModel();
            //门店短信模板
            if (smsmsg != "")
            {
                try
                {
                    // Company and store are loaded again here, so any caller gets the same
                    // signature and store data without passing them in.
                    Dictionary<string, object> companyInfo = GestDao.CompanyById(datas_index, company_id, true);
                    Dictionary<string, object> storeInfo = StoreDao.StoreByID(datas_index, store_id, true);

                    // The signature is returned in attr. The store value wins when it is
                    // non-empty, as in SendYudingSms.
                    string sms_sign = companyInfo["company_sign"].ToString();
                    if (storeInfo.Count > 0)
                    {
                        if (storeInfo["store_sign"].ToString() != "")
                        {
                            sms_sign = storeInfo["store_sign"].ToString();
                        }
                    }

                    // If the given store is not found, the first store of the company is used.
                    // Because the query has no ORDER BY, SQL does not fix which store "top 1"
                    // returns.
                    if (storeInfo.Count == 0)
                    {
                        storeInfo = DALHelp.SelectOne(datas_index, "select top 1 * from db_store with (nolock) where store_company=@store_company",
                            DBHelper.CreateParameter("store_company", DbType.Int32, company_id)
                            );
                    }

                    string store_name = "";
                    string store_tel = "";
                    string store_address = "";
                    // When the company has no store at all, sample name, phone and address fill
                    // the store placeholders.
                    if (storeInfo.Count == 0)
                    {
                        store_name = "门店一";
                        store_tel = "19999999999";
                        store_address = "北京市朝阳区天安门广场";
                    }
                    else
                    {
                        store_name = storeInfo["store_name"].ToString();
                        store_tel = storeInfo["store_tel"].ToString();
                        store_address = storeInfo["store_address"].ToString();
                    }

                    string area = "";
                    string desk = "";
                    string area_desk = "";
                    // The date defaults to today. It is only used as-is in the sample branch,
                    // because real data overwrites it.
                    string date = System.DateTime.Now.ToString("yyyy-MM-dd");
                    string data1 = "";
                    string data4 = "";
                    string data2 = "";
                    string week = "";

                    string time = "";
                    string shidua = "";
                    string yuding_adddate = "";

                    string user_tel = "";
                    string user_name = "";
                    string user_msg = "";
                    string user_sex = "";

                    string daiding_name = "";
                    string daiding_tel = "";
                    string daiding_zhiwei = "";

                    // The table and guest counts of 1 and 10 are sample values for the empty-info
                    // branch.
                    string zuoshu = "1";
                    string renshu = "10";

                    string moneydDate = "";
                    string moneyd = "";
                    string moneydBianhao = "";

                    string yuding_title = "";

                    // The default class of 2 keeps the extra part unless the booking login is
                    // found with class 1.
                    int loginclass = 2;

                    // With real reservation data, every placeholder comes from info. An empty
                    // dictionary gives a sample rendering of the template.
                    if (info.Count > 0)
                    {
                        date = Convert.ToDateTime(info["yuding_date"]).ToString("yyyy-MM-dd");
                        shidua = info["yuding_shiduan"].ToString();
                        time = info["yuding_ddtime"].ToString();
                        // When yuding_shiduans differs from yuding_shiduan, the reservation spans
                        // several dates. That field holds '|'-separated entries, and the text
                        // before the first ':' in each entry is a date.
                        if (info["yuding_shiduans"].ToString() != info["yuding_shiduan"].ToString())
                        {
                            //多个日期
                            string ddd = info["yuding_shiduans"].ToString();
                            string[] dddarr = ddd.Split('|');
                            for (int i = 0; i < dddarr.Length; i++)
                            {
                                // Leading or trailing '|' produce empty entries, which are
                                // skipped.
                                if (dddarr[i].Length == 0) continue;
                                string[] dddarr2 = dddarr[i].Split(':');
                                // An entry without ':' keeps the previous date, or for the first
                                // entry the reservation date.
                                if (dddarr2.Length > 1)
                                {
                                    date = dddarr2[0];
                                }
                                // Only dates outside the current year get a year prefix in the
                                // short date and the lunar date. data4 always carries the year.
                                if (Convert.ToDateTime(date).Year != DateTime.Now.Year)
                                {
                                    data1 += Convert.ToDateTime(date).ToString("yyyy年");
                                    data2 += ChinaDate.GetSunYearDate(Convert.ToDateTime(date)).ToString("yyyy") + "年";
                                }
                                // Each date is added with a trailing comma. For two entries, data1
                                // becomes "3月1日,3月2日," before the last comma is cut.
                                data1 += Convert.ToDateTime(date).ToString("M月d日") + ",";
                                data4 += Convert.ToDateTime(date).ToString("yyyy年M月d日") + ",";
                                data2 += ChinaDate.GetMonth(Convert.ToDateTime(date)) + ChinaDate.GetDay(Convert.ToDateTime(date)) + ",";
                                week += System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(Convert.ToDateTime(date).DayOfWeek) + ",";
                            }
                            // The trailing comma is removed from all four lists together. At least
                            // one parsed entry makes data1 longer than 1.
                            if (data1.Length > 1)
                            {
                                data1 = data1.Substring(0, data1.Length - 1);
                                data4 = data4.Substring(0, data4.Length - 1);
                                data2 = data2.Substring(0, data2.Length - 1);
                                week = week.Substring(0, week.Length - 1);
                            }

                            // For multiple dates, time and meal period are cleared, so those
                            // placeholders become empty.
                            time = "";
                            shidua = "";
                        }
                        else
                        {
                            // For one date in the current year, month 3 day 5 gives "3月5日". For
                            // another year, the year is prefixed to both the solar and the lunar
                            // text.
                            data1 = Convert.ToDateTime(date).ToString("M月d日");
                            data4 = Convert.ToDateTime(date).ToString("yyyy年M月d日");
                            data2 = ChinaDate.GetMonth(Convert.ToDateTime(date)) + ChinaDate.GetDay(Convert.ToDateTime(date));
                            if (Convert.ToDateTime(date).Year != DateTime.Now.Year)
                            {
                                data1 = Convert.ToDateTime(date).ToString("yyyy年M月d日");
                                data2 = ChinaDate.GetSunYearDate(Convert.ToDateTime(date)).ToString("yyyy") + "年" + ChinaDate.GetMonth(Convert.ToDateTime(date)) + ChinaDate.GetDay(Convert.ToDateTime(date));
                            }
                            // The weekday name follows the server's current culture, so its
                            // language depends on the host settings.
                            week = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(Convert.ToDateTime(date).DayOfWeek);
                        }

                        user_tel = info["yuding_usertel"].ToString().Trim();
                        user_name = info["yuding_username"].ToString().Trim();
                        user_sex = info["yuding_sex"].ToString();
                        // An unknown sex is blanked so the salutation has no gender word.
                        if (user_sex == "未知")
                        {
                            user_sex = "";
                        }
                        user_msg = user_name;
                        // The salutation is the surname plus the sex. The first two characters are
                        // used for the listed compound surnames, otherwise the first character.
                        // For example, "张三" with "先生" gives "张先生". A one-character name is kept
                        // whole.
                        if (user_msg.Length > 1)
                        {
                            if (user_msg.StartsWith("诸葛") || user_msg.StartsWith("欧阳") || user_msg.StartsWith("上官") || user_msg.StartsWith("司马")
                            || user_msg.StartsWith("公孙") || user_msg.StartsWith("慕容") || user_msg.StartsWith("太史") || user_msg.StartsWith("端木")
                            || user_msg.StartsWith("东方") || user_msg.StartsWith("南宫"))
                            {
                                user_msg = user_msg.Substring(0, 2);
                            }
                            else
                            {
                                user_msg = user_msg.Substring(0, 1);
                            }
                        }
                        user_msg += user_sex;

                        zuoshu = info["yuding_zuoshu"].ToString();
                        renshu = info["yuding_renshu"].ToString();

                        // The deposit date is optional. SendYudingSms passes client data that may
                        // not contain the key, and a DBNull value leaves it empty.
                        if (info.ContainsKey("yuding_moneyddate") && info["yuding_moneyddate"] !=DBNull.Value)
                        {
                            moneydDate = Convert.ToDateTime(info["yuding_moneyddate"]).ToString("yyyy-MM-dd");
                        }
                        // The deposit amount is formatted with two decimals, so 200 becomes
                        // "200.00". A missing or null amount throws and ends in the catch.
                        moneyd = Convert.ToDecimal(info["yuding_moneyd"]).ToString("F2");
                        moneydBianhao = info["yuding_moneydbianhao"].ToString();

                        yuding_title = info["yuding_title"].ToString();

                        // The login that made the booking supplies the proxy fields and the class.
                        // If it is not found, those fields stay empty and the class stays 2.
                        Dictionary<string, object> logininfo56 = DALHelp.SelectKey(datas_index, "login_id", info["yuding_login1"],
                            "db_login with (nolock)",
                            "login_name,login_code,login_class,login_zhiwei");
                        if (logininfo56.Count > 0)
                        {
                            daiding_name = logininfo56["login_name"].ToString();
                            daiding_tel = logininfo56["login_code"].ToString();
                            daiding_zhiwei = logininfo56["login_zhiwei"].ToString();

                            loginclass = Convert.ToInt16(logininfo56["login_class"]);
                        }

                        // The area category name is read through the area record and is used for
                        // the area placeholders.
                        string areacate_name = DBHelper.DBNList[datas_index].ExecuteScalar(
                                 @"select areacate_name from db_area with (nolock) left join db_areacate with (nolock) on areacate_id=area_cate where area_id=@area_id",
                                 DBHelper.CreateParameter("area_id", DbType.Int32, info["yuding_area"])
                                );
                        // A desk name is shown only when yuding_isareals is 1. The stored name
                        // list is preferred, and yuding_areastr is the fallback.
                        if (Convert.ToInt16(info["yuding_isareals"]) == 1)
                        {
                            if (info["yuding_areanamels"].ToString().Length > 0)
                            {
                                desk = info["yuding_areanamels"].ToString();
                            }
                            else
                            {
                                desk = info["yuding_areastr"].ToString();
                            }

                        }
                        // With category "二楼" and desk "包厢一", area_desk is "二楼(包厢一)". With no desk,
                        // it is just the category.
                        area_desk = areacate_name;
                        if (desk.Length > 0)
                        {
                            area_desk = areacate_name + "(" + desk + ")";
                        }
                        area = areacate_name;
                    }
                    else
                    {
                        // These sample values let a template be previewed without a reservation.
                        area_desk = "二楼(包厢一)";
                        desk = "包厢一";
                        area = "二楼";
                        time = "18:00";
                        shidua = "晚餐";
                        data1 = Convert.ToDateTime(date).ToString("M月d日");
                        data4 = Convert.ToDateTime(date).ToString("yyyy年M月d日");
                        data2 = ChinaDate.GetMonth(Convert.ToDateTime(date)) + ChinaDate.GetDay(Convert.ToDateTime(date));
                        week = System.Globalization.CultureInfo.CurrentCulture.DateTimeFormat.GetDayName(Convert.ToDateTime(date).DayOfWeek);
                        user_tel = "18888888888";
                        user_name = "张三";
                        user_msg = "张先生";
                        user_sex = "先生";
                        daiding_name = "李四";
                        daiding_tel = "18888888888";
                        daiding_zhiwei = "销售经理";
                        moneydDate = "2022-10-01";
                        moneyd = "0.00";
                        moneydBianhao = "1234567890";
                        yuding_title = "**小朋友的生日";


                    }

                    // Every occurrence of each token is replaced. The tokens differ, so "#区域#"
                    // does not match inside "#区域(桌台)#", and "#公历日期#" does not match inside
                    // "#公历日期(带年份)#". The banquet token reuses the meal period with 餐 changed to 宴,
                    // so "晚餐" gives "晚宴".
                    String smstext = smsmsg
                                    .Replace("#门店名称#", store_name)
                                    .Replace("#门店地址#", store_address)
                                    .Replace("#门店电话#", store_tel)
                                    .Replace("#客户手机号#", user_tel)
                                    .Replace("#某先生/女士#", user_msg)
                                    .Replace("#姓名#", user_name)
                                    .Replace("#性别#", user_sex)
                                    .Replace("#区域#", area)
                                    .Replace("#桌台#", desk)
                                    .Replace("#区域(桌台)#", area_desk)
                                    .Replace("#桌数#", zuoshu)
                                    .Replace("#人数#", renshu)
                                    .Replace("#公历日期#", data1)
                                    .Replace("#公历日期(带年份)#", data4)
                                    .Replace("#农历日期#", data2)
                                    .Replace("#星期几#", week)
                                    .Replace("#开餐时间#", time)
                                    .Replace("#午餐/晚餐#", shidua)
                                    .Replace("#午宴/晚宴#", shidua.Replace("餐", "宴"))
                                    .Replace("#收款日期#", moneydDate)
                                    .Replace("#订金金额#", moneyd)
                                    .Replace("#收据编号#", moneydBianhao)
                                    .Replace("#预订标题#", yuding_title)
                        ;

                    // The proxy tokens are replaced in a separate step, and the same values are
                    // then used for the extra part.
                    smstext = smstext
                                    .Replace("#代订人姓名#", daiding_name)
                                    .Replace("#代订人电话#", daiding_tel)
                                    .Replace("#代订人职位#", daiding_zhiwei)
                        ;

                    // The extra part is appended after a CRLF only when it is non-empty and the
                    // booking login's class is not 1.
                    if (smsmsg0 != "" && loginclass != 1)
                    {
                        smstext += "\r\n";
                        smstext += smsmsg0
                            .Replace("#代订人姓名#", daiding_name)
                            .Replace("#代订人电话#", daiding_tel)
                            .Replace("#代订人职位#", daiding_zhiwei)
                            ;
                    }

                    result.code = 0;
                    result.msg = smstext;
                    result.attr = sms_sign;
                }
                catch (Exception e)
                {
                    // On failure the text is empty and no signature is returned.
                    result.code = -1;
                    result.msg = "";
                    Log.WriteSysLog(e.ToString());
                }
            }
            else
            {
                result.code = 0;
                result.msg = "";
                result.attr = "";
            }
            return result;
        }





        /// <summary>
        /// 预订删除
        /// </summary>
        public static ReturnModel YudingDelete(int datas_index, string yuding_id, string sessionid)
        {
            // An empty sessionid skips authorization and also the operation log written later.
            ReturnModel result = new ReturnModel();
            Dictionary<string, object> logininfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                result = bll.CheckUserAuthorization(sessionid);
                logininfo = bll.loginInfo;
                if (result.code != 0)
                {
                    return result;
                }
            }

            // The row is read before deletion so that the log message can describe the removed
            // reservation. This read is outside the try block.
            Dictionary<string, object> info = DALHelp.SelectKey(datas_index, "yuding_id", yuding_id, "db_yuding with (nolock)", "yuding_date,yuding_shiduan,yuding_shiduans,yuding_username,yuding_usertel,yuding_company,yuding_statu,yuding_areastr");

            // The reservation and its log rows are deleted in one transaction, and the transaction
            // is committed only after both statements.
            TSHelper tSHelper = new TSHelper(datas_index);
            try
            {
                tSHelper.Delete("yuding_id", yuding_id, "db_yuding");
                tSHelper.ExecuteNonQuery("delete from db_ydrizi where ydrizi_yuding=@ydrizi_yuding",
                    DBHelper.CreateParameter("ydrizi_yuding", DbType.Int32, yuding_id)
                    );
                tSHelper.TSCommit();
                result.code = 0;
                result.msg = "操作成功";

                if (sessionid != "" && logininfo.Count > 0 && info.Count > 0)
                {
                    // The log text lists area, date, meal period and name. Status 9 is logged as
                    // "删除商机" with name and phone instead.
                    string msg = "删除预订 " + info["yuding_areastr"].ToString() + " " + Convert.ToDateTime(info["yuding_date"]).ToString("yyyy-MM-dd") + " " + info["yuding_shiduan"].ToString() + " " + info["yuding_username"].ToString();
                    if (Convert.ToInt16(info["yuding_statu"]) == 9)
                    {
                        msg = "删除商机 " + info["yuding_username"].ToString() + " " + info["yuding_usertel"].ToString();
                    }
                    // The message is cut to at most 200 characters.
                    if (msg.Length > 200)
                    {
                        msg = msg.Substring(0, 200);
                    }
                    LoginBLL.RiziInsert(datas_index, 1, info["yuding_company"].ToString(), logininfo["login_id"].ToString(), msg, "预订", logininfo["login_store1"].ToString());
                }

                return result;
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                // Any exception in the block rolls back the transaction and returns "系统错误".
                tSHelper.TSRollback();
                result.code = -1;
                result.msg = "系统错误";
                return result;
            }
        }



        /// <summary>
        /// 预订删除
        /// </summary>
        public static ReturnModel YudingDelete2(int datas_index, string yuding_id, string sessionid)
        {
            ReturnModel result = new ReturnModel();
            Dictionary<string, object> logininfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bll = new BLLBase(datas_index);
                result = bll.CheckUserAuthorization(sessionid);
                logininfo = bll.loginInfo;
                if (result.code != 0)
                {
                    return result;
                }
            }

            Dictionary<string, object> info = DALHelp.SelectKey(datas_index, "yuding_id", yuding_id, "db_yuding with (nolock)", "yuding_date,yuding_shiduan,yuding_shiduans,yuding_username,yuding_company,yuding_areastr");


            try
            {
                // This is a soft delete. The row and its db_ydrizi log rows stay in place, and
                // only yuding_del is set to 1. No operation log is written.
                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_yuding set yuding_del=1 where yuding_id=@yuding_id", DBHelper.CreateParameter("yuding_id", DbType.Int32, yuding_id));

                result.code = 0;
                result.msg = "操作成功";
                return result;
            }
            catch (Exception e)
            {
                Log.WriteSysLog(e.ToString());
                result.code = -1;
                result.msg = "系统错误";
                return result;
            }
        }


    }
}
