/*
 * Declares the admin database creator, which hands the base class an ordered list of embedded SQL
 * resource names and a target version. The base Create runs these files in this order only when
 * the stored WELTAVEX_DB_VERSION is missing, unreadable or lower than VERSION.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeltaVex.Services.Database.AdminDb
{
    public class AdminDbObjectsCreator: DatabaseObjectsCreator
    {
        /// <summary>
        /// Uses the base SYSPARAMS table and WELTAVEX_DB_VERSION key; raising this value reruns
        /// every file below.
        /// </summary>
        const string VERSION = "2.20.107";

        public AdminDbObjectsCreator(string targetdbstring) : base(targetdbstring) { }
        static readonly string[] Files = new string[]{"admin_tables.sql",
	"fn_pub.sql",
	"update.sql",
	"index.sql",
	"pro.sql",
	"adminview.sql",
	"pro_findapiasset.sql",
	"pro_device.sql"};
        protected override string[] SqlFiles
        {
            get
            {
                string nspace = this.GetType().Namespace + ".";
                List<string> rtn = new List<string>();
                foreach (string x in Files)
                {
                    // Prefixing with the runtime type's namespace turns "pro.sql" into
                    // "WeltaVex.Services.Database.AdminDb.pro.sql", which must exactly match the
                    // embedded resource name.
                    rtn.Add(nspace + x);
                }
                return rtn.ToArray();
            }
        }

        public override Version ScriptVersion
        {
            get { return new Version(VERSION); }
        }
    }
}
