// Stand-in for iText 7 (not served here): iText.Kernel.Colors. The PDF itself is written through
// iTextSharp.LGPLv2.Core.
namespace iText.Kernel.Colors
{
    /// <summary>An RGB colour (0-255 per channel).</summary>
    public class Color
    {
        internal static readonly Color BLACK = new Color(0, 0, 0);

        private readonly int _r, _g, _b;

        internal Color(int r, int g, int b)
        {
            _r = r;
            _g = g;
            _b = b;
        }

        internal iTextSharp.text.BaseColor ToBaseColor() => new iTextSharp.text.BaseColor(_r, _g, _b);
    }

    /// <summary>The named colours the report uses, with iText's RGB values.</summary>
    public static class ColorConstants
    {
        public static readonly Color BLUE = new Color(0, 0, 255);
        public static readonly Color GRAY = new Color(128, 128, 128);
        public static readonly Color GREEN = new Color(0, 255, 0);
        public static readonly Color LIGHT_GRAY = new Color(192, 192, 192);
        public static readonly Color ORANGE = new Color(255, 200, 0);
        public static readonly Color RED = new Color(255, 0, 0);
        public static readonly Color WHITE = new Color(255, 255, 255);
    }
}
