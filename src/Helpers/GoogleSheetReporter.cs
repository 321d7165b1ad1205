/*
 * Posts the sign-up record as JSON to an online script endpoint and reads the latest version from
 * that same endpoint. A failed post is saved as a single pending setting, which
 * TryFlushPendingAsync resends at a later start and clears once it succeeds. Version lookups
 * return null on any failure instead of throwing.
 */
using System;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;

namespace AttendanceManager.Helpers
{
    static class GoogleSheetReporter
    {
        /// <summary>
        /// One client is shared by all calls; the 15-second timeout makes a hung request fail, so a
        /// sign-up gets queued.
        /// </summary>
        private static readonly HttpClient _http = new HttpClient
        {
            Timeout = TimeSpan.FromSeconds(15)
        };

        /// <summary>
        /// Only one payload is kept, so a later failed send overwrites an earlier queued one.
        /// </summary>
        const string PendingPayloadKey = "PendingSignupPayload";
        /// <summary>
        /// The environment variable ATTENDANCE_SCRIPT_URL, when set, points both calls elsewhere,
        /// such as at the stand-in endpoint in stubs/ on this machine.
        /// </summary>
        static string ScriptUrl => Environment.GetEnvironmentVariable("ATTENDANCE_SCRIPT_URL")
            ?? @"https://script.google.com/macros/s/YOUR_SCRIPT_DEPLOYMENT_ID/exec";

        /// <summary>
        /// The timestamp is UTC in a fixed format and a blank industry is sent as "—"; the other
        /// fields go as given.
        /// </summary>
        public static string BuildSignUpPayload(string adminName, string companyName,
            string phone, string employees, string branches, string useCase, string industry)
            => JsonSerializer.Serialize(new
            {
                timestamp = DateTime.UtcNow.ToString("yyyy-MM-dd HH:mm:ss"),
                adminName,
                companyName,
                phone,
                employees,
                branches,
                useCase,
                industry = string.IsNullOrWhiteSpace(industry) ? "—" : industry,
                machineName = Environment.MachineName,
                appVersion = AppInfo.Version
            });

        public static async Task SubmitJsonAsync(string json)
        {
            var content = new StringContent(json, Encoding.UTF8, "application/json");
            var response = await _http.PostAsync(ScriptUrl, content);
            // A non-success status becomes an exception, which callers handle like a network
            // failure.
            response.EnsureSuccessStatusCode();
        }

        public static async Task SubmitOrQueueAsync(string json)
        {
            try { await SubmitJsonAsync(json); }
            catch
            {
                Database.DbManager.SaveSetting(PendingPayloadKey, json);
            }
        }

        public static async Task TryFlushPendingAsync()
        {
            var pending = Database.DbManager.GetSetting(PendingPayloadKey, "");
            if (string.IsNullOrWhiteSpace(pending)) return;
            try
            {
                await SubmitJsonAsync(pending);
                // Cleared with an empty string, which the whitespace check above treats as nothing
                // pending.
                Database.DbManager.SaveSetting(PendingPayloadKey, "");
            }
            catch { }
        }

        public class UpdateInfo
        {
            public string Version { get; set; } = "";
            public string DownloadUrl { get; set; } = "";
            public string Notes { get; set; } = "";
        }

        // GET the same Apps Script URL to get version info
        public static async Task<UpdateInfo?> GetLatestVersionInfoAsync()
        {
            try
            {
                var response = await _http.GetAsync(ScriptUrl);
                response.EnsureSuccessStatusCode();
                var json = await response.Content.ReadAsStringAsync();
                using var doc = JsonDocument.Parse(json);
                var root = doc.RootElement;
                // A reply without "version", a non-JSON body or a non-string value all end in
                // null, via this return or the catch.
                if (!root.TryGetProperty("version", out var vEl)) return null;
                return new UpdateInfo
                {
                    Version = vEl.GetString()?.Trim() ?? "",
                    DownloadUrl = root.TryGetProperty("downloadUrl", out var dlEl) ? (dlEl.GetString() ?? "").Trim() : "",
                    Notes = root.TryGetProperty("notes", out var nEl) ? (nEl.GetString() ?? "").Trim() : ""
                };
            }
            catch { return null; }
        }

        /// <summary>
        /// Compares numeric parts, so "1.2.10" beats "1.2.9"; if either string fails to parse, such
        /// as "v1.3", the result is false.
        /// </summary>
        public static bool IsNewerVersion(string latest, string current)
            => Version.TryParse(latest, out var l) && Version.TryParse(current, out var c) && l > c;
    }
}
