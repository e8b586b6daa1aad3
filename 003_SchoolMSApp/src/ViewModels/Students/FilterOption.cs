namespace SchoolMS.App.ViewModels.Students;

/// <summary>An entry in a filter dropdown: the value to filter on (null = all) and its label.</summary>
public sealed record FilterOption<T>(T? Value, string Name) where T : struct
{
    /// <summary>
    /// Lets a combo box without a template display the label.
    /// </summary>
    public override string ToString() => Name;
}
