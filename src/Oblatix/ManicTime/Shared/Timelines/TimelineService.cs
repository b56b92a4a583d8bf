/*
 * Reads timelines from the Timelines table of the server database. Both public methods go through
 * one query, which reads every row or only the row with a given key and builds a Timeline from
 * each row. The schema object is built from the stored name, so it matches the shared schemas by
 * name and not by instance.
 */
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.Data.Sqlite;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Shared.Timelines;

/// <summary>
/// The Timelines table of the server database.
/// </summary>
public class TimelineService : ITimelineService
{
    private readonly ServerDatabase _serverDatabase;

    public TimelineService(ServerDatabase serverDatabase)
    {
        _serverDatabase = serverDatabase;
    }

    public async Task<Timeline[]> GetTimelinesAsync(CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("TimelineService.GetTimelinesAsync"))
        {
            return await ReadAsync(null, cancellationToken).ConfigureAwait(false);
        }
    }

    public async Task<Timeline?> GetTimelineAsync(string timelineKey, CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("TimelineService.GetTimelineAsync"))
        {
            // SingleOrDefault gives null when no row matches and throws if more than one row has
            // the key.
            return (await ReadAsync(timelineKey, cancellationToken).ConfigureAwait(false)).SingleOrDefault();
        }
    }

    private async Task<Timeline[]> ReadAsync(string? timelineKey, CancellationToken cancellationToken)
    {
        using var connection = _serverDatabase.Open();
        using var command = connection.CreateCommand();
        // The column order in this SELECT fixes the ordinals that are read below.
        command.CommandText = "SELECT TimelineKey, PublishKey, UserId, EnvironmentId, SchemaName, DeviceDisplayName FROM Timelines"
            + (timelineKey == null ? "" : " WHERE TimelineKey = @timelineKey");
        // With no key, the parameter is bound to DBNull and the statement does not use it.
        command.Parameters.AddWithValue("@timelineKey", (object?)timelineKey ?? DBNull.Value);
        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        var timelines = new List<Timeline>();
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            // A null device display name stays null, so GetDeviceDisplayName falls back to the
            // environment id.
            timelines.Add(new Timeline
            {
                TimelineKey = reader.GetString(0),
                PublishKey = reader.GetString(1),
                OwnerId = reader.GetInt32(2),
                EnvironmentId = reader.GetString(3),
                Schema = new ChangeLogSchema(new ChangeLogSchemaType(reader.GetString(4))),
                DeviceDisplayName = reader.IsDBNull(5) ? null : reader.GetString(5),
            });
        }

        return timelines.ToArray();
    }
}
