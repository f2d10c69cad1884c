extern alias Library;
using System;
using System.Collections.Generic;
using System.IO;
using Xunit;
using Diagnostics=Library::Diagnostics;

// The tests share Diagnostics.Root and config.json, so none runs beside another.
[assembly: CollectionBehavior(DisableTestParallelization=true)]

public class WriteTests
{
    internal static readonly string[] Names={"errors.jsonl","pending.jsonl"};
    internal static string Log(string name) { return Path.Combine(Diagnostics.Root,name); }

    internal static void Clean() { if(Directory.Exists(Diagnostics.Root)) Directory.Delete(Diagnostics.Root,true); }
    public WriteTests() { Clean(); }

    [Fact]
    public void RecordsInBothFiles()
    {
        Diagnostics.Write("sync","E1",new InvalidOperationException("x"));
        Diagnostics.Write("sync","E2",null,new { reason="given" });
        foreach(string name in Names)
        {
            string[] lines=File.ReadAllLines(Log(name));
            Assert.Equal(2,lines.Length);
            Dictionary<string,object> first=DetailsTests.Parse(lines[0]), second=DetailsTests.Parse(lines[1]);
            Assert.Equal("sync",first["component"]); Assert.Equal("E1",first["code"]);
            Assert.Equal("InvalidOperationException",first["errorType"]); Assert.Equal(0,first["httpStatus"]);
            Assert.Equal(new InvalidOperationException().HResult,first["hresult"]); Assert.Equal("0.1.16",first["applicationVersion"]);
            Assert.Contains("exceptions",((Dictionary<string,object>)first["details"]).Keys);
            Assert.Equal("None",second["errorType"]); Assert.Equal(0,second["hresult"]);
            Assert.Equal("given",((Dictionary<string,object>)second["details"])["reason"]);
        }
    }

    [Fact]
    public void MovesAFilePast256KiBToDotOne()
    {
        Directory.CreateDirectory(Diagnostics.Root);
        foreach(string name in Names){ File.WriteAllText(Log(name),new string('a',262145)); File.WriteAllText(Log(name)+".1","older"); }
        Diagnostics.Write("sync","E1",null);
        foreach(string name in Names)
        {
            Assert.Equal(262145,new FileInfo(Log(name)+".1").Length);
            Assert.Equal("E1",DetailsTests.Parse(Assert.Single(File.ReadAllLines(Log(name))))["code"]);
        }
    }
}
