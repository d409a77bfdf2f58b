// Stand-in for O2S PDF4NET: the page canvas records each drawing call and replays it
// through PdfPig's PdfPageBuilder when the document is saved.
using System;
using System.Collections.Generic;
using System.Text;
using UglyToad.PdfPig.Core;
using UglyToad.PdfPig.Fonts;
using UglyToad.PdfPig.Fonts.AdobeFontMetrics;
using UglyToad.PdfPig.Fonts.Encodings;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Graphics.Operations.SpecialGraphicsState;
using UglyToad.PdfPig.Writer;
using FontLookup = System.Func<UglyToad.PdfPig.Fonts.Standard14Fonts.Standard14Font, UglyToad.PdfPig.Writer.PdfDocumentBuilder.AddedFont>;

namespace O2S.Components.PDF4NET.Graphics
{
    /// <summary>
    /// The drawing surface of a page. Callers place everything in points from the page's top-left corner,
    /// y growing downwards; PdfPig's origin is the bottom-left corner, so every y is flipped.
    /// </summary>
    public class PDFGraphics
    {
        #region Fields

        /// <summary>
        /// Line height as a multiple of the font size, for every string.
        /// </summary>
        private const double LineSpacing = 1.15;

        /// <summary>
        /// Close substitutes for characters the standard fonts cannot encode.
        /// </summary>
        private static readonly Dictionary<char, string> Substitutes = new Dictionary<char, string>
        {
            ['≤'] = "<="
        };

        private readonly double _pageHeight;
        private readonly List<Action<PdfPageBuilder, FontLookup>> _operations = new List<Action<PdfPageBuilder, FontLookup>>();

        #endregion

        internal PDFGraphics(double pageHeight)
        {
            _pageHeight = pageHeight;
        }

        #region Drawing

        /// <summary>
        /// Draws text whose top-left corner is at (x, y); "\n" starts a new line.
        /// </summary>
        public void DrawString(string text, PDFStandardFont font, PDFBrush brush, double x, double y)
        {
            AddText(text, font, brush, x, y, 0, 0, PDFStringHorizontalAlign.Left, PDFStringVerticalAlign.Top);
        }

        /// <summary>
        /// Draws text in the layout box, wrapped at word boundaries to its width and aligned inside it.
        /// </summary>
        public void DrawString(string text, PDFStringAppearanceOptions appearance, PDFStringLayoutOptions layout)
        {
            AddText(text, appearance.Font, appearance.Brush, layout.X, layout.Y, layout.Width, layout.Height, layout.HorizontalAlign, layout.VerticalAlign);
        }

        /// <summary>
        /// Strokes the outline of a rectangle.
        /// </summary>
        public void DrawRectangle(PDFPen pen, double x, double y, double width, double height)
        {
            var corner = new PdfPoint(x, _pageHeight - y - height);
            Add(null, pen.Color, (page, fonts) => page.DrawRectangle(corner, width, height, pen.Width, false));
        }

        /// <summary>
        /// Fills a rectangle. PdfPig fills and strokes together, so the outline is a hairline of the fill colour.
        /// </summary>
        public void DrawRectangle(PDFBrush brush, double x, double y, double width, double height)
        {
            var corner = new PdfPoint(x, _pageHeight - y - height);
            Add(brush.Color, brush.Color, (page, fonts) => page.DrawRectangle(corner, width, height, 0, true));
        }

        public void DrawLine(PDFPen pen, double x1, double y1, double x2, double y2)
        {
            var from = new PdfPoint(x1, _pageHeight - y1);
            var to = new PdfPoint(x2, _pageHeight - y2);
            Add(null, pen.Color, (page, fonts) => page.DrawLine(from, to, pen.Width));
        }

        /// <summary>
        /// Fills the ellipse inscribed in the box, with PdfPig's own ellipse (four Bezier curves).
        /// </summary>
        public void DrawEllipse(PDFBrush brush, double x, double y, double width, double height)
        {
            var center = new PdfPoint(x + width / 2, _pageHeight - y - height / 2);
            Add(brush.Color, brush.Color, (page, fonts) => page.DrawEllipsis(center, width, height, 0, true));
        }

        /// <summary>
        /// Draws the image scaled into the box.
        /// </summary>
        public void DrawImage(PDFImage image, double x, double y, double width, double height)
        {
            var placement = new PdfRectangle(x, _pageHeight - y - height, x + width, _pageHeight - y);
            // Only PNG data can be placed in this stub, while PDF4NET also accepts JPEG images.
            Add(null, null, (page, fonts) => page.AddPng(image.Data, placement));
        }

        #endregion

        #region Replay

        /// <summary>
        /// Replays the recorded drawing onto a PdfPig page.
        /// </summary>
        internal void Render(PdfPageBuilder page, FontLookup fonts)
        {
            foreach (var operation in _operations)
            {
                operation(page, fonts);
            }
        }

        /// <summary>
        /// Records one drawing call inside its own saved graphics state (q ... Q),
        /// so its colours and line width do not leak into the next call.
        /// </summary>
        private void Add(PDFRgbColor fill, PDFRgbColor stroke, Action<PdfPageBuilder, FontLookup> draw)
        {
            _operations.Add((page, fonts) =>
            {
                page.CurrentStream.Operations.Add(Push.Value);
                if (fill != null)
                {
                    page.SetTextAndFillColor(fill.R, fill.G, fill.B);
                }

                if (stroke != null)
                {
                    page.SetStrokeColor(stroke.R, stroke.G, stroke.B);
                }

                draw(page, fonts);
                page.CurrentStream.Operations.Add(Pop.Value);
            });
        }

        #endregion

        #region Text

        /// <summary>
        /// Records a string; on replay its lines are wrapped and aligned with the real Helvetica widths.
        /// </summary>
        private void AddText(string text, PDFStandardFont font, PDFBrush brush, double x, double y, double width, double height,
            PDFStringHorizontalAlign horizontalAlign, PDFStringVerticalAlign verticalAlign)
        {
            // Face and size are read now: the caller may change the font object after drawing.
            var face = font.Face;
            var size = font.Size;
            var metrics = Standard14.GetAdobeFontMetrics(face);
            var encodable = ToEncodable(text ?? string.Empty, metrics);
            var lineHeight = size * LineSpacing;
            var ascent = metrics.Ascender / 1000 * size;

            Add((brush ?? new PDFBrush()).Color, null, (page, fonts) =>
            {
                var pdfFont = fonts(face);
                double Measure(string line) => line.Length == 0 ? 0 : page.MeasureText(line, size, new PdfPoint(0, 0), pdfFont)[^1].EndBaseLine.X;

                var lines = Wrap(encodable, width, Measure);
                var top = height > 0 ? y + (height - lines.Count * lineHeight) * (int)verticalAlign / 2 : y;
                for (var i = 0; i < lines.Count; i++)
                {
                    if (lines[i].Length > 0)
                    {
                        var left = width > 0 ? x + (width - Measure(lines[i])) * (int)horizontalAlign / 2 : x;
                        page.AddText(lines[i], size, new PdfPoint(left, _pageHeight - (top + i * lineHeight + ascent)), pdfFont);
                    }
                }
            });
        }

        /// <summary>
        /// Splits the text at "\n" and, when width is above 0, wraps each paragraph at spaces to fit the width.
        /// A word longer than the width keeps a line of its own.
        /// </summary>
        private static List<string> Wrap(string text, double width, Func<string, double> measure)
        {
            var lines = new List<string>();
            foreach (var paragraph in text.Split('\n'))
            {
                if (width <= 0)
                {
                    lines.Add(paragraph);
                    continue;
                }

                var line = string.Empty;
                foreach (var word in paragraph.Split(' '))
                {
                    var candidate = line.Length == 0 ? word : line + " " + word;
                    if (line.Length > 0 && measure(candidate.TrimEnd()) > width)
                    {
                        lines.Add(line.TrimEnd());
                        line = word;
                    }
                    else
                    {
                        line = candidate;
                    }
                }

                lines.Add(line.TrimEnd());
            }

            return lines;
        }

        /// <summary>
        /// PdfPig 0.1.16 writes the standard fonts with StandardEncoding and throws on any character outside it
        /// (such as '≤'). Such characters become a close substitute, their unaccented letter, or '?'.
        /// </summary>
        private static string ToEncodable(string text, AdobeFontMetrics metrics)
        {
            bool CanEncode(char c)
            {
                var name = char.IsSurrogate(c) ? null : GlyphList.AdobeGlyphList.UnicodeCodePointToName(c);
                return name != null && StandardEncoding.Instance.ContainsName(name) && metrics.CharacterMetrics.ContainsKey(name);
            }

            var result = new StringBuilder(text.Length);
            foreach (var c in text.Replace("\r\n", "\n").Replace('\r', '\n'))
            {
                if (c == '\n' || CanEncode(c))
                {
                    result.Append(c);
                }
                else if (Substitutes.TryGetValue(c, out var substitute))
                {
                    result.Append(substitute);
                }
                else if (!char.IsLowSurrogate(c))
                {
                    // An accented letter becomes its base letter; anything else (one '?' per surrogate pair) becomes '?'.
                    var decomposed = char.IsLetter(c) ? c.ToString().Normalize(NormalizationForm.FormD) : "?";
                    result.Append(CanEncode(decomposed[0]) ? decomposed[0] : '?');
                }
            }

            return result.ToString();
        }

        #endregion
    }
}
