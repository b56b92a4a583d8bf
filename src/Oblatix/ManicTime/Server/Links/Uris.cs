/*
 * Builds absolute API addresses by putting /api/ in front of a relative path and letting UrlHelper
 * resolve the full address. Each public method passes either a fixed path or a path with an
 * identifier inserted exactly as given. CreateUri can add a query string whose values are {name}
 * placeholders made by CreateParameter. TimelineUpdatedActivities is the only method that adds a
 * query, and it then replaces each placeholder with a formatted value.
 */
using System;
using System.Linq;
using System.Xml;
using Oblatix.ManicTime.Server.Web;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Links
{
  public class Uris : IUris
  {
    private readonly UrlHelper _urlHelper;

    public Uris(UrlHelper urlHelper)
    {
      _urlHelper = urlHelper;
    }

    public string Home()
    {
      return CreateUri("");
    }

    public string Timelines()
    {
      return CreateUri("timelines");
    }

    public string Token()
    {
      return CreateUri("token");
    }

    public string Environments()
    {
      return CreateUri("environments");
    }

    public string Environment(string environmentId)
    {
      return CreateUri($"environments/{environmentId}");
    }

    public string Screenshots()
    {
      return CreateUri("screenshots");
    }

    public string ScreenshotsEnvironment(string environmentId)
    {
      return CreateUri($"screenshots/{environmentId}");
    }

    public string ScreenshotsByQuery(string environmentId)
    {
      return CreateUri($"screenshots/{environmentId}/byquery");
    }

    public string Timeline(string timelineKey)
    {
      return CreateUri($"timelines/{timelineKey}");
    }

    public string TimelineChanges(string timelineKey)
    {
      return CreateUri($"timelines/{timelineKey}/changes");
    }

    public string TimelineActivities(string timelineKey)
    {
      return CreateUri($"timelines/{timelineKey}/activities");
    }

    public string TimelineActivityUpdates(string timelineKey)
    {
      return CreateUri($"timelines/{timelineKey}/activityupdates");
    }

    /// <summary>
    /// With no updatedAfterTimestamp the address carries the time range alone.
    /// </summary>
    public string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence updatedAfterTimestamp)
    {
      // Both branches use the same path, and the second adds a third pair, giving
      // ?fromTime={fromTime}&toTime={toTime}&updatedAfterTimestamp={updatedAfterTimestamp}.
      var uri = updatedAfterTimestamp == null
                  ? CreateUri($"timelines/{timelineKey}/activities", nameof(fromTime), nameof(toTime))
                  : CreateUri($"timelines/{timelineKey}/activities", nameof(fromTime), nameof(toTime), nameof(updatedAfterTimestamp));
      // Each Replace swaps one {name} placeholder for its value, and the dates are written by
      // XmlConvert with no time zone information. When updatedAfterTimestamp is null its
      // placeholder was never added, so replacing it with the empty string changes nothing.
      return uri.
        Replace(CreateParameter(nameof(fromTime)), XmlConvert.ToString(fromTime, XmlDateTimeSerializationMode.Unspecified)).
        Replace(CreateParameter(nameof(toTime)), XmlConvert.ToString(toTime, XmlDateTimeSerializationMode.Unspecified)).
        Replace(CreateParameter(nameof(updatedAfterTimestamp)), updatedAfterTimestamp?.Format() ?? "");
    }

    public string TimelineProperties(string timelineKey)
    {
      return CreateUri($"timelines/{timelineKey}/properties");
    }

    public string TagCombinationList()
    {
      return CreateUri("tagcombinationlist");
    }

    public string ClientState()
    {
      return CreateUri("clientState");
    }

    public string ClientSettings()
    {
      return CreateUri("clientSettings");
    }

    private string CreateUri(string path, params string[] parameters)
    {
      // The query is appended after UrlHelper has resolved the path, so Home resolves "/api/" and
      // gets no query.
      return _urlHelper.GetAbsoluteUrl("/api/" + path) + CreateParameters(parameters);
    }

    private static string CreateParameters(string[] parameters)
    {
      // A null or empty array gives no query at all. Otherwise the names are joined with &, so
      // ["a","b"] becomes ?a={a}&b={b}.
      return parameters?.Length > 0 ? "?" + string.Join("&", parameters.Select(p => $"{p}={CreateParameter(p)}").ToArray()) : string.Empty;
    }

    private static string CreateParameter(string parameter)
    {
      // Tripled braces in the interpolated string produce literal braces around the name, so
      // fromTime becomes {fromTime}.
      return $"{{{parameter}}}";
    }
  }
}
