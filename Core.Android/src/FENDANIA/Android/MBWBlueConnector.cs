using System.Threading.Tasks;
using Android.App;
using Android.Content;
using Android.OS;
using Core.Android;

namespace FENDANIA.Android
{
    /// <summary>
    /// Reads the MBW Blue measurements through the MBW Blue connector app: the request list goes
    /// to the app, which answers it with the fulfilled list.
    /// </summary>
    public class MBWBlueConnector : IMBWBlueConnector, IActivityLifecycleSubscriber
    {
        const int requestCode = 4711;
        const string readAction = "cz.mbw.blue.action.READ";

        TaskCompletionSource<string> pending;
        string parameters;
        bool subscribed;

        public Task<string> Read(string parameters)
        {
            var activity = CoreActivity.Instance;
            if (!subscribed)
            {
                activity.ActivityLifecycleObserver.RegisterSubscriber(this);
                subscribed = true;
            }
            this.parameters = parameters;
            pending = new TaskCompletionSource<string>();
            var intent = new Intent(readAction);
            intent.PutExtra(Intent.ExtraText, parameters);
            activity.StartActivityForResult(intent, requestCode);
            return pending.Task;
        }

        /// <summary>
        /// The connector's answer; a cancelled read keeps the list as it was.
        /// </summary>
        public void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            if (requestCode == MBWBlueConnector.requestCode)
            {
                pending?.TrySetResult(resultCode == Result.Ok && data?.GetStringExtra(Intent.ExtraText) is string text ? text : parameters);
            }
        }

        public void OnCreate(Bundle savedInstanceState)
        {
        }

        public void OnStart()
        {
        }

        public void OnStop()
        {
        }

        public void OnPause()
        {
        }

        public void OnResume()
        {
        }

        public void OnDestroy()
        {
        }

        public void OnRestart()
        {
        }
    }
}
