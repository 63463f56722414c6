/*
 * Fills a field with the device's position and shows a readable address for it. GetLocation asks
 * for a best-accuracy fix, stores it in Text as "latitude;longitude" in invariant culture, then
 * reverse-geocodes it into LocationText, a display property kept outside the record. Starting an
 * edit fetches a position when the field is empty, ending an edit cancels a pending request, and
 * each data refresh recomputes LocationText from Text. For the QIMobile.GetCurrentGeolocation
 * action, the address replaces the coordinates in Text itself.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using Xamarin.Essentials;
using Xamarin.Forms;
using FENDANIA.DataModel;
using CorePCL;


namespace FENDANIA
{
    public class GetCurrentLocationDataContext : FieldViewDataContext<Edit>
    {
        #region Fields

        /// <summary>
        /// Token source of the latest location request, kept so EndEdit can cancel it.
        /// </summary>
        System.Threading.CancellationTokenSource cts;
        string mLocationText;

        #endregion


        #region Constructors

        public GetCurrentLocationDataContext(FormPageAdapter pageAdapter, Edit dataItem)
            : base(pageAdapter, dataItem)
        {
        }
        #endregion


        #region Methods
        async Task GetLocation()
        {
            try
            {
                // Waits at most five seconds for a fix.
                var request = new GeolocationRequest(GeolocationAccuracy.Best, TimeSpan.FromSeconds(5));
                cts = new System.Threading.CancellationTokenSource();
                Location location = await Geolocation.GetLocationAsync(request, cts.Token);

                if (location != null)
                {
                    // Invariant formatting gives a point decimal, for example "48.137;11.575",
                    // which ReverseGeoLocation and the edit context's map command parse back by
                    // splitting on the semicolon. If the Text setter drops the write, LocationText
                    // shows whatever Text still holds.
                    Text = string.Format("{0};{1}", location.Latitude.ToString(CultureInfo.InvariantCulture), location.Longitude.ToString(CultureInfo.InvariantCulture));
                    LocationText = Text;

                    await ReverseGeoLocation();
                }
            }
            catch (FeatureNotSupportedException fnsEx)
            {
                // Handle not supported on device exception
                LocationText = fnsEx.Message;
            }

            catch (FeatureNotEnabledException fneEx)
            {
                // Handle not enabled on device exception
                LocationText = fneEx.Message;
            }
            catch (PermissionException pEx)
            {
                // Handle permission exception
                LocationText = pEx.Message;
            }
            catch (Exception e)
            {
                // Every failure, including cancellation from EndEdit, ends up as a message in
                // LocationText rather than propagating.
                LocationText = e.Message;
            }
        }

        public override async Task BeginEdit()
        {
            await base.BeginEdit();
            // Only an empty field fetches automatically, so an existing position is kept when
            // editing starts again.
            if (String.IsNullOrEmpty(this.Text))
            {
                await GetLocation();
            }
        }

        public override async Task EndEdit()
        {
            await base.EndEdit();
            // Cancels only a request not already cancelled; the catch in GetLocation turns the
            // cancellation into a message.
            if (cts != null && cts.IsCancellationRequested == false)
                cts.Cancel();
        }

        public override async Task RaiseDataPropertiesChanged()
        {
            await base.RaiseDataPropertiesChanged();

            // LocationText is reset to the raw text first, so it shows the coordinates when no
            // address is found.
            LocationText = Text;
            // For that action Text may hold an address, which the coordinate parse below could not
            // read, so no lookup is done on refresh.
            if (DataItem.Action != "QIMobile.GetCurrentGeolocation")
           {
                await ReverseGeoLocation();
            }
        }

        public async Task ReverseGeoLocation()
        {
            if (string.IsNullOrEmpty(Text))
            {
                return;
            }

            try
            {
                // Text must be "latitude;longitude"; anything else throws during parsing, and the
                // message replaces LocationText while the full exception is logged.
                string[] locationCordinates = Text.Split(new char[] { ';' });
                double latitude = double.Parse(locationCordinates[0], CultureInfo.InvariantCulture);
                double longitude = double.Parse(locationCordinates[1], CultureInfo.InvariantCulture);

                var placemarks = await Geocoding.GetPlacemarksAsync(latitude, longitude);

                var placemark = placemarks?.FirstOrDefault();

                if (placemark != null)
                {
                    // Street, house number, locality and country code from the first placemark,
                    // for example "Main St 5, Springfield, US"; missing parts leave empty slots.
                    LocationText = string.Format("{0} {1}, {2}, {3}",placemark.Thoroughfare, placemark.SubThoroughfare, placemark.Locality, placemark.CountryCode);
                    if (DataItem.Action == "QIMobile.GetCurrentGeolocation")
                    {
                        // Only this action stores the address in the record in place of the
                        // coordinates.
                        Text = LocationText;
                    }

                }

            }
            catch (FeatureNotSupportedException fnsEx)
            {
                LocationText = fnsEx.Message;
                CorePCL.Log.WriteLine(fnsEx.ToString());
            }
            catch (Exception e)
            {
                LocationText = e.Message;
                CorePCL.Log.WriteLine(e.ToString());
            }
        }

        #endregion

        #region Properties

        public string LocationText
        {
            get { return mLocationText; }
            set
            {
                // Raises a change only when the string actually differs.
                if (value != mLocationText)
                {
                    mLocationText = value;
                    RaisePropertyChanged("LocationText");
                }
            }
        }

        #endregion

        #region Commands
        public Command LocationCommand
        {
            get
            {
                return new Command(async (a) => await GetLocation());
            }
        }
        #endregion
    }
}
