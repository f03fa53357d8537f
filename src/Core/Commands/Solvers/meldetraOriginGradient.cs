/*
 * Draws the stored shortest-path gradient of each origin as geometry in the current layer. After
 * prompting for a crop radius and checking that the adjacency is built, it walks each origin's
 * Gradient map. That map links a reached node to its predecessor and distance. For every entry
 * within the radius, it adds an arrow from the predecessor to the node and a text dot showing the
 * node index and distance.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using MELDETRA.Core;

namespace LANMEREN.Core.Commands.Solvers
{
    [System.Runtime.InteropServices.Guid("078c1b66-3a96-4956-b500-8844c4627b2f")]
    public class meldetraOriginGradient : Command
    {
        /// <summary>
        /// The crop radius persists between runs in the session and starts at 600. It is passed by
        /// reference, so a value typed at the prompt replaces it.
        /// </summary>
        static double _Radius = 600;

        static meldetraOriginGradient _instance;
        public meldetraOriginGradient()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraOriginGradient command.</summary>
        public static meldetraOriginGradient Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraOriginGradient"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Get a radius to crop
            RhinoGet.GetNumber("Crop radius", false, ref _Radius);
            Dictionary<int, SimpleNode> originNodes = new Dictionary<int, SimpleNode>();
            HashSet<System.Guid> origins = new HashSet<Guid>();

            // Adjacency is marked dirty, for example, when turn settings change in the patronage
            // command. The gradients are then not drawn and the command returns Cancel.
            if (NetworkAnalyst.net.IsAdjacencyDirty)
            {
                RhinoApp.WriteLine("You need to build centrality first");
                return Result.Cancel;
            }
            ObjectAttributes attributes;
            Vector3d normal = new Vector3d(0, 0, 1);
            foreach (Guid guid in NetworkAnalyst.net.Origins)
            {
                string t = "";
                Point3d pt = new Point3d(0, 0, 0);
                // Each entry maps a reached node index (the key) to a pair of its predecessor node
                // index and its path distance. The distance is compared with the crop radius, and
                // the two indices give the arrow's endpoints.
                foreach (KeyValuePair<int, Tuple<int, double>> a in NetworkAnalyst.net.AccessPoints[guid].Gradient)
                {
                    // Nodes farther than the crop radius are left out.
                    if (a.Value.Item2 > _Radius) continue;
                    int to = a.Key;
                    int from = a.Value.Item1;
                    double curDistScaled = a.Value.Item2;
                    Point3d to_point = NetworkAnalyst.net.Nodes[to].Point;
                    Point3d from_point = NetworkAnalyst.net.Nodes[from].Point;
                    Rhino.Geometry.Line ln = new Rhino.Geometry.Line(from_point, to_point);
                    attributes = doc.CreateDefaultAttributes();
                    // The arrowhead sits at the end point, which is the reached node, so arrows
                    // point away from the origin along the path.
                    attributes.ObjectDecoration = ObjectDecoration.EndArrowhead;
                    attributes.LayerIndex = doc.Layers.CurrentLayerIndex;
                    doc.Objects.AddCurve(ln.ToNurbsCurve(), attributes);
                    t = to + " = " + curDistScaled.ToString("N01") + " F:" + from;
                    pt = NetworkAnalyst.net.Nodes[a.Key].Point;
                    // N01 formats with one decimal and the culture's group separator. For example,
                    // node 12 at distance 345.67 shows "12 = 345.7".
                    doc.Objects.AddTextDot(to + " = " + curDistScaled.ToString("N01"), pt);

                }
            }

            return Result.Success;
        }
    }
}
