/*
 * Exercises staff records and payroll against a fresh test database per test. StaffRepository
 * hires and lists staff; PayrollRepository holds salary components, per-staff structures, advances
 * and monthly runs; AttendanceRepository supplies the absences that a run turns into loss of pay.
 * Each test builds its own TestDb and calls SetupAsync first. It then walks one repository flow in
 * order, because later steps read rows written by earlier ones. Money is compared as Rs values,
 * while structure values travel as raw long amounts keyed by component id.
 */
using SchoolMS.Core;
using SchoolMS.Core.Attendance;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Payroll;
using SchoolMS.Core.Staff;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

using static SchoolMS.Tests.Data.Seed;

namespace SchoolMS.Tests.Data;

public class StaffPayrollTests
{
    /// <summary>
    /// Hires a staff member with a fixed designation and a 2020-06-01 join date, and returns the
    /// new id. That join date is why a run for a 2019 month finds no one in service.
    /// </summary>
    private static Task<int> HireAsync(TestDb db, string code, string name) =>
        new StaffRepository(db.Factory).SaveAsync(Admin, new StaffMember { EmployeeCode = code, Name = name, Designation = "PGT", JoinDate = new(2020, 6, 1) });

    [Fact]
    public async Task Staff_are_saved_with_unique_codes_searched_and_marked_as_left()
    {
        using var db = new TestDb();
        await db.SetupAsync();
        var staff = new StaffRepository(db.Factory);
        // With no staff yet the suggestion starts at EMP001.
        Assert.Equal("EMP001", await staff.SuggestEmployeeCodeAsync());

        // Code and name carry spaces to show that they are stored trimmed.
        var ravi = await staff.SaveAsync(Admin, new StaffMember
        {
            EmployeeCode = " EMP001 ", Name = " Ravi ", Designation = "PGT", Gender = Gender.Male, Mobile = "9876543210",
            JoinDate = new(2020, 6, 1), DateOfBirth = new(1985, 1, 2),
        });
        await HireAsync(db, "EMP009", "Meena");
        // After EMP001 and EMP009 the suggestion is EMP010, one past the highest number in use
        // rather than a count of staff.
        Assert.Equal("EMP010", await staff.SuggestEmployeeCodeAsync());
        // The trimmed code EMP001 is already taken, so a second hire with it is refused.
        await Refused(() => HireAsync(db, "EMP001", "Other"));
        await Denied(() => staff.SaveAsync(As(Role.Clerk), new StaffMember { EmployeeCode = "E", Name = "N" }));

        // The padded search text still finds Ravi by part of his mobile number.
        var saved = (await staff.GetAllAsync(search: " 98765 ")).Single();
        Assert.Equal((ravi, "EMP001", "Ravi", Gender.Male, new DateOnly(2020, 6, 1), (DateOnly?)new DateOnly(1985, 1, 2)),
            (saved.Id, saved.EmployeeCode, saved.Name, saved.Gender, saved.JoinDate, saved.DateOfBirth));
        saved.IsActive = false;
        saved.LeftDate = new(2026, 10, 31);
        // Saving an existing member updates it in place and returns the same id.
        Assert.Equal(ravi, await staff.SaveAsync(Admin, saved));

        // Ravi, now inactive with a left date, drops out of the active list but stays in the full
        // list.
        Assert.Equal(["Meena"], (await staff.GetAllAsync(activeOnly: true)).Select(s => s.Name));
        Assert.Equal([("Meena", true, null), ("Ravi", false, (DateOnly?)new DateOnly(2026, 10, 31))], (await staff.GetAllAsync()).Select(s => (s.Name, s.IsActive, s.LeftDate)));
    }

    [Fact]
    public async Task Salary_components_and_a_staff_structure_are_checked_saved_and_summarised()
    {
        using var db = new TestDb();
        await db.SetupAsync();
        var ravi = await HireAsync(db, "EMP001", "Ravi");
        var pay = new PayrollRepository(db.Factory);
        // The database starts with one component flagged as basic pay, so the test looks it up
        // rather than assuming its id.
        var basic = (await pay.GetComponentsAsync()).Single(c => c.IsBasic);

        var hra = await pay.SaveComponentAsync(Admin, new SalaryComponent { Name = "HRA", Kind = ComponentKind.Earning, Calc = ComponentCalc.PercentOfBasic });
        var pf = await pay.SaveComponentAsync(Admin, new SalaryComponent { Name = "PF", Kind = ComponentKind.Deduction, Calc = ComponentCalc.PercentOfGross, Cap = Rs(1800) });
        // These three saves are refused: a percent-of-gross component left at the default kind, a
        // second component named HRA, and the basic component turned into a deduction.
        await Refused(() => pay.SaveComponentAsync(Admin, new SalaryComponent { Name = "Bonus", Calc = ComponentCalc.PercentOfGross }));
        await Refused(() => pay.SaveComponentAsync(Admin, new SalaryComponent { Name = "HRA" }));
        await Refused(() => pay.SaveComponentAsync(Admin, new SalaryComponent { Id = basic.Id, Name = "Basic", Kind = ComponentKind.Deduction }));
        await Denied(() => pay.SaveComponentAsync(As(Role.Teacher), new SalaryComponent { Name = "DA" }));
        // Renaming the basic component is accepted while it stays a fixed earning, and it keeps
        // its IsBasic flag.
        await pay.SaveComponentAsync(Admin, new SalaryComponent { Id = basic.Id, Name = "Basic Pay", Kind = ComponentKind.Earning, Calc = ComponentCalc.Fixed });
        Assert.Equal([("Basic Pay", true, null), ("HRA", false, null), ("PF", false, (Money?)Rs(1800))], (await pay.GetComponentsAsync()).Select(c => (c.Name, c.IsBasic, c.Cap)));

        // Structure values are raw longs. The basic is an amount in paise, while HRA 2000 and PF
        // 1200 are percentages with two implied decimals, 20% and 12%, as the summary below
        // confirms.
        var values = new Dictionary<int, long> { [basic.Id] = Rs(30000).Paise, [hra] = 2000, [pf] = 1200 };
        // An HRA of 10001, just over 100.00%, is refused; a copy of the dictionary leaves the
        // shared values untouched.
        await Refused(() => pay.SaveStructureAsync(Admin, ravi, new Dictionary<int, long>(values) { [hra] = 10001 }, new PayDetails()));
        // Malformed IFSC and PAN values are refused.
        await Refused(() => pay.SaveStructureAsync(Admin, ravi, values, new PayDetails { Ifsc = "SBIN1234" }));
        await Refused(() => pay.SaveStructureAsync(Admin, ravi, values, new PayDetails { Pan = "ABCDE12345" }));
        // Valid bank details are stored trimmed and upper-cased, as the next assertions show.
        await pay.SaveStructureAsync(Admin, ravi, values,
            new PayDetails { PaymentMode = SalaryPaymentMode.Cheque, BankName = " SBI ", Ifsc = "sbin0001234", Pan = "abcde1234f" });

        Assert.Equal([(basic.Id, Rs(30000).Paise), (hra, 2000L), (pf, 1200L)], (await pay.GetStructureAsync(ravi)).Select(l => (l.ComponentId, l.Value)));
        var details = await pay.GetPayDetailsAsync(ravi);
        Assert.Equal((SalaryPaymentMode.Cheque, "SBI", "SBIN0001234", "ABCDE1234F"), (details.PaymentMode, details.BankName, details.Ifsc, details.Pan));
        // 30,000 basic and 20% HRA make 36,000; PF at 12% of that is capped at 1,800.
        var overview = (await pay.GetOverviewAsync(await new StaffRepository(db.Factory).GetAllAsync())).Single();
        Assert.Equal((true, Rs(30000), Rs(36000), Rs(34200)), (overview.HasStructure, overview.Basic, overview.Gross, overview.Net));
    }

    [Fact]
    public async Task A_payroll_month_takes_lop_and_advance_recovery_and_is_edited_finalized_reopened_and_deleted()
    {
        using var db = new TestDb();
        await db.SetupAsync();
        var ravi = await HireAsync(db, "EMP001", "Ravi");
        var pay = new PayrollRepository(db.Factory);
        var basic = (await pay.GetComponentsAsync()).Single(c => c.IsBasic).Id;
        // Only a basic of 30,000 is set, so gross before loss of pay equals the basic.
        await pay.SaveStructureAsync(Admin, ravi, new Dictionary<int, long> { [basic] = Rs(30000).Paise }, new PayDetails());
        var attendance = new AttendanceRepository(db.Factory);
        // One absent day and one half day make up the 1.5 loss-of-pay days that the run suggests.
        await attendance.SaveStaffMarksAsync(Admin, new(2024, 11, 5), [new(ravi, AttendanceStatus.Absent, "")]);
        await attendance.SaveStaffMarksAsync(Admin, new(2024, 11, 6), [new(ravi, AttendanceStatus.HalfDay, "")]);
        // An advance whose 2,000 instalment is larger than its 1,000 amount is refused.
        await Refused(() => pay.AddAdvanceAsync(Admin, ravi, new(2024, 11, 1), Rs(1000), Rs(2000), ""));
        await pay.AddAdvanceAsync(Admin, ravi, new(2024, 11, 1), Rs(10000), Rs(2000), " festival ");

        // Payroll is the accountant's job as well as the admin's.
        var run = await pay.CreateRunAsync(Admin with { Role = Role.Accountant }, 2024, 11);
        // A second run for the same month is refused.
        await Refused(() => pay.CreateRunAsync(Admin, 2024, 11));
        // 1.5 days' loss of pay in a 30-day month leaves 28,500, less the 2,000 instalment.
        var slip = (await pay.GetSlipsAsync(run.Id)).Single();
        // SuggestedLopDays keeps the attendance figure even after LopDays is edited, as the edit
        // below shows.
        Assert.Equal((30, 1.5m, 1.5m, Rs(2000), Rs(28500), Rs(26500), "Ravi"), (slip.DaysInMonth, slip.LopDays, slip.SuggestedLopDays, slip.AdvanceRecovery, slip.Gross, slip.Net, slip.Staff.Name));

        // Refused edits: 1.3 days of LOP, a recovery of 10,001 against a 10,000 advance, and a
        // 30,000 deduction that would take net below zero on the 29,000 left after one day's loss
        // of pay.
        await Refused(() => pay.UpdateSlipAsync(Admin, slip.Id, 1.3m, Money.Zero, Money.Zero, Rs(2000), ""));
        await Refused(() => pay.UpdateSlipAsync(Admin, slip.Id, 1m, Money.Zero, Money.Zero, Rs(10001), ""));
        await Refused(() => pay.UpdateSlipAsync(Admin, slip.Id, 1m, Money.Zero, Rs(30000), Money.Zero, ""));
        // Trace: one day of LOP at 1,000 a day leaves 29,000, and the 500 addition makes gross
        // 29,500. The 100 deduction and the 3,000 recovery then leave net 26,400, and the remarks
        // are trimmed.
        var edited = await pay.UpdateSlipAsync(Admin, slip.Id, 1m, Rs(500), Rs(100), Rs(3000), " bonus ");
        Assert.Equal((1m, 1.5m, Rs(29500), Rs(26400), "bonus"), (edited.LopDays, edited.SuggestedLopDays, edited.Gross, edited.Net, edited.Remarks));
        // The advance records no recovery while the run is still a draft.
        Assert.Equal(Money.Zero, (await pay.GetAdvancesAsync(ravi)).Single().Recovered);

        // Finalizing stamps the paid-on date and applies the slip's 3,000 recovery to the advance.
        await pay.FinalizeAsync(Admin, run.Id, new(2024, 12, 1));
        var finalized = (await pay.GetRunAsync("2024-11"))!;
        Assert.Equal((PayrollStatus.Finalized, (DateOnly?)new DateOnly(2024, 12, 1)), (finalized.Status, finalized.PaidOn));
        // A run that has moved on to Paid is as final as a finalized one.
        Assert.True(new PayrollRun { Month = finalized.Month, Status = PayrollStatus.Paid }.IsFinal);
        Assert.Equal((Rs(3000), "festival"), (await pay.GetAdvancesAsync(ravi)).Select(a => (a.Recovered, a.Remarks)).Single());
        // The finalized slip now appears among the staff member's slips.
        Assert.Equal([(slip.Id, Rs(26400))], (await pay.GetStaffSlipsAsync(ravi)).Select(s => (s.Id, s.Net)));
        // Once the run is final, editing a slip, finalizing again and deleting are all refused.
        await Refused(() => pay.UpdateSlipAsync(Admin, slip.Id, 0, Money.Zero, Money.Zero, Money.Zero, ""));
        await Refused(() => pay.FinalizeAsync(Admin, run.Id, new(2024, 12, 1)));
        await Refused(() => pay.DeleteDraftAsync(Admin, run.Id));

        // Reopening needs a non-blank reason. After it the run is a draft again, its slip leaves
        // the staff history, and the run can be deleted.
        await Refused(() => pay.ReopenAsync(Admin, run.Id, " "));
        await pay.ReopenAsync(Admin, run.Id, "wrong LOP");
        Assert.Empty(await pay.GetStaffSlipsAsync(ravi));
        await pay.DeleteDraftAsync(Admin, run.Id);
        // A month in which no one was in service with a salary makes no run.
        await Refused(() => pay.CreateRunAsync(Admin, 2019, 1));
        // With the only run deleted and the 2019 run refused, no runs remain.
        Assert.Empty(await pay.GetRunsAsync());
    }
}
