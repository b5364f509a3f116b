/*
 * Base for business-logic classes that checks a PC session, a client member or a company app id,
 * loading the matching record into loginInfo, memberInfo or companyInfo. Each check returns a
 * CyriFen.ReturnModel with code 0 on success and a nonzero code with a message otherwise. The
 * constructor's index goes into every SqlDao lookup, and store_id is passed to the session lookup,
 * so it should be set before CheckUserAuthorization.
 */
using System;
using System.Collections.Generic;

namespace BLL
{
    public class BLLBase
    {
        /// <summary>
        /// PC登录信息
        /// </summary>
        public Dictionary<string, object> loginInfo { get; set; }

        /// <summary>
        /// 客户端登录信息
        /// </summary>
        public Dictionary<string, object> memberInfo { get; set; }

        /// <summary>
        /// 微会员公司信息
        /// </summary>
        public Dictionary<string, object> companyInfo { get; set; }

        private string _store_id = "";

        public string store_id
        {
            get { return _store_id; }
            set { _store_id = value; }
        }

        public BLLBase(int datas_index)
        {
            // Kept for every SqlDao call this class makes.
            datas2_index = datas_index;
        }

        int datas2_index = 0;

        /// <summary>
        /// 检查授权信息
        /// </summary>
        public CyriFen.ReturnModel CheckUserAuthorization(string sessionid)
        {
            // An empty id fails with no lookup; message suffix 1 marks this step, 2 the failed
            // lookup.
            if (sessionid == "")
            {
                return new CyriFen.ReturnModel() { code = -1, msg = "请先登录1" };
            }

            // Assigned before the count check, so after a failed lookup loginInfo holds the empty
            // result.
            loginInfo = SqlDao.LoginDao.LoginBySessionId(datas2_index, sessionid, store_id, true);

            if (loginInfo.Count == 0)
            {
                return new CyriFen.ReturnModel() { code = -1, msg = "请先登录2" };
            }

            return new CyriFen.ReturnModel() { code = 0, msg = "" };
        }
        /// <summary>
        /// 检查客户端授权信息
        /// </summary>
        public CyriFen.ReturnModel CheckMemberAuthorization(string member_id)
        {
            // "0" is rejected just like an empty id.
            if (member_id == "" || member_id == "0")
            {
                return new CyriFen.ReturnModel() { code = -1, msg = "请先登录" };
            }

            memberInfo = SqlDao.MemberDao.MemberLoginById(datas2_index, member_id, true);

            if (memberInfo.Count == 0)
            {
                return new CyriFen.ReturnModel() { code = -1, msg = "请先登录" };
            }

            return new CyriFen.ReturnModel() { code = 0, msg = "" };
        }

        /// <summary>
        /// 检查公司授权信息
        /// </summary>
        public CyriFen.ReturnModel CheckCompanyAuthorization(string app_id, string type = "")
        {
            if (app_id == "" || app_id == null)
            {
                return new CyriFen.ReturnModel() { code = -1, msg = "系统错误" };
            }

            companyInfo = SqlDao.GestDao.CompanyByAppId(datas2_index, app_id, type);

            if (companyInfo.Count == 0)
            {
                return new CyriFen.ReturnModel() { code = -1, msg = "系统错误" };
            }
            // A found company with company_isok 0 gives code 1004 instead of -1, and companyInfo
            // stays loaded.
            if (Convert.ToInt16(companyInfo["company_isok"]) == 0)
            {
                return new CyriFen.ReturnModel() { code = 1004, msg = "程序已锁定" };
            }

            return new CyriFen.ReturnModel() { code = 0, msg = "" };
        }

    }
}
