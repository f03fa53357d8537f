/*
 * Computes partial gravity over the built network from its origins, using a search radius, a decay
 * beta and an optional weight. RunCommand checks the license and that the network is built, then
 * asks for the radius, weight and beta while results display is suppressed through
 * NetworkAnalyst.e.IgnoreResults. It then builds the local distance map, the adjacency within the
 * radius and the gravity values. Settings live in static fields, so they persist between runs but
 * are not saved in the document.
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
using System.Linq;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using MELDETRA.Core;

namespace LANMEREN.Commands.Solvers
{
    [System.Runtime.InteropServices.Guid("74304579-c0e0-46b7-bc62-2ba506aff141")]
    public class meldetraSolvePartialGrevity : Command
    {
        static meldetraSolvePartialGrevity _instance;
        /// <summary>
        /// The saved radius and beta become the prompt defaults on the next run.
        /// </summary>
        static string _WeightName = "";
        static int _WeightIndex = -1;
        static double _Radius = 200;
        static double _Beta = 0.001;
        public meldetraSolvePartialGrevity()
        {
            _instance = this;

        }

        ///<summary>The only instance of the meldetraSolvePartialGrevity command.</summary>
        public static meldetraSolvePartialGrevity Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraSolvePartialGrevity"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }

            // The weight index comes from _WeightName if the network has that name, and otherwise
            // from Count. If Count is absent too, the index stays -1.
            if (NetworkAnalyst.net.WeightNames.Contains(_WeightName))
            {
                _WeightIndex = NetworkAnalyst.net.WeightNames.IndexOf(_WeightName);
            }
            else
            {
                _WeightIndex = -1;
            }
            if (_WeightIndex == -1)
            {
                _WeightIndex = NetworkAnalyst.net.WeightNames.IndexOf("Count");
            }



            // A network marked dirty must be rebuilt first; the command stops with a message and
            // changes nothing.
            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running centrality.");
                return Result.Success;
            }

            // InSelection is true only while the selection is cleared. IgnoreResults stays true
            // from here until each later exit, and every one of those exits sets it back to false
            // and redraws.
            NetworkAnalyst.e.InSelection = true;

            doc.Objects.UnselectAll();

            NetworkAnalyst.e.InSelection = false;
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();
            GetNumber radioSearch = new GetNumber();
            radioSearch.AcceptNothing(true);
            radioSearch.SetCommandPrompt(" Search Radius ");
            radioSearch.SetDefaultNumber(_Radius);

            string[] weightNames = NetworkAnalyst.net.WeightNames.ToArray();
            int LocationWeightIndex = radioSearch.AddOptionList("Weight", weightNames, _WeightIndex);

            OptionDouble numberBeta = new OptionDouble(_Beta);
            int betaIndex = radioSearch.AddOptionDouble("Beta", ref numberBeta);
            // A typed number sets the radius, and Enter keeps the previous one; both end the
            // prompt. Option picks update the weight or beta and show the prompt again.
            for (; ; )
            {
                doc.Views.Redraw();
                GetResult res = radioSearch.Get();
                if (res == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
                if (res == GetResult.Nothing) break;
                if (res == GetResult.Number)
                {
                    _Radius = radioSearch.Number();
                    break;
                }

                if (res == GetResult.Option)
                {
                    var opIdx = radioSearch.OptionIndex();
                    if (opIdx == LocationWeightIndex)
                        _WeightIndex = radioSearch.Option().CurrentListOptionIndex;
                    else if (opIdx == betaIndex)
                        _Beta = numberBeta.CurrentValue;
                    else continue;
                }
            }

            // Missing origins or destinations are reported only after the prompt, so the radius
            // and beta just chosen are still kept in the statics.
            if (NetworkAnalyst.net.Origins.Count == 0)
            {
                RhinoApp.WriteLine("Origins are missing");
                NetworkAnalyst.e.IgnoreResults = false;
                doc.Views.Redraw();
                return Result.Success;
            }
            if (NetworkAnalyst.net.Destinations.Count == 0)
            {
                RhinoApp.WriteLine("Destinations are missing");
                NetworkAnalyst.e.IgnoreResults = false;
                doc.Views.Redraw();
                return Result.Success;
            }
            NetworkAnalyst.net.BuildNodeLocalDistanceMap(true);
            NetworkAnalyst.net.BuildAdjacencyDev(_Radius, true);

            // Choosing Count uses the overload without a weight name. Any other choice passes the
            // name from the weightNames array taken before the prompt, so the index picked there
            // maps to the same name.
            if (_WeightIndex == NetworkAnalyst.net.WeightNames.IndexOf("Count"))
            {
                NetworkAnalyst.net.BuildPartialGravityDev(NetworkAnalyst.net.Origins, _Radius, _Beta, decayMode: (int)Network._betweeness_decay_mode.Exponential);
            }
            else
            {
                NetworkAnalyst.net.BuildPartialGravityDev(NetworkAnalyst.net.Origins, _Radius, _Beta, 1, true, weightNames[_WeightIndex], decayMode: (int)Network._betweeness_decay_mode.Exponential);
            }

            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
            // The license tick is reached only when the computation has run.
            License.Tick("PartialGrevity");
            return Result.Success;
        }



    }

}
