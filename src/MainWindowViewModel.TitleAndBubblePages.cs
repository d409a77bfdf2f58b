/*
 * Draws two report pages, a text title page and a four-by-three grid of coloured circles with
 * figures, onto the shared PDF document held in _currentPdfDocument, which must already exist
 * before either method runs. Each generator appends one new page to that document, so calling
 * GenerateTitlePage before GenerateBubblePage decides the page order. The bubble page first
 * gathers every figure through awaited database queries on the passed connection, then paints each
 * circle and lays its text inside it. Three small helpers turn a bubble's bounding box into layout
 * boxes that centre the main value and place one or two caption lines below the centre.
 */
using System;
using System.Runtime.CompilerServices;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using Azure.Storage.Blobs;
using Microsoft.Data.SqlClient;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;
using SalesInsightUtilityExe.Models;
using SalesInsightUtilityExe.Services;

namespace SalesInsightUtilityExe
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        #region Functions

        /*#=============================================================================
        * GenerateTitlePage
         * ---------
         * 
         * Parameters: SqlConnection representing the database to run queries on, 
         * a String titled reportFilePath representing path to save the report location, 
         * a DatabaseInfo Object that represents the database info that has been fetched.
         *
         * Returns: Async Task object.
        *=============================================================================*/
        private async Task GenerateTitlePage(SqlConnection connection, string reportFilePath, DatabaseInfo databaseInfo)
        {
            // The drawing runs through Task.Run, so the caller awaits it rather than doing the PDF
            // work on its own thread.
            await Task.Run(() =>
            {
                // Pages.Add appends to the end of the shared document, so this page lands after
                // any pages already added.
                PDFPage page = _currentPdfDocument.Pages.Add();

                // Every line below is placed at a fixed y plus this offset, which moves the whole
                // title block down the page: with 200 the company name sits at y 250, the report
                // title at 300, server at 335, database at 352 and the date at 380.
                int titleFromTop = 200;

                // The company name uses a 28 point italic face; the report title and date use 20
                // point, and the server and database lines use a smaller 12 point face.
                var tPageTitleFontOptions = new PDFStandardFont(PDFStandardFontFace.Helvetica, 28) { Italic = true };
                var tTitleFontOptions = new PDFStandardFont(PDFStandardFontFace.Helvetica, 20);
                var tTitleDateFontOptions = new PDFStandardFont(PDFStandardFontFace.Helvetica, 20);

                var tTitleServerFontOptions = new PDFStandardFont(PDFStandardFontFace.Helvetica, 12);

                // A null company name is drawn as an empty string, so the page still renders with
                // the other lines in their usual places.
                page.Canvas.DrawString(databaseInfo.CompanyName ?? "", tPageTitleFontOptions, new PDFBrush(), 50, 50 + titleFromTop);
                page.Canvas.DrawString("MetaViewer Sales Insight Report", tTitleFontOptions, new PDFBrush(), 50, 100 + titleFromTop);

                page.Canvas.DrawString($"Server: {SelectedDatabaseServer}", tTitleServerFontOptions, new PDFBrush(), 50, 135 + titleFromTop);
                page.Canvas.DrawString($"Database: {SelectedDatabase}", tTitleServerFontOptions, new PDFBrush(), 50, 152 + titleFromTop);
                // DateTime.Now is the local clock at generation time; in a .NET custom format the
                // "/" is replaced by the current culture's date separator, so the printed
                // separator can vary with machine settings.
                page.Canvas.DrawString(DateTime.Now.ToString("MM/dd/yyyy"), tTitleDateFontOptions, new PDFBrush(), 50, 180 + titleFromTop);
            });
        }

        /*#=============================================================================
        * GenerateBubblePage
         * ---------
         * 
         * Parameters: SqlConnection representing the database to run queries on, 
         * a String titled reportFilePath representing path to save the report location, 
         * a DatabaseInfo Object that represents the database info that has been fetched.
         *
         * Returns: Async Task object.
        *=============================================================================*/
        private async Task GenerateBubblePage(SqlConnection connection, string reportFilePath, DatabaseInfo databaseInfo)
        {

            // The lambda is async, and Task.Run with an async delegate returns a task that
            // completes only when the whole lambda finishes, so the outer await waits for every
            // query and every drawing call below.
            await Task.Run(async () =>
            {
                // The local alias points at the same shared document, so the page added here is
                // appended after the title page if that ran first.
                PDFFixedDocument document = _currentPdfDocument;
                PDFPage page = document.Pages.Add();

                // The two brushes pair with the font sizes below to form white and black text
                // appearances; each bubble's value and caption use one pair.
                var white = new PDFBrush(PDFRgbColor.White);
                var black = new PDFBrush(PDFRgbColor.Black);

                // String Options
                var mainWhiteStringFontStyle = new PDFStandardFont(PDFStandardFontFace.Helvetica, 24) { Bold = true }; // This is the font style the big title text will use in the bubble
                // The 12 point face is used for captions under each value; the 8 point face is
                // used for a third, smaller caption line.
                var subWhiteStringFontStyle = new PDFStandardFont(PDFStandardFontFace.Helvetica, 12) { Bold = false }; // This is the font style the subtitle text will use in the bubble
                var sub2WhiteStringFontStyle = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8) { Bold = false }; // This is the smaller subtitle styling added in for extra info

                // --------------------------------------------------------------------------------------------------------
                var soaMainWhite = new PDFStringAppearanceOptions()
                {
                    Brush = white,
                    Font = mainWhiteStringFontStyle
                };
                // White caption appearance, paired with soaMainWhite for the value in the same
                // bubble.
                var soaSubWhite = new PDFStringAppearanceOptions()
                {
                    Brush = white,
                    Font = subWhiteStringFontStyle
                };
                // --------------------------------------------------------------------------------------------------------
                var soaMainBlack = new PDFStringAppearanceOptions()
                {
                    Brush = black,
                    Font = mainWhiteStringFontStyle
                };
                // Black appearances reuse the same font objects as the white ones, so a size
                // change to either font applies to both colours.
                var soaSubBlack = new PDFStringAppearanceOptions()
                {
                    Brush = black,
                    Font = subWhiteStringFontStyle
                };
                // The 8 point black appearance is used only for the extra caption in the
                // legacy-users bubble.
                var soaSub2Black = new PDFStringAppearanceOptions()
                {
                    Brush = black,
                    Font = sub2WhiteStringFontStyle
                };
                // --------------------------------------------------------------------------------------------------------

                BubblePosition row1Col1Bubble = new BubblePosition(50d, 50.00, 154d, 154.25);
                // Columns start at x 50, 229 and 408, a step of 179 that is the 154 width plus a
                // 25 point gap.
                BubblePosition row1Col2Bubble = new BubblePosition(229d, 50.00, 154d, 154.25);
                BubblePosition row1Col3Bubble = new BubblePosition(408d, 50.00, 154d, 154.25);

                // Rows start at y 50, 229.25, 408.5 and 587.75, a step of 179.25 that is the
                // 154.25 height plus a 25 point gap, so the bottom row ends at 742.
                BubblePosition row2Col1Bubble = new BubblePosition(50d, 229.25, 154d, 154.25);
                BubblePosition row2Col2Bubble = new BubblePosition(229d, 229.25, 154d, 154.25);
                BubblePosition row2Col3Bubble = new BubblePosition(408d, 229.25, 154d, 154.25);

                BubblePosition row3Col1Bubble = new BubblePosition(50d, 408.50, 154d, 154.25);
                BubblePosition row3Col2Bubble = new BubblePosition(229d, 408.50, 154d, 154.25);
                BubblePosition row3Col3Bubble = new BubblePosition(408d, 408.50, 154d, 154.25);

                BubblePosition row4Col1Bubble = new BubblePosition(50d, 587.75, 154d, 154.25);
                BubblePosition row4Col2Bubble = new BubblePosition(229d, 587.75, 154d, 154.25);
                BubblePosition row4Col3Bubble = new BubblePosition(408d, 587.75, 154d, 154.25);

                // --------------------------------------------------------------------------------------------------------

                string productVersion = GetProductVersion(databaseInfo.DBVersion, databaseInfo.DBVersionEnh);

                // Each query is awaited before the next starts, so only one command uses the
                // shared connection at a time; all figures are fetched before any drawing begins.
                string legacyUserCounts = await GetLegacyUserCounts(connection);

                string userProfileCount = await GetUserProfileCount(connection);
                string documentCount = await GetDocumentCount(connection);
                string oldestDocumentMMYYYY = await GetOldestDocumentDate(connection);
                string newestDocumentMMYYYY = await GetNewestDocumentDate(connection);

                // Each classification call returns a tuple, and the active and archive pairs are
                // split into separate totals and recognized counts for the bubbles in rows three
                // and four.
                var activeClassData = await GetActiveClassificationData(connection);
                int activeTotal = activeClassData.activeCount;
                int activeRecognized = activeClassData.recognizedCount;

                var archiveClassData = await GetArchiveClassificationData(connection);
                int recognizedArchive = archiveClassData.recognizedCount;
                int totalArchive = archiveClassData.archiveCount;

                // Unknown counts are the total minus the recognized part, for example 120 active
                // with 95 recognized gives 25; the subtraction is printed as is, with no lower
                // bound.
                int unknownClassification = activeTotal - activeRecognized;
                int unknownArchiveClassification = totalArchive - recognizedArchive;


                //:: Start Drawing Bubbles and Text -------------------

                // Row 1 =================================================================
                // Row 1 =================================================================

                // Col 1
                // Bubble:
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(191, 144, 0)), row1Col1Bubble.X, row1Col1Bubble.Y, row1Col1Bubble.Width, row1Col1Bubble.Height);
                // Strings:
                PDFStringLayoutOptions mainOptions = CreateMainStringLayoutOptions(row1Col1Bubble);
                // For each bubble the ellipse is drawn first and the strings after it, because
                // later drawing paints over earlier drawing; reversing the order would hide the
                // text under the fill.
                PDFStringLayoutOptions subOptions = CreateSubStringLayoutOptions(row1Col1Bubble);

                page.Canvas.DrawString(productVersion, soaMainWhite, mainOptions);
                page.Canvas.DrawString("Product Version", soaSubWhite, subOptions);

                // -----------------------------------------------------------------------

                // Col 2
                // Bubble:
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(255, 217, 102)), row1Col2Bubble.X, row1Col2Bubble.Y, row1Col2Bubble.Width, row1Col2Bubble.Height);
                // Strings:
                mainOptions = CreateMainStringLayoutOptions(row1Col2Bubble);
                subOptions = CreateSubStringLayoutOptions(row1Col2Bubble);
                // This is the only bubble with a third caption line, placed slightly below the
                // regular caption.
                var subOptions2 = CreateSub2StringLayoutOptions(row1Col2Bubble);

                // The main value is centred in the whole bubble, while the captions start just
                // below its centre.
                page.Canvas.DrawString(legacyUserCounts, soaMainBlack, mainOptions);
                page.Canvas.DrawString("Legacy Users", soaSubBlack, subOptions);
                page.Canvas.DrawString("Enterprise/Windows", soaSub2Black, subOptions2);

                // -----------------------------------------------------------------------

                // Col 3
                // Bubble:
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(255, 217, 102)), row1Col3Bubble.X, row1Col3Bubble.Y, row1Col3Bubble.Width, row1Col3Bubble.Height);
                // Strings:
                mainOptions = CreateMainStringLayoutOptions(row1Col3Bubble);
                subOptions = CreateSubStringLayoutOptions(row1Col3Bubble);

                page.Canvas.DrawString(userProfileCount, soaMainBlack, mainOptions);
                page.Canvas.DrawString("User Profiles", soaSubBlack, subOptions);

                // -----------------------------------------------------------------------

                // Row 2 =================================================================
                // Row 2 =================================================================

                // Col 1
                // Bubble:
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(68, 114, 196)), row2Col1Bubble.X, row2Col1Bubble.Y, row2Col1Bubble.Width, row2Col1Bubble.Height);
                // Strings:
                mainOptions = CreateMainStringLayoutOptions(row2Col1Bubble);
                subOptions = CreateSubStringLayoutOptions(row2Col1Bubble);

                page.Canvas.DrawString(documentCount, soaMainWhite, mainOptions);
                page.Canvas.DrawString("Documents", soaSubWhite, subOptions);

                // -----------------------------------------------------------------------

                // Col 2
                // Bubble:
                // Full:
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(180, 199, 231)), row2Col2Bubble.X, row2Col2Bubble.Y, row2Col2Bubble.Width, row2Col2Bubble.Height);
                // Half:
                page.Canvas.DrawRectangle(new PDFBrush(new PDFRgbColor(180, 199, 231)), row2Col2Bubble.CenterX, row2Col2Bubble.Y, row2Col3Bubble.CenterX - row2Col2Bubble.CenterX, row2Col2Bubble.Height);
                // Together with the ellipse and rectangle above, which all share one colour, this
                // second ellipse forms a single pill shape from the centre of column two to the
                // centre of column three, so column three gets no separate bubble of its own.
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(180, 199, 231)), row2Col3Bubble.X, row2Col3Bubble.Y, row2Col3Bubble.Width, row2Col3Bubble.Height);

                // Strings:
                mainOptions = CreateMainStringLayoutOptions(row2Col2Bubble);
                subOptions = CreateSubStringLayoutOptions(row2Col2Bubble);

                // The oldest date sits in the left half of the pill, using column two's bounding
                // box.
                page.Canvas.DrawString(oldestDocumentMMYYYY, soaMainBlack, mainOptions);
                page.Canvas.DrawString("Oldest", soaSubBlack, subOptions);

                // -----------------------------------------------------------------------

                // Col 3
                // Strings:
                mainOptions = CreateMainStringLayoutOptions(row2Col3Bubble);
                // The newest date uses column three's bounding box, which lies within the pill
                // drawn above, so it appears in its right half.
                subOptions = CreateSubStringLayoutOptions(row2Col3Bubble);

                page.Canvas.DrawString(newestDocumentMMYYYY, soaMainBlack, mainOptions);
                page.Canvas.DrawString("Newest", soaSubBlack, subOptions);

                // -----------------------------------------------------------------------

                // Row 3 =================================================================
                // Row 3 =================================================================

                // Col 1
                // Bubble:
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(112, 173, 71)), row3Col1Bubble.X, row3Col1Bubble.Y, row3Col1Bubble.Width, row3Col1Bubble.Height);
                // Strings:
                mainOptions = CreateMainStringLayoutOptions(row3Col1Bubble);
                subOptions = CreateSubStringLayoutOptions(row3Col1Bubble);

                // Integer counts are turned into strings by interpolation before drawing, because
                // DrawString takes text.
                page.Canvas.DrawString($"{activeTotal}", soaMainWhite, mainOptions);
                page.Canvas.DrawString("Classifications", soaSubWhite, subOptions);


                // -----------------------------------------------------------------------

                // Col 2
                // Bubble:
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(197, 224, 180)), row3Col2Bubble.X, row3Col2Bubble.Y, row3Col2Bubble.Width, row3Col2Bubble.Height);
                // Strings:
                mainOptions = CreateMainStringLayoutOptions(row3Col2Bubble);
                subOptions = CreateSubStringLayoutOptions(row3Col2Bubble);

                page.Canvas.DrawString($"{activeRecognized}", soaMainBlack, mainOptions);
                // The embedded newline breaks the caption onto two lines inside the top-aligned
                // caption box.
                page.Canvas.DrawString("Recognized\nClassifications", soaSubBlack, subOptions);

                // -----------------------------------------------------------------------

                //Col 3
                // Bubble:
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(197, 224, 180)), row3Col3Bubble.X, row3Col3Bubble.Y, row3Col3Bubble.Width, row3Col3Bubble.Height);
                // Strings:
                mainOptions = CreateMainStringLayoutOptions(row3Col3Bubble);
                subOptions = CreateSubStringLayoutOptions(row3Col3Bubble);

                // The value shown here is the difference worked out before drawing, not a queried
                // figure.
                page.Canvas.DrawString($"{unknownClassification}", soaMainBlack, mainOptions);
                page.Canvas.DrawString("Unknown\nClassifications", soaSubBlack, subOptions);

                // -----------------------------------------------------------------------

                // Row 4 =================================================================
                // Row 4 =================================================================

                // Col 1
                // Bubble:
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(238, 0, 0)), row4Col1Bubble.X, row4Col1Bubble.Y, row4Col1Bubble.Width, row4Col1Bubble.Height);
                // Strings:
                mainOptions = CreateMainStringLayoutOptions(row4Col1Bubble);
                subOptions = CreateSubStringLayoutOptions(row4Col1Bubble);

                // Row four repeats row three's pattern for archive figures: the total, the
                // recognized part, then the remainder.
                page.Canvas.DrawString($"{totalArchive}", soaMainWhite, mainOptions);
                page.Canvas.DrawString("Legacy Archive", soaSubWhite, subOptions);

                // -----------------------------------------------------------------------

                // Col 2
                // Bubble:
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(247, 170, 157)), row4Col2Bubble.X, row4Col2Bubble.Y, row4Col2Bubble.Width, row4Col2Bubble.Height);
                // Strings:
                mainOptions = CreateMainStringLayoutOptions(row4Col2Bubble);
                subOptions = CreateSubStringLayoutOptions(row4Col2Bubble);

                page.Canvas.DrawString($"{recognizedArchive}", soaMainBlack, mainOptions);
                page.Canvas.DrawString("Recognized\nLegacy Archive", soaSubBlack, subOptions);

                // -----------------------------------------------------------------------

                // Col 3
                // Bubble:
                page.Canvas.DrawEllipse(new PDFBrush(new PDFRgbColor(247, 170, 157)), row4Col3Bubble.X, row4Col3Bubble.Y, row4Col3Bubble.Width, row4Col3Bubble.Height);
                // Strings:
                mainOptions = CreateMainStringLayoutOptions(row4Col3Bubble);
                subOptions = CreateSubStringLayoutOptions(row4Col3Bubble);

                // This is the last drawing step; the page holds all twelve grid slots once the
                // lambda completes.
                page.Canvas.DrawString($"{unknownArchiveClassification}", soaMainBlack, mainOptions);
                page.Canvas.DrawString("Unknown\nLegacy Archive", soaSubBlack, subOptions);
            });
        }

        /// <summary>
        /// Builds a layout box equal to the bubble's full bounding box, centred both ways, so a
        /// value is placed in the middle of its circle whatever its width.
        /// </summary>
        private PDFStringLayoutOptions CreateMainStringLayoutOptions(BubblePosition bubble)
        {
            // X, Y, Width and Height are copied straight from the bubble, so the box matches the
            // ellipse's bounding rectangle exactly.
            return new PDFStringLayoutOptions
            {
                HorizontalAlign = PDFStringHorizontalAlign.Center,
                VerticalAlign = PDFStringVerticalAlign.Center,
                X = bubble.X,
                Y = bubble.Y,
                Width = bubble.Width,
                Height = bubble.Height
            };
        }
        /// <summary>
        /// Builds a caption box covering the lower half of the bubble, top-aligned and pushed down
        /// by bubbleTextSpacing so the caption clears the centred value.
        /// </summary>
        private PDFStringLayoutOptions CreateSubStringLayoutOptions(BubblePosition bubble)
        {
            // For a bubble at y 50 with height 154.25, the box top is 50 + 77.125 +
            // bubbleTextSpacing and its height is 77.125; since the top is moved down but the
            // height is not shortened, the box reaches bubbleTextSpacing below the bubble's bottom
            // edge.
            return new PDFStringLayoutOptions
            {
                HorizontalAlign = PDFStringHorizontalAlign.Center,
                VerticalAlign = PDFStringVerticalAlign.Top,
                X = bubble.X,
                Y = bubble.Y + bubble.Height / 2 + bubbleTextSpacing,
                Width = bubble.Width,
                Height = bubble.Height - bubble.Height / 2
            };
        }
        /// <summary>
        /// Same as the caption box but moved down by 1.5 times bubbleTextSpacing, so this line
        /// starts half a spacing below the regular caption's top.
        /// </summary>
        private PDFStringLayoutOptions CreateSub2StringLayoutOptions(BubblePosition bubble)
        {
            // Height is still half the bubble, so this box reaches 1.5 spacings past the bubble's
            // lower edge; top alignment keeps short text near its top regardless.
            return new PDFStringLayoutOptions
            {
                HorizontalAlign = PDFStringHorizontalAlign.Center,
                VerticalAlign = PDFStringVerticalAlign.Top,
                X = bubble.X,
                Y = bubble.Y + bubble.Height / 2 + bubbleTextSpacing * 1.5,
                Width = bubble.Width,
                Height = bubble.Height - bubble.Height / 2
            };
        }
        #endregion Functions
    }
}
