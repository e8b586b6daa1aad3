using SchoolMS.App.Services;

namespace SchoolMS.App.ViewModels.Shell;

/// <summary>An entry in the navigation menu.</summary>
public sealed record NavItem(
    string Title,
    string Glyph,
    string Group,
    Type PageType,
    Func<NavigationService, Task> Open)
{
    /// <summary>
    /// The page type is checked at compile time. Opening always navigates to a fresh page, so the
    /// page reloads its data every time it is opened from the menu.
    /// </summary>
    public static NavItem For<TPage>(string title, string glyph, string group)
        where TPage : SchoolMS.App.ViewModels.Base.PageViewModel
        => new(title, glyph, group, typeof(TPage), nav => nav.NavigateAsync<TPage>());

    /// <summary>
    /// Returns the title, so the menu and lists show it as the item's text.
    /// </summary>
    public override string ToString() => Title;
}
