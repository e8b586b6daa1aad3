/*
 * Moves student records between SchoolMS and .xlsx files. CreateTemplate writes a fill-in sheet
 * with a grey example row plus an instructions sheet, Export writes existing students, and Read
 * turns an uploaded sheet into raw text rows keyed by column name. All three share the Columns
 * list, whose order fixes both the header cells and the position of each value. Read does no field
 * validation; it only collects and normalises text.
 */
using ClosedXML.Excel;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Students;

namespace SchoolMS.Infrastructure.Excel;

public sealed record RawStudentRow(int RowNumber, IReadOnlyDictionary<string, string> Values)
{
    /// <summary>
    /// A column absent from the sheet's header returns an empty string instead of throwing.
    /// </summary>
    public string this[string column] => Values.TryGetValue(column, out var v) ? v : "";
}

public static class StudentExcel
{
    /// <summary>
    /// Order matters: WriteHeader, the template sample row and Export's value array all place
    /// values by this index. A column added here needs a matching entry in both arrays.
    /// </summary>
    public static readonly string[] Columns =
    {
        "Admission No", "Name", "Gender", "Date of Birth", "Class", "Section", "Roll No",
        "Father Name", "Mother Name", "Mobile", "Alt Mobile", "Email", "Address",
        "City", "State", "PIN Code", "Category", "Religion", "Blood Group",
        "Aadhaar", "Admission Date", "Previous School"
    };

    /// <summary>
    /// Read rejects a sheet whose header lacks any of these, and WriteHeader shades them in a
    /// different colour.
    /// </summary>
    public static readonly HashSet<string> RequiredColumns = new() { "Name", "Gender", "Class" };

    public static void CreateTemplate(string path, IReadOnlyList<SchoolClass> classes, IReadOnlyList<Section> sections)
    {
        using var wb = new XLWorkbook();
        var sheet = wb.Worksheets.Add("Students");
        WriteHeader(sheet);

        // One value per column in Columns order. The date is written as text in dd-MM-yyyy, the
        // same format Read produces.
        var sample = new[]
        {
            "", "Aarav Sharma", "Male", "15-06-2018", classes.FirstOrDefault()?.Name ?? "Class 1",
            sections.FirstOrDefault()?.Name ?? "A", "1", "Ramesh Sharma", "Sunita Sharma",
            "9876543210", "", "", "12, Gandhi Nagar", "Jaipur", "Rajasthan", "302015",
            "General", "Hindu", "B+", "",
            DateTime.Today.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture), ""
        };
        for (var c = 0; c < sample.Length; c++)
        {
            sheet.Cell(2, c + 1).SetValue(sample[c]);
        }
        sheet.Row(2).Style.Font.FontColor = XLColor.Gray;
        sheet.Column(1).Width = 14;
        sheet.Columns(2, Columns.Length).Width = 16;

        var notes = wb.Worksheets.Add("Instructions");
        var lines = new List<string>
        {
            "How to fill this sheet",
            "• One student per row. Delete the grey example row before importing.",
            "• Required: Name, Gender (Male / Female / Other) and Class.",
            "• Admission No: leave empty to number automatically.",
            "• Dates: dd-mm-yyyy (for example 05-06-2018).",
            "• Mobile: 10 digits. Aadhaar: 12 digits (optional).",
            "• Class and Section must match exactly the names set up in SchoolMS:",
            "",
            "Classes and sections:"
        };
        // One line per class, listing the sections whose ClassId matches it; a class with no
        // sections gets nothing after the colon.
        lines.AddRange(classes.Select(c => "   " + c.Name + ": " + string.Join(", ",
            sections.Where(s => s.ClassId == c.Id).Select(s => s.Name))));
        var l = 1;
        foreach (var line in lines)
        {
            notes.Cell(l++, 1).SetValue(line);
        }
        notes.Cell(1, 1).Style.Font.Bold = true;
        notes.Column(1).Width = 90;

        wb.SaveAs(path);
    }

    public static void Export(string path, IEnumerable<(Student Student, string ClassName, string Section, int? RollNo)> rows)
    {
        using var wb = new XLWorkbook();
        var sheet = wb.Worksheets.Add("Students");
        WriteHeader(sheet);
        var row = 2;
        foreach (var (s, className, section, roll) in rows)
        {
            var vals = new[]
            {
                s.AdmissionNo, s.Name, s.Gender.ToString(),
                s.DateOfBirth?.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture) ?? "",
                className, section, roll?.ToString(System.Globalization.CultureInfo.InvariantCulture) ?? "",
                s.FatherName, s.MotherName, s.Mobile, s.AltMobile, s.Email, s.Address, s.City,
                s.State, s.Pincode, s.Category, s.Religion, s.BloodGroup, s.Aadhaar,
                s.AdmissionDate.ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture),
                s.PreviousSchool
            };
            for (var c = 0; c < vals.Length; c++)
            {
                sheet.Cell(row, c + 1).SetValue(vals[c]);
            }
            row++;
        }
        // Widths are measured over rows 1 to 200 at most, so a large export sizes its columns from
        // the first rows only.
        sheet.Columns().AdjustToContents(1, Math.Min(row, 200));
        sheet.SheetView.FreezeRows(1);
        wb.SaveAs(path);
    }

    public static IReadOnlyList<RawStudentRow> Read(string path)
    {
        using var wb = new XLWorkbook(path);
        var sheet = wb.Worksheets.First();
        var header = sheet.Row(1);
        var map = new Dictionary<int, string>();
        // Headers match Columns ignoring case and outer spaces, and unknown headers are ignored.
        // Because map is keyed by sheet column number, columns may appear in any order.
        foreach (var cell in header.CellsUsed())
        {
            var known = Columns.FirstOrDefault(c =>
                string.Equals(c, cell.GetString().Trim(), StringComparison.OrdinalIgnoreCase));
            if (known is not null)
            {
                map[cell.Address.ColumnNumber] = known;
            }
        }

        var missing = RequiredColumns.Where(c => !map.ContainsValue(c)).ToList();
        if (missing.Count > 0)
        {
            throw new InvalidOperationException("The sheet is missing required column(s): "
                + string.Join(", ", missing) + ". Use the template.");
        }

        var result = new List<RawStudentRow>();
        var lastRow = sheet.LastRowUsed()?.RowNumber() ?? 1;
        for (var r = 2; r <= lastRow; r++)
        {
            var values = new Dictionary<string, string>();
            foreach (var (col, name) in map)
            {
                var cell = sheet.Cell(r, col);
                // Real Excel dates are rewritten as dd-MM-yyyy so they match typed dates. Other
                // cells use their displayed text, so a number formatted as 0012 stays 0012 rather
                // than 12.
                var text = cell.DataType == XLDataType.DateTime
                    ? cell.GetDateTime().ToString("dd-MM-yyyy", System.Globalization.CultureInfo.InvariantCulture)
                    : cell.GetFormattedString().Trim();
                // If two header cells match the same name, the column read later overwrites the
                // earlier value.
                values[name] = text;
            }

            // Rows with every mapped cell blank are skipped, but RowNumber keeps the sheet row, so
            // row 7 stays 7 even when row 5 was empty.
            if (values.Values.All(string.IsNullOrWhiteSpace))
            {
                continue;
            }
            result.Add(new RawStudentRow(r, values));
        }
        return result;
    }

    private static void WriteHeader(IXLWorksheet sheet)
    {
        for (var i = 0; i < Columns.Length; i++)
        {
            var cell = sheet.Cell(1, i + 1);
            cell.SetValue(Columns[i]);
            cell.Style.Font.Bold = true;
            cell.Style.Fill.BackgroundColor = RequiredColumns.Contains(Columns[i])
                ? XLColor.FromHtml("#DBEAFE") : XLColor.FromHtml("#F1F5F9");
        }
    }
}

public sealed record ImportIssue(int RowNumber, string Message);

public sealed record ValidatedImportRow(
    int RowNumber, Student Student, int ClassId, int? SectionId, int? RollNo, string ClassSection);
