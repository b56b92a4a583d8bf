/*
 * Captures a running stopwatch's tags and the whole seconds elapsed since it started.
 */
using System;
using Oblatix.ManicTime.Server.Resources;

namespace Oblatix.ManicTime.Server.Controllers.WebSite.Reports.Analytics.Today;

public class StopwatchViewModel
{
    public string Tags { get; private set; }

    public int Duration { get; private set; }

    public StopwatchViewModel(StopwatchStateResource stopwatchStateResource)
    {
        Tags = stopwatchStateResource.Tags;
        // The cast truncates fractions, so 90.7 elapsed seconds becomes 90.
        Duration = (int)(DateTime.Now - stopwatchStateResource.StartTime).TotalSeconds;
    }
}
