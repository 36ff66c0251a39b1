/*
 * Runs the launcher's release feed and account recovery form against a StandInServer shared by
 * every test in the class through the StandIn fixture, and against one-shot HttpListeners that
 * serve hand-built signed envelopes. The fixture writes a 300000-byte engine file, picks a free
 * loopback port and starts the server once; xUnit disposes it after the class's tests. The feed
 * tests cover download, the hash check and refusals of bad signatures, schemas and engines, while
 * the recovery tests drive the form's check and recover steps and read its status text. Changes
 * the server makes to accounts last for the whole class.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using SeasonSix.Server;
using Xunit;

namespace SeasonSix.Launcher.Tests
{
    public sealed class StandIn : IDisposable
    {
        public readonly string Engine = Path.Combine(FileIntegrityTests.Folder(), "engine.bin");
        public readonly StandInServer Server;
        public StandIn()
        {
            // Seed 6 gives the same bytes on every run; 300000 is the size and progress total that
            // the feed test asserts.
            var bytes = new byte[300000]; new Random(6).NextBytes(bytes); File.WriteAllBytes(Engine, bytes);
            Server = new StandInServer(FreePort(), Engine);
        }
        /// <summary>
        /// Port 0 lets the system choose a free port, which is read and then released so that the
        /// server can bind it.
        /// </summary>
        public static int FreePort()
        {
            var listener = new TcpListener(IPAddress.Loopback, 0); listener.Start();
            try { return ((IPEndPoint)listener.LocalEndpoint).Port; } finally { listener.Stop(); }
        }
        public void Dispose() { Server.Dispose(); }
    }

    public class ServerTests : IClassFixture<StandIn>
    {
        readonly StandIn standIn;
        public ServerTests(StandIn standIn) { this.standIn = standIn; }

        [Fact]
        public async Task EngineIsLoadedAndDownloadedFromTheFeed()
        {
            using var feed = new ReleaseFeed(standIn.Server.Url + "release.json", standIn.Server.PublicKey);
            ReleaseManifest manifest = await feed.LoadAsync(CancellationToken.None);
            Assert.Equal(FileIntegrity.Hash(standIn.Engine), manifest.Engine.Sha256);
            Assert.Equal(300000, manifest.Engine.Size);
            Assert.Equal(standIn.Server.Url + "engine.exe", manifest.Engine.Url);
            var progress = new List<string>();
            string target = Path.Combine(FileIntegrityTests.Folder(), "engine-download");
            Assert.Equal(target, await feed.DownloadAsync(manifest.Engine, target, progress.Add, CancellationToken.None));
            Assert.Equal(File.ReadAllBytes(standIn.Engine), File.ReadAllBytes(target));
            Assert.Equal("Preparing launcher update…", progress.First());
            Assert.Equal("Downloading launcher update 300000 / 300000", progress.Last());
            // A hash the served bytes cannot match must make the download throw
            // InvalidDataException and leave no file at target, even though the previous download
            // had just written a good copy there.
            manifest.Engine.Sha256 = new string('0', 64);
            await Assert.ThrowsAsync<InvalidDataException>(() => feed.DownloadAsync(manifest.Engine, target, progress.Add, CancellationToken.None));
            Assert.False(File.Exists(target));
        }

        [Fact]
        public async Task PublisherKeyRefusesTheStandInFeed()
        {
            Environment.SetEnvironmentVariable("S6_RELEASE_FEED", standIn.Server.Url + "release.json");
            using var feed = new ReleaseFeed();
            var error = await Assert.ThrowsAsync<InvalidDataException>(() => feed.LoadAsync(CancellationToken.None));
            Assert.Equal("The release manifest signature is not valid.", error.Message);
        }

        /// <summary>
        /// Trace: schema 1 with the payload changed after signing fails the signature; schema 2
        /// with a well-formed hash is signed correctly but has an unsupported schema; schema 1
        /// unchanged carries "not a hash" and is refused for its engine.
        /// </summary>
        [Theory]
        [InlineData(1, true, "The release manifest signature is not valid.")]
        [InlineData(2, false, "The release manifest schema 2 is not supported.")]
        [InlineData(1, false, "The release manifest names no launcher engine.")]
        public async Task ChangedOrInvalidManifestsAreRefused(int schema, bool changed, string message)
        {
            using var key = new RSACryptoServiceProvider(1024);
            string sha256 = schema == 2 || changed ? new string('A', 64) : "not a hash";
            byte[] payload = StandInServer.Json(new ReleaseManifest { Schema = schema, Engine = new DownloadPackage { Sha256 = sha256 } });
            byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            // Flips the lowest bit of one payload byte after signing, so the signature no longer
            // matches the payload.
            if (changed) payload[payload.Length - 2] ^= 1;
            byte[] envelope = StandInServer.Json(new SignedEnvelope { Payload = Convert.ToBase64String(payload), Signature = Convert.ToBase64String(signature) });
            string url = "http://127.0.0.1:" + StandIn.FreePort() + "/";
            var listener = new HttpListener(); listener.Prefixes.Add(url); listener.Start();
            // Answers only the first request, with the default status 200 and the envelope as
            // body.
            _ = listener.GetContextAsync().ContinueWith(context => { using (var response = context.Result.Response) response.OutputStream.Write(envelope, 0, envelope.Length); });
            using var feed = new ReleaseFeed(url, key.ToXmlString(false));
            Assert.Equal(message, (await Assert.ThrowsAsync<InvalidDataException>(() => feed.LoadAsync(CancellationToken.None))).Message);
            listener.Close();
        }

        /// <summary>
        /// The endpoint variable is set before the form is built, and AutoInstall is off, so
        /// creating controls installs no WindowsForms synchronization context and awaited
        /// continuations do not wait for a message loop.
        /// </summary>
        AccountRecoveryForm Recovery(string account, string password)
        {
            Environment.SetEnvironmentVariable("S6_RECOVERY_ENDPOINT", standIn.Server.Url + "recovery/");
            WindowsFormsSynchronizationContext.AutoInstall = false; // no message loop runs here
            var form = new AccountRecoveryForm();
            form.Account.Text = account; form.Password.Text = password;
            return form;
        }

        [Fact]
        public async Task RecoveryDisconnectsAnOnlineAccount()
        {
            using var form = Recovery("knight", "ember-keep");
            await form.CheckAccountAsync();
            Assert.StartsWith("An active session was found.", form.Status.Text);
            Assert.True(form.Recover.Enabled);
            await form.RecoverAccountAsync();
            Assert.Equal("Account knight is now offline. You can log in again now.", form.Status.Text);
            // The password is entered again, so the second check does not depend on what the form
            // leaves in that field after recovery.
            form.Password.Text = "ember-keep";
            await form.CheckAccountAsync();
            Assert.StartsWith("This account is already offline.", form.Status.Text);
        }

        [Fact]
        public async Task RecoveryShowsTheServersErrorForAWrongPassword()
        {
            using var form = Recovery("knight", "wrong");
            await form.CheckAccountAsync();
            // The server's 401 error text is shown word for word, and Recover stays disabled.
            Assert.Equal("The account or password is not correct.", form.Status.Text);
            Assert.False(form.Recover.Enabled);
        }
    }
}
