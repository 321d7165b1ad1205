/*
 * Keeps all of the tool's local data in one SQLite file and exposes every read and write as a
 * static method. Initialize must run first: it fixes the file path and builds or migrates the
 * schema. After that, each method opens its own short-lived connection, runs one statement or one
 * transaction, and closes it. Employees, shifts, devices and punches arrive through upserts keyed
 * on natural codes. Per-device snapshots, keyed by serial and biometric id, mirror what each
 * terminal holds. The sync methods join the office Employees table with those snapshots to
 * classify each person as matching, edited, office-only or device-only.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Data.Sqlite;
using AttendanceManager.Models;
using System.IO;

namespace AttendanceManager.Database
{
    /// <summary>
    /// Holds no connection or cache between calls; the only shared state is the file path.
    /// Concurrent callers each get their own connection and see one another's committed writes.
    /// </summary>
    public static class DbManager
    {
        /// <summary>
        /// Set only by Initialize, and every connection string is built from it, so no member can
        /// reach the database file until Initialize has run.
        /// </summary>
        private static string _dbPath;
        /// <summary>
        /// Rebuilt on each access, so it always reflects the current value of _dbPath.
        /// </summary>
        private static string ConnectionString => $"Data Source={_dbPath}";

        public static void Initialize()
        {
            // The path must be set before CreateTables, because CreateTables opens its connection
            // through ConnectionString.
            _dbPath = Path.Combine(AppDataDir, "attendance.db");
            CreateTables();
        }

        public static string AppDataDir
        {
            get
            {
                // The folder lives under the per-user local application data folder, so each
                // Windows user account gets a separate database file.
                var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Pellalix", "AttendanceManager");
                // Directory.CreateDirectory does nothing when the folder already exists, so every
                // read of this property also makes sure the folder is there before a caller writes
                // into it.
                Directory.CreateDirectory(dir);
                return dir;
            }
        }

        /// <summary>
        /// Runs on every start and is built to be repeatable. Each step uses IF NOT EXISTS or
        /// INSERT OR IGNORE, or checks the current columns before altering, so running it on an
        /// up-to-date file changes nothing. The steps share one connection with no transaction, so
        /// a failure partway through leaves the earlier steps applied.
        /// </summary>
        private static void CreateTables()
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();

            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    CREATE TABLE IF NOT EXISTS Devices (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DeviceName TEXT,
                        ConnectionType TEXT,
                        IPAddress TEXT,
                        Port INTEGER DEFAULT 5005,
                        Password INTEGER DEFAULT 0,
                        ComPort INTEGER DEFAULT 1,
                        Baudrate INTEGER DEFAULT 115200,
                        MachineNumber INTEGER DEFAULT 1
                    );
                    CREATE TABLE IF NOT EXISTS Employees (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        EmpCode TEXT NOT NULL UNIQUE,
                        EmployeeName TEXT,
                        FatherName TEXT,
                        CardNo TEXT,
                        Password TEXT DEFAULT '',
                        ProximityCardNo TEXT,
                        EmailID TEXT,
                        PhoneNo TEXT,
                        MobileNo TEXT,
                        Department TEXT,
                        Designation TEXT,
                        CompanyName TEXT,
                        OfficeTimePolicy TEXT,
                        DateOfBirth TEXT,
                        DateOfJoin TEXT,
                        ShiftCode TEXT,
                        WeeklyOff TEXT,
                        BiometricId TEXT,
                        FirstWeeklyOff TEXT DEFAULT 'Friday',
                        SecondWeeklyOff TEXT DEFAULT 'None',
                        ValidityStart TEXT,
                        ValidityEnd TEXT,
                        IsActive INTEGER DEFAULT 1
                    );
                    CREATE TABLE IF NOT EXISTS Shifts (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        ShiftCode TEXT NOT NULL UNIQUE,
                        ShiftName TEXT,
                        StartTime TEXT DEFAULT '09:00',
                        EndTime TEXT DEFAULT '18:00',
                        LateToleranceMinutes INTEGER DEFAULT 0,
                        OTAfterMinutes INTEGER DEFAULT 0,
                        FirstWeeklyOff TEXT DEFAULT 'Friday',
                        SecondWeeklyOff TEXT DEFAULT 'None'
                    );
                    CREATE TABLE IF NOT EXISTS AttendanceLogs (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        EmpCode TEXT,
                        PunchDateTime TEXT,
                        VerifyMode INTEGER,
                        DeviceMachineNumber INTEGER
                    );
                    CREATE TABLE IF NOT EXISTS Departments (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DeptName TEXT NOT NULL UNIQUE
                    );
                    CREATE TABLE IF NOT EXISTS Designations (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        DesigName TEXT NOT NULL UNIQUE
                    );
                    CREATE TABLE IF NOT EXISTS DeviceEmployees (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        SerialNumber TEXT NOT NULL DEFAULT '',
                        MachineNumber INTEGER NOT NULL DEFAULT 1,
                        DeviceName TEXT,
                        BiometricId TEXT NOT NULL,
                        EmployeeName TEXT,
                        IsActive INTEGER DEFAULT 1,
                        PulledAt TEXT,
                        CredTypes TEXT DEFAULT '',
                        Privilege INTEGER DEFAULT 0,
                        CardNo TEXT DEFAULT '',
                        Password TEXT DEFAULT '',
                        UNIQUE(SerialNumber, BiometricId)
                    );
                    CREATE TABLE IF NOT EXISTS EmployeeDeviceAccess (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        EmpCode TEXT NOT NULL,
                        MachineNumber INTEGER NOT NULL,
                        UNIQUE(EmpCode, MachineNumber)
                    );
                    CREATE TABLE IF NOT EXISTS DeviceSerials (
                        Serial TEXT PRIMARY KEY,
                        DeviceName TEXT,
                        MachineNumber INTEGER DEFAULT 1,
                        LastConnectedAt TEXT
                    );
                    CREATE TABLE IF NOT EXISTS AppSettings (
                        Key   TEXT PRIMARY KEY,
                        Value TEXT NOT NULL DEFAULT ''
                    );
                    ";
            cmd.ExecuteNonQuery();

            // Enforce uniqueness so re-pulls update instead of multiply
            var dedupCmd = conn.CreateCommand();
            // Combined with INSERT OR IGNORE in SaveAttendanceLogs, this makes a punch unique by
            // employee code, timestamp text and machine number. If an existing file already holds
            // duplicate triples, building the index fails and Initialize throws.
            dedupCmd.CommandText = @"
                    CREATE UNIQUE INDEX IF NOT EXISTS UX_AttendanceLogs
                    ON AttendanceLogs (EmpCode, PunchDateTime, DeviceMachineNumber)";
            dedupCmd.ExecuteNonQuery();

            var seedLookupsCmd = conn.CreateCommand();
            // Seeds the lookup tables from names employees already use; the UNIQUE name columns
            // plus OR IGNORE skip names already present. Because this runs on every start, a
            // department or designation removed through DeleteDepartment or DeleteDesignation
            // comes back at the next launch while any employee still carries it.
            seedLookupsCmd.CommandText = @"
                    INSERT OR IGNORE INTO Departments (DeptName) SELECT DISTINCT Department FROM Employees WHERE Department IS NOT NULL AND Department != '';
                    INSERT OR IGNORE INTO Designations (DesigName) SELECT DISTINCT Designation FROM Employees WHERE Designation IS NOT NULL AND Designation != '';";
            seedLookupsCmd.ExecuteNonQuery();

            // Migrate existing DB — add missing columns
            var colCmd = conn.CreateCommand();
            // CREATE TABLE IF NOT EXISTS cannot add columns, so the live column list is read here.
            // The set ignores case, matching how SQLite treats column names.
            colCmd.CommandText = "PRAGMA table_info(Employees)";
            var existingCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            using (var r = colCmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // The "name" field of each table_info row holds the column name.
                    existingCols.Add(r["name"].ToString());
                }
            }
            var migrateCmd = conn.CreateCommand();
            // Adds the column only when absent and then records it in existingCols, so a name
            // repeated in the calls below is issued once. The name and definition are spliced into
            // the SQL text because ALTER TABLE takes no parameters.
            void AddColIfMissing(string colName, string colDef)
            {
                if (!existingCols.Contains(colName))
                {
                    migrateCmd.CommandText = $"ALTER TABLE Employees ADD COLUMN {colName} {colDef}";
                    migrateCmd.ExecuteNonQuery();
                    existingCols.Add(colName);
                }
            }
            AddColIfMissing("MobileNo", "TEXT");
            AddColIfMissing("BiometricId", "TEXT");
            AddColIfMissing("FirstWeeklyOff", "TEXT DEFAULT 'Friday'");
            AddColIfMissing("SecondWeeklyOff", "TEXT DEFAULT 'None'");
            AddColIfMissing("ValidityStart", "TEXT");
            AddColIfMissing("ValidityEnd", "TEXT");
            AddColIfMissing("IsActive", "INTEGER DEFAULT 1");
            // These five columns appear in no CREATE statement above, so even a brand-new file
            // gets them only through this step. ReadEmployee reads them by name and would throw if
            // the step were skipped.
            AddColIfMissing("PrimaryDisplayText", "TEXT");
            AddColIfMissing("SecondaryDisplayText", "TEXT");
            AddColIfMissing("NID", "TEXT");
            AddColIfMissing("Description", "TEXT");
            AddColIfMissing("BranchName", "TEXT");
            AddColIfMissing("Password", "TEXT DEFAULT ''");

            // Migrate DeviceEmployees — ensure new schema (drop old table if it lacks SerialNumber)
            var devEmpColCmd = conn.CreateCommand();
            devEmpColCmd.CommandText = "PRAGMA table_info(DeviceEmployees)";
            var devEmpCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Same column probe as for Employees, used only to detect whether the snapshot table
            // has the serial-keyed layout.
            using (var r = devEmpColCmd.ExecuteReader()) { while (r.Read()) devEmpCols.Add(r["name"].ToString()); }
            // A table without SerialNumber is dropped and rebuilt rather than altered, because
            // ALTER TABLE cannot add the UNIQUE(SerialNumber, BiometricId) constraint. Every
            // snapshot row held in such a file is discarded.
            if (!devEmpCols.Contains("SerialNumber"))
            {
                var dropDevEmp = conn.CreateCommand(); dropDevEmp.CommandText = "DROP TABLE DeviceEmployees"; dropDevEmp.ExecuteNonQuery();
                var recreateDevEmp = conn.CreateCommand();
                recreateDevEmp.CommandText = @"CREATE TABLE DeviceEmployees (
                        Id INTEGER PRIMARY KEY AUTOINCREMENT,
                        SerialNumber TEXT NOT NULL DEFAULT '',
                        MachineNumber INTEGER NOT NULL DEFAULT 1,
                        DeviceName TEXT,
                        BiometricId TEXT NOT NULL,
                        EmployeeName TEXT,
                        IsActive INTEGER DEFAULT 1,
                        PulledAt TEXT,
                        CredTypes TEXT DEFAULT '',
                        Privilege INTEGER DEFAULT 0,
                        CardNo TEXT DEFAULT '',
                        Password TEXT DEFAULT '',
                        UNIQUE(SerialNumber, BiometricId)
                    )";
                recreateDevEmp.ExecuteNonQuery();
            }
            {
                // Rereads the columns after a possible rebuild, so a freshly recreated table,
                // which already has CardNo and Password, is not altered again.
                var devEmpMigCols = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                var devEmpColCheck = conn.CreateCommand();
                devEmpColCheck.CommandText = "PRAGMA table_info(DeviceEmployees)";
                using (var r = devEmpColCheck.ExecuteReader()) { while (r.Read()) devEmpMigCols.Add(r["name"].ToString()); }
                if (!devEmpMigCols.Contains("CardNo"))
                {
                    var addCardNo = conn.CreateCommand(); addCardNo.CommandText = "ALTER TABLE DeviceEmployees ADD COLUMN CardNo TEXT DEFAULT ''"; addCardNo.ExecuteNonQuery();
                }
                if (!devEmpMigCols.Contains("Password"))
                {
                    var addPw = conn.CreateCommand(); addPw.CommandText = "ALTER TABLE DeviceEmployees ADD COLUMN Password TEXT DEFAULT ''"; addPw.ExecuteNonQuery();
                }
            }

            // Insert default shift if none exist
            var shiftCmd = conn.CreateCommand();
            shiftCmd.CommandText = "SELECT COUNT(*) FROM Shifts";
            // Seeds a single GEN shift only when the table is empty, so deleting every shift makes
            // this one reappear at the next start.
            if (Convert.ToInt32(shiftCmd.ExecuteScalar()) == 0)
            {
                var insertShift = conn.CreateCommand();
                insertShift.CommandText = @"INSERT INTO Shifts (ShiftCode, ShiftName, StartTime, EndTime, LateToleranceMinutes, OTAfterMinutes, FirstWeeklyOff, SecondWeeklyOff)
                                            VALUES ('GEN', 'General', '09:00', '18:00', 10, 0, 'Friday', 'None')";
                insertShift.ExecuteNonQuery();
            }
        }

        #region Devices
        /// <summary>
        /// Id, DeviceName and ConnectionType are read by position and the rest by name. Those three
        /// must therefore stay the first three columns of Devices.
        /// </summary>
        public static List<Device> GetDevices()
        {
            var list = new List<Device>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM Devices";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new Device
                {
                    Id = r.GetInt32(0),
                    DeviceName = r.GetString(1),
                    ConnectionType = r.GetString(2),
                    IPAddress = r["IPAddress"].ToString(),
                    Port = Convert.ToInt32(r["Port"]),
                    Password = Convert.ToInt32(r["Password"]),
                    ComPort = Convert.ToInt32(r["ComPort"]),
                    Baudrate = Convert.ToInt32(r["Baudrate"]),
                    MachineNumber = Convert.ToInt32(r["MachineNumber"])
                });
            }
            return list;
        }

        public static void SaveDevice(Device d)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            // Id 0 marks a device not yet stored; any other Id updates that row. An Id with no
            // matching row updates nothing and raises no error. The new row's Id is not read back,
            // so the caller's object keeps Id 0 after an insert.
            if (d.Id == 0)
            {
                cmd.CommandText = @"INSERT INTO Devices (DeviceName,ConnectionType,IPAddress,Port,Password,ComPort,Baudrate,MachineNumber)
                                        VALUES (@n,@ct,@ip,@po,@pw,@cp,@br,@mn)";
            }
            else
            {
                cmd.CommandText = @"UPDATE Devices SET DeviceName=@n,ConnectionType=@ct,IPAddress=@ip,Port=@po,
                                        Password=@pw,ComPort=@cp,Baudrate=@br,MachineNumber=@mn WHERE Id=@id";
                cmd.Parameters.AddWithValue("@id", d.Id);
            }
            cmd.Parameters.AddWithValue("@n", d.DeviceName);
            cmd.Parameters.AddWithValue("@ct", d.ConnectionType);
            // Only IPAddress is turned into an empty string when null; the other values go in as
            // the object holds them.
            cmd.Parameters.AddWithValue("@ip", d.IPAddress ?? "");
            cmd.Parameters.AddWithValue("@po", d.Port);
            cmd.Parameters.AddWithValue("@pw", d.Password);
            cmd.Parameters.AddWithValue("@cp", d.ComPort);
            cmd.Parameters.AddWithValue("@br", d.Baudrate);
            cmd.Parameters.AddWithValue("@mn", d.MachineNumber);
            cmd.ExecuteNonQuery();
        }

        public static void DeleteDevice(int id)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            // Removes only the device row. Punches, snapshots and access rows that carry its
            // machine number are left in their tables.
            cmd.CommandText = "DELETE FROM Devices WHERE Id=@id";
            cmd.Parameters.AddWithValue("@id", id);
            cmd.ExecuteNonQuery();
        }
        #endregion

        #region Employees
        /// <summary>
        /// A null or empty filter returns every employee. Otherwise the text is wrapped in % and
        /// matched as a substring of name, code or department. Example: filter "ra" matches code
        /// "RA-01" and name "Farah", because SQLite's LIKE ignores case for ASCII letters. A % or _
        /// typed in the filter acts as a wildcard.
        /// </summary>
        public static List<Employee> GetEmployees(string filter = "")
        {
            var list = new List<Employee>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = string.IsNullOrEmpty(filter)
                ? "SELECT * FROM Employees ORDER BY EmployeeName"
                : @"SELECT * FROM Employees WHERE EmployeeName LIKE @f OR EmpCode LIKE @f OR Department LIKE @f ORDER BY EmployeeName";
            // The same @f parameter serves all three LIKE tests, so one value is bound once.
            if (!string.IsNullOrEmpty(filter)) cmd.Parameters.AddWithValue("@f", $"%{filter}%");
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadEmployee(r));
            return list;
        }

        /// <summary>
        /// Id is read by position, so it must stay the first column of Employees; the other fields
        /// are read by name. Columns added by migration are checked for DBNull and fall back to an
        /// empty string, or to 1 for IsActive. The original columns rely on DBNull.ToString, which
        /// also yields an empty string.
        /// </summary>
        private static Employee ReadEmployee(SqliteDataReader r) => new Employee
        {
            Id = r.GetInt32(0),
            EmpCode = r["EmpCode"].ToString(),
            EmployeeName = r["EmployeeName"].ToString(),
            FatherName = r["FatherName"].ToString(),
            CardNo = r["CardNo"].ToString(),
            Password = r["Password"] != System.DBNull.Value ? r["Password"].ToString() : "",
            ProximityCardNo = r["ProximityCardNo"].ToString(),
            EmailID = r["EmailID"].ToString(),
            PhoneNo = r["PhoneNo"].ToString(),
            MobileNo = r["MobileNo"].ToString(),
            Department = r["Department"].ToString(),
            Designation = r["Designation"].ToString(),
            CompanyName = r["CompanyName"].ToString(),
            OfficeTimePolicy = r["OfficeTimePolicy"].ToString(),
            DateOfBirth = r["DateOfBirth"].ToString(),
            DateOfJoin = r["DateOfJoin"].ToString(),
            ShiftCode = r["ShiftCode"].ToString(),
            WeeklyOff = r["WeeklyOff"].ToString(),
            BiometricId = r["BiometricId"].ToString(),
            FirstWeeklyOff = r["FirstWeeklyOff"].ToString(),
            SecondWeeklyOff = r["SecondWeeklyOff"].ToString(),
            ValidityStart = r["ValidityStart"].ToString(),
            ValidityEnd = r["ValidityEnd"].ToString(),
            IsActive = r["IsActive"] != System.DBNull.Value ? Convert.ToInt32(r["IsActive"]) : 1,
            PrimaryDisplayText = r["PrimaryDisplayText"] != System.DBNull.Value ? r["PrimaryDisplayText"].ToString() : "",
            SecondaryDisplayText = r["SecondaryDisplayText"] != System.DBNull.Value ? r["SecondaryDisplayText"].ToString() : "",
            NID = r["NID"] != System.DBNull.Value ? r["NID"].ToString() : "",
            Description = r["Description"] != System.DBNull.Value ? r["Description"].ToString() : "",
            BranchName = r["BranchName"] != System.DBNull.Value ? r["BranchName"].ToString() : ""
        };

        /// <summary>
        /// EmpCode is UNIQUE, so INSERT OR REPLACE deletes any existing row with that code and
        /// inserts a fresh one. The row gets a new Id, and any column not listed takes its default.
        /// A null EmpCode is stored as an empty string, so each later save with a null code
        /// replaces the previous one. The return value is whatever ExecuteNonQuery reports.
        /// </summary>
        public static int UpsertEmployee(Employee e)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT OR REPLACE INTO Employees
                    (EmpCode, EmployeeName, FatherName, CardNo, Password, ProximityCardNo, EmailID, PhoneNo, MobileNo,
                     Department, Designation, CompanyName, OfficeTimePolicy,
                     DateOfBirth, DateOfJoin, ShiftCode, WeeklyOff,
                     BiometricId, FirstWeeklyOff, SecondWeeklyOff, ValidityStart, ValidityEnd, IsActive,
                     PrimaryDisplayText, SecondaryDisplayText, NID, Description, BranchName)
                    VALUES
                    (@ec, @en, @fn, @cn, @pw, @pn, @ei, @ph, @mn,
                     @de, @dg, @co, @op,
                     @db, @dj, @sc, @wo,
                     @bi, @fw, @sw, @vs, @ve, @ia,
                     @pdt, @sdt, @nid, @desc, @bn)";
            cmd.Parameters.AddWithValue("@ec", e.EmpCode ?? ""); cmd.Parameters.AddWithValue("@en", e.EmployeeName ?? "");
            cmd.Parameters.AddWithValue("@fn", e.FatherName ?? "");
            cmd.Parameters.AddWithValue("@cn", e.CardNo ?? "");
            cmd.Parameters.AddWithValue("@pw", e.Password ?? "");
            cmd.Parameters.AddWithValue("@pn", e.ProximityCardNo ?? "");
            cmd.Parameters.AddWithValue("@ei", e.EmailID ?? "");
            cmd.Parameters.AddWithValue("@ph", e.PhoneNo ?? "");
            cmd.Parameters.AddWithValue("@mn", e.MobileNo ?? "");
            cmd.Parameters.AddWithValue("@de", e.Department ?? "");
            cmd.Parameters.AddWithValue("@dg", e.Designation ?? "");
            cmd.Parameters.AddWithValue("@co", e.CompanyName ?? "");
            cmd.Parameters.AddWithValue("@op", e.OfficeTimePolicy ?? "");
            cmd.Parameters.AddWithValue("@db", e.DateOfBirth ?? "");
            cmd.Parameters.AddWithValue("@dj", e.DateOfJoin ?? "");
            cmd.Parameters.AddWithValue("@sc", e.ShiftCode ?? "");
            cmd.Parameters.AddWithValue("@wo", e.WeeklyOff ?? "");
            cmd.Parameters.AddWithValue("@bi", e.BiometricId ?? "");
            // Null weekly-off values fall back to the same defaults the schema declares, so an
            // omitted value reads back alike whichever path stored it.
            cmd.Parameters.AddWithValue("@fw", e.FirstWeeklyOff ?? "Friday");
            cmd.Parameters.AddWithValue("@sw", e.SecondWeeklyOff ?? "None");
            cmd.Parameters.AddWithValue("@vs", e.ValidityStart ?? "");
            cmd.Parameters.AddWithValue("@ve", e.ValidityEnd ?? "");
            cmd.Parameters.AddWithValue("@ia", e.IsActive);
            cmd.Parameters.AddWithValue("@pdt", e.PrimaryDisplayText ?? "");
            cmd.Parameters.AddWithValue("@sdt", e.SecondaryDisplayText ?? "");
            cmd.Parameters.AddWithValue("@nid", e.NID ?? "");
            cmd.Parameters.AddWithValue("@desc", e.Description ?? "");
            cmd.Parameters.AddWithValue("@bn", e.BranchName ?? "");
            return cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes only the Employees row. Access rights, snapshot rows and punches under this code
        /// stay where they are.
        /// </summary>
        public static void DeleteEmployee(string empCode)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Employees WHERE EmpCode=@ec";
            cmd.Parameters.AddWithValue("@ec", empCode);
            cmd.ExecuteNonQuery();
        }

        public static int GetEmployeeCount()
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Employees";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Only rows whose IsActive is exactly 1 are counted; 0 or any other stored value counts as
        /// inactive.
        /// </summary>
        public static int GetActiveEmployeeCount()
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM Employees WHERE IsActive=1";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }

        /// <summary>
        /// Reads the Departments table, not Employees. It lists names added through AddDepartment
        /// even when no employee uses them, plus the names seeded at startup.
        /// </summary>
        public static List<string> GetDistinctDepartments()
        {
            var list = new List<string>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT DeptName FROM Departments ORDER BY DeptName";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        }

        /// <summary>
        /// The UNIQUE DeptName plus OR IGNORE makes adding an existing name a silent no-op. The
        /// unique check uses SQLite's default case-sensitive comparison, so "Sales" and "sales"
        /// become separate rows.
        /// </summary>
        public static void AddDepartment(string name)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT OR IGNORE INTO Departments (DeptName) VALUES (@name)";
            cmd.Parameters.AddWithValue("@name", name);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Employees whose Department holds this name keep it.
        /// </summary>
        public static void DeleteDepartment(string name)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Departments WHERE DeptName = @name";
            cmd.Parameters.AddWithValue("@name", name);
            cmd.ExecuteNonQuery();
        }

        public static List<string> GetDistinctDesignations()
        {
            var list = new List<string>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT DesigName FROM Designations ORDER BY DesigName";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        }

        /// <summary>
        /// Branches have no table of their own, so this list is derived only from names stored on
        /// employees. A branch drops out once no employee holds it.
        /// </summary>
        public static List<string> GetDistinctBranches()
        {
            var list = new List<string>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT DISTINCT BranchName FROM Employees WHERE BranchName IS NOT NULL AND BranchName != '' ORDER BY BranchName";
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetString(0));
            return list;
        }

        /// <summary>
        /// Same rules as AddDepartment: an exact duplicate name is ignored, while a name differing
        /// only in case is stored as another row.
        /// </summary>
        public static void AddDesignation(string name)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT OR IGNORE INTO Designations (DesigName) VALUES (@name)";
            cmd.Parameters.AddWithValue("@name", name);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Employees whose Designation holds this name keep it.
        /// </summary>
        public static void DeleteDesignation(string name)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Designations WHERE DesigName = @name";
            cmd.Parameters.AddWithValue("@name", name);
            cmd.ExecuteNonQuery();
        }
        #endregion

        #region Shifts
        /// <summary>
        /// Unlike the Devices and Employees readers, Id is read by name here, so column order in
        /// Shifts does not matter.
        /// </summary>
        public static List<Shift> GetShifts()
        {
            var list = new List<Shift>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT * FROM Shifts ORDER BY ShiftCode";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new Shift
                {
                    Id = Convert.ToInt32(r["Id"]),
                    ShiftCode = r["ShiftCode"].ToString(),
                    ShiftName = r["ShiftName"].ToString(),
                    StartTime = r["StartTime"].ToString(),
                    EndTime = r["EndTime"].ToString(),
                    LateToleranceMinutes = Convert.ToInt32(r["LateToleranceMinutes"]),
                    OTAfterMinutes = Convert.ToInt32(r["OTAfterMinutes"]),
                    FirstWeeklyOff = r["FirstWeeklyOff"].ToString(),
                    SecondWeeklyOff = r["SecondWeeklyOff"].ToString()
                });
            }
            return list;
        }

        /// <summary>
        /// ShiftCode is UNIQUE, so saving an existing code replaces that row and gives it a new Id.
        /// With no update-by-Id path, saving under a changed code adds a second shift and leaves
        /// the old one. Null times fall back to 09:00 and 18:00, matching the schema defaults.
        /// </summary>
        public static void SaveShift(Shift s)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT OR REPLACE INTO Shifts
                    (ShiftCode, ShiftName, StartTime, EndTime, LateToleranceMinutes, OTAfterMinutes, FirstWeeklyOff, SecondWeeklyOff)
                    VALUES (@sc, @sn, @st, @et, @lt, @ot, @fw, @sw)";
            cmd.Parameters.AddWithValue("@sc", s.ShiftCode ?? "");
            cmd.Parameters.AddWithValue("@sn", s.ShiftName ?? "");
            cmd.Parameters.AddWithValue("@st", s.StartTime ?? "09:00");
            cmd.Parameters.AddWithValue("@et", s.EndTime ?? "18:00");
            cmd.Parameters.AddWithValue("@lt", s.LateToleranceMinutes);
            cmd.Parameters.AddWithValue("@ot", s.OTAfterMinutes);
            cmd.Parameters.AddWithValue("@fw", s.FirstWeeklyOff ?? "Friday");
            cmd.Parameters.AddWithValue("@sw", s.SecondWeeklyOff ?? "None");
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Employees whose ShiftCode names this shift keep that code.
        /// </summary>
        public static void DeleteShift(string code)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM Shifts WHERE ShiftCode=@sc";
            cmd.Parameters.AddWithValue("@sc", code);
            cmd.ExecuteNonQuery();
        }
        #endregion

        #region Attendance Logs
        /// <summary>
        /// Removes every punch. Because the key is AUTOINCREMENT, new Ids keep climbing past those
        /// already used.
        /// </summary>
        public static void ClearAttendanceLogs()
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM AttendanceLogs";
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// One transaction covers the whole batch, so all inserts commit together. If any insert
        /// throws, the transaction is disposed without Commit and none of the batch is kept. OR
        /// IGNORE against the unique index skips punches already stored. Example: reading the same
        /// punch for code 7 on machine 1 in two separate pulls leaves one row.
        /// </summary>
        public static void SaveAttendanceLogs(List<AttendanceRecord> records)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            using var tx = conn.BeginTransaction();
            foreach (var rec in records)
            {
                var cmd = conn.CreateCommand();
                cmd.CommandText = @"INSERT OR IGNORE INTO AttendanceLogs (EmpCode,PunchDateTime,VerifyMode,DeviceMachineNumber)
                                            VALUES (@ec,@pd,@vm,@dm)";
                cmd.Parameters.AddWithValue("@ec", rec.EmpCode);
                // Stored as text to the second in a fixed, sortable layout, which
                // GetAttendanceLogs compares directly as strings, so the layout must not change.
                // Two punches by one code on one machine within the same second collapse into one
                // row; VerifyMode plays no part in that check.
                cmd.Parameters.AddWithValue("@pd", rec.PunchDateTime.ToString("yyyy-MM-dd HH:mm:ss"));
                cmd.Parameters.AddWithValue("@vm", rec.VerifyMode);
                cmd.Parameters.AddWithValue("@dm", rec.DeviceMachineNumber);
                cmd.ExecuteNonQuery();
            }
            tx.Commit();
        }

        /// <summary>
        /// Both ends cover whole days: from starts at 00:00:00 and to runs through 23:59:59, so
        /// passing the same day twice returns that day's punches. The range test works on text
        /// because the stored layout sorts in time order. The LEFT JOIN keeps punches whose code
        /// matches no employee; COALESCE gives them an empty name.
        /// </summary>
        public static List<AttendanceRecord> GetAttendanceLogs(DateTime from, DateTime to, string empFilter = "")
        {
            var list = new List<AttendanceRecord>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    SELECT a.Id, a.EmpCode, COALESCE(e.EmployeeName,'') as EmployeeName,
                           a.PunchDateTime, a.VerifyMode, a.DeviceMachineNumber
                    FROM AttendanceLogs a
                    LEFT JOIN Employees e ON e.EmpCode = a.EmpCode
                    WHERE a.PunchDateTime >= @from AND a.PunchDateTime <= @to";
            cmd.Parameters.AddWithValue("@from", from.ToString("yyyy-MM-dd 00:00:00"));
            cmd.Parameters.AddWithValue("@to", to.ToString("yyyy-MM-dd 23:59:59"));
            if (!string.IsNullOrEmpty(empFilter))
            {
                // The filter clause must be appended before ORDER BY, which has to stay last in
                // the command text. It matches a code or name substring, and names are available
                // only for punches that joined an employee.
                cmd.CommandText += " AND (a.EmpCode LIKE @ef OR e.EmployeeName LIKE @ef)";
                cmd.Parameters.AddWithValue("@ef", $"%{empFilter}%");
            }
            // Newest punch first.
            cmd.CommandText += " ORDER BY a.PunchDateTime DESC";

            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new AttendanceRecord
                {
                    Id = r.GetInt32(0),
                    EmpCode = r["EmpCode"].ToString(),
                    EmployeeName = r["EmployeeName"].ToString(),
                    PunchDateTime = DateTime.Parse(r["PunchDateTime"].ToString()),
                    VerifyMode = Convert.ToInt32(r["VerifyMode"]),
                    DeviceMachineNumber = Convert.ToInt32(r["DeviceMachineNumber"])
                });
            }
            return list;
        }

        public static int GetAttendanceCount()
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT COUNT(*) FROM AttendanceLogs";
            return Convert.ToInt32(cmd.ExecuteScalar());
        }
        #endregion

        #region Device Sync Snapshot
        /// <summary>
        /// Blank serials return early and write nothing. For a serial already on file, the name,
        /// machine number and last-connected time are replaced, so the row always shows the latest
        /// values reported. The time is local and uses the same text layout as punches.
        /// </summary>
        public static void RegisterDeviceSerial(string serial, string deviceName, int machineNumber)
        {
            if (string.IsNullOrWhiteSpace(serial)) return;
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO DeviceSerials (Serial, DeviceName, MachineNumber, LastConnectedAt)
                    VALUES (@s, @dn, @mn, @ts)
                    ON CONFLICT(Serial) DO UPDATE SET
                        DeviceName=excluded.DeviceName,
                        MachineNumber=excluded.MachineNumber,
                        LastConnectedAt=excluded.LastConnectedAt";
            cmd.Parameters.AddWithValue("@s", serial ?? "");
            cmd.Parameters.AddWithValue("@dn", deviceName ?? "");
            cmd.Parameters.AddWithValue("@mn", machineNumber);
            cmd.Parameters.AddWithValue("@ts", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Deletes every snapshot row for one serial. UpsertDeviceSnapshot only adds or updates, so
        /// without clearing first, users removed from a terminal would remain in its snapshot.
        /// </summary>
        public static void ClearDeviceSnapshot(string serial)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM DeviceEmployees WHERE SerialNumber = @sn";
            cmd.Parameters.AddWithValue("@sn", serial ?? "");
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Keyed by (SerialNumber, BiometricId): a second call for the same pair updates that row
        /// instead of adding another. MachineNumber is written only when the row is first inserted
        /// and is not in the update list. PulledAt is stamped with local time on every call.
        /// </summary>
        public static void UpsertDeviceSnapshot(string serial, int machineNumber, string deviceName,
                                                string biometricId, string employeeName, int isActive,
                                                string credTypes = "", int privilege = 0,
                                                string cardNo = "", string password = "")
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"INSERT INTO DeviceEmployees
                    (SerialNumber, MachineNumber, DeviceName, BiometricId, EmployeeName, IsActive, PulledAt, CredTypes, Privilege, CardNo, Password)
                    VALUES (@sn, @mn, @dn, @bi, @en, @ia, @pa, @ct, @pv, @cn, @pw)
                    ON CONFLICT(SerialNumber, BiometricId) DO UPDATE SET
                        EmployeeName = excluded.EmployeeName,
                        IsActive     = excluded.IsActive,
                        PulledAt     = excluded.PulledAt,
                        DeviceName   = excluded.DeviceName,
                        CredTypes    = excluded.CredTypes,
                        Privilege    = excluded.Privilege,
                        CardNo       = excluded.CardNo,
                        Password     = excluded.Password";
            cmd.Parameters.AddWithValue("@sn", serial ?? "");
            cmd.Parameters.AddWithValue("@mn", machineNumber);
            cmd.Parameters.AddWithValue("@dn", deviceName ?? "");
            cmd.Parameters.AddWithValue("@bi", biometricId ?? "");
            cmd.Parameters.AddWithValue("@en", employeeName ?? "");
            cmd.Parameters.AddWithValue("@ia", isActive);
            cmd.Parameters.AddWithValue("@pa", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
            cmd.Parameters.AddWithValue("@ct", credTypes ?? "");
            cmd.Parameters.AddWithValue("@pv", privilege);
            cmd.Parameters.AddWithValue("@cn", cardNo ?? "");
            cmd.Parameters.AddWithValue("@pw", password ?? "");
            cmd.ExecuteNonQuery();
        }

        /// <summary>Merge non-empty credential values from device into snapshot without overwriting existing ones.</summary>
        public static void UpdateDeviceSnapshotCredentials(string serial, string biometricId, string cardNo, string password)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            // Each CASE keeps the stored value when the incoming one is empty. Example: an empty
            // cardNo with a non-empty password changes only Password. This is an UPDATE only, so a
            // pair with no snapshot row stays absent.
            cmd.CommandText = @"UPDATE DeviceEmployees
                    SET CardNo = CASE WHEN @cn != '' THEN @cn ELSE CardNo END,
                        Password = CASE WHEN @pw != '' THEN @pw ELSE Password END
                    WHERE SerialNumber = @sn AND BiometricId = @bi";
            cmd.Parameters.AddWithValue("@sn", serial ?? "");
            cmd.Parameters.AddWithValue("@bi", biometricId ?? "");
            cmd.Parameters.AddWithValue("@cn", cardNo ?? "");
            cmd.Parameters.AddWithValue("@pw", password ?? "");
            cmd.ExecuteNonQuery();
        }

        /// <summary>Forcefully set credentials from software (overwrites device values).</summary>
        public static void SetDeviceSnapshotCredentials(string serial, string biometricId, string cardNo, string password)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            // Empty strings are written as given, so passing an empty card clears the stored one.
            // Only an existing row for the serial and id pair is affected.
            cmd.CommandText = @"UPDATE DeviceEmployees SET CardNo = @cn, Password = @pw
                                    WHERE SerialNumber = @sn AND BiometricId = @bi";
            cmd.Parameters.AddWithValue("@sn", serial ?? "");
            cmd.Parameters.AddWithValue("@bi", biometricId ?? "");
            cmd.Parameters.AddWithValue("@cn", cardNo ?? "");
            cmd.Parameters.AddWithValue("@pw", password ?? "");
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Merges a person's rows from every device snapshot into one entry keyed by BiometricId,
        /// ignoring case. Credential types are split on commas, trimmed and combined into one set;
        /// privilege keeps the largest value seen. The output lists only the five known types, in a
        /// fixed order, joined by a middle dot. Example: rows "Card,FP" with privilege 0 and "PW"
        /// with privilege 2 give ("FP · Card · PW", 2); an unlisted type such as "Palm" is dropped.
        /// </summary>
        public static Dictionary<string, (string CredTypes, int Privilege)> GetEmployeeCredentialInfo()
        {
            var result = new Dictionary<string, (HashSet<string> Types, int Priv)>(StringComparer.OrdinalIgnoreCase);
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT BiometricId, CredTypes, Privilege FROM DeviceEmployees WHERE BiometricId IS NOT NULL AND BiometricId != ''";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var biometricId = r["BiometricId"].ToString();
                var types   = r["CredTypes"].ToString();
                var priv    = r["Privilege"] != System.DBNull.Value ? Convert.ToInt32(r["Privilege"]) : 0;
                if (!result.ContainsKey(biometricId))
                    result[biometricId] = (new HashSet<string>(StringComparer.OrdinalIgnoreCase), 0);
                // The tuple is a value copy, so the raised privilege must be written back into the
                // dictionary. The HashSet inside is a shared reference, so the types added below
                // show up even before that write.
                var entry = result[biometricId];
                foreach (var t in types.Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries))
                    entry.Types.Add(t.Trim());
                // Higher priv number = higher permission
                if (priv > entry.Priv) entry = (entry.Types, priv);
                result[biometricId] = entry;
            }
            // This array fixes both which types appear in the output and their order; a type
            // missing from it is never shown.
            var credOrder = new[] { "FP", "Card", "PW", "Face", "QR" };
            return result.ToDictionary(
                kv => kv.Key,
                kv => (string.Join(" · ", credOrder.Where(c => kv.Value.Types.Contains(c))), kv.Value.Priv),
                StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns snapshot rows whose id equals neither any employee's BiometricId nor any
        /// EmpCode. The IS NOT NULL filters in the subqueries matter: a single NULL inside a NOT IN
        /// list makes the test unknown for every row, which would return nothing. Rows from all
        /// serials are included, so a person missing on two terminals appears twice.
        /// </summary>
        public static List<DeviceEmployee> GetUnmatchedDeviceEmployees()
        {
            var list = new List<DeviceEmployee>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    SELECT de.Id, de.MachineNumber, de.DeviceName, de.BiometricId, de.EmployeeName, de.IsActive, de.PulledAt
                    FROM DeviceEmployees de
                    WHERE de.BiometricId NOT IN (SELECT BiometricId FROM Employees WHERE BiometricId IS NOT NULL AND BiometricId != '')
                      AND de.BiometricId NOT IN (SELECT EmpCode FROM Employees WHERE EmpCode IS NOT NULL AND EmpCode != '')
                    ORDER BY de.DeviceName, de.EmployeeName";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new DeviceEmployee
                {
                    Id = r.GetInt32(0),
                    MachineNumber = Convert.ToInt32(r["MachineNumber"]),
                    DeviceName = r["DeviceName"].ToString(),
                    BiometricId = r["BiometricId"].ToString(),
                    EmployeeName = r["EmployeeName"].ToString(),
                    IsActive = r["IsActive"] != System.DBNull.Value ? Convert.ToInt32(r["IsActive"]) : 1,
                    PulledAt = r["PulledAt"].ToString()
                });
            }
            return list;
        }

        /// <summary>
        /// Reads the assigned access rights from EmployeeDeviceAccess, not the snapshot of where
        /// the person is actually enrolled; GetEmployeeCurrentDeviceMachineNumbers gives the
        /// latter.
        /// </summary>
        public static List<int> GetEmployeeDeviceAccess(string empCode)
        {
            var list = new List<int>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT MachineNumber FROM EmployeeDeviceAccess WHERE EmpCode = @ec";
            cmd.Parameters.AddWithValue("@ec", empCode ?? "");
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetInt32(0));
            return list;
        }

        /// <summary>
        /// Replaces the whole set in one transaction: existing rows for the code are deleted, then
        /// each number is inserted. A null or empty list leaves the code with no access rows. A
        /// repeated number violates UNIQUE(EmpCode, MachineNumber) and the insert throws; the
        /// rollback then restores the previous set before the exception propagates.
        /// </summary>
        public static void SaveEmployeeDeviceAccess(string empCode, List<int> machineNumbers)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            using var tx = conn.BeginTransaction();
            try
            {
                var clearCmd = conn.CreateCommand();
                clearCmd.Transaction = tx;
                clearCmd.CommandText = "DELETE FROM EmployeeDeviceAccess WHERE EmpCode = @ec";
                clearCmd.Parameters.AddWithValue("@ec", empCode ?? "");
                clearCmd.ExecuteNonQuery();

                if (machineNumbers != null)
                {
                    foreach (var mn in machineNumbers)
                    {
                        var insCmd = conn.CreateCommand();
                        insCmd.Transaction = tx;
                        insCmd.CommandText = "INSERT INTO EmployeeDeviceAccess (EmpCode, MachineNumber) VALUES (@ec, @mn)";
                        insCmd.Parameters.AddWithValue("@ec", empCode ?? "");
                        insCmd.Parameters.AddWithValue("@mn", mn);
                        insCmd.ExecuteNonQuery();
                    }
                }
                tx.Commit();
            }
            catch { tx.Rollback(); throw; }
        }

        /// <summary>
        /// Changes only the office record; snapshot rows in DeviceEmployees are not touched. An
        /// unknown code updates nothing.
        /// </summary>
        public static void UpdateEmployeeCardNo(string empCode, string cardNo)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Employees SET CardNo = @cn WHERE EmpCode = @ec";
            cmd.Parameters.AddWithValue("@cn", cardNo ?? "");
            cmd.Parameters.AddWithValue("@ec", empCode ?? "");
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Same scope as UpdateEmployeeCardNo: only the Employees row for this code, and nothing
        /// when the code is unknown.
        /// </summary>
        public static void UpdateEmployeePassword(string empCode, string password)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE Employees SET Password = @pw WHERE EmpCode = @ec";
            cmd.Parameters.AddWithValue("@pw", password ?? "");
            cmd.Parameters.AddWithValue("@ec", empCode ?? "");
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Removes this id from the snapshot of every serial, not just one terminal. Blank ids
        /// return early without opening a connection.
        /// </summary>
        public static void DeleteEmployeeFromSnapshot(string biometricId)
        {
            if (string.IsNullOrWhiteSpace(biometricId)) return;
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "DELETE FROM DeviceEmployees WHERE BiometricId = @bi";
            cmd.Parameters.AddWithValue("@bi", biometricId);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Adds one right and leaves the others in place; OR IGNORE makes a repeated grant a no-op.
        /// </summary>
        public static void GrantDeviceAccess(string empCode, int machineNumber)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT OR IGNORE INTO EmployeeDeviceAccess (EmpCode, MachineNumber) VALUES (@ec, @mn)";
            cmd.Parameters.AddWithValue("@ec", empCode ?? "");
            cmd.Parameters.AddWithValue("@mn", machineNumber);
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// Reads where the person is actually enrolled, from the snapshots. It matches either the
        /// employee code or the biometric id, since either may serve as the id on the device.
        /// DISTINCT folds the same machine number reported under several serials into one entry.
        /// </summary>
        public static List<int> GetEmployeeCurrentDeviceMachineNumbers(string empCode, string biometricId)
        {
            var list = new List<int>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    SELECT DISTINCT MachineNumber 
                    FROM DeviceEmployees 
                    WHERE BiometricId = @ec OR BiometricId = @bio";
            cmd.Parameters.AddWithValue("@ec", empCode ?? "");
            cmd.Parameters.AddWithValue("@bio", biometricId ?? "");
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(r.GetInt32(0));
            return list;
        }

        /// <summary>
        /// Maps each device-side id to the names of the terminals that hold it. SQL DISTINCT
        /// compares ids with case, but the dictionary ignores case, so "a1" and "A1" share one key.
        /// The Contains check keeps a device name from being listed twice under that shared key.
        /// </summary>
        public static Dictionary<string, List<string>> GetAllEmployeeDeviceNamesSnapshot()
        {
            var result = new Dictionary<string, List<string>>(StringComparer.OrdinalIgnoreCase);
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    SELECT DISTINCT BiometricId, DeviceName
                    FROM DeviceEmployees
                    WHERE DeviceName IS NOT NULL AND DeviceName != ''
                    ORDER BY BiometricId, DeviceName";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var bid = r.GetString(0);
                var dname = r.GetString(1);
                if (!result.ContainsKey(bid))
                    result[bid] = new List<string>();
                if (!result[bid].Contains(dname))
                    result[bid].Add(dname);
            }
            return result;
        }

        /// <summary>
        /// Returns only active employees that have an access row for this machine number, ordered
        /// by name.
        /// </summary>
        public static List<Employee> GetEmployeesByDeviceAccess(int machineNumber)
        {
            var list = new List<Employee>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    SELECT * FROM Employees
                    WHERE EmpCode IN (SELECT EmpCode FROM EmployeeDeviceAccess WHERE MachineNumber = @mn)
                      AND IsActive = 1
                    ORDER BY EmployeeName";
            cmd.Parameters.AddWithValue("@mn", machineNumber);
            using var r = cmd.ExecuteReader();
            while (r.Read()) list.Add(ReadEmployee(r));
            return list;
        }

        /// <summary>
        /// Starts from DeviceSerials, so only serials registered through RegisterDeviceSerial
        /// appear, each with its snapshot row count. COALESCE turns a serial with no snapshot rows
        /// into a count of 0. Snapshot rows whose serial was never registered are not counted
        /// anywhere here.
        /// </summary>
        public static List<(string Serial, string DeviceName, int EmpCount, int MachineNumber)> GetDevicesWithSnapshots()
        {
            var list = new List<(string, string, int, int)>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"
                    SELECT ds.Serial, ds.DeviceName, ds.MachineNumber,
                           COALESCE(de.cnt, 0) as cnt
                    FROM DeviceSerials ds
                    LEFT JOIN (
                        SELECT SerialNumber, COUNT(*) as cnt
                        FROM DeviceEmployees
                        GROUP BY SerialNumber
                    ) de ON de.SerialNumber = ds.Serial
                    ORDER BY ds.DeviceName";
            using var r = cmd.ExecuteReader();
            while (r.Read())
                list.Add((r["Serial"].ToString(), r["DeviceName"].ToString(), Convert.ToInt32(r["cnt"]), Convert.ToInt32(r["MachineNumber"])));
            return list;
        }

        /// <summary>
        /// DeviceId is fixed at 0 because snapshot rows carry no link to the Devices table; serial
        /// and machine number are their only device keys.
        /// </summary>
        public static List<DeviceEmployee> GetDeviceSnapshotEmployees(string serial)
        {
            var list = new List<DeviceEmployee>();
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT Id, MachineNumber, DeviceName, BiometricId, EmployeeName,
                                           IsActive, PulledAt, CredTypes, Privilege, CardNo, Password
                                    FROM DeviceEmployees WHERE SerialNumber = @sn ORDER BY EmployeeName";
            cmd.Parameters.AddWithValue("@sn", serial ?? "");
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                list.Add(new DeviceEmployee
                {
                    Id = r.GetInt32(0),
                    DeviceId = 0,
                    MachineNumber = Convert.ToInt32(r["MachineNumber"]),
                    DeviceName = r["DeviceName"].ToString(),
                    BiometricId = r["BiometricId"].ToString(),
                    EmployeeName = r["EmployeeName"].ToString(),
                    IsActive = r["IsActive"] != System.DBNull.Value ? Convert.ToInt32(r["IsActive"]) : 1,
                    PulledAt = r["PulledAt"].ToString(),
                    CredTypes = r["CredTypes"] != System.DBNull.Value ? r["CredTypes"].ToString() : "",
                    Privilege = r["Privilege"] != System.DBNull.Value ? Convert.ToInt32(r["Privilege"]) : 0,
                    CardNo = r["CardNo"] != System.DBNull.Value ? r["CardNo"].ToString() : "",
                    Password = r["Password"] != System.DBNull.Value ? r["Password"].ToString() : ""
                });
            }
            return list;
        }

        /// <summary>Classify all software + device employees by serial.</summary>
        public static List<SyncRecord> GetSyncClassificationBySerial(string serial)
        {
            // Every office employee is checked against one serial's snapshot. The snapshot is
            // indexed by BiometricId ignoring case; a later row wins when two ids differ only in
            // case, since UNIQUE(SerialNumber, BiometricId) otherwise keeps one row per id per
            // serial.
            var softwareEmps = GetEmployees();
            var deviceEmps = GetDeviceSnapshotEmployees(serial);
            var deviceMap = new Dictionary<string, DeviceEmployee>(StringComparer.OrdinalIgnoreCase);
            foreach (var de in deviceEmps)
                if (!string.IsNullOrEmpty(de.BiometricId)) deviceMap[de.BiometricId] = de;

            var result = new List<SyncRecord>();
            var usedDevCodes = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (var se in softwareEmps)
            {
                // The device-side identity is the BiometricId when set, otherwise the EmpCode.
                // Example: employee E12 with BiometricId 305 matches snapshot row 305; without a
                // BiometricId it matches row E12.
                var id = !string.IsNullOrEmpty(se.BiometricId) ? se.BiometricId : se.EmpCode;
                if (!string.IsNullOrEmpty(id) && deviceMap.TryGetValue(id, out var dev))
                {
                    usedDevCodes.Add(id);
                    // Name, card and password are trimmed and compared ignoring case. All three
                    // equal gives Synced; any difference gives Mismatch. Example: names "Ana
                    // " and "ana" still match, but a card number differing by one digit marks the
                    // pair Mismatch.
                    bool nameMatches = string.Equals((se.EmployeeName ?? "").Trim(), (dev.EmployeeName ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                    bool cardMatches = string.Equals((se.CardNo ?? "").Trim(), (dev.CardNo ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                    bool passwordMatches = string.Equals((se.Password ?? "").Trim(), (dev.Password ?? "").Trim(), StringComparison.OrdinalIgnoreCase);
                    result.Add(new SyncRecord
                    {
                        State = nameMatches && cardMatches && passwordMatches ? SyncState.Synced : SyncState.Mismatch,
                        BiometricId = id,
                        SoftwareEmployee = se,
                        DeviceEmployee = dev
                    });
                }
                else
                {
                    // No snapshot row on this serial, or no usable id at all, makes the employee
                    // SoftwareOnly.
                    result.Add(new SyncRecord
                    {
                        State = SyncState.SoftwareOnly,
                        BiometricId = id ?? "",
                        SoftwareEmployee = se
                    });
                }
            }

            // Snapshot rows that no employee claimed become DeviceOnly, so each unclaimed row
            // appears exactly once in that state.
            foreach (var dev in deviceEmps)
            {
                if (!usedDevCodes.Contains(dev.BiometricId))
                    result.Add(new SyncRecord
                    {
                        State = SyncState.DeviceOnly,
                        BiometricId = dev.BiometricId,
                        DeviceEmployee = dev
                    });
            }

            // Device names come from the snapshots of all serials, not just this one, so each
            // record shows every terminal holding the id. "—" marks an id found on none, such as a
            // SoftwareOnly employee.
            var enrolledAll = GetAllEnrolledDeviceNames();
            foreach (var r in result)
            {
                if (!string.IsNullOrEmpty(r.BiometricId) && enrolledAll.TryGetValue(r.BiometricId, out var deviceNames) && !string.IsNullOrEmpty(deviceNames))
                    r.EnrolledOnDevices = deviceNames;
                else
                    r.EnrolledOnDevices = "—";
            }

            // Orders records by the numeric value of SyncState. List.Sort is not stable, so within
            // one state the records need not keep the employee-name order of the input.
            result.Sort((a, b) => ((int)a.State).CompareTo((int)b.State));
            return result;
        }

        /// <summary>
        /// Selects distinct (id, device name) pairs first, then GROUP_CONCAT joins each id's names
        /// with ", ". The inner DISTINCT stops a name repeating when one id is stored under several
        /// serials with the same device name. The query does not fix the order of names within the
        /// string.
        /// </summary>
        private static Dictionary<string, string> GetAllEnrolledDeviceNames()
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT BiometricId, GROUP_CONCAT(DeviceName, ', ')
                                    FROM (SELECT DISTINCT BiometricId, DeviceName FROM DeviceEmployees)
                                    GROUP BY BiometricId";
            using var r = cmd.ExecuteReader();
            while (r.Read())
            {
                var bid = r.GetString(0);
                var names = r.IsDBNull(1) ? "" : r.GetString(1);
                result[bid] = names;
            }
            return result;
        }

        /// <summary>
        /// Writes the name of one snapshot row, picked by serial and id; nothing changes if that
        /// pair is not stored.
        /// </summary>
        public static void UpdateDeviceSnapshotEmployeeName(string serial, string biometricId, string newName)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "UPDATE DeviceEmployees SET EmployeeName = @name\n                                    WHERE SerialNumber = @sn AND BiometricId = @bid";
            cmd.Parameters.AddWithValue("@name", newName ?? "");
            cmd.Parameters.AddWithValue("@sn", serial ?? "");
            cmd.Parameters.AddWithValue("@bid", biometricId ?? "");
            cmd.ExecuteNonQuery();
        }

        /// <summary>Look up device name + machine number for a known serial, or null if unknown.</summary>
        public static (string DeviceName, int MachineNumber)? GetDeviceSerialInfo(string serial)
        {
            // Blank serials return null without opening a connection; a serial with no row also
            // yields null.
            if (string.IsNullOrWhiteSpace(serial)) return null;
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = @"SELECT DeviceName, MachineNumber FROM DeviceSerials
                                    WHERE Serial = @s LIMIT 1";
            cmd.Parameters.AddWithValue("@s", serial);
            using var r = cmd.ExecuteReader();
            if (r.Read())
                return (r.GetString(0), r.GetInt32(1));
            return null;
        }

        /// <summary>Returns true if any device has employee records that are missing or name-mismatched vs the software.</summary>
        public static bool HasAnySyncIssues()
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            // Two EXISTS tests, each 0 or 1, are joined with OR. The first finds a snapshot row
            // matching no employee by BiometricId or EmpCode; the second finds a matched pair
            // whose trimmed, lower-cased names differ. Card, password and office-only employees
            // are not checked, so this can return false while GetSyncClassificationBySerial
            // reports Mismatch or SoftwareOnly records.
            cmd.CommandText = @"
                    SELECT (
                        EXISTS (
                            SELECT 1 FROM DeviceEmployees de
                            LEFT JOIN Employees e
                                ON e.BiometricId = de.BiometricId OR e.EmpCode = de.BiometricId
                            WHERE e.Id IS NULL
                        )
                        OR
                        EXISTS (
                            SELECT 1 FROM DeviceEmployees de
                            JOIN Employees e
                                ON e.BiometricId = de.BiometricId OR e.EmpCode = de.BiometricId
                            WHERE LOWER(TRIM(de.EmployeeName)) != LOWER(TRIM(e.EmployeeName))
                        )
                    )";
            // The OR of two EXISTS results is 1 when either holds, so comparing with 1 gives the
            // boolean.
            return Convert.ToInt32(cmd.ExecuteScalar()) == 1;
        }
        #endregion

        #region AppSettings
        /// <summary>
        /// Key is the primary key, so saving replaces any previous value; a null value is stored as
        /// an empty string.
        /// </summary>
        public static void SaveSetting(string key, string value)
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "INSERT OR REPLACE INTO AppSettings (Key, Value) VALUES (@k, @v)";
            cmd.Parameters.AddWithValue("@k", key);
            cmd.Parameters.AddWithValue("@v", value ?? "");
            cmd.ExecuteNonQuery();
        }

        /// <summary>
        /// ExecuteScalar returns null only when the key has no row. The Value column is NOT NULL,
        /// so a stored empty string comes back as empty rather than as defaultValue.
        /// </summary>
        public static string GetSetting(string key, string defaultValue = "")
        {
            using var conn = new SqliteConnection(ConnectionString);
            conn.Open();
            var cmd = conn.CreateCommand();
            cmd.CommandText = "SELECT Value FROM AppSettings WHERE Key = @k";
            cmd.Parameters.AddWithValue("@k", key);
            var result = cmd.ExecuteScalar();
            return result != null ? result.ToString() : defaultValue;
        }
        #endregion
    }
}
