// Stand-in for iText 7 (not served here): iText.Layout.Document. It collects the added elements
// and, when closed, writes them as a PDF through iTextSharp.LGPLv2.Core.
using iText.Kernel.Pdf;
using iText.Layout.Element;
using Sharp = iTextSharp.text;
using SharpPdf = iTextSharp.text.pdf;

namespace iText.Layout
{
    public class Document : IDisposable
    {
        private readonly PdfDocument _pdf;
        private readonly List<object> _elements = new List<object>();
        private float _top = 36, _right = 36, _bottom = 36, _left = 36; // iText's default margins
        private bool _closed;

        public Document(PdfDocument pdfDoc)
        {
            _pdf = pdfDoc ?? throw new ArgumentNullException(nameof(pdfDoc));
        }

        public void SetMargins(float topMargin, float rightMargin, float bottomMargin, float leftMargin)
        {
            _top = topMargin;
            _right = rightMargin;
            _bottom = bottomMargin;
            _left = leftMargin;
        }

        public Document Add(IBlockElement element) { _elements.Add(element); return this; }
        public Document Add(Image image) { _elements.Add(image); return this; }

        /// <summary>Writes the PDF and closes the PdfDocument and its writer. A document with no
        /// content throws, as in iText ("The document has no pages.").</summary>
        public void Dispose()
        {
            if (_closed)
                return;
            _closed = true;
            try
            {
                var size = _pdf.GetDefaultPageSize();
                var document = new Sharp.Document(new Sharp.Rectangle(size.Width, size.Height), _left, _right, _top, _bottom);
                var writer = SharpPdf.PdfWriter.GetInstance(document, _pdf.Writer.Stream);
                writer.StrictImageSequence = true; // keep images in the order they were added
                document.Open();
                float availableWidth = size.Width - _left - _right;
                foreach (var element in _elements)
                {
                    switch (element)
                    {
                        case Paragraph paragraph: document.Add(paragraph.ToPdf(null)); break;
                        case Table table: document.Add(table.ToPdf()); break;
                        case Image image: document.Add(image.ToPdf(availableWidth)); break;
                    }
                }
                document.Close();
            }
            finally
            {
                _pdf.Close();
            }
        }
    }
}
