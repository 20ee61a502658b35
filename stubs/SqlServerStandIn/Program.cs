// Stand-in for SQL Server, the database server that VR2's System.Data.SqlClient talks to (none is
// served here). A small TDS server on 127.0.0.1 that speaks the part of TDS Mono's managed SqlClient
// uses: PRELOGIN (no encryption), LOGIN7, SQL batches and sp_executesql RPCs (nvarchar and int
// parameters), answering with text-column result sets, DONE row counts and ERROR tokens. Every
// statement runs in SQLite as written, in FOLDER/DBNAME.db, parameters bound by name; only
// "IF OBJECT_ID(@t, 'U') IS NOT NULL SELECT 'true' ELSE SELECT 'false'" is answered from SQLite's
// own table list, and an IDENTITY column is made SQLite's own row number (INTEGER PRIMARY KEY
// AUTOINCREMENT).
// Usage: mono SqlServerStandIn.exe PORT FOLDER
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace SqlServerStandIn
{
    static class Program
    {
        static string folder;

        // VERSION 11.0, ENCRYPTION 2 (not supported), INSTOPT 0, MARS 0
        static readonly byte[] PreLogin = { 0, 0, 21, 0, 6, 1, 0, 27, 0, 1, 2, 0, 28, 0, 1, 4, 0, 29, 0, 1, 0xFF, 11, 0, 0, 0, 0, 0, 2, 0, 0 };

        // SQL_Latin1_General_CP1_CI_AS
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };

        static void Main(string[] args)
        {
            folder = args[1];
            Directory.CreateDirectory(folder);
            TcpListener listener = new TcpListener(IPAddress.Loopback, int.Parse(args[0]));
            listener.Start();
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        static void Serve(TcpClient client)
        {
            SqliteConnection db = null;
            try {
                NetworkStream s = client.GetStream();
                byte type;
                byte[] msg;
                while ((msg = Read(s, out type)) != null) {
                    MemoryStream o = new MemoryStream();
                    BinaryWriter w = new BinaryWriter(o);
                    if (type == 0x12) w.Write(PreLogin);
                    else if (type == 0x10) {
                        // LOGIN7: the database name's offset and length are at 68 and 70; answered with
                        // ENVCHANGE database and collation, LOGINACK for TDS 7.4 and DONE
                        string name = Encoding.Unicode.GetString(msg, BitConverter.ToUInt16(msg, 68), BitConverter.ToUInt16(msg, 70) * 2);
                        if (name.Length == 0) name = "master";
                        db = new SqliteConnection("Data Source=" + Path.Combine(folder, name + ".db"));
                        db.Open();
                        Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, name); BVarChar(t, ""); });
                        Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
                        Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SqlServerStandIn"); t.Write(new byte[] { 11, 0, 0, 0 }); });
                        Done(w, 0, 0, 0);
                    }
                    // SQL batch: the text follows ALL_HEADERS, whose first 4 bytes are its length
                    else if (type == 0x01) Run(w, db, Encoding.Unicode.GetString(msg, BitConverter.ToInt32(msg, 0), msg.Length - BitConverter.ToInt32(msg, 0)), new List<SqliteParameter>());
                    else if (type == 0x03) Rpc(w, db, msg);
                    // attention (cancel)
                    else if (type == 0x06) Done(w, 0x20, 0, 0);
                    Send(s, o.ToArray());
                }
            }
            catch (Exception) { }
            finally {
                if (db != null) db.Dispose();
                client.Close();
            }
        }

        /// <summary>sp_executesql: the statement, the declarations (unused), then the named values.</summary>
        static void Rpc(BinaryWriter w, SqliteConnection db, byte[] msg)
        {
            int p = BitConverter.ToInt32(msg, 0);
            int nameLen = BitConverter.ToUInt16(msg, p);
            p += 2 + (nameLen == 0xFFFF ? 2 : nameLen * 2) + 2;
            string sql = null;
            List<SqliteParameter> pars = new List<SqliteParameter>();
            for (int i = 0; p < msg.Length; i++) {
                string name = Encoding.Unicode.GetString(msg, p + 1, msg[p] * 2);
                p += 1 + msg[p] * 2 + 1;
                byte t = msg[p++];
                object v;
                if (t == 0x26) {
                    int len = msg[p + 1];
                    p += 2;
                    v = len == 0 ? (object)DBNull.Value : len == 1 ? msg[p] : len == 2 ? BitConverter.ToInt16(msg, p) : len == 4 ? BitConverter.ToInt32(msg, p) : (object)BitConverter.ToInt64(msg, p);
                    p += len;
                }
                else if (t == 0xE7 || t == 0xEF) {
                    int len = BitConverter.ToUInt16(msg, p + 7);
                    p += 9;
                    v = len == 0xFFFF ? (object)DBNull.Value : Encoding.Unicode.GetString(msg, p, len);
                    if (len != 0xFFFF) p += len;
                }
                else {
                    Error(w, "Parameter type 0x" + t.ToString("X2") + " is not supported");
                    return;
                }
                if (i == 0) sql = (string)v;
                else if (i > 1) pars.Add(new SqliteParameter(name, v));
            }
            Run(w, db, sql, pars);
        }

        static void Run(BinaryWriter w, SqliteConnection db, string sql, List<SqliteParameter> pars)
        {
            try {
                SqliteCommand cmd = db.CreateCommand();
                sql = Regex.Replace(sql, @"\b\w+ IDENTITY\(\d+, *\d+\)", "INTEGER PRIMARY KEY AUTOINCREMENT", RegexOptions.IgnoreCase);
                cmd.CommandText = Regex.Replace(sql, @"IF OBJECT_ID\((@\w+), *'U'\) IS NOT NULL SELECT 'true' ELSE SELECT 'false'",
                    "SELECT CASE WHEN EXISTS(SELECT 1 FROM sqlite_master WHERE type='table' AND name=$1 COLLATE NOCASE) THEN 'true' ELSE 'false' END", RegexOptions.IgnoreCase);
                foreach (SqliteParameter par in pars) cmd.Parameters.Add(par);
                using (SqliteDataReader r = cmd.ExecuteReader()) {
                    do {
                        if (r.FieldCount == 0) continue;
                        w.Write((byte)0x81);
                        w.Write((ushort)r.FieldCount);
                        for (int i = 0; i < r.FieldCount; i++) {
                            w.Write(0);
                            w.Write((ushort)1);
                            w.Write((byte)0xE7);
                            w.Write((ushort)8000);
                            w.Write(Collation);
                            BVarChar(w, r.GetName(i));
                        }
                        long rows = 0;
                        for (; r.Read(); rows++) {
                            w.Write((byte)0xD1);
                            for (int i = 0; i < r.FieldCount; i++) {
                                if (r.IsDBNull(i)) { w.Write((ushort)0xFFFF); continue; }
                                byte[] b = Encoding.Unicode.GetBytes(Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture));
                                w.Write((ushort)b.Length);
                                w.Write(b);
                            }
                        }
                        Done(w, 0x11, 0xC1, rows);
                    } while (r.NextResult());
                    Done(w, r.RecordsAffected >= 0 ? 0x10 : 0, 0, Math.Max(r.RecordsAffected, 0));
                }
            }
            catch (Exception e) {
                Error(w, e.Message);
            }
        }

        static void Error(BinaryWriter w, string message)
        {
            Token(w, 0xAA, t => {
                t.Write(50000);
                t.Write((byte)1);
                t.Write((byte)16);
                t.Write((ushort)message.Length);
                t.Write(Encoding.Unicode.GetBytes(message));
                BVarChar(t, "SqlServerStandIn");
                BVarChar(t, "");
                t.Write(1);
            });
            Done(w, 0x02, 0, 0);
        }

        static void Done(BinaryWriter w, int status, int curCmd, long rows)
        {
            w.Write((byte)0xFD);
            w.Write((ushort)status);
            w.Write((ushort)curCmd);
            w.Write(rows);
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream m = new MemoryStream();
            body(new BinaryWriter(m));
            w.Write(token);
            w.Write((ushort)m.Length);
            w.Write(m.ToArray());
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        /// <summary>One message, joined from its packets; null when the client has gone.</summary>
        static byte[] Read(Stream s, out byte type)
        {
            MemoryStream m = new MemoryStream();
            byte[] h = new byte[8];
            type = 0;
            do {
                if (!Fill(s, h)) return null;
                type = h[0];
                byte[] b = new byte[(h[2] << 8 | h[3]) - 8];
                if (!Fill(s, b)) return null;
                m.Write(b, 0, b.Length);
            } while ((h[1] & 1) == 0);
            return m.ToArray();
        }

        static bool Fill(Stream s, byte[] b)
        {
            for (int n = 0, r; n < b.Length; n += r)
                if ((r = s.Read(b, n, b.Length - n)) <= 0) return false;
            return true;
        }

        /// <summary>A response, as type 4 packets of at most 4096 bytes.</summary>
        static void Send(Stream s, byte[] d)
        {
            for (int i = 0; i == 0 || i < d.Length; i += 4088) {
                int n = Math.Min(4088, d.Length - i);
                byte[] p = new byte[n + 8];
                p[0] = 4;
                p[1] = (byte)(i + n >= d.Length ? 1 : 0);
                p[2] = (byte)((n + 8) >> 8);
                p[3] = (byte)(n + 8);
                p[6] = 1;
                Array.Copy(d, i, p, 8, n);
                s.Write(p, 0, p.Length);
            }
        }
    }
}
