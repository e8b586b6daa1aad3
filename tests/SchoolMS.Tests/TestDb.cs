using Microsoft.Data.Sqlite;
using SchoolMS.Core.Academic;
using SchoolMS.Core.Auth;
using SchoolMS.Data;
using SchoolMS.Data.Repositories;

namespace SchoolMS.Tests;

/// <summary>A fresh database made by DatabaseInitializer in its own temporary folder.</summary>
public sealed class TestDb : IDisposable
{
    public TestDb()
    {
        Root = Directory.CreateTempSubdirectory("schoolms-test-").FullName;
        Factory = new SqliteConnectionFactory(Path.Combine(Root, "data", "school.db"));
        DatabaseInitializer.Initialize(Factory);
    }

    public string Root { get; }
    public SqliteConnectionFactory Factory { get; }

    /// <summary>The admin that setup creates, as the program's session carries it.</summary>
    public static readonly UserContext Admin = new(1, "admin", "Asha Admin", Role.Admin);

    /// <summary>Runs the first-run setup: two classes with sections A and B, the common fee heads, the admin.</summary>
    public Task SetupAsync(string recoveryKey = "ABCD-EFGH-JKLM-NPQR-STUV") => new SetupRepository(Factory).CompleteSetupAsync(new SetupData
    {
        School = new SchoolProfile { Name = "Green Valley School", City = "Jaipur", State = "Rajasthan", Pincode = "302015" },
        SessionName = "2026-27",
        SessionStart = new DateOnly(2026, 4, 1),
        SessionEnd = new DateOnly(2027, 3, 31),
        Classes = ["I", "II"],
        Sections = ["A", "B"],
        CreateCommonFeeHeads = true,
        AdminFullName = "Asha Admin",
        AdminUsername = "admin",
        AdminPassword = "secret123",
        RecoveryKey = recoveryKey,
    });

    public void Dispose()
    {
        SqliteConnection.ClearAllPools();
        try { Directory.Delete(Root, recursive: true); } catch (IOException) { }
    }
}
