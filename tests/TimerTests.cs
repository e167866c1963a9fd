/*
 * Checks the [Timer] section, which uses a 300 ms interval. Each tick writes CommandGetValue to
 * the scale. CommandSetFormat is written once a line fails FormatTest. When data stops after a
 * weight, the service reports Err to the back-end and a status in its ECHO reply.
 */
using Xunit;

namespace NetWiCo.Tests
{
    /// <summary>
    /// Časovač: dotazování váhy a hlídání výpadku dat.
    /// </summary>
    public class TimerTests
    {
        /// <summary>
        /// The ini holds literal backslash escapes, and the asserts expect real CR LF and ESC bytes
        /// on the port.
        /// </summary>
        const string TIMER = "[Timer]\nInterval=300\nAction=setvalueandgetvalue\nCommandGetValue=READ\\r\\n\nCommandSetFormat=\\x1BFMT\\r\\n\nFormatTest=^ST,GS\n";

        [Fact]
        public void EachTickSendsGetValueAndSetFormatAfterFailedFormatTest()
        {
            using (Rig rig = new Rig(TIMER))
            {
                rig.Start();
                Assert.True(Rig.WaitFor(() => rig.Commands(1).Contains("READ\r\nREAD\r\n")));
                // No line has arrived yet, so no format command may have been sent.
                Assert.DoesNotContain("FMT", rig.Commands(1));

                rig.Weigh(1, "XX");

                // XX does not match ^ST,GS, so ESC FMT has to come right before a READ.
                Assert.True(Rig.WaitFor(() => rig.Commands(1).Contains("\x1B" + "FMT\r\nREAD\r\n")));
            }
        }

        [Fact]
        public void SilenceAfterWeightSendsErrAndEchoReportsReadTimeout()
        {
            using (Rig rig = new Rig(TIMER))
            {
                rig.Start();
                rig.Weigh(1, "ST,GS,+00123kg");
                Assert.Equal("1;123", rig.Received());

                // Received waits up to 2 s, so Err must arrive within that time after the last
                // weight.
                Assert.Equal("1;Err", rig.Received());
                Assert.EndsWith(";5\n", Rig.Query("ECHO"));
            }
        }
    }
}
