using System;
using System.Drawing;
using System.Windows.Forms;
using Peldevik.RfidProgrammer.Services;

namespace Peldevik.RfidProgrammer
{
    /// <summary>
    /// Lists the catalogue's references and hands the chosen one back through SelectedEntry.
    /// A workbook that cannot be loaded shows its error in place of the list.
    /// </summary>
    internal sealed class CatalogDialog : Form
    {
        private readonly DataGridView _grid = new DataGridView();

        public CatalogDialog(EpcCatalogService service)
        {
            Text = UiText.T("Catalogue EPC");
            StartPosition = FormStartPosition.CenterParent;
            Size = new Size(980, 560);
            BackColor = UiTheme.Background;
            ForeColor = UiTheme.Ink;
            Font = new Font("Segoe UI", 9F);

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 56, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(12), BackColor = UiTheme.Surface };
            var cancel = UiTheme.SecondaryButton(UiText.T("Annuler"), 110);
            cancel.DialogResult = DialogResult.Cancel;
            var choose = UiTheme.PrimaryButton(UiText.T("Choisir"), 110);
            choose.Click += (_, __) => Choose();
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(choose);
            Controls.Add(buttons);
            CancelButton = cancel;

            try
            {
                var entries = service.Load();
                _grid.Dock = DockStyle.Fill;
                _grid.ReadOnly = true;
                _grid.AllowUserToAddRows = false;
                _grid.RowHeadersVisible = false;
                _grid.MultiSelect = false;
                _grid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
                _grid.AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.AllCells;
                _grid.BackgroundColor = UiTheme.LogBackground;
                _grid.DefaultCellStyle = new DataGridViewCellStyle { BackColor = UiTheme.LogBackground, ForeColor = UiTheme.Ink, SelectionBackColor = Color.FromArgb(91, 72, 36), SelectionForeColor = Color.White, Font = new Font("Consolas", 9F) };
                foreach (var header in new[] { "Numéro", "EPC", "Statut", "Source", "Recommandé", "Notes" })
                    _grid.Columns.Add(header, UiText.T(header));
                foreach (var entry in entries)
                {
                    int index = _grid.Rows.Add(entry.Number, entry.Epc, UiText.CatalogValue(entry.Status), entry.Source, entry.Recommended ? UiText.T("recommandé") : string.Empty, entry.Notes);
                    _grid.Rows[index].Tag = entry;
                }
                _grid.CellDoubleClick += (_, e) => { if (e.RowIndex >= 0) Choose(); };
                Controls.Add(_grid);
            }
            catch (Exception ex)
            {
                choose.Enabled = false;
                Controls.Add(new Label { Text = UiText.F("ERREUR CATALOGUE : {0}", ex.Message), Dock = DockStyle.Fill, Padding = new Padding(18), ForeColor = UiTheme.Red });
            }
            // The list or the error fills what the button strip leaves.
            Controls[Controls.Count - 1].BringToFront();
        }

        public EpcCatalogEntry SelectedEntry { get; private set; }

        private void Choose()
        {
            if (_grid.CurrentRow == null) return;
            SelectedEntry = (EpcCatalogEntry)_grid.CurrentRow.Tag;
            DialogResult = DialogResult.OK;
        }
    }
}
