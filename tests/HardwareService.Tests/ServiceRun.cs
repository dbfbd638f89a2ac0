using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Remoting.Channels;
using System.Runtime.Remoting.Channels.Ipc;
using System.Text.RegularExpressions;
using System.Threading;
using Torrimex.HService;
using Torrimex.ServiceHost;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Torrimex.Tests
{
    /// <summary>
    /// The built service started as the stand-in host starts it, in an AppDomain of its own, with
    /// a copy of its config that logs to a file of the run's own and may change settings. Both
    /// keypads are attached at the start and the M16 answers firmware 2.14 on a Mako board.
    /// </summary>
    public class ServiceRun : IDisposable
    {
        public static readonly string Folder = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string ServiceExe = Path.Combine(Folder, "HardwareService.exe");
        private readonly string mLogFile;
        public readonly ServiceRunner Runner;

        [DllImport("user32.dll")]
        private static extern int SystemParametersInfo(int action, int uiParam, out int pvParam, int winIni);

        static ServiceRun()
        {
            ChannelServices.RegisterChannel(new IpcClientChannel(), false);
            Environment.SetEnvironmentVariable("M16_DEVICES", Path.Combine(Folder, "m16-devices.txt"));
            Environment.SetEnvironmentVariable("M16_FIRMWARE", "2.14");
            Environment.SetEnvironmentVariable("M16_BOARD", "Mako");
        }

        /// <summary>
        /// Starts the service; settings are pairs of appSettings key and value.
        /// </summary>
        public ServiceRun(string name, params string[] settings)
        {
            SetDevices("1617 4001", "1617 4002");
            mLogFile = Path.Combine(Folder, name + ".log");
            File.Delete(mLogFile);
            string config = File.ReadAllText(ServiceExe + ".config").Replace("\"HardwareService.log\"", "\"" + mLogFile + "\"");
            for (int i = 0; i < settings.Length; i += 2)
            {
                config = Regex.Replace(config, "key=\"" + settings[i] + "\" value=\"[^\"]*\"",
                                       "key=\"" + settings[i] + "\" value=\"" + settings[i + 1] + "\"");
            }
            string configFile = Path.Combine(Folder, name + ".config");
            File.WriteAllText(configFile, config);
            Runner = ServiceRunner.Create(ServiceExe, configFile);
            Runner.Start(ServiceExe);
        }

        public MainService Service
        {
            get { return (MainService)Runner.Service; }
        }

        public string Log()
        {
            using (StreamReader reader = new StreamReader(new FileStream(mLogFile, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public static T Client<T>(string name)
        {
            return (T)Activator.GetObject(typeof(T), "ipc://HardwareService/" + name + ".rem");
        }

        public static void SetDevices(params string[] devices)
        {
            File.WriteAllLines(Path.Combine(Folder, "m16-devices.txt"), devices);
        }

        /// <summary>
        /// The foreground lock timeout as the Windows stand-in holds it.
        /// </summary>
        public static int ForegroundLockTimeout()
        {
            int timeout;
            SystemParametersInfo(0x2000, 0, out timeout, 0);
            return timeout;
        }

        public static void WaitFor(Func<bool> condition)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition() && watch.ElapsedMilliseconds < 10000)
            {
                Thread.Sleep(100);
            }
        }

        public void Dispose()
        {
            Runner.Stop();
        }
    }
}
