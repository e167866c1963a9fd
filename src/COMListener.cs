/*
 * Connects one serial-port scale to file and UDP outputs: it reads raw text and reassembles it on
 * a configured separator. It extracts weights with configured regular expressions and publishes a
 * value only after a batch of readings stays within an acceptable range. The constructor applies
 * the Ini settings to the port and the outputs, TryStart opens the port and hooks
 * Port_DataReceived (and the timer when configured), and Stop releases everything.
 * Port_DataReceived feeds complete text to ProcessPortData, which fills weightReadBuffer and, at
 * most once per Output.TimeSpan, decides the standstill value and the history entry. Timer_Elapsed
 * polls the scale and detects silence, while LastWeightMessage and WeightHistory expose the shared
 * timestamps, values and errorState to the service's UDP handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Collections;
using System.Text.RegularExpressions;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using NetWiCoLib;

namespace NetWiCo
{
    /// <summary>
    /// Třída pracující s COM portem. Implementuje následující funkcionalitu: čtení dat z com portu, logování načtených dat, logování chyb, zápis do souboru, posílání dat na udp back-end.
    /// </summary>
    internal class COMListener
    {
        #region CONSTS
        /// <summary>
        /// Decode failures are logged only while failedReads is from 5 to 14, with one final
        /// warning at 15; the counter then rests at 16 until a successful decode resets it, and
        /// after more than 5 failures the display value is zeroed.
        /// </summary>
        private const int MIN_LOGGED_FAILED_READS = 5;
        private const int MAX_LOGGED_FAILED_READS = 15;

        /// <summary>
        /// Minimální počet opakování, po jehož vyčerpání může probíhat logování chyb testu validity váhy.
        /// </summary>
        const int MIN_LOGGED_FAILED_VALIDITY_TESTS = 20;
        /// <summary>
        /// Maximální počet opakování, po jehož překročení nemohou být logovány již další chyby testu validity váhy.
        /// </summary>
        const int MAX_LOGGED_FAILED_VALIDITY_TESTS = 23;

        /// <summary>
        /// Maximální počet opakování timeoutu při čtení celého řádku z COM portu.
        /// </summary>
        const int MAX_READ_TIMEOUTS = 5;

        /// <summary>
        /// Maximální počet opakování chyby způsobené nesoladěním převodu měrné jednotky váhy.
        /// </summary>
        const int MAX_LOGGED_REMAINDERS = 3;

        /// <summary>
        /// Maximální počet chyb zápisu/čtení na COM port.
        /// </summary>
        const int MAX_IO_EXCEPTIONS = 5;
        #endregion

        /// <summary>
        /// Počet chyb dekódování formátu váhy.
        /// </summary>
        private int failedReads = 0;

        /// <summary>
        /// Konfigurační soubor pro COMListener.
        /// </summary>
        private Ini config;

        /// <summary>
        /// Počet timeoutů při čtení úplného řádku z COM portu.
        /// </summary>
        private int readTimeouts = 0;

        /// <summary>
        /// Počet selhání testu validity váhy.
        /// </summary>
        private int failedValidityTests = 0;

        /// <summary>
        /// Počet selhání klasifikace váhy po přepočtu na celá kg.
        /// </summary>
        private int remainders = 0;

        /// <summary>
        /// Počet chyb zápisu/čtení na COM port.
        /// </summary>
        private int ioExceptions;

        /// <summary>
        /// Zásobník pro akumulaci měření váhy.
        /// </summary>
        private Stack weightReadBuffer;

        /// <summary>
        /// Zásobník pro akumulaci čtených dat z COM portu. Dokud nepřijde se značkou konce dat, čtené data jsou v této paměti.
        /// </summary>
        private StringBuilder comReadBuffer = new StringBuilder();

        /// <summary>
        /// Historie změn hmotnosti. 
        /// </summary>
        private Queue weightHistory;

        /// <summary>
        /// Čas posledního odeslání hmotnosti.
        /// </summary>
        private DateTime weightLastCommunicatedTime;

        /// <summary>
        /// Čas posledního ustáleni váhy.
        /// </summary>
        private DateTime weightLastStandStillTime;

        /// <summary>
        /// Čas prvního stavu ustáleni váhy.
        /// </summary>
        private DateTime weightFirstStandStillTime;

        /// <summary>
        /// Čas posledního načtení dat z COM portu.
        /// </summary>
        private DateTime weightLastDisplayReadTime;

        /// <summary>
        /// Čas posledního zpracování dat v akumulační paměti.
        /// </summary>
        private DateTime weightLastProcessedTime;

        /// <summary>
        /// Poslední odeslaná hmotnost.
        /// </summary>
        private int weightLastCommunicatedValue;

        /// <summary>
        /// Aktuální hmotnost načtená z displeje.
        /// </summary>
        private int weightCurrentDisplayValue;

        /// <summary>
        /// Aktuální hmotnost stavu ustáleni.
        /// </summary>
        private int weightCurrentStandStillValue;

        /// <summary>
        /// Sériový port.
        /// </summary>
        private SerialPort comport = new SerialPort();

        /// <summary>
        /// Timer.
        /// </summary>
        private System.Timers.Timer timer = new System.Timers.Timer();

        /// <summary>
        /// Třída souboru pro logování.
        /// </summary>
        private LogFile logFile;

        /// <summary>
        /// Třída souboru pro vystup.
        /// </summary>
        private FileOutput fileOutput;

        /// <summary>
        /// Třída pro back-endové síťové připojení
        /// </summary>
        private NetOutput netOutput;

        /// <summary>
        /// Stavový kód programu
        /// </summary>
        ErrorCodes errorState = ErrorCodes.ok;

        /// <summary>
        /// Příznak úspěchu posledního testu formátu dat (FormatTest).
        /// </summary>
        bool formatTestSucceeded = true;

        /// <summary>
        /// Kontruktor 
        /// </summary>
        /// <param name="configData"></param>
        public COMListener(Ini configData)
        {
            this.config = configData;

            // Only constructed here; its Init call happens later in TryStart.
            this.netOutput = new NetOutput(config.Network);

            #region INIT PORT
            // Any rejected setting, such as a non-positive baud rate, is rethrown as
            // SerialPortInitException carrying the port name, which the service's OnStart catches
            // and logs as a listener that could not be initialized.
            try
            {
                this.comport.PortName = config.Port.PortName;
                this.comport.BaudRate = config.Port.BaudRate;
                this.comport.DataBits = config.Port.DataBits;
                this.comport.StopBits = config.Port.StopBits;
                this.comport.Parity = config.Port.Parity;
                this.comport.ReadTimeout = config.Port.ReadTimeout;
                this.comport.Handshake = config.Port.Handshake;
                this.comport.DtrEnable = config.Port.DtrEnable;
                this.comport.RtsEnable = config.Port.RtsEnable;
                this.comport.ReceivedBytesThreshold = config.Port.ReceivedBytesThreshold;
                // ReadLine then splits on the same Separator that the ReadExisting path in
                // Port_DataReceived uses to reassemble messages, so both read modes agree on where
                // a message ends.
                this.comport.NewLine = config.Format.Separator;
            }
            catch (Exception ex)
            {
                throw new SerialPortInitException(config.Port.PortName, ex.Message);
            }
            #endregion

            this.fileOutput = new FileOutput(config.Output.ValuesInFileCount, config.Output.ValuesInFileIndex);

            #region INIT FILE OUTPUT
            // An empty File setting turns file output off and is reported to the event log as
            // information.
            if (config.Output.File.Length == 0)
            {
                Tools.LogEvent("Parametr File v sekci [Output] není nastaven.\n Hodnoty váhy se nebudou zapisovat do souboru.", EventLogEntryType.Information);
                this.fileOutput.FileSend = false;
            }
            else
            {
                this.fileOutput.FileSend = true;
                this.fileOutput.FileName = config.Output.File;

                // A custom full date-time pattern is applied only when one is configured;
                // otherwise dateFormatInfo is set to null.
                if (config.Output.FullDateTimePattern != String.Empty)
                {
                    this.fileOutput.dateFormatInfo = new System.Globalization.DateTimeFormatInfo();
                    this.fileOutput.dateFormatInfo.FullDateTimePattern = config.Output.FullDateTimePattern;
                }
                else
                    this.fileOutput.dateFormatInfo = null;
            }
            #endregion

            // -1 together with a display value of 0 is the "nothing held" state that Timer_Elapsed
            // checks both for silence detection and for polling in getvalueoncenotcomunicated
            // mode.
            weightCurrentStandStillValue = -1;
            // Starting the clock here means MinimumSendTimeSpan is first measured from
            // construction.
            weightLastCommunicatedTime = DateTime.Now;
            weightLastCommunicatedValue = 0;
            weightReadBuffer = new Stack();
            weightHistory = new Queue();
            logFile = new LogFile(config.Network.NetName);
            logFile.logLevel = config.Output.LogLevel;
            // A non-positive interval leaves the timer at its default, and TryStart does not start
            // the timer in that case.
            if (config.Timer.Interval > 0)
                this.timer.Interval = config.Timer.Interval;
        }

        /// <summary>
        /// Běh časovače. V daném intervalu pošle patřičné příkazy na COM port pekelného váživo-ukazovacího softwaru "WeighCom".
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        [MethodImpl(MethodImplOptions.Synchronized)]
        void Timer_Elapsed(object sender, System.Timers.ElapsedEventArgs e)
        {
            // Runs on each timer tick under the instance lock, so it does not interleave with
            // ProcessPortData or the WeightHistory getter. It first checks whether the scale has
            // gone silent, then optionally writes the get-value command, preceded by the
            // set-format command after a failed FormatTest.
            TimeSpan _elapsed;
            if (config.Timer.Action != TimerAction.none)
            {
                // Silence is checked only while a value is held, and weightLastDisplayReadTime
                // moves only on a successful weight decode, so undecodable data also counts as
                // silence. The reset below restores the sentinel state, so an outage is reported
                // once until values arrive again. Example: interval 1000 and last decode 1500 ms
                // ago gives Err.
                if (weightCurrentStandStillValue != -1 || weightCurrentDisplayValue != 0)
                {
                    _elapsed = DateTime.Now.Subtract(weightLastDisplayReadTime);
                    if (_elapsed.TotalMilliseconds > config.Timer.Interval)
                    {
                        // Resetting the file output also makes ProcessPortData publish the next
                        // accepted value even if it equals the last one sent.
                        weightCurrentStandStillValue = -1;
                        weightCurrentDisplayValue = 0;
                        errorState = ErrorCodes.readTimeout;
                        fileOutput.Reset();
                        netOutput.SendUDP("Err");
                        Tools.LogEvent(string.Format("Na port {0} nepřišly déle než {1} ms žádná data", comport.PortName, config.Timer.Interval), EventLogEntryType.Error);
                    }
                }

                // setvalueandgetvalue polls on every tick; getvalueoncenotcomunicated polls only
                // while no value is held; nothing is written when CommandGetValue is empty.
                if (((config.Timer.Action == TimerAction.setvalueandgetvalue)
                    ||
                    ((weightCurrentStandStillValue == -1 && weightCurrentDisplayValue == 0) && config.Timer.Action == TimerAction.getvalueoncenotcomunicated)) &&
                    (config.Timer.CommandGetValue.Length > 0)
                    )
                {
                    #region PORT WRITE
                    try
                    {
                        // formatTestSucceeded is set by Port_DataReceived from the last received
                        // text, so the scale is sent its format command again only after it
                        // produced text that failed FormatTest.
                        if (!formatTestSucceeded)
                            if (config.Timer.CommandSetFormat.Length > 0)
                                comport.Write(config.Timer.CommandSetFormat, 0, config.Timer.CommandSetFormat.Length);

                        comport.Write(config.Timer.CommandGetValue, 0, config.Timer.CommandGetValue.Length);
                        // The counter is shared with read errors in Port_DataReceived; any
                        // successful write or read re-enables error logging.
                        ioExceptions = 0;
                    }
                    catch (Exception ex)
                    {
                        // Logs while the counter is 0 to 5, i.e. six messages; the counter then
                        // rests at 6 and further errors stay silent until a success resets it.
                        if (ioExceptions <= MAX_IO_EXCEPTIONS)
                        {
                            logFile.LogEvent(string.Format("Chyba při zápisu na port {0}: {1}", comport.PortName, ex.Message), EventLogEntryType.Error);
                            ioExceptions++;
                        }
                    }
                    #endregion
                }

            }

        }

        /// <summary>
        /// Vrací text složený ze síťového id, jména, času a hodnoty posledního ustálení, času a hodnoty posledního čtení a stavového kódu.
        /// </summary>
        public string LastWeightMessage
        {
            // Builds "NetId;NetName;standstill time;standstill value;read time;display value;error
            // code", with times in the current culture's long time format; the standstill value is
            // -1 until a batch is accepted.
            get
            {
                StringBuilder builder = new StringBuilder();

                builder.Append(config.Network.NetId);
                builder.Append(";");
                builder.Append(config.Network.NetName);
                builder.Append(";");
                builder.Append(weightLastStandStillTime.ToLongTimeString());
                builder.Append(";");
                builder.Append(weightCurrentStandStillValue);
                builder.Append(";");
                builder.Append(weightLastDisplayReadTime.ToLongTimeString());
                builder.Append(";");
                builder.Append(weightCurrentDisplayValue);
                builder.Append(";");
                // errorState is appended as its integer code, giving the last status set by
                // reading, validation, decoding, batch evaluation or the timer.
                builder.Append((int)errorState);

                if (logFile.logLevel == LogLevel.all)
                    logFile.Log(string.Format("ECHO: {0}", builder.ToString()));
                return builder.ToString();
            }
        }

        /// <summary>
        /// Returns the history as one "time;value" line per pair in weightHistory, oldest first.
        /// The getter takes the instance lock, like ProcessPortData which enqueues and dequeues the
        /// pairs, so the queue cannot change during enumeration.
        /// </summary>
        public string WeightHistory
        {
            [MethodImpl(MethodImplOptions.Synchronized)]
            get
            {
                StringBuilder builder = new StringBuilder();
                
                IEnumerator historyEnumerator = weightHistory.GetEnumerator();
                while (historyEnumerator.MoveNext())
                {
                    builder.Append(((DateTime)historyEnumerator.Current).ToLongTimeString());
                    // ProcessPortData adds and removes a time together with its value, so this
                    // second MoveNext normally succeeds; an unpaired trailing time would be
                    // written alone.
                    if (historyEnumerator.MoveNext())
                    {
                        builder.Append(";");
                        builder.Append(historyEnumerator.Current);                        
                    }
                    builder.Append("\n");
                }

                if (logFile.logLevel == LogLevel.all)
                    logFile.Log(string.Format("HISTORY: {0}", builder.ToString()));

                return builder.ToString();
            }
        }

        public byte NetId
        {
            get
            {
                return this.config.Network.NetId;
            }
        }

        public string NetName
        {
            get
            {
                return this.config.Network.NetName;
            }
        }

        /// <summary>
        /// Returns false instead of throwing: a failure in netOutput.Init, opening the port or
        /// starting the timer is logged to the event log and leaves success false. The service
        /// keeps only listeners that returned true.
        /// </summary>
        public bool TryStart()
        {
            bool success = false;

            fileOutput.Reset();

            #region PORT OPEN
            try
            {
                netOutput.Init();
                comport.Open();
                // The handler is attached only after Open succeeds.
                comport.DataReceived += new SerialDataReceivedEventHandler(Port_DataReceived);
                success = true;
                Tools.LogEvent(string.Format("Služba NetWiCo naslouchá na portu {0}, parametry {1}, {2}, {3}, {4}.", comport.PortName, comport.BaudRate, comport.Parity, comport.DataBits, comport.StopBits), EventLogEntryType.Information);

                // Same condition as the guard inside Timer_Elapsed; without a positive interval
                // and an action the timer is not started.
                if ((config.Timer.Interval > 0) && (config.Timer.Action != TimerAction.none))
                {
                    timer.Elapsed += new System.Timers.ElapsedEventHandler(Timer_Elapsed);
                    timer.Start();
                }
            }
            catch (Exception ex)
            {
                Tools.LogEvent(string.Format("Chyba inicializace portu {0}. Chyba: {1}", config.Port.PortName, ex.Message), EventLogEntryType.Error);
            }
            #endregion

            return success;
        }

        /// <summary>
        /// Stops the timer first so no further poll commands are written while the port closes,
        /// then releases the port, the file output, the log and the network output.
        /// </summary>
        public void Stop()
        {
            timer.Stop();
            if (comport.IsOpen)
                comport.Close();
            comport.Dispose();

            Tools.LogEvent("Služba NetWiCo dokončila naslouchání na portu " + comport.PortName + ".");

            fileOutput.Reset();
            logFile.Close();

            netOutput.Close();
        }

        /// <summary>
        /// Handles the SerialPort data event: it reads either a full line or whatever is buffered,
        /// reassembles partial messages and records the FormatTest outcome. It hands complete text
        /// to ProcessPortData, then tracks line-read timeouts with capped logging.
        /// </summary>
        private void Port_DataReceived(object sender, SerialDataReceivedEventArgs e)
        {
            #region VARIABLES
            string readData = string.Empty;
            bool portReadSucceeded = false;
            bool standStillPerformed = false;
            bool readSucceeded = false;
            int posOfLastSeparator;
            #endregion

            #region PORT READ
            try
            {
                if (config.Format.UseReadLine)
                {
                    readData = comport.ReadLine();
                }
                else
                {
                    readData = comport.ReadExisting();
                }
                portReadSucceeded = true;
                readSucceeded = true;

                readTimeouts = 0;
                ioExceptions = 0;
            }
            catch (TimeoutException)
            {
                // A timeout is not treated as a port failure: processing continues with readData
                // still empty (plus any buffered text in ReadExisting mode) and the timeout
                // bookkeeping below applies.
                readSucceeded = true;
            }
            catch (Exception ex)
            {
                readSucceeded = false;

                if (ioExceptions <= MAX_IO_EXCEPTIONS)
                {
                    logFile.LogEvent(string.Format("Chyba při čtení z portu {0}: {1}", comport.PortName, ex.Message), EventLogEntryType.Error);
                    ioExceptions++;
                }
                errorState = ErrorCodes.serialPortReadError;
            }
            #endregion

            if (readSucceeded)
            {
                // In ReadExisting mode the text is appended to comReadBuffer and everything up to
                // and including the last separator is processed, leaving the tail for the next
                // event. Example: separator CRLF and buffer "12\r\n13" give readData "12\r\n" and
                // keep "13".
                if ((!config.Format.UseReadLine) && (config.Format.Separator.Length > 0))
                {
                    comReadBuffer.Append(readData);

                    readData = comReadBuffer.ToString();
                    posOfLastSeparator = readData.LastIndexOf(config.Format.Separator);

                    if (posOfLastSeparator >= 0)
                    {
                        comReadBuffer.Remove(0, posOfLastSeparator + config.Format.Separator.Length);
                        readData = readData.Substring(0, posOfLastSeparator + config.Format.Separator.Length);
                    }
                    else
                    {
                        // Without any separator the text waits in the buffer, unless it has grown
                        // past ReadExistingMaxChars; then the buffer is emptied and the whole
                        // accumulated text is processed as one message.
                        if (readData.Length > config.Format.ReadExistingMaxChars)
                            comReadBuffer.Remove(0, comReadBuffer.Length);
                        else
                            readData = string.Empty;
                    }
                }

                // Empty text changes neither formatTestSucceeded nor any weight state.
                if (readData.Length > 0)
                {
                    if (logFile.logLevel == LogLevel.all)
                        logFile.Log(string.Format("{0}: {1}", comport.PortName, Regex.Replace(readData, @"\s", " ")));


                    if (config.Timer.FormatTest != null)
                    {
                        formatTestSucceeded = config.Timer.FormatTest.Match(readData).Success;
                    }

                    standStillPerformed = ProcessPortData(readData);
                }

                // When the text still decoded a weight, up to 5 informational notes are written.
                // Otherwise up to 5 warnings carry the data in hex, then one error follows at the
                // sixth consecutive timeout. After that readTimeouts rests at 6 until a successful
                // read resets it; both paths share the counter.
                if (!portReadSucceeded)
                {
                    errorState = ErrorCodes.serialPortReadTimeout;
                    if (standStillPerformed)
                    {
                        if (readTimeouts < MAX_READ_TIMEOUTS)
                        {
                            logFile.LogEvent("Timeout při načítání řádku.\nData váhy byla ale načtena vpořádku.\nZkontrolujte hodnotu Separator v sekci [Format].", EventLogEntryType.Information);
                            readTimeouts++;
                        }
                    }
                    else
                    {
                        // Only the first 50 characters are logged, as hex of their ASCII bytes;
                        // characters outside ASCII become "?" before encoding.
                        if (readData.Length > 50)
                            readData = readData.Substring(0, 50);
                        readData = Tools.ByteArrayToHexString(Encoding.ASCII.GetBytes(readData));

                        if (readTimeouts == MAX_READ_TIMEOUTS)
                        {
                            logFile.LogEvent(string.Format("Počet timeoutů při čtení řádku překročil číslo {0}.\nDalší následné chyby nebudou zaznamenány.\nData: {1}", MAX_READ_TIMEOUTS.ToString(), readData), EventLogEntryType.Error);
                            readTimeouts++;
                        }
                        else
                        {
                            if (readTimeouts < MAX_READ_TIMEOUTS)
                            {
                                logFile.LogEvent(string.Format("Timeout při načítání řádku. Zkontrolujte sekci [SerialPort] a hodnotu Separator v sekci [Format].\nData: {0}", readData), EventLogEntryType.Warning);
                                readTimeouts++;
                            }
                        }
                    }
                }
                else
                {
                    // A real read clears the timeout count, so the next run of timeouts is logged
                    // again.
                    readTimeouts = 0;
                }
            }
        }

        /// <summary>
        /// Runs under the instance lock shared with Timer_Elapsed and WeightHistory. Returns true
        /// when at least one WeightFormat match parsed as a number, even if the validity test
        /// failed; such weights update the display value but are not buffered for standstill
        /// evaluation.
        /// </summary>
        [MethodImpl(MethodImplOptions.Synchronized)]
        private bool ProcessPortData(string readData)
        {
            bool isValid = true;
            int iResult = 0;

            // Without a ValidityTest every message counts as valid; with one, the text must match
            // and, if BitFlagTestPerform is set, one byte of the match must carry the expected
            // flag bit.
            if (config.Format.ValidityTest != null)
            {
                isValid = false;
                Match validityMatch = config.Format.ValidityTest.Match(readData);

                if (validityMatch.Success)
                {
                    if (config.Format.BitFlagTestPerform)
                    {
                        bool isBitTestValid = false;
                        byte[] matchBytes = Encoding.ASCII.GetBytes(validityMatch.ToString());

                        // A match no longer than the index fails the bit test.
                        if (matchBytes.Length > config.Format.BitFlagTestCharIndex)
                        {
                            // Example: BitFlagTestCharIndex 0, BitFlagPosition 2 and a match
                            // starting with byte 0x35 give 0x35 & 0x04 = 4, which passes only when
                            // BitFlagValue is true.
                            int bitFlag = matchBytes[config.Format.BitFlagTestCharIndex]&(1 << config.Format.BitFlagPosition);
                            isBitTestValid = ((bitFlag > 0) && (config.Format.BitFlagValue)) || ((bitFlag == 0) && (!config.Format.BitFlagValue));
                        }

                        isValid = isBitTestValid;
                    }
                    else
                        isValid = true;
                }

                // Logging window: warnings while failedValidityTests is from 20 to 22, one error
                // at 23, then the counter stops at 24 until a valid message resets it.
                if (!isValid)
                {
                    errorState = ErrorCodes.weightValidityTestError;
                    if (failedValidityTests == MAX_LOGGED_FAILED_VALIDITY_TESTS)
                    {
                        logFile.LogEvent(string.Format("Počet selhání testů validity váhy překročil číslo {0}.\nDalší následné chyby již nebudou zaznamenány.\nData: {1}", MAX_LOGGED_FAILED_VALIDITY_TESTS.ToString(), readData), EventLogEntryType.Error);
                    }
                    else
                    {
                        if ((failedValidityTests < MAX_LOGGED_FAILED_VALIDITY_TESTS) && (failedValidityTests >= MIN_LOGGED_FAILED_VALIDITY_TESTS))
                        {
                            logFile.LogEvent(string.Format("Opakovaná selhání testu validity váhy.\nZkontrolujte hodnotu ValidityTest v sekci [Format].\nData: {0}", readData), EventLogEntryType.Warning);
                        }
                    }

                    if (failedValidityTests <= MAX_LOGGED_FAILED_VALIDITY_TESTS)
                        failedValidityTests++;
                }
                else
                    failedValidityTests = 0;
            }

            // Every match of WeightFormat in the text is parsed in turn; iResult keeps the last
            // parsed one, which becomes the display value.
            Match weightMatch = config.Format.WeightFormat.Match(readData);
            bool standStillPerformed = false;

            while (weightMatch.Success)
            {
                #region PARSING INPUT
                bool isNegative = false;
                string strWeightMatch = weightMatch.ToString();
                decimal dResult;

                // WeightSubstring1 is a start offset applied only when the match is longer than
                // it; WeightSubstring2 is a length used only when positive and it fits. Example: a
                // 10-character match with 2 and 6 keeps characters 2 to 7; with a length of 9 it
                // keeps everything from index 2.
                if (config.Format.WeightSubstring1 > 0)
                    if (strWeightMatch.Length > config.Format.WeightSubstring1)
                    {
                        if ((config.Format.WeightSubstring2 > 0) && (config.Format.WeightSubstring2 <= (strWeightMatch.Length - config.Format.WeightSubstring1)))
                            strWeightMatch = strWeightMatch.Substring(config.Format.WeightSubstring1, config.Format.WeightSubstring2);
                        else
                            strWeightMatch = strWeightMatch.Substring(config.Format.WeightSubstring1);
                    }


                // Every "-" is stripped and the sign is reapplied after flooring, so "-12.5" gives
                // 12.5, then 12, then -12: negative fractions are truncated toward zero.
                if (strWeightMatch.Contains("-"))
                {
                    strWeightMatch = strWeightMatch.Replace("-", "");
                    isNegative = true;
                }

                // The number is parsed in the current culture, so the decimal separator follows
                // the system locale; the styles are those of double.TryParse.
                if (decimal.TryParse(strWeightMatch, System.Globalization.NumberStyles.Float | System.Globalization.NumberStyles.AllowThousands, null, out dResult))
                {
                    // Tons become kilograms, e.g. 1.25 becomes 1250.
                    if (config.Format.MeasureUnit == MeasureUnits.tons)
                        dResult *= 1000;

                    // A fractional kilogram after conversion sets divideError and is logged at
                    // most 3 times in a row; a whole value resets the count. Example: 1.2345 tons
                    // gives 1234.5 kg, remains 0.5, and 1234 is used.
                    decimal remains = dResult - Math.Floor(dResult);
                    if (remains > 0)
                    {
                        errorState = ErrorCodes.divideError;
                        if (remainders < MAX_LOGGED_REMAINDERS)
                        {
                            logFile.LogEvent(string.Format("Zbytek váhy po převodu z měrné jednotky X na celé kg: {0}. Zkontrolujte, zda hodnota MeasureUnit v sekci [Format] odpovídá hodnotě na displeji.", remains), EventLogEntryType.Warning);
                            remainders++;
                        }
                    }
                    else
                        remainders = 0;

                    // A magnitude beyond the Int32 range makes Convert.ToInt32 throw
                    // OverflowException, which this method does not catch.
                    iResult = Convert.ToInt32(Math.Floor(dResult));

                    if (isNegative)
                        iResult = -iResult;

                    standStillPerformed = true;

                    // Invalid messages are parsed for display only; just valid ones feed the
                    // standstill batch.
                    if (isValid)
                    {
                        weightReadBuffer.Push(iResult);
                    }
                }
                #endregion

                weightMatch = weightMatch.NextMatch();
            }

            // Nothing parsed: the display value is zeroed after more than 5 consecutive failures,
            // and logging follows the window set by the read-failure constants.
            if (!standStillPerformed)
            {
                errorState = ErrorCodes.weightFormatDecodeError;
                if (failedReads > MIN_LOGGED_FAILED_READS)
                    weightCurrentDisplayValue = 0;

                if (failedReads == MAX_LOGGED_FAILED_READS)
                {
                    logFile.LogEvent("Počet chyb dekódování formátu váhy  překročil číslo " + MAX_LOGGED_FAILED_READS.ToString() + ".\nDalší následné chyby již nebudou zaznamenány.\nData: " + readData, EventLogEntryType.Warning);
                }
                else
                {
                    if ((failedReads < MAX_LOGGED_FAILED_READS) && (failedReads >= MIN_LOGGED_FAILED_READS))
                    {
                        logFile.LogEvent("Opakovaná chyba při dekódování formátu váhy.\nZkontrolujte hodnotu WeightFormat v sekci [Format].\nData: " + readData, EventLogEntryType.Error);
                    }
                }

                if (failedReads <= MAX_LOGGED_FAILED_READS)
                    failedReads++;
            }
            else
            {
                failedReads = 0;

                // weightLastProcessedTime starts at DateTime's default, so the first batch is
                // evaluated at once; later batches are evaluated at most once per Output.TimeSpan
                // milliseconds, and readings accumulate in the stack meanwhile.
                TimeSpan _elapsed = DateTime.Now.Subtract(weightLastProcessedTime);

                if ((weightReadBuffer.Count > 0)
                    &&
                    (_elapsed.TotalMilliseconds > config.Output.TimeSpan))
                {
                    #region PROCESSING BUFFERED DATA
                    // The batch counts as unstable until the range check below accepts it.
                    errorState = ErrorCodes.weightNotStable;

                    int _weightMin = 0;
                    int _weightMax = 0;
                    string fileOutText = null;
                    int _weightRange = Tools.GetValuesRange(weightReadBuffer, ref _weightMin, ref _weightMax);
                    // Absolute distance between the previous display value and the batch minimum,
                    // used only for small weights.
                    int _readDiff = weightCurrentDisplayValue - _weightMin;

                    if (_readDiff < 0)
                        _readDiff *= -1;

                    // A batch is accepted when its range is below MaximumAcceptableWeightRange.
                    // When the maximum is at most 3 (the MAX_LOGGED_REMAINDERS value), the
                    // previous display value must also lie within that limit of the minimum.
                    // Example: limit 5, maximum 3, minimum 2, previous display 10 gives readDiff
                    // 8, which rejects the batch.
                    if (((_weightMax > MAX_LOGGED_REMAINDERS) && (config.Output.MaximumAcceptableWeightRange > _weightRange))
                        ||
                        ((_weightMax <= MAX_LOGGED_REMAINDERS) && (config.Output.MaximumAcceptableWeightRange > _weightRange)
                        && config.Output.MaximumAcceptableWeightRange > _readDiff))
                    {
                        errorState = ErrorCodes.ok;

                        _elapsed = DateTime.Now.Subtract(weightLastCommunicatedTime);

                        // Readings below MinimumMeasureableValue are treated as 0; the batch
                        // minimum is what gets sent and stored.
                        if (_weightMin < config.Output.MinimumMeasureableValue)
                            _weightMin = 0;

                        // Sending is skipped only when the value equals the last one sent, the
                        // file output is not reset, and MinimumSendTimeSpan is either off or not
                        // yet elapsed. Example: with 2000 ms an unchanged value is re-sent once
                        // 2000 ms have passed; with 0 it is not re-sent until fileOutput.IsReset
                        // is true.
                        if (!((_weightMin == weightLastCommunicatedValue)
                            &&
                            ((config.Output.MinimumSendTimeSpan <= 0)
                                ||
                             (_elapsed.TotalMilliseconds < config.Output.MinimumSendTimeSpan)
                            )
                            &&
                            (!fileOutput.IsReset)
                            ))
                        {
                            fileOutput.SetLastValue(_weightMin, ref fileOutText);
                            netOutput.SendUDP(_weightMin.ToString());
                            if (logFile.logLevel == LogLevel.all)
                                logFile.Log(string.Format("STANDSTILL{0}: {1}, FILEOUT:{2}", comport.PortName, _weightMin, fileOutText));

                            weightLastCommunicatedTime = DateTime.Now;
                            weightLastCommunicatedValue = _weightMin;
                        }

                        // The standstill value always follows the new minimum, but a history pair
                        // is added only when the change reaches HistoryMinimumDelta or the history
                        // is empty. Example: delta 5, 100 then 103 updates the value without a new
                        // entry.
                        if (_weightMin != weightCurrentStandStillValue)
                        {
                            _readDiff = weightCurrentStandStillValue - _weightMin;
                            if (_readDiff < 0)
                                _readDiff *= -1;

                            weightCurrentStandStillValue = _weightMin;
                            weightFirstStandStillTime = DateTime.Now;

                            if (!((_readDiff < config.Output.HistoryMinimumDelta) && (weightHistory.Count != 0)))
                            {
                                weightHistory.Enqueue(weightFirstStandStillTime);
                                weightHistory.Enqueue(weightCurrentStandStillValue);

                                // The queue holds time/value pairs, so it is trimmed two items at
                                // a time to keep at most HistoryLength pairs.
                                if (weightHistory.Count > config.Output.HistoryLength * 2)
                                {
                                    weightHistory.Dequeue();
                                    weightHistory.Dequeue();
                                }
                            }
                        }

                        // Refreshed on every accepted batch, even when the value did not change.
                        weightLastStandStillTime = DateTime.Now;
                    }

                    // Cleared whether or not the batch was accepted, so each window is judged only
                    // on its own readings.
                    weightReadBuffer.Clear();
                    weightLastProcessedTime = DateTime.Now;
                    #endregion
                }

                // Also updates the read time that Timer_Elapsed uses for silence detection; an
                // undecodable message leaves both untouched.
                weightCurrentDisplayValue = iResult;
                weightLastDisplayReadTime = DateTime.Now;
            }

            return standStillPerformed;
        }


    }
}
