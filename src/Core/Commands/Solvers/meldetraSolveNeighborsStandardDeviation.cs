/*
 * Runs BuildNSD over all origins for a chosen weight and search radius and saves the result under
 * a user-chosen name, NSD by default. The weight list comes from the network's current weight
 * names. The chosen weight, radius and save name live in static fields, so they carry over between
 * runs. After the prompt, origins and destinations must both be non-empty; adjacency is then
 * rebuilt for the radius before BuildNSD runs.
 */
using System;
using System.Collections.Concurrent;
using System.Linq;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Geometry;

using LANMEREN.Commands.Interfaces;

namespace LANMEREN.Core.Commands.Solvers
{
    [System.Runtime.InteropServices.Guid("582018fa-0faf-4b66-8159-1181461ac4fc")]
    public class meldetraSolveNeighborsStandardDeviation : Command
    {

        private static int _WeightIndex = -1;
        private static string _WeightName = "Count";
        private static string _SaveAsName = "NSD";
        private static double _SearchRadius = 100;



        private static meldetraSolveNeighborsStandardDeviation _instance;
        public meldetraSolveNeighborsStandardDeviation()
        {
            _instance = this;
        }

        public static meldetraSolveNeighborsStandardDeviation Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraSolveNSD"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {

            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }

            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running Betweenness.");
                return Result.Success;
            }




            doc.Objects.UnselectAll();
            NetworkAnalyst.e.InSelection = true;

            // A remembered weight name missing from the current network falls back to Count, so
            // the list option below starts on a valid entry.
            if (!NetworkAnalyst.net.WeightNames.Contains(_WeightName)) _WeightName = "Count";
            _WeightIndex = NetworkAnalyst.net.WeightNames.IndexOf(_WeightName);


            NetworkAnalyst.e.InSelection = false;
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();


            // A string prompt is used so that typed text, like Enter, ends the prompt and runs
            // with the current options.
            GetString get_value = new GetString();
            get_value.AcceptNothing(true);
            get_value.AcceptString(true);
            get_value.SetCommandPrompt("NSD");


            // The list options come from this snapshot of names, so CurrentListOptionIndex maps
            // back to a name through the same array.
            string[] options = NetworkAnalyst.net.WeightNames.ToArray();

            int weight_index = get_value.AddOptionList("Weight", options, _WeightIndex);

            // The radius option rejects values below 0.
            OptionDouble search_radius = new OptionDouble(_SearchRadius, true, 0);
            int _radius_ind = get_value.AddOptionDouble("Radius", ref search_radius);

            int _save_as_ind = get_value.AddOption("SaveAs");


            // Only Cancel aborts; option clicks loop, and Enter or any string proceeds to the
            // calculation.
            while (true)
            {
                GetResult rc = get_value.Get();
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
                else if (rc == GetResult.String)
                {
                    break;
                }



                else if (rc == GetResult.Option)
                {
                    int option_ind = get_value.OptionIndex();

                    if (option_ind == weight_index)
                    {
                        _WeightIndex = get_value.Option().CurrentListOptionIndex;
                        _WeightName = options[_WeightIndex];
                    }
                    else if (option_ind == _radius_ind)
                    {
                        _SearchRadius = search_radius.CurrentValue;
                    }
                    else if (option_ind == _save_as_ind)
                    {
                        // The previous name is kept so that a cancelled name prompt restores it;
                        // the ref argument also gives the prompt the current name as its default.
                        string old_name = _SaveAsName;

                        Result _r = RhinoGet.GetString("Name", true, ref _SaveAsName);
                        
                        if (_r == Result.Cancel)
                        {
                            _SaveAsName = old_name;
                        }
                    }
                }
                }

            // Checked after the prompt, so these messages appear only once the user has confirmed
            // the options.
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


            System.DateTime prev = System.DateTime.Now;
            // Adjacency is rebuilt for the search radius with the turn penalty off before BuildNSD
            // reads it.
            NetworkAnalyst.net.BuildAdjacencyDev(_SearchRadius, true, false, false, 45, 10);
            Statistics stats = NetworkAnalyst.net.BuildNSD(doc, NetworkAnalyst.net.Origins, _WeightName, _SaveAsName, _SearchRadius);
            System.DateTime now = System.DateTime.Now;

            TimeSpan calcs = now - prev;
            // Only slow runs are reported: 750 ms prints 0.750 [s], while 400 ms prints nothing.
            if(calcs.TotalMilliseconds > 500) RhinoApp.WriteLine("NSD was calculated in {0:0.000} [s]", calcs.TotalSeconds);


            License.Tick("NSD");

            // IgnoreResults set before the prompt is cleared here, followed by a redraw.
            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
            return Result.Success;
        }
    }

}
