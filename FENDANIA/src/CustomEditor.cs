/*
 * Bindable text editor control that declares only its Text and IsReadOnly properties; nothing here
 * draws it.
 */
using Xamarin.Forms;

namespace FENDANIA
{
    public class CustomEditor : View
    {
        /// Backing:See BindableProperty docs for more information
        public static readonly BindableProperty TextProperty = BindableProperty.Create(
            propertyName: "Text",
            returnType: typeof(string),
            declaringType: typeof(CustomEditor),
            defaultValue: null);

        public CustomEditor()
        {
        }

        /// <summary>
        /// Text starts as null and IsReadOnly as false, so a new editor is empty and writable.
        /// </summary>
        public string Text
        {
            get => (string)GetValue(TextProperty);
            set => SetValue(TextProperty, value);
        }

        /// Backing:See BindableProperty docs for more information
        public static readonly BindableProperty IsReadOnlyProperty = BindableProperty.Create(
            propertyName: "IsReadOnly",
            returnType: typeof(bool),
            declaringType: typeof(CustomEditor),
            defaultValue: false);

        public bool IsReadOnly
        {
            get => (bool)GetValue(IsReadOnlyProperty);
            set => SetValue(IsReadOnlyProperty, value);
        }
    }
}
