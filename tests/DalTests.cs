/*
 * Unit tests for the CyriFen helpers. They cover Utils string slicing, zero padding, id and MD5
 * generation, the Utils cache, how NetHelper reports a failed request, and the Config values read
 * from the test configuration file. None of them touch a database.
 */
using System.Net;
using System.Net.Sockets;
using CyriFen;
using Xunit;

namespace Tests
{
    public class DalTests
    {
        [Fact]
        public void GetValue_TakesTextBetweenMarkers_AsListenerReadsTicketBytes()
        {
            // 29,33,19 之后到下一个 29,33 之前: 区域名
            string str_zi = "27,64,29,33,19,181,227,181,165,29,33,0,10,";
            // GetValue returns the text after the first start marker up to the next end marker.
            // Here that is the four comma-terminated values between the two markers.
            Assert.Equal("181,227,181,165,", Utils.GetValue(str_zi, "29,33,19,", "29,33,"));
            // An absent start marker gives an empty string. So does an end marker that never
            // follows the start marker, as in the next line.
            Assert.Equal("", Utils.GetValue(str_zi, "78,79,163,186,", ",10,"));
            Assert.Equal("", Utils.GetValue("29,33,19,1,2,", "29,33,19,", "99,"));
        }

        [Fact]
        public void FillZero_CreateID_MD5()
        {
            // fillZero pads on the left to the given width, so "12" becomes six characters, and it
            // leaves longer input unchanged.
            Assert.Equal("000012", Utils.fillZero("12", 6));
            Assert.Equal("1234567", Utils.fillZero("1234567", 6));
            string a = Utils.CreateID, b = Utils.CreateID;
            Assert.NotEqual(a, b);
            Assert.Equal(20, a.Length);
            Assert.Equal("e10adc3949ba59abbe56e057f20f883e", Utils.MD5("123456"));
        }

        [Fact]
        public void Cache_SetGetRemove()
        {
            Utils.SetCache("configInfo_0", "a");
            Utils.SetCache("configInfo_1", "b");
            Assert.Equal("a", Utils.GetCache("configInfo_0"));
            // Setting null clears the key. RemoveAllCache then clears every other key too.
            Utils.SetCache("configInfo_0", null);
            Assert.Null(Utils.GetCache("configInfo_0"));
            Utils.RemoveAllCache();
            Assert.Null(Utils.GetCache("configInfo_1"));
        }

        [Fact]
        public void NetHelper_RefusedConnection_StartsWithMinusOne()
        {
            // Port 0 lets the OS pick a free port. Stopping the listener leaves that port closed,
            // so the request is refused, and SendRequest reports this in a string starting with
            // -1.
            var l = new TcpListener(IPAddress.Loopback, 0);
            l.Start();
            int port = ((IPEndPoint)l.LocalEndpoint).Port;
            l.Stop();
            var net = new NetHelper { Url = "http://127.0.0.1:" + port + "/Api/Kds/x.aspx", Method = NetHelper.RequestMethod.POST, PostData = "{}", Timeout = 2000 };
            Assert.StartsWith("-1", net.SendRequest());
        }

        [Fact]
        public void Config_ReadFromConfigurationFile()
        {
            Assert.Equal("SqlServer.MariaDB", Config.Instance.Provider);
            Assert.Equal("", Config.Instance.ConnStringZ);
        }
    }
}
