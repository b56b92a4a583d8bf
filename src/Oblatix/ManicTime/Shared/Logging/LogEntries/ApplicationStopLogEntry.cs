/*
 * Log entry whose text reports the application stop with its current version string.
 */
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStopLogEntry
{
    public override string ToString() => "Application stopped, version " + SystemInfo.Current.ApplicationVersionString + ".";
}
