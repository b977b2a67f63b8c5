/*
 * Holds one incoming transfer's details, its UDP socket and its output file stream. Create chooses
 * an unused file name in the target folder and opens it. ReceiveBuffer then writes each packet at
 * its fixed offset. End or EndCapture marks success and closes the socket and the file, and
 * EndCapture also hands a finished capture to the chat window or to MiddleModule.
 */
using System;
using System.Net.Sockets;
using System.IO;
using TaxIM.Tools;
using TaxIM.SocketTools;

namespace TaxIM.UdpSendFile
{
    /// <summary>
    /// 文件接收管理
    /// </summary>
    public class ReceiveFileManager
    {
        private Chat _chat;
        private Socket _socket;
        private String _uuid;
        private string _path;
        private string _tempFileName;
        private string _fileName;
        private long _partCount;
        private int _partSize;
        private long _length;
        private FileStream _fileStream;
        private Object _tag;
        private bool _success;
        private string _username;
        private string _type;

        /// <summary>
        /// Chat-window form: Type stays null, and EndCapture shows captures in this window.
        /// </summary>
        public ReceiveFileManager(Chat chat, string uuid, string path, string fileName, long partCount, int partSize, long length, string username)
        {
            _chat = chat;
            _uuid = uuid;
            _path = path;
            _fileName = fileName;
            _partCount = partCount;
            _partSize = partSize;
            _length = length;
            _username = username;
        }

        /// <summary>
        /// Windowless form: CHAT stays null, so EndCapture passes captures to MiddleModule together
        /// with this type.
        /// </summary>
        public ReceiveFileManager(string type, string uuid, string path, string fileName, long partCount, int partSize, long length, string username)
        {
            _type = type;
            _uuid = uuid;
            _path = path;
            _fileName = fileName;
            _partCount = partCount;
            _partSize = partSize;
            _length = length;
            _username = username;
        }


        /// <summary>
        /// 文件接收端使用的socket
        /// </summary>
        public Socket findSocket
        {
            get
            {
                // The socket is created on first use, and again after Dispose has nulled it.
                if (_socket == null)
                {
                    _socket = IMUdpTools.SocketBind();
                }
                // The receive timeout, Tool.fileTimeOut milliseconds, is set on every read of this
                // property. A ReceiveFrom on this socket throws once that long passes without
                // data.
                _socket.SetSocketOption(SocketOptionLevel.Socket, SocketOptionName.ReceiveTimeout, Tool.fileTimeOut);
                return _socket;
            }
        }

        /// <summary>
        /// 窗体对象
        /// </summary>
        public Chat CHAT
        {
            get { return _chat; }
        }

        /// <summary>
        /// 获得UUID
        /// </summary>
        public String UUID
        {
            get { return _uuid; }
        }

        /// <summary>
        /// 获得文件被分成的包的数量
        /// </summary>
        public long PartCount
        {
            get { return _partCount; }
        }

        /// <summary>
        /// 文件保存地址
        /// </summary>
        public string Path
        {
            set { _path = value; }
            get { return _path; }
        }

        /// <summary>
        /// 原文件名称
        /// </summary>
        public string FileName
        {
            get { return _fileName; }
        }

        /// <summary>
        /// 获得临时文件名称
        /// </summary>
        public string TempFileName
        {
            get { return _tempFileName; }
        }

        /// <summary>
        /// 获得正在操作的用户名
        /// </summary>
        public string UserName
        {
            get { return _username; }
        }

        /// <summary>
        /// 标记用
        /// </summary>
        public Object Tag
        {
            get { return _tag; }
            set { _tag = value; }
        }

        public long Length
        {
            get { return _length; }
        }

        public bool Success
        {
            get { return _success; }
        }

        public string Type
        {
            get { return _type; }
        }

        public void Create()
        {
            if (!Directory.Exists(_path))
            {
                Directory.CreateDirectory(_path);
            }
            //只保留文件名部分，去掉发送端带来的目录信息
            _fileName = System.IO.Path.GetFileName(_fileName);
            //生成两个变量，开始处理重名文件
            int index = FileName.LastIndexOf(".");
            //没有扩展名时，重名文件为 名称(1)
            string shortFileName = index < 0 ? FileName : FileName.Substring(0, index);
            string endFileName = index < 0 ? "" : FileName.Substring(index);
            int count = 0;
            while (true)
            {
                count++;
                if (!File.Exists(string.Format("{0}\\{1}", _path, _fileName)))
                {
                    break;
                }
                _fileName = shortFileName + "(" + count + ")" + endFileName;
            }
            _tempFileName = string.Format("{0}\\{1}", _path, _fileName);
            // The file is opened write-only and unshared, with a buffer of one part and
            // asynchronous mode. Its path is the final name joined to the folder with a backslash.
            _fileStream = new FileStream(_tempFileName, FileMode.OpenOrCreate, FileAccess.Write, FileShare.None, _partSize, true);
        }

        /// <summary>
        /// 写入数据
        /// </summary>
        /// <param name="buffer">数据</param>
        public void ReceiveBuffer(int index,byte[] buffer)
        {
            // The offset is the packet index times the part size, computed in 64 bits so large
            // files do not overflow an int. Index 3 with a part size of 1024 writes at byte 3072.
            _fileStream.Position = (Int64)index * _partSize;
            // Written at once: on Mono, a BeginWrite still under way when Position moves lands in the wrong place.
            _fileStream.Write(buffer, 0, buffer.Length);
        }

        private void EndWrite(IAsyncResult result)
        {
            _fileStream.EndWrite(result);
        }

        /// <summary>
        /// 完成发送
        /// </summary>
        public void End()
        {
            // Success is set before Dispose flushes and closes the file, so the whole file is on
            // disk once End returns.
            _success = true;
            Dispose();
        }

        /// <summary>
        /// 截图完成发送
        /// </summary>
        public void EndCapture()
        {
            _success = true;
            // Dispose runs before the capture is handed on, so the file is already flushed and
            // closed when its path is passed along.
            Dispose();
            if (CHAT == null)
            {
                MiddleModule.ReplaceCapture(UserName, UUID, TempFileName, Type);
            }
            else 
            {
                CHAT.showCaptureImage(UUID, TempFileName);
            }
        }

        public void Dispose()
        {
            if (_socket != null)
            {
                // Shutdown is called only for a connected socket. The socket is then closed and
                // nulled, so findSocket would create a new one.
                if (_socket.Connected)
                {
                    _socket.Shutdown(SocketShutdown.Both);
                }
                _socket.Close();
                _socket = null;
            }
            if (_fileStream != null)
            {
                // Flush comes before Close so buffered packet data reaches the file. The null
                // checks make repeated calls harmless.
                _fileStream.Flush();
                _fileStream.Close();
                _fileStream.Dispose();
                _fileStream = null;
            }
        }
    }
}
