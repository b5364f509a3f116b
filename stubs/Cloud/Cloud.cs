// 替身: 云端 (Form1.wklurl 所指的服务器)。本机回环上的 HTTP 服务, 以自己的库 (同一 MariaDB 上的 kds_cloud, 经 SQL Server
// 替身访问, 新库由业务层的建表脚本 002_BLL/Database.sql 建) 回答程序发来的请求:
//  - Tongbu 的同步: Api/Admin/System.ashx, Api/Gest/Gest.ashx, Api/Admin/Login.ashx, Api/Admin/Kds.ashx, Api/Admin/Base.ashx,
//    请求 {action, datas_index, whereObj, sort, company_id/store_id} 交给业务层的同名方法 (GestBLL.ConfigOne, KdsBLL.GongxuSelect ...),
//    答其 ReturnModel 的 JSON (data / list);
//  - 各数据类的订单: Api/Kds/<postype>.aspx 由同样的 KdsOrder*BLL 在云端库上处理, 答其结果;
//  - 收银接口 (DfireBLL / Pos51BLL.Send) 上传的当日营业: Api/Yuding/YudingGetData.aspx {company, store, databasetype, list, list2},
//    业务层没有处理它的代码: 原样记在 Yuding, 答 {"code":0,"msg":"收到 n 条"}。
// 替身只有一个库: 请求中的 datas_index 都指它。
// 单独运行: Cloud.exe [前缀, 默认 http://127.0.0.1:8090/] [库名, 默认 kds_cloud] (Cloud.exe.config 的 ConnString 是程序的本地库)
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading;
using BLL;
using CyriFen;
using CyriFen.Net;
using Newtonsoft.Json;

namespace Stubs
{
    public class Cloud : IDisposable
    {
        /// <summary>云端库在 DBHelper.DBNList 中的序号</summary>
        public readonly int Db;

        private readonly DBNHelper cloudDb;

        private readonly HttpServer server;

        /// <summary>收到的营业上传 (Api/Yuding/YudingGetData.aspx)</summary>
        public readonly List<Dictionary<string, object>> Yuding = new List<Dictionary<string, object>>();

        private delegate ReturnModel Select(int datas_index, Dictionary<string, object> whereObj, string orderStr, string sessionid);

        /// <summary>接口文件名/action -> 业务层方法</summary>
        private static readonly Dictionary<string, Func<int, Dictionary<string, object>, ReturnModel>> actions = new Dictionary<string, Func<int, Dictionary<string, object>, ReturnModel>>
        {
            { "System/ConfigOne", (i, d) => GestBLL.ConfigOne(i, Str(d, "sessionid")) },
            { "Gest/CompanyOne", (i, d) => GestBLL.CompanyOne(i, Convert.ToInt32(d["company_id"]), Str(d, "sessionid")) },
            { "Gest/StoreOne", (i, d) => GestBLL.StoreOne(i, Convert.ToInt32(d["store_id"]), Str(d, "sessionid")) },
            { "Login/LoginSelect", Sel(LoginBLL.LoginSelect) },
            { "Kds/GongxuSelect", Sel(KdsBLL.GongxuSelect) },
            { "Kds/PersonSelect", Sel(KdsBLL.PersonSelect) },
            { "Kds/PersongoodsSelect", Sel((i, w, s, sid) => KdsBLL.PersongoodsSelect(i, w, s)) },
            { "Kds/KdsSelect", Sel(KdsBLL.KdsSelect) },
            { "Kds/KdsgoodsSelect", Sel((i, w, s, sid) => KdsBLL.KdsgoodsSelect(i, w, s)) },
            { "Kds/KdspersonSelect", Sel(KdsBLL.KdspersonSelect) },
            { "Kds/PrintSelect", Sel(KdsBLL.PrintSelect) },
            { "Kds/PrintDSelect", Sel(KdsBLL.PrintDSelect) },
            { "Kds/PditemSelect", Sel((i, w, s, sid) => KdsBLL.PditemSelect(i, w, s)) },
            { "Base/GoodsSelect", Sel(BaseBLL.GoodsSelect) },
            { "Base/GoodsCateSelect", Sel(BaseBLL.GoodsCateSelect) },
            { "Base/MethodSelect", Sel(BaseBLL.MethodSelect) },
            { "Base/AreaSelect", Sel(BaseBLL.AreaSelect) },
            { "Base/AreaCateSelect", Sel(BaseBLL.AreaCateSelect) },
        };

        /// <summary>Api/Kds/名称.aspx -> 订单处理</summary>
        private static readonly Dictionary<string, Func<string, string>> orders = new Dictionary<string, Func<string, string>>
        {
            { "Order", KdsOrderBLL.KdsOrder }, { "OrderMT", KdsOrderMTBLL.KdsOrderMT }, { "OrderKRY", KdsOrderKRYBLL.KdsOrderKRY },
            { "OrderSH", KdsOrderSHBLL.KdsOrderSH }, { "OrderCmomo", KdsOrderCmomoBLL.KdsOrderCmomo },
            { "OrderSelf", KdsOrderSelfBLL.KdsOrderSelf }, { "OrderYst", KdsOrderYstBLL.KdsOrderYst },
        };

        /// <summary>
        /// 在 DBHelper.DBNList[0] (程序本地库) 的服务器上建库 database (没有表时载入 Database.sql), 加入 DBNList (Dispose 时移出), 并在 prefix 上应答
        /// </summary>
        public Cloud(string prefix, string database = "kds_cloud")
        {
            DBNHelper local = DBHelper.DBNList[0];
            local.ExecuteNonQuery("create database if not exists " + database + " character set utf8mb4");
            string connstr = Regex.Replace(local.Connstring, @"database=[^;]*", "database=" + database, RegexOptions.IgnoreCase);
            cloudDb = new DBNHelper(local.Provider, connstr);
            if (cloudDb.ExecuteScalar("select OBJECT_ID(N'db_store', N'U')") == null)
            {
                SqlServer.TsqlCommand.Run(connstr, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Database.sql")));
            }
            DBHelper.DBNList.Add(cloudDb);
            Db = DBHelper.DBNList.Count - 1;
            server = new HttpServer(prefix, Answer);
        }

        private string Answer(string path, string body)
        {
            string name = Path.GetFileNameWithoutExtension(path);
            Dictionary<string, object> request = JsonConvert.DeserializeObject<Dictionary<string, object>>(body);
            if (path.EndsWith(".aspx") && orders.TryGetValue(name, out Func<string, string> order))
            {
                request["datas_index"] = Db;
                return order(JsonConvert.SerializeObject(request));
            }
            if (path.EndsWith("/Yuding/YudingGetData.aspx"))
            {
                lock (Yuding)
                    Yuding.Add(request);
                return JsonConvert.SerializeObject(new ReturnModel { code = 0, msg = "收到 " + ((Newtonsoft.Json.Linq.JArray)request["list"]).Count + " 条" });
            }
            string key = name + "/" + Str(request, "action");
            if (actions.TryGetValue(key, out Func<int, Dictionary<string, object>, ReturnModel> action))
            {
                return JsonConvert.SerializeObject(action(Db, request));
            }
            return JsonConvert.SerializeObject(new ReturnModel { code = -1, msg = "未知接口: " + key });
        }

        private static string Str(Dictionary<string, object> d, string key)
        {
            return d.ContainsKey(key) && d[key] != null ? d[key].ToString() : "";
        }

        /// <summary>XxxSelect: whereObj + sort (+ sessionid)</summary>
        private static Func<int, Dictionary<string, object>, ReturnModel> Sel(Select select)
        {
            return (i, d) => select(i, d.ContainsKey("whereObj") ? JsonConvert.DeserializeObject<Dictionary<string, object>>(d["whereObj"].ToString()) : new Dictionary<string, object>(),
                Str(d, "sort"), Str(d, "sessionid"));
        }

        public void Dispose()
        {
            server.Dispose();
            DBHelper.DBNList.Remove(cloudDb);
        }

        public static void Main(string[] args)
        {
            string prefix = args.Length > 0 ? args[0] : "http://127.0.0.1:8090/";
            using (new Cloud(prefix, args.Length > 1 ? args[1] : "kds_cloud"))
            {
                Console.WriteLine("云端替身: " + prefix);
                Thread.Sleep(Timeout.Infinite);
            }
        }
    }
}
