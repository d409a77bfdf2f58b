// Stand-in for SQL Server: a TDS server over SQLite for the utility's tests and tries.

namespace SqlServerStub
{
    /// <summary>Where the stand-in listens, where its SQLite databases are and which SQL login it accepts.</summary>
    public sealed class TdsServerSettings
    {
        #region Properties

        /// <summary>Address to listen on.</summary>
        public string Host { get; set; } = "127.0.0.1";

        /// <summary>TCP port; 0 binds any free port (see <see cref="TdsServer.Port"/>).</summary>
        public int Port { get; set; } = 1433;

        /// <summary>Folder of the databases: database X is the SQLite file &lt;DataFolder&gt;/X.db.</summary>
        public string DataFolder { get; set; }

        /// <summary>The one SQL login accepted.</summary>
        public string UserName { get; set; }

        /// <summary>Password of that login.</summary>
        public string Password { get; set; }

        #endregion
    }
}
