// Stand-in for O2S PDF4NET: the document and its pages record what is drawn,
// and Save hands the drawing on to PdfPig's PdfDocumentBuilder.
using System.Collections.Generic;
using System.IO;
using O2S.Components.PDF4NET.Graphics;
using UglyToad.PdfPig.Fonts.Standard14Fonts;
using UglyToad.PdfPig.Writer;

namespace O2S.Components.PDF4NET
{
    /// <summary>
    /// A PDF document built page by page and written to a file by <see cref="Save"/>.
    /// </summary>
    public class PDFFixedDocument
    {
        public PDFDocumentInformation DocumentInformation { get; set; } = new PDFDocumentInformation();

        public PDFPageCollection Pages { get; } = new PDFPageCollection();

        /// <summary>
        /// Replays every page's drawing through PdfPig and writes the PDF file.
        /// </summary>
        public void Save(string filePath)
        {
            using (var builder = new PdfDocumentBuilder())
            {
                if (DocumentInformation != null)
                {
                    builder.DocumentInformation.Title = DocumentInformation.Title;
                    builder.DocumentInformation.Author = DocumentInformation.Author;
                    builder.DocumentInformation.Subject = DocumentInformation.Subject;
                    builder.DocumentInformation.Creator = DocumentInformation.Creator;
                }

                // Each Helvetica face is added to the document once, when a page first uses it.
                var fonts = new Dictionary<Standard14Font, PdfDocumentBuilder.AddedFont>();
                PdfDocumentBuilder.AddedFont FontOf(Standard14Font face)
                {
                    if (!fonts.TryGetValue(face, out var font))
                    {
                        font = builder.AddStandard14Font(face);
                        fonts.Add(face, font);
                    }

                    return font;
                }

                for (var i = 0; i < Pages.Count; i++)
                {
                    Pages[i].Canvas.Render(builder.AddPage(Pages[i].Width, Pages[i].Height), FontOf);
                }

                File.WriteAllBytes(filePath, builder.Build());
            }
        }
    }

    /// <summary>
    /// The document properties written to the PDF's info dictionary.
    /// </summary>
    public class PDFDocumentInformation
    {
        public string Title { get; set; }

        public string Author { get; set; }

        public string Subject { get; set; }

        public string Creator { get; set; }
    }

    /// <summary>
    /// The pages of a <see cref="PDFFixedDocument"/>, in order.
    /// </summary>
    public class PDFPageCollection
    {
        private readonly List<PDFPage> _pages = new List<PDFPage>();

        public int Count => _pages.Count;

        public PDFPage this[int index] => _pages[index];

        /// <summary>
        /// Appends a new US Letter page and returns it.
        /// </summary>
        public PDFPage Add()
        {
            var page = new PDFPage();
            _pages.Add(page);
            return page;
        }
    }

    /// <summary>
    /// A US Letter page, 612 x 792 points; its canvas takes points from the top-left corner, y growing downwards.
    /// </summary>
    public class PDFPage
    {
        internal PDFPage()
        {
            Canvas = new PDFGraphics(Height);
        }

        public double Width { get; } = 612;

        public double Height { get; } = 792;

        public PDFGraphics Canvas { get; }
    }
}
