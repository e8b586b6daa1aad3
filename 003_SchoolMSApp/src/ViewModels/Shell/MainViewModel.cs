/*
 * Drives the main shell: it builds the side menu from the signed-in user's permissions, keeps the
 * selected item in step with the page NavigationService shows, and exposes the shell commands.
 * Choosing an item opens its page through NavItem.Open. Navigation that happens elsewhere only
 * moves the selection, and _syncingSelection keeps the two from feeding back into each other. When
 * AppSession changes its working session, the page is reopened. InitializeAsync must run after the
 * user is set, because the menu is filtered with AppSession.Can.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Windows.Data;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Settings;
using SchoolMS.App.ViewModels.Attendance;
using SchoolMS.App.ViewModels.Auth;
using SchoolMS.App.ViewModels.Certificates;
using SchoolMS.App.ViewModels.Dashboard;
using SchoolMS.App.ViewModels.Exams;
using SchoolMS.App.ViewModels.Fees;
using SchoolMS.App.ViewModels.Reports;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.Core.Auth;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Shell;

public sealed partial class MainViewModel : ObservableObject
{
    private readonly ShellViewModel _shell;
    private readonly UserRepository _users;
    private readonly UiService _ui;

    public ObservableCollection<NavItem> NavItems { get; } = [];

    public MainViewModel(
        AppSession session,
        NavigationService navigation,
        UiService ui,
        ShellViewModel shell,
        UserRepository users,
        GlobalSearchViewModel search)
    {
        Session = session;
        Navigation = navigation;
        Search = search;
        _ui = ui;
        _shell = shell;
        _users = users;

        NavView = CollectionViewSource.GetDefaultView(NavItems);
        // Grouping by NavItem.Group lets the view show section headings over the flat NavItems
        // list.
        NavView.GroupDescriptions.Add(new PropertyGroupDescription(nameof(NavItem.Group)));

        Navigation.PropertyChanged += OnNavigationChanged;
        Session.WorkingSessionChanged += (_, _) => ReloadCurrentPage();
    }

    public AppSession Session { get; }
    public NavigationService Navigation { get; }
    public GlobalSearchViewModel Search { get; }
    public bool CanSearch => Session.Can(Permission.StudentsView);
    public ICollectionView NavView { get; }

    [ObservableProperty]
    private NavItem? _selectedNavItem;

    private bool _syncingSelection;

    partial void OnSelectedNavItemChanged(NavItem? value)
    {
        // A null selection, or one made by OnNavigationChanged, must not open a page again; only a
        // selection made by the user navigates.
        if (_syncingSelection || value is null) return;
        value.Open(Navigation);
    }

    public string UserName => Session.User?.FullName ?? "";
    public string UserRole => Session.User?.Role.ToString() ?? "";
    public string SchoolName => Session.School.Name;
    public string AppVersion => AppInfo.Version;

    public async Task InitializeAsync()
    {
        BuildNavigation();
        // These properties are computed from Session, so change notices are raised by hand once
        // the new user and profile are in place.
        OnPropertyChanged(nameof(UserName));
        OnPropertyChanged(nameof(UserRole));
        OnPropertyChanged(nameof(SchoolName));
        await Navigation.NavigateAsync<DashboardViewModel>();
    }

    private void OnNavigationChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(NavigationService.Current)) return;
        var pageType = Navigation.Current?.GetType();
        _syncingSelection = true;
        // A page with no matching menu item clears the selection to null.
        SelectedNavItem = NavItems.FirstOrDefault(n => n.PageType == pageType);
        _syncingSelection = false;
    }

    private void ReloadCurrentPage()
    {
        if (!Session.IsSignedIn) return;
        // Comparing with false also reloads when no page is open; only a page that sets
        // ReloadOnSessionChange to false keeps its state.
        if (Navigation.Current?.ReloadOnSessionChange != false)
            SelectedNavItem?.Open(Navigation);
    }

    [RelayCommand]
    private void GoBack() => Navigation.GoBack();

    [RelayCommand]
    private void Lock() => _shell.LockNow();

    [RelayCommand]
    private async Task SignOutAsync()
    {
        if (await _ui.ConfirmAsync("Sign out", "Sign out of SchoolMS?", "Sign out"))
            _shell.SignOut();
    }

    [RelayCommand]
    private async Task ChangePasswordAsync()
    {
        if (await _ui.ShowDialogAsync(new ChangePasswordDialogViewModel(_users, Session.CurrentUser)))
            _ui.ShowToast("Your password has been changed.", ToastKind.Success);
    }

    [RelayCommand]
    private void Shortcut(string pageTypeName)
    {
        var item = NavItems.FirstOrDefault(n => n.PageType.Name == pageTypeName);
        // Setting SelectedNavItem reuses the open-on-select path. Unknown or permission-filtered
        // names do nothing, and an item that is already selected does not reopen, because the
        // setter ignores an unchanged value.
        if (item is not null) SelectedNavItem = item;
    }

    private void BuildNavigation()
    {
        NavItems.Clear();
        AddItem(NavItem.For<DashboardViewModel>("Dashboard", "\uE80F", "Home"));
        NavigationItems.AddModuleItems(AddItem);
        // Settings shows when any of its tabs would.
        AddItem(NavItem.For<SettingsViewModel>("Settings", "\uE713", "Administration"), Permission.ManageSettings,
            Permission.ManageSchool, Permission.ManageFees, Permission.Backup, Permission.ManageUsers, Permission.ViewAuditLog);
    }

    private void AddItem(NavItem item, params Permission[] anyOf)
    {
        // An item with no permissions is always shown; otherwise any one granted permission is
        // enough.
        if (anyOf.Length == 0 || anyOf.Any(Session.Can))
            NavItems.Add(item);
    }
}
