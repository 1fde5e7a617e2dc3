using System.ServiceProcess;

namespace WCFWindowsService
{
    internal static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        private static void Main()
        {
            // Blocks until the service stops. Runs only under the service control manager.
            ServiceBase.Run(
                new ServiceBase[]
                {
                    new WcfService()
                });
        }
    }
}
