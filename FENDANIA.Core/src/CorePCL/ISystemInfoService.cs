namespace CorePCL
{
    public interface ISystemInfoService
    {
        /// <summary>Version of the running client application.</summary>
        string Version { get; }

        /// <summary>Keeps the screen on while enabled; calls nest and must be balanced.</summary>
        void SetKeepScreenOn(bool enabled);
    }
}
