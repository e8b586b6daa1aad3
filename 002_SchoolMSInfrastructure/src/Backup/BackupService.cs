using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using SchoolMS.Data;
using SchoolMS.Data.Migrations;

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

/// <summary>
/// Makes and restores single-file backups of the whole school.
///
/// A backup is never a copy of the live database file — SQLite keeps recently
/// changed data in a journal alongside it, so copying the file directly can
/// produce a backup that opens with data missing. A point-in-time snapshot of
/// the database is taken first (sqlite3_backup), and that snapshot is what goes
/// into the archive.
/// </summary>
public sealed class BackupService
{
    // Backup files are an encrypted envelope around a zip archive:
    //   magic(8) | PBKDF2 salt(16) | nonce(12) | tag(16) | ciphertext
    // AES-GCM gives both secrecy and tamper detection.
    private static readonly byte[] EncryptedMagic = "SMSBAK1E"u8.ToArray();
    public const string Extension = ".smsbak";
    public const int AutomaticBackupsToKeep = 30;
    private const int SaltSize = 16;
    private const int NonceSize = 12;
    private const int TagSize = 16;
    private const int KeyIterations = 200_000;

    private readonly AppPaths _paths;
    private readonly SqliteConnectionFactory _connectionFactory;

    public BackupService(AppPaths paths, SqliteConnectionFactory connectionFactory)
    {
        _paths = paths;
        _connectionFactory = connectionFactory;
    }

    /// <summary>
    /// Creates a backup file. A password is optional; without one the
    /// archive is stored as-is.
    /// </summary>
    public async Task<BackupManifest> CreateAsync(
        string targetPath,
        string appVersion,
        string schoolName,
        string? password = null,
        string kind = "Manual")
    {
        var workDir = Directory.CreateTempSubdirectory("schoolms-backup-");
        try
        {
            string snapshot = Path.Combine(workDir.FullName, "school.db");

            // BackupDatabase lives on the concrete SqliteConnection, not on
            // DbConnection, so we reach it through a source connection we own.
            int schemaVersion;
            await using (var source = await _connectionFactory.OpenAsync())
            {
                await using var destination = new SqliteConnection($"Data Source={snapshot};Pooling=False");
                await destination.OpenAsync();
                // The schema version is read from the source after the snapshot, so a migration
                // running in between could make the manifest disagree with the copied data.
                source.BackupDatabase(destination);
                schemaVersion = MigrationRunner.GetCurrentVersion(source);
            }

            var manifest = new BackupManifest(appVersion, schemaVersion, DateTime.UtcNow, schoolName, kind);

            byte[] archive;
            using (var buffer = new MemoryStream())
            {
                using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, leaveOpen: true))
                {
                    zip.CreateEntryFromFile(snapshot, "school.db", CompressionLevel.Optimal);

                    var manifestEntry = zip.CreateEntry("manifest.json");
                    // The writer must be disposed before the zip is, so the manifest is flushed
                    // into its entry; the using-declaration ends inside this block for that
                    // reason.
                    await using var writer = new StreamWriter(manifestEntry.Open(), Encoding.UTF8);
                    await writer.WriteAsync(JsonSerializer.Serialize(manifest));
                }
                // ToArray only after the ZipArchive is disposed, because the central directory is
                // written on dispose; leaveOpen keeps the buffer readable.
                archive = buffer.ToArray();
            }

            // An empty password counts as none, so the archive is stored unencrypted rather than
            // under an empty-password key.
            byte[] output = string.IsNullOrEmpty(password)
                ? archive
                : Encrypt(archive, password);

            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(targetPath))!);

            // Write-then-rename so an interrupted backup never leaves a
            // half-written file where a good one used to be.
            string temp = targetPath + ".partial";
            await File.WriteAllBytesAsync(temp, output);
            File.Move(temp, targetPath, overwrite: true);

            return manifest;
        }
        finally
        {
            // On Windows, SqliteConnection can keep the database file open through its
            // connection pool. Without this, deleting the temp directory can fail with
            // IOException and leak the temp tree.
            SqliteConnection.ClearAllPools();
            TryDelete(workDir.FullName);
        }
    }

    public async Task<string> CreateAutomaticAsync(string appVersion, string schoolName, string reason)
    {
        Directory.CreateDirectory(_paths.BackupsDir);
        string path = Path.Combine(
            _paths.BackupsDir,
            $"auto-{DateTime.Now:yyyyMMdd-HHmmss}-{reason}{Extension}");

        await CreateAsync(path, appVersion, schoolName, null, "Automatic");
        PruneAutomatic();
        return path;
    }

    public IReadOnlyList<BackupFileInfo> ListAutomatic()
    {
        if (!Directory.Exists(_paths.BackupsDir))
            return Array.Empty<BackupFileInfo>();

        return new DirectoryInfo(_paths.BackupsDir)
            .GetFiles("*" + Extension)
            .OrderByDescending(f => f.LastWriteTimeUtc)
            .Select(f => new BackupFileInfo(f.FullName, f.Name, f.LastWriteTime, f.Length, f.Name.StartsWith("auto-", StringComparison.OrdinalIgnoreCase)))
            .ToList();
    }

    public static bool IsEncrypted(string path)
    {
        using var stream = File.OpenRead(path);
        var magic = new byte[EncryptedMagic.Length];
        return stream.Read(magic, 0, magic.Length) == magic.Length && magic.AsSpan().SequenceEqual(EncryptedMagic);
    }

    /// <summary>
    /// Reads and validates a backup without touching the live database.
    /// Returns the decrypted database snapshot and its manifest, which the
    /// caller can show in a confirmation dialog before committing to it.
    /// </summary>
    public async Task<(string DatabasePath, BackupManifest Manifest)> VerifyAsync(
        string backupPath,
        string? password,
        int latestSchemaVersion)
    {
        byte[] raw = await File.ReadAllBytesAsync(backupPath);

        // Detection rests only on the leading magic; an unencrypted backup starts with a zip
        // header, so it never matches.
        bool encrypted = raw.AsSpan().StartsWith(EncryptedMagic);
        if (encrypted)
        {
            if (string.IsNullOrEmpty(password))
                throw new InvalidOperationException("This backup is protected with a password.");
            raw = Decrypt(raw, password);
        }

        var workDir = Directory.CreateTempSubdirectory("schoolms-restore-");
        string dbPath = Path.Combine(workDir.FullName, "school.db");

        BackupManifest manifest;
        try
        {
            // Corrupt zip data surfaces as InvalidDataException, which the catch below turns into
            // a user-facing message.
            using var zip = new ZipArchive(new MemoryStream(raw), ZipArchiveMode.Read);
            var dbEntry = zip.GetEntry("school.db")
                          ?? throw new InvalidOperationException("This file is not a SchoolMS backup.");
            // Extraction happens before the manifest is checked, so a rejected backup still leaves
            // this temp directory behind for the caller.
            dbEntry.ExtractToFile(dbPath);

            var manifestEntry = zip.GetEntry("manifest.json")
                                ?? throw new InvalidOperationException("This file is not a SchoolMS backup.");
            await using var stream = manifestEntry.Open();
            manifest = await JsonSerializer.DeserializeAsync<BackupManifest>(stream)
                       ?? throw new InvalidOperationException("The backup manifest is unreadable.");
        }
        catch (InvalidDataException)
        {
            throw new InvalidOperationException("This file is not a SchoolMS backup, or it is damaged.");
        }

        // Older schema versions are accepted; only backups from a newer schema are refused.
        if (manifest.SchemaVersion > latestSchemaVersion)
        {
            throw new InvalidOperationException(
                "This backup was made by a newer version of SchoolMS (" + manifest.AppVersion +
                "). Update SchoolMS before restoring it.");
        }

        // ReadOnly and no pooling, so the check cannot alter the snapshot and no handle stays open
        // on the file afterwards.
        await using (var connection = new SqliteConnection($"Data Source={dbPath};Mode=ReadOnly;Pooling=False"))
        {
            await connection.OpenAsync();
            await using var command = connection.CreateCommand();
            command.CommandText = "PRAGMA integrity_check";
            string? result = (string?)await command.ExecuteScalarAsync();
            // integrity_check returns the single row "ok" when sound; anything else, including a
            // first error row, means damage.
            if (!string.Equals(result, "ok", StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("The backup failed the database integrity check and cannot be restored.");
        }

        return (dbPath, manifest);
    }

    /// <summary>
    /// Replaces the live database with a verified snapshot.
    ///
    /// The caller is responsible for asking the user first and for closing
    /// every connection to the database.
    /// </summary>
    public async Task RestoreAsync(string verifiedDatabasePath, string appVersion, string schoolName)
    {
        // Safety net: a restore should always be reversible, so keep a copy
        // of whatever is in the file at this moment.
        await CreateAutomaticAsync(appVersion, schoolName, "before-restore");

        // Release pooled connections before swapping the file underneath them.
        SqliteConnection.ClearAllPools();

        string livePath = _connectionFactory.DatabasePath;
        // Stale WAL and shared-memory files belong to the old database; left in place they could
        // be replayed onto the restored file.
        foreach (string sidecar in new[] { "-wal", "-shm" })
        {
            string path = livePath + sidecar;
            if (File.Exists(path))
                File.Delete(path);
        }
        File.Copy(verifiedDatabasePath, livePath, overwrite: true);
        // The verified snapshot lives in its own temp directory from VerifyAsync, so the whole
        // directory is removed.
        TryDelete(Path.GetDirectoryName(verifiedDatabasePath)!);
    }

    private void PruneAutomatic()
    {
        // ListAutomatic is newest-first by write time, so skipping 30 keeps the thirty newest
        // "auto-" files. Manually named files in the folder are listed but never pruned.
        foreach (var old in ListAutomatic().Where(b => b.IsAutomatic).Skip(AutomaticBackupsToKeep))
            File.Delete(old.Path);
    }

    // ---------------------------------------------------------------- crypto

    private static byte[] Encrypt(byte[] plain, string password)
    {
        byte[] salt = RandomNumberGenerator.GetBytes(SaltSize);
        byte[] nonce = RandomNumberGenerator.GetBytes(NonceSize);
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(password, salt, KeyIterations, HashAlgorithmName.SHA256, 32);

        var cipher = new byte[plain.Length];
        var tag = new byte[TagSize];
        using (var aes = new AesGcm(key, TagSize))
            aes.Encrypt(nonce, plain, cipher, tag);

        var output = new List<byte>();
        output.AddRange(EncryptedMagic);
        output.AddRange(salt);
        output.AddRange(nonce);
        output.AddRange(tag);
        output.AddRange(cipher);
        return output.ToArray();
    }

    private static byte[] Decrypt(byte[] data, string password)
    {
        // Layout must match Encrypt exactly: 8-byte magic, 16 salt, 12 nonce, 16 tag, then
        // ciphertext. A file with the magic but fewer than 52 bytes makes AsSpan throw
        // ArgumentOutOfRangeException, not a friendly message.
        int offset = EncryptedMagic.Length;
        var salt = data.AsSpan(offset, SaltSize); offset += SaltSize;
        var nonce = data.AsSpan(offset, NonceSize); offset += NonceSize;
        var tag = data.AsSpan(offset, TagSize); offset += TagSize;
        var cipher = data.AsSpan(offset);

        // Encrypt passes the password string and Decrypt passes its UTF-8 bytes; both must derive
        // the same 32-byte key, so iterations, hash and length have to stay in step with Encrypt.
        byte[] key = Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), salt.ToArray(), KeyIterations, HashAlgorithmName.SHA256, 32);
        var plain = new byte[cipher.Length];

        try
        {
            using var aes = new AesGcm(key, TagSize);
            aes.Decrypt(nonce, cipher, tag, plain);
        }
        catch (AuthenticationTagMismatchException)
        {
            throw new InvalidOperationException("The backup password is not correct.");
        }

        return plain;
    }

    static void TryDelete(string directory)
    {
        // Deletion failures are swallowed so cleanup never masks the real result; the temp tree
        // may then remain.
        try { if (Directory.Exists(directory)) Directory.Delete(directory, recursive: true); }
        catch (IOException) { }
    }

    public static string SuggestFileName(string schoolName)
    {
        // Keeps only letters, digits and spaces so the name is valid on any file system; "St.
        // Mary's" becomes "St Marys".
        string safe = new(schoolName.Where(c => char.IsLetterOrDigit(c) || c == ' ').ToArray());
        safe = safe.Trim();
        return "SchoolMS backup " + (safe.Length == 0 ? "" : safe + " ") + DateTime.Now.ToString("yyyy-MM-dd HHmm", CultureInfo.InvariantCulture) + Extension;
    }
}
