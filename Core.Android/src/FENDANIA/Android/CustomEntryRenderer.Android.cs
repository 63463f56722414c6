/*
 * Adjusts the native Android text field behind every Xamarin.Forms Entry: it applies the alignment
 * from the EntryEx.TextAlignment attached property, lets a numeric keyboard accept a sign and
 * keeps the text color in step with the element. Setup runs once a new element is attached, and
 * most of it runs again on each property change. Setting ViewEx.IsFocusedNoKeyboard to true moves
 * focus to the field and then clears the flag.
 */
using Android.Content.Res;
using Android.Text;
using Android.Widget;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Entry), typeof(FENDANIA.Android.CustomEntryRenderer))]

namespace FENDANIA.Android
{
    /// <summary>
    /// Renderer personalizzato per l'entry Android
    /// </summary>
    public class CustomEntryRenderer : EntryRenderer
    {

        #region Metodi

        /// <summary>
        /// Setta gestione allineamento per combo del testo
        /// </summary>
        private void UpdateAlignment()
        {
            // Values other than Start, Center and End match no case and leave the current gravity
            // as it is.
            switch ((Xamarin.Forms.TextAlignment)Element.GetValue(EntryEx.TextAlignment))
            {
                case Xamarin.Forms.TextAlignment.Start:
                    Control.Gravity = global::Android.Views.GravityFlags.Start;
                    break;

                case Xamarin.Forms.TextAlignment.Center:
                    Control.Gravity = global::Android.Views.GravityFlags.Center;
                    break;

                case Xamarin.Forms.TextAlignment.End:
                    Control.Gravity = global::Android.Views.GravityFlags.End;
                    break;
            }
        }

        /// <summary>
        /// Evento che si verifica quando cambia l'elemento
        /// </summary>
        /// <param name="e"></param>
        protected override void OnElementChanged(ElementChangedEventArgs<Entry> e)
        {
            // The base call comes first because it creates Control, which both update methods
            // below write to.
            base.OnElementChanged(e);


            if (Element != null)
            {
                UpdateAlignment();
                UpdateKeyboard();
            }
        }

        /// <summary>
        /// Gestione keyboard personalizzata per campi interi
        /// </summary>
        private void UpdateKeyboard()
        {
            if (Element.Keyboard == Keyboard.Numeric)
            {
                // Adds the signed flag to the existing input type instead of replacing it, so a
                // Numeric keyboard also accepts a minus sign; other keyboards are left untouched.
                this.Control.InputType = this.Control.InputType | InputTypes.NumberFlagSigned;
            }
        }

        /// <summary>
        /// Evento che si verifica quando una proprieta' cambia
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            // Alignment and text color are reapplied on every property change, whatever its name;
            // a Default color maps to the platform's primary light text color.
            UpdateAlignment();

            Control.SetTextColor(Element.TextColor == Xamarin.Forms.Color.Default ?
                                    Forms.Context.Resources.GetColor(global::Android.Resource.Color.PrimaryTextLight) :
                                    Element.TextColor.ToAndroid());

            if (e.PropertyName == Entry.KeyboardProperty.PropertyName)
            {
                UpdateKeyboard();
            }
            else if (e.PropertyName == ViewEx.IsFocusedNoKeyboard.PropertyName && (bool)Element.GetValue(ViewEx.IsFocusedNoKeyboard))
            {
                Control.RequestFocus();
                // Resetting the flag lets a later true raise a change again; the change raised by
                // this reset fails the true test, so focus is not requested twice.
                Element.SetValue(ViewEx.IsFocusedNoKeyboard, false);
            }
        }

        #endregion
    }
}
