// Stand-in for the image relay server, on this machine: for one uuid it pairs the sender's
// StartSend and the receiver's StartReceive, answers ToSenderJY and ToReceiverJY once both are
// there, then forwards ToReceiver packets to the receiver and ToSender packets to the sender.
// Other datagrams, such as the XML of IMUdpImageMethod.SendMsg, are ignored.
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using TaxIM.Tools;

namespace TaxIM.Servers
{
    public class ImageServer
    {
        private Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private Dictionary<string, EndPoint[]> pairs = new Dictionary<string, EndPoint[]>();

        public ImageServer(IPEndPoint endPoint)
        {
            socket.Bind(endPoint);
            Thread thread = new Thread(run);
            thread.IsBackground = true;
            thread.Start();
        }

        public int Port
        {
            get { return ((IPEndPoint)socket.LocalEndPoint).Port; }
        }

        private void run()
        {
            byte[] buffer = new byte[0x10000];
            while (true)
            {
                EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                int count = socket.ReceiveFrom(buffer, ref from);
                if (count < Tool.UUIDLength + Tool.JYByteLength)
                {
                    continue;
                }
                string uuid = Encoding.UTF8.GetString(buffer, 0, Tool.UUIDLength);
                string code = Encoding.UTF8.GetString(buffer, Tool.UUIDLength, Tool.JYByteLength);
                EndPoint[] pair;
                pairs.TryGetValue(uuid, out pair);
                if (code == Tool.StartSend || code == Tool.StartReceive)
                {
                    // pair[0] is the sender, pair[1] the receiver
                    pair = pair ?? new EndPoint[2];
                    pairs[uuid] = pair;
                    pair[code == Tool.StartSend ? 0 : 1] = from;
                    if (pair[0] != null && pair[1] != null)
                    {
                        reply(uuid + Tool.ToSenderJY, pair[0]);
                        reply(uuid + Tool.ToReceiverJY, pair[1]);
                    }
                }
                else if (pair != null && (code == Tool.ToSender || code == Tool.ToReceiver) && pair[code == Tool.ToSender ? 0 : 1] != null)
                {
                    socket.SendTo(buffer, count, SocketFlags.None, pair[code == Tool.ToSender ? 0 : 1]);
                }
            }
        }

        private void reply(string header, EndPoint to)
        {
            socket.SendTo(Encoding.UTF8.GetBytes(header.PadRight(Tool.MinWidthDto, '0')), to);
        }
    }
}
