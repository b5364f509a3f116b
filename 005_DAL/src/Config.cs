using System.Configuration;

namespace CyriFen
{
    /// <summary>
    /// 数据库配置, 取自程序的配置文件 (App.config / Web.config 的 appSettings)
    /// </summary>
    public class Config
    {
        private static Config instance;

        public static Config Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = new Config();
                }
                return instance;
            }
        }

        /// <summary>
        /// 数据库Provider (DbProviderFactories 的名称)
        /// </summary>
        public string Provider = ConfigurationManager.AppSettings["Provider"] ?? "System.Data.SqlClient";

        /// <summary>
        /// 单库连接字符串, {0} 为程序所在目录
        /// </summary>
        public string ConnString = ConfigurationManager.AppSettings["ConnString"] ?? "";

        /// <summary>
        /// 总库连接字符串, 非空时从 db_data 取各库连接
        /// </summary>
        public string ConnStringZ = ConfigurationManager.AppSettings["ConnStringZ"] ?? "";
    }
}
