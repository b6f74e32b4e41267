/*
 * Registers the program as a Windows service named TunerFreeMCEService that starts automatically
 * under the LocalSystem account, and starts it as soon as installation is committed.
 */
using System.Collections;
using System.Configuration.Install;
using System.ServiceProcess;
using System.ComponentModel;

namespace TunerFreeMCEService
{
	[RunInstaller(true)]
	public class ProjectInstaller : Installer
	{
		public ProjectInstaller()
		{
			ServiceInstaller serviceInstaller = new ServiceInstaller();

			serviceInstaller.ServiceName = "TunerFreeMCEService";
			serviceInstaller.DisplayName = "TunerFreeMCE Service";
			serviceInstaller.StartType   = ServiceStartMode.Automatic;
            
			Installers.Add(serviceInstaller);

			ServiceProcessInstaller processInstaller = 
				new ServiceProcessInstaller();
			processInstaller.Account     = ServiceAccount.LocalSystem;
			Installers.Add(processInstaller);
		}

		protected override void OnCommitted(IDictionary savedState)
		{
			// Runs only after the install commits, when the service exists; the name must match
			// the ServiceName set above.
			using (ServiceController sc = new ServiceController("TunerFreeMCEService"))
				sc.Start();
		}
	}
}
