/*
 * Selects timelines for a work report between two dates, optionally including tagged times.
 */
using Oblatix.ManicTime.Shared.Timelines;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public record WorkTimelineQuery(
    DateOnly From,
    DateOnly To,
    bool IncludeTaggedTimes,
    Func<Timeline, bool> Filter
);
