/*
 * Lets the user pick point objects and removes them as observers from the network with
 * RemoveObserver. The selection is cleared and the view redrawn first, so only points picked at
 * this prompt are used. Cancel, or a null result, ends with Success and no change.
 */
using System;
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.Input;
using Rhino.DocObjects;


namespace LANMEREN.Commands.Interfaces
{
    public class meldetraRemoveObservers : Command
    {
        public meldetraRemoveObservers()
        {
            Instance = this;
        }

        public static meldetraRemoveObservers Instance
        {
            get; private set;
        }

        public override string EnglishName
        {
            get { return "meldetraRemoveObservers"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            doc.Objects.UnselectAll();
            doc.Views.Redraw();
            Result rcGetPoints = RhinoGet.GetMultipleObjects("Select points to remove them from observers", true, ObjectType.Point, out ObjRef[] objRefs);

            if (rcGetPoints == Rhino.Commands.Result.Cancel)
                return Rhino.Commands.Result.Success;

            if (objRefs == null)
                return Rhino.Commands.Result.Success;
            // Collected into a HashSet, so a point picked twice is passed only once.
            HashSet<Guid> originPoints = new HashSet<Guid>();
            foreach (ObjRef objref in objRefs)
            {
                originPoints.Add(objref.ObjectId);
            }
            
            NetworkAnalyst.net.RemoveObserver(originPoints,  true);

            return Rhino.Commands.Result.Success;
        }
    }
}
