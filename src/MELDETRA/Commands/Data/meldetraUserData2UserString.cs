using System;
using Rhino;
using Rhino.Commands;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;

namespace MELDETRA.Commands.Data
{
    /// <summary>
    /// Copies every UserDictionary entry into a user string with the same key, then empties the
    /// dictionary.
    /// </summary>
    public class meldetraUserData2UserString : Command
    {
        public meldetraUserData2UserString()
        {
            Instance = this;
        }

        ///<summary>The only instance of the MyCommand command.</summary>
        public static meldetraUserData2UserString Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "meldetraUserData2UserString";


        //=================================================================================
        // Command Line processing
        //=================================================================================
        /// <summary>
        /// RunCommand converts Rhino object UserDictionaries
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] obRefs = new ObjRef[0];

            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // 1. Get objects or return
            Result go = RhinoGet.GetMultipleObjects("Objects", true, ObjectType.AnyObject, out obRefs);

            // Only Cancel returns here; the null check covers other failed picks.
            if (go == Result.Cancel)
                return Result.Success;

            if (obRefs == null)
                return Result.Success;

            // 2. Convert each item
            foreach (ObjRef objRef in obRefs)
            {
                // Changes go to a copy and take effect through ModifyAttributes.
                ObjectAttributes atts = objRef.Object().Attributes.Duplicate();

                foreach (String key in atts.UserDictionary.Keys)
                {
                    // Values become text via ToString; an existing user string with the same key
                    // is overwritten.
                    atts.SetUserString(key, atts.UserDictionary[key].ToString());
                }

                // Cleared after the loop, because removing entries while enumerating the keys
                // would break the enumeration.
                atts.UserDictionary.Clear();
                doc.Objects.ModifyAttributes(objRef.ObjectId, atts, true);
            }

            return Result.Success;
        }
    }

    /// <summary>
    /// The reverse conversion: each user string becomes a typed UserDictionary entry, and then the
    /// user strings are deleted.
    /// </summary>
    public class meldetraUserString2UserData : Command
    {
        public meldetraUserString2UserData()
        {
            Instance = this;
        }

        ///<summary>The only instance of the MyCommand command.</summary>
        public static meldetraUserString2UserData Instance { get; private set; }

        ///<returns>The command name as it appears on the Rhino command line.</returns>
        public override string EnglishName => "meldetraUserString2UserData";

        //=================================================================================
        // Command Line processing
        //=================================================================================
        /// <summary>
        /// RunCommand converts Rhino object UserDictionaries
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="mode"></param>
        /// <returns></returns>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] obRefs = new ObjRef[0];

            doc.Objects.UnselectAll();
            doc.Views.Redraw();

            // 1. Get objects or return
            Result go = RhinoGet.GetMultipleObjects("Objects", true, ObjectType.AnyObject, out obRefs);

            if (go == Result.Cancel)
                return Result.Success;

            if (obRefs == null)
                return Result.Success;

            // 2. Convert each item
            foreach (ObjRef objRef in obRefs)
            {
                ObjectAttributes atts = objRef.Object().Attributes.Duplicate();

                foreach (String key in atts.GetUserStrings().AllKeys)
                {
                    // This tries to infer the type of the content with a simple numeric check.
                    // This is fine until it potentially converts a number stored
                    // as a string into a number which was not the need case
                    double doubleVal;
                    int intVal;
                    // Double is tried first, so "42" is stored as the double 42.0 while "abc"
                    // stays a string.
                    if (double.TryParse(atts.GetUserString(key), out doubleVal))
                        atts.UserDictionary.Set(key, doubleVal);
                    else if (int.TryParse(atts.GetUserString(key), out intVal))
                        atts.UserDictionary.Set(key, intVal);
                    else
                        atts.UserDictionary.Set(key, atts.GetUserString(key));
                }

                // Deleted only after the loop, which still reads each string.
                atts.DeleteAllUserStrings();
                doc.Objects.ModifyAttributes(objRef.ObjectId, atts, true);
            }

            return Result.Success;
        }
    }
}
