using System.Collections.ObjectModel;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using Serilog;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Base;

namespace SchoolMS.App.ViewModels.Dialogs;

/// <summary>
/// Previews a report inside the app.
/// <para>
/// The report is rendered to images (QuestPDF's <c>GenerateImages</c>) and shown as a scrollable
/// page stack. Printing renders the document again at a higher resolution into a
/// <c>FixedDocument</c> of <c>System.Windows.Controls.Image</c> pages whose
/// <c>DocumentPaginator</c> goes to the printer.
/// </para>
/// </summary>
public sealed partial class PrintPreviewDialogViewModel : DialogViewModel
{
    private readonly IDocument _document;
    private readonly string _pdfFileName;
    private readonly UiService _ui;

    /// <summary>Preview renders at this resolution — plenty for crisp on-screen text.</summary>
    private const int PreviewDpi = 110;
    /// <summary>Rendered again at this higher resolution only when the user actually prints.</summary>
    private const int PrintDpi = 200;

    public PrintPreviewDialogViewModel(IDocument document, string title, string pdfFileName, UiService ui)
    {
        _document = document;
        _pdfFileName = pdfFileName;
        _ui = ui;
        Title = title;
        Pages = new ObservableCollection<BitmapSource>();
        pageInfo = "Preparing preview…";
    }

    public override string Title { get; }
    public override double DialogWidth => 820;

    /// <summary>One image per page, in order.</summary>
    public ObservableCollection<BitmapSource> Pages { get; }

    [ObservableProperty] private string pageInfo;

    /// <summary>Renders the document off the UI thread (QuestPDF generation is CPU work).</summary>
    public async Task LoadAsync()
    {
        IsBusy = true;
        try
        {
            // Rendering runs on a worker thread, and the frozen bitmaps it returns can then be
            // added to the collection here on the UI thread.
            var bitmaps = await Task.Run(() => Render(PreviewDpi));
            foreach (var bitmap in bitmaps) Pages.Add(bitmap);
            PageInfo = Pages.Count == 1 ? "1 page" : $"{Pages.Count} pages";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Preview failed");
            // A failed render leaves the page list empty and the page count still reading
            // "Preparing preview…".
            ErrorMessage = "Could not prepare the preview: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task PrintAsync()
    {
        // Page ranges are switched off because every page is sent.
        var dialog = new PrintDialog { UserPageRangeEnabled = false };
        // Cancelling the print dialog returns before anything is rendered, so nothing is spent on
        // a print-resolution render.
        if (dialog.ShowDialog() != true) return;

        IsBusy = true;
        try
        {
            // Fresh, higher-resolution render for crisp paper output.
            var print = await Task.Run(() => Render(PrintDpi));

            var document = new FixedDocument();
            foreach (var bitmap in print)
            {
                // Size each page to the render in device-independent units (1/96 inch).
                double widthPt = bitmap.PixelWidth * 96.0 / PrintDpi;
                double heightPt = bitmap.PixelHeight * 96.0 / PrintDpi;

                var page = new FixedPage { Width = widthPt, Height = heightPt };
                // The image gets the same size as the page so that it fills the page exactly, with
                // no scaling.
                page.Children.Add(new System.Windows.Controls.Image { Source = bitmap, Width = widthPt, Height = heightPt });
                var content = new PageContent();
                content.Child = page;
                document.Pages.Add(content);
            }

            dialog.PrintDocument(document.DocumentPaginator, Title);
            _ui.ShowToast("Sent to the printer.", ToastKind.Info);
            // The dialog closes only after a successful send; if printing fails it stays open
            // showing the error.
            Close(true);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Printing failed");
            ErrorMessage = "Printing failed: " + ex.Message + ". Check that the printer is on and connected.";
        }
        finally
        {
            IsBusy = false;
        }
    }

    [RelayCommand]
    private async Task SavePdfAsync()
    {
        var path = FileDialogs.Save("PDF document (*.pdf)|*.pdf", _pdfFileName, "Save as PDF");
        if (path is null) return;

        IsBusy = true;
        try
        {
            await Task.Run(() => _document.GeneratePdf(path));
            _ui.ShowToast("PDF saved.", ToastKind.Success);

            // Only after a successful save — the user explicitly asked for a file.
            FileDialogs.OpenWithShell(path);
        }
        catch (IOException)
        {
            // The file is most likely open in another program.
            ErrorMessage = "Could not save the PDF. If it is open in another program, close it and try again.";
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Saving PDF failed");
            ErrorMessage = "Could not save the PDF: " + ex.Message;
        }
        finally
        {
            IsBusy = false;
        }
    }

    private List<BitmapSource> Render(int dpi)
    {
        var settings = new ImageGenerationSettings
        {
            RasterDpi = dpi,
            ImageFormat = ImageFormat.Png
        };

        // ToList forces all pages to be decoded here, on the worker thread, rather than later on
        // the UI thread.
        return _document.GenerateImages(settings)
            .Select(ToBitmap)
            .ToList();
    }

    /// <summary>Decodes one image and freezes it so it can be used across threads.</summary>
    private static BitmapSource ToBitmap(byte[] bytes)
    {
        var bitmap = new BitmapImage();
        bitmap.BeginInit();
        bitmap.CacheOption = BitmapCacheOption.OnLoad;   // decode everything now, not on demand
        bitmap.StreamSource = new MemoryStream(bytes);
        bitmap.EndInit();
        // Without freezing, a bitmap made on the worker thread could not be used by the UI thread.
        bitmap.Freeze();
        return bitmap;
    }
}
