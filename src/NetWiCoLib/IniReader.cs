using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;

namespace NetWiCoLib
{
    /// <summary>
    /// Čte konfigurační .ini soubory ze složky programu, z každého souboru jednu instanci třídy "Ini".
    /// </summary>
    public class IniReader
    {
        /// <summary>
        /// Načtené konfigurace, seřazené podle názvu souboru. Po neúspěšném čtení je seznam prázdný.
        /// </summary>
        public List<Ini> Data = new List<Ini>();

        /// <summary>
        /// Načte všechny soubory odpovídající masce ze složky programu.
        /// </summary>
        /// <param name="mask">Maska názvu souborů, např. server?.ini.</param>
        /// <param name="networkSection">Název sekce se síťovými parametry.</param>
        public void ReadFromIniFiles(string mask, string networkSection)
        {
            string directory = AppDomain.CurrentDomain.BaseDirectory;
            string[] files = Directory.GetFiles(directory, mask);

            if (files.Length == 0)
                throw new IniFileNotFoundException(mask, directory);

            Array.Sort(files, StringComparer.OrdinalIgnoreCase);

            List<Ini> result = new List<Ini>();
            foreach (string file in files)
                result.Add(ReadFromIniFile(file, networkSection));

            Data.AddRange(result);
        }

        /// <summary>
        /// Načte jeden soubor. Klíče jsou názvy členů sekcí bez ohledu na velikost písmen, vynechaný klíč ponechá výchozí hodnotu.
        /// </summary>
        private Ini ReadFromIniFile(string file, string networkSection)
        {
            Ini ini = new Ini();
            Dictionary<string, object> sections = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            sections["SerialPort"] = ini.Port;
            sections[networkSection] = ini.Network;
            sections["Format"] = ini.Format;
            sections["Output"] = ini.Output;
            sections["Timer"] = ini.Timer;

            string[] lines = File.ReadAllLines(file, Encoding.Default);
            object section = null;

            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();

                if ((line.Length == 0) || line.StartsWith(";"))
                    continue;

                if (line.StartsWith("[") && line.EndsWith("]"))
                {
                    sections.TryGetValue(line.Substring(1, line.Length - 2).Trim(), out section);
                    continue;
                }

                int posOfEquals = line.IndexOf('=');
                if (posOfEquals <= 0)
                    throw new IniFileParseException(file, i + 1, line, "Řádek není ve tvaru Klíč=Hodnota ani [Sekce]");

                string key = line.Substring(0, posOfEquals).Trim();
                FieldInfo field = (section == null) ? null : section.GetType().GetField(key, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
                // Neznámé sekce a klíče se přeskakují.
                if (field == null)
                    continue;

                try
                {
                    field.SetValue(section, ConvertValue(field, line.Substring(posOfEquals + 1).Trim()));
                }
                catch (Exception ex)
                {
                    throw new IniFileParseException(file, i + 1, key, ex.Message);
                }
            }

            if (ini.Format.WeightFormat == null)
                throw new IniFileParseException(file, lines.Length, "WeightFormat", "Povinný klíč v sekci [Format] chybí");

            return ini;
        }

        /// <summary>
        /// Převede text hodnoty na typ členu sekce. Separator a příkazy se zapisují s escape sekvencemi jazyka C (\r\n, \x1B).
        /// </summary>
        private static object ConvertValue(FieldInfo field, string value)
        {
            if (field.FieldType == typeof(Regex))
                return (value.Length == 0) ? null : new Regex(value);

            if (field.FieldType == typeof(byte[]))
                return Encoding.ASCII.GetBytes(Regex.Unescape(value));

            if (field.FieldType.IsEnum)
                return Enum.Parse(field.FieldType, value, true);

            if (field.Name == "Separator")
                return Regex.Unescape(value);

            return Convert.ChangeType(value, field.FieldType, CultureInfo.InvariantCulture);
        }
    }
}
