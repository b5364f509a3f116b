/*
 * Applies a partial edit to one booking row in db_yuding and keeps related records in step: the
 * member, table clashes, the store's deposit balance, lock rows, message times, change logs and
 * notices. YudingUpdate first reads the stored row as a snapshot. It then normalises and enriches
 * the incoming field dictionary with the member id, arrival time, dangwei, seat total and table
 * names, and rejects the edit on a bad phone number or a table clash. Writes to bookings, the
 * deposit ledger, the store balance, member counters, lock rows and messages run inside one
 * TSHelper transaction. The change log, SMS and WXMessageBLL notices come after commit and use the
 * snapshot plus a reloaded copy of the row.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Data;
using CyriFen;
using SqlDao;

namespace BLL
{
    public partial class YudingBLL
    {
        /// <summary>
        /// Only keys present in info are changed; absent keys keep their stored values, so most
        /// steps test info.ContainsKey before comparing with the snapshot model0. rizi seeds the
        /// change-log text, smsaction "2" enables SMS, and ydrizi_duixian is copied into every log
        /// row. Returns code 0 with data (the snapshot) and data2 (the reloaded row), or code -1
        /// with a message.
        /// </summary>
        public static ReturnModel YudingUpdate(int datas_index, Dictionary<string, object> info, string rizi, string smsaction, string ydrizi_duixian, string sessionid)
        {
            ReturnModel model = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            // An empty sessionid skips authorization and leaves loginInfo empty. Later steps then
            // skip the change log and the cancellation notice, and deposit ledger rows record
            // login 0.
            if (sessionid != "")
            {
                BLLBase bl = new BLLBase(datas_index);
                model = bl.CheckUserAuthorization(sessionid);
                loginInfo = bl.loginInfo;
                // A non-zero code from CheckUserAuthorization is returned unchanged, before
                // anything is read or written.
                if (model.code != 0)
                {
                    return model;
                }
            }
            // info must carry yuding_id. It keys the snapshot here, ts.Update later, and the
            // ledger, log and message rows.
            string yudingid = info["yuding_id"].ToString();
            // model0 is the row as it was before this edit, and every "changed" test below
            // compares info against it. login_class2 comes from the join on yuding_login2.
            Dictionary<string, object> model0 = DALHelp.SelectKey(datas_index, "yuding_id", yudingid, "db_yuding with (nolock) left join db_login as db_login2 with (nolock) on db_login2.login_id=yuding_login2",
                "yuding_id,yuding_bianhao2,yuding_usertel,yuding_username,yuding_sex,yuding_company,yuding_store,yuding_member,yuding_statu,yuding_money,yuding_leixintype,yuding_zuoshu,yuding_beizuo,yuding_renshu," +
                "yuding_date,yuding_ddtime,yuding_shiduan,yuding_shiduans,yuding_dangwei,yuding_area,yuding_areas,yuding_areastr,yuding_renshubz,yuding_login1,yuding_moneyddate,yuding_moneyd,yuding_moneydbianhao,yuding_title," +
                "yuding_logindb,yuding_suretype,yuding_leixin,yuding_memo,yuding_xihao,yuding_checknum,yuding_isareals,yuding_areanamels,yuding_isfenpei,yuding_login2,db_login2.login_class as login_class2");
            // ASCII ampersands in the guest name become the full-width ＆ before storing, so "A&B"
            // is saved as "A＆B".
            if (info.ContainsKey("yuding_username") && info["yuding_username"].ToString().Contains("&"))
            {
                info["yuding_username"] = info["yuding_username"].ToString().Replace("&", "＆");
            }
            Dictionary<string, object> memberModel = new Dictionary<string, object>();
            // A non-zero member id is loaded by id. If the phone in info differs from the stored
            // phone, the member is looked up by company and the new phone instead, so a phone
            // change can move the booking to another member.
            if (info.ContainsKey("yuding_member") && info["yuding_member"].ToString() != "0")
            {
                memberModel = MemberDao.MemberLoginById(datas_index, info["yuding_member"].ToString(), true);
                if (info.ContainsKey("yuding_usertel") && info["yuding_usertel"].ToString() != model0["yuding_usertel"].ToString())
                {
                    memberModel = MemberDao.MemberLoginByCode(datas_index, model0["yuding_company"].ToString(), info["yuding_usertel"].ToString());
                }
                // An empty lookup result stops the edit with code -1 and a retry message, before
                // any write.
                if (memberModel.Count == 0)
                {
                    model.code = -1;
                    model.msg = "会员搜索中，请再提交一次";
                    return model;
                }
                // The submitted member id is replaced by the id of the member actually found.
                info["yuding_member"] = memberModel["member_id"];
                // A non-empty xihao that differs from the member's stored value is written to
                // db_member at once, outside the later transaction. The cached member entry is
                // refreshed with the same value.
                if (info.ContainsKey("yuding_xihao") && info["yuding_xihao"].ToString() != "" && memberModel["member_xihao"].ToString() != info["yuding_xihao"].ToString())
                {
                    memberModel["member_xihao"] = info["yuding_xihao"];
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_xihao=@member_xihao where member_id=@member_id",
                        DBHelper.CreateParameter("member_id", DbType.Int32, memberModel["member_id"]),
                        DBHelper.CreateParameter("member_xihao", DbType.String, info["yuding_xihao"]));
                    Utils.SetCache("member_" + datas_index + "_" + memberModel["member_id"].ToString(), memberModel);
                }
            }
            // Member id "0" with a non-empty phone creates a new member from the booking fields
            // with member_laiyuan 6, and the id returned in mm.attr is stored back into info.
            // These lines index yuding_username, yuding_sex, yuding_login1 and yuding_xihao
            // directly, so info must contain those keys in this case.
            if (info.ContainsKey("yuding_member") && info["yuding_member"].ToString() == "0" && info.ContainsKey("yuding_usertel") && info["yuding_usertel"].ToString() != "")
            {
                memberModel["member_company"] = model0["yuding_company"];
                memberModel["member_store"] = model0["yuding_store"];
                memberModel["member_code"] = info["yuding_usertel"];
                memberModel["member_name"] = info["yuding_username"];
                memberModel["member_sex"] = info["yuding_sex"];
                memberModel["member_login"] = info["yuding_login1"];
                memberModel["member_loginfp"] = info["yuding_login1"];
                memberModel["member_xihao"] = info["yuding_xihao"];
                memberModel["member_laiyuan"] = 6;
                ReturnModel mm = MemberBLL.MemberInsert(datas_index, memberModel, "");
                info["yuding_member"] = mm.attr;
            }
            // Store settings come from the stored booking's store, not from info, so every
            // store-based check and balance below uses that store.
            Dictionary<string, object> storeModel = StoreDao.StoreByID(datas_index, model0["yuding_store"].ToString(), true);
            // When bit 0x01 of store_setting is set, a non-empty phone must be 11 digits: a 1,
            // then a digit from 3 to 9, then nine more digits. For example, "13912345678" passes,
            // while "12912345678" and "1391234567" fail.
            if ((Convert.ToInt64(storeModel["store_setting"]) & 0x01) == 0x01 && info.ContainsKey("yuding_usertel") && info["yuding_usertel"].ToString() != "")
            {
                if (!System.Text.RegularExpressions.Regex.IsMatch(info["yuding_usertel"].ToString(), @"^1[3-9]\d{9}$"))
                {
                    model.msg = "请输入正确的手机号码";
                    model.code = -1;
                    return model;
                }
            }
            // store_shiduanset holds '@'-separated slots, each written "start|end|init";
            // "a|b|c@d|e|f" gives two entries. Each slot needs at least three '|' parts or the
            // indexing throws, and this happens before the try, so the exception leaves the
            // method.
            string shiduans = storeModel["store_shiduanset"].ToString();
            List<Dictionary<string, object>> shiduanList = new List<Dictionary<string, object>>();
            string[] shiduanArr = shiduans.Split('@');
            for (int i = 1; i <= shiduanArr.Length; i++)
            {
                string[] shiduanStr = shiduanArr[i - 1].Split('|');
                shiduanList.Add(new Dictionary<string, object>() { { "starttime", shiduanStr[0] }, { "endtime", shiduanStr[1] }, { "inittime", shiduanStr[2] } });
            }
            // yudingdate and yudingshiduan start from the stored values and take the submitted
            // ones when present. yudingdate1 and yudingshiduan1 stay "" when the key is absent,
            // and the change tests below rely on that.
            string yudingdate = Convert.ToDateTime(model0["yuding_date"]).ToString("yyyy-MM-dd");
            string yudingdate1 = "";
            if (info.ContainsKey("yuding_date"))
            {
                yudingdate1 = info["yuding_date"].ToString();
                yudingdate = yudingdate1;
            }
            string yudingshiduan = model0["yuding_shiduan"].ToString();
            string yudingshiduan1 = "";
            if (info.ContainsKey("yuding_shiduan"))
            {
                yudingshiduan1 = info["yuding_shiduan"].ToString();
                yudingshiduan = yudingshiduan1;
            }
            // dlist collects one (date, shiduan) pair per booked slot. shiduanstr2 collects the
            // readable list of the same slots, which the cancellation notice shows.
            List<Dictionary<string, object>> dlist = new List<Dictionary<string, object>>();
            string shiduanstr2 = "";
            // yuding_shiduans is a list of '|'-separated groups, each either "shiduans" or
            // "date:shiduans", with commas between shiduans. For example, "d1:A,B|d2:C" yields
            // (d1,A), (d1,B) and (d2,C). A group without a date reuses the current yudingdate.
            string[] yudingshiduans = model0["yuding_shiduans"].ToString().Split('|');
            // Changing the single shiduan resets the multi-slot list to just the new shiduan, so
            // dlist then holds one entry on yudingdate.
            if (info.ContainsKey("yuding_shiduan") && yudingshiduan1 != model0["yuding_shiduan"].ToString())
            {
                info["yuding_shiduans"] = info["yuding_shiduan"];
                yudingshiduans = info["yuding_shiduans"].ToString().Split('|');
            }
            for (int i = 0; i < yudingshiduans.Length; i++)
            {
                if (yudingshiduans[i].Length == 0) continue;
                string[] sd = yudingshiduans[i].Split(':');
                string sd2 = sd[0];
                // A dated group overwrites yudingdate. The last dated group's date is what the
                // dangwei lookup, the lock deletion and the clash error text use.
                if (sd.Length > 1)
                {
                    yudingdate = sd[0];
                    sd2 = sd[1];
                }
                string[] yudingshiduansArray = sd2.Split(',');
                for (int j = 0; j < yudingshiduansArray.Length; j++)
                {
                    if (yudingshiduansArray[j].Length == 0) continue;
                    Dictionary<string, object> dic = new Dictionary<string, object>();
                    dic["yuding_date"] = yudingdate;
                    dic["yuding_shiduan"] = yudingshiduansArray[j];
                    dlist.Add(dic);
                    // Each slot appends its date in yyyy年MM月dd日 form, its shiduan and a comma; the
                    // trailing comma is cut just below.
                    shiduanstr2 += Convert.ToDateTime(yudingdate).ToString("yyyy年MM月dd日") + yudingshiduansArray[j] + ",";
                }
            }
            if (shiduanstr2.Length > 1)
                shiduanstr2 = shiduanstr2.Substring(0, shiduanstr2.Length - 1);
            // A changed shiduan sets the arrival time to that slot's init time, chosen by position
            // in store_shiduanset: 上午 first, 午餐 second, 下午茶 third, 晚餐 fourth and 宵夜 fifth. Any
            // other name gets "12:00". The setting must have enough slots for the chosen name, for
            // example five for 宵夜.
            if (info.ContainsKey("yuding_shiduan") && yudingshiduan1 != model0["yuding_shiduan"].ToString())
            {
                if (yudingshiduan1 == "上午")
                {
                    info["yuding_ddtime"] = shiduanList[0]["inittime"];
                }
                else if (yudingshiduan1 == "午餐")
                {
                    info["yuding_ddtime"] = shiduanList[1]["inittime"];
                }
                else if (yudingshiduan1 == "下午茶")
                {
                    info["yuding_ddtime"] = shiduanList[2]["inittime"];
                }
                else if (yudingshiduan1 == "晚餐")
                {
                    info["yuding_ddtime"] = shiduanList[3]["inittime"];
                }
                else if (yudingshiduan1 == "宵夜")
                {
                    info["yuding_ddtime"] = shiduanList[4]["inittime"];
                }
                else
                {
                    info["yuding_ddtime"] = "12:00";
                }
            }
            string starttime = "";
            string endtime = "";
            // Any submitted date, shiduan, dangwei or arrival time recomputes yuding_date2 as the
            // date plus the arrival time (submitted, else stored). It then resolves the dangwei
            // rows for that store, date and shiduan.
            if (info.ContainsKey("yuding_date") || info.ContainsKey("yuding_shiduan") || info.ContainsKey("yuding_dangwei") || info.ContainsKey("yuding_ddtime"))
            {
                info["yuding_date2"] = yudingdate + " " + (info.ContainsKey("yuding_ddtime") ? info["yuding_ddtime"].ToString() : model0["yuding_ddtime"].ToString());
                // 查询该时段档位
                List<Dictionary<string, object>> dwlist = DALHelp.Selects(datas_index, "select dangwei_name,dangwei_starttime,dangwei_endtime from db_dangwei with (nolock) where dangwei_store=@dangwei_store and dangwei_date=@dangwei_date and dangwei_shiduan=@dangwei_shiduan",
                    DBHelper.CreateParameter("dangwei_store", DbType.Int32, model0["yuding_store"]),
                    DBHelper.CreateParameter("dangwei_date", DbType.DateTime, yudingdate),
                    DBHelper.CreateParameter("dangwei_shiduan", DbType.String, yudingshiduan)
                    );
                if (dwlist.Count > 0)
                {
                    bool dwOk = false;
                    DateTime ddtime = Convert.ToDateTime(info["yuding_date2"]);
                    // With a submitted dangwei, the row with that name is taken, and an arrival
                    // outside its window is moved to the window start. Without one, the first row
                    // whose window holds the arrival is chosen. Windows are half-open: for
                    // 17:00–19:00, 18:30 matches and 19:00 does not.
                    foreach (Dictionary<string, object> dwModel in dwlist)
                    {
                        DateTime dwstarttime = Convert.ToDateTime(yudingdate + " " + dwModel["dangwei_starttime"].ToString());
                        DateTime dwendtime = Convert.ToDateTime(yudingdate + " " + dwModel["dangwei_endtime"].ToString());
                        if (info.ContainsKey("yuding_dangwei"))
                        {
                            if (info["yuding_dangwei"].ToString() == dwModel["dangwei_name"].ToString())
                            {
                                if (!(ddtime >= dwstarttime && ddtime < dwendtime))
                                {
                                    info["yuding_ddtime"] = dwModel["dangwei_starttime"];
                                    info["yuding_date2"] = yudingdate + " " + dwModel["dangwei_starttime"].ToString();
                                }
                                // starttime and endtime are set only when a dangwei is resolved;
                                // the table clash query below then narrows to that window.
                                starttime = yudingdate + " " + dwModel["dangwei_starttime"].ToString();
                                endtime = yudingdate + " " + dwModel["dangwei_endtime"].ToString();
                                dwOk = true;
                                break;
                            }
                        }
                        else
                        {
                            if (ddtime >= dwstarttime && ddtime < dwendtime)
                            {
                                info["yuding_dangwei"] = dwModel["dangwei_name"];
                                starttime = yudingdate + " " + dwModel["dangwei_starttime"].ToString();
                                endtime = yudingdate + " " + dwModel["dangwei_endtime"].ToString();
                                dwOk = true;
                                break;
                            }
                        }
                    }
                    // If no row matched, the first returned row is used and its start time becomes
                    // the arrival. The query has no ORDER BY, so the database decides which row
                    // comes first.
                    if (!dwOk)
                    {
                        info["yuding_dangwei"] = dwlist[0]["dangwei_name"];
                        info["yuding_ddtime"] = dwlist[0]["dangwei_starttime"];
                        info["yuding_date2"] = yudingdate + " " + dwlist[0]["dangwei_starttime"].ToString();
                        starttime = yudingdate + " " + dwlist[0]["dangwei_starttime"].ToString();
                        endtime = yudingdate + " " + dwlist[0]["dangwei_endtime"].ToString();
                    }
                }
                else
                {
                    // With no dangwei defined for the slot, the dangwei is cleared and starttime
                    // and endtime stay empty, so the clash check runs without a time window.
                    info["yuding_dangwei"] = "";
                }
            }
            // m2 collects changes for another booking when a one-table clash is settled by
            // swapping tables; it is written later inside the transaction.
            Dictionary<string, object> m2 = new Dictionary<string, object>();
            // The clash check runs when the tables, date or shiduan change, and also whenever a
            // dangwei window was resolved, even if the tables are unchanged.
            if ((info.ContainsKey("yuding_areas") && info["yuding_areas"].ToString() != model0["yuding_areas"].ToString())
                || (info.ContainsKey("yuding_date") && yudingdate1 != Convert.ToDateTime(model0["yuding_date"]).ToString("yyyy-MM-dd"))
                || (info.ContainsKey("yuding_shiduan") && yudingshiduan1 != model0["yuding_shiduan"].ToString())
                || (starttime != "" && endtime != ""))
            {
                // yd2Area keeps the stored table list. areasStr is the submitted list if present,
                // else the stored one, and its first non-empty id becomes yuding_area.
                string[] yd2Area = model0["yuding_areas"].ToString().Split(',');
                string[] areasStr = model0["yuding_areas"].ToString().Split(',');
                if (info.ContainsKey("yuding_areas"))
                {
                    areasStr = info["yuding_areas"].ToString().Split(',');
                }
                int index = 0;
                for (int i = 0; i < areasStr.Length; i++)
                {
                    if (areasStr[i].Length == 0) continue;
                    if (index == 0)
                    {
                        info["yuding_area"] = areasStr[i];
                    }
                    index++;
                    // Each table is checked against every slot in dlist, so two tables and three
                    // slots give six queries.
                    for (int j = 0; j < dlist.Count; j++)
                    {
                        List<IDbDataParameter> parms = new List<IDbDataParameter>();
                        parms.Add(DBHelper.CreateParameter("yuding_bianhao2", DbType.String, model0["yuding_bianhao2"]));
                        parms.Add(DBHelper.CreateParameter("yuding_date", DbType.DateTime, dlist[j]["yuding_date"]));
                        parms.Add(DBHelper.CreateParameter("yuding_store", DbType.Int32, model0["yuding_store"]));
                        parms.Add(DBHelper.CreateParameter("yuding_shiduan", DbType.String, dlist[j]["yuding_shiduan"]));
                        // Wrapping both the id and the stored list in commas makes charindex match
                        // whole ids only: ",3," is found in ",3,13," but not in ",13,".
                        parms.Add(DBHelper.CreateParameter("area_id", DbType.String, "," + areasStr[i] + ","));

                        string addwhere = "";
                        if (starttime != "" && endtime != "")
                        {
                            addwhere += " and yuding_date2>=@starttime and yuding_date2<@endtime";
                            parms.Add(DBHelper.CreateParameter("starttime", DbType.DateTime, starttime));
                            parms.Add(DBHelper.CreateParameter("endtime", DbType.DateTime, endtime));
                        }
                        // Finds one other booking on the same store, date and shiduan, optionally
                        // inside the dangwei window, that holds this table with yuding_statu from
                        // 2 to 5. A different yuding_bianhao2 is required, so sibling rows of this
                        // booking are ignored.
                        DataRow m = DBHelper.DBNList[datas_index].ExecuteReader("select top 1 yuding_id,yuding_areas,yuding_areastr from db_yuding where yuding_date=@yuding_date and yuding_store=@yuding_store and yuding_shiduan=@yuding_shiduan"
                            + addwhere + " and charindex(@area_id, ','+yuding_areas+',')>0 and yuding_statu>1 and yuding_statu<6 and yuding_bianhao2<>@yuding_bianhao2", true, parms.ToArray());
                        if (m != null)
                        {
                            // A clash is settled by a swap only when the stored and new lists each
                            // have one entry and the submitted date and shiduan equal the stored
                            // ones. Because yudingdate1 and yudingshiduan1 are "" when absent,
                            // info must carry both for a swap; otherwise the edit fails.
                            if (yd2Area.Length == 1 && areasStr.Length == 1 && yudingdate1 == Convert.ToDateTime(model0["yuding_date"]).ToString("yyyy-MM-dd") && yudingshiduan1 == model0["yuding_shiduan"].ToString())
                            {
                                m2["yuding_id"] = m["yuding_id"];
                                m2["yuding_areastrold"] = m["yuding_areastr"];
                                // The other booking gets this booking's stored table in place of
                                // the clashed one. For example, other list "5,7", clashed table 5
                                // and own table 9 give ",5,7," → ",9,7," → "9,7".
                                m2["yuding_areas"] = ("," + m["yuding_areas"].ToString() + ",").Replace("," + areasStr[i] + ",", "," + model0["yuding_area"] + ",");
                                m2["yuding_areas"] = m2["yuding_areas"].ToString().Substring(1, m2["yuding_areas"].ToString().Length - 2);
                                int renshubz = 0, index2 = 0;
                                string[] areaArr = m2["yuding_areas"].ToString().Split(',');
                                // The first non-empty id becomes the other booking's main table.
                                // Its seat total is the sum of area_seat over its new list, and a
                                // missing table aborts with code -1 before any write.
                                for (int i2 = 0; i2 < areaArr.Length; i2++)
                                {
                                    if (areaArr[i2].Length == 0) continue;
                                    if (index2 == 0)
                                    {
                                        m2["yuding_area"] = areaArr[i2];
                                    }
                                    index2++;
                                    Dictionary<string, object> areamodel = DALHelp.SelectKey(datas_index, "area_id", areaArr[i2], "db_area", "area_name,area_seat");
                                    if (areamodel.Count == 0)
                                    {
                                        model.code = -1;
                                        model.msg = "桌台不存在";
                                        return model;
                                    }
                                    renshubz += Convert.ToInt32(areamodel["area_seat"]);
                                }
                                m2["yuding_renshubz"] = renshubz;
                            }
                            else
                            {
                                // The error text names the slot's date, shiduan and dangwei and
                                // the clashed table's name, and the method returns before any
                                // write.
                                Dictionary<string, object> m3 = DALHelp.SelectKey(datas_index, "area_id", areasStr[i], "db_area", "area_name");
                                model.code = -1;
                                model.msg = dlist[j]["yuding_date"].ToString() + dlist[j]["yuding_shiduan"].ToString() + (info.ContainsKey("yuding_dangwei") ? info["yuding_dangwei"].ToString() : "") + " 桌台【" + m3["area_name"].ToString() + "】已被预订";
                                return model;
                            }
                        }
                    }
                }
            }
            string areastr = model0["yuding_areastr"].ToString();
            // A changed table list recomputes the seat total from area_seat and keeps the old
            // table names, cut to 50 characters, as yuding_areaold. It also rebuilds the names
            // string; an empty list gives an empty string.
            if (info.ContainsKey("yuding_areas") && info["yuding_areas"].ToString() != model0["yuding_areas"].ToString())
            {
                int renshubz = 0;
                string[] areaArr = info["yuding_areas"].ToString().Split(',');
                for (int i2 = 0; i2 < areaArr.Length; i2++)
                {
                    if (areaArr[i2].Length == 0) continue;
                    Dictionary<string, object> areamodel = DALHelp.SelectKey(datas_index, "area_id", areaArr[i2], "db_area", "area_name,area_seat");
                    if (areamodel.Count == 0)
                    {
                        model.code = -1;
                        model.msg = "桌台不存在";
                        return model;
                    }
                    renshubz += Convert.ToInt32(areamodel["area_seat"]);
                }
                info["yuding_renshubz"] = renshubz;
                var areaold = model0["yuding_areastr"].ToString();
                if (areaold.Length > 50) areaold = areaold.Substring(0, 50);
                info["yuding_areaold"] = areaold;
                if (info["yuding_areas"].ToString() != "")
                {
                    // FOR XML PATH('') concatenates ','+area_name over the matching ids, ordered
                    // by area_order descending then area_id, and STUFF removes the leading comma.
                    // Names A and B give "A,B", and the result is cut to 500 characters.
                    areastr = DBHelper.DBNList[datas_index].ExecuteScalar(@"select stuff((select ','+area_name from db_area with (nolock) where charindex(',' + cast(area_id as varchar) + ',',@yuding_areas)>0 order by area_order desc,area_id for xml path('')),1,1,'') as yuding_areastr",
                    DBHelper.CreateParameter("yuding_areas", DbType.String, "," + info["yuding_areas"].ToString() + ","));
                }
                else
                {
                    areastr = "";
                }
                if (areastr.Length > 500) areastr = areastr.Substring(0, 500);
                info["yuding_areastr"] = areastr;
            }

            // Applies only to bookings with yuding_isfenpei "0". Login2 is set to the new login1
            // when all of these hold: the request sends different login1 and login2, login1
            // changed, login2 is unchanged, and leixintype is "1".
            if (model0["yuding_isfenpei"].ToString() == "0")
            {
                if (info.ContainsKey("yuding_login1") && info.ContainsKey("yuding_login2") && info["yuding_login1"].ToString() != info["yuding_login2"].ToString())
                {
                    if (model0["yuding_login1"].ToString() != info["yuding_login1"].ToString() && model0["yuding_login2"].ToString() == info["yuding_login2"].ToString())
                    {
                        if (info.ContainsKey("yuding_leixintype") && info["yuding_leixintype"].ToString() == "1")
                        {
                            info["yuding_login2"] = info["yuding_login1"];
                        }
                    }
                }
            }

            // These secondary-contact keys are removed so they are not passed to ts.Update with
            // the other fields.
            if (info.ContainsKey("yuding_usertel2")) info.Remove("yuding_usertel2");
            if (info.ContainsKey("yuding_username2")) info.Remove("yuding_username2");
            if (info.ContainsKey("yuding_sex2")) info.Remove("yuding_sex2");
            if (info.ContainsKey("yuding_usersf2")) info.Remove("yuding_usersf2");
            if (info.ContainsKey("yuding_usertel3")) info.Remove("yuding_usertel3");
            if (info.ContainsKey("yuding_username3")) info.Remove("yuding_username3");
            if (info.ContainsKey("yuding_sex3")) info.Remove("yuding_sex3");
            if (info.ContainsKey("yuding_usersf3")) info.Remove("yuding_usersf3");

            // From here to TSCommit, every write goes through ts. committed records that the
            // commit succeeded, so the catch block does not roll back after it.
            TSHelper ts = new TSHelper(datas_index);
            bool committed = false;
            try
            {
                // opType is the change-log type. It starts at 2 and is reassigned below by
                // cancellation and by what changed.
                int opType = 2;
                // A first deposit (stored 0, new above 0) moves status 2 to 3 and stamps
                // yuding_moneyddate with the current time. Failing that, a first yuding_logindb
                // value also moves status 2 to 3, without a date stamp.
                if (info.ContainsKey("yuding_moneyd") && Convert.ToDecimal(info["yuding_moneyd"]) > 0 && Convert.ToDecimal(model0["yuding_moneyd"]) == 0)
                {
                    if (Convert.ToInt16(model0["yuding_statu"]) == 2)
                    {
                        info["yuding_statu"] = 3;
                    }
                    info["yuding_moneyddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                else if (info.ContainsKey("yuding_logindb") && Convert.ToInt32(info["yuding_logindb"]) > 0 && Convert.ToInt32(model0["yuding_logindb"]) == 0)
                {
                    if (Convert.ToInt16(model0["yuding_statu"]) == 2)
                    {
                        info["yuding_statu"] = 3;
                    }
                }
                if (info.ContainsKey("yuding_moneyd") && Convert.ToDecimal(info["yuding_moneyd"]) == 0 && Convert.ToInt16(model0["yuding_moneyd"]) == 0
                    && Convert.ToInt16(model0["yuding_statu"]) == 3 && info.ContainsKey("yuding_leixintype") && Convert.ToInt16(info["yuding_leixintype"]) == 2)
                {
                }
                // A move from a non-negative status to a negative one stamps yuding_backdate with
                // the current time.
                if (info.ContainsKey("yuding_statu") && Convert.ToInt16(info["yuding_statu"]) < 0 && Convert.ToInt16(model0["yuding_statu"]) > -1)
                {
                    info["yuding_backdate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                }
                // Applies the table swap to the other booking. Names for its new list are rebuilt
                // the same way as the main one, its old names go into yuding_areaold, a type 4 log
                // row records the swap, and then its row is updated. yuding_areastrold is removed
                // first because it only carried the old names.
                if (m2.Count > 0)
                {
                    string areastr2 = DBHelper.DBNList[datas_index].ExecuteScalar(
                        "select stuff((select ','+area_name from db_area with (nolock) where charindex(',' + cast(area_id as varchar) + ',',@yuding_areas)>0 order by area_order desc,area_id for xml path('')),1,1,'') as yuding_areastr",
                        DBHelper.CreateParameter("yuding_areas", DbType.String, "," + m2["yuding_areas"].ToString() + ","));
                    if (areastr2.Length > 500) areastr2 = areastr2.Substring(0, 500);
                    var areaold = m2["yuding_areastrold"].ToString();
                    if (areaold.Length > 50) areaold = areaold.Substring(0, 50);
                    m2.Remove("yuding_areastrold");
                    m2["yuding_areaold"] = areaold;
                    m2["yuding_areastr"] = areastr2;
                    Dictionary<string, object> idic = new Dictionary<string, object>();
                    idic["ydrizi_company"] = model0["yuding_company"];
                    idic["ydrizi_store"] = model0["yuding_store"];
                    idic["ydrizi_login"] = loginInfo["login_id"];
                    idic["ydrizi_memo"] = "对调 桌台由(" + areaold + ")更改为(" + areastr2 + ")";
                    idic["ydrizi_islook"] = 0;
                    idic["ydrizi_yuding"] = m2["yuding_id"];
                    idic["ydrizi_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    idic["ydrizi_type"] = 4;
                    idic["ydrizi_duixian"] = ydrizi_duixian;
                    ts.Insert(idic, "db_ydrizi");

                    ts.Update(m2, "db_yuding", "yuding_id");
                }
                // Status 4 sets yuding_checknum to the stored count plus one.
                if (info.ContainsKey("yuding_statu") && Convert.ToInt16(info["yuding_statu"]) == 4)
                {
                    info["yuding_checknum"] = Convert.ToInt16(model0["yuding_checknum"]) + 1;
                }
                // The main row is updated with every key still left in info.
                ts.Update(info, "db_yuding", "yuding_id");
                // A booking with several slots is stored as several rows sharing yuding_bianhao2.
                // Date, date2, shiduan and arrival time are removed so each sibling keeps its own
                // slot, and the rest of info is applied to each sibling found by bianhao2, date
                // and shiduan. info["yuding_id"] is overwritten for each sibling, so later code
                // uses yudingid instead.
                if (dlist.Count > 1)
                {
                    if (info.ContainsKey("yuding_date")) info.Remove("yuding_date");
                    if (info.ContainsKey("yuding_date2")) info.Remove("yuding_date2");
                    if (info.ContainsKey("yuding_shiduan")) info.Remove("yuding_shiduan");
                    if (info.ContainsKey("yuding_ddtime")) info.Remove("yuding_ddtime");
                    for (int j = 0; j < dlist.Count; j++)
                    {
                        if (dlist[j]["yuding_shiduan"].ToString() == yudingdate && dlist[j]["yuding_shiduan"].ToString() == yudingshiduan) continue;
                        info["yuding_id"] = DBHelper.DBNList[datas_index].ExecuteScalar("select yuding_id from db_yuding with (nolock) where yuding_bianhao2=@yuding_bianhao2 and yuding_date=@yuding_date and yuding_shiduan=@yuding_shiduan",
                            DBHelper.CreateParameter("yuding_bianhao2", DbType.String, model0["yuding_bianhao2"]),
                            DBHelper.CreateParameter("yuding_date", DbType.String, dlist[j]["yuding_date"]),
                            DBHelper.CreateParameter("yuding_shiduan", DbType.String, dlist[j]["yuding_shiduan"])
                        );
                        ts.Update(info, "db_yuding", "yuding_id");
                    }
                }
                // A changed deposit adds a ledger row through MoneyBLL.MoneydInsert and moves
                // store_moneyd by new minus old. The remark is 交定金 when the stored status is 9 or
                // no deposit existed, 删除定金 when rizi says so, and 修改定金 otherwise.
                if (info.ContainsKey("yuding_moneyd") && Convert.ToDecimal(info["yuding_moneyd"]) != Convert.ToDecimal(model0["yuding_moneyd"]))
                {
                    string remark = "";
                    if (Convert.ToInt16(model0["yuding_statu"]) == 9 || Convert.ToDecimal(model0["yuding_moneyd"]) == 0)
                    {
                        remark = "交定金";
                    }
                    else if (rizi == "删除定金")
                    {
                        remark = "删除定金";
                    }
                    else
                    {
                        remark = "修改定金";
                    }
                    Dictionary<string, object> mdic = new Dictionary<string, object>();
                    mdic["moneyd_company"] = model0["yuding_company"];
                    mdic["moneyd_store"] = model0["yuding_store"];
                    mdic["moneyd_yuding"] = yudingid;
                    mdic["moneyd_member"] = model0["yuding_member"];
                    mdic["moneyd_login"] = loginInfo.Count > 0 ? loginInfo["login_id"] : 0;
                    mdic["moneyd_money"] = info["yuding_moneyd"];
                    mdic["moneyd_money2"] = model0["yuding_moneyd"];
                    // moneyd_moneyy is the store balance after the change. For example, a balance
                    // of 1000 with old deposit 200 and new deposit 500 gives 1300 and adds 300 to
                    // store_moneyd.
                    mdic["moneyd_moneyy"] = Convert.ToDecimal(storeModel["store_moneyd"]) + Convert.ToDecimal(info["yuding_moneyd"]) - Convert.ToDecimal(model0["yuding_moneyd"]);
                    mdic["moneyd_memo"] = remark;
                    mdic["moneyd_bianhao"] = info["yuding_moneydbianhao"].ToString();
                    MoneyBLL.MoneydInsert(datas_index, mdic, ts);
                    ts.ExecuteNonQuery("update db_store set store_moneyd=store_moneyd+@store_moneyd where store_id=@store_id",
                        DBHelper.CreateParameter("store_id", DbType.Int32, model0["yuding_store"]),
                        DBHelper.CreateParameter("store_moneyd", DbType.Decimal, Convert.ToDecimal(info["yuding_moneyd"]) - Convert.ToDecimal(model0["yuding_moneyd"])));
                    // storeModel is updated in memory so a refund in the same call starts from the
                    // new balance; it is cached only after commit.
                    storeModel["store_moneyd"] = Convert.ToDecimal(storeModel["store_moneyd"]) + Convert.ToDecimal(info["yuding_moneyd"]) - Convert.ToDecimal(model0["yuding_moneyd"]);
                }
                // A positive refund adds a 退定金 ledger row and subtracts the refund from the store
                // balance, starting from storeModel after any deposit change above. For example,
                // 1300 minus a 200 refund gives 1100.
                if (info.ContainsKey("yuding_moneydback") && Convert.ToDecimal(info["yuding_moneydback"]) > 0)
                {
                    Dictionary<string, object> mdic = new Dictionary<string, object>();
                    mdic["moneyd_company"] = model0["yuding_company"];
                    mdic["moneyd_store"] = model0["yuding_store"];
                    mdic["moneyd_yuding"] = yudingid;
                    mdic["moneyd_member"] = model0["yuding_member"];
                    mdic["moneyd_login"] = loginInfo.Count > 0 ? loginInfo["login_id"] : 0;
                    mdic["moneyd_money2"] = info["yuding_moneydback"];
                    mdic["moneyd_moneyy"] = Convert.ToDecimal(storeModel["store_moneyd"]) - Convert.ToDecimal(info["yuding_moneydback"]);
                    mdic["moneyd_memo"] = "退定金";
                    mdic["moneyd_bianhao"] = model0["yuding_moneydbianhao"];
                    MoneyBLL.MoneydInsert(datas_index, mdic, ts);
                    ts.ExecuteNonQuery("update db_store set store_moneyd=store_moneyd-@store_moneyd where store_id=@store_id",
                        DBHelper.CreateParameter("store_id", DbType.Int32, model0["yuding_store"]),
                        DBHelper.CreateParameter("store_moneyd", DbType.Decimal, info["yuding_moneydback"]));
                    storeModel["store_moneyd"] = Convert.ToDecimal(storeModel["store_moneyd"]) - Convert.ToDecimal(info["yuding_moneydback"]);
                }
                // Cancelling a member's booking (status -1 from a non-negative one) adds one to
                // member_yudingafternum in db_member and in the cached member.
                if (info.ContainsKey("yuding_statu") && Convert.ToInt16(info["yuding_statu"]) == -1 && Convert.ToInt16(model0["yuding_statu"]) > -1 && model0["yuding_member"].ToString() != "0")
                {
                    memberModel = MemberDao.MemberLoginById(datas_index, model0["yuding_member"].ToString(), true);
                    if (memberModel.Count > 0)
                    {
                        memberModel["member_yudingafternum"] = Convert.ToInt32(memberModel["member_yudingafternum"]) + 1;
                        ts.ExecuteNonQuery("update db_member set member_yudingafternum=member_yudingafternum+1 where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, model0["yuding_member"]));
                        Utils.SetCache("member_" + datas_index + "_" + memberModel["member_id"].ToString(), memberModel);
                    }
                }
                // opType -1 marks the cancellation in the log; the branches after commit may still
                // reassign it.
                if (info.ContainsKey("yuding_statu") && Convert.ToInt16(info["yuding_statu"]) < 0 && Convert.ToInt16(model0["yuding_statu"]) > -1)
                {
                    opType = -1;
                }
                // For each table in the submitted list, db_llock rows for that table on
                // yudingdate, yudingshiduan and the dangwei are deleted. With no dangwei key, rows
                // whose dangwei is the empty string are matched.
                if (info.ContainsKey("yuding_areas"))
                {
                    string[] areaArr = info["yuding_areas"].ToString().Split(',');
                    for (int i = 0; i < areaArr.Length; i++)
                    {
                        if (areaArr[i].Length == 0) continue;
                        ts.ExecuteNonQuery("delete from db_llock where llock_date=@llock_date and llock_shiduan=@llock_shiduan and llock_dangwei=@llock_dangwei and llock_area=@llock_area",
                            DBHelper.CreateParameter("llock_date", DbType.DateTime, yudingdate),
                            DBHelper.CreateParameter("llock_shiduan", DbType.String, yudingshiduan),
                            DBHelper.CreateParameter("llock_dangwei", DbType.String, info.ContainsKey("yuding_dangwei") ? info["yuding_dangwei"] : ""),
                            DBHelper.CreateParameter("llock_area", DbType.Int32, areaArr[i])
                        );
                    }
                }
                #region 如果修改订单的用餐时间和时段，则修改消息通知的接收时间
                // Only a changed date or shiduan produces a SET clause. msg_date joins the new
                // date with the submitted or stored arrival time, and the trailing comma is
                // trimmed before the update.
                string msgupdate = "";
                List<IDbDataParameter> parms2 = new List<IDbDataParameter>();
                if (info.ContainsKey("yuding_date") && yudingdate1 != Convert.ToDateTime(model0["yuding_date"]).ToString("yyyy-MM-dd"))
                {
                    msgupdate += "msg_date=@msg_date,";
                    parms2.Add(DBHelper.CreateParameter("msg_date", DbType.DateTime, yudingdate1 + " " + (info.ContainsKey("yuding_ddtime") ? info["yuding_ddtime"].ToString() : model0["yuding_ddtime"].ToString())));
                }
                if (info.ContainsKey("yuding_shiduan") && yudingshiduan1 != model0["yuding_shiduan"].ToString())
                {
                    msgupdate += "msg_shiduan=@msg_shiduan,";
                    parms2.Add(DBHelper.CreateParameter("msg_shiduan", DbType.String, yudingshiduan1));
                }
                if (msgupdate.Length > 0)
                {
                    msgupdate = msgupdate.Substring(0, msgupdate.Length - 1);
                    parms2.Add(DBHelper.CreateParameter("msg_yuding", DbType.Int32, yudingid));
                    ts.ExecuteNonQuery("update db_msg set " + msgupdate + " where msg_yuding=@msg_yuding",
                        parms2.ToArray());
                }
                #endregion
                // From here on, a thrown exception is logged but reported as success, because the
                // writes are already committed.
                ts.TSCommit();
                committed = true;
                // The store cache is refreshed only when the balance changed, and only after
                // commit, so it never holds an uncommitted balance.
                if ((info.ContainsKey("yuding_moneyd") && Convert.ToDecimal(info["yuding_moneyd"]) != Convert.ToDecimal(model0["yuding_moneyd"]))
                    || (info.ContainsKey("yuding_moneydback") && Convert.ToDecimal(info["yuding_moneydback"]) > 0))
                {
                    Utils.SetCache("store_id_" + storeModel["store_id"].ToString(), storeModel);
                }
                // New statuses 4 to 7 set opType 99; the branches below may still override it.
                if (info.ContainsKey("yuding_statu") && (Convert.ToInt16(info["yuding_statu"]) == 4 || Convert.ToInt16(info["yuding_statu"]) == 5 || Convert.ToInt16(info["yuding_statu"]) == 6 || Convert.ToInt16(info["yuding_statu"]) == 7))
                {
                    opType = 99;
                }
                // 如果是预约单，预约单不判断记录日志
                if (Convert.ToInt16(model0["yuding_statu"]) == 9)
                {
                    // A stored status of 9 discards the incoming rizi and all per-field entries.
                    // Only a move to another status is logged, as 新增订单 with type 1.
                    rizi = "";
                    opType = 99;
                    if (info.ContainsKey("yuding_statu") && Convert.ToInt16(info["yuding_statu"]) != 9)
                    {
                        rizi = "新增订单";
                        opType = 1;
                    }
                }
                else
                {
                    // Otherwise each changed field appends "label由(old)更改为(new)" to rizi,
                    // separated by spaces. Later branches reassign opType, so the last match wins:
                    // a date change (3) plus a deposit change (5) logs type 5.
                    if ((info.ContainsKey("yuding_date") && yudingdate1 != Convert.ToDateTime(model0["yuding_date"]).ToString("yyyy-MM-dd")) ||
                        (info.ContainsKey("yuding_shiduan") && yudingshiduan1 != model0["yuding_shiduan"].ToString()) ||
                            (info.ContainsKey("yuding_dangwei") && info["yuding_dangwei"].ToString() != model0["yuding_dangwei"].ToString()))
                    {
                        opType = 3;
                        if (rizi.Length > 0)
                            rizi += " ";
                        // Dates stored as 1900-01-01 are shown as empty in the log text.
                        string ydate1 = Convert.ToDateTime(model0["yuding_date"]).ToString("yyyy-MM-dd");
                        if (ydate1 == "1900-01-01") ydate1 = "";
                        string ydate2 = yudingdate1;
                        if (ydate2 == "1900-01-01") ydate2 = "";
                        rizi += "用餐日期由(" + ydate1 + model0["yuding_shiduan"].ToString() + model0["yuding_dangwei"].ToString() + ")更改为(" + ydate2 + yudingshiduan1 + (info.ContainsKey("yuding_dangwei") ? info["yuding_dangwei"].ToString() : "") + ")";
                        // When bit 0x08 of store_shuadan is set, the date change is also passed to
                        // ShuadanInsert with type 4 and a memo that starts with the operator's
                        // name.
                        if ((Convert.ToInt64(storeModel["store_shuadan"]) & 0x08) == 0x08)
                        {
                            Dictionary<string, object> sdInfo = new Dictionary<string, object>();
                            sdInfo["shuadan_company"] = model0["yuding_company"];
                            sdInfo["shuadan_store"] = model0["yuding_store"];
                            sdInfo["shuadan_yuding"] = yudingid;
                            sdInfo["shuadan_type"] = 4;
                            sdInfo["shuadan_memo"] = (loginInfo.Count > 0 ? loginInfo["login_name"].ToString() : "") + "修改此订单，用餐日期由(" + ydate1 + model0["yuding_shiduan"].ToString() + model0["yuding_dangwei"].ToString() + ")更改为(" + ydate2 + yudingshiduan1 + (info.ContainsKey("yuding_dangwei") ? info["yuding_dangwei"].ToString() : "") + ")";
                            ShuadanInsert(datas_index, sdInfo, "");
                        }
                    }
                    if (info.ContainsKey("yuding_ddtime") && info["yuding_ddtime"].ToString() != model0["yuding_ddtime"].ToString())
                    {
                        if (rizi.Length > 0)
                            rizi += " ";
                        rizi += "到达时间由(" + model0["yuding_ddtime"].ToString() + ")更改为(" + info["yuding_ddtime"].ToString() + ")";
                    }

                    if (info.ContainsKey("yuding_usertel") && info["yuding_usertel"].ToString() != model0["yuding_usertel"].ToString())
                    {
                        if (rizi.Length > 0) rizi += " ";
                        rizi += "手机号由(" + model0["yuding_usertel"].ToString() + ")更改为(" + info["yuding_usertel"].ToString() + ")";
                    }
                    if (info.ContainsKey("yuding_username") && info["yuding_username"].ToString() != model0["yuding_username"].ToString())
                    {
                        if (rizi.Length > 0) rizi += " ";
                        rizi += "姓名由(" + model0["yuding_username"].ToString() + ")更改为(" + info["yuding_username"].ToString() + ")";
                    }
                    if (info.ContainsKey("yuding_renshu") && info["yuding_renshu"].ToString() != model0["yuding_renshu"].ToString())
                    {
                        if (rizi.Length > 0) rizi += " ";
                        rizi += "人数由(" + model0["yuding_renshu"].ToString() + ")更改为(" + info["yuding_renshu"].ToString() + ")";
                    }
                    if (info.ContainsKey("yuding_zuoshu") && info["yuding_zuoshu"].ToString() != model0["yuding_zuoshu"].ToString())
                    {
                        if (rizi.Length > 0) rizi += " ";
                        rizi += "桌数由(" + model0["yuding_zuoshu"].ToString() + ")更改为(" + info["yuding_zuoshu"].ToString() + ")";
                    }
                    if (info.ContainsKey("yuding_beizuo") && info["yuding_beizuo"].ToString() != model0["yuding_beizuo"].ToString())
                    {
                        if (rizi.Length > 0) rizi += " ";
                        rizi += "备桌由(" + model0["yuding_beizuo"].ToString() + ")更改为(" + info["yuding_beizuo"].ToString() + ")";
                    }
                    // Table changes are logged with areastr, rebuilt above, so the log shows the
                    // old and new table names rather than ids.
                    if (info.ContainsKey("yuding_areas") && info["yuding_areas"].ToString() != model0["yuding_areas"].ToString())
                    {
                        opType = 4;
                        string olds = model0["yuding_areastr"].ToString();
                        if (rizi.Length > 0) rizi += " ";
                        rizi += "桌台由(" + olds + ")更改为(" + areastr + ")";
                    }
                    if (info.ContainsKey("yuding_suretype") && Convert.ToInt16(info["yuding_suretype"]) != Convert.ToInt16(model0["yuding_suretype"]))
                    {
                        opType = 5;
                        if (rizi.Length > 0) rizi += " ";
                        rizi += "修改订金方式";
                    }
                    if (info.ContainsKey("yuding_moneyd") && Convert.ToDecimal(info["yuding_moneyd"]) != Convert.ToDecimal(model0["yuding_moneyd"]))
                    {
                        opType = 5;
                        if (rizi.Length > 0) rizi += " ";
                        rizi += "订金由(" + model0["yuding_moneyd"]?.ToString() + ")更改为(" + info["yuding_moneyd"]?.ToString() + ")";
                    }

                    // Login names are looked up for the old and new ids, and "无" is shown when a
                    // row is missing. When the new login has login_class "2", the old one has "1",
                    // and bit 0x04 of store_shuadan is set, a type 3 record goes to ShuadanInsert.
                    if (info.ContainsKey("yuding_login1") && info["yuding_login1"].ToString() != model0["yuding_login1"].ToString())
                    {
                        Dictionary<string, object> loginModel = DALHelp.SelectOne(datas_index, "select login_name,login_class from db_login with (nolock) where login_id=@login_id",
                            DBHelper.CreateParameter("login_id", DbType.Int32, info["yuding_login1"]));
                        Dictionary<string, object> loginModel2 = DALHelp.SelectOne(datas_index, "select login_name,login_class from db_login with (nolock) where login_id=@login_id",
                            DBHelper.CreateParameter("login_id", DbType.Int32, model0["yuding_login1"]));
                        if (rizi.Length > 0) rizi += " ";
                        string vv2 = "无";
                        string vv3 = "无";
                        if (loginModel2.Count > 0) vv2 = loginModel2["login_name"].ToString();
                        if (loginModel.Count > 0) vv3 = loginModel["login_name"].ToString();
                        rizi += "内部代订人由(" + vv2 + ")更改为(" + vv3 + ")";
                        if (loginModel.Count > 0 && loginModel2.Count > 0 && loginModel["login_class"].ToString() == "2" && loginModel2["login_class"].ToString() == "1")
                        {
                            //添加刷单记录
                            if ((Convert.ToInt64(storeModel["store_shuadan"]) & 0x04) == 0x04)
                            {
                                Dictionary<string, object> sdInfo = new Dictionary<string, object>();
                                sdInfo["shuadan_company"] = model0["yuding_company"];
                                sdInfo["shuadan_store"] = model0["yuding_store"];
                                sdInfo["shuadan_yuding"] = yudingid;
                                sdInfo["shuadan_type"] = 3;
                                sdInfo["shuadan_memo"] = (loginInfo.Count > 0 ? loginInfo["login_name"].ToString() : "") + "修改此订单，内部代订人由(" + loginModel2["login_name"]?.ToString() + ")更改为(" + loginModel["login_name"]?.ToString() + ")";
                                ShuadanInsert(datas_index, sdInfo, "");
                            }
                        }
                    }

                    // Type names are looked up by id for both the old and the new value.
                    if (info.ContainsKey("yuding_leixin") && info["yuding_leixin"].ToString() != model0["yuding_leixin"].ToString())
                    {
                        string vv1 = DBHelper.DBNList[datas_index].ExecuteScalar("select leixin_name from db_leixin with (nolock) where leixin_id=@leixin_id", DBHelper.CreateParameter("leixin_id", DbType.Int32, info["yuding_leixin"]));
                        string vv2 = DBHelper.DBNList[datas_index].ExecuteScalar("select leixin_name from db_leixin with (nolock) where leixin_id=@leixin_id", DBHelper.CreateParameter("leixin_id", DbType.Int32, model0["yuding_leixin"]));
                        if (rizi.Length > 0) rizi += " ";
                        rizi += "用餐类型由(" + vv2 + ")更改为(" + vv1 + ")";
                    }
                    if (info.ContainsKey("yuding_memo") && info["yuding_memo"].ToString() != model0["yuding_memo"].ToString())
                    {
                        if (rizi.Length > 0) rizi += " ";
                        rizi += "备注由(" + model0["yuding_memo"].ToString() + ")更改为(" + info["yuding_memo"].ToString() + ")";
                    }
                    if (info.ContainsKey("yuding_xihao") && info["yuding_xihao"].ToString() != model0["yuding_xihao"].ToString())
                    {
                        if (rizi.Length > 0) rizi += " ";
                        rizi += "喜好忌口由(" + model0["yuding_xihao"].ToString() + ")更改为(" + info["yuding_xihao"].ToString() + ")";
                    }
                }

                // The row is reloaded with its joins after commit, so data2 reflects every write
                // made above.
                string fields2 = "yuding_id,yuding_isokmoney,yuding_store,yuding_area,yuding_bianhao,yuding_member,yuding_login,yuding_usertel,yuding_username,yuding_danwei,yuding_sex,yuding_areas,yuding_statu," +
            "yuding_checkstatu,yuding_iscai,yuding_iszuo,yuding_adddate,yuding_date,yuding_date2,yuding_ddtime,yuding_shiduan,yuding_shiduans,yuding_dangwei,yuding_zuoshu,yuding_beizuo,yuding_renshu,yuding_renshubz,yuding_canbiao,yuding_leixin,yuding_usersf," +
            "yuding_title,yuding_memo,yuding_xihao,yuding_moneydmemo,yuding_caimemo,yuding_checkmemo,yuding_leixintype,yuding_login1,yuding_login2,yuding_login3,yuding_personw,yuding_money,yuding_moneyd,yuding_moneydlogin,yuding_moneydtype,yuding_moneyddate,yuding_moneydbianhao," +
            "yuding_moneydback,yuding_moneydbacktype,yuding_moneydbackdate,yuding_logindb,yuding_suretype,yuding_genjinnum,yuding_duixian,yuding_idapi,db_login.login_name,db_login1.login_name as login_name1,db_loginsc.login_name as login_namesc,db_login2.login_name as login_name2,db_login3.login_name as login_name3,db_logind.login_name as login_named,db_paytype1.paytype_name as paytype_name1,db_logindb.login_name as login_namedb,db_logindback.login_name as login_namedback," +
            "db_paytype2.paytype_name as paytype_name2,db_personw.person_name as person_namew,db_personly.person_name as person_namely,leixin_name,member_name,member_sex,member_login,member_loginfp,member_huoyuedu,memberclass_name,db_membercate.membercate_name,db_membercate2.membercate_name as membercate_name2,store_name,yuding_areastr,yuding_zuoshus,yuding_renshus,yuding_laiyuan,yuding_beizuo2,yuding_beizuo3,yuding_areaold,case when yuding_zuoshu=0 then 0 else yuding_money/yuding_zuoshu end as zuoave,yuding_liucheng,yuding_membercate,yuding_checknum,yuding_smsnum,yuding_areanamels,yuding_isareals,yuding_isfenpei,yuding_yqhmb,yuding_zdgz,area_cate,area_order,areacate_order,areacate_id,areacate_name";
                string fromSql = "db_yuding with (nolock) left join db_login with (nolock) on db_login.login_id=yuding_login left join db_login as db_login1 with (nolock) on db_login1.login_id=yuding_login1 left join db_login as db_loginsc with (nolock) on db_loginsc.login_id=yuding_loginsc left join db_login as db_login2 with (nolock) on db_login2.login_id=yuding_login2 left join db_login as db_login3 with (nolock) on db_login3.login_id=yuding_login3 left join db_login as db_logind with (nolock) on db_logind.login_id=yuding_moneydlogin left join db_paytype as db_paytype1 with (nolock) on db_paytype1.paytype_id=yuding_moneydtype left join db_login as db_logindb with (nolock) on db_logindb.login_id=yuding_logindb left join db_login as db_logindback with (nolock) on db_logindback.login_id=yuding_moneydbacklogin left join db_paytype as db_paytype2 with (nolock) on db_paytype2.paytype_id=yuding_moneydbacktype left join db_person as db_personw with (nolock) on db_personw.person_id=yuding_personw left join db_person as db_personly with (nolock) on db_personly.person_id=yuding_laiyuan left join db_leixin with (nolock) on leixin_id=yuding_leixin left join db_member with (nolock) on member_id=yuding_member left join db_memberclass with (nolock) on memberclass_id=member_class left join db_membercate with (nolock) on membercate_id=member_cate left join db_membercate as db_membercate2 with (nolock) on db_membercate2.membercate_id=yuding_membercate left join db_store with (nolock) on store_id=yuding_store left join db_area with (nolock) on area_id=yuding_area left join db_areacate with (nolock) on areacate_id=area_cate";

                Dictionary<string, object> yudingModel = DALHelp.SelectKey(datas_index, "yuding_id", yudingid, fromSql, fields2);
                // yuding_zuoshuold carries the stored table count, and yuding_duidiaoid the id of
                // the booking swapped with, if any.
                yudingModel["yuding_zuoshuold"] = model0["yuding_zuoshu"];
                if (m2.Count > 0)
                {
                    yudingModel["yuding_duidiaoid"] = m2["yuding_id"];
                }
                // 添加订单处理记录
                if (rizi.Length > 0 && loginInfo.Count > 0)
                {
                    // The log row is written with DALHelp.Insert outside the committed
                    // transaction, and only for a logged-in user. Its fields are copied into
                    // yudingModel for the caller.
                    Dictionary<string, object> idic = new Dictionary<string, object>();
                    idic["ydrizi_company"] = model0["yuding_company"];
                    idic["ydrizi_store"] = model0["yuding_store"];
                    idic["ydrizi_login"] = loginInfo["login_id"];
                    idic["ydrizi_memo"] = rizi;
                    idic["ydrizi_islook"] = 0;
                    idic["ydrizi_yuding"] = yudingid;
                    idic["ydrizi_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    idic["ydrizi_type"] = opType;
                    idic["ydrizi_duixian"] = ydrizi_duixian;
                    DALHelp.Insert(datas_index, idic, "db_ydrizi");

                    yudingModel["ydrizi_islook"] = idic["ydrizi_islook"];
                    yudingModel["ydrizi_adddate"] = idic["ydrizi_adddate"];
                    yudingModel["ydrizi_duixian"] = idic["ydrizi_duixian"];
                    yudingModel["ydrizi_login"] = idic["ydrizi_login"];
                    yudingModel["login_name"] = loginInfo["login_name"];
                    yudingModel["ydrizi_yuding"] = idic["ydrizi_yuding"];
                    yudingModel["ydrizi_type"] = idic["ydrizi_type"];
                    yudingModel["ydrizi_memo"] = idic["ydrizi_memo"];
                }

                // SMS are sent only when smsaction is "2": type 2 on cancellation, type 5 on
                // status 4, and type 3 on a first deposit while the stored status is 2.
                if (info.ContainsKey("yuding_statu") && Convert.ToInt16(info["yuding_statu"]) == -1 && smsaction == "2")
                {
                    // 短信发送取消通知
                    SendYudingSms(datas_index, model0, 2, sessionid);
                }
                if (info.ContainsKey("yuding_statu") && Convert.ToInt16(info["yuding_statu"]) == 4 && smsaction == "2")
                {
                    SendYudingSms(datas_index, model0, 5, sessionid);
                }
                if (info.ContainsKey("yuding_moneyd") && Convert.ToDecimal(info["yuding_moneyd"]) > 0 && Convert.ToDecimal(model0["yuding_moneyd"]) == 0
                    && Convert.ToInt16(model0["yuding_statu"]) == 2 && smsaction == "2")
                {
                    // model0 is the pre-edit snapshot, so the deposit fields are copied into it
                    // before the type 3 message is built.
                    model0["yuding_moneyd"] = info["yuding_moneyd"];
                    model0["yuding_moneyddate"] = info["yuding_moneyddate"];
                    model0["yuding_moneydbianhao"] = info["yuding_moneydbianhao"];
                    SendYudingSms(datas_index, model0, 3, sessionid);
                }

                // 微信通知
                Dictionary<string, object> companyModel = GestDao.CompanyById(datas_index, "1", true);
                // Settings come from company id "1". The cancellation notice needs those settings,
                // a logged-in user and a stored phone.
                if (companyModel.Count > 0 && loginInfo.Count > 0 && model0["yuding_usertel"].ToString() != "")
                {
                    // 如果是取消订单，微信通知取消订单
                    if (info.ContainsKey("yuding_statu") && Convert.ToInt16(info["yuding_statu"]) == -1 && Convert.ToInt16(model0["yuding_statu"]) > -1
                        && model0["yuding_member"].ToString() != "0")
                    {
                        memberModel = MemberDao.MemberLoginById(datas_index, model0["yuding_member"].ToString(), true);
                        string wxappid = companyModel["company_appid2"].ToString();
                        string wxappsecret = companyModel["company_secret2"].ToString();

                        string yudingaddress = model0["yuding_areastr"].ToString();
                        Dictionary<string, object> loginInfo2 = DALHelp.SelectKey(datas_index, "login_id", model0["yuding_login1"], "db_login with (nolock)", "login_name");
                        //获取门店指派人列表
                        List<Dictionary<string, object>> dlist2 = DALHelp.Selects(datas_index, "select login_id,login_code,login_openid2,login_istongzhi,login_istongzhiall,login_istongzhiall2,login_tongzhiclass,login_store1 from db_login with (nolock) where login_company=@login_company and (login_stores='' or charindex(@login_store,login_stores)>0) and login_isok=1",
                                                                                            DBHelper.CreateParameter("login_company", DbType.Int32, model0["yuding_company"]),
                                                                                            DBHelper.CreateParameter("login_store", DbType.String, "," + model0["yuding_store"].ToString() + ",")
                        );
                        // The candidates are the active logins of the booking's company whose
                        // login_stores is empty or contains ",store,".
                        foreach (Dictionary<string, object> dr in dlist2)
                        {
                            // A recipient qualifies if personal notice is on and it is the
                            // booking's login1, or if notice-all is on and either
                            // login_istongzhiall2 is 1 or its login_store1 is the booking's store.
                            // Its login_tongzhiclass must also be empty or contain ",class," for
                            // the member's class.
                            if (((Convert.ToInt16(dr["login_istongzhi"]) == 1 && dr["login_id"].ToString() == model0["yuding_login1"].ToString()) || ((Convert.ToInt16(dr["login_istongzhiall"]) == 1) && (Convert.ToInt16(dr["login_istongzhiall2"]) == 1 || (model0["yuding_store"].ToString() == dr["login_store1"].ToString()))))
                                && (dr["login_tongzhiclass"].ToString() == "" || dr["login_tongzhiclass"].ToString().Contains("," + memberModel["member_class"].ToString() + ",")))
                            {
                                string membertel = model0["yuding_usertel"].ToString().Trim();
                                // Recipients other than login1 get a masked phone, so
                                // "12345678901" becomes "123****8901"; numbers shorter than 11
                                // characters are shown as is.
                                if (model0["yuding_login1"].ToString() != dr["login_id"].ToString())
                                {
                                    if (membertel.Length >= 11)
                                    {
                                        membertel = membertel.Substring(0, 3) + "****" + membertel.Substring(7, membertel.Length - 7);
                                    }
                                }
                                // Logins without an openid2 get no notice.
                                if (dr["login_openid2"].ToString() != "")
                                {
                                    string msg4 = "";
                                    // msg4 adds the reason and memo after the operator name. Real
                                    // line breaks are replaced by the two characters backslash and
                                    // r, and two such pairs go in front.
                                    if (info.ContainsKey("yuding_backyy") && info.ContainsKey("yuding_backmemo"))
                                    {
                                        if (info["yuding_backyy"].ToString() != "" || info["yuding_backmemo"].ToString() != "")
                                        {
                                            msg4 = "\\r\\r" + info["yuding_backyy"].ToString().Replace("\n", "\\r").Replace("\r", "\\r");
                                            if (info["yuding_backmemo"].ToString() != "")
                                            {
                                                msg4 += "。" + info["yuding_backmemo"].ToString().Replace("\n", "\\r").Replace("\r", "\\r");
                                            }
                                        }
                                    }
                                    // The notice carries the store name in its title and the slot
                                    // list. It also carries the table names with the head count
                                    // (plus "N桌/" only for more than one table), the guest's name,
                                    // sex and phone, login1's name, the operator with msg4, and
                                    // the reason text.
                                    WXMessageBLL.sendJianStatu(wxappid, wxappsecret, dr["login_openid2"].ToString(), "撤单：<" + storeModel["store_name"].ToString() + ">客户取消预订", shiduanstr2, yudingaddress + "(" + (Convert.ToInt32(model0["yuding_zuoshu"]) > 1 ? model0["yuding_zuoshu"].ToString() + "桌/" : "") + model0["yuding_renshu"].ToString() + "人)", model0["yuding_username"].ToString() + model0["yuding_sex"].ToString() + " " + membertel, (loginInfo2.Count > 0 ? loginInfo2["login_name"].ToString() : ""), loginInfo["login_name"].ToString() + msg4, (info.ContainsKey("yuding_backyy") ? info["yuding_backyy"].ToString() : "") + (info.ContainsKey("yuding_backmemo") && info["yuding_backmemo"].ToString().Length > 0 ? "。" + info["yuding_backmemo"].ToString().Replace("\n", "\\r").Replace("\r", "\\r") : ""), "YOUR_TEMPLATE_ID");
                                }
                            }
                        }
                    }
                }
                // data is the pre-edit snapshot, with deposit fields patched when a type 3 SMS was
                // sent, and data2 is the reloaded row.
                model.data = model0;
                model.data2 = yudingModel;
                model.code = 0;
                model.msg = "操作成功";
                return model;
            }
            catch (Exception ex)
            {
                // A failure before commit rolls back every ts write. Writes made before the try,
                // such as the db_member update and the new member, are not part of ts.
                Log.WriteSysLog(ex.ToString());
                if (committed)
                {
                    model.code = 0;
                    model.msg = "操作成功";
                    return model;
                }
                ts.TSRollback();
                model.code = -1;
                model.msg = "系统错误";
                return model;
            }
        }
    }
}
