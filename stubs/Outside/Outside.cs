// 替身程序: 业务层所调的外部服务, 各在自己的端口 (首端口起依次): 快递鸟 Kdniao、易联云 Yilianyun、汇聚 Joinpay、代理IP ProxyPool、
// 二维火 Dfire、51pos Pos51、天财 CRM Scrm、AI 对话 Ark (各见其文件)。单独运行时各存一份示例数据 (打印在控制台)。
// 单独运行: Outside.exe [首端口, 默认 18670] (配置 KdniaoHost、YlyHost、JoinpayHost、ProxyHost、DfireHost、Pos51Host、ScrmHost、AIHost 依次指向它们)
using System;
using System.Collections.Generic;
using System.Threading;

namespace Stubs
{
    public static class Outside
    {
        public static void Main(string[] args)
        {
            int port = args.Length > 0 ? int.Parse(args[0]) : 18670;
            Func<int, string> at = i => "http://127.0.0.1:" + (port + i) + "/";
            var kdniao = new Kdniao(at(0), new Dictionary<string, string> { { "1000001", "kdniao-key" } });
            kdniao.Waybills["SF1000001"] = new Kdniao.Waybill
            {
                ShipperCode = "SF", ShipperName = "顺丰速运",
                Traces = { new Dictionary<string, object> { { "AcceptTime", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") }, { "AcceptStation", "已揽收" } } }
            };
            new Yilianyun(at(1), new Dictionary<string, string> { { "1001", "yly-apikey" } }, new Dictionary<string, string> { { "4004000001", "yly-mkey" } });
            new Joinpay(at(2));
            new ProxyPool(at(3), new[] { "YOUR_PROXY_KEY" }, new[] { "127.0.0.1:3128", "127.0.0.1:3129", "127.0.0.1:3130" });
            var dfire = new Dfire(at(4), new Dictionary<string, string> { { "dfire-app", "dfire-secret" } });
            dfire.Orders.Add(new Dfire.Order { EntityId = "shop1", SeatCode = "A1", SeatName = "A1桌", PeopleCount = 4, OpenTime = DateTime.Today.AddDays(-1).AddHours(18), OperateDate = DateTime.Today.AddDays(-1).AddHours(20), ReceiveAmount = 368 });
            var pos51 = new Pos51(at(5), new[] { new Pos51.User { UserID = "51app", Account = "admin", Secret = "51secret" } });
            pos51.Sales.Add(new Pos51.Sale { WarehouseNo = "001", DeskName = "8号桌", OperDeskDate = DateTime.Today.AddDays(-1).AddHours(12), OperDate = DateTime.Today.AddDays(-1).AddHours(13), PayAmt = 256 });
            var scrm = new Scrm(at(6));
            Console.WriteLine("天财 CRM 品牌 crm1 的公钥 (db_api.api_secret):\n" + scrm.AddCompany("crm1"));
            scrm.Members.Add(new Scrm.Member { CompanyId = "crm1", Id = "m1", Mobile = "13800000000", Name = "张三", Cards = { new Scrm.Card { Number = "C0001", CardTypeName = "金卡", IsDefault = true, Balance = 100 } } });
            new Ark(at(7));
            Console.WriteLine("外部服务替身: " + at(0) + " 起 8 个端口");
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
