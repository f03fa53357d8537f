/*
 * Keeps the shared network model in step with edits in the Rhino document and draws the network
 * and its analysis results in the viewport. The replace, delete and add handlers work together
 * through private flags: OnChange marks an id as being replaced, so the delete that follows leaves
 * the edge or access point in place and the add that follows updates its geometry instead. Those
 * handlers only record changes, by setting _HasEventCall and collecting access point ids. OnIdle
 * later rebuilds edge topology and access connections once for the whole batch. OnDrawing reads
 * the network and the meldetraGraphicsSettings values on every foreground draw, and OnClosing
 * detaches the handlers and clears the network when the document closes.
 */
using System;
using System.Collections.Generic;
using LANMEREN.Commands.Interfaces;
using Rhino;
using Rhino.DocObjects;
using Rhino.Display;
using Rhino.Geometry;

namespace LANMEREN.Core{
    /// <summary>
    /// Handlers are removed in OnClosing through NetworkAnalyst.e, and C# removes a delegate only
    /// if its target matches. So the instance that was subscribed must be that same instance.
    /// </summary>
    public class Events
    {
        #region Used to determine the object the user is modifing

        // UI Fix
        private bool _IsEdgeRemoved = true;
        /// <summary>
        /// _IsEdgeRemoved starts true, so a plain delete of an edge curve removes the edge.
        /// OnChange clears it for a replace, and OnObjectDeleting sets it back after each delete.
        /// _IsEdgeModified is the matching flag that tells OnObjectAdding the incoming object is
        /// the new geometry of an existing edge.
        /// </summary>
        private bool _IsEdgeModified = false;
        /// <summary>
        /// Same pair for access points. Removal is the default, and a replace turns the next delete
        /// into a skip and the next add into a position update.
        /// </summary>
        private bool _IsAccessRemoved = true;
        private bool _IsAccessModified = false;
        /// <summary>
        /// Set by any handler that changed the network. OnIdle uses it to rebuild only once after a
        /// batch of edits, then clears it.
        /// </summary>
        private bool _HasEventCall = false;

        /// <summary>
        /// True until the first idle pass prints the version banner, so the banner appears once per
        /// instance.
        /// </summary>
        private bool _AskLicense = true;
        /// <summary>
        /// When true, each network change is echoed to the Rhino command line.
        /// </summary>
        private bool _Debug = false;

        #endregion

        // Access points to recalculate 
        private List<Guid> _AccessPointSelection = new List<Guid>();

        // network selection
        public bool DrawOriginsPreselection = false;
        /// <summary>
        /// Together with DrawOriginsPreselection, these choose which groups OnDrawing highlights:
        /// blue origins, red destinations and gray observers. They only take effect while
        /// InSelection is true.
        /// </summary>
        public bool DrawDestinationPreselection = false;
        public bool DrawObserversPreselection = false;
        /// <summary>
        /// While true, OnDrawing draws only the preselection and nodes, and returns before the
        /// gradient refresh, edges and access points.
        /// </summary>
        public bool InSelection = false;
        /// <summary>
        /// In the live results path, when true, edge colors and access point result dots and labels
        /// are skipped, but connection lines are still drawn.
        /// </summary>
        public bool IgnoreResults = false;


        /// <summary>
        /// Index and color scheme last applied to the gradient. Starting at -1 makes the first draw
        /// with any other values refresh it; later draws refresh only when either value changes.
        /// </summary>
        int used_visualization_index = -1;
        int used_visualization_color = -1;

        public bool UpdateHDB = false;
        public DateTime HDBTimeStamp = DateTime.Now;

        #region Manipulate network
        /// <summary>
        /// Second half of a replace. It runs for every added object but acts only when OnChange
        /// flagged the id. An edge receives the new curve, with _AccessPointSelection passed by
        /// ref; that is the list OnIdle later hands to BuildAccessConnections. An access point
        /// receives the new point location.
        /// </summary>
        public void OnObjectAdding(object sender, RhinoObjectEventArgs e)
        {
            // Make Edges
            if (_IsEdgeModified)
            {
                if (NetworkAnalyst.net.HasEdge(e.ObjectId))
                {
                    var co = e.TheObject.Geometry as Rhino.Geometry.Curve;
                    if (_Debug) Rhino.RhinoApp.WriteLine("Change edge {0}", e.ObjectId.ToString());
                    NetworkAnalyst.net.UpdateEdgeGeometry(e.ObjectId, co, ref _AccessPointSelection);
                    _HasEventCall = true;
                }
            }
            // Reset outside the if, so the flag covers exactly one add event and a later plain add
            // is not taken as a replace.
            _IsEdgeModified = false;

            // Make Access
            if (_IsAccessModified)
            {
                if (NetworkAnalyst.net.HasAccess(e.ObjectId))
                {
                    if (_Debug) Rhino.RhinoApp.WriteLine("Change access point {0}", e.ObjectId.ToString());
                    var po = e.TheObject.Geometry as Rhino.Geometry.Point;
                    NetworkAnalyst.net.UpdateAccessPoint(e.ObjectId, po.Location);
                    _HasEventCall = true;
                }
            }
            _IsAccessModified = false;
        }
        /// <summary>
        /// Runs on every delete. With the flags at their default of true, a deleted edge or access
        /// point is taken out of the network. During a replace, OnChange has set them to false, so
        /// the object survives and OnObjectAdding updates it instead.
        /// </summary>
        public void OnObjectDeleting(object sender, RhinoObjectEventArgs e)
        {
            if (_IsEdgeRemoved)
            {
                if (NetworkAnalyst.net.HasEdge(e.ObjectId))
                {
                    if (_Debug) Rhino.RhinoApp.WriteLine("Remove curve: {0}", e.ObjectId.ToString());
                    // The shared id list is passed by ref, so OnIdle gives the same list to
                    // BuildAccessConnections on its next pass.
                    NetworkAnalyst.net.RemoveEdge(e.ObjectId, ref _AccessPointSelection, false);
                    _HasEventCall = true;
                }
            }
            // Restored to true so only the delete that belongs to a replace is skipped.
            _IsEdgeRemoved = true;


            if (_IsAccessRemoved)
            {
                if (NetworkAnalyst.net.HasAccess(e.ObjectId))
                {
                    if (_Debug) Rhino.RhinoApp.WriteLine("Remove point: {0}", e.ObjectId.ToString());
                    NetworkAnalyst.net.RemoveAccessPoint(e.ObjectId);
                    _HasEventCall = true;
                }
            }
            _IsAccessRemoved = true;
        }
        /// <summary>
        /// First step of a replace. Rhino raises it before deleting the old object and adding the
        /// new one under the same id. It marks which network collection owns the id, so the two
        /// handlers that follow update instead of remove.
        /// </summary>
        public void OnChange(object sender, RhinoReplaceObjectEventArgs e)
        {
            // Edge flags are reset first, so an id that is not an edge gets the normal delete
            // behaviour. An id that is not an access point leaves the access flags as they were.
            _IsEdgeModified = false;
            _IsEdgeRemoved = true;
            if (NetworkAnalyst.net.HasEdge(e.ObjectId))
            {
                _IsEdgeRemoved = false;
                _IsEdgeModified = true;
            }
            if (NetworkAnalyst.net.HasAccess(e.ObjectId))
            {
                _IsAccessRemoved = false;
                _IsAccessModified = true;
            }
        }

        #endregion

        #region Cleanup and calculation
        /// <summary>
        /// Many add, delete and replace events can fire for one command. Waiting for idle means
        /// topology and connections are rebuilt once for all of them.
        /// </summary>
        public void OnIdle(object? sender, EventArgs e)
        {
            // Update network
            if (_HasEventCall)
            {
                if (_Debug) Rhino.RhinoApp.WriteLine("Idle");
                // Edge topology is rebuilt before access connections are rebuilt from the
                // collected ids. The list is cleared afterwards so the next batch starts empty,
                // and the redraw shows the new state.
                NetworkAnalyst.net.BuildEdgeTopology();
                NetworkAnalyst.net.BuildAccessConnections(ref _AccessPointSelection);
                _AccessPointSelection.Clear();
                _HasEventCall = false;

                Rhino.RhinoDoc.ActiveDoc.Views.Redraw();
            }

            if (_AskLicense)
            {
                // The version number comes from the running assembly's metadata.
                var asm = System.Reflection.Assembly.GetExecutingAssembly();
                Rhino.RhinoApp.WriteLine("");
                Rhino.RhinoApp.WriteLine("Urban Network Analysis Toolbox");
                Rhino.RhinoApp.WriteLine("Version: " + asm.GetName().Version.ToString() + ":Alpha");
                Rhino.RhinoApp.WriteLine("Licensed to: Everyone");
                Rhino.RhinoApp.WriteLine("License type: Attribution-NoDerivatives 4.0 International");
                Rhino.RhinoApp.WriteLine("");
                _AskLicense = false;
                // Called once, right after the banner, on the first idle pass.
                License.UpdateLicence();
            }
        }

        /// <summary>
        /// Detaches every handler this class provides from Rhino and clears the network. Because
        /// removal goes through NetworkAnalyst.e, it only unhooks handlers that were subscribed on
        /// that instance.
        /// </summary>
        public void OnClosing(object? sender, DocumentEventArgs e)
        {
            Rhino.RhinoDoc.ReplaceRhinoObject -= NetworkAnalyst.e.OnChange;
            Rhino.RhinoDoc.DeleteRhinoObject -= NetworkAnalyst.e.OnObjectDeleting;
            Rhino.RhinoDoc.AddRhinoObject -= NetworkAnalyst.e.OnObjectAdding;
            Rhino.RhinoApp.Idle -= NetworkAnalyst.e.OnIdle;
            Rhino.Display.DisplayPipeline.DrawForeground -= NetworkAnalyst.e.OnDrawing;
            NetworkAnalyst.net.CleanNetwork();
            Rhino.RhinoDoc.CloseDocument -= NetworkAnalyst.e.OnClosing;
            Rhino.RhinoApp.WriteLine("MELDETRA Toolbox: Network is killed");
        }

        #endregion
        // Pseudo event handler
        public void OnDrawing(object? sender, DrawEventArgs e)
        {

            // Draws in a fixed order. First come the preselection highlights; then, unless the
            // network is dirty, the nodes. Outside selection it then refreshes the gradient and
            // draws result-colored edges, weighted edges and access points. txt is reused as the
            // label buffer and cleared for each node or point.
            List<string> txt = new();

            int fontsize = meldetraGraphicsSettings.FontSize;
            int lineweigth = meldetraGraphicsSettings.LineWeight;
            Point2d p3;
            Vector3d worldDir = new Vector3d(0, -1 * 1, 0);
            var edgetext_offset = new Vector2d(0, fontsize * 1.2);
            var secondline = new Vector2d(15, 0);

            bool nodeid_draw = meldetraGraphicsSettings.IsNodeIdDrawn;
            // Always true, so the access checks that test it depend only on their other
            // conditions.
            bool point_draw = true;

            bool access_draw = meldetraGraphicsSettings.HasArrow;
            int accesspointsize = meldetraGraphicsSettings.DotSize;

            // Preselection
            if (InSelection)
            {
                var c1 = System.Drawing.Color.FromArgb(206, 173, 173);
                var c2 = System.Drawing.Color.FromArgb(176, 185, 204);
                var c3 = System.Drawing.Color.FromArgb(229, 229, 229);
                if (DrawOriginsPreselection)
                {
                    // Each id in Origins, Destinations and Observers is used directly as an index
                    // into AccessPoints, so it is expected to be present there.
                    foreach (Guid id in NetworkAnalyst.net.Origins)
                        e.Display.DrawPoint(NetworkAnalyst.net.AccessPoints[id].Point, PointStyle.ActivePoint, 10, System.Drawing.Color.Blue);
                }
                if (DrawDestinationPreselection)
                {
                    foreach (Guid id in NetworkAnalyst.net.Destinations)
                        e.Display.DrawPoint(NetworkAnalyst.net.AccessPoints[id].Point, PointStyle.ActivePoint, 10, System.Drawing.Color.Red);

                }
                if (DrawObserversPreselection)
                {
                    foreach (Guid id in NetworkAnalyst.net.Observers)
                        e.Display.DrawPoint(NetworkAnalyst.net.AccessPoints[id].Point, PointStyle.ActivePoint, 10, System.Drawing.Color.Gray);
                }

            }
            // A dirty network stops here, after the preselection highlight but before anything
            // that reads nodes, edges or access points.
            if (NetworkAnalyst.net.IsNetworkDirty) return;

            // Nodes ===============================================
            bool nodedegree_draw = meldetraGraphicsSettings.IsNodeDegreeDrawn;

            if (meldetraGraphicsSettings.IsNodeDrawn)
            {
                NetworkNode node;

                foreach (var nodepair in NetworkAnalyst.net.Nodes)
                {
                    node = nodepair.Value;


                    // Naked nodes get a black dot, sized like the access point dots.
                    if (node.Naked)
                    {
                        e.Display.DrawPoint(node.Point, PointStyle.ActivePoint, accesspointsize, System.Drawing.Color.Black);
                    }

                    if (nodedegree_draw)
                    {
                        // Only nodes with exactly two edges get a degree label. While degree
                        // drawing is on, this continue also skips the id label below for every
                        // other node.
                        if (node.Edges.Count != 2) continue;

                        p3 = e.Display.Viewport.WorldToClient(node.Point);
                        e.Display.Draw2dText(node.Edges.Count.ToString(), System.Drawing.Color.Red, p3, true, fontsize);
                    }

                    if (nodeid_draw)
                    {

                        txt.Clear();
                        p3 = e.Display.Viewport.WorldToClient(node.Point);
                        // The whole key is printed here, unlike access point ids, which are cut to
                        // three characters.
                        txt.Add(string.Format("id: {0} \n", nodepair.Key.ToString()));
                        e.Display.Draw2dText(txt[0], System.Drawing.Color.Red, p3, false, fontsize);

                    }
                }
            }

            if (InSelection) return;

            // Refreshes the gradient only when the chosen index or scheme changes, taking min and
            // max from that index's statistics. The cached values update even when the gradient is
            // null or has no statistics, so nothing is retried until one of them changes again.
            if ((used_visualization_index != NetworkAnalyst.net.VisualizationIndex) || (used_visualization_color != NetworkAnalyst.net.VisualizationColorSchemeIndex))
            {
                used_visualization_index = NetworkAnalyst.net.VisualizationIndex;
                used_visualization_color = NetworkAnalyst.net.VisualizationColorSchemeIndex;

                // Update color to preview
                if (NetworkAnalyst.net.VisualizationGradient != null)
                {
                    if (NetworkAnalyst.net.MELDETRAIndexStatistics.ContainsKey(NetworkAnalyst.net.VisualizationIndex))
                    {
                        NetworkAnalyst.net.VisualizationGradient.SchemeIndex = NetworkAnalyst.net.VisualizationColorSchemeIndex;
                        int i = NetworkAnalyst.net.VisualizationIndex;
                        double min = NetworkAnalyst.net.MELDETRAIndexStatistics[i].Min;
                        double max = NetworkAnalyst.net.MELDETRAIndexStatistics[i].Max;
                        NetworkAnalyst.net.VisualizationGradient.SetMinMax(min, max);
                    }
                }
            }


            // Draw edges
            var edgelabel_draw = meldetraGraphicsSettings.IsEdgeLabelDrawn;
            // Edge colors need live results, betweenness as the chosen index, and betweenness
            // values that are not dirty. Edges without a betweenness value are not drawn here.
            if ((!IgnoreResults) && (meldetraGraphicsSettings.IsEdgeDrawn) && (!NetworkAnalyst.net.IsBetweennessDirty))
            {
                // Label offset of one font size right and one font size up from the curve point,
                // in screen pixels.
                var cen1 = new Vector2d(fontsize, -fontsize);
                if (meldetraGraphicsSettings.UseLiveResults)
                {
                    if (NetworkAnalyst.net.VisualizationIndex == (int)Network.MELDETRAIndices.Betweenness)
                    {
                        foreach (KeyValuePair<Guid, NetworkEdge> edgepair in NetworkAnalyst.net.Edges)
                        {
                            if (edgepair.Value.HasBetweenness)
                            {
                                e.Display.DrawCurve(edgepair.Value.Curve, NetworkAnalyst.net.VisualizationGradient.Color(edgepair.Value.Betweenness), lineweigth);
                                if (edgelabel_draw)
                                {
                                    // PointAt takes a curve parameter, so the label sits at
                                    // parameter 0.5 of the curve's domain.
                                    p3 = e.Display.Viewport.WorldToClient(edgepair.Value.Curve.PointAt(0.5)) + cen1;
                                    // Values are rounded to four decimals; for example, 0.123456
                                    // shows as 0.1235.
                                    e.Display.Draw2dText(Math.Round(edgepair.Value.Betweenness, 4).ToString(), System.Drawing.Color.Black, p3, false, fontsize);
                                }
                            }
                        }

                    }
                }
            }


            // Selected
            if ((meldetraGraphicsSettings.VizMode == 1) && (!meldetraGraphicsSettings.UseLiveResults))
            {
                // In VizMode 1 without live results, edges of the active weight are drawn in their
                // ActiveColor and labelled with ActiveWeight. A name with no member list draws
                // nothing.
                if (NetworkAnalyst.net.WeightEdgeMembers.ContainsKey(NetworkAnalyst.net.ActiveWeightName))
                {
                    var aw1 = new Vector2d(fontsize, -fontsize);
                    foreach (var id in NetworkAnalyst.net.WeightEdgeMembers[NetworkAnalyst.net.ActiveWeightName])
                    {
                        var edge = NetworkAnalyst.net.Edges[id];
                        e.Display.DrawCurve(edge.Curve, edge.ActiveColor, lineweigth);
                        if (edgelabel_draw)
                        {
                            p3 = e.Display.Viewport.WorldToClient(edge.Curve.PointAt(0.5)) + aw1;
                            e.Display.Draw2dText(Math.Round(edge.ActiveWeight, 4).ToString(), System.Drawing.Color.Black, p3, false, fontsize);
                        }
                    }
                }

            }

            // Draw access
            double d = 0.0;

            // vi selects which result value d carries into the gradient color. The enum indices
            // are cast once for the comparisons below.
            int vi = NetworkAnalyst.net.VisualizationIndex;
            int rc = (int)Network.MELDETRAIndices.Reach;
            int gc = (int)Network.MELDETRAIndices.Gravity;
            int sc = (int)Network.MELDETRAIndices.Straightness;
            int bc = (int)Network.MELDETRAIndices.Betweenness;
            int tc = (int)Network.MELDETRAIndices.RedundancyIndex;
            int tcs = (int)Network.MELDETRAIndices.RedundancyCount;

            if (meldetraGraphicsSettings.UseLiveResults)
            {
                // The live path needs clean connections; otherwise no access point is drawn at
                // all.
                if ((point_draw) && (!NetworkAnalyst.net.IsConnectionDirty))
                {
                    bool access_connect_draw = meldetraGraphicsSettings.IsDotConnectionDrawn;
                    foreach (KeyValuePair<Guid, AccessPoint> accesspair in NetworkAnalyst.net.AccessPoints)
                    {
                        AccessPoint access = accesspair.Value;
                        Guid accessid = accesspair.Key;
                        txt.Clear();
                        bool has_variable_for_vizualization = false;
                        // Reset for each point, so a value from the previous point never colors
                        // this one.
                        d = 0.0;

                        // Unconnected points are drawn as red dots and skip connection and result
                        // drawing.
                        if (((point_draw) | (access_draw)) && (!access.IsConnected))
                        {
                            e.Display.DrawPoint(access.Point, PointStyle.ActivePoint, accesspointsize, System.Drawing.Color.Red);
                        }
                        else
                        {
                            if (access_connect_draw)
                            {
                                // Connections shorter than ten times the tolerance are not drawn;
                                // for example, a tolerance of 0.01 hides those under 0.1.
                                if (access.Connection.Length > (NetworkAnalyst.net.Tolerance * 10))
                                {
                                    // The role checks are independent, so a point with several
                                    // roles gets a line for each role.
                                    if (access.IsOrigin)
                                    {
                                        if (access_draw)
                                        {
                                            // Origins get a blue arrowhead at 60 percent along the
                                            // connection, pointing against its direction, and a
                                            // line from there to the access point. Destinations
                                            // get a red arrowhead at 40 percent, pointing along
                                            // it, and a line to PointOnEdge.
                                            e.Display.DrawArrowHead(access.Connection.PointAt(0.6), access.Connection.Direction * -1, System.Drawing.Color.Blue, 20, 20);
                                            e.Display.DrawLine(new Rhino.Geometry.Line(access.Connection.PointAt(0.6), access.Point), System.Drawing.Color.Blue);
                                        }
                                        else
                                        {
                                            e.Display.DrawLine(access.Connection, System.Drawing.Color.Blue);
                                        }
                                    }
                                    if (access.IsDestination)
                                    {
                                        if (access_draw)
                                        {
                                            e.Display.DrawArrowHead(access.Connection.PointAt(0.4), access.Connection.Direction, System.Drawing.Color.Red, 20, 20);
                                            e.Display.DrawLine(new Rhino.Geometry.Line(access.Connection.PointAt(0.4), access.PointOnEdge), System.Drawing.Color.Red);
                                        }
                                        else
                                        {
                                            e.Display.DrawLine(access.Connection, System.Drawing.Color.Red);
                                        }
                                    }
                                    if (access.IsObserver) e.Display.DrawLine(access.Connection, System.Drawing.Color.Gray);

                                }
                            }

                            // Vizualization
                            if (IgnoreResults) continue;
                            // Skips points that have no centrality, betweenness or redundancy
                            // results. Also skips all points when the three result groups are
                            // dirty at the same time.
                            if (!((access.HasCentrality) || (access.HasBetweenness) || (access.HasRedundacy))) continue;
                            if ((NetworkAnalyst.net.IsBetweennessDirty) && (NetworkAnalyst.net.IsRedundancyDirty) && (NetworkAnalyst.net.IsCentralityDirty)) continue;


                            // Make description
                            if (meldetraGraphicsSettings.IsDotIdDrawn) txt.Add(string.Format("id: {0}", accessid.ToString().Substring(0, 3)));
                            // 01. Centrality
                            if ((access.HasCentrality) && (!NetworkAnalyst.net.IsCentralityDirty))
                            {
                                if (meldetraGraphicsSettings.IsDotLabelDrawn)
                                {
                                    // Zero or negative values are left out of the label. Formats
                                    // differ per measure; for example, a Gravity of 0.12345 prints
                                    // as g:0.123.
                                    if (access.Reach > 0) txt.Add(string.Format("r:{0:0}", access.Reach));
                                    if (access.Gravity > 0) txt.Add(string.Format("g:{0:0.000}", access.Gravity));
                                    if (access.Closeness > 0) txt.Add(string.Format("c:{0:0.00000}", access.Closeness));
                                    if (access.Straightness > 0) txt.Add(string.Format("s:{0:0.000}", access.Straightness));
                                }
                                // d and the flag are set only when vi names a measure present in
                                // this group. For example, vi equal to Reach with a Reach of 12
                                // colors the dot with the gradient at 12. If the selected measure
                                // is missing or dirty, the flag stays false and no colored dot is
                                // drawn.
                                if (vi == rc)
                                {
                                    d = access.Reach;
                                    has_variable_for_vizualization = true;
                                }
                                if (vi == gc)
                                {
                                    d = access.Gravity;
                                    has_variable_for_vizualization = true;
                                }
                                if (vi == sc)
                                {
                                    d = access.Straightness;
                                    has_variable_for_vizualization = true;
                                }
                            }
                            if ((access.HasBetweenness) && (!NetworkAnalyst.net.IsBetweennessDirty))
                            {
                                if (meldetraGraphicsSettings.IsDotLabelDrawn) txt.Add(string.Format("b:{0:0.000}", access.Betweenness));
                                if (vi == bc)
                                {
                                    d = access.Betweenness;
                                    has_variable_for_vizualization = true;
                                }

                            }
                            // 03. Redundancy
                            if ((access.HasRedundacy) && (!NetworkAnalyst.net.IsRedundancyDirty))
                            {
                                if (meldetraGraphicsSettings.IsDotLabelDrawn)
                                {
                                    if (access.RedundancyIndex > 0) txt.Add(string.Format("ri: {0:0.00}", access.RedundancyIndex));
                                    if (access.RedundandPathCount > 0) txt.Add(string.Format("rc: {0:0}", access.RedundandPathCount));
                                }
                                if (vi == tc)
                                {
                                    d = access.RedundancyIndex;
                                    has_variable_for_vizualization = true;
                                }
                                if (vi == tcs)
                                {
                                    // The path count goes through the same gradient as the other
                                    // values.
                                    d = access.RedundandPathCount;
                                    has_variable_for_vizualization = true;
                                }

                            }


                            // The dot color comes from the gradient set up earlier for the
                            // selected index.
                            if ((has_variable_for_vizualization) && (meldetraGraphicsSettings.IsDotDrawn))
                            {
                                e.Display.DrawPoint(accesspair.Value.Point, PointStyle.Simple, accesspointsize, NetworkAnalyst.net.VisualizationGradient.Color(d));
                            }

                            if ((meldetraGraphicsSettings.IsDotIdDrawn) | (meldetraGraphicsSettings.IsDotLabelDrawn))
                            {
                                // Labels start 15 pixels right of the point, and each following
                                // line moves down by edgetext_offset.
                                p3 = e.Display.Viewport.WorldToClient(access.Point) + secondline;
                                for (int i = 0; i < txt.Count; i++)
                                {
                                    e.Display.Draw2dText(txt[i], System.Drawing.Color.Black, p3, false, fontsize);
                                    p3 += edgetext_offset;
                                }
                            }
                        }
                    }
                }
            }
            else
            {
                // The non-live path draws connections for every access point, without results and
                // without checking IsConnected.
                foreach (KeyValuePair<Guid, AccessPoint> accesspair in NetworkAnalyst.net.AccessPoints)
                {
                    AccessPoint access = accesspair.Value;
                    Guid accessid = accesspair.Key;

                    if ((meldetraGraphicsSettings.IsDotConnectionDrawn) && (!NetworkAnalyst.net.IsConnectionDirty))
                    {
                        // This continue only skips the point's connection drawing, because nothing
                        // else follows in this loop.
                        if (access.Connection.Length < (NetworkAnalyst.net.Tolerance * 10)) continue;
                        if (access.IsOrigin)
                        {
                            if (access_draw)
                            {
                                e.Display.DrawArrowHead(access.Connection.PointAt(0.6), access.Connection.Direction * -1, System.Drawing.Color.Blue, 20, 20);
                                e.Display.DrawLine(new Rhino.Geometry.Line(access.Connection.PointAt(0.6), access.Point), System.Drawing.Color.Blue);
                            }
                            else
                            {
                                e.Display.DrawLine(access.Connection, System.Drawing.Color.Blue);
                            }
                        }
                        if (access.IsDestination)
                        {
                            if (access_draw)
                            {
                                e.Display.DrawArrowHead(access.Connection.PointAt(0.4), access.Connection.Direction, System.Drawing.Color.Red, 20, 20);
                                e.Display.DrawLine(new Rhino.Geometry.Line(access.Connection.PointAt(0.4), access.PointOnEdge), System.Drawing.Color.Red);
                            }
                            else
                            {
                                e.Display.DrawLine(access.Connection, System.Drawing.Color.Red);
                            }
                        }
                        if (access.IsObserver) e.Display.DrawLine(access.Connection, System.Drawing.Color.Gray);
                    }
                }

                // Weight vizualization
                if (NetworkAnalyst.net.ActiveWeightName == "") return;
                if (!NetworkAnalyst.net.WeightPointMembers.ContainsKey(NetworkAnalyst.net.ActiveWeightName)) return;
                string wkey = NetworkAnalyst.net.ActiveWeightName;
                bool node_draw2 = meldetraGraphicsSettings.IsDotDrawn;
                bool nodeid_draw2 = meldetraGraphicsSettings.IsDotIdDrawn;
                bool nodelabel_draw = meldetraGraphicsSettings.IsDotLabelDrawn;

                if (meldetraGraphicsSettings.VizMode != 0) return;
                if (NetworkAnalyst.net.ActiveWeightName != "")
                {
                    foreach (Guid id in NetworkAnalyst.net.WeightPointMembers[NetworkAnalyst.net.ActiveWeightName])
                    {
                        AccessPoint access = NetworkAnalyst.net.AccessPoints[id];
                        // The weight is read by the active key for the label, while the dot color
                        // is the point's ActiveColor.
                        double w = access.Weight(wkey);
                        txt.Clear();
                        if (node_draw2)
                        {
                            System.Drawing.Color c = access.ActiveColor;
                            e.Display.DrawPoint(access.Point, PointStyle.Simple, accesspointsize, c);
                        }
                        if (nodeid_draw2 | nodelabel_draw)
                        {
                            if (nodeid_draw2) txt.Add(string.Format("id: {0}", id.ToString().Substring(0, 3)));
                            // We don't know if w is an integer
                            if (Math.Abs(w - (int)w) < 0.01)
                            {
                                // Values within 0.01 above their truncated integer print with no
                                // decimals; for example, 3.004 prints as 3 and 2.5 prints as 2.50.
                                // Because the cast truncates, 2.999 prints with two decimals.
                                txt.Add(string.Format("{0:0}", w));
                            }
                            else
                            {
                                txt.Add(string.Format("{0:0.00}", w));
                            }
                            p3 = e.Display.Viewport.WorldToClient(access.Point) + secondline;
                            for (int i = 0; i < txt.Count; i++)
                            {
                                e.Display.Draw2dText(txt[i], System.Drawing.Color.Black, p3, false, fontsize);
                                p3 += edgetext_offset;
                            }
                        }
                    }

                }

            }

        }

        /// <summary>
        /// Callback for an RTree search. Each hit's Id is appended to NodesAroundAccessPoint, so
        /// the list keeps gathering results across searches unless it is cleared elsewhere before a
        /// search.
        /// </summary>
        public void OnFindingLines(object sender, Rhino.Geometry.RTreeEventArgs e)
        {
            NetworkAnalyst.net.NodesAroundAccessPoint.Add(e.Id);
        }
    }
}
