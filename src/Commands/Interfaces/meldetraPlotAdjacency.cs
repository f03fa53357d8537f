/*
 * Command that takes no input: it calls plotdAdjacencyTable on the shared network object and
 * reports success. The constructor records the instance that Rhino creates.
 */
using Rhino;
using Rhino.Commands;

namespace LANMEREN.Commands.Interfaces
{
    public class meldetraPlotAdjacency : Command
    {
        public meldetraPlotAdjacency() => Instance = this;

        ///<summary>The only instance of the meldetraPlotAdjacency command.</summary>
        public static meldetraPlotAdjacency Instance { get; private set; }

        public override string EnglishName => "meldetraPlotAdjacency";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            NetworkAnalyst.net.plotdAdjacencyTable();
            return Result.Success;
        }
    }
}
