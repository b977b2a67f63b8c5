using System.Net.Sockets;

namespace TaxIM.Bean
{
    /// <summary>
    /// State for one incoming file transfer. Size, packet count and last packet are kept as
    /// strings, so callers must parse them before doing any arithmetic.
    /// </summary>
    public class FileReceiveBean
    {
        public Socket socket
        {
            get;
            set;
        }

        public string uuid
        {
            get;
            set;
        }

        public string fileName
        {
            get;
            set;
        }
        public string fileSize
        {
            get;
            set;
        }
        public string thefile
        {
            get;
            set;
        }

        public string PacketCount
        {
            get;
            set;
        }

        public string LastDataPacket
        {
            get;
            set;
        }
        public Chat chat
        {
            get;
            set;
        }

        /// <summary>
        /// Stores every argument as given, with no checks; null or unparsable values pass straight
        /// through.
        /// </summary>
        public FileReceiveBean(Socket socket, string uuid, string fileName, string fileSize, string thefile, string PacketCount, string LastDataPacket,Chat chat)
        {
            this.socket = socket;
            this.uuid = uuid;
            this.fileName = fileName;
            this.fileSize = fileSize;
            this.thefile = thefile;
            this.PacketCount = PacketCount;
            this.LastDataPacket = LastDataPacket;
            this.chat = chat;
        }
    }
}
