/*
 * Exports an origin-destination cost table to a TSV file for the shared network. The command
 * checks the license and that the network is built, replaces origins and destinations from the
 * document, and prompts for search radius, origin and destination attributes, distance mode and
 * turn settings. It then shows a save dialog and runs BuildAdjacencyDev followed by CollectODTabel
 * with the chosen values. Prompt values are stored in per-document Settings and read back as
 * defaults on the next run.
 */
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.DocObjects;
using Rhino.Input;
using Rhino.Display;
using System;
using Eto;
using Eto.Forms;
using Rhino.Input.Custom;
using MELDETRA.Core;
using System.Linq;
using System.IO;

namespace LANMEREN.Core.Commands.Utilities
{
    public class meldetraExportODCostTabel : Rhino.Commands.Command
    {
        #region Declerations
        static meldetraExportODCostTabel _instance;
        public meldetraExportODCostTabel()
        {
            _instance = this;
        }

        ///<summary>The only instance of the meldetraExportODCostTabel command.</summary>
        public static meldetraExportODCostTabel Instance => _instance;

        public override string EnglishName => "meldetraExportODCostTabel";
		#endregion

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
            // An expired license or an unbuilt network prints a message and ends with Success
            // before any state is touched.
            if (!License.HasLicense())
			{
				RhinoApp.WriteLine("Your license is expired.");
				return Result.Success;
			}

			if(NetworkAnalyst.net.IsNetworkDirty)
			{
				RhinoApp.WriteLine("Error: Build network before running centrality.");
				return Result.Success;
			}

			var dirty = true;
			// InSelection stays true only while origins and destinations are replaced; a
			// cancelled replacement resets it itself.
			NetworkAnalyst.e.InSelection = true;
			doc.Objects.UnselectAll();
			// If either replacement returns false, the command ends here, before IgnoreResults is
			// set.
			if (!CommandHelper.ReplaceOrigins(doc, ref dirty)) return Result.Success;
			if (!CommandHelper.ReplaceDestinations(doc, ref dirty)) return Result.Success;
			NetworkAnalyst.e.InSelection = false;


			// IgnoreResults is set before the prompt loop and is reset at every return after it.
			NetworkAnalyst.e.IgnoreResults = true;

			doc.Views.Redraw();

			#region OriginField
			var originField = "Count";
            {
                var orginIndex = NetworkAnalyst.net.AllNames.IndexOf(originField);
                orginIndex = Settings.GetInteger(doc, "MELDETRA.ExportODCostTabel_WeightIndex", orginIndex);
                originField = Settings.GetString(doc, "MELDETRA.ExportODCostTabel_WeightName", originField);
            }
            #endregion

            #region  Parse Inputs
            // When nothing is stored for the document, the radius defaults to 500, the attribute
            // names to empty, and the turn penalty to off with a 45 threshold and a value of 1.
            var radius  = Settings.GetDouble(doc, "MELDETRA.ExportODCostTabel_radius_value", 500);
			// The coefficient is not offered in the prompt and is never written back, so only a
			// stored value or this default reaches CollectODTabel.
			var costCoef= Settings.GetDouble(doc, "MELDETRA.ExportODCostTabel_coeficent", 0.01204);
			var OriginAttribute  = Settings.GetString(doc, "MELDETRA.ExportODCostTabel_origin_attribute", "");
			var DestinationAttribute  = Settings.GetString(doc, "MELDETRA.ExportODCostTabel_destination_attribute", "");
			// IndexOf gives -1 for a name not in AllNames, such as the empty default. Math.Max
			// turns that into 0, so the first attribute is preselected.
			var originIdx	= Math.Max(0, NetworkAnalyst.net.AllNames.IndexOf(OriginAttribute));
			var destIdx	= Math.Max(0, NetworkAnalyst.net.AllNames.IndexOf(DestinationAttribute));

			var ntwDist		= Settings.GetBool(doc, "MELDETRA.ExportODCostTabel_network_distance", false);
			var turnSetting = Settings.GetBool(doc, "MELDETRA.ExportODCostTabel_turnPenalty", false);
			var turnAngle   = Settings.GetDouble(doc, "MELDETRA.ExportODCostTabel_turnAngleThreshold", 45);
			var turnValue   = Settings.GetDouble(doc, "MELDETRA.ExportODCostTabel_turnPenaltyValue", 1);
			#endregion

			#region Get Number
			// Initialize Get Number Methode
			var get = new GetNumber();
			// AcceptNothing lets Enter keep the current radius and leave the loop.
			get.AcceptNothing(true);
            get.SetCommandPrompt(" Search Radius ");
            get.SetDefaultNumber(radius);

            var attributes = NetworkAnalyst.net.AllNames.ToArray();
            var o_id = get.AddOptionList("OriginId",
										 attributes,
										 originIdx);

            var d_id = get.AddOptionList("DestinationId",
										 attributes,
										 destIdx);

            // The toggle is false for FromPoint and true for OnlyNetwork, and its value is passed
            // on as use_only_network_distance.
            var ntwDistToggle = new OptionToggle(ntwDist, "FromPoint", "OnlyNetwork");
            var ntwDistId = get.AddOptionToggle("Distance", ref ntwDistToggle);

			var idTurn   = get.AddOption("TurnSettings");

            while (true)
            {
				doc.Views.Redraw();

                // Option picks update the local values and return to the prompt, and only Enter or
                // a typed number leaves the loop. Cancel resets IgnoreResults and ends with
                // Success without storing anything.
                GetResult gres = get.Get();
				if (gres == GetResult.Cancel)
				{
					NetworkAnalyst.e.IgnoreResults = false;
					doc.Views.Redraw();
					return Result.Success;
				}

                if (gres == GetResult.Nothing)
                {
                    break;
                }

                if (gres == GetResult.Number)
                {
                    radius = get.Number();
                    break;
                }

                if (gres == GetResult.Option)
                {
                    var idx = get.OptionIndex();
                    if (idx == o_id) originIdx      = get.Option().CurrentListOptionIndex;
                    if (idx == d_id) destIdx        = get.Option().CurrentListOptionIndex;
                    if (idx == ntwDistId) ntwDist   = ntwDistToggle.CurrentValue;
					if (idx == idTurn)
					{
                        // The turn-settings sub-prompt has its own loop that exits on Cancel,
                        // Enter or typed text. Each option change is written to the local values
                        // at once, so a later Cancel here does not undo it.
                        var getT = new GetString();
                        getT.AcceptNothing(true);
                        getT.SetCommandPrompt("Settings");
						

						var turnToggle = new OptionToggle(turnSetting, "Off", "On");
                        var TurnID = getT.AddOptionToggle("Penalty", ref turnToggle);

                        // The penalty value has a lower limit of 0, and the angle threshold is
                        // held between 0 and 90.
                        var optionDefault = new OptionDouble(turnValue, true, 0.0);
                        var optionValue = getT.AddOptionDouble("PeanltyValue", ref optionDefault);

                        var optionJoin = new OptionDouble(turnAngle, 0.0, 90.0);
                        var optionIdJoin = getT.AddOptionDouble("AngleThreshold", ref optionJoin);

                        while (true)
                        {
                            doc.Views.Redraw();

                            GetResult getRt = getT.Get();
                            if (getRt == GetResult.Cancel)
                            {
                                break;
                            }
                            if (getRt == GetResult.Nothing)
                            {
                                break;
                            }
                            if (getRt == GetResult.String)
                            {
                                break;
                            }

                            if (getRt == GetResult.Option)
                            {
                                var idT = getT.OptionIndex();
                                if (TurnID == idT) turnSetting = turnToggle.CurrentValue;
                                if (optionValue == idT) turnValue = optionDefault.CurrentValue;
                                if (optionIdJoin == idT) turnAngle = optionJoin.CurrentValue;
								// Every option pick in the sub-prompt marks the adjacency dirty,
								// even one that leaves its value unchanged.
								NetworkAnalyst.net.IsAdjacencyDirty = true;
                            }

                        }
                    }
                }
            }

			// The chosen list indices are turned back into names, and every prompt value except
			// the coefficient is stored for the next run.
			OriginAttribute = attributes[originIdx];
			DestinationAttribute = attributes[destIdx];

			// Settings
            Settings.SetString(doc, "MELDETRA.ExportODCostTabel_origin_attribute", OriginAttribute);
            Settings.SetString(doc, "MELDETRA.ExportODCostTabel_destination_attribute", DestinationAttribute );
            Settings.SetDouble(doc, "MELDETRA.ExportODCostTabel_radius_value", radius);
            Settings.SetBool(doc, "MELDETRA.ExportODCostTabel_turnPenalty", turnSetting);
            Settings.SetDouble(doc, "MELDETRA.ExportODCostTabel_turnAngleThreshold", turnAngle);
            Settings.SetDouble(doc, "MELDETRA.ExportODCostTabel_turnPenaltyValue", turnValue);
            Settings.SetBool(doc, "MELDETRA.ExportODCostTabel_network_distance", ntwDist);
			#endregion

			// The stored directory, or the current working directory when none is stored, becomes
			// the dialog's start folder only if it exists.
			var root_path = Settings.GetString(doc, "MELDETRA.ExportODCostTabel_root_path", System.IO.Directory.GetCurrentDirectory());
			var sfd_path  = "";
			var parendt   = Rhino.UI.RhinoEtoApp.MainWindow;

			#region Open Dialog
			var saveFileDialog = new SaveFileDialog();
            saveFileDialog.Filters.Add(new FileFilter("TSV file", ".tsv"));
            if (root_path.Length > 0 && System.IO.Directory.Exists(root_path))
            {
                saveFileDialog.Directory = new Uri(root_path);
            }
            DialogResult result = saveFileDialog.ShowDialog(parendt); 
            if (result == DialogResult.Ok)
            {
                sfd_path = saveFileDialog.FileName;
            }
            else
            {
                // sfd_path is still empty here, so File.Exists is false and dismissing the dialog
                // always resets IgnoreResults and ends the command with Cancel.
                if (!System.IO.File.Exists(sfd_path)) {
                    NetworkAnalyst.e.IgnoreResults = false;
                    doc.Views.Redraw();
                    return Result.Cancel;
                }
            }
            // The directory is stored from the chosen file before its extension is checked.
            Settings.SetString(doc, "MELDETRA.ExportODCostTabel_root_path", System.IO.Path.GetDirectoryName(sfd_path));
            var origPath = System.IO.Path.GetDirectoryName(sfd_path);

			// The extension test uses the lower-cased path, so "out.TSV" is kept as it is while
			// "out.csv" becomes "out.csv.tsv".
			var lower_case_sfd_path = sfd_path.ToLower();
			if (lower_case_sfd_path.Length < 4) sfd_path += ".tsv";
            var ext = lower_case_sfd_path.Substring(lower_case_sfd_path.Length - 3, 3);
			RhinoApp.WriteLine(ext);
            if (ext != "tsv") sfd_path += ".tsv";
			#endregion

			// These checks run after the dialog, so missing origins or destinations are reported
			// only once a file has been chosen.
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
	
			#region Build Adjacency()
			// Timing starts before BuildAdjacencyDev, so the reported time covers the adjacency
			// build and the table collection together.
			var dtm		= DateTime.Now;
			NetworkAnalyst.net.BuildAdjacencyDev(radius, true, false, turnSetting, turnAngle, turnValue);
			#endregion

			#region Centrality		
			// Centrality
			NetworkAnalyst.net.CollectODTabel(
				origins     : NetworkAnalyst.net.Origins,
				search_distance : radius,
				origin_attribute : OriginAttribute,
				destination_attribute : DestinationAttribute,
				file_path   : sfd_path,
				coeficent   : costCoef,
				use_only_network_distance : ntwDist
			);

			var dtn		= DateTime.Now;
			var diff = dtn - dtm;
			// Runs of 500 ms or less print nothing. A 2.5 s run prints "2.500".
			if (diff.TotalMilliseconds > 500) RhinoApp.WriteLine("Centrality was calculated in {0:0.000} [s]", diff.TotalSeconds);
			#endregion

			NetworkAnalyst.e.IgnoreResults = false;
			doc.Views.Redraw();
			// License.Tick is reached only on this completed path.
			License.Tick("Export");
			return Result.Success;
		}
    }
}
