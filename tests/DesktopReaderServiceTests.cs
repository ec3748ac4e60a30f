using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Threading;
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
