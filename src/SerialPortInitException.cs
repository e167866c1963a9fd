using System;

namespace NetWiCo
{
    /// <summary>
    /// Výjimka, která je vyvolaná v případě, že se Serverové instanci serveru nepodaří inicializovat/otevřít COM port.
    /// </summary>
    public class SerialPortInitException : Exception
    {
        /// <summary>
        /// Message used when no port name is known.
        /// </summary>
        public SerialPortInitException()
            : base("Inicializace COM portu selhala.") { ; }

        /// <summary>
        /// Carries the port name and the inner message; the inner exception itself is not kept.
        /// </summary>
        public SerialPortInitException(string portName, string msg)
            : base(string.Format("Inicializace portu {0} selhala. {1}.", portName, msg)) { ; }
    }
}
