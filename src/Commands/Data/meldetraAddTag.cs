/*
 * Lets the user tag the selected objects by storing the value "true" under a user-string key that
 * the user names. The command first asks for objects, then loops on a Name prompt until a name
 * passes LANMEREN.Core.Utilities.IO.TryWeightName. The loop also offers a Safe toggle that
 * lowercases the name before it is checked. The accepted name and the Safe setting are static, so
 * the next run in the same session starts from them.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LANMEREN.Commands.Data
{
    [System.Runtime.InteropServices.Guid("8ce35da8-8d49-4044-acea-cb0a16d466ea")]
    public class meldetraAddTag : Rhino.Commands.Command
    {
        /// <summary>
        /// Holds the most recently constructed command object, which Instance returns.
        /// </summary>
        private static meldetraAddTag _instance;
        public meldetraAddTag()
        {
            _instance = this;
        }
        public static meldetraAddTag Instance
        {
            get { return _instance; }
        }
        public override string EnglishName => "meldetraAddTag";

        /// <summary>
        /// Static, so the last accepted name and the Safe choice carry over between runs in one
        /// session; the name is also shown as the prompt default.
        /// </summary>
        static string _Name = "";
        static bool _Safe = false;

        protected override Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            //Just run once

            Result ignore = RhinoGet.GetMultipleObjects("Objects ", true,Rhino.DocObjects.ObjectType.AnyObject ,out Rhino.DocObjects.ObjRef[] objRefs);
            // With nothing selected, objRefs is null and the command ends as a success without
            // asking for a name.
            if (objRefs == null) return Result.Success;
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
                // Enter without typing: with no stored name the prompt repeats; otherwise the
                // stored name is lowercased when Safe is on and validated as if it were typed.
                if (gr == GetResult.Nothing)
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
                    // Clearing the name after a failed check means the next empty Enter re-prompts
                    // instead of retrying the same rejected name.
                    _Name = "";

                }
                // Cancel at the name prompt stops the command; nothing is written.
                if (gr == GetResult.Cancel)
                {
                    return Result.Cancel;
                }
                if (gr == GetResult.String)
                {
                    _Name = gs.StringResult();
                    // Example: with Safe on, typing Roads stores and validates roads.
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
                    // The toggle only updates _Safe and the loop keeps prompting; the new setting
                    // applies at the next name check.
                    if (ind == index_safe)  _Safe = safe.CurrentValue;
                }
            }
            //Name assigned and is an acceptable name.
            foreach (var objRef in objRefs)
            {
                // Each selected object gets the fixed value "true" stored under the accepted name
                // as its key.
                LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, objRef.ObjectId, _Name, "true");
            }
            return Result.Success;
        }
    }
}
