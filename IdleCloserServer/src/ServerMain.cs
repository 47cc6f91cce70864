using System;
using System.Linq;
using System.ServiceProcess;
using IdleCloser.Common;

namespace IdleCloser.Server
{
	internal class ServerMain
	{
		static void Main(string[] args)
		{
			// /S runs as a Windows service. /R records first use and exits with 0 on success or 1
			// on failure. Otherwise the server runs in the console.
			if (args.Contains("/S")) {
				ServiceBase.Run(new ServerService());
			} else {
				if (args.Contains("/R")) {
					// Used in installation script to mark the application first usage time
					Environment.Exit(ActivationDataStorage.WriteFirstUsage() ? 0 : 1);
				}
				
				Runnable.RunForever(new ConsoleLogger(), x => new Server(x));
			}
		}
	}
}
