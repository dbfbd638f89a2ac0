// Stand-in for the Windows service control manager, and for the window messages that Windows
// sends, which mono-service does not deliver. It runs a built service in-process as the control
// manager does (an AppDomain with the service's own config, OnStart, then OnStop) and takes lines
// on stdin: a code 128-255 goes to OnCustomCommand; "power" sends WM_POWERBROADCAST
// (PBT_APMQUERYSUSPEND) to the service's window and prints the window's answer; "devicechange"
// sends WM_DEVICECHANGE (DBT_DEVNODES_CHANGED); "stop" or the end of input stops the service.
//
// Usage: mono ServiceHost.exe <service exe>
using System;
using System.IO;
using System.Reflection;
using System.ServiceProcess;
using System.Windows.Forms;

namespace Torrimex.ServiceHost
{
    /// <summary>
    /// Runs a service in the AppDomain that it is created in.
    /// </summary>
    public class ServiceRunner : MarshalByRefObject
    {
        public const int WM_POWERBROADCAST = 0x0218;
        public const int PBT_APMQUERYSUSPEND = 0;
        public const int WM_DEVICECHANGE = 0x0219;
        public const int DBT_DEVNODES_CHANGED = 7;
        private ServiceBase mService;

        /// <summary>
        /// Makes a runner in a new AppDomain whose config is the given file.
        /// </summary>
        public static ServiceRunner Create(string serviceExe, string configurationFile)
        {
            AppDomainSetup setup = new AppDomainSetup();
            setup.ApplicationBase = Path.GetDirectoryName(Path.GetFullPath(serviceExe));
            setup.ConfigurationFile = configurationFile;
            AppDomain domain = AppDomain.CreateDomain(Path.GetFileName(serviceExe), null, setup);
            return (ServiceRunner)domain.CreateInstanceFromAndUnwrap(typeof(ServiceRunner).Assembly.Location,
                                                                     typeof(ServiceRunner).FullName);
        }

        public ServiceBase Service
        {
            get { return mService; }
        }

        public void Start(string serviceExe)
        {
            foreach (Type type in Assembly.LoadFrom(serviceExe).GetTypes())
            {
                if (type.IsSubclassOf(typeof(ServiceBase)))
                {
                    mService = (ServiceBase)Activator.CreateInstance(type);
                }
            }
            Call("OnStart", new object[] { new string[0] });
        }

        public void Command(int code)
        {
            Call("OnCustomCommand", code);
        }

        public void Stop()
        {
            Call("OnStop");
        }

        /// <summary>
        /// Sends a message to the service's window through Mono's XplatUI and returns its answer.
        /// </summary>
        public long SendMessage(int msg, int wParam)
        {
            Form form = (Form)mService.GetType().GetProperty("MainForm").GetValue(mService, null);
            Assembly forms = typeof(Form).Assembly;
            Type msgType = forms.GetType("System.Windows.Forms.Msg");
            MethodInfo send = forms.GetType("System.Windows.Forms.XplatUI").GetMethod("SendMessage",
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic, null,
                new Type[] { typeof(IntPtr), msgType, typeof(IntPtr), typeof(IntPtr) }, null);
            // XplatUI answers only on the window's own thread; from any other it returns zero.
            object answer = form.Invoke(new Func<object>(delegate
            {
                return send.Invoke(null, new object[] { form.Handle, Enum.ToObject(msgType, msg),
                                                        new IntPtr(wParam), IntPtr.Zero });
            }));
            return ((IntPtr)answer).ToInt64();
        }

        private void Call(string method, params object[] args)
        {
            mService.GetType().GetMethod(method, BindingFlags.Instance | BindingFlags.NonPublic)
                    .Invoke(mService, args);
        }
    }

    public static class Program
    {
        public static void Main(string[] args)
        {
            string serviceExe = Path.GetFullPath(args[0]);
            ServiceRunner runner = ServiceRunner.Create(serviceExe, serviceExe + ".config");
            runner.Start(serviceExe);
            Console.WriteLine("Started");
            string line;
            int code;
            while ((line = Console.ReadLine()) != null && line != "stop")
            {
                if (line == "power")
                {
                    long answer = runner.SendMessage(ServiceRunner.WM_POWERBROADCAST, ServiceRunner.PBT_APMQUERYSUSPEND);
                    Console.WriteLine("0x{0:X8}", answer);
                }
                else if (line == "devicechange")
                {
                    runner.SendMessage(ServiceRunner.WM_DEVICECHANGE, ServiceRunner.DBT_DEVNODES_CHANGED);
                }
                else if (int.TryParse(line, out code) && code >= 128 && code <= 255)
                {
                    runner.Command(code);
                }
                else
                {
                    Console.WriteLine("Unknown: " + line);
                }
            }
            runner.Stop();
            Console.WriteLine("Stopped");
        }
    }
}
