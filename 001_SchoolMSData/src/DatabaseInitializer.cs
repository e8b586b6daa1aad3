using Dapper;
using SchoolMS.Data.Migrations;

namespace SchoolMS.Data;

/// <summary>Creates the database file and brings its schema up to date.</summary>
public static class DatabaseInitializer
{
    /// <returns>The number of migrations applied in this run.</returns>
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

        // Returns the number of migrations applied, which is 0 when the schema is already current.
        return new MigrationRunner(connectionFactory).Run(MigrationRunner.LoadEmbedded());
    }
}
