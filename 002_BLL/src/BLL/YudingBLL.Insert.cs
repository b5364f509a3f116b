/*
 * Creates a booking for a store: it checks the caller and the input, may create or update the
 * linked member, picks the dangwei time window, and checks each chosen table against existing
 * bookings before anything is written. The booking rows, deposit, call link and lock removal are
 * then written through tsHelper and committed together. The sessionid argument steers most
 * branches. An empty value skips authorization and the session-only steps (phone checks, member
 * refresh, lock removal, logs, notifications) but still runs the dangwei and table checks;
 * "upload" skips those as well. The info dictionary is changed step by step, and its final
 * contents are what tsHelper.Insert receives. Work after TSCommit (suspicious-order records,
 * detail row, log, SMS, WeChat pushes) runs outside the transaction, and a failure there is still
 * reported as success.
 */
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text.RegularExpressions;
using System.Web;


namespace BLL
{
    public partial class YudingBLL
    {
        /// <summary>
        /// Returns a ReturnModel whose code is 0 on success, with attr holding the new yuding_id
        /// and data2 the joined detail row. Every validation failure returns code -1 and a message
        /// before any write. call_id goes through Convert.ToInt32, so it must be numeric. smsaction
        /// "2" asks for SMS to the booker.
        /// </summary>
        public static ReturnModel YudingInsert(int datas_index, Dictionary<string, object> info, string smsaction, string call_id, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object> { };
            // loginInfo stays empty unless a real session is checked; later reads of
            // loginInfo["login_id"] sit either under the same session guard or behind a Count
            // test.
            if (sessionid != "" && sessionid != "upload")
            {
                BLLBase bLLBase = new BLLBase(datas_index);
                // Authorization produces its own ReturnModel, and any non-zero code is handed back
                // to the caller unchanged.
                rm = bLLBase.CheckUserAuthorization(sessionid);
                loginInfo = bLLBase.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // Caps member_code at 20 characters for every caller, before the store is even looked
            // up.
            if (info.ContainsKey("member_code") && info["member_code"].ToString().Length > 20)
            {
                rm.code = -1;
                rm.msg = "手机号不能超过20位";
                return rm;
            }
            // The store record is loaded once and reused for its setting bits, time-slot layout,
            // deposit total and name; after a deposit it is raised in memory and written back to
            // cache.
            Dictionary<string, object> store = SqlDao.StoreDao.StoreByID(datas_index, info["yuding_store"].ToString(), true);
            if (store.Count == 0)
            {
                rm.code = -1;
                rm.msg = "预订门店不存在";
                return rm;
            }
            if (sessionid != "" && sessionid != "upload")
            {
                // When store_noseller is 1, the booking phone may not equal the login_code of any
                // login whose login_store1 is this store. The match is an exact string compare,
                // and yuding_usertel must be present in info.
                if (Convert.ToInt16(store["store_noseller"]) == 1)
                {
                    List<Dictionary<string, object>> logins = DALHelp.Selects(datas_index, "select login_code from db_login with (nolock) where login_store1=@login_store1",
                new IDbDataParameter[] { DBHelper.CreateParameter("login_store1",DbType.Int32,info["yuding_store"])});
                    int index = logins.FindIndex(infof => infof["login_code"].ToString() == info["yuding_usertel"].ToString());
                    if (index > -1)
                    {
                        rm.msg = "不能使用销售经理手机号进行预订";
                        rm.code = -1;
                        return rm;
                    }
                }
                // Bit 1 of store_setting turns on mobile-number checking for a non-empty
                // yuding_usertel. The pattern needs 11 digits, starting with 1 and then a digit
                // from 3 to 9, so 13812345678 passes while 12812345678 or any 12-digit number
                // fails.
                if ((Convert.ToInt64(store["store_setting"]) & 1) == 1 && info.ContainsKey("yuding_usertel") && info["yuding_usertel"].ToString() != "")
                {
                    if (!Regex.IsMatch(info["yuding_usertel"].ToString(), @"^1[3-9]\d{9}$"))
                    {
                        rm.msg = "请输入正确的手机号码";
                        rm.code = -1;
                        return rm;
                    }
                }
            }

            // store_shiduanset holds '@'-joined segments of the form 'start|end|init', so
            // 'a|b|c@d|e|f' yields two entries. Each segment needs at least three '|' parts or the
            // indexing throws, and because this runs before the try block that exception leaves
            // the method. The list is read only when extra rows are made for other time slots.
            string storeShiduan = store["store_shiduanset"].ToString();
            List<Dictionary<string, object>> shiduanLists = new List<Dictionary<string, object>> { };
            string[] shiduans = storeShiduan.Split('@');
            for (int i = 1; i <= shiduans.Length; i++)
            {
                string[] shiduan = shiduans[i - 1].Split('|');
                shiduanLists.Add(new Dictionary<string, object>() { { "starttime", shiduan[0] }, { "endtime", shiduan[1] }, { "inittime", shiduan[2] } });
            }
            // Every '&' in the booker's name becomes the full-width '＆' before the name is copied
            // into a new member or the booking.
            if (info.ContainsKey("yuding_username") && info["yuding_username"].ToString().Contains("&"))
            {
                info["yuding_username"] = info["yuding_username"].ToString().Replace("&", "＆");
            }
            Dictionary<string, object> member = new Dictionary<string, object> { };
            // A member id of "0" together with a phone means no member was chosen, so one is
            // created from the booking's contact fields with member_laiyuan 6. The new id
            // (rmin.attr) replaces yuding_member, and member_class is taken from the returned
            // data. Since the id is then no longer "0", the next block reloads this same member
            // when a real session is present.
            if (info.ContainsKey("yuding_member") && info["yuding_member"].ToString() == "0" && info.ContainsKey("yuding_usertel") && info["yuding_usertel"].ToString() != "")
            {
                //如果会员没传数据，则新建会员
                member["member_company"] = info["yuding_company"];
                member["member_store"] = info["yuding_store"];
                member["member_code"] = info["yuding_usertel"];
                member["member_name"] = info["yuding_username"]; ;
                member["member_danwei"] = info["yuding_danwei"];
                member["member_sex"] = info["yuding_sex"];
                member["member_login"] = info["yuding_login1"];
                member["member_loginfp"] = info["yuding_login1"];
                member["member_xihao"] = info["yuding_xihao"];
                member["member_laiyuan"] = 6;
                ReturnModel rmin = MemberBLL.MemberInsert(datas_index, member, "");
                info["yuding_member"] = rmin.attr;
                member["member_class"] = ((Dictionary<string, object>)rmin.data)["member_class"];
            }
            // For an existing or just-created member under a real session, the full member record
            // replaces the dictionary, and a missing record aborts with -1. info["yuding_danwei"]
            // is read here without a key check, so session callers must send it.
            if (info.ContainsKey("yuding_member") && info["yuding_member"].ToString() != "0" && sessionid != "" && sessionid != "upload")
            {
                member = SqlDao.MemberDao.MemberLoginById(datas_index, info["yuding_member"].ToString(), true);
                if (member.Count == 0)
                {
                    rm.code = -1;
                    rm.msg = "会员不存在";
                    return rm;
                }
                // An empty booking danwei is filled from the member. This also stops the danwei
                // comparison below from overwriting the member with a blank value.
                if (info["yuding_danwei"].ToString() == "")
                {
                    info["yuding_danwei"] = member["member_danwei"];
                }
                // Fills placeholder member data. The name is replaced only when the stored name is
                // the placeholder and a name was sent. The sex is always rewritten inside this
                // block, to yuding_sex if sent or to the default otherwise. Each of the three
                // update blocks refreshes the cache entry member_{datas_index}_{member_id} with
                // the changed dictionary.
                if ((info.ContainsKey("yuding_username") && member["member_name"].ToString() == "无名") || (info.ContainsKey("yuding_sex") && member["member_sex"].ToString() == "未知"))
                {
                    string usname = member["member_name"].ToString();
                    if (info.ContainsKey("yuding_username") && usname == "无名")
                    {
                        usname = info["yuding_username"].ToString();
                        member["member_name"] = usname;
                    }
                    string sex = "先生";
                    if (info.ContainsKey("yuding_sex"))
                    {
                        sex = info["yuding_sex"].ToString();
                    }
                    member["member_sex"] = sex;
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_name=@member_name,member_sex=@member_sex where member_id=@member_id",
                    new IDbDataParameter[] { DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"]),
                     DBHelper.CreateParameter("member_name", DbType.String, usname),
                     DBHelper.CreateParameter("member_sex", DbType.String, sex) });
                    CyriFen.Utils.SetCache("member_" + datas_index.ToString() + "_" + member["member_id"].ToString(), member);
                }
                if (info.ContainsKey("yuding_danwei") && member["member_danwei"].ToString() != info["yuding_danwei"].ToString())
                {
                    member["member_danwei"] = info["yuding_danwei"];
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_danwei=@member_danwei where member_id=@member_id",
                    new IDbDataParameter[] { DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"]),
                     DBHelper.CreateParameter("member_danwei", DbType.String, info["yuding_danwei"]) });
                    CyriFen.Utils.SetCache("member_" + datas_index.ToString() + "_" + member["member_id"].ToString(), member);
                }
                // Preference text is copied only when a non-empty value differs, so a blank
                // yuding_xihao never clears the member's stored preference.
                if (info.ContainsKey("yuding_xihao") && info["yuding_xihao"].ToString() != "" && member["member_xihao"].ToString() != info["yuding_xihao"].ToString())
                {
                    member["member_xihao"] = info["yuding_xihao"];
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_xihao=@member_xihao where member_id=@member_id",
                    new IDbDataParameter[] { DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"]),
                     DBHelper.CreateParameter("member_xihao", DbType.String, info["yuding_xihao"]) });
                    CyriFen.Utils.SetCache("member_" + datas_index.ToString() + "_" + member["member_id"].ToString(), member);
                }
                //取此人最近一次来的时候的经理
                object login1 = DBHelper.DBNList[datas_index].ExecuteScalar("select top 1 yuding_login1 from db_yuding with (nolock) where yuding_member=@yuding_member and yuding_store=@yuding_store and yuding_statu>1 and yuding_isok=1 order by yuding_date desc",
                 new IDbDataParameter[] { DBHelper.CreateParameter("yuding_member", DbType.Int32, member["member_id"]),
                        DBHelper.CreateParameter("yuding_store", DbType.Int32, info["yuding_store"])});
                // The source row is the member's latest booking at this store by yuding_date,
                // among those with yuding_statu above 1 and yuding_isok 1. That row's
                // yuding_login1 becomes yuding_loginsc. With no such booking the key stays unset
                // and later defaults to 0.
                if (login1 != null)
                {
                    info["yuding_loginsc"] = login1;
                }
            }
            // oldstartdate and oldenddate hold the bounds of the matched dangwei window. They stay
            // empty when no dangwei rows exist and for "upload", and then the table check ignores
            // yuding_date2.
            DateTime yudingStartTime;
            string oldstartdate = "";
            string oldenddate = "";
            if (!info.ContainsKey("yuding_dangwei"))
            {
                info["yuding_dangwei"] = "";
            }
            if (sessionid != "upload")
            {
                // Dangwei rows for this store, date and slot are compared with yuding_date plus
                // yuding_ddtime using a half-open range. With rows 17:00–19:00 and 19:00–21:00, a
                // booking at 19:00 takes the second row.
                List<Dictionary<string, object>> dwInfos = DALHelp.Selects(datas_index, "select dangwei_name,dangwei_starttime,dangwei_endtime from db_dangwei with (nolock) where dangwei_store=@dangwei_store and dangwei_date=@dangwei_date and dangwei_shiduan=@dangwei_shiduan",
             new IDbDataParameter[] { DBHelper.CreateParameter("dangwei_store", DbType.Int32, info["yuding_store"]),
                        DBHelper.CreateParameter("dangwei_date", DbType.DateTime, info["yuding_date"]),
                        DBHelper.CreateParameter("dangwei_shiduan", DbType.String, info["yuding_shiduan"]) });
                //取当前档位时间
                if (dwInfos.Count > 0)
                {
                    bool nongps = false;
                    // Date and time are joined with a space and parsed, so both must be strings
                    // Convert.ToDateTime accepts.
                    yudingStartTime = Convert.ToDateTime(info["yuding_date"].ToString() + " " + info["yuding_ddtime"].ToString());
                    foreach (Dictionary<string, object> infof in dwInfos)
                    {
                        DateTime dwStartTime = Convert.ToDateTime(info["yuding_date"].ToString() + " " + infof["dangwei_starttime"].ToString());
                        DateTime dwEndTime = Convert.ToDateTime(info["yuding_date"].ToString() + " " + infof["dangwei_endtime"].ToString());

                        if (yudingStartTime >= dwStartTime && yudingStartTime < dwEndTime)
                        {
                            info["yuding_dangwei"] = infof["dangwei_name"];
                            oldstartdate = info["yuding_date"].ToString() + " " + infof["dangwei_starttime"].ToString();
                            oldenddate = info["yuding_date"].ToString() + " " + infof["dangwei_endtime"].ToString();
                            nongps = true;
                            break;
                        }
                    }
                    // When no range contains the time, as for 21:30 in the example above, the
                    // first returned row is used. yuding_ddtime and yuding_date2 move to that
                    // row's start. The query has no ORDER BY, so which row comes first is up to
                    // the database.
                    if (!nongps)
                    {
                        info["yuding_dangwei"] = dwInfos[0]["dangwei_name"];
                        info["yuding_ddtime"] = dwInfos[0]["dangwei_starttime"];
                        info["yuding_date2"] = info["yuding_date"].ToString() + " " + dwInfos[0]["dangwei_starttime"].ToString();
                        oldstartdate = info["yuding_date"].ToString() + " " + dwInfos[0]["dangwei_starttime"].ToString();
                        oldenddate = info["yuding_date"].ToString() + " " + dwInfos[0]["dangwei_endtime"].ToString();
                    }
                }
            }
            // yuding_shiduans falls back to the single yuding_shiduan, so a plain booking yields
            // one lock entry for its own date and slot.
            if (!info.ContainsKey("yuding_shiduans"))
            {
                info["yuding_shiduans"] = info["yuding_shiduan"];
            }
            List<Dictionary<string, object>> arealocks = new List<Dictionary<string, object>>();
            string oldyuding_remark = "";
            // yuding_shiduans is '|'-separated, and each item is either a comma list of slots for
            // the booking's date or 'date:slots'. For 'D1:A,B|D2:A' this builds three entries:
            // (D1,A), (D1,B) and (D2,A). Empty items and empty slot names are skipped, and each
            // date must parse with Convert.ToDateTime. The same loop builds the readable
            // date-and-slot list used in the push message.
            string[] ydss = info["yuding_shiduans"].ToString().Split('|');
            for (int i = 0; i < ydss.Length; i++)
            {
                if (ydss[i].Length == 0)
                {
                    continue;
                }
                string[] shiduans2 = ydss[i].Split(':');
                string shiduandate = info["yuding_date"].ToString();
                string shiduanstr = shiduans2[0];//预订日期+时段
                if (shiduans2.Length > 1)
                {
                    shiduandate = shiduans2[0];
                    shiduanstr = shiduans2[1];
                }
                string[] mShiduan = shiduanstr.Split(',');//时段
                for (int j = 0; j < mShiduan.Length; j++)
                {
                    if (mShiduan[j].Length == 0)
                    {
                        continue;
                    }
                    Dictionary<string, object> dickey = new Dictionary<string, object>();
                    dickey["yuding_date"] = shiduandate;
                    dickey["yuding_shiduan"] = mShiduan[j];
                    arealocks.Add(dickey);
                    oldyuding_remark += Convert.ToDateTime(shiduandate).ToString("yyyy年MM月dd日") + mShiduan[j] + ",";
                }
            }
            // Drops the trailing comma left by the loop above.
            if (oldyuding_remark.Length > 1) oldyuding_remark = oldyuding_remark.Substring(0, oldyuding_remark.Length - 1);

            // zxtime is taken once and reused as the default yuding_adddate and as the shuadan add
            // date, so those records share one timestamp.
            string zxtime = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff");
            int renshu = 0;
            // Every non-empty id in yuding_areas must exist in db_area. The first becomes
            // yuding_area, and the area_seat values are summed into yuding_renshubz. For example,
            // areas '5,,7' with 10 and 12 seats give yuding_area 5 and a total of 22.
            string[] yourea = info["yuding_areas"].ToString().Split(',');
            int xuhao = 0;
            for (int i = 0; i < yourea.Length; i++)
            {
                if (yourea[i].Length == 0)
                {
                    continue;
                }
                if (xuhao == 0)
                {
                    info["yuding_area"] = yourea[i];
                }
                xuhao++;
                Dictionary<string, object> areainfo = DALHelp.SelectKey(datas_index, "area_id", yourea[i], "db_area", "area_name,area_seat");
                if (areainfo.Count == 0)
                {
                    rm.code = -1;
                    rm.msg = "桌台不存在";
                    return rm;
                }
                renshu += Convert.ToInt32(areainfo["area_seat"]);
                //仅限于人工和api手工选择桌台的情况
                if ((sessionid != "upload"))
                {
                    // Each table is checked against every (date, slot) entry. A count above zero
                    // aborts the whole insert with a message naming the date, slot, dangwei and
                    // table.
                    for (int l = 0; l < arealocks.Count; l++)
                    {
                        List<IDbDataParameter> pmultis = new List<IDbDataParameter>();
                        pmultis.Add(DBHelper.CreateParameter("yuding_date", DbType.DateTime, arealocks[l]["yuding_date"]));
                        pmultis.Add(DBHelper.CreateParameter("yuding_store", DbType.Int32, info["yuding_store"]));
                        pmultis.Add(DBHelper.CreateParameter("yuding_shiduan", DbType.String, arealocks[l]["yuding_shiduan"]));
                        // The id and the stored list are both wrapped in commas, so charindex
                        // matches whole ids only: ',3,' is found in ',13,3,' but not in ',13,'.
                        pmultis.Add(DBHelper.CreateParameter("area_id", DbType.String, "," + yourea[i] + ","));
                        string sqlStr = "";
                        // When a dangwei window was matched, only bookings whose yuding_date2
                        // falls inside it count. The same table can therefore hold separate
                        // bookings in one slot under different dangwei windows.
                        if (oldstartdate != "" && oldenddate != "")
                        {
                            sqlStr += " and yuding_date2>=@starttime and yuding_date2<@endtime";
                            pmultis.Add(DBHelper.CreateParameter("starttime", DbType.DateTime, oldstartdate));
                            pmultis.Add(DBHelper.CreateParameter("endtime", DbType.DateTime, oldenddate));
                        }
                        // Bookings with status 2 to 5 inclusive occupy a table. This read goes
                        // straight to DBHelper, outside tsHelper.
                        int aheaddingCount = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(yuding_id) from db_yuding where yuding_date=@yuding_date and yuding_store=@yuding_store and yuding_shiduan=@yuding_shiduan" + sqlStr + " and charindex(@area_id, ','+yuding_areas+',')>0 and yuding_statu>1 and yuding_statu<6",
                        pmultis.ToArray()));
                        if (aheaddingCount > 0)
                        {
                            rm.code = -1;
                            rm.msg = arealocks[l]["yuding_date"].ToString() + arealocks[l]["yuding_shiduan"].ToString() + info["yuding_dangwei"].ToString() +" 桌台【" + areainfo["area_name"].ToString() + "】已被预订";
                            return rm;
                        }
                    }
                }
            }
            info["yuding_renshubz"] = renshu;
            // Under a real session with both logins present, a yuding_leixintype of "1" makes
            // yuding_login2 equal yuding_login1 when they differ.
            if (sessionid != "" && sessionid != "upload" && info.ContainsKey("yuding_login1") && info.ContainsKey("yuding_login2"))
            {
                if (info["yuding_login1"].ToString() != info["yuding_login2"].ToString())
                {
                    if (info.ContainsKey("yuding_leixintype") && info["yuding_leixintype"].ToString() == "1")
                    {
                        info["yuding_login2"] = info["yuding_login1"];
                    }
                }
            }
            string yuding_areastr = "";
            // Unless the caller supplied yuding_areastr, table names are joined with commas
            // ordered by area_order descending, then area_id, via FOR XML PATH. STUFF removes the
            // leading comma, and the result is cut to 500 characters.
            if (!info.ContainsKey("yuding_areastr") && info["yuding_areas"].ToString() != "")
            {
                yuding_areastr = DBHelper.DBNList[datas_index].ExecuteScalar("select stuff((select ','+area_name from db_area with (nolock) where charindex(',' + cast(area_id as varchar) + ',',@yuding_areas)>0 order by area_order desc,area_id for xml path('')),1,1,'') as yuding_areastr",
                    new IDbDataParameter[] { DBHelper.CreateParameter("yuding_areas", DbType.String, "," + info["yuding_areas"].ToString() + ",")
                    });
                if (yuding_areastr.Length > 500)
                {
                    yuding_areastr = yuding_areastr.Substring(0, 500);
                }
            }
            // Writes made through tsHelper end together at TSCommit or TSRollback. The reads above
            // and the follow-up work after commit go through DBHelper or DALHelp instead.
            TSHelper tsHelper = new TSHelper(datas_index);
            // committed records that TSCommit has run. The catch block uses it to report a later
            // failure as success rather than rolling back.
            bool committed = false;
            try
            {
                // yuding_bianhao gets a fresh id, and yuding_bianhao2 keeps this first value.
                // Extra rows made below get new bianhao values but share this bianhao2.
                info["yuding_bianhao"] = CyriFen.Utils.CreateID;
                info["yuding_bianhao2"] = info["yuding_bianhao"];
                //保险点判断，默认0值
                info["yuding_genjinnum"] = 0;
                // The fields in this group are always reset, overwriting anything the caller sent;
                // the lines after them fill only keys that are missing.
                info["yuding_checkstatu"] = 0;
                info["yuding_checkmemo"] = "";
                info["yuding_iscai"] = 0;
                info["yuding_iszuo"] = 0;
                info["yuding_backyy"] = "";
                info["yuding_backmemo"] = "";
                info["yuding_moneydback"] = 0;
                info["yuding_moneydbacktype"] = 0;
                info["yuding_moneydbacklogin"] = 0;
                info["yuding_del"] = 0;
                info["yuding_areaold"] = "";
                info["yuding_idapi"] = "";
                if (!info.ContainsKey("yuding_areastr")) info["yuding_areastr"] = yuding_areastr;
                if (!info.ContainsKey("yuding_area")) info["yuding_area"] = 0;
                if (!info.ContainsKey("yuding_adddate")) info["yuding_adddate"] = zxtime;
                if (!info.ContainsKey("yuding_isok")) info["yuding_isok"] = 0;
                if (!info.ContainsKey("yuding_isyixiang")) info["yuding_isyixiang"] = 0;
                if (!info.ContainsKey("yuding_renshus")) info["yuding_renshus"] = "";
                if (!info.ContainsKey("yuding_zuoshus")) info["yuding_zuoshus"] = "";
                if (!info.ContainsKey("yuding_beizuo2")) info["yuding_beizuo2"] = 0;
                if (!info.ContainsKey("yuding_beizuo3")) info["yuding_beizuo3"] = 0;
                if (!info.ContainsKey("yuding_laiyuan")) info["yuding_laiyuan"] = 0;
                if (!info.ContainsKey("yuding_isokmoney")) info["yuding_isokmoney"] = 0;
                if (!info.ContainsKey("yuding_xihao")) info["yuding_xihao"] = "";
                if (!info.ContainsKey("yuding_accmember")) info["yuding_accmember"] = "";
                if (!info.ContainsKey("yuding_huoyuedu")) info["yuding_huoyuedu"] = 0;
                if (!info.ContainsKey("yuding_huoyueduold")) info["yuding_huoyueduold"] = 0;
                if (!info.ContainsKey("yuding_liucheng")) info["yuding_liucheng"] = 0;
                if (!info.ContainsKey("yuding_membercate")) info["yuding_membercate"] = 0;
                if (!info.ContainsKey("yuding_moneyd")) info["yuding_moneyd"] = 0;
                if (!info.ContainsKey("yuding_moneydtype")) info["yuding_moneydtype"] = 0;
                if (!info.ContainsKey("yuding_moneydbianhao")) info["yuding_moneydbianhao"] = "";
                if (!info.ContainsKey("yuding_moneydmemo")) info["yuding_moneydmemo"] = "";
                // yuding_moneyddate is set only for a positive deposit, at second precision rather
                // than zxtime's milliseconds.
                if (info.ContainsKey("yuding_moneyd") && Convert.ToDecimal(info["yuding_moneyd"]) > 0)
                {
                    info["yuding_moneyddate"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                if (!info.ContainsKey("yuding_loginsc")) info["yuding_loginsc"] = 0;
                if (!info.ContainsKey("yuding_checknum")) info["yuding_checknum"] = 0;
                if (!info.ContainsKey("yuding_smsnum")) info["yuding_smsnum"] = 0;
                if (!info.ContainsKey("yuding_suretype")) info["yuding_suretype"] = 0;
                if (!info.ContainsKey("yuding_logindb")) info["yuding_logindb"] = 0;
                if (!info.ContainsKey("yuding_msgsend")) info["yuding_msgsend"] = 0;
                if (!info.ContainsKey("yuding_areanamels")) info["yuding_areanamels"] = "";
                if (!info.ContainsKey("yuding_isareals")) info["yuding_isareals"] = 1;
                if (!info.ContainsKey("yuding_isfenpei")) info["yuding_isfenpei"] = 0;
                if (!info.ContainsKey("yuding_yqhmb")) info["yuding_yqhmb"] = 0;
                if (!info.ContainsKey("yuding_zdgz")) info["yuding_zdgz"] = 0;
                if (!info.ContainsKey("yuding_title")) info["yuding_title"] = "";
                // The second and third contact fields are removed from info, so they are not part
                // of what tsHelper.Insert receives.
                if (info.ContainsKey("yuding_usertel2")) info.Remove("yuding_usertel2");
                if (info.ContainsKey("yuding_username2")) info.Remove("yuding_username2");
                if (info.ContainsKey("yuding_sex2")) info.Remove("yuding_sex2");
                if (info.ContainsKey("yuding_usersf2")) info.Remove("yuding_usersf2");
                if (info.ContainsKey("yuding_usertel3")) info.Remove("yuding_usertel3");
                if (info.ContainsKey("yuding_username3")) info.Remove("yuding_username3");
                if (info.ContainsKey("yuding_sex3")) info.Remove("yuding_sex3");
                if (info.ContainsKey("yuding_usersf3")) info.Remove("yuding_usersf3");
                // info is handed whole to tsHelper.Insert for db_yuding. The id of this first row
                // is the one returned to the caller and used for the deposit, call link and log.
                string yuding_id = tsHelper.Insert(info, "db_yuding", "yuding_id");
                // The first row's date and slot are captured before the loop below rewrites info.
                // Lock removal and the skip test need these original values.
                string yuding_date = info["yuding_date"].ToString();
                string yuding_shiduan = info["yuding_shiduan"].ToString();
                // For multi-slot bookings, each other (date, slot) entry gets its own row built
                // from the same info dictionary. Every field except bianhao, date, slot, ddtime
                // and date2 carries over from the previous row. The entry equal to the first row
                // is skipped.
                if (arealocks.Count > 1)
                {
                    for (int i = 0; i < arealocks.Count; i++)
                    {
                        if (arealocks[i]["yuding_date"].ToString() == yuding_date && arealocks[i]["yuding_shiduan"].ToString() == yuding_shiduan)
                        {
                            continue;
                        }
                        //重复生成订单
                        info["yuding_bianhao"] = Utils.CreateID;
                        // The slot name picks the ddtime from shiduanLists by fixed position: the
                        // five recognised names map to entries 0 through 4. The store's shiduanset
                        // needs a segment at each index used, and any other name keeps the
                        // previous row's ddtime.
                        info["yuding_date"] = arealocks[i]["yuding_date"];
                        info["yuding_shiduan"] = arealocks[i]["yuding_shiduan"];
                        //更新就餐时间
                        if (info["yuding_shiduan"].ToString() == "上午")
                        {
                            info["yuding_ddtime"] = shiduanLists[0]["inittime"];
                        }
                        else if (info["yuding_shiduan"].ToString() == "午餐")
                        {
                            info["yuding_ddtime"] = shiduanLists[1]["inittime"];
                        }
                        else if (info["yuding_shiduan"].ToString() == "下午茶")
                        {
                            info["yuding_ddtime"] = shiduanLists[2]["inittime"];
                        }
                        else if (info["yuding_shiduan"].ToString() == "晚餐")
                        {
                            info["yuding_ddtime"] = shiduanLists[3]["inittime"];
                        }
                        else if (info["yuding_shiduan"].ToString() == "宵夜")
                        {
                            info["yuding_ddtime"] = shiduanLists[4]["inittime"];
                        }
                        // yuding_date2 joins the entry's date with the chosen time, so date D2 and
                        // init time 11:30 give 'D2 11:30'.
                        info["yuding_date2"] = info["yuding_date"].ToString() + " " + info["yuding_ddtime"].ToString();
                        tsHelper.Insert(info, "db_yuding", "yuding_id");
                    }
                }
                // A positive deposit is recorded through MoneyBLL.MoneydInsert on the same
                // tsHelper. moneyd_moneyy is the store's running deposit total plus this amount,
                // e.g. 1000 + 200 = 1200. The store row is then raised in SQL, and the in-memory
                // store is raised to match for the later cache write.
                if (info.ContainsKey("yuding_moneyd") && Convert.ToDecimal(info["yuding_moneyd"]) > 0)
                {
                    Dictionary<string, object> aininfo2 = new Dictionary<string, object>();
                    aininfo2["moneyd_company"] = info["yuding_company"];
                    aininfo2["moneyd_store"] = info["yuding_store"];
                    aininfo2["moneyd_yuding"] = yuding_id;
                    aininfo2["moneyd_member"] = info.ContainsKey("yuding_member") ? info["yuding_member"] : 0;
                    aininfo2["moneyd_login"] = loginInfo.Count > 0 ? loginInfo["login_id"] : 0;
                    aininfo2["moneyd_money"] = info["yuding_moneyd"];
                    aininfo2["moneyd_moneyy"] = Convert.ToDecimal(store["store_moneyd"]) + Convert.ToDecimal(info["yuding_moneyd"]);
                    aininfo2["moneyd_memo"] = "交定金";
                    aininfo2["moneyd_bianhao"] = info["yuding_moneydbianhao"].ToString();
                    MoneyBLL.MoneydInsert(datas_index, aininfo2, tsHelper);
                    tsHelper.ExecuteNonQuery("update db_store set store_moneyd=store_moneyd+@store_moneyd where store_id=@store_id",
                        new IDbDataParameter[] {
                    DBHelper.CreateParameter("store_id",DbType.Int32,info["yuding_store"]),
                    DBHelper.CreateParameter("store_moneyd",DbType.Decimal,info["yuding_moneyd"])
                        });
                    store["store_moneyd"] = Convert.ToDecimal(store["store_moneyd"]) + Convert.ToDecimal(info["yuding_moneyd"]);
                }
                // Set only after every insert, so it is not among the inserted fields; from here
                // on info carries the new id for the SMS calls below.
                info["yuding_id"] = yuding_id;
                // A positive call_id links that db_call row to the new booking inside the
                // transaction; 0 or below skips the link.
                if (Convert.ToInt32(call_id) > 0)
                {
                    tsHelper.ExecuteNonQuery("update db_call set call_yuding=@call_yuding where call_id=@call_id",
                        new IDbDataParameter[] {
                            DBHelper.CreateParameter("call_id",DbType.Int32,call_id),
                            DBHelper.CreateParameter("call_yuding",DbType.Int32,yuding_id)});
                }
                if (sessionid != "" && sessionid != "upload")
                {
                    //删除锁定
                    for (int i = 0; i < yourea.Length; i++)
                    {
                        if (yourea[i].Length == 0)
                        {
                            continue;
                        }
                        // For each table, llock rows matching the first row's date, slot and
                        // dangwei are deleted. arealock rows matching the company, first date,
                        // first slot and table are deleted too.
                        tsHelper.ExecuteNonQuery("delete from db_llock where llock_date=@llock_date and llock_shiduan=@llock_shiduan and llock_dangwei=@llock_dangwei and llock_area=@llock_area",
                        new IDbDataParameter[] { DBHelper.CreateParameter("llock_date", DbType.DateTime, yuding_date),
                     DBHelper.CreateParameter("llock_shiduan", DbType.String, yuding_shiduan),
                     DBHelper.CreateParameter("llock_dangwei", DbType.String, info["yuding_dangwei"]),
                     DBHelper.CreateParameter("llock_area", DbType.Int32, yourea[i])
                        });
                        tsHelper.ExecuteNonQuery("delete from db_arealock where arealock_date=@arealock_date and arealock_company=@arealock_company and arealock_shiduan=@arealock_shiduan and arealock_area=@arealock_area",
                        new IDbDataParameter[] { DBHelper.CreateParameter("arealock_date", DbType.DateTime, yuding_date),
                     DBHelper.CreateParameter("arealock_company", DbType.Int32, info["yuding_company"]),
                     DBHelper.CreateParameter("arealock_shiduan", DbType.String, yuding_shiduan),
                     DBHelper.CreateParameter("arealock_area", DbType.Int32, yourea[i])
                        });
                    }
                }
                // Everything written through tsHelper becomes permanent here, and from this point
                // the catch block no longer rolls back.
                tsHelper.TSCommit();
                committed = true;
                // attr is set right after commit, so a success reply from the catch block still
                // carries the new id.
                rm.attr = yuding_id;
                Dictionary<string, object> aheadd = new Dictionary<string, object> { };
                if (sessionid != "" && sessionid != "upload")
                {
                    // aheadd holds the name and class of yuding_login1 and is reused for the log
                    // memo and the push message. Sessionless and upload callers get an empty
                    // dictionary.
                    aheadd = DALHelp.SelectKey(datas_index, "login_id", info["yuding_login1"], "db_login with (nolock)", "login_name,login_class");
                    // Two checks run for a login_class of "2" with a member. Bit 1 of
                    // store_shuadan writes a type 1 shuadan when the member has a call_statu 0
                    // call at this store added since today's midnight. Bit 2 writes a type 2
                    // shuadan when today there is a booking with yuding_statu below 0 under a
                    // different yuding_login1.
                    if ((aheadd["login_class"].ToString() == "2") && info.ContainsKey("yuding_member") && info["yuding_member"].ToString() != "0")
                    {
                        int callYudingCount = 0;
                        if ((Convert.ToInt64(store["store_shuadan"]) & 1) == 1)
                        {
                            // Passing only the date string makes the bound today's midnight, so
                            // calls added at any time today count.
                            callYudingCount = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(*) from db_call with (nolock) where call_adddate>@call_adddate and call_store=@call_store and call_member=@call_member and call_statu=0",
  new IDbDataParameter[] { DBHelper.CreateParameter("call_adddate", DbType.DateTime, System.DateTime.Now.ToString("yyyy-MM-dd")),
    DBHelper.CreateParameter("call_store", DbType.Int32, info["yuding_store"]),
    DBHelper.CreateParameter("call_member", DbType.Int32, info["yuding_member"])}));
                            if (callYudingCount > 0)
                            {
                                Dictionary<string, object> infoshuadcall = new Dictionary<string, object>();
                                infoshuadcall["shuadan_company"] = info["yuding_company"];
                                infoshuadcall["shuadan_store"] = info["yuding_store"];
                                infoshuadcall["shuadan_yuding"] = yuding_id;
                                infoshuadcall["shuadan_type"] = 1;
                                infoshuadcall["shuadan_adddate"] = zxtime;
                                // The memo starts with the current login's name, or with nothing
                                // when loginInfo is empty.
                                infoshuadcall["shuadan_memo"] = (loginInfo.Count > 0 ? loginInfo["login_name"].ToString() : "") + "创建此订单，客户当天曾致电预订台";
                                ShuadanInsert(datas_index, infoshuadcall, "");
                            }

                        }
                        if ((Convert.ToInt64(store["store_shuadan"]) & 2) == 2)
                        {
                            string backLoginName = DBHelper.DBNList[datas_index].ExecuteScalar("select top 1 login_name from db_yuding with (nolock) left join db_login with (nolock) on login_id=yuding_login1 where yuding_adddate>@yuding_adddate and yuding_store=@yuding_store and yuding_member=@yuding_member and yuding_statu<0 and yuding_login1>0 and yuding_login1<>@yuding_login1 order by yuding_id desc",
                              new IDbDataParameter[] { DBHelper.CreateParameter("yuding_adddate", DbType.DateTime, System.DateTime.Now.ToString("yyyy-MM-dd")),
                                   DBHelper.CreateParameter("yuding_store", DbType.Int32, info["yuding_store"]),
                                   DBHelper.CreateParameter("yuding_member", DbType.Int32, info["yuding_member"]),
                                   DBHelper.CreateParameter("yuding_login1", DbType.Int32, info["yuding_login1"])});
                            // The name comes from the most recent matching booking by yuding_id; a
                            // null result means there was no such booking and nothing is written.
                            if (backLoginName != null)
                            {
                                Dictionary<string, object> infoshuadcall = new Dictionary<string, object>();
                                infoshuadcall["shuadan_company"] = info["yuding_company"];
                                infoshuadcall["shuadan_store"] = info["yuding_store"];
                                infoshuadcall["shuadan_adddate"] = zxtime;
                                infoshuadcall["shuadan_yuding"] = yuding_id;
                                infoshuadcall["shuadan_type"] = 2;
                                infoshuadcall["shuadan_adddate"] = zxtime;
                                infoshuadcall["shuadan_memo"] = (loginInfo.Count > 0 ? loginInfo["login_name"].ToString() : "") + "创建此订单，客户当天有撤销订单，当时接单人为(" + backLoginName + ")";
                                ShuadanInsert(datas_index, infoshuadcall, "");
                            }
                        }
                    }
                }
                // The cached store entry is refreshed only after commit, using the store_moneyd
                // already raised in memory.
                if (info.ContainsKey("yuding_moneyd") && Convert.ToDecimal(info["yuding_moneyd"]) > 0)
                {
                    CyriFen.Utils.SetCache("store_id_" + store["store_id"].ToString(), store);
                }
                Dictionary<string, object> deatilInfo = new Dictionary<string, object>();
                // A status of 9 skips both the detail row and the log entry, leaving data2 as an
                // empty dictionary.
                if (sessionid != "" && sessionid != "upload" && Convert.ToInt16(info["yuding_statu"]) != 9)
                {
                    string selfield1 = "db_yuding with (nolock) left join db_login with (nolock) on db_login.login_id=yuding_login left join db_login as db_login1 with (nolock) on db_login1.login_id=yuding_login1 left join db_login as db_loginsc with (nolock) on db_loginsc.login_id=yuding_loginsc left join db_login as db_login2 with (nolock) on db_login2.login_id=yuding_login2 left join db_login as db_login3 with (nolock) on db_login3.login_id=yuding_login3 left join db_login as db_logind with (nolock) on db_logind.login_id=yuding_moneydlogin left join db_paytype as db_paytype1 with (nolock) on db_paytype1.paytype_id=yuding_moneydtype left join db_login as db_logindb with (nolock) on db_logindb.login_id=yuding_logindb left join db_login as db_logindback with (nolock) on db_logindback.login_id=yuding_moneydbacklogin left join db_paytype as db_paytype2 with (nolock) on db_paytype2.paytype_id=yuding_moneydbacktype left join db_person as db_personw with (nolock) on db_personw.person_id=yuding_personw left join db_person as db_personly with (nolock) on db_personly.person_id=yuding_laiyuan left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_member with (nolock) on member_id=yuding_member left join db_memberclass with (nolock) on memberclass_id=member_class left join db_membercate with (nolock) on membercate_id=member_cate left join db_membercate as db_membercate2 with (nolock) on db_membercate2.membercate_id=yuding_membercate left join db_store with (nolock) on store_id=yuding_store left join db_area with (nolock) on area_id=yuding_area left join db_areacate with (nolock) on areacate_id=area_cate";
                    string parastr = "yuding_id,yuding_isokmoney,yuding_store,yuding_area,yuding_bianhao,yuding_member,yuding_login,yuding_usertel,yuding_username,yuding_danwei,yuding_sex,yuding_areas,yuding_statu,yuding_checkstatu,yuding_iscai,yuding_iszuo,yuding_adddate,yuding_date,yuding_date2,yuding_ddtime,yuding_shiduan,yuding_shiduans,yuding_dangwei,yuding_zuoshu,yuding_beizuo,yuding_renshu,yuding_renshubz,yuding_canbiao,yuding_leixin,yuding_usersf,yuding_title,yuding_memo,yuding_xihao,yuding_moneydmemo,yuding_caimemo,yuding_checkmemo,yuding_leixintype,yuding_login1,yuding_login2,yuding_login3,yuding_personw,yuding_money,yuding_moneyd,yuding_moneydlogin,yuding_moneydtype,yuding_moneyddate,yuding_moneydbianhao,yuding_moneydback,yuding_moneydbacktype,yuding_moneydbackdate,yuding_logindb,yuding_suretype,yuding_genjinnum,yuding_duixian,yuding_idapi,db_login.login_name,db_login1.login_name as login_name1,db_loginsc.login_name as login_namesc,db_login2.login_name as login_name2,db_login3.login_name as login_name3,db_logind.login_name as login_named,db_paytype1.paytype_name as paytype_name1,db_logindb.login_name as login_namedb,db_logindback.login_name as login_namedback,db_paytype2.paytype_name as paytype_name2,db_personw.person_name as person_namew,db_personly.person_name as person_namely,leixin_name,member_name,member_sex,member_login,member_loginfp,member_huoyuedu,memberclass_name,db_membercate.membercate_name,db_membercate2.membercate_name as membercate_name2,store_name,yuding_areastr,yuding_zuoshus,yuding_renshus,yuding_laiyuan,yuding_beizuo2,yuding_beizuo3,yuding_areaold,case when yuding_zuoshu=0 then 0 else yuding_money/yuding_zuoshu end as zuoave,yuding_liucheng,yuding_membercate,yuding_checknum,yuding_smsnum,yuding_areanamels,yuding_isareals,yuding_isfenpei,yuding_yqhmb,yuding_zdgz,area_cate,area_order,areacate_order,areacate_id,areacate_name";
                    // Re-reads the committed booking joined to its logins, payment types, persons,
                    // type, member, store and table. The caller gets stored display names rather
                    // than the submitted info.
                    deatilInfo = DALHelp.SelectKey(datas_index, "yuding_id", yuding_id, selfield1, parastr);
                    // These two keys are not columns of the query and are always returned as 0.
                    deatilInfo["yuding_zuoshuold"] = 0;
                    deatilInfo["yuding_duidiaoid"] = 0;
                    //增加创建订单的日志
                    Dictionary<string, object> infoydrizi = new Dictionary<string, object>();
                    // The type 1 log row records the creator and the table names, plus the
                    // internal booker's name when aheadd was loaded. Its fields are copied into
                    // the detail so the caller can show the newest log line without another query.
                    infoydrizi["ydrizi_company"] = info["yuding_company"];
                    infoydrizi["ydrizi_store"] = info["yuding_store"];
                    infoydrizi["ydrizi_login"] = loginInfo["login_id"];
                    infoydrizi["ydrizi_memo"] = "新增订单 桌台(" + yuding_areastr + ")";
                    if (aheadd.Count > 0)
                    {
                        infoydrizi["ydrizi_memo"] = infoydrizi["ydrizi_memo"].ToString() + " " + "内部代订人(" + aheadd["login_name"]?.ToString() + ")";
                    }
                    infoydrizi["ydrizi_islook"] = 0;
                    infoydrizi["ydrizi_yuding"] = yuding_id;
                    infoydrizi["ydrizi_adddate"] = System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    infoydrizi["ydrizi_type"] = 1;
                    // ydrizi_duixian defaults to 2 when the booking has no yuding_duixian.
                    infoydrizi["ydrizi_duixian"] = info.ContainsKey("yuding_duixian") ? info["yuding_duixian"] : 2;
                    DALHelp.Insert(datas_index, infoydrizi, "db_ydrizi");
                    deatilInfo["ydrizi_islook"] = infoydrizi["ydrizi_islook"];
                    deatilInfo["ydrizi_adddate"] = infoydrizi["ydrizi_adddate"];
                    deatilInfo["ydrizi_duixian"] = infoydrizi["ydrizi_duixian"];
                    deatilInfo["ydrizi_login"] = infoydrizi["ydrizi_login"];
                    deatilInfo["login_name"] = loginInfo["login_name"];
                    deatilInfo["ydrizi_yuding"] = infoydrizi["ydrizi_yuding"];
                    deatilInfo["ydrizi_type"] = infoydrizi["ydrizi_type"];
                    deatilInfo["ydrizi_memo"] = infoydrizi["ydrizi_memo"];
                }
                // SMS goes out only when smsaction is "2" under a real session: type 1 always, and
                // type 3 as well when a deposit was taken.
                if (smsaction == "2" && sessionid != "" && sessionid != "upload")
                {
                    //通知给预订人
                    SendYudingSms(datas_index, info, 1, sessionid);
                    if (info.ContainsKey("yuding_moneyd") && Convert.ToDecimal(info["yuding_moneyd"]) > 0)
                    {
                        SendYudingSms(datas_index, info, 3, sessionid);
                    }
                }
                // WeChat template pushes use the appid and secret of company 1. They run only with
                // a real session, a phone, a positive yuding_leixin and a status other than 9.
                Dictionary<string, object> cinfo = SqlDao.GestDao.CompanyById(datas_index, "1", true);
                if (cinfo.Count > 0 && sessionid != "" && sessionid != "upload" && info.ContainsKey("yuding_usertel") && info["yuding_usertel"].ToString() != "" && Convert.ToInt16(info["yuding_leixin"]) > 0 && Convert.ToInt16(info["yuding_statu"]) != 9)
                {
                    string appId = cinfo["company_appid2"].ToString();
                    string appSecret = cinfo["company_secret2"].ToString();
                    //推送：1、客服，
                    List<Dictionary<string, object>> logins = DALHelp.Selects(datas_index, "select login_id,login_code,login_openid2,login_istongzhi,login_istongzhiall,login_istongzhiall2,login_tongzhiclass,login_store1 from db_login with (nolock) where login_company=@login_company and (login_stores='' or charindex(@login_store,login_stores)>0) and login_isok=1",
               new IDbDataParameter[] { DBHelper.CreateParameter("login_company",DbType.Int32,info["yuding_company"]),
                DBHelper.CreateParameter("login_store",DbType.String,","+info["yuding_store"].ToString()+",")});
                    foreach (Dictionary<string, object> infol in logins)
                    {
                        // Candidates are active logins of the booking's company whose login_stores
                        // is empty or holds this store as ',id,'. A login is notified in two
                        // cases: it is yuding_login1 with login_istongzhi 1, or it has
                        // login_istongzhiall 1 and either login_istongzhiall2 1 or login_store1
                        // equal to the booking's store. In both cases login_tongzhiclass must be
                        // empty or hold the member's class as ',class,', so member must contain
                        // member_class.
                        string toUser = infol["login_code"].ToString();

                        //优先推送给预订人的经理和指定的销售经理
                        if ((Convert.ToInt16(infol["login_istongzhi"]) == 1 && infol["login_id"].ToString() == info["yuding_login1"].ToString() ||
                            (Convert.ToInt16(infol["login_istongzhiall"]) == 1 && (Convert.ToInt16(infol["login_istongzhiall2"]) == 1 || info["yuding_store"].ToString() == infol["login_store1"].ToString()))) &&
                          (infol["login_tongzhiclass"].ToString() == "" || infol["login_tongzhiclass"].ToString().Contains("," + member["member_class"].ToString() + ",")))
                        {
                            // The member class name labels the customer, with the fixed label kept
                            // when the member dictionary has no memberclass_name.
                            string yudingPing = "新客";
                            if (member.ContainsKey("memberclass_name"))
                            {
                                yudingPing = member["memberclass_name"].ToString();
                            }
                            // Recipients other than yuding_login1 see the phone masked when it has
                            // at least 11 characters. The first three characters and everything
                            // from the eighth on are kept, so 13812345678 becomes 138****5678.
                            string tels = info["yuding_usertel"].ToString();//隐藏中间4位
                            if (info["yuding_login1"].ToString() != infol["login_id"].ToString())
                            {
                                if (tels.Length >= 11)
                                {
                                    tels = tels.Substring(0, 3) + "****" + tels.Substring(7, tels.Length - 7);
                                }
                            }
                            // Only logins with a login_openid2 receive the message. Line breaks in
                            // yuding_memo become literal \r sequences for the template, and the
                            // memo field starts with the internal booker's name from aheadd.
                            if (infol["login_openid2"].ToString() != "")
                            {
                                WXMessageBLL.sendJianStatu(appId, appSecret, infol["login_openid2"].ToString(), "新订单：<" + store["store_name"].ToString() + ">有客户预订，请关注！",
                                    yudingPing, info["yuding_username"].ToString() + info["yuding_sex"].ToString() + " " + tels,
                                    oldyuding_remark,
                                    yuding_areastr + "(" + (Convert.ToInt32(info["yuding_zuoshu"]) > 1 ? info["yuding_zuoshu"] + "桌/" : "") + info["yuding_renshu"] + "人)",
                                    aheadd["login_name"] + (info["yuding_memo"].ToString() != "" ? "\\r\\r注：" + info["yuding_memo"].ToString().Replace("\n", "\\r").Replace("\r", "\\r") : ""),
                                    info["yuding_memo"].ToString().Replace("\n", "\\r").Replace("\r", "\\r"), "YOUR_TEMPLATE_ID");
                            }
                        }
                    }
                }
                // A normal success returns the detail (possibly empty) in data2 and the id in
                // attr.
                rm.data2 = deatilInfo;
                rm.code = 0;
                rm.msg = "操作成功";
                rm.attr = yuding_id;
                return rm;
            }
            catch (Exception err)
            {
                // Every exception is logged. After commit it is still reported as success, with
                // the id in attr but no detail; before commit the transaction is rolled back and a
                // generic error is returned.
                CyriFen.Log.WriteSysLog(err.ToString());
                if (committed)
                {
                    rm.code = 0;
                    rm.msg = "操作成功";
                    return rm;
                }
                tsHelper.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
    }
}
