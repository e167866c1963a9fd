using System;
using System.Globalization;
using System.IO;

namespace NetWiCoLib
{
    /// <summary>
    /// Výstup poslední ustálené hodnoty váhy do souboru. Soubor má ValuesInFileCount řádků a každý COMListener zapisuje jen do svého řádku ValuesInFileIndex.
    /// </summary>
    public class FileOutput
    {
        /// <summary>
        /// Výchozí formát času, pokud není nastaven FullDateTimePattern.
        /// </summary>
        const string DEFAULT_DATE_TIME_PATTERN = "dd.MM.yyyy HH:mm:ss";

        /// <summary>
        /// Zámek společný všem výstupům, soubor může sdílet více COMListenerů.
        /// </summary>
        private static readonly object fileLock = new object();

        /// <summary>
        /// Příznak zápisu do souboru.
        /// </summary>
        public bool FileSend;

        /// <summary>
        /// Název výstupního souboru, relativní cesta vede do složky programu.
        /// </summary>
        public string FileName;

        /// <summary>
        /// Formát času, jeho FullDateTimePattern se použije pro formát "F". Při null platí výchozí formát.
        /// </summary>
        public DateTimeFormatInfo dateFormatInfo;

        /// <summary>
        /// Počet řádků souboru.
        /// </summary>
        private int valuesInFileCount;

        /// <summary>
        /// Index vlastního řádku souboru (od 0).
        /// </summary>
        private int valuesInFileIndex;

        /// <summary>
        /// Konstruktor.
        /// </summary>
        public FileOutput(int valuesInFileCount, int valuesInFileIndex)
        {
            this.valuesInFileCount = valuesInFileCount;
            this.valuesInFileIndex = valuesInFileIndex;
        }

        /// <summary>
        /// Příznak vynulování výstupu. Po vynulování se další ustálená hodnota zapíše a odešle, i když se nezměnila.
        /// </summary>
        public bool IsReset { get; private set; }

        /// <summary>
        /// Zapíše čas a hodnotu "čas;hodnota" do vlastního řádku souboru a vrací zapsaný řádek.
        /// </summary>
        public void SetLastValue(int value, ref string fileOutText)
        {
            if (FileSend)
            {
                string time = (dateFormatInfo != null) ? DateTime.Now.ToString("F", dateFormatInfo) : DateTime.Now.ToString(DEFAULT_DATE_TIME_PATTERN);
                fileOutText = string.Format("{0};{1}", time, value);
                WriteLine(fileOutText);
            }
            IsReset = false;
        }

        /// <summary>
        /// Vynuluje výstup, vlastní řádek souboru zůstane prázdný.
        /// </summary>
        public void Reset()
        {
            IsReset = true;
            if (FileSend)
                WriteLine(string.Empty);
        }

        /// <summary>
        /// Přepíše vlastní řádek souboru, ostatní řádky zachová.
        /// </summary>
        private void WriteLine(string text)
        {
            lock (fileLock)
            {
                string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName);
                string[] lines = new string[Math.Max(valuesInFileCount, valuesInFileIndex + 1)];
                string[] oldLines = File.Exists(path) ? File.ReadAllLines(path) : new string[0];

                for (int i = 0; i < lines.Length; i++)
                    lines[i] = (i < oldLines.Length) ? oldLines[i] : string.Empty;

                lines[valuesInFileIndex] = text;
                File.WriteAllLines(path, lines);
            }
        }
    }
}
