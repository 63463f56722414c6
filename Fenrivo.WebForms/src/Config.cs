using System;
using System.IO;
using System.Xml;
using System.Xml.Serialization;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.Hosting;
using FENDANIA;
using IO = System.IO;

namespace Fenrivo.WebForms
{
	/// <summary>
	/// Class for storing Configuration
	/// </summary>
	public class Config : IDisposable
	{
		[XmlElement]
		public string Server { get; set; }

		[XmlElement]
		public string EncryptionIV { get; set; }

		[XmlElement]
		public string EncryptionKey { get; set; }

		[XmlElement]
		public string HttpHeaders { get; set; }

		[XmlElement]
		public string DefaultFormID { get; set; }

		[XmlElement]
		public string DefaultFormMasterID { get; set; }

		[XmlElement]
		public string RegistrationLogin { get; set; }

		[XmlElement]
		public string RegistrationPassword { get; set; }

		[XmlElement]
		public bool IsDevelopment { get; set; }

		[XmlElement]
		public bool UseFormCache { get; set; }

        [XmlElement]
		public bool EncryptIDs { get; set; }

        /// <summary>
        /// Allows users to register themselves
        /// </summary>
        [XmlElement]
		public bool RegistrationEnabled { get; set; } = false;

		[XmlElement]
		public bool PasswordRecoveryEnabled { get; set; }

        [XmlElement]
		public string QICommunicationLog { get; set; }

		[XmlElement]
		public string PasswordComplexityRexEx { get; set; }

		[XmlElement]
		public string PageTitle { get; set; }

		[XmlElement]
		public string PasswordHelp { get; set; }

		[XmlElement]
		public string GeneralLogin { get; set; }

		[XmlElement]
		public string GeneralPassword { get; set; }

		[XmlElement]
		public string ExtAppId { get; set; }

		/// <summary>
		/// Portal display version (can be used on login aspx)
		/// </summary>
		[XmlElement]
		public string Version { get; set; }

        /// <summary>
        /// Enables debug, do not use in production!
        /// </summary>
        public bool Debug { get; set; }

        [XmlElement("UIText")]
		public List<LocalizedText> TextRedefinitions { get; set; }

		public bool SetFormIdClass { get; set; }

		/// <summary>
		/// Registration requires create registration approval checkbox on the portal
		/// </summary>
        [XmlElement]
		public bool RegistrationApprovalCheckbox { get; set; } = false;

        /// <summary>
        /// Filter config for custom HTML editor filter
        /// </summary>
		[XmlElement]
		public HtmlFilterConfig HtmlFilter { get; set; }

		IO.FileSystemWatcher _watcher;
		/// <summary>
		/// Watch the file system for changes
		/// </summary>
		[XmlIgnore]
		public bool ReflectChanges
		{
			get
			{
				return _watcher != null;
			}
			set
			{
				if (!value)
				{
					if (_watcher != null)
					{
						try
						{
							IO.FileSystemWatcher prevWatcher = Interlocked.Exchange(ref _watcher, null);
							prevWatcher?.Dispose();
						}
						catch (NullReferenceException)
						{
						}
					}
				}
				else
				{
					if (_watcher != null || string.IsNullOrEmpty(_fileName))
						return;

					SetWatching(_fileName);
				}
			}
		}

		/// <summary>
		/// Create instance from the given xml file.
		/// </summary>
		public static Config LoadFromFile(bool reflectChanges = true)
		{
			return LoadFromFile(HostingEnvironment.MapPath("~/WebForms.config"), reflectChanges);
		}

		/// <summary>
		/// Create instance from the given xml file.
		/// </summary>
		public static Config LoadFromFile(string fileName, bool reflectChanges = true)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(Config));
			Config c;

			using (IO.FileStream fs = IO.File.OpenRead(fileName))
			{
				fs.Seek(0, IO.SeekOrigin.Begin);
				var tr = new IO.StreamReader(fs, Encoding.UTF8);
				c = serializer.Deserialize(tr) as Config;
			}

			c._fileName = fileName;

			if (reflectChanges)
			{
				c.SetWatching(fileName);
			}

			return c;
		}

		void SetWatching(string fileName)
		{
			if (_watcher == null)
			{
				_fileName = fileName;
				_watcher = new IO.FileSystemWatcher(IO.Path.GetDirectoryName(fileName), "*.config");
				_watcher.Changed += FileChanged;
				_watcher.Renamed += FileChanged;
				_watcher.EnableRaisingEvents = true;
			}
		}

		void FileChanged(object sender, IO.FileSystemEventArgs args)
		{
			try
			{
				if (args.Name == IO.Path.GetFileName(_fileName))
				{
					using (Config newConfig = LoadFromFile(_fileName, false))
					{
						CopyFrom(newConfig);
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Init this instance settings with the configuration from the given file
		/// </summary>
		public void InitFromFile(string fileName, bool reflectChanges = true)
		{
			using (Config newConfig = LoadFromFile(fileName, false))
			{
				CopyFrom(newConfig);
			}

			// This instance watches the file, not the loaded copy, which is disposed.
			if (reflectChanges)
			{
				SetWatching(fileName);
			}
		}

		void CopyFrom(Config config)
		{
			// Every setting of the file; ReflectChanges is this instance's own.
			foreach (var property in typeof(Config).GetProperties())
			{
				if (property.CanWrite && !Attribute.IsDefined(property, typeof(XmlIgnoreAttribute)))
					property.SetValue(this, property.GetValue(config));
			}
			_fileName = config._fileName;
		}

		/// <summary>
		/// Writes the configuration to the file it was loaded from.
		/// </summary>
		public void Save()
		{
			if (string.IsNullOrEmpty(_fileName))
			{
				throw new Exception("Config was not loaded from file. Use Save(fileName) instead.");
			}

			Save(_fileName);
		}

		public void Save(string fileName)
		{
			XmlSerializer serializer = new XmlSerializer(typeof(Config));
			using (IO.FileStream fs = IO.File.Create(fileName))
			{
                IO.StreamWriter wr = new IO.StreamWriter(fs, Encoding.UTF8);
                XmlWriter tr = XmlWriter.Create(wr, new XmlWriterSettings() { Encoding = Encoding.UTF8, Indent = true });
                serializer.Serialize(tr, this);
				tr.Flush();
				fs.Flush();
			}

			if (string.IsNullOrEmpty(_fileName))
			{
				_fileName = fileName;
			}
		}

		public void Dispose()
		{
			_watcher?.Dispose();
		}
        
		string _fileName;
	}

	public class HtmlFilterConfig
	{
		[XmlElement]
		public int FontFilterType { get; set; }

		[XmlElement]
		public List<ReplaceBefore> ReplaceBefore { get; set; }

		[XmlElement]
		public List<Remove> Remove { get; set; }

		[XmlElement]
		public List<ReplaceAfter> ReplaceAfter { get; set; }
	}
}
