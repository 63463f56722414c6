/*
 * Define the XML-serialized entries of the HTML filter configuration, each field held as an
 * attribute string that HtmlFilter interprets.
 */
using System.Xml.Serialization;

namespace Fenrivo.WebForms
{
    /// <summary>
    /// Path is an XPath and Deep a flag for dropping the subtree; otherwise Font, a shorthand, or
    /// FontStyle, a declaration list, together with Color describes inline fonts to strip.
    /// </summary>
    public class Remove
    {
        [XmlAttribute]
        public string Path { get; set; }
        [XmlAttribute]
        public string Deep { get; set; }
        [XmlAttribute]
        public string Font { get; set; }
        [XmlAttribute]
        public string FontStyle { get; set; }
        [XmlAttribute]
        public string Color { get; set; }
    }

    /// <summary>
    /// RegEx marks OldValue as a regex pattern instead of literal text; ReplaceAfter means the same
    /// after serialization.
    /// </summary>
    public class ReplaceBefore
    {
        [XmlAttribute]
        public string RegEx { get; set; }
        [XmlAttribute]
        public string OldValue { get; set; }
        [XmlAttribute]
        public string NewValue { get; set; }
    }

    public class ReplaceAfter
    {
        [XmlAttribute]
        public string RegEx { get; set; }
        [XmlAttribute]
        public string OldValue { get; set; }
        [XmlAttribute]
        public string NewValue { get; set; }
    }
}
