/*
 * Runs the program three ways: the built executable under mono-service with a fake meter, its
 * entry point in-process where it shows a message box, and its installer class through reflection.
 * Each checks what a master reads, how the program ends, or how the service installs.
 */
using System;
using System.ComponentModel;
using System.Configuration;
using System.Configuration.Install;
using System.Diagnostics;
using System.IO;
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
        /// The built program with its shipped settings, under mono-service, which stands in for the
        /// service control manager: SIGTERM asks it to stop the service. A thread's unhandled
        /// exception ends that process, while the test host only swallows it.
        /// </summary>
        [Fact]
        public void AsAServiceItServesTheMetersCounterAndLivesThroughTheStop()
        {
            string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Synolio.NexusModbus.exe");
            // Ports come from the executable's own shipped settings, not the test's, since the
            // service process reads those.
            KeyValueConfigurationCollection settings = ConfigurationManager.OpenExeConfiguration(exe).AppSettings.Settings;
            int modbusPort = int.Parse(settings["ModbusPort"].Value);

            // Meter's constructor touches Support first, so its static constructor has set
            // MONO_EVENTLOG_TYPE, which the child inherits; the service then logs into the folder
            // LogMessages reads below.
            using (new Meter(0x0001000200030004, int.Parse(settings["nexusLoggerPort"].Value)))
            {
                // --no-daemon keeps mono-service in the foreground as this child process, and a
                // fresh lock file path keeps runs apart.
                ProcessStartInfo start = new ProcessStartInfo("mono-service", string.Format("--no-daemon -l:{0}.lock \"{1}\"", Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString()), exe));
                start.UseShellExecute = false;
                start.RedirectStandardError = true;
                using (Process service = Process.Start(start))
                {
                    try
                    {
                        // 0x0001000200030004 is served as words 1, 2, 3, 4; a failed read counts
                        // as an empty array, so the wait goes on.
                        Assert.True(Support.WaitFor(() => new ushort[] { 1, 2, 3, 4 }.SequenceEqual(Support.ReadServer(modbusPort) ?? new ushort[0])));
                        // SIGTERM makes mono-service stop the service, which must then exit within
                        // ten seconds.
                        Process.Start("kill", "-TERM " + service.Id).WaitForExit();
                        Assert.True(service.WaitForExit(10000));
                        // No unhandled-exception report means no thread failed during the stop.
                        Assert.DoesNotContain("Unhandled", service.StandardError.ReadToEnd());
                    }
                    finally
                    {
                        if (!service.HasExited)
                            service.Kill();
                    }
                }
            }

            string[] log = Support.LogMessages();
            Assert.Contains(log, m => m.StartsWith("Modbus and Nexus Client Started"));
            Assert.Contains(log, m => m.StartsWith("Modbus and Nexus Client Stopped"));
        }

        [Fact]
        public void WithDebugFormBothRunBehindTheMessageBoxUntilItIsClicked()
        {
            using (new Meter(0x0005000600070008, Support.NexusPort))
            {
                Exception failure = null;
                Thread program = new Thread(() =>
                {
                    try
                    {
                        // Runs on its own thread because the entry point blocks on the message box
                        // until it is clicked.
                        typeof(MainService).Assembly.EntryPoint.Invoke(null, null);
                    }
                    catch (Exception e)
                    {
                        failure = e;
                    }
                });
                program.Start();

                Assert.True(Support.WaitFor(() => new ushort[] { 5, 6, 7, 8 }.SequenceEqual(Support.ReadServer(Support.ModbusPort) ?? new ushort[0])));
                Form box = null;
                Assert.True(Support.WaitFor(() => (box = Application.OpenForms.Cast<Form>().FirstOrDefault()) != null));
                // The click must run on the form's own thread, hence Invoke.
                box.Invoke((Action)(() => box.AcceptButton.PerformClick()));

                Assert.True(program.Join(10000));
                Assert.Null(failure);
                // Once the click lets the entry point return, the server has stopped and no master
                // can read.
                Assert.False(ModbusServer.Instance.IsRunning);
                Assert.Null(Support.ReadServer(Support.ModbusPort));
            }
        }

        [Fact]
        public void InstallutilFindsTheInstallerOfAnAutomaticLocalSystemService()
        {
            // Single fails the test unless exactly one type carries RunInstaller(true), the one
            // installutil would use.
            Type type = typeof(MainService).Assembly.GetTypes().Single(t => t.GetCustomAttributes(typeof(RunInstallerAttribute), false).Cast<RunInstallerAttribute>().Any(a => a.RunInstaller));
            Installer installer = (Installer)Activator.CreateInstance(type);

            ServiceInstaller service = installer.Installers.OfType<ServiceInstaller>().Single();
            Assert.Equal("SynolioNexusModbus", service.ServiceName);
            Assert.Equal(ServiceStartMode.Automatic, service.StartType);
            Assert.Equal(ServiceAccount.LocalSystem, installer.Installers.OfType<ServiceProcessInstaller>().Single().Account);
        }
    }
}
