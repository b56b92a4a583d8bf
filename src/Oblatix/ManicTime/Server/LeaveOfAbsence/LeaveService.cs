using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveService
{
    private readonly LeaveDatabase _leaveDatabase;

    public LeaveService(LeaveDatabase leaveDatabase)
    {
        _leaveDatabase = leaveDatabase;
    }

    /// <summary>
    /// Loads every leave and filters in memory. Both bounds are inclusive, so a leave from 3 to 5
    /// matches a query from 5 to 9. Null UserIds means every user.
    /// </summary>
    public async Task<Leave[]> GetAsync(LeaveQuery query, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("LeaveService.GetAsync"))
        {
            var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            return leaves
                .Where(a => a.From <= query.ToDate && a.To >= query.FromDate)
                .Where(a => query.UserIds == null || query.UserIds.Contains(a.UserId))
                .ToArray();
        }
    }

    public async Task DeleteAllForUserAsync(int userId, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("LeaveService.DeleteAllForUserAsync"))
        {
            var leaves = await _leaveDatabase.GetAllAsync(cancellationToken).ConfigureAwait(false);
            await _leaveDatabase.DeleteAsync(leaves.Where(a => a.UserId == userId), cancellationToken).ConfigureAwait(false);
        }
    }
}
