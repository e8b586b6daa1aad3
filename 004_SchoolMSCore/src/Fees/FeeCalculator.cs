namespace SchoolMS.Core.Fees;

/// <summary>
/// The pure fee domain: due computation and fine suggestion.
/// </summary>
public static class FeeCalculator
{
    /// <summary>
    /// Builds the installments owed by a student: the cross product of assigned fee heads, the
    /// class's amounts, the schedule, less any concession and payments already made.
    /// Orphaned receipt allocations (a head or period that no longer exists) are surfaced at the end.
    /// </summary>
    public static List<InstallmentDue> ComputeDues(StudentFeeContext context)
    {
        var dues = new List<InstallmentDue>();

        foreach (var head in context.Heads.Where(h => h.IsActive))
        {
            if (head.IsOptional && !context.AssignedOptionalHeads.Contains(head.Id)) continue;
            // A head with no class amount or a zero amount gives no instalments at all.
            if (!context.ClassAmounts.TryGetValue(head.Id, out var amount) || amount <= Money.Zero) continue;

            context.Concessions.TryGetValue(head.Id, out var concession);
            // The concession is worked from the full amount, once per period, not from the
            // balance.
            var concessionPer = concession?.Apply(amount) ?? Money.Zero;

            foreach (var period in FeeSchedule.GetPeriods(head.Frequency, context.SessionStart, context.SessionEnd, context.DueDay))
            {
                // A period with no payment leaves paid at its default of zero.
                context.Paid.TryGetValue((head.Id, period.Key), out var paid);
                dues.Add(new InstallmentDue(head.Id, head.Name, head.DisplayOrder, period, amount, concessionPer, paid));
            }
        }

        // Payments against a head/period the student no longer owes: still show them, so nothing
        // silently vanishes. The "Removed fee head" name is a deliberate lookup fallback.
        foreach (var ((headId, periodKey), paid) in context.Paid)
        {
            // Zero or negative entries need no orphan line.
            if (paid <= Money.Zero) continue;
            if (dues.Any(d => d.FeeHeadId == headId && d.Period.Key == periodKey)) continue;
            var head = context.Heads.FirstOrDefault(h => h.Id == headId);
            // An orphan is shown with amount equal to paid, so its balance is zero and totals stay
            // unchanged; int.MaxValue sorts it last among heads.
            dues.Add(new InstallmentDue(headId, head?.Name ?? "Removed fee head", head?.DisplayOrder ?? int.MaxValue,
                new FeePeriod(periodKey, periodKey, context.SessionStart), paid, Money.Zero, paid));
        }

        // Sorting by due date first keeps instalments in the order they fall due across heads.
        return dues.OrderBy(d => d.Period.DueDate).ThenBy(d => d.HeadOrder).ThenBy(d => d.FeeHeadName).ToList();
    }

    public static Money TotalBalance(IEnumerable<InstallmentDue> dues) => dues.Aggregate(Money.Zero, (sum, d) => sum + d.Balance);

    public static Money OverdueBalance(IEnumerable<InstallmentDue> dues, DateOnly asOf)
        => dues.Where(d => d.IsOverdue(asOf)).Aggregate(Money.Zero, (sum, d) => sum + d.Balance);

    /// <summary>
    /// The suggested fine for paying the given (still unpaid) dues on <paramref name="paymentDate"/>.
    /// Editable by the teacher — this is a suggestion, never silently applied.
    /// </summary>
    public static Money SuggestFine(FinePolicy policy, IEnumerable<InstallmentDue> paying, DateOnly paymentDate)
    {
        // A zero or negative amount means no fine, whatever the type.
        if (policy.Type == FineType.None || policy.Amount <= Money.Zero) return Money.Zero;

        // Per period, not per allocation: one late month of two participating heads is one late
        // period. DueDate is part of the key because one period key can carry different due dates.
        var latePeriods = paying.Where(d => !d.IsPaid && paymentDate > d.Period.DueDate.AddDays(policy.GraceDays))
            .Select(d => d.Period)
            .DistinctBy(p => (p.Key, p.DueDate));

        var fine = Money.Zero;
        foreach (var period in latePeriods)
        {
            var amount = policy.Type switch
            {
                FineType.FlatPerPeriod => policy.Amount,
                _ => new Money(policy.Amount.Paise * (paymentDate.DayNumber - period.DueDate.AddDays(policy.GraceDays).DayNumber)),
            };
            // A zero MaxPerPeriod means no cap.
            if (policy.MaxPerPeriod > Money.Zero && amount > policy.MaxPerPeriod) amount = policy.MaxPerPeriod;
            fine += amount;
        }
        return fine;
    }
}
