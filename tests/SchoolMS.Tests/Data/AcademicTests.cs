using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Data.Repositories;

using static SchoolMS.Tests.Data.Seed;

namespace SchoolMS.Tests.Data;

public class AcademicTests
{
    [Fact]
    public async Task Sessions_are_saved_without_overlap_and_one_is_current()
    {
        using var db = new TestDb();
        await db.SetupAsync();
        var academic = new AcademicRepository(db.Factory);
        // Setup leaves 2026-27 as the current session.
        var current = (await academic.GetCurrentSessionAsync())!;

        // Names are trimmed before saving.
        var next = await academic.SaveSessionAsync(Admin, new AcademicSession { Name = " 2027-28 ", StartDate = new(2027, 4, 1), EndDate = new(2028, 3, 31) });
        // March–June 2027 overlaps 2026-27, and the message names the session it clashes with.
        var overlap = await Refused(() => academic.SaveSessionAsync(Admin,
            new AcademicSession { Name = "Bad", StartDate = new(2027, 3, 1), EndDate = new(2027, 6, 30) }));
        Assert.Contains("2026-27", overlap.Message);
        // A session must end after it starts; a single day is refused.
        await Refused(() => academic.SaveSessionAsync(Admin,
            new AcademicSession { Name = "One day", StartDate = new(2030, 4, 1), EndDate = new(2030, 4, 1) }));
        // Editing a session is not an overlap with itself.
        current.EndDate = new DateOnly(2027, 3, 30);
        // Saving an existing session returns its own id.
        Assert.Equal(current.Id, await academic.SaveSessionAsync(Admin, current));

        // Making one session current clears the flag on the rest.
        await academic.SetCurrentSessionAsync(Admin, next);

        Assert.Equal(next, (await academic.GetCurrentSessionAsync())!.Id);
        // Newest start date comes first.
        Assert.Equal([("2027-28", true, new DateOnly(2028, 3, 31)), ("2026-27", false, new DateOnly(2027, 3, 30))],
            (await academic.GetSessionsAsync()).Select(s => (s.Name, s.IsCurrent, s.EndDate)));
        await Denied(() => academic.SetCurrentSessionAsync(As(Role.Teacher), current.Id));
    }

    [Fact]
    public async Task Classes_and_sections_are_added_renamed_moved_and_deleted_only_while_unused()
    {
        using var db = new TestDb();
        var (session, classI, sectionA, sectionB, _) = await db.SchoolAsync();
        var academic = new AcademicRepository(db.Factory);

        // The name is trimmed.
        var third = await academic.CreateClassAsync(Admin, " III ");
        await Refused(() => academic.CreateClassAsync(Admin, "II"));
        // Class names stay unique on rename as well as on create.
        await Refused(() => academic.RenameClassAsync(Admin, third, "I"));
        await academic.RenameClassAsync(Admin, third, "Nursery");
        // Moving past the top leaves the class first, and orders stay numbered 1..n.
        await academic.MoveClassAsync(Admin, third, -5);
        await academic.MoveClassAsync(Admin, third, -1);
        Assert.Equal([("Nursery", 1), ("I", 2), ("II", 3)], (await academic.GetClassesAsync()).Select(c => (c.Name, c.DisplayOrder)));

        var section = await academic.CreateSectionAsync(Admin, third, "A");
        // Section names are unique within a class.
        await Refused(() => academic.CreateSectionAsync(Admin, third, "A"));
        await Refused(() => academic.RenameSectionAsync(Admin, sectionB, "A"));
        await academic.RenameSectionAsync(Admin, section, "Rose");
        Assert.Contains(await academic.GetSectionsAsync(), s => s.ClassId == third && s.Name == "Rose");

        await db.AdmitAsync("A1", "Asha", new(session, classI, sectionA, null));
        // A section or class with an admission is refused deletion.
        await Refused(() => academic.DeleteSectionAsync(Admin, sectionA));
        await Refused(() => academic.DeleteClassAsync(Admin, classI));
        await academic.DeleteSectionAsync(Admin, sectionB);
        await academic.DeleteClassAsync(Admin, third);

        Assert.Equal(["I", "II"], (await academic.GetClassesAsync()).Select(c => c.Name));
        // Deleting a class removes its sections too.
        Assert.DoesNotContain(await academic.GetSectionsAsync(), s => s.Id == section || s.Id == sectionB);
    }
}
