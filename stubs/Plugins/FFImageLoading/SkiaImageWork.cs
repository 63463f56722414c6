/*
 * The image work behind the FFImageLoading stand-in, done with SkiaSharp: decoding (upright by the
 * EXIF orientation), downsampling keeping the aspect ratio, rotation and PNG encoding. It is the
 * stand-in's own helper; FFImageLoading has no such public type.
 */
using System;
using System.IO;
using SkiaSharp;

namespace FFImageLoading
{
    /// <summary>
    /// SkiaSharp operations of the FFImageLoading stand-in. Each returns a new bitmap, or its input
    /// when nothing changes.
    /// </summary>
    internal static class SkiaImageWork
    {
        static readonly SKSamplingOptions Sampling = new SKSamplingOptions(SKCubicResampler.Mitchell);

        /// <summary>
        /// Decodes an image and turns it upright as its EXIF orientation says.
        /// </summary>
        /// <exception cref="InvalidDataException">The stream holds no image SkiaSharp can decode.</exception>
        public static SKBitmap Decode(Stream input)
        {
            var buffer = new MemoryStream();
            input.CopyTo(buffer);
            buffer.Position = 0;

            using (SKData data = SKData.Create(buffer))
            using (SKCodec codec = data == null ? null : SKCodec.Create(data))
            {
                if (codec == null)
                {
                    throw new InvalidDataException("The stream holds no image that can be decoded.");
                }

                SKBitmap decoded = SKBitmap.Decode(codec);
                if (decoded == null)
                {
                    throw new InvalidDataException("The image could not be decoded.");
                }

                SKEncodedOrigin origin = codec.EncodedOrigin;
                if (origin == SKEncodedOrigin.TopLeft)
                {
                    return decoded;
                }
                using (decoded)
                {
                    return Orient(decoded, origin);
                }
            }
        }

        /// <summary>
        /// Shrinks a bitmap to fit the given width and height (0: that side is free), keeping its
        /// aspect ratio; it is never enlarged.
        /// </summary>
        public static SKBitmap DownSample(SKBitmap source, int width, int height)
        {
            double scale = 1.0;
            if (width > 0)
            {
                scale = Math.Min(scale, (double)width / source.Width);
            }
            if (height > 0)
            {
                scale = Math.Min(scale, (double)height / source.Height);
            }
            if (scale >= 1.0)
            {
                return source;
            }

            int newWidth = Math.Max(1, (int)Math.Round(source.Width * scale));
            int newHeight = Math.Max(1, (int)Math.Round(source.Height * scale));
            SKBitmap result = source.Resize(new SKImageInfo(newWidth, newHeight, SKImageInfo.PlatformColorType, SKAlphaType.Premul), Sampling);
            if (result == null)
            {
                throw new InvalidOperationException("The image could not be downsampled.");
            }
            return result;
        }

        /// <summary>
        /// Rotates a bitmap clockwise. Quarter turns swap width and height; other angles turn the
        /// picture about its centre inside the same size.
        /// </summary>
        public static SKBitmap Rotate(SKBitmap source, double degrees)
        {
            double normalized = degrees % 360.0;
            if (normalized < 0)
            {
                normalized += 360.0;
            }

            if (normalized == 0.0)
            {
                return source;
            }
            if (normalized == 90.0)
            {
                return Orient(source, SKEncodedOrigin.RightTop);
            }
            if (normalized == 180.0)
            {
                return Orient(source, SKEncodedOrigin.BottomRight);
            }
            if (normalized == 270.0)
            {
                return Orient(source, SKEncodedOrigin.LeftBottom);
            }

            var result = new SKBitmap(new SKImageInfo(source.Width, source.Height, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(result))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.Translate(source.Width / 2f, source.Height / 2f);
                canvas.RotateDegrees((float)normalized);
                canvas.Translate(-source.Width / 2f, -source.Height / 2f);
                DrawWithSampling(canvas, source);
            }
            return result;
        }

        /// <summary>
        /// Encodes a bitmap as PNG into a new stream at position 0.
        /// </summary>
        public static MemoryStream EncodePng(SKBitmap bitmap)
        {
            using (SKImage image = SKImage.FromBitmap(bitmap))
            using (SKData data = image.Encode(SKEncodedImageFormat.Png, 100))
            {
                if (data == null)
                {
                    throw new InvalidOperationException("The image could not be encoded as PNG.");
                }
                return new MemoryStream(data.ToArray());
            }
        }

        /// <summary>
        /// Redraws a bitmap so that the stored orientation becomes upright (the EXIF meaning of
        /// <paramref name="origin"/>); used for quarter-turn rotations as well.
        /// </summary>
        static SKBitmap Orient(SKBitmap source, SKEncodedOrigin origin)
        {
            float w = source.Width;
            float h = source.Height;
            bool swap = origin == SKEncodedOrigin.LeftTop || origin == SKEncodedOrigin.RightTop
                || origin == SKEncodedOrigin.RightBottom || origin == SKEncodedOrigin.LeftBottom;

            // Each matrix maps a source point (x, y) to its place in the upright image:
            // x' = ScaleX*x + SkewX*y + TransX, y' = SkewY*x + ScaleY*y + TransY.
            SKMatrix matrix;
            switch (origin)
            {
                case SKEncodedOrigin.TopRight:      // mirrored left to right
                    matrix = Matrix(-1, 0, w, 0, 1, 0);
                    break;
                case SKEncodedOrigin.BottomRight:   // turned by 180 degrees
                    matrix = Matrix(-1, 0, w, 0, -1, h);
                    break;
                case SKEncodedOrigin.BottomLeft:    // mirrored top to bottom
                    matrix = Matrix(1, 0, 0, 0, -1, h);
                    break;
                case SKEncodedOrigin.LeftTop:       // mirrored across the main diagonal
                    matrix = Matrix(0, 1, 0, 1, 0, 0);
                    break;
                case SKEncodedOrigin.RightTop:      // needs a clockwise quarter turn
                    matrix = Matrix(0, -1, h, 1, 0, 0);
                    break;
                case SKEncodedOrigin.RightBottom:   // mirrored across the other diagonal
                    matrix = Matrix(0, -1, h, -1, 0, w);
                    break;
                case SKEncodedOrigin.LeftBottom:    // needs an anticlockwise quarter turn
                    matrix = Matrix(0, 1, 0, -1, 0, w);
                    break;
                default:
                    return source.Copy();
            }

            int newWidth = swap ? source.Height : source.Width;
            int newHeight = swap ? source.Width : source.Height;
            var result = new SKBitmap(new SKImageInfo(newWidth, newHeight, SKImageInfo.PlatformColorType, SKAlphaType.Premul));
            using (var canvas = new SKCanvas(result))
            {
                canvas.Clear(SKColors.Transparent);
                canvas.SetMatrix(matrix);
                DrawWithSampling(canvas, source);
            }
            return result;
        }

        static SKMatrix Matrix(float scaleX, float skewX, float transX, float skewY, float scaleY, float transY)
        {
            return new SKMatrix
            {
                ScaleX = scaleX,
                SkewX = skewX,
                TransX = transX,
                SkewY = skewY,
                ScaleY = scaleY,
                TransY = transY,
                Persp0 = 0,
                Persp1 = 0,
                Persp2 = 1
            };
        }

        static void DrawWithSampling(SKCanvas canvas, SKBitmap source)
        {
            using (SKImage image = SKImage.FromBitmap(source))
            {
                canvas.DrawImage(image, 0, 0, Sampling);
            }
        }
    }
}
