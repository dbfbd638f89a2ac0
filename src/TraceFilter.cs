using System;
using System.Diagnostics;

namespace Torrimex
{
    /// <summary>
    /// Writes a module's messages through System.Diagnostics.Trace when the module's trace switch
    /// (configured under system.diagnostics/switches by the module's name) lets their level pass.
    /// </summary>
    public class TraceFilter
    {
        private readonly TraceSwitch mSwitch;

        public TraceFilter(string name, string description)
        {
            mSwitch = new TraceSwitch(name, description);
        }

        /// <summary>
        /// Writes the message if the switch is at the given level or above.
        /// </summary>
        public void WriteLine(TraceLevel level, string message)
        {
            if (level != TraceLevel.Off && mSwitch.Level >= level)
            {
                Trace.WriteLine(string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} {1} {2}: {3}",
                                              DateTime.Now, mSwitch.DisplayName, level, message));
            }
        }

        /// <summary>
        /// Writes the message as an error.
        /// </summary>
        public void WriteLine(string message)
        {
            WriteLine(TraceLevel.Error, message);
        }
    }
}
