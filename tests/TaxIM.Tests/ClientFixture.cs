/*
 * Sets up one running client shared by every test class in the "client" collection. ImServer and
 * ImageServer start on loopback ports the system picks, and a free port is found for the client's
 * listener. Program.Main then runs with those settings on its own STA thread, and setup waits
 * until the main form has a handle and Tool.listBoxMap holds key "1". Tests reach the UI only
 * through OnUi, which uses Invoke, and poll with WaitFor. Unhandled exceptions from any thread are
 * collected in Crashes. Parallel runs are off for the assembly because all tests share this client
 * and the static Tool settings.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using TaxIM.Bean;
using TaxIM.Servers;
using TaxIM.SocketTools;
using TaxIM.Tools;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TaxIM.Tests
{
    /// <summary>
    /// One client, "tester" (vtype 1), started by Program.Main beside the server stand-ins on free
    /// ports of this machine. "peer" is registered at the tester's own listener, so what the tester
    /// sends to peer comes back to it from "tester".
    /// </summary>
    public class ClientFixture : IDisposable
    {
        /// <summary>
        /// A relative folder name unique to the run is what the client gets as downloadPath.
        /// Download holds its full path, resolved against the current directory, for reading saved
        /// files.
        /// </summary>
        private static readonly string downloadPath = "download-" + Guid.NewGuid();
        public readonly string Download = Path.GetFullPath(downloadPath);
        public readonly int ListenerPort;
        // The test host keeps running when a thread dies, where the program would end.
        public readonly List<object> Crashes = new List<object>();

        public ClientFixture()
        {
            AppDomain.CurrentDomain.UnhandledException += (sender, e) => Crashes.Add(e.ExceptionObject);
            ImServer server = new ImServer(new IPEndPoint(IPAddress.Loopback, 0));
            ImageServer imageServer = new ImageServer(new IPEndPoint(IPAddress.Loopback, 0));
            // Binding to port 0 yields a free port. The socket is closed right away so the client
            // can bind that port itself.
            using (Socket free = Listen())
            {
                ListenerPort = ((IPEndPoint) free.LocalEndPoint).Port;
            }
            string[] args = { "serverIp=127.0.0.1", "serverPort=" + server.Port, "serverImageIp=127.0.0.1", "serverImagePort=" + imageServer.Port,
                "username=tester", "ipAddress=127.0.0.1", "listenerPort=" + ListenerPort, "vtype=1", "downloadPath=" + downloadPath };
            Thread ui = new Thread(() => Program.Main(args));
            ui.SetApartmentState(ApartmentState.STA);
            ui.Start();
            WaitFor(() => MiddleModule.MainForm != null && MiddleModule.MainForm.IsHandleCreated);
            // The condition is evaluated on the UI thread through OnUi, since Tool.listBoxMap
            // belongs to the client's UI.
            WaitFor(() => OnUi(() => Tool.listBoxMap.ContainsKey("1")));
        }

        public void Dispose()
        {
            // Closes the main form on its own thread once the collection's tests are done.
            OnUi(() => MiddleModule.MainForm.Close());
        }

        public static Socket Listen()
        {
            Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
            socket.Bind(new IPEndPoint(IPAddress.Loopback, 0));
            // With a five-second receive timeout, a test waiting for a datagram that never comes
            // fails with a SocketException instead of hanging.
            socket.ReceiveTimeout = 5000;
            return socket;
        }

        /// <summary>
        /// Registers a user at the IM server as the client's heartbeat does; the answer goes to port.
        /// </summary>
        public static void Heartbeat(string username, int port, string vtype)
        {
            Hashtable map = new Hashtable { { "username", username }, { Tool.KEY_IP, "127.0.0.1" }, { Tool.KEY_PORT, port }, { Tool.KEY_VTYPE, vtype } };
            new IMUdpSend(new SendBean(map, IMUdpTools.getServerSocket, Tool.HEARTBEAT));
        }

        public void RegisterPeer()
        {
            // Peer's address is the tester's own listener, so anything sent to peer is received by
            // this same client.
            Heartbeat("peer", ListenerPort, "1");
        }

        public T OnUi<T>(Func<T> func)
        {
            // Invoke runs func on the thread that created the main form and waits for it. The cast
            // unboxes its object result.
            return (T) MiddleModule.MainForm.Invoke(func);
        }

        public void OnUi(Action action)
        {
            MiddleModule.MainForm.Invoke(action);
        }

        public static void WaitFor(Func<bool> condition)
        {
            DateTime end = DateTime.Now.AddSeconds(30);
            while (!condition())
            {
                // Polls every 50 ms and fails with "timed out" after 30 seconds.
                Assert.True(DateTime.Now < end, "timed out");
                Thread.Sleep(50);
            }
        }

        public static T Find<T>(Control parent) where T : Control
        {
            // Searches depth-first. A direct child of type T wins; otherwise the result comes from
            // the first child subtree that holds one, and null when none does.
            return parent.Controls.OfType<T>().FirstOrDefault() ?? parent.Controls.Cast<Control>().Select(Find<T>).FirstOrDefault(found => found != null);
        }

        public static void Click(Control parent, string text)
        {
            // Buttons are looked for only in the first FlowLayoutPanel that Find returns. First
            // throws when no button there has exactly this text.
            Find<FlowLayoutPanel>(parent).Controls.OfType<Button>().First(button => button.Text == text).PerformClick();
        }

        public string History(Chat chat)
        {
            return OnUi(() => Find<RichTextBox>(chat).Text);
        }
    }

    /// <summary>
    /// Ties the collection name to ClientFixture, so xUnit creates one fixture for all classes
    /// marked [Collection("client")] and disposes it after them.
    /// </summary>
    [CollectionDefinition("client")]
    public class ClientCollection : ICollectionFixture<ClientFixture>
    {
    }
}
