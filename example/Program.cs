extern alias Library;
using System;
using System.IO;
using System.Linq;
using Diagnostics=Library::Diagnostics;

// Does the host client's part: enrols against the diagnostics API stand-in, records errors and
// uploads them once.
internal static class Program
{
    private static int Main(string[] args)
    {
        if(args.Length<2){ Console.Error.WriteLine("usage: mono DiagnosticsExample.exe COMPONENT CODE [MESSAGE]..."); return 2; }
        using(DiagnosticsApi api=new DiagnosticsApi("example-token","example-device"))
        {
            DiagnosticsApi.WriteConfig("example-token","example-device");
            string errors=Path.Combine(Diagnostics.Root,"errors.jsonl"), pending=Path.Combine(Diagnostics.Root,"pending.jsonl");
            int before=File.Exists(errors)?File.ReadAllLines(errors).Length:0;
            if(args.Length==2) Diagnostics.Write(args[0],args[1],null);
            for(int i=2;i<args.Length;i++){ try{throw new InvalidOperationException(args[i]);}catch(Exception error){Diagnostics.Write(args[0],args[1],error);} }
            Console.WriteLine(Diagnostics.Root);
            foreach(string line in File.ReadAllLines(errors).Skip(before)) Console.WriteLine(line);
            Diagnostics.Flush();
            int queued=new[]{pending+".1",pending}.Where(File.Exists).Sum(file=>File.ReadAllLines(file).Length);
            Console.WriteLine("accepted "+api.Batches.Sum(batch=>batch.Length)+" events; "+queued+" lines still queued");
        }
        return 0;
    }
}
