/*
 * Stores a user-typed text value on each selected object under a user-named key. The command first
 * asks for objects, then loops on a Name prompt that has a Safe lowercasing toggle. It leaves that
 * loop only when LANMEREN.Core.Utilities.IO.TryWeightName accepts the name, and then asks for the
 * text. Name and Safe are static fields, so a later run in the same session offers the previous
 * name as the default. Every selected object receives the same name/text pair.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LANMEREN.Commands.Data
{
    [System.Runtime.InteropServices.Guid("033bd116-b5df-4031-bc24-152eac393b4f")]
    public class meldetraAddText : Rhino.Commands.Command
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the last command object created.
        /// </summary>
        private static meldetraAddText _instance;
        public meldetraAddText()
        {
            _instance = this;
        }
        public static meldetraAddText Instance
        {
            get { return _instance; }
        }
        public override string EnglishName => "meldetraAddText";
        /// <summary>
        /// Kept across runs within the session; the stored name is reused when the user presses
        /// Enter without typing.
        /// </summary>
        static string _Name = "";
        static bool _Safe = false;
        protected override Result RunCommand(RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            //Just run once

            Result result = RhinoGet.GetMultipleObjects("Objects ", acceptNothing: true, Rhino.DocObjects.ObjectType.AnyObject, out Rhino.DocObjects.ObjRef[] objRefs);
            // No selection gives a null array, and the command ends successfully before any
            // prompt.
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
                // Empty input reuses the stored name (lowercased first if Safe is on); if no name
                // is stored, the same prompt is shown again.
                if (gr == GetResult.Nothing)
                {
                    //This allows for reset of name, but it takes two tries.
                    if (_Name == "") // background use
                    {
                        continue;
                    }
                    if (_Safe) _Name = _Name.ToLower();
                    if (LANMEREN.Core.Utilities.IO.TryWeightName(_Name, out name))
                    {
                        //Name is fine, check all names are correct
                        break;
                    }
                    RhinoApp.WriteLine("\n{0} is not a valid name. \nName can not have whitespace or start with _.\nCount and None are reserved names. \nName can not be a number.", _Name);
                    // The rejected name is dropped, so pressing Enter next will not retry it.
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
                    // Safe lowercases before validation, so the stored key is the lowercased form,
                    // for example Label becomes label.
                    if (_Safe) _Name = _Name.ToLower();
                    if (LANMEREN.Core.Utilities.IO.TryWeightName(_Name, out name))
                    {
                        break;
                    }
                    RhinoApp.WriteLine("\n{0} is not a valid name. \nName can not have whitespace or start with _.\nCount and None are reserved names. \nName can not be a number.", _Name);
                    _Name = "";
                }
                if (gr == GetResult.Option)
                {
                    var ind = gs.OptionIndex();
                    // Only the Safe option exists; changing it updates the static flag and returns
                    // to the Name prompt.
                    if (ind == index_safe) _Safe = safe.CurrentValue;
                }
            }
            //Name assigned and is an acceptable name.
            string text = "";
            // The text prompt comes only after a valid name, and it does not accept an empty
            // answer.
            result = RhinoGet.GetString("Text ",false, ref text);
            // Cancelling the text prompt still reports success, but nothing is written to any
            // object.
            if (result == Result.Cancel) return Result.Success;
            foreach (var objRef in objRefs)
            {
                // The same key and text go onto every selected object through ObjectUserString.
                LANMEREN.Core.Utilities.RhinoInterface.ObjectUserString(doc, objRef.ObjectId, _Name, text);
            }
            return Result.Success;
        }
    }
}
