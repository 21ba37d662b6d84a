/*
 * Tests SequencePlayer, Sequences and Scenes by loading show files from a per-test temp folder and
 * reading what a ColorLogger device writes to lamp.txt. xUnit builds a new instance for every
 * test, so each gets its own folder, show file and log, and Dispose removes the folder. WriteShow
 * puts the given sequences and the fixed scene list into one file, Rows parses the log back into
 * columns, and WaitFor polls for results that come from the player's threads. Cases cover scene
 * calls, time-lapse playback with pause and restart, pass limits, autostart, saving with backups
 * and reloading a changed file.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using BelvaBex;
using Xunit;

namespace SyreTra.Tests.ScenesAndSequences
{
    public class SequencePlayerTests : IDisposable
    {
        /// <summary>
        /// Endless (repeat -1) on group 1; its two scenes log brightness 10 and 11, so rows
        /// alternate.
        /// </summary>
        private const string Loop =
            "<Sequence name=\"Loop\" repeat=\"-1\"><Scenes groups=\"1\">" +
            "<Scene name=\"One\"><Setting brightness=\"10\"/></Scene>" +
            "<Scene name=\"Two\"><Setting brightness=\"11\"/></Scene></Scenes></Sequence>";
        // Picked by time of day; the 00:00 scene has no duration.
        private const string Day =
            "<Sequence name=\"Day\"><Scenes groups=\"2\">" +
            "<Scene name=\"Night\" timestart=\"00:00\"><Setting brightness=\"20\"/></Scene>" +
            "<Scene name=\"Late\" timestart=\"23:59\" duration=\"1\"><Setting brightness=\"21\"/></Scene></Scenes></Sequence>";
        /// <summary>
        /// Warm logs one B/CCT row for group 3. Red logs three: its rgb setting overrides the
        /// groups with 4, and the xy setting with a brightness gives an XY row and then a B row,
        /// both for group 3.
        /// </summary>
        private const string ShowScenes =
            "<Scenes groups=\"3\" unitbrightness=\"%\">" +
            "<Scene name=\"Warm\"><Setting cct=\"3000\" brightness=\"80\" fadetime=\"2\"/></Scene>" +
            "<Scene name=\"Red\"><Setting rgb=\"255,0,0\" groups=\"4\"/><Setting xy=\"0.3127,0.3290\" brightness=\"50\"/></Scene></Scenes>";

        /// <summary>
        /// A GUID in the name keeps parallel instances apart.
        /// </summary>
        private readonly string _dir = Path.Combine(Path.GetTempPath(), "scenes_" + Guid.NewGuid().ToString("N"));
        private readonly string _show, _log;
        private readonly ColorLogger _lamp;

        /// <summary>
        /// The logger is bound to lamp.txt before any test runs, and tests read its output through
        /// Rows.
        /// </summary>
        public SequencePlayerTests()
        {
            Directory.CreateDirectory(_dir);
            _show = Path.Combine(_dir, "show.xml");
            _log = Path.Combine(_dir, "lamp.txt");
            _lamp = new ColorLogger(_log);
            _lamp.Initialize("");
        }

        public void Dispose()
        {
            // A file still held open makes Delete throw IOException, which is ignored so cleanup
            // does not fail the test.
            try { Directory.Delete(_dir, true); } catch (IOException) { }
        }

        private void WriteShow(string sequences)
        {
            File.WriteAllText(_show, "<?xml version=\"1.0\" encoding=\"ISO-8859-1\"?>\n<Evvarix><Sequences>" +
                              sequences + "</Sequences>" + ShowScenes + "</Evvarix>");
        }

        // Logged rows without the header and the time column: group, brightness unit, cct, fadetime, mode.
        private string[][] Rows()
        {
            // FileShare.ReadWrite allows reading while the logger still holds the file for
            // writing. An IOException is retried after 50 ms while i is below 20, and the 21st one
            // is rethrown. After the header is skipped and the first column dropped, a line of
            // time, 3, 80 %, 3000, 2000, B/CCT separated by tabs becomes a row beginning [3, 80 %,
            // 3000, 2000, B/CCT].
            for (int i = 0; ; i++)
            {
                try
                {
                    using (var sr = new StreamReader(new FileStream(_log, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
                        return sr.ReadToEnd().Split(new[] { '\n' }, StringSplitOptions.RemoveEmptyEntries)
                                 .Skip(1).Select(l => l.TrimEnd('\r').Split('\t').Skip(1).ToArray()).ToArray();
                }
                catch (IOException) when (i < 20) { Thread.Sleep(50); }
            }
        }

        /// <summary>
        /// Like Poll.Until but with a 50 ms step and a 20 s default; an ArgumentException from the
        /// condition counts as not done yet.
        /// </summary>
        private static bool WaitFor(Func<bool> done, int ms = 20000)
        {
            DateTime deadline = DateTime.Now.AddMilliseconds(ms);
            while (DateTime.Now < deadline)
            {
                try { if (done()) return true; } catch (ArgumentException) { }
                Thread.Sleep(50);
            }
            return false;
        }

        [Fact]
        public void SceneCallSendsItsSettingsToTheDevice()
        {
            WriteShow(Loop);
            // As the program sets the player up: the device is added to both lists after loading.
            var player = new SequencePlayer();
            player.LoadSequences(_show, false);
            player.Sequences.AddCCD(_lamp);
            player.LoadScenes(_show);
            player.Scenes.AddCCD(_lamp);

            // Each call writes its settings to the devices in ccdList at once; Rows is read with
            // no wait.
            player.Scenes[0].Call(player.Scenes.ccdList);
            player.Scenes[1].Call(player.Scenes.ccdList);

            string[][] rows = Rows();
            // One row for Warm plus three for Red.
            Assert.Equal(4, rows.Length);
            Assert.Equal(new[] { "3", "80 %", "3000", "2000", "B/CCT" }, rows[0].Take(5));
            Assert.Equal(new[] { "4", "RGB" }, new[] { rows[1][0], rows[1][4] });
            Assert.Equal(new[] { "3", "XY" }, new[] { rows[2][0], rows[2][4] });
            Assert.Equal(new[] { "3", "50 ", "B" }, new[] { rows[3][0], rows[3][1], rows[3][4] });

            // xy outside 0..1 is refused and the RGB setting stays as it was
            SceneSettings red = player.Scenes["Red"].SettingsList[0];
            red.cie = new Evvarix.Helpers.CIECoords(1.5, 0.3);
            Assert.Equal(new[] { 0.0, 0.0 }, new[] { red.cie.x, red.cie.y });
            Assert.Equal(RALTETRAMode.RGB, red.pimode);

            // a file without a brightness unit, loaded next, has none
            File.WriteAllText(_show, File.ReadAllText(_show).Replace(" unitbrightness=\"%\"", ""));
            player.LoadScenes(_show);
            Assert.Equal("", player.Scenes.UnitOfBrightness);
            player.Dispose();
        }

        [Fact]
        public void SequencePlaysItsScenesInOrderAndObeysPauseRestartStop()
        {
            WriteShow(Loop);
            var player = new SequencePlayer(_lamp);
            player.Connect();
            Assert.True(player.Load(_show));
            var events = new List<string>();
            player.DoOnStart += (p, s) => { lock (events) events.Add("start " + s.Name); };
            player.DoOnStop += (p, s) => { lock (events) events.Add("stop " + (s == null ? "" : s.Name)); };
            player.DoBeforeNextScene += sc => { lock (events) events.Add(sc.Name); };

            // In time-lapse mode scenes in list order follow each other every 250 ms.
            player.Start(0, DateTime.Now, true);
            // Four rows mean at least two full passes.
            Assert.True(WaitFor(() => Rows().Length >= 4));
            player.Pause(0);
            Assert.True(player.Sequences.Current.isPaused);
            // The first sleep lets a scene that was already due land before counting; the second,
            // longer than two 250 ms steps, would reveal any row written while paused.
            Thread.Sleep(300);
            int paused = Rows().Length;
            Thread.Sleep(700);
            Assert.Equal(paused, Rows().Length);
            player.Restart(0);
            Assert.True(WaitFor(() => Rows().Length >= paused + 2));
            player.StopAll();
            Assert.Null(player.Sequences.Current);

            string[][] rows = Rows();
            // Even rows are scene One and odd rows scene Two, across pause and restart alike.
            for (int i = 0; i < rows.Length; i++)
                Assert.Equal(new[] { "1", i % 2 == 0 ? "10 " : "11 ", "B" }, new[] { rows[i][0], rows[i][1], rows[i][4] });
            lock (events)
            {
                // Start and stop entries contain a space and scene names from DoBeforeNextScene do
                // not, so the filter keeps only the names.
                Assert.Equal(new[] { "One", "Two", "One", "Two" }, events.Where(e => !e.Contains(" ")).Take(4));
                Assert.Contains("start Loop", events);
                Assert.Contains("stop Loop", events);
            }
            player.Dispose();
        }

        [Fact]
        public void SequenceEndsAfterItsPassesWhenTheLastSceneIsSkipped()
        {
            // Two passes; the last scene shows on pass 0 only.
            WriteShow(Loop.Replace("repeat=\"-1\"", "repeat=\"2\"").Replace("<Scene name=\"Two\">", "<Scene name=\"Two\" DisplayAtRunCount=\"0,\">"));
            var player = new SequencePlayer(_lamp);
            Assert.True(player.Load(_show));
            player.Start(0, DateTime.Now, true);
            Assert.True(WaitFor(() => !player.Sequences[0].isRunning, 5000));
            // Pass 0 plays One (10) and Two (11); pass 1 plays One and skips Two, and with two
            // passes done the sequence stops.
            Assert.Equal(new[] { "10 ", "11 ", "10 " }, Rows().Select(r => r[1]));
            player.Dispose();
        }

        [Fact]
        public void SaveThatIsDeniedThrows()
        {
            WriteShow(Loop);
            var sequences = new Sequences();
            var scenes = new Scenes((Sequence)null);
            sequences.Load(_show);
            scenes.Load(_show);
            // The tests run as root, who may write a read-only file; a folder in its place is denied.
            File.Delete(_show);
            Directory.CreateDirectory(_show);
            Assert.Throws<UnauthorizedAccessException>(() => sequences.Save());
            Assert.Throws<UnauthorizedAccessException>(() => scenes.Save());
        }

        [Fact]
        public void AutostartStartsOnlyTheSequencesMarkedAutostart()
        {
            WriteShow(Loop + Day.Replace("<Sequence name=\"Day\">", "<Sequence name=\"Day\" autostart=\"true\">"));
            // As SyreTra.InitSequencePlayer does at start: load, hook the events, autostart.
            var player = new SequencePlayer(_lamp);
            Assert.True(player.Load(_show));
            var started = new List<string>();
            player.DoOnStart += (p, s) => started.Add(s.Name);
            player.Autostart();

            // DoOnStart fires for Day only; Loop, without autostart, stays idle.
            Assert.Equal(new[] { "Day" }, started);
            Assert.False(player.Sequences[0].isRunning);
            Assert.True(player.Sequences[1].isRunning);
            // Read with no wait: Day's first row, group 2, is expected in the log when Autostart
            // returns.
            Assert.Equal("2", Rows()[0][0]);
            player.StopAll();
            player.Dispose();
        }

        [Fact]
        public void TimeOfDayAndEndlessSequencesRunAndSurviveSaveAndReload()
        {
            WriteShow(Loop + Day);
            var player = new SequencePlayer(_lamp);
            Assert.True(player.Load(_show));

            // Minute of day against 23:59 = 1439: at 14:30 it is 870, below 1439, so Night's 20 is
            // expected; only during 23:59 is it Late's 21.
            string expected = DateTime.Now.Hour * 60 + DateTime.Now.Minute >= 23 * 60 + 59 ? "21 " : "20 ";
            // Without the time-lapse flag, the scene comes from the given time, and its row is
            // read at once.
            player.Start(1, DateTime.Now);
            Assert.True(player.Sequences[1].isRunning);
            Assert.Equal(new[] { "2", expected }, Rows()[0].Take(2));
            player.StopAll();

            // Two scenes, repeat -1: more than two passes go out.
            player.Start(0, DateTime.Now, true);
            // Five group 1 rows need a third pass of the two scenes, so the endless sequence has
            // wrapped at least twice; Day's group 2 row is not counted.
            Assert.True(WaitFor(() => Rows().Count(r => r[0] == "1") >= 5));
            Assert.True(player.Sequences[0].isRunning);
            player.StopAll();

            string saved = Path.Combine(_dir, "saved.xml"), again = Path.Combine(_dir, "again.xml");
            player.SaveAs(saved);
            var reloaded = new SequencePlayer(_lamp);
            Assert.True(reloaded.Load(saved));
            // Repeat, start minutes (23 × 60 + 59 = 1439), durations and the brightness unit
            // survive the round trip; Late's duration 1 reads back as 1000, and Night, which had
            // none, as -1000.
            Assert.Equal(-1, reloaded.Sequences[0].RepeatCnt);
            Assert.Equal(new[] { 0, 23 * 60 + 59 }, reloaded.Sequences[1].Scenes.Select(s => s.MinuteStart));
            Assert.Equal(new[] { -1000, 1000 }, reloaded.Sequences[1].Scenes.Select(s => s.duration));
            Assert.Equal("%", reloaded.Scenes.UnitOfBrightness);
            reloaded.SaveAs(again);
            // Saving the reloaded player gives the same text, so save and load are stable.
            Assert.Equal(File.ReadAllText(saved), File.ReadAllText(again));
            player.Dispose();
            reloaded.Dispose();
        }

        [Fact]
        public void SaveRotatesBackupsAndAChangedFileIsReloaded()
        {
            WriteShow(Loop);
            string original = File.ReadAllText(_show);
            var player = new SequencePlayer();
            Assert.True(player.Load(_show));
            player.Sequences.AddCCD(_lamp);
            player.Scenes.AddCCD(_lamp);

            player.Sequences[0].RepeatCnt = 3;
            // Each Save moves the earlier files along: after two saves show.bak0 holds the first
            // save and show.bak1 the original.
            player.Save();
            string first = File.ReadAllText(_show);
            Assert.Contains("repeat=\"3\"", first);
            player.Sequences[0].RepeatCnt = 4;
            player.Save();
            Assert.Contains("repeat=\"4\"", File.ReadAllText(_show));
            Assert.Equal(first, File.ReadAllText(Path.Combine(_dir, "show.bak0")));
            Assert.Equal(original, File.ReadAllText(Path.Combine(_dir, "show.bak1")));

            // Changed on disk; a write that falls into the watcher's own pause is repeated.
            string changed = File.ReadAllText(_show).Replace("\"80\"", "\"90\"").Replace("Loop", "Night");
            // Brightness and sequence name both change, so the wait can tell that the new file was
            // loaded.
            bool reloaded = false;
            for (int i = 0; i < 5 && !reloaded; i++)
            {
                File.WriteAllText(_show, changed);
                // Checking ccdList as well requires the reloaded sequences to keep the device
                // added by AddCCD.
                reloaded = WaitFor(() => player.Sequences[0].Name == "Night" && player.Sequences.ccdList.Contains(_lamp), 4000);
            }
            Assert.True(reloaded);

            int before = Rows().Length;
            player.Scenes["Warm"].Call(player.Scenes.ccdList);
            // Start in time-lapse mode writes the first scene before StopAll, giving rows[1] as
            // group 1 at 10.
            player.Start(0, DateTime.Now, true);
            player.StopAll();
            string[][] rows = Rows().Skip(before).ToArray();
            Assert.Equal(new[] { "3", "90 %", "3000", "2000", "B/CCT" }, rows[0].Take(5));
            Assert.Equal(new[] { "1", "10 " }, rows[1].Take(2));

            bool broken = false;
            for (int i = 0; i < 5 && !broken; i++)
            {
                // Unclosed XML; once the reload fails, ErrorText is no longer empty.
                File.WriteAllText(_show, "<Evvarix><Scenes>");
                broken = WaitFor(() => player.Sequences.ErrorText.Length > 0, 4000);
            }
            Assert.True(broken);
            player.Dispose();
        }
    }
}
