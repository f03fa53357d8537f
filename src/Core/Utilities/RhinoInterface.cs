using System;
using System.Linq;
using Rhino;
using Rhino.DocObjects;

namespace LANMEREN.Core.Utilities
{
    /// <summary>
    /// Layer and attribute helpers over the Rhino document.
    /// </summary>
    public static class RhinoInterface
    {
        /// <summary>
        /// The index of the layer with this name (under parent_name, when given), created if it
        /// does not exist yet.
        /// </summary>
        public static int Layer(RhinoDoc doc, string name, string parent_name = null)
        {
            Guid parent_id = parent_name == null ? Guid.Empty : doc.Layers[Layer(doc, parent_name)].Id;
            var layer = doc.Layers.FirstOrDefault(l => l.Name == name && l.ParentLayerId == parent_id);
            if (layer != null) return layer.Index;
            return doc.Layers.Add(new Rhino.DocObjects.Layer { Name = name, ParentLayerId = parent_id });
        }

        /// <summary>
        /// Moves the object onto the layer; redraw redraws the views after.
        /// </summary>
        public static bool ObjectLayer(RhinoDoc doc, Guid id, int layer_index, bool redraw)
        {
            var obj = doc.Objects.Find(id);
            if (obj == null) return false;
            var attributes = obj.Attributes.Duplicate();
            attributes.LayerIndex = layer_index;
            bool done = doc.Objects.ModifyAttributes(id, attributes, true);
            if (redraw) doc.Views.Redraw();
            return done;
        }

        /// <summary>
        /// Sets the user string on a copy of the object's attributes and writes the copy back.
        /// </summary>
        public static bool ObjectUserString(RhinoDoc doc, Guid id, string key, string value)
        {
            var obj = doc.Objects.Find(id);
            if (obj == null) return false;
            var attributes = obj.Attributes.Duplicate();
            attributes.SetUserString(key, value);
            return doc.Objects.ModifyAttributes(id, attributes, true);
        }

        /// <summary>
        /// The user string whose key reads as this weight name (see IO.TryWeightName), or null.
        /// ParseWeights renames keys only on a duplicate, so the key may be spelled otherwise than
        /// the weight name.
        /// </summary>
        public static string WeightUserString(ObjectAttributes attributes, string weight_name)
        {
            string value = null;
            foreach (var key in attributes.GetUserStrings().AllKeys)
                if (IO.TryWeightName(key, out string key_name) && key_name == weight_name) value = attributes.GetUserString(key);
            return value;
        }
    }
}
