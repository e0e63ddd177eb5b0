using System.ServiceProcess;

namespace ReminderService
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] 
		    { 
			    new service() 
		    };
            // Blocks and hands control to the Service Control Manager; running the exe directly
            // does not start the timer.
            ServiceBase.Run(ServicesToRun);
        }
    }
}
