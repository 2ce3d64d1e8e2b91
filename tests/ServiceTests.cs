/*
 * Runs NetMethods against a local model service. Each test gets its own server on a free loopback
 * port, started in the constructor and stopped in Dispose, because xUnit makes a new instance of
 * the class for every test. Sign-in is checked for a token, for the account's model databases, and
 * for the codes and messages given for a wrong user or a wrong key. The second test follows one
 * model through creation, upload, analysis of two groups, the finished log and cancelling. Along
 * the way the token and database are kept in UserInfoMethod's static fields and the model's key is
 * read from NetMethods.modelKey.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using BelroVio;
using BelroVio.Common;
using Xunit;

namespace Tests
{
    /// <summary>
    /// NetMethods, as sign-in, upload, resume and the export log call it, against the model service stand-in on 127.0.0.1.
    /// </summary>
    public class ServiceTests : IDisposable
    {
        readonly ModelService.Server m_server;
        readonly string m_address;

        public ServiceTests()
        {
            // Binding port 0 lets the system pick a free port; the probe is stopped so that the
            // server can bind the same port.
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            m_server = new ModelService.Server(port, null);
            m_server.Start();
            m_address = "http://127.0.0.1:" + port;
        }

        public void Dispose()
        {
            m_server.Stop();
        }

        [Fact]
        public void SignIn_GivesAToken_AndNamesTheHarmlessMistakes()
        {
            string message = "";
            var signedIn = NetMethods.GetAccessTokenAsync(m_address, "demoAppKey01", "demo", "demo123", true, ref message);
            Assert.Equal("SUCCESS", signedIn.code);
            Assert.False(string.IsNullOrEmpty(signedIn.data.access_token));
            Assert.Equal(new[] { "demoDb" }, signedIn.data.modelDb);

            Assert.Equal("USER_NO_EXIST", NetMethods.GetAccessTokenAsync(m_address, "demoAppKey01", "nobody", "x", false, ref message).code);
            Assert.Equal("用户名/手机号不存在！", message);
            Assert.Equal("APP_NO_EXIST_ERROR", NetMethods.GetAccessTokenAsync(m_address, "wrongKey", "demo", "demo123", false, ref message).code);
            Assert.Equal("应用key不存在或输入错误！", message);
        }

        [Fact]
        public void Upload_Parse_Status_Log_AndCancel()
        {
            string message = "";
            var signedIn = NetMethods.GetAccessTokenAsync(m_address, "demoAppKey01", "demo", "demo123", false, ref message);
            // CreateModel and the later calls take no token or database argument, so these static
            // fields must be set first.
            UserInfoMethod.accessToken = signedIn.data.access_token;
            UserInfoMethod.modelDb = signedIn.data.modelDb[0];

            Assert.Equal("SUCCESS", NetMethods.CreateModel("样例模型", ref message).code);
            string dir = ExportStateTests.NewDir();
            List<string> keys = new List<string>();
            foreach (string name in new[] { "ProcedureInfo.json", "geometries-0.json" })
            {
                File.WriteAllText(Path.Combine(dir, name), "{\"a\":1}");
                var uploaded = NetMethods.UploadData(Path.Combine(dir, name), name, ref message);
                Assert.Equal("上传成功", message);
                keys.Add(uploaded.data.key);
            }
            // A missing file gives null rather than throwing, and the message carries the
            // exception's type name.
            Assert.Null(NetMethods.UploadData(Path.Combine(dir, "missing.json"), "missing.json", ref message));
            Assert.Contains("FileNotFoundException", message);

            List<string> finished;
            Assert.Equal("SUCCESS", NetMethods.GetModelStatus(out finished, ref message, NetMethods.modelKey).code);
            // Before any analysis starts, no group is reported finished.
            Assert.Empty(finished);
            // The group names are the same section names the export's state file uses.
            Assert.Equal("SUCCESS", NetMethods.StartAnalyzing("model", new[] { keys[0] }, ref message, "单文件").code);
            Assert.Equal("SUCCESS", NetMethods.StartAnalyzing("drawing", new[] { keys[0] }, ref message, "PlanViews_1").code);
            NetMethods.GetModelStatus(out finished, ref message, NetMethods.modelKey);
            // Sorted ordinally because the order the service returns is not under test;
            // PlanViews_1 comes first because its code units are lower than the Chinese ones.
            Assert.Equal(new[] { "PlanViews_1", "单文件" }, finished.OrderBy(g => g, StringComparer.Ordinal));

            var log = NetMethods.GetFinishedModelLog(ref message).data.Single(m => m.modelKey == NetMethods.modelKey);
            Assert.Equal("样例模型", log.modelName);
            Assert.Equal("3", log.status);

            Assert.Equal("SUCCESS", NetMethods.Cancel(ref message).code);
        }
    }
}
