/*
 * Two Rhino commands that drive the shared network held in NetworkAnalyst.net and change its state
 * in place, so that network must be loaded before either runs. The adjacency command asks for a
 * radius, marks adjacency dirty and rebuilds the node local distance map, and rebuilds adjacency
 * only when the prompt succeeds. The path command needs at least one origin and one destination.
 * It clears every node's network distance map and rebuilds local distances, then builds an access
 * gradient for each destination. It then searches from each origin and prints every path, the
 * visited edges and the visited node ids to the command line.
 */
using System;
using System.Collections.Generic;

namespace LANMEREN.Commands.Solvers
{
    [System.Runtime.InteropServices.Guid("e0b8c49c-1644-4a19-9451-b5c4222d6f06")]
    public class meldetraBuildAdjacency : Rhino.Commands.Command
    {
        /// <summary>
        /// Set by the constructor, so Instance stays null until a command object has been
        /// constructed; a later construction replaces it.
        /// </summary>
        private static meldetraBuildAdjacency _instance;
        public meldetraBuildAdjacency()
        {
            _instance = this;
        }

        ///<summary>The Only Instance of the meldetraBuildAdjacency command.</summary>
        public static meldetraBuildAdjacency Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraBuildAdjacency"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // 500 is offered as the default, and GetNumber writes the entered value back through
            // ref.
            double radius = 500.0;
            var rc = Rhino.Input.RhinoGet.GetNumber("Radius", false, ref radius);

            // These two steps run even when the prompt is cancelled, so a cancel still refreshes
            // the distance map but leaves adjacency unchanged.
            NetworkAnalyst.net.IsAdjacencyDirty = true;
            NetworkAnalyst.net.BuildNodeLocalDistanceMap(true);

            if (rc == Rhino.Commands.Result.Success)
            {
                // Only the radius comes from the user; the remaining arguments are fixed here.
                NetworkAnalyst.net.BuildAdjacencyDev(radius, true, false, false, 45.0, 10.0);
            }

            // Success is returned on cancel too, so the result does not show whether adjacency was
            // rebuilt.
            return Rhino.Commands.Result.Success;
        }
    }

    [System.Runtime.InteropServices.Guid("1d05b009-e8a2-452c-add9-3fba043e1bfb")]
    public class meldetraBuildShortestPaths : Rhino.Commands.Command
    {
        private static meldetraBuildShortestPaths _instance;
        public meldetraBuildShortestPaths()
        {
            _instance = this;
        }

        ///<summary>The Only Instance of the meldetraBuildShortestPaths command.</summary>
        public static meldetraBuildShortestPaths Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraBuildShortestPaths"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Both checks end the command with a message before anything is cleared or rebuilt.
            if (NetworkAnalyst.net.Origins.Count == 0)
            {
                Rhino.RhinoApp.WriteLine("There are no origins");
                return Rhino.Commands.Result.Success;
            }

            if (NetworkAnalyst.net.Destinations.Count == 0)
            {
                Rhino.RhinoApp.WriteLine("There are no destinations");
                return Rhino.Commands.Result.Success;
            }

            double distance = 600.0;

            bool performance = false;
            Dictionary<Guid, Path> paths = new Dictionary<Guid, Path>();
            Dictionary<Guid, List<Guid>> pathsToDestinations = new Dictionary<Guid, List<Guid>>();
            // Shared by the gradient pass and every origin's search, so the "Visited edges" list
            // printed at the end accumulates across all of them.
            HashSet<Guid> edgesVisited = new HashSet<Guid>();
            HashSet<Guid> nodesVisited = new HashSet<Guid>();

            // Collects the integer node ids reported by the searches, printed after the paths.
            HashSet<int> DEBUG_nodesVisited = new HashSet<int>();

            // Clearing every map first keeps distances from an earlier run out of this one.
            foreach (var key in NetworkAnalyst.net.Nodes.Keys)
            {
                NetworkAnalyst.net.Nodes[key].NetworkDistanceMap.Clear();
            }
            NetworkAnalyst.net.BuildNodeLocalDistanceMap(true);
            // The search reads each destination's distance from the nodes' network distance maps.
            Dictionary<int, LANMEREN.Core.SimpleNode> gradient_nodes = new Dictionary<int, LANMEREN.Core.SimpleNode>();
            // gradient_nodes and edgesVisited are passed by ref and shared across destinations, so
            // each call adds to what earlier destinations left.
            foreach (var d in NetworkAnalyst.net.Destinations)
                NetworkAnalyst.net.BuildAccessGradient(d, ref gradient_nodes, ref edgesVisited);

            List<KeyValuePair<Guid, Path>> allPaths = new List<KeyValuePair<Guid, Path>>();
            foreach (var o in NetworkAnalyst.net.Origins)
            {
                // Each search clears paths, so every origin's paths are gathered in allPaths and
                // the output below is the union over all origins. The search uses a fixed distance
                // of 600.
                NetworkAnalyst.net.BuildShortesPaths_byOriginNeigbors(o, ref paths, ref edgesVisited, ref DEBUG_nodesVisited, performance, distance, false);
                // AddRange copies the entries present now, so the next origin's search clearing
                // paths does not remove them.
                allPaths.AddRange(paths);
            }

            foreach (var path in allPaths)
            {
                // Ids are shortened to their first five characters for readability.
                Rhino.RhinoApp.WriteLine("{0}\t (origin)\n{1}\t (destination)", path.Value.Origin.ToString().Substring(0, 5), path.Value.Destination.ToString().Substring(0, 5));
                Rhino.RhinoApp.WriteLine("{0:0.00} \t (distance)", path.Value.Distance);
                Rhino.RhinoApp.WriteLine("{0:0.00} \t (full edge)", path.Value.FullEdgeDistance);
                Rhino.RhinoApp.WriteLine("Nodes:");
                // A null node list and an empty one both print "Null"; the edge list below is
                // handled the same way.
                if (path.Value.Nodes != null && path.Value.Nodes.Count > 0)
                {
                    foreach (var node in path.Value.Nodes)
                        Rhino.RhinoApp.WriteLine("\t{0}", node);
                }
                else
                {
                    Rhino.RhinoApp.WriteLine("\tNull");
                }
                Rhino.RhinoApp.WriteLine("Edges:");
                if (path.Value.Edges != null && path.Value.Edges.Count > 0)
                {
                    foreach (var edge in path.Value.Edges)
                        Rhino.RhinoApp.WriteLine("\t{0}", edge);
                }
                else
                {
                    Rhino.RhinoApp.WriteLine("\tNull");
                }
                Rhino.RhinoApp.WriteLine("-");
            }

            Rhino.RhinoApp.WriteLine("Visited edges:");
            foreach (var edge in edgesVisited)
            {
                Rhino.RhinoApp.WriteLine("\t{0}", edge);
            }

            Rhino.RhinoApp.WriteLine("Visited nodes:");
            foreach (var node in DEBUG_nodesVisited)
            {
                Rhino.RhinoApp.WriteLine("\t{0}", node);
            }

            return Rhino.Commands.Result.Success;
        }
    }
}
