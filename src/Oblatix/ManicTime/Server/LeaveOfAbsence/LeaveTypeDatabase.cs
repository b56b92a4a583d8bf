using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveTypeDatabase : DocumentStore<LeaveType>
{
    public LeaveTypeDatabase(DocumentDatabaseWithCachingFactory factory)
        : base(factory, "LeaveType", a => a.Id, (a, id) => a with { Id = id })
    {
    }

    /// <summary>
    /// The store holds one tenant's leave types, so all of them go.
    /// </summary>
    public async Task DeleteAllForTenantAsync(CancellationToken cancellationToken = default)
    {
        await DeleteAsync(await GetAllAsync(cancellationToken).ConfigureAwait(false), cancellationToken).ConfigureAwait(false);
    }
}
