/*
 * For each node reached from both of two picked access points, adds the node's two gradient
 * distances and compares the sum with the neighbour distance stored from origin to destination. It
 * then drops a green or red text dot at the node showing the sum and its deviation. Both picks
 * must be access points of the shared network, or the command ends with Cancel.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LANMEREN.Core.Commands.Utilities
{
    public class meldetraDrawODPath : Command
    {
        static meldetraDrawODPath _instance;
        public meldetraDrawODPath()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraDrawODPath command.</summary>
        public static meldetraDrawODPath Instance => _instance;

        public override string EnglishName => "meldetraDrawODPath";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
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

            foreach (var nodeGradTuple in NetworkAnalyst.net.AccessPoints[sourceId].Gradient)
            {
                if (!NetworkAnalyst.net.AccessPoints[destinationId].Gradient.ContainsKey(nodeGradTuple.Key)) continue;
                // source_dist holds the stored neighbour distance from origin to destination, not
                // a node distance. This lookup needs the destination to be among the origin's
                // Neighbors.
                var source_dist     = NetworkAnalyst.net.AccessPoints[sourceId].Neighbors[destinationId];
                var sourceNode      = nodeGradTuple.Key;
                var dist            = nodeGradTuple.Value.Item2;
                var dest_dist       = NetworkAnalyst.net.AccessPoints[destinationId].Gradient[nodeGradTuple.Key].Item2;

                var nn = NetworkAnalyst.net.Nodes[sourceNode].Point;
                neworigin = NetworkAnalyst.net.Nodes[nodeGradTuple.Key].Point;

                var att = doc.CreateDefaultAttributes();
                att.LayerIndex = doc.Layers.CurrentLayerIndex;


                // The test is strict and has no margin. Neighbour 100 with distances 40 + 60 gives
                // 100, which is not below 100, so that node is red.
                if( dist + dest_dist < source_dist)
                {
                    att.ObjectColor = System.Drawing.Color.Green; 
                }
                else
                {
                    att.ObjectColor = System.Drawing.Color.Red; 
                }
                
                att.ColorSource = Rhino.DocObjects.ObjectColorSource.ColorFromObject;

                var totalPathLenght = dist + dest_dist;
                // A positive deviation is how much longer the route through this node is than the
                // neighbour distance. With 40 + 70 against 100 the label reads "n (110.0) + 10.0".
                var deviation       = totalPathLenght - source_dist;

                doc.Objects.AddTextDot(sourceNode + " (" + (dist + dest_dist).ToString("N01") + ") + "   + deviation.ToString("N01"), neworigin, att);
            }

            return Result.Success;
        }
    }
}
