/*
 * A work-free day on one date, with an optional name.
 */
namespace Oblatix.ManicTime.Server.WorkFreeDays;

public record WorkFreeDay(DateOnly Date, string? Name);
