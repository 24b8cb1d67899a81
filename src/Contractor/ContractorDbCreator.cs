/*
 * Declares the contractor database creator: an ordered list of embedded SQL resources plus a
 * target version for the shared base upgrade logic. Files run one after another, each on its own
 * connection, so a file can rely on objects created by any file listed before it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WeltaVex.Services.Database.Contractor
{
    public class ContractorDbCreator: DatabaseObjectsCreator
    {
        /// <summary>
        /// Uses the base SYSPARAMS table and WELTAVEX_DB_VERSION key; raising this value reruns
        /// every file below.
        /// </summary>
        const string VERSION = "2.20.211";

        public ContractorDbCreator(string targetdbstring) : base(targetdbstring) { }
        /// <summary>
        /// Array order is execution order, so moving an entry can make a script reference objects
        /// that do not exist yet.
        /// </summary>
        static readonly string[] Files = new string[]{	"tables.sql",
	"fn_pub.sql",
	"update.sql",
	"index.sql",
	"initdata.sql",
	"pro_deluser.sql",
	"appmodules.sql",
	"securitynavnode.sql",
	"pro_useracl.sql",	
	"pro_assignjobsitemachine.sql",
	"pro_pm_alerts.sql",
	"pro_machineaudit.sql",
	"pro_rental.sql",
	"view.sql",
	"pro_workorder.sql",
	"pro_jobsite.sql",
    "fn_getnames.sql"};
        protected override string[] SqlFiles
        {
            get
            {
                // GetType() gives the runtime type, so a class derived from this one in another
                // namespace would look up resources under its own namespace.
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

    }
}
