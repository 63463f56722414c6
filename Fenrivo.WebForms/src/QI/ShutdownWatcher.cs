using System.Web.Hosting;

namespace Fenrivo.WebForms.QI
{
    /// <summary>
    /// Writes to the log when and why the hosting environment shuts the application down.
    /// </summary>
    internal class ShutdownWatcher : IRegisteredObject
    {
        public ShutdownWatcher()
        {
            if (HostingEnvironment.IsHosted)
            {
                HostingEnvironment.RegisterObject(this);
            }
        }

        public void Stop(bool immediate)
        {
            Controller.WriteToLog("Application shutdown: " + HostingEnvironment.ShutdownReason, true);
            HostingEnvironment.UnregisterObject(this);
        }
    }
}
