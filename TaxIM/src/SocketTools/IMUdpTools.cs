namespace TaxIM.SocketTools
{
	using System.Net;
	using System.Net.Sockets;
	using TaxIM.Tools;

	/// <summary>
	/// The client's UDP sockets: one that sends to the IM server, the listener, and a new one for
	/// each transfer.
	/// </summary>
	public class IMUdpTools
	{
		private static Socket serverSocket;
		private static Socket listenerSocket;

		public static Socket getServerSocket
		{
			get
			{
				if (serverSocket == null)
				{
					serverSocket = SocketBind();
				}
				return serverSocket;
			}
		}

		/// <summary>
		/// A socket on a free port.
		/// </summary>
		public static Socket SocketBind()
		{
			Socket socket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			socket.Bind(new IPEndPoint(IPAddress.Any, 0));
			return socket;
		}

		/// <summary>
		/// The listener's socket, on the local user's listener port.
		/// </summary>
		public static Socket SocketServerBind()
		{
			listenerSocket = new Socket(AddressFamily.InterNetwork, SocketType.Dgram, ProtocolType.Udp);
			listenerSocket.Bind(new IPEndPoint(IPAddress.Any, Tool.localUser.listenerPort));
			return listenerSocket;
		}

		public static void socketStop()
		{
			if (listenerSocket != null)
			{
				listenerSocket.Close();
			}
			if (serverSocket != null)
			{
				serverSocket.Close();
				serverSocket = null;
			}
		}
	}
}
