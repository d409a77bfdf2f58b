/*
 * Builds the per-step detail pages of a workflow report and provides the bitmap helpers behind
 * them. First, outside the UI thread, it awaits a task query for every step that will be drawn and
 * stores the results by route number. Then, on the dispatcher, it builds one designer view holding
 * every step and, for each step, selects it, renders the whole canvas to a high-DPI bitmap and
 * crops it to that step's padded bounding box. Each crop is encoded as PNG, embedded in a new page
 * of _currentPdfDocument under a block of step details, and followed by a task table that
 * continues onto new pages as needed. All pages are appended to the document held in that shared
 * field, which must already exist.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Data.SqlClient;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;
using SalesInsightUtilityExe.Models;
using SalesInsightUtilityExe.Services;
using SalesInsightUtilityExe.WFDiagram;

namespace SalesInsightUtilityExe
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        #region Methods

        /// <summary>
        /// Generates individual workflow step pages showing detailed diagram views.
        /// </summary>
        private async Task GenerateIndividualWorkflowStepPages(
            SqlConnection connection,
            int typeId,
            string className,
            List<WorkflowStep> workflowSteps,
            DatabaseInfo databaseInfo)
        {
            // Neither an empty list nor a null list adds any pages, and no database queries are
            // run.
            if (workflowSteps == null || workflowSteps.Count == 0)
            {
                return;
            }

            // ParseDatabaseVersion turns the stored version string into a Version so that it can
            // be compared with 7.0. The same skipPreWorkflow flag then filters steps in all three
            // loops below, so the queried steps, the designer pieces and the pages always cover
            // the same set.
            var dbVersion = ParseDatabaseVersion(databaseInfo.DBVersion);
            bool skipPreWorkflow = dbVersion >= new Version(7, 0); // V7+ has no pre-workflow step
            // Keyed by RouteNum. If two steps share a route number, the later query result
            // replaces the earlier one, and the page loop also finds only the first designer piece
            // with that number.
            var taskTemplatesByRouteNum = new Dictionary<int, List<TaskTemplateInfo>>();

            // The queries run here, one after another and each awaited in turn, before any UI work
            // starts. This keeps database I/O off the dispatcher, and the synchronous Invoke block
            // below only reads the dictionary.
            foreach (var wf in workflowSteps)
            {
                // Skip pre-workflow (RouteNum=0) for V7+ databases
                if (wf.RouteNum == 0 && skipPreWorkflow)
                    continue;

                var tasks = await GetTasksThatUseWorkflowStepAsSource(
                    connection,
                    typeId,
                    wf.RouteNum,
                    databaseInfo.DBVersion);

                // A null result is stored as an empty list, so the page code can test Count
                // without a null check and prints the "no tasks" line instead.
                taskTemplatesByRouteNum[wf.RouteNum] = tasks ?? new List<TaskTemplateInfo>();
            }

            // Perform all WPF UI operations on the UI thread
            await Task.Run(() =>
            {
                // Any exception thrown inside the dispatcher block is caught here and ignored.
                // Pages already added to _currentPdfDocument before the failure stay in the
                // document, and the rest of the steps are not processed.
                try
                {
                    // Invoke is synchronous, so the thread-pool task ends, and the outer await
                    // finishes, only after every page has been drawn. The WPF view, the bitmaps
                    // and the visuals must all be created on the dispatcher thread that owns them.
                    Application.Current.Dispatcher.Invoke(() =>
                    {
                        // Every non-skipped step gets a piece in the designer, so each rendered
                        // page shows the full diagram before cropping, not just the one step.
                        var stepViewModels = new List<DWorkflowDesignerPieceStepViewModel>();
                        // Add a designer step view model for each workflow step
                        foreach (var workflowStep in workflowSteps)
                        {
                            // Skip pre-workflow (RouteNum=0) for V7+ databases
                            if (workflowStep.RouteNum == 0 && skipPreWorkflow)
                                continue;

                            // Stored sizes and positions pass through AdjustXtoPixels and
                            // AdjustYtoPixels. This puts them in the same pixel units that the
                            // bounding box, FindWidth and FindHeight are later compared against.
                            var stepViewModel = new DWorkflowDesignerPieceStepViewModel(workflowStep.TypeID);
                            stepViewModel.Icon = workflowStep.Icon;
                            stepViewModel.StepName = workflowStep.StepName;
                            stepViewModel.Migrate = "?"; // Not available in WorkflowStep model
                            stepViewModel.NewStop = workflowStep.NewStop;
                            stepViewModel.NextStop = workflowStep.NextStop;
                            stepViewModel.RouteNum = workflowStep.RouteNum;
                            stepViewModel.SizeX = AdjustXtoPixels(workflowStep.SizeX);
                            stepViewModel.SizeY = AdjustYtoPixels(workflowStep.SizeY);
                            stepViewModel.StartX = AdjustXtoPixels(workflowStep.StartX);
                            stepViewModel.StartY = AdjustYtoPixels(workflowStep.StartY);
                            stepViewModel.TypeID = workflowStep.TypeID;
                            stepViewModels.Add(stepViewModel);
                        }

                        // Create one designer view shared by all workflow steps
                        var designerView = new DWorkflowEditorView();
                        // A single view and view model are reused for every page. Only
                        // SelectedDesignerPiece changes between renders, so it is cleared after
                        // each step to keep one step's selection out of the next image.
                        var designerViewModel = new DWorkflowItemDesignerViewModel();
                        designerView.DataContext = designerViewModel;

                        // The collection is replaced as a whole and then Refresh is called, so the
                        // designer lays out all pieces before any bounding box or canvas size is
                        // read.
                        designerViewModel.WorkflowSteps = new ObservableCollection<DWorkflowDesignerPieceStepViewModel>(stepViewModels);
                        designerViewModel.Refresh();

                        // Process each workflow step individually with all its attached tasks
                        foreach (var wf in workflowSteps)
                        {
                            // Skip pre-workflow (RouteNum=0) for V7+ databases
                            if (wf.RouteNum == 0 && skipPreWorkflow)
                                continue;

                            // Find and select the workflow step
                            var targetStep = designerViewModel.WorkflowSteps.FirstOrDefault(x => x.RouteNum == wf.RouteNum);
                            // If no piece has this route number, no page is produced for the step.
                            if (targetStep != null)
                            {
                                // Select this step in the designer
                                designerViewModel.SelectedDesignerPiece = targetStep;

                                // Get bounding box that includes this step and all attached tasks
                                // Add padding around the bounding box to ensure nothing gets clipped
                                var boundingBox = designerViewModel.GetBoundingBoxForWorkflowStep(wf.RouteNum);

                                // Add padding around the bounding box (20 pixels)
                                const int padding = 20;
                                // The left and top edges are clamped at 0, but the width and
                                // height still grow by twice the padding. For example, a box at
                                // X=10, Y=30, 200×80 becomes X=0, Y=10, 240×120.
                                int paddedX = Math.Max(0, boundingBox.X - padding);
                                int paddedY = Math.Max(0, boundingBox.Y - padding);
                                int paddedWidth = boundingBox.Width + (2 * padding);
                                int paddedHeight = boundingBox.Height + (2 * padding);
                                // The canvas extents come from the designer after the refresh.
                                // They set both the render size and the limits that the padded box
                                // is trimmed to.
                                int canvasWidth = designerViewModel.FindWidth();
                                int canvasHeight = designerViewModel.FindHeight();

                                // Ensure padded bounding box doesn't exceed canvas bounds
                                if (paddedX + paddedWidth > canvasWidth)
                                {
                                    // This trims the right edge to the canvas. For example, with
                                    // paddedX=0, paddedWidth=240 and a canvas 220 wide, the width
                                    // becomes 220.
                                    paddedWidth = canvasWidth - paddedX;
                                }
                                if (paddedY + paddedHeight > canvasHeight)
                                {
                                    paddedHeight = canvasHeight - paddedY;
                                }

                                // Ensure minimum size
                                if (paddedWidth < 100)
                                {
                                    // The 100-unit minimum is applied after the canvas trim, so it
                                    // can push the box past the canvas again. The pixel-level
                                    // clamp further down keeps the crop inside the bitmap in that
                                    // case.
                                    paddedWidth = 100;
                                }
                                if (paddedHeight < 100)
                                {
                                    paddedHeight = 100;
                                }

                                // Prepare view for rendering - set explicit size to the full canvas size
                                designerView.Width = canvasWidth;
                                // The view is sized to the whole canvas rather than the crop box,
                                // so the crop coordinates, which are measured from the canvas
                                // origin, line up with the rendered pixels.
                                designerView.Height = canvasHeight;
                                var exportSize = new Size(canvasWidth, canvasHeight);
                                // Measure, Arrange and UpdateLayout force a layout pass on a view
                                // that is not shown in any window. Without it, the render would
                                // capture a view with no size.
                                designerView.Measure(exportSize);
                                designerView.Arrange(new Rect(exportSize));
                                designerView.UpdateLayout();

                                // Render view to bitmap at high DPI (200 DPI for detail)
                                double dpi = 200.0;
                                // Pixel size is the DIP size times 200/96. For example, a canvas
                                // 960 wide renders to a bitmap 2000 pixels wide.
                                int renderBitmapWidth = (int)(canvasWidth * dpi / 96.0);
                                int renderBitmapHeight = (int)(canvasHeight * dpi / 96.0);
                                // Pbgra32 is the pixel format RenderTargetBitmap accepts, and it
                                // also keeps transparency for the PNG encoding later.
                                RenderTargetBitmap renderBitmap = new RenderTargetBitmap(
                                    renderBitmapWidth,
                                    renderBitmapHeight,
                                    dpi,
                                    dpi,
                                    System.Windows.Media.PixelFormats.Pbgra32);

                                // The view is painted through a VisualBrush into a rectangle at
                                // the origin. Whatever offset the view has, the canvas lands at
                                // (0,0) in the bitmap.
                                DrawingVisual drawingVisual = new DrawingVisual();
                                using (DrawingContext drawingContext = drawingVisual.RenderOpen())
                                {
                                    VisualBrush visualBrush = new VisualBrush(designerView);
                                    drawingContext.DrawRectangle(
                                        visualBrush,
                                        null,
                                        new Rect(0, 0, canvasWidth, canvasHeight));
                                }

                                // Render draws in DIPs, and the bitmap's 200 DPI scales them to
                                // pixels, so the whole canvas fills the bitmap.
                                renderBitmap.Render(drawingVisual);

                                // Crop to padded bounding box (convert from DIPs to pixels)
                                // Ensure coordinates are within bounds and dimensions are positive
                                int cropX = (int)(paddedX * dpi / 96.0);
                                // Crop values use the same 200/96 factor as the bitmap. A paddedY
                                // of 48 becomes pixel row 100.
                                int cropY = (int)(paddedY * dpi / 96.0);
                                int cropWidth = (int)(paddedWidth * dpi / 96.0);
                                int cropHeight = (int)(paddedHeight * dpi / 96.0);

                                // Clamp to valid ranges
                                cropX = Math.Max(0, Math.Min(cropX, renderBitmapWidth - 1));
                                // After this clamp, the crop origin lies inside the bitmap, and
                                // the width and height end at or before its right and bottom
                                // edges. This meets the bounds check in CropBitmap unless the size
                                // came out as zero or less.
                                cropY = Math.Max(0, Math.Min(cropY, renderBitmapHeight - 1));
                                cropWidth = Math.Min(cropWidth, renderBitmapWidth - cropX);
                                cropHeight = Math.Min(cropHeight, renderBitmapHeight - cropY);

                                // An empty crop skips the page. The selection is cleared here as
                                // well because continue bypasses the reset at the end of the loop
                                // body.
                                if (cropWidth <= 0 || cropHeight <= 0)
                                {
                                    designerViewModel.SelectedDesignerPiece = null;
                                    continue;
                                }

                                // Create cropped bitmap
                                var croppedBitmap = CropBitmap(
                                    renderBitmap,
                                    cropX,
                                    cropY,
                                    cropWidth,
                                    cropHeight,
                                    dpi);

                                // A null from CropBitmap or ConvertToPDFImage means no page at all
                                // for this step. The tasks for it are then not printed either.
                                if (croppedBitmap != null)
                                {

                                    // Convert to PDF image and add page
                                    PDFImage? pdfImage = ConvertToPDFImage(croppedBitmap);
                                    // Each surviving step starts a new page. The task table may
                                    // add more pages after it.
                                    if (pdfImage != null)
                                    {
                                        // Create new page for this workflow step
                                        PDFPage newPage = _currentPdfDocument.Pages.Add();

                                        // Add details section at the top of the page (ABOVE the image)
                                        double detailsY = 50;
                                        // leftMargin also serves as the right margin, the bottom
                                        // margin under the image, and the top y on continuation
                                        // pages.
                                        double leftMargin = 50;

                                        // Title
                                        PDFStandardFont titleFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 16) { Bold = true };
                                        // The fonts and brush are created once per page and shared
                                        // by the details block and the task table.
                                        PDFStandardFont labelFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 10) { Bold = true };
                                        PDFStandardFont valueFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 10);
                                        PDFBrush textBrush = new PDFBrush(PDFRgbColor.Black);

                                        // Workflow step name/title
                                        string stepTitle = $"Workflow Step Detail: {className}";
                                        // detailsY advances by fixed steps: 30 after the title, 18
                                        // after each of the next four rows and 25 after the last.
                                        // The image therefore always starts at y 177.
                                        newPage.Canvas.DrawString(stepTitle, titleFont, textBrush, leftMargin, detailsY);
                                        detailsY += 30;

                                        // Labels + aligned values
                                        double gapBetweenLabelAndValue = 120;
                                        // Every value is drawn at x 170 (50 + 120), so values line
                                        // up in one column whatever the label lengths.
                                        double valueX = leftMargin + gapBetweenLabelAndValue;

                                        // Step Name
                                        newPage.Canvas.DrawString("Step Name:", labelFont, textBrush, leftMargin, detailsY);
                                        newPage.Canvas.DrawString(wf.StepName ?? "(none)", valueFont, textBrush, valueX, detailsY);
                                        detailsY += 18;

                                        // Route Number
                                        newPage.Canvas.DrawString("Route Number:", labelFont, textBrush, leftMargin, detailsY);
                                        newPage.Canvas.DrawString(wf.RouteNum.ToString(), valueFont, textBrush, valueX, detailsY);
                                        detailsY += 18;

                                        // Icon
                                        newPage.Canvas.DrawString("Icon:", labelFont, textBrush, leftMargin, detailsY);
                                        newPage.Canvas.DrawString(string.IsNullOrEmpty(wf.Icon) ? "(none)" : wf.Icon, valueFont, textBrush, valueX, detailsY);
                                        detailsY += 18;

                                        // New Document
                                        newPage.Canvas.DrawString("New Document:", labelFont, textBrush, leftMargin, detailsY);
                                        newPage.Canvas.DrawString(wf.NewStop ? "Yes" : "No", valueFont, textBrush, valueX, detailsY);
                                        detailsY += 18;

                                        // Next Step
                                        newPage.Canvas.DrawString("Next Step:", labelFont, textBrush, leftMargin, detailsY);
                                        newPage.Canvas.DrawString(string.IsNullOrEmpty(wf.NextStop) ? "(none)" : wf.NextStop, valueFont, textBrush, valueX, detailsY);
                                        detailsY += 25;

                                        // Calculate available space for image
                                        double availableWidth = newPage.Width - (2 * leftMargin);
                                        // The image may use the page width minus both margins and
                                        // the height left below the details minus a bottom margin.
                                        // For example, that is the page height minus 227.
                                        double availableHeight = newPage.Height - detailsY - leftMargin; // Use remaining page height

                                        // Get original image dimensions in points (72 DPI)
                                        double imageWidthPoints = croppedBitmap.PixelWidth * 72.0 / dpi;
                                        // Pixels at 200 DPI are converted to 72-per-inch points. A
                                        // crop 1000 pixels wide becomes 360 points.
                                        double imageHeightPoints = croppedBitmap.PixelHeight * 72.0 / dpi;

                                        // Calculate scale to fit image on page
                                        double scaleToFitWidth = availableWidth / imageWidthPoints;
                                        double scaleToFitHeight = availableHeight / imageHeightPoints;
                                        // The smaller of the two ratios keeps the aspect ratio and
                                        // fits both directions. For example, 360×500 points in a
                                        // 300×400 area gives min(0.833, 0.8) = 0.8, which draws
                                        // the image at 288×400.
                                        double scale = Math.Min(scaleToFitWidth, scaleToFitHeight);

                                        // Calculate final dimensions in points
                                        double finalWidthPoints = imageWidthPoints;
                                        double finalHeightPoints = imageHeightPoints;
                                        // With scale at or above 1, the image keeps its natural
                                        // point size, so a small crop is not enlarged on the page.
                                        if (scale < 1.0)
                                        {
                                            // Only scale down if needed (don't scale up beyond original resolution)
                                            finalWidthPoints = imageWidthPoints * scale;
                                            finalHeightPoints = imageHeightPoints * scale;
                                        }

                                        // Draw image below the details using points
                                        newPage.Canvas.DrawImage(pdfImage, leftMargin, detailsY, finalWidthPoints, finalHeightPoints);
                                        // The 20-point gap separates the image from the "Tasks:"
                                        // label. If the image filled the available height, this
                                        // label lands in the bottom margin of the same page.
                                        detailsY += finalHeightPoints + 20;

                                        // Steps with no dictionary entry, or with an empty one,
                                        // fall through to the "No tasks" line.
                                        var tasksRun = new List<TaskTemplateInfo>();
                                        if (taskTemplatesByRouteNum.ContainsKey(wf.RouteNum))
                                        {
                                            tasksRun = taskTemplatesByRouteNum[wf.RouteNum];
                                        }

                                        // Add section for tasks in a more logical tables format
                                        PDFStandardFont sectionFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 10) { Bold = true };

                                        // The label is drawn on the image page before any
                                        // page-break check, so it can end up separated from a
                                        // table that starts on the next page.
                                        newPage.Canvas.DrawString("Tasks:", sectionFont, textBrush, leftMargin, detailsY);
                                        detailsY += 20;

                                        // The header fill and the border pen share one color. Row
                                        // separators and side borders reuse the pen, so the whole
                                        // table is outlined in that color.
                                        if (tasksRun.Count > 0)
                                        {
                                            // Table header
                                            PDFBrush headerBrush = new PDFBrush(new PDFRgbColor(68, 114, 196));
                                            PDFPen headerPen = new PDFPen(new PDFRgbColor(68, 114, 196), 0.5);

                                            // Header row's height
                                            double rowHeight = 18;
                                            // The two column widths make up a 410-point table. The
                                            // second column's width minus 10 is both the wrap
                                            // width for long text and the basis of the line
                                            // estimate.
                                            double col1Width = 150;
                                            double col2Width = 260;
                                            double tableWidth = col1Width + col2Width;


                                            // Check if we need a new page
                                            if (detailsY > newPage.Height - 100)
                                            {
                                                // The header moves to a fresh page, starting at y
                                                // 50, when fewer than 100 points remain. The image
                                                // page then ends with just the "Tasks:" label.
                                                newPage = _currentPdfDocument.Pages.Add();
                                                detailsY = leftMargin;
                                            }

                                            // Draw table header
                                            newPage.Canvas.DrawRectangle(headerBrush, leftMargin, detailsY, tableWidth, rowHeight);
                                            // The header is filled first and then outlined, so the
                                            // outline stays visible on top of the fill.
                                            newPage.Canvas.DrawRectangle(headerPen, leftMargin, detailsY, tableWidth, rowHeight);

                                            // The text sits 5 points below the top of the 18-point
                                            // header row.
                                            double headerTextY = detailsY + 5;

                                            newPage.Canvas.DrawString("Tasks", sectionFont, new PDFBrush(PDFRgbColor.White), leftMargin + 5, headerTextY);
                                            // The side borders start below the header, at
                                            // tableStartY, because the header rectangle already
                                            // has its own outline.
                                            detailsY += rowHeight;

                                            // Table rows
                                            double tableStartY = detailsY;
                                            var detailStartingFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8);
                                            detailStartingFont.Bold = true;
                                            var detailStandardFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8);

                                            // rowIndex drives the shading of alternate rows. It is
                                            // reset on each continuation page, so the first row on
                                            // every page is unshaded.
                                            int rowIndex = 0;
                                            PDFBrush alternateRowBrush = new PDFBrush(new PDFRgbColor(240, 240, 240));

                                            foreach (var task in tasksRun)
                                            {
                                                // Calculate dynamic row height for this task based on description and implementation length
                                                string? description = !string.IsNullOrEmpty(task.TaskTemplateDescription) ? task.TaskTemplateDescription : task.TaskDescription;
                                                double descriptionHeight = 15; // Start with base height

                                                if (!string.IsNullOrEmpty(description))
                                                {
                                                    // Estimate how many lines the description will take
                                                    double avgCharWidth = (col2Width - 10) / 4.5;
                                                    // The quotient (260 − 10) / 4.5 ≈ 55.6 is used as
                                                    // characters per line. A 120-character description
                                                    // needs ceil(2.16) = 3 lines, which is 30 points of
                                                    // height.
                                                    int descLines = Math.Max(1, (int)Math.Ceiling(description.Length / avgCharWidth));
                                                    descriptionHeight = descLines * 10;
                                                }

                                                double implHeight = 15;
                                                if (!string.IsNullOrEmpty(task.Implementation))
                                                {
                                                    double avgCharWidth = (col2Width - 10) / 4.5;
                                                    int implLines = Math.Max(1, (int)Math.Ceiling(task.Implementation.Length / avgCharWidth));
                                                    implHeight = implLines * 10;
                                                }

                                                // The fixed 60 covers the four single-line fields at
                                                // 15 each, and the final 10 is padding. With a
                                                // 3-line description and no implementation, the row
                                                // is 60 + 30 + 15 + 10 = 115 points.
                                                double currentRowHeight = 60 + descriptionHeight + implHeight + 10; // Extra space for padding

                                                // Check if we need a new page
                                                if (detailsY + currentRowHeight > newPage.Height - 80)
                                                {
                                                    // Close old table
                                                    newPage.Canvas.DrawLine(headerPen, leftMargin, detailsY, leftMargin + tableWidth, detailsY);
                                                    // Before breaking, the current table gets its bottom
                                                    // line and both side borders down to the last row.
                                                    // The part on the old page is then fully boxed.
                                                    newPage.Canvas.DrawLine(headerPen, leftMargin, tableStartY, leftMargin, detailsY);
                                                    newPage.Canvas.DrawLine(headerPen, leftMargin + tableWidth, tableStartY, leftMargin + tableWidth, detailsY);

                                                    // New page and new table header
                                                    newPage = _currentPdfDocument.Pages.Add();
                                                    // The row is moved whole to the next page and is
                                                    // never split. A row taller than the space on a
                                                    // fresh page is still drawn there and can run past
                                                    // the bottom edge.
                                                    detailsY = leftMargin;

                                                    // Redraw header
                                                    newPage.Canvas.DrawRectangle(headerBrush, leftMargin, detailsY, tableWidth, rowHeight);
                                                    newPage.Canvas.DrawRectangle(headerPen, leftMargin, detailsY, tableWidth, rowHeight);
                                                    headerTextY = detailsY + 5;

                                                    newPage.Canvas.DrawString("Tasks", sectionFont, new PDFBrush(PDFRgbColor.White), leftMargin + 5, headerTextY);
                                                    detailsY += rowHeight;
                                                    tableStartY = detailsY;
                                                    // tableStartY is reset so the next side borders run
                                                    // only from this page's header down.
                                                    rowIndex = 0;
                                                }

                                                // Alternate row background for readability
                                                if (rowIndex % 2 == 1)
                                                {
                                                    // The shading is drawn before the text so it sits
                                                    // behind it. It covers the full estimated row
                                                    // height.
                                                    newPage.Canvas.DrawRectangle(alternateRowBrush, leftMargin, detailsY, tableWidth, currentRowHeight);
                                                }

                                                // Task Name
                                                double startingValuesY = detailsY + 5;
                                                // Single-line fields advance by 15. The description
                                                // advances by its estimated height, so wrapped lines
                                                // are not overdrawn by "Enabled:", as long as the
                                                // estimate is not too small.
                                                var lineHeight = 15.0;
                                                var cellTextY = startingValuesY;
                                                var cellX = leftMargin + 5;
                                                // Labels sit in the first column at x 55, and values
                                                // in the second at x 205.
                                                var cellValueX = leftMargin + col1Width + 5;
                                                newPage.Canvas.DrawString("Name:", detailStartingFont, textBrush, cellX, cellTextY);
                                                // The template's name wins over the task's own name
                                                // whenever it is non-empty. The description above
                                                // uses the same rule.
                                                var name = !string.IsNullOrEmpty(task.TaskTemplateName) ? task.TaskTemplateName : task.TaskName;
                                                newPage.Canvas.DrawString(name ?? "(unnamed)", detailStandardFont, textBrush, cellValueX, cellTextY);
                                                cellTextY += lineHeight;

                                                // Task Description
                                                newPage.Canvas.DrawString("Description:", detailStartingFont, textBrush, cellX, cellTextY);
                                                if (!string.IsNullOrEmpty(description))
                                                {
                                                    // Create layout options for wrapping text
                                                    PDFStringLayoutOptions layoutOptions = new PDFStringLayoutOptions();
                                                    layoutOptions.X = cellValueX;
                                                    layoutOptions.Y = cellTextY;
                                                    layoutOptions.Width = col2Width - 10;

                                                    // Appearance options
                                                    PDFStringAppearanceOptions appearanceOptions = new PDFStringAppearanceOptions();
                                                    appearanceOptions.Brush = textBrush;
                                                    appearanceOptions.Font = detailStandardFont;

                                                    newPage.Canvas.DrawString(description, appearanceOptions, layoutOptions);
                                                }
                                                // The layout-based DrawString wraps within the given
                                                // width but does not move cellTextY. The estimated
                                                // height is added by hand instead.
                                                cellTextY += descriptionHeight;

                                                // Enabled Status
                                                newPage.Canvas.DrawString("Enabled:", detailStartingFont, textBrush, cellX, cellTextY);
                                                newPage.Canvas.DrawString(task.IsEnabled ? "Yes" : "No", detailStandardFont, textBrush, cellValueX, cellTextY);
                                                cellTextY += lineHeight;

                                                // Type
                                                newPage.Canvas.DrawString("Type:", detailStartingFont, textBrush, cellX, cellTextY);
                                                // GetTemplateType maps the numeric Type to the text
                                                // printed in this row.
                                                var type = GetTemplateType(task.Type);
                                                newPage.Canvas.DrawString(type, detailStandardFont, textBrush, cellValueX, cellTextY);
                                                cellTextY += lineHeight;

                                                // Task Implementation Type
                                                newPage.Canvas.DrawString("Implementation Type:", detailStartingFont, textBrush, cellX, cellTextY);
                                                // Zero prints "Macro", and every other value prints
                                                // "COM Object".
                                                string implType = task.ImplementationType == 0 ? "Macro" : "COM Object";
                                                newPage.Canvas.DrawString(implType, detailStandardFont, textBrush, cellValueX, cellTextY);
                                                cellTextY += lineHeight;

                                                // Implementation
                                                newPage.Canvas.DrawString("Implementation:", detailStartingFont, textBrush, cellX, cellTextY);
                                                if (!string.IsNullOrEmpty(task.Implementation))
                                                {
                                                    PDFStringLayoutOptions layoutOptions = new PDFStringLayoutOptions();
                                                    layoutOptions.X = cellValueX;
                                                    layoutOptions.Y = cellTextY;
                                                    layoutOptions.Width = col2Width - 10;

                                                    PDFStringAppearanceOptions appearanceOptions = new PDFStringAppearanceOptions();
                                                    appearanceOptions.Brush = textBrush;
                                                    appearanceOptions.Font = detailStandardFont;

                                                    newPage.Canvas.DrawString(task.Implementation, appearanceOptions, layoutOptions);
                                                }
                                                // The row's y moves by the estimated height, not by
                                                // where the text actually ended. The implementation
                                                // text, drawn last, relies on the 10-point padding
                                                // and its own estimate to stay inside the row.
                                                detailsY += currentRowHeight;

                                                // Draw row separator
                                                newPage.Canvas.DrawLine(headerPen, leftMargin, detailsY, leftMargin + tableWidth, detailsY);
                                                // The separator is drawn at the row's bottom edge,
                                                // so the last row's separator also serves as the
                                                // table's bottom line.
                                                rowIndex++;
                                            }

                                            // Close the table with left and right borders
                                            newPage.Canvas.DrawLine(headerPen, leftMargin, tableStartY, leftMargin, detailsY);
                                            // The side borders run from the top of the rows on the
                                            // current page to the final y. This closes the last or
                                            // only part of the table.
                                            newPage.Canvas.DrawLine(headerPen, leftMargin + tableWidth, tableStartY, leftMargin + tableWidth, detailsY);
                                        }
                                        else
                                        {
                                            // Steps with no tasks get one gray italic line in
                                            // place of the table.
                                            PDFStandardFont noTasksFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 9)
                                            {
                                                Italic = true
                                            };
                                            PDFBrush grayBrush = new PDFBrush(new PDFRgbColor(128, 128, 128));

                                            newPage.Canvas.DrawString("No tasks run at this workflow step.", noTasksFont, grayBrush, leftMargin, detailsY);
                                        }
                                    }
                                }

                                // Deselect after rendering
                                designerViewModel.SelectedDesignerPiece = null;
                            }
                        }
                    });
                }
                catch (Exception)
                {
                    // Continue if UI operation fails
                }
            });
        }

        /// <summary>
        /// Crops a bitmap to the specified rectangle.
        /// </summary>
        private RenderTargetBitmap? CropBitmap(RenderTargetBitmap source, int x, int y, int width, int height, double dpi)
        {
            // A crop of zero or negative size returns null at once. The caller treats a null
            // result as "no page for this step".
            if (source == null || width <= 0 || height <= 0)
                return null;

            // The crop must lie wholly inside the source's pixel bounds. Anything outside returns
            // null rather than being trimmed, so callers must clamp first, as the page loop does.
            try
            {
                // Validate bounds
                if (x < 0 || y < 0 || x + width > source.PixelWidth || y + height > source.PixelHeight)
                    return null;

                // CroppedBitmap takes pixel coordinates, so x, y, width and height are in pixels
                // of the source bitmap.
                var croppedBitmap = new CroppedBitmap(source, new Int32Rect(x, y, width, height));

                // Render cropped bitmap to new RenderTargetBitmap
                var result = new RenderTargetBitmap(width, height, dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
                // The drawing target is sized in DIPs at the same DPI, so the crop maps one to one
                // onto the new bitmap's pixels. For example, 500 pixels at 200 DPI is 240 DIPs.
                double widthInDIPs = (width * 96.0 / dpi);
                double heightInDIPs = (height * 96.0 / dpi);

                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext context = visual.RenderOpen())
                {
                    // The crop is redrawn into a new RenderTargetBitmap, so the result has the
                    // same type the PDF conversion takes. Any exception gives null.
                    context.DrawImage(croppedBitmap, new Rect(0, 0, widthInDIPs, heightInDIPs));
                }
                result.Render(visual);

                return result;
            }
            catch (Exception)
            {
                return null;
            }
        }

        /// <summary>
        /// Adds a blue border around a bitmap.
        /// </summary>
        private RenderTargetBitmap? AddBlueBorderToBitmap(RenderTargetBitmap source, int borderThickness)
        {
            if (source == null)
                return null;

            try
            {
                // The border adds borderThickness pixels on every side. For example, a 500×300
                // image with a border of 10 becomes 520×320.
                int newWidth = source.PixelWidth + borderThickness * 2;
                int newHeight = source.PixelHeight + borderThickness * 2;

                // Get DPI scale from source
                double dpiScale = source.DpiX / 96.0;

                // Get source dimensions in device-independent units
                double sourceWidthInPoints = source.PixelWidth / dpiScale;
                double sourceHeightInPoints = source.PixelHeight / dpiScale;
                // Pixel values are divided by DpiX/96 to get DIPs, because drawing happens in
                // DIPs. At 200 DPI, a 10-pixel border is 4.8 DIPs. DpiX is used for both axes.
                double borderInPoints = borderThickness / dpiScale;

                // The result keeps the source's DPI, so the pixel sizes computed above match its
                // DIP-based drawing.
                RenderTargetBitmap result = new RenderTargetBitmap(newWidth, newHeight, source.DpiX, source.DpiY, System.Windows.Media.PixelFormats.Pbgra32);

                DrawingVisual visual = new DrawingVisual();
                using (DrawingContext context = visual.RenderOpen())
                {
                    // Draw blue border
                    System.Windows.Media.Pen bluePen = new System.Windows.Media.Pen(new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(68, 114, 196)), borderInPoints);
                    bluePen.Freeze();
                    // A stroke is centered on its rectangle's edge. Starting the rectangle half a
                    // border in makes the stroke cover exactly the outer band, and the white fill
                    // sits behind the image.
                    context.DrawRectangle(System.Windows.Media.Brushes.White, bluePen, new Rect(borderInPoints / 2, borderInPoints / 2, sourceWidthInPoints + borderInPoints, sourceHeightInPoints + borderInPoints));

                    // Draw source image inside border
                    context.DrawImage(source, new Rect(borderInPoints, borderInPoints, sourceWidthInPoints, sourceHeightInPoints));
                }
                result.Render(visual);

                return result;
            }
            catch (Exception)
            {
                // On failure the original bitmap comes back without a border, not null, so callers
                // still get an image. A null source, by contrast, gives null.
                return source; // Return original if border addition fails
            }
        }

        /// <summary>
        /// Resizes an image to fit PDF page dimensions while maintaining aspect ratio.
        /// DEPRECATED: Scaling is now handled during initial rendering for better quality.
        /// This method is kept for backward compatibility but should not be used.
        /// </summary>
        [Obsolete("Scaling is now handled during initial rendering for better quality. This method is kept for backward compatibility.")]
        private RenderTargetBitmap? ResizeImageToFitPDFPage(RenderTargetBitmap bmp, int maxWidth = 600, int maxHeight = 800)
        {
            if (bmp == null)
                return null;

            // Calculate scaling factor to fit within max dimensions
            double scaleX = (double)maxWidth / bmp.PixelWidth;
            // Both ratios are in pixels, and the smaller one keeps the aspect ratio. For example,
            // 1200×800 with the defaults gives min(0.5, 1.0) = 0.5.
            double scaleY = (double)maxHeight / bmp.PixelHeight;
            double scale = Math.Min(scaleX, scaleY);

            // Only resize if image is larger than max dimensions
            if (scale >= 1.0)
            {
                // This returns the same instance, not a copy, when the image already fits in both
                // directions.
                return bmp; // Image already fits, return as-is
            }

            // Calculate new dimensions
            int newWidth = (int)(bmp.PixelWidth * scale);
            // Truncation to int can shave up to one pixel. The 1200×800 example becomes 600×400.
            int newHeight = (int)(bmp.PixelHeight * scale);

            // Render scaled image
            RenderTargetBitmap result = new RenderTargetBitmap(newWidth, newHeight, 96.0, 96.0, System.Windows.Media.PixelFormats.Pbgra32);
            // The result is at 96 DPI, so DIPs equal pixels and the rectangle below fills it
            // exactly, whatever DPI the source had.
            DrawingVisual visual = new DrawingVisual();
            using (DrawingContext context = visual.RenderOpen())
            {
                // DrawImage scales the source by its DIP size into the target rectangle.
                context.DrawImage(bmp, new Rect(0, 0, newWidth, newHeight));
            }
            result.Render(visual);

            return result;
        }

        /// <summary>
        /// Converts a RenderTargetBitmap to a PDFImage.
        /// </summary>
        private PDFImage? ConvertToPDFImage(RenderTargetBitmap bitmap)
        {
            // A null bitmap, or any failure while encoding or loading, returns null, and the page
            // loop then skips the step's page.
            if (bitmap == null)
                return null;

            try
            {
                // Encode bitmap as PNG in memory
                PngBitmapEncoder encoder = new PngBitmapEncoder();
                // The bitmap is encoded as PNG into memory, so the image passes to the PDF library
                // as a lossless stream with no temporary file.
                encoder.Frames.Add(BitmapFrame.Create(bitmap));

                using (MemoryStream stream = new MemoryStream())
                {
                    encoder.Save(stream);
                    // Save leaves the stream positioned at its end. Rewinding it lets the PDFImage
                    // constructor read the PNG from its first byte.
                    stream.Position = 0;

                    return new PDFImage(stream);
                }
            }
            catch (Exception)
            {
                return null;
            }
        }



        #endregion
    }
}
