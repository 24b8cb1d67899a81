/*
 * Applies versioned SQL Server schema scripts that are embedded as resources in this assembly.
 * Create reads the stored version through GetCurrentDbVersion and stops if it is at or above
 * ScriptVersion. Otherwise it passes each name in SqlFiles to ExecuteSQLFile, which splits the
 * resource into batches at GO lines, applies text replacements and runs each batch with retries.
 * Only after every file succeeds does UpdateDbVersion record ScriptVersion through SetParams.
 * Subclasses supply the file list and version, and can override where the version is stored.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Linq;
using System.Text;
using System.Reflection;
using System.IO;
using System.Data.SqlClient;
using System.Data;

namespace WeltaVex.Services.Database
{
    public abstract class DatabaseObjectsCreator
    {
        public abstract Version ScriptVersion { get; }
        protected abstract string[] SqlFiles { get; }
        
        /// <summary>
        /// A batch ends at any line that is GO alone, ignoring case and surrounding spaces, and the
        /// GO line itself is dropped. For example, "create table t(x int)", " go ", "select 1"
        /// gives two batches. Two GO lines in a row add an empty batch, which ExecuteSQLFile skips.
        /// "GO 5" is not treated as a separator.
        /// </summary>
        public static string[] SplitSQLBlock(Stream stream)
        {
            List<string> ls = new List<string>();
            using (StreamReader sr = new StreamReader(stream, Encoding.UTF8))
            {
                StringBuilder txt = new StringBuilder();

                while (true)
                {
                    string line = sr.ReadLine();
                    if (line == null)
                        break;
                    if (string.Compare("GO", line.Trim(), true) == 0)
                    {
                        ls.Add(txt.ToString());
                        txt = new StringBuilder();
                    }
                    else
                    {
                        txt.AppendLine(line);
                    }
                }

                // Text after the last GO is kept only if it has non-whitespace content.
                if (!string.IsNullOrWhiteSpace(txt.ToString().Trim()))
                    ls.Add(txt.ToString());
            }
            return ls.ToArray();
        }

        /// <summary>
        /// Uses the same GO splitting rules as the stream overload, but for text already in memory.
        /// </summary>
        public static string[] SplitSQLBlock(string txt)
        {
            List<string> ls = new List<string>();

            using (StringReader stream = new StringReader(txt))
            {
                string line = null;
                StringBuilder sb = new StringBuilder();
                while ((line = stream.ReadLine()) != null)
                {
                    if (string.Compare("GO", line.Trim(), true) == 0)
                    {
                        ls.Add(sb.ToString());
                        sb = new StringBuilder();
                    }
                    else
                    {
                        sb.AppendLine(line);
                    }
                }
                if (!string.IsNullOrWhiteSpace(sb.ToString().Trim()))
                    ls.Add(sb.ToString());
            }
            return ls.ToArray();
        }

        protected string[] GetEmbeddedSQLBlock(string filepath)
        {
            // GetExecutingAssembly is the assembly holding this base class, so every subclass's
            // scripts must be embedded there. An unknown name yields a null stream, which makes
            // the StreamReader constructor throw.
            using (Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream(filepath))
            {
                return SplitSQLBlock(stream);
            }
        }

        public string DbConnectionString { get; private set; }

        public DatabaseObjectsCreator(string targetdbstring)
        {
            DbConnectionString = targetdbstring;
        }

        /// <summary>
        /// When alwaysupdate is true this inserts or overwrites the value and clears BINCONTENT.
        /// When it is false it inserts only if the name is absent, leaving any existing value
        /// untouched.
        /// </summary>
        public virtual void SetParams(string paramname, string paramvalue, bool alwaysupdate)
        {
            using (SqlConnection conn = new SqlConnection(DbConnectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(alwaysupdate?"if exists(select 1 from SYSPARAMS where PARAMNAME=@pname) update SYSPARAMS set PARAMVALUE=@pval,BINCONTENT=null where PARAMNAME=@pname    else insert into SYSPARAMS(PARAMNAME,PARAMVALUE,BINCONTENT) values(@pname,@pval,null) "
                    : "if not exists(select 1 from SYSPARAMS where PARAMNAME=@pname)    insert into SYSPARAMS(PARAMNAME,PARAMVALUE,BINCONTENT) values(@pname,@pval,null) ", conn);
                cmd.Parameters.Add("@pname", SqlDbType.NVarChar).Value = paramname;
                cmd.Parameters.Add("@pval", SqlDbType.NVarChar).Value = paramvalue;
                ExecSQL(cmd, MAXRETRY);
            }
        }

        /// <summary>
        /// Any exception, such as a missing SYSPARAMS table or text that is not a 2–4 part numeric
        /// version, becomes null, which Create treats as a fresh database.
        /// </summary>
        protected virtual Version GetCurrentDbVersion()
        {
            try
            {
                using(SqlConnection conn = new SqlConnection(DbConnectionString))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("select PARAMVALUE from SYSPARAMS where PARAMNAME='WELTAVEX_DB_VERSION'", conn);
                    object obj = cmd.ExecuteScalar();
                    if (obj == null || Convert.IsDBNull(obj)) return null;
                    string verstr = obj.ToString();
                    if (string.IsNullOrWhiteSpace(verstr)) return null;
                    return new Version(verstr);
                }
            }
            catch { return null; }
        }
        public void Create()
        {
            Create(null);
        }

        /// <summary>
        /// Version compares part by part, so a stored 2.19.430 is lower than 2.20.107 because 19
        /// &lt; 20, and every file runs. If any batch fails, the exception escapes before
        /// UpdateDbVersion, so the next call reruns all files from the first.
        /// </summary>
        public void Create(KeyValuePair<string, string>[] replaces)
        {
            Version dbver = GetCurrentDbVersion();
            if (dbver != null && dbver >= ScriptVersion) return;
            if (SqlFiles == null || SqlFiles.Length == 0) return;
            // Every file runs in full, whether or not a previous run already applied parts of it.
            foreach (string script in SqlFiles)
            {
                ExecuteSQLFile(script, replaces);
            }
            UpdateDbVersion();
        }

        protected virtual void UpdateDbVersion()
        {
            SetParams("WELTAVEX_DB_VERSION", ScriptVersion.ToString(), true);
        }

        /// <summary>
        /// One connection and one command are shared by all batches of a file. The 200-second
        /// timeout applies to each batch separately.
        /// </summary>
        protected void ExecuteSQLFile(string filepath, KeyValuePair<string, string>[] replaces)
        {
            string[] sql = this.GetEmbeddedSQLBlock(filepath);
            if (sql == null || sql.Length == 0) return;
            using (SqlConnection conn = new SqlConnection(DbConnectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand();
                cmd.Connection = conn;
                cmd.CommandTimeout = 200;
                foreach (string sqltext in sql)
                {
                    if (string.IsNullOrWhiteSpace(sqltext))
                        continue;
                    cmd.CommandText = ReplaceSQL(sqltext, replaces);
                    ExecSQL(cmd, MAXRETRY);
                }
            }
        }

        /// <summary>
        /// Replacements are ordinal and case-sensitive, applied in array order, each one to the
        /// result of the last. A value that contains a later key is therefore replaced again.
        /// </summary>
        private string ReplaceSQL(string sql, KeyValuePair<string, string>[] replaces)
        {
            string rs = sql;
            if (replaces != null && replaces.Length > 0)
            {
                foreach (KeyValuePair<string, string> r in replaces)
                {
                    rs = rs.Replace(r.Key, r.Value);
                }
            }
            return rs;
        }

        protected const int MAXRETRY = 5;
        /// <summary>
        /// retrytimes counts total attempts: with MAXRETRY 5, a failing batch runs up to five times
        /// with a 100 ms pause between tries, then the last exception is rethrown. A batch that
        /// partly succeeded before failing is run again from its start.
        /// </summary>
        protected void ExecSQL(SqlCommand cmd, int retrytimes)
        {
            int trytimes = 0;
            while (true)
            {
                trytimes++;
                try
                {
                    cmd.ExecuteNonQuery();
                    break;
                }
                catch
                {
                    if (trytimes >= retrytimes)
                        throw;
                }
                Thread.Sleep(100);//sleep if have exception
            }
        }
    }
}
