using System.ServiceProcess;

namespace FrontPanelService
{
    static class Program
    {
        static void Main()
        {
            ServiceBase[] ServicesToRun;

            // To run more than one service you have to add them to
            // the array
            ServicesToRun = new ServiceBase[]
            {
                new FrontPanelService()
                };
            // Blocks until the service stops. The service control manager must launch it.
            ServiceBase.Run(ServicesToRun);
        }
    }

}
