using System;
using System.Collections.Generic;
using System.Linq;
using WeltaVex.Services.Database;
using WeltaVex.Services.Database.AdminDb;
using WeltaVex.Services.Database.Contractor;
using WeltaVex.Services.Database.MasterDb;
using WeltaVex.Services.Database.ReportDb;

namespace WeltaVex.Services.Database.Example
{
    /// <summary>
    /// dotnet run --project example -- KIND "CONNECTION STRING" [KEY=VALUE ...], KIND one of admin,
    /// contractor, master or report: installs that database and prints its script version.
    /// </summary>
    class Program
    {
        static void Main(string[] args)
        {
            DatabaseObjectsCreator creator = args[0] switch
            {
                "admin" => new AdminDbObjectsCreator(args[1]),
                "contractor" => new ContractorDbCreator(args[1]),
                "master" => new MasterDbObjectsCreator(args[1]),
                "report" => new ReportDbCreator(args[1]),
                _ => throw new ArgumentException("KIND is admin, contractor, master or report")
            };
            KeyValuePair<string, string>[] replaces = args.Skip(2).Select(x => x.Split('=', 2)).Select(x => new KeyValuePair<string, string>(x[0], x[1])).ToArray();
            if (replaces.Length == 0)
                creator.Create();
            else
                creator.Create(replaces);
            Console.WriteLine(creator.ScriptVersion);
        }
    }
}
