// Stand-in for iText 7 (not served here): iText.Layout.Element. Each element turns itself into the
// matching iTextSharp.LGPLv2.Core element, which writes the PDF.
using iText.Kernel.Colors;
using iText.Layout.Borders;
using iText.Layout.Properties;
using Sharp = iTextSharp.text;
using SharpPdf = iTextSharp.text.pdf;

namespace iText.Layout.Element
{
    /// <summary>Marks the elements a Document or Cell can hold (Paragraph, Table).</summary>
    public interface IBlockElement
    {
    }

    public class Paragraph : IBlockElement
    {
        private readonly string _text;
        private float? _fontSize;
        private bool _bold;
        private Color _fontColor;
        private TextAlignment? _alignment;
        private float _marginBottom = 4; // iText's default paragraph margin

        public Paragraph(string text)
        {
            _text = text ?? "";
        }

        public Paragraph SetFontSize(float fontSize) { _fontSize = fontSize; return this; }
        public Paragraph SimulateBold() { _bold = true; return this; }
        public Paragraph SetFontColor(Color fontColor) { _fontColor = fontColor; return this; }
        public Paragraph SetTextAlignment(TextAlignment alignment) { _alignment = alignment; return this; }
        public Paragraph SetMarginBottom(float value) { _marginBottom = value; return this; }

        // Font size, bold and alignment not set here are taken from the enclosing cell, if any.
        internal Sharp.Paragraph ToPdf(Cell parent)
        {
            float size = _fontSize ?? parent?.FontSize ?? 12;
            bool bold = _bold || (parent?.Bold ?? false);
            var color = (_fontColor ?? Color.BLACK).ToBaseColor();
            var font = new Sharp.Font(Sharp.Font.HELVETICA, size, bold ? Sharp.Font.BOLD : Sharp.Font.NORMAL, color);
            // Only CENTER is honoured here; any other alignment, RIGHT included, is drawn
            // left-aligned, unlike iText, which right-aligns RIGHT.
            var alignment = _alignment ?? parent?.Alignment ?? TextAlignment.LEFT;
            return new Sharp.Paragraph(_text, font)
            {
                Alignment = alignment == TextAlignment.CENTER ? Sharp.Element.ALIGN_CENTER : Sharp.Element.ALIGN_LEFT,
                SpacingAfter = _marginBottom
            };
        }
    }

    public class Table : IBlockElement
    {
        private readonly float[] _columnWidths;
        private readonly int _columns;
        private readonly List<Cell> _headerCells = new List<Cell>();
        private readonly List<Cell> _cells = new List<Cell>();
        private float _widthPercent = 100;
        private float _marginBottom;
        private HorizontalAlignment? _horizontalAlignment;

        /// <summary>Column widths; with a percentage width they only count relative to each other.</summary>
        public Table(float[] columnWidths)
        {
            _columnWidths = columnWidths ?? throw new ArgumentNullException(nameof(columnWidths));
            _columns = columnWidths.Length;
        }

        /// <summary>The given number of equal columns.</summary>
        public Table(int numColumns)
        {
            _columns = numColumns;
        }

        public Table SetWidth(UnitValue width) { _widthPercent = width.Percent; return this; }
        public Table SetMarginBottom(float value) { _marginBottom = value; return this; }
        public Table SetHorizontalAlignment(HorizontalAlignment alignment) { _horizontalAlignment = alignment; return this; }
        public Table AddCell(Cell cell) { _cells.Add(cell); return this; }
        public Table AddHeaderCell(Cell cell) { _headerCells.Add(cell); return this; }

        internal SharpPdf.PdfPTable ToPdf()
        {
            var table = _columnWidths != null ? new SharpPdf.PdfPTable(_columnWidths) : new SharpPdf.PdfPTable(_columns);
            table.WidthPercentage = _widthPercent;
            table.SpacingAfter = _marginBottom;
            // Only CENTER is mapped; any other horizontal alignment, RIGHT included, places the
            // table at the left, unlike iText, which honours RIGHT.
            table.HorizontalAlignment = _horizontalAlignment == HorizontalAlignment.CENTER
                ? Sharp.Element.ALIGN_CENTER
                : Sharp.Element.ALIGN_LEFT;
            // Unfilled places at the end of a row stay empty, as in iText.
            table.DefaultCell.Border = Sharp.Rectangle.NO_BORDER;

            foreach (var cell in _headerCells)
                table.AddCell(cell.ToPdf());
            if (_headerCells.Count > 0)
            {
                table.CompleteRow();
                table.HeaderRows = (_headerCells.Count + _columns - 1) / _columns;
            }

            foreach (var cell in _cells)
                table.AddCell(cell.ToPdf());
            table.CompleteRow();
            return table;
        }
    }

    public class Cell
    {
        private readonly List<IBlockElement> _content = new List<IBlockElement>();
        private Color _background;
        private float _padding = 2; // iText's default cell padding
        private bool _noBorder;
        private BorderRadius _borderRadius;
        private VerticalAlignment? _verticalAlignment;
        private float? _height;

        internal float? FontSize { get; private set; }
        internal bool Bold { get; private set; }
        internal TextAlignment? Alignment { get; private set; }

        public Cell Add(Paragraph paragraph) { _content.Add(paragraph); return this; }
        public Cell Add(Table table) { _content.Add(table); return this; }
        public Cell SetBackgroundColor(Color color) { _background = color; return this; }
        public Cell SetPadding(float padding) { _padding = padding; return this; }
        // Cell margins have no effect in iText's table layout; they are accepted and not drawn here either.
        public Cell SetMargin(float margin) { return this; }
        public Cell SetBorder(Border border) { _noBorder = border == null; return this; }
        public Cell SetBorderRadius(BorderRadius radius) { _borderRadius = radius; return this; }
        public Cell SetTextAlignment(TextAlignment alignment) { Alignment = alignment; return this; }
        public Cell SetVerticalAlignment(VerticalAlignment alignment) { _verticalAlignment = alignment; return this; }
        public Cell SetFontSize(float fontSize) { FontSize = fontSize; return this; }
        public Cell SimulateBold() { Bold = true; return this; }
        public Cell SetHeight(float height) { _height = height; return this; }

        internal SharpPdf.PdfPCell ToPdf()
        {
            var cell = new SharpPdf.PdfPCell { Padding = _padding };
            foreach (var element in _content)
            {
                if (element is Paragraph paragraph)
                    cell.AddElement(paragraph.ToPdf(this));
                else if (element is Table table)
                    cell.AddElement(table.ToPdf());
            }

            if (_noBorder)
                cell.Border = Sharp.Rectangle.NO_BORDER;
            // Only MIDDLE is applied; any other vertical alignment, BOTTOM included, leaves the
            // cell top-aligned, unlike iText, which honours BOTTOM.
            if (_verticalAlignment == VerticalAlignment.MIDDLE)
                cell.VerticalAlignment = Sharp.Element.ALIGN_MIDDLE;
            if (_height.HasValue)
                cell.FixedHeight = _height.Value;

            if (_background != null)
            {
                if (_borderRadius != null && _borderRadius.Radius > 0)
                    cell.CellEvent = new RoundedBackground(_background.ToBaseColor(), _borderRadius.Radius);
                else
                    cell.BackgroundColor = _background.ToBaseColor();
            }
            return cell;
        }

        /// <summary>Paints the cell background as a rounded rectangle.</summary>
        private sealed class RoundedBackground : SharpPdf.IPdfPCellEvent
        {
            private readonly Sharp.BaseColor _color;
            private readonly float _radius;

            public RoundedBackground(Sharp.BaseColor color, float radius)
            {
                _color = color;
                _radius = radius;
            }

            public void CellLayout(SharpPdf.PdfPCell cell, Sharp.Rectangle position, SharpPdf.PdfContentByte[] canvases)
            {
                var canvas = canvases[SharpPdf.PdfPTable.BACKGROUNDCANVAS];
                canvas.SaveState();
                canvas.SetColorFill(_color);
                canvas.RoundRectangle(position.Left, position.Bottom, position.Width, position.Height, _radius);
                canvas.Fill();
                canvas.RestoreState();
            }
        }
    }

    public class Image
    {
        private readonly iText.IO.Image.ImageData _data;
        private bool _autoScaleWidth;
        private float? _width;

        public Image(iText.IO.Image.ImageData data)
        {
            _data = data ?? throw new ArgumentNullException(nameof(data));
        }

        public Image SetAutoScaleWidth(bool autoScale) { _autoScaleWidth = autoScale; return this; }
        public Image SetWidth(float width) { _width = width; return this; }

        // Scaled to the set width (or its own width) keeping the aspect ratio; with auto-scaling it
        // is shrunk further if wider than the available width.
        internal Sharp.Image ToPdf(float availableWidth)
        {
            var image = Sharp.Image.GetInstance(_data.Source);
            float width = _width ?? image.Width;
            if (_autoScaleWidth && width > availableWidth)
                width = availableWidth;
            image.ScaleAbsolute(width, width * image.Height / image.Width);
            return image;
        }
    }
}
