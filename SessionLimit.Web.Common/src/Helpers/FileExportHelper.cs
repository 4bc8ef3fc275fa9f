/*
 * Turns a list of objects into a one-sheet Excel workbook with ClosedXML. ExportExcel resolves
 * each column spec to a public property of T by reflection, writes bold headers in row 1 and one
 * row per item below, and ToCellValue maps each value to a typed cell. The caller owns and
 * disposes the returned stream.
 */
using ClosedXML.Excel;

namespace SessionLimit.Web.Common.Helpers
{
    public static class FileExportHelper
    {
        /// <summary>
        /// An .xlsx workbook with one sheet: a header row, then one row per item. Each column is
        /// "Property" or "Property:Header"; empty values are written as emptyCell. The stream is
        /// positioned at its start.
        /// </summary>
        public static MemoryStream ExportExcel<T>(List<T> rows, string[] columns, string emptyCell)
        {
            var fields = columns.Select(c =>
            {
                // The split happens at the first colon only, so "UserName:Full: name" reads
                // property UserName under the header "Full: name". The property lookup ignores
                // case.
                var parts = c.Split(':', 2);
                // An unknown property name gives null here; that column still gets its header, but
                // every cell under it is emptyCell.
                return (Property: typeof(T).GetProperty(parts[0].Trim(), BindingFlags.IgnoreCase | BindingFlags.Public | BindingFlags.Instance),
                        Header: (parts.Length > 1 ? parts[1] : parts[0]).Trim());
            }).ToList();

            using (var workbook = new XLWorkbook())
            {
                var sheet = workbook.Worksheets.Add("Sheet1");

                for (int c = 0; c < fields.Count; c++)
                {
                    sheet.Cell(1, c + 1).Value = fields[c].Header;
                    sheet.Cell(1, c + 1).Style.Font.Bold = true;
                }

                // Null rows give a sheet with only the header row, and a null item gives a row of
                // emptyCell.
                for (int r = 0; r < (rows?.Count ?? 0); r++)
                {
                    for (int c = 0; c < fields.Count; c++)
                    {
                        var value = rows[r] == null ? null : fields[c].Property?.GetValue(rows[r]);
                        sheet.Cell(r + 2, c + 1).Value = ToCellValue(value, emptyCell);
                    }
                }

                // The stream outlives the disposed workbook. Its position is reset to 0 so that
                // readers start at the beginning of the file.
                var stream = new MemoryStream();
                workbook.SaveAs(stream);
                stream.Position = 0;
                return stream;
            }
        }

        private static XLCellValue ToCellValue(object value, string emptyCell)
        {
            switch (value)
            {
                case null:
                    return emptyCell;
                case string text:
                    return text.Length == 0 ? emptyCell : text;
                case DateTime date:
                    return date;
                case bool flag:
                    return flag;
                // Every numeric type becomes a double, so a long above 2^53 loses precision. A
                // boxed enum matches none of these patterns and is written as its name by the
                // default branch.
                case byte or sbyte or short or ushort or int or uint or long or ulong or float or double or decimal:
                    return Convert.ToDouble(value);
                default:
                    return value.ToString();
            }
        }
    }
}
