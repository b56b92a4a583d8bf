namespace Oblatix.ManicTime.Server.Host;

/// <summary>
/// Api is 0 and the default value; Js is 1 and Other is 2.
/// </summary>
public enum HttpRequestType
{
    Api,
    Js,
    Other
}
