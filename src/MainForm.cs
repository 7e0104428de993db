/*
 * Runs a borderless launcher window that checks and downloads game files, shows news, events and
 * server status, and starts the game. The Shown handler starts the feed, event and status loads on
 * pool threads and the file update on its own thread. Most background results come back to the UI
 * thread through Ui, which posts with BeginInvoke. All drawing happens in OnPaintBackground, which
 * also rebuilds the news hit areas that the mouse handlers read. UpdateWorker sets _manifest and
 * _ready, which Play needs before it launches the game and hands over to a timer that watches the
 * running process.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Timer = System.Windows.Forms.Timer;

namespace FenriLix
{
    /// <summary>
    /// Layout uses fixed pixel coordinates for the 980 by 580 client area set in the constructor.
    /// Moving a panel means changing its rectangle in the painter and in any invalidation rectangle
    /// that covers it.
    /// </summary>
    internal class MainForm : Form
    {
        /// <summary>
        /// Sent with HtCaption from OnDrag, so Windows treats a press on the client area as a press
        /// on the title bar and runs its own window move.
        /// </summary>
        private const int WmNcLButtonDown = 0xA1;
        private const int HtCaption = 0x2;

        /// <summary>
        /// Repainted on every events-timer tick. It extends the events card drawn in PaintEvents
        /// (520, 138, 430 by 332) by 2 px on each side, so the card border is redrawn too.
        /// </summary>
        private static readonly Rectangle EventsArea = new Rectangle(518, 136, 436, 336);

        /// <summary>
        /// Releases the mouse capture the form holds after MouseDown; it must run before the
        /// caption message in OnDrag.
        /// </summary>
        [DllImport("user32.dll")]
        private static extern bool ReleaseCapture();

        [DllImport("user32.dll")]
        private static extern IntPtr SendMessage(IntPtr hWnd, int msg, int wParam, int lParam);

        /// <summary>
        /// Folder of the launcher executable. Game files, the hash cache and config.ini are all
        /// resolved against it.
        /// </summary>
        private readonly string _baseDir;
        private readonly GoldButton _play, _repair, _settings;
        private readonly Control _close, _minimize;
        private readonly FlowLayoutPanel _links;
        private readonly Timer _statusTimer;
        /// <summary>
        /// Clickable news rectangles paired with their links. PaintNews rebuilds them on each
        /// paint, and OnHover and OnClickNews read them, so they follow the last drawn layout.
        /// </summary>
        private readonly List<KeyValuePair<RectangleF, string>> _newsHits = new List<KeyValuePair<RectangleF, string>>();

        private Image _background;
        /// <summary>
        /// Starts as a fresh instance so the painting code can read it before any feed has loaded.
        /// LoadFeedAsync replaces it, and LoadSiteFeedAsync overwrites its News and Subtitle.
        /// </summary>
        private LauncherFeed _feed = new LauncherFeed();
        /// <summary>
        /// Null means not loaded yet, which is drawn as "Loading...". An empty list means loaded
        /// with nothing to show.
        /// </summary>
        private List<EventItem> _events;
        private bool _siteLoaded;
        /// <summary>
        /// UTC time of the last successful events fetch. Each CountdownSeconds is relative to it,
        /// so the time elapsed since then is subtracted when drawing.
        /// </summary>
        private DateTime _eventsAt;
        private readonly Timer _eventsTimer;

        /// <summary>
        /// Text and progress of the bottom-left status area, written by SetStatus on the UI thread.
        /// _progress is a fraction that is clamped to 0..1 when drawn.
        /// </summary>
        private string _status = "Connecting to the update server...", _detail = string.Empty;
        private double _progress;
        /// <summary>
        /// True only after the last UpdateWorker run finished without error; Play refuses to launch
        /// without it.
        /// </summary>
        private bool _ready;
        /// <summary>
        /// File list from the last successful check, handed to Guard.FindModifiedFile before
        /// launch.
        /// </summary>
        private Manifest _manifest;
        /// <summary>
        /// Game process started by Play and polled by the guard timer.
        /// </summary>
        private Process _game;
        private Timer _guardTimer;
        /// <summary>
        /// Stops a second update from starting while one runs; UpdateWorker's finally block clears
        /// it.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Null until the first status check finishes, which the pill shows as CHECKING.
        /// </summary>
        private bool? _serverOnline;
        /// <summary>
        /// Player count. It stays null when the count request fails or its reply has no count.
        /// </summary>
        private int? _players;
        private string _clientVersion = "-";
        /// <summary>
        /// Token source of the current update run. Each StartUpdate replaces it, and closing the
        /// form cancels it.
        /// </summary>
        private CancellationTokenSource _cancel;

        public MainForm()
        {
            _baseDir = AppDomain.CurrentDomain.BaseDirectory;
            Text = "FenriLix";
            FormBorderStyle = FormBorderStyle.None;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(980, 580);
            // Double buffering keeps the full-form background paint from flickering on each
            // invalidate.
            DoubleBuffered = true;
            BackColor = Color.FromArgb(12, 10, 16);
            // If reading the icon fails, the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath); }
            catch { }

            // Stays disabled until UpdateWorker's finally block decides whether the game can be
            // started.
            _play = new GoldButton
            {
                Text = "PLAY",
                Primary = true,
                Enabled = false,
                Font = Theme.Font("Georgia", 16f, FontStyle.Bold),
                Bounds = new Rectangle(770, 496, 180, 56)
            };
            _play.Click += delegate { Play(); };

            _repair = new GoldButton { Text = "REPAIR FILES", Bounds = new Rectangle(620, 504, 138, 40) };
            // REPAIR FILES runs a full check, which clears the hash cache so every existing file
            // is hashed again.
            _repair.Click += delegate { StartUpdate(true); };

            _settings = new GoldButton { Text = "SETTINGS", Bounds = new Rectangle(470, 504, 138, 40) };
            _settings.Click += delegate { ShowSettings(); };

            // Both window buttons sit at the top of the borderless form, right of the status pill,
            // which always ends at x 890.
            _close = CreateWindowButton("\u2715", 944, delegate { Close(); });
            _minimize = CreateWindowButton("\u2014", 908, delegate { WindowState = FormWindowState.Minimized; });

            // Holds one LinkLabelButton per link, laid out left to right on a single row without
            // wrapping; SetLinks fills it.
            _links = new FlowLayoutPanel
            {
                Bounds = new Rectangle(28, 92, 520, 34),
                BackColor = Color.Transparent,
                FlowDirection = FlowDirection.LeftToRight,
                WrapContents = false
            };

            Controls.AddRange(new Control[] { _play, _repair, _settings, _close, _minimize, _links });
            // Default links, shown until launcher.json supplies a non-empty Links list.
            SetLinks(new List<LinkItem>
            {
                new LinkItem { Name = "Website", Url = "https://fenrilix.example/" },
                new LinkItem { Name = "Register", Url = "https://fenrilix.example/register" },
                new LinkItem { Name = "Ranking", Url = "https://fenrilix.example/ranking" }
            });

            // Form-level mouse events only fire over areas not covered by child controls, that is
            // over the painted background.
            MouseDown += OnDrag;
            MouseMove += OnHover;
            MouseClick += OnClickNews;

            // Ticks every 20 s. It redraws the countdowns on each tick and reloads the site feed
            // on every 15th tick, which is every 300 s.
            _eventsTimer = new Timer { Interval = 20000 };
            // Captured by the tick handler, so the count persists across ticks for the life of the
            // form.
            int ticks = 0;
            _eventsTimer.Tick += delegate
            {
                ticks++;
                // A reload also happens early when any event's countdown, corrected for the time
                // since _eventsAt, is more than 60 s past zero. Example: CountdownSeconds 100
                // fetched 200 s ago gives 100 - 200 = -100, which is below -60, so the feed is
                // reloaded.
                if ((ticks % 15) == 0 || (_events != null && _events.Any(delegate (EventItem ev) { return ev.CountdownSeconds - (int)(DateTime.UtcNow - _eventsAt).TotalSeconds < -60; })))
                {
                    LoadSiteFeedAsync();
                }
                // Countdowns change on every tick even without a reload, so only the events area
                // is invalidated.
                Invalidate(EventsArea);
            };

            // Polls the game server port and the player count every 30 s.
            _statusTimer = new Timer { Interval = 30000 };
            _statusTimer.Tick += delegate { RefreshServerStatus(); };

            // Loads begin once the window is shown and has a handle for BeginInvoke. The update
            // runs on its own thread and the other loads on the thread pool.
            Shown += delegate
            {
                LoadFeedAsync();
                LoadSiteFeedAsync();
                RefreshServerStatus();
                _statusTimer.Start();
                _eventsTimer.Start();
                StartUpdate(false);
            };

            FormClosing += delegate
            {
                // Cancels the update run still in progress. The worker sees the token at its next
                // check or inside a download, and exits through OperationCanceledException without
                // setting a status.
                if (_cancel != null) { _cancel.Cancel(); }
            };
        }

        /// <summary>
        /// Opens a link with the shell's default handler. Blank values are ignored, and a failure
        /// to start is swallowed without telling the user.
        /// </summary>
        public static void OpenUrl(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) { return; }
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }

        /// <summary>
        /// ORs extra bits into the class style and window style that the borderless form is created
        /// with, keeping every base flag in place.
        /// </summary>
        protected override CreateParams CreateParams
        {
            get
            {
                CreateParams cp = base.CreateParams;
                cp.ClassStyle |= 0x20000;
                cp.Style |= 0x00020000;
                return cp;
            }
        }

        /// <summary>
        /// Repaints the form and its child controls right away. When minimized the client area is
        /// empty, so nothing is done.
        /// </summary>
        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            if (WindowState != FormWindowState.Minimized && ClientSize.Width > 0)
            {
                Invalidate(true);
                Update();
            }
        }

        /// <summary>
        /// All painting is done here, back to front. First the image or the generated background,
        /// then dark fades over the lower part from y 300 and over the top 140 px. Then the title,
        /// status pill, news, events and progress, and last the 1 px gold border.
        /// </summary>
        protected override void OnPaintBackground(PaintEventArgs e)
        {
            // The gradient brushes below are built from the client width, and a zero-sized area
            // would give them empty rectangles, so painting stops.
            if (ClientSize.Width <= 0 || ClientSize.Height <= 0) { return; }
            Graphics g = e.Graphics;
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            Rectangle area = ClientRectangle;

            // The downloaded image is stretched to the client area. Until it loads, or if it
            // fails, the generated background is drawn instead.
            if (_background != null)
            {
                g.DrawImage(_background, area);
            }
            else
            {
                PaintGeneratedBackground(g, area);
            }

            using (LinearGradientBrush fade = new LinearGradientBrush(new Rectangle(0, 300, area.Width, 280), Color.FromArgb(0, 0, 0, 0), Color.FromArgb(235, 6, 5, 8), LinearGradientMode.Vertical))
            {
                g.FillRectangle(fade, 0, 300, area.Width, 280);
            }
            using (LinearGradientBrush top = new LinearGradientBrush(new Rectangle(0, 0, area.Width, 140), Color.FromArgb(200, 4, 3, 6), Color.FromArgb(0, 0, 0, 0), LinearGradientMode.Vertical))
            {
                g.FillRectangle(top, 0, 0, area.Width, 140);
            }

            PaintTitle(g);
            PaintStatusPill(g);
            PaintNews(g);
            PaintEvents(g);
            PaintProgress(g);

            using (Pen border = new Pen(Color.FromArgb(150, Theme.GoldDark), 1))
            {
                g.DrawRectangle(border, 0, 0, area.Width - 1, area.Height - 1);
            }
        }

        /// <summary>
        /// Draws the fallback background: a diagonal gradient, two soft glows, a ring ornament
        /// centred at (760, 250) and scattered dust dots.
        /// </summary>
        private void PaintGeneratedBackground(Graphics g, Rectangle bounds)
        {
            using (LinearGradientBrush bg = new LinearGradientBrush(bounds, Color.FromArgb(28, 16, 30), Color.FromArgb(6, 5, 10), LinearGradientMode.ForwardDiagonal))
            {
                g.FillRectangle(bg, bounds);
            }
            Glow(g, new RectangleF(-200, -260, 900, 700), Color.FromArgb(90, 190, 90, 30));
            Glow(g, new RectangleF(560, 60, 620, 560), Color.FromArgb(70, 70, 40, 140));
            using (Pen ring = new Pen(Color.FromArgb(28, Theme.Gold), 1.4f))
            {
                PointF c = new PointF(760, 250);
                // Rings at radius 120, 165 and 210.
                for (int r = 120; r <= 210; r += 45)
                {
                    g.DrawEllipse(ring, c.X - r, c.Y - r, r * 2, r * 2);
                }
                // Twelve spokes, one every 30 degrees (PI/6), joining the inner ring at radius 120
                // to the outer ring at 210.
                for (int i = 0; i < 12; i++)
                {
                    double a = i * Math.PI / 6;
                    g.DrawLine(ring, (float)(c.X + Math.Cos(a) * 120), (float)(c.Y + Math.Sin(a) * 120),
                        (float)(c.X + Math.Cos(a) * 210), (float)(c.Y + Math.Sin(a) * 210));
                }
            }
            // A fixed seed gives the same 90 dots on every repaint. A new seed each time would
            // make the dust jump whenever part of the form is invalidated.
            Random rnd = new Random(7);
            for (int i = 0; i < 90; i++)
            {
                float size = (float)(rnd.NextDouble() * 2.5 + 0.6);
                using (SolidBrush dust = new SolidBrush(Color.FromArgb(rnd.Next(40, 160), 255, rnd.Next(140, 210), 90)))
                {
                    g.FillEllipse(dust, rnd.Next(bounds.Width), rnd.Next(bounds.Height), size, size);
                }
            }
        }

        /// <summary>
        /// Fills an ellipse with a path gradient. It runs from the given colour at the centre to
        /// the same colour at alpha 0 on the edge, giving a soft spot of light.
        /// </summary>
        private void Glow(Graphics g, RectangleF rect, Color color)
        {
            using (GraphicsPath path = new GraphicsPath())
            {
                path.AddEllipse(rect);
                using (PathGradientBrush brush = new PathGradientBrush(path)
                {
                    CenterColor = color,
                    SurroundColors = new[] { Color.FromArgb(0, color) }
                })
                {
                    g.FillEllipse(brush, rect);
                }
            }
        }

        private void PaintTitle(Graphics g)
        {
            using (Font font = Theme.Font("Georgia", 30f, FontStyle.Bold))
            using (GraphicsPath path = new GraphicsPath())
            {
                // The text becomes a path so it can be outlined and gradient-filled. The em size
                // is converted from points to pixels: 30 pt at 96 DPI gives 96 * 30 / 72 = 40 px.
                path.AddString("FENRILIX", font.FontFamily, 1, g.DpiY * font.SizeInPoints / 72, new PointF(26, 22), StringFormat.GenericDefault);
                // This wide dark stroke is drawn before the fill. The fill covers the inner half
                // of the stroke, leaving a 3 px dark outline around the letters.
                using (Pen outline = new Pen(Color.FromArgb(160, 0, 0, 0), 6) { LineJoin = LineJoin.Round })
                {
                    g.DrawPath(outline, path);
                }
                using (LinearGradientBrush fill = new LinearGradientBrush(path.GetBounds(), Theme.GoldLight, Theme.GoldDark, LinearGradientMode.Vertical))
                {
                    g.FillPath(fill, path);
                }
                using (Pen edge = new Pen(Color.FromArgb(120, 60, 36, 10), 1))
                {
                    g.DrawPath(edge, path);
                }
            }
            // Uses the subtitle from the feeds when it is non-empty; otherwise this fixed line is
            // shown.
            string sub = string.IsNullOrEmpty(_feed.Subtitle) ? "Season 6 Episode 3  •  fenrilix.example" : _feed.Subtitle;
            using (Font font = Theme.Font("Segoe UI", 9.5f, FontStyle.Regular))
            {
                TextRenderer.DrawText(g, sub, font, new Point(30, 70), Theme.TextDim);
            }
        }

        private void PaintStatusPill(Graphics g)
        {
            string label; Color dot;
            if (_serverOnline == null)
            {
                label = "CHECKING..."; dot = Theme.TextDim;
            }
            else if (_serverOnline.Value)
            {
                // The player count is appended only when the last count request produced one.
                label = _players.HasValue ? "ONLINE  •  " + _players.Value + " players" : "ONLINE";
                dot = Theme.Green;
            }
            else
            {
                label = "OFFLINE"; dot = Theme.Red;
            }
            using (Font font = Theme.Font("Segoe UI", 9f, FontStyle.Bold))
            {
                Size size = TextRenderer.MeasureText(label, font);
                // The pill is right-aligned to x 890 whatever the label length. Its width is the
                // text width plus 34 px, leaving room for the dot at +12 and the text at +26.
                // Example: a 100 px label gives x 756 and width 134.
                RectangleF pill = new RectangleF(890 - size.Width - 34, 18, size.Width + 34, 28);
                using (GraphicsPath path = Theme.Rounded(pill, 14))
                using (SolidBrush back = new SolidBrush(Theme.Panel))
                using (Pen border = new Pen(Color.FromArgb(120, Theme.GoldDark)))
                {
                    g.FillPath(back, path);
                    g.DrawPath(border, path);
                }
                using (SolidBrush d = new SolidBrush(dot))
                {
                    g.FillEllipse(d, pill.X + 12, pill.Y + 10, 8, 8);
                }
                TextRenderer.DrawText(g, label, font, new Point((int)pill.X + 26, (int)pill.Y + 6), Theme.Text);
            }
        }

        private void PaintNews(Graphics g)
        {
            // Hit areas are rebuilt from scratch on each paint, so rectangles from an earlier feed
            // do not stay clickable.
            _newsHits.Clear();
            RectangleF card = new RectangleF(28, 138, 430, 332);
            using (GraphicsPath path = Theme.Rounded(card, 10))
            using (SolidBrush back = new SolidBrush(Theme.Panel))
            using (Pen border = new Pen(Color.FromArgb(110, Theme.GoldDark)))
            {
                g.FillPath(back, path);
                g.DrawPath(border, path);
            }

            using (Font title = Theme.Font("Georgia", 12f, FontStyle.Bold))
            using (Font heading = Theme.Font("Segoe UI", 10f, FontStyle.Bold))
            using (Font small = Theme.Font("Segoe UI", 9f, FontStyle.Regular))
            using (Font date = Theme.Font("Segoe UI", 8f, FontStyle.Regular))
            {
                TextRenderer.DrawText(g, "NEWS", title, new Point((int)card.X + 16, (int)card.Y + 12), Theme.Gold);
                using (Pen line = new Pen(Color.FromArgb(90, Theme.GoldDark)))
                {
                    g.DrawLine(line, card.X + 16, card.Y + 40, card.Right - 16, card.Y + 40);
                }
                float y = card.Y + 50;
                if (_feed.News == null || _feed.News.Count == 0)
                {
                    TextRenderer.DrawText(g, "No news.", small, new Point((int)card.X + 16, (int)y), Theme.TextDim);
                    return;
                }
                // Each item takes 77 px (16 for the date, 21 for the title, 40 for the text). With
                // y starting at 188 and the limit at card.Bottom - 50 = 420, items start at 188,
                // 265, 342 and 419. The fifth would start at 496 and breaks the loop, so at most
                // four fit even though five are taken.
                foreach (NewsItem item in _feed.News.Take(5))
                {
                    if (y > card.Bottom - 50) { break; }
                    float start = y;
                    TextRenderer.DrawText(g, item.Date ?? string.Empty, date, new Point((int)card.X + 16, (int)y), Theme.Gold);
                    y += 16;
                    TextRenderer.DrawText(g, item.Title ?? string.Empty, heading, new Rectangle((int)card.X + 16, (int)y, (int)card.Width - 32, 20), Theme.Text, TextFormatFlags.EndEllipsis);
                    y += 21;
                    Rectangle textRect = new Rectangle((int)card.X + 16, (int)y, (int)card.Width - 32, 34);
                    // The text gets a 34 px box with word wrap and is cut with an ellipsis when it
                    // overflows.
                    TextRenderer.DrawText(g, item.Text ?? string.Empty, small, textRect, Theme.TextDim, TextFormatFlags.EndEllipsis | TextFormatFlags.WordBreak);
                    y += 40;
                    // Only items with a link get a hit area. It spans the full card width, from
                    // the date line to the end of the text box.
                    if (!string.IsNullOrEmpty(item.Url))
                    {
                        _newsHits.Add(new KeyValuePair<RectangleF, string>(new RectangleF(card.X, start, card.Width, y - start), item.Url));
                    }
                }
            }
        }

        private static string Countdown(int seconds)
        {
            // Zero or negative seconds means the event has started, so LIVE is shown.
            if (seconds <= 0) { return "LIVE"; }
            TimeSpan span = TimeSpan.FromSeconds(seconds);
            // Examples: 90000 s is 25 h and gives "in 1 d 1 h". 3725 s gives "in 1 h 02 min". 61 s
            // rounds up to "in 2 min", and anything under a minute still shows at least 1 min.
            if (span.TotalHours >= 24) { return "in " + (int)span.TotalDays + " d " + span.Hours + " h"; }
            if (span.TotalHours >= 1) { return "in " + (int)span.TotalHours + " h " + span.Minutes.ToString("00") + " min"; }
            return "in " + Math.Max(1, (int)Math.Ceiling(span.TotalMinutes)) + " min";
        }

        private void PaintEvents(Graphics g)
        {
            RectangleF card = new RectangleF(520, 138, 430, 332);
            using (GraphicsPath path = Theme.Rounded(card, 10))
            using (SolidBrush back = new SolidBrush(Theme.Panel))
            using (Pen border = new Pen(Color.FromArgb(110, Theme.GoldDark)))
            {
                g.FillPath(back, path);
                g.DrawPath(border, path);
            }

            using (Font title = Theme.Font("Georgia", 12f, FontStyle.Bold))
            using (Font heading = Theme.Font("Segoe UI", 10f, FontStyle.Bold))
            using (Font small = Theme.Font("Segoe UI", 8.5f, FontStyle.Regular))
            using (Font time = Theme.Font("Segoe UI", 10f, FontStyle.Bold))
            {
                TextRenderer.DrawText(g, "UPCOMING EVENTS", title, new Point((int)card.X + 16, (int)card.Y + 12), Theme.Gold);
                using (Pen line = new Pen(Color.FromArgb(90, Theme.GoldDark)))
                {
                    g.DrawLine(line, card.X + 16, card.Y + 40, card.Right - 16, card.Y + 40);
                }
                if (_events == null || _events.Count == 0)
                {
                    // Null and empty are told apart here, so a failed first load does not stay on
                    // "Loading..." forever.
                    TextRenderer.DrawText(g, _events == null ? "Loading..." : "No events scheduled.", small, new Point((int)card.X + 16, (int)card.Y + 52), Theme.TextDim);
                    return;
                }

                // Seconds since the feed was fetched. Subtracting it from each CountdownSeconds
                // keeps the countdowns moving between reloads.
                int passed = (int)(DateTime.UtcNow - _eventsAt).TotalSeconds;
                // Keeps events that have not started yet, or that started less than their duration
                // plus one minute ago, soonest first, at most six. Example: a 30 min event is kept
                // while Left > -1860, that is for 31 min after its start. An event with no
                // duration drops out 60 s after it starts.
                var upcoming = _events.Select(ev => new { Event = ev, Left = ev.CountdownSeconds - passed })
                    .Where(x => x.Left > -60 * (x.Event.DurationMinutes ?? 0) - 60)
                    .OrderBy(x => x.Left)
                    .Take(6).ToList();

                float y = card.Y + 48;
                int shown = 0;
                foreach (var entry in upcoming)
                {
                    EventItem ev = entry.Event;
                    int left = entry.Left;
                    // Events starting within ten minutes, or already running, are drawn green.
                    bool live = left <= 600;
                    // Separator lines go only between rows, never above the first one.
                    if (shown > 0)
                    {
                        using (Pen line = new Pen(Color.FromArgb(40, Theme.GoldDark)))
                        {
                            g.DrawLine(line, card.X + 16, y - 4, card.Right - 16, y - 4);
                        }
                    }
                    using (SolidBrush dot = new SolidBrush(live ? Theme.Green : Theme.Gold))
                    {
                        g.FillPolygon(dot, new PointF[] {
                            new PointF(card.X + 18, y + 10), new PointF(card.X + 22, y + 6),
                            new PointF(card.X + 26, y + 10), new PointF(card.X + 22, y + 14) });
                    }
                    TextRenderer.DrawText(g, ev.Name ?? string.Empty, heading, new Rectangle((int)card.X + 34, (int)y, 240, 20), Theme.Text, TextFormatFlags.EndEllipsis);
                    string meta = "Start: " + (ev.NextRunLocal ?? "-") + (ev.DurationMinutes.HasValue ? "  •  " + ev.DurationMinutes.Value + " min" : string.Empty);
                    TextRenderer.DrawText(g, meta, small, new Point((int)card.X + 34, (int)y + 21), Theme.TextDim);
                    string remaining = Countdown(left);
                    Size size = TextRenderer.MeasureText(remaining, time);
                    TextRenderer.DrawText(g, remaining, time, new Point((int)card.Right - 16 - size.Width, (int)y + 10), live ? Theme.Green : Theme.Gold);
                    // Rows are 46 px apart, so six rows starting at y 186 end before the card
                    // bottom at 470.
                    y += 46;
                    shown++;
                }
            }
        }

        private void PaintInfo(Graphics g)
        {
            if (_feed.Info == null || _feed.Info.Count == 0) { return; }
            RectangleF card = new RectangleF(490, 380, 460, 96);
            using (GraphicsPath path = Theme.Rounded(card, 10))
            using (SolidBrush back = new SolidBrush(Theme.Panel))
            using (Pen border = new Pen(Color.FromArgb(110, Theme.GoldDark)))
            {
                g.FillPath(back, path);
                g.DrawPath(border, path);
            }
            using (Font font = Theme.Font("Segoe UI", 9.5f, FontStyle.Bold))
            {
                int columns = 2;
                int i = 0;
                foreach (string line in _feed.Info.Take(6))
                {
                    float x = card.X + 18 + (i % columns) * (card.Width / columns);
                    float y = card.Y + 14 + (i / columns) * 26;
                    using (SolidBrush mark = new SolidBrush(Theme.Gold))
                    {
                        g.FillPolygon(mark, new PointF[] {
                            new PointF(x, y + 8), new PointF(x + 4, y + 4), new PointF(x + 8, y + 8), new PointF(x + 4, y + 12) });
                    }
                    TextRenderer.DrawText(g, line, font, new Point((int)x + 14, (int)y), Theme.Text);
                    i++;
                }
            }
        }

        private void PaintProgress(Graphics g)
        {
            using (Font status = Theme.Font("Segoe UI", 9.5f, FontStyle.Bold))
            using (Font detail = Theme.Font("Segoe UI", 8.5f, FontStyle.Regular))
            {
                TextRenderer.DrawText(g, _status, status, new Point(28, 494), Theme.Text);
                TextRenderer.DrawText(g, _detail, detail, new Rectangle(28, 512, 420, 18), Theme.TextDim, TextFormatFlags.EndEllipsis);
                TextRenderer.DrawText(g, "Launcher 2.1.3  •  Client " + _clientVersion, detail, new Point(28, 556), Color.FromArgb(110, 104, 95));
            }
            RectangleF bar = new RectangleF(28, 534, 420, 12);
            using (GraphicsPath path = Theme.Rounded(bar, 6))
            using (SolidBrush back = new SolidBrush(Color.FromArgb(200, 20, 16, 14)))
            using (Pen border = new Pen(Color.FromArgb(130, Theme.GoldDark)))
            {
                g.FillPath(back, path);
                // Progress is clamped to 0..1 and then scaled to the 420 px bar. A fill of 4 px or
                // less is not drawn: 0.005 gives 2.1 px and leaves the bar empty.
                float width = (float)(bar.Width * Math.Max(0, Math.Min(1, _progress)));
                if (width > 4)
                {
                    RectangleF fillRect = new RectangleF(bar.X, bar.Y, width, bar.Height);
                    using (GraphicsPath fillPath = Theme.Rounded(fillRect, 6))
                    using (LinearGradientBrush fill = new LinearGradientBrush(fillRect, Theme.GoldLight, Theme.GoldDark, LinearGradientMode.Vertical))
                    {
                        g.FillPath(fill, fillPath);
                    }
                }
                // The border is drawn after the fill so the fill's edge cannot cover it.
                g.DrawPath(border, path);
            }
        }

        private Control CreateWindowButton(string text, int x, Action action)
        {
            // Each window button is 30 by 28 px at y 6, and its click runs the given action.
            LinkLabelButton button = new LinkLabelButton { Text = text, Bounds = new Rectangle(x, 6, 30, 28), Font = Theme.Font("Segoe UI", 11f, FontStyle.Bold) };
            button.Click += delegate { action(); };
            return button;
        }

        private void SetLinks(List<LinkItem> links)
        {
            // Existing buttons are removed first, so links loaded from the feed replace the
            // defaults instead of being added after them.
            _links.Controls.Clear();
            foreach (LinkItem item in links)
            {
                // Width is measured on the upper-case name, as the button draws it, with 20 px
                // padding.
                Size size;
                using (Font font = Theme.Font("Segoe UI", 9.5f, FontStyle.Bold)) { size = TextRenderer.MeasureText(item.Name.ToUpperInvariant(), font); }
                _links.Controls.Add(new LinkLabelButton { Text = item.Name, Url = item.Url, Size = new Size(size.Width + 20, 28), Margin = new Padding(0, 0, 4, 0) });
            }
        }

        private void OnDrag(object sender, MouseEventArgs e)
        {
            // A left press in the top 90 px, where the title is drawn, starts a native window
            // move.
            if (e.Button == MouseButtons.Left && e.Y < 90)
            {
                ReleaseCapture();
                SendMessage(Handle, WmNcLButtonDown, HtCaption, 0);
            }
        }

        private void OnHover(object sender, MouseEventArgs e)
        {
            // Shows the hand cursor over any news item that has a link.
            Cursor = _newsHits.Any(delegate (KeyValuePair<RectangleF, string> h) { return h.Key.Contains(e.Location); }) ? Cursors.Hand : Cursors.Default;
        }

        private void OnClickNews(object sender, MouseEventArgs e)
        {
            // Opens the link of the first hit area that contains the click. Items are stacked
            // vertically, so their areas do not overlap.
            foreach (KeyValuePair<RectangleF, string> hit in _newsHits)
            {
                if (hit.Key.Contains(e.Location)) { OpenUrl(hit.Value); return; }
            }
        }

        /// <summary>
        /// Posts an action to the UI thread with BeginInvoke, so background threads do not touch
        /// controls or paint state directly. Nothing is posted once the form is disposed. Any
        /// exception from posting, such as a window handle that is gone during shutdown, is
        /// swallowed and the action is dropped.
        /// </summary>
        private void Ui(Action action)
        {
            if (IsDisposed) { return; }
            try { BeginInvoke(action); } catch { }
        }

        private void SetStatus(string status, string detail, double progress)
        {
            // Callable from any thread. The values are stored on the UI thread, and only the strip
            // from y 480 to the bottom, left of x 460, is invalidated. That strip holds the two
            // text lines, the bar and the version line.
            Ui(delegate
            {
                _status = status; _detail = detail ?? string.Empty; _progress = progress;
                Invalidate(new Rectangle(0, 480, 460, 100));
            });
        }

        private void LoadFeedAsync()
        {
            // Fetches launcher.json and then the background image, one after the other on a single
            // pool thread. Each step has its own catch, so a failed feed still lets the image
            // load, and either failure keeps what is already shown.
            ThreadPool.QueueUserWorkItem(delegate
            {
                try
                {
                    byte[] data = Net.Get("https://patch.fenrilix.example/client/launcher.json", 15000);
                    LauncherFeed feed = Json.Parse<LauncherFeed>(data);
                    Ui(delegate
                    {
                        // The site feed can land before this one. Its news, and its subtitle when
                        // it has one, are kept over the launcher.json copies once they have
                        // loaded, so the later patch-server response does not overwrite them.
                        List<NewsItem> siteNews = _feed.News;
                        string siteSubtitle = _feed.Subtitle;
                        _feed = feed;
                        if (_siteLoaded && siteNews != null && siteNews.Count > 0)
                        {
                            _feed.News = siteNews;
                            if (!string.IsNullOrEmpty(siteSubtitle)) { _feed.Subtitle = siteSubtitle; }
                        }
                        // Links are replaced only when the feed has at least one; otherwise the
                        // current buttons stay.
                        if (feed.Links != null && feed.Links.Count > 0) { SetLinks(feed.Links); }
                        Invalidate();
                    });
                }
                catch { }

                try
                {
                    byte[] data = Net.Get("https://patch.fenrilix.example/client/background.jpg", 15000);
                    // The MemoryStream is left open because Image.FromStream needs its stream for
                    // the image's lifetime.
                    Image image = Image.FromStream(new MemoryStream(data));
                    Ui(delegate { _background = image; Invalidate(); });
                }
                catch { }
            });
        }

        private void LoadSiteFeedAsync()
        {
            // Fetches the site feed and the event list on a pool thread, each in its own try, and
            // applies both in one UI-thread action.
            ThreadPool.QueueUserWorkItem(delegate
            {
                SiteFeed site = null;
                try
                {
                    site = Json.Parse<SiteFeed>(Net.Get("https://fenrilix.example/api/public/launcher?lang=en", 8000));
                }
                catch { }

                List<EventItem> events = null;
                try
                {
                    events = Json.Parse<List<EventItem>>(Net.Get("https://fenrilix.example/api/public/events", 8000));
                    // Events named in the site feed's HiddenEvents are removed, matched
                    // case-insensitively. If the site feed failed, nothing is hidden.
                    List<string> hidden = site != null && site.HiddenEvents != null ? site.HiddenEvents : new List<string>();
                    events = events.Where(delegate (EventItem e) { return !hidden.Any(delegate (string h) { return string.Equals(h, e.Name, StringComparison.OrdinalIgnoreCase); }); }).ToList();
                }
                catch { }

                Ui(delegate
                {
                    // Site news replace the feed's news only when they are non-empty, and
                    // _siteLoaded lets a later launcher.json response keep them.
                    if (site != null && site.News != null && site.News.Count > 0)
                    {
                        _siteLoaded = true;
                        _feed.News = site.News;
                    }
                    if (site != null && !string.IsNullOrEmpty(site.Subtitle))
                    {
                        _feed.Subtitle = site.Subtitle;
                    }
                    // A failed event fetch keeps the previous list and its _eventsAt. On the first
                    // failure, null becomes an empty list, so the card shows "No events
                    // scheduled." instead of "Loading...".
                    if (events != null)
                    {
                        _events = events;
                        _eventsAt = DateTime.UtcNow;
                    }
                    else if (_events == null)
                    {
                        _events = new List<EventItem>();
                    }
                    Invalidate();
                });
            });
        }

        private void RefreshServerStatus()
        {
            // Checks the game port with a TCP connect and fetches the player count on a pool
            // thread, then stores both on the UI thread.
            ThreadPool.QueueUserWorkItem(delegate
            {
                bool online;
                try
                {
                    using (System.Net.Sockets.TcpClient client = new System.Net.Sockets.TcpClient())
                    {
                        IAsyncResult result = client.BeginConnect(Net.Host("play.fenrilix.example"), 44406, null, null);
                        // WaitOne returns true when the connect attempt completes within 3 s,
                        // whether it succeeded or not, so Connected decides the result. A timeout
                        // counts as offline.
                        online = result.AsyncWaitHandle.WaitOne(3000) && client.Connected;
                    }
                }
                catch { online = false; }

                int? players = null;
                try
                {
                    string json = Encoding.UTF8.GetString(Net.Get("https://fenrilix.example/api/public/online-players", 5000));
                    // The count is taken from the reply with a regular expression that looks for a
                    // playerCount number, without parsing the whole JSON. If nothing matches, the
                    // count stays null.
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(json, "\"playerCount\"\\s*:\\s*(\\d+)");
                    if (m.Success) { players = int.Parse(m.Groups[1].Value); }
                }
                catch { }

                Ui(delegate
                {
                    _serverOnline = online;
                    _players = players;
                    // Repaints only the area around the status pill.
                    Invalidate(new Rectangle(600, 10, 300, 45));
                });
            });
        }

        private void StartUpdate(bool fullCheck)
        {
            // Does nothing while a run is in progress. Otherwise it locks PLAY and REPAIR, creates
            // a fresh cancellation source and starts UpdateWorker on a background thread, which
            // does not keep the process alive after the form closes.
            if (_busy) { return; }
            _busy = true; _ready = false;
            _play.Enabled = false; _repair.Enabled = false;
            _cancel = new CancellationTokenSource();
            CancellationToken token = _cancel.Token;
            Thread worker = new Thread(delegate () { UpdateWorker(fullCheck, token); }) { IsBackground = true };
            worker.Start();
        }

        private void UpdateWorker(bool fullCheck, CancellationToken token)
        {
            // Reports only through SetStatus and Ui. The finally block runs on every exit,
            // including a self-update return, so the button state is always restored.
            bool success = false;
            try
            {
                SetStatus("Downloading the file list...", string.Empty, 0);
                Manifest manifest = Json.Parse<Manifest>(Net.Get("https://patch.fenrilix.example/client/manifest.json", 15000));
                // The version is shown even if the check fails later on.
                Ui(delegate { _clientVersion = manifest.Version ?? "-"; });

                // Once SelfUpdate has started the new launcher it returns true, and this run ends
                // with success still false.
                if (SelfUpdate(manifest, token)) { return; }

                HashCache cache = new HashCache(Path.Combine(_baseDir, "launcher.cache"));
                // A full check drops every cached hash, forcing each existing file to be hashed
                // again.
                if (fullCheck) { cache.Clear(); }

                List<ManifestFile> todo = new List<ManifestFile>();
                List<ManifestFile> files = manifest.Files ?? new List<ManifestFile>();
                for (int i = 0; i < files.Count; i++)
                {
                    token.ThrowIfCancellationRequested();
                    ManifestFile f = files[i];
                    // Entries rejected by IsSafeRelativePath are skipped, so they are never
                    // compared or downloaded.
                    if (!IsSafeRelativePath(f.Path)) { continue; }
                    string local = Path.Combine(_baseDir, f.Path.Replace('/', Path.DirectorySeparatorChar));
                    // Status is updated every 25 files to limit UI posts. Example: file 50 of 200
                    // shows progress 0.25.
                    if (i % 25 == 0) { SetStatus("Checking files...", f.Path, (double)i / Math.Max(1, files.Count)); }
                    // Missing files are always fetched, including those marked Keep.
                    if (!File.Exists(local)) { todo.Add(f); continue; }
                    // Keep files are restored only when missing. An existing copy is never
                    // compared, so local changes to it survive.
                    if (f.Keep) { continue; }
                    FileInfo info = new FileInfo(local);
                    // Size is compared first, so a size mismatch skips hashing. The hash comes
                    // from the cache, keyed by the manifest path.
                    if (info.Length != f.Size || !string.Equals(cache.GetHash(f.Path, local), f.Sha256, StringComparison.OrdinalIgnoreCase))
                    {
                        todo.Add(f);
                    }
                }
                // The cache is saved after the scan and again after the downloads, so hashes
                // computed during the scan are kept even if a download fails.
                cache.Save();

                if (todo.Count > 0)
                {
                    DownloadFiles(todo, cache, token);
                    cache.Save();
                }

                // Written on this worker thread, before the finally block sets _ready on the UI
                // thread.
                _manifest = manifest;
                Installer.RemoveLegacyGame(_baseDir);
                SetStatus("The game is ready!", todo.Count > 0 ? "Files updated: " + todo.Count : "All files are up to date.", 1);
                success = true;
            }
            catch (OperationCanceledException) { }
            catch (System.Net.WebException ex) { SetStatus("No connection to the update server", ex.Message, 0); }
            catch (Exception ex) { SetStatus("Update error", ex.Message, 0); }
            finally
            {
                Ui(delegate
                {
                    _busy = false; _ready = success;
                    // PLAY is enabled after a successful run, or whenever the game executable
                    // exists. Play itself still refuses to launch unless _ready is set.
                    _play.Enabled = success || File.Exists(Path.Combine(_baseDir, "FenriLixGame.exe"));
                    _repair.Enabled = true;
                });
            }
        }

        private static bool IsSafeRelativePath(string path)
        {
            // Accepts a manifest path only when it is non-blank, not rooted and has no "..", which
            // also rejects names like "a..b". The hash cache file itself is rejected as well.
            if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path) || path.Contains("..")) { return false; }
            return !path.Equals("launcher.cache", StringComparison.OrdinalIgnoreCase);
        }

        private void DownloadFiles(List<ManifestFile> files, HashCache cache, CancellationToken token)
        {
            // Downloads each file to a .download temp file beside it, checks its SHA-256, then
            // replaces the local file. Progress counts bytes across all files against the manifest
            // sizes, and the total is at least 1, so all-zero sizes do not divide by zero.
            long total = Math.Max(1L, files.Sum(delegate (ManifestFile f) { return f.Size; }));
            long done = 0;
            Stopwatch watch = Stopwatch.StartNew();
            long lastUi = 0;

            for (int index = 0; index < files.Count; index++)
            {
                ManifestFile file = files[index];
                string local = Path.Combine(_baseDir, file.Path.Replace('/', Path.DirectorySeparatorChar));
                // Creates any missing folders for nested paths.
                Directory.CreateDirectory(Path.GetDirectoryName(local));
                string temp = local + ".download";
                string label = "Downloading " + (index + 1) + "/" + files.Count;

                Exception last = null;
                // Up to three attempts per file.
                for (int attempt = 0; attempt < 3; attempt++)
                {
                    // Bytes counted before this attempt. They are restored on failure, so a retry
                    // does not count the same file twice.
                    long before = done;
                    try
                    {
                        Net.Download(Net.FileUrl(file.Path, file.Sha256), temp, delegate (long read)
                        {
                            done += read;
                            // UI updates are throttled to one per 120 ms. Speed is the bytes so
                            // far over the elapsed time (at least 0.5 s), in MiB: 52428800 bytes
                            // after 10 s gives 5.0 MB/s.
                            if (watch.ElapsedMilliseconds - lastUi > 120)
                            {
                                lastUi = watch.ElapsedMilliseconds;
                                double speed = done / Math.Max(0.5, watch.Elapsed.TotalSeconds) / 1048576.0;
                                SetStatus(label, file.Path + "   (" + speed.ToString("0.0") + " MB/s)", (double)done / total);
                            }
                        }, token);

                        // A hash mismatch counts as a failed attempt and leads to a retry.
                        if (!string.Equals(Hash.File(temp), file.Sha256, StringComparison.OrdinalIgnoreCase))
                        {
                            throw new InvalidDataException("Corrupted file: " + file.Path);
                        }
                        if (File.Exists(local))
                        {
                            // Attributes are reset before deletion so a read-only copy does not
                            // block the replace.
                            File.SetAttributes(local, FileAttributes.Normal);
                            File.Delete(local);
                        }
                        File.Move(temp, local);
                        // The hash is looked up for the newly placed file; the return value is not
                        // used.
                        cache.GetHash(file.Path, local);
                        last = null;
                        break;
                    }
                    catch (OperationCanceledException) { throw; }
                    catch (Exception ex)
                    {
                        // Any other error is kept for the final message. The byte count is rolled
                        // back and the partial temp file removed; a failed delete is ignored.
                        last = ex;
                        done = before;
                        try { File.Delete(temp); } catch { }
                    }
                }
                // After three failures the whole run stops with the last error, which UpdateWorker
                // shows as an update error.
                if (last != null)
                {
                    throw new Exception("Could not download " + file.Path + ": " + last.Message, last);
                }
            }
        }

        private bool SelfUpdate(Manifest manifest, CancellationToken token)
        {
            // Replaces the running launcher when its SHA-256 differs from the manifest's launcher
            // entry. The new copy is downloaded as .new and checked. On a mismatch it is deleted
            // and the update carries on with the current launcher. Otherwise the running file
            // becomes .old, the new one takes its name and is started, and the form closes. No
            // launcher entry or an empty hash skips all of this.
            if (manifest.Launcher == null || string.IsNullOrEmpty(manifest.Launcher.Sha256)) { return false; }
            string current = Application.ExecutablePath;
            if (string.Equals(Hash.File(current), manifest.Launcher.Sha256, StringComparison.OrdinalIgnoreCase)) { return false; }

            SetStatus("Updating the launcher...", "version " + manifest.Launcher.Version, 0);
            string candidate = current + ".new";
            Net.Download("https://patch.fenrilix.example/client/MelviNex.exe?v=" + manifest.Launcher.Sha256, candidate, delegate { }, token);
            if (!string.Equals(Hash.File(candidate), manifest.Launcher.Sha256, StringComparison.OrdinalIgnoreCase))
            {
                File.Delete(candidate);
                return false;
            }
            string backup = current + ".old";
            // An earlier backup is removed first because File.Move fails when the target already
            // exists.
            if (File.Exists(backup)) { File.Delete(backup); }
            File.Move(current, backup);
            File.Move(candidate, current);
            Process.Start(new ProcessStartInfo(current) { UseShellExecute = false, WorkingDirectory = _baseDir });
            Ui(delegate { Close(); });
            return true;
        }

        private void Play()
        {
            // Checks in order that the game exists and the last update run succeeded, writes the
            // server address into config.ini, runs the cheat and modified-file checks, fetches a
            // start ticket, then starts the game and hands over to StartGuard. Any failed check
            // shows a message and returns without launching.
            string exe = Path.Combine(_baseDir, "FenriLixGame.exe");
            if (!File.Exists(exe))
            {
                MessageBox.Show(this, "Not found: FenriLixGame.exe. Click REPAIR FILES.", "FenriLix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            if (!_ready || _manifest == null)
            {
                MessageBox.Show(this, "The game files were not checked (no connection to the update server). Click REPAIR FILES.", "FenriLix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // Config writes are best effort: errors are ignored and the launch goes on.
                Config.EnglishOnce(_baseDir);
                IniFile ini = new IniFile(Path.Combine(_baseDir, "config.ini"));
                ini.Set("CONNECTION SETTINGS", "ServerIP", "play.fenrilix.example");
                ini.Set("CONNECTION SETTINGS", "ServerPort", "44406");
                ini.Save();
            }
            catch { }

            // A non-null program name stops the launch before any ticket is requested.
            string cheat = Guard.FindCheat();
            if (cheat != null)
            {
                MessageBox.Show(this, "A forbidden program was detected: " + cheat + "\n\nClose it and try again.", "FenriLix - AntiCheat", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return;
            }
            string modified = Guard.FindModifiedFile(_baseDir, _manifest);
            if (modified != null)
            {
                MessageBox.Show(this, "A game file was modified: " + modified + "\n\nClick REPAIR FILES.", "FenriLix - AntiCheat", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                return;
            }

            string ticket;
            try
            {
                ticket = Encoding.ASCII.GetString(Net.Get("https://patch.fenrilix.example/api/ticket", 10000)).Trim();
                // After trimming, the ticket must be 8 to 40 lower-case letters or digits.
                // Anything else is treated like a failed request.
                if (!System.Text.RegularExpressions.Regex.IsMatch(ticket, "^[a-z0-9]{8,40}$")) { throw new InvalidDataException("invalid server response"); }
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not connect to the FenriLix server (start ticket).\nCheck your internet connection and try again.\n\n" + ex.Message, "FenriLix", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            try
            {
                // The ticket and Gate.Token() are passed on the game's command line, together with
                // the server host and port.
                string args = "connect /uplay.fenrilix.example /p44406 /mltoken:" + Gate.Token() + " /mlticket:" + ticket;
                _game = Process.Start(new ProcessStartInfo(exe, args) { WorkingDirectory = _baseDir, UseShellExecute = false });
                StartGuard();
            }
            catch (Exception ex)
            {
                MessageBox.Show(this, "Could not start the game: " + ex.Message, "FenriLix", MessageBoxButtons.OK, MessageBoxIcon.Stop);
            }
        }

        private void StartGuard()
        {
            // Hides the launcher from the screen and the taskbar, then polls every 5 s. When the
            // game has exited, the launcher closes. When FindCheat reports a program, the game is
            // killed, the event logged, a message shown and the launcher closed. The timer is
            // stopped before the modal message box so no tick can run while it is open.
            ShowInTaskbar = false;
            Hide();
            _guardTimer = new Timer { Interval = 5000 };
            _guardTimer.Tick += delegate
            {
                if (_game == null || _game.HasExited)
                {
                    _guardTimer.Stop();
                    Close();
                    return;
                }
                string cheat = Guard.FindCheat();
                if (cheat == null) { return; }
                _guardTimer.Stop();
                try { _game.Kill(); } catch { }
                Guard.Log(_baseDir, "cheat tool while playing: " + cheat);
                MessageBox.Show("The game was closed - a forbidden program was detected: " + cheat, "FenriLix - AntiCheat", MessageBoxButtons.OK, MessageBoxIcon.Stop);
                Close();
            };
            _guardTimer.Start();
        }

        private void ShowSettings()
        {
            // Calls Config.EnglishOnce before opening the settings dialog for config.ini modally;
            // the dialog is disposed when it closes.
            Config.EnglishOnce(_baseDir);
            using (SettingsForm form = new SettingsForm(Path.Combine(_baseDir, "config.ini")))
            {
                form.ShowDialog(this);
            }
        }
    }
}
