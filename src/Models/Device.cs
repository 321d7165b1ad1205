/*
 * Holds one attendance terminal's connection settings: network address and port, serial port and
 * baud rate, password and machine number. ToString gives a list label of name, connection type in
 * brackets, then "#" and machine number.
 */
namespace AttendanceManager.Models
{
    public class Device
    {
        public int    Id             { get; set; }
        public string DeviceName     { get; set; }
        public string ConnectionType { get; set; }
        public string IPAddress      { get; set; }
        public int    Port           { get; set; }
        public int    Password       { get; set; }
        public int    ComPort        { get; set; }
        public int    Baudrate       { get; set; }
        public int    MachineNumber  { get; set; }
        public bool   IsConnected    { get; set; }
        public override string ToString() => $"{DeviceName} [{ConnectionType}] #{MachineNumber}";
    }
}
