/*
 * Reports barcode scanning as available when the device declares a camera feature, which it reads
 * through the activity's package manager.
 */
using Android.Content.PM;
using CorePCL;

namespace Core.Android
{
	public class BarcodeService : IBarcodeService
	{
		private CoreActivity coreActivity;

		public BarcodeService(CoreActivity coreActivity)
		{
			this.coreActivity = coreActivity;
		}

		public bool IsAvailable()
		{
			return coreActivity.PackageManager.HasSystemFeature(PackageManager.FeatureCamera);
		}
	}
}
