using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.AccessControl;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

internal static class Diagnostics
{
    internal const string Version = "0.1.16";
    /// <summary>
    /// Administrators log to the machine-wide data folder and other users to their own local
    /// folder, so each root gets its own lock below.
    /// </summary>
    internal static string Root { get { return Path.Combine(Environment.GetFolderPath(new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator) ? Environment.SpecialFolder.CommonApplicationData : Environment.SpecialFolder.LocalApplicationData), "FamilyGate", "logs"); } }
    
    private static Mutex Lock()
    {
        // Grants system, administrators and the current user full control, so any of them can open
        // the same global mutex.
        MutexSecurity security=new MutexSecurity(); WellKnownSidType[] sids=new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid};
        for(int i=0;i<sids.Length;i++) security.AddAccessRule(new MutexAccessRule(new SecurityIdentifier(sids[i],null),MutexRights.FullControl,AccessControlType.Allow));
        security.AddAccessRule(new MutexAccessRule(WindowsIdentity.GetCurrent().User,MutexRights.FullControl,AccessControlType.Allow));
        // The name comes from a hash of Root, so every process writing the same folder shares one
        // lock across sessions.
        bool created; return new Mutex(false,"Global\\UnplugedLogs-"+Convert.ToBase64String(SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes(Root))).Replace('/','_').Replace('+','_'),out created,security);
    }

    internal static object Details(Exception error)
    {
        List<object> nested=new List<object>();
        // Follows at most five exceptions down the inner chain. httpStatus is 0 and networkStatus
        // is empty when there is no web response.
        for(Exception current=error; current!=null && nested.Count<5; current=current.InnerException)
        {
            WebException web=current as WebException; int http=web!=null && web.Response is HttpWebResponse ? (int)((HttpWebResponse)web.Response).StatusCode : 0; nested.Add(new { type=current.GetType().Name, hresult=current.HResult, httpStatus=http, networkStatus=web==null?"":web.Status.ToString() });
        }
        List<string> frames=new List<string>();
        if(error!=null)
        {
            StackFrame[] source=new StackTrace(error,false).GetFrames() ?? new StackFrame[0];
            for(int index=0;index<source.Length;index++)
            {
                StackFrame frame=source[index]; MethodBase method=frame.GetMethod();
                // Keeps only frames from this assembly, at most eight. Each is cut to 160
                // characters, and characters outside the allowed set become underscores.
                if(method==null || method.DeclaringType==null || method.DeclaringType.Assembly!=typeof(Diagnostics).Assembly) continue;
                string value=method.DeclaringType.Name+"."+method.Name; value=Regex.Replace(value,"[^a-zA-Z0-9_.<>]","_"); frames.Add(value.Substring(0,Math.Min(value.Length,160))); if(frames.Count==8) break;
            }
        }
        return new {exceptions=nested,frames=frames};
    }

    internal static void Write(string component, string code, Exception error, object details = null)
    {
        // Failures are swallowed, so logging never throws to the caller.
        try
        {
            using(Mutex mutex=Lock())
            {
                bool owned=false;
                // An abandoned mutex still grants ownership. If the lock isn't held after 30
                // seconds, the entry is dropped.
                try{try{owned=mutex.WaitOne(30000);}catch(AbandonedMutexException){owned=true;} if(!owned)return; Directory.CreateDirectory(Root);
                    // Inherited rules are removed, leaving only system, administrators and the
                    // current user. This is reapplied on every write.
                    DirectorySecurity security=new DirectorySecurity(); security.SetAccessRuleProtection(true,false); WellKnownSidType[] sids=new[]{WellKnownSidType.LocalSystemSid,WellKnownSidType.BuiltinAdministratorsSid};
                    for(int i=0;i<sids.Length;i++) security.AddAccessRule(new FileSystemAccessRule(new SecurityIdentifier(sids[i],null),FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
                    security.AddAccessRule(new FileSystemAccessRule(WindowsIdentity.GetCurrent().User,FileSystemRights.FullControl,InheritanceFlags.ContainerInherit|InheritanceFlags.ObjectInherit,PropagationFlags.None,AccessControlType.Allow));
                    Directory.SetAccessControl(Root,security);
                    int status=0; WebException web=error as WebException; if(web!=null && web.Response is HttpWebResponse) status=(int)((HttpWebResponse)web.Response).StatusCode;
                    object record=new { eventId=Guid.NewGuid().ToString(),occurredAt=DateTime.UtcNow.ToString("o"),component=component,code=code,errorType=error==null?"None":error.GetType().Name,httpStatus=status,hresult=error==null?0:error.HResult,applicationVersion=Version,details=details??Details(error)};
                    string line=new JavaScriptSerializer().Serialize(record)+Environment.NewLine;
                    // Each record goes to both the history log and the upload queue. Past 256 KiB
                    // a file is renamed to ".1", replacing any older ".1".
                    string[] names={"errors.jsonl","pending.jsonl"}; for(int i=0;i<names.Length;i++){string file=Path.Combine(Root,names[i]); if(File.Exists(file)&&new FileInfo(file).Length>262144){string old=file+".1";if(File.Exists(old))File.Delete(old);File.Move(file,old);} File.AppendAllText(file,line,Encoding.UTF8);}
                } finally{ if(owned) mutex.ReleaseMutex(); }
            }
        }catch{}
    }

    internal static void Flush()
    {
        try
        {
            string config=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),"FamilyGate","config.json"); if(!File.Exists(config))return;
            using(Mutex mutex=Lock())
            {
                bool owned=false;
                // Waits only one second. If the lock is busy, this upload is skipped.
                try{try{owned=mutex.WaitOne(1000);}catch(AbandonedMutexException){owned=true;} if(!owned)return;
                    // The rotated queue holds older entries, so it is drained first.
                    string pending=Path.Combine(Root,"pending.jsonl"); string rotated=pending+".1"; string queue=File.Exists(rotated)?rotated:pending; if(!File.Exists(queue))return;
                    JavaScriptSerializer serializer=new JavaScriptSerializer(); string[] raw=File.ReadAllLines(queue); if(raw.Length==0){File.Delete(queue);return;}
                    // Sends at most twenty lines per call.
                    List<object> events=new List<object>(); int count=Math.Min(20,raw.Length); for(int i=0;i<count;i++)events.Add(serializer.DeserializeObject(raw[i]));
                    // The token is decrypted with machine-scope DPAPI.
                    Dictionary<string,string> values=serializer.Deserialize<Dictionary<string,string>>(File.ReadAllText(config)); string token=Encoding.UTF8.GetString(ProtectedData.Unprotect(Convert.FromBase64String(values["token"]),null,DataProtectionScope.LocalMachine));
                    ServicePointManager.SecurityProtocol=SecurityProtocolType.Tls12; HttpWebRequest request=(HttpWebRequest)WebRequest.Create("https://api.familygate.example/parental-api/diagnostics.php"); request.Method="POST"; request.ContentType="application/json"; request.AllowAutoRedirect=false; request.Timeout=10000; request.ReadWriteTimeout=10000; request.Headers["Authorization"]="Bearer "+token; request.Headers["X-Device-Id"]=values["deviceId"];
                    byte[] body=Encoding.UTF8.GetBytes(serializer.Serialize(new { deviceId=values["deviceId"], platform="windows", applicationVersion=Version, events=events }));
                    using(Stream stream=request.GetRequestStream()) stream.Write(body,0,body.Length);
                    // Anything but HTTP 200 with "ok": true leaves the queue untouched. Redirects
                    // are not followed and count as failures.
                    using(HttpWebResponse response=(HttpWebResponse)request.GetResponse()) using(StreamReader reader=new StreamReader(response.GetResponseStream())) { var result=serializer.Deserialize<Dictionary<string,object>>(reader.ReadToEnd()); if(response.StatusCode!=HttpStatusCode.OK||!result.ContainsKey("ok")||!true.Equals(result["ok"])) return; }
                    // Only sent lines are removed. With 45 queued, the first 20 are sent and the
                    // other 25 are rewritten.
                    if(count==raw.Length) File.Delete(queue); else File.WriteAllLines(queue,new List<string>(raw).GetRange(count,raw.Length-count).ToArray(),Encoding.UTF8);
                } finally{ if(owned) mutex.ReleaseMutex(); }
            }
        }catch{}
    }
}
