/*
 * Manages user sessions and object transactions for a Firebird-backed host. The Datastore property
 * opens the users database on first access and runs the embedded schema script if the alcAMUsers
 * table is missing. Login, logout and keep-alive keep one row per user GID in alcUL through
 * ControlAccessDatastore. Each login first prunes users idle for more than two minutes, and when a
 * server name is licensed it enforces the licensed concurrent-user count. Object transactions open
 * their own FbConnection and take a global lock; commit and rollback release the lock and close
 * that connection in finally blocks.
 */
using System;
using System.Data;
using ILVSLib;
using ILVSLib.Datastores;
using HostServices;
using ILVSLib.DataStores;
using Licensing;

namespace bzprcHost
{
    public class bzprcApplicationManagementHostServices : ApplicationManagementService
    {
        public bzprcApplicationManagementHostServices(DatastoreSpec dsSpec) : base(dsSpec) { }

        /// <summary>
        /// The schema script is read from the assembly resources under the key named by
        /// ApplicationManagementService.UsersDB.
        /// </summary>
        protected override string DBScript
        {
            get { return (string)bzprcCommon.ResourceManager.GetObject(ApplicationManagementService.UsersDB); }
        }

        public override Datastore Datastore
        {            
            get 
            {
                if (m_Datastore == null)
                {
                    // The Initial catalog token is rewritten with the catalog read back from the
                    // same connection string, so the datastore targets the catalog named in the
                    // spec. PrepareDB runs after the assignment because it reads m_Datastore.
                    m_Datastore = Datastores.CreateDatastore(ilLIB.WriteToken("Initial catalog", this.ConStr, UsersDataStoreName, ";"), ConnectionType.Local);
					PrepareDB();
                }
                return m_Datastore; 
            }
        }

        protected void PrepareDB()
        {
            // The presence of alcAMUsers is taken to mean the schema exists, so the script runs
            // only on a database without it.
            if (!m_Datastore.TableExists("alcAMUsers"))
            {
                m_Datastore.ExecMultipleScripts(this.DBScript);
                m_Datastore.ClearSchemaTables();
            }
        }

        protected string UsersDataStoreName
        {
            get 
            { 
                return ilLIB.ReadToken("Initial Catalog", this.ConStr, ";"); 
            }
        }

        public string ConStr
        {
            get
            {
                return FirebirdDataStore.PrepareConnectionString(this.dsSpec);
            }
        }

        /// <summary>
        /// Doubles single quotes so the value can sit inside a '...' SQL literal, so O'Neil becomes
        /// O''Neil; null becomes an empty string.
        /// </summary>
        private static string SqlText(string value)
        {
            return value == null ? "" : value.Replace("'", "''");
        }

        protected override void CheckDB()
        {                                   
        }

        public override void UserLogin(string userGID, bool checkUsersAllowed)
        {
            DeleteInactiveUsers();

            // A non-empty licensed DB server name marks a server setup. Its logins get ULFlag 0
            // and count against the concurrent-user limit; other logins get ULFlag 1.
            bool isUserServer = !String.IsNullOrEmpty(LicenseController.LicCtrl.PrdctInfo.GetDBServerName());

            DataTable dt = ControlAccessDatastore.CreateAndLoadDatatable("user", String.Format("SELECT * FROM alcUL WHERE ULGID = '{0}'", SqlText(userGID)));
            if (dt.Rows.Count == 0)
            {
                String sql = String.Format("Insert Into alcUL (ULGID,ULLA,ULFlag) Values ('{0}',CURRENT_TIMESTAMP(0),{1})", SqlText(userGID), isUserServer?0:1);
                // An insert that affects no rows raises the UserAlreadyConnected resource message.
                if (ControlAccessDatastore.ExecScript(sql) <= 0)
                    ilLIB.MessageExceptionRsrc("UserAlreadyConnected");
            }

            // Non-server setups, and callers that skip the check, stop here with the row already
            // recorded.
            if (!isUserServer || !checkUsersAllowed)
                return;

            DataTable dtCCUsers = ControlAccessDatastore.CreateAndLoadDatatable("UsersLogged", "Select count(*) From alcUL Where ULFlag = 0");
            // The count includes the row just inserted. With a limit of 5, the sixth server login
            // gives a count of 6, which exceeds 5, so it is rejected.
            if (Convert.ToInt32(dtCCUsers.Rows[0][0]) > LicenseController.LicCtrl.PrdctInfo.GetConcurrentUsersNo())
            {
                // The message call throws. The catch deletes this user's row so the rejected login
                // does not hold a slot, then rethrows the original exception.
                try
                {
                    ilLIB.MessageExceptionRsrc("MaxUsersNoReached");                    
                }
                catch
                {
                    ControlAccessDatastore.ExecScript(String.Format("Delete From alcUL Where ULGID = '{0}'", SqlText(userGID)));
                    throw;
                }                
            }
        }

        public override void UserLogout()
        {
            // Does nothing when no user is set, whether the GID is the empty GUID or an empty
            // string.
            if (ilLIB.AppFlags.UserGID == Guid.Empty.ToString() || ilLIB.AppFlags.UserGID == "")
                return;

            // The GO separator lets ExecMultipleScripts run two deletes: the session row and the
            // user's objects-in-use entries.
            String sql = String.Format("Delete From alcUL Where ULGID = '{0}' GO\r Delete From alcObjectsInUse Where UserId = '{0}'", SqlText(ilLIB.AppFlags.UserGID));
            ControlAccessDatastore.ExecMultipleScripts(sql);
        }

        public override void UserIsAlive()
        {
            // Refreshing ULLA keeps DeleteInactiveUsers from treating the user as idle. Unlike
            // UserLogout, this only skips the empty GUID.
            if (ilLIB.AppFlags.UserGID == Guid.Empty.ToString())
                return;

            String sql = String.Format("Update alcUL Set ULLA = CURRENT_TIMESTAMP(0) Where ULGID = '{0}'", SqlText(ilLIB.AppFlags.UserGID));
            ControlAccessDatastore.ExecScript(sql);
        }

        public override void RegisterAdmin()
        {
            ilLIB.ThrowExceptionSNH("Not necessary for bzprc");
        }

        public override void UpdateUser(String updateStatement)
        {
            // Runs the caller's statement unchanged on the users datastore, not on
            // ControlAccessDatastore.
            Datastore.ExecScript(updateStatement);
        }

        public override void Initialize()        
        {            
            base.Initialize();

            // Starting from the empty GUID makes logout and keep-alive no-ops until a user GID is
            // set.
            ilLIB.AppFlags.UserGID = Guid.Empty.ToString();
            ilLIB.AppFlags.IsStandAlone = false;
            ilLIB.AppFlags.DisableUserLogin = true;
            ilLIB.AppFlags.ShowServerName = false;
            ilLIB.AppFlags.DisableDeleteProject = true;
            ilLIB.AppFlags.DisableUserIsAlive = false;
            ilLIB.AppFlags.ShowWPCode = false;
            ilLIB.AppFlags.ShowWPId = false;
            ilLIB.AppFlags.DisableUsersEdit = true;
            ilLIB.AppFlags.DisableExportProject = true;
            ilLIB.AppFlags.DisableImportProject = true;
            ilLIB.AppFlags.ShowAboutForm = false;

            // The user code comes from the UserCode token in the spec's ServiceSpecificFlags.
            AutoUserLogIn(ilLIB.ReadToken("UserCode", this.dsSpec.ServiceSpecificFlags, ";"));                        
        }

        [System.Security.SecuritySafeCritical]
        protected override Object StartObjectsTrans(bool setGlobalLock)
        {
            // The returned transaction owns its connection, so it must later be passed to
            // CommitObjectsTrans or RollbackObjectsTrans, which close it. The null starting values
            // tell the catch block how far setup got.
            FirebirdSql.Data.FirebirdClient.FbTransaction txn = null;
            FirebirdSql.Data.FirebirdClient.FbConnection con = null;

            try
            {
                //Open connection for transaction
                con = new FirebirdSql.Data.FirebirdClient.FbConnection(ControlAccessDatastore.conString);
                con.Open();
                txn = con.BeginTransaction();

                // If taking the global lock fails, the transaction is rolled back and the
                // connection closed, even if the rollback throws, so no connection is left open.
                this.SetGlobalLock(txn);
            }
            catch
            {
                try
                {
                    if (txn != null)
                        txn.Rollback();
                }
                finally
                {
                    if (con != null)
                        con.Close();
                }

                throw;
            }

            return txn;
        }

        [System.Security.SecuritySafeCritical]
        protected override void CommitObjectsTrans(Object txn, bool removeGlobalLock)
        {
            // A transaction of any other type is ignored without error.
            if (txn is FirebirdSql.Data.FirebirdClient.FbTransaction)
            {
                try
                {
                    // Commit, dispose and close run in finally, and close in its own, so the
                    // connection is released even if removing the lock or the commit throws.
                    this.RemoveGlobalLock(txn);
                }
                finally
                {
                    // The connection is read before commit and dispose so it can still be reached
                    // for closing afterward.
                    FirebirdSql.Data.FirebirdClient.FbConnection con = (txn as FirebirdSql.Data.FirebirdClient.FbTransaction).Connection;

                    try
                    {
                        (txn as FirebirdSql.Data.FirebirdClient.FbTransaction).Commit();
                        (txn as FirebirdSql.Data.FirebirdClient.FbTransaction).Dispose();
                    }
                    finally
                    {
                        con.Close();
                    }
                }
            }
        }

        [System.Security.SecuritySafeCritical]
        protected override void RollbackObjectsTrans(Object txn, bool removeGlobalLock)
        {
            if (txn is FirebirdSql.Data.FirebirdClient.FbTransaction)
            {
                try
                {
                    // Rollback and close run in finally, and close in its own, so the connection
                    // is released even if removing the lock or the rollback throws.
                    this.RemoveGlobalLock(txn);
                }
                finally
                {
                    FirebirdSql.Data.FirebirdClient.FbConnection con = (txn as FirebirdSql.Data.FirebirdClient.FbTransaction).Connection;

                    try
                    {
                        (txn as FirebirdSql.Data.FirebirdClient.FbTransaction).Rollback();
                        (txn as FirebirdSql.Data.FirebirdClient.FbTransaction).Dispose();
                    }
                    finally
                    {
                        con.Close();
                    }
                }
            }
        }

        public override void DeleteInactiveUsers()
        {
            // A NULL ULLA is replaced by DateTime.MinValue, formatted invariantly, so rows that
            // were never stamped count as idle. A user last seen 3 minutes ago is removed; one
            // seen 2 minutes ago is kept.
            String sqlUsers = String.Format(System.Globalization.CultureInfo.InvariantCulture,
                "Select ULGID From alcUL Where Abs(Datediff(MINUTE,COALESCE(ULLA,CAST('{0}' as TIMESTAMP)),current_timestamp(0))) > 2", DateTime.MinValue.Date);
            // The same subquery feeds both deletes. Objects-in-use entries are deleted first,
            // while the matching alcUL rows still exist for the subquery to find.
            String sql = String.Format("Delete From alcObjectsInUse Where UserId in ({0}) GO\r Delete From alcUL Where ULGID in ({0})", sqlUsers);
            ControlAccessDatastore.ExecMultipleScripts(sql);
        }
    }
}
