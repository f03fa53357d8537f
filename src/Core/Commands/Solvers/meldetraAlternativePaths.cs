/*
 * Runs the alternative-path search as a Rhino command. After the license and network checks it can
 * let the user replace origins and destinations. A looped option prompt then collects the search,
 * detour, drawing, path-count and turn-penalty settings, which are written back to the document.
 * In ID mode with a trip attribute chosen, origins and destinations are grouped by that
 * attribute's key and each single-origin group is searched on its own; otherwise one search call
 * covers the whole network. Both branches build the local distance map and the adjacency before
 * calling BuildRedundandPaths. The shared NetworkAnalyst.e flags InSelection and IgnoreResults
 * bracket the interactive steps.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Diagnostics;
using LANMEREN.Commands.Interfaces;

namespace LANMEREN.Core.Commands.Solvers
{
    /// <summary>
    /// Rhino command whose settings are read and written through MELDETRA.Core.Settings with the
    /// document passed in, instead of being held in static fields.
    /// </summary>
    public class meldetraAlternativePaths : Command
    {
        private static meldetraAlternativePaths _instance;
        /// <summary>
        /// Stores the newly constructed command so the static Instance property can return it; a
        /// later construction replaces the stored reference.
        /// </summary>
        public meldetraAlternativePaths()
        {
            _instance = this;

        }


        public static meldetraAlternativePaths Instance {
            get { return _instance; }
        }

        /// <summary>
        /// Name typed at the Rhino command line to start this command.
        /// </summary>
        public override string EnglishName {
            get { return "meldetraAlternativePaths"; }
        }

        #region RunCommand
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // An expired license stops the command but still returns Success.
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }

            // Stops while the network is flagged dirty, because every later step reads the built
            // network.
            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running Redundant Paths.");
                return Result.Success;
            }

            // Replace Origins & Destinations
            bool replacedPoints = false;
            // Clears the selection before the replacement prompts. InSelection is true only while
            // those prompts run, and IgnoreResults is then raised for the option prompt and
            // lowered again on the cancel, missing-point and completed exits.
            doc.Objects.UnselectAll();
            NetworkAnalyst.e.InSelection = true;
            // Replacement of origins and destinations is offered only when confirmation is enabled
            // in the graphics settings; a false return from either helper ends the command.
            if (meldetraGraphicsSettings.Confirmation)
            {
                if (!CommandHelper.ReplaceOrigins(doc, ref replacedPoints))
                    return Result.Success;
                if (!CommandHelper.ReplaceDestinations(doc, ref replacedPoints))
                    return Result.Success;
            }
            NetworkAnalyst.e.InSelection = false;
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();

            // Each setting falls back to its default when the document holds none: Nearest search,
            // radius 100, detour ratio 1, start from the network, drawing on, trip attribute None,
            // path count 0 and turn penalty off.
            int searchMode = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.meldetraAlternativePaths_SearchMode", 0);
            double searchRadius = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.meldetraAlternativePaths_SearchRadius", 100);
            double detourRatio = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.meldetraAlternativePaths_DetourRatio", 1);
            bool startFromNetwork = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.meldetraAlternativePaths_StartFromNetwork", true);
            bool drawResults = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.meldetraAlternativePaths_DrawResults", true);
            string tripIDAttributeName = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.meldetraAlternativePaths_AttributeName", "None");
            int maxPathCount = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.meldetraAlternativePaths_PathMaxCount", 0);
            bool turnPenalty = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.meldetraAlternativePaths_turnPenalty", false);

            // angle threshold for turns, between 0 and 90
            double turnAngleThreshold = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.meldetraAlternativePaths_turnAngleThreshold", 45.0);
            // penalty value applied to turns
            double turnPenaltyValue = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.meldetraAlternativePaths_turnPenaltyValue", 1.0);


            // Display Options
            #region Options
            GetString go = new GetString();
            go.AcceptNothing(true);
            go.AcceptString(true);
            go.SetCommandPrompt("Options");
            // The list order fixes the integer stored in searchMode: 0 Nearest, 1 Radius, 2 All, 3
            // ID. These are the values tested further down.
            int optSearchMode = go.AddOptionList("SearchMode", new string[] { "Nearest", "Radius", "All", "ID" }, searchMode);
            int optSearchSettings = go.AddOption("SearchSettings");
            // The lower limit of 1.0 here and the clamp in the loop keep the detour ratio between
            // 1 and 2.
            OptionDouble optDetourRatio = new OptionDouble(detourRatio, true, 1.0);
            int optDetourRatioIndex = go.AddOptionDouble("DetourRatio", ref optDetourRatio);
            OptionToggle optStartFromNetwork = new OptionToggle(startFromNetwork, "Points", "Network");
            int optStartFromNetworkIndex = go.AddOptionToggle("Start", ref optStartFromNetwork);
            OptionToggle optDrawResults = new OptionToggle(drawResults, "Off", "On");
            int optDrawResultsIndex = go.AddOptionToggle("Draw", ref optDrawResults);
            // Names offered in the ID sub-prompt, with a None entry added and the list sorted.
            // Choosing None keeps the ID grouping off later.
            var attributeNames = NetworkAnalyst.net.AllNames;
            attributeNames.Add("None");
            attributeNames.Sort();
            // The lower limit of 0 keeps the maximum path count non-negative; 0 is also its
            // default.
            OptionInteger optMaxPathCount = new OptionInteger(maxPathCount, true, 0);
            int optMaxPathIndex = go.AddOptionInteger("MaxPathCount", ref optMaxPathCount);
            int optTurnSettings = go.AddOption("TurnSettings");

            GetResult getRc;
            // Loops until Enter accepts the settings or Escape aborts; each option pick updates
            // its local variable and prompts again.
            while (true)
            {
                getRc = go.Get();

                // Escape restores the result display before leaving, and nothing is saved because
                // the save step comes after the loop.
                if (getRc == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }

                if (getRc == GetResult.Nothing)
                    break;

                // Typed text is ignored and the prompt repeats, unlike Enter, which starts the
                // run.
                if (getRc == GetResult.String)
                    continue;

                if (getRc != GetResult.Option)
                    continue;

                int optIndex = go.OptionIndex();
                if (optIndex == optSearchMode)
                {
                    searchMode = go.Option().CurrentListOptionIndex;
                    continue;
                }

                // SearchSettings opens a step that depends on the current mode: Radius asks for a
                // number, ID offers the trip attribute list, and Nearest and All only print a
                // message.
                if (optIndex == optSearchSettings)
                {
                    if (searchMode == 1)
                    {
                        RhinoApp.WriteLine("Search mode is set to radius. You can change the search radius.");
                        var rc = RhinoGet.GetNumber("Search radius", false, ref searchRadius);
                    }
                    if (searchMode == 0)
                        RhinoApp.WriteLine("There are not setting for Mode Nearest");
                    if (searchMode == 2)
                        RhinoApp.WriteLine("There are not setting for Mode All");

                    if (searchMode == 3)
                    {
                        RhinoApp.WriteLine("Search mode is set to ID.");
                        GetString settings_sgt = new GetString();
                        settings_sgt.AcceptNothing(true);
                        settings_sgt.SetCommandPrompt("Settings");
                        if (tripIDAttributeName == "") tripIDAttributeName = "None";
                        // If the stored name is not in the list, IndexOf gives -1, which is
                        // clamped to 0 so the sub-prompt starts on the first sorted name rather
                        // than failing.
                        int attributeIndex = Math.Max(attributeNames.IndexOf(tripIDAttributeName), 0);
                        int optAttributeIndex = settings_sgt.AddOptionList("TripIDAttributeName", attributeNames.ToArray(), attributeIndex);
                        // The sub-prompt ends on Escape, Enter or typed text, and the attribute
                        // name chosen so far is kept in each case.
                        while (true)
                        {
                            doc.Views.Redraw();

                            var rc = settings_sgt.Get();

                            if (rc == GetResult.Cancel) break;
                            if (rc == GetResult.Nothing) break;
                            if (rc == GetResult.String) break;
                            if (rc == GetResult.Option)
                            {
                                if (settings_sgt.OptionIndex() == optAttributeIndex)
                                {
                                    attributeIndex = settings_sgt.Option().CurrentListOptionIndex;
                                    tripIDAttributeName = attributeNames[attributeIndex];
                                }
                            }
                        }
                    }
                }

                if (optIndex == optDetourRatioIndex)
                {
                    detourRatio = optDetourRatio.CurrentValue;
                    // Values above 2 are clamped, and the option value is reset so the prompt
                    // shows the clamped number. For example, entering 3.5 stores 2.
                    if (detourRatio > 2)
                    {
                        RhinoApp.WriteLine("Detour ratio can not exceed 2.");
                        detourRatio = 2;
                        optDetourRatio.CurrentValue = 2;
                        continue;
                    }
                    continue;
                }

                if (optIndex == optStartFromNetworkIndex)
                {
                    startFromNetwork = optStartFromNetwork.CurrentValue;
                    continue;
                }

                if (optIndex == optDrawResultsIndex)
                {
                    drawResults = optDrawResults.CurrentValue;
                    continue;
                }

                // There is no continue here, but no later index check can match the same option,
                // so the loop simply prompts again.
                if (optIndex == optMaxPathIndex)
                    maxPathCount = optMaxPathCount.CurrentValue;

                // TurnSettings builds a fresh sub-prompt from the current turn values each time it
                // opens, so earlier changes appear as its starting values.
                if (optIndex == optTurnSettings)
                {
                    GetString settings_sgt = new GetString();
                    settings_sgt.AcceptNothing(true);
                    settings_sgt.SetCommandPrompt("Settings");
                    // this will be toggle for turn penalty
                    OptionToggle optTurnPenalty = new OptionToggle(turnPenalty, "Off", "On");
                    int optTurnPenaltyIndex = settings_sgt.AddOptionToggle("Penalty", ref optTurnPenalty);


                    OptionDouble optTurnPenaltyValue = new OptionDouble(turnPenaltyValue, true, 0.0);
                    int optTurnPenaltyValueIndex = settings_sgt.AddOptionDouble("PeanltyValue", ref optTurnPenaltyValue);
                    // The angle threshold is limited to 0 through 90 degrees, while the penalty
                    // value only has a lower limit of 0.
                    OptionDouble optAngleThreshold = new OptionDouble(turnAngleThreshold, 0.0, 90);
                    int optAngleThresholdIndex = settings_sgt.AddOptionDouble("AngleThreshold", ref optAngleThreshold);
                    while (true)
                    {
                        doc.Views.Redraw();

                        var rc = settings_sgt.Get();

                        if (rc == GetResult.Cancel) break;
                        if (rc == GetResult.Nothing) break;
                        if (rc == GetResult.String) break;
                        if (rc == GetResult.Option)
                        {
                            int barrierTypeindex = settings_sgt.OptionIndex();
                            if (optTurnPenaltyIndex == barrierTypeindex)
                                turnPenalty = optTurnPenalty.CurrentValue;
                            if (optTurnPenaltyValueIndex == barrierTypeindex)
                                turnPenaltyValue = optTurnPenaltyValue.CurrentValue;
                            if (optAngleThresholdIndex == barrierTypeindex)
                                turnAngleThreshold = optAngleThreshold.CurrentValue;

                            // Any option pick in this sub-prompt sets IsAdjacencyDirty, even when
                            // the value stays the same.
                            NetworkAnalyst.net.IsAdjacencyDirty = true;
                        }
                    }
                }

            }

            // Settings are written to the document before the point checks, so they persist even
            // when the run stops for missing origins or destinations.
            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.meldetraAlternativePaths_SearchMode", searchMode);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.meldetraAlternativePaths_SearchRadius", searchRadius);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.meldetraAlternativePaths_DetourRatio", detourRatio);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.meldetraAlternativePaths_StartFromNetwork", startFromNetwork);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.meldetraAlternativePaths_DrawResults", drawResults);
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.meldetraAlternativePaths_AttributeName", tripIDAttributeName);
            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.meldetraAlternativePaths_PathMaxCount", maxPathCount);

            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.meldetraAlternativePaths_turnPenalty", turnPenalty);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.meldetraAlternativePaths_turnAngleThreshold", turnAngleThreshold);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.meldetraAlternativePaths_turnPenaltyValue", turnPenaltyValue);


            #endregion


            bool searchID = false;
            // ID grouping is used only in ID mode with a real attribute; ID mode with None falls
            // through to the whole-network branch below.
            if (searchMode == 3)
            {
                if (tripIDAttributeName != "None")
                {
                    searchID = true;
                    RhinoApp.WriteLine("We are only using one origin and corresponding destionations.");
                }
            }

            // Checking Origins & Destinations
            #region Points must be exist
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

            // Reset redundnacey info
            foreach (AccessPoint point in NetworkAnalyst.net.AccessPoints.Values)
                point.CleanRedundancy();

            // Calculating mode

            double networkSearchRadius = double.PositiveInfinity;
            // Only Radius mode bounds the adjacency search. The other modes keep an infinite
            // radius, and infinity times any detour ratio stays infinite.
            if (searchMode == 1)
            {
                networkSearchRadius = searchRadius;
            }

            if (searchID)
            {
                // Maps each trip key to an "origins" list and a "destination" list. Both inner
                // lists are created whichever side introduces the key first.
                Dictionary<string, Dictionary<string, List<Guid>>> collectedPoints = new Dictionary<string, Dictionary<string, List<Guid>>>();
                foreach (var origin in NetworkAnalyst.net.Origins)
                {
                    // Points whose Key results match for the chosen attribute end up in the same
                    // group.
                    var key = NetworkAnalyst.net.AccessPoints[origin].Key(tripIDAttributeName, "");

                    // initial setup
                    if (!collectedPoints.ContainsKey(key))
                    {
                        collectedPoints[key] = new Dictionary<string, List<Guid>>();
                        collectedPoints[key]["origins"] = new List<Guid>();
                        collectedPoints[key]["destination"] = new List<Guid>();
                    }
                    collectedPoints[key]["origins"].Add(origin);
                }
                foreach (var destination in NetworkAnalyst.net.Destinations)
                {
                    var key = NetworkAnalyst.net.AccessPoints[destination].Key(tripIDAttributeName, "");
                    if (!collectedPoints.ContainsKey(key))
                    {
                        collectedPoints[key] = new Dictionary<string, List<Guid>>();
                        collectedPoints[key]["origins"] = new List<Guid>();
                        collectedPoints[key]["destination"] = new List<Guid>();
                    }
                    collectedPoints[key]["destination"].Add(destination);
                }


                List<Tuple<string, Guid, HashSet<Guid>>> pairs = new List<Tuple<string, Guid, HashSet<Guid>>>();
                foreach (var item in collectedPoints)
                {
                    // A group becomes a pair only with exactly one origin and at least one
                    // destination. For example, key A with origin O1 and destinations D1 and D2
                    // gives the pair (A, O1, {D1, D2}). Groups with two or more origins, or with
                    // no destinations, are skipped with a message; groups with destinations but no
                    // origin are skipped silently.
                    if (item.Value["origins"].Count > 1)
                    {
                        RhinoApp.WriteLine("There are more than one origin for key {0}", item.Key);
                        continue;
                    }

                    if (item.Value["destination"].Count == 0)
                    {
                        RhinoApp.WriteLine("There are no destination for key {0}", item.Key);
                        continue;
                    }
                    if (item.Value["origins"].Count == 0)
                    {
                        continue;
                    }
                    pairs.Add(new Tuple<string, Guid, HashSet<Guid>>(item.Key, item.Value["origins"][0], item.Value["destination"].ToHashSet()));
                }

                List<Guid> origins = new List<Guid>();
                HashSet<Guid> destinations = new HashSet<Guid>();
                int count = 0;
                Stopwatch pairStopWatch = new Stopwatch();
                var totalPair = pairs.Count;

                // The distance map and adjacency are built once, before the pair loop, and every
                // pair shares them. The adjacency radius is the search radius times the detour
                // ratio; for example, Radius mode with radius 100 and ratio 1.5 gives 150.
                NetworkAnalyst.net.BuildNodeLocalDistanceMap(true);
                NetworkAnalyst.net.BuildAdjacencyDev(networkSearchRadius * detourRatio, true, false, turnPenalty, turnAngleThreshold, turnPenaltyValue);

                foreach (var group in pairs)
                {
                    // logging count to the user
                    count++;
                    RhinoApp.WriteLine("Pairs : [{0}/{1}]", count, totalPair);
                    Dictionary<Tuple<Guid, Guid>, HashSet<Guid>> PrunedPairsByReachability = new Dictionary<Tuple<Guid, Guid>, HashSet<Guid>>();
                    // origins is reused as a one-element list holding this pair's origin, and
                    // destinations now refers to the pair's own destination set.
                    origins.Clear();
                    destinations.Clear();
                    origins.Add(group.Item2);
                    destinations = group.Item3;

                    PrunedPairsByReachability = null;

                    // The detour ratio is stored on this pair's origin access point before its
                    // search runs.
                    NetworkAnalyst.net.AccessPoints[group.Item2].RedundancyCoefficent = detourRatio;

                    //searching paths
                    NetworkAnalyst.net.BuildRedundandPaths(doc, startFromNetwork, drawResults, origins, destinations ,maxPathCount,"",turnPenalty,turnAngleThreshold,turnPenaltyValue);
                }
            }

            if (!searchID)
            {
                // The whole-network branch does the same map and adjacency build and gives every
                // origin the detour ratio. It then makes one search call with an empty origin list
                // and an empty destination set, instead of the per-pair ones.
                NetworkAnalyst.net.BuildNodeLocalDistanceMap(true);
                NetworkAnalyst.net.BuildAdjacencyDev(networkSearchRadius * detourRatio, true, false, turnPenalty, turnAngleThreshold, turnPenaltyValue);

                foreach (var originGUID in NetworkAnalyst.net.Origins)
                {
                    NetworkAnalyst.net.AccessPoints[originGUID].RedundancyCoefficent = detourRatio;
                }


                NetworkAnalyst.net.BuildRedundandPaths(doc, startFromNetwork, drawResults, new List<Guid>(),new HashSet<Guid>(), maxPathCount,"",turnPenalty,turnAngleThreshold,turnPenaltyValue);
            }

            // The result display is restored, and License.Tick runs only after a completed search.
            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();

            License.Tick("");
            return Result.Success;
        }
        #endregion
    }
}
