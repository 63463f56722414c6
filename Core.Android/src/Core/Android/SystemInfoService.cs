/*
 * Reports the app version and keeps the screen awake through one reference-counted wake lock
 * shared by all callers.
 */
using Android.Content;
using Android.Content.PM;
using Android.Graphics;
using Android.OS;
using CorePCL;
using Xamarin.Forms;

namespace Core.Android
{
	public class SystemInfoService : ISystemInfoService
    {
		private PowerManager.WakeLock currentLock;
		private int powerLockCounts;
		public string Version
		{
			get
			{
				// Formats the version name followed by the version code in parentheses, for
				// example "1.4(27)".
				return $"{Forms.Context.PackageManager.GetPackageInfo(Forms.Context.PackageName, 0).VersionName}" +
					$"({Forms.Context.PackageManager.GetPackageInfo(Forms.Context.PackageName, 0).VersionCode})";
			}
		}

		public void SetKeepScreenOn(bool enabled)
		{
            // Each enable increments the count and acquires the lock only when none is held. Each
            // disable decrements the count and releases the lock only at zero. So enable, enable,
            // disable keeps the lock, and a second disable releases it.
            if(enabled)
            {
                var pm = (PowerManager)Forms.Context.GetSystemService(Context.PowerService);
                if (currentLock == null)
                {
					currentLock = pm.NewWakeLock(WakeLockFlags.ScreenDim, "SystemInfoService");
					currentLock.Acquire();
                }
				powerLockCounts++;
            }
            else
            {
				powerLockCounts--;

                if (powerLockCounts == 0 && currentLock != null)
                {
					currentLock.Release();
                    currentLock = null;
                }
            }
        }
    }
}
