// Stand-in for the service desk's servers: starts the IM server and the image relay server on the
// addresses and ports of the client's settings (this machine), until the process is stopped.
using System;
using System.Net;
using System.Threading;
using TaxIM.Tools;

namespace TaxIM.Servers
{
    public class Program
    {
        public static void Main(string[] args)
        {
            Tool.LoadSettings(args);
            new ImServer(new IPEndPoint(Tool.getIpFromDns(Tool.serverIp), Tool.serverPort));
            new ImageServer(new IPEndPoint(Tool.getIpFromDns(Tool.serverImageIp), Tool.serverImagePort));
            Console.WriteLine("IM server on {0}:{1}, image relay server on {2}:{3}", Tool.serverIp, Tool.serverPort, Tool.serverImageIp, Tool.serverImagePort);
            Thread.Sleep(Timeout.Infinite);
        }
    }
}
