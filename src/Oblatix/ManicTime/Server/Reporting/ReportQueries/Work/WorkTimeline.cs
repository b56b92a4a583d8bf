/*
 * Turns an activity timeline into the time data a work report uses. That data is the virtual first
 * and last dates, plus merged, start-ordered intervals for active time and, for tag timelines, for
 * all tagged time. Which activities count as active depends on the schema and the server's active
 * time settings. Any other schema, or a source setting that excludes this schema, yields no active
 * intervals.
 */
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record WorkTimelineTimes(
    DateOnly FirstActivityStartDate,
    DateOnly LastActivityEndDate,
    Interval<DateTimeSeconds>[] ActiveTimes,
    Interval<DateTimeSeconds>[] TaggedTimes
);

public record WorkTimeline(
    int OwnerId,
    string EnvironmentId,
    string SchemaName,
    WorkTimelineTimes Times)
{
    public static WorkTimeline Create(ActivityTimeTimeline timeline,
        TimeSpanHours dayStartShift,
        ServerActiveTimeSettings activeTimeSettings)
    {
        // Converts each activity to an interval, joins them keyed by start and returns them
        // ordered by start.
        static IEnumerable<Interval<DateTimeSeconds>> GetJoinedOrderedIntervals(
            IEnumerable<ActivityTime> activityTimes)
        {
            return activityTimes.Select(c => Interval.Create(c.StartTime, c.EndTime))
                .JoinIntervals(d => d.Start)
                .OrderBy(d => d.Start);
        }

        // Returns the predicate that picks active activities, or null when nothing in this
        // timeline counts as active.
        static Func<ActivityTime, bool>? GetIsActive(string schemaName, ServerActiveTimeSettings? settings)
        {
            if (schemaName == ChangeLogSchemas.ComputerUsage.Type.Name)
            {
                var source = settings!.Source;
                if (source is ActiveTimeSource.ComputerUsageDetailed or ActiveTimeSource.Both)
                {
                    // An unknown activity state (null) counts as active; only an explicit false is
                    // excluded.
                    return d => d.IsActive != false;
                }
            }
            if (schemaName == ChangeLogSchemas.Tag.Type.Name)
            {
                var source = settings!.Source;
                if (source is ActiveTimeSource.Tag or ActiveTimeSource.Both)
                {
                    if (settings.Type == ActiveTagsType.AllTags)
                    {
                        return _ => true;
                    }
                    if(settings.Type == ActiveTagsType.OnlyFollowing)
                    {
                        // Tag names match by case-insensitive prefix, so a filter of "work"
                        // selects "Workshop".
                        return t => settings.Tags.Any(f => t.Name.StartsWith(f, StringComparison.OrdinalIgnoreCase));
                    }
                    if (settings.Type == ActiveTagsType.AllExceptFollowing)
                    {
                        // With an empty tag list every tag passes, since All over no items is
                        // true.
                        return x => settings.Tags.All(f => !x.Name.StartsWith(f, StringComparison.OrdinalIgnoreCase));
                    }
                }
            }
            // Also reached for a tag type that matches none of the three cases above.
            return null;
        }

        var isActive = GetIsActive(timeline.SchemaName, activeTimeSettings);

        var activeIntervals = isActive == null
            ? Array.Empty<Interval<DateTimeSeconds>>()
            : GetJoinedOrderedIntervals(timeline.ActivityTimes.Where(isActive))
                .ToArray();

        // Tagged intervals take every activity, regardless of the active-time settings.
        var taggedIntervals = timeline.SchemaName != ChangeLogSchemas.Tag.Type.Name ?
            Array.Empty<Interval<DateTimeSeconds>>() :
            GetJoinedOrderedIntervals(timeline.ActivityTimes).ToArray();

        return new WorkTimeline(
            timeline.OwnerId,
            timeline.EnvironmentId,
            timeline.SchemaName,
            new WorkTimelineTimes(
                timeline.FirstActivityStartTime.VirtualStartDate(dayStartShift),
                timeline.LastActivityEndTime.VirtualEndDate(dayStartShift),
                activeIntervals,
                taggedIntervals));
    }
}
