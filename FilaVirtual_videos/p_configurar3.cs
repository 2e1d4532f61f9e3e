using System;
using System.Drawing;
using System.Windows.Forms;

namespace FilaVirtual_videos
{
    public partial class p_configurar3
    {
        private System.ComponentModel.IContainer components;

        // The parts the designer creates and does not declare.
        internal BindingNavigator MensajesBindingNavigator;
        internal BindingSource MensajesBindingSource;
        internal CheckBox chkMostrarLogo;
        internal Label lblFuenteMensajes;
        internal ToolStripTextBox BindingNavigatorPositionItem;
        internal ToolStripButton BindingNavigatorMovePreviousItem;
        internal ToolStripButton BindingNavigatorMoveNextItem;
        internal ToolStripButton BindingNavigatorMoveLastItem;
        internal ToolStripButton BindingNavigatorMoveFirstItem;
        internal ToolStripButton BindingNavigatorDeleteItem;
        internal ToolStripButton BindingNavigatorAddNewItem;
        internal ToolStripButton MensajesBindingNavigatorSaveItem;
        internal ToolStripLabel BindingNavigatorCountItem;
        internal ToolStripSeparator BindingNavigatorSeparator;
        internal ToolStripSeparator BindingNavigatorSeparator1;
        internal ToolStripSeparator BindingNavigatorSeparator2;
        internal DataGridViewTextBoxColumn IdDataGridViewTextBoxColumn;
        internal DataGridViewTextBoxColumn OrdenDataGridViewTextBoxColumn;
        internal DataGridViewTextBoxColumn NombreDataGridViewTextBoxColumn;
        internal DataGridViewTextBoxColumn TextoDataGridViewTextBoxColumn;
        internal DataGridViewTextBoxColumn ColorDataGridViewTextBoxColumn;
        internal DataGridViewCheckBoxColumn EstadoDataGridViewCheckBoxColumn;
        internal ds_config Ds_config;
        internal ds_configTableAdapters.mensajesTableAdapter MensajesTableAdapter;
        internal ds_configTableAdapters.TableAdapterManager TableAdapterManager;

        public p_configurar3()
        {
            InitializeComponent();
            // Under Mono the grid's own new row adds blank rows to the table and ends "Agregar nuevo"; the navigator adds rows.
            MensajesDataGridView.AllowUserToAddRows = false;

            // The dialogs the designer creates, each started by the button beside its field.
            btnCarpetaVideos.Click += (s, e) => ChooseFolder(carpetaVideos);
            btnCarpetaImagenes.Click += (s, e) => ChooseFolder(carpetaImagenes);
            imagen1Boton.Click += (s, e) =>
            {
                if (OpenFileDialog1.ShowDialog(this) == DialogResult.OK)
                    imagen1Image.Text = OpenFileDialog1.FileName;
            };
            btnColorFondo.Click += (s, e) => ChooseColor(fondo);
            btnTicketsColorFuente.Click += (s, e) => ChooseColor(ticketsColorFuente);
            btnTicketsColorFondo.Click += (s, e) => ChooseColor(ticketsColorfondo);
            btnMensajesColorFondo.Click += (s, e) => ChooseColor(mensajesColorFondo);
            btn_color.Click += (s, e) => ChooseColor(ColorTextBox);
            ticketsFuente.Click += (s, e) =>
            {
                if (FontDialog1.ShowDialog(this) == DialogResult.OK)
                    lblFuenteTickets.Text = FontDialog1.Font.Name + ", " + FontDialog1.Font.SizeInPoints;
            };
            mensajes_font.Click += (s, e) =>
            {
                if (FontDialog1.ShowDialog(this) == DialogResult.OK)
                    lblFuenteMensajes.Font = FontDialog1.Font;
            };

            // Mono's Binding does not turn the bool of estado into a CheckState and back, as .NET's does.
            Binding estado = EstadoCheckBox.DataBindings["CheckState"];
            estado.Format += (s, e) => e.Value = e.Value is bool ? ((bool)e.Value ? CheckState.Checked : CheckState.Unchecked) : CheckState.Indeterminate;
            estado.Parse += (s, e) => e.Value = (CheckState)e.Value == CheckState.Indeterminate ? (object)DBNull.Value : (CheckState)e.Value == CheckState.Checked;

            // The messages table: filled when the form opens, saved by "Guardar datos".
            Load += (s, e) => MensajesTableAdapter.Fill(Ds_config.mensajes);
            MensajesBindingNavigatorSaveItem.Click += (s, e) =>
            {
                Validate();
                // Mono does not implement Validate; this writes the field being edited to the row there too.
                ValidateChildren();
                MensajesBindingSource.EndEdit();
                TableAdapterManager.UpdateAll(Ds_config);
            };
        }

        private void ChooseFolder(TextBox field)
        {
            if (FolderBrowserDialog1.ShowDialog(this) == DialogResult.OK)
                field.Text = FolderBrowserDialog1.SelectedPath;
        }

        /// <summary>The field shows the chosen color and holds it as text.</summary>
        private void ChooseColor(TextBox field)
        {
            if (ColorfondoDialog.ShowDialog(this) != DialogResult.OK)
                return;
            field.BackColor = ColorfondoDialog.Color;
            field.Text = ColorTranslator.ToHtml(ColorfondoDialog.Color);
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && components != null)
                components.Dispose();
            base.Dispose(disposing);
        }
    }
}
