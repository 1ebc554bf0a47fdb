using System.Text.Json;

namespace CaldeTo.Core.Transfers
{
    /// <summary>
    /// Lifecycle of a transfer; Done (also named Completed), Failed and Cancelled end it. A new
    /// transfer starts Queued.
    /// </summary>
    public enum TransferState
    {
        Queued,
        Running,
        Done,
        Completed = Done,
        Failed,
        Cancelled
    }
}
