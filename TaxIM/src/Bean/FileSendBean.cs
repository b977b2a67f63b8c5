using System.Net.Sockets;

namespace TaxIM.Bean
{
    /// <summary>
    /// State for one outgoing file transfer: its socket, uuid, owning chat and thefile.
    /// </summary>
    public class FileSendBean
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

        public Chat chat 
        {
            get;
            set;
        }

        public string thefile
        {
            get;
            set;
        }

        /// <summary>
        /// Arguments are stored unchecked; null is kept as is.
        /// </summary>
        public FileSendBean(Socket socket, string uuid,Chat chat,string thefile) 
        {
            this.socket = socket;
            this.uuid = uuid;
            this.chat = chat;
            this.thefile = thefile;
        }
    }
}
