/*
 * Runs scripted command text through the test host and checks the network and document those
 * commands leave behind. The Network script imports the streets, adds every curve, makes the pop
 * point an origin and the jobs point a destination. Tests append more commands to it, and Check or
 * Step callbacks run between commands to inspect or feed the document in order. Assertions read
 * the shared static NetworkAnalyst.net through Net, then compare edge and node counts, access
 * point positions, weights, user strings and printed draw lines.
 */
using LANMEREN;
using Xunit;
using static MELDETRA.Tests.HostRun;

namespace MELDETRA.Tests
{
    /// <summary>Building, editing and drawing the network.</summary>
    public class NetworkTests
    {
        /// <summary>Streets as network curves, the pop point an origin, the jobs point a destination.</summary>
        public static string Network => Import("streets.geojson", Streets)
            + "meldetraAddNCurves\nall\n\nmeldetraAddNOrigins\n{pop}\n\nmeldetraAddNDestinations\n{jobs}\n\n";

        /// <summary>
        /// Read through a property, not cached, so each assertion sees the network as the most
        /// recent command left it.
        /// </summary>
        static Network Net => NetworkAnalyst.net;

        [Fact]
        public void AddCurvesOriginsAndDestinations()
        {
            // Network already ends with an empty line after each prompt; the extra
            // meldetraGraphics forces a redraw so the draw lines below appear in the output.
            string output = Run(Network + "meldetraGraphics\n\n", Check(doc =>
            {
                Assert.Equal(3, Net.Edges.Count);
                Assert.Equal(4, Net.Nodes.Count);
                Assert.Equal(new[] { Id(doc, "pop") }, Net.Origins);
                Assert.Equal(new[] { Id(doc, "jobs") }, Net.Destinations);
                // The pop point's connection is drawn from (10,0,0) to (10,5,0), so its point on
                // the edge is the foot of that line on the street.
                Assert.Equal(new Rhino.Geometry.Point3d(10, 0, 0), Net.AccessPoints[Id(doc, "pop")].PointOnEdge);
                Assert.Equal(10, Net.AccessPoints[Id(doc, "pop")].Weight("pop"));
            }));
            Assert.Contains("3 curves added to network", output);
            // On redraw the network draws its connections: origins blue, destinations red.
            Assert.Contains("draw line 10,0,0 10,5,0 Blue", output);
            Assert.Contains("draw line 190,0,0 190,5,0 Red", output);
            // Adding curves again draws the network once; a key that is trimmed to its weight
            // name is counted under that name.
            const string spaced = @"{""type"":""FeatureCollection"",""features"":[
{""type"":""Feature"",""properties"":{"" w"":3},""geometry"":{""type"":""LineString"",""coordinates"":[[200,0],[300,0]]}}]}";
            // Slices from the last meldetraGraphics command, so only the blue connection lines of
            // the final redraw are counted, not those drawn earlier in the run.
            int Draws(string text) => text[text.LastIndexOf("Command: meldetraGraphics")..].Split('\n').Count(l => l == "draw line 10,0,0 10,5,0 Blue");
            // The spaced file's key " w" must land under "w" in WeightEdgeMembers, and re-adding
            // all curves must leave the final redraw with as many blue lines as the first run.
            string again = Run(Network + Import("spaced.geojson", spaced) + "meldetraAddNCurves\nall\n\nmeldetraGraphics\n\n",
                Check(doc => Assert.Single(Net.WeightEdgeMembers["w"])));
            Assert.Equal(Draws(output), Draws(again));
        }

        [Fact]
        public void AddPointObservers()
        {
            // "all" selects curves and points alike, yet only two observers result.
            Run(Network + "meldetraAddPointObservers\nall\n\n", Check(doc => Assert.Equal(2, Net.Observers.Count)));
        }

        [Fact]
        public void RemoveOriginsDestinationsObservers()
        {
            Run(Network + "meldetraAddPointObservers\nall\n\nmeldetraRemoveOrigins\nall\nmeldetraRemoveDestinations\nall\n",
                Check(doc =>
                {
                    Assert.Empty(Net.Origins);
                    Assert.Empty(Net.Destinations);
                    // With their origin and destination roles removed, both points remain access
                    // points because they are still observers; removing observers then empties the
                    // set.
                    Assert.Equal(2, Net.AccessPoints.Count);
                }),
                "meldetraRemoveObservers\nall\n",
                Check(doc => Assert.Empty(Net.AccessPoints)));
            // Points added before any curves are on no edge: each role comes off all the same.
            string output = Run(Import("streets.geojson", Streets)
                + "meldetraAddNOrigins\n{pop}\n\nmeldetraAddNDestinations\n{pop}\n\nmeldetraRemoveDestinations\n{pop}\nmeldetraRemoveOrigins\n{pop}\n",
                Check(doc => Assert.Empty(Net.AccessPoints)));
            Assert.DoesNotContain("failed", output);
        }

        [Fact]
        public void RemovePointsAfterCommandsThatSaveWeights()
        {
            // Distance sum, NSD, clusters and patronage betweenness each run first, so removing o1
            // and d1 afterwards must cope with the weights those commands saved; o2 and d2 remain.
            string output = Run(SolverTests.Grid + "meldetraDistanceSum\n\n\nRadius=1000\n\nmeldetraSolveNSD\nRadius=1000\n\n"
                + "meldetraSolveClusters\n{o1} {o2} {d1} {d2}\n{o1} {o2} {d1} {d2}\nMinClusterSize=2\nGroupAndCopy=Off\nSaveWeight=On\n1000\n"
                + "meldetraPatronageBetweenness\n\n\n\nSaveResults=On\n1000\nP\nmeldetraRemoveOrigins\n{o1} {d1}\nmeldetraRemoveDestinations\n{o1} {d1}\n",
                Check(doc => Assert.Equal(2, Net.AccessPoints.Count)));
            Assert.DoesNotContain("failed", output);
        }

        [Fact]
        public void RemoveCurvesAndNetwork()
        {
            // The curves keyed speed account for two of the three edges, so one edge remains.
            Run(Network + "meldetraRemoveNCurves\n{speed}\n",
                Check(doc => Assert.Single(Net.Edges)),
                "meldetraRemoveNetwork\n",
                Check(doc => Assert.Empty(Net.Edges)));
        }

        [Fact]
        public void EditedCurvesUpdateTheNetwork()
        {
            // Empty until the first Step runs; Steps run in order, so the second Step reads the
            // curve C id that the first one stored.
            Guid c = Guid.Empty;
            string output = Run(Network,
                Step(doc => { c = doc.Objects.Single(o => o.Attributes.GetUserString("name") == "C").Id; return "Move"; }),
                Step(doc => $"{c} {Id(doc, "jobs")}"), "0,10,0",
                Check(doc =>
                {
                    Assert.Equal(3, Net.Edges.Count);
                    // The moved curve no longer meets the others.
                    Assert.Equal(5, Net.Nodes.Count);
                    // Moving jobs by 0,10,0 with C moves its foot from (190,0,0) to (190,10,0),
                    // which matches the red line to (190,15,0) checked below.
                    Assert.Equal(new Rhino.Geometry.Point3d(190, 10, 0), Net.AccessPoints[Id(doc, "jobs")].PointOnEdge);
                }),
                "Delete", Step(doc => c.ToString()),
                Check(doc => Assert.Equal(2, Net.Edges.Count)));
            Assert.Contains("draw line 190,10,0 190,15,0 Red", output);
        }

        [Fact]
        public void RebuildAndSaveAllWeights()
        {
            // Writes the user string directly, so the network's stored weight changes only when a
            // later command reads it.
            static void SetPop(Rhino.RhinoDoc doc, string value) => doc.Objects.Find(Id(doc, "pop")).Attributes.SetUserString("pop", value);
            Run(Network,
                Check(doc => SetPop(doc, "25")), "meldetraRebuildWeights",
                Check(doc =>
                {
                    Assert.Equal(25, Net.AccessPoints[Id(doc, "pop")].Weight("pop"));
                    // Set after the rebuild, so meldetraSaveAllWeights must overwrite 99 with the
                    // network's 25.
                    SetPop(doc, "99");
                }),
                "meldetraSaveAllWeights",
                Check(doc => Assert.Equal("25", doc.Objects.Find(Id(doc, "pop")).Attributes.GetUserString("pop"))));
        }

        [Fact]
        public void SaveResultAsWeightGraphicsAndBakeColors()
        {
            string output = Run(out var doc, Network + "meldetraSolveCentrality\nall\nall\nWeight=Count\n1000\n"
                + "meldetraSaveAsWeight\nall\nreached\nmeldetraGraphics\nMode=PointWeight\n\n",
                // With the weight list at None, point weight mode shows no weight.
                Check(d => Assert.Equal("", Net.ActiveWeightName)),
                "meldetraGraphics\nWeight=pop\nColor=RedToBlue\n\nmeldetraBakeWeightColor\n");
            // Only the pop point carries a pop user string when this run starts, so Single finds
            // exactly that object.
            var pop = doc.Objects.Single(o => o.Attributes.GetUserString("pop") != null);
            // One destination is within reach of the origin.
            Assert.Equal("1", pop.Attributes.GetUserString("reached"));
            Assert.Equal(System.Drawing.Color.Red.ToArgb(), pop.Attributes.ObjectColor.ToArgb());
            Assert.Contains("draw point 10,5,0 #FF0000", output);
            // With Override off, a point keeps the value it has under that name.
            Run(out doc, Network + "meldetraSolveCentrality\nall\nall\nWeight=Count\n1000\nmeldetraSaveAsWeight\nall\nOverride=Off\npop\n"
                + "meldetraSaveAsWeight\nall\nOverride=On\nreached\n");
            // The filter skips the jobs point and curves; its kept 10 shows that Override=Off left
            // the existing pop value in place.
            Assert.Equal("10", doc.Objects.Single(o => o.Attributes.GetUserString("pop") != null && o.Attributes.GetUserString("jobs") == null && o.ObjectType == Rhino.DocObjects.ObjectType.Point).Attributes.GetUserString("pop"));
        }

        [Fact]
        public void BuildAndPlotAdjacency()
        {
            string output = Run(Network + "meldetraBuildAdjacency\n1000\nmeldetraPlotAdjacency\n");
            // Two GUIDs and the pop-to-jobs distance, 190 − 10 = 180; \b rejects a longer number
            // such as 1800.
            Assert.Matches(@"[0-9a-f-]{36}\t[0-9a-f-]{36}\t180\b", output);
        }
    }
}
