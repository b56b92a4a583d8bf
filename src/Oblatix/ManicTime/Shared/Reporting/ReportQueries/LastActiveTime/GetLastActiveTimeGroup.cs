/*
 * One user's group id with the latest time their activity ended.
 */
namespace Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;

public record GetLastActiveTimeGroup(string GroupId, DateTime? LastActiveTime);
