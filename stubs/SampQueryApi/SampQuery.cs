// Замена библиотеки SampQueryApi (её нет в NuGet): запрос информации о сервере SA-MP по UDP.
// Replacement for SampQueryApi (not served by NuGet): the SA-MP server information query over UDP.
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace SampQueryApi
{
    public class SampQuery
    {
        private const int ReceiveTimeout = 5000; // мс
        private const int HeaderLength = 11;     // "SAMP", IP (4 байта), порт (2 байта), код запроса

        private readonly IPAddress _address;
        private readonly ushort _port;

        public SampQuery(string ip, ushort port)
        {
            _address = IPAddress.TryParse(ip, out IPAddress address)
                ? address
                : Dns.GetHostAddresses(ip).First(a => a.AddressFamily == AddressFamily.InterNetwork);
            _port = port;
        }

        // Информация о сервере (код 'i'); null, если сервер не ответил или ответ неполный
        public SampServerInfoData GetServerInfo()
        {
            byte[] packet = Encoding.ASCII.GetBytes("SAMP")
                .Concat(_address.GetAddressBytes())
                .Concat(new[] { (byte)(_port & 0xFF), (byte)(_port >> 8), (byte)'i' })
                .ToArray();

            using var client = new UdpClient(AddressFamily.InterNetwork);
            client.Client.ReceiveTimeout = ReceiveTimeout;
            client.Send(packet, packet.Length, new IPEndPoint(_address, _port));

            try
            {
                IPEndPoint remote = null;
                byte[] answer = client.Receive(ref remote);
                if (answer.Length <= HeaderLength || answer[HeaderLength - 1] != 'i')
                {
                    return null;
                }

                using var reader = new BinaryReader(new MemoryStream(answer, HeaderLength, answer.Length - HeaderLength));
                reader.ReadByte(); // пароль
                var data = new SampServerInfoData { Players = reader.ReadUInt16(), MaxPlayers = reader.ReadUInt16() };

                // Название сервера, режим игры и язык: длина (32 бита) и текст
                for (int i = 0; i < 3; i++)
                {
                    int length = reader.ReadInt32();
                    if (reader.ReadBytes(length).Length != length)
                    {
                        return null;
                    }
                }

                return data;
            }
            catch (SocketException)
            {
                return null; // сервер не ответил за ReceiveTimeout
            }
            catch (EndOfStreamException)
            {
                return null;
            }
        }
    }

    public class SampServerInfoData
    {
        public ushort Players { get; set; }
        public ushort MaxPlayers { get; set; }
    }
}
