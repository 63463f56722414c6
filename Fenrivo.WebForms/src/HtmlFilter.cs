/*
 * Rewrites HTML fragments by rules taken from the current controller's HTML filter configuration
 * or added through the Add methods. ProcessHtml runs a fixed pipeline: literal or regex
 * replacements on the raw string, parsing with HtmlAgilityPack, removal of nodes selected by
 * XPath, rewriting of inline font styles, serialization, and a second set of replacements.
 * FontFilterType steers the font step: None leaves styles alone, Remove drops font declarations
 * matching a configured FontCss, and ReplaceWithStyles turns them into class names. The rule lists
 * are filled in initialize during construction and read by every ProcessHtml call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using HtmlAgilityPack;

namespace Fenrivo.WebForms
{
    public class HtmlFilter
    {
        /// <summary>
        /// Matches a whole style attribute as repeated name:value declarations separated by
        /// semicolons; \G and $ make it cover the entire string, so text that does not fit yields
        /// no match, and each declaration adds one capture to sname and one to svalue.
        /// </summary>
        private static readonly Regex _stylesRegex =
            new Regex(
                @"\G(\s*(;\s*)*(?<sname>[^:]+?)\s*:\s*(?<svalue>[^;]*))*\s*(;\s*)*$",
                RegexOptions.Singleline | RegexOptions.Multiline | RegexOptions.ExplicitCapture);
        /// <summary>
        /// Together with _isInitialized, guards initialize so the configuration is copied into this
        /// instance's rule lists only once.
        /// </summary>
        private object _syncLock = new object();
        private volatile bool _isInitialized = false;

        /// <summary>
        /// XPath plus deep flag: a deep rule removes the matched node with its subtree, otherwise
        /// the element is unwrapped and its children stay in its place.
        /// </summary>
        private List<Tuple<string, bool>> _nodesToRemove = new List<Tuple<string, bool>>();
        /// <summary>
        /// Each tuple is (pattern is a regex, old value or pattern, replacement), applied in list
        /// order before parsing; _replaceAfter has the same shape and runs after serialization.
        /// </summary>
        private List<Tuple<bool, string, string>> _replaceBefore = new List<Tuple<bool, string, string>>();
        private List<Tuple<bool, string, string>> _replaceAfter = new List<Tuple<bool, string, string>>();
        private List<FontCss> _fontsToRemove = new List<FontCss>();

        public HtmlFontFilterType FontFilterType { get; set; }

        public HtmlFilter()
        {
            // Remove is the default; a present configuration overrides it by casting its
            // FontFilterType value to the enum.
            FontFilterType = HtmlFontFilterType.Remove;
            initialize();
            var config = QI.Controller.Current?.Config?.HtmlFilter;
            if (config != null)
            {
                FontFilterType = (HtmlFontFilterType)config.FontFilterType;
            }
        }

        private void initialize()
        {
            if (!_isInitialized)
            {
                lock (_syncLock)
                {
                    var filterConfig = QI.Controller.Current?.Config?.HtmlFilter;
                    if (filterConfig != null)
                    {
                        // Each Remove entry uses only its first non-empty field in the order Path,
                        // Font, FontStyle; an entry with none of them adds no rule.
                        foreach (var remove in filterConfig.Remove)
                        {
                            if (!string.IsNullOrEmpty(remove.Path))
                            {
                                _nodesToRemove.Add(new Tuple<string, bool>(remove.Path, remove.Deep.ToBool()));
                            }
                            else if (!string.IsNullOrEmpty(remove.Font))
                            {
                                // SetValue lower-cases "Font", so remove.Font is parsed as a
                                // shorthand and an invalid value throws out of the constructor.
                                var font = new FontCss("Font", remove.Font);
                                font.Color = remove.Color;
                                _fontsToRemove.Add(font);
                            }
                            else if (!string.IsNullOrEmpty(remove.FontStyle))
                            {
                                // A declaration list such as "font-weight: bold; color: red" fills
                                // the matching font properties and Color; other declarations are
                                // ignored.
                                var styles = parseStyles(remove.FontStyle);
                                var font = new FontCss();
                                foreach (var style in styles)
                                {
                                    if (style.Key.StartsWith("font", StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        font.SetValue(style.Key, style.Value);
                                    }
                                    else if ("color".Equals(style.Key, StringComparison.InvariantCultureIgnoreCase))
                                    {
                                        font.Color = style.Value;
                                    }
                                }
                                _fontsToRemove.Add(font);
                            }
                        }

                        foreach (var replaceBefore in filterConfig.ReplaceBefore)
                        {
                            _replaceBefore.Add(new Tuple<bool, string, string>(replaceBefore.RegEx.ToBool(), replaceBefore.OldValue, replaceBefore.NewValue));
                        }

                        foreach (var replaceAfter in filterConfig.ReplaceAfter)
                        {
                            _replaceAfter.Add(new Tuple<bool, string, string>(replaceAfter.RegEx.ToBool(), replaceAfter.OldValue, replaceAfter.NewValue));
                        }
                    }

                    _isInitialized = true;
                }
            }
        }

        public void AddFontDefinitionToRemove(FontCss font)
        {
            _fontsToRemove.Add(font);
        }

        public void AddNodeToRemove(string path, bool deep)
        {
            _nodesToRemove.Add(new Tuple<string, bool>(path, deep));
        }

        /// <summary>
        /// With keepGrandChildren the children are moved after oldChild from last to first, so
        /// children A, B, C become oldChild, A, B, C and end up as A, B, C once oldChild is
        /// removed.
        /// </summary>
        public static HtmlNode RemoveChild(HtmlNode node, HtmlNode oldChild, bool keepGrandChildren)
        {
            if (oldChild == null)
            {
                throw new ArgumentNullException("oldChild");
            }

            if (oldChild.ChildNodes != null && keepGrandChildren)
            {
                //Move all child to node
                var len = oldChild.ChildNodes.Count;
                for (var i = len - 1; i >= 0; i--)
                {
                    var child = oldChild.ChildNodes[i];
                    node.InsertAfter(child, oldChild);
                }
            }

            node.RemoveChild(oldChild);
            return oldChild;
        }

        public string ProcessHtml(string html)
        {
            // Null or empty input is returned unchanged, without any replacement applied.
            if (string.IsNullOrEmpty(html)) return html;

            foreach (var replaceBefore in _replaceBefore)
            {
                if (replaceBefore.Item1)
                {
                    // Item2 is a regex pattern here, so configured values must be valid .NET regex
                    // syntax, and the replacement may use $1-style group references.
                    html = Regex.Replace(html, replaceBefore.Item2, replaceBefore.Item3);
                }
                else
                {
                    html = html.Replace(replaceBefore.Item2, replaceBefore.Item3);
                }
            }

            var document = new HtmlDocument();
            // Asks HtmlAgilityPack to repair improperly nested tags while parsing.
            document.OptionFixNestedTags = true;
            document.LoadHtml(html);
            // Node removal runs before font processing, so styles inside removed subtrees are
            // never examined.
            removeNodes(document);
            processFonts(document);

            html = document.DocumentNode.OuterHtml;

            foreach (var replaceAfter in _replaceAfter)
            {
                if (replaceAfter.Item1)
                {
                    html = Regex.Replace(html, replaceAfter.Item2, replaceAfter.Item3);
                }
                else
                {
                    html = html.Replace(replaceAfter.Item2, replaceAfter.Item3);
                }
            }

            return html;
        }

        private void removeNodes(HtmlDocument doc)
        {
            foreach (var nodeToRemove in _nodesToRemove)
            {
                var path = nodeToRemove.Item1;
                var deep = nodeToRemove.Item2;
                var nodes = doc.DocumentNode.SelectNodes(path);
                if (nodes != null)
                {
                    // The deep flag is inverted into keepGrandChildren: deep rules drop the
                    // subtree, others keep the node's children.
                    foreach (var node in nodes)
                        HtmlFilter.RemoveChild(node.ParentNode, node, !deep);
                }
            }
        }

        private void processFonts(HtmlDocument doc)
        {
            // None leaves every style attribute untouched.
            if (FontFilterType == HtmlFontFilterType.None) return;
            // Only elements carrying a style attribute are visited; SelectNodes returns null, not
            // an empty list, when nothing matches.
            var nodes = doc.DocumentNode.SelectNodes("//*[@style]");
            if (nodes != null)
            {
                foreach (var node in nodes)
                {
                    var styles = parseStyles(node.GetAttributeValue("style", string.Empty));
                    var font = new FontCss();
                    var sb = new StringBuilder();
                    // Font declarations and color go into font; every other declaration is copied
                    // into sb as name:value;, so "color: red; margin: 0" leaves only margin:0;
                    // there.
                    foreach (var style in styles)
                    {
                        //Style Name can be font-style, font-weight, font, etc
                        if (style.Key.StartsWith("font", StringComparison.InvariantCultureIgnoreCase))
                        {
                            // Empty values are skipped so they neither reach SetValue nor
                            // overwrite earlier parts.
                            if (!string.IsNullOrEmpty(style.Value))
                                font.SetValue(style.Key, style.Value);
                        }
                        else if ("color".Equals(style.Key, StringComparison.InvariantCultureIgnoreCase))
                        {
                            if (!string.IsNullOrEmpty(style.Value))
                                font.Color = style.Value;
                        }
                        else
                        {
                            sb.AppendFormat("{0}:{1};", style.Key, style.Value);
                        }
                    }

                    if (FontFilterType == HtmlFontFilterType.ReplaceWithStyles)
                    {
                        // Family, size, weight and color become class names placed before any
                        // existing class: font-family:Arial;font-size:12.00pt;color:red with class
                        // x gives "font-family-arial font-size-12pt color-red  x"; style and
                        // variant get no class, and all font and color declarations leave the
                        // style.
                        if (!font.IsEmpty())
                        {
                            var cls = node.GetAttributeValue("class", string.Empty);
                            var sbCls = new StringBuilder();
                            if (!string.IsNullOrEmpty(font.Family))
                            {
                                sbCls.AppendFormat("font-family-{0} ", font.Family.ToLowerInvariant());
                            }

                            font.Family = null;

                            if (!string.IsNullOrEmpty(font.Size))
                            {
                                sbCls.AppendFormat("font-size-{0} ",
                                    font.Size.Replace(".00", string.Empty).ToLowerInvariant());
                                font.Size = null;
                            }

                            if (!string.IsNullOrEmpty(font.Weight))
                            {
                                sbCls.AppendFormat("font-weight-{0} ", font.Weight.ToLowerInvariant());
                            }

                            if (!string.IsNullOrEmpty(font.Color))
                            {
                                sbCls.AppendFormat("color-{0} ", font.Color);
                            }

                            if (!string.IsNullOrEmpty(cls))
                            {
                                sbCls.Append(" ");
                                sbCls.Append(cls);
                            }

                            node.SetAttributeValue("class", sbCls.ToString());
                        }
                    }
                    else
                    {
                        // The remaining font style is appended once when it equals none of the
                        // configured fonts.
                        if (!_fontsToRemove.Any(fontToRemove => font.Equals(fontToRemove)))
                        {
                            // Surviving declarations come back as longhands, so font: bold 12pt
                            // Arial is written as "font-weight: bold;font-size: 12pt;font-family:
                            // Arial;", followed by color:...; when a color was set.
                            var fontStyle = font.ToString();
                            if (!string.IsNullOrEmpty(fontStyle)) sb.Append(fontStyle);
                            if (!string.IsNullOrEmpty(font.Color)) sb.AppendFormat("color:{0};", font.Color);
                        }
                    }

                    // An element left with no declarations loses its style attribute entirely.
                    if (sb.Length == 0)
                    {
                        node.Attributes["style"].Remove();
                    }
                    else
                    {
                        node.SetAttributeValue("style", sb.ToString());
                    }
                }
            }
        }

        /// <summary>
        /// Reads the sname and svalue captures pairwise into a map; a repeated name keeps its last
        /// value, and a string the regex rejects gives an empty map, which makes processFonts
        /// remove the style attribute.
        /// </summary>
        IDictionary<string, string> parseStyles(string s)
        {
            IDictionary<string, string> result = new Dictionary<string, string>();
            Match m;

            if ((m = _stylesRegex.Match(s, 0)).Success)
            {
                CaptureCollection nameCaptures = m.Groups["sname"].Captures;
                CaptureCollection valueCaptures = m.Groups["svalue"].Captures;

                for (int i = 0; i < nameCaptures.Count; i++)
                {
                    string name = nameCaptures[i].ToString();
                    string value = valueCaptures[i].ToString();
                    result[name] = value;
                }
            }

            return result;
        }
    }
}
