using System;
using System.Data;
using System.IO;
using ILVSLib.Datastores;
using ILVSLib.DataStores;
using Xunit;

// The tests share static state (ilLIB.AppFlags, the licence).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace bzprcHost.Tests
{
    /// <summary>
    /// A fresh embedded database file with the estimating program's tables of stubs/estimating.sql.
    /// </summary>
    class TestDatabase
    {
        public DatastoreSpec Spec;
        public Datastore Datastore;

        public TestDatabase(string flags)
        {
            Spec = new DatastoreSpec
            {
                Database = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".fdb"),
                ServiceSpecificFlags = flags,
                ServiceType = typeof(bzprcProjectsHostServices).AssemblyQualifiedName
            };
            Datastore = Datastores.CreateDatastore(FirebirdDataStore.PrepareConnectionString(Spec), ConnectionType.Local);
            Datastore.ExecMultipleScripts(File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "estimating.sql")));
        }

        public DataTable Query(string sql, params object[] values)
        {
            return Datastore.CreateAndLoadDatatable("q", sql, null, values);
        }

        public void Insert(string table, params object[] values)
        {
            var prms = new string[values.Length];
            for (int i = 0; i < values.Length; i++) prms[i] = "@p" + i;
            Datastore.ExecScript($"Insert Into {table} Values ({string.Join(",", prms)})", null, values);
        }

        /// <summary>
        /// Estimate id: cost centres id*10+1 and id*10+2; under the first an I and a P product, under
        /// the second an S product, an H product and a structure product, which stay out of the WBS.
        /// </summary>
        public void AddEstimate(int id)
        {
            int b = id * 10;
            Insert("costcentres", b + 1, id, "Cost centre A");
            Insert("costcentres", b + 2, id, "Cost centre B");
            Insert("product_data", b + 1, "Item", "m", "I", 0);
            Insert("product_data", b + 2, "Plant", "h", "P", 0);
            Insert("product_data", b + 3, "Subcontract", "m2", "S", 0);
            Insert("product_data", b + 4, "Heading", "", "H", 0);
            Insert("product_data", b + 5, "Structure", "item", "S", 1);
            for (int i = 1; i <= 5; i++) Insert("product_link", b + i, b + i, id, i <= 2 ? b + 1 : b + 2, i);
        }

        /// <summary>
        /// A measurement of the project linked to wpGID with value.
        /// </summary>
        public Guid AddMeasurement(Guid projGID, Guid wpGID, double value, int type = 0, Guid owner = default(Guid))
        {
            var gid = Guid.NewGuid();
            Insert("alcPMMeasurements", projGID, gid, 1, "Measurement", Guid.Empty, Guid.Empty, owner, 0, type, "");
            Insert("alcPMMeasurementWPs", projGID, gid, wpGID, value);
            return gid;
        }
    }
}
