/*
 * Wraps the standard open, save and folder dialogs so each returns the chosen path, or null when
 * the user cancels. The filter constants are shared by their callers, and OpenWithShell hands a
 * file to its associated program.
 */
using System.Diagnostics;
using Microsoft.Win32;
using Serilog;

namespace SchoolMS.App.Services;

public static class FileDialogs
{
    /// <summary>
    /// Each filter is a label, a pipe, then the semicolon-separated patterns.
    /// </summary>
    public const string ImageFilter = "Images (*.jpg;*.jpeg;*.png;*.bmp)|*.jpg;*.jpeg;*.png;*.bmp";
    public const string ExcelFilter = "Excel workbook (*.xlsx)|*.xlsx";
    public const string PdfFilter = "PDF document (*.pdf)|*.pdf";

    public static string? Open(string filter, string title = "Open")
    {
        var dialog = new OpenFileDialog { Filter = filter, Title = title, CheckFileExists = true };
        // ShowDialog returns a nullable bool, so only an explicit true counts as a choice.
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public static string? Save(string filter, string fileName, string title = "Save as")
    {
        var dialog = new SaveFileDialog { Filter = filter, FileName = fileName, Title = title, AddExtension = true, OverwritePrompt = true };
        return dialog.ShowDialog() == true ? dialog.FileName : null;
    }

    public static string? PickFolder(string title, string? initial = null)
    {
        // A null initial folder becomes an empty string, leaving the starting folder to the
        // dialog.
        var dialog = new OpenFolderDialog { Title = title, InitialDirectory = initial ?? "" };
        return dialog.ShowDialog() == true ? dialog.FolderName : null;
    }

    /// <summary>Open a printed copy or a finished workbook with whatever the machine associates with it.</summary>
    public static void OpenWithShell(string path)
    {
        // Shell execution is what lets a plain file path open in its associated program; a failure
        // is only logged, so callers never see an exception.
        try { Process.Start(new ProcessStartInfo(path) { UseShellExecute = true }); }
        catch (Exception ex) { Log.Warning(ex, "Could not open {Path}", path); }
    }
}
