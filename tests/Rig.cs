using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;
using NetWiCoService = NetWiCo.NetWiCo;

// Testy sdílejí složku se server?.ini, UDP port 6768 i přijímač back-endu, běží tedy postupně.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetWiCo.Tests
{
    /// <summary>
    /// Testovací sestava: pro každý COMListener pár pseudoterminálů od socat a server?.ini vedle testů,
    /// služba NetWiCo spuštěná přes StartToDebugVaha a UDP přijímač back-endu na 127.0.0.2:6767.
    /// </summary>
    internal sealed class Rig : IDisposable
    {
        public static readonly string Dir = AppDomain.CurrentDomain.BaseDirectory;

        /// <summary>
        /// Konfigurace COMListeneru číslo {1} na portu {0}; nastavení testu se připojí za ni a přepíše ji.
        /// </summary>
        const string TEMPLATE = @"[SerialPort]
PortName={0}
[Client]
NetId={1}
NetName=Vaha{1}
ServerIpAddress=127.0.0.2
ServerUdpPort=6767
[Format]
WeightFormat=[+-]\d+(?=kg)
ValidityTest=^ST
ReadExistingMaxChars=100
[Output]
File=vaha{1}.txt
LogLevel=all
TimeSpan=200
MaximumAcceptableWeightRange=20
MinimumMeasureableValue=10
HistoryMinimumDelta=10
HistoryLength=10
";

        public readonly NetWiCoService Service = new NetWiCoService();
        private readonly List<Process> socats = new List<Process>();
        private readonly List<FileStream> scales = new List<FileStream>();
        private readonly List<StringBuilder> commands = new List<StringBuilder>();
        private readonly UdpClient receiver;

        /// <summary>
        /// Každý argument jsou řádky .ini jednoho COMListeneru (NetId 1, 2, ...).
        /// </summary>
        public Rig(params string[] settings)
        {
            ClearFiles();
            for (int i = 0; i < settings.Length; i++)
            {
                string port = PortName(i + 1), scale = "/tmp/ttyScaleTest" + (i + 1);
                File.Delete(port);
                File.Delete(scale);
                ProcessStartInfo socat = new ProcessStartInfo("socat", string.Format("pty,raw,echo=0,link={0} pty,raw,echo=0,link={1}", port, scale));
                socat.UseShellExecute = false;
                socats.Add(Process.Start(socat));
                Assert.True(WaitFor(() => File.Exists(port) && File.Exists(scale)), "socat nevytvořil " + port);

                FileStream stream = new FileStream(scale, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
                StringBuilder received = new StringBuilder();
                Thread reader = new Thread(() => ReadScale(stream, received));
                reader.IsBackground = true;
                reader.Start();
                scales.Add(stream);
                commands.Add(received);

                WriteIni("server" + (i + 1) + ".ini", string.Format(TEMPLATE, port, i + 1) + settings[i]);
            }
            receiver = new UdpClient(new IPEndPoint(IPAddress.Parse("127.0.0.2"), 6767));
            receiver.Client.ReceiveTimeout = 2000;
        }

        public static string PortName(int netId)
        {
            return "/tmp/ttyNetWiCoTest" + netId;
        }

        public static void WriteIni(string name, string text)
        {
            File.WriteAllText(Path.Combine(Dir, name), text);
        }

        /// <summary>
        /// Smaže konfigurace, logy a výstupy předchozích testů.
        /// </summary>
        public static void ClearFiles()
        {
            foreach (string mask in new[] { "server?.ini", "Vaha*.log", "vaha*.txt" })
                foreach (string file in Directory.GetFiles(Dir, mask))
                    File.Delete(file);
        }

        public static bool WaitFor(Func<bool> condition)
        {
            for (int i = 0; i < 150 && !condition(); i++)
                Thread.Sleep(20);
            return condition();
        }

        public void Start()
        {
            Service.StartToDebugVaha();
        }

        /// <summary>
        /// Váha číslo netId pošle řádek zakončený CR LF.
        /// </summary>
        public void Weigh(int netId, string line)
        {
            byte[] data = Encoding.ASCII.GetBytes(line + "\r\n");
            scales[netId - 1].Write(data, 0, data.Length);
            scales[netId - 1].Flush();
        }

        /// <summary>
        /// Vše, co služba zatím zapsala na port váhy číslo netId.
        /// </summary>
        public string Commands(int netId)
        {
            lock (commands[netId - 1])
                return commands[netId - 1].ToString();
        }

        /// <summary>
        /// Další datagram, který přišel back-endu, nebo null po 2 s.
        /// </summary>
        public string Received()
        {
            return Receive(receiver);
        }

        /// <summary>
        /// Pošle dotaz na UDP port 6768 a vrací odpověď, nebo null, pokud do 1 s nepřijde.
        /// </summary>
        public static string Query(string text)
        {
            using (UdpClient client = new UdpClient(new IPEndPoint(IPAddress.Loopback, 0)))
            {
                client.Client.ReceiveTimeout = 1000;
                byte[] data = Encoding.ASCII.GetBytes(text);
                client.Send(data, data.Length, new IPEndPoint(IPAddress.Loopback, 6768));
                return Receive(client);
            }
        }

        private static string Receive(UdpClient client)
        {
            IPEndPoint remote = new IPEndPoint(IPAddress.Any, 0);
            try
            {
                return Encoding.ASCII.GetString(client.Receive(ref remote));
            }
            catch (SocketException)
            {
                return null;
            }
        }

        private static void ReadScale(FileStream stream, StringBuilder received)
        {
            byte[] chunk = new byte[256];
            try
            {
                int count;
                while ((count = stream.Read(chunk, 0, chunk.Length)) > 0)
                    lock (received)
                        received.Append(Encoding.ASCII.GetString(chunk, 0, count));
            }
            catch (IOException) { }
            catch (ObjectDisposedException) { }
        }

        public void Dispose()
        {
            Service.Stop();
            receiver.Close();
            foreach (FileStream scale in scales)
                scale.Close();
            foreach (Process socat in socats)
            {
                socat.Kill();
                socat.WaitForExit();
            }
            ClearFiles();
        }
    }
}
