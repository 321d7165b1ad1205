/*
 * Stands in for the terminals' SDK, which in the shipped product is the maker's Windows DLL, by
 * simulating each terminal in a text file, so the program runs and can be tried without hardware.
 * Only the calls the program makes are here, with the signatures its callers bind to. A connect
 * opens <ip>_<port>.txt (TCP) or COM<port>.txt (serial and USB) in the folder named by the
 * SBXPC_TERMINALS variable, else in "terminals" beside the executable, and keeps it under the
 * caller's machine number. A line starting with # is a comment; the other lines are:
 *   serial <text> | product <text> | uniqueid <text> | password <n> | clock-offset <seconds>
 *   info <id> <value>                             a GetDeviceInfo value
 *   user <enroll> <privilege> <enable> <name...>  one user
 *   enroll <enroll> <backup> <value> [<hex>]      one credential: backup 0-9 fingerprint (hex of
 *                                                 the 1,416-byte template), 10/15 encoded
 *                                                 password and 11 card number in value, 14 none
 *   glog <enroll> <verifyMode> <yyyy-MM-dd HH:mm:ss>  one punch
 * Every write rewrites the file at once, keeping only its leading comments. Every call on a
 * machine number that is not connected returns false with its outs at 0, "" or empty. One lock
 * guards all state, as calls come from the UI thread and from worker tasks at once.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;

namespace sbxpc
{
    public static class SBXPCDLL
    {
        /// <summary>A fingerprint template: 354 ints.</summary>
        private const int TemplateBytes = 1416;
        private const string TimeFormat = "yyyy-MM-dd HH:mm:ss";
        // GetLastError codes.
        private const int ErrNone = 0, ErrNoTerminal = 1, ErrPassword = 2, ErrNotConnected = 3, ErrNoData = 4;

        private class Credential { public int Backup, Value; public byte[]? Data; }
        private class User { public int Enroll, Privilege, Enable; public string Name = ""; public List<Credential> Creds = new(); }
        private class Punch { public int Enroll, VerifyMode; public DateTime Time; }

        private class Terminal
        {
            public string Path = "";
            public List<string> Header = new();
            public string Serial = "", Product = "", UniqueId = "";
            public int? Password;
            public int ClockOffset;
            public SortedDictionary<int, uint> Info = new();
            public List<User> Users = new();
            public List<Punch> Logs = new();
        }

        /// <summary>A terminal as seen through one machine number, with its two read cursors.</summary>
        private class Connection
        {
            public Terminal T = null!;
            public List<(int Enroll, int Backup, int Privilege, int Enable)> UserRows = new();
            public int UserPos;
            public List<Punch> LogRows = new();
            public int LogPos;
        }

        private static readonly object Gate = new();
        private static readonly Dictionary<int, Connection> Connections = new();
        private static readonly Dictionary<int, int> LastError = new();

        /// <summary>Selects the real DLL's .NET calling mode; nothing to do here.</summary>
        public static void DotNET() { }

        /// <summary>Connects to the terminal file "ip_port.txt"; a password line in it must match.</summary>
        public static bool ConnectTcpip(int machineNumber, string ip, int port, int password)
            => Connect(machineNumber, $"{ip}_{port}.txt", password);

        /// <summary>Connects to the terminal file "COMn.txt" for port n (USB comes as port 0).</summary>
        public static bool ConnectSerial(int machineNumber, int comPort, int baudrate)
            => Connect(machineNumber, $"COM{comPort}.txt", null);

        public static void Disconnect(int machineNumber)
        {
            lock (Gate) Connections.Remove(machineNumber);
        }

        /// <summary>Answers true while connected; the simulated terminal has no lock state.</summary>
        public static bool EnableDevice(int machineNumber, int enable)
        {
            lock (Gate) return Find(machineNumber) != null;
        }

        /// <summary>1 managers, 2 users, 3 fingerprints, 4 passwords, 6 punch logs, 7 cards, other ids 0.</summary>
        public static bool GetDeviceStatus(int machineNumber, int id, out uint value)
        {
            value = 0;
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                var creds = c.T.Users.SelectMany(u => u.Creds).ToList();
                value = (uint)(id switch
                {
                    1 => c.T.Users.Count(u => u.Privilege > 0),
                    2 => c.T.Users.Count,
                    3 => creds.Count(k => k.Backup >= 0 && k.Backup <= 9),
                    4 => creds.Count(k => k.Backup == 10 || k.Backup == 15),
                    6 => c.T.Logs.Count,
                    7 => creds.Count(k => k.Backup == 11),
                    _ => 0
                });
                return true;
            }
        }

        /// <summary>2 is the machine number; other ids come from info lines, else 0.</summary>
        public static bool GetDeviceInfo(int machineNumber, int id, out uint value)
        {
            value = 0;
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                if (id == 2) value = (uint)machineNumber;
                else c.T.Info.TryGetValue(id, out value);
                return true;
            }
        }

        /// <summary>The PC's clock plus the clock offset; dayOfWeek is 1-7 for Sunday-Saturday.</summary>
        public static bool GetDeviceTime(int machineNumber, out int year, out int month, out int day,
            out int hour, out int minute, out int second, out int dayOfWeek)
        {
            year = month = day = hour = minute = second = dayOfWeek = 0;
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                var t = DateTime.Now.AddSeconds(c.T.ClockOffset);
                (year, month, day, hour, minute, second) = (t.Year, t.Month, t.Day, t.Hour, t.Minute, t.Second);
                dayOfWeek = (int)t.DayOfWeek + 1;
                return true;
            }
        }

        /// <summary>Sets the terminal's clock to the PC's, i.e. the offset to 0.</summary>
        public static bool SetDeviceTime(int machineNumber)
        {
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                c.T.ClockOffset = 0;
                Save(c.T);
                return true;
            }
        }

        public static bool GetSerialNumber(int machineNumber, out string serial) => GetText(machineNumber, t => t.Serial, out serial);
        public static bool GetProductCode(int machineNumber, out string product) => GetText(machineNumber, t => t.Product, out product);
        public static bool GetDeviceUniqueID(int machineNumber, out string uniqueId) => GetText(machineNumber, t => t.UniqueId, out uniqueId);

        /// <summary>Takes a list of one row per credential of every user, for GetAllUserID.</summary>
        public static bool ReadAllUserID(int machineNumber)
        {
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                c.UserRows = c.T.Users.SelectMany(u => u.Creds.Select(k => (u.Enroll, k.Backup, u.Privilege, u.Enable))).ToList();
                c.UserPos = 0;
                return true;
            }
        }

        /// <summary>Hands out the next row of ReadAllUserID's list; false past the end.</summary>
        public static bool GetAllUserID(int machineNumber, out int enrollNumber, out int eMachineNumber,
            out int backupNumber, out int privilege, out int enable)
        {
            enrollNumber = eMachineNumber = backupNumber = privilege = enable = 0;
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                if (c.UserPos >= c.UserRows.Count) return Fail(machineNumber, ErrNoData);
                (enrollNumber, backupNumber, privilege, enable) = c.UserRows[c.UserPos++];
                eMachineNumber = machineNumber;
                return true;
            }
        }

        public static bool GetUserName1(int machineNumber, int enrollNumber, out string name)
        {
            name = "";
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                var u = c.T.Users.FirstOrDefault(x => x.Enroll == enrollNumber);
                if (u == null) return Fail(machineNumber, ErrNoData);
                name = u.Name;
                return true;
            }
        }

        /// <summary>Names an existing user; false for an enroll number the terminal doesn't hold.</summary>
        public static bool SetUserName1(int machineNumber, int enrollNumber, string name)
        {
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                var u = c.T.Users.FirstOrDefault(x => x.Enroll == enrollNumber);
                if (u == null) return Fail(machineNumber, ErrNoData);
                u.Name = name ?? "";
                Save(c.T);
                return true;
            }
        }

        /// <summary>
        /// Reads one credential: the user's privilege, the credential's value in password, and for a
        /// fingerprint (backup 0-9) the 1,416-byte template into data unless data is IntPtr.Zero.
        /// </summary>
        public static bool GetEnrollData1(int machineNumber, int enrollNumber, int backupNumber,
            out int privilege, IntPtr data, out int password)
        {
            privilege = password = 0;
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                var u = c.T.Users.FirstOrDefault(x => x.Enroll == enrollNumber);
                var k = u?.Creds.FirstOrDefault(x => x.Backup == backupNumber);
                if (u == null || k == null) return Fail(machineNumber, ErrNoData);
                privilege = u.Privilege;
                password = k.Value;
                if (IsFingerprint(backupNumber) && data != IntPtr.Zero)
                    Marshal.Copy(k.Data ?? new byte[TemplateBytes], 0, data, TemplateBytes);
                return true;
            }
        }

        /// <summary>
        /// Stores one credential, creating the user (with this privilege, enabled) when new. A
        /// fingerprint's template is copied from data unless data is IntPtr.Zero.
        /// </summary>
        public static bool SetEnrollData1(int machineNumber, int enrollNumber, int backupNumber,
            int privilege, IntPtr data, int password)
        {
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                var u = UserFor(c.T, enrollNumber, privilege);
                var k = u.Creds.FirstOrDefault(x => x.Backup == backupNumber);
                if (k == null) u.Creds.Add(k = new Credential { Backup = backupNumber });
                k.Value = password;
                if (IsFingerprint(backupNumber) && data != IntPtr.Zero)
                {
                    k.Data = new byte[TemplateBytes];
                    Marshal.Copy(data, k.Data, 0, TemplateBytes);
                }
                Save(c.T);
                return true;
            }
        }

        /// <summary>Removes one credential; a user left with none is removed too.</summary>
        public static bool DeleteEnrollData(int machineNumber, int enrollNumber, int eMachineNumber, int backupNumber)
        {
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                var u = c.T.Users.FirstOrDefault(x => x.Enroll == enrollNumber);
                var k = u?.Creds.FirstOrDefault(x => x.Backup == backupNumber);
                if (u == null || k == null) return Fail(machineNumber, ErrNoData);
                u.Creds.Remove(k);
                if (u.Creds.Count == 0) c.T.Users.Remove(u);
                Save(c.T);
                return true;
            }
        }

        /// <summary>
        /// The code of the last call on this machine number (0 after a success), also after a
        /// failed connect; false only for a machine number no call has used.
        /// </summary>
        public static bool GetLastError(int machineNumber, out int code)
        {
            lock (Gate) return LastError.TryGetValue(machineNumber, out code);
        }

        /// <summary>Takes a list of the terminal's punches, for GetAllGLogData.</summary>
        public static bool ReadAllGLogData(int machineNumber)
        {
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                c.LogRows = c.T.Logs.ToList();
                c.LogPos = 0;
                return true;
            }
        }

        /// <summary>Hands out the next punch of ReadAllGLogData's list, date in parts; false past the end.</summary>
        public static bool GetAllGLogData(int machineNumber, out int tMachineNumber, out int enrollNumber,
            out int eMachineNumber, out int verifyMode, out int year, out int month, out int day,
            out int hour, out int minute, out int second)
        {
            tMachineNumber = enrollNumber = eMachineNumber = verifyMode = year = month = day = hour = minute = second = 0;
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                if (c.LogPos >= c.LogRows.Count) return Fail(machineNumber, ErrNoData);
                var p = c.LogRows[c.LogPos++];
                tMachineNumber = eMachineNumber = machineNumber;
                (enrollNumber, verifyMode) = (p.Enroll, p.VerifyMode);
                (year, month, day, hour, minute, second) = (p.Time.Year, p.Time.Month, p.Time.Day, p.Time.Hour, p.Time.Minute, p.Time.Second);
                return true;
            }
        }

        // ── Helpers (called with the lock held) ────────────────────────────────────────────────

        private static bool Connect(int machineNumber, string fileName, int? password)
        {
            lock (Gate)
            {
                Connections.Remove(machineNumber);
                string dir = Environment.GetEnvironmentVariable("SBXPC_TERMINALS");
                if (string.IsNullOrEmpty(dir)) dir = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "terminals");
                string path = Path.GetFullPath(Path.Combine(dir, fileName));
                if (!File.Exists(path)) return Fail(machineNumber, ErrNoTerminal);
                // Two machine numbers on one file share its state, so neither overwrites the other.
                var t = Connections.Values.Select(x => x.T).FirstOrDefault(x => x.Path == path) ?? Load(path);
                if (password != null && t.Password != null && t.Password != password) return Fail(machineNumber, ErrPassword);
                Connections[machineNumber] = new Connection { T = t };
                LastError[machineNumber] = ErrNone;
                return true;
            }
        }

        /// <summary>The machine number's connection, or null; records the call's error code.</summary>
        private static Connection? Find(int machineNumber)
        {
            Connections.TryGetValue(machineNumber, out var c);
            LastError[machineNumber] = c == null ? ErrNotConnected : ErrNone;
            return c;
        }

        private static bool Fail(int machineNumber, int code)
        {
            LastError[machineNumber] = code;
            return false;
        }

        private static bool GetText(int machineNumber, Func<Terminal, string> field, out string text)
        {
            text = "";
            lock (Gate)
            {
                var c = Find(machineNumber);
                if (c == null) return false;
                text = field(c.T);
                return true;
            }
        }

        private static bool IsFingerprint(int backupNumber) => backupNumber >= 0 && backupNumber <= 9;

        private static User UserFor(Terminal t, int enroll, int privilege)
        {
            var u = t.Users.FirstOrDefault(x => x.Enroll == enroll);
            if (u == null) t.Users.Add(u = new User { Enroll = enroll, Privilege = privilege, Enable = 1 });
            return u;
        }

        private static Terminal Load(string path)
        {
            var t = new Terminal { Path = path };
            bool inHeader = true;
            foreach (string raw in File.ReadAllLines(path))
            {
                string line = raw.Trim();
                if (line.Length == 0 || line[0] == '#')
                {
                    if (inHeader) t.Header.Add(raw);
                    continue;
                }
                inHeader = false;
                int sp = line.IndexOfAny(new[] { ' ', '\t' });
                string key = sp < 0 ? line : line.Substring(0, sp);
                string rest = sp < 0 ? "" : line.Substring(sp + 1).Trim();
                string[] a = rest.Split(new[] { ' ', '\t' }, key == "user" ? 4 : key == "glog" ? 3 : 5, StringSplitOptions.RemoveEmptyEntries);
                switch (key)
                {
                    case "serial": t.Serial = rest; break;
                    case "product": t.Product = rest; break;
                    case "uniqueid": t.UniqueId = rest; break;
                    case "password": t.Password = int.Parse(rest); break;
                    case "clock-offset": t.ClockOffset = int.Parse(rest); break;
                    case "info": t.Info[int.Parse(a[0])] = uint.Parse(a[1]); break;
                    case "user":
                        var u = UserFor(t, int.Parse(a[0]), int.Parse(a[1]));
                        u.Privilege = int.Parse(a[1]);
                        u.Enable = int.Parse(a[2]);
                        u.Name = a.Length > 3 ? a[3].Trim() : "";
                        break;
                    case "enroll":
                        var k = new Credential { Backup = int.Parse(a[1]), Value = int.Parse(a[2]) };
                        if (a.Length > 3)
                        {
                            k.Data = new byte[TemplateBytes];
                            for (int i = 0; i < Math.Min(a[3].Length / 2, TemplateBytes); i++)
                                k.Data[i] = Convert.ToByte(a[3].Substring(2 * i, 2), 16);
                        }
                        UserFor(t, int.Parse(a[0]), 0).Creds.Add(k);
                        break;
                    case "glog":
                        t.Logs.Add(new Punch
                        {
                            Enroll = int.Parse(a[0]),
                            VerifyMode = int.Parse(a[1]),
                            Time = DateTime.ParseExact(a[2].Trim(), TimeFormat, CultureInfo.InvariantCulture)
                        });
                        break;
                }
            }
            return t;
        }

        private static void Save(Terminal t)
        {
            var sb = new StringBuilder();
            foreach (string h in t.Header) sb.AppendLine(h);
            sb.AppendLine($"serial {t.Serial}");
            sb.AppendLine($"product {t.Product}");
            if (t.UniqueId.Length > 0) sb.AppendLine($"uniqueid {t.UniqueId}");
            if (t.Password != null) sb.AppendLine($"password {t.Password}");
            sb.AppendLine($"clock-offset {t.ClockOffset}");
            foreach (var kv in t.Info) sb.AppendLine($"info {kv.Key} {kv.Value}");
            foreach (var u in t.Users)
            {
                sb.AppendLine($"user {u.Enroll} {u.Privilege} {u.Enable} {u.Name}".TrimEnd());
                foreach (var k in u.Creds)
                    sb.AppendLine($"enroll {u.Enroll} {k.Backup} {k.Value}" +
                        (k.Data == null ? "" : " " + BitConverter.ToString(k.Data).Replace("-", "")));
            }
            foreach (var p in t.Logs)
                sb.AppendLine($"glog {p.Enroll} {p.VerifyMode} {p.Time.ToString(TimeFormat, CultureInfo.InvariantCulture)}");
            File.WriteAllText(t.Path, sb.ToString());
        }
    }
}
