// The host program that stands in for Rhino: it creates the document, loads the plug-in as Rhino does
// (the PlugIn once, then every Command in it) and runs commands from typed lines.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.PlugIns;

namespace RhinoHost
{
    public static class Host
    {
        static Dictionary<string, Command> _commands;

        /// <summary>Loads the plug-in assembly once: creates its PlugIn, calls OnLoad, creates each Command.</summary>
        static Dictionary<string, Command> Load(TextWriter output)
        {
            if (_commands != null) return _commands;
            EtoPlatform.Register();
            var asm = Assembly.Load("MELDETRA");
            foreach (var t in asm.GetTypes().Where(t => typeof(PlugIn).IsAssignableFrom(t) && !t.IsAbstract))
            {
                var plugin = (PlugIn)Activator.CreateInstance(t);
                string error = "";
                if (plugin.Load(ref error) != LoadReturnCode.Success) output.WriteLine($"Plug-in {t.Name} failed to load: {error}");
            }
            _commands = new Dictionary<string, Command>(StringComparer.OrdinalIgnoreCase);
            foreach (var t in asm.GetTypes().Where(t => typeof(Command).IsAssignableFrom(t) && !t.IsAbstract && t.GetConstructor(Type.EmptyTypes) != null))
            {
                var c = (Command)Activator.CreateInstance(t);
                _commands[c.EnglishName] = c;
            }
            return _commands;
        }

        /// <summary>Runs typed lines against a new document until Exit or the end of input, then closes the document.</summary>
        public static RhinoDoc Run(TextReader input, TextWriter output)
        {
            RhinoApp.In = input;
            RhinoApp.Out = output;
            var commands = Load(output);
            var doc = new RhinoDoc();
            for (;;)
            {
                output.Write("Command: ");
                string line = input.ReadLine();
                if (line == null) { output.WriteLine(); break; }
                output.WriteLine(line);
                var words = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0) continue;
                string name = words[0].TrimStart('_');
                if (name.Equals("Exit", StringComparison.OrdinalIgnoreCase)) break;
                if (name.Equals("What", StringComparison.OrdinalIgnoreCase)) What(doc, output);
                else if (name.Equals("Delete", StringComparison.OrdinalIgnoreCase)) Delete(doc);
                else if (name.Equals("Move", StringComparison.OrdinalIgnoreCase)) Move(doc);
                else if (commands.TryGetValue(name, out var command))
                {
                    Result r;
                    try { r = command.Run(doc, RunMode.Interactive); }
                    catch (Exception e) { output.WriteLine($"{command.EnglishName} failed: {e}"); r = Result.Failure; }
                    if (r != Result.Success) output.WriteLine($"{command.EnglishName}: {r}");
                }
                else { output.WriteLine($"Unknown command: {name}"); continue; }
                // Idle is raised once after each line naming a known command, and not after empty
                // or unknown lines; Rhino raises it whenever the application falls idle.
                RhinoApp.RaiseIdle();
            }
            doc.Close();
            return doc;
        }

        static IEnumerable<Point3d> Points(GeometryBase g) => g switch
        {
            Point p => new[] { p.Location },
            Curve c => c.Vertices,
            TextDot d => new[] { d.Point },
            TextEntity t => new[] { t.Plane.Origin },
            PointCloud pc => pc.GetPoints(),
            _ => Array.Empty<Point3d>()
        };

        /// <summary>Lists every object: id, kind, layer, name, user strings, its points, selected or not.</summary>
        static void What(RhinoDoc doc, TextWriter output)
        {
            // This listing of ids, layers, names, user strings, user data and points is the host's
            // own format, not the report of Rhino's What command.
            output.WriteLine($"{doc.Objects.Count} object(s)");
            foreach (var o in doc.Objects)
            {
                var a = o.Attributes;
                string color = a.ColorSource == ObjectColorSource.ColorFromObject ? $" color={a.ObjectColor.R},{a.ObjectColor.G},{a.ObjectColor.B}" : "";
                string text = o.Geometry is TextDot d ? $" text=\"{d.Text}\"" : o.Geometry is TextEntity te ? $" text=\"{te.PlainText}\"" : "";
                output.WriteLine($"{o.Id} {o.ObjectType} layer={doc.Layers[a.LayerIndex].Name} name={a.Name}{color}{text}{(o.IsSelected(false) > 0 ? " selected" : "")}");
                output.WriteLine("  points " + string.Join(" ", Points(o.Geometry)));
                var strings = a.GetUserStrings();
                foreach (string key in strings.AllKeys) output.WriteLine($"  {key}={strings[key]}");
                foreach (string key in a.UserDictionary.Keys) output.WriteLine($"  data {key}={a.UserDictionary[key]}");
            }
        }

        static List<Guid> Ids(RhinoDoc doc, string prompt)
        {
            string line = RhinoApp.ReadAnswer(prompt);
            if (line == null) return new List<Guid>();
            if (line.Equals("all", StringComparison.OrdinalIgnoreCase)) return doc.Objects.Select(o => o.Id).ToList();
            return line.Split(new[] { ' ', ',', ';' }, StringSplitOptions.RemoveEmptyEntries).Select(w => Guid.TryParse(w, out var g) ? g : Guid.Empty).Where(g => g != Guid.Empty).ToList();
        }

        static void Delete(RhinoDoc doc)
        {
            // Delete takes typed ids or all, with unreadable ids dropped, instead of the objects
            // picked on screen as Rhino's Delete does.
            foreach (var id in Ids(doc, "Select objects to delete")) doc.Objects.Delete(id, true);
            doc.Views.Redraw();
        }

        static void Move(RhinoDoc doc)
        {
            var ids = Ids(doc, "Select objects to move");
            // Move reads one typed x,y,z vector, taking z as 0 when it is left out, where Rhino's
            // Move asks for a point to move from and a point to move to.
            var v = (RhinoApp.ReadAnswer("Vector x,y,z") ?? "").Split(',').Select(s => double.Parse(s, System.Globalization.CultureInfo.InvariantCulture)).ToArray();
            var xform = Transform.Translation(new Vector3d(v[0], v[1], v.Length > 2 ? v[2] : 0));
            foreach (var id in ids) doc.Objects.Transform(id, xform, true);
            doc.Views.Redraw();
        }
    }

    public static class Program
    {
        public static int Main(string[] args)
        {
            using var input = args.Length > 0 ? new StreamReader(args[0]) : Console.In;
            Host.Run(input, Console.Out);
            return 0;
        }
    }
}
