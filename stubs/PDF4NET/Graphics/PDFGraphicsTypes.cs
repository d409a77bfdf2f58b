// Stand-in for O2S PDF4NET: the fonts, colours, brushes, pens, string options and images
// that the canvas hands on to PdfPig.
using System;
using System.Buffers.Binary;
using System.IO;
using UglyToad.PdfPig.Fonts.Standard14Fonts;

namespace O2S.Components.PDF4NET.Graphics
{
    #region Fonts

    public enum PDFStandardFontFace
    {
        Helvetica
    }

    /// <summary>
    /// One of the standard 14 PDF fonts, which need no font file.
    /// </summary>
    public class PDFStandardFont
    {
        public PDFStandardFont(PDFStandardFontFace face, double size)
        {
            Size = size;
        }

        public bool Bold { get; set; }

        public bool Italic { get; set; }

        internal double Size { get; }

        /// <summary>
        /// The Helvetica face that Bold and Italic pick.
        /// </summary>
        internal Standard14Font Face => Bold
            ? (Italic ? Standard14Font.HelveticaBoldOblique : Standard14Font.HelveticaBold)
            : (Italic ? Standard14Font.HelveticaOblique : Standard14Font.Helvetica);
    }

    #endregion

    #region Colours, brushes and pens

    /// <summary>
    /// An RGB colour, each component 0 to 255.
    /// </summary>
    public class PDFRgbColor
    {
        public PDFRgbColor(byte r, byte g, byte b)
        {
            R = r;
            G = g;
            B = b;
        }

        public static PDFRgbColor Black { get; } = new PDFRgbColor(0, 0, 0);

        public static PDFRgbColor White { get; } = new PDFRgbColor(255, 255, 255);

        internal byte R { get; }

        internal byte G { get; }

        internal byte B { get; }
    }

    /// <summary>
    /// Fills shapes and text with a colour, black by default.
    /// </summary>
    public class PDFBrush
    {
        public PDFBrush() : this(PDFRgbColor.Black)
        {
        }

        public PDFBrush(PDFRgbColor color)
        {
            Color = color ?? PDFRgbColor.Black;
        }

        internal PDFRgbColor Color { get; }
    }

    /// <summary>
    /// Strokes lines and outlines with a colour and a width in points.
    /// </summary>
    public class PDFPen
    {
        public PDFPen(PDFRgbColor color, double width)
        {
            Color = color ?? PDFRgbColor.Black;
            Width = width;
        }

        internal PDFRgbColor Color { get; }

        internal double Width { get; }
    }

    #endregion

    #region String options

    // The values 0, 1 and 2 are the share (in halves) of the free space put before the text.
    public enum PDFStringHorizontalAlign
    {
        Left = 0,
        Center = 1,
        Right = 2
    }

    public enum PDFStringVerticalAlign
    {
        Top = 0,
        Center = 1,
        Bottom = 2
    }

    /// <summary>
    /// The box a string is laid out in: the text wraps to Width when Width is above 0,
    /// and is aligned vertically inside Height when Height is above 0.
    /// </summary>
    public class PDFStringLayoutOptions
    {
        public double X { get; set; }

        public double Y { get; set; }

        public double Width { get; set; }

        public double Height { get; set; }

        public PDFStringHorizontalAlign HorizontalAlign { get; set; }

        public PDFStringVerticalAlign VerticalAlign { get; set; }
    }

    /// <summary>
    /// The font and brush a string is drawn with.
    /// </summary>
    public class PDFStringAppearanceOptions
    {
        public PDFBrush Brush { get; set; }

        public PDFStandardFont Font { get; set; }
    }

    #endregion

    #region Images

    /// <summary>
    /// A PNG image, Width x Height pixels; its bytes are kept and handed to PdfPig when the page is drawn.
    /// </summary>
    public class PDFImage
    {
        private static readonly byte[] PngSignature = { 137, 80, 78, 71, 13, 10, 26, 10 };

        public PDFImage(Stream pngStream)
        {
            using (var memory = new MemoryStream())
            {
                pngStream.CopyTo(memory);
                Data = memory.ToArray();
            }

            // The signature is followed by the IHDR chunk: length, "IHDR", then width and height, big-endian.
            if (Data.Length < 24 || !Data.AsSpan(0, 8).SequenceEqual(PngSignature) || Data[12] != 'I' || Data[15] != 'R')
            {
                throw new ArgumentException("The stream does not hold a PNG image.", nameof(pngStream));
            }

            Width = BinaryPrimitives.ReadInt32BigEndian(Data.AsSpan(16));
            Height = BinaryPrimitives.ReadInt32BigEndian(Data.AsSpan(20));
        }

        public int Width { get; }

        public int Height { get; }

        internal byte[] Data { get; }
    }

    #endregion
}
