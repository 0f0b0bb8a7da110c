// Замена библиотеки Ae.Dns (её нет в NuGet): только то, что вызывают лаунчер, обновлятор и HttpClientFactory.
// Replacement for Ae.Dns (not served by NuGet): only what the launcher, the updater and HttpClientFactory call.
// Разбор и сборка DNS-сообщений передаются пакету DNS.
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading;
using System.Threading.Tasks;
using Ae.Dns.Protocol.Enums;
using Ae.Dns.Protocol.Records;
using DNS.Protocol;
using DNS.Protocol.ResourceRecords;

namespace Ae.Dns.Protocol.Enums
{
    /// <summary>
    /// Only A and TXT are named here, while Ae.Dns names many more record types; any other type in
    /// an answer is still cast in DnsResourceRecord and shows up as an unnamed number.
    /// </summary>
    public enum DnsQueryType
    {
        A = 1,
        TXT = 16
    }
}

namespace Ae.Dns.Protocol.Records
{
    public class DnsTextResource
    {
        public IReadOnlyList<string> Entries { get; init; }
    }

    public class DnsIpAddressResource
    {
        public IPAddress IPAddress { get; init; }
    }
}

namespace Ae.Dns.Protocol
{
    public interface IDnsClient
    {
        Task<DnsMessage> Query(DnsMessage query, CancellationToken token);
    }

    public static class DnsQueryFactory
    {
        public static DnsMessage CreateQuery(string host, DnsQueryType type)
        {
            var request = new Request { RecursionDesired = true };
            request.Questions.Add(new Question(new Domain(host), (RecordType)type));
            return new DnsMessage(request);
        }
    }

    public class DnsMessage
    {
        internal DnsMessage(IMessage message) => Message = message;

        internal IMessage Message { get; }

        public IEnumerable<DnsResourceRecord> Answers =>
            (Message as IResponse)?.AnswerRecords.Select(r => new DnsResourceRecord(r)) ?? Enumerable.Empty<DnsResourceRecord>();
    }

    public class DnsResourceRecord
    {
        internal DnsResourceRecord(IResourceRecord record)
        {
            Type = (DnsQueryType)record.Type;
            Resource = record switch
            {
                TextResourceRecord text => new DnsTextResource { Entries = text.TextData.Select(s => s.ToString()).ToList() },
                IPAddressResourceRecord address => new DnsIpAddressResource { IPAddress = address.IPAddress },
                _ => null
            };
        }

        public DnsQueryType Type { get; }

        public object Resource { get; }
    }
}
