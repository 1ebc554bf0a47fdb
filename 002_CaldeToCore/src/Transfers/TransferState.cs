using System.Text.Json;

namespace CaldeTo.Core.Transfers
{
    /// <summary>
    /// Lifecycle of a transfer; Done, Failed and Cancelled end it.
    /// </summary>
    public enum TransferState
    {
        Waiting,
        Running,
        Done,
        Failed,
        Cancelled
    }
}
