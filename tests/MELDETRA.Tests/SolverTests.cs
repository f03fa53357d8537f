using LANMEREN;
using Xunit;
using static MELDETRA.Tests.HostRun;

namespace MELDETRA.Tests
{
    /// <summary>
    /// Solvers on a grid small enough to work out by hand: streets A (0,0)-(100,0), B (100,0)-(200,0),
    /// C (0,0)-(0,100), D (0,100)-(100,100), E (100,0)-(100,100). Origins o1 on A at 10, o2 on C at 50;
    /// destinations d1 on B at 190 (jobs 100), d2 on D at 60 (jobs 50). Network distances:
    /// o1-d1 180, o1-d2 170, o2-d1 240, o2-d2 110.
    /// </summary>
    public class SolverTests
    {
        public const string GridJson = @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{""name"":""A""},""geometry"":{""type"":""LineString"",""coordinates"":[[0,0],[100,0]]}},
{""type"":""Feature"",""properties"":{""name"":""B""},""geometry"":{""type"":""LineString"",""coordinates"":[[100,0],[200,0]]}},
{""type"":""Feature"",""properties"":{""name"":""C""},""geometry"":{""type"":""LineString"",""coordinates"":[[0,0],[0,100]]}},
{""type"":""Feature"",""properties"":{""name"":""D""},""geometry"":{""type"":""LineString"",""coordinates"":[[0,100],[100,100]]}},
{""type"":""Feature"",""properties"":{""name"":""E""},""geometry"":{""type"":""LineString"",""coordinates"":[[100,0],[100,100]]}},
{""type"":""Feature"",""properties"":{""o1"":1,""pop"":10},""geometry"":{""type"":""Point"",""coordinates"":[10,-5]}},
{""type"":""Feature"",""properties"":{""o2"":1,""pop"":30},""geometry"":{""type"":""Point"",""coordinates"":[-5,50]}},
{""type"":""Feature"",""properties"":{""d1"":1,""jobs"":100},""geometry"":{""type"":""Point"",""coordinates"":[190,5]}},
{""type"":""Feature"",""properties"":{""d2"":1,""jobs"":50},""geometry"":{""type"":""Point"",""coordinates"":[60,105]}}
]}";

        public static string Grid => Import("grid.geojson", GridJson)
            + "meldetraAddNCurves\nall\n\nmeldetraAddNOrigins\n{o1} {o2}\n\nmeldetraAddNDestinations\n{d1} {d2}\n\n";

        static AccessPoint Point(Rhino.RhinoDoc doc, string key) => NetworkAnalyst.net.AccessPoints[Id(doc, key)];

        [Fact]
        public void BuildAdjacencyFindsNetworkDistances()
        {
            Run(Grid + "meldetraBuildAdjacency\n1000\n", Check(doc =>
            {
                Assert.Equal(180, Point(doc, "o1").Neighbors[Id(doc, "d1")], 6);
                Assert.Equal(170, Point(doc, "o1").Neighbors[Id(doc, "d2")], 6);
                Assert.Equal(240, Point(doc, "o2").Neighbors[Id(doc, "d1")], 6);
                Assert.Equal(110, Point(doc, "o2").Neighbors[Id(doc, "d2")], 6);
            }));
            // A radius below 170 leaves o1 without neighbours.
            Run(Grid + "meldetraBuildAdjacency\n150\n", Check(doc => Assert.Empty(Point(doc, "o1").Neighbors)));
        }

        [Fact]
        public void BuildShortestPaths()
        {
            Assert.Contains("There are no origins", Run("meldetraBuildShortestPaths\n"));
            // Every origin's paths are printed; o2 reaches d1 two streets away.
            string output = Run(Grid + "meldetraBuildAdjacency\n1000\nmeldetraBuildShortestPaths\n");
            var distances = output.Split('\n').Where(l => l.EndsWith("(distance)")).Select(l => l.Split(' ')[0]).OrderBy(d => d);
            Assert.Equal(new[] { "110.00", "170.00", "180.00", "240.00" }, distances);
        }

        [Fact]
        public void SolveAStarAndGreedyPrintEachPairsDistance()
        {
            foreach (var command in new[] { "meldetraSolveAStar", "meldetraSolveGreedy" })
            {
                string output = Run(Grid + $"{command}\n1000\n");
                var distances = output.Split('\n').Select(l => l.Trim()).Where(l => l is "180" or "170" or "240" or "110").ToList();
                Assert.Equal(new[] { "180", "170", "240", "110" }, distances);
                // Escape at the radius prompt searches nothing.
                Assert.DoesNotContain("counter", Run(Grid + $"{command}\n"));
                // With a cost weight, the origin's part of its street is measured in cost too:
                // 90% of 50 on the first street, 90% of 100 on the second.
                const string cost = @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{""cost"":50},""geometry"":{""type"":""LineString"",""coordinates"":[[0,0],[100,0]]}},
{""type"":""Feature"",""properties"":{""cost"":100},""geometry"":{""type"":""LineString"",""coordinates"":[[100,0],[200,0]]}},
{""type"":""Feature"",""properties"":{""o"":1},""geometry"":{""type"":""Point"",""coordinates"":[10,5]}},
{""type"":""Feature"",""properties"":{""d"":1},""geometry"":{""type"":""Point"",""coordinates"":[190,5]}}]}";
                output = Run(Import("cost.geojson", cost) + $"meldetraAddNCurves\nall\nWeight=cost\n\nmeldetraAddNOrigins\n{{o}}\n\nmeldetraAddNDestinations\n{{d}}\n\n{command}\n1000\n");
                Assert.Equal("135", output.Split('\n').SkipWhile(l => !l.StartsWith("counter")).ElementAt(1).Trim());
            }
            // The best route enters the destination's curved street from its far end, through a
            // node already on the path: 90 + 100 + 12.83 (the destination 12.83 from (200,0)).
            const string curve = @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[0,0],[100,0]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[100,0],[150,80],[200,0]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[100,0],[200,0]]}},
{""type"":""Feature"",""properties"":{""o"":1},""geometry"":{""type"":""Point"",""coordinates"":[10,5]}},
{""type"":""Feature"",""properties"":{""d"":1},""geometry"":{""type"":""Point"",""coordinates"":[195,12]}}
]}";
            string astar = Run(Import("curve.geojson", curve) + "meldetraAddNCurves\nall\n\nmeldetraAddNOrigins\n{o}\n\nmeldetraAddNDestinations\n{d}\n\nmeldetraSolveAStar\n1000\n");
            double found = double.Parse(astar.Split('\n').SkipWhile(l => !l.StartsWith("counter")).ElementAt(1));
            Assert.Equal(190 + 1210 / Math.Sqrt(50 * 50 + 80 * 80), found, 6);
        }

        [Fact]
        public void SolveCentralityReachAndGravity()
        {
            Run(Grid + "meldetraSolveCentrality\n{o1} {o2}\n{d1} {d2}\nWeight=jobs\n1000\n", Check(doc =>
            {
                Assert.Equal(150, Point(doc, "o2").Reach);
                // Exponential decay, beta 0.001: 100 e^-0.24 + 50 e^-0.11.
                Assert.Equal(100 * Math.Exp(-0.24) + 50 * Math.Exp(-0.11), Point(doc, "o2").Gravity, 9);
            }));
            // Only d2 lies within 150 of o2.
            Run(Grid + "meldetraSolveCentrality\n{o1} {o2}\n{d1} {d2}\nWeight=jobs\n150\n", Check(doc => Assert.Equal(50, Point(doc, "o2").Reach)));
        }

        [Fact]
        public void SolvePartialGravityProbabilities()
        {
            // Shares by jobs times e^(-beta d): o2 is 240 from d1 (100 jobs), 110 from d2 (50 jobs).
            foreach (double beta in new[] { 0.001, 0.01 })
                Run(Grid + $"meldetraSolvePartialGrevity\nWeight=jobs\nBeta={beta}\n1000\n", Check(doc =>
                {
                    double d1 = 100 * Math.Exp(-beta * 240), d2 = 50 * Math.Exp(-beta * 110);
                    Assert.Equal(d1 / (d1 + d2), Point(doc, "o2").PartialProbability[Id(doc, "d1")], 9);
                    Assert.Equal(1, Point(doc, "o1").PartialProbability.Values.Sum(), 9);
                }));
        }

        [Fact]
        public void FindClosestFacilityCountsOrigins()
        {
            Run(out var doc, Grid + "meldetraFindClosestFacility\n{o1} {o2}\n{d1} {d2}\n1000\n");
            // Both origins are nearest to d2 (170 and 110).
            Assert.Equal("2", doc.Objects.Find(Id(doc, "d2")).Attributes.GetUserString("SumCount"));
            Assert.Equal("0", doc.Objects.Find(Id(doc, "d1")).Attributes.GetUserString("SumCount"));
            // With no network built, the command stops and shows the results again.
            Assert.Contains("Build network before", Run("meldetraFindClosestFacility\n\n\n", Check(doc => Assert.False(NetworkAnalyst.e.IgnoreResults))));
        }

        [Fact]
        public void RedundancyIndexCountsDetours()
        {
            Run(Grid + "meldetraRedundancyIndex\n{o1} {o2}\n{d1} {d2}\nSearch=Nearest\nDetourRatio=1.5\n\n", Check(doc =>
            {
                // o1 has a second way to its nearest, d2, within 1.5 x 170 (230, round the block);
                // o2 has none to d2.
                Assert.True(Point(doc, "o1").RedundancyIndex > 1);
                Assert.Equal(1, Point(doc, "o2").RedundancyIndex);
            }));
            // Radius scores every destination in reach: o2 has a second way to d1 (340 within 1.5 x 240).
            Run(Grid + "meldetraRedundancyIndex\n{o1} {o2}\n{d1} {d2}\nSearch=Radius\n1000\nDetourRatio=1.5\n\n", Check(doc =>
                Assert.True(Point(doc, "o2").RedundancyIndex > 1)));
            // o1 reaches no destination within 100 x 1.5: it gets no index.
            Run(Grid + "meldetraRedundancyIndex\n{o1} {o2}\n{d1} {d2}\nSearch=Radius\n100\n\n", Check(doc =>
                Assert.False(double.IsNaN(Point(doc, "o1").RedundancyIndex))));
            // One destination on the origin's street (40 along it), one two streets away (230 by
            // S2, 271.42 by the bend S2b): unique costs 40 + 130 + 100 + 141.42 over 40 + 230.
            const string loop = @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[0,0],[100,0]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[100,0],[200,0]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[100,0],[150,50],[200,0]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[200,0],[300,0]]}},
{""type"":""Feature"",""properties"":{""o"":1},""geometry"":{""type"":""Point"",""coordinates"":[20,5]}},
{""type"":""Feature"",""properties"":{""d"":1},""geometry"":{""type"":""Point"",""coordinates"":[60,5]}},
{""type"":""Feature"",""properties"":{""d"":2},""geometry"":{""type"":""Point"",""coordinates"":[250,5]}}
]}";
            Run(Import("loop.geojson", loop) + "meldetraAddNCurves\nall\n\nmeldetraRedundancyIndex\n{o}\n{d}\nSearch=All\nDetourRatio=1.5\n\n", Check(doc =>
                Assert.Equal((270 + 100 * Math.Sqrt(2)) / 270, Point(doc, "o").RedundancyIndex, 9)));
        }

        [Fact]
        public void DistributeWeightsAlongPaths()
        {
            // The origin's street carries d2; d1 lies two streets away, by S2 (280) or by the bend
            // S2b (336.2), which only a detour ratio of 1.5 admits: v1 on S2 and v2 on S2b share
            // the origin's 10.
            const string bend = @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[0,0],[100,0]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[100,0],[200,0]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[100,0],[150,60],[200,0]]}},
{""type"":""Feature"",""properties"":{},""geometry"":{""type"":""LineString"",""coordinates"":[[200,0],[300,0]]}},
{""type"":""Feature"",""properties"":{""o"":1,""pop"":10},""geometry"":{""type"":""Point"",""coordinates"":[10,-5]}},
{""type"":""Feature"",""properties"":{""d"":1},""geometry"":{""type"":""Point"",""coordinates"":[290,5]}},
{""type"":""Feature"",""properties"":{""d"":2},""geometry"":{""type"":""Point"",""coordinates"":[50,5]}},
{""type"":""Feature"",""properties"":{""v1"":1},""geometry"":{""type"":""Point"",""coordinates"":[150,5]}},
{""type"":""Feature"",""properties"":{""v2"":1},""geometry"":{""type"":""Point"",""coordinates"":[150,65]}}
]}";
            Run(out var doc, Import("bend.geojson", bend)
                + "meldetraAddNCurves\nall\n\nmeldetraAddNOrigins\n{o}\n\nmeldetraAddNDestinations\n{d}\n\n"
                + "meldetraDistribureWeights\n{o}\n{d}\n{v1} {v2}\nOriginsWeights=pop\nDetourRatio=1.5\n1000\n");
            Assert.Equal("5", Of(doc, "v1", "pop"));
            Assert.Equal("5", Of(doc, "v2", "pop"));
            // With Nearest, the origin's trips all go to d2 on its own street, past neither.
            Run(out doc, Import("bend.geojson", bend)
                + "meldetraAddNCurves\nall\n\nmeldetraAddNOrigins\n{o}\n\nmeldetraAddNDestinations\n{d}\n\n"
                + "meldetraDistribureWeights\n{o}\n{d}\n{v1} {v2}\nOriginsWeights=pop\nDetourRatio=1.5\nNearest=On\n1000\n");
            Assert.Null(Of(doc, "v1", "pop"));
        }
    }
}
