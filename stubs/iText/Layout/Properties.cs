// Stand-in for iText 7 (not served here): iText.Layout.Properties. The PDF itself is written through
// iTextSharp.LGPLv2.Core.
namespace iText.Layout.Properties
{
    public enum TextAlignment
    {
        LEFT,
        CENTER
    }

    public enum VerticalAlignment
    {
        MIDDLE
    }

    public enum HorizontalAlignment
    {
        CENTER
    }

    /// <summary>A width given as a percentage of the available width.</summary>
    public class UnitValue
    {
        internal float Percent { get; }

        private UnitValue(float percent)
        {
            Percent = percent;
        }

        public static UnitValue CreatePercentValue(float value) => new UnitValue(value);
    }

    /// <summary>A corner radius in points.</summary>
    public class BorderRadius
    {
        internal float Radius { get; }

        public BorderRadius(float radius)
        {
            Radius = radius;
        }
    }
}
