using Dapper;
using SchoolMS.Data.Migrations;

namespace SchoolMS.Data;

/// <summary>Creates the database file and brings its schema up to date.</summary>
public static class DatabaseInitializer
{
    /// <returns>The schema version of the database after this run.</returns>
    public static int Initialize(SqliteConnectionFactory connectionFactory)
    {
        var directory = Path.GetDirectoryName(connectionFactory.DatabasePath);
        // A bare file name has no directory part, and nothing is created then.
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);

        using (var connection = connectionFactory.Open())
        {
            // WAL is a property of the database file, so setting it once here is enough for every
            // later connection.
            connection.Execute("PRAGMA journal_mode = WAL;");
        }

        // A database already at the latest version has nothing applied and keeps its version.
        return new MigrationRunner(connectionFactory).Run(MigrationRunner.LoadEmbedded());
    }
}
