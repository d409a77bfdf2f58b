/*
 * Drives a WPF wizard window. It collects a SQL Server connection, checks that the chosen database
 * has the expected schema, and then builds a PDF analysis report, saves it to the user's Documents
 * folder and uploads it. The window starts on a loading overlay, and InitializeWithDiscoveredData
 * fills the server and database lists. The selection and credential setters re-evaluate the
 * commands whenever their values change. The Go command tests the connection first and, only on
 * success, switches pages and runs AnalyzeSystemTask, which builds _currentPdfDocument step by
 * step over one open connection. Progress, busy flags and the generated path are bound properties
 * that enable or disable the Finish and Open Document commands.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Net.Http;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using Microsoft.Data.SqlClient;
using O2S.Components.PDF4NET;
using O2S.Components.PDF4NET.Graphics;
using SalesInsightUtilityExe.Services;
using SalesInsightUtilityExe.Models;
using System.Text.Json;

namespace SalesInsightUtilityExe
{
    public partial class MainWindowViewModel : ViewModelBase, IDisposable
    {
        private ObservableCollection<string> _sqlServerNames;
        private ObservableCollection<string> _databaseNames;
        private ObservableCollection<string> _authenticationTypes;
        private bool _isDiscovering;
        private bool _isDiscoveringDatabases;
        private string _selectedDatabaseServer;
        private string _selectedDatabase;
        private string _selectedAuthenticationType;
        private string _username;
        private string _password;
        private bool _isUsernamePasswordEnabled;
        private bool _isPage1Visible;
        private double _progressValue;
        private bool _isProcessing;
        private string _generatedReportPath;
        private bool _isReportGenerated;
        /// <summary>
        /// In-memory report shared by every report step: InitializePdfReport replaces it at the
        /// start of each run, the page generators add to it, and FinalizePdfReport numbers its
        /// pages and saves it to disk.
        /// </summary>
        private PDFFixedDocument _currentPdfDocument;
        private bool _isLoading;
        private string _loadingMessage;
        private bool _isPage2Visible;
        private readonly AzureBlobService _azureBlobService;
        private bool _disposed;
        private List<(int, string)> _activeClassifications;
        private List<(int, string)> _archiveClassifications;
        private int bubbleTextSpacing = 25;

        /// <summary>
        /// Collections and commands are created before any property with a side effect is assigned.
        /// The SelectedAuthenticationType setter casts GoCommand and re-queries it, which would
        /// throw on a null command if the order were reversed.
        /// </summary>
        public MainWindowViewModel()
        {
            _azureBlobService = new AzureBlobService();

            // Initialize collections
            SqlServerNames = new ObservableCollection<string>();
            DatabaseNames = new ObservableCollection<string>();
            AuthenticationTypes = new ObservableCollection<string>
            {
                "Windows Authentication",
                "SQL Server Authentication"
            };

            // Initialize commands
            DiscoverCommand = new RelayCommand(async () => await DiscoverSqlServersAsync(), () => !IsDiscovering);
            // Database discovery needs a chosen server and is blocked while a discovery is
            // running; the SelectedDatabaseServer and IsDiscoveringDatabases setters raise the
            // requery for it.
            DiscoverDatabaseCommand = new RelayCommand(async () => await DiscoverDatabasesAsync(), () => !IsDiscoveringDatabases && !string.IsNullOrWhiteSpace(SelectedDatabaseServer));
            GoCommand = new SimpleRelayCommand(() => ExecuteGoCommand(), () => CanExecuteGoCommand());
            FinishCommand = new SimpleRelayCommand(() => ExecuteFinishCommand(), () => !IsProcessing);
            // Open Document becomes available only after a run has both flagged the report as
            // generated and stored its path.
            OpenDocumentCommand = new SimpleRelayCommand(() => ExecuteOpenDocumentCommand(), () => IsReportGenerated && !string.IsNullOrEmpty(GeneratedReportPath));

            // Initialize default values
            SelectedAuthenticationType = "Windows Authentication";
            // Shows the current Windows account in DOMAIN\name form, the same value
            // UpdateAuthenticationUI writes for Windows Authentication.
            Username = Environment.UserDomainName + "\\" + Environment.UserName;

            // Initialize loading state - show loading overlay, hide everything else
            IsLoading = true;
            // Both pages stay hidden while IsLoading shows the overlay with the message set below.
            IsPage1Visible = false;
            IsPage2Visible = false;
            LoadingMessage = "MetaViewer Sales Insight Utility\n\nPlease wait...";

            // Initialize progress values
            ProgressValue = 0;
            IsReportGenerated = false;
        }

        /// <summary>
        /// Fills the lists from a discovery done by the caller. The server is selected before the
        /// databases are added because the SelectedDatabaseServer setter clears DatabaseNames and
        /// nulls SelectedDatabase when the server changes, and the reverse order would wipe the new
        /// list. Clearing and then re-adding keeps the same collection instances, so bindings see
        /// item events instead of a replaced collection. A null list argument throws in its
        /// foreach.
        /// </summary>
        public void InitializeWithDiscoveredData(List<string> servers, List<string> databases, string selectedServer, string selectedDatabase)
        {
            // Populate server list
            SqlServerNames.Clear();
            foreach (var server in servers)
            {
                SqlServerNames.Add(server);
            }

            // Set selected server
            SelectedDatabaseServer = selectedServer;

            // Populate database list
            DatabaseNames.Clear();
            foreach (var database in databases)
            {
                DatabaseNames.Add(database);
            }

            // Set selected database
            SelectedDatabase = selectedDatabase;
        }

        public ObservableCollection<string> SqlServerNames
        {
            get => _sqlServerNames;
            set => SetProperty(ref _sqlServerNames, value);
        }

        public ObservableCollection<string> DatabaseNames
        {
            get => _databaseNames;
            set => SetProperty(ref _databaseNames, value);
        }

        public ObservableCollection<string> AuthenticationTypes
        {
            get => _authenticationTypes;
            set => SetProperty(ref _authenticationTypes, value);
        }

        /// <summary>
        /// Switching the mode resets both credential fields through UpdateAuthenticationUI and then
        /// re-checks whether Go can run.
        /// </summary>
        public string SelectedAuthenticationType
        {
            get => _selectedAuthenticationType;
            set
            {
                if (SetProperty(ref _selectedAuthenticationType, value))
                {
                    UpdateAuthenticationUI();
                    ((SimpleRelayCommand)GoCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Each edit re-evaluates CanExecuteGoCommand, which needs both credential fields non-empty
        /// under SQL Server Authentication.
        /// </summary>
        public string Username
        {
            get => _username;
            set
            {
                if (SetProperty(ref _username, value))
                {
                    ((SimpleRelayCommand)GoCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public string Password
        {
            get => _password;
            set
            {
                if (SetProperty(ref _password, value))
                {
                    ((SimpleRelayCommand)GoCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsUsernamePasswordEnabled
        {
            get => _isUsernamePasswordEnabled;
            set => SetProperty(ref _isUsernamePasswordEnabled, value);
        }

        /// <summary>
        /// A new server invalidates the old database list. The list is emptied and the selection is
        /// nulled, which itself requeries Go, and then both dependent commands are re-checked. The
        /// null-conditional covers the case where this setter runs before DatabaseNames is
        /// assigned.
        /// </summary>
        public string SelectedDatabaseServer
        {
            get => _selectedDatabaseServer;
            set
            {
                if (SetProperty(ref _selectedDatabaseServer, value))
                {
                    DatabaseNames?.Clear();
                    SelectedDatabase = null;
                    ((RelayCommand)DiscoverDatabaseCommand).RaiseCanExecuteChanged();
                    ((SimpleRelayCommand)GoCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public string SelectedDatabase
        {
            get => _selectedDatabase;
            set
            {
                if (SetProperty(ref _selectedDatabase, value))
                {
                    ((SimpleRelayCommand)GoCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsPage1Visible
        {
            get => _isPage1Visible;
            set => SetProperty(ref _isPage1Visible, value);
        }

        public bool IsPage2Visible
        {
            get => _isPage2Visible;
            set => SetProperty(ref _isPage2Visible, value);
        }

        public double ProgressValue
        {
            get => _progressValue;
            set => SetProperty(ref _progressValue, value);
        }

        /// <summary>
        /// Finish is disabled while a report run is in progress; the finally block in
        /// AnalyzeSystemTask clears this flag on every outcome.
        /// </summary>
        public bool IsProcessing
        {
            get => _isProcessing;
            set
            {
                if (SetProperty(ref _isProcessing, value))
                {
                    ((SimpleRelayCommand)FinishCommand).RaiseCanExecuteChanged();
                }
            }
        }

        /// <summary>
        /// Open Document needs both this path and IsReportGenerated, so a change to either
        /// re-checks it.
        /// </summary>
        public string GeneratedReportPath
        {
            get => _generatedReportPath;
            set
            {
                if (SetProperty(ref _generatedReportPath, value))
                {
                    ((SimpleRelayCommand)OpenDocumentCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsReportGenerated
        {
            get => _isReportGenerated;
            set
            {
                if (SetProperty(ref _isReportGenerated, value))
                {
                    ((SimpleRelayCommand)OpenDocumentCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsDiscovering
        {
            get => _isDiscovering;
            set
            {
                if (SetProperty(ref _isDiscovering, value))
                {
                    ((RelayCommand)DiscoverCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsDiscoveringDatabases
        {
            get => _isDiscoveringDatabases;
            set
            {
                if (SetProperty(ref _isDiscoveringDatabases, value))
                {
                    ((RelayCommand)DiscoverDatabaseCommand).RaiseCanExecuteChanged();
                }
            }
        }

        public bool IsLoading
        {
            get => _isLoading;
            set => SetProperty(ref _isLoading, value);
        }

        public string LoadingMessage
        {
            get => _loadingMessage;
            set => SetProperty(ref _loadingMessage, value);
        }

        public ICommand DiscoverCommand { get; }
        public ICommand DiscoverDatabaseCommand { get; }
        public ICommand GoCommand { get; }
        public ICommand FinishCommand { get; }
        public ICommand OpenDocumentCommand { get; }

        /// <summary>
        /// Windows Authentication shows the signed-in account and locks the fields, while any other
        /// value unlocks them and blanks both. Each assignment goes through a setter, so Go is
        /// re-evaluated for every value that actually changes.
        /// </summary>
        private void UpdateAuthenticationUI()
        {
            if (SelectedAuthenticationType == "Windows Authentication")
            {
                IsUsernamePasswordEnabled = false;
                Username = Environment.UserDomainName + "\\" + Environment.UserName;
                Password = string.Empty;
            }
            else
            {
                IsUsernamePasswordEnabled = true;
                Username = string.Empty;
                Password = string.Empty;
            }
        }

        /// <summary>
        /// Go needs a server and a database, and Windows Authentication then suffices. Otherwise
        /// the type must equal the SQL Server string exactly, with a non-empty user and password.
        /// For example, SQL mode with user "sa" and an empty password returns false, and so does
        /// any unexpected type string.
        /// </summary>
        private bool CanExecuteGoCommand()
        {
            if (string.IsNullOrEmpty(SelectedDatabaseServer) || string.IsNullOrEmpty(SelectedDatabase))
            {
                return false;
            }

            if (SelectedAuthenticationType == "Windows Authentication")
            {
                return true;
            }

            return SelectedAuthenticationType == "SQL Server Authentication" && 
                   !string.IsNullOrEmpty(Username) && 
                   !string.IsNullOrEmpty(Password);
        }

        /// <summary>
        /// Runs as the command handler. Because the steps are awaited in sequence, the pages switch
        /// only after the connection test returns true. Clearing the previous report flag and path
        /// disables Open Document for the length of the new run.
        /// </summary>
        private async void ExecuteGoCommand()
        {
            // First validate the database connection
            bool connectionValid = await TestDatabaseConnectionAsync();
            
            if (!connectionValid)
            {
                return; // Don't proceed if connection test failed
            }

            // Connection successful - proceed with generating report
            IsPage1Visible = false;
            IsPage2Visible = true;
            IsReportGenerated = false;
            GeneratedReportPath = null;
            await AnalyzeSystemTask();
        }

        /// <summary>
        /// Opens a short-lived connection with the report's settings but a 15-second timeout, runs
        /// a trivial query and then checks the schema. Every exit turns the overlay off before
        /// returning. A schema mismatch, a SqlException or any other exception shows a message box
        /// and returns false, so the caller sees true only when all checks passed.
        /// </summary>
        private async Task<bool> TestDatabaseConnectionAsync()
        {
            try
            {
                IsLoading = true;
                LoadingMessage = "Testing database connection...\n\nPlease wait...";

                // Build connection string
                var connectionBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = SelectedDatabaseServer,
                    InitialCatalog = SelectedDatabase,
                    ConnectTimeout = 15, // 15 seconds timeout for connection test
                    TrustServerCertificate = true
                };

                // Integrated security connects as the process's Windows identity, so the displayed
                // Username is not sent; only SQL mode passes the typed credentials.
                if (SelectedAuthenticationType == "Windows Authentication")
                {
                    connectionBuilder.IntegratedSecurity = true;
                }
                else
                {
                    connectionBuilder.IntegratedSecurity = false;
                    connectionBuilder.UserID = Username;
                    connectionBuilder.Password = Password;
                }

                // Test connection by opening it and running a simple query
                using (var connection = new SqlConnection(connectionBuilder.ConnectionString))
                {
                    // Login, network and timeout failures surface here as SqlException, and the
                    // catch below translates them through GetFriendlyErrorMessage.
                    await connection.OpenAsync();
                    
                    // Run a simple query to verify the database is accessible
                    using (var command = new SqlCommand("SELECT 1", connection))
                    {
                        await command.ExecuteScalarAsync();
                    }

                    // Check if the database is a MetaViewer database by verifying existence of "System" and "DocClass" tables
                    bool isMetaViewerDatabase = await ValidateMetaViewerDatabaseAsync(connection);
                    
                    // The overlay is cleared before the warning so the message box is not shown
                    // over the loading screen.
                    if (!isMetaViewerDatabase)
                    {
                        IsLoading = false;
                        LoadingMessage = string.Empty;
                        
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(
                                "The selected database is not a recognized MetaViewer Enterprise database. Please try again.",
                                "Invalid Database",
                                MessageBoxButton.OK,
                                MessageBoxImage.Warning);
                        });
                        
                        return false;
                    }
                }

                IsLoading = false;
                LoadingMessage = string.Empty;
                return true;
            }
            catch (SqlException sqlEx)
            {
                IsLoading = false;
                LoadingMessage = string.Empty;

                // Codes that have no entry fall back to the raw number and message.
                string errorMessage = GetFriendlyErrorMessage(sqlEx);
                
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        $"Failed to connect to database.\n\n{errorMessage}\n\nServer: {SelectedDatabaseServer}\nDatabase: {SelectedDatabase}\nAuthentication: {SelectedAuthenticationType}",
                        "Connection Test Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                });

                return false;
            }
            catch (Exception ex)
            {
                IsLoading = false;
                LoadingMessage = string.Empty;

                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        $"Failed to connect to database.\n\nError: {ex.Message}\n\nServer: {SelectedDatabaseServer}\nDatabase: {SelectedDatabase}\nAuthentication: {SelectedAuthenticationType}",
                        "Connection Test Failed",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                });

                return false;
            }
        }

        /// <summary>
        /// Requires three things in order and stops at the first failure: a table named System, a
        /// table named DocClass, and a non-blank DBVersion value in System. The INFORMATION_SCHEMA
        /// lookups match by table name in any schema. Any query error, such as missing permissions,
        /// gives false instead of being thrown.
        /// </summary>
        private async Task<bool> ValidateMetaViewerDatabaseAsync(SqlConnection connection)
        {
            try
            {
                // Check if "System" table exists
                bool systemTableExists = false;
                using (var command = new SqlCommand(@"
                    SELECT COUNT(*) 
                    FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_NAME = 'System'", connection))
                {
                    var result = await command.ExecuteScalarAsync();
                    // COUNT(*) always returns one row, so the count decides; Convert unboxes the
                    // int result.
                    systemTableExists = result != null && Convert.ToInt32(result) > 0;
                }

                if (!systemTableExists)
                {
                    return false; // System table not found
                }

                // Check if "DocClass" table exists
                bool docClassTableExists = false;
                using (var command = new SqlCommand(@"
                    SELECT COUNT(*) 
                    FROM INFORMATION_SCHEMA.TABLES 
                    WHERE TABLE_NAME = 'DocClass'", connection))
                {
                    var result = await command.ExecuteScalarAsync();
                    docClassTableExists = result != null && Convert.ToInt32(result) > 0;
                }

                if (!docClassTableExists)
                {
                    return false; // DocClass table not found
                }

                // Check if [MetaViewer].[DBO].[System].[DBVersion] is not NULL
                bool dbVersionExists = false;
                // ExecuteScalarAsync returns the first column of the first row, or null when no
                // row has a non-null DBVersion. A value that is only whitespace also fails after
                // Trim.
                using (var command = new SqlCommand(@"SELECT [DBVersion] FROM [System] WHERE [DBVersion] IS NOT NULL", connection))
                {
                    var result = await command.ExecuteScalarAsync();
                    if (result != null && result != DBNull.Value)
                    {
                        string versionString = result.ToString()?.Trim();
                        dbVersionExists = !string.IsNullOrEmpty(versionString);
                    }
                }

                if (!dbVersionExists)
                {
                    return false; // DBVersion is NULL or missing
                }

                return true; // Database has the required tables (System and DocClass) and DBVersion
            }
            catch (SqlException)
            {
                // If there's an error querying (e.g., permissions), assume it's not a valid MetaViewer database
                return false;
            }
            catch (Exception)
            {
                // Any other error, assume it's not a valid MetaViewer database
                return false;
            }
        }

        /// <summary>
        /// Maps SqlException.Number to guidance for the user. The login-failure text depends on the
        /// mode selected when the error is shown, so a wrong password in SQL mode (18456) gives the
        /// username/password message.
        /// </summary>
        private string GetFriendlyErrorMessage(SqlException sqlEx)
        {
            switch (sqlEx.Number)
            {
                case -2: // Timeout
                case -1:
                    return "Connection timeout. Please verify the server name and ensure the server is running.";

                case 2: // Server not found or not accessible
                case 53: // Network path not found
                    return "Network error. Please verify the server name and network connectivity.";

                case 4060: // Cannot open database
                    return $"Cannot open database '{SelectedDatabase}'. Please verify the database name.";

                case 18456: // Login failed
                    if (SelectedAuthenticationType == "SQL Server Authentication")
                    {
                        return "Login failed. Please verify your username and password.";
                    }
                    else
                    {
                        return "Windows Authentication failed. Please ensure you have access to this server.";
                    }

                case 1326: // Login from untrusted domain
                    return "Login failed from untrusted domain. Please use SQL Server Authentication or contact your administrator.";

                default:
                    return $"SQL Error {sqlEx.Number}: {sqlEx.Message}";
            }
        }

        /// <summary>
        /// Ends the whole WPF application, not just this window.
        /// </summary>
        private void ExecuteFinishCommand()
        {
            Application.Current.Shutdown();
        }

        /// <summary>
        /// Checks the file on disk again because it may have been moved or deleted after
        /// generation. UseShellExecute lets the operating system open the PDF with its associated
        /// viewer instead of starting it as a program. Any launch error is shown in a message box
        /// instead of being thrown.
        /// </summary>
        private void ExecuteOpenDocumentCommand()
        {
            try
            {
                if (!string.IsNullOrEmpty(GeneratedReportPath) && System.IO.File.Exists(GeneratedReportPath))
                {
                    // Open the PDF file with the default PDF viewer
                    System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo
                    {
                        FileName = GeneratedReportPath,
                        UseShellExecute = true
                    });
                }
                else
                {
                    MessageBox.Show(
                        "The report file could not be found.",
                        "File Not Found",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(
                    "Error opening document:\n" + ex.Message,
                    "Error Opening Document",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs the report pipeline over one open connection, in a fixed order. The document must
        /// exist before any generator adds pages to _currentPdfDocument. The title page comes first
        /// because FinalizePdfReport leaves page index 0 unnumbered. The file is saved in
        /// FinalizePdfReport, and only the saved file is uploaded. Each short delay after a
        /// progress step returns control to the dispatcher so the new value is drawn.
        /// </summary>
        private async Task AnalyzeSystemTask()
        {
            IsProcessing = true;
            ProgressValue = 0;
            string reportFilePath = string.Empty;
            string azureBlobUrl = string.Empty;

            try
            {
                // Initialize report
                string documentsPath = Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments);
                // For example, database "Sales" gives DatabaseAnalysis_Sales_ followed by a
                // yyyyMMdd_HHmmss local timestamp. A second run in the same second would produce
                // the same name.
                string fileName = $"DatabaseAnalysis_{SelectedDatabase}_{DateTime.Now:yyyyMMdd_HHmmss}.pdf";
                reportFilePath = System.IO.Path.Combine(documentsPath, fileName);
                
                ProgressValue = 5;
                await Task.Delay(200);

                // Connect to database and retrieve DBVersion
                var connectionBuilder = new SqlConnectionStringBuilder
                {
                    DataSource = SelectedDatabaseServer,
                    InitialCatalog = SelectedDatabase,
                    ConnectTimeout = 30,
                    TrustServerCertificate = true
                };

                // The same authentication rule as the connection test, with a longer 30-second
                // timeout for the report queries.
                if (SelectedAuthenticationType == "Windows Authentication")
                {
                    connectionBuilder.IntegratedSecurity = true;
                }
                else
                {
                    connectionBuilder.IntegratedSecurity = false;
                    connectionBuilder.UserID = Username;
                    connectionBuilder.Password = Password;
                }

                // The connection stays open for every report step and is disposed after success or
                // after either inner catch.
                using (var connection = new SqlConnection(connectionBuilder.ConnectionString))
                {
                    try
                    {
                        await connection.OpenAsync();
                        ProgressValue = 10;
                        await Task.Delay(200);

                        // DBVersion is read first and passed to GetDatabaseInfo. The resulting
                        // info object feeds the title, bubble and workflow pages and supplies the
                        // company name for the upload.
                        string dbVersion = await GetDBVersionFromDatabase(connection);
                        ProgressValue = 12;
                        await Task.Delay(200);

                        var databaseInfo = await GetDatabaseInfo(connection, dbVersion);
                        ProgressValue = 15;
                        await Task.Delay(200);

                        await InitializePdfReport(reportFilePath);
                        
                        await GenerateTitlePage(connection, reportFilePath, databaseInfo);
                        ProgressValue = 30;
                        await Task.Delay(200);

                        await GenerateBubblePage(connection, reportFilePath, databaseInfo);
                        ProgressValue = 37;
                        await Task.Delay(200);

                        await GenerateActiveClassificationSummary(connection, reportFilePath);
                        ProgressValue = 45;
                        await Task.Delay(200);

                        await GenerateArchiveClassificationSummary(connection, reportFilePath);
                        ProgressValue = 45;
                        await Task.Delay(200);

                        await GenerateDocumentCountSummary(connection, reportFilePath);
                        ProgressValue = 50;
                        await Task.Delay(200);

                        await GenerateDocumentCountByDateSummary(connection, reportFilePath);
                        ProgressValue = 55;
                        await Task.Delay(200);

                        await GenerateWorkflowDetails(connection, reportFilePath, databaseInfo);
                        ProgressValue = 75;
                        await Task.Delay(200);

                        await FinalizePdfReport(reportFilePath);
                        ProgressValue = 90;
                        await Task.Delay(200);

                        // Upload to Azure Blob Storage
                        azureBlobUrl = await UploadToAzureBlobStorage(reportFilePath, fileName, databaseInfo.CompanyName);
                        ProgressValue = 100;
                        await Task.Delay(200);

                        // Store the generated report path
                        GeneratedReportPath = reportFilePath;

                        // Mark report as ready - shows "Report is Ready" and "Open Document" button
                        IsReportGenerated = true;
                    }
                    catch (SqlException sqlEx)
                    {
                        // Failures while the connection is in use are reported here and reset the
                        // progress. IsReportGenerated keeps the false value set by
                        // ExecuteGoCommand, so Open Document stays disabled and no path is stored.
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(
                                "SQL Error generating report: " + sqlEx.Message + "\n\nError Number: " + sqlEx.Number,
                                "Report Generation Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        });
                        ProgressValue = 0;
                    }
                    catch (Exception ex)
                    {
                        Application.Current.Dispatcher.Invoke(() =>
                        {
                            MessageBox.Show(
                                "Error generating report: " + ex.Message,
                                "Report Generation Error",
                                MessageBoxButton.OK,
                                MessageBoxImage.Error);
                        });
                        ProgressValue = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                // Catches failures outside the inner block, such as resolving the Documents
                // folder, building the connection string or disposing the connection.
                ProgressValue = 0;
                Application.Current.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show(
                        "Error generating report:\n" + ex.Message,
                        "Report Generation Error",
                        MessageBoxButton.OK,
                        MessageBoxImage.Error);
                });
            }
            finally
            {
                // Runs on every outcome, so Finish is enabled again after success and after
                // failure.
                IsProcessing = false;
            }
        }

        /// <summary>
        /// Starts a fresh document for this run, replacing any earlier one, with a title built from
        /// the selected database. Only the object is created here; nothing is written to disk until
        /// FinalizePdfReport.
        /// </summary>
        private async Task InitializePdfReport(string reportFilePath)
        {
            // Create PDF document in memory
            await Task.Run(() =>
            {
                _currentPdfDocument = new PDFFixedDocument
                {
                    DocumentInformation = new PDFDocumentInformation
                    {
                        Title = $"Database Analysis Report - {SelectedDatabase}",
                        Author = "Contoso Sales Insight Utility",
                        Subject = "Database Analysis and Schema Report",
                        Creator = "Contoso Sales Insight Utility"
                    }
                };
            });
        }

        /// <summary>
        /// Stamps page numbers and then writes the file. Index 0 is skipped and each label is index
        /// + 1, so the second page reads 2. On a 612 × 792 point page, xPos is 562 and yPos is 762,
        /// and the 40-point box runs from 542 to 582, so the right-aligned text ends 30 points from
        /// the right edge.
        /// </summary>
        private async Task FinalizePdfReport(string reportFilePath)
        {
            await Task.Run(() =>
            {
                var pdfDoc = _currentPdfDocument;
                
                // Add page numbers to all pages except the first (index 0)
                int startIndex = 1;  // Skip index 0 (first page)
                int totalPages = pdfDoc.Pages.Count;
                var footerFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 9);
                var footerBrush = new PDFBrush(new PDFRgbColor(96, 96, 96));

                // A one-page document skips the loop entirely but is still saved below.
                for (int pageIndex = startIndex; pageIndex < totalPages; pageIndex++)
                {
                    var page = pdfDoc.Pages[pageIndex];
                    
                    const double rightMargin = 50; // 50 points from right
                    const double bottomMargin = 30; // 30 points from bottom
                    
                    // Calculate page number position at bottom right
                    double xPos = page.Width - rightMargin;
                    double yPos = page.Height - bottomMargin;
                    
                    // Format page number
                    string pageNumberText = $"{pageIndex + 1}";
                    
                    var stringOptions = new PDFStringLayoutOptions
                    {
                        HorizontalAlign = PDFStringHorizontalAlign.Right,
                        X = xPos - 20,
                        Y = yPos,
                        Width = 40
                    };

                    var appearanceOptions = new PDFStringAppearanceOptions
                    {
                        Brush = footerBrush,
                        Font = footerFont
                    };

                    page.Canvas.DrawString(pageNumberText, appearanceOptions, stringOptions);
                }

                // Writes to the final path; an I/O error here surfaces from the awaited Task.Run
                // into the caller's catch.
                pdfDoc.Save(reportFilePath);
            });
        }

        /// <summary>
        /// Adds a calibration page to the shared document: a red frame, grey lines every 10 points
        /// with black lines every 100, and the page size printed near the centre.
        /// </summary>
        private async Task GenerateMeasurementGridPage(string reportFilePath)
        {
            await Task.Run(() =>
            {
                var pdfDoc = _currentPdfDocument;
                var page = pdfDoc.Pages.Add();
                var gridFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 8);
                var gridBrush = new PDFBrush(PDFRgbColor.Black);
                var labelBrush = new PDFBrush(new PDFRgbColor(255, 0, 0));
                var axisPen = new PDFPen(PDFRgbColor.Black, 1);
                var gridPen = new PDFPen(new PDFRgbColor(128, 128, 128), 0.5);
                var majorPen = new PDFPen(new PDFRgbColor(255, 0, 0), 2);

                double width = page.Width;
                double height = page.Height;

                // Draw main border
                page.Canvas.DrawRectangle(majorPen, 0, 0, width, height);

                // Draw vertical grid lines every 10 points
                for (double x = 0; x <= width; x += 10)
                {
                    // The modulo test is exact because x only takes whole multiples of 10. Labels
                    // skip 0 and the far edge, so on a 612-wide page they appear at 100 through
                    // 600, once at y 5 and once 15 points above the bottom.
                    bool isMajor = (x % 100 == 0);
                    var linePen = isMajor ? axisPen : gridPen;
                    page.Canvas.DrawLine(linePen, x, 0, x, height);
                    
                    // Draw X-axis labels for major lines
                    if (isMajor && x > 0 && x < width)
                    {
                        page.Canvas.DrawString(x.ToString("0"), gridFont, gridBrush, x - 10, 5);
                        page.Canvas.DrawString(x.ToString("0"), gridFont, gridBrush, x - 10, height - 15);
                    }
                }

                // Draw horizontal grid lines every 10 points
                for (double y = 0; y <= height; y += 10)
                {
                    bool isMajor = (y % 100 == 0);
                    var linePen = isMajor ? axisPen : gridPen;
                    page.Canvas.DrawLine(linePen, 0, y, width, y);

                    // Draw Y-axis labels for major lines
                    if (isMajor && y > 0 && y < height)
                    {
                        // Y labels sit 5 points from the left and 30 points in from the right,
                        // raised 4 points so the text centres on its line.
                        page.Canvas.DrawString(y.ToString("0"), gridFont, gridBrush, 5, y - 4);
                        page.Canvas.DrawString(y.ToString("0"), gridFont, gridBrush, width - 30, y - 4);
                    }
                }

                // Add info text
                double centerX = width / 2;
                double centerY = height / 2;
                var infoFont = new PDFStandardFont(PDFStandardFontFace.Helvetica, 16);
                infoFont.Bold = true;
                
                // Sizes are printed to two decimals, for example "Page Width: 612.00".
                string pageInfoText = $"Page Width: {width:0.00}";
                string pageHeightText = $"Page Height: {height:0.00}";
                string gridInfo = "Grid: 10px minor, 100px major";
                
                page.Canvas.DrawString(pageInfoText, infoFont, labelBrush, centerX - 80, centerY - 40);
                page.Canvas.DrawString(pageHeightText, infoFont, labelBrush, centerX - 80, centerY - 15);
                page.Canvas.DrawString(gridInfo, gridFont, gridBrush, centerX - 80, centerY + 10);
            });
        }
    }
}
