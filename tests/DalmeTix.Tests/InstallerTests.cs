/*
 * Runs the installer's private Main off Windows against its embedded payload. It expects exit code
 * 1, the incomplete-setup message on standard error, and an install home that holds no subfolder.
 */
using System.IO.Compression;
using System.Reflection;
using Xunit;

namespace DalmeTix.Tests;

/// <summary>
/// Other tests that change process-wide variables are in the same collection, so xUnit does not run
/// them at the same time as this one.
/// </summary>
[Collection("environment")]
public class InstallerTests
{
    [Fact]
    public void SetupOffWindowsRefusesThePayloadWithoutTheWindowsBuildOutputAndInstallsNothing()
    {
        // On Windows the test returns at once and checks nothing.
        if (OperatingSystem.IsWindows()) return;
        var installer = typeof(DalmeTixInstaller.Installation).Assembly;
        // The payload is an embedded zip that holds the app assembly and the map data, so the
        // failure below is not caused by either of these two entries being missing.
        using (var payload = new ZipArchive(installer.GetManifestResourceStream("DalmeTix.payload.zip")!))
        {
            Assert.Contains(payload.Entries, entry => entry.FullName == "DalmeTix.dll");
            Assert.Contains(payload.Entries, entry => entry.FullName == "Assets/municipalities_osm_topology_screen.json");
        }
        var folder = Directory.CreateTempSubdirectory();
        var previous = Environment.GetEnvironmentVariable("XDG_DATA_HOME");
        // A fresh temp folder stands in for XDG_DATA_HOME, and the install home checked below is
        // built under it.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", folder.FullName);
        var error = Console.Error;
        var message = new StringWriter();
        Console.SetError(message);
        try
        {
            // Main is private, so reflection is used to reach it; its messages go to the
            // StringWriter set just above.
            var main = installer.GetType("DalmeTixInstaller.Program")!.GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static)!;

            Assert.Equal(1, main.Invoke(null, [Array.Empty<string>()]));

            Assert.StartsWith("The setup is incomplete", message.ToString());
            var home = Path.Combine(folder.FullName, "Programs", "ROOT", "DalmeTix");
            // GetDirectories throws if the home folder is absent, so this passes only when the
            // home exists and holds no subfolder.
            Assert.Empty(Directory.GetDirectories(home));
        }
        finally
        {
            // Restores the error writer and the variable even when an assert fails, then deletes
            // the temp folder with its contents.
            Console.SetError(error);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", previous);
            folder.Delete(true);
        }
    }
}
