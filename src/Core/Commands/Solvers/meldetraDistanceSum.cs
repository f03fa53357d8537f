/*
 * Runs BuildDistanceSum from every origin with a search radius, a coefficient and a result name
 * chosen by the user. The command always starts with the origin and destination replacement
 * prompts. An option loop then sets the radius, coefficient and name, which are held in static
 * fields so they persist across runs in the session. After checking that origins and destinations
 * exist, it builds the adjacency with the same radius and turn penalty off, then calls
 * BuildDistanceSum.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Text;
using System.Runtime.InteropServices;
using System.Timers;

namespace LANMEREN.Core.Commands.Solvers
{
    /// <summary>
    /// Fixes the type's GUID, which RhinoCommon uses as the command's identifier.
    /// </summary>
    [System.Runtime.InteropServices.Guid("102140a9-b41d-43bb-bf33-ad182c2ac2d2")]
    public class meldetraDistanceSum : Command
    {
        private static meldetraDistanceSum _instance;
        public meldetraDistanceSum()
        {
            _instance = this;
        }

        public static meldetraDistanceSum Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraDistanceSum"; }
        }

        private static int _WeightIndex = -1;
        private static string _WeightName = "Count";
        /// <summary>
        /// Result name passed to BuildDistanceSum, defaulting to DistanceSum.
        /// </summary>
        private static string _SaveAsName = "DistanceSum";
        private static double _SearchRadius = 100;
        /// <summary>
        /// Coefficient passed unchanged to BuildDistanceSum; its option limits it to zero or more.
        /// </summary>
        private static double _Coefficent = 2;

        #region RunCommand
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }

            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running Betweenness.");
                return Result.Success;
            }

            // Replace Origins & Destinations
            bool replacedPoints = false;
            doc.Objects.UnselectAll();
            NetworkAnalyst.e.InSelection = true;
            // Replacement is offered on every run here, without a confirmation setting; a false
            // return from either helper ends the command.
            if (!CommandHelper.ReplaceOrigins(doc, ref replacedPoints))
                return Result.Success;
            if (!CommandHelper.ReplaceDestinations(doc, ref replacedPoints))
                return Result.Success;
            NetworkAnalyst.e.InSelection = false;
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();

            GetString go = new GetString();
            go.AcceptNothing(true);
            go.AcceptString(true);

            go.SetCommandPrompt("DistanceSum");

            // Here we have search radius as option
            OptionDouble optSearchRadius = new OptionDouble(_SearchRadius, true, 0.0);
            int OptradiusIndex = go.AddOptionDouble("Radius", ref optSearchRadius);

            // Here we have Coefficent as option
            OptionDouble optCoefficent = new OptionDouble(_Coefficent, true, 0.0);
            int CoefficientIndex = go.AddOptionDouble("Coefficent", ref optCoefficent);

            int optSaveAsIndex = go.AddOption("SaveAs");


            while (true)
            {
                GetResult getRc = go.Get();

                if (getRc == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }

                if (getRc == GetResult.Nothing)
                {
                    break;
                }

                // Typed text ends the loop and starts the run, just like Enter.
                if (getRc == GetResult.String)
                {
                    break;
                }

                if (getRc != GetResult.Option)
                {
                    continue;
                }

                int optIndex = go.OptionIndex();

                if (optIndex == OptradiusIndex)
                {
                    _SearchRadius = optSearchRadius.CurrentValue;
                    continue;
                }

                if (optIndex == CoefficientIndex)
                {
                    _Coefficent = optCoefficent.CurrentValue;
                    continue;
                }

                if (optIndex == optSaveAsIndex)
                {
                    var oldResultName = _SaveAsName;
                    // GetString edits the field by reference, so a cancelled name prompt is undone
                    // by restoring the previous name.
                    var rc = RhinoGet.GetString("Name", true, ref _SaveAsName);
                    if (rc == Result.Cancel)
                        _SaveAsName = oldResultName;
                }
            }

            // Checking Origins & Destinations
            #region Origins & Destinations
            if (NetworkAnalyst.net.Origins.Count == 0)
            {
                RhinoApp.WriteLine("Origins are missing");
                NetworkAnalyst.e.IgnoreResults = false;
                doc.Views.Redraw();
                return Result.Success;
            }

            if (NetworkAnalyst.net.Destinations.Count == 0)
            {
                RhinoApp.WriteLine("Destinations are missing");
                NetworkAnalyst.e.IgnoreResults = false;
                doc.Views.Redraw();
                return Result.Success;
            }
            #endregion


            DateTime a = DateTime.Now;

            // The adjacency radius equals the search radius, with no detour scaling and turn
            // penalty off.
            NetworkAnalyst.net.BuildAdjacencyDev(_SearchRadius, true, false,false,45.0,10.0);
            Statistics time = NetworkAnalyst.net.BuildDistanceSum(doc, NetworkAnalyst.net.Origins,_SaveAsName, _SearchRadius, _Coefficent);

            // The elapsed time is printed only when it exceeds half a second.
            DateTime b = DateTime.Now;
            TimeSpan span = b - a;
            if (span.TotalMilliseconds > 500)
                RhinoApp.WriteLine("Centrality was calculated in {0:0.000} [s]", span.TotalSeconds);

            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
            return Result.Success;
        }
        #endregion
    }
}
