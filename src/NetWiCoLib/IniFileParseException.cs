using System;

namespace NetWiCoLib
{
    /// <summary>
    /// Výjimka, která je vyvolaná v případě, že konfigurační .ini soubor nelze přečíst.
    /// </summary>
    public class IniFileParseException : Exception
    {
        /// <summary>
        /// Nese název souboru, číslo řádku, klíč a popis chyby.
        /// </summary>
        public IniFileParseException(string fileName, int line, string key, string msg)
            : base(string.Format("Chyba v konfiguračním souboru {0} na řádku {1}, klíč {2}. {3}.", fileName, line, key, msg)) { ; }
    }
}
