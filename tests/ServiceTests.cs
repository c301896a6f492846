using System;
using System.Configuration.Install;
using System.ComponentModel;
using System.Linq;
using System.ServiceProcess;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace Synolio.NexusModbus.Tests
{
    [Collection("Singletons")]
    public class ServiceTests
    {
        /// <summary>
        /// Calls OnStart and OnStop as the service control manager does.
        /// </summary>
        private sealed class ControlledService : MainService
        {
            public void Begin()
            {
                OnStart(new string[0]);
            }

            public void End()
            {
                OnStop();
            }
        }

        [Fact]
        public void OnStartCopiesTheMetersCounterIntoTheRegistersAndOnStopEndsBoth()
        {
            using (new Meter(0x0001000200030004))
            {
                ControlledService service = new ControlledService();
                service.Begin();
                try
                {
                    Assert.True(Support.WaitFor(() => ModbusServer.Instance.Registers.SequenceEqual(new ushort[] { 1, 2, 3, 4 })));
                    Assert.Equal(new ushort[] { 1, 2, 3, 4 }, Support.ReadServer());
                }
                finally
                {
                    service.End();
                }

                Assert.False(ModbusServer.Instance.IsRunning);
                Assert.Null(Support.ReadServer());
                string[] log = Support.LogMessages();
                Assert.Contains(log, m => m.StartsWith("Modbus and Nexus Client Started"));
                Assert.Contains(log, m => m.StartsWith("Modbus and Nexus Client Stopped"));
            }
        }

        [Fact]
        public void WithDebugFormBothRunBehindTheMessageBoxUntilItIsClicked()
        {
            using (new Meter(0x0005000600070008))
            {
                Exception failure = null;
                Thread program = new Thread(() =>
                {
                    try
                    {
                        typeof(MainService).Assembly.EntryPoint.Invoke(null, null);
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                });
                program.Start();

                Assert.True(Support.WaitFor(() => new ushort[] { 5, 6, 7, 8 }.SequenceEqual(Support.ReadServer() ?? new ushort[0])));
                Form box = null;
                Assert.True(Support.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null));
                box.Invoke((Action)(() => box.AcceptButton.PerformClick()));

                Assert.True(program.Join(10000));
                Assert.Null(failure);
                Assert.False(ModbusServer.Instance.IsRunning);
                Assert.Null(Support.ReadServer());
            }
        }

        [Fact]
        public void InstallutilFindsTheInstallerOfAnAutomaticLocalSystemService()
        {
            Type type = typeof(MainService).Assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            Installer installer = (Installer)Activator.CreateInstance(type);

            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("SynolioNexusModbus", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
