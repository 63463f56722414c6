using Android.App;
using Android.Content;
using Android.OS;

namespace Core.Android
{
    /// <summary>
    /// A service that follows the lifecycle of the app's activity (see ActivityLifecycleObserver).
    /// </summary>
    public interface IActivityLifecycleSubscriber
    {
        void OnActivityResult(int requestCode, Result resultCode, Intent data);
        void OnCreate(Bundle savedInstanceState);
        void OnStart();
        void OnStop();
        void OnPause();
        void OnResume();
        void OnDestroy();
        void OnRestart();
    }
}
