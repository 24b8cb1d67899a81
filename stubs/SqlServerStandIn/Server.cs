// A stand-in for Microsoft SQL Server, which does not run on these machines. It speaks TDS 7.4 without
// encryption, as far as System.Data.SqlClient needs, takes any user and password, keeps one catalog a
// database name in memory and runs only the statements that WeltaVex.Services.Database sends; it
// refuses everything else with an error that quotes the statement.
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace SqlServerStandIn
{
    public class Catalog
    {
        public readonly Dictionary<string, Dictionary<string, string>> Tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
        public readonly List<string> Batches = new List<string>();
    }

    public class SqlError : Exception
    {
        public readonly int Number;

        public SqlError(int number, string message) : base(message)
        {
            Number = number;
        }
    }

    public class Server
    {
        const RegexOptions OPT = RegexOptions.IgnoreCase | RegexOptions.Singleline;
        static readonly byte[] Collation = { 0x09, 0x04, 0xD0, 0x00, 0x34 };
        readonly Dictionary<string, Catalog> dbs = new Dictionary<string, Catalog>(StringComparer.OrdinalIgnoreCase);
        readonly TcpListener listener;

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        public static void Main(string[] args)
        {
            Server srv = new Server(args.Length > 0 ? int.Parse(args[0]) : 1433);
            Console.WriteLine("SQL Server stand-in listening on 127.0.0.1:" + srv.Port);
            Thread.Sleep(Timeout.Infinite);
        }

        public Server(int port)
        {
            listener = new TcpListener(IPAddress.Loopback, port);
            listener.Start();
            new Thread(Accept) { IsBackground = true }.Start();
        }

        /// <summary>
        /// A database name with no catalog yet gets an empty one here, so a login or batch works
        /// for any name; SQL Server refuses to open a database that does not exist.
        /// </summary>
        public Catalog Get(string db)
        {
            lock (dbs)
            {
                Catalog cat;
                if (!dbs.TryGetValue(db, out cat))
                    dbs[db] = cat = new Catalog();
                return cat;
            }
        }

        void Accept()
        {
            while (true)
            {
                TcpClient client = listener.AcceptTcpClient();
                new Thread(() => Serve(client)) { IsBackground = true }.Start();
            }
        }

        void Serve(TcpClient client)
        {
            string db = "";
            using (client)
            using (NetworkStream s = client.GetStream())
            {
                try
                {
                    while (true)
                    {
                        int type;
                        byte[] b = Read(s, out type);
                        MemoryStream ms = new MemoryStream();
                        BinaryWriter w = new BinaryWriter(ms);
                        if (type == 0x12)
                        {
                            // PRELOGIN: VERSION, ENCRYPTION (not supported), INSTOPT, THREADID, MARS.
                            w.Write(new byte[] { 0, 0, 26, 0, 6, 1, 0, 32, 0, 1, 2, 0, 33, 0, 1, 3, 0, 34, 0, 0, 4, 0, 34, 0, 1, 0xFF, 16, 0, 0, 0, 0, 0, 2, 0, 0 });
                        }
                        else if (type == 0x10)
                        {
                            db = Encoding.Unicode.GetString(b, BitConverter.ToUInt16(b, 68), BitConverter.ToUInt16(b, 70) * 2);
                            Token(w, 0xE3, t => { t.Write((byte)7); t.Write((byte)5); t.Write(Collation); t.Write((byte)0); });
                            Token(w, 0xE3, t => { t.Write((byte)1); BVarChar(t, db); t.Write((byte)0); });
                            Token(w, 0xAD, t => { t.Write((byte)1); t.Write(new byte[] { 0x74, 0, 0, 4 }); BVarChar(t, "SqlServerStandIn"); t.Write(16); });
                            Done(w, 0xFD, 0, 0);
                        }
                        else if (type == 0x01)
                        {
                            int h = BitConverter.ToInt32(b, 0);
                            Run(w, db, Encoding.Unicode.GetString(b, h, b.Length - h), new Dictionary<string, string>(), 0xFD);
                        }
                        else if (type == 0x03)
                        {
                            Rpc(w, db, b);
                        }
                        Send(s, ms.ToArray());
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        static byte[] Read(Stream s, out int type)
        {
            MemoryStream ms = new MemoryStream();
            byte[] hdr = new byte[8];
            do
            {
                s.ReadExactly(hdr);
                byte[] body = new byte[(hdr[2] << 8 | hdr[3]) - 8];
                s.ReadExactly(body);
                ms.Write(body);
            } while ((hdr[1] & 1) == 0);
            type = hdr[0];
            return ms.ToArray();
        }

        static void Send(Stream s, byte[] data)
        {
            for (int i = 0, id = 1; i < data.Length; i += 4088, id++)
            {
                int n = Math.Min(4088, data.Length - i);
                s.Write(new byte[] { 4, (byte)(i + n == data.Length ? 1 : 0), (byte)((n + 8) >> 8), (byte)(n + 8), 0, 0, (byte)id, 0 });
                s.Write(data, i, n);
            }
        }

        /// <summary>
        /// sp_executesql with nvarchar parameters: the statement, its declarations, then the values.
        /// </summary>
        void Rpc(BinaryWriter w, string db, byte[] b)
        {
            int p = BitConverter.ToInt32(b, 0) + 6;
            List<string> vals = new List<string>();
            Dictionary<string, string> prm = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            while (p < b.Length)
            {
                string name = Encoding.Unicode.GetString(b, p + 1, b[p] * 2);
                p += b[p] * 2 + 2;
                bool plp = BitConverter.ToUInt16(b, p + 1) == 0xFFFF;
                p += 8;
                string val = null;
                if (plp && BitConverter.ToInt64(b, p) != -1)
                {
                    MemoryStream v = new MemoryStream();
                    for (p += 8; BitConverter.ToInt32(b, p) != 0; p += 4 + BitConverter.ToInt32(b, p))
                        v.Write(b, p + 4, BitConverter.ToInt32(b, p));
                    p += 4;
                    val = Encoding.Unicode.GetString(v.ToArray());
                }
                else if (plp)
                {
                    p += 8;
                }
                else
                {
                    int len = BitConverter.ToUInt16(b, p);
                    p += 2;
                    if (len != 0xFFFF)
                    {
                        val = Encoding.Unicode.GetString(b, p, len);
                        p += len;
                    }
                }
                vals.Add(val);
                prm[name] = val;
            }
            Run(w, db, vals[0], prm, 0xFE);
        }

        void Run(BinaryWriter w, string db, string sql, Dictionary<string, string> prm, byte done)
        {
            Console.WriteLine("[" + db + "] " + sql.Trim());
            Catalog cat = Get(db);
            try
            {
                List<string> rows;
                lock (cat)
                {
                    cat.Batches.Add(sql);
                    rows = Execute(cat.Tables, sql, prm);
                }
                if (rows != null)
                {
                    w.Write((byte)0x81);
                    w.Write((short)1);
                    w.Write(0);
                    w.Write((short)1);
                    w.Write((byte)0xE7);
                    w.Write((short)8000);
                    w.Write(Collation);
                    BVarChar(w, "PARAMVALUE");
                    foreach (string r in rows)
                    {
                        w.Write((byte)0xD1);
                        w.Write((ushort)(r == null ? 0xFFFF : r.Length * 2));
                        w.Write(Encoding.Unicode.GetBytes(r ?? ""));
                    }
                }
                // Create, insert and update report a count of zero here, while SQL Server reports
                // the rows an insert or update touched.
                Done(w, done, 0x10, rows == null ? 0 : rows.Count);
            }
            catch (Exception e)
            {
                int num = e is SqlError ? ((SqlError)e).Number : 50000;
                Console.WriteLine("[" + db + "] error " + num + ": " + e.Message);
                Token(w, 0xAA, t =>
                {
                    t.Write(num);
                    t.Write((byte)1);
                    t.Write((byte)16);
                    t.Write((ushort)e.Message.Length);
                    t.Write(Encoding.Unicode.GetBytes(e.Message));
                    BVarChar(t, "SqlServerStandIn");
                    BVarChar(t, "");
                    t.Write(1);
                });
                Done(w, done, 2, 0);
            }
        }

        /// <summary>
        /// Returns the rows of a select, or null for any other statement.
        /// </summary>
        static List<string> Execute(Dictionary<string, Dictionary<string, string>> tables, string sql, Dictionary<string, string> prm)
        {
            // Comments are stripped from the whole text, even inside quotes, and what remains is
            // matched as one statement. SQL Server parses a batch statement by statement and
            // leaves -- inside a string literal alone.
            string st = Regex.Replace(sql, @"--[^\n]*|/\*.*?\*/", "", OPT).Trim();
            Match m;
            if (st == "")
                return null;
            if ((m = Regex.Match(st, @"^(if\s+object_id\('(\w+)'\)\s+is\s+null\s+)?create\s+table\s+(\w+)\s*\(.*\)$", OPT)).Success)
            {
                if (m.Groups[1].Success && tables.ContainsKey(m.Groups[2].Value))
                    return null;
                if (tables.ContainsKey(m.Groups[3].Value))
                    throw new SqlError(2714, "There is already an object named '" + m.Groups[3].Value + "' in the database.");
                // The column list is dropped and a table is only a PARAMNAME to PARAMVALUE map,
                // unlike SQL Server, which keeps every declared column.
                tables[m.Groups[3].Value] = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                return null;
            }
            // The upserts of SetParams: update or insert, or with "not exists" insert only.
            m = Regex.Match(st, @"^if\s+(not\s+)?exists\(select 1 from (\w+) where PARAMNAME=@pname\)\s+(update \2 set PARAMVALUE=@pval,BINCONTENT=null where PARAMNAME=@pname\s+else\s+)?insert into \2\(PARAMNAME,PARAMVALUE,BINCONTENT\) values\(@pname,@pval,null\)$", OPT);
            if (m.Success && m.Groups[1].Success != m.Groups[3].Success)
            {
                Dictionary<string, string> t = Table(tables, m.Groups[2].Value);
                if (m.Groups[3].Success || !t.ContainsKey(prm["@pname"]))
                    t[prm["@pname"]] = prm["@pval"];
                return null;
            }
            if ((m = Regex.Match(st, @"^select PARAMVALUE from (\w+) where PARAMNAME='([^']*)'$", OPT)).Success)
            {
                string val;
                return Table(tables, m.Groups[1].Value).TryGetValue(m.Groups[2].Value, out val) ? new List<string> { val } : new List<string>();
            }
            throw new SqlError(50000, "The stand-in cannot run: " + st);
        }

        static Dictionary<string, string> Table(Dictionary<string, Dictionary<string, string>> tables, string name)
        {
            Dictionary<string, string> t;
            if (!tables.TryGetValue(name, out t))
                throw new SqlError(208, "Invalid object name '" + name + "'.");
            return t;
        }

        static void Token(BinaryWriter w, byte token, Action<BinaryWriter> body)
        {
            MemoryStream ms = new MemoryStream();
            body(new BinaryWriter(ms));
            w.Write(token);
            w.Write((ushort)ms.Length);
            w.Write(ms.ToArray());
        }

        static void BVarChar(BinaryWriter w, string s)
        {
            w.Write((byte)s.Length);
            w.Write(Encoding.Unicode.GetBytes(s));
        }

        static void Done(BinaryWriter w, byte token, short status, long count)
        {
            w.Write(token);
            w.Write(status);
            w.Write((short)0);
            w.Write(count);
        }
    }
}
