/*
 * Renders every Xamarin.Forms SearchBar with a renderer that keeps Text property changes from the
 * base renderer and moves focus to the native view when ViewEx.IsFocusedNoKeyboard becomes true.
 */
using Android.Content;
using System.ComponentModel;
using Android.Util;
using Xamarin.Forms.Platform.Android;
using Xamarin.Forms;
[assembly: ExportRenderer(typeof(SearchBar), typeof(FENDANIA.Android.CustomSearchBarRenderer))]

namespace FENDANIA.Android
{
	public class CustomSearchBarRenderer : SearchBarRenderer
	{

		#region Constructors 

		public CustomSearchBarRenderer(Context context) : base(context)
		{
			
		}

		#endregion

		#region Methods

		/// <summary>
		/// Cancella l'evento per impedore al search bar di salirsi la text view
		/// </summary>
		/// <param name="sender"></param>
		/// <param name="e"></param>
		protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
		{
			// Text changes return without calling the base method, so the base renderer never
			// handles them.
			if (e.PropertyName != SearchBar.TextProperty.PropertyName)
			{
				// Focus is requested before the base method handles the same change.
				if (e.PropertyName == ViewEx.IsFocusedNoKeyboard.PropertyName && (bool)Element.GetValue(ViewEx.IsFocusedNoKeyboard))
				{
					Control.RequestFocus();
				}
				base.OnElementPropertyChanged(sender, e);
			}
		}

		#endregion

	}
}
