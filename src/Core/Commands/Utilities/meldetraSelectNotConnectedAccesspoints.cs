/*
 * Replaces the current selection with every access point in the network that is not connected.
 */
using Rhino;
using Rhino.Commands;
using System.Collections.Generic;

namespace LANMEREN.Core.Commands.Utilities
{
    public class meldetraSelectNotConnectedAccesspoints: Command
    {
        private static meldetraSelectNotConnectedAccesspoints _instance;
        public meldetraSelectNotConnectedAccesspoints() { _instance = this; }
        public static meldetraSelectNotConnectedAccesspoints Instance { get { return _instance; } }
        public override string EnglishName { get { return "meldetraSelectNotConnectedAccesspoints"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            List<System.Guid> filtered = new List<System.Guid>();
            foreach (var item in NetworkAnalyst.net.AccessPoints)
            {
                // The dictionary keys are the object Guids that get selected.
                if (!item.Value.IsConnected)
                {
                    filtered.Add(item.Key);
                }
            }

            doc.Objects.UnselectAll();
            doc.Objects.Select(filtered);

            return Result.Success;
        }
    }
}
