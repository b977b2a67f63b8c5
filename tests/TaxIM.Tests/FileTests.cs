/*
 * Exercises file transfer through the running client. Most tests send from the chat with "peer",
 * whose address is the client's own listener, so the same client sends and receives, and each test
 * waits for messages in the history of the "tester" or "peer" chat. Others point
 * Tool.serverImagePort at a socket of the test's own. That socket plays the relay and talks to a
 * SendFile, SendCapture or ReceiveFile directly, using headers of uuid, code and zero-padded
 * packet number. The last tests call IMUdpImageMethod's SendMsg and startListener on single
 * sockets.
 */
using System;
using System.Collections;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using System.Xml;
using TaxIM.Bean;
using TaxIM.SocketTools;
using TaxIM.Tools;
using TaxIM.UdpSendFile;
using Xunit;

namespace TaxIM.Tests
{
    [Collection("client")]
    public class FileTests
    {
        private ClientFixture client;

        public FileTests(ClientFixture client)
        {
            this.client = client;
            client.RegisterPeer();
        }

        private static string file(string name, int length)
        {
            // Each file goes in a new temp folder of its own, so a name can be reused across
            // tests. Seeding Random with the length gives the same content for the same length.
            string path = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(path);
            byte[] data = new byte[length];
            new Random(length).NextBytes(data);
            File.WriteAllBytes(Path.Combine(path, name), data);
            return Path.Combine(path, name);
        }

        [Fact]
        public void AFileOfSeveralHundredPartsArrivesByteForByte()
        {
            // 300 full parts plus 123 bytes make 301 parts, the last one short.
            string sent = file("parts.bin", 300 * Tool.PacketSize + 123);
            Chat sender = client.OnUi(() => MiddleModule.GetChat("peer"));
            client.OnUi(() => sender.SendFileTo(sent));
            Chat receiver = client.OnUi(() => MiddleModule.GetChat("tester"));
            // A history line "<name> 已保存到" marks the save. Comparing the bytes afterwards checks
            // that every part landed in its place.
            ClientFixture.WaitFor(() => client.History(receiver).Contains("parts.bin 已保存到"));
            Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(Path.Combine(client.Download, "parts.bin")));
            // The receiver's progress bar must end at 100.
            Assert.Equal(100, client.OnUi(() => ClientFixture.Find<ProgressBar>(receiver).Value));
            ClientFixture.WaitFor(() => client.History(sender).Contains("文件发送完毕"));
        }

        [Fact]
        public void ASecondFileOfTheSameNameIsSavedAsNameOneDotExtension()
        {
            string sent = file("same.txt", 10);
            Chat sender = client.OnUi(() => MiddleModule.GetChat("peer"));
            Chat receiver = client.OnUi(() => MiddleModule.GetChat("tester"));
            client.OnUi(() => sender.SendFileTo(sent));
            // The first copy must be saved before the second is sent, so the second finds same.txt
            // in the download folder and is renamed "same(1).txt".
            ClientFixture.WaitFor(() => client.History(receiver).Contains("same.txt 已保存到"));
            client.OnUi(() => sender.SendFileTo(sent));
            ClientFixture.WaitFor(() => client.History(receiver).Contains("same(1).txt 已保存到"));
            Assert.Equal(File.ReadAllBytes(sent), File.ReadAllBytes(Path.Combine(client.Download, "same(1).txt")));
        }

        [Fact]
        public void AFileWithoutAnExtensionAndAnEmptyFileAreSavedToo()
        {
            // One file has no extension, so its "(1)" goes at the very end of the name. The other
            // has zero bytes and so has no parts at all.
            string noext = file("noext", 10), empty = file("empty.txt", 0);
            Chat sender = client.OnUi(() => MiddleModule.GetChat("peer"));
            Chat receiver = client.OnUi(() => MiddleModule.GetChat("tester"));
            client.OnUi(() => sender.SendFileTo(noext));
            ClientFixture.WaitFor(() => client.History(receiver).Contains("noext 已保存到"));
            // noext was already saved once, so this copy must become "noext(1)". The empty file
            // follows without waiting in between.
            client.OnUi(() => sender.SendFileTo(noext));
            client.OnUi(() => sender.SendFileTo(empty));
            ClientFixture.WaitFor(() => client.History(receiver).Contains("noext(1) 已保存到") && client.History(receiver).Contains("empty.txt 已保存到"));
            Assert.Equal(File.ReadAllBytes(noext), File.ReadAllBytes(Path.Combine(client.Download, "noext(1)")));
            Assert.Empty(File.ReadAllBytes(Path.Combine(client.Download, "empty.txt")));
        }

        [Fact]
        public void ASendThatTheRelayNeverPairsEndsWithTheInterruptedNotice()
        {
            // "nobody" has never sent a heartbeat, so the IM server forwards nothing to it. No
            // receiver ever pairs with this transfer at the relay, and the sender must give up and
            // report the interruption.
            Chat sender = client.OnUi(() => MiddleModule.GetChat("nobody"));
            client.OnUi(() => sender.SendFileTo(file("unpaired.txt", 10)));
            ClientFixture.WaitFor(() => client.History(sender).Contains("文件 unpaired.txt 传输中断"));
        }

        /// <summary>
        /// Runs action with the image server replaced by a socket of the test's own.
        /// </summary>
        private static void withRelay(Action<Socket> action)
        {
            // The real port is saved here and restored in finally, so a failing action still
            // leaves later tests using ImageServer.
            int port = Tool.serverImagePort;
            using (Socket relay = ClientFixture.Listen())
            {
                // Set before action runs, so transfers created inside it talk to the test's
                // socket.
                Tool.serverImagePort = ((IPEndPoint) relay.LocalEndPoint).Port;
                try
                {
                    action(relay);
                }
                finally
                {
                    Tool.serverImagePort = port;
                }
            }
        }

        private static string header(string uuid, string code, int packet)
        {
            // If Tool.ReceiveInterval were 4, packet 7 would be written "0007" after the uuid and
            // code.
            return uuid + code + packet.ToString().PadLeft(Tool.ReceiveInterval, '0');
        }

        [Fact]
        public void SendersThatGetNoReceiptsStopBothTheirThreads()
        {
            withRelay(relay =>
            {
                Chat chat = client.OnUi(() => MiddleModule.GetChat("silent"));
                // Two transfers of 101 parts each to "silent", one driven by SendFile and one by
                // SendCapture.
                SendFileManager[] managers = { new SendFileManager(chat, file("a.bin", 101 * Tool.PacketSize), "silent", Tool.CONTROL_FILE), new SendFileManager(chat, file("b.png", 101 * Tool.PacketSize), "silent", Tool.CONTROL_CAPTURE) };
                new SendFile(managers[0]);
                new SendCapture(managers[1]);
                byte[] buffer = new byte[0x10000];
                // Loops until a StartSend has arrived from each sender and answers each one with
                // ToSenderJY for its uuid. Other datagrams are read and dropped, so the senders
                // get no receipts at all.
                for (int started = 0; started < 2; )
                {
                    EndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    string text = Encoding.UTF8.GetString(buffer, 0, relay.ReceiveFrom(buffer, ref from));
                    if (text.Substring(Tool.UUIDLength, Tool.JYByteLength) == Tool.StartSend)
                    {
                        relay.SendTo(Encoding.UTF8.GetBytes(header(text.Substring(0, Tool.UUIDLength), Tool.ToSenderJY, 0)), from);
                        started++;
                    }
                }
                // Passing means both managers were removed from Tool.SendFileManagerList after
                // going unanswered.
                ClientFixture.WaitFor(() => !Tool.SendFileManagerList.ContainsKey(managers[0].UUID) && !Tool.SendFileManagerList.ContainsKey(managers[1].UUID));
            });
            // A receive thread left running on the closed socket would keep a processor busy.
            TimeSpan before = System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime;
            // Measures processor time over one second after the relay socket is disposed. Less
            // than half a second used means no thread is left spinning.
            Thread.Sleep(1000);
            Assert.True(System.Diagnostics.Process.GetCurrentProcess().TotalProcessorTime - before < TimeSpan.FromMilliseconds(500));
        }

        [Fact]
        public void PacketsStillQueuedAtSendFinishAreNotAskedForAgain()
        {
            withRelay(relay =>
            {
                byte[] data = new byte[12 * Tool.PacketSize];
                new Random(12).NextBytes(data);
                string uuid = Guid.NewGuid().ToString();
                Chat chat = client.OnUi(() => MiddleModule.GetChat("burst"));
                // Starts a receiver for a 12-part file whose relay is the test's socket.
                new ReceiveFile(new ReceiveFileManager(chat, uuid, client.Download, "burst.bin", 12, Tool.PacketSize, data.Length, "burst"));
                EndPoint receiver = new IPEndPoint(IPAddress.Any, 0);
                byte[] buffer = new byte[0x10000];
                // The first datagram from the receiver gives the test its endpoint; its content is
                // not checked.
                relay.ReceiveFrom(buffer, ref receiver);
                // ToReceiverJY tells the receiver it has been paired.
                relay.SendTo(Encoding.UTF8.GetBytes(header(uuid, Tool.ToReceiverJY, 0)), receiver);
                for (int i = 0; i < 12; i++)
                {
                    byte[] packet = Encoding.UTF8.GetBytes(header(uuid, Tool.ToReceiver, i));
                    // Array.Resize pads the header with zero bytes up to Tool.MinWidthDto, and the
                    // part's bytes follow from there.
                    Array.Resize(ref packet, Tool.MinWidthDto + Tool.PacketSize);
                    Array.Copy(data, i * Tool.PacketSize, packet, Tool.MinWidthDto, Tool.PacketSize);
                    relay.SendTo(packet, receiver);
                }
                // "sendfinish" comes right after the burst of twelve parts, possibly before the
                // receiver has handled them all.
                relay.SendTo(Encoding.UTF8.GetBytes(header(uuid, Tool.ToReceiver, 0) + "sendfinish"), receiver);
                string answer;
                // Reads the receiver's answers until one ends with "receivefinished". None may ask
                // for a resend, because every part was sent once. If nothing arrives within the
                // 5-second timeout, Receive throws and the test fails.
                do
                {
                    answer = Encoding.UTF8.GetString(buffer, 0, relay.Receive(buffer));
                    Assert.DoesNotContain("reSend", answer);
                }
                while (!answer.EndsWith("receivefinished"));
                ClientFixture.WaitFor(() => client.History(chat).Contains("burst.bin 已保存到"));
                Assert.Equal(data, File.ReadAllBytes(Path.Combine(client.Download, "burst.bin")));
            });
        }

        [Fact]
        public void ACancelInTheMiddleShowsInBothChats()
        {
            // 1000 parts keep the transfer running long enough to still be going when "取消发送" is
            // clicked a second later.
            string sent = file("cancel.bin", 1000 * Tool.PacketSize);
            Chat sender = client.OnUi(() => MiddleModule.GetChat("peer"));
            client.OnUi(() => sender.SendFileTo(sent));
            Thread.Sleep(1000);
            client.OnUi(() => ClientFixture.Click(sender, "取消发送"));
            Chat receiver = client.OnUi(() => MiddleModule.GetChat("tester"));
            ClientFixture.WaitFor(() => client.History(receiver).Contains("对方取消了文件发送"));
            Assert.Contains("已取消文件发送", client.History(sender));
            // One more second lets a late save message appear if there is one. Crashes must stay
            // empty, meaning no thread died during the cancel.
            Thread.Sleep(1000);
            Assert.DoesNotContain("cancel.bin 已保存到", client.History(receiver));
            Assert.Empty(client.Crashes);
        }

        [Fact]
        public void SendMsgSendsTheMapAsXmlWithItsDmAndAClosingCR()
        {
            int port = Tool.serverImagePort;
            using (Socket imageServer = ClientFixture.Listen())
            {
                Tool.serverImagePort = ((IPEndPoint) imageServer.LocalEndPoint).Port;
                try
                {
                    // SendMsg must answer "success" when given a freshly bound socket. Its
                    // datagram is expected at the port set just above.
                    Assert.Equal("success", new IMUdpImageMethod().SendMsg(new Hashtable { { Tool.KEY_MSG, "hello" } }, IMUdpTools.SocketBind(), "07"));
                    byte[] buffer = new byte[4096];
                    string text = Encoding.UTF8.GetString(buffer, 0, imageServer.Receive(buffer));
                    // The text ends with a carriage return, which LoadXml accepts as whitespace
                    // after the root. The dm value is an attribute of the root, and each map key
                    // is a child element.
                    Assert.EndsWith("\r", text);
                    XmlDocument doc = new XmlDocument();
                    doc.LoadXml(text);
                    Assert.Equal("07", doc.DocumentElement.GetAttribute("dm"));
                    Assert.Equal("hello", doc.DocumentElement[Tool.KEY_MSG].InnerText);
                }
                finally
                {
                    Tool.serverImagePort = port;
                }
            }
        }

        [Fact]
        public void StartListenerTakesOneDatagramFromTheBeansSocket()
        {
            using (Socket socket = ClientFixture.Listen())
            {
                // Two datagrams of 3 and 5 bytes are queued. The test relies on Available giving
                // the size of the next one: 3 before startListener, then 5 once exactly one has
                // been taken.
                socket.SendTo(new byte[3], socket.LocalEndPoint);
                socket.SendTo(new byte[5], socket.LocalEndPoint);
                ClientFixture.WaitFor(() => socket.Available == 3);
                // Only the socket is given; the other seven arguments are null.
                new IMUdpImageMethod().startListener(new FileReceiveBean(socket, null, null, null, null, null, null, null));
                ClientFixture.WaitFor(() => socket.Available == 5);
            }
        }

        [Fact]
        public void SendMsgAnswersTheErrorWhenSendingFails()
        {
            // Sending on a closed socket fails, and SendMsg must then answer with something other
            // than "success" instead of throwing.
            Socket closed = IMUdpTools.SocketBind();
            closed.Close();
            Assert.NotEqual("success", new IMUdpImageMethod().SendMsg(new Hashtable { { Tool.KEY_MSG, "hello" } }, closed, "07"));
        }
    }
}
