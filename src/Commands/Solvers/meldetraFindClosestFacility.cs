/*
 * Assigns each origin to the single neighbor with the smallest value in its Neighbors map,
 * provided that value lies within the search radius, and adds the origin's weight to that neighbor
 * under a result weight name. RunCommand checks the license and the optional replacement of
 * origins and destinations. It then prompts for radius, source weight, lines, gravity decay,
 * result name and turn settings. It stores the turn settings in the document, builds adjacency
 * with the chosen radius, runs the nearest-neighbor pass and makes the result weight active with a
 * gradient. The static fields carry the last choices into the next run's prompt.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rhino;
using Rhino.Commands;

namespace LANMEREN.Commands.Solvers
{
	[System.Runtime.InteropServices.Guid("64832725-6a2c-42ed-8d1d-3e711a44e3b8")]
	public class meldetraFindClosestFacility : Command
	{
		/// <summary>
		/// Set by the constructor and exposed through Instance.
		/// </summary>
		private static meldetraFindClosestFacility _instance;
		/// <summary>
		/// Default of the radius prompt, replaced when a number is typed. It also caps how far an
		/// origin's nearest neighbor may be.
		/// </summary>
		private static double _Radius = 600;
		/// <summary>
		/// Empty until the first run gets past the origin and destination checks. Afterwards it
		/// holds the chosen weight so the next prompt can preselect it.
		/// </summary>
		private static string _OriginWeightName = "";
		/// <summary>
		/// Empty means the result name is generated from the weight. A generated name is cleared
		/// again at the end so the next run regenerates it.
		/// </summary>
		private static string _DestinationResultName = "";
		private static bool _DrawLines = false;
		private static bool _Gravity = false;
		/// <summary>
		/// Decay rate for gravity mode, where the added value is weight * exp(-distance * beta).
		/// For example, distance 500 and beta 0.001 give a factor of exp(-0.5) ≈ 0.607.
		/// </summary>
		private static double _Beta = 0.001;

		public meldetraFindClosestFacility()
		{
			_instance = this;
		}

		public static meldetraFindClosestFacility Instance => _instance;

		public override string EnglishName => "meldetraFindClosestFacility";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			if (!License.HasLicense())
			{
				RhinoApp.WriteLine("Your license is expired.");
				return Result.Failure;
			}

			// Turn settings are read from per-document settings with defaults off, 45 and 1. They
			// are written back once the prompt ends.
			var turnPenalty = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.FindClosestFacility_turnPenalty", false);
			var turnAngleThreshold = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.FindClosestFacility_turnAngleThreshold", 45);
			var turnPenaltyValue = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.FindClosestFacility_turnPenaltyValue", 1);

			var confirmed = true;

			NetworkAnalyst.e.InSelection = true;
			doc.Objects.UnselectAll();

			if (Interfaces.meldetraGraphicsSettings.Confirmation)
			{
				// Either helper returning false ends the command with Failure, before
				// IgnoreResults has been raised.
				if (!Core.CommandHelper.ReplaceOrigins(doc, ref confirmed)) return Result.Failure;
				if (!Core.CommandHelper.ReplaceDestinations(doc, ref confirmed)) return Result.Failure;
			}

			NetworkAnalyst.e.InSelection = false;
			NetworkAnalyst.e.IgnoreResults = true;
			doc.Views.Redraw();

			// The preselected weight is the previous one if it still exists, otherwise "Count".
			// IndexOf leaves -1 when "Count" is absent too.
			var defIndex = -1;

			if(NetworkAnalyst.net.WeightNames.Contains(_OriginWeightName))
				defIndex = NetworkAnalyst.net.WeightNames.IndexOf(_OriginWeightName);

			if (defIndex == -1)
				defIndex = NetworkAnalyst.net.WeightNames.IndexOf("Count");

			// Error check

			if (NetworkAnalyst.net.IsNetworkDirty)
			{
				RhinoApp.WriteLine("Error: Build network before running meldetraFindClosestFacility");
				NetworkAnalyst.e.IgnoreResults = false;
				doc.Views.Redraw();
				return Result.Failure;
			}

			// Set input

			NetworkAnalyst.e.InSelection = true;
			doc.Objects.UnselectAll();
			NetworkAnalyst.e.InSelection = false;
			NetworkAnalyst.e.IgnoreResults = true;
			doc.Views.Redraw();

			// Enter keeps _Radius, a typed number replaces it, and both leave the loop. Options
			// loop back to the prompt.
			var gr = new Rhino.Input.Custom.GetNumber();

			gr.AcceptNothing(true);
			gr.SetCommandPrompt(" Search Radius");
			gr.SetDefaultNumber(_Radius);

			// Snapshot of the weight names. defIndex indexes into this array when the weight is
			// picked after the prompt.
			var weights = NetworkAnalyst.net.WeightNames.ToArray();
			var optWeight = gr.AddOptionList("Weight", weights, defIndex);


			var acDrawLines = new Rhino.Input.Custom.OptionToggle(_DrawLines, "Off", "On");
			int idDrawLines = gr.AddOptionToggle("Lines", ref acDrawLines);

			var acGravity = new Rhino.Input.Custom.OptionToggle(_Gravity, "Off", "On");
			int idGravity = gr.AddOptionToggle("Gravity", ref acGravity);

			var acBeta = new Rhino.Input.Custom.OptionDouble(_Beta);
			int idBeta = gr.AddOptionDouble("Beta", ref acBeta);

			int idResultName = gr.AddOption("NameAs");
			int idTurnSettings = gr.AddOption("TurnSettings");

			var autoName = false;

			while (true)
			{
				// Input search radius and weight

				doc.Views.Redraw();
				// Cancel lowers IgnoreResults before returning; every later exit path does the
				// same.
				var resInput = gr.Get();

				if (resInput == Rhino.Input.GetResult.Cancel)
				{
					NetworkAnalyst.e.IgnoreResults = false;
					doc.Views.Redraw();
					return Result.Cancel;
				}

				if (resInput == Rhino.Input.GetResult.Nothing)
				{
					break;
				}

				if (resInput == Rhino.Input.GetResult.Number)
				{
					_Radius = gr.Number();
					break;
				}

				if (resInput == Rhino.Input.GetResult.Option)
				{
					var resOpt = gr.OptionIndex();

					if (resOpt == optWeight)
					{
						defIndex = gr.Option().CurrentListOptionIndex;
					}
					else if (resOpt == idDrawLines)
					{
						_DrawLines = acDrawLines.CurrentValue;
					}
					else if (resOpt == idGravity)
					{
						_Gravity = acGravity.CurrentValue;
					}
					else if (resOpt == idResultName)
					{
						// Writes straight into _DestinationResultName through the ref argument.
						// Leaving it empty keeps auto-naming.
						Rhino.Input.RhinoGet.GetString("Name", true, ref _DestinationResultName);
					}
					else if (resOpt == idBeta)
					{
						_Beta = acBeta.CurrentValue;
					}
					else if (resOpt == idTurnSettings)
					{
						// Any of Cancel, Enter or a typed string closes this sub-prompt. Toggled
						// values are kept either way.
						var gs = new Rhino.Input.Custom.GetString();
						gs.AcceptNothing(true);
						gs.SetCommandPrompt("Settings");

						var acPenalty = new Rhino.Input.Custom.OptionToggle(turnPenalty, "Off", "On");
						int idPenalty = gs.AddOptionToggle("Penalty", ref acPenalty);

						// Penalty value has a lower limit of 0, and the angle threshold is limited
						// to 0–90.
						var acPenaltyValue = new Rhino.Input.Custom.OptionDouble(turnPenaltyValue, true, 0);
						int idPenaltyValue = gs.AddOptionDouble("PeanltyValue", ref acPenaltyValue);

						var acThreshold = new Rhino.Input.Custom.OptionDouble(turnAngleThreshold, 0, 90);
						int idThreshold = gs.AddOptionDouble("AngleThreshold", ref acThreshold);

						while (true)
						{
							doc.Views.Redraw();
							var gsresInput = gs.Get();

							if (gsresInput == Rhino.Input.GetResult.Cancel)
							{
								break;
							}

							if (gsresInput == Rhino.Input.GetResult.Nothing)
							{
								break;
							}

							if (gsresInput == Rhino.Input.GetResult.String)
							{
								break;
							}

							if (gsresInput == Rhino.Input.GetResult.Option)
							{
								var index = gs.OptionIndex();

								if (idPenalty == index) turnPenalty = acPenalty.CurrentValue;
								if (idPenaltyValue == index) turnPenaltyValue = acPenaltyValue.CurrentValue;
								if (idThreshold == index) turnAngleThreshold = acThreshold.CurrentValue;

								// Any turn option change marks adjacency dirty.
								NetworkAnalyst.net.IsAdjacencyDirty = true;
							}
						}
					}
				}
			}

			// Settings

			MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.FindClosestFacility_turnPenalty", turnPenalty);
			// The settings are saved before the origin and destination checks, so they persist
			// even when those checks fail.
			MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.FindClosestFacility_turnAngleThreshold", turnAngleThreshold);
			MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.FindClosestFacility_turnPenaltyValue", turnPenaltyValue);

			// Error check
			if (NetworkAnalyst.net.Origins.Count == 0)
			{
				RhinoApp.WriteLine("Origins are missing");
				NetworkAnalyst.e.IgnoreResults = false;
				doc.Views.Redraw();
				return Result.Failure;
			}

			if (NetworkAnalyst.net.Destinations.Count == 0)
			{
				RhinoApp.WriteLine("Destinations are missing");
				NetworkAnalyst.e.IgnoreResults = false;
				doc.Views.Redraw();
				return Result.Failure;
			}

			// Build adjacency
			NetworkAnalyst.net.BuildAdjacencyDev(_Radius, true, false, turnPenalty, turnAngleThreshold, turnPenaltyValue);

			var weightName = weights[defIndex];
			_OriginWeightName = weightName;

			autoName = false;
			// For example, weight "Jobs" becomes "SumJobs", and an empty weight name becomes
			// "SumCount".
			if (_DestinationResultName == "")
			{
				if (_OriginWeightName == "")
				{
					_DestinationResultName = "SumCount";
					autoName = true;
				}
				else
				{
					_DestinationResultName = "Sum" + _OriginWeightName;
					autoName = true;
				}
			}

			// Add destination weight and set destination weights
			NetworkAnalyst.net.AddWeightName(_DestinationResultName);
			if (!NetworkAnalyst.net.WeightPointMembers.ContainsKey(_DestinationResultName))
			{
				NetworkAnalyst.net.WeightPointMembers[_DestinationResultName] = new HashSet<Guid>();
			}
			// Every destination is reset to 0 first so that a rerun with the same name does not
			// stack on old totals. Each one is also added to the name's member set.
			foreach (var rid in NetworkAnalyst.net.Destinations)
			{
				NetworkAnalyst.net.AccessPoints[rid].SetWeight(_DestinationResultName, 0, true);
				NetworkAnalyst.net.WeightPointMembers[_DestinationResultName].Add(rid);
			}

			// Build shortest path
			var t0Dijkstra = Guid.Empty;
			var t0Distance = Double.PositiveInfinity;

			foreach (var oid in NetworkAnalyst.net.Origins)
			{
				// Find closest destination
				t0Dijkstra = Guid.Empty;
				t0Distance = Double.PositiveInfinity;

				// Linear scan for the smallest value. The strict < keeps the first of several
				// equal values. An origin with no neighbors keeps infinity and is skipped.
				foreach (var kv in NetworkAnalyst.net.AccessPoints[oid].Neighbors)
				{
					// If distance is closer, set distance
					if (kv.Value < t0Distance)
					{
						t0Dijkstra = kv.Key;
						t0Distance = kv.Value;
					}
				}

				// Se if distance is more than max
				if (t0Distance > _Radius)
				{
					continue;
				}
				else if (Double.IsInfinity(t0Distance))
				{
					continue;
				}
				else if (t0Dijkstra == oid)
				{
					NetworkAnalyst.net.AccessPoints[t0Dijkstra].AddWeight(_DestinationResultName,
						NetworkAnalyst.net.AccessPoints[oid].Weight(_OriginWeightName, 0), true);

					if (_DrawLines)
					{
						var ls = new Rhino.Geometry.Line(NetworkAnalyst.net.AccessPoints[oid].Point,
							NetworkAnalyst.net.AccessPoints[oid].Point);
						doc.Objects.AddLine(ls);
					}
				}
				else
				{
					// With "Count", ow stays 1 and w is the bare decay factor. Otherwise both are
					// scaled by the origin's weight. For example, weight 10, distance 200 and beta
					// 0.001 give w ≈ 8.19.
					var ow = 1.0;
					var w = Math.Exp(-(t0Distance * _Beta));

					if (_OriginWeightName != "Count")
					{
						ow = NetworkAnalyst.net.AccessPoints[oid].Weight(_OriginWeightName, 0);
						w = ow * Math.Exp(-(t0Distance * _Beta));
					}

					// Gravity on adds the decayed w; gravity off adds the undecayed ow.
					if (_Gravity)
					{
						NetworkAnalyst.net.AccessPoints[t0Dijkstra].AddWeight(_DestinationResultName, w, true);
					}
					else
					{
						NetworkAnalyst.net.AccessPoints[t0Dijkstra].AddWeight(_DestinationResultName, ow, true);
					}

					if (_DrawLines)
					{
						var ls = new Rhino.Geometry.Line(NetworkAnalyst.net.AccessPoints[oid].Point,
							NetworkAnalyst.net.AccessPoints[t0Dijkstra].Point);
						doc.Objects.AddLine(ls);
					}
				}
			}


			// Build gradient

			Interfaces.meldetraGraphicsSettings.UseLiveResults = false;
			NetworkAnalyst.net.ActiveWeightName = _DestinationResultName;
			NetworkAnalyst.net.BuildActiveWeightGradient(_DestinationResultName, true, true, true, false);

			// Clears only a generated name, so a name typed by the user is kept for the next run.
			if (autoName)
				_DestinationResultName = "";

			// End of search
			doc.Views.Redraw();


			NetworkAnalyst.e.IgnoreResults = false;
			doc.Views.Redraw();

			// Reached only after a full run.
			License.Tick("FindClosestFacility");
			return Result.Success;
		}
	}
}
