using System.ServiceProcess;

namespace SyncExcel
{
    static class Program
    {
        /// <summary>
        /// Punto de entrada principal para la aplicación.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[]
            {
                new SyncExcelService()
            };
            // Blocks until the service stops, and only works when the service control manager
            // starts the process.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
