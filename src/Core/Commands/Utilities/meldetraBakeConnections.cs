/*
 * Adds to the document the connection segment of each access point in the shared network, plus a
 * point at the segment's From end. Before that it checks the license and that the network is
 * built. A failed check prints a message and still ends with Success, so callers see no failure
 * result.
 */
using Rhino;
using Rhino.Commands;
using System;
using System.Collections.Generic;

namespace LANMEREN.Core.Commands.Utilities
{
    public class meldetraBakeConnections : Command
    {
        static meldetraBakeConnections _instance;
        public meldetraBakeConnections()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraBakeConnections command.</summary>
        public static meldetraBakeConnections Instance => _instance;

        public override string EnglishName => "meldetraBakeConnections";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }

            if(NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running Betweenness.");
                return Result.Success;
            }

            foreach(KeyValuePair<Guid, AccessPoint> pair in NetworkAnalyst.net.AccessPoints)
            {
                var ap = pair.Value;
                // Connections not longer than the model's absolute tolerance are skipped. With a
                // tolerance of 0.001, the zero-length connection of a point lying on the network
                // adds nothing.
                if (ap.Connection.Length > doc.ModelAbsoluteTolerance)
                {
                    doc.Objects.AddLine(ap.Connection);
                    doc.Objects.AddPoint(ap.Connection.From);
                }
            }

            doc.Views.Redraw();

            return Result.Success;
        }
    }
}
