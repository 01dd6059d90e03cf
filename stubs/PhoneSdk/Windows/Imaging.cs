// Stand-in for Silverlight's System.Windows.Media.Imaging: bitmaps decoded and saved as JPEG with SkiaSharp.
using System;
using System.IO;
using SkiaSharp;

namespace System.Windows.Media.Imaging
{
    public abstract class BitmapSource
    {
        internal SKBitmap Bitmap { get; set; }

        public int PixelWidth { get { return Bitmap == null ? 0 : Bitmap.Width; } }

        public int PixelHeight { get { return Bitmap == null ? 0 : Bitmap.Height; } }
    }

    public class BitmapImage : BitmapSource
    {
        /// <summary>Decodes the stream from its current position, as the phone does; throws when it holds no image.</summary>
        public void SetSource(Stream streamSource)
        {
            Bitmap = SKBitmap.Decode(streamSource);
            if (Bitmap == null)
                throw new ArgumentException("The stream holds no image.");
        }
    }

    public class WriteableBitmap : BitmapSource
    {
        public WriteableBitmap(BitmapSource source)
        {
            // The pixels are shared with the source here, while Silverlight copies them into the
            // new bitmap's own buffer.
            Bitmap = source.Bitmap;
        }
    }

    public static class Extensions
    {
        public static void SaveJpeg(this WriteableBitmap bitmap, Stream targetStream, int targetWidth, int targetHeight, int orientation, int quality)
        {
            using (var resized = bitmap.Bitmap.Resize(new SKImageInfo(targetWidth, targetHeight), new SKSamplingOptions(SKFilterMode.Linear)))
            using (var image = SKImage.FromBitmap(resized))
            using (var data = image.Encode(SKEncodedImageFormat.Jpeg, quality))
            {
                data.SaveTo(targetStream);
            }
        }
    }
}
