/*
 * Implements a Rhino command that takes observer points from a pick or generates them along every
 * edge. It then prompts for search radius, detour ratio, weight and decay options, and computes a
 * distributed weight on the shared NetworkAnalyst.net network. The NetworkAnalyst.e display flags
 * are raised while picking and prompting, and the normal exits lower them again. Options are
 * loaded from document settings at the start and stored back once the prompt ends. The computation
 * clears old betweenness, then builds the distance map, adjacency, partial gravity, edge map and
 * valid edges before BuildDistributedWeight runs.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Collections;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.DocObjects.Tables;
using MELDETRA.Core;

namespace LANMEREN.Commands.Solvers
{

    /// <summary>
    /// The fixed Guid attribute gives the command a stable identity in Rhino.
    /// </summary>
    [System.Runtime.InteropServices.Guid("ac018dcb-e36a-4619-8d62-67f01a2cefd8")]
    public class meldetraDistribureWeights : Command
    {
        /// <summary>
        /// Holds the most recently constructed command object. The constructor assigns it and
        /// Instance returns it; it is null before any construction.
        /// </summary>
        private static meldetraDistribureWeights _instance;

        public meldetraDistribureWeights()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraDistribureWeights command.</summary>
        public static meldetraDistribureWeights Instance => _instance;

        /// <summary>
        /// The name typed at the Rhino command line to start the command, spelled exactly as given.
        /// </summary>
        public override string EnglishName => "meldetraDistribureWeights";



        /// <summary>
        /// Every exit returns Result.Success, including cancel, errors and missing inputs. The
        /// return value therefore cannot tell a completed run from an aborted one; the message
        /// printed on the command line is the only signal.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Without a license the command prints a message and stops before reading settings or
            // touching the network.
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }

            #region recalling settings             
            // Each setting is stored per document under its own key, and the third argument is
            // used when the key is absent. For example, a new document starts with a search radius
            // of 100 and a detour ratio of 1.
            double searchRadius = Settings.GetDouble(doc, "MELDETRA.DistribureWeights_SearchRadius", 100);
            double cutpoint_s = Settings.GetDouble(doc, "MELDETRA.DistribureWeights_DetourRatio", 1);
            double distance = Settings.GetDouble(doc, "MELDETRA.DistribureWeights_Distance", 10);
            string saveasname = Settings.GetString(doc, "MELDETRA.DistribureWeights_SaveAsName", "");
            bool save = Settings.GetBool(doc, "MELDETRA.DistribureWeights_SaveAs", false);
            double distInc2 = Settings.GetDouble(doc, "MELDETRA.DistribureWeights_Coefficient", 1);
            bool dontsave = Settings.GetBool(doc, "MELDETRA.DistribureWeights_CleanTouchedWeights", true);
            double beta = Settings.GetDouble(doc, "MELDETRA.DistribureWeights_beta", 0.001);
            double alpha = Settings.GetDouble(doc, "MELDETRA.DistribureWeights_alpha", 1);
            bool gravity = Settings.GetBool(doc, "MELDETRA.DistribureWeights_Gravity", false);
            double plateau = Settings.GetDouble(doc, "MELDETRA.DistribureWeights_plateau", 0);
            double intercept = Settings.GetDouble(doc, "MELDETRA.DistribureWeights_intercept", 1000);
            double midpoint = Settings.GetDouble(doc, "MELDETRA.DistribureWeights_midpoint", 300);
            double growth_rate = Settings.GetDouble(doc, "MELDETRA.DistribureWeights_growth_rate", 0.01);
            int decayIndex = Settings.GetInteger(doc, "MELDETRA.DistribureWeights_GravityMode_index", 0);
            // The stored mode index is checked against zero and the enum's Linear value, and
            // anything outside falls back to Exponential. A stale setting therefore cannot select
            // a mode the Mode list does not offer.
            if (decayIndex > (int)Network._betweeness_decay_mode.Linear) decayIndex = (int)Network._betweeness_decay_mode.Exponential;
            if (decayIndex < 0) decayIndex = (int)Network._betweeness_decay_mode.Exponential;

            bool nearest = Settings.GetBool(doc, "MELDETRA.DistribureWeights_only_nearest", false);


            // Both indices start at -1, and each check below only ever resets them to -1. They
            // therefore end at the position of "Count" in WeightNames, and the weight lists open
            // on that entry each run.
            int weightIndex = -1;
            int gravityWeightIndex = -1;
            string gravityWeightName = Settings.GetString(doc, "MELDETRA.DistribureWeights_origin_weight_name", "");
            string weightName = Settings.GetString(doc, "MELDETRA.DistribureWeights_destination_weight_name", "");
            if (gravityWeightName == "") weightIndex = -1;
            if (weightName == "") gravityWeightIndex = -1;
            if (!NetworkAnalyst.net.WeightNames.Contains(gravityWeightName)) weightIndex = -1;
            if (!NetworkAnalyst.net.WeightNames.Contains(weightName)) gravityWeightIndex = -1;


            if (weightIndex >= NetworkAnalyst.net.WeightNames.Count)
            {
                weightIndex = -1;
            }

            // IndexOf returns -1 when "Count" is not among the weight names, so this default
            // relies on the network having that entry.
            if (weightIndex == -1)
            {
                weightIndex = NetworkAnalyst.net.WeightNames.IndexOf("Count");
            }

            if (gravityWeightIndex >= NetworkAnalyst.net.WeightNames.Count)
            {
                gravityWeightIndex = -1;
            }


            if (gravityWeightIndex == -1)
            {
                gravityWeightIndex = NetworkAnalyst.net.WeightNames.IndexOf("Count");
            }

            #endregion

            #region Pre cheks
            // The message asks the user to build the network first; nothing in the network has
            // been changed at this point.
            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running Betweenness.");
                return Result.Success;
            }
            #endregion

            Result gr;
            bool touched = false;

            // Clearing the selection first means only points picked now are taken as observers;
            // InSelection stays raised until the pick ends.
            doc.Objects.UnselectAll();
            NetworkAnalyst.e.InSelection = true;

            // When confirmation is on, the user is asked in turn to replace origins and then
            // destinations. A false from either helper ends the command, and touched records
            // whether they changed anything.
            if (LANMEREN.Commands.Interfaces.meldetraGraphicsSettings.Confirmation)
            {
                if (!LANMEREN.Core.CommandHelper.ReplaceOrigins(doc, ref touched))
                    return Result.Success;
                else if (!LANMEREN.Core.CommandHelper.ReplaceDestinations(doc, ref touched))
                    return Result.Success;
            }

            // Preselection drawing is on only for the observer pick and is switched off right
            // after it, on cancel as well.
            NetworkAnalyst.e.DrawObserversPreselection = true;
            doc.Views.Redraw();

            #region select origins

            bool create_observers_by_distance = false;
            List<ObjRef> orr = new List<ObjRef>();
            // Only point objects can be picked, and an empty answer is accepted; it leaves the
            // current observers as they are.
            gr = RhinoGet.GetMultipleObjects("Select Observers or accept preselection", true, ObjectType.Point, out ObjRef[] or);

            if (gr == Result.Cancel)
            {
                NetworkAnalyst.e.DrawObserversPreselection = false;
                NetworkAnalyst.e.InSelection = false;
                doc.Views.Redraw();
                return Result.Success;
            }

            // Picked points replace all current observers: the existing set is removed first, then
            // the picks are added as access points.
            if (gr == Result.Success)
            {
                if (or != null)
                {
                    NetworkAnalyst.net.RemoveObserver(NetworkAnalyst.net.Observers, true);
                    NetworkAnalyst.net.AddAccessPoints(doc, or, true, true, Interfaces.meldetraAddNDestinations.UserEdgeState, false, false, false, false, true);
                    touched = true;
                    doc.Objects.UnselectAll();
                }
                else
                {
                    // Points are generated only when the pick succeeds without references and the
                    // network has no observers at all.
                    if (NetworkAnalyst.net.Observers.Count == 0)
                    {
                        // The spacing entered here is written to settings immediately, so it
                        // persists even if a later step stops the command.
                        Rhino.Commands.Result ir = RhinoGet.GetNumber("Distance between points", false, ref distance);
                        Settings.SetDouble(doc, "MELDETRA.DistribureWeights_Distance", distance);

                        List<ObjRef> edgeRefs = new List<ObjRef>();
                        // Every edge of the network, keyed by its object id, goes to
                        // PopulatePoints, so points are laid along the whole network.
                        foreach (KeyValuePair<Guid, NetworkEdge> edge in NetworkAnalyst.net.Edges)
                            edgeRefs.Add(new ObjRef(edge.Key));

                        if (!LANMEREN.Core.Utilities.Geometry.PopulatePoints(edgeRefs.ToArray(), distance, doc, out List<Guid> ip, int.MaxValue, true, true))
                        {
                            // On failure, the selection and result flags are lowered and the view
                            // redrawn before returning.
                            RhinoApp.WriteLine("@meldetraDistributeWeight: Error on populating points on edge"); NetworkAnalyst.e.InSelection = false; NetworkAnalyst.e.IgnoreResults = false; doc.Views.Redraw(); return Result.Success;
                        }
                        // orr keeps the generated point ids so that, after the computation, those
                        // that received no result weight can be deleted again.
                        foreach (Guid i in ip)
                            orr.Add(new ObjRef(i));

                        NetworkAnalyst.net.AddAccessPoints(doc, orr.ToArray(), true, true, false, false, false, false, false, true);
                        touched = true;
                        doc.Objects.UnselectAll();
                        // Marks these observers as made by the command, which enables the cleanup
                        // near the end.
                        create_observers_by_distance = true;
                    }
                }
            }
            #endregion

            NetworkAnalyst.e.DrawObserversPreselection = false;
            NetworkAnalyst.e.InSelection = false;
            // IgnoreResults stays true through the option prompt and the computation, and every
            // later exit resets it.
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();

            GetNumber gn = new GetNumber();
            gn.AcceptNothing(true);
            gn.SetCommandPrompt("Search Radius");
            gn.SetDefaultNumber(searchRadius);

            // The detour ratio option has a lower limit of 1; the upper limit of 2 is enforced
            // when the option is changed.
            OptionDouble opsearchRadius = new OptionDouble(cutpoint_s, true, 1);
            int opIndex = gn.AddOptionDouble("DetourRatio", ref opsearchRadius);

            string[] wts = NetworkAnalyst.net.WeightNames.ToArray();
            // Both lists show every weight name. The OriginsWeights choice goes into weightIndex
            // and the DesintationWeights choice into gravityWeightIndex.
            int opGravityWeightName = gn.AddOptionList("OriginsWeights", wts, weightIndex);
            int opWeightName = gn.AddOptionList("DesintationWeights", wts, gravityWeightIndex);

            // The Alpha option edits alpha even though its object is named opBeta; beta itself is
            // only edited under DecayOptions.
            OptionDouble opBeta = new OptionDouble(alpha);
            int op_Beta = gn.AddOptionDouble("Alpha", ref opBeta);
            OptionDouble opStart = new OptionDouble(plateau);
            int opPlateau = gn.AddOptionDouble("Plateau", ref opStart);
            int opDecayMode = gn.AddOption("DecayMode");
            int opDecayOption = gn.AddOption("DecayOptions");
            OptionToggle opNearest = new OptionToggle(nearest, "Off", "On");
            int opcNearest = gn.AddOptionToggle("Nearest", ref opNearest);

            int opsaveas = gn.AddOption("SaveOptions");
            // Coefficient has a lower limit of 0.
            OptionDouble opdistInc = new OptionDouble(distInc2, true, 0);
            int opdistInc2 = gn.AddOptionDouble("Coefficient", ref opdistInc);
            // The CleanTouchedWeights toggle fills dontsave, which is passed on to
            // BuildDistributedWeight.
            OptionToggle dontsaveVal = new OptionToggle(dontsave, "False", "True");
            int opSkipTouched = gn.AddOptionToggle("CleanTouchedWeights", ref dontsaveVal);

            // The SaveOptions sub-prompt reads a result name and a Use toggle. The name takes
            // effect only if Use is on when the main prompt ends.
            GetString gs = new GetString();
            gs.AcceptNothing(true);
            gs.AcceptString(true);
            gs.SetCommandPrompt("Weight name");
            OptionToggle saveVal = new OptionToggle(save, "False", "True");
            int opWeightNameVal = gs.AddOptionToggle("Use", ref saveVal);

            // Loops until the user enters a radius or presses Enter; each option click updates its
            // local value and shows the prompt again. Cancel leaves without saving any setting,
            // but observers added above stay in the network.
            while (true)
            {
                GetResult rr = gn.Get();
                if (rr == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }

                if (gn.Result() == GetResult.Number)
                {
                    double searchRadiusT = gn.Number();
                    searchRadius = searchRadiusT;
                    break;
                }

                // An empty answer keeps the search radius loaded from settings.
                if (gn.Result() == GetResult.Nothing)
                {
                    break;
                }

                if (gn.Result() == GetResult.Option)
                {
                    int opIndexR = gn.OptionIndex();
                    if (opIndexR == opGravityWeightName)
                    {
                        // CurrentListOptionIndex is a position in wts, which has the same order as
                        // WeightNames, so it later indexes WeightNames directly.
                        weightIndex = gn.Option().CurrentListOptionIndex;
                        continue;
                    }

                    if (opIndexR == opWeightName)
                    {
                        gravityWeightIndex = gn.Option().CurrentListOptionIndex;
                        continue;
                    }

                    if (opIndexR == opIndex)
                    {
                        // Values above 2 are clamped. For example, entering 2.5 prints a note and
                        // leaves 2 in both the variable and the option.
                        cutpoint_s = opsearchRadius.CurrentValue;
                        if (cutpoint_s > 2)
                        {
                            RhinoApp.WriteLine("Detour ratio can not exceed 2.");
                            cutpoint_s = 2;
                            opsearchRadius.CurrentValue = 2;
                        }
                    }


                    if (opIndexR == opSkipTouched)
                    {
                        dontsave = dontsaveVal.CurrentValue;
                        continue;
                    }
                    else if (opIndexR == opsaveas)
                    {
                        while (true)
                        {
                            GetResult rs = gs.Get();
                            if (rs == GetResult.Cancel) break;
                            if (rs == GetResult.Option)
                            {
                                if (gs.OptionIndex() == opWeightNameVal)
                                {
                                    save = saveVal.CurrentValue;
                                    continue;
                                }
                            }
                            if (rs == GetResult.String)
                            {
                                // Spaces become underscores so the name is a single token; for
                                // example, "walk share" becomes "walk_share".
                                saveasname = gs.StringResult().ToString().Replace(" ", "_");
                                break;
                            }

                            if (rs == GetResult.Nothing)
                            {
                                break;
                            }
                        }
                    }
                    else if (opIndexR == opdistInc2)
                    {
                        distInc2 = opdistInc.CurrentValue;
                    }
                    else if (opIndexR == op_Beta)
                    {
                        alpha = opBeta.CurrentValue;
                    }
                    else if (opIndexR == opPlateau)
                    {
                        plateau = opStart.CurrentValue;
                    }
                    else if (opIndexR == opcNearest)
                    {
                        nearest = opNearest.CurrentValue;
                    }
                    else if (opIndexR == opDecayMode)
                    {
                        // The Mode sub-prompt redraws and loops until Cancel, Enter or typed text.
                        // decayIndex is this list's position and is compared with
                        // Network._betweeness_decay_mode values, so the list order has to match
                        // the enum.
                        GetString gs2 = new GetString();
                        gs2.AcceptNothing(true);
                        gs2.SetCommandPrompt("Mode");
                        int opGravityModeVal = gs2.AddOptionList("Mode", new string[] { "Exponential", "Logistic", "Linear" }, decayIndex);
                        while (true)
                        {
                            doc.Views.Redraw();
                            Rhino.Input.GetResult result = gs2.Get();
                            if (result == GetResult.Cancel) break;
                            if (result == GetResult.Nothing) break;
                            if (result == GetResult.String) break;
                            if (result == GetResult.Option)
                            {
                                int curOption = gs2.OptionIndex();
                                if (opGravityModeVal == curOption)
                                {
                                    decayIndex = gs2.Option().CurrentListOptionIndex;
                                    // The chosen mode is saved at once, so it persists even if the
                                    // main prompt is cancelled afterwards.
                                    Settings.SetInteger(doc, "MELDETRA.DistribureWeights_GravityMode_index", decayIndex);
                                }
                            }
                        }
                    }
                    else if (opIndexR == opDecayOption)
                    {
                        // Only the parameter of the current decay mode is offered: Beta for
                        // Exponential, Midpoint for Logistic and Intercept for Linear. The value
                        // stays in a local until the main prompt ends and is then saved with the
                        // rest.
                        GetString gs2 = new GetString();
                        gs2.AcceptNothing(true);
                        gs2.SetCommandPrompt("Options");
                        if (decayIndex == (int)Network._betweeness_decay_mode.Exponential)
                        {
                            OptionDouble opCutPoint = new OptionDouble(beta);
                            int opCutPointInt = gs2.AddOptionDouble("Beta", ref opCutPoint);
                            while (true)
                            {
                                doc.Views.Redraw();
                                Rhino.Input.GetResult result = gs2.Get();
                                if (result == GetResult.Cancel) break;
                                if (result == GetResult.Nothing) break;
                                if (result == GetResult.String) break;
                                if (result == GetResult.Option)
                                {
                                    int curOption = gs2.OptionIndex();
                                    if (curOption == opCutPointInt)
                                        beta = opCutPoint.CurrentValue;
                                    else
                                    {
                                    }
                                }
                                else
                                {
                                }
                            }
                        }
                        if (decayIndex == (int)Network._betweeness_decay_mode.Logistic)
                        {
                            OptionDouble opCutPoint = new OptionDouble(midpoint);
                            int opCutPointInt = gs2.AddOptionDouble("Midpoint", ref opCutPoint);
                            while (true)
                            {
                                doc.Views.Redraw();
                                Rhino.Input.GetResult result = gs2.Get();
                                if (result == GetResult.Cancel) break;
                                if (result == GetResult.Nothing) break;
                                if (result == GetResult.String) break;
                                if (result == GetResult.Option)
                                {
                                    int curOption = gs2.OptionIndex();
                                    if (curOption == opCutPointInt)
                                        midpoint = opCutPoint.CurrentValue;
                                    else
                                    {
                                    }
                                }
                                else
                                {
                                }
                            }
                        }
                        if (decayIndex == (int)Network._betweeness_decay_mode.Linear)
                        {
                            OptionDouble opCutPoint = new OptionDouble(intercept);
                            int opCutPointInt = gs2.AddOptionDouble("Intercept", ref opCutPoint);
                            while (true)
                            {
                                doc.Views.Redraw();
                                Rhino.Input.GetResult result = gs2.Get();
                                if (result == GetResult.Cancel) break;
                                if (result == GetResult.Nothing) break;
                                if (result == GetResult.String) break;
                                if (result == GetResult.Option)
                                {
                                    int curOption = gs2.OptionIndex();
                                    if (curOption == opCutPointInt)
                                        intercept = opCutPoint.CurrentValue;
                                    else
                                    {
                                    }
                                }
                                else
                                {
                                }
                            }
                        }
                    }
                }
            }
            // With Use off, the name is cleared, so the stored setting is empty and the result
            // name falls back to the default below.
            if (!save) saveasname = "";

            // Settings are written before the origin and destination checks, so the choices
            // persist even if those checks stop the command.
            Settings.SetDouble(doc, "MELDETRA.DistribureWeights_SearchRadius", searchRadius);
            Settings.SetDouble(doc, "MELDETRA.DistribureWeights_DetourRatio", cutpoint_s);
            Settings.SetDouble(doc, "MELDETRA.DistribureWeights_Distance", distance);
            Settings.SetString(doc, "MELDETRA.DistribureWeights_SaveAsName", saveasname);
            Settings.SetBool(doc, "MELDETRA.DistribureWeights_SaveAs", save);
            Settings.SetDouble(doc, "MELDETRA.DistribureWeights_Coefficient", distInc2);
            Settings.SetBool(doc, "MELDETRA.DistribureWeights_CleanTouchedWeights", dontsave);
            Settings.SetDouble(doc, "MELDETRA.DistribureWeights_beta", beta);
            Settings.SetDouble(doc, "MELDETRA.DistribureWeights_alpha", alpha);
            // gravity and growth_rate have no prompt here and are stored exactly as read.
            Settings.SetBool(doc, "MELDETRA.DistribureWeights_Gravity", gravity);
            Settings.SetDouble(doc, "MELDETRA.DistribureWeights_plateau", plateau);
            Settings.SetDouble(doc, "MELDETRA.DistribureWeights_intercept", intercept);
            Settings.SetDouble(doc, "MELDETRA.DistribureWeights_midpoint", midpoint);
            Settings.SetDouble(doc, "MELDETRA.DistribureWeights_growth_rate", growth_rate);
            Settings.SetInteger(doc, "MELDETRA.DistribureWeights_GravityMode_index", decayIndex);
            Settings.SetBool(doc, "MELDETRA.DistribureWeights_only_nearest", nearest);
            // The weight names are written back as they were read; the list choices made at the
            // prompt are not stored under these keys.
            Settings.SetString(doc, "MELDETRA.DistribureWeights_origin_weight_name", gravityWeightName);
            Settings.SetString(doc, "MELDETRA.DistribureWeights_destination_weight_name", weightName);

            Settings.SetString(doc, "MELDETRA.DistribureWeights_origin_weight_name", gravityWeightName);
            Settings.SetString(doc, "MELDETRA.DistribureWeights_destination_weight_name", weightName);

            #region Pre cheks
            // Origins and destinations must both exist. If either is missing, the run stops with
            // IgnoreResults lowered.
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

            // Redundancy and betweenness from earlier runs are cleared on every access point, and
            // betweenness on every edge, so the new computation starts from cleared values.
            foreach (AccessPoint accessPoint in
                NetworkAnalyst.net.AccessPoints.Values)
            {
                accessPoint.CleanRedundancy();
                accessPoint.CleanBetweenness();
            }
            foreach (NetworkEdge edge in NetworkAnalyst.net.Edges.Values)
                edge.CleanBetweenness();

            // centralityAttributeName comes from the OriginsWeights choice and
            // gravityWeightAttribute2 from the DesintationWeights choice.
            string centralityAttributeName = NetworkAnalyst.net.WeightNames[weightIndex];
            string gravityWeightAttribute2 = NetworkAnalyst.net.WeightNames[gravityWeightIndex];

            Dictionary<Tuple<Guid, Guid>, HashSet<Guid>> endpoints = new Dictionary<Tuple<Guid, Guid>, HashSet<Guid>>();
            // These builds run in this order on the shared network. Adjacency uses the search
            // radius times the detour ratio; for example, 100 times 1.5 gives 150.
            NetworkAnalyst.net.BuildNodeLocalDistanceMap(true);
            NetworkAnalyst.net.BuildAdjacencyDev(searchRadius * cutpoint_s, true);

            // With "Count", the gravity build gets its attribute flag off and an empty name. Any
            // other choice passes the attribute name with the flag on.
            if (gravityWeightAttribute2 == "Count")
                NetworkAnalyst.net.BuildPartialGravityDev(NetworkAnalyst.net.Origins, searchRadius, beta, alpha, false, "", nearest, plateau, intercept, midpoint, decayIndex); 
            else
                NetworkAnalyst.net.BuildPartialGravityDev(NetworkAnalyst.net.Origins, searchRadius, beta, alpha, true, gravityWeightAttribute2, nearest, plateau, intercept, midpoint, decayIndex);

            bool weightDef = centralityAttributeName != "Count";

            Dictionary<Tuple<Guid, Guid>, Dictionary<Guid, double>> validEdges = new Dictionary<Tuple<Guid, Guid>, Dictionary<Guid, double>>();
            // validEdges is filled by BuildEdgeMap and then passed by reference to
            // CollectValidEdges with the same detour ratio.
            NetworkAnalyst.net.BuildEdgeMap(ref validEdges, cutpoint_s, false, 45, 10);
            NetworkAnalyst.net.CollectValidEdges(ref validEdges, cutpoint_s, false);

            // The flag is true when the chosen weight is not "Count"; the clean-touched toggle,
            // save name and coefficient are passed straight through.
            NetworkAnalyst.net.BuildDistributedWeight(doc, NetworkAnalyst.net.WeightNames[weightIndex], (weightIndex != NetworkAnalyst.net.WeightNames.IndexOf("Count")), dontsave, saveasname, distInc2);

            // ss is the name the result is looked up under. It is the chosen weight name, or
            // "Count_Fraction" for Count, or the save name when one is set; for example, Count
            // with save name "jobs" gives "jobs".
            string ss = NetworkAnalyst.net.WeightNames[weightIndex];
            if (weightIndex == NetworkAnalyst.net.WeightNames.IndexOf("Count")) ss = "Count_Fraction";
            if (saveasname.Trim() != "") ss = saveasname.ToString();

            // Generated observers that hold no value under ss are removed from the network and
            // deleted from the document, so only points carrying a result remain.
            if (create_observers_by_distance)
            {
                HashSet<Guid> dd = new HashSet<Guid>();
                foreach (ObjRef oo in orr)
                {
                    if (!NetworkAnalyst.net.AccessPoints[oo.ObjectId].HasWeight(ss))
                    {
                        dd.Add(oo.ObjectId);
                    }
                }
                NetworkAnalyst.net.RemoveObserver(dd, true);
                doc.Objects.Delete(dd, true);
            }

            // Registers ss on the observers when it is not yet a known weight name.
            if (!NetworkAnalyst.net.WeightNames.Contains(ss))
            {
                NetworkAnalyst.net.UpdateWeight(doc, NetworkAnalyst.net.Observers, ss);
            }
            // Redundancy was cleared above, so the network is flagged as having stale redundancy.
            NetworkAnalyst.net.IsRedundancyDirty = true;
            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
            // License.Tick with "Distribute" is reached only after a complete run.
            License.Tick("Distribute");
            return Result.Success;
        }


    }
}
