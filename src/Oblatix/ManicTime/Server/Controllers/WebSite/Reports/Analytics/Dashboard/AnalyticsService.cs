using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.LastActiveTime;
using Oblatix.ManicTime.Shared.Teams;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Dashboard;

/// <summary>
/// Builds the queries of the analytics reports from what the page asks for.
/// </summary>
public class AnalyticsService
{
    private readonly TeamDatabase _teamDatabase;

    public AnalyticsService(TeamDatabase teamDatabase)
    {
        _teamDatabase = teamDatabase;
    }

    public GroupByUnit[] GetActiveTimeReportGroupTypes() => new[] { GroupByUnit.User };

    /// <summary>
    /// The users are the given ones, limited to the team's members when a team is given; neither
    /// given means every user.
    /// </summary>
    public async Task<ReportQuery> CreateReportQueryAsync(GroupByUnit[] groupTypes, int? teamId, string[] userIds,
        CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("AnalyticsService.CreateReportQueryAsync"))
        {
            var ids = userIds is { Length: > 0 } ? userIds.Select(int.Parse) : null;
            if (teamId != null)
            {
                var teams = await _teamDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
                var memberIds = teams.Where(a => a.Id == teamId).SelectMany(a => a.Members).Select(a => a.UserId);
                ids = ids?.Intersect(memberIds) ?? memberIds;
            }

            return new ReportQuery(groupTypes, ids?.ToArray());
        }
    }

    public GetLastActiveTimeQuery CreateGetLastActiveTimeQuery(GroupByUnit groupBy, ReportQuery query)
        => new(groupBy, query.UserIds);
}
