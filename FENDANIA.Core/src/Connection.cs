using System.Xml.Serialization;

namespace FENDANIA
{
    /// <summary>
    /// A saved connection to a QI application server, kept in AppConfiguration.Connections.
    /// </summary>
    public class Connection
    {
        const string soapPath = "/cgi-bin/icdisp.exe?act=soap";

        /// <summary>
        /// Required for xml serialization.
        /// </summary>
        public Connection()
        {
        }

        public Connection(string url, string name, string username, string password, bool isCurrent, bool isEmbedded)
        {
            Url = url;
            Name = name;
            Username = username;
            Password = password;
            IsCurrent = isCurrent;
            IsEmbedded = isEmbedded;
        }

        /// <summary>Address of the server application, e.g. https://host/demo.</summary>
        public string Url { get; set; }

        public string Name { get; set; }

        public string Username { get; set; }

        public string Password { get; set; }

        public bool IsCurrent { get; set; }

        /// <summary>A preset connection that comes with the application.</summary>
        public bool IsEmbedded { get; set; }

        public bool RememberCredentials { get; set; }

        public int Order { get; set; }

        /// <summary>
        /// The SOAP address of the server: the URL with the dispatcher path.
        /// </summary>
        public string GetServerUrl() => (Url ?? string.Empty).TrimEnd('/') + soapPath;
    }
}
