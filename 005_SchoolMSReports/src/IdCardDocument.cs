using QRCoder;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Common;

namespace SchoolMS.Reports;

/// <summary>One student's ID card, flat off the read model.</summary>
public sealed class IdCardData
{
    public required string Name { get; init; }
    public required string AdmissionNo { get; init; }
    public string ClassSection { get; init; } = "";
    public int? RollNo { get; init; }
    public string FatherName { get; init; } = "";
    public DateOnly? DateOfBirth { get; init; }
    public string BloodGroup { get; init; } = "";
    public string Mobile { get; init; } = "";
    public string Address { get; init; } = "";
    public byte[]? Photo { get; init; }
}

/// <summary>
/// ID cards printed ten to an A4 sheet in five rows of two — the standard
/// 85.6 × 54 mm credit-card format,
/// so the print comes out at real card size for lamination. Every child on
/// a page shares the session and valid-till date.
///
/// The page is a Column; each pair of cards is a Row inside it.
/// </summary>
public sealed class IdCardDocument : IDocument
{
    // Credit-card size, fixed in mm.
    public const float CardWidth = 85.6f;
    public const float CardHeight = 54f;

    private const int PerPage = 10;   // five rows of two, filling an A4
    private const string Accent = "#1E3A8A";
    private const string Muted = "#475569";

    private readonly IReadOnlyList<IdCardData> _cards;
    private readonly SchoolProfile _school;
    private readonly string _sessionName;
    private readonly DateOnly _validTill;

    public IdCardDocument(
        IReadOnlyList<IdCardData> cards,
        SchoolProfile school,
        string sessionName,
        DateOnly validTill)
    {
        // Runs in the constructor so the license and font settings are in place before QuestPDF
        // composes anything.
        PdfSetup.EnsureInitialized();
        _cards = cards;
        _school = school;
        _sessionName = sessionName;
        _validTill = validTill;
    }

    public DocumentMetadata GetMetadata() => new()
    {
        Title = "Student ID cards",
        Author = _school.Name,
        Creator = "SchoolMS"
    };

    public void Compose(IDocumentContainer container)
    {
        // Each page takes up to ten cards, and the last page may hold fewer. An empty list adds no
        // pages.
        foreach (var chunk in _cards.Chunk(PerPage))
        {
            container.Page(page =>
            {
                page.Size(PageSizes.A4);
                // 7 + 5 × 54 + 4 × 2.5 + 7 = 294mm — within A4's 297,
                // so the sheet cannot push onto page two.
                page.MarginVertical(7, Unit.Millimetre);
                page.MarginHorizontal(0, Unit.Millimetre);
                // A4's 210mm minus 2 × 85.6mm cards leaves 38.8.
                page.DefaultTextStyle(t => t.FontFamily(PdfSetup.Fonts).FontSize(6.8f).FontColor("#0F172A"));

                // With 5mm between the cards, 38.8 - 5 leaves 33.8mm, which AlignCenter splits to
                // about 16.9mm on each side of a row.
                page.Content().AlignCenter().Column(col =>
                {
                    col.Spacing(2.5f, Unit.Millimetre);

                    foreach (var pair in chunk.Chunk(2))
                    {
                        col.Item().Row(row =>
                        {
                            row.Spacing(5, Unit.Millimetre);
                            foreach (var card in pair)
                                row.ConstantItem(CardWidth, Unit.Millimetre)
                                   .Height(CardHeight, Unit.Millimetre)
                                   .Element(c => Card(c, card));

                            // An odd final card keeps the row two-wide.
                            if (pair.Length == 1)
                                row.ConstantItem(CardWidth, Unit.Millimetre);
                        });
                    }
                });
            });
        }
    }

    private void Card(IContainer container, IdCardData card)
    {
        // Height budget is 12mm header plus 35.5mm identity row, which is 47.5mm. The footer's
        // ExtendVertical takes the remaining 6.5mm of the 54mm card.
        container
            .Border(0.4f)
            .BorderColor("#CBD5E1")
            .Column(col =>
            {
                // Header band: the logo mark on the left, the name in the
                // middle, the card label on the right.
                col.Item().Height(12, Unit.Millimetre).Background(Accent)
                    .PaddingHorizontal(2.5f, Unit.Millimetre)
                    .Row(row =>
                    {
                        // A zero-length logo counts as no logo. The name's left padding repeats
                        // this test so the name sits flush left when there is none.
                        if (_school.Logo is { Length: > 0 } logo)
                            row.ConstantItem(9, Unit.Millimetre)
                               .AlignMiddle()
                               .Height(9, Unit.Millimetre)
                               .Background(Colors.White).Padding(0.5f)   // reads against deep blue
                               .Image(logo).FitArea();

                        // School name comes from settings, so a long one is
                        // ellipsised rather than allowed to wrap and touch
                        // the band's edge.
                        row.RelativeItem()
                           .PaddingLeft(_school.Logo is { Length: > 0 } ? 2 : 0, Unit.Millimetre)
                           .AlignMiddle()
                           .Column(c =>
                           {
                               c.Item().Text(_school.Name).Bold().FontSize(9.5f).FontColor(Colors.White).ClampLines(1);
                               // Blank city or phone parts are dropped, so no dangling separator
                               // appears, and the whole line is omitted when both are blank.
                               var place = string.Join(" · ", new[] { _school.City, _school.Phone }.Where(s => !string.IsNullOrWhiteSpace(s)));
                               if (place.Length > 0)
                                   c.Item().Text(place).FontSize(6f).FontColor("#C7D2FE").ClampLines(1);
                           });

                        // Fixed width and two lines, so the label never collides
                        // with the name and sits flush right of the card.
                        row.ConstantItem(16, Unit.Millimetre).AlignMiddle().AlignRight()
                           .Text("STUDENT\nID CARD")
                           .Bold().FontSize(5.5f).LetterSpacing(0.08f).FontColor(Colors.White).AlignRight();
                    });

                // Identity row: photo + name + details + QR, all inside the
                // card above the footer band.
                col.Item().Height(35.5f, Unit.Millimetre)
                    .PaddingHorizontal(2.5f, Unit.Millimetre).PaddingTop(2, Unit.Millimetre)
                    .Row(row =>
                    {
                        // The 20mm photo column plus the 15mm QR column and 5mm of side padding
                        // leave 45.6mm for the details column, and 43.1mm after its own left
                        // padding.
                        row.ConstantItem(20, Unit.Millimetre).Column(c =>
                        {
                            // The 25mm photo plus the blood-group line must fit in the 33.5mm left
                            // after the row's top padding.
                            var photo = c.Item().Height(25, Unit.Millimetre).Border(0.6f).BorderColor(Accent).Background("#F1F5F9");
                            if (card.Photo is { Length: > 0 } image)
                                photo.Image(image).FitArea();
                            else
                                photo.AlignCenter().AlignMiddle().Text("PHOTO").FontSize(6).FontColor("#94A3B8");
                            if (!string.IsNullOrWhiteSpace(card.BloodGroup))
                                c.Item().PaddingTop(1.2f, Unit.Millimetre).AlignCenter()
                                    .Text(t =>
                                    {
                                        // Small muted label, bold red group.
                                        t.Span("Blood ").FontSize(6).FontColor(Muted);
                                        t.Span(card.BloodGroup).Bold().FontSize(7.5f).FontColor("#B91C1C");
                                    });
                        });

                        row.RelativeItem().PaddingLeft(2.5f, Unit.Millimetre).Column(c =>
                        {
                            c.Spacing(0.6f, Unit.Millimetre);
                            // Names longer than 24 characters drop to 7.6pt, but still clamp to
                            // one line when even that is too wide.
                            c.Item().Text(card.Name).Bold()
                                .FontSize(card.Name.Length > 24 ? 7.6f : 9).ClampLines(1);

                            // Roll is appended only when present. Detail hides the whole row when
                            // the class is blank and there is no roll.
                            Detail(c, "Class", card.ClassSection + (card.RollNo is { } r ? $"  ·  Roll {r}" : ""));
                            Detail(c, "Adm. no.", card.AdmissionNo);
                            Detail(c, "Father", card.FatherName);
                            Detail(c, "Date of birth", Formats.ToDisplay(card.DateOfBirth));
                            Detail(c, "Mobile", card.Mobile);
                            Detail(c, "Address", card.Address);
                        });

                        // The QR carries the school, student, admission number,
                        // class and session. Stays inside the card above
                        // the footer; ~15mm is comfortably
                        // scannable on an ID card.
                        row.ConstantItem(15, Unit.Millimetre).AlignBottom().Column(c =>
                        {
                            // The fixed 15 × 15mm box keeps the code square whatever pixel size
                            // the PNG has.
                            c.Item().Width(15, Unit.Millimetre).Height(15, Unit.Millimetre).Image(Qr(card));
                            c.Item().PaddingTop(1, Unit.Millimetre).AlignCenter()
                                .Text("Principal").FontSize(5f).FontColor(Muted);
                        });
                    });

                // Footer band.
                col.Item().ExtendVertical()
                    .Background("#E0E7FF").PaddingHorizontal(2.5f, Unit.Millimetre)
                    .AlignMiddle()
                    .Row(row =>
                    {
                        row.RelativeItem().Text("Session " + _sessionName)
                           .FontSize(6).SemiBold().FontColor(Accent);
                        // The date uses the same display format as the date of birth, so both read
                        // alike on the card.
                        row.RelativeItem().AlignRight().Text("Valid till " + Formats.ToDisplay(_validTill))
                           .FontSize(6).FontColor(Accent);
                    });
            });
    }

    private static void Detail(ColumnDescriptor c, string label, string value)
    {
        // Blank or whitespace values drop the entire row, so later rows move up instead of leaving
        // gaps.
        if (string.IsNullOrWhiteSpace(value)) return;

        // Fixed-width label column; the value is clamped to one line.
        c.Item().Row(r =>
        {
            // The 15.5mm label width fits "Date of birth" at the default 6.8pt and keeps every
            // value starting at the same x.
            r.ConstantItem(15.5f, Unit.Millimetre).Text(label).FontColor(Muted);
            r.RelativeItem().Text(value).SemiBold().ClampLines(1);
        });
    }

    private byte[] Qr(IdCardData card)
    {
        // Fields are newline-separated and always present, even when empty (for example "Class: "
        // with no class). A longer payload forces a denser code into the same 15mm.
        var payload = $"{_school.Name}\nStudent: {card.Name}\n"
                    + $"Adm. no.: {card.AdmissionNo}\nClass: {card.ClassSection}\nSession: {_sessionName}";

        // ECC level M lets a scanner recover from roughly 15% damage, such as scuffs on a
        // laminated card.
        using var payloadData = QRCodeGenerator.GenerateQrCode(payload, QRCodeGenerator.ECCLevel.M);
        // QRCoder picks the minimum version for the payload. ModuleSize 8
        // keeps the raster crisp when QuestPDF scales the PNG down into the
        // card's 15mm slot.
        var png = new PngByteQRCode(payloadData);
        // These are eight pixels per module, a dark RGBA colour matching the body text (#0F172A),
        // a white background, and a drawn quiet zone so scanners find the code's edge.
        return png.GetGraphic(
            8,
            new byte[] { 15, 23, 42, 255 },
            new byte[] { 255, 255, 255, 255 },
            true);
    }
}
