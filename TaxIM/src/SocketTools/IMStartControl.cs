/*
 * Starts a remote-assistance request. When ClientManager allows it, StartControl sends a control
 * request over UDP to every user in the list box stored under key "2". It then waits 60 s on a
 * pool thread and shows a busy message if isResult is still false. The single instance lives in a
 * static field. StartControl clears that field on both of its paths, so the next getInstance
 * builds a new object.
 */
namespace TaxIM.SocketTools
{
	using System.Collections;
	using System.Threading;
	using System.Windows.Forms;
	using TaxIM.Bean;
	using TaxIM.RemoteControl;
	using TaxIM.Tools;

	public class IMStartControl
	{
		private IMListBox _obj;
		private static IMStartControl instance;
		private bool isResult;

		private IMStartControl()
		{
		}

		/// <summary>
		/// Returns true only when no instance exists, that is, before getInstance is first called
		/// or after Dispose.
		/// </summary>
		public static bool CanControl()
		{
			if (instance != null)
			{
				return false;
			}
			return true;
		}

		public void Dispose()
		{
			instance = null;
		}

		public static IMStartControl getInstance
		{
			get
			{
				if (instance == null)
				{
					instance = new IMStartControl();
				}
				return instance;
			}
		}

		public IMListBox Obj
		{
			get
			{
				return this._obj;
			}
			set
			{
				this._obj = value;
			}
		}

		/// <summary>
		/// Any failure while building or sending the request is swallowed, so the loop in
		/// StartControl goes on to the next user.
		/// </summary>
		private void SendMsg(string username)
		{
			try
			{
				Hashtable source = new Hashtable();
				source.Add(Tool.KEY_MSG, "");
				source.Add(Tool.KEY_CONTROL, "2");
				source.Add(Tool.KEY_TO, username);
				source.Add(Tool.KEY_FROM, Tool.localUser.username);
				source.Add(Tool.KEY_CLIENTDM, Tool.CLIENT_CANCONTROL);
				SendBean bean = new SendBean(source, IMUdpTools.getServerSocket, Tool.WJCS);
				new IMUdpSend(bean);
			}
			catch
			{
			}
		}

		public void StartControl()
		{
			ClientManager manager = ClientManager.GetInstance;
			if (manager.CanControl())
			{
				IMListBox box = (IMListBox) Tool.listBoxMap["2"];
				if (box.Items.Count == 0)
				{
					MessageBox.Show("当前没有客服在线");
					return;
				}
				for (int i = 0; i < box.Items.Count; i++)
				{
					this.SendMsg(box.Items[i].getItem().username);
				}
				// Creating this singleton with an empty UserName makes IMRandomControl.CanControl
				// return true.
				IMRandomControl randomControl = IMRandomControl.getInstance;
				// Dispose only clears the static field. This object stays alive, and the queued
				// WaitResult still runs on it.
				this.Dispose();
				ThreadPool.QueueUserWorkItem(new WaitCallback(this.WaitResult));
			}
			else
			{
				MessageBox.Show("您正在远程协助，请断开后重试");
				this.Dispose();
			}
		}

		private void WaitResult(object o)
		{
			// Waits 60 s on a pool thread before checking isResult.
			Thread.Sleep(60000);
			if (!this.isResult)
			{
				MessageBox.Show("当前客服繁忙，您可以通过在线留言的方式将问题反馈给我们。");
			}
		}
	}
}
