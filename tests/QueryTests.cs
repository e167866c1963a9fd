/*
 * Sends ECHO and HISTORY queries over UDP and checks the reply text after weighings. Query returns
 * null when no reply arrives.
 */
using System.Threading;
using Xunit;

namespace NetWiCo.Tests
{
    /// <summary>
    /// Dotazy ECHO a HISTORY na UDP portu 6768.
    /// </summary>
    public class QueryTests
    {
        [Fact]
        public void EchoListsEveryListenerAndDropsQueryWithinLimit()
        {
            using (Rig rig = new Rig("", ""))
            {
                rig.Start();
                rig.Weigh(1, "ST,GS,+00123kg");
                Assert.Equal("1;123", rig.Received());

                string[] lines = Rig.Query("echo ").Split('\n');

                // Two listener lines are checked. The third part from the split is not checked.
                Assert.Equal(3, lines.Length);
                Assert.Matches("^NetWiCoEcho;1;Vaha1;[^;]+;123;[^;]+;123;0$", lines[0]);
                // Listener 2 was never weighed, so its reply fields show -1 and 0.
                Assert.Matches("^2;Vaha2;[^;]+;-1;[^;]+;0;0$", lines[1]);
                // The test expects an immediate repeat query to get no reply, and a reply again
                // after a 150 ms pause.
                Assert.Null(Rig.Query("ECHO"));
                Thread.Sleep(150);
                Assert.NotNull(Rig.Query("ECHO"));
            }
        }

        [Fact]
        public void HistoryAnswersByNetIdAndNetName()
        {
            using (Rig rig = new Rig(""))
            {
                rig.Start();
                rig.Weigh(1, "ST,GS,+00123kg");
                Assert.Equal("1;123", rig.Received());
                Thread.Sleep(300);
                rig.Weigh(1, "ST,GS,+00250kg");
                Assert.Equal("1;250", rig.Received());

                string history = Rig.Query("HISTORY 1");
                Assert.Matches("^NetWiCoHistory\n[^;\n]+;123\n[^;\n]+;250\n$", history);
                // The pauses keep each HISTORY query apart, as the ECHO test does.
                Thread.Sleep(150);
                // A NetName in lower case gives the same history as NetId 1.
                Assert.Equal(history, Rig.Query("history vaha1"));
                Thread.Sleep(150);
                Assert.Equal("NetWiCoHistory\n", Rig.Query("HISTORY nikdo"));
            }
        }
    }
}
