/*
 * Defines the four labels a compared punch record can receive.
 */
namespace AttendanceManager.Models
{
    public enum SyncState
    {
        Mismatch,
        DeviceOnly,     // Only in device
        SoftwareOnly,   // Only in software
        Synced          // Fully identical
    }
}
