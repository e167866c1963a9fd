using System;
using System.Diagnostics;
using System.Net.Sockets;
using System.Text;

namespace NetWiCoLib
{
    /// <summary>
    /// Posílá hodnoty váhy UDP na back-end server ve tvaru "NetId;text".
    /// </summary>
    public class NetOutput
    {
        /// <summary>
        /// Síťové parametry COMListeneru.
        /// </summary>
        private IniNetwork network;

        /// <summary>
        /// UDP klient pro odesílání.
        /// </summary>
        private UdpClient udpClient;

        /// <summary>
        /// Konstruktor.
        /// </summary>
        public NetOutput(IniNetwork network)
        {
            this.network = network;
        }

        /// <summary>
        /// Otevře UDP klienta.
        /// </summary>
        public void Init()
        {
            udpClient = new UdpClient();
        }

        /// <summary>
        /// Pošle text s NetId na ServerIpAddress:ServerUdpPort. Chyba odeslání se zapíše do protokolu událostí.
        /// </summary>
        public void SendUDP(string text)
        {
            byte[] sendBytes = Encoding.ASCII.GetBytes(string.Format("{0};{1}", network.NetId, text));
            try
            {
                udpClient.Send(sendBytes, sendBytes.Length, network.ServerIpAddress, network.ServerUdpPort);
            }
            catch (Exception ex)
            {
                Tools.LogEvent(string.Format("Chyba při odeslání UDP na {0}:{1}. {2}", network.ServerIpAddress, network.ServerUdpPort, ex.Message), EventLogEntryType.Error);
            }
        }

        /// <summary>
        /// Zavře UDP klienta.
        /// </summary>
        public void Close()
        {
            if (udpClient != null)
                udpClient.Close();
        }
    }
}
