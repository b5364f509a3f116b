/*
 * Sends texts through SmsZthy and SmsSend to a local SmsServer opened at the configured
 * SmsZthyHost, and checks what it received. A sent message yields the server's message id, while a
 * failure yields an empty id or false. SmsSend also logs each attempt in db_sms and lowers the
 * store's SMS balance.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data;
using CyriFen;
using Sms;
using Stubs;
using Xunit;

namespace Tests
{
    [Collection("短信服务商替身")] // 替身占配置的端口, 用它的测试类不并行
    public class SmsTests
    {
        [Fact]
        public void SmsZthy_ReservationText_ReachesProvider_ErrorAnswerIsFailure()
        {
            // 账号与 SmsZthy 中预订短信所用的一致; 服务商地址由 App.config 的 SmsZthyHost 指向本机, 替身就开在那里
            var accounts = new Dictionary<string, string> { { "YOUR_USERNAME_2", "YOUR_PASSWORD_2" } };
            using (var server = new SmsServer(ConfigurationManager.AppSettings["SmsZthyHost"] + "/", accounts))
            {
                string msgId = SmsZthy.SmsYuDingSend("13800138000", "示例餐厅", "您已预订 10月1日 18:00 A08 包厢");
                Assert.NotEqual("", msgId);
                // Assert.Single checks that exactly one message arrived and returns it for
                // inspection.
                var m = Assert.Single(server.Received);
                Assert.Equal("13800138000", m.Mobile);
                // The sign is wrapped in 【】 and placed before the text.
                Assert.Equal("【示例餐厅】您已预订 10月1日 18:00 A08 包厢", m.Content);
                Assert.Equal(msgId, m.MsgId);

                // The five-digit number and the SmsSend call both come back as "", and the
                // received count stays at one.
                Assert.Equal("", SmsZthy.SmsYuDingSend("12345", "示例餐厅", "您已预订"));
                Assert.Equal("", SmsZthy.SmsSend("13800138000", "示例餐厅", "送您一张券"));
                Assert.Single(server.Received);
            }
        }
    
        [Fact]
        public void SmsSend_RecordsInDbSms_ChargesStoreOnlyWhenSent()
        {
            var db = DBHelper.DBNList[0];
            KdsServer.SQL.CreateDatabase();
            // db_sms is created only when OBJECT_ID finds no user table of that name.
            if (db.ExecuteScalar("select OBJECT_ID(N'db_sms', N'U')") == null)
                db.ExecuteNonQuery("CREATE TABLE [dbo].[db_sms]([sms_id][int] IDENTITY(1, 1) NOT NULL,[sms_company][int] NULL,[sms_store][int] NULL,[sms_member][int] NULL,[sms_tel][nvarchar] (2000) NULL,[sms_msg][nvarchar] (1000) NULL,[sms_statu][smallint] NULL,[sms_api][nvarchar] (20) NULL,[sms_numbe][decimal](18, 2) NULL,[sms_bizid][nvarchar] (50) NULL,[sms_adddate][datetime] NULL,CONSTRAINT[PK_db_sms] PRIMARY KEY CLUSTERED([sms_id] ASC))");
            var store = DBHelper.CreateParameter("store", DbType.Int32, 990001);
            // Old rows for store 990001 are deleted first, so every run starts from a balance of
            // 10 and no log rows.
            db.ExecuteNonQuery("delete from db_sms where sms_store=@store;delete from db_store where store_id=@store", store);
            db.ExecuteNonQuery("insert into db_store(store_id,store_smsnumbe) values(@store,10)", store);

            var accounts = new Dictionary<string, string> { { "YOUR_USERNAME_2", "YOUR_PASSWORD_2" } };
            using (var server = new SmsServer(ConfigurationManager.AppSettings["SmsZthyHost"] + "/", accounts))
            {
                Assert.True(SmsSend.SmsYuDingSend(0, "1", "990001", "7", "13800138000", "示例餐厅", "您的验证码为 1234", 1));
                Assert.False(SmsSend.SmsYuDingSend(0, "1", "990001", "7", "12345", "示例餐厅", "您的验证码为 1234", 1));
                var rows = DALHelp.Selects(0, "select sms_tel,sms_msg,sms_statu,sms_numbe,sms_bizid from db_sms where sms_store=@store order by sms_id", store);
                Assert.Equal(2, rows.Count);
                // The sent row keeps the number, the signed text, statu 1, a count of 1 and the
                // server's MsgId.
                Assert.Equal(new object[] { "13800138000", "【示例餐厅】您的验证码为 1234", 1, 1m, Assert.Single(server.Received).MsgId },
                    new[] { rows[0]["sms_tel"], rows[0]["sms_msg"], Convert.ToInt32(rows[0]["sms_statu"]), Convert.ToDecimal(rows[0]["sms_numbe"]), rows[0]["sms_bizid"] });
                Assert.Equal(0, Convert.ToInt32(rows[1]["sms_statu"]));
                // The balance drops from 10 to 9: only the sent message is charged, not the failed
                // one.
                Assert.Equal(9, Convert.ToInt32(db.ExecuteScalar("select store_smsnumbe from db_store where store_id=@store", store)));
            }
        }
    }
}
