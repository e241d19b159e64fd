using Microsoft.Win32;
using System.ServiceProcess;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Http;
using System.Runtime.Remoting.Channels.Ipc;

namespace CallaVio
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main(string[] Args)
        {
			//every service must type down to 1 function main for the SCM (Service Control Manager) to run the code.
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
            { 
                new ASLService() 

            };
            // Run blocks until every listed service stops; it only works when the SCM starts the
            // process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
