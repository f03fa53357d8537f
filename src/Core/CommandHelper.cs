/*
 * Static command helpers that replace the network's current origin or destination set with a fresh
 * user selection of point objects. Each one turns on a drawing flag so the current set shows as a
 * preselection, then prompts for points. On success it removes the existing set from the network,
 * adds the picked points as access points and sets the caller's rebuild_access flag. On cancel it
 * clears the drawing and selection flags, redraws and returns false so the calling command can
 * stop.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;

namespace LANMEREN.Core
{
    public static class CommandHelper
    {
        /// <summary>
        /// preselects the origins to allow the user to select new ones
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="rebuild_access"></param>
        public static bool ReplaceOrigins (RhinoDoc doc, ref bool rebuild_access) {
            // The flag is raised and the views redrawn before the prompt, so the current origins
            // are visible while the user picks.
            NetworkAnalyst.e.DrawOriginsPreselection = true;
            doc.Views.Redraw();
            Result originRes;
            ObjRef[] originObjRefs;

            // Nothing selected is accepted here. Any result other than Cancel, or Success with
            // objects, leaves the network unchanged and the method still returns true.
            originRes = RhinoGet.GetMultipleObjects("Select Origins or accept preselection", true, ObjectType.Point, out originObjRefs);

            if (originRes == Rhino.Commands.Result.Cancel)
            {
                NetworkAnalyst.e.DrawOriginsPreselection = false;
                NetworkAnalyst.e.InSelection = false;
                doc.Views.Redraw();
                return false;
            }

            if (originRes == Rhino.Commands.Result.Success && originObjRefs != null)
            {

                //referecnes are stored as ids and so there is no point in removing access points and doing a costly search for them in this case
                NetworkAnalyst.net.RemoveOrigins(NetworkAnalyst.net.Origins, false, true);

                NetworkAnalyst.net.AddAccessPoints(doc, originObjRefs, true,
                                                    LANMEREN.Commands.Interfaces.meldetraAddNOrigins.WeightState, LANMEREN.Commands.Interfaces.meldetraAddNOrigins.UserEdgeState,
                                                    false, LANMEREN.Commands.Interfaces.meldetraAddNOrigins.WeightState, true, false, false,
                                                    double.PositiveInfinity, 0);
                // Set only when the origin set actually changed; through the ref parameter the
                // caller learns that access connections need rebuilding.
                rebuild_access = true;
                doc.Objects.UnselectAll();
            }
            // The preselection drawing is turned off on every non-cancel path, but InSelection is
            // reset only on cancel.
            NetworkAnalyst.e.DrawOriginsPreselection = false;
            return true;
        }

        /// <summary>
        /// preselects the destinations to allow the user to select new ones
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="rebuild_access"></param>
        public static bool ReplaceDestinations (RhinoDoc doc, ref bool rebuild_access) {
            // Mirrors ReplaceOrigins for destinations, showing the current destinations before the
            // prompt.
            NetworkAnalyst.e.DrawDestinationPreselection = true;
            doc.Views.Redraw();
            Result destRes;
            ObjRef[] destObjRefs;

            destRes = RhinoGet.GetMultipleObjects("Select Destinations or accept preselection", true, ObjectType.Point, out destObjRefs);

            if (destRes == Rhino.Commands.Result.Cancel)
            {
                NetworkAnalyst.e.DrawDestinationPreselection = false;
                NetworkAnalyst.e.InSelection = false;
                doc.Views.Redraw();
                return false;
            }

            if (destRes == Rhino.Commands.Result.Success && destObjRefs != null)
            {
                // Existing destinations are removed before the new picks are added, passing
                // different arguments than the origin removal.
                NetworkAnalyst.net.RemoveDestinations(NetworkAnalyst.net.Destinations, true, true);

                NetworkAnalyst.net.AddAccessPoints(doc, destObjRefs, true,
                                                    LANMEREN.Commands.Interfaces.meldetraAddNDestinations.WeightState, LANMEREN.Commands.Interfaces.meldetraAddNDestinations.UserEdgeState,
                                                    false, false, false, true, false,
                                                    double.PositiveInfinity, 0);
                // Signals the caller to rebuild access connections and then clears the document
                // selection.
                rebuild_access = true;
                doc.Objects.UnselectAll();
            }
            NetworkAnalyst.e.DrawDestinationPreselection = false;
            return true;            
        }

        public static bool ReplaceObservers (RhinoDoc doc, ref bool rebuild_access) {
            return true;
        }
    }
}
