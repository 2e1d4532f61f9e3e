/*
 * Keeps the messages in an in-memory table and moves its rows to and from the database. ds_config
 * owns one mensajes table. mensajesTableAdapter lazily builds a data adapter whose select, insert,
 * update and delete commands share one connection taken from the settings. TableAdapterManager
 * reuses those commands to save all pending changes inside one transaction, in a chosen order of
 * added, modified and deleted rows, and can restore the DataSet from a copy when saving fails.
 * Rows must come from Fill before they are edited, so that they carry the original ids that the
 * update and delete commands match on.
 */
using System;
using System.ComponentModel;
using System.Data;
using MySql.Data.MySqlClient;

namespace FilaVirtual_videos
{
    /// <summary>The program's typed DataSet: the messages table.</summary>
    public class ds_config : DataSet
    {
        public ds_config()
        {
            DataSetName = "ds_config";
            mensajes = new mensajesDataTable();
            Tables.Add(mensajes);
        }

        public mensajesDataTable mensajes { get; private set; }

        public class mensajesDataTable : DataTable
        {
            public mensajesDataTable() : base("mensajes")
            {
                DataColumn id = Columns.Add("id", typeof(int));
                id.AutoIncrement = true;
                // New rows get ids -1, -2, -3 and so on, counting down and away from the ids read
                // from the database, until the insert's returned id replaces them.
                id.AutoIncrementSeed = -1;
                id.AutoIncrementStep = -1;
                id.AllowDBNull = false;
                // ReadOnly blocks edits from users and bindings, while the adapter can still write
                // the id that the insert returns.
                id.ReadOnly = true;
                id.Unique = true;
                PrimaryKey = new[] { id };
                Columns.Add("orden", typeof(int));
                Columns.Add("nombre", typeof(string));
                Columns.Add("texto", typeof(string));
                Columns.Add("color", typeof(string));
                Columns.Add("estado", typeof(bool));
            }
        }
    }
}

namespace FilaVirtual_videos.ds_configTableAdapters
{
    /// <summary>Reads and writes the mensajes table of the database that My.MySettings names.</summary>
    public class mensajesTableAdapter : Component
    {
        /// <summary>
        /// Shared by the select and insert texts, in the same order as the insert's value
        /// parameters.
        /// </summary>
        private const string Columns = "orden, nombre, texto, color, estado";
        private MySqlDataAdapter _adapter;

        public bool ClearBeforeFill { get; set; } = true;

        internal MySqlDataAdapter Adapter
        {
            get
            {
                // Built on first use and then kept, so the table adapter and TableAdapterManager
                // work through the same commands and connection.
                if (_adapter == null)
                {
                    var connection = new MySqlConnection(My.MySettings.Default.filavirtualConnectionString);
                    _adapter = new MySqlDataAdapter("SELECT id, " + Columns + " FROM mensajes ORDER BY id", connection);
                    // An insert reads the new id back into the row.
                    _adapter.InsertCommand = Command("INSERT INTO mensajes (" + Columns + ") VALUES (@orden, @nombre, @texto, @color, @estado); SELECT LAST_INSERT_ID() AS id", connection, false);
                    // FirstReturnedRecord copies the id of the row returned by SELECT
                    // LAST_INSERT_ID() AS id into the inserted row, so a row holding -1 ends up
                    // with the id the server assigned.
                    _adapter.InsertCommand.UpdatedRowSource = UpdateRowSource.FirstReturnedRecord;
                    _adapter.UpdateCommand = Command("UPDATE mensajes SET orden = @orden, nombre = @nombre, texto = @texto, color = @color, estado = @estado WHERE id = @Original_id", connection, true);
                    _adapter.DeleteCommand = Command("DELETE FROM mensajes WHERE id = @Original_id", connection, true);
                }
                return _adapter;
            }
        }

        /// <summary>
        /// Each parameter is tied to its source column, so during Update the adapter fills it from
        /// the row being saved.
        /// </summary>
        private static MySqlCommand Command(string sql, MySqlConnection connection, bool byId)
        {
            var command = new MySqlCommand(sql, connection);
            command.Parameters.Add("@orden", MySqlDbType.Int32, 0, "orden");
            command.Parameters.Add("@nombre", MySqlDbType.VarChar, 100, "nombre");
            command.Parameters.Add("@texto", MySqlDbType.VarChar, 500, "texto");
            command.Parameters.Add("@color", MySqlDbType.VarChar, 50, "color");
            command.Parameters.Add("@estado", MySqlDbType.Bit, 0, "estado");
            // Update and delete find the row by the id as it was read, its Original version. The
            // insert leaves this parameter out because a new row has no stored id.
            if (byId)
                command.Parameters.Add("@Original_id", MySqlDbType.Int32, 0, "id").SourceVersion = DataRowVersion.Original;
            return command;
        }

        public int Fill(ds_config.mensajesDataTable dataTable)
        {
            // With ClearBeforeFill true, which is the default, Fill replaces the table's rows.
            // When it is false, rows with the same primary key are refreshed in place and the
            // others are added.
            if (ClearBeforeFill)
                dataTable.Clear();
            return Adapter.Fill(dataTable);
        }

        public int Update(ds_config.mensajesDataTable dataTable)
        {
            // Saves every changed row of the table and returns the number of rows affected.
            return Adapter.Update(dataTable);
        }
    }

    /// <summary>Saves every change of the DataSet in one transaction, in UpdateOrder.</summary>
    public class TableAdapterManager : Component
    {
        /// <summary>
        /// Deletes come last in both orders.
        /// </summary>
        public enum UpdateOrderOption
        {
            InsertUpdateDelete = 0,
            UpdateInsertDelete = 1
        }

        public bool BackupDataSetBeforeUpdate { get; set; }
        public mensajesTableAdapter mensajesTableAdapter { get; set; }
        public UpdateOrderOption UpdateOrder { get; set; }

        public int UpdateAll(ds_config dataSet)
        {
            // With no pending changes, it returns 0 before any connection is opened.
            if (!dataSet.HasChanges())
                return 0;
            MySqlDataAdapter adapter = mensajesTableAdapter.Adapter;
            // The copy is taken before any row is sent, so on failure the DataSet can return to
            // its state from before the save, row states included.
            ds_config backup = BackupDataSetBeforeUpdate ? (ds_config)dataSet.Copy() : null;
            MySqlConnection connection = adapter.SelectCommand.Connection;
            // The connection is opened here and closed in finally, so it stays open across all
            // three passes instead of being opened by each Update.
            connection.Open();
            try
            {
                using (MySqlTransaction transaction = connection.BeginTransaction())
                {
                    // Each modifying command must join the transaction, or its statements would
                    // run outside it and could not be rolled back.
                    foreach (MySqlCommand command in new[] { adapter.InsertCommand, adapter.UpdateCommand, adapter.DeleteCommand })
                        command.Transaction = transaction;
                    var order = UpdateOrder == UpdateOrderOption.InsertUpdateDelete
                        ? new[] { DataViewRowState.Added, DataViewRowState.ModifiedCurrent, DataViewRowState.Deleted }
                        : new[] { DataViewRowState.ModifiedCurrent, DataViewRowState.Added, DataViewRowState.Deleted };
                    int count = 0;
                    try
                    {
                        // Each pass selects the rows in one state, including deleted ones, and
                        // count adds up the rows affected over the three passes.
                        foreach (DataViewRowState state in order)
                            count += adapter.Update(dataSet.mensajes.Select(null, null, state));
                        transaction.Commit();
                    }
                    catch
                    {
                        // The passes that succeeded have already accepted their rows' changes in
                        // the DataSet, which is why the backup is merged back after the rollback.
                        transaction.Rollback();
                        if (backup != null)
                        {
                            dataSet.Clear();
                            dataSet.Merge(backup);
                        }
                        // Rethrown after the restore, so the caller sees the original failure.
                        throw;
                    }
                    return count;
                }
            }
            finally
            {
                connection.Close();
            }
        }
    }
}
