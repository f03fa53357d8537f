/*
 * Asks which network weight to sum, whether to keep existing values and a maximum distance, then
 * passes them to SumWeightsBySegment on the shared network along with a fixed group name. The
 * command stops at once when no license is present. The choices live in static fields, so they
 * carry over between runs in the same session but are not stored in the document.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using System;
using System.Runtime.InteropServices;
using MELDETRA.Core;

namespace LANMEREN.Core.Commands.Interfaces
{
    [Guid("75b5ec50-9fbd-4689-8516-0c527546ec0e")]
    public class meldetraSaveWeightsToCurves : Command
    {
        /// <summary>
        /// These static fields hold the last choices. The group name is never changed by this
        /// command.
        /// </summary>
        private static int _WeightIndex = -1;
        private static string _WeightName = "Count";
        private static int _GroupIndex = -1;
        private static string _GroupName = "_Empty";
        private static Boolean _KeepExisting = true;
        private static Double _MaxDistance = 1000;

        static meldetraSaveWeightsToCurves _instance;
        public meldetraSaveWeightsToCurves()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraSaveWeightsToCurves command.</summary>
        public static meldetraSaveWeightsToCurves Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraSaveWeightsToCurves"; }
        }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }
            #region Validation
            // A stored weight name that the network no longer lists falls back to "Count" before
            // its list index is looked up.
            if (!NetworkAnalyst.net.WeightNames.Contains(_WeightName)) _WeightName = "Count";
            _WeightIndex = NetworkAnalyst.net.WeightNames.IndexOf(_WeightName);
            #endregion Validation
            #region user input
            GetString gWeightName = new GetString();
            gWeightName.AcceptNothing(true);
            gWeightName.SetCommandPrompt(" SaveWeightToCurves ");

            // The array is captured once, so the index returned by the list option maps straight
            // back to a name.
            String[] weights = NetworkAnalyst.net.WeightNames.ToArray();
            int wIndex = gWeightName.AddOptionList("Weight", weights, _WeightIndex);

            OptionToggle okeepExising = new OptionToggle(_KeepExisting, "Off", "On");
            int ikeepExisiting = gWeightName.AddOptionToggle("KeepExisting", ref okeepExising);

            // The distance option has a lower limit of 0.
            OptionDouble omaxDistance = new OptionDouble(_MaxDistance, true, 0);
            int imaxDistance = gWeightName.AddOptionDouble("MaxDistance", ref omaxDistance);

            for (; ; )
            {
                // The views are redrawn before each prompt, so the display is current while
                // options are changed.
                doc.Views.Redraw();

                GetResult res = gWeightName.Get();
                // Cancel clears the IgnoreResults flag, redraws and ends without summing anything.
                if (res == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
                else if (res == GetResult.Nothing)
                {
                    // Only Enter leaves the loop and starts the summing. Each option pick updates
                    // one static field and shows the prompt again.
                    break;
                }
                else if (res == GetResult.Option)
                {
                    int lIndex = gWeightName.OptionIndex();
                    if (lIndex == wIndex)
                    {
                        _WeightIndex = gWeightName.Option().CurrentListOptionIndex;
                        _WeightName = weights[_WeightIndex];
                    }
                    else if (lIndex == ikeepExisiting)
                    {
                        _KeepExisting = okeepExising.CurrentValue;
                    }
                    else if (lIndex == imaxDistance)
                    {
                        _MaxDistance = omaxDistance.CurrentValue;
                    }
                }
            }
            #endregion user input
            // The fixed group name "_Empty" is passed with the chosen weight, the keep flag and
            // the distance.
            NetworkAnalyst.net.SumWeightsBySegment(_WeightName, _GroupName, doc, _KeepExisting, _MaxDistance);
            return Result.Success;
        }

    }
}
