using System;
using System.Diagnostics;
using System.Windows.Forms;
using Torrimex.Cip;

namespace Torrimex.OSD
{
    /// <summary>
    /// The keys of the PC's navigation pad that reach the OSD.
    /// </summary>
    public enum NavKeys
    {
        Power,
    }

    /// <summary>
    /// Shows the on-screen display (the service's form) in front when the power key is released,
    /// and hides it on the next release.
    /// </summary>
    public class OsdController : ControllerBase
    {
        private static readonly TraceFilter mTraceFilter = new TraceFilter("OsdController", "");
        private readonly Form mForm;

        public OsdController(Form form)
        {
            mForm = form;
        }

        /// <summary>
        /// Set by the service before Start; null when CIP is switched off.
        /// </summary>
        public CipController CipController { get; set; }

        public void PowerKeyReleased(NavKeys key)
        {
            if (key != NavKeys.Power)
            {
                return;
            }
            // The form belongs to the ApplicationLoop thread.
            mForm.Invoke((MethodInvoker)delegate
            {
                if (mForm.Visible)
                {
                    mForm.Hide();
                }
                else
                {
                    mForm.Show();
                    mForm.BringToFront();
                    mForm.Activate();
                }
                mTraceFilter.WriteLine(TraceLevel.Info, mForm.Visible ? "OSD shown" : "OSD hidden");
            });
        }
    }
}
