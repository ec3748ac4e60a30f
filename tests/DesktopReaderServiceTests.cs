using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Peldevik.RfidProgrammer.Services;
using Xunit;

namespace Peldevik.RfidProgrammer.Tests
{
    /// <summary>
    /// Each test gets its own reader stand-in behind socat, on a pseudo-terminal linked in a fresh
    /// temp folder. Run with LD_PRELOAD=stubs/libptymodem.so, or Mono cannot open the pty.
    /// </summary>
    public sealed class DesktopReaderServiceTests : IDisposable
    {
        private const string Epc = "E2000017221101021890A5C3";
        private const string Tid = "E28011052000740D0A111300";
        private const string Password = "1234ABCD";
        private readonly string _folder = Path.Combine(Path.GetTempPath(), "reader-" + Guid.NewGuid().ToString("N"));
        private readonly List<Process> _processes = new List<Process>();
        private readonly DesktopReaderService _reader = new DesktopReaderService();
        private readonly string _port;

        public DesktopReaderServiceTests()
        {
            Directory.CreateDirectory(_folder);
            PlaceTags(Epc + " " + Tid + " " + Password);
            string standIn = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "ReaderStandIn.exe");
            _port = StartPty("reader", "EXEC:\"mono " + standIn + " " + TagsPath + "\"");
        }

        private string TagsPath { get { return Path.Combine(_folder, "tags.txt"); } }

        [Fact]
        public void ConnectReturnsTheReaderInformation()
        {
            ReaderInformation info = _reader.Connect(_port);

            Assert.True(_reader.IsConnected);
            Assert.Equal("2.5", info.Firmware);
            Assert.Equal(30, info.PowerDbm);
            Assert.Equal(0x01, info.Address);
        }

        [Fact]
        public void InventoryReadsEpcPcAndTid()
        {
            _reader.Connect(_port);

            InventoryResult result = _reader.Inventory(false);

            TagRead tag = Assert.Single(result.Tags);
            Assert.Equal(Epc, tag.Epc);
            Assert.Equal("3000", tag.Pc);
            Assert.Equal(Tid, tag.Tid);
            Assert.Equal(new[] { Epc }, result.Epcs);
        }

        [Fact]
        public void InventoryWithNoTagIsEmpty()
        {
            PlaceTags();
            _reader.Connect(_port);

            InventoryResult result = _reader.Inventory(true);

            Assert.Empty(result.Tags);
            Assert.Empty(result.Epcs);
        }

        [Fact]
        public void WrittenEpcReadsBackWithPc3000()
        {
            // A 128-bit EPC (PC 4000) shows that the write sets the PC to the new length.
            PlaceTags(Epc + "0D0A1113 " + Tid + " " + Password);
            string newEpc = ChronelecEpcCodec.Generate(42, 0);
            _reader.Connect(_port);

            _reader.WriteEpc(Password, newEpc);
            TagRead tag = Assert.Single(_reader.Inventory(false).Tags);

            Assert.Equal(newEpc, tag.Epc);
            Assert.Equal("3000", tag.Pc);
        }

        [Fact]
        public void WriteWithAWrongPasswordThrows()
        {
            _reader.Connect(_port);

            Assert.Throws<IOException>(() => _reader.WriteEpc("00000000", ChronelecEpcCodec.Generate(42, 0)));
        }

        [Fact]
        public void ConnectThrowsWhenNothingAnswers()
        {
            // The other end of this pty is a second pty that nobody reads.
            string silent = StartPty("silent", "PTY,raw,echo=0");

            Assert.Throws<TimeoutException>(() => _reader.Connect(silent));
            Assert.False(_reader.IsConnected);
        }

        [Fact]
        public void MainWindowConnectsReadsCopiesAndClears()
        {
            OnWindowThread(() =>
            {
                using (var form = new MainForm(false))
                {
                    form.Show();
                    var ports = Field<ComboBox>(form, "_ports");
                    ports.Items.Add(_port);
                    ports.SelectedItem = _port;
                    Run(form, "ConnectAsync");

                    Assert.Equal(_port + " • Firmware 2.5 • Puissance 30 dBm • Adresse 0x01", Field<Label>(form, "_readerInfo").Text);
                    Assert.Equal("●  CONNECTÉ", Field<Label>(form, "_statusBadge").Text);
                    // The scan that follows the connection has listed the tag.
                    var grid = Field<DataGridView>(form, "_grid");
                    DataGridViewRow row = Assert.Single(grid.Rows.Cast<DataGridViewRow>());
                    Assert.Equal(new object[] { Epc, "3000", Tid, 1 }, new[] { row.Cells["EPC"].Value, row.Cells["PC"].Value, row.Cells["TID"].Value, row.Cells["Reads"].Value });
                    Assert.Equal(Epc, Field<TextBox>(form, "_currentEpc").Text);

                    Run(form, "CopyGrid", true);
                    Assert.StartsWith("EPC\tPC\tTID\tLECTURES\tDERNIÈRE" + Environment.NewLine + Epc + "\t3000\t" + Tid + "\t1\t", Clipboard.GetText());

                    // "Déconnecter", clicked while a scan runs, leaves the reader connected.
                    Task scan = Start(form, "ScanAsync", false);
                    Field<Button>(form, "_connectButton").PerformClick();
                    Pump(() => scan.IsCompleted);
                    Assert.Equal("●  CONNECTÉ", Field<Label>(form, "_statusBadge").Text);

                    Run(form, "ToggleContinuous");
                    Pump(() => (int)row.Cells["Reads"].Value >= 3);
                    Run(form, "ToggleContinuous");
                    Assert.True((int)row.Cells["Reads"].Value >= 3);

                    Run(form, "ClearHistory");
                    Assert.Equal(0, grid.Rows.Count);
                    Run(form, "Disconnect");
                    Assert.Equal("●  DÉCONNECTÉ", Field<Label>(form, "_statusBadge").Text);
                }
        
            });
        }

        [Fact]
        public void MainWindowAllowsOnlyValidEpcsAndPasswords()
        {
            OnWindowThread(() =>
            {
                using (var form = new MainForm(false))
                {
                    form.Show();
                    Field<ComboBox>(form, "_ports").Items.Add(_port);
                    Field<ComboBox>(form, "_ports").SelectedItem = _port;
                    Run(form, "ConnectAsync");
                    var newEpc = Field<TextBox>(form, "_newEpc");
                    var hint = Field<Label>(form, "_catalogHint");
                    var write = Field<Button>(form, "_writeButton");

                    newEpc.Text = "42";
                    Assert.True(write.Enabled);
                    Assert.Equal("Généré pour le n° 42 • EPC " + ChronelecEpcCodec.Generate(42, 0) + " • PC 3000", hint.Text);
                    Field<TextBox>(form, "_password").Text = "1234";
                    Assert.False(write.Enabled);
                    Field<TextBox>(form, "_password").Text = "0000ABCD";
                    newEpc.Text = ChronelecEpcCodec.Generate(7, 1);
                    Assert.True(write.Enabled);
                    Assert.Equal("EPC CHRONELEC généré • numéro décodé : 7 • PC 3000", hint.Text);

                    newEpc.Text = "16384";
                    Assert.False(write.Enabled);
                    Assert.Equal("Le numéro CHRONELEC doit être compris entre 1 et 16383.", hint.Text);
                    newEpc.Text = Epc;
                    Assert.False(write.Enabled);
                    Assert.Equal("EPC refusé : il n’est ni confirmé dans le catalogue, ni valide selon le codec CHRONELEC intégré.", hint.Text);
                    newEpc.Text = "E200 17";
                    Assert.Equal("L’EPC CHRONELEC doit contenir exactement 24 caractères hexadécimaux.", hint.Text);
                }
        
            });
        }

        /// <summary>
        /// Runs the window on a thread of its own whose awaits come back to it, as in the program;
        /// Pump carries them out there.
        /// </summary>
        private static void OnWindowThread(Action body)
        {
            Exception failure = null;
            var thread = new Thread(() =>
            {
                try
                {
                    WindowsFormsSynchronizationContext.AutoInstall = false;
                    SynchronizationContext.SetSynchronizationContext(new QueueContext());
                    body();
                }
                catch (Exception error) { failure = error; }
            });
            thread.Start();
            thread.Join();
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        private sealed class QueueContext : SynchronizationContext
        {
            public readonly ConcurrentQueue<Action> Posted = new ConcurrentQueue<Action>();

            public override void Post(SendOrPostCallback callback, object state)
            {
                Posted.Enqueue(() => callback(state));
            }
        }

        private static T Field<T>(MainForm form, string name)
        {
            return (T)typeof(MainForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
        }

        /// <summary>
        /// Calls one of the window's private handlers and pumps its messages until the task it
        /// returns, if any, is done: the awaits inside post their continuations to the window.
        /// </summary>
        private static void Run(MainForm form, string method, params object[] args)
        {
            Task task = Start(form, method, args);
            Pump(() => task == null || task.IsCompleted);
            if (task == null) return;
            Assert.True(task.IsCompleted, method + " did not end.");
            task.GetAwaiter().GetResult();
        }

        /// <summary>Calls one of the window's private handlers; null when it returns no task.</summary>
        private static Task Start(MainForm form, string method, params object[] args)
        {
            return typeof(MainForm).GetMethod(method, BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, args) as Task;
        }

        private static void Pump(Func<bool> done)
        {
            var context = (QueueContext)SynchronizationContext.Current;
            for (int wait = 0; wait < 1000 && !done(); wait++)
            {
                Action posted;
                while (context.Posted.TryDequeue(out posted)) posted();
                Application.DoEvents();
                Thread.Sleep(10);
            }
        }

        public void Dispose()
        {
            _reader.Dispose();
            foreach (Process process in _processes)
            {
                process.Kill();
                process.WaitForExit();
                process.Dispose();
            }
            Directory.Delete(_folder, true);
        }

        private void PlaceTags(params string[] lines)
        {
            File.WriteAllLines(TagsPath, lines);
        }

        private string StartPty(string name, string otherEnd)
        {
            string link = Path.Combine(_folder, name);
            var start = new ProcessStartInfo("socat", "PTY,link=" + link + ",raw,echo=0 " + otherEnd) { UseShellExecute = false };
            _processes.Add(Process.Start(start));
            for (int wait = 0; wait < 250 && !File.Exists(link); wait++) Thread.Sleep(20);
            return link;
        }
    }
}
