/*
 * Runs operator accounts for a back office whose data is spread over several databases: login with
 * captcha, lockout and machine or store checks, session validation, SMS password reset, and
 * create, read, update and delete for operators, permission groups, the db_rizi log and db_msg
 * messages, plus balance top-ups and reassigning members and bookings. datas_index picks a
 * database from DBHelper.DBNList; when DBHelper.DBNH is set, its db_login table maps each
 * login_code to its index and is kept in step. Most methods first run
 * BLLBase.CheckUserAuthorization, then test one permission bit unless login_adminsuper is set.
 * Sessions are cached as "login_{index}_{sessionid}", so password, session and group changes blank
 * or rewrite those entries.
 */
using CyriFen;
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BLL
{
    /// <summary>
    /// All members are static and the class declares no fields; the only state it works with is the
    /// databases and the Utils cache.
    /// </summary>
    public class LoginBLL
    {
        /// <summary>
        /// Authenticates login_code and password. On success it returns code 0, the db_login row in
        /// data and the chosen database index as text in attr, which later calls pass back as
        /// datas_index. Failures return 1002 (captcha), 9999 (encryptor message), 1006 (too many
        /// failures), 1003 (wrong password or unknown code), 1004 (disabled), 1005 (missing or
        /// unauthorised machine number) or 999 (store expired or not enabled). type goes to
        /// LoginByCode and into the log record. An exception is logged and ret is returned with no
        /// code set by this method.
        /// </summary>
        public static ReturnModel Login(string datas_indexstr, string login_code, string login_pass, string login_openid, string login_openid2, string login_unionid, string login_face, string checkcode, string codeid = "", string sn = "", short type = 1)
        {
            ReturnModel ret = new ReturnModel();
            try
            {
                // codeid names a cached captcha; a missing id or an expired entry leaves
                // codeString empty, so any non-empty checkcode then fails with 1002.
                string codeString = "";
                if (codeid != "")
                {
                    object objcode = Utils.GetCache(codeid);
                    if (objcode == null)
                    {
                        codeString = "";
                    }
                    else
                    {
                        codeString = objcode.ToString();
                    }
                }
                // An empty checkcode skips the captcha check entirely. Both sides are upper-cased,
                // so an input of "ab3d" matches a cached "AB3D".
                if (checkcode != "" && checkcode.ToUpper() != codeString.ToUpper())
                {
                    ret.code = 1002;
                    ret.msg = "验证码输入错误";
                    return ret;
                }
                // The input is encrypted first and compared below with the stored login_pass as
                // text, so the stored column has to hold BLLHelp.DESEncrypt output rather than
                // plain text.
                login_pass = BLLHelp.DESEncrypt(login_pass);
                // A result starting with this prefix is taken as an error text from the encryptor
                // rather than a cipher, and is handed back verbatim under code 9999 before any
                // database work happens.
                if(login_pass.StartsWith("程序"))
                {
                    ret.code = 9999;
                    ret.msg = login_pass;
                    return ret;
                }
                // Index 0 is used when there is no hub, or when the hub has no row matching
                // datas_indexstr.
                int datas_index = 0;
                if(DBHelper.DBNH!=null)
                {
                    //查找所有index
                    DataTable indextable = DBHelper.DBNH.ExecuteReader("select login_index from db_login with (nolock) where login_code=@login_code",DBHelper.CreateParameter("login_code", DbType.String, login_code));
                    // The hub may list one login_code under several indexes. The first row equal
                    // to datas_indexstr wins, and an empty datas_indexstr takes the first row
                    // returned. Example: rows 2 and 4 with datas_indexstr "4" give 4; with "" they
                    // give whichever row comes first; with "3" the index stays 0.
                    foreach( DataRow row in indextable.Rows)
                    {
                        if (row["login_index"].ToString()== datas_indexstr || datas_indexstr=="")
                        {
                            datas_index = Convert.ToInt16(row["login_index"]);
                            break;
                        }
                    }
                }
                // An empty dictionary means no account with this code exists in that database. The
                // log record is prepared now with zero company, store and login, so the
                // unknown-user branch can still write it.
                Dictionary<string, object> loginobj = SqlDao.LoginDao.LoginByCode(datas_index, login_code, type);
                // rizi_type starts as the requested type and may be replaced for type 0 once the
                // account is known.
                Dictionary<string, object> rizipara = new Dictionary<string, object>();
                rizipara["rizi_company"] = 0;
                rizipara["rizi_store"] = 0;
                rizipara["rizi_login"] = 0;
                rizipara["rizi_type"] = type;
                rizipara["rizi_class"] = "登陆";
                rizipara["rizi_adddate"] = DateTime.Now;
                rizipara["rizi_ip"] = Utils.GetClientIP();
                rizipara["rizi_memo"] = "";
                if (loginobj.Count > 0)
                {
                    // For type 0 the log type is derived from the account: login_company "0" logs
                    // as 2, any other company as 1. Other type values are logged unchanged.
                    if (type == 0)
                    {
                        if (loginobj["login_company"].ToString() == "0")
                        {
                            rizipara["rizi_type"] = 2;
                        }
                        else
                        {
                            rizipara["rizi_type"] = 1;
                        }
                    }
                    rizipara["rizi_company"] = loginobj["login_company"];
                    rizipara["rizi_store"] = loginobj["login_store1"];
                    rizipara["rizi_login"] = loginobj["login_id"];
                    // Lockout: login_opedate marks the last counted action. If it is more than 3
                    // minutes old, LoginOperaNumUpdate(..., true) runs and the attempt goes on;
                    // within 3 minutes, 5 or more recorded failures stop it with 1006. Example:
                    // opedate 10:00, openum 5 and now 10:02 give 1006; at 10:04 the counter call
                    // runs and the password is checked. A null opedate skips both branches.
                    if (loginobj["login_opedate"] != DBNull.Value)
                    {
                        if (Convert.ToDateTime(loginobj["login_opedate"]).AddMinutes(3) < DateTime.Now)
                        {
                            SqlDao.LoginDao.LoginOperaNumUpdate(datas_index, login_code, true);
                        }
                        else
                        {
                            if (Convert.ToInt32(loginobj["login_openum"]) >= 5)
                            {
                                ret.code = 1006;
                                ret.msg = "密码错误次数超限，请稍候再试";
                                return ret;
                            }
                        }
                    }
                    // This runs after the lockout test, so a locked account gets 1006 even with
                    // the right password. Each mismatch calls LoginOperaNumUpdate(..., false),
                    // which feeds the login_openum tested above.
                    if (loginobj["login_pass"].ToString() != login_pass)
                    {
                        SqlDao.LoginDao.LoginOperaNumUpdate(datas_index, login_code, false);
                        ret.code = 1003;
                        ret.msg = "密码错误";
                        return ret;
                    }
                    // This is checked only after a matching password, so a disabled account with a
                    // wrong password still reports 1003.
                    if (Convert.ToInt16(loginobj["login_isok"]) == 0)
                    {
                        ret.code = 1004;
                        ret.msg = "帐号已锁定";
                        return ret;
                    }
                    // A login_locksn of "*" turns machine binding off. Otherwise the caller's sn
                    // must be non-empty and occur as a substring of login_locksn; for example, a
                    // list "A1,B2" accepts sn "B2".
                    if (loginobj["login_locksn"].ToString() != "*") 
                    {
                        // An empty or missing machine number refuses with 1005 before any
                        // comparison and writes no log row.
                        if (Utils.IsEmpty(sn))
                        {
                            ret.code = 1005;
                            ret.msg = "无法获取你的机器号，请先安装控件";
                            return ret;
                        }
                        // Only this branch writes a log row before refusing, so unauthorised
                        // machines show up in db_rizi.
                        if (!loginobj["login_locksn"].ToString().Contains(sn))
                        {
                            rizipara["rizi_memo"] = "当前电脑未授权";
                            DALHelp.Insert(datas_index, rizipara, "db_rizi");
                            ret.code = 1005;
                            ret.msg = "当前电脑未授权";
                            return ret;
                        }
                    }
                    // Store checks apply only to accounts bound to a store (login_store1 not "0"):
                    // an end date in the past, or a store_isok or store_ischeck of 0, refuses with
                    // 999.
                    if (loginobj["login_store1"].ToString() != "0")
                    {
                        Dictionary<string, object> sobj = SqlDao.StoreDao.StoreByID(datas_index, loginobj["login_store1"].ToString(), true);
                        if (sobj.Count > 0 && Convert.ToDateTime(sobj["store_enddate"]) < DateTime.Now)
                        {
                            ret.code = 999;
                            ret.msg = "门店已到期，请续费后继续";
                            return ret;
                        }
                        if ((sobj.Count>0 && Convert.ToInt16(sobj["store_isok"]) == 0) || Convert.ToInt16(sobj["store_ischeck"])==0)
                        {
                            ret.code = 999;
                            ret.msg = "门店未启用，请联系销售经理";
                            return ret;
                        }
                    }
                    // The success row is logged before the identifier and session updates, so it
                    // is written even if those later steps throw.
                    rizipara["rizi_memo"] = "登陆成功";
                    DALHelp.Insert(datas_index, rizipara, "db_rizi");
                    // A non-empty login_openid2 binds it, login_unionid and login_face to the
                    // account, both in the returned dictionary and in db_login of the chosen
                    // database; an empty one leaves the stored values alone.
                    if(login_openid2!="")
                    {
                        loginobj["login_openid2"] = login_openid2;
                        loginobj["login_unionid"] = login_unionid;
                        loginobj["login_face"] = login_face;
                        DBHelper.DBNList[datas_index].ExecuteNonQuery($"update db_login set login_unionid=@login_unionid,login_openid2=@login_openid2,login_face=@login_face where login_id=@login_id",
                            DBHelper.CreateParameter("login_id",DbType.Int32,loginobj["login_id"]),
                            DBHelper.CreateParameter("login_openid2",DbType.String,login_openid2),
                            DBHelper.CreateParameter("login_unionid",DbType.String,login_unionid),
                            DBHelper.CreateParameter("login_face",DbType.String,login_face)
                            );
                    }
                    // An account without a session id gets a new one (a Guid in "N" form, 32 hex
                    // characters), saved through LoginOpera. Otherwise the returned data carries
                    // the existing id, so clients on the same account share it.
                    if (loginobj["login_sessionid"].ToString() == "")
                    {
                        // The id is also put into loginobj, so the returned data already carries
                        // it without a re-read.
                        string newsessionid = Guid.NewGuid().ToString("N");
                        loginobj["login_sessionid"] = newsessionid;
                        SqlDao.LoginDao.LoginOpera(datas_index, loginobj["login_id"].ToString(), true, true, newsessionid);
                    }
                    else
                    {
                        // For an existing session, LoginOpera runs with the first flag true and no
                        // new id.
                        SqlDao.LoginDao.LoginOpera(datas_index, loginobj["login_id"].ToString(), true, false, "");
                    }
                    //服务端管理员密码修改后其他地方全部修改
                    if (DBHelper.DBNH!=null && loginobj["login_type"].ToString()=="2")
                    {
                        // For a type-2 account with a hub, the same session id is written to every
                        // other database that holds this login_code, and the cache entry under
                        // each database's previous id is blanked so old sessions there stop
                        // resolving. i counts positions in DBNList, so it matches the datas_index
                        // used in cache keys.
                        int i = 0;
                        foreach (DBNHelper dbclient in DBHelper.DBNList)
                        {
                            if (datas_index == i)
                            {
                                //跳过自己
                            }
                            else
                            {
                                // OUTPUT Deleted.login_sessionid returns the id being replaced;
                                // that old id, not the new one, builds the cache key to blank. A
                                // null row means the code does not exist in that database.
                                DataRow sessionrow= dbclient.ExecuteReader($"update db_login set login_sessionid=@login_sessionid output Deleted.login_sessionid where login_code=@login_code", true,
                                    DBHelper.CreateParameter("login_code", DbType.String, loginobj["login_code"]),
                                    DBHelper.CreateParameter("login_sessionid", DbType.String, loginobj["login_sessionid"]));
                                if(sessionrow!=null)
                                {
                                    Utils.SetCache("login_" + i.ToString() + "_" + sessionrow["login_sessionid"]?.ToString(), null);
                                }
                            }
                            i++;
                        }
                    }
                    // data carries the full login row, including login_sessionid; attr carries the
                    // index picked from the hub.
                    ret.code = 0;
                    ret.msg = "登入成功";
                    ret.data = loginobj;
                    ret.attr = datas_index.ToString();
                }
                else
                {
                    // An unknown code is logged with the code in the memo, using the index
                    // resolved above (0 when the hub had no match), and it answers 1003 like a
                    // wrong password.
                    rizipara["rizi_memo"] = login_code+"用户不存在";
                    DALHelp.Insert(datas_index, rizipara, "db_rizi");
                    ret.code = 1003;
                    ret.msg = "用户不存在";
                }
                return ret;
            }
            catch(Exception ex)
            {
                // The exception goes to the system log; ret goes back with whatever code and
                // message it held at that moment.
                Log.WriteSysLog(ex.ToString());
                return ret;
            }
        }
        /// <summary>
        /// Ends a session through LoginDao.LoginOut and returns its result unchanged.
        /// </summary>
        public static bool LoginOut(int datas_index, string login_sessionid)
        {
            return SqlDao.LoginDao.LoginOut(datas_index, login_sessionid);
        }
        /// <summary>
        /// Checks a session for a back-office request and returns the login row in data on success.
        /// type 2 needs login_company 0, type 1 needs login_gys 0, and other types skip that test.
        /// Each refusal is -1 with a numbered message, except store expiry or disablement, which
        /// return 999. Exceptions become -1 with a system-error message.
        /// </summary>
        public static ReturnModel adminbaseApi(int datas_index, string store_id, string sessionid, short type = 1)
        {
            ReturnModel ret = new ReturnModel();
            try
            {
                BLLBase bllbase = new BLLBase(datas_index);
                bllbase.store_id = store_id;
                ret = bllbase.CheckUserAuthorization(sessionid);
                // loginInfo is read before the code test but is only used once the check has
                // passed.
                Dictionary<string,object> login= bllbase.loginInfo;
                if (ret.code != 0)
                {
                    return ret;
                }
                // Only types 1 and 2 have an account-kind test; any other type falls through to
                // the remaining checks.
                if (type == 2)
                {
                    if (Convert.ToInt16(login["login_company"]) != 0)
                    {
                        ret.code = -1;
                        ret.msg = "请先登陆3";
                        return ret;
                    }
                }
                else if (type == 1)
                {
                    if (Convert.ToInt16(login["login_gys"]) != 0)
                    {
                        ret.code = -1;
                        ret.msg = "请先登陆4";
                        return ret;
                    }
                }
                // login_isok 0 refuses even a valid session, so disabling an account takes effect
                // on its next request.
                if (Convert.ToInt16(login["login_isok"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "请先登陆7";
                    return ret;
                }
                // This applies only to accounts with login_company "0" and login_admin1 0 that
                // name a store_id. The store must exist and list this login as store_admin, then
                // pass the same expiry and enabled checks as Login.
                if (store_id != "" && login.Count > 0 && login["login_company"].ToString() == "0" && Convert.ToInt16(login["login_admin1"]) == 0 )
                {
                    Dictionary<string, object> storeobj = SqlDao.StoreDao.StoreByID(datas_index, store_id, true);
                    // A missing store, or a store_admin that differs from this login_id, refuses
                    // with -1.
                    if (storeobj.Count == 0 || storeobj["store_admin"].ToString() != login["login_id"].ToString())
                    {
                        ret.code = -1;
                        ret.msg = "请先登陆6";
                        return ret;
                    }
                    if (Convert.ToDateTime(storeobj["store_enddate"]) < DateTime.Now)
                    {
                        ret.code = 999;
                        ret.msg = "门店已到期，请续费后继续";
                        return ret;
                    }
                    if (Convert.ToInt16(storeobj["store_isok"]) == 0 || Convert.ToInt16(storeobj["store_ischeck"]) == 0)
                    {
                        ret.code = 999;
                        ret.msg = "门店未启用，请联系销售经理";
                        return ret;
                    }
                }
                // Idle timeout, with login_exittime in minutes. Example: opedate 09:00, exittime
                // 30 and now 09:31 refuse with -1 unless login_iskds is not "0", in which case
                // this test never times the session out. A null opedate never times out.
                int exittime = Convert.ToInt32(login["login_exittime"]);
                if (login["login_opedate"] != DBNull.Value && Convert.ToDateTime(login["login_opedate"]).AddMinutes(exittime) < DateTime.Now && login["login_iskds"].ToString()=="0")
                {
                    ret.code = -1;
                    ret.msg = "请先登陆5";
                }
                else
                {
                    ret.code = 0;
                    ret.msg = "";
                    ret.data = login;
                    // A passing check records the request through LoginOpera with both flags false
                    // and no new session id.
                    SqlDao.LoginDao.LoginOpera(datas_index, login["login_id"].ToString(), false, false, "");
                }
                return ret;
            }
            catch(Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ret.code = -1;
                ret.msg = "系统错误";
                return ret;
            }
        }
        /// <summary>
        /// First step of an SMS password reset. After the captcha check it needs an existing
        /// account (looked up with type 0), an 11-digit code starting with "1", a store on the
        /// account and a positive store_smsnumbe; then a six-digit code is cached and sent.
        /// Validation failures set only msg and leave code at ReturnModel's default, so callers
        /// tell them apart by message. SMS success gives 0 and failure gives -1.
        /// </summary>
        public static ReturnModel SendPass(int datas_index, string login_code,string checkcode, string codeid = "")
        {
            ReturnModel ret = new ReturnModel();
            try
            {
                // Same captcha rule as Login: an empty checkcode skips the check, and the
                // comparison is case-insensitive.
                string codeString = "";
                if (codeid != "")
                {
                    object objcode = Utils.GetCache(codeid);
                    if (objcode == null)
                    {
                        codeString = "";
                    }
                    else
                    {
                        codeString = objcode.ToString();
                    }
                }
                if (checkcode != "" && checkcode.ToUpper() != codeString.ToUpper())
                {
                    ret.code = 1002;
                    ret.msg = "图形验证码输入错误";
                    return ret;
                }
                // The account is looked up before the phone format test, so an unknown code
                // reports non-existence even when it is malformed.
                Dictionary<string, object> loginobj = SqlDao.LoginDao.LoginByCode(datas_index, login_code.ToString(),0);
                if (loginobj.Count == 0)
                {
                    ret.msg = "手机号不存在";
                    return ret;
                }
                // Example: "13800000000" passes, while "23800000000" or a 10-digit code fails.
                if(login_code.Substring(0,1)!="1" || login_code.Length!=11)
                {
                    ret.msg = "手机号不符合规则，无法发送";
                    return ret;
                }
                Dictionary<string, object> company = SqlDao.GestDao.CompanyById(datas_index, loginobj["login_company"].ToString(),true);
                Dictionary<string, object> store = SqlDao.StoreDao.StoreByID(datas_index, loginobj["login_store1"].ToString(),true);
                // The SMS balance is only read here; this method does not change it.
                if(store.Count ==0)
                {
                    ret.msg = "操作员没有归属门店，无法重置密码";
                    return ret;
                }
                if (Convert.ToInt32(store["store_smsnumbe"]) <= 0)
                {
                    ret.msg = "门店短信不足，发送失败";
                    return ret;
                }  
                // Both bounds have six digits, so the code is six digits as long as CreateRnd
                // stays within them.
                string fullcode = Utils.CreateRnd(100000, 999999);
                // The key uses the database index and login_id so that SendPass2 finds the code
                // from those two values; 300 is passed as the lifetime, and a later send
                // overwrites the earlier code.
                Utils.SetCache("loginsendpass_" + datas_index.ToString() + "_" + loginobj["login_id"].ToString(), fullcode, 300);
                // The bool from the sender maps to 0 or -1.
                ret.code = Sms.SmsSend.SmsYuDingSend(datas_index, loginobj["login_company"].ToString(), loginobj["login_store1"].ToString(),"0", login_code, "旺客来", "您正在修改登陆密码，验证码为 " + fullcode, 1)?0:-1;
                ret.msg = ret.code==0 ? "短信发送成功" : "短信发送失败";
                // data returns the account row so the client has the login_id that SendPass2
                // needs.
                ret.data = loginobj;
                return ret;
            }
            catch(Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ret.msg = "系统错误";
                return ret;
            }
        }
        /// <summary>
        /// Second step of the SMS reset. It checks the cached code, then stores the new encrypted
        /// password and a fresh session id in the chosen database. It also blanks the cached entry
        /// for the previous session, so existing logins must sign in again. Other databases in the
        /// hub are not touched here.
        /// </summary>
        public static ReturnModel SendPass2(int datas_index, string login_id, string vercode, string login_pass_new)
        {
            ReturnModel ret = new ReturnModel();
            try
            {
                // The key must be built exactly as in SendPass, from the same index and login_id.
                object codeStringobj = Utils.GetCache("loginsendpass_" + datas_index.ToString() + "_" + login_id);
                // This is an exact text comparison; a missing, expired or already used code gives
                // -1.
                if (codeStringobj==null || vercode!=codeStringobj.ToString())
                {
                    ret.code = -1;
                    ret.msg = "短信验证码错误";
                    return ret;
                }
                // The code is blanked before the update, so it cannot be reused even if the update
                // throws.
                Utils.SetCache("loginsendpass_" + datas_index.ToString() + "_" + login_id, null);
                string sessionid = Guid.NewGuid().ToString("N");
                // OUTPUT Deleted returns the session id being replaced, which builds the cache key
                // blanked below; a null row means login_id matched nothing.
                DataRow sessionrow = DBHelper.DBNList[datas_index].ExecuteReader("update db_login set login_pass=@login_pass,login_sessionid=@login_sessionid output Deleted.login_sessionid where login_id=@login_id", true,
                    DBHelper.CreateParameter("login_id", DbType.Int32, login_id),
                    DBHelper.CreateParameter("login_pass", DbType.String, BLLHelp.DESEncrypt(login_pass_new)),
                    DBHelper.CreateParameter("login_sessionid", DbType.String, sessionid)
                    );
                if (sessionrow != null)
                {
                    Utils.SetCache("login_" + datas_index.ToString() + "_" + sessionrow["login_sessionid"]?.ToString(), null);
                }
                ret.code = 0;
                ret.msg = "密码已成功重置";
                return ret;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ret.msg = "系统错误";
                return ret;
            }
        }
        public static WhereModel LoginWhere(Dictionary<string, object> whereObj)
        {
            WhereModel w = new WhereModel();
            StringBuilder swhere = new StringBuilder();
            if (whereObj.ContainsKey("login_company") && whereObj["login_company"].ToString() != "")
            {
                swhere.Append($" and login_company=@login_company");
                w.para.Add(DBHelper.CreateParameter("login_company", DbType.Int32, whereObj["login_company"]));
            }
            if (whereObj.ContainsKey("login_jt") && whereObj["login_jt"].ToString() != "")
            {
                swhere.Append($" and login_jt=@login_jt");
                w.para.Add(DBHelper.CreateParameter("login_jt", DbType.Int32, whereObj["login_jt"]));
            }
            if (whereObj.ContainsKey("login_store1") && whereObj["login_store1"].ToString() != "")
            {
                swhere.Append($" and login_store1=@login_store1");
                w.para.Add(DBHelper.CreateParameter("login_store1", DbType.Int32, whereObj["login_store1"]));
            }
            // The store id is wrapped in commas, "7" becoming ",7,", before the charindex search
            // in login_stores; an empty login_stores matches any store.
            if (whereObj.ContainsKey("login_store") && whereObj["login_store"].ToString() != "")
            {
                swhere.Append($" and (login_stores='' or charindex(@login_store,login_stores)>0)");
                w.para.Add(DBHelper.CreateParameter("login_store", DbType.String, "," + whereObj["login_store"].ToString() + ","));
            }
            if (whereObj.ContainsKey("login_quanxianzu") && whereObj["login_quanxianzu"].ToString() != "")
            {
                swhere.Append($" and login_quanxianzu=@login_quanxianzu");
                w.para.Add(DBHelper.CreateParameter("login_quanxianzu", DbType.Int32, whereObj["login_quanxianzu"]));
            }
            if (whereObj.ContainsKey("login_admin1") && whereObj["login_admin1"].ToString() != "")
            {
                swhere.Append($" and login_admin1=@login_admin1");
                w.para.Add(DBHelper.CreateParameter("login_admin1", DbType.Int16, whereObj["login_admin1"]));
            }
            if (whereObj.ContainsKey("login_type") && whereObj["login_type"].ToString() != "")
            {
                swhere.Append($" and login_type=@login_type");
                w.para.Add(DBHelper.CreateParameter("login_type", DbType.Int16, whereObj["login_type"]));
            }
            if (whereObj.ContainsKey("login_isok") && whereObj["login_isok"].ToString() != "")
            {
                swhere.Append($" and login_isok=@login_isok");
                w.para.Add(DBHelper.CreateParameter("login_isok", DbType.Int16, whereObj["login_isok"]));
            }
            if (whereObj.ContainsKey("login_iskds") && whereObj["login_iskds"].ToString() != "")
            {
                swhere.Append($" and login_iskds=@login_iskds");
                w.para.Add(DBHelper.CreateParameter("login_iskds", DbType.Int16, whereObj["login_iskds"]));
            }
            if (whereObj.ContainsKey("login_ismubiao") && whereObj["login_ismubiao"].ToString() != "")
            {
                swhere.Append($" and login_ismubiao=@login_ismubiao");
                w.para.Add(DBHelper.CreateParameter("login_ismubiao", DbType.Int16, whereObj["login_ismubiao"]));
            }
            // The literal ">1" selects every class above 1; any other value is an exact,
            // parameterised match.
            if (whereObj.ContainsKey("login_class") && whereObj["login_class"].ToString() != "")
            {
                if(whereObj["login_class"].ToString()==">1")
                {
                    swhere.Append($" and login_class>1");
                }
                else
                {
                    swhere.Append($" and login_class=@login_class");
                    w.para.Add(DBHelper.CreateParameter("login_class", DbType.Int16, whereObj["login_class"]));
                }
            }
            // keyfield is pasted into the SQL text, so it must pass IsSafeField; keyword always
            // stays a parameter. A non-empty keyword needs a keyfield entry, since that key is
            // read without a check.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                swhere.Append($" and charindex(@keyword,{whereObj["keyfield"].ToString()})>0");
                w.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // Every clause is longer than 5 characters, so this is true exactly when something was
            // appended. Remove(0,4) drops " and" and "where" goes in front, giving "where
            // login_x=...".
            if (swhere.Length > 5)
            {
                swhere.Remove(0, 4);
                swhere.Insert(0, "where");
            }
            w.where = swhere.ToString();
            return w;
        }
        /// <summary>
        /// Pages operators with joined store, group, company and department names. Type 2 needs bit
        /// 32768 (2^15) of login_quanxian4, type 1 the same bit of login_quanxian5; a non-zero
        /// login_adminsuper bypasses both, and other type values skip the test. orderStr is handed
        /// to PageSelectBy as given.
        /// </summary>
        public static PageModel LoginPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid,short type=1)
        {
            PageModel ret = new PageModel();
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel r = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (r.code != 0)
            {
                ret.code = r.code;
                ret.msg = r.msg;
                return ret;
            }
            if (type == 2)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian4"]) & 32768) != 32768 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }

            }
            else if (type == 1)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian5"]) & 32768) != 32768 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            // The where text keeps placeholders; its parameters travel to PageSelectBy as an
            // array.
            WhereModel w = LoginWhere(whereObj);
            string fromstr = "db_login with (nolock) left join db_quanxianzu with (nolock) on quanxianzu_id=login_quanxianzu left join db_company with (nolock) on company_id=login_company left join db_store with (nolock) on store_id=login_store1 left join db_keshi with (nolock) on keshi_id=login_keshi";
            // login_storestr shows a fixed all-stores text for an empty login_stores. Otherwise
            // STRING_SPLIT cuts the list, each piece is cast to INT, FOR XML PATH joins the
            // matching store names with commas, and STUFF removes the leading comma. Example:
            // "3,5" gives "StoreA,StoreB".
            string selectstr = "login_id,login_sessionid,login_company,login_code,login_name,login_isok,login_locksn,login_adddate,login_logindate,login_loginip,login_admin1,login_adminsuper,login_exittime,login_pagesize,login_sex,login_print1,login_print2,login_store1,login_isqt,login_isht,login_isapp,login_iskds,login_class,login_pinyin,case when login_stores='' then '所有门店' else stuff((select ','+store_name from db_store with (nolock) where store_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(login_stores, ',')) for xml path('')),1,1,'') end as login_storestr,login_openid,login_openid2,login_unionid,login_face,login_pic,login_istongzhi,login_istongzhiall,login_zhiwei,login_usetime,login_money,login_price,login_comm,login_yctz1,login_yctz2,login_yctz3,login_yudingmode,login_ismubiao,login_hebingnumbe,login_hebingtime,login_order,store_name,quanxianzu_name,company_pinpai,keshi_name";
            string primaryKey = "login_id";
            string primarySort = "";
            Dictionary<string,string> sumfield = new Dictionary<string,string>();
            // PageIndex and PageSize must be set before PageSelectBy; the page, count, rows and
            // SumInfo are read back from the helper afterwards.
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(w.where, fromstr, selectstr, orderStr, sumfield ,primaryKey, primarySort, w.para.ToArray());
            ret.code = 0;
            ret.msg = "";
            ret.page = ph.PageIndex;
            ret.count = ph.RecordCount;
            ret.list = ph.rows;
            ret.data = ph.SumInfo;
            return ret;
        }
        /// <summary>
        /// Lists operators without paging. Authorization runs unless the session id is empty and
        /// whereObj carries shouquanname with that fixed value. A whereObj type of "tongbu"
        /// switches the column list to every column of db_login; orderStr passes through unchanged.
        /// </summary>
        public static ReturnModel LoginSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel ret = new ReturnModel();
            if (sessionid != "" || (whereObj.ContainsKey("shouquanname")==false || whereObj["shouquanname"].ToString()!="cyrifen"))
            {
                BLLBase bllbase = new BLLBase(datas_index);
                ret = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginobj = bllbase.loginInfo;
                if (ret.code != 0)
                {
                    return ret;
                }
            }
            WhereModel w = LoginWhere(whereObj);
            string fromstr = "db_login with (nolock)";
            string selectstr = "login_id,login_sessionid,login_company,login_name,login_code,login_isqt,login_isht,login_isapp,login_class,login_pinyin,login_store1,login_stores,login_zhiwei,login_usetime,login_money,login_yctz1,login_yctz2,login_yctz3,login_yudingmode,login_ismubiao,login_hebingnumbe,login_hebingtime,login_fenpeiclass";
            // The "tongbu" type returns every column, including the ones this list otherwise
            // leaves out.
            if(whereObj.ContainsKey("type") && whereObj["type"].ToString()=="tongbu")
            {
                fromstr = "db_login with (nolock)";
                selectstr = "*";
            }
            ret.list = DALHelp.SelectBy(datas_index, w.where, fromstr, selectstr , orderStr, w.para.ToArray());
            ret.code = 0;
            ret.msg = "";
            return ret;
        }
        /// <summary>
        /// Returns operators whose ids appear in a comma list, in id order, with no session check.
        /// An empty list returns a fresh ReturnModel untouched. Surrounding commas are stripped, so
        /// ",3,7," becomes "3,7" before STRING_SPLIT reads it.
        /// </summary>
        public static ReturnModel LoginSelectForIds(int datas_index, string login_ids)
        {
            ReturnModel ret = new ReturnModel();
            if (login_ids == "")
            {
                return ret;
            }
            if(login_ids.StartsWith(",") && login_ids.EndsWith(","))
            {
                login_ids = login_ids.Substring(1, login_ids.Length-2);
            }
            // The id list is one parameter split on the server, so its text is never spliced into
            // SQL; each piece must cast to INT or the query fails.
            string swhere = "where login_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(@login_ids, ','))";
            string fromstr = "db_login with (nolock) left join db_quanxianzu with (nolock) on quanxianzu_id=login_quanxianzu left join db_company with (nolock) on company_id=login_company";
            string selectstr = "login_id,login_sessionid,login_company,login_store1,login_name,login_code,login_pass,login_pinyin,login_isapp,login_isok,case when login_stores='' then '所有门店' else stuff((select ','+store_name from db_store with (nolock) where store_id in (SELECT CAST(value AS INT) FROM STRING_SPLIT(login_stores, ',')) for xml path('')),1,1,'') end as login_storestr,quanxianzu_name,company_pinpai,company_pinyin";
            ret.list = DALHelp.SelectBy(datas_index, swhere, fromstr, selectstr, "order by login_id", DBHelper.CreateParameter("login_ids", DbType.String, login_ids));
            ret.code = 0;
            ret.msg = "";
            return ret;
        }
        /// <summary>
        /// Returns one db_login row by id after the session check; no permission bit is tested.
        /// </summary>
        public static ReturnModel LoginOne(int datas_index, int login_id, string sessionid)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            ret.data = BLLHelp.SelectKey(datas_index, "login_id", login_id, "db_login with (nolock)", "db_login.*");
            return ret;
        }
        /// <summary>
        /// Creates an operator. It needs bit 65536 (2^16) of login_quanxian4 (type 2) or
        /// login_quanxian5 (type 1) unless login_adminsuper is set. The code must be free in the
        /// hub (type 1 only) and locally. Missing columns get defaults, the password is encrypted,
        /// and after the insert the KDS lists, the hub mapping and the log are updated. A duplicate
        /// returns -1; a false insert returns the authorization result unchanged.
        /// </summary>
        public static ReturnModel LoginInsert(int datas_index, Dictionary<string, object> info, string sessionid, short type=1)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            if (type == 2)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian4"]) & 65536) != 65536 && Convert.ToInt16(loginobj["login_adminsuper"])==0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }

            }
            else if (type == 1)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian5"]) & 65536) != 65536 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            // The hub check covers every database and runs only for type 1 when a hub exists.
            if (type == 1 && DBHelper.DBNH !=null)
            {
                //检查是否重复
                DataRow rec=DBHelper.DBNH.ExecuteReader("select login_index from db_login where login_code=@login_code",true,DBHelper.CreateParameter("login_code", DbType.String, info["login_code"]));
                // A non-null rec means some database already holds this code. Callers with
                // login_admin1 1 are told the owning company's name, read from the database at
                // rec's index; a null company name shows a fixed platform label.
                if(rec!=null)
                {
                    ret.code = -1;
                    ret.msg = "帐号重复，操作失败";
                    if (Convert.ToInt16(loginobj["login_admin1"]) == 1)
                    {
                        string cname = DBHelper.DBNList[Convert.ToInt16(rec["login_index"])].ExecuteScalar("select company_name from db_login with (nolock) left join db_company on company_id=login_company where login_code=@login_code", DBHelper.CreateParameter("login_code", DbType.String, info["login_code"]));
                        if(cname==null)
                        {
                            cname = "运营平台";
                        }
                        ret.msg = "帐号在【"+ cname + "】中存在";
                    }
                    return ret;
                }
            }
            // The local count also receives login_type, so this check runs with or without a hub
            // and for every type.
            if (SqlDao.LoginDao.SelectLoginNumbeByInsert(datas_index, info["login_code"].ToString(),info["login_type"].ToString()) > 0)
            {
                ret.code = -1;
                ret.msg = "帐号重复，操作失败";
                if (Convert.ToInt16(loginobj["login_admin1"]) == 1)
                {
                    string cname = DBHelper.DBNList[datas_index].ExecuteScalar("select company_name from db_login with (nolock) left join db_company on company_id=login_company where login_code=@login_code",DBHelper.CreateParameter("login_code", DbType.String, info["login_code"]));
                    if (cname == null)
                    {
                        cname = "运营平台";
                    }
                    ret.msg = "帐号在【" + cname + "】中存在";
                }
                return ret;
            }
            // Without an explicit login_jt and with a company id above 0, login_jt is copied from
            // that company's company_jt, or set to 0 if the company is missing. login_company must
            // be present, because it is converted without a key check.
            if (!info.ContainsKey("login_jt") && Convert.ToInt32(info["login_company"]) > 0)
            {
                Dictionary<string, object> cobj = SqlDao.GestDao.CompanyById(datas_index, info["login_company"].ToString(),true);
                if (cobj.Count > 0)
                {
                    info["login_jt"] = cobj["company_jt"];
                }
                else
                {
                    info["login_jt"] = 0;
                }
            }
            // login_pass is required and is stored encrypted, matching the comparison in Login.
            info["login_pass"] = BLLHelp.DESEncrypt(info["login_pass"].ToString());
            // Each missing optional column gets a default so the insert has a value for it. Most
            // defaults are 0 or empty text; login_kdsmode and login_yudingmode default to 1,
            // login_printset to 3, and login_quanxianzu2 copies login_quanxianzu, which must then
            // be present.
            if (!info.ContainsKey("login_store1"))
            {
                info["login_store1"] = 0;
            }
            if (!info.ContainsKey("login_openid"))
            {
                info["login_openid"] = "";
            }
            if (!info.ContainsKey("login_openid2"))
            {
                info["login_openid2"] = "";
            }
            if (!info.ContainsKey("login_unionid"))
            {
                info["login_unionid"] = "";
            }
            if (!info.ContainsKey("login_face"))
            {
                info["login_face"] = "";
            }
            if (!info.ContainsKey("login_pic"))
            {
                info["login_pic"] = "";
            }
            if (!info.ContainsKey("login_istongzhi"))
            {
                info["login_istongzhi"] = 0;
            }
            if (!info.ContainsKey("login_istongzhiall"))
            {
                info["login_istongzhiall"] = 0;
            }
            if (!info.ContainsKey("login_istongzhiall2"))
            {
                info["login_istongzhiall2"] = 0;
            }
            if (!info.ContainsKey("login_tongzhiclass"))
            {
                info["login_tongzhiclass"] = "";
            }
            if (!info.ContainsKey("login_quanxianzu2"))
            {
                info["login_quanxianzu2"] = info["login_quanxianzu"];
            }
            if (!info.ContainsKey("login_zhiwei"))
            {
                info["login_zhiwei"] = "";
            }
            if (!info.ContainsKey("login_money"))
            {
                info["login_money"] = 0;
            }
            if (!info.ContainsKey("login_usetime"))
            {
                info["login_usetime"] = 0;
            }
            if (!info.ContainsKey("login_price"))
            {
                info["login_price"] = 0;
            }
            if (!info.ContainsKey("login_comm"))
            {
                info["login_comm"] = 0;
            }
            if (!info.ContainsKey("login_yctz1"))
            {
                info["login_yctz1"] = 0;
            }
            if (!info.ContainsKey("login_yctz2"))
            {
                info["login_yctz2"] = 0;
            }
            if (!info.ContainsKey("login_yctz3"))
            {
                info["login_yctz3"] = 0;
            }
            if (!info.ContainsKey("login_persons"))
            {
                info["login_persons"] = "";
            }
            if (!info.ContainsKey("login_iskds"))
            {
                info["login_iskds"] = 0;
            }
            if (!info.ContainsKey("login_gongxus"))
            {
                info["login_gongxus"] = "";
            }
            if (!info.ContainsKey("login_print"))
            {
                info["login_print"] = 0;
            }
            if (!info.ContainsKey("login_kdsmode"))
            {
                info["login_kdsmode"] = 1;
            }
            if (!info.ContainsKey("login_kdsset"))
            {
                info["login_kdsset"] = "";
            }
            if (!info.ContainsKey("login_yudingmode"))
            {
                info["login_yudingmode"] = 1;
            }
            if (!info.ContainsKey("login_ismubiao"))
            {
                info["login_ismubiao"] = 0;
            }
            if (!info.ContainsKey("login_hebingnumbe"))
            {
                info["login_hebingnumbe"] = 0;
            }
            if (!info.ContainsKey("login_hebingtime"))
            {
                info["login_hebingtime"] = 0;
            }
            if (!info.ContainsKey("login_saletype"))
            {
                info["login_saletype"] = "";
            }
            if (!info.ContainsKey("login_areas"))
            {
                info["login_areas"] = "";
            }
            if (!info.ContainsKey("login_kds"))
            {
                info["login_kds"] = "";
            }
            if (!info.ContainsKey("login_order"))
            {
                info["login_order"] = 0;
            }
            if (!info.ContainsKey("login_print3"))
            {
                info["login_print3"] = 0;
            }
            if (!info.ContainsKey("login_printset"))
            {
                info["login_printset"] = 3;
            }
            if (!info.ContainsKey("login_fenpeiclass"))
            {
                info["login_fenpeiclass"] = "";
            }
            // The follow-up work below runs only after a true insert.
            if (DALHelp.Insert(datas_index, info, "db_login"))
            {
                // A new KDS account re-runs both KDS login lists for its store with false as the
                // last argument, the same calls used after delete and update.
                if(info["login_iskds"].ToString()=="1")
                {
                    string store_id = info["login_store1"].ToString();
                    SqlDao.KdsDao.SelectloginList(datas_index, store_id, false);
                    SqlDao.KdsDao.SelecttvloginList(datas_index, store_id, false);
                }
                // The hub row is added only if this code is not yet mapped to this index, so
                // repeating the insert does not duplicate it.
                if (DBHelper.DBNH!=null)
                {
                    DataRow rec = DBHelper.DBNH.ExecuteReader("select login_index from db_login where login_code=@login_code and login_index=@login_index", true, DBHelper.CreateParameter("login_code", DbType.String, info["login_code"]), DBHelper.CreateParameter("login_index", DbType.Int16, datas_index));
                    if(rec ==null)
                    {
                        DBHelper.DBNH.ExecuteNonQuery("insert into db_login(login_index,login_code) values(@login_index, @login_code)", DBHelper.CreateParameter("login_index", DbType.Int16, datas_index), DBHelper.CreateParameter("login_code", DbType.String, info["login_code"]));
                    }
                }
                ret.code = 0;
                ret.msg = "操作成功";
                // The log row uses the new account's company but the caller's login and store.
                if (loginobj.Count > 0)
                {
                    RiziInsert(datas_index, type, info["login_company"].ToString(), loginobj["login_id"].ToString(), "添加操作员 " + info["login_name"].ToString(), "操作员", loginobj["login_store1"].ToString());
                }
            }
            return ret;
        }
        /// <summary>
        /// Deletes an operator given bit 262144 (2^18) of login_quanxian4 or login_quanxian5,
        /// unless login_adminsuper is set. The row is read first because its session id, store, KDS
        /// flag and code are needed after it is gone. Clean-up then blanks the cached session,
        /// refreshes the KDS lists, removes the hub mapping for this index and writes a log row. A
        /// false delete returns the authorization result unchanged.
        /// </summary>
        public static ReturnModel LoginDelete(int datas_index, string login_id, string sessionid, short type = 1)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            if (type == 2)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian4"]) & 262144) != 262144 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }

            }
            else if (type == 1)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian5"]) & 262144) != 262144 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            Dictionary<string, object> loginobj2 = DALHelp.SelectKey(datas_index, "login_id", login_id, "db_login with (nolock)", "login_name,login_company,login_store1,login_iskds,login_sessionid,login_code");
            if (DALHelp.Delete(datas_index, "login_id", login_id, "db_login"))
            {
                // This uses the session id read before the delete, since the row no longer exists.
                Utils.SetCache("login_" + datas_index.ToString() + "_" + loginobj2["login_sessionid"].ToString(), null);
                if (loginobj2["login_iskds"].ToString() == "1")
                {
                    string store_id = loginobj2["login_store1"].ToString();
                    SqlDao.KdsDao.SelectloginList(datas_index, store_id, false);
                    SqlDao.KdsDao.SelecttvloginList(datas_index, store_id, false);
                }
                if (DBHelper.DBNH != null)
                {
                    // Only the mapping for this index is removed; the same code under other
                    // indexes stays.
                    DBHelper.DBNH.ExecuteNonQuery("delete from db_login where login_code=@login_code and login_index=@login_index", DBHelper.CreateParameter("login_code", DbType.String, loginobj2["login_code"]), DBHelper.CreateParameter("login_index", DbType.Int16, datas_index));
                }
                ret.code = 0;
                ret.msg = "操作成功";
                if (loginobj.Count >0 && loginobj2.Count > 0)
                {
                    RiziInsert(datas_index, type, loginobj2["login_company"].ToString(), loginobj["login_id"].ToString(), "删除操作员 " + loginobj2["login_name"].ToString(), "操作员", loginobj["login_store1"].ToString());
                }
            }
            return ret;
        }
        /// <summary>
        /// Updates an operator given bit 131072 (2^17) of login_quanxian4 or login_quanxian5,
        /// unless login_adminsuper is set. A new password is encrypted and brings a new session id.
        /// The account must exist, and a changed code must be free in the hub (type 1) and locally.
        /// After the update, the session cache, KDS lists, hub mapping and log are brought in line.
        /// info must carry login_id.
        /// </summary>
        public static ReturnModel LoginUpdate(int datas_index, Dictionary<string, object> info, string sessionid, short type = 1)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            if (type == 2)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian4"]) & 131072) != 131072 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }

            }
            else if (type == 1)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian5"]) & 131072) != 131072 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            // This is read before the update: the old session id, code, store and KDS flag drive
            // the clean-up once the row has changed.
            Dictionary<string, object> loginobj2 = DALHelp.SelectKey(datas_index, "login_id", info["login_id"].ToString(), "db_login with (nolock)", "login_name,login_company,login_store1,login_iskds,login_sessionid,login_code");
            // A password change always replaces the session id, which ends every session that used
            // the old one.
            if (info.ContainsKey("login_pass"))
            {
                info["login_pass"] = BLLHelp.DESEncrypt(info["login_pass"].ToString());
                info["login_sessionid"] = Guid.NewGuid().ToString("N");
                // For type 2 with a hub, the new session id is also written to every other
                // database holding the old login_code, and each previous cached session there is
                // blanked. i tracks the list position to match the cache-key indexes, and the
                // current database is skipped.
                if (DBHelper.DBNH != null && type==2) {
                    int i = 0;
                    foreach (DBNHelper dbclient in DBHelper.DBNList)
                    {
                        if (datas_index == i)
                        {
                            //跳过自己
                        }
                        else
                        {
                            DataRow sessionrow = dbclient.ExecuteReader($"update db_login set login_sessionid=@login_sessionid output Deleted.login_sessionid where login_code=@login_code", true,
                                DBHelper.CreateParameter("login_code", DbType.String, loginobj2["login_code"]),
                                DBHelper.CreateParameter("login_sessionid", DbType.String, info["login_sessionid"]));
                            if (sessionrow != null)
                            {
                                Utils.SetCache("login_" + i.ToString() + "_" + sessionrow["login_sessionid"]?.ToString(), null);
                            }
                        }
                        i++;
                    }
                }
            }
            // Confirms that the row exists and supplies login_type for the local duplicate test
            // below.
            Dictionary<string, object> info2 = SqlDao.LoginDao.LoginById(datas_index, info["login_id"].ToString());
            if (info2.Count == 0)
            {
                ret.code = -1;
                ret.msg = "用户不存在，操作失败";
                return ret;
            }
            // This runs only when the code is in info. The hub must not map the code to any other
            // index, and locally no other login_id may hold it. Callers with login_admin1 1 get
            // the owning company's name.
            if (info.ContainsKey("login_code") && type == 1 && DBHelper.DBNH != null) {
                //检查是否重复
                DataRow rec = DBHelper.DBNH.ExecuteReader("select login_index from db_login where login_code=@login_code and login_index<>@login_index", true, DBHelper.CreateParameter("login_code", DbType.String, info["login_code"]), DBHelper.CreateParameter("login_index", DbType.Int16, datas_index));
                if (rec != null)
                {
                    ret.code = -1;
                    ret.msg = "帐号重复，操作失败";
                    if (Convert.ToInt16(loginobj["login_admin1"]) == 1)
                    {
                        string cname = DBHelper.DBNList[Convert.ToInt16(rec["login_index"])].ExecuteScalar("select company_name from db_login with (nolock) left join db_company on company_id=login_company where login_code=@login_code", DBHelper.CreateParameter("login_code", DbType.String, info["login_code"]));
                        if (cname == null)
                        {
                            cname = "运营平台";
                        }
                        ret.msg = "帐号在【" + cname + "】中存在";
                    }
                    return ret;
                }
            } 
            if (info.ContainsKey("login_code") && SqlDao.LoginDao.SelectLoginNumbeByUpdate(datas_index, info["login_id"].ToString(), info["login_code"].ToString(),info2["login_type"].ToString())>0)
            {
                ret.code = -1;
                ret.msg = "帐号重复，操作失败";
                if (Convert.ToInt16(loginobj["login_admin1"]) == 1)
                {
                    // Excludes the edited login itself, so the company found belongs to the other
                    // holder of the code.
                    string cname = DBHelper.DBNList[datas_index].ExecuteScalar("select company_name from db_login with (nolock) left join db_company on company_id=login_company where login_id<>@login_id and login_code=@login_code", DBHelper.CreateParameter("login_id", DbType.Int32, info["login_id"]), DBHelper.CreateParameter("login_code", DbType.String, info["login_code"]));
                    if (cname == null)
                    {
                        cname = "运营平台";
                    }
                    ret.msg = "帐号在【" + cname + "】中存在";
                }
                return ret;
            }
            // With a password change, the old session's cache entry is blanked because the row now
            // has a new id. Otherwise LoginBySessionId is called with the old id and false, the
            // same call LoginUpdates uses after a batch update.
            if (DALHelp.Update(datas_index, info, "db_login", "login_id"))
            {
                if (info.ContainsKey("login_pass"))
                {
                    //会话已换新: 旧会话的缓存作废
                    Utils.SetCache("login_" + datas_index.ToString() + "_" + loginobj2["login_sessionid"].ToString(), null);
                }
                else
                {
                    SqlDao.LoginDao.LoginBySessionId(datas_index, loginobj2["login_sessionid"].ToString(), "", false);
                }
                // KDS lists are rebuilt when the account was or now is a KDS account; a store
                // change rebuilds the new store's lists as well.
                if (loginobj2["login_iskds"].ToString() == "1" || (info.ContainsKey("login_iskds") && info["login_iskds"].ToString() == "1"))
                {
                    string store_id = loginobj2["login_store1"].ToString();
                    SqlDao.KdsDao.SelectloginList(datas_index, store_id, false);
                    SqlDao.KdsDao.SelecttvloginList(datas_index, store_id, false);
                    if (info.ContainsKey("login_store1") && info["login_store1"].ToString() != store_id)
                    {
                        //如果更换门店，更换后的门店也要缓存
                        SqlDao.KdsDao.SelectloginList(datas_index, info["login_store1"].ToString(), false);
                        SqlDao.KdsDao.SelecttvloginList(datas_index, info["login_store1"].ToString(), false);
                    }
                }
                // The hub mapping is renamed only when the code actually changed, and only for
                // this index.
                if(DBHelper.DBNH!=null && info.ContainsKey("login_code") && info["login_code"].ToString() != loginobj2["login_code"].ToString())
                {
                    DBHelper.DBNH.ExecuteNonQuery($"update db_login set login_code=@login_code where login_code=@login_code_old and login_index=@login_index",
                                    DBHelper.CreateParameter("login_code", DbType.String, info["login_code"]),
                                    DBHelper.CreateParameter("login_code_old", DbType.String, loginobj2["login_code"]),
                                    DBHelper.CreateParameter("login_index", DbType.Int16, datas_index)
                                    );
                }
                ret.code = 0;
                ret.msg = "操作成功";
                if (loginobj.Count > 0 && loginobj2.Count > 0)
                {
                    // The logged name is the new one when info carries login_name, otherwise the
                    // stored one.
                    RiziInsert(datas_index, type, loginobj2["login_company"].ToString(), loginobj["login_id"].ToString(), "修改操作员 " + (info.ContainsKey("login_name") ? info["login_name"] : loginobj2["login_name"]).ToString(), "操作员", loginobj["login_store1"].ToString());
                }
            }
            else
            {
                ret.code = -1;
                ret.msg = "操作失败";
            }
            return ret;
        }
        /// <summary>
        /// Batch-updates db_login rows, each keyed by its login_id. A non-empty session id must
        /// authorize, an empty one skips the check, and no permission bit is tested. When any row
        /// changes, every listed account's current session id is read back and passed to
        /// LoginBySessionId with false.
        /// </summary>
        public static ReturnModel LoginUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            ReturnModel ret = new ReturnModel();
            Dictionary<string, object> loginobj = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                ret = bllbase.CheckUserAuthorization(sessionid);
                loginobj = bllbase.loginInfo;
                if (ret.code != 0)
                {
                    return ret;
                }
            }
            // Updates returns the number of changed rows, and 0 counts as failure.
            if (DALHelp.Updates(datas_index, list, "db_login", "login_id")>0)
            {
                foreach (Dictionary<string, object> info in list)
                {
                    // ExecuteScalar gives null when the id has no row, and then the session step
                    // is skipped.
                    string sessionStr = DBHelper.DBNList[datas_index].ExecuteScalar($"select login_sessionid from db_login with (nolock) where login_id=@login_id", DBHelper.CreateParameter("login_id", DbType.Int32, info["login_id"]));
                    if (sessionStr != null)
                    {
                        SqlDao.LoginDao.LoginBySessionId(datas_index, sessionStr, "", false);
                    }
                }
                ret.code = 0;
                ret.msg = "操作成功";
            }
            else
            {
                ret.code = -1;
                ret.msg = "操作失败";
            }
            return ret;
        }
        /// <summary>
        /// Lets the signed-in operator edit their own row. login_id is forced from the session, so
        /// info cannot target another account. A new password is encrypted together with a new
        /// session id, and login_passold, when present, must match the stored password. ret.data
        /// returns the session's row, and after a successful update the caller's cached session is
        /// blanked.
        /// </summary>
        public static ReturnModel MyInfoUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            info["login_id"] = loginobj["login_id"];
            Dictionary<string, object> loginobj2 = DALHelp.SelectKey(datas_index, "login_id", info["login_id"].ToString(), "db_login with (nolock)", "login_type,login_code");
            // Generated on every call but used only when login_pass is present.
            string newsessionid = Guid.NewGuid().ToString("N");
            if (info.ContainsKey("login_pass"))
            {
                info["login_pass"] = BLLHelp.DESEncrypt(info["login_pass"].ToString());
                info["login_sessionid"] = newsessionid;
            }
            // Reads the row behind the current session; an empty result refuses with -1 before
            // anything is written.
            Dictionary<string, object> info2 = SqlDao.LoginDao.LoginBySessionId(datas_index, sessionid, "", true);
            if (info2.Count == 0)
            {
                ret.code = -1;
                ret.msg = "用户不存在，操作失败";
                return ret;
            }
            // The old-password test runs only when login_passold is supplied; the encrypted input
            // must equal the stored text.
            if (info.ContainsKey("login_passold"))
            {
                if (BLLHelp.DESEncrypt(info["login_passold"].ToString()) != info2["login_pass"].ToString())
                {
                    ret.code = -1;
                    ret.msg = "原密码错误，操作失败";
                    return ret;
                }
                // Removed so that it is not passed to DALHelp.Update as a column value.
                info.Remove("login_passold");
                // The returned row is patched with the encrypted password and the new session id,
                // so the client can continue with the new session.
                if (info.ContainsKey("login_pass"))
                {
                    info2["login_pass"] = info["login_pass"];
                    info2["login_sessionid"] = newsessionid;
                }
            }
            //修改当前session
            ret.data = info2;
            // Only a true update spreads the session id and blanks the cache; a false one returns
            // -1 with data already set.
            if (DALHelp.Update(datas_index, info, "db_login", "login_id"))
            {
                //密码更改服务端场景下会修改所有门店
                if (info.ContainsKey("login_pass"))
                {
                    // Same spreading as in Login for type-2 accounts: other databases holding this
                    // login_code get the new session id, and their old cached sessions are
                    // blanked.
                    if (DBHelper.DBNH != null && loginobj2["login_type"].ToString() == "2")
                    {
                        int i = 0;
                        foreach (DBNHelper dbclient in DBHelper.DBNList)
                        {
                            if (datas_index == i)
                            {
                                //跳过自己
                            }
                            else
                            {
                                DataRow sessionrow = dbclient.ExecuteReader($"update db_login set login_sessionid=@login_sessionid output Deleted.login_sessionid where login_code=@login_code", true,
                                    DBHelper.CreateParameter("login_code", DbType.String, loginobj2["login_code"]),
                                    DBHelper.CreateParameter("login_sessionid", DbType.String, info["login_sessionid"]));
                                if (sessionrow != null)
                                {
                                    Utils.SetCache("login_" + i.ToString() + "_" + sessionrow["login_sessionid"]?.ToString(), null);
                                }
                            }
                            i++;
                        }
                    }
                }
                // Blanked on every successful update, password or not, so the next request does
                // not find the old cached row.
                Utils.SetCache("login_" + datas_index.ToString() + "_" +  sessionid, null);
                ret.code = 0;
                ret.msg = "操作成功";
            }
            else
            {
                ret.code = -1;
                ret.msg = "操作失败";
            }
            return ret;
        }
        /// <summary>
        /// Moves value between two accounts: money_login pays from its login_money, and
        /// money_logind receives usetime. info must carry money_login, money_logind, money_usetime,
        /// money_money and money_feiyong. A price above the payer's balance either banks an online
        /// fee into the balance (paytype "online" with a fee above 0) or is refused. Otherwise a
        /// money record and the db_login change are written in one transaction.
        /// </summary>
        public static ReturnModel UsetimeInsert(int datas_index,Dictionary<string, object> info,string paytype)
        {
            ReturnModel ret = new ReturnModel();
            // This is the payer; its login_money is the balance tested below.
            Dictionary<string, object> loginobj = SqlDao.LoginDao.LoginById(datas_index, info["money_login"].ToString());
            if (loginobj.Count == 0)
            {
                ret.code = -1;
                ret.msg = "操作员不存在";
                return ret;
            }
            // This is the receiver; its login_usetime is the base for money_usetimey.
            Dictionary<string, object> loginobj2 = SqlDao.LoginDao.LoginById(datas_index, info["money_logind"].ToString());
            if (loginobj2.Count == 0)
            {
                ret.code = -1;
                ret.msg = "代理商不存在";
                return ret;
            }
            int member_usetime = Convert.ToInt32(loginobj2["login_usetime"]);
            decimal member_money = Convert.ToDecimal(loginobj["login_money"]);
            int money_usetime =Convert.ToInt32(info["money_usetime"]);
            decimal money_money = Convert.ToDecimal(info["money_money"]);
            decimal money_feiyong = Convert.ToDecimal(info["money_feiyong"]);
            //充值课服余额不足，使用支付部分
            if (money_money > 0 && member_money < money_money)
            {
                // Shortfall path: with an online fee, the fee is recorded as a balance credit and
                // added to the payer's login_money, and the result is code 0. Example: balance 20,
                // price 30 and fee 15 give a record of 15 with moneyy 35, and the balance becomes
                // 35.
                if (money_feiyong > 0 && paytype == "online")
                {
                    Dictionary<string, object> moneyObj = new Dictionary<string, object>();
                    moneyObj["money_company"] = 0;
                    moneyObj["money_store"] = 0;
                    moneyObj["money_bianhao"] = Utils.CreateID;
                    moneyObj["money_bianhaothree"] = info.ContainsKey("money_bianhaothree") ? info["money_bianhaothree"] : "";
                    moneyObj["money_usetime"] = 0;
                    moneyObj["money_money"] = money_feiyong;
                    moneyObj["money_moneyy"] = member_money + money_feiyong;
                    moneyObj["money_feiyong"] = 0;
                    moneyObj["money_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
                    moneyObj["money_paydate"] = moneyObj["money_adddate"];
                    moneyObj["money_statu"] = 1;
                    moneyObj["money_class"] = "佣金";
                    moneyObj["money_login"] = info["money_login"];
                    moneyObj["money_logind"] = info["money_login"];
                    moneyObj["money_fapiao"] = 0;
                    moneyObj["money_memo"] = "总余额不足以支付，在线支付部分转存入余额";
                    // MoneyInsert and the balance update share tspara, so both commit or both roll
                    // back.
                    TSHelper tspara =new TSHelper(datas_index);
                    try
                    {
                        MoneyBLL.MoneyInsert(datas_index, moneyObj, tspara);
                        tspara.ExecuteNonQuery("update db_login set login_money=login_money+@login_money where login_id=@login_id",
                            DBHelper.CreateParameter("login_id", DbType.Int32, info["money_login"]),
                            DBHelper.CreateParameter("login_money", DbType.Decimal, money_feiyong)
                            );
                        // Commit happens before the success result; an exception anywhere above
                        // rolls back both writes.
                        tspara.TSCommit();
                        ret.code = 0;
                        ret.msg = "操作成功";
                        return ret;
                    }
                    catch(Exception ex)
                    {
                        Log.WriteSysLog(ex.ToString());
                        tspara.TSRollback();
                        ret.code = -1;
                        ret.msg = "系统错误";
                        return ret;
                    }
                }
                else
                {
                    // Without an online fee, the shortfall is refused with -1 and nothing is
                    // written.
                    ret.code = -1;
                    ret.msg = "余额不足！";
                    return ret;
                }
            }
            else
            {
                // Normal path: the stored amount is negative, and the after-values are projected.
                // Example: balance 100, price 30 and usetime 10 on a receiver holding 50 give
                // money_money -30, money_moneyy 70 and money_usetimey 60. money_adddate must be
                // present, because it is copied to money_paydate.
                info["money_money"] = -money_money;
                info["money_moneyy"] = member_money - money_money;
                info["money_usetimey"] = member_usetime + money_usetime;
                if (!info.ContainsKey("money_bianhao"))
                {
                    info["money_bianhao"] = Utils.CreateID;
                }
                info["money_paydate"] = info["money_adddate"];
                TSHelper tspara = new TSHelper(datas_index);
                try
                {
                    MoneyBLL.MoneyInsert(datas_index, info, tspara);
                    // Both column changes are relative to the stored values, so concurrent updates
                    // add up rather than overwrite each other.
                    tspara.ExecuteNonQuery("update db_login set login_usetime=login_usetime+@login_usetime,login_money=login_money-@login_money where login_id=@login_id",
                        DBHelper.CreateParameter("login_id", DbType.Int32, info["money_logind"]),
                        DBHelper.CreateParameter("login_usetime", DbType.Int32, money_usetime),
                        DBHelper.CreateParameter("login_money", DbType.Decimal, money_money)
                        );
                    tspara.TSCommit();
                    ret.code = 0;
                    ret.msg = "操作成功";
                    return ret;
                }
                catch (Exception ex)
                {
                    Log.WriteSysLog(ex.ToString());
                    tspara.TSRollback();
                    ret.code = -1;
                    ret.msg = "系统错误";
                    return ret;
                }
            }
        }

        /// <summary>
        /// quanxianzu_company "-1" lists only rows with company -1, "0" only rows with company 0,
        /// and any other id lists that company's rows plus the -1 rows. jt and a name substring
        /// narrow the result further, and the leading " and" becomes "where" as in LoginWhere.
        /// </summary>
        public static WhereModel QuanxianzuWhere(Dictionary<string, object> whereObj)
        {
            WhereModel w = new WhereModel();
            StringBuilder swhere = new StringBuilder();
            //权限组特殊处理，admin升级使用-1可以看到所有
            if (whereObj.ContainsKey("quanxianzu_company") && whereObj["quanxianzu_company"].ToString() != "")
            {
                if(whereObj["quanxianzu_company"].ToString() == "-1")
                {
                    swhere.Append($" and quanxianzu_company=-1");
                }
                else if (whereObj["quanxianzu_company"].ToString() == "0")
                {
                    swhere.Append($" and quanxianzu_company=0");
                }
                else
                {
                    swhere.Append($" and (quanxianzu_company=-1 or quanxianzu_company=@quanxianzu_company)");
                    w.para.Add(DBHelper.CreateParameter("quanxianzu_company", DbType.Int32, whereObj["quanxianzu_company"]));
                }
            }
            if (whereObj.ContainsKey("quanxianzu_jt") && whereObj["quanxianzu_jt"].ToString() != "")
            {
                swhere.Append($" and quanxianzu_jt=@quanxianzu_jt");
                w.para.Add(DBHelper.CreateParameter("quanxianzu_jt", DbType.Int32, whereObj["quanxianzu_jt"]));
            }
            if (whereObj.ContainsKey("quanxianzu_name") && whereObj["quanxianzu_name"].ToString() != "")
            {
                swhere.Append($" and charindex(@quanxianzu_name,quanxianzu_name)>0");
                w.para.Add(DBHelper.CreateParameter("quanxianzu_name", DbType.String, whereObj["quanxianzu_name"]));
            }
            if (swhere.Length > 5)
            {
                swhere.Remove(0, 4);
                swhere.Insert(0, "where");
            }
            w.where = swhere.ToString();
            return w;
        }
        /// <summary>
        /// Pages permission groups. Type 2 needs bit 524288 (2^19) of login_quanxian4; every other
        /// type, not only 1, needs it in login_quanxian5; login_adminsuper bypasses both.
        /// </summary>
        public static PageModel QuanxianzuPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid, short type = 1)
        {
            PageModel ret = new PageModel();
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel r = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (r.code != 0)
            {
                ret.code = r.code;
                ret.msg = r.msg;
                return ret;
            }
            if (type == 2)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian4"]) & 524288) != 524288 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }

            }
            else
            {
                if ((Convert.ToInt64(loginobj["login_quanxian5"]) & 524288) != 524288 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            WhereModel w = QuanxianzuWhere(whereObj);
            string fromstr = "db_quanxianzu with (nolock)";
            string selectstr = "quanxianzu_id,quanxianzu_name,quanxianzu_company";
            string primaryKey = "quanxianzu_id";
            string primarySort = "";
            Dictionary<string, string> sumfield = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(w.where, fromstr, selectstr, orderStr, sumfield, primaryKey, primarySort, w.para.ToArray());
            ret.code = 0;
            ret.msg = "";
            ret.page = ph.PageIndex;
            ret.count = ph.RecordCount;
            ret.list = ph.rows;
            ret.data = ph.SumInfo;
            return ret;
        }
        /// <summary>
        /// Lists groups after the session check with no permission bit; the result keeps the code
        /// and message from CheckUserAuthorization.
        /// </summary>
        public static ReturnModel QuanxianzuSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            WhereModel w = QuanxianzuWhere(whereObj);
            string fromstr = "db_quanxianzu with (nolock)";
            string selectstr = "quanxianzu_id,quanxianzu_name,quanxianzu_company";
            ret.list = DALHelp.SelectBy(datas_index, w.where, fromstr, selectstr, orderStr, w.para.ToArray());
            return ret;
        }
        /// <summary>
        /// Returns every column of one group, guarded by the same 524288 bit as the page view.
        /// </summary>
        public static ReturnModel QuanxianzuOne(int datas_index, int quanxianzu_id, string sessionid, short type = 1)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            if (type == 2)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian4"]) & 524288) != 524288 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            else
            {
                if ((Convert.ToInt64(loginobj["login_quanxian5"]) & 524288) != 524288 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            ret.data = BLLHelp.SelectKey(datas_index, "quanxianzu_id", quanxianzu_id, "db_quanxianzu with (nolock)", "*");
            return ret;
        }
        /// <summary>
        /// Adds a group given bit 1048576 (2^20). Like LoginInsert, it inherits quanxianzu_jt from
        /// the company when the key is absent and the company id is above 0. A false insert returns
        /// the authorization result unchanged.
        /// </summary>
        public static ReturnModel QuanxianzuInsert(int datas_index, Dictionary<string, object> info, string sessionid, short type = 1)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            if (type == 2)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian4"]) & 1048576) != 1048576 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            else
            {
                if ((Convert.ToInt64(loginobj["login_quanxian5"]) & 1048576) != 1048576 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            if (!info.ContainsKey("quanxianzu_jt") && Convert.ToInt32(info["quanxianzu_company"]) > 0)
            {
                Dictionary<string, object> cobj = SqlDao.GestDao.CompanyById(datas_index, info["quanxianzu_company"].ToString(), true);
                if (cobj.Count > 0)
                {
                    info["quanxianzu_jt"] = cobj["company_jt"];
                }
                else
                {
                    info["quanxianzu_jt"] = 0;
                }
            }
            if (DALHelp.Insert(datas_index, info, "db_quanxianzu"))
            {
                ret.code = 0;
                ret.msg = "操作成功";
                if (loginobj.Count > 0)
                {
                    RiziInsert(datas_index, type, info["quanxianzu_company"].ToString(), loginobj["login_id"].ToString(), "添加权限组 " + info["quanxianzu_name"].ToString(), "权限组", loginobj["login_store1"].ToString());
                }
            }
            return ret;
        }
        /// <summary>
        /// Deletes a group given bit 4194304 (2^22). In one transaction the group row is removed
        /// and every operator pointing at it through login_quanxianzu or login_quanxianzu2 is reset
        /// to 0. The cached sessions of the first set are blanked; the commit follows, then the log
        /// row.
        /// </summary>
        public static ReturnModel QuanxianzuDelete(int datas_index, int quanxianzu_id, string sessionid, short type = 1)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            if (type == 2)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian4"]) & 4194304) != 4194304 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            else
            {
                if ((Convert.ToInt64(loginobj["login_quanxian5"]) & 4194304) != 4194304 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            // The group's name and company are read before the delete, for the log message.
            Dictionary<string, object> quanxianobj2 = DALHelp.SelectKey(datas_index, "quanxianzu_id", quanxianzu_id, "db_quanxianzu with (nolock)", "quanxianzu_name,quanxianzu_company");
            // One transaction covers the delete and both resets, so a failure leaves the group and
            // its links in place.
            TSHelper tspara = new TSHelper(datas_index);
            try
            {
                tspara.Delete("quanxianzu_id", quanxianzu_id, "db_quanxianzu");
                // OUTPUT inserted.login_sessionid returns the session id of each reset operator,
                // which gives the cache keys to blank. Accounts linked only through
                // login_quanxianzu2 are reset, but their cache is left as it is.
                List<Dictionary<string, object>> loginlist = tspara.Selects("update db_login set login_quanxianzu=0 output inserted.login_sessionid where login_quanxianzu=@login_quanxianzu", DBHelper.CreateParameter("login_quanxianzu", DbType.Int32, quanxianzu_id));
                tspara.ExecuteNonQuery($"update db_login set login_quanxianzu2=0 where login_quanxianzu2=@login_quanxianzu2",
                    DBHelper.CreateParameter("login_quanxianzu2", DbType.Int32, quanxianzu_id));
                //登陆信息需要修改，此状态下强制退出了,下一次访问的时候会强制更新token
                foreach (Dictionary<string, object> linfo in loginlist)
                {
                    object logincobj = Utils.GetCache("login_" + datas_index.ToString() + "_" + linfo["login_sessionid"].ToString());
                    if (logincobj != null)
                    {
                        Dictionary<string, object> login2cobj = (Dictionary<string, object>)logincobj;
                        Utils.SetCache("login_" + datas_index.ToString() + "_" + linfo["login_sessionid"].ToString(), null);
                    }
                }
                tspara.TSCommit();
                ret.code = 0;
                ret.msg = "操作成功";
                if (loginobj.Count > 0 && quanxianobj2.Count > 0)
                {
                    RiziInsert(datas_index, type, quanxianobj2["quanxianzu_company"].ToString(), loginobj["login_id"].ToString(), "删除权限组 " + quanxianobj2["quanxianzu_name"].ToString(), "权限组", loginobj["login_store1"].ToString());
                }
                return ret;
            }
            catch(Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tspara.TSRollback();
                ret.code = -1;
                ret.msg = "系统错误";
                return ret;
            }
        }
        /// <summary>
        /// Updates a group given bit 2097152 (2^21). Sessions of the group's operators are read
        /// before the update. Afterwards each cached login is patched in place with the ten
        /// quanxianzu_quanxian values and stored back, so live sessions see the new rights without
        /// signing in again. info must carry quanxianzu_id, and all ten of those keys whenever any
        /// member is cached.
        /// </summary>
        public static ReturnModel QuanxianzuUpdate(int datas_index, Dictionary<string, object> info, string sessionid, short type = 1)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            if (type == 2)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian4"]) & 2097152) != 2097152 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            else
            {
                if ((Convert.ToInt64(loginobj["login_quanxian5"]) & 2097152) != 2097152 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            // Read before the update; only members linked through login_quanxianzu are covered.
            List<Dictionary<string, object>> loginlist = DALHelp.Selects(datas_index, "select login_sessionid from db_login with (nolock) where login_quanxianzu=@login_quanxianzu", DBHelper.CreateParameter("login_quanxianzu", DbType.Int32, info["quanxianzu_id"]));
            Dictionary<string, object> quanxianobj2 = DALHelp.SelectKey(datas_index, "quanxianzu_id", info["quanxianzu_id"].ToString(), "db_quanxianzu with (nolock)", "quanxianzu_name,quanxianzu_company");
            if (DALHelp.Update(datas_index, info, "db_quanxianzu", "quanxianzu_id"))
            {
                //登陆信息需要修改，此状态下强制退出了,下一次访问的时候会强制更新token
                foreach (Dictionary<string, object> linfo in loginlist)
                {
                    object logincobj = Utils.GetCache("login_" + datas_index.ToString() + "_" + linfo["login_sessionid"].ToString());
                    if (logincobj != null)
                    {
                        Dictionary<string, object> login2cobj = (Dictionary<string, object>)logincobj;
                        // The cached dictionary is changed in place and then stored again under
                        // the same key.
                        login2cobj["login_quanxian"] = info["quanxianzu_quanxian"];
                        login2cobj["login_quanxian2"] = info["quanxianzu_quanxian2"];
                        login2cobj["login_quanxian3"] = info["quanxianzu_quanxian3"];
                        login2cobj["login_quanxian4"] = info["quanxianzu_quanxian4"];
                        login2cobj["login_quanxian5"] = info["quanxianzu_quanxian5"];
                        login2cobj["login_quanxian6"] = info["quanxianzu_quanxian6"];
                        login2cobj["login_quanxian7"] = info["quanxianzu_quanxian7"];
                        login2cobj["login_quanxian8"] = info["quanxianzu_quanxian8"];
                        login2cobj["login_quanxian9"] = info["quanxianzu_quanxian9"];
                        login2cobj["login_quanxian10"] = info["quanxianzu_quanxian10"];
                        Utils.SetCache("login_" + datas_index.ToString() + "_" + linfo["login_sessionid"].ToString(), login2cobj);
                    }
                }
                ret.code = 0;
                ret.msg = "操作成功";
                if (loginobj.Count > 0 && quanxianobj2.Count > 0)
                {
                    RiziInsert(datas_index, type, quanxianobj2["quanxianzu_company"].ToString(), loginobj["login_id"].ToString(), "修改权限组 " + (info.ContainsKey("quanxianzu_name") ? info["quanxianzu_name"] : quanxianobj2["quanxianzu_name"]).ToString(), "权限组", loginobj["login_store1"].ToString());
                }
            }
            else
            {
                ret.code = -1;
                ret.msg = "操作失败";
            }
            return ret;
        }
        /// <summary>
        /// Both startdate and enddate are required; without them, " and 1=2" makes the query return
        /// no rows. keyfield rizi_memo gives a substring search, and any other field that passes
        /// IsSafeField gives an exact match.
        /// </summary>
        public static WhereModel RiziWhere(Dictionary<string, object> whereObj)
        {
            WhereModel w = new WhereModel();
            StringBuilder swhere = new StringBuilder();
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != ""
                    && whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                swhere.Append($" and rizi_adddate>=@startdate and rizi_adddate<=@enddate");
                w.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
                // enddate gets " 23:59:59" appended, so the whole end day is included: a day D
                // becomes "D 23:59:59".
                w.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]?.ToString() + " 23:59:59"));
            }
            else
            {
                swhere.Append($" and 1=2");
            }
            if (whereObj.ContainsKey("rizi_company") && whereObj["rizi_company"].ToString() != "")
            {
                swhere.Append($" and rizi_company=@rizi_company");
                w.para.Add(DBHelper.CreateParameter("rizi_company", DbType.Int32, whereObj["rizi_company"]));
            }
            // login_jt is not a db_rizi column; this clause relies on the db_login join in
            // RiziPage's from text.
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                swhere.Append($" and login_jt=@company_jt");
                w.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
            }
            if (whereObj.ContainsKey("rizi_store") && whereObj["rizi_store"].ToString() != "")
            {
                swhere.Append($" and rizi_store=@rizi_store");
                w.para.Add(DBHelper.CreateParameter("rizi_store", DbType.Int32, whereObj["rizi_store"]));
            }
            if (whereObj.ContainsKey("rizi_type") && whereObj["rizi_type"].ToString() != "")
            {
                swhere.Append($" and rizi_type=@rizi_type");
                w.para.Add(DBHelper.CreateParameter("rizi_type", DbType.Int16, whereObj["rizi_type"]));
            }
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && whereObj.ContainsKey("keyfield") && whereObj["keyfield"].ToString()!="" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                if(whereObj["keyfield"].ToString() == "rizi_memo")
                {
                    swhere.Append($" and charindex(@keyword,{whereObj["keyfield"].ToString()})>0");
                }
                else
                {
                    swhere.Append($" and {whereObj["keyfield"].ToString()}=@keyword");
                }
                w.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            if (swhere.Length > 5)
            {
                swhere.Remove(0, 4);
                swhere.Insert(0, "where");
            }
            w.where = swhere.ToString();
            return w;
        }
        /// <summary>
        /// Pages the operation log. Type 2 needs bit 67108864 (2^26) of login_quanxian4; every
        /// other type needs bit 4 of login_quanxian5; login_adminsuper bypasses both.
        /// </summary>
        public static PageModel RiziPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid, short type = 1)
        {
            PageModel ret = new PageModel();
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel r = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (r.code != 0)
            {
                ret.code = r.code;
                ret.msg = r.msg;
                return ret;
            }
            if (type == 2)
            {
                if ((Convert.ToInt64(loginobj["login_quanxian4"]) & 67108864) != 67108864 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }

            }
            else
            {
                if ((Convert.ToInt64(loginobj["login_quanxian5"]) & 4) != 4 && Convert.ToInt16(loginobj["login_adminsuper"]) == 0)
                {
                    ret.code = -1;
                    ret.msg = "没有权限";
                    return ret;
                }
            }
            WhereModel w = RiziWhere(whereObj);
            string fromstr = "db_rizi with (nolock) left join db_login with (nolock) on login_id=rizi_login left join db_company with (nolock) on company_id=rizi_company left join db_store with (nolock) on store_id=rizi_store";
            string selectstr = "rizi_id,login_name,rizi_adddate,rizi_type,rizi_class,rizi_memo,rizi_ip,company_pinpai,store_name";
            string primaryKey = "rizi_id";
            string primarySort = "";
            Dictionary<string, string> sumfield = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(w.where, fromstr, selectstr, orderStr, sumfield, primaryKey, primarySort, w.para.ToArray());
            ret.code = 0;
            ret.msg = "";
            ret.page = ph.PageIndex;
            ret.count = ph.RecordCount;
            ret.list = ph.rows;
            ret.data = ph.SumInfo;
            return ret;
        }
        //可用于其他bll插入日志
        public static bool RiziInsert(int datas_index, int rizi_type, string company, string login_id, string rizi_memo, string rizi_class, string store = "0")
        {
            try
            {
                Dictionary<string, object> info = new Dictionary<string, object>();
                info.Add("rizi_company", company);
                info.Add("rizi_store", store);
                info.Add("rizi_type", rizi_type);
                info.Add("rizi_login", login_id);
                info.Add("rizi_class", rizi_class);
                info.Add("rizi_adddate", DateTime.Now);
                info.Add("rizi_ip", Utils.GetClientIP());
                info.Add("rizi_memo", rizi_memo);
                return DALHelp.Insert(datas_index, info, "db_rizi");
            }
            catch
            {
                return false;
            }
        }
        /// <summary>
        /// Date filters use msg_adddate unless datefield names another column that passes
        /// IsSafeField. startdate and enddate apply separately, and enddate is used as given,
        /// without the end-of-day padding that RiziWhere adds. msg_statu "&lt;2" matches states
        /// below 2.
        /// </summary>
        public static WhereModel MsgWhere(Dictionary<string, object> whereObj)
        {
            WhereModel w = new WhereModel();
            StringBuilder swhere = new StringBuilder();
            string datafield = "msg_adddate";
            if (whereObj.ContainsKey("datefield") && whereObj["datefield"].ToString() != "" && IsSafeField(whereObj["datefield"].ToString()))
            {
                datafield = whereObj["datefield"].ToString();
            }
            if (whereObj.ContainsKey("startdate") && whereObj["startdate"].ToString() != "")
            {
                swhere.Append($" and {datafield}>=@startdate");
                w.para.Add(DBHelper.CreateParameter("startdate", DbType.DateTime, whereObj["startdate"]));
            }
            if (whereObj.ContainsKey("enddate") && whereObj["enddate"].ToString() != "")
            {
                swhere.Append($" and {datafield}<=@enddate");
                w.para.Add(DBHelper.CreateParameter("enddate", DbType.DateTime, whereObj["enddate"]));
            }
            if (whereObj.ContainsKey("msg_company") && whereObj["msg_company"].ToString() != "")
            {
                swhere.Append($" and msg_company=@msg_company");
                w.para.Add(DBHelper.CreateParameter("msg_company", DbType.Int32, whereObj["msg_company"]));
            }
            if (whereObj.ContainsKey("msg_store") && whereObj["msg_store"].ToString() != "")
            {
                swhere.Append($" and msg_store=@msg_store");
                w.para.Add(DBHelper.CreateParameter("msg_store", DbType.Int32, whereObj["msg_store"]));
            }
            if (whereObj.ContainsKey("msg_yuding") && whereObj["msg_yuding"].ToString() != "")
            {
                swhere.Append($" and msg_yuding=@msg_yuding");
                w.para.Add(DBHelper.CreateParameter("msg_yuding", DbType.Int32, whereObj["msg_yuding"]));
            }
            if (whereObj.ContainsKey("msg_login") && whereObj["msg_login"].ToString() != "")
            {
                swhere.Append($" and msg_login=@msg_login");
                w.para.Add(DBHelper.CreateParameter("msg_login", DbType.Int32, whereObj["msg_login"]));
            }
            if (whereObj.ContainsKey("msg_liucheng") && whereObj["msg_liucheng"].ToString() != "")
            {
                swhere.Append($" and msg_liucheng=@msg_liucheng");
                w.para.Add(DBHelper.CreateParameter("msg_liucheng", DbType.Int32, whereObj["msg_liucheng"]));
            }
            if (whereObj.ContainsKey("msg_islook") && whereObj["msg_islook"].ToString() != "")
            {
                swhere.Append($" and msg_islook=@msg_islook");
                w.para.Add(DBHelper.CreateParameter("msg_islook", DbType.Int16, whereObj["msg_islook"]));
            }
            if (whereObj.ContainsKey("msg_type") && whereObj["msg_type"].ToString() != "")
            {
                swhere.Append($" and msg_type=@msg_type");
                w.para.Add(DBHelper.CreateParameter("msg_type", DbType.Int16, whereObj["msg_type"]));
            }
            if (whereObj.ContainsKey("msg_type2") && whereObj["msg_type2"].ToString() != "")
            {
                swhere.Append($" and msg_type2=@msg_type2");
                w.para.Add(DBHelper.CreateParameter("msg_type2", DbType.Int16, whereObj["msg_type2"]));
            }
            if (whereObj.ContainsKey("msg_statu") && whereObj["msg_statu"].ToString() != "")
            {
                if (whereObj["msg_statu"].ToString() == "<2")
                {
                    swhere.Append($" and msg_statu<2");
                }
                else
                {
                    swhere.Append($" and msg_statu=@msg_statu");
                    w.para.Add(DBHelper.CreateParameter("msg_statu", DbType.Int16, whereObj["msg_statu"]));
                }
            }
            // keyword gives an exact match on msg_yuding or msg_liucheng and a substring search on
            // any other field; as in LoginWhere, a non-empty keyword requires keyfield to be
            // present.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"].ToString()))
            {
                if (whereObj["keyfield"].ToString() == "msg_yuding" || whereObj["keyfield"].ToString() == "msg_liucheng")
                {
                    swhere.Append($" and {whereObj["keyfield"].ToString()}=@keyword");
                }
                else
                {
                    swhere.Append($" and charindex(@keyword,{whereObj["keyfield"].ToString()})>0");
                }
                w.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            if (swhere.Length > 5)
            {
                swhere.Remove(0, 4);
                swhere.Insert(0, "where");
            }
            w.where = swhere.ToString();
            return w;
        }
        /// <summary>
        /// Pages messages with sender and store names. A non-empty session id must authorize, an
        /// empty one skips the check, and no permission bit is tested.
        /// </summary>
        public static PageModel MsgPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            PageModel ret = new PageModel();
            ReturnModel r = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                r = bllbase.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginobj = bllbase.loginInfo;
                if (r.code != 0)
                {
                    ret.code = r.code;
                    ret.msg = r.msg;
                    return ret;
                }
            }
            WhereModel w = MsgWhere(whereObj);
            string fromstr = "db_msg with (nolock) left join db_login with (nolock) on login_id=msg_login left join db_store with (nolock) on store_id=msg_store";
            string selectstr = "msg_id,msg_company,msg_store,msg_islook,msg_login,msg_adddate,msg_date,msg_shiduan,msg_content,msg_yuding,msg_liucheng,msg_member,msg_type,msg_type2,msg_statu,msg_canlook,login_name,store_name";
            string primaryKey = "msg_id";
            string primarySort = "";
            Dictionary<string, string> sumfield = new Dictionary<string, string>();
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            ph.PageSelectBy(w.where, fromstr, selectstr, orderStr, sumfield, primaryKey, primarySort, w.para.ToArray());
            ret.code = 0;
            ret.msg = "";
            ret.page = ph.PageIndex;
            ret.count = ph.RecordCount;
            ret.list = ph.rows;
            ret.data = ph.SumInfo;
            return ret;
        }
        /// <summary>
        /// Unpaged message list; here the session check always runs.
        /// </summary>
        public static ReturnModel MsgSelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            ReturnModel ret = new ReturnModel();
            BLLBase bllbase = new BLLBase(datas_index);
            ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            WhereModel w = MsgWhere(whereObj);
            string fromstr = "db_msg with (nolock) left join db_login with (nolock) on login_id=msg_login left join db_store with (nolock) on store_id=msg_store";
            string selectstr = "msg_id,msg_company,msg_store,msg_islook,msg_login,msg_adddate,msg_date,msg_shiduan,msg_content,msg_yuding,msg_liucheng,msg_member,msg_type,msg_type2,msg_statu,msg_canlook,login_name,store_name";
            ret.list = DALHelp.SelectBy(datas_index, w.where, fromstr, selectstr, orderStr, w.para.ToArray());
            ret.code = 0;
            ret.msg = "";
            return ret;
        }
        /// <summary>
        /// Reads one message by id with no session check.
        /// </summary>
        public static ReturnModel MsgOne(int datas_index, int msg_id)
        {
            ReturnModel ret = new ReturnModel();
            ret.code = 0;
            ret.msg = "";
            ret.data = BLLHelp.SelectKey(datas_index, "msg_id", msg_id, "db_msg with (nolock)", "*");
            return ret;
        }
        /// <summary>
        /// Inserts a message. With tspara null it opens, commits or rolls back its own transaction.
        /// Given a caller's tspara, it only inserts and leaves commit and rollback to the caller,
        /// as MemberLoginUpdates and YudingFenpei do. A non-empty session id must authorize.
        /// </summary>
        public static ReturnModel MsgInsert(int datas_index, Dictionary<string, object> info, string sessionid, TSHelper tspara = null)
        {
            ReturnModel ret = new ReturnModel();
            Dictionary<string, object> loginobj = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                ret = bllbase.CheckUserAuthorization(sessionid);
                loginobj = bllbase.loginInfo;
                if (ret.code != 0)
                {
                    return ret;
                }
            }
            // msg_canlook defaults to 1, or to 0 when the message's store is found and has bit 8
            // or bit 16 set in store_setting; an explicit msg_canlook wins.
            int islookn = 1;
            Dictionary<string, object> storeobj = new Dictionary<string, object>();
            if (info.ContainsKey("msg_store"))
            {
                storeobj = SqlDao.StoreDao.StoreByID(datas_index, info["msg_store"].ToString(), true);
                if (storeobj.Count > 0)
                {
                    // Example: a store_setting of 24 has both bits and gives 0; a store_setting of
                    // 5 has neither and gives 1.
                    if((Convert.ToInt64(storeobj["store_setting"]) & 8) == 8 || (Convert.ToInt64(storeobj["store_setting"]) & 16) == 16)
                    {
                        islookn = 0;
                    }
                }
            }
            // Always overwritten with the current time in "yyyy-MM-dd HH:mm:ss" form; the missing
            // fields below get defaults.
            info["msg_adddate"] = DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss");
            if (!info.ContainsKey("msg_yuding"))
            {
                info["msg_yuding"] = 0;
            }
            if (!info.ContainsKey("msg_liucheng"))
            {
                info["msg_liucheng"] = 0;
            }
            if (!info.ContainsKey("msg_shiduan"))
            {
                info["msg_shiduan"] = "";
            }
            if (!info.ContainsKey("msg_member"))
            {
                info["msg_member"] = 0;
            }
            if (!info.ContainsKey("msg_islook"))
            {
                info["msg_islook"] = 0;
            }
            if (!info.ContainsKey("msg_statu"))
            {
                info["msg_statu"] = 0;
            }
            if (!info.ContainsKey("msg_type"))
            {
                info["msg_type"] = 1;
            }
            if (!info.ContainsKey("msg_type2"))
            {
                info["msg_type2"] = 1;
            }
            if (!info.ContainsKey("msg_loginold"))
            {
                info["msg_loginold"] = 0;
            }
            if (!info.ContainsKey("msg_canlook"))
            {
                info["msg_canlook"] = islookn;
            }
            TSHelper tshelper;
            if (tspara == null)
            {
                tshelper = new TSHelper(datas_index);
            }
            else
            {
                tshelper = tspara;
            }
            try
            {
                tshelper.Insert(info, "db_msg");
                // Only a transaction opened here is committed here.
                if (tspara == null)
                {
                    tshelper.TSCommit();
                }
                ret.code = 0;
                ret.msg = "操作成功";
                return ret;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                // A caller's transaction is not rolled back here; the -1 result tells the caller
                // to do it.
                if (tspara == null)
                {
                    tshelper.TSRollback();
                }
                ret.code = -1;
                ret.msg = "系统错误";
                return ret;
            }
        }
        /// <summary>
        /// Deletes one message after the session check; no permission bit is tested, and exceptions
        /// become -1.
        /// </summary>
        public static ReturnModel MsgDelete(int datas_index, int msg_id, string sessionid)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            try
            {
                DALHelp.Delete(datas_index, "msg_id", msg_id, "db_msg");
                ret.code = 0;
                ret.msg = "操作成功";
                return ret;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ret.code = -1;
                ret.msg = "系统错误";
                return ret;
            }
        }
        /// <summary>
        /// Updates a message keyed by msg_id after the session check.
        /// </summary>
        public static ReturnModel MsgUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginobj = bllbase.loginInfo;
            if (ret.code != 0)
            {
                return ret;
            }
            if (DALHelp.Update(datas_index, info, "db_msg", "msg_id"))
            {
                ret.code = 0;
                ret.msg = "操作成功";
            }
            else
            {
                ret.code = -1;
                ret.msg = "操作失败";
            }
            return ret;
        }
        /// <summary>
        /// Marks messages handled. With msg_id, that one message is set when msg_canlook is 1,
        /// otherwise the result is -1. With msg_login and msg_type instead, every unhandled
        /// msg_canlook 1 message of that login and type is set, and zero rows only changes msg.
        /// With neither, the authorization result is returned unchanged.
        /// </summary>
        public static ReturnModel MsgLook(int datas_index, string msg_login, string msg_id, string sessionid, string msg_type ="")
        {
            BLLBase bllbase = new BLLBase(datas_index);
            ReturnModel ret = bllbase.CheckUserAuthorization(sessionid);
            if (ret.code != 0)
            {
                return ret;
            }
            if (msg_id != "")
            {
                if (DBHelper.DBNList[datas_index].ExecuteNonQuery($"update db_msg set msg_islook=1 where msg_id=@msg_id and msg_canlook=1", DBHelper.CreateParameter("msg_id", DbType.Int32, msg_id)) > 0)
                {
                    ret.code = 0;
                    ret.msg = "操作成功";
                }
                else
                {
                    ret.code = -1;
                    ret.msg = "当前状态不能设置为已处理";
                }
            }
            else if(msg_login!="" && msg_type!="")
            {
                if (DBHelper.DBNList[datas_index].ExecuteNonQuery($"update db_msg set msg_islook=1 where msg_login=@msg_login and msg_islook=0 and msg_canlook=1 and msg_type=@msg_type", DBHelper.CreateParameter("msg_login", DbType.Int32, msg_login), DBHelper.CreateParameter("msg_type", DbType.Int16, msg_type)) > 0)
                {
                    ret.code = 0;
                    ret.msg = "操作成功";
                }
                else
                {
                    ret.msg = "没有更新任何数据";
                }
            }
            return ret;
        }
        /// <summary>
        /// Counts messages matching MsgWhere; the list holds one row with the column numbe. There
        /// is no session check, and exceptions become -1.
        /// </summary>
        public static ReturnModel MsgCountIndex(int datas_index, Dictionary<string, object> whereObj)
        {
            ReturnModel ret = new ReturnModel();
            try
            {
                WhereModel w = MsgWhere(whereObj);
                // The where text is appended after the table name and is empty when no filter
                // applies.
                ret.list = DALHelp.Selects(datas_index, "select count(*) as numbe from db_msg with (nolock) " + w.where, w.para.ToArray());
                ret.code = 0;
                ret.msg = "";
                return ret;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                ret.code = -1;
                ret.msg = "系统错误";
                return ret;
            }
        }
        /// <summary>
        /// Builds grouped message counts: the total, state 1 and state 0 per group. fromstr
        /// collects the outer column list and selectstr the derived table, and SelectBy receives
        /// them in that order. hh, dd and MM group by that DATEPART of msg_adddate; msg_login
        /// groups by login and joins login_name. Only those fixed values reach the SQL text.
        /// </summary>
        public static ReturnModel MsgCountIndex2(int datas_index, Dictionary<string, object> whereObj, string orderStr)
        {
            ReturnModel ret = new ReturnModel();
            // count_group is read without a key check, so it must be present.
            string count_group = whereObj["count_group"].ToString();
            string topnum = whereObj.ContainsKey("topnum") ? whereObj["topnum"].ToString() : "";
            WhereModel w = new WhereModel();
            string fromstr = "";
            string selectstr = "";
            w = MsgWhere(whereObj);
            fromstr = "msgnumber";
            selectstr = "(select ";
            int topcount;
            // A topnum that parses as an int becomes a TOP prefix, and other text is ignored.
            // Example: "5" gives "top 5 msgnumber,...".
            if(topnum!="" && int.TryParse(topnum, out topcount))
            {
                 fromstr = $"top " + topcount.ToString() + " " + fromstr;
            }
            selectstr += "count(msg_id) as msgnumber";
            fromstr += ",msgnumber_1,msgnumber_0";
            selectstr += ",isnull(sum(case when msg_statu=1 then 1 else 0 end),0) as msgnumber_1";
            selectstr += ",isnull(sum(case when msg_statu=0 then 1 else 0 end),0) as msgnumber_0";
            // Example for "dd": the inner query ends "DATEPART(dd,msg_adddate) as datetime from
            // db_msg with (nolock) where ... group by DATEPART(dd,msg_adddate)) as tmp2", and the
            // outer list reads datetime as count_name.
            if (count_group == "hh" || count_group == "dd" || count_group == "MM")
            {
                fromstr += ",datetime as count_name";
                selectstr = selectstr + $",DATEPART(" + count_group + ",msg_adddate) as datetime from db_msg with (nolock) " + w.where + $" group by DATEPART(" + count_group + ",msg_adddate)";
                selectstr += ") as tmp2";

            }
            else if( count_group == "msg_login")
            {
                fromstr += ",msg_login,login_name as count_name";
                selectstr = selectstr + $",msg_login from db_msg with (nolock) " + w.where +$" group by msg_login";
                selectstr += ") as tmp2 left join db_login with (nolock) on login_id=msg_login";
            }
            // The where argument is empty because the filter is already inside the derived table.
            ret.list = DALHelp.SelectBy(datas_index, "", selectstr, fromstr, orderStr, w.para.ToArray());
            ret.code = 0;
            ret.msg = "";
            return ret;
        }
        /// <summary>
        /// Reassigns members to an operator and commits everything in one transaction. When that
        /// operator's store has bit 32 of store_mokuai, open messages about each member are closed
        /// and a notice goes to the new operator. Then helper keys are stripped, db_member is
        /// updated and the member cache is rewritten. Each entry needs member_id, member_login,
        /// member_loginfp, member_loginold, member_name and member_sex.
        /// </summary>
        public static ReturnModel MemberLoginUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            ReturnModel ret = new ReturnModel();
            Dictionary<string, object> loginobj = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                ret = bllbase.CheckUserAuthorization(sessionid);
                loginobj = bllbase.loginInfo;
                if (ret.code != 0)
                {
                    return ret;
                }
            }
            // Operator, store and company come from the first entry's member_login only, so the
            // entries should share it.
            Dictionary<string, object> loginobj2 = DALHelp.SelectKey(datas_index, "login_id", list[0]["member_login"].ToString(), "db_login with (nolock)", "login_name,login_store1,login_company");
            Dictionary<string, object> storeobj = new Dictionary<string, object>();
            if (loginobj2.Count > 0 && loginobj2["login_store1"].ToString()!="0")
            {
                storeobj = SqlDao.StoreDao.StoreByID(datas_index, loginobj2["login_store1"].ToString(), true);
            }
            TSHelper tspara = new TSHelper(datas_index);
            try
            {
                // storeobj stays empty for an unknown operator or a login_store1 of "0", which
                // skips the message steps.
                if (storeobj.Count > 0 && (Convert.ToInt64(storeobj["store_mokuai"]) & 32) == 32)
                {
                    //处理未处理的消息先修改为已处理
                    foreach (Dictionary<string, object> d in list)
                    {
                        // State 0 messages about the member become 2 before the new notice goes
                        // in, so only the latest assignment stays open.
                        tspara.ExecuteNonQuery($"update db_msg set msg_statu=2 where msg_member=@msg_member and msg_statu=0",
                                        DBHelper.CreateParameter("msg_member", DbType.Int32, d["member_id"]));
                    }
                    //发送分配通知
                    foreach (Dictionary<string, object> d in list)
                    {
                        Dictionary<string, object> msgObj = new Dictionary<string, object>();
                        msgObj["msg_company"] = loginobj2["login_company"];
                        msgObj["msg_store"] = loginobj2["login_store1"];
                        msgObj["msg_type"] = 2;
                        msgObj["msg_login"] = d["member_login"];
                        msgObj["msg_loginold"] = d["member_loginold"];
                        msgObj["msg_member"] = d["member_id"];
                        // The text is the member name, the sex unless it equals the fixed unknown
                        // marker, and the class name in brackets when present and non-null.
                        msgObj["msg_content"] = d["member_name"].ToString() + (d["member_sex"].ToString() == "未知" ? "" : d["member_sex"].ToString()) + ((d.ContainsKey("memberclass_name") && d["memberclass_name"] != null) ? "【" + d["memberclass_name"].ToString() + "】" : "") + "已分配给你进行维护";
                        // This shares tspara, so MsgInsert neither commits nor rolls back; a
                        // failed insert rolls back here and returns its result.
                        ret = MsgInsert(datas_index, msgObj, "", tspara);
                        if (ret.code != 0)
                        {
                            tspara.TSRollback();
                            return ret;
                        }
                    }
                }
                // These keys only feed the notice text; they are removed so that Updates writes
                // just db_member columns.
                foreach (Dictionary<string, object> d in list)
                {
                    d.Remove("member_loginold");
                    d.Remove("member_name");
                    d.Remove("member_sex");
                    if (d.ContainsKey("memberclass_name"))
                    {
                        d.Remove("memberclass_name");
                    }
                }
                // Updates db_member rows keyed by member_id with the remaining keys, including
                // member_login and member_loginfp.
                tspara.Updates(list, "db_member", "member_id");
                tspara.TSCommit();
                //修改缓存，不再检查数据库
                foreach (Dictionary<string, object> d in list)
                {
                    // After the commit, each member is re-read and its cache entry is overwritten
                    // with the new member_login and member_loginfp.
                    Dictionary<string, object> dnew = SqlDao.MemberDao.MemberLoginById(datas_index, d["member_id"].ToString(), true);
                    dnew["member_login"] = d["member_login"];
                    dnew["member_loginfp"] = d["member_loginfp"];
                    Utils.SetCache("member_" + datas_index.ToString() + "_" + dnew["member_id"]?.ToString(),dnew);
                }
                //用APP更改时，loginobj为空
                ret.code = 0;
                ret.msg = "操作成功";
                if (sessionid != "" && loginobj.Count > 0)
                {
                    RiziInsert(datas_index, 1, loginobj2["login_company"].ToString(), loginobj["login_id"].ToString(), list.Count.ToString() + "个会员分配维护人 " + loginobj2["login_name"].ToString(), "操作员", loginobj["login_store1"].ToString());
                }
                return ret;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tspara.TSRollback();
                ret.code = -1;
                ret.msg = "系统错误";
                return ret;
            }
        }
        /// <summary>
        /// Assigns bookings to an operator. With bit 32 of store_mokuai, each entry's open member
        /// messages are closed, a type 2/2 notice with the booking date and time slot is inserted,
        /// and db_member's member_login and member_loginfp are set to the operator, all in one
        /// transaction. Then helper keys are stripped, db_yuding rows are updated, the work is
        /// committed and member caches are rewritten. Entries need yuding_id, yuding_member,
        /// yuding_login2, member_name and member_sex.
        /// </summary>
        public static ReturnModel YudingFenpei(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            ReturnModel ret = new ReturnModel();
            Dictionary<string, object> loginobj = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase bllbase = new BLLBase(datas_index);
                ret = bllbase.CheckUserAuthorization(sessionid);
                loginobj = bllbase.loginInfo;
                if (ret.code != 0)
                {
                    return ret;
                }
            }
            // Operator, store and company come from the first entry's yuding_login2.
            Dictionary<string, object> loginobj2 = DALHelp.SelectKey(datas_index, "login_id", list[0]["yuding_login2"].ToString(), "db_login with (nolock)", "login_name,login_store1,login_company");
            Dictionary<string, object> storeobj = new Dictionary<string, object>();
            if (loginobj2.Count > 0 && loginobj2["login_store1"].ToString() != "0")
            {
                storeobj = SqlDao.StoreDao.StoreByID(datas_index, loginobj2["login_store1"].ToString(), true);
            }
            TSHelper tspara = new TSHelper(datas_index);
            try
            {
                if (storeobj.Count > 0 && (Convert.ToInt64(storeobj["store_mokuai"]) & 32) == 32)
                {
                    //处理未处理的消息先修改为已处理
                    foreach (Dictionary<string, object> d in list)
                    {
                        tspara.ExecuteNonQuery($"update db_msg set msg_statu=2 where msg_member=@msg_member and msg_statu=0",
                                        DBHelper.CreateParameter("msg_member", DbType.Int32, d["yuding_member"]));
                    }
                    //发送分配通知
                    foreach (Dictionary<string, object> d in list)
                    {
                        // The previous operator is member_loginold from the entry when that key is
                        // present, with null or DBNull giving "0"; otherwise it is member_login
                        // read from the member, or "0" if the member is missing.
                        string member_loginold = "0";
                        if (d.ContainsKey("member_loginold"))
                        {
                            if(d["member_loginold"] != DBNull.Value && d["member_loginold"]!=null)
                            {
                                member_loginold = d["member_loginold"].ToString();
                            }
                        }
                        else
                        {
                            Dictionary<string, object> olddobj = SqlDao.MemberDao.MemberLoginById(datas_index, d["yuding_member"].ToString(), true);
                            if (olddobj.Count() > 0)
                            {
                                member_loginold = olddobj["member_login"].ToString();
                            }
                        }
                        // The booking date and slot come from the entry when yuding_date is
                        // present, and yuding_shiduan must then be present too. Otherwise they
                        // come from db_yuding, and a missing booking leaves DBNull and "".
                        object yuding_date = DBNull.Value;
                        string yuding_shiduan = "";
                        if (d.ContainsKey("yuding_date"))
                        {
                            yuding_date = d["yuding_date"];
                            yuding_shiduan = d["yuding_shiduan"].ToString();
                        }
                        else
                        {
                            Dictionary<string, object> ydobj = DALHelp.SelectKey(datas_index, "yuding_id", d["yuding_id"].ToString(), "db_yuding", "yuding_date2,yuding_shiduan");
                            if (ydobj.Count() > 0)
                            {
                                // yuding_date2 is stored as text in "yyyy-MM-dd HH:mm:ss" form,
                                // the same form MsgInsert uses for msg_adddate.
                                yuding_date = Convert.ToDateTime(ydobj["yuding_date2"]).ToString("yyyy-MM-dd HH:mm:ss");
                                yuding_shiduan = ydobj["yuding_shiduan"].ToString();
                            }
                        }
                        Dictionary<string, object> msgObj = new Dictionary<string, object>();
                        msgObj["msg_company"] = loginobj2["login_company"];
                        msgObj["msg_store"] = loginobj2["login_store1"];
                        msgObj["msg_yuding"] = d["yuding_id"];
                        msgObj["msg_date"] = yuding_date;
                        msgObj["msg_shiduan"] = yuding_shiduan;
                        msgObj["msg_type"] = 2;
                        msgObj["msg_type2"] = 2;
                        msgObj["msg_login"] = d["yuding_login2"];
                        msgObj["msg_loginold"] = member_loginold;
                        msgObj["msg_member"] = d["yuding_member"];
                        // The text is the same as the member notice, but the class follows the
                        // assignment phrase, and the acting operator's name is appended when a
                        // session was given.
                        msgObj["msg_content"] = d["member_name"].ToString() + (d["member_sex"].ToString() == "未知" ? "" : d["member_sex"].ToString()) + "已分配给你进行维护" + ((d.ContainsKey("memberclass_name") && d["memberclass_name"] != null) ? "【" + d["memberclass_name"].ToString() + "】" : "") + (loginobj.Count > 0 ? "，操作员：" + loginobj["login_name"].ToString() : "");
                        ret = MsgInsert(datas_index, msgObj, "", tspara);
                        if(ret.code != 0)
                        {
                            tspara.TSRollback();
                            return ret;
                        }
                        // member_loginfp is set to the same operator as member_login.
                        tspara.ExecuteNonQuery($"update db_member set member_login=@member_login,member_loginfp=@member_login where member_id=@member_id",
                            DBHelper.CreateParameter("member_id", DbType.Int32, d["yuding_member"]),
                            DBHelper.CreateParameter("member_login", DbType.Int32, d["yuding_login2"]));
                    }
                }
                // Helper keys are stripped so that Updates writes only db_yuding columns.
                foreach (Dictionary<string, object> d in list)
                {
                    if (d.ContainsKey("member_loginold"))
                    {
                        d.Remove("member_loginold");
                    }
                    if (d.ContainsKey("yuding_date"))
                    {
                        d.Remove("yuding_date");
                    }
                    if (d.ContainsKey("yuding_shiduan"))
                    {
                        d.Remove("yuding_shiduan");
                    }
                    d.Remove("member_name");
                    d.Remove("member_sex");
                    if(d.ContainsKey("memberclass_name"))
                    {
                        d.Remove("memberclass_name");
                    }
                }
                // db_yuding rows are updated by yuding_id with the remaining keys, inside the same
                // transaction as the notices.
                tspara.Updates(list, "db_yuding", "yuding_id");
                tspara.TSCommit();
                //修改缓存，不再检查数据库
                foreach (Dictionary<string, object> d in list)
                {
                    // Only members that still exist get their cache entry rewritten.
                    Dictionary<string, object> dnew = SqlDao.MemberDao.MemberLoginById(datas_index, d["yuding_member"].ToString(), true);
                    if (dnew.Count() > 0)
                    {
                        dnew["member_login"] = d["yuding_login2"];
                        dnew["member_loginfp"] = d["yuding_login2"];
                        Utils.SetCache("member_" + datas_index.ToString() + "_" + dnew["member_id"]?.ToString(), dnew);
                    }
                }
                //用APP更改时，loginobj为空
                ret.code = 0;
                ret.msg = "操作成功";
                if (sessionid != "" && loginobj.Count > 0)
                {
                    RiziInsert(datas_index, 1, loginobj2["login_company"].ToString(), loginobj["login_id"].ToString(), list.Count.ToString() + "个会员餐前分配给 " + loginobj2["login_name"].ToString(), "操作员", loginobj["login_store1"].ToString());
                }
                return ret;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                tspara.TSRollback();
                ret.code = -1;
                ret.msg = "系统错误";
                return ret;
            }
        }
        /// <summary>
        /// Decides whether a text may be spliced into SQL as a column name: it must start with a
        /// letter or underscore, followed by letters, digits, underscores or dots. "login_name" and
        /// "db_login.login_name" pass; "1x", "a b", "name;x" and null fail.
        /// </summary>
        private static bool IsSafeField(string field)
        {
            return field != null && Regex.IsMatch(field, "^[A-Za-z_][A-Za-z0-9_.]*$");
        }
    }

}
