// Stand-in for iText 7 (not served here): iText.Kernel.Geom. The PDF itself is written through
// iTextSharp.LGPLv2.Core.
namespace iText.Kernel.Geom
{
    /// <summary>A page size in points.</summary>
    public class PageSize
    {
        internal static readonly PageSize A4 = new PageSize(595, 842);

        internal float Width { get; }
        internal float Height { get; }

        internal PageSize(float width, float height)
        {
            Width = width;
            Height = height;
        }

        public float GetWidth() => Width;
    }
}
