/*
 * Document store of teams under the name Team, keyed by Id, whose id setter copies a given id into
 * Id.
 */
using Oblatix.ManicTime.Shared.DocumentDb;

namespace Oblatix.ManicTime.Shared.Teams;

public class TeamDatabase : DocumentStore<Team>
{
    public TeamDatabase(DocumentDatabaseWithCachingFactory factory)
        : base(factory, "Team", a => a.Id, (a, id) => a with { Id = id })
    {
    }
}
