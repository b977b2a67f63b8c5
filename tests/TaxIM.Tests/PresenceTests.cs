using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using TaxIM.SocketTools;
using TaxIM.Tools;
using Xunit;

namespace TaxIM.Tests
{
    [Collection("client")]
    public class PresenceTests
    {
        private ClientFixture client;

        public PresenceTests(ClientFixture client)
        {
            this.client = client;
        }

        private bool listed(string username)
        {
            return client.OnUi(() => ((IMListBox) Tool.listBoxMap["2"]).Items.Exists(item => item.getItem().username == username));
        }

        [Fact]
        public void TheHeartbeatRegistersAndTheStaffOnlineFillListBoxMap2()
        {
            using (Socket staff = ClientFixture.Listen())
            {
                ClientFixture.Heartbeat("staff1", ((IPEndPoint) staff.LocalEndPoint).Port, "2");
                Hashtable online = IMUdpReceive.ReceiveVarData2Map(staff);
                Assert.Contains("tester,127.0.0.1," + client.ListenerPort + ",1", (string) online[Tool.KEY_MSG]);
                client.RegisterPeer();
                ClientFixture.WaitFor(() => listed("staff1"));
                Assert.False(listed("peer"));
            }
        }

        [Fact]
        public void StartControlSendsOneRequestToEachStaffMemberOnline()
        {
            List<Socket> staff = new List<Socket> { ClientFixture.Listen(), ClientFixture.Listen() };
            for (int i = 0; i < staff.Count; i++)
            {
                ClientFixture.Heartbeat("staffControl" + i, ((IPEndPoint) staff[i].LocalEndPoint).Port, "2");
                IMUdpReceive.ReceiveVarData2Map(staff[i]);
            }
            client.RegisterPeer();
            ClientFixture.WaitFor(() => listed("staffControl0") && listed("staffControl1"));
            client.OnUi(() => IMStartControl.getInstance.StartControl());
            foreach (Socket socket in staff)
            {
                Hashtable request = IMUdpReceive.ReceiveVarData2Map(socket);
                Assert.Equal(Tool.CLIENT_CANCONTROL, request[Tool.KEY_CLIENTDM]);
                Assert.Equal("2", request[Tool.KEY_CONTROL]);
                Assert.Equal("tester", request[Tool.KEY_FROM]);
                socket.ReceiveTimeout = 500;
                Assert.Throws<TimeoutException>(() => IMUdpReceive.ReceiveVarData2Map(socket));
                socket.Close();
            }
        }

        [Fact]
        public void ASilentSocketEndsInATimeoutExceptionWhileGarbageIsCollected()
        {
            using (Socket socket = ClientFixture.Listen())
            using (Timer collect = new Timer(state => GC.Collect(), null, 0, 50))
            {
                socket.ReceiveTimeout = 500;
                Task<Exception> receive = Task.Run(() => Record.Exception(() => IMUdpReceive.ReceiveVarData2Map(socket)));
                Assert.True(receive.Wait(5000), "the receive time-out never came");
                Assert.IsType<TimeoutException>(receive.Result);
            }
        }

        [Fact]
        public void RandomControlIsFreeOnlyFromGetInstanceToDispose()
        {
            IMRandomControl control = IMRandomControl.getInstance;
            Assert.True(IMRandomControl.CanControl());
            Assert.Equal("", control.UserName);
            control.Dispose();
            Assert.False(IMRandomControl.CanControl());
            Assert.NotSame(control, IMRandomControl.getInstance);
        }
    }
}
