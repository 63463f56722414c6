using System;

namespace Fenrivo.WebForms.QI
{
    using ISystemInfoService = CorePCL.ISystemInfoService;

    // information is incomplete, enough for use now.
    internal class SystemInfo : ISystemInfoService
    {
        public string Version => "0.8";

        public void SetKeepScreenOn(bool enabled)
        { }
    }
}
