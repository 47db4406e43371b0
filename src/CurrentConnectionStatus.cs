/*
 * Plain mutable holder for the current connection's profile, connected flag, server address and
 * port, VPN address and times. It does no checks of its own.
 */
using System;

namespace velnoTro
{
    public class CurrentConnectionStatus
    {
        private string strProfile = string.Empty;
        private bool bConnected = false;
        private string strServerAddress = string.Empty;
        private string vpnAddress = string.Empty;
        private int nPort = 0;
        /// <summary>
        /// DateTime.MinValue stands for "not set" in both time fields until a caller assigns them.
        /// </summary>
        private DateTime startTime = DateTime.MinValue;
        private DateTime elapsedTime = DateTime.MinValue;

        public CurrentConnectionStatus()
        {

        }

        public string Profile { get { return strProfile; } set { strProfile = value; } }
        public bool IsConnected { get { return bConnected; } set { bConnected = value; } }
        public string ServerAddress { get { return strServerAddress; } set { strServerAddress = value; } }
        public int ServerPort { get { return nPort; } set { nPort = value; } }
        public string VpnAddress { get { return vpnAddress; } set { vpnAddress = value; } }
        public DateTime StartTime { get { return startTime; } set { startTime = value; } }
        public DateTime ElapsedTime { get { return elapsedTime; } set { elapsedTime = value; } }

    }
}
