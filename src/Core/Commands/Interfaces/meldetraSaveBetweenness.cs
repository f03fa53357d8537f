/*
 * Writes each selected network edge's betweenness result into a named user string on its curve
 * object. The command only runs when the shared network reports betweenness results as not dirty.
 * The user selects curves, then names the weight at a prompt that also offers the result list,
 * UseDefault, DefaultValue and Override. Each selected curve that is a network edge receives the
 * value as text. Edges without a result are skipped, or receive the default value when UseDefault
 * is on. The settings are read from the document at the start, and most are written back only when
 * the command reaches its end.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using MELDETRA.Core;

namespace LANMEREN.Core.Commands.Interfaces
{
    [Guid("81c88ba5-e283-4da3-aa6a-8a9cfdcf05a1")]
    public class meldetraSaveBetweenness : Command
    {
        static meldetraSaveBetweenness _instance;
        public meldetraSaveBetweenness()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraSaveBetweenness command.</summary>
        public static meldetraSaveBetweenness Instance
        {
            get { return _instance; }
        }
        public override string EnglishName
        {
            get { return "meldetraSaveBetweenness"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Each setting falls back to the default given here when the document has none stored.
            string lInputString = Settings.GetString(doc, "MELDETRA.SaveBetweenness_input_string", "");
            Boolean lOverride = Settings.GetBool(doc, "MELDETRA.SaveBetweenness_override_values", true);
            Boolean lUseDefault = Settings.GetBool(doc, "MELDETRA.SaveBetweenness_use_default_value", false);
            Double lDefaultValue = Settings.GetDouble(doc, "MELDETRA.SaveBetweenness_default_value", 0);
            String lWeightName = Settings.GetString(doc, "MELDETRA.SaveBetweenness_weight_name", "");
            String lresults = Settings.GetString(doc, "MELDETRA.SaveBetweenness_result_name", "");
            Boolean lExport = Settings.GetBool(doc, "MELDETRA.SaveBetweenness_export_results", false);

            List<string> _Options = new List<string>();

            // The results list holds "Betweenness" only when that result is current. When the list
            // is empty, the command stops before asking for anything.
            if (!NetworkAnalyst.net.IsBetweennessDirty) _Options.Add("Betweenness");

            if (_Options.Count == 0)
            {
                RhinoApp.WriteLine("There is no results to save as weight. You need to run betweenness before.");
                return Result.Success;
            }
            // The selection is cleared before picking so that only curves chosen now are used. It
            // is cleared again afterwards.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            ObjRef[] objref;
            Result rc = RhinoGet.GetMultipleObjects("Select Curves", true, ObjectType.Curve, out objref);
            // Cancelling the pick, or getting no array back, ends the command quietly as Success.
            if (rc == Result.Cancel) return Result.Success;
            if (objref == null)
                return Result.Success;
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            #region User input
            GetString gWeightName = new GetString();
            gWeightName.AcceptNothing(true);
            gWeightName.SetCommandPrompt("Weight name");

            // The list option starts on the stored result name if that name is still offered.
            // Otherwise it starts on the first entry.
            int lresults_index = 0;
            if (lresults != "")
            {
                if (_Options.Contains(lresults))
                {
                    lresults_index = _Options.IndexOf(lresults);
                }
            }
            int col_index = gWeightName.AddOptionList("Results", _Options.ToArray(), lresults_index);

            OptionToggle ouseDefault = new OptionToggle(lUseDefault, "Off", "On");
            int iouseDefault = gWeightName.AddOptionToggle("UseDefault", ref ouseDefault);

            OptionDouble odefaultValue = new OptionDouble(lDefaultValue);
            int idefaultValue = gWeightName.AddOptionDouble("DefaultValue", ref odefaultValue);

            OptionToggle oOverride = new OptionToggle(lOverride, "Off", "On");
            int iOverride = gWeightName.AddOptionToggle("Override", ref oOverride);

            for (; ; )
            {
                GetResult res = gWeightName.Get();
            // Cancelling here ends the command without saving any settings.
            if (res == GetResult.Cancel)
            {
                return Result.Success;
            }
            else if (res == GetResult.Nothing)
            {
                // Pressing Enter with no name prints a message and shows the prompt again, because
                // a weight name is required.
                RhinoApp.WriteLine("You have to give some name for a weight");
            }
            else if (res == GetResult.String)
            {
                //Checking string value
                lWeightName = gWeightName.StringResult();
                    // Reserved names are compared after lowercasing and trimming, so " COUNT " is
                    // rejected just like "count", and the prompt repeats.
                    if (lWeightName.ToLower().Trim() == "count")
                    {
                        RhinoApp.WriteLine("Count is reserved name do not use it for saving");
                        continue;
                    }
                    if (lWeightName.ToLower().Trim() == "_edge")
                    {
                        RhinoApp.WriteLine("_edge is reserved name do not use it for saving");
                        continue;
                    }
                    // Spaces become underscores, then commas are trimmed from both ends. For
                    // example, "road width," is saved as "road_width".
                    lWeightName = lWeightName.Replace(' ', '_');
                lWeightName = lWeightName.Trim(',');
                    break;
                }
                else if (res == GetResult.Option)
                {
                    // Option picks update the local values and show the prompt again. Only a typed
                    // name leaves the loop.
                    int lIndex = gWeightName.OptionIndex();
                    if (lIndex == iOverride) lOverride = oOverride.CurrentValue;
                    if (lIndex == iouseDefault) lUseDefault = ouseDefault.CurrentValue;
                    if (lIndex == idefaultValue) lDefaultValue = odefaultValue.CurrentValue;
                    if (lIndex == col_index)
                    {
                        lresults_index = gWeightName.Option().CurrentListOptionIndex;
                    }
                }
            }
            // The chosen list index is turned back into the result name, and that name decides
            // which value is written below.
            lresults = _Options[lresults_index];
            #endregion User input
            #region validation
            HashSet<Guid> changed = new HashSet<Guid>();
            // An empty selection ends the command here, after the name has been entered, and the
            // settings are not saved.
            if (objref.Length == 0)
            {
                RhinoApp.WriteLine("You need to select at least one object.");
                return Result.Success;
            }
            foreach (ObjRef _obj in objref)
            {
                Guid gg = _obj.ObjectId;
                // Selected curves that are not edges of the shared network are ignored.
                if (!NetworkAnalyst.net.Edges.ContainsKey(gg))
                {
                    continue;
                }
                // With Override off, an edge that already has a user string under this name keeps
                // its old value.
                if (!lOverride)
                {
                    if (NetworkAnalyst.net.Edges[gg].edge_ref.Object().Attributes.GetUserString(lWeightName) != null) continue;
                }
                var edge = NetworkAnalyst.net.Edges[gg];
                // The value starts as the default and is replaced by the edge's betweenness when
                // it has one. For example, with UseDefault on and a default of 0, an edge without
                // a result is written as "0".
                var value = lDefaultValue;
                if (lresults == "Betweenness")
                {
                    if (!lUseDefault && !edge.HasBetweenness) continue;
                    if (edge.HasBetweenness) value = edge.Betweenness;
                    // The number is stored as text through ToString under the chosen weight name.
                    LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, _obj.ObjectId, lWeightName, value.ToString());
                    changed.Add(gg);
                    continue;
                }
            }
            // These writes run only when the loop over the selection completes.
            Settings.SetString(doc, "MELDETRA.SaveBetweenness_input_string", lInputString);
            Settings.SetBool(doc, "MELDETRA.SaveBetweenness_override_values", lOverride);
            Settings.SetBool(doc, "MELDETRA.SaveBetweenness_use_default_value", lUseDefault);
            Settings.SetDouble(doc, "MELDETRA.SaveBetweenness_default_value", lDefaultValue);
            Settings.SetString(doc, "MELDETRA.SaveBetweenness_weight_name", lWeightName);
            return Result.Success;
            #endregion validation
        }
    }
}
