/*
 * Lets the user pick a network radius, then selects the access points and edges reached from every
 * origin within it, or adds copies of them to the document. After the built-network check and the
 * optional origin and destination replacement, eight settings are read from the document's
 * settings, offered as command-line options and written back. They are then passed to
 * BuildAdjacencyDev. The collection loop reads each origin's Neighbors and Gradient tables from
 * AccessPoints, together with the Edges table. It gathers ids into two sets, which then drive
 * either selection of existing objects or creation and selection of copies.
 */
using System;
using System.Collections.Generic;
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
    [System.Runtime.InteropServices.Guid("a8028152-da14-4f71-bf8e-42d8e5025174")]
    public class meldetraServiceArea : Command
    {
        /// <summary>
        /// Holds the most recently constructed command object; the constructor overwrites it and
        /// Instance returns it.
        /// </summary>
        private static meldetraServiceArea _instance;
        public meldetraServiceArea()
        {
            _instance = this;
        }

        public static meldetraServiceArea Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraServiceArea"; }
        }

        /// <summary>
        /// Every early exit returns Result.Success rather than a failure result: a dirty network, a
        /// declined replacement prompt and a cancelled radius prompt.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            // A dirty network stops the command before any setting is read or any prompt is shown.
            if (NetworkAnalyst.net.IsNetworkDirty)
            {
                RhinoApp.WriteLine("Error: Build network before running service area.");
                return Result.Success;
            }

            // Passed by reference so the origin and destination replacement helpers share one
            // flag.
            bool have_replaced=false;
            NetworkAnalyst.e.InSelection = true;
            doc.Objects.UnselectAll();

            if (meldetraGraphicsSettings.Confirmation)
            {

                // Either helper returning false ends the command before settings are read, and the
                // destination helper is reached only after the origin helper succeeded.
                if (!CommandHelper.ReplaceOrigins(doc, ref have_replaced)) return Result.Success;
                if (!CommandHelper.ReplaceDestinations(doc, ref have_replaced)) return Result.Success;
            }



            // Each read passes a fallback value: 600 for the radius, 45 for the turn threshold,
            // 1.0 for the penalty value and false for every toggle.
            double _radius = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.ServiceArea_Radius", 600);
            bool _vertex_selection = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.ServiceArea_SelectPoints", false);
            bool _curve_selection = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.ServiceArea_SelectEdges", false);
            bool _copy = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.ServiceArea_MakeACopy", false);
            bool _tight = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.ServiceArea_Tight", false);
            bool _turn_penalty = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.ServiceArea_turnPenalty", false);
            double _turn_threshold = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.ServiceArea_turnAngleThreshold", 45);
            double _turn_penaltyVal = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.ServiceArea_turnPenaltyValue", 1.0);




            // The flag raised before the replacement prompts is lowered, and the views are
            // redrawn, before the radius prompt appears.
            NetworkAnalyst.e.InSelection = false;
            doc.Views.Redraw();

            // Enter with no input is accepted and keeps the stored radius as the default.
            GetNumber get_radius = new GetNumber();
            get_radius.AcceptNothing(true);
            get_radius.SetCommandPrompt("Service area");
            get_radius.SetDefaultNumber(_radius);

            // Each Add call returns the index that OptionIndex reports when that option is
            // clicked; the loop compares against these indexes to learn which toggle changed.
            OptionToggle SelectPoints = new OptionToggle(_vertex_selection, "Off", "On");
            int SelectPoints_ind = get_radius.AddOptionToggle("SelectPoints", ref SelectPoints);

            OptionToggle SelecCurves = new OptionToggle(_curve_selection, "Off", "On");
            int SelectCurves_ind = get_radius.AddOptionToggle("SelecCurves", ref SelecCurves);

            OptionToggle Copy = new OptionToggle(_copy, "Off", "On");
            int Copy_ind = get_radius.AddOptionToggle("Copy", ref Copy);

            OptionToggle Tight = new OptionToggle(_tight, "Off", "On");
            int Tight_ind = get_radius.AddOptionToggle("Tight", ref Tight);

            int TurnSettings_ind = get_radius.AddOption("TurnSettings");



            // Repeats after every option click, so several options can change before a number or
            // Enter ends the loop; Cancel returns before the settings below are saved, discarding
            // any toggles changed in this run.
            while (true)
            {
                GetResult rc = get_radius.Get();
                if (rc == GetResult.Cancel)
                    return Result.Success;

                else if (rc == GetResult.Nothing)
                {
                    break;
                }

                else if (rc == GetResult.Number)
                {
                    // A typed number replaces the radius; Enter keeps the one read from settings.
                    _radius = get_radius.Number();
                    break;
                }

                else if (rc == GetResult.Option)
                {
                    int option_ind = get_radius.OptionIndex();

                    if (option_ind == SelectPoints_ind)
                    {
                        _vertex_selection = SelectPoints.CurrentValue;
                    }
                    else if (option_ind == SelectCurves_ind)
                    {
                        _curve_selection = SelecCurves.CurrentValue;
                    }

                    else if (option_ind == Copy_ind)
                    {
                        _copy = Copy.CurrentValue;
                    }

                    else if (option_ind == Tight_ind)
                    {
                        _tight = Tight.CurrentValue;
                    }

                    else if (option_ind == TurnSettings_ind)
                    {
                        // Opens a nested prompt whose three options edit the penalty flag, the
                        // penalty value (not below 0) and the angle threshold (0 to 90). Cancel, a
                        // typed string or Enter all return to the radius prompt, and values
                        // changed before that are kept.
                        GetString _toggle = new GetString();
                        _toggle.AcceptNothing(true);
                        _toggle.SetCommandPrompt("Settings");


                        OptionToggle _turn_penalt = new OptionToggle(_turn_penalty, "Off", "On");
                        int _turn_penalt_ind = _toggle.AddOptionToggle("Penalty", ref _turn_penalt);

                        OptionDouble _penV = new OptionDouble(_turn_penaltyVal, true, 0.0);
                        int _penV_ind = _toggle.AddOptionDouble("PeanltyValue", ref _penV);

                        OptionDouble _threshold = new OptionDouble(_turn_threshold, 0, 90);
                        int _threshold_ind = _toggle.AddOptionDouble("AngleThreshold", ref _threshold);


                        while (true)
                        {
                            doc.Views.Redraw();
                            GetResult _res = _toggle.Get();
                            if (_res == GetResult.Cancel)
                            {
                                break;
                            }
                            else if (_res == GetResult.String)
                            {
                                break;
                            }
                            else if (_res == GetResult.Nothing)
                            {
                                break;
                            }


                            else if (_res == GetResult.Option)
                            {
                                int _option_ind = _toggle.OptionIndex();


                                if (_turn_penalt_ind == _option_ind) _turn_penalty = _turn_penalt.CurrentValue;
                                else if (_penV_ind == _option_ind) { _turn_penaltyVal = _penV.CurrentValue; }
                                else if (_threshold_ind == _option_ind) { _turn_threshold = _threshold.CurrentValue; }
                                // Every option click in the sub-prompt sets IsAdjacencyDirty,
                                // whichever option it was.
                                NetworkAnalyst.net.IsAdjacencyDirty = true;


                            }
                        }
                    }
                }
            }


            // Reached only after a number or Enter, so the next run starts from the values chosen
            // here.
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.ServiceArea_Radius", _radius);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.ServiceArea_SelectPoints", _vertex_selection);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.ServiceArea_SelectEdges", _curve_selection);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.ServiceArea_MakeACopy", _copy);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.ServiceArea_Tight", _tight);
            MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.ServiceArea_turnPenalty", _turn_penalty);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.ServiceArea_turnAngleThreshold", _turn_threshold);
            MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.ServiceArea_turnPenaltyValue", _turn_penaltyVal);

            // Rebuilds adjacency for the chosen radius and turn settings before each origin's
            // Neighbors and Gradient tables are read below.
            NetworkAnalyst.net.BuildAdjacencyDev(_radius, true, false, _turn_penalty, _turn_threshold, _turn_penaltyVal );

            // The sets merge ids reached from several origins, so each object is selected or
            // copied once, however many origins reach it.
            HashSet<Guid> _objects_to_add = new HashSet<Guid>();
            HashSet<Guid> _curves_to_add = new HashSet<Guid>();



            doc.Objects.UnselectAll();



            foreach (Guid origin in NetworkAnalyst.net.Origins)
            {

                if ((_vertex_selection == true) || (_copy == true))
                {
                    // Each neighbor whose value is at or under the radius is kept; with radius
                    // 600, a neighbor at 600 is kept and one at 601 is not.
                    foreach (KeyValuePair<Guid, double> kvp in NetworkAnalyst.net.AccessPoints[origin].Neighbors)
                    {
                        if (kvp.Value <= _radius)
                        {
                            _objects_to_add.Add(kvp.Key);
                        }
                    }
                }



                // Edges are collected both for edge selection and for copying.
                if ((_curve_selection == true) || (_copy == true))
                {
                    // The edge the origin lies on is always added in loose mode; in tight mode it
                    // is added only if that edge's full cost fits in the radius.
                    if (_tight == true)
                    {
                        if (NetworkAnalyst.net.Edges[NetworkAnalyst.net.AccessPoints[origin].Edge].Cost <= _radius)   
                        {
                            _curves_to_add.Add(NetworkAnalyst.net.AccessPoints[origin].Edge);
                        }

                    }
                    else
                    {
                        _curves_to_add.Add(NetworkAnalyst.net.AccessPoints[origin].Edge);
                    }

                    // Tests every network edge against the origin's Gradient table, which is keyed
                    // by node index; Item2 of an entry is compared with the radius.
                    foreach (KeyValuePair<Guid, NetworkEdge> edge in NetworkAnalyst.net.Edges)
                    {


                        int start = edge.Value.StartNode;
                        int end = edge.Value.EndNode;


                        if (NetworkAnalyst.net.AccessPoints[origin].Gradient.ContainsKey(start))
                        {

                            // Tight mode requires the whole edge to fit. A start value of 450 plus
                            // a cost of 200 gives 650, so radius 600 rejects the edge, while loose
                            // mode tests 450 alone and keeps it.
                            if (_tight == true)
                            {

                                if (NetworkAnalyst.net.AccessPoints[origin].Gradient[start].Item2 + edge.Value.Cost <= _radius)
                                {
                                    _curves_to_add.Add(edge.Key);

                                    // Once the edge is added, continue skips the end-node test,
                                    // which could not add anything new.
                                    continue;
                                }
                            }
                            else
                            {
                                if (NetworkAnalyst.net.AccessPoints[origin].Gradient[start].Item2 <= _radius)
                                {
                                    _curves_to_add.Add(edge.Key);
                                    continue;
                                }
                            }
                        }




                        // Reached when the start node is absent from Gradient or failed its test,
                        // so an edge is kept when either end qualifies.
                        if (NetworkAnalyst.net.AccessPoints[origin].Gradient.ContainsKey(end))
                        {
                            if (_tight == true)
                            {
                                if (NetworkAnalyst.net.AccessPoints[origin].Gradient[end].Item2 + edge.Value.Cost <= _radius)
                                {
                                    _curves_to_add.Add(edge.Key);
                                }
                            }
                            else
                            {
                                if (NetworkAnalyst.net.AccessPoints[origin].Gradient[end].Item2 <= _radius)
                                {
                                    _curves_to_add.Add(edge.Key);
                                }
                            }
                        }
                    }


                }


            }

            // Copy mode adds new points and curves from the stored geometry and selects the
            // copies, not the originals; with both selection toggles off, the copies are still
            // added but nothing is selected.
            if (_copy == true)
            {
                List<Guid> _points_id = new List<Guid>();
                List<Guid> _curves_id = new List<Guid>();

                // AddPoint and AddCurve return the new object ids, which are kept so that only the
                // copies get selected.
                foreach (Guid i in _objects_to_add) _points_id.Add(doc.Objects.AddPoint(NetworkAnalyst.net.AccessPoints[i].Point));
                foreach (Guid i in _curves_to_add) _curves_id.Add(doc.Objects.AddCurve(NetworkAnalyst.net.Edges[i].Curve));

                if (_vertex_selection == true) foreach (Guid i in _points_id) doc.Objects.Select(i);
                if (_curve_selection == true) foreach (Guid i in _curves_id) doc.Objects.Select(i);
            }
            else
            {

                // Without copy, the collected access point and edge ids are passed straight to
                // Select.
                if (_vertex_selection == true) foreach (Guid i in _objects_to_add) doc.Objects.Select(i);
                if (_curve_selection == true) foreach (Guid i in _curves_to_add) doc.Objects.Select(i);

            }


            // IgnoreResults is cleared before the final redraw.
            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();


            return Result.Success;
        }
    }



}
