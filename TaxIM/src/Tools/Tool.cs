using System;
using System.Collections;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Configuration;
using System.Net;
using System.Net.Sockets;
using TaxIM.Bean;
using TaxIM.UdpSendFile;

namespace TaxIM.Tools
{
    /// <summary>
    /// 公共常量与设置: the keys and codes of the messages, the sizes of the file packets, and the
    /// settings read from UniAgent.exe.config.
    /// </summary>
    public class Tool
    {
        //消息中的键
        public const string KEY_MSG = "msg";
        public const string KEY_CONTROL = "control";
        public const string KEY_TO = "to";
        public const string KEY_FROM = "from";
        public const string KEY_CLIENTDM = "clientdm";
        public const string KEY_IP = "ip";
        public const string KEY_PORT = "port";
        public const string KEY_VTYPE = "vtype";
        public const string KEY_FONTSIZE = "fontsize";
        public const string KEY_COLOR = "color";
        public const string KEY_FILENAME = "filename";
        public const string KEY_LENGTH = "length";
        public const string KEY_PARTCOUNT = "partcount";
        public const string KEY_PARTSIZE = "partsize";

        //服务器代码: heartbeat (answered with the users online) and forwarding to KEY_TO
        public const string HEARTBEAT = "01";
        public const string WJCS = "02";

        //客户端代码 (KEY_CLIENTDM)
        public const string CLIENT_CANCONTROL = "canControl";
        public const string CLIENT_CANCELIMG = "cancelImg";
        public const string CLIENT_MESSAGE = "message";
        public const string CLIENT_SENDFILE = "sendFile";

        //文件的种类 (KEY_CONTROL of a file offer)
        public const string CONTROL_FILE = "file";
        public const string CONTROL_CAPTURE = "capture";

        //文件传输代码, each JYByteLength long
        public const string StartSend = "11";
        public const string StartReceive = "12";
        public const string ToReceiver = "13";
        public const string ToSender = "14";
        public const string ToReceiverJY = "15";
        public const string ToSenderJY = "16";

        //文件包: uuid, code and packet number, then the data
        public const int PacketSize = 8192;
        public const int UUIDLength = 36;
        public const int JYByteLength = 2;
        public const int ReceiveInterval = 8;
        public const int MinWidthDto = UUIDLength + JYByteLength + ReceiveInterval;
        public const int fileTimeOut = 5000;

        public static string serverIp;
        public static int serverPort;
        public static string serverImageIp;
        public static int serverImagePort;
        public static string vtype;
        public static string downloadPath;
        public static IMUserItem localUser;
        public static Hashtable listBoxMap = new Hashtable();
        public static Dictionary<string, SendFileManager> SendFileManagerList = new Dictionary<string, SendFileManager>();

        /// <summary>
        /// Reads the settings; an argument "key=value" stands over the setting of that key.
        /// </summary>
        public static void LoadSettings(string[] args)
        {
            NameValueCollection settings = new NameValueCollection(ConfigurationManager.AppSettings);
            foreach (string arg in args)
            {
                settings[arg.Substring(0, arg.IndexOf('='))] = arg.Substring(arg.IndexOf('=') + 1);
            }
            serverIp = settings["serverIp"];
            serverPort = int.Parse(settings["serverPort"]);
            serverImageIp = settings["serverImageIp"];
            serverImagePort = int.Parse(settings["serverImagePort"]);
            vtype = settings["vtype"];
            // A full path: under Mono, File.Exists misses a relative one written with backslashes.
            downloadPath = System.IO.Path.GetFullPath(settings["downloadPath"]);
            localUser = new IMUserItem(settings["username"], settings["ipAddress"], int.Parse(settings["listenerPort"]));
        }

        /// <summary>
        /// The IPv4 address of a host name, or of an address given as text.
        /// </summary>
        public static IPAddress getIpFromDns(string host)
        {
            return Array.Find(Dns.GetHostAddresses(host), address => address.AddressFamily == AddressFamily.InterNetwork);
        }
    }
}
