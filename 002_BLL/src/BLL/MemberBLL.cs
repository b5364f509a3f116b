/*
 * Member business logic for a store system serving several databases, for login, sessions,
 * referrals, balances, withdrawals, and member levels, categories and db_jinianri rows. Every
 * public method except the *Where builders takes datas_index, which selects the connection in
 * DBHelper.DBNList and is built into cache keys. Most methods first check a staff session, a
 * member session or an appid, then build SQL text and parameters through a *Where builder and read
 * or write through DALHelp, MemberDao or a TSHelper transaction. Multi-row writes commit once;
 * logs, SMS and outside HTTP calls follow the commit. Results return as ReturnModel or PageModel,
 * where code 0 means success.
 */
using Newtonsoft.Json;
using CyriFen;
using SqlDao;
using System;
using System.Collections.Generic;
using System.Data;
using System.Text;
using System.Text.RegularExpressions;
namespace BLL
{
    /// <summary>
    /// The class has only static methods and no fields, so calls share state only through the
    /// database chosen by datas_index and through Utils cache entries. Member entries are keyed
    /// "member_" + datas_index + "_" + member_id, so member 42 in database 3 uses member_3_42. Most
    /// writers here put the new member dictionary under that key or write null there. MemberUpdate
    /// instead calls MemberDao.MemberLoginById with false. A new writer needs one of these so the
    /// cached copy matches the row.
    /// </summary>
    public class MemberBLL
    {
        /// <summary>
        /// 字段名校验
        /// </summary>
        /// <param name="name"></param>
        /// <returns></returns>
        private static bool IsSqlName(string name)
        {
            // Accepts only names built from ASCII letters, digits, underscore and dot, such as
            // member_code or db_member.member_code. A space, quote, bracket or an empty string
            // fails the match. The Where builders call it before putting a caller-supplied column
            // name into SQL text. When it fails they append " and 1=2", so the query returns no
            // rows instead of running with that text. The filter values themselves go in as
            // parameters.
            return Regex.IsMatch(name, "^[A-Za-z0-9_.]+$");
        }
        /// <summary>
        /// Logs in by account code and password within one company. The checks run in a fixed
        /// order: company exists (-1), company not locked (1004), password encrypts without error
        /// (9999), account found (1003), password matches (1003), account active (1004). Only after
        /// all of them pass are the session, MemberOpera and the cache touched, so a refused
        /// attempt writes nothing. On success rm.data is the member dictionary.
        /// </summary>
        public static ReturnModel MemberLogin(int datas_index, string company_id,string member_code, string member_pass)
        {
            ReturnModel rm = new ReturnModel();
            // An empty dictionary is the not-found result checked by Count == 0 after each DAO
            // lookup in this class. The company row is needed again below for its company_id.
            Dictionary<string, object> compnay = GestDao.CompanyById(datas_index, company_id, true);
            if (compnay.Count == 0)
            {
                rm.code = -1;
                rm.msg = "商户不存在";
                return rm;
            }
            // company_isok 0 blocks every member of the company before the password is looked at,
            // with the same code 1004 used for a cancelled account.
            if (Convert.ToInt16(compnay["company_isok"]) == 0)
            {
                rm.code = 1004;
                rm.msg = "程序已锁定";
                return rm;
            }
            // Stored passwords are compared in encrypted form. The plain text is therefore
            // encrypted with the same BLLHelp.DESEncrypt that MemberInsert, MemberUpdate,
            // MemberInfoUpdate and SendPass use to store it. Changing the cipher in only one of
            // these places would make existing passwords fail to match.
            member_pass = BLLHelp.DESEncrypt(member_pass);
            // This branch treats a DESEncrypt result that begins with 程序 as an error text rather
            // than a ciphertext. That text is returned as msg with code 9999 and no member lookup
            // follows.
            if (member_pass.StartsWith("程序"))
            {
                rm.code = 9999;
                rm.msg = member_pass;
                return rm;
            }
            // The lookup uses company_id read from the company row and matches member_code only
            // inside that company. MemberInsert's duplicate check is also per company, so the same
            // code can belong to members of different companies.
            Dictionary<string, object> op = MemberDao.MemberLoginByCode(datas_index, compnay["company_id"].ToString(), member_code);
            if (op.Count > 0)
            {
                if (op["member_pass"].ToString() != member_pass)
                {
                    rm.code = 1003;
                    rm.msg = "密码错误";
                    return rm;
                }
                // This activity check runs only after the password matched, so a wrong password on
                // a cancelled account still reports 密码错误.
                if (Convert.ToInt16(op["member_isok"]) == 0)
                {
                    rm.code = 1004;
                    rm.msg = "帐号已注销";
                    return rm;
                }
                // A member keeps one session id across logins. A new GUID in format N (32 hex
                // characters, no dashes) is made only when the stored id is empty, and it is set
                // into op, so a login on a second device reuses the same id. The local sessionid
                // stays empty when an id already exists, and that empty value is what MemberOpera
                // receives.
                string sessionid = "";
                if (op["member_sessionid"].ToString() == "")
                {
                    sessionid = Guid.NewGuid().ToString("N");
                    op["member_sessionid"] = sessionid;
                }
                MemberDao.MemberOpera(datas_index, op["member_id"].ToString(), sessionid);
                // The member dictionary, now holding the session id, is cached and returned.
                // SetMemberMember and memberbaseApi later compare a caller's member_sessionid
                // against this stored value.
                Utils.SetCache("member_"+datas_index.ToString()+"_" + op["member_id"].ToString(), op);
                rm.code = 0;
                rm.msg = "登入成功";
                rm.data = op;
                return rm;
            }
            // Reached only when no row matches the code. It shares code 1003 with a wrong
            // password, so callers can tell the two apart only by msg.
            rm.code = 1003;
            rm.msg = "用户不存在";
            return rm;
        }
        /// <summary>
        /// Writes null under the member's cache key, then returns MemberDao.MemberLoginOut's result
        /// as the success flag. The cache entry is replaced even when that DAO call returns false.
        /// </summary>
        public static bool MemberLoginOut(int datas_index,string member_id)
        {
            Utils.SetCache("member_"+datas_index.ToString()+"_" + member_id, null);
            return MemberDao.MemberLoginOut(datas_index, member_id);
        }
        /// <summary>
        /// Binds the logged-in member to a referrer (member_member) once and rebuilds referral path
        /// strings. An empty member_id skips everything and returns rm as constructed. Otherwise
        /// the member must pass CheckMemberAuthorization and present a session id equal to the
        /// stored one. "" and "0" count as no session, and both session failures are logged with
        /// the client IP. rm.data carries the member dictionary, whether or not anything changed.
        /// </summary>
        public static ReturnModel SetMemberMember(int datas_index,string member_id,string member_sessionid,string member_member)
        {
            ReturnModel rm = new ReturnModel();
            if (member_id != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckMemberAuthorization(member_id);
                Dictionary<string, object> memberInfo = b.memberInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
                // The literal session check runs after the authorization call, because memberInfo
                // comes from b.memberInfo, which CheckMemberAuthorization fills.
                if (member_sessionid == "" || member_sessionid == "0")
                {
                    Log.WriteSysLog("SetMemberMember没有sessionid " + member_id + "|" + member_sessionid + "|" + Utils.GetClientIP());
                    rm.code = -1;
                    rm.msg = "请先登陆";
                    return rm;
                }
                // The session id must equal the stored member_sessionid exactly. A phone change in
                // MemberUpdate empties the stored id, so an older client id fails here with 请先登陆.
                if (memberInfo["member_sessionid"].ToString() != member_sessionid)
                {
                    Log.WriteSysLog("SetMemberMember未找到会员 " + member_id + "|" + member_sessionid + "|" + Utils.GetClientIP());
                    rm.code = -1;
                    rm.msg = "请先登陆";
                    return rm;
                }
                // The binding happens only while the member has no referrer (member_member 0), a
                // non-empty, non-zero referrer id is given, and that id is not the member's own. A
                // request that fails any of these keeps the code from the authorization check and
                // returns the unchanged member.
                if (Convert.ToInt32(memberInfo["member_member"]) == 0 && member_member != "0" && member_member != "" && member_member != member_id)
                {
                    string oldmember = memberInfo["member_member"].ToString();
                    Dictionary<string, object> memberInfoShang = MemberDao.MemberLoginById(datas_index, member_member, true);
                    // The referrer must exist, must not have this member as its own referrer, and
                    // must be in the same member_company. The second rule stops two members from
                    // naming each other. Otherwise nothing is written.
                    if (memberInfoShang.Count > 0 && memberInfoShang["member_member"].ToString() != memberInfo["member_id"].ToString() && memberInfo["member_company"].ToString() == memberInfoShang["member_company"].ToString())
                    {
                        // The new member_path is the referrer's path followed by this member's id
                        // and a comma. For example, referrer path ",5," and member 12 give
                        // ",5,12,". The row and the cached dictionary are updated together so they
                        // agree.
                        string member_path = memberInfoShang["member_path"].ToString() + member_id + ",";
                        DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_member=@member_member,member_path=@member_path where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, member_id), DBHelper.CreateParameter("member_member", DbType.Int32, member_member), DBHelper.CreateParameter("member_path", DbType.String, member_path));
                        memberInfo["member_member"] = member_member;
                        memberInfo["member_path"] = member_path;
                        Utils.SetCache("member_" + datas_index.ToString() + "_" + member_id, memberInfo);

                        // The referrer's member_subnumber is raised by one in SQL, relative to the
                        // stored value, and the cached copy adds one to the value read earlier,
                        // then is written back under the referrer's key.
                        DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_subnumber=member_subnumber+1 where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, member_member));
                        memberInfoShang["member_subnumber"] = Convert.ToInt16(memberInfoShang["member_subnumber"]) + 1;
                        Utils.SetCache("member_" + datas_index.ToString() + "_" + member_member, memberInfoShang);
                        // Every other member whose path contains ",12," (for member 12) has that
                        // piece replaced by the referrer's path plus "12,". With referrer path
                        // ",5,", a path ",12,30," becomes ",5,12,30,". member_id<>@member_id
                        // leaves this member's own row alone, since it was set just above. The
                        // REPLACE is plain SQL, so cached copies of those other members are not
                        // rewritten here.
                        DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_path=replace(member_path, @member_pathold, @member_pathnew) where CHARINDEX(@member_pathold, member_path)>0 and member_id<>@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, member_id), DBHelper.CreateParameter("member_pathold", DbType.String, "," + member_id + ","), DBHelper.CreateParameter("member_pathnew", DbType.String, memberInfoShang["member_path"].ToString() + member_id + ","));
                        if (oldmember != "0")
                        {
                            Dictionary<string, object> memberInfoShangold = MemberDao.MemberLoginById(datas_index, oldmember, true);
                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_subnumber=member_subnumber-1 where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, oldmember));
                            memberInfoShangold["member_subnumber"] = Convert.ToInt16(memberInfoShangold["member_subnumber"]) - 1;
                            Utils.SetCache("member_" + datas_index.ToString() + "_" + oldmember, memberInfoShangold);
                        }
                    }
                }
                rm.data = memberInfo;
            }
            return rm;
        }
        /// <summary>
        /// Resets a member's password to a random six-digit number and texts it to the member. The
        /// phone form, the reset counter and the store's SMS balance are checked before anything is
        /// written. The new password is stored encrypted and the counter raised before the SMS is
        /// attempted, so a failed send still leaves the password changed. Validation failures set
        /// only msg; any exception is logged and returned as 系统错误.
        /// </summary>
        public static ReturnModel SendPass(int datas_index, string company_id, string store_id, string member_id)
        {
            ReturnModel rm = new ReturnModel();
            try
            {
                // The member is read by id with the DAO flag true. company_id and store_id come
                // from the caller and are used only for the signature, the SMS balance and the
                // send.
                Dictionary<string, object> member = MemberDao.MemberLoginById(datas_index, member_id, true);
                if (member.Count == 0)
                {
                    rm.msg = "会员不存在";
                    return rm;
                }
                string member_code = member["member_code"].ToString();
                // Only member_code values of 11 characters starting with 1 are texted; a
                // 6-character card number fails this test. An empty code makes Substring(0, 1)
                // throw, which lands in the catch and returns 系统错误.
                if (member_code.Substring(0, 1) != "1" || member_code.Length != 11)
                {
                    rm.msg = "手机号不符合规则，无法发送";
                    return rm;
                }
                // member_sendpassnumbe counts resets; at 5 or more the request is refused. In this
                // method the counter only grows, by one per reset through the UPDATE below.
                if (Convert.ToInt32(member["member_sendpassnumbe"]) >= 5)
                {
                    rm.msg = "当天重置密码次数超过上限";
                    return rm;
                }
                Dictionary<string, object> company = GestDao.CompanyById(datas_index, company_id, true);
                Dictionary<string, object> store = StoreDao.StoreByID(datas_index,store_id, true);
                // The SMS signature defaults to the company's company_sign. The store's store_sign
                // replaces it when the store exists and its sign is non-empty. The same rule is
                // used in SendSellCode and in MemberInsert's coupon SMS.
                string sign = company["company_sign"].ToString();
                if (store.Count > 0)
                {
                    if (store["store_sign"].ToString() != "")
                    {
                        sign = store["store_sign"].ToString();
                    }
                }
                if (Convert.ToInt32(store["store_smsnumbe"]) <= 0)
                {
                    rm.msg = "门店短信不足，发送失败";
                    return rm;
                }
                // Utils.CreateRnd(100000, 999999) supplies the six-digit password as text. It is
                // kept in plain form only for the SMS body; the row and the cached copy receive
                // its DESEncrypt form.
                string pass = Utils.CreateRnd(100000, 999999);
                // The counter rises in SQL relative to the stored value. The cached copy adds one
                // to the value read at the start of this method, then the dictionary is written
                // back under the member's key.
                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_pass=@member_pass,member_sendpassnumbe=member_sendpassnumbe+1 where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, member_id), DBHelper.CreateParameter("member_pass", DbType.String, BLLHelp.DESEncrypt(pass)));
                member["member_pass"] = BLLHelp.DESEncrypt(pass);
                member["member_sendpassnumbe"] = Convert.ToInt16(member["member_sendpassnumbe"]) + 1;
                Utils.SetCache("member_"+datas_index.ToString()+"_" + member["member_id"].ToString(), member);
                // The last argument 1 is passed in every SmsYuDingSend call in this class. rm.code
                // is 0 only when the send returns true. The password and counter were already
                // changed, whichever way the send goes.
                bool ok = Sms.SmsSend.SmsYuDingSend(datas_index,company_id, store_id, member_id, member_code, sign, "尊敬的" + company["company_pinpai"].ToString() + "会员，您的密码已经重置为 " + pass + "，请及时修改", 1);
                rm.code = ok ? 0 : -1;
                rm.msg = rm.code == 0 ? "短信发送成功" : "短信发送失败";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// Sends a four-digit purchase verification code by SMS. It uses the same phone-form,
        /// signature and SMS-balance checks as SendPass, but there is no per-member counter. The
        /// code is cached under membersellcode_{datas_index}_{member_id} with 300 as its lifetime
        /// argument. MemberCheckPass, with a passtype other than "1", reads that entry and clears
        /// it. Sending again overwrites the entry, so only the latest code matches.
        /// </summary>
        public static ReturnModel SendSellCode(int datas_index,string company_id, string store_id, string member_id)
        {
            ReturnModel rm = new ReturnModel();
            try
            {
                Dictionary<string, object> member = MemberDao.MemberLoginById(datas_index, member_id, true);
                if (member.Count == 0)
                {
                    rm.msg = "会员不存在";
                    return rm;
                }
                string member_code = member["member_code"].ToString();
                if (member_code.Substring(0, 1) != "1" || member_code.Length != 11)
                {
                    rm.msg = "手机号不符合规则，无法发送";
                    return rm;
                }
                Dictionary<string, object> company = GestDao.CompanyById(datas_index, company_id, true);
                Dictionary<string, object> store = StoreDao.StoreByID(datas_index, store_id, true);
                string sign = company["company_sign"].ToString();
                if (store.Count > 0)
                {
                    if (store["store_sign"].ToString() != "")
                    {
                        sign = store["store_sign"].ToString();
                    }
                }
                if (Convert.ToInt32(store["store_smsnumbe"]) <= 0)
                {
                    rm.msg = "门店短信不足，发送失败";
                    return rm;
                }
                string code = Utils.CreateRnd(1000, 9999);
                Utils.SetCache("membersellcode_"+datas_index.ToString()+"_" + member_id, code, 300);
                // company_pinpai is read with ?., so a null brand value adds nothing to the text
                // instead of throwing.
                bool ok = Sms.SmsSend.SmsYuDingSend(datas_index, company_id, store_id, member_id, member_code, sign, "尊敬的" + company["company_pinpai"]?.ToString() + "会员，您正在消费，消费验证码是" + code, 1);
                rm.code = ok ? 0 : -1;
                rm.msg = rm.code == 0 ? "短信发送成功" : "短信发送失败";
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.msg = "系统错误";
                return rm;
            }
        }

        /// <summary>
        /// Verifies either the account password (passtype "1") or the one-time purchase code (any
        /// other passtype). A match sets code 0 and 密码正确, and a missing cached code sets -1
        /// explicitly. In every other case rm is returned as it stood, since exceptions are only
        /// logged.
        /// </summary>
        public static ReturnModel MemberCheckPass(int datas_index, string member_id, string member_pass, string passtype)
        {
            ReturnModel rm = new ReturnModel();
            try
            {
                if (passtype == "1")
                {
                    member_pass = BLLHelp.DESEncrypt(member_pass);
                    // The plain text is encrypted and matched in SQL against this member id.
                    // Exactly one row must match, so result 1 means a match and 0 means a wrong id
                    // or a wrong password.
                    int result = Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(member_id) from db_member with (nolock) where member_id=@member_id and member_pass=@member_pass", DBHelper.CreateParameter("member_id", DbType.Int32, member_id), DBHelper.CreateParameter("member_pass", DbType.String, member_pass)));
                    if (result == 1)
                    {
                        rm.code = 0;
                        rm.msg = "密码正确";
                    }
                }
                else
                {
                    // The purchase code from SendSellCode is compared as a string. On a match the
                    // cache entry is overwritten with null, so a second check with the same code
                    // finds nothing and gets -1.
                    object osecode = Utils.GetCache("membersellcode_"+datas_index.ToString()+"_" + member_id);
                    if (osecode == null)
                    {
                        rm.code = -1;
                        return rm;
                    }
                    if (member_pass == osecode.ToString())
                    {
                        rm.code = 0;
                        rm.msg = "密码正确";
                        Utils.SetCache("membersellcode_" + datas_index.ToString() + "_" + member_id, null);
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
            return rm;
        }
        /// <summary>
        /// Returns the member dictionary for a member session. It repeats the session checks of
        /// SetMemberMember and also refuses accounts with member_isok 0 (code 1004, 帐号已锁定). An
        /// empty member_id returns rm as constructed. Exceptions are logged, and rm is returned as
        /// it stood when the exception occurred.
        /// </summary>
        public static ReturnModel memberbaseApi(int datas_index, string member_id, string member_sessionid,string company_id)
        {
            ReturnModel rm = new ReturnModel();
            try
            {
                if (member_id != "")
                {
                    BLLBase b = new BLLBase(datas_index);
                    rm = b.CheckMemberAuthorization(member_id);
                    Dictionary<string, object> memberInfo = b.memberInfo;
                    if (rm.code != 0)
                    {
                        return rm;
                    }
                    if (member_sessionid == "" || member_sessionid == "0")
                    {
                        Log.WriteSysLog("memberbaseApi没有sessionid " + member_id + "|" + member_sessionid + "|" + Utils.GetClientIP());
                        rm.code = -1;
                        rm.msg = "请先登陆";
                        return rm;
                    }
                    if (memberInfo["member_sessionid"].ToString() != member_sessionid)
                    {
                        Log.WriteSysLog("memberbaseApi未找到会员 " + member_id + "|" + member_sessionid + "|" + Utils.GetClientIP());
                        rm.code = -1;
                        rm.msg = "请先登陆";
                        return rm;
                    }
                    if (Convert.ToInt16(memberInfo["member_isok"]) == 0)
                    {
                        rm.code = 1004;
                        rm.msg = "帐号已锁定";
                        return rm;
                    }
                    rm.data = memberInfo;
                }

            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
            return rm;
        }
        /// <summary>
        /// 取手机号
        /// </summary>
        /// <param name="code"></param>
        /// <param name="encryptedData"></param>
        /// <param name="iv"></param>
        /// <param name="member_member"></param>
        /// <returns></returns>
        public static ReturnModel GetPhoneNumber(int datas_index, string store_id, string code, string encryptedData, string iv,string member_member,string mini="",string yuding_id="")
        {
            // Phone login for the mini program. It trades a WeChat login code for openid and
            // session_key, decrypts the phone number the client sent (encryptedData and iv) with
            // that key, then registers a new member under the store's company or refreshes an
            // existing one. A blank code returns at once. Error paths return -1, or 1004 for a
            // locked account. On success code is 0 and msg empty, replacing whatever MemberInsert
            // set.
            ReturnModel rm = new ReturnModel();
            object sessionKey = null;
            if (code == "")
            {
                rm.code = -1;
                rm.msg = "数据缓存超时，请重试！";
                return rm;
            }
            try
            {
                // The store decides the company: store_company selects the company row whose appid
                // and secret are used below, and whose id the new or found member belongs to.
                Dictionary<string, object> storeInfo = StoreDao.StoreByID(datas_index,store_id,true);
                if (storeInfo.Count == 0)
                {
                    rm.code = -1;
                    rm.msg = "门店不存在";
                    return rm;
                }
                Dictionary<string, object> kInfo = GestDao.CompanyById(datas_index, storeInfo["store_company"].ToString(), true);
                string company_id = kInfo["company_id"].ToString();
                string appid = kInfo["company_appid"].ToString();
                string secret = kInfo["company_secret"].ToString();
                // With company_jointype 0 the company's own appid and secret are replaced. They
                // come from its company_yt company when that one has a non-zero join type,
                // otherwise from the first company flagged company_iszjt=1. company_yt "0" goes
                // straight to that flagged company. For example, company 20 (jointype 0, yt 8)
                // whose company 8 has jointype 1 uses company 8's credentials.
                if (Convert.ToInt16(kInfo["company_jointype"]) == 0)
                {
                    Dictionary<string, object> compy = new Dictionary<string, object>();
                    if (kInfo["company_yt"].ToString() == "0")
                    {
                        compy = DALHelp.SelectOne(datas_index, "select top 1 company_appid,company_secret from db_company with (nolock) where company_iszjt=1");
                    }
                    else
                    {
                        compy = GestDao.CompanyById(datas_index, kInfo["company_yt"].ToString(), true);
                        if (Convert.ToInt16(compy["company_jointype"]) == 0)
                        {
                            compy = DALHelp.SelectOne(datas_index, "select top 1 company_appid,company_secret from db_company with (nolock) where company_iszjt=1");
                        }
                    }
                    appid = compy["company_appid"].ToString();
                    secret = compy["company_secret"].ToString();
                }
                // WeChat's jscode2session endpoint exchanges the one-time js_code for openid and
                // session_key. The reply is parsed as one flat JSON object, and a reply without
                // openid is treated as a failed exchange.
                string url = "https://api.weixin.qq.com/sns/jscode2session?appid=" + appid + "&secret=" + secret + "&js_code=" + code + "&grant_type=authorization_code";
                string result = Utils.GetResponseResult(url);
                Dictionary<string, object> temp = JsonConvert.DeserializeObject<Dictionary<string, object>>(result);
                if (!temp.ContainsKey("openid"))
                {
                    rm.code = -1;
                    rm.msg = "数据获取错误，请重试！";
                    return rm;
                }
                // session_key is required in addition to openid, because the phone payload can
                // only be decrypted with it. Its absence gets the same 数据缓存超时 message as a blank
                // code.
                if (temp.ContainsKey("session_key"))
                {
                    sessionKey = temp["session_key"].ToString();
                }
                if (sessionKey == null)
                {
                    rm.code = -1;
                    rm.msg = "数据缓存超时，请重试！";
                    return rm;
                }
                // The phone payload is decrypted with the appid, secret and the session_key just
                // obtained. A result without purePhoneNumber is reported as 请同意微信授权, and no member
                // is created or changed.
                Dictionary<string, object> dict = new WeChatAppDecrypt(appid, secret).Decrypt(encryptedData, iv, sessionKey.ToString());
                if (!dict.ContainsKey("purePhoneNumber"))
                {
                    rm.code = -1;
                    rm.msg = "请同意微信授权！";
                    return rm;
                }
                string unionid = "";
                if (temp.ContainsKey("unionid"))
                {
                    unionid = temp["unionid"].ToString();
                }
                // openid comes from the exchange, not from the client, and member_code is the
                // decrypted phone number without a country prefix.
                string openid = temp["openid"].ToString();
                string member_code = dict["purePhoneNumber"].ToString();
                // Existing members are matched by phone number inside the store's company, not by
                // openid. The same phone under another company leads to a separate member there.
                Dictionary<string, object> member = new Dictionary<string, object>();
                if (member.Count == 0)
                {
                    member = MemberDao.MemberLoginByCode(datas_index, company_id, member_code);
                }
                // New member path. The record starts with company, store, phone, openid, login
                // time and IP, and member_laiyuan 1, or 7 when mini is "acc" or "yaoqinghan".
                // MemberInsert supplies its defaults for the other columns.
                if (member.Count == 0)
                {
                    member["member_company"] = company_id;
                    member["member_store"] = store_id;
                    member["member_code"] = member_code;
                    member["member_openid"] = openid;
                    // The login time is stored as local server time in yyyy-MM-dd HH:mm:ss text.
                    member["member_logindate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    member["member_loginip"] = Utils.GetClientIP();
                    member["member_laiyuan"] = 1;
                    if (mini == "acc" || mini=="yaoqinghan")
                    {
                        member["member_laiyuan"] = 7;
                    }
                    // A referrer that exists gives the new member member_member and a path made of
                    // the referrer's path plus the referrer's id. Referrer 5 with path "," gives
                    // ",5,". The referrer's member_subnumber is raised in its own statement, apart
                    // from MemberInsert's transaction, and its cache entry is rewritten.
                    if (member_member != "0" && member_member != "")
                    {
                        Dictionary<string, object> memberShang = MemberDao.MemberLoginById(datas_index, member_member, true);
                        if (memberShang.Count > 0)
                        {
                            member["member_member"] = member_member;
                            member["member_path"] = memberShang["member_path"].ToString() + member_member + ",";
                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_subnumber=member_subnumber+1 where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, member_member));
                            memberShang["member_subnumber"] = Convert.ToInt16(memberShang["member_subnumber"]) + 1;
                            Utils.SetCache("member_"+datas_index.ToString()+"_" + member_member, memberShang);
                        }
                    }
                    // yuding_login starts as "0". When a reservation id is given, it becomes that
                    // reservation's yuding_login1, or null when there is no row. A value other
                    // than null and "0" becomes the new member's member_login and is later the
                    // addressee of a notice. The (string) cast needs yuding_login1 to come back as
                    // a string; another type throws into the catch.
                    string yuding_login = "0";
                    if (yuding_id != "")
                    {
                        yuding_login = (string)DBHelper.DBNList[datas_index].ExecuteScalar("select yuding_login1 from db_yuding with (nolock) where yuding_id=@yuding_id", DBHelper.CreateParameter("yuding_id", DbType.Int32, yuding_id));
                        if (yuding_login != null && yuding_login != "0")
                        {
                            member["member_login"] = yuding_login;
                        }
                    }
                    // An empty session id makes MemberInsert skip staff authorization. It still
                    // applies the default card level, the duplicate phone and card checks, and the
                    // new-member coupons. Code 99 (phone or card already registered) also returns
                    // here, with MemberInsert's message and the existing member in rm.data.
                    rm = MemberBLL.MemberInsert(datas_index, member, "");
                    if (rm.code != 0)
                    {
                        return rm;
                    }
                    // With a reservation owner set, a type 5 message is written for that owner.
                    // The message names the phone, and msg_member is rm.attr, the new member_id
                    // from MemberInsert. The member row was already committed by MemberInsert at
                    // this point.
                    if (yuding_login != null && yuding_login != "0")
                    {
                        Dictionary<string, object> msg = new Dictionary<string, object>();
                        msg["msg_company"] = company_id;
                        msg["msg_store"] = store_id;
                        msg["msg_type"] = 5;
                        msg["msg_login"] = yuding_login;
                        msg["msg_member"] = rm.attr;
                        msg["msg_content"] = "邀请函添加随客 " + member_code;
                        ReturnModel msgrm = LoginBLL.MsgInsert(datas_index, msg, "", null);
                        if (msgrm.code != 0)
                        {
                            return msgrm;
                        }
                    }
                }
                else
                {
                    // Existing member path: locked accounts (member_isok 0) stop here with 1004.
                    // info collects only the columns to write. member is the full dictionary that
                    // goes to the cache and to rm.data, so each change below is applied to both.
                    if (Convert.ToInt16(member["member_isok"]) == 0)
                    {
                        rm.code = 1004;
                        rm.msg = "帐号已锁定";
                        return rm;
                    }
                    Dictionary<string, object> info = new Dictionary<string, object>();
                    info["member_id"] = member["member_id"];
                    info["member_openid"] = openid;
                    info["member_logindate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    info["member_loginip"] = Utils.GetClientIP();
                    member["member_openid"] = openid;
                    // A referrer is attached only when none is set yet, the given id is non-empty
                    // and non-zero, and the member's id is numerically larger than the referrer's.
                    // For example, member 40 may take referrer 7, but member 7 may not take 40.
                    // The next check also requires that the referrer exists, is in the same
                    // company, and does not have this member as its own referrer.
                    if (member_member != "0" && member_member != "" && Convert.ToInt32(member["member_member"])==0 &&
                         Convert.ToInt32(member["member_id"]) > Convert.ToInt32(member_member))
                    {

                        Dictionary<string, object> memberShang = MemberDao.MemberLoginById(datas_index, member_member, true);
                        if (memberShang.Count > 0 && memberShang["member_member"].ToString() != member["member_id"].ToString() && member["member_company"].ToString() == memberShang["member_company"].ToString())
                        {
                            info["member_member"] = member_member;
                            member["member_member"] = member_member;
                            // oldpath is captured before member_path changes because the REPLACE
                            // below needs it. Member 40 with path "," and new referrer 7 with path
                            // "," gets ",7,". Every other path containing ",40," then has that
                            // piece replaced by ",7,40,".
                            string oldpath = member["member_path"].ToString();
                            info["member_path"] = memberShang["member_path"].ToString() + member_member + ",";
                            member["member_path"] = memberShang["member_path"].ToString() + member_member + ",";
                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_subnumber=member_subnumber+1 where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, member_member));
                            memberShang["member_subnumber"] = Convert.ToInt16(memberShang["member_subnumber"]) + 1;
                            Utils.SetCache("member_" + datas_index.ToString() + "_" + member_member, memberShang);

                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_path=replace(member_path, @member_pathold, @member_pathnew) where CHARINDEX(@member_pathold, member_path)>0 and member_id<>@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, member["member_id"].ToString()), DBHelper.CreateParameter("member_pathold", DbType.String, oldpath + member["member_id"].ToString() + ","), DBHelper.CreateParameter("member_pathnew", DbType.String, member["member_path"].ToString() + member["member_id"].ToString() + ","));
                        }
                    }
                    // A missing session id is created here as in MemberLogin. It is written
                    // through info and member so the row and the cache agree.
                    if (member["member_sessionid"].ToString() == "")
                    {
                        string sessionid = Guid.NewGuid().ToString("N");
                        member["member_sessionid"] = sessionid;
                        info["member_sessionid"] = sessionid;
                    }
                    // Only the keys gathered in info are passed to DALHelp.Update, with member_id
                    // as the key column. The cache then receives the full member dictionary.
                    DALHelp.Update(datas_index,info, "db_member", "member_id");
                    Utils.SetCache("member_"+datas_index.ToString()+"_" + member["member_id"].ToString(), member);
                    rm.data = member;
                }
                // For the "acc" flow the phone is appended to the reservation's yuding_accmember
                // as "," + phone, so the column ends like ",<phone1>,<phone2>" after two guests.
                // This runs for new and existing members alike, after either branch has finished.
                if (mini == "acc" && yuding_id!="")
                {
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_yuding set yuding_accmember=yuding_accmember+@yuding_accmember where yuding_id=@yuding_id", DBHelper.CreateParameter("yuding_id", DbType.Int32, yuding_id), DBHelper.CreateParameter("yuding_accmember", DbType.String,","+member_code));
                }
                rm.code = 0;
                rm.msg = "";
            }
            catch (Exception ex) 
            {
               Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
            }
            return rm;
        }
        /// <summary>
        /// 会员查询条件
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel MemberWhere(Dictionary<string, object> whereObj)
        {
            // Builds the WHERE text and parameter list for member queries from a loose filter
            // dictionary. A missing key or an empty value adds nothing. Each condition is appended
            // with a leading " and", and at the end those first four characters are replaced by
            // "where". For example, only member_company 3 gives "where
            // member_company=@member_company" with one Int32 parameter.
            WhereModel wmodel = new WhereModel();
            StringBuilder wheresql = new StringBuilder();
            // isad records whether a store or company filter was given. Without one, " and 1=2" is
            // appended further down, so a member query filtered only by member_class returns no
            // rows.
            bool isad = false;
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                // keyfield must be present whenever keyword is non-empty, or the indexer throws.
                // member_name and nameorcode search by substring with CHARINDEX. Any other name
                // that passes IsSqlName is compared for equality with the keyword, and anything
                // else gives 1=2. The keyword is sent as a string parameter in all three cases.
                if (whereObj["keyfield"].ToString() == "member_name")
                {
                    wheresql.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else if (whereObj["keyfield"].ToString() == "nameorcode")
                {
                    wheresql.Append(" and (charindex(@keyword,member_name)>0 or charindex(@keyword,member_code)>0)");
                }
                else if (IsSqlName(whereObj["keyfield"].ToString()))
                {
                    wheresql.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                else
                {
                    wheresql.Append(" and 1=2");
                }
                // The keyword parameter is added even on the 1=2 branch, so the parameter list
                // matches the names the SQL may use.
                wmodel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // The date column comes from a fixed list, not from IsSqlName. startdate and enddate
            // therefore also need datefield set to member_adddate, member_selldate or
            // member_logindate; any other value gives 1=2.
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                if (whereObj["datefield"].ToString() == "member_adddate")
                {
                    wheresql.Append(" and member_adddate>=@startdate");
                }
                else if (whereObj["datefield"].ToString() == "member_selldate")
                {
                    wheresql.Append(" and member_selldate>=@startdate");
                }
                else if (whereObj["datefield"].ToString() == "member_logindate")
                {
                    wheresql.Append(" and member_logindate>=@startdate");
                }
                else
                {
                    wheresql.Append(" and 1=2");
                }
                wmodel.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                if (whereObj["datefield"].ToString() == "member_adddate")
                {
                    wheresql.Append(" and member_adddate<=@enddate");
                }
                else if (whereObj["datefield"].ToString() == "member_selldate")
                {
                    wheresql.Append(" and member_selldate<=@enddate");
                }
                else if (whereObj["datefield"].ToString() == "member_logindate")
                {
                    wheresql.Append(" and member_logindate<=@enddate");
                }
                else
                {
                    wheresql.Append(" and 1=2");
                }
                // enddate gets " 23:59:59" appended before conversion, so a date-only value covers
                // the whole last day.
                wmodel.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"].ToString()+" 23:59:59"));
            }
            // member_selldates and member_selldatee form a separate sell-date range that needs no
            // datefield. Its end value is widened to 23:59:59 in the same way.
            if (whereObj.ContainsKey("member_selldates") && whereObj["member_selldates"].ToString() != "")
            {
                wheresql.Append(" and member_selldate>=@member_selldates");
                wmodel.para.Add(DBHelper.CreateParameter("member_selldates", DbType.DateTime, whereObj["member_selldates"]));
            }
            if (whereObj.ContainsKey("member_selldatee") && whereObj["member_selldatee"].ToString() != "")
            {
                wheresql.Append(" and member_selldate<=@member_selldatee");
                wmodel.para.Add(DBHelper.CreateParameter("member_selldatee", DbType.DateTime, whereObj["member_selldatee"].ToString() + " 23:59:59"));
            }
            // The remaining filters are plain equality tests, each with its own named parameter
            // and DbType. Int32 is used for ids and Int16 for small flag and code columns.
            if (whereObj.ContainsKey("member_class") && whereObj["member_class"].ToString() != "")
            {
                wheresql.Append(" and member_class=@member_class");
                wmodel.para.Add(DBHelper.CreateParameter("member_class", DbType.Int32, whereObj["member_class"]));
            }
            if (whereObj.ContainsKey("member_class2") && whereObj["member_class2"].ToString() != "")
            {
                wheresql.Append(" and member_class2=@member_class2");
                wmodel.para.Add(DBHelper.CreateParameter("member_class2", DbType.Int32, whereObj["member_class2"]));
            }
            if (whereObj.ContainsKey("member_person") && whereObj["member_person"].ToString() != "")
            {
                wheresql.Append(" and member_person=@member_person");
                wmodel.para.Add(DBHelper.CreateParameter("member_person", DbType.Int32, whereObj["member_person"]));
            }
            if (whereObj.ContainsKey("member_login") && whereObj["member_login"].ToString() != "")
            {
                wheresql.Append(" and member_login=@member_login");
                wmodel.para.Add(DBHelper.CreateParameter("member_login", DbType.Int32, whereObj["member_login"]));
            }
            if (whereObj.ContainsKey("member_store") && whereObj["member_store"].ToString() != "")
            {
                wheresql.Append(" and member_store=@member_store");
                wmodel.para.Add(DBHelper.CreateParameter("member_store", DbType.Int32, whereObj["member_store"]));
                isad = true;
            }
            if (whereObj.ContainsKey("member_company") && whereObj["member_company"].ToString() != "")
            {
                wheresql.Append(" and member_company=@member_company");
                wmodel.para.Add(DBHelper.CreateParameter("member_company", DbType.Int32, whereObj["member_company"]));
                isad = true;
            }
            // company_jt belongs to db_company, so this filter works only in a FROM clause that
            // joins db_company, as MemberPage and MemberSelect do.
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                wheresql.Append(" and company_jt=@company_jt");
                wmodel.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
            }
            if (whereObj.ContainsKey("member_isok") && whereObj["member_isok"].ToString() != "")
            {
                wheresql.Append(" and member_isok=@member_isok");
                wmodel.para.Add(DBHelper.CreateParameter("member_isok", DbType.Int16, whereObj["member_isok"]));
            }
            if (whereObj.ContainsKey("member_leixintype") && whereObj["member_leixintype"].ToString() != "")
            {
                wheresql.Append(" and member_leixintype=@member_leixintype");
                wmodel.para.Add(DBHelper.CreateParameter("member_leixintype", DbType.Int16, whereObj["member_leixintype"]));
            }
            if (whereObj.ContainsKey("member_huoyuedu") && whereObj["member_huoyuedu"].ToString() != "")
            {
                wheresql.Append(" and member_huoyuedu=@member_huoyuedu");
                wmodel.para.Add(DBHelper.CreateParameter("member_huoyuedu", DbType.Int16, whereObj["member_huoyuedu"]));
            }
            if (whereObj.ContainsKey("member_laiyuan") && whereObj["member_laiyuan"].ToString() != "")
            {
                wheresql.Append(" and member_laiyuan=@member_laiyuan");
                wmodel.para.Add(DBHelper.CreateParameter("member_laiyuan", DbType.Int16, whereObj["member_laiyuan"]));
            }
            if (!isad)
            {
                wheresql.Append(" and 1=2");
            }
            // Length > 5 means something was appended. Because of the isad rule, at least " and
            // 1=2" is always there, so the result always starts with "where".
            if (wheresql.Length > 5)
            {
                wheresql.Remove(0, 4);
                wheresql.Insert(0, "where");
            }
            wmodel.where = wheresql.ToString();
            return wmodel;
        }
        /// <summary>
        /// 会员分页查询
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="limit">每页大小</param>
        /// <param name="whereObj">查询条件</param>
        /// <param name="orderStr">排序字段</param>
        /// <param name="sessionid">sesseionid</param>
        /// <returns></returns>
        public static PageModel MemberPage(int datas_index,int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid, string type = "")
        {
            // Paged member list. A staff session is checked when sessionid is non-empty. An appid
            // filter instead authenticates a company and is replaced by member_company, so that
            // caller's rows are limited to its own company. A group_id switches WHERE building to
            // ActiveBLL.GroupMemberWhere with that group's rows. A failed check copies code and
            // msg into the PageModel.
            PageModel pageMobel = new PageModel();
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    pageMobel.code = rm.code;
                    pageMobel.msg = rm.msg;
                    return pageMobel;
                }
            }
            // appid is removed from whereObj before building the WHERE text, because it is not a
            // column; the company id it resolved to takes its place.
            if (whereObj.ContainsKey("appid"))
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckCompanyAuthorization(whereObj["appid"].ToString());
                Dictionary<string, object> companyInfo = b.companyInfo;
                if (rm.code != 0)
                {
                    pageMobel.code = rm.code;
                    pageMobel.msg = rm.msg;
                    return pageMobel;
                }
                whereObj.Remove("appid");
                whereObj["member_company"] = companyInfo["company_id"];
            }
            string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
            WhereModel wmodel = new WhereModel();
            if (whereObj.ContainsKey("group_id") && whereObj["group_id"].ToString() != "")
            {
                // GroupOne's list holds the rows of group_id. GroupMemberWhere then builds the
                // WHERE text from them and from the other filters, and MemberWhere is not called.
                List<Dictionary<string, object>> glist = ActiveBLL.GroupOne(datas_index,Convert.ToInt32(whereObj["group_id"])).list;
                wmodel = ActiveBLL.GroupMemberWhere(glist,whereObj);
            }
            else
            {
                wmodel = MemberWhere(whereObj);
            }
            // abiao is the FROM clause. Members are left-joined to company, store, category,
            // login, and both level columns, with db_memberclass joined a second time as
            // db_memberclass2 for member_class2. Left joins keep members whose reference ids point
            // nowhere, with null names.
            string abiao = "db_member with (nolock) left join db_company with (nolock) on company_id=member_company left join db_store with (nolock) on store_id=member_store left join db_memberclass with (nolock) on db_memberclass.memberclass_id=member_class left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 left join db_membercate with (nolock) on membercate_id=member_cate left join db_login with (nolock) on login_id=member_login";
            // zuoave and renave divide member_yudingmoney by member_yudingzuo and by
            // member_yudingren, giving 0 when the divisor is 0 so the query does not fail on
            // division by zero. For example, 1200 over 4 gives 300.
            string ziduanStr = "member_id,member_code,member_name,member_openid, member_openid2,member_unionid,member_isok,member_adddate,member_selldate,member_logindate,member_loginip,member_sex,member_face,member_money,member_moneysong,member_money+member_moneysong as member_moneyz,member_point,member_sdate,member_yinyang,member_juannumber,member_yudingnumber,member_yudingzuo,member_yudingren,member_yudingmoney,member_store,member_danwei,member_xihao,member_huoyuedu,store_name,db_memberclass.memberclass_name,db_memberclass.memberclass_color,db_memberclass2.memberclass_name as memberclass_name2,db_memberclass2.memberclass_color as memberclass_color2,membercate_name,login_name,member_login,member_company,member_moneypiaoke,member_moneypiao,member_hulue,member_moneycount,member_xjfcount,case when member_yudingzuo=0 then 0 else member_yudingmoney/member_yudingzuo end as zuoave,case when member_yudingren=0 then 0 else member_yudingmoney/member_yudingren end as renave";
            string key = "member_id";
            string keytype = "";
            // ziduanarrSumInfo names the columns whose totals PageHelp returns in SumInfo. The
            // lines after PageSelectBy read each of these keys and turn it into a two-decimal
            // string, so 1234.5 becomes "1234.50". A key added here needs the same reformatting
            // line, and a removed one must lose its line, or the indexer throws.
            Dictionary<string, string> ziduanarrSumInfo = new Dictionary<string, string>();
            ziduanarrSumInfo.Add("member_money", "member_money");
            ziduanarrSumInfo.Add("member_moneysong", "member_moneysong");
            ziduanarrSumInfo.Add("member_moneyz", "member_moneyz");
            ziduanarrSumInfo.Add("member_point", "member_point");
            ziduanarrSumInfo.Add("member_moneypiaoke", "member_moneypiaoke");
            ziduanarrSumInfo.Add("member_moneypiao", "member_moneypiao");
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            // PageIndex and PageSize are set before PageSelectBy runs, and the PageModel fields
            // are read back from pageHelp afterwards.
            pageHelp.PageSelectBy(wmodel.where, abiao, ziduanStr, orderStr, ziduanarrSumInfo, key, keytype, wmodel.para.ToArray());
            ((Dictionary<string, object>)pageHelp.SumInfo)["member_money"] = Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["member_money"]).ToString("F2");
            ((Dictionary<string, object>)pageHelp.SumInfo)["member_moneysong"] = Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["member_moneysong"]).ToString("F2");
            ((Dictionary<string, object>)pageHelp.SumInfo)["member_moneyz"] = Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["member_moneyz"]).ToString("F2");
            ((Dictionary<string, object>)pageHelp.SumInfo)["member_point"] = Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["member_point"]).ToString("F2");
            ((Dictionary<string, object>)pageHelp.SumInfo)["member_moneypiaoke"] = Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["member_moneypiaoke"]).ToString("F2");
            ((Dictionary<string, object>)pageHelp.SumInfo)["member_moneypiao"] = Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["member_moneypiao"]).ToString("F2");
            pageMobel.code = 0;
            pageMobel.msg = "";
            pageMobel.page = pageHelp.PageIndex;
            // A PageSize of -1 is reported as the record count, so the client receives a real
            // limit.
            pageMobel.limit = pageHelp.PageSize == -1 ? pageHelp.RecordCount : pageHelp.PageSize;
            pageMobel.count = pageHelp.RecordCount;
            pageMobel.list = pageHelp.rows;
            pageMobel.data = pageHelp.SumInfo;
            return pageMobel;
        }
        /// <summary>
        /// 会员查询（交班，导出等）
        /// </summary>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static ReturnModel MemberSelect(int datas_index,Dictionary<string, object> whereObj, string orderStr, string sessionid,string selectStr="")
        {
            // Unpaged member query with the same session, appid and group handling as MemberPage,
            // for shift hand-over and export.
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            if (whereObj.ContainsKey("appid"))
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckCompanyAuthorization(whereObj["appid"].ToString());
                Dictionary<string, object> companyInfo = b.companyInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
                whereObj.Remove("appid");
                whereObj["member_company"] = companyInfo["company_id"];
            }
            string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
            WhereModel wmodel = new WhereModel();
            if (whereObj.ContainsKey("group_id") && whereObj["group_id"].ToString() != "")
            {
                List<Dictionary<string, object>> glist = ActiveBLL.GroupOne(datas_index, Convert.ToInt32(whereObj["group_id"])).list;
                wmodel = ActiveBLL.GroupMemberWhere(glist, whereObj);
            }
            else
            {
                wmodel = MemberWhere(whereObj);
            }
            string abiao = "db_member with (nolock) left join db_company with (nolock) on company_id=member_company left join db_store with (nolock) on store_id=member_store left join db_memberclass with (nolock) on db_memberclass.memberclass_id=member_class left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 left join db_membercate with (nolock) on membercate_id=member_cate left join db_login with (nolock) on login_id=member_login";
            // Without selectStr a default column list is used, prefixed with "top N " when topnum
            // parses as an integer; topnum 50 gives "top 50 member_id,...". A caller-supplied
            // selectStr is used as given and topnum is ignored.
            if (selectStr == "")
            {
                int topcount;
                if (int.TryParse(topnum, out topcount))
                {
                    selectStr = "top " + topcount.ToString() + " ";
                }
                selectStr += "member_id,member_code,member_name,member_openid, member_openid2,member_unionid,member_isok,member_adddate,member_selldate,member_logindate,member_loginip,member_sex,member_face,member_money,member_moneysong,member_money+member_moneysong as member_moneyz,member_point,member_sdate,member_yinyang,member_juannumber,member_yudingnumber,member_yudingzuo,member_yudingren,member_yudingmoney,member_store,member_danwei,member_xihao,member_huoyuedu,store_name,db_memberclass.memberclass_name,db_memberclass.memberclass_color,db_memberclass2.memberclass_name as memberclass_name2,db_memberclass2.memberclass_color as memberclass_color2,membercate_name,login_name,member_login,member_company,member_moneypiaoke,member_moneypiao,member_hulue,member_moneycount,member_xjfcount,case when member_yudingzuo=0 then 0 else member_yudingmoney/member_yudingzuo end as zuoave,case when member_yudingren=0 then 0 else member_yudingmoney/member_yudingren end as renave";
            }
            rm.list = DALHelp.SelectBy(datas_index, wmodel.where, abiao, selectStr, orderStr, wmodel.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;
        }
        /// <summary>
        /// 会员数据缓存获取
        /// </summary>
        /// <param name="member_sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberOneBySessionId(int datas_index, string member_sessionid)
        {
            // Looks up a member by member_sessionid, with class, category, login and store names
            // joined. No staff or member check is made. No match gives code -1 with the empty
            // dictionary still in rm.data; a match gives 0.
            ReturnModel rm = new ReturnModel();
            rm.data = BLLHelp.SelectKey(datas_index, "member_sessionid", member_sessionid, "db_member with (nolock) left join db_memberclass with (nolock) on db_memberclass.memberclass_id=member_class left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 left join db_membercate with (nolock) on membercate_id=member_cate left join db_login with (nolock) on login_id=member_login left join db_store with (nolock) on store_id=member_store", "db_member.*,db_memberclass.memberclass_name,db_memberclass2.memberclass_name as memberclass_name2,db_memberclass2.memberclass_pic as memberclass_pic2,db_memberclass2.memberclass_sms as memberclass_sms2,db_memberclass2.memberclass_color as memberclass_color2,membercate_name,login_name,store_name");
            if (((Dictionary<string, object>)rm.data).Count == 0)
            {
                rm.code = -1;
            }
            else
            {
                rm.code = 0;
            }
            return rm;
        }
        /// <summary>
        /// 会员数据获取
        /// </summary>
        /// <param name="member_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberOne(int datas_index, int member_id, string store_id, string type, string sessionid)
        {
            // Loads one member by id with the same joined columns. It then adds empty jinianri,
            // juanstockList and wupinorderList lists and isapi 0, so those keys are present in the
            // result. MemberOneByApi fills them only when type is "getjuanstock" and a store id is
            // given.
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            rm.data = BLLHelp.SelectKey(datas_index,"member_id", member_id, "db_member with (nolock) left join db_memberclass with (nolock) on db_memberclass.memberclass_id=member_class left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 left join db_membercate with (nolock) on membercate_id=member_cate left join db_login with (nolock) on login_id=member_login left join db_store with (nolock) on store_id=member_store", "db_member.*,db_memberclass.memberclass_name,db_memberclass2.memberclass_name as memberclass_name2,db_memberclass2.memberclass_pic as memberclass_pic2,db_memberclass2.memberclass_sms as memberclass_sms2,db_memberclass2.memberclass_color as memberclass_color2,membercate_name,login_name,store_name");
            ((Dictionary<string, object>)rm.data)["jinianri"] = new List<Dictionary<string, object>>();
            ((Dictionary<string, object>)rm.data)["juanstockList"] = new List<Dictionary<string, object>>();
            ((Dictionary<string, object>)rm.data)["wupinorderList"] = new List<Dictionary<string, object>>();
            ((Dictionary<string, object>)rm.data)["isapi"] = 0;
            // MemberOneByApi writes into the same rm, including rm.list, and any exception inside
            // it is only logged.
            if (type == "getjuanstock" && store_id != "")
            {
                MemberOneByApi(datas_index, rm, store_id);
            }
            rm.code = 0;
            return rm;
        }
        /// <summary>
        /// 会员数据接口获取
        /// </summary>
        /// <param name="member_code"></param>
        /// <returns></returns>
        public static ReturnModel MemberOneByCode(int datas_index, string company_id,string store_id, string member_code,string type)
        {
            // Finds a member in one company by a code. A code starting with "1" is treated as a
            // phone number (member_code); anything else as a card number (member_card), so 800123
            // is searched as a card. The same placeholder keys as MemberOne are added and can be
            // filled by MemberOneByApi. No match returns -1.
            ReturnModel rm = new ReturnModel();
            string wherestr = "member_card=@member_code and ";
            if (member_code.StartsWith("1"))
            {
                wherestr = "member_code=@member_code and ";
            }
            Dictionary<string,object> op = DALHelp.SelectOne(datas_index, "select db_member.*,db_memberclass.memberclass_name,db_memberclass2.memberclass_name as memberclass_name2,db_memberclass2.memberclass_pic as memberclass_pic2,db_memberclass2.memberclass_sms as memberclass_sms2,db_memberclass2.memberclass_color as memberclass_color2,membercate_name,login_name,store_name from db_member with (nolock) left join db_memberclass with (nolock) on db_memberclass.memberclass_id=member_class left join db_memberclass as db_memberclass2 with (nolock) on db_memberclass2.memberclass_id=member_class2 left join db_membercate with (nolock) on membercate_id=member_cate left join db_login with (nolock) on login_id=member_login left join db_store with (nolock) on store_id=member_store where "+ wherestr + "member_company=@member_company", DBHelper.CreateParameter("member_code", DbType.String, member_code), DBHelper.CreateParameter("member_company", DbType.Int32, company_id));
            if (op.Count>0)
            {
                // A member without a session id gets a new one, saved at once, so the returned
                // dictionary carries a usable member_sessionid.
                if (op["member_sessionid"].ToString()=="")
                {
                    op["member_sessionid"] = Guid.NewGuid().ToString("N");
                    DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_sessionid=@member_sessionid where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, op["member_id"]), DBHelper.CreateParameter("member_sessionid", DbType.String, op["member_sessionid"]));
                }
                rm.data = op;
                rm.code = 0;
                rm.msg = "当前手机号对应人员为：" + op["member_name"].ToString();
                ((Dictionary<string, object>)rm.data)["jinianri"] = new List<Dictionary<string, object>>();
                ((Dictionary<string, object>)rm.data)["juanstockList"] = new List<Dictionary<string, object>>();
                ((Dictionary<string, object>)rm.data)["wupinorderList"] = new List<Dictionary<string, object>>();
                ((Dictionary<string, object>)rm.data)["isapi"] = 0;
                if (type == "getjuanstock" && store_id!="")
                {
                    MemberOneByApi(datas_index, rm, store_id);
                }
                return rm;
            }
            rm.code = -1;
            rm.msg = "手机号不存在";
            return rm;
        }
        // 会员接口 (天财 CRM) 地址: 配置 ScrmHost 可指向他处, 默认其地址
        static readonly string scrmHost = System.Configuration.ConfigurationManager.AppSettings["ScrmHost"] ?? "https://scrm.wuuxiang.com";
        /// <summary>
        /// Adds detail to rm.data, which must already hold member_id and member_code, for one
        /// store. rm.list gets the member's latest past reservation and jinianri the member's
        /// db_jinianri rows, then store_mokuai bits decide the rest. Bit 1024 adds open goods
        /// orders. A configured outside member API row replaces balances, level name and coupons
        /// with values fetched over HTTP. Bit 8 loads local coupon stock only when no such row
        /// exists. Exceptions are logged; rm keeps whatever was filled.
        /// </summary>
        public static ReturnModel MemberOneByApi(int datas_index, ReturnModel rm, string store_id)
        {
            try
            {
                string member_id = ((Dictionary<string, object>)rm.data)["member_id"].ToString();
                string member_mobile = ((Dictionary<string, object>)rm.data)["member_code"].ToString();
                // The reservation query keeps rows dated before now with yuding_isok 1 and
                // yuding_statu above 2 but not 9, and takes the newest by yuding_date.
                rm.list = DALHelp.Selects(datas_index, "select top 1 yuding_id,yuding_money,yuding_renshu,yuding_zuoshu,yuding_date,yuding_areastr from db_yuding with (nolock) where yuding_member=@yuding_member and yuding_date<getdate() and yuding_isok=1 and yuding_statu>2 and yuding_statu<>9 order by yuding_date desc", DBHelper.CreateParameter("yuding_member", DbType.Int32, member_id));
                ((Dictionary<string, object>)rm.data)["jinianri"] = (List<Dictionary<string, object>>)DALHelp.Selects(datas_index, "select jinianri_sdate,jinianri_yinyang,jinianri_type,jinianri_sf,jinianritype_name from db_jinianri with (nolock) left join db_jinianritype with (nolock) on jinianritype_id=jinianri_type where jinianri_member=@jinianri_member", DBHelper.CreateParameter("jinianri_member", DbType.Int32, member_id));
                Dictionary<string, object> storeInfo = StoreDao.StoreByID(datas_index, store_id, true);
                if (storeInfo.Count > 0)
                {
                    // store_mokuai is a bit set read as Int64. Bit 1024 selects the goods-order
                    // lookup, with type 1 and stock 1 as its filters.
                    if ((Convert.ToInt64(storeInfo["store_mokuai"]) & 1024) == 1024)
                    {
                        Dictionary<string, object> changku1 = new Dictionary<string, object>();
                        changku1["wupinorder_member"] = member_id;
                        changku1["wupinorder_store"] = store_id;
                        changku1["wupinorder_type"] = 1;
                        changku1["wupinorder_stock"] = 1;
                        ((Dictionary<string, object>)rm.data)["wupinorderList"] = (List<Dictionary<string, object>>)WupinBLL.WupinOrderSelect(datas_index,changku1, "order by wupinorder_id", "").list;
                    }
                    // The outside API is used only when the store has a db_api row of this type
                    // and code with non-empty appid and secret. isapi becomes 1, and
                    // memberclass_pic2 and memberclass_name2 are cleared before any call. A failed
                    // call therefore leaves them empty rather than showing the local values.
                    Dictionary<string, object> api = DALHelp.SelectOne(datas_index, "select top 1 api_company,api_store,api_appid,api_secret,api_attr from db_api with (nolock) where api_store=@api_store and api_type='会员接口' and api_code='tcsl' and api_appid<>'' and api_secret<>''", DBHelper.CreateParameter("api_store", DbType.Int32, store_id));
                    if (api.Count > 0)
                    {
                        ((Dictionary<string, object>)rm.data)["isapi"] = 1;
                        ((Dictionary<string, object>)rm.data)["memberclass_pic2"] = "";
                        ((Dictionary<string, object>)rm.data)["memberclass_name2"] = "";
                        // scrmHost comes from the ScrmHost app setting, with a built-in default
                        // when it is unset. Each request object is serialized, encrypted with
                        // Utils.RSAEncrypt under the PEM public key in api_secret (converted to
                        // XML key form), and sent as sign beside productId (the appid) and version
                        // 1.0.0. The one NetHelper, with Timeout 2000, serves all three calls.
                        string url = scrmHost + "/crm7api/";
                        string secret = api["api_secret"].ToString();
                        string appid = api["api_appid"].ToString();
                        NetHelper netHelper = new NetHelper();
                        netHelper.Timeout = 2000;
                        netHelper.Method = NetHelper.RequestMethod.POST;
                        netHelper.ContentType = "application/json";
                        Dictionary<string, object> authEntity = new Dictionary<string, object>();
                        authEntity["companyId"] = appid;
                        // The card list is requested by mobile number within the appid's
                        // companyId.
                        netHelper.Url = url + "api/card/memberCardList.do";
                        authEntity["mobile"] = member_mobile;
                        string json = Utils.RSAEncrypt(Utils.PemPublicKeyToXml(secret), JsonConvert.SerializeObject(authEntity));
                        Dictionary<string, object> param = new Dictionary<string, object>();
                        param["productId"] = appid;
                        param["version"] = "1.0.0";
                        param["sign"] = json;
                        netHelper.PostData = JsonConvert.SerializeObject(param);
                        // A response text starting with -1 is taken as a failed request. At this
                        // first call the method returns with the local data and the cleared level
                        // fields.
                        string data = netHelper.SendRequest();
                        if (data.StartsWith("-1"))
                        {
                            return rm;
                        }
                        // rpData holds JSON text, which is parsed a second time into the card
                        // list; a null or missing rpData skips the balance and coupon calls.
                        Dictionary<string, object> op = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                        if (op.ContainsKey("rpData") && op["rpData"] != null)
                        {
                            List<Dictionary<string, object>> list = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(op["rpData"].ToString());
                            if (list.Count > 0)
                            {
                                // The first card is the fallback. A card with isDefault "1" wins
                                // and also supplies memberclass_name2, so without a default card
                                // that field stays empty.
                                string cardNo = list[0]["number"].ToString();
                                foreach (Dictionary<string, object> cf in list)
                                {
                                    if (cf["isDefault"].ToString() == "1")
                                    {
                                        cardNo = cf["number"].ToString();
                                        ((Dictionary<string, object>)rm.data)["memberclass_name2"] = cf["cardTypeName"].ToString();
                                        break;
                                    }
                                }
                                Dictionary<string, object> authEntiyaccount = new Dictionary<string, object>();
                                authEntiyaccount["companyId"] = appid;
                                authEntiyaccount["cardNo"] = cardNo;
                                json = Utils.RSAEncrypt(Utils.PemPublicKeyToXml(secret), JsonConvert.SerializeObject(authEntiyaccount));
                                // Account detail is a GET with the sign in the query string.
                                // cardAccountTypeId 1, 3 and 2 overwrite member_money,
                                // member_moneysong and member_point; other types are ignored. A
                                // failed call keeps the local balances and still goes on to fetch
                                // coupons.
                                netHelper.Method = NetHelper.RequestMethod.GET;
                                netHelper.Url = url + "api/card/cardAccountDetail.do?productId=" + appid + "&version=1.0.0&sign=" + json;
                                data = netHelper.SendRequest();
                                if (!data.StartsWith("-1"))
                                {
                                    op = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                                    if (op.ContainsKey("rpData") && op["rpData"] != null)
                                    {
                                        List<Dictionary<string, object>> rplist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(op["rpData"].ToString());
                                        foreach (Dictionary<string, object> rp in rplist)
                                        {
                                            if (rp["cardAccountTypeId"].ToString() == "1")
                                            {
                                                ((Dictionary<string, object>)rm.data)["member_money"] = rp["balance"];
                                            }
                                            else if (rp["cardAccountTypeId"].ToString() == "3")
                                            {
                                                ((Dictionary<string, object>)rm.data)["member_moneysong"] = rp["balance"];
                                            }
                                            else if (rp["cardAccountTypeId"].ToString() == "2")
                                            {
                                                ((Dictionary<string, object>)rm.data)["member_point"] = rp["balance"];
                                            }
                                        }
                                    }
                                }
                                // The coupon request reuses param from the first call with only
                                // sign replaced, and asks for up to 999 entries. Each remote
                                // coupon is renamed to the local juanstock and juan field names
                                // used by OrderBLL.JuanStockSelect rows. threshold and value are
                                // formatted with F0, so 100.00 becomes "100".
                                Dictionary<string, object> authEntityjuan = new Dictionary<string, object>();
                                authEntityjuan["companyId"] = appid;
                                authEntityjuan["value"] = cardNo;
                                authEntityjuan["valueType"] = "1";
                                authEntityjuan["showAvailableCoupon"] = "1";
                                authEntityjuan["pageCount"] = 999;
                                json = Utils.RSAEncrypt(Utils.PemPublicKeyToXml(secret), JsonConvert.SerializeObject(authEntityjuan));
                                netHelper.Method = NetHelper.RequestMethod.POST;
                                netHelper.Url = url + "api/coupon/memberCouponsListUnDeal.do";
                                param["sign"] = json;
                                netHelper.PostData = JsonConvert.SerializeObject(param);
                                data = netHelper.SendRequest();
                                if (!data.StartsWith("-1"))
                                {
                                    op = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                                    if (op.ContainsKey("pageInfo") && op["pageInfo"] != null)
                                    {
                                        // pageInfo is JSON text parsed into an object whose list
                                        // is parsed again into coupon rows. A coupon list that
                                        // parses replaces juanstockList entirely, even when it is
                                        // empty.
                                        Dictionary<string, object> rop = JsonConvert.DeserializeObject<Dictionary<string, object>>(op["pageInfo"].ToString());
                                        List<Dictionary<string, object>> rplist = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(rop["list"].ToString());
                                        List<Dictionary<string, object>> backjuan = new List<Dictionary<string, object>>();
                                        foreach (Dictionary<string, object> rp in rplist)
                                        {
                                            Dictionary<string, object> rpjuan = new Dictionary<string, object>();
                                            rpjuan["juanstock_id"] = rp["id"];
                                            rpjuan["juan_name"] = rp["title"];
                                            rpjuan["juan_moneyif"] = Convert.ToDecimal(rp["threshold"]).ToString("F0");
                                            rpjuan["juanstock_startdate"] = rp["startDate"];
                                            rpjuan["juanstock_enddate"] = rp["endDate"];
                                            rpjuan["juanstock_number"] = rp["availableNum"];
                                            rpjuan["juan_money"] = Convert.ToDecimal(rp["value"]).ToString("F0");
                                            rpjuan["juanstock_memo"] = rp["description"];
                                            backjuan.Add(rpjuan);
                                        }
                                        ((Dictionary<string, object>)rm.data)["juanstockList"] = backjuan;
                                    }
                                }
                            }
                        }
                    }
                    else if ((Convert.ToInt64(storeInfo["store_mokuai"]) & 8) == 8)
                    {
                        // Local coupon stock is listed only when the store has no outside API row
                        // and bit 8 is set. The filters are: this member, juanstock_statu 0,
                        // juan_isok 1, juanstock_stores this store, ordered by end date.
                        Dictionary<string, object> changku1 = new Dictionary<string, object>();
                        changku1["juanstock_member"] = member_id;
                        changku1["juanstock_statu"] = 0;
                        changku1["juan_isok"] = 1;
                        changku1["juanstock_stores"] = store_id;
                        ((Dictionary<string, object>)rm.data)["juanstockList"] = (List<Dictionary<string, object>>)OrderBLL.JuanStockSelect(datas_index,changku1, "order by juanstock_enddate", "").list;
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
            return rm;
        }
        /// <summary>
        /// 会员信息获取stock
        /// </summary>
        /// <param name="rm"></param>
        /// <returns></returns>
        public static ReturnModel MemberOneByWkl(int datas_index,ReturnModel rm)
        {
            // Looks up the member's phone in a second system reached through the company's
            // company_callback URL. It posts a generic query (where, FROM, columns, order,
            // parameters) as JSON to /Api/DBHelp.aspx there. rm.data first gets apimemberInfo ""
            // and an empty juanList. Those stay empty when callback or company_apiid is empty or
            // the call fails. Otherwise apimemberInfo is the first remote match and juanList up to
            // 5 coupons.
            string member_id = ((Dictionary<string, object>)rm.data)["member_id"].ToString();
            string member_mobile = ((Dictionary<string, object>)rm.data)["member_code"].ToString();
            string company_id = ((Dictionary<string, object>)rm.data)["member_company"].ToString();
            ((Dictionary<string, object>)rm.data)["apimemberInfo"] = "";
            ((Dictionary<string, object>)rm.data)["juanList"] = new List<Dictionary<string, object>>();
            Dictionary<string, object> comapny = GestDao.CompanyById(datas_index, company_id, true);
            // company_apiid is the company id on the remote side. It is sent as @company in place
            // of the local member_company.
            if (comapny["company_callback"].ToString() == "" || comapny["company_apiid"].ToString()=="")
            {
                return rm;
            }
            // No Timeout is set on this NetHelper, unlike the outside-API calls in MemberOneByApi.
            NetHelper netHelper = new NetHelper();
            netHelper.Method = NetHelper.RequestMethod.POST;
            netHelper.Url = comapny["company_callback"].ToString() + "/Api/DBHelp.aspx";
            Dictionary<string, object> param = new Dictionary<string, object>();
            // The where, abiao and ziduanStr strings are executed by the remote page, not by this
            // database. The parameter values travel separately in paraInfo under the names used in
            // the SQL text.
            param["where"] = "where member_code=@member_code and member_company=@company";
            param["abiao"] = "db_member left join db_membertype on membertype_id=member_type left join db_store on store_id=member_store";
            param["ziduanStr"] = "member_id,member_code,member_pass,member_name,member_sex,member_store,member_type,membertype_name,membertype_sms,member_money,member_moneysong,member_point,member_moneybegin,member_moneycount,member_moneysellcount,member_moneypiao,member_sdate,member_yinyang,member_isok,member_memo,member_memo2,member_selldate,membertype_pic,member_moneypiaoke,member_abso,store_name";
            param["orderStr"] = "order by member_id";
            Dictionary<string, object> param2 = new Dictionary<string, object>();
            param2["member_code"] = member_mobile;
            param2["company"] = comapny["company_apiid"].ToString();
            param["paraInfo"] = param2;
            netHelper.PostData = JsonConvert.SerializeObject(param);
            string data = netHelper.SendRequest();
            if (data.StartsWith("-1"))
            {
                return rm;
            }
            // The remote reply must carry code "0". Its data is JSON text parsed again into an
            // object holding list, and list is parsed a third time into rows.
            Dictionary<string, object> comresult = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
            if (comresult.ContainsKey("code") && comresult["code"].ToString() == "0")
            {
                Dictionary<string, object> jcomcio = JsonConvert.DeserializeObject<Dictionary<string, object>>(comresult["data"].ToString());
                List<Dictionary<string, object>> lestMall1 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jcomcio["list"].ToString());
                if (lestMall1.Count > 0)
                {
                    ((Dictionary<string, object>)rm.data)["apimemberInfo"] = lestMall1[0];
                    // The second query reuses the same param and NetHelper, replacing where, FROM,
                    // columns, order and parameters. It asks for up to 5 coupons with
                    // juanstock_statu 0 and juan_isok 1, whose window has started and whose end is
                    // no earlier than yesterday, ordered by end date. It uses the remote member_id
                    // from the first reply, not the local one.
                    param["where"] = "where juanstock_member=@juanstock_member and juanstock_company=@company and juanstock_statu=0 and juan_isok=1 and juanstock_startdate<=getdate() and juanstock_enddate>=DATEADD(DAY,-1,getdate())";
                    param["abiao"] = "db_juanstock With (nolock) left join db_juan With (nolock) on juan_id=juanstock_juan";
                    param["ziduanStr"] = "top 5 juan_name,juan_money,juan_moneyif,db_juanstock.id,juanstock_startdate,juanstock_enddate,juanstock_member,juan_hourstart,juan_hourend,juan_minutesstart,juan_minutesend,juan_weekstart,juan_weekend";
                    param["orderStr"] = "order by juanstock_enddate";
                    Dictionary<string, object> param3 = new Dictionary<string, object>();
                    param3["juanstock_member"] = lestMall1[0]["member_id"];
                    param3["company"] = comapny["company_apiid"].ToString();
                    param["paraInfo"] = param3;
                    netHelper.PostData = JsonConvert.SerializeObject(param);
                    data = netHelper.SendRequest();
                    comresult = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                    if (comresult.ContainsKey("code") && comresult["code"].ToString() == "0")
                    {
                        jcomcio = JsonConvert.DeserializeObject<Dictionary<string, object>>(comresult["data"].ToString());
                        lestMall1 = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(jcomcio["list"].ToString());
                        if (lestMall1.Count > 0)
                        {
                            ((Dictionary<string, object>)rm.data)["juanList"] = lestMall1;
                        }
                    }
                }
            }
            return rm;
        }
        /// <summary>
        /// 会员信息新增
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberInsert(int datas_index,Dictionary<string, object> info, string sessionid)
        {
            // Creates one member, with sessionid choosing the mode. A real session is checked and
            // later logged. "" skips the check. "upload" also skips the default level and
            // new-member coupons. "upload2" skips those plus the duplicate phone and card checks.
            // The row, its coupons, referrer rewards and an optional notice are written in one
            // TSHelper transaction, and coupon notices follow the commit. Success returns code 0,
            // the new id in rm.attr and info in rm.data.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> rizi = new Dictionary<string, object>();
            // Only a real session reaches CheckUserAuthorization; rizi then holds the staff login
            // used for the operation log at the end.
            if (sessionid != "" && sessionid != "upload" && sessionid != "upload2")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                rizi = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            if (info.ContainsKey("member_code"))
            {
                // Spaces and dashes are removed from the phone before the 20-character limit and
                // the duplicate check, so "12-34 5" is stored and compared as "12345".
                info["member_code"] = info["member_code"].ToString().Replace(" ", "").Replace("-", "");
                if (info["member_code"].ToString().Length > 20)
                {
                    rm.code = -1;
                    rm.msg = "手机号长度不合法";
                    return rm;
                }
            }
            if (info.ContainsKey("member_name"))
            {
                string newname = info["member_name"].ToString();
                // Names longer than 20 characters are cut to their first 20 rather than rejected;
                // MemberInfoUpdate applies the same limit.
                if(newname.Length>20)
                {
                    newname = newname.Substring(0,20)
;                }
                info["member_name"] = newname;
            }
            // An absent or empty password is replaced by a fixed default, and the whole value is
            // encrypted further down, so inserted rows always carry an encrypted password.
            if (!info.ContainsKey("member_pass") || info["member_pass"].ToString() == "")
            {
                info["member_pass"] = "123456";
            }
            // Each missing column gets an explicit default (0, "", DBNull.Value or a fixed label),
            // so the INSERT built from info has a value for every column listed here. Keys the
            // caller already set are kept, except member_yudingafternum and member_rizi, which are
            // always reset.
            info["member_yudingafternum"] = 0;
            info["member_rizi"] = "";
            if (!info.ContainsKey("member_juannumber"))
            {
                info["member_juannumber"] = 0;
            }
            if (!info.ContainsKey("member_sessionid"))
            {
                info["member_sessionid"] = Guid.NewGuid().ToString("N");
            }
            if (!info.ContainsKey("member_logindate"))
            {
                info["member_logindate"] = DBNull.Value;
            }
            if (!info.ContainsKey("member_loginip"))
            {
                info["member_loginip"] = "";
            }
            if (!info.ContainsKey("member_adddate"))
            {
                info["member_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            }
            if (!info.ContainsKey("member_selldate"))
            {
                info["member_selldate"] = DBNull.Value;
            }
            if (!info.ContainsKey("member_yudingnumber"))
            {
                info["member_yudingnumber"] = 0;
            }
            if (!info.ContainsKey("member_yudingmoney"))
            {
                info["member_yudingmoney"] = 0;
            }
            if (!info.ContainsKey("member_yudingzuo"))
            {
                info["member_yudingzuo"] = 0;
            }
            if (!info.ContainsKey("member_yudingren"))
            {
                info["member_yudingren"] = 0;
            }
            if (!info.ContainsKey("member_class"))
            {
                info["member_class"] = 0;
            }
            if (!info.ContainsKey("member_openid"))
            {
                info["member_openid"] = "";
            }
            if (!info.ContainsKey("member_openid2"))
            {
                info["member_openid2"] = "";
            }
            if (!info.ContainsKey("member_unionid"))
            {
                info["member_unionid"] = "";
            }
            if (!info.ContainsKey("member_name"))
            {
                info["member_name"] = "无名";
            }
            if (!info.ContainsKey("member_face"))
            {
                info["member_face"] = "";
            }
            if (!info.ContainsKey("member_sex"))
            {
                info["member_sex"] = "未知";
            }
            if (!info.ContainsKey("member_isok"))
            {
                info["member_isok"] = 1;
            }
            if (!info.ContainsKey("member_memo"))
            {
                info["member_memo"] = "";
            }
            if (!info.ContainsKey("member_money"))
            {
                info["member_money"] = 0;
            }
            if (!info.ContainsKey("member_moneysong"))
            {
                info["member_moneysong"] = 0;
            }
            if (!info.ContainsKey("member_point"))
            {
                info["member_point"] = 0;
            }
            if (!info.ContainsKey("member_sdate"))
            {
                info["member_sdate"] = DBNull.Value;
            }
            if (!info.ContainsKey("member_yinyang"))
            {
                info["member_yinyang"] = "公历";
            }
            if (!info.ContainsKey("member_cate"))
            {
                info["member_cate"] = 0;
            }
            if (!info.ContainsKey("member_danwei"))
            {
                info["member_danwei"] = "";
            }
            if (!info.ContainsKey("member_person"))
            {
                info["member_person"] = 0;
            }
            if (!info.ContainsKey("member_login"))
            {
                info["member_login"] = 0;
            }
            if (!info.ContainsKey("member_xihao"))
            {
                info["member_xihao"] = "";
            }
            if (!info.ContainsKey("member_leixintype"))
            {
                info["member_leixintype"] = 1;
            }
            if (!info.ContainsKey("member_huoyuedu"))
            {
                info["member_huoyuedu"] = 1;
            }
            if (!info.ContainsKey("member_huoyueduold"))
            {
                info["member_huoyueduold"] = 1;
            }
            if (!info.ContainsKey("member_loginbefore"))
            {
                info["member_loginbefore"] = 0;
            }
            if (!info.ContainsKey("member_loginfp"))
            {
                info["member_loginfp"] = 0;
            }
            if (!info.ContainsKey("member_isneibu"))
            {
                info["member_isneibu"] = 0;
            }
            if (!info.ContainsKey("member_fapiao1"))
            {
                info["member_fapiao1"] = "";
            }
            if (!info.ContainsKey("member_fapiao2"))
            {
                info["member_fapiao2"] = "";
            }
            if (!info.ContainsKey("member_chepai"))
            {
                info["member_chepai"] = "";
            }
            if (!info.ContainsKey("member_noactive"))
            {
                info["member_noactive"] = 0;
            }
            if (!info.ContainsKey("member_class2"))
            {
                info["member_class2"] = 0;
            }
            if (!info.ContainsKey("member_abso"))
            {
                info["member_abso"] = 0;
            }
            if (!info.ContainsKey("member_noxianzhi"))
            {
                info["member_noxianzhi"] = 0;
            }
            if (!info.ContainsKey("member_nopoint"))
            {
                info["member_nopoint"] = 0;
            }
            if (!info.ContainsKey("member_srlibao"))
            {
                info["member_srlibao"] = 0;
            }
            if (!info.ContainsKey("member_member"))
            {
                info["member_member"] = 0;
            }
            if (!info.ContainsKey("member_moneycount"))
            {
                info["member_moneycount"] = 0;
            }
            if (!info.ContainsKey("member_xjfcount"))
            {
                info["member_xjfcount"] = 0;
            }
            if (!info.ContainsKey("member_moneybegin"))
            {
                info["member_moneybegin"] = 0;
            }
            if (!info.ContainsKey("member_sellnumbe"))
            {
                info["member_sellnumbe"] = 0;
            }
            if (!info.ContainsKey("member_moneyfdaynumbe"))
            {
                info["member_moneyfdaynumbe"] = 0;
            }
            if (!info.ContainsKey("member_moneyfweeknumbe"))
            {
                info["member_moneyfweeknumbe"] = 0;
            }
            if (!info.ContainsKey("member_moneyfmonthnumbe"))
            {
                info["member_moneyfmonthnumbe"] = 0;
            }
            if (!info.ContainsKey("member_moneyfcountday"))
            {
                info["member_moneyfcountday"] = 0;
            }
            if (!info.ContainsKey("member_pointfdaynumbe"))
            {
                info["member_pointfdaynumbe"] = 0;
            }
            if (!info.ContainsKey("member_pointfweeknumbe"))
            {
                info["member_pointfweeknumbe"] = 0;
            }
            if (!info.ContainsKey("member_pointfmonthnumbe"))
            {
                info["member_pointfmonthnumbe"] = 0;
            }
            if (!info.ContainsKey("member_xjfdaynumbe"))
            {
                info["member_xjfdaynumbe"] = 0;
            }
            if (!info.ContainsKey("member_xjfweeknumbe"))
            {
                info["member_xjfweeknumbe"] = 0;
            }
            if (!info.ContainsKey("member_xjfmonthnumbe"))
            {
                info["member_xjfmonthnumbe"] = 0;
            }
            if (!info.ContainsKey("member_xjfcountday"))
            {
                info["member_xjfcountday"] = 0;
            }
            if (!info.ContainsKey("member_moneydaynumbe"))
            {
                info["member_moneydaynumbe"] = 0;
            }
            if (!info.ContainsKey("member_moneyweeknumbe"))
            {
                info["member_moneyweeknumbe"] = 0;
            }
            if (!info.ContainsKey("member_moneymonthnumbe"))
            {
                info["member_moneymonthnumbe"] = 0;
            }
            if (!info.ContainsKey("member_moneypiaoke"))
            {
                info["member_moneypiaoke"] = 0;
            }
            if (!info.ContainsKey("member_moneypiao"))
            {
                info["member_moneypiao"] = 0;
            }
            if (!info.ContainsKey("member_moneycountday"))
            {
                info["member_moneycountday"] = 0;
            }
            if (!info.ContainsKey("member_sendpassnumbe"))
            {
                info["member_sendpassnumbe"] = 0;
            }
            if (!info.ContainsKey("member_issellcountday"))
            {
                info["member_issellcountday"] = 0;
            }
            if (!info.ContainsKey("member_subnumber"))
            {
                info["member_subnumber"] = 0;
            }
            if (!info.ContainsKey("member_path"))
            {
                // member_path defaults to the char ',', the root value that referral paths extend.
                // A child of member 5 whose path is "," gets ",5,".
                info["member_path"] = ',';
            }
            if (!info.ContainsKey("member_hulue"))
            {
                info["member_hulue"] = 0;
            }
            if (!info.ContainsKey("member_tjrjl"))
            {
                info["member_tjrjl"] = 0;
            }
            if (!info.ContainsKey("member_laiyuan"))
            {
                info["member_laiyuan"] = 0;
            }
            if (!info.ContainsKey("member_black"))
            {
                info["member_black"] = 0;
            }
            if (!info.ContainsKey("member_models"))
            {
                info["member_models"] = 0;
            }
            if (!info.ContainsKey("member_card"))
            {
                info["member_card"] = "";
            }
            if (!info.ContainsKey("member_moneynumbe"))
            {
                info["member_moneynumbe"] = 0;
            }
            // A member with no card number whose code does not start with "1" is treated as
            // card-based. The code is copied to member_card, and so it also passes through the
            // card duplicate check. member_code is required here, or the indexer throws before the
            // try block.
            if (info["member_card"].ToString() == "" && !info["member_code"].ToString().StartsWith("1"))
            {
                info["member_card"] = info["member_code"];
            }
            string membype = "无";
            // When member_class2 is "0" and the mode is not an upload, the company's first level
            // (lowest memberclass_id) with type 2, abso 0 and money 0 is assigned. Its name goes
            // into membype for rm.data; otherwise membype stays 无.
            if (info["member_class2"].ToString() == "0" && sessionid!="upload" && sessionid!="upload2")
            {
                List<Dictionary<string, object>> membercardlist = DALHelp.Selects(datas_index,"select memberclass_id,memberclass_name from db_memberclass with (nolock) where memberclass_company=@memberclass_company and memberclass_abso=0 and memberclass_type=2 and memberclass_money=0 order by memberclass_id", DBHelper.CreateParameter("memberclass_company", DbType.Int32, info["member_company"]));
                if (membercardlist.Count > 0)
                {
                    info["member_class2"] = membercardlist[0]["memberclass_id"].ToString();
                    membype = membercardlist[0]["memberclass_name"].ToString();
                }
            }
            // Duplicates are per company. An existing phone, or a non-empty card, in the same
            // member_company returns code 99 with the existing id in rm.attr and that member's
            // record in rm.data, so callers such as GetPhoneNumber stop there.
            if (sessionid != "upload2")
            {
                Dictionary<string, object> opselect = DALHelp.SelectOne(datas_index,"select member_id from db_member with (nolock) where member_code=@member_code and member_company=@company", DBHelper.CreateParameter("member_code", DbType.String, info["member_code"]), DBHelper.CreateParameter("company", DbType.Int32, info["member_company"]));
                if (opselect.Count > 0)
                {
                    rm.msg = "手机号重复，操作失败";
                    rm.code = 99;
                    rm.attr = opselect["member_id"].ToString();
                    rm.data = MemberDao.MemberLoginById(datas_index, opselect["member_id"].ToString(),true);
                    return rm;
                }
                if (info["member_card"].ToString() != "")
                {
                    opselect = DALHelp.SelectOne(datas_index,"select member_id from db_member with (nolock) where member_card=@member_card and member_company=@company", DBHelper.CreateParameter("member_card", DbType.String, info["member_card"]), DBHelper.CreateParameter("company", DbType.Int32, info["member_company"]));
                    if (opselect.Count > 0)
                    {
                        rm.msg = "卡号重复，操作失败";
                        rm.code = 99;
                        rm.attr = opselect["member_id"].ToString();
                        rm.data = MemberDao.MemberLoginById(datas_index, opselect["member_id"].ToString(),true);
                        return rm;
                    }
                }
            }
            // The password is encrypted only after the checks. Since the default step always sets
            // member_pass, this branch is always taken.
            if (info.ContainsKey("member_pass"))
            {
                info["member_pass"] = BLLHelp.DESEncrypt(info["member_pass"].ToString());
            }
            string ismsg = "";
            // ismsg is a flag, not a column. It is removed from info so it does not reach the
            // INSERT, and remembered for the 添加随客 notice.
            if (info.ContainsKey("ismsg"))
            {
                ismsg = "yes";
                info.Remove("ismsg");
            }
            // The store row is needed for store_name in rm.data, for bit 32 of store_mokuai, and
            // for the SMS signature and balance after commit.
            Dictionary<string, object> store = StoreDao.StoreByID(datas_index, info["member_store"].ToString(), true);
            ReturnModel yuding = new ReturnModel();
            // ActiveBLL.Active9 supplies the new-member reward. list holds coupon stock rows for
            // the new member, list2 rows for its referrer, and data the rule used for notices.
            // member_juannumber is set to the sum of juanstock_number over list before the row is
            // written, so rows of 2 and 3 give 5.
            if (sessionid != "upload" && sessionid != "upload2")
            {
                yuding = ActiveBLL.Active9(datas_index, info["member_company"].ToString(), info["member_store"].ToString(), info["member_laiyuan"].ToString(),0,0);
                int juannumber = 0;
                foreach (Dictionary<string, object> o in (List<Dictionary<string, object>>)yuding.list)
                {
                    juannumber += Convert.ToInt32(o["juanstock_number"]);
                }
                info["member_juannumber"] = juannumber;
            }
            // Everything from here to TSCommit shares ts. Each failing step calls TSRollback and
            // returns, so the member row is not kept when one of its coupons, rewards or notice
            // fails.
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // ts.Insert returns the new member_id as text. It is written back into info and
                // set as juanstock_member on each coupon row, with the member's store as
                // juanstock_store.
                string full_key = ts.Insert(info, "db_member", "member_id");
                info["member_id"] = full_key;
                info["store_name"] = store["store_name"];
                info["memberclass_name2"] = membype;
                foreach (Dictionary<string, object> o in (List<Dictionary<string, object>>)yuding.list)
                {
                    o["juanstock_member"] = full_key;
                    o["juanstock_store"] = info["member_store"];
                    rm = OrderBLL.JuanStockInsert(datas_index, o, 0,0, "", ts);
                    if (rm.code != 0)
                    {
                        ts.TSRollback();
                        return rm;
                    }
                }
                // Referrer rewards run only when Active9 returned list2 rows and the new member's
                // referrer exists. Each coupon goes to the referrer and the referrer's own store.
                if (((List<Dictionary<string, object>>)yuding.list2).Count > 0 && info["member_member"].ToString() != "0")
                {
                    Dictionary<string, object> memberInfoShang = MemberDao.MemberLoginById(datas_index, info["member_member"].ToString(), true);
                    if (memberInfoShang.Count > 0)
                    {
                        int juannumber = 0;
                        foreach (Dictionary<string, object> o in (List<Dictionary<string, object>>)yuding.list2)
                        {
                            juannumber += Convert.ToInt32(o["juanstock_number"]);
                            o["juanstock_member"] = memberInfoShang["member_id"];
                            o["juanstock_store"] = memberInfoShang["member_store"];
                            rm = OrderBLL.JuanStockInsert(datas_index, o, 0,0,"", ts);
                            if (rm.code != 0)
                            {
                                ts.TSRollback();
                                return rm;
                            }
                        }
                        // The referrer's member_juannumber rises by the summed count inside the
                        // transaction, and its cached copy is updated with the same sum.
                        if (juannumber>0)
                        {
                            ts.ExecuteNonQuery("update db_member set member_juannumber=member_juannumber+@juannumber where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, memberInfoShang["member_id"]), DBHelper.CreateParameter("juannumber", DbType.Int16, juannumber));
                            memberInfoShang["member_juannumber"] = Convert.ToInt16(memberInfoShang["member_juannumber"])+ juannumber;
                            Utils.SetCache("member_" + datas_index.ToString() + "_" + memberInfoShang["member_id"].ToString(), memberInfoShang);
                        }
                    }
                }
                // The 添加随客 notice (type 5, addressed to member_login) is written only when the
                // caller passed ismsg, the store exists and store_mokuai has bit 32. A failure
                // here rolls back the whole insert.
                if(ismsg=="yes" && store.Count>0 && (Convert.ToInt64(store["store_mokuai"]) & 32) == 32)
                {
                    Dictionary<string, object> o = new Dictionary<string, object>();
                    o["msg_company"] = info["member_company"];
                    o["msg_store"] = info["member_store"];
                    o["msg_type"] = 5;
                    o["msg_login"] = info["member_login"];
                    o["msg_member"] = info["member_id"];
                    o["msg_content"] = "添加随客 " + info["member_code"].ToString();
                    rm = LoginBLL.MsgInsert(datas_index,o, "", ts);
                    if (rm.code != 0)
                    {
                        ts.TSRollback();
                        return rm;
                    }
                }
                ts.TSCommit();
                rm.code = 0;
                rm.msg = "操作成功";
                rm.attr = full_key;
                rm.data = info;
                // The operation log runs after commit and only for a real session with a loaded
                // login; "" and the upload modes do not log.
                if (sessionid!="" && sessionid!="upload" && sessionid!="upload2" && rizi.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["member_company"].ToString(), rizi["login_id"].ToString(), "添加会员 " + info["member_name"].ToString(), "会员", rizi["login_store1"].ToString());
                }
            }
            catch (Exception ex)
            {
                // Any exception during the transactional part rolls back and returns 系统错误, so the
                // coupon notices below are not reached.
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
            //发送优惠券短信
            try
            {
                // Notices run after commit, outside the transaction, and only when new-member
                // coupons were issued. The signature is the store sign when set, else the company
                // sign. The SMS text is the rule's rule_memo.
                if (((List<Dictionary<string, object>>)yuding.list).Count > 0)
                {
                    string member_id = info["member_id"].ToString();
                    string member_code = info["member_code"].ToString();
                    string member_openid = info["member_openid"].ToString();
                    string member_openid2 = info["member_openid2"].ToString();
                    long member_models = Convert.ToInt64(info["member_models"]);
                    string company_key = info["member_company"].ToString();
                    Dictionary<string, object> companyItem = GestDao.CompanyById(datas_index, company_key, true);
                    string store_key = info["member_store"].ToString();
                    string signname = companyItem["company_sign"].ToString();
                    if (store.Count > 0)
                    {
                        if (store["store_sign"].ToString() != "")
                        {
                            signname = store["store_sign"].ToString();
                        }
                    }
                    string memo = ((Dictionary<string, object>)yuding.data)["rule_memo"].ToString();
                    // With rule_sendauto 1, members with bit 32 in member_models or a non-empty
                    // member_openid2 take this WeChat branch, and the rest take the SMS branch
                    // below. rule_sendwx 1 or rule_sendsms 1 opens its branch regardless. Inside
                    // this branch the message is sent only when member_models has bit 32, to
                    // member_openid.
                    if ((Convert.ToInt16(((Dictionary<string, object>)yuding.data)["rule_sendauto"]) == 1 && ((member_models & 32) == 32 || member_openid2 != "")) || (Convert.ToInt16(((Dictionary<string, object>)yuding.data)["rule_sendwx"]) == 1))
                    {
                        if ((member_models & 32) == 32)
                        {
                            WXMessageBLL.sendJuanWX(company_key, store_key, member_openid, ((Dictionary<string, object>)yuding.data)["keyword1"].ToString(), ((Dictionary<string, object>)yuding.data)["keyword2"].ToString(), store.Count > 0 ? store["store_name"].ToString() : companyItem["company_pinpai"].ToString());
                        }
                    }

                    if ((Convert.ToInt16(((Dictionary<string, object>)yuding.data)["rule_sendauto"]) == 1 && (member_models & 32) != 32 && member_openid2 == "") || (Convert.ToInt16(((Dictionary<string, object>)yuding.data)["rule_sendsms"]) == 1))
                    {
                        // The SMS goes out only when the store's store_smsnumbe is above 0,
                        // member_code is 11 characters starting with 1, and rule_memo is
                        // non-empty. A card-number member therefore gets no SMS.
                        if (Convert.ToInt32(store["store_smsnumbe"]) > 0 && member_code.Substring(0, 1) == "1" && member_code.Length == 11 && memo != "")
                        {
                            bool ok = Sms.SmsSend.SmsYuDingSend(datas_index,company_key, store_key, member_id, member_code, signname, memo, 1);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
            return rm;
        }
        /// <summary>
        /// 会员信息删除
        /// </summary>
        /// <param name="member_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberDelete(int datas_index, string member_id, string sessionid)
        {
            // Deletes one member row, refusing while member_money, member_moneysong or
            // member_point is above 0; a point balance of 0.5 blocks it. The delete runs in a
            // transaction. The cache entry is then set to null and, for a staff session, a log
            // line with name and id is written. Only the db_member row is deleted here.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> rizi = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                rizi = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            Dictionary<string, object> opmember = DALHelp.SelectKey(datas_index, "member_id", member_id, "db_member with (nolock)", "member_name,member_company,member_sessionid,member_money,member_moneysong,member_point,member_selldate");
            // The balance test reads the row before the transaction starts; an empty opmember
            // makes these indexers throw before any delete.
            if ((Convert.ToDecimal(opmember["member_money"]) > 0 || Convert.ToDecimal(opmember["member_moneysong"]) > 0 || Convert.ToDecimal(opmember["member_point"]) > 0))
            {
                rm.code = -1;
                rm.msg = "会员还有余额或积分，不能删除";
                return rm;
            }
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                ts.Delete("member_id", member_id, "db_member");
                ts.TSCommit();
                Utils.SetCache("member_"+datas_index.ToString()+"_" + member_id, null);
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "" && rizi.Count > 0 && opmember.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, opmember["member_company"].ToString(), rizi["login_id"].ToString(), "删除会员 " + opmember["member_name"].ToString() + " " + member_id, "会员", rizi["login_store1"].ToString());
                }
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
        /// 会员信息修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Updates a member from a partial dictionary keyed by member_id. Outside "upload" mode
            // it loads the current row (op) first. It refuses unknown ids and a phone or card
            // already held by another member of the same company, and after commit it writes a
            // readable change log. The row update and an optional db_call update share one
            // transaction. A failure after commit is returned as 系统错误 while the update stays
            // saved.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> rizi = new Dictionary<string, object>();
            if (sessionid != "" && sessionid!="upload")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                rizi = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // Like MemberInsert, an incoming password is stored encrypted; leaving member_pass out
            // of info keeps the current one.
            if (info.ContainsKey("member_pass"))
            {
                info["member_pass"] = BLLHelp.DESEncrypt(info["member_pass"].ToString());
            }
            Dictionary<string, object> op = new Dictionary<string, object>();
            if (sessionid != "upload")
            {
                op = DALHelp.SelectKey(datas_index, "member_id", info["member_id"].ToString(), "db_member with (nolock) left join db_memberclass with (nolock) on memberclass_id=member_class", "member_name,member_code,member_card,member_company,member_login,member_class,member_class2,member_cate,member_sdate,member_yinyang,member_xihao,member_huoyuedu,member_sessionid,member_selldate,member_store,memberclass_name,memberclass_color");
                if (op.Count == 0)
                {
                    rm.code = -1;
                    rm.msg = "用户不存在，操作失败";
                    return rm;
                }
            }
            // In "upload" mode op stays empty. The sessionid tests in this and the following
            // checks are evaluated before op is read, so they are skipped there.
            if (info.ContainsKey("member_code") && sessionid != "upload" && MemberDao.SelectMemberNumbeByUpdate(datas_index, Convert.ToInt32(info["member_id"]), info["member_code"].ToString(), op["member_company"].ToString()) > 0)
            {
                rm.code = -1;
                rm.msg = "手机号重复，操作失败";
                return rm;
            }
            // The card check excludes this member's own row (member_id<>@member_id) and ignores an
            // empty card.
            if (info.ContainsKey("member_card") && info["member_card"].ToString()!="" && sessionid != "upload")
            {
                Dictionary<string, object> opselect = DALHelp.SelectOne(datas_index, "select member_id from db_member with (nolock) where member_card=@member_card and member_company=@company and member_id<>@member_id", DBHelper.CreateParameter("member_card", DbType.String, info["member_card"]), DBHelper.CreateParameter("company", DbType.Int32, op["member_company"]), DBHelper.CreateParameter("member_id", DbType.Int32, info["member_id"]));
                if (opselect.Count > 0)
                {
                    rm.msg = "卡号重复，操作失败";
                    rm.code = -1;
                    return rm;
                }
            }
            // When member_huoyuedu changes and the caller did not set member_huoyueduold, the
            // previous value is saved into member_huoyueduold in the same update.
            if (info.ContainsKey("member_huoyuedu") && !info.ContainsKey("member_huoyueduold") && info["member_huoyuedu"].ToString() != op["member_huoyuedu"].ToString() && sessionid != "upload")
            {
                info["member_huoyueduold"] = op["member_huoyuedu"];
            }
            // A member_login key holding null becomes 0 before the update.
            if (info.ContainsKey("member_login") && info["member_login"] == null)
            {
                info["member_login"] = 0;
            }
            // Changing the phone empties member_sessionid. The next MemberLogin or GetPhoneNumber
            // then creates a new id, and the old id no longer matches in SetMemberMember or
            // memberbaseApi.
            if (info.ContainsKey("member_code") && sessionid != "upload" && info["member_code"].ToString() != op["member_code"].ToString())
            {
                info["member_sessionid"] = "";
            }
            // ts covers only the db_call and db_member updates; the change log and the outside API
            // calls below run without it.
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                // call_id is not a db_member column. It routes member_isneibu to that call's
                // call_isneibu inside the same transaction, and is removed before ts.Update.
                if (info.ContainsKey("call_id"))
                {
                    string call_id = info["call_id"].ToString();
                    if (info.ContainsKey("member_isneibu"))
                    {
                        ts.ExecuteNonQuery("update db_call set call_isneibu=@call_isneibu where call_id=@call_id", DBHelper.CreateParameter("call_id", DbType.Int32, call_id), DBHelper.CreateParameter("call_isneibu", DbType.Int16, info["member_isneibu"]));
                    }
                    info.Remove("call_id");
                }
                // ts.Update writes only the keys present in info, with member_id as the key
                // column.
                ts.Update(info, "db_member", "member_id");
                ts.TSCommit();
                // After commit, the class name and colour from op are added to info for the
                // caller, and MemberDao.MemberLoginById is called with false for this member.
                if (sessionid != "upload")
                {
                    info["memberclass_name"] = op["memberclass_name"];
                    info["memberclass_color"] = op["memberclass_color"];
                    MemberDao.MemberLoginById(datas_index, info["member_id"].ToString(),false);
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
            try
            {
                if (sessionid != "upload")
                {
                    // xinjiash collects one phrase per changed field, separated by spaces, such as
                    // 手机号由(A)更改为(B) 姓名由(C)更改为(D). Login, class, class2, category and store are
                    // shown by name, read with one query each for the new id and the old id.
                    string xinjiash = "";
                    if (info.ContainsKey("member_code") && info["member_code"].ToString() != op["member_code"].ToString())
                    {
                        if (xinjiash.Length > 0)
                        {
                            xinjiash += " ";
                        }
                        xinjiash += "手机号由(" + op["member_code"].ToString() + ")更改为(" + info["member_code"].ToString() + ")";
                    }
                    if (info.ContainsKey("member_card") && info["member_card"].ToString() != op["member_card"].ToString())
                    {
                        if (xinjiash.Length > 0)
                        {
                            xinjiash += " ";
                        }
                        xinjiash += "卡号由(" + op["member_card"].ToString() + ")更改为(" + info["member_card"].ToString() + ")";
                    }
                    if (info.ContainsKey("member_name") && info["member_name"].ToString() != op["member_name"].ToString())
                    {
                        if (xinjiash.Length > 0)
                        {
                            xinjiash += " ";
                        }
                        xinjiash += "姓名由(" + op["member_name"].ToString() + ")更改为(" + info["member_name"].ToString() + ")";
                    }
                    if (info.ContainsKey("member_login") && info["member_login"].ToString() != op["member_login"].ToString())
                    {
                        string name3 = DBHelper.DBNList[datas_index].ExecuteScalar("select login_name from db_login with (nolock) where login_id=@login_id", DBHelper.CreateParameter("login_id", DbType.Int32, info["member_login"]));
                        string name4 = DBHelper.DBNList[datas_index].ExecuteScalar("select login_name from db_login with (nolock) where login_id=@login_id", DBHelper.CreateParameter("login_id", DbType.Int32, op["member_login"]));
                        if (xinjiash.Length > 0)
                        {
                            xinjiash += " ";
                        }
                        xinjiash += "维护人由(" + name4 + ")更改为(" + name3 + ")";
                    }
                    if (info.ContainsKey("member_class") && info["member_class"].ToString() != op["member_class"].ToString())
                    {
                        string name5 = DBHelper.DBNList[datas_index].ExecuteScalar("select memberclass_name from db_memberclass with (nolock) where memberclass_id=@memberclass_id", DBHelper.CreateParameter("memberclass_id", DbType.Int32, info["member_class"]));
                        string name6 = DBHelper.DBNList[datas_index].ExecuteScalar("select memberclass_name from db_memberclass with (nolock) where memberclass_id=@memberclass_id", DBHelper.CreateParameter("memberclass_id", DbType.Int32, op["member_class"]));
                        if (xinjiash.Length > 0)
                        {
                            xinjiash += " ";
                        }
                        xinjiash += "预订等级由(" + name6 + ")更改为(" + name5 + ")";
                    }
                    if (info.ContainsKey("member_class2") && info["member_class2"].ToString() != op["member_class2"].ToString())
                    {
                        string name5 = DBHelper.DBNList[datas_index].ExecuteScalar("select memberclass_name from db_memberclass with (nolock) where memberclass_id=@memberclass_id", DBHelper.CreateParameter("memberclass_id", DbType.Int32, info["member_class2"]));
                        string name6 = DBHelper.DBNList[datas_index].ExecuteScalar("select memberclass_name from db_memberclass with (nolock) where memberclass_id=@memberclass_id", DBHelper.CreateParameter("memberclass_id", DbType.Int32, op["member_class2"]));
                        if (xinjiash.Length > 0)
                        {
                            xinjiash += " ";
                        }
                        xinjiash += "储值等级由(" + name6 + ")更改为(" + name5 + ")";
                    }
                    if (info.ContainsKey("member_cate") && info["member_cate"].ToString() != op["member_cate"].ToString())
                    {
                        string name5 = DBHelper.DBNList[datas_index].ExecuteScalar("select membercate_name from db_membercate with (nolock) where membercate_id=@membercate_id", DBHelper.CreateParameter("membercate_id", DbType.Int32, info["member_cate"]));
                        string name6 = DBHelper.DBNList[datas_index].ExecuteScalar("select membercate_name from db_membercate with (nolock) where membercate_id=@membercate_id", DBHelper.CreateParameter("membercate_id", DbType.Int32, op["member_cate"]));
                        if (xinjiash.Length > 0)
                        {
                            xinjiash += " ";
                        }
                        xinjiash += "服务等级由(" + name6 + ")更改为(" + name5 + ")";
                    }
                    if (info.ContainsKey("member_store") && info["member_store"].ToString() != op["member_store"].ToString())
                    {
                        string name1 = DBHelper.DBNList[datas_index].ExecuteScalar("select store_name from db_store with (nolock) where store_id=@store_id", DBHelper.CreateParameter("store_id", DbType.Int32, info["member_store"]));
                        string name2 = DBHelper.DBNList[datas_index].ExecuteScalar("select store_name from db_store with (nolock) where store_id=@store_id", DBHelper.CreateParameter("store_id", DbType.Int32, op["member_store"]));
                        if (xinjiash.Length > 0)
                        {
                            xinjiash += " ";
                        }
                        xinjiash += "所属门店由(" + name2 + ")更改为(" + name1 + ")";
                    }
                    // Birthday comparison is textual. The stored date is formatted yyyy-MM-dd and
                    // compared with the incoming value as given, so a new value in another format
                    // counts as a change. A null new value compares as empty.
                    if (info.ContainsKey("member_sdate"))
                    {
                        string newsdata = "";
                        if (info["member_sdate"] != null)
                        {
                            newsdata = info["member_sdate"].ToString();
                        }
                        string sdate = "";
                        if (op["member_sdate"] != DBNull.Value)
                        {
                            sdate = Convert.ToDateTime(op["member_sdate"]).ToString("yyyy-MM-dd");
                        }
                        if (newsdata != sdate)
                        {
                            if (xinjiash.Length > 0)
                            {
                                xinjiash += " ";
                            }
                            xinjiash += "生日由(" + sdate + ")更改为(" + newsdata + ")";
                            // A birthday change is also pushed to the outside member API of the
                            // member's store, using the same db_api row rule as MemberOneByApi.
                            // The remote member is found by the old phone (searchType 2). A PUT to
                            // member/update.do then sends its id, the new birthday, and
                            // birthdayType "1" when member_yinyang in info is 农历, else "0". These
                            // calls send the plain JSON as data next to the RSA sign.
                            Dictionary<string, object> api = DALHelp.SelectOne(datas_index, "select top 1 api_company,api_store,api_appid,api_secret,api_attr from db_api with (nolock) where api_store=@api_store and api_type='会员接口' and api_code='tcsl' and api_appid<>'' and api_secret<>''", DBHelper.CreateParameter("api_store", DbType.Int32, op["member_store"]));
                            if (api.Count > 0)
                            {
                                string url = scrmHost + "/crm7api/";
                                string secret = api["api_secret"].ToString();
                                string appid = api["api_appid"].ToString();
                                NetHelper netHelper = new NetHelper();
                                netHelper.Timeout = 2000;
                                netHelper.Method = NetHelper.RequestMethod.GET;
                                netHelper.Url = url + "api/member/list.do";
                                Dictionary<string, object> authEntity = new Dictionary<string, object>();
                                authEntity["companyId"] = appid;
                                authEntity["searchType"] = "2";
                                authEntity["searchTypeValue"] = op["member_code"].ToString();
                                string json = JsonConvert.SerializeObject(authEntity);
                                string sign = Utils.RSAEncrypt(Utils.PemPublicKeyToXml(secret), json);
                                netHelper.Url = netHelper.Url + "?productId=" + appid + "&version=1.0.0&data=" + json + "&sign=" + sign;
                                string data = netHelper.SendRequest();
                                if (!data.StartsWith("-1"))
                                {
                                    Dictionary<string, object> op2 = JsonConvert.DeserializeObject<Dictionary<string, object>>(data);
                                    if (op2.ContainsKey("rpData") && op2["rpData"] != null)
                                    {
                                        Dictionary<string, object> data2 = JsonConvert.DeserializeObject<Dictionary<string, object>>(op2["rpData"].ToString());
                                        if (data2.ContainsKey("list") && data2["list"] != null)
                                        {
                                            List<Dictionary<string, object>> lp = JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(data2["list"].ToString());
                                            if (lp.Count > 0)
                                            {
                                                string memberId = lp[0]["id"].ToString();
                                                Dictionary<string, object> authEntiya = new Dictionary<string, object>();
                                                authEntiya["id"] = memberId;
                                                authEntiya["birthday"] = newsdata;
                                                authEntiya["birthdayType"] = info.ContainsKey("member_yinyang") && info["member_yinyang"].ToString() == "农历" ? "1" : "0";
                                                Dictionary<string, object> member = new Dictionary<string, object>();
                                                member["companyId"] = appid;
                                                member["member"] = authEntiya;
                                                json = JsonConvert.SerializeObject(member);
                                                sign = Utils.RSAEncrypt(Utils.PemPublicKeyToXml(secret), json);
                                                Dictionary<string, object> param = new Dictionary<string, object>();
                                                param["productId"] = appid;
                                                param["version"] = "1.0.0";
                                                param["data"] = json;
                                                param["sign"] = sign;
                                                netHelper.Method = NetHelper.RequestMethod.PUT;
                                                netHelper.ContentType = "application/json";
                                                netHelper.Url = url + "api/member/update.do";
                                                netHelper.PostData = JsonConvert.SerializeObject(param);
                                                data = netHelper.SendRequest();
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                    if (info.ContainsKey("member_yinyang") && info["member_yinyang"].ToString() != op["member_yinyang"].ToString())
                    {
                        if (xinjiash.Length > 0)
                        {
                            xinjiash += " ";
                        }
                        xinjiash += "生日历法由(" + op["member_yinyang"].ToString() + ")更改为(" + info["member_yinyang"].ToString() + ")";
                    }
                    if (info.ContainsKey("member_xihao") && info["member_xihao"].ToString() != op["member_xihao"].ToString())
                    {
                        if (xinjiash.Length > 0)
                        {
                            xinjiash += " ";
                        }
                        xinjiash += "喜好忌口由(" + op["member_xihao"].ToString() + ")更改为(" + info["member_xihao"].ToString() + ")";
                    }
                    if (info.ContainsKey("member_huoyuedu") && info["member_huoyuedu"].ToString() != op["member_huoyuedu"].ToString())
                    {
                        if (xinjiash.Length > 0)
                        {
                            xinjiash += " ";
                        }
                        xinjiash += "活跃度由(" + op["member_huoyuedu"].ToString() + ")更改为(" + info["member_huoyuedu"].ToString() + ")";
                    }
                    // The summary is appended to member_rizi in SQL with a timestamp, the staff
                    // name and CRLF (char(13)+char(10)), so the column grows as a running history.
                    // It is written only when something changed and a staff session was loaded.
                    if (xinjiash.Length > 0 && rizi.Count > 0)
                    {
                        DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_member set member_rizi=member_rizi+@member_rizi+char(13)+char(10) where member_id=@member_id", DBHelper.CreateParameter("member_rizi", DbType.String, DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") + " " + rizi["login_name"] + " " + xinjiash), DBHelper.CreateParameter("member_id", DbType.Int32, info["member_id"]));
                    }
                    // The operation log names the member by the new code and name when info had
                    // them, else by the stored ones.
                    if (sessionid!="" && rizi.Count > 0 && op.Count>0)
                    {
                        string newmembername = op["member_name"].ToString();
                        if (info.ContainsKey("member_name"))
                        {
                            newmembername = info["member_name"].ToString();
                        }
                        string newmembercode = op["member_code"].ToString();
                        if (info.ContainsKey("member_code"))
                        {
                            newmembercode = info["member_code"].ToString();
                        }
                        LoginBLL.RiziInsert(datas_index, 1, op["member_company"].ToString(), rizi["login_id"].ToString(), "修改会员 " + newmembercode+" "+ newmembername+" "+ info["member_id"].ToString(), "会员", rizi["login_store1"].ToString());
                    }
                }
                rm.code = 0;
                rm.msg = "操作成功";
                rm.attr = info["member_id"].ToString();
                rm.data = info;
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 会员（小程序）信息修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="member_id"></param> 
        /// <returns></returns>
        public static ReturnModel MemberInfoUpdate(int datas_index, Dictionary<string, object> info, string member_id)
        {
            // Self-service profile update from the mini program. The member is checked with
            // CheckMemberAuthorization, the row is written with DALHelp.Update, and the cached
            // member dictionary is refreshed with the changed fields. info must hold member_id,
            // member_name, member_sex, member_yinyang and member_lockcompany; a missing key throws
            // and is returned as 系统错误. member_sdate is always removed, so the birthday cannot be
            // changed here.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rm = b.CheckMemberAuthorization(member_id);
            Dictionary<string, object> member = b.memberInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            try
            {
                // The company for the duplicate-phone check is read from the row named by info's
                // member_id.
                Dictionary<string, object> op = DALHelp.SelectKey(datas_index, "member_id", info["member_id"].ToString(), "db_member with (nolock)", "member_company");
                if (info.ContainsKey("member_code") && MemberDao.SelectMemberNumbeByUpdate(datas_index, Convert.ToInt32(info["member_id"]), info["member_code"].ToString(), op["member_company"].ToString()) > 0)
                {
                    rm.code = -1;
                    rm.msg = "手机号重复，操作失败";
                    return rm;
                }
                // An empty member_pass means "keep the current password" and is dropped. A
                // non-empty one is encrypted and copied into the cached dictionary.
                if (info.ContainsKey("member_pass"))
                {
                    if (info["member_pass"].ToString() != "")
                    {
                        info["member_pass"] = BLLHelp.DESEncrypt(info["member_pass"].ToString());
                        member["member_pass"] = info["member_pass"];
                    }
                    else
                    {
                        info.Remove("member_pass");
                    }
                }
                // Changed fields are copied into member, the dictionary taken from the
                // authorization check, so the cache can be rewritten without another read.
                if (info.ContainsKey("member_code"))
                {
                    member["member_code"] = info["member_code"];
                }
                // The name is cut to 20 characters, as in MemberInsert, before it is written to
                // both info and member.
                string newname = info["member_name"].ToString();
                if (newname.Length > 20)
                {
                    newname = newname.Substring(0, 20)
;
                }
                info["member_name"] = newname;
                member["member_name"] = newname;
                member["member_sex"] = info["member_sex"];
                member["member_yinyang"] = info["member_yinyang"];
                member["member_lockcompany"] = info["member_lockcompany"];
                info.Remove("member_sdate");
                rm.data = member;
                // rm.data is the updated member dictionary even when the update returns false. The
                // cache is rewritten only on success.
                if(DALHelp.Update(datas_index,info, "db_member", "member_id"))
                {
                    Utils.SetCache("member_"+datas_index.ToString()+"_" + member["member_id"].ToString(), member);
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
            catch (Exception ex)
            {
                Log.WriteSysLog("MemberBLL_MemberInfoUpdate|" + ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        #region 会员类型
        /// <summary>
        /// 会员等级查询条件
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel MemberClassWhere(Dictionary<string, object> whereObj)
        {
            // Builds filters for member levels. The memberclass_id filter excludes that id (<>)
            // instead of selecting it. keyword does a substring search in the column named by
            // keyfield, after the IsSqlName check. Unlike MemberWhere there is no required company
            // filter, so with no filters the where string is empty.
            WhereModel wmodel = new WhereModel();
            StringBuilder wheresql = new StringBuilder();
            if (whereObj.ContainsKey("memberclass_company") && whereObj["memberclass_company"].ToString() != "")
            {
                wheresql.Append(" and memberclass_company=@memberclass_company");
                wmodel.para.Add(DBHelper.CreateParameter("memberclass_company", DbType.Int32, whereObj["memberclass_company"]));
            }
            if (whereObj.ContainsKey("memberclass_type") && whereObj["memberclass_type"].ToString() != "")
            {
                wheresql.Append(" and memberclass_type=@memberclass_type");
                wmodel.para.Add(DBHelper.CreateParameter("memberclass_type", DbType.Int16, whereObj["memberclass_type"]));
            }
            if (whereObj.ContainsKey("memberclass_name") && whereObj["memberclass_name"].ToString() != "")
            {
                wheresql.Append(" and charindex(@memberclass_name,memberclass_name)>0");
                wmodel.para.Add(DBHelper.CreateParameter("memberclass_name", DbType.String, whereObj["memberclass_name"]));
            }
            if (whereObj.ContainsKey("memberclass_id") && whereObj["memberclass_id"].ToString() != "")
            {
                wheresql.Append(" and memberclass_id<>@memberclass_id");
                wmodel.para.Add(DBHelper.CreateParameter("memberclass_id", DbType.Int32, whereObj["memberclass_id"]));
            }
            if (whereObj.ContainsKey("memberclass_isok") && whereObj["memberclass_isok"].ToString() != "")
            {
                wheresql.Append(" and memberclass_isok=@memberclass_isok");
                wmodel.para.Add(DBHelper.CreateParameter("memberclass_isok", DbType.Int16, whereObj["memberclass_isok"]));
            }
            if (whereObj.ContainsKey("memberclass_pos") && whereObj["memberclass_pos"].ToString() != "")
            {
                wheresql.Append(" and memberclass_pos=@memberclass_pos");
                wmodel.para.Add(DBHelper.CreateParameter("memberclass_pos", DbType.Int16, whereObj["memberclass_pos"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                if (IsSqlName(whereObj["keyfield"].ToString()))
                {
                    wheresql.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    wheresql.Append(" and 1=2");
                }
                wmodel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // The " and" prefix becomes "where" only when at least one condition was appended, so
            // an empty filter set gives an empty string.
            if (wheresql.Length > 5)
            {
                wheresql.Remove(0, 4);
                wheresql.Insert(0, "where");
            }
            wmodel.where = wheresql.ToString();
            return wmodel;
        }
        /// <summary>
        /// 会员等级分页查询
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="limit">每页大小</param>
        /// <param name="whereObj">查询条件</param>
        /// <param name="orderStr">排序字段</param>
        /// <param name="sessionid">sesseionid</param>
        /// <returns></returns>
        public static PageModel MemberClassPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Paged member-level list. The staff check is skipped for an empty sessionid, and no
            // sum columns are requested. As in MemberPage, a PageSize of -1 is reported as the
            // record count.
            PageModel pageMobel = new PageModel();
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    pageMobel.code = rm.code;
                    pageMobel.msg = rm.msg;
                    return pageMobel;
                }
            }
            WhereModel wmodel = MemberClassWhere(whereObj);
            string abiao = "db_memberclass with (nolock)";
            string ziduanStr = "memberclass_id,memberclass_name,memberclass_order,memberclass_isok,memberclass_zk,memberclass_money,memberclass_numbe,memberclass_color,memberclass_type,memberclass_pic,memberclass_pos,memberclass_abso,memberclass_sms,memberclass_point1,memberclass_point2,memberclass_price,memberclass_vip";
            string key = "memberclass_id";
            string keytype = "";
            Dictionary<string, string> ziduanarrSumInfo = new Dictionary<string, string>();
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(wmodel.where, abiao, ziduanStr, orderStr, ziduanarrSumInfo, key, keytype, wmodel.para.ToArray());
            pageMobel.code = 0;
            pageMobel.msg = "";
            pageMobel.page = pageHelp.PageIndex;
            pageMobel.limit = pageHelp.PageSize == -1 ? pageHelp.RecordCount : pageHelp.PageSize;
            pageMobel.count = pageHelp.RecordCount;
            pageMobel.list = pageHelp.rows;
            pageMobel.data = pageHelp.SumInfo;
            return pageMobel;
        }
        /// <summary>
        /// 会员等级查询（交班，导出等）
        /// </summary>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static ReturnModel MemberClassSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Unlike the paged variant, this always calls CheckUserAuthorization, even when
            // sessionid is empty.
            ReturnModel rm = new ReturnModel();
            BLLBase b = new BLLBase(datas_index);
            rm = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            WhereModel wmodel = MemberClassWhere(whereObj);
            string abiao = "db_memberclass with (nolock)";
            string ziduanStr = "memberclass_id,memberclass_name,memberclass_order,memberclass_isok,memberclass_zk,memberclass_money,memberclass_numbe,memberclass_color,memberclass_type,memberclass_pic,memberclass_pos,memberclass_abso,memberclass_sms,memberclass_point1,memberclass_point2,memberclass_price,memberclass_vip";
            rm.list = DALHelp.SelectBy(datas_index,wmodel.where, abiao, ziduanStr, orderStr, wmodel.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;
        }
        /// <summary>
        /// 会员等级数据获取
        /// </summary>
        /// <param name="memberclass_id"></param>
        /// <returns></returns>
        public static ReturnModel MemberClassOne(int datas_index, int memberclass_id)
        {
            // Reads all columns of one level without any authorization check and reports code 0.
            ReturnModel rm = new ReturnModel();
            rm.code = 0;
            rm.msg = "";
            rm.data = BLLHelp.SelectKey(datas_index,"memberclass_id", memberclass_id, "db_memberclass with (nolock)", "*");
            return rm;
        }
        /// <summary>
        /// 会员等级信息新增
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberClassInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Requires a staff session and fills missing optional columns: type 1, empty picture,
            // and 0 for the flags, prices and points. A log line naming the level is written after
            // a successful insert, so info must hold memberclass_company and memberclass_name.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rm = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            if (!info.ContainsKey("memberclass_type"))
            {
                info["memberclass_type"] = 1;
            }
            if (!info.ContainsKey("memberclass_pic"))
            {
                info["memberclass_pic"] = "";
            }
            if (!info.ContainsKey("memberclass_vip"))
            {
                info["memberclass_vip"] = 0;
            }
            if (!info.ContainsKey("memberclass_pos"))
            {
                info["memberclass_pos"] = 0;
            }
            if (!info.ContainsKey("memberclass_abso"))
            {
                info["memberclass_abso"] = 0;
            }
            if (!info.ContainsKey("memberclass_sms"))
            {
                info["memberclass_sms"] = 0;
            }
            if (!info.ContainsKey("memberclass_price"))
            {
                info["memberclass_price"] = 0;
            }
            if (!info.ContainsKey("memberclass_point1"))
            {
                info["memberclass_point1"] = 0;
            }
            if (!info.ContainsKey("memberclass_point2"))
            {
                info["memberclass_point2"] = 0;
            }
            if (DALHelp.Insert(datas_index,info, "db_memberclass"))
            {
                rm.code = 0;
                rm.msg = "操作成功";
                if (loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["memberclass_company"].ToString(), loginInfo["login_id"].ToString(), "添加会员等级 "+info["memberclass_name"].ToString(), "会员等级", loginInfo["login_store1"].ToString());
                }
            }
            return rm;
        }
        /// <summary>
        /// 会员等级信息删除
        /// </summary>
        /// <param name="memberclass_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberClassDelete(int datas_index, int memberclass_id, string sessionid)
        {
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rm = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            // A level still used as member_class by any member cannot be deleted.
            if (Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(member_id) from db_member with (nolock) where member_class=@member_class", DBHelper.CreateParameter("member_class", memberclass_id))) > 0)
            {
                rm.code = -1;
                rm.msg = "该会员等级下存在会员，不能删除";
                return rm;
            }
            // Name and company are read before the delete so that the log entry can name the
            // removed level.
            Dictionary<string, object> memberClassInfo = DALHelp.SelectKey(datas_index,"memberclass_id", memberclass_id, "db_memberclass with (nolock)","memberclass_name,memberclass_company");
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                ts.Delete("memberclass_id", memberclass_id, "db_memberclass");
                ts.TSCommit();
                if (loginInfo.Count > 0 && memberClassInfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, memberClassInfo["memberclass_company"].ToString(), loginInfo["login_id"].ToString(), "删除会员等级 " + memberClassInfo["memberclass_name"].ToString(), "会员等级", loginInfo["login_store1"].ToString());
                }
                rm.code = 0;
                rm.msg = "操作成功";
                return rm;
            }
            catch (Exception ex)
            {
                ts.TSRollback();
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 会员等级信息修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberClassUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rm = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            // The old name and company are read before the update. The log uses the new name when
            // info has one, else the old one.
            Dictionary<string, object> memberClassInfo = DALHelp.SelectKey(datas_index,"memberclass_id", info["memberclass_id"].ToString(), "db_memberclass with (nolock)", "memberclass_name,memberclass_company");
            if (DALHelp.Update(datas_index,info, "db_memberclass", "memberclass_id"))
            {
                rm.code = 0;
                rm.msg = "操作成功";
                if (loginInfo.Count > 0 && memberClassInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, memberClassInfo["memberclass_company"].ToString(), loginInfo["login_id"].ToString(), "修改会员等级 " + (info.ContainsKey("memberclass_name") ? info["memberclass_name"] : memberClassInfo["memberclass_name"]).ToString(), "会员等级", loginInfo["login_store1"].ToString());
                }
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }
            return rm;
        }
        #endregion
        #region 会员服务类型
        /// <summary>
        /// 会员服务类型查询条件
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel MemberCateWhere(Dictionary<string, object> whereObj)
        {
            // Builds filters for service categories. membercate_name is searched by substring, any
            // other keyfield that passes IsSqlName is compared for equality, and anything else
            // gives 1=2.
            WhereModel wmodel = new WhereModel();
            StringBuilder wheresql = new StringBuilder();
            if (whereObj.ContainsKey("membercate_company") && whereObj["membercate_company"].ToString() != "")
            {
                wheresql.Append(" and membercate_company=@membercate_company");
                wmodel.para.Add(DBHelper.CreateParameter("membercate_company", DbType.Int32, whereObj["membercate_company"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                if (whereObj["keyfield"].ToString() == "membercate_name")
                {
                    wheresql.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else if (IsSqlName(whereObj["keyfield"].ToString()))
                {
                    wheresql.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                else
                {
                    wheresql.Append(" and 1=2");
                }
                wmodel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            if (wheresql.Length > 5)
            {
                wheresql.Remove(0, 4);
                wheresql.Insert(0, "where");
            }
            wmodel.where = wheresql.ToString();
            return wmodel;
        }
        /// <summary>
        /// 会员服务类型分页查询
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="limit">每页大小</param>
        /// <param name="whereObj">查询条件</param>
        /// <param name="orderStr">排序字段</param>
        /// <param name="sessionid">sesseionid</param>
        /// <returns></returns>
        public static PageModel MemberCatePage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Paged service-category list filtered by MemberCateWhere; the staff check is skipped
            // for an empty sessionid.
            PageModel pageMobel = new PageModel();
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    pageMobel.code = rm.code;
                    pageMobel.msg = rm.msg;
                    return pageMobel;
                }
            }
            WhereModel wmodel = MemberCateWhere(whereObj);
            string abiao = "db_membercate with (nolock)";
            string ziduanStr = "membercate_id,membercate_company,membercate_name,membercate_order,membercate_isok";
            string key = "membercate_id";
            string keytype = "";
            Dictionary<string, string> ziduanarrSumInfo = new Dictionary<string, string>();
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(wmodel.where, abiao, ziduanStr, orderStr, ziduanarrSumInfo, key, keytype, wmodel.para.ToArray());
            pageMobel.code = 0;
            pageMobel.msg = "";
            pageMobel.page = pageHelp.PageIndex;
            pageMobel.count = pageHelp.RecordCount;
            pageMobel.list = pageHelp.rows;
            pageMobel.data = pageHelp.SumInfo;
            return pageMobel;
        }
        /// <summary>
        /// 会员服务类型查询（交班，导出等）
        /// </summary>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static ReturnModel MemberCateSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Unpaged service-category list with the same optional staff check and columns as the
            // paged variant.
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            WhereModel wmodel = MemberCateWhere(whereObj);
            string abiao = "db_membercate with (nolock)";
            string ziduanStr = "membercate_id,membercate_company,membercate_name,membercate_order,membercate_isok";
            rm.list = DALHelp.SelectBy(datas_index,wmodel.where, abiao, ziduanStr, orderStr, wmodel.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;
        }
        /// <summary>
        /// 会员服务类型数据获取
        /// </summary>
        /// <param name="membercate_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberCateOne(int datas_index, int membercate_id, string sessionid)
        {
            // Always requires a staff session and returns all columns of one category.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rm = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            rm.data = BLLHelp.SelectKey(datas_index,"membercate_id", membercate_id, "db_membercate with (nolock)","*");
            return rm;
        }
        /// <summary>
        /// 会员服务类型信息新增
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberCateInsert(int datas_index,Dictionary<string, object> info, string sessionid)
        {
            // Reports success unless DALHelp.Insert throws. The log line needs membercate_company
            // and membercate_name in info.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            try
            {
                DALHelp.Insert(datas_index,info, "db_membercate");
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["membercate_company"].ToString(), loginInfo["login_id"].ToString(), "添加服务等级 " + info["membercate_name"].ToString(), "服务等级", loginInfo["login_store1"].ToString());
                }
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 会员服务类型信息删除
        /// </summary>
        /// <param name="membercate_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberCateDelete(int datas_index, string membercate_id, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // Name and company are read before deleting so that the log can name the removed
            // category.
            Dictionary<string, object> memberCateInfo = DALHelp.SelectKey(datas_index,"membercate_id", membercate_id, "db_membercate with (nolock)","membercate_name,membercate_company");
            try
            {
                DALHelp.Delete(datas_index,"membercate_id", membercate_id, "db_membercate");
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && memberCateInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, memberCateInfo["membercate_company"].ToString(), loginInfo["login_id"].ToString(), "删除服务等级 " + memberCateInfo["membercate_name"].ToString(), "服务等级", loginInfo["login_store1"].ToString());
                }
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 会员服务类型信息修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberCateUpdate(int datas_index,Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            // The stored name is read before the update and used in the log when info carries no
            // new name.
            Dictionary<string, object> memberCateInfo = DALHelp.SelectKey(datas_index,"membercate_id", info["membercate_id"].ToString(), "db_membercate with (nolock)", "membercate_name,membercate_company");
            try
            {
                DALHelp.Update(datas_index,info, "db_membercate", "membercate_id");
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && memberCateInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, memberCateInfo["membercate_company"].ToString(), loginInfo["login_id"].ToString(), "修改服务等级 " + (info.ContainsKey("membercate_name") ? info["membercate_name"] : memberCateInfo["membercate_name"]).ToString(), "服务等级", loginInfo["login_store1"].ToString());
                }
                return rm;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 会员服务类型批量修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="list"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MemberCateUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            // Batch-updates several categories. list needs at least one row, because the first
            // row's id names the log entry, such as name等3个 for three rows. Success means
            // DALHelp.Updates reported more than 0 rows.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rm = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            Dictionary<string, object> memberCateInfo = DALHelp.SelectKey(datas_index,"membercate_id", list[0]["membercate_id"].ToString(), "db_membercate with (nolock)", "membercate_name,membercate_company");
            if (DALHelp.Updates(datas_index,list, "db_membercate", "membercate_id") > 0)
            {
                rm.code = 0;
                rm.msg = "操作成功";
                if (loginInfo.Count > 0 && memberCateInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, memberCateInfo["membercate_company"].ToString(), loginInfo["login_id"].ToString(), "批量修改服务等级 " + memberCateInfo["membercate_name"].ToString()+"等"+list.Count.ToString()+"个", "服务等级", loginInfo["login_store1"].ToString());
                }
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }
            return rm;
        }
        #endregion
        #region 会员消费
        /// <summary>
        /// 会员消费查询条件
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel MoneyWhere(Dictionary<string, object> whereObj)
        {
            WhereModel wmodel = new WhereModel();
            StringBuilder wheresql = new StringBuilder();
            // The date column defaults to money_adddate and can be replaced by any datefield that
            // passes IsSqlName. Unlike MemberWhere, enddate is used as given with no 23:59:59
            // added, so a date-only end stops at the start of that day.
            string datefield = "money_adddate";
            if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "" && IsSqlName(whereObj["datefield"].ToString()))
            {
                datefield = whereObj["datefield"].ToString();
            }
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                wheresql.Append(" and "+ datefield + ">=@startdate");
                wmodel.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                wheresql.Append(" and " + datefield + "<=@enddate");
                wmodel.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("money_company") && whereObj["money_company"].ToString() != "")
            {
                wheresql.Append(" and money_company=@money_company");
                wmodel.para.Add(DBHelper.CreateParameter("money_company", DbType.Int32, whereObj["money_company"]));
            }
            if (whereObj.ContainsKey("money_store") && whereObj["money_store"].ToString() != "")
            {
                wheresql.Append(" and money_store=@money_store");
                wmodel.para.Add(DBHelper.CreateParameter("money_store", DbType.Int32, whereObj["money_store"]));
            }
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                wheresql.Append(" and company_jt=@company_jt");
                wmodel.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
            }
            if (whereObj.ContainsKey("company_admin") && whereObj["company_admin"].ToString() != "")
            {
                wheresql.Append(" and company_admin=@company_admin");
                wmodel.para.Add(DBHelper.CreateParameter("company_admin", DbType.Int32, whereObj["company_admin"]));
            }
            if (whereObj.ContainsKey("money_member") && whereObj["money_member"].ToString() != "")
            {
                wheresql.Append(" and money_member=@money_member");
                wmodel.para.Add(DBHelper.CreateParameter("money_member", DbType.Int32, whereObj["money_member"]));
            }
            if (whereObj.ContainsKey("money_gys") && whereObj["money_gys"].ToString() != "")
            {
                wheresql.Append(" and money_gys=@money_gys");
                wmodel.para.Add(DBHelper.CreateParameter("money_gys", DbType.Int32, whereObj["money_gys"]));
            }
            if (whereObj.ContainsKey("money_statu") && whereObj["money_statu"].ToString() != "")
            {
                wheresql.Append(" and money_statu=@money_statu");
                wmodel.para.Add(DBHelper.CreateParameter("money_statu", DbType.Int16, whereObj["money_statu"]));
            }
            if (whereObj.ContainsKey("money_fapiao") && whereObj["money_fapiao"].ToString() != "")
            {
                wheresql.Append(" and money_fapiao=@money_fapiao");
                wmodel.para.Add(DBHelper.CreateParameter("money_fapiao", DbType.Int16, whereObj["money_fapiao"]));
            }
            if (whereObj.ContainsKey("money_login") && whereObj["money_login"].ToString() != "")
            {
                wheresql.Append(" and money_login=@money_login");
                wmodel.para.Add(DBHelper.CreateParameter("money_login", DbType.Int32, whereObj["money_login"]));
            }
            if (whereObj.ContainsKey("money_logind") && whereObj["money_logind"].ToString() != "")
            {
                wheresql.Append(" and money_logind=@money_logind");
                wmodel.para.Add(DBHelper.CreateParameter("money_logind", DbType.Int32, whereObj["money_logind"]));
            }
            if (whereObj.ContainsKey("money_class") && whereObj["money_class"].ToString() != "")
            {
                wheresql.Append(" and money_class=@money_class");
                wmodel.para.Add(DBHelper.CreateParameter("money_class", DbType.String, whereObj["money_class"]));
            }
            if (whereObj.ContainsKey("money_classno") && whereObj["money_classno"].ToString() != "")
            {
                wheresql.Append(" and money_class<>@money_classno");
                wmodel.para.Add(DBHelper.CreateParameter("money_classno", DbType.String, whereObj["money_classno"]));
            }
            // money_type "1" keeps rows with money_point 0, and "2" keeps rows with money_point
            // above 0. Other values add no condition.
            if (whereObj.ContainsKey("money_type") && whereObj["money_type"].ToString() != "")
            {
                if (whereObj["money_type"].ToString() == "1")
                {
                    wheresql.Append(" and money_point=0");
                }
                else if (whereObj["money_type"].ToString() == "2")
                {
                    wheresql.Append(" and money_point>0");
                }
            }
            // iscompany "1" keeps rows with both money_member and money_gys at 0, the kind written
            // as the 平台扣款 entries in MoneyInsert.
            if (whereObj.ContainsKey("iscompany") && whereObj["iscompany"].ToString() != "")
            {
                if (whereObj["iscompany"].ToString() == "1")
                {
                    wheresql.Append(" and money_member=0 and money_gys=0");
                }
            }
            if (whereObj.ContainsKey("money_txtype") && whereObj["money_txtype"].ToString() != "")
            {
                wheresql.Append(" and money_txtype=@money_txtype");
                wmodel.para.Add(DBHelper.CreateParameter("money_txtype", DbType.Int16, whereObj["money_txtype"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                if (IsSqlName(whereObj["keyfield"].ToString()))
                {
                    wheresql.Append(" and " + whereObj["keyfield"].ToString() + "=@keyword");
                }
                else
                {
                    wheresql.Append(" and 1=2");
                }
                wmodel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            if (wheresql.Length > 5)
            {
                wheresql.Remove(0, 4);
                wheresql.Insert(0, "where");
            }
            wmodel.where = wheresql.ToString();
            return wmodel;
        }
        /// <summary>
        /// 会员消费分页查询
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="limit">每页大小</param>
        /// <param name="whereObj">查询条件</param>
        /// <param name="orderStr">排序字段</param>
        /// <param name="sessionid">sesseionid</param>
        /// <returns></returns>
        public static PageModel MoneyPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Paged money-record list with login names for both money_login and money_logind, with
            // db_login joined twice, the second time as db_logind.
            PageModel pageMobel = new PageModel();
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    pageMobel.code = rm.code;
                    pageMobel.msg = rm.msg;
                    return pageMobel;
                }
            }
            if (whereObj.ContainsKey("appid"))
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckCompanyAuthorization(whereObj["appid"].ToString());
                Dictionary<string, object> companyInfo = b.companyInfo;
                if (rm.code != 0)
                {
                    pageMobel.code = rm.code;
                    pageMobel.msg = rm.msg;
                    return pageMobel;
                }
                whereObj.Remove("appid");
                // An appid sets money_company only when no money_member filter was given, so a
                // query for one member's rows is not narrowed by company.
                if (!whereObj.ContainsKey("money_member"))
                {
                    whereObj["money_company"] = companyInfo["company_id"];
                }
            }
            WhereModel wmodel = MoneyWhere(whereObj);
            string abiao = "db_money with (nolock) left join db_company with (nolock) on company_id=money_company left join db_store with (nolock) on store_id=money_store left join db_login with (nolock) on db_login.login_id=money_login left join db_login as db_logind with (nolock) on db_logind.login_id=money_logind";
            string ziduanStr = "db_money.*,db_login.login_name,db_logind.login_name as login_named,company_pinpai,store_name";
            string key = "money_id";
            string keytype = "";
            // money_money, money_feiyong and money_moneysong totals are shown with two decimals,
            // and money_sms as a whole number (F0).
            Dictionary<string, string> ziduanarrSumInfo = new Dictionary<string, string>();
            ziduanarrSumInfo.Add("money_money", "money_money");
            ziduanarrSumInfo.Add("money_feiyong", "money_feiyong");
            ziduanarrSumInfo.Add("money_moneysong", "money_moneysong");
            ziduanarrSumInfo.Add("money_sms", "money_sms");
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(wmodel.where, abiao, ziduanStr, orderStr, ziduanarrSumInfo, key, keytype, wmodel.para.ToArray());
            ((Dictionary<string, object>)pageHelp.SumInfo)["money_money"] = Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["money_money"]).ToString("F2");
            ((Dictionary<string, object>)pageHelp.SumInfo)["money_feiyong"] = Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["money_feiyong"]).ToString("F2");
            ((Dictionary<string, object>)pageHelp.SumInfo)["money_moneysong"] = Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["money_moneysong"]).ToString("F2");
            ((Dictionary<string, object>)pageHelp.SumInfo)["money_sms"] = Convert.ToDecimal(((Dictionary<string, object>)pageHelp.SumInfo)["money_sms"]).ToString("F0");
            pageMobel.code = 0;
            pageMobel.msg = "";
            pageMobel.page = pageHelp.PageIndex;
            pageMobel.count = pageHelp.RecordCount;
            pageMobel.list = pageHelp.rows;
            pageMobel.data = pageHelp.SumInfo;
            return pageMobel;
        }
        /// <summary>
        /// 会员消费查询（交班，导出等）
        /// </summary>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static ReturnModel MoneySelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Unpaged variant. Here an appid always sets money_company, and only one login name is
            // joined.
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            if (whereObj.ContainsKey("appid"))
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckCompanyAuthorization(whereObj["appid"].ToString());
                Dictionary<string, object> companyInfo = b.companyInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
                whereObj.Remove("appid");
                whereObj["money_company"] = companyInfo["company_id"];
            }
            WhereModel wmodel = MoneyWhere(whereObj);
            string abiao = "db_money with (nolock) left join db_company with (nolock) on company_id=money_company left join db_login with (nolock) on login_id=money_login left join db_store with (nolock) on store_id=money_store";
            string ziduanStr = "db_money.*,login_name,company_pinpai,store_name";
            rm.list = DALHelp.SelectBy(datas_index,wmodel.where, abiao, ziduanStr, orderStr, wmodel.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;
        }
        /// <summary>
        /// 会员消费数据获取
        /// </summary>
        /// <param name="money_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MoneyOne(int datas_index, int money_id, string sessionid)
        {
            // Requires a staff session and returns all columns of one db_money row.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rm = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            rm.data = BLLHelp.SelectKey(datas_index, "money_id", money_id, "db_money with (nolock)", "*");
            return rm;
        }
        /// <summary>
        /// 会员消费信息新增
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MoneyInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Staff adjustment of a member's balances, where money_money, money_moneysong and
            // money_point in info are signed amounts added to the current values. An empty
            // sessionid is refused with 没有权限. Unless config_paymode is "1", the money total is
            // also charged against company_money, with a matching 平台扣款 entry. The two entries and
            // the two balance updates share one transaction; the member cache and company data are
            // refreshed after commit.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            else
            {
                rm.code = -1;
                rm.msg = "没有权限";
                return rm;
            }
            // A missing member is reported with the same 余额不足 text as a real shortfall.
            Dictionary<string, object> op = MemberDao.MemberLoginById(datas_index, info["money_member"].ToString(), true);
            if (op.Count == 0)
            {
                rm.code = -1;
                rm.msg = "余额不足！";
                return rm;
            }
            Dictionary<string, object> com = GestDao.CompanyById(datas_index, info["money_company"].ToString(), true);
            if (com.Count == 0)
            {
                rm.code = 20001;
                rm.msg = "平台不存在！";
                return rm;
            }
            // GestBLL.ConfigOne supplies config_paymode, read as text and compared with "1" in the
            // checks and writes below.
            Dictionary<string, object> restppeizhi = GestBLL.ConfigOne(datas_index).data;
            decimal company_money = Convert.ToDecimal(com["company_money"]);
            decimal member_money = Convert.ToDecimal(op["member_money"]);
            decimal member_moneysong = Convert.ToDecimal(op["member_moneysong"]);
            decimal member_point = Convert.ToDecimal(op["member_point"]);
            decimal money_money = Convert.ToDecimal(info["money_money"]);
            decimal money_moneysong = Convert.ToDecimal(info["money_moneysong"]);
            decimal money_point = Convert.ToDecimal(info["money_point"]);
            // Balances may not go below zero. member_money 100 with money_money -30 leaves 70 and
            // passes; -130 would leave -30 and is refused with 余额不足. Points are checked
            // separately, with 积分不足.
            if (member_money + money_money < 0 || member_moneysong + money_moneysong < 0)
            {
                rm.code = -1;
                rm.msg = "余额不足！";
                return rm;
            }
            if (member_point + money_point < 0)
            {
                rm.code = -1;
                rm.msg = "积分不足！";
                return rm;
            }
            // The company funds credited money. company_money 1000 with money_money 300 and
            // money_moneysong 50 leaves 650 and passes, while 900 + 200 against 1000 is refused
            // with code 20001. A debit (negative amounts) raises company_money. With
            // config_paymode "1" this check and the company charge are both skipped.
            if (company_money - money_money - money_moneysong < 0 && restppeizhi["config_paymode"].ToString() != "1")
            {
                rm.code = 20001;
                rm.msg = "平台余额不足！";
                return rm;
            }
            op["member_money"] = member_money + money_money;
            op["member_moneysong"] = member_moneysong + money_moneysong;
            op["member_point"] = member_point + money_point;
            if (restppeizhi["config_paymode"].ToString() != "1")
            {
                com["company_money"] = company_money - money_money - money_moneysong;
            }
            // The member's record holds the post-change balances (money_moneyy, money_moneysongy,
            // money_pointy) and its own bianhao. money_paydate copies money_adddate, which info
            // must contain.
            string moneyBianhao = Utils.CreateID;
            info["money_moneyy"] = op["member_money"];
            info["money_moneysongy"] = op["member_moneysong"];
            info["money_pointy"] = op["member_point"];
            info["money_bianhao"] = moneyBianhao;
            info["money_orderbianhao"] = "";
            info["money_paydate"] = info["money_adddate"];
            // com2 is the company's counter-entry. Its money_money is -(money_money +
            // money_moneysong), so -350 for the 300 and 50 example above. Its post balance is the
            // new company_money, and money_memo refers back to the member record's bianhao.
            Dictionary<string, object> com2 = new Dictionary<string, object>();
            if (restppeizhi["config_paymode"].ToString() != "1")
            {
                com2.Add("money_company", info["money_company"]);
                com2.Add("money_bianhao", Utils.CreateID);
                com2.Add("money_orderbianhao", "");
                com2.Add("money_member", 0);
                com2.Add("money_gys", 0);
                com2.Add("money_class", "平台扣款");
                com2.Add("money_money", (-money_money) - money_moneysong);
                com2.Add("money_feiyong", 0);
                com2.Add("money_moneysong", 0);
                com2.Add("money_point", 0);
                com2.Add("money_moneyy", com["company_money"]);
                com2.Add("money_moneysongy", 0);
                com2.Add("money_pointy", 0);
                com2.Add("money_adddate", info["money_adddate"]);
                com2.Add("money_paydate", info["money_paydate"]);
                com2.Add("money_login", info["money_login"]);
                com2.Add("money_memo", "平台扣款 来自 会员充值" + moneyBianhao);
                com2.Add("money_statu", 1);
            }
            TSHelper tsh = new TSHelper(datas_index);
            try
            {
                MoneyBLL.MoneyInsert(datas_index,info, tsh);
                // Balances change through relative SQL (member_money = member_money + amount). The
                // cached op holds the new values computed from the read made earlier.
                tsh.ExecuteNonQuery("update db_member set member_money=member_money+@money_money,member_moneysong=member_moneysong+@money_moneysong,member_point=member_point+@money_point where member_id=@member_id", DBHelper.CreateParameter("member_id", DbType.Int32, op["member_id"]), DBHelper.CreateParameter("money_money", DbType.Decimal, money_money), DBHelper.CreateParameter("money_moneysong", DbType.Decimal, money_moneysong), DBHelper.CreateParameter("money_point", DbType.Decimal, money_point));
                if (restppeizhi["config_paymode"].ToString() != "1")
                {
                    MoneyBLL.MoneyInsert(datas_index,com2, tsh);
                    tsh.ExecuteNonQuery("update db_company set company_money=company_money-@money_money-@money_moneysong where company_id=@company_id", DBHelper.CreateParameter("company_id", DbType.Int32, com["company_id"]), DBHelper.CreateParameter("money_money", DbType.Decimal, money_money), DBHelper.CreateParameter("money_moneysong", DbType.Decimal, money_moneysong));
                }
                tsh.TSCommit();
                rm.code = 0;
                rm.msg = "操作成功";
                Utils.SetCache("member_" + datas_index.ToString() + "_" + op["member_id"].ToString(), op);
                // After commit, CompanyById is called with false for this company; its result is
                // not used here.
                GestDao.CompanyById(datas_index, com["company_id"].ToString(), false);
                return rm;
            }
            catch (Exception ex)
            {
                tsh.TSRollback();
                Log.WriteSysLog(ex.ToString());
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        /// <summary>
        /// 会员消费信息修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel MoneyUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            Dictionary<string, object> moneyInfo = DALHelp.SelectKey(datas_index,"money_id", info["money_id"].ToString(), "db_money with (nolock)", "money_bianhao,money_company");
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                ts.Update(info, "db_money", "money_id");
                ts.TSCommit();
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0 && moneyInfo.Count>0)
                {
                    LoginBLL.RiziInsert(datas_index, 2, moneyInfo["money_company"].ToString(), loginInfo["login_id"].ToString(), "开票 " + moneyInfo["money_bianhao"].ToString(), "资金明细", "0");
                }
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
        /// 会员提现
        /// </summary>
        /// <param name="member_id"></param>
        /// <param name="money_money"></param>
        /// <param name="money_txtype"></param>
        /// <returns></returns>
        public static ReturnModel MoneyTixian(int datas_index, string member_id, string member_bankname, string member_bankcode, string member_banktype, string member_bankno, decimal money_money, int money_txtype, string member_skmwx)
        {
            // Handles a member's withdrawal request. It validates the amount, computes the fee
            // from config, checks the balance and the daily count, then in one transaction records
            // a 提现 row with money_statu 0, deducts member_money and saves the bank details on the
            // member. After commit it may pay out at once. Paymode 3 with txtype 2 under 1000
            // calls APIBLL.JoinpayTixian. Paymode 1 with txtype 1 up to 200 calls
            // WeixinPayBLL.Transfers. Other requests stay at money_statu 0.
            ReturnModel rm = new ReturnModel();
            // Zero and negative amounts are refused before any lookup.
            if (money_money <= 0)
            {
                rm.code = -1;
                rm.msg = "请输入提现金额！";
                return rm;
            }
            // A missing member gets 余额不足, the same message as a real shortfall.
            Dictionary<string, object> op = MemberDao.MemberLoginById(datas_index, member_id, true);
            if (op.Count == 0)
            {
                rm.code = -1;
                rm.msg = "余额不足！";
                return rm;
            }
            Dictionary<string, object> com = GestDao.CompanyById(datas_index, op["member_company"].ToString(), true);
            // config_website is used only for the payout notify address; config_moneytx and
            // config_moneytx2 are the percentage and fixed fee parts.
            Dictionary<string, object> restppeizhi = GestBLL.ConfigOne(datas_index).data;
            string website = restppeizhi["config_website"].ToString();
            decimal config_moneytx = Convert.ToDecimal(restppeizhi["config_moneytx"]);
            decimal config_moneytx2 = Convert.ToDecimal(restppeizhi["config_moneytx2"]);
            decimal config_moneytx3 = Convert.ToDecimal(restppeizhi["config_moneytx3"]);
            decimal config_moneytx4 = Convert.ToDecimal(restppeizhi["config_moneytx4"]);
            // member_banktype "2" switches to the second pair of fee settings, config_moneytx3 and
            // config_moneytx4.
            if (member_banktype == "2")
            {
                config_moneytx = config_moneytx3;
                config_moneytx2 = config_moneytx4;
            }
            // The fee is a percentage plus a fixed part charged once per started 50000:
            // money_feiyong = money_money * rate / 100 + ceil(money_money / 50000) * fixed. With
            // 120000, rate 0.6 and fixed 2, this gives 720 + ceil(2.4) * 2 = 720 + 6 = 726.
            config_moneytx2 = Math.Ceiling(money_money / 50000) * config_moneytx2;
            short config_paymode = Convert.ToInt16(restppeizhi["config_paymode"]);
            decimal member_money = Convert.ToDecimal(op["member_money"]);
            decimal money_feiyong = (money_money * config_moneytx / 100) + config_moneytx2;
            // The whole amount comes out of member_money, and the fee is taken from that amount,
            // so the amount must be at least the fee. The amount paid out is money_money -
            // money_feiyong.
            if (member_money - money_money < 0)
            {
                rm.code = -1;
                rm.msg = "余额不足！";
                return rm;
            }
            else if ((money_money - money_feiyong) < 0)
            {
                rm.code = -1;
                rm.msg = "余额不足！";
                return rm;
            }
            // Counts this member's 提现 rows added after today's midnight, since yyyy-MM-dd converts
            // to 00:00. With 10 already there (count above 9), the eleventh is refused, so the
            // limit is ten per day.
            int op2 = Convert.ToInt16(DBHelper.DBNList[datas_index].ExecuteScalar("select count(money_id) from db_money where money_adddate>@startdate and money_member=@money_member and money_class='提现'", DBHelper.CreateParameter("startdate", DbType.DateTime, DateTime.Now.ToString("yyyy-MM-dd")), DBHelper.CreateParameter("money_member", DbType.Int32, member_id)));
            if (op2 > 9)
            {
                rm.code = -1;
                rm.msg = "每日限提现十次！";
                return rm;
            }
            // Bank fields are trimmed and all inner spaces removed before being stored on the
            // member and on the record, so "AB 12 34" becomes "AB1234".
            member_bankname = member_bankname.Trim().Replace(" ", "");
            member_bankcode = member_bankcode.Trim().Replace(" ", "");
            member_bankno = member_bankno.Trim().Replace(" ", "");
            // op becomes the cached member after a successful commit, so it takes the reduced
            // balance and the new bank details.
            op["member_money"] = member_money - money_money;
            op["member_bankname"] = member_bankname;
            op["member_bankcode"] = member_bankcode;
            op["member_banktype"] = member_banktype;
            op["member_bankno"] = member_bankno;
            op["member_skmwx"] = member_skmwx;
            string moneyBianhao = Utils.CreateID;
            // money_money is stored negative, and money_feiyong holds the fee. The post balances
            // are the member's values after this withdrawal.
            Dictionary<string, object> money = new Dictionary<string, object>();
            money.Add("money_company", op["member_company"]);
            money.Add("money_bianhao", moneyBianhao);
            money.Add("money_orderbianhao", "");
            money.Add("money_member", op["member_id"]);
            money.Add("money_gys", 0);
            money.Add("money_login", 0);
            money.Add("money_class", "提现");
            money.Add("money_money", -money_money);
            money.Add("money_feiyong", money_feiyong);
            money.Add("money_moneysong", 0);
            money.Add("money_point", 0);
            money.Add("money_moneyy", op["member_money"]);
            money.Add("money_moneysongy", op["member_moneysong"]);
            money.Add("money_pointy", op["member_point"]);
            money.Add("money_adddate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            money.Add("money_memo", "提现");
            money.Add("money_statu", 0);
            money.Add("money_bankname", member_bankname);
            money.Add("money_bankcode", member_bankcode);
            money.Add("money_banktype", member_banktype);
            money.Add("money_bankno", member_bankno);
            money.Add("money_txtype", money_txtype);
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                MoneyBLL.MoneyInsert(datas_index,money, ts);
                // The UPDATE repeats the balance test in SQL (member_money>=@money_money). If the
                // money was spent since the read, no row changes: the transaction and its record
                // are rolled back, the cache entry is set to null, and 余额不足 is returned.
                if (ts.ExecuteNonQuery("update db_member set member_money=member_money-@money_money,member_bankname=@member_bankname,member_bankcode=@member_bankcode,member_banktype=@member_banktype,member_bankno=@member_bankno,member_skmwx=@member_skmwx where member_id=@member_id and member_money>=@money_money", DBHelper.CreateParameter("member_id", DbType.Int32, op["member_id"]), DBHelper.CreateParameter("money_money", DbType.Decimal, money_money), DBHelper.CreateParameter("member_bankname", DbType.String, member_bankname), DBHelper.CreateParameter("member_bankcode", DbType.String, member_bankcode), DBHelper.CreateParameter("member_banktype", DbType.Int16, member_banktype), DBHelper.CreateParameter("member_bankno", DbType.String, member_bankno), DBHelper.CreateParameter("member_skmwx", DbType.String, member_skmwx)) == 0)
                {
                    ts.TSRollback();
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + op["member_id"].ToString(), null);
                    rm.code = -1;
                    rm.msg = "余额不足！";
                    return rm;
                }
                ts.TSCommit();
                rm.code = 0;
                rm.msg = "提交成功";
                Utils.SetCache("member_" + datas_index.ToString() + "_" + op["member_id"].ToString(), op);
                // For an automatic bank payout, the returned rm is the payout call's result rather
                // than 提交成功. On failure GysBLL.TixianBack receives the record's bianhao and the
                // error message. banktype "1" and other values pass different fixed codes to the
                // payout call.
                if (config_paymode == 3 && money_txtype == 2 && money_money < 1000)
                {
                    rm = APIBLL.JoinpayTixian(restppeizhi["config_joinpay_mchid"].ToString(), restppeizhi["config_joinpay_mchkey"].ToString(), moneyBianhao, member_bankcode, member_bankname, member_banktype == "1" ? "201" : "204", member_bankno, (money_money - money_feiyong).ToString("F2"), website + "/Api/Pay/JoinPayNotify2.aspx");
                    if (rm.code != 0)
                    {
                        GysBLL.TixianBack(datas_index, moneyBianhao, rm.msg, "");//提现失败 返回提现金额
                    }
                }
                else if (config_paymode == 1 && money_txtype == 1 && money_money <= 200)
                {
                    // The transfer goes to member_openid when set (type 1), else to member_openid2
                    // (type 2), for the net amount after the fee. Success marks the record paid
                    // (money_statu 1, money_paydate now) outside the transaction. A failure is
                    // only logged, and the record stays at 0.
                    ReturnModel op3 = WeixinPayBLL.Transfers(datas_index,com["company_id"].ToString(), op["member_openid"].ToString() == "" ? op["member_openid2"].ToString() : op["member_openid"].ToString(), money["money_bianhao"].ToString(), money_money - money_feiyong, op["member_openid"].ToString() == "" ? 2 : 1, "付款");
                    if (op3.code == 0)
                    {
                        DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_money set money_statu=1,money_paydate=getdate() where money_bianhao=@money_bianhao", DBHelper.CreateParameter("money_bianhao", DbType.String, moneyBianhao));
                    }
                    else
                    {
                        Log.WriteSysLog(moneyBianhao + "|" + op3.msg);
                    }
                }
                return rm;
            }
            catch (Exception ex)
            {
                // Any exception, including one from the payout calls after commit, leads to
                // TSRollback and 系统错误.
                Log.WriteSysLog("MemberBLL_MoneyTixian|" + ex.ToString());
                ts.TSRollback();
                rm.code = -1;
                rm.msg = "系统错误";
                return rm;
            }
        }
        #endregion
        #region 用户纪念日
        /// <summary>
        /// 会员纪念日查询条件
        /// </summary>
        /// <param name="whereObj"></param>
        /// <returns></returns>
        public static WhereModel JinianriWhere(Dictionary<string, object> whereObj)
        {
            // Builds filters for db_jinianri rows: a jinianri_sdate range, company, store, member,
            // type, and a substring keyword search in a column checked by IsSqlName. enddate is
            // used as given, without adding 23:59:59.
            WhereModel wmodel = new WhereModel();
            StringBuilder wheresql = new StringBuilder();
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                wheresql.Append(" and jinianri_sdate>=@startdate");
                wmodel.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                wheresql.Append(" and jinianri_sdate<=@enddate");
                wmodel.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("jinianri_company") && whereObj["jinianri_company"].ToString() != "")
            {
                wheresql.Append(" and jinianri_company=@jinianri_company");
                wmodel.para.Add(DBHelper.CreateParameter("jinianri_company", DbType.Int32, whereObj["jinianri_company"]));
            }
            if (whereObj.ContainsKey("jinianri_store") && whereObj["jinianri_store"].ToString() != "")
            {
                wheresql.Append(" and jinianri_store=@jinianri_store");
                wmodel.para.Add(DBHelper.CreateParameter("jinianri_store", DbType.Int32, whereObj["jinianri_store"]));
            }
            if (whereObj.ContainsKey("jinianri_member") && whereObj["jinianri_member"].ToString() != "")
            {
                wheresql.Append(" and jinianri_member=@jinianri_member");
                wmodel.para.Add(DBHelper.CreateParameter("jinianri_member", DbType.Int32, whereObj["jinianri_member"]));
            }
            if (whereObj.ContainsKey("jinianri_type") && whereObj["jinianri_type"].ToString() != "")
            {
                wheresql.Append(" and jinianri_type=@jinianri_type");
                wmodel.para.Add(DBHelper.CreateParameter("jinianri_type", DbType.Int32, whereObj["jinianri_type"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "")
            {
                if (IsSqlName(whereObj["keyfield"].ToString()))
                {
                    wheresql.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                }
                else
                {
                    wheresql.Append(" and 1=2");
                }
                wmodel.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            if (wheresql.Length > 5)
            {
                wheresql.Remove(0, 4);
                wheresql.Insert(0, "where");
            }
            wmodel.where = wheresql.ToString();
            return wmodel;
        }
        /// <summary>
        /// 会员纪念日分页查询
        /// </summary>
        /// <param name="page">页码</param>
        /// <param name="limit">每页大小</param>
        /// <param name="whereObj">查询条件</param>
        /// <param name="orderStr">排序字段</param>
        /// <param name="sessionid">sesseionid</param>
        /// <returns></returns>
        public static PageModel JinianriPage(int datas_index,int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Paged db_jinianri list with member, store and jinianritype names joined; the staff
            // check is skipped for an empty sessionid.
            PageModel pageMobel = new PageModel();
            ReturnModel rm = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    pageMobel.code = rm.code;
                    pageMobel.msg = rm.msg;
                    return pageMobel;
                }
            }
            WhereModel wmodel = JinianriWhere(whereObj);
            string abiao = "db_jinianri with (nolock) left join db_member with (nolock) on member_id=jinianri_member left join db_store with (nolock) on store_id=jinianri_store left join db_jinianritype with (nolock) on jinianritype_id=jinianri_type";
            string ziduanStr = "jinianri_id,jinianri_company,jinianri_store,jinianri_sdate,jinianri_yinyang,jinianri_type,jinianri_sf,jinianritype_name,member_name,member_sex,store_name";
            string key = "jinianri_id";
            string keytype = "";
            Dictionary<string, string> ziduanarrSumInfo = new Dictionary<string, string>();
            PageHelp pageHelp = new PageHelp(datas_index);
            pageHelp.PageIndex = page;
            pageHelp.PageSize = limit;
            pageHelp.PageSelectBy(wmodel.where, abiao, ziduanStr, orderStr, ziduanarrSumInfo, key, keytype, wmodel.para.ToArray());
            pageMobel.code = 0;
            pageMobel.msg = "";
            pageMobel.page = pageHelp.PageIndex;
            pageMobel.count = pageHelp.RecordCount;
            pageMobel.list = pageHelp.rows;
            pageMobel.data = pageHelp.SumInfo;
            return pageMobel;
        }
        /// <summary>
        /// 会员纪念日查询（交班，导出等）
        /// </summary>
        /// <param name="whereObj"></param>
        /// <param name="orderStr"></param>
        /// <returns></returns>
        public static ReturnModel JinianriSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Always checks the staff session, even when sessionid is empty, unlike the paged
            // variant.
            ReturnModel rm = new ReturnModel();
            BLLBase b = new BLLBase(datas_index);
            rm = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            WhereModel wmodel = JinianriWhere(whereObj);
            string abiao = "db_jinianri with (nolock) left join db_member with (nolock) on member_id=jinianri_member left join db_store with (nolock) on store_id=jinianri_store left join db_jinianritype with (nolock) on jinianritype_id=jinianri_type";
            string ziduanStr = "jinianri_id,jinianri_company,jinianri_store,jinianri_sdate,jinianri_yinyang,jinianri_type,jinianri_sf,jinianritype_name,member_name,member_sex,store_name";
            rm.list = DALHelp.SelectBy(datas_index,wmodel.where, abiao, ziduanStr, orderStr, wmodel.para.ToArray());
            rm.code = 0;
            rm.msg = "";
            return rm;
        }
        /// <summary>
        /// 会员纪念日数据获取
        /// </summary>
        /// <param name="jinianri_id"></param>
        /// <returns></returns>
        public static ReturnModel JinianriOne(int datas_index, int jinianri_id)
        {
            // Returns all columns of one db_jinianri row with code 0 and no authorization check.
            ReturnModel rm = new ReturnModel();
            rm.code = 0;
            rm.msg = "";
            rm.data = BLLHelp.SelectKey(datas_index,"jinianri_id", jinianri_id, "db_jinianri with (nolock)", "*");
            return rm;
        }
        /// <summary>
        /// 会员纪念日信息新增
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel JinianriInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // A single insert wrapped in a TSHelper transaction. The log line needs
            // jinianri_company and jinianri_member in info.
            ReturnModel rm = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rm = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rm.code != 0)
                {
                    return rm;
                }
            }
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                ts.Insert(info, "db_jinianri");
                ts.TSCommit();
                rm.code = 0;
                rm.msg = "操作成功";
                if (sessionid != "" && loginInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, info["jinianri_company"].ToString(), loginInfo["login_id"].ToString(), "添加纪念日 客户ID：" + info["jinianri_member"].ToString(), "纪念日", loginInfo["login_store1"].ToString());
                }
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
        /// 会员纪念日信息删除
        /// </summary>
        /// <param name="jinianri_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel JinianriDelete(int datas_index, int jinianri_id, string sessionid)
        {
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rm = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            // Company and member are read before the delete so that the log can name the removed
            // row's member id.
            Dictionary<string, object> jinianriInfo = DALHelp.SelectKey(datas_index,"jinianri_id", jinianri_id, "db_jinianri with (nolock)", "jinianri_company,jinianri_member");
            TSHelper ts = new TSHelper(datas_index);
            try
            {
                ts.Delete("jinianri_id", jinianri_id, "db_jinianri");
                ts.TSCommit();
                if (loginInfo.Count > 0 && jinianriInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, jinianriInfo["jinianri_company"].ToString(), loginInfo["login_id"].ToString(), "删除纪念日 客户ID：" + jinianriInfo["jinianri_member"].ToString(), "纪念日", loginInfo["login_store1"].ToString());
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
        /// 会员纪念日信息修改
        /// </summary>
        /// <param name="datas_index"></param>
        /// <param name="info"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel JinianriUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rm = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rm.code != 0)
            {
                return rm;
            }
            // The log uses the stored company and member, read before the update. A false result
            // from DALHelp.Update gives 操作失败.
            Dictionary<string, object> jinianriInfo = DALHelp.SelectKey(datas_index,"jinianri_id", info["jinianri_id"].ToString(), "db_jinianri with (nolock)", "jinianri_company,jinianri_member");
            if (DALHelp.Update(datas_index,info, "db_jinianri", "jinianri_id"))
            {
                rm.code = 0;
                rm.msg = "操作成功";
                if (loginInfo.Count > 0 && jinianriInfo.Count > 0)
                {
                    LoginBLL.RiziInsert(datas_index, 1, jinianriInfo["jinianri_company"].ToString(), loginInfo["login_id"].ToString(), "修改纪念日 客户ID：" + jinianriInfo["jinianri_member"].ToString(), "纪念日", loginInfo["login_store1"].ToString());
                }
            }
            else
            {
                rm.code = -1;
                rm.msg = "操作失败";
            }
            return rm;
        }
        #endregion
    }
}
