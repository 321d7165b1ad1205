/*
 * Holds a work shift: start and end times as strings, late tolerance and overtime thresholds in
 * minutes, and up to two weekly off days. ToString gives "code - name (start-end)" for lists.
 */
namespace AttendanceManager.Models
{
    public class Shift
    {
        public int    Id                   { get; set; }
        public string ShiftCode            { get; set; }
        public string ShiftName            { get; set; }
        public string StartTime            { get; set; }
        public string EndTime              { get; set; }
        public int    LateToleranceMinutes { get; set; }
        public int    OTAfterMinutes       { get; set; }
        public string FirstWeeklyOff        { get; set; }
        public string SecondWeeklyOff       { get; set; }
        public override string ToString()  => $"{ShiftCode} - {ShiftName} ({StartTime}-{EndTime})";
    }
}
