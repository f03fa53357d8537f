/*
 * Asks for a distance and selects every connected access point in the network whose
 * DistanceFromEdge exceeds it. The distance is saved to document settings as the next default.
 */
using Rhino;
using Rhino.Commands;
using System.Collections.Generic;

namespace LANMEREN.Core.Commands.Utilities
{
    public class meldetraSelectLongConnections: Command
    {
        private static meldetraSelectLongConnections _instance;
        public meldetraSelectLongConnections() { _instance = this; }
        public static meldetraSelectLongConnections Instance { get { return _instance; } }
        public override string EnglishName { get { return "meldetraSelectLongConnections"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            double d = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SelectLongConnections_Distance", 1);
            // The prompt starts at the saved distance, or 1 on a first run; any other outcome than
            // Success ends with Cancel.
            var gn = Rhino.Input.RhinoGet.GetNumber("LongerThan", true, ref d);
            if (gn != Result.Success) { return Result.Cancel; }
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SelectLongConnections_Distance", d);

            List<System.Guid> filtered = new List<System.Guid>();
            foreach (var item in NetworkAnalyst.net.AccessPoints)
            {
                if (item.Value.IsConnected)
                {
                    // Strictly greater: with d = 1, an access point at exactly 1 is not selected.
                    if (item.Value.DistanceFromEdge > d)
                    {
                        filtered.Add(item.Key);
                    }
                }
            }

            doc.Objects.UnselectAll();
            doc.Objects.Select(filtered);

            return Result.Success;
        }
    }
}
