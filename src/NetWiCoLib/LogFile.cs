using System;
using System.Diagnostics;
using System.IO;

namespace NetWiCoLib
{
    /// <summary>
    /// Vlastní log COMListeneru, soubor "název.log" ve složce programu. Zapisuje se do něj z vlákna portu i časovače.
    /// </summary>
    public class LogFile
    {
        /// <summary>
        /// Úroveň logování, při LogLevel.none se chyby nezapisují.
        /// </summary>
        public LogLevel logLevel = LogLevel.error;

        /// <summary>
        /// Otevřený soubor logu, po zavření null.
        /// </summary>
        private StreamWriter writer;

        /// <summary>
        /// Zámek pro zápis z více vláken.
        /// </summary>
        private readonly object writeLock = new object();

        /// <summary>
        /// Otevře log pro připisování.
        /// </summary>
        /// <param name="name">Název logu bez přípony.</param>
        public LogFile(string name)
        {
            writer = new StreamWriter(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, name + ".log"), true);
            writer.AutoFlush = true;
        }

        /// <summary>
        /// Zapíše řádek s časem.
        /// </summary>
        public void Log(string message)
        {
            lock (writeLock)
            {
                if (writer != null)
                    writer.WriteLine("{0:dd.MM.yyyy HH:mm:ss.fff} {1}", DateTime.Now, message);
            }
        }

        /// <summary>
        /// Zapíše řádek s časem a typem události, pokud logování není vypnuto.
        /// </summary>
        public void LogEvent(string message, EventLogEntryType type)
        {
            if (logLevel != LogLevel.none)
                Log(string.Format("{0}: {1}", type, message));
        }

        /// <summary>
        /// Zavře soubor logu.
        /// </summary>
        public void Close()
        {
            lock (writeLock)
            {
                if (writer != null)
                    writer.Close();
                writer = null;
            }
        }
    }
}
