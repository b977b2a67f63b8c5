/*
 * Exchanges UDP datagrams with the image server, whose endpoint comes from Tool.serverImageIp and
 * Tool.serverImagePort. SendMsg turns a Hashtable into XML through xmlhelper.map2Xml and adds a dm
 * attribute to the root. It sends the UTF-8 text with a trailing carriage return and returns
 * "success" or the exception's message. startListener runs listening on a pool thread, which reads
 * one reply on the socket held by the bean.
 */
namespace TaxIM.SocketTools
{
	using System;
	using System.Collections;
	using System.IO;
	using System.Net;
	using System.Net.Sockets;
	using System.Text;
	using System.Threading;
	using System.Windows.Forms;
	using System.Xml;
	using TaxIM.Bean;
	using TaxIM.Tools;

	public class IMUdpImageMethod
	{
		public Socket getFreeSocket()
		{
			return IMUdpTools.SocketBind();
		}

		/// <summary>
		/// Blocks for one datagram of up to 204800 bytes (200 KiB) on the bean's socket. remoteEP
		/// is overwritten with the sender, and errors are caught.
		/// </summary>
		public void listening(object o)
		{
			FileReceiveBean state = o as FileReceiveBean;
			try
			{
				IPEndPoint endpoint = new IPEndPoint(Tool.getIpFromDns(Tool.serverImageIp), Tool.serverImagePort);
				EndPoint remoteEP = endpoint;
				byte[] buffer = new byte[204800];
				int count = state.socket.ReceiveFrom(buffer, 0, buffer.Length, SocketFlags.None, ref remoteEP);
				if (count > 0)
				{
					Encoding.UTF8.GetString(buffer, 0, count);
				}
			}
			catch (Exception exception)
			{
				exception.Message.ToString();
			}
		}

		public string SendMsg(Hashtable map, Socket socket, string serverDm)
		{
			string str = "success";
			IPEndPoint remoteEP = new IPEndPoint(Tool.getIpFromDns(Tool.serverImageIp), Tool.serverImagePort);
			try
			{
				MemoryStream stream = new MemoryStream();
				XmlTextWriter xw = new XmlTextWriter(stream, Encoding.UTF8);
				xw.Formatting = Formatting.Indented;
				XmlDocument doc = xmlhelper.map2Xml(map);
				XmlElement documentElement = doc.DocumentElement;
				// The root element carries the server code. For example, serverDm "x" gives a root
				// with dm="x".
				documentElement.SetAttribute("dm", serverDm);
				doc.PreserveWhitespace = true;
				doc.Save(xw);
				StreamReader reader = new StreamReader(stream, Encoding.UTF8);
				// Save leaves the stream positioned at its end. Without this rewind, ReadToEnd
				// would return an empty string.
				stream.Position = 0L;
				string s = reader.ReadToEnd();
				reader.Close();
				stream.Close();
				// The carriage return follows the XML text and is sent as part of the same
				// datagram.
				byte[] bytes = Encoding.UTF8.GetBytes(s + "\r");
				socket.SendTo(bytes, bytes.Length, SocketFlags.None, remoteEP);
			}
			catch (Exception exception)
			{
				str = exception.Message;
			}
			return str;
		}

		public void startListener(FileReceiveBean bean)
		{
			ThreadPool.QueueUserWorkItem(new WaitCallback(this.listening), bean);
		}
	}
}
