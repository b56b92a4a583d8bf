/*
 * A timeline schema wrapping its type; the reports match schemas by type name.
 */
namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public record ChangeLogSchema(ChangeLogSchemaType Type);
