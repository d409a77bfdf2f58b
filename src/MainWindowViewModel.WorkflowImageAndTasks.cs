/*
 * Renders a workflow's steps as a diagram image for a PDF and looks up the task templates attached
 * to one workflow route step. The diagram path builds step view models from stored steps, lays out
 * an off-screen editor view on the WPF dispatcher thread, rasterises it at 200 DPI and hands the
 * bitmap to ConvertToPDFImage. The task path builds a query whose last column depends on the
 * database version, runs it with the class and route parameters, and maps each row by column
 * position into a TaskTemplateInfo. Both paths return null or an empty list instead of throwing
 * when something fails.
 */
using Microsoft.Win32;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;
using SalesInsightUtilityExe.Models;
using SalesInsightUtilityExe.WFDiagram;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace SalesInsightUtilityExe
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        /// <summary>
        /// Returns null when there are no steps, when drawing fails, or when ConvertToPDFImage
        /// returns null; otherwise returns the PDF image of the whole diagram, with typeId and
        /// className not read here.
        /// </summary>
        private async Task<PDFImage> GetDocumentWorkflowImage(int typeId, string className, List<WorkflowStep> workflowSteps, DatabaseInfo databaseInfo)
        {
            if (workflowSteps == null || workflowSteps.Count == 0)
            {
                return null;
            }

            // WPF visuals must be created and rendered on the dispatcher thread, so the work is
            // marshalled there with a synchronous Invoke while the awaiting caller waits on the
            // thread-pool task.
            return await Task.Run(() =>
            {
                try
                {
                    return Application.Current.Dispatcher.Invoke(() =>
                    {
                        //
                        // 1. Create the Workflow Diagram
                        // 2. Create an image from the workflow diagram.
                        // 3. Convert the image to a PDF image and return the result.
                        //
                        List<DWorkflowDesignerPieceStepViewModel> stepViewModels = new List<DWorkflowDesignerPieceStepViewModel>();
                        // A null databaseInfo throws here, inside the try, so the method returns
                        // null rather than failing.
                        bool isVersion7OrHigher = ParseDatabaseVersion(databaseInfo.DBVersion) >= new Version(7, 0);

                        for (int i = 0; i < workflowSteps.Count; i++)
                        {
                            // On databases at version 7.0 or later, steps with RouteNum 0 are left
                            // out of the diagram; on older databases every step is drawn.
                            if (workflowSteps[i].RouteNum != 0 || !isVersion7OrHigher)
                            {
                                var stepViewModel = new DWorkflowDesignerPieceStepViewModel(workflowSteps[i].TypeID);
                                stepViewModel.Icon = workflowSteps[i].Icon;
                                stepViewModel.StepName = workflowSteps[i].StepName;
                                stepViewModel.Migrate = "?";
                                stepViewModel.NewStop = workflowSteps[i].NewStop;
                                stepViewModel.NextStop = workflowSteps[i].NextStop;
                                stepViewModel.RouteNum = workflowSteps[i].RouteNum;

                                stepViewModel.SizeX = AdjustXtoPixels(workflowSteps[i].SizeX);
                                stepViewModel.SizeY = AdjustYtoPixels(workflowSteps[i].SizeY);
                                stepViewModel.StartX = AdjustXtoPixels(workflowSteps[i].StartX);
                                stepViewModel.StartY = AdjustYtoPixels(workflowSteps[i].StartY);

                                stepViewModel.TypeID = workflowSteps[i].TypeID;

                                stepViewModels.Add(stepViewModel);
                            }
                        }

                        var editorView = new DWorkflowEditorView();

                        var viewModel = new DWorkflowItemDesignerViewModel();
                        editorView.DataContext = viewModel;
                        viewModel.WorkflowSteps = new ObservableCollection<DWorkflowDesignerPieceStepViewModel>(stepViewModels);
                        viewModel.Refresh();

                        // The size comes from the refreshed view model, so WorkflowSteps must be
                        // assigned and Refresh called before these calls.
                        var imageWidth = viewModel.FindWidth();
                        var imageHeight = viewModel.FindHeight();

                        // Ensure minimum dimensions
                        if (imageWidth < 100)
                        {
                            imageWidth = 100;
                        }

                        if (imageHeight < 100)
                        {
                            imageHeight = 100;
                        }

                        // Calculate render dimensions for 200 DPI
                        var renderDpi = 200.0;
                        // Sizes are WPF device-independent units at 96 per inch, scaled to 200
                        // DPI; a 480 unit wide diagram gives 480 * 200 / 96 = 1000 pixels, and the
                        // 100 unit minimum gives 208 pixels after truncation.
                        int renderWidth = (int)(imageWidth * renderDpi / 96.0);
                        int renderHeight = (int)(imageHeight * renderDpi / 96.0);

                        // The editor view is never placed in a window, so without an explicit
                        // Measure, Arrange and UpdateLayout it would have no layout and render
                        // blank.
                        editorView.Width = imageWidth;
                        editorView.Height = imageHeight;

                        var size = new Size(imageWidth, imageHeight);

                        // Force layout update before rendering
                        editorView.Measure(size);
                        editorView.Arrange(new Rect(size));
                        editorView.UpdateLayout();

                        // Create RenderTargetBitmap at 200 DPI
                        var bitmap = new RenderTargetBitmap(
                            renderWidth, renderHeight,         // Actual pixel dimensions
                            renderDpi, renderDpi,              // DPI settings
                            PixelFormats.Pbgra32);             // Standard pixel format

                        // The view is painted through a VisualBrush onto a rectangle in 96-DPI
                        // units; because the bitmap is 200 DPI, that rectangle fills the full
                        // renderWidth by renderHeight pixel area.
                        DrawingVisual drawingVisual = new DrawingVisual();
                        using (DrawingContext dc = drawingVisual.RenderOpen())
                        {
                            VisualBrush vb = new VisualBrush(editorView);
                            dc.DrawRectangle(vb, null, new Rect(new Point(0, 0),
                                new Point(imageWidth, imageHeight)));
                        }
                        bitmap.Render(drawingVisual);

                        return ConvertToPDFImage(bitmap);
                    });
                }
                catch (Exception)
                {
                    // Any exception raised inside the dispatcher delegate is rethrown by Invoke
                    // and ends up here as a null result.
                    return null;
                }
            });
        }
        /// <summary>
        /// Reads every task template whose route step matches routeNum for the class, returning an
        /// empty or partly filled list if the query or a row read throws, since both catch blocks
        /// discard the error.
        /// </summary>
        private async Task<List<TaskTemplateInfo>> GetTasksThatUseWorkflowStepAsSource(Microsoft.Data.SqlClient.SqlConnection connection, int classId, int routeNum, string dbVersion)
        {
            List<TaskTemplateInfo> tasksInfos = new List<TaskTemplateInfo>();

            try
            {
                string query = GetTaskTemplateQueryForVersion(dbVersion);

                using (var command = new Microsoft.Data.SqlClient.SqlCommand(query, connection))
                {
                    // Values go in as parameters rather than being formatted into the SQL text,
                    // matching the @ClassId and @RouteNum placeholders in the query.
                    command.Parameters.AddWithValue("@ClassId", classId);
                    command.Parameters.AddWithValue("@RouteNum", routeNum);

                    using (var reader = await command.ExecuteReaderAsync())
                    {
                        while (await reader.ReadAsync())
                        {
                            // Columns are read by position, so the mapping depends on the SELECT
                            // order in GetTaskTemplateQueryForVersion; the LEFT JOIN can leave the
                            // Task columns null, which become 0 or an empty string here, and
                            // column 14 counts as enabled only when it equals -1.
                            var taskTemplate = new TaskTemplateInfo
                            {
                                TaskId = reader.IsDBNull(0) ? 0 : reader.GetInt32(0),
                                TaskName = reader.IsDBNull(1) ? string.Empty : reader.GetString(1),
                                TaskDescription = reader.IsDBNull(2) ? string.Empty : reader.GetString(2),
                                TaskTemplateId = reader.IsDBNull(3) ? 0 : reader.GetInt32(3),
                                TaskTemplateName = reader.IsDBNull(4) ? string.Empty : reader.GetString(4),
                                TaskTemplateDescription = reader.IsDBNull(5) ? string.Empty : reader.GetString(5),
                                ClassId = reader.IsDBNull(6) ? 0 : reader.GetInt32(6),
                                RouteStep = reader.IsDBNull(7) ? 0 : reader.GetInt32(7),
                                SuccessRouteStep = reader.IsDBNull(8) ? 0 : reader.GetInt32(8),
                                FailureRouteStep = reader.IsDBNull(9) ? 0 : reader.GetInt32(9),
                                Implementation = reader.IsDBNull(10) ? string.Empty : reader.GetString(10),
                                ImplementationType = reader.IsDBNull(11) ? 0 : reader.GetInt32(11),
                                InputParameters = reader.IsDBNull(12) ? string.Empty : reader.GetString(12),
                                Type = reader.IsDBNull(13) ? 0 : reader.GetInt32(13),
                                IsEnabled = !reader.IsDBNull(14) && reader.GetInt32(14) == -1
                            };

                            tasksInfos.Add(taskTemplate);
                        }
                    }
                }
            }
            catch (Microsoft.Data.SqlClient.SqlException)
            {
            }
            catch (Exception)
            {
            }

            // Connection ownership stays with the caller; only the command and reader are disposed
            // here.
            return tasksInfos;
        }

        /// <summary>
        /// Chooses the text for column 14, the enabled flag, based on the parsed database version.
        /// </summary>
        private string GetTaskTemplateQueryForVersion(string dbVersion)
        {
            var version = ParseDatabaseVersion(dbVersion);
            // The SELECT order must stay in step with the ordinals read in
            // GetTaskTemplateQueryForVersion's caller, and any literal brace added to this text
            // would break string.Format.
            var baseQuery = @"
                    SELECT 
                        [Task].[TaskID] as 'TaskId',
                        [Task].[TaskName] as 'Task Name',
                        [Task].[Descr] as 'Task Description',
                        [TaskTemp].[TaskID] as 'Template TaskID',
                        [TaskTemp].[TempName] as 'Template Name',
                        [TaskTemp].[Descr] as 'Template Description',
                        [TypeID] as 'ClassId',
                        [RouteStep],
                        [SRouteStep],
                        [FRouteStep],
                        [Implmt],
                        [ImplType],
                        [InputParams],
                        [Type],
                        {0}
                    FROM 
                        [TaskTemp] LEFT JOIN [Task] ON [TaskTemp].[TaskID] = [Task].[TaskID] 
                    WHERE [DocSelect] = 1
                        AND [TypeID] = @ClassId
                        AND [RouteStep] = @RouteNum";

            // At version 6.4 or below the query selects the constant -1, so every returned
            // template reads as enabled; newer versions select the real Enabled column.
            if (version <= new Version(6, 4))
            {
                return string.Format(baseQuery, "-1");
            }
            else
            {
                return string.Format(baseQuery, "[Enabled]");
            }
        }
    }
}
