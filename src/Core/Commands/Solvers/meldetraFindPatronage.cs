/*
 * Runs a patronage analysis on the current network: it checks the license and network state, reads
 * saved settings from the document, and then collects the search radius, weights, decay and turn
 * options through a nested command-line prompt. Static fields keep the radius, the weight names
 * and the toggles between runs in the same session. The other options are read from document
 * settings on entry and written back once the prompt is accepted. After that, the distance map,
 * the adjacency and the partial gravity are rebuilt in that order, and SolvePatronage produces the
 * statistics that are printed. `NetworkAnalyst.e.IgnoreResults` is set while the prompt is open
 * and cleared on every exit path after that point.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.Input.Custom;
using MELDETRA.Core;

namespace LANMEREN.Core.Commands.Solvers
{
    [System.Runtime.InteropServices.Guid("f9048f31-1907-4e47-bbb9-ad32cf5dcf07")]
    public class meldetraFindPatronage : Command
    {
        /// <summary>
        /// Set by the constructor, so Instance returns the most recently constructed command
        /// object.
        /// </summary>
        static meldetraFindPatronage _instance;
        public meldetraFindPatronage()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraFindPatronage command.</summary>
        public static meldetraFindPatronage Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraFindPatronage"; }
        }


        /// <summary>
        /// Session-wide state. These statics survive between runs but are not stored in the
        /// document, unlike the Settings values read in RunCommand.
        /// </summary>
        private static int origin_weight_index_value = -1;
        private static int destination_weight_index_value = -1;
        private static string origin_weight_name = "";
        private static string destination_weight_name = "";
        /// <summary>
        /// Passed to SolvePatronage as the weight-patronage flag. No shown code changes it.
        /// </summary>
        private static bool _WeightPatronage = true; 
        private static bool _Normalize = false;
        /// <summary>
        /// Toggled by the Decay option and passed to SolvePatronage as the impedance flag.
        /// </summary>
        private static bool _ApplyImpedance = true;
        /// <summary>
        /// Recomputed before each solve from the chosen origin weight. It is true only when that
        /// weight is not "Count".
        /// </summary>
        private static bool _ApplyOriginWeight = true;
        /// <summary>
        /// Search radius in network distance units. Typing a number at the prompt replaces it, and
        /// pressing Enter keeps the value from the previous run, 800 on the first run.
        /// </summary>
        private static double radius_value = 800.0;
        private static bool nearest = false;

        /// <summary>
        /// Toggled by the CopyRestultsToMemory option and passed to SolvePatronage as its plot
        /// argument.
        /// </summary>
        private static bool plot = false;
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // An expired license prints a message and ends the command with Success, before any
            // state is touched.
            if (!License.HasLicense())
            {
                RhinoApp.WriteLine("Your license is expired.");
                return Result.Success;
            }
            // The weight selections live in static fields and carry over between runs. A stored
            // name is looked up again in WeightNames; one that is empty or no longer there drops
            // its index to -1, so it falls back to the default below.
            origin_weight_index_value = NetworkAnalyst.net.WeightNames.IndexOf(origin_weight_name);
            destination_weight_index_value = NetworkAnalyst.net.WeightNames.IndexOf(destination_weight_name);
            // An empty stored name is forced to -1 explicitly, so it falls back to "Count" below
            // whatever IndexOf returned for it.
            if (origin_weight_name == "") origin_weight_index_value = -1;
            if (destination_weight_name == "") destination_weight_index_value = -1;
            if (origin_weight_index_value == -1)
            {
                origin_weight_index_value = NetworkAnalyst.net.WeightNames.IndexOf("Count");
            }
            if (destination_weight_index_value == -1)
            {
                destination_weight_index_value = NetworkAnalyst.net.WeightNames.IndexOf("Count");
            }

            // Patronage needs a built network. This check runs after the weight indices are
            // resolved but before any selection or prompt.
            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running centrality.");
                return Result.Success;
            }


            bool hasChanged = false;
            NetworkAnalyst.e.InSelection = true;
            doc.Objects.UnselectAll();
            // When confirmation is enabled, the user may be asked to replace origins and
            // destinations first. A false return from either helper ends the command.
            if (LANMEREN.Commands.Interfaces.meldetraGraphicsSettings.Confirmation)
            {
                if (!CommandHelper.ReplaceOrigins(doc, ref hasChanged)) return Result.Success;
                if (!CommandHelper.ReplaceDestinations(doc, ref hasChanged)) return Result.Success;
            }
            // Preload default values
            bool Gravity = Settings.GetBool(doc, "MELDETRA.FindPatronage_Gravity", false);
            double plateau = Settings.GetDouble(doc, "MELDETRA.FindPatronage_plateau", 0.0);
            double intercept = Settings.GetDouble(doc, "MELDETRA.FindPatronage_intercept", 1000);
            double midpoint = Settings.GetDouble(doc, "MELDETRA.FindPatronage_midpoint", 300);
            double growth_rate = Settings.GetDouble(doc, "MELDETRA.FindPatronage_growth_rate", 0.01);
            int GravityMode_index = Settings.GetInteger(doc, "MELDETRA.FindPatronage_GravityMode_index", 0);
            // A stored mode index outside the enum range is reset to Exponential. For example, a
            // stored 7 exceeds Linear and a stored -1 is below zero, and both become Exponential.
            if (GravityMode_index > (int)Network._betweeness_decay_mode.Linear) GravityMode_index = (int)Network._betweeness_decay_mode.Exponential;
            if (GravityMode_index < 0) GravityMode_index = (int)Network._betweeness_decay_mode.Exponential;
            double beta = Settings.GetDouble(doc, "MELDETRA.FindPatronage_beta", 0.001);
            double alpha = Settings.GetDouble(doc, "MELDETRA.FindPatronage_alpha", 1.0);
            bool only_nearest = Settings.GetBool(doc, "MELDETRA.FindPatronage_only_nearest", false);
            bool turnPenalty = Settings.GetBool(doc, "MELDETRA.FindPatronage_turnPenalty", false);
            double turnAngleThreshold = Settings.GetDouble(doc, "MELDETRA.FindPatronage_turnAngleThreshold", 45.0);
            double turnPenaltyValue = Settings.GetDouble(doc, "MELDETRA.FindPatronage_turnPenaltyValue", 1.0);
            //
            // Getting parameters
            //

            NetworkAnalyst.e.InSelection = false;
            // Set for the whole prompt phase. Every later exit path, whether Cancel, missing
            // origins or destinations, or a finished solve, sets it back to false and redraws.
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();

            // One GetNumber carries every option. A numeric entry is the radius, and each option
            // either changes a local value or opens a sub-prompt.
            GetNumber get_radius = new GetNumber();
            get_radius.AcceptNothing(true);
            get_radius.SetCommandPrompt(" Search Radius");
            get_radius.SetDefaultNumber(radius_value);
            // Both list options share this array, so an option index maps straight back into
            // WeightNames when the names are read after the loop.
            string[] weight_names = NetworkAnalyst.net.WeightNames.ToArray();
            int OriginWeightListOption = get_radius.AddOptionList("OriginsWeights", weight_names, origin_weight_index_value);
            int DestinationWeightListOption = get_radius.AddOptionList("DesintationWeights", weight_names, destination_weight_index_value);
            OptionDouble AlphaOption0 = new OptionDouble(alpha);
            int alpha_option_index = get_radius.AddOptionDouble("Alpha", ref AlphaOption0);
            OptionToggle ImpedanceOption0 = new OptionToggle(_ApplyImpedance, "Off", "On");
            int ImpedanceToggleIndex = get_radius.AddOptionToggle("Decay", ref ImpedanceOption0);
            OptionDouble plateauOption = new OptionDouble(plateau);
            int plateau_option_index = get_radius.AddOptionDouble("Plateau", ref plateauOption); ;
            int Gravity_option_index = get_radius.AddOption("DecayMode");
            int decaySettingsIndex = get_radius.AddOption("DecayOptions");
            OptionToggle PlotOption0 = new OptionToggle(plot, "Off", "On");
            int PlotToggleIndex = get_radius.AddOptionToggle("CopyRestultsToMemory", ref PlotOption0);
            int TurnSettingsIndex = get_radius.AddOption("TurnSettings");
            Statistics _statistics;
            // The loop ends in one of three ways. Cancel aborts without saving settings, Enter
            // keeps the current radius, and a typed number sets a new radius. Choosing an option
            // re-prompts.
            while (true)
            {
                doc.Views.Redraw();
                GetResult result = get_radius.Get();
                if (result == GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
                if (result == GetResult.Nothing)
                {
                    break;
                }
                if (result == GetResult.Number)
                {
                    radius_value = get_radius.Number();
                    break;
                }
                if (result == GetResult.Option)
                {
                    int option_result = get_radius.OptionIndex();
                    // List, double and toggle options copy their new value and continue at once.
                    // The sub-prompt branches below fall to the end of the if-chain and loop back
                    // the same way.
                    if (option_result == OriginWeightListOption)
                    {
                        origin_weight_index_value = get_radius.Option().CurrentListOptionIndex;
                        continue;
                    }
                    if (option_result == DestinationWeightListOption)
                    {
                        destination_weight_index_value = get_radius.Option().CurrentListOptionIndex;
                        continue;
                    }
                    if (option_result == alpha_option_index)
                    {
                        alpha = AlphaOption0.CurrentValue;
                        continue;
                    }
                    if (option_result == plateau_option_index)
                    {
                        plateau = plateauOption.CurrentValue;
                        continue;
                    }
                    if (option_result == ImpedanceToggleIndex)
                    {
                        _ApplyImpedance = ImpedanceOption0.CurrentValue;
                        continue;
                    }
                    if (option_result == PlotToggleIndex)
                    {
                        plot = PlotOption0.CurrentValue;
                        continue;
                    }
                    // Opens a nested prompt to pick the decay mode. The list order Exponential,
                    // Logistic, Linear is the index stored in GravityMode_index.
                    if (option_result == Gravity_option_index)
                    {
                        //
                        // Get mode
                        //
                        Rhino.Input.Custom.GetString get_mode = new GetString();
                        get_mode.AcceptNothing(true);
                        get_mode.SetCommandPrompt("Mode");
                        List<string> GravityModes = new List<string> { "Exponential", "Logistic", "Linear" };
                        int GravityModesOption = get_mode.AddOptionList("Mode", GravityModes, GravityMode_index);
                        // The nested loop ends on Cancel, Enter or any typed text. Only a list
                        // pick changes the mode.
                        while (true)
                        {
                            doc.Views.Redraw();
                            GetResult mode_result = get_mode.Get();
                                if (mode_result == GetResult.Cancel) break;
                                if (mode_result == GetResult.Nothing) break;
                                if (mode_result == GetResult.String) break;
                                if (mode_result == GetResult.Option)
                                {
                                    int option_index = get_mode.OptionIndex();
                                    if (GravityModesOption == option_index)
                                    {
                                        
                                        GravityMode_index = get_mode.Option().CurrentListOptionIndex;
                                        // The chosen mode is written to the document immediately,
                                        // so it persists even if the outer prompt is cancelled
                                        // later.
                                        Settings.SetInteger(doc, "MELDETRA.FindPatronage_GravityMode_index", GravityMode_index);

                                    }
                                }
                        }
                    }
                    // Only the parameter for the current decay mode is offered: Beta for
                    // Exponential, Midpoint for Logistic, Intercept for Linear. Exactly one of the
                    // three blocks below runs for a given mode.
                    if (option_result == decaySettingsIndex)
                    {
                        Rhino.Input.Custom.GetString options = new GetString();
                        options.AcceptNothing(true);
                        options.SetCommandPrompt("Options");
                        if (GravityMode_index == (int)Network._betweeness_decay_mode.Exponential)
                        {
                            OptionDouble BetaOption0 = new OptionDouble(beta);
                            int betaOptionIndex = options.AddOptionDouble("Beta", ref BetaOption0);
                            // Same exit rules as the mode prompt. Each Beta edit updates the local
                            // value, and the value is saved to settings only after the outer
                            // prompt is accepted.
                            while (true)
                            {
                                doc.Views.Redraw();
                                GetResult settings_result = options.Get();
                                    if (settings_result == GetResult.Cancel) break;
                                    if (settings_result == GetResult.Nothing) break;
                                if (settings_result == GetResult.String) break;
                                if (settings_result == GetResult.Option)
                                    {
                                        int option_index = options.OptionIndex();
                                        if (option_index == betaOptionIndex)
                                        {
                                            beta = BetaOption0.CurrentValue;
                                        }
                                        else
                                        {

                                        }
                                    }
                                    else
                                    {

                                    }
                                }
                        }
                        if (GravityMode_index == (int)Network._betweeness_decay_mode.Logistic)
                        {
                            OptionDouble MidpointOption0 = new OptionDouble(midpoint);
                            int midpointIndex = options.AddOptionDouble("Midpoint", ref MidpointOption0);
                            // The Logistic block edits only the midpoint. growth_rate is not
                            // offered here and is saved back unchanged.
                            while (true)
                            {
                                doc.Views.Redraw();
                                GetResult settings_result = options.Get();
                                if (settings_result == GetResult.Cancel) break;
                                if (settings_result == GetResult.Nothing) break;
                                if (settings_result == GetResult.String) break;
                                if (settings_result == GetResult.Option)
                                {
                                    int option_index = options.OptionIndex();
                                    if (option_index == midpointIndex)
                                    {
                                        midpoint = MidpointOption0.CurrentValue;
                                    }
                                    else
                                    {

                                    }
                                }
                                else
                                {

                                }
                            }
                        }
                        if (GravityMode_index == (int)Network._betweeness_decay_mode.Linear)
                        {
                            OptionDouble InterceptOption0 = new OptionDouble(intercept);
                            int interceptOptionIndex = options.AddOptionDouble("Intercept", ref InterceptOption0);
                            // The Linear block edits only the intercept used by the linear decay
                            // mode.
                            while (true)
                            {
                                doc.Views.Redraw();
                                GetResult settings_result = options.Get();
                                if (settings_result == GetResult.Cancel) break;
                                if (settings_result == GetResult.Nothing) break;
                                if (settings_result == GetResult.String) break;
                                if (settings_result == GetResult.Option)
                                {
                                    int option_index = options.OptionIndex();
                                    if (option_index == interceptOptionIndex)
                                    {
                                        intercept = InterceptOption0.CurrentValue;
                                    }
                                    else
                                    {

                                    }
                                }
                                else
                                {

                                }
                            }
                        }
                    }
                    // Turn settings feed BuildAdjacencyDev after the prompt. Any option picked
                    // here marks the adjacency dirty, even if the value is unchanged.
                    if(option_result == TurnSettingsIndex)
                    {

                        Rhino.Input.Custom.GetString options = new GetString();
                        options.AcceptNothing(true);
                        options.SetCommandPrompt("Settings");
                        OptionToggle TurnPenaltyOption0 = new OptionToggle(turnPenalty, "Off", "On");
                        int turnPenaltyOptionIndex = options.AddOptionToggle("Penalty", ref TurnPenaltyOption0);
                        // The penalty value has a lower limit of 0 and no upper limit.
                        OptionDouble TurnPenaltyValue = new OptionDouble(turnPenaltyValue, true, 0.0);
                        int turnValueIndex = options.AddOptionDouble("PeanltyValue",ref TurnPenaltyValue);
                        // The angle threshold is limited to the range 0 to 90.
                        OptionDouble AngleThresholdOption0 = new OptionDouble(turnAngleThreshold, 0.0, 90.0);
                        int angleThresholdOptionIndex = options.AddOptionDouble("AngleThreshold",ref AngleThresholdOption0);
                        while (true)
                        {
                            doc.Views.Redraw();
                            GetResult settings_result = options.Get();
                            if (settings_result == GetResult.Cancel) break;
                            if (settings_result == GetResult.Nothing) break;
                            if (settings_result == GetResult.String) break;
                            if (settings_result == GetResult.Option)
                            {
                                int option_index = options.OptionIndex();
                                if (turnPenaltyOptionIndex == option_index) turnPenalty = TurnPenaltyOption0.CurrentValue;
                                if (turnValueIndex == option_index) turnPenaltyValue = TurnPenaltyValue.CurrentValue;
                                if (angleThresholdOptionIndex == option_index) turnAngleThreshold = AngleThresholdOption0.CurrentValue;
                                // Changing any turn setting marks the adjacency dirty.
                                // meldetraOriginGradient refuses to run while that flag is set.
                                NetworkAnalyst.net.IsAdjacencyDirty = true;
                            }
                        }

                    }
                }
            }
            // Settings are written only after the prompt is accepted, and before the origin and
            // destination checks, so a run that stops for missing points still keeps the edited
            // options.
            Settings.SetBool(doc, "MELDETRA.FindPatronage_Gravity", Gravity);
            Settings.SetDouble(doc, "MELDETRA.FindPatronage_alpha", alpha);
            Settings.SetDouble(doc, "MELDETRA.FindPatronage_beta", beta);
            // A negative plateau is stored and used as 0. For example, entering -50 saves 0.
            if (plateau < 0)
                plateau = 0;
            Settings.SetDouble(doc, "MELDETRA.FindPatronage_plateau", plateau);
            Settings.SetDouble(doc, "MELDETRA.FindPatronage_intercept", intercept);
            Settings.SetDouble(doc, "MELDETRA.FindPatronage_midpoint", midpoint);
            Settings.SetDouble(doc, "MELDETRA.FindPatronage_growth_rate", growth_rate);
            Settings.SetBool(doc, "MELDETRA.FindPatronage_only_nearest", only_nearest);
            Settings.SetBool(doc, "MELDETRA.FindPatronage_turnPenalty", turnPenalty);
            Settings.SetDouble(doc, "MELDETRA.FindPatronage_turnAngleThreshold", turnAngleThreshold);
            Settings.SetDouble(doc, "MELDETRA.FindPatronage_turnPenaltyValue", turnPenaltyValue);

            // Prerequisites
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

            Gravity = true;
            // Stores the chosen names, not indices, so the next run can find them again even if
            // WeightNames is reordered.
            origin_weight_name = NetworkAnalyst.net.WeightNames[origin_weight_index_value];
            destination_weight_name = NetworkAnalyst.net.WeightNames[destination_weight_index_value];

            // Build order matters: the local distance map first, then adjacency limited to the
            // radius with the turn penalty settings. The partial gravity rebuild that follows uses
            // that adjacency.
            NetworkAnalyst.net.BuildNodeLocalDistanceMap(true);
            // The gravity rebuild below is called with the destination-weight flag false and an
            // empty name when "Count" is chosen, and with true and the chosen name otherwise. It
            // also receives the decay parameters for every mode together with the mode index.
            NetworkAnalyst.net.BuildAdjacencyDev(radius_value, true, false, turnPenalty, turnAngleThreshold, turnPenaltyValue);
            // Re-Build according to destination weight
            if (destination_weight_name == "Count")
            {
                // any destination weight
                NetworkAnalyst.net.BuildPartialGravityDev(
                    NetworkAnalyst.net.Origins,
                    radius_value,
                    beta,
                    alpha,
                    false,
                    "",
                    only_nearest,
                    plateau,
                    intercept,
                    midpoint,
                    GravityMode_index
                    ) ;
            }
            else
            {
                // Destination weight
                NetworkAnalyst.net.BuildPartialGravityDev(
                    NetworkAnalyst.net.Origins,
                    radius_value,
                    beta,
                    alpha,
                    true,
                    destination_weight_name,
                    only_nearest,
                    plateau,
                    intercept,
                    midpoint,
                    GravityMode_index
                    ) ;
            }
            // "Count" as the origin weight means origins are not weighted. Any other name turns
            // origin weighting on.
            _ApplyOriginWeight = origin_weight_name == "Count" ? false : true;
            // Uses the radius-limited gravity just built, together with the chosen weights, the
            // alpha and decay settings and the plot flag, and returns the statistics printed on
            // the next line.
            _statistics = NetworkAnalyst.net.SolvePatronage(doc, origin_weight_name, destination_weight_name, _WeightPatronage, alpha, plot, true, _Normalize, _ApplyImpedance, _ApplyOriginWeight, true);
            _statistics.Write();
            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
           // The usage tick is recorded only when a solve has completed.
           License.Tick("Patronage");
            return Result.Success;
        }
    }

}
