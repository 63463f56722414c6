/*
 * Replaces each GS1 group separator (U+001D) in barcode text with a pipe; null returns null.
 */
using System;
namespace FENDANIA
{
	public class GS1BarcodeTool
	{
	
		public static string ConvertGS1Barcode(string text)
		{
			if (text == null)
			{
				return null;
			}
		
			return text.Replace('\u001D', '|');
		}

	}
}
