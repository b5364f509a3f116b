using System.Collections.Generic;
using Sms;
using Stubs;
using Xunit;

namespace Tests
{
    public class SmsTests
    {
        [Fact]
        public void SmsZthy_ReservationText_ReachesProvider_ErrorAnswerIsFailure()
        {
            // 账号与 SmsZthy 中预订短信所用的一致; 服务商地址由 App.config 的 SmsZthyHost 指向本机
            var accounts = new Dictionary<string, string> { { "YOUR_USERNAME_2", "YOUR_PASSWORD_2" } };
            using (var server = new SmsServer("http://127.0.0.1:18650/", accounts))
            {
                string msgId = SmsZthy.SmsYuDingSend("13800138000", "示例餐厅", "您已预订 10月1日 18:00 A08 包厢");
                Assert.NotEqual("", msgId);
                var m = Assert.Single(server.Received);
                Assert.Equal("13800138000", m.Mobile);
                Assert.Equal("【示例餐厅】您已预订 10月1日 18:00 A08 包厢", m.Content);
                Assert.Equal(msgId, m.MsgId);

                Assert.Equal("", SmsZthy.SmsYuDingSend("12345", "示例餐厅", "您已预订"));
                Assert.Equal("", SmsZthy.SmsSend("13800138000", "示例餐厅", "送您一张券"));
                Assert.Single(server.Received);
            }
        }
    }
}
