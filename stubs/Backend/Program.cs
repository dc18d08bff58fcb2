// Stand-in for the bundled backend (runtime\CyteRel Desktop.exe), which is not in this repository.
// It speaks the client's protocol: JSON lines on standard output, and JSON lines read from the control
// pipe that the client names with --native-control. As a stand-in for the licence server it always
// refuses: it asks for a licence and answers every activation with a new licenseRequired carrying its
// refusal, so it never reports "ready" and the client's licence check stays in force.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

static class Program
{
    const string Refusal = "Ce service de licence de remplacement n’accorde aucune licence.";
    static readonly JavaScriptSerializer json = new JavaScriptSerializer();

    static int Main(string[] args)
    {
        var prefix = "--native-control=";
        var channel = args.FirstOrDefault(a => a.StartsWith(prefix, StringComparison.Ordinal));
        if (channel == null || !args.Contains("--native-service"))
        {
            Console.Error.WriteLine("Usage: \"CyteRel Desktop.exe\" --native-service --native-control=<channel>");
            return 2;
        }
        Console.OutputEncoding = new UTF8Encoding(false);
        using (var pipe = new NamedPipeClientStream(".", "CyteRel.Native." + channel.Substring(prefix.Length), PipeDirection.InOut))
        {
            pipe.Connect(30000);
            Send(new { type = "progress", step = 0 });
            Send(new { type = "progress", step = 1 });
            Send(new { type = "licenseRequired", device = Environment.MachineName, online = false, message = "" });
            using (var reader = new StreamReader(pipe, new UTF8Encoding(false)))
            {
                string line;
                // The client disposes the pipe when it stops, which ends this loop and the process.
                while ((line = reader.ReadLine()) != null)
                {
                    var message = json.Deserialize<Dictionary<string, object>>(line);
                    if (message != null && message.TryGetValue("type", out var type) && type as string == "activateLicense")
                        Send(new { type = "licenseRequired", device = Environment.MachineName, online = false, message = Refusal });
                }
            }
        }
        return 0;
    }

    static void Send(object message)
    {
        Console.Out.WriteLine(json.Serialize(message));
        Console.Out.Flush();
    }
}
