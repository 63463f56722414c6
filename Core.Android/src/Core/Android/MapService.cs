/*
 * Opens a map app through geo: view intents, either at given coordinates or for a free-text
 * address search. Its lifecycle callbacks are all empty.
 */
using System;
using System.Globalization;
using Android.Content;
using Android.Net;
using Core.PCL;
using Uri = Android.Net.Uri;

namespace Core.Android
{
    public class MapService : IMapService, IActivityLifecycleSubscriber
    {
        private CoreActivity coreActivity;

        public MapService(CoreActivity coreActivity)
        {
            this.coreActivity = coreActivity;
        }

        public void ShowMap(double latitude, double longitude)
        {
            // Invariant culture keeps '.' as the decimal separator. Under a culture that uses ',',
            // the value 50.5 would print as "50,5" and break the comma-separated URI.
            var latitudeStr = latitude.ToString(CultureInfo.InvariantCulture);
            var longitudeStr = longitude.ToString(CultureInfo.InvariantCulture);
            //geo - a geographical location, specified with standard URI percent encoding.
            //Source: https://developer.android.com/guide/components/intents-common
            var uri = Uri.Parse(String.Format("geo:{0},{1}?q={2},{3}", latitudeStr, longitudeStr, latitudeStr, longitudeStr));
            // For 50.5 and 14.4 the URI is geo:50.5,14.4?q=50.5,14.4. The q part repeats the
            // coordinates as the query, so the map searches for that point rather than only
            // centring on it.
            var viewIntent = new Intent(Intent.ActionView, uri);
            coreActivity.StartActivity(viewIntent);
        }

        public void ShowMap(string address)
        {
            try
            {
                //geo - a geographical location, specified with standard URI percent encoding.
                //Source: https://developer.android.com/guide/components/intents-common
                var uri = Uri.Parse(String.Format("geo:0,0?q={0}", System.Uri.EscapeDataString(address)));
                // The address is percent-encoded, so "Main St 1" becomes geo:0,0?q=Main%20St%201.
                // The 0,0 centre leaves placement to the search result.
                var viewIntent = new Intent(Intent.ActionView, uri);
                coreActivity.StartActivity(viewIntent);
            }
            catch (Exception e)
            {
                e.ToString();
            }
        }

        #region IActivityLifecycleSubscriber
        public void OnActivityResult(int requestCode, global::Android.App.Result resultCode, Intent data)
        {
        }

        public void OnCreate(global::Android.OS.Bundle savedInstanceState)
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
        #endregion
    }
}
