/*
 * Removes the picked curves from the network's edges. When at least one of them was an edge, it
 * then rebuilds the edge topology and the access connections. Curves that are not network edges
 * are ignored, and if none match, nothing is rebuilt. RemoveEdge gets false as its last argument
 * on each call, and the rebuild is done once after the loop.
 */
using System;
using System.Collections.Generic;

using System.Runtime.InteropServices;

using Rhino;
using Rhino.DocObjects;

using Rhino.Commands;
using Rhino.Input.Custom;


namespace LANMEREN.Commands.Interfaces
{
    [Guid("d3d96d3a-7524-4333-8244-23d6bbe0d414")]
    public class meldetraRemoveNCurves : Command
    {
        static meldetraRemoveNCurves _instance;
        public meldetraRemoveNCurves()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static meldetraRemoveNCurves Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraRemoveNCurves"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {

            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            Rhino.Commands.Result result = Rhino.Input.RhinoGet.GetMultipleObjects("Select curves which are removed from network", true, Rhino.DocObjects.ObjectType.Curve, out Rhino.DocObjects.ObjRef[] blockRefs);

            // Only a null array stops the command here; the returned result value is not checked.
            if (blockRefs == null)
                return Rhino.Commands.Result.Success;

            List<Guid> removedEdges = new List<Guid>();

            // Set once any picked curve was a network edge, so the rebuild below runs at most
            // once.
            bool rereun = false;
            foreach (ObjRef obj in blockRefs)
            {
                if (NetworkAnalyst.net.HasEdge(obj.ObjectId))
                {
                    NetworkAnalyst.net.RemoveEdge(obj.ObjectId, ref removedEdges, false);
                    rereun = true;
                }
            }

            if (rereun)
            {
                // The topology is rebuilt first. The access connections are then rebuilt with an
                // unlimited distance and 0 as the last argument.
                NetworkAnalyst.net.BuildEdgeTopology();

                List<Guid> removedPoints = new List<Guid>();
                NetworkAnalyst.net.BuildAccessConnections(ref removedPoints, double.PositiveInfinity, 0);


            }

            return Rhino.Commands.Result.Success;
        }
    }
}
