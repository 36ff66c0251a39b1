/*
 * Draws a borderless, shaped launcher window entirely in software. Each frame is painted onto a
 * premultiplied bitmap in a fixed 1536×1024 design space, scaled to the window, and pushed to the
 * screen through UpdateLayeredWindow. Clickable regions are a list of named hotspots in that same
 * space, shared by mouse hit-testing, Tab/Enter navigation and hover highlighting. A 100 ms timer
 * rotates news scenes, repaints, and at most every 30 seconds runs an asynchronous TCP probe that
 * sets the online indicator. Scene images from the client folder are loaded lazily, size-checked,
 * cached, and discarded on every scene change, news reload or close.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeasonSix.Launcher
{
    public class LauncherSkin : Form
    {
        public const string Website = "https://launcher-site.example/";
        public const string Discord = "https://discord.gg/INVITE_CODE";
        public const string Events = "https://launcher-site.example/events";
        /// <summary>
        /// Base artwork in design coordinates; it is drawn as the background and also used as the
        /// source for parchment patches and built-in scene crops.
        /// </summary>
        protected readonly Bitmap Artwork;
        protected string StatusText = "Checking for updates…";
        /// <summary>
        /// Progress shown by the bar, clamped to 0..100 when drawn; Report only ever sets it
        /// between 0 and 99.
        /// </summary>
        protected int Percent;
        protected bool CanPlay;
        protected bool CanVerify = true;
        protected Action PlayAction;
        protected Action VerifyAction;
        protected Action ChooseFolderAction;
        protected string ClientFolder;
        /// <summary>
        /// Null means no probe has finished yet ("Checking server"), false means the probe failed
        /// or threw, true hides the indicator.
        /// </summary>
        protected bool? Online;
        protected LauncherNews News = LauncherNews.Default();
        protected readonly ContextMenuStrip Menu = new ContextMenuStrip();
        private readonly System.Windows.Forms.Timer clock = new System.Windows.Forms.Timer { Interval = 100 };
        private readonly ToolTip tip = new ToolTip();
        private readonly Stopwatch elapsed = Stopwatch.StartNew();
        /// <summary>
        /// Images and their backing streams are keyed by the scene image name; GDI+ needs the
        /// stream to stay open for the image's lifetime, so both are disposed together.
        /// </summary>
        private readonly Dictionary<string, Image> sceneImages = new Dictionary<string, Image>();
        private readonly Dictionary<string, MemoryStream> sceneStreams = new Dictionary<string, MemoryStream>();
        /// <summary>
        /// Names that failed to load, so DrawScene does not retry them on every 100 ms frame until
        /// the caches are cleared.
        /// </summary>
        private readonly HashSet<string> failedScenes = new HashSet<string>();
        protected Action<string> Notice;
        /// <summary>
        /// The same delegate instance is passed to ImageAnimator.Animate and StopAnimate so an
        /// animation can be detached later; frames are picked up by UpdateFrames during the
        /// timer-driven repaint instead.
        /// </summary>
        private readonly EventHandler animatedFrame = delegate { };
        /// <summary>
        /// List order matters: Hit returns the first matching hotspot and Tab navigation walks the
        /// list in this order.
        /// </summary>
        private readonly List<Hotspot> buttons = new List<Hotspot>();
        /// <summary>
        /// Starting 60 seconds in the past makes the first timer tick probe at once instead of
        /// waiting 30 seconds.
        /// </summary>
        private double lastProbe = -60;
        private double sceneStarted;
        private int sceneIndex;
        /// <summary>
        /// -1 means no hotspot has keyboard focus yet, so Enter and Space are ignored until Tab is
        /// pressed.
        /// </summary>
        private int focusIndex = -1;
        private string hover;
        private bool probing, closing;
        /// <summary>
        /// Probe and OpenLink are protected delegates, so derived code can replace the network
        /// check or link handling.
        /// </summary>
        protected string StatusHost = Environment.GetEnvironmentVariable("S6_STATUS_HOST") ?? "203.0.113.10";
        protected int StatusPort = 44406;
        protected Func<string, int, Task<bool>> Probe = ProbeGameAsync;
        protected Action<string> OpenLink = OpenVerifiedLink;
        /// <summary>
        /// A clickable region in design coordinates with the action run on click, Enter or Space.
        /// </summary>
        private sealed class Hotspot
        {
            public string Name;
            public RectangleF Bounds;
            public Action Action;
        }

        public LauncherSkin()
        {
            using (var stream = typeof(LauncherSkin).Assembly.GetManifestResourceStream("LauncherArtwork"))
                Artwork = new Bitmap(stream);
            Notice = message => MessageBox.Show(this, message, "Ember Keep", MessageBoxButtons.OK, MessageBoxIcon.Information);
            FormBorderStyle = FormBorderStyle.None;
            ShowInTaskbar = true;
            StartPosition = FormStartPosition.CenterScreen;
            AutoScaleMode = AutoScaleMode.None;
            Text = "Ember Keep · Season 6 Launcher";
            var work = Screen.PrimaryScreen.WorkingArea;
            // Sizes the window to 65% of the largest fit in the working area, never enlarging past
            // design size; a 1920×1040 area gives min(1880/1536, 990/1024) ≈ 0.967, times 0.65 ≈
            // 0.628, so 965×643.
            var scale = .65 * Math.Min(1, Math.Min((work.Width - 40) / 1536.0, (work.Height - 50) / 1024.0));
            ClientSize = new Size((int)(1536 * scale), (int)(1024 * scale));
            Add("Discord", new RectangleF(70, 45, 115, 43), () => OpenLink(Discord));
            Add("Website", new RectangleF(218, 45, 121, 43), () => OpenLink(Website));
            Add("Donate", new RectangleF(375, 45, 108, 43), () => Offline("Donations"));
            Add("Events", new RectangleF(519, 45, 104, 43), () => OpenLink(Events));
            Add("Ranking", new RectangleF(660, 45, 112, 43), () => Offline("Rankings"));
            Add("Verify files", new RectangleF(67, 921, 463, 46), () => { if (CanVerify && VerifyAction != null) VerifyAction(); });
            Add("Recover account", new RectangleF(67, 833, 410, 57), () => { using (var recovery = new AccountRecoveryForm()) { recovery.ShowDialog(this); } });
            // Play's rectangle is wider than the visible button; Hit trims its slanted left edge.
            Add("Play", new RectangleF(963, 798, 540, 196), () => { if (CanPlay && PlayAction != null) PlayAction(); });
            Add("Previous scene", new RectangleF(409, 733, 35, 49), () => ChangeScene(-1));
            Add("Next scene", new RectangleF(447, 733, 35, 49), () => ChangeScene(1));
            Add("Minimize", new RectangleF(1304, 44, 47, 42), () => WindowState = FormWindowState.Minimized);
            Add("Close", new RectangleF(1357, 44, 47, 42), Close);
            Menu.Items.Add("Choose client folder…", null, (s, e) => { if (ChooseFolderAction != null) ChooseFolderAction(); });
            Menu.Items.Add("Recover account…", null, (s, e) => { using (var recovery = new AccountRecoveryForm()) { recovery.ShowDialog(this); } });
            Menu.Items.Add("Open client folder", null, (s, e) =>
            {
                // Does nothing when no folder is set or it no longer exists.
                if (!string.IsNullOrEmpty(ClientFolder) && Directory.Exists(ClientFolder))
                    Process.Start(new ProcessStartInfo(ClientFolder) { UseShellExecute = true });
            });
            ContextMenuStrip = Menu;
            // Only repaints when the hovered hotspot changes; the tooltip shows the hotspot name,
            // or the status text over empty space.
            MouseMove += (s, e) =>
            {
                var hit = Hit(e.Location); var name = hit == null ? null : hit.Name;
                if (name != hover) { hover = name; Cursor = hit == null ? Cursors.Default : Cursors.Hand; tip.SetToolTip(this, name ?? StatusText); Render(); }
            };
            MouseLeave += (s, e) => { hover = null; Render(); };
            MouseDown += (s, e) =>
            {
                if (e.Button != MouseButtons.Left) return;
                var hit = Hit(e.Location);
                // Clicks outside every hotspot release mouse capture and send a message to this
                // window's own handle.
                if (hit != null) { hit.Action(); Render(); }
                else { ReleaseCapture(); SendMessage(Handle, 0xa1, new IntPtr(2), IntPtr.Zero); }
            };
            Shown += (s, e) =>
            {
                // Snaps the size to the exact 1536:1024 ratio so the scale transform does not
                // stretch; 965×643 becomes 964×643.
                var fit = Math.Min(ClientSize.Width / 1536.0, ClientSize.Height / 1024.0);
                ClientSize = new Size((int)(1536 * fit), (int)(1024 * fit));
                Render(); clock.Start();
            };
            // Async handler: the timer keeps ticking while a probe is awaited, so the probing flag
            // stops probes from overlapping.
            clock.Tick += async (s, e) =>
            {
                if (WindowState != FormWindowState.Minimized)
                {
                    // Auto-advances when the current scene has been shown for its configured
                    // seconds; skipped while minimized.
                    if (elapsed.Elapsed.TotalSeconds - sceneStarted >= News.Scenes[sceneIndex].Seconds) ChangeScene(1);
                    Render();
                }
                if (probing || elapsed.Elapsed.TotalSeconds - lastProbe < 30) return;
                probing = true; lastProbe = elapsed.Elapsed.TotalSeconds;
                // Any exception from the probe counts as offline; the closing check skips the
                // repaint once the form has closed.
                try { Online = await Probe(StatusHost, StatusPort); }
                catch { Online = false; }
                finally { probing = false; if (!closing) Render(); }
            };
            // Sets closing first so a probe finishing later does not repaint, then releases the
            // same scene caches SetScene clears, plus the artwork and tooltip.
            FormClosed += (s, e) =>
            {
                closing = true; clock.Stop(); clock.Dispose();
                foreach (var image in sceneImages.Values) { ImageAnimator.StopAnimate(image, animatedFrame); image.Dispose(); }
                sceneImages.Clear();
                foreach (var stream in sceneStreams.Values) stream.Dispose();
                sceneStreams.Clear(); failedScenes.Clear();
                Artwork.Dispose(); tip.Dispose();
            };
        }

        /// <summary>
        /// Adds an extended-style bit to the window's creation parameters.
        /// </summary>
        protected override CreateParams CreateParams { get { var p = base.CreateParams; p.ExStyle |= 0x00080000; return p; } }
        private void Add(string name, RectangleF bounds, Action action) { buttons.Add(new Hotspot { Name = name, Bounds = bounds, Action = action }); }
        /// <summary>
        /// Returns the first hotspot under a client point, or null.
        /// </summary>
        private Hotspot Hit(Point p)
        {
            // Converts client pixels back to design coordinates, the inverse of the ScaleTransform
            // in RenderFrame.
            var x = p.X * 1536f / ClientSize.Width; var y = p.Y * 1024f / ClientSize.Height;
            // Play's left edge slants from (1087,798) to (963,994); at design y 896 a point counts
            // only when x ≥ 1087 − 98·124/196 = 1025.
            return buttons.FirstOrDefault(b => b.Bounds.Contains(x, y) && (b.Name != "Play" || x >= 1087 - (y - 798) * 124 / 196));
        }

        /// <summary>
        /// Tab and Shift+Tab move focus through the hotspots and show it as hover; Enter or Space
        /// runs the focused hotspot; Escape closes the form.
        /// </summary>
        protected override bool ProcessCmdKey(ref Message m, Keys key)
        {
            if (key == Keys.Tab || key == (Keys.Tab | Keys.Shift))
            {
                // Adding Count−1 steps back one without going negative: with 12 hotspots,
                // Shift+Tab from 0 gives 11 and Tab from 11 wraps to 0.
                focusIndex = (focusIndex + (key == Keys.Tab ? 1 : buttons.Count - 1)) % buttons.Count;
                hover = buttons[focusIndex].Name;
                tip.SetToolTip(this, hover);
                Render();
                return true;
            }
            if ((key == Keys.Enter || key == Keys.Space) && focusIndex >= 0)
            {
                buttons[focusIndex].Action();
                Render();
                return true;
            }
            if (key == Keys.Escape) { Close(); return true; }
            return base.ProcessCmdKey(ref m, key);
        }
        private void Offline(string name) { Notice(name + " are currently offline."); }
        /// <summary>
        /// Throws for any target other than the three link constants, so only those can reach the
        /// shell.
        /// </summary>
        private static void OpenVerifiedLink(string target)
        {
            if (target != Website && target != Discord && target != Events) throw new InvalidOperationException("Unknown launcher link.");
            Process.Start(new ProcessStartInfo(target) { UseShellExecute = true });
        }

        /// <summary>
        /// Drops all cached scene images, reloads news from the client folder, falls back to the
        /// default news if loading throws, and restarts at the first scene.
        /// </summary>
        protected void LoadNews()
        {
            foreach (var image in sceneImages.Values) { ImageAnimator.StopAnimate(image, animatedFrame); image.Dispose(); }
            sceneImages.Clear();
            foreach (var stream in sceneStreams.Values) stream.Dispose();
            sceneStreams.Clear(); failedScenes.Clear();
            try { News = LauncherNews.Load(ClientFolder); }
            catch { News = LauncherNews.Default(); }
            sceneIndex = 0; sceneStarted = elapsed.Elapsed.TotalSeconds; Render();
        }
        /// <summary>
        /// Adding Count before the modulo keeps stepping back from scene 0 in range: (0 − 1 + 4) %
        /// 4 = 3.
        /// </summary>
        private void ChangeScene(int delta) { SetScene((sceneIndex + delta + News.Scenes.Count) % News.Scenes.Count); }
        /// <summary>
        /// Every scene change disposes all cached images and clears the failure list, so the new
        /// scene's image is reloaded from disk and earlier failures are retried.
        /// </summary>
        private void SetScene(int index)
        {
            index %= News.Scenes.Count;
            foreach (var image in sceneImages.Values) { ImageAnimator.StopAnimate(image, animatedFrame); image.Dispose(); }
            sceneImages.Clear();
            foreach (var stream in sceneStreams.Values) stream.Dispose();
            sceneStreams.Clear(); failedScenes.Clear();
            sceneIndex = index; sceneStarted = elapsed.Elapsed.TotalSeconds; Render();
        }
        /// <summary>
        /// Sets the status line and derives progress from a "copied / total" pair anywhere in the
        /// message.
        /// </summary>
        protected void Report(string message)
        {
            StatusText = message;
            var ratio = System.Text.RegularExpressions.Regex.Match(message, @"(\d+) / (\d+)");
            if (ratio.Success)
            {
                long copied, total;
                // Integer math capped at 99: "1234 / 5000" gives 1234·100/5000 = 24. A zero total
                // leaves Percent unchanged, and messages with no pair or prefix match also keep
                // it.
                if (long.TryParse(ratio.Groups[1].Value, out copied) && long.TryParse(ratio.Groups[2].Value, out total) && total > 0) Percent = (int)Math.Min(99, copied * 100 / total);
            }
            else if (message.StartsWith("Preparing") || message.StartsWith("Installing")) Percent = 0;
            Render();
        }

        /// <summary>
        /// Window outline in design coordinates; drawing is clipped to it so everything outside
        /// stays transparent in the layered window.
        /// </summary>
        private static GraphicsPath WindowShape()
        {
            var path = new GraphicsPath();
            path.AddPolygon(new[] { new PointF(31, 34), new PointF(1390, 32), new PointF(1503, 141), new PointF(1503, 994), new PointF(106, 994), new PointF(31, 921) });
            return path;
        }
        /// <summary>
        /// Paints one complete frame at the current client size; the caller owns and must dispose
        /// the returned bitmap.
        /// </summary>
        public Bitmap RenderFrame(double seconds)
        {
            Bitmap bitmap = new Bitmap(ClientSize.Width, ClientSize.Height, PixelFormat.Format32bppPArgb);
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                // SourceCopy makes the clear write fully transparent pixels; blending is switched
                // back on for the drawing that follows.
                g.CompositingMode = CompositingMode.SourceCopy; g.Clear(Color.Transparent); g.CompositingMode = CompositingMode.SourceOver;
                // From here on every coordinate is in the 1536×1024 design space.
                g.ScaleTransform(ClientSize.Width / 1536f, ClientSize.Height / 1024f);
                g.InterpolationMode = InterpolationMode.HighQualityBicubic; g.SmoothingMode = SmoothingMode.AntiAlias;
                // The path is disposed right away because SetClip keeps its own copy of the
                // region.
                using (var clip = WindowShape()) g.SetClip(clip);
                g.DrawImage(Artwork, new Rectangle(0, 0, 1536, 1024));
                DrawScene(g, seconds);
                DrawStone(g, seconds);
                DrawProgress(g);
                using (var outline = new SolidBrush(Color.FromArgb(37, 29, 23)))
                using (var ornate = new Pen(Color.FromArgb(130, 74, 54, 35), 1.5f))
                using (var recover = new Font("Segoe UI", 24, FontStyle.Bold, GraphicsUnit.Pixel))
                { g.DrawRectangle(ornate, 67, 833, 410, 57); g.DrawString("Recover account", recover, outline, 88, 843); }
                // Hover comes from the mouse or from Tab focus and always holds a hotspot name, so
                // First finds it.
                if (hover != null)
                {
                    var b = buttons.First(item => item.Name == hover); using (var pen = new Pen(Color.FromArgb(210, 197, 28, 12), 2f))
                    {
                        // Play is highlighted only when it can be used; other hotspots get an
                        // underline or, for the scene arrows, an ellipse.
                        if (hover == "Play") { if (CanPlay) { using (var fill = new SolidBrush(Color.FromArgb(22, 255, 255, 255))) g.FillPolygon(fill, new[] { new Point(1087, 798), new Point(1503, 798), new Point(1503, 994), new Point(963, 994) }); g.DrawLines(pen, new[] { new Point(1091, 802), new Point(1499, 802), new Point(1499, 990), new Point(971, 990) }); } }
                        else if (hover == "Verify files") g.DrawLine(pen, 77, 966, 197, 966);
                        else if (hover == "Previous scene" || hover == "Next scene")
                        { var r = b.Bounds; g.DrawEllipse(pen, r.X + 3, r.Y + 6, r.Width - 6, r.Height - 12); }
                        else g.DrawLine(pen, b.Bounds.Left + 9, b.Bounds.Bottom - 3, b.Bounds.Right - 9, b.Bounds.Bottom - 3);
                    }
                }
            }
            return bitmap;
        }
        /// <summary>
        /// Covers a region with plain parchment copied 1:1 from the artwork at (69,823), blanking
        /// out the baked-in content beneath text.
        /// </summary>
        private void Parchment(Graphics g, RectangleF target) { g.DrawImage(Artwork, target, new RectangleF(69, 823, target.Width, target.Height), GraphicsUnit.Pixel); }
        private void DrawProgress(Graphics g)
        {
            var track = new RectangleF(218, 939, 243, 9);
            Parchment(g, new RectangleF(216, 925, 320, 37));
            using (var shadow = new SolidBrush(Color.FromArgb(75, 30, 26, 22))) g.FillRectangle(shadow, track);
            // The fill is proportional to the clamped percent: 50 fills 121.5 of the 243-unit
            // track.
            if (Percent > 0) using (var ink = new SolidBrush(Color.FromArgb(24, 24, 21))) g.FillRectangle(ink, track.X, track.Y, track.Width * Math.Max(0, Math.Min(100, Percent)) / 100f, track.Height);
            using (var font = new Font("Consolas", 22, FontStyle.Bold, GraphicsUnit.Pixel)) using (var ink = new SolidBrush(Color.FromArgb(15, 15, 13))) g.DrawString(Math.Max(0, Math.Min(100, Percent)) + "%", font, ink, 470, 928);
            using (var items = new Font("Segoe UI", 16, FontStyle.Regular, GraphicsUnit.Pixel)) using (var brush = new SolidBrush(Color.FromArgb(45, 39, 33))) using (var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap }) g.DrawString(StatusText, items, brush, new RectangleF(113, 965, 390, 23), format);
            // Shades the same slanted Play polygon used by Hit and the hover fill while play is
            // not allowed.
            if (!CanPlay) using (var disabled = new SolidBrush(Color.FromArgb(105, 80, 16, 8))) g.FillPolygon(disabled, new[] { new Point(1087, 798), new Point(1503, 798), new Point(1503, 994), new Point(963, 994) });
        }
        /// <summary>
        /// Shows a red "Server offline" or amber "Checking server" badge; draws nothing once the
        /// server is known to be online.
        /// </summary>
        private void DrawStone(Graphics g, double seconds)
        {
            if (Online == true) return;
            Parchment(g, new RectangleF(63, 449, 358, 42));
            using (var dot = new SolidBrush(Online.HasValue ? Color.FromArgb(225, 39, 28) : Color.FromArgb(176, 125, 30))) g.FillEllipse(dot, 68, 462, 21, 21);
            using (var serverFont = new Font("Consolas", 26, FontStyle.Bold, GraphicsUnit.Pixel)) using (var ink = new SolidBrush(Color.FromArgb(15, 15, 13))) g.DrawString(Online.HasValue ? "Server offline" : "Checking server", serverFont, ink, 106, 456);
        }

        /// <summary>
        /// Center-crops source to the target's aspect ratio, like a cover fit: a 1000×500 source
        /// into 439×135 (ratio ≈ 3.25) keeps full width and a 307.5-high band starting 96.25 down.
        /// </summary>
        private static RectangleF Cover(RectangleF source, RectangleF target)
        {
            var targetRatio = target.Width / target.Height; float width;
            if (source.Width / source.Height > targetRatio) { width = source.Height * targetRatio; return new RectangleF(source.X + (source.Width - width) / 2, source.Y, width, source.Height); }
            float height = source.Width / targetRatio; return new RectangleF(source.X, source.Y + (source.Height - height) / 2, source.Width, height);
        }
        /// <summary>
        /// Draws the current scene into the panel at (67,546) with a slow zoom, then its title on a
        /// parchment strip.
        /// </summary>
        private void DrawScene(Graphics g, double seconds)
        {
            var scene = News.Scenes[sceneIndex];
            // The built-in castle with this exact title draws nothing, leaving the base artwork in
            // the scene area.
            if (scene.Image == "builtin:castle" && scene.Title == "Blood Castle") return;
            Image source = Artwork; RectangleF crop;
            if (scene.Image == "builtin:castle") crop = new RectangleF(67, 546, 439, 135);
            else if (scene.Image == "builtin:knight") crop = new RectangleF(730, 280, 280, 270);
            else if (scene.Image == "builtin:guardian") crop = new RectangleF(580, 110, 350, 190);
            else
            {
                source = LoadSceneImage(scene.Image);
                // An unreadable or rejected file falls back to the castle crop of the artwork.
                if (source == null) { source = Artwork; crop = new RectangleF(67, 546, 439, 135); }
                else { if (ImageAnimator.CanAnimate(source)) ImageAnimator.UpdateFrames(source); crop = new RectangleF(0, 0, source.Width, source.Height); }
            }
            var target = new RectangleF(67, 546, 439, 135);
            crop = Cover(crop, target);
            // Progress through the scene's duration, clamped to 0..1, drives a zoom of up to 2.5%;
            // at the end the crop shrinks by 1/1.025 and stays centered.
            var progress = (float)Math.Max(0, Math.Min(1, (seconds - sceneStarted) / scene.Seconds));
            var zoom = 1 + progress * .025f; crop = new RectangleF(crop.X + crop.Width * (1 - 1 / zoom) / 2, crop.Y + crop.Height * (1 - 1 / zoom) / 2, crop.Width / zoom, crop.Height / zoom);
            g.DrawImage(source, target, crop, GraphicsUnit.Pixel);
            Parchment(g, new RectangleF(67, 719, 340, 75));
            // Shrinks the title font from 64 px one pixel at a time until it fits 335 units wide;
            // below 26 px it stops at 25 and ellipsis trimming handles the rest.
            using (var title = new SolidBrush(Color.FromArgb(10, 10, 9))) using (var format = new StringFormat { Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap, LineAlignment = StringAlignment.Center })
            { var size = 64f; for (; size > 25; size--) using (var font = new Font("Impact", size, FontStyle.Regular, GraphicsUnit.Pixel)) if (g.MeasureString(scene.Title, font).Width <= 335) break; using (var font = new Font("Impact", size, FontStyle.Regular, GraphicsUnit.Pixel)) g.DrawString(scene.Title, font, title, new RectangleF(69, 719, 335, 75), format); }
        }
        /// <summary>
        /// Returns a cached image, null for a name that already failed, or loads the file; any
        /// error records the name as failed and returns null.
        /// </summary>
        private Image LoadSceneImage(string name)
        {
            Image image;
            if (sceneImages.TryGetValue(name, out image)) return image;
            if (failedScenes.Contains(name)) return null;
            MemoryStream stream = null;
            try
            {
                var path = FileIntegrity.SafePath(ClientFolder, "Data/Launcher/Scenes/" + name, true);
                // Files over 12 MiB are rejected before any bytes are read.
                if (new FileInfo(path).Length > 12 * 1024 * 1024) throw new InvalidDataException();
                // The bytes are copied into memory so the file is not held open, and the stream is
                // kept because the image still reads from it.
                stream = new MemoryStream(File.ReadAllBytes(path)); image = Image.FromStream(stream, true, true);
                var frames = ImageAnimator.CanAnimate(image) ? image.GetFrameCount(FrameDimension.Time) : 1;
                // Limits are 2560×1440, 120 frames, and 2^24 pixels across all frames, so a
                // 1280×720 animation may have at most 18 frames.
                if (image.Width > 2560 || image.Height > 1440 || frames > 120 || (long)frames * image.Width * image.Height > 16777216) { image.Dispose(); throw new InvalidDataException(); }
                sceneStreams.Add(name, stream); sceneImages.Add(name, image);
                // Animated images advance in the background; DrawScene calls UpdateFrames to show
                // the current frame.
                if (ImageAnimator.CanAnimate(image)) ImageAnimator.Animate(image, animatedFrame);
                return image;
            }
            catch { if (stream != null) stream.Dispose(); failedScenes.Add(name); return null; }
        }
        /// <summary>
        /// Builds a rounded rectangle from four quarter arcs, clockwise from the top-left corner.
        /// </summary>
        private static GraphicsPath Round(RectangleF r, float radius)
        {
            var p = new GraphicsPath(); p.AddArc(r.X, r.Y, radius * 2, radius * 2, 180, 90); p.AddArc(r.Right - radius * 2, r.Y, radius * 2, radius * 2, 270, 90); p.AddArc(r.Right - radius * 2, r.Bottom - radius * 2, radius * 2, radius * 2, 0, 90); p.AddArc(r.X, r.Bottom - radius * 2, radius * 2, radius * 2, 90, 90); p.CloseFigure(); return p;
        }
        /// <summary>
        /// Skipped before the handle exists, after closing and while minimized; the frame bitmap is
        /// disposed once it has been pushed to the window.
        /// </summary>
        protected void Render()
        {
            if (!IsHandleCreated || closing || WindowState == FormWindowState.Minimized) return;
            using (var bitmap = RenderFrame(elapsed.Elapsed.TotalSeconds)) SetBitmap(bitmap);
        }
        private static async Task<bool> ConnectAsync(string host, int port)
        {
            // Gives up after 2.5 seconds and returns false; awaiting the finished connect rethrows
            // any connection error to the caller.
            using (var client = new System.Net.Sockets.TcpClient()) { var pending = client.ConnectAsync(host, port); var first = await Task.WhenAny(pending, Task.Delay(2500)); if (first != pending) return false; await pending; return client.Connected; }
        }
        /// <summary>
        /// The configured port must accept, then at least one of three fixed ports, tried in order,
        /// must accept too.
        /// </summary>
        private static async Task<bool> ProbeGameAsync(string host, int connectPort)
        {
            if (!await ConnectAsync(host, connectPort)) return false;
            if (await ConnectAsync(host, 45902)) return true;
            if (await ConnectAsync(host, 45904)) return true;
            return await ConnectAsync(host, 45906);
        }

        /// <summary>
        /// Copies the frame into a GDI bitmap and hands it to UpdateLayeredWindow at the form's
        /// current screen position.
        /// </summary>
        private void SetBitmap(Bitmap bitmap)
        {
            // GetHbitmap makes a separate GDI bitmap that must be deleted; the original object is
            // selected back before the DC and bitmap are freed.
            IntPtr screenDc = GetDC(IntPtr.Zero), memoryDc = CreateCompatibleDC(screenDc), bits = bitmap.GetHbitmap(Color.FromArgb(0)), old = SelectObject(memoryDc, bits);
            try
            {
                var size = new SIZE { cx = bitmap.Width, cy = bitmap.Height }; POINT source = new POINT(), location = new POINT { x = Left, y = Top };
                var blend = new BLENDFUNCTION { BlendOp = 0, SourceConstantAlpha = 255, AlphaFormat = 1 };
                if (!UpdateLayeredWindow(Handle, screenDc, ref location, ref size, memoryDc, ref source, 0, ref blend, 2)) throw new System.ComponentModel.Win32Exception();
            }
            finally { SelectObject(memoryDc, old); DeleteObject(bits); DeleteDC(memoryDc); ReleaseDC(IntPtr.Zero, screenDc); }
        }
        /// <summary>
        /// Byte layout must match the native blend structure, hence sequential packing.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, Pack = 1)] private struct BLENDFUNCTION { public byte BlendOp, BlendFlags, SourceConstantAlpha, AlphaFormat; }
        [DllImport("user32.dll", SetLastError = true)] private static extern bool UpdateLayeredWindow(IntPtr h, IntPtr d, ref POINT p, ref SIZE s, IntPtr source, ref POINT q, int key, ref BLENDFUNCTION blend, int flags);
        [DllImport("user32.dll")] private static extern IntPtr GetDC(IntPtr h); [DllImport("user32.dll")] private static extern int ReleaseDC(IntPtr h, IntPtr d); [DllImport("gdi32.dll")] private static extern IntPtr CreateCompatibleDC(IntPtr d); [DllImport("gdi32.dll")] private static extern bool DeleteDC(IntPtr d); [DllImport("gdi32.dll")] private static extern IntPtr SelectObject(IntPtr d, IntPtr o); [DllImport("gdi32.dll")] private static extern bool DeleteObject(IntPtr o);
        [DllImport("user32.dll")] private static extern bool ReleaseCapture(); [DllImport("user32.dll")] private static extern IntPtr SendMessage(IntPtr h, int m, IntPtr w, IntPtr l);
        private struct POINT { public int x, y; } private struct SIZE { public int cx, cy; }
    }
}
