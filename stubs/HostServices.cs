// Stand-in for the host's HostServices framework: the service base classes that src/ derives
// from, the Services factory, and the enums and parameter types that src/ uses.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using ILVSLib;
using ILVSLib.Datastores;

namespace HostServices
{
    public enum DataItem { diLoadProject, diLoadWBS, diLoadMsrmnts }
    public enum DBTbl { tbProjects, tbTrees, tbMeasurements, tbMeasurementWPs }
    public enum ApplicationMode { amApplication }

    public class WBSLoadParams
    {
        public Guid WPId;
    }

    public abstract class Service
    {
        public delegate void exnDBUpdate();

        protected DatastoreSpec dsSpec;
        protected Datastore m_Datastore;
        protected string[] DBVersions;
        protected exnDBUpdate[] exnDBUpdateMethods;

        protected Service(DatastoreSpec dsSpec)
        {
            this.dsSpec = dsSpec;
            SetDBUpdateInfo();
        }

        public abstract Datastore Datastore { get; }
        protected abstract string DBScript { get; }
        protected virtual void SetDBUpdateInfo() { }

        public virtual void Initialize()
        {
            CheckDB();
        }

        protected virtual void CheckDB() { }
    }

    public abstract class ProjectsService : Service
    {
        public const string ProjectsDB = "ProjectsDB";
        protected const int ServiceId = 1;
        protected const int CurVersionId = 16;
        protected const string TemplateParamsCode = "TemplateParams";
        protected Guid m_DBGID = Guid.NewGuid();
        protected int m_MsrmntNoBase = 0;
        string m_ProjGID = "";

        // The project's tables in DBTbl order, and the column of each that holds the project.
        static readonly string[] DBTables = { "alcPMProjects", "alcTMTrees", "alcPMMeasurements", "alcPMMeasurementWPs" };
        static readonly string[] DBTablesProjField = { "ProjGID", "ObjTreeRootGID", "MSRMNTPROJGID", "ProjGID" };

        protected ProjectsService(DatastoreSpec dsSpec) : base(dsSpec) { }

        public string ProjGID { get { return m_ProjGID; } }

        public void SetProjGID(Guid projGID)
        {
            m_ProjGID = projGID.ToString();
        }

        public static string GuidToStr(Guid g)
        {
            return $"x'{g:N}'";
        }

        protected override void CheckDB()
        {
            CheckDBV2();
        }

        /// <summary>
        /// Runs the update of each version step past the stored one, then stores CurVersionId.
        /// </summary>
        protected void CheckDBV2()
        {
            CreatealcDBStatusEx();
            var dt = Datastore.CreateAndLoadDatatable("version", "Select VersionId From alcDBStatusEx Where ServiceId = @p0", null, ServiceId);
            int version = dt.Rows.Count == 0 ? 0 : Convert.ToInt32(dt.Rows[0][0]);
            for (int v = version; v < CurVersionId; v++)
            {
                if (v == 0) dbUpdateV2_00_01();
                else if (v == 1) dbUpdateV2_01_02();
                else if (v == 15) dbUpdateV2_15_16();
            }
            if (dt.Rows.Count == 0)
                Datastore.ExecScript("Insert Into alcDBStatusEx (ServiceId, VersionId) Values (@p0, @p1)", null, ServiceId, CurVersionId);
            else if (version < CurVersionId)
                Datastore.ExecScript("Update alcDBStatusEx Set VersionId = @p1 Where ServiceId = @p0", null, ServiceId, CurVersionId);
        }

        protected void CreatealcDBStatusEx()
        {
            if (Datastore.TableExists("alcDBStatusEx")) return;
            Datastore.ExecScript("Create Table alcDBStatusEx (ServiceId Integer Not Null Primary Key, VersionId Integer)");
            Datastore.ClearSchemaTables();
        }

        /// <summary>
        /// The first folder of a new project, under the project's root.
        /// </summary>
        protected void AddFirstFolder(object txn)
        {
            Datastore.ExecScript("Insert Into alcTMTrees (ObjGID,ObjType,ObjParentGID,ObjTreeRootGID,ObjPos,ObjTreeModificationCntr) Values (@p0,'0001',@p1,@p2,1,1)",
                txn, Guid.NewGuid(), new Guid(ProjGID), new Guid(ProjGID));
        }

        /// <summary>
        /// Sets each row's Qnt from the row of the query with the same key.
        /// </summary>
        protected void UpdateWBSMeasurementQnts(DataTable dt, string sql, string key)
        {
            var qnts = new Dictionary<object, object>();
            foreach (DataRow dr in Datastore.CreateAndLoadDatatable("qnts", sql).Rows)
                qnts[dr[key]] = dr["Qnt"];
            object qnt;
            foreach (DataRow dr in dt.Rows)
                if (qnts.TryGetValue(dr[key], out qnt)) dr["Qnt"] = qnt;
        }

        protected MemoryStream LoadPMInfo(string code, Guid gid)
        {
            var dt = Datastore.CreateAndLoadDatatable("info", "Select InfoData From alcPMInfo Where InfoCode = @p0 and ObjGID = @p1", null, code, gid);
            if (dt.Rows.Count == 0 || dt.Rows[0][0] == DBNull.Value) return null;
            return new MemoryStream((byte[])dt.Rows[0][0]);
        }

        protected void SavePMInfo(MemoryStream ms, string code, Guid gid)
        {
            Datastore.ExecScript("Update Or Insert Into alcPMInfo (InfoCode, ObjGID, InfoData) Values (@p0, @p1, @p2) Matching (InfoCode, ObjGID)",
                null, code, gid, ms.ToArray());
        }

        DataTable LoadMsrmnts(int msrmntType, object txn)
        {
            return Datastore.CreateAndLoadDatatable(DataItem.diLoadMsrmnts.ToString(),
                "Select * From alcPMMeasurements Where MSRMNTPROJGID = @p0 and MSRMNTOwnerGID = @p1 and MSRMNTType = @p2",
                txn, new Guid(ProjGID), MSRMNTOwnerGID, msrmntType);
        }

        public virtual DataTable LoadMsrmnts2d(Guid operationId, object prms, object txn = null)
        {
            return LoadMsrmnts(0, txn);
        }

        public virtual DataTable LoadMsrmntsRebars(Guid operationId, object prms, object txn = null)
        {
            return LoadMsrmnts(1, txn);
        }

        /// <summary>
        /// The project's rows of table whose field is the GID in prms.
        /// </summary>
        DataTable LoadLinks(string table, string field, object prms, object txn)
        {
            return Datastore.CreateAndLoadDatatable(table, $"Select * From {table} Where ProjGID = @p0 and {field} = @p1",
                txn, new Guid(ProjGID), new Guid(prms.ToString()));
        }

        public virtual DataTable LoadMeasurementWPs(Guid operationId, object prms, object txn = null)
        {
            return LoadLinks("alcPMMeasurementWPs", "MSRMNTGID", prms, txn);
        }

        public virtual DataTable LoadWPMeasurements(Guid operationId, object prms, object txn = null)
        {
            return LoadLinks("alcPMMeasurementWPs", "WPGID", prms, txn);
        }

        public virtual void SaveMeasurementWPs(Guid operationId, DataTable dt, object prms, object txn)
        {
            Datastore.UpdateDB(dt, "alcPMMeasurementWPs", Datastore.GetCommands(dt, "alcPMMeasurementWPs"), txn);
        }

        public virtual DataTable LoadMeasurementInstancesWPs(Guid operationId, object prms, object txn = null)
        {
            return LoadLinks("alcPMMsrmntInstancesWPs", "MSRMNTGID", prms, txn);
        }

        public virtual void SaveMeasurementInstancesWPs(Guid operationId, DataTable dt, object prms, object txn)
        {
            Datastore.UpdateDB(dt, "alcPMMsrmntInstancesWPs", Datastore.GetCommands(dt, "alcPMMsrmntInstancesWPs"), txn);
        }

        /// <summary>
        /// One table per DBTbl with the project's rows, every Guid equal to projGID replaced by
        /// newProjGID and every row marked as added.
        /// </summary>
        public virtual DataSet LoadProjectTables(Guid operationId, Guid projGID, Guid newProjGID, object prms)
        {
            var ds = new DataSet();
            foreach (DBTbl tb in Enum.GetValues(typeof(DBTbl)))
            {
                var dt = Datastore.CreateAndLoadDatatable(tb.ToString(),
                    $"Select * From {DBTables[(int)tb]} Where {DBTablesProjField[(int)tb]} = @p0", null, projGID);
                foreach (DataRow dr in dt.Rows)
                {
                    dr.SetAdded();
                    foreach (DataColumn cl in dt.Columns)
                        if (projGID.Equals(dr[cl])) dr[cl] = newProjGID;
                }
                ds.Tables.Add(dt);
            }
            return ds;
        }

        /// <summary>
        /// Saves the DBTbl tables of ds and then SaveProjectTablesExtra in one transaction.
        /// </summary>
        public virtual void SaveProjectTables(Guid operationId, DataSet ds, object prms, object extraPrms)
        {
            var txn = Datastore.StartTransaction();
            try
            {
                foreach (DBTbl tb in Enum.GetValues(typeof(DBTbl)))
                {
                    var dt = ds.Tables[tb.ToString()];
                    Datastore.UpdateDB(dt, DBTables[(int)tb], Datastore.GetCommands(dt, DBTables[(int)tb]), txn);
                }
                SaveProjectTablesExtra(operationId, ds, prms, extraPrms, txn);
                Datastore.CommitTransaction(txn);
            }
            catch
            {
                Datastore.RollbackTransaction(txn);
                throw;
            }
        }

        public virtual void SaveProjectTablesExtra(Guid operationId, DataSet ds, object prms, object extraPrms, object txn) { }

        public abstract Guid MSRMNTOwnerGID { get; }
        protected abstract ApplicationMode AppMode { get; }
        public abstract bool InitializeProjectsDatabase(Datastore dstr);
        protected abstract void DBCreated(Datastore dstr);
        public abstract bool SetupNewProject(Guid projGID, string fname, string code, string title, object txn);
        public abstract Guid InitProject(Guid operationId, Guid projGID);
        public abstract void UpdateWPsTable(Guid operationId);
        public abstract DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null);
        public abstract DataTable LoadWBS(Guid operationId, object prms, object txn = null);
        public abstract void SaveWBS(Guid operationId, DataTable dt, object prms, object txn);
        public abstract object GetGroupParent(DataTable dt);
        public abstract bool AllowMoveLeft(DataTable dt, object CurRowWPGID);
        public abstract bool DrawingExistsInProject(string DRNGGID, string DRNGTitle);
        public abstract MemoryStream LoadTemplateParams();
        public abstract void SaveTemplateParams(MemoryStream ms);
        public abstract bool ProjCodeExists(Guid projGID, string projCode);
        public abstract void UpdateProjectFlags(string ProjGID, string ProjFlags);
        public abstract bool ConnectionIsValid();
        public abstract Guid WBSRootGID { get; }
        public abstract bool ImportProject(Guid operationId, string projectCode, string fileName);
        protected abstract void dbUpdateV2_00_01();
        protected abstract void dbUpdateV2_01_02();
        protected abstract void dbUpdateV2_15_16();
    }

    public abstract class ApplicationManagementService : Service
    {
        public const string UsersDB = "UsersDB";

        protected ApplicationManagementService(DatastoreSpec dsSpec) : base(dsSpec) { }

        public Datastore ControlAccessDatastore { get { return Datastore; } }

        Guid UserId { get { return new Guid(ilLIB.AppFlags.UserGID); } }

        /// <summary>
        /// Logs in the user of code, adding its alcAMUsers row when it is missing.
        /// </summary>
        protected void AutoUserLogIn(string code)
        {
            var dt = ControlAccessDatastore.CreateAndLoadDatatable("users", "Select UserGID From alcAMUsers Where UserCode = @p0", null, code);
            Guid gid;
            if (dt.Rows.Count > 0) gid = (Guid)dt.Rows[0][0];
            else
            {
                gid = Guid.NewGuid();
                ControlAccessDatastore.ExecScript("Insert Into alcAMUsers (UserGID, UserCode, UserName) Values (@p0, @p1, @p2)", null, gid, code, code);
            }
            ilLIB.AppFlags.UserGID = gid.ToString();
            UserLogin(gid.ToString(), true);
        }

        protected void SetGlobalLock(object txn)
        {
            ControlAccessDatastore.ExecScript("Insert Into alcObjectsInUse (ObjGID, UserId) Values (@p0, @p1)", txn, Guid.Empty, UserId);
        }

        protected void RemoveGlobalLock(object txn)
        {
            ControlAccessDatastore.ExecScript("Delete From alcObjectsInUse Where ObjGID = @p0", txn, Guid.Empty);
        }

        /// <summary>
        /// Marks objGID as used by the current user, under the global lock.
        /// </summary>
        public void SetObjectInUse(Guid objGID)
        {
            var txn = StartObjectsTrans(true);
            try
            {
                ControlAccessDatastore.ExecScript("Insert Into alcObjectsInUse (ObjGID, UserId) Values (@p0, @p1)", txn, objGID, UserId);
            }
            catch
            {
                RollbackObjectsTrans(txn, true);
                throw;
            }
            // Commit ends the transaction and closes its connection, even when it throws.
            CommitObjectsTrans(txn, true);
        }

        public abstract void UserLogin(string userGID, bool checkUsersAllowed);
        public abstract void UserLogout();
        public abstract void UserIsAlive();
        public abstract void RegisterAdmin();
        public abstract void UpdateUser(string updateStatement);
        public abstract void DeleteInactiveUsers();
        protected abstract object StartObjectsTrans(bool setGlobalLock);
        protected abstract void CommitObjectsTrans(object txn, bool removeGlobalLock);
        protected abstract void RollbackObjectsTrans(object txn, bool removeGlobalLock);
    }

    public abstract class LibraryService : Service
    {
        public const string LibraryDB = "LibraryDB";

        protected LibraryService(DatastoreSpec dsSpec) : base(dsSpec) { }

        /// <summary>
        /// The library's default measurement parameters.
        /// </summary>
        protected void LoadDefaultData()
        {
            foreach (var p in new[] { new[] { "Length", "m" }, new[] { "Area", "m2" }, new[] { "Volume", "m3" }, new[] { "Count", "pcs" } })
                Datastore.ExecScript("Insert Into alcLIBMeasurementsParams (ParamGID, ParamName, ParamUnit) Values (@p0, @p1, @p2)", null, Guid.NewGuid(), p[0], p[1]);
        }
    }

    public class ExnDataStores
    {
        public DatastoreSpec Proj;
    }

    /// <summary>
    /// Makes the services that the specs' ServiceType name.
    /// </summary>
    public class Services
    {
        ExnDataStores m_Specs;
        ProjectsService m_ProjectsHostServices;

        public Services(ExnDataStores specs)
        {
            m_Specs = specs;
        }

        public ProjectsService ProjectsHostServices
        {
            get
            {
                if (m_ProjectsHostServices == null)
                    m_ProjectsHostServices = (ProjectsService)Activator.CreateInstance(Type.GetType(m_Specs.Proj.ServiceType, true), m_Specs.Proj);
                return m_ProjectsHostServices;
            }
        }
    }
}
