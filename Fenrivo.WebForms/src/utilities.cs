/*
 * Declares enums for font-filter choices, the cipher and MAC identifiers stored as single bytes,
 * and the login types.
 */
namespace Fenrivo.WebForms
{
    public enum HtmlFontFilterType
    {
        Remove = 1,
        ReplaceWithStyles,
        None
    }

    public enum AeCipher : byte
    {
        Unknown = 0x00,
        Aes256CbcPkcs7 = 1
    }

    public enum AeMac : byte
    {
        Unknown = 0x00,
        HMACSHA256 = 1,
        HMACSHA384 = 2
    }
}

namespace Fenrivo.WebForms.QI
{
    public enum LoginType
    {
        UserPassword = 1, Nia = 2
    }
}
