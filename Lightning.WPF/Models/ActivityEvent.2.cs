/*
 * A plain data holder with settable properties and no behavior. It ties one event to a job, to a
 * parent event and to an activity definition and its type, and carries a success flag, free-text
 * metadata, item progress counters, a timestamp and a replay number.
 */
using Lightning.WPF.Enums;

namespace Lightning.WPF.Models
{
    public class ActivityEvent
    {
        public int Id { get; set; }
        public int ParentActivityEventId { get; set; }
        public int JobId { get; set; }
        public int ActivityDefinitionId { get; set; }
        public int ActivityDefinitionTypeId { get; set; }
        public ActivityEventType ActivityEventTypeId { get; set; }
        public bool IsSuccessful { get; set; }
        public string? ActivityMetadata { get; set; }
        public int TotalItemCount { get; set; }
        public int CurrentItemIndex { get; set; }
        public DateTime EventDateTime { get; set; }
        public int ReplayId { get; set; }
    }
}
