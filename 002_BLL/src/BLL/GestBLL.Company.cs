/*
 * Implements the merchant (db_company) business operations: listing, reading, inserting, updating
 * and deleting merchant rows, crediting and withdrawing merchant balance, and calling the WeChat
 * open platform for each merchant's mini program. Most public methods first validate the session
 * through BLLBase.CheckUserAuthorization, then test one bit of loginInfo["login_quanxian4"]; a
 * non-zero login_adminsuper skips that bit. After writes, GestDao.CompanyById(..., false) or
 * Utils.SetCache(key, null) brings cached merchant data back in line. When DBHelper.DBNH is set,
 * its db_company table, keyed by company_id2 and company_index, is checked for duplicates and
 * updated alongside.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using SqlDao;
using CyriFen;
using Weixin;
using WxPayAPI;
using Sms;

namespace BLL
{
    /// <summary>
    /// 商户业务逻辑
    /// </summary>
    public partial class GestBLL
    {
        /// <summary>
        /// Builds the WHERE text and parameter list that CompanyPage and CompanySelect both use. A
        /// filter is added only when its key exists and its value is not the empty string, so a
        /// missing key and "" both mean no filter. Every fragment starts with " and ", and that
        /// prefix is fixed at the end. Columns carry the db_company. prefix because CompanyPage
        /// joins db_login twice, and an unqualified name could then be ambiguous.
        /// </summary>
        public static WhereModel CompanyWhere(Dictionary<string, object> whereObj)
        {
            WhereModel wm = new WhereModel();
            StringBuilder sblWhere = new StringBuilder();
            if (whereObj.ContainsKey("company_jt") && whereObj["company_jt"].ToString() != "")
            {
                sblWhere.Append(" and db_company.company_jt=@company_jt");
                // Parameter types follow the columns: company_jt and company_admin are bound as
                // Int32, and the company_isjt and company_jointype flags as Int16. The raw value
                // from whereObj is passed straight to the parameter, which handles the conversion.
                wm.para.Add(DBHelper.CreateParameter("company_jt", DbType.Int32, whereObj["company_jt"]));
            }
            if (whereObj.ContainsKey("company_isjt") && whereObj["company_isjt"].ToString() != "")
            {
                sblWhere.Append(" and db_company.company_isjt=@company_isjt");
                wm.para.Add(DBHelper.CreateParameter("company_isjt", DbType.Int16, whereObj["company_isjt"]));
            }
            if (whereObj.ContainsKey("company_jointype") && whereObj["company_jointype"].ToString() != "")
            {
                sblWhere.Append(" and db_company.company_jointype=@company_jointype");
                wm.para.Add(DBHelper.CreateParameter("company_jointype", DbType.Int16, whereObj["company_jointype"]));
            }
            if (whereObj.ContainsKey("company_admin") && whereObj["company_admin"].ToString() != "")
            {
                sblWhere.Append(" and db_company.company_admin=@company_admin");
                wm.para.Add(DBHelper.CreateParameter("company_admin", DbType.Int32, whereObj["company_admin"]));
            }
            // The keyword filter uses charindex, so it matches any row whose chosen column
            // contains the keyword as a substring. The keyword is bound as a parameter, but
            // keyfield is spliced into the SQL as a column name. The branch runs only when
            // IsSafeField accepts keyfield. If it rejects the field, the keyword filter is dropped
            // and no error is returned.
            if (whereObj.ContainsKey("keyword") && whereObj["keyword"].ToString() != "" && IsSafeField(whereObj["keyfield"]))
            {
                sblWhere.Append(" and charindex(@keyword," + whereObj["keyfield"].ToString() + ")>0");
                wm.para.Add(DBHelper.CreateParameter("keyword", DbType.String, whereObj["keyword"]));
            }
            // Cuts the leading " and" off the first fragment and puts "where" in its place. For
            // example, " and db_company.company_jt=@company_jt" loses its first four characters,
            // leaving " db_company.company_jt=@company_jt", and becomes "where
            // db_company.company_jt=@company_jt". Every real fragment is longer than five
            // characters. With no filters the builder stays empty, so wm.where is "" and callers
            // run without a condition.
            if (sblWhere.Length > 5)
            {
                sblWhere.Remove(0, 4);
                sblWhere.Insert(0, "where");
            }
            wm.where = sblWhere.ToString();
            return wm;
        }
        /// <summary>
        /// 查询商户列表（分页）
        /// </summary>
        /// <param name="page"></param>
        /// <param name="limit"></param>
        /// <param name="whereObj">where的参数</param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static PageModel CompanyPage(int datas_index, int page, int limit, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // Returns one page of merchant rows in list and the aggregate totals in data. An empty
            // sessionid skips both the login check and the permission check, so a caller passing
            // "" gets the page without any authorization.
            PageModel rem = new PageModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                ReturnModel rt = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rt.code != 0)
                {
                    rem.code = rt.code;
                    rem.msg = rt.msg;
                    return rem;
                }
                // Permission test used throughout this class: bit k of login_quanxian4 must be set
                // unless login_adminsuper is non-zero. Math.Pow(2, 1) is 2, so this page check
                // needs bit 1. Example: login_quanxian4 = 10 (binary 1010) has bits 1 and 3 set.
                // It passes here and in the checks that use 2^3 = 8, but fails the insert check
                // (2^2 = 4) and the delete check (2^4 = 16).
                if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 1)) != (long)Math.Pow(2, 1) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    rem.code = -1;
                    rem.msg = "没有权限";
                    return rem;
                }
            }
            WhereModel wm = CompanyWhere(whereObj);
            // db_login is joined twice. The first join, on company_login, supplies login_name. The
            // second is aliased db_loginadmin on company_admin, so the admin's name comes back as
            // login_nameadmin. Both joins are left joins, so merchants with no matching login rows
            // still appear, with null names.
            string fromStr = "db_company with (nolock) left join db_login with (nolock) on db_login.login_id=db_company.company_login left join db_login as db_loginadmin with (nolock) on db_loginadmin.login_id=db_company.company_admin";
            string columns = "db_company.company_id, db_company.company_name, db_company.company_pinpai, db_company.company_pinyin, db_company.company_user, db_company.company_tel, db_company.company_logo, db_company.company_appid, db_company.company_secret, db_company.company_appid2, db_company.company_secret2, db_company.company_mchid, db_company.company_mchkey,db_company.company_cert, db_company.company_adddate ,db_company.company_isok, db_company.company_smsnumbe,db_company.company_money,db_company.company_checking,db_company.company_version,db_company.company_liveplugins,db_company.company_checkstatu,db_company.company_versioncheck,db_company.company_authtoken,db_company.company_checkmemo,db_company.company_jointype,db_company.company_style,db_company.company_sign, db_login.login_name,db_loginadmin.login_name as login_nameadmin";
            string keyStr = "company_id";
            string sumStr = "";
            // otherField asks PageSelectBy for an extra company_money aggregate. The company_money
            // entry in SumInfo is read back right after paging, so removing this request would
            // make that lookup fail. sumStr is empty, so only this one extra figure is requested.
            Dictionary<string, string> otherField = new Dictionary<string, string>();
            otherField.Add("company_money", "company_money");
            PageHelp ph = new PageHelp(datas_index);
            ph.PageIndex = page;
            ph.PageSize = limit;
            // After paging, SumInfo's company_money value is converted to decimal and rewritten as
            // a two-decimal string. For example, 1234.5 becomes "1234.50". SumInfo then goes to
            // the caller as rem.data, alongside the rows and the record count.
            ph.PageSelectBy(wm.where, fromStr, columns, orderStr, otherField, keyStr, sumStr, wm.para.ToArray());
            ((Dictionary<string, object>)ph.SumInfo)["company_money"] = Convert.ToDecimal(((Dictionary<string, object>)ph.SumInfo)["company_money"]).ToString("F2");
            // rem.page is taken from ph.PageIndex after the query, not from the requested page. If
            // PageHelp adjusts the index, the caller sees the adjusted value.
            rem.code = 0;
            rem.msg = "";
            rem.page = ph.PageIndex;
            rem.count = ph.RecordCount;
            rem.list = ph.rows;
            rem.data = ph.SumInfo;
            return rem;
        }
        /// <summary>
        /// 查询商户数据
        /// </summary>
        /// <returns></returns>
        public static ReturnModel CompanySelect(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid)
        {
            // A valid session is always required here, but once it passes no permission bit is
            // tested, unlike CompanyPage. The whole matching list is returned without paging.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            WhereModel wm = CompanyWhere(whereObj);
            // This join uses unqualified column names. That works only while login_id and
            // company_login each exist in just one of the two tables. The column list also leaves
            // out company_checkmemo, company_jointype, company_style and company_sign, which
            // CompanyPage returns.
            string fromStr = "db_company with (nolock) left join db_login with (nolock) on login_id=company_login";
            string columns = "company_id, company_name, company_pinpai, company_pinyin, company_user, company_tel, company_logo, company_appid, company_secret, company_appid2, company_secret2, company_mchid, company_mchkey,company_cert, company_adddate ,company_isok,company_smsnumbe,company_money,company_checking,company_version,company_liveplugins,company_checkstatu,company_versioncheck,company_authtoken, login_name";
            // DALHelp.SelectBy returns every matching row in orderStr order. The WHERE text and
            // parameters come from the same CompanyWhere call, so filters behave exactly as they
            // do in paging.
            rem.list = DALHelp.SelectBy(datas_index, wm.where, fromStr, columns, orderStr, wm.para.ToArray());
            rem.code = 0;
            rem.msg = "";
            return rem;
        }
        /// <summary>
        /// 查询单条商户
        /// </summary>
        /// <param name="company_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel CompanyOne(int datas_index, int company_id, string sessionid)
        {
            // With an empty sessionid the lookup runs without any check. Otherwise the session
            // must be valid, but no permission bit is tested. BLLHelp.SelectKey returns every
            // column of the row whose company_id matches.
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
            rem.data = BLLHelp.SelectKey(datas_index, "company_id", company_id, "db_company with (nolock)", "*");
            rem.code = 0;
            rem.msg = "";
            return rem;
        }
        /// <summary>
        /// 添加商户
        /// </summary>
        public static ReturnModel CompanyInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Insert needs a valid session and bit 2 (value 4) of login_quanxian4, or a super
            // admin. info must contain company_pinpai, company_appid, company_code and
            // company_isjt. When DBHelper.DBNH is set it must also contain company_appid2 and
            // company_appid3. Each of these is read with the indexer, and a missing key throws
            // KeyNotFoundException.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 2)) != (long)Math.Pow(2, 2) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            // When DBHelper.DBNH is set, company_pinpai and company_appid3 must be unique in that
            // table, which records company_index next to each row. A non-null DataRow from
            // ExecuteReader counts as an existing match and stops the insert with code -1.
            if (DBHelper.DBNH != null)
            {
                DataRow dr = DBHelper.DBNH.ExecuteReader("select company_index from db_company where company_pinpai=@company_pinpai", true, DBHelper.CreateParameter("company_pinpai", DbType.String, info["company_pinpai"]));
                if (dr != null)
                {
                    rem.code = -1;
                    rem.msg = "公司品牌重复，操作失败";
                    return rem;
                }
                // An empty company_appid3 skips its uniqueness check, so any number of merchants
                // may share the empty value.
                if (info["company_appid3"].ToString() != "")
                {
                    dr = DBHelper.DBNH.ExecuteReader("select company_index from db_company where company_appid3=@company_appid3", true, DBHelper.CreateParameter("company_appid3", DbType.String, info["company_appid3"]));
                    if (dr != null)
                    {
                        rem.code = -1;
                        rem.msg = "小程序原始ID重复，操作失败";
                        return rem;
                    }
                }
            }
            // The local checks run after the DBNH checks, in this order: brand through
            // GestDao.SelectCompanyNumbeByInsert, then appid through SelectCompanyNumbeByInsert2
            // (only when an appid is given), then company_code. The first clash returns code -1
            // with its own message, and nothing has been written yet.
            if (SqlDao.GestDao.SelectCompanyNumbeByInsert(datas_index, info["company_pinpai"].ToString()) > 0)
            {
                rem.code = -1;
                rem.msg = "公司品牌重复，操作失败";
                return rem;
            }
            if (info["company_appid"].ToString() != "" && SqlDao.GestDao.SelectCompanyNumbeByInsert2(datas_index, info["company_appid"].ToString()) > 0)
            {
                rem.code = -1;
                rem.msg = "小程序appid重复，操作失败";
                return rem;
            }
            // company_code is checked by a direct count against DBNList[datas_index], which is
            // this index's database. An empty code skips the check, so several merchants may have
            // no code at all.
            if (info["company_code"].ToString() != "" && Convert.ToInt32(DBHelper.DBNList[datas_index].ExecuteScalar("select count(company_id) from db_company with (nolock) where company_code=@company_code", DBHelper.CreateParameter("company_code", DbType.String, info["company_code"].ToString()))) > 0)
            {
                rem.code = -1;
                rem.msg = "企业代码重复，操作失败";
                return rem;
            }
            // The insert, the follow-up update and the field-template copy share one TSHelper
            // transaction. They commit together, and the catch block calls TSRollback on failure.
            TSHelper th = new TSHelper(datas_index);
            try
            {
                // th.Insert returns the new company_id as a string. It is written back into info
                // so the follow-up update can fill fields that depend on the id.
                string company_id = th.Insert(info, "db_company", "company_id");
                info["company_id"] = company_id;
                // A merchant with company_isjt = 1 becomes its own group head: company_jt is set
                // to its new id. CompanyUpdate applies the same rule.
                if (Convert.ToInt16(info["company_isjt"]) == 1)
                {
                    info["company_jt"] = company_id;
                }
                // An empty company_appid is replaced with the company id, so every row inserted
                // here gets a non-empty appid. For example, new id 57 stores company_appid "57".
                // That value then also goes into the DBNH mirror row.
                if (info["company_appid"].ToString() == "")
                {
                    info["company_appid"] = company_id;
                }
                // Writes the whole info dictionary back by company_id, so the derived company_jt
                // and company_appid reach the database inside the same transaction.
                th.Update(info, "db_company", "company_id");
                // Copies every db_field row whose field_company is 0 into new rows owned by the
                // new company, keeping field_table and field_content. Rows with company 0 serve as
                // the template set for each new merchant.
                th.ExecuteNonQuery("insert into db_field(field_table,field_content,field_company) select field_table,field_content,@company from db_field where field_company=0", DBHelper.CreateParameter("company", DbType.Int32, company_id));
                // Commit happens before the cache reset, the activity log and the DBNH mirror
                // insert, so those steps run outside the transaction.
                th.TSCommit();
                //重置缓存
                GestDao.CompanyById(datas_index, info["company_id"].ToString(), false);
                // A log entry is written only when a login was resolved. Its text is 添加商户 followed
                // by the brand.
                if (loginInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "添加商户 " + info["company_pinpai"].ToString(), "商户", "0");
                // The mirror row in DBNH stores datas_index as company_index and the new local id
                // as company_id2. CompanyUpdate and CompanyDelete find that row again by
                // company_id2.
                if (DBHelper.DBNH != null)
                {                    
                    DBHelper.DBNH.ExecuteNonQuery("insert into db_company(company_index,company_pinpai,company_appid,company_appid2,company_appid3,company_id2) values(@company_index, @company_pinpai,@company_appid,@company_appid2,@company_appid3,@company_id2)", DBHelper.CreateParameter("company_index", DbType.Int16, datas_index), DBHelper.CreateParameter("company_pinpai", DbType.String, info["company_pinpai"]), DBHelper.CreateParameter("company_appid", DbType.String, info["company_appid"]), DBHelper.CreateParameter("company_appid2", DbType.String, info["company_appid2"]), DBHelper.CreateParameter("company_appid3", DbType.String, info["company_appid3"]), DBHelper.CreateParameter("company_id2", DbType.Int32, company_id));
                }
                rem.code = 0;
                rem.msg = "操作成功";
                return rem;
            }
            catch (Exception ex)
            {
                // On an exception the transaction is rolled back and the full exception text goes
                // to the system log. The caller gets only code -1 and 系统错误.
                th.TSRollback();
                Log.WriteSysLog(ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 删除商户
        /// </summary>
        /// <param name="company_id"></param>
        /// <param name="sessionid"></param>
        /// <returns></returns>
        public static ReturnModel CompanyDelete(int datas_index, int company_id, string sessionid)
        {
            // Delete needs bit 4 (value 16) of login_quanxian4, or a super admin.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 4)) != (long)Math.Pow(2, 4) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            // The row is read before deletion because its appid, appid2 and brand are needed
            // afterwards, to build cache keys and to write the log text.
            Dictionary<string, object> companyInfo = DALHelp.SelectKey(datas_index, "company_id", company_id, "db_company", "company_name,company_appid,company_appid2,company_pinpai");
            TSHelper th = new TSHelper(datas_index);
            try
            {
                // The transaction holds only the delete statement. Cache clearing, logging and
                // mirror cleanup all run after the commit.
                th.Delete("company_id", company_id, "db_company");
                th.TSCommit();
                // Cache entries are cleared by setting them to null: company_id_{id},
                // company_{datas_index}_{appid} and company2_{datas_index}_{appid2}. An appid key
                // is skipped when the stored value is empty. Example: datas_index 1 and appid "x1"
                // clear "company_1_x1".
                Utils.SetCache("company_id_" + company_id, null);
                if (companyInfo["company_appid"].ToString() != "")
                    Utils.SetCache("company_" + datas_index + "_" + companyInfo["company_appid"], null);
                if (companyInfo["company_appid2"].ToString() != "")
                    Utils.SetCache("company2_" + datas_index + "_" + companyInfo["company_appid2"], null);
                if (loginInfo.Count > 0 && companyInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "删除商户 " + companyInfo["company_pinpai"].ToString(), "商户", "0");
                if (DBHelper.DBNH != null)
                {
                    // The mirror's company_appid3 is read before the mirror row is deleted,
                    // because that value keys the companyz_appid3_ cache entry. That key includes
                    // no datas_index.
                    DataRow dr = DBHelper.DBNH.ExecuteReader("select company_appid3 from db_company with (nolock) where company_id2=@company_id2",true, DBHelper.CreateParameter("company_id2", DbType.Int32, company_id));
                    if(dr!=null && dr["company_appid3"].ToString()!="")
                        Utils.SetCache("companyz_appid3_" + dr["company_appid3"].ToString(), null);
                    // The mirror row is removed by company_id2 alone, matching how it was
                    // inserted.
                    DBHelper.DBNH.ExecuteNonQuery("delete from db_company where company_id2=@company_id2", DBHelper.CreateParameter("company_id2", DbType.Int32, company_id));
                }
                rem.code = 0;
                rem.msg = "操作成功";
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                th.TSRollback();
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 修改商户
        /// </summary>
        /// <param name="info"></param>
        /// <returns></returns>
        public static ReturnModel CompanyUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // An empty sessionid skips authorization entirely. With a session, bit 3 (value 8) or
            // a super admin is required. Only keys present in info are checked and written, so
            // partial updates work, but info must always contain company_id.
            ReturnModel rem = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
                if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    rem.code = -1;
                    rem.msg = "没有权限";
                    return rem;
                }
            }
            // oldInfo holds the brand and the three appids as they were before the update. They
            // are compared with the new values to decide which cache keys to drop and which mirror
            // columns to rewrite. The old brand is also the name used in the log line.
            Dictionary<string, object> oldInfo = DALHelp.SelectKey(datas_index, "company_id", info["company_id"].ToString(), "db_company", "company_pinpai,company_appid,company_appid2,company_appid3");
            if (DBHelper.DBNH != null)
            {
                DataRow dr;
                if (info.ContainsKey("company_pinpai") && info["company_pinpai"].ToString() != "")
                {
                    // The DBNH brand check excludes this merchant's own mirror row with
                    // company_id2 <> company_id, so saving the same brand again is not a clash.
                    dr = DBHelper.DBNH.ExecuteReader("select company_index from db_company where company_pinpai=@company_pinpai and company_id2<>@company_id2", true, DBHelper.CreateParameter("company_pinpai", DbType.String, info["company_pinpai"]), DBHelper.CreateParameter("company_id2", DbType.Int32, info["company_id"]));
                    if (dr != null)
                    {
                        rem.code = -1;
                        rem.msg = "公司品牌重复，操作失败";
                        return rem;
                    }
                }
                if (info.ContainsKey("company_appid3") && info["company_appid3"].ToString() != "")
                {
                    dr = DBHelper.DBNH.ExecuteReader("select company_index from db_company where company_appid3=@company_appid3 and company_id2<>@company_id2", true, DBHelper.CreateParameter("company_appid3", DbType.String, info["company_appid3"]), DBHelper.CreateParameter("company_id2", DbType.Int32, info["company_id"]));
                    if (dr != null)
                    {
                        rem.code = -1;
                        rem.msg = "小程序原始ID重复，操作失败";
                        return rem;
                    }
                }
            }
            // The local brand check runs whenever the key is present, even when its value is
            // empty. The appid check needs a non-empty value. Both exclude the merchant's own row
            // by id.
            if (info.ContainsKey("company_pinpai") && SqlDao.GestDao.SelectCompanyNumbeByUpdate(datas_index, Convert.ToInt32(info["company_id"]), info["company_pinpai"].ToString()) > 0)
            {
                rem.code = -1;
                rem.msg = "公司品牌重复，操作失败";
                return rem;
            }
            if (info.ContainsKey("company_appid") && info["company_appid"].ToString() != "" && SqlDao.GestDao.SelectCompanyNumbeByUpdate2(datas_index, Convert.ToInt32(info["company_id"]), info["company_appid"].ToString()) > 0)
            {
                rem.code = -1;
                rem.msg = "小程序appid重复，操作失败";
                return rem;
            }
            // Setting company_isjt to 1 copies company_id into company_jt, making the merchant its
            // own group head. Any other value leaves company_jt as sent, or unchanged if absent.
            if (info.ContainsKey("company_isjt") && Convert.ToInt16(info["company_isjt"]) == 1)
            {
                info["company_jt"] = info["company_id"];
            }
            // DALHelp.Update writes only the keys in info, keyed by company_id. Cache, mirror and
            // log steps run only when it returns true. Otherwise the caller gets 操作失败.
            if (DALHelp.Update(datas_index, info, "db_company", "company_id"))
            {
                //重置缓存
                GestDao.CompanyById(datas_index, info["company_id"].ToString(), false);
                // When an appid changes, the old cache key is dropped and no new key is filled
                // here. Example: appid "a" changed to "b" on datas_index 2 clears "company_2_a".
                // An unchanged or absent appid leaves its key alone.
                if (info.ContainsKey("company_appid") && info["company_appid"].ToString() != oldInfo["company_appid"].ToString())
                    Utils.SetCache("company_" + datas_index.ToString() + "_" + oldInfo["company_appid"].ToString(), null);
                if (info.ContainsKey("company_appid2") && info["company_appid2"].ToString() != oldInfo["company_appid2"].ToString())
                    Utils.SetCache("company2_" + datas_index.ToString() + "_" + oldInfo["company_appid2"].ToString(), null);
                if (DBHelper.DBNH != null)
                {
                    // Builds a SET list holding only the mirror columns whose value changed. Each
                    // piece starts with a comma. Example: a changed brand and appid give
                    // ",company_pinpai=@company_pinpai,company_appid=@company_appid". When nothing
                    // changed, commSql stays "" and no mirror UPDATE runs.
                    string commSql = "";
                    List<IDbDataParameter> listPara = new List<IDbDataParameter>();
                    if (info.ContainsKey("company_pinpai") && info["company_pinpai"].ToString() != oldInfo["company_pinpai"].ToString())
                    {
                        commSql += ",company_pinpai=@company_pinpai";
                        listPara.Add(DBHelper.CreateParameter("company_pinpai", DbType.String, info["company_pinpai"]));
                    }
                    if (info.ContainsKey("company_appid") && info["company_appid"].ToString() != oldInfo["company_appid"].ToString())
                    {
                        commSql += ",company_appid=@company_appid";
                        listPara.Add(DBHelper.CreateParameter("company_appid", DbType.String, info["company_appid"]));
                    }
                    if (info.ContainsKey("company_appid2") && info["company_appid2"].ToString() != oldInfo["company_appid2"].ToString())
                    {
                        commSql += ",company_appid2=@company_appid2";
                        listPara.Add(DBHelper.CreateParameter("company_appid2", DbType.String, info["company_appid2"]));
                    }
                    if (info.ContainsKey("company_appid3") && info["company_appid3"].ToString() != oldInfo["company_appid3"].ToString())
                    {
                        commSql += ",company_appid3=@company_appid3";
                        listPara.Add(DBHelper.CreateParameter("company_appid3", DbType.String, info["company_appid3"]));

                        // The companyz_appid3_ entry for the old appid3 is cleared as soon as the
                        // change is found, before the mirror row is rewritten.
                        Utils.SetCache("companyz_appid3_" + oldInfo["company_appid3"].ToString(), null);
                    }
                    if (commSql != "")
                    {
                        // Substring(1, Length - 1) drops only the leading comma. company_id2 is
                        // added last as the WHERE parameter, after the SET parameters.
                        commSql = commSql.Substring(1, commSql.Length - 1);
                        listPara.Add(DBHelper.CreateParameter("company_id2", DbType.Int32, info["company_id"]));
                        DBHelper.DBNH.ExecuteNonQuery("update db_company set " + commSql + " where company_id2=@company_id2", listPara.ToArray());
                    }
                    // After the mirror write, the mirror's current company_appid3 is read back.
                    // When it is non-empty, it is passed to DataDao.CompanyByAppID3 with false,
                    // the same flag the local cache reset uses with CompanyById.
                    DataRow dr = DBHelper.DBNH.ExecuteReader("select company_appid3 from db_company with (nolock) where company_id2=@company_id2", true, DBHelper.CreateParameter("company_id2", DbType.Int32, info["company_id"]));
                    if (dr != null && dr["company_appid3"].ToString() != "")
                        SqlDao.DataDao.CompanyByAppID3(dr["company_appid3"].ToString(),false);
                }
                rem.code = 0;
                rem.msg = "操作成功";
                // The log line is written only after a successful update and only when a login was
                // resolved. It names the old brand.
                if (loginInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "修改商户 " + oldInfo["company_pinpai"].ToString(), "商户", "0");
            }
            else
            {
                rem.code = -1;
                rem.msg = "操作失败";
            }
            return rem;
        }
        /// <summary>
        /// 批量修改商户
        /// </summary>
        /// <returns></returns>
        public static ReturnModel CompanyUpdates(int datas_index, List<Dictionary<string, object>> list, string sessionid)
        {
            // Batch update needs bit 3 or a super admin. list must hold at least one element,
            // because the first company_id is read for the log text.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            // Only the first row's brand is fetched, for the log message. For example, three rows
            // starting with brand X log 批量修改商户 X等3个.
            Dictionary<string, object> oldInfo = DALHelp.SelectKey(datas_index, "company_id", list[0]["company_id"].ToString(), "db_company with (nolock)", "company_id,company_pinpai");
            // DALHelp.Updates returns a count, and any value above zero counts as success. After
            // that, the cached row of each listed company_id is reset in list order.
            if (DALHelp.Updates(datas_index, list, "db_company", "company_id") > 0)
            {
                rem.code = 0;
                rem.msg = "操作成功";
                for (int i = 0; i < list.Count; i++)
                {
                    //重置缓存
                    GestDao.CompanyById(datas_index, list[i]["company_id"].ToString(), false);
                }
                if (loginInfo.Count > 0 && oldInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "批量修改商户 " + oldInfo["company_pinpai"].ToString() + "等" + list.Count.ToString() + "个", "商户", "0");
            }
            else
            {
                rem.code = -1;
                rem.msg = "操作失败";
            }
            return rem;
        }
        /// <summary>
        /// 查询单个商户
        /// </summary>
        /// <param name="appid"></param>
        /// <returns></returns>
        public static ReturnModel CompanyOneByAppID(int datas_index,string appid, string type = "")
        {
            // Finds a merchant by appid through BLLBase.CheckCompanyAuthorization, which fills
            // b.companyInfo. type is passed through unchanged. A non-zero code is returned as is.
            // An exception is logged and answered with a new ReturnModel whose fields keep their
            // default values.
            try
            {
                BLLBase b = new BLLBase(datas_index);
                ReturnModel rem = b.CheckCompanyAuthorization(appid, type);
                Dictionary<string, object> companyInfo = b.companyInfo;
                if (rem.code != 0)
                    return rem;
                rem.data = companyInfo;
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                return new ReturnModel();
            }
        }
        /// <summary>
        /// 查询单个商户(Id)
        /// </summary>
        /// <returns></returns>
        public static ReturnModel CompanyOneByID(int datas_index, string company_id)
        {
            // No session is checked here. The row comes from CompanyById with true, while the
            // write paths call it with false after a change.
            ReturnModel rem = new ReturnModel();
            rem.data = SqlDao.GestDao.CompanyById(datas_index,company_id, true);
            rem.code = 0;
            return rem;
        }
        /// <summary>
        /// 添加商户资金
        /// </summary>
        public static ReturnModel MoneyInsert(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Crediting a balance always needs a session. An empty sessionid returns 没有权限, rather
            // than skipping the check as CompanyUpdate does. With a session, bit 3 or a super
            // admin is required.
            ReturnModel rem = new ReturnModel();
            Dictionary<string, object> loginInfo = new Dictionary<string, object>();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
                if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    rem.code = -1;
                    rem.msg = "没有权限";
                    return rem;
                }
            }
            else
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            // info must hold money_company, money_money and money_adddate. The current balance is
            // read first so the ledger row can record the balance after this entry.
            Dictionary<string, object> companyInfo = DALHelp.SelectKey(datas_index, "company_id", info["money_company"].ToString(), "db_company with (nolock)", "company_id,company_money");
            decimal money = Convert.ToDecimal(companyInfo["company_money"]);
            decimal moneyn = Convert.ToDecimal(info["money_money"]);
            info["money_money"] = moneyn;
            // money_moneyy is the balance after the entry. For example, a balance of 100.00 plus
            // money_money 50 gives 150.00. It comes from the balance read above, while the company
            // row itself is incremented in SQL below.
            info["money_moneyy"] = money + moneyn;
            // Each entry gets a fresh Utils.CreateID as money_bianhao. money_orderbianhao is
            // empty, and money_paydate copies money_adddate.
            info["money_bianhao"] = Utils.CreateID;
            info["money_orderbianhao"] = "";
            info["money_paydate"] = info["money_adddate"];
            TSHelper th = new TSHelper(datas_index);
            try
            {
                // The ledger insert and the balance increment share one transaction. The increment
                // is written as company_money = company_money + @money_money, so it adds to
                // whatever value the row holds when the statement runs, not to the value read
                // earlier.
                MoneyBLL.MoneyInsert(datas_index, info, th);
                th.ExecuteNonQuery("update db_company set company_money=company_money+@money_money where company_id=@company_id", DBHelper.CreateParameter("company_id", DbType.Int32, companyInfo["company_id"]), DBHelper.CreateParameter("money_money", DbType.Decimal, moneyn));
                th.TSCommit();
                rem.code = 0;
                rem.msg = "操作成功";
                //重置缓存
                GestDao.CompanyById(datas_index, companyInfo["company_id"].ToString(), false);
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                th.TSRollback();
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 提现
        /// </summary>
        public static ReturnModel MoneyTixian(int datas_index,string company_id, string company_bankname, string company_bankcode, string company_banktype, string company_bankno, decimal money_money)
        {
            // Withdrawal steps, in order: validate the amount, load the merchant, compute the fee,
            // check the balance and the once-a-day rule, write a ledger row and debit the balance
            // in one transaction, then, in one payout mode, call the Joinpay transfer. No session
            // is checked; company_id is taken as given.
            ReturnModel rem = new ReturnModel();
            // Zero and negative amounts are rejected before anything is read.
            if (money_money <= 0)
            {
                rem.code = -1;
                rem.msg = "请输入提现金额！";
                return rem;
            }
            Dictionary<string, object> companyInfo = SqlDao.GestDao.CompanyById(datas_index,company_id, true);
            // An unknown company_id gives an empty dictionary, which is reported with the same
            // 余额不足 message as a low balance.
            if (companyInfo.Count == 0)
            {
                rem.code = -1;
                rem.msg = "余额不足！";
                return rem;
            }
            // Fee rates, the payout mode, the site address and the Joinpay credentials all come
            // from ConfigOne(datas_index, "").data.
            Dictionary<string, object> config = ConfigOne(datas_index, "").data;
            string website = config["config_website"].ToString();
            decimal config_moneytx = Convert.ToDecimal(config["config_moneytx"]);
            decimal config_moneytx2 = Convert.ToDecimal(config["config_moneytx2"]);

            decimal config_moneytx3 = Convert.ToDecimal(config["config_moneytx3"]);
            decimal config_moneytx4 = Convert.ToDecimal(config["config_moneytx4"]);
            // Bank type "2" switches both fee settings to config_moneytx3 and config_moneytx4. Any
            // other type keeps config_moneytx and config_moneytx2.
            if (company_banktype == "2")
            {
                config_moneytx = config_moneytx3;
                config_moneytx2 = config_moneytx4;
            }
            // The fixed fee is charged once per started block of 50000. The percentage fee is
            // config_moneytx percent of the amount. Example: 120000 with rate 0.6 and fixed fee 2
            // gives ceil(2.4) = 3 blocks, so 3 × 2 = 6, plus 120000 × 0.6 / 100 = 720, for a
            // totalmoney of 726.
            config_moneytx2 = Math.Ceiling(money_money / 50000) * config_moneytx2;
            short config_paymode = Convert.ToInt16(config["config_paymode"]);
            decimal money = Convert.ToDecimal(companyInfo["company_money"]);
            decimal totalmoney = money_money * config_moneytx / 100 + config_moneytx2;
            // Two checks share the 余额不足 message. The balance must cover the full amount, and the
            // amount must cover its own fee. Example: withdrawing 10 with a fee of 12 fails the
            // second check even when the balance is large.
            if (money - money_money < 0)
            {
                rem.code = -1;
                rem.msg = "余额不足！";
                return rem;
            }
            if (money_money - totalmoney < 0)
            {
                rem.code = -1;
                rem.msg = "余额不足！";
                return rem;
            }
            // Counts this merchant's own withdrawal rows (money_member 0, money_gys 0, class 提现)
            // added after today's date, which as a DateTime parameter means today at midnight. Any
            // such row blocks a second withdrawal the same day.
            int moneyt = Convert.ToInt16(DBHelper.DBNList[datas_index].ExecuteScalar("select count(money_id) from db_money where money_adddate>@startdate and money_company=@money_company and money_member=0 and money_gys=0 and money_class='提现'", DBHelper.CreateParameter("startdate", DbType.DateTime, DateTime.Now.ToString("yyyy-MM-dd")), DBHelper.CreateParameter("money_company", DbType.Int32, company_id)));
            if (moneyt > 0)
            {
                rem.code = -1;
                rem.msg = "每日限提现一次！";
                return rem;
            }
            //更新银行
            company_bankname = company_bankname.Trim().Replace(" ", "");
            // All spaces are removed from the bank fields, not just those at the ends. For
            // example, "1234 5678" is stored as "12345678". The cleaned values go into the ledger
            // row, the company row and the Joinpay call.
            company_bankcode = company_bankcode.Trim().Replace(" ", "");
            company_bankno = company_bankno.Trim().Replace(" ", "");
            // The in-memory row gets the new balance so the ledger's money_moneyy shows balance
            // minus amount. The database debit happens later, in the transaction.
            companyInfo["company_money"] = money - money_money;
            companyInfo["company_bankname"] = company_bankname;
            companyInfo["company_bankcode"] = company_bankcode;
            companyInfo["company_banktype"] = company_banktype;
            companyInfo["company_bankno"] = company_bankno;
            // One CreateID value is both the ledger's money_bianhao and the order number sent to
            // Joinpay, so a payout can be matched to its ledger row.
            string bianhao = Utils.CreateID;
            //添加提现记录
            Dictionary<string, object> info = new Dictionary<string, object>();
            info.Add("money_company", company_id);
            info.Add("money_bianhao", bianhao);
            info.Add("money_orderbianhao", "");
            info.Add("money_member", 0);
            info.Add("money_gys", 0);
            info.Add("money_login", 0);
            info.Add("money_class", "提现");
            // The withdrawal is stored as a negative money_money, with the computed fee in
            // money_feiyong. money_statu starts at 0, and money_txtype is 2.
            info.Add("money_money", -money_money);
            info.Add("money_feiyong", totalmoney);
            info.Add("money_moneysong", 0);
            info.Add("money_point", 0);
            info.Add("money_moneyy", companyInfo["company_money"]);
            info.Add("money_moneysongy", 0);
            info.Add("money_pointy", 0);
            info.Add("money_adddate", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            info.Add("money_memo", "提现");
            info.Add("money_statu", 0);
            info.Add("money_bankname", company_bankname);
            info.Add("money_bankcode", company_bankcode);
            info.Add("money_banktype", company_banktype);
            info.Add("money_bankno", company_bankno);
            info.Add("money_txtype", 2);
            TSHelper th = new TSHelper(datas_index);
            try
            {
                MoneyBLL.MoneyInsert(datas_index, info, th);
                // The debit matches only while company_money >= amount. If the balance fell after
                // it was read, zero rows change: the ledger insert is rolled back, the cached row
                // is reset and 余额不足 is returned. The same statement saves the cleaned bank details
                // on the company row.
                if (th.ExecuteNonQuery("update db_company set company_money=company_money-@money_money,company_bankname=@company_bankname,company_bankcode=@company_bankcode,company_banktype=@company_banktype,company_bankno=@company_bankno where company_id=@company_id and company_money>=@money_money", DBHelper.CreateParameter("company_id", DbType.Int32, company_id), DBHelper.CreateParameter("money_money", DbType.Decimal, money_money), DBHelper.CreateParameter("company_bankname", DbType.String, company_bankname), DBHelper.CreateParameter("company_bankcode", DbType.String, company_bankcode), DBHelper.CreateParameter("company_banktype", DbType.Int16, company_banktype), DBHelper.CreateParameter("company_bankno", DbType.String, company_bankno)) == 0)
                {
                    th.TSRollback();
                    GestDao.CompanyById(datas_index, company_id, false);
                    rem.code = -1;
                    rem.msg = "余额不足！";
                    return rem;
                }
                // The cache reset comes after the commit, so it reloads the debited balance.
                th.TSCommit();
                rem.code = 0;
                rem.msg = "操作成功";
                //重置缓存
                GestDao.CompanyById(datas_index, company_id, false);
                // Only config_paymode 3 with an amount under 10000 triggers an immediate Joinpay
                // transfer. Its ReturnModel replaces the success result, while the debit stays
                // committed. The amount sent is net of fee: 5000 at rate 0.6 and fixed fee 2 costs
                // 32, so "4968.00" is sent. Bank type "1" maps to "201", any other type to "204".
                if (config_paymode == 3 && money_money < 10000)
                {
                    //移动支付
                    rem = APIBLL.JoinpayTixian(config["config_joinpay_mchid"].ToString(), config["config_joinpay_mchkey"].ToString(), bianhao, company_bankcode, company_bankname, company_banktype == "1" ? "201" : "204", company_bankno, (money_money - totalmoney).ToString("F2"), website + "/Api/Pay/JoinPayNotify2.aspx");
                }
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("SystemBLL_MoneyTixian|" + ex.ToString());
                th.TSRollback();
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 获取授权二维码地址
        /// </summary>
        public static ReturnModel GetOpenAuthPath(int datas_index, string appid, string sessionid)
        {
            // Returns in rem.attr the WeChat open-platform authorization page address for one
            // merchant appid. Needs bit 3 or a super admin.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            Dictionary<string, object> config = ConfigOne(datas_index, "").data;
            string config_website = config["config_website"].ToString();
            string config_openappid = config["config_openappid"].ToString();
            string config_opensecret = config["config_opensecret"].ToString();
            string config_openticket = config["config_openticket"].ToString();
            // A component token is obtained from the platform appid, secret and ticket in config,
            // then a pre-auth code from that token. Both go into the address. Its redirect target
            // is config_website plus the wxopenauth handler, and biz_appid is the merchant's
            // appid.
            string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
            string preauthcode = WeixinOpenBLL.GetCacheAuthOpen(config_openappid, tokenopen);
            string authpath = "https://mp.weixin.qq.com/cgi-bin/componentloginpage?component_appid=" + config_openappid + "&pre_auth_code=" + preauthcode + "&redirect_uri=" + config_website + "/Api/Receive/wxopenauth.ashx&biz_appid=" + appid;
            rem.attr = authpath;
            return rem;
        }
        /// <summary>
        /// 批量上传
        /// </summary>
        public static ReturnModel UploadTemplate(int datas_index, List<string> list, string sessionid)
        {
            // Batch code upload: for each appid, commits one platform template to that mini
            // program, using config_version2 as both the version and the description. Needs bit 3
            // or a super admin.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string config_version2 = config["config_version2"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                //调用模板列表接口
                List<Dictionary<string, object>> tempList= WeixinOpenBLL.GetTemplateList(tokenopen);
                if (tempList.Count == 0)
                {
                    rem.code = -1;
                    rem.msg = "没有可调用模板";
                    return rem;
                }
                string templateid = tempList[tempList.Count - 1]["template_id"].ToString();

                rem.code = 0;
                rem.msg = "";
                // Each appid is handled separately. A failure sets code -1, appends a message
                // ending in <br />, and moves on to the next appid. Row numbers in messages start
                // at zero, so an empty second entry reports 第1行.
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] == "")
                    {
                        rem.code = -1;
                        rem.msg += "第" + i + "行appid为空<br />";
                        continue;
                    }
                    // The merchant row is used here only to put the brand into the message when
                    // the authorizer token comes back empty.
                    Dictionary<string, object> companyInfo = SqlDao.GestDao.CompanyByAppId(datas_index, list[i], "");
                    string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, list[i], config_openappid, tokenopen);
                    if (authorizerToken == "")
                    {
                        rem.code = -1;
                        rem.msg += companyInfo["company_pinpai"].ToString() + "调用授权失败，请重新授权<br />";
                        continue;
                    }
                    Dictionary<string, object> data = new Dictionary<string, object>();
                    data.Add("template_id", templateid);
                    // ext_json is itself a JSON string placed inside data. After serialization it
                    // appears as an escaped string value, not as a nested object.
                    data.Add("ext_json", "{\"extAppid\":\"" + list[i] + "\"}");
                    data.Add("user_version", config_version2);
                    data.Add("user_desc", config_version2);
                    string json = Newtonsoft.Json.JsonConvert.SerializeObject(data);
                    //提交代码
                    string returnDataStr = WeixinOpenBLL.OpenCommit(authorizerToken, json);
                    Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                    // A reply counts only if it parses to a dictionary containing errcode.
                    // Anything else is reported as 上传失败 for that appid.
                    if (returnData != null && returnData.ContainsKey("errcode"))
                    {
                        string errcode = returnData["errcode"].ToString();
                        string errmsg = returnData["errmsg"].ToString();
                        // On errcode "0", every row with this appid is marked uploaded:
                        // company_versioncheck takes config_version2 and company_checkstatu
                        // becomes 1. AuditTemplate later moves that status to 2.
                        if (errcode == "0")
                        {
                            //重置最新版本号
                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_company set company_versioncheck=@company_versioncheck,company_checkstatu=1 where company_appid=@company_appid", DBHelper.CreateParameter("company_appid", DbType.String, list[i]), DBHelper.CreateParameter("company_versioncheck", DbType.String, config_version2));
                        }
                        else
                        {
                            rem.code = -1;
                            rem.msg += list[i] + errmsg + "<br />";
                        }
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg += list[i] + "上传失败<br />";
                    }
                }
                // A clean run ends with code 0 and 操作成功. Any failure leaves code -1 with all
                // messages joined, and the appids that succeeded keep their database changes.
                if (rem.msg == "" && rem.code == 0)
                {
                    rem.msg = "操作成功";
                }
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_UploadTemplate|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 批量提交审核
        /// </summary>
        public static ReturnModel AuditTemplate(int datas_index, List<string> list, string sessionid)
        {
            // Batch submission for review, one platform call per appid. Needs bit 3 or a super
            // admin.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                rem.code = 0;
                rem.msg = "";
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] == "")
                    {
                        rem.code = -1;
                        rem.msg += "第" + i + "行appid为空<br />";
                        continue;
                    }
                    Dictionary<string, object> companyInfo = SqlDao.GestDao.CompanyByAppId(datas_index, list[i], "");
                    string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, list[i], config_openappid, tokenopen);
                    if (authorizerToken == "")
                    {
                        rem.code = -1;
                        rem.msg += companyInfo["company_pinpai"].ToString() + "调用授权失败，请重新授权<br />";
                        continue;
                    }
                    //提交审核
                    string returnDataStr = WeixinOpenBLL.OpenAudit(authorizerToken);
                    Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                    if (returnData != null && returnData.ContainsKey("errcode"))
                    {
                        string errcode = returnData["errcode"].ToString();
                        string errmsg = returnData["errmsg"].ToString();
                        // Success sets company_checkstatu 2 and company_checking 1 on every row
                        // with this appid. The cached row is then reset by the merchant's
                        // company_id.
                        if (errcode == "0")
                        {
                            //更新审核状态
                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_company set company_checkstatu=2,company_checking=1 where company_appid=@company_appid", DBHelper.CreateParameter("company_appid", DbType.String, list[i]));
                            // The in-memory dictionary gets the same company_checking value just
                            // written to the database, before the cache reset by id.
                            companyInfo["company_checking"] = 1;
                            //重置缓存
                            GestDao.CompanyById(datas_index, companyInfo["company_id"].ToString(), false);
                        }
                        else
                        {
                            rem.code = -1;
                            rem.msg += list[i] + errmsg + "<br />";
                        }
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg += list[i] + "提审失败<br />";
                    }
                }
                if (rem.msg == "" && rem.code == 0)
                {
                    rem.msg = "操作成功";
                }
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_AuditTemplate|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 批量查询审核
        /// </summary>
        public static ReturnModel SearchTemplate(int datas_index, List<string> list, string sessionid)
        {
            // Batch review-status query. An empty sessionid skips the login and permission checks,
            // unlike the other batch methods.
            ReturnModel rem = new ReturnModel();
            if (sessionid != "")
            {
                BLLBase b = new BLLBase(datas_index);
                rem = b.CheckUserAuthorization(sessionid);
                Dictionary<string, object> loginInfo = b.loginInfo;
                if (rem.code != 0)
                    return rem;
                if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
                {
                    rem.code = -1;
                    rem.msg = "没有权限";
                    return rem;
                }
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                rem.code = 0;
                rem.msg = "";
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] == "")
                    {
                        rem.code = -1;
                        rem.msg += "第" + i + "行appid为空<br />";
                        continue;
                    }
                    Dictionary<string, object> companyInfo = SqlDao.GestDao.CompanyByAppId(datas_index, list[i], "");
                    string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, list[i], config_openappid, tokenopen);
                    if (authorizerToken == "")
                    {
                        rem.code = -1;
                        rem.msg += companyInfo["company_pinpai"].ToString() + "调用授权失败，请重新授权<br />";
                        continue;
                    }
                    //查询审核
                    string returnDataStr = WeixinOpenBLL.OpenSearch(authorizerToken);
                    Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                    if (returnData != null && returnData.ContainsKey("errcode"))
                    {
                        string errcode = returnData["errcode"].ToString();
                        string errmsg = returnData["errmsg"].ToString();
                        if (errcode == "0")
                        {
                            // The platform status sets the local state. "0" sets
                            // company_checkstatu 3. "1" sets 4 and stores reason in
                            // company_checkmemo. "3" sets 1 and stores reason. Each of these
                            // clears company_checking. Any other status leaves the row as it was.
                            string status = returnData["status"].ToString();
                            if (status == "0")
                            {
                                //成功
                                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_company set company_checkstatu=3,company_checking=0 where company_appid=@company_appid", DBHelper.CreateParameter("company_appid", DbType.String, list[i]));
                                companyInfo["company_checking"] = 0;
                                //重置缓存
                                GestDao.CompanyById(datas_index, companyInfo["company_id"].ToString(), false);
                            }
                            else if (status == "1")
                            {
                                //失败
                                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_company set company_checkstatu=4,company_checking=0,company_checkmemo=@company_checkmemo where company_appid=@company_appid", DBHelper.CreateParameter("company_appid", DbType.String, list[i]), DBHelper.CreateParameter("company_checkmemo", DbType.String, returnData["reason"].ToString().Replace("\"", " ")));
                                // Double quotes in reason become spaces, both in company_checkmemo
                                // and in the Temp\Open log line, which starts with the brand and a
                                // pipe.
                                Log.WriteSysLog("Temp\\Open", companyInfo["company_pinpai"].ToString()+"|"+ returnData["reason"].ToString().Replace("\"", " "));
                                companyInfo["company_checking"] = 0;
                                //重置缓存
                                GestDao.CompanyById(datas_index, companyInfo["company_id"].ToString(), false);
                            }
                            else if(status== "3")
                            {
                                //延后审核
                                DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_company set company_checkstatu=1,company_checking=0,company_checkmemo=@company_checkmemo where company_appid=@company_appid", DBHelper.CreateParameter("company_appid", DbType.String, list[i]), DBHelper.CreateParameter("company_checkmemo", DbType.String, returnData["reason"].ToString().Replace("\"", " ")));
                                Log.WriteSysLog("Temp\\Open", companyInfo["company_pinpai"].ToString() + "|" + returnData["reason"].ToString().Replace("\"", " "));
                                companyInfo["company_checking"] = 0;
                                //重置缓存
                                GestDao.CompanyById(datas_index, companyInfo["company_id"].ToString(), false);
                            }
                        }
                        else
                        {
                            rem.code = -1;
                            rem.msg += list[i] + errmsg + "<br />";
                        }
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg += list[i] + "查询失败<br />";
                    }
                }
                if (rem.msg == "" && rem.code == 0)
                {
                    rem.msg = "操作成功";
                }
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_SearchTemplate|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 批量发布待审核
        /// </summary>
        public static ReturnModel FabuTemplate(int datas_index, List<string> list, string sessionid)
        {
            // Batch release of reviewed code, one platform call per appid. Needs bit 3 or a super
            // admin.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string config_version2 = config["config_version2"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                rem.code = 0;
                rem.msg = "";
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] == "")
                    {
                        rem.code = -1;
                        rem.msg += "第" + i + "行appid为空<br />";
                        continue;
                    }
                    // The merchant row supplies company_id for the cache reset after a successful
                    // release, and the brand for the message if the token is missing.
                    Dictionary<string, object> companyInfo = SqlDao.GestDao.CompanyByAppId(datas_index, list[i], "");
                    string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, list[i], config_openappid, tokenopen);
                    if (authorizerToken == "")
                    {
                        rem.code = -1;
                        rem.msg += companyInfo["company_pinpai"].ToString() + "调用授权失败，请重新授权<br />";
                        continue;
                    }
                    //发布代码
                    string returnDataStr = WeixinOpenBLL.OpenFabu(authorizerToken);
                    Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                    if (returnData != null && returnData.ContainsKey("errcode"))
                    {
                        string errcode = returnData["errcode"].ToString();
                        string errmsg = returnData["errmsg"].ToString();
                        // On success, company_version takes config_version2 and both review fields
                        // go back to 0, the state before the next upload.
                        if (errcode == "0")
                        {
                            //更新版本
                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_company set company_version=@version,company_checkstatu=0,company_checking=0 where company_appid=@company_appid", DBHelper.CreateParameter("company_appid", DbType.String, list[i]), DBHelper.CreateParameter("version", DbType.String, config_version2));
                            companyInfo["company_checking"] = 0;
                            //重置缓存
                            GestDao.CompanyById(datas_index, companyInfo["company_id"].ToString(), false);
                        }
                        else
                        {
                            rem.code = -1;
                            rem.msg += list[i] + errmsg + "<br />";
                        }
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg += list[i] + "发布失败<br />";
                    }
                }
                if (rem.msg == "" && rem.code == 0)
                {
                    rem.msg = "操作成功";
                }
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_FabuTemplate|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 批量版本回退
        /// </summary>
        public static ReturnModel BackTemplate(int datas_index, List<string> list, string sessionid)
        {
            // Batch version rollback. On success, company_version and company_versioncheck are
            // both cleared to empty strings on every row with the appid.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                rem.code = 0;
                rem.msg = "";
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] == "")
                    {
                        rem.code = -1;
                        rem.msg += "第" + i + "行appid为空<br />";
                        continue;
                    }
                    Dictionary<string, object> companyInfo = SqlDao.GestDao.CompanyByAppId(datas_index, list[i], "");
                    string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, list[i], config_openappid, tokenopen);
                    if (authorizerToken == "")
                    {
                        rem.code = -1;
                        rem.msg += companyInfo["company_pinpai"].ToString() + "调用授权失败，请重新授权<br />";
                        continue;
                    }
                    //版本回退
                    string returnDataStr = WeixinOpenBLL.OpenBack(authorizerToken);
                    Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                    if (returnData != null && returnData.ContainsKey("errcode"))
                    {
                        string errcode = returnData["errcode"].ToString();
                        string errmsg = returnData["errmsg"].ToString();
                        if (errcode == "0")
                        {
                            //重置最新版本号
                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_company set company_version='',company_versioncheck='' where company_appid=@company_appid", DBHelper.CreateParameter("company_appid", DbType.String, list[i]));
                        }
                        else
                        {
                            rem.code = -1;
                            rem.msg += list[i] + errmsg + "<br />";
                        }
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg += list[i] + "版本回退失败<br />";
                    }
                }
                if (rem.msg == "" && rem.code == 0)
                {
                    rem.msg = "操作成功";
                }
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_BackTemplate|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 审核撤回
        /// </summary>
        public static ReturnModel AuditBack(int datas_index, List<string> list, string sessionid)
        {
            // Withdraws pending reviews. On success the row returns to company_checkstatu 1 with
            // company_checking 0, the same state an upload leaves.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                rem.code = 0;
                rem.msg = "";
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] == "")
                    {
                        rem.code = -1;
                        rem.msg += "第" + i + "行appid为空<br />";
                        continue;
                    }
                    Dictionary<string, object> companyInfo = SqlDao.GestDao.CompanyByAppId(datas_index, list[i], "");
                    string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, list[i], config_openappid, tokenopen);
                    if (authorizerToken == "")
                    {
                        rem.code = -1;
                        rem.msg += companyInfo["company_pinpai"].ToString() + "调用授权失败，请重新授权<br />";
                        continue;
                    }
                    //审核撤回
                    string returnDataStr = WeixinOpenBLL.AuditBack(authorizerToken);
                    Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                    if (returnData != null && returnData.ContainsKey("errcode"))
                    {
                        string errcode = returnData["errcode"].ToString();
                        string errmsg = returnData["errmsg"].ToString();
                        if (errcode == "0")
                        {
                            //重置为已上传
                            DBHelper.DBNList[datas_index].ExecuteNonQuery("update db_company set company_checkstatu=1,company_checking=0 where company_appid=@company_appid", DBHelper.CreateParameter("company_appid", DbType.String, list[i]));
                            companyInfo["company_checking"] = 0;
                            //重置缓存
                            GestDao.CompanyById(datas_index, companyInfo["company_id"].ToString(), false);
                        }
                        else
                        {
                            rem.code = -1;
                            rem.msg += list[i] + errmsg + "<br />";
                        }
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg += list[i] + "版本回退失败<br />";
                    }
                }
                if (rem.msg == "" && rem.code == 0)
                {
                    rem.msg = "操作成功";
                }
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_BackTemplate|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 批量设置隐私保护
        /// </summary>
        public static ReturnModel SetPrivacy(int datas_index, List<string> list, string sessionid)
        {
            // Applies privacy settings per appid, passing the merchant's company_userwx value to
            // WeixinOpenBLL.OpenSetPrivacy. Success writes nothing locally, and only failures add
            // messages.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                rem.code = 0;
                rem.msg = "";
                for (int i = 0; i < list.Count; i++)
                {
                    if (list[i] == "")
                    {
                        rem.code = -1;
                        rem.msg += "第" + i + "行appid为空<br />";
                        continue;
                    }
                    Dictionary<string, object> companyInfo = SqlDao.GestDao.CompanyByAppId(datas_index, list[i], "");
                    string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, list[i], config_openappid, tokenopen);
                    if (authorizerToken == "")
                    {
                        rem.code = -1;
                        rem.msg += companyInfo["company_pinpai"].ToString() + "调用授权失败，请重新授权<br />";
                        continue;
                    }
                    //设置用户隐私保护指引
                    string returnDataStr = WeixinOpenBLL.OpenSetPrivacy(authorizerToken, companyInfo["company_userwx"].ToString());
                    Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                    if (returnData != null && returnData.ContainsKey("errcode"))
                    {
                        string errcode = returnData["errcode"].ToString();
                        string errmsg = returnData["errmsg"].ToString();
                        if (errcode != "0")
                        {
                            rem.code = -1;
                            rem.msg += list[i] + errmsg + "<br />";
                        }
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg += list[i] + "设置用户隐私保护指引失败<br />";
                    }
                }
                if (rem.msg == "" && rem.code == 0)
                {
                    rem.msg = "操作成功";
                }
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_OpenSetPrivacy|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 获取用户隐私保护指引
        /// </summary>
        public static ReturnModel GetPrivacy(int datas_index, string appid, string sessionid)
        {
            // The single-appid methods from here on share one shape: permission bit 3 or a super
            // admin, a component token, an authorizer token for the appid, one platform call, and
            // errcode "0" as success. On failure the platform's errmsg is returned.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                if (appid == "")
                {
                    rem.code = -1;
                    rem.msg = "appid为空";
                }
                string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, appid, config_openappid, tokenopen);
                if (authorizerToken == "")
                {
                    rem.code = -1;
                    rem.msg = "调用授权失败，请重新授权";
                }
                //获取用户隐私保护指引
                string returnDataStr = WeixinOpenBLL.OpenGetPrivacy(authorizerToken);
                // The reply is parsed into a dictionary. A null result, or one without errcode,
                // gives 操作失败.
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        rem.code = 0;
                        rem.msg = "操作成功";
                        // The raw response text is returned in rem.attr for the caller to parse.
                        rem.attr = returnDataStr;
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg = errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_OpenGetPrivacy|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 加急审核
        /// </summary>
        public static ReturnModel AuditLimit(int datas_index, string appid, string sessionid)
        {
            // Requests expedited review. On success the whole parsed response dictionary is
            // returned in rem.data.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                if (appid == "")
                {
                    rem.code = -1;
                    rem.msg = "appid为空";
                }
                string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, appid, config_openappid, tokenopen);
                if (authorizerToken == "")
                {
                    rem.code = -1;
                    rem.msg = "调用授权失败，请重新授权";
                }
                //加急审核
                string returnDataStr = WeixinOpenBLL.AuditLimit(authorizerToken);
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        rem.data = returnData;
                        rem.code = 0;
                        rem.msg = "操作成功";
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg = errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_AuditLimit|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 微信小程序注册
        /// </summary>
        public static ReturnModel RegMini(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            // Registers a mini program using the component token directly, with no authorizer
            // token, and passes info to WeixinOpenBLL.RegMini unchanged.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                //调用注册接口
                string returnDataStr = WeixinOpenBLL.RegMini(tokenopen, info);
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        rem.code = 0;
                        rem.msg = "操作成功";
                    }
                    else
                    {
                        rem.code = -1;
                        // Unlike the other single calls, this failure message joins errcode and
                        // errmsg with a pipe.
                        rem.msg = errcode+"|"+errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_RegMini|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 查询人员列表
        /// </summary>
        public static ReturnModel PersonList(int datas_index, string appid, string sessionid)
        {
            // Lists the mini program's members for one appid.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                if (appid == "")
                {
                    rem.code = -1;
                    rem.msg = "appid为空";
                }
                string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, appid, config_openappid, tokenopen);
                if (authorizerToken == "")
                {
                    rem.code = -1;
                    rem.msg = "调用授权失败，请重新授权";
                }
                //查询人员列表
                string returnDataStr = WeixinOpenBLL.PersonList(authorizerToken);
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        string members = returnData["members"].ToString();
                        // The members array is turned back into JSON text with ToString and parsed
                        // into rem.list, one dictionary per member.
                        rem.list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(members);
                        rem.code = 0;
                        rem.msg = "操作成功";
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg = errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_PersonList|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 添加成员
        /// </summary>
        public static ReturnModel PersonAdd(int datas_index, string appid,string wechatid,string sessionid)
        {
            // Adds a member by wechatid. On success, the userstr from the reply is returned in
            // rem.attr.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                if (appid == "")
                {
                    rem.code = -1;
                    rem.msg = "appid为空";
                }
                string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, appid, config_openappid, tokenopen);
                if (authorizerToken == "")
                {
                    rem.code = -1;
                    rem.msg = "调用授权失败，请重新授权";
                }
                //添加成员
                string returnDataStr = WeixinOpenBLL.PersonAdd(authorizerToken, wechatid);
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        // This userstr is the value PersonDel takes to remove the same member.
                        string userstr = returnData["userstr"].ToString();
                        rem.attr = userstr;
                        rem.code = 0;
                        rem.msg = "操作成功";
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg = errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_PersonAdd|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 删除成员
        /// </summary>
        public static ReturnModel PersonDel(int datas_index, string appid, string userstr, string sessionid)
        {
            // Removes the member identified by userstr, the value PersonAdd returned in rem.attr.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                if (appid == "")
                {
                    rem.code = -1;
                    rem.msg = "appid为空";
                }
                string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, appid, config_openappid, tokenopen);
                if (authorizerToken == "")
                {
                    rem.code = -1;
                    rem.msg = "调用授权失败，请重新授权";
                }
                //删除成员
                string returnDataStr = WeixinOpenBLL.PersonDel(authorizerToken, userstr);
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        rem.code = 0;
                        rem.msg = "操作成功";
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg = errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_PersonDel|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 查询已添加的插件
        /// </summary>
        public static ReturnModel PluginList(int datas_index, string appid, string sessionid)
        {
            // Lists the plugins added to the mini program for one appid.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                if (appid == "")
                {
                    rem.code = -1;
                    rem.msg = "appid为空";
                }
                string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, appid, config_openappid, tokenopen);
                if (authorizerToken == "")
                {
                    rem.code = -1;
                    rem.msg = "调用授权失败，请重新授权";
                }
                //查询已添加的插件
                string returnDataStr = WeixinOpenBLL.PluginList(authorizerToken);
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        string plugin_list = returnData["plugin_list"].ToString();
                        // plugin_list is parsed into rem.list the same way PersonList parses
                        // members.
                        rem.list = Newtonsoft.Json.JsonConvert.DeserializeObject<List<Dictionary<string, object>>>(plugin_list);
                        rem.code = 0;
                        rem.msg = "操作成功";
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg = errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_PluginList|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 添加插件
        /// </summary>
        public static ReturnModel PluginAdd(int datas_index, string appid, string plugin_appid, string sessionid)
        {
            // Adds the plugin identified by plugin_appid to the merchant's mini program. Only the
            // outcome is returned.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                if (appid == "")
                {
                    rem.code = -1;
                    rem.msg = "appid为空";
                }
                string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, appid, config_openappid, tokenopen);
                if (authorizerToken == "")
                {
                    rem.code = -1;
                    rem.msg = "调用授权失败，请重新授权";
                }
                //添加插件
                string returnDataStr = WeixinOpenBLL.PluginAdd(authorizerToken, plugin_appid);
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        rem.code = 0;
                        rem.msg = "操作成功";
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg = errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_PluginAdd|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 获取域名
        /// </summary>
        public static ReturnModel DomainList(int datas_index, string appid, string sessionid)
        {
            // Reads the four server-domain lists for one appid.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                if (appid == "")
                {
                    rem.code = -1;
                    rem.msg = "appid为空";
                }
                string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, appid, config_openappid, tokenopen);
                if (authorizerToken == "")
                {
                    rem.code = -1;
                    rem.msg = "调用授权失败，请重新授权";
                }
                //获取已设置的所有域名
                string returnDataStr = WeixinOpenBLL.DomainList(authorizerToken);
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        // Each field is taken from the reply as JSON text, parsed into
                        // List<string>, and stored in rem.data under the same key name.
                        string requestdomain = returnData["requestdomain"].ToString();
                        string wsrequestdomain = returnData["wsrequestdomain"].ToString();
                        string uploaddomain = returnData["uploaddomain"].ToString();
                        string downloaddomain = returnData["downloaddomain"].ToString();
                        ((Dictionary<string, object>)rem.data)["requestdomain"] = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(requestdomain);
                        ((Dictionary<string, object>)rem.data)["wsrequestdomain"] = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(wsrequestdomain);
                        ((Dictionary<string, object>)rem.data)["uploaddomain"] = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(uploaddomain);
                        ((Dictionary<string, object>)rem.data)["downloaddomain"] = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(downloaddomain);
                        rem.code = 0;
                        rem.msg = "操作成功";
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg = errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_DomainList|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 设置域名
        /// </summary>
        public static ReturnModel DomainSet(int datas_index, string appid, string requestdomain,string wsrequestdomain,string uploaddomain,string downloaddomain, string sessionid)
        {
            // Sets the four server-domain lists. The four strings are passed to
            // WeixinOpenBLL.DomainSet unchanged.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                if (appid == "")
                {
                    rem.code = -1;
                    rem.msg = "appid为空";
                }
                string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, appid, config_openappid, tokenopen);
                if (authorizerToken == "")
                {
                    rem.code = -1;
                    rem.msg = "调用授权失败，请重新授权";
                }
                //设置域名
                string returnDataStr = WeixinOpenBLL.DomainSet(authorizerToken,requestdomain, wsrequestdomain, uploaddomain, downloaddomain);
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        rem.code = 0;
                        rem.msg = "操作成功";
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg = errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_DomainSet|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 获取业务域名
        /// </summary>
        public static ReturnModel WebviewList(int datas_index, string appid, string sessionid)
        {
            // Reads the webview domain list. On success it is parsed into List<string> and stored
            // in rem.data under webviewdomain.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                if (appid == "")
                {
                    rem.code = -1;
                    rem.msg = "appid为空";
                }
                string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, appid, config_openappid, tokenopen);
                if (authorizerToken == "")
                {
                    rem.code = -1;
                    rem.msg = "调用授权失败，请重新授权";
                }
                //获取业务域名
                string returnDataStr = WeixinOpenBLL.WebviewList(authorizerToken);
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        string webviewdomain = returnData["webviewdomain"].ToString();
                        ((Dictionary<string, object>)rem.data)["webviewdomain"] = Newtonsoft.Json.JsonConvert.DeserializeObject<List<string>>(webviewdomain);
                        rem.code = 0;
                        rem.msg = "操作成功";
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg = errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_WebviewList|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
        /// <summary>
        /// 设置业务域名
        /// </summary>
        public static ReturnModel WebviewSet(int datas_index, string appid, string webviewdomain, string sessionid)
        {
            // Sets the webview domain from webviewdomain unchanged. Only the outcome is returned.
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 3)) != (long)Math.Pow(2, 3) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            try
            {
                Dictionary<string, object> config = ConfigOne(datas_index, "").data;
                string config_openappid = config["config_openappid"].ToString();
                string config_opensecret = config["config_opensecret"].ToString();
                string config_openticket = config["config_openticket"].ToString();
                string tokenopen = WeixinOpenBLL.GetCacheTokenOpen(config_openappid, config_opensecret, config_openticket);
                if (appid == "")
                {
                    rem.code = -1;
                    rem.msg = "appid为空";
                }
                string authorizerToken = WeixinOpenBLL.GetCacheAuthTokenOpen(datas_index, appid, config_openappid, tokenopen);
                if (authorizerToken == "")
                {
                    rem.code = -1;
                    rem.msg = "调用授权失败，请重新授权";
                }
                //设置业务域名
                string returnDataStr = WeixinOpenBLL.WebviewSet(authorizerToken, webviewdomain);
                Dictionary<string, object> returnData = JsonConvert.DeserializeObject<Dictionary<string, object>>(returnDataStr);
                if (returnData != null && returnData.ContainsKey("errcode"))
                {
                    string errcode = returnData["errcode"].ToString();
                    string errmsg = returnData["errmsg"].ToString();
                    if (errcode == "0")
                    {
                        rem.code = 0;
                        rem.msg = "操作成功";
                    }
                    else
                    {
                        rem.code = -1;
                        rem.msg = errmsg;
                    }
                }
                else
                {
                    rem.code = -1;
                    rem.msg = "操作失败";
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog("GestBLL_WebviewSet|" + ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
            }
            return rem;
        }
    }
}
