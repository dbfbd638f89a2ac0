using System.Diagnostics;
using System.Text;
using System.Windows.Forms;
using Torrimex.HID;

namespace Torrimex.Cip
{
    /// <summary>
    /// Talks to the M16 microprocessor through HID feature reports on the keypad device that the
    /// HidController found.
    /// </summary>
    public class CipController : ControllerBase
    {
        /// <summary>
        /// Asks the M16 for its firmware version and board type. It answers in the same report
        /// with both as zero-terminated ASCII strings after the report id.
        /// </summary>
        private const byte FirmwareVersionReportId = 0x01;
        /// <summary>
        /// Hands the M16 the PC's keyboard settings: the keyboard speed (the polling rate of the
        /// keys, 0 to 31) in byte 1 and the input language id in bytes 2 and 3, low byte first.
        /// </summary>
        private const byte KeyboardSettingsReportId = 0x02;
        private const int FeatureReportLength = 65;
        private static readonly TraceFilter mTraceFilter = new TraceFilter("CipController", "");
        private readonly HidController mHidController;

        public CipController(Form form, HidController hidController)
        {
            mHidController = hidController;
        }

        /// <summary>
        /// Both values are empty when no M16 answers.
        /// </summary>
        public void GetPCFirmwareVersion(out string firmwareVersion, out string boardRevision)
        {
            firmwareVersion = "";
            boardRevision = "";
            byte[] report = new byte[FeatureReportLength];
            report[0] = FirmwareVersionReportId;
            if (!SendFeatureReport(report, false))
            {
                mTraceFilter.WriteLine(TraceLevel.Warning, "No M16 answered the firmware version query");
                return;
            }
            string[] answer = Encoding.ASCII.GetString(report, 1, report.Length - 1).Split('\0');
            firmwareVersion = answer[0];
            boardRevision = answer[1];
        }

        /// <summary>
        /// The M16 generates the keypad's key events with the PC's keyboard settings, so they are
        /// sent again whenever a keypad is added or removed.
        /// </summary>
        public void ResetKeyboardSettings()
        {
            int keyboardSpeed = SystemInformation.KeyboardSpeed;
            int language = InputLanguage.CurrentInputLanguage.Culture.LCID & 0xFFFF;
            byte[] report = new byte[FeatureReportLength];
            report[0] = KeyboardSettingsReportId;
            report[1] = (byte)keyboardSpeed;
            report[2] = (byte)language;
            report[3] = (byte)(language >> 8);
            if (SendFeatureReport(report, true))
            {
                mTraceFilter.WriteLine(TraceLevel.Info, string.Format(
                    "Keyboard settings sent to the M16: speed {0}, language 0x{1:X4}", keyboardSpeed, language));
            }
            else
            {
                mTraceFilter.WriteLine(TraceLevel.Warning, "No M16 took the keyboard settings");
            }
        }

        private bool SendFeatureReport(byte[] report, bool set)
        {
            return mHidController != null && mHidController.FeatureReport(report, set);
        }
    }
}
