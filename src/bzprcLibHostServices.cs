/*
 * Opens the library database on the catalog named in the Firebird connection string the first time
 * the Datastore property is read. If the alcLIBMeasurementsParams table is missing, it then runs
 * the schema script from resources and loads default data.
 */
using ILVSLib;
using HostServices;
using ILVSLib.Datastores;
using ILVSLib.DataStores;

namespace bzprcHost
{
    public class bzprcLibHostServices : LibraryService
    {
        public bzprcLibHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        public override Datastore Datastore
        {
            get
            {
                if (m_Datastore == null)
                {
                    m_Datastore = Datastores.CreateDatastore(ilLIB.WriteToken("Initial catalog", this.ConStr, LibraryDBName, ";"), ConnectionType.Local);
                    PrepareDB();
                }
                return m_Datastore;
            }
        }

        protected string LibraryDBName
        {
            get
            {
                return ilLIB.ReadToken("Initial Catalog", this.ConStr, ";");
            }
        }

        string ConStr
        {
            get
            {
                return FirebirdDataStore.PrepareConnectionString(this.dsSpec);
            }
        }

        protected override string DBScript
        {
            get { return (string)bzprcCommon.ResourceManager.GetObject(LibraryService.LibraryDB); }
        }
                
        protected void PrepareDB()
        {
            // Default data is loaded only right after the schema is created, so an existing
            // library is not seeded again.
            if (!m_Datastore.TableExists("alcLIBMeasurementsParams"))
            {
                m_Datastore.ExecMultipleScripts(DBScript);
                m_Datastore.ClearSchemaTables();
                this.LoadDefaultData();
            }
        }
    }
}
