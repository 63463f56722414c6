/*
 * Holds one view at a fixed width-to-height ratio (1 makes it square), as the signature pad
 * needs: the holder asks for the height that matches the width it gets and lays its content out
 * in the largest box of that ratio that fits, centred.
 */
using System;
using Xamarin.Forms;

namespace FENDANIA
{
    public class SquareHolderView : ContentView
    {
        readonly double ratio;

        /// <summary>
        /// Holds content at width:height = ratio; a ratio that is not positive counts as 1.
        /// </summary>
        public SquareHolderView(View content, int ratio)
        {
            this.ratio = ratio > 0 ? ratio : 1;
            Content = content;
        }

        /// <summary>
        /// The width-to-height ratio the content is kept at.
        /// </summary>
        public double Ratio => ratio;

        protected override SizeRequest OnMeasure(double widthConstraint, double heightConstraint)
        {
            var width = widthConstraint;
            var height = heightConstraint;
            bool widthKnown = !double.IsInfinity(width) && !double.IsNaN(width);
            bool heightKnown = !double.IsInfinity(height) && !double.IsNaN(height);

            if (WidthRequest > 0)
            {
                width = widthKnown ? Math.Min(WidthRequest, width) : WidthRequest;
                widthKnown = true;
            }

            Size size;
            if (widthKnown && heightKnown)
            {
                size = Fit(width, height);
            }
            else if (widthKnown)
            {
                size = new Size(width, width / ratio);
            }
            else if (heightKnown)
            {
                size = new Size(height * ratio, height);
            }
            else
            {
                // Unconstrained: take the content's own wish and give it the ratio.
                var content = Content?.Measure(widthConstraint, heightConstraint).Request ?? Size.Zero;
                var side = Math.Max(content.Width, content.Height * ratio);
                size = new Size(side, side / ratio);
            }
            return new SizeRequest(size, new Size(0, 0));
        }

        protected override void LayoutChildren(double x, double y, double width, double height)
        {
            var content = Content;
            if (content == null || width <= 0 || height <= 0)
            {
                base.LayoutChildren(x, y, width, height);
                return;
            }

            var box = Fit(width, height);
            var bounds = new Rectangle(x + (width - box.Width) / 2, y + (height - box.Height) / 2, box.Width, box.Height);
            LayoutChildIntoBoundingRegion(content, bounds);
        }

        /// <summary>
        /// The largest size of the ratio that fits into width × height.
        /// </summary>
        Size Fit(double width, double height)
        {
            var fittedHeight = width / ratio;
            if (fittedHeight <= height)
            {
                return new Size(width, fittedHeight);
            }
            return new Size(height * ratio, height);
        }
    }
}
