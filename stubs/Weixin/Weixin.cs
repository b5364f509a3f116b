// 微信平台替身 (stand-in for the WeChat platform): 公众号/开放平台/直播接口不可用, 每个接口回答失败;
// 发出的模板消息写入日志 (Temp\Weixin), 不发给任何人.
using System.Collections.Generic;
using CyriFen;
using Newtonsoft.Json;

namespace Weixin
{
    internal static class WeixinApi
    {
        /// <summary>微信平台不可用时的回答</summary>
        public const string Fail = "{\"errcode\":-1,\"errmsg\":\"微信平台不可用\"}";
    }
}

// 调用者在 namespace BLL 里不加 using 直接调用这几个类
namespace BLL
{
    using Weixin;

    /// <summary>模板消息: 写入日志</summary>
    public static class WXMessageBLL
    {
        static void Send(string kind, params object[] args)
        {
            Log.WriteLog("Temp\\Weixin", kind + "|" + string.Join("|", args));
        }
        public static void sendActive(object company, object store, string openid, string title, string keyword1, string store_name, string address, string appid, string secret, string template) { Send("sendActive", company, store, openid, title, keyword1, store_name, address, appid, template); }
        public static void sendJuanWX(object company, object store, string openid, string juan_name, string enddate, string store_name) { Send("sendJuanWX", company, store, openid, juan_name, enddate, store_name); }
        public static void sendJuanEnd(object company, object store, string openid, string juan_name, string enddate, string days, string store_name) { Send("sendJuanEnd", company, store, openid, juan_name, enddate, days, store_name); }
        public static void sendOrder(object company, object store, string openid, string title, string money, string yue, string bianhao, string store_name, string appid, string secret, string template) { Send("sendOrder", company, store, openid, title, money, yue, bianhao, store_name, appid, template); }
        public static void sendBack(object company, object store, string openid, string money, string memo, string bianhao, string store_name) { Send("sendBack", company, store, openid, money, memo, bianhao, store_name); }
        public static void sendSell(object company, object store, string openid, string money, string yue, string bianhao, string store_name) { Send("sendSell", company, store, openid, money, yue, bianhao, store_name); }
        public static void sendMoney(object company, object store, string openid, string money, string moneysong, string yue, string bianhao, string store_name) { Send("sendMoney", company, store, openid, money, moneysong, yue, bianhao, store_name); }
        public static void sendJianStatu(string appid, string secret, string openid, string first, string keyword1, string keyword2, string keyword3, string keyword4, string keyword5, string remark, string template) { Send("sendJianStatu", appid, openid, first, keyword1, keyword2, keyword3, keyword4, keyword5, remark, template); }
    }

    /// <summary>公众号/小程序接口: 取不到令牌, 接口回答失败</summary>
    public static class WeixinBLL
    {
        public static string GetCacheToken(string appid, string secret) { return ""; }
        public static string LiveInsert(Dictionary<string, object> info, string token) { return WeixinApi.Fail; }
        public static string LiveDelete(string roomId, string token) { return WeixinApi.Fail; }
        public static string GetLive(int datas_index, string company) { return WeixinApi.Fail; }
        public static string LiveGoodsInsert(Dictionary<string, object> info, string token) { return WeixinApi.Fail; }
        public static string LiveGoodsDelete(string goodsId, string token) { return WeixinApi.Fail; }
        public static string LiveGoodsUpdate(Dictionary<string, object> info, string token) { return WeixinApi.Fail; }
        public static string LiveGoodsStatu(List<string> goodsList, string token) { return WeixinApi.Fail; }
        public static string GetLiveGoods(int datas_index, string company) { return WeixinApi.Fail; }
        public static string RoomGoodsInsert(List<string> goodsIds, string roomId, string token) { return WeixinApi.Fail; }
        public static string ShopGoodsInsert(int datas_index, Dictionary<string, object> info, string token, string type) { return WeixinApi.Fail; }
        public static string ShopGoodsDelete(string goodsId, string token) { return WeixinApi.Fail; }
        public static string ShopGoodsGet(string goodsId, string token) { return WeixinApi.Fail; }
    }

    /// <summary>开放平台 (第三方平台代小程序): 取不到令牌, 接口回答失败</summary>
    public static class WeixinOpenBLL
    {
        public static string GetCacheTokenOpen(string appid, string secret, string ticket) { return ""; }
        public static string GetCacheAuthOpen(string appid, string tokenopen) { return ""; }
        public static string GetCacheAuthTokenOpen(int datas_index, string authappid, string appid, string tokenopen) { return ""; }
        public static List<Dictionary<string, object>> GetTemplateList(string tokenopen) { return new List<Dictionary<string, object>>(); }
        public static string OpenCommit(string token, string json) { return WeixinApi.Fail; }
        public static string OpenAudit(string token) { return WeixinApi.Fail; }
        public static string OpenSearch(string token) { return WeixinApi.Fail; }
        public static string OpenFabu(string token) { return WeixinApi.Fail; }
        public static string OpenBack(string token) { return WeixinApi.Fail; }
        public static string AuditBack(string token) { return WeixinApi.Fail; }
        public static string AuditLimit(string token) { return WeixinApi.Fail; }
        public static string OpenSetPrivacy(string token, string userwx) { return WeixinApi.Fail; }
        public static string OpenGetPrivacy(string token) { return WeixinApi.Fail; }
        public static string RegMini(string tokenopen, Dictionary<string, object> info) { return WeixinApi.Fail; }
        public static string PersonList(string token) { return WeixinApi.Fail; }
        public static string PersonAdd(string token, string wechatid) { return WeixinApi.Fail; }
        public static string PersonDel(string token, string userstr) { return WeixinApi.Fail; }
        public static string PluginList(string token) { return WeixinApi.Fail; }
        public static string PluginAdd(string token, string plugin_appid) { return WeixinApi.Fail; }
        public static string DomainList(string token) { return WeixinApi.Fail; }
        public static string DomainSet(string token, string requestdomain, string wsrequestdomain, string uploaddomain, string downloaddomain) { return WeixinApi.Fail; }
        public static string WebviewList(string token) { return WeixinApi.Fail; }
        public static string WebviewSet(string token, string webviewdomain) { return WeixinApi.Fail; }
    }
}

namespace Weixin.Api
{
    public static class NewsApi
    {
        public static string UploadMedia(string token, string type, string file) { return Weixin.WeixinApi.Fail; }

        /// <summary>取微信回答 (json) 中的一项, 没有时为空</summary>
        public static string GetJsonValue(string json, string key)
        {
            try
            {
                var dict = JsonConvert.DeserializeObject<Dictionary<string, object>>(json);
                return dict != null && dict.ContainsKey(key) && dict[key] != null ? dict[key].ToString() : "";
            }
            catch { return ""; }
        }
    }
}

// 调用者 using 了这个命名空间, 但不调用其中任何东西
namespace Weixin.Model
{
    internal static class Stub { }
}
