using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Peldevik.RfidProgrammer.Services;
using Xunit;

namespace Peldevik.RfidProgrammer.Tests
{
    public class MainFormTests : IDisposable
    {
        /// <summary>
        /// This is the same path the form's service reads, so writing or deleting it here controls
        /// what the form loads.
        /// </summary>
        private readonly string _catalogPath = new EpcCatalogService().CatalogPath;
        private readonly MainForm _form = new MainForm(false);

        public void Dispose()
        {
            _form.Dispose();
            File.Delete(_catalogPath);
            // UiText.Language is static. Setting it back to French keeps the language test from
            // changing the texts other tests expect.
            UiText.Language = "FR";
        }

        private T Field<T>(string name)
        {
            // If a field is renamed, GetField returns null and the test fails with a
            // NullReferenceException rather than a clear assertion.
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(_form);
        }

        private void Start()
        {
            _form.Show();
            // Show raises Load, but Shown is posted to the message queue. DoEvents lets it run
            // before the log is read.
            Application.DoEvents();
        }

        private void WriteCatalog()
        {
            // One number with one active reference, matching the "1 numéros, 1 références actives"
            // line asserted below.
            Workbook.Write(_catalogPath, "Catalogue", new[] { "Numéro", "EPC", "Statut" }, new[] { "12", "3034257BF7194E4000000012", "Clone validé" });
        }

        [Fact]
        public void StartLoadsTheCatalogAndListsThePorts()
        {
            WriteCatalog();
            Start();
            string log = Field<RichTextBox>("_log").Text;
            Assert.StartsWith("PELDEVIK RFID Programmer - Version 1.0.0.0", _form.Text);
            Assert.NotNull(_form.Icon);
            Assert.Contains("Catalogue EPC chargé : 1 numéros, 1 références actives.", log);
            // The expected line depends on whether the machine running the tests has any serial
            // port.
            Assert.Contains(System.IO.Ports.SerialPort.GetPortNames().Length == 0 ? "Aucun port série détecté." : "Ports détectés : ", log);
            Assert.Equal("●  DÉCONNECTÉ", Field<Label>("_statusBadge").Text);
        }

        [Fact]
        public void MissingCatalogIsLoggedAndTheCodecStillWorks()
        {
            File.Delete(_catalogPath);
            Start();
            Assert.Contains("ERREUR CATALOGUE : Le catalogue EPC est introuvable.", Field<RichTextBox>("_log").Text);
            // Setting Text fires the change handler, so the hint is rebuilt from the codec even
            // though no catalog loaded.
            Field<TextBox>("_newEpc").Text = ChronelecEpcCodec.Generate(42, 0);
            Assert.Equal("EPC CHRONELEC généré • numéro décodé : 42 • PC 3000", Field<Label>("_catalogHint").Text);
        }

        [Fact]
        public void LanguageSelectorTranslatesTheWindow()
        {
            Start();
            Field<TextBox>("_newEpc").Text = "42";
            // Index 1 selects English and index 2 German. The hint is rebuilt for the number
            // already typed.
            Field<ComboBox>("_languages").SelectedIndex = 1;
            Assert.Equal("●  DISCONNECTED", Field<Label>("_statusBadge").Text);
            Assert.Equal("Connect", Field<Button>("_connectButton").Text);
            Assert.Equal("Write and verify", Field<Button>("_writeButton").Text);
            Assert.Equal("READS", Field<DataGridView>("_grid").Columns["Reads"].HeaderText);
            Assert.StartsWith("Generated for no. 42 • EPC ", Field<Label>("_catalogHint").Text);
            Field<ComboBox>("_languages").SelectedIndex = 2;
            Assert.Equal("Lesegerät getrennt", Field<Label>("_scanSummary").Text);
            Assert.Equal("Dauerlesen", Field<Button>("_continuousButton").Text);
        }

        [Fact]
        public void RefreshKeepsTheChosenPort()
        {
            Start();
            var ports = Field<ComboBox>("_ports");
            // With no ports, null is chosen and must still be null after the refresh.
            string last = ports.Items.Count == 0 ? null : (string)ports.Items[ports.Items.Count - 1];
            ports.SelectedItem = last;
            typeof(MainForm).GetMethod("RefreshPorts", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(_form, null);
            Assert.Equal(System.IO.Ports.SerialPort.GetPortNames().Length, ports.Items.Count);
            Assert.Equal(last, ports.SelectedItem);
        }

        [Fact]
        public void CatalogDialogHandsBackTheChosenReference()
        {
            WriteCatalog();
            using (var dialog = new CatalogDialog(new EpcCatalogService()))
            {
                dialog.Show();
                var grid = dialog.Controls.OfType<DataGridView>().Single();
                // Choose acts on the current row, so one is selected first.
                grid.CurrentCell = grid.Rows[0].Cells[0];
                typeof(CatalogDialog).GetMethod("Choose", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(dialog, null);
                Assert.Equal(DialogResult.OK, dialog.DialogResult);
                Assert.Equal(12, dialog.SelectedEntry.Number);
            }
        }

        [Fact]
        public void CatalogDialogShowsTheLoadError()
        {
            File.Delete(_catalogPath);
            using (var dialog = new CatalogDialog(new EpcCatalogService()))
            {
                // The constructor alone builds the content: when loading fails, a label with the
                // error replaces the grid.
                Assert.Empty(dialog.Controls.OfType<DataGridView>());
                Assert.Contains(dialog.Controls.OfType<Label>(), label => label.Text.StartsWith("ERREUR CATALOGUE : Le catalogue EPC est introuvable."));
            }
        }
    }
}
