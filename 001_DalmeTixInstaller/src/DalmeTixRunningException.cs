/*
 * Empty exception thrown when the installed DalmeTix executable is running.
 */
namespace DalmeTixInstaller;

internal sealed class DalmeTixRunningException : Exception;
