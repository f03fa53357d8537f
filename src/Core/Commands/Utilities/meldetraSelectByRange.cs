/*
 * Lets the user pick objects and a numeric weight, then selects the picked objects whose weight
 * value lies within a minimum and maximum. ParseWeights first collects every weight name carried
 * by the picked objects. The sorted names fill an option list on a prompt that also edits the two
 * bounds. The chosen name and bounds are saved to document settings, so the next run starts from
 * them. Each picked object's weight string is then parsed and compared with the bounds.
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
    public class meldetraSelectByRange: Command
    {
        /// <summary>
        /// Holds the most recently constructed command; each constructor call overwrites it, and
        /// Instance returns it.
        /// </summary>
        private static meldetraSelectByRange _instance;
        public meldetraSelectByRange() { _instance = this; }
        public static meldetraSelectByRange Instance { get { return _instance; } }
        public override string EnglishName { get { return "meldetraSelectByRange"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Clears any existing selection so the pick starts with nothing selected.
            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            ObjRef[] input = null;

            HashSet<string> eNames = new HashSet<string>();

            var getResult = RhinoGet.GetMultipleObjects("Curves or Points", true, ObjectType.AnyObject, out input);
            // With nothing picked there is nothing to filter, so the command ends as Success
            // rather than Cancel.
            if (input == null) { return Result.Success; }
            else
            {
                foreach (ObjRef obj in input)
                {
                    // Adds each numeric weight name found on this object to eNames; the HashSet
                    // keeps each name once even when many objects share it.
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

            // Reads back the last run's weight name and bounds; with the default bounds both 0,
            // only weights equal to 0 would match.
            string weightName = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.SelectByRange_weight_name", "Length");
            double min = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SelectByRange_min", 0);
            double max = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SelectByRange_max", 0);
            // A remembered name missing from this pick falls back to the first sorted name; names
            // has at least one entry here because the empty case returned above.
            if (!names.Contains(weightName))
            {
                weightName = names[0];
            }

            int index = names.IndexOf(weightName);

            GetString gs = new GetString();
            gs.AcceptNothing(true);
            gs.SetCommandPrompt("Range");

            int optionIndex = gs.AddOptionList("Weight", names.ToArray(), index);
            OptionDouble minVal = new OptionDouble(min);
            OptionDouble maxVal = new OptionDouble(max);
            int minIndex = gs.AddOptionDouble("MinVal", ref minVal);
            int maxIndex = gs.AddOptionDouble("MaxVal", ref maxVal);

            // Repeats until Enter (Nothing) or typed text ends it. Each option click only updates
            // index, min or max and prompts again, while Escape returns Success without selecting
            // anything.
            while (true)
            {
                var res = gs.Get();
                if (res == GetResult.Cancel) { return Result.Success; }
                if (res == GetResult.Nothing) { break; }
                else if (res == GetResult.Option)
                {
                    int opIndex = gs.OptionIndex();

                    if (optionIndex == opIndex) { index = gs.Option().CurrentListOptionIndex; }

                    if (minIndex == opIndex) { min = minVal.CurrentValue; }
                    if (maxIndex == opIndex) { max = maxVal.CurrentValue; }

                }
                else if (res == GetResult.String) { break; }
            }

            weightName = names[index];
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.SelectByRange_weight_name", weightName);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SelectByRange_min", min);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SelectByRange_max", max);

            // Cleared again so that only the objects matching the range end up selected.
            doc.Objects.UnselectAll();

            var selection = new HashSet<System.Guid>();
            foreach (ObjRef item in input)
            {
                ObjectAttributes atts = item.Object().Attributes;
                var value = RhinoInterface.WeightUserString(atts, weightName);
                if (value == null) { continue; }
                else
                {
                    double val;
                    if (double.TryParse(value, out val))
                    {
                        // Both bounds are inclusive: with min 2 and max 5, "2" and "5" are
                        // selected and "5.1" is not. Values that fail to parse are skipped.
                        if (val >= min && val <= max) { selection.Add(item.ObjectId); }
                    }
                }
            }
            doc.Objects.Select(selection);

            return Result.Success;
        }

        /// <summary>
        /// Adds a name to names for each user-string key that IO.TryWeightName accepts, using the
        /// name it outputs, but only when the key's value parses as a double. Keys are renamed only
        /// on a duplicate of the attributes, so the document object keeps its keys. Any exception
        /// returns false, and names keeps whatever was added before it.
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
