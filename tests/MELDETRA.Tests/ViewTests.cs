/*
 * Checks the distance drawings, path and detour labels, the cost-table export, clustering and
 * selection commands on the shared Grid network. Adjacent adds an adjacency build to the Grid
 * script for commands that need neighbours. The helpers read back text-dot labels and whether the
 * object keyed by a name is selected. Expected values follow from streets 100 long and access
 * points set 5 off their streets.
 */
using Rhino.Geometry;
using Xunit;
using static MELDETRA.Tests.HostRun;
using static MELDETRA.Tests.SolverTests;

namespace MELDETRA.Tests
{
    /// <summary>Distance drawings, cost tables, clusters and selections on the grid of SolverTests.</summary>
    public class ViewTests
    {
        /// <summary>
        /// The Grid script followed by an adjacency build with 1000, for tests whose commands need
        /// neighbours first.
        /// </summary>
        static string Adjacent => Grid + "meldetraBuildAdjacency\n1000\n";

        /// <summary>
        /// Only the labels are kept, in document order, so tests compare text without regard to
        /// where the dots sit.
        /// </summary>
        static List<string> Dots(Rhino.RhinoDoc doc) => doc.Objects.Select(o => o.Geometry).OfType<TextDot>().Select(d => d.Text).ToList();

        /// <summary>
        /// Looks the keyed object up through Id; a result above zero from IsSelected(false) counts
        /// as selected.
        /// </summary>
        static bool Selected(Rhino.RhinoDoc doc, string key) => doc.Objects.Find(Id(doc, key)).IsSelected(false) > 0;

        [Fact]
        public void DrawDistanceGradientFromAnOrigin()
        {
            Run(out var doc, Adjacent + "meldetraDrawDistanceGradient\n{o1}\n");
            // Node 3, (0,100), is 110 from o1.
            Assert.Contains("3 (110.0)", Dots(doc));
            // Exactly five objects are expected to carry an end arrowhead.
            Assert.Equal(5, doc.Objects.Count(o => o.Attributes.ObjectDecoration == Rhino.DocObjects.ObjectDecoration.EndArrowhead));
        }

        [Fact]
        public void BakeNodesWithTheAccessGradient()
        {
            Run(out var doc, Adjacent + "meldetraBakeNodes_wAccessGradient\n{o2}\n");
            // From o2: (0,0) 50, (0,100) 50, (100,0) 150, (100,100) 150, (200,0) 250.
            Assert.Equal(new[] { "150", "150", "250", "50", "50" }, Dots(doc).OrderBy(t => t));
        }

        [Fact]
        public void DrawODPathAndDifferenceMarkDetours()
        {
            Run(out var doc, Adjacent + "meldetraDrawODPath\n{o1}\n{d2}\n");
            // Through (0,100) o1 to d2 is 110 + 60 = 170, the shortest; through (100,100) 190 + 40.
            Assert.Contains("3 (170.0) + 0.0", Dots(doc));
            // Node 4 is labelled with its total of 230, which is 60 more than the shortest route
            // of 170.
            Assert.Contains("4 (230.0) + 60.0", Dots(doc));
            Run(out doc, Adjacent + "meldetraDrawDistanceDifGradient\n{o1}\n{d2}\n");
            // Only green dots are collected: the node with no detour, (0,100), must be green, and
            // (100,100), 60 longer, must not be.
            var green = doc.Objects.Where(o => o.Attributes.ObjectColor == System.Drawing.Color.Green).Select(o => ((TextDot)o.Geometry).Point).ToList();
            Assert.Contains(new Point3d(0, 100, 0), green);
            Assert.DoesNotContain(new Point3d(100, 100, 0), green);
        }

        [Fact]
        public void DrawEdgeLength()
        {
            Run(out var doc, Grid + "meldetraDrawEdgeLength\n");
            // Each of the five edges is 100 long, labelled with one decimal.
            Assert.Equal(Enumerable.Repeat("100.0", 5), Dots(doc));
        }

        [Fact]
        public void ExportODCostTable()
        {
            string path = Temp("cost.tsv");
            // The two empty lines take the defaults of the first prompts; the options, 1000 and
            // the output path follow.
            Run(Grid + $"meldetraExportODCostTabel\n\n\nOriginId=o1\nDestinationId=jobs\nDistance=FromPoint\n1000\n{path}\n");
            // The header row is skipped and only rows whose second column is 1 are kept; the fifth
            // column holds the distance checked below.
            var rows = System.IO.File.ReadAllLines(path).Skip(1).Select(r => r.Split('\t')).Where(r => r[1] == "1").ToList();
            // From the points themselves: the network distance plus 5 off the street at each end.
            Assert.Equal(new[] { "190", "180" }, rows.Select(r => r[4]).OrderByDescending(d => d));
        }

        [Fact]
        public void NetworkClusterCountsConnectedParts()
        {
            Assert.Contains("Number of clusters 1", Run(Grid + "meldetraNetworkCluster\n"));
            // A second run puts the streets in the same group again.
            Run(out var doc, Grid + "meldetraNetworkCluster\nmeldetraNetworkCluster\n");
            // Every curve must belong to group 0 alone, so a repeated run adds no second group.
            Assert.All(doc.Objects.Where(o => o.ObjectType == Rhino.DocObjects.ObjectType.Curve), o => Assert.Equal(new[] { 0 }, o.Attributes.GetGroupList()));
        }

        [Fact]
        public void SelectByRangeAndByValue()
        {
            // With jobs between 60 and 200, d1 falls inside the range and d2 outside it.
            Run(out var doc, Grid + "meldetraSelectByRange\nall\nWeight=jobs\nMinVal=60\nMaxVal=200\n\n");
            Assert.True(Selected(doc, "d1"));
            Assert.False(Selected(doc, "d2"));
            // Only objects whose pop equals 30 are selected, which includes o2 but not o1.
            Run(out doc, Grid + "meldetraSelectByValue\nall\nWeight=pop\n30\n");
            Assert.True(Selected(doc, "o2"));
            Assert.False(Selected(doc, "o1"));
            // A key that reads as the weight name once trimmed is found under that name.
            string spaced = Import("spaced.geojson", @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{"" w"":4},""geometry"":{""type"":""Point"",""coordinates"":[1,1]}}]}");
            // Both selection commands are run against the same point with the space-prefixed key.
            foreach (string select in new[] { "meldetraSelectByValue\nall\nWeight=w\n4\n", "meldetraSelectByRange\nall\nWeight=w\nMinVal=0\nMaxVal=10\n\n" })
            {
                Run(out doc, spaced + select);
                // The imported point is the only object in this document, so Single finds it.
                Assert.True(doc.Objects.Single().IsSelected(false) > 0);
            }
        }

        [Fact]
        public void SelectLongAndNotConnectedAccessPoints()
        {
            // o1 and o2 are 5 off their streets; d1 is added no farther than 1 away and stays unconnected.
            string network = Import("grid.geojson", GridJson) + "meldetraAddNCurves\nall\n\nmeldetraAddNOrigins\n{o1} {o2}\n\nmeldetraAddNDestinations\n{d1}\nMaxDistance=1\n\n";
            // With 4 as the limit, o1 and o2 at 5 from their streets are selected, and d1, no
            // farther than 1, is not.
            Run(out var doc, network + "meldetraSelectLongConnections\n4\n");
            Assert.True(Selected(doc, "o1") && Selected(doc, "o2"));
            Assert.False(Selected(doc, "d1"));
            // The second run starts from the same network and selects only access points left
            // without a connection.
            Run(out doc, network + "meldetraSelectNotConnectedAccesspoints\n");
            Assert.True(Selected(doc, "d1"));
            Assert.False(Selected(doc, "o1"));
        }
    }
}
