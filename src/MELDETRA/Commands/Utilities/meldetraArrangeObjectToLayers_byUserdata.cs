using System;
using System.Collections.Generic;
using System.Drawing;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using System.Linq;
using System.Text;
using Rhino.UI;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using MELDETRA.Core;
using Rhino.Collections;
using Newtonsoft.Json.Linq;

namespace MELDETRA.Commands.Utilities
{
    /// <summary>
    /// Moves each picked object onto a layer named prefix plus the value of one chosen user-string
    /// key. When no layer of that name exists, it is created under the object's current layer.
    /// </summary>
    public class meldetraArrangeObjectToLayers_byUserdata : Command
    {
        public meldetraArrangeObjectToLayers_byUserdata() { Instance = this; }
        ///<summary>The only instance of the MyCommand command.</summary>
        public static meldetraArrangeObjectToLayers_byUserdata Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "meldetraArrangeObjectToLayers_byUserdata";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // Clearing the selection first keeps earlier selected objects from being taken as the
            // pick.
            doc.Objects.UnselectAll();
            ObjRef[] objs;
            // Cancelling or picking nothing ends the command without changes, still reporting
            // success.
            if (RhinoGet.GetMultipleObjects("Objects", true, ObjectType.AnyObject, out objs) != Result.Success)
            {
                return Result.Success;
            }

            //1) Get a list of the attribute names that were used in this Rhino prototype file.
            HashSet<string> attnames = new HashSet<string>();
            foreach (ObjRef obj in objs)
            {
                RhinoObject rhObj = obj.Object();
                // Keys from all picked objects are merged; the set drops duplicates.
                foreach (string name in obj.Object().Attributes.GetUserStrings().AllKeys)
                {
                    attnames.Add(name);
                }
            }
            //2) Retrieve the prefix and attribute name from the command settings
            string prefix = Settings.GetString(doc, "Prefix", "-");
            string AttributeName = Settings.GetString(doc, "AttributeName", "");

            //3) Sort the attribute names
            List<string> attnameList = new List<string>(attnames);
            // Sorting keeps the option list in the same order from run to run.
            attnameList.Sort();
            // Objects with no user strings give nothing to arrange by.
            if (attnameList.Count == 0)
            {
                RhinoApp.WriteLine("The selected objects have no attributes");
                return Result.Success;
            }

            //4) Determine if the attribute found in the Settings exists in this Rhino prototype file.
            //  If so, set the dropdown in the dialog to that name. This allows the user to change it if they need to.
            int cindex = 0;
            // A saved name that is absent from this pick falls back to the first entry.
            if (attnameList.Contains(AttributeName))
                cindex = attnameList.IndexOf(AttributeName);

            //Dialog that allows them to change the name and select an attribute
            GetString gs = new GetString();
            gs.AcceptNothing(true);
            gs.SetCommandPrompt("Prefix");

            int index = gs.AddOptionList("Attribute", attnameList.ToArray(), cindex);

            // Choosing an option prompts again; only typed text or Enter leaves the loop, and
            // either one replaces the prefix.
            while(true)
            {
                GetResult res = gs.Get();
                if (res == GetResult.Cancel)
                {
                    return Result.Success;
                }
                else if (res == GetResult.Nothing)
                {
                    prefix = gs.StringResult();
                    break;
                }
                else
                if (res == GetResult.String)
                {
                    prefix = gs.StringResult();
                    break;
                }
                else
                if (res == GetResult.Option)
                {
                    int oindex = gs.OptionIndex();
                    // Only the attribute list option changes cindex.
                    if (index == oindex)
                        cindex = gs.Option().CurrentListOptionIndex;
                }
            }

            //Get the current 'Attribute name'
            AttributeName = attnameList[cindex];
            //Save the current settings for the next time this is run.
            Settings.SetString(doc, "AttributeName", AttributeName);

            //4 - Create the progress meter
            StatusBar.ShowProgressMeter(0, objs.Length, "Objects", true, true);

            // 5. Iterate through each object, and create/add it to its layer 
            foreach (ObjRef obj in objs)
            {
                // Advances by one for every object, skipped ones too, so the meter ends at
                // objs.Length.
                StatusBar.UpdateProgressMeter(1, false);

                //Check if this attribute exists
                if (obj.Object().Attributes.GetUserString(AttributeName) == null)
                {
                    // Objects lacking the key keep their layer.
                    continue;
                }
                string result = "None";
                //Add the attribute value to the layer and find its index.
                result = obj.Object().Attributes.GetUserString(AttributeName);

                // E.g. prefix "-" and value "A12" give the layer name "-A12".
                string fullPath = prefix + result;
                //Find the layer
                int layerIndex = -1;
                Layer newlayer = doc.Layers.FindName(fullPath);
                if (newlayer != null)
                {
                    layerIndex = newlayer.Index;
                }
                //Create the layer if its doesn't exist.
                if (layerIndex < 0)
                {
                    Random _r = new Random();
                    // NextDouble stays below 1, so each channel falls in 150..239; 0.5 gives 150 +
                    // 45 = 195, keeping colours light.
                    int red = 150 + (int)(_r.NextDouble() * (240 - 150));
                    int green = 150 + (int)(_r.NextDouble() * (240 - 150));
                    int blue = 150 + (int)(_r.NextDouble() * (240 - 150));

                    Layer lay = new Layer();
                    lay.Name = fullPath;
                    lay.Color = System.Drawing.Color.FromArgb(red, green, blue);
                    ObjectAttributes attr = obj.Object().Attributes;
                    // Only a newly created layer takes a parent. A later object with the same
                    // value joins the layer found by name, wherever its own layer sits.
                    lay.ParentLayerId = doc.Layers[obj.Object().Attributes.LayerIndex].Id;
                    layerIndex = doc.Layers.Add(lay);
                }
                //Leave the layer alone if its already correct
                ObjectAttributes newATT = obj.Object().Attributes.Duplicate();
                // Objects already on the target layer are left unmodified.
                if (newATT.LayerIndex != layerIndex)
                {
                    newATT.LayerIndex = layerIndex;
                    doc.Objects.ModifyAttributes(obj.ObjectId, newATT, true);
                }
            }
            //Destroy progress bar
            StatusBar.HideProgressMeter();

            return Result.Success;
        }
    }
}
