// Part of the stand-in for the SQL Server instance NUCLEUS: one client connection, its TDS packets and tokens
// (PRELOGIN, LOGIN7, SQL batch, RPC; COLMETADATA, ROW, DONE, ENVCHANGE, INFO, ERROR, RETURNSTATUS).
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Sockets;
using System.Text;

namespace NucleusSqlServerStandIn
{
    /// <summary>
    /// An error that SQL Server would send back with its number
    /// </summary>
    internal class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            this.Number = number;
        }
    }

    /// <summary>
    /// One client session: reads its requests and writes the token stream of the answers
    /// </summary>
    internal partial class Session
    {
        #region Private Members
        private const ushort DoneMore = 0x01, DoneError = 0x02, DoneCount = 0x10;
        private static readonly byte[] collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        private static readonly byte[] version = { 9, 0, 0x13, 0x88 };
        private static int lastSpid = 50;
        private readonly TcpClient client;
        private readonly NetworkStream stream;
        private readonly Catalog catalog;
        private readonly MemoryStream output = new MemoryStream();
        private readonly BinaryWriter writer;
        private readonly int spid;
        private int packetSize = 4096;
        private string login;
        private string loginDatabase;
        #endregion

        /// <summary>
        /// The session's current database
        /// </summary>
        public string Database { get; private set; }

        public Session(TcpClient client, Catalog catalog)
        {
            this.client = client;
            this.stream = client.GetStream();
            this.catalog = catalog;
            this.writer = new BinaryWriter(this.output, Encoding.Unicode);
            this.spid = System.Threading.Interlocked.Increment(ref lastSpid);
        }

        #region Public Methods
        /// <summary>
        /// Answers the client's messages until it disconnects
        /// </summary>
        public void Run()
        {
            try
            {
                byte type, status;
                byte[] message;
                while ((message = ReadMessage(out type, out status)) != null)
                {
                    lock (this.catalog)
                    {
                        Handle(type, status, message);
                    }
                    WriteMessage();
                }
            }
            catch (IOException)
            {
            }
            finally
            {
                lock (this.catalog)
                {
                    this.catalog.Sessions.Remove(this);
                }
                this.client.Close();
            }
        }
        #endregion

        #region Private Methods
        /// <summary>
        /// Reads the packets of one message, null at the end of the stream
        /// </summary>
        private byte[] ReadMessage(out byte type, out byte status)
        {
            MemoryStream message = new MemoryStream();
            type = status = 0;
            byte[] header = new byte[8];
            for (bool first = true; ; first = false)
            {
                if (!ReadFully(header))
                {
                    return null;
                }
                if (first)
                {
                    type = header[0];
                    status = header[1];
                }
                byte[] data = new byte[(header[2] << 8 | header[3]) - 8];
                if (!ReadFully(data))
                {
                    return null;
                }
                message.Write(data, 0, data.Length);
                if ((header[1] & 0x01) != 0)
                {
                    return message.ToArray();
                }
            }
        }

        private bool ReadFully(byte[] buffer)
        {
            for (int read = 0, n; read < buffer.Length; read += n)
            {
                if ((n = this.stream.Read(buffer, read, buffer.Length - read)) == 0)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Sends what was written as a tabular result message, in packets of the session's size
        /// </summary>
        private void WriteMessage()
        {
            byte[] data = this.output.ToArray();
            this.output.SetLength(0);
            int offset = 0;
            byte packetId = 1;
            do
            {
                int length = Math.Min(this.packetSize - 8, data.Length - offset);
                bool last = offset + length == data.Length;
                byte[] header = { 0x04, (byte)(last ? 0x01 : 0x00), (byte)((length + 8) >> 8), (byte)(length + 8), (byte)(this.spid >> 8), (byte)this.spid, packetId++, 0 };
                this.stream.Write(header, 0, header.Length);
                this.stream.Write(data, offset, length);
                offset += length;
            }
            while (offset < data.Length);
        }

        private void Handle(byte type, byte status, byte[] message)
        {
            // Only the current database goes back to the login database here. SQL Server's
            // connection reset also clears other session state, such as temporary tables and SET
            // options.
            if ((status & 0x18) != 0)
            {
                // Reset of a pooled connection: back to the login database
                this.Database = this.loginDatabase;
            }
            switch (type)
            {
                case 0x12:
                    PreLogin();
                    break;
                case 0x10:
                    Login(message);
                    break;
                case 0x01:
                    int headers = BitConverter.ToInt32(message, 0);
                    Batch(Encoding.Unicode.GetString(message, headers, message.Length - headers), new Dictionary<string, object>(), false);
                    break;
                case 0x03:
                    Rpc(message);
                    break;
                default:
                    throw new IOException("Unsupported TDS message type " + type);
            }
        }

        /// <summary>
        /// Answers PRELOGIN: version 9.0, encryption not supported, no instance mismatch, no MARS
        /// </summary>
        private void PreLogin()
        {
            byte[] options = { 0x00, 0, 16, 0, 6, 0x01, 0, 22, 0, 1, 0x02, 0, 23, 0, 1, 0xFF };
            this.writer.Write(options);
            this.writer.Write(version);
            this.writer.Write(new byte[] { 0, 0, 0x02, 0x00 });
        }

        /// <summary>
        /// Accepts a LOGIN7 with a SQL login and opens its database
        /// </summary>
        private void Login(byte[] message)
        {
            // The client's packet size is taken as sent, without the bounds SQL Server puts on it.
            this.packetSize = BitConverter.ToInt32(message, 8);
            // Only the login name is read and the password is never checked, so any credentials
            // are accepted. SQL Server fails a wrong password with error 18456.
            this.login = LoginString(message, 40);
            this.Database = "master";
            this.catalog.Sessions.Add(this);
            string database = LoginString(message, 68);
            try
            {
                Use(database.Length > 0 ? database : "master");
            }
            catch (SqlError)
            {
                Message(0xAA, 4060, 11, "Cannot open database \"" + database + "\" requested by the login. The login failed.");
                Message(0xAA, 18456, 14, "Login failed for user '" + this.login + "'.");
                Done(0xFD, DoneError, 0);
                this.catalog.Sessions.Remove(this);
                return;
            }
            this.loginDatabase = this.Database;
            this.writer.Write((byte)0xE3);
            this.writer.Write((ushort)8);
            this.writer.Write((byte)7);
            this.writer.Write((byte)5);
            this.writer.Write(collation);
            this.writer.Write((byte)0);
            string progName = "Microsoft SQL Server";
            this.writer.Write((byte)0xAD);
            this.writer.Write((ushort)(1 + 4 + 1 + progName.Length * 2 + 4));
            this.writer.Write((byte)1);
            this.writer.Write(new byte[] { 0x74, 0x00, 0x00, 0x04 });
            BVarChar(progName);
            this.writer.Write(version);
            EnvChange(4, this.packetSize.ToString(), this.packetSize.ToString());
            Done(0xFD, 0, 0);
        }

        private static string LoginString(byte[] message, int at)
        {
            return Encoding.Unicode.GetString(message, BitConverter.ToUInt16(message, at), BitConverter.ToUInt16(message, at + 2) * 2);
        }

        /// <summary>
        /// Runs an RPC: sp_executesql with its statement and parameters, or a stored procedure called by name
        /// </summary>
        private void Rpc(byte[] message)
        {
            BinaryReader reader = new BinaryReader(new MemoryStream(message), Encoding.Unicode);
            reader.ReadBytes(reader.ReadInt32() - 4);
            ushort nameLength = reader.ReadUInt16();
            string procedure = nameLength == 0xFFFF ? (reader.ReadUInt16() == 10 ? "sp_executesql" : "?") : new string(reader.ReadChars(nameLength));
            reader.ReadUInt16();
            List<string> names = new List<string>();
            Dictionary<string, object> parameters = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
            while (reader.BaseStream.Position < message.Length)
            {
                string name = new string(reader.ReadChars(reader.ReadByte()));
                if (name.Length == 0)
                {
                    name = "@p" + names.Count;
                }
                reader.ReadByte();
                names.Add(name);
                parameters[name] = ReadValue(reader);
            }
            if (procedure.Equals("sp_executesql", StringComparison.OrdinalIgnoreCase))
            {
                Batch((string)parameters[names[0]], parameters, true);
            }
            else
            {
                Batch("EXEC " + procedure + " " + string.Join(", ", names), parameters, true);
            }
        }

        /// <summary>
        /// Reads an RPC parameter's TYPE_INFO and value: nvarchar or int
        /// </summary>
        private static object ReadValue(BinaryReader reader)
        {
            byte type = reader.ReadByte();
            if (type == 0xE7)
            {
                reader.ReadBytes(2 + 5);
                ushort length = reader.ReadUInt16();
                return length == 0xFFFF ? null : Encoding.Unicode.GetString(reader.ReadBytes(length));
            }
            if (type == 0x26)
            {
                reader.ReadByte();
                return reader.ReadByte() == 0 ? null : (object)reader.ReadInt32();
            }
            throw new IOException("Unsupported RPC parameter type " + type);
        }

        /// <summary>
        /// Runs the statements of a batch, or of an RPC when inProcedure, up to the first error
        /// </summary>
        private void Batch(string text, Dictionary<string, object> parameters, bool inProcedure)
        {
            // Statements are told apart only by semicolons outside quotes, brackets and
            // parentheses. Two statements with no semicolon between them run as one text and match
            // no pattern. SQL Server separates statements by its grammar and needs no semicolon.
            List<string> statements = Split(text, ';');
            for (int i = 0; i < statements.Count; i++)
            {
                long rows;
                try
                {
                    rows = Execute(statements[i], parameters);
                }
                catch (SqlError error)
                {
                    // Every error goes out with severity 16, whatever its number. SQL Server sends
                    // each message's own severity, which for some numbers used here is lower.
                    Message(0xAA, error.Number, 16, error.Message);
                    Done(inProcedure ? (byte)0xFE : (byte)0xFD, DoneError, 0);
                    return;
                }
                bool more = inProcedure || i < statements.Count - 1;
                Done(inProcedure ? (byte)0xFF : (byte)0xFD, (ushort)((more ? DoneMore : 0) | (rows >= 0 ? DoneCount : 0)), Math.Max(rows, 0));
            }
            if (inProcedure)
            {
                this.writer.Write((byte)0x79);
                this.writer.Write(0);
                Done(0xFE, 0, 0);
            }
            else if (statements.Count == 0)
            {
                Done(0xFD, 0, 0);
            }
        }

        /// <summary>
        /// Splits at the separator outside quotes, brackets and parentheses, leaving out empty parts
        /// </summary>
        private static List<string> Split(string text, char separator)
        {
            List<string> parts = new List<string>();
            int depth = 0, start = 0;
            char quote = '\0';
            for (int i = 0; i <= text.Length; i++)
            {
                char c = i < text.Length ? text[i] : separator;
                if (quote != '\0')
                {
                    quote = c == quote ? '\0' : quote;
                }
                else if (c == '\'' || c == '[')
                {
                    quote = c == '[' ? ']' : c;
                }
                else if (c == '(' || c == ')')
                {
                    depth += c == '(' ? 1 : -1;
                }
                else if (c == separator && depth == 0)
                {
                    string part = text.Substring(start, i - start).Trim();
                    if (part.Length > 0)
                    {
                        parts.Add(part);
                    }
                    start = i + 1;
                }
            }
            return parts;
        }

        /// <summary>
        /// Writes a result set: COLMETADATA for int, bool and nvarchar columns, then one ROW a row
        /// </summary>
        private void Result(string[] names, Type[] types, List<object[]> rows)
        {
            this.writer.Write((byte)0x81);
            this.writer.Write((ushort)names.Length);
            for (int i = 0; i < names.Length; i++)
            {
                this.writer.Write(0);
                this.writer.Write((ushort)0x0001);
                if (types[i] == typeof(string))
                {
                    this.writer.Write((byte)0xE7);
                    this.writer.Write((ushort)8000);
                    this.writer.Write(collation);
                }
                else
                {
                    this.writer.Write(types[i] == typeof(int) ? (byte)0x26 : (byte)0x68);
                    this.writer.Write(types[i] == typeof(int) ? (byte)4 : (byte)1);
                }
                BVarChar(names[i]);
            }
            foreach (object[] row in rows)
            {
                this.writer.Write((byte)0xD1);
                for (int i = 0; i < names.Length; i++)
                {
                    if (types[i] == typeof(string))
                    {
                        byte[] text = row[i] == null ? null : Encoding.Unicode.GetBytes((string)row[i]);
                        this.writer.Write(text == null ? (ushort)0xFFFF : (ushort)text.Length);
                        this.writer.Write(text ?? new byte[0]);
                    }
                    else if (row[i] == null)
                    {
                        this.writer.Write((byte)0);
                    }
                    else if (types[i] == typeof(int))
                    {
                        this.writer.Write((byte)4);
                        this.writer.Write((int)row[i]);
                    }
                    else
                    {
                        this.writer.Write((byte)1);
                        this.writer.Write((bool)row[i]);
                    }
                }
            }
        }

        private void Done(byte token, ushort status, long rows)
        {
            this.writer.Write(token);
            this.writer.Write(status);
            this.writer.Write((ushort)0);
            this.writer.Write(rows);
        }

        private void EnvChange(byte type, string newValue, string oldValue)
        {
            this.writer.Write((byte)0xE3);
            this.writer.Write((ushort)(3 + 2 * (newValue.Length + oldValue.Length)));
            this.writer.Write(type);
            BVarChar(newValue);
            BVarChar(oldValue);
        }

        /// <summary>
        /// Writes an ERROR (0xAA) or INFO (0xAB) token
        /// </summary>
        private void Message(byte token, int number, byte severity, string text)
        {
            string server = Environment.MachineName + "\\NUCLEUS";
            this.writer.Write(token);
            this.writer.Write((ushort)(4 + 1 + 1 + 2 + text.Length * 2 + 1 + server.Length * 2 + 1 + 4));
            this.writer.Write(number);
            // The state is always 1 here, while SQL Server sends the state given where the error
            // is raised.
            this.writer.Write((byte)1);
            this.writer.Write(severity);
            this.writer.Write((ushort)text.Length);
            this.writer.Write(Encoding.Unicode.GetBytes(text));
            BVarChar(server);
            BVarChar(string.Empty);
            // The line number is always 1. SQL Server reports the line of the batch or procedure
            // where the message arose.
            this.writer.Write(1);
        }

        private void BVarChar(string text)
        {
            this.writer.Write((byte)text.Length);
            this.writer.Write(Encoding.Unicode.GetBytes(text));
        }
        #endregion
    }
}
