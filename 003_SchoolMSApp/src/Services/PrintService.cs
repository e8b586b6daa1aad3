/*
 * Builds print-preview dialogs for receipts, table reports and any QuestPDF document. Each method
 * derives a title and a suggested PDF file name, and all three go through ShowAsync.
 */
using SchoolMS.App.ViewModels.Dialogs;
using SchoolMS.Core.Fees;
using SchoolMS.Core.Reporting;
using SchoolMS.Reports;

namespace SchoolMS.App.Services;

public sealed class PrintService(UiService ui, AppSession session)
{
    public async Task ShowReceiptAsync(Receipt receipt)
    {
        var number = receipt.Number(session.Settings.ReceiptPrefix);
        var document = new ReceiptDocument(receipt, session.School, session.Settings);
        // Slashes in the receipt number become dashes because Windows file names cannot contain
        // '/'.
        await ShowAsync(new PrintPreviewDialogViewModel(document, "Receipt " + number, $"Receipt {number.Replace('/', '-')} {receipt.StudentName}.pdf", ui));
    }

    public Task ShowReportAsync(ReportTable report) => ShowAsync(new PrintPreviewDialogViewModel(
        new TableReportDocument(report, session.School), report.Title, $"{report.Title} {DateTime.Today:dd-MM-yyyy}.pdf", ui));

    public Task ShowDocumentAsync(QuestPDF.Infrastructure.IDocument document, string title, string pdfFileName)
        => ShowAsync(new PrintPreviewDialogViewModel(document, title, pdfFileName, ui));

    private async Task ShowAsync(PrintPreviewDialogViewModel dialog)
    {
        // The dialog is opened before LoadAsync runs, and the method returns only after awaiting
        // both the load and the dialog's task.
        var shown = ui.ShowDialogAsync(dialog);
        await dialog.LoadAsync();
        await shown;
    }
}
