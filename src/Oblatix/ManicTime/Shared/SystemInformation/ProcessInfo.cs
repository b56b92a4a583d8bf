namespace Oblatix.ManicTime.Shared.SystemInformation;

public static class ProcessInfo
{
    public static class ProcessInfoLog
    {
        /// <summary>
        /// The server turns the process information log off at start.
        /// </summary>
        public static bool Disabled { get; set; }
    }
}
