/*
 * Inserts extra vertices into picked polylines wherever other picked curves cross them, replacing
 * each changed polyline with a new one that keeps its attributes.
 * Collect_Polylines_byIntersectingPolylines puts the cutting curves' bounding boxes into an RTree.
 * For each polyline it finds the overlapping candidates through the OverlapEvent callback, which
 * fills a static list. It then intersects each candidate with the polyline and gathers the
 * crossing points per polyline index. RunCommand turns those points into polyline parameters and
 * merges them with the existing vertices. It rebuilds each affected polyline from the merged,
 * deduplicated parameters.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.Display;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Geometry.Intersect;
using Rhino.Input;
using Rhino.Input.Custom;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Linq;

namespace LANMEREN.Core.Commands.Utilities
{
    public class meldetraSplitPolylinesWithLines : Command
    {
        private static meldetraSplitPolylinesWithLines _instance;
        public meldetraSplitPolylinesWithLines() { _instance = this; }
        public static meldetraSplitPolylinesWithLines Instance { get { return _instance; } }
        public override string EnglishName { get { return "meldetraSplitPolylinesWithLines"; } }

        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            doc.Objects.UnselectAll();

            ObjRef[] polylines = null;
            ObjRef[] inputCurves = null;

            // Cancelling either pick ends the command with Success and leaves the document
            // unchanged.
            if (RhinoGet.GetMultipleObjects("Polylines_tobeSplit", true, ObjectType.Curve, out polylines) != Result.Success)
            {
                return Result.Success;
            }
            doc.Objects.UnselectAll();

            if (RhinoGet.GetMultipleObjects("IntersectingLines", true, ObjectType.Curve, out inputCurves) != Result.Success)
            {
                return Result.Success;
            }

            List<ObjRef> curves = new List<ObjRef>();
            foreach (var item in inputCurves)
            {
                curves.Add(item);
            }

            List<ObjRef> src_polylines = new List<ObjRef>();
            foreach (var item in polylines)
            {
                // Curves that are not polylines are dropped silently. The list order fixes the
                // indices later used as keys in intersections.
                if (!item.Curve().IsPolyline())
                {
                    continue;
                }
                src_polylines.Add(item);
            }

            Dictionary<Guid, HashSet<Guid>> SharedVertices = new Dictionary<Guid, HashSet<Guid>>();
            Dictionary<int, HashSet<Point3d>> intersections = new Dictionary<int, HashSet<Point3d>>();

            // Fills intersections keyed by position in src_polylines, so item.Key below indexes
            // back into that list.
            Collect_Polylines_byIntersectingPolylines(curves, src_polylines, ref SharedVertices, ref intersections);

            foreach (var item in intersections)
            {
                // A polyline with no crossings is left untouched.
                if (item.Value.Count == 0) { continue; }
                else
                {
                    Curve crv = src_polylines[item.Key].Curve();
                    Polyline polyline;
                    if (crv.TryGetPolyline(out polyline))
                    {
                        List<double> split_paramters = new List<double>();

                        foreach (var pnt in item.Value)
                        {
                            // On a polyline the integer part of a parameter is the segment index;
                            // a crossing midway along the first segment gives 0.5.
                            split_paramters.Add(polyline.ClosestParameter(pnt));
                        }

                        // Adding every vertex index keeps the original corners in the rebuilt
                        // polyline.
                        for (int i = 0; i < polyline.Count; i++)
                        {
                            split_paramters.Add(i);
                        }
                        split_paramters.Sort();

                        List<double> filtered_parameters = new List<double>();
                        // Seeding with the smallest value lets each later value be compared with
                        // the last one kept. A value within 0.0001 of it is dropped: for 0, 0.5,
                        // 1, 1, 2 the result is 0, 0.5, 1, 2.
                        filtered_parameters.Add(split_paramters.First());
                        foreach (var item2 in split_paramters)
                        {
                            if (Math.Abs(item2 - filtered_parameters.Last()) < 0.0001) { continue; }
                            else
                                filtered_parameters.Add(item2);
                        }

                        var new_polyline = new Polyline();
                        foreach (var item2 in filtered_parameters)
                        {
                            // Evaluating each kept parameter gives the original vertices plus the
                            // crossing points, in order along the polyline.
                            new_polyline.Add(polyline.PointAt(item2));
                        }

                        // The new polyline is added with the original attributes before the
                        // original is deleted. The true argument makes the delete quiet.
                        doc.Objects.AddPolyline(new_polyline, src_polylines[item.Key].Object().Attributes);
                        doc.Objects.Delete(src_polylines[item.Key].ObjectId, true);
                    }
                }
            }

            return Result.Success;
        }

        /// <summary>
        /// Shared with the OverlapEvent callback, which cannot return values to the caller. The
        /// collect method clears in_bounding_box before each search.
        /// </summary>
        public static List<int> in_bounding_box = new List<int>();
        public static List<int> in_polyline = new List<int>();

        /// <summary>
        /// Collect the intersecting lines around polylines and return their dictionaries by polyline index
        /// </summary>
        /// <param name="srcCruves">Intersecting lines</param>
        /// <param name="destCurves">Polylines</param>
        /// <param name="collection">Polyline - Line Guids relationships</param>
        /// <param name="intersections">intersection points by polylines id</param>
        public static void Collect_Polylines_byIntersectingPolylines(List<ObjRef> srcCruves, List<ObjRef> destCurves, ref Dictionary<Guid, HashSet<Guid>> collection, ref Dictionary<int, HashSet<Point3d>> intersections)
        {
            // add lines in rtree
            RTree rt = new RTree();
            Dictionary<int, Dictionary<string, double>> allProperties = new Dictionary<int, Dictionary<string, double>>();
            Dictionary<string, List<double>> allWeightsCollector = new Dictionary<string, List<double>>();
            for (int i = 0; i < srcCruves.Count; i++)
            {
                // Each curve's bounding box is stored under its index in srcCruves, and search
                // hits report that index back.
                rt.Insert(srcCruves[i].Curve().GetBoundingBox(false), i);
            }

            // check for intersecting lines for polylines
            HashSet<int> polyline_ids = new HashSet<int>();
            Guid parentID;
            var count = 0;
            // The meter runs from 0 to the number of polylines; each update advances it by one
            // instead of setting an absolute position.
            StatusBar.ShowProgressMeter(0, destCurves.Count, "Intersections", true, true);
            foreach (var destCurve in destCurves)
            {
                StatusBar.UpdateProgressMeter(1, false);
                var crv = destCurve.Curve();
                parentID = destCurve.ObjectId;
                collection[parentID] = new HashSet<Guid>();
                // count tracks the position in destCurves, giving the same index the caller uses
                // for src_polylines.
                intersections[count] = new HashSet<Point3d>();

                in_bounding_box.Clear();
                polyline_ids.Clear();
                // Only curves whose bounding boxes overlap this polyline's box reach the exact
                // intersection test.
                rt.Search(crv.GetBoundingBox(false), OverlapEvent);
                foreach (var item in in_bounding_box)
                {
                    var line = srcCruves[item].Curve();
                    // Both tolerances are passed as 0. PointB is the point on the second curve, so
                    // the stored points lie on the polyline.
                    var ie = Intersection.CurveCurve(line, crv, 0, 0);
                    if (ie.Count > 0)
                    {
                        polyline_ids.Add(item);
                        collection[parentID].Add(srcCruves[item].ObjectId);
                        foreach (var x in ie)
                        {
                            // line - polyline connection
                            intersections[count].Add(x.PointB);
                        }
                    }
                }
                count++;
            }

            StatusBar.HideProgressMeter();
        }

        /// <summary>
        /// Search callback that records the index of each tree entry whose box overlaps the
        /// searched box.
        /// </summary>
        public static void OverlapEvent(Object sender, RTreeEventArgs e)
        {
            in_bounding_box.Add(e.Id);
        }
    }
}
