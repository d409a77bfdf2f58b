/*
 * Uploads a temporary file through AzureBlobService to the local development blob endpoint. A
 * separate BlobServiceClient reads it back to check the returned URL, the bytes, and the Database
 * and Server metadata. The blob is named by the company argument, a slash and the file name,
 * inside the sales-insight-reports container. The remaining tests check that a missing file and an
 * emptied connection string each stop the upload with an exception.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using SalesInsightUtilityExe.Services;
using Xunit;

namespace SalesInsightUtilityExe.Tests
{
    /// <summary>
    /// Uploads to Azurite, which tests/run.sh starts on 127.0.0.1:10000.
    /// </summary>
    public class AzureBlobServiceTests
    {
        [Fact]
        public async Task AReportLandsUnderItsCompanyWithTheSameBytes()
        {
            string filePath = Path.GetTempFileName();
            // A fresh GUID gives 16 bytes that differ on every run, so a blob left over from an
            // earlier run cannot pass the byte comparison.
            byte[] report = Guid.NewGuid().ToByteArray();
            File.WriteAllBytes(filePath, report);

            try
            {
                string url = await new AzureBlobService().UploadFileAsync(filePath, "DatabaseAnalysis_MetaViewer.pdf", "Contoso", "MetaViewer", "SQL01");

                // This client is built separately from the service, so the test checks the real
                // container and blob path written, not just the URL the service reports.
                var blob = new BlobServiceClient("UseDevelopmentStorage=true").GetBlobContainerClient("sales-insight-reports").GetBlobClient("Contoso/DatabaseAnalysis_MetaViewer.pdf");
                Assert.Equal(blob.Uri.ToString(), url);
                var download = await blob.DownloadContentAsync();
                Assert.Equal(report, download.Value.Content.ToArray());
                Assert.Equal("MetaViewer", download.Value.Details.Metadata["Database"]);
                Assert.Equal("SQL01", download.Value.Details.Metadata["Server"]);
            }
            finally
            {
                File.Delete(filePath);
            }
        }

        [Fact]
        public async Task AMissingReportIsNotUploaded()
        {
            // No file is created at this path, so the upload is expected to fail with
            // FileNotFoundException.
            await Assert.ThrowsAsync<FileNotFoundException>(() => new AzureBlobService().UploadFileAsync(Path.Combine(Path.GetTempPath(), "missing.pdf"), "missing.pdf", "Contoso", "MetaViewer", "SQL01"));
        }

        [Fact]
        public async Task AMissingConnectionStringStopsTheUpload()
        {
            string settingsPath = Path.Combine(AppContext.BaseDirectory, "appsettings.json");
            string settings = File.ReadAllText(settingsPath);
            string filePath = Path.GetTempFileName();

            try
            {
                // Removing the development connection string from the settings file copied beside
                // the test binaries leaves that setting empty, which the service is expected to
                // reject with InvalidOperationException.
                File.WriteAllText(settingsPath, settings.Replace("UseDevelopmentStorage=true", string.Empty));
                await Assert.ThrowsAsync<InvalidOperationException>(() => new AzureBlobService().UploadFileAsync(filePath, "report.pdf", "Contoso", "MetaViewer", "SQL01"));
            }
            finally
            {
                // The original text is restored in finally, so the emptied setting cannot reach
                // later tests even when the assertion fails.
                File.WriteAllText(settingsPath, settings);
                File.Delete(filePath);
            }
        }
    }
}
