/*
 * Holds one punch log entry with the employee and the terminal it came from. VerifyModeText turns
 * the numeric verify mode into a label, with several codes per label; any unlisted code shows as
 * "Other (n)", e.g. "Other (5)".
 */
using System;

namespace AttendanceManager.Models
{
    public class AttendanceRecord
    {
        public int    Id                  { get; set; }
        public string EmpCode             { get; set; }
        public string EmployeeName        { get; set; }
        public DateTime PunchDateTime     { get; set; }
        public int    VerifyMode          { get; set; }
        public int    DeviceMachineNumber { get; set; }
        public string VerifyModeText => VerifyMode switch
        {
            407 or 444 => "Fingerprint",
            409 or 446 => "Card",
            42 or 408 or 1432 => "Password",
            _ => $"Other ({VerifyMode})"
        };
    }
}
