/*
 * Copies one chosen network analysis result from NetworkAnalyst.net onto the selected objects as a
 * named user-string weight. Only result kinds whose data is not marked dirty are offered; if none
 * are, the command stops. The user then selects objects and types a weight name, which is checked
 * against reserved names and cleaned. The same prompt offers options to pick the result, to write
 * a default value for objects that lack the result, and to keep existing values. Access points can
 * receive any offered result, while edges only receive Betweenness. The ids that were written are
 * then passed to NetworkAnalyst.net.UpdateWeight.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANMEREN.Commands.Interfaces
{
    [System.Runtime.InteropServices.Guid("d52d5555-65ba-45db-ad1d-69d02d1bd85f")]
    public class meldetraSaveAsWeight : Rhino.Commands.Command
    {
        static string input_string = "";
        /// <summary>
        /// These statics hold the last choices for the next run in the session: Override starts On,
        /// UseDefault Off, DefaultValue 0, and result_name is used to preselect the Results option.
        /// </summary>
        static bool override_values = true;
        static bool use_default_value = false;
        static double default_value = 0;
        static string weight_name = "";
        static string result_name = "";

        /// <summary>
        /// Set by the constructor; Instance returns the last command object created.
        /// </summary>
        private static meldetraSaveAsWeight _instance;
        public meldetraSaveAsWeight()
        {
            _instance = this;
        }
        public static meldetraSaveAsWeight Instance
        {
            get { return _instance; }
        }
        public override string EnglishName => "meldetraSaveAsWeight";
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            var list_for_option_list = new List<string>();
            // Each clean analysis adds its results in a fixed order: centrality adds four,
            // betweenness adds one and redundancy adds two, so the list holds at most seven
            // entries.
            if (!NetworkAnalyst.net.IsCentralityDirty)
            {
                list_for_option_list.Add("Reach");
                list_for_option_list.Add("Gravity");
                list_for_option_list.Add("Closeness");
                list_for_option_list.Add("Straightness");
            }
            if (!NetworkAnalyst.net.IsBetweennessDirty)
            {
                list_for_option_list.Add("Betweenness");
            }
            if (!NetworkAnalyst.net.IsRedundancyDirty)
            {
                list_for_option_list.Add("RedundancyCount");
                list_for_option_list.Add("RedundancyIndex");
            }

            // With every analysis dirty there is nothing to offer, so the command reports this and
            // ends as a success.
            if(list_for_option_list.Count == 0)
            {
                RhinoApp.WriteLine("There is no results to save as weight. You need to run centrality, betweenness or redundancy before.");
                return Result.Success;
            }


            // Clearing the selection first means the object prompt starts from an empty selection.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            var result = RhinoGet.GetMultipleObjects("Select points and curves", acceptNothing: true, filter: Rhino.DocObjects.ObjectType.AnyObject, out var objrefs); 
            // A cancelled prompt and a null array both end the command as a success.
            if (result == Result.Cancel) return Result.Success;
            if (objrefs == null) return Result.Success;

            // The selection is cleared again after picking; objrefs still holds the chosen
            // objects.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            var go = new GetString();            
            go.AcceptNothing(true);
            go.SetCommandPrompt("Weight name");
            // Example: if the last run saved Betweenness and only betweenness and redundancy are
            // clean, the list is Betweenness, RedundancyCount, RedundancyIndex and index 0 is
            // preselected. A previous name that is no longer offered falls back to the first
            // entry.
            int selected_result_index = 0;
            if(result_name != "")
            {
                if(list_for_option_list.Contains(result_name))
                {
                    selected_result_index = list_for_option_list.IndexOf(result_name);
                }
            }
            // The Results option is built from the same array, so its current index maps straight
            // back into list_for_option_list after the loop.
            int result_list_option_index = go.AddOptionList("Results", list_for_option_list.ToArray(), selected_result_index);
            var use_default_value_toggle = new OptionToggle(use_default_value, "Off", "On");
            int use_default_value_option_index = go.AddOptionToggle("UseDefault", ref use_default_value_toggle);
            var default_value_option = new OptionDouble(default_value);
            int default_value_option_index = go.AddOptionDouble("DefaultValue", ref default_value_option);
            var override_value_toggle = new OptionToggle(override_values, "Off", "On");
            int override_value_toggle_index = go.AddOptionToggle("Override", ref override_value_toggle);

            while (true)
            {
                var get_rc = go.Get();
                // Escape at the name prompt ends the command as a success with nothing written.
                if (get_rc == GetResult.Cancel) return Result.Success;
                if (get_rc == GetResult.Nothing)
                {
                    // A weight name is required, so empty input only prints this message and shows
                    // the prompt again.
                    RhinoApp.WriteLine("You have to give some name for a weight");
                    continue;
                }
                if (get_rc == GetResult.String)
                {
                    weight_name = go.StringResult();
                    // Reserved names are compared after lowercasing and trimming, so " Count " is
                    // rejected and the prompt repeats.
                    if (weight_name.ToLower().Trim() == "count")
                    {
                        RhinoApp.WriteLine("Count is reserved name do not use it for saving");
                        continue;
                    }
                    if (weight_name.ToLower().Trim() == "_edge")
                    {
                        RhinoApp.WriteLine("_edge is reserved name do not use it for saving");
                        continue;
                    }
                    // Example: "my weight," becomes "my_weight". Spaces are replaced first, then
                    // commas are removed from the two ends only.
                    weight_name = weight_name.Replace(' ', '_');
                    weight_name = weight_name.Trim(new char[] { ',' });
                    break;
                }
                if (get_rc == GetResult.Option)
                {
                    int option_index = go.OptionIndex();
                    // Each option change is copied into its field and continue returns to the name
                    // prompt, so only an accepted typed name leaves the loop.
                    if (option_index == override_value_toggle_index) override_values = override_value_toggle.CurrentValue;
                    if (option_index == use_default_value_option_index) use_default_value = use_default_value_toggle.CurrentValue;
                    if (option_index == default_value_option_index) default_value = default_value_option.CurrentValue;
                    // The chosen result is tracked as an index into the offered list and is turned
                    // into a name only after the loop.
                    if (option_index == result_list_option_index) selected_result_index = go.Option().CurrentListOptionIndex;
                    continue;
                }
            }
            result_name = list_for_option_list[selected_result_index];
            
            var updated_ids = new HashSet<Guid>();
            bool is_points_updated = false;

            // An empty selection is reported only here, after the name has been asked for.
            if (objrefs.Length == 0)
            {
                RhinoApp.WriteLine("You need to select at least one object.");
                return Result.Success;
            }
            foreach (var ref_item in objrefs)
            {
                var item_id = ref_item.ObjectId;
                if (NetworkAnalyst.net.AccessPoints.ContainsKey(item_id))
                {
                    // With Override off, an access point that already has a user string under this
                    // name keeps it and is skipped.
                    if (!override_values && ref_item.Object().Attributes.GetUserString(weight_name) != null)
                    {
                        continue;
                    }
                    var point_item = NetworkAnalyst.net.AccessPoints[item_id];
                    // Starts as the default value and is replaced only when the point actually has
                    // the chosen result.
                    var saved_result = default_value;
                    if(result_name == "Reach")
                    {
                        // Example for Reach: with UseDefault Off, a point without centrality is
                        // skipped; with UseDefault On and DefaultValue 5, it is written as 5. Each
                        // result branch the list can select ends in continue, so an id found among
                        // access points never reaches the edge check.
                        if(!use_default_value)
                        {
                            if(!point_item.HasCentrality)
                            {
                                continue;
                            }
                        }
                        if (point_item.HasCentrality) saved_result = point_item.Reach;
                        LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, ref_item.ObjectId, weight_name, saved_result.ToString());
                        updated_ids.Add(item_id);
                        is_points_updated = true;
                        continue;
                    }
                    if (result_name == "Gravity")
                    {
                        if (!use_default_value)
                        {
                            if (!point_item.HasCentrality)
                            {
                                continue;
                            }
                        }
                        if (point_item.HasCentrality) saved_result = point_item.Gravity;
                        LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, ref_item.ObjectId, weight_name, saved_result.ToString());
                        updated_ids.Add(item_id);
                        is_points_updated = true;
                        continue;
                    }
                    if (result_name == "Closeness")
                    {
                        if (!use_default_value)
                        {
                            if (!point_item.HasCentrality)
                            {
                                continue;
                            }
                        }
                        if (point_item.HasCentrality) saved_result = point_item.Closeness;
                        LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, ref_item.ObjectId, weight_name, saved_result.ToString());
                        updated_ids.Add(item_id);
                        is_points_updated = true;
                        continue;
                    }
                    if (result_name == "Straightness")
                    {
                        if (!use_default_value)
                        {
                            if (!point_item.HasCentrality)
                            {
                                continue;
                            }
                        }
                        if (point_item.HasCentrality) saved_result = point_item.Straightness;
                        LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, ref_item.ObjectId, weight_name, saved_result.ToString());
                        updated_ids.Add(item_id);
                        is_points_updated = true;
                        continue;
                    }
                    if (result_name == "Betweenness")
                    {
                        if (!use_default_value)
                        {
                            // Betweenness on points depends on its own HasBetweenness flag, not on
                            // the centrality flag.
                            if (!point_item.HasBetweenness)
                            {
                                continue;
                            }
                        }
                        if (point_item.HasBetweenness) saved_result = point_item.Betweenness;
                        LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, ref_item.ObjectId, weight_name, saved_result.ToString());
                        updated_ids.Add(item_id);
                        is_points_updated = true;
                        continue;
                    }
                    if(result_name == "RedundancyCount")
                    {
                        if (!use_default_value)
                        {
                            // Both redundancy results depend on HasRedundacy.
                            if (!point_item.HasRedundacy)
                            {
                                continue;
                            }
                        }
                        // The path count is held in the double saved_result and written through
                        // its ToString form like the other results.
                        if (point_item.HasRedundacy) saved_result = point_item.RedundandPathCount;
                        LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, ref_item.ObjectId, weight_name, saved_result.ToString());
                        updated_ids.Add(item_id);
                        is_points_updated = true;
                        continue;
                    }
                    if (result_name == "RedundancyIndex")
                    {
                        if (!use_default_value)
                        {
                            if (!point_item.HasRedundacy)
                            {
                                continue;
                            }
                        }
                        if (point_item.HasRedundacy) saved_result = point_item.RedundancyIndex;
                        LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, ref_item.ObjectId, weight_name, saved_result.ToString());
                        updated_ids.Add(item_id);
                        is_points_updated = true;
                        continue;
                    }
                }
                // Edges go through the same Override check as points before anything is written.
                if (NetworkAnalyst.net.Edges.ContainsKey(item_id))
                {
                    if (!override_values && ref_item.Object().Attributes.GetUserString(weight_name) != null)
                    {
                        continue;
                    }
                    var edge_item = NetworkAnalyst.net.Edges[item_id];
                    var saved_result = default_value;
                    // Edges carry only betweenness here; for any other chosen result an edge is
                    // skipped without writing.
                    if(result_name == "Betweenness")
                    { 
                        if (!use_default_value)
                        {
                            if (!edge_item.HasBetweenness)
                            {
                                continue;
                            }
                        }
                        if (edge_item.HasBetweenness) saved_result = edge_item.Betweenness;
                        LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, ref_item.ObjectId, weight_name, saved_result.ToString());
                        updated_ids.Add(item_id);
                        // Edge writes also set is_points_updated, so edge ids reach the
                        // UpdateWeight call too.
                        is_points_updated = true;
                        continue;
                    }
                    else
                    {
                        continue;
                    }

                }

            }
            // UpdateWeight runs once at the end with every written id, and it is not called when
            // nothing was written.
            if (is_points_updated)
            {
                NetworkAnalyst.net.UpdateWeight(doc, updated_ids, weight_name);
            }
            return Result.Success;
        }
    }
}
