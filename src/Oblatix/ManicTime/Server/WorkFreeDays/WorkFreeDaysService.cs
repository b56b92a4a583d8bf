/*
 * Stores work-free days keyed by the date's day number, so each date has one key. For example, 1
 * January 0001 is day 0.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.WorkFreeDays;

/// <summary>
/// Work-free days, one a date.
/// </summary>
public class WorkFreeDaysService : DocumentStore<WorkFreeDay>
{
    /// <summary>
    /// The id setter is null because the key comes from the date itself.
    /// </summary>
    public WorkFreeDaysService(DocumentDatabaseWithCachingFactory factory)
        : base(factory, "WorkFreeDay", a => a.Date.DayNumber, null)
    {
    }

    /// <summary>
    /// Returns every stored work-free day.
    /// </summary>
    public Task<WorkFreeDay[]> GetAsync(CancellationToken cancellationToken = default) => GetAllAsync(cancellationToken);
}
