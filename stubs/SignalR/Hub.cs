// 替身 (stand-in): SignalR 2 服务端的 Hub, IHubContext, GlobalHost.ConnectionManager.
// 只有 KdsServer 调用的成员; 消息经 HubServer (WebApp.cs) 以 SignalR 2 协议送到各连接.
using System;
using System.Dynamic;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;

namespace Microsoft.AspNet.SignalR
{
    public class HubCallerContext
    {
        public string ConnectionId { get; internal set; }
    }

    /// <summary>Clients: Client(id) 或 Others 上的动态调用 = 把该客户端方法连同参数发给这些连接</summary>
    public class HubConnectionContext
    {
        readonly string hub, caller;
        internal HubConnectionContext(string hub, string caller) { this.hub = hub; this.caller = caller; }
        public dynamic Client(string connectionId) => new ClientProxy(hub, c => c.Id == connectionId);
        /// <summary>
        /// On a hub context from GlobalHost the caller is null, so Others reaches every connection
        /// that used the hub; SignalR's hub context offers no Others.
        /// </summary>
        public dynamic Others => new ClientProxy(hub, c => c.Id != caller && c.Hubs.Contains(hub));
    }

    class ClientProxy : DynamicObject
    {
        readonly string hub;
        readonly Func<HubServer.Conn, bool> to;
        public ClientProxy(string hub, Func<HubServer.Conn, bool> to) { this.hub = hub; this.to = to; }
        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            HubServer.Send(to, new JObject { ["H"] = hub, ["M"] = binder.Name, ["A"] = JArray.FromObject(args) });
            result = Task.CompletedTask;
            return true;
        }
    }

    public abstract class Hub
    {
        public HubCallerContext Context { get; set; }
        public HubConnectionContext Clients { get; set; }
        /// <summary>连接结束 (stopCalled) 或超时时调用</summary>
        public virtual Task OnDisconnected(bool stopCalled) => Task.CompletedTask;
    }

    public interface IHubContext
    {
        HubConnectionContext Clients { get; }
    }

    public interface IConnectionManager
    {
        IHubContext GetHubContext<T>() where T : Hub;
    }

    public static class GlobalHost
    {
        public static IConnectionManager ConnectionManager { get; } = new HubContexts();

        class HubContexts : IConnectionManager, IHubContext
        {
            public HubConnectionContext Clients { get; private set; }
            public IHubContext GetHubContext<T>() where T : Hub => new HubContexts { Clients = new HubConnectionContext(typeof(T).Name, null) };
        }
    }
}
