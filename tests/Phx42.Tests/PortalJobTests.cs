using System;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json.Linq;
using Phx42.ViewModels;
using Xunit;

namespace Phx42.Tests
{
    /// <summary>
    /// Issue 9's jobs through the running app: the portal login, the self check (phx42 and phx21),
    /// reporting an app issue and the phx42 settings page.
    /// </summary>
    public class PortalJobTests
    {
        /// <summary>
        /// A portal user with no sites, used to reach the no site IDs notice.
        /// </summary>
        const string Trainee = "trainee@example.com";

        static string Do(string command) => RunningApp.Do(command);

        static void Connect(string unit, string portalUrl = null)
        {
            RunningApp.Home(portalUrl);
            Assert.Contains("=== LimitedReadingsPage ===", RunningApp.Connect(unit));
        }

        static string Menu(string item)
        {
            // The item is tapped after one up step from the page on show, which is how the callers
            // reach the menu from the readings page.
            Do("up");
            return Do("tap " + item);
        }

        /// <summary>
        /// A GET on the portal stand-in as the technician; null when it has no such thing.
        /// </summary>
        static JObject Portal(string path)
        {
            using var http = new HttpClient();
            var request = new HttpRequestMessage(HttpMethod.Get, RunningApp.PortalUrl + "/api/" + path);
            // The password is URL-encoded before it is joined to the user with a colon and
            // Base64-encoded, so its & and ! are sent in that encoded form.
            request.Headers.Authorization = new AuthenticationHeaderValue("Basic",
                Convert.ToBase64String(Encoding.UTF8.GetBytes(RunningApp.User + ":" + WebUtility.UrlEncode(RunningApp.Password))));
            var response = http.Send(request);
            // A missing issue or upload gives a failed status and so null instead of an exception,
            // and Issues and Uploads use that null to find the end of their numbered runs.
            return response.IsSuccessStatusCode ? JObject.Parse(response.Content.ReadAsStringAsync().Result) : null;
        }

        /// <summary>
        /// The newest issue (the portal numbers them from EW-1001), once there are more than before.
        /// </summary>
        static JObject NewIssue(int before)
        {
            // Polls up to 100 times at 200 ms, about 20 s, for the count to rise; for example,
            // with before 2 and one new issue, Issues gives 3 and EW-1003 is fetched. If the count
            // never rises, the newest old issue (or null) comes back and the caller's asserts fail
            // on it.
            for (var tries = 0; tries < 100 && Issues() == before; tries++) Thread.Sleep(200);
            return Portal($"issues/EW-{1000 + Issues()}");
        }

        static int Issues()
        {
            // Fetches EW-1001, EW-1002 and so on until the first miss, so with EW-1001 to EW-1003
            // present it makes four GETs and returns 3; a gap in the numbers ends the count there.
            var count = 0;
            while (Portal($"issues/EW-{1001 + count}") != null) count++;
            return count;
        }

        /// <summary>
        /// Waits for the text through a self check's long steps (one wait gives up after 30 s).
        /// </summary>
        static string WaitLong(string text)
        {
            var screen = Do("wait " + text);
            // A reply that starts with not on the screen means one wait ran out; up to 20 more
            // waits follow, and the last reply comes back even if the text never showed.
            for (var tries = 0; tries < 20 && screen.StartsWith("not on the screen"); tries++) screen = Do("wait " + text);
            return screen;
        }

        /// <summary>
        /// Starts a self check of the unit for the site and answers the probe check; gives the
        /// number of issues filed before it.
        /// </summary>
        static int StartSelfCheckPastTheProbe(string unit, string site)
        {
            Connect(unit);
            Menu("Self Check");
            RunningApp.Login();
            Do("wait SelfCheckPage");
            Do("pick 2 " + site);
            // Counted after the site is picked and just before Start, so NewIssue(before) finds
            // only the issue that this run files.
            var before = Issues();
            Do("tap Start Self Check");
            // The run waits on the probe check dialog until its OK is tapped.
            WaitLong("Probe Check");
            Do("tap OK");
            return before;
        }

        /// <summary>Answers Continue to the Are you sure? that back shows over failed steps.</summary>
        static string ContinueLeaving()
        {
            Do("wait Are you sure");
            Do("answer Continue");
            return Do("wait LimitedReadingsPage");
        }

        static JObject[] Uploads() =>
            Enumerable.Range(1, int.MaxValue - 1).Select(i => Portal("uploads/" + i)).TakeWhile(u => u != null).ToArray();

        /// <summary>
        /// Sorted so that tests compare an issue's log types without depending on the order the
        /// uploads were attached.
        /// </summary>
        static int[] Types(JObject issue) => issue["Uploads"].Select(u => (int)u["LogFileType"]).OrderBy(t => t).ToArray();

        [Fact]
        public void PortalLoginChecksTheCredentialsGoesOnAndIsRememberedForTheDay()
        {
            Connect("phx21-1000");
            var screen = Menu("Self Check");
            Assert.Contains("=== EWLoginPage ===", screen);
            // Login stays disabled with only the email filled in and enables once any password is
            // typed, so the wrong one reaches the portal and is turned down there.
            Assert.Contains("(Login) disabled", Do("type Email " + RunningApp.User));
            Assert.DoesNotContain("(Login) disabled", Do("type Password wrong"));
            Do("tap Login");
            Assert.Contains("Invalid login credentials", Do("wait Invalid"));
            Do("answer OK");
            Do("type Password " + RunningApp.Password);
            // Item 3 is the Remember me switch; tapping it turns it on here, which is why the next
            // start shows the login filled in with the switch on.
            Do("tap 3");
            Do("tap Login");
            Assert.Contains("=== SelfCheck21Page ===", Do("wait SelfCheck21Page"));

            // The app starts again: the login is filled in, and its password (with & and !) still works;
            // logging in without Remember me forgets it.
            Connect("phx21-1000");
            screen = Menu("Self Check");
            // The masked password shows twelve characters, the length of the stored password.
            Assert.Contains("entry Email: \"tech@example.com\"", screen);
            Assert.Contains("entry Password: \"************\"", screen);
            Assert.Contains("switch on", screen);
            // Tapping the switch again turns Remember me off for this login, so the start after it
            // shows an empty email.
            Do("tap 3");
            Do("tap Login");
            Assert.Contains("=== SelfCheck21Page ===", Do("wait SelfCheck21Page"));
            Connect("phx21-1000");
            Assert.Contains("entry Email: \"\"", Menu("Self Check"));
        }

        [Fact]
        public void LoginWithThePortalDownSaysSoAndAUserWithoutSitesCannotSelfCheck()
        {
            // Nothing listens on a free local port, so every portal call from the app fails as it
            // would with no connection.
            Connect("phx21-1000", $"http://127.0.0.1:{RunningApp.FreePort()}");
            Assert.Contains("=== EWLoginPage ===", Menu("Prepare To Ship"));
            RunningApp.Login();
            Assert.Contains("No internet connection", Do("wait internet"));
            Do("answer OK");

            Connect("phx42-0004");
            Menu("Self Check");
            // This user logs in but has no sites, so after the notice the app goes back to the
            // login page.
            RunningApp.Login(Trainee, "New Hire 100%");
            Assert.Contains("No site IDs were found for your username", Do("wait No site IDs"));
            Assert.Contains("=== EWLoginPage ===", Do("answer OK"));
        }

        [Fact]
        public void SelfCheckOnAPhx42ShowsEachStepAndFilesTheResultWithTheLogs()
        {
            Connect("phx42-0001");
            Menu("Self Check");
            RunningApp.Login();
            Do("wait SelfCheckPage");
            // Picking the site shows the address stored for it.
            Assert.Contains("100 Example Road", Do("pick 2 NORTH-PLANT"));
            // Edit empties the address and, after two short waits on the pool, puts it back in the
            // editors; what is typed while they are empty is lost, so type once they show it again.
            var model = RunningApp.PageModel<SelfCheckPageViewModel>();
            var emptied = false;
            var shownAgain = new ManualResetEventSlim();
            // The handler marks the moment Address is set to null, then releases the wait on the
            // first non-null value after that, which is the reload that Edit starts.
            model.PropertyChanged += (s, e) =>
            {
                if (e.PropertyName != nameof(model.Address)) return;
                if (model.Address == null) emptied = true;
                else if (emptied) shownAgain.Set();
            };
            Do("tap Edit");
            Assert.True(shownAgain.Wait(TimeSpan.FromSeconds(30)));
            Assert.Contains("editor : \"555-0111\"", Do("type 555-0100 555-0111"));
            Assert.Contains("555-0111", Do("tap Update Address"));
            Assert.Equal("555-0111", (string)Portal("sites/1001/address")["Telephone"]);

            var before = Issues();
            Do("tap Start Self Check");
            var screen = WaitLong("Probe Check");
            // Battery Serial has already passed by the time the probe check dialog shows.
            Assert.Contains("Battery Serial  Passed", screen);
            // The first back closes the probe check dialog without its OK.
            Do("back");
            Do("back");
            Assert.Contains("=== LimitedReadingsPage ===", ContinueLeaving());

            // Leaving a run that has failed steps cancels it, even while it waits on that dialog;
            // it is still filed, with the logs.
            var issue = NewIssue(before);
            Assert.Equal("phx42-0001", (string)issue["Phx42Serial"]);
            Assert.Equal("NORTH-PLANT", (string)issue["SiteId"]);
            Assert.False((bool)issue["IsIssue"]);
            Assert.Equal(new[] { "Non-Issue", "self check was cancelled" }, issue["Issues"].Select(i => (string)i));
            // A cancelled phx42 run is filed with log types 0, 1, 2 and 4, whereas the phx21 run
            // and the app issue report carry only 1, 2 and 4.
            Assert.Equal(new[] { 0, 1, 2, 4 }, Types(issue));

            // The site chosen is chosen again next time.
            Assert.Contains("picker : NORTH-PLANT", Menu("Self Check"));

            // A run left before any step failed is cancelled and not filed: it ends on the page
            // left behind, which then shows its OK.
            model = RunningApp.PageModel<SelfCheckPageViewModel>();
            // The model was read before Start, because after back the top page is the readings
            // page, and PageModel would then give that page's model.
            before = Issues();
            Do("tap Start Self Check");
            Do("back");
            Assert.Contains("=== LimitedReadingsPage ===", Do("wait LimitedReadingsPage"));
            // OkVisible on the model of the page left behind shows that the cancelled run has
            // ended, so checking the count afterward proves nothing was filed.
            Assert.True(SpinWait.SpinUntil(() => model.OkVisible, TimeSpan.FromSeconds(60)));
            Assert.Equal(before, Issues());
        }

        [Fact]
        public void SelfCheckOnAPhx42LeftAtTheNoFilterCheckFailureIsCancelledAndFiled()
        {
            var before = StartSelfCheckPastTheProbe("phx42-0003", "EAST-COMPRESSOR");
            // The run stops on the filter calibration failure, offering to proceed, and is left
            // there without an answer.
            Assert.Contains("(Proceed with self check)", WaitLong("Filter calibration failed"));
            Do("back");
            Do("back");
            Assert.Contains("=== LimitedReadingsPage ===", ContinueLeaving());
            // The issue filed for the cancelled run carries the same two entries as one cancelled
            // at the probe check.
            Assert.Equal(new[] { "Non-Issue", "self check was cancelled" }, NewIssue(before)["Issues"].Select(i => (string)i));
        }

        [Fact]
        public void SelfCheckOnAPhx42LeftAfterItEndedWithFailuresIsFiled()
        {
            var before = StartSelfCheckPastTheProbe("phx42-0002", "RIVERSIDE-TERMINAL");
            Assert.Contains("ambient pA", WaitLong("(Submit Issue)"));
            // Only one back here, against two for the runs left while a dialog was open.
            Do("back");
            Assert.Contains("=== LimitedReadingsPage ===", ContinueLeaving());
            var issue = NewIssue(before);
            Assert.Equal("RIVERSIDE-TERMINAL", (string)issue["SiteId"]);
            // When the finished run is left without submitting, the first entry is still
            // Non-Issue, and the failure texts follow it.
            Assert.Equal("Non-Issue", (string)issue["Issues"][0]);
            Assert.Contains("Battery must be fully charged or charging.", issue["Issues"].Select(i => (string)i));
        }

        [Fact]
        public void SelfCheckOnAPhx21RunsItsStepsWithTheUserAndFilesTheFailuresAsAnIssue()
        {
            Connect("phx21-1000");
            Menu("Self Check");
            RunningApp.Login();
            Do("wait SelfCheck21Page");
            Do("pick 1 EAST-COMPRESSOR");
            var before = Issues();
            Do("tap Start Self Check");
            // The four prompts come in this order, and each one holds the run until its OK is
            // tapped.
            foreach (var prompt in new[] { "disconnected from a charger", "Connect a charger", "Disconnect the charger", "block the probe" })
            {
                Do("wait " + prompt);
                Do("tap OK");
            }

            // The unit's readings take the pump checks to their 30 s limits.
            var screen = Do("wait (Submit Issue)");
            // Up to four waits in all, which allows for the two 30 s pump checks.
            for (var tries = 0; tries < 3 && screen.StartsWith("not on the screen"); tries++) screen = Do("wait (Submit Issue)");
            Assert.Matches("Battery Voltage .*Failed", screen);
            Assert.Contains("LPH2  Failed", screen);
            // The editor's index is read from the screen's "[n] editor" text, so the note goes
            // into whichever numbered editor the result page lists.
            Do($"type {Regex.Match(screen, @"\[(\d+)\] editor").Groups[1].Value} Charger is worn");
            Do("tap Submit Issue");
            Assert.Contains("=== LimitedReadingsPage ===", Do("wait LimitedReadingsPage"));

            var issue = NewIssue(before);
            Assert.Equal("phx21-1000", (string)issue["Phx42Serial"]);
            Assert.Equal("EAST-COMPRESSOR", (string)issue["SiteId"]);
            // Submitting with a note files a real issue whose first entry is the note; the product
            // issue ids are sorted because their order is not part of the check.
            Assert.True((bool)issue["IsIssue"]);
            Assert.Equal("Charger is worn", (string)issue["Issues"][0]);
            Assert.Equal(new[] { 219, 225, 229 }, issue["ProductIssueIds"].Select(i => (int)i).OrderBy(i => i));
            Assert.Equal(new[] { 1, 2, 4 }, Types(issue));
        }

        [Fact]
        public void ReportAnAppIssueFilesItWithTheLogs()
        {
            Connect("phx42-0002");
            // Report App Issue first shows a notice, and Continue leads on to the portal login.
            Assert.Contains("Please help by adding a new issue", Menu("Report App Issue"));
            Do("answer Continue");
            RunningApp.Login();
            Assert.Contains("(Submit) disabled", Do("wait ReportIssuePage"));
            Assert.Contains("(Submit) disabled", Do("type 2 Readings freeze after an hour"));
            // Submit needs both a description and a site: it stays disabled after the description
            // is typed and enables once a site is picked.
            Assert.DoesNotContain("(Submit) disabled", Do("pick 1 RIVERSIDE-TERMINAL"));
            var before = Issues();
            Do("tap Submit");
            Assert.Contains("Issue reported to Fabrikam.  Thank you.", Do("wait Thank you"));
            Do("answer OK");

            var issue = NewIssue(before);
            Assert.Equal("Readings freeze after an hour", (string)issue["Description"]);
            Assert.Equal("RIVERSIDE-TERMINAL", (string)issue["SiteId"]);
            // Marked as a software issue, unlike the self check issues.
            Assert.True((bool)issue["IsSoftware"]);
            Assert.Equal(new[] { 1, 2, 4 }, Types(issue));
        }

        [Fact]
        public void SettingsSaveTheAlarmAndResponseFactorClearCalibrationsWithTheCodeAndSendTheLogs()
        {
            Connect("phx42-0003");
            Assert.Contains("=== SettingsPage ===", Menu("Settings"));
            Do("type 1 1");
            Do("type 2 2");
            // The two replies are joined because the scaled reading and the alarm may show only
            // after the Save reply. With a factor of 2, the unit's 1.2345 becomes 2.469, shown as
            // 2.47, which is above the alarm level of 1.
            var screen = Do("tap Save") + Do("wait 1");
            Assert.Contains("PPM  2.47", screen);
            Assert.Contains("(alarm sounding)", screen);

            Menu("Settings");
            var restored = "";
            // The finally block puts back alarm 1000 and factor 1 even when a step fails, because
            // later tests in the same process expect the 1.23 reading with no alarm.
            try
            {
                // A wrong code is turned down first, then the code from StaticData.GetCodeOfTheDay
                // clears all calibrations.
                Do("type 3 WXYZ");
                Do("tap Clear Cal All");
                Assert.Contains("Incorrect code of the day", Do("wait Incorrect"));
                Do("answer OK");
                Do("type 3 " + StaticData.GetCodeOfTheDay());
                Do("tap Clear Cal All");
                Assert.Contains("All Calibration Cleared", Do("wait Cleared"));
                Do("answer OK");

                var before = Uploads().Length;
                Do("tap Submit Log As Issue");
                Do("answer Yes");
                // Counts the uploads beforehand, then polls up to 100 times at 200 ms for four new
                // ones; only the uploads after that count are checked.
                for (var tries = 0; tries < 100 && Uploads().Length < before + 4; tries++) Thread.Sleep(200);
                var uploads = Uploads().Skip(before).ToArray();
                Assert.All(uploads, u => Assert.Equal("phx42-0003", (string)u["Phx42Serial"]));
                Assert.Equal(new[] { 0, 1, 2, 4 }, uploads.Select(u => (int)u["LogFileType"]).OrderBy(t => t));
            }
            finally
            {
                Do("type 1 1000");
                Do("type 2 1");
                restored = Do("tap Save");
                // The stopped notice may arrive with the Save reply or later, so the wait runs
                // only when the reply lacks it.
                if (!restored.Contains("alarm stopped")) restored = Do("wait alarm stopped");
            }
            Assert.Contains("(alarm stopped)", restored);
            // The reading back at 1.23 shows that the factor of 1 took effect.
            Assert.Contains("PPM  1.23", Do("wait PPM  1.23"));
        }
    }
}
