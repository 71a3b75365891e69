// Stand-in for Microsoft.WindowsAPICodePack.Shell.ShellThumbnail: thumbnails of image files made
// with System.Drawing.
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;

namespace Microsoft.WindowsAPICodePack.Shell
{
    public enum ShellThumbnailFormatOption
    {
        /// <summary>
        /// A thumbnail, else an icon; there are no icons here, so it acts as ThumbnailOnly.
        /// </summary>
        Default,

        /// <summary>
        /// Only a real thumbnail; a file without one throws InvalidOperationException.
        /// </summary>
        ThumbnailOnly
    }

    public class ShellThumbnail
    {
        private const int LargeSize = 256;

        private readonly ShellObject _owner;

        internal ShellThumbnail(ShellObject owner)
        {
            _owner = owner;
        }

        public ShellThumbnailFormatOption FormatOption { get; set; }

        /// <summary>
        /// A new 32-bit ARGB bitmap of the image, scaled so its long side is 256 pixels with the
        /// aspect kept. PNG, JPEG, GIF, BMP and TIFF files have thumbnails; any other file, or an
        /// image that cannot be decoded, throws InvalidOperationException.
        /// </summary>
        public Bitmap LargeBitmap
        {
            get { return MakeThumbnail(LargeSize); }
        }

        private Bitmap MakeThumbnail(int size)
        {
            if (_owner.IsDisposed)
            {
                throw new ObjectDisposedException(nameof(ShellObject));
            }

            var path = _owner.ParsingName;
            using (var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
            {
                if (!IsImage(stream))
                {
                    throw new InvalidOperationException("The file has no thumbnail: " + path);
                }
                stream.Position = 0;

                Image image;
                try
                {
                    image = Image.FromStream(stream, false, true);
                }
                catch (ArgumentException ex)
                {
                    throw new InvalidOperationException("The image cannot be read: " + path, ex);
                }

                using (image)
                using (var padded = PadEdges(image))
                {
                    var scale = (double)size / Math.Max(image.Width, image.Height);
                    var width = Math.Max(1, (int)Math.Round(image.Width * scale));
                    var height = Math.Max(1, (int)Math.Round(image.Height * scale));
                    var thumbnail = new Bitmap(width, height, PixelFormat.Format32bppArgb);
                    using (var graphics = Graphics.FromImage(thumbnail))
                    {
                        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
                        graphics.CompositingMode = CompositingMode.SourceCopy;
                        graphics.DrawImage(padded, new Rectangle(0, 0, width, height), 1, 1, image.Width, image.Height,
                            GraphicsUnit.Pixel);
                    }
                    return thumbnail;
                }
            }
        }

        // Copies the image with a one-pixel border that repeats its edge pixels. libgdiplus
        // samples outside the image as transparent (it ignores ImageAttributes' wrap mode), which
        // would fade the thumbnail's border; the scaled drawing reads the border instead.
        private static Bitmap PadEdges(Image image)
        {
            var width = image.Width;
            var height = image.Height;
            var padded = new Bitmap(width + 2, height + 2, PixelFormat.Format32bppArgb);
            using (var graphics = Graphics.FromImage(padded))
            {
                graphics.InterpolationMode = InterpolationMode.NearestNeighbor;
                graphics.CompositingMode = CompositingMode.SourceCopy;
                void Copy(int x, int y, int sourceX, int sourceY, int partWidth, int partHeight)
                {
                    graphics.DrawImage(image, new Rectangle(x, y, partWidth, partHeight), sourceX, sourceY,
                        partWidth, partHeight, GraphicsUnit.Pixel);
                }

                Copy(1, 1, 0, 0, width, height);
                Copy(1, 0, 0, 0, width, 1);
                Copy(1, height + 1, 0, height - 1, width, 1);
                Copy(0, 1, 0, 0, 1, height);
                Copy(width + 1, 1, width - 1, 0, 1, height);
                Copy(0, 0, 0, 0, 1, 1);
                Copy(width + 1, 0, width - 1, 0, 1, 1);
                Copy(0, height + 1, 0, height - 1, 1, 1);
                Copy(width + 1, height + 1, width - 1, height - 1, 1, 1);
            }
            return padded;
        }

        // Looks at the signature only, so a large file that is not an image is never decoded.
        private static bool IsImage(Stream stream)
        {
            var header = new byte[8];
            var count = 0;
            int read;
            while (count < header.Length && (read = stream.Read(header, count, header.Length - count)) > 0)
            {
                count += read;
            }

            return StartsWith(header, count, 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A) // PNG
                || StartsWith(header, count, 0xFF, 0xD8, 0xFF)                               // JPEG
                || StartsWith(header, count, 0x47, 0x49, 0x46, 0x38)                         // GIF8
                || StartsWith(header, count, 0x42, 0x4D)                                     // BMP
                || StartsWith(header, count, 0x49, 0x49, 0x2A, 0x00)                         // TIFF, little-endian
                || StartsWith(header, count, 0x4D, 0x4D, 0x00, 0x2A);                        // TIFF, big-endian
        }

        private static bool StartsWith(byte[] header, int count, params byte[] signature)
        {
            if (count < signature.Length)
            {
                return false;
            }
            for (var i = 0; i < signature.Length; i++)
            {
                if (header[i] != signature[i])
                {
                    return false;
                }
            }
            return true;
        }
    }
}
