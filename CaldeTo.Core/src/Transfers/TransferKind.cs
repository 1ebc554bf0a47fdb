/*
 * Two transfer directions, Upload as 0 and Download as 1.
 */
namespace CaldeTo.Core.Transfers
{
    public enum TransferKind
    {
        Upload,
        Download,
    }
}
