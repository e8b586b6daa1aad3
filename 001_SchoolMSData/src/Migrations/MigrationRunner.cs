using System.Collections;
using System.Globalization;
using System.Reflection;
using Dapper;
using Microsoft.Data.Sqlite;

namespace SchoolMS.Data.Migrations;

/// <summary>
/// A single forward-only schema change. <see cref="Version"/> is parsed from the
/// leading digits of the embedded file name (e.g. "001_initial_schema.sql" → 1), so a
/// migration's identity lives in exactly one place: its file name.
/// </summary>
public sealed record Migration(int Version, string Name, string Sql);

/// <summary>
/// Applies embedded SQL migrations in version order and records each one in
/// <c>schema_version</c> inside the same transaction, so a partially-applied schema
/// is impossible. Safe to call on every startup.
/// </summary>
public sealed class MigrationRunner
{
    private readonly SqliteConnectionFactory _connectionFactory;
    private const string ResourcePrefix = "Migrations.";

    public MigrationRunner(SqliteConnectionFactory connectionFactory)
    {
        _connectionFactory = connectionFactory;
    }

    /// <summary>Loads every embedded migration script.</summary>
    public static IReadOnlyList<Migration> LoadEmbedded()
    {
        Assembly assembly = typeof(MigrationRunner).Assembly;
        var migrations = new List<Migration>();

        foreach (string resource in assembly.GetManifestResourceNames())
        {
            // Resource names are matched ordinally; embedded files outside this prefix or not
            // ending in .sql are ignored.
            if (!resource.StartsWith(ResourcePrefix, StringComparison.Ordinal) ||
                !resource.EndsWith(".sql", StringComparison.Ordinal))
                continue;

            // Identity lives in one place, the file name: a file NOT
            // named NNN_description.sql is REJECTED. Silently treating it as version 0
            // would apply it on every startup (the recorded version is always >= 0) and
            // quietly change a database.
            string fileName = resource[ResourcePrefix.Length..^".sql".Length];
            // The stored name keeps the leading digits, for example "001_initial_schema".
            migrations.Add(new Migration(ParseVersion(fileName), fileName, ReadResource(assembly, resource)));
        }

        return migrations;
    }

    /// <summary>The highest version applied to this database, or 0 for a new one.</summary>
    public static int GetCurrentVersion(SqliteConnection connection)
    {
        EnsureVersionTable(connection);
        // MAX over an empty table yields NULL, which maps to version 0 for a fresh database.
        return connection.ExecuteScalar<int?>("SELECT MAX(version) FROM schema_version") ?? 0;
    }

    public int Run(IEnumerable<Migration> migrations)
    {
        // Sorting first means scripts always apply in ascending version order, whatever order the
        // resources were enumerated in.
        List<Migration> ordered = migrations.OrderBy(m => m.Version).ToList();

        // "001_x" and "1_y" both parse to 1 and are rejected here instead of one silently
        // shadowing the other.
        var duplicate = ordered.GroupBy(m => m.Version).FirstOrDefault(g => g.Count() > 1);
        if (duplicate is not null)
            throw new InvalidOperationException($"Duplicate migration version {duplicate.Key}.");

        using SqliteConnection connection = _connectionFactory.Open();
        int current = GetCurrentVersion(connection);

        // A database opened by a NEWER build than this one is the downgrade scenario
        // the schema_version table exists to catch: refuse rather than write an older
        // schema into a newer database. Safety over availability for data integrity.
        int latest = ordered.Count == 0 ? 0 : ordered[^1].Version;
        if (current > latest)
            throw new InvalidOperationException(
                $"The database (version {current}) was created by a newer version of SchoolMS. " +
                "Please update the application.");

        // Only versions above the recorded maximum run, so a newly added number lower than the
        // current version is never applied.
        foreach (Migration migration in ordered.Where(m => m.Version > current))
        {
            using SqliteTransaction transaction = connection.BeginTransaction();
            // Each script gets its own transaction; a failure rolls back only that step, and
            // earlier ones stay committed and recorded.
            connection.Execute(migration.Sql, transaction: transaction);
            connection.Execute(
                "INSERT INTO schema_version (version, name, applied_at) VALUES (@Version, @Name, @AppliedAt)",
                new
                {
                    migration.Version,
                    migration.Name,
                    AppliedAt = DateTime.UtcNow.ToString("O", CultureInfo.InvariantCulture),
                },
                transaction: transaction);
            transaction.Commit();
            current = migration.Version;
        }

        return current;
    }

    private static void EnsureVersionTable(SqliteConnection connection)
    {
        // The tracking table itself is created outside the migration files so the
        // runner can always bootstrap.
        connection.Execute("""
            CREATE TABLE IF NOT EXISTS schema_version (
                version    INTEGER PRIMARY KEY,
                name       TEXT NOT NULL,
                applied_at TEXT NOT NULL
            ) STRICT
            """);
    }

    private static int ParseVersion(string fileName)
    {
        int index = fileName.IndexOf('_');
        // NumberStyles.None rejects signs and whitespace, and index 0 rejects names starting with
        // '_', so a version is always non-negative digits.
        if (index <= 0 || !int.TryParse(fileName[..index], NumberStyles.None, CultureInfo.InvariantCulture, out int version))
            throw new InvalidOperationException($"Migration '{fileName}' must be named NNN_description.sql.");
        return version;
    }

    private static string ReadResource(Assembly assembly, string resourceName)
    {
        using Stream stream = assembly.GetManifestResourceStream(resourceName)
            ?? throw new InvalidOperationException($"Missing resource {resourceName}.");
        using var reader = new StreamReader(stream);
        return reader.ReadToEnd();
    }
}
