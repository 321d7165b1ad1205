/*
 * Decides whether setup is done by looking for a per-user registry value and, failing that, a
 * marker file in the app data folder. MarkCompleted tries to write both, each with the current UTC
 * time, so either one alone is enough to skip the wizard.
 */
using System;
using System.IO;
using Microsoft.Win32;
using AttendanceManager.Database;

namespace AttendanceManager.Helpers
{
    static class FirstRunDetector
    {
        private const string RegistryPath = @"Software\Pellalix\AttendanceManager";
        private const string RegistryKey  = "SetupCompleted";
        private static string MarkerFile  => Path.Combine(DbManager.AppDataDir, ".setup_completed");

        public static bool IsFirstRun()
        {
            // Check registry first
            try
            {
                using var key = Registry.CurrentUser.OpenSubKey(RegistryPath);
                // Only the value's presence counts, not its content, and a registry error falls
                // through to the file check.
                if (key?.GetValue(RegistryKey) != null) return false;
            }
            catch { }

            // Fallback: marker file
            return !File.Exists(MarkerFile);
        }

        public static void MarkCompleted()
        {
            try
            {
                using var key = Registry.CurrentUser.CreateSubKey(RegistryPath);
                key?.SetValue(RegistryKey, DateTime.UtcNow.ToString("o"), RegistryValueKind.String);
            }
            catch { }

            try
            {
                Directory.CreateDirectory(DbManager.AppDataDir);
                File.WriteAllText(MarkerFile, DateTime.UtcNow.ToString("o"));
            }
            catch { }
        }
    }
}
