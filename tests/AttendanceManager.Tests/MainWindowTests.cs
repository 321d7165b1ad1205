/*
 * Start and main window: the setup wizard's sign-up, posted to or queued for the script endpoint,
 * the sidebar's views and footer count, and the update check against a local endpoint.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using AttendanceManager.Database;
using AttendanceManager.Forms;
using AttendanceManager.Helpers;
using AttendanceManager.Models;

namespace AttendanceManager.Tests
{
    /// <summary>
    /// Drives the setup wizard, GoogleSheetReporter and the main window through Reflect, calling
    /// the methods their buttons call, so no dialog or click is needed.
    /// </summary>
    public class MainWindowTests : TestEnv
    {
        /// <summary>
        /// A local script endpoint: answers every GET with the given JSON and records POST bodies.
        /// </summary>
        sealed class Endpoint : IDisposable
        {
            readonly HttpListener _listener = new HttpListener();
            /// <summary>
            /// The listener thread adds to this list while the test thread reads it, so every
            /// access takes a lock on the list itself.
            /// </summary>
            public readonly List<string> Posts = new List<string>();

            public Endpoint(string getReply)
            {
                // Binding to port 0 lets the OS choose a free loopback port; the probe is stopped
                // at once so the HttpListener can take that port.
                var probe = new TcpListener(IPAddress.Loopback, 0);
                probe.Start();
                int port = ((IPEndPoint)probe.LocalEndpoint).Port;
                probe.Stop();
                _listener.Prefixes.Add($"http://127.0.0.1:{port}/");
                _listener.Start();
                // The code under test reads its endpoint from this variable; it stays set after
                // disposal, and a later Endpoint overwrites it.
                Environment.SetEnvironmentVariable("ATTENDANCE_SCRIPT_URL", $"http://127.0.0.1:{port}/");
                Task.Run(() =>
                {
                    // Requests are served one at a time; once Dispose stops the listener,
                    // GetContext throws inside this task and the loop ends.
                    while (_listener.IsListening)
                    {
                        var ctx = _listener.GetContext();
                        // Every request gets the same reply whatever its method, but only POST
                        // bodies are recorded.
                        using (var r = new StreamReader(ctx.Request.InputStream))
                            if (ctx.Request.HttpMethod == "POST") lock (Posts) Posts.Add(r.ReadToEnd());
                        var body = Encoding.UTF8.GetBytes(getReply);
                        ctx.Response.OutputStream.Write(body, 0, body.Length);
                        ctx.Response.Close();
                    }
                });
            }

            /// <summary>
            /// Errors from stopping are swallowed, so leaving a using block cannot hide the test's
            /// own result.
            /// </summary>
            public void Dispose() { try { _listener.Stop(); } catch { } }
        }

        static void Until(Func<bool> done)
        {
            // Pumps the WinForms message loop up to 500 times with 10 ms pauses, about five
            // seconds, so continuations posted to the UI thread can run; the final assert turns a
            // timeout into a failure.
            for (int i = 0; i < 500 && !done(); i++) { Application.DoEvents(); Thread.Sleep(10); }
            Assert.True(done());
        }

        /// <summary>
        /// Every field gets a valid value, so a test can blank a single field to check validation;
        /// index 1 picks the second item of each combo.
        /// </summary>
        static frmSetupWizard FilledWizard()
        {
            var wizard = new frmSetupWizard();
            Reflect.Get<TextBox>(wizard, "txtAdminName").Text = "Jamal Uddin";
            Reflect.Get<TextBox>(wizard, "txtCompanyName").Text = "Acme";
            Reflect.Get<TextBox>(wizard, "txtPhone").Text = "01700 000000";
            Reflect.Get<TextBox>(wizard, "txtBranches").Text = "2";
            Reflect.Get<ComboBox>(wizard, "cboEmployees").SelectedIndex = 1;
            Reflect.Get<ComboBox>(wizard, "cboUseCase").SelectedIndex = 1;
            return wizard;
        }

        [Fact]
        public void SignUpSavesSettingsPostsTheRecordAndEndsTheFirstRun()
        {
            using var endpoint = new Endpoint("{}");
            // The sign-up must start from a first-run state for the later IsFirstRun check to
            // prove anything.
            Assert.True(FirstRunDetector.IsFirstRun());
            using (var wizard = FilledWizard())
            {
                Reflect.Call(wizard, "DoSignUp");
                Assert.Equal(DialogResult.OK, wizard.DialogResult);
            }
            // The post is sent asynchronously, so the test waits for exactly one body before
            // reading Posts[0].
            Until(() => { lock (endpoint.Posts) return endpoint.Posts.Count == 1; });
            Assert.Contains("\"adminName\":\"Jamal Uddin\"", endpoint.Posts[0]);
            Assert.Equal("Acme", DbManager.GetSetting("CompanyName"));
            Assert.False(FirstRunDetector.IsFirstRun());
        }

        [Fact]
        public void SignUpRefusesMissingFieldsAndQueuesWhenTheEndpointIsDown()
        {
            using (var wizard = FilledWizard())
            {
                // A phone made only of whitespace counts as missing: the wizard must not close
                // with OK, and the first run continues.
                Reflect.Get<TextBox>(wizard, "txtPhone").Text = " ";
                Reflect.Call(wizard, "DoSignUp");
                Assert.NotEqual(DialogResult.OK, wizard.DialogResult);
                Assert.True(FirstRunDetector.IsFirstRun());
            }

            // Nothing answers on this port, so the post fails and the payload is stored in
            // PendingSignupPayload.
            Environment.SetEnvironmentVariable("ATTENDANCE_SCRIPT_URL", "http://127.0.0.1:9/");
            // Running the async call on a pool thread and blocking on it keeps its continuations
            // off the test thread.
            Task.Run(() => GoogleSheetReporter.SubmitOrQueueAsync("{\"adminName\":\"Queued\"}")).Wait();
            Assert.Contains("Queued", DbManager.GetSetting("PendingSignupPayload"));

            using var endpoint = new Endpoint("{}");
            // The new endpoint replaces the URL; flushing must post the queued JSON unchanged and
            // then reset the setting to an empty string.
            Task.Run(GoogleSheetReporter.TryFlushPendingAsync).Wait();
            Assert.Equal("{\"adminName\":\"Queued\"}", endpoint.Posts.Single());
            Assert.Equal("", DbManager.GetSetting("PendingSignupPayload"));
        }

        [Fact]
        public void SidebarOpensEachViewAndFooterCountsEmployees()
        {
            DbManager.UpsertEmployee(new Employee { EmpCode = "1", EmployeeName = "Ana" });
            var main = new frmMain();
            var content = Reflect.Get<Panel>(main, "panelContent");
            foreach (var (button, view) in new[] { ("btnOfficeManagement", typeof(frmOfficeManagement)),
                ("btnEmployees", typeof(frmEmployees)), ("btnAttendance", typeof(frmAttendance)),
                ("btnReport", typeof(frmReport)), ("btnDevices", typeof(frmDevices)) })
            {
                // Single also asserts the panel hosts exactly one view before and after each
                // click.
                var previous = content.Controls.Cast<Control>().Single();
                // OnClick raises the button's Click event as a real click would; the replaced view
                // must then be disposed.
                Reflect.Call(Reflect.Get<Button>(main, button), "OnClick", EventArgs.Empty);
                Assert.IsType(view, content.Controls.Cast<Control>().Single());
                Assert.True(previous.IsDisposed);
            }
            Assert.StartsWith("Employees: 1", Reflect.Get<Label>(main, "lblCounts").Text);
        }

        [Fact]
        public void UpdateCheckKeepsANewerVersionOnly()
        {
            // Parts compare as numbers, so 10 beats 9 even though "1.2.10" sorts before "1.2.9" as
            // text.
            Assert.True(GoogleSheetReporter.IsNewerVersion("1.2.10", "1.2.9"));
            Assert.False(GoogleSheetReporter.IsNewerVersion("v1.3", "1.0.0"));
            // A version older than the app's own is not kept.
            Assert.False(GoogleSheetReporter.IsNewerVersion("1.0.0", AppInfo.Version));

            using (new Endpoint("{\"version\":\"9.0.0\",\"notes\":\"n\",\"downloadUrl\":\"u\"}"))
            {
                var main = new frmMain();
                Reflect.Call(main, "CheckForUpdateOnStartup");
                // The check finishes asynchronously, so the test pumps messages until the field
                // holds the advertised version.
                Until(() => Reflect.Get<GoogleSheetReporter.UpdateInfo>(main, "_pendingUpdate")?.Version == "9.0.0");
            }
            using (new Endpoint("{\"version\":\"1.0.0\"}"))
            {
                var main = new frmMain();
                Reflect.Call(main, "CheckForUpdateOnStartup");
                // A null field cannot tell "not yet" from "never", so after one pump the test
                // waits 300 ms and pumps again before asserting nothing was kept.
                Until(() => true);
                Thread.Sleep(300); Application.DoEvents();
                Assert.Null(Reflect.Get<GoogleSheetReporter.UpdateInfo>(main, "_pendingUpdate"));
            }
        }
    }
}
