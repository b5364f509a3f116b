/*
 * Supplier login and session handling for the GysLogin data layer. Login checks a cached captcha,
 * the DES-encrypted password, a failed-attempt lockout, account flags and an optional
 * machine-number lock, then issues or keeps a session id. gysbaseApi and MyInfoUpdate both take
 * that session id back and look the member up with GysLoginDao.LoginBySessionId. gysbaseApi also
 * enforces a per-member idle timeout. Every path returns a ReturnModel with a numeric code and
 * message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using CyriFen;
using SqlDao;

namespace BLL
{
	/// <summary>
	/// 供应商登陆
	/// </summary>
	public class GysLoginBLL
	{
		/// <summary>
		/// 供应商登陆
		/// </summary>
		/// <returns></returns>
		public static ReturnModel Login(string company_id, string member_code, string member_pass, string checkcode, string codeid="",string sn = "") {
			ReturnModel info = new ReturnModel();
			string codeinput = "";
			// With no codeid, codeinput stays "", so only an empty checkcode passes; the
			// comparison ignores case, so "ab12" matches a cached "AB12".
			if (codeid == "")
			{ }
			else
			{
				object codenow = Utils.GetCache(codeid);
				if (codenow == null)
					codeinput = "";
				else
					codeinput = codenow.ToString();
			}
			if (checkcode.ToUpper() != codeinput.ToUpper())
			{
				info.code = 1002;
				info.msg = "验证码输入错误";
				return info;
			}
			// The stored password is compared in encrypted form. A result starting with "程序" is
			// returned as the message with code 9999.
			member_pass = BLLHelp.DESEncrypt(member_pass);
			if (member_pass.StartsWith("程序"))
			{
				info.code = 9999;
				info.msg = member_pass;
				return info;
			}
			int datas_index = 0;
			List<Dictionary<string, object>> list = GysLoginDao.LoginByCode(datas_index, member_code);
			if (list.Count == 0)
			{
				info.code = 1003;
				info.msg = "用户不存或无权限登陆";
				return info;
			}
			Dictionary<string, object> left = new Dictionary<string, object>();
			int index2;
			// When one code maps to several companies, company_id "0" returns the whole list with
			// code 0 and no data. Otherwise the matching row is picked, and if none matches, left
			// stays empty and the 1003 branch below fires.
			if (list.Count > 1)
			{
				if (company_id == "0")
				{
					info.code = 0;
					info.msg = "";
					info.list = list;
					return info;
				}
				for (index2 = 0; index2 < list.Count; index2++)
				{
					if (list[index2]["member_company"].ToString() == company_id)
					{
						left = list[index2];
						break;
					}
				}
			}
			else
			{
				left = list[0];
			}
			if (left.Count == 0)
			{
				info.code = 1003;
				info.msg = "用户不存在";
				return info;
			}
			// Lockout: with member_opedate at 10:00 and member_openum 5, a try at 10:05 is
			// rejected with 1006. A try at 10:11 calls LoginOperaNumUpdate with true and goes on
			// to the password check. This runs before the password comparison, so a locked account
			// is refused even with the right password.
			if (left["member_opedate"] != DBNull.Value)
			{
				var jd = Convert.ToDateTime(left["member_opedate"]);
				if (jd.AddMinutes(10) < DateTime.Now)
				{ //超10分钟重新计时
					GysLoginDao.LoginOperaNumUpdate(datas_index, left["member_id"].ToString(), true);
				}
				else
				{
					if (Convert.ToInt32(left["member_openum"]) >= 5)
					{
						info.code = 1006;
						info.msg = "密码错误次数超限，请稍候再试";
						return info;
					}
				}
			}
			// A wrong password calls LoginOperaNumUpdate with false.
			if (left["member_pass"].ToString() != member_pass)
			{
				GysLoginDao.LoginOperaNumUpdate(datas_index, left["member_id"].ToString(), false);
				info.code = 1003;
				info.msg = "密码错误";
				return info;
			}
			if (Convert.ToInt16(left["member_isok"]) == 0)
			{
				info.code = 1004;
				info.msg = "帐号已锁定";
				return info;
			}
			if (Convert.ToInt16(left["member_company"]) == 0)
			{
				info.code = 1003;
				info.msg = "用户不存在";
				return info;
			}
			// "*" turns the machine lock off. Otherwise sn must be non-empty and appear anywhere
			// inside member_locksn, because Contains matches substrings.
			if (left["member_locksn"].ToString()!="*"){
				if (Utils.IsEmpty(sn)){
					info.code = 1005;
					info.msg = "无法获取你的机器号，请先安装控件";
					return info;
				}
				if (!left["member_locksn"].ToString().Contains(sn)){
					info.code = 1005;
					info.msg = "当前电脑未授权";
					return info;
				}
			}
			// An existing session id is kept. Only an empty one is replaced by a new 32-hex-digit
			// GUID, which is written into the returned row and passed to LoginOpera.
			if (left["member_sessionid"].ToString() == "")
			{
				string sessionid = System.Guid.NewGuid().ToString("N");
				left["member_sessionid"] = sessionid;
				GysLoginDao.LoginOpera(datas_index, left["member_id"].ToString(), true, true, sessionid);
			}
			else
			{
				GysLoginDao.LoginOpera(datas_index, left["member_id"].ToString(), true, false, "");
			}
			info.code = 0;
			info.msg = "登入成功";
			info.data = left;
			return info;
		}


		/// <summary>
		/// 基础数据-供应商登陆
		/// </summary>
		/// <param name="datas_index"></param>
		/// <param name="sessionid"></param>
		/// <returns></returns>
		public static ReturnModel gysbaseApi(int datas_index,string sessionid)
		{
			ReturnModel result = new ReturnModel();
			if (sessionid == "")
			{
				return new ReturnModel() { code = -1, msg = "请先登录" };
			}
			var dic = GysLoginDao.LoginBySessionId(datas_index,sessionid);
			if (dic.Count == 0)
			{
				return new ReturnModel() { code = -1, msg = "请先登录" };
			}
			// member_exittime is the idle limit in minutes. With 30 and member_opedate 09:00, a
			// call at 09:31 gets -1.
			short exittime = Convert.ToInt16(dic["member_exittime"]);
			var jd = Convert.ToDateTime(dic["member_opedate"]);
			if (jd.AddMinutes(exittime) < DateTime.Now)
			{//登陆超时
				result.code = -1;
				result.msg = "请先登陆";
				return result;
			}
			result.code = 0;
			result.msg = "";
			result.data = dic;
			// This runs only after the timeout check passes.
			GysLoginDao.LoginOpera(datas_index, dic["member_id"].ToString(), false, false, "");
			return result;
		}


		/// <summary>
		/// 修改个人信息
		/// </summary>
		/// <param name="datas_index"></param>
		/// <param name="info"></param>
		/// <param name="sessionid"></param>
		/// <returns></returns>
		public static ReturnModel MyInfoUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
		{
			ReturnModel result = new ReturnModel();

			if (sessionid == "")
			{
				return new ReturnModel() { code = -1, msg = "请先登录" };
			}
			var dic = GysLoginDao.LoginBySessionId(datas_index,sessionid);
			if (dic.Count == 0)
			{
				return new ReturnModel() { code = -1, msg = "请先登录" };
			}
			// The new password is encrypted here, before the row is read, so the value written to
			// db_member is already in encrypted form.
			if (info.ContainsKey("member_pass"))
			{
				info["member_pass"] = BLLHelp.DESEncrypt(info["member_pass"].ToString());
			}
			var oneMember = GysLoginDao.LoginBySessionId(datas_index, sessionid);
			if (oneMember.Count == 0)
			{
				result.code = -1;
				result.msg = "用户不存在，操作失败";
				return result;
			}
			// The old password, when sent, must match the stored encrypted value. It is then
			// removed so it is not written as a column, and the returned row carries the new
			// password.
			if (info.ContainsKey("member_passold"))
			{
				if (BLLHelp.DESEncrypt(info["member_passold"].ToString()) != oneMember["member_pass"].ToString())
				{
					result.code = -1;
					result.msg = "原密码错误，操作失败";
					return result;
				}
				info.Remove("member_passold");
				if (info.ContainsKey("member_pass"))
				{
					oneMember["member_pass"] = info["member_pass"];
				}
			}
			result.data = oneMember;
			// member_id comes from the session, not the caller, and member_isok and member_company
			// are removed, so this update cannot change those fields.
			info["member_id"] = oneMember["member_id"];
			info.Remove("member_isok");
			info.Remove("member_company");
			bool flag = CyriFen.DALHelp.Update(datas_index, info, "db_member", "member_id");
			// On a failed update, code and msg are never set here.
			if (flag)
			{
				result.code = 0;
				result.msg = "操作成功";
			}
			return result;
		}





	}
}
