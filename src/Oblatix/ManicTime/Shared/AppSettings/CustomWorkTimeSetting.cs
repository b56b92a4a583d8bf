using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Oblatix.ManicTime.Shared.AppSettings;

/// <summary>
/// Work times of some users that differ from the general ones; UserAdded is the user who added it.
/// A value left null keeps the general one; values that are not read here are kept as read.
/// </summary>
public class CustomWorkTimeSetting
{
    public int? UserAdded { get; set; }

    public int[] UserIds { get; set; } = Array.Empty<int>();

    public TimeSpan? RequiredPresenceFrom { get; set; }

    public TimeSpan? RequiredPresenceTo { get; set; }

    public double? ExpectedWorkHours { get; set; }

    [JsonExtensionData]
    public IDictionary<string, JToken> Values { get; set; }
}
