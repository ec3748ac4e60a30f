using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Peldevik.RfidProgrammer.Services;
using Xunit;

namespace Peldevik.RfidProgrammer.Tests
{
    public class ZebraRfidPrinterServiceTests
    {
        private const string Epc = "3034257BF7194E4000000012";

        [Fact]
        public async Task TestConnectionReportsIdentityTagTypeAndStatus()
        {
            // Each test starts its own PrinterStandIn process on its own port, so label numbering
            // starts at 1 every time.
            using (var printer = new StandIn())
            {
                var info = await printer.Service.TestConnectionAsync(CancellationToken.None);
                Assert.Equal("ZT411R-203dpi STAND-IN,V92.21.17Z,8,8176KB", info.Identity);
                Assert.Equal("gen2", info.TagType);
                Assert.Equal("RFID OK", info.RfidStatus);
            }
        }

        [Fact]
        public async Task CalibrateReturnsTheCalibratedSettings()
        {
            using (var printer = new StandIn())
            {
                var result = await printer.Service.CalibrateAsync(CancellationToken.None);
                // Order of the fields: position, antenna, read power, write power, then status.
                Assert.Equal(new[] { "F12", "A3", "18", "22", "RFID OK" }, new[] { result.ProgramPosition, result.Antenna, result.ReadPower, result.WritePower, result.RfidStatus });
            }
        }

        [Fact]
        public async Task EncodeVerifyAndPrintWritesTheEpcAndPrintsTheLabel()
        {
            using (var printer = new StandIn())
            {
                var result = await printer.Service.EncodeVerifyAndPrintAsync(Request(), CancellationToken.None);
                Assert.True(result.Success);
                Assert.Equal(Epc, result.Epc);
                Assert.Equal("E28011912000700000000001", result.Tid);
                string label = printer.NextLine();
                // 97 × 27 mm at the 8 dots/mm reported by ~HI; the barcode falls back to the number.
                Assert.StartsWith("LABEL 1 TAG EPC=" + Epc + " ", label);
                Assert.Contains(" TEXTS=1234|www.shop.example BARCODE=1234 GRAPHIC=", label);
                // 97 × 8 = 776 and 27 × 8 = 216 dots.
                Assert.Matches(@" GRAPHIC=[1-9]\d*x[1-9]\d* SIZE=776x216$", label);
            }
        }

        [Fact]
        public async Task ChosenLogoIsPrintedInPlaceOfTheDefault()
        {
            string logo = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".png");
            using (var bitmap = new System.Drawing.Bitmap(200, 60)) bitmap.Save(logo, System.Drawing.Imaging.ImageFormat.Png);
            using (var printer = new StandIn())
            {
                var request = Request();
                request.CustomLogoPath = logo;
                await printer.Service.EncodeVerifyAndPrintAsync(request, CancellationToken.None);
                // Fitted to the same area as the 330 × 50 default (360 × 53), with its own proportions.
                Assert.Contains(" GRAPHIC=288x86 ", printer.NextLine());
            }
            File.Delete(logo);
        }

        [Fact]
        public async Task VoidLabelFailsWithItsRfidStatus()
        {
            // "1" marks label position 1 as void, so the first encode finds no tag.
            using (var printer = new StandIn("1"))
            {
                var result = await printer.Service.EncodeVerifyAndPrintAsync(Request(), CancellationToken.None);
                Assert.False(result.Success);
                Assert.Equal("NO TAG FOUND", result.RfidStatus);
                Assert.StartsWith("LABEL 1 VOID ", printer.NextLine());
            }
        }

        [Fact]
        public async Task ReadAndAdvanceReadsEachLabelInTurnWithoutWriting()
        {
            using (var printer = new StandIn())
            {
                // Reading writes nothing. Each call consumes one label, so the two reads come from
                // labels 1 and 2 with distinct EPCs and TIDs.
                var first = await printer.Service.ReadAndAdvanceAsync(CancellationToken.None);
                var second = await printer.Service.ReadAndAdvanceAsync(CancellationToken.None);
                Assert.True(first.Success && second.Success);
                Assert.Equal("E20000000000000000000001", first.Epc);
                Assert.Equal("E20000000000000000000002", second.Epc);
                Assert.NotEqual(first.Tid, second.Tid);
                Assert.StartsWith("LABEL 1 TAG ", printer.NextLine());
                Assert.StartsWith("LABEL 2 TAG ", printer.NextLine());
            }
        }

        [Fact]
        public async Task NoPrinterListeningEndsInAnException()
        {
            // FreePort has already released its port, so nothing answers there and the connect
            // attempt ends in an IOException naming host and port.
            var service = new ZebraRfidPrinterService("127.0.0.1", StandIn.FreePort());
            var error = await Assert.ThrowsAsync<IOException>(() => service.TestConnectionAsync(CancellationToken.None));
            Assert.StartsWith("Communication impossible avec l’imprimante 127.0.0.1:", error.Message);
        }

        private static ZebraPrintRequest Request()
        {
            return new ZebraPrintRequest { Epc = Epc, DisplayNumber = "1234", FooterText = "www.shop.example", WidthMillimeters = 97, HeightMillimeters = 27 };
        }

        /// <summary>PrinterStandIn.exe from beside the test assembly, on a free loopback port.</summary>
        private sealed class StandIn : IDisposable
        {
            private readonly Process _process;
            private readonly BlockingCollection<string> _lines = new BlockingCollection<string>();

            public StandIn(string voidPositions = "")
            {
                int port = FreePort();
                // PrinterStandIn.exe has to be present in the test output folder.
                string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "PrinterStandIn.exe");
                // Under Mono the .exe is launched through mono with its path as the first
                // argument; elsewhere it runs directly. The remaining arguments are the port and
                // then the void positions.
                bool mono = Type.GetType("Mono.Runtime") != null;
                _process = new Process
                {
                    StartInfo = new ProcessStartInfo(mono ? "mono" : exe, (mono ? "\"" + exe + "\" " : string.Empty) + port + " " + voidPositions)
                    {
                        UseShellExecute = false,
                        RedirectStandardOutput = true
                    }
                };
                // A null Data marks the end of output and is not queued.
                _process.OutputDataReceived += (sender, args) => { if (args.Data != null) _lines.Add(args.Data); };
                _process.Start();
                // Asynchronous reading can only begin after Start.
                _process.BeginOutputReadLine();
                Assert.StartsWith("LISTENING", NextLine());
                Service = new ZebraRfidPrinterService("127.0.0.1", port);
            }

            public ZebraRfidPrinterService Service { get; private set; }

            public static int FreePort()
            {
                // Port 0 lets the system pick an unused port. The listener is stopped so the
                // caller can bind it.
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                int port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
                return port;
            }

            public void Dispose()
            {
                // Kill throws on a process that has already exited, hence the check.
                if (!_process.HasExited) _process.Kill();
                _process.Dispose();
            }

            public string NextLine()
            {
                string line;
                Assert.True(_lines.TryTake(out line, TimeSpan.FromSeconds(15)), "The printer stand-in wrote nothing.");
                return line;
            }
        }
    }
}
