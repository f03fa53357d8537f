/*
 * Computes a straightness score for each origin access point in the built network. It first checks
 * the license and whether the network is built, and may ask to replace origins and destinations.
 * Then it prompts for a direct search radius and several options, clamps them and saves them to
 * the document. Adjacency is rebuilt up to radius × search multiplier. For each origin, the ratio
 * of direct distance to network distance is averaged over neighbors within the radius. Optionally,
 * pairs whose detour is too large are drawn as lines or their destinations are selected. Finally,
 * statistics over all scores set up straightness as the active visualization, with a color
 * gradient.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using MELDETRA.Core;

namespace LANMEREN.Core.Commands.Solvers
{
    public class meldetraSolveStraightness : Command
    {
        private static meldetraSolveStraightness _instance;
        public meldetraSolveStraightness() => _instance = this;

        ///<summary>The only instance of the meldetraSolveStraightness command.</summary>
        public static meldetraSolveStraightness Instance => _instance;

        public override string EnglishName => "meldetraSolveStraightness";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }
            // The command refuses to run until the network has been built.
            if (NetworkAnalyst.net.IsNetworkDirty) { RhinoApp.WriteLine("Error: Build network before running centrality."); return Result.Success; }
            #region get origin and destination setting

            bool luse = true;
            // InSelection is true only while origins and destinations may be replaced, and it is
            // cleared once they are set.
            NetworkAnalyst.e.InSelection = true;
            doc.Objects.UnselectAll();
            // The replacement prompts run only when the graphics settings ask for confirmation. A
            // false return from either one ends the command.
            if (LANMEREN.Commands.Interfaces.meldetraGraphicsSettings.Confirmation)
            {
                if (!CommandHelper.ReplaceOrigins(doc, ref luse)) return Result.Success;
                if (!CommandHelper.ReplaceDestinations(doc, ref luse)) return Result.Success;
            }
            NetworkAnalyst.e.InSelection = false;
            // Results are hidden while the command runs. Every return after this point sets
            // IgnoreResults back to false and redraws.
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();

            #endregion get origin and destination setting
            #region Getting user settings
            //Getting settings
            Double lRadius = Settings.GetDouble(doc, "MELDETRA.SolveStraightness_radius_value", 600);
            // The defaults are a search multiplier of 25, a selection multiplier of 5 and a 45
            // degree turn threshold with a penalty of 1.
            Double lSearchMultiplier = Settings.GetDouble(doc, "MELDETRA.SolveStraightness_max_search_multiplier", 25);
            Double lSelectionMultiplier = Settings.GetDouble(doc, "MELDETRA.SolveStraightness_selection_range_multiplier", 5);
            Boolean lSelectOutOfReach = Settings.GetBool(doc, "MELDETRA.SolveStraightness_select_outofreach_destination", false);
            Boolean lDrawLines = Settings.GetBool(doc, "MELDETRA.SolveStraightness_draw_lines", false);
            Boolean lUseTurnPenalty = Settings.GetBool(doc, "MELDETRA.SolveStraightness_turnPenalty", false);
            Double lTunrThreshold = Settings.GetDouble(doc, "MELDETRA.SolveStraightness_turnAngleThreshold", 45);
            Double lTurnPenalty = Settings.GetDouble(doc, "MELDETRA.SolveStraightness_turnPenaltyValue", 1);

            #endregion Getting user settings
            #region User Input

            // The main prompt takes a number as the radius. Enter keeps the stored radius, which
            // is also shown as the default.
            GetNumber gRadius = new GetNumber();
            gRadius.AcceptNothing(true);
            gRadius.SetCommandPrompt("Search Radius(Direct)");
            gRadius.SetDefaultNumber(lRadius);

            // Both multiplier options have a lower limit of 1.
            OptionDouble selectionMultiplier = new OptionDouble(lSelectionMultiplier, true, 1.0);
            int iselectionMultiplier = gRadius.AddOptionDouble("SelectionMultiplier", ref selectionMultiplier);

            OptionToggle selectOutOfReach = new OptionToggle(lSelectOutOfReach, "Off", "On");
            int iselectOutOfReach = gRadius.AddOptionToggle("SelectDestinations", ref selectOutOfReach);

            OptionToggle drawLines = new OptionToggle(lDrawLines, "Off", "On");
            int idrawLines = gRadius.AddOptionToggle("DrawLines", ref drawLines);

            OptionDouble searchMultiplier = new OptionDouble(lSearchMultiplier, true, 1.0);
            int isearchMultiplier = gRadius.AddOptionDouble("SearchMultiplier", ref searchMultiplier);

            int itunrSettinsg = gRadius.AddOption("TurnSettings");

            // Stored values are clamped before the loop, so the search multiplier is at most 25
            // and the selection multiplier never exceeds it.
            if (lSearchMultiplier > 25) lSearchMultiplier = 25;
            if (lSelectionMultiplier > lSearchMultiplier) lSelectionMultiplier = lSearchMultiplier;

            // Option picks update local values and loop again. Only Enter, a number or Cancel
            // leaves the loop.
            for (; ; )
            {
                doc.Views.Redraw();

                GetResult res = gRadius.Get();
                if (res == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
                else if (res == GetResult.Nothing)
                {
                    //Default values
                    break;
                }
                else if (res == GetResult.Number)
                {
                    //Changing search radius
                    lRadius = gRadius.Number();
                    // A typed number replaces the radius and starts the calculation at once.
                    break;
                }
                else if (res == GetResult.Option)
                {
                    int lIndex = gRadius.OptionIndex();
                    if (isearchMultiplier == lIndex)
                    {
                        lSearchMultiplier = searchMultiplier.CurrentValue;
                        // For example, entering 40 here is reduced to 25 with a message.
                        if (lSearchMultiplier > 25)
                        {
                            lSearchMultiplier = 25;
                            RhinoApp.WriteLine("Network distance cant be longer than 25x direct distance");
                        }
                    }

                    // A selection multiplier above the search multiplier is lowered to match it.
                    // For example, 12 with a search multiplier of 10 becomes 10.
                    if (iselectionMultiplier == lIndex)
                    {
                        lSelectionMultiplier = selectionMultiplier.CurrentValue;
                        if (lSelectionMultiplier > lSearchMultiplier)
                        {
                            RhinoApp.WriteLine("Selection range multiplier can not be larger than search multiplier. Range multiplier is changed to match search range multiplier");
                            lSelectionMultiplier = lSearchMultiplier;
                        }
                    }
                    else if (iselectOutOfReach == lIndex)
                    {
                        lSelectOutOfReach = selectOutOfReach.CurrentValue;
                    }
                    else if (idrawLines == lIndex)
                    {
                        lDrawLines = drawLines.CurrentValue;
                    }
                    else if (lIndex == itunrSettinsg)
                    {
                        // TurnSettings opens a nested prompt. Escape, Enter or typed text there
                        // returns to the main prompt instead of ending the command.
                        GetString settings = new GetString();
                        settings.AcceptNothing(true);
                        settings.SetCommandPrompt("Settings");

                        OptionToggle mUsePenalty = new OptionToggle(lUseTurnPenalty, "Off", "On");
                        int iUsePenalty = settings.AddOptionToggle("Penalty", ref mUsePenalty);

                        OptionDouble mpenalty = new OptionDouble(lTurnPenalty, true, 0);
                        int ipenalty = settings.AddOptionDouble("PeanltyValue", ref mpenalty);

                        // The angle threshold option is limited to the range 0 to 90.
                        OptionDouble mangle = new OptionDouble(lTunrThreshold, 0, 90);
                        int iangle = settings.AddOptionDouble("AngleThreshold", ref mangle);

                        while (true)
                        {
                            doc.Views.Redraw();
                            GetResult resS = settings.Get();
                            if (resS == GetResult.Cancel)
                            {
                                //Return to options
                                break;
                            }
                            else if (resS == GetResult.String)
                            {
                                //Return to options
                                break;
                            }
                            else if (resS == GetResult.Nothing)
                            {
                                //Return to options
                                break;
                            }
                            else if (resS == GetResult.Option)
                            {
                                int lSIndex = settings.OptionIndex();
                                if (iUsePenalty == lSIndex) lUseTurnPenalty = mUsePenalty.CurrentValue;
                                if (ipenalty == lSIndex) lTurnPenalty = mpenalty.CurrentValue;
                                if (iangle == lSIndex) lTunrThreshold = mangle.CurrentValue;
                                // Any change to a turn option marks the adjacency as dirty.
                                NetworkAnalyst.net.IsAdjacencyDirty = true;
                            }
                        }
                    }
                }
            }

            // The clamps are applied again after input, because the search multiplier can be
            // lowered after the selection multiplier was set. For example, selection 10 followed
            // by search 8 ends as 8 and 8.
            if (lSearchMultiplier > 25) lSearchMultiplier = 25;
            if (lSelectionMultiplier > 25) lSelectionMultiplier = 25;
            if (lSelectionMultiplier > lSearchMultiplier) lSelectionMultiplier = lSearchMultiplier;
            //Setting values

            Settings.SetDouble(doc, "MELDETRA.SolveStraightness_radius_value", lRadius);
            // Settings are saved before the origin and destination checks, so they persist even
            // when those checks stop the run.
            Settings.SetDouble(doc, "MELDETRA.SolveStraightness_max_search_multiplier", lSearchMultiplier);
            Settings.SetDouble(doc, "MELDETRA.SolveStraightness_selection_range_multiplier", lSelectionMultiplier);
            Settings.SetBool(doc, "MELDETRA.SolveStraightness_select_outofreach_destination", lSelectOutOfReach);
            Settings.SetBool(doc, "MELDETRA.SolveStraightness_draw_lines", lDrawLines);
            Settings.SetBool(doc, "MELDETRA.SolveStraightness_turnPenalty", lUseTurnPenalty);
            Settings.SetDouble(doc, "MELDETRA.SolveStraightness_turnAngleThreshold", lTunrThreshold);
            Settings.SetDouble(doc, "MELDETRA.SolveStraightness_turnPenaltyValue", lTurnPenalty);

            #endregion User Input
            #region Checking Input

            // Both sets must be non-empty, or the command stops with a message after showing
            // results again.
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
            #endregion Checking Input
            #region Calculation

            //Making sets
            Statistics stats = new Statistics();
            List<Double> vals = new List<Double>();
            DateTime start, end;
            // The start time is used for the timing message after all origins are processed.
            start = DateTime.Now;
            //Make sure we have valid seaches
            double maxdirect = lRadius * lSearchMultiplier;

            // The first argument is radius × search multiplier. With the defaults this is 600 × 25
            // = 15000. The turn settings chosen above are passed along with it.
            NetworkAnalyst.net.BuildAdjacencyDev(maxdirect, true, false, lUseTurnPenalty, lTunrThreshold, lTurnPenalty);
            double searchDistance = lRadius * lSearchMultiplier, maxNetworkDistance = lRadius * lSearchMultiplier;
            HashSet<Guid> OutOfReach = new HashSet<Guid>();
            foreach (var o in NetworkAnalyst.net.Origins)
            {
                double ciX = 0;
                int G = 0;
                if (lDrawLines)
                {
                    // When lines are drawn, each origin gets its own group named after its GUID,
                    // even if none of its pairs ends up drawn.
                    G = doc.Groups.Add(o.ToString());
                }
                double avgLength_i = 0;
                int counted = 0;
                // Each neighbor entry maps a destination key to its network distance.
                foreach (var r in NetworkAnalyst.net.AccessPoints[o].Neighbors)
                {
                    double nd = r.Value;
                    Guid d = r.Key;
                    double directD = NetworkAnalyst.net.AccessPoints[o].Point.DistanceTo(NetworkAnalyst.net.AccessPoints[d].Point);
                    // Pairs with a zero distance are skipped, which avoids dividing by zero in
                    // both ratios below.
                    if (directD == 0 || nd == 0) continue;
                    // Only neighbors within the direct radius count. The wider search distance
                    // only limits the adjacency that was built.
                    if (directD > lRadius) continue;

                    // Straightness is direct distance divided by network distance. For example,
                    // 300 direct and 400 network gives 0.75. The reverse ratio gives 1.333, the
                    // detour factor tested against the selection multiplier.
                    avgLength_i = (directD / nd);
                    double avgLength_B = (nd / directD);
                    ciX += avgLength_i;
                    counted++;

                    // Only pairs whose detour factor exceeds the selection multiplier are selected
                    // or drawn. With the default of 5, a 300 unit direct pair qualifies only when
                    // its network distance exceeds 1500.
                    if (avgLength_B > lSelectionMultiplier)
                    {
                        if (lSelectOutOfReach)
                        {
                            // The set keeps each destination once, however many origins reach it
                            // with a large detour.
                            OutOfReach.Add(d);
                        }
                        if (lDrawLines)
                        {
                            // Each line runs straight from origin to destination. Its user strings
                            // record both GUIDs, both distances and the pair's straightness, and
                            // it is placed on the current layer.
                            Line l = new Line(NetworkAnalyst.net.AccessPoints[o].Point, NetworkAnalyst.net.AccessPoints[d].Point);
                            ObjectAttributes att = new ObjectAttributes();
                            att.SetUserString("OriginGUID", o.ToString());
                            att.SetUserString("DestinationGUID", d.ToString());
                            att.SetUserString("NetworkDistance", nd.ToString());
                            att.SetUserString("DirectDistance", directD.ToString());
                            att.SetUserString("Straightness", avgLength_i.ToString());
                            att.AddToGroup(G);
                            att.LayerIndex = doc.Layers.CurrentLayerIndex;
                            doc.Objects.AddLine(l, att);
                        }
                    }
                }
                #region Transform to weight
                // The sum is divided by the neighbors counted above, leaving out those skipped for
                // zero distance or being beyond the radius. With none the score is 0.
                if (counted > 0) NetworkAnalyst.net.AccessPoints[o].Straightness = (ciX / counted);
                else NetworkAnalyst.net.AccessPoints[o].Straightness = 0;
                // Every origin contributes one value, including the 0 given when it had no counted
                // neighbor.
                vals.Add(NetworkAnalyst.net.AccessPoints[o].Straightness);
                #endregion Transform to weight
            }
            // The collected destinations replace the current selection.
            if (lSelectOutOfReach)
            {
                doc.Objects.UnselectAll();
                doc.Objects.Select(OutOfReach);
            }
            end = DateTime.Now;
            TimeSpan calculationTime = end - start;
            // The timing is reported only when the run took over 500 ms.
            if (calculationTime.TotalMilliseconds > 500) RhinoApp.WriteLine("Centrality was calculated in {0:0.000} [s]", calculationTime.TotalSeconds);
            // Old straightness statistics are removed so a run with no values leaves no stale
            // entry.
            NetworkAnalyst.net.MELDETRAIndexStatistics.Remove((int)Network.MELDETRAIndices.Straightness);
            if (vals.Count > 0)
            {
                // Sorting makes the first and last elements the minimum and maximum.
                vals.Sort();
                stats = new Statistics();
                stats.Min = vals.First();
                stats.Max = vals.Last();
                stats.Average = vals.Average();
                // The standard deviation is computed around the average just found.
                stats.StandardDeviation = stats.buildSampleStandardDeviation(vals.ToArray(), stats.Average);
                NetworkAnalyst.net.MELDETRAIndexStatistics[(int)Network.MELDETRAIndices.Straightness] = stats;
                #region Make active layer
                // Straightness becomes the visualization index, and centrality is marked as
                // current.
                NetworkAnalyst.net.VisualizationIndex = (int)Network.MELDETRAIndices.Straightness;
                NetworkAnalyst.net.IsCentralityDirty = false;

                stats = NetworkAnalyst.net.MELDETRAIndexStatistics[NetworkAnalyst.net.VisualizationIndex];
                // The gradient spans the minimum to the maximum score, using the current color
                // scheme.
                NetworkAnalyst.net.VisualizationGradient = new Core.Utilities.Visualization.ColorGradient(NetworkAnalyst.net.VisualizationColorSchemeIndex, stats.Min, stats.Max);
                if (NetworkAnalyst.net.MELDETRAIndexStatistics.ContainsKey((int)Network.MELDETRAIndices.Straightness))
                {
                    LANMEREN.Commands.Interfaces.meldetraGraphicsSettings.UseLiveResults = true;
                    LANMEREN.Commands.Interfaces.meldetraGraphicsSettings.VizMode = 2;
                }
                #endregion Make active layer
            }
            #endregion Calculation
            #region Redraw and quit function
            // Results are shown again and the views redrawn before a straightness tick is
            // recorded.
            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
            License.Tick("Straightness");
            return Result.Success;
            #endregion Redraw and quit function
        }
    }
}
