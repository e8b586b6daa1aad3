/*
 * Drives the salary setup page. On navigation it caches the active staff, then loads their pay
 * overview, the salary components and the advances inside RunAsync. Commands open dialogs for a
 * staff member's structure, a component or a new advance. Each dialog gets a SaveAction that
 * writes through the payroll repository under the current user. When a dialog returns true, the
 * page shows a toast and reloads only the affected lists.
 */
using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.App.Services;
using SchoolMS.Core;
using SchoolMS.Core.Staff;
using SchoolMS.Core.Payroll;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Payroll;

public sealed partial class SalarySetupViewModel : PageViewModel
{
    private readonly PayrollRepository _payroll;
    private readonly StaffRepository _staffRepo;
    private readonly AppSession _session;
    /// <summary>
    /// Empty until LoadAllAsync fills it, so before the first load the overview query and the
    /// advance dialog receive no staff.
    /// </summary>
    private IReadOnlyList<StaffMember> _activeStaff = Array.Empty<StaffMember>();

    public SalarySetupViewModel(UiService ui, PayrollRepository payroll, StaffRepository staffRepo,
        AppSession session) : base(ui)
    {
        _payroll = payroll;
        _staffRepo = staffRepo;
        _session = session;
    }

    public override string Title => "Salary setup";

    public ObservableCollection<StaffPayOverview> Staff { get; } = new();
    public ObservableCollection<SalaryComponent> Components { get; } = new();
    public ObservableCollection<StaffAdvance> Advances { get; } = new();

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditSalaryCommand))]
    private StaffPayOverview? selectedStaff;

    [ObservableProperty, NotifyCanExecuteChangedFor(nameof(EditSelectedComponentCommand))]
    private SalaryComponent? selectedComponent;

    [ObservableProperty] private string summary = "";
    [ObservableProperty] private bool showClearedAdvances;

    /// <summary>
    /// Reloads the advances with the new filter; the task is discarded rather than awaited and does
    /// not pass through RunAsync.
    /// </summary>
    partial void OnShowClearedAdvancesChanged(bool value) => _ = LoadAdvancesAsync();

    public override Task OnNavigatedToAsync(object? parameter) => RunAsync(LoadAllAsync);

    /// <summary>
    /// Order matters: the active staff cache must be filled before LoadStaffAsync passes it to the
    /// overview query.
    /// </summary>
    private async Task LoadAllAsync()
    {
        _activeStaff = await _staffRepo.GetAllAsync(activeOnly: true);
        await LoadStaffAsync();
        await LoadComponentsAsync();
        await LoadAdvancesAsync();
    }

    private async Task LoadStaffAsync()
    {
        // The selection is remembered by id so that the matching row can be picked again after the
        // list is rebuilt; if that staff member is no longer listed, the selection becomes null.
        var selectedId = SelectedStaff?.Staff.Id;
        Staff.Clear();
        foreach (var o in await _payroll.GetOverviewAsync(_activeStaff)) Staff.Add(o);
        SelectedStaff = Staff.FirstOrDefault(s => s.Staff.Id == selectedId);

        // The totals count only staff with a structure, while the first figure counts all of them;
        // for example, three staff with gross 20000 and 25000 for the two who are set gives a
        // monthly gross of 45000.
        var set = Staff.Where(s => s.HasStructure).ToList();
        Summary = $"{Staff.Count} staff · {set.Count} with salary set · monthly gross " +
                  $"{set.Aggregate(Money.Zero, (t, s) => t + s.Gross)} · net " +
                  $"{set.Aggregate(Money.Zero, (t, s) => t + s.Net)}";
    }

    private async Task LoadComponentsAsync()
    {
        Components.Clear();
        foreach (var c in await _payroll.GetComponentsAsync()) Components.Add(c);
    }

    private async Task LoadAdvancesAsync()
    {
        Advances.Clear();
        foreach (var a in await _payroll.GetAdvancesAsync())
            if (ShowClearedAdvances || !a.IsCleared) Advances.Add(a);
    }

    private bool HasStaff() => SelectedStaff is not null;

    [RelayCommand(CanExecute = nameof(HasStaff))]
    private async Task EditSalaryAsync()
    {
        // Guards against the selection clearing between the CanExecute check and the run.
        if (SelectedStaff is null) return;
        var staff = SelectedStaff.Staff;

        var components = await _payroll.GetStructureAsync(staff.Id);
        var pay = await _payroll.GetPayDetailsAsync(staff.Id);

        var dialog = new SalaryStructureDialogViewModel(staff, components, pay);
        // The lambda reads the dialog's values when it runs, not when it is assigned, so whatever
        // was edited in the dialog is what gets saved.
        dialog.SaveAction = () => _payroll.SaveStructureAsync(_session.CurrentUser, staff.Id,
            dialog.Values(), dialog.ToPayDetails());
        if (!await Ui.ShowDialogAsync(dialog)) return;

        Ui.ShowToast($"Salary saved for {staff.Name}.", ToastKind.Success);
        // Only the staff overview is reloaded after a structure save; the components and advances
        // are left as they are.
        await RunAsync(LoadStaffAsync);
    }

    [RelayCommand]
    private Task AddComponentAsync() => EditComponentAsync(
        new SalaryComponent { Kind = ComponentKind.Allowance, Calc = ComponentCalc.Fixed });

    private bool HasComponent() => SelectedComponent is not null;

    [RelayCommand(CanExecute = nameof(HasComponent))]
    private Task EditSelectedComponentAsync() =>
        SelectedComponent is null ? Task.CompletedTask : EditComponentAsync(SelectedComponent);

    private async Task EditComponentAsync(SalaryComponent component)
    {
        var dialog = new ComponentDialogViewModel(component);
        dialog.SaveAction = () => _payroll.SaveComponentAsync(_session.CurrentUser, dialog.ToComponent());
        if (!await Ui.ShowDialogAsync(dialog)) return;

        Ui.ShowToast("Salary component saved.", ToastKind.Success);
        // Reloads the components first and then the staff overview, both inside one RunAsync call.
        await RunAsync(async () => { await LoadComponentsAsync(); await LoadStaffAsync(); });
    }

    [RelayCommand]
    private async Task AddAdvanceAsync()
    {
        var dialog = new AdvanceDialogViewModel(_activeStaff);
        // Staff and date are read with null-forgiving operators; the dialog's Validate reports
        // either one being empty.
        dialog.SaveAction = () => _payroll.AddAdvanceAsync(_session.CurrentUser,
            dialog.SelectedStaff!.Id, DateOnly.FromDateTime(dialog.GivenOn!.Value),
            dialog.Amount, dialog.Monthly, dialog.Remarks ?? "");
        if (!await Ui.ShowDialogAsync(dialog)) return;

        Ui.ShowToast($"Advance of {dialog.Amount} recorded for {dialog.SelectedStaff!.Name}. " +
                     "It is recovered from the next payrolls.", ToastKind.Success);
        // Only the advances list is reloaded, using the current cleared filter.
        await RunAsync(LoadAdvancesAsync);
    }
}
