using Android.Views;
using System.ComponentModel;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Editor), typeof(FENDANIA.Android.CustomEditorRenderer))]

namespace FENDANIA.Android
{
    /// <summary>
    /// Renderer personalizzato per l'editor Android
    /// </summary>
    public class CustomEditorRenderer : EditorRenderer, global::Android.Views.View.IOnTouchListener
    {
        #region Metodi
        /// <summary>
        /// Evento che si verifica quando cambia l'elemento
        /// </summary>
        /// <param name="e"></param>
        protected override void OnElementChanged(ElementChangedEventArgs<Editor> e)
        {
            base.OnElementChanged(e);
            if (Element != null)
            {
                SetEnabled();
                //Gestisce il touch per l'editor, e' in OnTouch perche' l'editor gestira' internamente
                //l'azione da svolgere in caso deve scorrere la pagina
                Control.SetOnTouchListener(this);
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
            if (e.PropertyName == VisualElement.IsEnabledProperty.PropertyName)
            {
                SetEnabled();
            }
            else if (e.PropertyName == ViewEx.IsFocusedNoKeyboard.PropertyName && (bool)Element.GetValue(ViewEx.IsFocusedNoKeyboard))
            {
                Control.RequestFocus();
            }
        }

        private void SetEnabled()
        {
            Control.Enabled = true;
            Control.FocusableInTouchMode = Element.IsEnabled;
            Control.SetTextColor(Forms.Context.Resources.GetColor(Element.IsEnabled ?
                global::Android.Resource.Color.PrimaryTextLight : global::Android.Resource.Color.SecondaryTextLight));
            //Disabilita il focus se l'elemento viene disabilitato da codice
            if (!Element.IsEnabled)
            {
                Control.ClearFocus();
            }
        }

        #endregion

        #region Implementazioni
        /// <summary>
        /// Evento che gestisce il tocco dell'editor
        /// </summary>
        /// <param name="v"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        public bool OnTouch(global::Android.Views.View v, MotionEvent e)
        {
            v.Parent.RequestDisallowInterceptTouchEvent(true);
            if ((e.Action & MotionEventActions.Mask) == MotionEventActions.Up)
            {
                v.Parent.RequestDisallowInterceptTouchEvent(false);
            }
            return false;
        }

        #endregion

    }
}
