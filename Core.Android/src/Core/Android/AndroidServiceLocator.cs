/*
 * A service locator that starts with the Android file storage registered as the shared storage
 * service.
 */
using CorePCL;

namespace Core.Android
{
    public class AndroidServiceLocator : ServiceLocator
    {
        public AndroidServiceLocator() : base()
        {
            Register<IIsolatedStorage>(new AndroidIsolatedStorage());
        }
    }
}
