namespace TaxIM.SocketTools
{
	using System;
	using System.Collections;
	using System.Net;
	using System.Net.Sockets;
	using TaxIM.Tools;

	public class IMUdpReceive
	{
		/// <summary>
		/// Waits for one datagram on the socket and gives its map. A receive time-out becomes a
		/// TimeoutException.
		/// </summary>
		public static Hashtable ReceiveVarData2Map(Socket socket)
		{
			byte[] buffer = new byte[0x10000];
			EndPoint remote = new IPEndPoint(IPAddress.Any, 0);
			int count;
			try
			{
				count = socket.ReceiveFrom(buffer, ref remote);
			}
			catch (SocketException exception) when (exception.SocketErrorCode == SocketError.TimedOut)
			{
				throw new TimeoutException(exception.Message, exception);
			}
			return xmlhelper.xml2Map(buffer, count);
		}
	}
}
