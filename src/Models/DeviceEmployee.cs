/*
 * Holds one user record read from a terminal, along with the source device's id, number and name.
 * When they are not set, the credential fields default to empty, Privilege to 0 and IsActive to 1.
 */
namespace AttendanceManager.Models
{
    public class DeviceEmployee
    {
        public int    Id            { get; set; }
        public int    DeviceId      { get; set; }
        public int    MachineNumber { get; set; }
        public string DeviceName    { get; set; }
        public string BiometricId   { get; set; }
        public string EmployeeName  { get; set; }
        public string PulledAt      { get; set; }

        public string CredTypes     { get; set; } = "";
        public int    Privilege     { get; set; } = 0;
        public int    IsActive      { get; set; } = 1;
        public string CardNo        { get; set; } = "";
        public string Password      { get; set; } = "";
    }
}
