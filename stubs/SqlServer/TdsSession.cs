// Stand-in for SQL Server: a TDS server over SQLite for the utility's tests and tries.

using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace SqlServerStub
{
    /// <summary>One client connection: PRELOGIN and TLS, LOGIN7, then SQL batches and sp_executesql calls until the client closes.</summary>
    internal sealed class TdsSession : IDisposable
    {
        #region Session

        private const byte SqlBatchType = 0x01;
        private const byte RpcType = 0x03;
        private const byte Login7Type = 0x10;

        private readonly TdsTransport _transport;
        private readonly TdsServerSettings _settings;
        private readonly X509Certificate2 _certificate;
        private SqliteBackend _database;

        public TdsSession(Stream network, TdsServerSettings settings, X509Certificate2 certificate)
        {
            _transport = new TdsTransport(network);
            _settings = settings;
            _certificate = certificate;
        }

        /// <summary>Serves the connection from PRELOGIN to close.</summary>
        public void Run()
        {
            if (!_transport.ReadMessage(out byte type, out byte[] payload) || type != TdsTransport.PreLoginType)
            {
                return;
            }

            PreLogin();
            _transport.StartTls(_certificate);

            if (!_transport.ReadMessage(out type, out payload) || type != Login7Type || !Login(payload))
            {
                return;
            }

            while (_transport.ReadMessage(out type, out payload))
            {
                var writer = new TdsTokenWriter();
                try
                {
                    if (type == SqlBatchType)
                    {
                        // ALL_HEADERS (its total length first), then the UCS-2 text
                        int headers = BitConverter.ToInt32(payload, 0);
                        _database.Execute(Encoding.Unicode.GetString(payload, headers, payload.Length - headers), new KeyValuePair<string, object>[0], writer, false);
                    }
                    else if (type == RpcType)
                    {
                        ExecuteRpc(new PayloadReader(payload), writer);
                    }
                    else
                    {
                        throw new NotSupportedException($"TDS message type 0x{type:X2} is not supported by the SQL Server stand-in.");
                    }
                }
                catch (Exception ex) when (ex is NotSupportedException || ex is ArgumentException || ex is IndexOutOfRangeException)
                {
                    writer = new TdsTokenWriter();
                    writer.Error(50000, 1, 16, ex.Message);
                    writer.Done(TdsTokenWriter.DoneToken, TdsTokenWriter.DoneError, 0);
                }

                _transport.WriteMessage(TdsTransport.ResponseType, writer.ToArray());
            }
        }

        public void Dispose()
        {
            _database?.Dispose();
            _transport.Dispose();
        }

        #endregion

        #region Login

        /// <summary>
        /// Answers PRELOGIN with version 16.0 and encryption on: the client's login and everything after it go over TLS.
        /// </summary>
        private void PreLogin()
        {
            // VERSION (6 bytes), ENCRYPTION, INSTOPT, THREADID (empty), MARS, terminator; then their data
            _transport.WriteMessage(TdsTransport.ResponseType, new byte[]
            {
                0x00, 0x00, 0x1A, 0x00, 0x06, 0x01, 0x00, 0x20, 0x00, 0x01, 0x02, 0x00, 0x21, 0x00, 0x01,
                0x03, 0x00, 0x22, 0x00, 0x00, 0x04, 0x00, 0x22, 0x00, 0x01, 0xFF,
                16, 0, 0x03, 0xE8, 0x00, 0x00, 0x01, 0x00, 0x00
            });
        }

        /// <summary>
        /// Checks LOGIN7's user and password against the settings and opens its database, or master when it names none;
        /// answers ENVCHANGEs, LOGINACK and DONE, or ERROR 18456 / 4060 and DONE with the error bit (the session then ends).
        /// </summary>
        private bool Login(byte[] payload)
        {
            string user = LoginText(payload, 40, false);
            string database = LoginText(payload, 68, false);
            string path = database.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && !database.Contains("..") && _settings.DataFolder != null
                ? Path.Combine(Path.GetFullPath(_settings.DataFolder), database + ".db") : null;
            var writer = new TdsTokenWriter();

            // Integrated security (SSPI) sends no user name
            if ((payload[25] & 0x80) != 0 || user.Length == 0 || !string.Equals(user, _settings.UserName, StringComparison.OrdinalIgnoreCase)
                || LoginText(payload, 44, true) != _settings.Password)
            {
                writer.Error(18456, 1, 14, $"Login failed for user '{user}'.");
            }
            else if (database.Length > 0 && !File.Exists(path))
            {
                writer.Error(4060, 1, 11, $"Cannot open database \"{database}\" requested by the login. The login failed.");
            }
            else
            {
                _database = database.Length > 0 ? new SqliteBackend(path) : SqliteBackend.Master(_settings.DataFolder);
                writer.EnvChange(0x01, database.Length > 0 ? database : "master", "master");
                writer.EnvChangeCollation();
                writer.EnvChange(0x04, TdsTransport.PacketSize.ToString(), TdsTransport.PacketSize.ToString());
                writer.LoginAck();
            }

            writer.Done(TdsTokenWriter.DoneToken, _database == null ? TdsTokenWriter.DoneError : TdsTokenWriter.DoneFinal, 0);
            _transport.WriteMessage(TdsTransport.ResponseType, writer.ToArray());
            return _database != null;
        }

        /// <summary>A LOGIN7 string from its offset/length pair; a password is de-obfuscated (XOR 0xA5, then swap the nibbles).</summary>
        private static string LoginText(byte[] payload, int field, bool password)
        {
            var bytes = new byte[BitConverter.ToUInt16(payload, field + 2) * 2];
            Buffer.BlockCopy(payload, BitConverter.ToUInt16(payload, field), bytes, 0, bytes.Length);
            for (int i = 0; password && i < bytes.Length; i++)
            {
                int value = bytes[i] ^ 0xA5;
                bytes[i] = (byte)(((value & 0x0F) << 4) | (value >> 4));
            }

            return Encoding.Unicode.GetString(bytes);
        }

        #endregion

        #region RPC

        /// <summary>Runs sp_executesql (sent as ProcID 10): the statement, the @params declaration, then values bound by name.</summary>
        private void ExecuteRpc(PayloadReader reader, TdsTokenWriter writer)
        {
            int nameLength = reader.UInt16();
            if (nameLength != 0xFFFF || reader.UInt16() != 10)
            {
                throw new NotSupportedException("The SQL Server stand-in runs no procedure but sp_executesql.");
            }

            reader.UInt16();
            var values = new List<KeyValuePair<string, object>>();
            while (!reader.AtEnd)
            {
                string name = reader.Unicode(reader.Byte());
                reader.Byte();
                values.Add(new KeyValuePair<string, object>(name, reader.Value()));
            }

            _database.Execute(values.Count > 0 ? values[0].Value as string : null, values.GetRange(Math.Min(2, values.Count), Math.Max(0, values.Count - 2)), writer, true);
        }

        /// <summary>Reads an RPC request after its ALL_HEADERS: names, TYPE_INFO and values of the types SqlClient sends here.</summary>
        private sealed class PayloadReader
        {
            private readonly byte[] _data;
            private int _position;

            public PayloadReader(byte[] data)
            {
                _data = data;
                _position = BitConverter.ToInt32(data, 0);
            }

            /// <summary>At the end of the request, or at a batch separator (a second RPC is not supported).</summary>
            public bool AtEnd => _position >= _data.Length || _data[_position] == 0xFF || _data[_position] == 0x80;

            public byte Byte() => _data[_position++];
            public ushort UInt16() => BitConverter.ToUInt16(_data, (_position += 2) - 2);
            public int Int32() => BitConverter.ToInt32(_data, (_position += 4) - 4);
            public string Unicode(int characters) => Encoding.Unicode.GetString(_data, (_position += characters * 2) - characters * 2, characters * 2);

            /// <summary>INTN (the ints of AddWithValue) as int; NVARCHAR (the statement and its declaration) as string.</summary>
            public object Value()
            {
                byte type = Byte();
                if (type == 0x26)
                {
                    Byte();
                    int length = Byte();
                    return length == 0 ? null : (object)Int32();
                }

                if (type != 0xE7)
                {
                    throw new NotSupportedException($"Parameter type 0x{type:X2} is not supported by the SQL Server stand-in.");
                }

                UInt16();
                _position += 5;
                int characters = UInt16();
                return characters == 0xFFFF ? null : Unicode(characters / 2);
            }
        }

        #endregion
    }
}
