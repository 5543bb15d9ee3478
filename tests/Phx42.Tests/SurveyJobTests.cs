/*
 * Drives the survey pages of the running app with text commands on the simulated phx42-0001, and
 * tests the CSV import/export and PPM averaging services directly. The private helpers chain those
 * commands: OpenSurveys connects and opens a mode, NewSurvey and NewComponent create data through
 * the Snappy menu, and PickListValue fills a pick-list popup. Each helper waits for the text its
 * command leads to before returning the screen. Results are checked both on screen and in the
 * survey's SQLite file, found through KnownFilePaths and the app's file manager. Screens mark
 * tappable items with bracketed numbers, which several waits rely on.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using Cyvotro.Common.IO;
using Cyvotro.Common.Services;
using Phx42.Models;
using Phx42.Services;
using SQLite;
using Xunit;

namespace Phx42.Tests
{
    /// <summary>
    /// Issue 11: the survey pages reached from the app menu, on the simulated phx42-0001.
    /// </summary>
    public class SurveyJobTests
    {
        /// <summary>
        /// Column header of a normal-mode export; the fifteen- and ten-second modes insert extra
        /// columns into it with Replace.
        /// </summary>
        private const string Header = "ID,Tag ID,Equipment,PPM,Net,Background,Comments,Analyzer,Tech ID,Type,Size,Location,Area,Leaking Part,Responsible Party,Date,Time";

        /// <summary>
        /// Page title waited for whenever the survey components page should be showing.
        /// </summary>
        private const string Page = "SurveyComponentsPage";

        /// <summary>
        /// Title of the page for entering a component's fields.
        /// </summary>
        private const string ComponentPage = "Create New Component";

        /// <summary>
        /// Shorthand for RunningApp.Do, which returns the screen text after the command.
        /// </summary>
        private static string Do(string command) => RunningApp.Do(command);

        /// <summary>Runs the command, then waits for the text it leads to.</summary>
        private static string Do(string command, string until)
        {
            // The command's own screen is dropped; the caller gets the screen the wait returns
            // once the text shows.
            Do(command);
            return Do("wait " + until);
        }

        /// <summary>Connects to phx42-0001 and opens a survey mode from the menu.</summary>
        private static string OpenSurveys(string mode, string responseFactor = null)
        {
            RunningApp.Home();
            RunningApp.Connect("phx42-0001");
            Do("up");
            // The response factor is set from the menu before the mode opens, so the survey page
            // uses it.
            if (responseFactor != null) ResponseFactor(responseFactor);
            return Do("tap " + mode, Page);
        }

        /// <summary>Saves the response factor on the settings page, from the open menu and back to it.</summary>
        private static void ResponseFactor(string value)
        {
            Do("tap Settings", "SettingsPage");
            // Entry 2 on the settings page takes the response factor.
            Do("type 2 " + value);
            // Saving leads to the readings page, and up returns to the menu that OpenSurveys
            // expects.
            Do("tap Save", "LimitedReadingsPage");
            Do("up");
        }

        private static string NewSurvey(string name)
        {
            Do("tap Snappy");
            // The Snappy prompt offers New, Import and Export; New opens the create dialog.
            Do("answer New", "Create A New Survey File");
            Do("type Survey " + name);
            // Create makes the survey's SQLite file and returns to the components page with the
            // new survey selected.
            return Do("tap Create", Page);
        }

        private static string NewComponent(string survey, string tag)
        {
            NewSurvey(survey);
            // A tech ID must be typed before Add New is enabled.
            Do("type Tech T1");
            Do("tap Add New", ComponentPage);
            // Entry 1 on the component page is the tag ID, the one field OK requires.
            Do("type 1 " + tag);
            return Do("tap OK");
        }

        /// <summary>Types into the entry of the pick-list popup and takes it.</summary>
        private static void PickListValue(string screen, string value)
        {
            // The popup's entry is the last numbered entry on screen, so its number is taken from
            // the last match.
            var entry = Regex.Matches(screen, @"\[(\d+)\] entry : ").Last().Groups[1].Value;
            Do($"type {entry} {value}");
            Do("tap OK");
        }

        /// <summary>
        /// Resolved from the running app's container, so callers need the app started first.
        /// </summary>
        private static IFileManager Files => StaticData.Container.Resolve<IFileManager>();

        /// <summary>
        /// Each survey is its own .sqlite file named after the survey; exports go to a separate
        /// folder as name.csv.
        /// </summary>
        private static string SurveyPath(string name) => Path.Combine(KnownFilePaths.GetSurveyComponentsDirectory(Files), name + ".sqlite");

        private static string ExportPath(string name) => Path.Combine(KnownFilePaths.GetSurveyComponentsExportDirectory(Files), name + ".csv");

        [Fact]
        public void NewSurveyIsMadeAndSelectedAndTheTenSecondModeHoldsLogReading()
        {
            // The Fast 10 mode shows an average PPM field on the survey page.
            Assert.Contains("Avg ppm", OpenSurveys("Fast 10"));
            var screen = NewSurvey("ten1");
            Assert.Contains("picker Survey File: ten1", screen);
            Assert.True(File.Exists(SurveyPath("ten1")));
            Assert.Contains("(Add New Component) disabled", screen);
            screen = Do("type Tech T1");
            Assert.DoesNotContain("(Add New Component) disabled", screen);
            // Log Reading stays held in this mode until the five-minute average is ready.
            Assert.Contains("(Log Reading) disabled", screen);
            // The tap lands on the cover over the held button.
            var cover = Regex.Match(screen, @"\[(\d+)\] \[\d+\] \(Log Reading\)").Groups[1].Value;
            Assert.Contains("Please wait 5 more minutes for average PPM", Do("tap " + cover));
            // OK closes the alert.
            Do("answer OK");
        }

        [Fact]
        public void ComponentsAreAddedEditedWithPickListsAndDeleted()
        {
            OpenSurveys("Survey Components");
            NewSurvey("comps");
            Do("type Tech T1");
            Do("tap Add New", ComponentPage);
            // OK refuses the tap until a tag is typed.
            Assert.Contains("that is disabled", Do("tap OK"));
            Do("type 1 V-1");
            Do("tap OK");
            // Field 2 opens the pick list for the component type.
            PickListValue(Do("tap 2"), "Valve");
            // Entry 6 is the location.
            Do("type 6 Rack 3");
            Assert.Contains("V-1 | Valve", Do("tap Done", "V-1 | Valve"));
            // Waits until the Component buttons carry tap numbers again, so View/Edit can be
            // tapped.
            Do("wait Component)  [");
            Assert.Contains("entry : \"Rack 3\"", Do("tap View/Edit", ComponentPage));
            var screen = Do("tap 2");
            // The pick list marks the current type in brackets.
            Assert.Contains("(Valve)", screen);
            PickListValue(screen, "Ball");
            Assert.Contains("V-1 | Ball", Do("tap Done", "V-1 | Ball"));
            using (var db = new SQLiteConnection(SurveyPath("comps")))
            {
                // Picking a new type adds it to the Type pick list while Valve stays, so both are
                // listed in the order they were added.
                Assert.Equal(new[] { "Valve", "Ball" }, db.Table<PicklistItem>().ToArray().Where(p => p.Type == "Type").Select(p => p.Value));
                Assert.Equal("Rack 3", db.Table<Component>().Single().Location);
            }
            // The page picks the edited row again two seconds after coming back; until then its grid
            // takes no taps, so the rows have no numbers.
            Do("wait ] V-1 |");
            // With V-1 selected again, Delete asks for confirmation.
            Assert.Contains("Are you sure you want to delete this tag?", Do("tap Delete"));
            // After Yes the row is gone, and the Component buttons are disabled because nothing is
            // selected.
            Assert.DoesNotContain("V-1", Do("answer Yes", "Component) disabled"));
            using (var db = new SQLiteConnection(SurveyPath("comps")))
                Assert.Empty(db.Table<Component>().ToArray());
        }

        [Fact]
        public void LeakReadingsAreSavedOnceInNormalModeAndAtEachIntervalInTheFifteenSecondMode()
        {
            // The response factor scales the background as it scales the readings.
            OpenSurveys("Survey Components", "2");
            NewComponent("leaks", "L-1");
            // Log Reading opens the reading page, whose Ignite button shows while the flame is
            // out.
            Assert.Contains("(Ignite)", Do("tap Log Reading", "(Ignite)"));
            var screen = Do("tap Ignite");
            // Waits up to ten more steps for the Ignite button to go; the assert then fails if it
            // never did.
            for (var i = 0; i < 10 && screen.Contains("(Ignite)"); i++)
                screen = Do("wait 1");
            Assert.DoesNotContain("(Ignite)", screen);
            // 2.4690 is the background read with the response factor of 2 applied.
            Assert.Contains("Background  2.4690", Do("tap Set Background"));
            PickListValue(Do("tap Set Emission"), "Stem");
            Do("wait Emission Pt  Stem");
            Do("tap Start");
            Do("tap Stop", "Back to Component");
            // The row gives the tag, PPM 2.47, background 2.469 and the emission point, all from
            // the single reading Stop saved.
            Assert.Contains("L-1 | 2.47 | 2.469 | Stem", Do("tap Back to Component", "L-1 | 2.47 | 2.469 | Stem"));

            // Returns to the menu to set the factor to 1 and reopen the survey in the
            // fifteen-second mode.
            Do("up", "LimitedReadingsPage");
            Do("up");
            ResponseFactor("1");
            Do("tap Snappy 15", Page);
            Do("pick Survey leaks");
            Do("type Tech T1");
            Do("wait ] L-1 |");
            Do("tap L-1");
            Assert.Contains("Detector Temp", Do("tap Log Reading", "LogReading2Page"));
            Do("tap Start");
            // Runs past one fifteen-second interval so that an interval reading is saved.
            Do("wait 16");
            Do("tap Stop", "Back to Component");
            // A poll after Stop, with the page still open, saves nothing.
            int Saved() { using (var db = new SQLiteConnection(SurveyPath("leaks"))) return db.Table<Inspection>().Count(); }
            var saved = Saved();
            var polled = new TaskCompletionSource<bool>();
            // Subscribing only now means the first poll seen comes after Stop; 20 seconds is the
            // longest the test waits for it.
            StaticData.Container.Resolve<IntervalPoller>().Polled += (sender, e) => polled.TrySetResult(true);
            Assert.True(polled.Task.Wait(TimeSpan.FromSeconds(20)));
            Assert.Equal(saved, Saved());
            // With factor 1 the row shows 1.23, about half the 2.47 logged with factor 2.
            Assert.Contains("L-1 | 1.23 | ", Do("tap Back to Component", "L-1 | 1.23 | "));
            using (var db = new SQLiteConnection(SurveyPath("leaks")))
            {
                var inspections = db.Table<Inspection>().ToArray();
                // The normal-mode reading is saved once: PPM 2.47 minus background 2.469 leaves
                // net 0.001.
                Assert.Single(inspections, i => i.LeakingPart == "Stem" && i.Ppm == 2.47m && i.Background == 2.469m && i.Net == 0.001m && i.TechId == "T1");
                // The fifteen-second reading also records the detector temperature and the
                // analyzer serial.
                Assert.Contains(inspections, i => i.InternalTemp == 111 && i.Analyzer == "phx42-0001");
            }
        }

        [Fact]
        public void ImportTakesOnlyCsvFilesAsksBeforeOverwritingAndOffersTheImportedLeakingParts()
        {
            OpenSurveys("Survey Components");
            var dir = KnownFilePaths.GetSurveyComponentsImportDirectory(Files);
            Directory.CreateDirectory(dir);
            var csv = Path.Combine(dir, "site.csv");
            // T-100 gets two readings with the same fields and today's date, at 10:00 and 11:00;
            // T-200 gets none.
            var t100 = "\n1,T-100,Valve,12.5,10.5,2,,phx42-0001,AB,Gate,2in,Rack,North,Stem,Ops," + DateTime.Now.ToString("d");
            File.WriteAllText(csv, Header + t100 + ",10:00:00" + t100 + ",11:00:00\n2,T-200,Pump,,,,,,,Seal,,Yard,South,,Ops,,\n");
            // bad.csv lacks most columns and has a non-numeric ID; its import is expected to end
            // in an Error alert.
            File.WriteAllText(Path.Combine(dir, "bad.csv"), "ID,Tag ID\nx,T-1\n");
            File.WriteAllText(Path.Combine(dir, "site.txt"), "not a survey");
            Do("tap Snappy");
            Do("answer Import", "Import Survey File");
            Do("tap Browse", "waiting for a file");
            // A .txt file is refused at Browse, before any import.
            Assert.Contains("Please choose a .csv file", Do("file " + Path.Combine(dir, "site.txt"), "Incorrect file"));
            Do("answer OK");
            Do("tap Browse", "waiting for a file");
            Do("file " + Path.Combine(dir, "bad.csv"), "\"bad\"");
            Assert.Contains("*** alert: Error ***", Do("tap Import", "alert: Error"));
            Do("answer OK");
            Do("tap Browse", "waiting for a file");
            // The survey name defaults to the file name without its extension.
            Assert.Contains("entry Survey Name: \"site\"", Do("file " + csv, "\"site\""));
            Do("tap Import", Page);
            // Picking the survey lists both tags, and T-100's row shows its imported fields.
            var screen = Do("pick Survey site", "T-200");
            Assert.Contains("T-100 | Valve | North | 12.5 | 2 | Stem", screen);
            Assert.Contains("T-200 | Pump | South", screen);
            // The Area filter keeps only the components in South.
            screen = Do("pick Area South");
            Assert.DoesNotContain("T-100", screen);
            Assert.Contains("T-200", screen);

            Do("tap Snappy");
            Do("answer Import", "Import Survey File");
            Do("tap Browse", "waiting for a file");
            Do("file " + csv, "\"site\"");
            // Importing site again would replace the survey, so the app asks; Cancel keeps the
            // existing one.
            Assert.Contains("Survey file already exists", Do("tap Import"));
            Do("answer Cancel");
            Do("back", Page);

            Do("pick Area North");
            Do("type Tech T1");
            Do("wait ] T-100 |");
            Do("tap T-100");
            Do("tap Log Reading", "LogReadingPage");
            // Stem, imported as T-100's leaking part, is offered in the emission pick list.
            Assert.Contains("(Stem)", Do("tap Set Emission"));
            Do("tap Cancel");
            // T-100 has a row for each of its two readings; deleting it takes both.
            Do("back", Page);
            // Waits until the rows carry tap numbers again before tapping T-100.
            Do("wait ] T-100 |");
            Do("tap T-100");
            Do("tap Delete");
            Assert.DoesNotContain("T-100", Do("answer Yes", "Component) disabled"));
        }

        [Fact]
        public void ExportWritesTheSurveyInItsModesFormatAndAsksBeforeOverwriting()
        {
            // Snappy 15 exports add an InternalTemp column after Background.
            OpenSurveys("Snappy 15");
            NewComponent("exp15", "E-1");
            Do("tap Done", Page);
            Do("tap Snappy");
            // When no file is there yet, Export writes the survey straight to its export path.
            Do("answer Export", "Export Complete");
            Do("answer OK");
            var path = ExportPath("exp15");
            var lines = File.ReadAllLines(path);
            Assert.Equal(Header.Replace("Background,", "Background,InternalTemp,"), lines[0]);
            Assert.StartsWith("1,E-1,", lines[1]);
            // The file is overwritten with a marker, so a refused re-export shows up as the marker
            // surviving.
            File.WriteAllText(path, "kept");
            Do("tap Snappy");
            Assert.Contains("The file exp15.csv already exists", Do("answer Export"));
            Do("answer No");
            Assert.Equal("kept", File.ReadAllText(path));
            // A new survey under the same name would empty this one, so the app asks first.
            Do("tap Snappy");
            Do("answer New", "Create A New Survey File");
            Do("type Survey exp15");
            Assert.Contains("Survey file already exists", Do("tap Create"));
            Do("answer Cancel");
        }

        [Fact]
        public void CsvImportAndTheExportsOfTheThreeModesKeepTheirColumns()
        {
            RunningApp.Start();
            // The service is resolved from the app's container and used without the UI.
            var service = StaticData.Container.Resolve<ICsvImportExportService>();
            // Today at 10:20:30, the time carried by the CSV's row.
            var when = DateTime.Today.AddHours(10).AddMinutes(20).AddSeconds(30);
            var csv = Path.Combine(KnownFilePaths.GetSurveyComponentsImportDirectory(Files), "rules.csv");
            // The survey page makes these folders before it imports or exports.
            Directory.CreateDirectory(Path.GetDirectoryName(csv));
            Directory.CreateDirectory(Path.GetDirectoryName(SurveyPath("rules")));
            Directory.CreateDirectory(Path.GetDirectoryName(ExportPath("rules")));
            // CRLF lines with a blank one, a quoted comma, an empty first cell, and a component with no reading.
            File.WriteAllText(csv, "Comments,ID,Tag ID,Equipment,Type,Area,Leaking Part,PPM,Background,Date,Time\r\n"
                                   + $"\"near, pump\",7,A-1,Valve,Gate,North,Stem,5.5,1.5,{when:d},10:20:30\r\n\r\n,8,B-2,Pump,Seal,South,,,,,\r\n");
            // Columns are matched by header name, not position, so their order here differs from
            // an export's.
            service.ImportCsv(csv, "rules");
            using (var db = new SQLiteConnection(SurveyPath("rules")))
            {
                var picks = db.Table<PicklistItem>().ToArray().Where(p => p.Value != "").Select(p => p.Type + "=" + p.Value);
                // Equipment values fill the Type list and the Type column fills SubType; each
                // distinct value appears once, and the filter above leaves out empty ones.
                Assert.Equal(new[] { "Type=Valve", "Type=Pump", "SubType=Gate", "SubType=Seal", "Area=North", "Area=South", "EmissionPoint=Stem" }, picks);
                // Only A-1 has readings, so one Inspection is made; its date and time cells
                // combine into one DateTime.
                Assert.Equal(when, db.Table<Inspection>().Single().DateTime);
                // The quotes around the comma are removed on import, and the empty first cell
                // gives an empty comment.
                Assert.Equal(new[] { "near, pump", "" }, db.Table<Component>().ToArray().Select(c => c.Comment));
            }

            // Expected export values for A-1: the comment is quoted again, SubType Gate comes back
            // under Type, missing numbers are 0, and Time uses HH:mm:ss tt.
            var a = new Dictionary<string, string>
            {
                ["ID"] = "7", ["Tag ID"] = "A-1", ["Equipment"] = "Valve", ["PPM"] = "5.5", ["AveragePPM"] = "0", ["Net"] = "0",
                ["Background"] = "1.5", ["InternalTemp"] = "0", ["Comments"] = "\"near, pump\"", ["Type"] = "Gate", ["Area"] = "North",
                ["Leaking Part"] = "Stem", ["Date"] = when.ToString("d"), ["Time"] = when.ToString("HH:mm:ss tt")
            };
            // B-2 had no reading, so only its component fields are exported and every other column
            // is empty.
            var b = new Dictionary<string, string> { ["ID"] = "8", ["Tag ID"] = "B-2", ["Equipment"] = "Pump", ["Type"] = "Seal", ["Area"] = "South" };
            // Each mode pairs its export method with the header it writes: fifteen-second adds
            // InternalTemp, and ten-second adds AveragePPM and InternalTemp.
            var modes = new (Action<string> export, string header)[]
            {
                (service.ExportToCsv, Header),
                (service.ExportToCsvFifteenSec, Header.Replace("Background,", "Background,InternalTemp,")),
                (service.ExportToCsvTenSec, Header.Replace("PPM,Net,Background,", "PPM,AveragePPM,Net,Background,InternalTemp,"))
            };
            foreach (var (export, header) in modes)
            {
                // All three exports write to the same path, so each check reads the file the
                // latest export replaced.
                export("rules");
                // Row builds the expected line in the header's own column order, leaving columns
                // without a value empty.
                string Row(Dictionary<string, string> values) => string.Join(",", header.Split(',').Select(h => values.TryGetValue(h, out var v) ? v : ""));
                Assert.Equal(new[] { header, Row(a), Row(b) }, File.ReadAllLines(ExportPath("rules")));
            }
        }

        [Fact]
        public async Task TheTenSecondAverageCountsEachPollOnceHoweverOftenTheSurveyPageOpens()
        {
            RunningApp.Start();
            var log = StaticData.Container.Resolve<ILoggingService>();
            // A fresh poller and average service, separate from the app's, so no page feeds them
            // polls.
            var poller = new IntervalPoller(log);
            var average = new PpmAverageService(poller, log);
            var device = new MockPhx42DeviceService("phx42-avg") { IsRunning = true };
            // Before any polls the average needs five minutes and reports −1.
            Assert.Equal(5, average.MinutesRemaining);
            Assert.Equal(-1, average.PpmAverage);
            // The survey page starts averaging each time it is shown.
            average.StartAveraging(device);
            // A second start must not count each poll twice; a doubled count would reach readiness
            // in about half as many polls.
            average.StartAveraging(device);
            var polls = 0;
            var ready = new TaskCompletionSource<int>();
            poller.Polled += (sender, e) => Interlocked.Increment(ref polls);
            // The poll count at the moment readiness is raised is captured once.
            average.IsAverageReadyChanged += (sender, e) => ready.TrySetResult(polls);
            // StartPolling(0) gives the shortest interval, so the polls come quickly.
            poller.StartPolling(0);
            var counted = await ready.Task.WaitAsync(TimeSpan.FromSeconds(20));
            poller.StopPolling();
            // The message adds one because the service subscribed to Polled before this counter,
            // so the poll that completes the average may not be counted yet.
            Assert.True(counted >= 29, $"ready after {counted + 1} polls");
            Assert.Equal(0, average.MinutesRemaining);
        }
    }
}
