using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using Xunit;

namespace Peldevik.RfidProgrammer.Tests
{
    public class UiTextTests
    {
        [Fact]
        public void TextsFollowTheLanguage()
        {
            // Language is static, so finally restores French even when an assertion fails.
            try
            {
                UiText.Language = "EN";
                Assert.Equal("Connect", UiText.T("Connecter"));
                Assert.Equal("Ports detected: COM3", UiText.F("Ports détectés : {0}", "COM3"));
                // A blank value shows as N/A, and anything else passes through unchanged.
                Assert.Equal("N/A", UiText.MemoryValue(" "));
                Assert.Equal("3000", UiText.MemoryValue("3000"));
                // The lookup ignores case, and an unknown status like the one below comes back as
                // given.
                Assert.Equal("Validated clone", UiText.CatalogValue("clone validé"));
                UiText.Language = "DE";
                Assert.Equal("Verbinden", UiText.T("Connecter"));
                Assert.Equal("Beobachtete Referenz", UiText.CatalogValue("Référence observée"));
                Assert.Equal("Eigener Status", UiText.CatalogValue("Eigener Status"));
                UiText.Language = "FR";
                Assert.Equal("Connecter", UiText.T("Connecter"));
            }
            finally
            {
                UiText.Language = "FR";
            }
        }

        [Fact]
        public void EveryFrenchTextOfTheCodeIsTranslated()
        {
            // CallerFilePath gives this file's path at build time, so the test needs the source
            // tree with src beside the tests folder.
            string src = Path.Combine(Path.GetDirectoryName(ThisFile()), "..", "src");
            // Captures the first string literal after UiText.T, UiText.F or CardTitle, or the
            // second argument of Register, escaped quotes included.
            var pattern = new Regex(@"(?:UiText\.[TF]|CardTitle|Register\([^,()]+,)\s*\(?""((?:[^""\\]|\\.)*)""");
            var missing = Directory.GetFiles(src, "*.cs", SearchOption.AllDirectories)
                .SelectMany(file => pattern.Matches(File.ReadAllText(file)).Cast<Match>())
                .Select(match => Regex.Unescape(match.Groups[1].Value))
                .Where(french => !IsTranslated(french))
                .Distinct().ToList();
            Assert.Empty(missing);
        }

        private static string ThisFile([CallerFilePath] string path = null)
        {
            return path;
        }

        private static bool IsTranslated(string french)
        {
            try
            {
                UiText.Language = "EN";
                string english = UiText.T(french);
                UiText.Language = "DE";
                // A text counts as translated when either the English or the German differs from
                // the French.
                return english != french || UiText.T(french) != french;
            }
            finally
            {
                UiText.Language = "FR";
            }
        }
    }
}
