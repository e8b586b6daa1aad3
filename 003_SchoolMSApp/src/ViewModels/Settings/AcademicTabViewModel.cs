/*
 * Settings tab where a user views and edits academic sessions, classes and the sections of each
 * class through the academic repository. LoadAsync refills the session and class collections and
 * caches every section, and FillSections narrows that cache to the selected class whenever the
 * class selection changes. Each command wraps its repository call and a reload in RunAsync, and
 * most first ask the user through Ui; the boolean result of RunAsync decides whether a success
 * toast appears. Session changes also refresh the shared AppSession list. The selection properties
 * re-evaluate the CanExecute of the commands that depend on them.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Data.Repositories;
using System.Collections.ObjectModel;

namespace SchoolMS.App.ViewModels.Settings;

/// <summary>
/// Academic years (sessions), classes in display order and the sections of each class.
/// </summary>
public sealed partial class AcademicTabViewModel : SettingsTab
{
    private readonly AcademicRepository _academic;
    private readonly AppSession _session;

    public AcademicTabViewModel(UiService ui, AcademicRepository academic, AppSession session) : base(ui)
    {
        _academic = academic;
        _session = session;
    }

    public override string Header => "Academic year";

    public ObservableCollection<AcademicSession> Sessions { get; } = [];
    public ObservableCollection<SchoolClass> Classes { get; } = [];
    public ObservableCollection<Section> Sections { get; } = [];
    /// <summary>
    /// Sections of every class, loaded once per reload, so switching classes filters locally
    /// without another repository call.
    /// </summary>
    private IReadOnlyList<Section> _allSections = [];

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(EditSessionCommand), nameof(MakeCurrentCommand))]
    public partial AcademicSession? SelectedSession { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RenameClassCommand), nameof(DeleteClassCommand),
        nameof(MoveClassUpCommand), nameof(MoveClassDownCommand), nameof(AddSectionCommand))]
    public partial SchoolClass? SelectedClass { get; set; }

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(RenameSectionCommand), nameof(DeleteSectionCommand))]
    public partial Section? SelectedSection { get; set; }

    /// <summary>
    /// Called by the generated setter only when the value actually changes, so every class switch
    /// refills Sections from the cache.
    /// </summary>
    partial void OnSelectedClassChanged(SchoolClass? value) => FillSections();

    protected override async Task LoadAsync()
    {
        // The class is matched by Id and not by reference, since the reloaded list may hold
        // different instances.
        var selectedClassId = SelectedClass?.Id;  // keep the selection across reloads
        Sessions.Clear();
        foreach (var s in await _academic.GetSessionsAsync()) Sessions.Add(s);

        Classes.Clear();
        foreach (var c in await _academic.GetClassesAsync()) Classes.Add(c);

        // This must be assigned before SelectedClass is set below, because that setter triggers
        // FillSections, which reads this cache.
        _allSections = await _academic.GetSectionsAsync();
        // If the previous class is gone, the first class is selected instead; with no classes at
        // all, the selection becomes null.
        SelectedClass = Classes.FirstOrDefault(c => c.Id == selectedClassId) ?? Classes.FirstOrDefault();
        // This refills the sections even when the selection compared equal and the change hook did
        // not fire.
        FillSections();
    }

    private void FillSections()
    {
        Sections.Clear();
        // With no class selected, Sections stays empty.
        if (SelectedClass is null) return;
        foreach (var s in _allSections.Where(s => s.ClassId == SelectedClass.Id)) Sections.Add(s);
    }

    // ----- Sessions --------------------------------------------------------

    /// <summary>Reload and, when needed, refresh the shared session list.</summary>
    private async Task ReloadAsync(bool sessionsChanged = false)
    {
        await LoadAsync();
        // Other parts of the app read AppSession's session list, so it is refreshed only when
        // sessions themselves were edited.
        if (sessionsChanged) await _session.RefreshSessionsAsync();
    }

    [RelayCommand]
    private async Task AddSessionAsync()
    {
        // Suggest the session following the latest one.
        var latest = Sessions.OrderByDescending(s => s.EndDate).FirstOrDefault();
        // Without any session, the suggestion is seeded from today. Otherwise it is seeded from
        // the day after the latest end date, so a new session follows the last one without a gap.
        var (name, start, end) = latest is null
            ? AcademicSession.SuggestFor(DateOnly.FromDateTime(DateTime.Today))
            : AcademicSession.SuggestFor(latest.EndDate.AddDays(1));
        var dialog = new SessionEditorDialogViewModel(
            new AcademicSession { Name = name, StartDate = start, EndDate = end },
            isNew: true);
        // A cancelled dialog returns false, and nothing is saved.
        if (!await Ui.ShowDialogAsync(dialog)) return;

        if (await RunAsync(async () =>
        {
            // The id returned for the new session is what the make-current step below needs.
            var id = await _academic.SaveSessionAsync(_session.CurrentUser, dialog.ToSession());
            // Marking the session current is a separate repository call made after the save.
            if (dialog.MakeCurrent)
                await _academic.SetCurrentSessionAsync(_session.CurrentUser, id);
            await ReloadAsync(sessionsChanged: true);
        }))
        {
            Ui.ShowToast($"Session {dialog.Name.Trim()} created. Use Promotion to move students into it.", ToastKind.Success);
        }
    }

    private bool HasSession() => SelectedSession is not null;

    [RelayCommand(CanExecute = nameof(HasSession))]
    private async Task EditSessionAsync()
    {
        if (SelectedSession is not { } session) return;
        var dialog = new SessionEditorDialogViewModel(session, isNew: false);
        var ok = await Ui.ShowDialogAsync(dialog);
        // ok carries through both steps, so the toast shows only if the dialog was accepted and
        // the save succeeded.
        if (ok)
        {
            ok = await RunAsync(async () =>
            {
                await _academic.SaveSessionAsync(_session.CurrentUser, dialog.ToSession());
                await ReloadAsync(sessionsChanged: true);
            });
        }
        if (ok) Ui.ShowToast("Session updated.", ToastKind.Success);
    }

    [RelayCommand(CanExecute = nameof(HasSession))]
    private async Task MakeCurrentAsync()
    {
        // Selecting the session that is already current does nothing and shows no prompt.
        if (SelectedSession is not { } session || session.IsCurrent) return;
        if (!await Ui.ConfirmAsync("Change current session",
                $"Make {session.Name} the current session? New admissions and fee collection will default to it.",
                "Make current", false))
            return;

        if (await RunAsync(async () =>
        {
            await _academic.SetCurrentSessionAsync(_session.CurrentUser, session.Id);
            await ReloadAsync(sessionsChanged: true);
            // This runs after the reload has refreshed _session.Sessions, so it picks up the newly
            // current session. If none is flagged current, the previous working session is kept.
            _session.WorkingSession = _session.Sessions.FirstOrDefault(x => x.IsCurrent) ?? _session.WorkingSession;
        }))
        {
            Ui.ShowToast($"{session.Name} is now the current session.", ToastKind.Success);
        }
    }

    // ----- Classes (in display order) --------------------------------------

    private bool HasClass() => SelectedClass is not null;

    [RelayCommand]
    private async Task AddClassAsync()
    {
        var name = await Ui.PromptAsync("Add class", "Classes appear in this order everywhere. You can move them later.",
            "Class name", "Add class", false, "");
        // A null result means the prompt was cancelled.
        if (name is null) return;
        if (await RunAsync(async () =>
        {
            var id = await _academic.CreateClassAsync(_session.CurrentUser, name);
            await ReloadAsync();
            // The new class is selected by its returned id, which also shows its (initially
            // loaded) sections.
            SelectedClass = Classes.FirstOrDefault(c => c.Id == id);
        }))
        {
            Ui.ShowToast($"Class '{name}' added.", ToastKind.Success);
        }
    }

    [RelayCommand(CanExecute = nameof(HasClass))]
    private async Task RenameClassAsync()
    {
        if (SelectedClass is not { } source) return;
        var name = await Ui.PromptAsync("Rename class", "", "Class name", "Rename", false, source.Name);
        // An unchanged name skips the repository call and the reload.
        if (name is null || name == source.Name) return;
        await RunAsync(async () =>
        {
            await _academic.RenameClassAsync(_session.CurrentUser, source.Id, name);
            await ReloadAsync();
        });
    }

    [RelayCommand(CanExecute = nameof(HasClass))]
    private async Task DeleteClassAsync()
    {
        if (SelectedClass is not { } source) return;
        if (!await Ui.ConfirmAsync("Delete class", $"Delete '{source.Name}' and its sections and fee amounts?", "Delete", true)) return;
        // With the selection cleared, LoadAsync falls back to the first remaining class instead of
        // looking for the deleted id.
        if (await RunAsync(async () => { await _academic.DeleteClassAsync(_session.CurrentUser, source.Id); SelectedClass = null; await ReloadAsync(); }))
        {
            Ui.ShowToast($"Class '{source.Name}' deleted.", ToastKind.Success);
        }
    }

    [RelayCommand(CanExecute = nameof(HasClass))]
    private Task MoveClassUpAsync() => MoveClassAsync(-1);

    [RelayCommand(CanExecute = nameof(HasClass))]
    private Task MoveClassDownAsync() => MoveClassAsync(1);

    /// <summary>
    /// direction is -1 for up and 1 for down and is passed to the repository unchanged, which
    /// performs the reordering; the reload then shows the new order.
    /// </summary>
    private Task MoveClassAsync(int direction)
    {
        if (SelectedClass is not { } source) return Task.CompletedTask;
        return RunAsync(async () => { await _academic.MoveClassAsync(_session.CurrentUser, source.Id, direction); await ReloadAsync(); });
    }

    // ----- Sections --------------------------------------------------------

    private bool HasSection() => SelectedSection is not null;

    [RelayCommand(CanExecute = nameof(HasClass))]
    private async Task AddSectionAsync()
    {
        if (SelectedClass is not { } cls) return;
        var name = await Ui.PromptAsync("Add section", $"New section in {cls.Name}.", "Section name", "Add section", false, "");
        if (name is null) return;
        // The reload keeps the same class selected because it is matched by Id, so the new section
        // appears in Sections.
        await RunAsync(async () => { await _academic.CreateSectionAsync(_session.CurrentUser, cls.Id, name); await ReloadAsync(); });
    }

    [RelayCommand(CanExecute = nameof(HasSection))]
    private async Task RenameSectionAsync()
    {
        if (SelectedSection is not { } source) return;
        var name = await Ui.PromptAsync("Rename section", "", "Section name", "Rename", false, source.Name);
        if (name is null || name == source.Name) return;
        // After the reload, SelectedSection may still refer to the pre-rename object; the list
        // itself shows the new name.
        await RunAsync(async () => { await _academic.RenameSectionAsync(_session.CurrentUser, source.Id, name); await ReloadAsync(); });
    }

    [RelayCommand(CanExecute = nameof(HasSection))]
    private async Task DeleteSectionAsync()
    {
        if (SelectedSection is not { } source) return;
        if (!await Ui.ConfirmAsync("Delete section", $"Delete section '{source.Name}'?", "Delete", true)) return;
        // After deletion, FillSections rebuilds the list from the fresh cache, so the removed
        // section disappears.
        await RunAsync(async () => { await _academic.DeleteSectionAsync(_session.CurrentUser, source.Id); await ReloadAsync(); });
    }

    /// <summary>
    /// True when the signed-in user holds the permission to manage the academic structure.
    /// </summary>
    public bool CanManage => _session.Can(Permission.ManageAcademicStructure);
}
