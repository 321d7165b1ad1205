/*
 * Pairs a software employee with a terminal user for one BiometricId, with a SyncState saying
 * which side exists or whether they differ. Either side may be null, and the display properties
 * then show "—".
 */
namespace AttendanceManager.Models
{
    public class SyncRecord
    {
        public SyncState     State             { get; set; }
        public string        BiometricId       { get; set; }
        public Employee      SoftwareEmployee  { get; set; }
        public DeviceEmployee DeviceEmployee   { get; set; }

        // For UI display
        public string SoftwareName  => SoftwareEmployee?.EmployeeName ?? "—";
        public string SoftwareEmpCode => SoftwareEmployee?.EmpCode    ?? "—";
        public string DeviceName    => DeviceEmployee?.EmployeeName   ?? "—";
        public string DeviceSource  => DeviceEmployee?.DeviceName     ?? "—";
        public string DevicePulledAt => DeviceEmployee?.PulledAt      ?? "—";
        /// <summary>
        /// Unlike the derived labels, this is settable and stays "—" until filled in.
        /// </summary>
        public string EnrolledOnDevices { get; set; } = "—";
        /// <summary>
        /// Any state outside the four listed shows as "Unknown".
        /// </summary>
        public string StateLabel    => State switch
        {
            SyncState.Synced       => "Synced",
            SyncState.SoftwareOnly => "Software Only",
            SyncState.DeviceOnly   => "Device Only",
            SyncState.Mismatch     => "Mismatch",
            _                      => "Unknown"
        };
    }
}
