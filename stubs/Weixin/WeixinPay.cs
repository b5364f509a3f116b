// 微信支付替身 (stand-in for WeChat Pay): 下单, 付款码支付, 查询, 退款, 企业付款, 分账都回答未支付/失败.
using System.Collections.Generic;
using System.Linq;
using WeixinPay.Domain;
using WeixinPay.Lib;

namespace WeixinPay
{
    /// <summary>
    /// Every payment call reports failure. The package builders throw InvalidOperationException
    /// with WxPayApi.Fail. The refund, transfer and profit-sharing senders return that same text
    /// and ignore their arguments. Micropay and OrderQuery return data whose return_code is FAIL.
    /// </summary>
    public class PayClient
    {
        /// <summary>
        /// Keeps none of its arguments, so the configuration passed in has no effect.
        /// </summary>
        public PayClient(string appId, string appSecret, string mchId, string key, bool isSp, string subAppId, string subMchId) { }
        /// <summary>扫码支付下单: 失败 (调用者的 catch 回答系统错误并记日志)</summary>
        public string BuildPackage(PackageInfo package) { throw new System.InvalidOperationException(WxPayApi.Fail); }
        /// <summary>小程序支付下单: 失败</summary>
        public PayRequestInfo BuildPayRequest(PackageInfo package, string prepayId, string jsapi) { throw new System.InvalidOperationException(WxPayApi.Fail); }
    }

    public static class Refund
    {
        public static string SendWxRefundRequest(string appid, string secret, string mchid, string key, string cert, string certPass, string out_trade_no, decimal total, decimal refund, string out_refund_no, string sub_appid, string sub_mch_id, ref string sendMsg)
        { return WxPayApi.Fail; }
    }

    public static class Transfers
    {
        public static string SendWxTransfersRequest(string appid, string secret, string mchid, string key, string openid, string cert, string certPass, decimal money, string trade_no, string ip, ref string msg, string desc)
        { return WxPayApi.Fail; }
    }

    public static class Commission
    {
        public static string SendWxCommissionRequest(string appid, string secret, string mchid, string key, string cert, string certPass, string transaction_id, string out_order_no, List<Dictionary<string, object>> receivers, string sub_appid, string sub_mch_id, ref string sendMsg)
        { return WxPayApi.Fail; }
        public static string SendWxCommissionFinishRequest(string appid, string secret, string mchid, string key, string cert, string certPass, string transaction_id, string out_order_no, string description, string sub_mch_id, ref string sendMsg)
        { return WxPayApi.Fail; }
        public static string SendWxReceiverRequest(string appid, string secret, string mchid, string key, Dictionary<string, string> receiver, string sub_appid = "", string sub_mch_id = "")
        { return WxPayApi.Fail; }
    }
}

namespace WeixinPay.Domain
{
    public class PackageInfo
    {
        public string Body { get; set; }
        public string NotifyUrl { get; set; }
        public string OutTradeNo { get; set; }
        public int TotalFee { get; set; }
        public string Attach { get; set; }
        public string DeviceInfo { get; set; }
        public string product_id { get; set; }
        public string OpenId { get; set; }
        public string ProfitSharing { get; set; }
        public string PayType { get; set; }
    }

    public class PayRequestInfo
    {
        public string appId, timeStamp, nonceStr, package, signType, paySign, jsapi;
    }
}

namespace WeixinPay.Lib
{
    public class PayConfig
    {
        public string IPAddress { get; set; }
        public string AppId { get; set; }
        public string AppSecret { get; set; }
        public string MchID { get; set; }
        public string Key { get; set; }
        public string sub_appid { get; set; }
        public string sub_mch_id { get; set; }
    }

    public class WxPayData
    {
        private readonly SortedDictionary<string, object> values = new SortedDictionary<string, object>();
        public void SetValue(string key, object value) { values[key] = value; }
        public object GetValue(string key) { object v; return values.TryGetValue(key, out v) ? v : ""; }
        public bool IsSet(string key) { return values.ContainsKey(key); }
        public string ToPrintStr() { return string.Join("<br>", values.Select(kv => kv.Key + "=" + kv.Value)); }
    }

    public static class WxPayApi
    {
        public const string Fail = "微信支付不可用";
        /// <summary>未支付的回答</summary>
        static WxPayData Unpaid()
        {
            var data = new WxPayData();
            data.SetValue("return_code", "FAIL");
            data.SetValue("return_msg", Fail);
            return data;
        }
        public static WxPayData Micropay(WxPayData input, PayConfig config) { return Unpaid(); }
        public static WxPayData OrderQuery(WxPayData input, PayConfig config) { return Unpaid(); }
    }
}

// 调用者 using 了这个命名空间, 但不调用其中任何东西
namespace WxPayAPI
{
    internal static class Stub { }
}
