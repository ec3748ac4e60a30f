using System.IO;
using System.IO.Compression;
using System.Security;
using System.Text;

namespace Peldevik.RfidProgrammer.Tests
{
    /// <summary>Writes a minimal .xlsx with one tab of inline-string cells.</summary>
    internal static class Workbook
    {
        /// <summary>
        /// Each array is one row, starting at row 1. A null cell is skipped, while an empty string
        /// still writes a cell. Column letters run from A, so a row holds at most 26 columns.
        /// </summary>
        public static void Write(string path, string tabName, params string[][] rows)
        {
            var sheet = new StringBuilder("<worksheet xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\"><sheetData>");
            for (int r = 0; r < rows.Length; r++)
            {
                sheet.Append("<row>");
                for (int c = 0; c < rows[r].Length; c++)
                    if (rows[r][c] != null)
                        sheet.AppendFormat("<c r=\"{0}{1}\" t=\"inlineStr\"><is><t>{2}</t></is></c>", (char)('A' + c), r + 1, SecurityElement.Escape(rows[r][c]));
                sheet.Append("</row>");
            }
            sheet.Append("</sheetData></worksheet>");
            // ZipArchiveMode.Create refuses an existing file, so any earlier workbook is removed
            // first.
            File.Delete(path);
            using (var zip = ZipFile.Open(path, ZipArchiveMode.Create))
            {
                // The tab name is inserted unescaped. Only the workbook, its relationships and one
                // sheet are written, and inline strings avoid a shared string table.
                Add(zip, "xl/workbook.xml", "<workbook xmlns=\"http://schemas.openxmlformats.org/spreadsheetml/2006/main\" xmlns:r=\"http://schemas.openxmlformats.org/officeDocument/2006/relationships\"><sheets><sheet name=\"" + tabName + "\" sheetId=\"1\" r:id=\"rId1\"/></sheets></workbook>");
                Add(zip, "xl/_rels/workbook.xml.rels", "<Relationships xmlns=\"http://schemas.openxmlformats.org/package/2006/relationships\"><Relationship Id=\"rId1\" Target=\"worksheets/sheet1.xml\"/></Relationships>");
                Add(zip, "xl/worksheets/sheet1.xml", sheet.ToString());
            }
        }

        private static void Add(ZipArchive zip, string name, string xml)
        {
            // Disposing the writer flushes the text into the entry.
            using (var writer = new StreamWriter(zip.CreateEntry(name).Open())) writer.Write(xml);
        }
    }
}
