/*
 * Runs BuildClosestDestination for all origins within a user-chosen search radius and registers
 * its result as the weight _ClosestDestinationDist. The order is fixed: license, weight-name and
 * dirty-network checks, the radius prompt, then origin and destination checks. Adjacency is
 * rebuilt for the radius before the solver runs. Afterwards every origin becomes a member of the
 * new weight, and that weight is made active and its gradient built. The radius lives in a static
 * field, so it carries over between runs in a session.
 */
using System;
using System.Collections.Generic;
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
    [System.Runtime.InteropServices.Guid("0a3eda0f-e8f6-4349-aac2-f5544c6e3206")]
    public class meldetraSolveClosestDestination : Command
    {
        /// <summary>
        /// Static fields keep their values between runs; radius_value starts at 600 and each typed
        /// number replaces it.
        /// </summary>
        private static int _WeightIndex = -1;
        private static string _WeightName = "Count";
        private static double radius_value = 600;




        private static double beta = 0.001;

        private static bool compute_reach = true;
        private static bool compute_gravity = true;

        private static bool compute_closeness = true;
        private static bool compute_straitness = true;

        private static double alpha = 1.0;



        private static meldetraSolveClosestDestination _instance;
        public meldetraSolveClosestDestination()
        {
            _instance = this;
        }

        public static meldetraSolveClosestDestination Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraSolveClosestDestination"; }
        }


        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }


            // A remembered weight name that is missing from the current network falls back to
            // Count before its index is looked up.
            if (!NetworkAnalyst.net.WeightNames.Contains(_WeightName)) _WeightName = "Count";
            _WeightIndex = NetworkAnalyst.net.WeightNames.IndexOf(_WeightName);


            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running centrality.");
                return Result.Success;
            }

            NetworkAnalyst.e.InSelection = true;
            doc.Objects.UnselectAll();



            NetworkAnalyst.e.InSelection = false;
            // IgnoreResults stays set while the prompt is open; it is cleared on every exit after
            // this point, including cancel and missing origins or destinations.
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();

            GetNumber get_radius = new GetNumber();
            get_radius.AcceptNothing(true);
            get_radius.SetCommandPrompt(" Search Radius ");
            get_radius.SetDefaultNumber(radius_value);


            // A number or Enter ends the loop, and Enter keeps the previous radius.
            while (true)
            {
                doc.Views.Redraw();
                GetResult rc = get_radius.Get();
                if (rc == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
                else if (rc == GetResult.Nothing)
                {
                    break;
                }
                else if (rc == GetResult.Number)
                {
                    radius_value = get_radius.Number();
                    break;
                }
                else if (rc == GetResult.Option)
                {
                    int option_ind = get_radius.OptionIndex();
                }
            }


            // Checked after the prompt, so a missing origin or destination set ends the command
            // only after a radius was entered.
            if (NetworkAnalyst.net.Origins.Count == 0)
            {
                RhinoApp.WriteLine("Origins are missing");
                NetworkAnalyst.e.IgnoreResults = false;
                doc.Views.Redraw();

                return Result.Success;
            }
            else if (NetworkAnalyst.net.Destinations.Count == 0)
            {
                RhinoApp.WriteLine("Destinations are missing");
                NetworkAnalyst.e.IgnoreResults = false;
                doc.Views.Redraw();

                return Result.Success;
            }



            System.DateTime time1 = System.DateTime.Now;
            // Adjacency is rebuilt for the radius with the turn penalty flag false, alongside
            // fixed 45 and 10 turn arguments.
            NetworkAnalyst.net.BuildAdjacencyDev(radius_value, true, false, false, 45, 10);
            string dname = "_ClosestDestinationDist";
            Statistics stats = NetworkAnalyst.net.BuildClosestDestination(doc, NetworkAnalyst.net.Origins, radius_value, dname);
            System.DateTime time2 = System.DateTime.Now;
            TimeSpan calcs = time2 - time1;
            NetworkAnalyst.net.AddWeightName(dname);

            // The member set is created on first use, and each origin id is added to it; because
            // it is a HashSet, re-running adds no duplicates.
            if (!NetworkAnalyst.net.WeightPointMembers.ContainsKey(dname))
            {
                NetworkAnalyst.net.WeightPointMembers[dname] = new HashSet<Guid>();

            }

            foreach (Guid i in NetworkAnalyst.net.Origins)
            {
                NetworkAnalyst.net.WeightPointMembers[dname].Add(i);
            }

            if (!NetworkAnalyst.net.WeightNames.Contains(dname))
            {
                NetworkAnalyst.net.AddWeightName(dname);
            }


            // Live results are switched off and the new weight made active before its gradient is
            // built.
            LANMEREN.Commands.Interfaces.meldetraGraphicsSettings.UseLiveResults = false;
            NetworkAnalyst.net.ActiveWeightName = dname;
            NetworkAnalyst.net.BuildActiveWeightGradient(dname, true, true, true, false);


            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
            License.Tick("ClosestDestinationDist");
            return Result.Success;
        }
    }
}
