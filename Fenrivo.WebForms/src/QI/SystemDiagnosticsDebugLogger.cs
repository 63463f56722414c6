/*
 * Writes log lines to the debug output through System.Diagnostics.Debug.
 */
using System.Diagnostics;

namespace Fenrivo.WebForms.QI
{
    using ILogger = CorePCL.ILogger;

    public class SystemDiagnosticsDebugLogger : ILogger
    {
        public void WriteLine(string line)
        {
            Debug.WriteLine(line);
        }
    }
}
