/*
 * Runs an interactive command-line settings panel for the network display. Four values (font size,
 * dot size, line weight, node drawing) are loaded from document settings at the start and written
 * back only when the prompt ends with Enter or typed text; the other toggles live only in the
 * public static fields that other commands, such as the bake command, read. The colour, result and
 * weight lists act directly on NetworkAnalyst.net and rebuild its active-weight gradient. The Mode
 * list sets VizMode and UseLiveResults, which choose between live results and stored weight
 * colours.
 */
using System;
using System.Collections.Generic;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Display;
using System.Runtime.InteropServices;
using Rhino.UI;
using Rhino.Input.Custom;
using Rhino.Input;
using MELDETRA.Core;



namespace LANMEREN.Commands.Interfaces
{
    [Guid("095c2bb0-da37-4561-abd7-bd801bda4360")]
    public class meldetraGraphicsSettings : Command
    {
        /// <summary>
        /// Position in availableWeightNames of the weight chosen last; 0 is handled as None. It is
        /// reset and recomputed from ActiveWeightName on every run.
        /// </summary>
        private static int StoredWeightIndex = -1;

        /// <summary>
        /// 0 = PointWeight, 1 = EdgeWeight, 2 = Result, following the order of the Mode list; the
        /// bake command reads it.
        /// </summary>
        public static int VizMode = 0;
        /// <summary>
        /// True when colours come from live analysis results rather than stored weight colours;
        /// only the Mode option changes it here.
        /// </summary>
        public static bool UseLiveResults = true;

        public static bool IsNodeDrawn = true;
        public static bool IsDotConnectionDrawn = true;
        public static bool HasArrow = false;
        public static bool IsNodeDegreeDrawn = false;
        public static bool IsDotLabelDrawn = true;

        public static bool IsDotDrawn = true;
        public static bool IsEdgeDrawn = true;

        public static bool IsDotIdDrawn = false;

        public static int FontSize = 10;
        public static int DotSize = 4;
        public static int LineWeight = 1;

        public static bool IsEdgeLabelDrawn = true;
        public static bool IsNodeIdDrawn = false;

        public static bool Confirmation = true;


        static meldetraGraphicsSettings _instance;
        public meldetraGraphicsSettings()
        {
            _instance = this;
        }

        ///<summary>The only instance of this command.</summary>
        public static meldetraGraphicsSettings Instance
        {
            get { return _instance; }
        }

        public override string EnglishName
        {
            get { return "meldetraGraphics"; }
        }

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, RunMode mode)
        {
            // These settings are stored per document, and the given defaults apply when a key is
            // absent.
            FontSize = Settings.GetInteger(doc, "MELDETRA.Graphics.FontSize", 10);
            DotSize = Settings.GetInteger(doc, "MELDETRA.Graphics.DotSize", 4);
            LineWeight = Settings.GetInteger(doc, "MELDETRA.Graphics.LineWeight", 3);
            IsNodeDrawn = Settings.GetBool(doc, "MELDETRA.Graphics.IsNodeDrawn", true);


            List<string> availableWeightNames = new List<string>();

            // colordefinitons 
            GetString gs = new GetString();
            gs.AcceptNothing(true);
            gs.SetCommandPrompt("Graphics");
            // The chosen position is stored directly as VisualizationColorSchemeIndex, so the
            // order of these names must stay in step with how that index is used elsewhere.
            int colorListIndex = gs.AddOptionList("Color", new string[] { "Rainbow", "RedToBlue", "BlueToRed", "OrangeToPurple", "GreenToRed", "RedWhiteBlue", "WhiteToRed", "BlueWhiteRed", "WhiteRed" },
    NetworkAnalyst.net.VisualizationColorSchemeIndex);


            // results
            int selectedResult = gs.AddOptionList("Results", new string[] { "Reach", "Gravity", "Straitness", "Betweenness", "RedundancyIndex", "RedundancyCount" },
NetworkAnalyst.net.VisualizationIndex);

            // available weights
            if (NetworkAnalyst.net.WeightNames.Count > 0)
            {
                // "None" is inserted at position 0 only when point weight names exist, and "Count"
                // is left out. For example, WeightNames {Count, Jobs} gives the list {None, Jobs}.
                availableWeightNames.Add("None");
                foreach (string name in NetworkAnalyst.net.WeightNames)
                {
                    if (name == "Count")
                        continue;
                    else availableWeightNames.Add(name);
                }
            }
            // Edge weight names that are not already listed are appended after the point weights.
            if (NetworkAnalyst.net.WeightEdgeMembers.Count > 0)
            {
                foreach (string name in NetworkAnalyst.net.WeightEdgeMembers.Keys)
                {
                    if (!availableWeightNames.Contains(name))
                    {
                        availableWeightNames.Add(name);
                    }
                }
            }

            // Falls back to position 0 when the active weight name is not in the list, for example
            // when it is empty.
            StoredWeightIndex = 0;

            if (availableWeightNames.Contains(NetworkAnalyst.net.ActiveWeightName))
                StoredWeightIndex = availableWeightNames.IndexOf(NetworkAnalyst.net.ActiveWeightName);
            int weightListIndex = gs.AddOptionList("Weight", availableWeightNames.ToArray(),
                StoredWeightIndex);


            // mode
            int modeType = gs.AddOptionList("Mode", new string[] { "PointWeight", "EdgeWeight", "Result" }, VizMode);



            // values
            OptionToggle nodeToggle = new OptionToggle(IsNodeDrawn, "Off", "On");
            int nodeTI = gs.AddOptionToggle("Node", ref nodeToggle);

            OptionToggle nodeIDToggle = new OptionToggle(IsNodeIdDrawn, "Off", "On");
            int nodeIDTI = gs.AddOptionToggle("NodeId", ref nodeIDToggle);
            OptionToggle nodedegreeTI = new OptionToggle(IsNodeDegreeDrawn, "Off", "On");
            int nodedegreeT = gs.AddOptionToggle("NodeD2", ref nodedegreeTI);
            OptionToggle dotConnectionToggleTI = new OptionToggle(IsDotConnectionDrawn, "Off", "On");
            int dotConnectionToggleT = gs.AddOptionToggle("DotConnections", ref dotConnectionToggleTI);
            OptionToggle showArrowToggle = new OptionToggle(HasArrow, "Off", "On");
            int showArrowToggleT = gs.AddOptionToggle("DotArrow", ref showArrowToggle);
            OptionToggle dotLabelToggle = new OptionToggle(IsDotLabelDrawn, "Off", "On");
            int dotLabelToggleT = gs.AddOptionToggle("DotLabel", ref dotLabelToggle);
            OptionToggle dotID = new OptionToggle(IsDotIdDrawn, "Off", "On");
            int dotIDT = gs.AddOptionToggle("DotId", ref dotID);
            OptionToggle dotToggle = new OptionToggle(IsDotDrawn, "Off", "On");
            int showPointsToggleT = gs.AddOptionToggle("Dots", ref dotToggle);

            OptionToggle edge = new OptionToggle(IsEdgeDrawn, "Off", "On");
            int showEdgeT = gs.AddOptionToggle("Edges", ref edge);

            OptionToggle edgeLabelToggle = new OptionToggle(IsEdgeLabelDrawn, "Off", "On");
            int edgeLabelToggleT = gs.AddOptionToggle("EdgeLebels", ref edgeLabelToggle);

            // Each OptionInteger here has a lower limit: the font size cannot go below 5, and dot
            // size and line weight cannot go below 1.
            OptionInteger textSizeMeter = new OptionInteger(FontSize, true, 5);
            int textSizeMeterIndex = gs.AddOptionInteger("Font", ref textSizeMeter);

            OptionInteger dotSizeMeter = new OptionInteger(DotSize, true, 1);
            int dotSizeMeterIndex = gs.AddOptionInteger("DotSize", ref dotSizeMeter);

            OptionInteger lineSizeMeter = new OptionInteger(LineWeight, true, 1);
            int lineSizeMeterIndex = gs.AddOptionInteger("LineWeight", ref lineSizeMeter);

            // Each pass redraws and prompts again. Cancel returns without saving the four document
            // settings, while Enter or any typed text leaves the loop and saves them. Changes
            // already made to static fields and to the network stay in effect after Cancel.
            while (true)
            {
                doc.Views.Redraw();
                GetResult res = gs.Get();
                if (res == GetResult.Cancel)
                {
                    return Rhino.Commands.Result.Success;
                }

                if (res == GetResult.String)
                {
                    break;
                }
                if (res == GetResult.Nothing)
                {
                    break;
                }

                if (res == GetResult.Option)
                {

                    int index = gs.OptionIndex();

                    if (index == colorListIndex)
                    {
                        // Rebuilds the gradient for the current active weight with the new scheme
                        // index.
                        NetworkAnalyst.net.VisualizationColorSchemeIndex = gs.Option().CurrentListOptionIndex;
                        NetworkAnalyst.net.BuildActiveWeightGradient(NetworkAnalyst.net.ActiveWeightName, true, true, true, false);
                    }
                    else if (index == selectedResult)
                    {
                        NetworkAnalyst.net.VisualizationIndex = gs.Option().CurrentListOptionIndex;
                    }
                    else if (index == weightListIndex)
                    {
                        // Choosing position 0 clears the active weight without a rebuild. Any
                        // other name rebuilds the gradient only if it differs from the active one,
                        // and the last two flags follow whether VizMode is 0 or 1.
                        StoredWeightIndex = gs.Option().CurrentListOptionIndex;

                        if (StoredWeightIndex == 0) // none 
                        {
                            NetworkAnalyst.net.ActiveWeightName = "";
                            continue;
                        }

                        if (availableWeightNames[StoredWeightIndex] != NetworkAnalyst.net.ActiveWeightName)
                        {
                            NetworkAnalyst.net.ActiveWeightName = availableWeightNames[StoredWeightIndex];
                            NetworkAnalyst.net.BuildActiveWeightGradient(NetworkAnalyst.net.ActiveWeightName, true, true, VizMode == 0, VizMode == 1);
                        }
                    }
                    // This is a plain if, and the else below hangs the toggle chain on it. The
                    // toggles are therefore checked only when the option is not Mode; for the list
                    // branches above, that chain matches nothing.
                    if (index == modeType)
                    {
                        // UseLiveResults is cleared first and set back to true only for Result
                        // mode or when no weight names are listed. For example, picking EdgeWeight
                        // with the list {None, Jobs} leaves it false.
                        VizMode = gs.Option().CurrentListOptionIndex;

                        UseLiveResults = false;
                        if (VizMode == 0)
                        {
                            // With no names listed there is nothing to colour by, so live results
                            // stay on and no gradient is built.
                            if (availableWeightNames.Count == 0)
                            {
                                UseLiveResults = true;
                                continue;
                            }

                            RhinoApp.WriteLine("There are no weights on points");

                            // Uses the last stored weight index; "None" at index 0 clears the
                            // active weight, as in the weight list.
                            if (StoredWeightIndex == 0) { NetworkAnalyst.net.ActiveWeightName = ""; continue; }
                            // Reapplies the remembered weight under the new mode; the flags passed
                            // are true/false for point colouring.
                            NetworkAnalyst.net.ActiveWeightName = availableWeightNames[StoredWeightIndex];
                            NetworkAnalyst.net.BuildActiveWeightGradient(NetworkAnalyst.net.ActiveWeightName, true, true, VizMode == 0, VizMode == 1);
                        }

                        if (VizMode == 1)
                        {
                            if (availableWeightNames.Count == 0)
                            {
                                UseLiveResults = true;
                                continue;
                            }

                            RhinoApp.WriteLine("There are no weights on points");

                            if (StoredWeightIndex == 0) { NetworkAnalyst.net.ActiveWeightName = ""; continue; }
                            NetworkAnalyst.net.ActiveWeightName = availableWeightNames[StoredWeightIndex];
                            // Same as above, with the flags false/true for edge colouring.
                            NetworkAnalyst.net.BuildActiveWeightGradient(NetworkAnalyst.net.ActiveWeightName, true, true, VizMode == 0, VizMode == 1);
                        }

                        if (VizMode == 2)
                        {
                            UseLiveResults = true;
                        }
                    }
                    else

                    if (index == nodeTI)
                    {
                        IsNodeDrawn = nodeToggle.CurrentValue;
                    }
                    else if (index == nodeIDTI)
                    {
                        IsNodeIdDrawn = nodeIDToggle.CurrentValue;
                    }
                    else if (index == nodedegreeT)
                    {
                        IsNodeDegreeDrawn = nodedegreeTI.CurrentValue;
                    }
                    else if (index == dotConnectionToggleT)
                    {
                        IsDotConnectionDrawn = dotConnectionToggleTI.CurrentValue;
                    }
                    else if (index == showArrowToggleT)
                    {
                        HasArrow = showArrowToggle.CurrentValue;
                    }
                    else if (index == dotLabelToggleT)
                    {
                        IsDotLabelDrawn = dotLabelToggle.CurrentValue;
                    }
                    else if (index == dotIDT)
                    {
                        IsDotIdDrawn = dotID.CurrentValue;
                    }
                    else if (index == showPointsToggleT)
                    {
                        IsDotDrawn = dotToggle.CurrentValue;
                    }
                    else if (index == showEdgeT)
                    {
                        IsEdgeDrawn = edge.CurrentValue;
                    }
                    else if (index == edgeLabelToggleT)
                    {
                        IsEdgeLabelDrawn = edgeLabelToggle.CurrentValue;
                    }
                    else if (index == textSizeMeterIndex)
                    {
                        FontSize = textSizeMeter.CurrentValue;
                    }
                    else if (index == dotSizeMeterIndex)
                    {
                        DotSize = dotSizeMeter.CurrentValue;
                    }
                    else if (index == lineSizeMeterIndex)
                    {
                        LineWeight = lineSizeMeter.CurrentValue;
                    }

                }

            }

            // Only these four values are written to the document; the other options remain only in
            // the static fields.
            Settings.SetInteger(doc, "MELDETRA.Graphics.FontSize", FontSize);
            Settings.SetInteger(doc, "MELDETRA.Graphics.DotSize", DotSize);
            Settings.SetInteger(doc, "MELDETRA.Graphics.LineWeight", LineWeight);
            Settings.SetBool(doc, "MELDETRA.Graphics.IsNodeDrawn", IsNodeDrawn);
            doc.Views.Redraw();
            return Rhino.Commands.Result.Success;
        }
    }
}
