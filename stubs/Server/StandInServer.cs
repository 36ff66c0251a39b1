// Stand-in for the game's servers, not the real ones: the account recovery API, the release feed and the game
// ports, on 127.0.0.1 only, so the launcher can run and be tested here. Its feed is signed with a key it makes
// when it starts, not the publisher's, so the launcher refuses it. Usage: Server.exe <http port> <engine file>
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using SeasonSix.Launcher;

namespace SeasonSix.Server
{
    [DataContract] public sealed class Account { [DataMember(Name="username")] public string Username; [DataMember(Name="password")] public string Password; [DataMember(Name="status")] public string Status; }

    public sealed class StandInServer : IDisposable
    {
        public const int GamePort=44406;
        public readonly string Url,PublicKey;
        private readonly RSACryptoServiceProvider rsa=new RSACryptoServiceProvider(2048);
        private readonly HttpListener http=new HttpListener();
        private readonly TcpListener[] ports={new TcpListener(IPAddress.Loopback,GamePort),new TcpListener(IPAddress.Loopback,45902)};
        private readonly Dictionary<string,Account> tokens=new Dictionary<string,Account>();
        private readonly Account[] accounts;
        private readonly string engine;

        public StandInServer(int port,string engine)
        {
            this.engine=engine; Url="http://127.0.0.1:"+port+"/"; PublicKey=rsa.ToXmlString(false);
            accounts=ReleaseFeed.Deserialize<Account[]>(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory,"accounts.json")));
            http.Prefixes.Add(Url); http.Start(); Serve();
            foreach(TcpListener listener in ports) { listener.Start(); Accept(listener); }
        }
        public void Dispose() { http.Close(); foreach(TcpListener listener in ports) listener.Stop(); }

        public static void Main(string[] args)
        {
            using(var server=new StandInServer(int.Parse(args[0]),args[1]))
            {
                Console.WriteLine("Stand-in servers: feed "+server.Url+"release.json, recovery "+server.Url+"recovery/, game ports "+GamePort+" and 45902 on 127.0.0.1.");
                Thread.Sleep(Timeout.Infinite);
            }
        }

        private static async void Accept(TcpListener listener)
        {
            try { while(true) (await listener.AcceptTcpClientAsync().ConfigureAwait(false)).Close(); }
            catch { } // stopped
        }
        private async void Serve()
        {
            try { while(true) { HttpListenerContext context=await http.GetContextAsync().ConfigureAwait(false); _=Task.Run(()=>Handle(context)); } }
            catch { } // stopped
        }
        private void Handle(HttpListenerContext context)
        {
            HttpListenerResponse response=context.Response;
            string request=context.Request.HttpMethod+" "+context.Request.Url.AbsolutePath;
            try
            {
                byte[] body;
                using(var input=new MemoryStream()) { context.Request.InputStream.CopyTo(input); body=input.ToArray(); }
                int status=200; byte[] answer;
                if(request=="GET /release.json") answer=SignedManifest();
                else if(request=="GET /engine.exe") answer=File.ReadAllBytes(engine);
                else if(request=="POST /recovery/preview"||request=="POST /recovery/apply") answer=Json(Recover(request.Substring(15),body,out status));
                else { status=404; answer=Json(new RecoveryReply{Error="Not found."}); }
                Send(response,status,answer,request=="GET /engine.exe"?"application/octet-stream":"application/json");
            }
            catch(InvalidDataException ex) { Send(response,400,Json(new RecoveryReply{Error=ex.Message}),"application/json"); }
            finally { response.Close(); }
        }
        private static void Send(HttpListenerResponse response,int status,byte[] body,string type)
        {
            response.StatusCode=status; response.ContentType=type;
            response.ContentLength64=body.Length; response.OutputStream.Write(body,0,body.Length);
        }

        private RecoveryReply Recover(string action,byte[] body,out int status)
        {
            status=400;
            lock(tokens)
            {
                if(action=="preview")
                {
                    RecoveryCredentials credentials=ReleaseFeed.Deserialize<RecoveryCredentials>(body);
                    if(String.IsNullOrEmpty(credentials.Username)||String.IsNullOrEmpty(credentials.Password)) return new RecoveryReply{Error="Enter your account and password."};
                    Account account=accounts.FirstOrDefault(a=>a.Username==credentials.Username&&a.Password==credentials.Password);
                    status=401;
                    if(account==null) return new RecoveryReply{Error="The account or password is not correct."};
                    var random=new byte[32];
                    using(var generator=RandomNumberGenerator.Create()) generator.GetBytes(random);
                    string token=FileIntegrity.Hex(random); tokens[token]=account; status=200;
                    return new RecoveryReply{Token=token,Status=account.Status};
                }
                string used=ReleaseFeed.Deserialize<RecoveryToken>(body).Token;
                Account held;
                if(used==null||!tokens.TryGetValue(used,out held)) return new RecoveryReply{Error="This confirmation is no longer valid. Check your account again."};
                tokens.Remove(used); held.Status="offline"; status=200;
                return new RecoveryReply{Message="Account "+held.Username+" is now offline. You can log in again now."};
            }
        }

        private byte[] SignedManifest()
        {
            byte[] payload=Json(new ReleaseManifest{Schema=1,Release="stand-in",Sequence=1,ConnectHost="127.0.0.1",ConnectPort=GamePort,
                Engine=new DownloadPackage{Id="engine",Url=Url+"engine.exe",Sha256=FileIntegrity.Hash(engine),Size=new FileInfo(engine).Length}});
            lock(rsa) return Json(new SignedEnvelope{Payload=Convert.ToBase64String(payload),Signature=Convert.ToBase64String(rsa.SignData(payload,HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))});
        }
        public static byte[] Json(object value)
        {
            using(var stream=new MemoryStream()) { new DataContractJsonSerializer(value.GetType()).WriteObject(stream,value); return stream.ToArray(); }
        }
    }
}
