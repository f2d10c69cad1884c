extern alias Library;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Web.Script.Serialization;
using Xunit;
using Diagnostics=Library::Diagnostics;

public class DetailsTests
{
    // Reads an object as the log writes it, through JavaScriptSerializer.
    internal static Dictionary<string,object> Json(object value) { return Parse(new JavaScriptSerializer().Serialize(value)); }
    internal static Dictionary<string,object> Parse(string line) { return new JavaScriptSerializer().Deserialize<Dictionary<string,object>>(line); }

    [Fact]
    public void FollowsAtMostFiveInnerExceptions()
    {
        Exception error=new ArgumentException("a");
        for(int i=0;i<6;i++) error=new InvalidOperationException("b",error);
        ArrayList nested=(ArrayList)Json(Diagnostics.Details(error))["exceptions"];
        Assert.Equal(5,nested.Count);
        Dictionary<string,object> first=(Dictionary<string,object>)nested[0];
        Assert.Equal("InvalidOperationException",first["type"]);
        Assert.Equal(error.HResult,first["hresult"]);
        Assert.Equal(0,first["httpStatus"]);
        Assert.Equal("",first["networkStatus"]);
    }

    [Fact]
    public void ReportsNetworkStatusAndLeavesOutOtherAssembliesFrames()
    {
        Exception error;
        try{throw new WebException("down",WebExceptionStatus.ConnectFailure);}catch(Exception caught){error=caught;}
        Dictionary<string,object> details=Json(Diagnostics.Details(error));
        Dictionary<string,object> web=(Dictionary<string,object>)((ArrayList)details["exceptions"])[0];
        Assert.Equal("WebException",web["type"]);
        Assert.Equal(0,web["httpStatus"]);
        Assert.Equal("ConnectFailure",web["networkStatus"]);
        Assert.Empty((ArrayList)details["frames"]);
    }
}
