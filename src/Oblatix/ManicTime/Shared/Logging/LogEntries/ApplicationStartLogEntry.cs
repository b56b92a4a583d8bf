/*
 * Log entry whose text reports the application start with its current version string.
 */
using Oblatix.ManicTime.Shared.SystemInformation;

namespace Oblatix.ManicTime.Shared.Logging.LogEntries;

public class ApplicationStartLogEntry
{
    public override string ToString() => "Application started, version " + SystemInfo.Current.ApplicationVersionString + ".";
}
