/*
 * Starts the WPF application and shuts it down again. At startup it fixes the culture to en-IN
 * with dd-MM-yyyy dates, then takes a named mutex derived from the data folder so that a second
 * instance on the same folder exits. It then creates the folders, logging and exception handlers,
 * initializes the SQLite database, builds the dependency-injection container, shows the main
 * window, starts the shell and launches a background startup backup. On exit it runs an exit
 * backup unless a restart was requested, disposes the container, flushes logs, releases the mutex
 * and may relaunch the executable. The registry classes split service registration by feature
 * area.
 */
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using System.Windows.Markup;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using SchoolMS.App.Services;
using SchoolMS.App.ViewModels.Attendance;
using SchoolMS.App.ViewModels.Auth;
using SchoolMS.App.ViewModels.Certificates;
using SchoolMS.App.ViewModels.Dashboard;
using SchoolMS.App.ViewModels.Exams;
using SchoolMS.App.ViewModels.Payroll;
using SchoolMS.App.ViewModels.Students;
using SchoolMS.App.ViewModels.Fees;
using SchoolMS.App.ViewModels.Reports;
using SchoolMS.App.ViewModels.Shell;
using SchoolMS.App.ViewModels.Settings;
using SchoolMS.App.Views;
using SchoolMS.Core.Students;
using SchoolMS.Data;
using SchoolMS.Data.Repositories;
using SchoolMS.Infrastructure;
using SchoolMS.Infrastructure.Backup;

namespace SchoolMS.App;

public partial class App : Application
{
    /// <summary>
    /// Held for the whole process lifetime so the named mutex stays alive until OnExit disposes it.
    /// </summary>
    private Mutex? _singleInstanceMutex;
    /// <summary>
    /// True only when this process acquired the mutex; OnExit relies on it, because releasing a
    /// mutex the thread does not own throws.
    /// </summary>
    private bool _ownsMutex;
    /// <summary>
    /// Stays null until ConfigureServices succeeds, so every later use goes through
    /// null-conditional access.
    /// </summary>
    private ServiceProvider? _services;

    /// <summary>One Mutex per data root, so two instances can't run on the same data folder.</summary>
    private static string MutexNameFor(string dataRoot)
    {
        // Upper-casing first makes folders that differ only in letter case share one mutex, so
        // "C:\Data" and "c:\data" give the same name. The 16 hex characters are the first 8 bytes
        // of the SHA-256 digest, which keeps the name short and free of path characters.
        var hash = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(dataRoot.ToUpperInvariant()))).Substring(0, 16);
        // The Global\ prefix puts the mutex in the machine-wide namespace, so instances in other
        // Windows sessions also collide.
        return $@"Global\SchoolMS-{hash}";
    }

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        ConfigureCulture();

        var paths = AppPaths.Resolve();
        // Requests initial ownership; if another process already created the mutex, ownership is
        // not granted and _ownsMutex comes back false.
        _singleInstanceMutex = new Mutex(true, MutexNameFor(paths.Root), out _ownsMutex);
        if (!_ownsMutex)
        {
            MessageBox.Show("SchoolMS is already running.", "SchoolMS", MessageBoxButton.OK, MessageBoxImage.Information);
            // Returning right after Shutdown skips all setup; OnExit still runs, but with
            // _ownsMutex false it only disposes the handle.
            Shutdown();
            return;
        }

        try
        {
            paths.EnsureCreated();
            // The logger is assigned before the exception handlers and database work so that
            // everything after this point can log.
            Log.Logger = LoggingSetup.Create(paths);
            RegisterGlobalExceptionHandlers();
            Log.Information("SchoolMS {Version} starting. Data folder: {Root}", AppInfo.Version, paths.Root);

            var factory = new SqliteConnectionFactory(paths.DatabaseFile);
            // Initialize returns the schema version the database ended at, which is only logged
            // here.
            var schemaVersion = DatabaseInitializer.Initialize(factory);
            Log.Information("Database ready at schema version {SchemaVersion}", schemaVersion);

            // The already-initialized factory is handed to the container, so every repository
            // shares this one database path.
            _services = ConfigureServices(paths, factory);

            var mainWindow = _services.GetRequiredService<MainWindow>();
            MainWindow = mainWindow;
            mainWindow.Show();
            // The call is not awaited, so OnStartup returns while the shell starts.
            _services.GetRequiredService<ShellViewModel>().StartAsync();
            // Runs on the thread pool so the startup backup does not block the UI thread; the task
            // is discarded, so a failure inside it surfaces only through the unobserved-task
            // handler.
            _ = Task.Run(_services.GetRequiredService<AutoBackup>().RunAtStartupAsync);
        }
        catch (Exception ex)
        {
            // If the failure happened before the logger was assigned, Serilog's default silent
            // logger drops this entry and only the message box reports it.
            Log.Fatal(ex, "Startup failed");
            MessageBox.Show($"SchoolMS could not start.\n\n{ex.Message}", "SchoolMS", MessageBoxButton.OK, MessageBoxImage.Error);
            // Exit code 1 marks the failed start.
            Shutdown(1);
        }
    }

    private static void ConfigureCulture()
    {
        // Cultures from GetCultureInfo are read-only, so the clone is what allows the date pattern
        // and separator to be changed.
        var culture = (CultureInfo)CultureInfo.GetCultureInfo("en-IN").Clone();
        culture.DateTimeFormat.ShortDatePattern = "dd-MM-yyyy";
        culture.DateTimeFormat.DateSeparator = "-";

        // The Default properties cover threads created later, including pool threads; the Current
        // ones below cover the thread already running.
        CultureInfo.DefaultThreadCurrentCulture = culture;
        CultureInfo.DefaultThreadCurrentUICulture = culture;
        CultureInfo.CurrentCulture = culture;
        CultureInfo.CurrentUICulture = culture;

        // WPF bindings format with FrameworkElement.Language rather than CurrentCulture, so
        // overriding its default makes bindings use the en-IN tag. This must run once, before any
        // element is created.
        FrameworkElement.LanguageProperty.OverrideMetadata(
            typeof(FrameworkElement),
            new FrameworkPropertyMetadata(XmlLanguage.GetLanguage(culture.IetfLanguageTag)));
    }

    private static ServiceProvider ConfigureServices(AppPaths paths, SqliteConnectionFactory connectionFactory)
    {
        var services = new ServiceCollection();

        // Instances built in OnStartup are registered as-is, so the container hands out these
        // exact objects.
        services.AddSingleton(paths);
        services.AddSingleton(connectionFactory);

        services.AddSingleton<BackupService>();
        services.AddSingleton<AutoBackup>();

        services.AddSingleton<AppSettingsRepository>();
        services.AddSingleton<AuditRepository>();
        services.AddSingleton<UserRepository>();
        services.AddSingleton<SchoolRepository>();
        services.AddSingleton<SetupRepository>();
        services.AddSingleton<AcademicRepository>();
        services.AddSingleton<StudentRepository>();
        services.AddSingleton<FeeRepository>();

        services.AddSingleton<UiService>();
        services.AddSingleton<AppSession>();
        services.AddSingleton<NavigationService>();

        // Singletons, so MainWindow and everything else that injects ShellViewModel share one
        // shell.
        services.AddSingleton<ShellViewModel>();
        services.AddSingleton<MainWindow>();

        // Transient, so each resolution gets a fresh view model with no state left from an earlier
        // visit.
        services.AddTransient<SetupWizardViewModel>();
        services.AddTransient<LoginViewModel>();
        services.AddTransient<MainViewModel>();
        ViewModelRegistry.Register(services);

        // ValidateOnBuild checks that every registration can be constructed, so a missing
        // dependency throws here, inside OnStartup's try, instead of on first navigation.
        return services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true });
    }

    private void RegisterGlobalExceptionHandlers()
    {
        DispatcherUnhandledException += OnDispatcherUnhandledException;
        // Only logs; the process still terminates after this event.
        AppDomain.CurrentDomain.UnhandledException += (_, args) =>
            Log.Fatal(args.ExceptionObject as Exception, "Unhandled exception");
        TaskScheduler.UnobservedTaskException += (_, args) =>
        {
            Log.Error(args.Exception, "Unobserved task exception");
            // Marking the exception observed keeps it from being escalated once it has been
            // logged.
            args.SetObserved();
        };
    }

    // The safety net: an unhandled UI exception is logged and shown, and the app keeps running.
    private void OnDispatcherUnhandledException(object sender, System.Windows.Threading.DispatcherUnhandledExceptionEventArgs e)
    {
        // Before the container exists, or if UiService cannot be resolved, the plain MessageBox
        // below is the fallback display.
        Log.Error(e.Exception, "Unhandled UI exception");
        _services?.GetService<UiService>()?.ShowError(e.Exception);
        if (_services?.GetService<UiService>() is null)
        {
            MessageBox.Show($"Something went wrong. Your data is safe.\n\n{e.Exception.Message}",
                "SchoolMS", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        // Marking the exception handled is what stops WPF from terminating the app.
        e.Handled = true;
    }

    /// <summary>Restart the process after exit.</summary>
    public static bool RestartOnExit { get; set; }

    protected override void OnExit(ExitEventArgs e)
    {
        Log.Information("SchoolMS exiting with code {ExitCode}", e.ApplicationExitCode);
        // The exit backup is skipped when restarting.
        if (!RestartOnExit) _services?.GetService<AutoBackup>()?.RunAtExit();
        // Disposing the provider disposes the disposable singletons it created.
        _services?.Dispose();
        Log.CloseAndFlush();
        // The mutex is released before the relaunch below, so the new process can acquire it.
        if (_ownsMutex) _singleInstanceMutex?.ReleaseMutex();
        _singleInstanceMutex?.Dispose();
        if (RestartOnExit)
        {
            var exePath = Environment.ProcessPath;
            // ProcessPath can be null, in which case no restart happens.
            if (exePath is not null) System.Diagnostics.Process.Start(exePath);
        }
        base.OnExit(e);
    }
}

/// <summary>
/// If the informational version attribute is missing, the null-conditional chain yields null and
/// Version falls back to "0.0.0"; the value is computed once, when the type is first used.
/// </summary>
public static class AppInfo
{
    /// <summary>Clean semantic version from the InformationalVersion attribute.
    /// MSBuild appends SourceRevisionId (e.g. "+abc1234") which we strip so it
    /// doesn't display as part of the app version.</summary>
    public static string Version { get; } =
        typeof(AppInfo).Assembly
            .GetCustomAttribute<System.Reflection.AssemblyInformationalVersionAttribute>()?
            .InformationalVersion
            .Split('+')[0]
        ?? "0.0.0";
}

/// <summary>
/// Called from ConfigureServices after the core registrations; it adds the shared print service,
/// delegates each feature area to its own registry, then registers the remaining screens.
/// </summary>
public static class ViewModelRegistry
{
    public static void Register(IServiceCollection services)
    {
        services.AddSingleton<PrintService>();

        AttendanceRegistry.Register(services);
        ExamRegistry.Register(services);
        CertificateRegistry.Register(services);
        PayrollRegistry.Register(services);

        services.AddTransient<DashboardViewModel>();
        services.AddTransient<GlobalSearchViewModel>();
        services.AddTransient<StudentsViewModel>();
        services.AddTransient<StudentEditorViewModel>();
        services.AddTransient<StudentProfileViewModel>();
        services.AddTransient<PromotionViewModel>();
        services.AddTransient<CollectFeeViewModel>();
        services.AddTransient<ReceiptsViewModel>();
        services.AddTransient<FeeStructureViewModel>();
        services.AddTransient<ReportsViewModel>();
        // Registered against its interface as a single shared factory, so consumers depend on
        // IStudentFeesPanelFactory rather than the concrete class.
        services.AddSingleton<IStudentFeesPanelFactory, FeesPanelFactory>();
        services.AddTransient<SettingsViewModel>();
        services.AddTransient<SchoolProfileTabViewModel>();
        services.AddTransient<AcademicTabViewModel>();
        services.AddTransient<FeeSettingsTabViewModel>();
        services.AddTransient<BackupTabViewModel>();
        services.AddTransient<UsersTabViewModel>();
        services.AddTransient<SecurityTabViewModel>();
        services.AddTransient<AuditLogTabViewModel>();
    }
}

/// <summary>
/// Like the other feature registries, repositories and services are singletons shared across
/// screens, while view models are transient per resolution.
/// </summary>
public static class AttendanceRegistry
{
    public static void Register(IServiceCollection services)
    {
        services.AddSingleton<StaffRepository>();
        services.AddSingleton<AttendanceRepository>();

        services.AddTransient<StaffViewModel>();
        services.AddTransient<StudentAttendanceViewModel>();
        services.AddTransient<StaffAttendanceViewModel>();
        services.AddTransient<AttendanceSettingsTabViewModel>();
    }
}

public static class CertificateRegistry
{
    public static void Register(IServiceCollection services)
    {
        services.AddSingleton<CertificateRepository>();
        services.AddSingleton<CertificateService>();

        services.AddTransient<CertificatesViewModel>();

        services.AddSingleton<IdCardService>();
        services.AddTransient<IdCardsViewModel>();
    }
}

public static class ExamRegistry
{
    public static void Register(IServiceCollection services)
    {
        services.AddSingleton<ExamRepository>();
        services.AddSingleton<ReportCardService>();

        services.AddTransient<ExamSetupViewModel>();
        services.AddTransient<MarksEntryViewModel>();
        services.AddTransient<ResultsViewModel>();
    }
}

public static class PayrollRegistry
{
    public static void Register(IServiceCollection services)
    {
        services.AddSingleton<PayrollRepository>();

        services.AddTransient<PayrollViewModel>();
        services.AddTransient<SalarySetupViewModel>();
    }
}
