// Stand-in for iText 7 (not served here): iText.Kernel.Pdf. The PDF itself is written through
// iTextSharp.LGPLv2.Core when the layout Document is closed.
using iText.Kernel.Geom;

namespace iText.Kernel.Pdf
{
    /// <summary>Opens (creates or overwrites) the output file at once, as iText's PdfWriter does.</summary>
    public class PdfWriter : IDisposable
    {
        internal Stream Stream { get; }

        public PdfWriter(string filename)
        {
            Stream = new FileStream(filename, FileMode.Create, FileAccess.Write, FileShare.None);
        }

        public void Dispose() => Stream.Dispose();
    }

    /// <summary>Holds the writer; the page size is always A4, iText's default.</summary>
    public class PdfDocument : IDisposable
    {
        internal PdfWriter Writer { get; }

        public PdfDocument(PdfWriter writer)
        {
            Writer = writer ?? throw new ArgumentNullException(nameof(writer));
        }

        public PageSize GetDefaultPageSize() => PageSize.A4;

        // Closing the document closes the writer, as in iText.
        internal void Close() => Writer.Dispose();

        public void Dispose() => Close();
    }
}
