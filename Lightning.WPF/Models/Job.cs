/*
 * A job record tying a workflow, a creation time, a user string and free-form metadata text.
 */
using System;

namespace Lightning.WPF.Models;
public class Job
{
    public int Id { get; set; }
    public int WorkflowId { get; set; }
    public DateTime CreateDateTime { get; set; }
    public string UserGuid { get; set; }
    public string Metadata { get; set; }
}
