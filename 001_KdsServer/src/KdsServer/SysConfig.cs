/*
 * Loads eleven appSettings values into string properties and writes them back to the running
 * application's config file. SaveConfig edits a single key in the file. update calls it once for
 * each of the eleven keys.
 */
using System;
using System.Configuration;
using System.Xml;

namespace KdsServer
{
   public class SysConfig
    {
        /// <summary>
        /// A key that is absent from appSettings leaves its property null.
        /// </summary>
        public SysConfig()
        {
            this.datas_index = ConfigurationManager.AppSettings["datas_index"];
            this.company = ConfigurationManager.AppSettings["company"];
            this.store = ConfigurationManager.AppSettings["store"];
            this.kdsurl = ConfigurationManager.AppSettings["kdsurl"];
            this.callmodel = ConfigurationManager.AppSettings["callmodel"];
            this.yudingmodel = ConfigurationManager.AppSettings["yudingmodel"];
            this.kdsmodel = ConfigurationManager.AppSettings["kdsmodel"];
            this.luyin = ConfigurationManager.AppSettings["luyin"];
            this.connstr = ConfigurationManager.AppSettings["ConnString"];
            this.connstr2 = ConfigurationManager.AppSettings["ConnString2"];
            this.hour = ConfigurationManager.AppSettings["hour"];

        }
        /// <summary>
        /// 实力化
        /// </summary>
        public static SysConfig Instance
        {
            // Each read builds a new object from the current settings, so an edit on one instance
            // is not seen by another until update saves it.
            get { return new SysConfig(); }
        }
        public string datas_index { get; set; }
        public string company { get; set; }

        public string store { get; set; }

        public string kdsurl { get; set; }

        public string callmodel { get; set; }

        public string yudingmodel { get; set; }

        public string kdsmodel { get; set; }

        public string luyin { get; set; }

        public string connstr { get; set; }
        public string connstr2 { get; set; }

        /// <summary>
        /// The constructor never reads these six properties and update never writes them, so they
        /// stay null unless a caller sets them.
        /// </summary>
        public string dataserver { get; set; }

        public string database { get; set; }   
        public string datauser { get; set; }

        public string datapass { get; set; }

        public string databasetype { get; set; }

        public string moneytype { get; set; }
        public string hour { get; set; }
        /// <summary>
        /// 单个的修改
        /// </summary>
        /// <param name="Key"></param>
        /// <param name="Value"></param>
        public void SaveConfig(string Key,  string Value)
        {
            XmlDocument doc = new XmlDocument();
            // Edits the same config file that ConfigurationManager reads for this application
            // domain.
            string fName = AppDomain.CurrentDomain.SetupInformation.ConfigurationFile;
            doc.Load(fName);
            // Matches add elements anywhere in the file, not only under appSettings; the first one
            // whose key equals Key, in document order, is changed.
            XmlNodeList nodes = doc.GetElementsByTagName("add");

            for (int i = 0; i < nodes.Count; i++)
            {
                XmlAttribute att = nodes[i].Attributes["key"];
                if (att != null && att.Value == Key)
                {
                    // Assumes the matching entry has a value attribute; if it does not, the
                    // assignment below throws.
                    att = nodes[i].Attributes["value"];
                    att.Value = Value;
                    break;
                }
            }

            // The file is saved even when no key matched, in which case it is written back
            // unchanged.
            doc.Save(fName);
            // Refreshes appSettings so later reads, including a new SysConfig, see the saved value
            // rather than the cached one.
            ConfigurationManager.RefreshSection("appSettings");
        }
        /// <summary>
        /// Loads and saves the file once for each of the eleven keys.
        /// </summary>
        public void update()
        {
            SaveConfig("datas_index", datas_index);
            SaveConfig("company", company);
            SaveConfig("store", store);
            SaveConfig("callmodel", callmodel);

            SaveConfig("yudingmodel", yudingmodel);
            SaveConfig("kdsmodel", kdsmodel);
            SaveConfig("luyin", luyin);
            SaveConfig("ConnString", connstr);
            SaveConfig("ConnString2", connstr2);
            SaveConfig("kdsurl", kdsurl);
            SaveConfig("hour", hour);
        }
    }
}
