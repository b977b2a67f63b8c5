/*
 * Checks screenshots end to end through the shared client. Clicking the capture button in the chat
 * with "peer" must put an image the size of the primary screen in the "tester" chat, because
 * peer's address is the client's own listener. A ReceiveFileManager fed one PNG directly must show
 * that picture in a chat for the user it names. The last test reads
 * ProfessionalCaptureImageToolColorTable through its base type.
 */
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using TaxIM.CaptureImage;
using TaxIM.SocketTools;
using TaxIM.Tools;
using TaxIM.UdpSendFile;
using Xunit;

namespace TaxIM.Tests
{
    [Collection("client")]
    public class CaptureTests
    {
        private ClientFixture client;

        public CaptureTests(ClientFixture client)
        {
            this.client = client;
            // xUnit builds a new test class instance for each test, so every test re-sends peer's
            // heartbeat and keeps peer inside ImServer's 60-second window.
            client.RegisterPeer();
        }

        private Image shown(string username)
        {
            return client.OnUi(() => ClientFixture.Find<PictureBox>(MiddleModule.GetChat(username)).Image);
        }

        [Fact]
        public void AScreenshotSentFromAChatIsShownInThePeersChat()
        {
            Chat sender = client.OnUi(() => MiddleModule.GetChat("peer"));
            client.OnUi(() => ClientFixture.Click(sender, "截图"));
            ClientFixture.WaitFor(() => shown("tester") != null);
            // The shown image must be exactly the primary screen's size, which means the whole
            // screen was captured.
            Assert.Equal(Screen.PrimaryScreen.Bounds.Size, shown("tester").Size);
        }

        [Fact]
        public void EndCaptureWithoutAChatShowsTheScreenshotThroughReplaceCapture()
        {
            MemoryStream png = new MemoryStream();
            new Bitmap(30, 20).Save(png, ImageFormat.Png);
            // Built directly, with a part count of 1. The whole PNG is written as part 0 by
            // ReceiveBuffer before EndCapture, with no socket involved.
            ReceiveFileManager manager = new ReceiveFileManager(Tool.CONTROL_CAPTURE, Guid.NewGuid().ToString(), client.Download, "shot.png", 1, Tool.PacketSize, png.Length, "viewer");
            manager.Create();
            manager.ReceiveBuffer(0, png.ToArray());
            manager.EndCapture();
            ClientFixture.WaitFor(() => shown("viewer") != null);
            Assert.Equal(new Size(30, 20), shown("viewer").Size);
        }

        [Fact]
        public void TheProfessionalTableOverridesTheCaptureToolbarColours()
        {
            // Typed as the base class so the assertions go through the virtual properties.
            // BackColorHover is not checked.
            CSharpWin.CaptureImageToolColorTable table = new ProfessionalCaptureImageToolColorTable();
            Assert.Equal(Color.FromArgb(106, 255, 34), table.BorderColor);
            Assert.Equal(Color.FromArgb(221, 255, 205), table.BackColorNormal);
            Assert.Equal(Color.FromArgb(74, 226, 0), table.BackColorPressed);
            Assert.Equal(Color.FromArgb(41, 126, 0), table.ForeColor);
        }
    }
}
