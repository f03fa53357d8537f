/*
 * Detaches the network analyst's handlers from Rhino document, idle, display and close events,
 * then clears the network and hides the status bar progress meter. The handlers are removed before
 * CleanNetwork runs, so the cleanup happens with those events no longer routed to them.
 */
using System;
using System.Runtime.InteropServices;

using Rhino;
using Rhino.DocObjects;

using Rhino.Commands;
using Rhino.Input.Custom;
using Rhino.UI;

namespace LANMEREN.Commands.Interfaces
{
    [Guid("4de1a650-9fd1-4a6c-a02f-3b4b87d5ed0f")]
    public class meldetraKillNetwork : Command
    {
        static meldetraKillNetwork _instance;
        public meldetraKillNetwork()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static meldetraKillNetwork Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraRemoveNetwork"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // Each -= must name the same handler that was added. Removing a handler that is not
            // attached has no effect.
            RhinoDoc.ReplaceRhinoObject -= NetworkAnalyst.e.OnChange;
            RhinoDoc.DeleteRhinoObject -= NetworkAnalyst.e.OnObjectDeleting;
            RhinoDoc.AddRhinoObject -= NetworkAnalyst.e.OnObjectAdding;
            RhinoApp.Idle -= NetworkAnalyst.e.OnIdle;
            Rhino.Display.DisplayPipeline.DrawForeground -= NetworkAnalyst.e.OnDrawing;
            RhinoDoc.CloseDocument -= NetworkAnalyst.e.OnClosing;

            NetworkAnalyst.net.CleanNetwork();

            StatusBar.HideProgressMeter();


            return Rhino.Commands.Result.Success;
        }
    }
}
