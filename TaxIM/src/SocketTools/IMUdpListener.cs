namespace TaxIM.SocketTools
{
	using System;
	using System.Collections;
	using System.Net.Sockets;
	using System.Threading;
	using TaxIM.Bean;
	using TaxIM.Tools;

	public class IMUdpListener
	{
		private static IMUdpListener instance;
		private Thread listenerThread;
		private Thread heartBeatThread;

		private IMUdpListener()
		{
		}

		/// <summary>
		/// Sends a presence packet (code "01") every 20 s until the thread is aborted.
		/// </summary>
		private void heartBeat()
		{
			while (true)
			{
				Hashtable source = new Hashtable();
				source.Add("username", Tool.localUser.username);
				source.Add(Tool.KEY_IP, Tool.localUser.ipAddress);
				source.Add(Tool.KEY_PORT, Tool.localUser.listenerPort);
				source.Add(Tool.KEY_VTYPE, Tool.vtype);
				SendBean bean = new SendBean(source, IMUdpTools.getServerSocket, Tool.HEARTBEAT);
				new IMUdpSend(bean);
				Thread.Sleep(20000);
			}
		}

		private void listening()
		{
			Socket serverSocket = IMUdpTools.SocketServerBind();
			// Receives time out after 60 s. A TimeoutException from ReceiveVarData2Map
			// triggers the offline exit. A SocketException is ignored and the loop keeps
			// listening.
			serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 60000);
			while (true)
			{
				if (serverSocket.IsBound)
				{
					try
					{
						Hashtable map = IMUdpReceive.ReceiveVarData2Map(serverSocket);
						MiddleModule.IMUdpMessageAllot(map);
					}
					catch (TimeoutException)
					{
						MiddleModule.IMOffLineExit();
					}
					catch (SocketException)
					{
					}
				}
				else
				{
					// An unbound socket is replaced and gets the same 60 s timeout.
					serverSocket = IMUdpTools.SocketServerBind();
					serverSocket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, 60000);
				}
			}
		}

		public void serviceStart()
		{
			ThreadStart start = new ThreadStart(this.listening);
			this.listenerThread = new Thread(start);
			this.listenerThread.Name = "主程序监听线程";
			this.listenerThread.Start();
			ThreadStart start2 = new ThreadStart(this.heartBeat);
			this.heartBeatThread = new Thread(start2);
			this.heartBeatThread.Name = "心跳包线程";
			this.heartBeatThread.Start();
		}

		/// <summary>
		/// Aborts both threads first and then stops the sockets: under Mono a closed socket reads as
		/// a receive time-out, which the listener would take for a lost server. Any exception is
		/// ignored.
		/// </summary>
		public void serviceStop()
		{
			try
			{
				this.listenerThread.Abort();
				this.heartBeatThread.Abort();
				IMUdpTools.socketStop();
			}
			catch
			{
			}
		}

		public static IMUdpListener GetInstance
		{
			get
			{
				if (instance == null)
				{
					instance = new IMUdpListener();
				}
				return instance;
			}
		}
	}
}
