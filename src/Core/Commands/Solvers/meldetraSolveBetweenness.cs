/*
 * Registers the meldetraBetweenness command; after a license check it only prints that
 * meldetraPatronageBetweenness replaces it and returns without computing anything.
 */
using System;

using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input.Custom;

using LANMEREN.Commands.Interfaces;

namespace LANMEREN.Core.Commands.Solvers
{
    [System.Runtime.InteropServices.Guid("6bc2afe9-11a3-487c-a703-fc346671e570")]
    public class meldetraSolveBetweenness : Command
    {
        private static meldetraSolveBetweenness _instance;
        public meldetraSolveBetweenness()
        {
            _instance = this;
        }

        public static meldetraSolveBetweenness Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraBetweenness"; }
        }


        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            // An expired license returns Success after its message, while the normal path returns
            // Cancel.
            if(!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }

            RhinoApp.WriteLine("meldetraBetweenness is deprecated use meldetraPatronageBetweenness");
            return Result.Cancel;
        }
    }
}
