/*
 * Builds a PDF table of document counts per document class and workflow step, and adds its pages
 * to the shared _currentPdfDocument. The method queries the given open SqlConnection, buffers
 * every result row in memory, then groups the rows by class name and type id. It draws a column
 * header, then one shaded header row per class, then one row per step sorted by count, largest
 * first. A running yPosition drives the layout. When that position nears the page bottom, the
 * method closes the table's side borders, adds a page and repeats the column header, plus the
 * group header when the break falls inside a group.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;

namespace SalesInsightUtilityExe
{
    /// <summary>
    /// MainWindowViewModel provides the binding for the MainWindow.xaml View.
    ///
    /// Each UI Object is bound to a public variable defined in this viewmodel.
    /// </summary>
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        #region PDF Generation Methods
        private async Task GenerateDocumentCountSummary(SqlConnection connection, string reportFilePath)
        {
            // The body runs on a thread-pool thread. Task.Run unwraps the Task returned by the
            // async lambda, so the outer await completes only after every row has been read and
            // drawn.
            await Task.Run(async () =>
            {
                // This is the same document object as the field, so each page added below goes
                // into the document the field holds when the task starts.
                var pdfDocument = _currentPdfDocument;

                // Create first page
                var page = pdfDocument.Pages.Add();

                // Define fonts
                var titleFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 20);
                titleFont.Bold = true;

                var headerFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8);
                headerFont.Bold = true;

                var dataFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8);

                var groupHeaderFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 9);
                groupHeaderFont.Bold = true;

                // Define brushes - blue borders
                var blackBrush = new PDFBrush(PDFRgbColor.Black);
                // The header fill and the border pen use the same RGB value, so the header outline
                // blends into the blue band.
                var headerBrush = new PDFBrush(new PDFRgbColor(68, 114, 196)); // Blue header
                var whiteBrush = new PDFBrush(PDFRgbColor.White);
                var alternateBrush = new PDFBrush(new PDFRgbColor(240, 240, 240));
                var groupHeaderBrush = new PDFBrush(new PDFRgbColor(217, 225, 242)); // Light blue group header
                var blueBorderPen = new PDFPen(new PDFRgbColor(68, 114, 196), 0.5); // Blue borders

                var pageWidth = page.Width;

                // The y value grows down the page: it starts at the 50 unit top margin and is
                // increased after each drawn band.
                double margin = 50;
                double yPosition = 50;

                // Title
                page.Canvas.DrawString("Document Count by Workflow Step", titleFont, blackBrush, margin, yPosition);
                // The title takes 40 units, so on the first page the column header starts at y =
                // 90.
                yPosition += 40;

                // Embedded SQL query - grouped by document type and workflow step
                var documentData = new List<(string ClassName, int TypeId, string WorkflowStepName, int? RouteNum, int DocumentCount, DateTime? OldestCreateDate, DateTime? LatestCreateDate)>();
                // Grouping by LastRoute gives one row per class and route. Every joined Route row
                // in a group has RouteNum equal to that LastRoute, so MAX returns it. The LEFT
                // JOIN keeps documents whose route has no Route row, and those rows get a NULL
                // step name and route number. The inner join to Document means classes with no
                // documents produce no rows, and only classes with a NULL ArchAddr are included.
                string sqlQuery = @"
                    SELECT
                        [DocClass].[ClassName],
                        [DocClass].[TypeID],
                        MAX([ROUTE].[StepName]) AS 'Workflow Step Name',
                        MAX([ROUTE].[RouteNum]) AS 'Route Number',
                        COUNT([Document].[DocID]) AS 'Document Count',
                        MIN([Document].[CreateDate]) AS 'Oldest Create Date',
                        MAX([Document].[CreateDate]) AS 'Latest Create Date'
                    FROM
                        [DocClass] JOIN [Document] ON [DocClass].[TypeID] = [Document].[TypeID]
                        LEFT JOIN [Route] ON [Document].[LastRoute] = [Route].[RouteNum] AND [Document].[TypeID] = [Route].[TypeID]
                    WHERE [DocClass].[ArchAddr] IS NULL
                    GROUP BY [DocClass].[ClassName], [DocClass].[TypeID], [Document].[LastRoute]
                    ORDER BY [DocClass].[ClassName], COUNT([Document].[DocID]) DESC";

                // Get data from SQL
                using (var command = new SqlCommand(sqlQuery, connection))
                using (var reader = await command.ExecuteReaderAsync())
                {
                    // Columns are read by position 0 to 6 in SELECT order, so reordering the
                    // query's columns must be matched here.
                    while (await reader.ReadAsync())
                    {
                        // NULLs map to an empty class name, type 0, step "N/A", count 0 or a null
                        // date. Text is trimmed, which removes padding from fixed-width columns.
                        // GetInt32 expects TypeID and RouteNum to be int columns.
                        documentData.Add((
                            ClassName: reader.IsDBNull(0) ? string.Empty : reader.GetString(0).Trim(),
                            TypeId: reader.IsDBNull(1) ? 0 : reader.GetInt32(1),
                            WorkflowStepName: reader.IsDBNull(2) ? "N/A" : reader.GetString(2).Trim(),
                            RouteNum: reader.IsDBNull(3) ? null : reader.GetInt32(3),
                            DocumentCount: reader.IsDBNull(4) ? 0 : reader.GetInt32(4),
                            OldestCreateDate: reader.IsDBNull(5) ? null : reader.GetDateTime(5),
                            LatestCreateDate: reader.IsDBNull(6) ? null : reader.GetDateTime(6)
                        ));
                    }
                }

                // Group data by Document Type (ClassName), ordered by ClassName
                var groupedData = documentData.GroupBy(x => new { x.ClassName, x.TypeId }).OrderBy(g => g.Key.ClassName).ToList();

                // Column widths
                double col1Width = 200; // Workflow step
                double col2Width = 90;  // Doc count
                double col3Width = 70;  // Oldest date
                double col4Width = 70;  // Latest date
                // 200 + 90 + 70 + 70 = 430, so with the 50 unit margin the table spans x = 50 to
                // 480.
                double tableWidth = col1Width + col2Width + col3Width + col4Width;

                // Draw header with blue borders
                var tableStartX = margin;

                // Draw header background
                page.Canvas.DrawRectangle(headerBrush, tableStartX, yPosition, tableWidth, 25);

                // Draw blue border around the header
                page.Canvas.DrawRectangle(blueBorderPen, tableStartX, yPosition, tableWidth, 25);

                // The text is offset 7 units into the 25 unit band so it sits inside the header.
                double headerTextY = yPosition + 7;

                // Column 1: Workflow step
                page.Canvas.DrawString("Workflow Step", headerFont, whiteBrush, tableStartX + 5, headerTextY);

                // Column 2: Doc count
                page.Canvas.DrawString("Doc Count", headerFont, whiteBrush, tableStartX + col1Width + 5, headerTextY);

                // Column 3: Oldest date
                page.Canvas.DrawString("Oldest Date", headerFont, whiteBrush, tableStartX + col1Width + col2Width + 5, headerTextY);

                // Column 4: Latest date
                page.Canvas.DrawString("Latest Date", headerFont, whiteBrush, tableStartX + col1Width + col2Width + col3Width + 5, headerTextY);

                // tableStartY marks the top of the table body on the current page and is where the
                // side borders start. currentY follows the bottom of the last drawn row.
                yPosition += 25;
                double tableStartY = yPosition;
                double currentY = yPosition; // Track actual position for borders
                // rowIndex controls the alternate shading. It keeps counting across groups and is
                // reset only when a new page starts.
                int rowIndex = 0;

                // Draw grouped rows
                foreach (var group in groupedData)
                {
                    // Sort by Document Count descending within each group
                    var sortedGroup = group.OrderByDescending(x => x.DocumentCount).ToList();

                    // Check if we need a new page
                    if (yPosition > page.Height - 120)
                    {
                        // Draw borders for completed page
                        page.Canvas.DrawLine(blueBorderPen, tableStartX, yPosition, tableStartX + tableWidth, yPosition);
                        // The page is closed with a bottom rule and left and right rules running
                        // from the body top down to the current y. The check before a group
                        // reserves 120 units, 20 more than the check before each row.
                        page.Canvas.DrawLine(blueBorderPen, tableStartX, tableStartY, tableStartX, yPosition);
                        page.Canvas.DrawLine(blueBorderPen, tableStartX + tableWidth, tableStartY, tableStartX + tableWidth, yPosition);

                        // Create new page
                        page = pdfDocument.Pages.Add();
                        // A new page restarts at y = 50 and repeats only the column header, not
                        // the title.
                        yPosition = 50;

                        // Draw header on new page
                        page.Canvas.DrawRectangle(headerBrush, tableStartX, yPosition, tableWidth, 25);
                        page.Canvas.DrawRectangle(blueBorderPen, tableStartX, yPosition, tableWidth, 25);
                        headerTextY = yPosition + 7;
                        page.Canvas.DrawString("Workflow Step", headerFont, whiteBrush, tableStartX + 5, headerTextY);
                        page.Canvas.DrawString("Doc Count", headerFont, whiteBrush, tableStartX + col1Width + 5, headerTextY);
                        page.Canvas.DrawString("Oldest Date", headerFont, whiteBrush, tableStartX + col1Width + col2Width + 5, headerTextY);
                        page.Canvas.DrawString("Latest Date", headerFont, whiteBrush, tableStartX + col1Width + col2Width + col3Width + 5, headerTextY);
                        yPosition += 25;
                        tableStartY = yPosition;
                        // The reset makes the first body row on each new page unshaded.
                        rowIndex = 0;
                    }

                    // Draw group header - blue bordered row
                    double rowHeight = 22;
                    page.Canvas.DrawRectangle(groupHeaderBrush, tableStartX, yPosition, tableWidth, rowHeight);
                    // The fill is drawn before the outline, so the border stays visible on top of
                    // the light blue band.
                    page.Canvas.DrawRectangle(blueBorderPen, tableStartX, yPosition, tableWidth, rowHeight);

                    double textY = yPosition + 6;
                    // For example, class "Invoice" with TypeId 12 gives the title "Invoice (12)".
                    string groupTitle = $"{group.Key.ClassName} ({group.Key.TypeId})";

                    // Group header text
                    page.Canvas.DrawString(groupTitle, groupHeaderFont, blackBrush, tableStartX + 5, textY);

                    yPosition += rowHeight;

                    // Group header bottom line
                    page.Canvas.DrawLine(blueBorderPen, tableStartX, yPosition, tableStartX + tableWidth, yPosition);
                    // currentY is moved to each band's bottom so the final side borders end at the
                    // last drawn line.
                    currentY = yPosition;

                    // Draw workflow step rows within group
                    foreach (var workflowStep in sortedGroup)
                    {
                        // Check if we need a new page
                        if (yPosition > page.Height - 100)
                        {
                            // Draw borders for completed page
                            page.Canvas.DrawLine(blueBorderPen, tableStartX, yPosition, tableStartX + tableWidth, yPosition);
                            // This is the same page closure as the one before a group, but here
                            // the break falls inside a group, so the group header is redrawn below
                            // the new column header.
                            page.Canvas.DrawLine(blueBorderPen, tableStartX, tableStartY, tableStartX, yPosition);
                            page.Canvas.DrawLine(blueBorderPen, tableStartX + tableWidth, tableStartY, tableStartX + tableWidth, yPosition);

                            // Create new page
                            page = pdfDocument.Pages.Add();
                            yPosition = 50;

                            // Draw header on new page
                            page.Canvas.DrawRectangle(headerBrush, tableStartX, yPosition, tableWidth, 25);
                            page.Canvas.DrawRectangle(blueBorderPen, tableStartX, yPosition, tableWidth, 25);
                            headerTextY = yPosition + 7;
                            page.Canvas.DrawString("Workflow Step", headerFont, whiteBrush, tableStartX + 5, headerTextY);
                            page.Canvas.DrawString("Doc Count", headerFont, whiteBrush, tableStartX + col1Width + 5, headerTextY);
                            page.Canvas.DrawString("Oldest Date", headerFont, whiteBrush, tableStartX + col1Width + col2Width + 5, headerTextY);
                            page.Canvas.DrawString("Latest Date", headerFont, whiteBrush, tableStartX + col1Width + col2Width + col3Width + 5, headerTextY);
                            yPosition += 25;
                            tableStartY = yPosition;
                            rowIndex = 0;

                            // Draw group header again on new page
                            page.Canvas.DrawRectangle(groupHeaderBrush, tableStartX, yPosition, tableWidth, rowHeight);
                            page.Canvas.DrawRectangle(blueBorderPen, tableStartX, yPosition, tableWidth, rowHeight);
                            textY = yPosition + 6;
                            groupTitle = $"{group.Key.ClassName} ({group.Key.TypeId})";
                            page.Canvas.DrawString(groupTitle, groupHeaderFont, blackBrush, tableStartX + 5, textY);
                            yPosition += rowHeight;
                            page.Canvas.DrawLine(blueBorderPen, tableStartX, yPosition, tableStartX + tableWidth, yPosition);
                            currentY = yPosition;
                        }

                        // Alternate row background
                        if (rowIndex % 2 == 1)
                        {
                            // Odd rows get a 20 unit grey band. It is drawn before the cell text
                            // so the text lands on top of it.
                            page.Canvas.DrawRectangle(alternateBrush, tableStartX, yPosition, tableWidth, 20);
                        }

                        // Workflow step cell with route number
                        double cellY = yPosition + 5;
                        // The route number is shown only when the Route join matched. For example,
                        // "Review" with RouteNum 3 gives "Review (3)", while an unmatched route
                        // shows just "N/A".
                        string displayStepName = workflowStep.RouteNum.HasValue
                            ? $"{workflowStep.WorkflowStepName} ({workflowStep.RouteNum.Value})"
                            : workflowStep.WorkflowStepName;

                        page.Canvas.DrawString(displayStepName,
                                            dataFont, blackBrush, tableStartX + 5, cellY);

                        // Column 2: Right-aligned document count
                        var rightAlignOptions = new PDFStringLayoutOptions
                        {
                            HorizontalAlign = PDFStringHorizontalAlign.Right,
                            X = tableStartX + col1Width,
                            Y = cellY,
                            Width = col2Width - 5
                        };

                        // The count is right-aligned in a box that starts at the end of column one
                        // and stops 5 units short of column three.
                        var rightAlignAppearance = new PDFStringAppearanceOptions
                        {
                            Brush = blackBrush,
                            Font = dataFont
                        };

                        // "N0" adds group separators from the current culture, for example 12345
                        // becomes "12,345" under en-US. Dates use MM/dd/yyyy, where '/' becomes
                        // the culture's date separator, and a null date leaves its cell empty.
                        page.Canvas.DrawString(workflowStep.DocumentCount.ToString("N0"),
                                            rightAlignAppearance, rightAlignOptions);

                        // Column 3: Oldest create date
                        page.Canvas.DrawString(workflowStep.OldestCreateDate?.ToString("MM/dd/yyyy") ?? "",
                                            dataFont, blackBrush, tableStartX + col1Width + col2Width + 5, cellY);

                        // Column 4: Latest create date
                        page.Canvas.DrawString(workflowStep.LatestCreateDate?.ToString("MM/dd/yyyy") ?? "",
                                            dataFont, blackBrush, tableStartX + col1Width + col2Width + col3Width + 5, cellY);

                        // Data rows are 20 units tall, while group headers are 22.
                        yPosition += 20;

                        // Draw bottom border for workflow step row
                        page.Canvas.DrawLine(blueBorderPen, tableStartX, yPosition, tableStartX + tableWidth, yPosition);
                        currentY = yPosition;

                        // The counter carries over into the next group, so shading alternates
                        // continuously across class boundaries on a page.
                        rowIndex++;
                    }
                }

                // Draw final borders
                page.Canvas.DrawLine(blueBorderPen, tableStartX, tableStartY, tableStartX, currentY);
                // The last page's side borders run from its body top to the last row's bottom. The
                // bottom rule is already drawn after each row. If the query returns no rows,
                // currentY equals tableStartY and these lines have zero length.
                page.Canvas.DrawLine(blueBorderPen, tableStartX + tableWidth, tableStartY, tableStartX + tableWidth, currentY);
            });
        }
        #endregion
    }
}
