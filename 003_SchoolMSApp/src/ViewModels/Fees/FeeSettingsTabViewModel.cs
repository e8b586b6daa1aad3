/*
 * Edits the fee due day, late-fine rules, receipt format and number prefixes on a settings tab,
 * and parses typed rupee text into paise. LoadAsync copies stored settings into the string and
 * option properties the view binds to. SaveAsync validates those strings, merges them into freshly
 * loaded settings, writes them back and has the session reload. AmountParser is the shared rule
 * for rupee text, also used by the fee grid cells, and text that Format writes parses back to the
 * same amount.
 */
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.App.ViewModels.Settings;
using SchoolMS.Core;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Settings;
using SchoolMS.Data.Repositories;

namespace SchoolMS.App.ViewModels.Fees;

public sealed partial class FeeSettingsTabViewModel : SettingsTab
{
    private readonly AppSettingsRepository _settings;
    private readonly AppSession _session;

    public FeeSettingsTabViewModel(UiService ui, AppSettingsRepository settings, AppSession session) : base(ui)
    {
        _settings = settings;
        _session = session;
        FineTypes =
        [
            new FilterOption<FineType>(FineType.None, "No late fine"),
            new FilterOption<FineType>(FineType.FixedPerPeriod, "Fixed amount per late installment"),
            new FilterOption<FineType>(FineType.PerDayLate, "Amount per day late")
        ];
        Formats = Enum.GetValues<ReceiptFormat>()
            .Select(f => new FilterOption<ReceiptFormat>(f, AppSettings.DescribeFormat(f))).ToArray();
    }

    public override string Header => "Fees & receipts";

    public FilterOption<FineType>[] FineTypes { get; }
    public FilterOption<ReceiptFormat>[] Formats { get; }

    /// <summary>
    /// These defaults only show until LoadAsync fills the fields from stored settings.
    /// </summary>
    [ObservableProperty] private string _dueDay = "10";
    [NotifyPropertyChangedFor(nameof(HasFine), nameof(FineAmountLabel))]
    [ObservableProperty] private FilterOption<FineType>? _selectedFineType;
    [ObservableProperty] private string _fineAmount = "0";
    [ObservableProperty] private string _fineMax = "0";
    [ObservableProperty] private string _graceDays = "0";
    [ObservableProperty] private FilterOption<ReceiptFormat>? _selectedFormat;
    [ObservableProperty] private string _receiptPrefix = "";
    [ObservableProperty] private string _receiptFooter = "";
    [ObservableProperty] private string _admissionPrefix = "";

    /// <summary>
    /// True only for the fixed or per-day options; a null selection counts as no fine.
    /// </summary>
    public bool HasFine => SelectedFineType?.Value is not null and not FineType.None;

    public string FineAmountLabel => SelectedFineType?.Value == FineType.PerDayLate
        ? "Fine per day (₹)" : "Fine per late installment (₹)";

    protected override async Task LoadAsync()
    {
        var settings = await _settings.LoadAsync();
        DueDay = settings.FeeDueDay.ToString();
        // First throws if the stored fine type matches none of the three options built in the
        // constructor.
        SelectedFineType = FineTypes.First(f => f.Value == settings.FineType);
        // Written with the invariant culture, the one AmountParser reads back on save.
        FineAmount = settings.FineAmount.Rupees.ToString("0.##", CultureInfo.InvariantCulture);
        FineMax = settings.FineMaxPerPeriod.Rupees.ToString("0.##", CultureInfo.InvariantCulture);
        GraceDays = settings.FineGraceDays.ToString();
        SelectedFormat = Formats.First(f => f.Value == settings.ReceiptFormat);
        ReceiptPrefix = settings.ReceiptPrefix;
        ReceiptFooter = settings.ReceiptFooter;
        AdmissionPrefix = settings.AdmissionNoPrefix;
    }

    [RelayCommand]
    private async Task SaveAsync()
    {
        // The upper bound 28 is a day that exists in every month.
        if (!int.TryParse(DueDay, out var dueDay) || dueDay is < 1 or > 28)
        {
            Ui.ShowToast("Due day must be between 1 and 28.", ToastKind.Warning);
            return;
        }
        // The || chain stops at the first failure, so max and grace are read only after the
        // earlier checks pass; blank amount fields pass as zero.
        if (!AmountParser.TryParse(FineAmount, out var fine) || !AmountParser.TryParse(FineMax, out var max)
            || !int.TryParse(GraceDays, out var grace) || grace < 0)
        {
            Ui.ShowToast("Enter valid fine amounts and grace days.", ToastKind.Warning);
            return;
        }

        // Only a true result from RunAsync shows the success toast.
        if (await RunAsync(async () =>
        {
            // Loading again and copying with 'with' keeps every setting this tab does not edit at
            // its stored value.
            var current = await _settings.LoadAsync();
            var updated = current with
            {
                FeeDueDay = dueDay,
                FineType = SelectedFineType?.Value ?? FineType.None,
                FineAmount = fine,
                FineMaxPerPeriod = max,
                FineGraceDays = grace,
                ReceiptFormat = SelectedFormat?.Value ?? default,
                ReceiptPrefix = ReceiptPrefix.Trim(),
                ReceiptFooter = ReceiptFooter.Trim(),
                AdmissionNoPrefix = AdmissionPrefix.Trim()
            };
            await _settings.SaveAsync(updated, _session.CurrentUser);
            // Runs after the save so the session rereads settings from what was just written.
            await _session.ReloadSettingsAsync();
        }))
        {
            Ui.ShowToast("Fee and receipt settings saved.", ToastKind.Success);
        }
    }
}

/// <summary>Parses a rupee amount typed by the user ("1200", "1,200.50") into paise.</summary>
public static class AmountParser
{
    /// <summary>
    /// Strips ₹ and commas, then accepts a non-negative invariant-culture number with at most two
    /// decimals and at most 100,000,000 rupees. For example "1,200.50" becomes 1200.50 rupees,
    /// while "12.345" fails because rounding to two places changes it; on failure amount stays
    /// zero.
    /// </summary>
    public static bool TryParse(string? text, out Money amount)
    {
        amount = Money.Zero;
        var cleaned = (text ?? "").Replace("₹", "").Replace(",", "").Trim();
        if (cleaned.Length == 0) return true;   // blank counts as zero
        if (!decimal.TryParse(cleaned, NumberStyles.Number, CultureInfo.InvariantCulture, out var rupees)
            || rupees < 0 || decimal.Round(rupees, 2) != rupees || rupees > 100_000_000m)
        {
            return false;
        }
        amount = Money.FromRupees(rupees);
        return true;
    }

    /// <summary>
    /// Zero shows as blank, which TryParse reads back as zero; other amounts print without grouping
    /// or trailing zeros, so ₹1,200.50 shows as 1200.5.
    /// </summary>
    public static string Format(Money amount) => amount == Money.Zero ? "" : amount.Rupees.ToString("0.##", CultureInfo.InvariantCulture);
}
