/*
 * Four telemetry levels, numbered implicitly from zero in declaration order.
 */
namespace Lightning.WPF.Enums;

public enum TelemetryType
{
    Debug,
    Info,
    Warning,
    Error
}
