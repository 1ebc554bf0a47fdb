/*
 * Five keep reasons with implicit values, from Resolution as 0 to Oldest as 4.
 */
using Microsoft.Data.Sqlite;

namespace CaldeTo.Core.Search
{
    public enum KeepReason
    {
        Resolution,
        Sharpness,
        LessCompressed,
        CameraData,
        Oldest
    }
}
