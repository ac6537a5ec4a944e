// Stand-in for iText 7 (not served here): iText.Layout.Borders. The PDF itself is written through
// iTextSharp.LGPLv2.Core.
namespace iText.Layout.Borders
{
    /// <summary>Only NO_BORDER is offered; as in iText it is null, and passing it removes the border.</summary>
    public abstract class Border
    {
        public static readonly Border NO_BORDER = null;

        private Border()
        {
        }
    }
}
