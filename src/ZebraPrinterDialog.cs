/*
 * Runs a Windows Forms dialog that drives an RFID label printer at a host and port through
 * ZebraRfidPrinterService. It has three tabs: encode, verify and print one label; produce a
 * numbered batch; and read through a roll without writing. Each operation builds a service from
 * the header's host and port, awaits it in the click handler, and reports to a status label, a
 * grid and, for batches and rolls, a CSV file appended row by row. The fields _busy,
 * _batchCancellation and _rollCancellation are the shared guards that make entry points return
 * early and decide which buttons are enabled. Host, port, media size, footer text and logo path
 * are read from the current user's registry at construction and written back at several points,
 * including on closing.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Media;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Peldevik.RfidProgrammer.Services;
using Microsoft.Win32;

namespace Peldevik.RfidProgrammer
{
    /// <summary>
    /// Form that hosts the three printer workflows; the caller passes an EPC and a number to
    /// preload the single-label tab.
    /// </summary>
    internal sealed class ZebraPrinterDialog : Form
    {
        /// <summary>
        /// Planned label in a batch, built by BuildBatchJobs before anything is sent to the
        /// printer. Sequence is the 1-based position in print order, and CopyNumber is the 1-based
        /// copy of TimingNumber out of CopyCount.
        /// </summary>
        private sealed class BatchProductionJob
        {
            public int Sequence { get; set; }
            public int TimingNumber { get; set; }
            public int CopyNumber { get; set; }
            public int CopyCount { get; set; }
            public string PrintedNumber { get; set; }
            public string Barcode { get; set; }
            public string Epc { get; set; }
        }
        /// <summary>
        /// Outcome of one batch label: the planned job's values plus the TID and status returned by
        /// the printer and the local time of production. It feeds both the grid and the CSV files.
        /// </summary>
        private sealed class BatchProductionEntry
        {
            public int Sequence { get; set; }
            public int TimingNumber { get; set; }
            public int CopyNumber { get; set; }
            public int CopyCount { get; set; }
            public string PrintedNumber { get; set; }
            public string Barcode { get; set; }
            public string Epc { get; set; }
            public string Tid { get; set; }
            /// <summary>
            /// Holds "OK" on success. Otherwise it holds the printer's RFID status text, or "ECHEC"
            /// when that text is blank; AddBatchGridRow colours only "OK" green.
            /// </summary>
            public string Status { get; set; }
            public DateTime ProducedAt { get; set; }
        }
        /// <summary>
        /// One read during roll inspection. Position counts from 1 in read order, and Status
        /// follows the same OK / RFID status / ECHEC rule as batch entries.
        /// </summary>
        private sealed class RollInspectionEntry
        {
            public int Position { get; set; }
            public string Epc { get; set; }
            public string Tid { get; set; }
            public string Status { get; set; }
            public DateTime ReadAt { get; set; }
        }
        /// <summary>
        /// Inclusive range of numbers and copies per number for a batch; StartBatchProductionAsync
        /// refuses a reversed range or one that comes to more than 10,000 labels.
        /// </summary>
        private readonly NumericUpDown _batchFrom = new NumericUpDown();
        private readonly NumericUpDown _batchTo = new NumericUpDown();
        private readonly NumericUpDown _batchCopies = new NumericUpDown();
        /// <summary>
        /// BuildBatchJobs reads only the indices: 0 in _batchOrderMode means grouped order, and 0
        /// in _batchEpcMode means a distinct generated EPC for each copy.
        /// </summary>
        private readonly ComboBox _batchOrderMode = new ComboBox();
        private readonly ComboBox _batchEpcMode = new ComboBox();
        /// <summary>
        /// The batch buttons are built in field initializers with fixed pixel widths;
        /// BuildBatchPage positions them and attaches their Click handlers.
        /// </summary>
        private readonly Button _startBatchButton = UiTheme.PrimaryButton(L("Démarrer la série", "Start batch", "Serie starten"), 172);
        private readonly Button _stopBatchButton = UiTheme.DangerButton(L("Arrêter", "Stop", "Stoppen"), 104);
        private readonly Button _exportBatchButton = UiTheme.SecondaryButton(L("Exporter CSV", "Export CSV", "CSV exportieren"), 132);
        private readonly Label _batchState = new Label();
        private readonly DataGridView _batchGrid = new DataGridView();
        /// <summary>
        /// Results of the current or last batch, in print order. It is cleared when a new batch
        /// starts, and ExportBatchAs uses it to rewrite the whole run.
        /// </summary>
        private readonly List<BatchProductionEntry> _batchResults = new List<BatchProductionEntry>();
        /// <summary>
        /// Non-null exactly while a batch loop runs: created just before the loop, then disposed
        /// and cleared in its finally block. StartBatchProductionAsync, the Stop button and
        /// OnFormClosing test it for that reason.
        /// </summary>
        private CancellationTokenSource _batchCancellation;
        /// <summary>
        /// CSV log for the current batch; every produced label, failed ones included, is appended
        /// to it as soon as its result comes back.
        /// </summary>
        private string _automaticBatchCsvPath;
        /// <summary>
        /// Registry key under HKEY_CURRENT_USER that holds the persisted connection and layout
        /// settings.
        /// </summary>
        private const string RegistryPath = @"Software\PELDEVIK\RFID Programmer\Zebra";
        private readonly TextBox _host = UiTheme.Input("10.81.4.190");
        private readonly NumericUpDown _port = new NumericUpDown();
        /// <summary>
        /// These buttons are assigned in the constructor before BuildInterface, which positions
        /// them and attaches their handlers.
        /// </summary>
        private readonly Button _testButton;
        private readonly Button _calibrateButton;
        private readonly Button _selectLogoButton;
        private readonly Button _defaultLogoButton;
        private readonly Label _connectionState = new Label();
        /// <summary>
        /// Read-only display of which logo will be printed, refreshed by UpdateLogoState.
        /// </summary>
        private readonly TextBox _logoState = UiTheme.Input(string.Empty);
        /// <summary>
        /// Index 0 generates the EPC from _singleCatalogNumber; index 1 takes the EPC and printed
        /// number typed by the user.
        /// </summary>
        private readonly ComboBox _singleMode = new ComboBox();
        private readonly NumericUpDown _singleCatalogNumber = new NumericUpDown();
        private readonly Label _singleSelectionState = new Label();
        private readonly TextBox _epc = UiTheme.Input(string.Empty);
        private readonly TextBox _number = UiTheme.Input(string.Empty);
        private readonly TextBox _footer = UiTheme.Input("www.shop.example");
        private readonly NumericUpDown _width = new NumericUpDown();
        private readonly NumericUpDown _height = new NumericUpDown();
        private readonly Button _printButton;
        private readonly NumericUpDown _rollCount = new NumericUpDown();
        private readonly Button _startRollButton;
        private readonly Button _stopRollButton;
        private readonly Button _exportButton;
        private readonly Label _rollState = new Label();
        private readonly DataGridView _rollGrid = new DataGridView();
        private readonly List<RollInspectionEntry> _rollResults = new List<RollInspectionEntry>();
        /// <summary>
        /// Roll counterpart of _batchCancellation: non-null only while a roll inspection loop runs.
        /// The test, calibration, batch and roll starts check it, and SetBusy checks it to keep
        /// connection and single-print controls disabled during a roll.
        /// </summary>
        private CancellationTokenSource _rollCancellation;
        private string _automaticCsvPath;
        /// <summary>
        /// Null means the default logo. Otherwise it holds the path of the copy made by
        /// SelectCustomLogo, which is kept only if the file still exists when settings are loaded.
        /// </summary>
        private string _customLogoPath;
        /// <summary>
        /// Set through SetBusy while a connection test, calibration, single print or batch runs.
        /// Roll inspection does not set it and relies on _rollCancellation instead.
        /// </summary>
        private bool _busy;

        /// <summary>
        /// Builds every control first so that LoadSettings and the initial values have targets,
        /// then applies the caller's EPC and number. An initial EPC selects manual mode. Otherwise
        /// generated mode is used, and UpdateSingleModeState replaces the EPC and number fields
        /// with the codec's output.
        /// </summary>
        public ZebraPrinterDialog(string initialEpc, string initialNumber)
        {
            Text = L("Imprimante RFID Zebra", "Zebra RFID printer", "Zebra RFID-Drucker");
            StartPosition = FormStartPosition.CenterParent;
            MinimumSize = new Size(1050, 720);
            Size = new Size(1180, 800);
            BackColor = UiTheme.Background;
            ForeColor = UiTheme.Ink;
            Font = new Font("Segoe UI", 9F);
            Icon = LoadAppIcon();

            _testButton = UiTheme.SecondaryButton(L("Tester la connexion", "Test connection", "Verbindung testen"), 156);
            _calibrateButton = UiTheme.SecondaryButton(L("Calibrer RFID", "Calibrate RFID", "RFID kalibrieren"), 146);
            _selectLogoButton = UiTheme.SecondaryButton(L("Choisir un PNG…", "Choose PNG…", "PNG auswählen…"), 150);
            _defaultLogoButton = UiTheme.SecondaryButton(L("Logo PELDEVIK", "PELDEVIK logo", "PELDEVIK-Logo"), 168);
            _printButton = UiTheme.PrimaryButton(L("Encoder, vérifier et imprimer", "Encode, verify and print", "Kodieren, prüfen und drucken"), 236);
            _startRollButton = UiTheme.PrimaryButton(L("Démarrer le contrôle", "Start inspection", "Prüfung starten"), 172);
            _stopRollButton = UiTheme.DangerButton(L("Arrêter", "Stop", "Stoppen"), 104);
            _exportButton = UiTheme.SecondaryButton(L("Exporter CSV", "Export CSV", "CSV exportieren"), 132);
            BuildInterface();
            LoadSettings();
            UpdateLogoState();
            // NormalizeHex turns a null EPC into an empty string and strips separators, so "e2
            // 80-11" becomes "E28011".
            _epc.Text = NormalizeHex(initialEpc);
            _number.Text = initialNumber ?? string.Empty;
            int parsedInitialNumber;
            // The number goes into the spinner only if it parses and lies within Minimum and
            // Maximum, because NumericUpDown throws when Value is set outside that range.
            // SelectedIndex is still -1 at this point, so the ValueChanged handler does not
            // regenerate the EPC yet.
            if (int.TryParse(initialNumber, NumberStyles.Integer, CultureInfo.InvariantCulture, out parsedInitialNumber)
                && parsedInitialNumber >= _singleCatalogNumber.Minimum
                && parsedInitialNumber <= _singleCatalogNumber.Maximum)
            {
                _singleCatalogNumber.Value = parsedInitialNumber;
            }
            // Setting the index from -1 raises SelectedIndexChanged, which already calls
            // UpdateSingleModeState; the explicit call below applies the same state once more.
            _singleMode.SelectedIndex = string.IsNullOrWhiteSpace(initialEpc) ? 0 : 1;
            UpdateSingleModeState();
            // Closing goes through OnFormClosing so that a running batch or roll is cancelled
            // instead of the form closing under it.
            FormClosing += OnFormClosing;
        }

        /// <summary>
        /// Builds the black header with the connection, footer and logo controls, then the three
        /// tab pages. Header controls use fixed coordinates; only the status labels stretch with
        /// the window, through their Right anchor.
        /// </summary>
        private void BuildInterface()
        {
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 188,
                BackColor = Color.Black,
                Padding = new Padding(22, 14, 22, 10)
            };
            Controls.Add(header);

            var title = new Label
            {
                Text = "PELDEVIK  " + L("IMPRIMANTE RFID", "RFID PRINTER", "RFID-DRUCKER"),
                AutoSize = true,
                Location = new Point(22, 14),
                ForeColor = UiTheme.Gold,
                Font = new Font("Segoe UI Semibold", 18F)
            };
            header.Controls.Add(title);

            var hostLabel = Caption(L("Adresse IP", "IP address", "IP-Adresse"));
            hostLabel.Location = new Point(24, 58);
            header.Controls.Add(hostLabel);
            _host.Location = new Point(103, 55);
            _host.Size = new Size(170, 30);
            header.Controls.Add(_host);

            var portLabel = Caption(L("Port", "Port", "Port"));
            portLabel.Location = new Point(288, 58);
            header.Controls.Add(portLabel);
            // StyleNumber sets Minimum and Maximum before Value, so the default 9100 is within
            // range when it is assigned.
            StyleNumber(_port, 1, 65535, 9100, 78);
            _port.Location = new Point(330, 55);
            header.Controls.Add(_port);

            _testButton.Location = new Point(422, 52);
            // The button passes announce = true so that a failure also shows a message box; the
            // boolean result is ignored here.
            _testButton.Click += async delegate { await TestConnectionAsync(true); };
            header.Controls.Add(_testButton);

            _calibrateButton.Location = new Point(590, 52);
            _calibrateButton.Click += async delegate { await CalibrateRfidAsync(); };
            header.Controls.Add(_calibrateButton);

            // Shows the latest connection, calibration or single-print outcome; on errors its text
            // is replaced with the exception message.
            _connectionState.Text = L("Non testé", "Not tested", "Nicht getestet");
            _connectionState.AutoSize = false;
            _connectionState.Location = new Point(750, 54);
            _connectionState.Size = new Size(375, 38);
            _connectionState.ForeColor = UiTheme.Muted;
            _connectionState.TextAlign = ContentAlignment.MiddleLeft;
            _connectionState.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            header.Controls.Add(_connectionState);

            var footerLabel = Caption(L("Texte inférieur / adresse", "Bottom text / address", "Unterer Text / Adresse"));
            footerLabel.Location = new Point(24, 101);
            header.Controls.Add(footerLabel);
            _footer.Location = new Point(181, 96);
            _footer.Size = new Size(356, 30);
            // The footer is limited to 80 characters and is sent with every print request, single
            // and batch alike.
            _footer.MaxLength = 80;
            header.Controls.Add(_footer);
            var footerHint = new Label
            {
                Text = L("Ce texte est utilisé dans tous les modes d’impression.", "This text is used in every print mode.", "Dieser Text wird in allen Druckmodi verwendet."),
                AutoSize = false,
                Location = new Point(552, 96),
                Size = new Size(570, 31),
                ForeColor = UiTheme.Muted,
                TextAlign = ContentAlignment.MiddleLeft,
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            header.Controls.Add(footerHint);

            var logoLabel = Caption(L("Logo imprimé", "Printed logo", "Gedrucktes Logo"));
            logoLabel.Location = new Point(24, 143);
            header.Controls.Add(logoLabel);
            _logoState.Location = new Point(181, 137);
            _logoState.Size = new Size(356, 30);
            _logoState.ReadOnly = true;
            _logoState.TabStop = false;
            // _logoState is read-only and not a tab stop; the logo changes only through the two
            // buttons beside it.
            header.Controls.Add(_logoState);
            _selectLogoButton.Location = new Point(552, 134);
            _selectLogoButton.Click += delegate { SelectCustomLogo(); };
            header.Controls.Add(_selectLogoButton);
            _defaultLogoButton.Location = new Point(716, 134);
            _defaultLogoButton.Click += delegate { ResetCustomLogo(); };
            header.Controls.Add(_defaultLogoButton);

            var tabs = new TabControl
            {
                Dock = DockStyle.Fill,
                Appearance = TabAppearance.Normal,
                Padding = new Point(18, 8),
                Font = new Font("Segoe UI Semibold", 10F)
            };
            tabs.TabPages.Add(BuildPrintPage());
            tabs.TabPages.Add(BuildBatchPage());
            tabs.TabPages.Add(BuildRollPage());
            Controls.Add(tabs);
            // The header is docked Top and the tabs Fill. Bringing the tabs to the front makes
            // WinForms dock them last, so they take only the space left below the header.
            tabs.BringToFront();
        }

        /// <summary>
        /// Builds the single-label tab: mode selector, number spinner, EPC and printed-number
        /// fields, media size in millimetres, and the print button.
        /// </summary>
        private TabPage BuildPrintPage()
        {
            var page = new TabPage(L("Programmer + imprimer", "Program + print", "Programmieren + drucken"))
            {
                BackColor = UiTheme.Background,
                ForeColor = UiTheme.Ink,
                Padding = new Padding(18)
            };
            var inner = UiTheme.Card();
            inner.Dock = DockStyle.Fill;
            page.Controls.Add(inner);

            var warning = new Label
            {
                Text = L("La Zebra écrit l’EPC, le relit, puis imprime le logo choisi, le numéro, son code-barres et le texte inférieur. Le logo PELDEVIK reste utilisé par défaut.", "The Zebra writes the EPC, reads it back, then prints the selected logo, number, barcode and bottom text. The PELDEVIK logo remains the default.", "Der Zebra schreibt den EPC, liest ihn zurück und druckt das ausgewählte Logo, Nummer, Barcode und unteren Text. Das PELDEVIK-Logo bleibt die Voreinstellung."),
                Location = new Point(22, 18),
                Size = new Size(990, 42),
                ForeColor = Color.FromArgb(235, 198, 121),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            inner.Controls.Add(warning);

            var modeLabel = Caption(L("Mode unitaire", "Single-label mode", "Einzeletikett-Modus"));
            modeLabel.Location = new Point(22, 78);
            inner.Controls.Add(modeLabel);
            _singleMode.DropDownStyle = ComboBoxStyle.DropDownList;
            _singleMode.Location = new Point(22, 101);
            _singleMode.Size = new Size(218, 31);
            _singleMode.BackColor = UiTheme.SurfaceRaised;
            _singleMode.ForeColor = UiTheme.Ink;
            _singleMode.FlatStyle = FlatStyle.Flat;
            _singleMode.Font = new Font("Segoe UI Semibold", 9F);
            _singleMode.Items.Add(L("Numéro CHRONELEC généré", "Generated CHRONELEC number", "Erzeugte CHRONELEC-Nummer"));
            _singleMode.Items.Add(L("EPC manuel", "Manual EPC", "Manueller EPC"));
            _singleMode.SelectedIndexChanged += delegate { UpdateSingleModeState(); };
            inner.Controls.Add(_singleMode);

            var numberLabel = Caption(L("Numéro à produire", "Number to produce", "Zu produzierende Nummer"));
            numberLabel.Location = new Point(258, 78);
            inner.Controls.Add(numberLabel);
            // The spinner is bounded by ChronelecEpcCodec.MinNumber and MaxNumber.
            StyleNumber(_singleCatalogNumber, ChronelecEpcCodec.MinNumber, ChronelecEpcCodec.MaxNumber, 1, 144);
            _singleCatalogNumber.Location = new Point(258, 101);
            _singleCatalogNumber.ValueChanged += delegate
            {
                // Regeneration happens only in generated mode, so changing the number never
                // overwrites an EPC the user typed in manual mode.
                if (_singleMode.SelectedIndex == 0)
                    UpdateGeneratedSingleEpc();
            };
            inner.Controls.Add(_singleCatalogNumber);

            var epcLabel = Caption("EPC (96 bits / 24 hex)");
            epcLabel.Location = new Point(420, 78);
            inner.Controls.Add(epcLabel);
            _epc.CharacterCasing = CharacterCasing.Upper;
            // MaxLength is 32 rather than 24 so that pasted EPCs with spaces or dashes fit;
            // NormalizeHex removes those characters before validation.
            _epc.MaxLength = 32;
            _epc.Location = new Point(420, 101);
            _epc.Size = new Size(350, 31);
            inner.Controls.Add(_epc);

            var numberFieldLabel = Caption(L("Numéro imprimé", "Printed number", "Gedruckte Nummer"));
            numberFieldLabel.Location = new Point(790, 78);
            inner.Controls.Add(numberFieldLabel);
            _number.Location = new Point(790, 101);
            _number.Size = new Size(180, 31);
            inner.Controls.Add(_number);

            // States in green or amber whether the EPC comes from the codec or from manual input.
            _singleSelectionState.Location = new Point(22, 142);
            _singleSelectionState.Size = new Size(970, 26);
            _singleSelectionState.ForeColor = UiTheme.Muted;
            _singleSelectionState.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            inner.Controls.Add(_singleSelectionState);

            var dimensionLabel = Caption(L("Dimensions du support", "Media dimensions", "Etikettenabmessungen"));
            dimensionLabel.Location = new Point(22, 178);
            inner.Controls.Add(dimensionLabel);
            // Width spans 20 to 105 mm and height 10 to 300 mm, in 0.5 mm steps, with defaults of
            // 97 × 27; LoadSettings restores only saved values inside these bounds.
            StyleNumber(_width, 20, 105, 97, 86);
            _width.DecimalPlaces = 1;
            _width.Increment = 0.5M;
            _width.Location = new Point(22, 201);
            inner.Controls.Add(_width);
            var by = new Label { Text = "×", AutoSize = true, Location = new Point(115, 207), ForeColor = UiTheme.Ink };
            inner.Controls.Add(by);
            StyleNumber(_height, 10, 300, 27, 86);
            _height.DecimalPlaces = 1;
            _height.Increment = 0.5M;
            _height.Location = new Point(136, 201);
            inner.Controls.Add(_height);
            var unit = new Label { Text = "mm", AutoSize = true, Location = new Point(230, 207), ForeColor = UiTheme.Muted };
            inner.Controls.Add(unit);

            _printButton.Location = new Point(22, 258);
            _printButton.Click += async delegate { await EncodePrintAsync(); };
            inner.Controls.Add(_printButton);

            var help = new Label
            {
                Text = L("Commencez par une seule étiquette. La position RFID calibrée de la Zebra est conservée et une erreur ne peut sacrifier qu'une seule étiquette.", "Start with one label. The Zebra's calibrated RFID position is preserved and an error can sacrifice only one label.", "Beginnen Sie mit einem Etikett. Die kalibrierte RFID-Position des Zebra bleibt erhalten und ein Fehler kann nur ein Etikett betreffen."),
                Location = new Point(22, 326),
                Size = new Size(760, 54),
                ForeColor = UiTheme.Muted
            };
            inner.Controls.Add(help);
            return page;
        }

        /// <summary>
        /// Builds the batch tab. The grid is sized from the card's current size and then anchored
        /// on all sides: x 18 with width minus 36, and y 191 with height minus 209, so it keeps
        /// 18-pixel side and bottom margins as the card resizes.
        /// </summary>
        private TabPage BuildBatchPage()
        {
            var page = new TabPage(L("Production en série", "Batch production", "Serienproduktion"))
            {
                BackColor = UiTheme.Background,
                ForeColor = UiTheme.Ink,
                Padding = new Padding(18)
            };
            var inner = UiTheme.Card();
            inner.Dock = DockStyle.Fill;
            page.Controls.Add(inner);

            var warning = new Label
            {
                Text = L("Le codec intégré génère un EPC CHRONELEC valide pour chaque numéro. Choisissez une production groupée (1, 1, 2, 2) ou par passages (1, 2… puis 1, 2…).", "The built-in codec generates a valid CHRONELEC EPC for each number. Choose grouped production (1, 1, 2, 2) or passes (1, 2… then 1, 2…).", "Der integrierte Codec erzeugt für jede Nummer einen gültigen CHRONELEC-EPC. Wählen Sie gruppiert (1, 1, 2, 2) oder in Durchläufen (1, 2… dann 1, 2…)."),
                Location = new Point(18, 14),
                Size = new Size(1040, 42),
                ForeColor = Color.FromArgb(235, 198, 121),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
            };
            inner.Controls.Add(warning);

            // From and To are bounded by the codec's number range, and copies per number run from
            // 1 to 99. The arguments come in the order value, maximum, minimum, matching
            // AddBatchNumberField's optional parameters.
            AddBatchNumberField(inner, L("Du numéro", "From number", "Von Nummer"), _batchFrom, 18, 66, 1, ChronelecEpcCodec.MaxNumber, ChronelecEpcCodec.MinNumber);
            AddBatchNumberField(inner, L("Au numéro", "To number", "Bis Nummer"), _batchTo, 142, 66, 99, ChronelecEpcCodec.MaxNumber, ChronelecEpcCodec.MinNumber);
            AddBatchNumberField(inner, L("Exemplaires / numéro", "Copies / number", "Exemplare / Nummer"), _batchCopies, 266, 66, 2, 99, 1);

            var orderLabel = Caption(L("Ordre de production", "Production order", "Produktionsreihenfolge"));
            orderLabel.Location = new Point(410, 66);
            inner.Controls.Add(orderLabel);
            ConfigureBatchCombo(_batchOrderMode, 410, 89, 222);
            _batchOrderMode.Items.Add(L("Groupé : 1, 1, 2, 2…", "Grouped: 1, 1, 2, 2…", "Gruppiert: 1, 1, 2, 2…"));
            _batchOrderMode.Items.Add(L("Par passages : 1, 2… / 1, 2…", "By passes: 1, 2… / 1, 2…", "In Durchläufen: 1, 2… / 1, 2…"));
            _batchOrderMode.SelectedIndex = 0;
            inner.Controls.Add(_batchOrderMode);

            var epcLabel = Caption(L("Choix des EPC", "EPC selection", "EPC-Auswahl"));
            epcLabel.Location = new Point(650, 66);
            inner.Controls.Add(epcLabel);
            ConfigureBatchCombo(_batchEpcMode, 650, 89, 255);
            _batchEpcMode.Items.Add(L("EPC générés distincts", "Distinct generated EPCs", "Verschiedene erzeugte EPCs"));
            _batchEpcMode.Items.Add(L("Même EPC généré", "Same generated EPC", "Gleicher erzeugter EPC"));
            _batchEpcMode.SelectedIndex = 0;
            inner.Controls.Add(_batchEpcMode);

            _startBatchButton.Location = new Point(18, 139);
            _startBatchButton.Click += async delegate { await StartBatchProductionAsync(); };
            inner.Controls.Add(_startBatchButton);
            _stopBatchButton.Location = new Point(198, 139);
            _stopBatchButton.Enabled = false;
            // Stop only requests cancellation. The loop checks the token before each label and
            // also passes it to the service, and the loop's finally block clears the token source.
            _stopBatchButton.Click += delegate { if (_batchCancellation != null) _batchCancellation.Cancel(); };
            inner.Controls.Add(_stopBatchButton);
            _exportBatchButton.Location = new Point(310, 139);
            _exportBatchButton.Enabled = false;
            _exportBatchButton.Click += delegate { ExportBatchAs(); };
            inner.Controls.Add(_exportBatchButton);

            _batchState.Text = L("Le numéro et le code-barres Code 128 restent identiques sur tous les exemplaires d’une même équipe.", "The number and Code 128 barcode remain identical on every copy for the same team.", "Nummer und Code-128-Barcode bleiben auf allen Exemplaren desselben Teams identisch.");
            _batchState.Location = new Point(458, 136);
            _batchState.Size = new Size(600, 44);
            _batchState.ForeColor = UiTheme.Muted;
            _batchState.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            inner.Controls.Add(_batchState);

            ConfigureBatchGrid();
            _batchGrid.Location = new Point(18, 191);
            _batchGrid.Size = new Size(inner.Width - 36, inner.Height - 209);
            _batchGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            inner.Controls.Add(_batchGrid);
            return page;
        }

        /// <summary>
        /// Adds a caption and a 106-pixel number box 23 pixels below it. Minimum and maximum
        /// default to 0 and 999999 when not given.
        /// </summary>
        private static void AddBatchNumberField(Control parent, string labelText, NumericUpDown control, int x, int y, decimal value, decimal maximum = 999999m, decimal minimum = 0m)
        {
            var label = Caption(labelText);
            label.Location = new Point(x, y);
            parent.Controls.Add(label);
            StyleNumber(control, minimum, maximum, value, 106);
            control.Location = new Point(x, y + 23);
            parent.Controls.Add(control);
        }

        /// <summary>
        /// Shared styling for the two batch drop-downs. DropDownList blocks free text, so the
        /// selection can only be one of the listed items.
        /// </summary>
        private static void ConfigureBatchCombo(ComboBox control, int x, int y, int width)
        {
            control.DropDownStyle = ComboBoxStyle.DropDownList;
            control.Location = new Point(x, y);
            control.Size = new Size(width, 30);
            control.BackColor = UiTheme.SurfaceRaised;
            control.ForeColor = UiTheme.Ink;
            control.FlatStyle = FlatStyle.Flat;
            control.Font = new Font("Segoe UI Semibold", 9F);
        }

        /// <summary>
        /// Defines the nine batch columns in the same order in which AddBatchGridRow passes its
        /// values; the Status column fills the remaining width.
        /// </summary>
        private void ConfigureBatchGrid()
        {
            _batchGrid.BackgroundColor = UiTheme.LogBackground;
            _batchGrid.BorderStyle = BorderStyle.None;
            _batchGrid.AllowUserToAddRows = false;
            _batchGrid.AllowUserToDeleteRows = false;
            _batchGrid.ReadOnly = true;
            _batchGrid.RowHeadersVisible = false;
            _batchGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            // Copying rows from the grid also copies the header row.
            _batchGrid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
            _batchGrid.EnableHeadersVisualStyles = false;
            _batchGrid.ColumnHeadersHeight = 34;
            _batchGrid.RowTemplate.Height = 30;
            _batchGrid.GridColor = Color.FromArgb(44, 48, 54);
            _batchGrid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle { BackColor = Color.FromArgb(47, 51, 58), ForeColor = UiTheme.Ink, Font = new Font("Segoe UI Semibold", 8F), SelectionBackColor = Color.FromArgb(47, 51, 58) };
            _batchGrid.DefaultCellStyle = new DataGridViewCellStyle { BackColor = UiTheme.LogBackground, ForeColor = UiTheme.Ink, SelectionBackColor = Color.FromArgb(91, 72, 36), SelectionForeColor = Color.White, Font = new Font("Consolas", 8.5F) };
            _batchGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Sequence", HeaderText = "N°", Width = 54 });
            _batchGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "TimingNumber", HeaderText = L("CHRONO", "TIMING", "ZEIT"), Width = 74 });
            _batchGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Copy", HeaderText = L("EX.", "COPY", "EX."), Width = 62 });
            _batchGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PrintedNumber", HeaderText = L("IMPRIMÉ", "PRINTED", "GEDRUCKT"), Width = 78 });
            _batchGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Barcode", HeaderText = L("CODE-BARRES", "BARCODE", "BARCODE"), Width = 105 });
            _batchGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Epc", HeaderText = "EPC", Width = 220 });
            _batchGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tid", HeaderText = "TID", Width = 235 });
            _batchGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = L("STATUT", "STATUS", "STATUS"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 130 });
            _batchGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Time", HeaderText = L("HEURE", "TIME", "ZEIT"), Width = 105 });
        }

        /// <summary>
        /// Runs a batch. It validates the range, builds every job up front, asks for confirmation,
        /// then encodes, verifies and prints the labels one at a time in job order. Each label's
        /// outcome goes into _batchResults, the grid and the automatic CSV before its success is
        /// checked, so a failed label is still logged. The first unsuccessful read-back throws and
        /// ends the loop, and cancellation ends it with an OperationCanceledException. Either way,
        /// the finally block releases the token source and restores the buttons.
        /// </summary>
        private async Task StartBatchProductionAsync()
        {
            // Only one operation runs at a time: a single print, test, calibration, another batch
            // or a roll inspection each block the start.
            if (_busy || _batchCancellation != null || _rollCancellation != null) return;
            int first = (int)_batchFrom.Value;
            int last = (int)_batchTo.Value;
            if (last < first)
            {
                MessageBox.Show(this, L("Le numéro de fin doit être supérieur ou égal au numéro de début.", "The last number must be greater than or equal to the first.", "Die Endnummer muss größer oder gleich der Startnummer sein."), L("Plage invalide", "Invalid range", "Ungültiger Bereich"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            int copies = (int)_batchCopies.Value;
            // The label count is computed in long so the product cannot overflow int. For example,
            // 1 to 5001 with 2 copies gives 5001 × 2 = 10,002 labels, which is refused.
            if ((long)(last - first + 1) * copies > 10000)
            {
                MessageBox.Show(this, L("Une série est limitée à 10 000 étiquettes.", "A batch is limited to 10,000 labels.", "Eine Serie ist auf 10.000 Etiketten begrenzt."), L("Série trop grande", "Batch too large", "Serie zu groß"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            List<BatchProductionJob> jobs; List<int> missing; int repeated;
            // Any exception while building the jobs is shown, and nothing is printed.
            try { BuildBatchJobs(first, last, copies, out jobs, out missing, out repeated); }
            catch (Exception error) { MessageBox.Show(this, error.Message, L("Catalogue indisponible", "Catalog unavailable", "Katalog nicht verfügbar"), MessageBoxButtons.OK, MessageBoxIcon.Error); return; }
            if (missing.Count > 0)
            {
                _batchState.ForeColor = UiTheme.Red;
                _batchState.Text = L("Numéros absents du catalogue : ", "Numbers missing from catalog: ", "Im Katalog fehlende Nummern: ") + FormatNumberList(missing);
                MessageBox.Show(this, _batchState.Text + "\n\n" + L("Aucune étiquette n’a été produite.", "No label was produced.", "Es wurde kein Etikett produziert."), L("Série impossible", "Batch cannot start", "Serie nicht möglich"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            string extra = repeated > 0 ? "\n\n" + string.Format(CultureInfo.CurrentCulture, L("Attention : {0} exemplaire(s) réutiliseront un EPC, faute de références distinctes suffisantes dans le catalogue.", "Warning: {0} copy/copies will reuse an EPC because the catalog does not contain enough distinct references.", "Achtung: {0} Exemplar(e) verwenden einen EPC erneut, da der Katalog nicht genügend verschiedene Referenzen enthält."), repeated) : string.Empty;
            // The confirmation defaults to No (Button2), so pressing Enter does not start
            // production.
            if (MessageBox.Show(this,
                string.Format(CultureInfo.CurrentCulture, L("Produire {0} étiquette(s), des numéros {1} à {2}, avec {3} exemplaire(s) par numéro ?", "Produce {0} label(s), numbers {1} through {2}, with {3} copy/copies per number?", "{0} Etikett(en), Nummern {1} bis {2}, mit {3} Exemplar(en) pro Nummer produzieren?"), jobs.Count, first, last, copies) + extra
                + "\n\n" + L("La production s’arrête au premier échec de relecture EPC.", "Production stops at the first EPC read-back failure.", "Die Produktion stoppt beim ersten EPC-Rücklesefehler."),
                L("Confirmer la série", "Confirm batch", "Serie bestätigen"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            // Settings are saved only after confirmation. The previous results and grid rows are
            // cleared, and a new timestamped CSV is created before the first label.
            SaveSettings();
            _batchResults.Clear();
            _batchGrid.Rows.Clear();
            _automaticBatchCsvPath = CreateAutomaticBatchCsv();
            _batchCancellation = new CancellationTokenSource();
            SetBusy(true);
            _startBatchButton.Enabled = false;
            _stopBatchButton.Enabled = true;
            _exportBatchButton.Enabled = false;
            // Roll inspection stays disabled for the whole batch; SetBusy handles the shared
            // connection and single-print controls.
            _startRollButton.Enabled = false;
            // One service is created from the host and port as they stand now and is reused for
            // every label, so later edits to those fields do not reach this batch.
            var service = CreateService();
            try
            {
                foreach (var job in jobs)
                {
                    // Cancellation is checked before each label, so the loop never starts a new
                    // label after Stop is pressed.
                    _batchCancellation.Token.ThrowIfCancellationRequested();
                    _batchState.ForeColor = UiTheme.Muted;
                    _batchState.Text = string.Format(CultureInfo.CurrentCulture, L("Étiquette {0}/{1} — numéro {2}…", "Label {0}/{1} — number {2}…", "Etikett {0}/{1} — Nummer {2}…"), job.Sequence, jobs.Count, job.PrintedNumber);
                    // The printed number and the barcode both carry the timing number as text.
                    // Footer, logo and media size are read from the controls for each label.
                    var result = await service.EncodeVerifyAndPrintAsync(new ZebraPrintRequest { Epc = job.Epc, DisplayNumber = job.PrintedNumber, BarcodeValue = job.Barcode, FooterText = _footer.Text, CustomLogoPath = _customLogoPath, WidthMillimeters = _width.Value, HeightMillimeters = _height.Value }, _batchCancellation.Token);
                    var entry = new BatchProductionEntry { Sequence = job.Sequence, TimingNumber = job.TimingNumber, CopyNumber = job.CopyNumber, CopyCount = job.CopyCount, PrintedNumber = job.PrintedNumber, Barcode = job.Barcode, Epc = job.Epc, Tid = result.Tid, Status = result.Success ? "OK" : (string.IsNullOrWhiteSpace(result.RfidStatus) ? "ECHEC" : result.RfidStatus), ProducedAt = DateTime.Now };
                    _batchResults.Add(entry); AddBatchGridRow(entry); AppendBatchCsv(_automaticBatchCsvPath, entry);
                    // Throwing here skips the remaining jobs; the catch below shows the message
                    // together with the printer's RFID status.
                    if (!result.Success) throw new InvalidOperationException(L("La relecture EPC a échoué. La série a été arrêtée avant l’étiquette suivante.", "EPC read-back failed. The batch stopped before the next label.", "Das EPC-Rücklesen ist fehlgeschlagen. Die Serie wurde vor dem nächsten Etikett gestoppt.") + "\nRFID: " + result.RfidStatus);
                }
                _batchState.ForeColor = UiTheme.Green;
                // When the loop completes, _batchResults.Count equals the number of jobs, because
                // every label adds exactly one entry.
                _batchState.Text = string.Format(CultureInfo.CurrentCulture, L("Terminé : {0} étiquette(s) vérifiée(s) — {1}", "Complete: {0} verified label(s) — {1}", "Fertig: {0} geprüfte Etikett(en) — {1}"), _batchResults.Count, Path.GetFileName(_automaticBatchCsvPath));
                SystemSounds.Asterisk.Play();
            }
            catch (OperationCanceledException)
            {
                _batchState.ForeColor = Color.FromArgb(235, 198, 121);
                // The count covers every label whose result was recorded before the stop.
                _batchState.Text = string.Format(CultureInfo.CurrentCulture, L("Arrêté après {0} étiquette(s).", "Stopped after {0} label(s).", "Nach {0} Etikett(en) gestoppt."), _batchResults.Count);
            }
            catch (Exception error)
            {
                _batchState.ForeColor = UiTheme.Red;
                // Line breaks become spaces so the message fits the one-line status label, while
                // the message box shows the full text.
                _batchState.Text = error.Message.Replace("\r", " ").Replace("\n", " ");
                MessageBox.Show(this, error.Message, L("Production interrompue", "Production stopped", "Produktion unterbrochen"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Clearing _batchCancellation lets the guarded entry points run again and lets a
                // later form close go through. Export is enabled only when at least one label was
                // recorded.
                _batchCancellation.Dispose(); _batchCancellation = null; SetBusy(false);
                _startBatchButton.Enabled = true; _stopBatchButton.Enabled = false; _exportBatchButton.Enabled = _batchResults.Count > 0; _startRollButton.Enabled = true;
            }
        }

        /// <summary>
        /// Expands the range into an ordered job list. Grouped order prints all copies of a number
        /// before the next number; pass order prints the whole range once per copy. For 5 to 7 with
        /// 2 copies, grouped gives 5, 5, 6, 6, 7, 7 and passes give 5, 6, 7, 5, 6, 7, each with
        /// Sequence 1 to 6. In distinct mode the zero-based copy index goes to Generate, so copy 2
        /// of number 5 uses Generate(5, 1); in same-EPC mode every copy uses Generate(number, 0).
        /// </summary>
        private void BuildBatchJobs(int first, int last, int copies, out List<BatchProductionJob> jobs, out List<int> missing, out int repeatedEpcs)
        {
            jobs = new List<BatchProductionJob>();
            // An anonymous method cannot capture an out parameter, so the list is held in a local
            // that the delegate can use.
            var jobList = jobs;
            missing = new List<int>();
            repeatedEpcs = 0;
            bool useDistinct = _batchEpcMode.SelectedIndex == 0;
            bool grouped = _batchOrderMode.SelectedIndex == 0;
            // The delegate increments this captured counter, so Sequence follows the order in
            // which jobs are added, not the number.
            int sequence = 0;
            Action<int, int> addJob = delegate(int number, int copy)
            {
                string label = number.ToString(CultureInfo.InvariantCulture);
                jobList.Add(new BatchProductionJob
                {
                    Sequence = ++sequence,
                    TimingNumber = number,
                    CopyNumber = copy + 1,
                    CopyCount = copies,
                    PrintedNumber = label,
                    Barcode = label,
                    Epc = ChronelecEpcCodec.Generate(number, useDistinct ? copy : 0)
                });
            };
            if (grouped)
            {
                for (int number = first; number <= last; number++)
                    for (int copy = 0; copy < copies; copy++)
                        addJob(number, copy);
            }
            else
            {
                for (int copy = 0; copy < copies; copy++)
                    for (int number = first; number <= last; number++)
                        addJob(number, copy);
            }
        }

        /// <summary>
        /// Adds a row in ConfigureBatchGrid's column order, with the copy shown as "2/3". It
        /// colours the row green only for an "OK" status and scrolls so the newest row stays in
        /// view.
        /// </summary>
        private void AddBatchGridRow(BatchProductionEntry entry)
        {
            int index = _batchGrid.Rows.Add(entry.Sequence, entry.TimingNumber, entry.CopyNumber + "/" + entry.CopyCount, entry.PrintedNumber, entry.Barcode, entry.Epc, entry.Tid, entry.Status, entry.ProducedAt.ToString("HH:mm:ss.fff"));
            _batchGrid.Rows[index].DefaultCellStyle.ForeColor = string.Equals(entry.Status, "OK", StringComparison.OrdinalIgnoreCase) ? UiTheme.Green : UiTheme.Red;
            _batchGrid.FirstDisplayedScrollingRowIndex = Math.Max(0, index);
        }

        /// <summary>
        /// Joins up to 20 numbers. Longer lists are cut to the first 20 followed by the total, so
        /// 25 values end with "… (25)".
        /// </summary>
        private static string FormatNumberList(IReadOnlyList<int> values)
        {
            if (values.Count <= 20) return string.Join(", ", values);
            return string.Join(", ", values.Take(20)) + "… (" + values.Count.ToString(CultureInfo.InvariantCulture) + ")";
        }

        /// <summary>
        /// Creates the batch log in a Production folder under the user's documents, named with the
        /// current second. It writes a semicolon-separated header with a UTF-8 byte order mark. The
        /// ten header columns match, in order, the ten fields that AppendBatchCsv writes.
        /// </summary>
        private static string CreateAutomaticBatchCsv()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PELDEVIK", "RFID Programmer", "Production");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "Production_RFID_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            File.WriteAllText(path, "Sequence;NumeroChronometrage;Exemplaire;NombreExemplaires;NumeroImprime;CodeBarres;EPC;TID;Statut;DateHeure\r\n", new UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// Appends one line: numbers in invariant culture without quotes, text fields quoted
        /// through Csv, and the time with milliseconds. The file is reopened on each call, so lines
        /// already written stay on disk if a later label fails.
        /// </summary>
        private static void AppendBatchCsv(string path, BatchProductionEntry entry)
        {
            string line = string.Join(";", entry.Sequence.ToString(CultureInfo.InvariantCulture), entry.TimingNumber.ToString(CultureInfo.InvariantCulture), entry.CopyNumber.ToString(CultureInfo.InvariantCulture), entry.CopyCount.ToString(CultureInfo.InvariantCulture), Csv(entry.PrintedNumber), Csv(entry.Barcode), Csv(entry.Epc), Csv(entry.Tid), Csv(entry.Status), entry.ProducedAt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            File.AppendAllText(path, line + "\r\n", Encoding.UTF8);
        }

        /// <summary>
        /// Writes the in-memory results of the last batch to a file the user chooses, using the
        /// same header and line format as the automatic log. It does nothing when there are no
        /// results.
        /// </summary>
        private void ExportBatchAs()
        {
            if (_batchResults.Count == 0) return;
            // The suggested name uses the current time, and the dialog opens in the user's
            // documents folder.
            using (var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "Production_RFID_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                // The header is written with WriteAllText, so choosing an existing file replaces
                // its contents.
                File.WriteAllText(dialog.FileName, "Sequence;NumeroChronometrage;Exemplaire;NombreExemplaires;NumeroImprime;CodeBarres;EPC;TID;Statut;DateHeure\r\n", new UTF8Encoding(true));
                foreach (var entry in _batchResults) AppendBatchCsv(dialog.FileName, entry);
            }
        }

        /// <summary>
        /// Builds the inspection tab: a label count (1 to 1000, default 10), start, stop and export
        /// buttons, a status label, and the results grid.
        /// </summary>
        private TabPage BuildRollPage()
        {
            var page = new TabPage(L("Contrôler un rouleau", "Inspect a roll", "Rolle prüfen"))
            {
                BackColor = UiTheme.Background,
                ForeColor = UiTheme.Ink,
                Padding = new Padding(18)
            };
            var inner = UiTheme.Card();
            inner.Dock = DockStyle.Fill;
            page.Controls.Add(inner);

            var countLabel = Caption(L("Nombre d’étiquettes", "Number of labels", "Anzahl Etiketten"));
            countLabel.Location = new Point(18, 17);
            inner.Controls.Add(countLabel);
            StyleNumber(_rollCount, 1, 1000, 10, 104);
            _rollCount.Location = new Point(18, 40);
            inner.Controls.Add(_rollCount);

            _startRollButton.Location = new Point(138, 37);
            _startRollButton.Click += async delegate { await StartRollInspectionAsync(); };
            inner.Controls.Add(_startRollButton);
            _stopRollButton.Location = new Point(318, 37);
            _stopRollButton.Enabled = false;
            // As with the batch, Stop only cancels the token; the loop checks it before each read
            // and passes it to ReadAndAdvanceAsync.
            _stopRollButton.Click += delegate { if (_rollCancellation != null) _rollCancellation.Cancel(); };
            inner.Controls.Add(_stopRollButton);
            _exportButton.Location = new Point(430, 37);
            _exportButton.Enabled = false;
            _exportButton.Click += delegate { ExportRollAs(); };
            inner.Controls.Add(_exportButton);

            _rollState.Text = L("Le contrôle fait avancer une étiquette à chaque lecture.", "Inspection advances one label per read.", "Die Prüfung schiebt pro Lesung ein Etikett vor.");
            _rollState.Location = new Point(580, 36);
            _rollState.Size = new Size(470, 40);
            _rollState.ForeColor = UiTheme.Muted;
            _rollState.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            inner.Controls.Add(_rollState);

            ConfigureRollGrid();
            _rollGrid.Location = new Point(18, 91);
            _rollGrid.Size = new Size(inner.Width - 36, inner.Height - 109);
            _rollGrid.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
            inner.Controls.Add(_rollGrid);
            return page;
        }

        /// <summary>
        /// Same styling as the batch grid, with five columns in the order in which AddRollGridRow
        /// supplies values.
        /// </summary>
        private void ConfigureRollGrid()
        {
            _rollGrid.BackgroundColor = UiTheme.LogBackground;
            _rollGrid.BorderStyle = BorderStyle.None;
            _rollGrid.AllowUserToAddRows = false;
            _rollGrid.AllowUserToDeleteRows = false;
            _rollGrid.ReadOnly = true;
            _rollGrid.RowHeadersVisible = false;
            _rollGrid.SelectionMode = DataGridViewSelectionMode.FullRowSelect;
            _rollGrid.ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText;
            _rollGrid.EnableHeadersVisualStyles = false;
            _rollGrid.ColumnHeadersHeight = 34;
            _rollGrid.RowTemplate.Height = 30;
            _rollGrid.GridColor = Color.FromArgb(44, 48, 54);
            _rollGrid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(47, 51, 58),
                ForeColor = UiTheme.Ink,
                Font = new Font("Segoe UI Semibold", 8F),
                SelectionBackColor = Color.FromArgb(47, 51, 58)
            };
            _rollGrid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = UiTheme.LogBackground,
                ForeColor = UiTheme.Ink,
                SelectionBackColor = Color.FromArgb(91, 72, 36),
                SelectionForeColor = Color.White,
                Font = new Font("Consolas", 8.5F)
            };
            _rollGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Position", HeaderText = "N°", Width = 58 });
            _rollGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Epc", HeaderText = "EPC", Width = 225 });
            _rollGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Tid", HeaderText = "TID", Width = 250 });
            _rollGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Status", HeaderText = L("STATUT", "STATUS", "STATUS"), AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, MinimumWidth = 170 });
            _rollGrid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Time", HeaderText = L("HEURE", "TIME", "ZEIT"), Width = 110 });
        }

        /// <summary>
        /// Uses a new service on the current host and port and shows the printer's identity, tag
        /// type and RFID status. A tag type of "gen2", in any case, colours the line green; any
        /// other value shows it in amber. Settings are saved only after a successful test. Returns
        /// false at once while busy or during a roll, and false after a failure, when the message
        /// box appears only if announce is true.
        /// </summary>
        private async Task<bool> TestConnectionAsync(bool announce)
        {
            if (_busy || _rollCancellation != null) return false;
            SetBusy(true);
            _connectionState.Text = L("Connexion…", "Connecting…", "Verbindung…"); _connectionState.ForeColor = UiTheme.Muted;
            try
            {
                // CancellationToken.None: a test cannot be stopped from the dialog.
                var info = await CreateService().TestConnectionAsync(CancellationToken.None);
                _connectionState.Text = info.Identity + " • RFID " + info.TagType + " • " + info.RfidStatus;
                _connectionState.ForeColor = string.Equals(info.TagType, "gen2", StringComparison.OrdinalIgnoreCase) ? UiTheme.Green : Color.FromArgb(235, 198, 121);
                SaveSettings();
                return true;
            }
            catch (Exception error)
            {
                _connectionState.Text = error.Message; _connectionState.ForeColor = UiTheme.Red;
                if (announce) MessageBox.Show(this, error.Message, L("Connexion impossible", "Connection failed", "Verbindung fehlgeschlagen"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                return false;
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Asks for confirmation because calibration feeds media. It saves settings before calling
        /// the service, so the host and port are stored even if calibration fails. The program
        /// position and antenna go into the header status, and all five returned values go into a
        /// message box.
        /// </summary>
        private async Task CalibrateRfidAsync()
        {
            if (_busy || _rollCancellation != null) return;
            if (MessageBox.Show(this, L("La calibration fait avancer le support RFID. Vérifiez que la tête est fermée et qu'une longueur de papier dorsal libre dépasse devant l'imprimante. Continuer ?", "Calibration advances the RFID media. Make sure the printhead is closed and a length of bare liner extends from the front of the printer. Continue?", "Die Kalibrierung bewegt das RFID-Medium. Stellen Sie sicher, dass der Druckkopf geschlossen ist und ein Stück leeres Trägerpapier vorne herausragt. Fortfahren?"), L("Calibrer RFID", "Calibrate RFID", "RFID kalibrieren"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;
            SetBusy(true); _connectionState.Text = L("Calibration RFID en cours…", "RFID calibration in progress…", "RFID-Kalibrierung läuft…"); _connectionState.ForeColor = UiTheme.Gold;
            try
            {
                SaveSettings();
                var result = await CreateService().CalibrateAsync(CancellationToken.None);
                _connectionState.Text = string.Format(CultureInfo.CurrentCulture, L("Calibration OK • Position {0} • Antenne {1}", "Calibration OK • Position {0} • Antenna {1}", "Kalibrierung OK • Position {0} • Antenne {1}"), result.ProgramPosition, result.Antenna);
                _connectionState.ForeColor = UiTheme.Green;
                MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture, L("Calibration RFID terminée.\r\n\r\nPosition : {0}\r\nAntenne : {1}\r\nPuissance lecture : {2}\r\nPuissance écriture : {3}\r\nÉtat : {4}", "RFID calibration completed.\r\n\r\nPosition: {0}\r\nAntenna: {1}\r\nRead power: {2}\r\nWrite power: {3}\r\nStatus: {4}", "RFID-Kalibrierung abgeschlossen.\r\n\r\nPosition: {0}\r\nAntenne: {1}\r\nLeseleistung: {2}\r\nSchreibleistung: {3}\r\nStatus: {4}"), result.ProgramPosition, result.Antenna, result.ReadPower, result.WritePower, result.RfidStatus), L("Calibration terminée", "Calibration complete", "Kalibrierung abgeschlossen"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error)
            {
                _connectionState.Text = error.Message; _connectionState.ForeColor = UiTheme.Red;
                MessageBox.Show(this, error.Message, L("Échec de la calibration", "Calibration failed", "Kalibrierung fehlgeschlagen"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Encodes, verifies and prints one label. In generated mode the EPC is recomputed from the
        /// spinner right before use; in manual mode the typed text is normalized. The EPC must then
        /// be 24 hex digits. It is accepted if the catalog holds a validated entry for it or if
        /// ChronelecEpcCodec can decode it; otherwise nothing is sent.
        /// </summary>
        private async Task EncodePrintAsync()
        {
            string epc;
            // Only _busy is checked here; the print button itself is disabled while a roll runs.
            if (_busy) return;
            if (_singleMode.SelectedIndex == 0)
            {
                int generatedNumber = (int)_singleCatalogNumber.Value;
                epc = ChronelecEpcCodec.Generate(generatedNumber, 0);
                _epc.Text = epc;
                _number.Text = generatedNumber.ToString(CultureInfo.InvariantCulture);
                _singleSelectionState.ForeColor = UiTheme.Green;
                // The hint shows the EPC about to be used, before validation and confirmation.
                _singleSelectionState.Text = L("EPC généré et validé : ", "Generated and validated EPC: ", "Erzeugter und validierter EPC: ") + epc + " • PC 3000";
            }
            else
            {
                epc = NormalizeHex(_epc.Text);
            }
            // Requires exactly 24 uppercase hex characters, 96 bits. NormalizeHex has already
            // uppercased the text and stripped other characters, so 23 digits plus a space is
            // still rejected.
            if (!Regex.IsMatch(epc, "^[0-9A-F]{24}$"))
            {
                MessageBox.Show(this, L("L’EPC doit contenir exactement 24 caractères hexadécimaux.", "EPC must contain exactly 24 hexadecimal characters.", "Der EPC muss genau 24 Hexadezimalzeichen enthalten."), "EPC", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            EpcCatalogEntry catalogEntry = null;
            try
            {
                // The catalog match ignores case. Any failure to load the catalog leaves
                // catalogEntry null, which falls back to the codec check below.
                catalogEntry = new EpcCatalogService().Load().FirstOrDefault(item => string.Equals(item.Epc, epc, StringComparison.OrdinalIgnoreCase));
            }
            catch
            {
                // Le catalogue optionnel ne doit pas empêcher un EPC valide du codec intégré.
            }
            int decodedNumber;
            bool canDecode = ChronelecEpcCodec.TryDecode(epc, out decodedNumber);
            // A validated catalog entry is accepted without decoding. Without one, the EPC must
            // decode. An entry that exists but is not validated still passes if the codec can
            // decode the EPC.
            if (catalogEntry == null || !EpcCatalogService.IsChronelecValidated(catalogEntry))
            {
                if (!canDecode)
                {
                    MessageBox.Show(this, L("EPC refusé : utilisez un EPC confirmé du catalogue ou généré par le codec CHRONELEC intégré.", "EPC rejected: use a confirmed catalog EPC or one generated by the built-in CHRONELEC codec.", "EPC abgelehnt: Verwenden Sie einen bestätigten Katalog-EPC oder einen vom integrierten CHRONELEC-Codec erzeugten EPC."), L("Sécurité CHRONELEC", "CHRONELEC safety", "CHRONELEC-Sicherheit"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            // Any catalog entry, validated or not, takes priority over the decoded number;
            // decodedNumber is used only when no entry was found.
            int catalogNumber = catalogEntry != null ? catalogEntry.Number : decodedNumber;
            // In manual mode this replaces whatever number the user typed, so the printed number
            // follows the EPC's catalog or decoded number.
            _number.Text = catalogNumber.ToString(CultureInfo.InvariantCulture);
            // The confirmation lists the EPC, number and footer and defaults to No.
            if (MessageBox.Show(this,
                L("Une étiquette va être encodée et imprimée. Vérifiez que le rouleau est chargé en mode TEAR OFF.\n\n", "One label will be encoded and printed. Ensure the roll is loaded in TEAR OFF mode.\n\n", "Ein Etikett wird kodiert und gedruckt. Stellen Sie sicher, dass TEAR OFF eingestellt ist.\n\n")
                + "EPC : " + epc + "\n"
                + L("Numéro : ", "Number: ", "Nummer: ") + _number.Text + "\n"
                + L("Texte inférieur : ", "Bottom text: ", "Unterer Text: ") + _footer.Text,
                L("Confirmer l’impression", "Confirm printing", "Druck bestätigen"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            SetBusy(true);
            try
            {
                // Settings are saved after the user confirms and before the printer is contacted.
                SaveSettings();
                var request = new ZebraPrintRequest
                {
                    Epc = epc,
                    DisplayNumber = _number.Text,
                    FooterText = _footer.Text,
                    CustomLogoPath = _customLogoPath,
                    WidthMillimeters = _width.Value,
                    HeightMillimeters = _height.Value
                };
                // A call that returns without success becomes an exception, so the catch reports
                // it with the RFID status and, when present, the raw printer response.
                var result = await CreateService().EncodeVerifyAndPrintAsync(request, CancellationToken.None);
                if (!result.Success)
                {
                    throw new InvalidOperationException(L("Encodage non confirmé par relecture.", "Encoding was not confirmed by read-back.", "Kodierung wurde nicht durch Rücklesen bestätigt.") + "\nRFID: " + result.RfidStatus + (string.IsNullOrWhiteSpace(result.RawResponse) ? string.Empty : "\n" + result.RawResponse));
                }
                // The status and the message box show the EPC and TID reported back by the
                // service.
                _connectionState.Text = L("SUCCÈS — EPC vérifié : ", "SUCCESS — verified EPC: ", "ERFOLG — geprüfter EPC: ") + result.Epc;
                _connectionState.ForeColor = UiTheme.Green;
                SystemSounds.Asterisk.Play();
                MessageBox.Show(this, L("Étiquette encodée, relue et imprimée avec succès.", "Label encoded, read back and printed successfully.", "Etikett erfolgreich kodiert, zurückgelesen und gedruckt.") + "\n\nEPC: " + result.Epc + "\nTID: " + result.Tid, L("Impression terminée", "Printing complete", "Druck abgeschlossen"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception error)
            {
                _connectionState.Text = error.Message.Replace("\r", " ").Replace("\n", " ");
                _connectionState.ForeColor = UiTheme.Red;
                MessageBox.Show(this, error.Message, L("Échec RFID", "RFID failure", "RFID-Fehler"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false); }
        }

        /// <summary>
        /// Reads labels without writing. Each iteration asks the service to read the tag and
        /// advance one label, then records the EPC, TID and status. Unlike a batch, a failed read
        /// does not stop the loop: it is recorded with its status and the next label follows. Only
        /// cancellation or an exception from the service ends the run early. The method does not
        /// call SetBusy; it disables the print, batch and its own start buttons directly, and
        /// _rollCancellation keeps the test, calibration and batch starts out.
        /// </summary>
        private async Task StartRollInspectionAsync()
        {
            if (_busy || _rollCancellation != null) return;
            int requested = (int)_rollCount.Value;
            // The confirmation defaults to No and states that no EPC is written.
            if (MessageBox.Show(this, string.Format(CultureInfo.CurrentCulture, L("Le contrôle va faire avancer {0} étiquette(s), une par une. Aucune écriture EPC ne sera effectuée.", "Inspection will advance {0} label(s), one at a time. No EPC will be written.", "Die Prüfung schiebt {0} Etikett(en) einzeln vor. Es wird kein EPC geschrieben."), requested), L("Confirmer le contrôle", "Confirm inspection", "Prüfung bestätigen"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2) != DialogResult.Yes) return;

            SaveSettings();
            _rollResults.Clear();
            _rollGrid.Rows.Clear();
            // Each run gets a fresh timestamped log; earlier results are dropped from memory, but
            // their file stays.
            _automaticCsvPath = CreateAutomaticCsv();
            _rollCancellation = new CancellationTokenSource();
            _startRollButton.Enabled = false;
            _stopRollButton.Enabled = true;
            _exportButton.Enabled = false;
            _printButton.Enabled = false;
            _startBatchButton.Enabled = false;
            // The loop uses a local reference to the token source; the field is cleared only in
            // the finally block.
            CancellationTokenSource cancellation = _rollCancellation;
            var service = CreateService();
            try
            {
                for (int position = 1; position <= requested; position++)
                {
                    cancellation.Token.ThrowIfCancellationRequested();
                    _rollState.Text = string.Format(CultureInfo.CurrentCulture, L("Lecture {0}/{1}…", "Reading {0}/{1}…", "Lesung {0}/{1}…"), position, requested);
                    var result = await service.ReadAndAdvanceAsync(cancellation.Token);
                    var entry = new RollInspectionEntry
                    {
                        Position = position,
                        Epc = result.Epc,
                        Tid = result.Tid,
                        Status = result.Success ? "OK" : (string.IsNullOrWhiteSpace(result.RfidStatus) ? "ECHEC" : result.RfidStatus),
                        ReadAt = DateTime.Now
                    };
                    _rollResults.Add(entry);
                    AddRollGridRow(entry);
                    AppendCsv(_automaticCsvPath, entry);
                }
                _rollState.Text = string.Format(CultureInfo.CurrentCulture, L("Terminé : {0} étiquette(s), fichier {1}", "Complete: {0} label(s), file {1}", "Fertig: {0} Etikett(en), Datei {1}"), _rollResults.Count, Path.GetFileName(_automaticCsvPath));
                _rollState.ForeColor = UiTheme.Green;
            }
            catch (OperationCanceledException)
            {
                _rollState.Text = string.Format(CultureInfo.CurrentCulture, L("Arrêté après {0} étiquette(s).", "Stopped after {0} label(s).", "Nach {0} Etikett(en) gestoppt."), _rollResults.Count);
                _rollState.ForeColor = Color.FromArgb(235, 198, 121);
            }
            catch (Exception error)
            {
                _rollState.Text = error.Message;
                _rollState.ForeColor = UiTheme.Red;
                MessageBox.Show(this, error.Message, L("Contrôle interrompu", "Inspection interrupted", "Prüfung unterbrochen"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                // Disposing and clearing the field lets the guarded entry points run again and
                // lets the dialog close on the next attempt.
                _rollCancellation.Dispose();
                _rollCancellation = null;
                _startRollButton.Enabled = true;
                _stopRollButton.Enabled = false;
                _exportButton.Enabled = _rollResults.Count > 0;
                _printButton.Enabled = true;
                _startBatchButton.Enabled = true;
            }
        }

        /// <summary>
        /// Adds a five-column row, colours it green only when Status is "OK", and scrolls to it.
        /// </summary>
        private void AddRollGridRow(RollInspectionEntry entry)
        {
            int rowIndex = _rollGrid.Rows.Add(entry.Position, entry.Epc, entry.Tid, entry.Status, entry.ReadAt.ToString("HH:mm:ss.fff"));
            var row = _rollGrid.Rows[rowIndex];
            row.DefaultCellStyle.ForeColor = string.Equals(entry.Status, "OK", StringComparison.OrdinalIgnoreCase) ? UiTheme.Green : UiTheme.Red;
            _rollGrid.FirstDisplayedScrollingRowIndex = Math.Max(0, rowIndex);
        }

        /// <summary>
        /// Creates the roll log in a Rolls folder under the user's documents, named with the
        /// current second, and writes a five-column header with a UTF-8 byte order mark.
        /// </summary>
        private string CreateAutomaticCsv()
        {
            string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Personal), "PELDEVIK", "RFID Programmer", "Rolls");
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, "Controle_rouleau_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv");
            File.WriteAllText(path, "Position;EPC;TID;Statut;DateHeure\r\n", new UTF8Encoding(true));
            return path;
        }

        /// <summary>
        /// Appends one line in header order. EPC, TID and status are quoted through Csv, so a null
        /// EPC from a failed read becomes an empty quoted field.
        /// </summary>
        private static void AppendCsv(string path, RollInspectionEntry entry)
        {
            string line = string.Join(";", entry.Position.ToString(CultureInfo.InvariantCulture), Csv(entry.Epc), Csv(entry.Tid), Csv(entry.Status), entry.ReadAt.ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture));
            File.AppendAllText(path, line + "\r\n", Encoding.UTF8);
        }

        /// <summary>
        /// Rewrites the collected roll results to a file the user chooses, in the automatic log's
        /// format. Nothing happens when there are no results or the dialog is cancelled.
        /// </summary>
        private void ExportRollAs()
        {
            if (_rollResults.Count == 0) return;
            using (var dialog = new SaveFileDialog { Filter = "CSV (*.csv)|*.csv", FileName = "Controle_rouleau_" + DateTime.Now.ToString("yyyyMMdd_HHmmss") + ".csv", InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal) })
            {
                if (dialog.ShowDialog(this) != DialogResult.OK) return;
                File.WriteAllText(dialog.FileName, "Position;EPC;TID;Statut;DateHeure\r\n", new UTF8Encoding(true));
                foreach (var entry in _rollResults) AppendCsv(dialog.FileName, entry);
            }
        }

        /// <summary>
        /// Builds a new service from the current host text and port on each call; the batch and
        /// roll loops create one and reuse it.
        /// </summary>
        private ZebraRfidPrinterService CreateService()
        {
            return new ZebraRfidPrinterService(_host.Text, (int)_port.Value);
        }

        /// <summary>
        /// Stores the busy flag and sets the controls that depend on it. Connection and
        /// single-print controls are enabled only when neither busy nor a roll is running. Of
        /// those, the number spinner also needs generated mode, and the EPC and number boxes also
        /// need manual mode. The batch and roll buttons are handled by their own methods.
        /// </summary>
        private void SetBusy(bool busy)
        {
            _busy = busy;
            UseWaitCursor = busy;
            _host.Enabled = !busy && _rollCancellation == null;
            _port.Enabled = !busy && _rollCancellation == null;
            _testButton.Enabled = !busy && _rollCancellation == null;
            _calibrateButton.Enabled = !busy && _rollCancellation == null;
            _printButton.Enabled = !busy && _rollCancellation == null;
            _singleMode.Enabled = !busy && _rollCancellation == null;
            _singleCatalogNumber.Enabled = !busy && _rollCancellation == null && _singleMode.SelectedIndex == 0;
            _epc.Enabled = !busy && _rollCancellation == null && _singleMode.SelectedIndex != 0;
            _number.Enabled = !busy && _rollCancellation == null && _singleMode.SelectedIndex != 0;
        }

        /// <summary>
        /// Enables the fields for the selected mode and updates the hint. Generated mode fills the
        /// EPC and number from the spinner; manual mode shows the instruction in amber and keeps
        /// whatever the fields hold.
        /// </summary>
        private void UpdateSingleModeState()
        {
            bool generated = _singleMode.SelectedIndex == 0;
            _singleCatalogNumber.Enabled = !_busy && generated;
            _epc.Enabled = !_busy && !generated;
            _number.Enabled = !_busy && !generated;
            if (generated)
            {
                UpdateGeneratedSingleEpc();
            }
            else
            {
                _singleSelectionState.ForeColor = Color.FromArgb(235, 198, 121);
                _singleSelectionState.Text = L("Saisissez manuellement l’EPC et le numéro qui seront imprimés.", "Enter the EPC and printed number manually.", "Geben Sie EPC und Drucknummer manuell ein.");
            }
        }

        /// <summary>
        /// Recomputes the EPC with copy index 0 and shows the spinner's number as the printed
        /// number. EncodePrintAsync repeats this just before printing, so in generated mode the
        /// printed values match the spinner.
        /// </summary>
        private void UpdateGeneratedSingleEpc()
        {
            int number = (int)_singleCatalogNumber.Value;
            _number.Text = number.ToString(CultureInfo.InvariantCulture);
            _epc.Text = ChronelecEpcCodec.Generate(number, 0);
            _singleSelectionState.ForeColor = UiTheme.Green;
            _singleSelectionState.Text = L("EPC généré et validé : ", "Generated and validated EPC: ", "Erzeugter und validierter EPC: ") + _epc.Text + " • PC 3000";
        }

        /// <summary>
        /// Restores settings from the registry. A missing key leaves the control defaults. Port,
        /// width and height are applied only when they parse and fall within the controls' ranges,
        /// since NumericUpDown throws on out-of-range values. A stored logo path is kept only if
        /// the file still exists. Any registry error is swallowed.
        /// </summary>
        private void LoadSettings()
        {
            try
            {
                using (var key = Registry.CurrentUser.OpenSubKey(RegistryPath))
                {
                    if (key == null) return;
                    // When the value is absent, the host falls back to the same default as the
                    // control.
                    _host.Text = Convert.ToString(key.GetValue("Host", "10.81.4.190"));
                    int port;
                    if (int.TryParse(Convert.ToString(key.GetValue("Port", "9100")), out port) && port >= 1 && port <= 65535)
                        _port.Value = port;
                    decimal value;
                    if (decimal.TryParse(Convert.ToString(key.GetValue("Width", "97")), NumberStyles.Number, CultureInfo.InvariantCulture, out value)
                        && value >= _width.Minimum && value <= _width.Maximum)
                        _width.Value = value;
                    if (decimal.TryParse(Convert.ToString(key.GetValue("Height", "27")), NumberStyles.Number, CultureInfo.InvariantCulture, out value)
                        && value >= _height.Minimum && value <= _height.Maximum)
                        _height.Value = value;
                    _footer.Text = Convert.ToString(key.GetValue("FooterText", "www.shop.example"));
                    string logoPath = Convert.ToString(key.GetValue("CustomLogoPath", string.Empty));
                    _customLogoPath = File.Exists(logoPath) ? logoPath : null;
                }
            }
            catch
            {
                // Le registre ne doit pas empêcher l’interface RFID de démarrer.
            }
            UpdateLogoState();
        }

        /// <summary>
        /// Writes the trimmed host, port, size, footer and logo path as strings. A null logo path
        /// is stored as an empty string, which LoadSettings treats as no logo because File.Exists
        /// is false for it. Failures are ignored.
        /// </summary>
        private void SaveSettings()
        {
            try
            {
                using (var key = Registry.CurrentUser.CreateSubKey(RegistryPath))
                {
                    if (key == null) return;
                    key.SetValue("Host", _host.Text.Trim(), RegistryValueKind.String);
                    key.SetValue("Port", ((int)_port.Value).ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
                    key.SetValue("Width", _width.Value.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
                    key.SetValue("Height", _height.Value.ToString(CultureInfo.InvariantCulture), RegistryValueKind.String);
                    key.SetValue("FooterText", _footer.Text ?? string.Empty, RegistryValueKind.String);
                    key.SetValue("CustomLogoPath", _customLogoPath ?? string.Empty, RegistryValueKind.String);
                }
            }
            catch
            {
                // Non bloquant.
            }
        }

        /// <summary>
        /// Lets the user pick a PNG, validates it, and copies it to a fixed file under local
        /// application data, replacing any earlier custom logo. The checks run in this order: size
        /// at most 20 × 1024 × 1024 = 20,971,520 bytes, a decoded format GUID equal to PNG's, and
        /// width and height each between 1 and 10,000 pixels. Any failure, including an unreadable
        /// image, shows a message and leaves the previous logo in place.
        /// </summary>
        private void SelectCustomLogo()
        {
            using (var dialog = new OpenFileDialog())
            {
                dialog.Title = L("Choisir le logo à imprimer", "Choose the logo to print", "Zu druckendes Logo auswählen");
                dialog.Filter = "Image PNG (*.png)|*.png";
                dialog.CheckFileExists = true;
                dialog.Multiselect = false;
                if (dialog.ShowDialog(this) != DialogResult.OK)
                    return;

                try
                {
                    string source = Path.GetFullPath(dialog.FileName);
                    var sourceInfo = new FileInfo(source);
                    if (sourceInfo.Length > 20 * 1024 * 1024)
                        throw new InvalidOperationException(L("Le fichier PNG dépasse 20 Mo.", "The PNG file exceeds 20 MB.", "Die PNG-Datei ist größer als 20 MB."));
                    // The image is opened only for checking and is disposed before the copy, which
                    // releases the file that Image.FromFile keeps open.
                    using (var image = Image.FromFile(source))
                    {
                        if (!string.Equals(image.RawFormat.Guid.ToString(), ImageFormat.Png.Guid.ToString(), StringComparison.OrdinalIgnoreCase))
                            throw new InvalidOperationException(L("Le fichier sélectionné n’est pas un PNG valide.", "The selected file is not a valid PNG.", "Die ausgewählte Datei ist keine gültige PNG-Datei."));
                        if (image.Width < 1 || image.Height < 1 || image.Width > 10000 || image.Height > 10000)
                            throw new InvalidOperationException(L("Les dimensions du logo ne sont pas valides.", "The logo dimensions are invalid.", "Die Logoabmessungen sind ungültig."));
                    }
                    string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "PELDEVIK", "RFID Programmer");
                    Directory.CreateDirectory(folder);
                    string target = Path.Combine(folder, "custom-label-logo.png");
                    // The copy is skipped when the user picks the stored copy itself, since
                    // File.Copy cannot copy a file onto itself; the comparison ignores case.
                    if (!string.Equals(source, target, StringComparison.OrdinalIgnoreCase))
                        File.Copy(source, target, true);
                    // The stored path points to the copy, so later changes to the source file do
                    // not affect printing.
                    _customLogoPath = target;
                    UpdateLogoState();
                    SaveSettings();
                }
                catch (Exception error)
                {
                    MessageBox.Show(this, error.Message, L("Logo non chargé", "Logo not loaded", "Logo nicht geladen"), MessageBoxButtons.OK, MessageBoxIcon.Error);
                }
            }
        }

        /// <summary>
        /// Returns to the default logo by clearing the path. The copied file stays on disk and is
        /// overwritten by the next selection.
        /// </summary>
        private void ResetCustomLogo()
        {
            _customLogoPath = null;
            UpdateLogoState();
            SaveSettings();
        }

        private void UpdateLogoState()
        {
            if (_logoState == null) return;
            _logoState.Text = string.IsNullOrWhiteSpace(_customLogoPath)
                ? L("PELDEVIK (par défaut)", "PELDEVIK (default)", "PELDEVIK (Standard)")
                : L("Logo personnalisé — ajustement automatique", "Custom logo — automatic fit", "Eigenes Logo — automatische Anpassung");
            _logoState.ForeColor = string.IsNullOrWhiteSpace(_customLogoPath) ? UiTheme.Muted : UiTheme.Green;
        }

        /// <summary>
        /// Saves settings on every close attempt. While a roll or batch runs, the close is
        /// cancelled and the run is asked to stop. Once its finally block has cleared the token
        /// source, a later close succeeds.
        /// </summary>
        private void OnFormClosing(object sender, FormClosingEventArgs args)
        {
            SaveSettings();
            if (_rollCancellation != null)
            {
                _rollCancellation.Cancel();
                args.Cancel = true;
            }
            if (_batchCancellation != null)
            {
                _batchCancellation.Cancel();
                args.Cancel = true;
            }
        }

        /// <summary>
        /// Wraps UiTheme.Caption with AutoSize on, so each label sizes itself to its localized
        /// text.
        /// </summary>
        private static Label Caption(string text)
        {
            var label = UiTheme.Caption(text);
            label.AutoSize = true;
            return label;
        }

        /// <summary>
        /// Loads the embedded icon resource, or returns null when the resource is not present.
        /// </summary>
        private static Icon LoadAppIcon()
        {
            Stream stream = Assembly.GetExecutingAssembly()
                .GetManifestResourceStream("Peldevik.RfidProgrammer.Assets.ShieldRadioGold.ico");
            return stream == null ? null : new Icon(stream);
        }

        /// <summary>
        /// Minimum and Maximum are set before Value because NumericUpDown rejects a Value outside
        /// its current range; each caller's default must lie within the bounds it passes.
        /// </summary>
        private static void StyleNumber(NumericUpDown control, decimal minimum, decimal maximum, decimal value, int width)
        {
            control.Minimum = minimum;
            control.Maximum = maximum;
            control.Value = value;
            control.Width = width;
            control.Height = 30;
            control.BackColor = UiTheme.SurfaceRaised;
            control.ForeColor = UiTheme.Ink;
            control.BorderStyle = BorderStyle.FixedSingle;
            control.Font = new Font("Segoe UI Semibold", 9F);
        }

        /// <summary>
        /// Keeps only hex digits and uppercases them: "e2:80 11" gives "E28011", and null gives an
        /// empty string.
        /// </summary>
        private static string NormalizeHex(string value)
        {
            return Regex.Replace(value ?? string.Empty, "[^0-9A-Fa-f]", string.Empty).ToUpperInvariant();
        }

        /// <summary>
        /// Quotes a field for the semicolon-separated logs by doubling inner quotes, so a"b becomes
        /// "a""b"; null becomes an empty quoted field.
        /// </summary>
        private static string Csv(string value)
        {
            value = value ?? string.Empty;
            return "\"" + value.Replace("\"", "\"\"") + "\"";
        }

        /// <summary>
        /// Picks the string by UiText.Language: "DE" gives German, "EN" gives English, and any
        /// other value, null included, gives French.
        /// </summary>
        private static string L(string french, string english, string german)
        {
            if (UiText.Language == "DE") return german;
            return UiText.Language == "EN" ? english : french;
        }
    }
}
