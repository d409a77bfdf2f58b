/*
 * Checks the main window view model without any database. It covers when GoCommand can run, given
 * the server, database, authentication type and credentials. It also covers how discovered servers
 * and databases fill the lists and selections, and how the private GetProductVersion joins the two
 * version strings.
 */
using System.Collections.Generic;
using Xunit;
using static SalesInsightUtilityExe.Tests.PrivateMethods;

namespace SalesInsightUtilityExe.Tests
{
    public class MainWindowViewModelTests
    {
        [Fact]
        public void GoIsEnabledByTheAuthenticationTypeAndItsFields()
        {
            using var viewModel = new MainWindowViewModel();
            // Each CanExecuteChanged raise is counted, so the end of the test can confirm that the
            // property changes below notify the command at least six times.
            int canExecuteChanges = 0;
            viewModel.GoCommand.CanExecuteChanged += (sender, e) => canExecuteChanges++;

            Assert.False(viewModel.GoCommand.CanExecute(null));

            viewModel.SelectedDatabaseServer = "SQL01";
            viewModel.SelectedDatabase = "MetaViewer";
            // The default authentication type does not use a username and password, so a server
            // and a database alone enable Go.
            Assert.False(viewModel.IsUsernamePasswordEnabled);
            Assert.True(viewModel.GoCommand.CanExecute(null));

            // Switching to SQL Server Authentication makes Go need both a username and a password
            // again.
            viewModel.SelectedAuthenticationType = "SQL Server Authentication";
            Assert.True(viewModel.IsUsernamePasswordEnabled);
            Assert.False(viewModel.GoCommand.CanExecute(null));

            viewModel.Username = "sa";
            Assert.False(viewModel.GoCommand.CanExecute(null));
            viewModel.Password = "secret";
            Assert.True(viewModel.GoCommand.CanExecute(null));

            // Another server clears the chosen database
            viewModel.SelectedDatabaseServer = "SQL02";
            Assert.Null(viewModel.SelectedDatabase);
            Assert.False(viewModel.GoCommand.CanExecute(null));
            Assert.True(canExecuteChanges >= 6);
        }

        [Fact]
        public void InitializeWithDiscoveredDataFillsTheListsAndSelects()
        {
            using var viewModel = new MainWindowViewModel();

            viewModel.InitializeWithDiscoveredData(
                new List<string> { "SQL01", "SQL02\\MV" },
                new List<string> { "Archive", "MetaViewer" },
                "SQL02\\MV",
                "MetaViewer");

            Assert.Equal(new[] { "SQL01", "SQL02\\MV" }, viewModel.SqlServerNames);
            Assert.Equal(new[] { "Archive", "MetaViewer" }, viewModel.DatabaseNames);
            Assert.Equal("SQL02\\MV", viewModel.SelectedDatabaseServer);
            Assert.Equal("MetaViewer", viewModel.SelectedDatabase);
            Assert.True(viewModel.DiscoverDatabaseCommand.CanExecute(null));
        }

        [Theory]
        [InlineData("7.0", "23.0", "7.0 R23.0")]
        [InlineData("6.5", "", "6.5")]
        [InlineData("", "", "Unknown")]
        public void TheProductVersionComesFromDBVersionAndDBVersionEnh(string dbVersion, string dbVersionEnh, string expected)
        {
            using var viewModel = new MainWindowViewModel();

            Assert.Equal(expected, Call(viewModel, "GetProductVersion", dbVersion, dbVersionEnh));
        }
    }
}
