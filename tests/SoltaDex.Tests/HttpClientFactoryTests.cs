/*
 * Checks HttpClientFactory against a local DNS-over-HTTPS server: the DNS client it hands out must
 * read TXT records, and the HTTP clients it creates must resolve host names through that server
 * and fail with HostNotFound for names it doesn't know. xUnit builds a new instance for each test,
 * so each test gets its own server, and Dispose clears the environment variable that points the
 * factory at it.
 */
using Ae.Dns.Protocol;
using Ae.Dns.Protocol.Enums;
using Ae.Dns.Protocol.Records;
using Launcher_updater.Services.Http;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;

namespace SoltaDex.Tests
{
    public class HttpClientFactoryTests : IDisposable
    {
        private const string SettingsUrl = "https://files-cdn.storage.example/test/launcher/settings.json";

        private readonly LocalDnsOverHttps _dns = new LocalDnsOverHttps();

        public void Dispose() => _dns.Dispose();

        // Как App.ResolveDnsUrlAsync: текст первой TXT-записи или null
        private static async Task<string> QueryTxt(IDnsClient dnsClient, string domain)
        {
            // Joins all strings of the first TXT answer with nothing between them, so a value
            // split into several strings comes back whole; with no TXT answer the result is null.
            var response = await dnsClient.Query(DnsQueryFactory.CreateQuery(domain, DnsQueryType.TXT), CancellationToken.None);
            var record = response.Answers.Where(r => r.Type == DnsQueryType.TXT).FirstOrDefault();
            return record?.Resource is DnsTextResource txt ? string.Join(string.Empty, txt.Entries) : null;
        }

        [Fact]
        public async Task GetDnsClient_ReadsServiceUrlFromTxtRecordAndNothingForUnknownName()
        {
            _dns.AddText("url.settings.test.game-portal.example", SettingsUrl);
            IDnsClient dnsClient = new HttpClientFactory().GetDnsClient();

            Assert.Equal(SettingsUrl, await QueryTxt(dnsClient, "url.settings.test.game-portal.example"));
            // No record was added for this name, so the local server answers without records and
            // QueryTxt gives null.
            Assert.Null(await QueryTxt(dnsClient, "url.news.test.game-portal.example"));
        }

        [Fact]
        public async Task CreateClient_ConnectsToHostResolvedThroughDnsOverHttps()
        {
            // The name exists only in the local server's records, and it maps to loopback, where
            // the listener below waits.
            _dns.Records.AddIPAddressResourceRecord("files.test.example", "127.0.0.1");
            var page = new TcpListener(IPAddress.Loopback, 0);
            page.Start();
            Task serve = Task.Run(async () =>
            {
                using TcpClient client = await page.AcceptTcpClientAsync();
                using NetworkStream stream = client.GetStream();
                var reader = new StreamReader(stream);
                // Skips the request line and the headers up to the empty line that ends them, then
                // answers.
                while (!string.IsNullOrEmpty(await reader.ReadLineAsync()))
                {
                }
                await stream.WriteAsync(Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: 4\r\nConnection: close\r\n\r\nnews"));
            });

            using HttpClient httpClient = new HttpClientFactory().CreateClient(new HttpClientOptions { Timeout = TimeSpan.FromSeconds(10) });
            string body = await httpClient.GetStringAsync($"http://files.test.example:{((IPEndPoint)page.LocalEndpoint).Port}/news.json");

            Assert.Equal("news", body);
            // Awaiting the server task makes any exception it threw fail the test.
            await serve;
            page.Stop();
        }

        [Fact]
        public async Task CreateClient_UnknownHostFailsWithHostNotFound()
        {
            using HttpClient httpClient = new HttpClientFactory().CreateClient(new HttpClientOptions { Timeout = TimeSpan.FromSeconds(10) });

            var ex = await Assert.ThrowsAsync<HttpRequestException>(() => httpClient.GetStringAsync("http://missing.test.example/settings.json"));

            // MainWindow.LoadSetting показывает по этому коду ошибку #0092
            Assert.Equal(SocketError.HostNotFound, Assert.IsType<SocketException>(ex.InnerException).SocketErrorCode);
        }
    }
}
