using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml.Linq;

namespace Peldevik.RfidProgrammer.Services
{
    internal sealed class EpcCatalogService
    {
        private const string FileName = "Catalogue_EPC_PELDEVIK.xlsx";
        /// <summary>
        /// Resolved beside the executable, not against the working directory.
        /// </summary>
        public string CatalogPath { get { return Path.Combine(AppDomain.CurrentDomain.BaseDirectory, FileName); } }

        public IReadOnlyList<EpcCatalogEntry> Load()
        {
            if (!File.Exists(CatalogPath))
            {
                throw new FileNotFoundException(UiText.F("Le catalogue EPC est introuvable. Placez {0} dans le même dossier que le logiciel.", FileName), CatalogPath);
            }
            // ReadWrite sharing lets the file open while another process holds it open for
            // writing.
            using (var stream = new FileStream(CatalogPath, FileMode.Open, FileAccess.Read, FileShare.ReadWrite))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Read, false))
            {
                var sheet = ResolveCatalogSheet(archive);
                var sharedStrings = ReadSharedStrings(archive);
                var rows = ReadRows(sheet, sharedStrings);
                return ParseEntries(rows);
            }
        }

        private static ZipArchiveEntry ResolveCatalogSheet(ZipArchive archive)
        {
            var workbookEntry = archive.GetEntry("xl/workbook.xml");
            var relationshipsEntry = archive.GetEntry("xl/_rels/workbook.xml.rels");
            if (workbookEntry == null || relationshipsEntry == null)
            {
                throw new InvalidDataException(UiText.T("Le fichier Excel ne contient pas de classeur valide."));
            }
            var workbook = LoadXml(workbookEntry);
            var relationships = LoadXml(relationshipsEntry);
            XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            XNamespace officeRel = "http://schemas.openxmlformats.org/officeDocument/2006/relationships";
            XNamespace pkgRel = "http://schemas.openxmlformats.org/package/2006/relationships";
            // The tab is found by its name, "Catalogue", ignoring case, not by its position.
            var sheet = workbook.Descendants(main + "sheet").FirstOrDefault(item => string.Equals((string)item.Attribute("name"), "Catalogue", StringComparison.OrdinalIgnoreCase));
            if (sheet == null)
            {
                throw new InvalidDataException(UiText.T("L’onglet « Catalogue » est absent du fichier Excel."));
            }
            string relationshipId = (string)sheet.Attribute(officeRel + "id");
            var relationship = relationships.Descendants(pkgRel + "Relationship").FirstOrDefault(item => string.Equals((string)item.Attribute("Id"), relationshipId, StringComparison.Ordinal));
            if (relationship == null)
            {
                throw new InvalidDataException(UiText.T("L’onglet Catalogue ne peut pas être ouvert."));
            }
            // A relative target "worksheets/sheet1.xml" becomes "xl/worksheets/sheet1.xml". An
            // absolute "/xl/…" loses its leading slash and keeps its prefix.
            string target = (string)relationship.Attribute("Target") ?? string.Empty;
            target = target.Replace('\\', '/').TrimStart('/');
            string entryName = target.StartsWith("xl/", StringComparison.OrdinalIgnoreCase) ? target : "xl/" + target;
            var entry = archive.GetEntry(entryName);
            if (entry == null)
            {
                throw new InvalidDataException(UiText.T("Les données de l’onglet Catalogue sont introuvables."));
            }
            return entry;
        }

        private static List<string> ReadSharedStrings(ZipArchive archive)
        {
            var entry = archive.GetEntry("xl/sharedStrings.xml");
            // A workbook without shared strings is valid, and its cells are then read inline or
            // raw.
            if (entry == null) return new List<string>();
            var document = LoadXml(entry);
            XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            // Joining every t under one si merges rich-text runs into a single string.
            return document.Descendants(main + "si").Select(item => string.Concat(item.Descendants(main + "t").Select(text => text.Value))).ToList();
        }

        private static List<Dictionary<int, string>> ReadRows(ZipArchiveEntry sheetEntry, IReadOnlyList<string> sharedStrings)
        {
            var document = LoadXml(sheetEntry);
            XNamespace main = "http://schemas.openxmlformats.org/spreadsheetml/2006/main";
            var rows = new List<Dictionary<int, string>>();
            foreach (var row in document.Descendants(main + "row"))
            {
                var values = new Dictionary<int, string>();
                foreach (var cell in row.Elements(main + "c"))
                {
                    // Rows are sparse and keyed by column index, so empty cells the sheet omits do
                    // not shift later columns. Cells without a reference are dropped.
                    int index = ColumnIndex((string)cell.Attribute("r") ?? string.Empty);
                    if (index >= 0) values[index] = ReadCellValue(cell, main, sharedStrings);
                }
                rows.Add(values);
            }
            return rows;
        }

        private static IReadOnlyList<EpcCatalogEntry> ParseEntries(IReadOnlyList<Dictionary<int, string>> rows)
        {
            Dictionary<int, string> headerRow = null;
            int headerIndex = -1;
            // Only the first 20 rows are searched for a header holding both NUMERO and EPC after
            // normalization, for example "Numéro".
            for (int i = 0; i < rows.Count && i < 20; i++)
            {
                var normalized = rows[i].Values.Select(NormalizeHeader).ToList();
                if (normalized.Contains("NUMERO") && normalized.Contains("EPC"))
                {
                    headerRow = rows[i];
                    headerIndex = i;
                    break;
                }
            }
            if (headerRow == null)
            {
                throw new InvalidDataException(UiText.T("La ligne d’en-tête Numéro / EPC est introuvable dans l’onglet Catalogue."));
            }

            // A header text repeated in the row, such as two blank formatted cells, maps to its
            // leftmost column.
            var headers = headerRow.GroupBy(pair => NormalizeHeader(pair.Value), StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Min(pair => pair.Key), StringComparer.OrdinalIgnoreCase);
            int numberColumn = RequiredColumn(headers, "NUMERO");
            int epcColumn = RequiredColumn(headers, "EPC");
            int statusColumn = OptionalColumn(headers, "STATUT");
            int sourceColumn = OptionalColumn(headers, "SOURCE");
            int recommendedColumn = OptionalColumn(headers, "RECOMMANDE");
            int activeColumn = OptionalColumn(headers, "ACTIF");
            int notesColumn = OptionalColumn(headers, "NOTES");

            var entries = new List<EpcCatalogEntry>();
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = headerIndex + 1; i < rows.Count; i++)
            {
                var row = rows[i];
                string numberText = Get(row, numberColumn);
                string epc = NormalizeEpc(Get(row, epcColumn));
                int number;
                // Rows with a blank or non-integer number, including "12.5", are skipped without
                // error.
                if (!int.TryParse(numberText, NumberStyles.Integer, CultureInfo.InvariantCulture, out number)) continue;
                // After NormalizeEpc, the EPC must be exactly 24 uppercase hex digits (96 bits),
                // so "3034-ab12 …" with 24 hex digits passes, and lowercase input is accepted
                // because it is uppercased first.
                if (epc.Length == 0 || !Regex.IsMatch(epc, @"\A[0-9A-F]{24}\z")) continue;
                string activeValue = Get(row, activeColumn);
                // A blank Actif cell, or no Actif column at all, counts as active. Only a filled
                // value that ParseYes rejects, such as "Non", drops the row.
                if (activeColumn >= 0 && !string.IsNullOrWhiteSpace(activeValue) && !ParseYes(activeValue)) continue;
                string key = number.ToString(CultureInfo.InvariantCulture) + "|" + epc;
                // Duplicates are keyed on number and EPC together, so the first matching row wins,
                // and one EPC under two numbers gives two entries.
                if (!seen.Add(key)) continue;
                var entry = new EpcCatalogEntry
                {
                    Number = number,
                    Epc = epc,
                    Status = Get(row, statusColumn),
                    Source = Get(row, sourceColumn),
                    Recommended = ParseYes(Get(row, recommendedColumn)),
                    Active = true,
                    Notes = Get(row, notesColumn)
                };
                // Inactive rows were already skipped, so Active is always true here. Only entries
                // passing IsChronelecValidated are kept.
                if (IsChronelecValidated(entry)) entries.Add(entry);
            }
            // An empty result throws instead of returning an empty list.
            if (entries.Count == 0)
            {
                throw new InvalidDataException(UiText.T("Aucune référence EPC active et valide n’a été trouvée dans le catalogue."));
            }
            // Sort order is number first, then recommended entries, then status "Clone validé"
            // with its accent, which ranks ahead of unaccented "Clone valide", then EPC.
            return entries
                .OrderBy(item => item.Number)
                .ThenByDescending(item => item.Recommended)
                .ThenByDescending(item => string.Equals(item.Status, "Clone validé", StringComparison.OrdinalIgnoreCase))
                .ThenBy(item => item.Epc, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// The two clone statuses are accepted outright. Observed references need "Lecture
        /// physique" in Source. Any other status, including blank, is rejected. Accented and
        /// unaccented spellings are both matched, ignoring case.
        /// </summary>
        public static bool IsChronelecValidated(EpcCatalogEntry entry)
        {
            if (entry == null || !entry.Active || string.IsNullOrWhiteSpace(entry.Epc)) return false;
            if (string.Equals(entry.Status, "Clone valide", StringComparison.OrdinalIgnoreCase)
             || string.Equals(entry.Status, "Clone validé", StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!string.Equals(entry.Status, "Reference observee", StringComparison.OrdinalIgnoreCase)
             && !string.Equals(entry.Status, "Référence observée", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            return (entry.Source ?? string.Empty).IndexOf("Lecture physique", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        private static XDocument LoadXml(ZipArchiveEntry entry)
        {
            using (var stream = entry.Open()) return XDocument.Load(stream);
        }

        private static string ReadCellValue(XElement cell, XNamespace main, IReadOnlyList<string> sharedStrings)
        {
            string type = (string)cell.Attribute("t") ?? string.Empty;
            if (string.Equals(type, "inlineStr", StringComparison.OrdinalIgnoreCase))
            {
                return string.Concat(cell.Descendants(main + "t").Select(item => item.Value));
            }
            string raw = (string)cell.Element(main + "v") ?? string.Empty;
            int index;
            // A shared-string index that is missing or out of range falls back to the raw index
            // text.
            if (string.Equals(type, "s", StringComparison.OrdinalIgnoreCase) && int.TryParse(raw, out index) && index >= 0 && index < sharedStrings.Count)
            {
                return sharedStrings[index];
            }
            return raw;
        }

        /// <summary>
        /// Reads only the leading uppercase letters as base-26 with A=1. "AB12" gives 1*26+2=28,
        /// minus 1 is 27. With no leading letter it returns -1.
        /// </summary>
        private static int ColumnIndex(string cellReference)
        {
            int index = 0;
            bool hasLetter = false;
            foreach (char ch in cellReference)
            {
                if (ch < 'A' || ch > 'Z') break;
                hasLetter = true;
                index = index * 26 + (ch - 'A' + 1);
            }
            return hasLetter ? index - 1 : -1;
        }

        private static int RequiredColumn(IReadOnlyDictionary<string, int> headers, string name)
        {
            int column;
            if (!headers.TryGetValue(name, out column))
            {
                throw new InvalidDataException(UiText.F("La colonne « {0} » est absente du catalogue.", name));
            }
            return column;
        }

        private static int OptionalColumn(IReadOnlyDictionary<string, int> headers, string name)
        {
            int column;
            return headers.TryGetValue(name, out column) ? column : -1;
        }

        private static string Get(IReadOnlyDictionary<int, string> row, int column)
        {
            string value;
            // A column of -1 or an absent cell reads as empty, so optional columns behave as
            // blank.
            if (column < 0 || !row.TryGetValue(column, out value)) return string.Empty;
            return (value ?? string.Empty).Trim();
        }

        private static bool ParseYes(string value)
        {
            string normalized = NormalizeHeader(value);
            // After normalization only OUI, YES, TRUE or 1 count as yes, so " oui" passes and
            // blank is false.
            return normalized == "OUI" || normalized == "YES" || normalized == "TRUE" || normalized == "1";
        }

        private static string NormalizeEpc(string value)
        {
            return Regex.Replace(value ?? string.Empty, @"[\s-]", string.Empty).ToUpperInvariant();
        }

        private static string NormalizeHeader(string value)
        {
            // Accents are stripped and every non-alphanumeric is removed, so "Recommandé ?"
            // becomes "RECOMMANDE".
            string normalized = (value ?? string.Empty).Normalize(NormalizationForm.FormD);
            var builder = new StringBuilder();
            foreach (char ch in normalized)
            {
                if (CharUnicodeInfo.GetUnicodeCategory(ch) != UnicodeCategory.NonSpacingMark) builder.Append(ch);
            }
            string compact = builder.ToString().Normalize(NormalizationForm.FormC).ToUpperInvariant();
            return Regex.Replace(compact, "[^A-Z0-9]", string.Empty);
        }
    }
}
