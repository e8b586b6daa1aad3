using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;
using SchoolMS.Core;
using SchoolMS.Core.Certificates;

namespace SchoolMS.App.ViewModels.Certificates;

/// <summary>
/// One input row in the document-specific fields section of the
/// issue dialog. Carries the spec (for layout — label, width, numeric) and
/// the editable value.
/// </summary>
public sealed partial class CertificateFieldRow(CertificateFieldSpec spec, string value) : ObservableObject
{
    public CertificateFieldSpec Spec { get; } = spec;

    /// <summary>1-based number shown in the row.</summary>
    public int Number { get; init; }

    /// <summary>Label shown in the dialog; required rows carry an asterisk.</summary>
    public string Label => Spec.Required ? Spec.Label + " *" : Spec.Label;

    [ObservableProperty] private string value = value;
}

/// <summary>
/// Review dialog shown between pressing "Issue" and the files
/// being written. Acts as a pre-issue check: every editable field is shown
/// in a form, pre-filled from the draft.
/// </summary>
public sealed partial class IssueCertificateDialogViewModel : DialogViewModel
{
    private readonly CertificateDraft _draft;

    public IssueCertificateDialogViewModel(CertificateDraft draft)
    {
        _draft = draft;
        var n = 0;
        // Hidden specs never get a row, so their values pass through CollectFields unchanged;
        // numbering counts only the visible rows, so it runs 1, 2, 3 without gaps.
        foreach (var spec in CertificateFields.For(draft.Type).Where(s => !s.Hidden))
            Rows.Add(new CertificateFieldRow(spec,
                draft.Fields.GetValueOrDefault(spec.Key, "")) { Number = ++n });
        IssueDate = draft.IssuedOn.ToDateTime(TimeOnly.MinValue);

        if (draft.Type == CertificateType.Fee)
        {
            // An empty or missing feeItems value yields no items and the "no fees" text rather
            // than a zero total.
            var items = CertificateFields.DecodeFeeItems(draft.Fields.GetValueOrDefault("feeItems", ""));
            FeeSummary = items.Count == 0
                ? "No fees are recorded for this session."
                : string.Join("\n", items.Select(i => $"{i.Item1}: {i.Item2}"))
                    + $"\nTotal: {items.Aggregate(Money.Zero, (s, i) => s + i.Item2)}";
        }
    }

    /// <summary>
    /// Title and width are read from the draft type, which never changes, so they need no change
    /// notification.
    /// </summary>
    public override string Title => CertificateTypes.Title(_draft.Type) + " — " + _draft.StudentName;

    public override double DialogWidth => _draft.Type == CertificateType.TransferCertificate ? 820 : 640;

    /// <summary>True for the transfer certificate, which gets its own layout.</summary>
    public bool IsTransfer => _draft.Type == CertificateType.TransferCertificate;

    /// <summary>Only the TC carries a serial.</summary>
    public bool IsNumbered => _draft.Type == CertificateType.TransferCertificate;

    /// <summary>Read-only fee breakdown for the CSR.</summary>
    public string? FeeSummary { get; }

    /// <summary>Date of issue — bound to a DatePicker because every certificate
    /// carries one and it is safer as a date than free text.</summary>
    [ObservableProperty] private DateTime? issueDate;

    public ObservableCollection<CertificateFieldRow> Rows { get; } = [];

    /// <summary>
    /// Falls back to the draft's date while the picker is empty; Issue refuses to close in that
    /// state, so a dialog closed with true always returns the picked date.
    /// </summary>
    public DateOnly IssuedOn => IssueDate is { } d ? DateOnly.FromDateTime(d) : _draft.IssuedOn;

    /// <summary>The edited field values, ready to become <see cref="CertificateDraft.Fields"/>.</summary>
    public Dictionary<string, string> CollectFields()
    {
        // Copying the draft first keeps hidden and unlisted keys, such as feeItems, so only the
        // shown rows are overwritten.
        var fields = new Dictionary<string, string>(_draft.Fields);
        // Whatever is in the box — however empty — is the documents' value.
        // Blank is not a reason to fall back to the draft's earlier text.
        // Required rows are held non-empty by Issue().
        foreach (var row in Rows)
            fields[row.Spec.Key] = row.Value ?? "";
        return fields;
    }

    [RelayCommand]
    private void Issue()
    {
        // Pressing "Issue" never bypasses a required field.
        var missing = Rows.Where(r => r.Spec.Required && string.IsNullOrWhiteSpace(r.Value))
            .Select(r => r.Spec.Label).ToList();
        if (missing.Count > 0)
        {
            // Lists the missing labels without the asterisk, in row order, and leaves the dialog
            // open.
            ErrorMessage = "Please fill in: " + string.Join(", ", missing) + ".";
            return;
        }
        // The date check runs only after every required field is filled, so at most one message
        // shows at a time.
        if (IssueDate is null) { ErrorMessage = "Choose the date of issue."; return; }
        Close(true);
    }
}
