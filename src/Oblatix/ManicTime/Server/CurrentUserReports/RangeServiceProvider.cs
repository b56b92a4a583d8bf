using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.CurrentUserReports;

/// <summary>
/// Gives the reports a RangeService with the work-free days as they are now.
/// </summary>
public class RangeServiceProvider
{
    private readonly WorkFreeDaysService _workFreeDaysService;

    public RangeServiceProvider(WorkFreeDaysService workFreeDaysService)
    {
        _workFreeDaysService = workFreeDaysService;
    }

    public async Task<RangeService> CreateAsync(CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("RangeServiceProvider.CreateAsync"))
        {
            // Read on every call, so a report sees work-free days changed since the previous call.
            var workFreeDays = await _workFreeDaysService.GetAsync(cancellationToken).ConfigureAwait(false);
            // Duplicate dates collapse into one entry of the set.
            return new RangeService(workFreeDays.Select(a => a.Date).ToHashSet());
        }
    }
}
