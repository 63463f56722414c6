namespace FENDANIA
{
    /// <summary>
    /// A button drawn as a floating action button with its image (CustomImageButtonRenderer).
    /// </summary>
    public class CustomImageButton : Xamarin.Forms.Button
    {
    }
}
