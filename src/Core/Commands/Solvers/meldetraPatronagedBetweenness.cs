/*
 * Runs a patronage-weighted betweenness analysis on the shared network held by NetworkAnalyst.net,
 * all inside one Rhino command. RunCommand loads its options from the document settings and maps
 * the stored weight names back to list indices. It can then let the user replace origins,
 * destinations and observers. A command-line loop with nested sub-prompts edits radius, weights,
 * decay mode and turn settings, and all options are then written back to the settings. The network
 * then builds its distance map, adjacency and partial gravity data, solves patronage for each
 * origin and adds up pairwise betweenness. Results can be exported as TSV rows or stored as user
 * strings on observer points and edges.
 */
using LANMEREN.Commands.Interfaces;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANMEREN.Core.Commands.Solvers
{

    /// <summary>
    /// Keeps no state of its own besides the static instance; each run reads and writes the shared
    /// network and the document settings, so a repeated run on the same document starts from the
    /// options saved by the previous one.
    /// </summary>
    public class meldetraPatronagedBetweenness : Command
    {
        /// <summary>
        /// Set by the constructor; if more than one instance is constructed, Instance returns the
        /// last one.
        /// </summary>
        private static meldetraPatronagedBetweenness _instance;
        public meldetraPatronagedBetweenness()
        {
            _instance = this;
        }
        ///<summary>Gets the only instance of the meldetraPatronagedBetweenness command.</summary>
        public static meldetraPatronagedBetweenness Instance => _instance;


        public override string EnglishName => "meldetraPatronageBetweenness";

        /// <summary>
        /// The early exits for a dirty network, cancelled replacement or observer selection, a
        /// cancelled prompt and missing origins or destinations all return Success; only a
        /// cancelled TSV save dialog returns Cancel.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {


            // The stored indices are only starting values: the name lookups further down always
            // overwrite both, so the stored names decide which weights are selected.
            int origin_weight_index = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.PatronageBetweenness_origin_weight_index_value", -1);

            int destination_weight_index = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.PatronageBetweenness_destination_weight_index_value", -1);

            string origin_weight_name = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.PatronageBetweenness_origin_weight_name", "");

            string destination_weight_name = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.PatronageBetweenness_destination_weight_name", "");


            // Neither flag is offered in the prompts below; both are read here and written back
            // unchanged, so only the settings themselves can change them.
            bool weight_patronage_bool = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.PatronageBetweenness_WeightPatronage", true);
            bool normalize_bool = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.PatronageBetweenness_Normalize", false);
            bool apply_impedance_bool = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.PatronageBetweenness_ApplyImpedance", true);

            // Saved back as read, but the value handed to the solver is recomputed from the origin
            // weight name just before the per-origin loop.
            bool apply_origin_weight_bool = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.PatronageBetweenness_ApplyOriginWeight", true);

            double plateau_value = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.PatronageBetweenness_plateau", 0);




            // Intercept is edited under GravityOptions in Linear mode and midpoint in Logistic
            // mode; both are passed to the gravity build whatever the mode.
            double intercept_value = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.PatronageBetweenness_intercept", 1000);
            double midpoint_value = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.PatronageBetweenness_midpoint", 300);
            double growth_rate_value = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.PatronageBetweenness_growth_rate", 0.01);
            int gravity_mode_index = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.PatronageBetweenness_GravityMode_index", 0);

            // Any stored mode index above Linear's value, or below zero, falls back to
            // Exponential, so the Mode list option built from it later starts on one of its
            // entries.
            if (gravity_mode_index > (int)Network._betweeness_decay_mode.Linear)
            {
                gravity_mode_index = (int)Network._betweeness_decay_mode.Exponential;
            }
            if (gravity_mode_index < 0)
            {
                gravity_mode_index = (int)Network._betweeness_decay_mode.Exponential;
            }
            // The radius is both the search radius prompted for below and, multiplied by the
            // detour ratio, the reach of the adjacency build.
            double radius_value = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.PatronageBetweenness_radius_value", 800);
            double beta_value = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.PatronageBetweenness_beta", 0.001);
            double alpha_power_value = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.PatronageBetweenness_alpha", 1.00);
            // Kept between 1 and 2: the option below enforces the lower limit and the prompt loop
            // clamps the upper one.
            double detour_ratio = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.PatronageBetweenness_DetourRatio", 1.00);

            bool only_nearest_bool = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.PatronageBetweenness_only_nearest", false);




            bool save_results_bool = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.PatronageBetweenness_saveResult", false);

            bool export_paths_bool = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.PatronageBetweenness_save_paths_to_tsv", false);



            // The same three turn values go to the adjacency build and to every pairwise
            // betweenness call, so both steps apply one penalty rule.
            bool turn_penalty_bool = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.PatronageBetweenness_turnPenalty", false);
            double turn_angle_threshold = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.PatronageBetweenness_turnAngleThreshold", 45.0);
            double turn_penalty_value = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.PatronageBetweenness_turnPenaltyValue", 1.0);



            #region Setup GETTERS



            // Matching by saved name keeps the selection tied to the same weight even when the
            // list's order differs from the last run; a name not found gives -1.
            if (!NetworkAnalyst.net.WeightNames.Contains(origin_weight_name))
            {
                origin_weight_index = -1;
            }
            else
            {
                origin_weight_index = NetworkAnalyst.net.WeightNames.IndexOf(origin_weight_name);
            }


            if (!NetworkAnalyst.net.WeightNames.Contains(destination_weight_name))
            {
                destination_weight_index = -1;
            }
            else
            {
                destination_weight_index = NetworkAnalyst.net.WeightNames.IndexOf(destination_weight_name);
            }


            // An index at or past the end of the list becomes -1, and any -1 then falls back to
            // the Count weight. Example: a saved origin name Jobs that is absent from the list
            // gives -1, then the index of Count.
            if (!(origin_weight_index < NetworkAnalyst.net.WeightNames.Count))
            {
                origin_weight_index = -1;
            }
            if (origin_weight_index == -1)
            {
                origin_weight_index = NetworkAnalyst.net.WeightNames.IndexOf("Count");
            }

            if (!(destination_weight_index < NetworkAnalyst.net.WeightNames.Count))
            {
                destination_weight_index = -1;

            }
            if (destination_weight_index == -1)
            {
                destination_weight_index = NetworkAnalyst.net.WeightNames.IndexOf("Count");
            }

            // The run stops with a message, leaving settings untouched, while the network still
            // needs to be built.
            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running centrality.");
                return Result.Success;
            }



            #endregion

            #region SetupInteractiveGetter

            // Passed by reference to both replace helpers and set to true here when the observers
            // are replaced.
            bool warn_base = false;
            NetworkAnalyst.e.InSelection = true;
            doc.Objects.UnselectAll();

            // Only when confirmation is on does the command ask for new origins, destinations and
            // observers; otherwise the current ones are used as they are.
            if (meldetraGraphicsSettings.Confirmation)
            {


                // Either helper returning false ends the command before any option prompt appears.
                if (!CommandHelper.ReplaceOrigins(doc, ref warn_base))
                {
                    return Result.Success;
                }
                if (!CommandHelper.ReplaceDestinations(doc, ref warn_base))
                {
                    return Result.Success;
                }
                // The observer preselection drawing flag is raised while the picker runs and
                // lowered on each way out of this block.
                NetworkAnalyst.e.DrawObserversPreselection = true;

                doc.Views.Redraw();
                Result rc;
                ObjRef[] objRefs;
                // Nothing is accepted, so pressing Enter keeps the current observers; only a
                // Success with objects replaces them.
                rc = RhinoGet.GetMultipleObjects("Select Observers or accept preselection", true, ObjectType.Point, out objRefs);
                if (rc == Result.Cancel)
                {
                    NetworkAnalyst.e.DrawObserversPreselection = false;
                    NetworkAnalyst.e.InSelection = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
                else if (rc == Result.Success)
                {
                    if (objRefs != null)
                    {
                        // The existing observers are removed before the picked points are added,
                        // so a selection replaces the set rather than extending it.
                        NetworkAnalyst.net.RemoveObserver(NetworkAnalyst.net.Observers, true);
                        NetworkAnalyst.net.AddAccessPoints(doc, objRefs, true, false, meldetraAddNDestinations.UserEdgeState, false, false, false, false, true, double.PositiveInfinity, 0);
                        warn_base = true;
                        doc.Objects.UnselectAll();
                    }
                }

                NetworkAnalyst.e.DrawObserversPreselection = false;
            }

            // Results are hidden while options are edited; each return from here on sets
            // IgnoreResults back to false and redraws.
            NetworkAnalyst.e.InSelection = false;
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();
            Rhino.Input.Custom.GetNumber gn = new Rhino.Input.Custom.GetNumber();
            gn.AcceptNothing(true);
            gn.SetCommandPrompt("Search Radius");
            gn.SetDefaultNumber(radius_value);

            // The option itself holds the lower limit of 1; the upper limit of 2 is applied by the
            // code in the prompt loop.
            Rhino.Input.Custom.OptionDouble detour_ratio_option = new Rhino.Input.Custom.OptionDouble(detour_ratio, true, 1);
            int detour_ratio_option_index = gn.AddOptionDouble("DetourRatio", ref detour_ratio_option);






            // Snapshot of the weight names: both list options use it, and so does the lookup of
            // names by index after the prompts.
            string[] weight_names = NetworkAnalyst.net.WeightNames.ToArray();

            int origin_weight_list_option_index = gn.AddOptionList("OriginsWeights", weight_names, origin_weight_index);

            int destination_weight_list_option_index = gn.AddOptionList("DesintationWeights", weight_names, destination_weight_index);

            Rhino.Input.Custom.OptionDouble alpha_option = new Rhino.Input.Custom.OptionDouble(alpha_power_value);
            int shortest_distance_power_option_index = gn.AddOptionDouble("Alpha", ref alpha_option);






            Rhino.Input.Custom.OptionToggle imp_bool_option = new Rhino.Input.Custom.OptionToggle(apply_impedance_bool, "Off", "On");
            int imp_bool_option_index = gn.AddOptionToggle("Decay", ref imp_bool_option);

            Rhino.Input.Custom.OptionDouble plateau_option = new Rhino.Input.Custom.OptionDouble(plateau_value);
            int plateau_option_index = gn.AddOptionDouble("Plateau", ref plateau_option);


            // GravityMode and GravityOptions hold no value; picking either one opens a nested
            // GetString prompt handled inside the loop.
            int gravity_mode_index_option = gn.AddOption("GravityMode");
            int gravity_options_option_index = gn.AddOption("GravityOptions");

            Rhino.Input.Custom.OptionToggle nearest_bool_option = new Rhino.Input.Custom.OptionToggle(only_nearest_bool, "Off", "On");
            int nearest_bool_option_index = gn.AddOptionToggle("Nearest", ref nearest_bool_option);

            Rhino.Input.Custom.OptionToggle export_paths_bool_option = new Rhino.Input.Custom.OptionToggle(export_paths_bool, "Off", "On");
            int export_paths_bool_option_index = gn.AddOptionToggle("Export", ref export_paths_bool_option);



            Rhino.Input.Custom.OptionToggle save_results_bool_option = new Rhino.Input.Custom.OptionToggle(save_results_bool, "Off", "On");
            int save_results_bool_option_index = gn.AddOptionToggle("SaveResults", ref save_results_bool_option);



            int turn_settings_option_index = gn.AddOption("TurnSettings");




            // An option pick redraws and prompts again. Enter keeps the loaded radius, while a
            // typed number replaces it, and both leave the loop. Cancel ends the command before
            // any setting is saved.
            while (true)
            {
                doc.Views.Redraw();

                Rhino.Input.GetResult get_rc = gn.Get();

                if (get_rc == Rhino.Input.GetResult.Cancel)
                {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();

                    return Rhino.Commands.Result.Success;
                }

                if (get_rc == Rhino.Input.GetResult.Nothing)
                {
                    break;

                }

                else if (get_rc == Rhino.Input.GetResult.Number)
                {
                    radius_value = gn.Number();
                    break;

                }


                else if (get_rc == Rhino.Input.GetResult.Option)
                {
                    // Options that only copy a value are handled first; the else branch tests the
                    // remaining ones one after another, because several of them open their own
                    // nested prompt.
                    int eo = gn.OptionIndex();

                    if (eo == origin_weight_list_option_index) origin_weight_index = gn.Option().CurrentListOptionIndex;
                    else if (eo == destination_weight_list_option_index) destination_weight_index = gn.Option().CurrentListOptionIndex;

                    else if (eo == shortest_distance_power_option_index)
                    {
                        alpha_power_value = alpha_option.CurrentValue;
                    }
                    else if (eo == nearest_bool_option_index)
                    {
                        only_nearest_bool = nearest_bool_option.CurrentValue;
                    }
                    else if (eo == export_paths_bool_option_index) {
                        export_paths_bool = export_paths_bool_option.CurrentValue;
                    }
                    else
                    {
                        if (eo == detour_ratio_option_index)
                        {
                            detour_ratio = detour_ratio_option.CurrentValue;
                            // Example: typing 2.5 prints the warning, sets 2 and writes 2 back
                            // into the option, so the prompt shows the clamped value.
                            if (detour_ratio > 2)
                            {
                                RhinoApp.WriteLine("Detour ratio is not allowed to exceed 2.");
                                detour_ratio = 2;
                                detour_ratio_option.CurrentValue = 2;
                            }
                        }
                    
                        // The Mode sub-prompt loops until Cancel, Enter or typed text; each list
                        // pick updates gravity_mode_index at once, so leaving with Cancel does not
                        // undo it.
                        if (eo == gravity_mode_index_option) {

                            GetString gg = new GetString();
                            gg.AcceptNothing(true);
                            gg.SetCommandPrompt("Mode");
                            int gravity_mode_option_index = gg.AddOptionList("Mode", new string[] { "Exponential", "Logistic", "Linear" }, gravity_mode_index);

                            while (true)
                            {
                                doc.Views.Redraw();
                                Rhino.Input.GetResult get_grc = gg.Get();

                                if (get_grc == Rhino.Input.GetResult.Cancel)
                                {
                                    break;
                                }

                                if (get_grc == Rhino.Input.GetResult.Nothing)
                                {
                                    break;

                                }

                                if (get_grc == Rhino.Input.GetResult.String)
                                {
                                    break;

                                }

                                if (get_grc == Rhino.Input.GetResult.Option)
                                {
                                    int deo = gg.OptionIndex();

                                    if (gravity_mode_option_index == deo)
                                    {
                                        gravity_mode_index = gg.Option().CurrentListOptionIndex;
                                        MELDETRA.Core.Settings.SetInteger(doc, "GravityMode_index", gravity_mode_index);

                                    }
                                    continue;

                                }

                            }

                        }

                        // Shows only the parameter of the current mode: Beta for Exponential,
                        // Midpoint for Logistic and Intercept for Linear. The mode holds a single
                        // value, so at most one of the three blocks runs.
                        if (eo == gravity_options_option_index)
                        {
                            GetString gg = new GetString();
                            gg.AcceptNothing(true);
                            gg.SetCommandPrompt("Options");
                            if (gravity_mode_index == (int)Network._betweeness_decay_mode.Exponential)
                            {
                                Rhino.Input.Custom.OptionDouble beta_option = new Rhino.Input.Custom.OptionDouble(beta_value);

                                int beta_option_option_index = gg.AddOptionDouble("Beta", ref beta_option);





                                // Cancel, Enter or typed text leave the sub-prompt; picking Beta
                                // copies its value and prompts again.
                                while (true)
                                {
                                    doc.Views.Redraw();
                                    Rhino.Input.GetResult get_grc = gg.Get();

                                    if (get_grc == Rhino.Input.GetResult.Cancel)
                                    {
                                        break;

                                    }

                                    if (get_grc == Rhino.Input.GetResult.Nothing)
                                    {
                                        break;

                                    }

                                    if (get_grc == Rhino.Input.GetResult.String)
                                    {
                                        break;

                                    }

                                    if (get_grc == Rhino.Input.GetResult.Option)
                                    {
                                        int deo = gg.OptionIndex();

                                        if (deo == beta_option_option_index)
                                        {
                                            beta_value = beta_option.CurrentValue;
                                        }

                                    }
                                    else
                                    {
                                        continue;

                                    }


                                }


                            }

                            if (gravity_mode_index == (int)Network._betweeness_decay_mode.Logistic)
                            {

                                Rhino.Input.Custom.OptionDouble midpoint_option = new Rhino.Input.Custom.OptionDouble(midpoint_value);

                                int midpoint_option_option_index = gg.AddOptionDouble("Midpoint", ref midpoint_option);





                                // Same exit rule as the other sub-prompts; a Midpoint pick copies
                                // the value and the loop continues.
                                while (true)
                                {
                                    doc.Views.Redraw();
                                    Rhino.Input.GetResult get_grc = gg.Get();

                                    if (get_grc == Rhino.Input.GetResult.Cancel)
                                    {
                                        break;
                                    }

                                    if (get_grc == Rhino.Input.GetResult.Nothing)
                                    {
                                        break;

                                    }

                                    if (get_grc == Rhino.Input.GetResult.String)
                                    {
                                        break;

                                    }

                                    if (get_grc == Rhino.Input.GetResult.Option)
                                    {
                                        int deo = gg.OptionIndex();

                                        if (deo == midpoint_option_option_index)
                                        {
                                            midpoint_value = midpoint_option.CurrentValue;
                                        }

                                        continue;

                                    }


                                }

                            }
                            if (gravity_mode_index == (int)Network._betweeness_decay_mode.Linear)
                            {
                                Rhino.Input.Custom.OptionDouble intercept_option = new Rhino.Input.Custom.OptionDouble(intercept_value);

                                int intercept_option_option_index = gg.AddOptionDouble("Intercept", ref intercept_option);





                                // Same exit rule as the other sub-prompts; an Intercept pick
                                // copies the value and the loop continues.
                                while (true)
                                {
                                    doc.Views.Redraw();
                                    Rhino.Input.GetResult get_grc = gg.Get();

                                    if (get_grc == Rhino.Input.GetResult.Cancel)
                                    {
                                        break;
                                    }

                                    if (get_grc == Rhino.Input.GetResult.Nothing)
                                    {
                                        break;

                                    }

                                    if (get_grc == Rhino.Input.GetResult.String)
                                    {
                                        break;

                                    }

                                    if (get_grc == Rhino.Input.GetResult.Option)
                                    {
                                        int deo = gg.OptionIndex();

                                        if (deo == intercept_option_option_index)
                                        {
                                            intercept_value = intercept_option.CurrentValue;
                                        }

                                        continue;

                                    }


                                }

                            }

                        }
                        
                        // Penalty, its value and the angle threshold are edited together in one
                        // sub-prompt; each option pick marks the adjacency dirty, so every node's
                        // map is cleaned before the next adjacency build.
                        if (eo == turn_settings_option_index)
                        {
                            GetString gg = new GetString();
                            gg.AcceptNothing(true);
                            gg.SetCommandPrompt("Settings");

                            Rhino.Input.Custom.OptionToggle turn_penalty_bool_option = new Rhino.Input.Custom.OptionToggle(turn_penalty_bool, "Off", "On");
                            int turn_penalty_bool_option_index = gg.AddOptionToggle("Penalty", ref turn_penalty_bool_option);

                            // The penalty value and the angle threshold both have a lower limit of
                            // 0.
                            Rhino.Input.Custom.OptionDouble turn_penalty_value_option = new Rhino.Input.Custom.OptionDouble(turn_penalty_value, true, 0);
                            int turn_penalty_value_option_index = gg.AddOptionDouble("PeanltyValue", ref turn_penalty_value_option);

                            Rhino.Input.Custom.OptionDouble turn_angle_threshold_option = new Rhino.Input.Custom.OptionDouble(turn_angle_threshold, true, 0);
                            int turn_angle_threshold_option_index = gg.AddOptionDouble("AngleThreshold", ref turn_angle_threshold_option);




                            while (true)
                            {
                                doc.Views.Redraw();
                                Rhino.Input.GetResult get_grc = gg.Get();

                                if (get_grc == Rhino.Input.GetResult.Cancel)
                                {

                                    break;


                                }

                                if (get_grc == Rhino.Input.GetResult.Nothing)
                                {
                                    break;

                                }

                                if (get_grc == Rhino.Input.GetResult.String)
                                {
                                    break;

                                }

                                if (get_grc == Rhino.Input.GetResult.Option)
                                {
                                    int deo = gg.OptionIndex();

                                    if (turn_penalty_bool_option_index == deo) turn_penalty_bool = turn_penalty_bool_option.CurrentValue;

                                    if (turn_penalty_value_option_index == deo) turn_penalty_value = turn_penalty_value_option.CurrentValue;

                                    if (turn_angle_threshold_option_index == deo) turn_angle_threshold = turn_angle_threshold_option.CurrentValue;



                                    NetworkAnalyst.net.IsAdjacencyDirty = true;

                                }


                            }

                        }





                        // The remaining plain options, Decay, Plateau and SaveResults, copy their
                        // current value and the loop prompts again.
                        if (eo == imp_bool_option_index)
                        {
                            apply_impedance_bool = imp_bool_option.CurrentValue;
                        }
                        else if (eo == plateau_option_index)
                        {
                            plateau_value = plateau_option.CurrentValue;
                        }
                        else if (eo == save_results_bool_option_index)
                        {
                            save_results_bool = save_results_bool_option.CurrentValue;
                        }
                       
                    }
                }
            }
            #endregion
            // Stays empty unless export is on and a file is chosen in the dialog.
            string path = "";

            // Last export folder, read from the key dir_path and used as the dialog's starting
            // directory when it is not empty.
            string tsv_dir_path = MELDETRA.Core.Settings.GetString(doc, "dir_path", "");

            
                if (export_paths_bool)
                {
                Eto.Forms.Window owner = Rhino.UI.RhinoEtoApp.MainWindow;
             
                    Eto.Forms.FileDialog saveFileDlg = new Eto.Forms.SaveFileDialog();
                    saveFileDlg.Filters.Add(new Eto.Forms.FileFilter("TSV file", ".tsv"));

                    if (!string.IsNullOrEmpty(tsv_dir_path))
                    {
                        // Uri needs an absolute path; here the stored value is the folder of a
                        // previously chosen file.
                        saveFileDlg.Directory = new Uri(tsv_dir_path);
                    }

                    if (saveFileDlg.ShowDialog(owner) == Eto.Forms.DialogResult.Ok)
                    {
                        path = saveFileDlg.FileName;
                    }
                    else
                    {
                        // The command returns Cancel here, after the options have been read but
                        // before they are saved to the settings, and shows the results again.
                        NetworkAnalyst.e.IgnoreResults = false;
                        doc.Views.Redraw();
                        return Result.Cancel;
                    }
                    // Only the folder of the chosen file is saved, so the next export dialog opens
                    // there.
                    tsv_dir_path = System.IO.Path.GetDirectoryName(path);

                    MELDETRA.Core.Settings.SetString(doc, "dir_path", tsv_dir_path);

                }







            // The prefix is always loaded but only asked for when results are saved; Enter keeps
            // it, and it is saved back in both cases.
            string attrPrefix = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.PatronageBetweenness_attrPrefix", "Prefix");
            if (save_results_bool)
            {

                doc.Objects.UnselectAll();
                RhinoGet.GetString("AttributePrefix", true, ref attrPrefix);

            }




            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.PatronageBetweenness_attrPrefix", attrPrefix);



            // All options are written back here, before the origin and destination checks, so
            // edited settings persist even when the run then stops for missing inputs.
            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.PatronageBetweenness_origin_weight_index_value", origin_weight_index);

            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.PatronageBetweenness_destination_weight_index_value", destination_weight_index);
            // Names are taken from the snapshot array by the final indices, so the next run finds
            // the same weights by name.
            origin_weight_name = weight_names[origin_weight_index];
            destination_weight_name = weight_names[destination_weight_index];
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.PatronageBetweenness_origin_weight_name", origin_weight_name);
            MELDETRA.Core.Settings.SetString(doc, "MELDETRA.PatronageBetweenness_destination_weight_name", destination_weight_name);


            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.PatronageBetweenness_WeightPatronage", weight_patronage_bool);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.PatronageBetweenness_Normalize", normalize_bool);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.PatronageBetweenness_ApplyImpedance", apply_impedance_bool);

            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.PatronageBetweenness_ApplyOriginWeight", apply_origin_weight_bool);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_radius_value", radius_value);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_beta", beta_value);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_alpha", alpha_power_value);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_intercept", intercept_value);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_midpoint", midpoint_value);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_growth_rate", growth_rate_value);
            MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.PatronageBetweenness_GravityMode_index", gravity_mode_index);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.PatronageBetweenness_save_paths_to_tsv", export_paths_bool);

            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_DetourRatio", detour_ratio);

            // Both detour distance settings are reset to 0 on every run.
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_MaxDetourDistance", 0);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_MinDetourDistance", 0);

            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.PatronageBetweenness_only_nearest", only_nearest_bool);

            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_plateau", plateau_value);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.PatronageBetweenness_turnPenalty", turn_penalty_bool);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_turnAngleThreshold", turn_angle_threshold);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.PatronageBetweenness_turnPenaltyValue", turn_penalty_value);

            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.PatronageBetweenness_saveResult", save_results_bool);




            #region MAIN_PROCESS



            // Checked after the settings are saved: an empty origin or destination set ends the
            // run with a message but keeps the edited options.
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

            // When the adjacency is dirty, for example after a turn setting changed, CleanMap is
            // called on every node before the adjacency is rebuilt.
            if (NetworkAnalyst.net.IsAdjacencyDirty)
            {
                foreach (NetworkNode n in NetworkAnalyst.net.Nodes.Values) n.CleanMap();
            }






            // Redundancy, betweenness and saved patronage on access points and edges are reset
            // before every run. Without this, results from an earlier run would be added to the
            // new ones.
            foreach (AccessPoint ap in NetworkAnalyst.net.AccessPoints.Values)
            {
                ap.CleanRedundancy();
                ap.CleanBetweenness();
                // The stored Patronage weight is removed only when results are to be saved; the
                // solver receives the same flag.
                if (save_results_bool) ap.RemoveWeight("Patronage");
            }



            foreach (NetworkEdge e in NetworkAnalyst.net.Edges.Values)
            {
                e.CleanBetweenness();
            }


            origin_weight_name = NetworkAnalyst.net.WeightNames[origin_weight_index];
            destination_weight_name = NetworkAnalyst.net.WeightNames[destination_weight_index];



            NetworkAnalyst.net.BuildNodeLocalDistanceMap(true);


            // The adjacency reaches beyond the search radius by the detour ratio: a radius of 800
            // with a ratio of 1.5 builds adjacency out to 1200, so detoured paths up to that
            // length can be found.
            NetworkAnalyst.net.BuildAdjacencyDev(radius_value * detour_ratio, true, true, turn_penalty_bool, turn_angle_threshold, turn_penalty_value);

            // With Count as the destination weight, the weighted flag is false and an empty name
            // is passed; any other weight is passed by name with the flag true.
            if (destination_weight_name == "Count")
            {
                NetworkAnalyst.net.BuildPartialGravityDev(NetworkAnalyst.net.Origins, radius_value, beta_value, alpha_power_value, false, "", only_nearest_bool, plateau_value, intercept_value, midpoint_value, gravity_mode_index);
            }
            else
            {
                NetworkAnalyst.net.BuildPartialGravityDev(NetworkAnalyst.net.Origins, radius_value, beta_value, alpha_power_value, true, destination_weight_name, only_nearest_bool, plateau_value, intercept_value, midpoint_value, gravity_mode_index);

            }



            // The origin weight is applied only when it is not Count; this replaces the value
            // loaded from the settings.
            apply_origin_weight_bool = (origin_weight_name == "Count" ? false : true);

            double? radius_search = radius_value;

            var stopwatch = new System.Diagnostics.Stopwatch();
            stopwatch.Start();
            double duration_seconds = 0;
            stopwatch.Stop();
            // Each origin carries the detour ratio as its redundancy coefficient before the solver
            // runs.
            foreach (Guid origin_ID in NetworkAnalyst.net.Origins) {
                NetworkAnalyst.net.AccessPoints[origin_ID].RedundancyCoefficent = detour_ratio;
            }

            // The meter runs from 0 to the number of origins and moves forward by one after each
            // origin is done.
            int stepFive = StatusBar.ShowProgressMeter(0, NetworkAnalyst.net.Origins.Count, "Origins", true, true);
            List<Path> debug_paths = new List<Path>();
            List<Path> debug_paths_all = new List<Path>();
            bool value_processed = false;
            foreach (Guid origin_ID in NetworkAnalyst.net.Origins)
            {


                stopwatch.Start();
                // Returns one value per Guid for this origin; each entry then adds its betweenness
                // along the paths between the origin and that Guid.
                Dictionary<Guid, double> observer_dictionary = NetworkAnalyst.net.SolvePatronageByOrigin(origin_ID, origin_weight_name, destination_weight_name, weight_patronage_bool, alpha_power_value, save_results_bool, true, normalize_bool, apply_impedance_bool, apply_origin_weight_bool, false);


                foreach (KeyValuePair<Guid, double> observer_keyValuePair in observer_dictionary)
                {

                                      
                    // debug_paths is passed by reference and filled with the paths for this pair;
                    // its contents are appended to debug_paths_all only when exporting.
                    NetworkAnalyst.net.BuildPairwiseRedundantBetweenness(observer_keyValuePair.Value, origin_ID, observer_keyValuePair.Key, ref debug_paths, radius_value, turn_penalty_bool, turn_angle_threshold, turn_penalty_value, false);


                    if (export_paths_bool)
                    {

                        debug_paths_all.AddRange(debug_paths);
                    }
                    // Becomes true as soon as any origin returns at least one entry, so the
                    // message below appears only when every returned dictionary was empty.
                    value_processed = true;

                }

                StatusBar.UpdateProgressMeter(1, false);

            }
            StatusBar.HideProgressMeter();
            if (!value_processed) {
                RhinoApp.WriteLine("PatronageBetweenness: There are no values");
            }






            duration_seconds = stopwatch.Elapsed.TotalSeconds;
            stopwatch.Reset();


            // The TSV has one header row of seven columns, then one row for each edge of every
            // stored path. Example: two paths with 3 and 2 edges give 1 + 5 = 6 lines.
            List<string> strings_temp = new List<string>();
            List<string> strings = new List<string>();

            if (export_paths_bool) {




                strings_temp.Add("Path_nr");
                strings_temp.Add("Edge_sq");
                strings_temp.Add("Edge_ID");
                
                strings_temp.Add("Origin_ID");
                strings_temp.Add("Destination_ID");
                strings_temp.Add("Full_distance");
                strings_temp.Add("Edge_length");
               
               

                strings.Add(String.Join("\t", strings_temp.ToArray()));

              


                // Path_nr is the path's position in debug_paths_all and Edge_sq is the edge's
                // position within that path, both counted from 0.
                for (int i = 0; i < debug_paths_all.Count; i++)
                {
                    var debug_path = debug_paths_all[i];
                  
                    for (int j = 0; j < debug_path.Edges.Count; j++)
                    {

                        strings_temp.Clear();
                        strings_temp.Add(i.ToString());
                        
                        strings_temp.Add(j.ToString());
                        strings_temp.Add(debug_path.Edges[j].ToString());
                        strings_temp.Add(debug_path.Origin.ToString());
                        strings_temp.Add(debug_path.Destination.ToString());


                        // Full_distance repeats the path's total distance on each of its rows,
                        // while Edge_length is looked up per edge from the network.
                        strings_temp.Add(debug_path.Distance.ToString());

                        strings_temp.Add(NetworkAnalyst.net.Edges[debug_path.Edges[j]].CurveLength.ToString());


                        strings.Add(String.Join("\t", strings_temp.ToArray()));
                    }

                }





                // WriteAllLines creates the chosen file or overwrites it.
                System.IO.File.WriteAllLines(path, strings.ToArray());
            }

            #endregion

            #region Save_results
            if (save_results_bool)
            {

                string result_name = attrPrefix;


                // The radius is part of the attribute name: prefix Prefix with radius 800 gives
                // Prefix_B800m, so runs with different radii write separate attributes.
                string attributeName = result_name + "_B" + radius_value.ToString() + "m";

                // Only observer access points receive the attribute; an observer without
                // betweenness gets 0.
                foreach (Guid observer_id in NetworkAnalyst.net.Observers)
                {
                    double value = 0.0; ;

                    AccessPoint ap = NetworkAnalyst.net.AccessPoints[observer_id];
                    if (ap.HasBetweenness)
                    {
                        value = ap.Betweenness;

                    }


                    // The object's attributes are duplicated, given the user string, and written
                    // back through ModifyAttributes with quiet set to true.
                    ObjectAttributes attr = NetworkAnalyst.net.AccessPoints[observer_id].objRef.Object().Attributes.Duplicate();
                    attr.SetUserString(attributeName, value.ToString());
                    doc.Objects.ModifyAttributes(observer_id, attr, true);

                }



                // Every edge in the network receives the same attribute, with 0 where it has no
                // betweenness.
                foreach (KeyValuePair<Guid, NetworkEdge> edgeKeyValuePair in NetworkAnalyst.net.Edges)
                {

                    double value = 0.0; ;

                    if (edgeKeyValuePair.Value.HasBetweenness)
                    {
                        value = edgeKeyValuePair.Value.Betweenness;
                    }



                    ObjectAttributes attr = NetworkAnalyst.net.Edges[edgeKeyValuePair.Key].edge_ref.Object().Attributes.Duplicate();
                    attr.SetUserString(attributeName, value.ToString());
                    doc.Objects.ModifyAttributes(edgeKeyValuePair.Key, attr, true);


                }

            }
            #endregion
            #region Cleanup_Setup

            // Results are shown again once the run is finished.
            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();

            License.Tick("Patronage");
            #endregion



            return Result.Success;

        }

    }
}
