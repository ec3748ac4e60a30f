using System;
using Xunit;

namespace Peldevik.RfidProgrammer.Tests
{
    public class UpdateCheckerTests
    {
        private static string Manifest(string version, string installer)
        {
            // Values are inserted unescaped, so they must not contain quotes or backslashes.
            return "{\"programmer\":{\"version\":\"" + version + "\",\"installer\":\"" + installer + "\"}}";
        }

        [Fact]
        public void NewerVersionOffersItsInstaller()
        {
            Uri download = UpdateChecker.NewerDownload(Manifest("1.2.0", "downloads/PELDEVIK-RFID-Programmer-1.2.0.msi"), new Version(1, 0, 0, 0));
            // The installer path is resolved against the update site's base address.
            Assert.Equal("https://updates.example/remote-timing/downloads/PELDEVIK-RFID-Programmer-1.2.0.msi", download.AbsoluteUri);
        }

        [Fact]
        public void SameVersionOffersNothing()
        {
            // An equal version, written with or without the fourth part, offers no download.
            Assert.Null(UpdateChecker.NewerDownload(Manifest("1.0.0.0", "downloads/PELDEVIK-RFID-Programmer-1.0.0.msi"), new Version(1, 0, 0, 0)));
        }

        /// <summary>
        /// Refused: no programmer entry, no installer, an installer named for another version, and
        /// a path that climbs out of the download folder.
        /// </summary>
        [Theory]
        [InlineData("{}")]
        [InlineData("{\"programmer\":{\"version\":\"2.0.0\"}}")]
        [InlineData("{\"programmer\":{\"version\":\"2.0.0\",\"installer\":\"downloads/PELDEVIK-RFID-Programmer-1.9.0.msi\"}}")]
        [InlineData("{\"programmer\":{\"version\":\"2.0.0\",\"installer\":\"../../evil/PELDEVIK-RFID-Programmer-2.0.0.msi\"}}")]
        public void BadManifestsAreRefused(string manifest)
        {
            Assert.Throws<InvalidOperationException>(() => UpdateChecker.NewerDownload(manifest, new Version(1, 0, 0, 0)));
        }
    }
}
