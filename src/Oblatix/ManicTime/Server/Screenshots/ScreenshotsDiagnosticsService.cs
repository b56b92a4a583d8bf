/*
 * Deletes one user's screenshot folder under the global data directory. The deletion runs
 * synchronously inside a profiler scope, and the method then returns a task that has already
 * completed.
 */
using Oblatix.ManicTime.Shared.AppSettings;
using Oblatix.ManicTime.Shared.Profiling;

namespace Oblatix.ManicTime.Server.Screenshots;

/// <summary>
/// The screenshots of each user are kept in Screenshots/&lt;user id&gt; in the data folder.
/// </summary>
public class ScreenshotsDiagnosticsService
{
    private readonly GlobalAppSettings _globalAppSettings;

    public ScreenshotsDiagnosticsService(GlobalAppSettings globalAppSettings)
    {
        _globalAppSettings = globalAppSettings;
    }

    public Task DeleteScreenshotsForUserAsync(string userId, CancellationToken cancellationToken)
    {
        using (Profiler.Task("ScreenshotsDiagnosticsService.DeleteScreenshotsForUserAsync"))
        {
            // The user id is a path segment, so for user 7 the folder is <data dir>/Screenshots/7.
            var folder = Path.Combine(_globalAppSettings.GetSnapshotForGlobalScope().DataDir(), "Screenshots", userId);
            if (Directory.Exists(folder))
            {
                // The recursive delete removes every file and subfolder. A missing folder is
                // skipped, so deleting twice does nothing.
                Directory.Delete(folder, true);
            }

            // The work is finished before this returns, so a caller that awaits it gets no real
            // asynchrony.
            return Task.CompletedTask;
        }
    }
}
