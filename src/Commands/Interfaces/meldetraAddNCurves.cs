/*
 * Adds the picked curves to the shared network as edges, with numeric weights read from each
 * curve's user strings. RunCommand has ParseWeights turn each recognised user string into a weight
 * name and a number, then offers the sorted weight names in an options prompt whose final choices
 * are saved to the document. It then passes the per-curve weights to NetworkAnalyst.net.AddCurves,
 * records in WeightEdgeMembers which edges carry which weight, and hooks the NetworkAnalyst.e
 * handlers to document, idle and drawing events.
 */
using Rhino;
using Rhino.DocObjects;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using MELDETRA.Core;

namespace LANMEREN.Commands.Interfaces
{
    [Guid("92873687-b13f-4349-845d-706c6715913c")]
    public class meldetraAddNCurves : Rhino.Commands.Command
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the command object created last.
        /// </summary>
        static meldetraAddNCurves _instance;
        public meldetraAddNCurves()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraAddNCurves command.</summary>
        public static meldetraAddNCurves Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraAddNCurves"; }
        }

        protected override Rhino.Commands.Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            HashSet<string> names = new HashSet<string>();

            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            var res = Rhino.Input.RhinoGet.GetMultipleObjects("Curves ", true, ObjectType.Curve, out var Element);

            // A null Element ends the command with Success and leaves the network unchanged.
            if (Element == null)
                return Rhino.Commands.Result.Success;


            // Length is always offered as a weight, even when no curve has a user string of that
            // name, so the fallback below always finds it in the list.
            names.Add("Length");
            // Both maps are keyed by curve id: weightsByName keeps each weight's value for
            // AddCurves, and curve_weight_names keeps only the names, for WeightEdgeMembers
            // afterwards.
            var curve_weight_names = new Dictionary<Guid, List<string>>();
            var weightsByName = new Dictionary<Guid, Dictionary<string, double>>();
            foreach (var curve in Element)
            {

                var weightsEach = new Dictionary<string, double>();
                // A curve whose parsing throws gets no entry in either map, though names may
                // already hold weight names read from it before the failure.
                if (!this.ParseWeights(curve.Object(), ref names, ref weightsEach)) continue;
                weightsByName[curve.ObjectId] = weightsEach;
                curve_weight_names[curve.ObjectId] = weightsEach.Keys.ToList();
            }
            var weightNames = new List<string>(names);
            // Sorting fixes the order of the option list; for example, names Slope, Length and
            // Cost become Cost, Length, Slope, and the saved weight is located by its index in
            // this order.
            weightNames.Sort();

            string weight_name = Settings.GetString(doc, "MELDETRA.AddNCurves_weight_name", "Length");
            double default_value = Settings.GetDouble(doc, "MELDETRA.AddNCurves_default_value", doc.ModelAbsoluteTolerance);
            bool fallback_type = Settings.GetBool(doc, "MELDETRA.AddNCurves_fallback_toLegth", true);
            // A saved weight name that no picked curve carries falls back to Length, so IndexOf
            // cannot return -1 here.
            if (!weightNames.Contains(weight_name))
                weight_name = "Length";
            int weight_index = weightNames.IndexOf(weight_name);


            Rhino.Input.Custom.GetString radioSearch = new Rhino.Input.Custom.GetString();
            radioSearch.AcceptNothing(true);
            radioSearch.SetCommandPrompt("Options");
            radioSearch.SetDefaultString("");
            int LocationWeightIndex = radioSearch.AddOptionList("Weight", weightNames.ToArray(), weight_index);
            // The DefaultValue option has the model tolerance as its lower limit.
            Rhino.Input.Custom.OptionDouble numberO = new Rhino.Input.Custom.OptionDouble(default_value, true, doc.ModelAbsoluteTolerance);
            int numberIndex = radioSearch.AddOptionDouble("DefaultValue", ref numberO);

            Rhino.Input.Custom.OptionToggle toggle_type = new Rhino.Input.Custom.OptionToggle(fallback_type, "Value", "Length");
            int toggleIndex = radioSearch.AddOptionToggle("FallbackType", ref toggle_type);
            // Each option pick updates its local value and shows the prompt again. Cancel ends the
            // command without adding curves or saving settings, and Enter or typed text accepts
            // the current choices.
            for (; ; )
            {
                var grRes = radioSearch.Get();
                if (grRes == Rhino.Input.GetResult.Cancel) return Rhino.Commands.Result.Success;
                if (grRes == Rhino.Input.GetResult.Option)
                {
                    var opIdx = radioSearch.OptionIndex();
                    if (LocationWeightIndex == opIdx)
                        weight_index = radioSearch.Option().CurrentListOptionIndex;
                    if (numberIndex == opIdx)
                        default_value = numberO.CurrentValue;
                    if (toggleIndex == opIdx)
                        fallback_type = toggle_type.CurrentValue;
                    continue;
                }
                if (grRes == Rhino.Input.GetResult.String ||
                    grRes == Rhino.Input.GetResult.Nothing)
                    break;
            }

            // The chosen index is turned back into a name, so the saved setting stays valid when a
            // later selection yields a different sorted list.
            weight_name = weightNames[weight_index];

            Settings.SetString(doc, "MELDETRA.AddNCurves_weight_name", weight_name);
            Settings.SetDouble(doc, "MELDETRA.AddNCurves_default_value", default_value);
            Settings.SetBool(doc, "MELDETRA.AddNCurves_fallback_toLegth", fallback_type);


            // The count includes every picked curve, including any that ParseWeights skipped.
            NetworkAnalyst.net.AddCurves(doc, Element, weightsByName, false,true, weight_name, 1.0);
            RhinoApp.WriteLine("{0:0} curves added to network", Element.Length);


            // Every offered weight name, Length included, gets a member set before edges are
            // added. The indexer below therefore always finds its key, because each name in
            // curve_weight_names came from names and so is in weightNames.
            if (!NetworkAnalyst.net.WeightEdgeMembers.ContainsKey("Length")) NetworkAnalyst.net.WeightEdgeMembers["Length"] = new HashSet<Guid>();
            foreach (var wEgMem in weightNames)
            {
                if (!NetworkAnalyst.net.WeightEdgeMembers.ContainsKey(wEgMem))
                    NetworkAnalyst.net.WeightEdgeMembers[wEgMem] = new HashSet<Guid>();

            }
            foreach (var edgeId in curve_weight_names)
            {
                // Curves that did not become edges stay out of every member set. Each edge joins
                // Length and every weight its curve carries; for example, a curve with Cost and
                // Slope strings lands in the Length, Cost and Slope sets.
                if (!NetworkAnalyst.net.Edges.ContainsKey(edgeId.Key)) continue;
                NetworkAnalyst.net.WeightEdgeMembers["Length"].Add(edgeId.Key);
                foreach (var edgeWeightName in curve_weight_names[edgeId.Key])
                {
                    NetworkAnalyst.net.WeightEdgeMembers[edgeWeightName].Add(edgeId.Key);
                }
            }

            // The document and display handlers are removed before they are added, so each is
            // added once however often this command runs.
            Rhino.RhinoDoc.ReplaceRhinoObject -= NetworkAnalyst.e.OnChange;
            Rhino.RhinoDoc.DeleteRhinoObject -= NetworkAnalyst.e.OnObjectDeleting;
            Rhino.RhinoDoc.AddRhinoObject -= NetworkAnalyst.e.OnObjectAdding;
            Rhino.RhinoApp.Idle -= NetworkAnalyst.e.OnIdle;
            Rhino.RhinoDoc.CloseDocument -= NetworkAnalyst.e.OnClosing;
            Rhino.Display.DisplayPipeline.DrawForeground -= NetworkAnalyst.e.OnDrawing;
            Rhino.RhinoDoc.ReplaceRhinoObject += new System.EventHandler<Rhino.DocObjects.RhinoReplaceObjectEventArgs>(NetworkAnalyst.e.OnChange);
            Rhino.RhinoDoc.DeleteRhinoObject += new System.EventHandler<Rhino.DocObjects.RhinoObjectEventArgs>(NetworkAnalyst.e.OnObjectDeleting);
            Rhino.RhinoDoc.AddRhinoObject += new System.EventHandler<Rhino.DocObjects.RhinoObjectEventArgs>(NetworkAnalyst.e.OnObjectAdding);
            Rhino.RhinoApp.Idle += new System.EventHandler(NetworkAnalyst.e.OnIdle);
            Rhino.RhinoDoc.CloseDocument += new System.EventHandler<Rhino.DocumentEventArgs>(NetworkAnalyst.e.OnClosing);
            Rhino.Display.DisplayPipeline.DrawForeground += new System.EventHandler<Rhino.Display.DrawEventArgs>(NetworkAnalyst.e.OnDrawing);

            return Rhino.Commands.Result.Success;
        }

        /// <summary>
        /// Copies each recognised, numeric user string of rhino_object into weightsByName and its
        /// name into names, and returns false only if reading the attributes throws. Keys that
        /// TryWeightName rejects are skipped. An accepted key whose normalised form differs is
        /// renamed on the attributes, keeping its text, before the value is parsed. Text that
        /// double.TryParse rejects keeps the rename but adds no weight, and a repeated normalised
        /// name keeps the last value read.
        /// </summary>
        public bool ParseWeights(RhinoObject rhino_object, ref HashSet<string> names, ref Dictionary<string, double> weightsByName, bool add_length = false)
        {
            try
            {
                foreach (string key in rhino_object.Attributes.GetUserStrings().Keys)
                {
                    string pName = "";
                    if (!Core.Utilities.IO.TryWeightName(key, out pName))
                    {
                        continue;
                    }
                    string text = rhino_object.Attributes.GetUserString(key);
                    if (pName != key)
                    {
                        rhino_object.Attributes.DeleteUserString(key);
                        rhino_object.Attributes.SetUserString(pName, text.ToString());
                    }
                    string value = text.ToString();
                    if (double.TryParse(value, out double num))
                    {
                        // names and weightsByName both get the normalised pName.
                        names.Add(pName);
                        weightsByName[pName] = num;
                    }

                }

                return true;
            }
            catch
            {
                return false;
            }
        }



    }
}
