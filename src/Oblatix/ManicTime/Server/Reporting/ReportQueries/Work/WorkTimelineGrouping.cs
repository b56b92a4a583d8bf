/*
 * Decides how work timelines are grouped and how a group maps back to its user, either by owner
 * alone or by owner and environment. The private constructor leaves the two nested classes as the
 * only subclasses.
 */
using Oblatix.ManicTime.Shared.TeamWork;

namespace Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;

public abstract class WorkTimelineGrouping<TGroup>
{
    public abstract TGroup GetGroup(WorkTimeline timeline);
    public abstract int GetUserId(TGroup group);

    private WorkTimelineGrouping()
    {
    }

    public static readonly WorkTimelineGrouping<int> ByUserGrouping = new ByUser();

    public class ByUser : WorkTimelineGrouping<int>
    {
        public override int GetGroup(WorkTimeline timeline) => timeline.OwnerId;
        public override int GetUserId(int group) => group;
    }
    public class ByUserEnvironment : WorkTimelineGrouping<UserEnvironment>
    {
        public override UserEnvironment GetGroup(WorkTimeline timeline) => new(timeline.OwnerId, timeline.EnvironmentId);
        public override int GetUserId(UserEnvironment group) => group.UserId;
    }
}

public static class WorkTimelineGrouping
{
    /// <summary>
    /// The bool type argument only gives access to the nested classes; each subclass fixes its own
    /// group type.
    /// </summary>
    public static readonly WorkTimelineGrouping<int> ByUser = new WorkTimelineGrouping<bool>.ByUser();
    public static readonly WorkTimelineGrouping<UserEnvironment> ByUserEnvironment = new WorkTimelineGrouping<bool>.ByUserEnvironment();
}
