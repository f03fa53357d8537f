/*
 * Runs the plugin's tool commands through scripted host sessions and checks what they leave in the
 * document or print. Each test builds a command script, usually from the shared Grid script or an
 * imported GeoJSON collection, and passes it to Run. It then inspects the document's objects by
 * geometry type, name, user strings or colour. Drawing and listing neighbours needs the adjacency
 * to be built first, so those scripts put meldetraBuildAdjacency with 1000 ahead of them.
 */
using Rhino.Geometry;
using Xunit;
using static MELDETRA.Tests.HostRun;
using static MELDETRA.Tests.SolverTests;

namespace MELDETRA.Tests
{
    /// <summary>Tools: drawing the network's internals, checks, binding, splitting and baking.</summary>
    public class ToolTests
    {
        /// <summary>
        /// Gathers the geometry of every document object of type T, whatever added it, so each test
        /// filters the result itself.
        /// </summary>
        static IEnumerable<T> Added<T>(Rhino.RhinoDoc doc) where T : GeometryBase => doc.Objects.Select(o => o.Geometry).OfType<T>();

        [Fact]
        public void DrawAdjacencyAddsAnArcPerNeighbour()
        {
            Run(out var doc, Grid + "meldetraBuildAdjacency\n1000\nmeldetraDrawAdjacency\n");
            // Arcs are picked out by geometry type and read by name; exactly four are expected,
            // one of them named with a value of 110.
            var names = doc.Objects.Where(o => o.Geometry is ArcCurve).Select(o => o.Attributes.Name).ToList();
            Assert.Equal(4, names.Count);
            Assert.Contains(names, n => n.EndsWith(" = 110"));
        }

        [Fact]
        public void DrawSpatialIndexAddsEachNodesBox()
        {
            Run(out var doc, Grid + "meldetraDrawSpatialIndex\n");
            // Only closed curves are kept, so open curves in the document are not counted as
            // boxes.
            var boxes = Added<Curve>(doc).Where(c => c.IsClosed).ToList();
            Assert.Equal(5, boxes.Count);
            // The node at the origin, whose longest street is 100 long.
            Assert.Contains(boxes, b => b.PointAtStart == new Point3d(-100, -100, 0) && b.Vertices[2] == new Point3d(100, 100, 0));
        }

        [Fact]
        public void PlotAccessNodesAndFindPointsWithoutAdjacency()
        {
            string output = Run(out var doc, Grid + "meldetraBuildAdjacency\n1000\nmeldetraPlotAccessNodes\nmeldetraFindPointsWithoutAdjacency\n");
            // The row is matched by shape only: tab-separated True, False, False, a 36-character
            // id, then 10 and 5.
            Assert.Matches(@"\tTrue\tFalse\tFalse\t[0-9a-f-]{36}\t10\t5", output);
            // Destinations get no neighbours of their own.
            Assert.Matches(@"meldetraFindPointsWithoutAdjacency\n[0-9a-f-]{36}\n[0-9a-f-]{36}\nCommand", output.Replace("\r", ""));
        }

        [Fact]
        public void BakeConnectionsAndNodeIds()
        {
            Run(out var doc, Grid + "meldetraBakeConnections\nmeldetraBakeNode_IDs\n");
            // A connection is expected from (10,0,0) to (10,-5,0), along with a point at
            // (60,100,0) and a text dot labelled 4 at (100,100,0).
            Assert.Contains(Added<Curve>(doc), c => c.PointAtStart == new Point3d(10, 0, 0) && c.PointAtEnd == new Point3d(10, -5, 0));
            Assert.Contains(Added<Point>(doc), p => p.Location == new Point3d(60, 100, 0));
            Assert.Contains(Added<TextDot>(doc), d => d.Text == "4" && d.Point == new Point3d(100, 100, 0));
        }

        [Fact]
        public void GraphDrawsAGradient()
        {
            // No network is loaded here; the command alone must add 200 objects named Test, the
            // first of them red.
            Run(out var doc, "meldetraGraph\n");
            var points = doc.Objects.Where(o => o.Attributes.Name == "Test").ToList();
            Assert.Equal(200, points.Count);
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), points[0].Attributes.ObjectColor.ToArgb());
        }

        /// <summary>
        /// One polyline tagged poly runs (0,0) to (100,0) to (100,100); cut 1 crosses its first
        /// segment at (50,0) and cut 2 its second at (100,50); one point is tagged pt. Scripts
        /// refer to these features as {poly}, {cut} and {pt}.
        /// </summary>
        const string Lines = @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{""poly"":1},""geometry"":{""type"":""LineString"",""coordinates"":[[0,0],[100,0],[100,100]]}},
{""type"":""Feature"",""properties"":{""cut"":1},""geometry"":{""type"":""LineString"",""coordinates"":[[50,-10],[50,10]]}},
{""type"":""Feature"",""properties"":{""cut"":2},""geometry"":{""type"":""LineString"",""coordinates"":[[90,50],[110,50]]}},
{""type"":""Feature"",""properties"":{""pt"":1},""geometry"":{""type"":""Point"",""coordinates"":[5,5]}}
]}";

        [Fact]
        public void SplitPolylinesWithLinesAddsTheCrossings()
        {
            Run(out var doc, Import("lines.geojson", Lines) + "meldetraSplitPolylinesWithLines\n{poly}\n{cut}\n");
            var poly = (Curve)doc.Objects.Single(o => o.Attributes.GetUserString("poly") != null).Geometry;
            // Each crossing is inserted as a new vertex between the original ones, so three
            // vertices become five, in order along the curve.
            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(50, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(100, 100, 0) }, poly.Vertices);
        }

        [Fact]
        public void PopulatePointsAlongCurves()
        {
            Run(out var doc, Import("lines.geojson", Lines) + "meldetraPopulatePoints\n{poly}\n50\n");
            // Every 50 along the 200-long polyline, ends included.
            var added = Added<Point>(doc).Select(p => p.Location).Where(p => p != new Point3d(5, 5, 0)).ToList();
            // With the imported point at (5,5) left out, the points fall at 0, 50 and 100 along
            // the first segment, then at 150 and 200 up the second.
            Assert.Equal(new[] { new Point3d(0, 0, 0), new Point3d(50, 0, 0), new Point3d(100, 0, 0), new Point3d(100, 50, 0), new Point3d(100, 100, 0) }, added);
        }

        [Fact]
        public void BindEdgeStoresTheCurveOnThePoints()
        {
            Run(out var doc, Import("lines.geojson", Lines) + "meldetraBindEdge\n{pt}\n{poly}\n");
            var point = doc.Objects.Single(o => o.Attributes.GetUserString("pt") != null);
            // The bound curve's id is expected under the key _edge in the point's user dictionary.
            Assert.Equal(Id(doc, "poly"), point.Attributes.UserDictionary["_edge"]);
        }

        [Fact]
        public void VersionCheckAndSandbox()
        {
            // Registry=Off answers the sandbox option, and the empty line after it ends the
            // prompt.
            string output = Run("meldetraVersion\nmeldetraCheck\nmeldetraSandbox\nRegistry=Off\n\n");
            Assert.Contains("Version: ", output);
            // Carriage returns are removed so the check holds with either line ending.
            Assert.Contains("Ping\nCheck\n", output.Replace("\r", ""));
            // The isolated store is written and read back.
            Assert.Contains("Isolated IO Written\nfile content", output.Replace("\r", ""));
            Assert.Contains("IO Checked", output);
        }
    }
}
