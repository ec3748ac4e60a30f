/*
 * At startup, downloads a release manifest and compares the programmer version it advertises with
 * the running assembly's version. If the manifest version is newer, asks whether to open the MSI
 * download. NewerDownload only parses and validates: it returns null when no update applies and
 * throws when the manifest or the installer link does not match the expected shape.
 * CheckAtStartupAsync swallows every exception, so network or manifest errors never reach the
 * user.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace Peldevik.RfidProgrammer
{
    internal static class UpdateChecker
    {
        private const string ReleasesUrl = "https://updates.example/remote-timing/api/releases";
        private const string DownloadPrefix = "/remote-timing/downloads/PELDEVIK-RFID-Programmer-";

        internal static Uri NewerDownload(string manifestJson, Version installed)
        {
            var json = new JavaScriptSerializer();
            if (!(json.DeserializeObject(manifestJson) is Dictionary<string, object> manifest) || !manifest.ContainsKey("programmer"))
                throw new InvalidOperationException("Manifest programmer absent.");
            if (!(manifest["programmer"] is Dictionary<string, object> programmer) || !programmer.ContainsKey("version") || !programmer.ContainsKey("installer"))
                throw new InvalidOperationException("Manifest programmer incomplet.");

            Version latest;
            if (!Version.TryParse(Convert.ToString(programmer["version"]), out latest))
                throw new InvalidOperationException("Version distante invalide.");
            if (latest <= installed) return null;
            var relativePath = Convert.ToString(programmer["installer"]);
            // ToString(3) throws when the remote version has only two parts, such as "2.0"; at
            // startup that exception is swallowed.
            var expectedPath = "downloads/PELDEVIK-RFID-Programmer-" + latest.ToString(3) + ".msi";
            if (!string.Equals(relativePath, expectedPath, StringComparison.Ordinal))
                throw new InvalidOperationException("Lien de mise à jour invalide.");
            Uri download;
            // The base URI ends with a slash, so the relative path is added under remote-timing
            // instead of replacing its last segment. The resolved URI must still be HTTPS on the
            // same host, sit under the downloads prefix and end in .msi.
            if (!Uri.TryCreate(new Uri("https://updates.example/remote-timing/"), relativePath, out download) ||
                download.Scheme != Uri.UriSchemeHttps ||
                !string.Equals(download.Host, "updates.example", StringComparison.OrdinalIgnoreCase) ||
                !download.AbsolutePath.StartsWith(DownloadPrefix, StringComparison.Ordinal) ||
                !download.AbsolutePath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("Adresse de mise à jour invalide.");
            return download;
        }

        internal static async Task CheckAtStartupAsync(Form owner)
        {
            try
            {
                string manifestJson;
                // The 8-second timeout bounds the wait, and the response is disposed once its body
                // has been read.
                using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(8) })
                using (var response = await http.GetAsync(ReleasesUrl))
                {
                    response.EnsureSuccessStatusCode();
                    manifestJson = await response.Content.ReadAsStringAsync();
                }
                // A missing assembly version becomes 0.0, so any valid remote version counts as
                // newer.
                var installed = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0);
                var download = NewerDownload(manifestJson, installed);
                // The form may have closed during the awaits, so no dialog is shown on a disposed
                // owner.
                if (download == null || owner.IsDisposed || owner.Disposing) return;
                var answer = MessageBox.Show(owner,
                    UiText.T("Une nouvelle version du logiciel est disponible. Voulez-vous télécharger le MSI maintenant ?"),
                    UiText.T("Mise à jour disponible"), MessageBoxButtons.YesNo, MessageBoxIcon.Information);
                if (answer == DialogResult.Yes)
                    Process.Start(new ProcessStartInfo(download.AbsoluteUri) { UseShellExecute = true });
            }
            catch
            {
                // La consultation des mises à jour reste silencieuse : une indisponibilité réseau ne doit pas bloquer le lecteur.
            }
        }
    }
}
