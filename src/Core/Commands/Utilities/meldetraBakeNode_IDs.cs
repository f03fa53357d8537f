/*
 * Places a text dot showing each node's key at that node's point, for every node of the shared
 * network, so node keys can be read in the viewport. It makes no license or built-network check
 * and does not redraw the views itself.
 */
using Rhino;
using Rhino.Commands;

namespace LANMEREN.Core.Commands.Utilities
{
    public class meldetraBakeNode_IDs : Command
    {
        static meldetraBakeNode_IDs _instance;
        public meldetraBakeNode_IDs()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraBakeNode_IDs command.</summary>
        public static meldetraBakeNode_IDs Instance => _instance;

        public override string EnglishName => "meldetraBakeNode_IDs";

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            foreach (var pair in NetworkAnalyst.net.Nodes)
            {
                var node = pair.Value;
                doc.Objects.AddTextDot(pair.Key.ToString(), node.Point);
            }

            return Result.Success;
        }
    }
}
