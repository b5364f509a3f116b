/*
 * Loads the db_config row with config_id 1 for the database chosen by datas_index and keeps it in
 * the cache under a key that includes that index.
 */
using System.Collections.Generic;
using CyriFen;

namespace SqlDao
{
    public class ConfigDao
    {
        #region 系统参数

        /// <summary>
        /// 系统参数
        /// </summary>
        /// <param name="datas_index"></param>
        /// <returns></returns>
        public static Dictionary<string, object> ConfigOne(int datas_index, bool iscache = true)
        {
            object obj = null;
            // With iscache false the cache is not read, but the freshly queried row still
            // overwrites the cached entry.
            if (iscache)
            {
                obj = Utils.GetCache("configInfo_" + datas_index.ToString());
            }
            Dictionary<string, object> regDict = new Dictionary<string, object>();
            if (obj != null)
            {
                regDict = (Dictionary<string, object>)obj;
            }
            else
            {
                string sql = "select * from db_config with (nolock) where config_id=1";
                regDict = DALHelp.SelectOne(datas_index, sql);
                // The result is cached whatever SelectOne returned, so later cached calls skip the
                // database.
                Utils.SetCache("configInfo_" + datas_index.ToString(), regDict);
            }
            return regDict;
        }
        #endregion 系统参数
    }
}
