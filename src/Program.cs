/*
 * Creates the NetWiCo service instance and hands it to ServiceBase.Run as the process entry point.
 */
using System.ServiceProcess;
using System.Net.Sockets;
namespace NetWiCo
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
			{ 
					new NetWiCo()
			};
            ServiceBase.Run(ServicesToRun);
            
        }
    }
}
