// Stand-in for the host framework's data layer (ILVSLib.Datastores, ILVSLib.DataStores): a
// Datastore over FirebirdClient that runs src/'s SQL on the estimating program's database.
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FirebirdSql.Data.FirebirdClient;

namespace ILVSLib.Datastores
{
    public class DatastoreSpec
    {
        /// <summary>
        /// Empty for an embedded database.
        /// </summary>
        public string Server = "";
        public string Database;
        public string User = "SYSDBA";
        public string Password = "";
        public string ServiceSpecificFlags = "";
        /// <summary>
        /// Assembly-qualified name of the service class that Services creates for this spec.
        /// </summary>
        public string ServiceType;

        public DatastoreSpec Duplicate(object owner)
        {
            return (DatastoreSpec)MemberwiseClone();
        }
    }

    /// <summary>
    /// Both types give the same Firebird datastore.
    /// </summary>
    public enum ConnectionType { Local, ctADO }

    public static class Datastores
    {
        /// <summary>
        /// An embedded database file that does not exist yet is created empty.
        /// </summary>
        public static Datastore CreateDatastore(string conString, ConnectionType type)
        {
            var csb = new FbConnectionStringBuilder(conString);
            if (csb.ServerType == FbServerType.Embedded && !File.Exists(csb.Database))
                FbConnection.CreateDatabase(conString);
            return new Datastore(conString);
        }
    }

    public class Datastore
    {
        public string conString;
        FbConnection m_Connection;
        FbTransaction m_CurTxn;
        HashSet<string> m_Tables;

        // src/ writes GUIDs as quoted text; the GID columns are CHAR(16) CHARACTER SET OCTETS.
        static readonly Regex GuidText = new Regex("'([0-9a-fA-F]{8})-([0-9a-fA-F]{4})-([0-9a-fA-F]{4})-([0-9a-fA-F]{4})-([0-9a-fA-F]{12})'");

        public Datastore(string conString)
        {
            this.conString = conString;
        }

        FbConnection Connection
        {
            get
            {
                if (m_Connection == null)
                {
                    m_Connection = new FbConnection(conString);
                    m_Connection.Open();
                }
                return m_Connection;
            }
        }

        /// <summary>
        /// A command in txn, else in the current transaction, else in its own; values are bound
        /// to @p0, @p1, ...
        /// </summary>
        FbCommand Command(string sql, object txn, object[] values)
        {
            var cmd = new FbCommand(GuidText.Replace(sql, "x'$1$2$3$4$5'"));
            Join(cmd, txn);
            for (int i = 0; i < values.Length; i++)
                cmd.Parameters.AddWithValue("@p" + i, values[i]);
            return cmd;
        }

        /// <summary>
        /// Puts cmd in txn, else in the current transaction, else on the datastore's connection.
        /// </summary>
        void Join(FbCommand cmd, object txn)
        {
            var t = (txn as FbTransaction) ?? m_CurTxn;
            cmd.Connection = t != null ? t.Connection : Connection;
            cmd.Transaction = t;
        }

        public bool TableExists(string name)
        {
            if (m_Tables == null)
                m_Tables = new HashSet<string>(CreateAndLoadDatatable("tables", "Select Trim(RDB$RELATION_NAME) From RDB$RELATIONS")
                    .Rows.Cast<DataRow>().Select(dr => (string)dr[0]), StringComparer.OrdinalIgnoreCase);
            return m_Tables.Contains(name);
        }

        public void ClearSchemaTables()
        {
            m_Tables = null;
        }

        public int ExecScript(string sql, object txn = null, params object[] values)
        {
            using (var cmd = Command(sql, txn, values))
                return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Runs the statements of script, split at the word GO standing alone.
        /// </summary>
        public void ExecMultipleScripts(string script, object txn = null)
        {
            foreach (var sql in Regex.Split(script, @"(?<!\S)GO(?!\S)"))
                if (sql.Trim() != "") ExecScript(sql, txn);
        }

        public DataTable CreateAndLoadDatatable(string name, string sql, object txn = null, params object[] values)
        {
            var dt = new DataTable(name);
            using (var cmd = Command(sql, txn, values))
            using (var da = new FbDataAdapter(cmd))
                da.Fill(dt);
            return dt;
        }

        /// <summary>
        /// Insert, update and delete commands for dt's columns in table, keyed on keyFields
        /// ("A,B"), else on the table's primary key.
        /// </summary>
        public object GetCommands(DataTable dt, string table, string keyFields = null)
        {
            var keys = keyFields != null ? keyFields.Split(',').Select(k => k.Trim()).ToArray() :
                CreateAndLoadDatatable("keys", "Select Trim(s.RDB$FIELD_NAME) From RDB$RELATION_CONSTRAINTS c " +
                    "Join RDB$INDEX_SEGMENTS s On s.RDB$INDEX_NAME = c.RDB$INDEX_NAME " +
                    "Where c.RDB$CONSTRAINT_TYPE = 'PRIMARY KEY' and c.RDB$RELATION_NAME = @p0 Order By s.RDB$FIELD_POSITION",
                    null, table.ToUpperInvariant()).Rows.Cast<DataRow>().Select(dr => (string)dr[0]).ToArray();
            var cols = dt.Columns.Cast<DataColumn>().Select(cl => cl.ColumnName).ToArray();
            var where = " Where " + string.Join(" and ", keys.Select((k, i) => $"{k} = @k{i}"));
            var da = new FbDataAdapter();
            da.InsertCommand = new FbCommand($"Insert Into {table} ({string.Join(",", cols)}) Values ({string.Join(",", cols.Select((c, i) => "@c" + i))})");
            da.UpdateCommand = new FbCommand($"Update {table} Set {string.Join(",", cols.Select((c, i) => $"{c} = @c{i}"))}" + where);
            da.DeleteCommand = new FbCommand($"Delete From {table}" + where);
            foreach (var cmd in new[] { da.InsertCommand, da.UpdateCommand })
                for (int i = 0; i < cols.Length; i++)
                    cmd.Parameters.Add(new FbParameter { ParameterName = "@c" + i, SourceColumn = cols[i] });
            foreach (var cmd in new[] { da.UpdateCommand, da.DeleteCommand })
                for (int i = 0; i < keys.Length; i++)
                    cmd.Parameters.Add(new FbParameter { ParameterName = "@k" + i, SourceColumn = keys[i], SourceVersion = DataRowVersion.Original });
            return da;
        }

        /// <summary>
        /// Writes the rows that dt added, changed or deleted with commands from GetCommands.
        /// </summary>
        public void UpdateDB(DataTable dt, string table, object commands, object txn = null)
        {
            var da = (FbDataAdapter)commands;
            foreach (var cmd in new[] { da.InsertCommand, da.UpdateCommand, da.DeleteCommand })
                Join(cmd, txn);
            da.Update(dt);
        }

        /// <summary>
        /// The datastore's statements without a transaction of their own join this one until it
        /// is committed or rolled back.
        /// </summary>
        public object StartTransaction()
        {
            m_CurTxn = Connection.BeginTransaction();
            return m_CurTxn;
        }

        public void CommitTransaction(object txn)
        {
            ((FbTransaction)txn).Commit();
            if (txn == m_CurTxn) m_CurTxn = null;
        }

        public void RollbackTransaction(object txn)
        {
            ((FbTransaction)txn).Rollback();
            if (txn == m_CurTxn) m_CurTxn = null;
        }

        public void DropConstraint(string table, string name)
        {
            ExecScript($"Alter Table {table} Drop Constraint {name}");
        }

        public void AddPrimaryKey(string table, string name, string fields)
        {
            ExecScript($"Alter Table {table} Add Constraint {name} Primary Key ({fields})");
        }
    }
}

namespace ILVSLib.DataStores
{
    public static class FirebirdDataStore
    {
        /// <summary>
        /// The FirebirdClient connection string of spec; embedded through Debian's libfbclient
        /// when Server is empty.
        /// </summary>
        public static string PrepareConnectionString(ILVSLib.Datastores.DatastoreSpec spec)
        {
            var csb = new FbConnectionStringBuilder { Database = spec.Database, UserID = spec.User, Password = spec.Password, Charset = "UTF8", Pooling = false };
            if (string.IsNullOrEmpty(spec.Server))
            {
                csb.ServerType = FbServerType.Embedded;
                csb.ClientLibrary = "libfbclient.so.2";
            }
            else csb.DataSource = spec.Server;
            return csb.ToString();
        }
    }
}
