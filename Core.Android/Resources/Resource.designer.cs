// The resource ids of Resources/, as Xamarin.Android's build makes them: the values are the ones
// Debian's aapt gives (aapt package -m -M Properties/AndroidManifest.xml -S Resources
// -I framework-res.apk); the names keep the case of the files.
[assembly: global::Android.Runtime.ResourceDesignerAttribute("FENDANIA.Android.Resource", IsApplication = true)]

namespace FENDANIA.Android
{
    public partial class Resource
    {
        public partial class Color
        {
            public const int deepblue = 0x7f050000;
            public const int gray900 = 0x7f050001;
            public const int red = 0x7f050002;
            public const int black = 0x7f050003;
            public const int gray100 = 0x7f050004;
        }

        public partial class Drawable
        {
            public const int icon = 0x7f020000;
        }

        public partial class Id
        {
            public const int tabbar = 0x7f070000;
            public const int toolbar = 0x7f070001;
        }

        public partial class Layout
        {
            public const int Tabbar = 0x7f030000;
            public const int Toolbar = 0x7f030001;
        }

        public partial class Style
        {
            public const int MainTheme = 0x7f060000;
            public const int MyTheme_Splash = 0x7f060001;
        }

        public partial class Xml
        {
            public const int file_paths = 0x7f040000;
        }
    }
}
