/*
 * Checks that the Mensajes tab of the settings form writes each change to the database. A row is
 * added and saved, read back by a second form, saved again unchanged, edited and then deleted.
 * Each step is verified by a freshly opened form or a direct SQL count. Rows are found by a name
 * unique to each test instance.
 */
using System;
using System.Data;
using System.Linq;
using System.Windows.Forms;
using FilaVirtual_videos;
using FilaVirtual_videos.My;
using MySql.Data.MySqlClient;
using Xunit;

namespace FilaVirtual.Tests
{
    /// <summary>The Mensajes tab against the MariaDB table that .ci/run creates, emptied first as on a new machine.</summary>
    public class MessagesTableTests : IDisposable
    {
        /// <summary>
        /// Guid format N gives only hex digits, with no quote that could break the DataTable filter
        /// in Find, so the name matches no other run's row.
        /// </summary>
        private readonly string _name = "test-" + Guid.NewGuid().ToString("N");

        /// <summary>
        /// All open forms are copied to a list first, because closing a form removes it from
        /// Application.OpenForms while the loop would still be enumerating it.
        /// </summary>
        public void Dispose()
        {
            Ui.Invoke(() => { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Close(); });
        }

        /// <summary>
        /// Looks in the form's own dataset, not the database, so it shows what that form loaded or
        /// wrote back. It gives null when no row has the name and throws if two rows do.
        /// </summary>
        private static DataRow Find(p_configurar3 form, string name)
        {
            return Ui.Invoke(() => form.Ds_config.mensajes.Select("nombre = '" + name + "'").SingleOrDefault());
        }

        /// <summary>
        /// Opens a new connection with the program's connection string for each call and returns
        /// the first column of the first row, such as a COUNT(*), which MySQL returns as a long.
        /// </summary>
        private static object Sql(string sql)
        {
            using (var connection = new MySqlConnection(MySettings.Default.filavirtualConnectionString))
            using (var command = new MySqlCommand(sql, connection))
            {
                connection.Open();
                return command.ExecuteScalar();
            }
        }

        /// <summary>As a person types into a field: it has the focus.</summary>
        private static void Type(TextBox field, string text)
        {
            field.Focus();
            field.Text = text;
        }

        [Fact]
        public void RowsAddedEditedAndDeletedAreSavedToTheDatabase()
        {
            // The table is emptied first, so the single row counted later can only be the one this
            // test adds.
            Sql("DELETE FROM mensajes");
            p_configurar3 form = SettingsScreenTests.Open();
            Ui.Invoke(() =>
            {
                form.TabControl1.SelectedTab = form.Mensajes;
                form.BindingNavigatorAddNewItem.PerformClick();
                Type(form.NombreTextBox, _name);
                Type(form.TextoTextBox, "Bienvenidos");
                Type(form.OrdenTextBox, "3");
                // Focusing the box takes the focus from the Orden field before the save, as a
                // person moving on to tick it would.
                form.EstadoCheckBox.Focus();
                form.EstadoCheckBox.Checked = true;
                form.MensajesBindingNavigatorSaveItem.PerformClick();
            });
            int id = (int)Find(form, _name)["id"];
            // The saved row must carry a positive id; a second form then checks that the stored
            // row has the same one.
            Assert.True(id > 0);

            // A newly opened form loads the table anew, so the values compared are those the
            // database holds.
            p_configurar3 next = SettingsScreenTests.Open();
            DataRow saved = Find(next, _name);
            Assert.Equal(new object[] { id, 3, "Bienvenidos", true }, new[] { saved["id"], saved["orden"], saved["texto"], saved["estado"] });
            Ui.Invoke(() =>
            {
                next.TabControl1.SelectedTab = next.Mensajes;
                next.MensajesBindingNavigatorSaveItem.PerformClick();
            });
            // Saving with nothing changed must leave exactly one row, so a save must not insert
            // the row a second time.
            Assert.Equal(1L, Sql("SELECT COUNT(*) FROM mensajes"));
            Ui.Invoke(() =>
            {
                // Find gives the row's index in the binding source, so moving Position there makes
                // the edit below act on this row.
                next.MensajesBindingSource.Position = next.MensajesBindingSource.Find("id", id);
                Type(next.TextoTextBox, "Gracias");
                next.MensajesBindingNavigatorSaveItem.PerformClick();
            });
            // Each check opens another form, so it reads what the save stored and not the form's
            // own copy.
            Assert.Equal("Gracias", Find(SettingsScreenTests.Open(), _name)["texto"]);

            Ui.Invoke(() =>
            {
                next.MensajesBindingSource.Position = next.MensajesBindingSource.Find("id", id);
                next.BindingNavigatorDeleteItem.PerformClick();
                next.MensajesBindingNavigatorSaveItem.PerformClick();
            });
            Assert.Null(Find(SettingsScreenTests.Open(), _name));
        }
    }
}
