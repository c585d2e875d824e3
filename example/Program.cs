/*
 * Opens an estimate's Firebird database, creating it from estimating.sql when the file is missing,
 * and prints the estimate's WBS as an indented tree. Every service gets its own spec from the same
 * path and flag string, differing only in ServiceType. The order is fixed: create the database,
 * read the library service's Datastore, log in through the application-management service, then
 * initialize the projects service, init its project and load the WBS. A failed login is only
 * printed, so the WBS is still loaded and shown.
 */
using System;
using System.Data;
using System.IO;
using System.Linq;
using ILVSLib.Datastores;
using ILVSLib.DataStores;
using bzprcHost;

namespace example
{
    /// <summary>
    /// Does the host's part: opens an estimate's database with the three services and prints its WBS.
    /// Usage: example.exe database-file estimate-id [WBSMode] [user-code]
    /// </summary>
    static class Program
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.WriteLine("Usage: example.exe database-file estimate-id [WBSMode] [user-code]");
                return 1;
            }
            var database = Path.GetFullPath(args[0]);
            // For the arguments "db.fdb 7" this gives
            // "EstimateId=7;WBSMode=0;Estimate_Filter=0;EstimateCode=Estimate 7;UserCode=user".
            var flags = $"EstimateId={args[1]};WBSMode={(args.Length > 2 ? args[2] : "0")};Estimate_Filter=0;EstimateCode=Estimate {args[1]};UserCode={(args.Length > 3 ? args[3] : "user")}";
            Func<Type, DatastoreSpec> spec = type => new DatastoreSpec { Database = database, ServiceSpecificFlags = flags, ServiceType = type.AssemblyQualifiedName };

            // A new file gets the estimating program's tables and its sample estimate.
            if (!File.Exists(database))
                Datastores.CreateDatastore(FirebirdDataStore.PrepareConnectionString(spec(typeof(bzprcProjectsHostServices))), ConnectionType.Local)
                    .ExecMultipleScripts(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "estimating.sql")));

            // The Datastore value is discarded; only the property read happens.
            _ = new bzprcLibHostServices(spec(typeof(bzprcLibHostServices))).Datastore;

            try
            {
                new bzprcApplicationManagementHostServices(spec(typeof(bzprcApplicationManagementHostServices))).Initialize();
                Console.WriteLine("Login: accepted");
            }
            catch (Exception ex)
            {
                Console.WriteLine("Login: " + ex.Message);
            }

            var projects = new bzprcProjectsHostServices(spec(typeof(bzprcProjectsHostServices)));
            projects.Initialize();
            projects.InitProject(Guid.NewGuid(), Guid.Empty);
            var wbs = projects.LoadWBS(Guid.NewGuid(), null);
            Console.WriteLine($"WBS of estimate {args[1]}, project {projects.ProjGID}:");
            PrintTree(wbs, Guid.Empty, 1);
            return 0;
        }

        static void PrintTree(DataTable wbs, Guid parent, int depth)
        {
            // Only rows whose ObjParentGID is a Guid equal to parent match, so a DBNull parent
            // never prints. ObjPos is compared as a number, so 10 sorts after 2.
            foreach (var dr in wbs.Rows.Cast<DataRow>().Where(r => parent.Equals(r["ObjParentGID"])).OrderBy(r => Convert.ToInt32(r["ObjPos"])))
            {
                // Each level indents two more spaces: depth 1 gives 2, depth 2 gives 4.
                Console.WriteLine($"{new string(' ', depth * 2)}{dr["WPDescr"]}  unit: {dr["WPUnit"]}  type: {dr["WIType"]}");
                PrintTree(wbs, (Guid)dr["WPGID"], depth + 1);
            }
        }
    }
}
