// Stands in for: the Microsoft SQL Server instance holding the store database. Listens on 127.0.0.1 and
// speaks TDS 7.4 to System.Data.SqlClient: pre-login (no encryption), SQL login of one user, SQL batches
// (answered with DONE) and RPC calls of stored procedures, answered by Procedures from the data folder.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace SqlServerStandIn
{
    public sealed class TdsServer : IDisposable
    {
        private readonly TcpListener listener;
        private readonly string user, password;
        private readonly Procedures procedures;
        private volatile bool stopped;

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        private TdsServer(int port, string dataFolder, string user, string password, string recordsFolder)
        {
            this.user = user;
            this.password = password;
            dataFolder = Path.GetFullPath(dataFolder);
            procedures = new Procedures(dataFolder, Path.GetFullPath(recordsFolder ?? Path.Combine(Path.GetDirectoryName(dataFolder), "records")));
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        /// <summary>Starts listening on 127.0.0.1:port (0 picks a free port, see Port); records default to "records" beside the data folder.</summary>
        public static TdsServer Start(int port, string dataFolder, string user = "varasto", string password = "StandIn#2024", string recordsFolder = null)
        {
            var server = new TdsServer(port, dataFolder, user, password, recordsFolder);
            server.listener.Start();
            new Thread(server.Accept) { IsBackground = true, Name = "TdsServer" }.Start();
            return server;
        }

        public void Dispose()
        {
            stopped = true;
            listener.Stop();
        }

        private void Accept()
        {
            while (!stopped)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { if (stopped) return; continue; }
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        private void Serve(TcpClient client)
        {
            int packetSize = 4096;
            try
            {
                using (client)
                using (var s = client.GetStream())
                {
                    while (true)
                    {
                        byte[] msg = TdsPackets.Read(s, out byte type);
                        if (msg == null) return;
                        byte[] reply;
                        switch (type)
                        {
                            // The client's pre-login options are not read; every client gets the
                            // same reply, which declines encryption.
                            case 0x12: reply = PreLogin(); break;
                            case 0x10:
                                reply = Login(msg, ref packetSize, out bool ok);
                                if (!ok) { TdsPackets.Write(s, 4, reply, packetSize); return; }
                                break;
                            case 0x03: reply = procedures.Rpc(msg); break;
                            case 0x06: reply = new TdsWriter().Done(0xFD, 0x20).ToArray(); break;
                            // Other messages, SQL batches among them, get an empty DONE without
                            // running any text, so a query or SET statement sent as a batch
                            // returns no rows and no error.
                            default: reply = new TdsWriter().Done(0xFD, 0).ToArray(); break;
                        }
                        TdsPackets.Write(s, 4, reply, packetSize);
                    }
                }
            }
            catch (IOException) { }
            catch (Exception ex) { Console.Error.WriteLine("TdsServer: " + ex); }
        }

        private static byte[] PreLogin()
        {
            // Options VERSION, ENCRYPTION (ENCRYPT_NOT_SUP), INSTOPT, THREADID, MARS, then terminator.
            byte[][] data = { new byte[] { 13, 0, 0x10, 0x00, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[4], new byte[] { 0 } };
            var w = new TdsWriter();
            int offset = data.Length * 5 + 1;
            for (int i = 0; i < data.Length; i++)
            {
                w.U8(i).U8(offset >> 8).U8(offset).U8(0).U8(data[i].Length);
                offset += data[i].Length;
            }
            w.U8(0xFF);
            foreach (var d in data) w.Bytes(d);
            return w.ToArray();
        }

        private byte[] Login(byte[] msg, ref int packetSize, out bool ok)
        {
            var r = new TdsReader(msg) { Pos = 8 };
            int requestedSize = r.I32();
            string Field(int at, bool secret)
            {
                r.Pos = at;
                int off = r.U16(), len = r.U16();
                var b = new byte[len * 2];
                Array.Copy(msg, off, b, 0, b.Length);
                if (secret)
                    for (int i = 0; i < b.Length; i++) { int x = b[i] ^ 0xA5; b[i] = (byte)((x << 4) | (x >> 4)); }
                return Encoding.Unicode.GetString(b);
            }
            string login = Field(40, false), pass = Field(44, true), database = Field(68, false);
            var w = new TdsWriter();
            ok = login == user && pass == password;
            if (!ok)
            {
                Console.WriteLine($"Login failed for user '{login}'");
                return w.Error(18456, $"Login failed for user '{login}'.", 14, 1).Done(0xFD, 0x02).ToArray();
            }
            if (requestedSize >= 512 && requestedSize <= 32767) packetSize = requestedSize;
            // The requested database is not checked: any name is acknowledged, where SQL Server
            // refuses a login to a database that does not exist.
            if (database.Length == 0) database = "master";
            w.Sized(0xE3, t => t.U8(1).BVarChar(database).BVarChar("master"));
            w.Sized(0xE3, t => t.U8(7).U8(5).Bytes(TdsType.DefaultCollation).U8(0));
            w.Sized(0xE3, t => t.U8(2).BVarChar("us_english").BVarChar(""));
            w.Sized(0xAD, t => t.U8(1).U8(0x74).U8(0).U8(0).U8(4).BVarChar("Microsoft SQL Server").U8(13).U8(0).U8(0x10).U8(0));
            string size = packetSize.ToString();
            w.Sized(0xE3, t => t.U8(4).BVarChar(size).BVarChar("4096"));
            return w.Done(0xFD, 0).ToArray();
        }
    }
}
