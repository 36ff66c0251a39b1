/*
 * Fetches a release manifest in the background, makes sure a cached engine executable matches the
 * manifest's SHA-256, downloading it otherwise, then starts it with the launcher root and this
 * process's arguments and closes. The busy flag stops overlapping runs, and one cancellation
 * token, cancelled on close, is shared by every step.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace SeasonSix.Launcher
{
    public sealed class BootstrapForm : LauncherSkin
    {
        readonly string[] arguments;
        readonly CancellationTokenSource cancellation = new CancellationTokenSource();
        /// <summary>
        /// Set and cleared on the UI thread, because the outer await resumes there.
        /// </summary>
        bool busy;

        public BootstrapForm(string[] args)
        {
            arguments = args;
            StatusText = "Checking for launcher updates…";
            CanPlay = false;
            // Retries only when no run is in progress; StartAsync catches its own failures.
            VerifyAction = () => { if (!busy) StartAsync(); };
            Shown += async (_, _) => await StartAsync();
            FormClosing += (_, _) => cancellation.Cancel();
        }

        async Task StartAsync()
        {
            if (busy) return;
            busy = true;
            CanVerify = false;
            try
            {
                string origin = AppDomain.CurrentDomain.BaseDirectory.TrimEnd('\\');
                // Built on the UI thread, so text reported from the background download is posted
                // back to it.
                var reporting = new Progress<string>(Report);
                Action<string> progress = text => ((IProgress<string>)reporting).Report(text);
                string gui = await Task.Run(async () =>
                {
                    using var feed = new ReleaseFeed();
                    var manifest = await feed.LoadAsync(cancellation.Token).ConfigureAwait(false);
                    StatusHost = manifest.ConnectHost;
                    StatusPort = manifest.ConnectPort;
                    // The cached engine is named by its uppercase hash and reused only if its
                    // contents hash to that value, compared case-insensitively.
                    string engine = FileIntegrity.SafePath(origin, ".s6-launcher/engines/" +
                        manifest.Engine.Sha256.ToUpperInvariant() + ".exe", true);
                    if (File.Exists(engine) && FileIntegrity.Hash(engine).Equals(manifest.Engine.Sha256,
                        StringComparison.OrdinalIgnoreCase)) return engine;
                    string downloaded = await feed.DownloadAsync(manifest.Engine,
                        FileIntegrity.SafePath(origin, ".s6-launcher/engine-download", true), progress,
                        cancellation.Token).ConfigureAwait(false);
                    Directory.CreateDirectory(Path.GetDirectoryName(engine));
                    FileIntegrity.AtomicWrite(engine, File.ReadAllBytes(downloaded));
                    return engine;
                });
                string argv = "--launcher-root " + Quote(origin);
                foreach (string argument in arguments) argv += " " + Quote(argument);
                // If the form closed during the download, the engine is not started.
                cancellation.Token.ThrowIfCancellationRequested();
                var start = new ProcessStartInfo(gui, argv) { WorkingDirectory = origin, UseShellExecute = false };
                Process.Start(start);
                Close();
            }
            catch (OperationCanceledException)
            {
                Close();
            }
            catch (Exception ex)
            {
                // The form stays open and Verify is re-enabled so the user can retry.
                StatusText = "Could not check updates: " + ex.Message;
                CanVerify = true;
                Render();
            }
            finally
            {
                busy = false;
            }
        }

        static string Quote(string value)
        {
            // An embedded quote would end the argument early, so it is rejected. Trailing
            // backslashes are stripped so that, under Windows command-line parsing, a backslash
            // cannot escape the closing quote: C:\Game\ becomes "C:\Game".
            if (value.IndexOf('"') >= 0) throw new ArgumentException("Invalid launcher argument.");
            return "\"" + value.TrimEnd('\\') + "\"";
        }
    }

    public static class BootstrapProgram
    {
        [STAThread]
        public static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            Application.Run(new BootstrapForm(args));
        }
    }
}
