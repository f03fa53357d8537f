/*
 * Lets the user pick point objects and removes them from the network's destinations through
 * RemoveDestinations, passing their ids as a set with two true flags. Cancelling, or a null
 * result, ends with Success and no change.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.DocObjects;


namespace LANMEREN.Commands.Interfaces
{
    public class meldetraRemoveDestinations : Command
    {
        public meldetraRemoveDestinations()
        {
            Instance = this;
        }

        public static meldetraRemoveDestinations Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "meldetraRemoveDestinations"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            // The selection is cleared first so that only points picked at this prompt are used.
            // With acceptNothing set to true, the user may also finish without picking anything.
            Result rcGetPoints = RhinoGet.GetMultipleObjects("Select points to remove them from destinations", true, ObjectType.Point, out ObjRef[] objRefs);

            if (rcGetPoints == Rhino.Commands.Result.Cancel)
                return Rhino.Commands.Result.Success;

            if (objRefs == null)
                return Rhino.Commands.Result.Success;

            // A HashSet drops duplicate ids before they reach RemoveDestinations.
            HashSet<Guid> removePoints = new HashSet<Guid>();
            foreach (ObjRef objref in objRefs)
            {
                removePoints.Add(objref.ObjectId);        
            }

            NetworkAnalyst.net.RemoveDestinations(removePoints, true, true);
            return Rhino.Commands.Result.Success;
        }
    }
}
