namespace SchoolMS.Infrastructure.Backup;

public sealed record BackupManifest(
    string AppVersion,
    int SchemaVersion,
    DateTime CreatedAtUtc,
    string SchoolName,
    string Kind);

public sealed record BackupFileInfo(
    string Path,
    string FileName,
    DateTime CreatedAt,
    long SizeBytes,
    bool IsAutomatic)
{
    /// <summary>
    /// Below 1 MiB shows kilobytes, e.g. 1536 bytes gives "1.5 KB"; from 1048576 bytes it shows
    /// megabytes.
    /// </summary>
    public string SizeText => SizeBytes < 1024 * 1024
        ? $"{SizeBytes / 1024.0:0.#} KB"
        : $"{SizeBytes / 1024.0 / 1024.0:0.#} MB";
}
