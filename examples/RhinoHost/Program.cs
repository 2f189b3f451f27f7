// Host example: reads a scene into a document, loads the NorraNix plug-in as Rhino does, then runs
// the commands and answers typed on standard input, one a line, and lists the document at the end.
using System;
using Rhino;
using Rhino.Runtime;

namespace NorraNix.Examples
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1)
            {
                Console.Error.WriteLine("usage: dotnet run --project examples/RhinoHost -- SCENE");
                return 2;
            }
            var doc = RhinoDoc.CreateHeadless(null);
            RhinoDoc.ActiveDoc = doc;
            Scene.Load(doc, args[0]);
            HostUtils.LoadPlugIn(typeof(NorraNix.NorraNixPlugin).Assembly);
            Scene.List(doc, Console.Out);

            string command;
            while ((command = HostUtils.Input.ReadLine()) != null)
            {
                command = command.Trim();
                if (command.Length == 0) continue;
                Console.WriteLine($"Command: {command}");
                var result = RhinoApp.ExecuteCommand(doc, command);
                Console.WriteLine($"{command} returned {result}");
            }
            Scene.List(doc, Console.Out);
            return 0;
        }
    }
}
