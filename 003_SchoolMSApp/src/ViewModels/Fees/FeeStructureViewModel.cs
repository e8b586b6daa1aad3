using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Fees;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Fees;

/// <summary>One column of the matrix — a fee head.</summary>
public sealed record HeadColumn(FeeHead Head, string FrequencyText);

/// <summary>
/// Fee structure (setup) — the heart of the fee module.
///
/// A matrix: rows are the school's classes, columns are the active fee heads
/// (optional heads included and marked as such); each cell is the per-term amount.
///
/// Scope: the whole page is bound to one session — the top-bar working session.
/// Open the module in Session A, enter its amounts, then use
/// "Copy from session…" to pull a whole structure across, adjusting afterwards.
/// </summary>
public sealed partial class FeeStructureViewModel : PageViewModel
{
    private readonly FeeRepository _fees;
    private readonly AcademicRepository _academic;
    private readonly AppSession _session;

    public ObservableCollection<FeeHead> Heads { get; } = new();
    public ObservableCollection<HeadColumn> Columns { get; } = new();
    public ObservableCollection<ClassFeeRow> Rows { get; } = new();

    public FeeStructureViewModel(
        UiService ui, FeeRepository fees, AcademicRepository academic, AppSession session)
        : base(ui)
    {
        _fees = fees;
        _academic = academic;
        _session = session;
    }

    public override string Title => "Fee structure";

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditHeadCommand), nameof(DeleteHeadCommand),
        nameof(MoveHeadUpCommand), nameof(MoveHeadDownCommand))]
    private FeeHead? _selectedHead;

    [ObservableProperty]
    private bool _isDirty;

    /// <summary>Bound to the matrix — refreshed after load and after saves/copies.</summary>
    [ObservableProperty]
    private IReadOnlyList<HeadColumn> _matrixColumns = [];

    /// <summary>The name of the session being edited — shown so nobody has to infer it.</summary>
    public string SessionName => _session.WorkingSession?.Name ?? "";

    public override Task OnNavigatedToAsync(object? parameter)
        => RunAsync(LoadAsync);

    private async Task LoadAsync()
    {
        var session = _session.WorkingSession
            ?? throw new InvalidOperationException("No academic session is set up.");

        var allHeads = await _fees.GetHeadsAsync(includeInactive: true);
        var classes = await _academic.GetClassesAsync();
        var entries = await _fees.GetStructureAsync(session.Id);
        // ToDictionary throws if the repository returns two entries for the same class and head,
        // so the structure must hold at most one amount per pair. Pairs with no entry fall back to
        // 0 in the cells below.
        var amount = entries.ToDictionary(e => (e.ClassId, e.FeeHeadId), e => e.Amount);

        // Heads holds every head, inactive ones included, for the head list. Only the active
        // subset becomes matrix columns.
        Heads.Clear();
        foreach (var h in allHeads) Heads.Add(h);

        // Only active heads get a column; optional heads are marked as such.
        var core = allHeads.Where(h => h.IsActive).ToList();

        Columns.Clear();
        foreach (var h in core)
            Columns.Add(new HeadColumn(h, h.IsOptional
                ? $"{FeeText.Describe(h.Frequency)} · optional"
                : FeeText.Describe(h.Frequency)));

        Rows.Clear();
        foreach (var cls in classes)
        {
            var row = new ClassFeeRow(cls);
            foreach (var head in core)
            {
                // Optional heads are given 0 periods. Other heads get the number of periods their
                // frequency yields between the session's start and end dates.
                var periods = head.IsOptional
                    ? 0
                    : FeeSchedule.GetPeriods(head.Frequency, session.StartDate, session.EndDate, 10).Count;
                // The callback runs on each edit: it flags unsaved changes and refreshes the row
                // so its derived figures follow the new amount.
                row.Cells.Add(new AmountCell(head.Id, periods,
                    amount.GetValueOrDefault((cls.Id, head.Id)), () =>
                    {
                        IsDirty = true;
                        row.Refresh();
                    }));
            }
            Rows.Add(row);
        }

        // A fresh list is assigned rather than mutated in place, so the property raises a change
        // and the bound matrix rebuilds its columns.
        MatrixColumns = Columns.ToList();
        // Cleared last, because building the cells is not an edit and must not count as unsaved
        // work.
        IsDirty = false;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // Saving stops if any cell failed to parse, so no partial structure is written.
        if (Rows.SelectMany(r => r.Cells).Any(c => c.IsInvalid))
        {
            Ui.ShowToast("Some amounts are not valid numbers. Fix the cells marked in red.",
                ToastKind.Warning);
            return;
        }

        // Every cell is sent, zeros included, so the saved set covers each class against each
        // active head.
        var entries = Rows.SelectMany(r => r.Cells.Select(c =>
            new FeeStructureEntry(r.Class.Id, c.FeeHeadId, c.Amount))).ToList();

        // The toast and the IsDirty reset happen only when RunAsync reports success.
        if (await RunAsync(() => _fees.SaveStructureAsync(_session.CurrentUser,
            _session.SessionId, entries)))
        {
            IsDirty = false;
            Ui.ShowToast($"Fee structure for {SessionName} saved.", ToastKind.Success);
        }
    }

    [RelayCommand]
    private async Task CopyFromSessionAsync()
    {
        // The working session is excluded, since copying it onto itself would be meaningless.
        var others = _session.Sessions.Where(s => s.Id != _session.SessionId).ToList();
        if (others.Count == 0)
        {
            Ui.ShowToast("There is no other session to copy from.", ToastKind.Info);
            return;
        }

        var dialog = new ChooseSessionDialogViewModel(others,
            $"Copy all class-wise amounts into {SessionName}. "
            + $"Amounts already entered for {SessionName} will be replaced.");
        if (!await Ui.ShowDialogAsync(dialog) || dialog.Selected is null) return;

        var count = 0;
        // The copy and the reload run as one unit. The success toast appears only if both
        // complete, and count is captured for it.
        if (await RunAsync(async () =>
        {
            count = await _fees.CopyStructureAsync(
                _session.CurrentUser, dialog.Selected.Id, _session.SessionId);
            await LoadAsync();
        }))
        {
            Ui.ShowToast($"Copied {count} amounts from {dialog.Selected.Name}.",
                ToastKind.Success);
        }
    }

    private bool HasHead() => SelectedHead is not null;

    [RelayCommand]
    private Task AddHeadAsync() => EditHeadCoreAsync(new FeeHead { Frequency = FeeFrequency.Annual });

    [RelayCommand(CanExecute = nameof(HasHead))]
    private Task EditHeadAsync()
    {
        return SelectedHead is null ? Task.CompletedTask : EditHeadCoreAsync(SelectedHead);
    }

    private async Task EditHeadCoreAsync(FeeHead head)
    {
        // If there are unsaved amounts, reloading after the dialog would silently
        // discard them — so either save first, or stop here.
        if (IsDirty && !await Ui.ConfirmAsync("Unsaved amounts",
            "You have unsaved fee amounts. Save them first?", "Save", danger: false))
            return;

        // The save happens before the dialog opens, because the reload after a head change
        // rebuilds every cell from stored data.
        if (IsDirty) await SaveAsync();
        // A save stopped by an invalid cell, or one that failed, leaves the amounts unsaved, so the
        // head is not edited and nothing reloads over them.
        if (IsDirty) return;

        var dialog = new FeeHeadDialogViewModel(head);
        if (!await Ui.ShowDialogAsync(dialog)) return;

        if (await RunAsync(async () =>
        {
            await _fees.SaveHeadAsync(_session.CurrentUser, dialog.ToHead());
            await LoadAsync();
        }))
        {
            // Only AddHead passes a head that has never been saved, so an Id of 0 identifies an
            // addition.
            Ui.ShowToast(head.Id == 0 ? "Fee head added." : "Fee head updated.",
                ToastKind.Success);
        }
    }

    [RelayCommand(CanExecute = nameof(HasHead))]
    private async Task DeleteHeadAsync()
    {
        // The head is captured up front because LoadAsync replaces the Heads items. SelectedHead
        // can then point at an instance that is no longer listed.
        var head = SelectedHead;
        if (head is null) return;
        if (!await Ui.ConfirmAsync("Delete fee head",
            $"Delete '{head.Name}' and its amounts in all sessions?", "Delete")) return;

        if (await RunAsync(async () =>
        {
            await _fees.DeleteHeadAsync(_session.CurrentUser, head.Id);
            await LoadAsync();
        }))
        {
            Ui.ShowToast("Fee head deleted.", ToastKind.Success);
        }
    }

    [RelayCommand(CanExecute = nameof(HasHead))]
    private Task MoveHeadUpAsync() => MoveAsync(-1);

    [RelayCommand(CanExecute = nameof(HasHead))]
    private Task MoveHeadDownAsync() => MoveAsync(1);

    private Task MoveAsync(int direction)
    {
        var head = SelectedHead;
        // Direction is -1 to move the head up and +1 to move it down.
        if (head is null) return Task.CompletedTask;

        return RunAsync(async () =>
        {
            await _fees.MoveHeadAsync(_session.CurrentUser, head.Id, direction);
            await LoadAsync();

            // Keep the selection on the same head after the reload.
            SelectedHead = Heads.FirstOrDefault(h => h.Id == head.Id);
        });
    }
}
