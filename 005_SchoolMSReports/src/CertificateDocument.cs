/*
 * Renders one certificate record as a single A4 QuestPDF page. Compose draws a double border
 * around the content. Its primary layer stacks the letterhead, the upper-cased type title, a
 * number and date row, a type-specific body and the signature slots. A second layer adds a rotated
 * translucent mark when the certificate is cancelled. Body picks one of three layouts: a numbered
 * transfer table, a fee table with a total, or a paragraph shared by the other types. Every
 * section reads the certificate and school profile kept by the constructor.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using SchoolMS.Core;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Certificates;
using SchoolMS.Core.Common;

namespace SchoolMS.Reports;

/// <summary>
/// The printable A4 certificate — school letterhead, body and signature blocks. Compact, formal
/// layouts so every body fits a single page at normative font sizes. A cancelled certificate
/// carries a large diagonal "CANCELLED" mark across the sheet.
/// </summary>
public sealed class CertificateDocument : IDocument
{
    // Colour palette.
    private const string Ink = "#0F172A";
    private const string Muted = "#475569";
    private const string Accent = "#1E3A8A";

    /// <summary>
    /// Set once by the constructor and read by every section method during Compose.
    /// </summary>
    private readonly Certificate _certificate;
    private readonly SchoolProfile _school;

    /// <summary>
    /// Calls PdfSetup.EnsureInitialized before storing the inputs, so that call has run before this
    /// document is composed.
    /// </summary>
    public CertificateDocument(Certificate certificate, SchoolProfile school)
    {
        PdfSetup.EnsureInitialized();
        _certificate = certificate;
        _school = school;
    }

    /// <summary>
    /// The title joins the type title and the number with a single space, for example "Transfer
    /// Certificate" and "TC-12" give "Transfer Certificate TC-12".
    /// </summary>
    public DocumentMetadata GetMetadata()
        => new() { Title = _certificate.TypeTitle + " " + _certificate.Number, Author = _school.Name, Creator = "SchoolMS" };

    public void Compose(IDocumentContainer container)
    {
        container.Page(page =>
        {
            page.Size(PageSizes.A4);
            page.Margin(12, Unit.Millimetre);
            // This default style applies to all text below unless a call overrides size, colour or
            // weight. PdfSetup.Fonts supplies the font family.
            page.DefaultTextStyle(t => t.FontFamily(PdfSetup.Fonts).FontSize(10.5f).FontColor(Ink));

            // Double border around the sheet, like the issued printed certificates.
            page.Content()
                .Border(1.6f).BorderColor(Accent)
                .Padding(3)
                .Border(0.5f).BorderColor(Accent)
                .Padding(18)
                .Layers(layers =>
                {
                    // The primary layer sets the size of the layered area. The optional cancelled
                    // layer is drawn over it without changing the layout.
                    layers.PrimaryLayer().Column(col =>
                    {
                        col.Spacing(10);

                        col.Item().Element(Letterhead);

                        col.Item().PaddingTop(4).AlignCenter()
                            .Text(_certificate.TypeTitle.ToUpperInvariant())
                            .FontSize(17).Bold().FontColor(Accent).LetterSpacing(0.08f);

                        // Relative items share the row width equally. A transfer certificate gets
                        // three thirds, with the admission number in the middle. Every other type
                        // gets two halves, with the number on the left and the date on the right.
                        col.Item().Row(row =>
                        {
                            row.RelativeItem().Text(t =>
                            {
                                t.Span("No. ").FontColor(Muted);
                                t.Span(_certificate.Number).Bold();
                            });

                            if (_certificate.Type == CertificateType.Transfer)
                            {
                                row.RelativeItem().AlignCenter().Text(t =>
                                {
                                    t.Span("Admission no. ").FontColor(Muted);
                                    t.Span(_certificate.AdmissionNo).Bold();
                                });
                            }

                            row.RelativeItem().AlignRight().Text(t =>
                            {
                                t.Span("Date: ").FontColor(Muted);
                                t.Span(Formats.ToDisplay(_certificate.IssuedOn)).Bold();
                            });
                        });

                        col.Item().PaddingTop(6).Element(Body);

                        col.Item().Element(Signatures);
                    });

                    // The leading 40 in the colour is its alpha byte, roughly a quarter opacity,
                    // so the text underneath stays readable through the mark.
                    if (_certificate.IsCancelled)
                    {
                        // No Background() here — it fills opaquely and would hide the whole sheet.
                        layers.Layer()
                            .AlignCenter().AlignMiddle()
                            .Rotate(-30)
                            .Text("CANCELLED")
                                .FontSize(72).Bold().FontColor("#40DC2626").LetterSpacing(0.1f);
                    }
                });

            // The footer sits outside the bordered content area and repeats the number and issue
            // date in small grey text.
            page.Footer().PaddingTop(4).AlignCenter()
                .Text(_certificate.Number + " · issued on " + Formats.ToDisplay(_certificate.IssuedOn)
                      + " · computer generated, valid with signature and school seal")
                .FontSize(7).FontColor("#94A3B8");
        });
    }

    // ---- sections -------------------------------------------------------

    private void Letterhead(IContainer container)
    {
        // The logo sits on the left, the centred text in the middle, and an empty spacer of the
        // same width on the right. This keeps the school name centred on the sheet rather than in
        // the space left after the logo.
        container.BorderBottom(1).BorderColor(Accent).PaddingBottom(10).Row(row =>
        {
            byte[]? logo = _school.Logo;
            if (logo is { Length: > 0 })
            {
                row.ConstantItem(64).Height(64).Image(logo).FitArea();
            }

            row.RelativeItem().AlignCenter().AlignMiddle().Column(col =>
            {
                col.Item().AlignCenter().Text(_school.Name).FontSize(19).Bold().FontColor(Accent);

                if (!string.IsNullOrWhiteSpace(_school.FullAddress))
                {
                    col.Item().AlignCenter().Text(_school.FullAddress).FontSize(9).FontColor(Muted);
                }

                // Each part becomes an empty string when its source is blank. The affiliation part
                // only appears when AffiliationNo is set, and it is prefixed with Board. Email is
                // taken as it is.
                string[] contact =
                {
                    string.IsNullOrWhiteSpace(_school.AffiliationNo) ? "" : _school.Board + " Affiliation No. " + _school.AffiliationNo,
                    string.IsNullOrWhiteSpace(_school.Phone) ? "" : "Phone " + _school.Phone,
                    _school.Email,
                };
                // Blank parts are dropped before joining, so no stray separators appear. For
                // example, with no affiliation, phone "123" and a blank email, the line is just
                // "Phone 123".
                string line = string.Join("  ·  ", contact.Where(s => !string.IsNullOrWhiteSpace(s)));
                // When every part is blank the joined line is empty, and the contact row is left
                // out entirely.
                if (line.Length > 0)
                {
                    col.Item().AlignCenter().Text(line).FontSize(8.5f).FontColor(Muted);
                }
            });

            // Uses the same test as the left logo, so the right spacer exists exactly when the
            // logo does.
            byte[]? logoAgain = _school.Logo;
            if (logoAgain is { Length: > 0 })
            {
                row.ConstantItem(64);  // Balance the logo on the left.
            }
        });
    }

    /// <summary>
    /// Returns the field value, or an em dash when it is null or empty, so missing facts show a
    /// visible placeholder instead of a gap.
    /// </summary>
    private string V(string key) => _certificate.Field(key) is { Length: > 0 } v ? v : "—";

    private void Body(IContainer container)
    {
        // Any type other than Transfer or FeePaid falls through to the paragraph layout.
        switch (_certificate.Type)
        {
            case CertificateType.Transfer:
                TransferBody(container);
                break;
            case CertificateType.FeePaid:
                FeeBody(container);
                break;
            default:
                ParagraphBody(container);
                break;
            // Bonafide and Character share the paragraph layout; only the facts differ.
        }
    }

    /// <summary>
    /// Three columns hold the serial number, the label and the value. Rows follow the order of
    /// CertificateFields.Transfer, and each value goes through V, so a missing one prints a dash.
    /// </summary>
    private void TransferBody(IContainer container)
    {
        container.Table(t =>
        {
            t.ColumnsDefinition(c =>
            {
                c.ConstantColumn(24);
                c.RelativeColumn(1.25f);
                c.RelativeColumn(1f);
            });

            // The serial starts at 1 for the first field, giving "1.", "2." and so on.
            int n = 0;
            foreach (CertificateFieldSpec spec in CertificateFields.Transfer)
            {
                n++;
                t.Cell().Element(Line).Text($"{n}.").FontSize(8.5f).FontColor(Muted);
                t.Cell().Element(Line).PaddingRight(10).Text(spec.Label).FontSize(8.5f).FontColor(Muted);
                t.Cell().Element(Line).Text(V(spec.Key)).FontSize(9.5f).SemiBold();
            }
        });
    }

    /// <summary>
    /// Applied to every cell of a transfer row, so the thin bottom rules line up across all three
    /// columns.
    /// </summary>
    private static IContainer Line(IContainer c)
        => c.BorderBottom(0.4f).BorderColor("#CBD5E1").PaddingVertical(2.8f);

    /// <summary>
    /// Builds one justified paragraph. Gender is passed as stored to CertificateWording, and the
    /// wording branches on Type. Bonafide gets enrolment wording, and any other type that reaches
    /// here gets the conduct wording.
    /// </summary>
    private void ParagraphBody(IContainer container)
    {
        string gender = _certificate.Field("gender");
        string relation = CertificateWording.Relation(gender);      // son / daughter
        string possessive = CertificateWording.Possessive(gender);  // his / her

        container.PaddingTop(16).PaddingHorizontal(6).Column(col =>
        {
            col.Spacing(14);

            col.Item().Text("TO WHOM IT MAY CONCERN").Bold().LetterSpacing(0.05f);

            col.Item().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(12).LineHeight(1.7f));
                t.Justify();
                t.Span("This is to certify that ");
                t.Span(V("name")).Bold();
                t.Span(", " + relation + " of ");
                t.Span(V("father")).Bold();
                t.Span(", admission no. ");
                t.Span(V("admissionNo")).Bold();

                if (_certificate.Type == CertificateType.Bonafide)
                {
                    t.Span(", is a bonafide student of this school, studying in ");
                    t.Span(V("classSection")).Bold();
                    t.Span(" during the academic session ");
                    t.Span(V("session")).Bold();
                    t.Span(".");
                    // Unlike the V fields, the date-of-birth sentence is left out completely when
                    // the field is empty, instead of showing a dash.
                    string dob = _certificate.Field("dob");
                    if (dob is { Length: > 0 })
                    {
                        t.Span(" According to the school records, " + possessive + " date of birth is ");
                        t.Span(dob).Bold();
                        t.Span(".");
                    }
                }
                else
                {
                    t.Span(", has been a student of this school");
                    // The "during …" phrase is optional. Without it the sentence reads "has been a
                    // student of this school, last studying in …".
                    string studiedFrom = _certificate.Field("studiedFrom");
                    if (studiedFrom is { Length: > 0 })
                    {
                        t.Span(" during ");
                        t.Span(studiedFrom).Bold();
                    }
                    t.Span(", last studying in ");
                    t.Span(V("classSection")).Bold();
                    t.Span(". To the best of my knowledge, " + possessive + " conduct and character have been ");
                    // Lower-cased so the conduct value reads naturally mid-sentence. A dash
                    // placeholder is unaffected by this.
                    t.Span(V("conduct").ToLowerInvariant()).Bold();
                    t.Span(".");
                }
            });

            // The purpose sentence is added only when a purpose is recorded.
            string purpose = _certificate.Field("purpose");
            if (purpose is { Length: > 0 })
            {
                col.Item().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(12));
                    t.Span("This certificate is issued for ");
                    t.Span(purpose).Bold();
                    t.Span(".");
                });
            }

            string remarks = _certificate.Field("remarks");
            if (remarks is { Length: > 0 })
            {
                col.Item().Text(remarks).FontSize(12);
            }

            // The closing wish is printed only on Character certificates, not on Bonafide ones.
            if (_certificate.Type == CertificateType.Character)
            {
                col.Item().Text("We wish the student every success in the future.").FontSize(12);
            }
        });
    }

    private void FeeBody(IContainer container)
    {
        // The fee lines come from the encoded "feeItems" field. Table rows and the total both use
        // this decoded list, so the two always match.
        IReadOnlyList<(string Label, Money Amount)> items =
            CertificateFields.DecodeFeeItems(_certificate.Field("feeItems"));
        // The sum starts from Money.Zero, so an empty list gives a zero total. For example, items
        // of 1500 and 500 give 2000, which appears in the Total row and in words.
        Money total = items.Aggregate(Money.Zero, (s, i) => s + i.Amount);

        container.PaddingTop(12).PaddingHorizontal(6).Column(col =>
        {
            col.Spacing(14);

            col.Item().Text(t =>
            {
                t.DefaultTextStyle(s => s.FontSize(12).LineHeight(1.7f));
                t.Justify();
                t.Span("This is to certify that the following fees have been received by the school from the parent / guardian of ");
                t.Span(V("name")).Bold();
                t.Span(", " + CertificateWording.Relation(_certificate.Field("gender")) + " of ");
                t.Span(V("father")).Bold();
                t.Span(", admission no. ");
                t.Span(V("admissionNo")).Bold();
                t.Span(", studying in ");
                t.Span(V("classSection")).Bold();
                t.Span(", for the academic session ");
                t.Span(V("session")).Bold();
                t.Span(".");
            });

            // Fixed widths for the serial and amount columns leave the fee head column to take the
            // remaining width.
            col.Item().Table(t =>
            {
                t.ColumnsDefinition(c =>
                {
                    c.ConstantColumn(34);
                    c.RelativeColumn(1);
                    c.ConstantColumn(130);
                });

                t.Header(h =>
                {
                    h.Cell().Element(Head).Text("#");
                    h.Cell().Element(Head).Text("Fee head");
                    h.Cell().Element(Head).AlignRight().Text("Amount paid");
                });

                // Rows are numbered from 1 in the order the decoder returned them.
                int n = 0;
                foreach ((string label, Money amount) in items)
                {
                    n++;
                    t.Cell().Element(Cell).Text(n.ToString()).FontColor(Muted);
                    t.Cell().Element(Cell).Text(label);
                    t.Cell().Element(Cell).AlignRight().Text(amount.ToString());
                }

                // "Total" spans the serial and fee head columns, so the total amount lands in the
                // amount column under the paid amounts.
                t.Cell().ColumnSpan(2).Element(TotalCell).Text("Total").Bold();
                t.Cell().Element(TotalCell).AlignRight().Text(total.ToString()).Bold();
            });

            // The total is also written out in words under the table, in muted italics.
            col.Item().Text(AmountInWords.Rupees(total)).Italic().FontColor(Muted);

            string purpose = _certificate.Field("purpose");
            if (purpose is { Length: > 0 })
            {
                col.Item().Text(t =>
                {
                    t.DefaultTextStyle(s => s.FontSize(12));
                    t.Span("This certificate is issued for ");
                    t.Span(purpose).Bold();
                    t.Span(".");
                });
            }
        });
    }

    /// <summary>
    /// Header cells are shaded and carry a heavier bottom rule than the body rows.
    /// </summary>
    private static IContainer Head(IContainer c)
        => c.Background("#E2E8F0").BorderBottom(0.75f).BorderColor(Ink)
            .Padding(5).DefaultTextStyle(t => t.Bold().FontSize(9.5f));

    private static IContainer Cell(IContainer c)
        => c.BorderBottom(0.5f).BorderColor("#CBD5E1").Padding(5);

    /// <summary>
    /// A top rule separates the total row from the last fee line.
    /// </summary>
    private static IContainer TotalCell(IContainer c)
        => c.BorderTop(0.75f).BorderColor(Ink).Padding(5);

    /// <summary>
    /// Lays out three equal-width slots along the bottom of the body.
    /// </summary>
    private void Signatures(IContainer container)
    {
        // Transfer certificates get three signatory lines. Other types get a place label, an empty
        // middle slot and the principal. A blank City leaves the label as just "Place: ".
        string[] who = _certificate.Type == CertificateType.Transfer
            ? new[] { "Prepared by", "Checked by", "Principal (with seal)" }
            : new[] { "Place: " + (string.IsNullOrWhiteSpace(_school.City) ? "" : _school.City), "", "Principal (with seal)" };

        // Non-transfer bodies are shorter, so they get more blank space above the signatures: 70
        // points against 36.
        container.PaddingTop(_certificate.Type == CertificateType.Transfer ? 36 : 70).Row(row =>
        {
            foreach (string label in who)
            {
                // The place label is recognised by its prefix and printed as plain text, with no
                // signature line above it.
                bool isPlace = label.StartsWith("Place:", StringComparison.Ordinal);
                row.RelativeItem().PaddingHorizontal(10).AlignBottom().Column(c =>
                {
                    // An empty label still takes its share of the row width, which keeps the
                    // principal's slot at the right edge.
                    if (label.Length == 0)
                    {
                        return;
                    }
                    if (isPlace)
                    {
                        c.Item().Text(label).FontColor(Muted);
                    }
                    else
                    {
                        c.Item().LineHorizontal(0.75f).LineColor(Muted);
                        c.Item().AlignCenter().Text(label).FontSize(9).FontColor(Muted);
                    }
                });
            }
        });
    }
}
