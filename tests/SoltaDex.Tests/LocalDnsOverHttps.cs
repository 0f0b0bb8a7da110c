/*
 * The constructor picks a free loopback port, starts an HttpListener on it, publishes its URL in
 * the environment variable named by HttpClientFactory.DnsOverHttpsUrlVariable, and starts the
 * serve loop without awaiting it. Each request body is parsed as a DNS query, answered from
 * Records and written back as application/dns-message. Dispose clears the variable and closes the
 * listener, which ends the loop.
 */
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;
using DNS.Server;
using Launcher_updater.Services.Http;
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace SoltaDex.Tests
{
    // Сервер DNS-over-HTTPS на 127.0.0.1 с записями из MasterFile; HttpClientFactory направлен на него
    public sealed class LocalDnsOverHttps : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();

        public MasterFile Records { get; } = new MasterFile();

        public LocalDnsOverHttps()
        {
            string url = $"http://127.0.0.1:{FreePort()}/dns-query/";
            _listener.Prefixes.Add(url);
            _listener.Start();
            Environment.SetEnvironmentVariable(HttpClientFactory.DnsOverHttpsUrlVariable, url);
            _ = ServeAsync();
        }

        public void AddText(string domain, string text)
        {
            // The record gets a TTL of zero.
            Records.Add(new TextResourceRecord(new Domain(domain), CharacterString.FromString(text), TimeSpan.Zero));
        }

        /// <summary>
        /// Port 0 lets the system choose a free port; the listener is stopped at once, so only the
        /// number is kept for HttpListener.
        /// </summary>
        private static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        private async Task ServeAsync()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    // GetContextAsync throws once Dispose has closed the listener, and returning
                    // here ends the loop.
                    return;
                }

                var body = new MemoryStream();
                await context.Request.InputStream.CopyToAsync(body);
                IResponse response = await Records.Resolve(Request.FromArray(body.ToArray()), CancellationToken.None);
                context.Response.ContentType = "application/dns-message";
                await context.Response.OutputStream.WriteAsync(response.ToArray());
                context.Response.Close();
            }
        }

        public void Dispose()
        {
            Environment.SetEnvironmentVariable(HttpClientFactory.DnsOverHttpsUrlVariable, null);
            _listener.Close();
        }
    }
}
