// Stand-in for iText 7 (not served here): iText.IO.Image. The image is decoded and written through
// iTextSharp.LGPLv2.Core.
namespace iText.IO.Image
{
    /// <summary>Decoded image data (PNG, JPEG, ...).</summary>
    public class ImageData
    {
        internal iTextSharp.text.Image Source { get; }

        internal ImageData(iTextSharp.text.Image source)
        {
            Source = source;
        }
    }

    public static class ImageDataFactory
    {
        /// <summary>Decodes the bytes at once, so unreadable or empty data throws here, as in iText.</summary>
        public static ImageData Create(byte[] bytes)
        {
            if (bytes == null || bytes.Length == 0)
                throw new ArgumentException("Image data is empty.", nameof(bytes));
            return new ImageData(iTextSharp.text.Image.GetInstance(bytes));
        }
    }
}
