/*
 * Builds ID card data for a list of student ids and passes one combined document to the print
 * service. Each id is loaded one at a time: the student record, the enrollment for the working
 * session, and the photo. Unknown ids are skipped. Any failure is shown through the UI service and
 * not rethrown, so callers need no error handling of their own.
 */
using SchoolMS.App.Services;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;
using SchoolMS.Reports;

namespace SchoolMS.App.ViewModels.Certificates;

/// <summary>
/// Loads everything an ID card needs for a set of students in one pass - profile, current enrollment, photo - and
/// composes the ID card PDF.
/// </summary>
public sealed class IdCardService(StudentRepository students, AppSession session, PrintService print, UiService ui)
{
    /// <summary>
    /// With no working session set, the default is the same calendar day one year from today.
    /// </summary>
    public DateOnly DefaultValidTill => session.WorkingSession?.EndDate ?? DateOnly.FromDateTime(DateTime.Today.AddYears(1));

    public async Task PrintAsync(IReadOnlyList<int> studentIds, DateOnly validTill, string title)
    {
        try
        {
            var cards = new List<IdCardData>();
            foreach (int id in studentIds)
            {
                // Ids that no longer resolve are skipped, so there can be fewer cards than
                // requested ids.
                var student = await students.GetAsync(id);
                if (student == null) continue;
                // Only the current session's enrollment is used; with none, the class/section is
                // blank and the roll number is null.
                var enrollment = (await students.GetEnrollmentsAsync(id)).FirstOrDefault(e => e.SessionId == session.SessionId);
                // The address joins only the non-blank parts, so a blank street address with a
                // city filled in gives just the city, with no stray comma.
                cards.Add(new IdCardData
                {
                    Name = student.Name,
                    AdmissionNo = student.AdmissionNo,
                    ClassSection = enrollment?.ClassSection ?? "",
                    RollNo = enrollment?.RollNo,
                    FatherName = student.FatherName,
                    DateOfBirth = student.DateOfBirth,
                    BloodGroup = student.BloodGroup,
                    Mobile = student.Mobile,
                    Address = string.Join(", ", new[] { student.Address, student.City }.Where(p => !string.IsNullOrWhiteSpace(p))),
                    Photo = await students.GetPhotoAsync(id)
                });
            }
            // Empty input, or input where every id is unknown, ends here with no toast and no
            // document.
            if (cards.Count == 0) return;

            // A missing photo only produces an informational toast; printing still goes ahead.
            int withoutPhoto = cards.Count(c => c.Photo == null);
            if (withoutPhoto > 0)
                ui.ShowToast($"{withoutPhoto} of {cards.Count} students have no photo; their cards show a blank photo box.", ToastKind.Info);

            await print.ShowDocumentAsync(new IdCardDocument(cards, session.School, session.WorkingSession?.Name ?? "", validTill),
                title, title + ".pdf");
        }
        catch (Exception ex)
        {
            // This also catches failures from the print step itself.
            ui.ShowError(ex);
        }
    }

    private bool Current(Enrollment e) => e.SessionId == session.SessionId;
}
