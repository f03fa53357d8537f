using LANMEREN;
using Xunit;
using static MELDETRA.Tests.HostRun;
using static MELDETRA.Tests.SolverTests;

namespace MELDETRA.Tests
{
    /// <summary>
    /// Paths, patronage and betweenness on the grid of SolverTests (hand-worked distances there).
    /// Each command first offers the current origins and destinations; Enter keeps them.
    /// </summary>
    public class PathTests
    {
        /// <summary>Exponential decay with beta 0.001: an origin's share of d1 against d2.</summary>
        static double Share(double d1, double d2) => Math.Exp(-0.001 * d1) / (Math.Exp(-0.001 * d1) + Math.Exp(-0.001 * d2));

        [Fact]
        public void FindPatronageOfEachDestination()
        {
            Run(out var doc, Grid + "meldetraFindPatronage\n\n\nOriginsWeights=pop\nDesintationWeights=Count\n1000\n");
            double d1 = 10 * Share(180, 170) + 30 * Share(240, 110);
            Assert.Equal(d1, double.Parse(Of(doc, "d1", "Patronage")), 9);
            Assert.Equal(40 - d1, double.Parse(Of(doc, "d2", "Patronage")), 9);
            // Without o1 its weight name goes, and the next run still weighs the origins by pop.
            Run(out doc, Grid + "meldetraFindPatronage\n\n\nOriginsWeights=pop\nDesintationWeights=Count\n1000\n"
                + "meldetraRemoveOrigins\n{o1}\nmeldetraFindPatronage\n\n\n1000\n");
            Assert.Equal(30 * Share(240, 110), double.Parse(Of(doc, "d1", "Patronage")), 9);
        }

        [Fact]
        public void PatronageBetweennessOnEdgesAndExport()
        {
            string path = Temp("paths.tsv");
            Run(Grid + $"meldetraPatronageBetweenness\n\n\n\nOriginsWeights=pop\nDesintationWeights=Count\nExport=On\nSaveResults=On\n1000\n{path}\nP\n"
                + $"meldetraPatronageBetweenness\n\n\n\n1000\n{path}\n\n",
                Check(doc =>
                {
                    // The second run keeps the typed prefix.
                    Assert.DoesNotContain(doc.Objects, o => o.Attributes.GetUserString("Prefix_B1000m") != null);
                    // Saved patronage is the same after the second run.
                    Assert.Equal(10 * Share(180, 170) + 30 * Share(240, 110), double.Parse(Of(doc, "d1", "Patronage")), 9);
                    double Edge(string name) => NetworkAnalyst.net.Edges[doc.Objects.Single(o => o.Attributes.GetUserString("name") == name).Id].Betweenness;
                    double o1d1 = 10 * Share(180, 170), o2d1 = 30 * Share(240, 110);
                    Assert.Equal(o1d1 + o2d1, Edge("B"), 9);          // every trip to d1
                    Assert.Equal(10 + o2d1, Edge("A"), 9);            // o1's trips and o2's to d1
                    Assert.Equal(30 + 10 - o1d1, Edge("C"), 9);       // o2's trips and o1's to d2
                    Assert.Equal(0, Edge("E"));
                }),
                "meldetraSaveBetweenness\nall\nflow\n",
                Check(doc =>
                {
                    var a = doc.Objects.First();
                    Assert.Equal(NetworkAnalyst.net.Edges[a.Id].Betweenness.ToString(), a.Attributes.GetUserString("flow"));
                }),
                // A cancelled export shows the results again.
                "meldetraPatronageBetweenness\n\n\n\n1000\n\n",
                Check(doc => Assert.False(NetworkAnalyst.e.IgnoreResults)));
            var rows = System.IO.File.ReadAllLines(path);
            Assert.StartsWith("Path_nr\tEdge_sq\tEdge_ID", rows[0]);
            // Four pairs, one shortest path each: 2 + 3 + 3 + 2 edges.
            Assert.Equal(10, rows.Length - 1);
        }

        [Fact]
        public void ServiceAreaSelectsWhatIsInReach()
        {
            Run(out var doc, Grid + "meldetraServiceArea\n\n\nSelectPoints=On\n175\n");
            // d2 is 170 from o1; d1 is 180 from the nearest origin.
            Assert.True(doc.Objects.Find(Id(doc, "d2")).IsSelected(false) > 0);
            Assert.False(doc.Objects.Find(Id(doc, "d1")).IsSelected(false) > 0);
        }

        [Fact]
        public void ClosestDestinationDistance()
        {
            Run(out var doc, Grid + "meldetraSolveClosestDestination\n\n\n1000\n");
            Assert.Equal("170", Of(doc, "o1", "_ClosestDestinationDist"));
            Assert.Equal("110", Of(doc, "o2", "_ClosestDestinationDist"));
        }

        [Fact]
        public void SolvePathByID()
        {
            string output = Run(Grid, Step(doc => "meldetraSolvePathByID"), Step(doc => Id(doc, "o2").ToString()), Step(doc => Id(doc, "d1").ToString()));
            Assert.Contains("Distance: 240", output);
            Assert.Contains("Both IDs have to be access points of the network", Run(Grid + "meldetraSolvePathByID\nnot-an-id\n{d1}\n"));
        }

        [Fact]
        public void AlternativePathsWithinTheDetour()
        {
            Run(out var doc, Grid + "meldetraAlternativePaths\n\n\nSearchMode=All\nDetourRatio=1.5\n\n");
            List<Rhino.DocObjects.RhinoObject> Paths(string d) => doc.Objects.Where(o => o.Attributes.GetUserString("Origin") == Id(doc, "o1").ToString()
                && o.Attributes.GetUserString("Destination") == Id(doc, d).ToString()).ToList();
            // o1 to d2: 170 along C and D, and 230 round by E; both are within 1.5 x 170.
            Assert.Equal(new[] { 170.0, 230.0 }, Paths("d2").Select(p => Math.Round(((Rhino.Geometry.Curve)p.Geometry).GetLength(), 6)).OrderBy(l => l));
            // o1 to d1 has one way, drawn once.
            Assert.Single(Paths("d1"));
        }

        [Fact]
        public void DistanceSumOfInverseSquares()
        {
            // A second run stores the same sum, and the results are drawn again after it.
            string output = Run(out var doc, Grid + "meldetraSolveCentrality\n\n\nWeight=Count\n1000\n"
                + "meldetraDistanceSum\n\n\nRadius=1000\nCoefficent=2\n\nmeldetraDistanceSum\n\n\n\nmeldetraGraphics\n\n");
            Assert.Equal(1 / (110.0 * 110) + 1 / (240.0 * 240), double.Parse(Of(doc, "o2", "DistanceSum")), 12);
            Assert.Contains("draw text \"r:2\"", output[output.LastIndexOf("Command: meldetraGraphics")..]);
        }

        [Fact]
        public void SaveWeightsToCurvesSumsPointsOnEachStreet()
        {
            Run(out var doc, Grid + "meldetraSaveWeightsToCurves\nWeight=pop\n\n");
            string On(string name) => doc.Objects.Single(o => o.Attributes.GetUserString("name") == name).Attributes.GetUserString("pop");
            Assert.Equal("10", On("A"));
            Assert.Equal("30", On("C"));
            Assert.Equal("0", On("B"));
        }

        [Fact]
        public void BetweennessIsDeprecated()
        {
            Assert.Contains("meldetraBetweenness is deprecated use meldetraPatronageBetweenness", Run("meldetraBetweenness\n"));
        }
    }
}
