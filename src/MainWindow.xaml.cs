/*
 * Creates the view model, binds it as DataContext and disposes it when the window closes. On load
 * it finds the servers, then the databases of the first server only, and passes both lists to the
 * view model. Only after that does it clear the loading flag and show page 1.
 */
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;

namespace SalesInsightUtilityExe
{
    /// <summary>
    /// MainWindow is bound to a MainWindowViewModel.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly MainWindowViewModel _viewModel;

        public MainWindow()
        {
            InitializeComponent();

            _viewModel = new MainWindowViewModel();
            DataContext = _viewModel;

            Loaded += MainWindow_Loaded;
            Closed += (sender, e) => _viewModel.Dispose();
        }

        /// <summary>
        /// While the loading overlay shows, finds the servers and the first server's databases, then shows page 1.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            await _viewModel.DiscoverSqlServersAsync();
            var servers = _viewModel.SqlServerNames.ToList();
            var selectedServer = servers.FirstOrDefault();

            var databases = new List<string>();
            // With no server found, databases stays empty and both selections passed on are null.
            if (selectedServer != null)
            {
                _viewModel.SelectedDatabaseServer = selectedServer;
                await _viewModel.DiscoverDatabasesAsync();
                databases = _viewModel.DatabaseNames.ToList();
            }

            _viewModel.InitializeWithDiscoveredData(servers, databases, selectedServer, databases.FirstOrDefault());

            _viewModel.IsLoading = false;
            _viewModel.IsPage1Visible = true;
        }

        private void PasswordBox_PasswordChanged(object sender, RoutedEventArgs e)
        {
            // PasswordBox.Password is not a dependency property, so it is copied here on each
            // change instead of bound.
            _viewModel.Password = ((PasswordBox)sender).Password;
        }
    }
}
