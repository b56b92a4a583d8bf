using System.Globalization;
using System.Runtime.CompilerServices;
using Microsoft.Data.Sqlite;
using Oblatix.ManicTime.Shared.Data.Sqlite;
using Oblatix.ManicTime.Shared.Profiling;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;

namespace Oblatix.ManicTime.Shared.Data.ActivityReport;

/// <summary>
/// The Activities of the server database's Timelines, whose times are local
/// 'yyyy-MM-ddTHH:mm:ss' text.
/// </summary>
public class ActivityReportDatabase : IActivityReportDatabase
{
    private const string TimeFormat = "yyyy-MM-ddTHH:mm:ss";

    private readonly ServerDatabase _serverDatabase;

    public ActivityReportDatabase(ServerDatabase serverDatabase)
    {
        _serverDatabase = serverDatabase;
    }

    public async IAsyncEnumerable<TimelineActivitySummary> GetTimelineActivitySummaries(string[] timelinePublishKeys,
        [EnumeratorCancellation] CancellationToken cancellationToken = default)
    {
        using (Profiler.Task("ActivityReportDatabase.GetTimelineActivitySummaries"))
        {
            await foreach (var row in ReadAsync(
                               "SELECT t.PublishKey, MIN(a.StartTime), MAX(a.EndTime), NULL, NULL FROM Timelines t JOIN Activities a ON a.TimelineId = t.TimelineId WHERE t.PublishKey IN ({0}) GROUP BY t.PublishKey",
                               timelinePublishKeys, null, cancellationToken).ConfigureAwait(false))
            {
                yield return new TimelineActivitySummary(row.PublishKey, row.Time.StartTime, row.Time.EndTime);
            }
        }
    }

    public IAsyncEnumerable<IAsyncGrouping<string, ActivityTime>> GetActivityTimesAsync(string[] timelinePublishKeys,
        DateTimeSeconds from, DateTimeSeconds to, CancellationToken cancellationToken = default)
    {
        return ReadAsync(
                "SELECT t.PublishKey, a.StartTime, a.EndTime, a.Name, a.IsActive FROM Timelines t JOIN Activities a ON a.TimelineId = t.TimelineId WHERE t.PublishKey IN ({0}) AND a.StartTime < @to AND a.EndTime > @from ORDER BY t.PublishKey, a.StartTime",
                timelinePublishKeys, command =>
                {
                    command.Parameters.AddWithValue("@from", from.Value.ToString(TimeFormat, CultureInfo.InvariantCulture));
                    command.Parameters.AddWithValue("@to", to.Value.ToString(TimeFormat, CultureInfo.InvariantCulture));
                }, cancellationToken)
            .GroupByAwait(a => ValueTask.FromResult(a.PublishKey), a => ValueTask.FromResult(a.Time));
    }

    private async IAsyncEnumerable<(string PublishKey, ActivityTime Time)> ReadAsync(string sql, string[] timelinePublishKeys,
        Action<SqliteCommand>? addParameters, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        using var connection = _serverDatabase.Open();
        using var command = connection.CreateCommand();
        var names = timelinePublishKeys.Select((key, i) =>
        {
            command.Parameters.AddWithValue("@key" + i, key);
            return "@key" + i;
        }).ToArray();
        command.CommandText = string.Format(sql, string.Join(", ", names));
        addParameters?.Invoke(command);

        using var reader = await command.ExecuteReaderAsync(cancellationToken).ConfigureAwait(false);
        while (await reader.ReadAsync(cancellationToken).ConfigureAwait(false))
        {
            yield return (reader.GetString(0), new ActivityTime(
                new DateTimeSeconds(reader.GetDateTime(1)),
                new DateTimeSeconds(reader.GetDateTime(2)),
                reader.IsDBNull(3) ? null : reader.GetString(3),
                reader.IsDBNull(4) ? null : reader.GetBoolean(4)));
        }
    }
}
