/*
 * The data of the QI server replacement: users, tickets, form definitions and tables. Shipped
 * files are read from the data folder; users and tables that the clients change are written to
 * the state folder, which is read first on the next start. Callers hold Sync while they work.
 */
using System.Security.Cryptography;
using System.Xml.Linq;
using System.Xml.Serialization;
using FENDANIA;
using FENDANIA.DataModel;

namespace QIServer
{
    /// <summary>
    /// An answer the server refuses with: a SOAP fault whose fault string is the message.
    /// </summary>
    public class QIFault : Exception
    {
        public QIFault(string message, string loginError = null) : base(message)
        {
            LoginError = loginError;
        }

        public string LoginError { get; }
    }

    public class User
    {
        [XmlAttribute] public string Login { get; set; }
        [XmlAttribute] public string Password { get; set; }
        [XmlAttribute] public string Name { get; set; }
        [XmlAttribute] public string Email { get; set; }
        [XmlAttribute] public string Organization { get; set; }
        [XmlAttribute] public string Language { get; set; }
        [XmlAttribute] public string UserID { get; set; }
        [XmlAttribute] public string ClientID { get; set; }
        [XmlAttribute] public string LoginID { get; set; }
        [XmlAttribute] public string MainMenuID { get; set; }
        /// <summary>Version of the QI application the user's configuration reports (default 1.0).</summary>
        [XmlAttribute] public string Version { get; set; }
        /// <summary>Identity at the national identity provider (NIA login).</summary>
        [XmlAttribute] public string PersonalId { get; set; }
        [XmlAttribute] public string ContractNumber { get; set; }
        /// <summary>A service account that may call the registration and password functions.</summary>
        [XmlAttribute] public bool Service { get; set; }
        /// <summary>Whether the user may use the AI assistant.</summary>
        [XmlAttribute] public bool AIAssistant { get; set; }
    }

    [XmlRoot("Users")]
    public class UserList
    {
        /// <summary>Comma list of the external applications that may log in (LoginMobileExt).</summary>
        [XmlAttribute] public string ExtAppIds { get; set; }
        [XmlElement("UIText")] public List<UIText> Texts { get; set; } = new List<UIText>();
        [XmlElement("User")] public List<User> Users { get; set; } = new List<User>();
    }

    [XmlRoot("Table")]
    public class Table
    {
        [XmlElement("Record")] public List<Record> Records { get; set; } = new List<Record>();
    }

    /// <summary>
    /// A form definition file: the form as clients get it, and the server's own rules that the
    /// file holds in extra attributes (removed before a client sees the form).
    /// </summary>
    public class ServerForm
    {
        public Form Form;
        public string TimeStamp;
        public DateTime Written;
        /// <summary>DSPFID → table and the field that links rows to the master id ("RecID": the row itself).</summary>
        public Dictionary<string, (string Table, string MasterField, int MaxRecords)> Datasets = new();
        /// <summary>(DSPFID, field) → rule attributes: Default, Formula, Lookup, LookupMap, Attachment.</summary>
        public Dictionary<(string, string), Dictionary<string, string>> Fields = new();
        /// <summary>(DSPFID, filter id) → condition "field=value".</summary>
        public Dictionary<(string, string), string> Filters = new();
        /// <summary>Function id → macro "field=value;…".</summary>
        public Dictionary<string, string> Macros = new();

        public string Rule(string dspfid, string field, string name) =>
            Fields.TryGetValue((dspfid, field), out var rules) && rules.TryGetValue(name, out var value) ? value : null;
    }

    public class Store
    {
        static readonly string[] fieldRules = { "Default", "Formula", "Lookup", "LookupMap", "Attachment" };

        readonly string dataDir;
        readonly Dictionary<string, User> tickets = new();
        readonly Dictionary<string, Table> tables = new();
        readonly Dictionary<string, ServerForm> forms = new();

        public readonly object Sync = new object();

        public Store(string dataDir, string stateDir)
        {
            this.dataDir = dataDir;
            StateDir = stateDir;
            Directory.CreateDirectory(Path.Combine(stateDir, "tables"));
            Directory.CreateDirectory(Path.Combine(stateDir, "files"));
            UserList = Load<UserList>("users.xml");
        }

        public string StateDir { get; }

        public UserList UserList { get; }

        /// <summary>The file in the state folder when it is there, else the shipped one.</summary>
        string Source(string name)
        {
            var state = Path.Combine(StateDir, name);
            return File.Exists(state) ? state : Path.Combine(dataDir, name);
        }

        T Load<T>(string name)
        {
            using var stream = File.OpenRead(Source(name));
            return (T)new XmlSerializer(typeof(T)).Deserialize(stream);
        }

        void Save<T>(string name, T value)
        {
            var path = Path.Combine(StateDir, name);
            using (var stream = File.Create(path + ".tmp"))
            {
                new XmlSerializer(typeof(T)).Serialize(stream, value);
            }
            File.Move(path + ".tmp", path, true);
        }

        public void SaveUsers() => Save("users.xml", UserList);

        public User FindUser(string login) =>
            UserList.Users.Find(u => string.Equals(u.Login, login, StringComparison.OrdinalIgnoreCase));

        public string IssueTicket(User user)
        {
            var ticket = Convert.ToHexString(RandomNumberGenerator.GetBytes(16));
            tickets[ticket] = user;
            return ticket;
        }

        public void EndTicket(string ticket) => tickets.Remove(ticket ?? string.Empty);

        public User UserOf(string ticket) =>
            tickets.TryGetValue(ticket ?? string.Empty, out var user) ? user : throw new QIFault("ICCM - Ticket is invalid or has expired. (#ICCM_T_EXPR#)");

        public Table Table(string name)
        {
            if (!tables.TryGetValue(name, out var table))
            {
                tables[name] = table = Load<Table>(Path.Combine("tables", name + ".xml"));
            }
            return table;
        }

        public void SaveTable(string name) => Save(Path.Combine("tables", name + ".xml"), Table(name));

        /// <summary>
        /// A new record id, unique across the tables; shipped rows use ids below 10000.
        /// </summary>
        public string NewId()
        {
            var counter = Path.Combine(StateDir, "nextid.txt");
            int next = File.Exists(counter) ? int.Parse(File.ReadAllText(counter)) : 10000;
            File.WriteAllText(counter, (next + 1).ToString());
            return $"{next},11241";
        }

        public string FilesDir => Path.Combine(StateDir, "files");

        /// <summary>A shipped data file (files/, html/) by its plain name, or null.</summary>
        public string DataFile(string folder, string name)
        {
            var path = Path.Combine(dataDir, folder, Path.GetFileName(name ?? string.Empty));
            return File.Exists(path) ? path : null;
        }

        /// <summary>
        /// All form definitions, each read again whenever its file changed.
        /// </summary>
        public IEnumerable<ServerForm> Forms()
        {
            foreach (var file in Directory.GetFiles(Path.Combine(dataDir, "forms"), "*.xml"))
            {
                var written = File.GetLastWriteTimeUtc(file);
                if (!forms.TryGetValue(file, out var form) || form.Written != written)
                {
                    forms[file] = form = ReadForm(file, written);
                }
                yield return form;
            }
        }

        public ServerForm Form(string pfid) => Forms().FirstOrDefault(f => f.Form.PFID == pfid);

        /// <summary>The form that holds the macro function with the id.</summary>
        public ServerForm FormOfFunction(string pfpfid) => Forms().FirstOrDefault(f => f.Macros.ContainsKey(pfpfid ?? string.Empty));

        static ServerForm ReadForm(string file, DateTime written)
        {
            var text = File.ReadAllText(file);
            var xml = XDocument.Parse(text);
            var result = new ServerForm
            {
                Written = written,
                TimeStamp = Convert.ToHexString(SHA1.HashData(System.Text.Encoding.UTF8.GetBytes(text))).Substring(0, 16),
            };
            foreach (var dataset in xml.Descendants("Dataset"))
            {
                var dspfid = (string)dataset.Attribute("DSPFID");
                result.Datasets[dspfid] = ((string)dataset.Attribute("Table"), (string)dataset.Attribute("MasterField"), (int?)dataset.Attribute("MaxRecords") ?? int.MaxValue);
                foreach (var field in dataset.Descendants("FieldDef"))
                {
                    result.Fields[(dspfid, (string)field.Attribute("Name"))] = fieldRules
                        .Where(r => field.Attribute(r) != null).ToDictionary(r => r, r => (string)field.Attribute(r));
                }
                foreach (var filter in dataset.Descendants("Filter"))
                {
                    result.Filters[(dspfid, (string)filter.Attribute("ID"))] = (string)filter.Attribute("Condition");
                }
            }
            foreach (var function in xml.Root.Elements("Function").Where(f => f.Attribute("Set") != null))
            {
                result.Macros[(string)function.Attribute("PFPFID")] = (string)function.Attribute("Set");
            }
            foreach (var attribute in xml.Descendants().Attributes().Where(a => a.Name == "Table" || a.Name == "MasterField" || a.Name == "MaxRecords" || a.Name == "Set" || a.Name == "Condition" || fieldRules.Contains(a.Name.LocalName)).ToList())
            {
                attribute.Remove();
            }
            result.Form = FormHelper.Deserialize(xml.ToString());
            result.Form.TimeStamp = result.TimeStamp;
            return result;
        }
    }
}
