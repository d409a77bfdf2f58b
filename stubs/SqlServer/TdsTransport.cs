// Stand-in for SQL Server: a TDS server over SQLite for the utility's tests and tries.

using System;
using System.IO;
using System.Net.Security;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;

namespace SqlServerStub
{
    /// <summary>TDS packets on the wire: reads whole messages, writes responses as packets, and runs TLS inside PRELOGIN packets.</summary>
    internal sealed class TdsTransport : IDisposable
    {
        #region Messages

        /// <summary>Largest packet written (header included); also announced at login.</summary>
        public const int PacketSize = 4096;
        public const byte PreLoginType = 0x12;
        public const byte ResponseType = 0x04;
        private const int HeaderSize = 8;

        private readonly Stream _network;
        private Stream _stream;
        private byte _packetId;

        public TdsTransport(Stream network)
        {
            _network = network;
            _stream = network;
        }

        /// <summary>
        /// Reads packets up to the one flagged end of message; false when the client has closed the connection.
        /// Other status bits (such as RESETCONNECTION) are ignored.
        /// </summary>
        public bool ReadMessage(out byte type, out byte[] payload)
        {
            var message = new MemoryStream();
            var header = new byte[HeaderSize];
            type = 0;
            payload = null;
            do
            {
                if (_stream.ReadAtLeast(header, HeaderSize, false) < HeaderSize)
                {
                    return false;
                }

                var data = new byte[Math.Max(0, ((header[2] << 8) | header[3]) - HeaderSize)];
                _stream.ReadExactly(data);
                message.Write(data);
                type = header[0];
            }
            while ((header[1] & 0x01) == 0);

            payload = message.ToArray();
            return true;
        }

        /// <summary>Writes one message as packets of at most <see cref="PacketSize"/> bytes.</summary>
        public void WriteMessage(byte type, byte[] payload)
        {
            WritePackets(_stream, type, payload, 0, payload.Length);
            _stream.Flush();
        }

        private void WritePackets(Stream target, byte type, byte[] data, int offset, int count)
        {
            do
            {
                int chunk = Math.Min(PacketSize - HeaderSize, count);
                var packet = new byte[chunk + HeaderSize];
                packet[0] = type;
                packet[1] = (byte)(chunk == count ? 0x01 : 0x00);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = ++_packetId;
                Buffer.BlockCopy(data, offset, packet, HeaderSize, chunk);
                target.Write(packet, 0, packet.Length);
                offset += chunk;
                count -= chunk;
            }
            while (count > 0);
        }

        #endregion

        #region TLS

        /// <summary>
        /// Runs the server side of the TLS handshake inside PRELOGIN packets; from then on the whole stream is TLS.
        /// TLS 1.2 only: TLS 1.3 sends tickets after the handshake, which a TDS 7.x client cannot unwrap.
        /// </summary>
        public void StartTls(X509Certificate2 certificate)
        {
            var tunnel = new PreLoginTunnel(this, _network);
            var ssl = new SslStream(tunnel, false);
            ssl.AuthenticateAsServer(new SslServerAuthenticationOptions
            {
                ServerCertificate = certificate,
                EnabledSslProtocols = SslProtocols.Tls12,
                CertificateRevocationCheckMode = X509RevocationMode.NoCheck
            });
            tunnel.HandshakeDone = true;
            _stream = ssl;
        }

        public void Dispose()
        {
            if (_stream != _network)
            {
                _stream.Dispose();
            }
        }

        /// <summary>The stream under SslStream: unwraps and wraps PRELOGIN packets during the handshake, then passes TLS records through.</summary>
        private sealed class PreLoginTunnel : Stream
        {
            private readonly TdsTransport _owner;
            private readonly Stream _inner;
            private int _left;

            public PreLoginTunnel(TdsTransport owner, Stream inner)
            {
                _owner = owner;
                _inner = inner;
            }

            public bool HandshakeDone { get; set; }
            public override bool CanRead => true;
            public override bool CanWrite => true;
            public override bool CanSeek => false;
            public override long Length => throw new NotSupportedException();
            public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
            public override void Flush() => _inner.Flush();
            public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
            public override void SetLength(long value) => throw new NotSupportedException();

            public override int Read(byte[] buffer, int offset, int count)
            {
                if (HandshakeDone || count == 0)
                {
                    return _inner.Read(buffer, offset, count);
                }

                var header = new byte[HeaderSize];
                while (_left == 0)
                {
                    if (_inner.ReadAtLeast(header, HeaderSize, false) < HeaderSize)
                    {
                        return 0;
                    }

                    _left = ((header[2] << 8) | header[3]) - HeaderSize;
                }

                int read = _inner.Read(buffer, offset, Math.Min(count, _left));
                _left -= read;
                return read;
            }

            public override void Write(byte[] buffer, int offset, int count)
            {
                if (HandshakeDone)
                {
                    _inner.Write(buffer, offset, count);
                }
                else if (count > 0)
                {
                    _owner.WritePackets(_inner, PreLoginType, buffer, offset, count);
                }
            }
        }

        #endregion
    }
}
