/*
 * Resolves interface texts by key in two layers: common texts loaded from CSV files embedded in
 * the assembly, and user texts from the server that override them. Common texts are cached per
 * language in a static list shared by all instances and guarded by a lock, so each language's
 * files are parsed once per process. SetLanguage must run before user texts are added because it
 * clears them. GetText then checks user texts, then common texts, and finally returns a visible
 * marker string.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using FENDANIA;

namespace FENDANIA
{
    public class LocalizedText
    {
        public string Key
        { get; set; }

        public string Value
        { get; set; }
    }

    /// <summary>
    /// Localization manager has access to localization files of Core library and its own.
    /// It knows the culture.
    /// </summary>
    public class LocalizationManager
    {
        /// <summary>
        /// The dictionary object held here is the one stored in the static cache, so every instance
        /// using the same language shares it.
        /// </summary>
        Dictionary<string, LocalizedText> _commonTexts;
        const string defaultLanguageFileSuffix = "localization.csv";

        string currentLanguage;
        public string CurrentLanguage => currentLanguage;
        
        public System.Globalization.CultureInfo GetCurrentCulture()
        {
            // Falls back to the thread's current culture when currentLanguage is null or not
            // accepted by CultureInfo.
            try { return new System.Globalization.CultureInfo(currentLanguage); } catch { return System.Globalization.CultureInfo.CurrentCulture; }
        }
		readonly Dictionary<string, LocalizedText> _userTexts = new Dictionary<string, LocalizedText>();

        public LocalizationManager()
        {
            // Starts with the two-letter code of the current culture, for example "de" for a
            // German-Austria culture.
            SetLanguage(System.Globalization.CultureInfo.CurrentCulture.TwoLetterISOLanguageName);
        }

        /// <summary>
        /// Reset the current language and all user configured texts. Load matching
        /// language manifest streams from assembly.
        /// </summary>
        /// <param name="twoLetterISOLanguageName">Two letter ISO code</param>
        public void SetLanguage(string twoLetterISOLanguageName)
        {
            // Server overrides belong to the previous language, so they are dropped before the new
            // language's common texts are selected.
            _userTexts.Clear();
            this.currentLanguage = twoLetterISOLanguageName;
            var asm = Assembly.GetExecutingAssembly();
            _commonTexts = this.LoadAssemblyLocalization(asm, twoLetterISOLanguageName);
        }

        private Dictionary<string, LocalizedText> LoadAssemblyLocalization(Assembly a, string twoLetterISOLanguageName)
        {
            // The lock covers both the lookup and the load, so two threads asking for the same new
            // language cannot load it twice. The list is scanned linearly, and entries are never
            // removed.
            lock (_sharedCommonTexts)
            {
                foreach (var pair in _sharedCommonTexts)
                {
                    if (pair.Key == twoLetterISOLanguageName)
                        return pair.Value;
                }

                var commonTexts = new Dictionary<string, LocalizedText>();
                _sharedCommonTexts.AddLast(new KeyValuePair<string, Dictionary<string, LocalizedText>>(twoLetterISOLanguageName, commonTexts));

                // For example, "DE" gives "localization_de.csv". The default suffix
                // "localization.csv" does not match these names, because they end in "_de.csv".
                var specificLanguageFileSuffix = string.Format("localization_{0}.csv", twoLetterISOLanguageName.ToLower());
                // The default files load first and the language-specific files second, so a
                // language file's row replaces the default row with the same key.
                this.LoadLanguageStreams(commonTexts, this.FindResourceStreams(a, defaultLanguageFileSuffix));
                this.LoadLanguageStreams(commonTexts, this.FindResourceStreams(a, specificLanguageFileSuffix));

                return commonTexts;
            }
        }

        private void LoadLanguageStreams(Dictionary<string, LocalizedText> dict, List<Stream> list)
        {
            foreach (var stm in list)
            {
                // Disposing the reader also closes the resource stream taken from the assembly.
                using (var reader = new StreamReader(stm, Encoding.UTF8))
                {
                    var csvReader = new CsvReader<LocalizedText>(reader);
                    UpdateCommonLocalizations(dict, csvReader.ReadAll().ToList());
                }
            }
        }

        private void UpdateCommonLocalizations(Dictionary<string, LocalizedText> dict, IList<LocalizedText> texts)
        {
            foreach (var t in texts)
            {
                // Rows with an empty or missing key are skipped silently.
                if (string.IsNullOrEmpty(t.Key))
                    continue; //note nothing

                // When several rows or files share a key, the last one read wins.
                if (dict.ContainsKey(t.Key))
                {
                    dict[t.Key] = t;
                }
                else
                {
                    dict.Add(t.Key, t);
                }
            }
        }

        public void UpdateLocalizations(List<LocalizedText> texts)
        {
            foreach (var t in texts)
            {
                // An existing override is always replaced. A new key is stored only if it differs
                // from the common text. For example, if the common text for "OK" is "OK" and the
                // server also sends "OK", nothing is stored; if the server sends "Fine", that
                // override is stored.
                if (_userTexts.ContainsKey(t.Key))
                {
                    _userTexts[t.Key] = t;
                }
                else
                {
                    LocalizedText text;
                    if (_commonTexts.TryGetValue(t.Key, out text) && t.Value == text.Value) //don't insert items equal to common
                        continue;

                    _userTexts.Add(t.Key, t);
                }
            }
        }

        private List<Stream> FindResourceStreams(Assembly assembly, string dataResourceName)
        {
            List<Stream> result = new List<Stream>();

            string[] resourceNames = assembly.GetManifestResourceNames();
            foreach (var resourceName in resourceNames)
            {
                // Any resource whose name ends with the suffix matches, whatever namespace or
                // folder prefix it has, so several files can feed one language.
                if (resourceName.EndsWith(dataResourceName))
                {
                    result.Add(assembly.GetManifestResourceStream(resourceName));
                }
            }
            return result;
        }

        public string GetText(string key)
        {
			if (_userTexts.ContainsKey(key))
            {
                return _userTexts[key].Value;
            }
            else
            {
                LocalizedText text;
                if (_commonTexts.TryGetValue(key, out text))
                    return text.Value;
            }
            // For example, a missing key "Save" with language "en" gives "?Save?en", which makes
            // missing translations visible on screen.
            return string.Format("?{0}?{1}", key, currentLanguage);
        }

        public string GetText(string key, params object[] values)
        {
            // The resolved text serves as the format string. A braced sequence in a translation
            // that is not a valid placeholder makes string.Format throw FormatException.
            return string.Format(GetText(key), values);
        }

        public Dictionary<string, string> GetItems()
        {
            // Starts from the common values and then overlays the user overrides, matching the
            // precedence used by GetText.
            var dict = _commonTexts.ToDictionary(item => item.Key, item => item.Value.Value);
            foreach (var p in _userTexts)
            {
                var t = p.Value;
                if (dict.ContainsKey(t.Key))
                {
                    dict[t.Key] = t.Value;
                }
                else
                {
                    dict.Add(t.Key, t.Value);
                }
            }
            return dict;
        }

        //static shared instance
        static LinkedList<KeyValuePair<string, Dictionary<string, LocalizedText>>> _sharedCommonTexts = new LinkedList<KeyValuePair<string, Dictionary<string, LocalizedText>>>();
    }
}
