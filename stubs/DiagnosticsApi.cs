// Stand-in for the product's diagnostics API, which can't be had here: an HttpListener on
// 127.0.0.1 that serves POST /parental-api/diagnostics.php. The API's host name is pointed at it
// with WebRequest.RegisterPrefix, so the library's URL stays as it is. Compiled into the tests and
// the example, not into the library.
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

internal sealed class DiagnosticsApi : IDisposable
{
    private sealed class Creator : IWebRequestCreate
    {
        public WebRequest Create(Uri uri) { return WebRequest.Create("http://127.0.0.1:"+current.port+uri.PathAndQuery); }
    }

    private static DiagnosticsApi current;
    private readonly HttpListener listener=new HttpListener();
    private readonly string token, deviceId;
    private readonly int port;
    // The events of each accepted batch, as they were sent.
    internal readonly List<object[]> Batches=new List<object[]>();

    internal DiagnosticsApi(string token, string deviceId)
    {
        this.token=token; this.deviceId=deviceId;
        TcpListener free=new TcpListener(IPAddress.Loopback,0); free.Start(); port=((IPEndPoint)free.LocalEndpoint).Port; free.Stop();
        listener.Prefixes.Add("http://127.0.0.1:"+port+"/"); listener.Start();
        // A prefix registers once per process; later starts reuse it through current.
        current=this; WebRequest.RegisterPrefix("https://api.familygate.example/",new Creator());
        new Thread(Serve){IsBackground=true}.Start();
    }

    // Writes config.json as the client does at enrolment, the token protected at machine scope.
    internal static void WriteConfig(string token, string deviceId)
    {
        string folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"FamilyGate"); Directory.CreateDirectory(folder);
        string protectedToken=Convert.ToBase64String(ProtectedData.Protect(Encoding.UTF8.GetBytes(token),null,DataProtectionScope.LocalMachine));
        File.WriteAllText(Path.Combine(folder,"config.json"),new JavaScriptSerializer().Serialize(new { token=protectedToken, deviceId=deviceId }));
    }

    private void Serve()
    {
        JavaScriptSerializer serializer=new JavaScriptSerializer();
        while(listener.IsListening)
        {
            HttpListenerContext context; try{context=listener.GetContext();}catch(HttpListenerException){return;}catch(ObjectDisposedException){return;}
            HttpListenerRequest request=context.Request; int status=404;
            if(request.HttpMethod=="POST" && request.Url.AbsolutePath=="/parental-api/diagnostics.php")
            {
                status=401;
                if(request.Headers["Authorization"]=="Bearer "+token && request.Headers["X-Device-Id"]==deviceId)
                {
                    Dictionary<string,object> body; using(StreamReader reader=new StreamReader(request.InputStream)) body=serializer.Deserialize<Dictionary<string,object>>(reader.ReadToEnd());
                    if(deviceId.Equals(body["deviceId"])){ lock(Batches) Batches.Add(((ArrayList)body["events"]).ToArray()); status=200; }
                }
            }
            byte[] answer=Encoding.UTF8.GetBytes(serializer.Serialize(new { ok=status==200 }));
            context.Response.StatusCode=status; context.Response.ContentType="application/json"; context.Response.OutputStream.Write(answer,0,answer.Length); context.Response.Close();
        }
    }

    public void Dispose() { listener.Close(); }
}
