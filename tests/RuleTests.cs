/*
 * Tests the launcher's rules group by group, mostly through a Launcher whose private members are
 * driven by reflection. They cover which news source wins, event countdowns and which events are
 * painted, which paths an update may write and what each failure shows, when the hash cache trusts
 * a record, the order of Play's refusals, which files Guard reports and how IniFile edits a file.
 * Some tests build HashCache, IniFile or Guard directly without a form.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Windows.Forms;
using Xunit;

namespace FenriLix.Tests
{
    // The rules that the jobs rest on, a test for each group.
    public class RuleTests
    {
        [Fact]
        public void SiteNewsWinsInEitherOrderUnlessTheSiteHasNone()
        {
            using (Launcher l = new Launcher(false))
            {
                // Site feed first, then the server feed: the site's news must survive the later
                // load.
                l.Call("LoadSiteFeedAsync");
                Launcher.WaitFor(() => l.Get<bool>("_siteLoaded"));
                l.Call("LoadFeedAsync");
                // Four link buttons mark the end of the server feed load.
                Launcher.WaitFor(() => l.Get<FlowLayoutPanel>("_links").Controls.Count == 4);
                Assert.Equal("Winter festival", l.Get<LauncherFeed>("_feed").News[0].Title);
                // The subtitle joins the server's season text with the site's first news title.
                Assert.Equal("Season 6 Episode 3  \u2022  Winter festival", l.Get<LauncherFeed>("_feed").Subtitle);
            }
            // A site.json with an empty news list must not replace anything, even when it arrives
            // last.
            using (Launcher l = new Launcher(false, data => File.WriteAllText(Path.Combine(data, "site.json"), "{\"news\":[]}")))
            {
                l.Call("LoadFeedAsync");
                Launcher.WaitFor(() => l.Get<FlowLayoutPanel>("_links").Controls.Count == 4);
                l.Call("LoadSiteFeedAsync");
                // A non-null _events list is taken as the sign that the site fetch has finished.
                Launcher.WaitFor(() => l.Get<List<EventItem>>("_events") != null);
                Assert.False(l.Get<bool>("_siteLoaded"));
                Assert.Equal("Patch notes 6.3.1", l.Get<LauncherFeed>("_feed").News[0].Title);
            }
        }

        [Fact]
        public void EventsCountDownDropEndedOnesAndRefetchPastTheirStart()
        {
            using (Launcher l = new Launcher(false))
            {
                // 90000 s is 25 h, shown as days and hours; 5400 s is 1 h 30 min; 61 s rounds up
                // to 2 min; 0 is LIVE.
                Assert.Equal("in 1 d 1 h", l.Call("Countdown", 90000));
                Assert.Equal("in 1 h 30 min", l.Call("Countdown", 5400));
                Assert.Equal("in 2 min", l.Call("Countdown", 61));
                Assert.Equal("LIVE", l.Call("Countdown", 0));
                EventItem soon = new EventItem { Name = "Soon", CountdownSeconds = 900 };
                // Paints the events panel into a 980x580 bitmap and returns the PNG bytes, so two
                // lists can be compared by their pixels.
                Func<EventItem[], byte[]> paint = delegate (EventItem[] events)
                {
                    l.Set("_events", events.ToList());
                    // _eventsAt set to now makes each CountdownSeconds count from this moment.
                    l.Set("_eventsAt", DateTime.UtcNow);
                    using (Bitmap bitmap = new Bitmap(980, 580))
                    using (MemoryStream png = new MemoryStream())
                    {
                        using (Graphics g = Graphics.FromImage(bitmap)) { l.Call("PaintEvents", g); }
                        bitmap.Save(png, ImageFormat.Png);
                        return png.ToArray();
                    }
                };
                byte[] alone = paint(new[] { soon });
                // An event 61 s past its start with no duration paints nothing, so the image
                // equals the one with only "Soon".
                Assert.Equal(alone, paint(new[] { soon, new EventItem { Name = "Ended", CountdownSeconds = -61 } }));
                // With a two-minute duration the same start is still running and gets drawn.
                Assert.NotEqual(alone, paint(new[] { soon, new EventItem { Name = "Running", CountdownSeconds = -61, DurationMinutes = 2 } }));

                // An event more than a minute past its start makes the next tick fetch the list again.
                l.Set("_events", new List<EventItem> { new EventItem { Name = "Past", CountdownSeconds = -100 } });
                l.Set("_eventsAt", DateTime.UtcNow);
                // Calling the timer's protected OnTick raises its Tick at once instead of waiting
                // for the interval.
                Launcher.Invoke(l.Get<Timer>("_eventsTimer"), "OnTick", EventArgs.Empty);
                // Three is the number of events the server's data holds.
                Launcher.WaitFor(() => l.Get<List<EventItem>>("_events").Count == 3);
            }
        }

        [Fact]
        public void UpdateSkipsUnsafePathsKeepsKeepFilesAndReportsFailures()
        {
            using (Launcher l = new Launcher(false))
            {
                foreach (string path in new[] { "../outside.exe", "/etc/passwd", " ", "LAUNCHER.CACHE" })
                {
                    // Rejected: a parent step, a rooted path, blank text, and the cache file name
                    // in any letter case.
                    Assert.False((bool)l.Call("IsSafeRelativePath", path));
                }
                Assert.True((bool)l.Call("IsSafeRelativePath", "Data/items.txt"));
                // config.ini is written before the first update so the test can check that updates
                // leave it as found.
                File.WriteAllText(l["config.ini"], "[GAME SETTINGS]\nLanguage=Polski\n");
                // A folder in the way of the download makes every try of that file fail.
                Directory.CreateDirectory(l["Data/items.txt.download"]);
                l.Form.Show();
                Launcher.WaitFor(() => !l.Get<bool>("_busy"));
                // A download that fails on every try ends the update with an error, names the file
                // and keeps Play disabled.
                Assert.Equal("Update error", l.Get<string>("_status"));
                Assert.StartsWith("Could not download Data/items.txt", l.Get<string>("_detail"));
                Assert.False(l.Get<GoldButton>("_play").Enabled);

                Directory.Delete(l["Data/items.txt.download"]);
                l.Call("StartUpdate", false);
                Launcher.WaitFor(() => l.Ready);
                Assert.Equal("[GAME SETTINGS]\nLanguage=Polski\n", File.ReadAllText(l["config.ini"]));

                // With the server gone the form is not ready, yet Play stays enabled, unlike after
                // a download error.
                l.Server.Stop();
                l.Call("StartUpdate", false);
                Launcher.WaitFor(() => !l.Get<bool>("_busy"));
                Assert.Equal("No connection to the update server", l.Get<string>("_status"));
                Assert.False(l.Get<bool>("_ready"));
                Assert.True(l.Get<GoldButton>("_play").Enabled);
            }
        }

        [Fact]
        public void HashCacheTrustsARecordOnlyWhileSizeAndTimeStay()
        {
            string dir = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            // Works on a temp folder directly, with no form.
            string file = Path.Combine(dir, "a.txt"), cachePath = Path.Combine(dir, "launcher.cache");
            DateTime time = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
            File.WriteAllText(file, "one");
            // A fixed write time lets the test put the same time back after changing the content.
            File.SetLastWriteTimeUtc(file, time);
            string one = Hash.File(file);
            HashCache cache = new HashCache(cachePath);
            Assert.Equal(one, cache.GetHash("a.txt", file));
            cache.Save();

            File.WriteAllText(file, "two");
            File.SetLastWriteTimeUtc(file, time);
            // "two" has the same 3-byte size and time as "one", so a cache loaded from the saved
            // file returns the old hash.
            Assert.Equal(one, new HashCache(cachePath).GetHash("a.txt", file));
            // One second later the record no longer matches and the file is hashed again.
            File.SetLastWriteTimeUtc(file, time.AddSeconds(1));
            Assert.Equal(Hash.File(file), new HashCache(cachePath).GetHash("a.txt", file));

            File.WriteAllText(file, "three");
            File.SetLastWriteTimeUtc(file, time);
            // "three" is 5 bytes, so the size alone makes the record stale despite the same time.
            Assert.Equal(Hash.File(file), new HashCache(cachePath).GetHash("a.txt", file));

            // The first cache still holds "one" at that size and time; cleared, it hashes again.
            File.WriteAllText(file, "two");
            File.SetLastWriteTimeUtc(file, time);
            cache.Clear();
            Assert.Equal(Hash.File(file), cache.GetHash("a.txt", file));
        }

        [Fact]
        public void PlayRefusesEachFailedCheckWithItsMessage()
        {
            using (Launcher l = new Launcher(false))
            {
                Action play = () => l.Call("Play");
                // The install folder is empty, so the executable check refuses first.
                Assert.Contains("Not found: FenriLixGame.exe", Launcher.Dialog(play));
                File.WriteAllText(l["FenriLixGame.exe"], "older game");
                // An executable that no update has checked is refused next.
                Assert.Contains("The game files were not checked", Launcher.Dialog(play));
                l.Form.Show();
                Launcher.WaitFor(() => l.Ready);

                byte[] items = File.ReadAllBytes(l["Data/items.txt"]);
                File.AppendAllText(l["Data/items.txt"], "4 Katana\n");
                // After a finished update, an extra line in a checked file is named in the
                // message.
                Assert.Contains("A game file was modified: Data/items.txt", Launcher.Dialog(play));
                File.WriteAllBytes(l["Data/items.txt"], items);

                // Copies sleep under the name cheatengine and runs it for 30 s so a process by
                // that name exists; this needs a Unix cp.
                Process.Start("cp", "/bin/sleep " + l["cheatengine"]).WaitForExit();
                using (Process cheat = Process.Start(l["cheatengine"], "30"))
                {
                    Assert.Contains("A forbidden program was detected: cheatengine", Launcher.Dialog(play));
                    cheat.Kill();
                    cheat.WaitForExit();
                }
                // Once that process is gone, the guard finds nothing.
                Assert.Null(Guard.FindCheat());

                // A ticket server that answers with an error page.
                using (HttpListener site = new HttpListener())
                {
                    site.Prefixes.Add("http://127.0.0.1:" + Launcher.FreePort() + "/");
                    site.Start();
                    // Answers a single request with an HTML page where the ticket response is
                    // expected.
                    site.BeginGetContext(delegate (IAsyncResult r)
                    {
                        HttpListenerResponse page = site.EndGetContext(r).Response;
                        byte[] body = Encoding.ASCII.GetBytes("<html>Error</html>");
                        page.OutputStream.Write(body, 0, body.Length);
                        page.Close();
                    }, null);
                    // Changed after the form was built; the test expects Play to read the variable
                    // when it runs.
                    Environment.SetEnvironmentVariable("FENRILIX_SERVER", site.Prefixes.First());
                    Assert.Contains("invalid server response", Launcher.Dialog(play));
                }
                // No check passed, so no game process was started.
                Assert.Null(l.Get<Process>("_game"));
            }
        }

        [Fact]
        public void GuardFindsAModifiedFileButNotKeepMissingOrUntouchedOnes()
        {
            using (Launcher l = new Launcher())
            {
                Launcher.WaitFor(() => l.Ready);
                Manifest manifest = l.Get<Manifest>("_manifest");
                File.AppendAllText(l["config.ini"], "Gamma=2\n");
                File.Delete(l["FenriLixGame.exe"]);
                // A changed config.ini and a deleted executable are both ignored, so neither a
                // kept file nor a missing one counts as modified.
                Assert.Null(Guard.FindModifiedFile(l.Dir, manifest));
                File.WriteAllText(l["Data/items.txt"], "1 Short Sword of Doom\n");
                // The modified file is reported by its manifest path with forward slashes.
                Assert.Equal("Data/items.txt", Guard.FindModifiedFile(l.Dir, manifest));
            }
        }

        [Fact]
        public void IniFileSetsKeysAndKeepsEveryOtherLine()
        {
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N") + ".ini");
            IniFile missing = new IniFile(path);
            // A missing file reads as empty: no section, no key, null.
            Assert.Null(missing.Get("GAME SETTINGS", "Language"));
            File.WriteAllLines(path, new[] { "; FenriLix", "[GAME SETTINGS]", "Language = Deutsch", "Music=1", "", "[OTHER]", "Language=Klingon" });
            IniFile ini = new IniFile(path);
            // Section and key names match in any case, and spaces around "=" are trimmed from the
            // value.
            Assert.Equal("Deutsch", ini.Get("game settings", "LANGUAGE"));
            ini.Set("GAME SETTINGS", "Language", "English");
            ini.Set("GAME SETTINGS", "Sound", "0");
            ini.Set("CONNECTION SETTINGS", "ServerPort", "44406");
            ini.Save();
            // Comment, blank line and other section stay; a changed key is rewritten without
            // spaces, a new key follows the section's last key, and a new section goes at the end.
            Assert.Equal(new[] { "; FenriLix", "[GAME SETTINGS]", "Language=English", "Music=1", "Sound=0", "", "[OTHER]", "Language=Klingon", "[CONNECTION SETTINGS]", "ServerPort=44406" }, File.ReadAllLines(path));
        }
    }
}
