using System.Collections.Generic;

namespace ZENLELIO.MTB.MicControl
{
    /// <summary>
    /// Keeps the IDs of the registered clients.
    /// </summary>
    public static class MTBClientMgr
    {
        private static readonly HashSet<string> m_Clients = new HashSet<string>();

        /// <summary>
        /// Registers a client.
        /// </summary>
        /// <returns>false if the client is registered already</returns>
        public static bool Register(string clientID)
        {
            lock (m_Clients)
                return m_Clients.Add(clientID);
        }

        /// <summary>
        /// Unregisters a client.
        /// </summary>
        /// <returns>false if the client was not registered</returns>
        public static bool Unregister(string clientID)
        {
            lock (m_Clients)
                return m_Clients.Remove(clientID);
        }

        /// <summary>
        /// Tells whether the client is registered.
        /// </summary>
        public static bool Contains(string clientID)
        {
            lock (m_Clients)
                return clientID != null && m_Clients.Contains(clientID);
        }
    }
}
