using System;
using System.Windows.Forms;
using TaxIM.SocketTools;
using TaxIM.Tools;

namespace TaxIM
{
    /// <summary>
    /// 主窗口: the support staff online (Tool.listBoxMap["2"]) and the remote-assistance button. A
    /// double-click on a member of staff opens the chat with them.
    /// </summary>
    public class MainForm : Form
    {
        public MainForm()
        {
            Text = Tool.localUser.username;
            IMListBox box = MiddleModule.getListBox("2");
            box.Dock = DockStyle.Fill;
            box.DoubleClick += delegate
            {
                if (box.SelectedItem != null)
                {
                    MiddleModule.GetChat(((IMListBoxItem) box.SelectedItem).getItem().username);
                }
            };
            Label label = new Label();
            label.Text = "在线客服";
            label.Dock = DockStyle.Top;
            Button control = new Button();
            control.Text = "远程协助";
            control.Dock = DockStyle.Bottom;
            control.Click += delegate
            {
                IMStartControl.getInstance.StartControl();
            };
            Controls.AddRange(new Control[] { box, label, control });
        }
    }
}
