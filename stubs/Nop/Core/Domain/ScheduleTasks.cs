// Stand-in for nopCommerce's Nop.Core.Domain.ScheduleTasks, written from the plug-in's calls.
namespace Nop.Core.Domain.ScheduleTasks;

/// <summary>A task the host runs every Seconds: the plug-in sets the first six, the runner the last three.</summary>
public partial class ScheduleTask : BaseEntity
{
    public string Name { get; set; }
    public int Seconds { get; set; }
    public string Type { get; set; }
    public DateTime? LastEnabledUtc { get; set; }
    public bool Enabled { get; set; }
    public bool StopOnError { get; set; }
    public DateTime? LastStartUtc { get; set; }
    public DateTime? LastEndUtc { get; set; }
    public DateTime? LastSuccessUtc { get; set; }
}
