/*
 * Drives weighing end to end through a Rig with one listener. Lines written to the scale pty are
 * matched by the template's WeightFormat and ValidityTest. Accepted readings reach the back-end as
 * NetId;kilograms, and they also appear in vaha1.txt and Vaha1.log. Other tests cover tons and
 * rejected readings. The last test uses FileOutput directly, with no service running.
 */
using System;
using System.Globalization;
using System.IO;
using NetWiCoLib;
using Xunit;

namespace NetWiCo.Tests
{
    /// <summary>
    /// Vážení: od řádku z váhy přes vyhodnocení ustálení po UDP back-end, výstupní soubor a log.
    /// </summary>
    public class WeighingTests
    {
        [Fact]
        public void StableWeightGoesToServerOutputFileAndLog()
        {
            using (Rig rig = new Rig(""))
            {
                rig.Start();
                // Tři řádky jedním zápisem se vyhodnotí společně jako ustálená váha.
                rig.Weigh(1, "ST,GS,+00123kg\r\nST,GS,+00123kg\r\nST,GS,+00123kg");

                Assert.Equal("1;123", rig.Received());
                // The first line holds the local time as dd.MM.yyyy HH:mm:ss, then a semicolon and
                // the weight.
                string[] line = File.ReadAllLines(Path.Combine(Rig.Dir, "vaha1.txt"))[0].Split(';');
                Assert.Equal("123", line[1]);
                DateTime written = DateTime.ParseExact(line[0], "dd.MM.yyyy HH:mm:ss", CultureInfo.InvariantCulture);
                Assert.True(Math.Abs((DateTime.Now - written).TotalSeconds) < 5);

                // Pauses longer than the template's TimeSpan=200 before the next reading.
                System.Threading.Thread.Sleep(300);
                rig.Weigh(1, "ST,GS,+00250kg");
                Assert.Equal("1;250", rig.Received());

                // The log is read after Stop. It must hold the raw line prefixed with the port
                // path and the STANDSTILL entry for 250.
                rig.Service.Stop();
                string log = File.ReadAllText(Path.Combine(Rig.Dir, "Vaha1.log"));
                Assert.Contains("/tmp/ttyNetWiCoTest1: ST,GS,+00123kg", log);
                Assert.Contains("STANDSTILL/tmp/ttyNetWiCoTest1: 250", log);
            }
        }

        [Fact]
        public void TonsAreSentAsKilograms()
        {
            using (Rig rig = new Rig("[Format]\nWeightFormat=[+-][\\d.]+(?=t)\nMeasureUnit=tons\n"))
            {
                rig.Start();
                rig.Weigh(1, "ST,GS,+1.250t");

                Assert.Equal("1;1250", rig.Received());

                // 1.001 * 1000 vyjde ve dvojité přesnosti těsně pod 1001.
                System.Threading.Thread.Sleep(300);
                rig.Weigh(1, "ST,GS,+1.001t");
                // Expecting 1001 and not 1000 means the conversion must not truncate.
                Assert.Equal("1;1001", rig.Received());
            }
        }

        [Fact]
        public void InvalidUnstableAndSmallWeightsFollowTheRules()
        {
            using (Rig rig = new Rig(""))
            {
                rig.Start();
                // Řádek bez ST neprojde ValidityTest, 5 kg je pod MinimumMeasureableValue.
                rig.Weigh(1, "US,GS,+00123kg");
                System.Threading.Thread.Sleep(100);
                rig.Weigh(1, "ST,GS,+00005kg");
                // The small weight reaches the back-end as 0 and is not dropped.
                Assert.Equal("1;0", rig.Received());

                // Rozptyl 100 kg je větší než MaximumAcceptableWeightRange.
                System.Threading.Thread.Sleep(300);
                rig.Weigh(1, "ST,GS,+00500kg\r\nST,GS,+00600kg");
                System.Threading.Thread.Sleep(300);
                rig.Weigh(1, "ST,GS,+00300kg");
                // The scattered 500/600 group sends nothing, so the next datagram is 300.
                Assert.Equal("1;300", rig.Received());
            }
        }

        [Fact]
        public void ResetEmptiesOnlyItsOwnLineOfSharedFile()
        {
            Rig.ClearFiles();
            // Two outputs share vaha0.txt. Reset empties only the first output's line, and the
            // second line keeps the last text, ending ;200.
            FileOutput first = new FileOutput(2, 0);
            FileOutput second = new FileOutput(2, 1);
            first.FileSend = second.FileSend = true;
            first.FileName = second.FileName = "vaha0.txt";
            string text = null;

            first.SetLastValue(100, ref text);
            second.SetLastValue(200, ref text);
            first.Reset();

            string[] lines = File.ReadAllLines(Path.Combine(Rig.Dir, "vaha0.txt"));
            Assert.Equal(2, lines.Length);
            Assert.Equal("", lines[0]);
            Assert.Equal(text, lines[1]);
            Assert.EndsWith(";200", text);
            Assert.True(first.IsReset);
            Rig.ClearFiles();
        }
    }
}
