using System;
using System.IO;
using System.Linq;
using Peldevik.RfidProgrammer.Services;
using Xunit;

namespace Peldevik.RfidProgrammer.Tests
{
    public class EpcCatalogServiceTests : IDisposable
    {
        /// <summary>
        /// The four EPCs differ only in the last digit, so the asserted order shows which row each
        /// entry came from.
        /// </summary>
        private const string A = "3034257BF7194E4000000001";
        private const string B = "3034257BF7194E4000000002";
        private const string C = "3034257BF7194E4000000003";
        private const string D = "3034257BF7194E4000000004";
        private readonly EpcCatalogService _service = new EpcCatalogService();

        public void Dispose()
        {
            File.Delete(_service.CatalogPath);
        }

        [Fact]
        public void LoadKeepsValidatedActiveRowsInOrder()
        {
            // A title row and a blank row come before the header. The first data row writes A with
            // dashes, spaces and lowercase, yet it loads as A. The lowercase tab name is still
            // found.
            Workbook.Write(_service.CatalogPath, "catalogue",
                new[] { "Catalogue EPC" },
                new string[0],
                new[] { "Numéro", "EPC", "Statut", "Source", "Recommandé ?", "Actif", "Notes", "", "" },
                new[] { "7", "3034-257b f719 4e40 0000 0001", "Clone valide", "", "", "", "copie" },
                new[] { "7", B, "Clone validé", "", "", "" },
                new[] { "7", C, "Clone valide", "", "oui", "" },
                new[] { "3", D, "Référence observée", "Lecture physique 2024", "", "1" },
                new[] { "3", D, "Clone validé", "", "", "" },
                new[] { "4", A, "Reference observee", "Fournisseur", "", "" },
                new[] { "5", A, "", "", "", "" },
                new[] { "6", A, "Clone validé", "", "", "Non" },
                new[] { "12.5", A, "Clone validé" },
                new[] { "8", "ABC", "Clone validé" });

            var entries = _service.Load();

            // Rows dropped: the second 3/D, numbers 4, 5 (blank status) and 6 (Actif "Non"), the
            // decimal number and the short EPC. Numbers sort ascending, and within 7 the
            // recommended row leads.
            Assert.Equal(new[] { "3|" + D, "7|" + C, "7|" + B, "7|" + A }, entries.Select(e => e.Number + "|" + e.Epc));
            // Of the two 3/D rows, the first is the one kept.
            Assert.Equal("Lecture physique 2024", entries[0].Source);
            Assert.True(entries[1].Recommended);
            Assert.Equal("copie", entries[3].Notes);
        }

        [Fact]
        public void MissingFileIsReported()
        {
            File.Delete(_service.CatalogPath);
            var error = Assert.Throws<FileNotFoundException>(() => _service.Load());
            // The message names the expected workbook file.
            Assert.Contains("Catalogue_EPC_PELDEVIK.xlsx", error.Message);
        }

        /// <summary>
        /// Each case breaks one thing: the tab name, the number header, or the only number.
        /// </summary>
        [Theory]
        [InlineData("Feuil1", "Numéro", "7", "L’onglet « Catalogue » est absent du fichier Excel.")]
        [InlineData("Catalogue", "Nom", "7", "La ligne d’en-tête Numéro / EPC est introuvable dans l’onglet Catalogue.")]
        [InlineData("Catalogue", "Numéro", "x", "Aucune référence EPC active et valide n’a été trouvée dans le catalogue.")]
        public void BadWorkbooksAreRefusedWithTheirReason(string tab, string numberHeader, string number, string message)
        {
            Workbook.Write(_service.CatalogPath, tab, new[] { numberHeader, "EPC", "Statut" }, new[] { number, A, "Clone validé" });
            var error = Assert.Throws<InvalidDataException>(() => _service.Load());
            Assert.Equal(message, error.Message);
        }
    }
}
