/*
 * Lets the user pick point objects and registers them as observer access points on the shared
 * network held by NetworkAnalyst.net. After selection, a command-line prompt offers two toggles,
 * 2D/3D search and saved edges, whose values are written to the network and to the static
 * UserEdgeState as soon as they are clicked; pressing Enter commits. AddAccessPoints then receives
 * the picked references together with WeightState and UserEdgeState, and the network's
 * connection-dirty flag is echoed to the command line.
 */
using System;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.DocObjects;


namespace LANMEREN.Commands.Interfaces
{
    public class meldetraAddPointObservers : Command
    {
        /// <summary>
        /// Static, so the SavedEdges choice carries over to later runs of this command; it seeds
        /// the toggle and is passed to AddAccessPoints.
        /// </summary>
        static public bool UserEdgeState = true;
        /// <summary>
        /// Not offered as a prompt option here; its current value is passed straight to
        /// AddAccessPoints.
        /// </summary>
        static public bool WeightState = true;
        public meldetraAddPointObservers()
        {
            Instance = this;
        }

        public static meldetraAddPointObservers Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "meldetraAddPointObservers"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            Rhino.DocObjects.ObjRef[] observerRefs = new Rhino.DocObjects.ObjRef[0];
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            Result result = RhinoGet.GetMultipleObjects("Add points as observers", true, ObjectType.Point, out observerRefs);

            // Cancelling the selection ends the command with Success, so nothing is added and no
            // error is reported.
            if (result == Rhino.Commands.Result.Cancel)
                return Rhino.Commands.Result.Success;

            if (observerRefs == null)
                return Rhino.Commands.Result.Success;

            GetString gs = new GetString();
            gs.AcceptNothing(true);
            gs.AcceptString(true);
            gs.SetCommandPrompt("Press Enter to add observer to network");

            OptionToggle search3d = new OptionToggle(NetworkAnalyst.net.IsGraph3d, "2D", "3D");
            int searchIndex = gs.AddOptionToggle("Search", ref search3d);

            OptionToggle savedEdgesState = new OptionToggle(UserEdgeState, "Off", "On");
            int savedEdgesIndex = gs.AddOptionToggle("SavedEdges", ref savedEdgesState);

            // Loops until Enter (Nothing) or Cancel. Typed strings are ignored. Option clicks
            // update state at once, so a toggle changed before Cancel stays changed even though no
            // points are added.
            while (true)
            {
                GetResult res = gs.Get();

                if (res == GetResult.Cancel)
                {
                    return Rhino.Commands.Result.Success;
                }

                if (res == GetResult.Nothing)
                {

                    break;
                }
                if (res == GetResult.String)
                {

                    continue;
                }
                if (res == GetResult.Option)
                {
                    int index = gs.OptionIndex();
                    if (index == searchIndex)
                    { NetworkAnalyst.net.IsGraph3d = search3d.CurrentValue; }
                    else if (index == savedEdgesIndex)
                    {
                        UserEdgeState = savedEdgesState.CurrentValue;
                    }
                    continue;
                }
            }

            NetworkAnalyst.net.AddAccessPoints(doc,
                observerRefs,
                true,
                WeightState,
                UserEdgeState,
                false, false, false, false, true, double.PositiveInfinity, 0.0);

            RhinoApp.WriteLine("@meldetraAddPointObservers: NetworkAnalyst.net.IsConnectionDirty = " + NetworkAnalyst.net.IsConnectionDirty.ToString());
            return Rhino.Commands.Result.Success;
        }
    }


}
