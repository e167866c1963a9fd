using System;
using System.Collections;
using System.Diagnostics;

namespace NetWiCoLib
{
    /// <summary>
    /// Pomocné funkce služby NetWiCo.
    /// </summary>
    public static class Tools
    {
        /// <summary>
        /// Zdroj záznamů v systémovém protokolu událostí, shodný s názvem služby.
        /// </summary>
        const string EVENT_SOURCE = "NetWiCo";

        /// <summary>
        /// Zapíše informační záznam do systémového protokolu událostí.
        /// </summary>
        public static void LogEvent(string message)
        {
            LogEvent(message, EventLogEntryType.Information);
        }

        /// <summary>
        /// Zapíše záznam daného typu do systémového protokolu událostí.
        /// </summary>
        public static void LogEvent(string message, EventLogEntryType type)
        {
            EventLog.WriteEntry(EVENT_SOURCE, message, type);
        }

        /// <summary>
        /// Vrací bajty jako dvojice šestnáctkových číslic oddělené mezerou, např. "0D 0A".
        /// </summary>
        public static string ByteArrayToHexString(byte[] bytes)
        {
            return BitConverter.ToString(bytes).Replace("-", " ");
        }

        /// <summary>
        /// Zjistí nejmenší a největší hodnotu v zásobníku celých čísel a vrací jejich rozdíl.
        /// </summary>
        public static int GetValuesRange(Stack values, ref int min, ref int max)
        {
            min = int.MaxValue;
            max = int.MinValue;

            foreach (int value in values)
            {
                min = Math.Min(min, value);
                max = Math.Max(max, value);
            }

            return max - min;
        }
    }
}
