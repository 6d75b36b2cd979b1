/*
 * Contract for asynchronously sending a typed telemetry message, tagged with activity event,
 * definition and job ids, to an API server.
 */
using Lightning.WPF.Enums;
using Lightning.WPF.Models;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces;

public interface ITelemetryService
{
    Task LogMessageAsync(string message, TelemetryType telemetryType, int activityEventId, int activityDefinitionId, int jobId, string lightningAPIServerURL);
}
