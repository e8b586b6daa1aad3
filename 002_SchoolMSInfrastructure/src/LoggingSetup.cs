/*
 * Builds a Serilog logger that writes Information and above to a daily file in LogsDir. The date
 * is inserted into the schoolms-.log name, and only the newest seven files are kept.
 */
using Serilog;

namespace SchoolMS.Infrastructure;

public static class LoggingSetup
{
    public static ILogger Create(AppPaths paths)
    {
        return new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(paths.LogsDir, "schoolms-.log"),
                rollingInterval: RollingInterval.Day,
                retainedFileCountLimit: 7,
                outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {Message:lj}{NewLine}{Exception}")
            .CreateLogger();
    }
}
