namespace TaxIM.SocketTools
{
	using System.Net;
	using TaxIM.Bean;
	using TaxIM.Tools;

	/// <summary>
	/// Sends a bean's map, as XML with the bean's server code, to the IM server.
	/// </summary>
	public class IMUdpSend
	{
		public IMUdpSend(SendBean bean)
		{
			byte[] bytes = xmlhelper.map2Bytes(bean.map, bean.serverDm);
			bean.socket.SendTo(bytes, new IPEndPoint(Tool.getIpFromDns(Tool.serverIp), Tool.serverPort));
		}
	}
}
