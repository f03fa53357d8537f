/*
 * Asks the shared network to recompute its weights from the document, passing a new, empty set of
 * removed edge ids.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.DocObjects;



namespace LANMEREN.Commands.Interfaces
{
    public class meldetraRebuildWeights : Command
    {


        public meldetraRebuildWeights()
        {
            Instance = this;
        }

        public static meldetraRebuildWeights Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "meldetraRebuildWeights"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Created fresh and left empty on each run, so UpdateWeights receives no removed edge
            // ids from this command.
            HashSet<Guid> removedEdges = new HashSet<Guid>();



            NetworkAnalyst.net.UpdateWeights(doc, removedEdges);

            return Rhino.Commands.Result.Success;
        }
    }
}
