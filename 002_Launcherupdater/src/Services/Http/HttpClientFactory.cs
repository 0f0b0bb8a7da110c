/*
 * Builds HttpClient instances on SocketsHttpHandler from HttpClientOptions. When the options ask
 * for it, the handler's connect step is replaced so that host names are resolved through a
 * DNS-over-HTTPS client. That client is created lazily once per factory and then reused. When the
 * handler connects, it takes the first IPv4 answer and opens a TCP socket, and the handler still
 * adds TLS over that stream for https addresses.
 */
using Ae.Dns.Client;
using Ae.Dns.Protocol;
using Ae.Dns.Protocol.Enums;
using Ae.Dns.Protocol.Records;
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace Launcher_updater.Services.Http;

public class HttpClientFactory
{
    // Переменная окружения с адресом другого DNS-over-HTTPS сервера
    public const string DnsOverHttpsUrlVariable = "SOLTADEX_DOH_URL";
    private const string DefaultDnsOverHttpsUrl = "https://cloudflare-dns.com/dns-query";

    private IDnsClient _dnsClient;

    // Клиент DNS-over-HTTPS; имя самого DoH-сервера разрешается системным DNS
    public IDnsClient GetDnsClient()
    {
        // The ??= builds the client on the first call only, so the environment variable is read
        // once and later changes to it have no effect.
        return _dnsClient ??= new DnsHttpClient(new HttpClient
        {
            BaseAddress = new Uri(Environment.GetEnvironmentVariable(DnsOverHttpsUrlVariable) ?? DefaultDnsOverHttpsUrl)
        });
    }

    public HttpClient CreateClient(HttpClientOptions options)
    {
        var handler = new SocketsHttpHandler
        {
            MaxConnectionsPerServer = options.MaxConnectionsPerServer,
            PooledConnectionLifetime = options.PooledConnectionLifetime,
            EnableMultipleHttp2Connections = options.EnableMultipleHttp2Connections
        };

        if (options.UseDnsOverHttps)
        {
            // Without this callback the handler resolves host names through system DNS.
            handler.ConnectCallback = ConnectWithDnsOverHttpsAsync;
        }

        return new HttpClient(handler)
        {
            BaseAddress = options.BaseAddress,
            Timeout = options.Timeout
        };
    }

    // Подключение к хосту, чей адрес (A-запись) получен через DNS-over-HTTPS; IP-адрес подключается напрямую
    private async ValueTask<Stream> ConnectWithDnsOverHttpsAsync(SocketsHttpConnectionContext context, CancellationToken token)
    {
        string host = context.DnsEndPoint.Host;
        // A host that is already a literal IP address skips the DNS query.
        if (!IPAddress.TryParse(host, out IPAddress address))
        {
            DnsMessage response = await GetDnsClient().Query(DnsQueryFactory.CreateQuery(host, DnsQueryType.A), token);
            // Only A records are requested, and OfType skips answers that are not address records.
            // If no address is found, the connection fails with HostNotFound.
            address = response.Answers.Select(r => r.Resource).OfType<DnsIpAddressResource>().FirstOrDefault()?.IPAddress
                ?? throw new SocketException((int)SocketError.HostNotFound);
        }

        // NoDelay turns off Nagle batching, so small request writes are sent at once.
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp) { NoDelay = true };
        try
        {
            await socket.ConnectAsync(address, context.DnsEndPoint.Port, token);
            // ownsSocket: true makes disposing the returned stream close the socket as well.
            return new NetworkStream(socket, ownsSocket: true);
        }
        catch
        {
            // The socket is disposed here because no stream owns it yet when the connect fails or
            // is cancelled.
            socket.Dispose();
            throw;
        }
    }
}
