namespace Oblatix.ManicTime.Shared.SystemInformation;

public class SystemInfo
{
    public static readonly SystemInfo Current = new();

    public string ApplicationVersionString => MainAssembly.Current.GetName().Version?.ToString() ?? "0.0.0.0";
}
