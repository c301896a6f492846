using System.Diagnostics;
using System.ServiceProcess;

namespace Synolio.NexusModbus
{
    public partial class MainService : ServiceBase
    {
        public MainService()
        {
            InitializeComponent();
        }

        protected override void OnStart(string[] args)
        {
            // The server starts first; until its thread creates the data store, the client's
            // register writes are dropped.
            ModbusServer.Instance.Start();
            NexusClient.Instance.Start();

            Helper.WriteToLog("Modbus and Nexus Client Started", EventLogEntryType.Information);
        }

        protected override void OnStop()
        {
            // The client stops first so that no writes reach a server being shut down.
            NexusClient.Instance.Stop();
            ModbusServer.Instance.Stop();

            Helper.WriteToLog("Modbus and Nexus Client Stopped", EventLogEntryType.Information);
        }
    }
}
