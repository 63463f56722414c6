/*
 * Builds the plain Xamarin.Forms views the form pages and tabs are made of (labels, buttons,
 * entries, editors, switches, images, search bars, progress views and stack layouts), so that
 * every page gets the same fonts and colours. Each Create method applies the given text, command
 * and style first and then the bindings, so a binding always wins over a fixed value.
 */
using System.Collections.Generic;
using System.IO;
using System.Windows.Input;
using FENDANIA;
using Xamarin.Forms;

namespace CorePCL
{
    public static class FormFactory
    {
        /// <summary>
        /// The looks a label can take.
        /// </summary>
        public enum LabelStyle
        {
            /// <summary>Body text.</summary>
            Default,
            /// <summary>Smaller, grey text for hints, status lines and footers.</summary>
            Subtle,
            /// <summary>The caption above a field.</summary>
            Caption,
            /// <summary>The red star beside the caption of a required field.</summary>
            RequiredCaption,
            /// <summary>The white, bold caption of a tile button on a coloured background.</summary>
            TileButton,
        }

        /// <summary>
        /// The looks a button can take.
        /// </summary>
        public enum ButtonStyle
        {
            /// <summary>A grey button.</summary>
            Default,
            /// <summary>The app's blue action button with white text.</summary>
            Primary,
            /// <summary>A white button with a blue border and blue text.</summary>
            Secondary,
        }

        const double DefaultFontSize = 15;
        const double SmallFontSize = 13;
        const double CaptionFontSize = 14;

        /// <summary>
        /// Creates a label with the given text, bindings and style.
        /// </summary>
        public static Label CreateLabel(string text = null, Dictionary<BindableProperty, BindingBase> bindings = null, LabelStyle style = LabelStyle.Default)
        {
            var label = new Label
            {
                Text = text,
                LineBreakMode = LineBreakMode.WordWrap,
            };
            ApplyStyle(label, style);
            ApplyBindings(label, bindings);
            return label;
        }

        /// <summary>
        /// Creates a label without fixed text from the given bindings (named <c>properties</c> by
        /// the callers that pass them by name) and style.
        /// </summary>
        public static Label CreateLabel(Dictionary<BindableProperty, BindingBase> properties, LabelStyle style)
        {
            return CreateLabel(null, properties, style);
        }

        /// <summary>
        /// Creates a button with the given text, bindings, command and style.
        /// </summary>
        public static Button CreateButton(string text = null, Dictionary<BindableProperty, BindingBase> bindings = null, ICommand command = null, ButtonStyle style = ButtonStyle.Default)
        {
            var button = new Button
            {
                Text = text,
            };
            if (command != null)
            {
                button.Command = command;
            }
            ApplyStyle(button, style);
            ApplyBindings(button, bindings);
            return button;
        }

        /// <summary>
        /// Creates a button with the given text, bindings (named <c>properties</c> by the callers
        /// that pass them by name) and style.
        /// </summary>
        public static Button CreateButton(string text, Dictionary<BindableProperty, BindingBase> properties, ButtonStyle style)
        {
            return CreateButton(text, properties, null, style);
        }

        /// <summary>
        /// Creates a tappable button showing the image file and the text; when the text is null
        /// the button shows the image's file name without folder and extension (for example
        /// "more" for "Images/more.png"), so it can still be told apart and tapped by its text.
        /// </summary>
        public static View CreateImageButton(string imageFile, string text, Dictionary<BindableProperty, BindingBase> bindings, ICommand command = null)
        {
            var button = new Button
            {
                Text = text ?? ImageName(imageFile),
                StyleId = Theme.ButtonWithImageStyleId,
                BackgroundColor = Color.Transparent,
                TextColor = Theme.Blue,
                FontSize = SmallFontSize,
                Padding = new Thickness(4),
                ContentLayout = new Button.ButtonContentLayout(Button.ButtonContentLayout.ImagePosition.Top, 2),
            };
            if (!string.IsNullOrEmpty(imageFile))
            {
                button.ImageSource = ImageSource.FromFile(imageFile);
            }
            if (command != null)
            {
                button.Command = command;
            }
            ApplyBindings(button, bindings);
            return button;
        }

        /// <summary>
        /// Creates a one-line entry; the text is shown as its placeholder.
        /// </summary>
        public static Entry CreateEntry(string text, Dictionary<BindableProperty, BindingBase> bindings, bool isPassword = false, string styleId = null, Keyboard keyboard = null)
        {
            var entry = new Entry
            {
                Placeholder = text,
                IsPassword = isPassword,
                FontSize = DefaultFontSize,
                TextColor = Theme.Black,
                PlaceholderColor = Theme.MediumGrey,
            };
            if (styleId != null)
            {
                entry.StyleId = styleId;
            }
            if (keyboard != null)
            {
                entry.Keyboard = keyboard;
            }
            ApplyBindings(entry, bindings);
            return entry;
        }

        /// <summary>
        /// Creates a multi-line editor; the text is shown as its placeholder.
        /// </summary>
        public static Editor CreateEditor(string text = null, Dictionary<BindableProperty, BindingBase> bindings = null)
        {
            var editor = new Editor
            {
                Placeholder = text,
                FontSize = DefaultFontSize,
                TextColor = Theme.Black,
                PlaceholderColor = Theme.MediumGrey,
            };
            ApplyBindings(editor, bindings);
            return editor;
        }

        /// <summary>
        /// Creates a switch, initially toggled as given, with the given bindings.
        /// </summary>
        public static Switch CreateSwitch(bool isToggled = false, Dictionary<BindableProperty, BindingBase> properties = null)
        {
            var control = new Switch
            {
                IsToggled = isToggled,
                OnColor = Theme.LightBlue,
                VerticalOptions = LayoutOptions.Center,
            };
            ApplyBindings(control, properties);
            return control;
        }

        /// <summary>
        /// Creates an image that keeps its aspect ratio, with the given bindings.
        /// </summary>
        public static Xamarin.Forms.Image CreateImage(Dictionary<BindableProperty, BindingBase> bindings = null)
        {
            var image = new Xamarin.Forms.Image
            {
                Aspect = Aspect.AspectFit,
            };
            ApplyBindings(image, bindings);
            return image;
        }

        /// <summary>
        /// Creates a search bar with the given placeholder.
        /// </summary>
        public static SearchBar CreateSearchBar(string placeholder = null)
        {
            return new SearchBar
            {
                Placeholder = placeholder,
                FontSize = DefaultFontSize,
                TextColor = Theme.Black,
                CancelButtonColor = Theme.Blue,
            };
        }

        /// <summary>
        /// Creates a spinning (or idle) activity indicator with the given bindings.
        /// </summary>
        public static ActivityIndicator CreateActivityIndicator(bool isRunning, Dictionary<BindableProperty, BindingBase> bindings = null)
        {
            var indicator = new ActivityIndicator
            {
                IsRunning = isRunning,
                Color = Theme.Blue,
                HorizontalOptions = LayoutOptions.Center,
            };
            ApplyBindings(indicator, bindings);
            return indicator;
        }

        /// <summary>
        /// Creates a progress bar with the given bindings.
        /// </summary>
        public static ProgressBar CreateProgressBar(Dictionary<BindableProperty, BindingBase> bindings = null)
        {
            var bar = new ProgressBar
            {
                ProgressColor = Theme.Blue,
            };
            ApplyBindings(bar, bindings);
            return bar;
        }

        /// <summary>
        /// Stacks the children in the given orientation; null children are left out.
        /// </summary>
        public static StackLayout WrapToStackLayout(StackOrientation orientation, params View[] children)
        {
            return WrapToStackLayout(orientation, null, null, children);
        }

        /// <summary>
        /// Stacks the children in the given orientation with the given padding and spacing (either
        /// left at the layout's default when null); null children are left out.
        /// </summary>
        public static StackLayout WrapToStackLayout(StackOrientation orientation, Thickness? padding, double? spacing, params View[] children)
        {
            var layout = new StackLayout
            {
                Orientation = orientation,
            };
            if (padding.HasValue)
            {
                layout.Padding = padding.Value;
            }
            if (spacing.HasValue)
            {
                layout.Spacing = spacing.Value;
            }
            if (children != null)
            {
                foreach (var child in children)
                {
                    if (child != null)
                    {
                        layout.Children.Add(child);
                    }
                }
            }
            return layout;
        }

        static void ApplyBindings(BindableObject target, Dictionary<BindableProperty, BindingBase> bindings)
        {
            if (bindings == null)
            {
                return;
            }
            foreach (var pair in bindings)
            {
                if (pair.Key != null && pair.Value != null)
                {
                    target.SetBinding(pair.Key, pair.Value);
                }
            }
        }

        static void ApplyStyle(Label label, LabelStyle style)
        {
            switch (style)
            {
                case LabelStyle.Subtle:
                    label.FontSize = SmallFontSize;
                    label.TextColor = Theme.DarkGrey;
                    label.Opacity = 0.8;
                    break;
                case LabelStyle.Caption:
                    label.FontSize = CaptionFontSize;
                    label.FontAttributes = FontAttributes.Bold;
                    label.TextColor = Theme.Blue;
                    break;
                case LabelStyle.RequiredCaption:
                    label.FontSize = CaptionFontSize;
                    label.FontAttributes = FontAttributes.Bold;
                    label.TextColor = Theme.Red;
                    break;
                case LabelStyle.TileButton:
                    label.FontSize = CaptionFontSize;
                    label.FontAttributes = FontAttributes.Bold;
                    label.TextColor = Theme.White;
                    label.LineBreakMode = LineBreakMode.TailTruncation;
                    break;
                default:
                    label.FontSize = DefaultFontSize;
                    label.TextColor = Theme.Black;
                    break;
            }
        }

        static void ApplyStyle(Button button, ButtonStyle style)
        {
            button.FontSize = DefaultFontSize;
            button.CornerRadius = 4;
            switch (style)
            {
                case ButtonStyle.Primary:
                    button.BackgroundColor = Theme.Blue;
                    button.TextColor = Theme.White;
                    button.FontAttributes = FontAttributes.Bold;
                    break;
                case ButtonStyle.Secondary:
                    button.BackgroundColor = Theme.White;
                    button.TextColor = Theme.Blue;
                    button.BorderColor = Theme.Blue;
                    button.BorderWidth = 1;
                    break;
                default:
                    button.BackgroundColor = Theme.LightGrey;
                    button.TextColor = Theme.Black;
                    break;
            }
        }

        static string ImageName(string imageFile)
        {
            if (string.IsNullOrEmpty(imageFile))
            {
                return null;
            }
            var name = Path.GetFileNameWithoutExtension(imageFile.Replace('\\', '/'));
            return string.IsNullOrEmpty(name) ? imageFile : name;
        }
    }
}
