/*
 * Checks that the service starts and stops cleanly, using a Rig with one COMListener on a socat
 * pseudoterminal. After Start, the query port must answer ECHO and the serial line must be open.
 * After Stop, both must be released. A second test points the listener at a port that does not
 * exist and expects no answer at all. Open serial descriptors are found from outside the service:
 * readlink resolves the pty link, then find lists this process's /proc fd entries that point to
 * it.
 */
using System.Diagnostics;
using System.Net.Sockets;
using Xunit;

namespace NetWiCo.Tests
{
    /// <summary>
    /// Start a zastavení služby.
    /// </summary>
    public class ServiceTests
    {
        [Fact]
        public void StartAnswersOnQueryPortAndStopReleasesPortAndSerialLine()
        {
            using (Rig rig = new Rig(""))
            {
                rig.Start();
                Assert.StartsWith("NetWiCoEcho;1;Vaha1;", Rig.Query("ECHO"));
                // A non-empty result means this process holds the terminal open.
                Assert.NotEqual("", OpenDescriptorsOf(Rig.PortName(1)));

                rig.Service.Stop();

                // Binding 6768 throws SocketException, and so fails the test, unless Stop has
                // freed the port.
                new UdpClient(6768).Close();
                Assert.Equal("", OpenDescriptorsOf(Rig.PortName(1)));
            }
        }

        [Fact]
        public void MissingSerialPortLeavesNoListenerAndQueryPortClosed()
        {
            using (Rig rig = new Rig("[SerialPort]\nPortName=/tmp/ttyNetWiCoMissing\n"))
            {
                rig.Start();
                // Query gives null after its 1 s timeout, so nothing is listening.
                Assert.Null(Rig.Query("ECHO"));
            }
        }

        /// <summary>
        /// Popisovače souborů tohoto procesu, které vedou na pseudoterminál za odkazem link.
        /// </summary>
        private static string OpenDescriptorsOf(string link)
        {
            // Entries in /proc/<pid>/fd point to the real /dev/pts device, not to the /tmp link,
            // so the link is resolved first.
            string terminal = Run("readlink", "-f " + link).Trim();
            return Run("find", string.Format("/proc/{0}/fd -lname {1}", Process.GetCurrentProcess().Id, terminal));
        }

        private static string Run(string command, string arguments)
        {
            ProcessStartInfo info = new ProcessStartInfo(command, arguments);
            info.UseShellExecute = false;
            info.RedirectStandardOutput = true;
            using (Process process = Process.Start(info))
            {
                // Standard output is read to the end before WaitForExit, so the child never blocks
                // on a full pipe.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return output;
            }
        }
    }
}
