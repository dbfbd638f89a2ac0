using System;
using System.Windows.Forms;

namespace Torrimex.OSD
{
    /// <summary>
    /// Handles a Windows message; a Result it sets is what the window returns.
    /// </summary>
    public delegate void WindowsMessageEventHandler(ref Message m);

    /// <summary>
    /// A window that lets others see, and answer, the Windows messages it receives.
    /// </summary>
    public interface IMessageLoopInterceptor
    {
        event WindowsMessageEventHandler WindowsMessageReceived;
    }

    /// <summary>
    /// The service's hidden main form. It pumps the Windows messages that the controllers intercept
    /// and is shown in front as the on-screen display.
    /// </summary>
    public class OsdForm : Form, IMessageLoopInterceptor
    {
        private bool mIsBlackBoxPC;

        public event WindowsMessageEventHandler WindowsMessageReceived;

        public OsdForm()
        {
            Text = "OSD";
            ShowInTaskbar = false;
        }

        /// <summary>
        /// True on a Tiger (black box) PC.
        /// </summary>
        public bool IsBlackBoxPC
        {
            get { return mIsBlackBoxPC; }
            set { mIsBlackBoxPC = value; }
        }

        /// <summary>
        /// Application.Run shows its main form; the OSD stays hidden until the power key shows it.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            Hide();
        }

        /// <summary>
        /// The form handles the message first, so the Result that a handler sets is kept.
        /// </summary>
        protected override void WndProc(ref Message m)
        {
            base.WndProc(ref m);
            WindowsMessageEventHandler handler = WindowsMessageReceived;
            if (handler != null)
            {
                handler(ref m);
            }
        }
    }
}
