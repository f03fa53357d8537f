/*
 * Adds picked points to the shared network as destinations. RunCommand reads the distance limits
 * saved in the document and lets the user set 2D or 3D search, saved-edge use and the limits in an
 * options prompt. It then saves the limits back and hands the points and settings to
 * NetworkAnalyst.net.AddAccessPoints.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using MELDETRA.Core;

namespace LANMEREN.Commands.Interfaces
{
    public class meldetraAddNDestinations : Command
    {
        public meldetraAddNDestinations()
        {
            Instance = this;
        }

        /// <summary>
        /// These statics keep their values between runs, but only the distance limits are also
        /// stored in the document. WeightState is not set anywhere in this command.
        /// </summary>
        public static bool WeightState = true;
        public static bool UserEdgeState = true;
        public static double MaxDistance = double.PositiveInfinity;
        public static double MinDistance = 0;
        public static meldetraAddNDestinations Instance { get; private set; }

        public override string EnglishName => "meldetraAddNDestinations";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] elements = { };
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            var res = Rhino.Input.RhinoGet.GetMultipleObjects("Add points as destinations", true, ObjectType.Point, out elements);
            // Cancelling the point pick, or picking nothing, ends the command with Success and
            // adds nothing.
            if (res == Result.Cancel) return Result.Success;

            if (elements == null)
                return Result.Success;

            // The distance limits use the same document keys as meldetraAddNOrigins, so setting them in
            // one command changes them for the other.
            MaxDistance = Settings.GetDouble(doc, "MELDETRA.APDistance_MaxDistance", double.PositiveInfinity);
            MinDistance = Settings.GetDouble(doc, "MELDETRA.APDistance_MinDistance", 0);

            var radioSearch = new GetString();
            radioSearch.AcceptNothing(true);
            radioSearch.AcceptString(true);
            radioSearch.SetCommandPrompt("Press Enter to add destinations to network");
            // The Search toggle writes straight into NetworkAnalyst.net.IsGraph3d, so a change
            // affects the whole network at once and stays even if the prompt is later cancelled.
            // False shows as 2D and true as 3D.
            var weightSearchToggle = new OptionToggle(NetworkAnalyst.net.IsGraph3d, "2D", "3D");
            int searchOption = radioSearch.AddOptionToggle("Search", ref weightSearchToggle);
            var edgeSearchToggle = new OptionToggle(UserEdgeState, "Off", "On");
            int edgeOption = radioSearch.AddOptionToggle("SavedEdges", ref edgeSearchToggle);
            // Both limits have a lower bound of zero.
            var maxDist = new OptionDouble(MaxDistance, true, 0);
            int maxDistOption = radioSearch.AddOptionDouble("MaxDistance", ref maxDist);
            var minDist = new OptionDouble(MinDistance, true, 0);
            int minDistOption = radioSearch.AddOptionDouble("MinDistance", ref minDist);
            // Typed text is ignored and the prompt is shown again. Only Enter goes on to add the
            // points, and Cancel leaves without saving the limits.
            for (;;)
            {
                var res1 = radioSearch.Get();

                if (res1 == GetResult.Cancel) return Result.Success;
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
            // Zero is saved as zero but used as no limit: a MaxDistance of 0 reaches
            // AddAccessPoints as positive infinity. The static holds infinity until the next run
            // reloads 0 from the document.
            if (MaxDistance == 0) MaxDistance = double.PositiveInfinity;
            // The only flag difference from meldetraAddNOrigins is the pair after the seventh argument
            // (false, true here), which marks these points as destinations.
            NetworkAnalyst.net.AddAccessPoints(doc, elements, true, WeightState, UserEdgeState, false, WeightState, false, true, false, MaxDistance, MinDistance);
            return Result.Success;
        }
    }
}
