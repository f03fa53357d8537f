/*
 * Computes accessibility and centrality values for access points from each origin's Neighbors
 * table, which maps a destination Guid to its distance. Most methods follow the same loop: walk
 * the origin Guids, keep only neighbours within a search distance, accumulate a value, write it
 * back on _AccessPoints, and advance a Rhino status bar progress meter. The centrality builders
 * first pass every access point to CleanCentrality. They then replace the reach, gravity and
 * straightness entries of MELDETRAIndexStatistics, choose VisualizationIndex and a ColorGradient,
 * and clear IsCentralityDirty. BuildPartialGravityDev instead sets IsCentralityDirty and removes
 * those statistics. BuildCentrality requires _IsAdjacencyDirty to be false and runs its own
 * shortest-path search. CollectODTabel writes a tab-separated file, and CollectTags returns a
 * grouped collection.
 */
using LANMEREN.Core;
using LANMEREN.Core.Utilities.Visualization;
using Newtonsoft.Json;
using Rhino;
using Rhino.Collections;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANMEREN
{
    /// <summary>
    /// Defines a Network class
    /// </summary>
    public partial class Network : IDisposable
    {
        /// <summary>
        /// For each origin, finds the smallest Neighbors distance not above search_distance and
        /// stores it as weight weight_name on that point. For example, distances 50, 80 and 120
        /// with search_distance 100 give 50. The returned Statistics summarise only the origins
        /// that found a destination. If no origin found one, a freshly constructed Statistics is
        /// returned and the weight name is not registered.
        /// </summary>
        public Statistics BuildClosestDestination(RhinoDoc doc, HashSet<Guid> origins, double search_distance = double.PositiveInfinity, string weight_name ="_ClosestDestinationDist")
        {
            Statistics r = new Statistics();

            List<double> L = new List<double>();
            double dist;

            // Every later progress call is guarded by status_meter_id == 1, so for any other
            // return value the loop runs without updating or hiding a meter.
            int status_meter_id = StatusBar.ShowProgressMeter(0, origins.Count, "ClosestDestanation", true, true);

            foreach (Guid k in origins)
            {
                // Reset for each origin, so that a value still infinite after the scan means no
                // neighbour fell within search_distance.
                dist = double.PositiveInfinity;
                foreach (KeyValuePair<Guid, double> wid in _AccessPoints[k].Neighbors)
                {
                    if (wid.Value <= search_distance)
                    {
                        dist = Math.Min(dist, wid.Value);
                    }
                }

                if (!double.IsPositiveInfinity(dist))
                {
                    _AccessPoints[k].SetWeight(weight_name, dist, true);
                    L.Add(dist);
                }
                else
                {
                    // -1 marks an origin with nothing in range, so every origin gets a value. It
                    // is kept out of L, so it does not pull the minimum or the average down.
                    _AccessPoints[k].SetWeight(weight_name, -1, true);
                }

                // Emit a status update (progress bar)
                if (status_meter_id == 1)
                    StatusBar.UpdateProgressMeter(1, false);

            }
            if (status_meter_id == 1)
                StatusBar.HideProgressMeter();


            // Sorting puts the smallest distance first and the largest last, which the First and
            // Last reads below rely on.
            L.Sort();

            if(L.Count > 0)
            {
                r = new Statistics();
                r.Min = L.First();
                r.Max = L.Last();
                r.Average = L.Average();
                r.StandardDeviation = r.buildSampleStandardDeviation(L.ToArray(), r.Average);

                // The name is registered on the NetworkAnalyst.net instance, and only when at
                // least one origin received a real distance.
                NetworkAnalyst.net.AddWeightName(weight_name);
            }

            return r;
        }


        /// <summary>
        /// Build Distance Sum which is a MELDETRA index
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="origins"></param>
        /// <param name="attribute_name"></param>
        /// <param name="search_distance"></param>
        /// <param name="coefficient"></param>
        public Statistics BuildDistanceSum(RhinoDoc doc, HashSet<Guid> origins, string attribute_name, double search_distance, double coefficient = 2)
        {
            // Sums 1 / distance^coefficient over the neighbours within search_distance and stores
            // the sum as attribute_name. The returned Statistics is always the fresh instance made
            // here, with no values filled in.
            Statistics r = new Statistics();

            int status_meter_id = StatusBar.ShowProgressMeter(0, origins.Count, "DistanceSum", true, true);

            double ds;
            int neighbor_count;
            // The name is registered and its membership set is created before the loop, so the Add
            // calls below always find the set. Origins from earlier calls with the same name stay
            // in it.
            AddWeightName(attribute_name);
            if (!WeightPointMembers.ContainsKey(attribute_name)) WeightPointMembers[attribute_name] = new HashSet<Guid>();

            foreach (Guid k in origins)
            {
                ds = 0;
                neighbor_count = 0;
                foreach (KeyValuePair<Guid, double> wid in _AccessPoints[k].Neighbors)
                {
                    if (wid.Value <= search_distance)
                    {
                        // With coefficient 2, neighbours at 10 and 20 give 1/100 + 1/400 = 0.0125.
                        // A neighbour at distance 0 adds 1/0, which is positive infinity for
                        // doubles.
                        ds += 1 / Math.Pow(wid.Value, coefficient);
                        neighbor_count++;
                    }
                }

                // The weight is set only when at least one neighbour was in range. Origins with
                // none keep whatever value attribute_name already had.
                if (neighbor_count > 0)
                {
                    _AccessPoints[k].SetWeight(attribute_name, ds, true);
                    WeightPointMembers[attribute_name].Add(k);
                }

                // Emit a status update (progress bar)
                if (status_meter_id == 1)
                    StatusBar.UpdateProgressMeter(1, false);

            }
            if (status_meter_id == 1)
                StatusBar.HideProgressMeter();

            return r;

        }

        /// <summary>
        /// Build Neighborgood Standard Deviation
        /// </summary>
        /// <param name="doc"></param>
        /// <param name="origins"></param>
        /// <param name="weight"></param>
        /// <param name="attribute_name"></param>
        /// <param name="search_distance"></param>
        public Statistics BuildNSD(RhinoDoc doc, HashSet<Guid> origins, string weight = "Count", string attribute_name = "NSD", double search_distance = 100)
        {
            // Stores, per origin, the standard deviation of weight across the neighbours within
            // search_distance, dividing by the neighbour count. In "Count" mode it writes 0
            // directly. The returned Statistics is always the empty instance made here.
            Statistics r = new Statistics();

            int status_meter_id = StatusBar.ShowProgressMeter(0, origins.Count, "NSD", true, true);

            double mean, weight_value, sd, weight_sum;
            int neighbor_number;

            List<double> l = new List<double>();
            AddWeightName(attribute_name);
            // Creates the membership set only when missing, so repeated runs add origins to the
            // same set for attribute_name.
            if (!WeightPointMembers.ContainsKey(attribute_name)) WeightPointMembers[attribute_name] = new HashSet<Guid>();

            foreach (Guid k in origins)
            {
                // In "Count" mode every neighbour has the same value, so the deviation is zero;
                // the method writes it per origin and skips the neighbour scan.
                if (weight == "Count")
                {
                    _AccessPoints[k].SetWeight(attribute_name, 0, true);
                    WeightPointMembers[attribute_name].Add(k);
                }
                else
                {
                    weight_sum = 0;
                    neighbor_number = 0;
                    sd = 0;
                    // l is reused across origins, so it is cleared before each neighbour scan.
                    l.Clear();
                    foreach (KeyValuePair<Guid, double> wid in _AccessPoints[k].Neighbors)
                    {
                        if (wid.Value <= search_distance)
                        {
                            // Each neighbour's weight is read with 0 passed as the fallback
                            // argument.
                            weight_value = _AccessPoints[wid.Key].Weight(weight, 0);
                            l.Add(weight_value);
                            weight_sum += weight_value;
                            neighbor_number++;
                        }
                    }
                    // LINQ Average throws on an empty sequence, so an origin with no neighbour in
                    // range gets mean 0 instead. That origin is then skipped by the
                    // neighbor_number check.
                    mean = l.Count > 0 ? l.Average() : 0;
                    foreach (double x in l)
                    {
                        sd += (mean - x) * (mean - x);
                    }
                    if (neighbor_number > 0)
                    {
                        // Example: neighbour weights 2, 4 and 6 have mean 4. The squared
                        // deviations sum to 4 + 0 + 4 = 8, and sqrt(8 / 3) ≈ 1.633 is written.
                        _AccessPoints[k].SetWeight(attribute_name, Math.Sqrt(sd / neighbor_number), true);
                        WeightPointMembers[attribute_name].Add(k);
                    }

                    // Emit a status update (progress bar)
                    if (status_meter_id == 1)
                        StatusBar.UpdateProgressMeter(1, false);
                }
            }
            if (status_meter_id == 1)
                StatusBar.HideProgressMeter();

            return r;
        }

        /// <summary>
        /// Collect Datas for Origin-Destination Table
        /// </summary>
        /// <param name="search_distance"></param>
        /// <param name="origin_attribute"></param>
        /// <param name="destination_attribute"></param>
        public void CollectODTabel(HashSet<Guid> origins, double search_distance, string origin_attribute, string destination_attribute, string file_path, double coeficent=1, bool use_only_network_distance = true)
        {
            // Writes one row per origin and destination pair within search_distance.
            // File.CreateText replaces any existing file at file_path. Unlike the other methods,
            // these progress calls do not check the meter id.
            StatusBar.ShowProgressMeter(0, origins.Count, "Origins", true, true);

            using (System.IO.StreamWriter sw = System.IO.File.CreateText(file_path))
            {
                // The header fixes six tab-separated columns, and the format string below writes
                // them in the same order.
                string l = "O_GUID\tO_ID\tD_GUID\tD_ID\tDistance\tCost";
                sw.WriteLine(l);

                string id_o; 
                string id_d;
                double cost;

                foreach (Guid k in origins)
                {
                    double sum_distance = 0;
                    if(!use_only_network_distance)
                    {
                        // When edge offsets are included, the origin's distance from its edge
                        // is added to every destination's distance, with that destination's own.
                        sum_distance += _AccessPoints[k].DistanceFromEdge;
                    }
                    foreach (KeyValuePair<Guid, double> wid in _AccessPoints[k].Neighbors)
                    {
                        if (wid.Value <= search_distance)
                        {
                            // Keys are read with an empty-string fallback, so a point without the
                            // attribute produces an empty ID cell and its row is still written.
                            id_o = _AccessPoints[k].Key(origin_attribute, "");
                            id_d = _AccessPoints[wid.Key].Key(destination_attribute, "");

                            // Cost scales only the network distance, while the Distance column can
                            // include edge offsets. Example: network distance 200, coeficent 1.5,
                            // origin offset 10, destination offset 5 and use_only_network_distance
                            // false give Distance 215 and Cost 300.
                            cost = wid.Value * coeficent;
                            double sum2 = wid.Value;
                            if (!use_only_network_distance)
                            {
                                sum2 += sum_distance + _AccessPoints[wid.Key].DistanceFromEdge;
                            }

                            
                            l = string.Format("{0}\t{1}\t{2}\t{3}\t{4}\t{5}", k.ToString(), id_o, wid.Key, id_d, sum2, cost);
                            sw.WriteLine(l);
                        }
                    }
                    StatusBar.UpdateProgressMeter(1, false);

                }

                StatusBar.HideProgressMeter();
            }
        }

        /// <summary>
        /// Computes reach, gravity, closeness and straightness for each origin straight from its
        /// Neighbors distances. With nearest set, only the single closest destination counts;
        /// otherwise every neighbour within search_distance counts. Each destination contributes a
        /// flow f, which is 1 or its weight_name value. Gravity uses one of three decay formulas
        /// chosen by decayMode. The results are then summarised into MELDETRAIndexStatistics, and
        /// the entry keyed by returned_statistics is returned. When no such entry exists, or
        /// nothing was stored, a sentinel Statistics with Min, Max and Average of -1 is returned.
        /// </summary>
        public Statistics BuildCentralityDev(HashSet<Guid> origins, bool compute_reach = false, bool compute_gravity = false, bool compute_closeness = false, bool compute_straighness = false, double search_distance = double.PositiveInfinity, double beta = 0.00217, bool allow_weights = false, string weight_name = "", int returned_statistics = 0, double alpha = 1, double plateau = 0, double intercept_distance = 1000, double midpoint = 300, int decayMode = 0, bool nearest= false, bool turn = true, double turnAngle = 45.0, double turnDistanceJump = 1.0, double turnPenalty = 1.0)
        {

            // debug is fixed to true, so the timing block after the loop always runs and prints
            // whenever the run took over 500 ms.
            bool debug = true;

            Statistics r = new Statistics();

            List<double> reach_list = new List<double>();
            List<double> gravity_list = new List<double>();
            List<double> closenness_list = new List<double>(); // for some reach number will be too low
            List<double> straighness_list = new List<double>();

            // Reset computed values
            foreach (KeyValuePair<Guid, AccessPoint> p0 in _AccessPoints)
            {
                // Every access point, not only the origins, goes through CleanCentrality before
                // any new value is written.
                p0.Value.CleanCentrality();
            }

            // Set status_meter_id
            int status_meter_id = StatusBar.ShowProgressMeter(0, origins.Count, "Centrality", true, true);

            // Set timer if debug
            DateTime t = DateTime.Now;
            DateTime t2;
            TimeSpan s;

            // Init variables
            double f, reach, gravity, closeness, straightness;
            int neighbors_count;
            bool canVizualize = false;

            foreach(Guid k in origins)
            {
                reach = 0;
                gravity = 0;
                closeness = 0;
                straightness = 0;
                neighbors_count = 0;

                if (nearest)
                {
                    // The search starts at search_distance and uses a strict <. A neighbour
                    // exactly at the radius is therefore never picked here, while the non-nearest
                    // branch accepts it with <=.
                    double w = search_distance;
                    // new Guid() is Guid.Empty. It is only used after found confirms a neighbour
                    // was chosen.
                    Guid g = new Guid();

                    // Get neighbors within search radius
                    bool found = false; // track null neighbor to throw errors
                    foreach (KeyValuePair<Guid, double> wid in _AccessPoints[k].Neighbors)
                    {
                        if (wid.Value < w)
                        {
                            g = wid.Key;
                            w = wid.Value;
                            found = true;
                        }
                    }

                    // if neighbor is found
                    if (found)
                    {

                        // set flow to 1.0 for final destination
                        f = 1.0;

                        // set flow to attribute(weight_name) for intermediate destinations
                        if (allow_weights) f = _AccessPoints[g].Weight(weight_name, 0);

                        // record the value in the reach metric
                        reach += f;

                        if (compute_gravity)
                        {
                            // Impedance stays 1 when decayMode matches none of the three modes, so
                            // gravity then reduces to the sum of f^alpha.
                            double impedance = 1.0;
                            if (decayMode == (int)_betweeness_decay_mode.Exponential)
                            {
                                impedance = Core.Utilities.Formulas.Gravity_byExponential(w, plateau, search_distance, beta);
                            }
                            if (decayMode == (int)_betweeness_decay_mode.Logistic)
                            {
                                impedance = Core.Utilities.Formulas.Gravity_byLogistic(w, plateau, search_distance, midpoint);
                            }
                            if (decayMode == (int)_betweeness_decay_mode.Linear)
                            {
                                impedance = Core.Utilities.Formulas.Gravity_byLinear(w, plateau, search_distance, intercept_distance);
                            }
                            gravity += Math.Pow(f, alpha) * impedance;
                        }

                        if (compute_closeness)
                            closeness += f / w;

                        neighbors_count++;

                        // Straightness is straight-line distance over network distance. A
                        // destination 80 units away in a straight line but 100 along the network,
                        // with f = 1, adds 0.8. The guards avoid dividing by zero and skip
                        // zero-flow destinations.
                        if (compute_straighness && w > 0 && f > 0)
                            straightness += f * _AccessPoints[k].PointOnEdge.DistanceTo(_AccessPoints[g].PointOnEdge) / w;

                    } // end if neighbour is found

                } // end if nearest
                // This is not a nearest network
                else
                {

                    // for all neighbors
                    foreach (KeyValuePair<Guid, double> wid in _AccessPoints[k].Neighbors)
                    {

                        //localized computations for this iteration
                        f = 1;

                        // Get neighbors within search radius
                        if (wid.Value <= search_distance)
                        {

                            // set flow to attribute(weight_name) for intermediate destinations
                            if (allow_weights) f = _AccessPoints[wid.Key].Weight(weight_name, 0);

                            // record the value in the reach metric
                            reach += f;

                            if (compute_gravity)
                            {
                                double impedance = 1.0;
                                if (decayMode == (int)_betweeness_decay_mode.Exponential)
                                {
                                    impedance = Core.Utilities.Formulas.Gravity_byExponential(wid.Value, plateau, search_distance, beta);
                                }
                                if (decayMode == (int)_betweeness_decay_mode.Logistic)
                                {
                                    impedance = Core.Utilities.Formulas.Gravity_byLogistic(wid.Value, plateau, search_distance, midpoint);
                                }
                                if (decayMode == (int)_betweeness_decay_mode.Linear)
                                {
                                    impedance = Core.Utilities.Formulas.Gravity_byLinear(wid.Value, plateau, search_distance, intercept_distance);
                                }

                                gravity += Math.Pow(f, alpha) * impedance;
                            }

                            if (compute_closeness)
                                closeness += f / wid.Value;

                            neighbors_count++;

                            // Same ratio as the nearest branch, summed over every in-range
                            // neighbour. Two destinations with ratios 0.8 and 0.5 at f = 1 give
                            // 1.3.
                            if (compute_straighness && wid.Value > 0 && f > 0)
                                straightness += f * _AccessPoints[k].PointOnEdge.DistanceTo(_AccessPoints[wid.Key].PointOnEdge) / wid.Value;
                        }
                    }
                }

                // Closeness becomes the mean of f / distance. Neighbours at 100 and 200 with f = 1
                // give (0.01 + 0.005) / 2 = 0.0075. With no neighbour in range this is 0 / 0 =
                // NaN, which fails the > 0 test below and is not stored.
                if (compute_closeness)
                    closeness /= neighbors_count;
                                
                // Each measure is stored on the point and added to its list only when positive.
                // Zero results leave the point as CleanCentrality left it and stay out of the
                // statistics.
                if (compute_reach && reach > 0)
                {
                    reach_list.Add(reach);
                    _AccessPoints[k].Reach = reach;
                }
                if (compute_gravity && gravity > 0)
                {
                    gravity_list.Add(gravity);
                    _AccessPoints[k].Gravity = gravity;
                }
                if (compute_closeness && closeness > 0)
                {
                    closenness_list.Add(closeness);
                    _AccessPoints[k].Closeness = closeness;
                }
                if (compute_straighness && straightness > 0)
                {
                    straighness_list.Add(straightness);
                    _AccessPoints[k].Straightness = straightness;
                }
                // Emit a status update (progress bar)
                if (status_meter_id == 1)
                    StatusBar.UpdateProgressMeter(1, false);
            }

            // Stop and remove status updater (progress bar)
            if (status_meter_id == 1)
                StatusBar.HideProgressMeter();

            // Emit timining if is debuging
            if (debug)
            {
                t2 = DateTime.Now;
                s = t2.Subtract(t);

                // The per-building time divides total milliseconds by the number of origins.
                if (s.TotalMilliseconds > 500)
                    RhinoApp.WriteLine("BuildCentrality : Total Time {0:0.0000} s for {1:0} building. Time per building {2} ms ", s.TotalSeconds, origins.Count, s.TotalMilliseconds / origins.Count);
            }

            // Delete previous statistics
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.Reach);
            // Removing all three entries first means a measure not computed in this run has no
            // entry afterwards. Its key then fails the ContainsKey check on returned_statistics.
            // Closeness values are written to the points but get no entry here.
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.Gravity);
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.Straightness);

            // Compute statistics for centrality measures
            if (reach_list.Count > 0)
            {
                // Sorted so that First and Last give the minimum and maximum for the gradient.
                reach_list.Sort();
                r = new Statistics();
                r.Min = reach_list.First();
                r.Max = reach_list.Last();
                r.Average = reach_list.Average();
                r.StandardDeviation = r.buildSampleStandardDeviation(reach_list.ToArray(), r.Average);
                MELDETRAIndexStatistics[(int)MELDETRAIndices.Reach] = r;
                // Reach, gravity and straightness are checked in that order, so the first one with
                // values becomes VisualizationIndex. canVizualize stays false if all three lists
                // are empty.
                if(!canVizualize)
                {
                    // Change visualization to reach at build time this entries in the global settings
                    canVizualize = true;
                    VisualizationIndex = (int)MELDETRAIndices.Reach;
                }
            }

            if (gravity_list.Count > 0)
            {
                gravity_list.Sort();
                r = new Statistics();
                r.Min = gravity_list.First();
                r.Max = gravity_list.Last();
                r.Average = gravity_list.Average();
                r.StandardDeviation = r.buildSampleStandardDeviation(gravity_list.ToArray(), r.Average);
                MELDETRAIndexStatistics[(int)MELDETRAIndices.Gravity] = r;
                if (!canVizualize)
                {
                    // Change visualization to gravity at build time this entries in the global settings
                    canVizualize = true;
                    VisualizationIndex = (int)MELDETRAIndices.Gravity;
                }
            }

            if (straighness_list.Count > 0)
            {
                straighness_list.Sort();
                r = new Statistics();
                r.Min = straighness_list.First();
                r.Max = straighness_list.Last();
                r.Average = straighness_list.Average();
                r.StandardDeviation = r.buildSampleStandardDeviation(straighness_list.ToArray(), r.Average);
                MELDETRAIndexStatistics[(int)MELDETRAIndices.Straightness] = r;
                if (!canVizualize)
                {
                    // Change visualization to straightness at build time this entries in the global settings
                    canVizualize = true;
                    VisualizationIndex = (int)MELDETRAIndices.Straightness;
                }
            }

            // Centrality measures are not dirty anymore
            IsCentralityDirty = false;

            if (canVizualize)
            {
                // Create a gradient to remember it
                r = MELDETRAIndexStatistics[VisualizationIndex];
                // The gradient spans the Min to Max of whichever measure was chosen for
                // visualisation, using the network's colour scheme index.
                VisualizationGradient = new ColorGradient(NetworkAnalyst.net.VisualizationColorSchemeIndex, r.Min, r.Max);

                // Returned value
                if (MELDETRAIndexStatistics.ContainsKey(returned_statistics))
                {
                    Commands.Interfaces.meldetraGraphicsSettings.UseLiveResults = true;
                    Commands.Interfaces.meldetraGraphicsSettings.VizMode = 2;

                    return MELDETRAIndexStatistics[returned_statistics];
                }
                else
                {
                    // Sentinel returned when the requested measure has no statistics: -1 for Min,
                    // Max and Average.
                    r = new Statistics();
                    r.Min = -1; r.Max = -1; r.Average = -1; r.StandardDeviation = 0;

                    return r;
                }
            }
            else
            {
                r = new Statistics();
                r.Min = -1; r.Max = -1; r.Average = -1; r.StandardDeviation = 0;

                return r;
            }
        }
                
        /// <summary>
        /// Groups the destinations within search_distance by the origin's origin_name key, pairing
        /// each destination key with its distance. It first passes every access point to
        /// CleanCentrality. An origin key shared by two origins keeps only the later origin's list,
        /// because the entry is reassigned. With the default search_distance of 0.0, only
        /// neighbours at distance 0 or less are kept. A new empty Statistics is returned in every
        /// case.
        /// </summary>
        public Statistics CollectTags(HashSet<Guid> origins, out Dictionary<string, List<Tuple<string, double>>> collection, string origin_name = "", string destination_name = "", double search_distance = 0.0)
        {
            foreach (KeyValuePair<Guid, AccessPoint> p0 in _AccessPoints)
            {
                p0.Value.CleanCentrality();
            }

            collection = new Dictionary<string, List<Tuple<string, double>>>();
            string origin_key, destination_key;

            foreach (Guid k in origins)
            {
                origin_key = _AccessPoints[k].Key(origin_name, "");
                // Origins without a value for origin_name are skipped and get no entry in
                // collection.
                if (origin_key == "") continue;

                collection[origin_key] = new List<Tuple<string, double>>();

                foreach (KeyValuePair<Guid, double> wid in _AccessPoints[k].Neighbors)
                {
                    if (wid.Value > search_distance)
                        continue;

                    destination_key = _AccessPoints[wid.Key].Key(destination_name, "");
                    if (destination_key == "")
                    {
                        // When the destination has no key text, the numeric weight of the same
                        // name is used instead, converted with double.ToString. A missing weight
                        // therefore becomes the fallback 0 as text.
                        destination_key = _AccessPoints[wid.Key].Weight(destination_name, 0).ToString();
                        if (destination_key == "") continue;
                    }
                    collection[origin_key].Add(new Tuple<string, double>(destination_key, wid.Value));
                }
            }

            return new Statistics();
        }

        /// <summary>
        /// Build Centrality
        /// </summary>
        /// <param name="origins"></param>
        /// <param name="compute_reach"></param>
        /// <param name="compute_gravity"></param>
        /// <param name="compute_closeness"></param>
        /// <param name="compute_straighness"></param>
        /// <param name="search_distance"></param>
        /// <param name="beta"></param>
        /// <param name="allow_weights"></param>
        /// <param name="weight_name"></param>
        /// <param name="returned_statistics">Select the index of statistics to return
        /// 0 for reach centrality
        /// 1 for gravity centrality
        /// 2 for straightness centrality
        /// </param>
        public Statistics BuildCentrality(HashSet<Guid> origins, bool compute_reach = false, bool compute_gravity = false, bool compute_closeness = false, bool compute_straighness = false, double? search_distance = null, double beta =0.00217, bool allow_weights = false, string weight_name ="", int returned_statistics = 0)
        {

            // Requires the adjacency to be solved. Otherwise it prints a notice and returns an
            // empty Statistics without touching any point. For each origin it runs a
            // cheapest-first search over the Neighbors entries of each reached point, treating
            // them as step costs. Every reached point other than the origin adds to reach,
            // gravity, closeness and straightness at its path cost c. The statistics and return
            // value follow the same rules as BuildCentralityDev, but the graphics settings are not
            // changed.
            if (_IsAdjacencyDirty)
            {
                RhinoApp.WriteLine("@BuildCentrality : Solve Adjacency before!");
                return new Statistics();
            }

            RhinoApp.WriteLine("Deprecate : BuildCentrality");

            Statistics r;
            List<double> reach_list = new List<double>();
            List<double> gravity_list = new List<double>();
            List<double> closenness_list = new List<double>(); // for some reach number will be too low
            List<double> straighness_list = new List<double>();

            bool debug = true;

            DateTime t = DateTime.Now;
            DateTime t2;
            TimeSpan s;

            double f, c, e, d, 
                n, done, at, dx, doneLast, 
                reach, gravity, closeness, straightness;

            Guid j;
            Dictionary<Guid, double> px;
            List<Tuple<double, Guid>> l3;

            // n counts processed origins and at holds the total. Both are doubles, so n / at below
            // does not truncate.
            n = 0;
            at = origins.Count;

            // dx is the progress step, in percent, between console reports. It shrinks as the
            // radius or the origin count grows; with no radius, every step is reported.
            dx = (100 / (search_distance.GetValueOrDefault(double.PositiveInfinity) * at / 10000));
            done = 0;
            doneLast = 0;

            // Delete previous Distance Set Dictionary

            px = new Dictionary<Guid, double>();
            l3 = new List<Tuple<double, Guid>>();
            // Records which weight name produced the stored centrality values.
            CentralityWeight = weight_name;

            foreach (AccessPoint p0 in _AccessPoints.Values)
            {
                p0.CleanCentrality();
            }

            foreach (Guid k in origins)
            {

                f = 1;
                reach = 0;
                gravity = 0;
                closeness = 0;
                straightness = 0;

                // Dictionary that holds the cost-to-go for the entire graph
                px.Clear();
                // Sorted List that holds the cost-to-go entries sorted by smallest heap distance
                l3.Clear();

                Point3d i = _AccessPoints[k].PointOnEdge;
                // The origin starts at cost 0. No path back to it can be strictly cheaper, so it
                // is never queued again.
                px[k] = 0;

                // l3 is a List of Tuples (distance-to-go, corresponding vertex)
                l3.Add(new Tuple<double, Guid>(0, k));

                // l3 is re-sorted ascending by cost after every insertion, so index 0 is the
                // cheapest pending point. With non-negative costs, that point's cost c is final
                // when it is taken, as in Dijkstra's algorithm.
                while (l3.Count > 0)
                {
                    c = l3[0].Item1;

                    j = l3[0].Item2;

                    l3.RemoveAt(0);

                    Point3d l = _AccessPoints[j].PointOnEdge;

                    // it means vertex is connected
                    if (j != k)
                    {
                        f = 1;
                        if(allow_weights)
                        {
                            // experimental
                            f = _AccessPoints[j].Weight(weight_name, 0);
                        }

                        reach += f;
                        _AccessPoints[k].ReachedAccessNodes.Add(j);
                        if (compute_gravity)
                            gravity += f * Math.Exp(-c * beta);
                        if (compute_closeness)
                            closeness += f * c;

                        if (compute_straighness && c > 0)
                            straightness += f * i.DistanceTo(l) / c;
                    }

                    foreach (KeyValuePair<Guid, double> wid in AccessPoints[j].Neighbors)
                    {
                        e = wid.Value;
                        d = c + e;

                        bool sc = false;
                        // On first discovery the cost is recorded even when it is beyond the
                        // radius, so later paths compare against it. The point is queued only when
                        // within the radius, or when no radius was given.
                        if (!px.ContainsKey(wid.Key))
                        {
                            if (search_distance.HasValue && (d <= search_distance.GetValueOrDefault()) && search_distance.HasValue)
                            {
                                sc = true;
                            }
                            else if (!search_distance.HasValue)
                            {
                                sc = true;
                            }

                            px[wid.Key] = d;
                        }
                        else if (px[wid.Key] > d)
                        {
                            if (!search_distance.HasValue || d <= search_distance.GetValueOrDefault())
                            {
                                if (!search_distance.HasValue || px[wid.Key] <= search_distance.GetValueOrDefault())
                                {
                                    Tuple<double, Guid> tmp = new Tuple<double, Guid>(px[wid.Key], wid.Key);
                                    l3.Remove(tmp);
                                    l3 = l3.OrderBy(x => x.Item1).ToList();
                                }
                                sc = true;
                            }

                            // The cheaper cost is recorded even when it is still beyond the
                            // radius, so later comparisons use it.
                            px[wid.Key] = d;

                        }

                        if (sc == true)
                        {
                            l3.Add(new Tuple<double, Guid>(d, wid.Key));
                            l3 = l3.OrderBy(x => x.Item1).ToList();
                        }
                    }
                }

                // end for eache node

                if (compute_reach == true)
                    if (reach > 0)
                    {
                        reach_list.Add(reach);
                        _AccessPoints[k].Reach = reach;
                    }
                if (compute_gravity == true)
                    if (gravity > 0)
                    {
                        gravity_list.Add(gravity);
                        _AccessPoints[k].Gravity = gravity;
                    }
                if (compute_closeness == true)
                    if (closeness > 0)
                    {
                        closenness_list.Add(_AccessPoints[k].Closeness);
                        // Closeness is stored as the reciprocal of the weighted cost sum. Costs
                        // 100 and 300 with f = 1 give 1 / 400 = 0.0025.
                        _AccessPoints[k].Closeness = 1/closeness;
                    }

                if (compute_straighness == true)
                    if (straightness > 0)
                    {
                        straighness_list.Add(straightness);
                        _AccessPoints[k].Straightness = straightness;
                    }

                // Linked to progress bar
                n++;
                done = (n / at) * 100;
                

                // doneLast moves on whenever the step exceeds dx, but a line is printed only once
                // more than 30 seconds have passed since the start.
                if ((done - doneLast) > dx)
                {
                    t2 = DateTime.Now;
                    s = t2.Subtract(t);

                    doneLast = done;

                    if (s.TotalSeconds > 30)
                    {
                        // The format uses arguments 0 and 2, so the elapsed minutes are passed but
                        // not shown. The remaining estimate is elapsed × (100 − done) / done: 4
                        // minutes at 25 percent gives 4 × 75 / 25 = 12 minutes.
                        RhinoApp.WriteLine(
                "{0:0.0}%  "
                   + "Done in:{2:0.00}min",
                doneLast, s.TotalMinutes, s.TotalMinutes * (100 - doneLast) / doneLast);

                        // RhinoApp.Wait lets Rhino process pending messages, so the printed line
                        // and the UI can update during the long loop.
                        RhinoApp.Wait();
                    }
                }
            }
            // end for each Point

            if (debug)
            {

                t2 = DateTime.Now;
                s = t2.Subtract(t);
                if (s.TotalMilliseconds > 500)
                    RhinoApp.WriteLine("BuildCentrality : Total Time {0:0.0000} s for {1:0} building. Time per building {2} ms ", s.TotalSeconds, origins.Count, s.TotalMilliseconds / origins.Count);
            }

            // Delete previous statistics
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.Reach);            
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.Gravity);           
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.Straightness);

            bool canVizualize = false;

            // Sort all value to get the Min and Max
            if (reach_list.Count > 0)
            {
                reach_list.Sort();
                r = new Statistics();
                r.Min = reach_list.First();
                r.Max = reach_list.Last();
                r.Average = reach_list.Average();
                r.StandardDeviation = r.buildSampleStandardDeviation(reach_list.ToArray(), r.Average);
                MELDETRAIndexStatistics[(int)MELDETRAIndices.Reach] = r;
                if(!canVizualize)
                {
                    canVizualize = true;
                    VisualizationIndex = (int)MELDETRAIndices.Reach;
                }
            }

            if (gravity_list.Count > 0)
            {
                gravity_list.Sort();
                r = new Statistics();
                r.Min = gravity_list.First();
                r.Max = gravity_list.Last();
                r.Average = gravity_list.Average();
                r.StandardDeviation = r.buildSampleStandardDeviation(gravity_list.ToArray(), r.Average);
                MELDETRAIndexStatistics[(int)MELDETRAIndices.Gravity] = r;
                if (!canVizualize)
                {
                    canVizualize = true;
                    VisualizationIndex = (int)MELDETRAIndices.Gravity;
                }
            }

            if (straighness_list.Count > 0)
            {
                straighness_list.Sort();
                r = new Statistics();
                r.Min = straighness_list.First();
                r.Max = straighness_list.Last();
                r.Average = straighness_list.Average();
                r.StandardDeviation = r.buildSampleStandardDeviation(straighness_list.ToArray(), r.Average);
                MELDETRAIndexStatistics[(int)MELDETRAIndices.Straightness] = r;
                if (!canVizualize)
                {
                    canVizualize = true;
                    VisualizationIndex = (int)MELDETRAIndices.Straightness;
                }
            }

            IsCentralityDirty = false;

            if(canVizualize)
            {
                r = MELDETRAIndexStatistics[VisualizationIndex];
                
                VisualizationGradient = new ColorGradient(NetworkAnalyst.net.VisualizationColorSchemeIndex, r.Min, r.Max);

                // Unlike BuildCentralityDev, returning the requested entry here leaves the
                // live-results graphics settings unchanged.
                if (MELDETRAIndexStatistics.ContainsKey(returned_statistics))
                    return MELDETRAIndexStatistics[returned_statistics];
                else
                {
                    r = new Statistics();
                    r.Min = -1; r.Max = -1; r.Average = -1; r.StandardDeviation = 0;

                    return r;
                }
            }
            else
            {
                r = new Statistics();
                r.Min = -1; r.Max = -1; r.Average = -1; r.StandardDeviation = 0;

                return r;
            }
        }


        /// <summary>
        /// Building the partial probability at
        /// </summary>
        /// <param name="origins"></param>
        /// <param name="search_radius"></param>
        /// <param name="beta"></param>
        /// <param name="alpha"></param>
        /// <param name="allow_weight"></param>
        /// <param name="destination_weight_name"></param>
        /// <param name="only_nearest"></param>
        /// <param name="plateau"></param>
        /// <param name="intercept_distance"></param>
        /// <param name="midpoint"></param>
        /// <param name="decayMode"></param>
        public void BuildPartialGravityDev(HashSet<Guid> origins, double search_radius = double.PositiveInfinity, double beta = 0.001, double alpha = 1, bool allow_weight = false, string destination_weight_name = "", bool only_nearest = false, double plateau = 0, double intercept_distance = 1000, double midpoint = 300, int decayMode = -1)
        {
            // For each origin, stores the decay impedance of every destination within
            // search_radius in PartialGravity. It then stores each destination's share of the
            // origin's weighted total in PartialProbability. With only_nearest, the nearest
            // destination with non-zero weight gets probability 1 instead. A dirty adjacency only
            // triggers a warning; the computation still runs.
            if (_IsAdjacencyDirty)
            {
                RhinoApp.WriteLine("@BuildPartialGravityDev : Solve Adjacency before!");
            }

            AccessPoint current_point;
            double f, d;
            Guid nearest_index;
            double smallest_d;

            foreach (AccessPoint p0 in _AccessPoints.Values)
            {
                p0.CleanCentrality();
            }

            // From O Do
            foreach (Guid k0 in origins)
            {
                current_point = _AccessPoints[k0];

                // Sommation of all possible O connected D
                d = 0;

                // Destination Intensity
                f = 1;
                // Positive infinity means no nearest destination has been chosen yet for this
                // origin.
                smallest_d = double.PositiveInfinity;
                nearest_index = Guid.Empty;

                // For Each D in Current O node
                HashSet<Guid> inRange = new HashSet<Guid>();
                foreach (KeyValuePair<Guid, double> neighbor in current_point.Neighbors)
                {
                    // if neighbor is not within radius, continue
                    if (neighbor.Value > search_radius)
                        continue; // This D is too far


                    // track nodes that are within radius
                    inRange.Add(neighbor.Key);


                    // If we want to weight D
                    // f = W(D) = destination taste
                    if (allow_weight)
                        f = Math.Pow(_AccessPoints[neighbor.Key].Weight(destination_weight_name, 0), alpha);
                    else
                        f = 1;
                   
                    // Impedance stays 1 when decayMode matches none of the three modes, which
                    // covers the default of -1 unless an enum member has that value.
                    double impedance = 1;
                    if (decayMode == (int)_betweeness_decay_mode.Exponential)
                    {
                        impedance = Core.Utilities.Formulas.Gravity_byExponential(neighbor.Value, plateau, search_radius, beta);
                    }
                    if (decayMode == (int)_betweeness_decay_mode.Logistic)
                    {
                        impedance = Core.Utilities.Formulas.Gravity_byLogistic(neighbor.Value, plateau, search_radius, midpoint);
                    }
                    if (decayMode == (int)_betweeness_decay_mode.Linear)
                    {
                        impedance = Core.Utilities.Formulas.Gravity_byLinear(neighbor.Value, plateau, search_radius, intercept_distance);
                    }

                    // Set partial gravity at neighbor by key
                    current_point.PartialGravity[neighbor.Key] = impedance; 

                    // Impedance Distance decay function            
                    d += f * current_point.PartialGravity[neighbor.Key];

                    // If we need the Gravity to keep only the nearest Destination
                    if (only_nearest)
                    {
                        // Update if is not the smallest
                        if (f == 0)
                            continue;

                        if (double.IsPositiveInfinity(smallest_d))
                        {
                            nearest_index = neighbor.Key;
                            smallest_d = neighbor.Value;
                        }
                        else
                        {
                            // Get the nearest to eliminate
                            if (smallest_d > neighbor.Value)
                            {
                                nearest_index = neighbor.Key;
                                smallest_d = neighbor.Value;
                            }
                        }
                    }
                }

                // For each D in O
                if (only_nearest)
                {
                    // d > 0 requires some in-range destination with non-zero f, so nearest_index
                    // has been set whenever this assignment runs.
                    if (d > 0)
                        current_point.PartialProbability[nearest_index] = 1;
                }
                else
                {
                    // Each share is impedance × f / d, so the in-range destinations' probabilities
                    // add up to 1. Example: two destinations with impedance 0.5 and weights 1 and
                    // 3 give d = 2, so the probabilities are 0.25 and 0.75. When d is 0, no
                    // probability is written.
                    foreach (KeyValuePair<Guid, double> wid in current_point.PartialGravity)
                    {
                        // Destination Intensity
                        f = 1;
                        if (d > 0)
                        {
                            // If we want to weight D
                            // f = W(D) = destination taste
                            if (allow_weight)
                                f = Math.Pow(_AccessPoints[wid.Key].Weight(destination_weight_name, 0), alpha);
                            else
                                f = 1;

                            // We compute probability here
                            current_point.PartialProbability[wid.Key] = wid.Value * f / d;
                        }
                    }
                }
            }

            // After this run the centrality is flagged dirty and the reach, gravity and
            // straightness statistics are removed. ContainsKey lookups on them fail until a
            // centrality build runs again.
            IsCentralityDirty = true;
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.Reach);
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.Gravity);
            MELDETRAIndexStatistics.Remove((int)MELDETRAIndices.Straightness);
        }
    }
}
