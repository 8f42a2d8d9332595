/*
 * Chooses between installing and opening DalmeTix and the two removal steps by whether --uninstall
 * is among the arguments. Each expected failure becomes a one-line message on standard error with
 * exit code 1, and success gives 0.
 */
using System.Runtime.InteropServices;

namespace DalmeTixInstaller;

/// <summary>
/// Without arguments installs and opens DalmeTix; with --uninstall (the registered UninstallString)
/// the cached setup opens a temporary removal copy, and that copy removes the installation.
/// </summary>
internal static class Program {
    private static int Main(string[] args) {
        try {
            if (!args.Contains("--uninstall")) {
                Installation.Install();
                Installation.OpenProgram();
            }
            else if (Installation.RunningFromCache) Installation.OpenRemovalCopy();
            else Installation.Remove();
            // Exceptions of any other type are not caught and leave Main.
            return 0;
        }
        catch (DalmeTixRunningException) {
            return Fail("DalmeTix is running. Close DalmeTix and run the setup again.");
        }
        catch (InvalidDataException exception) {
            return Fail($"The setup is incomplete ({exception.Message} is missing). Download the setup again.");
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) {
            // The filter puts file-system and permission failures under one message.
            return Fail($"The DalmeTix folder could not be changed ({exception.Message}). Close any other DalmeTix setup and every program using the folder, then run the setup again.");
        }
        catch (COMException exception) {
            return Fail($"The Windows shell could not be reached ({exception.Message}). Run the setup from a desktop session with Windows Explorer running.");
        }
    }

    /// <summary>
    /// Every handled failure ends here, so 1 is the only exit code Main returns for a failure.
    /// </summary>
    private static int Fail(string message) {
        Console.Error.WriteLine(message);
        return 1;
    }
}
