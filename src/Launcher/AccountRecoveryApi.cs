/*
 * Sends JSON POSTs to an account recovery service in two steps. CheckAsync sends the username and
 * password to the "preview" action, and ApplyAsync sends the returned token to the "apply" action.
 * Both calls go through SendAsync, which builds a new HttpClient for each request with redirects
 * and cookies turned off. It reads the reply body as a RecoveryReply before it looks at the status
 * code. The base address comes from the S6_RECOVERY_ENDPOINT environment variable when that is
 * set, and from Endpoint otherwise.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading.Tasks;

namespace SeasonSix.Launcher
{
    [DataContract] public sealed class RecoveryCredentials { [DataMember(Name="username")] public string Username; [DataMember(Name="password")] public string Password; }
    [DataContract] public sealed class RecoveryToken { [DataMember(Name="token")] public string Token; }
    [DataContract] public sealed class RecoveryReply
    {
        [DataMember(Name="token")] public string Token;
        [DataMember(Name="status")] public string Status;
        [DataMember(Name="sessions")] public string[] Sessions;
        [DataMember(Name="message")] public string Message;
        [DataMember(Name="error")] public string Error;
    }

    public sealed class AccountRecoveryApi : IAccountRecoveryApi
    {
        /// <summary>
        /// The action name is appended straight onto this value, for example Endpoint+"preview", so
        /// any override must also end with "/".
        /// </summary>
        public const string Endpoint="https://api.gameserver.example/api/s6-account/recovery/";
        public Task<RecoveryReply> CheckAsync(string username,string password)
        { return SendAsync("preview",new RecoveryCredentials{Username=username,Password=password}); }
        public Task<RecoveryReply> ApplyAsync(string token)
        { return SendAsync("apply",new RecoveryToken{Token=token}); }
        private static async Task<RecoveryReply> SendAsync(string action,object input)
        {
            // OR-ing adds TLS 1.2 to the protocols already enabled without removing any, and the
            // setting applies to the whole process.
            ServicePointManager.SecurityProtocol|=SecurityProtocolType.Tls12;
            using(var handler=new HttpClientHandler{AllowAutoRedirect=false,UseCookies=false})
            using(var http=new HttpClient(handler))
            using(var body=new MemoryStream())
            {
                http.Timeout=TimeSpan.FromSeconds(75);
                // A reply body larger than 32 KB makes the request fail instead of being parsed.
                http.MaxResponseContentBufferSize=32*1024;
                // The serializer is built from the runtime type so that RecoveryCredentials and
                // RecoveryToken each write their own JSON member names.
                new DataContractJsonSerializer(input.GetType()).WriteObject(body,input);
                using(var content=new ByteArrayContent(body.ToArray()))
                {
                    content.Headers.ContentType=new MediaTypeHeaderValue("application/json");
                    http.DefaultRequestHeaders.CacheControl=new CacheControlHeaderValue{NoCache=true,NoStore=true};
                    using(HttpResponseMessage response=await http.PostAsync((Environment.GetEnvironmentVariable("S6_RECOVERY_ENDPOINT")??Endpoint)+action,content).ConfigureAwait(false))
                    {
                        byte[] raw=await response.Content.ReadAsByteArrayAsync().ConfigureAwait(false);
                        RecoveryReply reply;
                        // The body is parsed before the status is checked so that error replies
                        // can pass on their Error text. A body that cannot be parsed becomes the
                        // same generic unavailable message whatever the status.
                        try { using(var stream=new MemoryStream(raw)) reply=(RecoveryReply)new DataContractJsonSerializer(typeof(RecoveryReply)).ReadObject(stream); }
                        catch(SerializationException) { throw new InvalidOperationException("Account recovery is unavailable. Try again later."); }
                        // A failed status uses the server's Error text if there is any, and the
                        // generic message otherwise.
                        if(!response.IsSuccessStatusCode) throw new InvalidOperationException(String.IsNullOrEmpty(reply.Error)?"Account recovery is unavailable. Try again later.":reply.Error);
                        return reply;
                    }
                }
            }
        }
    }
}
