/*
 * Adds picked points to the shared network as origins, in the same way meldetraAddNDestinations
 * adds destinations. RunCommand loads the shared distance limits from the document and runs an
 * options prompt for search dimension, saved edges and limits. It then stores the limits and
 * passes the points with these settings to NetworkAnalyst.net.AddAccessPoints.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using MELDETRA.Core;

namespace LANMEREN.Commands.Interfaces
{
    public class meldetraAddNOrigins : Command
    {
        public meldetraAddNOrigins()
        {
            Instance = this;
        }

        /// <summary>
        /// The toggles and limits are static, so they persist for the session. MaxDistance and
        /// MinDistance are still reloaded from the document at the start of each run, overwriting
        /// what the last run left.
        /// </summary>
        public static bool WeightState = true;
        public static bool UserEdgeState = true;
        public static double MaxDistance = double.PositiveInfinity;
        public static double MinDistance = 0;
        public static meldetraAddNOrigins Instance { get; private set; }

        public override string EnglishName => "meldetraAddNOrigins";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] elements = { };



            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            var res = Rhino.Input.RhinoGet.GetMultipleObjects("Add points as origins", true, ObjectType.Point, out elements);
            // Cancel or an empty pick returns Success without touching the network.
            if (res == Result.Cancel) return Result.Success;

            if (elements == null)
                return Result.Success;

            // With nothing saved yet, the limits start at no maximum and a minimum of zero.
            MaxDistance = Settings.GetDouble(doc, "MELDETRA.APDistance_MaxDistance", double.PositiveInfinity);
            MinDistance = Settings.GetDouble(doc, "MELDETRA.APDistance_MinDistance", 0);
            var radioSearch = new GetString();
            radioSearch.AcceptNothing(true);
            radioSearch.AcceptString(true);
            radioSearch.SetCommandPrompt("Press Enter to add origins to network");
            // Picking Search changes NetworkAnalyst.net.IsGraph3d immediately, so the change holds
            // for the whole network even if this prompt is then cancelled.
            var weightSearchToggle = new OptionToggle(NetworkAnalyst.net.IsGraph3d, "2D", "3D");
            int searchOption = radioSearch.AddOptionToggle("Search", ref weightSearchToggle);
            var edgeSearchToggle = new OptionToggle(UserEdgeState, "Off", "On");
            int edgeOption = radioSearch.AddOptionToggle("SavedEdges", ref edgeSearchToggle);
            var maxDist = new OptionDouble(MaxDistance, true, 0);
            int maxDistOption = radioSearch.AddOptionDouble("MaxDistance", ref maxDist);
            var minDist = new OptionDouble(MinDistance, true, 0);
            int minDistOption = radioSearch.AddOptionDouble("MinDistance", ref minDist);
            // Option picks update the statics and show the prompt again, and typed text is
            // ignored. Enter proceeds, while Cancel returns before anything is saved.
            for (;;)
            {
                var res1 = radioSearch.Get();

                if (res1 == GetResult.Cancel)
                    return Result.Success;
                if (res1 == GetResult.Nothing) break;
                if (res1 == GetResult.String) continue;
                if (res1 == GetResult.Option)
                {
                    var opIdx = radioSearch.OptionIndex();
                    if (opIdx == searchOption)
                    {
                        NetworkAnalyst.net.IsGraph3d = weightSearchToggle.CurrentValue;
                        continue;
                    }
                    if (opIdx == edgeOption)
                    {
                        UserEdgeState = edgeSearchToggle.CurrentValue;
                        continue;
                    }
                    if (opIdx == maxDistOption)
                    {
                        MaxDistance = maxDist.CurrentValue;
                        continue;
                    }
                    if (opIdx == minDistOption)
                    {
                        MinDistance = minDist.CurrentValue;
                        continue;
                    }
                }
            }
            Settings.SetDouble(doc, "MELDETRA.APDistance_MaxDistance", MaxDistance);
            Settings.SetDouble(doc, "MELDETRA.APDistance_MinDistance", MinDistance);
            // A MaxDistance of 0 is saved as 0 but sent as positive infinity, so zero means no
            // upper limit.
            if (MaxDistance == 0) MaxDistance = double.PositiveInfinity;
            // The flag pair after WeightState (true, false) is the reverse of meldetraAddNDestinations
            // and marks these points as origins.
            NetworkAnalyst.net.AddAccessPoints(doc, elements, true, WeightState, UserEdgeState, false, WeightState, true, false, false, MaxDistance, MinDistance);
            return Result.Success;
        }
    }
}
