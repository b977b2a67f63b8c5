/*
 * Bundles a Hashtable, a Socket and a string into one object; the constructor sets all three, and
 * each public setter can replace them later.
 */
using System;
using System.Net.Sockets;
using System.Collections;

namespace TaxIM.Bean
{
    public class SendBean
    {
        public Hashtable map
        {
            get;
            set;
        }

        public Socket socket
        {
            get;
            set;
        }

        public String serverDm
        {
            get;
            set;
        }

        /// <summary>
        /// Stores the arguments as given, with no null checks.
        /// </summary>
        public SendBean(Hashtable map, Socket socket, String serverDm)
        {
            this.map = map;
            this.socket = socket;
            this.serverDm = serverDm;
        }

    }
}
