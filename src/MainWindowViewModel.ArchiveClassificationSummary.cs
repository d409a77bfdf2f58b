/*
 * Appends an "Archive Classification Summary" table to the shared PDF held in _currentPdfDocument,
 * so that document must be set before this runs. It reads every DocClass row with a non-null
 * ArchAddr and marks a class as recognized when its trimmed name is in _knownArchiveClassNames.
 * Recognized rows are sorted first, then rows are ordered by name. Each row is drawn with its name
 * and a Yes/No "Model" cell, and a new page with a repeated header starts whenever the next row
 * would begin below the bottom limit.
 */
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;
using SalesInsightUtilityExe.Models;
using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Net.NetworkInformation;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using DrawingPoint = System.Drawing.Point;
using static SalesInsightUtilityExe.Helper;

namespace SalesInsightUtilityExe
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        private async Task GenerateArchiveClassificationSummary(SqlConnection connection, string reportFilePath)
        {
            // The query and all drawing run inside this thread-pool task, so the caller's await
            // completes only once the whole table has been drawn.
            await Task.Run(async () =>
            {
                // Use the shared PDF document and add a new page to the existing PDF
                PDFFixedDocument document = _currentPdfDocument;
                // The new page is added at the end of the shared document, so the summary follows
                // whatever sections were already drawn there.
                PDFPage page = document.Pages.Add();

                PDFStandardFont titleFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 20);
                titleFont.Bold = true;

                // Add table headers
                PDFStandardFont headerFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8);
                headerFont.Bold = true;

                PDFStandardFont dataFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8);

                PDFBrush blackBrush = new PDFBrush(PDFRgbColor.Black);
                PDFBrush headerBrush = new PDFBrush(new PDFRgbColor(68, 114, 196)); // Blue
                PDFBrush whiteBrush = new PDFBrush(PDFRgbColor.White);
                PDFBrush alternateBrush = new PDFBrush(new PDFRgbColor(240, 240, 240));
                // Light background for the name cell of recognized rows.
                PDFBrush recognizedBrush = new PDFBrush(new PDFRgbColor(247, 170, 157));
                // The green and red brushes fill the "Model" cell for Yes and No respectively.
                PDFBrush recognizedDarkBrush = new PDFBrush(new PDFRgbColor(112, 173, 71));
                PDFBrush unrecognizedBrush = new PDFBrush(new PDFRgbColor(255, 255, 255));
                PDFBrush unrecognizedDarkBrush = new PDFBrush(new PDFRgbColor(238, 0, 0));
                PDFPen blueBorderPen = new PDFPen(new PDFRgbColor(68, 114, 196), 0.5);

                double pageWidth = page.Width;
                double margin = 50;
                // yPosition is the running top edge of the next item and grows downward as content
                // is drawn.
                double yPosition = 50;

                // Page title
                page.Canvas.DrawString("Archive Classification Summary", titleFont, blackBrush, margin, yPosition);
                // The title starts at 50, so the header row begins at 90.
                yPosition += 40;

                // Get document class summary data with classification mapping
                var classificationData = new List<(string ClassName, int TypeID, bool IsRecognized)>();
                using (SqlCommand command = new SqlCommand(@"
                    SELECT 
                        [ClassName] as 'Archive Classification Name',
                        [TypeID]
                    FROM 
                        [DocClass]
                    WHERE NOT [ArchAddr] IS NULL
                    ORDER BY [ClassName]", connection))
                {
                    using (SqlDataReader reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // A NULL name becomes an empty string, and trimming lets padded
                            // database values still match entries in _knownArchiveClassNames under
                            // that set's own comparer.
                            string className = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim();
                            // A NULL TypeID becomes 0.
                            int typeID = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                            bool isRecognized = _knownArchiveClassNames.Contains(className);
                            classificationData.Add((className, typeID, isRecognized));
                        }
                    }
                }

                // Sort so recognized entries appear first, then by class name
                classificationData = classificationData.OrderByDescending(x => x.IsRecognized).ThenBy(x => x.ClassName).ToList();

                // Table setup - only First Column and Recognized columns
                double firstColWidth = 400;
                double recognizedColWidth = 90;
                // The table is 490 wide, so with the 50 margin it spans x = 50 to 540.
                double totalTableWidth = firstColWidth + recognizedColWidth;
                double tableX = margin;
                double rightX = tableX + totalTableWidth;

                // Header row
                page.Canvas.DrawRectangle(headerBrush, tableX, yPosition, totalTableWidth, 25);
                // The fill is drawn before the outline so the border stays visible on top of it.
                page.Canvas.DrawRectangle(blueBorderPen, tableX, yPosition, totalTableWidth, 25);

                // Header text sits 7 below the top of the 25-high header band.
                double textY = yPosition + 7;
                page.Canvas.DrawString("Archive Classification Name", headerFont, whiteBrush, tableX + 5, textY);
                page.Canvas.DrawString("Model", headerFont, whiteBrush, tableX + firstColWidth + 5, textY);

                yPosition += 25;
                // tableStartY marks the top of the body on the current page for the vertical
                // borders. tableEndY tracks the bottom of the last row drawn, and with no rows
                // both stay equal.
                double tableStartY = yPosition;
                double tableEndY = yPosition;

                int rowCount = 0;
                foreach (var item in classificationData)
                {
                    string className = item.ClassName;
                    bool isRecognized = item.IsRecognized;

                    // Handle page overflow
                    if (yPosition > page.Height - 100)
                    {
                        // Before leaving a full page, the table there is closed with a bottom line
                        // and both side borders drawn from that page's tableStartY.
                        page.Canvas.DrawLine(blueBorderPen, tableX, yPosition, tableX + totalTableWidth, yPosition);
                        page.Canvas.DrawLine(blueBorderPen, tableX, tableStartY, tableX, yPosition);
                        page.Canvas.DrawLine(blueBorderPen, tableX + totalTableWidth, tableStartY, tableX + totalTableWidth, yPosition);

                        // Worked example: on a page 842 high the limit is 742, so a row whose top
                        // is at 740 is still drawn (ending at 760) and the next row moves to a new
                        // page.
                        page = document.Pages.Add();
                        yPosition = 50;

                        // Redraw headers
                        page.Canvas.DrawRectangle(headerBrush, tableX, yPosition, totalTableWidth, 25);
                        page.Canvas.DrawRectangle(blueBorderPen, tableX, yPosition, totalTableWidth, 25);

                        textY = yPosition + 7;
                        page.Canvas.DrawString("Archive Classification Name", headerFont, whiteBrush, tableX + 5, textY);
                        page.Canvas.DrawString("Model", headerFont, whiteBrush, tableX + firstColWidth + 5, textY);

                        yPosition += 25;
                        tableStartY = yPosition;
                        // Resetting rowCount restarts striping, so the first row on each page is
                        // unshaded.
                        rowCount = 0;
                    }

                    // Alternate row colors
                    if (rowCount % 2 == 1)
                    {
                        page.Canvas.DrawRectangle(alternateBrush, tableX, yPosition, totalTableWidth, 20);
                    }

                    // Draw cells
                    PDFBrush nameBgBrush = isRecognized ? recognizedBrush : rowCount % 2 == 1 ? alternateBrush : unrecognizedBrush;

                    // This rectangle covers the full row width and paints over any stripe.
                    // Recognized rows always get recognizedBrush, unrecognized odd rows keep the
                    // grey stripe colour, and unrecognized even rows are white.
                    page.Canvas.DrawRectangle(nameBgBrush, tableX, yPosition, totalTableWidth, 20);

                    // Row text sits 5 below the top of the 20-high row.
                    double cellTextY = yPosition + 5;
                    page.Canvas.DrawString(className, dataFont, blackBrush, tableX + 5, cellTextY);

                    // Recognized column
                    PDFBrush modelBrush = isRecognized ? recognizedDarkBrush : unrecognizedDarkBrush;
                    // The Model cell is drawn after the full-width fill, so its colour replaces
                    // that fill in the right-hand column.
                    page.Canvas.DrawRectangle(modelBrush, tableX + firstColWidth, yPosition, recognizedColWidth, 20);
                    // White text is drawn on the green or red cell.
                    page.Canvas.DrawString(isRecognized ? "Yes" : "No", dataFont, whiteBrush, tableX + firstColWidth + 5, cellTextY);

                    yPosition += 20;
                    // A separator is drawn under every row, and the side borders are added later
                    // when the page is closed.
                    page.Canvas.DrawLine(blueBorderPen, tableX, yPosition, tableX + totalTableWidth, yPosition);

                    tableEndY = yPosition;
                    rowCount++;
                }

                // Final borders
                page.Canvas.DrawLine(blueBorderPen, tableX, tableStartY, tableX, tableEndY);
                page.Canvas.DrawLine(blueBorderPen, tableX + totalTableWidth, tableStartY, tableX + totalTableWidth, tableEndY);
            });
        }
    }
}
