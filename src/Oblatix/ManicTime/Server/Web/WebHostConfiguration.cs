namespace Oblatix.ManicTime.Server.Web;

/// <summary>
/// Where the server listens; host name "+" means every address.
/// </summary>
public class WebHostConfiguration
{
    public WebHostConfiguration(string protocol, string hostName, int portNumber, string virtualDir)
    {
        Protocol = protocol;
        HostName = hostName;
        PortNumber = portNumber;
        VirtualDir = virtualDir;
    }

    public string Protocol { get; }
    public string HostName { get; }
    public int PortNumber { get; }
    public string VirtualDir { get; }

    public string Url => $"{Protocol}://{HostName}:{PortNumber}";

    /// <summary>
    /// The virtual directory as a path base ("/dir"), or empty.
    /// </summary>
    public string PathBase => string.IsNullOrWhiteSpace(VirtualDir) ? "" : "/" + VirtualDir.Trim('/');
}
