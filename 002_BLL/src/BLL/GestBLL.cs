/*
 * Lists the available data sources, and the data sources in which a login code exists, using the
 * central connection DBHelper.DBNH when it is configured. It also supplies IsSafeField, the
 * column-name check the where builders apply before concatenating keyfield into SQL.
 */
using System;
using System.Web;
using System.Collections.Generic;
using System.Linq;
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
    public partial class GestBLL
    {
        /// <summary>
        /// 数据库选择
        /// </summary>
        /// <returns></returns>
        public static ReturnModel DataSelect()
        {
            ReturnModel rem = new ReturnModel();
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            if (DBHelper.DBNH != null)
            {
                // Data sources are listed in data_index order from the central db_data table.
                DataTable dtp = DBHelper.DBNH.ExecuteReader("select data_name,data_index from db_data with (nolock) order by data_index");
                foreach (DataRow dr in dtp.Rows)
                {
                    Dictionary<string, object> dic = new Dictionary<string, object>();
                    dic["data_name"] = dr["data_name"];
                    dic["data_index"] = dr["data_index"];
                    list.Add(dic);
                }
            }
            else
            {
                // Without a central connection there is exactly one data source, index 0.
                list.Add(new Dictionary<string, object>() { { "data_name", "默认集团" }, { "data_index", 0 } });
            }
            rem.list = list;
            rem.code = 0;
            rem.msg = "";
            return rem;
        }
        /// <summary>
        /// 登录站点选择
        /// </summary>
        /// <param name="login_code"></param>
        /// <returns></returns>
        public static ReturnModel LoginZSelect(string login_code)
        {
            ReturnModel rem = new ReturnModel();
            List<Dictionary<string, object>> list = new List<Dictionary<string, object>>();
            if (DBHelper.DBNH != null)
            {
                // Returns the login_index of every central login row with this login_code. With no
                // central connection the list is empty.
                DataTable dtp = DBHelper.DBNH.ExecuteReader("select login_index from db_login with (nolock) where login_code=@login_code order by login_index", DBHelper.CreateParameter("login_code", DbType.String, login_code));
                foreach (DataRow dr in dtp.Rows)
                {
                    Dictionary<string, object> dic = new Dictionary<string, object>();
                    dic["login_index"] = dr["login_index"];
                    list.Add(dic);
                }
            }
            rem.list = list;
            rem.code = 0;
            rem.msg = "";
            return rem;
        }
        /// <summary>
        /// 检查查询字段名是否只含字母、数字、下划线和点
        /// </summary>
        private static bool IsSafeField(object field)
        {
            // True only for a non-null value made up entirely of letters, digits, underscores and
            // dots, such as "db_ai.ai_name". "ai_name desc" fails because of the space, and an
            // empty string fails because + needs at least one character.
            return field != null && System.Text.RegularExpressions.Regex.IsMatch(field.ToString(), "^[A-Za-z0-9_.]+$");
        }
    }
}
