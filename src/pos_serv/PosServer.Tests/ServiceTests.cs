/*
 * Tests the HTTP side of WCFService: start and close, startup on a busy port, the test and GetFile
 * routes, error texts for unknown classes and actions, and debug logging. Lifecycle tests start
 * their own service on a fresh port. The rest use the shared fixture server.
 */
using Newtonsoft.Json.Linq;
using PosServer.Service;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PosServer.Tests
{
    [Collection("server")]
    public class ServiceTests
    {
        private readonly ServerFixture mServer;

        public ServiceTests(ServerFixture server)
        {
            mServer = server;
        }

        [Fact]
        public void StartServesUntilClose()
        {
            int port = ServerFixture.FreePort();
            List<string> logs = new List<string>();
            WCFService service = ServerFixture.StartService(port, logs.Add);
            // A successful start reports exactly one log line.
            Assert.Equal(new[] { "服务运行中!" }, logs);
            string url = "http://localhost:" + port + "/pos/test";
            Assert.Equal(HttpStatusCode.OK, ServerFixture.Send(url, null).StatusCode);

            service.Close();
            bool stopped = false;
            // Polls up to 50 times at 100 ms, about 5 seconds. Any HTTP response, even an error
            // status, means the server still answers, because Send returns it. Only a WebException
            // without a response ends the loop.
            for (int i = 0; i < 50 && !stopped; i++)
            {
                Thread.Sleep(100);
                try
                {
                    // Closing each response frees its connection so the next poll opens a new one.
                    ServerFixture.Send(url, null).Close();
                }
                catch (WebException)
                {
                    stopped = true;
                }
            }
            Assert.True(stopped, "Close() 后服务仍在应答");
        }

        [Fact]
        public void StartOnBusyPortReportsFailure()
        {
            int port = ServerFixture.FreePort();
            // Binding IPAddress.Any on the chosen port makes the service's own bind fail.
            TcpListener busy = new TcpListener(IPAddress.Any, port);
            busy.Start();
            try
            {
                List<string> logs = new List<string>();
                ServerFixture.StartService(port, logs.Add);
                // The failure still arrives through the start callback, as the single log entry.
                Assert.StartsWith("服务启动失败:", Assert.Single(logs));
            }
            finally
            {
                // Frees the port even if the assertions fail.
                busy.Stop();
            }
        }

        [Fact]
        public void TestAnswersWelcome()
        {
            HttpWebResponse res = ServerFixture.Send(mServer.BaseUrl + "test", null);
            // StartsWith allows a charset suffix on the content type.
            Assert.StartsWith("application/json", res.ContentType);
            JObject json = JObject.Parse(Encoding.UTF8.GetString(ServerFixture.ReadBody(res)));
            Assert.Equal(0, (int)json["Code"]);
            Assert.Equal("欢迎访问" + Environment.MachineName, (string)json["Message"]);
        }

        [Fact]
        public void GetFileAnswersNotFound()
        {
            HttpWebResponse res = ServerFixture.Send(mServer.BaseUrl + "GetFile?fileName=a.jpg", null);
            Assert.Equal(HttpStatusCode.NotFound, res.StatusCode);
            // The content type is expected even on a 404 with an empty body.
            Assert.Equal("image/jpeg", res.ContentType);
            Assert.Empty(ServerFixture.ReadBody(res));
        }

        [Fact]
        public void UnknownClassOrActionFails()
        {
            JObject json = mServer.Call3("Nothing", "Query", "{\"ShopID\":\"s1\",\"Data\":{}}");
            Assert.Equal(1, (int)json["Code"]);
            // A missing class and a missing method produce different texts. Each case is pinned
            // exactly here and below.
            Assert.Equal("请联系管理员:Nothing#Query:请对象[PosServer.BLL.Nothing]不存在", (string)json["Message"]);

            json = mServer.Call("GLog", "Nothing", "{\"ShopID\":\"s1\",\"Data\":{}}");
            Assert.Equal(1, (int)json["Code"]);
            Assert.Equal("请联系管理员:GLog#Nothing:请求对象方法[PosServer.BLL.GLog.Nothing]不存在", (string)json["Message"]);

            // 压缩后仍超过 8000 字节的应答
            string name = "";
            // 600 GUIDs × 32 hex digits gives a 19,200-character class name. Random hex carries
            // about 4 bits per character, so the compressed reply stays near 9,600 bytes, above
            // 8,000.
            for (int i = 0; i < 600; i++)
                name += Guid.NewGuid().ToString("N");
            json = mServer.Call(name, "Query", "{\"ShopID\":\"s1\",\"Data\":{}}");
            Assert.Equal("请联系管理员:" + name + "#Query:请对象[PosServer.BLL." + name + "]不存在", (string)json["Message"]);
        }

        [Fact]
        public void DebugLogsEndpointsRequestsAndReplies()
        {
            // A random shop id makes the body unique, so Contains matches this test's log entry
            // and not an older one.
            string body = "{\"ShopID\":\"" + Guid.NewGuid().ToString("N") + "\",\"Data\":{}}";
            mServer.Call3("GLog", "Nothing", body);

            string dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "log");
            // GLog names its files by the local date, the same format used here.
            string day = DateTime.Now.ToString("yyyyMMdd");
            string log = File.ReadAllText(Path.Combine(dir, day + ".log"));
            Assert.Contains("Endpoint 1", log);
            // Class, action and content type are written tab-separated.
            Assert.Contains("GLog\tNothing\tapplication/octet-stream", log);
            Assert.Contains(body, log);
            string wcfLog = File.ReadAllText(Path.Combine(dir, "wcf" + day + ".log"));
            Assert.Contains("-receive:" + body, wcfLog);
            Assert.Contains("-response:GLog#Nothing:请求对象方法[PosServer.BLL.GLog.Nothing]不存在", wcfLog);
        }
    }
}
