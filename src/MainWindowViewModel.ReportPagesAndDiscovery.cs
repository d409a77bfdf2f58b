/*
 * Builds pages of a PDF report and finds SQL Server hosts and databases for the connection form.
 * The report methods add their pages to the shared _currentPdfDocument, so that field must hold a
 * document before they run, and pages appear in the order the methods are called. They query
 * through the caller's open SqlConnection inside Task.Run. The discovery methods fill the UI-bound
 * SqlServerNames and DatabaseNames collections, passing each add to the dispatcher because the
 * network and SQL work runs on pool threads, and they clear a busy flag in finally. The upload
 * helper turns every upload failure into a message box and a null result.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.IO;
using System.Threading.Tasks;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using Microsoft.Data.SqlClient;
using Microsoft.Win32;
using System.Net.Http;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;
using SalesInsightUtilityExe.WFDiagram;
using SalesInsightUtilityExe.Models;
using SalesInsightUtilityExe.Services;

namespace SalesInsightUtilityExe
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Appends one page with a bar chart of Document rows per CreateDate year, coloured by age,
        /// followed by a legend. If no row has a usable year, the page carries only the title and a
        /// one-line notice.
        /// </summary>
        private async Task GenerateDocumentCountByDateSummary(SqlConnection connection, string reportFilePath)
        {
            // The query and all drawing run on a pool thread. The inner awaits keep the reader
            // asynchronous there, and the outer await returns once the whole page is drawn.
            await Task.Run(async () =>
            {
                // Create a PDF document for DocumentCountByDateSummary
                PDFFixedDocument pdfDoc = _currentPdfDocument;
                // The page goes onto the end of the shared document, so its position depends on
                // which report sections ran before this one.
                PDFPage page = pdfDoc.Pages.Add();

                // Define fonts and brushes
                var titleFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 20);
                titleFont.Bold = true;
                var labelFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8);
                var legendFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 9);
                var blackBrush = new PDFBrush(PDFRgbColor.Black);
                var whiteBrush = new PDFBrush(PDFRgbColor.White);

                // Color brushes by document age
                var recentBrush = new PDFBrush(new PDFRgbColor(112, 173, 71));      // Green for recent (<=3 years)
                var midAgeBrush = new PDFBrush(new PDFRgbColor(255, 217, 102));     // Yellow for mid-age (4-7 years)  
                var oldBrush = new PDFBrush(new PDFRgbColor(68, 114, 196));         // Blue for old (8-30 years)
                var veryOldBrush = new PDFBrush(new PDFRgbColor(238, 0, 0));        // Red for very old (>30 years)

                // Layout variables
                double margin = 50;
                // Canvas y grows downward from the top edge, which is why bars are placed further
                // down by subtracting their height from the plot's bottom.
                double yPosition = 50;
                double pageWidth = page.Width;

                // Draw title
                page.Canvas.DrawString("Document Count by Year", titleFont, blackBrush, margin, yPosition);
                yPosition += 50;

                // Get document counts by year
                var documentsByYear = new List<(int Year, int Count)>();
                // Age buckets are computed against the local clock's year, so the same data can
                // change colour when the year rolls over.
                int currentYear = DateTime.Now.Year;

                using (var command = new SqlCommand(@"
                    SELECT 
                        YEAR([CreateDate]) AS Year,
                        COUNT(*) AS DocumentCount
                    FROM [Document]
                    WHERE [CreateDate] IS NOT NULL
                    GROUP BY YEAR([CreateDate])
                    ORDER BY YEAR([CreateDate])", connection))
                {
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // The WHERE clause already drops NULL dates, so every row has a year;
                            // the IsDBNull checks and the year > 0 filter only matter for
                            // unexpected values.
                            int year = reader.IsDBNull(0) ? 0 : reader.GetInt32(0);
                            int count = reader.IsDBNull(1) ? 0 : reader.GetInt32(1);

                            // Exclude missing years
                            if (year > 0)
                            {
                                documentsByYear.Add((year, count));
                            }
                        }
                    }
                }

                if (documentsByYear.Count == 0)
                {
                    // The empty case ends after this notice, so neither chart nor legend is drawn,
                    // but the page itself has already been added to the document.
                    page.Canvas.DrawString("No document date information available.", labelFont, blackBrush, margin, yPosition);
                    return;
                }

                // Calculate chart dimensions
                double chartWidth = pageWidth - (2 * margin);
                double chartHeight = 400;
                double chartX = margin;
                double chartY = yPosition;

                // Draw chart border
                var borderPen = new PDFPen(new PDFRgbColor(68, 114, 196), 1);
                // The border encloses both the plot and the label gutters. Bars are drawn only
                // inside the inner area computed below.
                page.Canvas.DrawRectangle(borderPen, chartX, chartY, chartWidth, chartHeight);

                // Calculate bar dimensions and scaling
                int maxCount = documentsByYear.Max(x => x.Count);
                int minYear = documentsByYear.Min(x => x.Year);
                int maxYear = documentsByYear.Max(x => x.Year);
                int yearRange = maxYear - minYear + 1;

                // The plot sits inside the border. 60 points on the left hold the gridline labels
                // and 20 on the right stay empty. 10 points on top and 50 at the bottom hold the
                // year labels, leaving a plot 340 points tall.
                double chartInnerWidth = chartWidth - 80; // Leave space for labels
                double chartInnerHeight = chartHeight - 60; // Leave space for labels
                double chartStartX = chartX + 60;
                double chartStartY = chartY + 10;

                // Each calendar year from minYear to maxYear gets one equal slot, including years
                // with no documents, so gaps stay visible. With a 612-point page, chartInnerWidth
                // is 432. A 24-year range then gives 18-point slots with 18-point bars, while a
                // 5-year range gives 86.4-point slots holding bars capped at 30.
                double barWidth = Math.Min(chartInnerWidth / yearRange, 30); // Limit bar width
                double barSpacing = chartInnerWidth / yearRange;

                // Draw Y-axis gridlines and labels
                int gridlineCount = 5;
                // Draws six lines, from the plot's bottom (i = 0, value 0) to its top (value
                // maxCount). Integer division rounds the labels down: maxCount 1234 gives 0, 246,
                // 493, 740, 987, 1234.
                for (int i = 0; i <= gridlineCount; i++)
                {
                    double gridY = chartStartY + chartInnerHeight - (i * chartInnerHeight / gridlineCount);
                    int gridValue = (maxCount * i) / gridlineCount;

                    // Light gridline
                    var gridPen = new PDFPen(new PDFRgbColor(224, 224, 224), 0.5);
                    page.Canvas.DrawLine(gridPen, chartStartX, gridY, chartStartX + chartInnerWidth, gridY);

                    // Y-axis label
                    string gridLabel = gridValue.ToString("N0");
                    // Each label is right-aligned in a 50-point box starting at the border's left
                    // edge, so it ends inside the 60-point gutter. It is lifted 6 points to sit
                    // roughly centred on its line.
                    var labelOptions = new PDFStringLayoutOptions
                    {
                        HorizontalAlign = PDFStringHorizontalAlign.Right,
                        X = chartX,
                        Y = gridY - 6,
                        Width = 50
                    };
                    page.Canvas.DrawString(gridLabel, new PDFStringAppearanceOptions
                    {
                        Brush = blackBrush,
                        Font = labelFont
                    }, labelOptions);
                }

                // Draw bars with color coding
                for (int i = 0; i < documentsByYear.Count; i++)
                {
                    var (year, count) = documentsByYear[i];

                    // Determine bar color based on document age
                    int yearsOld = currentYear - year;
                    PDFBrush barBrush;

                    // These thresholds match the legend: 0–3 years green, 4–7 yellow, 8–30 blue,
                    // 31 or more red. A year later than the current one gives a negative age and
                    // falls into green.
                    if (yearsOld <= 3)
                        barBrush = recentBrush;
                    else if (yearsOld <= 7)
                        barBrush = midAgeBrush;
                    else if (yearsOld <= 30)
                        barBrush = oldBrush;
                    else
                        barBrush = veryOldBrush;

                    // Calculate bar height and position
                    double barHeight = ((double)count / maxCount) * chartInnerHeight;
                    // The bar is centred in its year slot. With 86.4-point slots and 30-point
                    // bars, it starts 28.2 points into the slot.
                    double barX = chartStartX + ((year - minYear) * barSpacing) + (barSpacing - barWidth) / 2;
                    double barY = chartStartY + chartInnerHeight - barHeight;

                    // Draw bar
                    page.Canvas.DrawRectangle(barBrush, barX, barY, barWidth, barHeight);

                    // Draw year label for every fifth year or selected years to avoid crowding
                    bool shouldShowLabel = yearRange <= 20 || (year % 5 == 0) || i == 0 || i == documentsByYear.Count - 1;

                    if (shouldShowLabel)
                    {
                        double labelX = barX + (barWidth / 2);
                        // Labels sit at chartY + 355, five points under the plot's bottom edge at
                        // chartY + 350. Each is centred on the bar's middle in a 40-point box.
                        double labelY = chartY + chartHeight - 45;

                        var labelOptions = new PDFStringLayoutOptions
                        {
                            HorizontalAlign = PDFStringHorizontalAlign.Center,
                            X = labelX - 20,
                            Y = labelY,
                            Width = 40
                        };

                        page.Canvas.DrawString(year.ToString(), new PDFStringAppearanceOptions
                        {
                            Brush = blackBrush,
                            Font = labelFont
                        }, labelOptions);
                    }
                }

                // Draw legend
                double legendY = chartY + chartHeight + 30;
                double legendX = margin;
                double colorBoxSize = 12;
                double legendSpacing = 150;

                var legendItems = new[]
                {
                    (recentBrush, "≤ 3 years"),
                    (midAgeBrush, "4-7 years"),
                    (oldBrush, "8-30 years"),
                    (veryOldBrush, "> 30 years")
                };

                // Each entry is a 12-point colour swatch with its text 5 points to the right and 2
                // points down, in the same order as the age thresholds.
                for (int i = 0; i < legendItems.Length; i++)
                {
                    double legendItemX = legendX + (i * legendSpacing);

                    // Color box
                    page.Canvas.DrawRectangle(legendItems[i].Item1, legendItemX, legendY, colorBoxSize, colorBoxSize);

                    // Legend text
                    page.Canvas.DrawString(legendItems[i].Item2, legendFont, blackBrush, legendItemX + colorBoxSize + 5, legendY + 2);
                }
            });
        }

        /// <summary>
        /// For each non-archived document class in ClassName order, adds a page with the class's
        /// properties and its workflow diagram when one is produced. The step pages written by
        /// GenerateIndividualWorkflowStepPages follow, so each class's pages stay together in the
        /// document.
        /// </summary>
        private async Task GenerateWorkflowDetails(SqlConnection connection, string reportFilePath, DatabaseInfo databaseInfo)
        {
            await Task.Run(async () =>
            {
                PDFFixedDocument pdfDocument = _currentPdfDocument;

                // Define fonts and brushes
                var titleFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 16);
                titleFont.Bold = true;
                var headerFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8);
                headerFont.Bold = true;
                var cellFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8);
                var footnoteFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 10);
                footnoteFont.Italic = true;

                var blackBrush = new PDFBrush(PDFRgbColor.Black);
                var headerBrush = new PDFBrush(new PDFRgbColor(68, 114, 196)); // Blue header
                var whiteBrush = new PDFBrush(PDFRgbColor.White);
                var lightGrayBrush = new PDFBrush(new PDFRgbColor(240, 240, 240));
                var mediumGrayBrush = new PDFBrush(new PDFRgbColor(160, 160, 160));

                var borderPen = new PDFPen(new PDFRgbColor(68, 114, 196), 0.5);

                double margin = 50;

                // Get document classifications (excluding archived ones)
                var classifications = new List<(int TypeID, string ClassName, string Form, bool Active, string Notes)>();

                using (var command = new SqlCommand(@"
                    SELECT 
                        [TypeID],
                        [ClassName],
                        [Form],
                        [Active],
                        [Notes]
                    FROM [DocClass]
                    WHERE [ArchAddr] IS NULL
                    ORDER BY [ClassName]", connection))
                {
                    // All classes are read into the list before any page is built. This closes the
                    // reader before the per-class calls send further queries over the same
                    // connection.
                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            int typeId = reader.GetInt32(0);
                            string className = reader.IsDBNull(1) ? string.Empty : reader.GetString(1).Trim();
                            string form = reader.IsDBNull(2) ? string.Empty : reader.GetString(2).Trim();
                            // Active counts as enabled when it is 1 or -1. NULL and every other
                            // value read as "No".
                            bool active = !reader.IsDBNull(3) && (reader.GetInt32(3) == -1 || reader.GetInt32(3) == 1); // Both -1 and 1 count as enabled
                            string notes = reader.IsDBNull(4) ? string.Empty : reader.GetString(4).Trim();

                            classifications.Add((typeId, className, form, active, notes));
                        }
                    }
                }

                foreach (var classification in classifications)
                {
                    int typeId = classification.TypeID;
                    string className = classification.ClassName;
                    string form = classification.Form;
                    bool active = classification.Active;
                    string notes = classification.Notes;

                    // Every class starts its own page with y reset near the top, even when the
                    // previous class's last page had room left.
                    var page = pdfDocument.Pages.Add();
                    double yPosition = 50;   // <-- reset for each new page

                    // Header for the classification details
                    string reportTitle = "Document Classification Workflow Details";
                    page.Canvas.DrawString(reportTitle, titleFont, blackBrush, margin, yPosition);
                    yPosition += 40;

                    // Classification title
                    string title = $"{className} ({typeId})";
                    page.Canvas.DrawString(title, titleFont, blackBrush, margin, yPosition);
                    yPosition += 40;

                    // Classification details
                    var labelFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 10);
                    labelFont.Bold = true;
                    var valueFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 10);
                    // Values line up in a column 120 points right of the labels. Each single-line
                    // row moves y down 18 points.
                    double valueX = margin + 120;

                    // Draw labels
                    page.Canvas.DrawString("Class Name:", labelFont, blackBrush, margin, yPosition);
                    page.Canvas.DrawString(className, valueFont, blackBrush, valueX, yPosition);
                    yPosition += 18;

                    page.Canvas.DrawString("ID:", labelFont, blackBrush, margin, yPosition);
                    page.Canvas.DrawString(typeId.ToString(), valueFont, blackBrush, valueX, yPosition);
                    yPosition += 18;

                    page.Canvas.DrawString("Form:", labelFont, blackBrush, margin, yPosition);
                    page.Canvas.DrawString(string.IsNullOrEmpty(form) ? "(none)" : form, valueFont, blackBrush, valueX, yPosition);
                    yPosition += 18;


                    page.Canvas.DrawString("Is Enabled:", labelFont, blackBrush, margin, yPosition);
                    page.Canvas.DrawString(active ? "Yes" : "No", valueFont, blackBrush, valueX, yPosition);
                    yPosition += 18;


                    page.Canvas.DrawString("Description:", labelFont, blackBrush, margin, yPosition);

                    if (!string.IsNullOrEmpty(notes))
                    {
                        // Notes wrap within the space from the value column to the right margin.
                        double width = page.Width - valueX - margin;
                        var layoutOptions = new PDFStringLayoutOptions
                        {
                            X = valueX,
                            Y = yPosition,
                            Width = width,
                        };

                        page.Canvas.DrawString(notes, new PDFStringAppearanceOptions
                        {
                            Brush = blackBrush,
                            Font = valueFont
                        }, layoutOptions);

                        // Estimate lines used (~6 pt per char at 10pt font)
                        int lines = Math.Max(1, (int)Math.Ceiling(notes.Length / (width / 6)));
                        yPosition += lines * 15 + 5; // adjust spacing
                    }
                    else
                    {
                        page.Canvas.DrawString("(none)", valueFont, blackBrush, valueX, yPosition);
                        yPosition += 18;
                    }


                    // Get formatted workflow steps showing both target and source classifications
                    var workflowSteps = await GetWorkflowStepsForClassification(connection, typeId, databaseInfo.DBVersion);

                    // Generate and embed workflow diagram image
                    PDFImage workflowImage = await GetDocumentWorkflowImage(typeId, className, workflowSteps, databaseInfo);
                    // A null image means no diagram, so the page holds only the details and the
                    // step pages follow directly.
                    if (workflowImage != null)
                    {
                        yPosition += 10; // Add some space before the image

                        // Available space on the current page
                        double pageWidth = page.Width - (2 * margin);
                        // Available height is whatever remains below the details block, down to
                        // the bottom margin.
                        double pageHeight = page.Height - yPosition - margin;

                        // Scale image to fit page while maintaining aspect ratio
                        double imageWidth = workflowImage.Width;
                        double imageHeight = workflowImage.Height;

                        double widthRatio = pageWidth / imageWidth;
                        double heightRatio = pageHeight / imageHeight;
                        // Taking the smaller ratio keeps the aspect ratio and fits both
                        // directions, and the image is only ever shrunk, never enlarged. For
                        // example, a 1000x800 image with 512 by 400 available gives ratios 0.512
                        // and 0.5, so it is drawn at 500x400.
                        double scalingFactor = Math.Min(widthRatio, heightRatio);

                        if (scalingFactor < 1.0)
                        {
                            imageWidth *= scalingFactor;
                            imageHeight *= scalingFactor;
                        }

                        // Check if image fits on current page, if not create new page
                        if (yPosition + imageHeight > page.Height - margin)
                        {
                            page = pdfDocument.Pages.Add();
                            yPosition = margin;

                            // Recalculate scaling for new page
                            pageHeight = page.Height - yPosition - margin;
                            heightRatio = pageHeight / workflowImage.Height;
                            scalingFactor = Math.Min(widthRatio, heightRatio);

                            imageWidth = workflowImage.Width;
                            imageHeight = workflowImage.Height;
                            if (scalingFactor < 1.0)
                            {
                                imageWidth *= scalingFactor;
                                imageHeight *= scalingFactor;
                            }
                        }

                        page.Canvas.DrawImage(workflowImage, margin, yPosition, imageWidth, imageHeight);
                        yPosition += imageHeight + 10;
                    }

                    // Generate individual workflow step pages
                    await GenerateIndividualWorkflowStepPages(connection, typeId, className, workflowSteps, databaseInfo);
                }
            });
        }

        /// <summary>
        /// Appends a page carrying only the heading "Database Schema Summary" at (50, 100) in
        /// 24-point Helvetica, drawn with a default brush.
        /// </summary>
        private async Task GenerateDatabaseSchemaSummary(SqlConnection connection, string reportFilePath)
        {
            await Task.Run(() =>
            {
                var pdfDoc = _currentPdfDocument;
                var page = pdfDoc.Pages.Add();
                page.Canvas.DrawString("Database Schema Summary", new PDFStandardFont(PDFStandardFontFace.Helvetica, 24), new PDFBrush(), 50, 100);
            });
        }

        /// <summary>
        /// Appends a page carrying only the heading "User Access Summary", laid out the same way as
        /// the schema summary page.
        /// </summary>
        private async Task GenerateUserAccessSummary(SqlConnection connection, string reportFilePath)
        {
            await Task.Run(() =>
            {
                var pdfDoc = _currentPdfDocument;
                var page = pdfDoc.Pages.Add();
                page.Canvas.DrawString("User Access Summary", new PDFStandardFont(PDFStandardFontFace.Helvetica, 24), new PDFBrush(), 50, 100);
            });
        }

        #region Discovery
        /// <summary>
        /// Discovers SQL Server instances on the network using UDP broadcast
        /// https://learn.microsoft.com/en-us/openspecs/windows_protocols/ms-sqlr/3006d031-ba2a-4971-8204-6c7a550c49cd
        /// </summary>
        /// <returns></returns>
        internal async Task DiscoverSqlServersAsync()
        {
            // The busy flag is raised and the list emptied on the calling thread before any
            // network work, so the list starts empty for each run.
            IsDiscovering = true;
            SqlServerNames.Clear();

            try
            {
                await Task.Run(() =>
                {
                    using (UdpClient udpClient = new UdpClient())
                    {
                        udpClient.EnableBroadcast = true;
                        // Each Receive waits up to 5 seconds. Combined with the 5-second loop
                        // below, collection stops early after 5 silent seconds, but can run close
                        // to 10 seconds if a reply arrives just before the deadline.
                        udpClient.Client.ReceiveTimeout = 5000; // 5 second timeout

                        // Port 1434 is the SQL Server Browser's UDP port. The limited broadcast
                        // address reaches only the local network segment.
                        IPEndPoint broadcastEndPoint = new IPEndPoint(IPAddress.Broadcast, 1434);

                        // Client Broadcast Request
                        byte[] requestData = new byte[1] { 0x02 };
                        udpClient.Send(requestData, requestData.Length, broadcastEndPoint);

                        DateTime startTime = DateTime.Now;

                        // Replies are collected until the window closes, because every responding
                        // host answers separately and in no fixed order.
                        while ((DateTime.Now - startTime).TotalSeconds < 5)
                        {
                            try
                            {
                                IPEndPoint remoteEndPoint = new IPEndPoint(IPAddress.Any, 0);
                                byte[] responseData = udpClient.Receive(ref remoteEndPoint);

                                // Packets of three bytes or fewer carry no text and are ignored.
                                // For longer packets, the first three header bytes are dropped
                                // before ASCII decoding.
                                if (responseData.Length > 3)
                                {
                                    // SQL Server Browser responses always begin with a single byte 0x05, which represents the SVR_RESP message type
                                    string response = Encoding.ASCII.GetString(responseData, 3, responseData.Length - 3);
                                    ParseSqlServerResponse(response);
                                }
                            }
                            catch (SocketException)
                            {
                                // Timeout or other socket error, stop discovery
                                break;
                            }
                        }
                    }
                });
            }
            catch (Exception ex)
            {
                // Failures other than a socket error inside the receive loop end up here. Names
                // already added to SqlServerNames stay in the list.
                MessageBox.Show($"Error during SQL Server discovery: {ex.Message}", "Discovery Error");
            }
            finally
            {
                // The flag drops on success, on failure and on an early loop exit alike.
                IsDiscovering = false;
            }
        }


        /// <summary>
        /// Discovers databases on the current SQL instance
        /// https://learn.microsoft.com/en-us/sql/relational-databases/security/authentication-access/authentication-mode?view=sql-server-ver17
        /// https://stackoverflow.com/questions/3229324/how-to-get-all-databases-inside-sql-server-with-specific-table-name-372393
        /// https://learn.microsoft.com/en-us/sql/microsoftdatasqlclient-driver-for-sqlserver/microsoftdatasqlclient-driver-for-sqlserver-support-matrix?view=sql-server-ver17
        /// https://www.connectionstrings.com/system-data-sqlclient/connect-using-windows-authentication/
        /// https://www.connectionstrings.com/sql-server/
        /// https://stackoverflow.com/questions/44099341/is-it-mandatory-to-mention-user-id-and-password-in-sql-connection-string-in-wind
        /// </summary>
        /// <returns></returns>
        internal async Task DiscoverDatabasesAsync()
        {
            // With no server chosen, the method returns without raising the flag or clearing the
            // list.
            if (string.IsNullOrEmpty(SelectedDatabaseServer))
            {
                return;
            }

            IsDiscoveringDatabases = true;
            DatabaseNames.Clear();

            try
            {
                // No initial catalog is set, so the login's default database is used just to run
                // the catalog query. ConnectTimeout is in seconds.
                var connectionStringBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = SelectedDatabaseServer,
                    ConnectTimeout = 30,
                    TrustServerCertificate = true
                };

                // Only the exact text "Windows Authentication" selects integrated security. Any
                // other selection logs in with Username and Password.
                if (SelectedAuthenticationType == "Windows Authentication")
                {
                    connectionStringBuilder.IntegratedSecurity = true;
                }
                else
                {
                    connectionStringBuilder.IntegratedSecurity = false;
                    connectionStringBuilder.UserID = Username;
                    connectionStringBuilder.Password = Password;
                }

                await Task.Run(async () =>
                {
                    using (var connection = new SqlConnection(connectionStringBuilder.ConnectionString))
                    {
                        await connection.OpenAsync();

                        // Simplified query - only exclude core system databases
                        string query = @"
                            SELECT name 
                            FROM sys.databases 
                            WHERE database_id > 4  -- Exclude system databases (master, tempdb, model, msdb)
                               AND state = 0       -- Only online databases
                            ORDER BY name";

                        // state 0 is ONLINE, so offline, restoring and similar databases are left
                        // out of the list along with the system ones.
                        using (var command = new SqlCommand(query, connection))
                        {
                            using (var reader = await command.ExecuteReaderAsync())
                            {
                                while (await reader.ReadAsync())
                                {
                                    // Each name is added through a synchronous Invoke, so the UI
                                    // list fills in the query's name order and the read loop waits
                                    // for each add.
                                    string databaseName = reader.GetString(0);

                                    // Add to UI collection on UI thread
                                    Application.Current.Dispatcher.Invoke(() =>
                                    {
                                        DatabaseNames.Add(databaseName);
                                    });
                                }
                            }
                        }
                    }
                });

            }
            catch (SqlException ex)
            {
                // SqlException, such as a failed login, an unreachable server or a timeout, is
                // caught first so it can be labelled as a server error. Both handlers keep any
                // names already added.
                MessageBox.Show($"SQL Server error while discovering databases: {ex.Message}", "Database Discovery Error");
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error during database discovery: {ex.Message}", "Database Discovery Error");
            }
            finally
            {
                // The busy flag is cleared whether the listing succeeded or either handler ran.
                IsDiscoveringDatabases = false;
            }
        }

        /// <summary>
        /// Turns one Browser reply into a server-list entry. A reply holding several
        /// ";;"-terminated instance records is split, and each record is handled by a recursive
        /// call.
        /// </summary>
        private void ParseSqlServerResponse(string response)
        {
            // A host with several instances answers with one record each, every record ending in ";;"
            string[] records = response.Split(";;", StringSplitOptions.RemoveEmptyEntries);
            // A single record with its trailing ";;" still yields one element, so it falls through
            // and the whole response is parsed. The empty trailing fields only form an extra empty
            // key/value pair.
            if (records.Length > 1)
            {
                foreach (string record in records)
                {
                    ParseSqlServerResponse(record);
                }
                return;
            }

            // Response format: ServerName;<server_name>;InstanceName;<instance_name>;<key1>;<value1>;<key2>;<value2>;...
            string[] parts = response.Split(';');
            string serverName = null;
            string instanceName = null;

            // Fields are read as key/value pairs starting at even indices, and the Length - 1
            // bound skips a trailing odd field. For example,
            // "ServerName;HOST1;InstanceName;SQLEXPRESS;IsClustered;No" sets serverName to HOST1
            // and instanceName to SQLEXPRESS and ignores IsClustered.
            for (int i = 0; i < parts.Length - 1; i += 2)
            {
                string key = parts[i];
                string value = parts[i + 1];

                // Keys match regardless of case. Every key other than the two names, such as the
                // version or the tcp port, is ignored.
                switch (key.ToUpper())
                {
                    case "SERVERNAME":
                        serverName = value;
                        break;
                    case "INSTANCENAME":
                        instanceName = value;
                        break;
                }
            }

            // A record without a ServerName key adds nothing to the list.
            if (!string.IsNullOrEmpty(serverName))
            {
                string fullServerName = serverName;

                // Append instance name if it's not the default "MSSQLSERVER"
                if (!string.IsNullOrEmpty(instanceName) && instanceName.ToUpper() != "MSSQLSERVER")
                {
                    fullServerName = $"{serverName}\\{instanceName}";
                }

                // The add runs on the UI thread because this method is called from the pool thread
                // doing discovery. The Contains check there drops entries repeated by later
                // replies.
                Application.Current.Dispatcher.Invoke(() =>
                {
                    if (!SqlServerNames.Contains(fullServerName))
                    {
                        SqlServerNames.Add(fullServerName);
                    }
                });
            }
        }

        /// <summary>
        /// Uploads a file to Azure Blob Storage using AzureBlobService.
        /// </summary>
        /// <param name="filePath">Path to the local file to upload</param>
        /// <param name="fileName">File name for the blob</param>
        /// <param name="companyName">Company name for organizing blobs</param>
        /// <returns>URL of the uploaded blob, or null if upload failed</returns>
        private async Task<string?> UploadToAzureBlobStorage(string filePath, string fileName, string companyName)
        {
            // Each failure is shown in a message box raised through the dispatcher and yields
            // null, so callers only need to check for null. On success the service's result is
            // returned unchanged.
            try
            {
                // Use the AzureBlobService to upload the file
                return await _azureBlobService.UploadFileAsync(filePath, fileName, companyName, SelectedDatabase, SelectedDatabaseServer);
            }
            catch (InvalidOperationException opEx)
            {
                // Handle connection string and blob service initialization errors
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // An InvalidOperationException from the service gets a warning that shows its
                    // message as the reason and says the report was kept locally.
                    MessageBox.Show($"Warning: Could not upload report to Landavan.\n\n" +
                        $"Reason: {opEx.Message}\n\n" +
                        $"The report has been saved locally and you can manually upload it later if needed.",
                        "Upload Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
                return null;
            }
            catch (FileNotFoundException fileEx)
            {
                // Handle file not found error
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // A missing file is reported as an error rather than a warning, showing the
                    // file name carried by the exception.
                    MessageBox.Show($"Error: The report file could not be found for upload.\n\n" +
                        $"File: {fileEx.FileName}", "File Not Found", MessageBoxButton.OK, MessageBoxImage.Error);
                });
                return null;
            }
            catch (Exception ex)
            {
                // Handle any other unexpected upload errors
                Application.Current.Dispatcher.Invoke(() =>
                {
                    // Any other exception gets the same kind of warning with its message, and the
                    // caller again receives null.
                    MessageBox.Show($"Warning: Could not upload report to Landavan.\n\n" +
                        $"Error: {ex.Message}\n\n" +
                        $"The report has been saved locally.",
                        "Upload Warning", MessageBoxButton.OK, MessageBoxImage.Warning);
                });
                return null;
            }
        }
        #endregion
    }
}
