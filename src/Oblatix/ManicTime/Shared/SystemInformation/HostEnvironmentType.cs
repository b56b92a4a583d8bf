/*
 * The two ways the server process can run, as HostEnvironment picks them.
 */
namespace Oblatix.ManicTime.Shared.SystemInformation;

public enum HostEnvironmentType
{
    Console,
    WindowsService
}
