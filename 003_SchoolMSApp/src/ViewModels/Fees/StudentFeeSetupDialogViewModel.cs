/*
 * Turns the fee heads and a saved setup into two editable lists, a checkbox for each optional head
 * and a concession row for each head, then validates them in Save and rebuilds a StudentFeeSetup
 * in ToSetup. Both methods skip blank rows and read a missing kind as a percentage; ToSetup's
 * long.Parse expects text that Save has accepted.
 */
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Linq;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core;
using SchoolMS.Core.Fees;
using SchoolMS.Data.Repositories;
using CommunityToolkit.Mvvm.Input;

namespace SchoolMS.App.ViewModels.Fees;

/// <summary>Edits a student's fee setup: which optional heads they take, and
/// their concession on each head.</summary>
public sealed partial class StudentFeeSetupDialogViewModel : DialogViewModel
{
    public StudentFeeSetupDialogViewModel(
        IReadOnlyList<FeeHead> heads, StudentFeeSetup setup, string sessionName)
    {
        SessionName = sessionName;

        foreach (var head in heads.Where(h => h.IsOptional))
        {
            OptionalHeads.Add(new CheckOption(head.Id,
                head.Name + " (" + FeeText.Describe(head.Frequency) + ")",
                setup.OptionalHeadIds.Contains(head.Id)));
        }

        // Every head gets a row, optional or not; a head with no saved concession passes null.
        foreach (var head in heads)
        {
            Concessions.Add(new ConcessionRow(head, setup.Concessions
                .FirstOrDefault(c => c.FeeHeadId == head.Id)));
        }

        foreach (var row in Concessions)
        {
            // Swaps each row's Kind for the entry of equal value in its own Kinds list; First
            // throws if none matches.
            row.Kind = row.Kinds.First(k => k.Value == row.Kind?.Value);
        }
    }

    public override string Title => "Fee setup for this student";
    public override double DialogWidth => 720;

    public string SessionName { get; }

    public ObservableCollection<CheckOption> OptionalHeads { get; } = [];
    public ObservableCollection<ConcessionRow> Concessions { get; } = [];

    /// <summary>
    /// Percentages are stored as whole numbers after trimming spaces and trailing '%' signs, so "
    /// 25% " becomes 25; amounts are stored in paise.
    /// </summary>
    public StudentFeeSetup ToSetup() => new(
        OptionalHeads.Where(h => h.IsChecked).Select(h => h.Id).ToHashSet(),
        Concessions
            .Where(c => !string.IsNullOrWhiteSpace(c.ValueText))
            .Select(c => new Concession(
                c.Head.Id,
                c.Kind?.Value ?? ConcessionKind.Percentage,
                c.Kind?.Value is null or ConcessionKind.Percentage
                    ? long.Parse(c.ValueText.Trim().TrimEnd('%'))
                    : AmountParser.TryParse(c.ValueText, out var money) ? money.Paise : 0,
                c.Reason))
            .ToList());

    [RelayCommand]
    private void Save()
    {
        foreach (var row in Concessions.Where(c => !string.IsNullOrWhiteSpace(c.ValueText)))
        {
            // A null kind is checked as a percentage, the kind ToSetup stores it as.
            if (row.Kind?.Value is null or ConcessionKind.Percentage)
            {
                // "150" or "12.5" fails here; the first failing row sets the message and keeps the
                // dialog open.
                if (!long.TryParse(row.ValueText.Trim().TrimEnd('%'), out var pct) ||
                    pct is < 0 or > 100)
                {
                    ErrorMessage = row.Head.Name + ": percentage must be between 0 and 100.";
                    return;
                }
            }
            else if (!AmountParser.TryParse(row.ValueText, out _))
            {
                ErrorMessage = row.Head.Name + ": enter a valid amount.";
                return;
            }
        }
        Close(true);
    }
}
