/*
 * Computes network centrality measures from the origins within a search radius, with a choice of
 * weight, decay mode and turn penalties. RunCommand checks the license, the weight and the network
 * state, then optionally replaces origins and destinations. It loads the previous settings from
 * the document, runs a prompt with nested sub-prompts, and writes every setting back. Finally it
 * builds adjacency and calls BuildCentralityDev, which gets the weighted or unweighted form
 * depending on whether "Count" was chosen. The static fields serve as fallbacks when the document
 * holds no stored value.
 */
using System;
using Rhino;
using Rhino.Commands;
using Rhino.Geometry;
using Rhino.Input.Custom;
using MELDETRA;
using MELDETRA.Core;
using Result = Rhino.Commands.Result;
using Settings = MELDETRA.Core.Settings;

namespace LANMEREN.Commands.Solvers
{
	[System.Runtime.InteropServices.Guid("aa3fc2b8-1ea7-4aa2-9087-ba64cdb69d15")]
	public class meldetraSolveCentrality : Command
	{
		private static meldetraSolveCentrality _instance;

		/// <summary>
		/// Index into the weight-name list. It is recomputed from _WeightName after the settings
		/// load.
		/// </summary>
		private static int _WeightIndex = -1;
		private static string _WeightName = "Count";
		/// <summary>
		/// Search radius used both for adjacency and for the centrality call.
		/// </summary>
		private static double radius_value = 600;
		private static double beta = 0.001;

		private static bool compute_reach = true;
		private static bool compute_gravity = true;
		private static bool compute_closeness = false;
		/// <summary>
		/// Reset to false on every run before use, so the stored value never takes effect.
		/// </summary>
		private static bool compute_straitness = true;
		private static double alpha = 1.0;

		/// <summary>
		/// Toggled by the "Nearest" option and passed straight to the centrality call.
		/// </summary>
		private static bool only_nearest = false;

		public meldetraSolveCentrality()
		{
			_instance = this;
		}

		public static meldetraSolveCentrality Instance => _instance;

		public override string EnglishName => "meldetraSolveCentrality";

		protected override Result RunCommand(RhinoDoc doc, RunMode mode)
		{
			// Every early exit in this command, including cancel, returns Result.Success.
			if (!License.HasLicense())
			{
				RhinoApp.WriteLine("Your license is expired.");
				return Result.Success;
			}

			// Falls back to "Count" if the last weight was removed from the network.
			if (!NetworkAnalyst.net.WeightNames.Contains(_WeightName)) _WeightName = "Count";
			_WeightIndex = NetworkAnalyst.net.WeightNames.IndexOf(_WeightName);

			if (NetworkAnalyst.net.IsNetworkDirty)
			{
				RhinoApp.WriteLine("Error: Build network before running centrality.");
				return Result.Success;
			}

			NetworkAnalyst.e.InSelection = true;
			doc.Objects.UnselectAll();

			if (Interfaces.meldetraGraphicsSettings.Confirmation)
			{
				var confirmed = true;
				
				// Either helper returning false ends the command before IgnoreResults is raised.
				if (!Core.CommandHelper.ReplaceOrigins(doc, ref confirmed)) return Result.Success;
				if (!Core.CommandHelper.ReplaceDestinations(doc, ref confirmed)) return Result.Success;
			}

			NetworkAnalyst.e.InSelection = false;
			NetworkAnalyst.e.IgnoreResults = true;
			doc.Views.Redraw();


			// Load settings
			_WeightName = MELDETRA.Core.Settings.GetString(doc, "MELDETRA.SolveCentrality_WeightName", _WeightName);
			radius_value = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SolveCentrality_radius_value", radius_value);
			only_nearest = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.SolveCentrality_only_nearest", only_nearest);

			beta = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SolveCentrality_beta", beta);

			compute_reach = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.SolveCentrality_compute_reach", compute_reach);
			compute_gravity = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.SolveCentrality_compute_gravity", compute_gravity);
			compute_closeness = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.SolveCentrality_compute_closeness", compute_closeness);
			compute_straitness = false;
			alpha = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SolveCentrality_alpha", alpha);

			// These decay parameters are locals loaded per run. growth_rate is never offered in
			// any prompt and is written back unchanged.
			var plateau = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SolveCentrality_plateau", 0);
			var intercept = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SolveCentrality_intercept", 1000);
			var midpoint = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SolveCentrality_midpoint", 300);
			var growth_rate = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SolveCentrality_growth_rate", 0.01);

			var gravityMode = MELDETRA.Core.Settings.GetInteger(doc, "MELDETRA.SolveCentrality_GravityMode_index", 0);
			// A stored mode above Linear or below 0 falls back to Exponential.
			if (gravityMode > (int)Network._betweeness_decay_mode.Linear) gravityMode = (int)Network._betweeness_decay_mode.Exponential;
			if (gravityMode < 0) gravityMode = (int)Network._betweeness_decay_mode.Exponential;

			var turnPenalty = MELDETRA.Core.Settings.GetBool(doc, "MELDETRA.SolveCentrality_turnPenalty", false);
			var turnAngleThreshold = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SolveCentrality_turnAngleThreshold", 45);
			var turnPenaltyValue = MELDETRA.Core.Settings.GetDouble(doc, "MELDETRA.SolveCentrality_turnPenaltyValue", 1);

			var gr = new Rhino.Input.Custom.GetNumber();

			gr.AcceptNothing(true);
			gr.SetCommandPrompt(" Search Radius ");
			gr.SetDefaultNumber(radius_value);

			var acReach = new Rhino.Input.Custom.OptionToggle(compute_reach, "Off", "On");
			int idReach = gr.AddOptionToggle("Reach", ref acReach);

			var acGrav = new Rhino.Input.Custom.OptionToggle(compute_gravity, "Off", "On");
			int idGrav = gr.AddOptionToggle("Gravity", ref acGrav);

			var acAlpha = new Rhino.Input.Custom.OptionDouble(alpha);
			int idAlpha = gr.AddOptionDouble("Alpha", ref acAlpha);

			var acPlateau = new Rhino.Input.Custom.OptionDouble(plateau);
			int idPlateau = gr.AddOptionDouble("Plateau", ref acPlateau);

			// A stored weight name that no longer exists gives index 0, the first weight in the
			// list.
			var weights = NetworkAnalyst.net.WeightNames.ToArray();
			_WeightIndex = 0;
			if (NetworkAnalyst.net.WeightNames.Contains(_WeightName))
			{
				_WeightIndex = NetworkAnalyst.net.WeightNames.IndexOf(_WeightName);
			}

			int idWeights = gr.AddOptionList("Weight", weights, _WeightIndex);
			int idMode = gr.AddOption("DecayMode");
			int idOptions = gr.AddOption("DecayOptions");

			var onlyLocal = new Rhino.Input.Custom.OptionToggle(only_nearest, "Off", "On");
			int idOnlyNearest = gr.AddOptionToggle("Nearest", ref onlyLocal);

			int idSettings = gr.AddOption("TurnSettings");

			// Enter keeps radius_value and a typed number replaces it; both end the prompt.
			// Options loop back to the prompt.
			while (true)
			{
				// Input search radius and weight

				doc.Views.Redraw();
				var resInput = gr.Get();

				if (resInput == Rhino.Input.GetResult.Cancel)
				{
					NetworkAnalyst.e.IgnoreResults = false;
					doc.Views.Redraw();
					return Result.Success;
				}

				if (resInput == Rhino.Input.GetResult.Nothing)
				{
					break;
				}

				if (resInput == Rhino.Input.GetResult.Number)
				{
					radius_value = gr.Number();
					break;
				}

				if (resInput == Rhino.Input.GetResult.Option)
				{
					var resOpt = gr.OptionIndex();

					if (resOpt == idWeights)
					{
						// Updates both the index and the name, so the name saved later matches the
						// list choice.
						_WeightIndex = gr.Option().CurrentListOptionIndex;
						_WeightName = weights[_WeightIndex];
					}
					else if (resOpt == idReach)
					{
						compute_reach = acReach.CurrentValue;
					}
					else if (resOpt == idGrav)
					{
						compute_gravity = acGrav.CurrentValue;
					}
					else if (resOpt == idOnlyNearest)
					{
						only_nearest = onlyLocal.CurrentValue;
					}
					else if (resOpt == idAlpha)
					{
						alpha = acAlpha.CurrentValue;
					}
					else if (resOpt == idPlateau)
					{
						plateau = acPlateau.CurrentValue;
					}
					else if (resOpt == idMode)
					{
						var gs = new Rhino.Input.Custom.GetString();
						gs.AcceptNothing(true);
						gs.SetCommandPrompt("Mode");

						// The list position is stored directly as the mode value. The three names
						// are listed in the order Exponential, Logistic, Linear.
						var idModeChoice = gs.AddOptionList("Mode", new[] { "Exponential", "Logistic", "Linear" }, gravityMode);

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

								if (idModeChoice == index)
								{
									gravityMode = gs.Option().CurrentListOptionIndex;
									// Saved to the document at once, so the chosen mode is kept
									// even if the main prompt is later cancelled.
									MELDETRA.Core.Settings.SetInteger(doc, "MELDETRA.SolveCentrality_GravityMode_index", gravityMode);
								}
							}
						}
					}
					else if (resOpt == idOptions)
					{
						var gs = new Rhino.Input.Custom.GetString();
						gs.AcceptNothing(true);
						gs.SetCommandPrompt("Options");

						// Only the parameter of the current mode is offered: beta for Exponential,
						// midpoint for Logistic, intercept for Linear.
						if (gravityMode == (int)Network._betweeness_decay_mode.Exponential)
						{
							var acBeta = new Rhino.Input.Custom.OptionDouble(beta);
							int idBeta = gs.AddOptionDouble("Beta", ref acBeta);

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

									if (idBeta == index)
									{
										beta = acBeta.CurrentValue;
									}
								}
							}
						}

						if (gravityMode == (int)Network._betweeness_decay_mode.Logistic)
						{
							var acMidpoint = new Rhino.Input.Custom.OptionDouble(midpoint);
							int idMidpoint = gs.AddOptionDouble("Midpoint", ref acMidpoint);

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

									if (idMidpoint == index)
									{
										midpoint = acMidpoint.CurrentValue;
									}
								}
							}
						}

						if (gravityMode == (int)Network._betweeness_decay_mode.Linear)
						{
							var acIntercept = new Rhino.Input.Custom.OptionDouble(intercept);
							int idIntercept = gs.AddOptionDouble("Intercept", ref acIntercept);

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

									if (idIntercept == index)
									{
										intercept = acIntercept.CurrentValue;
									}
								}
							}
						}
					}
					else if (resOpt == idSettings)
					{
						// Same turn-penalty sub-prompt as the closest-facility command. Cancel,
						// Enter or a string closes it, and changes are kept.
						var gs = new Rhino.Input.Custom.GetString();
						gs.AcceptNothing(true);
						gs.SetCommandPrompt("Settings");

						var acPenalty = new Rhino.Input.Custom.OptionToggle(turnPenalty, "Off", "On");
						int idPenalty = gs.AddOptionToggle("Penalty", ref acPenalty);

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

								// Any change marks adjacency dirty.
								NetworkAnalyst.net.IsAdjacencyDirty = true;
							}
						}
					}
				}
			}

			// Settings
			MELDETRA.Core.Settings.SetString(doc, "MELDETRA.SolveCentrality_WeightName", _WeightName);
			MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SolveCentrality_radius_value", radius_value);
			MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.SolveCentrality_compute_reach", compute_reach);
			MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.SolveCentrality_compute_gravity", compute_gravity);
			MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.SolveCentrality_compute_closeness", compute_closeness);
			MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.SolveCentrality_compute_straitness", compute_straitness);
			MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SolveCentrality_alpha", alpha);
			MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SolveCentrality_beta", beta);
			// A negative plateau becomes 0 both in the saved setting and in the value passed
			// below; for example, -50 is stored and used as 0.
			if (plateau < 0) plateau = 0;
			MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SolveCentrality_plateau", plateau);
			MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SolveCentrality_intercept", intercept);
			MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SolveCentrality_midpoint", midpoint);
			MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SolveCentrality_growth_rate", growth_rate);
			MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.SolveCentrality_only_nearest", only_nearest);

			MELDETRA.Core.Settings.SetBool(doc, "MELDETRA.SolveCentrality_turnPenalty", turnPenalty);
			MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SolveCentrality_turnAngleThreshold", turnAngleThreshold);
			MELDETRA.Core.Settings.SetDouble(doc, "MELDETRA.SolveCentrality_turnPenaltyValue", turnPenaltyValue);

			// Error check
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

			// The timing covers both the adjacency build and the centrality build.
			var timerG = DateTime.Now;

			// Rebuilt with the prompted radius and turn settings before centrality uses it.
			NetworkAnalyst.net.BuildAdjacencyDev(radius_value, true, false, turnPenalty, turnAngleThreshold, turnPenaltyValue);

			// Build centrality
			LANMEREN.Core.Statistics centralityStats;
			// "Count" selects the unweighted call with an empty weight name; any other weight
			// passes true and its name. The two calls differ only in those two arguments.
			if (_WeightIndex == NetworkAnalyst.net.WeightNames.IndexOf("Count"))
			{
				centralityStats = NetworkAnalyst.net.BuildCentralityDev(NetworkAnalyst.net.Origins, compute_reach,
					compute_gravity, compute_closeness, compute_straitness, radius_value, beta,
					false, "", (int)Network.MELDETRAIndices.Reach, alpha, plateau, intercept, midpoint, gravityMode, only_nearest, true, 45, 1, 1);
			}
			else
			{
				centralityStats = NetworkAnalyst.net.BuildCentralityDev(NetworkAnalyst.net.Origins, compute_reach,
					compute_gravity, compute_closeness, compute_straitness, radius_value, beta,
					true, weights[_WeightIndex], (int)Network.MELDETRAIndices.Reach, alpha, plateau, intercept, midpoint, gravityMode, only_nearest, true, 45, 1, 1);
			}
			var timerG2 = DateTime.Now;
			var span = timerG2 - timerG;
			// Printed only above 500 ms; for example, 1234 ms prints "1.234 [s]".
			if (span.TotalMilliseconds > 500)
				RhinoApp.WriteLine("Centrality was calculated in {0:0.000} [s]", span.TotalSeconds);

			NetworkAnalyst.e.IgnoreResults = false;
			doc.Views.Redraw();

			// Reached only after a full run.
			License.Tick("Centrality");
			return Result.Success;
		}
	}
}
