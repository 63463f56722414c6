/*
 * Reads the first contact of a vCard text (2.1, 3.0 or 4.0) for importing it into the phone's
 * contacts; FolkerKinzel.VCards does the parsing.
 */
using System.Collections.Generic;
using System.Linq;
using FolkerKinzel.VCards;

namespace Pelridex.VCard
{
    public class VCardPhone
    {
        public string Number { get; set; }
    }

    public class VCardEmail
    {
        public string Address { get; set; }
    }

    public class VCardContact
    {
        public string FormattedName { get; set; }
        public string GivenName { get; set; }
        public string Surname { get; set; }
        public List<VCardPhone> Phones { get; } = new List<VCardPhone>();
        public List<VCardEmail> Emails { get; } = new List<VCardEmail>();
    }

    public static class VCardReader
    {
        /// <summary>
        /// The first contact of the text; a text without one gives an empty contact.
        /// </summary>
        public static VCardContact ParseText(string text)
        {
            var result = new VCardContact();
            var card = Vcf.Parse(text ?? string.Empty).FirstOrDefault();
            if (card == null)
            {
                return result;
            }
            var name = card.NameViews?.FirstOrDefault(n => n != null)?.Value;
            result.FormattedName = card.DisplayNames?.FirstOrDefault(n => n != null)?.Value;
            result.GivenName = name?.Given.FirstOrDefault();
            result.Surname = name?.Surnames.FirstOrDefault();
            result.Phones.AddRange((card.Phones ?? Enumerable.Empty<FolkerKinzel.VCards.Models.Properties.TextProperty>()).Where(p => p != null).Select(p => new VCardPhone { Number = p.Value }));
            result.Emails.AddRange((card.EMails ?? Enumerable.Empty<FolkerKinzel.VCards.Models.Properties.TextProperty>()).Where(p => p != null).Select(p => new VCardEmail { Address = p.Value }));
            return result;
        }
    }
}
