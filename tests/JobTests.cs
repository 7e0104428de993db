using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace FenriLix.Tests
{
    // One test a job of the launcher, through MainForm against the stand-in server.
    public class JobTests
    {
        [Fact]
        public void StartOpensTheWindowAndPaintsTheDownloadedBackground()
        {
            using (Launcher l = new Launcher(false, data => new Bitmap(16, 16).Save(Path.Combine(data, "background.jpg"), ImageFormat.Jpeg)))
            {
                Assert.Equal(new Size(980, 580), l.Form.ClientSize);
                Assert.Equal("Connecting to the update server...", l.Get<string>("_status"));
                Assert.Equal("\u2715", l.Get<Control>("_close").Text);
                Assert.Equal("\u2014", l.Get<Control>("_minimize").Text);
                l.Form.Show();
                Launcher.WaitFor(() => l.Get<Image>("_background") != null);
            }
        }

        [Fact]
        public void UpdateFillsAFreshFolderAndEnablesPlay()
        {
            using (Launcher l = new Launcher(false))
            {
                File.WriteAllText(l["main.exe"], "older client");
                l.Form.Show();
                Launcher.WaitFor(() => l.Ready);
                Assert.Equal("The game is ready!", l.Get<string>("_status"));
                Assert.Equal("Files updated: 3", l.Get<string>("_detail"));
                Assert.Equal("6.3.1", l.Get<string>("_clientVersion"));
                Assert.True(l.Get<GoldButton>("_play").Enabled);
                Assert.False(File.Exists(l["main.exe"]));
                foreach (string file in new[] { "FenriLixGame.exe", "config.ini", "Data/items.txt" })
                {
                    Assert.Equal(File.ReadAllBytes(Path.Combine(l.Data, "files", file)), File.ReadAllBytes(l[file]));
                }
            }
        }

        [Fact]
        public void RepairDownloadsAFileChangedBehindTheHashCache()
        {
            using (Launcher l = new Launcher())
            {
                Launcher.WaitFor(() => l.Ready);
                string items = l["Data/items.txt"];
                byte[] good = File.ReadAllBytes(items), bad = (byte[])good.Clone();
                bad[0] ^= 1;
                // A time in whole seconds, which the file system keeps exactly; the first update
                // records the hash at that time.
                DateTime time = new DateTime(2026, 12, 1, 0, 0, 0, DateTimeKind.Utc);
                File.SetLastWriteTimeUtc(items, time);
                l.Call("StartUpdate", false);
                Launcher.WaitFor(() => l.Ready);
                File.WriteAllBytes(items, bad);
                File.SetLastWriteTimeUtc(items, time);

                l.Call("StartUpdate", false);
                Launcher.WaitFor(() => l.Ready);
                Assert.Equal(bad, File.ReadAllBytes(items));

                Launcher.Click(l.Get<GoldButton>("_repair"));
                Launcher.WaitFor(() => l.Ready);
                Assert.Equal("Files updated: 1", l.Get<string>("_detail"));
                Assert.Equal(good, File.ReadAllBytes(items));
            }
        }

        [Fact]
        public void SelfUpdateSwapsTheLauncherInAndDeletesABadDownload()
        {
            string exe = typeof(MainForm).Assembly.Location;
            byte[] old = File.ReadAllBytes(exe), newer = old.Concat(new byte[] { 1, 2, 3 }).ToArray();
            using (Launcher l = new Launcher(false, data => File.WriteAllBytes(Path.Combine(data, "MelviNex.exe"), newer)))
            {
                Manifest wrong = new Manifest { Launcher = new ManifestLauncher { Version = "2.1.4", Sha256 = new string('0', 64) } };
                Assert.False((bool)l.Call("SelfUpdate", wrong, CancellationToken.None));
                Assert.False(File.Exists(Application.ExecutablePath + ".new"));

                File.Copy(exe, l["FenriLix.exe"]);
                Process first = Process.Start(new ProcessStartInfo("mono", "\"" + l["FenriLix.exe"] + "\"") { UseShellExecute = false });
                try
                {
                    // The game exe is downloaded by the new launcher, once it has replaced the old one.
                    Launcher.WaitFor(() => File.Exists(l["FenriLixGame.exe"]), 90);
                    Assert.True(first.WaitForExit(10000));
                    Assert.Equal(newer, File.ReadAllBytes(l["FenriLix.exe"]));
                    Assert.Equal(old, File.ReadAllBytes(l["FenriLix.exe.old"]));
                }
                finally
                {
                    Process.Start("pkill", "-f " + l.Dir).WaitForExit();
                }
            }
        }

        [Fact]
        public void PlayWritesTheConfigStartsTheGameAndClosesWithIt()
        {
            using (Launcher l = new Launcher())
            {
                Launcher.WaitFor(() => l.Ready);
                Launcher.Click(l.Get<GoldButton>("_play"));
                Process game = l.Get<Process>("_game");
                Assert.Matches("^connect /uplay.fenrilix.example /p44406 /mltoken:" + Hash.File(Application.ExecutablePath) + " /mlticket:[a-z0-9]{32}$", game.StartInfo.Arguments);
                Assert.False(l.Form.Visible);
                string ini = File.ReadAllText(l["config.ini"]);
                Assert.Contains("Language=English", ini);
                Assert.Contains("[CONNECTION SETTINGS]" + Environment.NewLine + "ServerIP=play.fenrilix.example" + Environment.NewLine + "ServerPort=44406", ini);
                Assert.False(game.WaitForExit(1000));
                game.Kill();
                Launcher.WaitFor(() => l.Form.IsDisposed);
            }
        }

        [Fact]
        public void SettingsSavesItsChoicesAndCancelKeepsTheFile()
        {
            using (Launcher l = new Launcher())
            {
                Launcher.WaitFor(() => l.Ready);
                Launcher.Dialog(() => Launcher.Click(l.Get<GoldButton>("_settings")), delegate (Form f)
                {
                    Assert.Equal("English", f.Controls.OfType<ComboBox>().First().Text);
                    f.Controls.OfType<ComboBox>().First().SelectedItem = "Polski";
                    f.Controls.OfType<CheckBox>().Last().Checked = false;
                    f.DialogResult = DialogResult.OK;
                });
                string ini = File.ReadAllText(l["config.ini"]);
                Assert.Contains("Language=Polski", ini);
                Assert.Contains("Sound=0", ini);
                Assert.Contains("ServerIP=play.fenrilix.example", ini);

                // English is set only once, so the choice stays; Cancel writes nothing.
                Launcher.Dialog(() => l.Call("ShowSettings"), delegate (Form f)
                {
                    f.Controls.OfType<ComboBox>().First().SelectedItem = "Deutsch";
                    f.DialogResult = DialogResult.Cancel;
                });
                Assert.Equal(ini, File.ReadAllText(l["config.ini"]));
            }
        }

        [Fact]
        public void NewsComesFromTheSiteAndItemsWithAUrlAreLinks()
        {
            using (Launcher l = new Launcher())
            {
                Launcher.WaitFor(() => l.Get<bool>("_siteLoaded") && l.Get<FlowLayoutPanel>("_links").Controls.Count == 4);
                LauncherFeed feed = l.Get<LauncherFeed>("_feed");
                Assert.Equal("Winter festival", feed.News[0].Title);
                Assert.Equal("Season 6 Episode 3  \u2022  Winter festival", feed.Subtitle);
                Assert.Equal(3, feed.Info.Count);
                l.Form.Refresh();
                Assert.Equal(new[] { "https://fenrilix.example/news/winter", "https://fenrilix.example/news/631" }, l.Get<List<KeyValuePair<RectangleF, string>>>("_newsHits").Select(h => h.Value));
                l.Call("OnHover", null, new MouseEventArgs(MouseButtons.None, 0, 60, 200, 0));
                Assert.Equal(Cursors.Hand, l.Form.Cursor);
                l.Call("OnHover", null, new MouseEventArgs(MouseButtons.None, 0, 60, 300, 0));
                Assert.Equal(Cursors.Default, l.Form.Cursor);
            }
        }

        [Fact]
        public void EventsListTheSitesEventsLessTheHiddenOnes()
        {
            using (Launcher l = new Launcher())
            {
                Launcher.WaitFor(() => l.Get<List<EventItem>>("_events") != null);
                Assert.Equal(new[] { "Blood Castle", "Golden Invasion", "Castle Siege" }, l.Get<List<EventItem>>("_events").Select(e => e.Name));
            }
        }

        [Fact]
        public void StatusShowsThePlayersThenOfflineWhenTheServerStops()
        {
            using (Launcher l = new Launcher(false))
            using (TcpClient player = new TcpClient("127.0.0.1", 44406))
            {
                l.Form.Show();
                Launcher.WaitFor(() => l.Get<bool?>("_serverOnline") == true && l.Get<bool>("_siteLoaded"));
                Assert.Equal(1, l.Get<int?>("_players"));
                l.Server.Stop();
                l.Call("RefreshServerStatus");
                Launcher.WaitFor(() => l.Get<bool?>("_serverOnline") == false);
                Assert.Equal("Winter festival", l.Get<LauncherFeed>("_feed").News[0].Title);
            }
        }

        [Fact]
        public void LinksStartAsTheDefaultsAndComeFromTheFeed()
        {
            using (Launcher l = new Launcher(false))
            {
                Func<string[]> links = () => l.Get<FlowLayoutPanel>("_links").Controls.Cast<LinkLabelButton>().Select(b => b.Text + " " + b.Url).ToArray();
                Assert.Equal(new[] { "Website https://fenrilix.example/", "Register https://fenrilix.example/register", "Ranking https://fenrilix.example/ranking" }, links());
                l.Form.Show();
                Launcher.WaitFor(() => links().Length == 4);
                Assert.Equal("Discord https://fenrilix.example/discord", links()[2]);
            }
        }

        [Fact]
        public void WindowCloseButtonClosesIt()
        {
            // Minimizing needs a window manager, which Xvfb alone does not run.
            using (Launcher l = new Launcher())
            {
                Launcher.Click(l.Get<Control>("_close"));
                Launcher.WaitFor(() => l.Form.IsDisposed);
            }
        }
    }
}
