/*
 * Declares the report database creator, which keeps its version under FLEET_RPTDB_VERSION in
 * SYSPARAMS instead of the base key. It overrides both the version read and the version write, so
 * its 1.20.205 is compared only with that key and never with WELTAVEX_DB_VERSION.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using WeltaVex.Services.Database;
using System.Data.SqlClient;

namespace WeltaVex.Services.Database.ReportDb
{
    public class ReportDbCreator : DatabaseObjectsCreator
    {
        const string VERSION = "1.20.205"; 

        public ReportDbCreator(string targetdbstring) : base(targetdbstring) { }

        public override Version ScriptVersion
        {
            get { return new Version(VERSION); }            
        }

        /// <summary>
        /// Execution order follows this array; for example, the table scripts come before
        /// "alter.sql", "view.sql" and the procedure scripts.
        /// </summary>
        static string[] Files = new[]{
            "tables.sql",
            "tables_us.sql",
            "alter.sql",
            "view.sql",
            "init.sql",
            "pro_assetdatasource.sql",
            "pro_updateasset.sql",
            "pro_cat.sql",
            "index.sql",
            "pro_recalcidle_odo_enginhours.sql",
            "pro_getNonCalampEvent.sql", 
            "delete.sql",
            "calamp_eventtypes.sql",
            "pro_recalc_enginehours.sql",
            "pro_getlocationhistory.sql",
            "pro_asset_audit.sql",
            "HarshDrivingParams.sql",
            "pro_calamp.sql",
            "init_datasourcemapping.sql"
        };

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

        /// <summary>
        /// A missing row, empty value, unparsable text or any database error returns null, which
        /// makes Create run every file.
        /// </summary>
        protected override Version GetCurrentDbVersion()
        {
            try
            {
                using (SqlConnection conn = new SqlConnection(DbConnectionString))
                {
                    conn.Open();
                    SqlCommand cmd = new SqlCommand("select PARAMVALUE from SYSPARAMS where PARAMNAME='FLEET_RPTDB_VERSION'", conn);
                    object obj = cmd.ExecuteScalar();
                    if (obj == null || Convert.IsDBNull(obj)) return null;
                    string verstr = obj.ToString();
                    if (string.IsNullOrWhiteSpace(verstr)) return null;
                    return new Version(verstr);
                }
            }
            catch { return null; }
        }

        /// <summary>
        /// Calls the inherited SetParams with alwaysupdate true, so any earlier FLEET_RPTDB_VERSION
        /// value is overwritten with ScriptVersion.
        /// </summary>
        protected override void UpdateDbVersion()
        {
            SetParams("FLEET_RPTDB_VERSION", ScriptVersion.ToString(), true);
        }
    }
}
