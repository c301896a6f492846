/*
 * Chooses how to run. When the debugForm setting is true, it starts the server and client
 * in-process and stops them, client first, once the message box is dismissed. Otherwise it hands
 * MainService to the service controller.
 */
using System.ServiceProcess;
using System.Windows.Forms;
namespace Synolio.NexusModbus
{
    static class Program
    {
        /// <summary>
        /// The main entry point for the application.
        /// </summary>
        static void Main()
        {
            if (Helper.DebugForm)
            {
                ModbusServer.Instance.Start();
                NexusClient.Instance.Start();
                MessageBox.Show("System is running, click stop to end its execution");
                NexusClient.Instance.Stop();
                ModbusServer.Instance.Stop();
            }
            else
            {
                ServiceBase[] servicesToRun = new ServiceBase[] { new MainService() };
                ServiceBase.Run(servicesToRun);
            }
        }
    }
}
