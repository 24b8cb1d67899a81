using System;
using System.Collections.Generic;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using SqlServerStandIn;
using WeltaVex.Services.Database.AdminDb;
using WeltaVex.Services.Database.Contractor;
using WeltaVex.Services.Database.MasterDb;
using WeltaVex.Services.Database.ReportDb;
using Xunit;

namespace WeltaVex.Services.Database.Tests
{
    public class DatabaseObjectsCreatorTests
    {
        static readonly Server srv = new Server(0);
        static int dbcount;

        [Fact]
        public void SplitSQLBlockEndsBatchesOnGoLinesOnly()
        {
            string nl = Environment.NewLine;
            // First case traced: " go " and "Go" each end a batch, the second one empty, while
            // "GOTO x" stays inside. The whitespace-only tail after the last GO yields nothing,
            // and kept lines are rejoined with Environment.NewLine. Second case: text after the
            // last GO still forms a batch.
            string[][] rtn = { new[] { "a" + nl + "GOTO x" + nl, "", "b" + nl }, new[] { "a" + nl, "c" + nl } };
            string[] txt = { "a\nGOTO x\n go \nGo\nb\nGO\n  \n", "a\nGO\nc" };
            for (int i = 0; i < txt.Length; i++)
            {
                Assert.Equal(rtn[i], DatabaseObjectsCreator.SplitSQLBlock(txt[i]));
                Assert.Equal(rtn[i], DatabaseObjectsCreator.SplitSQLBlock(new MemoryStream(Encoding.UTF8.GetBytes(txt[i]))));
            }
        }

        [Theory]
        [InlineData(typeof(AdminDbObjectsCreator), "SYSPARAMS", "WELTAVEX_DB_VERSION")]
        [InlineData(typeof(ContractorDbCreator), "SYSPARAMS", "WELTAVEX_DB_VERSION")]
        [InlineData(typeof(MasterDbObjectsCreator), "SYS_PARAMS", "WELTAVEX_DB_VERSION")]
        [InlineData(typeof(ReportDbCreator), "SYSPARAMS", "FLEET_RPTDB_VERSION")]
        public void CreateRunsScriptsUntilVersionStands(Type type, string table, string key)
        {
            Catalog cat;
            DatabaseObjectsCreator creator = (DatabaseObjectsCreator)Activator.CreateInstance(type, Connect(out cat));
            AssertCreateRunsEveryScript(creator, cat);
            Assert.Equal(creator.ScriptVersion.ToString(), cat.Tables[table][key]);
            int sent = cat.Batches.Count;
            creator.Create();
            // With the version already stamped, a second Create sends exactly one batch and runs
            // no script; stamping "1.0" below forces the full run again.
            Assert.Equal(sent + 1, cat.Batches.Count);
            creator.SetParams(key, "1.0", true);
            AssertCreateRunsEveryScript(creator, cat);
        }

        [Fact]
        public void CreateAppliesReplacesInArrayOrder()
        {
            Catalog cat;
            new AdminDbObjectsCreator(Connect(out cat)).Create(new[] { KeyValuePair.Create("nvarchar(100)", "nvarchar(7)"), KeyValuePair.Create("(7)", "(50)") });
            // Order matters: nvarchar(100) becomes nvarchar(7), then (7) becomes (50). Reversed,
            // the result would stay nvarchar(7). Index 1 is the first script batch after the one
            // Create sends ahead of them.
            Assert.Contains("PARAMNAME nvarchar(50) not null", cat.Batches[1]);
        }

        [Fact]
        public void SetParamsOverwritesOnlyWhenAlwaysUpdate()
        {
            Catalog cat;
            ContractorDbCreator creator = new ContractorDbCreator(Connect(out cat));
            creator.Create();
            creator.SetParams("A", "1", false);
            creator.SetParams("A", "2", false);
            creator.SetParams("B", "1", true);
            creator.SetParams("B", "2", true);
            Assert.Equal("1", cat.Tables["SYSPARAMS"]["A"]);
            Assert.Equal("2", cat.Tables["SYSPARAMS"]["B"]);
        }

        [Fact]
        public void RefusedBatchIsTriedFiveTimesAndLeavesNoVersion()
        {
            Catalog cat;
            MasterDbObjectsCreator creator = new MasterDbObjectsCreator(Connect(out cat));
            Assert.Throws<SqlException>(() => creator.Create(new[] { KeyValuePair.Create("--", "") }));
            Assert.Equal(5, cat.Batches.Count(x => x == cat.Batches.Last()));
            Assert.Empty(cat.Tables["SYS_PARAMS"]);
            AssertCreateRunsEveryScript(creator, cat);
        }

        static string Connect(out Catalog cat)
        {
            // Interlocked keeps the name unique across threads, so every call gets a fresh, empty
            // catalog.
            string db = "db" + Interlocked.Increment(ref dbcount);
            cat = srv.Get(db);
            return "Data Source=127.0.0.1," + srv.Port + ";Initial Catalog=" + db + ";User ID=sa;Password=any;Encrypt=false";
        }

        /// <summary>
        /// Every batch of every listed script, in order, between the version query and the version stamp.
        /// </summary>
        static void AssertCreateRunsEveryScript(DatabaseObjectsCreator creator, Catalog cat)
        {
            // SqlFiles is non-public, so it is read by reflection; its entries are manifest
            // resource names in the creator's assembly.
            string[] files = (string[])typeof(DatabaseObjectsCreator).GetProperty("SqlFiles", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(creator);
            List<string> scripts = files.SelectMany(f => DatabaseObjectsCreator.SplitSQLBlock(creator.GetType().Assembly.GetManifestResourceStream(f))).Where(x => !string.IsNullOrWhiteSpace(x)).ToList();
            int sent = cat.Batches.Count;
            creator.Create();
            // Skips the batch Create sends first and the stamp it sends last.
            Assert.Equal(scripts, cat.Batches.GetRange(sent + 1, cat.Batches.Count - sent - 2));
        }
    }
}
