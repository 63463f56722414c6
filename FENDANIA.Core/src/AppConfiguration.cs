/*
 * Holds the app's persisted settings: device identity, start-up and debug flags, the current
 * session's credentials, ticket and IDs, the server-supplied session Configuration and the list of
 * saved server connections. LoadOrDefaultConfiguration reads the whole object from isolated
 * storage under one fixed key. When nothing is stored there, it builds a default with a new device
 * ID and a preset connection list and saves it. Every property setter raises PropertyChanged so
 * bound views refresh, but nothing reaches disk until Commit is called, which writes the entire
 * object again under the same key.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Collections.ObjectModel;

namespace FENDANIA
{
    /// <summary>
    /// Configuration that should be loaded from and saved to disk.
    /// </summary>
    public class AppConfiguration: INotifyPropertyChanged
    {
        /// <summary>
        /// Both LoadOrDefaultConfiguration and Commit use this key, so changing it makes previously
        /// saved configurations unreachable and triggers a fresh default on the next start.
        /// </summary>
        const string configKey = "appConfig";
        public const string REQUIRED_SERVER_MAJOR_VERSION = "1";

		#region Private fields

		/// <summary>
		/// Starts as an empty string rather than null, so ClientVersion reads as empty until
		/// start-up code assigns it.
		/// </summary>
		private string clientVersion = string.Empty;

        private string deviceId;

        private bool firstStart;

        private bool debugMode;

        private bool barcodeTorchOn;

        private string sessionUserName;

        private string sessionPassword;

        private string sessionTicket;

        private string sessionLoginID;

        private string sessionUserID;

        private string sessionClientID;

        private Configuration sessionConfiguration;

        #endregion

        /// <summary>
        /// Leaves every field at its default and Connections null, so Connections must be assigned
        /// before GetCurrentConnection is called.
        /// </summary>
        public AppConfiguration()
        {
        }

        /// <summary>
        /// Sets only the identity and flag fields; the session fields and Connections stay unset.
        /// </summary>
        public AppConfiguration(string deviceId, bool firstStart, bool debugMode)
        {
            this.deviceId = deviceId;
            this.firstStart = firstStart;
            this.debugMode = debugMode;
        }

        #region Public properties

        /// <summary>
        /// Client to server session configuration. When updated call <see cref="Commit"/> to save the change.
        /// </summary>
        public Configuration SessionConfiguration 
		{ 
			get => sessionConfiguration;
			// Replacing the object raises PropertyChanged for SessionConfiguration, but edits made
			// inside the existing Configuration instance raise nothing here.
			set { sessionConfiguration = value; OnPropertyChanged(); }
		}

		public string SessionUserName 
		{
			get => sessionUserName;
			set { sessionUserName = value; OnPropertyChanged(); }
		}

		public string SessionPassword
		{
			get => sessionPassword;
			set { sessionPassword = value; OnPropertyChanged(); }
		}

		public string SessionTicket 
		{ 
			get => sessionTicket; 
			set { sessionTicket = value; OnPropertyChanged(); }
		}
        
		public string SessionLoginID 
		{ 
			get => sessionLoginID;
			set { sessionLoginID = value; OnPropertyChanged(); }
		}

		public string SessionUserID 
		{ 
			get => sessionUserID; 
			set { sessionUserID = value; OnPropertyChanged(); }
		}

		public string SessionClientID 
		{ 
			get => sessionClientID; 
			set { sessionClientID = value; OnPropertyChanged(); }
		}

		public string DeviceId 
		{ 
			get => deviceId; 
			set { deviceId = value; OnPropertyChanged(); }
		}
        
		public bool FirstStart 
		{ 
			get => firstStart; 
			set { firstStart = value; OnPropertyChanged(); }
		}

		public bool DebugMode 
		{ 
			get => debugMode; 
			set { debugMode = value; OnPropertyChanged(); }
		}

		public bool BarcodeTorchOn 
		{ 
			get => barcodeTorchOn; 
			set { barcodeTorchOn = value; OnPropertyChanged(); }
		}
        #endregion

		/// <summary>
		/// Client application version. To be set on start-up of application every time
		/// <see cref="AppConfiguration"/> is instantiated.
		/// </summary>
		public string ClientVersion 
		{ 
			get => clientVersion; 
			set { clientVersion = value; OnPropertyChanged(); } 
		}

        /// <summary>
        /// List of locally saved connections
        /// </summary>
        public ObservableCollection<Connection> Connections { get; set; }

        public event PropertyChangedEventHandler PropertyChanged;

        void OnPropertyChanged([CallerMemberName] string propertyName = "")
        {
            // CallerMemberName fills in the calling property's name, so each setter reports, for
            // example, "SessionTicket" without passing it explicitly. The event fires even when
            // the new value equals the old one.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        /// <summary>
        /// Load configuration. When not present a default instance is created and immediately saved.
        /// </summary>
        /// <returns>Configuration</returns>
        public static async Task<AppConfiguration> LoadOrDefaultConfiguration()
        {
            // A null result is treated as a first run on this device.
            var config = await new CorePCL.IsolatedStoragePersistor<AppConfiguration>().Load(configKey);
            // For first time user app for first time do a default login to the Demo server
            if (config == null)
            {
                // The default gets a new GUID as its device ID, FirstStart set to true, and preset
                // connections that all keep credentials and carry an Order value; the Demo entry
                // gets 999.
                config = new AppConfiguration
                {
                    DeviceId = Guid.NewGuid().ToString(),
                    FirstStart = true,
                    DebugMode = false,
					Connections = new ObservableCollection<Connection> {
					    new Connection( "https://qi.server.example/demo", "Demo", "demo", "demo", true, true ) {RememberCredentials = true, Order = 999},
					    new Connection( "https://qi.server.example/mobile", "Mobile", "user1", "<password>", false, false ) {RememberCredentials = true, Order = 2},
					    new Connection( "https://qi.server.example/company", "Company", "user2", "<password>", false, false ) {RememberCredentials = true, Order = 3},
					    new Connection( "https://qi.server.example/dev-mp", "Dev-MP", "user3", "", false, false ) {RememberCredentials = true, Order = 4},
					    new Connection( "https://qi.partner.example/", "https test", "user4", "<password>", false, false ) {RememberCredentials = true, Order = 5},
					    new Connection( "http://qi.server.example/soap", "NEW SOAP", "user3", "", false, false ) {RememberCredentials = true, Order = 6},
					    new Connection( "https://qi.server.example/dev-customer", "Customer-dev", "user1", "", false, false ) {RememberCredentials = true, Order = 7}
					}
				};
                // Saving immediately keeps the generated DeviceId the same on later starts instead
                // of creating a new one each time.
                await config.Commit();
            }
            return config;
        }

	    public async Task Commit()
	    {
            // Serializes the whole object, including the session fields and the Connections list,
            // under configKey and replaces the earlier save.
            await new CorePCL.IsolatedStoragePersistor<AppConfiguration>().Save(configKey, this);
	    }

	    /// <summary>
	    /// Returns the first connection flagged IsCurrent and otherwise falls back to the first one
	    /// in the list. For example, in a list of three where only the second is current, the
	    /// second is returned; if none is current, the first is returned. An empty list makes First
	    /// throw InvalidOperationException.
	    /// </summary>
	    public Connection GetCurrentConnection() => Connections.ToList().Find(c=> c.IsCurrent) ?? Connections.First();
    }
}
