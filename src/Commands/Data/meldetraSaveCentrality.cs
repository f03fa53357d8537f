using System;
using Rhino;
using Rhino.Commands;
using Eto.Drawing;
using Newtonsoft.Json;
namespace LANMEREN.Commands.Data
{
    /// <summary>
    /// Writes each access point's reach, gravity, straightness and betweenness values to its
    /// object's user strings.
    /// </summary>
    public class meldetraSaveCentrality : Command
    {
        public meldetraSaveCentrality()
        {
            Instance = this;
        }

        public static meldetraSaveCentrality Instance { get; private set; }

        public override string EnglishName => "meldetraSaveCentrality";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            foreach(var a in NetworkAnalyst.net.AccessPoints)
            {
                Guid id = a.Key;
                AccessPoint ap = a.Value;
                // Values are set on a copy, which is then written back to the object.
                var atts = ap.objRef.Object().Attributes.Duplicate();
                // Each group is written only when it has been computed.
                if (ap.HasCentrality)
                {
                    atts.SetUserString(NetworkAnalyst.net.key_name_reach, ap.Reach.ToString());
                    atts.SetUserString(NetworkAnalyst.net.key_name_gravity, ap.Gravity.ToString());
                    atts.SetUserString(NetworkAnalyst.net.key_name_straightness, ap.Straightness.ToString());
                }
                if (ap.HasBetweenness)
                {
                    atts.SetUserString(NetworkAnalyst.net.MELDETRAAttributeNames[3], ap.Betweenness.ToString());
                }
                doc.Objects.ModifyAttributes(id, atts, true);
            }

            return Result.Success;
        }
    }
}
