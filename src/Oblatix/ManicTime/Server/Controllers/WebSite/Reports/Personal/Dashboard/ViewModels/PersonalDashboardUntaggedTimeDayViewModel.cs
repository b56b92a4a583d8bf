/*
 * Holds one day's active and tagged active time, with flags for work-free days and weekends.
 */
using System;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Personal.Dashboard.ViewModels;

public record PersonalDashboardUntaggedTimeDayViewModel(
    DateTime Date,
    int ActiveTime,
    int TaggedActiveTime,
    bool IsWorkFreeDay,
    bool IsWeekend
);
