/*
 * Tests the work-time reports on one seeded week, Monday 3 to Sunday 9 March 2025. Seeding runs
 * once per process: it creates two users, writes computer usage and tag timelines straight into
 * the database, and adds a leave and a work-free day; every test awaits the same static task. The
 * tests check the all-users day report over HTTP, the start/end and total hours view models built
 * from the active days report, and the personal dashboard progress. They also check the work
 * settings read per user and how WorkTimeline and DayWorkSummary count active, away and tagged
 * time. Settings a test changes are removed in finally blocks.
 */
using Oblatix.ManicTime.Server.Controllers.WebSite.Personal.Dashboard;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.StartEnd;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.TotalHours;
using Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard.ViewModels;
using Oblatix.ManicTime.Server.CurrentUserReports;
using Oblatix.ManicTime.Server.LeaveOfAbsence;
using Oblatix.ManicTime.Server.Reporting.ReportQueries.Work;
using Oblatix.ManicTime.Server.Settings;
using Oblatix.ManicTime.Server.WorkFreeDays;
using Oblatix.ManicTime.Shared;
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Data.Sqlite;
using Oblatix.ManicTime.Shared.Intervals;
using Oblatix.ManicTime.Shared.Reporting.ActivityReport;
using Oblatix.ManicTime.Shared.Reporting.ReportQueries.ActiveTime;
using Oblatix.ManicTime.Shared.Time;
using Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;
using Oblatix.ManicTime.Shared.Users;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Server.Tests;

[Collection("server")]
public class ReportsTests
{
    private static readonly Date Monday = new(new DateOnly(2025, 3, 3));
    /// <summary>
    /// Static, so the first test that asks creates the seed, and every later test of the class,
    /// each on a new instance, awaits the same finished task.
    /// </summary>
    private static Task<(int Ann, int Bob)> _seed;
    private readonly ServerFixture _fixture;

    public ReportsTests(ServerFixture fixture)
    {
        _fixture = fixture;
    }

    private static DateOnly Day(int dayOfMarch) => new(2025, 3, dayOfMarch);

    /// <summary>
    /// Builds an activity on a day of March 2025 from "HH:mm" times. Computer usage activities
    /// leave the name null, and isActive can be false (away) or null.
    /// </summary>
    private static ActivityTime A(int dayOfMarch, string from, string to, string name = null, bool? isActive = true)
        => new(new DateTimeSeconds(Day(dayOfMarch).ToDateTime(TimeOnly.Parse(from))),
            new DateTimeSeconds(Day(dayOfMarch).ToDateTime(TimeOnly.Parse(to))), name, isActive);

    /// <summary>
    /// Ann and Bob with computer usage and tags in the week of Monday 3 March 2025; Ann on leave from
    /// Wednesday to Friday; Thursday work-free.
    /// </summary>
    private Task<(int Ann, int Bob)> SeedAsync() => _seed ??= Task.Run(async () =>
    {
        var users = _fixture.Services.GetInstance<IUserDatabase>();
        // Users are saved with type ManicTime; the saved user that comes back carries the id that
        // every later query filters on.
        var ann = (await users.SaveAsync(ServerUser.CreateNew("ManicTime", "reports-ann", "reports-ann", "Ann"))).UserId;
        var bob = (await users.SaveAsync(ServerUser.CreateNew("ManicTime", "reports-bob", "reports-bob", "Bob"))).UserId;
        AddTimeline(ann, ChangeLogSchemas.ComputerUsage, A(3, "08:00", "12:00"), A(3, "12:00", "13:00", isActive: false),
            A(3, "13:00", "17:00"), A(4, "09:00", "17:00"), A(6, "10:00", "12:00"), A(8, "10:00", "11:00"));
        // Tags cover Ann's Monday 8–10 and 14–15, 3 h in all, and Bob's Tuesday 10–12.
        AddTimeline(ann, ChangeLogSchemas.Tag, A(3, "08:00", "10:00", "Project X"), A(3, "14:00", "15:00", "Meeting"));
        AddTimeline(bob, ChangeLogSchemas.ComputerUsage, A(3, "07:00", "15:00"), A(4, "10:00", "18:00"));
        AddTimeline(bob, ChangeLogSchemas.Tag, A(4, "10:00", "12:00", "Meeting"));

        var leaveType = await _fixture.Services.GetInstance<LeaveTypeDatabase>().SaveAsync(new LeaveType(0, "Vacation", "#0000ff"));
        // Ann's leave runs from Wednesday the 5th to Friday the 7th. Thursday the 6th is also
        // saved as a work-free day, which applies to Bob as well.
        await _fixture.Services.GetInstance<LeaveDatabase>().SaveAsync(new Leave(0, ann, leaveType.Id, Day(5), Day(7)));
        await _fixture.Services.GetInstance<WorkFreeDaysService>().SaveAsync(new WorkFreeDay(Day(6), "Holiday"));
        return (ann, bob);
    });

    private void AddTimeline(int userId, ChangeLogSchema schema, params ActivityTime[] activities)
    {
        // Rows are inserted with SQL. The timeline key joins the user id and schema name, so each
        // user gets one timeline per schema, and last_insert_rowid gives its id to the activity
        // rows.
        using var connection = _fixture.Services.GetInstance<ServerDatabase>().Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT INTO Timelines (TimelineKey, PublishKey, UserId, EnvironmentId, SchemaName) VALUES (@key, @key, @userId, 'pc', @schema); SELECT last_insert_rowid();";
        command.Parameters.AddWithValue("@key", $"reports-{userId}-{schema.Type.Name}");
        command.Parameters.AddWithValue("@userId", userId);
        command.Parameters.AddWithValue("@schema", schema.Type.Name);
        var timelineId = (long)command.ExecuteScalar();
        foreach (var activity in activities)
        {
            using var insert = connection.CreateCommand();
            insert.CommandText = "INSERT INTO Activities (TimelineId, StartTime, EndTime, Name, IsActive) VALUES (@id, @start, @end, @name, @active)";
            insert.Parameters.AddWithValue("@id", timelineId);
            // Times are stored as text with seconds and no offset; a null name or isActive becomes
            // DBNull.
            insert.Parameters.AddWithValue("@start", activity.StartTime.Value.ToString("yyyy-MM-ddTHH:mm:ss"));
            insert.Parameters.AddWithValue("@end", activity.EndTime.Value.ToString("yyyy-MM-ddTHH:mm:ss"));
            insert.Parameters.AddWithValue("@name", (object)activity.Name ?? DBNull.Value);
            insert.Parameters.AddWithValue("@active", (object)activity.IsActive ?? DBNull.Value);
            insert.ExecuteNonQuery();
        }
    }

    /// <summary>
    /// Writes one global setting key, or deletes it when value is null, and commits the change.
    /// </summary>
    private async Task SetAsync(string key, object value)
    {
        using var updater = await _fixture.Settings.GetUpdaterForGlobalScopeAsync();
        if (value == null)
            updater.Delete(key);
        else
            updater.Set(key, value);
        await updater.CommitAsync();
    }

    [Fact]
    public async Task TodayAllGivesEachUserTheDayStateAndTheWeekAgainstTheExpectedTime()
    {
        var (ann, bob) = await SeedAsync();
        // Required presence from 08:30 (30600 s) applies to everyone; Bob alone, through custom
        // work time, has presence 07:00–15:00 and 7 expected hours.
        await SetAsync("workTime.requiredPresence", new { enabled = true, startTimeOfDay = "08:30:00" });
        await SetAsync("workTime.customWorkTime", new[] { new { userAdded = ann, userIds = new[] { bob }, requiredPresenceFrom = "07:00:00", requiredPresenceTo = "15:00:00", expectedWorkHours = 7 } });
        try
        {
            var rows = JArray.Parse(await _fixture.Client(ServerFixture.Admin).GetStringAsync("ui-api/analytics/todayAll?dayDate=2025-03-05"));
            // A row's groupId is the user id as text.
            JToken Row(int userId) => rows.Single(a => (string)a["groupId"] == userId.ToString());

            // Wednesday: Ann on leave, Bob without activity; the week so far is Monday and Tuesday.
            var (annRow, bobRow) = (Row(ann), Row(bob));
            // Ann's row takes the saved leave's type name and colour.
            Assert.Equal(((int)UserDayState.Leave, "Vacation", "#0000ff"), ((int)annRow["userDayState"], (string)annRow["leaveType"], (string)annRow["leaveColor"]));
            // Week so far: Monday counts 9 h (8–17, including the away hour) and Tuesday 8 h,
            // giving 61200 s against 2 × 8 h = 57600 s, so the delta is 3600 s.
            Assert.Equal((30600, 28800, 61200, 57600, 3600), ((int)annRow["expectedStartTime"], (int)annRow["expectedUserWorkHoursInSeconds"],
                (int)annRow["actualWorkTimeWeek"], (int)annRow["expectedWorkTimeWeek"], (int)annRow["deltaWeek"]));
            Assert.Equal((int)UserDayState.Absent, (int)bobRow["userDayState"]);
            // Bob starts at 07:00 (25200 s) with 7 h days. Monday 7–15 and Tuesday 10–18 give 16 h
            // = 57600 s against 2 × 7 h = 50400 s, a delta of 7200 s.
            Assert.Equal((25200, 25200, 57600, 50400, 7200), ((int)bobRow["expectedStartTime"], (int)bobRow["expectedUserWorkHoursInSeconds"],
                (int)bobRow["actualWorkTimeWeek"], (int)bobRow["expectedWorkTimeWeek"], (int)bobRow["deltaWeek"]));

            // Only the asked users get rows; a second leave on the day takes nothing from the report.
            rows = JArray.Parse(await _fixture.Client(ServerFixture.Admin).GetStringAsync($"ui-api/analytics/todayAll?dayDate=2025-03-05&userIds={bob}"));
            Assert.Equal(bob.ToString(), (string)rows.Single()["groupId"]);
            var leaves = _fixture.Services.GetInstance<LeaveDatabase>();
            // A copy of Ann's leave with Id 0 and ending Wednesday is saved as a second leave over
            // the same day; it is deleted in the finally block.
            var second = await leaves.SaveAsync((await leaves.GetAllAsync()).Single(a => a.UserId == ann) with { Id = 0, To = Day(5) });
            try
            {
                rows = JArray.Parse(await _fixture.Client(ServerFixture.Admin).GetStringAsync($"ui-api/analytics/todayAll?dayDate=2025-03-05&userIds={ann}"));
                // One row still comes back, with the leave type unchanged.
                Assert.Equal("Vacation", (string)rows.Single()["leaveType"]);
            }
            finally
            {
                await leaves.DeleteAsync(new[] { second });
            }
        }
        finally
        {
            await SetAsync("workTime.requiredPresence", null);
            await SetAsync("workTime.customWorkTime", null);
        }
    }

    [Fact]
    public async Task StartEndAndTotalHoursComeFromTheActiveDaysReport()
    {
        var (ann, bob) = await SeedAsync();
        // The report covers Monday 3 to Sunday 9. Rows of any other users are filtered out and the
        // rest sorted by name, so index 0 is Ann.
        var result = await _fixture.Services.GetInstance<ActiveDaysReport>().GetAsync(Monday, new Date(Day(9)));
        result = result with { Groups = result.Groups.Where(a => a.GroupId == ann.ToString() || a.GroupId == bob.ToString()).OrderBy(a => a.GroupName).ToArray() };
        Assert.Equal(new[] { "Ann", "Bob" }, result.Groups.Select(a => a.GroupName));

        // Ann: Mon 8-17 (1 h away), Tue 9-17, Thu 10-12 (work-free), Sat 10-11; Bob: Mon 7-15, Tue 10-18.
        var startEnd = StartEndViewModel.CreateFromResult(result, 30600, 57600, 28800, 2, new(), new());
        var (annRow, bobRow) = (startEnd.Items[0], startEnd.Items[1]);
        // Ann's days start at 8, 9, 10 and 10 h, averaging 33300 s (9:15), and end at 17, 17, 12
        // and 11 h, averaging 51300 s (14:15). Duration is the 5 h between, and one away hour over
        // four days gives 900 s.
        Assert.Equal((33300, 51300, 18000, 900), (annRow.AverageStartTime, annRow.AverageEndTime, annRow.Duration, annRow.AverageAwayTime));
        // Ann counts one late day, although Tuesday, Thursday (work-free) and Saturday all start
        // after 08:30. Bob is late on Tuesday (10:00) and leaves early on Monday (15:00).
        Assert.Equal((1, 0), (annRow.DaysLateForWork, annRow.DaysEarlyLeave));
        Assert.Equal((1, 1), (bobRow.DaysLateForWork, bobRow.DaysEarlyLeave));
        // Header totals sum the rows: 1 + 1 late days and 0 + 1 early leaves.
        Assert.Equal((2, 1, true), (startEnd.Header.TotalLateForWork, startEnd.Header.TotalEarlyLeave, startEnd.Header.RequiredPresenceEnabled));

        var rangeService = await _fixture.Services.GetInstance<RangeServiceProvider>().CreateAsync();
        var totals = TotalHoursViewModel.CreateFromResult(result, rangeService, 8, null, ActiveTimeSource.ComputerUsageDetailed);
        // Ann works 9 + 8 + 2 + 1 = 20 h = 72000 s over 4 days, and her expected time is 4 × 8 h.
        Assert.Equal((72000, 4, 4 * 28800), (totals[0].TotalWorkTime, totals[0].TotalWorkDays, totals[0].ExpectedWorkTime));
        // Bob works 8 + 8 h = 57600 s.
        Assert.Equal(57600, totals[1].TotalWorkTime);
        // With Tag as the active time source, Ann's total is 68400 s (19 h).
        Assert.Equal(68400, TotalHoursViewModel.CreateFromResult(result, rangeService, 8, null, ActiveTimeSource.Tag)[0].TotalWorkTime);

        // Ann's days from Monday to Sunday: 9 h, 8 h, none on Wednesday (leave), 2 h on work-free
        // Thursday, none on Friday, 1 h on Saturday, none on Sunday.
        var details = TotalHoursDetailsViewModel.CreateFromResult(result with { Groups = result.Groups[..1] }, rangeService, 8, null, ActiveTimeSource.ComputerUsageDetailed);
        Assert.Equal(new int?[] { 32400, 28800, null, 7200, null, 3600, null }, details.Select(a => a.TotalWorkTime));
        Assert.Equal(new[] { false, false, false, true, false, false, false }, details.Select(a => a.IsWorkFreeDay));
        Assert.Equal(new[] { false, false, false, false, false, true, true }, details.Select(a => a.IsWeekend));
    }

    [Fact]
    public async Task PersonalDashboardProgressSummarisesTheDayAndTheDaysBefore()
    {
        var (ann, _) = await SeedAsync();
        // Ann's timelines for 1 to 8 March and her work settings for the same days. Times are
        // built with a day start shift of 0 and joined across her timelines.
        var timelines = await _fixture.Services.GetInstance<ActivityTimeTimelineReader>()
            .GetAsync(new ActivityTimeTimelineQuery(Day(1), Day(8), a => a.OwnerId == ann));
        var parameters = await _fixture.Services.GetInstance<WorkSettingsParametersReader>()
            .GetByUserAsync(new WorkSettingsParametersQuery(new[] { ann }, Day(1), Day(8)));
        var workSettings = WorkSettings.CreateByUserId(parameters)[ann];
        var times = timelines.Select(a => WorkTimeline.Create(a, 0, _fixture.Settings.GetSnapshot().GetWorkTimeActiveTime()).Times).ToArray().JoinTimes();

        var summaries = DayWorkSummary.CreateMany(times, Day(1), Day(8), workSettings).ToArray();
        // Progress for Saturday 8 March with required presence from 08:30: the day itself runs
        // 10:00–11:00 with 1 h active.
        var progress = PersonalDashboardProgressViewModel.Create(Day(8), 0, 8, new TimeOnly(8, 30), null, summaries);

        Assert.Equal((36000, 39600, 3600, 30600), (progress.StartTime, progress.EndTime, progress.ActiveTimeInSeconds, progress.RequiredPresenceFromInSeconds));
        // Mon 9 h, Tue 8 h, Thu 2 h before Saturday.
        Assert.Equal((22800, 32400), (progress.AvgWorktime, progress.LongestAtWork));
        // The averages cover Monday to Thursday, the worked days before the 8th: (9 + 8 + 2) h / 3
        // = 22800 s, and the longest day is Monday's 9 h = 32400 s.
        Assert.Equal((Day(3).ToDateTime(TimeOnly.MinValue), Day(6).ToDateTime(TimeOnly.MinValue)), (progress.AvgFromDate, progress.AvgToDate));
        // Start times include Saturday itself: 8:00, 9:00, 10:00 and 10:00.
        Assert.Equal(new[] { 28800, 32400, 36000, 36000 }, progress.StartTimes.Select(a => a.StartTime));
        // Monday's away time is the inactive 12–13 hour, and its tagged active time is the 3 h of
        // tags.
        Assert.Equal(3600, (long)summaries.Single(a => a.Date == Day(3)).AwayTime);
        Assert.Equal(10800, (long)summaries.Single(a => a.Date == Day(3)).TaggedActiveTime);
    }

    [Fact]
    public async Task WorkSettingsClipLeavesToTheRangeAndExpectNoTimeWhenExpectedHoursAreOff()
    {
        var (ann, bob) = await SeedAsync();
        var reader = _fixture.Services.GetInstance<WorkSettingsParametersReader>();
        // Queries 4 to 6 March for both users.
        var query = new WorkSettingsParametersQuery(new[] { ann, bob }, Day(4), Day(6));

        var settings = WorkSettings.CreateByUserId(await reader.GetByUserAsync(query));
        // Ann's leave runs to the 7th but is clipped to the 5th and 6th inside the range.
        Assert.Equal(new[] { Day(5), Day(6) }, settings[ann].Leaves.Keys.Order());
        Assert.Equal("Vacation", settings[ann].Leaves[Day(5)].Name);
        Assert.Empty(settings[bob].Leaves);
        Assert.Equal(new[] { Day(6) }, settings[bob].WorkFreeDays);
        // With expected work hours not enabled, Bob's expected time per work day is 0.
        Assert.Equal(0, (long)settings[bob].ExpectedWorkDayWorkTime);

        await SetAsync("workTime.expectedWorkHours", new { enabled = true, hours = 7.5 });
        try
        {
            // Enabling 7.5 expected hours gives 7.5 × 3600 = 27000 s.
            Assert.Equal(27000, (long)WorkSettings.CreateByUserId(await reader.GetByUserAsync(query))[bob].ExpectedWorkDayWorkTime);
        }
        finally
        {
            await SetAsync("workTime.expectedWorkHours", null);
        }
    }

    [Fact]
    public void WorkTimelineCountsActiveTimeBySourceAndTags()
    {
        // Computer usage: 8–9 active, 9–10 inactive and 10–11 with no active flag, in a timeline
        // from 8:00 to 11:00.
        var computerUsage = new ActivityTimeTimeline(1, "pc", ChangeLogSchemas.ComputerUsage.Type.Name, A(3, "08:00", "09:00").StartTime, A(3, "10:00", "11:00").EndTime,
            new[] { A(3, "08:00", "09:00"), A(3, "09:00", "10:00", isActive: false), A(3, "10:00", "11:00", isActive: null) });
        var tags = new ActivityTimeTimeline(1, "pc", ChangeLogSchemas.Tag.Type.Name, A(3, "02:00", "04:00").StartTime, A(3, "02:00", "04:00").EndTime,
            new[] { A(3, "08:00", "09:00", "Meeting daily"), A(3, "08:30", "10:00", "Project X") });
        // Maps the active intervals of a work timeline to their lengths in minutes. The timeline
        // is built with a 4 h day start shift and with "meet" as the only listed tag.
        int[] Active(ActivityTimeTimeline timeline, ActiveTimeSource source, ActiveTagsType type = ActiveTagsType.AllTags)
            => WorkTimeline.Create(timeline, 4, new ServerActiveTimeSettings(source, type, new[] { "meet" }))
                .Times.ActiveTimes.Select(a => (int)(a.End.Value - a.Start.Value).TotalMinutes).ToArray();

        // The active hour and the hour with no flag count, but the inactive one doesn't. Tag as
        // the source ignores computer usage entirely.
        Assert.Equal(new[] { 60, 60 }, Active(computerUsage, ActiveTimeSource.ComputerUsageDetailed));
        Assert.Empty(Active(computerUsage, ActiveTimeSource.Tag));
        // The overlapping tags, Meeting daily 8–9 and Project X 8:30–10, merge into one 8–10
        // interval; a computer usage source ignores tags.
        Assert.Equal(new[] { 120 }, Active(tags, ActiveTimeSource.Both));
        Assert.Empty(Active(tags, ActiveTimeSource.ComputerUsageDetailed));
        // Keeping only the tag matching "meet" leaves 8–9 (60 min); keeping all except it leaves
        // Project X, 8:30–10 (90 min).
        Assert.Equal(new[] { 60 }, Active(tags, ActiveTimeSource.Tag, ActiveTagsType.OnlyFollowing));
        Assert.Equal(new[] { 90 }, Active(tags, ActiveTimeSource.Tag, ActiveTagsType.AllExceptFollowing));
        // Tagged times take every tag; with a 4 h day start shift 2:00 belongs to the day before.
        var timeline = WorkTimeline.Create(tags, 4, new ServerActiveTimeSettings(ActiveTimeSource.ComputerUsageDetailed, ActiveTagsType.AllTags, new string[0]));
        // The two overlapping tags give a single tagged time.
        Assert.Single(timeline.Times.TaggedTimes);
        Assert.Equal(Day(2), timeline.Times.FirstActivityStartDate);
    }

    [Fact]
    public void DayWorkSummaryCountsAnIntervalEndingAtItsStartAsAWholeDay()
    {
        // Builds an interval between two times of day, given in seconds since midnight.
        Interval<TimeOnlySeconds> I(int from, int to) => Interval.Create(new TimeOnlySeconds(from), new TimeOnlySeconds(to));

        // An interval whose end equals its start, here 08:00–08:00, counts as all 86400 s of
        // active and work time with no away time. With no tag intervals, the tagged time is null.
        var wholeDay = DayWorkSummary.Create(Day(3), false, null, true, 28800.Seconds(), new[] { I(28800, 28800) }, null);
        Assert.Equal((86400, 86400, 0), ((long)wholeDay.ActiveTime, (long)wholeDay.WorkTime, (long)wholeDay.AwayTime));
        Assert.Null(wholeDay.TaggedActiveTime);

        // Active 8:00–9:30 (5400 s) and 10:00–10:30 (1800 s) give 7200 s. Work time spans
        // 8:00–10:30 (9000 s), and the 1800 s gap is away time. The tag 30000–36600 overlaps
        // active time for 4200 + 600 = 4800 s.
        var split = DayWorkSummary.Create(Day(3), false, null, true, 28800.Seconds(), new[] { I(28800, 34200), I(36000, 37800) }, new[] { I(30000, 36600) });
        Assert.Equal((7200, 9000, 1800, 4800), ((long)split.ActiveTime, (long)split.WorkTime, (long)split.AwayTime, (long)split.TaggedActiveTime));
        // Saturday 8 March with no intervals has an expected work time of 0.
        Assert.Equal(0, (long)DayWorkSummary.Create(Day(8), false, null, true, 28800.Seconds(), new Interval<TimeOnlySeconds>[0], null).ExpectedWorkTime);
    }
}
