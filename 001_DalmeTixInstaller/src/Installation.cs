/*
 * Installs and removes a per-user copy of DalmeTix from a zip embedded in this assembly, under the
 * local application data folder. Install and Remove each hold an exclusive lock file and call
 * EnsureCanModify first. EnsureCanModify tidies a leftover "previous" directory, refuses an
 * unmarked directory and throws DalmeTixRunningException if the installed executable is running.
 * Install extracts into a stage directory, swaps it in for the current program directory, caches
 * the setup executable, writes the uninstall registry entry and creates shortcuts. Launch starts
 * programs through a shell window's ShellExecute.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.IO.Compression;

namespace DalmeTixInstaller;

internal static class Installation {
    private static readonly string Home = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "Programs", "ROOT", "DalmeTix");
    internal static readonly string ProgramDirectory = Path.Combine(Home, "Application");
    internal static readonly string ProgramExe = Path.Combine(ProgramDirectory, "DalmeTix.exe");
    private static readonly string CachedSetup = Path.Combine(Home, "DalmeTix_Installer.exe");
    private static readonly Environment.SpecialFolder[] ShortcutFolders = [
        Environment.SpecialFolder.Programs, Environment.SpecialFolder.DesktopDirectory];
    private const string UninstallKey =
        @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ROOT.DalmeTix";
    /// <summary>
    /// Installed checks for this file, so only a directory carrying it is treated as an
    /// installation that may be replaced or deleted.
    /// </summary>
    private const string Marker = ".dalmetix-installation";

    internal static bool Installed => File.Exists(Path.Combine(ProgramDirectory, Marker));

    /// <summary>
    /// True when this process is the cached setup copy, such as one started by the UninstallString.
    /// </summary>
    internal static bool RunningFromCache =>
        string.Equals(Environment.ProcessPath, CachedSetup, StringComparison.OrdinalIgnoreCase);

    internal static void Install() {
        using var _ = AcquireLock();
        EnsureCanModify();
        // A fresh name on each run means extraction never lands in a leftover stage directory.
        var stage = Path.Combine(Home, "stage-" + Guid.NewGuid().ToString("N"));
        var previous = Path.Combine(Home, "previous");
        try {
            using (var payload = typeof(Installation).Assembly.GetManifestResourceStream("DalmeTix.payload.zip")
                ?? throw new InvalidDataException("DalmeTix.payload.zip"))
            using (var archive = new ZipArchive(payload))
                archive.ExtractToDirectory(stage);
            foreach (var requiredFile in new[] { "DalmeTix.exe", "DalmeTix.dll", "DalmeTix.pri", "App.xbf", "Assets/DalmeTix.ico" })
                if (!File.Exists(Path.Combine(stage, requiredFile))) throw new InvalidDataException(requiredFile);
            // The marker is written only after every required file is confirmed, so a partial
            // extraction never counts as installed.
            File.WriteAllText(Path.Combine(stage, Marker), "ROOT.DalmeTix");

            // The old installation is moved aside rather than deleted, so it can be restored if
            // the stage cannot be moved into place.
            if (Installed) Directory.Move(ProgramDirectory, previous);
            try { Directory.Move(stage, ProgramDirectory); }
            catch {
                if (Directory.Exists(previous)) Directory.Move(previous, ProgramDirectory);
                throw;
            }

            if (!RunningFromCache) {
                // The copy goes to a unique name first and is then moved over CachedSetup, so the
                // cached setup is replaced in one step. The finally removes the temporary copy if
                // the move did not happen.
                var staged = Path.Combine(Home, "setup-" + Guid.NewGuid().ToString("N") + ".exe");
                try {
                    File.Copy(Environment.ProcessPath!, staged);
                    File.Move(staged, CachedSetup, true);
                }
                finally { File.Delete(staged); }
            }

            using var key = Registry.CurrentUser.CreateSubKey(UninstallKey)!;
            key.SetValue("DisplayName", "DalmeTix");
            // Falls back to "1.0.0" when the executable has no file version.
            key.SetValue("DisplayVersion", FileVersionInfo.GetVersionInfo(ProgramExe).FileVersion ?? "1.0.0");
            key.SetValue("Publisher", "ROOT");
            key.SetValue("DisplayIcon", ProgramExe);
            key.SetValue("InstallLocation", ProgramDirectory);
            key.SetValue("UninstallString", $"\"{CachedSetup}\" --uninstall");
            key.SetValue("NoModify", 1, RegistryValueKind.DWord);
            key.SetValue("NoRepair", 1, RegistryValueKind.DWord);
            UpdateShortcuts(true);
        }
        finally {
            DeleteDirectory(stage);
            // "previous" is deleted only when an installation is in place again. Otherwise it is
            // kept for EnsureCanModify to restore on the next run.
            if (Installed) DeleteDirectory(previous);
        }
    }

    internal static void Remove() {
        using var _ = AcquireLock();
        EnsureCanModify();
        // EnsureCanModify has already thrown for an unmarked directory, so only a marked
        // installation is deleted here.
        if (Installed) Directory.Delete(ProgramDirectory, true);
        UpdateShortcuts(false);
        File.Delete(CachedSetup);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, false);
    }

    private static void UpdateShortcuts(bool install) {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell", true))!;
        foreach (var folder in ShortcutFolders) {
            var directory = Environment.GetFolderPath(folder);
            if (string.IsNullOrEmpty(directory)) continue;
            var path = Path.Combine(directory, "DalmeTix.lnk");
            if (!install && !File.Exists(path)) continue;
            dynamic shortcut = shell.CreateShortcut(path);
            // An existing shortcut that targets another path is left untouched, whether installing
            // or removing.
            if (File.Exists(path) && !string.Equals((string)shortcut.TargetPath, ProgramExe, StringComparison.OrdinalIgnoreCase)) continue;
            if (!install) { File.Delete(path); continue; }
            shortcut.TargetPath = ProgramExe;
            shortcut.WorkingDirectory = ProgramDirectory;
            shortcut.IconLocation = ProgramExe + ",0";
            shortcut.Save();
        }
    }

    /// <summary>
    /// Runs a temporary copy of the cached setup with --uninstall, so that CachedSetup itself is
    /// not the running executable while Remove deletes it.
    /// </summary>
    internal static void OpenRemovalCopy() {
        var copy = Path.Combine(Path.GetTempPath(), $"DalmeTix-Removal-{Guid.NewGuid():N}.exe");
        File.Copy(CachedSetup, copy);
        Launch(copy, "--uninstall", Path.GetTempPath());
    }

    internal static void OpenProgram() => Launch(ProgramExe, "", ProgramDirectory);

    /// <summary>
    /// FileShare.None keeps any other opener out for as long as the caller holds the returned
    /// stream.
    /// </summary>
    private static FileStream AcquireLock() {
        Directory.CreateDirectory(Home);
        return new FileStream(Path.Combine(Home, ".setup.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
    }

    private static void EnsureCanModify() {
        var previous = Path.Combine(Home, "previous");
        // A leftover "previous" directory comes from an interrupted Install. It is discarded when
        // a marked installation exists, or moved back when the program directory is missing.
        if (Directory.Exists(previous)) {
            if (Installed) Directory.Delete(previous, true);
            else if (!Directory.Exists(ProgramDirectory)) Directory.Move(previous, ProgramDirectory);
        }
        if (Directory.Exists(ProgramDirectory) && !Installed) throw new IOException(ProgramDirectory);
        // Processes are matched by name and then by main module path. Ones that exited meanwhile,
        // or whose module cannot be read, are skipped.
        foreach (var process in Process.GetProcessesByName("DalmeTix")) using (process)
            try {
                if (string.Equals(process.MainModule?.FileName, ProgramExe, StringComparison.OrdinalIgnoreCase))
                    throw new DalmeTixRunningException();
            } catch (InvalidOperationException) when (process.HasExited) {}
              catch (System.ComponentModel.Win32Exception) {}
    }

    /// <summary>
    /// Best-effort removal: I/O and access errors are swallowed, so cleanup in Install's finally
    /// does not replace the original exception.
    /// </summary>
    private static void DeleteDirectory(string path) {
        if (!Directory.Exists(path)) return;
        try { Directory.Delete(path, true); }
        catch (IOException) {}
        catch (UnauthorizedAccessException) {}
    }

    /// <summary>
    /// Throws COMException when FindWindowSW returns no window.
    /// </summary>
    private static void Launch(string executable, string arguments, string directory) {
        dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("Shell.Application", true))!;
        object location = 0;
        object rootLocation = 0;
        int hwnd = 0;
        dynamic? explorerWindow = shell.Windows().FindWindowSW(ref location, ref rootLocation, 8, out hwnd, 1);
        if (explorerWindow is null) throw new COMException("Windows Explorer");
        explorerWindow.Document.Application.ShellExecute(executable, arguments, directory, "open", 1);
    }
}
