/*
 * Tests the launcher's file helpers and news loading, each in a new temporary folder from Folder
 * so that no test sees another's files. They check that client paths which escape the folder, are
 * rooted or name reserved device names are refused with exact messages, that an atomic write
 * leaves only its target, that hashes are upper-case SHA-256 hex, that the client lock and the
 * running-game check refuse a second claim, and that news falls back to defaults when absent but
 * is refused when invalid. Parallel runs are switched off for the assembly, so tests that set
 * process-wide environment variables or start servers on fixed ports run one at a time.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace SeasonSix.Launcher.Tests
{
    public class FileIntegrityTests
    {
        internal static string Folder()
        {
            // The GUID in "N" form is 32 hex digits with no dashes, so each call gives a folder
            // name that no earlier call used.
            string folder = Path.Combine(Path.GetTempPath(), "s6-tests-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(folder);
            return folder;
        }

        /// <summary>
        /// The cases cover a parent step, a rooted Unix path, a drive path and the device names CON
        /// and com1, with and without an extension and in either case.
        /// </summary>
        [Theory]
        [InlineData("../outside.txt", "Unsafe client file path.")]
        [InlineData("/etc/passwd", "Invalid client file path.")]
        [InlineData("C:/Windows/win.ini", "Invalid client file path.")]
        [InlineData("Data/CON.txt", "Reserved client file path.")]
        [InlineData("Data/com1", "Reserved client file path.")]
        public void SafePathRefusesUnsafePaths(string relative, string message)
        {
            // Only the message is compared, so each kind of refusal must keep its own wording.
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => FileIntegrity.SafePath(Folder(), relative)).Message);
        }

        [Fact]
        public void SafePathKeepsClientFilesInsideTheFolder()
        {
            string root = Folder(), expected = Path.Combine(root, "Data", "Launcher", "news.json");
            Assert.Equal(expected, FileIntegrity.SafePath(root, "Data/Launcher/news.json"));
            // A trailing separator on the root, with the third argument false, must give the same
            // path; the forward slashes of the relative path come back as the platform's
            // separators through Path.Combine.
            Assert.Equal(expected, FileIntegrity.SafePath(root + "/", "Data/Launcher/news.json", false));
        }

        [Fact]
        public void AtomicWriteReplacesAFile()
        {
            string root = Folder(), file = Path.Combine(root, "engine.exe");
            File.WriteAllText(file, "old");
            // The assertion below expects these bytes to read back as the text new.
            FileIntegrity.AtomicWrite(file, new byte[] { 110, 101, 119 });
            Assert.Equal("new", File.ReadAllText(file));
            // Only engine.exe may remain, so any temporary file used for the replacement must be
            // gone once the write returns.
            Assert.Equal(new[] { file }, Directory.GetFiles(root));
        }

        [Fact]
        public void HashIsTheUpperCaseSha256()
        {
            string file = Path.Combine(Folder(), "abc");
            File.WriteAllText(file, "abc");
            string hash = FileIntegrity.Hash(file);
            // SHA-256 of the three bytes abc as 64 upper-case hex digits.
            Assert.Equal("BA7816BF8F01CFEA414140DE5DAE2223B00361A396177A9CB410FF61F20015AD", hash);
            // IsHash accepts lower case but refuses 63 digits and a non-hex letter G.
            Assert.True(FileIntegrity.IsHash(hash.ToLowerInvariant()));
            Assert.False(FileIntegrity.IsHash(hash.Substring(1)));
            Assert.False(FileIntegrity.IsHash("G" + hash.Substring(1)));
        }

        [Fact]
        public void ClientLockIsExclusive()
        {
            string root = Folder();
            // While the first lock is held, a second claim on the same folder throws IOException;
            // the next line shows that disposing the lock frees the folder again.
            using (FileIntegrity.AcquireClientLock(root)) Assert.Throws<IOException>(() => FileIntegrity.AcquireClientLock(root));
            FileIntegrity.AcquireClientLock(root).Dispose();
        }

        [Fact]
        public void RunningGameOfThatFolderIsCounted()
        {
            string client = Folder(), game = Path.Combine(client, "Main.exe");
            // Copying /bin/sleep needs a Unix-like host; the copy runs as Main.exe inside the
            // client folder for 30 seconds.
            File.Copy("/bin/sleep", game);
            using (var process = Process.Start(new ProcessStartInfo(game, "30") { UseShellExecute = false }))
                try
                {
                    // The game in this folder counts once, while a different fresh folder must
                    // count zero and pass RequireGameClosed.
                    Assert.Equal(1, FileIntegrity.CountRunningGames(client));
                    Assert.Throws<IOException>(() => FileIntegrity.RequireGameClosed(client));
                    Assert.Equal(0, FileIntegrity.CountRunningGames(Folder()));
                    FileIntegrity.RequireGameClosed(Folder());
                }
                finally { process.Kill(); }
        }

        [Fact]
        public void NewsIsReadFromTheClientFolderOrDefaults()
        {
            string client = Folder();
            // With no news.json, Load gives the same scene titles as Default.
            Assert.Equal(LauncherNews.Default().Scenes.Select(s => s.Title), LauncherNews.Load(client).Scenes.Select(s => s.Title));
            Directory.CreateDirectory(Path.Combine(client, "Data", "Launcher"));
            File.WriteAllText(Path.Combine(client, "Data", "Launcher", "news.json"), "{\"schema\":1,\"scenes\":[{\"title\":\"Siege\",\"image\":\"siege.png\",\"seconds\":5}]}");
            LauncherScene scene = LauncherNews.Load(client).Scenes.Single();
            Assert.Equal("Siege", scene.Title); Assert.Equal("siege.png", scene.Image); Assert.Equal(5, scene.Seconds);
        }

        /// <summary>
        /// The cases are an empty scene list, 2 seconds (below the minimum of 3), an image path
        /// with a parent step, and truncated JSON.
        /// </summary>
        [Theory]
        [InlineData("{\"schema\":1,\"scenes\":[]}", "Use between 1 and 20 launcher scenes.")]
        [InlineData("{\"schema\":1,\"scenes\":[{\"title\":\"Siege\",\"image\":\"builtin:castle\",\"seconds\":2}]}", "Each scene needs a title and 3–60 seconds.")]
        [InlineData("{\"schema\":1,\"scenes\":[{\"title\":\"Siege\",\"image\":\"../siege.png\",\"seconds\":5}]}", "Scene images must be local PNG, JPG or GIF filenames.")]
        [InlineData("{\"schema\":1,\"scenes\":", "Malformed LauncherNews JSON.")]
        public void BadNewsIsRefused(string json, string message)
        {
            string client = Folder();
            Directory.CreateDirectory(Path.Combine(client, "Data", "Launcher"));
            File.WriteAllText(Path.Combine(client, "Data", "Launcher", "news.json"), json);
            // The message is compared exactly, including the en dash in the seconds range.
            Assert.Equal(message, Assert.Throws<InvalidDataException>(() => LauncherNews.Load(client)).Message);
        }
    }
}
