/*
 * Clusters access points with BuildClusters, using a cluster radius and minimum cluster size
 * chosen by the user, and can add each cluster to the document as a group of new point objects.
 * Origins and destinations must be exactly the same points. The code checks emptiness and equal
 * counts, then membership in both directions, before adjacency is built for the radius. The
 * radius, minimum size and both toggles are static fields, so they carry over between runs in a
 * session.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.Display;
using Rhino.Geometry;

using LANMEREN.Commands.Interfaces;



namespace LANMEREN.Core.Commands.Solvers
{
    [System.Runtime.InteropServices.Guid("144e3f6c-234b-419b-9881-914f10cae9f0")]
    public class meldetraSolveClustering : Command
    {
        /// <summary>
        /// Defaults for the first run: radius 800, minimum size 10, grouping and copying on, weight
        /// saving off.
        /// </summary>
        private static double _radius = 800;
        private static Int32 _min_number_of_points = 10;
        private static bool _group_and_copy = true;
        private static bool _mark = false;

        private static meldetraSolveClustering _instance;
        public meldetraSolveClustering()
        {
            _instance = this;
        }

        public static meldetraSolveClustering Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraSolveClusters"; }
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
                RhinoApp.WriteLine("Error: Build network before running centrality.");
                return Result.Success;
            }

            // The flag is shared by reference between the two replacement helpers; a false return
            // from either ends the command.
            bool _have_replaced = false;
            NetworkAnalyst.e.InSelection = true;
            doc.Objects.UnselectAll();

            if (meldetraGraphicsSettings.Confirmation)
            {

                if (!CommandHelper.ReplaceOrigins(doc, ref _have_replaced)) return Result.Success;
                if (!CommandHelper.ReplaceDestinations(doc, ref _have_replaced)) return Result.Success;

            }




            NetworkAnalyst.e.InSelection = false;
            // IgnoreResults stays set while the prompt is open and is cleared on every later exit
            // path.
            NetworkAnalyst.e.IgnoreResults = true;
            doc.Views.Redraw();

            GetNumber get_radius = new GetNumber();
            get_radius.AcceptNothing(true);
            get_radius.SetCommandPrompt(" Cluster Radius");
            get_radius.SetDefaultNumber(_radius);

            // MinClusterSize accepts integers from 0 upward and is passed to BuildClusters
            // unchanged.
            OptionInteger nop = new OptionInteger(_min_number_of_points, true, 0);
            int nop_ind = get_radius.AddOptionInteger("MinClusterSize", ref nop);

            OptionToggle gac = new OptionToggle(_group_and_copy, "Off", "On");
            int gac_ind = get_radius.AddOptionToggle("GroupAndCopy", ref gac);

            OptionToggle Mark = new OptionToggle(_mark, "Off", "On");
            // The SaveWeight toggle drives _mark, which BuildClusters receives as its last
            // argument.
            int Mark_ind = get_radius.AddOptionToggle("SaveWeight", ref Mark);

            // Loops so options can change before a number or Enter; a typed number replaces the
            // radius, and Enter keeps the stored one.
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
                    _radius = get_radius.Number();
                    break;
                }
                else if (rc == GetResult.Option)
                {
                    int option_ind = get_radius.OptionIndex();
                    if (option_ind == nop_ind)
                    {
                        _min_number_of_points = nop.CurrentValue;
                    }
                    else if (option_ind == gac_ind)
                    {
                        _group_and_copy = gac.CurrentValue;
                    }
                    else if (option_ind == Mark_ind)
                    {
                        _mark = Mark.CurrentValue;
                    }
                    else
                    {

                    }
                }
                else
                {

                }
            }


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
            else if (NetworkAnalyst.net.Origins.Count != NetworkAnalyst.net.Destinations.Count)
            {
                RhinoApp.WriteLine("Destinations and origin points have to overlap completely");
                NetworkAnalyst.e.IgnoreResults = false;
                doc.Views.Redraw();
                return Result.Success;
            }


            foreach (Guid i in NetworkAnalyst.net.Origins)
            {
                if (!NetworkAnalyst.net.Destinations.Contains(i))
                {
                    RhinoApp.WriteLine("There is an origin point, which is not part of destination");
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
            }

            foreach (Guid i in NetworkAnalyst.net.Destinations)
            {
                if (!NetworkAnalyst.net.Origins.Contains(i))
                {
                    RhinoApp.WriteLine("There is an destination point, which is not part of origins");
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Success;
                }
            }

            // Adjacency is rebuilt for the cluster radius with the turn penalty off before
            // clustering.
            NetworkAnalyst.net.BuildAdjacencyDev(_radius, true, false, false, 45, 10);
            // The result maps each cluster id to the set of access point ids in that cluster.
            Dictionary<int, HashSet<Guid>> clusters = NetworkAnalyst.net.BuildClusters(doc, NetworkAnalyst.net.Origins, NetworkAnalyst.net.Destinations, _radius, _min_number_of_points, _mark);

            if (_group_and_copy)
            {
                foreach (int id in clusters.Keys)
                {
                    // Each cluster gets its own new group, and the random GUID suffix keeps the
                    // name distinct from earlier runs; cluster 3 yields a name starting with
                    // ID3_H.
                    int group_index = doc.Groups.Add("ID" + id.ToString() + "_H" + Guid.NewGuid().ToString());
                    foreach (Guid pt_id in clusters[id])
                    {

                        // Fresh attributes per point put each new copy in its cluster's group on
                        // the current layer; the original access point objects are left unchanged.
                        ObjectAttributes attributes = new ObjectAttributes();
                        attributes.AddToGroup(group_index);
                        attributes.LayerIndex = doc.Layers.CurrentLayer.LayerIndex;

                        doc.Objects.AddPoint(NetworkAnalyst.net.AccessPoints[pt_id].Point, attributes);
                    }
                }
            }

            // Both the grouping path and the non-grouping path reach this reset of IgnoreResults
            // and the redraw.
            NetworkAnalyst.e.IgnoreResults = false;
            doc.Views.Redraw();
            License.Tick("Clustering");
            return Result.Success;
        }
    }
}
