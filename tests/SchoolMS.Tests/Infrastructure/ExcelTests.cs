/*
 * Checks the spreadsheet side of student import and report export, using ClosedXML files in the
 * temp folder. StudentExcel writes and reads student sheets. StudentImportValidator turns raw rows
 * either into students placed by the Classes and Sections fixtures or into a list of issues.
 * ReportExcel lays out a ReportTable as a sheet. Each test writes a file, reads it back, and
 * deletes it.
 */
using ClosedXML.Excel;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Reporting;
using SchoolMS.Core.Students;
using SchoolMS.Infrastructure.Excel;

namespace SchoolMS.Tests.Infrastructure;

public class ExcelTests
{
    private static readonly SchoolClass[] Classes = [new() { Id = 1, Name = "I" }, new() { Id = 2, Name = "II" }];
    private static readonly Section[] Sections = [new() { Id = 10, ClassId = 1, Name = "A" }];

    [Fact]
    public void An_exported_student_list_reads_back_and_validates_for_import()
    {
        var file = Path.GetTempFileName() + ".xlsx";
        var student = new Student
        {
            AdmissionNo = "A7", Name = "Aarav Sharma", Gender = Gender.Male, DateOfBirth = new DateOnly(2018, 6, 15),
            AdmissionDate = new DateOnly(2026, 4, 2), FatherName = "Ramesh", Mobile = "9876543210", Pincode = "302015",
            Category = "OBC", BloodGroup = "B+",
        };
        // The second student has no admission number, section or roll, to show how blank cells are
        // read and filled.
        StudentExcel.Export(file, [(student, "I", "A", 3), (new Student { Name = "Bina", Gender = Gender.Female }, "II", "", null)]);

        var rows = StudentExcel.Read(file);
        File.Delete(file);
        // Row 1 holds the headers, so data starts at row 2.
        Assert.Equal([2, 3], rows.Select(r => r.RowNumber));
        // Cells read back as text keyed by header, with dates written as dd-mm-yyyy.
        Assert.Equal(("Aarav Sharma", "15-06-2018", "A", "3"), (rows[0]["Name"], rows[0]["Date of Birth"], rows[0]["Section"], rows[0]["Roll No"]));

        // S1 stands for an admission number already in the database, and S is the prefix for new
        // numbers.
        var result = StudentImportValidator.Validate(rows, Classes, Sections, new HashSet<string> { "S1" }, "S", 1);

        Assert.True(result.IsValid);
        var first = result.Rows[0];
        // Class and section names resolve to their fixture ids and to the combined label.
        Assert.Equal(("A7", 1, (int?)10, (int?)3, "I - A"), (first.Student.AdmissionNo, first.ClassId, first.SectionId, first.RollNo, first.ClassSection));
        Assert.Equal((new DateOnly(2018, 6, 15), "B+"), (first.Student.DateOfBirth, first.Student.BloodGroup));
        // A blank admission number is numbered, skipping one already used.
        Assert.Equal("S2", result.Rows[1].Student.AdmissionNo);
    }

    [Fact]
    public void Import_reports_every_problem_of_a_row_and_refuses_a_sheet_without_required_columns()
    {
        // Builds a raw row from header and value pairs; any header left out is absent from the
        // row.
        RawStudentRow Row(int n, params (string, string)[] values) => new(n, values.ToDictionary(v => v.Item1, v => v.Item2));
        var rows = new[]
        {
            Row(2, ("Name", ""), ("Gender", "x"), ("Class", "IX")),
            Row(3, ("Name", "Ok"), ("Gender", "girl"), ("Class", "i"), ("Section", "B"), ("Mobile", "12345"), ("Admission No", "S1")),
            Row(4, ("Name", "Dup"), ("Gender", "M"), ("Class", "II"), ("Admission No", "X1"), ("Roll No", "0")),
            Row(5, ("Name", "Dup"), ("Gender", "M"), ("Class", "II"), ("Admission No", "x1"), ("Date of Birth", "31-02-2018")),
        };

        // Every issue of every row is collected, rather than stopping at the first.
        var result = StudentImportValidator.Validate(rows, Classes, Sections, new HashSet<string> { "S1" }, "S", 1);

        Assert.False(result.IsValid);
        // Any issue leaves no rows to import.
        Assert.Empty(result.Rows);
        // Reading the expected list: girl and i are accepted, so matching ignores case. Roll 0 is
        // not accepted as a whole number, and the repeated x1 is reported only on its later row.
        Assert.Equal(
            [
                (2, "Name is required"), (2, "Gender must be Male, Female or Other"), (2, "Class 'IX' does not exist"),
                (3, "Section 'B' does not exist in I"), (3, "Mobile '12345' must be a 10-digit number"), (3, "Admission No 'S1' already exists in SchoolMS"),
                (4, "Roll No must be a whole number"),
                (5, "Date of birth '31-02-2018' is not a valid date (use dd-mm-yyyy)"), (5, "Admission No 'x1' appears more than once in the sheet"),
            ],
            result.Issues.Select(i => (i.RowNumber, i.Message)));

        var file = Path.GetTempFileName() + ".xlsx";
        using (var wb = new XLWorkbook())
        {
            // A sheet with only a Name header lacks the other required columns, and the error
            // names them.
            wb.AddWorksheet("S").Cell(1, 1).SetValue("Name");
            wb.SaveAs(file);
        }
        var error = Assert.Throws<InvalidOperationException>(() => StudentExcel.Read(file));
        File.Delete(file);
        Assert.Contains("Gender, Class", error.Message);
    }

    [Fact]
    public void A_report_exports_its_title_every_row_and_numeric_totals()
    {
        var file = Path.GetTempFileName() + ".xlsx";
        var report = new ReportTable
        {
            Title = "Daily collection: April",
            Subtitle = "01-04-2026 to 30-04-2026",
            Columns = [new("Date"), new("Receipts", 1, ColumnAlign.Right), new("Total", 1, ColumnAlign.Right)],
            Rows = [["01-04-2026", "3", "₹1,250.50"], ["02-04-2026", "1"]],
            Totals = ["Total", "4", "₹1,250.50"],
        };

        ReportExcel.Export(file, report, "Green Valley School");

        using var wb = new XLWorkbook(file);
        var sheet = wb.Worksheet(1);
        // The colon is dropped from the sheet name because Excel does not allow it there.
        Assert.Equal("Daily collection April", sheet.Name);
        // The school name goes in row 1 and the title in row 2, and the headers follow in row 5.
        Assert.Equal(("Green Valley School", "Daily collection: April"), (sheet.Cell(1, 1).GetString(), sheet.Cell(2, 1).GetString()));
        Assert.Equal("Receipts", sheet.Cell(5, 2).GetString());
        // The rupee amount is stored as the number 1250.50, not as text.
        Assert.Equal(("01-04-2026", 1250.50), (sheet.Cell(6, 1).GetString(), sheet.Cell(6, 3).GetDouble()));
        // The short second row leaves its Total cell empty.
        Assert.True(sheet.Cell(7, 3).IsEmpty());
        // The totals land in row 8 as bold numbers.
        Assert.Equal((4.0, true), (sheet.Cell(8, 2).GetDouble(), sheet.Cell(8, 2).Style.Font.Bold));
        // The workbook is disposed before the file is deleted.
        wb.Dispose();
        File.Delete(file);
    }
}
