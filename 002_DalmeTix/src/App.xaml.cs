/*
 * Starts the app, reads three command-line switches at launch into static flags, and writes a
 * "started" line to each enabled check log before building the main window. Each Record method
 * appends a timestamped line with the process id to its own file under local application data, and
 * writes nothing when its flag is off.
 */
using System;
using System.IO;
using Microsoft.UI.Xaml;

namespace DalmeTix;

public partial class App : Application
{
    private Window? window;

    /// <summary>
    /// Set only in OnLaunched, so these read false before launch.
    /// </summary>
    internal static bool CheckResidents { get; private set; }
    internal static bool CheckCases { get; private set; }
    internal static bool CheckUtilities { get; private set; }

    public App()
    {
        InitializeComponent();
        // Logs the exception but does not mark it handled.
        UnhandledException += (_, e) => Log(e.Exception);
    }

    protected override void OnLaunched(LaunchActivatedEventArgs args)
    {
        // Matching is exact and case-sensitive, so "--Check-Residents" leaves the flag false.
        CheckResidents = Environment.GetCommandLineArgs().Contains("--check-residents", StringComparer.Ordinal);
        CheckCases = Environment.GetCommandLineArgs().Contains("--check-cases", StringComparer.Ordinal);
        CheckUtilities = Environment.GetCommandLineArgs().Contains("--check-utilities", StringComparer.Ordinal);
        // The flags must be set first, since RecordCheck skips writing while its flag is false.
        RecordResidentCheck("started");
        RecordCaseCheck("started");
        RecordUtilityCheck("started");
        try
        {
            window = new MainWindow();
            window.Activate();
        }
        catch (Exception exception)
        {
            Log(exception);
            // Rethrows after logging so the launch failure still surfaces.
            throw;
        }
    }

    internal static void RecordResidentCheck(string outcome) => RecordCheck(CheckResidents, "residents-check.log", outcome);
    internal static void RecordCaseCheck(string outcome) => RecordCheck(CheckCases, "cases-check.log", outcome);
    internal static void RecordUtilityCheck(string outcome) => RecordCheck(CheckUtilities, "utilities-check.log", outcome);

    private static void RecordCheck(bool enabled, string fileName, string outcome)
    {
        if (!enabled)
            return;
        // IO and permission errors are swallowed so a failed log write does not stop the app.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmeTix");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, fileName), $"{DateTimeOffset.Now:O} {Environment.ProcessId} {outcome}{Environment.NewLine}");
        }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
    }

    internal static void Log(Exception exception)
    {
        // Unlike RecordCheck, this ignores the flags and swallows every exception.
        try
        {
            var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "DalmeTix");
            Directory.CreateDirectory(folder);
            File.AppendAllText(Path.Combine(folder, "startup-error.log"), $"{DateTimeOffset.Now:O}\n{exception}\n");
        }
        catch { }
    }
}
