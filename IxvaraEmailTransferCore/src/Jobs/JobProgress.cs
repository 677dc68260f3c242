/*
 * Defines a job's lifecycle states and the mutable counters that report progress, both overall and
 * for the folder in progress.
 */
namespace Ixvara.EmailTransfer.Core.Jobs;

public enum JobRunState
{
    NotStarted,
    Running,
    Completed,
    Cancelled,
    Failed
}

public sealed class JobProgressSnapshot
{
    public int TotalMessages { get; set; }
    public int TotalTransferred { get; set; }
    public string CurrentFolder { get; set; } = "";
    public int CurrentFolderTotal { get; set; }
    public int CurrentFolderTransferred { get; set; }
}
