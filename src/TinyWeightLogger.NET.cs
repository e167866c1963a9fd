using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;
using System.Text;
using NetWiCoLib;
using System.IO.Ports;
using System;
using System.Collections;
using System.Net.Sockets;
using System.Net;

namespace NetWiCo
{
    /// <summary>
    /// Třída zajištující instalaci služby TinyWeightLogger.
    /// </summary>
    [RunInstaller(true)]
    public partial class ProjectInstaller : Installer
    {
        public ProjectInstaller()
        {
            InitializeComponent();
        }


    }

    /// <summary>
    /// Hlavní třída služby TinyWeightLogger.
    /// Čte konfigurační .ini soubory a rozhazuje načtená data instancím třídy "COMListener".
    /// </summary>
    public partial class NetWiCo : ServiceBase
    {
        /// <summary>
        /// Název aplikace
        /// </summary>
        const string APP_DIR = "NetWiCo";

        /// <summary>
        /// Maska pro vyhledávaní .ini souborů.
        /// </summary>
        const string INI_MASK = "server?.ini";

        /// <summary>
        /// Portu, naslouchátko serveru "TinyWeightLogger.Server".
        /// </summary>
        const int SERVER_LISTENING_PORT = 6768;

        /// <summary>
        /// Minimální doba v milisekundách, která musí uplynout od posledního požadavku na serveru, než je požadavek zpracován.
        /// </summary>
        const int SERVER_RESPONSE_LIMIT = 100;


        /// <summary>
        /// Seznam instanci tříd "COMListener" - každá načítá data z jednoho portu.
        /// </summary>
        ArrayList _ComListeners = new ArrayList();

        /// <summary>
        /// Instance třídy na UDP komunikaci s Serverem - "TinyWeightLogger.Server".
        /// </summary>
        TinyUDPClient _udpClient = new TinyUDPClient();

        /// <summary>
        /// Instance třídy na UDP komunikaci s Clientem - "TinyWeightLogger.Client", "TinyWeightLogger.WebServices".
        /// </summary>
        UdpClient _udpServer = new UdpClient();

        /// <summary>
        /// Čas kdy byl server naposledy požádán o poslední načtená data, sloužuje pro kontrolu opětovného dotazu v rámci limitu.
        /// </summary>
        private DateTime lastProcessedServerRequest = DateTime.MinValue;


        /// <summary>
        /// Konstruktor.
        /// </summary>
        public NetWiCo()
        {
            // Designer code sets ServiceName to APP_DIR; the installer registers the same name, so
            // the two must stay equal.
            InitializeComponent();
        }

        /// <summary>
        /// Spustí službu pro ladění mimo správce služeb.
        /// </summary>
        public void StartToDebugVaha()
        {
            // Runs the same startup path the service manager uses, with no arguments, so the
            // service can be debugged as a plain process.
            OnStart(new string[0]);
        }

        /// <summary>
        /// Volá systém pro spuštění služby. Zjistí konfigurační údaje a vytvoří servisní instance tříd pro načítaní, zapisování a síťovou komunikaci.
        /// </summary>
        /// <param name="args"></param>
        protected override void OnStart(string[] args)
        {
            IniReader iniReader = new IniReader();

            try
            {
                // Reads every file matching server?.ini, so one character after "server" allows
                // several port configurations at once.
                iniReader.ReadFromIniFiles(INI_MASK, "Client");
            }
            #region CATCH
            catch (IniFileParseException exParse)
            {
                Tools.LogEvent(string.Format("{0}", exParse.Message), System.Diagnostics.EventLogEntryType.Error);
                // Stop() does not return from OnStart, so the loop below still runs over whatever
                // iniReader.Data holds after a failed read.
                Stop();
            }
            catch (IniFileNotFoundException exFileNot)
            {
                Tools.LogEvent(string.Format("{0}", exFileNot.Message), System.Diagnostics.EventLogEntryType.Error);
                Stop();
            }
            catch (Exception ex)
            {
                Tools.LogEvent(string.Format("CHYBA\n{0}\n{1}", ex.Message, ex.StackTrace), System.Diagnostics.EventLogEntryType.Error);
                Stop();
            }
            #endregion

            // Each configuration gets its own COMListener; one that fails to build or start is
            // logged and skipped rather than ending the service.
            foreach (Ini config in iniReader.Data)
            {
                string resultStr = "";
                COMListener newComListener = null;

                // nastartuj každý nalezený COMListener, tj. pro každou konfiguraci vytvoř a spusť instanci třídy COMListener
                try
                {
                    newComListener = new COMListener(config);
                    // Only listeners whose port opened are kept, so ECHO and HISTORY answer only
                    // for working ports.
                    if (newComListener.TryStart())
                        _ComListeners.Add(newComListener);
                    else
                        resultStr = string.Format("COMListener {0} na {1} se nepodařilo spustit.", config.Port.PortName, config.Network.NetName);
                }
                #region CATCH
                catch (Exception ex)
                {
                    resultStr = string.Format("COMListener {0} na {1} se nepodařilo inicializovat. {2}", config.Port.PortName, config.Network.NetName, ex.Message);
                }
                #endregion
                if (resultStr.Length > 0)
                {
                    Tools.LogEvent(resultStr, System.Diagnostics.EventLogEntryType.Error);
                }
            }
            #region Finishing
            // With no working port there is nothing to serve, so the service stops itself with a
            // warning.
            if (_ComListeners.Count == 0)
            {
                Tools.LogEvent("Žádný COMListener není aktivní, služba skončila svou činnost.", System.Diagnostics.EventLogEntryType.Warning);
                Stop();
            }
            else
            {
                // spusť udp klienta
                _udpClient.ClientPort = SERVER_LISTENING_PORT;
                // Only the first configuration decides the UDP listening port: a local server
                // address means its ServerUdpPort replaces the default 6768.
                if(iniReader.Data[0].Network.ServerIpAddress=="127.0.0.1")
                {
                    _udpClient.ClientPort = iniReader.Data[0].Network.ServerUdpPort;
                }

                _udpClient.Start();
                // The handler is attached after Start, so a query arriving in between is not
                // answered.
                _udpClient.AfterReceive += new EventHandler(udpClient_AfterReceive);
            }
        
            #endregion
        }

        /// <summary>
        /// Volá systém pro zastavení služby. Ukončí instance načítacích záznamů na portu a back-end síťový server přestane posílat odpovědi na dotazy.
        /// </summary>
        protected override void OnStop()
        {
            // The UDP listener is stopped first so no query reads listener state while the ports
            // are closing.
            _udpClient.Stop();

            foreach (COMListener listener in _ComListeners)
            {
                listener.Stop();
            }
        }


        /// <summary>
        /// Událost je zavolaná, když UDP klient přijme dotaz na poslední měření nebo historii.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void udpClient_AfterReceive(object sender, EventArgs e)
        {
            // Queries arriving within SERVER_RESPONSE_LIMIT (100 ms) of lastProcessedServerRequest
            // are dropped without a reply.
            TimeSpan _elapsed = DateTime.Now.Subtract(lastProcessedServerRequest);
            if (_elapsed.TotalMilliseconds > SERVER_RESPONSE_LIMIT)
            {
                lastProcessedServerRequest = DateTime.Now;
                string result = string.Empty;
                // Commands are trimmed and uppercased, so "echo " and "ECHO" match alike; the same
                // uppercasing applies to the HISTORY argument.
                string str = _udpClient.Message.Trim().ToUpper();
                IPEndPoint remote = _udpClient.Server;

                if (str == "ECHO")
                {
                    StringBuilder builder = new StringBuilder();

                    foreach (COMListener comListener in _ComListeners)
                    {
                        builder.Append(comListener.LastWeightMessage);
                        builder.Append("\n");
                    }

                    // Reply is "NetWiCoEcho;" followed by one LastWeightMessage line per active
                    // listener, each ending in "\n".
                    builder.Insert(0, string.Format("{0};", "NetWiCoEcho"));

                    result = builder.ToString();
                }

                if (str.StartsWith("HISTORY"))
                {
                    StringBuilder builder = new StringBuilder();
                    // Skips "HISTORY" plus one separator character; for "HISTORY 3" the rest is
                    // "3", for "HISTORY" alone it is empty.
                    string strRest = str.Length > 8 ? str.Substring(8) : string.Empty;
                    byte netIndex;

                    // A non-numeric rest is treated as a network name; netIndex 0 switches the
                    // match to NetName.
                    if (!byte.TryParse(strRest, out netIndex))
                    {
                        netIndex = 0;
                    }

                    foreach (COMListener comListener in _ComListeners)
                    {
                        // A name matches case-insensitively; a number from 1 to 255 matches NetId.
                        // Only the first matching listener is returned.
                        if (
                            ((netIndex == byte.MinValue) && (String.Equals(comListener.NetName, strRest, StringComparison.CurrentCultureIgnoreCase)))
                            ||
                            ((netIndex != byte.MinValue) && (comListener.NetId == netIndex))
                            )
                        {
                            builder.Append(comListener.WeightHistory);
                            break;
                        }
                    }

                    // The header is sent even when no listener matched, so an unknown name still
                    // gets a "NetWiCoHistory" line with nothing after it.
                    builder.Insert(0, string.Format("{0}\n", "NetWiCoHistory"));

                    result = builder.ToString();
                }

                if (result != string.Empty)
                {
                    // ASCII encoding turns any non-ASCII character, such as accented letters in a
                    // network name, into '?'.
                    byte[] sendBytes = Encoding.ASCII.GetBytes(result);
                    try
                    {
                        // The reply goes back to the endpoint the query came from.
                        _udpServer.Send(sendBytes, sendBytes.Length, remote);
                    }
                    catch (Exception ex)
                    {
                        // A failed send is logged and the query is otherwise dropped; nothing is
                        // retried.
                        Tools.LogEvent(string.Format("Chyba serveru při UDP komunikaci s cílovým hostitelem {0}. {1}", _udpClient.Server.ToString(), ex.Message));
                    }
                }
            }
        }



    }

}
