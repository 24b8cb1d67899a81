/*
 * Declares the master database creator. Unlike the base class, it stores parameters and its
 * version in SYS_PARAMS rather than SYSPARAMS. It overrides both SetParams and GetCurrentDbVersion
 * so Create reads and writes the same table, while the inherited UpdateDbVersion and
 * ExecuteSQLFile are reused unchanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Data.SqlClient;
using System.Data;

namespace WeltaVex.Services.Database.MasterDb
{
    public class MasterDbObjectsCreator : DatabaseObjectsCreator
    {
        const string VERSION = "2.19.430";

        public MasterDbObjectsCreator(string targetdbstring): base(targetdbstring)
        {
        }
        /// <summary>
        /// Names are used as given, and manifest resource lookup is case-sensitive, so "MSTDB.SQL"
        /// must match the embedded name's casing exactly. Files run in this order.
        /// </summary>
        static readonly string[] Files = new string[]{"MSTDB.SQL", "UPDATE.SQL", "INDEX.SQL", "MSTDB_PRO.SQL", "appmodules.sql","license.sql","autoservice.sql"};

        protected override string[] SqlFiles
        {
            get
            {
                string nspace = this.GetType().Namespace + ".";
                List<string> rtn = new List<string>();
                foreach (string x in Files)
                {
                    rtn.Add(nspace + x);
                }
                return rtn.ToArray();
            }
        }

        public override Version ScriptVersion
        {
            get { return new Version(VERSION); }
        }

        /// <summary>
        /// Keeps the base semantics: alwaysupdate true overwrites the value and clears BINCONTENT,
        /// while false inserts only when the name is missing. Only the table name differs from the
        /// base.
        /// </summary>
        public override void SetParams(string paramname, string paramvalue, bool alwaysupdate)
        {
            using (SqlConnection conn = new SqlConnection(DbConnectionString))
            {
                conn.Open();
                SqlCommand cmd = new SqlCommand(alwaysupdate? "if exists(select 1 from SYS_PARAMS where PARAMNAME=@pname) update SYS_PARAMS set PARAMVALUE=@pval,BINCONTENT=null where PARAMNAME=@pname    else insert into SYS_PARAMS(PARAMNAME,PARAMVALUE,BINCONTENT) values(@pname,@pval,null) "
                    :"if not exists(select 1 from SYS_PARAMS where PARAMNAME=@pname)    insert into SYS_PARAMS(PARAMNAME,PARAMVALUE,BINCONTENT) values(@pname,@pval,null) ", conn);
                cmd.Parameters.Add("@pname", SqlDbType.NVarChar).Value = paramname;
                cmd.Parameters.Add("@pval", SqlDbType.NVarChar).Value = paramvalue;
                ExecSQL(cmd, MAXRETRY);
            }
        }

        /// <summary>
        /// Reads WELTAVEX_DB_VERSION from SYS_PARAMS; the inherited UpdateDbVersion writes that key
        /// through the overridden SetParams, so the read and the write use the same table.
        /// </summary>
        protected override Version GetCurrentDbVersion()
        {
            // Failures such as a missing SYS_PARAMS table or an unparsable value return null, so
            // Create runs every file as for a new database.
            try
            {
                using (SqlConnection conn = new SqlConnection(DbConnectionString))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("select PARAMVALUE from SYS_PARAMS where PARAMNAME='WELTAVEX_DB_VERSION'", conn);
                    object obj = cmd.ExecuteScalar();
                    if (obj == null || Convert.IsDBNull(obj)) return null;
                    string verstr = obj.ToString();
                    if (string.IsNullOrWhiteSpace(verstr)) return null;
                    return new Version(verstr);
                }
            }
            catch { return null; }
        }
    }
}
