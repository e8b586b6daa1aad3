/*
 * Renders each printable document the program makes from hand-built data and checks the output by
 * reading it back: receipts, report cards, certificates, ID cards, salary slips and table reports.
 * Render writes both a PDF and 72 dpi PNG pages, and it requires them to agree on the page count.
 * Size reads a page's size in points from a PNG's header. PdfText recovers each page's text from
 * the PDF through its fonts' ToUnicode maps. Has and Count compare text with all whitespace
 * removed, so assertions hold however the text was split into runs. The School and Receipt
 * fixtures are shared by several tests.
 */
using System.Buffers.Binary;
using System.IO.Compression;
using System.Text;
using System.Text.RegularExpressions;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SchoolMS.Core;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Certificates;
using SchoolMS.Core.Common;
using SchoolMS.Core.Exams;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Payroll;
using SchoolMS.Core.Reporting;
using SchoolMS.Core.Settings;
using SchoolMS.Reports;

namespace SchoolMS.Tests.Reports;

public class DocumentTests
{
    // A 1 × 1 PNG, standing in for the school's logo and the pupils' photos.
    private static readonly byte[] Image = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAEAAAABCAYAAAAfFcSJAAAADUlEQVR42mNk+M9QDwADhgGAWjR9awAAAABJRU5ErkJggg==");

    private static readonly SchoolProfile School = new()
    {
        Name = "Green Valley School", Address = "12 Station Road", City = "Jaipur", State = "Rajasthan", Pincode = "302001",
        Phone = "0141-2345678", Board = "CBSE", AffiliationNo = "1730123", Logo = Image,
    };

    /// <summary>
    /// Amounts are in hundredths of a rupee; "6,250.00" is expected for 625_000. Range(4, months)
    /// starts the tuition lines at April. With the default 2 months, LinesTotal is 2 × 250_000 +
    /// 120_000 = 620_000, and Total adds the 5_000 fine to give 625_000. With 9 months, the lines
    /// run April to December and Total is 2_375_000, or ₹23,750.
    /// </summary>
    private static Receipt Receipt(bool cancelled = false, int months = 2) => new()
    {
        ReceiptNo = 142, ReceiptDate = new DateOnly(2026, 4, 10), StudentName = "Aarav Sharma", AdmissionNo = "A-1021",
        FatherName = "Rakesh Sharma", SessionName = "2026-27", ClassSection = "VII-A", CreatedByName = "Office",
        PaymentMode = PaymentMode.Upi, Reference = "UTR991", IsCancelled = cancelled,
        Lines = [.. Enumerable.Range(4, months).Select(m => new ReceiptLine(1, "Tuition fee", $"2026-{m:00}", PayMonth.Display($"2026-{m:00}"), new Money(250_000))),
                 new ReceiptLine(2, "Transport", "Q1", "Q1 (Apr–Jun)", new Money(120_000))],
        LinesTotal = new Money(months * 250_000 + 120_000), Fine = new Money(5_000), Total = new Money(months * 250_000 + 125_000),
    };

    [Fact]
    public void A_receipt_shows_the_school_the_student_each_line_and_the_total_in_words_on_both_copies()
    {
        // Default AppSettings gives the A4 layout, which holds a school copy and a parent copy on
        // one page.
        var doc = Render(new ReceiptDocument(Receipt(), School, new AppSettings()));

        // 596 × 842 points is A4; the single page carries both copies, so the name and the amount
        // in words each appear twice.
        Assert.Equal((596, 842), Size(Assert.Single(doc.Pngs)));
        Assert.Equal(2, Count(doc.Text, "Green Valley School"));
        Assert.Equal(2, Count(doc.Text, "Rupees Six Thousand Two Hundred Fifty Only"));
        // "5,000.00" is the two 250_000 tuition lines joined under one heading with both months
        // listed, not the 5_000 fine, which would print as 50.00.
        Has(doc.Text, "School copy", "Parent copy", "R-000142", "Aarav Sharma", "UPI (UTR991)",
            "Tuition fee — April 2026, May 2026", "5,000.00", "Transport — Q1 (Apr–Jun)", "Subtotal", "Late fine", "6,250.00");
    }

    [Fact]
    public void A5_and_thermal_receipts_take_one_page_of_their_own_size_and_mark_a_cancellation()
    {
        // The A5 format prints a single copy at 420 × 596 points, so "Parent copy" is absent.
        var a5 = Render(new ReceiptDocument(Receipt(cancelled: true), School, new AppSettings { ReceiptFormat = ReceiptFormat.A5 }));
        Assert.Equal((420, 596), Size(Assert.Single(a5.Pngs)));
        Assert.Equal(0, Count(a5.Text, "Parent copy"));
        Has(a5.Text, "CANCELLED", "Rupees Six Thousand Two Hundred Fifty Only");

        var thermal = new AppSettings { ReceiptFormat = ReceiptFormat.Thermal80mm };
        var shortRoll = Render(new ReceiptDocument(Receipt(cancelled: true), School, thermal));
        var longRoll = Render(new ReceiptDocument(Receipt(months: 9), School, thermal));
        var (width, height) = Size(Assert.Single(shortRoll.Pngs));
        // An 80 mm roll grows with the slip's lines.
        Assert.Equal(227, width);
        Assert.True(Size(Assert.Single(longRoll.Pngs)).H > height);
        Has(shortRoll.Text, "FEE RECEIPT — CANCELLED", "Student: Aarav Sharma", "Paid by UPI (UTR991)");
        Has(longRoll.Text, "Tuition fee — April 2026, May 2026", "December 2026", "Rupees Twenty Three Thousand Seven Hundred Fifty Only");
    }

    [Fact]
    public void Report_cards_give_each_student_of_the_class_a_page_of_their_results()
    {
        // Each paper is out of 100 with 33 as its second value. The mark formula 90 − 30 ×
        // enrollment + 10 × subject gives student 1 70/80/90, student 2 40/50/60 and student 3
        // 10/20/30, so student 3 is under 33 in every paper.
        Marks m(int v) => Marks.FromDecimal(v);
        Exam[] exams = [new() { Id = 1, Name = "Half Yearly" }, new() { Id = 2, Name = "Annual" }];
        Subject[] subjects = [new() { Id = 1, Name = "English" }, new() { Id = 2, Name = "Mathematics" }, new() { Id = 3, Name = "Science" }];
        // Each student's ids, roll number and admission suffix are all i + 1, so EnrollmentId 1 to
        // 3 drives the marks below.
        var students = new[] { "Aarav Sharma", "Bina Gupta", "Chetan Rao" }.Select((n, i) => new ResultStudent(i + 1, i + 1, n, $"A-{i + 1}", i + 1)).ToList();
        var data = new ClassMarks
        {
            Exams = exams, Subjects = subjects, Students = students,
            Papers = (from e in exams from s in subjects select new ExamPaper(e.Id, 1, s.Id, m(100), m(33))).ToDictionary(p => (p.ExamId, p.SubjectId)),
            Entries = (from st in students from e in exams from s in subjects
                       select (Key: (st.EnrollmentId, e.Id, s.Id), Entry: new MarkEntry(m(90 - 30 * st.EnrollmentId + 10 * s.Id), false))).ToDictionary(x => x.Key, x => x.Entry),
        };
        // As ReportCardService does: the class's results, each with the student's details beside it.
        var cards = ResultCalculator.Calculate(data, GradeScale.Cbse).Select(r => new ReportCardData
        {
            Result = r, Exams = data.Exams, Papers = data.Papers, SessionName = "2026-27", ClassSection = "VII-A",
            FatherName = "Rakesh", DateOfBirth = new DateOnly(2014, 5, 1), Photo = Image, ClassSize = students.Count,
            Attendance = r.Student.StudentId == 1 ? new AttendanceSummary(180, 7, 0, 3) : null, Remarks = "Works hard.",
        }).ToList();

        // Cards come from ResultCalculator in class order, so page i is expected to belong to
        // students[i].
        var doc = Render(new ReportCardDocument(cards, School, GradeScale.Cbse));

        Assert.Equal(3, doc.Pages.Length);
        for (var i = 0; i < 3; i++)
            Has(doc.Pages[i], "REPORT CARD — SESSION 2026-27", students[i].Name, "Half Yearly Annual", "Mathematics", "/ 100", $"{i + 1} of 3");
        // Only student 1 has an attendance summary. Its expected 181.5 of 190 days is 95.5% when
        // rounded to one decimal.
        Has(doc.Pages[0], "181.5 of 190 days (95.5%)", "Pass");
        // Student 3 has no attendance, so "Not recorded" is expected, along with "Needs
        // improvement" for the lowest marks.
        Has(doc.Pages[2], "Not recorded", "Needs improvement");
    }

    [Fact]
    public void Every_kind_of_certificate_fits_one_page_and_a_cancelled_one_still_prints_marked()
    {
        // The fields CertificateService.PrepareAsync gathers for a student.
        var fields = new Dictionary<string, string>
        {
            ["name"] = "Aarav Sharma", ["father"] = "Rakesh Sharma", ["mother"] = "Sunita Sharma", ["gender"] = "Male",
            ["admissionNo"] = "A-1021", ["dob"] = "01-05-2014", ["classSection"] = "VII-A", ["session"] = "2026-27", ["conduct"] = "Good",
            ["studiedFrom"] = "2024-25 to 2026-27", ["purpose"] = "passport application",
            ["feeItems"] = CertificateFields.EncodeFeeItems([("Tuition fee", new Money(1_200_000)), ("Transport", new Money(150_050))]),
        };
        // Issues a certificate of the given type from the shared fields. It asserts one A4 page
        // carrying the school, the upper-cased title, the number, the issue date and the name,
        // then returns the text for type-specific checks.
        string Print(CertificateType type, bool cancelled = false)
        {
            var certificate = new Certificate { Type = type, SerialNo = 7, IssuedOn = new DateOnly(2027, 3, 31), Fields = fields, IsCancelled = cancelled, AdmissionNo = "A-1021" };
            var doc = Render(new CertificateDocument(certificate, School));
            Assert.Equal((596, 842), Size(Assert.Single(doc.Pngs)));
            Has(doc.Text, "Green Valley School", certificate.TypeTitle.ToUpperInvariant(), certificate.Number, "31-Mar-2027", "Aarav Sharma");
            return doc.Text;
        }

        Has(Print(CertificateType.Transfer), "Admission no. A-1021", "Name of the pupil", "Mother's name", "Sunita Sharma", "Prepared by");
        var bonafide = Print(CertificateType.Bonafide, cancelled: true);
        // A cancelled certificate still renders, with "CANCELLED" added.
        Has(bonafide, "CANCELLED", "son of Rakesh Sharma", "is a bonafide student", "his date of birth is 01-05-2014", "passport application");
        var character = Print(CertificateType.Character);
        Has(character, "during 2024-25 to 2026-27", "character have been good", "Place: Jaipur");
        // Only the cancelled bonafide certificate should carry the mark.
        Assert.Equal(0, Count(character, "CANCELLED"));
        // The fee items are 1_200_000 + 150_050 = 1_350_050 hundredths, or ₹13,500.50, which gives
        // the paise in the words. "₹1,500.50" is the transport item alone.
        Has(Print(CertificateType.Fee), "Tuition fee", "₹1,500.50", "Rupees Thirteen Thousand Five Hundred and Fifty Paise Only");
    }

    [Fact]
    public void Id_cards_print_ten_to_a_sheet_with_every_student_on_one()
    {
        // Eleven cards are made so that the second sheet holds just one; only card 1 has a photo.
        var cards = Enumerable.Range(1, 11).Select(i => new IdCardData
        {
            Name = $"Student {i:00}", AdmissionNo = $"A-{1000 + i}", ClassSection = "VII-A", RollNo = i, FatherName = "Rakesh Sharma",
            DateOfBirth = new DateOnly(2014, 5, i), BloodGroup = "B+", Mobile = "9829012345", Address = "12 Station Road, Jaipur",
            Photo = i == 1 ? Image : null,
        }).ToList();

        var doc = Render(new IdCardDocument(cards, School, "2026-27", new DateOnly(2027, 3, 31)));

        Assert.Equal(2, doc.Pages.Length);
        // Each of the ten cards on the first sheet repeats the validity line.
        Assert.Equal(10, Count(doc.Pages[0], "Valid till 31-Mar-2027"));
        // "PHOTO" is expected on the sheet where nine of the ten cards have no photo.
        Has(doc.Pages[0], "Student 01", "Student 10", "Roll 10", "PHOTO", "Session 2026-27");
        Has(doc.Pages[1], "Student 11", "Roll 11", "Blood B+");
    }

    [Fact]
    public void Salary_slips_print_two_to_a_page_with_net_pay_in_words()
    {
        // The expected nets imply Basic is ₹30,000 and HRA's 2_000 is 20% of basic, or ₹6,000.
        // That gives ₹36,000 with no loss of pay, and 36,000 × 28.5 ⁄ 30 = 34,200 with 1.5 days'
        // loss of pay.
        StructureLine[] structure =
        [
            new(1, "Basic", ComponentKind.Earning, ComponentCalc.Fixed, null, true, 3_000_000),
            new(2, "HRA", ComponentKind.Earning, ComponentCalc.PercentOfBasic, null, false, 2_000),
        ];
        // As PayrollRepository stores a slip: the calculator's lines and totals beside the staff's details.
        PayrollSlip Slip(string name, decimal lop)
        {
            // The slip keeps the calculator's own totals and lines, as stored slips do.
            var calc = PayrollCalculator.Calculate(new SlipInput { Structure = structure, DaysInMonth = 30, LopDays = lop });
            return new PayrollSlip
            {
                Month = "2026-04", DaysInMonth = 30, LopDays = lop, Gross = calc.Gross, TotalDeductions = calc.TotalDeductions, Net = calc.Net,
                Earnings = calc.Earnings, Deductions = calc.Deductions, PaidOn = new DateOnly(2026, 5, 1),
                Staff = new SlipStaff(name, "E-" + name[0], "TGT", "Science", new DateOnly(2019, 7, 1), new PayDetails { BankName = "SBI", BankAccount = "1234567890" }),
            };
        }

        // Three slips at two per page need two pages, with one slip on the second.
        var doc = Render(new SalarySlipDocument([Slip("Meena Gupta", 0), Slip("Ravi Kumar", 1.5m), Slip("Sara Khan", 0)], School));

        Assert.Equal(2, doc.Pages.Length);
        Assert.Equal(2, Count(doc.Pages[0], "SALARY SLIP"));
        Assert.Equal(1, Count(doc.Pages[1], "SALARY SLIP"));
        // "None" is expected on the first page, where no deduction components exist in the
        // structure.
        Has(doc.Pages[0], "Meena Gupta", "April 2026", "Bank transfer on 01-May-2026", "SBI · 1234567890", "None", "Rupees Thirty Six Thousand Only",
            "Ravi Kumar", "30 in month · 28.5 paid · 1.5 loss of pay", "Rupees Thirty Four Thousand Two Hundred Only");
        Has(doc.Pages[1], "Sara Khan");
    }

    [Fact]
    public void A_long_table_report_runs_over_pages_repeating_its_header_and_ends_with_the_totals()
    {
        ReportColumn[] columns = [new("#", 0.4f, ColumnAlign.Right), new("Student", 3), new("Amount (₹)", 1.2f, ColumnAlign.Right)];
        // 130 rows are enough to run past two A4 pages. The names are zero-padded to three digits,
        // so no pupil name is contained in another, and the single-occurrence check at 197 stays
        // exact.
        var rows = Enumerable.Range(1, 130).Select(i => new[] { i.ToString(), $"Pupil{i:000}", "1,000.00" }).ToList();
        // The totals row uses Indian digit grouping, 1,30,000.00.
        var report = new ReportTable { Title = "Fee collection register", Subtitle = "April 2026", Columns = columns, Rows = rows, Totals = ["", "Total", "1,30,000.00"] };

        var doc = Render(new TableReportDocument(report, School));

        var n = doc.Pages.Length;
        Assert.True(n > 2);
        Assert.All(doc.Pngs, p => Assert.Equal((596, 842), Size(p)));
        for (var i = 0; i < n; i++)
            Has(doc.Pages[i], "Green Valley School", "Fee collection register", "# Student Amount (₹)", "130 rows", $"Page {i + 1} of {n}");
        // Each row appears exactly once, so no row is lost or repeated at a page break.
        Assert.All(rows, r => Assert.Equal(1, Count(doc.Text, r[1])));
        Assert.Equal(1, Count(doc.Text, "1,30,000.00"));
        // The totals print once, straight after the last row on the last page.
        Has(doc.Pages[^1], "Pupil130 1,000.00 Total 1,30,000.00");

        // Landscape swaps the A4 sides to 842 × 596 points. Without Totals, no "Total" row
        // appears.
        var wide = Render(new TableReportDocument(new ReportTable { Title = "Roster", Columns = columns, Rows = rows[..3], Landscape = true }, School));
        Assert.Equal((842, 596), Size(Assert.Single(wide.Pngs)));
        Assert.Equal(0, Count(wide.Text, "Total"));
    }

    // ---- rendering, and reading the PDF back ----

    private sealed record Rendered(List<byte[]> Pngs, string[] Pages) { public string Text => string.Join("\n", Pages); }

    /// <summary>Renders the PDF and the PNG pages, checking each is well formed and that they agree on the page count.</summary>
    private static Rendered Render(IDocument document)
    {
        // GeneratePdf writes to a path, so a temporary file is used and then deleted; its bytes
        // are checked afterwards.
        var path = Path.GetTempFileName();
        document.GeneratePdf(path);
        var pdf = File.ReadAllBytes(path);
        File.Delete(path);
        // Every PDF begins with the "%PDF-" header.
        Assert.Equal("%PDF-"u8.ToArray(), pdf[..5]);
        // At 72 dpi one pixel is one point, which is what Size relies on.
        var pngs = document.GenerateImages(new ImageGenerationSettings { RasterDpi = 72, ImageFormat = ImageFormat.Png }).ToList();
        // The eight bytes are the fixed PNG signature.
        Assert.All(pngs, p => Assert.Equal(Convert.FromHexString("89504E470D0A1A0A"), p[..8]));
        var pages = PdfText(pdf);
        Assert.Equal(pngs.Count, pages.Length);
        return new(pngs, pages);
    }

    // At 72 dpi a PNG's width and height in pixels are the page's size in points.
    private static (int W, int H) Size(byte[] png) =>
        (BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(png.AsSpan(20)));

    /// <summary>Each page's text: every run's glyphs mapped back through its font's ToUnicode table.</summary>
    private static string[] PdfText(byte[] pdf)
    {
        // Latin-1 maps each byte to one char and back, so the compressed stream bytes survive the
        // round trip into Stream. The regex keys each "N 0 obj … endobj" body by N and matches
        // lazily, so each body stops at its own endobj.
        var objects = Regex.Matches(Encoding.Latin1.GetString(pdf), @"(\d+) 0 obj(.*?)endobj", RegexOptions.Singleline)
            .ToDictionary(m => m.Groups[1].Value, m => m.Groups[2].Value);
        // Returns the object number that an indirect reference "key N 0 R" points to in the given
        // object.
        string Ref(string obj, string key) => Regex.Match(objects[obj], key + @" (\d+) 0 R").Groups[1].Value;
        string Stream(string obj)
        {
            // Takes the bytes between "stream" and the last "endstream" in the object and inflates
            // them with zlib.
            var raw = Regex.Match(objects[obj], @"stream\r?\n(.*)endstream", RegexOptions.Singleline).Groups[1].Value;
            using var z = new ZLibStream(new MemoryStream(Encoding.Latin1.GetBytes(raw)), CompressionMode.Decompress);
            return new StreamReader(z, Encoding.Latin1).ReadToEnd();
        }
        Dictionary<int, string> ToUnicode(string font)
        {
            var map = new Dictionary<int, string>();
            // Matches both single mappings "<src> <dst>" and ranges "<first> <last> <dst>"; the
            // optional third group tells them apart.
            foreach (Match m in Regex.Matches(Stream(Ref(font, "/ToUnicode")), "<(\\w+)> <(\\w+)>(?: <(\\w+)>)?"))
            {
                var range = m.Groups[3].Success;
                int first = Convert.ToInt32(m.Groups[1].Value, 16), last = range ? Convert.ToInt32(m.Groups[2].Value, 16) : first;
                var to = Encoding.BigEndianUnicode.GetString(Convert.FromHexString(m.Groups[range ? 3 : 2].Value));
                // In a range, the target's last UTF-16 char is stepped by the glyph's offset. For
                // example, <0010> <0012> <0041> maps 0x10 to A, 0x11 to B and 0x12 to C.
                for (var g = first; g <= last; g++) map[g] = to[..^1] + (char)(to[^1] + g - first);
            }
            return map;
        }
        // The \b stops "/Type /Pages" from matching, so only leaf page objects are read, in the
        // order they sit in the file.
        return objects.Where(o => Regex.IsMatch(o.Value, @"/Type /Page\b")).Select(page =>
        {
            // Maps each font resource name of the page, such as F1, to that font's glyph-to-text
            // table.
            var fonts = Regex.Matches(page.Value, @"/(F\d+) (\d+) 0 R").ToDictionary(m => m.Groups[1].Value, m => ToUnicode(m.Groups[2].Value));
            var text = new StringBuilder();
            var map = new Dictionary<int, string>();
            // "Tf" switches the current font and "Tj" shows a hex string of glyphs. Each glyph is
            // four hex digits, and any glyph missing from the map reads as "?".
            foreach (Match m in Regex.Matches(Stream(Ref(page.Key, "/Contents")), @"/(F\d+) [\d.]+ Tf|<([0-9A-F]*)> Tj"))
            {
                // A font selection replaces the map used for every following Tj until the next Tf.
                if (m.Groups[1].Success) map = fonts[m.Groups[1].Value];
                else text.AppendJoin("", m.Groups[2].Value.Chunk(4).Select(c => map.GetValueOrDefault(Convert.ToInt32(new string(c), 16), "?"))).Append(' ');
            }
            // A space follows each run; Has and Count remove it again.
            return text.ToString();
        }).ToArray();
    }

    // Text drawn word by word or letter by letter (letter-spaced) reads the same without spaces.
    private static string Squeeze(string s) => Regex.Replace(s, @"\s+", "");

    /// <summary>
    /// Passes only if every part occurs in the text, with whitespace ignored in both.
    /// </summary>
    private static void Has(string text, params string[] parts) => Assert.All(parts, p => Assert.Contains(Squeeze(p), Squeeze(text)));

    /// <summary>
    /// The part is escaped so that characters such as "(", "." and "₹" match literally; overlapping
    /// occurrences are not counted.
    /// </summary>
    private static int Count(string text, string part) => Regex.Matches(Squeeze(text), Regex.Escape(Squeeze(part))).Count;
}
