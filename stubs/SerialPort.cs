// Náhrada (stand-in) třídy System.IO.Ports.SerialPort pro běh mimo Windows.
// Mono svůj SerialPort na pseudoterminálu neotevře (nastavení DTR/RTS selže) a událost
// DataReceived nevyvolává vůbec. Tato třída proto otevře PortName jako soubor (pseudoterminál
// od socat, za nímž je místo váhy druhý konec páru), čte ho ve vlákně na pozadí do paměti
// a z jiného vlákna vyvolává DataReceived. Nastavení linky, která pseudoterminál nezná,
// jen uchovává. Překládá se jen mimo Windows (viz NetWiCo.csproj), na Windows platí skutečná třída.
using System.ComponentModel;
using System.Text;
using System.Threading;

namespace System.IO.Ports
{
    /// <summary>
    /// Náhrada sériového portu nad pseudoterminálem, jen se členy, které volá COMListener.
    /// </summary>
    public class SerialPort : Component
    {
        public string PortName { get; set; }
        public int BaudRate { get; set; }
        public int DataBits { get; set; }
        public StopBits StopBits { get; set; }
        public Parity Parity { get; set; }
        public int ReadTimeout { get; set; }
        public Handshake Handshake { get; set; }
        public bool DtrEnable { get; set; }
        public bool RtsEnable { get; set; }
        public int ReceivedBytesThreshold { get; set; }
        public string NewLine { get; set; }

        /// <summary>
        /// Vyvolá se z vlákna fondu po přijetí dat, obsluhy běží postupně jedna po druhé.
        /// </summary>
        public event SerialDataReceivedEventHandler DataReceived;

        /// <summary>
        /// Otevřený pseudoterminál, po zavření null.
        /// </summary>
        private FileStream stream;

        /// <summary>
        /// Přijatá a dosud nepřečtená data. Slouží i jako zámek pro čekání ReadLine.
        /// </summary>
        private readonly StringBuilder buffer = new StringBuilder();

        /// <summary>
        /// Zámek, který řadí obsluhy DataReceived za sebe.
        /// </summary>
        private readonly object eventLock = new object();

        public SerialPort()
        {
            BaudRate = 9600;
            DataBits = 8;
            StopBits = StopBits.One;
            ReadTimeout = -1;
            ReceivedBytesThreshold = 1;
            NewLine = "\n";
        }

        public bool IsOpen
        {
            get { return stream != null; }
        }

        /// <summary>
        /// Otevře PortName pro čtení i zápis a spustí čtení na pozadí. Neexistující cesta vyvolá výjimku.
        /// </summary>
        public void Open()
        {
            if (IsOpen)
                throw new InvalidOperationException("Port " + PortName + " je již otevřen.");

            stream = new FileStream(PortName, FileMode.Open, FileAccess.ReadWrite, FileShare.ReadWrite, 1);
            Thread readThread = new Thread(ReadLoop);
            readThread.IsBackground = true;
            readThread.Start(stream);
        }

        /// <summary>
        /// Zavře port. Čtecí vlákno skončí samo, nic se na něj nečeká.
        /// </summary>
        public void Close()
        {
            FileStream closing = stream;
            stream = null;
            if (closing != null)
                closing.Close();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
                Close();
            base.Dispose(disposing);
        }

        /// <summary>
        /// Vrací a vyprázdní všechna přijatá data.
        /// </summary>
        public string ReadExisting()
        {
            lock (buffer)
            {
                string data = buffer.ToString();
                buffer.Length = 0;
                return data;
            }
        }

        /// <summary>
        /// Čeká na řádek zakončený NewLine nejvýše ReadTimeout ms (-1 bez omezení), jinak vyvolá TimeoutException a data ponechá.
        /// </summary>
        public string ReadLine()
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(ReadTimeout);
            lock (buffer)
            {
                int posOfNewLine;
                while ((posOfNewLine = buffer.ToString().IndexOf(NewLine)) < 0)
                {
                    int wait = (ReadTimeout < 0) ? Timeout.Infinite : (int)(deadline - DateTime.Now).TotalMilliseconds;
                    if ((ReadTimeout >= 0) && (wait <= 0))
                        throw new TimeoutException("Vypršel časový limit čtení z portu " + PortName + ".");
                    Monitor.Wait(buffer, wait);
                }
                string line = buffer.ToString(0, posOfNewLine);
                buffer.Remove(0, posOfNewLine + NewLine.Length);
                return line;
            }
        }

        public void Write(byte[] data, int offset, int count)
        {
            FileStream port = stream;
            if (port == null)
                throw new InvalidOperationException("Port " + PortName + " je zavřen.");
            port.Write(data, offset, count);
            port.Flush();
        }

        /// <summary>
        /// Čte pseudoterminál do paměti a po každém čtení předá vyvolání DataReceived vláknu fondu.
        /// </summary>
        private void ReadLoop(object portStream)
        {
            FileStream port = (FileStream)portStream;
            byte[] chunk = new byte[1024];
            try
            {
                int count;
                while ((stream == port) && ((count = port.Read(chunk, 0, chunk.Length)) > 0))
                {
                    lock (buffer)
                    {
                        buffer.Append(Encoding.ASCII.GetString(chunk, 0, count));
                        Monitor.PulseAll(buffer);
                    }
                    ThreadPool.QueueUserWorkItem(RaiseDataReceived);
                }
            }
            catch (IOException) { ; }
            catch (ObjectDisposedException) { ; }
        }

        private void RaiseDataReceived(object state)
        {
            lock (eventLock)
            {
                SerialDataReceivedEventHandler handler = DataReceived;
                if ((handler != null) && IsOpen && (buffer.Length >= ReceivedBytesThreshold))
                    handler(this, null);
            }
        }
    }
}
