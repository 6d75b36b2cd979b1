/*
 * Internal telemetry record linking an activity event and definition to a job, with a message and
 * a type.
 */
using Lightning.WPF.Enums;

namespace Lightning.WPF.Models;

class Telemetry
{
    public int ActivityEventId { get; set; }
    public int ActivityDefinitionId { get; set; }
    public int JobId { get; set; }
    public string Message { get; set; }
    public TelemetryType TelemetryTypeId { get; set; }
}
