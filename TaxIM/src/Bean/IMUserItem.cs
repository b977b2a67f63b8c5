namespace TaxIM.Bean
{
    /// <summary>
    /// A user online: name and the address of the user's listener.
    /// </summary>
    public class IMUserItem
    {
        public string username
        {
            get;
            set;
        }

        public string ipAddress
        {
            get;
            set;
        }

        public int listenerPort
        {
            get;
            set;
        }

        public IMUserItem(string username, string ipAddress, int listenerPort)
        {
            this.username = username;
            this.ipAddress = ipAddress;
            this.listenerPort = listenerPort;
        }
    }
}
