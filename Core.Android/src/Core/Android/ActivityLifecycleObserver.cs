/*
 * Fans out an activity's lifecycle callbacks to registered subscribers. The hosting activity calls
 * each On... method from its own override, and the call is forwarded to every subscriber in
 * registration order. Registering and unregistering only change the shared list, so a change takes
 * effect from the next callback on.
 */
using System.Collections.Generic;
using Android.App;
using Android.Content;
using Android.OS;

namespace Core.Android
{
    public class ActivityLifecycleObserver
    {
        /// <summary>
        /// Duplicates are allowed, so a subscriber added twice is called twice per callback.
        /// List.ForEach throws if this list changes while it runs, so a subscriber must not
        /// register or unregister from inside a callback.
        /// </summary>
        private List<IActivityLifecycleSubscriber> subscribers = new List<IActivityLifecycleSubscriber>();

        public ActivityLifecycleObserver()
        {
        }

        public void RegisterSubscriber(IActivityLifecycleSubscriber subscriber)
        {
            subscribers.Add(subscriber);
        }

        public void UnregisterSubscriber(IActivityLifecycleSubscriber subscriber)
        {
            // Removes only the first matching entry and does nothing if the subscriber is absent.
            subscribers.Remove(subscriber);
        }

        public void OnActivityResult(int requestCode, Result resultCode, Intent data)
        {
            subscribers.ForEach(s => s.OnActivityResult(requestCode, resultCode, data));
        }

        public void OnCreate(Bundle savedInstanceState)
        {
            subscribers.ForEach(s => s.OnCreate(savedInstanceState));
        }

        public void OnDestroy()
        {
            subscribers.ForEach(s => s.OnDestroy());
        }

        public void OnStart()
        {
            subscribers.ForEach(s => s.OnStart());
        }

        public void OnStop()
        {
            subscribers.ForEach(s => s.OnStop());
        }

        public void OnPause()
        {
            subscribers.ForEach(s => s.OnPause());
        }

        public void OnResume()
        {
            subscribers.ForEach(s => s.OnResume());
        }

        public void OnRestart()
        {
            subscribers.ForEach(s => s.OnRestart());
        }
    }
}
