// Замена библиотеки Ae.Dns (её нет в NuGet): клиент DNS-over-HTTPS (RFC 8484).
// Replacement for Ae.Dns (not served by NuGet): a DNS-over-HTTPS client (RFC 8484).
using System.Net.Http;
using System.Net.Http.Headers;
using System.Threading;
using System.Threading.Tasks;
using Ae.Dns.Protocol;
using DNS.Protocol;

namespace Ae.Dns.Client
{
    // Отправляет запрос POST с телом application/dns-message на BaseAddress переданного HttpClient
    public class DnsHttpClient : IDnsClient
    {
        private readonly HttpClient _httpClient;

        public DnsHttpClient(HttpClient httpClient) => _httpClient = httpClient;

        public async Task<DnsMessage> Query(DnsMessage query, CancellationToken token)
        {
            var content = new ByteArrayContent(query.Message.ToArray());
            content.Headers.ContentType = new MediaTypeHeaderValue("application/dns-message");

            using var response = await _httpClient.PostAsync(_httpClient.BaseAddress, content, token).ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            byte[] answer = await response.Content.ReadAsByteArrayAsync(token).ConfigureAwait(false);
            return new DnsMessage(Response.FromArray(answer));
        }
    }
}
