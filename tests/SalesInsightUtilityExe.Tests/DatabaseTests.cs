/*
 * Runs the view model's private database and report methods, reached through reflection, against
 * two sample databases served by one shared SqlServerFixture. The report test calls the report
 * steps in order on one open connection. It then reads the PDF back with PdfPig to check page
 * text, page numbers and where the year labels sit. The other tests cover database validation,
 * friendly messages for failed connections, and how queries change with the version string passed
 * in, which decides whether columns that older schemas lack are read.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Microsoft.Data.SqlClient;
using SalesInsightUtilityExe.Models;
using SalesInsightUtilityExe.WFDiagram;
using UglyToad.PdfPig;
using Xunit;
using static SalesInsightUtilityExe.Tests.PrivateMethods;

namespace SalesInsightUtilityExe.Tests
{
    /// <summary>
    /// IClassFixture makes xUnit create one SqlServerFixture for all tests in this class and
    /// dispose it after the last one.
    /// </summary>
    public class DatabaseTests : IClassFixture<SqlServerFixture>
    {
        private readonly SqlServerFixture _sql;

        public DatabaseTests(SqlServerFixture sql)
        {
            _sql = sql;
        }

        [Fact]
        public async Task TheReportSummarizesTheDatabase()
        {
            using var viewModel = _sql.CreateViewModel("MetaViewer");
            using var connection = await _sql.OpenAsync(viewModel);
            // A GUID in the name gives each run its own file in the shared temp folder.
            string reportFilePath = Path.Combine(Path.GetTempPath(), $"DatabaseAnalysis_{Guid.NewGuid():N}.pdf");

            // AnalyzeSystemTask's steps, less the workflow details that render diagrams with WPF
            string dbVersion = await CallAsync<string>(viewModel, "GetDBVersionFromDatabase", connection);
            // The version string read from the database is passed on, so GetDatabaseInfo picks the
            // query that matches that schema.
            var databaseInfo = await CallAsync<DatabaseInfo>(viewModel, "GetDatabaseInfo", connection, dbVersion);
            // The checks below expect the pages in the order of these calls: title, bubbles,
            // active classifications, archive classifications, document counts, then counts by
            // date.
            await CallAsync(viewModel, "InitializePdfReport", reportFilePath);
            await CallAsync(viewModel, "GenerateTitlePage", connection, reportFilePath, databaseInfo);
            await CallAsync(viewModel, "GenerateBubblePage", connection, reportFilePath, databaseInfo);
            await CallAsync(viewModel, "GenerateActiveClassificationSummary", connection, reportFilePath);
            await CallAsync(viewModel, "GenerateArchiveClassificationSummary", connection, reportFilePath);
            await CallAsync(viewModel, "GenerateDocumentCountSummary", connection, reportFilePath);
            await CallAsync(viewModel, "GenerateDocumentCountByDateSummary", connection, reportFilePath);
            await CallAsync(viewModel, "FinalizePdfReport", reportFilePath);

            string[] pages;
            double[] yearX;
            using (var document = PdfDocument.Open(reportFilePath))
            {
                Assert.Equal("Database Analysis Report - MetaViewer", document.Information.Title);
                // Each page becomes one string of its words joined by single spaces, so the checks
                // match word sequences rather than layout.
                pages = document.GetPages().Select(page => string.Join(" ", page.GetWords().Select(word => word.Text))).ToArray();
                // GetPage is 1-based, so page 6 is the last page, the counts by date; words
                // starting with 20 are taken as year labels, and their centre X values are kept in
                // word order.
                yearX = document.GetPage(6).GetWords().Where(word => word.Text.StartsWith("20")).Select(word => word.BoundingBox.Centroid.X).ToArray();
            }
            // The file is deleted before the assertions, so a failing check does not leave it
            // behind.
            File.Delete(reportFilePath);

            Assert.Equal(6, pages.Length);
            // The expected date is formatted as MM/dd/yyyy from the clock when this assertion
            // runs.
            Assert.Equal($"Contoso Manufacturing MetaViewer Sales Insight Report Server: {_sql.Server} Database: MetaViewer {DateTime.Now:MM/dd/yyyy}", pages[0]);

            // Bubbles, row by row: product version, legacy users ENT/AD, user profiles, documents, oldest, newest,
            // then active and archive classifications with the recognized and unknown ones
            Assert.StartsWith("7.0 R23.0 2/1 4 Product Version Legacy Users User Profiles Enterprise/Windows", pages[1]);
            Assert.Contains("5 03/2019 11/2024 Documents Oldest Newest", pages[1]);
            Assert.Contains("2 1 1 Classifications Recognized Unknown Classifications Classifications", pages[1]);
            Assert.Contains("2 1 1 Legacy Archive Recognized Unknown Legacy Archive Legacy Archive", pages[1]);

            // Recognized first, each with its model, counts, dates and workflow complexity
            Assert.Contains("Complexity AP Invoices Yes 4 03/14/2019 11/30/2024 3 Legal Contracts No 1 02/02/2024 02/02/2024 0", pages[2]);
            Assert.Contains("Model Check Archive Yes Old Scans No", pages[3]);
            Assert.Contains("AP Invoices (1) Approve (2) 2 06/01/2021 07/15/2021 Scan (1) 1 03/14/2019 03/14/2019 Post (3) 1 11/30/2024 11/30/2024 "
                + "Legal Contracts (2) Review (1) 1 02/02/2024 02/02/2024", pages[4]);
            Assert.Contains("2019 2021 2024", pages[5]);

            // The years stand on a time axis: 2021 two years and 2024 five years after 2019
            Assert.Equal(2.0 / 5, (yearX[1] - yearX[0]) / (yearX[2] - yearX[0]), 2);

            // Page numbers on every page but the title page, which is matched whole above
            Assert.All(pages.Skip(1).Select((page, index) => (page, index)), x => Assert.EndsWith($" {x.index + 2}", x.page));
        }

        [Fact]
        public async Task OnlyADatabaseWithSystemAndDocClassIsAMetaViewerDatabase()
        {
            using var viewModel = _sql.CreateViewModel("MetaViewer");
            using (var connection = await _sql.OpenAsync(viewModel))
            {
                Assert.True(await CallAsync<bool>(viewModel, "ValidateMetaViewerDatabaseAsync", connection));
            }

            // The same view model is reused; changing SelectedDatabase before reopening points the
            // next connection at the other database.
            viewModel.SelectedDatabase = "Legacy";
            using (var connection = await _sql.OpenAsync(viewModel))
            {
                Assert.False(await CallAsync<bool>(viewModel, "ValidateMetaViewerDatabaseAsync", connection));
            }
        }

        [Fact]
        public async Task AFailedLoginOrAnUnknownDatabaseGetsAFriendlyMessage()
        {
            using var viewModel = _sql.CreateViewModel("MetaViewer", "wrong");
            // The wrong password makes OpenAsync throw SqlException, which GetFriendlyErrorMessage
            // turns into a readable message.
            var loginFailed = await Assert.ThrowsAsync<SqlException>(() => _sql.OpenAsync(viewModel));
            Assert.Equal("Login failed. Please verify your username and password.", Call(viewModel, "GetFriendlyErrorMessage", loginFailed));

            // Restoring the fixture password leaves the unknown database name as the only cause of
            // the second failure.
            viewModel.Password = SqlServerFixture.Password;
            viewModel.SelectedDatabase = "Nowhere";
            var unknownDatabase = await Assert.ThrowsAsync<SqlException>(() => _sql.OpenAsync(viewModel));
            Assert.Equal("Cannot open database 'Nowhere'. Please verify the database name.", Call(viewModel, "GetFriendlyErrorMessage", unknownDatabase));
        }

        [Fact]
        public async Task OlderSystemTablesAndMupUserProfileAreRead()
        {
            using var viewModel = _sql.CreateViewModel("Legacy");
            using var connection = await _sql.OpenAsync(viewModel);

            // The version stored in this database is 6.50, but the calls below pass 6.2, 6.50 and
            // 6.8 directly, so each version branch runs against the same tables.
            Assert.Equal("6.50", await CallAsync<string>(viewModel, "GetDBVersionFromDatabase", connection));

            var before63 = await CallAsync<DatabaseInfo>(viewModel, "GetDatabaseInfo", connection, "6.2");
            // Below 6.3 no application name is read, so it comes back as Unknown, and DBVersionEnh
            // stays empty.
            Assert.Equal(("Fabrikam", "Unknown", "", "6.2"), (before63.CompanyName, before63.ApplicationName, before63.DBVersionEnh, before63.DBVersion));

            var from63 = await CallAsync<DatabaseInfo>(viewModel, "GetDatabaseInfo", connection, "6.50");
            // From 6.3 on the application name is read, and the passed 6.50 comes back as 6.5.
            Assert.Equal(("Fabrikam", "MetaViewer ES", "", "6.5"), (from63.CompanyName, from63.ApplicationName, from63.DBVersionEnh, from63.DBVersion));

            // A 6.8 query asks for [DBVersionEnh], which this System table lacks
            var wrongVersion = await CallAsync<DatabaseInfo>(viewModel, "GetDatabaseInfo", connection, "6.8");
            // The failing query does not throw out of GetDatabaseInfo; it yields the default
            // company name instead.
            Assert.Equal("Unknown Company", wrongVersion.CompanyName);

            // The profile count is returned as text.
            Assert.Equal("2", await CallAsync<string>(viewModel, "GetUserProfileCount", connection));
        }

        [Fact]
        public async Task WorkflowStepsStartWithThePreWorkflowStepLeadingToTheNewStops()
        {
            using var viewModel = _sql.CreateViewModel("MetaViewer");
            using var connection = await _sql.OpenAsync(viewModel);

            // Classification 1 with version 7.0 selects the query that reads Icon and CondFail.
            var steps = await CallAsync<List<WorkflowStep>>(viewModel, "GetWorkflowStepsForClassification", connection, 1, "7.0");

            // A Pre-Workflow step with route number 0 is put ahead of stored steps 1 to 3 and
            // points to step 1 as a new stop.
            Assert.Equal(new[] { 0, 1, 2, 3 }, steps.Select(x => x.RouteNum));
            Assert.Equal(("Pre-Workflow", true, "1"), (steps[0].StepName, steps[0].NewStop, steps[0].NextStop));
            var approve = steps[2];
            // NextStop keeps the stored comma-separated route numbers as they are, here 3 then 1.
            Assert.Equal(("Approve", "3,1", "Amount > 1000", 3, "approve", false), (approve.StepName, approve.NextStop, approve.CondExpr, approve.CondFail, approve.Icon, approve.NewStop));
            Assert.Equal((6000, 3000, 1500, 1500), (approve.StartX, approve.StartY, approve.SizeX, approve.SizeY));

            // Before 6.5 there is no Icon nor CondFail
            var oldSteps = await CallAsync<List<WorkflowStep>>(viewModel, "GetWorkflowStepsForClassification", connection, 1, "6.4");
            Assert.Equal(("Default", 0), (oldSteps[2].Icon, oldSteps[2].CondFail));
        }

        [Fact]
        public async Task TasksAreThoseSelectedForTheWorkflowStep()
        {
            using var viewModel = _sql.CreateViewModel("MetaViewer");
            using var connection = await _sql.OpenAsync(viewModel);

            // The arguments are classification 1 and workflow step 2; only tasks whose source is
            // that step are returned.
            var tasks = await CallAsync<List<TaskTemplateInfo>>(viewModel, "GetTasksThatUseWorkflowStepAsSource", connection, 1, 2, "7.0");

            var task = Assert.Single(tasks);
            Assert.Equal(("Email", "Notify Approver", "Emails the approver.", 3, 1, "NotifyApprover", 0, 1, false),
                (task.TaskName, task.TaskTemplateName, task.TaskTemplateDescription, task.SuccessRouteStep, task.FailureRouteStep, task.Implementation, task.ImplementationType, task.Type, task.IsEnabled));

            // Up to 6.4 there is no [Enabled] column and every task is enabled
            var oldTasks = await CallAsync<List<TaskTemplateInfo>>(viewModel, "GetTasksThatUseWorkflowStepAsSource", connection, 1, 2, "6.4");
            Assert.True(Assert.Single(oldTasks).IsEnabled);

            // Step 1 is the source of no task, so the result is an empty list rather than null.
            Assert.Empty(await CallAsync<List<TaskTemplateInfo>>(viewModel, "GetTasksThatUseWorkflowStepAsSource", connection, 1, 1, "7.0"));
        }
    }
}
