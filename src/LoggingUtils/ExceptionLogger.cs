using System;
using System.Diagnostics;
using System.Reflection;

namespace Torrimex.LoggingUtils
{
    /// <summary>
    /// Logs exceptions that were caught and handled, with the module and method that caught them.
    /// </summary>
    public static class ExceptionLogger
    {
        public static void HandleException(TraceFilter traceFilter, string moduleName,
                                           MethodBase method, Exception ex)
        {
            traceFilter.WriteLine(TraceLevel.Error, string.Format("{0}.{1}: {2}", moduleName,
                                                                  method.Name, ex));
        }
    }
}
