using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core;
using SchoolMS.Core.Auth;
using SchoolMS.Core.Fees;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Fees;

/// <summary>Creates each student's panel (REQUIREMENTS.md §10.5).</summary>
public sealed class FeesPanelFactory(FeeRepository fees, AppSession session, UiService ui, PrintService print, NavigationService navigation)
    : IStudentFeesPanelFactory
{
    /// <summary>
    /// The panel gets its own repository, session and services here, so a caller supplies only the
    /// student id and enrolment flag.
    /// </summary>
    public ObservableObject Create(int studentId, bool isEnrolled) =>
        new StudentFeesPanelViewModel(studentId, isEnrolled, fees, session, ui, print, navigation);
}

/// <summary>
/// The fees panel of the student 360 (REQUIREMENTS.md §2.4, §10.5) — total, financial year,
/// schedule with balances, receipts, and the dispatches.
/// </summary>
public sealed partial class StudentFeesPanelViewModel : ObservableObject, IActivatablePanel
{
    private readonly int _studentId;
    private readonly FeeRepository _fees;
    private readonly AppSession _session;
    private readonly UiService _ui;
    private readonly PrintService _print;
    private readonly NavigationService _navigation;

    public StudentFeesPanelViewModel(int studentId, bool isEnrolled, FeeRepository fees, AppSession session,
        UiService ui, PrintService print, NavigationService navigation)
    {
        _studentId = studentId;
        _fees = fees;
        _session = session;
        _ui = ui;
        _print = print;
        _navigation = navigation;
        IsEnrolled = isEnrolled;
    }

    public ObservableCollection<InstallmentDue> Installments { get; } = [];
    public ObservableCollection<Receipt> Receipts { get; } = [];
    public bool IsEnrolled { get; }
    public string SessionName => _session.WorkingSession?.Name ?? "";
    public string Prefix => _session.Settings.ReceiptPrefix;
    public bool CanCollect => _session.Can(Permission.FeeCollect) && IsEnrolled;
    public bool CanSetup => _session.Can(Permission.FeeSetup) && IsEnrolled;

    [ObservableProperty] public partial Money TotalFee { get; set; }
    [ObservableProperty] public partial Money ConcessionTotal { get; set; }
    [ObservableProperty] public partial Money PaidTotal { get; set; }
    [ObservableProperty] public partial Money Balance { get; set; }
    [ObservableProperty] public partial Money Overdue { get; set; }

    /// <summary>The assigned optional heads and concessions, in words.</summary>
    [ObservableProperty]
    public partial string SetupSummary { get; set; } = "";

    public async Task LoadAsync()
    {
        try
        {
            // Cleared before the enrolment check, so a student who isn't enrolled, or has no
            // account for the session, shows an empty schedule instead of stale rows.
            Installments.Clear();
            if (IsEnrolled)
            {
                StudentFeeAccount? account = await _fees.GetAccountAsync(_studentId, _session.SessionId,
                    _session.Settings.FeeDueDay);
                if (account is not null)
                {
                    List<InstallmentDue> dues = FeeCalculator.ComputeDues(account.Context);
                    foreach (InstallmentDue due in dues)
                    {
                        Installments.Add(due);
                    }

                    // The totals are summed from the same computed dues the grid shows, so the
                    // header figures always agree with the listed instalments.
                    TotalFee = dues.Aggregate(Money.Zero, (s, d) => s + d.Gross);
                    ConcessionTotal = dues.Aggregate(Money.Zero, (s, d) => s + d.Concession);
                    PaidTotal = dues.Aggregate(Money.Zero, (s, d) => s + d.Paid);
                    Balance = FeeCalculator.TotalBalance(dues);
                    // Overdue depends on today's date, so the same account can show a different
                    // overdue amount on a later reload.
                    Overdue = FeeCalculator.OverdueBalance(dues, DateOnly.FromDateTime(DateTime.Today));

                    // Heads are keyed by id, so a head id missing from the list shows as "?"
                    // instead of throwing.
                    Dictionary<int, string> heads = account.Context.Heads.ToDictionary(h => h.Id, h => h.Name);
                    IEnumerable<string> optional = account.Context.AssignedOptionalHeads.Select(id => heads.GetValueOrDefault(id, "?"));
                    IEnumerable<string> concessions = account.Context.Concessions.Values
                        .Select(c => heads.GetValueOrDefault(c.FeeHeadId, "?") + " concession " + c.Describe());
                    // When nothing is assigned and there are no concessions, this joins to an
                    // empty string.
                    SetupSummary = string.Join(" · ", optional.Concat(concessions));
                }
            }

            // Receipts load whether or not the student is enrolled, so earlier payments stay
            // visible.
            Receipts.Clear();
            var filter = new ReceiptFilter { StudentId = _studentId };
            foreach (Receipt receipt in await _fees.ListReceiptsAsync(filter, limit: 5000))
            {
                Receipts.Add(receipt);
            }
        }
        catch (Exception ex)
        {
            _ui.ShowError(ex);
        }
    }

    [RelayCommand]
    private void Collect() => _navigation.Navigate<CollectFeeViewModel>(_studentId);

    [RelayCommand]
    private async Task ViewReceiptAsync(Receipt? receipt)
    {
        // The list row is re-fetched by id before printing; if the lookup returns null, nothing is
        // shown.
        if (receipt is not null && await _fees.GetReceiptAsync(receipt.Id) is { } full)
        {
            await _print.ShowReceiptAsync(full);
        }
    }

    [RelayCommand]
    private async Task FeeSetupAsync()
    {
        // Archived heads are left out, so only current heads can be picked in the dialog.
        IReadOnlyList<FeeHead> allHeads = await _fees.GetHeadsAsync(includeInactive: false);
        List<FeeHead> heads = [.. allHeads];
        StudentFeeSetup? existing = await _fees.GetStudentSetupAsync(_studentId, _session.SessionId);
        var dialog = new StudentFeeSetupDialogViewModel(heads, existing, SessionName);
        // A cancelled dialog returns before anything is saved, leaving the stored setup unchanged.
        if (!await _ui.ShowDialogAsync(dialog))
        {
            return;
        }

        try
        {
            await _fees.SaveStudentSetupAsync(_session.CurrentUser, _studentId, _session.SessionId, dialog.ToSetup());
            _ui.ShowToast("Fee setup saved.", ToastKind.Success);
            // Reloading after a save refreshes the totals and summary from the new setup.
            await LoadAsync();
        }
        catch (Exception ex)
        {
            _ui.ShowError(ex);
        }
    }
}

/// <summary>
/// A concession being authored (REQUIREMENTS.md §10.5). The reason is required — concessions are
/// never anonymous.
/// </summary>
public sealed partial class ConcessionRow : ObservableObject
{
    public ConcessionRow(FeeHead head, Concession? existing)
    {
        Head = head;
        Kinds =
        [
            new FilterOption<ConcessionKind>(ConcessionKind.Percent, "% off"),
            new FilterOption<ConcessionKind>(ConcessionKind.FlatPerInstallment, "₹ off each installment"),
        ];
        // Any kind other than flat per instalment, and a missing concession, starts on the percent
        // option.
        Kind = existing?.Kind == ConcessionKind.FlatPerInstallment ? Kinds[1] : Kinds[0];
        // Percent values show as plain numbers; flat values are formatted as money, so both read
        // back in the form the user types.
        ValueText = existing is null ? "" :
            existing.Kind == ConcessionKind.Percent ? existing.Value.ToString() : AmountParser.Format(new Money(existing.Value));
        Reason = existing?.Reason ?? "";
    }

    public FeeHead Head { get; }
    public FilterOption<ConcessionKind>[] Kinds { get; }
    [ObservableProperty] public partial FilterOption<ConcessionKind> Kind { get; set; }
    [ObservableProperty] public partial string ValueText { get; set; }
    [ObservableProperty] public partial string Reason { get; set; }
}
