/*
 * Builds the chat window for one user and sends what it produces through the IM server. The send
 * method adds the routing keys to each outgoing Hashtable and passes it to IMUdpSend on the shared
 * server socket. Typed text goes out as a message map and is shown locally by showMessage. Files
 * and screenshots first create a sender object and then announce it with offer. eventImageCancel,
 * eventScrollHandle and showCaptureImage re-post themselves with BeginInvoke when called off the
 * window's thread, and only then touch the controls.
 */
using System;
using System.Collections;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Windows.Forms;
using TaxIM.Bean;
using TaxIM.SocketTools;
using TaxIM.Tools;
using TaxIM.UdpSendFile;

namespace TaxIM
{
    /// <summary>
    /// 对话窗口 with one user: text, files and screenshots. The transfers report from their own
    /// threads, so each report is handed to the window's thread.
    /// </summary>
    public class Chat : Form
    {
        /// <summary>
        /// The user at the other end: send puts it under KEY_TO, and the window title shows it.
        /// </summary>
        private string _username;
        private RichTextBox history = new RichTextBox();
        private TextBox input = new TextBox();
        private ProgressBar progress = new ProgressBar();
        private PictureBox picture = new PictureBox();
        /// <summary>
        /// Only the most recent file send from SendFileTo is kept here, so the cancel button
        /// reaches that one alone; screenshots are never stored here.
        /// </summary>
        private SendFile sendFile;

        public Chat(string username)
        {
            _username = username;
            Text = string.Format("与 {0} 对话", username);
            Size = new Size(560, 420);
            history.ReadOnly = true;
            history.Dock = DockStyle.Fill;
            picture.Dock = DockStyle.Right;
            // Zero width keeps the screenshot pane hidden until showCaptureImage widens it.
            picture.Width = 0;
            picture.SizeMode = PictureBoxSizeMode.Zoom;
            input.Multiline = true;
            input.Height = 60;
            input.Dock = DockStyle.Bottom;
            progress.Dock = DockStyle.Bottom;
            FlowLayoutPanel buttons = new FlowLayoutPanel();
            buttons.Dock = DockStyle.Bottom;
            buttons.Height = 32;
            buttons.Controls.Add(button("字体", chooseFont));
            buttons.Controls.Add(button("发送文件", chooseFile));
            buttons.Controls.Add(button("截图", sendCapture));
            buttons.Controls.Add(button("取消发送", cancelSend));
            buttons.Controls.Add(button("发送", sendMessage));
            // WinForms lays out docked controls from the end of the collection back. So buttons,
            // input and progress stack up from the bottom, picture takes the right edge, and
            // history, first in the array, fills what is left.
            Controls.AddRange(new Control[] { history, picture, progress, input, buttons });
        }

        private Button button(string text, EventHandler click)
        {
            Button button = new Button();
            button.Text = text;
            button.Click += click;
            return button;
        }

        private void chooseFont(object sender, EventArgs e)
        {
            FontDialog dialog = new FontDialog();
            dialog.ShowColor = true;
            dialog.Font = input.Font;
            dialog.Color = input.ForeColor;
            // The chosen font and colour stay on the input box, and sendMessage reads them from
            // there for each message.
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                input.Font = dialog.Font;
                input.ForeColor = dialog.Color;
            }
        }

        /// <summary>
        /// Sends a message of the chat to its user through the IM server.
        /// </summary>
        private void send(Hashtable map, string clientDm, string control)
        {
            // Hashtable.Add throws on a key already present, so callers must leave these four keys
            // out of the map they pass.
            map.Add(Tool.KEY_CONTROL, control);
            map.Add(Tool.KEY_TO, _username);
            map.Add(Tool.KEY_FROM, Tool.localUser.username);
            map.Add(Tool.KEY_CLIENTDM, clientDm);
            // The map goes to the IM server with the forwarding code WJCS, addressed to the user
            // under KEY_TO; the send happens on the calling thread.
            new IMUdpSend(new SendBean(map, IMUdpTools.getServerSocket, Tool.WJCS));
        }

        private void sendMessage(object sender, EventArgs e)
        {
            Color color = input.ForeColor;
            // The colour goes out as its alpha, red, green and blue components in decimal, so
            // opaque red gives 255, 255, 0, 0.
            string[] colorArray = new string[] { color.A.ToString(), color.R.ToString(), color.G.ToString(), color.B.ToString() };
            // The font size is cast to int, so a 9.75-point font goes out as size 9.
            MessageManager message = new MessageManager(input.Text, (int) input.Font.Size, colorArray, Tool.localUser.username);
            Hashtable map = new Hashtable();
            map.Add(Tool.KEY_MSG, message.MsgContext);
            map.Add(Tool.KEY_FONTSIZE, message.FontSize);
            map.Add(Tool.KEY_COLOR, message.ColorStr);
            send(map, Tool.CLIENT_MESSAGE, "");
            // The sender sees its own message through the same display path as received ones.
            showMessage(message);
            input.Clear();
        }

        public void showMessage(MessageManager message)
        {
            appendLine(message.Author + " " + DateTime.Now.ToLongTimeString(), SystemColors.GrayText);
            // The family comes from the local input box; only size and colour travel with a
            // message. The selection font is set before the text is appended so that it applies to
            // that text.
            history.SelectionFont = new Font(input.Font.FontFamily, message.FontSize);
            appendLine(message.MsgContext, message.FontColor);
            // Restoring the box's font keeps the next header line at the default size.
            history.SelectionFont = history.Font;
        }

        private void appendLine(string text, Color color)
        {
            // Moving the caret to the end first makes the colour apply to the new text, not to
            // whatever the user had selected.
            history.SelectionStart = history.TextLength;
            history.SelectionColor = color;
            history.AppendText(text + "\n");
        }

        /// <summary>
        /// Tells the user of the file, then sends it through the image relay server.
        /// </summary>
        private void offer(SendFileManager manager)
        {
            Hashtable map = new Hashtable();
            map.Add(Tool.KEY_MSG, manager.UUID);
            map.Add(Tool.KEY_FILENAME, manager.FileName);
            // MiddleModule builds the receiver's ReceiveFileManager from these values: it reads
            // the UUID from KEY_MSG and parses the length, part count and part size.
            map.Add(Tool.KEY_LENGTH, manager.Length);
            map.Add(Tool.KEY_PARTCOUNT, manager.PartCount);
            map.Add(Tool.KEY_PARTSIZE, Tool.PacketSize);
            // manager.Control travels as KEY_CONTROL, file or capture, and on the receiving side
            // becomes the manager's Tag.
            send(map, Tool.CLIENT_SENDFILE, manager.Control);
        }

        private void chooseFile(object sender, EventArgs e)
        {
            OpenFileDialog dialog = new OpenFileDialog();
            if (dialog.ShowDialog(this) == DialogResult.OK)
            {
                SendFileTo(dialog.FileName);
            }
        }

        public void SendFileTo(string path)
        {
            SendFileManager manager = new SendFileManager(this, path, _username, Tool.CONTROL_FILE);
            // The sender object is created before the offer goes out.
            sendFile = new SendFile(manager);
            offer(manager);
            appendLine(string.Format("发送文件 {0}", manager.FileName), SystemColors.GrayText);
        }

        /// <summary>
        /// Captures the screen to a file in the temporary folder and sends it as a screenshot.
        /// </summary>
        private void sendCapture(object sender, EventArgs e)
        {
            Rectangle bounds = Screen.PrimaryScreen.Bounds;
            // The name has one-second resolution, so two captures in the same second share a path
            // and the later overwrites the earlier.
            string path = Path.Combine(Path.GetTempPath(), string.Format("截图{0:yyyyMMddHHmmss}.png", DateTime.Now));
            using (Bitmap image = new Bitmap(bounds.Width, bounds.Height))
            {
                using (Graphics graphics = Graphics.FromImage(image))
                {
                    // Copies from screen point 0,0 with the primary screen's size.
                    graphics.CopyFromScreen(0, 0, 0, 0, bounds.Size);
                }
                // The bitmap is saved and disposed before the transfer starts, so the sender works
                // only from the file.
                image.Save(path, ImageFormat.Png);
            }
            SendFileManager manager = new SendFileManager(this, path, _username, Tool.CONTROL_CAPTURE);
            // SendCapture starts its own send thread in its constructor and is not stored, so it
            // may already be contacting the image server before offer runs, and cancelSend cannot
            // reach it.
            new SendCapture(manager);
            offer(manager);
        }

        private void cancelSend(object sender, EventArgs e)
        {
            if (sendFile != null)
            {
                sendFile.CancelSend();
            }
        }

        /// <summary>
        /// A transfer's end: "sendfinish", "receivefinished" (data: name and folder),
        /// "receiveexception" (data: the text) or "canel" (data: the text, or none when this side
        /// cancelled).
        /// </summary>
        public void eventImageCancel(string uuid, string kind, object data)
        {
            if (InvokeRequired)
            {
                // BeginInvoke posts the call without making the transfer thread wait for the
                // window.
                BeginInvoke(new Action<string, string, object>(eventImageCancel), uuid, kind, data);
                return;
            }
            // Only receivefinished passes a string array, with the file name at index 0 and the
            // folder at index 1.
            string[] file = data as string[];
            if (kind == "sendfinish")
            {
                appendLine("文件发送完毕。", SystemColors.GrayText);
            }
            else if (kind == "receivefinished")
            {
                appendLine(string.Format("文件 {0} 已保存到 {1}。", file[0], file[1]), SystemColors.GrayText);
            }
            else
            {
                // Every other kind lands here; null data gives the default cancel text.
                appendLine((data as string) ?? "已取消文件发送。", SystemColors.GrayText);
            }
        }

        public void eventScrollHandle(string uuid, int percent)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, int>(eventScrollHandle), uuid, percent);
                return;
            }
            // ProgressBar.Value rejects values above its Maximum, 100 by default, so a report of
            // 120 shows as 100.
            progress.Value = Math.Min(percent, 100);
        }

        /// <summary>
        /// Shows a screenshot received; the file is read through a stream, so a path with
        /// backslashes works under Mono too.
        /// </summary>
        public void showCaptureImage(string uuid, string path)
        {
            if (InvokeRequired)
            {
                BeginInvoke(new Action<string, string>(showCaptureImage), uuid, path);
                return;
            }
            // Loading from an in-memory copy leaves the file on disk unlocked while the image is
            // shown.
            picture.Image = Image.FromStream(new MemoryStream(File.ReadAllBytes(path)));
            // Widening the pane reveals it, and it stays at 240 for later screenshots.
            picture.Width = 240;
            appendLine("收到截图。", SystemColors.GrayText);
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // A transfer may still report to this chat, so closing only hides it.
            if (e.CloseReason == CloseReason.UserClosing)
            {
                e.Cancel = true;
                Hide();
            }
            // Other close reasons, such as Application.Exit, are not cancelled and close the form.
            base.OnFormClosing(e);
        }
    }
}
