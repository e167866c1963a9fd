using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace NetWiCoLib
{
    /// <summary>
    /// Naslouchá na UDP portu a pro každý přijatý dotaz vyvolá událost AfterReceive.
    /// </summary>
    public class TinyUDPClient
    {
        /// <summary>
        /// Port, na kterém klient naslouchá.
        /// </summary>
        public int ClientPort;

        /// <summary>
        /// Text posledního přijatého dotazu (ASCII).
        /// </summary>
        public string Message { get; private set; }

        /// <summary>
        /// Odesílatel posledního přijatého dotazu.
        /// </summary>
        public IPEndPoint Server { get; private set; }

        /// <summary>
        /// Událost je vyvolaná po přijetí dotazu.
        /// </summary>
        public event EventHandler AfterReceive;

        /// <summary>
        /// Naslouchající UDP klient, mimo běh null.
        /// </summary>
        private UdpClient udpClient;

        /// <summary>
        /// Otevře port ClientPort na všech adresách a začne přijímat na pozadí.
        /// </summary>
        public void Start()
        {
            udpClient = new UdpClient(ClientPort);
            Thread receiveThread = new Thread(Receive);
            receiveThread.IsBackground = true;
            receiveThread.Start(udpClient);
        }

        /// <summary>
        /// Zavře port a ukončí přijímání. Lze volat i před Start a opakovaně.
        /// </summary>
        public void Stop()
        {
            if (udpClient != null)
                udpClient.Close();
            udpClient = null;
        }

        /// <summary>
        /// Přijímá dotazy, dokud není klient zavřen.
        /// </summary>
        private void Receive(object client)
        {
            UdpClient receiver = (UdpClient)client;
            try
            {
                while (true)
                {
                    IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
                    byte[] data = receiver.Receive(ref remote);
                    Message = Encoding.ASCII.GetString(data);
                    Server = remote;

                    EventHandler handler = AfterReceive;
                    if (handler != null)
                        handler(this, EventArgs.Empty);
                }
            }
            catch (SocketException) { ; }
            catch (ObjectDisposedException) { ; }
        }
    }
}
