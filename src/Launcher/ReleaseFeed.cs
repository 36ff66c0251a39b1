/*
 * Fetches a signed release manifest and downloads a launcher update package, checking both before
 * use. LoadAsync reads a JSON envelope, verifies its RSA signature over the decoded payload with
 * the configured key, and only then parses the payload and checks its schema and engine entry.
 * DownloadAsync streams a package to disk, enforcing its declared size and SHA-256 and deleting
 * the file on any failure. Both share one HttpClient that neither follows redirects nor keeps
 * cookies, and Deserialize turns JSON errors into InvalidDataException.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;

namespace SeasonSix.Launcher
{
    public sealed class ReleaseFeed : IDisposable
    {
        public const string Manifest="https://launcher-site.example/season6/release.json";
        /// <summary>
        /// With redirects off, a 3xx reply is not followed, so EnsureSuccessStatusCode rejects it.
        /// </summary>
        private readonly HttpClient http=new HttpClient(new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false}){Timeout=TimeSpan.FromSeconds(75)};
        private readonly string manifest,key;

        /// <summary>
        /// The S6_RELEASE_FEED environment variable, when set, replaces the built-in manifest URL;
        /// the key is unaffected.
        /// </summary>
        public ReleaseFeed():this(Environment.GetEnvironmentVariable("S6_RELEASE_FEED")??Manifest,Trust.PublicKey) { }
        internal ReleaseFeed(string manifest,string key)
        {
            this.manifest=manifest; this.key=key;
            // The |= adds TLS 1.2 to the process-wide protocol set without removing protocols
            // already enabled.
            ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
            http.DefaultRequestHeaders.CacheControl=new CacheControlHeaderValue{NoCache=true,NoStore=true};
        }
        public void Dispose() { http.Dispose(); }

        public async Task<ReleaseManifest> LoadAsync(CancellationToken cancellation)
        {
            byte[] raw,payload,signature;
            using(HttpResponseMessage response=await http.GetAsync(manifest,cancellation).ConfigureAwait(false))
            {
                response.EnsureSuccessStatusCode();
                raw=await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
            }
            // Deserialize throws InvalidDataException on bad JSON, so the envelope either parses
            // or the load stops here.
            SignedEnvelope envelope=Deserialize<SignedEnvelope>(raw);
            // A missing field arrives as null and raises ArgumentNullException, so it is reported
            // as unsigned, like bad base64.
            try { payload=Convert.FromBase64String(envelope.Payload); signature=Convert.FromBase64String(envelope.Signature); }
            catch(Exception ex) when(ex is FormatException||ex is ArgumentNullException) { throw new InvalidDataException("The release manifest is not signed."); }
            using(var rsa=new RSACryptoServiceProvider{PersistKeyInCsp=false})
            {
                rsa.FromXmlString(key);
                // The signature covers the decoded payload bytes, so the payload is parsed only
                // after it verifies.
                if(!rsa.VerifyData(payload,signature,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1)) throw new InvalidDataException("The release manifest signature is not valid.");
            }
            ReleaseManifest release=Deserialize<ReleaseManifest>(payload);
            // Any schema other than 1, including a missing value that deserializes to 0, is
            // rejected.
            if(release.Schema!=1) throw new InvalidDataException("The release manifest schema "+release.Schema+" is not supported.");
            if(release.Engine==null||!FileIntegrity.IsHash(release.Engine.Sha256)) throw new InvalidDataException("The release manifest names no launcher engine.");
            return release;
        }

        public async Task<string> DownloadAsync(DownloadPackage package,string destination,Action<string> progress,CancellationToken cancellation)
        {
            progress("Preparing launcher update…");
            // This runs outside the try, so a failure here leaves nothing to delete.
            Directory.CreateDirectory(Path.GetDirectoryName(destination));
            try
            {
                using(HttpResponseMessage response=await http.GetAsync(package.Url,HttpCompletionOption.ResponseHeadersRead,cancellation).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using(Stream source=await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using(var target=new FileStream(destination,FileMode.Create,FileAccess.Write,FileShare.None))
                    {
                        var buffer=new byte[81920]; long copied=0; int read;
                        while((read=await source.ReadAsync(buffer,0,buffer.Length,cancellation).ConfigureAwait(false))>0)
                        {
                            // The size cap is checked before writing, e.g. Size 100 with reads of
                            // 60 then 50 gives 110 and throws, so at most Size bytes are written.
                            if((copied+=read)>package.Size) throw new InvalidDataException("The launcher update is damaged. Try again.");
                            await target.WriteAsync(buffer,0,read,cancellation).ConfigureAwait(false);
                            progress("Downloading launcher update "+copied+" / "+package.Size);
                        }
                    }
                }
                // An early end of stream leaves the file shorter than Size and fails the length
                // test; the hash comparison ignores case.
                if(new FileInfo(destination).Length!=package.Size||!FileIntegrity.Hash(destination).Equals(package.Sha256,StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("The launcher update is damaged. Try again.");
                return destination;
            }
            catch { File.Delete(destination); throw; }
        }

        public static T Deserialize<T>(byte[] raw)
        {
            // Only serializer, XML and reflection errors are mapped; other exceptions pass through
            // unchanged.
            try { using(var stream=new MemoryStream(raw)) return (T)new DataContractJsonSerializer(typeof(T)).ReadObject(stream); }
            catch(Exception ex) when(ex is SerializationException||ex is System.Xml.XmlException||ex is System.Reflection.TargetInvocationException) { throw new InvalidDataException("Malformed "+typeof(T).Name+" JSON."); }
        }
    }
}
