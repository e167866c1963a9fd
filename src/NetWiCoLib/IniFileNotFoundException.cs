using System;

namespace NetWiCoLib
{
    /// <summary>
    /// Výjimka, která je vyvolaná v případě, že ve složce programu není žádný konfigurační .ini soubor.
    /// </summary>
    public class IniFileNotFoundException : Exception
    {
        /// <summary>
        /// Nese masku hledaných souborů a složku, ve které se hledalo.
        /// </summary>
        public IniFileNotFoundException(string mask, string directory)
            : base(string.Format("Konfigurační soubor {0} nebyl ve složce {1} nalezen.", mask, directory)) { ; }
    }
}
