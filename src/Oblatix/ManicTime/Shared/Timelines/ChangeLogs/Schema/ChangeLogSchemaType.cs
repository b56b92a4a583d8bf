/*
 * A schema type given by its name, such as ManicTime/ComputerUsage.
 */
namespace Oblatix.ManicTime.Shared.Timelines.ChangeLogs.Schema;

public record ChangeLogSchemaType(string Name);
