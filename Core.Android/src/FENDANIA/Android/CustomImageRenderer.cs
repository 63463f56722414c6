using System.ComponentModel;
using Android.Graphics.Drawables;
using Xamarin.Forms;
using Xamarin.Forms.Platform.Android;

[assembly: ExportRenderer(typeof(Image), typeof(FENDANIA.Android.CustomImageRenderer))]

namespace FENDANIA.Android
{
    /// <summary>
    /// Renderer personalizzato per l'immagine
    /// </summary>
    public class CustomImageRenderer : ImageRenderer
    {
        #region Metodi

        /// <summary>
        /// Evento che si verifica quando cambia l'elemento
        /// </summary>
        /// <param name="e"></param>
        protected override void OnElementChanged(ElementChangedEventArgs<Image> e)
        {
            base.OnElementChanged(e);
        }

        /// <summary>
        /// Evento che si verifica quando una proprieta' cambia
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        protected override void OnElementPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            base.OnElementPropertyChanged(sender, e);
            if (e.PropertyName == Image.IsLoadingProperty.PropertyName)
            {
                if (!Element.IsLoading)
                {
                    //Quando si impostano le icone dal local disco del telefono non vengono aggiornate
                    Control.Invalidate();
                }
            }
        }

        #endregion
    }
}
