/*
 * Tests IniReader.ReadFromIniFiles with the mask "server?.ini" and the network section "Client",
 * as the service uses it. The cases cover two valid files read into two configurations, no
 * matching file, and a broken second file. IniReader adds results to Data only after every file
 * has parsed, so a failure in any file leaves Data empty.
 */
using System.IO.Ports;
using NetWiCoLib;
using Xunit;

namespace NetWiCo.Tests
{
    /// <summary>
    /// Čtení server?.ini tak, jak ho volá NetWiCo.OnStart.
    /// </summary>
    public class IniReaderTests
    {
        /// <summary>
        /// Key and value case is mixed on purpose: fields are found with BindingFlags.IgnoreCase
        /// and enums are parsed ignoring case, so "baudrate", "even" and "TONS" are accepted. The
        /// empty ValidityTest value becomes null, not a Regex.
        /// </summary>
        const string FULL = @"; každá sekce
[SerialPort]
PortName=/dev/ttyS1
baudrate=19200
StopBits=Two
Parity=even
Handshake=XOnXOff
DtrEnable=true

[Client]
NetId=7
NetName=Vaha7
ServerIpAddress=127.0.0.2
ServerUdpPort=6767

[Format]
Separator=\n
WeightFormat=\d+
ValidityTest=
MeasureUnit=TONS

[Output]
LogLevel=all
ValuesInFileIndex=1

[Timer]
Interval=1000
Action=setvalueandgetvalue
CommandGetValue=\x1BP\r
FormatTest=^ST
";

        [Fact]
        public void EveryFileGivesOneConfigurationWithConvertedValuesAndDefaults()
        {
            Rig.ClearFiles();
            Rig.WriteIni("server1.ini", FULL);
            // This file sets only NetId and the required WeightFormat, so every other member keeps
            // its class default.
            Rig.WriteIni("server2.ini", "[Client]\nNetId=8\n[Format]\nWeightFormat=\\d+\n");

            IniReader reader = new IniReader();
            reader.ReadFromIniFiles("server?.ini", "Client");

            Assert.Equal(2, reader.Data.Count);
            // Data[0] comes from server1.ini because the file names are sorted ordinal, ignoring
            // case, before reading.
            Ini ini = reader.Data[0];
            Assert.Equal("/dev/ttyS1", ini.Port.PortName);
            Assert.Equal(19200, ini.Port.BaudRate);
            Assert.Equal(8, ini.Port.DataBits);
            Assert.Equal(StopBits.Two, ini.Port.StopBits);
            Assert.Equal(Parity.Even, ini.Port.Parity);
            Assert.Equal(Handshake.XOnXOff, ini.Port.Handshake);
            Assert.True(ini.Port.DtrEnable);
            Assert.Equal(500, ini.Port.ReadTimeout);
            Assert.Equal(7, ini.Network.NetId);
            Assert.Equal("Vaha7", ini.Network.NetName);
            Assert.Equal(6767, ini.Network.ServerUdpPort);
            Assert.Equal("\n", ini.Format.Separator);
            // Assert.Matches searches anywhere in the text, so \d+ finds "00123" inside the scale
            // line.
            Assert.Matches(ini.Format.WeightFormat, "ST,GS,+00123kg");
            Assert.Null(ini.Format.ValidityTest);
            Assert.Equal(MeasureUnits.tons, ini.Format.MeasureUnit);
            Assert.Equal(LogLevel.all, ini.Output.LogLevel);
            Assert.Equal("", ini.Output.File);
            // The count stays at its default of 1 while the index is 1, so FileOutput.WriteLine
            // sizes its array as Max(1, 1 + 1) = 2 lines.
            Assert.Equal(1, ini.Output.ValuesInFileCount);
            Assert.Equal(1, ini.Output.ValuesInFileIndex);
            Assert.Equal(TimerAction.setvalueandgetvalue, ini.Timer.Action);
            // Regex.Unescape turns "\x1BP\r" into ESC, 'P' and CR, which ASCII encodes to these
            // three bytes.
            Assert.Equal(new byte[] { 0x1B, (byte)'P', (byte)'\r' }, ini.Timer.CommandGetValue);
            Assert.Empty(ini.Timer.CommandSetFormat);
            Assert.Matches(ini.Timer.FormatTest, "ST,GS");

            Assert.Equal(8, reader.Data[1].Network.NetId);
            Assert.Equal("\r\n", reader.Data[1].Format.Separator);
            Assert.Equal(TimerAction.none, reader.Data[1].Timer.Action);
            Rig.ClearFiles();
        }

        [Fact]
        public void NoFileThrowsIniFileNotFoundException()
        {
            Rig.ClearFiles();
            IniReader reader = new IniReader();

            IniFileNotFoundException ex = Assert.Throws<IniFileNotFoundException>(() => reader.ReadFromIniFiles("server?.ini", "Client"));
            Assert.Contains("server?.ini", ex.Message);
            Assert.Empty(reader.Data);
        }

        /// <summary>
        /// Each case fails differently. "rychle" fails Convert.ChangeType and is wrapped with the
        /// key. A line without '=' uses the whole line as the key. A missing WeightFormat is caught
        /// after the loop.
        /// </summary>
        [Theory]
        [InlineData("[SerialPort]\nBaudRate=rychle\n[Format]\nWeightFormat=\\d+\n", "BaudRate")]
        [InlineData("[Format]\nWeightFormat=\\d+\nSeparator\n", "Separator")]
        [InlineData("[Format]\nSeparator=\\n\n", "WeightFormat")]
        public void BrokenFileThrowsIniFileParseExceptionNamingFileAndKey(string text, string key)
        {
            Rig.ClearFiles();
            Rig.WriteIni("server1.ini", "[Format]\nWeightFormat=\\d+\n");
            Rig.WriteIni("server2.ini", text);
            IniReader reader = new IniReader();

            IniFileParseException ex = Assert.Throws<IniFileParseException>(() => reader.ReadFromIniFiles("server?.ini", "Client"));
            Assert.Contains("server2.ini", ex.Message);
            Assert.Contains(key, ex.Message);
            // server1.ini parsed, but its result was never added because server2.ini threw first.
            Assert.Empty(reader.Data);
            Rig.ClearFiles();
        }
    }
}
