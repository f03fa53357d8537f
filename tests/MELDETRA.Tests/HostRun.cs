using System.Text.RegularExpressions;
using Rhino;
using Xunit;

// The plug-in keeps its network in a static field: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELDETRA.Tests
{
    /// <summary>Runs typed lines through the host's own command line.</summary>
    public static class HostRun
    {
        public static string Run(params object[] lines) => Run(out _, lines);

        /// <summary>
        /// Each item is typed lines, or a step run against the document at that point of the
        /// script (its answer is typed as a line). In lines, {key} stands for the ids of the
        /// objects that carry the user string key.
        /// </summary>
        public static string Run(out RhinoDoc doc, params object[] lines)
        {
            var output = new StringWriter();
            doc = RhinoHost.Host.Run(new Script(lines), output);
            return output.ToString();
        }

        /// <summary>A step of a script: its answer is typed as a line.</summary>
        public static Func<RhinoDoc, string> Step(Func<RhinoDoc, string> step) => step;

        /// <summary>A step that checks the document or the network at that point and types an empty line.</summary>
        public static Func<RhinoDoc, string> Check(Action<RhinoDoc> check) => doc => { check(doc); return ""; };

        /// <summary>The id of the one object that carries the user string key.</summary>
        public static Guid Id(RhinoDoc doc, string key) => doc.Objects.Single(o => o.Attributes.GetUserString(key) != null).Id;

        /// <summary>The user string name of the one object that carries the user string key.</summary>
        public static string Of(RhinoDoc doc, string key, string name) => doc.Objects.Find(Id(doc, key)).Attributes.GetUserString(name);

        class Script : TextReader
        {
            readonly Queue<object> _items = new Queue<object>();

            public Script(object[] items)
            {
                foreach (var item in items)
                    if (item is string s) foreach (var line in (s.EndsWith('\n') ? s[..^1] : s).Split('\n')) _items.Enqueue(line);
                    else _items.Enqueue(item);
            }

            public override string ReadLine()
            {
                if (_items.Count == 0) return null;
                var doc = RhinoDoc.ActiveDoc;
                var item = _items.Dequeue();
                string line = item is Func<RhinoDoc, string> step ? step(doc) : (string)item;
                return Regex.Replace(line, @"\{(\w+)\}", m => string.Join(" ", doc.Objects.Where(o => o.Attributes.GetUserString(m.Groups[1].Value) != null).Select(o => o.Id)));
            }
        }

        /// <summary>A path in the tests' temporary folder, with no file there yet.</summary>
        public static string Temp(string name)
        {
            string dir = Path.Combine(Path.GetTempPath(), "meldetra-tests");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
            System.IO.File.Delete(path);
            return path;
        }

        /// <summary>Writes a file of the test's own into a temporary folder and returns its path.</summary>
        public static string File(string name, string content)
        {
            string path = Temp(name);
            System.IO.File.WriteAllText(path, content);
            return path;
        }

        /// <summary>Three streets meeting at (100,0), and two points with properties.</summary>
        public const string Streets = @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{""name"":""A"",""speed"":30},""geometry"":{""type"":""LineString"",""coordinates"":[[0,0],[100,0]]}},
{""type"":""Feature"",""properties"":{""name"":""B"",""speed"":50},""geometry"":{""type"":""LineString"",""coordinates"":[[100,0],[100,100]]}},
{""type"":""Feature"",""properties"":{""name"":""C""},""geometry"":{""type"":""LineString"",""coordinates"":[[100,0],[200,0]]}},
{""type"":""Feature"",""properties"":{""pop"":10},""geometry"":{""type"":""Point"",""coordinates"":[10,5]}},
{""type"":""Feature"",""properties"":{""jobs"":20},""geometry"":{""type"":""Point"",""coordinates"":[190,5]}}
]}";

        /// <summary>Import lines for a GeoJSON text.</summary>
        public static string Import(string name, string geojson, string options = "")
            => $"meldetraImportGeometry\n{options}File\n{File(name, geojson)}\n\n";
    }
}
