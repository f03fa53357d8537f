/*
 * Labels the nodes of the shared network with their network distance from one picked access point.
 * The pick must be an access point of the network. BuildAccessGradient is then run for it, and
 * each node's NetworkDistanceMap entry under the point's id is read back, so the gradient has to
 * be built before the map is read.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using System;

namespace LANMEREN.Core.Commands.Utilities
{
    public class meldetraBakeNodes_wAccessGradient : Command
    {
        static meldetraBakeNodes_wAccessGradient _instance;
        public meldetraBakeNodes_wAccessGradient()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraBakeNodes_wAccessGradient command.</summary>
        public static meldetraBakeNodes_wAccessGradient Instance => _instance;

        public override string EnglishName => "meldetraBakeNodes_wAccessGradient";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            Result rc;
            ObjRef r;

            rc = Rhino.Input.RhinoGet.GetOneObject("Select Access Point or accept preselection", true, ObjectType.Point, out r);
            if (rc == Result.Cancel) return rc;
            // With nothing accepted, Enter leaves the reference null while the result is not
            // Cancel, so the null case is checked on its own.
            if (r == null) return Result.Cancel;

            var uuid = r.ObjectId;
            if (!NetworkAnalyst.net.AccessPoints.ContainsKey(uuid)) return Result.Cancel;

            // The access gradient writes the point's distance into each node it reaches.
            var gradient_nodes = new System.Collections.Generic.Dictionary<int, SimpleNode>();
            var gradient_edges = new System.Collections.Generic.HashSet<Guid>();
            NetworkAnalyst.net.BuildAccessGradient(uuid, ref gradient_nodes, ref gradient_edges);

            foreach (var pair in NetworkAnalyst.net.Nodes)
            {
                var node = pair.Value;
                // Nodes with no entry for this id get no dot.
                if (node.NetworkDistanceMap.ContainsKey(uuid))
                {
                    // Math.Round with zero digits rounds halves to even, so 12.5 is shown as 12
                    // and 13.5 as 14.
                    doc.Objects.AddTextDot(Math.Round(node.NetworkDistanceMap[uuid], 0).ToString(), node.Point);
                }
            }

            return Result.Success;
        }
    }
}
