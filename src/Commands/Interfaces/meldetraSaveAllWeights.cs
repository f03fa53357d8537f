/*
 * Calls SaveWeights on every access point in the shared network, in dictionary enumeration order,
 * then returns Success. With no access points it does nothing.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;

using Rhino;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;



namespace LANMEREN.Commands.Interfaces
{
    [Guid("db7d37d0-46e7-4cee-beeb-2bccc679b46e")]
    public class meldetraSaveAllWeights : Command
    {
        static meldetraSaveAllWeights _instance;
        public meldetraSaveAllWeights()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static meldetraSaveAllWeights Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraSaveAllWeights"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            // AccessPoints is enumerated directly, so SaveWeights must not add or remove access
            // points; changing the dictionary during enumeration throws InvalidOperationException.
            foreach(KeyValuePair<Guid, AccessPoint> kvp in NetworkAnalyst.net.AccessPoints)
            kvp.Value.SaveWeights();

            return Rhino.Commands.Result.Success;
        }
    }
}
