/*
 * Starts one WCFService on a free loopback port and offers HTTP helpers to the tests. Through
 * ServerCollection, xUnit creates it once for all classes in the "server" collection and closes it
 * after them. Call3 posts raw UTF-8 JSON to call3/{class}/{action}. Call posts zlib-compressed
 * JSON to call/{class}/{action} and requires the reply to be compressed the same way. Send returns
 * HTTP error responses instead of throwing, so tests can assert on status codes.
 */
using Newtonsoft.Json.Linq;
using PosServer.Service;
using System;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace PosServer.Tests
{
    // 按 Program 的方式启动 WCFService, 供各测试用真实的 HTTP 请求访问
    public class ServerFixture : IDisposable
    {
        public readonly WCFService Service;
        public readonly string BaseUrl;

        public ServerFixture()
        {
            int port = FreePort();
            BaseUrl = "http://localhost:" + port + "/pos/";
            Service = StartService(port, null);
        }

        public static WCFService StartService(int port, Action<string> onStarted)
        {
            // StartService blocks until mOnStarted fires or 10 seconds pass. The failure test
            // shows the callback also fires when startup fails, so the wait returns in that case
            // too.
            ManualResetEvent started = new ManualResetEvent(false);
            WCFService service = new WCFService(port);
            service.mOnStarted = delegate(string log)
            {
                // The caller's callback runs before Set, so any log it records is present when
                // StartService returns.
                if (onStarted != null)
                    onStarted(log);
                started.Set();
            };
            service.Start();
            Assert.True(started.WaitOne(10000), "服务未启动");
            return service;
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port. The listener is stopped right away so the
            // service can bind it.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static HttpWebResponse Send(string url, byte[] body)
        {
            HttpWebRequest req = (HttpWebRequest)WebRequest.Create(url);
            req.Timeout = 10000;
            // A null body leaves the method as GET.
            if (body != null)
            {
                req.Method = "POST";
                req.ContentType = "application/octet-stream";
                using (Stream s = req.GetRequestStream())
                    s.Write(body, 0, body.Length);
            }
            try
            {
                return (HttpWebResponse)req.GetResponse();
            }
            catch (WebException ex)
            {
                // With no Response (refused connection, timeout) the exception is rethrown.
                // StartServesUntilClose relies on this to detect a stopped server.
                if (ex.Response == null)
                    throw;
                return (HttpWebResponse)ex.Response;
            }
        }

        public static byte[] ReadBody(HttpWebResponse res)
        {
            // The response is disposed here, so callers must not use it after ReadBody.
            using (res)
            using (MemoryStream ms = new MemoryStream())
            {
                res.GetResponseStream().CopyTo(ms);
                return ms.ToArray();
            }
        }

        public JObject Call3(string className, string actionName, string json)
        {
            byte[] body = ReadBody(Send(BaseUrl + "call3/" + className + "/" + actionName, Encoding.UTF8.GetBytes(json)));
            return JObject.Parse(Encoding.UTF8.GetString(body));
        }

        // 请求用 zlib 压缩; 应答用 DeflateStream 另行解压 (跳过 2 字节的 zlib 头), 且须恰是这段 JSON 压缩后的字节
        public JObject Call(string className, string actionName, string json)
        {
            byte[] body = ReadBody(Send(BaseUrl + "call/" + className + "/" + actionName, Compress(Encoding.UTF8.GetBytes(json))));
            using (DeflateStream ds = new DeflateStream(new MemoryStream(body, 2, body.Length - 2), CompressionMode.Decompress))
            using (MemoryStream ms = new MemoryStream())
            {
                ds.CopyTo(ms);
                // Recompressing the decompressed JSON and comparing whole arrays checks header,
                // deflate data and trailer together. It matches only if the server produced its
                // reply with this same zlib compress.
                Assert.Equal(Compress(ms.ToArray()), body);
                return JObject.Parse(Encoding.UTF8.GetString(ms.ToArray()));
            }
        }

        private static byte[] Compress(byte[] src)
        {
            // 2×length+13 is above zlib's worst-case output for any input. Example: 100 bytes of
            // JSON get a 213-byte buffer, and len is then set to the bytes actually written.
            uint len = (uint)src.Length * 2 + 13;
            byte[] dest = new byte[len];
            // ref src[0] throws on an empty array, so Compress needs at least one byte. The return
            // status is not checked.
            BLL.AppContext.compress(ref dest[0], ref len, ref src[0], (uint)src.Length);
            Array.Resize(ref dest, (int)len);
            return dest;
        }

        public void Dispose()
        {
            Service.Close();
        }
    }

    /// <summary>
    /// Classes marked [Collection("server")] share the one fixture and are not run in parallel with
    /// each other.
    /// </summary>
    [CollectionDefinition("server")]
    public class ServerCollection : ICollectionFixture<ServerFixture>
    {
    }
}
