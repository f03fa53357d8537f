/*
 * Removes one named user-dictionary entry from a set of picked objects. The names offered are the
 * sorted union of keys on those objects, leaving out keys that start with '_', and a typed name
 * can replace the pick. Objects that held the entry are passed with that name to
 * NetworkAnalyst.net's RemoveWeight and RemoveFlag when the network has access points or edges.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.DocObjects;
using System.Collections.Generic;
using System.Linq;
using Rhino.Input;
using Rhino.Input.Custom;

namespace LANMEREN.Commands.Data
{
    [System.Runtime.InteropServices.Guid("99d14674-b59f-48bf-9ae6-91f8afd7b612")]
    public class meldetraRemoveAttribute : Command
    {
        static meldetraRemoveAttribute _instance;
        public meldetraRemoveAttribute()
        {
            _instance = this;
        }

        public static meldetraRemoveAttribute Instance
            => _instance;

        public override string EnglishName => "meldetraRemoveAttribute";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            ObjRef[] rhobjs;
            // GetMultipleObjects accepts an empty pick; a null array then ends the command before
            // anything is read.
            var get_rc = Rhino.Input.RhinoGet.GetMultipleObjects("Objects ", true, ObjectType.AnyObject, out rhobjs);
            if (rhobjs == null)
                return Result.Success;

            RhinoApp.WriteLine("Collecting attribute names");
            HashSet<string> attributes = new HashSet<string>();
            foreach (var objref in rhobjs)
            {
                foreach (string key in objref.Object().Attributes.UserDictionary.Keys)
                {
                    // Keys starting with '_' are not offered in the list, but a typed name can
                    // still target one.
                    if (key.Substring(0, 1) == "_")
                    {
                        continue;
                    }
                    attributes.Add(key);
                }
            }

            if (attributes.Count == 0)
            {
                RhinoApp.WriteLine("These object do not hold any attributes.");
                return Result.Success;
            }
            // Sorting keeps the list order stable for the same objects; index 0, the first name,
            // is the default.
            string[] attributeNames = attributes.OrderBy(x => x).ToArray();
            int attributeNameIndex = 0;
            string attributeName = "";


            GetString getter = new GetString();
            getter.SetCommandPrompt("Pick or type attribute name");
            getter.AcceptNothing(true);
            int _opt_List = getter.AddOptionList("AttributeName", attributeNames, attributeNameIndex);
            while (true)
            {
                var rc = getter.Get();
                if (rc == Rhino.Input.GetResult.Cancel)
                {
                    return Result.Success;
                }
                else if (rc == GetResult.Option)
                {
                    int index = getter.OptionIndex();
                    if (index == _opt_List)
                        attributeNameIndex = getter.Option().CurrentListOptionIndex;
                    attributeName = attributeNames[attributeNameIndex];
                }
                else if (rc == GetResult.String)
                {
                    // A typed, non-blank name is used as given, even if no picked object has it; a
                    // blank string keeps the name picked from the list.
                    if (getter.StringResult().Trim() != "")
                    {
                        attributeName = getter.StringResult().Trim();
                    }
                    break;
                }
                else if (rc == GetResult.Nothing)
                {
                    break;
                }
            }
            // Enter without a pick or a typed name falls back to the list's current index, which
            // is the first name unless another was picked.
            if (attributeName == "")
                attributeName = attributeNames[attributeNameIndex];
            int objects_attribute_count = 0;
            int objects_count = 0;
            HashSet<Guid> goods = new HashSet<Guid>();
            foreach (var objref in rhobjs)
            {
                objects_count++;
                // Remove returns true only for objects that had the key, so the count and goods
                // cover just those objects.
                if (objref.Object().Attributes.UserDictionary.Remove(attributeName))
                {
                    objects_attribute_count++;
                    goods.Add(objref.ObjectId);
                }
            }

            // The network tables are updated only for those objects, and only when at least one
            // removal happened.
            if (objects_attribute_count > 0)
            {
                if (NetworkAnalyst.net.AccessPoints.Count > 0)
                {
                    NetworkAnalyst.net.RemoveWeight(doc, goods, attributeName);
                    NetworkAnalyst.net.RemoveFlag(goods, attributeName);
                }
                if(NetworkAnalyst.net.Edges.Count > 0)
                {
                    NetworkAnalyst.net.RemoveWeight(doc, goods, attributeName);
                }
            }

            RhinoApp.WriteLine("Attribute {0} is removed from {1} objects. Total number of objects were {2}.",
                attributeName, objects_attribute_count.ToString(), objects_count.ToString());
            return Result.Success;
        }
    }
}
