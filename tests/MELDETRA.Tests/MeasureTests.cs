using System.Data.SQLite;
using LANMEREN;
using Xunit;
using static MELDETRA.Tests.HostRun;
using static MELDETRA.Tests.SolverTests;

namespace MELDETRA.Tests
{
    /// <summary>Measures and exports on the grid of SolverTests.</summary>
    public class MeasureTests
    {
        [Fact]
        public void NeighborsStandardDeviation()
        {
            Run(out var doc, Grid + "meldetraSolveNSD\nWeight=jobs\nRadius=1000\n\nmeldetraSolveNSD\nWeight=jobs\nRadius=1000\n\n");
            // Both destinations (jobs 100 and 50) are in reach of each origin; a second run
            // stores the same deviation.
            Assert.Equal("25", Of(doc, "o1", "NSD"));
            // Counted, every neighbour is the same 1: no deviation.
            Run(out doc, Grid + "meldetraSolveNSD\nWeight=Count\nRadius=1000\n\n");
            Assert.Equal("0", Of(doc, "o1", "NSD"));
        }

        [Fact]
        public void StraightnessIsCrowFliesOverNetworkDistance()
        {
            Run(Grid + "meldetraSolveStraightness\n\n\n1000\n", Check(doc =>
            {
                double d1 = Math.Sqrt(180 * 180 + 10 * 10) / 180, d2 = Math.Sqrt(50 * 50 + 110 * 110) / 170;
                Assert.Equal((d1 + d2) / 2, NetworkAnalyst.net.AccessPoints[Id(doc, "o1")].Straightness, 9);
            }));
            // d1 lies in network reach but beyond 150 in a straight line: only d2 counts.
            Run(Grid + "meldetraSolveStraightness\n\n\n150\n", Check(doc =>
                Assert.Equal(Math.Sqrt(50 * 50 + 110 * 110) / 170, NetworkAnalyst.net.AccessPoints[Id(doc, "o1")].Straightness, 9)));
        }

        [Fact]
        public void OriginGradientLabelsNodeDistances()
        {
            Assert.Contains("You need to build centrality first", Run(Grid + "meldetraOriginGradient\n1000\n"));
            Run(out var doc, Grid + "meldetraBuildAdjacency\n1000\nmeldetraOriginGradient\n110\n");
            var labels = doc.Objects.Select(o => o.Geometry).OfType<Rhino.Geometry.TextDot>().Select(d => d.Text).ToList();
            // Within 110 of o1: node (0,0) at 10, (100,0) at 90, (0,100) at 110, not (200,0) and
            // (100,100) at 190; of o2: (0,0) and (0,100) at 50. One arrow a dot.
            Assert.Contains("0 = 10.0", labels);
            Assert.Contains("3 = 110.0", labels);
            Assert.Equal(5, labels.Count);
            Assert.Equal(5, doc.Objects.Count(o => o.Attributes.ObjectDecoration == Rhino.DocObjects.ObjectDecoration.EndArrowhead));
        }

        [Fact]
        public void CollectTagsWritesDestinationTagsByOrigin()
        {
            string path = Temp("tags.json");
            Run(Grid + $"meldetraCollectTags\nOriginTag=o1\nDestinationTag=jobs\n175\n{path}\n");
            var tags = Newtonsoft.Json.JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(System.IO.File.ReadAllText(path));
            // Only d2 (jobs 50) lies within 175 of o1.
            Assert.Equal(new[] { "50" }, tags["1"]);
        }

        [Fact]
        public void ExportOriginDestinationTableAsSQLite()
        {
            string path = Temp("od.SQLite");
            Run(Grid + $"meldetraExportOD_asSQLite\n\n\nOriginId=o1\nDestinationId=jobs\n1000\n{path}\n");
            var rows = new List<(string, string, double)>();
            using (var con = new SQLiteConnection("Data Source=" + path))
            {
                con.Open();
                using var cmd = new SQLiteCommand("SELECT origin, destination, distance FROM OD ORDER BY distance", con);
                using var reader = cmd.ExecuteReader();
                while (reader.Read()) rows.Add((reader.GetString(0), reader.GetString(1), reader.GetDouble(2)));
            }
            Assert.Equal(new[] { ("", "50", 110.0), ("1", "50", 170.0), ("1", "100", 180.0), ("", "100", 240.0) }, rows);
        }

        [Fact]
        public void ExportDistributeWeightsToObservers()
        {
            // Origin (o 4) on S1, destination on S5, two streets past S3; observers on S1 and S3
            // lie on its path, the one on S2 off it: the origin's 4 is shared by the two.
            const string streets = @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[0,0],[200,0]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[200,0],[200,150]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[200,0],[400,0]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[400,0],[500,0]]}},
{""type"":""Feature"",""properties"":{""o"":4},""geometry"":{""type"":""Point"",""coordinates"":[50,-10]}},
{""type"":""Feature"",""properties"":{""d"":1},""geometry"":{""type"":""Point"",""coordinates"":[450,5]}},
{""type"":""Feature"",""properties"":{""v"":1},""geometry"":{""type"":""Point"",""coordinates"":[120,5]}},
{""type"":""Feature"",""properties"":{""v"":2},""geometry"":{""type"":""Point"",""coordinates"":[300,5]}},
{""type"":""Feature"",""properties"":{""v"":3},""geometry"":{""type"":""Point"",""coordinates"":[205,80]}}
]}";
            string path = Temp("distributed.txt");
            Run(Import("streets.geojson", streets) + "meldetraAddNCurves\nall\n\nmeldetraAddNOrigins\n{o}\n\nmeldetraAddNDestinations\n{d}\n\n"
                + $"meldetraExportDistributeWeights\n\n\n{{v}}\nOriginID=o\nWeight=o\n\n{path}\n");
            var rows = System.IO.File.ReadAllLines(path);
            Assert.Equal("O_GUID\tO_ID\tX\tY\tVal", rows[0]);
            Assert.Equal(new[] { "\t4\t120\t5\t2", "\t4\t300\t5\t2" }, rows.Skip(1).Select(r => r[r.IndexOf('\t')..]).OrderBy(r => r));
            // The coefficient scales what is shared; a cancelled save shows the results again.
            Run(Import("streets.geojson", streets) + "meldetraAddNCurves\nall\n\nmeldetraAddNOrigins\n{o}\n\nmeldetraAddNDestinations\n{d}\n\n"
                + $"meldetraExportDistributeWeights\n\n\n{{v}}\nOriginID=o\nWeight=o\nCoefficient=2\n\n{path}\nmeldetraExportDistributeWeights\n\n\n{{v}}\n\n\n",
                Check(doc => Assert.False(NetworkAnalyst.e.IgnoreResults)));
            Assert.All(System.IO.File.ReadAllLines(path).Skip(1), r => Assert.EndsWith("\t4", r));
        }

        [Fact]
        public void SolveClustersGroupsPointsInReach()
        {
            // All four points are origins and destinations. Within 120: o1-o2 (60) and o2-d2 (110).
            string all = "{o1} {o2} {d1} {d2}";
            Run(out var doc, Import("grid.geojson", GridJson) + $"meldetraAddNCurves\nall\n\nmeldetraAddNOrigins\n{all}\n\nmeldetraAddNDestinations\n{all}\n\n"
                + "meldetraSolveClusters\n\n\nMinClusterSize=2\nGroupAndCopy=On\n120\n");
            var copies = doc.Objects.Where(o => o.Attributes.GetGroupList() != null).ToList();
            Assert.Equal(3, copies.Count);
            Assert.Single(copies.Select(o => o.Attributes.GetGroupList()[0]).Distinct());
            Assert.DoesNotContain(copies, o => ((Rhino.Geometry.Point)o.Geometry).Location == new Rhino.Geometry.Point3d(190, 5, 0));
            // As many origins as destinations, but not the same points.
            Assert.Contains("There is an origin point, which is not part of destination", Run(Grid + "meldetraSolveClusters\n\n\n120\n"));
        }
    }
}
