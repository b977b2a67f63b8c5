// Stand-in for the service desk's IM server, on this machine: records each heartbeat's user,
// address, port and vtype and answers with the users online ("name,ip,port,vtype;..." in KEY_MSG),
// drops a user silent for 60 s, and forwards WJCS messages to the user named in KEY_TO.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using TaxIM.SocketTools;
using TaxIM.Tools;

namespace TaxIM.Servers
{
    public class ImServer
    {
        private Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
        private Dictionary<string, Hashtable> users = new Dictionary<string, Hashtable>();

        public ImServer(IPEndPoint endPoint)
        {
            socket.Bind(endPoint);
            socket.ReceiveTimeout = 1000;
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
            while (true)
            {
                Hashtable map = null;
                try
                {
                    map = IMUdpReceive.ReceiveVarData2Map(socket);
                }
                catch (TimeoutException)
                {
                }
                foreach (string silent in users.Keys.Where(name => DateTime.Now - (DateTime)users[name]["heard"] > TimeSpan.FromSeconds(60)).ToList())
                {
                    users.Remove(silent);
                }
                if (map != null && Tool.HEARTBEAT.Equals(map["dm"]))
                {
                    map["heard"] = DateTime.Now;
                    users[(string)map["username"]] = map;
                    Hashtable online = new Hashtable();
                    online[Tool.KEY_MSG] = string.Join(";", users.Values.Select(user => string.Join(",", user["username"], user[Tool.KEY_IP], user[Tool.KEY_PORT], user[Tool.KEY_VTYPE])));
                    send(online, Tool.HEARTBEAT, (string)map["username"]);
                }
                else if (map != null && Tool.WJCS.Equals(map["dm"]) && users.ContainsKey((string)map[Tool.KEY_TO]))
                {
                    map.Remove("dm");
                    send(map, Tool.WJCS, (string)map[Tool.KEY_TO]);
                }
            }
        }

        private void send(Hashtable map, string dm, string username)
        {
            Hashtable user = users[username];
            socket.SendTo(xmlhelper.map2Bytes(map, dm), new IPEndPoint(Tool.getIpFromDns((string)user[Tool.KEY_IP]), int.Parse((string)user[Tool.KEY_PORT])));
        }
    }
}
