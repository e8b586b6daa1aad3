using System.Diagnostics.CodeAnalysis;
using System.Windows;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;

namespace SchoolMS.App.ViewModels.Payroll;

/// <summary>
/// A dialog that saves only when Save runs. Success closes with true; a failed save
/// shows the reason and STAYS OPEN with everything typed. The runner decides what
/// happens after a true.
/// </summary>
public abstract partial class SavingDialogViewModel : DialogViewModel
{
    /// <summary>The message to show for the entered values, or null when acceptable.</summary>
    protected abstract string? Validate();

    /// <summary>Saves the entered values; throws a user-facing reason on rejection.</summary>
    public Func<Task>? SaveAction { get; set; }

    [RelayCommand]
    private async Task SaveAsync()
    {
        ErrorMessage = Validate();
        // A validation message always wins; with no message and no save action the dialog closes
        // as saved without running anything.
        if (ErrorMessage is not null || SaveAction is null) { if (ErrorMessage is null) Close(true); return; }

        IsBusy = true;
        // Close only after the save completes, so a rejected save keeps the dialog open with its
        // input.
        try { await SaveAction(); Close(true); }
        catch (Exception ex) when (ex is InvalidOperationException or UnauthorizedAccessException) { ErrorMessage = ex.Message; }
        finally { IsBusy = false; }
    }

    internal static bool TryPercent(string? text, out long hundredths)
    {
        hundredths = 0;
        var s = (text ?? "").Replace("%", "").Trim();
        // An empty or bare "%" entry counts as zero, not as an error.
        if (s.Length == 0) return true;
        if (!decimal.TryParse(s, System.Globalization.NumberStyles.Number,
                System.Globalization.CultureInfo.InvariantCulture, out var percent)
            || percent < 0 || percent > 100 || decimal.Round(percent, 2) != percent) return false;
        // Whole hundredths, so the cast drops nothing: 12.5 becomes 1250.
        hundredths = (long)(percent * 100);
        return true;
    }

    /// <summary>
    /// Zero formats as an empty box, matching TryPercent reading empty as zero; 1250 shows as
    /// "12.5".
    /// </summary>
    internal static string FormatPercent(long hundredths)
        => hundredths == 0 ? ""
            : ((decimal)hundredths / 100).ToString("0.##",
                System.Globalization.CultureInfo.InvariantCulture);
}
