/*
 * Writes the current visualization colours into the document by giving objects a fixed
 * ColorFromObject colour. With live results on, each access point that has a non-dirty result for
 * the selected visualization index is coloured through the network's VisualizationGradient. When
 * betweenness is the chosen result, network edges that have betweenness are coloured too.
 * Otherwise, with an active weight name set, either the points of that weight (VizMode 0) or all
 * edges (VizMode 1) receive the ActiveColor already stored on them. Nothing is computed here; the
 * command only reads state left on NetworkAnalyst.net by earlier analysis and settings commands.
 */
using System;
using System.Runtime.InteropServices;
using System.Collections.Generic;
using System.Drawing;

using Rhino;
using Rhino.Commands;
using Rhino.Collections;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;

using MELDETRA.Core;

namespace LANMEREN.Commands.Interfaces
{
    [Guid("3076eaf0-6fdc-4ffa-9ab4-20bd17f86973")]
    public class meldetraBakeWeightColor : Command
    {
        static meldetraBakeWeightColor _instance;
        public meldetraBakeWeightColor()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static meldetraBakeWeightColor Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraBakeWeightColor"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            string weightname = NetworkAnalyst.net.ActiveWeightName;
            Color activeColor;
            double currentWeight;



            // Never reassigned, so the access-point loop is gated only by the connection-dirty
            // flag.
            bool computed = true;




            if (meldetraGraphicsSettings.UseLiveResults)
            {
                AccessPoint current_access;
                Guid current_guid;
                bool pass;


                // VisualizationIndex is set by the Results list in meldetraGraphicsSettings; it is
                // compared against each index below to choose which AccessPoint field feeds the
                // gradient.
                int viz_index = NetworkAnalyst.net.VisualizationIndex;
                // These indices follow the order of the Results list in meldetraGraphicsSettings:
                // Reach, Gravity, Straitness, Betweenness, RedundancyIndex, RedundancyCount.
                int reach_index = (int)Network.MELDETRAIndices.Reach;
                int grav_index = (int)Network.MELDETRAIndices.Gravity;
                int strait_index = (int)Network.MELDETRAIndices.Straightness;
                int betw_index = (int)Network.MELDETRAIndices.Betweenness;
                int redun_ind_index = (int)Network.MELDETRAIndices.RedundancyIndex;
                int redun_count_index = (int)Network.MELDETRAIndices.RedundancyCount;

             // Point colouring runs only while the network's connection-dirty flag is clear.
             if (computed && !NetworkAnalyst.net.IsConnectionDirty)
                    {
                        foreach (KeyValuePair<Guid, AccessPoint> entry in NetworkAnalyst.net.AccessPoints)
                        {
                        current_access = entry.Value;
                        current_guid = entry.Key;
                        currentWeight = 0.0;

                        // Points with none of the three result kinds keep their current colour.
                        if (!current_access.HasCentrality && !current_access.HasBetweenness && !current_access.HasRedundacy) continue;
                        // continue if entry is empty 
                        if (NetworkAnalyst.net.IsBetweennessDirty
                          && NetworkAnalyst.net.IsRedundancyDirty
                            && NetworkAnalyst.net.IsCentralityDirty)
                            continue;
                        // continue if there is not successful graph beeing performed

                        pass = false;

                        // store results for centrality
                        if (current_access.HasCentrality && !NetworkAnalyst.net.IsCentralityDirty)
                        {
                            if (viz_index == reach_index)
                            {
                                currentWeight = current_access.Reach;
                                pass = true;
                            }

                            if (viz_index == grav_index)
                            {
                                currentWeight = current_access.Gravity;
                                pass = true;
                            }

                            if (viz_index == strait_index)
                            {
                                currentWeight = current_access.Straightness;
                                pass = true;
                            }

                        }

                        // store results for betweenness algorhithm 
                        if (current_access.HasBetweenness && !NetworkAnalyst.net.IsBetweennessDirty)
                        {
                            if (viz_index == betw_index)
                            {
                                currentWeight = current_access.Betweenness;
                                pass = true;
                            }
                        }

                        // store results for reduncancy  
                        if (current_access.HasRedundacy && !NetworkAnalyst.net.IsRedundancyDirty)
                        {
                            if (viz_index == redun_ind_index)
                            {
                                currentWeight = current_access.RedundancyIndex;
                                pass = true;
                            }

                            if (viz_index == redun_count_index)
                            {
                                currentWeight = current_access.RedundandPathCount;
                                pass = true;
                            }
                        }

                        // set color of entry
                        if (pass)
                        {
                            // pass is true only when the chosen index matched a result kind that
                            // is present on this point and not dirty. For example, a point with
                            // only HasBetweenness while VisualizationIndex is Reach gets no colour
                            // change.
                            activeColor = NetworkAnalyst.net.VisualizationGradient.Color(currentWeight);
                            // The attributes are duplicated, edited, and handed to
                            // ModifyAttributes with quiet set to true, which replaces the object's
                            // attributes in the document.
                            ObjectAttributes att2 = current_access.objRef.Object().Attributes.Duplicate();
                            att2.ColorSource = ObjectColorSource.ColorFromObject;
                            att2.ObjectColor = activeColor;
                            doc.Objects.ModifyAttributes(current_guid, att2, true);
                        }

                    }
                }


                // store results for betweenness algorhithm for curve 
                if (viz_index == betw_index && !NetworkAnalyst.net.IsBetweennessDirty)
                {
                    foreach (KeyValuePair<Guid, NetworkEdge> entry in NetworkAnalyst.net.Edges)
                    {

                        if (!entry.Value.HasBetweenness)
                            continue;

                        {
                            activeColor = NetworkAnalyst.net.VisualizationGradient.Color(entry.Value.Betweenness);
                            ObjectAttributes att2 = new Rhino.DocObjects.ObjectAttributes();
                            // Attributes are read through a new ObjRef built from the edge's Guid,
                            // so each key in Edges must be the id of an object in the document.
                            ObjRef obj_ref_target = new ObjRef(entry.Key); att2 = obj_ref_target.Object().Attributes;
                            att2.ColorSource = ObjectColorSource.ColorFromObject;
                            att2.ObjectColor = activeColor;
                            doc.Objects.ModifyAttributes(entry.Key, att2, true);

                        }
                    }
                }
            }
            else

            {
                // An empty ActiveWeightName means no weight is selected, and nothing is coloured
                // in this branch. VizMode 2 also leaves every object unchanged here.
                if (NetworkAnalyst.net.ActiveWeightName != "")
                {
                    // Only the points listed under the active weight in WeightPointMembers are
                    // coloured. The dictionary indexer throws KeyNotFoundException if the name has
                    // no entry, and each listed id must also be a key in AccessPoints.
                    if (meldetraGraphicsSettings.VizMode == 0)
                    {
                        foreach (Guid id in NetworkAnalyst.net.WeightPointMembers[NetworkAnalyst.net.ActiveWeightName])
                        {
                            AccessPoint curAccessPoint = NetworkAnalyst.net.AccessPoints[id];
                            activeColor = curAccessPoint.ActiveColor;
                            ObjectAttributes att2 = new Rhino.DocObjects.ObjectAttributes();
                            ObjRef obj_ref_target = new ObjRef(id); att2 = obj_ref_target.Object().Attributes;
                            att2.ColorSource = ObjectColorSource.ColorFromObject;
                            att2.ObjectColor = activeColor;
                            doc.Objects.ModifyAttributes(id, att2, true);
                        }
                    }

                    if (meldetraGraphicsSettings.VizMode == 1)
                    {
                        // Every edge is coloured with its stored ActiveColor, whatever the weight
                        // name is, as long as one is set.
                        foreach (KeyValuePair<Guid, NetworkEdge> kvp in NetworkAnalyst.net.Edges)
                        {
                            var edgeId = kvp.Key;
                            var curNetworkEdge = kvp.Value;
                            activeColor = curNetworkEdge.ActiveColor;

                            ObjectAttributes att2 = new Rhino.DocObjects.ObjectAttributes();
                            ObjRef obj_ref_target = new ObjRef(edgeId); att2 = obj_ref_target.Object().Attributes;
                            att2.ColorSource = ObjectColorSource.ColorFromObject;
                            att2.ObjectColor = activeColor;
                            doc.Objects.ModifyAttributes(edgeId, att2, true);
                        }
                    }
                }
            }
            return Rhino.Commands.Result.Success;
        }
    }
}
