extern alias Library;
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using Xunit;
using Diagnostics=Library::Diagnostics;

public class FlushTests : IDisposable
{
    private readonly string pending=WriteTests.Log("pending.jsonl");
    private readonly DiagnosticsApi api=new DiagnosticsApi("token","device-1");

    public FlushTests()
    {
        WriteTests.Clean(); Directory.CreateDirectory(Diagnostics.Root); DiagnosticsApi.WriteConfig("token","device-1");
    }

    public void Dispose() { api.Dispose(); }

    private static string[] Lines(string prefix, int count) { return Enumerable.Range(0,count).Select(i=>"{\"code\":\""+prefix+i+"\"}").ToArray(); }
    private static string[] Codes(object[] events) { return events.Select(e=>(string)((Dictionary<string,object>)e)["code"]).ToArray(); }

    [Fact]
    public void SendsTwentyAndKeepsTheRestInOrder()
    {
        File.WriteAllLines(pending,Lines("E",45));
        Diagnostics.Flush();
        Assert.Equal(Enumerable.Range(0,20).Select(i=>"E"+i),Codes(Assert.Single(api.Batches)));
        Assert.Equal(Lines("E",45).Skip(20),File.ReadAllLines(pending));
    }

    [Fact]
    public void DrainsTheRotatedQueueFirst()
    {
        File.WriteAllLines(pending+".1",Lines("R",2)); File.WriteAllLines(pending,Lines("P",1));
        Diagnostics.Flush();
        Assert.Equal(new[]{"R0","R1"},Codes(Assert.Single(api.Batches)));
        Assert.False(File.Exists(pending+".1")); Assert.Equal(Lines("P",1),File.ReadAllLines(pending));
    }

    [Fact]
    public void KeepsTheQueueWhenRefusedOrNotEnrolled()
    {
        File.WriteAllLines(pending,Lines("E",3));
        File.Delete(Path.Combine(Path.GetDirectoryName(Diagnostics.Root),"config.json")); Diagnostics.Flush(); Assert.Empty(api.Batches);
        DiagnosticsApi.WriteConfig("token","device-1");
        using(DiagnosticsApi other=new DiagnosticsApi("other","device-1")) { Diagnostics.Flush(); Assert.Empty(other.Batches); }
        Assert.Equal(Lines("E",3),File.ReadAllLines(pending));
    }

    [Fact]
    public void RecordsTheStatusOfARefusedRequest()
    {
        HttpWebRequest request=(HttpWebRequest)WebRequest.Create("https://api.familygate.example/parental-api/diagnostics.php");
        request.Method="POST"; request.ContentLength=0;
        WebException error=Assert.Throws<WebException>(()=>request.GetResponse());
        Diagnostics.Write("upload","E1",error);
        Dictionary<string,object> record=DetailsTests.Parse(File.ReadAllLines(pending)[0]);
        Assert.Equal(401,record["httpStatus"]);
        Assert.Equal(401,((Dictionary<string,object>)((ArrayList)((Dictionary<string,object>)record["details"])["exceptions"])[0])["httpStatus"]);
    }
}
