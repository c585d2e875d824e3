/*
 * Keeps a measurement project in a Firebird database in step with an estimate stored in the same
 * database: either its cost centres and products, or its global structures. The estimate id, the
 * mode and the codes are read again from semicolon-separated tokens in dsSpec.ServiceSpecificFlags
 * on every access. InitProject finds or creates the project row whose code is the estimate id in
 * parentheses, then calls UpdateWPsTable. UpdateWPsTable reconciles the interface table, which
 * maps each estimate item to a generated WPGID, and removes measurement links to WPs that are no
 * longer mapped. The tree and WBS loaders build UNION queries that join the estimate tables to
 * that interface table. The measurement load and save overrides rename the stored Value_ column to
 * Value and back around the base calls.
 */
using System;
using System.IO;
using System.Data;
using System.Windows.Forms;
using System.Runtime.InteropServices;

using FirebirdSql.Data.FirebirdClient;
using ILVSLib;
using ILVSLib.Datastores;
using ILVSLib.DataStores;
using ILStandardLIB.StandardForms;
using HostServices;
using DevExpress.XtraEditors;

namespace bzprcHost
{
    /*
    WP mode:
     * Each measuring is attached to one WP in the structure according to the CC and product it is measured for
     * When opening a BZPRC estimate, the program creates WPs for products/CCs that are not yet in the interface table
     * When WPs are deleted, a measuring that is attached to them is also deleted
     * Every time a project is opened bzprc sub-tree is checked and updated.
     * 
     * Changes to WPs: 
     * Deleted WPs are kept deleted. When the product/CC is found again in a new open operation it will be recreated
     */

    public class bzprcProjectsHostServices : ProjectsService
    {
        /// <summary>
        /// Values of the "WBSMode" token. Mode 0 builds cost centres with their products beneath
        /// them, and mode 1 builds global structures directly under the project node.
        /// </summary>
        const int WBS_WBSMode = 0;
        const int GlobalStructures_WBSMode = 1;

        /// <summary>
        /// bzprcType codes stored in the interface table. Cost centres are 0 and global structures
        /// are 10. Product rows carry the EntryType value from bzprcProducts (0 to 3), so the "&gt;
        /// 0 and &lt; 10" conditions in the queries select the product rows.
        /// </summary>
        const int btCostCenter = 0;
        const int btGlobalStructures = 10;
        /// <summary>
        /// Parsed from the flags on every read, with WBS_WBSMode passed to s2i as the fallback.
        /// Every query builder and AddBzprcItems branch on this value each time.
        /// </summary>
        int WBSMode { get { return ilLIB.s2i(ilLIB.ReadToken("WBSMode", dsSpec.ServiceSpecificFlags, ";"),WBS_WBSMode); } }
        string GlobalStructuresFilter
        {
            get
            {
                // Selects level-0 product_view rows of entry type 'S' whose parent link is the
                // current estimate and whose prv_filter equals the "Estimate_Filter" token, with 0
                // passed to ToInt as the fallback.
                return
                    $"(prv_entrytype = 'S') and (prv_level = 0) and (prv_parentlink = {EstimateId}) and (prv_filter = {ilLIB.ToInt(ilLIB.ReadToken("Estimate_Filter", dsSpec.ServiceSpecificFlags, ";"), 0)})";
            }
        }
        /// <summary>
        /// Used as the description of the single root node in global structure mode.
        /// </summary>
        string ProjectCode { get { return ilLIB.ReadToken("EstimateCode", dsSpec.ServiceSpecificFlags, ";"); } }
        /// <summary>
        /// Relies on the aliases p (product_data) and l (product_link). Every query that appends it
        /// must join those two tables under these names.
        /// </summary>
        string ProductsFilter { get { return $" (p.prd_entrytype <> 'H') and (p.prd_entrytype <> 'F') and (p.prd_is_structure_product = 0) and (l.plk_qlinkcode = {EstimateId}) "; } }
        /// <summary>
        /// Fixed owner GID for measurements created in global structure mode.
        /// </summary>
        static Guid GlobalStructures_OwnerId = new Guid("{3BAE2A52-E236-407C-8F43-C51BBCB5E02E}");
        /// <summary>
        /// WBS mode owns measurements under Guid.Empty and global structure mode under
        /// GlobalStructures_OwnerId. The measurement-tree query filters on this owner, so
        /// measurements made in one mode do not appear in the other.
        /// </summary>
        public override Guid MSRMNTOwnerGID { get { return WBSMode == WBS_WBSMode ? Guid.Empty : GlobalStructures_OwnerId; } }
        /// <summary>
        /// Cast from btGlobalStructures (10). DBCreated writes its integer value into
        /// alcDBStatus.DBApp.
        /// </summary>
        protected override ApplicationMode AppMode { get { return (ApplicationMode)btGlobalStructures; } }

        /// <summary>
        /// Table that maps estimate items (bzprcType, bzprcId, bzprcEstimateId) to WPGIDs. It is
        /// read and written by the reconciliation, the WBS queries and the import.
        /// </summary>
        string intfcTableName = "alcPMWPsInterfaceToBzprc";

        /// <summary>
        /// Doubles single quotes so the value can sit inside a SQL string literal, e.g. O'Neil
        /// becomes O''Neil. A null value gives null, which interpolates as an empty string.
        /// </summary>
        static string SqlStr(object value)
        {
            return value?.ToString().Replace("'", "''");
        }

        #region Initialization

        public bzprcProjectsHostServices(DatastoreSpec dsSpec):base(dsSpec) {}
        public override Datastore Datastore
        {
            get
            {
                // Created lazily on first access. m_Datastore is assigned before
                // InitializeProjectsDatabase runs, so the Datastore property used inside that call
                // returns this instance instead of recursing.
                if (m_Datastore == null)
                {
                    m_Datastore = Datastores.CreateDatastore(FirebirdDataStore.PrepareConnectionString(dsSpec), ConnectionType.ctADO );
                    InitializeProjectsDatabase(m_Datastore);
                }
                return m_Datastore;
            }
        }
        protected override string DBScript { get { return (string)bzprcCommon.ResourceManager.GetObject(ProjectsDB); } }

        public override bool InitializeProjectsDatabase(Datastore dstr)
        {
            // The presence of alcDBStatus marks an existing schema. Otherwise the resource script
            // is run, the cached schema is cleared so the new tables are seen, and DBCreated
            // writes the status rows.
            if(!dstr.TableExists("alcDBStatus"))
            {
                dstr.ExecMultipleScripts(DBScript,null);
                Datastore.ClearSchemaTables();
                DBCreated(dstr);
            }
                    
            return true;
        }

        
        protected override void SetDBUpdateInfo()
        {
            // Only one DB version is listed. The update-method array is sized to match and its
            // entries stay null.
            DBVersions = new string[] { "1.000" };
            exnDBUpdateMethods = new Service.exnDBUpdate[DBVersions.Length];
        }
        protected override void DBCreated(Datastore dstr)
        {
            // This service always reports btGlobalStructures as its AppMode, so the check can only
            // fail if that override changes.
            if (AppMode == ApplicationMode.amApplication) ilLIB.ThrowExceptionSNH("Application mode is illegal");
            CreatealcDBStatusEx();
            // Records the last listed DB version, the creation time, an empty log version and the
            // AppMode integer. The extended status row follows, then the schema cache is cleared
            // again before CheckDBV2 runs.
            dstr.ExecScript(
                $"Insert Into alcDBStatus (DBGID,DBVersion,DBCreated,DBLogVersion,DBApp) VALUES ('{m_DBGID}','{DBVersions[DBVersions.Length - 1]}',CURRENT_TIMESTAMP(0),{GuidToStr(Guid.Empty)},{(int)AppMode})");
            dstr.ExecScript($"Insert Into alcDBStatusEx (ServiceId, VersionId) Values ({ServiceId}, {CurVersionId})");
            Datastore.ClearSchemaTables();
            CheckDBV2();
        }

        /// <summary>
        /// Throws when the "EstimateId" token is missing. Convert.ToInt32 throws on non-numeric
        /// text. The value is embedded in almost every query of this class.
        /// </summary>
        int EstimateId
        {
            get
            {
                var s = ilLIB.ReadToken("EstimateId", dsSpec.ServiceSpecificFlags, ";");
                if (s == string.Empty) ilLIB.ThrowExceptionSNH("EstimateId not given");
                return Convert.ToInt32(s);
            }
        }
        /// <summary>
        /// Writes the tree root (type 'A001', parent Guid.Empty, root pointing to itself) and the
        /// project row as two statements separated by GO, then adds the first folder in the same
        /// transaction.
        /// </summary>
        public override bool SetupNewProject(Guid projGID, string fname, string code, string title, object txn)
        {
            SetProjGID(projGID);
            string cmds =
                $"Insert Into alcTMTrees (ObjGID,ObjType,ObjParentGID,ObjTreeRootGID,ObjPos,ObjTreeModificationCntr) Values ('{ProjGID}','A001','{Guid.Empty}','{ProjGID}',1,1)" +
                " GO\n" +
                $"Insert Into alcPMProjects (ProjGID,ProjCode,ProjTitle,ProjType) Values ('{ProjGID}','{SqlStr(code)}','{SqlStr(title)}',0)";
            Datastore.ExecMultipleScripts(cmds, txn);
            AddFirstFolder(txn);
            return true;
        }        
        public override Guid InitProject(Guid operationId, Guid projGID)
        {
            // The project code is the estimate id in parentheses, e.g. EstimateId 42 gives "(42)".
            // It is used as both code and title, so each estimate maps to one project row.
            string bzprcCode = $"({EstimateId})";
            var dt = Datastore.CreateAndLoadDatatable(DataItem.diLoadProject.ToString(),
                    $"Select * From alcPMProjects Where ProjCode = '{bzprcCode}'");
            // A missing project is created outside any transaction with a fresh GID. An existing
            // one just sets ProjGID from the first matching row.
            if (dt.Rows.Count == 0) SetupNewProject(Guid.NewGuid(), "", bzprcCode, bzprcCode, null);
            else SetProjGID(new Guid(dt.Rows[0]["ProjGID"].ToString()));
            // The wait form is shown during reconciliation and closed in finally, even when
            // UpdateWPsTable throws.
            var w = new ilWaitMessageFrm();
            try
            {
                w.ShowWait("", "");
                UpdateWPsTable(operationId);
            }
            finally
            {
                w.CloseWait();
            }
            return new Guid(ProjGID);
        }
        #endregion
        #region Updating WPs
        public override void UpdateWPsTable(Guid operationId)
        {
            // Loads rows with bzprcId 0, which gives a table with the interface schema. New
            // mappings are appended to it and written back at the end.
            var dtInterface = Datastore.CreateAndLoadDatatable(intfcTableName,
                $"Select * From {intfcTableName} Where bzprcId = 0");
            if (WBSMode == WBS_WBSMode)
            {
                // Deletes come before adds. The add queries skip ids that are already mapped, so
                // an item that disappears and later comes back receives a new row with a new WPGID
                // instead of its old one.
                Datastore.ExecScript(
                    $"Delete From {intfcTableName} Where (bzprcType = {btCostCenter}) and (bzprcEstimateId = {EstimateId}) and (bzprcId Not In ({bzprcCostCenters(true)}))");
                Datastore.ExecScript(
                    $"Delete From {intfcTableName} Where (bzprcType > {btCostCenter}) and (bzprcType < {btGlobalStructures}) and (bzprcEstimateId = {EstimateId}) " +
                    $"and (bzprcId Not In ({bzprcProducts(true)}))");
                // Cost-centre rows are stored with type 0, and product rows take their type from
                // the EntryType column of the add query.
                AddBzprcItems(dtInterface, Datastore.CreateAndLoadDatatable("temp", bzprcCostCenters(false)), true);
                AddBzprcItems(dtInterface, Datastore.CreateAndLoadDatatable("temp", bzprcProducts(false)), false);
            }
            else if (WBSMode == GlobalStructures_WBSMode)
            {
                // Global structure mode reconciles only type-10 rows. Cost-centre and product rows
                // of the same estimate are left as they are.
                Datastore.ExecScript(
                    $"Delete From {intfcTableName} Where (bzprcType = {btGlobalStructures}) and (bzprcEstimateId = {EstimateId}) and (bzprcId Not In ({bzprcGlobalStructures(true)}))");
                AddBzprcItems(dtInterface,Datastore.CreateAndLoadDatatable("temp",bzprcGlobalStructures(false)), true);
            }
            // Removes this project's measurement-to-WP links whose WPGID no longer appears in the
            // interface table for this estimate. Rows added above are not saved yet, but they are
            // new and have no links to lose.
            Datastore.ExecScript($"Delete From alcPMMeasurementWPs Where (ProjGID = {GuidToStr(new Guid(ProjGID))}) " +
                $"and (WPGID Not In (Select WPGID From {intfcTableName} Where (bzprcEstimateId = {EstimateId})))");

            // Writes only when rows were added, using WPGID as the key for the generated commands.
            if (dtInterface.Rows.Count > 0)
                Datastore.UpdateDB(dtInterface, intfcTableName, Datastore.GetCommands(dtInterface, intfcTableName, "WPGID"));            
        }
        /// <summary>
        /// With isDelete true, returns every current cost-centre id for the NOT IN of the delete.
        /// With false, it also excludes ids that are already mapped, so only new cost centres come
        /// back.
        /// </summary>
        string bzprcCostCenters(bool isDelete)
        {
            var mid = isDelete ? "" : $" and (c.COS_ID Not In (Select bzprcId From {intfcTableName} Where (bzprcType = {btCostCenter}) and (bzprcEstimateId = {EstimateId})))";
            return $"select c.COS_ID AS Id from costcentres c where c.COS_QLINKCODE = {EstimateId} " + mid;
        }
        string bzprcProducts(bool isDelete)
        {
            var mid = isDelete ? "" : $" and (l.PLK_ID Not In (Select bzprcId From {intfcTableName} Where (bzprcType > {btCostCenter}) and (bzprcType < {btGlobalStructures}) and (bzprcEstimateId = {EstimateId})))";
            // The delete form returns only Id. The add form also returns PrdId and EntryType,
            // mapping 'I' to 1, 'P' to 2, 'S' to 3 and any other value to 0.
            if (isDelete) return "select l.PLK_ID as Id from product_data p join product_link l on l.plk_recordlink = p.prd_recordlink where " + ProductsFilter + mid;
            else return "select l.PLK_ID as Id, p.prd_recordlink as PrdId, " +
                    "(CASE  WHEN p.PRD_ENTRYTYPE = 'I' THEN 1 WHEN p.PRD_ENTRYTYPE = 'P' THEN 2 WHEN p.PRD_ENTRYTYPE = 'S' THEN 3 ELSE 0 END) AS EntryType " +
                    "from product_data p join product_link l on l.plk_recordlink = p.prd_recordlink where " + ProductsFilter + mid;
        }
        /// <summary>
        /// Same two forms as bzprcCostCenters, over the product_view rows chosen by
        /// GlobalStructuresFilter.
        /// </summary>
        string bzprcGlobalStructures(bool isDelete)
        {
            var mid = isDelete ? "" : $" and (PRV_ID Not In (Select bzprcId From {intfcTableName} Where (bzprcType = {btGlobalStructures}) and (bzprcEstimateId = {EstimateId})))";
            return $"Select PRV_ID as Id From product_view Where " + GlobalStructuresFilter + mid;
        }
        /// <summary>
        /// Adds one row per source row, each with a new WPGID and the current estimate id.
        /// bzprcType is set from the current mode and isCostCenter. An empty source table adds
        /// nothing.
        /// </summary>
        void AddBzprcItems(DataTable dtw, DataTable dt, bool isCostCenter)
        {
            if (dt.Rows.Count > 0)
            {
                foreach(DataRow dr in dt.Rows)
                {
                    var drn = dtw.NewRow();
                    drn["WPGID"] = Guid.NewGuid();
                    drn["bzprcEstimateId"] = EstimateId;
                    if (WBSMode == WBS_WBSMode)
                    {
                        if (isCostCenter) drn["bzprcType"] = btCostCenter;
                        else drn["bzprcType"] = dr["EntryType"];
                    } else if (WBSMode == GlobalStructures_WBSMode) drn["bzprcType"] = btGlobalStructures;
                    drn["bzprcId"] = dr["Id"];
                    dtw.Rows.Add(drn);
                }
            }
        }
        #endregion


        #region WBS
        /// <summary>
        /// Builds one row per measurement-to-WP link, shaped like the WP rows so both can be
        /// merged. Each row gets a new GEN_UUID, its WP as parent, type '00MM' and a position of
        /// m_MsrmntNoBase plus MSRMNTId. When prms is given, the result is limited to that
        /// measurement GID.
        /// </summary>
        DataTable GetMsrmnts_LoadWBSMeasurementsTree(object prms, object txn)
        {
            var sql =
                "Select GEN_UUID() as WPGID, cast(MSRMNTDescr as varchar(500)) as WPDescr, cast('' as varchar(10)) as WPUnit, cast('' as varchar(50)) as WPCode, " +
                "WPGID as ObjParentGID, cast('00MM' as varchar(4)) as ObjType, " +
                $"cast(({m_MsrmntNoBase} + MSRMNTId) as integer) as ObjPos, Value_ as Qnt, " +
                "alcPMMeasurements.MSRMNTGID, alcPMMeasurements.MSRMNTDRNGGID as SheetGID, alcPMMeasurements.MSRMNTMCGID, alcPMMeasurements.MSRMNTOwnerGID, " +
                "alcPMMeasurements.MSRMNTColor, 0 as MeasurementVisible, alcPMMeasurements.MSRMNTType, alcPMMeasurements.MSRMNTLabel " +
                "From alcPMMeasurementWPs " +
                "Inner Join alcPMMeasurements On (alcPMMeasurements.MSRMNTGID = alcPMMeasurementWPs.MSRMNTGID) and " +
                "(alcPMMeasurements.MSRMNTPROJGID = alcPMMeasurementWPs.PROJGID) " + 
                $"Where (alcPMMeasurements.MSRMNTOwnerGID = {GuidToStr(MSRMNTOwnerGID)}) and " +
                $"(ProjGID = {GuidToStr(new Guid(ProjGID))}) and (WPGID <> '{Guid.Empty}') ";
            if (prms != null) sql += $" and (alcPMMeasurements.MSRMNTGID = '{SqlStr(prms)}') ";
            return Datastore.CreateAndLoadDatatable(DataItem.diLoadMsrmnts.ToString(), sql,txn);
        }
        /// <summary>
        /// WBS mode tree: cost centres become type '0002' nodes under Guid.Empty, ordered by
        /// COS_ID. Products become '0003' nodes whose parent is their cost centre's mapped WPGID,
        /// found by subquery. WIType carries the stored bzprcType.
        /// </summary>
        string WBS_LoadWBSMeasurementsTree(object prms)
        {
            return
$"select i.WPGID,  c.cos_name AS WPDescr,  " +
$"cast('' as varchar(10)) as WPUnit,  cast('' as varchar(50)) as WPCode,  " +
$"cast('{Guid.Empty}' as char(16) character set octets) AS ObjParentGID, CAST('0002' AS VARCHAR(4)) AS ObjType, cast(null as double precision) as WPPrice,  c.COS_ID AS ObjPos, " +
$"cast(Null as double precision) as Qnt, " +
$"cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTGID, cast('{Guid.Empty}' as char(16) character set octets) as SheetGID, cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTMCGID, cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTOwnerGID, " +
$"0 as MSRMNTColor, 0 as MeasurementVisible, 0 as MSRMNTType, cast('' as varchar(20)) as MSRMNTLabel, " +
$"{btCostCenter} as WIType " +
$"from costcentres c JOIN ALCPMWPSINTERFACETOBZPRC i ON (i.BZPRCTYPE = {btCostCenter}) and (i.BZPRCID = c.COS_ID) and " +
$"(i.BZPRCESTIMATEID = {EstimateId}) " +
$"WHERE c.COS_QLINKCODE = {EstimateId} " +
"UNION " +
$"select i.WPGID,  CAST(PRD_NAME AS VARCHAR(500)) AS WPDescr,  cast(p.PRD_PRICING as varchar(10)) as WPUnit,  " +
    $"cast(p.PRD_NAME as varchar(50)) as WPCode,  (Select WPGID From ALCPMWPSINTERFACETOBZPRC WHERE (BZPRCTYPE = {btCostCenter}) " +
    $"and (BZPRCID = c.COS_ID) and (i.BZPRCESTIMATEID = {EstimateId})) as ObjParentGID, " +
    "CAST('0003' AS VARCHAR(4)) AS ObjType, cast(null as double precision) as WPPrice,  l.PLK_NUM as ObjPos, cast(Null as double precision) as Qnt,  " +
    $"cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTGID, cast('{Guid.Empty}' as char(16) character set octets) as SheetGID, cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTMCGID, cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTOwnerGID, " +
$"0 as MSRMNTColor, 0 as MeasurementVisible, 0 as MSRMNTType, cast('' as varchar(20)) as MSRMNTLabel, i.bzprcType as WIType " +
"from product_data p join product_link l on l.plk_recordlink = p.prd_recordlink " +
$"join costcentres c on c.cos_id = l.plk_parentlink JOIN ALCPMWPSINTERFACETOBZPRC i ON " +
$"(i.BZPRCTYPE > {btCostCenter}) and (i.BZPRCTYPE < {btGlobalStructures}) and (i.BZPRCID = l.PLK_ID) and (i.BZPRCESTIMATEID = {EstimateId}) " +
"where " + ProductsFilter;
        }
        /// <summary>
        /// Global structure mode tree: one root row whose WPGID is the project GID, described by
        /// the EstimateCode token. Below it is one '0003' row per mapped global structure, each
        /// parented to the project GID.
        /// </summary>
        string GlobalStructures_LoadWBSMeasurementsTree(object prms)
        {
            return
$"select prj.ProjGID as WPGID, " +
        $"cast('{SqlStr(ProjectCode)}' as varchar(500)) AS WPDescr,  " +
        $"cast('' as varchar(10)) as WPUnit,  cast('' as varchar(50)) as WPCode, cast(null as double precision) as WPPrice, " +
        $"cast('{Guid.Empty}' as char(16) character set octets) AS ObjParentGID, CAST('0002' AS VARCHAR(4)) AS ObjType, " +
        $"0 AS ObjPos, 0 as WIType, cast(Null as double precision) as Qnt, cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTGID, cast('{Guid.Empty}' as char(16) character set octets) as SheetGID, " +
        $"cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTMCGID, cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTOwnerGID, " +
        $"0 as MSRMNTColor, 0 as MeasurementVisible, 0 as MSRMNTType, cast('' as varchar(20)) as MSRMNTLabel from alcPMProjects prj WHERE ProjGID = {GuidToStr(new Guid(ProjGID))} " +
$"UNION select i.WPGID, CAST(PRV_NAME AS VARCHAR(500)) AS WPDescr, cast(p.PRV_PRICING as varchar(10)) as WPUnit,  " +
        "cast(p.PRV_NAME as varchar(50)) as WPCode,  cast(null as double precision) as WPPrice, " +
        $"cast({GuidToStr(new Guid(ProjGID))} as char(16) character set octets) as ObjParentGID, CAST('0003' AS VARCHAR(4)) AS ObjType, " +
        "p.PRV_NUM as ObjPos, " +
        $"{btGlobalStructures} as WIType, cast(Null as double precision) as Qnt, " +
        $"cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTGID, cast('{Guid.Empty}' as char(16) character set octets) as SheetGID, " +
        $"cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTMCGID, cast('{Guid.Empty}' as char(16) character set octets) as MSRMNTOwnerGID, " +
        "0 as MSRMNTColor, 0 as MeasurementVisible, 0 as MSRMNTType, cast('' as varchar(20)) as MSRMNTLabel " +
        $"From product_view p JOIN ALCPMWPSINTERFACETOBZPRC i ON (i.BZPRCTYPE = {btGlobalStructures}) and " +
        $"(i.BZPRCID = p.PRV_ID) and (i.BZPRCESTIMATEID = {EstimateId}) where " + GlobalStructuresFilter;
        }
        public override DataTable LoadWBSMeasurementsTree(Guid operationId, object prms, object txn = null)
        {
            // Measurement rows are always loaded. With prms, only that measurement's rows are
            // returned. Without prms, the WP rows for the current mode are loaded, their Qnt is
            // filled from the per-WP sums of non-null Value_, and the measurement rows are merged
            // in.
            var dtMsrmnts = GetMsrmnts_LoadWBSMeasurementsTree(prms, txn);
            DataTable dt;
            if (prms != null) dt = dtMsrmnts;
            else
            {
                string sql = "";
                if (WBSMode == WBS_WBSMode)
                    sql = WBS_LoadWBSMeasurementsTree(prms);
                else if (WBSMode == GlobalStructures_WBSMode)
                    sql = GlobalStructures_LoadWBSMeasurementsTree(prms);
                var dtWPs = Datastore.CreateAndLoadDatatable("wps", sql, txn);
                sql = "Select WPGID,SUM(alcPMMeasurementWPs.Value_) AS Qnt From alcPMMeasurementWPs Where (ProjGID = " +
                                GuidToStr(new Guid(ProjGID)) + ") and (Value_ Is Not Null) GROUP BY WPGID";
                UpdateWBSMeasurementQnts(dtWPs, sql, "WPGID");
                dt = ilLIB.MergeTables(dtWPs, dtMsrmnts, true);
            }
            // Renamed to the measurements item and opened for editing on MeasurementVisible, Qnt
            // and WPDescr, whatever branch built it.
            dt.TableName = DataItem.diLoadMsrmnts.ToString();
            ilLIB.SetColumnsToEditable(dt, "MeasurementVisible;Qnt;WPDescr");
            return dt;
        }
        /// <summary>
        /// Same hierarchy as the WBS measurement tree, but with WPProjGID and no measurement
        /// columns. A WBSLoadParams limits both parts of the UNION to the one WP given by WPId.
        /// </summary>
        string WBS_LoadWBS(object prms)
        {
            var filter = "";
            var prmsT = prms as WBSLoadParams;
            if (prmsT != null) filter = $" and (WPGID = {GuidToStr(prmsT.WPId)}) ";
            return
$"select i.WPGID,  cast({GuidToStr(new Guid(ProjGID))} as char(16) character set octets) as WPProjGID, c.cos_name AS WPDescr,  " +
$"cast('' as varchar(10)) as WPUnit,  cast(null as double precision) as WPPrice, cast('{Guid.Empty}' as char(16) character set octets) " +
        $"AS ObjParentGID, CAST('0002' AS VARCHAR(4)) AS ObjType, c.COS_ID AS ObjPos, cast('' as varchar(50)) as WPCode,  {btCostCenter} as WIType from costcentres c JOIN " +
        $"ALCPMWPSINTERFACETOBZPRC i ON (i.BZPRCTYPE = {btCostCenter}) and (i.BZPRCID = c.COS_ID) and (i.BZPRCESTIMATEID = {EstimateId}) " +
        $"WHERE c.COS_QLINKCODE = {EstimateId} {filter}" +
"UNION " +
$"select i.WPGID,  cast({GuidToStr(new Guid(ProjGID))} as char(16) character set octets) as WPProjGID, CAST(PRD_NAME AS VARCHAR(500)) AS WPDescr, cast(p.PRD_PRICING as varchar(10)) as WPUnit,  " +
    $"cast(null as double precision) as WPPrice,  (Select WPGID From ALCPMWPSINTERFACETOBZPRC WHERE (BZPRCTYPE = {btCostCenter}) and " +
    $"(BZPRCID = c.COS_ID) and (i.BZPRCESTIMATEID = {EstimateId})) as ObjParentGID, " +
    "CAST('0003' AS VARCHAR(4)) AS ObjType, l.PLK_NUM as ObjPos, cast(p.PRD_NAME as varchar(50)) as WPCode,  " +
    "i.bzprcType as WIType from product_data p join product_link l on l.plk_recordlink = p.prd_recordlink " +
        $"join costcentres c on c.cos_id = l.plk_parentlink JOIN ALCPMWPSINTERFACETOBZPRC i ON " +
        $"(i.BZPRCTYPE > {btCostCenter}) and (i.BZPRCTYPE < {btGlobalStructures}) and (i.BZPRCID = l.PLK_ID) " +
        $"and (i.BZPRCESTIMATEID = {EstimateId}) where " + ProductsFilter + $" {filter}";
        }
        /// <summary>
        /// The WPId filter is appended only after the second SELECT, so the project root row is
        /// returned even when a single WP is requested.
        /// </summary>
        string GlobalStructures_LoadWBS(object prms)
        {
            var filter = "";
            var prmsT = prms as WBSLoadParams;
            if (prmsT != null) filter = $" and (WPGID = {GuidToStr(prmsT.WPId)}) ";
            return
$"select prj.ProjGID as WPGID, " +
$"cast({GuidToStr(new Guid(ProjGID))} as char(16) character set octets) as WPProjGID, " +
        $"cast('{SqlStr(ProjectCode)}' as varchar(500)) AS WPDescr,  " +
        $"cast('' as varchar(10)) as WPUnit,  cast(null as double precision) as WPPrice, cast('{Guid.Empty}' as char(16) character set octets) " +
        $"AS ObjParentGID, CAST('0002' AS VARCHAR(4)) AS ObjType, " +
        $"0 AS ObjPos, cast('' as varchar(50)) as WPCode,  0 as WIType from alcPMProjects prj WHERE ProjGID = {GuidToStr(new Guid(ProjGID))} " +
$"UNION select i.WPGID, cast({GuidToStr(new Guid(ProjGID))} as char(16) character set octets) as WPProjGID, CAST(PRV_NAME AS VARCHAR(500)) AS WPDescr, " +
    "cast(p.PRV_PRICING as varchar(10)) as WPUnit, cast(null as double precision) as WPPrice, " +
    $"cast({GuidToStr(new Guid(ProjGID))} as char(16) character set octets) as ObjParentGID, CAST('0003' AS VARCHAR(4)) AS ObjType, p.PRV_NUM as ObjPos, " +
    $"cast(p.PRV_NAME as varchar(50)) as WPCode,  " +
        $"{btGlobalStructures} as WIType From product_view p JOIN ALCPMWPSINTERFACETOBZPRC i ON (i.BZPRCTYPE = {btGlobalStructures}) and " +
        $"(i.BZPRCID = p.PRV_ID) " +
        $"and (i.BZPRCESTIMATEID = {EstimateId}) where " +
        GlobalStructuresFilter + $" {filter}";
        }
        public override DataTable LoadWBS(Guid operationId, object prms, object txn = null)
        {
            string sql = "";
            if (WBSMode == WBS_WBSMode)
                sql = WBS_LoadWBS(prms);
            else if (WBSMode == GlobalStructures_WBSMode)
                sql = GlobalStructures_LoadWBS(prms);
            // The SQL string stays empty when WBSMode matches neither mode.
            return Datastore.CreateAndLoadDatatable(DataItem.diLoadWBS.ToString(), sql,txn);
        }

        public override void SaveWBS(Guid operationId, DataTable dt, object prms, object txn)
        {
            // WBS rows are derived from estimate tables and never saved here. A table that carries
            // pending changes throws.
            if (dt.GetChanges() != null) ilLIB.ThrowExceptionSNH("Save WBS - should not pass through here");
        }

        public override object GetGroupParent(DataTable dt)
        {
            // All groups hang from the project GID string.
            return ProjGID;
        }
        #endregion

        #region WPMeasurements
        
        /// <summary>
        /// Loading (isLoad true) renames the stored column Value_ to Value, and saving renames
        /// Value back to Value_. The call does nothing when the expected column is absent.
        /// </summary>
        void AdjustValueField(DataTable dt, bool isLoad)
        {
            var cl = dt.Columns["Value" + (isLoad ? "_" : "")];
            if (cl != null) cl.ColumnName = "Value" + (isLoad ? "" : "_");
        }


        public override DataTable LoadMsrmnts2d(Guid operationId, object prms, object txn = null)
        {
            // The base returns the stored Value_ column, which is exposed as Value to callers.
            var dt = base.LoadMsrmnts2d(operationId, prms, txn);
            AdjustValueField(dt, true);
            return dt;
        }
        public override DataTable LoadMsrmntsRebars(Guid operationId, object prms, object txn = null)
        {
            var dt = base.LoadMsrmntsRebars(operationId, prms, txn);
            AdjustValueField(dt, true);
            return dt;
        }

        public override DataTable LoadMeasurementWPs(Guid operationId, object prms, object txn = null)
        {
            var dt = base.LoadMeasurementWPs(operationId, prms, txn);
            AdjustValueField(dt, true);
            return dt;
        }

        public override DataTable LoadWPMeasurements(Guid operationId,object prms, object txn = null)
        {
            var dt = base.LoadWPMeasurements(operationId, prms, txn);
            AdjustValueField(dt, true);
            return dt;
        }

        public override void SaveMeasurementWPs(Guid operationId, DataTable dt, object prms, object txn)
        {
            // The table is renamed to the stored column name only for the base save. The finally
            // block restores Value, so the caller's table keeps its shape even when the save
            // throws.
            try
            {
                AdjustValueField(dt, false);
                base.SaveMeasurementWPs(operationId, dt, prms, txn);
            }
            finally
            {
                AdjustValueField(dt, true);
            }
        }
        #endregion
        #region Measurement Instances

        public override DataTable LoadMeasurementInstancesWPs(Guid operationId, object prms, object txn = null)
        {
            var dt = base.LoadMeasurementInstancesWPs(operationId, prms, txn);
            AdjustValueField(dt, true);
            return dt;
        }
        public override void SaveMeasurementInstancesWPs(Guid operationId, DataTable dt, object prms, object txn)
        {
                // Same rename-save-restore sequence as SaveMeasurementWPs.
                try
            {
                AdjustValueField(dt, false);
                base.SaveMeasurementInstancesWPs(operationId, dt, prms, txn);
            }
            finally
            {
                AdjustValueField(dt, true);
            }
        }
        #endregion

        #region services

        public override bool AllowMoveLeft(DataTable dt, object CurRowWPGID)
        {
            // Refuses unless exactly one row has the given WPGID. It also refuses when that row's
            // parent is the project GID, which is true of every structure row in global structure
            // mode.
            var rows = dt.Select($"(WPGID = '{CurRowWPGID}')");
            if (rows.Length != 1) return false;

            if (ilLIB.IsEqual(rows[0]["ObjParentGID"].ToString() , ProjGID)) return false;

            return true;
        }
        #endregion

        #region Interface with ALCMeasurements

        public override bool DrawingExistsInProject(string DRNGGID, string DRNGTitle)
        {
            // True when this project has another drawing with the same title whose DRNGDrawingGID
            // is Guid.Empty. The drawing identified by DRNGGID itself is excluded.
            var sql = "Select DRNGGID From alcPMDrawings Where (DRNGGID <> '{0}') and (DRNGTitle = '{1}') and (DRNGProjGID = '{2}') and (DRNGDrawingGID = '{3}')";
            sql = string.Format(sql, DRNGGID, DRNGTitle.Replace("'", "''"), ProjGID, Guid.Empty.ToString());
            var tbl = Datastore.CreateAndLoadDatatable("Drawings", sql);
            return tbl.Rows.Count > 0;
        }

        #endregion

        #region Template params

        public override MemoryStream LoadTemplateParams()
        {
            // Template parameters are stored under TemplateParamsCode with Guid.Empty as the owner
            // key, the same key SaveTemplateParams writes.
            return LoadPMInfo(TemplateParamsCode, Guid.Empty);
        }

        public override void SaveTemplateParams(MemoryStream ms)
        {
            SavePMInfo(ms, TemplateParamsCode, Guid.Empty);
        }

        #endregion

        #region General services
        public override bool ProjCodeExists(Guid projGID, string projCode)
        {
            // The project with projGID itself is excluded, so keeping a project's own code does
            // not count as a clash.
            var dt = Datastore.CreateAndLoadDatatable("Proj", $"Select ProjGID From alcPMProjects Where (ProjGID <> '{projGID}') and (ProjCode = '{SqlStr(projCode)}')");
            // True when any other project has this code.
            return dt.Rows.Count > 0;
        }
        public override void UpdateProjectFlags(string ProjGID, string ProjFlags)
        {
            // Both the flags and the GID are quote-escaped before being embedded.
            Datastore.ExecScript($"Update alcPMProjects Set ProjFlags = '{SqlStr(ProjFlags)}' Where ProjGID = '{SqlStr(ProjGID)}'");
        }
        public override bool ConnectionIsValid()
        {
            // Probes the database by reading alcDBStatus. The first access to Datastore may also
            // create the schema. On failure it shows the error and returns false, and the cursor
            // is reset in every case.
            try
            {
                Cursor.Current = Cursors.WaitCursor;
                Datastore.CreateAndLoadDatatable("t", "Select * From alcDBStatus");
            }
            catch(Exception ex)
            {
                Cursor.Current = Cursors.Default;
                XtraMessageBox.Show("Error connecting to data base \r\n" + ex.Message);
                return false;
            }
            finally
            {
                Cursor.Current = Cursors.Default;
            }
            return true;
        }
        public override Guid WBSRootGID
        {
            get
            {
                // Returns Guid.Empty when ProjGID is not yet set to valid GUID text.
                if (!ilLIB.IsGuid(ProjGID)) return Guid.Empty;
                return new Guid(ProjGID);
            }
        }
        /// <summary>
        /// Copies the project of the estimate named by the "OriginalId" token into the current
        /// estimate. It stops with a message when a project coded "(EstimateId)" already exists.
        /// </summary>
        public override bool ImportProject(Guid operationId, string projectCode, string fileName)
        {
            var bzprcCode = $"({EstimateId})";
            var dt = Datastore.CreateAndLoadDatatable(DataItem.diLoadProject.ToString(),
                    $"Select * From alcPMProjects Where ProjCode = '{bzprcCode}'");
            if(dt.Rows.Count != 0) ilLIB.MessageExceptionRsrc("ProjectCodeAlreadyExists");
            // A second service set is built on a copy of the spec whose EstimateId token is the
            // original id. Its InitProject reconciles the original estimate's interface rows and
            // returns that project's GID.
            var originalId = ilLIB.ReadToken("OriginalId", dsSpec.ServiceSpecificFlags, ";");
            var dsp = dsSpec.Duplicate(null) as DatastoreSpec;
            dsp.ServiceSpecificFlags = ilLIB.WriteToken("EstimateId", dsSpec.ServiceSpecificFlags, originalId, ";");
            var originalServices = new Services(new ExnDataStores { Proj = dsp});
            var originalProjGID = originalServices.ProjectsHostServices.InitProject(operationId, Guid.Empty);
            if (originalProjGID == Guid.Empty) ilLIB.MessageExceptionRsrc("Problem loading project");
            var newProjGID = Guid.NewGuid();
            // The original tables are loaded under a new project GID, then renamed to this
            // estimate's code and title.
            var ds = originalServices.ProjectsHostServices.LoadProjectTables(operationId, originalProjGID, newProjGID, "ExportingProject");
            ds.Tables[DBTbl.tbProjects.ToString()].Rows[0]["ProjCode"] = bzprcCode;
            ds.Tables[DBTbl.tbProjects.ToString()].Rows[0]["ProjTitle"] = bzprcCode;

            // WBS_COPY maps each WBS_OLD_BIZPRAC_ID of the original estimate to its
            // WBS_NEW_BIZPRAC_ID in this estimate.
            dt = Datastore.CreateAndLoadDatatable("temp",
                $"Select * From WBS_COPY Where WBS_ESTIMATE_ID = {EstimateId}");

            var dtInterface = Datastore.CreateAndLoadDatatable(intfcTableName,$"Select * From {intfcTableName} Where bzprcEstimateId = {ilLIB.ToInt(originalId, 0)}");
            foreach(DataRow dr in dt.Rows)
            {
                // Only interface rows with exactly one match on the old id are remapped. SetAdded
                // makes them insert as new rows for this estimate with the new id and the same
                // WPGID, while unmatched rows stay unchanged.
                var dra = dtInterface.Select(String.Format("BZPRCID = {0}", ilLIB.ToInt(dr["WBS_OLD_BIZPRAC_ID"], 0)));
                if (dra.Length == 1)
                {
                    dra[0].SetAdded();
                    dra[0]["bzprcEstimateId"] = EstimateId;
                    dra[0]["BZPRCID"] = dr["WBS_NEW_BIZPRAC_ID"];
                }
            }
            // Added so SaveProjectTablesExtra writes the remapped interface rows together with the
            // other project tables.
            ds.Tables.Add(dtInterface);
            SaveProjectTables(operationId, ds, "ImportingProject", null);
            return true;
        }
        public override void SaveProjectTablesExtra(Guid operationId, DataSet ds,object prms, object extraPrms, object txn)
        {
            base.SaveProjectTablesExtra(operationId, ds, prms, extraPrms, txn);
            // The interface table is written in the same transaction, after the base tables have
            // been saved.
            Datastore.UpdateDB(ds.Tables[intfcTableName], intfcTableName, Datastore.GetCommands(ds.Tables[intfcTableName], intfcTableName),txn);
        }
        #endregion

        #region DB Versions implementation
        protected override void dbUpdateV2_00_01() {}
        protected override void dbUpdateV2_01_02() {}

        /// <summary>
        /// Replace the primary key of the WPs interface table
        /// </summary>
        protected override void dbUpdateV2_15_16()
        {
            // The old constraint is dropped and the key is recreated as (BZPRCESTIMATEID, WPGID)
            // under the same name in one transaction. Any failure rolls back and rethrows, leaving
            // the original constraint in place.
            var txn = Datastore.StartTransaction();
            try
            {
    
                var constraintName = "alcPMWPsInterfaceToBzprc_I00";
                Datastore.DropConstraint(intfcTableName, constraintName);
                Datastore.AddPrimaryKey(intfcTableName, constraintName, $"BZPRCESTIMATEID,WPGID");
                Datastore.CommitTransaction(txn);
            }
            catch
            {
                Datastore.RollbackTransaction(txn);
                throw;
            }
        }


        #endregion
    }
}
