/*
 * Builds the "Active Classification Summary" table in the shared _currentPdfDocument, one row per
 * classification whose ArchAddr is null. Data flows in three steps: a grouped SQL query fills a
 * temporary list, CalculateComplexityScores adds a score keyed by TypeID, and the merged list is
 * re-sorted with recognized names first. Rows are then drawn from the top of a new page, starting
 * another page with a repeated header whenever space runs out. _currentPdfDocument must already
 * exist and the connection must be open before this method runs.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlTypes;
using System.Linq;
using System.Net.Http;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using Azure.Storage.Blobs;
using Microsoft.Data.SqlClient;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;

namespace SalesInsightUtilityExe
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        private async Task GenerateActiveClassificationSummary(SqlConnection connection, string reportFilePath)
{
    // Task.Run with an async lambda returns the inner task unwrapped, so the outer await waits for
    // the query and for all drawing to finish, while the work runs off the calling thread.
    await Task.Run(async () =>
    {
        // Pages are appended to the document held by the view model, so the summary lands after
        // whatever pages were added before this call.
        var pdfDocument = _currentPdfDocument;
        var page = pdfDocument.Pages.Add();
        
        var titleFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 20) { Bold = true };
        var headerFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8) { Bold = true };
        var dataFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8);
        
        var blackBrush = new PDFBrush(PDFRgbColor.Black);
        var headerBrush = new PDFBrush(new PDFRgbColor(68, 114, 196));
        var whiteBrush = new PDFBrush(PDFRgbColor.White);
        var alternateBrush = new PDFBrush(new PDFRgbColor(240, 240, 240));
        // The light and dark green brushes mark recognized classifications, and white with red
        // marks unrecognized ones; the light brush fills the row and the dark brush fills the
        // Model cell.
        var recognizedBrush = new PDFBrush(new PDFRgbColor(197, 224, 180));
        var recognizedDarkBrush = new PDFBrush(new PDFRgbColor(112, 173, 71));
        var unrecognizedBrush = new PDFBrush(new PDFRgbColor(255, 255, 255));
        var unrecognizedDarkBrush = new PDFBrush(new PDFRgbColor(238, 0, 0));
        var blueBorderPen = new PDFPen(new PDFRgbColor(68, 114, 196), 0.5);
        
        double pageWidth = page.Width;
        double margin = 50;
        // The y coordinate grows down the page as this code uses it; the title sits at 50 and the
        // table header starts 40 points lower, at 90.
        double yPosition = 50;
        
        page.Canvas.DrawString("Active Classification Summary", titleFont, blackBrush, margin, yPosition);
        yPosition += 40;

        // The final row shape is the same as the temporary one plus a seventh int, which receives
        // the complexity score even though it is named WorkflowCount.
        var classificationData = new List<(string ActiveClassificationName, int ModelTypeID, bool IsRecognized, int DocumentCount, DateTime? OldestCreateDate, DateTime? LatestCreateDate, int WorkflowCount)>();

        var tempClassificationData = new List<(string ActiveClassificationName, int ModelTypeID, bool IsRecognized, int DocumentCount, DateTime? OldestCreateDate, DateTime? LatestCreateDate)>();

        // The LEFT JOIN keeps classes that have no documents; for those, COUNT of the joined
        // TypeID is 0 and MIN/MAX return NULL, which the reader turns into 0 and null dates.
        using (var command = new SqlCommand(@"
                    SELECT 
                        [DocClass].[ClassName] as 'Active Classification Name',
                        [DocClass].[TypeID],
                        COUNT([Document].[TypeID]) as 'Document Count', 	
                        MIN([Document].[CreateDate]) as 'Oldest Create Date',
                        MAX([Document].[CreateDate]) as 'Latest Create Date'	
                    FROM 
                        [DocClass] LEFT JOIN [Document]  
                        ON [DocClass].[TypeID] = [Document].[TypeID]
                    WHERE [DocClass].[ArchAddr] IS NULL
                    GROUP BY [DocClass].[ClassName], [DocClass].[TypeID]
                    ORDER BY [DocClass].[ClassName]", connection))
        using (var reader = await command.ExecuteReaderAsync())
        {
            while (await reader.ReadAsync())
            {
                // Each NULL column falls back to a default (empty name, 0, null date); the name is
                // trimmed so trailing padding does not block the lookup below.
                string ActiveClassificationName = reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim();
                int ModelTypeID = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);
                int DocumentCount = reader.IsDBNull(2) ? 0 : reader.GetInt32(2);
                DateTime? OldestCreateDate = reader.IsDBNull(3) ? null : reader.GetDateTime(3);
                DateTime? LatestCreateDate = reader.IsDBNull(4) ? null : reader.GetDateTime(4);
                // Recognition is only a membership test of the trimmed name against
                // _knownActiveClassNames, so it depends on that collection's comparison rules.
                bool IsRecognized = _knownActiveClassNames.Contains(ActiveClassificationName);
    
                tempClassificationData.Add((
                    ActiveClassificationName, 
                    ModelTypeID, 
                    IsRecognized, 
                    DocumentCount, 
                    OldestCreateDate, 
                    LatestCreateDate
                ));
            }
        }
        
        // Get complexity scores using the helper method
        var complexityScores = await CalculateComplexityScores(connection, tempClassificationData.Select(x => x.ModelTypeID).ToList());
        
        // Combine the data with complexity scores
        foreach (var item in tempClassificationData)
        {
            // A TypeID with no entry in the returned scores is shown as 0 rather than failing.
            int complexityScore = complexityScores.ContainsKey(item.ModelTypeID) ? complexityScores[item.ModelTypeID] : 0;
            
            classificationData.Add((
                item.ActiveClassificationName,
                item.ModelTypeID,
                item.IsRecognized,
                item.DocumentCount,
                item.OldestCreateDate,
                item.LatestCreateDate,
                complexityScore
            ));
        }
        
        // Re-sort the data after adding complexity scores
        classificationData = classificationData
            .OrderByDescending(x => x.IsRecognized)
            .ThenBy(x => x.ActiveClassificationName)
            .ToList();

        double activeClassNameColWidth = 150;
        double modelColWidth = 40;
        double docCountColWidth = 90;
        double dateColWidth = 70;
        double workflowColWidth = 70;
        double complexityColWidth = 70;
        // Total width is 150+40+90+70+70+70 = 490 points, which sets the header band, the row
        // fills and the right border position.
        double tableWidth = activeClassNameColWidth + modelColWidth + docCountColWidth + dateColWidth + workflowColWidth + complexityColWidth;

        double tableStartX = margin;
        double tableEndX = tableStartX + tableWidth;
        
        // The header band is filled first and then outlined, so the 0.5-point border stays visible
        // on top of the fill.
        page.Canvas.DrawRectangle(headerBrush, tableStartX, yPosition, tableWidth, 25);
        page.Canvas.DrawRectangle(blueBorderPen, tableStartX, yPosition, tableWidth, 25);

        // The text baseline sits 7 points into the 25-point header band; the two-line header below
        // shifts 3 up and 6 down from it.
        double headerTextY = yPosition + 7;
        
        page.Canvas.DrawString("Active Classification Name", headerFont, whiteBrush, tableStartX + 5, headerTextY);
        page.Canvas.DrawString("Model", headerFont, whiteBrush, tableStartX + activeClassNameColWidth + 5, headerTextY);
        page.Canvas.DrawString("Document Count", headerFont, whiteBrush, tableStartX + activeClassNameColWidth + modelColWidth + 5, headerTextY);
        page.Canvas.DrawString("Oldest Date", headerFont, whiteBrush, tableStartX + activeClassNameColWidth + modelColWidth + docCountColWidth + 5, headerTextY);
        page.Canvas.DrawString("Latest Date", headerFont, whiteBrush, tableStartX + activeClassNameColWidth + modelColWidth + docCountColWidth + dateColWidth + 5, headerTextY);
        
        // Workflow and Complexity headers on two lines
        double workflowColStartX = tableStartX + activeClassNameColWidth + modelColWidth + docCountColWidth + dateColWidth + dateColWidth + 5;
        // The stacked header starts at offset 150+40+90+70+70 = 420 (plus 5 padding), the same x
        // that the row values use for their right alignment.
        page.Canvas.DrawString("Workflow", headerFont, whiteBrush, workflowColStartX, headerTextY - 3);
        page.Canvas.DrawString("Complexity", headerFont, whiteBrush, workflowColStartX, headerTextY + 6);
        
        yPosition += 25;

        double tableStartY = yPosition;
        // lastDrawnRowY tracks the bottom of the last row so the closing side borders stop there;
        // with no rows it equals tableStartY and those borders have zero length.
        double lastDrawnRowY = yPosition;
        int rowCount = 0;

        foreach (var item in classificationData)
        {
            // A new row starts only while at least 100 points remain; for example, on a 792-point
            // page a row starting past y = 692 moves to the next page.
            if (yPosition > page.Height - 100)
            {
                // Before leaving a page, its segment of the table gets a bottom edge and both side
                // edges from that page's tableStartY.
                page.Canvas.DrawLine(blueBorderPen, tableStartX, yPosition, tableStartX + tableWidth, yPosition);
                page.Canvas.DrawLine(blueBorderPen, tableStartX, tableStartY, tableStartX, yPosition);
                page.Canvas.DrawLine(blueBorderPen, tableStartX + tableWidth, tableStartY, tableStartX + tableWidth, yPosition);

                // The continued table restarts at y = 50 with the same header band, so the first
                // data row sits at 75.
                page = pdfDocument.Pages.Add();
                yPosition = 50;
                
                page.Canvas.DrawRectangle(headerBrush, tableStartX, yPosition, tableWidth, 25);
                page.Canvas.DrawRectangle(blueBorderPen, tableStartX, yPosition, tableWidth, 25);
                
                headerTextY = yPosition + 7;
                page.Canvas.DrawString("Active Classification Name", headerFont, whiteBrush, tableStartX + 5, headerTextY);
                page.Canvas.DrawString("Model", headerFont, whiteBrush, tableStartX + activeClassNameColWidth + 5, headerTextY);
                page.Canvas.DrawString("Document Count", headerFont, whiteBrush, tableStartX + activeClassNameColWidth + modelColWidth + 5, headerTextY);
                page.Canvas.DrawString("Oldest Date", headerFont, whiteBrush, tableStartX + activeClassNameColWidth + modelColWidth + docCountColWidth + 5, headerTextY);
                page.Canvas.DrawString("Latest Date", headerFont, whiteBrush, tableStartX + activeClassNameColWidth + modelColWidth + docCountColWidth + dateColWidth + 5, headerTextY);
                
                // Headers repeated on continued pages
                workflowColStartX = tableStartX + activeClassNameColWidth + modelColWidth + docCountColWidth + dateColWidth + dateColWidth + 5;
                page.Canvas.DrawString("Workflow", headerFont, whiteBrush, workflowColStartX, headerTextY - 3);
                page.Canvas.DrawString("Complexity", headerFont, whiteBrush, workflowColStartX, headerTextY + 6);
                
                yPosition += 25;
                tableStartY = yPosition;
                // Resetting rowCount restarts the striping so that each page's first row is an
                // even, unstriped row.
                rowCount = 0;
            }

            if (rowCount % 2 == 1)
            {
                page.Canvas.DrawRectangle(alternateBrush, tableStartX, yPosition, tableWidth, 20);
            }

            // This full-width fill covers the stripe drawn just above, so recognized rows are
            // always green and unrecognized rows alternate white and grey by rowCount parity.
            var brush = item.IsRecognized ? recognizedBrush : rowCount % 2 == 1 ? alternateBrush : unrecognizedBrush;
            page.Canvas.DrawRectangle(brush, tableStartX, yPosition, tableWidth, 20);
            
            double rowTextY = yPosition + 5;

            page.Canvas.DrawString(item.ActiveClassificationName, dataFont, blackBrush, tableStartX + 5, rowTextY);

            // The Model cell is overpainted with a solid dark green or red and labeled "Yes" or
            // "No" in white, independent of the row stripe.
            var modelBrush = item.IsRecognized ? recognizedDarkBrush : unrecognizedDarkBrush;
            page.Canvas.DrawRectangle(modelBrush, tableStartX + activeClassNameColWidth, yPosition, modelColWidth, 20);
            page.Canvas.DrawString(item.IsRecognized ? "Yes" : "No", dataFont, whiteBrush, tableStartX + activeClassNameColWidth + 5, rowTextY);

            // Right alignment spans the column from its left edge for 85 points, leaving 5 points
            // of padding before the next column.
            var rightAlignOpts = new PDFStringLayoutOptions();
            rightAlignOpts.HorizontalAlign = PDFStringHorizontalAlign.Right;
            rightAlignOpts.X = tableStartX + activeClassNameColWidth + modelColWidth;
            rightAlignOpts.Y = rowTextY;
            rightAlignOpts.Width = docCountColWidth - 5;
            
            var appearanceOpts = new PDFStringAppearanceOptions();
            appearanceOpts.Brush = blackBrush;
            appearanceOpts.Font = dataFont;
            
            // "N0" adds group separators and no decimals in the current culture, e.g. 12345
            // becomes "12,345" under an English culture.
            page.Canvas.DrawString(item.DocumentCount.ToString("N0"), appearanceOpts, rightAlignOpts);
            
            // A null date, such as a class with no documents, prints as an empty cell.
            page.Canvas.DrawString(item.OldestCreateDate?.ToString("MM/dd/yyyy") ?? "", dataFont, blackBrush, tableStartX + activeClassNameColWidth + modelColWidth + docCountColWidth + 5, rowTextY);
            page.Canvas.DrawString(item.LatestCreateDate?.ToString("MM/dd/yyyy") ?? "", dataFont, blackBrush, tableStartX + activeClassNameColWidth + modelColWidth + docCountColWidth + dateColWidth + 5, rowTextY);

            var workflowRightAlignOpts = new PDFStringLayoutOptions();
            workflowRightAlignOpts.HorizontalAlign = PDFStringHorizontalAlign.Right;
            // The score is right-aligned inside the 65-point span that starts at offset 420.
            workflowRightAlignOpts.X = tableStartX + activeClassNameColWidth + modelColWidth + docCountColWidth + dateColWidth + dateColWidth;
            workflowRightAlignOpts.Y = rowTextY;
            workflowRightAlignOpts.Width = workflowColWidth - 5;
            
            var workflowAppearanceOpts = new PDFStringAppearanceOptions();
            workflowAppearanceOpts.Brush = blackBrush;
            workflowAppearanceOpts.Font = dataFont;
            
            // This prints the complexity score merged in earlier, with no thousands separator.
            page.Canvas.DrawString(item.WorkflowCount.ToString(), workflowAppearanceOpts, workflowRightAlignOpts);

            yPosition += 20;
            // Each row draws only its own bottom line; the side borders are drawn when the page
            // breaks and after the loop.
            page.Canvas.DrawLine(blueBorderPen, tableStartX, yPosition, tableStartX + tableWidth, yPosition);

            lastDrawnRowY = yPosition;
            rowCount++;
        }

        // These side borders close the table on the last page, from that page's header bottom down
        // to the last row drawn.
        page.Canvas.DrawLine(blueBorderPen, tableStartX, tableStartY, tableStartX, lastDrawnRowY);
        page.Canvas.DrawLine(blueBorderPen, tableStartX + tableWidth, tableStartY, tableStartX + tableWidth, lastDrawnRowY);
    });
}
    }
}
