using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Channels;
using System.ServiceProcess;
using System.IO;
using System.Threading;
using Torrimex.Cip;
using Torrimex.HID;
using Torrimex.LoggingUtils;
using Torrimex.Navbus;
using Torrimex.NMEA;
using Torrimex.NCS;
using Torrimex.Health;
using Torrimex.OSD;
using Torrimex.USBRestart;
using Torrimex.Cip.RemotingInterfaces;
using System.Windows.Forms;
using Message = System.Windows.Forms.Message;

namespace Torrimex.HService
{
    [Obfuscation(Feature = "renaming")]
    public class MainService : ServiceBase
    {
        private const string ModuleName = "MainService";
        private Container components = null;
        private const int SPI_GETFOREGROUNDLOCKTIMEOUT = 0x2000;
        private const int SPI_SETFOREGROUNDLOCKTIMEOUT = 0x2001;
        private const int SPIF_UPDATEINIFILE = 0x01;
        private const int SPIF_SENDWININICHANGE = 0x02;
        /// <summary>
        /// The ushort base matches the 16-bit cast in the message handler.
        /// </summary>
        public enum WM_POWERBROADCAST_EVENTS
            : ushort
        {
            /// <summary>
            /// Query if application can shutdown
            /// </summary>
            PBT_APMQUERYSUSPEND = 0,
            /// <summary>
            /// Query if application can be put on standby
            /// </summary>
            PBT_APMQUERYSTANDBY = 1,
            PBT_APMQUERYSUSPENDFAILED = 2,
            PBT_APMQUERYSTANDBYFAILED = 3,
            /// <summary>
            /// Application is shutting down NOW
            /// </summary>
            PBT_APMSUSPEND = 4,
            /// <summary>
            /// Entering standby mode NOW
            /// </summary>
            PBT_APMSTANDBY = 5,
            PBT_APMRESUMECRITICAL = 6,
            PBT_APMRESUMESUSPEND = 7,
            PBT_APMRESUMESTANDBY = 8,
            PBT_APMBATTERYLOW = 9,
            PBT_APMPOWERSTATUSCHANGE = 10,
            PBT_APMOEMEVENT = 11,
            PBT_APMRESUMEAUTOMATIC = 18,
        }
        private const int WM_POWERBROADCAST = 0x0218;
        private const int BROADCAST_QUERY_DENY = 0x424D5144; // Return this value to deny a query.

        public static TraceFilter TraceFilter = new TraceFilter("MainService", "");
        private int _ForegroundWindowLockTimeout;

        [DllImport("user32.dll", CharSet = CharSet.Auto)]
        private static extern int SystemParametersInfo(int uAction, int uParam,
            IntPtr lpvParam, int fuWinIni);

        private object FastWindowsShutdownInProgressLock = new object();
        private bool _FastWindowsShutdownInProgress;
        private Form _MainForm;
        /// <summary>
        /// Set from the ApplicationLoop thread in HandleCreated; waited on by the thread running
        /// OnStart.
        /// </summary>
        private ManualResetEvent MainFormHandleCreated = new ManualResetEvent(false);
        private HidController mHIDController;
        private CipController mCIPController;
        private NavbusController mNavbusController;
        private NMEAController mNMEAController;
        private NCSController mNCSController;
        private HealthController mHealthController;
        private OsdController mOSDController;
        private USBRestartController mUSBRestartController;
        /// <summary>
        /// References returned by Marshal.
        /// </summary>
        private ObjRef mCIPControllerObjRef;
        private ObjRef mNavbusControllerObjRef;
        private ObjRef mNMEAControllerObjRef;
        private ObjRef mNCSControllerObjRef;
        private ObjRef mHealthControllerObjRef;
        private ObjRef mOSDControllerObjRef;
        private ObjRef mUSBRestartControllerObjRef;
        private Thread mApplicationLoopThread;

        public MainService()
        {
            InitializeComponent();
        }

        // The main entry point for the process
        private static void Main(string[] args)
        {
            ServiceBase[] ServicesToRun;
            ServicesToRun = new ServiceBase[] {new MainService()};
            ServiceBase.Run(ServicesToRun);
        }

        /// <summary> 
        /// Required method for Designer support - do not modify 
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "TorrimexHardwareService";
        }

        private static string CreateUrl(string uri)
        {
            return "ipc://HardwareService/" + uri;
        }
        
        /// <summary>
        /// Disconnects the published controllers so that clients can no longer reach them.
        /// Failures are collected so that one bad controller does not stop the others. Null entries
        /// belong to controllers that were never created.
        /// </summary>
        private void UnmarshalControllers()
        {
            List<Exception> exceptionList = new List<Exception>();
            MarshalByRefObject[] theControllers = new MarshalByRefObject[] { mCIPController,
                                                                             mHealthController,
                                                                             mOSDController,
                                                                             mNavbusController,
                                                                             mNCSController,
                                                                             mNMEAController,
                                                                             mUSBRestartController };
            foreach (MarshalByRefObject aCurrentController in theControllers)
            {
                try
                {
                    if (aCurrentController != null)
                        RemotingServices.Disconnect(aCurrentController);
                }
                catch (Exception ex)
                {
                    exceptionList.Add(ex);
                }
            }
            foreach (Exception ex in exceptionList)
            {
                string errorDesc = string.Format("Error while stopping Torrimex Hardware Service remoting interfaces: {0}", ex.Message);
                TraceFilter.WriteLine(TraceLevel.Warning, errorDesc);
                EventLog.WriteEntry(errorDesc, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// A single try covers all controllers, so the first failure leaves the later controllers
        /// unpublished. Clients connect using these fixed URIs.
        /// </summary>
        private void MarshalControllers()
        {
            try
            {
                if (mCIPController != null)
                {
                    mCIPControllerObjRef = RemotingServices.Marshal(mCIPController, "CipController.rem");
                }

                if (mHealthController != null)
                {
                    mHealthControllerObjRef = RemotingServices.Marshal(mHealthController, "HealthController.rem");
                }

                if (mOSDController != null)
                {
                    mOSDControllerObjRef = RemotingServices.Marshal(mOSDController, "OsdController.rem");
                }

                if (mNavbusController != null)
                {
                    mNavbusControllerObjRef = RemotingServices.Marshal(mNavbusController, "NavbusController.rem");
                }

                if (mNCSController != null)
                {
                    mNCSControllerObjRef = RemotingServices.Marshal(mNCSController, "NCSController.rem");
                }

                if (mNMEAController != null)
                {
                    mNMEAControllerObjRef = RemotingServices.Marshal(mNMEAController, "NMEAController.rem");
                }

                if (mUSBRestartController != null)
                {
                    mUSBRestartControllerObjRef = RemotingServices.Marshal(mUSBRestartController, "USBRestartController.rem");
                }
            }
            catch (Exception ex)
            {
                string errorDesc = string.Format("Error while starting Torrimex Hardware Service remoting interfaces: {0}", ex.Message);
                TraceFilter.WriteLine(TraceLevel.Warning, errorDesc);
                EventLog.WriteEntry(errorDesc, EventLogEntryType.Warning);
            }
        }

        /// <summary>
        /// Custom commands let us unmarshal the remoting interfaces and then re-marshal them. This
        /// means that the service can be stopped and started without having to stop and start the remoting
        /// interfaces.
        /// The client will need to reconnect.
        /// </summary>
        /// <param name="command"></param>
        protected override void OnCustomCommand(int command)
        {
            switch (command)
            {
                // The service control manager only passes user codes 128 to 255 to
                // OnCustomCommand. 130 republishes the controllers, and 131 acts as a power-key
                // release on a running OSD.
                case 128:
                    UnmarshalControllers();
                    break;
                case 129:
                    MarshalControllers();
                    break;
                case 130:
                    UnmarshalControllers();
                    MarshalControllers();
                    break;
                case 131:
                    if (mOSDController != null && mOSDController.IsRunning)
                    {
                        mOSDController.PowerKeyReleased(NavKeys.Power);
                    }
                    break;
            }
        }

        /// <summary> 
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // Controllers are only dereferenced here; stopping and disposing them happens in
            // OnStop.
            if (disposing)
            {
                if (components != null)
                {
                    components.Dispose();
                }
                mNavbusController = null;
                mNMEAController = null;
                mNCSController = null;
                mHealthController = null;
                mOSDController = null;
                mCIPController = null;
                mHIDController = null;
                mUSBRestartController = null;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Blocks until the hidden form has a window handle, so MainForm can be passed to
        /// controllers and used with Invoke. The reset re-arms the event for any later handle
        /// creation.
        /// </summary>
        private void StartGuiThread()
        {
            mApplicationLoopThread = new Thread(ApplicationLoopThread);
            mApplicationLoopThread.Name = "ApplicationLoop";
            // A background thread does not keep the process alive once the service has stopped.
            mApplicationLoopThread.IsBackground = true;
            mApplicationLoopThread.Start();
            // Wait for form to be created
            MainFormHandleCreated.WaitOne();
            MainFormHandleCreated.Reset();
        }

        /// <summary>
        /// Set things in motion so your service can do its work.
        /// </summary>
        protected override void OnStart(string[] args)
        {
            // OnStart returns to the service control manager only after this 20 second (20000 ms)
            // wait, so the wait counts against its start timeout.
            Thread.Sleep(20000);
            TraceFilter.WriteLine(TraceLevel.Info, "Starting. Version: " + GetAssemblyVersion());
            // Both calls must come before the first window is created, which happens in
            // StartGuiThread below. SetCompatibleTextRenderingDefault throws if called later.
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);

            // start this service in its own thread
            // because otherwise it would not pickup threading messages sent
            // by windows...
            StartGuiThread();
            
            //create the all the various controllers then add in the appropriate interceptors
            //note: interceptors and controlles are configured via the 
            //service config file

            // Special case:
            // Flip this around to check for a specified keypad rather than the absence of one,
            // so Tiger devices don't go looking for phantom keypads on their USB interface.
            string deviceType = ConfigurationManager.AppSettings["M16DeviceTypeOverride"];
            HidDescriptor[] descriptors;
            // The comparison ignores case. A missing setting (null) never matches, so both keypads
            // are searched for.
            if (String.Compare(deviceType, "Tiger", true) == 0)
            {
                TraceFilter.WriteLine(TraceLevel.Info, "Not searching for Mako Keypads");
                descriptors = new HidDescriptor[] { 
                    new HidDescriptor("Thresher Keypad", 0x1617, 0x4001) 
                };
            }
            else
            {
                descriptors = new HidDescriptor[] { 
                    new HidDescriptor("Thresher Keypad", 0x1617, 0x4001),
                    new HidDescriptor("Mako Keypad", 0x1617, 0x4002)
                };
            }

            // AppSettings returns null for a missing key and ToLower then throws, so every key
            // read in OnStart must exist in the config file or the service fails to start.
            if (ConfigurationManager.AppSettings["HardwareService.FastWindowsShutdown"].ToLower() == "true")
            {
                // intercept WM_POWERBROADCAST so we can deny Windows shuts down due to battery low
                IMessageLoopInterceptor messageLoopInterceptor = (IMessageLoopInterceptor)MainForm;
                messageLoopInterceptor.WindowsMessageReceived += messageLoopInterceptor_WindowsMessageReceived;
            }

            // Get the foreground window lock timeout. Have to use unmanaged memory because Win32 
            // returns this value as a pointer to the data in the first parameter to SystemParametersInfo
            IntPtr foregroundLockPtr = Marshal.AllocHGlobal(4);
            // The current value must be read before the set below overwrites it with zero; OnStop
            // restores what is read here. The 4 bytes hold the 32-bit value and are freed straight
            // after reading.
            SystemParametersInfo(SPI_GETFOREGROUNDLOCKTIMEOUT, 0, foregroundLockPtr, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
            _ForegroundWindowLockTimeout = Marshal.ReadInt32(foregroundLockPtr);
            Marshal.FreeHGlobal(foregroundLockPtr);

            // Set the foreground window lock timeout to 0. This allows OsdForm.BringToFront to work even when
            // the foreground process has focus, as required by our UI. This method is not published by Microsoft,
            // so we need to test this under all operational conditions...
            SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT, 0, IntPtr.Zero, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);
            
            // Creation order follows the constructor dependencies: HID before CIP, and CIP before
            // Navbus and USBRestart. A disabled dependency is passed in as null.
            if (ConfigurationManager.AppSettings["HidController.CreateService"].ToLower() == "true")
            {
                mHIDController = new HidController(MainForm, descriptors);
            }
            if(ConfigurationManager.AppSettings["CipController.CreateService"].ToLower() == "true")
            {
                mCIPController = new CipController(MainForm, mHIDController);
            }
            if(ConfigurationManager.AppSettings["HealthController.CreateService"].ToLower() == "true")
            {
                mHealthController = new HealthController(MainForm);
            }
            if(ConfigurationManager.AppSettings["OsdController.CreateService"].ToLower() == "true")
            {
                mOSDController = new OsdController(MainForm);
            }
            if (ConfigurationManager.AppSettings["NavbusController.CreateService"].ToLower() == "true")
            {
                mNavbusController = new NavbusController(MainForm, mCIPController);
            }
            if(ConfigurationManager.AppSettings["NCSController.CreateService"].ToLower() == "true")
            {
                mNCSController = new NCSController(MainForm);
            }
            if(ConfigurationManager.AppSettings["NMEAController.CreateService"].ToLower() == "true")
            {
                mNMEAController = new NMEAController(MainForm);
            }
            if(ConfigurationManager.AppSettings["USBRestartController.CreateService"].ToLower() == "true")
            {
                mUSBRestartController = new USBRestartController(mCIPController);
            }

            // Starting is controlled separately from creation. A controller that is created but
            // not started is still published by MarshalControllers, which checks only for null.
            if (ConfigurationManager.AppSettings["HealthController.StartOnServiceStartup"].ToLower() == "true")
            {
                if(mHealthController != null) mHealthController.Start();
            }
            if (ConfigurationManager.AppSettings["HidController.StartOnServiceStartup"].ToLower() == "true")
            {
                if (mHIDController != null)
                {
                    // Subscribing before Start means add/remove events raised during startup are
                    // not missed.
                    mHIDController.DeviceAddedOrRemoved += mHIDController_DeviceAddedOrRemoved;
                    mHIDController.Start();
                }
            }
            if(ConfigurationManager.AppSettings["CipController.StartOnServiceStartup"].ToLower() == "true")
            {
                if(mCIPController != null)
                {
                    mCIPController.Start();

                    string fwVersion = "", boardRev = "";
                    mCIPController.GetPCFirmwareVersion(out fwVersion, out boardRev);

                    string board = string.Format("M16 Device Type: {0}, M16 Firmware Version: {1}", boardRev, fwVersion);
                    TraceFilter.WriteLine(TraceLevel.Info, board);

                    // Special case:
                    // Check for override from config file to get around misreported device ID for current Black Box units.
                    if (!string.IsNullOrEmpty(deviceType))
                    {
                        boardRev = deviceType;
                        string overrideMessage = string.Format("Overriding M16 Device Type as {0}", boardRev); 
                        TraceFilter.WriteLine(TraceLevel.Info, overrideMessage);
                    }
                    bool isBlackBoxPC = String.Compare(boardRev, "Tiger", true) == 0;

                    // The form belongs to the ApplicationLoop thread, so the property is set
                    // through Invoke. This assumes MainForm is the OsdForm created in
                    // ApplicationLoopThread; otherwise osdForm is null. If CIP is not started,
                    // IsBlackBoxPC keeps the form's own default.
                    OsdForm osdForm = MainForm as OsdForm;
                    osdForm.Invoke((EventHandler) delegate(object sender, EventArgs e) 
                                   { osdForm.IsBlackBoxPC = isBlackBoxPC; });
                }
            }
            if(ConfigurationManager.AppSettings["OsdController.StartOnServiceStartup"].ToLower() == "true")
            {
                if(mOSDController != null)
                {
                    // Assigned before Start and may be null when CIP is disabled.
                    mOSDController.CipController = mCIPController;
                    mOSDController.Start();
                }
            }
            if(ConfigurationManager.AppSettings["NavbusController.StartOnServiceStartup"].ToLower() == "true")
            {
                if(mNavbusController != null) mNavbusController.Start();
            }
            if(ConfigurationManager.AppSettings["NCSController.StartOnServiceStartup"].ToLower() == "true")
            {
                if(mNCSController != null) mNCSController.Start();
            }
            if(ConfigurationManager.AppSettings["NMEAController.StartOnServiceStartup"].ToLower() == "true")
            {
                if(mNMEAController != null) mNMEAController.Start();
            }
            if(ConfigurationManager.AppSettings["USBRestartController.StartOnServiceStartup"].ToLower() == "true")
            {
                if(mUSBRestartController!=null) mUSBRestartController.Start();
            }

            // Channels come from the service's own config file and must be registered before the
            // controllers are published on them.
            RemotingConfiguration.Configure(AppDomain.CurrentDomain.SetupInformation.ConfigurationFile, false);
            MarshalControllers();           
             
            TraceFilter.WriteLine(TraceLevel.Info, "Started. Version: " + GetAssemblyVersion());
        }
        
        private void messageLoopInterceptor_WindowsMessageReceived(ref Message m)
        {
            switch (m.Msg)
            {
                case WM_POWERBROADCAST:
                    // Only the low 16 bits of WParam pick the event. Values not named in the enum,
                    // and events other than the two queries, leave m.Result unchanged so Windows
                    // proceeds normally.
                    switch ((WM_POWERBROADCAST_EVENTS)(UInt16)m.WParam.ToInt32())
                    {
                        case WM_POWERBROADCAST_EVENTS.PBT_APMQUERYSTANDBY:
                        case WM_POWERBROADCAST_EVENTS.PBT_APMQUERYSUSPEND:
                            // One of these is sent when the device is about to shutdown.
                            //
                            // Deny it so we can perform a 'fast' shutdown by ourselves
                            TraceFilter.WriteLine(TraceLevel.Info, "Shutting down");
                            Trace.Flush();

                            // We need to do the fast shutdown on a thread here or it will
                            // deadlock in kStopService.
                            m.Result = (IntPtr)BROADCAST_QUERY_DENY;
                            ThreadPool.QueueUserWorkItem(FastWindowsShutdownWorkItem);
                            break;
                    }
                    break;
            }
        }

        private void FastWindowsShutdownWorkItem(object state)
        {
            PerformFastWindowsShutdown();
        }

        /// <summary>
        ///     Perform a 'fast' windows shutdown. We need to kill the error reporting toolbar so
        /// it doesn't inhibit the shutdown of other processes
        /// </summary>
        private void PerformFastWindowsShutdown()
        {
            // Both a standby query and a suspend query can arrive, and each queues a work item.
            // The flag is set here and never cleared, so at most one shutdown is launched per
            // process run.
            lock (FastWindowsShutdownInProgressLock)
            {
                if (!_FastWindowsShutdownInProgress)
                {
                    _FastWindowsShutdownInProgress = true;

                    TraceFilter.WriteLine(TraceLevel.Info, "Performing fast shutdown");
                    Trace.Flush();

                    string command = Path.Combine(Environment.SystemDirectory, "xpepm.exe");
                    try
                    {
                        // If the tool is absent nothing runs, although the standby request has
                        // already been denied. Start failures are logged rather than rethrown,
                        // since an exception escaping a thread-pool work item ends the process.
                        if (File.Exists(command))
                        {
                            Process.Start(command, "-shutdown");
                        }
                    }
                    catch (Exception ex)
                    {
                        ExceptionLogger.HandleException(TraceFilter, ModuleName,
                                                        MethodInfo.GetCurrentMethod(), ex);
                    }
                }
            }
        }
        
        /// <summary>
        /// Application.Run pumps messages on this thread until the form closes. This loop is what
        /// receives WM_POWERBROADCAST and runs Invoke calls.
        /// </summary>
        private void ApplicationLoopThread()
        {
            if (_MainForm == null)
            {
                _MainForm = new OsdForm();
                
                _MainForm.Visible = false;                
                _MainForm.HandleCreated += MainForm_HandleCreated;
                _MainForm.Load += MainForm_Load;                
                Application.ApplicationExit += Application_ApplicationExit;
                Application.ThreadException += Application_ThreadException;

                Application.Run(_MainForm);
            }
        }
        /// <summary>
        /// Logging errors are swallowed so this handler never throws back into the message loop.
        /// The loop keeps running after a logged exception.
        /// </summary>
        private void Application_ThreadException(object sender, ThreadExceptionEventArgs e)
        {
            try
            {
                Exception ex = e.Exception;
                String s = "Exception: " + ex.Message + Environment.NewLine + ex.StackTrace;
                TraceFilter.WriteLine(s);               
            }
            catch
            {
            }
        }
        private void Application_ApplicationExit(object sender, EventArgs e)
        {        
        }
        private void MainForm_Load(object sender, EventArgs e)
        {            
            // Application.Run shows its main form, so the form is hidden again when it loads.
            MainForm.Visible = false;
        }

        private void MainForm_HandleCreated(object sender, EventArgs e)
        {
            MainFormHandleCreated.Set();
        }

        public Form MainForm
        {
            get 
            {
                return _MainForm;
            }
        }

        /// <summary>
        /// Stop this service.
        /// </summary>
        protected override void OnStop()
        {
            TraceFilter.WriteLine(TraceLevel.Info, "Stopping. Version: " + GetAssemblyVersion());
            // Reset the lock timeout to the value it was when we started. This could be a foregroundlockcount value 
            // instead.
            SystemParametersInfo(SPI_SETFOREGROUNDLOCKTIMEOUT, 0, (IntPtr)_ForegroundWindowLockTimeout, SPIF_UPDATEINIFILE | SPIF_SENDWININICHANGE);

            // shut systems down gracefully
            ArrayList exceptionList = new ArrayList();
            
            // Stop all controllers gracefully
            StopController(mUSBRestartController, exceptionList);
            // Controllers that hold CIP are stopped before CIP, and CIP before HID, which it was
            // built on. The OSD, which also holds CIP, is stopped last.
            StopController(mNavbusController, exceptionList);
            StopController(mNCSController, exceptionList);
            StopController(mNMEAController, exceptionList);
            StopController(mHealthController, exceptionList);
            StopController(mCIPController, exceptionList);
            StopController(mHIDController, exceptionList);
            StopController(mOSDController, exceptionList);

            // now dispose of the channels so we can restart the service without bumping the PC
            foreach (IChannel aChannel in ChannelServices.RegisteredChannels)
            {
                try
                {
                    ChannelServices.UnregisterChannel(aChannel);
                }
                catch (Exception ex)
                {
                    exceptionList.Add(ex);
                }
            }

            // Log any exceptions encountered during service stop
            foreach (Exception ex in exceptionList)
            {
                string errorDesc = string.Format("Error while stopping Torrimex Hardware Service: {0}", ex.Message);
                TraceFilter.WriteLine(TraceLevel.Warning, errorDesc);
                EventLog.WriteEntry(errorDesc, EventLogEntryType.Warning);
            }

            // The form is closed only after the controllers built on it have stopped. Close
            // failures are ignored.
            if (_MainForm != null)
            {
                try
                {
                    _MainForm.Close();
                    _MainForm = null;
                }
                catch
                {   
                }
            }
            
            GC.Collect();
            TraceFilter.WriteLine(TraceLevel.Info, "Stopped. Version: " + GetAssemblyVersion());
        }

        /// <summary>
        /// A null controller, or one not implementing IController, is skipped. Disconnecting first
        /// means no remote calls arrive during Stop. A controller that is not IDisposable throws on
        /// the cast, and that exception is collected like any other.
        /// </summary>
        private void StopController(MarshalByRefObject theController, IList exceptionList)
        {
            try
            {
                IController theCtrl = theController as IController;
                if (theCtrl != null)
                {
                    RemotingServices.Disconnect(theController);
                    theCtrl.Stop();
                    ((IDisposable)theCtrl).Dispose();
                }
            }
            catch (Exception ex)
            {
                exceptionList.Add(ex);
            }
        }

        private string GetMajorMinorAssemblyVersion()
        {
            string assemblyFullName = Assembly.GetExecutingAssembly().FullName;
            string[] assemblyParts = assemblyFullName.Split(new char[] { ',', ' ', '=' });
            string assemblyVersion = assemblyParts[3];
            string[] versionParts = assemblyVersion.Split(new char[] { '.' });
            return versionParts[0] + "." + versionParts[1];
        }

        private string GetAssemblyVersion()
        {
            string assemblyFullName = Assembly.GetExecutingAssembly().FullName;
            string[] assemblyParts = assemblyFullName.Split(new char[] { ',', ' ', '=' });
            return assemblyParts[3];
        }

        #region Device add/remove handling

        /// <summary>
        /// Runs on every keypad add or remove. If CIP was not created, the null access is caught
        /// and logged here.
        /// </summary>
        private void mHIDController_DeviceAddedOrRemoved()
        {
            try
            {
                // The key events keep the keyboard settings such as polling
                // frequency and language so it has to be reset when adding or removing
                // the keypad device
                mCIPController.ResetKeyboardSettings();
            }
            catch (Exception ex)
            {
                ExceptionLogger.HandleException(TraceFilter, ModuleName,
                                                MethodInfo.GetCurrentMethod(), ex);
            }
        }

        #endregion

    }
}
