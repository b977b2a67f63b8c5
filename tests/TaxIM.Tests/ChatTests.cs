/*
 * Checks chat messages. Text typed in red in the chat with "peer" and sent must appear in the
 * "tester" chat history in the same colour, because peer is registered at the client's own
 * listener. MessageManager is also checked directly: four numeric strings become an ARGB colour
 * and a comma-joined ColorStr, and bad or short input throws.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TaxIM.Bean;
using TaxIM.SocketTools;
using Xunit;

namespace TaxIM.Tests
{
    [Collection("client")]
    public class ChatTests
    {
        private ClientFixture client;

        public ChatTests(ClientFixture client)
        {
            this.client = client;
            client.RegisterPeer();
        }

        [Fact]
        public void AMessageReachesThePeersChatInItsColour()
        {
            Color red = Color.FromArgb(255, 200, 0, 0);
            Chat sender = client.OnUi(() => MiddleModule.GetChat("peer"));
            client.OnUi(() =>
            {
                TextBox input = ClientFixture.Find<TextBox>(sender);
                input.ForeColor = red;
                input.Text = "hello in red";
                ClientFixture.Click(sender, "发送");
            });
            Chat receiver = client.OnUi(() => MiddleModule.GetChat("tester"));
            ClientFixture.WaitFor(() => client.History(receiver).Contains("hello in red"));
            Color shown = client.OnUi(() =>
            {
                RichTextBox history = ClientFixture.Find<RichTextBox>(receiver);
                // Selects the first five characters of the received text to read the colour the
                // history shows for it.
                history.Select(history.Text.IndexOf("hello in red"), 5);
                return history.SelectionColor;
            });
            // Compared as ARGB integers because Color equality also weighs how a colour was
            // created, not only its channels.
            Assert.Equal(red.ToArgb(), shown.ToArgb());
        }

        [Fact]
        public void MessageManagerReadsFourNumbersAsARGBAndThrowsOnOtherText()
        {
            MessageManager message = new MessageManager("x", 12, new[] { "128", "1", "2", "3" }, "a");
            Assert.Equal(Color.FromArgb(128, 1, 2, 3), message.FontColor);
            Assert.Equal("128,1,2,3", message.ColorStr);
            // "red" fails number parsing with FormatException. A two-element array makes the code
            // read past its end and throw IndexOutOfRangeException instead of padding it.
            Assert.Throws<FormatException>(() => new MessageManager("x", 12, new[] { "red", "1", "2", "3" }, "a"));
            Assert.Throws<IndexOutOfRangeException>(() => new MessageManager("x", 12, new[] { "1", "2" }, "a"));
        }
    }
}
