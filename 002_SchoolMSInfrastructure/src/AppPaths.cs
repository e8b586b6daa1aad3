/*
 * Derives every on-disk location from one root folder. Resolve takes the root from the
 * SCHOOLMS_DATA_DIR environment variable or falls back to the machine-wide application-data
 * folder, and EnsureCreated makes the folders exist before anything writes to them.
 */
namespace SchoolMS.Infrastructure;

public sealed class AppPaths
{
    public const string DataDirEnvironmentVariable = "SCHOOLMS_DATA_DIR";

    public AppPaths(string root)
    {
        Root = root;
        DataDir = Path.Combine(root, "data");
        DatabaseFile = Path.Combine(DataDir, "school.db");
        BackupsDir = Path.Combine(root, "backups");
        LogsDir = Path.Combine(root, "logs");
        PhotosDir = Path.Combine(root, "photos");
    }

    public string Root { get; }
    public string DataDir { get; }
    public string DatabaseFile { get; }
    public string BackupsDir { get; }
    public string LogsDir { get; }
    public string PhotosDir { get; }

    public static AppPaths Resolve()
    {
        var root = Environment.GetEnvironmentVariable(DataDirEnvironmentVariable);
        // An unset, empty or whitespace-only variable all fall back to
        // CommonApplicationData\SchoolMS.
        if (string.IsNullOrWhiteSpace(root))
        {
            root = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "SchoolMS");
        }

        return new AppPaths(root);
    }

    public void EnsureCreated()
    {
        // CreateDirectory leaves existing folders alone and creates missing parents, so Root
        // appears too. DatabaseFile is only a path, and no file is made here.
        foreach (var dir in new[] { DataDir, BackupsDir, LogsDir, PhotosDir })
        {
            Directory.CreateDirectory(dir);
        }
    }
}
