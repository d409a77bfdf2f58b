// Stand-in for SQL Server: a TDS server over SQLite for the utility's tests and tries.

using System;
using System.IO;
using System.Text.Json;
using System.Threading;

namespace SqlServerStub
{
    /// <summary>Runs the stand-in as a console program with the appsettings.json beside it.</summary>
    public static class Program
    {
        #region Entry Point

        /// <summary>Loads the settings, starts the server, prints its port and serves until Ctrl+C.</summary>
        public static void Main()
        {
            var options = new JsonSerializerOptions { ReadCommentHandling = JsonCommentHandling.Skip };
            string json = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "appsettings.json"));
            var settings = JsonSerializer.Deserialize<TdsServerSettings>(json, options);

            // A relative data folder lies beside the program, like the settings file
            settings.DataFolder = Path.GetFullPath(settings.DataFolder ?? "data", AppContext.BaseDirectory);
            Directory.CreateDirectory(settings.DataFolder);

            using (var stopped = new ManualResetEventSlim(false))
            using (var server = new TdsServer(settings))
            {
                Console.CancelKeyPress += (sender, e) =>
                {
                    e.Cancel = true;
                    stopped.Set();
                };
                server.Start();
                Console.WriteLine($"SQL Server stand-in listening on {settings.Host},{server.Port} over {settings.DataFolder}; Ctrl+C stops it.");
                stopped.Wait();
            }
        }

        #endregion
    }
}
