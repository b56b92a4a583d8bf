using System;
using Oblatix.ManicTime.Shared;

namespace Oblatix.ManicTime.Server.Links
{
  /// <summary>
  /// Absolute addresses of the API's resources.
  /// </summary>
  public interface IUris
  {
    string Home();
    string Timelines();
    string Token();
    string Environments();
    string Environment(string environmentId);
    string Screenshots();
    string ScreenshotsEnvironment(string environmentId);
    string ScreenshotsByQuery(string environmentId);
    string Timeline(string timelineKey);
    string TimelineChanges(string timelineKey);
    string TimelineActivities(string timelineKey);
    string TimelineActivityUpdates(string timelineKey);
    /// <summary>
    /// The only address here that also depends on a time window and an updatedAfterTimestamp value.
    /// </summary>
    string TimelineUpdatedActivities(string timelineKey, DateTime fromTime, DateTime toTime, RandomSequence updatedAfterTimestamp);
    string TimelineProperties(string timelineKey);
    string TagCombinationList();
    string ClientState();
    string ClientSettings();
  }
}
