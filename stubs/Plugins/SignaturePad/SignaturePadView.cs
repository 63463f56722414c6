/*
 * Stands in for SignaturePad.Forms' SignaturePadView (package Xamarin.Controls.SignaturePad.Forms,
 * not served here). The phone UI shows one to sign on (FormPageAdapter.ShowSignaturePage) and a
 * disabled one as a preview (SignaturePadViewAdapter), sets its caption, clear text, colours and
 * strokes, and reads the strokes back. There is no touch screen: the phone host draws with
 * Draw("x,y x,y;x,y"), which replaces the strokes as a finger would. The view shows the signature
 * line, the caption and a clear button (a Button here, so the host can tap it) while there is
 * something to clear.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Xamarin.Forms;

namespace SignaturePad.Forms
{
    /// <summary>
    /// A pad to sign on with a finger.
    /// </summary>
    public class SignaturePadView : ContentView
    {
        /// <summary>Backing property of <see cref="CaptionText"/>.</summary>
        public static readonly BindableProperty CaptionTextProperty =
            BindableProperty.Create(nameof(CaptionText), typeof(string), typeof(SignaturePadView), null,
                propertyChanged: (b, o, n) => ((SignaturePadView)b).UpdateCaption());

        /// <summary>Backing property of <see cref="CaptionTextColor"/>.</summary>
        public static readonly BindableProperty CaptionTextColorProperty =
            BindableProperty.Create(nameof(CaptionTextColor), typeof(Color), typeof(SignaturePadView), Color.Gray,
                propertyChanged: (b, o, n) => ((SignaturePadView)b).UpdateCaption());

        /// <summary>Backing property of <see cref="ClearText"/>.</summary>
        public static readonly BindableProperty ClearTextProperty =
            BindableProperty.Create(nameof(ClearText), typeof(string), typeof(SignaturePadView), null,
                propertyChanged: (b, o, n) => ((SignaturePadView)b).UpdateClearButton());

        /// <summary>Backing property of <see cref="ClearTextColor"/>.</summary>
        public static readonly BindableProperty ClearTextColorProperty =
            BindableProperty.Create(nameof(ClearTextColor), typeof(Color), typeof(SignaturePadView), Color.Gray,
                propertyChanged: (b, o, n) => ((SignaturePadView)b).UpdateClearButton());

        /// <summary>Backing property of <see cref="SignatureLineColor"/>.</summary>
        public static readonly BindableProperty SignatureLineColorProperty =
            BindableProperty.Create(nameof(SignatureLineColor), typeof(Color), typeof(SignaturePadView), Color.Gray,
                propertyChanged: (b, o, n) => ((SignaturePadView)b).line.Color = (Color)n);

        readonly BoxView line;
        readonly Label caption;
        readonly Button clearButton;
        IReadOnlyList<IReadOnlyList<Point>> strokes = new List<IReadOnlyList<Point>>();

        /// <summary>
        /// Creates an empty pad.
        /// </summary>
        public SignaturePadView()
        {
            line = new BoxView
            {
                Color = SignatureLineColor,
                HeightRequest = 1,
                HorizontalOptions = LayoutOptions.FillAndExpand,
                VerticalOptions = LayoutOptions.EndAndExpand
            };

            caption = new Label
            {
                HorizontalOptions = LayoutOptions.Center
            };

            clearButton = new Button
            {
                HorizontalOptions = LayoutOptions.End,
                BackgroundColor = Color.Transparent
            };
            clearButton.Clicked += (s, e) => Clear();

            UpdateCaption();
            UpdateClearButton();

            Content = new StackLayout
            {
                Orientation = StackOrientation.Vertical,
                Children = { clearButton, line, caption }
            };
        }

        /// <summary>
        /// The text under the signature line, e.g. "Sign here"; null shows none.
        /// </summary>
        public string CaptionText
        {
            get { return (string)GetValue(CaptionTextProperty); }
            set { SetValue(CaptionTextProperty, value); }
        }

        /// <summary>
        /// The colour of <see cref="CaptionText"/>.
        /// </summary>
        public Color CaptionTextColor
        {
            get { return (Color)GetValue(CaptionTextColorProperty); }
            set { SetValue(CaptionTextColorProperty, value); }
        }

        /// <summary>
        /// The text of the button that clears the pad; null shows no button.
        /// </summary>
        public string ClearText
        {
            get { return (string)GetValue(ClearTextProperty); }
            set { SetValue(ClearTextProperty, value); }
        }

        /// <summary>
        /// The colour of <see cref="ClearText"/>.
        /// </summary>
        public Color ClearTextColor
        {
            get { return (Color)GetValue(ClearTextColorProperty); }
            set { SetValue(ClearTextColorProperty, value); }
        }

        /// <summary>
        /// The colour of the line to sign on.
        /// </summary>
        public Color SignatureLineColor
        {
            get { return (Color)GetValue(SignatureLineColorProperty); }
            set { SetValue(SignatureLineColorProperty, value); }
        }

        /// <summary>
        /// The signature: one list of points (in this view's units) per stroke. Setting it replaces
        /// the drawing; null clears it.
        /// </summary>
        public IEnumerable<IEnumerable<Point>> Strokes
        {
            get
            {
                return strokes;
            }
            set
            {
                SetStrokes(value == null
                    ? new List<IReadOnlyList<Point>>()
                    : value.Where(s => s != null).Select(s => (IReadOnlyList<Point>)s.ToList()).Where(s => s.Count > 0).ToList());
            }
        }

        /// <summary>
        /// Draws a signature as a finger would, replacing the present one (for the phone host).
        /// </summary>
        /// <param name="strokes">
        /// Points "x,y" (invariant culture) separated by spaces, strokes separated by ';', e.g.
        /// "10,10 50,40 90,10;20,60 80,60". An empty text clears the pad.
        /// </param>
        /// <exception cref="InvalidOperationException">The pad is disabled (a preview).</exception>
        /// <exception cref="FormatException">A point is not "x,y".</exception>
        public void Draw(string strokes)
        {
            if (!IsEnabled)
            {
                throw new InvalidOperationException("The signature pad is disabled.");
            }

            var parsed = new List<IReadOnlyList<Point>>();
            foreach (string stroke in (strokes ?? string.Empty).Split(';'))
            {
                var points = new List<Point>();
                foreach (string point in stroke.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    string[] xy = point.Split(',');
                    if (xy.Length != 2)
                    {
                        throw new FormatException("A point must be written \"x,y\": " + point);
                    }
                    points.Add(new Point(
                        double.Parse(xy[0], NumberStyles.Float, CultureInfo.InvariantCulture),
                        double.Parse(xy[1], NumberStyles.Float, CultureInfo.InvariantCulture)));
                }
                if (points.Count > 0)
                {
                    parsed.Add(points);
                }
            }
            SetStrokes(parsed);
        }

        /// <summary>
        /// Empties the pad, as the clear button does.
        /// </summary>
        void Clear()
        {
            SetStrokes(new List<IReadOnlyList<Point>>());
        }

        void SetStrokes(IReadOnlyList<IReadOnlyList<Point>> value)
        {
            strokes = value;
            OnPropertyChanged(nameof(Strokes));
            UpdateClearButton();
        }

        void UpdateCaption()
        {
            if (caption != null)
            {
                caption.Text = CaptionText;
                caption.TextColor = CaptionTextColor;
                caption.IsVisible = !string.IsNullOrEmpty(CaptionText);
            }
        }

        void UpdateClearButton()
        {
            if (clearButton != null)
            {
                clearButton.Text = ClearText;
                clearButton.TextColor = ClearTextColor;
                clearButton.IsVisible = IsEnabled && !string.IsNullOrEmpty(ClearText) && strokes.Count > 0;
            }
        }

        /// <inheritdoc />
        protected override void OnPropertyChanged(string propertyName = null)
        {
            base.OnPropertyChanged(propertyName);
            if (propertyName == nameof(IsEnabled))
            {
                UpdateClearButton();
            }
        }
    }
}
