// 替身: 易联云云打印机的接口 (APIBLL.Orderylyk4Print 所调, 地址根路径)。本机回环上的 HTTP 服务: 表单 partner、machine_code、
// time、sign、content; 打印机 (终端号 -> 终端密钥) 须是所存的, sign = MD5(应用密钥 + "machine_code"终端号 + "partner"应用ID
// + "time"时间 + 终端密钥) 大写, time 与现在相差 3 分钟以内; 成功时记下这次打印的内容, 答 {"state":"1","id":打印号},
// 否则答 state 2 (时间超时)、3 (参数有误 / 终端号不认识)、4 (sign 不对)。只记不打。
using System;
using System.Collections.Generic;
using CyriFen;
using CyriFen.Net;
using Newtonsoft.Json;

namespace Stubs
{
    public class Yilianyun : IDisposable
    {
        public class Print
        {
            public string Id, Partner, MachineCode, Content;
            public DateTime Time;
        }

        private readonly HttpServer server;
        private readonly Dictionary<string, string> partners, machines;
        private long nextId = DateTime.Now.Ticks / 10000;

        /// <summary>收下的打印</summary>
        public readonly List<Print> Prints = new List<Print>();

        /// <param name="partners">应用ID -> 应用密钥</param>
        /// <param name="machines">终端号 -> 终端密钥</param>
        public Yilianyun(string prefix, Dictionary<string, string> partners, Dictionary<string, string> machines)
        {
            this.partners = partners;
            this.machines = machines;
            server = new HttpServer(prefix, Answer);
        }

        private string Answer(string path, string body)
        {
            Dictionary<string, string> form = HttpStub.Form(body);
            string partner = HttpStub.Get(form, "partner"), machine = HttpStub.Get(form, "machine_code"), time = HttpStub.Get(form, "time");
            string content = HttpStub.Get(form, "content");
            if (path != "/" || !partners.ContainsKey(partner) || !machines.ContainsKey(machine) || content == "" || !long.TryParse(time, out long t))
                return State("3");
            if (Math.Abs(DateTimeOffset.UtcNow.ToUnixTimeSeconds() - t) > 180)
                return State("2");
            string sign = Utils.MD5(partners[partner] + "machine_code" + machine + "partner" + partner + "time" + time + machines[machine]).ToUpper();
            if (HttpStub.Get(form, "sign") != sign)
                return State("4");
            Print print = new Print { Partner = partner, MachineCode = machine, Content = content, Time = DateTime.Now };
            lock (Prints)
            {
                print.Id = (++nextId).ToString();
                Prints.Add(print);
            }
            return JsonConvert.SerializeObject(new Dictionary<string, string> { { "state", "1" }, { "id", print.Id } });
        }

        private static string State(string state)
        {
            return JsonConvert.SerializeObject(new Dictionary<string, string> { { "state", state } });
        }

        public void Dispose()
        {
            server.Dispose();
        }
    }
}
