// Stand-in for SQL Server: a TDS server over SQLite for the utility's tests and tries.

using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace SqlServerStub
{
    /// <summary>SQL Server column types the stand-in sends: int, bigint, datetime, nvarchar(4000) and nvarchar(max).</summary>
    internal enum ColumnKind
    {
        Int,
        BigInt,
        DateTime,
        NVarChar,
        NVarCharMax
    }

    /// <summary>Builds a response's token stream: LOGINACK, ENVCHANGE, ERROR, DONE, RETURNSTATUS, COLMETADATA and ROW.</summary>
    internal sealed class TdsTokenWriter
    {
        #region Login and Status Tokens

        public const byte DoneToken = 0xFD;
        public const byte DoneProcToken = 0xFE;
        public const byte DoneInProcToken = 0xFF;
        public const ushort DoneFinal = 0x00;
        public const ushort DoneMore = 0x01;
        public const ushort DoneError = 0x02;
        public const ushort DoneCount = 0x10;

        /// <summary>Longest nvarchar value sent inline; a column with a longer one goes as nvarchar(max).</summary>
        public const int MaxInlineChars = 4000;

        /// <summary>SQL_Latin1_General_CP1_CI_AS: LCID 0x0409, ignore case, kana and width, sort id 52.</summary>
        private static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        private readonly MemoryStream _buffer = new MemoryStream();

        /// <summary>The message built so far.</summary>
        public byte[] ToArray() => _buffer.ToArray();

        /// <summary>LOGINACK: TDS 7.4, "Microsoft SQL Server" 16.0.1000.</summary>
        public void LoginAck()
        {
            const string program = "Microsoft SQL Server";
            Byte(0xAD);
            UInt16(1 + 4 + 1 + program.Length * 2 + 4);
            Bytes(new byte[] { 0x01, 0x74, 0x00, 0x00, 0x04 });
            BVarChar(program);
            Bytes(new byte[] { 16, 0, 0x03, 0xE8 });
        }

        /// <summary>ENVCHANGE with text values (1 database, 4 packet size).</summary>
        public void EnvChange(byte type, string newValue, string oldValue)
        {
            Byte(0xE3);
            UInt16(3 + (newValue.Length + oldValue.Length) * 2);
            Byte(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        /// <summary>ENVCHANGE 7, the default collation SqlClient gives nvarchar parameters.</summary>
        public void EnvChangeCollation()
        {
            Bytes(new byte[] { 0xE3, 8, 0, 0x07, 5 });
            Bytes(Collation);
            Byte(0);
        }

        /// <summary>ERROR token; SqlClient raises it as SqlException with this number and class.</summary>
        public void Error(int number, byte state, byte severity, string message)
        {
            const string server = "SqlServerStub";
            message = message.Length > 4000 ? message.Substring(0, 4000) : message;
            Byte(0xAA);
            UInt16(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4);
            Int32(number);
            Byte(state);
            Byte(severity);
            UInt16(message.Length);
            Bytes(Encoding.Unicode.GetBytes(message));
            BVarChar(server);
            BVarChar(string.Empty);
            Int32(1);
        }

        /// <summary>DONE, DONEPROC or DONEINPROC with status and row count; SqlClient leaves a SELECT's (0xC1) count out of RecordsAffected.</summary>
        public void Done(byte token, ushort status, long rowCount, bool select = false)
        {
            Byte(token);
            UInt16(status);
            UInt16(select ? 0xC1 : 0);
            Int64(rowCount);
        }

        /// <summary>RETURNSTATUS of a procedure call.</summary>
        public void ReturnStatus(int value)
        {
            Byte(0x79);
            Int32(value);
        }

        #endregion

        #region Result Tokens

        /// <summary>COLMETADATA: nullable INTN, DATETIMN or NVARCHAR columns.</summary>
        public void ColumnMetadata(ColumnKind[] kinds, string[] names)
        {
            Byte(0x81);
            UInt16(kinds.Length);
            for (int i = 0; i < kinds.Length; i++)
            {
                Int32(0);
                UInt16(0x0001);
                switch (kinds[i])
                {
                    case ColumnKind.Int:
                    case ColumnKind.BigInt:
                        Bytes(new byte[] { 0x26, (byte)(kinds[i] == ColumnKind.Int ? 4 : 8) });
                        break;
                    case ColumnKind.DateTime:
                        Bytes(new byte[] { 0x6F, 8 });
                        break;
                    default:
                        Byte(0xE7);
                        UInt16(kinds[i] == ColumnKind.NVarChar ? MaxInlineChars * 2 : 0xFFFF);
                        Bytes(Collation);
                        break;
                }

                BVarChar(names[i].Length > 128 ? names[i].Substring(0, 128) : names[i]);
            }
        }

        /// <summary>ROW token from SQLite values (long, string, double, byte[] or DBNull).</summary>
        public void Row(ColumnKind[] kinds, object[] values)
        {
            Byte(0xD1);
            for (int i = 0; i < kinds.Length; i++)
            {
                object value = values[i] is DBNull ? null : values[i];
                if (kinds[i] == ColumnKind.Int || kinds[i] == ColumnKind.BigInt)
                {
                    int size = value == null ? 0 : kinds[i] == ColumnKind.Int ? 4 : 8;
                    Byte((byte)size);
                    Bytes(BitConverter.GetBytes(Convert.ToInt64(value, CultureInfo.InvariantCulture)), size);
                }
                else if (kinds[i] == ColumnKind.DateTime)
                {
                    // Days since 1900-01-01, then the time of day in 1/300 seconds (rounding may reach the next day)
                    bool isDate = SqliteBackend.TryParseDate(value as string, out DateTime date);
                    long ticks = (long)Math.Round(date.TimeOfDay.Ticks / (TimeSpan.TicksPerSecond / 300.0));
                    Byte((byte)(isDate ? 8 : 0));
                    Bytes(BitConverter.GetBytes((date.Date - new DateTime(1900, 1, 1)).Days + (int)(ticks / 25920000)), isDate ? 4 : 0);
                    Bytes(BitConverter.GetBytes((int)(ticks % 25920000)), isDate ? 4 : 0);
                }
                else if (kinds[i] == ColumnKind.NVarChar)
                {
                    byte[] text = value == null ? null : Encoding.Unicode.GetBytes(SqliteBackend.ToText(value));
                    UInt16(text?.Length ?? 0xFFFF);
                    Bytes(text ?? Array.Empty<byte>());
                }
                else
                {
                    // nvarchar(max) as PLP: total length (all ones for NULL), one chunk, then a zero terminator
                    byte[] text = value == null ? null : Encoding.Unicode.GetBytes(SqliteBackend.ToText(value));
                    Int64(text?.Length ?? -1);
                    if (text?.Length > 0)
                    {
                        Int32(text.Length);
                        Bytes(text);
                    }

                    if (text != null)
                    {
                        Int32(0);
                    }
                }
            }
        }

        #endregion

        #region Primitives

        private void Byte(byte value) => _buffer.WriteByte(value);
        private void Bytes(byte[] value, int count = -1) => _buffer.Write(value, 0, count < 0 ? value.Length : count);
        private void UInt16(int value) => Bytes(BitConverter.GetBytes((ushort)value));
        private void Int32(int value) => Bytes(BitConverter.GetBytes(value));
        private void Int64(long value) => Bytes(BitConverter.GetBytes(value));

        /// <summary>B_VARCHAR: length in characters (one byte), then UCS-2.</summary>
        private void BVarChar(string value)
        {
            Byte((byte)value.Length);
            Bytes(Encoding.Unicode.GetBytes(value));
        }

        #endregion
    }
}
