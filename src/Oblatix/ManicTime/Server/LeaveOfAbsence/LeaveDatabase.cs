using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Server.LeaveOfAbsence;

public class LeaveDatabase : DocumentStore<Leave>
{
    /// <summary>
    /// Stored under "Leave"; the second function returns a copy carrying the assigned id.
    /// </summary>
    public LeaveDatabase(DocumentDatabaseWithCachingFactory factory)
        : base(factory, "Leave", a => a.Id, (a, id) => a with { Id = id })
    {
    }
}
