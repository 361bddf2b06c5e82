using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Cylerio.Support.api;
using Xunit;

namespace Cylerio.Support.Tests
{
    /// <summary>
    /// Runs the update check and the activation check against the vendor server stand-in, reached as the HTTP proxy.
    /// </summary>
    public class VendorServerTests : AppTest
    {
        private readonly string folder = Path.Combine(Path.GetTempPath(), "CylerioTest-" + Guid.NewGuid().ToString("N"));

        private readonly VendorServer.Server server;

        private readonly IWebProxy proxy = WebRequest.DefaultWebProxy;

        public VendorServerTests()
        {
            // Binding to port 0 lets the system pick a free port, which is released again so the
            // server can take it.
            TcpListener free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            int port = ((IPEndPoint)free.LocalEndpoint).Port;
            free.Stop();
            Directory.CreateDirectory(folder);
            server = new VendorServer.Server("http://*:" + port + "/", folder);
            WebRequest.DefaultWebProxy = new WebProxy("http://127.0.0.1:" + port);
        }

        [Fact]
        public void UpdateCheckRecordsANewerRelease()
        {
            CylerioApplication app = NewApp();
            DateTime release = Publish(app, "1.1");
            app.CheckUpdates(false);
            Assert.True(WaitFor(() => release.Equals(app.GetState("LastUpdate", DateTime.MinValue))));
        }

        [Theory]
        [InlineData("1.0")]
        [InlineData(null)]
        public void UpdateCheckSetsNothingWithoutANewerRelease(string version)
        {
            CylerioApplication app = NewApp();
            if (version != null)
            {
                Publish(app, version);
            }
            app.CheckUpdates(false);
            // The one request is the fetch of the update file, which is answered with 404 when
            // nothing is published; the pause lets the check finish before the test asserts that
            // no LastUpdate was recorded.
            Assert.True(WaitFor(() => server.Requests.Count == 1));
            Thread.Sleep(1000);
            Assert.Equal(DateTime.MinValue, app.GetState("LastUpdate", DateTime.MinValue));
        }

        [Fact]
        public void LicenceServerIsAskedOnlyForAnActivatedCopyAndRefuses()
        {
            // A new copy is not activated, so its check sends nothing; calling the service client
            // directly reaches the server, which logs the order and answers false.
            NewApp().CheckActivation();
            Assert.Empty(server.Requests);
            Assert.False(new CheckActivation().IsOrderValid(1234));
            Assert.Equal(new[] { "IsOrderValid 1234" }, server.Requests);
        }

        private DateTime Publish(CylerioApplication app, string version)
        {
            Update update = new Update { ReleaseDate = new DateTime(2026, 11, 30), Version = version, ReleaseNotes = "Notes", URL = "http://www.vendor.example/" };
            // The server serves files by name from this folder under /public/products/, so the
            // file takes the product namespace's updates name.
            using (FileStream fs = File.Create(Path.Combine(folder, app.ProductNamespace + ".updates.xml")))
            {
                update.Serialize(fs);
            }
            return update.ReleaseDate;
        }

        public override void Dispose()
        {
            WebRequest.DefaultWebProxy = proxy;
            server.Dispose();
            Directory.Delete(folder, true);
            base.Dispose();
        }
    }
}
