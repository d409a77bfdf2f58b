/*
 * Creates two SQLite database files in a new temp folder from the SQL scripts copied under Data
 * beside the test binaries. It then starts a TdsServer that serves them to SqlClient with one
 * fixed SQL login. Tests get a view model preset to this server and open connections from its
 * properties. Dispose stops the server before deleting the folder.
 */
using System;
using System.IO;
using System.Threading.Tasks;
using Microsoft.Data.Sqlite;
using Microsoft.Data.SqlClient;
using SqlServerStub;

namespace SalesInsightUtilityExe.Tests
{
    /// <summary>
    /// Starts the SQL Server stand-in on 127.0.0.1 with the sample MetaViewer databases.
    /// </summary>
    public sealed class SqlServerFixture : IDisposable
    {
        public const string UserName = "sa";
        public const string Password = "Report#Tests1";

        /// <summary>
        /// Each fixture instance gets its own folder, so its databases are separate from any other
        /// instance.
        /// </summary>
        private readonly string _dataFolder = Directory.CreateTempSubdirectory("metaviewer-").FullName;
        private readonly TdsServer _server;

        public SqlServerFixture()
        {
            CreateDatabase("MetaViewer");
            CreateDatabase("Legacy");

            // Port 0 asks for any free port; Server reads the port actually used from _server.Port
            // after Start.
            _server = new TdsServer(new TdsServerSettings { Port = 0, DataFolder = _dataFolder, UserName = UserName, Password = Password });
            _server.Start();
        }

        /// <summary>
        /// A host and port joined by a comma is SqlClient's data source form for a specific TCP
        /// port.
        /// </summary>
        public string Server => $"127.0.0.1,{_server.Port}";

        /// <summary>
        /// A view model with the stand-in, the database and SQL Server Authentication chosen, as on page 1.
        /// </summary>
        public MainWindowViewModel CreateViewModel(string database, string password = Password)
        {
            var viewModel = new MainWindowViewModel();
            viewModel.SelectedDatabaseServer = Server;
            viewModel.SelectedDatabase = database;
            viewModel.SelectedAuthenticationType = "SQL Server Authentication";
            viewModel.Username = UserName;
            viewModel.Password = password;
            return viewModel;
        }

        /// <summary>
        /// Opens the view model's database with the connection string the program builds.
        /// </summary>
        public async Task<SqlConnection> OpenAsync(MainWindowViewModel viewModel)
        {
            // These properties mirror the program's connection string, with TrustServerCertificate
            // skipping certificate validation and a 15-second connect timeout.
            var connectionBuilder = new SqlConnectionStringBuilder
            {
                DataSource = viewModel.SelectedDatabaseServer,
                InitialCatalog = viewModel.SelectedDatabase,
                ConnectTimeout = 15,
                TrustServerCertificate = true,
                IntegratedSecurity = false,
                UserID = viewModel.Username,
                Password = viewModel.Password
            };

            var connection = new SqlConnection(connectionBuilder.ConnectionString);
            await connection.OpenAsync();
            return connection;
        }

        public void Dispose()
        {
            _server.Dispose();
            // Pooled SQLite connections can keep the database files open, so the pools are cleared
            // before the folder is deleted.
            SqliteConnection.ClearAllPools();
            Directory.Delete(_dataFolder, true);
        }

        private void CreateDatabase(string name)
        {
            using (var connection = new SqliteConnection($"Data Source={Path.Combine(_dataFolder, name + ".db")}"))
            using (var command = connection.CreateCommand())
            {
                connection.Open();
                // The whole script runs as one command, so it may hold several statements, such as
                // table creation and inserts.
                command.CommandText = File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Data", name + ".sql"));
                command.ExecuteNonQuery();
            }
        }
    }
}
