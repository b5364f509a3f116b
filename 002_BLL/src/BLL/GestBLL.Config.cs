/*
 * Reads and updates the system configuration row for a data source, and clears cached data.
 * ConfigOne reads through ConfigDao with caching enabled and adds a current timestamp.
 * ConfigUpdate writes the row, reads it back and places it in the configInfo_<index> cache entry.
 * The two clearing methods remove every cache entry, or only entries whose key starts with weixin.
 * Updating and clearing need bit 27 of login_quanxian4 or super-admin status.
 */
using System;
using System.Web;
using System.Collections.Generic;
using CyriFen;
using SqlDao;

namespace BLL
{
    /// <summary>
    /// 配置业务逻辑
    /// </summary>
    public partial class GestBLL
    {
        /// <summary>
        /// 查询系统配置
        /// </summary>
        /// <returns></returns>
        public static ReturnModel ConfigOne(int datas_index, string sessionid = "")
        {
            ReturnModel rem = new ReturnModel();
            try
            {
                // An empty session id, the default, skips the check. The other methods in this
                // class call ConfigOne that way.
                if (sessionid != "")
                {
                    BLLBase b = new BLLBase(datas_index);
                    rem = b.CheckUserAuthorization(sessionid);
                    Dictionary<string, object> loginInfo = b.loginInfo;
                    if (rem.code != 0)
                        return rem;
                }
                Dictionary<string, object> config = SqlDao.ConfigDao.ConfigOne(datas_index, true);
                // timestamp is whole seconds since the 1970 epoch, computed from local
                // DateTime.Now rather than UTC, so it includes the server's offset from UTC.
                TimeSpan ts = DateTime.Now - new DateTime(1970, 1, 1, 0, 0, 0, 0);
                config["timestamp"] = Convert.ToInt64(ts.TotalSeconds);
                rem.code = 0;
                rem.data = config;
                return rem;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                rem.code = -1;
                rem.msg = "系统错误";
                return rem;
            }
        }
        /// <summary>
        /// 修改系统配置
        /// </summary>
        public static ReturnModel ConfigUpdate(int datas_index, Dictionary<string, object> info, string sessionid)
        {
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            // Bit 27 of login_quanxian4 (value 134217728) is required unless login_adminsuper is
            // non-zero.
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 27)) != (long)Math.Pow(2, 27) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            if (DALHelp.Update(datas_index, info, "db_config", "config_id"))
            {
                // After a successful update the full row is read back and written to
                // configInfo_<data index>, replacing the cached copy rather than just removing it.
                // info must contain config_id.
                Dictionary<string, object> config = BLLHelp.SelectKey(datas_index, "config_id", info["config_id"], "db_config with (nolock)", "*");
                Utils.SetCache("configInfo_" + datas_index, config);
                rem.code = 0;
                rem.msg = "操作成功";
                if (loginInfo.Count > 0)
                    LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "修改系统配置", "系统配置", "0");
            }
            else
            {
                rem.code = -1;
                rem.msg = "操作失败";
            }
            return rem;
        }
        /// <summary>
        /// 清除缓存
        /// </summary>
        /// <returns></returns>
        public static ReturnModel CacheClear(int datas_index, string sessionid)
        {
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 27)) != (long)Math.Pow(2, 27) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            Utils.RemoveAllCache();
            rem.code = 0;
            rem.msg = "操作成功";
            if (loginInfo.Count > 0)
                LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "清除缓存", "系统配置", "0");
            return rem;
        }
        /// <summary>
        /// 清除微信缓存
        /// </summary>
        /// <returns></returns>
        public static ReturnModel CacheWeiXinClear(int datas_index, string sessionid)
        {
            BLLBase b = new BLLBase(datas_index);
            ReturnModel rem = b.CheckUserAuthorization(sessionid);
            Dictionary<string, object> loginInfo = b.loginInfo;
            if (rem.code != 0)
                return rem;
            if ((Convert.ToInt64(loginInfo["login_quanxian4"]) & (long)Math.Pow(2, 27)) != (long)Math.Pow(2, 27) && Convert.ToInt16(loginInfo["login_adminsuper"]) == 0)
            {
                rem.code = -1;
                rem.msg = "没有权限";
                return rem;
            }
            RemoveWeiXinCache();
            rem.code = 0;
            rem.msg = "操作成功";
            if (loginInfo.Count > 0)
                LoginBLL.RiziInsert(datas_index, 2, "0", loginInfo["login_id"].ToString(), "清除微信缓存", "系统配置", "0");
            return rem;
        }
        /// <summary>
        /// Walks HttpRuntime.Cache and removes every entry whose key starts with "weixin", using a
        /// case-sensitive StartsWith. This method checks no session itself; CacheWeiXinClear
        /// performs the check before calling it.
        /// </summary>
        public static void RemoveWeiXinCache()
        {
            System.Web.Caching.Cache cache = System.Web.HttpRuntime.Cache;
            System.Collections.IDictionaryEnumerator CacheEnum = cache.GetEnumerator();
            while (CacheEnum.MoveNext())
            {
                if (CacheEnum.Key.ToString().StartsWith("weixin"))
                {
                    cache.Remove(CacheEnum.Key.ToString());
                }
            }
        }
    }
}
