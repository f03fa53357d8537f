using Rhino;
using Xunit;

// The plug-in keeps its network in a static field: tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MELDETRA.Tests
{
    /// <summary>Runs typed lines through the host's own command line.</summary>
    public static class HostRun
    {
        public static string Run(string lines) => Run(lines, out _);

        public static string Run(string lines, out RhinoDoc doc)
        {
            var output = new StringWriter();
            doc = RhinoHost.Host.Run(new StringReader(lines), output);
            return output.ToString();
        }

        /// <summary>Writes a file of the test's own into a temporary folder and returns its path.</summary>
        public static string File(string name, string content)
        {
            string dir = Path.Combine(Path.GetTempPath(), "meldetra-tests");
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, name);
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
