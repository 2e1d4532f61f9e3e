/*
 * Drives the settings form as a person would and checks the results: the tabs and images it starts
 * with, bound controls that write the settings so a form opened after a save shows them, and a
 * dialog colour that reaches its field only when the dialog is answered with OK. Open builds and
 * shows a form. Dispose resets the settings and closes every form, so no test sees another's
 * state. Answer clicks a dialog's button from a timer, because the click that opens the dialog
 * does not return until it closes.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using FilaVirtual_videos;
using FilaVirtual_videos.My;
using Xunit;

namespace FilaVirtual.Tests
{
    public class SettingsScreenTests : IDisposable
    {
        /// <summary>The form as the start creates it, shown.</summary>
        internal static p_configurar3 Open()
        {
            return Ui.Invoke(() =>
            {
                var form = new p_configurar3();
                form.Show();
                return form;
            });
        }

        public void Dispose()
        {
            // Returns the settings to their defaults, since
            // BoundControlsWriteTheSettingsThatANewFormShows saves changed ones.
            MySettings.Default.Reset();
            Ui.Invoke(() => { foreach (Form form in Application.OpenForms.Cast<Form>().ToList()) form.Close(); });
        }

        [Fact]
        public void TheStartShowsTheFiveTabsWithTheirImages()
        {
            p_configurar3 form = Open();
            Assert.Equal(new[] { "Diseño", "Tickets", "Videos/TV", "Mensajes", "Banner Imagenes" },
                Ui.Invoke(() => form.TabControl1.TabPages.Cast<TabPage>().Select(t => t.Text).ToArray()));
            // Assert.All runs Assert.NotNull on each image, so any single missing image fails the
            // test.
            Assert.All(new Image[] { form.diseno1.Image, form.Panel2.BackgroundImage, form.btnColorFondo.Image, form.BindingNavigatorAddNewItem.Image, form.Icon.ToBitmap() },
                Assert.NotNull);
        }

        [Fact]
        public void BoundControlsWriteTheSettingsThatANewFormShows()
        {
            p_configurar3 form = Open();
            Ui.Invoke(() =>
            {
                form.mensajesWidth.Value = 42;
                // The box is set to the opposite of the stored value, so this is a change whatever
                // the default is.
                form.chkMostrarLogo.Checked = !MySettings.Default.imagen1Visible;
                // The Videos tab is selected first, so the folder field is on the shown tab when
                // its text is set.
                form.TabControl1.SelectedTab = form.Videos;
                form.carpetaVideos.Text = "/srv/videos";
            });
            // These are read with no save, so they show that the bound controls have already
            // written the settings.
            Assert.Equal(42, MySettings.Default.mensajesWidth);
            Assert.Equal("/srv/videos", MySettings.Default.carpetaVideos);
            bool logo = MySettings.Default.imagen1Visible;

            // Save and then Reload make the next form read the persisted values, not ones held
            // only in memory.
            MySettings.Default.Save();
            MySettings.Default.Reload();
            p_configurar3 next = Open();
            Assert.Equal(Tuple.Create(42, logo, "/srv/videos"), Ui.Invoke(() => Tuple.Create(next.mensajesWidth.Value, next.chkMostrarLogo.Checked, next.carpetaVideos.Text)));
        }

        /// <summary>Clicks the button of the next dialog that opens, as a person would.</summary>
        private static void Answer(string button)
        {
            // A Windows Forms timer ticks from the message loop, which keeps running while a modal
            // dialog is open. So it can find the dialog that the later PerformClick opens and
            // waits on.
            var timer = new Timer { Interval = 100 };
            timer.Tick += (s, e) =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Modal);
                // The & that marks an access key is stripped, so "&OK" matches "OK". With no
                // dialog or no such button yet, the tick returns and the next tick tries again.
                Button answer = dialog == null ? null : Buttons(dialog).FirstOrDefault(b => b.Text.Replace("&", "") == button);
                if (answer == null)
                    return;
                // The timer is disposed before the click, so it cannot answer a later dialog.
                timer.Dispose();
                answer.PerformClick();
            };
            timer.Start();
        }

        private static System.Collections.Generic.IEnumerable<Button> Buttons(Control parent)
        {
            // Walks depth-first through every nested container, so buttons inside panels are found
            // too.
            foreach (Control child in parent.Controls)
            {
                if (child is Button)
                    yield return (Button)child;
                foreach (Button button in Buttons(child))
                    yield return button;
            }
        }

        [Fact]
        public void AColorDialogAnsweredLandsInItsFieldAndACancelledOneChangesNothing()
        {
            p_configurar3 form = Open();
            Ui.Invoke(() =>
            {
                // The colour is set beforehand, because Answer only clicks a button and picks no
                // colour.
                form.ColorfondoDialog.Color = Color.Red;
                Answer("OK");
                form.btnColorFondo.PerformClick();
            });
            Assert.Equal("Red", Ui.Invoke(() => form.fondo.Text));
            Ui.Invoke(() =>
            {
                form.ColorfondoDialog.Color = Color.Blue;
                Answer("Cancel");
                form.btnColorFondo.PerformClick();
            });
            // Colours are compared by ARGB because Color equality also compares names. The
            // cancelled blue must leave both the text and the back colour at red.
            Assert.Equal(Tuple.Create("Red", Color.Red.ToArgb()), Ui.Invoke(() => Tuple.Create(form.fondo.Text, form.fondo.BackColor.ToArgb())));
        }
    }
}
