/*
 * Builds a redundancy index for the network's access points from its origins and destinations.
 * RunCommand checks the license and build state, can offer to replace origins and destinations,
 * and reads the turn-penalty settings from the document. It then prompts for search mode, detour
 * ratio, drawing and a nested set of turn settings. Afterwards it saves the turn settings, clears
 * each access point's earlier redundancy, rebuilds the distance map and an adjacency limited by
 * radius times detour ratio, and calls the network's redundancy builder. Search mode, radius,
 * ratio and the Draw toggle are static and last only for the session.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MELDETRA.Core;

namespace LANMEREN.Commands.Solvers
{
    [Guid("b88fab8b-05d6-4e53-9482-0ffedda819da")]
    public class meldetraSolveRedundancyIndex : Command
    {

        static meldetraSolveRedundancyIndex _instance;
        /// <summary>
        /// SearchMode indexes the Nearest, Radius, All list, so 0 is Nearest, 1 is Radius and 2 is
        /// All.
        /// </summary>
        static int SearchMode = 0;
        static double SearchRadius = 100;
        static double DetourRatio = 1;
        static bool DrawAllVisitedEdges = false;
        public meldetraSolveRedundancyIndex()
        {
            _instance = this;
        }

        public static meldetraSolveRedundancyIndex Instance
        {
            get { return _instance; }
        }

        public override string EnglishName { get { return "meldetraRedundancyIndex"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }

            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running Redundancy index.");
                return Result.Success;
            }

            bool changed = false;

            doc.Objects.UnselectAll();
            NetworkAnalyst.e.InSelection = true;
            // When confirmation is on, the user may replace origins and destinations first; a
            // false return from either helper ends the command.
            if (Commands.Interfaces.meldetraGraphicsSettings.Confirmation)
            {
                if (!Core.CommandHelper.ReplaceOrigins(doc, ref changed)) return Result.Success;
                if (!Core.CommandHelper.ReplaceDestinations(doc, ref changed)) return Result.Success;
            }

            // Turn settings persist in the document and are saved only after the main prompt is
            // accepted. Cancelling that prompt leaves the saved values as they were.
            bool TurnEnabled = Settings.GetBool(doc, "MELDETRA.RedundancyIndex_turnPenalty", false);
            double turnAngle = Settings.GetDouble(doc, "MELDETRA.RedundancyIndex_turnAngleThreshold", 45);
            double turnPenalty = Settings.GetDouble(doc, "MELDETRA.RedundancyIndex_turnPenaltyValue", 1);


            NetworkAnalyst.e.InSelection = false;
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();
            GetString radioSearch = new GetString();
            radioSearch.AcceptNothing(true);
            radioSearch.AcceptString(true);
            radioSearch.SetCommandPrompt("Press enter to build redundancy index");
            var searchOptions = new string[] { "Nearest", "Radius", "All" };
            int searchModeOption = radioSearch.AddOptionList("Search", searchOptions, SearchMode);
            // The detour ratio cannot go below 1.
            OptionDouble detourRatio = new OptionDouble(DetourRatio, true, 1);
            int DetourRatioOption = radioSearch.AddOptionDouble("DetourRatio", ref detourRatio);
            OptionToggle drawTree = new OptionToggle(DrawAllVisitedEdges, "Off", "On");
            int drawTreeOption = radioSearch.AddOptionToggle("Draw", ref drawTree);

            int settingsOption = radioSearch.AddOption("TurnSettings");

            for (; ; )
            {

                GetResult res = radioSearch.Get();

                if (res == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
                if (res == GetResult.Nothing) break;
                if (res == GetResult.String) continue;
                if (res == GetResult.Option)
                {
                    var opIdx = radioSearch.OptionIndex();
                    if (opIdx == searchModeOption)
                    {
                        SearchMode = radioSearch.Option().CurrentListOptionIndex;
                        // Choosing Radius asks for the radius at once. The result of this
                        // sub-prompt is not checked, and the mode stays Radius either way.
                        if (SearchMode == 1)
                        {
                            var opRs = RhinoGet.GetNumber("Search radius", false, ref SearchRadius);
                        }
                    }
                    else if (opIdx == drawTreeOption)
                        DrawAllVisitedEdges = drawTree.CurrentValue;
                    else if (opIdx == DetourRatioOption)
                    {
                        DetourRatio = detourRatio.CurrentValue;
                    }
                    else if (opIdx == settingsOption)
                    {
                        // The nested prompt edits local copies of the turn settings. Cancel, Enter
                        // and typed text all return to the main prompt with the changes kept, and
                        // each option pick marks the adjacency dirty.
                        GetString radioSettings = new GetString();
                        radioSettings.AcceptNothing(true);
                        radioSettings.SetCommandPrompt("Settings");
                        OptionToggle turnE = new OptionToggle(TurnEnabled, "Off", "On");
                        int turnIndex = radioSettings.AddOptionToggle("Penalty", ref turnE);
                        OptionDouble turnV = new OptionDouble(turnPenalty, true, 0);
                        int turnValueIndex = radioSettings.AddOptionDouble("PeanltyValue", ref turnV);
                        // The angle threshold is limited to the range 0 to 90.
                        OptionDouble turnA = new OptionDouble(turnAngle, 0, 90);
                        int turnAngleIndex = radioSettings.AddOptionDouble("AngleThreshold", ref turnA);
                        for (; ; )
                        {
                            doc.Views.Redraw();
                            GetResult resSettings = radioSettings.Get();
                            if (resSettings == GetResult.Cancel)
                            {
                                break;
                            }
                            if (resSettings == GetResult.Nothing) break;
                            if (resSettings == GetResult.String) break;
                            if (resSettings == GetResult.Option)
                            {
                                var iSetting = radioSettings.OptionIndex();
                                if (turnIndex == iSetting) TurnEnabled = turnE.CurrentValue;
                                if (turnValueIndex == iSetting) turnPenalty = turnV.CurrentValue;
                                if (turnAngleIndex == iSetting) turnAngle = turnA.CurrentValue;

                                NetworkAnalyst.net.IsAdjacencyDirty = true;
                            }
                        }
                    }
                }
            }

            // These are saved before the origin and destination checks, so the turn settings are
            // stored even when the command then stops for missing points.
            Settings.SetBool(doc, "MELDETRA.RedundancyIndex_turnPenalty", TurnEnabled);
            Settings.SetDouble(doc, "MELDETRA.RedundancyIndex_turnAngleThreshold", turnAngle);
            Settings.SetDouble(doc, "MELDETRA.RedundancyIndex_turnPenaltyValue", turnPenalty);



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


            // Earlier redundancy results on every access point are cleared before the new run.
            foreach (var ap in NetworkAnalyst.net.AccessPoints.Values)
            {
                ap.CleanRedundancy();
            }

            Dictionary<Guid, HashSet<Guid>> path_record = new Dictionary<Guid, HashSet<Guid>>();
            Dictionary<Tuple<Guid, Guid>, HashSet<Guid>> record = new Dictionary<Tuple<Guid, Guid>, HashSet<Guid>>();

            // Only Radius mode limits the distance. Nearest and All search without a limit and
            // differ only in the last argument of the builder call.
            double maxDistance = double.PositiveInfinity;
            if (SearchMode == 1)
            {
                maxDistance = SearchRadius;
            }
            NetworkAnalyst.net.IsAdjacencyDirty = true;
            NetworkAnalyst.net.BuildNodeLocalDistanceMap(true);

            // The adjacency limit is the search distance times the detour ratio; for example, a
            // radius of 100 and a ratio of 1.5 give 150. The unlimited modes stay at positive
            // infinity because the ratio is at least 1.
            NetworkAnalyst.net.BuildAdjacencyDev(maxDistance * DetourRatio, true, false, TurnEnabled, turnAngle, turnPenalty);

            var circles = new List<Path>();
            // The detour ratio is passed twice, and the last argument is true only in Nearest
            // mode.
            NetworkAnalyst.net.BuildRedundancyIndex_wShortesPath(DetourRatio, TurnEnabled, turnAngle, turnPenalty, DetourRatio, SearchMode == 0);

            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
            // The license tick is counted only after the index is built.
            License.Tick("ReduncancyIndex");
            return Result.Success;

        }

    }


}
