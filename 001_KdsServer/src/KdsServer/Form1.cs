using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using System.Drawing;
using System.IO;
using System.Media;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using CyriFen;
using CyriFen.Net;
using Microsoft.Owin.Hosting;
using Newtonsoft.Json;

namespace KdsServer
{
    /// <summary>
    /// 主窗口: 启动服务 (本地库、KdsHub、9100 端口) 并显示日志
    /// </summary>
    public class Form1 : Form
    {
        public static SysConfig config;

        /// <summary>
        /// 云端的库序号
        /// </summary>
        public static int datas_index;

        /// <summary>
        /// 本地库在 DBHelper.DBNList 中的序号
        /// </summary>
        public static int datas_indexlocal = 0;

        /// <summary>
        /// 云端地址 (以 / 结尾)
        /// </summary>
        public static string wklurl;

        /// <summary>
        /// 门店的 KDS 类型: 1 本机处理订单, 其他走云端
        /// </summary>
        public static string store_kdstype = "";

        /// <summary>
        /// 分页方式 (PageHelp.Pagetype)
        /// </summary>
        public static int pagetype = 2;

        /// <summary>
        /// This is the handle returned by WebApp.Start, and disposing it stops the KdsHub host.
        /// </summary>
        public static IDisposable hubHost;

        /// <summary>
        /// 本机接口 (kdsurl/Api/...), 见 Api
        /// </summary>
        public static HttpServer apiHost;

        /// <summary>
        /// Created last in Start. Its constructor binds port 9100 and picks its timers from
        /// config.databasetype.
        /// </summary>
        public static Listener listener;

        /// <summary>
        /// Set in the constructor so that lstAddItem can reach the log list from any thread.
        /// </summary>
        private static Form1 form;

        private readonly ListBox lstLog = new ListBox();

        public Form1()
        {
            form = this;
            Text = "KdsServer";
            Size = new Size(800, 500);
            lstLog.Dock = DockStyle.Fill;
            lstLog.HorizontalScrollbar = true;
            Controls.Add(lstLog);
            Button btnTongbu = new Button { Text = "同步数据", Dock = DockStyle.Top };
            // Sync runs on a background thread so the window stays responsive, and the thread does
            // not keep the process alive after the window closes.
            btnTongbu.Click += (s, e) => new Thread(TongbuAll) { IsBackground = true }.Start();
            Controls.Add(btnTongbu);
            // Startup also runs off the UI thread, so lstAddItem calls made during startup are
            // marshalled through BeginInvoke.
            Load += (s, e) => new Thread(() => Start()) { IsBackground = true }.Start();
        }

        /// <summary>
        /// 读配置, 建本地库, 取门店设置, 启动 KdsHub 与 9100 端口监听
        /// </summary>
        public static void Start()
        {
            try
            {
                config = SysConfig.Instance;
                datas_index = Convert.ToInt32(config.datas_index);
                wklurl = ConfigurationManager.AppSettings["wklurl"];
                // The local database must exist before the store query below.
                SQL.CreateDatabase();
                lstAddItem("本地数据库就绪", false);
                Dictionary<string, object> store = DALHelp.SelectOne(datas_indexlocal, "select store_databasetype,store_dataserver,store_database,store_datauser,store_datapass,store_datamoneytype,store_kdstype from db_store where store_id=@store_id",
                    DBHelper.CreateParameter("store_id", DbType.Int32, config.store));
                // config.databasetype and store_kdstype come from this row. Without a row,
                // store_kdstype stays "", so DataYstBLL sends to the cloud, and databasetype keeps
                // whatever SysConfig loaded.
                if (store.Count > 0)
                {
                    config.databasetype = store["store_databasetype"].ToString();
                    config.dataserver = store["store_dataserver"].ToString();
                    config.database = store["store_database"].ToString();
                    config.datauser = store["store_datauser"].ToString();
                    config.datapass = store["store_datapass"].ToString();
                    config.moneytype = store["store_datamoneytype"].ToString();
                    config.connstr2 = "Server=" + config.dataserver + ";Database=" + config.database + ";User Id=" + config.datauser + ";Password=" + config.datapass + ";";
                    store_kdstype = store["store_kdstype"].ToString();
                }
                else
                {
                    lstAddItem("本地库中没有门店 " + config.store + ", 请先同步数据", true);
                }
                // The order matters: Listener reads config.databasetype in its constructor, so it
                // must come after the store lookup. Any exception here, for example port 9100
                // already in use, skips every remaining step, including the DataYstBLL retry
                // timer.
                hubHost = WebApp.Start(config.kdsurl);
                lstAddItem("KdsHub 已启动: " + config.kdsurl, false);
                apiHost = new HttpServer(config.kdsurl + "/Api/", Api);
                listener = new Listener();
                // This timer starts for every databasetype. The first tick fires at once, then
                // every 10 s.
                DataYstBLL.KdsTime3 = new System.Threading.Timer(DataYstBLL.KdsTime_Tick2, null, 0, 10000);
                lstAddItem("9100 端口监听中, 数据类型: " + config.databasetype, false);
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                lstAddItem("启动失败: " + ex.Message, true);
            }
        }

        /// <summary>
        /// 同步数据: 从云端 (wklurl) 下发各表到本地库, 逐项记日志
        /// </summary>
        public static void TongbuAll()
        {
            // Steps run in the listed order. A step that returns code != 0 is logged as an error,
            // and the next step still runs.
            foreach (Func<ReturnModel> tongbu in new Func<ReturnModel>[] { Tongbu.TongbuConfig, Tongbu.TongbuCompany, Tongbu.TongbuStore, Tongbu.TongbuLogin,
                Tongbu.TongbuGongxu, Tongbu.TongbuPerson, Tongbu.TongbuPersongoods, Tongbu.TongbuKds, Tongbu.TongbuKdsgoods, Tongbu.TongbuKdsperson,
                Tongbu.TongbuPrint, Tongbu.TongbuPrintD, Tongbu.TongbuPditem, Tongbu.TongbuGoods, Tongbu.TongbuGoodscate, Tongbu.TongbuMethod,
                Tongbu.TongbuArea, Tongbu.TongbuAreaCate })
            {
                ReturnModel ret = tongbu();
                lstAddItem(tongbu.Method.Name + ": " + ret.msg, ret.code != 0);
            }
        }

        /// <summary>
        /// 本机接口: kdsurl/Api/名称[/动作], 请求内容为 JSON, 返回 JSON
        /// </summary>
        public static string Api(string path, string body)
        {
            // "/Api/KdsCode/Foo" gives {"Api","KdsCode","Foo"}: parts[1] selects the interface and
            // parts[2] the method.
            string[] parts = path.Trim('/').Split('/');
            switch (parts.Length > 1 ? parts[1] : "")
            {
                case "KdsCode":
                    // KdsCode 的公开静态方法, 按名称调用: 参数为请求字典 (或原文 / 无), 结果 (ReturnModel/PageModel/string) 答为 JSON
                    MethodInfo m = parts.Length > 2 ? typeof(KdsCode).GetMethod(parts[2], BindingFlags.Public | BindingFlags.Static) : null;
                    // m is null when parts[2] is missing or names no public static method of
                    // KdsCode. GetMethod itself throws AmbiguousMatchException for an overloaded
                    // name.
                    if (m == null)
                    {
                        goto default;
                    }
                    ParameterInfo[] ps = m.GetParameters();
                    // Only methods with zero or one parameter can be called. A string parameter
                    // gets the raw body, any other type gets the body as a dictionary, and a body
                    // of "null" becomes an empty dictionary.
                    object[] args = ps.Length == 0 ? new object[0] : new object[] { ps[0].ParameterType == typeof(string) ? body : (object)(JsonConvert.DeserializeObject<Dictionary<string, object>>(body) ?? new Dictionary<string, object>()) };
                    object result = m.Invoke(null, args);
                    // A string result is returned as it stands, without being re-encoded as JSON.
                    return result as string ?? JsonConvert.SerializeObject(result);
                case "OrderSelf": // 自助点餐的订单 (DataSelfBLL.OrderOne 的 postData)
                    return JsonConvert.SerializeObject(DataSelfBLL.OrderOne(JsonConvert.DeserializeObject<Dictionary<string, object>>(body)));
                default:
                    return JsonConvert.SerializeObject(new ReturnModel { code = -1, msg = "未知接口: " + path });
            }
        }

        /// <summary>
        /// 日志列表加一行 (任意线程)
        /// </summary>
        public static void lstAddItem(string text, bool isError)
        {
            string line = DateTime.Now.ToString("HH:mm:ss") + (isError ? " [错误] " : " ") + text;
            if (isError)
            {
                Log.WriteSysLog(text);
            }
            // Until the window handle exists, lines go to the console, because BeginInvoke needs a
            // handle.
            if (form == null || !form.IsHandleCreated)
            {
                Console.WriteLine(line);
                return;
            }
            // BeginInvoke queues the update on the UI thread and returns at once, so worker
            // threads never wait on the UI.
            form.BeginInvoke(new Action(() =>
            {
                form.lstLog.Items.Add(line);
                form.lstLog.TopIndex = form.lstLog.Items.Count - 1;
            }));
        }

        /// <summary>
        /// 播放程序目录下 Sound 中的提示音
        /// </summary>
        public static void PlayMusic(string file)
        {
            try
            {
                string path = Path.Combine(Utils.GetCurrentPhysicalPath, "Sound", file);
                // A missing sound file is skipped silently. SoundPlayer.Play does not block the
                // caller.
                if (File.Exists(path))
                {
                    new SoundPlayer(path).Play();
                }
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
            }
        }

        /// <summary>
        /// 估清: 菜品 (按下单菜品的接口ID找到的 db_goods) status 1 估清 (goods_isok=0), 0 恢复售卖 (goods_isok=1)
        /// 返回给前端的错误码: 0 成功, 1 菜品不存在, 2 系统错误
        /// </summary>
        public static int Guqing(string cygoods_idapi, string status, string connectionId)
        {
            try
            {
                // status "1" writes goods_isok = 0 and any other value writes 1. n counts the
                // db_goods rows changed, so 0 means no goods are mapped to cygoods_idapi.
                int n = DBHelper.DBNList[datas_indexlocal].ExecuteNonQuery("update db_goods set goods_isok=@goods_isok where goods_id in (select cygoods_goods from db_cygoods where cygoods_idapi=@cygoods_idapi)",
                    DBHelper.CreateParameter("goods_isok", DbType.Int16, status == "1" ? 0 : 1),
                    DBHelper.CreateParameter("cygoods_idapi", DbType.String, cygoods_idapi));
                lstAddItem((status == "1" ? "估清 " : "恢复售卖 ") + cygoods_idapi + (n > 0 ? "" : " 菜品不存在"), n == 0);
                return n > 0 ? 0 : 1;
            }
            catch (Exception ex)
            {
                Log.WriteSysLog(ex.ToString());
                return 2;
            }
        }
    }
}
