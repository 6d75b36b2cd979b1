/*
 * Contract for creating an activity event for a job on a given API server, with optional metadata.
 */
using Lightning.WPF.Enums;
using Lightning.WPF.Models;
using System.Threading.Tasks;

namespace Lightning.WPF.Interfaces;

public interface IActivityEventService
{
    Task<ActivityEvent> CreateActivityEvent(int jobId, ActivityEventType activityEventTypeId, string lightningAPIServerURL, string metaData = null);
}
