namespace TaxIM.SocketTools
{
	using System;
	using System.Collections;
	using System.Collections.Generic;
	using System.Windows.Forms;
	using TaxIM.Bean;
	using TaxIM.Tools;
	using TaxIM.UdpSendFile;

	/// <summary>
	/// Acts on what the listener receives, on the main window's thread: the users online,
	/// remote-assistance requests, chat text, file offers and cancels.
	/// </summary>
	public class MiddleModule
	{
		public static Form MainForm;
		private static Dictionary<string, Chat> chats = new Dictionary<string, Chat>();
		private static Dictionary<string, ReceiveFile> receiveFiles = new Dictionary<string, ReceiveFile>();

		public static void IMUdpMessageAllot(Hashtable map)
		{
			MainForm.BeginInvoke(new Action<Hashtable>(allot), map);
		}

		private static void allot(Hashtable map)
		{
			string msg = (string) map[Tool.KEY_MSG];
			string from = (string) map[Tool.KEY_FROM];
			if (Tool.HEARTBEAT.Equals(map["dm"]))
			{
				showOnline(msg);
				return;
			}
			switch ((string) map[Tool.KEY_CLIENTDM])
			{
				case Tool.CLIENT_CANCONTROL:
					MessageBox.Show(string.Format("用户 {0} 请求远程协助。", from), "远程协助");
					break;
				case Tool.CLIENT_MESSAGE:
					GetChat(from).showMessage(new MessageManager(msg, int.Parse((string) map[Tool.KEY_FONTSIZE]), ((string) map[Tool.KEY_COLOR]).Split(','), from));
					break;
				case Tool.CLIENT_SENDFILE:
					ReceiveFileManager manager = new ReceiveFileManager(GetChat(from), msg, Tool.downloadPath, (string) map[Tool.KEY_FILENAME], long.Parse((string) map[Tool.KEY_PARTCOUNT]), int.Parse((string) map[Tool.KEY_PARTSIZE]), long.Parse((string) map[Tool.KEY_LENGTH]), from);
					manager.Tag = map[Tool.KEY_CONTROL];
					receiveFiles[msg] = new ReceiveFile(manager);
					break;
				case Tool.CLIENT_CANCELIMG:
					ReceiveFile receiveFile;
					if (receiveFiles.TryGetValue(msg, out receiveFile))
					{
						receiveFiles.Remove(msg);
						try
						{
							receiveFile.Dispose();
						}
						catch (NullReferenceException)
						{
							// the receive had finished and was disposed already
						}
					}
					GetChat(from).eventImageCancel(msg, "canel", "对方取消了文件发送。");
					break;
			}
		}

		/// <summary>
		/// Fills the IMListBox of each vtype with the users online of that vtype, save this user.
		/// </summary>
		private static void showOnline(string users)
		{
			Dictionary<string, List<IMListBoxItem>> lists = new Dictionary<string, List<IMListBoxItem>>();
			foreach (string vtype in Tool.listBoxMap.Keys)
			{
				lists[vtype] = new List<IMListBoxItem>();
			}
			foreach (string user in users.Split(new char[] { ';' }, StringSplitOptions.RemoveEmptyEntries))
			{
				string[] fields = user.Split(',');
				if (!lists.ContainsKey(fields[3]))
				{
					lists[fields[3]] = new List<IMListBoxItem>();
				}
				if (fields[0] != Tool.localUser.username)
				{
					lists[fields[3]].Add(new IMListBoxItem(new IMUserItem(fields[0], fields[1], int.Parse(fields[2]))));
				}
			}
			foreach (KeyValuePair<string, List<IMListBoxItem>> list in lists)
			{
				getListBox(list.Key).Fill(list.Value);
			}
		}

		public static IMListBox getListBox(string vtype)
		{
			if (!Tool.listBoxMap.ContainsKey(vtype))
			{
				Tool.listBoxMap[vtype] = new IMListBox();
			}
			return (IMListBox) Tool.listBoxMap[vtype];
		}

		/// <summary>
		/// The chat with a user, opened if there is none; called on the main window's thread.
		/// </summary>
		public static Chat GetChat(string username)
		{
			Chat chat;
			if (!chats.TryGetValue(username, out chat))
			{
				chat = new Chat(username);
				chats[username] = chat;
			}
			chat.Show();
			return chat;
		}

		/// <summary>
		/// The server has been silent for 60 s: tells the user and ends the program.
		/// </summary>
		public static void IMOffLineExit()
		{
			MainForm.Invoke(new MethodInvoker(delegate
			{
				MessageBox.Show("与服务器的连接已断开，程序将退出。", "提示");
				Application.Exit();
			}));
		}

		/// <summary>
		/// Shows a screenshot received without a chat in the chat with its sender.
		/// </summary>
		public static void ReplaceCapture(string username, string uuid, string path, string type)
		{
			MainForm.BeginInvoke(new MethodInvoker(delegate
			{
				GetChat(username).showCaptureImage(uuid, path);
			}));
		}
	}
}
