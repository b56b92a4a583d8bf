/*
 * Holds whether screenshots are enabled, an optional start date and an optional limit.
 */
using System;

internal record ScreenshotSettings(bool Enabled, DateOnly? StartDate, int? Limit);
