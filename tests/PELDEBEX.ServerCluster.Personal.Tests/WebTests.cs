/*
 * Integration tests that drive a web API server over HTTP on localhost port 8780. xUnit builds a
 * new instance for each test, so the constructor starts a fresh server and clears the Logged
 * record. Dispose stops the server and deletes the version file, so no test sees another test's
 * server or file. The download test stops that server and runs a second one inside a separate
 * application domain, which loads the real program first.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using PELDEBEX.Library.Version;
using PELDEBEX.Utils.Common;
using PELDEBEX.Utils.DependencyInjection;
using Spring.Context.Support;
using Xunit;

namespace PELDEBEX.ServerCluster.Personal.Tests
{
    public class WebTests : IDisposable
    {
        // Where VersionController looks: two folders above the program's own.
        private const string VersionFile = "../../../personal_version.xml";
        private readonly WebApiServer _server = new WebApiServer(ContextRegistry.GetContext().GetObject<IExtendServiceProvider>());
        /// <summary>
        /// The 20-second timeout bounds every blocking .Result call below, so a server that never
        /// answers fails the test instead of hanging it.
        /// </summary>
        private readonly HttpClient _client = new HttpClient { Timeout = TimeSpan.FromSeconds(20), BaseAddress = new Uri("http://localhost:8780/") };

        public WebTests()
        {
            _server.Start();
            // Clearing here means Logged.Has in a test sees only lines logged during that test.
            Logged.Clear();
        }

        public void Dispose()
        {
            _server.Stop();
            // Removing the file lets the next test begin with no version file, which the first
            // assertion of the version test relies on.
            File.Delete(VersionFile);
        }

        [Fact]
        public void Version_answers_from_the_version_file()
        {
            Assert.Equal(HttpStatusCode.NoContent, _client.GetAsync("api/Version").Result.StatusCode);

            new VersionInfo { Version = "9.1.2" }.ToXmlFile(VersionFile);
            Assert.Contains("\"version\":\"9.1.2\"", _client.GetStringAsync("api/Version").Result);

            // An unclosed root element cannot be parsed, so the endpoint falls back to NoContent
            // and logs the failure.
            File.WriteAllText(VersionFile, "<VersionInfo>");
            Assert.Equal(HttpStatusCode.NoContent, _client.GetAsync("api/Version").Result.StatusCode);
            Assert.True(Logged.Has("Can not load Version Info file"));
        }

        /// <summary>
        /// Static fields exist separately in each application domain, so this field is set and read
        /// only through DoCallBack inside the "program" domain.
        /// </summary>
        private static WebApiServer _programServer;

        private static void StartProgramServer()
        {
            _programServer = new WebApiServer(ContextRegistry.GetContext().GetObject<IExtendServiceProvider>());
            _programServer.Start();
        }

        private static void StopProgramServer() => _programServer.Stop();

        [Fact]
        public void Download_sends_the_zip()
        {
            // The zip is found beside the running program: serve it from a domain that ran the program (up to its licence check).
            _server.Stop();
            // Stopping the shared server first frees port 8780 for the server started inside the
            // new domain.
            var setup = AppDomain.CurrentDomain.SetupInformation;
            // Without shadow copying the program runs from its own folder, not from a cache copy,
            // so "beside the running program" resolves to the real folder.
            setup.ShadowCopyFiles = "false";
            var program = AppDomain.CreateDomain("program", null, setup);
            program.ExecuteAssembly("PELDEBEX.ServerCluster.Personal.exe");
            program.DoCallBack(StartProgramServer);
            // The download must return exactly these four bytes, which the assertions below check
            // by type, length and content.
            File.WriteAllBytes("../../personal.zip", new byte[] { 80, 75, 5, 6 });
            try
            {
                var response = _client.GetAsync("api/Version/Download").Result;

                Assert.Equal("application/zip", response.Content.Headers.ContentType.MediaType);
                Assert.Equal(4, response.Content.Headers.ContentLength);
                Assert.Equal(new byte[] { 80, 75, 5, 6 }, response.Content.ReadAsByteArrayAsync().Result);
            }
            finally
            {
                // The server is stopped inside its own domain before unloading, because only that
                // domain's static field holds it.
                program.DoCallBack(StopProgramServer);
                AppDomain.Unload(program);
            }
        }

        [Fact]
        public void DownloadTest_sends_random_bytes_up_to_one_mega()
        {
            var first = _client.GetByteArrayAsync("api/Version/DownloadTest?size=1000").Result;
            var second = _client.GetByteArrayAsync("api/Version/DownloadTest?size=1000").Result;
            Assert.Equal(1000, first.Length);
            // Two requests of equal size differ, so each call produces fresh random content.
            Assert.NotEqual(first, second);

            // 2,000,000 is over the one-mega limit, so this request fails, and the request for 10
            // bytes shows the server still answers afterwards.
            var tooLarge = _client.GetAsync("api/Version/DownloadTest?size=2000000").Result;

            Assert.Equal(HttpStatusCode.InternalServerError, tooLarge.StatusCode);
            Assert.Contains("Maximum size to download is 1 Mega", tooLarge.Content.ReadAsStringAsync().Result);
            Assert.Equal(10, _client.GetByteArrayAsync("api/Version/DownloadTest?size=10").Result.Length);
        }

        [Fact]
        public void DatabaseVersion_answers_the_highest_step()
        {
            Db.Reset();

            // "2" is checked against the database as Db.Reset leaves it.
            Assert.Equal("2", _client.GetStringAsync("api/DatabaseVersion").Result);
        }

        [Fact]
        public void Cors_compression_and_the_notification_hub_are_served()
        {
            HttpResponseMessage Preflight(string origin)
            {
                var request = new HttpRequestMessage(HttpMethod.Options, "api/Version");
                request.Headers.Add("Origin", origin);
                request.Headers.Add("Access-Control-Request-Method", "GET");
                return _client.SendAsync(request).Result;
            }
            Assert.Equal("http://localhost:4200", Preflight("http://localhost:4200").Headers.GetValues("Access-Control-Allow-Origin").Single());
            // An origin that is not allowed gets no Access-Control-Allow-Origin header at all.
            Assert.False(Preflight("http://elsewhere.test").Headers.Contains("Access-Control-Allow-Origin"));

            // Without a version file the endpoint answers NoContent, so the file is written to
            // give the gzip check a body to compress.
            new VersionInfo { Version = "9.1.2" }.ToXmlFile(VersionFile);
            var gzip = new HttpRequestMessage(HttpMethod.Get, "api/Version");
            gzip.Headers.Add("Accept-Encoding", "gzip");
            Assert.Equal("gzip", _client.SendAsync(gzip).Result.Content.Headers.ContentEncoding.Single());

            var negotiate = _client.PostAsync("Notifications/negotiate", null).Result;
            Assert.Contains("connectionId", negotiate.Content.ReadAsStringAsync().Result);
        }

        [Fact]
        public void Stop_frees_the_port()
        {
            _server.Stop();

            var listener = new TcpListener(IPAddress.Any, 8780);
            // Start throws if the port were still held, so reaching the next line proves Stop
            // released it. The server is then restarted for Dispose to stop.
            listener.Start();
            listener.Stop();
            _server.Start();
        }
    }
}
