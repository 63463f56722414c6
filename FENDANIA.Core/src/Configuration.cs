/*
 * Defines the XML-serializable shape of the server's configuration response: user and organization
 * identity, language, main menu and cache settings, optional AI-assistant settings, and a list of
 * interface texts. UpdateLocalizations pushes the language and those texts into a
 * LocalizationManager and also switches the process-wide culture to that language.
 */
using System;
using System.Linq;
using System.Net.Cache;
using System.Xml.Serialization;

namespace FENDANIA
{
    /// <summary>
    /// One server-supplied interface text. UpdateLocalizations uses ID as the localization key and
    /// Text as its value; Icon is not used there.
    /// </summary>
    public class UIText
    {
        [XmlElement]
        public string Icon
        { get; set; }

        [XmlElement]
        public string Text
        { get; set; }

        [XmlElement]
        public string ID
        { get; set; }
    }

    /// <summary>
    /// Client-server configuration, primarily mirroring the server response to client GetConfiguration 
    /// request to the server.
    /// </summary>
    public class Configuration
    {
        /// <summary>
        /// Required for xml serialization.
        /// </summary>
        public Configuration()
        {
        }

        [XmlElement]
        public string Version
        { get; set; }

        [XmlElement]
        public string Language
        { get; set; }

        [XmlElement]
        public string OrganizationName
		{ get; set; }

        /// <summary>
        /// User's full name.
        /// </summary>
        [XmlElement]
        public string UserName
        { get; set; }

        [XmlElement]
        public string UserEmail
        { get; set; }

        /// <summary>
        /// UserID, ClientID and LoginID map to XML attributes on the Configuration element, while
        /// the other properties map to child elements.
        /// </summary>
        [XmlAttribute]
        public string UserID
		{ get; set; }

        [XmlAttribute]
        public string ClientID
		{ get; set; }

        [XmlAttribute]
        public string LoginID
		{ get; set; }

        [XmlElement]
        public string MainMenuID
		{ get; set; }

        [XmlElement]
        public int ClearCache
        { get; set; }

        [XmlElement]
        public string AIServerURL { get; set; }
        [XmlElement]
        public string AIAPIKey { get; set; }
        [XmlElement]
        public string AIModelName { get; set; }
        [XmlElement]
        public bool AIThinking { get; set; }
        [XmlElement]
        public bool AIAllowWeb { get; set; }
        [XmlElement]
        public string AISystemPrompt { get; set; }
        [XmlElement]
        public bool AIAllowAIAssistant { get; set; }

        /// <summary>
        /// True only when the assistant is allowed and the URL, API key and model name are all
        /// non-empty. For example, allowed with URL and key set but an empty model name gives
        /// false. AIThinking and AIAllowWeb have no effect on the result.
        /// </summary>
        public bool IsAIEnabled => AIAllowAIAssistant && !string.IsNullOrEmpty(AIServerURL) && !string.IsNullOrEmpty(AIAPIKey) && !string.IsNullOrEmpty(AIModelName);

        /// <summary>
        /// Each repeated UIText element maps directly into this array, without a wrapping list
        /// element.
        /// </summary>
        [XmlElement("UIText")]
        public UIText[] Texts
        { get; set; }

        public void UpdateLocalizations(LocalizationManager localization)
        {
            // The language must be applied before the texts below, because SetLanguage clears all
            // user texts. An empty Language keeps the manager's current language and the current
            // culture.
            if (!string.IsNullOrEmpty(this.Language) )
            {
                localization.SetLanguage(this.Language);
                try
                {
                    // A culture name that CultureInfo rejects throws, and the catch ignores it.
                    // The manager's language has already changed, but the culture stays as it was.
                    var culture = new System.Globalization.CultureInfo(this.Language);
                    System.Globalization.CultureInfo.CurrentCulture = culture;
                    System.Globalization.CultureInfo.CurrentUICulture = culture;
                    // The DefaultThread settings make the culture apply to threads that start
                    // later, not only to the current one.
                    System.Globalization.CultureInfo.DefaultThreadCurrentCulture = culture;
                    System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
                }
                catch { }
            }

            // Each UIText becomes a LocalizedText with ID as Key and Text as Value, merged as
            // overrides over the common texts. No Texts give no overrides.
            localization.UpdateLocalizations((this.Texts ?? new UIText[0]).ToList().ConvertAll(uit => new LocalizedText
            {
                Key = uit.ID,
                Value = uit.Text
            }));
        }
    }
}
