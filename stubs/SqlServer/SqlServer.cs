// A stand-in for SQL Server that lets SqlScripts run here, not a database. It listens on 127.0.0.1
// only, holds the one login sa and a set of database names, and answers over TDS 7.4 without
// encryption just what SqlScripts sends: the instance lookup, PRELOGIN, LOGIN7, "use [name]" and
// sp_password. Any other request gets an error saying that the stand-in does not support it.
// Start: mono SqlServer.exe INSTANCE PORT SA_PASSWORD [DATABASE...]
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace Stubs
{
    public class SqlServer : IDisposable
    {
        // VERSION 15.0.2000, ENCRYPTION not supported, INSTOPT, THREADID (empty) and MARS off.
        private static readonly byte[] PreLoginReply =
        {
            0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF,
            15, 0, 0x07, 0xD0, 0, 0, 2, 0, 0
        };

        private readonly string instanceName;
        private readonly HashSet<string> databases;
        private readonly TcpListener listener;
        private readonly UdpClient browser;
        private string saPassword;

        public SqlServer(string instanceName, int port, string saPassword, params string[] databases)
        {
            this.instanceName = instanceName;
            this.saPassword = saPassword;
            this.databases = new HashSet<string>(databases.Concat(new[] { "master" }), StringComparer.OrdinalIgnoreCase);
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            browser = new UdpClient(new IPEndPoint(IPAddress.Loopback, 1434));
            new Thread(Browse) { IsBackground = true }.Start();
            new Thread(Listen) { IsBackground = true }.Start();
        }

        public static void Main(string[] args)
        {
            // Nothing persists: the databases and the sa password live only in this process,
            // unlike SQL Server, which keeps them across restarts.
            new SqlServer(args[0], int.Parse(args[1]), args[2], args.Skip(3).ToArray());
            Thread.Sleep(Timeout.Infinite);
        }

        public void Dispose()
        {
            listener.Stop();
            browser.Close();
        }

        // Answers the instance lookup that SqlClient sends for a "server\instance" data source.
        private void Browse()
        {
            try
            {
                while (true)
                {
                    IPEndPoint from = new IPEndPoint(IPAddress.Any, 0);
                    byte[] request = browser.Receive(ref from);
                    string name = Encoding.ASCII.GetString(request, 1, request.Length - 1).TrimEnd('\0');
                    if (request[0] != 4 || !name.Equals(instanceName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    byte[] text = Encoding.ASCII.GetBytes(string.Format(
                        "ServerName;{0};InstanceName;{1};IsClustered;No;Version;15.0.2000.5;tcp;{2};;",
                        Environment.MachineName, instanceName, ((IPEndPoint)listener.LocalEndpoint).Port));
                    byte[] reply = new byte[] { 5, (byte)text.Length, (byte)(text.Length >> 8) }.Concat(text).ToArray();
                    browser.Send(reply, reply.Length, from);
                }
            }
            catch (Exception)
            {
                // Closed by Dispose.
            }
        }

        private void Listen()
        {
            try
            {
                while (true)
                {
                    TcpClient client = listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }
            catch (Exception)
            {
                // Stopped by Dispose.
            }
        }

        private void Serve(TcpClient client)
        {
            string login = null;
            string database = "master";
            try
            {
                using (client)
                {
                    NetworkStream stream = client.GetStream();
                    BinaryReader reader = new BinaryReader(stream);
                    while (true)
                    {
                        byte type;
                        byte[] message = Read(reader, out type);
                        BinaryWriter reply = new BinaryWriter(new MemoryStream());
                        try
                        {
                            if (type == 0x12)
                                reply.Write(PreLoginReply);
                            else if (type == 0x10)
                                login = Login(message, reply);
                            else if (login != null && type == 0x01)
                                UseDatabase(message, ref database, reply);
                            else if (login != null && type == 0x03)
                                ChangePassword(message, reply);
                            else
                                throw new NotSupportedException("message type " + type);
                        }
                        catch (Exception ex)
                        {
                            reply = new BinaryWriter(new MemoryStream());
                            Error(reply, 50000, 16, "The SQL Server stand-in does not support " + ex.Message);
                            Done(reply, 0xFD, 2);
                        }
                        byte[] body = ((MemoryStream)reply.BaseStream).ToArray();
                        // Each reply goes out as one packet with the end-of-message status and
                        // packet number 1, whatever its size, whereas SQL Server splits a long
                        // reply into packets of the negotiated packet size.
                        stream.Write(new byte[] { 4, 1, (byte)((body.Length + 8) >> 8), (byte)(body.Length + 8), 0, 0, 1, 0 }, 0, 8);
                        stream.Write(body, 0, body.Length);
                    }
                }
            }
            catch (Exception)
            {
                // The client went away.
            }
        }

        // Reads one message, which may span several packets; at the end of the stream it throws.
        private static byte[] Read(BinaryReader reader, out byte type)
        {
            MemoryStream message = new MemoryStream();
            byte[] header;
            do
            {
                header = reader.ReadBytes(8);
                byte[] data = reader.ReadBytes((header[2] << 8 | header[3]) - 8);
                message.Write(data, 0, data.Length);
            }
            while ((header[1] & 1) == 0);
            type = header[0];
            return message.ToArray();
        }

        private string Login(byte[] m, BinaryWriter reply)
        {
            // Only the user name and password are read from LOGIN7; the database named there is
            // ignored and every session starts in master, where SQL Server would switch to that
            // database or fail the login.
            string user = Utf16(m, U16(m, 40), U16(m, 42));
            byte[] password = new byte[U16(m, 46) * 2];
            for (int i = 0; i < password.Length; i++)
            {
                int b = m[U16(m, 44) + i] ^ 0xA5;
                password[i] = (byte)(b << 4 | b >> 4);
            }
            if (user != "sa" || Encoding.Unicode.GetString(password) != saPassword)
            {
                Error(reply, 18456, 14, "Login failed for user '" + user + "'.");
                Done(reply, 0xFD, 2);
                return null;
            }
            Token(reply, 0xE3, w => { w.Write((byte)1); BVarChar(w, "master"); BVarChar(w, "master"); });
            Token(reply, 0xE3, w => w.Write(new byte[] { 7, 5, 0x09, 0x04, 0xD0, 0x00, 0x34, 0 }));
            Token(reply, 0xAD, w =>
            {
                w.Write(new byte[] { 1, 0x74, 0, 0, 4 });
                BVarChar(w, "SQL Server stand-in");
                w.Write(new byte[] { 15, 0, 0x07, 0xD0 });
            });
            Done(reply, 0xFD, 0);
            return user;
        }

        // A SQL batch: after ALL_HEADERS, led by their length, its text.
        private void UseDatabase(byte[] m, ref string database, BinaryWriter reply)
        {
            int text = BitConverter.ToInt32(m, 0);
            string batch = Encoding.Unicode.GetString(m, text, m.Length - text);
            Match use = Regex.Match(batch.Trim(), @"^use \[(.*)\]$", RegexOptions.IgnoreCase);
            if (!use.Success)
                throw new NotSupportedException("this batch: " + batch);
            string name = use.Groups[1].Value.Replace("]]", "]");
            if (databases.Contains(name))
            {
                string old = database;
                Token(reply, 0xE3, w => { w.Write((byte)1); BVarChar(w, name); BVarChar(w, old); });
                database = name;
                Done(reply, 0xFD, 0);
            }
            else
            {
                Error(reply, 911, 16, "Database '" + name + "' does not exist.");
                Done(reply, 0xFD, 2);
            }
        }

        // An RPC of sp_password with @old and @new, as varchar or nvarchar parameters.
        private void ChangePassword(byte[] m, BinaryWriter reply)
        {
            int i = BitConverter.ToInt32(m, 0);
            int nameLength = U16(m, i);
            if (nameLength == 0xFFFF || !Utf16(m, i + 2, nameLength).Equals("sp_password", StringComparison.OrdinalIgnoreCase))
                throw new NotSupportedException("this procedure");
            Dictionary<string, string> args = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (i += 2 + nameLength * 2 + 2; i < m.Length;)
            {
                string name = Utf16(m, i + 1, m[i]);
                i += 1 + m[i] * 2 + 1;
                byte type = m[i];
                if (type != 0xA7 && type != 0xE7)
                    throw new NotSupportedException("parameter type " + type);
                int length = U16(m, i + 8);
                i += 10;
                // Varchar values are decoded with one fixed code page, whatever collation the
                // parameter carries, where SQL Server decodes them by that collation.
                args[name] = length == 0xFFFF ? null : (type == 0xE7 ? Encoding.Unicode : Encoding.GetEncoding(28591)).GetString(m, i, length);
                i += length == 0xFFFF ? 0 : length;
            }
            string oldPassword;
            // Any @loginame argument is ignored and the sa password always changes, whereas SQL
            // Server's sp_password changes the login it names.
            if (args.TryGetValue("@old", out oldPassword) && oldPassword == saPassword)
            {
                saPassword = args["@new"];
                reply.Write((byte)0x79);
                reply.Write(0);
                Done(reply, 0xFE, 0);
            }
            else
            {
                Error(reply, 15151, 16, "Cannot alter the login 'sa', because the old password is not right.");
                Done(reply, 0xFE, 2);
            }
        }

        private void Error(BinaryWriter reply, int number, byte severity, string message)
        {
            Token(reply, 0xAA, w =>
            {
                w.Write(number);
                w.Write((byte)1);
                w.Write(severity);
                w.Write((ushort)message.Length);
                w.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(w, instanceName);
                BVarChar(w, "");
                // The line number is always 1 and the procedure name empty, where SQL Server
                // reports the real ones.
                w.Write(1);
            });
        }

        private static void Done(BinaryWriter reply, byte token, ushort status)
        {
            reply.Write(token);
            reply.Write(status);
            reply.Write((ushort)0);
            reply.Write(0L);
        }

        // Writes a token whose body is preceded by its length as a ushort.
        private static void Token(BinaryWriter reply, byte token, Action<BinaryWriter> write)
        {
            MemoryStream body = new MemoryStream();
            write(new BinaryWriter(body));
            reply.Write(token);
            reply.Write((ushort)body.Length);
            reply.Write(body.ToArray());
        }

        private static void BVarChar(BinaryWriter w, string text)
        {
            w.Write((byte)text.Length);
            w.Write(Encoding.Unicode.GetBytes(text));
        }

        private static int U16(byte[] m, int i)
        {
            return m[i] | m[i + 1] << 8;
        }

        private static string Utf16(byte[] m, int offset, int characters)
        {
            return Encoding.Unicode.GetString(m, offset, characters * 2);
        }
    }
}
