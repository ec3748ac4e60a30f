using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Peldevik.RfidProgrammer.Services;

namespace Peldevik.RfidProgrammer
{
    internal sealed class MainForm : Form
    {
        private readonly DesktopReaderService _reader = new DesktopReaderService();
        private readonly EpcCatalogService _catalogService = new EpcCatalogService();
        /// <summary>
        /// Both dictionaries are keyed by EPC and ignore case, so the same EPC read in different
        /// case maps to one history entry and one grid row.
        /// </summary>
        private readonly Dictionary<string, TagHistory> _history = new Dictionary<string, TagHistory>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, DataGridViewRow> _rows = new Dictionary<string, DataGridViewRow>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each control, grid column or menu item to its French source text. ApplyLanguage
        /// always translates from that French key, never from the current display text.
        /// </summary>
        private readonly Dictionary<object, string> _localized = new Dictionary<object, string>();
        /// <summary>
        /// Ticks call ScanAsync(false), which returns at once while another operation is busy. A
        /// tick that falls during a scan or write is skipped instead of queued.
        /// </summary>
        private readonly Timer _scanTimer = new Timer { Interval = 650 };
        private IReadOnlyList<string> _lastDetected = new List<string>();
        private IReadOnlyList<EpcCatalogEntry> _catalogEntries = new List<EpcCatalogEntry>();
        private ComboBox _ports;
        private ComboBox _languages;
        private Button _connectButton;
        private Button _scanButton;
        private Button _continuousButton;
        private Button _copySelectedButton;
        private Button _copyAllButton;
        private Button _writeButton;
        private Label _statusBadge;
        private Label _readerInfo;
        private Label _selectionState;
        private Label _scanSummary;
        private TextBox _currentEpc;
        private TextBox _newEpc;
        private TextBox _password;
        private Label _catalogHint;
        private DataGridView _grid;
        private RichTextBox _log;
        private bool _busy;
        private bool _continuous;
        private ReaderInformation _connectedInfo;
        private string _connectedPort;

        public MainForm() : this(true)
        {
        }

        internal MainForm(bool autoConnect)
        {
            Text = "PELDEVIK RFID Programmer - Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4);
            StartPosition = FormStartPosition.CenterScreen;
            MinimumSize = new Size(1320, 880);
            Size = new Size(1500, 940);
            BackColor = UiTheme.Background;
            ForeColor = UiTheme.Ink;
            Font = new Font("Segoe UI", 9F);
            Icon = LoadAppIcon();
            BuildInterface();
            _scanTimer.Tick += async (_, __) => await ScanAsync(false);
            // The catalog is loaded before the ports are listed and before any connection, so
            // catalog hints and write validation have entries to use. Auto-connect happens only
            // when at least one port was found.
            Shown += async (_, __) =>
            {
                ReloadCatalog(false);
                RefreshPorts();
                if (autoConnect && _ports.Items.Count > 0)
                    await ConnectAsync();
                await UpdateChecker.CheckAtStartupAsync(this);
            };
            // The timer is stopped before the reader is disposed so no late tick uses it.
            FormClosing += (_, __) =>
            {
                _scanTimer.Stop();
                _reader.Dispose();
            };
        }

        private void BuildInterface()
        {
            Control header = BuildHeader();
            Controls.Add(header);

            var content = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.Background,
                Padding = new Padding(20, 12, 20, 18),
                ColumnCount = 1,
                RowCount = 3
            };
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 102));
            content.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
            content.RowStyles.Add(new RowStyle(SizeType.Absolute, 148));
            Controls.Add(content);
            // Bringing the Fill panel to the front makes it dock last, so the Top header keeps its
            // strip and the content fills the rest.
            content.BringToFront();

            content.Controls.Add(BuildConnectionCard(), 0, 0);
            var middle = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                BackColor = UiTheme.Background,
                ColumnCount = 2,
                RowCount = 1,
                Margin = new Padding(0, 10, 0, 10)
            };
            middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 56));
            middle.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 44));
            middle.Controls.Add(BuildInventoryCard(), 0, 0);
            middle.Controls.Add(BuildProgrammingCard(), 1, 0);
            content.Controls.Add(middle, 0, 1);
            content.Controls.Add(BuildLogCard(), 0, 2);
        }

        private Control BuildHeader()
        {
            var header = new Panel
            {
                Dock = DockStyle.Top,
                Height = 91,
                BackColor = Color.Black,
                Padding = new Padding(22, 12, 22, 10)
            };

            var logo = new PictureBox
            {
                Location = new Point(22, 12),
                Size = new Size(330, 50),
                SizeMode = PictureBoxSizeMode.Zoom,
                BackColor = Color.Transparent
            };
            logo.Image = LoadLogo();
            header.Controls.Add(logo);

            var subtitle = new Label
            {
                Text = "RFID PROGRAMMER - Version " + System.Reflection.Assembly.GetExecutingAssembly().GetName().Version.ToString(4),
                AutoSize = true,
                Location = new Point(26, 65),
                ForeColor = UiTheme.Muted,
                Font = new Font("Segoe UI Semibold", 7.5F),
                BackColor = Color.Transparent
            };
            header.Controls.Add(subtitle);

            _languages = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(0, 28),
                Size = new Size(146, 32),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                BackColor = UiTheme.SurfaceRaised,
                ForeColor = UiTheme.Ink,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9F)
            };
            _languages.Items.AddRange(new object[] { "FR · Français", "EN · English", "DE · Deutsch" });
            _languages.SelectedIndex = 0;
            _languages.SelectedIndexChanged += (_, __) => ApplyLanguage();
            header.Controls.Add(_languages);

            _statusBadge = new Label
            {
                Text = "●  DÉCONNECTÉ",
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleCenter,
                Size = new Size(150, 34),
                Location = new Point(0, 28),
                Anchor = AnchorStyles.Top | AnchorStyles.Left,
                ForeColor = UiTheme.Muted,
                BackColor = UiTheme.Surface,
                Font = new Font("Segoe UI Semibold", 8F)
            };
            header.Controls.Add(_statusBadge);

            // Both controls are anchored Left, so they are moved by hand to stay 175 px and 336 px
            // from the right edge.
            header.Resize += (_, __) =>
            {
                _statusBadge.Location = new Point(header.ClientSize.Width - 175, 28);
                _languages.Location = new Point(header.ClientSize.Width - 336, 28);
            };
            return header;
        }

        private Control BuildConnectionCard()
        {
            var card = UiTheme.Card();
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(0);

            Label title = CardTitle("Connexion USB");
            title.Location = new Point(18, 11);
            card.Controls.Add(title);

            _ports = new ComboBox
            {
                DropDownStyle = ComboBoxStyle.DropDownList,
                Location = new Point(18, 46),
                Size = new Size(130, 30),
                BackColor = UiTheme.SurfaceRaised,
                ForeColor = UiTheme.Ink,
                FlatStyle = FlatStyle.Flat,
                Font = new Font("Segoe UI Semibold", 9.5F)
            };
            card.Controls.Add(_ports);

            var refresh = UiTheme.SecondaryButton("Actualiser", 96);
            refresh.Location = new Point(156, 43);
            refresh.Click += (_, __) => RefreshPorts();
            Register(refresh, "Actualiser");
            card.Controls.Add(refresh);

            _connectButton = UiTheme.PrimaryButton("Connecter", 112);
            _connectButton.Location = new Point(258, 43);
            _connectButton.Click += async (_, __) =>
            {
                // A scan or write still running keeps the reader open.
                if (_busy) return;
                if (_reader.IsConnected) Disconnect(); else await ConnectAsync();
            };
            card.Controls.Add(_connectButton);

            _readerInfo = new Label
            {
                Text = "Détection automatique • 57 600 bauds",
                AutoSize = false,
                Location = new Point(400, 43),
                Size = new Size(520, 38),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = UiTheme.Muted,
                Font = new Font("Segoe UI", 9F),
                TextAlign = ContentAlignment.MiddleLeft
            };
            card.Controls.Add(_readerInfo);

            var zebraButton = UiTheme.SecondaryButton("Imprimante RFID", 164);
            zebraButton.Location = new Point(940, 43);
            zebraButton.Click += (_, __) => OpenZebraPrinter();
            Register(zebraButton, "Imprimante RFID");
            card.Controls.Add(zebraButton);

            Action updateConnectionLayout = () =>
            {
                // The printer button never moves left of x=940. The reader info label shrinks to
                // fill the gap but stays at least 120 px wide.
                var right = Math.Max(940, card.ClientSize.Width - zebraButton.Width - 18);
                zebraButton.Location = new Point(right, 43);
                _readerInfo.Width = Math.Max(120, right - _readerInfo.Left - 14);
            };
            card.Resize += (_, __) =>
            {
                updateConnectionLayout();
            };
            updateConnectionLayout();
            return card;
        }

        private Control BuildInventoryCard()
        {
            var card = UiTheme.Card();
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(0, 0, 7, 0);

            Label title = CardTitle("Lecture des puces");
            title.Location = new Point(18, 12);
            card.Controls.Add(title);

            _scanSummary = new Label
            {
                Text = "Aucune lecture",
                AutoSize = false,
                Location = new Point(18, 39),
                Size = new Size(330, 24),
                ForeColor = UiTheme.Muted
            };
            card.Controls.Add(_scanSummary);

            _scanButton = UiTheme.PrimaryButton("Lire maintenant", 128);
            _scanButton.Location = new Point(18, 67);
            _scanButton.Click += async (_, __) => await ScanAsync(true);
            card.Controls.Add(_scanButton);
            Register(_scanButton, "Lire maintenant");

            _continuousButton = UiTheme.SecondaryButton("Lecture continue", 134);
            _continuousButton.Location = new Point(152, 67);
            _continuousButton.Click += (_, __) => ToggleContinuous();
            card.Controls.Add(_continuousButton);

            var clear = UiTheme.SecondaryButton("Effacer", 82);
            clear.Location = new Point(292, 67);
            clear.Click += (_, __) => ClearHistory();
            Register(clear, "Effacer");
            card.Controls.Add(clear);

            _copySelectedButton = UiTheme.SecondaryButton("Copier sélection", 134);
            _copySelectedButton.Location = new Point(380, 67);
            _copySelectedButton.Enabled = false;
            _copySelectedButton.Click += (_, __) => CopyGrid(false);
            card.Controls.Add(_copySelectedButton);
            Register(_copySelectedButton, "Copier sélection");

            _copyAllButton = UiTheme.SecondaryButton("Copier tout", 108);
            _copyAllButton.Location = new Point(520, 67);
            _copyAllButton.Enabled = false;
            _copyAllButton.Click += (_, __) => CopyGrid(true);
            card.Controls.Add(_copyAllButton);
            Register(_copyAllButton, "Copier tout");

            _grid = new DataGridView
            {
                Location = new Point(18, 113),
                Size = new Size(card.Width - 36, card.Height - 131),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                BackgroundColor = UiTheme.LogBackground,
                BorderStyle = BorderStyle.None,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                ReadOnly = true,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                MultiSelect = true,
                ClipboardCopyMode = DataGridViewClipboardCopyMode.EnableAlwaysIncludeHeaderText,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.None,
                ColumnHeadersHeight = 34,
                RowTemplate = { Height = 31 },
                EnableHeadersVisualStyles = false,
                GridColor = Color.FromArgb(44, 48, 54)
            };
            _grid.ColumnHeadersDefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = Color.FromArgb(47, 51, 58),
                ForeColor = UiTheme.Ink,
                Font = new Font("Segoe UI Semibold", 8F),
                SelectionBackColor = Color.FromArgb(47, 51, 58),
                Alignment = DataGridViewContentAlignment.MiddleLeft
            };
            _grid.DefaultCellStyle = new DataGridViewCellStyle
            {
                BackColor = UiTheme.LogBackground,
                ForeColor = UiTheme.Ink,
                SelectionBackColor = Color.FromArgb(91, 72, 36),
                SelectionForeColor = Color.White,
                Font = new Font("Consolas", 9F)
            };
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "EPC", HeaderText = "EPC", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 45, MinimumWidth = 220 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "PC", HeaderText = "PC", Width = 62 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "TID", HeaderText = "TID", AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill, FillWeight = 55, MinimumWidth = 205 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Reads", HeaderText = "LECTURES", Width = 82 });
            _grid.Columns.Add(new DataGridViewTextBoxColumn { Name = "Last", HeaderText = "DERNIÈRE", Width = 102 });
            Register(_grid.Columns["Reads"], "LECTURES");
            Register(_grid.Columns["Last"], "DERNIÈRE");
            // Selecting a single grid row shows its EPC in the detected box. The next
            // UpdateDetectionState replaces it with the latest inventory result.
            _grid.SelectionChanged += (_, __) =>
            {
                _copySelectedButton.Enabled = _grid.SelectedRows.Count > 0;
                if (_grid.SelectedRows.Count == 1)
                    _currentEpc.Text = Convert.ToString(_grid.SelectedRows[0].Cells["EPC"].Value);
            };
            // Ctrl+C goes through CopyGrid so a keyboard copy matches the buttons and the context
            // menu. Ctrl+A selects every row.
            _grid.KeyDown += (_, e) =>
            {
                if (e.Control && e.KeyCode == Keys.C)
                {
                    CopyGrid(false);
                    e.SuppressKeyPress = true;
                }
                else if (e.Control && e.KeyCode == Keys.A)
                {
                    _grid.SelectAll();
                    e.SuppressKeyPress = true;
                }
            };
            var menu = new ContextMenuStrip();
            ToolStripItem copySelected = menu.Items.Add("Copier la sélection", null, (_, __) => CopyGrid(false));
            Register(copySelected, "Copier la sélection");
            ToolStripItem copyAll = menu.Items.Add("Copier tout le tableau", null, (_, __) => CopyGrid(true));
            Register(copyAll, "Copier tout le tableau");
            _grid.ContextMenuStrip = menu;
            card.Controls.Add(_grid);
            return card;
        }

        private Control BuildProgrammingCard()
        {
            var card = UiTheme.Card();
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(7, 0, 0, 0);

            Label title = CardTitle("Programmer l’EPC");
            title.Location = new Point(18, 12);
            card.Controls.Add(title);

            _selectionState = new Label
            {
                Text = "Posez une seule puce sur le lecteur.",
                AutoSize = false,
                Location = new Point(18, 42),
                Size = new Size(card.Width - 36, 42),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = UiTheme.Muted
            };
            card.Controls.Add(_selectionState);

            Label currentLabel = UiTheme.Caption("EPC détecté");
            Register(currentLabel, "EPC détecté");
            currentLabel.Location = new Point(18, 90);
            card.Controls.Add(currentLabel);
            _currentEpc = UiTheme.Input("");
            _currentEpc.ReadOnly = true;
            _currentEpc.Location = new Point(18, 111);
            _currentEpc.Size = new Size(card.Width - 36, 31);
            _currentEpc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            card.Controls.Add(_currentEpc);

            Label newLabel = UiTheme.Caption("Numéro (1–16383) ou EPC CHRONELEC");
            Register(newLabel, "Numéro (1–16383) ou EPC CHRONELEC");
            newLabel.Location = new Point(18, 158);
            card.Controls.Add(newLabel);
            _newEpc = UiTheme.Input("");
            _newEpc.CharacterCasing = CharacterCasing.Upper;
            _newEpc.Location = new Point(18, 179);
            _newEpc.Size = new Size(card.Width - 36, 31);
            _newEpc.Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right;
            _newEpc.TextChanged += (_, __) => { UpdateCatalogHint(); ValidateWriteState(); };
            card.Controls.Add(_newEpc);

            var catalogButton = UiTheme.SecondaryButton("Choisir dans le catalogue", 180);
            catalogButton.Location = new Point(18, 216);
            catalogButton.Anchor = AnchorStyles.Top | AnchorStyles.Left;
            catalogButton.Click += (_, __) => OpenCatalog();
            Register(catalogButton, "Choisir dans le catalogue");
            card.Controls.Add(catalogButton);

            _catalogHint = new Label
            {
                Text = UiText.T("Saisissez un numéro pour générer son EPC, ou choisissez une référence du catalogue."),
                AutoSize = false,
                Location = new Point(208, 216),
                Size = new Size(card.Width - 226, 38),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = UiTheme.Muted,
                Font = new Font("Segoe UI", 8F)
            };
            card.Controls.Add(_catalogHint);

            Label passwordLabel = UiTheme.Caption("Mot de passe d’accès");
            Register(passwordLabel, "Mot de passe d’accès");
            passwordLabel.Location = new Point(18, 258);
            card.Controls.Add(passwordLabel);
            // The field starts at "00000000" and accepts at most 8 characters, which is the length
            // TryValidateInputs requires.
            _password = UiTheme.Input("00000000");
            _password.CharacterCasing = CharacterCasing.Upper;
            _password.Location = new Point(18, 279);
            _password.Size = new Size(154, 31);
            _password.MaxLength = 8;
            _password.UseSystemPasswordChar = true;
            _password.TextChanged += (_, __) => ValidateWriteState();
            card.Controls.Add(_password);

            var showPassword = new CheckBox
            {
                Text = "Afficher",
                AutoSize = true,
                Location = new Point(182, 285),
                ForeColor = UiTheme.Muted,
                BackColor = Color.Transparent
            };
            showPassword.CheckedChanged += (_, __) => _password.UseSystemPasswordChar = !showPassword.Checked;
            Register(showPassword, "Afficher");
            card.Controls.Add(showPassword);

            var copyButton = UiTheme.SecondaryButton("Copier l’EPC lu", 126);
            copyButton.Location = new Point(18, 331);
            copyButton.Click += (_, __) =>
            {
                if (!string.IsNullOrWhiteSpace(_currentEpc.Text)) _newEpc.Text = _currentEpc.Text;
            };
            card.Controls.Add(copyButton);
            Register(copyButton, "Copier l’EPC lu");

            _writeButton = UiTheme.PrimaryButton("Écrire et vérifier", 180);
            _writeButton.Location = new Point(150, 331);
            _writeButton.Enabled = false;
            _writeButton.Click += async (_, __) => await WriteAsync();
            card.Controls.Add(_writeButton);
            Register(_writeButton, "Écrire et vérifier");

            var warning = new Label
            {
                Text = "SÉCURITÉ CHRONELEC  Seuls un EPC du catalogue ou un EPC validé par le codec intégré peuvent être écrits.",
                AutoSize = false,
                Location = new Point(18, 386),
                Size = new Size(card.Width - 36, 62),
                Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right,
                ForeColor = Color.FromArgb(235, 198, 121),
                BackColor = Color.FromArgb(52, 43, 27),
                Padding = new Padding(10, 8, 10, 8),
                Font = new Font("Segoe UI Semibold", 8F)
            };
            card.Controls.Add(warning);
            Register(warning, "SÉCURITÉ CHRONELEC  Seuls un EPC du catalogue ou un EPC validé par le codec intégré peuvent être écrits.");

            return card;
        }

        private Control BuildLogCard()
        {
            var card = UiTheme.Card();
            card.Dock = DockStyle.Fill;
            card.Margin = new Padding(0);
            Label title = CardTitle("Journal de test");
            title.Location = new Point(18, 10);
            card.Controls.Add(title);
            _log = new RichTextBox
            {
                Location = new Point(18, 39),
                Size = new Size(card.Width - 36, card.Height - 56),
                Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right,
                ReadOnly = true,
                BorderStyle = BorderStyle.None,
                BackColor = UiTheme.LogBackground,
                ForeColor = Color.FromArgb(205, 211, 219),
                Font = new Font("Consolas", 8.5F),
                DetectUrls = false
            };
            card.Controls.Add(_log);
            return card;
        }

        private Label CardTitle(string text)
        {
            var label = new Label
            {
                Text = text,
                AutoSize = true,
                ForeColor = UiTheme.Ink,
                Font = new Font("Segoe UI Semibold", 11F),
                BackColor = Color.Transparent
            };
            Register(label, text);
            return label;
        }

        private void Register(object target, string french)
        {
            _localized[target] = french;
        }

        /// <summary>
        /// Index 1 selects EN, index 2 selects DE, and anything else falls back to FR. Texts that
        /// depend on state are not registered, so they are rebuilt after the loop.
        /// </summary>
        private void ApplyLanguage()
        {
            UiText.Language = _languages.SelectedIndex == 1 ? "EN" : _languages.SelectedIndex == 2 ? "DE" : "FR";
            foreach (var entry in _localized)
            {
                string value = UiText.T(entry.Value);
                var control = entry.Key as Control;
                if (control != null) control.Text = value;
                var column = entry.Key as DataGridViewColumn;
                if (column != null) column.HeaderText = value;
                var item = entry.Key as ToolStripItem;
                if (item != null) item.Text = value;
            }
            // Mono repaints a column header only when the grid is invalidated, not when its text changes.
            _grid.Invalidate();
            _connectButton.Text = UiText.T(_reader.IsConnected ? "Déconnecter" : "Connecter");
            _continuousButton.Text = UiText.T(_continuous ? "Arrêter la lecture" : "Lecture continue");
            _readerInfo.Text = _connectedInfo == null
                ? UiText.T("Détection automatique • 57 600 bauds")
                : UiText.F("{0} • Firmware {1} • Puissance {2} dBm • Adresse 0x{3:X2}", _connectedPort, _connectedInfo.Firmware, _connectedInfo.PowerDbm, _connectedInfo.Address);
            // The PC and TID cells are rewritten because UiText.MemoryValue output can depend on
            // the language.
            foreach (var pair in _history)
            {
                DataGridViewRow row;
                if (_rows.TryGetValue(pair.Key, out row))
                {
                    row.Cells["PC"].Value = UiText.MemoryValue(pair.Value.Pc);
                    row.Cells["TID"].Value = UiText.MemoryValue(pair.Value.Tid);
                }
            }
            UpdateCatalogHint();
            UpdateDetectionState();
            // SetBusy is called with the current flag only to refresh the status badge text in the
            // new language.
            SetBusy(_busy, null);
        }

        private static Image LoadLogo()
        {
            var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Peldevik.RfidProgrammer.Assets.PeldevikLogo.png");
            // Image.FromStream needs the stream to stay open for the image's lifetime, so it is
            // not disposed here. A missing resource gives no logo.
            return stream == null ? null : Image.FromStream(stream);
        }

        private static Icon LoadAppIcon()
        {
            using (var stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("Peldevik.RfidProgrammer.Assets.ShieldRadioGold.ico"))
                return stream == null ? null : new Icon(stream);
        }

        /// <summary>
        /// If loading fails, the entries list becomes empty. Catalog lookups then find nothing, and
        /// only codec-valid EPCs or race numbers can be written until a reload succeeds.
        /// </summary>
        private void ReloadCatalog(bool announceErrors)
        {
            try
            {
                _catalogEntries = _catalogService.Load();
                // Several references can share one number, so the distinct number count can be
                // smaller than the entry count.
                int numbers = _catalogEntries.Select(item => item.Number).Distinct().Count();
                Log(UiText.F("Catalogue EPC chargé : {0} numéros, {1} références actives.", numbers, _catalogEntries.Count));
                UpdateCatalogHint();
            }
            catch (Exception ex)
            {
                _catalogEntries = new List<EpcCatalogEntry>();
                Log(UiText.F("ERREUR CATALOGUE : {0}", ex.Message));
                UpdateCatalogHint();
                if (announceErrors)
                    MessageBox.Show(ex.Message, UiText.T("Catalogue indisponible"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        private void OpenCatalog()
        {
            using (var dialog = new CatalogDialog(_catalogService))
            {
                // The catalog is reloaded on both paths, so _catalogEntries reflects the service's
                // state after the dialog closes. It is reloaded before _newEpc changes, so the
                // hint triggered by TextChanged looks up the fresh list.
                if (dialog.ShowDialog(this) != DialogResult.OK || dialog.SelectedEntry == null)
                {
                    ReloadCatalog(false);
                    return;
                }
                ReloadCatalog(false);
                _newEpc.Text = dialog.SelectedEntry.Epc;
                Log(UiText.F("Catalogue : n° {0} sélectionné — {1}.", dialog.SelectedEntry.Number, dialog.SelectedEntry.Epc));
            }
        }

        private void OpenZebraPrinter()
        {
            string selectedEpc;
            int expectedNumber;
            string validationError;
            // Input that does not resolve still opens the printer dialog. It then gets the
            // normalized raw text and number -1, which becomes an empty label number.
            if (!TryResolveRequestedEpc(out selectedEpc, out expectedNumber, out validationError))
            {
                selectedEpc = NormalizeHex(_newEpc == null ? string.Empty : _newEpc.Text);
                expectedNumber = -1;
            }

            EpcCatalogEntry entry = FindCatalogEntry(selectedEpc);
            // A catalog entry's number takes precedence over the number from the resolver.
            int labelNumber = entry != null ? entry.Number : expectedNumber;
            string labelNumberText = labelNumber < 0 ? string.Empty : labelNumber.ToString(System.Globalization.CultureInfo.InvariantCulture);

            using (var printer = new ZebraPrinterDialog(selectedEpc, labelNumberText))
                printer.ShowDialog(this);
        }

        private EpcCatalogEntry FindCatalogEntry(string epc)
        {
            string normalized = NormalizeHex(epc);
            return _catalogEntries.FirstOrDefault(item => string.Equals(item.Epc, normalized, StringComparison.OrdinalIgnoreCase));
        }

        private void UpdateCatalogHint()
        {
            // This can be called before the hint label exists, for example while the programming
            // card is being built.
            if (_catalogHint == null) return;
            string input = _newEpc == null ? string.Empty : (_newEpc.Text ?? string.Empty).Trim();
            string resolved, validationError;
            int resolvedNumber;
            // The green "generated" hint is shown only for digit input that the write path would
            // also accept, so the hint and TryResolveRequestedEpc agree. For example, "42" shows
            // number 42 with PC 3000.
            if (TryResolveRequestedEpc(out resolved, out resolvedNumber, out validationError) && input.Length < 24 && Regex.IsMatch(input, @"\A[0-9]+\z"))
            {
                _catalogHint.Text = UiText.F("Généré pour le n° {0} • EPC {1} • PC {2}", resolvedNumber, resolved, "3000");
                _catalogHint.ForeColor = UiTheme.Green;
                return;
            }
            string normalized = NormalizeHex(input);
            EpcCatalogEntry entry = FindCatalogEntry(normalized);
            if (entry == null)
            {
                int generatedNumber;
                // A 24-hex-digit EPC that is not in the catalog but decodes with the codec is
                // reported with its decoded number, in the same green as a number entry.
                if (ChronelecEpcCodec.TryDecode(normalized, out generatedNumber))
                {
                    _catalogHint.Text = UiText.F("EPC CHRONELEC généré • numéro décodé : {0} • PC {1}", generatedNumber, "3000");
                    _catalogHint.ForeColor = UiTheme.Green;
                    return;
                }
                // An empty field shows the neutral prompt in muted colour. Any other input that
                // did not match above is shown in red with the resolver's own message, or with a
                // generic blocked message if the resolver gave none.
                _catalogHint.Text = normalized.Length == 0
                    ? UiText.T("Saisissez un numéro pour générer son EPC, ou choisissez une référence du catalogue.")
                    : (validationError.Length == 0 ? UiText.T("BLOQUÉ : EPC non confirmé compatible CHRONELEC.") : validationError);
                _catalogHint.ForeColor = normalized.Length == 0 ? UiTheme.Muted : UiTheme.Red;
                return;
            }
            _catalogHint.Text = UiText.F("Catalogue : n° {0} • {1}{2}", entry.Number, UiText.CatalogValue(entry.Status), entry.Recommended ? " • " + UiText.T("recommandé") : string.Empty);
            // Only the status "Clone validé" is shown in green. Every other catalog status uses
            // amber, even though those EPCs are still writable.
            _catalogHint.ForeColor = string.Equals(entry.Status, "Clone validé", StringComparison.OrdinalIgnoreCase)
                ? UiTheme.Green
                : Color.FromArgb(235, 198, 121);
        }

        private void RefreshPorts()
        {
            string current = Convert.ToString(_ports.SelectedItem);
            // Ports are sorted by their numeric part, so COM10 follows COM9. A name without digits
            // gets int.MaxValue and sorts last.
            string[] detected = SerialPort.GetPortNames().OrderBy(PortNumber).ToArray();
            _ports.Items.Clear();
            _ports.Items.AddRange(detected);
            // The previous choice is kept if it still exists. Otherwise COM6 is preferred, then
            // the first port.
            if (!string.IsNullOrEmpty(current) && _ports.Items.Contains(current)) _ports.SelectedItem = current;
            else if (_ports.Items.Contains("COM6")) _ports.SelectedItem = "COM6";
            else if (_ports.Items.Count > 0) _ports.SelectedIndex = 0;
            Log(detected.Length == 0 ? UiText.T("Aucun port série détecté.") : UiText.F("Ports détectés : {0}", string.Join(", ", detected)));
        }

        private static int PortNumber(string port)
        {
            int value;
            // "COM12" gives 12. An empty or null name gives int.MaxValue.
            return int.TryParse(Regex.Replace(port ?? string.Empty, "[^0-9]", string.Empty), out value) ? value : int.MaxValue;
        }

        /// <summary>
        /// Connect runs on the thread pool so the form keeps repainting during port probing. The
        /// connection fields are set only after it succeeds.
        /// </summary>
        private async Task ConnectAsync()
        {
            if (_busy) return;
            string selected = Convert.ToString(_ports.SelectedItem);
            if (string.IsNullOrEmpty(selected))
            {
                MessageBox.Show(UiText.T("Branchez le lecteur puis cliquez sur Actualiser."), UiText.T("Lecteur absent"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                return;
            }
            SetBusy(true, UiText.T("Connexion…"));
            try
            {
                ReaderInformation info = await Task.Run(() => _reader.Connect(selected));
                _connectedInfo = info;
                _connectedPort = selected;
                SetConnected(true);
                _readerInfo.Text = UiText.F("{0} • Firmware {1} • Puissance {2} dBm • Adresse 0x{3:X2}", selected, info.Firmware, info.PowerDbm, info.Address);
                Log(UiText.F("Connexion établie sur {0} — firmware {1}, puissance {2} dBm.", selected, info.Firmware, info.PowerDbm));
                // ScanAsync returns at once while busy, so the connection's busy state ends first.
                SetBusy(false, null);
                await ScanAsync(false);
            }
            catch (Exception ex)
            {
                SetConnected(false);
                Log(UiText.F("ERREUR : {0}", ex.Message));
                MessageBox.Show(ex.Message, UiText.T("Connexion impossible"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally { SetBusy(false, null); }
        }

        /// <summary>
        /// The timer is stopped and continuous mode cleared before the reader is closed, so no tick
        /// starts an inventory on a closing port. Clearing _lastDetected disables writing.
        /// </summary>
        private void Disconnect()
        {
            _scanTimer.Stop();
            _continuous = false;
            _continuousButton.Text = UiText.T("Lecture continue");
            _continuousButton.BackColor = UiTheme.SurfaceRaised;
            _reader.Disconnect();
            _connectedInfo = null;
            _connectedPort = null;
            _lastDetected = new List<string>();
            _readerInfo.Text = UiText.T("Détection automatique • 57 600 bauds");
            SetConnected(false);
            UpdateDetectionState();
            Log(UiText.T("Lecteur déconnecté."));
        }

        private async Task ScanAsync(bool announceErrors)
        {
            // This guard lets timer ticks, the scan button and the post-connect scan share one
            // entry point without running two inventories at once.
            if (_busy || !_reader.IsConnected) return;
            SetBusy(true, UiText.T("Lecture…"));
            try
            {
                InventoryResult result = await Task.Run(() => _reader.Inventory(announceErrors));
                ApplyInventory(result.Tags);
            }
            catch (Exception ex)
            {
                Log(UiText.F("ERREUR LECTURE : {0}", ex.Message));
                if (announceErrors) MessageBox.Show(ex.Message, UiText.T("Lecture impossible"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
            finally { SetBusy(false, null); }
        }

        /// <summary>
        /// _lastDetected is replaced by the latest pass only, and it decides whether writing is
        /// allowed. _history and the grid keep growing across passes until cleared.
        /// </summary>
        private void ApplyInventory(IReadOnlyList<TagRead> tags)
        {
            _lastDetected = tags.Select(tag => tag.Epc).ToList();
            DateTime now = DateTime.Now;
            foreach (TagRead tag in tags)
            {
                string epc = tag.Epc;
                TagHistory history;
                // A newly seen EPC gets a row with 0 reads. The shared update below then raises it
                // to 1, so the first and later sightings follow the same path.
                if (!_history.TryGetValue(epc, out history))
                {
                    history = new TagHistory
                    {
                        Epc = epc,
                        Pc = tag.Pc,
                        Tid = tag.Tid,
                        Reads = 0,
                        FirstSeen = now,
                        LastSeen = now
                    };
                    _history[epc] = history;
                    int index = _grid.Rows.Add(epc, UiText.MemoryValue(tag.Pc), UiText.MemoryValue(tag.Tid), 0, now.ToString("HH:mm:ss.fff"));
                    // The row is kept by EPC so later passes update it directly. _rows must stay
                    // in step with _history and the grid, which is why ClearHistory empties all
                    // three.
                    _rows[epc] = _grid.Rows[index];
                    Log(UiText.F("Puce détectée : {0} • PC {1} • TID {2}", epc, UiText.MemoryValue(tag.Pc), UiText.MemoryValue(tag.Tid)));
                }
                history.Reads++;
                history.Pc = tag.Pc;
                history.Tid = tag.Tid;
                history.LastSeen = now;
                DataGridViewRow row = _rows[epc];
                row.Cells["PC"].Value = UiText.MemoryValue(tag.Pc);
                row.Cells["TID"].Value = UiText.MemoryValue(tag.Tid);
                row.Cells["Reads"].Value = history.Reads;
                row.Cells["Last"].Value = now.ToString("HH:mm:ss.fff");
            }
            _copyAllButton.Enabled = _grid.Rows.Count > 0;
            UpdateDetectionState();
        }

        /// <summary>
        /// Copies the rows in grid order as tab-separated text. The header line uses the visible
        /// columns in display order, so the text pastes into a spreadsheet as columns.
        /// </summary>
        private void CopyGrid(bool allRows)
        {
            List<DataGridViewRow> rows = _grid.Rows.Cast<DataGridViewRow>().Where(row => allRows || row.Selected).ToList();
            if (rows.Count == 0) return;
            List<DataGridViewColumn> columns = _grid.Columns.Cast<DataGridViewColumn>().Where(column => column.Visible).OrderBy(column => column.DisplayIndex).ToList();
            var text = new StringBuilder();
            text.AppendLine(string.Join("\t", columns.Select(column => column.HeaderText)));
            foreach (DataGridViewRow row in rows) text.AppendLine(string.Join("\t", columns.Select(column => Convert.ToString(row.Cells[column.Index].Value) ?? string.Empty)));
            try
            {
                // The clipboard can be held by another process, in which case SetText throws. The
                // error is shown and not logged.
                Clipboard.SetText(text.ToString());
                Log(UiText.F("{0} ligne(s) copiée(s) avec EPC, PC et TID.", rows.Count));
            }
            catch (Exception ex)
            {
                MessageBox.Show(UiText.F("Copie impossible : {0}", ex.Message), UiText.T("Presse-papiers indisponible"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// Writing is allowed only when exactly one tag answered. In every other state the
        /// detected-EPC box is emptied, so a stale EPC is never shown next to a blocked write.
        /// </summary>
        private void UpdateDetectionState()
        {
            if (!_reader.IsConnected)
            {
                _scanSummary.Text = UiText.T("Lecteur déconnecté");
                _selectionState.Text = UiText.T("Connectez le lecteur pour commencer.");
                _selectionState.ForeColor = UiTheme.Muted;
                _currentEpc.Text = string.Empty;
            }
            else if (_lastDetected.Count == 0)
            {
                _scanSummary.Text = UiText.T("0 puce détectée");
                _selectionState.Text = UiText.T("Aucune puce détectée. Posez une seule puce sur le lecteur.");
                _selectionState.ForeColor = UiTheme.Muted;
                _currentEpc.Text = string.Empty;
            }
            else if (_lastDetected.Count == 1)
            {
                _scanSummary.Text = UiText.T("1 puce détectée • prête pour test");
                _selectionState.Text = UiText.T("●  Une seule puce détectée — programmation autorisée");
                _selectionState.ForeColor = UiTheme.Green;
                _currentEpc.Text = _lastDetected[0];
            }
            else
            {
                _scanSummary.Text = UiText.F("{0} puces détectées", _lastDetected.Count);
                _selectionState.Text = UiText.T("●  Plusieurs puces détectées — programmation bloquée");
                _selectionState.ForeColor = UiTheme.Red;
                _currentEpc.Text = string.Empty;
            }
            ValidateWriteState();
        }

        private void ToggleContinuous()
        {
            if (!_reader.IsConnected) return;
            _continuous = !_continuous;
            _continuousButton.Text = UiText.T(_continuous ? "Arrêter la lecture" : "Lecture continue");
            _continuousButton.BackColor = _continuous ? Color.FromArgb(66, 52, 27) : UiTheme.SurfaceRaised;
            if (_continuous) _scanTimer.Start(); else _scanTimer.Stop();
            Log(UiText.T(_continuous ? "Lecture continue démarrée." : "Lecture continue arrêtée."));
        }

        /// <summary>
        /// Programs exactly one tag, in this order: check the inputs, stop the scan timer, take a
        /// fresh inventory, require a single responding tag, ask for confirmation, write, then read
        /// back. Every early return and every exception still passes through the finally block,
        /// which clears the busy state and restarts the timer only if continuous reading is on.
        /// </summary>
        private async Task WriteAsync()
        {
            if (_busy || !_reader.IsConnected) return;
            string newEpc;
            string password;
            string validationError;
            if (!TryValidateInputs(out newEpc, out password, out validationError))
            {
                MessageBox.Show(validationError, UiText.T("EPC invalide"), MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            // The timer is stopped before the busy flag is set so no scheduled inventory can run
            // between the safety check and the write. It is restarted in the finally block.
            _scanTimer.Stop();
            SetBusy(true, UiText.T("Contrôle de sécurité…"));
            try
            {
                // A new inventory is taken instead of trusting _lastDetected, which may date from
                // a scan several seconds old. The write only goes ahead if exactly one EPC answers
                // now.
                InventoryResult inventory = await Task.Run(() => _reader.Inventory(false));
                ApplyInventory(inventory.Tags);
                if (inventory.Epcs.Count != 1)
                {
                    throw new InvalidOperationException(
                        (inventory.Epcs.Count == 0
                            ? UiText.T("Aucune puce ne répond.")
                            : UiText.F("{0} puces répondent.", inventory.Epcs.Count)) + " " + UiText.T("L’écriture est annulée."));
                }
                string currentEpc = inventory.Epcs[0];
                // Writing the same EPC again is refused before the confirmation dialog. Nothing is
                // sent to the tag in that case.
                if (string.Equals(currentEpc, newEpc, StringComparison.OrdinalIgnoreCase))
                {
                    MessageBox.Show(UiText.T("Le nouvel EPC est identique à l’EPC actuel."), UiText.T("Aucune modification"), MessageBoxButtons.OK, MessageBoxIcon.Information);
                    return;
                }
                EpcCatalogEntry catalogEntry = FindCatalogEntry(newEpc);
                int generatedNumber;
                bool generated = ChronelecEpcCodec.TryDecode(newEpc, out generatedNumber);
                string expectedInfo = catalogEntry != null
                    ? "\n\n" + UiText.F("Numéro attendu : {0}", catalogEntry.Number) + "\n" + UiText.F("Statut : {0}", UiText.CatalogValue(catalogEntry.Status))
                    : (generated ? "\n\n" + UiText.F("Numéro attendu : {0}", generatedNumber) + "\n" + UiText.T("Statut : généré par le codec CHRONELEC intégré") : "\n\n" + UiText.T("ATTENTION : cet EPC est absent du catalogue confirmé."));
                DialogResult confirmation = MessageBox.Show(
                    UiText.F("Vous allez modifier une seule puce.\n\nEPC actuel :\n{0}\n\nNouvel EPC :\n{1}{2}\n\nConfirmer l’écriture ?", currentEpc, newEpc, expectedInfo),
                    UiText.T("Confirmer la programmation"), MessageBoxButtons.YesNo, MessageBoxIcon.Warning, MessageBoxDefaultButton.Button2);
                if (confirmation != DialogResult.Yes)
                {
                    Log(UiText.T("Programmation annulée par l’utilisateur."));
                    return;
                }
                Log(UiText.F("Programmation : {0} → {1}{2}", currentEpc, newEpc, catalogEntry != null ? " (" + UiText.F("Numéro attendu : {0}", catalogEntry.Number) + ", " + UiText.CatalogValue(catalogEntry.Status) + ")" : (generated ? " (" + UiText.F("Numéro attendu : {0}", generatedNumber) + ", " + UiText.T("généré") + ")" : "")));
                await Task.Run(() => _reader.WriteEpc(password, newEpc));

                bool verified = false;
                InventoryResult after = null;
                // The read-back tries up to 4 times, with 180 ms between tries, so it waits at
                // least 720 ms plus four inventory times before giving up. It stops at the first
                // pass that sees the new EPC.
                for (int attempt = 0; attempt < 4; attempt++)
                {
                    await Task.Delay(180);
                    after = await Task.Run(() => _reader.Inventory(false));
                    if (after.Epcs.Any(value => string.Equals(value, newEpc, StringComparison.OrdinalIgnoreCase)))
                    {
                        verified = true;
                        break;
                    }
                }
                // The grid is updated from the last inventory even when verification failed, so
                // the operator can see what the tag now reports.
                if (after != null) ApplyInventory(after.Tags);
                if (!verified)
                    throw new InvalidOperationException(UiText.T("Le lecteur a accepté l’écriture, mais la relecture du nouvel EPC n’a pas pu être confirmée. Ne retirez pas la puce et relancez une lecture."));

                TagRead writtenTag = after == null ? null : after.Tags.FirstOrDefault(tag => string.Equals(tag.Epc, newEpc, StringComparison.OrdinalIgnoreCase));
                // The PC check is skipped when the PC is blank or "INDISP."; any other value must
                // be "3000". An EPC that reads back correctly with a different PC still counts as
                // a failure.
                if (writtenTag != null && !string.IsNullOrWhiteSpace(writtenTag.Pc) && !string.Equals(writtenTag.Pc, "INDISP.", StringComparison.OrdinalIgnoreCase) && !string.Equals(writtenTag.Pc, "3000", StringComparison.OrdinalIgnoreCase))
                    throw new InvalidOperationException(UiText.F("L’EPC a été relu, mais son mot PC est {0} au lieu de {1}.", writtenTag.Pc, "3000"));

                Log(UiText.F("SUCCÈS : nouvel EPC relu et vérifié — {0}", newEpc));
                System.Media.SystemSounds.Asterisk.Play();
                MessageBox.Show(UiText.F("Programmation réussie.\n\nLe nouvel EPC a été relu et vérifié :\n{0}{1}",
                    newEpc, catalogEntry != null ? "\n\n" + UiText.F("Numéro attendu : {0}", catalogEntry.Number) + "\n" + UiText.CatalogValue(catalogEntry.Status) : (generated ? "\n\n" + UiText.F("Numéro attendu : {0}", generatedNumber) + "\n" + UiText.T("Généré par le codec CHRONELEC intégré") : "")),
                    UiText.T("Puce programmée"), MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Log(UiText.F("ERREUR PROGRAMMATION : {0}", ex.Message));
                MessageBox.Show(ex.Message, UiText.T("Programmation non confirmée"), MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
            finally
            {
                SetBusy(false, null);
                if (_continuous) _scanTimer.Start();
            }
        }

        /// <summary>
        /// password always receives its normalized value, even when EPC resolution fails and the
        /// method returns early. On that early return, error holds the EPC message.
        /// </summary>
        private bool TryValidateInputs(out string epc, out string password, out string error)
        {
            password = NormalizeHex(_password.Text);
            int requestedNumber;
            if (!TryResolveRequestedEpc(out epc, out requestedNumber, out error))
                return false;
            // error is empty at this point because the EPC resolved, so only the password check
            // can set it.
            if (!IsHex(password) || password.Length != 8)
                error = UiText.T("Le mot de passe d’accès doit contenir exactement 8 caractères hexadécimaux.");
            return error.Length == 0;
        }

        /// <summary>
        /// Turns the new-EPC field into a 24-hex-digit EPC. Pure digits of fewer than 24 characters
        /// are treated as a race number. Any other input must already be 24 hex digits and either
        /// appear in the catalog or decode with the codec. expectedNumber is -1 whenever no number
        /// applies.
        /// </summary>
        private bool TryResolveRequestedEpc(out string epc, out int expectedNumber, out string error)
        {
            string raw = _newEpc == null ? string.Empty : (_newEpc.Text ?? string.Empty).Trim();
            epc = string.Empty;
            expectedNumber = -1;
            error = string.Empty;
            // Because of the length limit, a 24-digit all-decimal string is taken as an EPC and
            // not as a number. "42" becomes number 42, but "000000000000000000000042" goes down
            // the hex path.
            if (raw.Length < 24 && Regex.IsMatch(raw, @"\A[0-9]+\z"))
            {
                int number;
                // NumberStyles.None rejects signs, spaces and separators. A digit string too long
                // for int, such as "99999999999", fails the parse and gets the same range message
                // as 0 or 16384.
                if (!int.TryParse(raw, System.Globalization.NumberStyles.None, System.Globalization.CultureInfo.InvariantCulture, out number)
                    || number < ChronelecEpcCodec.MinNumber || number > ChronelecEpcCodec.MaxNumber)
                {
                    error = UiText.F("Le numéro CHRONELEC doit être compris entre {0} et {1}.", ChronelecEpcCodec.MinNumber, ChronelecEpcCodec.MaxNumber);
                    return false;
                }
                epc = ChronelecEpcCodec.Generate(number, 0);
                expectedNumber = number;
                return true;
            }
            // The catalog is checked before the codec, so a catalog entry's number wins even when
            // the codec could also decode the EPC.
            epc = NormalizeHex(raw);
            if (!IsHex(epc) || epc.Length == 0) error = UiText.T("Le nouvel EPC doit contenir uniquement des caractères hexadécimaux (0–9, A–F).");
            else if (epc.Length != 24) error = UiText.T("L’EPC CHRONELEC doit contenir exactement 24 caractères hexadécimaux.");
            else
            {
                EpcCatalogEntry entry = FindCatalogEntry(epc);
                if (entry != null)
                    expectedNumber = entry.Number;
                else if (!ChronelecEpcCodec.TryDecode(epc, out expectedNumber))
                    error = UiText.T("EPC refusé : il n’est ni confirmé dans le catalogue, ni valide selon le codec CHRONELEC intégré.");
            }
            return error.Length == 0;
        }

        private void ValidateWriteState()
        {
            string epc, password, error;
            // This runs from many handlers, including every keystroke in the EPC and password
            // fields. The button is enabled only when connected, not busy, exactly one tag was
            // seen in the last inventory, and both inputs are valid.
            _writeButton.Enabled = _reader.IsConnected && !_busy && _lastDetected.Count == 1 && TryValidateInputs(out epc, out password, out error);
        }

        private static string NormalizeHex(string value)
        {
            // Removes whitespace and hyphens and converts to upper case, so "e2-00 1a" becomes
            // "E2001A".
            return Regex.Replace(value ?? string.Empty, "[\\s-]", string.Empty).ToUpperInvariant();
        }

        private static bool IsHex(string value)
        {
            // Only upper-case hex passes and an empty string fails, so values should be normalized
            // first.
            return Regex.IsMatch(value ?? string.Empty, "\\A[0-9A-F]+\\z");
        }

        /// <summary>
        /// Only the displayed history is cleared. _lastDetected is kept, so whether writing is
        /// allowed does not change.
        /// </summary>
        private void ClearHistory()
        {
            _history.Clear();
            _rows.Clear();
            _grid.Rows.Clear();
            _copySelectedButton.Enabled = false;
            _copyAllButton.Enabled = false;
            Log(UiText.T("Historique effacé."));
        }

        private void SetConnected(bool connected)
        {
            _statusBadge.Text = "●  " + UiText.T(connected ? "CONNECTÉ" : "DÉCONNECTÉ");
            _statusBadge.ForeColor = connected ? UiTheme.Green : UiTheme.Muted;
            _connectButton.Text = UiText.T(connected ? "Déconnecter" : "Connecter");
            // The port cannot be changed while connected.
            _ports.Enabled = !connected;
            _scanButton.Enabled = connected;
            _continuousButton.Enabled = connected;
            ValidateWriteState();
        }

        private void SetBusy(bool busy, string message)
        {
            _busy = busy;
            UseWaitCursor = busy;
            // While busy, the badge shows the operation message in upper case. Otherwise it shows
            // the connection state.
            if (busy && !string.IsNullOrEmpty(message))
                _statusBadge.Text = "●  " + message.ToUpperInvariant();
            else if (_reader.IsConnected)
                _statusBadge.Text = "●  " + UiText.T("CONNECTÉ");
            else
                _statusBadge.Text = "●  " + UiText.T("DÉCONNECTÉ");
            ValidateWriteState();
        }

        private void Log(string message)
        {
            // Messages logged before the log box exists are dropped.
            if (_log == null) return;
            // Each line starts with a millisecond timestamp, and the view scrolls to the newest
            // entry.
            _log.AppendText(DateTime.Now.ToString("HH:mm:ss.fff") + "  " + message + Environment.NewLine);
            _log.SelectionStart = _log.TextLength;
            _log.ScrollToCaret();
        }
    }
}
