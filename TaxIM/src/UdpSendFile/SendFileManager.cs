/*
 * Holds what one outgoing transfer needs: the file path, its length read once at construction, the
 * receiving user name, the transfer kind, a fresh uuid and a UDP socket bound on first use.
 * Callers get the number of Tool.PacketSize parts from PartCount and fetch each part with
 * Read(index), which reopens the file on every call. Dispose closes the socket only if one was
 * created, so findSocket after Dispose binds a new one.
 */
using System;
using System.IO;
using System.Net.Sockets;
using TaxIM.Dto;
using TaxIM.Tools;
using TaxIM.SocketTools;

namespace TaxIM.UdpSendFile
{
    /// <summary>
    /// 文件发送管理: the file in parts of Tool.PacketSize; the counterpart of ReceiveFileManager.
    /// </summary>
    public class SendFileManager
    {
        private Chat _chat;
        private Socket _socket;
        /// <summary>
        /// A new Guid for each manager, so two sends of the same file still get different ids; the
        /// tests look managers up by it in Tool.SendFileManagerList.
        /// </summary>
        private string _uuid = Guid.NewGuid().ToString();
        private string _theFile;
        private long _length;
        private string _username;
        private string _control;

        public SendFileManager(Chat chat, string theFile, string username, string control)
        {
            _chat = chat;
            _theFile = theFile;
            // FileInfo.Length throws when the file does not exist. A file that grows or shrinks
            // later still gives PartCount and Read this stored length.
            _length = new FileInfo(theFile).Length;
            _username = username;
            _control = control;
        }

        /// <summary>
        /// 文件发送端使用的socket
        /// </summary>
        public Socket findSocket
        {
            get
            {
                // Bound on first access, with a receive timeout of Tool.fileTimeOut so receives on
                // it give up instead of blocking forever.
                if (_socket == null)
                {
                    _socket = IMUdpTools.SocketBind();
                    _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, Tool.fileTimeOut);
                }
                return _socket;
            }
        }

        public Chat chat
        {
            get { return _chat; }
        }

        public string UUID
        {
            get { return _uuid; }
        }

        /// <summary>
        /// 文件的完整路径
        /// </summary>
        public string TheFile
        {
            get { return _theFile; }
        }

        public string FileName
        {
            get { return Path.GetFileName(_theFile); }
        }

        public long Length
        {
            get { return _length; }
        }

        public long PartCount
        {
            // Ceiling division: if Tool.PacketSize were 1024, a length of 2049 gives (2049 + 1023)
            // / 1024 = 3 parts, and an empty file gives 0.
            get { return (_length + Tool.PacketSize - 1) / Tool.PacketSize; }
        }

        /// <summary>
        /// 接收文件的用户名
        /// </summary>
        public string UserName
        {
            get { return _username; }
        }

        /// <summary>
        /// 文件的种类: Tool.CONTROL_FILE or Tool.CONTROL_CAPTURE
        /// </summary>
        public string Control
        {
            get { return _control; }
        }

        /// <summary>
        /// 读取第index个包
        /// </summary>
        public ReadFileObject Read(int index)
        {
            // FileShare.ReadWrite lets other writers keep the file open while a part is read.
            using (FileStream stream = new FileStream(_theFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            {
                // The last part is shorter: with the 1024 example and length 2049, index 2 gives
                // min(1024, 2049 - 2048) = 1 byte. The index is widened to long before multiplying
                // so large offsets do not overflow int. An index past the last part gives a zero
                // or negative size, and a negative size throws.
                byte[] buffer = new byte[Math.Min(Tool.PacketSize, _length - (long)index * Tool.PacketSize)];
                stream.Position = (long)index * Tool.PacketSize;
                stream.Read(buffer, 0, buffer.Length);
                return new ReadFileObject(buffer);
            }
        }

        public void Dispose()
        {
            if (_socket != null)
            {
                _socket.Close();
                _socket = null;
            }
        }
    }
}
