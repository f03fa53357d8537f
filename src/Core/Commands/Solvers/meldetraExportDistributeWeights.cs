/*
 * Exports a distributed weight for each sampled point to a tab-separated text file. RunCommand
 * checks the license and that the network is built, and lets the user replace origins and
 * destinations. It then takes observer points from a selection, which replaces existing observers,
 * or samples points along the network edges when there are no observers. Search mode, detour
 * ratio, weight, origin attribute and coefficient are prompted and saved in document settings.
 * After a file is chosen, old results are cleared, distance, gradient and redundancy data are
 * rebuilt in that order, and one row is written per returned point.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Eto.Forms;
using Newtonsoft.Json;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using static Rhino.Commands.Command;
using System.Text;
using System.IO;

namespace LANMEREN.Core.Commands.Solvers
{
    /// <summary>
    /// Rhino command named meldetraExportDistributeWeights; all of its work happens in RunCommand
    /// against the shared NetworkAnalyst.net network and the NetworkAnalyst.e display flags.
    /// </summary>
    public class meldetraExportDistributeWeights : Rhino.Commands.Command
    {
        /// <summary>
        /// Holds the last constructed command object, which the static Instance property returns.
        /// </summary>
        static meldetraExportDistributeWeights _instance;
        public meldetraExportDistributeWeights()
        {
            // Rhino constructs the command when it loads it, so Instance is only non-null after
            // that construction.
            _instance = this;
        }

        ///<summary>The only instance of the MyCommand command.</summary>
        public static meldetraExportDistributeWeights Instance
        {
            get { return _instance; }
        }

        /// <summary>
        /// The name the user types to run the command.
        /// </summary>
        public override string EnglishName => "meldetraExportDistributeWeights";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // An expired license prints a message and returns Success rather than Failure, so the
            // run ends without an error state.
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }


            int iSearch = 0;
            double dRadius = 100;
            double dDetour = 1;
            double dDistance = 10;
            double dCoefficient = 1;
            string sWeight = "Count";
            string sAttribute = "";
            // Each setting is read per document under its own key, and the literal above is used
            // when the key has not been stored yet.
            iSearch = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.ExportDistributeWeights_SearchMode", iSearch);
            dRadius = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.ExportDistributeWeights_SearchRadius", dRadius);
            dDetour = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.ExportDistributeWeights_DetourRatio", dDetour);
            dDistance = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.ExportDistributeWeights_Distance", dDistance);
            dCoefficient = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.ExportDistributeWeights_Coefficient", dCoefficient);
            sWeight = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ExportDistributeWeights_WeightName", sWeight);
            sAttribute = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ExportDistributeWeights_OriginAttribute", sAttribute);
            // IndexOf returns -1 for a name that is no longer in the list, and Math.Max clamps
            // that to 0. For example, a saved weight that is missing from WeightNames falls back
            // to the first weight.
            int iWeight = Math.Max(0, NetworkAnalyst.net.WeightNames.IndexOf(sWeight));
            int iAttribute = Math.Max(0, NetworkAnalyst.net.AllNames.IndexOf(sAttribute));

            // Every later step reads nodes, edges and access points of the built network, so a
            // dirty network stops the command before any prompt.
            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running Betweenness.");
                return Result.Success;
            }

            Result rc;
            // Passed by reference to the origin and destination helpers, and set to true here
            // whenever access points are added.
            bool builtIn = false;
            doc.Objects.UnselectAll();
            // Keeps the display in selection mode while origins, destinations and observers are
            // picked; it is switched off again before the parameter prompt.
            NetworkAnalyst.e.InSelection = true;

            // Get Origins
            if (!CommandHelper.ReplaceOrigins(doc, ref builtIn)) return Result.Success;

            // Get Destines
            if (!CommandHelper.ReplaceDestinations(doc, ref builtIn)) return Result.Success;

            // Turns on the observer preview so existing observers are visible while the user
            // decides whether to accept them.
            NetworkAnalyst.e.DrawObserversPreselection = true;
            doc.Views.Redraw();
            ObjRef[] objResults2;
            var objs = new List<ObjRef>();

            // Only point objects can be picked, and pressing Enter with nothing picked is allowed
            // and yields Success with a null array.
            rc = RhinoGet.GetMultipleObjects("Select Observers or accept preselection", true, ObjectType.Point, out objResults2);
            // Cancelling here turns off the preview and selection flags and ends the run quietly
            // with Success.
            if (rc == Result.Cancel)
            {
                NetworkAnalyst.e.DrawObserversPreselection = false;
                NetworkAnalyst.e.InSelection = false;
                doc.Views.Redraw();
                return Result.Success;
            }

            if (rc == Result.Success)
            {
                // No points were picked, so existing observers are kept; new points are generated
                // only when there are none.
                if (objResults2 is null)
                {
                    if (NetworkAnalyst.net.Observers.Count == 0)
                    {
                        // The spacing is updated through the ref argument; the returned result is
                        // not checked, so cancelling this prompt keeps the previous spacing.
                        var getRc = RhinoGet.GetNumber("Distance between points", false, ref dDistance);

                        MELDETRA.Core.Settings.SetDouble(doc, "meldetraDistribureWeights.Distance", dDistance);
                        var sortedNetworkItems = new List<Guid>();
                        var selection = new List<ObjRef>();
                        foreach (var item in NetworkAnalyst.net.Edges)
                            selection.Add(new ObjRef(item.Key));
                        // Passes every edge and the spacing to PopulatePoints; on success the ids
                        // of the generated points come back in sortedNetworkItems.
                        if (!LANMEREN.Core.Utilities.Geometry.PopulatePoints(selection.ToArray(), dDistance, doc, out sortedNetworkItems, int.MaxValue, true, true))
                        {
                            RhinoApp.WriteLine($"@meldetraDistributeWeight: Error on populating points on edge");
                            NetworkAnalyst.e.InSelection = false;
                            NetworkAnalyst.e.IgnoreResults = false;
                            doc.Views.Redraw();
                            return Result.Success;
                        }
                        foreach (var item in sortedNetworkItems)
                            objs.Add(new ObjRef(item));
                        // The generated points are added to the network as access points, with no
                        // distance limit.
                        NetworkAnalyst.net.AddAccessPoints(doc, objs.ToArray(), true, true, false, false, false, false, false, true, double.PositiveInfinity, 0);
                        builtIn = true;
                        doc.Objects.UnselectAll();
                    }
                }
                else
                {
                    // Removes all current observers first, so the picked points replace them
                    // instead of being added to them.
                    NetworkAnalyst.net.RemoveObserver(NetworkAnalyst.net.Observers, true);

                    // The edge state option comes from the add-destinations command, so both
                    // commands snap points to edges the same way.
                    NetworkAnalyst.net.AddAccessPoints(doc, objResults2, true, true, LANMEREN.Commands.Interfaces.meldetraAddNDestinations.UserEdgeState, false, false, false, false, true, double.PositiveInfinity, 0);
                    builtIn = true;
                    doc.Objects.UnselectAll();

                }
            }

            NetworkAnalyst.e.DrawObserversPreselection = false;
            NetworkAnalyst.e.InSelection = false;
            // Hides result drawing while results are recomputed; each return from here on sets it
            // back to false.
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();

            // Ask Parameters
            var gs = new GetString();
            gs.AcceptNothing(true);
            gs.AcceptString(true);
            gs.SetCommandPrompt($"Distribute weight");
            // The list index is what iSearch stores: 0 is Nearest, 1 is Radius and 2 is All.
            // Later, 0 selects nearest search and only 1 applies dRadius.
            var iSearchOption = gs.AddOptionList("Search", new List<string> { "Nearest", "Radius", "All" }, iSearch);
            // The lower limit of 1 keeps the detour ratio at least 1, and the loop below caps it
            // at 2, so the ratio stays between 1 and 2.
            var dDetourOption = new OptionDouble(dDetour, true, 1);
            var detourIndex = gs.AddOptionDouble("DetourRatio", ref dDetourOption);
            var weightArray = NetworkAnalyst.net.WeightNames.ToArray();
            var iWeightOption = gs.AddOptionList("Weight", weightArray, iWeight);
            var iAttributeArray = NetworkAnalyst.net.AllNames.ToArray();
            var iAttributeOption = gs.AddOptionList("OriginID", iAttributeArray, iAttribute);
            // The coefficient may be any value from 0 upward.
            var dCoefficientOption = new OptionDouble(dCoefficient, true, 0);
            var coefficientIndex = gs.AddOptionDouble("Coefficient", ref dCoefficientOption);
            // This second prompt is set up but never shown in this method.
            var getWeightName = new GetString();
            getWeightName.AcceptNothing(true);
            getWeightName.AcceptString(true);
            getWeightName.SetCommandPrompt("Weight name");

            while (true)
            {
                // Enter or typed text ends the loop and accepts the current values; the typed text
                // itself is ignored.
                var gsRC = gs.Get();
                if (gsRC == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
                if (gsRC == GetResult.Nothing) break;
                if (gsRC == GetResult.String)
                {
                    break;
                }
                if (gsRC == GetResult.Option)
                {
                    var opIndex = gs.OptionIndex();
                    if (opIndex == iSearchOption)
                    {
                        iSearch = gs.Option().CurrentListOptionIndex;
                        // Only Radius mode asks for a radius. The value is written into dRadius
                        // through the ref argument, and the prompt result is not checked.
                        if (iSearch == 1)
                        {
                            var getSearch = RhinoGet.GetNumber("Search radius", false, ref dRadius);
                            continue;
                        }
                        continue;
                    }
                    // List picks fall through the remaining checks to the continue at the end of
                    // the option branch.
                    if (opIndex == iWeightOption) iWeight = gs.Option().CurrentListOptionIndex;
                    if (opIndex == iAttributeOption) iAttribute = gs.Option().CurrentListOptionIndex;
                    if (opIndex == detourIndex)
                    {
                        dDetour = dDetourOption.CurrentValue;
                        // Values above 2 are reset to 2 both in the local variable and in the
                        // option, so the prompt shows the clamped value on the next loop.
                        if (dDetour > 2)
                        {
                            RhinoApp.WriteLine($"Detour ratio can not exceed 2.");
                            dDetour = 2;
                            dDetourOption.CurrentValue = 2;

                        }
                    }
                    if (opIndex == coefficientIndex)
                    {
                        dCoefficient = dCoefficientOption.CurrentValue;
                        continue;
                    }


                    continue;
                }
            }


            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.ExportDistributeWeights_SearchMode", iSearch);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.ExportDistributeWeights_SearchRadius", dRadius);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.ExportDistributeWeights_DetourRatio", dDetour);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.ExportDistributeWeights_Distance", dDistance);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.ExportDistributeWeights_Coefficient", dCoefficient);
            // Indices are turned back into names here because the settings store names, which
            // survive reordering of the lists.
            sWeight = NetworkAnalyst.net.WeightNames[iWeight];
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.ExportDistributeWeights_WeightName", sWeight);
            sAttribute = NetworkAnalyst.net.AllNames[iAttribute];
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.ExportDistributeWeights_OriginAttribute", sAttribute);

            // The directory used last time is stored per document, and the current working
            // directory is used when there is none.
            var rootPath = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.ExportDistributeWeights_root_path", System.IO.Directory.GetCurrentDirectory());
            string path = "";
            var window = RhinoEtoApp.MainWindow;
            var saveFileDialog1 = new Eto.Forms.SaveFileDialog();
            saveFileDialog1.Filters.Add(new FileFilter("Text Files", ".txt"));

            // Only set initial directory and filename if rootPath is set
            if (rootPath.Length > 0 && Directory.Exists(rootPath))
            {
                // The dialog is only pre-filled when the stored path is an existing directory.
                saveFileDialog1.FileName = rootPath;
            }

            // Show the save file dialog
            if (saveFileDialog1.ShowDialog(window) == DialogResult.Ok)
            {
                path = saveFileDialog1.FileName;
            }
            else
            {
                // path is still empty at this point, so File.Exists returns false and closing the
                // dialog ends the command with Cancel.
                if (!File.Exists(path))
                {
                    // Handle case where file doesn't exist
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Cancel;
                }
            }
            // Remembers the folder of the chosen file for the next export.
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.ExportDistributeWeights_root_path", System.IO.Path.GetDirectoryName(path));

            // Origins and destinations are checked after the dialog because the distribution needs
            // both sets.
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
            // Clears maps, redundancy and betweenness left by earlier runs, so the new run starts
            // from empty values.
            foreach (var item in NetworkAnalyst.net.Nodes.Values)
                item.CleanMap();
            foreach (var item in NetworkAnalyst.net.AccessPoints.Values)
            {
                item.CleanRedundancy();
                item.CleanBetweenness();
            }
            foreach (var item in NetworkAnalyst.net.Edges.Values)
            {
                item.CleanBetweenness();
            }
            // Filled by BuildNodeDistanceMap, read by BuildRedundancyIndex, and released right
            // after; its keys pair two GUIDs and its values are sets of GUIDs.
            var redundancyMaps = new Dictionary<Tuple<Guid, Guid>, HashSet<Guid>>();
            NetworkAnalyst.net.BuildAccessAdjacency(1000, 7);
            var dMax = Double.PositiveInfinity;
            if (iSearch == 1) dMax = dRadius;
            // The second argument is true only in Nearest mode. dMax stays infinite unless Radius
            // mode was chosen, for example mode 1 with radius 100 limits the search to 100.
            NetworkAnalyst.net.BuildNodeDistanceMap(ref redundancyMaps, iSearch == 0, dDetour, dMax, doc);
            // The route search prunes on the origins' and destinations' gradients, which the
            // adjacency above leaves empty; they start from the local maps built just above.
            var gradient_nodes = new Dictionary<int, SimpleNode>();
            // Like gradient_nodes, this set is shared by all calls in the loop below, so it
            // gathers the gradients of all origins and destinations together.
            var gradient_edges = new HashSet<Guid>();
            foreach (var id in NetworkAnalyst.net.Origins.Concat(NetworkAnalyst.net.Destinations))
                NetworkAnalyst.net.BuildAccessGradient_NG(id, ref gradient_nodes, ref gradient_edges);
            // Uses redundancyMaps from the distance-map step, so the order of these calls must
            // stay as it is.
            NetworkAnalyst.net.BuildRedundancyIndex(ref redundancyMaps, dDetour, false, doc, true);
            redundancyMaps = null;

            var resultMap = new Dictionary<Guid, List<Tuple<Point3d, double>>>();
            // Fills resultMap with, for each origin GUID, a list of points and the value assigned
            // to each point, using the chosen weight and coefficient.
            NetworkAnalyst.net.DistributedWeight_ByOrigin(sWeight, ref resultMap, true, dCoefficient);
            var sb = new StringBuilder();
            string header = $"O_GUID\tO_ID\tX\tY\tVal";
            sb.AppendLine(header);
            foreach (var pair in resultMap)
            {
                // The origin id is read from the chosen attribute, with an empty string as the
                // fallback.
                string originID = NetworkAnalyst.net.AccessPoints[pair.Key].Key(sAttribute, "");
                foreach (var item in pair.Value)
                {
                    // Each point becomes one tab-separated row with only X and Y. For example,
                    // origin G with id 12 and point (3, 4) valued 0.5 gives "G\t12\t3\t4\t0.5".
                    header = $"{pair.Key.ToString()}\t{originID}\t{item.Item1.X}\t{item.Item1.Y}\t{item.Item2}";
                    sb.AppendLine(header);
                }
            }
            // WriteAllText creates the file or overwrites an existing one with the full table.
            File.WriteAllText(path, sb.ToString());

            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
            // Usage is recorded only after a completed export.
            License.Tick("Distribute");
            return Result.Success;
        }
    }
}
