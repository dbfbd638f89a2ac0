/*
 * Xunit tests drive the hardware service through its runner, with custom command codes and window
 * messages for device change and power queries, and then check the log, the OSD form, the
 * foreground lock timeout and remoting clients for the published controllers. RunningServiceTests
 * share one DefaultService as a class fixture, so each test sees what earlier tests left behind
 * and must restore anything it changes. StartAndStopTests build their own ServiceRun with setting
 * overrides, or stop it by hand.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Torrimex.Cip;
using Torrimex.Cip.RemotingInterfaces;
using Torrimex.OSD;
using Torrimex.ServiceHost;
using Xunit;

namespace Torrimex.Tests
{
    /// <summary>
    /// Gives xunit a parameterless fixture type that passes the name default to the ServiceRun
    /// base.
    /// </summary>
    public class DefaultService : ServiceRun
    {
        public DefaultService() : base("default")
        {
        }
    }

    /// <summary>
    /// The jobs of a running service, sharing one start with the shipped settings.
    /// </summary>
    public class RunningServiceTests : IClassFixture<DefaultService>
    {
        /// <summary>
        /// Each name with Controller appended is a client name checked by
        /// AssertClientsReachControllers.
        /// </summary>
        private static readonly string[] Published = { "Health", "Osd", "Navbus", "NCS", "NMEA", "USBRestart" };
        private readonly DefaultService mRun;

        public RunningServiceTests(DefaultService run)
        {
            mRun = run;
        }

        /// <summary>
        /// The firmware and board from CipController must match the M16 log line that the start
        /// test checks.
        /// </summary>
        private static void AssertClientsReachControllers()
        {
            string firmware, board;
            ServiceRun.Client<CipController>("CipController").GetPCFirmwareVersion(out firmware, out board);
            Assert.Equal("2.14", firmware);
            Assert.Equal("Mako", board);
            foreach (string name in Published)
            {
                // The controller name is the failure message, so a failing assert shows which
                // controller is down.
                Assert.True(ServiceRun.Client<IController>(name + "Controller").IsRunning, name);
            }
        }

        [Fact]
        public void StartFindsKeypadsReadsTheM16AndPublishesControllers()
        {
            string log = mRun.Log();
            Assert.Contains("Keypads found: Thresher Keypad, Mako Keypad", log);
            Assert.Contains("M16 Device Type: Mako, M16 Firmware Version: 2.14", log);
            Assert.Contains("Started", log);
            // The timeout is zero while the service runs; the stop test shows it is restored
            // afterwards.
            Assert.Equal(0, ServiceRun.ForegroundLockTimeout());
            Assert.False(((OsdForm)mRun.Service.MainForm).IsBlackBoxPC);
            AssertClientsReachControllers();
        }

        [Fact]
        public void CustomCodesUnpublishAndRepublish()
        {
            // Code 128 unpublishes, so a new NCS client throws RemotingException.
            mRun.Runner.Command(128);
            Assert.Throws<System.Runtime.Remoting.RemotingException>(
                () => ServiceRun.Client<IController>("NCSController").IsRunning);
            // Codes 129 and 130 must bring every controller back, because the shared run is used
            // by the other tests.
            mRun.Runner.Command(129);
            mRun.Runner.Command(130);
            Assert.DoesNotContain("remoting interfaces", mRun.Log());
            AssertClientsReachControllers();
        }

        [Fact]
        public void PowerKeyCodeShowsThenHidesTheOsd()
        {
            OsdForm form = (OsdForm)mRun.Service.MainForm;
            Assert.False(form.Visible);
            // The same code shows the form and then hides it, so the test ends in the state it
            // started in.
            mRun.Runner.Command(131);
            Assert.True(form.Visible);
            mRun.Runner.Command(131);
            Assert.False(form.Visible);
        }

        [Fact]
        public void DeviceChangeResetsKeyboardSettingsOnlyWhenTheKeypadsChange()
        {
            // Counts matches over the whole log, so only the change from before matters and
            // earlier tests make no difference.
            Func<int> resets = () => Regex.Matches(mRun.Log(), "Keyboard settings sent to the M16").Count;
            int before = resets();
            // With the same devices, no keyboard settings are sent.
            mRun.Runner.SendMessage(ServiceRunner.WM_DEVICECHANGE, ServiceRunner.DBT_DEVNODES_CHANGED);
            Assert.Equal(before, resets());

            // After this device list, only the Mako keypad is found and exactly one reset follows.
            ServiceRun.SetDevices("1617 4002");
            mRun.Runner.SendMessage(ServiceRunner.WM_DEVICECHANGE, ServiceRunner.DBT_DEVNODES_CHANGED);
            Assert.Equal(before + 1, resets());
            Assert.Contains("Keypads found: Mako Keypad", mRun.Log());
        }

        [Fact]
        public void PowerQueryIsDeniedAndFastShutdownLaunchedOnce()
        {
            // A recorder in the working directory, where the service looks for xpepm.exe.
            File.WriteAllText("xpepm.exe", "#!/bin/sh\necho \"$@\" >> xpepm.calls\n");
            File.Delete("xpepm.calls");
            System.Diagnostics.Process.Start("chmod", "+x xpepm.exe").WaitForExit();

            // Both queries get the same answer, and both lead to a Shutting down line.
            for (int i = 0; i < 2; i++)
            {
                long answer = mRun.Runner.SendMessage(ServiceRunner.WM_POWERBROADCAST, ServiceRunner.PBT_APMQUERYSUSPEND);
                Assert.Equal(0x424D5144, answer);
            }
            ServiceRun.WaitFor(() => Regex.Matches(mRun.Log(), "Shutting down").Count == 2 && File.Exists("xpepm.calls"));
            // Waits one more second so that a second launch would show as a second line in the
            // recorder file.
            System.Threading.Thread.Sleep(1000);
            Assert.Equal(new[] { "-shutdown" }, File.ReadAllLines("xpepm.calls"));
            Assert.Single(Regex.Matches(mRun.Log(), "Performing fast shutdown").Cast<Match>());
        }
    }
}

namespace Torrimex.Tests
{
    /// <summary>
    /// Starts with other settings, and the stop; each starts the service anew.
    /// </summary>
    public class StartAndStopTests
    {
        [Fact]
        public void TigerOverrideSearchesOnlyThresherAndMarksABlackBoxPC()
        {
            // The run is disposed at the end of the using block.
            using (ServiceRun run = new ServiceRun("tiger", "M16DeviceTypeOverride", "Tiger"))
            {
                string log = run.Log();
                Assert.Contains("Not searching for Mako Keypads", log);
                // The newline after Thresher Keypad shows that no other keypad is listed.
                Assert.Contains("Keypads found: Thresher Keypad" + Environment.NewLine, log);
                Assert.Contains("Overriding M16 Device Type as Tiger", log);
                Assert.True(((OsdForm)run.Service.MainForm).IsBlackBoxPC);
            }
        }

        [Fact]
        public void ControllerSwitchedOffIsNeitherCreatedNorPublished()
        {
            using (new ServiceRun("nmea-off", "NMEAController.CreateService", "false"))
            {
                // NCS answering shows the service started, so the NMEA failure comes from the
                // setting alone.
                Assert.True(ServiceRun.Client<IController>("NCSController").IsRunning);
                Assert.Throws<System.Runtime.Remoting.RemotingException>(
                    () => ServiceRun.Client<IController>("NMEAController").IsRunning);
            }
        }

        [Fact]
        public void StopStopsControllersUnpublishesAndRestoresTheLockTimeout()
        {
            // Read before the start, so it can be compared after the stop.
            int timeout = ServiceRun.ForegroundLockTimeout();
            ServiceRun run = new ServiceRun("stop");
            IController osd = ServiceRun.Client<IController>("OsdController");
            Assert.True(osd.IsRunning);
            Assert.Equal(0, ServiceRun.ForegroundLockTimeout());

            run.Runner.Stop();
            Assert.Equal(timeout, ServiceRun.ForegroundLockTimeout());
            Assert.Contains("Stopped", run.Log());
            // The proxy obtained before the stop no longer answers, and any exception type is
            // accepted.
            Assert.ThrowsAny<Exception>(() => osd.IsRunning);
        }
    }
}
