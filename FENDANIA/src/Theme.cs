/*
 * Shared app palette plus string identifiers for control styles. Hex colors are six-digit RGB
 * strings, and the others are given as byte components.
 */
using Xamarin.Forms;

namespace FENDANIA
{
	public class Theme
	{
		public static Color LightBlue = Color.FromHex("C0E0DE");
		public static Color Blue = Color.FromHex("3E5278");
		public static Color Red = Color.FromHex("F15A29");
		public static Color LightRed = Color.FromHex("fbb03f");
		public static Color MediumGrey = Color.FromRgb(216, 216, 216);
		public static Color LightGrey = Color.FromRgb(238, 238, 238);
		public static Color DarkGrey = Color.FromRgb(72, 72, 72);
		public static Color Black = Color.FromRgb(10, 10, 10);
		public static Color White = Color.FromRgb(255, 255, 255);

		/// <summary>
		/// These are constants, so callers compile in their text. Several values differ from the
		/// field names; for example, FormEntryStyleId holds "EntryStyleId", so look up styles by
		/// value.
		/// </summary>
		public const string PickerButtonStyleId = "PickerButtonStyleId";
		public const string FormEntryStyleId = "EntryStyleId";
		public const string FormLoginEntryStyleId = "LoginEntryStyleId";
		public const string FormEditorStyleId = "FormEditorStyleId";
		public const string FormPickerStyleId = "FormPickerStyleId";
		public const string FormDatePickerStyleId = "FormDatePickerStyleId";
		public const string FormTimePickerStyleId = "FormTimePickerStyleId";
		public const string FormImageStyleId = "FormImageStyleId";
		public const string ButtonWithImageStyleId = "ButtonWithImageStyleId";
		public const string SeparatorStyleId = "SeparatorStyleId";
		public const string HelpEditorStyleId = "HelpEditorStyleId";
	}


}
