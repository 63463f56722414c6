/*
 * Holds the font-related parts of a CSS style (style, variant, weight, size and family) plus a
 * separate color, and compares or re-emits them as CSS. Values arrive through SetValue, either one
 * longhand property at a time or as a font shorthand that a regular expression splits into its
 * parts. The five font properties live in an array parallel to the static property-name array, so
 * the named properties and ToCssString read and write the same slots by index. Color is kept
 * outside that array and is never written by ToCssString.
 */
using System;
using System.Text;
using System.Text.RegularExpressions;

namespace Fenrivo.WebForms
{
    public class FontCss
    {
        /// <summary>
        /// Parses a font shorthand: groups 1 to 3 capture style, variant and weight in any order
        /// before the size, group 4 the size, group 5 an optional line height after a slash, group
        /// 6 the family list; "italic bold 12pt/14pt Arial" gives italic, empty, bold, 12pt, 14pt
        /// and Arial.
        /// </summary>
        private static readonly Regex _fontRegex =
            new Regex("^\\s*(?=(?:(?:[-a-z]+\\s*){0,2}(italic|oblique))?)(?=(?:(?:[-a-z]+\\s*){0,2}(small-caps))?)(?=(?:(?:[-a-z]+\\s*){0,2}(bold(?:er)?|lighter|[1-9]00))?)(?:(?:normal|\\1|\\2|\\3)\\s*){0,3}((?:xx?-)?(?:small|large)|medium|smaller|larger|[.\\d]+(?:\\%|in|[cem]m|ex|p[ctx]))(?:\\s*\\/\\s*(normal|[.\\d]+(?:\\%|in|[cem]m|ex|p[ctx])))?\\s*([-,\\\"\\'\\sa-zA-Z]+?)\\s*$",
                RegexOptions.Multiline | RegexOptions.Singleline);

        /// <summary>
        /// Group 1 is the family name without one surrounding quote, so 'Times New Roman' and Times
        /// New Roman compare as the same family.
        /// </summary>
        private static readonly Regex _fontFamilyRegex = new Regex("[\\\"\\']?([-,\\sa-zA-Z]+)[\\\"\\']?");

        private static StringComparison _invComp = StringComparison.InvariantCultureIgnoreCase;

        private static string[] _names = new string[5]
        {
            "font-style",
            "font-variant",
            "font-weight",
            "font-size",
            "font-family"
        };

        /// <summary>
        /// One slot per entry of _names at the same index; slots never set stay null.
        /// </summary>
        private string[] _values = new string[_names.Length];

        public FontCss()
        {
        }

        public FontCss(string name, string fontStyle)
        {
            SetValue(name, fontStyle);
        }

        public string Style
        {
            get => _values[Array.IndexOf(_names, "font-style")];
            set => _values[Array.IndexOf(_names, "font-style")] = value;
        }

        public string Variant
        {
            get => _values[Array.IndexOf(_names, "font-variant")];
            set => _values[Array.IndexOf(_names, "font-variant")] = value;
        }

        public string Weight
        {
            get => _values[Array.IndexOf(_names, "font-weight")];
            set => _values[Array.IndexOf(_names, "font-weight")] = value;
        }

        public string Size
        {
            get => _values[Array.IndexOf(_names, "font-size")];
            set => _values[Array.IndexOf(_names, "font-size")] = value;
        }

        public string Family
        {
            get => _values[Array.IndexOf(_names, "font-family")];
            set => _values[Array.IndexOf(_names, "font-family")] = value;
        }

        public string Color { get; set; }

        /// <summary>
        ///     Returns enumerable object with fonts families names extracted from Family string.
        ///     Or null if Family property value is null or empty
        /// </summary>
        public string[] FontsFamilies
        {
            get
            {
                // Splits on commas, drops empty entries and trims each, so "Arial, 'Times New
                // Roman'," yields Arial and 'Times New Roman' with its quotes still present.
                var family = Family;
                if (string.IsNullOrEmpty(family)) return null;
                var families = family.Split(new string[1] {","}, StringSplitOptions.RemoveEmptyEntries);
                for (var index = 0; index < families.Length; ++index)
                    families[index] = families[index].Trim();
                return families;
            }
        }

        /// <summary>
        ///     Removes a font family from the list of font families.
        ///     Has no effect if the Family property value is null or empty.
        /// </summary>
        /// <param name="name">A font family name</param>
        public void RemoveFontFamily(string name)
        {
            var fontsFamilies = FontsFamilies;
            if (fontsFamilies == null) return;
            // Both the requested and the listed names are unquoted and trimmed before a
            // case-insensitive comparison; the loop runs backwards so RemoveAt does not shift
            // entries not yet checked.
            var family = _fontFamilyRegex.Match(name).Groups[1].Value.Trim();
            var list = new System.Collections.Generic.List<string>(fontsFamilies);
            for (var index = list.Count - 1; index >= 0; --index)
            {
                var listedFamily = _fontFamilyRegex.Match(list[index]).Groups[1].Value.Trim();
                if (listedFamily.Equals(family, _invComp))
                    list.RemoveAt(index);
            }

            // Family is rewritten, joined with ", ", only when something was removed, so an
            // unmatched name leaves the original text intact.
            if (fontsFamilies.Length == list.Count) return;
            Family = string.Join(", ", list);
        }

        public bool ContainsFamily(string name)
        {
            var fontsFamilies = FontsFamilies;
            if (fontsFamilies == null) return false;
            var family = _fontFamilyRegex.Match(name).Groups[1].Value.Trim();
            var list = new System.Collections.Generic.List<string>(fontsFamilies);
            for (var index = list.Count - 1; index >= 0; --index)
            {
                var listedFamily = _fontFamilyRegex.Match(list[index]).Groups[1].Value.Trim();
                if (listedFamily.Equals(family, _invComp))
                    return true;
            }

            return false;
        }

        public void SetValue(string name, string value)
        {
            // Names not starting with font, ignoring case, are ignored; the name is then
            // lower-cased and trimmed, so "Font-Size " matches font-size.
            if (string.IsNullOrEmpty(name) || !name.StartsWith("font", _invComp)) return;
            name = name.ToLowerInvariant().Trim();
            if ("font".Equals(name))
            {
                var matched = _fontRegex.Match(value);
                // A shorthand the regex rejects throws; groups that did not match yield empty
                // strings, so a shorthand clears any earlier style, variant or weight, and group
                // 5, the line height, is not stored.
                if (!matched.Success) throw new Exception($"Invalid font style: {value}");
                if (matched.Groups.Count > 1) Style = matched.Groups[1].Value;
                if (matched.Groups.Count > 2) Variant = matched.Groups[2].Value;
                if (matched.Groups.Count > 3) Weight = matched.Groups[3].Value;
                if (matched.Groups.Count > 4) Size = matched.Groups[4].Value;
                if (matched.Groups.Count > 6) Family = matched.Groups[6].Value;
            }
            else
            {
                for (var index = 0; index < _names.Length; ++index)
                {
                    // Names outside _names are ignored; one pair of matching single or double
                    // quotes around the value is stripped, so 'Arial' is stored as Arial.
                    var nameIndex = Array.IndexOf(_names, name);
                    if (nameIndex > -1)
                        if (value.Length > 1 && (value[0] == '\'' || value[0] == '"') && value[value.Length - 1] == value[0])
                            _values[nameIndex] = value.Substring(1, value.Length - 2);
                        else
                            _values[nameIndex] = value;
                }
            }
        }

        /// <summary>
        ///     Compares fonts styles and returns true if they are identical, otherwise false.
        /// </summary>
        public bool Equals(FontCss font)
        {
            // Every part compares case-insensitively; sizes ignore a ".00" fragment, so 12.00pt
            // equals 12pt, and color counts as equal when either side leaves it empty, so a font
            // without color matches any color.
            return font != null && string.Equals(Family, font.Family, _invComp) &&
                   string.Equals(Size?.Replace(".00", string.Empty).ToLowerInvariant(),
                       font.Size?.Replace(".00", string.Empty).ToLowerInvariant(), _invComp) &&
                   string.Equals(Style, font.Style, _invComp) && string.Equals(Variant, font.Variant, _invComp) &&
                   string.Equals(Weight, font.Weight, _invComp) &&
                   (string.Equals(Color, font.Color, _invComp) || string.IsNullOrEmpty(Color) ||
                    string.IsNullOrEmpty(font.Color));
        }

        public bool IsEmpty()
        {
            return string.IsNullOrEmpty(Family) && string.IsNullOrEmpty(Size) && string.IsNullOrEmpty(Style) &&
                   string.IsNullOrEmpty(Variant) && string.IsNullOrEmpty(Weight) && string.IsNullOrEmpty(Color);
        }

        public override string ToString()
        {
            return ToCssString(false);
        }

        /// <summary>
        /// With false each set property becomes "name: value;", e.g. "font-style: italic;font-size:
        /// 12pt;"; with true the values are space-joined after "font:", e.g. "font: italic 12pt;".
        /// Empty values are skipped.
        /// </summary>
        public virtual string ToCssString(bool asSingleFontStyle)
        {
            var stringBuilder = new StringBuilder();
            if (asSingleFontStyle)
                stringBuilder.Append("font:");
            for (var index = 0; index < _names.Length; ++index)
            {
                var name = _names[index];
                var value = _values[index];
                if (!string.IsNullOrEmpty(value))
                    stringBuilder.Append(asSingleFontStyle
                        ? string.Format(" {0}", value)
                        : string.Format("{0}: {1};", name, value));
            }

            if (asSingleFontStyle)
                stringBuilder.Append(";");
            return stringBuilder.ToString();
        }
    }
}
