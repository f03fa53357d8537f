/*
 * Runs the network's greedy solver for every origin and destination pair and prints each route's
 * distance and the time the call took. The search radius is asked first. One set of selected ids
 * is shared across all calls, and after each call the document selection is replaced by that set.
 */
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MELDETRA.Core;

namespace LANMEREN.Commands.Solvers
{
    [System.Runtime.InteropServices.Guid("b869e24b-307e-47be-ba38-64716324981f")]
    public class meldetraSolveGreedy : Command
    {
        static meldetraSolveGreedy _instance;
        double radius = 300;

        public meldetraSolveGreedy()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraSolveGreedy command.</summary>
        public static meldetraSolveGreedy Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraSolveGreedy"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A failed or cancelled prompt prints "Exit" and stops the command. The radius starts
            // at 300 and is kept across runs of this instance.
            if (RhinoGet.GetNumber("Radius", false, ref radius) != Rhino.Commands.Result.Success)
            {
                RhinoApp.WriteLine("Exit");
                return Result.Cancel;
            }

            var selected = new HashSet<Guid>();

            // The number of calls is Origins times Destinations; for example, 3 origins and 4
            // destinations give 12 solves. If either set is empty, nothing is printed and the
            // command still succeeds.
            foreach (var origin in NetworkAnalyst.net.Origins)
            {
                foreach (var destination in NetworkAnalyst.net.Destinations)
                {
                    DateTime time_start = DateTime.Now;
                    // selected is created once and passed by reference, so whatever SolveGreedy
                    // leaves in it carries over to the next pair.
                    Path route = NetworkAnalyst.net.SolveGreedy(origin, destination, 1, radius, ref selected);
                    DateTime time_end = DateTime.Now;
                    TimeSpan span = time_end - time_start;
                    RhinoApp.WriteLine(route.Distance.ToString());
                    // The elapsed time is wall-clock milliseconds taken from DateTime.Now around
                    // the single call.
                    RhinoApp.WriteLine("{0}", span.TotalMilliseconds);
                    doc.Objects.UnselectAll();
                    doc.Objects.Select(selected);
                }
            }

            return Result.Success;
        }
    }

}
