/*
 * Issues certificates and re-prints saved ones. IssueAsync first calls PrepareAsync, which
 * prefills a draft from the student record, the enrollment history and, depending on the
 * certificate type, fees paid, the class order, subjects and attendance. The user then edits and
 * confirms the draft in a dialog. The repository saves the certificate with the collected fields,
 * and ShowAsync renders the PDF preview through PrintService. ShowAsync also re-prints a
 * certificate from its stored details, and ClassInWords spells out the class number for the
 * transfer certificate.
 */
using System.Linq;
using System.Text.RegularExpressions;
using SchoolMS.App.ViewModels.Certificates;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Certificates;
using SchoolMS.Core.Common;
using SchoolMS.Core.Exams;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;
using SchoolMS.Reports;

namespace SchoolMS.App.Services;

public sealed partial class CertificateService(
    CertificateRepository certificates, StudentRepository students, AcademicRepository academic,
    ExamRepository exams, AttendanceRepository attendance, AppSession session, PrintService print, UiService ui)
{
    /// <summary>Collect the details, issue the certificate, and show the PDF.</summary>
    public async Task<Certificate?> IssueAsync(CertificateType type, int studentId)
    {
        // Any failure while preparing, in the dialog or while saving is shown to the user and
        // turns into null, so callers get either an issued certificate or null.
        try
        {
            var draft = await PrepareAsync(type, studentId);
            // A null draft means PrepareAsync has already shown a warning explaining why.
            if (draft is null) return null;

            var dialog = new IssueCertificateDialogViewModel(draft);
            // Cancelling the dialog returns before anything is saved.
            if (!await ui.ShowDialogAsync(dialog)) return null;

            // The session is the draft's enrollment session, which can differ from the app's
            // active session when the student has no enrollment there.
            var issued = await certificates.IssueAsync(
                session.CurrentUser, type, studentId, draft.SessionId, dialog.IssuedOn, dialog.CollectFields());
            ui.ShowToast(type == CertificateType.TransferCertificate
                ? $"{issued.Number} issued. {issued.StudentName} is now marked as TC issued."
                : $"{issued.Number} issued to {issued.StudentName}.", ToastKind.Success);
            // The preview opens only after the save succeeds, so its number and details are the
            // stored ones.
            await ShowAsync(issued);
            return issued;
        }
        catch (Exception ex) { ui.ShowError(ex); return null; }
    }

    /// <summary>Preview (or re-print) an issued certificate from its saved details.</summary>
    public Task ShowAsync(Certificate certificate) => print.ShowDocumentAsync(
        new CertificateDocument(certificate, session.School), $"{certificate.TypeTitle} {certificate.Number}",
        $"{certificate.TypeTitle} {certificate.Number.Replace('/', '-')} {certificate.StudentName}.pdf");

    /// <summary>Work out what we already know about the student, so the user only fills the gap.</summary>
    public async Task<CertificateDraft?> PrepareAsync(CertificateType type, int studentId)
    {
        // A missing student throws, and IssueAsync shows this as an error.
        var student = await students.GetAsync(studentId) ?? throw new InvalidOperationException("Student not found.");
        var history = await students.GetEnrollmentsAsync(studentId);
        // The enrollment in the active session is preferred; otherwise the list's first entry is
        // used, and no enrollment at all stops preparation.
        var current = history.FirstOrDefault(e => e.SessionId == session.SessionId) ?? history.FirstOrDefault();
        if (current is null)
        {
            ui.ShowToast($"{student.Name} is not enrolled in any class, so a certificate cannot be prepared.", ToastKind.Warning);
            return null;
        }

        // These fields are shared by every type; conduct starts as "Good".
        var fields = new Dictionary<string, string>
        {
            ["name"] = student.Name, ["father"] = student.FatherName, ["mother"] = student.MotherName,
            ["gender"] = student.Gender.ToString(), ["admissionNo"] = student.AdmissionNo,
            ["dob"] = Formats.ToDisplay(student.DateOfBirth),
            ["classSection"] = current.ClassSection, ["session"] = current.SessionName,
            ["conduct"] = "Good"
        };
        // Today's date serves as the application date, the fallback leaving date and the draft's
        // issue date.
        var today = DateOnly.FromDateTime(DateTime.Today);

        switch (type)
        {
            case CertificateType.StudiedAndConduct:
                // The list's last entry is taken as the earliest enrollment: "2021-22" with
                // current "2024-25" gives "2021-22 to 2024-25", and a single session gives just
                // its name.
                var first = history[^1].SessionName;
                fields["studiedFrom"] = first == current.SessionName ? first : first + " to " + current.SessionName;
                break;

            case CertificateType.FeeCompletion:
            {
                var paid = await certificates.GetFeesPaidAsync(studentId, current.SessionId);
                if (paid.Count == 0)
                {
                    ui.ShowToast($"No fees are recorded for {student.Name} in {current.SessionName}, so there is nothing to certify.", ToastKind.Warning);
                    return null;
                }
                // The total is stored as a count of paise, so two payments of 1500.00 and 250.50
                // give "175050".
                fields["feeItems"] = CertificateFields.EncodeFeeItems(paid.Select(p => (p.FeeHead, p.Amount)));
                fields["feeTotal"] = paid.Aggregate(SchoolMS.Core.Money.Zero, (s, p) => s + p.Amount).Paise.ToString();
                break;
            }

            case CertificateType.TransferCertificate:
            {
                var classes = await academic.GetClassesAsync();
                var thisClass = classes.FirstOrDefault(c => c.Id == current.ClassId);
                // The next class is the one with the smallest DisplayOrder above the current one;
                // with orders 5, 6 and 7 and the student in 6, it picks 7. If the current class is
                // last or not found, promotion reads "Not applicable".
                var next = thisClass is null ? null
                    : classes.Where(c => c.DisplayOrder > thisClass.DisplayOrder).OrderBy(c => c.DisplayOrder).FirstOrDefault();
                var subjects = await exams.GetClassSubjectsAsync(current.SessionId, current.ClassId);
                var days = AttendanceSummary.From((await attendance.GetStudentHistoryAsync(studentId, current.SessionId)).Values);

                fields["nationality"] = "Indian";
                // Any category other than SC, ST or OBC is written as "No".
                fields["category"] = student.Category is "SC" or "ST" or "OBC" ? student.Category : "No";
                // A missing date of birth leaves the words blank.
                fields["dobWords"] = student.DateOfBirth is { } d ? DateInWords.Format(d) : "";
                // The first-admission class comes from the same earliest enrollment entry used for
                // "studiedFrom".
                fields["firstAdmission"] = $"{Formats.ToDisplay(student.AdmissionDate)}, {history[^1].ClassName}";
                fields["lastClass"] = ClassInWords(current.ClassName);
                fields["failed"] = "No";
                fields["subjects"] = string.Join(", ", subjects.Select(s => s.Name));
                fields["promotion"] = next is null ? "Not applicable" : "Yes, to " + next.Name;
                // If no paid-up month is returned, the field is left blank.
                fields["feesPaidUpTo"] = await certificates.GetMonthlyFeesPaidUpToAsync(studentId, current.SessionId) ?? "";
                fields["concession"] = "No";
                // With no marked days both attendance fields stay blank rather than showing 0.
                fields["workingDays"] = days.MarkedDays == 0 ? "" : days.MarkedDays.ToString();
                // A half day counts as 0.5, so 180 present and 3 half days give "181.5", while a
                // whole number such as 180 prints without a decimal.
                fields["presentDays"] = days.MarkedDays == 0 ? "" : (days.Present + days.HalfDay * 0.5m).ToString("0.#");
                fields["applicationDate"] = Formats.ToDisplay(today);
                // A student with no recorded leaving date gets today's date.
                fields["leavingDate"] = Formats.ToDisplay(student.LeftDate ?? today);
                fields["reason"] = student.LeftReason;
                break;
            }
        }

        return new CertificateDraft(type, studentId, current.SessionId, student.Name, fields, today);
    }

    /// <summary>"8" reads as "8 (Eight)". A name like "Nursery" is left as it is.</summary>
    public static string ClassInWords(string className)
    {
        // Only the first run of digits counts, so "10A" becomes "10A (" followed by the words for
        // 10 and ")". TryParse guards against digit runs too long for an int.
        var match = ClassNumber().Match(className);
        return match.Success && int.TryParse(match.Value, out var n) ? $"{className} ({AmountInWords.Number(n)})" : className;
    }

    [GeneratedRegex(@"\d+")] private static partial Regex ClassNumber();
}

/// <summary>Everything the certificate's fields start from, before the user edits them.</summary>
public sealed record CertificateDraft(
    CertificateType Type,
    int StudentId,
    int? SessionId,
    string StudentName,
    IReadOnlyDictionary<string, string> Fields,
    DateOnly IssuedOn);
