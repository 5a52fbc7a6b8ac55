/*
 * Registers the service with Windows at install time, so it runs under the LocalSystem account and
 * starts automatically at boot.
 */
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

[RunInstaller(true)]
public class ProjectInstaller : Installer
{
    private ServiceProcessInstaller processInstaller;
    private ServiceInstaller serviceInstaller;

    public ProjectInstaller()
    {
        processInstaller = new ServiceProcessInstaller();
        serviceInstaller = new ServiceInstaller();

        processInstaller.Account = ServiceAccount.LocalSystem;
        serviceInstaller.ServiceName = "SameSeriesVoucherProcessor";
        serviceInstaller.DisplayName = "SameSeriesVoucherProcessor";
        serviceInstaller.StartType = ServiceStartMode.Automatic;

        // Both installers are added because each sets different settings: the process installer
        // holds the account, and the service installer holds the name and start mode.
        Installers.Add(processInstaller);
        Installers.Add(serviceInstaller);
    }
}
