/*
 * JoinIntervals merges overlaps in one pass over the intervals sorted by start, and
 * IntervalIntersections pairs each item with its clipped overlaps against each item of others.
 */
namespace Oblatix.ManicTime.Shared.Intervals;

public static class IntervalExtensions
{
    /// <summary>
    /// Joins overlapping and touching intervals into one, taking them in the order of start.
    /// </summary>
    public static IEnumerable<Interval<T>> JoinIntervals<T>(this IEnumerable<Interval<T>> intervals, Func<Interval<T>, T> start)
        where T : IComparable<T>
    {
        Interval<T>? joined = null;
        foreach (var interval in intervals.OrderBy(start))
        {
            if (joined == null)
            {
                joined = interval;
            }
            else if (start(interval).CompareTo(joined.End) <= 0)
            {
                // An interval starting at or before the running end extends it, so [1,3] and [3,4]
                // join as [1,4], and [1,5] absorbs [2,3] but keeps end 5.
                joined = joined with { End = Max(joined.End, interval.End) };
            }
            else
            {
                yield return joined;
                joined = interval;
            }
        }

        // Emits the last run; an empty input yields nothing.
        if (joined != null)
        {
            yield return joined;
        }
    }

    /// <summary>
    /// Each item with the parts of the other items that overlap it.
    /// </summary>
    public static IEnumerable<(TSource Item, Interval<T>[] Intersections)> IntervalIntersections<TSource, T>(
        this IEnumerable<TSource> items, IEnumerable<TSource> others, Func<TSource, T> start, Func<TSource, T> end)
        where T : IComparable<T>
    {
        // others is enumerated once into an array, since every item walks it again.
        var otherItems = others.ToArray();
        // Overlaps are clipped to the later start and the earlier end; pairs that only touch or
        // miss are dropped, so [1,5] against [3,8] gives [3,5].
        return items.Select(a => (a, otherItems
            .Select(c => Interval.Create(Max(start(a), start(c)), Min(end(a), end(c))))
            .Where(c => c.Start.CompareTo(c.End) < 0)
            .ToArray()));
    }

    private static T Max<T>(T a, T b) where T : IComparable<T> => a.CompareTo(b) >= 0 ? a : b;

    private static T Min<T>(T a, T b) where T : IComparable<T> => a.CompareTo(b) <= 0 ? a : b;
}
