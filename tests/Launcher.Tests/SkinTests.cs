/*
 * Drives a LauncherSkin through a test subclass that records notices and opened links instead of
 * acting on them, and that exposes the protected key handling, news loading and server probe. The
 * tests check the keyboard focus order over hotspots, that client scene images are drawn and bad
 * news falls back to defaults, and that the probe reports up only while a StandInServer is
 * listening.
 */
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using SeasonSix.Server;
using Xunit;

namespace SeasonSix.Launcher.Tests
{
    public class SkinTests
    {
        sealed class Skin : LauncherSkin
        {
            public readonly List<string> Notices = new List<string>(), Links = new List<string>();
            public Skin() { Notice = Notices.Add; OpenLink = Links.Add; }
            /// <summary>
            /// Each key goes through ProcessCmdKey with an empty Message, as a form passes a
            /// command key.
            /// </summary>
            public void Press(params Keys[] keys) { foreach (Keys key in keys) { var message = new Message(); ProcessCmdKey(ref message, key); } }
            public LauncherNews Scenes(string client) { ClientFolder = client; LoadNews(); return News; }
            public Task<bool> ProbeServer() { return Probe("127.0.0.1", StatusPort); }
        }

        [Fact]
        public void KeysPressTheFocusedHotspot()
        {
            using var skin = new Skin();
            // Three Tabs then Enter press the donations hotspot; from there two Shift+Tabs move
            // back to the first hotspot, and Space opens the Discord link.
            skin.Press(Keys.Tab, Keys.Tab, Keys.Tab, Keys.Enter);
            Assert.Equal(new[] { "Donations are currently offline." }, skin.Notices);
            skin.Press(Keys.Tab | Keys.Shift, Keys.Tab | Keys.Shift, Keys.Space);
            Assert.Equal(new[] { LauncherSkin.Discord }, skin.Links);
        }

        [Fact]
        public void ClientScenesAreDrawnAndBadNewsFallsBack()
        {
            string client = FileIntegrityTests.Folder(), data = Path.Combine(client, "Data", "Launcher");
            Directory.CreateDirectory(Path.Combine(data, "Scenes"));
            using (var red = new Bitmap(64, 64)) { using (var g = Graphics.FromImage(red)) g.Clear(Color.Red); red.Save(Path.Combine(data, "Scenes", "siege.png"), ImageFormat.Png); }
            File.WriteAllText(Path.Combine(data, "news.json"), "{\"schema\":1,\"scenes\":[{\"title\":\"Siege\",\"image\":\"siege.png\",\"seconds\":5}]}");
            using var skin = new Skin();
            Assert.Equal("Siege", skin.Scenes(client).Scenes.Single().Title);
            // The sample point is scaled from a 1536 by 1024 layout, so the same relative spot is
            // read whatever size the frame has, and it must be the red of siege.png.
            using (Bitmap frame = skin.RenderFrame(0)) Assert.Equal(Color.Red.ToArgb(), frame.GetPixel(frame.Width * 286 / 1536, frame.Height * 600 / 1024).ToArgb());
            File.WriteAllText(Path.Combine(data, "news.json"), "{\"schema\":1,\"scenes\":[]}");
            // An empty scene list, which LauncherNews.Load refuses, makes the skin fall back to
            // the default scenes instead of throwing.
            Assert.Equal(LauncherNews.Default().Scenes.Select(s => s.Title), skin.Scenes(client).Scenes.Select(s => s.Title));
        }

        [Fact]
        public async Task ProbeFollowsTheGamePorts()
        {
            WindowsFormsSynchronizationContext.AutoInstall = false; // no message loop runs here
            using var skin = new Skin();
            // The test assembly serves only as an existing engine file; the server binds the fixed
            // game ports, so only one StandInServer can run at a time.
            var server = new StandInServer(StandIn.FreePort(), typeof(SkinTests).Assembly.Location);
            Assert.True(await skin.ProbeServer());
            server.Dispose();
            // After disposal the probe may return false or fault, and either counts as down.
            Assert.False(await skin.ProbeServer().ContinueWith(probe => probe.Status == TaskStatus.RanToCompletion && probe.Result));
        }
    }
}
