/*
 * Compares, for each node reached from both of two picked access points, the sum of its gradient
 * distances from each point against the stored neighbour distance between them, and drops a
 * coloured text dot at the node. Both picks must be access points and the destination must be one
 * of the origin's neighbours, or the command ends with Cancel. All values come from the access
 * points' Gradient tables and Neighbors maps in the shared network, and nothing is recomputed
 * here.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LANMEREN.Core.Commands.Utilities
{
    /// <summary>
    /// Like meldetraDrawODPath, but labels each node with its detour against the origin-to-destination
    /// distance plus 0.1.
    /// </summary>
    public class meldetraDrawDistanceDifGradient : Command
    {
        static meldetraDrawDistanceDifGradient _instance;
        public meldetraDrawDistanceDifGradient()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraDrawDistanceDifGradient command.</summary>
        public static meldetraDrawDistanceDifGradient Instance => _instance;

        public override string EnglishName => "meldetraDrawDistanceDifGradient";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Clearing the selection before each pick keeps an already selected point from being
            // taken as the answer. The origin picked first is unselected again before the
            // destination prompt.
            doc.Objects.UnselectAll();

            Result rc;
            ObjRef r;
            rc = RhinoGet.GetOneObject("Origin Access Point", true, Rhino.DocObjects.ObjectType.Point, out r);
            if (rc == Result.Cancel) return Result.Cancel;
            if (r == null) return Result.Cancel;

            doc.Objects.UnselectAll();
            ObjRef s;
            rc = RhinoGet.GetOneObject("Destination Access Point", true, Rhino.DocObjects.ObjectType.Point, out s);
            if (rc == Result.Cancel) return Result.Cancel;
            if (s == null) return Result.Cancel;

            var neworigin = new Point3d(0, 0, 0);
            var sourceId = r.ObjectId;
            var destinationId = s.ObjectId;

            if (!NetworkAnalyst.net.AccessPoints.ContainsKey(sourceId)) return Result.Cancel;
            if (!NetworkAnalyst.net.AccessPoints.ContainsKey(destinationId)) return Result.Cancel;
            // The two points must be neighbours, since their network distance is compared below.
            if (!NetworkAnalyst.net.AccessPoints[sourceId].Neighbors.ContainsKey(destinationId)) return Result.Cancel;

            foreach (var nodeGradTuple in NetworkAnalyst.net.AccessPoints[sourceId].Gradient)
            {
                // Only nodes present in both gradients have two distances to add, so the others
                // are skipped.
                if (!NetworkAnalyst.net.AccessPoints[destinationId].Gradient.ContainsKey(nodeGradTuple.Key)) continue;
                // The added 0.1 means a node whose path exactly equals the neighbour distance is
                // coloured green, not red. Example: neighbour 100, source 40 plus destination 60
                // gives 100 < 100.1, so green.
                var conn_OrDist = NetworkAnalyst.net.AccessPoints[sourceId].Neighbors[destinationId]+0.1;
                var sourceNode  = nodeGradTuple.Key;
                // Item2 of a gradient entry is the distance from that access point to the node.
                var source_dist = nodeGradTuple.Value.Item2;
                var dest_dist   = NetworkAnalyst.net.AccessPoints[destinationId].Gradient[nodeGradTuple.Key].Item2;

                var nn = NetworkAnalyst.net.Nodes[sourceNode].Point;
                neworigin = NetworkAnalyst.net.Nodes[nodeGradTuple.Key].Point;

                var att = doc.CreateDefaultAttributes();
                att.LayerIndex = doc.Layers.CurrentLayerIndex;
                if( source_dist + dest_dist < conn_OrDist)
                {
                    att.ObjectColor = System.Drawing.Color.Green; 
                }
                else
                {
                    att.ObjectColor = System.Drawing.Color.Red; 
                }
                
                // ColorFromObject makes the green or red set above show instead of the layer
                // colour.
                att.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;

                var totalPathLenght = source_dist + dest_dist;
                // The deviation is measured against the value with 0.1 already added, so a node
                // exactly on the neighbour route reads -0.1. For example, neighbour 100 with
                // distances 40 + 60 gives the label "n (100.0) + -0.1".
                var deviation       = totalPathLenght - conn_OrDist;

                // N01 formats with one decimal and group separators, so 1234.56 becomes "1,234.6"
                // in a culture that uses commas.
                doc.Objects.AddTextDot(sourceNode + " (" + (source_dist + dest_dist).ToString("N01") + ") + "  + deviation.ToString("N01"), neworigin, att);
            }
            return Result.Success;
        }
    }
}
