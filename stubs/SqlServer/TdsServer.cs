// Stand-in for SQL Server: a TDS server over SQLite for the utility's tests and tries.

using System;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Threading;

namespace SqlServerStub
{
    /// <summary>A small TDS 7.4 server for Microsoft.Data.SqlClient: one thread and one SQLite connection per client.</summary>
    public sealed class TdsServer : IDisposable
    {
        #region Lifetime

        private readonly TdsServerSettings _settings;
        private readonly ConcurrentDictionary<TcpClient, bool> _clients = new ConcurrentDictionary<TcpClient, bool>();
        private TcpListener _listener;
        private X509Certificate2 _certificate;
        private volatile bool _disposed;

        public TdsServer(TdsServerSettings settings)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        }

        /// <summary>The bound TCP port once started (the configured one before).</summary>
        public int Port => _listener != null ? ((IPEndPoint)_listener.LocalEndpoint).Port : _settings.Port;

        /// <summary>Makes a self-signed TLS certificate, binds the port and starts accepting clients.</summary>
        public void Start()
        {
            _certificate = CreateCertificate();
            _listener = new TcpListener(IPAddress.Parse(_settings.Host ?? "127.0.0.1"), _settings.Port);
            _listener.Start();
            new Thread(AcceptLoop) { IsBackground = true, Name = "TDS accept" }.Start();
        }

        /// <summary>Stops listening and closes every client connection.</summary>
        public void Dispose()
        {
            _disposed = true;
            _listener?.Stop();
            foreach (var client in _clients.Keys)
            {
                client.Dispose();
            }
        }

        #endregion

        #region Connections

        private void AcceptLoop()
        {
            while (!_disposed)
            {
                try
                {
                    var client = _listener.AcceptTcpClient();
                    client.NoDelay = true;
                    _clients[client] = true;
                    new Thread(() => Serve(client)) { IsBackground = true, Name = "TDS session" }.Start();
                }
                catch (Exception) when (!_disposed)
                {
                    // A client that failed to connect: keep accepting
                }
                catch (Exception)
                {
                    return;
                }
            }
        }

        /// <summary>Runs one session; a broken connection or an unknown message simply ends it.</summary>
        private void Serve(TcpClient client)
        {
            try
            {
                using (var session = new TdsSession(client.GetStream(), _settings, _certificate))
                {
                    session.Run();
                }
            }
            catch (Exception)
            {
                // The client went away or spoke something this stand-in does not
            }
            finally
            {
                _clients.TryRemove(client, out _);
                client.Dispose();
            }
        }

        /// <summary>A self-signed RSA certificate (clients connect with TrustServerCertificate=true).</summary>
        private static X509Certificate2 CreateCertificate()
        {
            using (var rsa = RSA.Create(2048))
            {
                var request = new CertificateRequest("CN=localhost", rsa, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                using (var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(1)))
                {
                    // A PFX round trip gives a private key every platform's TLS stack can use
                    return X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
                }
            }
        }

        #endregion
    }
}
