/*
 * Defines the data contracts for a signed release manifest, with its files and download packages,
 * plus static helpers that guard work inside a client folder. The helpers hash files with SHA-256
 * and check hash strings. They confine relative paths to the folder and reject reserved names and
 * linked folders. They count running "Main" processes started from that folder, hold an exclusive
 * lock file, and swap file contents in through a temporary file or an already-written source.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Security.Cryptography;
using System.Text;

namespace SeasonSix.Launcher {
    [DataContract]
    public sealed class ReleaseManifest {
        [DataMember(Name="schema")] public int Schema;
        [DataMember(Name="release")] public string Release;
        [DataMember(Name="sequence")] public long Sequence;
        [DataMember(Name="connectHost")] public string ConnectHost;
        [DataMember(Name="connectPort")] public int ConnectPort;
        [DataMember(Name="engine")] public DownloadPackage Engine;
        [DataMember(Name="bootstrap")] public DownloadPackage Bootstrap;
        [DataMember(Name="packages")] public List<DownloadPackage> Packages;
        [DataMember(Name="files")] public List<ClientFile> Files;
        [DataMember(Name="seedFiles")] public List<ClientFile> SeedFiles;
        [DataMember(Name="retiredFiles")] public List<ClientFile> RetiredFiles;
        /// <summary>
        /// With EmitDefaultValue off, a null list is left out of the serialized manifest instead of
        /// being written as null.
        /// </summary>
        [DataMember(Name="requiredFiles", EmitDefaultValue=false)] public List<string> RequiredFiles;
    }

    [DataContract]
    public sealed class ClientFile {
        [DataMember(Name="path")] public string Path;
        [DataMember(Name="sha256")] public string Sha256;
        [DataMember(Name="size")] public long Size;
        [DataMember(Name="package")] public string Package;
        [DataMember(Name="entry")] public string Entry;
    }

    [DataContract]
    public sealed class DownloadPackage {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="url")] public string Url;
        [DataMember(Name="sha256")] public string Sha256;
        [DataMember(Name="size")] public long Size;
    }

    [DataContract]
    public sealed class SignedEnvelope {
        [DataMember(Name="payload")] public string Payload;
        [DataMember(Name="signature")] public string Signature;
    }

    public static class FileIntegrity {
        [DllImport("kernel32.dll", SetLastError=true)]
        static extern IntPtr OpenProcess(uint access, bool inherit, int processId);

        [DllImport("kernel32.dll", CharSet=CharSet.Unicode, SetLastError=true)]
        static extern bool QueryFullProcessImageName(IntPtr process, uint flags, StringBuilder path, ref int size);

        [DllImport("kernel32.dll", SetLastError=true)]
        static extern bool GetExitCodeProcess(IntPtr process, out uint exitCode);

        [DllImport("kernel32.dll")]
        static extern bool CloseHandle(IntPtr handle);

        /// <summary>
        /// Opens the process with access mask 0x1000 and reads its full image path. Returns null if
        /// the open fails with last error 87, or if the query fails while the exit code is not 259.
        /// Any other failure throws, and the handle is closed in the finally block on every path.
        /// </summary>
        static string ProcessImage(int processId) {
            var process = OpenProcess(0x1000, false, processId);
            if (process == IntPtr.Zero) {
                if (Marshal.GetLastWin32Error() == 87) return null;
                throw new IOException("Cannot check an open game window. Close it normally before trying again.");
            }
            try {
                // The capacity goes in as the size, and the call rewrites it with the length
                // actually written.
                var path = new StringBuilder(32768);
                int size = path.Capacity;
                if (QueryFullProcessImageName(process, 0, path, ref size)) return path.ToString();
                uint code;
                if (GetExitCodeProcess(process, out code) && code != 259) return null;
                throw new IOException("Cannot check an open game window. Close it normally before trying again.");
            } finally { CloseHandle(process); }
        }

        /// <summary>
        /// Streams the whole file through SHA-256 and returns 64 uppercase hex characters.
        /// </summary>
        public static string Hash(string path) {
            using (var file = File.OpenRead(path)) {
                using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(file));
            }
        }

        /// <summary>
        /// BitConverter gives "AB-01" for { 0xAB, 0x01 }, and removing the dashes leaves "AB01".
        /// </summary>
        public static string Hex(byte[] bytes) { return BitConverter.ToString(bytes).Replace("-", ""); }

        /// <summary>
        /// Uri.IsHexDigit accepts both cases, so lowercase hashes pass even though Hash produces
        /// uppercase.
        /// </summary>
        public static bool IsHash(string value) {
            if (value == null || value.Length != 64) return false;
            foreach (char c in value) if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// Rejects blank, over-220-character, drive-qualified or rooted paths, and then checks
        /// every segment. Returns the full path only if it lies strictly below the root.
        /// </summary>
        public static string SafePath(string root, string relative, bool checkExistingLinks = true) {
            if (string.IsNullOrWhiteSpace(relative) || relative.Length > 220 || relative.IndexOf(':') >= 0 || Path.IsPathRooted(relative))
                throw new InvalidDataException("Invalid client file path.");
            // Both separator styles are split the same way, and an empty segment means "a//b" or a
            // leading or trailing slash is refused.
            string[] parts = relative.Replace('\\', '/').Split('/');
            foreach (string part in parts) {
                if (part.Length == 0 || part == "." || part == ".." || part.EndsWith(".") || part.EndsWith(" ") || part.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0)
                    throw new InvalidDataException("Unsafe client file path.");
                // Only the text before the first dot is tested, so "con.txt" and "Com1.dat" are
                // refused as device names.
                string name = part.Split('.')[0].ToUpperInvariant();
                if (name == "CON" || name == "PRN" || name == "AUX" || name == "NUL" || (name.Length == 4 && (name.StartsWith("COM") || name.StartsWith("LPT")) && char.IsDigit(name[3])))
                    throw new InvalidDataException("Reserved client file path.");
            }
            // The root is trimmed so exactly one separator is added before the prefix test. With a
            // root of "C:\Game", the sibling "C:\GameOld\x" fails, and so does the root itself.
            string canonicalRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
            string path = Path.GetFullPath(Path.Combine(canonicalRoot, relative.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(canonicalRoot + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Client file leaves the selected folder.");
            if (!checkExistingLinks) return path;
            // Walks from the target up through each ancestor below the root and throws on any
            // existing reparse point. Parts that do not exist yet are skipped.
            for (string current = path; current != null && !string.Equals(current, canonicalRoot, StringComparison.OrdinalIgnoreCase); current = Path.GetDirectoryName(current)) {
                if ((File.Exists(current) || Directory.Exists(current)) && (File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("A linked file or folder prevents a safe update: " + relative);
            }
            return path;
        }

        /// <summary>
        /// A "Main" process counts only when its image path equals root\Main.exe, ignoring case. A
        /// null image never matches, and an IOException from ProcessImage propagates to the caller.
        /// </summary>
        public static int CountRunningGames(string root) {
            var expected = Path.Combine(Path.GetFullPath(root), "Main.exe");
            int count = 0;
            foreach (var process in Process.GetProcessesByName("Main")) {
                using (process) {
                    var image = ProcessImage(process.Id);
                    if (string.Equals(image, expected, StringComparison.OrdinalIgnoreCase)) count++;
                }
            }
            return count;
        }

        public static void RequireGameClosed(string root) {
            if (CountRunningGames(root) != 0)
                throw new IOException("Close both Season 6 game windows normally before updating or repairing.");
        }

        /// <summary>
        /// FileShare.None makes a second open of the lock fail while this stream is held. The
        /// caller owns the returned stream, and the lock lasts until it is disposed.
        /// </summary>
        public static FileStream AcquireClientLock(string root) {
            string path = SafePath(root, ".s6-launcher/update.lock", true);
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            return new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }

        public static string RootKey(string root) {
            // Uppercasing the full path maps case variants of one folder to the same key. The
            // first 24 hex characters are kept, which is 96 bits of the digest.
            using (var sha = SHA256.Create()) return Hex(sha.ComputeHash(Encoding.UTF8.GetBytes(Path.GetFullPath(root).ToUpperInvariant()))).Substring(0, 24);
        }

        public static void AtomicWrite(string destination, byte[] bytes) {
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            // The temporary file sits beside the destination under a unique suffix. The Replace or
            // Move then happens within one folder, and File.Replace keeps no backup because null
            // is passed.
            string temporary = destination + ".pending-" + Guid.NewGuid().ToString("N");
            File.WriteAllBytes(temporary, bytes);
            if (File.Exists(destination)) File.Replace(temporary, destination, null); else File.Move(temporary, destination);
        }

        /// <summary>
        /// The caller has already written the source file. It replaces an existing destination or
        /// is moved into place, and is no longer at its old path afterwards.
        /// </summary>
        public static void AtomicWriteMarkerMove(string source, string destination) {
            if (File.Exists(destination)) File.Replace(source, destination, null); else File.Move(source, destination);
        }
    }
}
