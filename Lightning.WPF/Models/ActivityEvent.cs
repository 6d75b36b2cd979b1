/*
 * Holds one activity event record: ids tying it to a parent event, job and activity definition, a
 * typed event kind, a success flag, metadata text, item progress counters, timestamp and replay
 * id.
 */
using System;
using Lightning.WPF.Enums;
namespace Lightning.WPF.Models;
public class ActivityEvent {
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
