/*
 * Lets the user pick objects, choose a weight name and type a value, then selects the picked
 * objects whose weight string equals that value exactly. ParseWeights collects the weight names
 * with numeric values from the picked objects, and the sorted names become an option list on a
 * string prompt. The chosen name and value are saved to document settings, so the next run offers
 * them again. Matching compares the stored weight strings with the typed text.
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

using LANMEREN.Core.Utilities;

namespace LANMEREN.Core.Commands.Utilities
{
    public class meldetraSelectByValue : Command
    {
        private static meldetraSelectByValue _instance;
        public meldetraSelectByValue() { _instance = this; }
        public static meldetraSelectByValue Instance { get { return _instance; } }
        public override string EnglishName { get { return "meldetraSelectByValue"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            ObjRef[] input = null;

            HashSet<string> eNames = new HashSet<string>();

            var getResult = RhinoGet.GetMultipleObjects("Curves or Points", true, ObjectType.AnyObject, out input);
            // An empty pick ends the command quietly with Success.
            if (input == null) { return Result.Success; }
            else
            {
                foreach (ObjRef obj in input)
                {
                    // Adds each numeric weight name on this object to eNames once, whatever the
                    // number of objects sharing it.
                    var A = ParseWeights(obj.Object(), ref eNames);
                }
            }

            List<string> names = new List<string>(eNames);
            if (eNames.Count == 0)
            {
                RhinoApp.WriteLine("There are no attributes attached to geometry");
                return Result.Cancel;
            }
            names.Sort();

            string weightName = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.SelectByValue_weight_name", "Length");
            // The remembered value defaults to an empty string on a first run.
            string val = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.SelectByValue_value", "");
            // Falls back to the first sorted name when the remembered name is absent; names is
            // non-empty because the empty case returned above.
            if (!names.Contains(weightName))
            {
                weightName = names[0];
            }

            int index = names.IndexOf(weightName);

            GetString gs = new GetString();
            gs.AcceptNothing(true);
            gs.SetCommandPrompt("Value");
            // Offers the previous value as the prompt's default.
            gs.SetDefaultString(val);

            int optionIndex = gs.AddOptionList("Weight", names.ToArray(), index);
            // Option clicks change only the chosen weight index and prompt again. Typed text
            // replaces val, Enter (Nothing) keeps the remembered val, and Escape returns Success
            // without selecting.
            while (true)
            {
                var res = gs.Get();
                if (res == GetResult.Cancel) { return Result.Success; }
                if (res == GetResult.Nothing) { break; }
                else if (res == GetResult.Option)
                {
                    int opIndex = gs.OptionIndex();

                    if (optionIndex == opIndex) { index = gs.Option().CurrentListOptionIndex; }
                }
                else if (res == GetResult.String)
                {
                    val = gs.StringResult();
                    break;
                }
            }

            weightName = names[index];
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.SelectByValue_weight_name", weightName);
            // The value is stored as the raw typed text, not as a number.
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.SelectByValue_value", val);

            doc.Objects.UnselectAll();

            var selection = new HashSet<System.Guid>();
            foreach (ObjRef item in input)
            {
                ObjectAttributes atts = item.Object().Attributes;
                var value = RhinoInterface.WeightUserString(atts, weightName);
                if (value == null) { continue; }
                else
                {
                    // A plain string equality test with no numeric parsing: a typed "1" does not
                    // match a stored "1.0".
                    if (value == val)
                    {
                        selection.Add(item.ObjectId);
                    }
                }
            }
            doc.Objects.Select(selection);

            return Result.Success;
        }

        /// <summary>
        /// Same rules as in meldetraSelectByRange: only keys accepted by TryWeightName with values that
        /// parse as doubles are collected, and renames touch only a duplicate of the attributes.
        /// </summary>
        public bool ParseWeights(RhinoObject rhino_object, ref HashSet<string> names)
        {
            try
            {
                ObjectAttributes atts = rhino_object.Attributes.Duplicate();
                var allKeys = atts.GetUserStrings().AllKeys;
                foreach (var item in allKeys)
                {
                    string n = "";
                    bool b = IO.TryWeightName(item, out n);
                    if (!b) { continue; }
                    var x = atts.GetUserString(item);
                    if (n != item)
                    {
                        atts.DeleteUserString(item);
                        atts.SetUserString(n, x);
                    }
                    double t;
                    var result = double.TryParse(x, out t);
                    if (result)
                    {
                        names.Add(n);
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
