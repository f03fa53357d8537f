using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;

namespace LANMEREN.Commands.Data
{
    /// <summary>
    /// Command that stores a non-negative numeric weight on the selected objects and updates the
    /// loaded network for those ids.
    /// </summary>
    [System.Runtime.InteropServices.Guid("f091ceab-82bf-4865-95b6-0a43860b19f4")]
    public class meldetraAddWeight : Rhino.Commands.Command
    {
        private static meldetraAddWeight _instance;
        public meldetraAddWeight()
        {
            _instance = this;
        }
        public static meldetraAddWeight Instance
        {
            get { return _instance; }
        }
        public override string EnglishName => "meldetraAddWeight";

        static string _Name = "";
        static double _Value = 0;
        static bool _Safe = false;
       

        protected override Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            //Just run once

            Result result = RhinoGet.GetMultipleObjects("Objects ", true,Rhino.DocObjects.ObjectType.AnyObject ,out Rhino.DocObjects.ObjRef[] objRefs);
            // A null array means nothing came back from the picker, so the command ends before any
            // prompt.
            if (objRefs == null) return Result.Success;

            // The last name is read from document settings under "MELDETRA.AddWeight_Name", so the
            // prompt default can carry over between sessions.
            _Name = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.AddWeight_Name", _Name);

            GetString gs = new GetString();

            gs.AcceptNothing(true);
            gs.SetCommandPrompt("Name");
            gs.SetCommandPromptDefault(_Name);

            OptionToggle safe = new OptionToggle(_Safe, "Off", "On");
            int index_safe = gs.AddOptionToggle("Safe", ref safe);

            string name;
            while (true)
            {
                GetResult gr = gs.Get();
                // Empty input reuses the current name; if it was rejected and cleared, the loop
                // just asks again.
                if (gr == GetResult.Nothing) //happens when GetString is closed without string
                {
                    //This allows for reset of name, but it takes two tries.
                    if (_Name == "") // background use
                    {
                        continue;
                    }
                    if (_Safe) _Name = _Name.ToLower();
                    if(LANMEREN.Core.Utilities.IO.TryWeightName(_Name,out name))
                    {
                        //Name is fine, check all names are correct
                        break;
                    }
                    RhinoApp.WriteLine("\n{0} is not a valid name. \nName can not have whitespace or start with _.\nCount and None are reserved names. \nName can not be a number.", _Name);
                    _Name = "";

                }
                // Cancel at the name prompt stops the command; nothing is written.
                if (gr == GetResult.Cancel) //Happens when ESC is pressed.
                {
                    return Result.Cancel;
                }
                if (gr == GetResult.String) //happens when there is an input (not an empty/null value)
                {
                    _Name = gs.StringResult();
                    if (_Safe) _Name = _Name.ToLower();
                    if(LANMEREN.Core.Utilities.IO.TryWeightName(_Name,out name))
                    {
                        break;
                    }
                    RhinoApp.WriteLine("\n{0} is not a valid name. \nName can not have whitespace or start with _.\nCount and None are reserved names. \nName can not be a number.", _Name);
                    _Name = "";
                }
                if (gr == GetResult.Option)
                {
                    var ind = gs.OptionIndex();
                    if (ind == index_safe)  _Safe = safe.CurrentValue;
                }
            }

            // The name is written under the key it is read from above.
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.AddWeight_Name", _Name);

            //Name assigned and is an acceptable name.
            
            result = RhinoGet.GetNumber("Weight", false, ref _Value, 0, double.PositiveInfinity);
            if (result == Result.Cancel) return Result.Success;

            var updated_ids = new HashSet<Guid>();

            foreach (var objRef in objRefs)
            {
                // The number is saved as text in the current culture's format.
                LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, objRef.ObjectId, _Name, _Value.ToString());
                updated_ids.Add(objRef.ObjectId);
            }
            // The network is updated only if it has points or edges; ids that are not in the
            // network are passed along as well.
            if (NetworkAnalyst.net.AccessPoints.Count > 0) NetworkAnalyst.net.UpdateWeight(doc, updated_ids, _Name, _Value);
            if (NetworkAnalyst.net.Edges.Count > 0) NetworkAnalyst.net.UpdateEdgeWeight( updated_ids, _Name, _Value);
            return Result.Success;
        }
    }
}
