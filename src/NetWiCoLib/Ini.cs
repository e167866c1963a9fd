using System.IO.Ports;
using System.Text.RegularExpressions;

namespace NetWiCoLib
{
    /// <summary>
    /// Akce časovače, které COMListener provádí v každém intervalu.
    /// </summary>
    public enum TimerAction { none, setvalueandgetvalue, getvalueoncenotcomunicated }

    /// <summary>
    /// Měrná jednotka hodnoty na displeji váhy.
    /// </summary>
    public enum MeasureUnits { kg, tons }

    /// <summary>
    /// Úroveň logování do souboru COMListeneru.
    /// </summary>
    public enum LogLevel { none, error, all }

    /// <summary>
    /// Konfigurace jednoho COMListeneru načtená z jednoho .ini souboru.
    /// </summary>
    public class Ini
    {
        /// <summary>
        /// Sekce [SerialPort].
        /// </summary>
        public IniPort Port = new IniPort();

        /// <summary>
        /// Síťová sekce (název předává IniReader, pro službu [Client]).
        /// </summary>
        public IniNetwork Network = new IniNetwork();

        /// <summary>
        /// Sekce [Format].
        /// </summary>
        public IniFormat Format = new IniFormat();

        /// <summary>
        /// Sekce [Output].
        /// </summary>
        public IniOutput Output = new IniOutput();

        /// <summary>
        /// Sekce [Timer].
        /// </summary>
        public IniTimer Timer = new IniTimer();
    }

    /// <summary>
    /// Parametry sériového portu.
    /// </summary>
    public class IniPort
    {
        public string PortName = string.Empty;
        public int BaudRate = 9600;
        public int DataBits = 8;
        public StopBits StopBits = StopBits.One;
        public Parity Parity = Parity.None;
        public Handshake Handshake = Handshake.None;
        public int ReadTimeout = 500;
        public bool DtrEnable = false;
        public bool RtsEnable = false;
        public int ReceivedBytesThreshold = 1;
    }

    /// <summary>
    /// Parametry back-end serveru, kam se posílají hodnoty váhy.
    /// </summary>
    public class IniNetwork
    {
        public byte NetId;
        public string NetName = string.Empty;
        public string ServerIpAddress = string.Empty;
        public int ServerUdpPort;
    }

    /// <summary>
    /// Formát dat, která posílá váha.
    /// </summary>
    public class IniFormat
    {
        public string Separator = "\r\n";
        public Regex WeightFormat;
        public Regex ValidityTest;
        public bool BitFlagTestPerform;
        public int BitFlagTestCharIndex;
        public int BitFlagPosition;
        public bool BitFlagValue;
        public int WeightSubstring1;
        public int WeightSubstring2;
        public MeasureUnits MeasureUnit = MeasureUnits.kg;
        public bool UseReadLine;
        public int ReadExistingMaxChars;
    }

    /// <summary>
    /// Parametry výstupu do souboru, logování, vyhodnocení ustálení a historie.
    /// </summary>
    public class IniOutput
    {
        public string File = string.Empty;
        public string FullDateTimePattern = string.Empty;
        public LogLevel LogLevel = LogLevel.error;
        public int ValuesInFileCount = 1;
        public int ValuesInFileIndex = 0;
        public int TimeSpan;
        public int MaximumAcceptableWeightRange;
        public int MinimumMeasureableValue;
        public int MinimumSendTimeSpan;
        public int HistoryMinimumDelta;
        public int HistoryLength;
    }

    /// <summary>
    /// Parametry časovače pro dotazování váhy.
    /// </summary>
    public class IniTimer
    {
        public int Interval;
        public TimerAction Action = TimerAction.none;
        public byte[] CommandGetValue = new byte[0];
        public byte[] CommandSetFormat = new byte[0];
        public Regex FormatTest;
    }
}
