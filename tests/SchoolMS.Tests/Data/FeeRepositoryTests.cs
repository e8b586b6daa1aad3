using SchoolMS.Core;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Students;
using SchoolMS.Data.Repositories;

using static SchoolMS.Tests.Data.Seed;

namespace SchoolMS.Tests.Data;

public class FeeRepositoryTests
{
    /// <summary>The set-up school; class I pays 1,000 tuition a month, 3,000 annual charges and, if assigned, 500 transport.</summary>
    private static async Task<(int Session, int ClassI, int SectionA, Dictionary<string, int> Heads, FeeRepository Fees)> SchoolWithFeesAsync(TestDb db)
    {
        var (session, classI, sectionA, _, _) = await db.SchoolAsync();
        var fees = new FeeRepository(db.Factory);
        // The heads created by setup are looked up by name.
        var heads = (await fees.GetHeadsAsync()).ToDictionary(h => h.Name, h => h.Id);
        // Transport has an amount here but counts for a student only after it is assigned as an
        // optional head.
        await fees.SaveStructureAsync(Admin, session, [
            new(classI, heads["Tuition Fee"], Rs(1000)), new(classI, heads["Annual Charges"], Rs(3000)), new(classI, heads["Transport Fee"], Rs(500))]);
        return (session, classI, sectionA, heads, fees);
    }

    [Fact]
    public async Task Fee_heads_and_class_amounts_are_saved_in_order_copied_to_another_session_and_deleted_with_their_amounts()
    {
        using var db = new TestDb();
        var (session, classI, _, _, classII) = await db.SchoolAsync();
        var fees = new FeeRepository(db.Factory);

        // The name is stored trimmed; a name already in use, such as the seeded tuition head, is
        // refused.
        var lab = await fees.SaveHeadAsync(Admin, new FeeHead { Name = " Lab Fee ", Frequency = FeeFrequency.Quarterly });
        await Refused(() => fees.SaveHeadAsync(Admin, new FeeHead { Name = "Tuition Fee" }));
        // Moves the new head one place up, so it sits just before the last seeded head.
        await fees.MoveHeadAsync(Admin, lab, -1);
        var heads = await fees.GetHeadsAsync();
        Assert.Equal(["Admission Fee", "Tuition Fee", "Annual Charges", "Exam Fee", "Lab Fee", "Transport Fee"], heads.Select(h => h.Name));
        // Editing by Id changes the name, frequency and active flag together.
        await fees.SaveHeadAsync(Admin, new FeeHead { Id = lab, Name = "Lab", Frequency = FeeFrequency.Monthly, IsActive = false });
        Assert.Equal(FeeFrequency.Monthly, (await fees.GetHeadsAsync()).Single(h => h.Id == lab).Frequency);
        Assert.DoesNotContain(await fees.GetHeadsAsync(includeInactive: false), h => h.Id == lab);

        // Index 1 is tuition, in the order asserted above.
        var tuition = heads[1].Id;
        await Denied(() => fees.SaveStructureAsync(As(Role.Clerk), session, []));
        await fees.SaveStructureAsync(Admin, session,
            [new(classI, tuition, Rs(1500)), new(classII, tuition, Rs(1800)), new(classI, lab, Rs(100)), new(classII, heads[2].Id, Money.Zero)]);
        var next = await new AcademicRepository(db.Factory).SaveSessionAsync(Admin, new AcademicSession { Name = "2027-28", StartDate = new(2027, 4, 1), EndDate = new(2028, 3, 31) });
        async Task<IEnumerable<FeeStructureEntry>> Structure(int id) => (await fees.GetStructureAsync(id)).OrderBy(e => e.ClassId).ThenBy(e => e.FeeHeadId);
        Assert.Equal(3, await fees.CopyStructureAsync(Admin, session, next));
        Assert.Equal(await Structure(session), await Structure(next));
        // Copying a session onto itself is refused and leaves the target unchanged.
        await Refused(() => fees.CopyStructureAsync(Admin, next, next));
        Assert.Equal(await Structure(session), await Structure(next));

        await fees.DeleteHeadAsync(Admin, lab);
        // Deleting the head also removes its amounts, leaving only the two tuition rows.
        Assert.Equal([new(classI, tuition, Rs(1500)), new(classII, tuition, Rs(1800))], await Structure(next));
    }

    [Fact]
    public async Task A_students_optional_heads_and_concessions_shape_the_dues_of_the_account()
    {
        using var db = new TestDb();
        var (session, classI, sectionA, heads, fees) = await SchoolWithFeesAsync(db);
        var asha = await db.AdmitAsync("A1", "Asha", new(session, classI, sectionA, 4));
        var bina = await db.AdmitAsync("A2", "Bina", new(session, classI, null, null));
        int tuition = heads["Tuition Fee"], transport = heads["Transport Fee"];

        // Twelve months of tuition and the annual charges; transport is optional and not yet assigned.
        Assert.Equal(Rs(15000), FeeCalculator.TotalBalance(FeeCalculator.ComputeDues((await fees.GetAccountAsync(asha, session, 10))!.Context)));
        // A percentage concession above 100 is refused.
        await Refused(() => fees.SaveStudentSetupAsync(Admin, asha, session, new(new HashSet<int>(), [new(tuition, ConcessionKind.Percent, 101, "")])));
        await Denied(() => fees.SaveStudentSetupAsync(As(Role.Clerk), asha, session, new(new HashSet<int>(), [])));
        // Assigns transport, a 10% tuition concession with a padded note, and a zero flat
        // concession on annual charges.
        await fees.SaveStudentSetupAsync(Admin, asha, session, new(new HashSet<int> { transport },
            [new(tuition, ConcessionKind.Percent, 10, " sibling "), new(heads["Annual Charges"], ConcessionKind.FlatPerInstallment, 0, "none")]));

        var setup = await fees.GetStudentSetupAsync(asha, session);
        Assert.Equal([transport], setup.OptionalHeadIds);
        // The zero concession is not stored, and the note comes back trimmed.
        Assert.Equal([new Concession(tuition, ConcessionKind.Percent, 10, "sibling")], setup.Concessions);
        var account = (await fees.GetAccountAsync(asha, session, 10))!;
        // Class and section are shown joined, and the due day passed in is carried in the context.
        Assert.Equal(("A1", "I - A", (int?)4, 10), (account.AdmissionNo, account.ClassSection, account.RollNo, account.Context.DueDay));
        var dues = FeeCalculator.ComputeDues(account.Context);
        // Tuition of 1000 less 10% is 900 for 12 months, transport is 500 for 12 months, plus 3000
        // annual charges: 19,800 over 12 + 12 + 1 = 25 instalments.
        Assert.Equal((25, Rs(12 * 900 + 12 * 500 + 3000)), (dues.Count, FeeCalculator.TotalBalance(dues)));
        // The first instalment falls on the due day of the session's first month.
        Assert.Equal(new DateOnly(2026, 4, 10), dues[0].Period.DueDate);

        await new StudentRepository(db.Factory).SetStatusAsync(Admin, bina, StudentStatus.Left, null, null);
        // A student marked as left drops out of the account list but can still be fetched alone;
        // without a section, only the class name is shown.
        Assert.Equal([asha], (await fees.GetAccountsAsync(session, 10)).Select(a => a.StudentId));
        Assert.Equal("I", (await fees.GetAccountAsync(bina, session, 10))!.ClassSection);
    }

    [Fact]
    public async Task A_receipt_pays_only_open_balances_and_a_cancelled_one_reopens_them_and_leaves_the_reports()
    {
        using var db = new TestDb();
        var (session, classI, sectionA, heads, fees) = await SchoolWithFeesAsync(db);
        var asha = await db.AdmitAsync("GV7", "Asha", new(session, classI, sectionA, null));
        var dues = FeeCalculator.ComputeDues((await fees.GetAccountAsync(asha, session, 10))!.Context);
        // April tuition plus the yearly annual charges, whose period key is "Y".
        var april = dues.Where(d => d.Period.Key is "2026-04" or "Y").Select(d => d.Pay()).ToList();
        var may = dues.Single(d => d.Period.Key == "2026-05").Pay();
        // Every receipt here carries a 50 fine, cash mode and a padded reference.
        NewReceipt Receipt(Money discount, params ReceiptLine[] lines) => new()
        {
            StudentId = asha, SessionId = session, Date = new(2026, 5, 20), Mode = PaymentMode.Cash, Fine = Rs(50), Discount = discount, Reference = " UTR-X ", Lines = lines,
        };

        var first = await fees.CreateReceiptAsync(Admin, Receipt(Money.Zero, [.. april]), 10);
        // The total is 1000 + 3000 + 50 fine = 4050, as receipt number 1 with the reference
        // trimmed.
        Assert.Equal((1L, "I - A", Rs(4050), "UTR-X", "Asha Admin", PaymentMode.Cash), (first.ReceiptNo, first.ClassSection, first.Total, first.Reference, first.CreatedByName, first.PaymentMode));
        Assert.Equal(april, first.Lines);
        // Paid instalments, two lines that together overpay one, and a period that is not due are refused.
        await Refused(() => fees.CreateReceiptAsync(Admin, Receipt(Money.Zero, april[0]), 10));
        // Two 600 lines together exceed May's 1000 balance.
        var half = may with { Amount = Rs(600) };
        await Refused(() => fees.CreateReceiptAsync(Admin, Receipt(Money.Zero, half, half), 10));
        // A period key that is not among the dues is refused.
        await Refused(() => fees.CreateReceiptAsync(Admin, Receipt(Money.Zero, may with { PeriodKey = "2030-01" }), 10));
        // A clerk collects fees but may not give a discount or cancel a receipt.
        var clerk = As(Role.Clerk);
        await Denied(() => fees.CreateReceiptAsync(clerk, Receipt(Rs(1), may), 10));
        await Denied(() => fees.CancelReceiptAsync(clerk, first.Id, "x"));

        // 600 of May plus the 50 fine less a 10 discount gives 640, the figure the reports show.
        var second = await fees.CreateReceiptAsync(Admin, Receipt(Rs(10), half), 10);
        await fees.CancelReceiptAsync(Admin, first.Id, " wrong student ");
        await Refused(() => fees.CancelReceiptAsync(Admin, first.Id, "again"));

        var cancelled = (await fees.GetReceiptAsync(first.Id))!;
        Assert.Equal((true, "wrong student", "Asha Admin", 2), (cancelled.IsCancelled, cancelled.CancelReason, cancelled.CancelledByName, cancelled.Lines.Count));
        // Cancelling the first receipt reopens April, so only the 600 part payment reduces the
        // 15,000 balance.
        Assert.Equal(Rs(15000 - 600), FeeCalculator.TotalBalance(FeeCalculator.ComputeDues((await fees.GetAccountAsync(asha, session, 10))!.Context)));
        async Task<IEnumerable<long>> Numbers(ReceiptFilter filter) => (await fees.ListReceiptsAsync(filter)).Select(r => r.ReceiptNo);
        // Receipts list with the highest number first, and cancelled ones are included by default.
        Assert.Equal([2L, 1L], await Numbers(new()));
        Assert.Equal([2L], await Numbers(new() { IncludeCancelled = false }));
        Assert.Equal([1L], await Numbers(new() { Search = "1" }));
        // Both receipts share the date, student and reference, and the lower-case search still
        // matches the reference.
        Assert.Equal([2L, 1L], await Numbers(new() { From = new(2026, 5, 20), To = new(2026, 5, 20), StudentId = asha, Search = "utr" }));
        Assert.Empty(await Numbers(new() { From = new(2026, 5, 21) }));

        DateOnly from = new(2026, 4, 1), to = new(2027, 3, 31);
        // The daily row counts only the receipt that is not cancelled, with 640 as its total.
        Assert.Equal([new(new(2026, 5, 20), 1, Rs(640), Money.Zero, Money.Zero, Money.Zero, Money.Zero, Rs(640))], await fees.GetDailyCollectionAsync(from, to));
        // The headwise report has 600 tuition, 50 fine and the discount as a negative row: 640
        // together.
        Assert.Equal([new("Tuition Fee", Rs(600)), new("Late fine", Rs(50)), new FeeRepository.HeadwiseRow("Less: discount", Rs(-10))], await fees.GetHeadwiseCollectionAsync(from, to));
        Assert.Equal([new FeeRepository.MonthlyTotal(2026, 5, Rs(640))], await fees.GetMonthlyTotalsAsync(from, to));
        // The period total equals the total of the receipt that is not cancelled.
        Assert.Equal(second.Total, await fees.GetCollectionTotalAsync(from, to));
        // The fee certificate reads the same payments.
        var certificates = new CertificateRepository(db.Factory);
        // The certificate queries also skip the cancelled receipt: only tuition was paid, up to
        // the month of the remaining line.
        Assert.Equal([("Tuition Fee", Rs(600))], (await certificates.GetFeesPaidAsync(asha, session)).Select(p => (p.FeeHead, p.Amount)));
        Assert.Equal("May 2026", await certificates.GetMonthlyFeesPaidUpToAsync(asha, session));

        // A head used on any receipt, cancelled ones included, keeps its frequency and cannot be deleted.
        await Refused(() => fees.DeleteHeadAsync(Admin, heads["Annual Charges"]));
        // Changing its frequency is refused as well.
        await Refused(() => fees.SaveHeadAsync(Admin, new FeeHead { Id = heads["Annual Charges"], Name = "Annual Charges", Frequency = FeeFrequency.Monthly }));
    }
}
