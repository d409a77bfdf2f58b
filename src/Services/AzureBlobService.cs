/*
 * Uploads a local report file to a blob container. Each upload rereads appsettings.json beside the
 * executable to get the connection string and container name, and creates the container if it does
 * not exist. The file is then written under a company-name/file-name path, with the database and
 * server stored as blob metadata. Missing settings and rejected connection strings surface as
 * InvalidOperationException.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using Azure.Storage.Blobs;
using Azure.Storage.Blobs.Models;

namespace SalesInsightUtilityExe.Services
{
    /// <summary>
    /// AzureBlobService uploads the generated reports to Azure Blob Storage.
    ///
    /// Its connection string and container are read from appsettings.json beside the program.
    /// </summary>
    public class AzureBlobService
    {
        private const string SettingsFileName = "appsettings.json";

        /// <summary>
        /// Uploads a report, filed under the company's name.
        /// </summary>
        /// <returns>URL of the uploaded blob</returns>
        public async Task<string> UploadFileAsync(string filePath, string fileName, string companyName, string database, string server)
        {
            // Checked first, so a missing file fails before settings are read or any network call
            // is made.
            if (!File.Exists(filePath))
            {
                throw new FileNotFoundException("The report file could not be found.", filePath);
            }

            var containerClient = CreateContainerClient();
            // Lets the first upload work against a new container; an existing container is left as
            // it is.
            await containerClient.CreateIfNotExistsAsync();

            // A company name of North and a file name of r.pdf give the blob name North/r.pdf, so
            // the slash groups each company's reports under one prefix.
            var blobClient = containerClient.GetBlobClient($"{companyName}/{fileName}");
            using (var stream = File.OpenRead(filePath))
            {
                await blobClient.UploadAsync(stream, new BlobUploadOptions
                {
                    Metadata = new Dictionary<string, string>
                    {
                        { "Database", database },
                        { "Server", server }
                    }
                });
            }

            return blobClient.Uri.ToString();
        }

        private BlobContainerClient CreateContainerClient()
        {
            string settingsPath = Path.Combine(AppContext.BaseDirectory, SettingsFileName);
            string connectionString = null;
            string containerName = null;

            if (File.Exists(settingsPath))
            {
                using (var settings = JsonDocument.Parse(File.ReadAllText(settingsPath)))
                {
                    if (settings.RootElement.TryGetProperty("AzureBlobStorage", out var blobSettings))
                    {
                        // Either key may be absent; its null then falls through to the blank check
                        // below.
                        connectionString = blobSettings.TryGetProperty("ConnectionString", out var value) ? value.GetString() : null;
                        containerName = blobSettings.TryGetProperty("ContainerName", out value) ? value.GetString() : null;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(connectionString) || string.IsNullOrWhiteSpace(containerName))
            {
                throw new InvalidOperationException($"The Azure Blob Storage connection string or container is missing from {SettingsFileName}.");
            }

            try
            {
                // The constructor parses the connection string, so a malformed one fails here and
                // is rethrown with a message naming the settings file.
                return new BlobContainerClient(connectionString, containerName);
            }
            catch (Exception ex) when (ex is FormatException || ex is ArgumentException)
            {
                throw new InvalidOperationException($"The Azure Blob Storage connection string in {SettingsFileName} is not valid.", ex);
            }
        }
    }
}
