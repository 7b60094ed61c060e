using System.ServiceProcess;

namespace EvteFen
{
	static class Program
	{
		/// <summary>
		/// The main entry point for the application.
		/// </summary>
		static void Main()
		{
			// Runs only under the Service Control Manager; ServiceBase.Run does not return until
			// the service stops.
			ServiceBase[] ServicesToRun = new ServiceBase[] { new LoupeService() };
			ServiceBase.Run(ServicesToRun);
		}
	}
}
